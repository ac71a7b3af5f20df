/*
 * Keeps one tool per hand controller, index 0 for left and 1 for right, and swaps between a
 * per-hand default tool and tools handed in through the static API. Awake stores the singleton,
 * fills the per-hand arrays from the serialized fields, clones the default prefab under each
 * controller, activates it once and then deactivates it, so both hands start holding an inactive
 * default tool. Controller acquire and add events reset a hand to its default and activate it;
 * lost and remove events reset it and deactivate it. Every tool change raises LeftToolChanged or
 * RightToolChanged, and scene loads and avatar assignment re-raise both with the current tools.
 */
using Zensatra.Input;
using Zensatra.Platforms;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR;

namespace Zensatra.Tools
{

    public class VRTools : MonoBehaviour
    {

        /// <summary>
        /// Controller ids index every per-hand array below and map to LeftHand and RightHand in
        /// IdToBodyPart and BodyPartToId.
        /// </summary>
        public const int LEFT_CONTROLLER_ID = 0;
        public const int RIGHT_CONTROLLER_ID = 1;

        public GameObject LeftController;
        public GameObject RightController;

        [Tooltip("Prefab for default tool, which is always present in both controllers.")]
        [SerializeField]
        private VRTool defaultToolPrefab;

        [Tooltip("Left controller's manipulator.")]
        [SerializeField]
        private Manipulator leftManipulator;
        [Tooltip("Right controller's manipulator.")]
        [SerializeField]
        private Manipulator rightManipulator;

        /// <summary>
        /// Two-slot arrays indexed by controller id, filled in Awake from the inspector fields so
        /// the methods can work with an id instead of a side.
        /// </summary>
        private GameObject[] controllers = new GameObject[2];
        private Manipulator[] manipulators = new Manipulator[2];

        /// <summary>
        /// Per-hand clones of defaultToolPrefab made in Awake; SetDefaultToolInternal compares
        /// against these by reference to decide whether a switch is needed.
        /// </summary>
        private VRTool[] defaultTool = new VRTool[2];

        /// <summary>
        /// The tool each hand holds now, which may be inactive; it starts as the default and is
        /// replaced only through SetActiveToolInternal.
        /// </summary>
        private VRTool[] currentTool = new VRTool[2];

        /// <summary>
        /// Static so listeners can subscribe without a reference to the instance; raised with the
        /// controller object and its tool, including unchanged tools re-sent by UpdateTools.
        /// </summary>
        static public event System.Action<GameObject, VRTool> LeftToolChanged;
        static public event System.Action<GameObject, VRTool> RightToolChanged;

        public VRTool LeftTool { get { return currentTool[LEFT_CONTROLLER_ID]; } }
        public VRTool RightTool { get { return currentTool[RIGHT_CONTROLLER_ID]; } }

        /// <summary>
        /// Set in Awake to the most recently awakened instance; the static helpers do nothing, or
        /// return null, while it is unset.
        /// </summary>
        static public VRTools Instance { get; private set; }

        void Awake()
        {
            // Assigned first so the static helpers reach this instance from here on.
            Instance = this;

            manipulators[LEFT_CONTROLLER_ID] = leftManipulator;
            manipulators[RIGHT_CONTROLLER_ID] = rightManipulator;

            controllers[LEFT_CONTROLLER_ID] = LeftController;
            controllers[RIGHT_CONTROLLER_ID] = RightController;

            // Each default tool is activated with its hand and manipulator, recorded as both
            // default and current, then deactivated, so the hand starts with an inactive default
            // that a later ActivateCurrentTool activates again because Active is false.
            VRTool leftDefaultTool = CreateToolDefaultTool(LEFT_CONTROLLER_ID, defaultToolPrefab);
            leftDefaultTool.Activate(LEFT_CONTROLLER_ID, Protocol.Proto.Avatar.BodyPart.LeftHand, manipulators[LEFT_CONTROLLER_ID]);
            defaultTool[LEFT_CONTROLLER_ID] = leftDefaultTool;
            currentTool[LEFT_CONTROLLER_ID] = leftDefaultTool;
            DeactivateCurrentTool(LEFT_CONTROLLER_ID);

            VRTool rightDefaultTool = CreateToolDefaultTool(RIGHT_CONTROLLER_ID, defaultToolPrefab);
            rightDefaultTool.Activate(RIGHT_CONTROLLER_ID, Protocol.Proto.Avatar.BodyPart.RightHand, manipulators[RIGHT_CONTROLLER_ID]);
            defaultTool[RIGHT_CONTROLLER_ID] = rightDefaultTool;
            currentTool[RIGHT_CONTROLLER_ID] = rightDefaultTool;
            DeactivateCurrentTool(RIGHT_CONTROLLER_ID);
        }

