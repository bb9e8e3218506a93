using System;
using System.Collections;
using UnityEngine;

namespace Melritec.Spaces.PlayerRig
{
    /// <summary>
    /// Base type of the SpacesRigManager.
    /// </summary>
    public abstract class SpacesRigManagerBase : MonoBehaviour
    {
        /// <summary>
        /// Delegate type for the RigChange events.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Info about the rig activation change.</param>
        public delegate void RigChangeEventHandler(object sender, RigChangedEventArgs e);

        /// <summary>
        /// Event being raised when a new rig activation operation is initiated.
        /// </summary>
        public event RigChangeEventHandler rigChangeStarted;

        /// <summary>
        /// Event being raised when a new rig activation operation is completed.
        /// </summary>
        public event RigChangeEventHandler rigChanged;

        [Tooltip("This camera is active during the transition between two rigs, so that there is always one active camera.")]
        [SerializeField]
        private Camera _transitionCamera;

        /// <summary>
        /// Type of the current active rig.
        /// </summary>
        public SpacesPlayerRigType CurrentRigType
        {
            get
            {
                if (CurrentRig == null)
                {
                    return SpacesPlayerRigType.None;
                }
                return CurrentRig.RigType;
            }
        }
        /// <summary>
        /// The currently active rig.
        /// </summary>
        public SpacesPlayerRig CurrentRig { get; protected set; }
        /// <summary>
        /// The activator of the currently active rig.
        /// </summary>
        public IPlayerRigActivator CurrentActivator { get; protected set; }

        /// <summary>
        /// Current state of the Rig Activation routine.
        /// </summary>
        public State CurrentState { get; protected set; }

        /// <summary>
        /// Activates the provided rig and deactivates the previously active one.
        /// </summary>
        /// <param name="rig">Rig to activate.</param>
        /// <returns>A <see cref="RigChangeOperation">RigChangedOperation</see> that stores info about the rig activation process.
        /// The <see cref="RigChangeOperation.completed"/> event is raised when the operation is completed.
        /// </returns>
        public virtual RigChangeOperation ActivateRig(SpacesPlayerRig rig)
        {
            Debug.Log("Activating Rig " + (rig != null ? rig.gameObject.name : "null"));
            // Only one change runs at a time; a second call gets the running operation back, not
            // one for the requested rig.
            if (_currentChangeOperation != null)
            {
                Debug.LogError("Rig change already in progress. Wait until it is complete, before calling ActivateRig again.", this);
                return _currentChangeOperation;
            }
            var changeOp = new RigChangeOperation(CurrentRig, rig);
            // Asking for the rig that is already current completes at once, without raising
            // rigChangeStarted or rigChanged.
            if (rig == CurrentRig)
            {
                changeOp.Complete();
                return changeOp;
            }
            // Set before the coroutine starts, since StartCoroutine runs it up to its first yield
            // within this call.
            _currentChangeOperation = changeOp;
            StartCoroutine(ActivateRigRoutine(_currentChangeOperation));
            return _currentChangeOperation;
        }

        /// <summary>
        /// Gets the activator for the provided rig.
        /// </summary>
        /// <param name="rig">The rig for which to retrieve the activator</param>
        /// <returns>The <see cref="IPlayerRigActivator">IPlayerRigActivator</see> corresponding to the provided rig.</returns>
        public abstract IPlayerRigActivator GetActivator(SpacesPlayerRig rig);

        /// <summary>
        /// Active rig activation operation.
        /// </summary>
        protected RigChangeOperation _currentChangeOperation;

