/*
 * Mirrors a PlayMaker FSM's variables and active state across a Fusion session. FSMNetId names a
 * SpacesNetworkIdentity: ConnectTo binds to it, routes its authority requests through this
 * NetworkObject, and Setup caches the FSM's variable arrays and hooks the
 * SpacesNetworkPlayMakerFSM delegates. On each network tick the state authority copies every
 * variable flagged NetworkSync into fixed-capacity networked arrays by index, and every other peer
 * copies them back, with OnChanged callbacks applying remote changes as they arrive. The active
 * state travels as an index into FsmStates: a change moves the local FSM into that state and
 * finishes its running action. FSM events go to the state authority by RPC, or, when no peer holds
 * authority, are fired locally after waiting to claim it.
 */
using System.Collections;
using System.Linq;
using Fusion;
using Fusion.XR.Shared;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Melritec.Spaces;
using UnityEngine;

namespace Melritec.Spaces.Common.Playmaker
{
    /// <summary>
    /// StateAuthorityChanged further down is the IStateAuthorityChanged member, and it reacts only
    /// when this peer has authority.
    /// </summary>
    public class PlayMakerFsmSyncFusion : NetworkBehaviour, IStateAuthorityChanged
    {
        /// <summary>
        /// Set from identity.netId in Setup, so it stays 0 until a bind gets that far.
        /// </summary>
        public uint NetworkId { get; private set; }
        /// <summary>
        /// Assigned in ConnectTo from the identity's GameObject; while it is null,
        /// TryJumpToSyncState and TryFinishSyncState return early.
        /// </summary>
        public PlayMakerFSM playMakerFSM;

        /// <summary>
        /// Set once in ConnectTo; once it is non-null, any later ConnectTo returns at the top, so
        /// each syncer binds at most one identity.
        /// </summary>
        private SpacesNetworkIdentity identity;

        /// <summary>
        /// Filled by TryGetComponent in Setup from the FSM's GameObject.
        /// </summary>
        [SerializeField] private SpacesNetworkPlayMakerFSM spacesNetworkPlayMakerFSM;

        //Variable Sync Arrays
        [SerializeField] private FsmBool[] boolVars;
        /// <summary>
        /// Like boolVars, Setup replaces these with the FSM's own variable arrays, and index i of
        /// each maps to slot i of the networked array of the same type, so peers only agree when
        /// their FSMs list variables in the same order.
        /// </summary>
        [SerializeField] private FsmFloat[] floatVars;
        [SerializeField] private FsmInt[] intVars;
        [SerializeField] private FsmVector2[] vector2Vars;
        [SerializeField] private FsmVector3[] vector3Vars;
        [SerializeField] private FsmColor[] colorVars;
        [SerializeField] private FsmRect[] rectVars;
        [SerializeField] private FsmQuaternion[] quaternionVars;
        [SerializeField] private FsmString[] stringVars;

        /// <summary>
        /// Each networked array, strings included, holds 64 slots, so an FSM with more synced
        /// variables of one type than this overflows the arrays when synced.
        /// </summary>
        [Networked(OnChanged = nameof(OnNetBoolArrayChanged)), Capacity(64)]
        NetworkArray<NetworkBool> NetBoolArray { get; }
        /// <summary>
        /// Each OnChanged callback re-copies the whole array of its type into the local FSM
        /// variables, not just the slot that changed.
        /// </summary>
        [Networked(OnChanged = nameof(OnNetFloatArrayChanged)), Capacity(64)]
        NetworkArray<float> NetFloatArray { get; }
        [Networked(OnChanged = nameof(OnNetIntArrayChanged)), Capacity(64)]
        NetworkArray<int> NetIntArray { get; }
        [Networked(OnChanged = nameof(OnNetVector2ArrayChanged)), Capacity(64)]
        NetworkArray<Vector2> NetVector2Array { get; }
        [Networked(OnChanged = nameof(OnNetVector3ArrayChanged)), Capacity(64), SerializeField]
        NetworkArray<Vector3> NetVector3Array { get; }
        [Networked(OnChanged = nameof(OnNetColorArrayChanged)), Capacity(64), SerializeField]
        NetworkArray<Color> NetColorArray { get; }
        [Networked(OnChanged = nameof(OnNetRectArrayChanged)), Capacity(64), SerializeField]
        NetworkArray<Rect> NetRectArray { get; }
        [Networked(OnChanged = nameof(OnNetQuaternionArrayChanged)), Capacity(64), SerializeField]
        NetworkArray<Quaternion> NetQuaternionArray { get; }
        /// <summary>
        /// Strings are held as NetworkString&lt;_128&gt; slots and turned back into plain strings
        /// with ToString when copied to the FSM.
        /// </summary>
        [Networked(OnChanged = nameof(OnNetStringArrayChanged)), Capacity(64)]
        NetworkArray<NetworkString<_128>> NetStringArray { get; }


