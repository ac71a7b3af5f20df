using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using Zensatra.Avatars;
using Zensatra.Protocol.Proto.Avatar;

namespace Zensatra.Input.XR
{
    /// <summary>
    /// Replaces the interactor's attach transform with one that each frame follows a tool, an
    /// avatar point or the controller, in that priority.
    /// </summary>
    [RequireComponent(typeof(XRBaseInteractor))]
    public class XRInteractorAttachController : MonoBehaviour
    {
        /// <summary>
        /// Set by event handlers and consumed in LateUpdate, so several changes in one frame cause
        /// only one hierarchy search.
        /// </summary>
        private bool dirty = false;

        private XRBaseInteractor interactor;   // The interactor this component is modifying
        [SerializeField]
        private BodyPart bodyPart;             // The body part this component is associated with

        private Transform attachTransform;     // The newly generated transform

        private Transform avatarTransform;     // The tranform of the currently available avatar
        private Transform toolTransform;       // The transform of the currently available tool

        [Tooltip("Controllers transform, this is the default when no avatar or tool is available.")]
        [SerializeField]
        private Transform controllerTransform; // The 'default' transform used when no avatar or tool is available

        private void Awake()
        {
            interactor = GetComponent<XRBaseInteractor>();

            // Create and link flexible follow transform in place of original
            GameObject followTransform = new GameObject("FollowTransform");

            attachTransform = followTransform.transform;                       // Create a new reference to the new game object created above
            attachTransform.SetParent(transform);                              // Move followTransform under this object in the hierarchy
            attachTransform.localPosition = Vector3.zero;                      // Make sure that it takes on a default local position
            attachTransform.localRotation = Quaternion.identity;               // Make sure that it takes on a default local rotation

            // The original attach object is destroyed, so nothing else should keep a reference to
            // it.
            if (interactor.attachTransform) Destroy(interactor.attachTransform.gameObject);    // Remove the original attachTransform
            interactor.attachTransform = attachTransform;                      // Set the interactor's attach to the newly created Transform
        }

        private void OnEnable()
        {
            Avatars.Avatars.LocalSet += OnFirstPersonAvatarSet;                              // Subscribe to init callback event for 1st person avatar
            Avatars.Avatars.LocalColorChanged += OnLocalAvatarColorChanged;                  // Subscribe to color change callback event for 1st person avatar
            Tools.VRTools.LeftToolChanged += OnVRToolChanged;                    // Subscribe to left tool change callback event
            Tools.VRTools.RightToolChanged += OnVRToolChanged;                   // Subscribe to right tool change callback event

            // Forces a lookup on enable, because an avatar or tool may have been set while this
            // component was disabled.
            OnFirstPersonAvatarSet();                                                       // Call it once at the beginning
        }

        private void OnDisable()
        {
            Avatars.Avatars.LocalSet -= OnFirstPersonAvatarSet;                              // Unsubscribe
            Avatars.Avatars.LocalColorChanged -= OnLocalAvatarColorChanged;                  // Unsubscribe
            Tools.VRTools.LeftToolChanged -= OnVRToolChanged;                    // Unsubscribe
            Tools.VRTools.RightToolChanged -= OnVRToolChanged;                   // Unsubscribe
        }

        private void Update()
        {
            Transform followTransform = GetFollowTransform();
            if (followTransform)
            {
                // Copies world pose only; if no source exists, the attach transform keeps its last
                // pose.
                attachTransform.position = followTransform.position;
                attachTransform.rotation = followTransform.rotation;
            }
        }

        private void LateUpdate()
        {
            if (dirty)
            {
                // Runs after Update, so new references take effect from the next frame's Update.
                UpdateReferences();

                dirty = false;
            }
        }

        private Transform GetFollowTransform()
        {
            if (toolTransform) return toolTransform;
            if (avatarTransform) return avatarTransform;
            return controllerTransform;
        }

        // Iterate through all transforms in the 1st person avatar. Find the one with the matching body part name and type
        private Transform GetAttachTransform(AvatarXRInteractorAttachTransform.AttachType type)
        {
            // Attach points are searched under the local avatar's head part; without that head
            // part, both references become null and the controller is used.
            var attachTransforms = Avatars.Avatars.TryGetLocalBodyPart(BodyPart.Head)?.GetComponentsInChildren<AvatarXRInteractorAttachTransform>();
            if (attachTransforms == null) return null;
            for (int i = 0; i < attachTransforms.Length; i++)
            {
                // Returns the first match in hierarchy order, so duplicate attach points for one
                // body part and type are ignored after the first.
                if (attachTransforms[i].BodyPart == bodyPart && attachTransforms[i].Type == type)
                {
                    return attachTransforms[i].transform;
                }
            }
            return null;
        }

        private void UpdateReferences()
        {
            avatarTransform = GetAttachTransform(AvatarXRInteractorAttachTransform.AttachType.Avatar);   // Get transform if it exists
            toolTransform = GetAttachTransform(AvatarXRInteractorAttachTransform.AttachType.Tool);    // Get transform if it exists
        }
        
        // When tool is changed
        private void OnVRToolChanged(GameObject gameObject, Tools.VRTool tool)
        {
            dirty = true;
        }

        // When avatar is set initially
        private void OnFirstPersonAvatarSet()
        {
            dirty = true;
        }

        // When local avatar color is changed
        private void OnLocalAvatarColorChanged(AvatarFactory.ColorMutation mutation)
        {
            dirty = true;
        }
    }
}
