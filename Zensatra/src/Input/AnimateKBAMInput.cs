/*
 * Moves the keyboard-and-mouse head to a target pose built from its current pose, optionally with
 * a random tilt, and hands that pose to KBAMInput.LerpHeadTo over the set duration. Animate only
 * acts when InputManager's current input is a KBAMInput; otherwise it logs a warning and returns.
 */
using Zensatra.Managers;
using Zensatra.Platforms;
using UnityEngine;

namespace Zensatra.Input
{
    public class AnimateKBAMInput : MonoBehaviour
    {
        [Tooltip("Duration of the animation.")]
        [SerializeField]
        private float duration;

        [Tooltip("Direction for the animation, reference point is KBAM Input head.")]
        [SerializeField]
        private Vector3 direction;

        [Tooltip("Allow random orientation")]
        [SerializeField]
        private bool randomOrientation;

        [Tooltip("Maximum angle difference of random angle to Input orientation.")]
        [SerializeField]
        private float randomOrientationMaxAngle;

        [Tooltip("Maximum angle difference of random angle to Input orientation.")]
        [SerializeField]
        private bool useLocalRotation;

        [Tooltip("Use the original head position as target for the Y-axis.")]
        [SerializeField]
        private bool useHeadHeight;

        /// <summary>
        /// Animates the KBAM camera in a direction and with an optional random orientation.
        /// </summary>
        public void Animate()
        {
            if (InputManager.Instance.Input is not KBAMInput kbamInput)
            {
                Debug.LogWarning($"AnimateKBAMHead::Animate: Current implmentation doesn't support {DesktopPlatform.CurrentMode}");

                return;
            }

            // direction is in the head's local space, so TransformPoint applies the head's
            // position, rotation and scale; for example, (0,0,1) gives a point one local unit
            // ahead of the head.
            Vector3 position      = kbamInput.Head.TransformPoint(direction);
            // With useHeadHeight the target keeps the head's current world height, so the move
            // runs only along the horizontal plane.
            position.y            = useHeadHeight ? kbamInput.Head.position.y : position.y;
            // localRotation is relative to the head's parent, while rotation is in world space.
            Quaternion orientation = useLocalRotation ? kbamInput.Head.localRotation : kbamInput.Head.rotation;
            if (randomOrientation)
            {
                Vector3 randomAngle = new Vector3
                {
                       x = UnityEngine.Random.Range(-1f, 1f),
                       y = UnityEngine.Random.Range(-1f, 1f),
                       z = 0f,
                };
                // Normalizing and scaling makes the combined pitch and yaw exactly
                // randomOrientationMaxAngle; for example, (0.3,-0.4) becomes (0.6,-0.8), and with
                // a 10° maximum that gives (6,-8) degrees.
                randomAngle = randomAngle.normalized * randomOrientationMaxAngle;
                randomAngle.z = 0f;

                // Multiplying on the right applies the tilt in the orientation's own frame.
                orientation *= Quaternion.Euler(randomAngle);
            }

            kbamInput.LerpHeadTo(position, orientation, duration, null);
        }

        /// <summary>
        /// Runs Animate only when the argument is true.
        /// </summary>
        public void Animate(bool animate)
        {
            if (animate)
            {
                Animate();
            }
        }
    }
}
