using System;
using System.Collections.Generic;
using Spaces.Steps.Checker;
using UnityEngine;

namespace Spaces.Steps
{
    /// <summary>
    /// One step of a tutorial with its audio and text. While active it asks its checkers (on this
    /// object or below it) every frame; once all of them are done the step deactivates and activates
    /// the next step. A step without checkers stays active until Deactivate is called.
    /// </summary>
    public class Step : MonoBehaviour
    {
        [SerializeField] private AudioClip tutorialAudioClip;
        [SerializeField, TextArea] private string tutorialText = "";
        [SerializeField] private float tutorialTextShowDuration = 5f;

        [Tooltip("Activate this step when the scene starts, e.g. the first step of a tutorial.")]
        [SerializeField] private bool activateOnStart;
        [SerializeField] private Step nextStep;

        private readonly List<StepCheckerBase> checkers = new List<StepCheckerBase>();
        private bool isActive;

        public event Action<bool> OnStepActivationChanged;
        public event Action OnStepActivated;
        public event Action OnStepDeactivated;

        public bool IsActive => isActive;
        public AudioClip TutorialAudioClip => tutorialAudioClip;
        public string TutorialText => tutorialText;
        public float TutorialTextShowDuration => tutorialTextShowDuration;

        private void Start()
        {
            if (activateOnStart)
            {
                Activate();
            }
        }

        /// <summary>
        /// Every checker is asked each frame, even after one reported false, so checkers that time
        /// a condition see it from the start.
        /// </summary>
        private void Update()
        {
            if (!isActive || checkers.Count == 0)
            {
                return;
            }

            bool allDone = true;
            foreach (var checker in checkers.ToArray())
            {
                allDone &= checker.IsDone();
            }

            if (allDone)
            {
                Deactivate();
                if (nextStep != null)
                {
                    nextStep.Activate();
                }
            }
        }

        public void Activate()
        {
            if (!isActive)
            {
                SetActive(true);
            }
        }

        public void Deactivate()
        {
            if (isActive)
            {
                SetActive(false);
            }
        }

        private void SetActive(bool active)
        {
            isActive = active;
            OnStepActivationChanged?.Invoke(active);
            if (active)
            {
                OnStepActivated?.Invoke();
            }
            else
            {
                OnStepDeactivated?.Invoke();
            }
        }

        internal void AddChecker(StepCheckerBase checker)
        {
            if (!checkers.Contains(checker))
            {
                checkers.Add(checker);
            }
        }

        internal void RemoveChecker(StepCheckerBase checker)
        {
            checkers.Remove(checker);
        }
    }
}
