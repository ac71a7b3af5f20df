/*
 * Drives KBAM input. A flags-based input mode decides cursor lock and visibility, whether keyboard
 * and mouse input are live, and whether the input module works as a cursor or a pointer. The
 * single scene instance, set in Awake, backs the static API that other code uses to change or
 * restore the mode, read cameras, manage hotkeys and start grabs. Hotkey presses, scene loads and
 * tablet visibility changes arrive through events subscribed in OnEnable. Update carries a grabbed
 * object along until the left mouse button is released.
 */
using Zensatra.JalnoRel.UI;
using Zensatra.Input;
using Zensatra.Network;
using Zensatra.Network.Managers;
using Zensatra.Tools;
using Zensatra.UI.KBAM;
using System;
using UnityEngine;

namespace Zensatra.Platforms
{
	public class KBAMPlatform : AbstractPlatform
	{
		/// <summary>
		/// Values are bit flags tested with (mode &amp; flag) == flag. For example, Navigation is
		/// Mouse|Keyboard|Hotkeys|Crosshair = 1+2+8+16 = 27, and Select is Cursor|Hotkeys = 4+8 =
		/// 12.
		/// </summary>
		[Flags]
		public enum Mode
		{
			None = 0,
			Mouse = 1,
			Keyboard = 2,
			KBAM = Mouse | Keyboard,
			Cursor = 4,
			Hotkeys = 8,
			Crosshair = 16,
			FPS = Hotkeys | Crosshair,
			Select = Cursor | Hotkeys,
			Insert = Cursor,
			Navigation = KBAM | FPS,
			SpectatorCamera = Keyboard | Cursor | Hotkeys,
		}

		public static Camera Camera
		{
			// Reads the instance without a null check, so it requires Awake to have run.
			get => instance.camera;
		}

		public static Camera EventCamera
		{
			get => instance?.input.EventCamera;
		}

		public static Animator Animator
		{
			get => instance?.input.Animator;
		}

		public static Mode CurrentMode { get; private set; }

		public static event Action<Mode> ModeChange;
		public static event Action<int> HotkeyPress;

		private KBAMInputModule inputModule;

		private GrabbableObject grabbableObject;

		[SerializeField] private KBAMInput input;
		[SerializeField] private KBAMUI ui;
		[SerializeField] private KBAMHotkeys hotkeys;
		[SerializeField] private Camera camera;

		/// <summary>
		/// These remember who requested the current mode and which mode came before it, so
		/// TryRestoreInputMode can undo that one change; a later mode change overwrites both.
		/// </summary>
		private object inputModeChangeInstigator;
		private Mode previousMode;

		private Transform grabbableHelper;
		private Plane grabbablePlane;

		private static KBAMPlatform instance;

		private void Awake()
		{
			instance = this;
			inputModule = GetComponentInParent<KBAMInputModule>();
			grabbableHelper = new GameObject("GrabbableHelper").transform;
			grabbableHelper.parent = this.transform;
		}

		private void OnEnable()
		{
			hotkeys.KeyPress += OnHotkeyPress;
			Managers.SceneManager.SceneLoaded += OnSceneLoad;
			JalnoRel.UI.Tablet.VisibilityChange += OnTabletVisibilityChange;
		}

		private void OnDisable()
		{
			hotkeys.KeyPress -= OnHotkeyPress;
			Managers.SceneManager.SceneLoaded -= OnSceneLoad;
			JalnoRel.UI.Tablet.VisibilityChange -= OnTabletVisibilityChange;
		}

		private void Update()
		{
			// Grabbable objects
			if (grabbableObject != null)
			{
				// While the left button is held, the helper is moved and the object is told it is
				// still held. On release the object is let go at the helper and the reference is
				// cleared, so tracking stops.
				if (UnityEngine.Input.GetMouseButton(0))
				{
					UpdateGrabbableHelperTransform();
					grabbableObject.Hold();
				}
				else
				{
					grabbableObject.LetGo(grabbableHelper);
					grabbableObject = null;
				}
			}
		}

		private void OnApplicationQuit()
		{
			SetMode(Mode.Cursor);
		}

		private void OnSceneLoad(bool isUiScene)
		{
			if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM)
			{
				HideAvatarHands();
			}
		}

