/*
 * Base for content shown in a UIStack. The stack hands itself over through SetStack on push, which
 * CloseContent needs before it can pop.
 */
using UnityEngine;

namespace Zensatra.UI
{
    public class UIStackContent : MonoBehaviour
    {
        [Tooltip("Title for the stack header.")]
        [SerializeField]
        protected string header;

        protected UIStack stack;

        protected void CloseStack()
        {
            stack?.Close();
        }

        public void SetStack(UIStack stack)
        {
            this.stack = stack;
        }

        public void CloseContent()
        {
            stack.Pop();
        }
    }
}