        /// <summary>
        /// Zero means unbound: Spawned skips ConnectTo then, and leaves the backup coroutine to try
        /// later.
        /// </summary>
        [Networked(OnChanged = nameof(OnFSMNetIdChanged)), SerializeField]
        public uint FSMNetId { get; set; }

        [UnityEngine.Scripting.Preserve]
        protected static void OnFSMNetIdChanged(Changed<PlayMakerFsmSyncFusion> changed)
        {
            // Because ConnectTo returns early once bound, a new id arriving after a successful
            // bind only logs an error and leaves the old binding in place.
            changed.Behaviour.ConnectTo(changed.Behaviour.FSMNetId);
        }

        [Networked(OnChanged = nameof(OnActiveStateIndexChanged)), SerializeField]
        public int ActiveStateIndex { get; set; } = -1;

        [UnityEngine.Scripting.Preserve]
        protected static void OnActiveStateIndexChanged(Changed<PlayMakerFsmSyncFusion> changed)
        {
            changed.Behaviour.TryJumpToSyncState(changed.Behaviour.ActiveStateIndex);
        }

        [UnityEngine.Scripting.Preserve]
        protected static void OnNetBoolArrayChanged(Changed<PlayMakerFsmSyncFusion> changed)
        {
            changed.Behaviour.SyncBoolNetworkToLocal();
        }

        [UnityEngine.Scripting.Preserve]
        protected static void OnNetFloatArrayChanged(Changed<PlayMakerFsmSyncFusion> changed)
        {
            changed.Behaviour.SyncFloatNetworkToLocal();
        }

        [UnityEngine.Scripting.Preserve]
        protected static void OnNetIntArrayChanged(Changed<PlayMakerFsmSyncFusion> changed)
        {
            changed.Behaviour.SyncIntNetworkToLocal();
        }

        [UnityEngine.Scripting.Preserve]
        protected static void OnNetVector2ArrayChanged(Changed<PlayMakerFsmSyncFusion> changed)
        {
            changed.Behaviour.SyncVector2NetworkToLocal();
        }

        protected static void OnNetVector3ArrayChanged(Changed<PlayMakerFsmSyncFusion> changed)
        {
            changed.Behaviour.SyncVector3NetworkToLocal();
        }

        [UnityEngine.Scripting.Preserve]
        protected static void OnNetColorArrayChanged(Changed<PlayMakerFsmSyncFusion> changed)
        {
            changed.Behaviour.SyncColorNetworkToLocal();
        }

        [UnityEngine.Scripting.Preserve]
        protected static void OnNetRectArrayChanged(Changed<PlayMakerFsmSyncFusion> changed)
        {
            changed.Behaviour.SyncRectNetworkToLocal();
        }

        [UnityEngine.Scripting.Preserve]
        protected static void OnNetQuaternionArrayChanged(Changed<PlayMakerFsmSyncFusion> changed)
        {
            changed.Behaviour.SyncQuaternionNetworkToLocal();
        }

        [UnityEngine.Scripting.Preserve]
        protected static void OnNetStringArrayChanged(Changed<PlayMakerFsmSyncFusion> changed)
        {
            changed.Behaviour.SyncStringNetworkToLocal();
        }

