/*
 * Base tablet that manages a UIStack of apps and a header, and exposes loading indicators and a
 * background toggle. Opening an app activates the tablet, shows the header and pushes the app
 * prefab on the stack; closing pops one app or all of them. Deactivation pops all apps before
 * hiding the object and then raises TabletClose, while activation raises TabletOpen. Subclasses
 * supply the mode, canvas render mode and keyboard handling.
 */
using Zensatra.Interfaces;
using Zensatra.Tablet.Apps;
using Zensatra.UI;

using MimeTypes;
using MimeTypes.LibraryAdapters;

using SimpleFileBrowser;

using System;
using System.IO;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace Zensatra.Tablet
{
	[RequireComponent(typeof(UIStack))]
	public abstract class TabletBase : MonoBehaviour, ITablet
	{
		public event Action TabletOpen;
		public event Action TabletClose;

		private UIStack stack;
		private Header header;
		[SerializeField] private GameObject indeterminateLoadingWheel;
		[SerializeField] private GameObject indeterminateLoadingBar;
		[SerializeField] private TextMeshProUGUI indeterminateLoadingBarTitle;
		[SerializeField] private Image indeterminateLoadingBarImage;
		[SerializeField] private GameObject contentBackground;

		[Tooltip("Prefab for alternative JalnoRel main menu prefab,which replaces the UIStack DefaultContentPrefab if '-ZensatraWebOs' commandline argument is given.")]
		[SerializeField]
		UIStackContent jalnoRelPrefab;

		[SerializeField] protected FileBrowser fileBrowser;

		public abstract TabletMode GetMode();
		public abstract void SetCanvasMode(RenderMode mode);
		public abstract void SetKeyboardActive(bool active);
		public abstract void AddKeyboardInputListener(Action<string> listener);
		public abstract void RemoveKeyboardInputListener(Action<string> listener);

		protected virtual void Awake()
		{
			stack = GetComponent<UIStack>();
			// If no Header is found, header stays null and the header methods below do nothing
			// through their null checks.
			header = GetComponentInChildren<Header>();

		}

		public virtual void SetActive(bool active)
		{
			if (!active)
			{
				CloseAllApps();
			}

			gameObject?.SetActive(active);

			// The event raised follows the requested state, whether or not the object was already
			// in that state.
			var evt = active ? TabletOpen : TabletClose;
			evt?.Invoke();
		}

		public TabletAppBase OpenApp(TabletAppBase prefab)
		{
			SetActive(true);
			SetHeaderActive(true);
			// The pushed result is cast with as, so content that is not a TabletAppBase comes back
			// as null.
			return stack?.Push(prefab) as TabletAppBase;
		}

		public void CloseCurrentApp()
		{
			SetHeaderActive(true);
			stack?.Pop();
		}

		public void CloseAllApps()
		{
			SetHeaderActive(true);
			stack?.PopAll();
		}

		public void SetHeaderActive(bool active)
		{
			header?.gameObject?.SetActive(active);
			// Showing or hiding the header also re-enables its back button.
			SetHeaderBackButtonActive(true);
		}

		public void Close()
		{
			SetActive(false);
		}

		public bool IsActive()
		{
			return gameObject.activeInHierarchy;
		}

		public TabletAppBase GetCurrentApp()
		{
			return stack.Current as TabletAppBase;
		}

		public void SetHeaderTitle(string title)
		{
			header?.SetTitle(title);
		}

		public void SetHeaderBackButtonActive(bool active)
		{
			header?.SetBackButtonActive(active);
		}

		public GameObject SetCustomHeader(GameObject prefab)
		{
			return header?.SetCustomHeader(prefab);
		}

		public void SetIndeterminateLoadingWheelActive(bool active)
		{
			indeterminateLoadingWheel?.SetActive(active);
		}

		public void SetContentBackgroundActive(bool active)
		{
			contentBackground?.SetActive(active);
		}

		public void SetIndeterminateLoadingBarActive(bool active, string title = null)
		{
			indeterminateLoadingBar.SetActive(active);
			// The title is assigned on every call, so hiding the bar without a title sets it to
			// null.
			indeterminateLoadingBarTitle.text = title;
		}

		public void SetIndeterminateLoadingBarValue(float value)
		{
			indeterminateLoadingBarImage.fillAmount = value;
		}


		public bool ShowFileDialog(Action<string> onSuccess, Action onCancel, bool folderMode = false, string initialPath = null,
									string title = "Select File", string loadButtonText = "Select")
		{
			return false;
		}

		public void HideFileDialog()
		{

		}
	}
}
