#region Vuplex
using Vuplex.WebView;
#endregion

using Zensatra.Browser;
using Zensatra.Managers;
using Zensatra.Tools;
using Zensatra.Network;
using Zensatra.Network.Handlers;

using Zensatra.Media.Objects;
using Zensatra.Auth;
using Zensatra.Platforms;
using Zensatra.UI.VR;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using SimpleFileBrowser;
using Debug = UnityEngine.Debug;
using Input = UnityEngine.Input;
using Zensatra.Interfaces;
using System.Web;

namespace Zensatra.JalnoRel.UI
{
	[AllowImplicitInstantiation]
	public class Tablet : Managers.ZensatraManager<Tablet>
	{
		#region TabletTool
		[Serializable]
		public struct TabletToolInfo
		{
			/// <summary>
			/// Prefab of the toolset.
			/// </summary>
			public VRTool prefab;
			
			/// <summary>
			/// Transform used for spawning the tool.
			/// </summary>
			public Transform spawn;
		}
		#endregion

		#region Fields
        /// <summary>
		/// Visibility of the Tablet.
		/// </summary>
        private static bool visible = false;

        /// <summary>
		/// Globally unique speech id.
		/// </summary>
		public static string JalnoRelTabletSpeechID;
		
		/// <summary>
		/// Controls whether the Tablet is shown for initial login attempt.
		/// </summary>
		private bool showOnLogin = true;
        
		/// <summary>
		/// Used for restarting the loadingScreen shutdown routine.
		/// </summary>
		private Coroutine loadingScreenDisable;

		/// <summary>
		/// How long loading screen is shown after receiving loading completed from WebView with the 
		/// intention of preventing flashing graphics.
		/// </summary>
		[Tooltip("How long loading screen is shown after receiving loading completed from WebView with the intention of preventing flashing graphics.")]
		[SerializeField]
		private float loadingScreenDisableDelay = 3f;

		/// <summary>
		/// List of available tools.
		/// </summary>
		[Tooltip("List of available tools.")]
		[SerializeField]
		private List<TabletToolInfo> tools = new List<TabletToolInfo>();

		/// <summary>
		/// Colliders used for creating a window frame like mini-collider
		/// shell for the Tablet.
		/// </summary>
		[SerializeField]
		private BoxCollider TopCollider;
		[SerializeField]
		private BoxCollider BottomCollider;
		[SerializeField]
		private BoxCollider LeftCollider;
		[SerializeField]
		private BoxCollider RightCollider;

		[SerializeField]
		private Transform TopColliderCenter;
		[SerializeField]
		private Transform BottomColliderCenter;
		[SerializeField]
		private Transform LeftColliderCenter;
		[SerializeField]
		private Transform RightColliderCenter;

		[SerializeField]
		private Transform imageSpawnpoint;
		[SerializeField]
		private Canvas canvas;

		/// <summary>
		/// Transform for all world space movement, should be outside the canvas.
		/// </summary>
		[Tooltip("Transform for all world space movement, should be outside the canvas.")]
		[SerializeField]
		private Transform grabTransform;

		/// <summary>
		/// Frame used in when the canvas is set to world space.
		/// </summary>
		[Tooltip("Frame used in when the canvas is set to world space.")]
		[SerializeField]
		private GameObject frame;
		
		[SerializeField]
		private Camera camera;
		[SerializeField]
		private RawImage cameraImage;
		[SerializeField]
		private GameObject compositionGrid;

		/// <summary>
		/// Where the created note spawns in VR mode
		/// </summary>
		[Tooltip("Where the created note spawns in VR mode")]
		[SerializeField]
		private Transform noteSpawnLocation;
		
		[SerializeField]
		private GameObject loadingScreen;

		/// <summary>
		/// Where the WebView content is shown.
		/// </summary>
		private WebView tablet;

		[SerializeField]
		private RectTransform rect;

		/// <summary>
		/// Used to show the WebView content on a texture.
		/// </summary>
		[SerializeField]
		private RawImageMaterialConsumer consumer;

		/// <summary>
		/// How many minutes must the HMD be unmounted to initiate a login reload. Affects Quest devices!
		/// </summary>
		[Tooltip("How long must the HMD be unmounted (in minutes) to initiate a login reload. Affects Quest devices!")]
		[SerializeField]
		private int reloadInterval = 10;

		[SerializeField]
		private Vector2Int size = new Vector2Int(1366, 1024);

		[SerializeField]
		private WebViewBlitSettings settings;

