namespace HutongGames.PlayMaker.Actions
{
    using Melritec.Spaces.Common.Playmaker;
    using UnityEngine;

    /// <summary>
    /// Hands the index of this state to the network, so every peer's FSM goes to this state. The
    /// action does not finish itself: the syncer finishes it on all peers when the index arrives or
    /// authority is gained, and offline SyncState finishes it at once.
    /// </summary>
    [ActionCategory("Spaces")]
    [HutongGames.PlayMaker.Tooltip("Syncs this state to the other players; the state goes on once the sync is done.")]
    public class SyncFsmStateAction : FsmStateAction
    {
        public override void OnEnter()
        {
            var networkFsm = Owner.GetComponent<SpacesNetworkPlayMakerFSM>();
            // An FSM that is not networked has nothing to sync and goes straight on.
            if (networkFsm == null)
            {
                Finish();
                return;
            }

            networkFsm.SyncState(Fsm.GetStateIndex(Fsm, State));
        }
    }
}
