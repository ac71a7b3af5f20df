/*
 * Resizes a canvas and its box collider to fit each content the stack opens, adding the header's
 * height when a header is set.
 */
using UnityEngine;

namespace Zensatra.UI
{
    public class UIStackScaler : MonoBehaviour
    {
        private RectTransform canvasRectTransform;
        public UIStack Stack;
        public RectTransform Header;
        public Canvas Canvas;
        public BoxCollider Collider;
        private void Awake()
        {
            canvasRectTransform = Canvas.GetComponent<RectTransform>();
        }

        private void OnEnable()
        {
            Stack.ContentOpen += OnContentOpen;
        }

        private void OnDisable()
        {
            Stack.ContentOpen -= OnContentOpen;
        }

        private void OnContentOpen(UIStackContent content)
        {
            RectTransform rectTransform = content.GetComponent<RectTransform>();
            Vector2 size = rectTransform.sizeDelta;
            size.y = Header ? size.y + Header.sizeDelta.y : size.y;
            canvasRectTransform.sizeDelta = size;
            // Collider depth is kept; only width and height follow. A 400x300 content with a
            // 50-high header gives 400x350 for both.
            Vector3 collSize = Collider.size;
            collSize.x = size.x;
            collSize.y = size.y;
            Collider.size = collSize;
        }
    }
}