		/// <summary>
		/// The associated web script. This component should be disabled!
		/// </summary>
		[Tooltip("The associated web script. This component should be disabled!")]
		[SerializeField]
		private Web web;
		
		[SerializeField]
		private PresentationViewer presentationViewer;
		
		/// <summary>
		/// Offset for positioning FileBrowser panel over tablet
		/// </summary>
		[Tooltip("Offset for positioning FileBrowser panel over tablet")]
		[SerializeField]
		private Vector3 FileBrowserFollowOffset;

		/// <summary>
		/// You can override default JalnoRel url this or using a commandline argument: '--JalnoRelWeb=http://example.org/'.
		/// </summary>
		[Tooltip("You can override default JalnoRel url this or using a commandline argument: '--JalnoRelWeb=http://example.org/'.")]
		[SerializeField]
		private string jalnoRelUrlOverride = "";
		
		/// <summary>
		/// Start of Google Account URL.
		/// </summary>
		[Tooltip("Start of Google Account URL.")]
		[SerializeField]
		private string googleLoginUrlDomain = "https://accounts.google.com";

		private bool active;

		private DateTime hmdUnmountTime;

		/// <summary>
		/// Back button for the login environment where a web based button cannot be embedded.
		/// </summary>
		[Tooltip("Back button for the login environment where a web based button cannot be embedded.")]
		[SerializeField]
		private Button backToLoginButton;
		#endregion

		#region Properties
		/// <summary>
		/// Visibility of the Tablet.
		/// </summary>
		public static bool Visible
		{
			get => visible;
			private set
			{
				visible = value;
				VisibilityChange?.Invoke(visible);
			}
		}
		#endregion

		#region Public Events
		public static event Action<bool> VisibilityChange;
		#endregion

		#region Events
		/// <summary>
		/// Returns true if current mode is VR
		/// </summary>
		private bool VRActive => DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR;
		
		private void OnEnable()
		{
			VisibilityChange += OnVisibilityChange;
			LocalScene.AfterSceneLoaded += OnAfterSceneLoaded;
			RoomManager.BeforeRoomChange += OnBeforeRoomChange;
			MediaManager.PresentationStart += OnPresentationStart;
			MediaManager.PresentationStop += OnPresentationStop;
			DesktopPlatform.ModeChange += OnDesktopPlatformModeChange;
		}

		private void OnDisable()
		{
			VisibilityChange -= OnVisibilityChange;
			LocalScene.AfterSceneLoaded -= OnAfterSceneLoaded;
			RoomManager.BeforeRoomChange -= OnBeforeRoomChange;
			MediaManager.PresentationStart -= OnPresentationStart;
			MediaManager.PresentationStop -= OnPresentationStop;
			DesktopPlatform.ModeChange -= OnDesktopPlatformModeChange;
			
			AuthenticationTools.onLogin -= Login;
			AuthenticationTools.onLoginExpired -= Login;
			AuthenticationTools.onAuthenticationStatusChanged -= OnAuthStatusChanged;
		}

		private void OnTabletInitialized(int mediaObjectId)
		{
			Debug.Log($"Tablet::OnTabletInitialized: {mediaObjectId}");

			tablet = MediaManager.GetMediaObject<WebView>(mediaObjectId);

			// Sets the finger dragging mode for WebView.
			tablet.SetDragMode(DragMode.DragWithinPage);

			// With restore enabled, the WebView reloads the URL given to SetRestoreUrl after
			// termination; Login keeps that URL set to the login page.
			tablet.SetRestoreOnTermination(true);

			// Associate the WebView components for KBAMPlatform.
			tablet.SetCullingCanvas(canvas);
			tablet.SetInput(canvas, rect);

			tablet.Terminated += OnTabletWebViewTerminated;
			tablet.LoadProgressChanged += OnWebViewLoadProgressChanged;

			Messaging.RegisterMessageListener(tablet);
			Messaging.SendMessage += OnMessagingSendMessage;
			
			MediaManager.Subscribe(mediaObjectId, consumer);
			
			// The web component is expected to start disabled and is turned on only here, once it
			// has a WebView to control.
			web.enabled = true;
			web.SetControl(tablet);
			// Authentication waits for scene initialisation, so it is started last, after every
			// WebView hook is in place.
			StartCoroutine(Authenticate());
		}

		/// <summary>
		/// Fires after every visibility change, so the tablet re-snaps to the VR pivot each time it
		/// is shown in VR; a position set before Show is overwritten.
		/// </summary>
		private void OnVisibilityChange(bool visible)
		{
			if (visible && DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR)
			{
				SetPosition(VRUI.TabletPivotPosition);
				SetRotation(VRUI.TabletPivotRotation);
			}
		}
		