        /// <summary>
        /// Coroutine for activating the next rig with the provided change operation.
        /// </summary>
        /// <param name="changeOp">The rig change operation</param>
        /// <returns>An <see cref="IEnumerator">IEnumerator</see> routine that performs the provided rig change operation.</returns>
        private IEnumerator ActivateRigRoutine(RigChangeOperation changeOp)
        {
            // Invoke event first
            var eventArgs = new RigChangedEventArgs(changeOp.PreviousRig, changeOp.NextRig);
            // rigChangeStarted handlers see the old rig still as CurrentRig, because it is only
            // cleared after deactivation.
            CurrentState = State.DeactivateRig;
            rigChangeStarted?.Invoke(this, eventArgs);

            // Activate the transition camera
            if (_transitionCamera != null)
            {
                // Turned on before the old rig goes off so a camera stays active while neither rig
                // is live.
                _transitionCamera.gameObject.SetActive(true);
            }

            // Deactivate Current Rig
            CurrentActivator = GetActivator(CurrentRig);
            // Without an activator the rig is simply disabled; with one, the manager waits for its
            // deactivation coroutine to finish.
            if (CurrentRig != null)
            {
                if (CurrentActivator != null)
                {
                    yield return CurrentActivator.DeactivateRig(CurrentRig);
                }
                else
                {
                    CurrentRig.gameObject.SetActive(false);
                }
            }
            // CurrentRig stays null while the next rig is activating, so CurrentRigType reads None
            // during that step.
            CurrentRig = null;

            // Activate new Rig
            CurrentActivator = GetActivator(changeOp.NextRig);
            CurrentState = State.ActivateRig;
            if (changeOp.NextRig != null)
            {
                if (CurrentActivator != null)
                {
                    // The previous rig is passed so the activator can take over state from it even
                    // though CurrentRig is already null.
                    yield return CurrentActivator.ActivateRig(changeOp.NextRig, changeOp.PreviousRig);
                }
                else
                {
                    changeOp.NextRig.gameObject.SetActive(true);
                }
            }

            // Update
            CurrentRig = changeOp.NextRig;
            CurrentState = State.Idle;
            if (_transitionCamera != null)
            {
                _transitionCamera.gameObject.SetActive(false);
            }
            // Completed before rigChanged is raised, so completed handlers run first, and a new
            // ActivateRig is accepted from inside them.
            _currentChangeOperation.Complete();
            _currentChangeOperation = null;

            // Raise Events
            rigChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Enum specifying the state of the activation process.
        /// </summary>
        public enum State
        {
            /// <summary>
            /// Not doing anything, ready for a rig change.
            /// </summary>
            Idle,
            /// <summary>
            /// Currently deactivating the active rig.
            /// </summary>
            DeactivateRig,
            /// <summary>
            /// Currently activating the new rig
            /// </summary>
            ActivateRig
        }

        /// <summary>
        /// Class containing info about an active rig activation operation.
        /// </summary>
        public class RigChangeOperation
        {
            /// <summary>
            /// Currently active rig being deactivated during this operation.
            /// </summary>
            public SpacesPlayerRig PreviousRig { get; }
            /// <summary>
            /// New rig being activated during this operation.
            /// </summary>
            public SpacesPlayerRig NextRig { get; }
            /// <summary>
            /// Is this change operation already complete?
            /// </summary>
            public bool IsComplete { get; private set; }

            /// <summary>
            /// Event that is raised when the rig activation operation is completed.
            /// </summary>
            public event Action<RigChangeOperation> completed;

            /// <summary>
            /// Default constructor for RigChangeOperation.
            /// </summary>
            /// <param name="previousRig">Rig being deactivated, can be null.</param>
            /// <param name="nextRig">Rig being activated, can be null.</param>
            public RigChangeOperation(SpacesPlayerRig previousRig, SpacesPlayerRig nextRig)
            {
                PreviousRig = previousRig;
                NextRig = nextRig;
                IsComplete = false;
            }

            /// <summary>
            /// Complete this operation.
            /// </summary>
            public void Complete()
            {
                // Can be called more than once; each call raises completed again.
                IsComplete = true;
                completed?.Invoke(this);
            }
        }


        /// <summary>
        /// Event args for a player Rig change.
        /// </summary>
        public class RigChangedEventArgs
        {
            /// <summary>
            /// The rig that was deactivated.
            /// </summary>
            public SpacesPlayerRig PreviousRig { get; }

            /// <summary>
            /// The rig that was activated.
            /// </summary>
            public SpacesPlayerRig NextRig { get; }

            /// <summary>
            /// Default constructor for RigChangedEventArgs.
            /// </summary>
            /// <param name="previousRig">Rig being deactivated, can be null.</param>
            /// <param name="nextRig">Rig being activated, can be null.</param>
            public RigChangedEventArgs(SpacesPlayerRig previousRig, SpacesPlayerRig nextRig)
            {
                PreviousRig = previousRig;
                NextRig = nextRig;
            }
        }
    }
}
