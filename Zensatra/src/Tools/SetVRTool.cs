/*
 * Only holds a serialized VRTool prefab reference and has no behaviour.
 */
using UnityEngine;

namespace Zensatra.Tools
{
    public class SetVRTool : MonoBehaviour
    {
        [Tooltip("Predefined VR tool prefab, used in methods where no VR tool is defined.")]
        [SerializeField] private VRTool toolPrefab;
    }
}