		/// <summary>
		/// Relays outgoing messages into the tablet's WebView; subscribed only once the WebView
		/// exists, so tablet is never null here.
		/// </summary>
		private void OnMessagingSendMessage(string message)
		{
			tablet.PostMessage(message);
		}

		/// <summary>
		/// For now, every time scene changes the current room, JalnoRel must be rendered
		/// invisible because of conflicts in the JalnoRel web ui in how it is supposed
		/// to care overly about which room loads and what the user was doing before 
		/// moving to another room. It's too stateful.
		/// </summary>
		/// <param name="room"></param>
		private void OnBeforeRoomChange(RoomManager.Room room)
		{
			if (Visible)
			{
				SetVisibilityInternal(false);
			}
		}

		private void OnAfterSceneLoaded()
		{
			// If hotkeys are enabled, enable them.
			KBAMPlatform.SetHotkeysActive(true);
		}

		private void OnPresentationStart(string id)
		{
			if (presentationViewer == null)
				return;

			int mediaObjectId = MediaManager.GetPresentationSourceId(id);
			MediaManager.Subscribe(mediaObjectId, (ITextureConsumer)presentationViewer);
			MediaManager.Subscribe(mediaObjectId, (IAudioConsumer)presentationViewer);
		}

		private void OnPresentationStop(string id)
		{
			if (presentationViewer == null)
				return;

			int mediaObjectId = MediaManager.GetPresentationSourceId(id);
			MediaManager.Unsubscribe(mediaObjectId, (ITextureConsumer)presentationViewer);
			MediaManager.Unsubscribe(mediaObjectId, (IAudioConsumer)presentationViewer);
		}

		private void OnDesktopPlatformModeChange(DesktopPlatform.Mode mode)
		{
			if (mode == DesktopPlatform.Mode.VR && Visible)
			{
				Hide();
			}
		}

		private void OnTabletWebViewTerminated()
		{
			Debug.Log("Tablet::OnTabletWebViewTerminated");
			
			web.HideContent();
			presentationViewer.SetActive(false);
		}

		private void OnWebViewLoadProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// Only intermediate progress events show the loading screen; each one restarts the
			// hide timer, so the screen stays up until no progress arrives for
			// loadingScreenDisableDelay seconds (3 s by default).
			if (e.Type != ProgressChangeType.Finished && e.Type != ProgressChangeType.Started)
			{
				loadingScreen.SetActive(true);

				if (loadingScreenDisable != null)
				{
					StopCoroutine(loadingScreenDisable);
					loadingScreenDisable = null;
				}

				loadingScreenDisable = StartCoroutine(LatentLoadingScreenDisable(loadingScreenDisableDelay));
			}
		}
		
		private IEnumerator LatentLoadingScreenDisable(float delay)
		{
			yield return new WaitForSeconds(delay);

			loadingScreen.SetActive(false);
		}
		#endregion

		/// <summary>
		/// Runs before Start, so the loading screen is already visible when Start schedules its 60
		/// second fallback hide.
		/// </summary>
		protected override void Awake()
		{
			// ZensatraManager.Awake
			base.Awake();
			
			JalnoRelTabletSpeechID = Guid.NewGuid().ToString("N");

			loadingScreen.SetActive(true);
			
			// Seeded with the start time so a mount event that arrives with no prior unmount still
			// measures a sane interval.
			hmdUnmountTime = DateTime.UtcNow;
		}

		/// <summary>
		/// The 60 second timer covers a WebView that never reports progress; any progress event
		/// replaces it with the shorter delay.
		/// </summary>
		private void Start()
		{
			// If WebView fails to show anything, loading screen will be disabled after this delay.
			loadingScreenDisable = StartCoroutine(LatentLoadingScreenDisable(60));

			// The WebView is created asynchronously; tablet stays null until OnTabletInitialized
			// runs, so members that touch tablet must not be called earlier.
			MediaManager.Create<WebView>("JalnoRel Tablet", OnTabletInitialized, new WebView.InitParameters(size, settings.Settings));
		}
		
		/// <summary>
		/// Collider centres are re-derived from their marker transforms on every call, so moving a
		/// marker takes effect the next time colliders are toggled.
		/// </summary>
		private void SetCollidersActive(bool active)
		{
			SetColliderCenterToTarget(TopCollider, TopColliderCenter.position);
			SetColliderCenterToTarget(BottomCollider, BottomColliderCenter.position);
			SetColliderCenterToTarget(LeftCollider, LeftColliderCenter.position);
			SetColliderCenterToTarget(RightCollider, RightColliderCenter.position);

			TopCollider.enabled = active;
			BottomCollider.enabled = active;
			LeftCollider.enabled = active;
			RightCollider.enabled = active;
		}

