using Pritatec;
using System.Collections;
using UnityEngine;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(Snappable), typeof(SpacesNetworkGrabbable))]
    public class SpacesNetworkSnappable : MonoBehaviour, IResettable
    {
        public SpacesNetworkIdentity identity { get; private set; }
        private SpacesNetworkTransform spacesNetworkTransform;

        private Snappable _snappable;
        public Snappable snappable
        {
            get
            {
                if (_snappable == null)
                {
                    Setup();
                }
                return _snappable;
            }
            private set
            {
                _snappable = value;
            }
        }

        private SnapField originalSnapField;
        public SnapField OriginalSnapField { get => originalSnapField; }

        private float originalEaseInTime;
        private bool originalIsInteractable;
        private bool originalGrabbableEnabled;
        private Collider[] originalColliders;
        private bool[] originalCollidersEnabled;
        private int originalLayer;

        private bool _isResetting = false;
        public bool IsResetting { get => _isResetting; }

        public void Awake()
        {
            Setup();
        }

        private void OnDisable()
        {
            // Coroutines stop when the object is disabled, so a pending re-snap cannot clear the flag itself.
            _isResetting = false;
        }

        /// <summary>
        /// Performs some initial setup on this object.
        /// </summary>
        private void Setup()
        {
            if (_snappable != null) { return; }

            snappable = gameObject.GetComponent<Snappable>();

            if (snappable == null)
            {
                Debug.LogError("SpacesNetworkSnappable requires a Snappable component on the same GameObject.", this);
                return;
            }

            spacesNetworkTransform = GetComponent<SpacesNetworkTransform>();
            identity = GetComponent<SpacesNetworkIdentity>();

            // Set up authority overrider.
            snappable.HasNetworkAuthorityDelegate = HasAuthority;

            // Set up event listeners on Snappable.
            snappable.OnSnappedInteraction += OnSnappedInteraction;
        }
        public IEnumerator Start()
        {
            // Wait a couple of frames for everything to wake up first.
            yield return null;
            yield return null;

            // Recorded two frames in, once the owning field has snapped the object in.
            SetCurrentStateAsOriginal();
        }

        public void SetCurrentStateAsOriginal()
        {
            originalSnapField = snappable.CurrentSnapField;
            originalEaseInTime = snappable.Grabbable.attachEaseInTime;
            originalIsInteractable = snappable.IsInteractable;
            originalGrabbableEnabled = snappable.Grabbable.enabled;
            // Only colliders on this GameObject are recorded; colliders on children are not
            // restored.
            originalColliders = GetComponents<Collider>();
            originalCollidersEnabled = new bool[originalColliders.Length];
            for (int i = 0; i < originalColliders.Length; i++)
            {
                originalCollidersEnabled[i] = originalColliders[i].enabled;
            }
        }

        public void ResetObject()
        {
            // Check if any critical sub-components used in this method are null, and log a proper error immediately.

            if (_isResetting)
            {
                return;
            }

            if (spacesNetworkTransform == null)
            {
                Debug.LogError("SpacesNetworkTransform is not set up. Cannot reset object.", this);
                return;
            }

            if (snappable == null)
            {
                Debug.LogError("Snappable is not set up. Cannot reset object.", this);
                return;
            }

            if (identity == null)
            {
                Debug.LogError("SpacesNetworkIdentity is not set up. Cannot reset object.", this);
                return;
            }

            if (snappable.Grabbable == null)
            {
                Debug.LogError("Grabbable is not set up. Cannot reset object.", this);
                return;
            }

            // Interactable and collider settings are restored on every client, with or without
            // authority.
            snappable.IsInteractable = originalIsInteractable;
            snappable.Grabbable.enabled = originalGrabbableEnabled;
            if (originalColliders != null)
            {
                for (int i = 0; i < originalColliders.Length; i++)
                {
                    if (originalColliders[i] != null)
                    {
                        originalColliders[i].enabled = originalCollidersEnabled[i];
                    }
                }
            }

            // Never re-place the snappable while remote - the owner does that and the transform is synced.
            if (!identity.HasAuthority)
            {
                Debug.LogWarning("Skipping snappable re-placement: no authority.", this);
                return;
            }

            bool differentSnapfield = snappable.CurrentSnapField != originalSnapField;
            bool inMidAir = originalSnapField != null && snappable.CurrentSnapField == null;
            // Nothing is moved when the object is already in its original field and not easing in.
            if (!(differentSnapfield || inMidAir || snappable.Grabbable.IsEasingIn))
            {
                return;
            }

            // The flag is raised only once a move is needed, so the coordinator waits just for
            // real moves.
            _isResetting = true;

            // Release from the field it is currently snapped into.
            if (snappable.CurrentSnapField != null)
            {
                // Frees the object first so the original field can accept it.
                snappable.CurrentSnapField.ExtReleaseObject();
            }

            // Start by setting the Network Transform (which will place the object back, and also stop in-progress
            // smoothing / easing calculations that would cause the object to drift away.
            spacesNetworkTransform.ResetObject();

            if (gameObject.activeInHierarchy)
            {
                // Active objects re-snap across frames; inactive ones cannot run coroutines and
                // snap at once.
                StartCoroutine(DelayedResetSnap());
            }
            else
            {
                try
                {
                    // Failures here are logged so _isResetting is always cleared for an inactive
                    // object.
                    ResetSnapImmediate();
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"Failed to reset inactive snappable {gameObject.name}: {ex}", this);
                }

                _isResetting = false;
            }
        }

        private IEnumerator DelayedResetSnap()
        {
            // Wait a couple of frames for everything to settle.
            yield return null;
            yield return null;
            yield return null;

            if (originalSnapField != null)
            {
                // Wait until the snapfield isn't waiting for clearance anymore.
                float waitStart = Time.time;
                // Waits at most 2 seconds; after that the snap is tried anyway.
                yield return new WaitUntil(() => !originalSnapField.isWaitingForClearance || (Time.time - waitStart) > 2f);

                // Release the current snapped object, if it's not the original object.
                if (originalSnapField.snappedObject != null && originalSnapField.snappedObject != snappable)
                {
                    originalSnapField.ExtReleaseObject();
                }

                // Make the grab towards the snap field instantaneous.
                snappable.Grabbable.GrabSettingsInstantaneous(originalSnapField.transform, false);

                yield return null;

                // Snap this object back into the original snapfield
                originalSnapField.ExtSnapObject(snappable);
            }

            // Change all the settings back to normal.
            snappable.Grabbable.attachEaseInTime = originalEaseInTime;

            // Make sure we are actually snapped.
            yield return null;
            // One frame later the snap is tried again in case the first one did not take.
            if (originalSnapField != null && originalSnapField.snappedObject != snappable)
            {
                originalSnapField.ExtSnapObject(snappable);
            }

            _isResetting = false;
        }

        private void ResetSnapImmediate()
        {
            spacesNetworkTransform.ResetObject();

            if (originalSnapField != null)
            {
                if (originalSnapField.snappedObject != null && originalSnapField.snappedObject != snappable)
                {
                    originalSnapField.ExtReleaseObject();
                }

                snappable.Grabbable.GrabSettingsInstantaneous(originalSnapField.transform, false);
                originalSnapField.ExtSnapObject(snappable);
            }

            snappable.Grabbable.attachEaseInTime = originalEaseInTime;
        }

        private void OnSnappedInteraction(SnapField snapField, Snappable snappable)
        {
            // Keeps authority once snapped so the owner stays in charge of the placement.
            identity.KeepAuthority = true;
        }

        public bool HasAuthority()
        {
            return identity.HasAuthority;
        }
    }
}
