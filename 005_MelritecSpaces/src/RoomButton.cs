using Melritec.Spaces.Platform;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Melritec.Spaces{
    public class RoomButton : MonoBehaviour{
        public TextMeshProUGUI labelText;
        public TextMeshProUGUI descriptionText;
        [SerializeField] private Image thumbnail;
        [SerializeField] private GameObject multiModeIcon;

        [SerializeField, Header("Progress (total_completion)")]
        [Tooltip("Root of the progress UI (slider + percentage). Hidden when the content has no total_completion record. Leave unassigned on entries that should never show progress, e.g. workspaces.")]
        private GameObject progressIndicator;
        /// <summary>
        /// Fill fraction comes from total_completion only.
        /// </summary>
        [SerializeField, Tooltip("Progress bar. Its value (0-1) is set to score / max_score.")]
        private Slider progressSlider;
        [SerializeField, Tooltip("Percentage label shown next to the slider, e.g. \"42%\".")]
        private TextMeshProUGUI progressPercentageText;
        [SerializeField] private string assetBundleName;
        [SerializeField] private string title;
        [SerializeField] private AssetBundleLoader.LoadMode loadMode;
        [SerializeField] private string workspaceIdentifier;
        [SerializeField] private Spaces_UI_Button button;

        public Image Thumbnail => thumbnail;

        /// <summary>
        /// Replaces every earlier click listener, so a pooled button reused for another room does
        /// not trigger the old action.
        /// </summary>
        public void SetRoom( string title, string description, bool singleUserOnly, UnityAction buttonClick){
            labelText.text = title;
            descriptionText.text = description;
            this.title = title;
            multiModeIcon.SetActive(!singleUserOnly);
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(buttonClick);
        }

        /// <summary>
        /// Shows the progress indicator based on the user's total_completion learning record for this
        /// content. No record or a zero denominator hides the indicator entirely.
        /// </summary>
        public void SetProgress(SpacesPlatformClient.LearningRecord totalCompletion){
            // UI references may not be wired up on every prefab; treat missing UI as a no-op rather
            // than an error so rooms that don't show progress behave as before.
            if (progressIndicator == null) return;

            // A non-positive max_score would divide by zero or invert the fraction, so it hides
            // the indicator.
            if (totalCompletion == null || totalCompletion.max_score <= 0){
                progressIndicator.SetActive(false);
                return;
            }

            // Cast first to avoid integer division. Example: score 7, max_score 16 gives 0.4375,
            // shown as 44%; a score above max clamps to 100%.
            float fraction = Mathf.Clamp01((float)totalCompletion.score / totalCompletion.max_score);
            progressIndicator.SetActive(true);
            // Without notify, so setting progress fires no slider change callbacks.
            if (progressSlider != null) progressSlider.SetValueWithoutNotify(fraction);
            if (progressPercentageText != null) progressPercentageText.text = Mathf.RoundToInt(fraction * 100f) + "%";
        }
    }
}
