/*
 * Synchronises up to four plain values (a float, an int, a NetworkBool and a string) between the
 * variable components on a SpacesNetworkIdentity and this object's networked state. The base class
 * collects those components in ConnectTo, points each one's send delegate at LocalToNetwork, and
 * then calls LocalToNetwork on the state authority or NetworkToLocal elsewhere. Outbound, the
 * authority copies each component's newSyncValue into the matching networked property. Inbound, a
 * per-property change callback, or the full NetworkToLocal, hands the networked value to the first
 * component of that type. A type with no attached component is skipped in both directions.
 */
using UnityEngine;
using UnityEngine.Scripting;
using Fusion;
using Fusion.XR.Shared;

namespace Melritec.Spaces
{
    [NetworkBehaviourWeaved(133)]
    public partial class SpacesNetworkVariableSyncFusion : SpacesNetworkSyncFusion<ISpacesNetworkVariable>
    {
        #region varibales
        // with  [Networked] you need to remove getter and setter and initialize the variable in Spawned 
        // the property can be set only on state authority and read from all clients
        [DefaultForProperty(nameof(networkFloatSync), 1, 1)]
        [SerializeField]
        private float _networkFloatSync = default;
        [DefaultForProperty(nameof(networkIntSync), 2, 1)]
        [SerializeField]
        private int _networkIntSync = default;
        [DefaultForProperty(nameof(networkBoolSync), 3, 1)]
        [SerializeField]
        private NetworkBool _networkBoolSync = default;
        /// <summary>
        /// The id inherited from the base class sits at word 0. The float, int and bool take words
        /// 1, 2 and 3, and the string takes 129 words starting at word 4. The block therefore ends
        /// at word 132, which gives the 133 in the class attribute.
        /// </summary>
        [DefaultForProperty(nameof(networkStringSync), 4, 129)]
        [SerializeField]
        private NetworkString<_128> _networkStringSync = default;

        internal static Changed<SpacesNetworkVariableSyncFusion> ChangedHandle;
        internal static ChangedDelegate<SpacesNetworkVariableSyncFusion> ChangedDelegate;
        internal static NetworkBehaviourCallbacks<SpacesNetworkVariableSyncFusion> BehaviourCallbacks;
        #endregion


        /// <summary>
        /// When reached through the base Setup, this name replaces the one Setup has just set. It
        /// is applied before base.ConnectTo so that it is in place before the first sync runs.
        /// </summary>
        public override void ConnectTo(SpacesNetworkIdentity spacesNetworkIdentity)
        {
            gameObject.name = "VARIABLE-SYNCER - " + spacesNetworkIdentity.name;
            base.ConnectTo(spacesNetworkIdentity);
        }

        #region SyncMethodsPropChanged
        /// <summary>
        /// Each change callback refreshes only the component that owns the changed value and leaves
        /// the other three alone. Preserve keeps Unity's code stripping from removing these
        /// callbacks, since nothing here calls them directly.
        /// </summary>
        [Preserve]
        public static void OnNetworkFloatChanged(Changed<SpacesNetworkVariableSyncFusion> changed)
        {
            changed.Behaviour.FloatNetworkToLocal();
        }

        [Preserve]
        public static void OnNetworkIntChanged(Changed<SpacesNetworkVariableSyncFusion> changed)
        {
            changed.Behaviour.IntNetworkToLocal();
        }

        [Preserve]
        public static void OnNetworkBoolChanged(Changed<SpacesNetworkVariableSyncFusion> changed)
        {
            changed.Behaviour.BoolNetworkToLocal();
        }

        [Preserve]
        public static void OnNetworkStringChanged(Changed<SpacesNetworkVariableSyncFusion> changed)
        {
            changed.Behaviour.StringNetworkToLocal();
        }
        #endregion

        #region SyncMethodsNetworkToLocal
        /// <summary>
        /// This is the full inbound pass used when connecting without state authority. The order of
        /// the four steps does not matter, because each one touches a different component type.
        /// </summary>
        public override void NetworkToLocal()
        {
            FloatNetworkToLocal();
            IntNetworkToLocal();
            BoolNetworkToLocal();
            StringNetworkToLocal();
        }

