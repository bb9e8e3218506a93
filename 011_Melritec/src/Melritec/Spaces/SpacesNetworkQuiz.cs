/*
 * Keeps a QuizManager's state (random seed, attempt counter, question index and answer index) in
 * step between the local quiz and the network. LocalToNetwork runs on the manager's answer and
 * question-loading events, copies the current state into the public target fields and asks for an
 * update once it holds authority. NetworkToLocal works the other way and pushes the target fields
 * back into the manager. The target fields are the shared state between the two directions, so
 * comparing them with the current values is what stops an applied network update from being sent
 * straight back out.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(QuizManager))]
    public class SpacesNetworkQuiz : SpacesNetworkComponent, IResettable
    {
        private QuizManager quizManager;

        [HideInInspector]
        public int targetRandomSeed;
        
        [HideInInspector]
        public int targetQuizAttempts;
        
        [HideInInspector]
        public int targetQuestionIndex;
        
        [HideInInspector]
        public int targetAnswerIndex;

        private bool _isResetting = false;

        /// <summary>
        /// Reading this property before Awake has run calls Setup first, so the current* getters
        /// work even when called that early.
        /// </summary>
        private QuizManager QuizManager
        {
            get
            {
                if (quizManager == null)
                {
                    Setup();
                }

                return quizManager;
            }
            set
            {
                quizManager = value;
            }
        }

        public int currentRandomSeed
        {
            get
            {
                return QuizManager.randomSeed;
            }
        }

        public int currentQuizAttempts
        {
            get
            {
                return QuizManager.quizAttemptCounter;   
            }
        }

        public int currentQuestionIndex
        {
            get
            {
                return QuizManager.currentQuestionIndex;    
            }
        }

        public int currentAnswerIndex
        {
            get
            {
                return QuizManager.answerIndex; 
            }
        }
        
        public bool IsResetting
        {
            get
            {
                return _isResetting;
            }
        }

        public void Awake()
        {
           Setup();  
        }
        
        private void Setup()
        {
            QuizManager = GetComponent<QuizManager>();
            QuizManager.OnCorrectAnswer.AddListener(LocalToNetwork);
            QuizManager.OnWrongAnswer.AddListener(LocalToNetwork);
            QuizManager.OnLoadingQuestion.AddListener(LocalToNetwork);
        }
        
        /// <summary>
        /// Returns early when all four values already match the targets, for example right after
        /// NetworkToLocal applied them, so an incoming state is not echoed back to the network.
        /// </summary>
        async private void LocalToNetwork()
        {
            if (targetRandomSeed == QuizManager.randomSeed
             && targetQuizAttempts == QuizManager.quizAttemptCounter
             && targetQuestionIndex == QuizManager.currentQuestionIndex
             && targetAnswerIndex == QuizManager.answerIndex)
            {
                // nothing has changed, so we don't need to send anything
                return;
            }

            // The targets are updated before any authority wait, so a second event arriving during
            // the wait sees matching values and returns.
            targetRandomSeed = QuizManager.randomSeed;
            targetQuizAttempts = QuizManager.quizAttemptCounter;
            targetQuestionIndex = QuizManager.currentQuestionIndex;
            targetAnswerIndex = QuizManager.answerIndex;



            // Waits for authority with an argument of 8f. The check after it is repeated because
            // the wait can end without authority, and in that case only a warning is logged and
            // nothing is sent.
            if (!identity.HasAuthority)
            {
                await identity.WaitForAuthority(8f);
            }

            if (!identity.HasAuthority)
            {
                Debug.LogWarning("Failed to get Authority", this);
            }
            else
            {
               sendUpdateDelegate?.Invoke();
            }
           
        }


        /// <summary>
        /// Runs as a coroutine. Seed and attempt count are written first so the question loaded
        /// afterwards uses them. When the question changes, one frame passes before the answer is
        /// checked.
        /// </summary>
        public IEnumerator NetworkToLocal()
        {

            if (currentRandomSeed != targetRandomSeed)
            {
                QuizManager.randomSeed = targetRandomSeed;
            }
            
            if(currentQuizAttempts != targetQuizAttempts)
            {
                QuizManager.quizAttemptCounter = targetQuizAttempts;    
            }


            if (currentQuestionIndex != targetQuestionIndex)
            {
                QuizManager.LoadQuestion(targetQuestionIndex, false); // load it WITHOUT triggering the onLoadQuestion // creates an infinite loop
                yield return null; // wait a frame
            }
            

            // A negative target answer index means no answer is applied. Any index of 0 or more is
            // passed to CheckAnswer, even when the question did not change.
            if (targetAnswerIndex >= 0)
            {
                QuizManager.CheckAnswer(targetAnswerIndex); //check answer will always trigger an effect
            }
        }
        
        public void SetCurrentStateAsOriginal()
        {
        }

        /// <summary>
        /// _isResetting stays true only while QuizManager.Setup runs, and IsResetting exposes it to
        /// other code during that call.
        /// </summary>
        public void ResetObject()
        {
            _isResetting = true;
            QuizManager.Setup();
            _isResetting = false;
        }
    }
}