        /// <summary>
        /// Binds right away if the id is already known, and always starts the backup coroutine,
        /// which retries half a second later for identities that were not ready yet.
        /// </summary>
        public override void Spawned()
        {
            Debug.Log("PlayMakerFsmSyncFusion.Spawned");
            if (FSMNetId != 0)
            {
                ConnectTo(FSMNetId);
            }

            StartCoroutine(BackupJumpToSyncState());
        }

        public virtual void ConnectTo(uint netId)
        {
            // A repeat call with the same id does nothing, and one with a different id only logs,
            // so the first successful bind wins.
            if (identity != null)
            {
                if (netId != identity.netId)
                {
                    Debug.LogError("Already connected to a different FSM!", this);
                }

                return;
            }

            identity = SpacesNetworkIdentity.GetByID(FSMNetId);
            // If the lookup fails, identity stays null, so a later call (the backup coroutine or
            // an FSMNetId change) can still bind.
            if (identity == null)
            {
                Debug.LogError("SpacesNetworkIdentity not found for netID: " + netId);
                return;
            }

            if (identity.requestAuthorityDelegate != null)
            {
                Debug.LogError("requestAuthorityDelegate is already set - this should noch happen!", this);
            }

            // These delegates let the identity request, release and check state authority through
            // this syncer's NetworkObject; the check tests Object for null first, so it yields
            // false rather than failing when no NetworkObject is attached.
            identity.requestAuthorityDelegate = Object.RequestStateAuthority;
            identity.clearAuthorityDelegate = Object.ReleaseStateAuthority;
            identity.checkAuthorityDelegate = () => Object != null && Object.HasStateAuthority;

            // The FSM must sit on the identity's own GameObject; without it Setup never runs, so
            // no variables are cached and the per-tick loops do nothing.
            playMakerFSM = identity.gameObject.GetComponent<PlayMakerFSM>();

            if (playMakerFSM == null)
            {
                Debug.LogError("No PlayMakerFSM found on " + identity.gameObject.name, identity);
                return;
            }

            // Renames the syncer object after the target and FSM so each syncer can be told apart
            // in the scene hierarchy.
            gameObject.name = "FSM-SYNCER - " + identity.gameObject.name + " - " + playMakerFSM.FsmName;

            Setup();
        }


        /// <summary>
        /// Turns a shared index into a state name through FsmStates, so the index must be below
        /// FsmStates.Length on this peer.
        /// </summary>
        private void TryJumpToSyncState(int index)
        {
            if (index < 0)
            {
                Debug.LogWarning("Active State Index smaller than 0!");
                return;
            }

            if (playMakerFSM == null)
            {
                Debug.LogWarning("Missing PlayMakerFSM");
                return;
            }

            var stateName = playMakerFSM.FsmStates[index].Name;
            Debug.Log("<color=red>OnActiveStateIndexChanged to: " + index + " (" + stateName + ")</color>");

            // SetState is skipped when the FSM is already in the named state, so it is not
            // switched into that state again.
            if (playMakerFSM.ActiveStateName != stateName)
            {
                playMakerFSM.SetState(stateName);
            }

            // A state without a running action has nothing to finish.
            playMakerFSM.Fsm.ActiveState?.ActiveAction?.Finish();
        }

        /// <summary>
        /// Runs when this peer gains authority: if the FSM is waiting in a SyncFsmStateAction, it
        /// publishes the current state index and finishes that action so the FSM moves on. The type
        /// test is exact, so subclasses of SyncFsmStateAction do not match.
        /// </summary>
        private void TryFinishSyncState()
        {
            if (playMakerFSM == null || playMakerFSM.Fsm.ActiveState == null ||
                playMakerFSM.Fsm.ActiveState.ActiveAction == null)
                return;

            if (playMakerFSM.Fsm.ActiveState.ActiveAction.GetType() == typeof(SyncFsmStateAction))
            {
                // Publishing before Finish captures the state the FSM is in now, not the one it
                // moves to once the action ends.
                UpdateActiveStateIndex(Fsm.GetStateIndex(playMakerFSM.Fsm, playMakerFSM.Fsm.ActiveState));
                playMakerFSM.Fsm.ActiveState.ActiveAction.Finish();
            }
        }

