/*
 * Turns pointer drags on a UI input surface into brush strokes on a PaintingCanvas. Start sizes
 * the input rect to the canvas's Width and Height. Each drag event flips Y and paints a segment
 * from the last point to the new one. The stroke uses the canvas's current marker size, colour and
 * eraser state.
 */
using Zensatra.Utils;
using AOT;
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using static Unity.Mathematics.math;
using Vuplex.WebView;

namespace Zensatra.Objects {
    public class WhiteboardDesktopBrush : MonoBehaviour {

        [SerializeField, Tooltip("CanvasInput where we are receiving input to the whiteboard.")]
        private CustomCanvasPointerInputDetector inputDetector;
        [SerializeField, Tooltip("The PaintingCanvas to receive the brushstrokes.")]
        private PaintingCanvas canvas;
        [SerializeField, Tooltip("Marker radii.")]
        private float[] markerRadii;

        private float2 previousPosition;

        /// <summary>
        /// Handlers are attached here and detached in OnDisable, so a disabled brush receives no
        /// drag events and re-enabling does not attach twice.
        /// </summary>
        void OnEnable() {
            inputDetector.Dragged += OnDragged;
            inputDetector.BeganDrag += OnBeganDrag;
        }

        void OnDisable() {
            inputDetector.Dragged -= OnDragged;
            inputDetector.BeganDrag -= OnBeganDrag;
        }


        private void Start() {
            var rt = inputDetector.GetComponent<RectTransform>();
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, canvas.Width);
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, canvas.Height);
        }

        private void OnBeganDrag(object sender, EventArgs<Vector2> e) {
            // Y is flipped, so an input y of 0.25 becomes 0.75; setting previousPosition first
            // makes the first stroke a zero-length dot at the press point.
            float2 position = new float2(e.Value.x, 1f - e.Value.y);
            previousPosition = position;
            PaintPosition(position);
        }

        private void OnDragged(object sender, EventArgs<Vector2> e) {
            float2 position = new float2(e.Value.x, 1f - e.Value.y);
            PaintPosition(position);
        }

        private void PaintPosition(float2 position) {
            // Strokes made while the canvas loads are dropped without moving previousPosition, so
            // the next stroke afterwards starts from the last point painted.
            if (canvas.IsLoading) return;
            // markerRadii needs an entry for every CurrentMarkerSize index, and IsTextured is 1
            // while the eraser is active.
            canvas.ExecuteBrushStroke(new PaintingCanvas.BrushStroke {
                Radius = markerRadii[canvas.CurrentMarkerSize],
                StartPosition = previousPosition,
                EndPosition = position,
                Color = canvas.CurrentMarkerColor,
                Rotation = 0,
                StartStrength = 1,
                EndStrength = 1,
                IsTextured = (byte)(canvas.IsEraserActive ? 1 : 0),
                Order = 0
            },
            true);
            previousPosition = position;
        }
    }

}
