namespace Melritec.Spaces
{
    using Fusion;
    using UnityEngine.Scripting;

    public partial class SpacesNetworkActiveStateSyncFusion
    {
        /// <summary>
        /// Active state (activeSelf) of each tracked SpacesNetworkActiveState, keyed by its netId; 64 per syncer
        /// (SpacesNetworkActiveStateSyncSpawner.ACTIVE_STATES_PER_SYNCER).
        /// </summary>
        [Networked(OnChanged = nameof(OnActiveStatesChanged)), Capacity(64)]
        public NetworkDictionary<uint, NetworkBool> ActiveStatesDictionary { get; }

        [Preserve]
        public static void OnActiveStatesChanged(Changed<SpacesNetworkActiveStateSyncFusion> changed)
        {
            changed.Behaviour.ReadValuesFromNetwork();
        }

        /// <summary>
        /// Applies the networked states to the tracked objects whose state differs; NetworkToLocal records the value
        /// first, so the resulting OnEnable/OnDisable sends nothing back.
        /// </summary>
        void ReadValuesFromNetwork()
        {
            if (activeStates == null)
                return;

            foreach (var state in activeStates)
            {
                if (state == null || !ActiveStatesDictionary.TryGet(state.netId, out NetworkBool value))
                    continue;
                if (state.gameObject.activeSelf != value)
                    state.NetworkToLocal(value);
            }
        }

        /// <summary>
        /// Adds a state on the state authority: false when the syncer is full, true when it is (or was already) tracked.
        /// </summary>
        bool AddActiveStateInternal(SpacesNetworkActiveState state)
        {
            if (ActiveStatesDictionary.ContainsKey(state.netId))
                return true;
            if (ActiveStatesDictionary.Count >= ActiveStatesDictionary.Capacity)
                return false;

            ActiveStatesDictionary.Add(state.netId, state.gameObject.activeSelf);
            state.onValueChanged = SendUpdateToMaster;
            state.SetCurrentStateAsOriginal();
            var list = new System.Collections.Generic.List<SpacesNetworkActiveState>(activeStates ?? new SpacesNetworkActiveState[0]) { state };
            activeStates = list.ToArray();
            return true;
        }
    }
}