        /// <summary>
        /// After half a second of real time, unaffected by time scale, looks up the identity again
        /// by scanning the scene, binds it if the registry missed it, and re-applies the synced
        /// state.
        /// </summary>
        private IEnumerator BackupJumpToSyncState()
        {
            yield return new WaitForSecondsRealtime(0.5f);

            // The loop variable hides the identity field of the same name; ConnectTo still writes
            // the field.
            foreach (var identity in FindObjectsOfType<SpacesNetworkIdentity>())
            {
                if (identity.netId == FSMNetId)
                {
                    // ConnectTo looks the identity up in the registry, so one found only here is
                    // registered first.
                    if (!SpacesNetworkIdentity.Exists(FSMNetId))
                    {
                        identity.SpawnedDuringRuntime(FSMNetId);
                    }

                    ConnectTo(FSMNetId);
                    break;
                }
            }

            // Runs whether or not an identity matched; if none did, the FSM is still null or the
            // index negative, and the call returns at its guards.
            TryJumpToSyncState(ActiveStateIndex);
        }

        /// <summary>
        /// Each tick the authority pushes its local values and every other peer pulls the shared
        /// ones, so local edits to synced variables on a non-authority peer are overwritten on its
        /// next tick.
        /// </summary>
        public override void FixedUpdateNetwork()
        {
            if (Object != null)
            {
                if (Object.HasStateAuthority)
                {
                    OnLocalBoolVarChanged();
                    OnLocalFloatVarChanged();
                    OnLocalIntVarChanged();
                    OnLocalVector2VarChanged();
                    OnLocalVector3VarChanged();
                    OnLocalColorVarChanged();
                    OnLocalRectVarChanged();
                    OnLocalQuaternionVarChanged();
                    OnLocalStringVarChanged();
                }
                else
                {
                    SyncBoolNetworkToLocal();
                    SyncFloatNetworkToLocal();
                    SyncIntNetworkToLocal();
                    SyncVector2NetworkToLocal();
                    SyncVector3NetworkToLocal();
                    SyncColorNetworkToLocal();
                    SyncRectNetworkToLocal();
                    SyncQuaternionNetworkToLocal();
                    SyncStringNetworkToLocal();
                }
            }
        }

        /// <summary>
        /// Needs playMakerFSM and identity already set, which ConnectTo checks before calling it.
        /// </summary>
        public void Setup()
        {
            // Each element is an FsmBool object the FSM also holds, so setting its Value below
            // changes the FSM's variable directly.
            boolVars = playMakerFSM.FsmVariables.BoolVariables;
            floatVars = playMakerFSM.FsmVariables.FloatVariables;
            intVars = playMakerFSM.FsmVariables.IntVariables;
            vector2Vars = playMakerFSM.FsmVariables.Vector2Variables;
            vector3Vars = playMakerFSM.FsmVariables.Vector3Variables;
            colorVars = playMakerFSM.FsmVariables.ColorVariables;
            rectVars = playMakerFSM.FsmVariables.RectVariables;
            quaternionVars = playMakerFSM.FsmVariables.QuaternionVariables;
            stringVars = playMakerFSM.FsmVariables.StringVariables;

            NetworkId = identity.netId;

            // Hooks the FSM-side component so its event and state requests reach
            // SendFSMEventToMaster and UpdateActiveStateIndex.
            if (playMakerFSM.TryGetComponent<SpacesNetworkPlayMakerFSM>(out spacesNetworkPlayMakerFSM))
            {
                spacesNetworkPlayMakerFSM.SendEventDelegate = SendFSMEventToMaster;
                spacesNetworkPlayMakerFSM.SyncStateDelegate = UpdateActiveStateIndex;
            }
            else
            {
                Debug.LogError("No SpacesNetworkPlayMakerFSM found on " + playMakerFSM.name, this);
            }
        }

        //Fusion Method for sending Vars
        public void OnLocalBoolVarChanged()
        {
            if (boolVars != null)
            {
                for (var i = 0; i < boolVars.Length; i++)
                {
                    if (boolVars[i].NetworkSync)
                    {
                        NetBoolArray.Set(i, boolVars[i].Value);
                    }
                }
            }
        }

