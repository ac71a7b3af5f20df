/*
 * Trigger collider on a drawing tool, active for the local avatar only. It starts drawing on the
 * first painting canvas it enters and presses any buttons it touches. It stops drawing when it
 * leaves that canvas or is disabled.
 */
using System;
using Zensatra.Avatars;
using Zensatra.Avatars.Tools;
using Zensatra.Network.Managers;
using Zensatra.Objects;
using Zensatra.UI;
using UnityEngine;
using Unity.Mathematics;
using Random = UnityEngine.Random;

namespace Zensatra.Tools
{
	[RequireComponent(typeof(Collider))]
	public class DrawingBrush : MonoBehaviour
	{
		public uint2 CanvasPixel { get; set; }
		public PaintingCanvas ActiveCanvas{ get; private set; }
		public float BrushSize = 0.1f;
		public Transform StickyBrushTransform;
		public bool IsEraser = false;
		public float2 PreviousFramePosition { get; set; } = new float2(-1);

		Drawing2DPencil tool;
		bool isLocal;

		void Start()
		{
			tool              = GetComponentInParent<Drawing2DPencil>();
			Zensatra.Avatars.Avatar avatar = GetComponentInParent<Zensatra.Avatars.Avatar>();
			// Brushes on remote avatars stay inert, because every trigger response below checks
			// this flag.
			isLocal           = avatar == Zensatra.Avatars.Avatars.Local;
		}

		private void OnDisable()
		{
			ExitCanvas();
		}

		void OnTriggerEnter(Collider other)
		{
			PaintingCanvas paintingCanvas = other.GetComponent<PaintingCanvas>();
			
			// Only one canvas is active at a time; entering a second canvas while on one is
			// ignored until the first is left.
			if (isLocal && !ActiveCanvas && paintingCanvas)
			{
				ActiveCanvas?.RemoveActiveDrawTool(tool.VRTool);
				paintingCanvas?.AddActiveDrawTool(tool.VRTool);
				tool.VRTool.Brush = this;
				tool.VRTool.SendHapticImpulse(0, .1f, .01f); // small vibration
				tool.VRTool.StartDrawing();
				ActiveCanvas = paintingCanvas;
			}
			
			Button button = other.GetComponent<Button>();
			if (isLocal && button)
			{
				button.OnPress.Invoke(tool.VRTool.Manipulator);
			}
		}

		void OnTriggerExit(Collider other)
		{
			// Leaving any other collider keeps the current canvas active.
			if (other.GetComponent<PaintingCanvas>() == ActiveCanvas)
			{
				ExitCanvas();
			}
		}
		
		public void ExitCanvas()
		{
			if (isLocal)
			{
				ActiveCanvas?.RemoveActiveDrawTool(tool.VRTool);
				// Resets to the same (-1, -1) value the property starts with, and recentres the
				// sticky brush on the tool.
				PreviousFramePosition = new float2(-1);
				StickyBrushTransform.localPosition = Vector3.zero;
				ActiveCanvas = null;
				tool.VRTool.StopDrawing();
			}
		}
	}
}
