using System;
using UnityEngine;

namespace Melritec.Spaces.Common.Playmaker
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpacesNetworkIdentity))]
    [RequireComponent(typeof(PlayMakerFSM))]
    public class SpacesNetworkPlayMakerFSM : MonoBehaviour, IResettable
    {
        /// <summary>
        /// Invoked with the event name when this machine lacks authority, so the event can be
        /// carried to the machine that has it.
        /// </summary>
        public Action<string> SendEventDelegate;
        /// <summary>
        /// When assigned, SyncState hands the state index to this delegate instead of advancing the
        /// local machine.
        /// </summary>
        public Action<int> SyncStateDelegate;
        /// <summary>
        /// True only while ResetObject is stopping and restarting the machine, so other code can
        /// tell a reset-driven state change from a normal one.
        /// </summary>
        public bool IsResetting => _isResetting;
        private SpacesNetworkIdentity identity;

        [SerializeField] private PlayMakerFSM fsm;

        private bool _isResetting = false;

        private void Awake()
        {
            // An FSM assigned in the inspector is kept; the sibling component is looked up only
            // when none was set.
            if (fsm == null)
            {
                fsm = GetComponent<PlayMakerFSM>();
            }

            identity = GetComponent<SpacesNetworkIdentity>();
        }

        /// <summary>
        /// Sends the event to the PlayMaker FSM on the local instance if called on the machine with networkcontrol, or to the master if called on any other machine.
        /// </summary>
        /// <param name="eventName"></param>
        public void SendEventToMaster(string eventName)
        {
            // With authority the event fires on the local machine. Without it, nothing runs
            // locally and the event goes only through SendEventDelegate.
            if (identity.HasAuthority)
            {
                Debug.Log($"SendEventToMaster (local): {eventName}", this);

                // The FSM is fetched again here in case Awake has not run yet or the reference was
                // cleared.
                if (fsm == null)
                {
                    fsm = GetComponent<PlayMakerFSM>();
                }

                fsm.SendEvent(eventName);
            }
            else
            {
                Debug.Log($"SendEventToMaster (to remote): {eventName}", this);
                // SendEventDelegate is called directly, so it must be assigned before any call on
                // a machine without authority.
                SendEventDelegate(eventName);
            }
        }

        /// <summary>
        /// Sends the event to the PlayMaker FSM if called on the master, otherwise it will simply ignore it.
        /// </summary>
        /// <param name="eventName"></param>
        public void SendEventFromMasterOnly(string eventName)
        {
            // Machines without authority drop the event silently, so only the authority ever
            // drives the scenario from this call.
            if (!identity.HasAuthority)
            {
                return;
            }

            Debug.Log($"SendEventOnMaster: {eventName}", this);

            if (fsm == null)
            {
                fsm = GetComponent<PlayMakerFSM>();
            }

            fsm.SendEvent(eventName);
        }

        /// <summary>
        /// Call current state on remote computer.
        /// </summary>
        /// <param name="index"></param>
        public void SyncState(int index)
        {
            // A subscriber takes over syncing. The local fallback below runs only when nobody has
            // subscribed.
            if (SyncStateDelegate is object)
            {
                SyncStateDelegate(index);
                return;
            }

            if (fsm == null)
            {
                fsm = GetComponent<PlayMakerFSM>();
            }

            // Finishing the running action lets the machine move on from its current state. The
            // index is not used in this branch.
            fsm.Fsm.ActiveState.ActiveAction.Finish();
        }

        public void SetCurrentStateAsOriginal()
        {

        }

        public void ResetObject()
        {
            // The flag stays set for the whole Stop/Start sequence, so any callbacks fired during
            // the restart see IsResetting as true.
            _isResetting = true;

            // The FSM is fetched here only when none is set, so a reset acts on the same
            // PlayMakerFSM as the other calls, including one assigned in the inspector.
            if (fsm == null)
            {
                fsm = GetComponent<PlayMakerFSM>();
            }
            // Stopping before starting returns the machine to its start state instead of leaving
            // it in its current one.
            fsm.Fsm.Stop();
            fsm.Fsm.Start();

            _isResetting = false;
        }
    }
}
