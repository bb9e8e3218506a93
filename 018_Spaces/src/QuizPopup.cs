using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Pritatec
{
    /// <summary>
    /// The one answer popup of the quiz stations: the question and up to four answer buttons. The
    /// index of the button pressed (0 to 3) goes to the callback of the question shown.
    /// </summary>
    public class QuizPopup : MonoBehaviour
    {
        public static QuizPopup Instance { get; private set; }

        [SerializeField] private GameObject root;
        [SerializeField] private TMP_Text questionText;
        [Tooltip("Up to four buttons, each with its answer text below it.")]
        [SerializeField] private Button[] answerButtons = new Button[0];

        private Action<int> onAnswer;

        public bool IsPopupActive => root.activeSelf;

        private void Awake()
        {
            Instance = this;
            for (int i = 0; i < answerButtons.Length; i++)
            {
                int index = i;
                answerButtons[i].onClick.AddListener(() => AnswerButtonPressed(index));
            }
            root.SetActive(false);
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Answers that are null hide their button. A time limit of zero or less keeps the popup open
        /// until an answer is chosen; otherwise it closes without an answer when the time is up.
        /// </summary>
        public void ShowQuizAnswer(int answerCount, string question, float timeLimit, Action<int> onAnswer,
            string answer0, string answer1, string answer2, string answer3)
        {
            this.onAnswer = onAnswer;
            questionText.text = question;
            string[] answers = { answer0, answer1, answer2, answer3 };
            for (int i = 0; i < answerButtons.Length; i++)
            {
                bool shown = i < answerCount && i < answers.Length && answers[i] != null;
                answerButtons[i].gameObject.SetActive(shown);
                if (shown)
                    answerButtons[i].GetComponentInChildren<TMP_Text>(true).text = answers[i];
            }
            root.SetActive(true);

            CancelInvoke(nameof(NoButtonPressedDueToAutoClose));
            if (timeLimit > 0)
                Invoke(nameof(NoButtonPressedDueToAutoClose), timeLimit);
        }

        public void AnswerButtonPressed(int index)
        {
            var callback = onAnswer;
            Close();
            callback?.Invoke(index);
        }

        /// <summary>
        /// Closes the popup without an answer.
        /// </summary>
        public void NoButtonPressedDueToAutoClose()
        {
            Close();
        }

        private void Close()
        {
            CancelInvoke(nameof(NoButtonPressedDueToAutoClose));
            onAnswer = null;
            root.SetActive(false);
        }
    }
}