		private void OnHotkeyPress(int index)
		{
			// Indices map differently depending on whether the gesture menu is open. When it is
			// open, 1 to 5 and 7 play a gesture and close the menu. When it is closed, 1 to 4 and
			// 6 open the gesture menu, toggle microphone mute, help or settings, or toggle the
			// tablet. Index 0 toggles mouselook in both cases, and other indices do nothing.
			bool isMenuOpen = JalnoRel.Components.Gestures.MenuOpen;

			if (isMenuOpen)
			{
				switch (index)
				{
					case 0: // ToggleMouselook
						ToggleMouselook();
						break;
					case 1: // OfferHandshake
						JalnoRel.Components.Gestures.PlayAndCloseMenu("OfferHandshakeR");
						break;
					case 2: // OfferHighFive
						JalnoRel.Components.Gestures.PlayAndCloseMenu("OfferHighFiveR");
						break;
					case 3: // OfferFistBump
						JalnoRel.Components.Gestures.PlayAndCloseMenu("OfferFistBumpR");
						break;
					case 4: // Applause
						JalnoRel.Components.Gestures.PlayAndCloseMenu("Applause");
						break;
					case 5:
						JalnoRel.Components.Gestures.PlayAndCloseMenu("OkSign");
						break;
					case 7:
						JalnoRel.Components.Gestures.PlayAndCloseMenu("ThumbUp");
						break;
				}
			}
			else
			{
				switch (index)
				{
					case 0: // ToggleMouselook
						ToggleMouselook();
						break;
					case 1: // GestureMenu
						JalnoRel.Components.Gestures.SetGestureModeActive(true);
						break;
					case 2: // ToggleMicrophoneMute
						Audio.Microphone.ToggleMute();
						break;
					case 3: // Help
						JalnoRel.Components.Help.ToggleHelp();
						break;
					case 4: // Settings
						JalnoRel.Components.GeneralSetting.SendToggleSettingsVisibility();
						break;
					case 5: // PauseMenu
						break;
					case 6: // ToggleTabletVisibility
						JalnoRel.UI.Tablet.ToggleVisibility();
						break;
				}
			}
		}

		private void OnTabletVisibilityChange(bool visible)
		{
			// Example: Navigation (27) contains the Crosshair bit 16, so showing the tablet
			// switches to Cursor mode; Select (12) has no Crosshair bit and is left as is.
			var inCrosshairMode = (CurrentMode & Mode.Crosshair) == Mode.Crosshair;
			if (visible == true && inCrosshairMode)
			{
				// Switch to cursor mode while tablet is visible
				SetMode(Mode.Cursor);
			}
		}

		private void HideAvatarHands()
		{
			Avatars.Avatars.SetLocalEvent(Protocol.Proto.Avatar.EventType.Visibility, Protocol.Proto.Avatar.BodyPart.RightHand, new Protocol.Proto.Avatar.Event() { Visibility = new Protocol.Proto.Avatar.VisibilityEvent() { Visible = false } });
			Avatars.Avatars.SetLocalEvent(Protocol.Proto.Avatar.EventType.Visibility, Protocol.Proto.Avatar.BodyPart.LeftHand, new Protocol.Proto.Avatar.Event() { Visibility = new Protocol.Proto.Avatar.VisibilityEvent() { Visible = false } });
		}

		/// <summary>
		/// Waits one frame at a time with no timeout, so the coroutine keeps running until the
		/// local avatar appears or this object is deactivated or destroyed.
		/// </summary>
		private System.Collections.IEnumerator InitializeAvatarVisibility()
		{
			// NOTE: There is a race condition where the avatar has not yet been initialized,
			// which causes changing the hand visibility to do nothing since the manager
			// will not contain the data for the 'local' avatar instance id.
			while (Avatars.Avatars.Local == null)
			{
				yield return null;
			}

			HideAvatarHands();
		}

		private void SetInputModeInternal(Mode mode, object instigator = null)
		{
			if (mode != CurrentMode)
			{
				// Set cursor lock state
				var cursorLockState = (mode & Mode.Cursor) == Mode.Cursor ? CursorLockMode.None : CursorLockMode.Locked;
				Cursor.lockState = cursorLockState;
				Cursor.visible = cursorLockState == CursorLockMode.None;

				// Set keyboard and mouse active state
				input.SetKeyboardActive((mode & Mode.Keyboard) == Mode.Keyboard);
				input.SetMouseActive((mode & Mode.Mouse) == Mode.Mouse);
				inputModule.SetMode((mode & Mode.Cursor) == Mode.Cursor ? KBAMInputModule.Mode.Cursor : KBAMInputModule.Mode.Pointer);

				previousMode = CurrentMode;
				inputModeChangeInstigator = instigator;
				CurrentMode = mode;
				ModeChange?.Invoke(mode);
			}
		}

