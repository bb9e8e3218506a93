/*
 * Shows one achievement as a name label plus an icon that is polled every frame. The icon tracks
 * state changes made by the logger without any event.
 */
using UnityEngine;
using UnityEngine.UI;

namespace StoryEvaluationSystem
{
    [RequireComponent(typeof(Image))]
    public class AchievementDisplay : MonoBehaviour
    {
        public Sprite iconBlank;
        public Sprite iconGreen;
        public Sprite iconYellow;
        public Sprite iconRed;

        public Text label;

        public Achievement achievement;

        Image image;

        /// <summary>
        /// Start runs before the first Update, so image is set before it is used; RequireComponent
        /// ensures the Image exists.
        /// </summary>
        private void Start()
        {
            label.text = achievement.name;
            image = GetComponent<Image>();
        }

        /// <summary>
        /// A state outside the four cases leaves the previous sprite in place.
        /// </summary>
        private void Update()
        {
            switch(achievement.state)
            {
                case Achievement.AchievementState.UNDEFINED: image.sprite = iconBlank; break;
                case Achievement.AchievementState.GREEN: image.sprite = iconGreen; break;
                case Achievement.AchievementState.YELLOW: image.sprite = iconYellow; break;
                case Achievement.AchievementState.RED: image.sprite = iconRed; break;
            }
        }
    }
}
