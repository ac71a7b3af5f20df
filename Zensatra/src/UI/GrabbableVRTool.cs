/*
 * Grabbing this object does not carry it; instead, the configured tool becomes the active tool on
 * the grabbing manipulator, and Hold and LetGo do nothing.
 */
using UnityEngine;

namespace Zensatra.UI
{
    using Tools;

    /// <summary>
    ///     Class <c>GrabbableVRTool</c> activates its tool on the grabbing manipulator.
    /// </summary>
    public class GrabbableVRTool : GrabbableObject
    {
        [SerializeField, Tooltip("Reference to the tool instance which should be activated on grab.")]
        private VRTool tool;
    
        public override bool TryGrab(Transform grabber, Manipulator manipulator)
        {
            // A second grab is refused while the object is already held.
            if (IsGrabbed)
            {
                return false;
            }

            // Without a manipulator the error is logged, but TryGrab still returns true.
            if (manipulator)
            {
                VRTools.SetActiveTool(manipulator.gameObject, tool);
            } else
            {
                Debug.LogError($"{nameof(GrabbableVRTool)}::{nameof(TryGrab)}: Manipulator not found!");
            }

            return true;
        }

        public override void Hold()
        {
        }

        public override void LetGo(Transform transform)
        {
        }
    }
}