		private void TryRestoreInputModeInternal(object instigator)
		{
			// The mode is restored only for the instigator of the last change, compared with
			// Equals, so the instigator passed in must not be null. SetInputModeInternal stores
			// the mode being left as previousMode, which the next line then resets to None.
			if (instigator.Equals(inputModeChangeInstigator))
			{
				SetInputModeInternal(previousMode);
				previousMode = Mode.None;
				inputModeChangeInstigator = null;
			}
		}

		/// <summary>
		/// Shows or hides the KBAM input object and selects Select mode in both cases; the avatar
		/// hands are hidden only on activation.
		/// </summary>
		public override void SetActive(bool active)
		{
			input.gameObject.SetActive(active);
			SetInputModeInternal(Mode.Select);

			if (active)
			{
				StartCoroutine(InitializeAvatarVisibility());
			}
		}

		private void CanGrabInternal(bool canGrab)
		{
		}

		private void TryGrabInternal(GrabbableObject grabbableObject, Vector3 grabPoint)
		{
			if (grabbableObject.IsGrabbable && !grabbableObject.IsGrabbed)
			{
				// If an object is grabbed in cursor mode move the helper object along a
				// plane that is perpendicular to the event camera and passes through
				// the grabbable object itself.
				if ((CurrentMode & Mode.Cursor) == Mode.Cursor)
				{
					grabbablePlane = new Plane(EventCamera.transform.forward, grabbableObject.transform.position);

					UpdateGrabbableHelperTransform();
					grabbableHelper.SetParent(this.transform);
				}
				// If an object is grabbed in crosshair mode make the helper a child of the
				// event camera and match the original grab delta.
				else if ((CurrentMode & Mode.Crosshair) == Mode.Crosshair)
				{
					grabbableHelper.SetParent(EventCamera.transform);
					grabbableHelper.position = grabPoint;
				}

				// For a networked object whose transform is locked, the attempt ends after the
				// helper has been placed and the object is not stored. Otherwise this client
				// requests authority before grabbing. Objects without a NetworkIdentity skip the
				// check.
				NetworkIdentity networkIdentity = grabbableObject.GetComponent<NetworkIdentity>();
				if (networkIdentity != null)
				{
					if (NetworkTransformManager.IsTransformLocked(networkIdentity.InstanceId))
					{
						return;
					}
					else
					{
						networkIdentity.GetAuthority();
					}
				}
				// Grab grabbable object
				this.grabbableObject = grabbableObject;
				grabbableObject.TryGrab(grabbableHelper, null);
			}
		}

		/// <summary>
		/// Only cursor mode moves the helper here, because in crosshair mode the helper is a child
		/// of the event camera. If the ray misses the plane, the helper keeps its last pose.
		/// </summary>
		private void UpdateGrabbableHelperTransform()
		{
			if ((CurrentMode & Mode.Cursor) == Mode.Cursor)
			{
				// Update grabbable helper object position
				var ray = EventCamera.ScreenPointToRay(UnityEngine.Input.mousePosition);
				if (grabbablePlane.Raycast(ray, out float distance))
				{
					var point = ray.GetPoint(distance);

					grabbableHelper.position = point;
					grabbableHelper.rotation = EventCamera.transform.rotation;
				}
			}
		}

		public static void SetMode(Mode mode, object instigator = null)
		{
			instance?.SetInputModeInternal(mode, instigator);
		}

		public static void TryRestoreInputMode(object instigator)
		{
			instance?.TryRestoreInputModeInternal(instigator);
		}

		public static void ClearHotkeyEvent(int index)
		{
			instance?.hotkeys?.ClearHotkeyEvent(index);
		}

		public static void ToggleMouselook()
		{
			// Any mode other than Navigation, including None or Cursor, switches to Navigation;
			// only Navigation goes back to Select.
			SetMode(CurrentMode == Mode.Navigation ? Mode.Select : Mode.Navigation);
		}

		public static void SetHotkeysActive(bool active)
		{
			if (instance)
			{
				instance.hotkeys.SetHotkeysActive(active);
			}
		}

		public static string HotkeyToString(int index)
		{
			return instance?.hotkeys?.IndexToString(index);
		}

		public static void SetCanGrab(bool canGrab)
		{
			instance?.CanGrabInternal(canGrab);
		}

		public static void Grab(GrabbableObject grabbableObject, Vector3 grabPoint)
		{
			instance?.TryGrabInternal(grabbableObject, grabPoint);
		}
	}
}
