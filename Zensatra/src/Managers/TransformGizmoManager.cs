namespace Zensatra.Managers
{
    using Network;
    using Platforms;
    using RTG;
    using Tools;
    using UnityEngine;

    /// <summary>
    /// Controls gizmos for local objects with move & scale & rotate.
    /// </summary>
    [AllowImplicitInstantiation]
    public class TransformGizmoManager : ZensatraManager<TransformGizmoManager>
	{
        #region Serialized
        // Required for updating correct camera to RTG
        [SerializeField, Tooltip("Required for updating correct camera to RTG.")]
        private RTFocusCamera rTFocusCamera;
        #endregion

        #region Non-Serialized
        private GizmoSpace currentSpace;
		private NetworkIdentity currentIdentity;
		private bool showMove;
		private bool showRotate;
		private GrabbableObject.AxesSupported showScale;

		// Gizmo used in VR
		private ObjectTransformGizmo vrGizmo;

		// Gizmo used in Desktop
		private ObjectTransformGizmo desktopGizmo;

		private RTGApp rtgApp;
		#endregion

		#region Callbacks
		protected override void Awake()
		{
			// Base call
			base.Awake();

			// Get RTG app
			rtgApp = rTFocusCamera.GetComponentInParent<RTGApp>();

			// Set initial gizmo visibility
			OnDesktopPlatformModeChange(DesktopPlatform.CurrentMode);

			// Create gizmos
			CreateGizmos();
		}

		private void OnEnable()
		{
			DesktopPlatform.ModeChange += OnDesktopPlatformModeChange;
		}

		private void OnDisable()
        {
			DesktopPlatform.ModeChange -= OnDesktopPlatformModeChange;
        }

		/// <summary>
		/// The RTG app is enabled only while an object is selected, and is switched each frame from
		/// that.
		/// </summary>
		private void Update()
		{
			// Enable or disable RTG app
			bool active = currentIdentity != null;
			if (active)
			{
				// Fetch gizmo
				ObjectTransformGizmo gizmo = GetGizmo();
				if (gizmo != null)
				{
					// Always refresh the gizmo transform every frame.
					// The SDK isn't very explicit about that - but I've experienced that the
					// gizmo won't follow the network position properly if this call is not done.
					gizmo.RefreshPositionAndRotation();

					// if we don't have local control over the object, but the user is dragging
					// the gizmo, we'll take over the selected object and block control from others.
					if (!currentIdentity.HasAuthority && gizmo.Gizmo == MonoSingleton<RTGizmosEngine>.Get.DraggedGizmo)
					{
						// Dragging a gizmo on an object owned by someone else takes authority for
						// it.
						currentIdentity.GetAuthority();
					}
				}
			}
			rtgApp.SetEnable(active);
		}

		/// <summary>
		/// Also called from Awake before CreateGizmos; at that moment currentIdentity is null, so
		/// the refresh that needs gizmos is skipped.
		/// </summary>
		private void OnDesktopPlatformModeChange(DesktopPlatform.Mode mode)
		{
			Camera camera = DesktopPlatform.CurrentEventCamera;
			if (camera != null)
			{
				// We must specify current event camera, so that RTGizmos will be aligned to current user point of view
				// For more details check readme.txt of RTG
				// Since it's fairly unusual case read comments inside function rTFocusCamera.SetTargetCamera()
				rTFocusCamera.SetTargetCamera(camera);
			}
			else
			{
				// A null event camera keeps the earlier camera instead of clearing it.
				Debug.LogWarning("TranformGizmoManager::OnDesktopPlatformModeChange: DesktopPlatform mode is None, previous camera is used for gizmos.");
			}

			if (currentIdentity != null)
			{
				// Refresh gizmo
				ShowGizmoInternal(currentIdentity, showMove, showRotate, showScale);
			}
		}

		private void CreateGizmos()
		{
			vrGizmo = MonoSingleton<RTGizmosEngine>.Get.CreateObjectMoveGizmo();
			desktopGizmo = MonoSingleton<RTGizmosEngine>.Get.CreateObjectUniversalGizmo();
		}

		private ObjectTransformGizmo GetGizmo()
		{
			return IsVR() ? vrGizmo : desktopGizmo;
		}

		/// <summary>
		/// Hides everything and unlocks the old object first, so at most one object is locked and
		/// one gizmo is shown.
		/// </summary>
		private void ShowGizmoInternal(NetworkIdentity identity, bool showMove, bool showRotate, GrabbableObject.AxesSupported showScale)
		{
			// Reset
			HideGizmosInternal();

			// Modify input
			currentIdentity = identity;

			// Early exit if no identity
			if (currentIdentity == null)
			{
                // Passing null works as hide.
                return;
			}

			// Cache state
			this.showMove = showMove;
			this.showRotate = showRotate;
			this.showScale = showScale;

			ObjectTransformGizmo gizmo = GetGizmo();

			// Setup gizmo
			gizmo.SetTargetObject(currentIdentity.gameObject);
            gizmo.Gizmo.SetEnabled(true);
			// Run after the show flags are cached, because it reads the fields, not the
			// parameters.
			SetGizmoTransformChannelFlags(gizmo);

			// Axis indices 0, 1 and 2 are X, Y and Z, each taken from the showScale flags.
			ObjectTransformGizmo.ObjectRestrictions restrictions = new ObjectTransformGizmo.ObjectRestrictions();
			restrictions.SetCanScaleAlongAxis(0, (showScale & GrabbableObject.AxesSupported.X) != 0);
			restrictions.SetCanScaleAlongAxis(1, (showScale & GrabbableObject.AxesSupported.Y) != 0);
			restrictions.SetCanScaleAlongAxis(2, (showScale & GrabbableObject.AxesSupported.Z) != 0);
			gizmo.RegisterObjectRestrictions(currentIdentity.gameObject, restrictions);

			// Lock / unlock
			if (IsVR())
			{
				// VR keeps grabbing enabled; desktop locks local grabbing and painting input while
				// the gizmo edits the object.
				UnlockObject(currentIdentity);
			}
            else
			{
				LockObject(currentIdentity);
			}
		}

		private void HideGizmosInternal()
		{
			// Fix gizmo state
			if (currentIdentity != null)
			{
				UnlockObject(currentIdentity);
			}

			// Clear active identity
			currentIdentity = null;

			// Disable gizmos
			vrGizmo.Gizmo.SetEnabled(false);
			desktopGizmo.Gizmo.SetEnabled(false);
		}

		/// <summary>
		/// Applied to both gizmos so a later mode switch keeps the same space.
		/// </summary>
		private void SetTransformSpaceInternal(GizmoSpace space)
		{
			// Cache state
			currentSpace = space;

			// Assign to gizmos
			vrGizmo.SetTransformSpace(currentSpace);
			desktopGizmo.SetTransformSpace(currentSpace);
		}

		private void SetGizmoTransformChannelFlags(ObjectTransformGizmo gizmo)
		{
			// Operations affecting transform channels
			const ObjectTransformGizmo.Channels NoChannels = 0;
			ObjectTransformGizmo.Channels channels = NoChannels;
			channels |= showMove ? ObjectTransformGizmo.Channels.Position : NoChannels;
			channels |= showRotate ? ObjectTransformGizmo.Channels.Rotation : NoChannels;
			channels |= showScale != GrabbableObject.AxesSupported.None ? ObjectTransformGizmo.Channels.Scale : NoChannels;
			gizmo.SetTransformChannelFlags(channels);

			if (gizmo == desktopGizmo)
            {
				// The centre scale cap exists only on the universal desktop gizmo.
				gizmo.Gizmo.UniversalGizmo.LookAndFeel3D.SetScMidCapVisible(showScale != GrabbableObject.AxesSupported.None);
			}
		}

		// Check if we are in VR mode
		private static bool IsVR()
        {
			return DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR;
        }

        private static void LockObject(NetworkIdentity identity)
		{
			SetObjectLock(identity, true);
		}

		private static void UnlockObject(NetworkIdentity identity)
		{
			SetObjectLock(identity, false);
		}

		// Set the input lock status on an object
		private static void SetObjectLock(NetworkIdentity identity, bool active)
		{
			// Get components
			GrabbableObject grabbableObject = identity.GetComponent<GrabbableObject>();
			if (grabbableObject != null)
			{
				grabbableObject.SetLocalLock(active);
			}
			Objects.PaintingCanvas paintingCanvas = identity.GetComponent<Objects.PaintingCanvas>();
			if (paintingCanvas != null)
			{
				// Painting input is inverted: locking the object turns desktop painting off.
				paintingCanvas.SetDesktopInputActive(!active);
			}
		}
		#endregion

		#region API
		public static void ShowGizmo(NetworkIdentity identity, bool showMove, bool showRotate, GrabbableObject.AxesSupported showScale)
		{
			if (ZensatraManager<TransformGizmoManager>.Instance)
			{
				ZensatraManager<TransformGizmoManager>.Instance.ShowGizmoInternal(identity, showMove, showRotate, showScale);
			}
			else
			{
				Debug.LogError("TransformGizmoManager::ShowGizmo: Instance not found!");
			}
		}

		public static void HideGizmos()
		{
			if (ZensatraManager<TransformGizmoManager>.Instance)
			{
				ZensatraManager<TransformGizmoManager>.Instance.HideGizmosInternal();
			}
			else
			{
				Debug.LogError("TransformGizmoManager::HideGizmos: Instance not found!");
			}
		}

		public static void SetTransformSpace(GizmoSpace space)
		{
			if (ZensatraManager<TransformGizmoManager>.Instance)
			{
				ZensatraManager<TransformGizmoManager>.Instance.SetTransformSpaceInternal(space);
			}
			else
			{
				Debug.LogError("TransformGizmoManager::SetTransfromSpace: Instance not found!");
			}
		}
		#endregion
	}
}
