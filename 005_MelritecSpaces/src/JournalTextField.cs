/*
 * Text journal entry that stores its string through SetText and GetText, and passes the start and
 * end of input focus, with itself, to JournalController.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Melritec.Spaces
{
    public class JournalTextField : JournalEntry
    {
        private string text;

        public void SetText(string text)
        {
            this.text = text;
        }

        public string GetText()
        {
            return text;
        }

        public void OnTextFieldFocusStart()
        {
            JournalController.Instance.OnTextFieldFocusStart(this);
        }

        public void OnTextFieldFocusEnd()
        {
            JournalController.Instance.OnTextFieldFocusEnd(this);
        }
    }
}
