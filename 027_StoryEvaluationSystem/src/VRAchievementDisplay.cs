/*
 * VR version of the achievement display: a name label, an icon, and the achievement's message, all
 * refreshed every frame. The Image is assigned in the inspector rather than fetched from this
 * object.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StoryEvaluationSystem
{
    public class VRAchievementDisplay : MonoBehaviour
    {
        public Sprite iconBlank;
        public Sprite iconGreen;
        public Sprite iconYellow;
        public Sprite iconRed;

        public TMP_Text label;

        public TMP_Text description;

        public Achievement achievement;

        public Image image;

        private void Start()
        {
            label.text = achievement.name;
        }

        /// <summary>
        /// Every state shows the stored message. After Evaluate, a GREEN achievement shows empty
        /// text, because Evaluate clears messages and Greenlight never sets one. A YELLOW or RED
        /// one shows the failing rule's text. After Reset, an UNDEFINED achievement can still show
        /// the previous run's text.
        /// </summary>
        private void Update()
        {
            switch (achievement.state)
            {
                case Achievement.AchievementState.UNDEFINED:
                    image.sprite = iconBlank;
                    description.text = achievement.GetAchievementMessage;
                    break;
                case Achievement.AchievementState.GREEN:
                    image.sprite = iconGreen;
                    description.text = achievement.GetAchievementMessage;
                    break;
                case Achievement.AchievementState.YELLOW:
                    image.sprite = iconYellow;
                    description.text = achievement.GetAchievementMessage;
                    break;
                case Achievement.AchievementState.RED:
                    image.sprite = iconRed;
                    description.text = achievement.GetAchievementMessage;
                    break;
            }
        }
    }
}