        /// <summary>
        /// Reverse of the method above: only NetworkSync variables are written, so unsynced ones
        /// keep their local values.
        /// </summary>
        public void SyncBoolNetworkToLocal()
        {
            if (boolVars != null)
            {
                for (var i = 0; i < boolVars.Length; i++)
                {
                    if (boolVars[i].NetworkSync)
                    {
                        boolVars[i].Value = NetBoolArray.Get(i);
                    }
                }
            }
        }

        /// <summary>
        /// The float, int, vector, colour, rect, quaternion and string pairs below follow the same
        /// index-for-index pattern as the bool pair.
        /// </summary>
        public void OnLocalFloatVarChanged()

        {
            if (floatVars != null)
            {
                for (var i = 0; i < floatVars.Length; i++)
                {
                    if (floatVars[i].NetworkSync)
                    {
                        NetFloatArray.Set(i, floatVars[i].Value);
                    }
                }
            }
        }

        public void SyncFloatNetworkToLocal()
        {
            if (floatVars != null)
            {
                for (var i = 0; i < floatVars.Length; i++)
                {
                    if (floatVars[i].NetworkSync)
                    {
                        floatVars[i].Value = NetFloatArray.Get(i);
                    }
                }
            }
        }

        public void OnLocalIntVarChanged()
        {
            if (intVars != null)
            {
                for (var i = 0; i < intVars.Length; i++)
                {
                    if (intVars[i].NetworkSync)
                    {
                        NetIntArray.Set(i, intVars[i].Value);
                    }
                }
            }
        }

        public void SyncIntNetworkToLocal()
        {
            if (intVars != null)
            {
                for (var i = 0; i < intVars.Length; i++)
                {
                    if (intVars[i].NetworkSync)
                    {
                        intVars[i].Value = NetIntArray.Get(i);
                    }
                }
            }
        }

        public void OnLocalVector2VarChanged()
        {
            if (vector2Vars != null)
            {
                for (var i = 0; i < vector2Vars.Length; i++)
                {
                    if (vector2Vars[i].NetworkSync)
                    {
                        NetVector2Array.Set(i, vector2Vars[i].Value);
                    }
                }
            }
        }

        public void SyncVector2NetworkToLocal()
        {
            if (vector2Vars != null)
            {
                for (var i = 0; i < vector2Vars.Length; i++)
                {
                    if (vector2Vars[i].NetworkSync)
                    {
                        vector2Vars[i].Value = NetVector2Array.Get(i);
                    }
                }
            }
        }

        public void OnLocalVector3VarChanged()
        {
            if (vector3Vars != null)
            {
                for (var i = 0; i < vector3Vars.Length; i++)
                {
                    if (vector3Vars[i].NetworkSync)
                    {
                        NetVector3Array.Set(i, vector3Vars[i].Value);
                    }
                }
            }
        }

        public void SyncVector3NetworkToLocal()
        {
            if (vector3Vars != null)
            {
                for (var i = 0; i < vector3Vars.Length; i++)
                {
                    if (vector3Vars[i].NetworkSync)
                    {
                        vector3Vars[i].Value = NetVector3Array.Get(i);
                    }
                }
            }
        }

        public void OnLocalColorVarChanged()
        {
            if (colorVars != null)
            {
                for (var i = 0; i < colorVars.Length; i++)
                {
                    if (colorVars[i].NetworkSync)
                    {
                        NetColorArray.Set(i, colorVars[i].Value);
                    }
                }
            }
        }

        public void SyncColorNetworkToLocal()
        {
            if (colorVars != null)
            {
                for (var i = 0; i < colorVars.Length; i++)
                {
                    if (colorVars[i].NetworkSync)
                    {
                        colorVars[i].Value = NetColorArray.Get(i);
                    }
                }
            }
        }

        public void OnLocalRectVarChanged()
        {
            if (rectVars != null)
            {
                for (var i = 0; i < rectVars.Length; i++)
                {
                    if (rectVars[i].NetworkSync)
                    {
                        NetRectArray.Set(i, rectVars[i].Value);
                    }
                }
            }
        }

