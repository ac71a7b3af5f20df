using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.Tools
{
    /// <summary>
    /// Rotate the view.
    /// </summary>
    public class RotateView : MonoBehaviour
    {
        [Tooltip("The amount of rotation applied.")]
        [SerializeField]
        private float angle;

        /// <summary>
        /// Rotate by default angle.
        /// </summary>
        /// <param name="counterClockwise">If the context menu asks for negative or positive.</param>
        public void Rotate(bool counterClockwise)
        {
            // A negative angle turns counterclockwise. For example, angle 45 gives -45 when
            // counterClockwise is true.
            ZensatraManager<InputManager>.Instance.Rotate(counterClockwise ? angle * -1 : angle);
        }
    }
}
