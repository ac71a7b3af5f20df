/*
 * A tool button whose text turns red while a ray focuses it and black when focus leaves; it
 * accepts every interaction, does nothing on release and never blocks grabbing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace Zensatra.Tools
{
    public class ToolSwitcherButton : MonoBehaviour, IInteractiveObject, IManipulatableObject, IFocusableObject
    {
        [FormerlySerializedAs("toolIndex")]
        public int ToolIndex;

        public bool StartInteraction(Manipulator manipulator, Vector3 hitPoint)
        {
            // Returning true makes DefaultTool mark itself as interacting, which freezes the
            // highlight until the trigger is released.
            return true;
        }
        
        public void StopInteraction(Manipulator manipulator, Vector3 hitPoint)
        {
        }
        
        public void ManipulatorFocusAcquired(Manipulator manipulator, Vector3 hitPoint)
        {
            gameObject.GetComponent<TextMeshPro>().color = Color.red;
        }
        
        public void ManipulatorFocusLost(Manipulator manipulator)
        {
            gameObject.GetComponent<TextMeshPro>().color = Color.black;
        }
        
        public bool GetBlocksGrab()
        {
            return false;
        }
    }
}
