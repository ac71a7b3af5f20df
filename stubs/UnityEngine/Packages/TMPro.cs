// Stand-in for Unity's TextMeshPro package (TMPro), written from this program's calls only.
// Text and styling are held; no glyph layout is done, so every character sits at the origin.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public class TMP_FontAsset : ScriptableObject { }

    public struct Extents { public Vector2 min, max; }
    public struct TMP_CharacterInfo { public int lineNumber; public Vector3 bottomLeft, bottomRight; }
    public struct TMP_LineInfo { public Extents lineExtents; }
    public struct TMP_LinkInfo
    {
        internal string id;
        public string GetLinkID() => id;
    }
    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo;
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[1];
        public TMP_LinkInfo[] linkInfo = Array.Empty<TMP_LinkInfo>();
    }

    public class TMP_Text : Graphic
    {
        string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        /// <summary>
        /// Always false because nothing is laid out; TextMeshPro reports true when the text does
        /// not fit its rect.
        /// </summary>
        public bool isTextOverflowing => false;
        public void ForceMeshUpdate() { }
        public TMP_TextInfo textInfo
        {
            get
            {
                // Counts every character of the string, rich-text tags included, and the array
                // always has at least one entry; TextMeshPro counts only parsed characters, with
                // tags left out.
                var n = m_text.Length;
                return new TMP_TextInfo { characterCount = n, characterInfo = new TMP_CharacterInfo[Math.Max(1, n)] };
            }
        }
    }
    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }

    public static class TMP_TextUtilities
    {
        // Without glyph layout no link lies under any point.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera) => -1;
    }

    public class TMP_InputField : Selectable, ISelectHandler, IDeselectHandler
    {
        public class SubmitEvent : UnityEvent<string> { }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        string m_text = "";
        protected int stringPositionInternal { get => caret; set => caret = Math.Clamp(value, 0, m_text.Length); }
        protected int stringSelectPositionInternal { get => anchor; set => anchor = Math.Clamp(value, 0, m_text.Length); }
        int caret, anchor;
        public bool isFocused { get; private set; }
        public string text
        {
            get => m_text;
            set { m_text = value ?? ""; caret = Math.Min(caret, m_text.Length); anchor = Math.Min(anchor, m_text.Length); }
        }
        public void SetTextWithoutNotify(string input) => text = input;
        public int caretPosition { get => caret; set { stringPositionInternal = value; anchor = caret; } }
        public void ActivateInputField() => isFocused = true;
        public virtual void OnSelect(BaseEventData eventData) => ActivateInputField();
        public virtual void OnDeselect(BaseEventData eventData)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_text);
        }
        protected virtual void Append(string input)
        {
            DeleteSelection();
            m_text = m_text.Insert(caret, input);
            caret += input.Length; anchor = caret;
        }
        void Backspace()
        {
            if (caret != anchor) DeleteSelection();
            else if (caret > 0) { m_text = m_text.Remove(caret - 1, 1); anchor = --caret; }
        }
        void DeleteSelection()
        {
            int a = Math.Min(caret, anchor), b = Math.Max(caret, anchor);
            m_text = m_text.Remove(a, b - a); caret = anchor = a;
        }
        protected void UpdateLabel() { }
    }
}