		private void Update()
		{
			if (UnityEngine.Input.GetKeyDown(KeyCode.T))
			{
				// The pointer drag mode in VR will drag only if the pointer is near the collider.
				SetCollidersActive(true);
			}
		}

		/// <summary>
		/// The center is in the collider's local space, so the world position is converted; a
		/// scaled or rotated transform is handled by the conversion.
		/// </summary>
		private static void SetColliderCenterToTarget(BoxCollider collider, Vector3 targetWorldPosition)
		{
			// Employs 'InverseTransformPoint' to pivot the collider's center correctly around its transform.
			collider.center = collider.transform.InverseTransformPoint(targetWorldPosition);
		}
		
		/// <summary>
		/// Hiding closes an open file browser, because the browser is parented to this canvas and
		/// would otherwise float without it.
		/// </summary>
		private void SetVisibilityInternal(bool visible)
		{
			canvas.enabled = visible;
			// The frame is only shown in VR; on desktop the canvas is shown without it.
			frame.SetActive(visible && DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR);
			
			SetCollidersActive(visible);

			if (visible)
			{
				WebViewKeyboardManager.Close(tablet);
			}
			else if (FileBrowser.IsOpen)
			{
				FileBrowser.HideDialog();
			}
			
			// Set last so VisibilityChange listeners see the canvas and colliders already updated.
			Visible = visible;
		}

		private void SetPositionInternal(Vector3 position)
		{
			grabTransform.position = position;
		}
		
		private void SetRotationInternal(Quaternion rotation)
		{
			grabTransform.rotation = rotation;
		}

		private bool ShowFileDialogInternal(FileBrowser.OnSuccess onSuccess, FileBrowser.OnCancel onCancel)
		{
			return FileBrowser.ShowLoadDialog(
				canvas,
				FileBrowserFollowOffset,
				onSuccess,
				onCancel
			);
		}
		
		private void HideFileDialogInternal()
		{
			FileBrowser.HideDialog();
		}

		private void SetHotkeysActiveInternal(bool active)
		{
			KBAMPlatform.SetHotkeysActive(active);
		}

		private void SetTabletDragModeInternal(DragMode dragMode)
		{
			tablet.SetDragMode(dragMode);
		}
		
		#region Authentication
		/// <summary>
		/// Login handlers are attached only after the init scene ends plus one extra second, so an
		/// auth event before then does not reload the tablet.
		/// </summary>
		private IEnumerator Authenticate()
		{
			Debug.Log("Authenticate");

			while (SceneManager.InInitScene)
			{
				yield return null;
			}
			yield return new WaitForSeconds(1);

			AuthenticationTools.onLogin += Login;
			AuthenticationTools.onLoginExpired += Login;
			
			AuthenticationTools.onAuthenticationStatusChanged += OnAuthStatusChanged;

			Toolbar.Create();
			Context.Init();
			Hand.Init();

			Login();
			// active gates OnHMDMounted, so a headset remount before authentication has started
			// never triggers a login.
			active = true;
		}

		private void OnHMDUnmounted()
		{
			hmdUnmountTime = DateTime.UtcNow;
		}

		private void OnHMDMounted()
		{
			if (!AuthenticationTools.HasInstance || AuthenticationTools.Instance.loginStatus == AuthenticationTools.LoginStatus.LoggedIn)
			{
				return;
			}

			// Whole minutes, truncated: an unmount of 9 min 59 s with reloadInterval 10 gives 9
			// and does not reload.
			int minutes = (int)(DateTime.UtcNow - hmdUnmountTime).TotalMinutes;
			if (active && minutes >= reloadInterval)
			{
				Login();
			}
		}
		
		private void OnAuthStatusChanged(AuthenticationTools.LoginStatus status)
		{
			UpdateBackToLoginButton(status);
		}

		private void Login()
		{
			var loginUrl = GetLoginUrl();
			Debug.Log("Tablet::Login");
			tablet.LoadUrl(loginUrl);
			tablet.SetRestoreUrl(loginUrl);

			// showOnLogin only decides whether Login also shows the tablet; the login page loads
			// either way.
			if (showOnLogin)
			{
				Show();
			}
			OnAuthStatusChanged(AuthenticationTools.Instance.loginStatus);
		}

