/*
 * Holds a GameObject reference in Root, which SetRoot overwrites.
 */
using UnityEngine;

namespace Zensatra.Tools
{
    public class ManipulatorForwarder : MonoBehaviour
    {
        public GameObject Root;

        public void SetRoot(GameObject root)
        {
            Root = root;
        }
    }
}
