/*
 * Drives a tablet-mounted camera through public calls: flipping its pivot for a selfie view,
 * setting the lens focal length, toggling a composition grid and rendering a frame on request. It
 * subscribes to DesktopPlatform mode changes while enabled and runs the handler once on enable
 * with the current mode.
 */
#region Vuplex
#endregion

using Zensatra.Managers;
using Zensatra.Interfaces;
using Zensatra.Platforms;
using Zensatra.UI;
using Zensatra.UI.VR;
using Debug = UnityEngine.Debug;
using UnityEngine.UI;
using Vuplex.WebView;
using UnityEngine;
using SimpleFileBrowser;

namespace Zensatra.JalnoRel.UI
{
	public class TabletCamera : MonoBehaviour
	{
		private bool flipped;
		
		[Tooltip("Camera's pivot, used to toggle selfie mode")]
		[SerializeField]private Transform pivot;
		
		[Tooltip("Parent canvas, required to switch the render mode for KBAMPlatform.")]
		[SerializeField]
		private Canvas canvas;

		[SerializeField]
		private Camera tabletCamera;

		[SerializeField]
		private RawImage viewFinder;

		[SerializeField]
		private GameObject compositionGrid;

		private Camera kbamCamera => KBAMPlatform.Camera;

		public RawImage ViewFinder => viewFinder;

		private void OnEnable()
		{
			DesktopPlatform.ModeChange += OnDesktopPlatformModeChange;
			OnDesktopPlatformModeChange(DesktopPlatform.CurrentMode);
		}

		private void OnDisable()
		{
			DesktopPlatform.ModeChange -= OnDesktopPlatformModeChange;
		}
		
		/// <summary>
		/// Called everytime there is a change in the DesktopPlatform
		/// </summary>
		private void OnDesktopPlatformModeChange(DesktopPlatform.Mode mode)
		{
		}
		/// <summary>
		/// Flips camera in selfie mode
		/// </summary>
		public void FlipCamera()
		{
			// flipped starts false, so the first call sets it to true and turns the pivot to 0
			// degrees about Y, and the next call turns it back to 180 degrees.
			flipped = !flipped;
			pivot.localRotation = Quaternion.Euler(0f, flipped ? 0 : 180, 0f);
		}
		
		public void SetFocalLength(float fovValue)
		{
			// The value is applied as the camera's focal length, not as a field of view, whatever
			// the parameter is named.
			tabletCamera.focalLength = fovValue;
		}

		public void SetGridActive(bool active)
		{
			compositionGrid.SetActive(active);
		}

		/// <summary>
		/// Render camera output
		/// </summary>
		public void Render()
		{
			tabletCamera.Render();
		}
	}
}
