/*
 * Animates one VR menu item each frame from two inputs. When the opposite controller's touch point
 * comes within proximityLimit, the item slides up along its own up axis and fades its icon and
 * label from 25% alpha to full. When its direction from the HMD leaves a 40-degree cone around the
 * view, it shrinks to zero scale and its children are deactivated. Both animations ease toward
 * their targets by the same per-frame fraction, deltaTime times menuFocusSpeed.
 */
using Zensatra.UI.VR;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Zensatra.UI
{
    public class VRMenuVisibilityBehaviour : MonoBehaviour
    {
        private const float outerFocusConeAngle = 40.0f;
        /// <summary>
        /// The view cone has hysteresis: the item leaves view beyond 40 degrees but returns only
        /// below 35, so a gaze near the edge does not toggle it back and forth.
        /// </summary>
        private const float focusConeDeadZoneAngle = 5.0f; // To prevent jitter.
        private const float menuFocusSpeed = 10.0f;
        private Vector3 originalScale;
        private float scaleInterpolator = 0.0f;
        private bool inView = false;
        private Vector3 basePosition;
        private Vector3 raisedPosition;
        private float positionInterpolator = 0.0f;
        private bool inFocus = false;
        private Color focusedImageColor;
        private Color focusedLabelColor;
        private Color unfocusedImageColor;
        private Color unfocusedLabelColor;
        private const float proximityLimit = 0.1f;
        private const float distanceToMoveOnProximity = 0.025f;

        [SerializeField]
        private Transform oppositeControllerTouchTransform;

        [SerializeField]
        private Image iconImage;

        [SerializeField]
        private TextMeshProUGUI label;

        private void Start()
        {
            basePosition = transform.localPosition;
            // transform.up is a world direction, so it is converted into the parent's space before
            // being added to the parent-relative localPosition.
            var offset = transform.parent ? transform.parent.InverseTransformDirection(transform.up) : transform.up;
            raisedPosition = basePosition + (offset * distanceToMoveOnProximity);
            originalScale = transform.localScale;

            focusedImageColor = iconImage.color;
            focusedLabelColor = label.color;

            unfocusedImageColor = new Color(iconImage.color.r, iconImage.color.g, iconImage.color.b, 0.25f);
            unfocusedLabelColor = new Color(label.color.r, label.color.g, label.color.b, 0.25f);
        }

        private void Update()
        {
            // At 60 fps deltaTime is about 0.0167, giving a factor near 0.167, so each frame
            // closes about 17% of the remaining gap.
            float deltaTimeInterpolator = Time.deltaTime * menuFocusSpeed;

            // Update position and colors based on proximity of the opposite controller.
            if (oppositeControllerTouchTransform != null)
            {
                var positionDist = (transform.position - oppositeControllerTouchTransform.position).magnitude;
                // Unlike the view cone, proximity has no dead zone, and a distance of exactly 0.1
                // keeps the current state.
                if (!inFocus && positionDist < proximityLimit)
                {
                    inFocus = true;
                }
                else if (inFocus && positionDist > proximityLimit)
                {
                    inFocus = false;
                }
                positionInterpolator += ((inFocus ? 1 : 0) - positionInterpolator) * deltaTimeInterpolator;
                transform.localPosition = Vector3.Lerp(basePosition, raisedPosition, positionInterpolator);

                iconImage.color = Color.Lerp(unfocusedImageColor, focusedImageColor, positionInterpolator);
                label.color = Color.Lerp(unfocusedLabelColor, focusedLabelColor, positionInterpolator);
            }

            Vector3 screenPointerRelative = transform.position - VRUI.HMDPosition;
            float angle = Vector3.Angle(VRUI.HMDForward, screenPointerRelative.normalized);

            if (inView && angle > outerFocusConeAngle)
            {
                inView = false;
            }
            else if (!inView && angle < outerFocusConeAngle - focusConeDeadZoneAngle)
            {
                inView = true;
            }
            scaleInterpolator += ((inView ? 0 : 1) - scaleInterpolator) * deltaTimeInterpolator;

            transform.localScale = Vector3.Lerp(originalScale, Vector3.zero, scaleInterpolator);
            // Toggle GameObject off/on when menu is completely away from cone to prevent anything being selectable.
            foreach (Transform child in transform)
            {
                // Starting from full size at 60 fps, the interpolator needs about 26 frames to
                // pass 0.99, since 0.833 to the 26th power is under 0.01.
                child.gameObject.SetActive(scaleInterpolator < 0.99f);
            }
        }
    }
}
