using System.Collections;
using System;
using Pritatec;
using Melritec.Spaces.Drawing;
using Melritec.Spaces.Utils;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// class that starts a timer when the grabbable is grabbed, the grabbable is deleted after the timer ran out
    /// </summary>
    [RequireComponent(typeof(BaseGrabbable))]
    public class Deletable : MonoBehaviour
    {
        /// <summary>
        /// after the timer ran out the forwarddelete event is fired
        /// </summary>
        public event Action OnForwardDelete;

        /// <summary>
        /// length of the delete timer
        /// </summary>
        public float deleteTimer = 3f;

        /// <summary>
        /// Stops a second timer from starting while one is already counting.
        /// </summary>
        private bool deleteTimerActive = false;

        private SYLERIX_Controller interactor;
        private BaseGrabbable grabbable;
        private DeleteHandler deleteHandler;
        private Coroutine deleteCoroutine;

        /// <summary>
        /// Keeps the Inspector value, because a mouse erase sets deleteTimer to zero for a single
        /// delete.
        /// </summary>
        private float defaultDeleteTimer;

        private void Awake()
        {
            grabbable = GetComponent<BaseGrabbable>();
            defaultDeleteTimer = deleteTimer;
        }

        /// <summary>
        /// Register events on the grabbable
        /// </summary>
        private void OnEnable()
        {
            // Subscription depends on grabbable from Awake. RequireComponent ensures it exists.
            if(grabbable)
            {
                grabbable.OnGrabbed += OnGrabbed;
                grabbable.OnReleased += OnReleased;
            }
        }

        /// <summary>
        /// Unregister events
        /// </summary>
        private void OnDisable()
        {
            if (grabbable)
            {
                grabbable.OnGrabbed -= OnGrabbed;
                grabbable.OnReleased -= OnReleased;
            }
        }

        /// <summary>
        /// Start the delete timer, if the grabbable is grabbed in vr with the right controller
        /// </summary>
        /// <param name="controller">Gets the SYLERIX controller that is grabbing the grabbable</param>
        /// <param name="interactable">The interactable that is grabbed</param>
        private void OnGrabbed(SYLERIX_Controller controller, Interactable interactable)
        {
            // The grabbing controller is kept so the timer can poll its buttons and release it
            // later.
            interactor = controller;
            
            if(controller is SYLERIX_XR_Controller)
            {
                controller.OnPrimaryButtonDown += HandleDeleteTimer;
            }
            else if(controller is SYLERIX_Mouse_Controller)
            {
                // Erasable board drawings are deleted as soon as a mouse grabs them, by running
                // the timer with zero length.
                if (gameObject.TryGetComponent(out Draw draw) && draw.isBoardDrawing && draw.EnableErasure)
                {
                    deleteTimer = 0;
                    HandleDeleteTimer();
                }
                else
                {
                    // Other mouse grabs are deleted through the delete hotkey, with no timer.
                    HotkeyManager.Instance.OnDeleteHotkeyDown += MouseDelete;
                }
            }
        }



        /// <summary>
        /// Stops the delete timer if the object is released before the timer runs out
        /// </summary>
        /// <param name="controller">The controller that released the grabbable</param>
        /// <param name="interactable">The released interactable</param>
        private void OnReleased(SYLERIX_Controller controller, Interactable interactable)
        {
            if (controller is SYLERIX_XR_Controller)
            {
                controller.OnPrimaryButtonDown -= HandleDeleteTimer;
            }
            else if (controller is SYLERIX_Mouse_Controller)
            {
                if (HotkeyManager.Instance != null)
                {
                    HotkeyManager.Instance.OnDeleteHotkeyDown -= MouseDelete;
                }
            }

            // Releasing mid-countdown cancels the delete and hides the progress UI.
            if (deleteCoroutine != null)
            {
                StopCoroutine(deleteCoroutine);
                ResetDeleteTimer();
            }

            interactor = null;
        }

        /// <summary>
        /// Deletes right away on the hotkey, but only while the object is still held by the stored
        /// controller.
        /// </summary>
        private void MouseDelete()
        {
            if(interactor == null)
            {
                return;
            }

            if (!grabbable.IsGrabbed)
            {
                return;
            }

            interactor.Release();

            // Throws if nothing subscribed to OnForwardDelete.
            OnForwardDelete();
        }

        /// <summary>
        /// Starts the delete timer
        /// </summary>
        public void HandleDeleteTimer()
        {
            if (interactor == null)
            {
                return;
            }

            if (!grabbable.IsGrabbed)
            {
                return;
            }

            if (deleteTimerActive)
            {
                return;
            }

            deleteCoroutine = StartCoroutine(DeleteTimer());
        }

        /// <summary>
        /// Coroutine that counts up while the delete button is held -> object gets deleted when the timer ran out
        /// </summary>
        public IEnumerator DeleteTimer()
        {
            // The progress UI is looked up on the controller, so controllers without a
            // DeleteHandler delete with no visual feedback.
            deleteHandler = interactor.GetComponent<DeleteHandler>();

            if(deleteHandler != null)
            {
                deleteHandler.Canvas.SetActive(true);
            }
            
            var passedTime = 0f;
            deleteTimerActive = true;

            while (passedTime < deleteTimer)
            {
                // Letting go of the hold button cancels the delete. XR controllers hold the
                // primary button, the mouse holds grip.
                if ((interactor is SYLERIX_XR_Controller && !interactor.PrimaryButtonPressed) ||
                    (interactor is SYLERIX_Mouse_Controller && !interactor.GripPressed))
                {
                    ResetDeleteTimer();
                    yield break;
                }
                
                passedTime += Time.deltaTime;

                if(deleteHandler != null)
                {
                    // Fill grows from 0 to 1 over the timer. After 1.5 seconds of a 3 second
                    // timer, the fill is 0.5.
                    deleteHandler.progressCircle.fillAmount = passedTime / deleteTimer;
                }

                yield return null;
            }

            // The object is released before OnForwardDelete so the controller doesn't keep holding
            // a deleted object.
            ResetDeleteTimer();
            interactor.Release();
            OnForwardDelete();
            // Restores the Inspector length after a zero-length erase.
            deleteTimer = defaultDeleteTimer;
        }

        private void ResetDeleteTimer()
        {
            if(deleteHandler != null)
            {
                deleteHandler.Canvas.SetActive(false);
                deleteHandler.progressCircle.fillAmount = 0f;
            }

            deleteTimerActive = false;
        }
    }
}
