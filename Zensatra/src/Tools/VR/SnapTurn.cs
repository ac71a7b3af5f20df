using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.Tools.VR
{
    // Abstract trigger class that handles turning the player left or right
    public abstract class SnapTurn : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every subclass; this is separate from Navigation.TurnAngle.
        /// </summary>
        public static float TurnAngle = 30f;

        // Snap turn by a predefined angle (positive = clockwise, negative = counter-clockwise)
        public void Turn(bool clockwise)
        {
            InputManager.Instance.Rotate(clockwise ? TurnAngle : -TurnAngle);
        }
    }
}
