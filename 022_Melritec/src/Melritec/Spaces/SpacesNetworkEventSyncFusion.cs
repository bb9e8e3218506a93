/*
 * Relays one-shot SpacesNetworkEvent triggers through RPCs instead of synced state. The state
 * authority runs the event and broadcasts it to proxies, and a peer without authority asks the
 * authority to do so. When nobody holds authority, LocalToNetwork first waits up to 8 seconds to
 * obtain it.
 */
using Fusion;
using Fusion.XR.Shared;
using UnityEngine;

namespace Melritec.Spaces
{
    public class SpacesNetworkEventSyncFusion : SpacesNetworkSyncFusion<ISpacesNetworkEvent>
    {
        /// <summary>
        /// True only during base.ConnectTo, so a LocalToNetwork call made while connecting does not
        /// fire the event.
        /// </summary>
        bool isConnecting = false;

        public override void ConnectTo(SpacesNetworkIdentity spacesNetworkIdentity)
        {
            name = "EVENT-SYNCER - "+spacesNetworkIdentity.name;            
            isConnecting = true;
            base.ConnectTo(spacesNetworkIdentity);
            isConnecting = false;
        }

        public override async void LocalToNetwork()
        {
            if(isConnecting)
            {
                return;
            }

            if(Object.StateAuthority == PlayerRef.None)
            {
                await Object.WaitForStateAuthority(8f);

                if(HasStateAuthority == true)
                {
                    //run locally
                    EventNetworkToLocal();

                    //run globally
                    RPC_BroadcastEvent();
                } else
                {
                    Debug.LogWarning("Failed to get authority for SpacesNetworkEventSyncFusion.");
                }
                
            } else
            {
                // The authority runs the event itself because RpcTargets.Proxies excludes it. A
                // requester sees the event only when the authority's broadcast reaches it.
                if(HasStateAuthority == true)
                {
                    // run locally
                    EventNetworkToLocal();

                    //run globally
                    RPC_BroadcastEvent();

                } else
                {
                    // ask the state authority to trigger it
                    RPC_RequestTriggerEvent();
                }
                
            }
        }
 
        [Rpc( sources: RpcSources.All, targets: RpcTargets.StateAuthority)]
        private void RPC_RequestTriggerEvent()
        {
            //run locally
            EventNetworkToLocal();

            //run globally
            RPC_BroadcastEvent();
        }

        [Rpc( sources: RpcSources.StateAuthority, targets: RpcTargets.Proxies)]
        private void RPC_BroadcastEvent()
        {
            EventNetworkToLocal();
        }

        void EventNetworkToLocal()
        {
            var spacesNetworkEvent = this.FirstOfTypeOrDefault<SpacesNetworkEvent>();
            if(spacesNetworkEvent != null)
            {
                spacesNetworkEvent.NetworkToLocal();
            }
        }

        /// <summary>
        /// Events carry no synced state; they arrive only through RPC_BroadcastEvent.
        /// </summary>
        public override void NetworkToLocal(){ }
    }
}
