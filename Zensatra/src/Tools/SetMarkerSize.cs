/*
 * Passes one inspector number to a PaintingCanvas as a marker size and to a WebViewWhiteboard as a
 * brush size, skipping any target that is not set.
 */
using Zensatra.Objects;
using UnityEngine;

namespace Zensatra.Tools
{
    public class SetMarkerSize : MonoBehaviour
    {
        [SerializeField] private WebViewWhiteboard whiteboard;
        public PaintingCanvas board;
        [Tooltip("Corresponds to brush width in pixels for the WebViewWhiteboard.")]
        public int SizeIndex;

        public void SetSize()
        {
            if (board != null)
            {
                board.SetMarkerSize(SizeIndex);
            }
            if (whiteboard != null)
            {
                whiteboard.SetBrushSize(SizeIndex);
            }
        }
    }
}
