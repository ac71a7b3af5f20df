/*
 * A thin wrapper around the hand menu's canvas, RectTransform and texture consumer, which Hand
 * drives each frame.
 */
using Zensatra.Media.Objects;
using UnityEngine;

namespace Zensatra.JalnoRel.UI
{
    public class HandPanel : MonoBehaviour
    {
        [SerializeField]
        private RawImageMaterialConsumer consumer = null;
        [SerializeField]
        private RectTransform rectTransform = null;
        [SerializeField]
        private Canvas canvas = null;

        public RawImageMaterialConsumer Consumer => consumer;
        public RectTransform RectTransform => rectTransform;
        public Canvas Canvas => canvas;

        /// <summary>
        /// Toggles only the Canvas component, so the GameObject stays active and keeps receiving
        /// position and scale updates.
        /// </summary>
        public void SetActive(bool active)
        {
            canvas.enabled = active;
        }

        public void SetCanvasSize(Vector2Int size)
        {
            rectTransform.sizeDelta = new Vector2(size.x, size.y);
        }

        public void SetPanelScale(float scale)
        {
            transform.localScale = Vector3.one * scale;
        }

        public void SetCanvasOffset(Vector3 offset)
        {
            canvas.transform.localPosition = offset;
        }

        /// <summary>
        /// Only the x angle is replaced, and the y and z Euler angles are kept.
        /// </summary>
        public void SetCanvasXRotation(float xRotation)
        {
            var euler = canvas.transform.localRotation.eulerAngles;
            euler.x = xRotation;
            canvas.transform.localRotation = Quaternion.Euler(euler);
        }
    }
}
