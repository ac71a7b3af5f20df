/*
 * Holds the state of a 2D canvas marker or eraser and turns the brush's pose against a canvas into
 * stroke parameters. The size index picks a radius from MarkerRadii, and the value 3 also stands
 * for the eraser, which swaps the visible model to eraserModel. ProcessBrush projects the brush
 * into normalized canvas coordinates, decides whether this frame is a hit, remembers position and
 * strength for the next call and sends a haptic pulse. Colour and size changes fire StateChange
 * and are serialized as the update data.
 */
using Zensatra.Audio.Events;
using Zensatra.Avatars.Tools;
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Objects;
using Zensatra.Protocol.Proto.Avatar;
using Zensatra.Utils;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;

namespace Zensatra.Tools
{
    public class Drawing2D : GrabbableVRToolBase, IColor
    {
        public enum ToolType { Pen, Eraser }

        [Tooltip("Model which is shown when the tool is configured as an Eraser, otherwise the model from base class is used which is a model for marker.")]
        [SerializeField] private GameObject eraserModel;

        public string AudioEventStartDrawing;
        public string AudioEventStopDrawing;
        public string AudioEventStartErasing;
        public string AudioEventStopErasing;

        /// <summary>
        /// Haptic amplitude per unit of normalized canvas distance moved between two calls.
        /// </summary>
        private float HapticScale = 0.5f;
        public DrawingBrush Brush { get; set; }

        public struct Properties
        {
            public Color Color;
            public int Size;
        }

        /// <summary>
        /// Brush radius for each size index; ProcessBrush indexes this array directly with
        /// MarkerProperties.Size, so the size must be a valid index into it.
        /// </summary>
        public float[] MarkerRadii = new float[4];
        private Properties properties;

        /// <summary>
        /// Strength from the previous ProcessBrush call, handed out as the previous strength on the
        /// next call.
        /// </summary>
        private float previousStrength;

        public override string Name
        {
            get { return "2DMarker"; }
        }

        public Properties MarkerProperties
        {
            get
            {
                return properties;
            }
            private set
            {
                properties = value;
                StateChange?.Invoke();
            }
        }

        void Start()
        {
            ShowModel();
        }

        public override void Activate(int id, BodyPart bodyPart, Manipulator manipulator)
        {
            base.Activate(id, bodyPart, manipulator);
            // base.Activate hides the marker model; hiding the eraser model too means neither
            // model shows while the tool is held.
            eraserModel.SetActive(false);
        }

        public override void Deactivate()
        {
            base.Deactivate();
            ShowModel();
        }

        private void ShowModel()
        {
            // 3 is the value SetToolType writes for an eraser, so any size of 3, including one set
            // by SetDrawingSize, shows the eraser model.
            var isEraser = properties.Size == 3;

            model.SetActive(!isEraser);
            eraserModel.SetActive(isEraser);

            if (!isEraser)
            {
                var grabbableObject = model.GetComponent<GrabbableObject>();
                if (grabbableObject)
                {
                    grabbableObject.DisableGrabberUIInternaction = false;
                }
            }
        }

        public void SetToolType(ToolType type)
        {
            // Choosing the pen always resets the size to 1, replacing any size chosen before.
            properties.Size = type == ToolType.Eraser ? 3 : 1;
            ShowModel();
        }

        public void SetColor(Color color)
        {
            // Properties is a struct, so it is copied, edited and written back through the setter,
            // which fires StateChange.
            var props = MarkerProperties;
            props.Color = color;
            MarkerProperties = props;
        }

        public void SetDrawingSize(int size)
        {
            var props = MarkerProperties;
            props.Size = size;
            MarkerProperties = props;
        }

        public void StartDrawing()
        {
            StateChange?.Invoke();
            if (Brush != null)
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(Brush.IsEraser ? AudioEventStartErasing : AudioEventStartDrawing, gameObject);
            }
        }

