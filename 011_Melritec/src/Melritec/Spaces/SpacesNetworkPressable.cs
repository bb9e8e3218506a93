/*
 * Bridges a Pressable button to the network. Local press and release events run LocalToNetwork,
 * which waits up to 8 seconds for authority and then invokes the send delegate. Incoming values go
 * through NetworkToLocal, which places the button at its end or start position, sets the pressed
 * flag and releases authority. ResetObject restores the lock and interactable state captured in
 * Setup or by SetCurrentStateAsOriginal.
 */
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(Pressable))]
    public class SpacesNetworkPressable : SpacesNetworkComponent, IResettable
    {
        private Pressable _pressable;
        public Pressable pressable
        {
            get
            {
                if (_pressable == null)
                {
                    // Lazy setup lets other code use the property before Awake has run.
                    Setup();
                }
                return _pressable;
            }
            private set
            {
                _pressable = value;
            }
        }

        private bool originalLocked;
        private bool originalIsInteractable = true;

        private bool _isResetting = false;
        public bool IsResetting { get => _isResetting; }

        public void Awake()
        {
            Setup();
        }

        private void Setup()
        {
            // Guard keeps the listeners from being added twice when both the getter and Awake call
            // Setup.
            if (_pressable != null) { return; }

            pressable = GetComponent<Pressable>();

            pressable.OnButtonPressed.AddListener(LocalToNetwork);
            pressable.OnButtonReleased.AddListener(LocalToNetwork);

            originalLocked = pressable.ButtonIsLockedOnPressedState;
            originalIsInteractable = pressable.IsInteractable;
        }

        /// <summary>
        /// Called from button events that do not await it, so the send happens later, once
        /// authority arrives or the wait gives up.
        /// </summary>
        public virtual async void LocalToNetwork()
        {
            if (!identity.HasAuthority)
            {
                await identity.WaitForAuthority(8f);
            }
            if (!identity.HasAuthority)
            {
                Debug.LogWarning("Failed to get Authority", this);
                return;
            }

            sendUpdateDelegate?.Invoke();
        }

        public virtual void NetworkToLocal(bool newValue)
        {
            // When the state already matches, only the authority release below runs.
            if (pressable.IsButtonPressed != newValue)
            {
                if (newValue)
                {
                    pressable.transform.localPosition = pressable.LocalEndPos;
                }
                else
                {
                    pressable.transform.localPosition = pressable.LocalStartPos;
                }
                pressable.IsButtonPressed = newValue;
            }
            // Authority is released whether or not the local state changed.
            identity.ReleaseAuthority(0f);
        }

        public void SetCurrentStateAsOriginal()
        {
            originalLocked = pressable.ButtonIsLockedOnPressedState;
            originalIsInteractable = pressable.IsInteractable;
        }

        public void ResetObject()
        {
            // The flag is set and cleared within this call, so it reads true only to code that
            // runs during the pressable calls below.
            _isResetting = true;

            if (!originalLocked)
            {
                pressable.ReleaseFromLockedState();
            }
            else
            {
                pressable.LockInPressedState();
            }

            pressable.IsInteractable = originalIsInteractable;
            _isResetting = false;
        }
    }
}
