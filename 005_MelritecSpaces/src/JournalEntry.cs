using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

namespace Melritec.Spaces
{
    /// <summary>
    /// Base for every journal entry; each action forwards to the JournalController singleton, which
    /// must exist before any of these run.
    /// </summary>
    public abstract class JournalEntry : MonoBehaviour
    {
        /// <summary>
        /// Delete this journal entry.
        /// </summary>
        public void Delete()
        {
            // The second argument is passed as true here; its meaning is defined by
            // JournalController.
            JournalController.Instance.DeleteEntry(this, true);
        }

        /// <summary>
        /// Add a new text entry after this entry.
        /// </summary>
        public void AddTextEntryBelow()
        {
            JournalController.Instance.AddTextFieldBelow(this);
        }

        /// <summary>
        /// Add a new image entry after this entry (openes the media browser to select an image).
        /// </summary>
        public void AddImageEntryBelow()
        {
            // Passes false so this path goes through the media browser selection rather than a
            // direct image.
            JournalController.Instance.AddImageFieldBelow(this, false);
        }

        /// <summary>
        /// Add a new screenshot entry after this entry.
        /// </summary>
        public void AddScreenShotBelow()
        {
            JournalController.Instance.AddScreenshotBelow(this);
        }
    }
}
