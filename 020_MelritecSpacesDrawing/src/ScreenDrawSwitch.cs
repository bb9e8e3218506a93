/*
 * Turns touches or mouse clicks on the object into a button state plus onTouch and onUnTouch
 * events. OnMouseDown routes a click into OnTouch, which flips buttonStatus for a toggle or sets
 * it true otherwise, fires onTouch, then may play the audio feedback named by Type. OnUnTouch
 * fires onUnTouch and clears the state only for a non-toggle button. Awake adds a Feedback
 * component when none is attached, so the sound step has a target.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Fusion.Addons.Feedback;
using Fusion;

namespace Melritec.Spaces.Drawing
{
    public class ScreenDrawSwitch : MonoBehaviour
    {
        [SerializeField] private bool playSoundWhenTouched = true;
        public bool isToggleButton;

        public Feedback feedback;

        public float timeBetweenTouchTrigger = 0.3f;
        public float timeBetweenUnTouchTrigger = 0.3f;

        public bool buttonStatus;
        /// <summary>
        /// Key passed to PlayAudioFeeback on each touch.
        /// </summary>
        public string Type = "OnTouchButton";

        [Header("Events")]
        public UnityEvent onTouch;
        public UnityEvent onUnTouch;

        private void Awake()
        {
            feedback = GetComponent<Feedback>();
            if (feedback == null)
            {
                gameObject.AddComponent<Feedback>();
                feedback = GetComponent<Feedback>();
            }
        }

        void OnEnable()
        {
        }

        [ContextMenu("OnTouch")]
        public void OnTouch()
        {
            if (isToggleButton)
            {
                buttonStatus = !buttonStatus;
            }
            else
            {
                buttonStatus = true;
            }
            if (onTouch != null)
            {
                onTouch.Invoke();
            }
            
            UpdateButton();
            if (feedback && playSoundWhenTouched) feedback.PlayAudioFeeback(Type);
            
        }

        private void UpdateButton()
        {
        }
        public void SetButtonStatus(bool status)
        {
            buttonStatus = status;
            UpdateButton();
        }

        public void OnUnTouch()
        {
            // onUnTouch runs before a momentary button is cleared, so its listeners still see
            // buttonStatus true.
            if (onUnTouch != null)
            {
                onUnTouch.Invoke();
            }
            if (!isToggleButton)
            {
                buttonStatus = false;
            }
            UpdateButton();
            
        }

        void OnMouseDown()
        {
            OnTouch();
        }
    }
}
