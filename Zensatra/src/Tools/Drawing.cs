/*
 * Draws freehand 3D strokes while the controller trigger is held. A trigger press finds the
 * avatar's DrawingPencil on this tool's body part and starts a new DrawingLine, and a coroutine
 * adds the pencil position to that line whenever it has moved far enough. Releasing the trigger or
 * deactivating the tool ends the line. The marker colour is stored here, applied to each new line,
 * tinted onto the resting model and serialized as the update data, and each colour or drawing
 * change fires StateChange.
 */
using Zensatra.Audio.Events;
using Zensatra.Avatars.Tools;
using Zensatra.Input;
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Objects;
using Zensatra.Protocol.Proto.Avatar;
using Zensatra.Utils;
using System.Collections;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.XR.Interaction.Toolkit;

namespace Zensatra.Tools
{
    public class Drawing : GrabbableVRToolBase, IColor
    {
        [FormerlySerializedAs("linePrefab")] public DrawingLine LinePrefab;
        /// <summary>
        /// Distance in world units the pointer must move from the last recorded point before
        /// another point is added; with the default 1, a pointer moving 0.3 per frame adds a point
        /// on every fourth frame, once it has moved 1.2.
        /// </summary>
        [FormerlySerializedAs("minimumPointDistance")] public float MinimumPointDistance = 1f;

        public string AudioEventTrigger;
        public string AudioEventUntrigger;
        public string AudioEventStartDrawing;
        public string AudioEventStopDrawing;

        private Color color = Color.white;

        /// <summary>
        /// World-space position of the last added point, compared against the pointer's world
        /// position rather than the line-local value stored on the line.
        /// </summary>
        private Vector3 lastPoint;
        private DrawingLine currentLine;
        private Transform pointer;

        public override string Name
        {
            get { return "3DMarker"; }
        }

        public Color Color
        {
            get
            {
                return color;
            }
            private set
            {
                color = value;
                StateChange?.Invoke();
            }
        }

        public override void Activate(int id, BodyPart bodyPart, Manipulator manipulator)
        {
            base.Activate(id, bodyPart, manipulator);
            events.TriggerDown += OnTriggerDown;
            events.TriggerUp += OnTriggerUp;

            // Turns on UI interaction for the ray interactor found on the manipulator or its
            // parents while this tool is held.
            var interactor = manipulator.GetComponentInParent<XRRayInteractor>();
            interactor.enableUIInteraction = true;
        }

        public override void Deactivate()
        {
            events.TriggerDown -= OnTriggerDown;
            events.TriggerUp -= OnTriggerUp;
            // The stroke is ended, and the pencil is looked up, before base.Deactivate resets the
            // body part, because the lookup below depends on BodyPart.
            StopDrawing();

            // Parks the tool at the pencil's pose so the model, shown again by base.Deactivate,
            // appears where the pencil was.
            var pencil = Avatars.Avatars.TryGetLocalBodyPart(BodyPart)?.GetComponentInChildren<DrawingPencil>();
            if (pencil)
            {
                transform.position = pencil.transform.position;
                transform.rotation = pencil.transform.rotation;
            }

            base.Deactivate();
        }

        private void OnTriggerDown()
        {
            var pencil = Avatars.Avatars.TryGetLocalBodyPart(BodyPart)?.GetComponentInChildren<DrawingPencil>();
            if (pencil)
            {
                StartDrawing(pencil.transform);
            }
        }

        private void OnTriggerUp()
        {
            StopDrawing();
        }

        public void StartDrawing(Transform pointer)
        {
            this.pointer = pointer;
            // Each stroke is its own DrawingLine instance, coloured with the current marker
            // colour.
            currentLine = Instantiate(LinePrefab);
            currentLine.SetColor(Color);

            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(AudioEventStartDrawing, gameObject);
            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(AudioEventTrigger, gameObject);

            // Point sampling runs as a coroutine that ends by itself once StopDrawing clears
            // currentLine.
            StartCoroutine(DrawEnumerator());
            StateChange?.Invoke();
        }

        public void StopDrawing()
        {
            // Without an active stroke no stop sound plays, but StateChange below still fires.
            if (currentLine != null)
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(AudioEventStopDrawing, gameObject);

                currentLine.EndLine();
                currentLine = null;
            }
            StateChange?.Invoke();
        }

        private IEnumerator DrawEnumerator()
        {
            // Unity's object truth test also ends the loop if the line object was destroyed
            // elsewhere.
            while (currentLine)
            {
                if (currentLine && Vector3.Distance(pointer.position, lastPoint) > MinimumPointDistance)
                {
                    // Points are stored in the line's local space, so they stay placed relative to
                    // the line's own transform.
                    var v = currentLine.transform.InverseTransformPoint(pointer.position);
                    currentLine.AddPoint(v);
                    lastPoint = pointer.position;
                }
                yield return null;
            }
        }

        public override byte[] GetToolUpdateEventData()
        {
            return Color.ToBytes();
        }

        public void SetColor(Color color)
        {
            Color = color;

            // The colour is stored and announced even when there is no model or renderer to tint.
            if (model == null) return;

            var renderer = model.GetComponent<Renderer>();
            if (renderer == null) return;

            // Reading renderer.material gives this renderer its own material copy, so only this
            // model is tinted through _BaseColor.
            var mat = renderer.material;
            if (mat != null)
            {
                mat.SetColor("_BaseColor", color);
            }
        }

        public Color GetColor()
        {
            return color;
        }
    }
}
