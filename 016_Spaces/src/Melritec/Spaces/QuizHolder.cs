/*
 * Defines quiz assets and a component that holds several of them. Each asset is a question with
 * optional audio and a list of answers, each flagged correct or not. The component logs every
 * question at start.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Melritec.Spaces
{
    [CreateAssetMenu(fileName = "QuizData", menuName = "ScriptableObjects/QuizData")]
    public class QuizData : ScriptableObject
    {
        public string QuizQuestion;
        public AudioClip QuizQuestionAudioClip;

        /// <summary>
        /// FormerlySerializedAs lets answers saved under the earlier field name load into this
        /// list.
        /// </summary>
        [FormerlySerializedAs("QuizAnswersNew")] public System.Collections.Generic.List<QuizAnswer> QuizAnswers;
        
        public System.Collections.Generic.List<AudioClip> QuizAnswerAudioClip;

        [System.Serializable]
        public struct QuizAnswer
        {
            public string Answer;
            public bool IsCorrect;
        }
    }

    public class QuizHolder : MonoBehaviour
    {
        public QuizData[] quizData;

        void Start()
        {
            foreach (var quiz in quizData)
            {
                Debug.Log(quiz.QuizQuestion);
            }   
        }

        void Update()
        {

        }
    }
}