        void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;

            Avatars.Avatars.LocalSet += OnFirstPersonAvatarSet;

            // The check passes only once Awake has created the left default tool; both hands are
            // then reset to their defaults, which happens only in VR mode, and the tools are
            // re-announced.
            if (currentTool[LEFT_CONTROLLER_ID] != null)
            {
                SelectDefaultTools();
                UpdateTools();
            }

            // Controller events are hooked only when a VRInput instance exists at enable time;
            // OnDisable applies the same check when unhooking.
            if (VRInput.Instance)
            {
                VRInput.LeftControllerAquired += OnVRInputLeftControllerAquired;
                VRInput.RightControllerAquired += OnVRInputRightControllerAquired;
                VRInput.LeftControllerLost += OnVRInputLeftControllerLost;
                VRInput.RightControllerLost += OnVRInputRightControllerLost;

                VRInput.LeftControllerAdded += OnVRInputLeftControllerAdded;
                VRInput.RightControllerAdded += OnVRInputRightControllerAdded;
                VRInput.LeftControllerRemoved += OnVRInputLeftControllerRemoved;
                VRInput.RightControllerRemoved += OnVRInputRightControllerRemoved;
            }
        }

        void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;

            // The avatar event is unhooked only while the avatar manager instance still exists.
            if (Managers.ZensatraManager<Avatars.Avatars>.HasInstance)
            {
                Avatars.Avatars.LocalSet -= OnFirstPersonAvatarSet;
            }

