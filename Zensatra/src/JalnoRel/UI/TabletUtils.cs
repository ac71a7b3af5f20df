/*
 * Forwards Tablet visibility changes to UnityEvents assigned in the inspector, and exposes
 * Tablet's show and hide calls as instance methods for UI bindings.
 */
using Zensatra.Auth;
using UnityEngine;
using UnityEngine.Events;

namespace Zensatra.JalnoRel.UI
{
	[System.Serializable]
	public class VisibilityEvent : UnityEvent<bool>
	{
	}
			
	public class TabletUtils : MonoBehaviour
	{
		public UnityEvent OnShow;
		public UnityEvent OnHide;

		public VisibilityEvent OnVisibility;
		public VisibilityEvent OnVisibilityInverse;

		private void OnEnable()
		{
			Tablet.VisibilityChange += OnVisibilityChange;
		}

		private void OnDisable()
		{
			Tablet.VisibilityChange -= OnVisibilityChange;
		}

		private void OnVisibilityChange(bool visible)
		{
			(visible ? OnShow : OnHide)?.Invoke();
			OnVisibility?.Invoke(visible);
			OnVisibilityInverse?.Invoke(!visible);
		}

		public void Show()
		{
			Tablet.Show();
		}

		public void Hide()
		{
			Tablet.Hide();
		}

		public void SetVisibility(bool visible)
		{
			if (visible)
			{
				// Goes through Tablet.Show, which does nothing when the tablet is already visible.
				Show();
			}
			else
			{
				Hide();
			}
		}

		public void ToggleVisibility()
		{
			SetVisibility(!Tablet.Visible);
		}
	}
}