        public void SyncRectNetworkToLocal()
        {
            if (rectVars != null)
            {
                for (var i = 0; i < rectVars.Length; i++)
                {
                    if (rectVars[i].NetworkSync)
                    {
                        rectVars[i].Value = NetRectArray.Get(i);
                    }
                }
            }
        }

        public void OnLocalQuaternionVarChanged()
        {
            if (quaternionVars != null)
            {
                for (var i = 0; i < quaternionVars.Length; i++)
                {
                    if (quaternionVars[i].NetworkSync)
                    {
                        NetQuaternionArray.Set(i, quaternionVars[i].Value);
                    }
                }
            }
        }

        public void SyncQuaternionNetworkToLocal()
        {
            if (quaternionVars != null)
            {
                for (var i = 0; i < quaternionVars.Length; i++)
                {
                    if (quaternionVars[i].NetworkSync)
                    {
                        quaternionVars[i].Value = NetQuaternionArray.Get(i);
                    }
                }
            }
        }

        public void OnLocalStringVarChanged()
        {
            if (stringVars != null)
            {
                for (var i = 0; i < stringVars.Length; i++)
                {
                    if (stringVars[i].NetworkSync)
                    {
                        // The plain string is converted to a NetworkString<_128> slot as it is
                        // stored.
                        NetStringArray.Set(i, stringVars[i].Value);
                    }
                }
            }
        }

        public void SyncStringNetworkToLocal()
        {
            if (stringVars != null)
            {
                for (var i = 0; i < stringVars.Length; i++)
                {
                    if (stringVars[i].NetworkSync)
                    {
                        // ToString turns the fixed-capacity network string back into the string
                        // the FSM variable holds.
                        stringVars[i].Value = NetStringArray.Get(i).ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Gaining authority lets a pending SyncFsmStateAction be resolved on this peer, since only
        /// the authority writes ActiveStateIndex.
        /// </summary>
        public void StateAuthorityChanged()
        {
            if (Object.HasStateAuthority)
            {
                Debug.Log("We got Authority!");
                TryFinishSyncState();
            }


            if (playMakerFSM == null)
            {
                Debug.LogWarning("No PlayMaker FSM found on " + gameObject.name);
                return;
            }
        }

        /// <summary>
        /// When no peer holds authority, this waits up to 8 seconds for it through
        /// WaitForStateAuthority, then fires the event on the local FSM. Otherwise it sends the
        /// event to whoever holds authority. Being async void, callers return before the wait ends.
        /// </summary>
        public async void SendFSMEventToMaster(string eventName)
        {
            if (Object.StateAuthority == PlayerRef.None)
            {
                var waitResult = await Object.WaitForStateAuthority(8f);

                playMakerFSM.SendEvent(eventName);
            }
            else
            {
                RPC_SendFSMEventToMaster(eventName);
            }
        }

        /// <summary>
        /// Reliable and open to all sources, so the event reaches the authority's FSM, which runs
        /// it and replicates the result through the synced variables and state index.
        /// </summary>
        [Rpc(RpcSources.All, RpcTargets.StateAuthority, Channel = RpcChannel.Reliable)]
        public void RPC_SendFSMEventToMaster(string eventName)
        {
            playMakerFSM.SendEvent(eventName);
            Debug.Log("RPC_SendFSMEventToMaster recieved, sending event to FSM", gameObject);
        }

        /// <summary>
        /// An index of -1 only applies while no state is shared yet. Example: with ActiveStateIndex
        /// 3, passing -1 leaves 3 and passing 5 sets 5. A peer without authority, while another
        /// peer holds it, changes nothing.
        /// </summary>
        public async void UpdateActiveStateIndex(int index)
        {
            if (Object.StateAuthority == PlayerRef.None)
            {
                var waitResult = await Object.WaitForStateAuthority(8f);
                // The same -1 rule applies after waiting, and the property is written whatever the
                // wait returned.
                if (index != -1 || ActiveStateIndex == -1)
                {
                    ActiveStateIndex = index;
                }
            }
            else
            {
                if (Object.HasStateAuthority)
                {
                    if (index != -1 || ActiveStateIndex == -1)
                    {
                        ActiveStateIndex = index;
                    }
                }
            }
        }
    }
}
