/*
 * Tracks a networked "mute all" state for voice chat across the spawned player objects. Each
 * spawned instance joins a static set, and the one with state authority becomes
 * LocalPlayerInstance. When any player's networked muteOthers flag changes, and on local spawn or
 * a host's despawn, UpdateMuteAll rescans the set and raises muteAllChanged if MuteAllActive
 * flips. ForceMuteOthers writes the local flag; turning it off also sends an RPC so other hosts
 * clear theirs.
 */
using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace Melritec.Spaces.Voice
{
    public class SpacesVoiceSyncFusion : NetworkBehaviour
    {
        public static SpacesVoiceSyncFusion LocalPlayerInstance { get; private set; }

        [SerializeField] private bool _enableDebugMessages;

        #region On Mute

        /// <summary>
        /// Used to store other player references to mute them.
        /// </summary>
        private static HashSet<SpacesVoiceSyncFusion> _instances = new HashSet<SpacesVoiceSyncFusion>();

        private void Awake()
        {
            // This component supplies IsEventHost; if it is missing, IsEventHost is false and this
            // instance never counts toward MuteAllActive.
            _avatarSync = GetComponent<SpacesAvatarSyncFusion>();
        }

        public override void Spawned()
        {
            DebugMSG(gameObject.name + "spawned", this);
            if (!_instances.Contains(this))
                _instances.Add(this);

            // Is this the local player?
            if (HasStateAuthority)
            {
                LocalPlayerInstance = this;
                // Recomputes on local spawn so MuteAllActive reflects flags already set on
                // instances spawned earlier.
                UpdateMuteAll();
            }
        }
        #endregion

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            DebugMSG(gameObject.name + "despawned", this);
            if (_instances.Contains(this))
                _instances.Remove(this);

            if (LocalPlayerInstance == this)
                LocalPlayerInstance = null;

            // A departing host may have been the one keeping mute-all active, so the state is
            // recomputed after it leaves the set.
            if (IsEventHost)
                UpdateMuteAll();

            // If a departing host had mute-all on and the local player is also an event host with
            // authority, the local player takes over the flag.
            if (muteOthers && IsEventHost && LocalPlayerInstance != null && LocalPlayerInstance != this && LocalPlayerInstance.HasStateAuthority && LocalPlayerInstance.IsEventHost)
            {
                LocalPlayerInstance.muteOthers = true;
            }
        }

        private void OnDestroy()
        {
            if (_instances.Contains(this))
                _instances.Remove(this);

            if (LocalPlayerInstance == this)
                LocalPlayerInstance = null;
        }


        /// <summary>
        /// Called when the networked mute-others flag of a player changes; recomputes the mute all state.
        /// </summary>
        /// <param name="changed"></param>
        [UnityEngine.Scripting.Preserve]
        private static void MuteOthersChanged(Changed<SpacesVoiceSyncFusion> changed)
        {
            DebugMSG(changed.Behaviour.name + " MuteOthersChanged -> " + changed.Behaviour.muteOthers, changed.Behaviour);
            // Any one host's flag can flip the global result, so every change triggers a full
            // rescan.
            UpdateMuteAll();
        }

        public static event Action muteAllChanged;

        public static bool MuteAllActive { get; private set; }

        public static void ForceMuteOthers(bool on)
        {
            if (LocalPlayerInstance == null)
            {
                Debug.LogError("Local player instance not set. Cannot mute others while not connected to voice chat.");
                return;
            }
            LocalPlayerInstance.ForceMuteOthersInternal(on);
        }

        private void ForceMuteOthersInternal(bool on)
        {
            DebugMSG(gameObject.name + ": ForceMuteOthers -> " + on, this);
            if (muteOthers != on)
                muteOthers = on;

            // Only turning off needs the RPC; turning on reaches every peer through the networked
            // flag and MuteOthersChanged.
            if (!on)
                RPC_DeactivateMuteAll();
        }



        [Networked(OnChanged = nameof(MuteOthersChanged))]
        private NetworkBool muteOthers { get; set; }

        public bool IsEventHost => _avatarSync != null && _avatarSync.IsEventHost();
        private SpacesAvatarSyncFusion _avatarSync;



        /// <summary>
        /// RPC to deactivate mute all on the other players, so that another event host turns off its own mute all as well.
        /// </summary>
        [Rpc(RpcSources.StateAuthority, RpcTargets.Proxies)]
        public void RPC_DeactivateMuteAll()
        {
            DebugMSG(gameObject.name + ": RPC DeactivateMuteAll invoked", this);

            // Don't mute the unmute host itself
            if (LocalPlayerInstance == null) return;
            // Only a local event host that still has mute-all on clears its own flag, which then
            // propagates through MuteOthersChanged.
            if (LocalPlayerInstance == this) return;
            if (!LocalPlayerInstance.IsEventHost) return;
            if (!LocalPlayerInstance.muteOthers) return;

            // Disable multi-muter, if others do the same unmuting.
            LocalPlayerInstance.muteOthers = false;
        }

        private static void UpdateMuteAll()
        {
            DebugMSG("Update mute all...");
            // Example: host A with the flag on gives true and stops the loop; if only a non-host
            // had it on, the result stays false.
            bool foundActive = false;
            foreach (SpacesVoiceSyncFusion other in _instances)
            {
                if (other == null) continue;
                // Only count mute active if the event host has it active
                if (!other.IsEventHost) continue;

                if (other.muteOthers)
                {
                    foundActive = true;
                    break;
                }
            }
            // The event fires only on a transition, so listeners are not notified when the result
            // is unchanged.
            bool changed = MuteAllActive != foundActive;
            MuteAllActive = foundActive;
            DebugMSG($"<color=#ffb759><b>VoiceSync: </b></color>MuteAllActive = {MuteAllActive}");
            if (changed)
                muteAllChanged?.Invoke();
        }

        private static void DebugMSG(string message, SpacesVoiceSyncFusion target = null)
        {
            // Messages without a target always log; with a target, that instance's
            // _enableDebugMessages decides.
            if (target != null)
                if (!target._enableDebugMessages) return;
            Debug.Log($"<color=#ffb759><b>VoiceSync: </b></color>{message}", target);
        }
    }
}
