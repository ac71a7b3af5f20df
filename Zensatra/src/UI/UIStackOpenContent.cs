/*
 * Pushes its content onto the nearest parent UIStack, doing nothing when none exists.
 */
using UnityEngine;

namespace Zensatra.UI
{
    public class UIStackOpenContent : MonoBehaviour
    {
        public UIStackContent content;
        public void Open()
        {
            var stack = GetComponentInParent<UIStack>();
            stack?.Push(content);
        }
    }
}
