/*
 * Applies one inspector colour to a PaintingCanvas marker, a WebViewWhiteboard, or both, depending
 * on which references are set when SetColor runs.
 */
using Zensatra.Objects;
using UnityEngine;

namespace Zensatra.Tools
{
    public class SetMarkerColor : MonoBehaviour
    {
        [SerializeField] private WebViewWhiteboard whiteboard;
        public PaintingCanvas board;
        public Color Color;

        public void SetColor()
        {
            if (board != null)
            {
                board.SetMarkerColor(Color);
            }
            if (whiteboard != null)
            {
                whiteboard.SetColor(Color);
            }
        }
    }
}
