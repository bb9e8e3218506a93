/*
 * A Rotatable that a mouse click toggles between its lower and upper limits, animating the angle
 * along an AnimationCurve. The opened flag holds the target state. Start reads it from the current
 * angle, and each toggle flips it. Every animation first stops any running coroutine, so a click
 * during motion turns back from the current angle. Controllers other than the mouse controller use
 * the base grab behaviour.
 */
using System.Collections;
using UnityEngine;

namespace Pritatec
{
    public class ClickRotatable : Rotatable
    {
        #region properites
        [SerializeField]
        private AnimationCurve curve;
        [SerializeField]
        private float duration;
        #endregion

        #region privateFields
        private bool opened;
        #endregion

        #region defaultFunctions
        protected override void Start()
        {
            base.Start();
            opened = IsAboveLowerThreshold;
        }
        #endregion

        #region publicFunctions
        public void ToggleOpenClosedState()
        {
            if (opened)
            {
                opened = false;
                PlayCloseAnimation();
            }
            else
            {
                opened = true;
                PlayOpenAnimation();
            }
        }

        public void PlayOpenAnimation()
        {
            // Stops an animation that is already running, so that two coroutines never set the
            // angle at the same time.
            StopAllCoroutines();
            StartCoroutine(Animation(TotalTurnedAngle, UpperLimit));
        }

        public void PlayCloseAnimation()
        {
            StopAllCoroutines();
            StartCoroutine(Animation(TotalTurnedAngle, LowerLimit));
        }
        #endregion

        #region privateFunctions
        private IEnumerator Animation(float start, float end)
        {
            float elapsedTime = 0f;
            // Scales the time by the share of the full range still to travel. For example, with
            // limits 0 and 90 and the angle at 45, the factor is 0.5, so the move takes half the
            // duration.
            float proportionalMoveDistanceFactor = Mathf.Abs(end - start) / Mathf.Abs(UpperLimit - LowerLimit);

            while(elapsedTime < duration * proportionalMoveDistanceFactor)
            {
                // The curve's output sets the fraction of the distance covered, from start toward
                // end.
                SetTotalturnangle(curve.Evaluate(elapsedTime / (duration * proportionalMoveDistanceFactor)) * (end - start) + start);

                elapsedTime += Time.deltaTime;

                yield return null;
            }

            // Snaps to the exact end, because the loop ends before the normalized time reaches 1.
            // When the factor is 0, only this line runs.
            SetTotalturnangle(end);
        }
        #endregion

        #region overrides
        public override void OnGrab(SYLERIX_Controller controller)
        {
            if (controller is SYLERIX_Mouse_Controller)
            {
                if (!IsInteractable) return;

                OnGrabbedEvent?.Invoke();
                controller.touchedInteractable = null;

                ToggleOpenClosedState();
            } 
            else
            {
                base.OnGrab(controller);
            }
        }
        #endregion
    }
}