		private void UpdateBackToLoginButton(AuthenticationTools.LoginStatus loginStatus)
		{
			// Show it only if it's not logged in yet.
			backToLoginButton.gameObject.SetActive(loginStatus != AuthenticationTools.LoginStatus.LoggedIn);
		}

		/// <summary>
		/// The redirect target is URL-encoded as a whole because it is embedded as one query value;
		/// the instance id is encoded once more inside it, so it ends up double-encoded in the
		/// final URL.
		/// </summary>
		private string GetLoginUrl()
		{
			// An override from the inspector replaces the embedded URL entirely, including the ui
			// and instance-id parameters.
			var jalnoRelUri = HttpUtility.UrlEncode(string.IsNullOrEmpty(jalnoRelUrlOverride) ?
				Messaging.MakeURLForEmbeddedJalnoRel("/", new[]
				{
					"ui=tablet",

					"instance-id=" + HttpUtility.UrlEncode(tablet.Id.ToString())
				}) : jalnoRelUrlOverride);

			return $"{ConfigManager.Config.ZensatraBaseUrl}/?generateCode=1" +
				   $"&theme=dark" +
				   $"&redirectUri={jalnoRelUri}" +
				   $"&id_token={AuthenticationTools.AuthorizationToken}";
		}

		public void OnBackToLoginClicked()
		{
			Login();
		}

		#endregion

		#region Static Parameters
		public static Transform ImageSpawnpoint => Instance ? Instance.imageSpawnpoint : null;
		public static Camera Camera => Instance ? Instance.camera : null;
		public static RawImage CameraImage => Instance ? Instance.cameraImage : null;
		#endregion

		#region Static Methods
		#region Visibility
		/// <summary>
		/// Unlike Hide and ToggleVisibility, Show skips the call when already visible, so listeners
		/// and the VR reposition do not fire twice.
		/// </summary>
		public static void Show()
		{
			if (!Visible)
			{
				SetVisibility(true);
			}
		}

		public static void Hide()
		{
			SetVisibility(false);
		}

		public static void ToggleVisibility()
		{
			SetVisibility(!Visible);
		}

		public static void SetVisibility(bool visible)
		{
			if (Instance)
			{
				Instance.SetVisibilityInternal(visible);
			}
		}
		
		public static void ShowOnLogin(bool value)
		{
			if (Instance)
			{
				Instance.showOnLogin = value;
			}
		}
		#endregion
		
		#region Position
		public static Vector3 GetPosition()
		{
			return Instance ? Instance.grabTransform.position : Vector3.zero;
		}

		public static Quaternion GetRotation()
		{
			return Instance ? Instance.grabTransform.rotation : Quaternion.identity;
		}

		public static void SetPosition(Vector3 position)
		{
			if (Instance)
			{
				Instance.SetPositionInternal(position);
			}
		}

		public static void SetRotation(Quaternion rotation)
		{
			if (Instance)
			{
				Instance.SetRotationInternal(rotation);
			}
		}
		#endregion

		#region WebView
		public static void SetHotkeysActive(bool active)
		{
			if (Instance)
			{
				Instance.SetHotkeysActiveInternal(active);
			}
		}

		public static void SetCompositionGridActive(bool active)
		{
			if (Instance)
			{
				Instance.compositionGrid.SetActive(active);
			}
		}

		public static void SetTabletDragMode(Vuplex.WebView.DragMode dragMode)
		{
			if (Instance)
			{
				Instance.SetTabletDragModeInternal(dragMode);
			}
		}
		
		/// <summary>
		/// No Instance check here, unlike the other static members: calling this with no Tablet in
		/// the scene throws.
		/// </summary>
		public static bool ShowLoadFileDialog(FileBrowser.OnSuccess onSuccess, FileBrowser.OnCancel onCancel)
		{
			return Instance.ShowFileDialogInternal(onSuccess, onCancel);
		}

		public static void HideFileDialog()
		{
			Instance.HideFileDialogInternal();
		}
		#endregion

		#region Tablet App

		public static void SetPresentationViewerActive(bool active)
		{
			if (Instance)
			{
				Instance.presentationViewer.SetActive(active);
			}
		}
		#endregion

		#region JalnoRel Tools
		/// <summary>
		/// Returns null, not an empty sequence, when there is no Tablet instance.
		/// </summary>
		public static IEnumerable<TabletToolInfo> GetTools()
		{
			return Instance ? Instance.tools : null;
		}

		public static Transform GetNoteSpawnLocation()
		{
			return Instance ? Instance.noteSpawnLocation : null;
		}
		#endregion
		#endregion
	}
}