        // [Networked] - Apparently, we can't call the private variable directly anymore.
        public void FloatNetworkToLocal()
        {
            // The lookup returns null both before ConnectTo has filled SyncComponents and when no
            // SpacesNetworkFloat is attached. In either case this method does nothing.
            var floatLogic = FirstOfTypeOrDefault<SpacesNetworkFloat>();
            if (floatLogic != null)
            {
                floatLogic.NetworkToLocal(networkFloatSync);
            }
        }

        void IntNetworkToLocal()
        {
            var intLogic = FirstOfTypeOrDefault<SpacesNetworkInt>();
            if (intLogic != null)
            {
                intLogic.NetworkToLocal(networkIntSync);
            }
        }

        void BoolNetworkToLocal()
        {
            var boolLogic = FirstOfTypeOrDefault<SpacesNetworkBool>();
            if (boolLogic != null)
            {
                boolLogic.NetworkToLocal(networkBoolSync);
            }
        }

        void StringNetworkToLocal()
        {
            var stringLogic = FirstOfTypeOrDefault<SpacesNetworkString>();
            if (stringLogic != null)
            {
                // The component receives a plain string read out of the fixed-capacity
                // NetworkString through Value.
                stringLogic.NetworkToLocal(networkStringSync.Value);
            }
        }
        #endregion

        #region SyncMethodsLocalToNetwork
        // values are set to networked variables - NetworkToLocal method is called via property changed method
        public override async void LocalToNetwork()
        {
            // already has the state authority (happens e.g. on host master)
            await Object.WaitForStateAuthority(8);
            // Because this method is async void, callers such as the send delegates and base
            // ConnectTo do not wait for it. If authority is still missing after the wait, an error
            // is logged and nothing is written.
            if (!Object.HasStateAuthority)
            {
                Debug.LogError("Failed to get state authority", this);
                return;
            }

            FloatLocalToNetwork();
            IntLocalToNetwork();
            BoolLocalToNetwork();
            StringLocalToNetwork();
        }

        // [Networked] - Apparently, we can't call the private variable directly anymore.
        public void FloatLocalToNetwork()
        {
            // Each writer checks authority again because it can also be called on its own, as
            // FloatLocalToNetwork is public. Without authority, the networked value is left
            // unchanged.
            if (Object.HasStateAuthority)
            {
                var floatLogic = FirstOfTypeOrDefault<SpacesNetworkFloat>();
                if (floatLogic != null)
                {
                    networkFloatSync = floatLogic.newSyncValue;
                }
            }
        }

        void IntLocalToNetwork()
        {
            if (Object.HasStateAuthority)
            {
                var intLogic = FirstOfTypeOrDefault<SpacesNetworkInt>();
                if (intLogic != null)
                {
                    networkIntSync = intLogic.newSyncValue;
                }
            }
        }

        void BoolLocalToNetwork()
        {
            if (Object.HasStateAuthority)
            {
                var boolLogic = FirstOfTypeOrDefault<SpacesNetworkBool>();
                if (boolLogic != null)
                {
                    networkBoolSync = boolLogic.newSyncValue;
                }
            }
        }

        void StringLocalToNetwork()
        {
            if (Object.HasStateAuthority)
            {
                var stringLogic = FirstOfTypeOrDefault<SpacesNetworkString>();
                if (stringLogic != null)
                {
                    networkStringSync = stringLogic.newSyncValue;
                }
            }
        }

        #endregion

        #region Property Shortcuts
        public override void CopyBackingFieldsToState(bool called)
        {
            // The base call runs first so the network id is copied together with the four
            // inspector values. CopyStateToBackingFields mirrors the same fields in the opposite
            // direction.
            base.CopyBackingFieldsToState(called);
            networkFloatSync = _networkFloatSync;
            networkIntSync = _networkIntSync;
            networkBoolSync = _networkBoolSync;
            networkStringSync = _networkStringSync;
        }

        public override void CopyStateToBackingFields()
        {
            base.CopyStateToBackingFields();
            _networkFloatSync = networkFloatSync;
            _networkIntSync = networkIntSync;
            _networkBoolSync = networkBoolSync;
            _networkStringSync = networkStringSync;
        }
        #endregion
    }
}
