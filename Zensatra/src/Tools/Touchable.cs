/*
 * Moves its game object onto layer 14 when it wakes.
 */
using UnityEngine;

namespace Zensatra.Tools
{
    public class Touchable : MonoBehaviour
    {
        private void Awake()
        {
            gameObject.layer = 14;
        }
    }
}
