using System.Reflection;
using TMPro;

namespace Zensatra.UI
{
    /// <summary>
    /// Input field with calls for on-screen keyboards: insert at caret, delete and select.
    /// </summary>
    public class TextInputField : TMP_InputField
    {
        /// <summary>
        /// Used to deleting characters on input field.
        /// </summary>
        private MethodInfo backspaceMethod;

        /// <summary>
        /// Appends the input text to the caret position.
        /// </summary>
        /// <param name="text">The text to be appended.</param>
        public void AppendToCaretPosition(string text)
        {
            this.text = this.text.Insert(caretPosition, text);
            // Advances by one regardless of text length, so multi-character inserts leave the
            // caret inside the inserted text.
            caretPosition += 1;
            this.ActivateInputField();
        }

        /// <summary>
        /// Appends the text to the input field.
        /// </summary>
        /// <param name="textToAppend">The text to be appended.</param>
        public void AppendText(string textToAppend)
        {
            Append(textToAppend);
            UpdateLabel();
        }

        /// <summary>
        /// Delete the single character on current caret position in the input field.
        /// </summary>
        public void DeleteCharacter()
        {
            // TMP_InputField's Backspace is non-public, so it is found once by reflection and
            // cached.
            if (backspaceMethod == null)
            {
                var type = typeof(TMP_InputField);
                backspaceMethod = type.GetMethod("Backspace", BindingFlags.Instance | BindingFlags.NonPublic);
            }

            // Throws if the method is missing.
            backspaceMethod.Invoke(this, new object[] { });
            UpdateLabel();
            ActivateInputField();
        }

        /// <summary>
        /// Set the caret position index on the input field.
        /// </summary>
        /// <param name="index">The target index of the caret position.</param>
        public void SetCaretPosition(int index)
        {
            // Sets both positions equal so nothing is selected; the index is not range-checked.
            stringPositionInternal = index;
            stringSelectPositionInternal = stringPositionInternal;
            UpdateLabel();
        }

        /// <summary>
        /// Select text from the input field in between two set indexes.
        /// </summary>
        /// <param name="startIndex">The start index.</param>
        /// <param name="endIndex">The end index.</param>
        public void SelectText(int startIndex, int endIndex)
        {
            // Start is the caret, end the selection anchor; indexes are not range-checked.
            stringSelectPositionInternal = endIndex;
            stringPositionInternal = startIndex;
            UpdateLabel();
        }
    }
}
