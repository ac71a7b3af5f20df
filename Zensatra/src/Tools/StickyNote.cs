/*
 * Lets a grabbable note be stuck onto surfaces. Surface triggers report overlaps through
 * SurfaceTriggerEnter and SurfaceTriggerExit. While the note is held over at least one surface,
 * Update projects it onto the first one each frame, checks that its four corners fit that
 * surface's box collider, and draws a tinted preview. Releasing it where it fits snaps it to that
 * pose and parents its network transform to the surface's parent, and grabbing it again unparents
 * it.
 */
using System;
using System.Collections.Generic;
using Zensatra.Avatars;
using Zensatra.Managers;
using Zensatra.Network;
using UnityEngine;
using Zensatra.Audio.Events;
using Zensatra.Protocol;
using Zensatra.Network.Handlers;
using Zensatra.Network.Managers;

namespace Zensatra.Tools
{
    [RequireComponent(typeof(GrabbableObject), typeof(Rigidbody))]
    public class StickyNote : MonoBehaviour
    {
        /// <summary>
        /// Surfaces are kept in the order they were entered; the first one is used for both preview
        /// and sticking.
        /// </summary>
        private List<AnnotationStickSurface> stickSurfaces = new List<AnnotationStickSurface>();
        private NoteCorners noteCorners;
        private bool showPreview;
        private bool canStick;
        private bool isAttached;

        private GrabbableObject grabbable;
        private Vector3 attachmentPoint;
        private Quaternion attachmentRotation;
        private MeshFilter meshFilter;

        public float zOffset = -0.002f;

        public Material PreviewMaterial;
        private Material materialInstance;
        public Color PreviewColor;
        public Color ObstructedColor;
        public bool IsAttached => isAttached;
        public string SoundAttachNote;

        public struct NoteCorners
        {
            public Vector3 TopLeft;
            public Vector3 TopRight;
            public Vector3 BottomRight;
            public Vector3 BottomLeft;
        }

        private void Awake()
        {
            grabbable = GetComponent<GrabbableObject>();
            meshFilter = GetComponentInChildren<MeshFilter>();
            // A private copy, so preview color changes leave the shared PreviewMaterial untouched.
            materialInstance = new Material(PreviewMaterial);
            noteCorners = new NoteCorners();
        }

        private void OnEnable()
        {
            grabbable.GrabbingStart += OnGrabbingStart;
            grabbable.GrabbingEnd += OnGrabbingEnd;
        }

        private void OnDisable()
        {
            grabbable.GrabbingStart -= OnGrabbingStart;
            grabbable.GrabbingEnd -= OnGrabbingEnd;
        }

        public void SurfaceTriggerEnter(AnnotationStickSurface surface)
        {
            stickSurfaces.Add(surface);
            // An attached note shows no preview when it enters a surface, and the preview is
            // hidden only once every surface has been left.
            if (!isAttached)
            {
                showPreview = true;
            }
        }

        public void SurfaceTriggerExit(AnnotationStickSurface surface)
        {
            stickSurfaces.Remove(surface);
            if (stickSurfaces.Count == 0)
            {
                showPreview = false;
            }
        }

        public void OnGrabbingStart()
        {
            // Unparents the note from its surface over the network as soon as it is grabbed, so it
            // can move freely.
            var noteNetworkTransform = gameObject.GetComponent<NetworkTransform>();
            ZensatraManager<NetworkTransformManager>.Instance.SetTransformParent(noteNetworkTransform, null);

            isAttached = false;
        }

        public void OnGrabbingEnd()
        {
            // canStick holds the fit result from the last preview frame, so a note released while
            // the preview showed the obstructed color stays where it was dropped.
            if (stickSurfaces.Count == 0 || !canStick)
            {
                return;
            }

            transform.position = attachmentPoint;
            transform.rotation = attachmentRotation;

            var noteNetworkTransform = gameObject.GetComponent<NetworkTransform>();
            var stickSurfaceNetworkTransform = stickSurfaces[0].transform.parent.GetComponent<NetworkTransform>();

            ZensatraManager<NetworkTransformManager>.Instance.SetTransformParent(noteNetworkTransform,
                stickSurfaceNetworkTransform);
            ZensatraManager<Audio.Events.AudioEventManager>.Instance?.TriggerAudio(SoundAttachNote, gameObject);

            isAttached = true;
        }