        public void StopDrawing()
        {
            StateChange?.Invoke();
            if (Brush != null)
            {
                ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(Brush.IsEraser ? AudioEventStopErasing : AudioEventStopDrawing, gameObject);
            }
        }

        public bool ProcessBrush(out float2 previousPosition, out float2 position, out float radius, out float previousStrength, out float strength, out bool isEraser, out float rotation)
        {
            // Brush and its ActiveCanvas are used without checks, so both must be set before this
            // is called.
            var posWS = (float3)Brush.transform.position;
            var posOS = (float3)Brush.ActiveCanvas.transform.InverseTransformPoint(posWS);

            // When the brush is on the canvas's positive local z side, the sticky transform is
            // snapped onto the plane, while posOS keeps its depth for the strength below.
            if (posOS.z > 0.0f)
            {
                // move the position onto the plane of the canvas
                posWS = Brush.ActiveCanvas.transform.TransformPoint(posOS.x, posOS.y, 0);
                Brush.StickyBrushTransform.position = posWS;
            }
            float width = Brush.ActiveCanvas.Width;
            float height = Brush.ActiveCanvas.Height;

            // Normalizes to canvas units centred on the canvas: with Width 2, Height 1,
            // LengthCorner 0.2 and posOS (0.5, 0.3), x becomes 0.25 and y becomes (0.3 - 0.1) / 1
            // = 0.2, and adding 0.5 below gives position (0.75, 0.7).
            posOS.x /= width;
            posOS.y -= Brush.ActiveCanvas.LengthCorner / 2.0f;
            posOS.y /= height;

            previousPosition = Brush.PreviousFramePosition;
            position = posOS.xy + 0.5f;

            // The uint2 cast truncates, so with Resolution 1024 the example maps to pixel (768,
            // 716).
            uint2 pointerCanvasPixel = (uint2)(position * Brush.ActiveCanvas.Resolution);
            // A hit needs the brush's up axis to point against the canvas forward, a different
            // pixel from the last hit, and a previous position whose x is not -1; staying on the
            // same pixel returns false.
            bool hit = Vector3.Dot(Brush.transform.up, Brush.ActiveCanvas.transform.forward) < 0.0f &&
                    (math.any(pointerCanvasPixel != Brush.CanvasPixel)) &&
                    Brush.PreviousFramePosition.x != -1;

            if (hit)
            {
                Brush.CanvasPixel = pointerCanvasPixel;
                // Amplitude grows with distance moved: a move of 0.1 in normalized units gives 0.5
                // * 0.1 = 0.05 for 0.02 seconds.
                SendHapticImpulse(0, HapticScale * math.distance(previousPosition, position), 0.02f);
            }

            // Stored on every call, hit or not, so the next call's previousPosition is always this
            // call's position.
            Brush.PreviousFramePosition = position;

            // Strength rises linearly with depth and saturates at half the radius: radius 0.01
            // with z 0.002 gives 0.4, any z of 0.005 or more gives 1, and z at or below 0 gives 0.
            float s = math.clamp(2 * posOS.z / MarkerRadii[MarkerProperties.Size], 0, 1);

            radius = MarkerRadii[MarkerProperties.Size];
            strength = s;
            previousStrength = this.previousStrength;
            this.previousStrength = strength;
            isEraser = Brush.IsEraser;

            // The brush's right axis is flattened into the canvas plane; atan2(x, y) then gives 0
            // for a right axis along canvas +y and π/2 for one along +x.
            var x = (float3)Brush.ActiveCanvas.transform.InverseTransformDirection(Brush.transform.right);
            x.z = 0;
            var xy = math.normalize(x).xy;
            rotation = math.atan2(xy.x, xy.y);
            
            return hit;
        }

        public override byte[] GetToolUpdateEventData()
        {
            return MarkerProperties.ToBytes();
        }

        public Color GetColor()
        {
            return properties.Color;
        }
    }
}