            if (VRInput.Instance)
            {
                VRInput.LeftControllerAquired -= OnVRInputLeftControllerAquired;
                VRInput.RightControllerAquired -= OnVRInputRightControllerAquired;
                VRInput.LeftControllerLost -= OnVRInputLeftControllerLost;
                VRInput.RightControllerLost -= OnVRInputRightControllerLost;

                VRInput.LeftControllerAdded -= OnVRInputLeftControllerAdded;
                VRInput.RightControllerAdded -= OnVRInputRightControllerAdded;
                VRInput.LeftControllerRemoved -= OnVRInputLeftControllerRemoved;
                VRInput.RightControllerRemoved -= OnVRInputRightControllerRemoved;
            }
        }

        /// <summary>
        /// Scene loads and avatar assignment change no tools; they only re-raise both change events
        /// so listeners receive the current tools.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            UpdateTools();
        }

        private void OnFirstPersonAvatarSet()
        {
            UpdateTools();
        }

        void OnVRInputLeftControllerAquired()
        {
            EnableController(LEFT_CONTROLLER_ID);
        }
        void OnVRInputRightControllerAquired()
        {
            EnableController(RIGHT_CONTROLLER_ID);
        }

        void OnVRInputLeftControllerLost()
        {
            DisableController(LEFT_CONTROLLER_ID);
        }
        void OnVRInputRightControllerLost()
        {
            DisableController(RIGHT_CONTROLLER_ID);
        }

        void OnVRInputLeftControllerAdded()
        {
            EnableController(LEFT_CONTROLLER_ID);
        }
        void OnVRInputRightControllerAdded()
        {
            EnableController(RIGHT_CONTROLLER_ID);
        }

        void OnVRInputLeftControllerRemoved()
        {
            DisableController(LEFT_CONTROLLER_ID);
        }
        void OnVRInputRightControllerRemoved()
        {
            DisableController(RIGHT_CONTROLLER_ID);
        }

        /// <summary>
        /// Acquired and added events share this path: the hand is reset to its default tool, then
        /// activated if it is not already active.
        /// </summary>
        private void EnableController(int id)
        {
            SetDefaultTool(id);
            ActivateCurrentTool(id);
        }

        /// <summary>
        /// Lost and removed events reset the hand to its default tool and leave it inactive; any
        /// other tool the hand held is deactivated by that switch.
        /// </summary>
        private void DisableController(int id)
        {
            SetDefaultTool(id);
            DeactivateCurrentTool(id);
        }

        /// <summary>
        /// The clone is parented under the controller object, so it follows that controller's
        /// transform.
        /// </summary>
        private VRTool CreateToolDefaultTool(int id, VRTool prefab)
        {
            return Object.Instantiate(prefab, controllers[id].transform);
        }

        private void SelectDefaultTools()
        {
            SetDefaultTool(0);
            SetDefaultTool(1);
        }

        /// <summary>
        /// Raises both events even when nothing changed, so subscribers must tolerate repeated
        /// notifications.
        /// </summary>
        private void UpdateTools()
        {
            LeftToolChanged?.Invoke(LeftController, currentTool[0]);
            RightToolChanged?.Invoke(RightController, currentTool[1]);
        }

        /// <summary>
        /// Maps the body part to a controller id and returns that hand's current tool cast to T;
        /// null comes back for a body part other than the two hands, or when the current tool is
        /// not a T.
        /// </summary>
        public T GetTool<T>(Protocol.Proto.Avatar.BodyPart bodyPart) where T : VRTool
        {
            int id = BodyPartToId(bodyPart);
            if (id != LEFT_CONTROLLER_ID && id != RIGHT_CONTROLLER_ID)
            {
                Debug.LogError($"VRTools::SetDefaultToolInternal: Invalid controller index {id}");
                return null;
            }

            return currentTool[id] as T;
        }

        /// <summary>
        /// Used by the GameObject overloads; -1 for any other object makes the later id checks log
        /// and return.
        /// </summary>
        private int GetId(GameObject controller)
        {
            if (controller == LeftController)
                return LEFT_CONTROLLER_ID;
            else if (controller == RightController)
                return RIGHT_CONTROLLER_ID;
            else
            {
                Debug.LogError($"VRTools::GetSide: Unrecongized controller {controller}!");
                return -1;
            }
        }

        private void ActivateCurrentTool(int id)
        {
            // Activation is skipped when the hand holds no tool or its tool is already active, so
            // repeated enable events do not activate twice.
            if (currentTool[id] != null && !currentTool[id].Active)
            {
                currentTool[id].Activate(id, IdToBodyPart(id), manipulators[id]);
            }
        }

        private void DeactivateCurrentTool(int id)
        {
            if (currentTool[id] != null && currentTool[id].Active)
                currentTool[id].Deactivate();
        }

        /// <summary>
        /// Order matters: the old tool is deactivated while it is still in currentTool, then the
        /// new one is stored and activated, and then that hand's listeners are told. Passing null
        /// clears the hand and the event fires with null; passing the current tool deactivates and
        /// reactivates it.
        /// </summary>
        private void SetActiveToolInternal(int id, VRTool tool)
        {
            if (id != LEFT_CONTROLLER_ID && id != RIGHT_CONTROLLER_ID)
            {
                Debug.LogError($"VRTools::SetDefaultToolInternal: Invalid controller index {id}");
                return;
            }



            DeactivateCurrentTool(id);
            currentTool[id] = tool;
            ActivateCurrentTool(id);

            var evt = (id == LEFT_CONTROLLER_ID) ? LeftToolChanged : RightToolChanged;
            evt?.Invoke(controllers[id], currentTool[id]);
        }

        private void SetActiveToolInternal(GameObject controller, VRTool tool)
        {
            SetActiveToolInternal(GetId(controller), tool);
        }

        private void SetDefaultToolInternal(int id)
        {
            // Outside VR mode the call is ignored, so enable and controller events leave the
            // current tool in place.
            if (DesktopPlatform.CurrentMode != DesktopPlatform.Mode.VR)
            {
                return;
            }

            if (id != LEFT_CONTROLLER_ID && id != RIGHT_CONTROLLER_ID)
            {
                Debug.LogError($"VRTools::SetDefaultToolInternal: Invalid controller index {id}");
                return;
            }

            // Reference comparison; when the default is already current nothing is switched and no
            // event fires.
            if (currentTool[id] != defaultTool[id])
                SetActiveToolInternal(id, defaultTool[id]);
        }
        private void SetDefaultToolInternal(GameObject controller)
        {
            SetDefaultToolInternal(GetId(controller));
        }

        private void SendHapticImpulseInternal(int id, uint channel, float amplitude, float duration)
        {
            // Any id other than 0 addresses the right-hand node.
            var device = InputDevices.GetDeviceAtXRNode(id == LEFT_CONTROLLER_ID ? XRNode.LeftHand : XRNode.RightHand);

            HapticCapabilities capabilities;
            // The impulse is sent only when the device reports impulse support; otherwise the call
            // does nothing.
            if (device.TryGetHapticCapabilities(out capabilities) && capabilities.supportsImpulse)
                device.SendHapticImpulse(channel, amplitude, duration);
        }

        private VRTool GetActiveToolInternal(int id)
        {
            // Ids of 2 or more return null instead of indexing past the array.
            if (currentTool.Length <= id)
                return null;

            return currentTool[id];
        }

        /// <summary>
        /// Each static entry point forwards to the singleton and does nothing when no instance is
        /// set.
        /// </summary>
        static public void SetDefaultTool(int id)
        {
            Instance?.SetDefaultToolInternal(id);
        }

        static public void SetDefaultTool(GameObject controller)
        {
            Instance?.SetDefaultToolInternal(controller);
        }

        static public void SetActiveTool(int id, VRTool tool)
        {
            Instance?.SetActiveToolInternal(id, tool);
        }

        static public void SetActiveTool(GameObject controller, VRTool tool)
        {
            Instance?.SetActiveToolInternal(controller, tool);
        }

        static public void SendHapticImpulse(int id, uint channel, float amplitude, float duration)
        {
            Instance?.SendHapticImpulseInternal(id, channel, amplitude, duration);
        }

        /// <summary>
        /// Unknown ids, such as -1 from GetId, log an error and map to Undefined.
        /// </summary>
        static public Protocol.Proto.Avatar.BodyPart IdToBodyPart(int id)
        {
            switch (id)
            {
                case LEFT_CONTROLLER_ID:
                    return Protocol.Proto.Avatar.BodyPart.LeftHand;
                case RIGHT_CONTROLLER_ID:
                    return Protocol.Proto.Avatar.BodyPart.RightHand;
                default:
                    Debug.LogError($"VRTools::ControllerToBodyPart: Unknown id {id}");
                    return Protocol.Proto.Avatar.BodyPart.Undefined;
            }
        }

        /// <summary>
        /// Any body part other than the two hands logs an error and returns -1, which GetTool
        /// treats as invalid.
        /// </summary>
        static public int BodyPartToId(Protocol.Proto.Avatar.BodyPart bodyPart)
        {
            switch (bodyPart)
            {
                case Protocol.Proto.Avatar.BodyPart.LeftHand:
                    return LEFT_CONTROLLER_ID;
                case Protocol.Proto.Avatar.BodyPart.RightHand:
                    return RIGHT_CONTROLLER_ID;
                default:
                    Debug.LogError($"VRTools::ControllerToBodyPart: Unknown BodyPart {bodyPart}");
                    return -1;
            }
        }

        /// <summary>
        /// Unlike the other static helpers, a missing instance is logged as an error before null is
        /// returned.
        /// </summary>
        static public VRTool GetActiveTool(int id)
        {
            if (Instance)
                return Instance.GetActiveToolInternal(id);
            else
            {
                Debug.LogError($"VRTools::GetTool: Instance not found!");
                return null;
            }
        }

    }

}
