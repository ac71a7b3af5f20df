/*
 * Pairs two web views under one Unity component: a content view that shows pages, and a control
 * view that loads an embedded JalnoRel UI page. On Start, unless content was already attached, it
 * asks MediaManager to create a content view. AttachContent then configures that view, wires its
 * events and, when no control exists, creates the control. Control initialization loads a URL
 * carrying the control's id and hooks Messaging so that outgoing messages are posted into the
 * control. Content events are relayed through the public events keyed by the control's id, and
 * currentSelection decides which view the on-screen keyboard serves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

using UnityEngine;
using UnityEngine.Events;

using Zensatra.Interfaces;
using Zensatra.Media;
using Zensatra.Media.Objects;
using Zensatra.Managers;
using Zensatra.Protocol.Proto.Presentation;

using Newtonsoft.Json;

using Vuplex.WebView;
using Zensatra.Platforms;

namespace Zensatra.JalnoRel.UI
{
	public class Web : MonoBehaviour
	{

		#region Properties
		/// <summary>
		/// Raised by OnWebViewSelect; it passes ControlId as the argument.
		/// </summary>
		public event Action<int> ControlSelect;
		public event Action<int> ContentSelect;
		/// <summary>
		/// Raised from content URL and title changes with the control's id and the content's full
		/// state.
		/// </summary>
		public event Action<int, WebviewState> StateChanged;
		public event Action<int, WebViewNavigation> NavigationChanged;
		public event Action<int, bool> SpeechRecognitionStateChanged;
		public event Action<int, DownloadChangedEventArgs> ContentDownloadProgressChanged;
		public event Action<int, FileSelectionEventArgs> ContentFileSelectionRequested;
		#endregion

		#region Variables
		/// <summary>
		/// Handle of the pending delayed keyboard toggle, kept so that a newer SetKeyboardActive
		/// call can cancel it before it fires.
		/// </summary>
		private UnityEngine.Coroutine latentKeyboardActivationRoutine;
		#endregion

		#region Inspector Declarations
		[SerializeField] private Canvas canvas;
		[SerializeField] private Transform keyboardPivot;
		#endregion

		#region Private
		/// <summary>
		/// The view that keyboard open and close calls target. It is null until a view is attached
		/// or set, and it is reset to null when a mouse mode is entered.
		/// </summary>
		private WebView currentSelection;
		private float contentOnPointerDownTime;
		/// <summary>
		/// Seconds a pointer must be held on content before a click counts as a long press. For
		/// example, pointer down at 2.0 and click at 3.5 gives 1.5, which exceeds 1.0.
		/// </summary>
		private float contentRightClickThreshold = 1.0f;
		private WebView content;
		[SerializeField] private RawImageMaterialConsumer contentConsumer;
		[SerializeField] private RectTransform contentRectTransform;
		/// <summary>
		/// Passed as WebView.InitParameters whenever a content view is created, including the
		/// replacement made by DetachContent.
		/// </summary>
		[SerializeField] private Vector2Int contentSize = new Vector2Int(1344, 768);
		private WebView control;
		[SerializeField] private RawImageMaterialConsumer controlConsumer;
		[SerializeField] private RectTransform controlRectTransform;
		[SerializeField] private Vector2Int controlSize = new Vector2Int(1366, 1024);
		#endregion

		#region Accessors
		/// <summary>
		/// Becomes true as soon as a content view is requested or attached, so Start skips creating
		/// another when AttachContent ran first. DetachContent requests a replacement, then sets it
		/// back to false.
		/// </summary>
		public bool ContentSet
		{
			get;
			private set;
		}

		public int ContentId
		{
			get
			{
				// Falls back to 0 with an error log when no content view is attached.
				if (content == null)
				{
					Debug.LogError("Web::ContentId: Content not found!");
					return 0;
				}

				return content.Id;
			}
		}

		public int ControlId
		{
			get
			{
				if (control == null)
				{
					Debug.LogError("Web::ContentId: Control not found!");
					return 0;
				}

				return control.Id;
			}
		}
		#endregion

		#region MonoBehaviours Callbacks
		private void Start()
		{
			if (ContentSet)
				return;

			int instanceId = GetInstanceID();
			Debug.Log($"Web::Start: {instanceId}");

			// Appends the instance id so that each Web object has a distinct name, for example
			// "Web - 12345".
			name = $"{name} - {instanceId}";

			CreateContentMediaObject();
		}

		private void OnKBAMPlatformModeChange(KBAMPlatform.Mode mode)
		{
			// Bitwise flag test: any mode containing the Mouse flag unfocuses both views, even
			// when other flags are also set.
			if ((mode & KBAMPlatform.Mode.Mouse) == KBAMPlatform.Mode.Mouse)
			{
				control.SetFocused(false);
				content.SetFocused(false);
				currentSelection = null; // make sure to reregister the initial selection when mouse is deactivated
			}
		}

		private void OnControlSelect()
		{
			OnWebViewSelect(control, ControlSelect);
		}

		private void OnControlSelect(object sender, PointerEventArgs args)
		{
			OnControlSelect();
		}

		private void OnContentSelect()
		{
			OnWebViewSelect(content, ContentSelect);
		}

		private void OnContentSelect(object sender, PointerEventArgs args)
		{
			OnContentSelect();
		}

		/// <summary>
		/// Notifies subscribers, then closes the keyboard on the previously selected view only when
		/// the selection moves. Selecting the same view twice leaves its keyboard open.
		/// </summary>
		private void OnWebViewSelect(WebView webView, Action<int> callback)
		{
			Debug.Log($"Web::OnWebViewSelect: {ControlId}");
			callback?.Invoke(ControlId);

			if (webView != currentSelection)
				WebViewKeyboardManager.Close(currentSelection);

			currentSelection = webView;
		}
		#endregion


		private void CreateContentMediaObject()
		{
			Debug.Log("Web::CreateContentMediaObject");
			ContentSet = true;
			// Creation completes through the callback, which runs AttachContent with the new id;
			// that call in turn creates the control if none exists yet.
			MediaManager.Create<WebView>("Web Content", (int id) => AttachContent(id), new WebView.InitParameters(contentSize));
		}

		private void OnContentPointerDown(object sender, System.EventArgs args)
		{
			contentOnPointerDownTime = Time.time;
		}

		private void OnContentClickedListener(object sender, ClickedEventArgs e)
		{
			var options = new PointerOptions();
			bool isLongPress = (Time.time - contentOnPointerDownTime) > contentRightClickThreshold;
			options.Button = isLongPress ? MouseButton.Middle : MouseButton.Left;

			// A short press sends nothing extra here. A long press replays a middle-button down
			// and up at the click point.
			if (isLongPress)
			{
				content.SetPointerDown(e.Point, options);
				content.SetPointerUp(e.Point, options);
			}
		}

		private void RegisterContentListeners()
		{
			// Shared setup: subscribes the consumer to the view's texture, binds culling and input
			// to the canvas rect, and hooks PointerDown to selection.
			RegisterListeners(content, canvas, contentRectTransform, contentConsumer, OnContentSelect);

			content.Terminated += OnContentTerminated;
			content.PointerDown += OnContentPointerDown;
			content.UrlChanged += OnContentUrlChanged;
			content.TitleChanged += OnContentTitleChanged;
			content.LoadProgressChanged += OnContentLoadProgressChanged;
			content.FocusedInputFieldChanged += OnContentInputFieldChanged;
			content.DownloadProgressChanged += OnContentDownloadProgressChanged;
			content.FileSelectionRequested += OnContentFileSelectionRequested;
		}

		/// <summary>
		/// Mirrors RegisterContentListeners handler for handler. It reads content, so it must run
		/// before the field is cleared.
		/// </summary>
		private void UnregisterContentListeners()
		{
			if (content == null)
			{
				Debug.LogError("Web::UnregisterContentListeners: Content not found!");
				return;
			}

			content.Terminated -= OnContentTerminated;
			content.PointerDown -= OnContentPointerDown;
			content.UrlChanged -= OnContentUrlChanged;
			content.TitleChanged -= OnContentTitleChanged;
			content.LoadProgressChanged -= OnContentLoadProgressChanged;
			content.FocusedInputFieldChanged -= OnContentInputFieldChanged;
			content.DownloadProgressChanged -= OnContentDownloadProgressChanged;
			content.FileSelectionRequested -= OnContentFileSelectionRequested;

			UnregisterListeners(content, contentConsumer, OnContentSelect);
		}

		private void OnContentTerminated()
		{
			Debug.LogError($"Web::OnContentTerminated: {content.Id}");
			OnWebViewTerminated();
		}

		private void OnContentUrlChanged(object sender, UrlChangedEventArgs e)
		{
			// Title and URL changes both resend the whole content state. This assumes control has
			// already been created.
			StateChanged?.Invoke(control.Id, content.GetState());
		}

		private void OnContentTitleChanged(object sender, EventArgs<string> e)
		{
			StateChanged?.Invoke(control.Id, content.GetState());
		}
		/// <summary>
		/// Intermediate progress types return early; the navigation flags are queried only after a
		/// Failed or Finished load. Because the method is async void, exceptions from the awaits
		/// cannot reach the event's raiser.
		/// </summary>
		private async void OnContentLoadProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			Debug.Log($"Web::OnContentLoadProgressChanged: Load process changed {e.Type}");

			if (e.Type != ProgressChangeType.Failed &&
				e.Type != ProgressChangeType.Finished)
				return;

			WebViewNavigation navigation = new WebViewNavigation
			{
				canGoBack = await content.CanGoBack(),
				canGoForward = await content.CanGoForward()
			};

			Debug.Log($"Web::OnContentLoadProgressChanged: Can go fwd = {navigation.canGoForward} Can go back = {navigation.canGoBack}");
			NavigationChanged?.Invoke(control.Id, navigation);
		}

		private void OnContentInputFieldChanged(object sender, FocusedInputFieldChangedEventArgs e)
		{
			Debug.Log($"Web::OnContentInputFieldChanged: {(control == null ? $"Control not initialized (ContentId {content.Id})" : control.Id.ToString())}, {e.Type}");

			// Only a focused text field counts as active. Any other type closes the keyboard and
			// turns the tablet hotkeys back on.
			bool active = (e.Type == FocusedInputFieldType.Text);

			SetKeyboardActive(active);
			Tablet.SetHotkeysActive(!active);

			if (active && KBAMPlatform.CurrentMode == KBAMPlatform.Mode.Navigation)
				KBAMPlatform.ToggleMouselook();
		}

		private void OnContentDownloadProgressChanged(object sender, DownloadChangedEventArgs e)
		{
			ContentDownloadProgressChanged?.Invoke(control.Id, e);
		}

		private void OnContentFileSelectionRequested(object sender, FileSelectionEventArgs e)
		{
			ContentFileSelectionRequested?.Invoke(control.Id, e);
		}

		private void OnControlInitialized(int mediaObjectId, string searchParams = null)
		{
			Debug.Log($"Web::control.WebViewInitialized: {mediaObjectId}");

			// Runs once MediaManager reports the control view created. The view is configured
			// before Messaging is hooked, so messages reach a fully set-up control.
			control = MediaManager.GetMediaObject<WebView>(mediaObjectId);
			control.SetControl(true);
			control.SetDragMode(DragMode.DragWithinPage);
			control.SetUserAgent(false);
			control.SetRestoreOnTermination(true);
			control.Terminated += OnControlWebViewTerminated;
			control.FocusedInputFieldChanged += OnContentInputFieldChanged;
			RegisterListeners(control, canvas, controlRectTransform, controlConsumer, OnControlSelect);

			// Registers this Web only once a control exists; Close unregisters it.
			Components.Web.Register(this);
			Messaging.RegisterMessageListener(control);
			// Every outgoing Messaging message is forwarded into the control page with
			// PostMessage.
			Messaging.SendMessage += OnMessagingSendControlMessage;

			// The URL carries ui=webcontrol, the control's id and any extra search parameters. It
			// is also stored as the restore URL, alongside SetRestoreOnTermination(true) above.
			string url = Messaging.MakeURLForEmbeddedJalnoRel("/", new []{ $"ui=webcontrol", $"instance-id={control.Id}", searchParams });
			control.LoadUrl(url);
			control.SetRestoreUrl(url);
		}

		private void OnControlWebViewTerminated()
		{
			Debug.LogError($"Web::OnControlWebViewTerminated: {content.Id}");
			OnWebViewTerminated();
		}

		private void OnMessagingSendControlMessage(string message)
		{
			control.PostMessage(message);
		}

		private void OnControlInputFieldChanged(object sender, FocusedInputFieldChangedEventArgs e)
		{
			Debug.Log($"Web::OnControlInputFieldChanged: {(control == null ? $"Control not initialized (ContentId {content.Id})" : control.Id.ToString())}, {e.Type}");

			bool active = (e.Type == FocusedInputFieldType.Text);

			SetKeyboardActive(active);
			Tablet.SetHotkeysActive(!active);

			if (active && KBAMPlatform.CurrentMode == KBAMPlatform.Mode.Navigation)
				KBAMPlatform.ToggleMouselook();
		}

		private void OnWebViewTerminated()
		{
			// Termination of either view ends a presentation only when the content view is the one
			// presenting.
			if (MediaManager.IsPresenting(content.Id))
				MediaManager.StopCurrentPresentation();
		}

		private void StopLatentKeyboardActivation()
		{
			if (latentKeyboardActivationRoutine != null)
			{
				StopCoroutine(latentKeyboardActivationRoutine);
				latentKeyboardActivationRoutine = null;
			}
		}

		/// <summary>
		/// After the wait, the toggle goes through SetKeyboardActive with no delay. That call's
		/// StopLatentKeyboardActivation clears the handle to this routine.
		/// </summary>
		private IEnumerator LatentKeyboardActivation(float delayInSecond, bool active)
		{
			Debug.Log($"Web::LatentKeyboardActivation: {control.Id}, delayInSeconds {delayInSecond}, active {active}");
			yield return new WaitForSeconds(delayInSecond);
			SetKeyboardActive(active);
		}

		private static void RegisterListeners(WebView webView, Canvas canvas, RectTransform rect, ITextureConsumer consumer, Action<object, PointerEventArgs> selectCallback)
		{
			MediaManager.Subscribe(webView.Id, consumer);

			webView.SetCullingCanvas(canvas);
			webView.SetInput(canvas, rect);
			webView.PointerDown += selectCallback;
		}

		private static void UnregisterListeners(WebView webView, ITextureConsumer consumer, Action<object, PointerEventArgs> selectCallback)
		{
			MediaManager.Unsubscribe(webView.Id, consumer);

			webView.SetCullingCanvas(null);
			webView.SetInput(null, null);
			webView.PointerDown -= selectCallback;
		}

		/// <summary>
		/// Ignores a second attach while content is set, and logs an error when the id does not
		/// resolve to a WebView.
		/// </summary>
		public void AttachContent(int mediaObjectId, string controlSearchParams = null)
		{
			Debug.Log($"Web::AttachContent: {mediaObjectId}");
			if (content != null)
			{
				Debug.LogError("Web::AttachContent: Already set, ignoring!");
				return;
			}

			WebView webView = MediaManager.GetMediaObject<WebView>(mediaObjectId);
			if (webView == null)
			{
				Debug.LogError("Web::AttachContent: Content not found!");
				return;
			}

			AttachContent(webView, controlSearchParams);
		}

		/// <summary>
		/// Unlike the id overload, this one does not check for existing content. Callers must
		/// ensure content is null, because a previous view's listeners would stay attached.
		/// </summary>
		public void AttachContent(WebView webView, string controlSearchParams = null)
		{
			Debug.Log($"Web::AttachToContent: {webView}");
			ContentSet = true;

			content = webView;

			content.SetControl(true);
			content.SetDownloadsEnabled(true);
			content.SetDragMode(DragMode.DragWithinPage);
			content.SetRestoreOnTermination(true);

			Debug.Log($"content.WebViewUrl: {content.Url}");

			RegisterContentListeners();

			// The control is created only once, so controlSearchParams take effect only on the
			// first attach.
			if (control == null)
				MediaManager.Create<WebView>("Web Control", id => OnControlInitialized(id, controlSearchParams), new WebView.InitParameters(controlSize));

			if (currentSelection == null)
				currentSelection = content;
		}

		/// <summary>
		/// Listeners are unregistered while content still refers to the view. Content is then
		/// cleared so that the replacement's AttachContent callback is not rejected as already set.
		/// Requires both views to be present.
		/// </summary>
		public WebView DetachContent()
		{
			Debug.Log($"Web::DetachContent: {content.Id}, {control.Id}");

			UnregisterContentListeners();

			if (currentSelection == content || currentSelection == control)
				WebViewKeyboardManager.Close(currentSelection);

			content.SetControl(false);

			WebView webView = content;
			content = null;

			contentConsumer.SetTargetEnabled(false);
			CreateContentMediaObject();
			// With content gone, keyboard requests fall back to the control.
			currentSelection = control;
			ContentSet = false;

			return webView;
		}

		/// <summary>
		/// Adopts an existing control view. Unlike OnControlInitialized, it loads no URL, does not
		/// hook Messaging and subscribes no texture consumer.
		/// </summary>
		public void SetControl(WebView mediaWebView)
		{
			Debug.Log("Web::SetControl: " + mediaWebView);
			if (control != null)
			{
				Debug.LogError("Web::SetControl: Already set, ignoring!");
				return;
			}

			control = mediaWebView;
			control.PointerDown += OnControlSelect;
			control.SetControl(true);
			control.FocusedInputFieldChanged += OnContentInputFieldChanged;

			Components.Web.Register(this);

			if (currentSelection == null)
				currentSelection = control;
		}

		/// <summary>
		/// Requires both views. It releases the keyboard, listeners, messaging hooks and the
		/// registry entry before destroying both media objects and this game object.
		/// </summary>
		public void Close()
		{
			Debug.Log($"Web::Close: Content {content.Id}, control {control.Id}");

			if (currentSelection == content || currentSelection == control)
				WebViewKeyboardManager.Close(currentSelection);

			UnregisterContentListeners();
			control.FocusedInputFieldChanged -= OnContentInputFieldChanged;
			content.SetControl(false);
			control.SetControl(false);

			Messaging.UnregisterMessageListener(control);
			Messaging.SendMessage -= OnMessagingSendControlMessage;

			Components.Web.Unregister(this);

			MediaManager.Destroy(content.Id);
			MediaManager.Destroy(control.Id);
			UnityEngine.Object.Destroy(gameObject);
		}

		public void ShowContent()
		{
			contentConsumer.SetTargetEnabled(true);
		}

		public void HideContent()
		{
			// Hiding also closes the keyboard on content, since the view is no longer visible to
			// type into.
			contentConsumer.SetTargetEnabled(false);

			if (content != null)
				WebViewKeyboardManager.Close(content);
		}

		public void GoBack()
		{
			content.GoBack();
		}

		public void GoForward()
		{
			content.GoForward();
		}

		public void Reload()
		{
			content.Reload();
		}

		public void ZoomIn()
		{
			content.ZoomIn();
		}

		public void ZoomOut()
		{
			content.ZoomOut();
		}

		public void LoadUrl(string url)
		{
			content.LoadUrl(url);
		}

		public void SelectContent()
		{
			OnContentSelect();
		}

		public void SelectControl()
		{
			OnControlSelect();
		}

		public Task<byte[]> CaptureScreenshot()
		{
			return content.CaptureScreenshot();
		}

		public string GetUrl()
		{
			return content.Url;
		}

		public string GetTitle()
		{
			return content.Title;
		}

		public WebviewState GetState()
		{
			return content.GetState();
		}

		public void SetPresentationActive(bool active)
		{
			Debug.Log($"Web::SetPresentationActive: {content.Id}, {active}");

			if (active)
				MediaManager.StartPresentation(content.Id, GetPresentationType());
			else
			{
				// Stopping acts only when content is the current presentation; otherwise it only
				// logs a mismatch.
				if (MediaManager.IsPresenting(content.Id))
					MediaManager.StopCurrentPresentation();
				else
					Debug.LogError("Web::SetPresentationActive: Current presentation mismatch!");
			}
		}

		public void SetKeyboardActive(bool active, float delayInSeconds = 0.0f)
		{
			// Any earlier pending toggle is cancelled first, so only the latest request takes
			// effect.
			StopLatentKeyboardActivation();

			// A delay at or below Mathf.Epsilon counts as immediate. For example, 0.5 schedules
			// the coroutine, while 0 opens or closes the keyboard on currentSelection now.
			if (delayInSeconds > Mathf.Epsilon)
				latentKeyboardActivationRoutine = StartCoroutine(LatentKeyboardActivation(delayInSeconds, active));
			else
			{
				if (active)
					WebViewKeyboardManager.Open(currentSelection, keyboardPivot);
				else
					WebViewKeyboardManager.Close(currentSelection);
			}
		}

		private static Protocol.Proto.Presentation.Start.Types.Type GetPresentationType()
		{
			return Protocol.Proto.Presentation.Start.Types.Type.WebView;
		}

		[Serializable]
		private struct FileUploadStatus
		{
			public string filePath;
			public float progress;
			public string status;
		}
	}
}
