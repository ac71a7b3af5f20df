/*
 * Positions and blinks a caret for a TextMeshPro text. A coroutine started on enable toggles the
 * renderer every BlinkRate seconds until disable stops it. When the character count changes, the
 * caret moves to the right edge of the last character, or to the left edge of the first slot for
 * empty text, centred vertically on that line, and caretPositions grows or shrinks with the count.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace Zensatra.UI
{
    public class Caret : MonoBehaviour
    {
        [FormerlySerializedAs("blinkRate")]
        public float BlinkRate = 0.5f;

        [FormerlySerializedAs("textMesh")]
        public TextMeshProUGUI TextMesh;

        [FormerlySerializedAs("index")]
        public int Index;

        public List<Vector3> caretPositions = new List<Vector3>();

        /// <summary>
        /// Starts at -1 so the first Update always positions the caret, even for empty text.
        /// </summary>
        int previousCharacterCount = -1;

        private void OnEnable()
        {
            StartCoroutine("Blink");
        }

        private void OnDisable()
        {
            StopAllCoroutines();
        }

        private IEnumerator Blink()
        {
            while (true)
            {
                Renderer r = GetComponent<Renderer>();
                r.enabled = !r.enabled;
                yield return new WaitForSeconds(BlinkRate);
            }
        }

        public void MoveCaretPosition(Vector2 pos)
        {
            // pos is in the text's local space; the small negative z places the caret just off the
            // text plane.
            var textLocalPosition = new Vector3(pos.x, pos.y, -0.001f);
            transform.position = TextMesh.transform.TransformPoint(textLocalPosition);
            Debug.Log("Moved " + pos.ToString());
        }

        void Update()
        {
            if (TextMesh.textInfo.characterCount == previousCharacterCount) return;

            if (TextMesh.textInfo.characterCount > 0)
            {
                Debug.Log("charCount: " + TextMesh.textInfo.characterCount.ToString());
                var lastCharIndex = Mathf.Max(0, TextMesh.textInfo.characterCount - 1);
                var charInfo = TextMesh.textInfo.characterInfo[Mathf.Max(lastCharIndex, 0)];
                var lineExtents = TextMesh.textInfo.lineInfo[charInfo.lineNumber].lineExtents;
                // Horizontal position is the right edge of the last character; vertical is the
                // midpoint of that line's extents. For "abc" the count is 3, lastCharIndex is 2,
                // and the caret sits after "c".
                var textLocalPosition = new Vector3(charInfo.bottomRight.x, (lineExtents.min.y + lineExtents.max.y) * .5f, -0.001f);
                transform.position = TextMesh.transform.TransformPoint(textLocalPosition);
                Debug.Log("PosFromCaret: " + textLocalPosition.ToString());
                if (previousCharacterCount > TextMesh.textInfo.characterCount)// gone down
                {
                    // On deletion, entries are trimmed from the end until the list is no longer
                    // than the count; going from 5 characters to 3 removes two entries.
                    while (caretPositions.Count > TextMesh.textInfo.characterCount)
                        caretPositions.RemoveAt(caretPositions.Count - 1);
                }
                if (previousCharacterCount < TextMesh.textInfo.characterCount)// gone up
                {
                    // On growth only one position is appended, however many characters were added.
                    caretPositions.Add(textLocalPosition);
                }
                previousCharacterCount = TextMesh.textInfo.characterCount;
            }
            else if (TextMesh.textInfo.characterCount <= 0)
            {
                Debug.Log("charCount: " + TextMesh.textInfo.characterCount.ToString());
                previousCharacterCount = TextMesh.textInfo.characterCount;
                var charInfo = TextMesh.textInfo.characterInfo[0];
                var lineExtents = TextMesh.textInfo.lineInfo[charInfo.lineNumber].lineExtents;
                var textLocalPosition = new Vector3(charInfo.bottomLeft.x, (lineExtents.min.y + lineExtents.max.y) * .5f, -0.001f);
                transform.position = TextMesh.transform.TransformPoint(textLocalPosition);
            }
        }
    }
}
