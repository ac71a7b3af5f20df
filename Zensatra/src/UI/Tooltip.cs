/*
 * Follows the mouse each frame at OffsetValue right of and above the cursor. SetContent must run
 * as a coroutine; it waits for the end of the frame so the text rect reflects the new string. It
 * then sets the width to the text width plus 50 and the height to 75.
 */
using System.Collections;
using TMPro;
using UnityEngine;

namespace Zensatra.UI
{
    public class Tooltip : MonoBehaviour
    {
        public TextMeshProUGUI TooltipText;
        public float OffsetValue;
        private RectTransform rectTransform;

        private void OnEnable()
        {
            rectTransform = GetComponent<RectTransform>();
        }

        public IEnumerator SetContent(string title)
        {
            TooltipText.text = title;
            var tooltipRect = TooltipText.GetComponent<RectTransform>();
            yield return new WaitForEndOfFrame();
        
            rectTransform.sizeDelta = new Vector2(tooltipRect.rect.size.x + 50, 75f);
        }

        private void Update()
        {
            var tooltipPos = new Vector3(UnityEngine.Input.mousePosition.x + OffsetValue, UnityEngine.Input.mousePosition.y + OffsetValue, 0);
            transform.position = tooltipPos;
        }
    }
}
