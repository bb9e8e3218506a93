/*
 * Syncs a Rotatable's total turn angle. lastSetTotalTurnAngle records the angle this component
 * last applied or sent, and ChangedLocally compares the current angle against it. An owner sends
 * its changes and drops authority when idle, unless KeepAuthority is set, which happens while the
 * rotatable is grabbed. Others ease toward targetTotalTurnAngle. A change that did not come from
 * syncing makes them request authority. Losing authority while grabbing forces a release from the
 * controller.
 */
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(Rotatable))]
    public class SpacesNetworkRotatable : SpacesNetworkComponent, IResettable
    {
        private Rotatable _rotatable;
        public Rotatable rotatable
        {
            get
            {
                if (_rotatable == null)
                    Setup();
                return _rotatable;
            }
            private set
            {
                _rotatable = value;
            }
        }
        /// <summary>
        /// Captured in Awake or by SetCurrentStateAsOriginal and restored by ResetObject.
        /// </summary>
        private float originalTotalTurnAngle;

        /// <summary>
        /// The lerp factor is deltaTime * lerpSpeed; at 60 fps that is 0.5, halving the gap each
        /// frame, and Mathf.Lerp clamps it to 1 below 30 fps.
        /// </summary>
        [Tooltip("Lerp to target value within 1/LerpSpeed seconds. (Only used where it makes sense.)")]
        public float lerpSpeed = 30f;
        [Tooltip("If the remaining rotation is smaller than this lerping stops and the value is set to the target value.")]
        public float lerpThreshold = 0.001f;

        /// <summary>
        /// Set by incoming network updates and by the owner when it sends.
        /// </summary>
        public float targetTotalTurnAngle;
        public float lastSetTotalTurnAngle;

        [Tooltip("Request authority when changed locally, i.e. for auto-syncing physics interactions.")]
        public bool AutoRequestAuthorityWhenChangedLocally;

        private bool originalIsInteractable = true;
        private bool _isResetting = false;
        public bool IsResetting { get => _isResetting; }

        public void Awake()
        {
            Setup();
            SetCurrentStateAsOriginal();
        }

        private void Setup()
        {
            rotatable = GetComponent<Rotatable>();
            rotatable.OnGrabbed += OnBeforeGrab;
            rotatable.OnReleased += OnReleased;
        }

        public void LateUpdate()
        {
            // Drops authority left over from a request unless a grab holds it.
            if (!identity.KeepAuthority && identity.HasAuthority)
            {
                identity.ReleaseAuthority(0f);
            }

            if (AutoRequestAuthorityWhenChangedLocally)
            {
                if (!identity.HasAuthority && ChangedLocally())
                {
                    identity.RequestAuthority();
                }
            }

            SyncValue();
        }

        public void ResetObject()
        {
            _isResetting = true;
            // lastSetTotalTurnAngle is left as it was, so the next SyncValue sees a local change
            // and sends it or requests authority.
            rotatable.SetTotalturnangle(originalTotalTurnAngle);

            rotatable.IsInteractable = originalIsInteractable;
            _isResetting = false;
        }

        public void SetCurrentStateAsOriginal()
        {
            originalTotalTurnAngle = rotatable.TotalTurnedAngle;
            originalIsInteractable = rotatable.IsInteractable;
        }

        public void SyncValue()
        {
            if (identity.HasAuthority)
            {
                if (ChangedLocally())
                {
                    // Setting both values makes ChangedLocally false until the angle moves again.
                    targetTotalTurnAngle = lastSetTotalTurnAngle = rotatable.TotalTurnedAngle;
                    sendUpdateDelegate?.Invoke();
                }
                else if (!identity.KeepAuthority)
                {
                    identity.ReleaseAuthority(0f);
                }
            }
            else
            {
                // The angle moved by some means other than syncing, so it is kept and authority is
                // requested instead of overwriting it.
                if (ChangedLocally())
                {
                    identity.RequestAuthority();
                }
                else
                {
                    // Compares the last applied value with the target. Example: target 90 and last
                    // 0 at 60 fps apply 45, then 67.5, and so on until within lerpThreshold.
                    if (Mathf.Abs(lastSetTotalTurnAngle - targetTotalTurnAngle) > lerpThreshold)
                    {
                        rotatable.SetTotalturnangle(Mathf.Lerp(rotatable.TotalTurnedAngle, targetTotalTurnAngle, Time.deltaTime * lerpSpeed));
                        lastSetTotalTurnAngle = rotatable.TotalTurnedAngle;
                    }
                    else if (rotatable.TotalTurnedAngle != targetTotalTurnAngle)
                    {
                        // Final step places the angle exactly on the target.
                        rotatable.SetTotalturnangle(targetTotalTurnAngle);
                        lastSetTotalTurnAngle = rotatable.TotalTurnedAngle;
                    }
                }
            }
        }

        public bool ChangedLocally()
        {
            return rotatable.TotalTurnedAngle != lastSetTotalTurnAngle;
        }

        private void OnBeforeGrab(SYLERIX_Controller c, Interactable i)
        {
            if (!identity.HasAuthority)
            {
                Debug.Log("Trying to get Authority for this NetworkGrabbale", i);
                identity.RequestAuthority();
            }
            // Keeps LateUpdate and SyncValue from releasing authority while held.
            identity.KeepAuthority = true;
        }

        private void OnReleased(SYLERIX_Controller c, Interactable i)
        {
            Debug.Log("SpacesNetworkGrabbable.OnReleased", gameObject);
            identity.KeepAuthority = false;
            identity.ReleaseAuthority(0f);
        }

        public void OnAuthorityChanged()
        {
            if (rotatable == null)
            {
                Setup();
            }

            // A non-owner may not keep holding it, so the grab is ended locally.
            if (!identity.HasAuthority && rotatable.IsGrabbed)
            {
                Debug.Log("NetworkGrabbable: Lost Ownership - Release from controller!");
                rotatable.ReleaseFromInteractor();
            }
        }
    }
}