        private Vector3 Rotate(Vector3 vec, float angleInDeg)
        {
            Quaternion quatRot = Quaternion.Euler(0, 0, angleInDeg);
            return quatRot * vec;
        }

        private void UpdatePreview()
        {
            if (stickSurfaces.Count == 0)
            {
                return;
            }

            AnnotationStickSurface surface = stickSurfaces[0];
            // Expresses the note's position in the surface's space and replaces its depth with
            // zOffset, so the note lands flat on the surface plane at that offset.
            Vector3 localPosition = surface.transform.InverseTransformPoint(transform.position);
            Vector3 transformedPosition = new Vector3(localPosition.x, localPosition.y, zOffset);

            attachmentPoint = surface.transform.TransformPoint(transformedPosition);
            // The note faces along the surface's forward and keeps its own up, so only its roll
            // around the surface normal is kept.
            attachmentRotation = Quaternion.LookRotation(surface.transform.forward, transform.up);

            // That roll, in degrees, turns the corner offsets: with a half size of 0.05 by 0.05
            // and 90 degrees, TopLeft (0.05, 0.05) becomes (-0.05, 0.05).
            float RotAngle = Quaternion.Angle(surface.transform.rotation, attachmentRotation);
            float halfWidth = meshFilter.transform.lossyScale.x * 0.5f;
            float halfHeight = meshFilter.transform.lossyScale.y * 0.5f;

            noteCorners.TopLeft = new Vector3(halfWidth, halfHeight, 0);
            noteCorners.TopLeft = Rotate(noteCorners.TopLeft, RotAngle);
            noteCorners.TopRight = new Vector3(-halfWidth, halfHeight, 0);
            noteCorners.TopRight = Rotate(noteCorners.TopRight, RotAngle);
            noteCorners.BottomRight = new Vector3(-halfWidth, -halfHeight, 0);
            noteCorners.BottomRight = Rotate(noteCorners.BottomRight, RotAngle);
            noteCorners.BottomLeft = new Vector3(halfWidth, -halfHeight, 0);
            noteCorners.BottomLeft = Rotate(noteCorners.BottomLeft, RotAngle);

            var boxCollider = surface.GetComponent<BoxCollider>();
            var bounds = new Bounds(boxCollider.center, boxCollider.size);

            // The corners are moved into the collider's local space, so they can be tested against
            // the collider box without rotating it; z keeps the box centre, as only the fit in x
            // and y is tested.
            transformedPosition.z += bounds.center.z;
            noteCorners.TopLeft += transformedPosition;
            noteCorners.TopRight += transformedPosition;
            noteCorners.BottomRight += transformedPosition;
            noteCorners.BottomLeft += transformedPosition;

            // Any corner outside the box marks the note as obstructed.
            if (!bounds.Contains(noteCorners.TopLeft)
                || !bounds.Contains(noteCorners.TopRight)
                || !bounds.Contains(noteCorners.BottomRight)
                || !bounds.Contains(noteCorners.BottomLeft))
            {
                materialInstance.SetColor("_Color", ObstructedColor);
                canStick = false;
            }
            else
            {
                materialInstance.SetColor("_Color", PreviewColor);
                canStick = true;
            }

            Matrix4x4 matrix = new Matrix4x4();
            matrix.SetTRS(attachmentPoint, attachmentRotation, meshFilter.transform.lossyScale);
            // DrawMesh draws for one frame only, so the preview is submitted again in every Update
            // while it is shown.
            Graphics.DrawMesh(meshFilter?.mesh, matrix, materialInstance, 0);
        }

        private void Update()
        {
            // The preview runs only while the note is held over a surface.
            if (showPreview && grabbable.IsGrabbed)
            {
                UpdatePreview();
            }
        }
    }
}
