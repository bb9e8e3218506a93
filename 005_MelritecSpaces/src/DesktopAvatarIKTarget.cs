/*
 * Moves this object toward targetToFollow while the controller touches an interactable or holds a
 * grabbable, and reports state changes through three events. Following starts on the first frame
 * of contact and ends on the first frame without it.
 */
using RootMotion.FinalIK;
using UnityEngine;
using Pritatec;

namespace Melritec.Spaces
{
    public class DesktopAvatarIKTarget : MonoBehaviour
    {
        public Transform targetToFollow;

        public event System.Action targetLost, targetAcquired, targetGrabbed;

        public SYLERIX_Controller controller;

        public float followSpeed = 1f;

        private bool isFollowing;

        private bool grabbed;

        private uint lost = 5;

        private void Update()
        {
            // determine state
            if (controller != null)
            {
                if (controller.touchedInteractable != null || controller.grabbedBaseGrabbable != null)
                {
                    if (targetToFollow != null)
                    {
                        // begin following
                        if (!isFollowing)
                        {
                            targetAcquired?.Invoke();
                        }
                        // indicate that we are holding something with this controller
                        if (controller.grabbedBaseGrabbable != null && !grabbed)
                        {
                            grabbed = true;
                            targetGrabbed?.Invoke();
                        }
                        else if (controller.grabbedBaseGrabbable == null && grabbed)
                        {
                            grabbed = false;
                            targetAcquired?.Invoke();
                        }
                        // follow
                        isFollowing = true;
                        lost = 1;
                        // Each frame covers a fraction of the remaining gap: followSpeed 1 at 60
                        // frames per second closes about 1/60 of it.
                        transform.position = Vector3.Lerp(transform.position, targetToFollow.position, followSpeed * Time.deltaTime);
                        transform.rotation = Quaternion.Slerp(transform.rotation, targetToFollow.rotation, followSpeed * Time.deltaTime);
                    }
                }
                else
                {
                    // lost is reset to 1 on every following frame, so one frame without contact
                    // takes it to 0 and ends following.
                    if (isFollowing)
                    {
                        lost--;
                        if(lost <= 0)
                        {
                            lost = 0;
                            isFollowing = false;
                            grabbed = false;
                            targetLost?.Invoke();
                        }
                    }
                }
            }
        }
    }

}
