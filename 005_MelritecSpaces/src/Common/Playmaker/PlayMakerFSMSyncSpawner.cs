using Fusion;
using Melritec.Spaces;
using UnityEngine;

namespace Melritec.Spaces.Common.Playmaker
{
	/**
	 * <summary>This observer ensures that it loops through all SpacesNetworkPlayMakerFSMs inside the scene and immediately spawns a FSM behavior syncer object for them.</summary>
	 */
	public class PlayMakerFSMSyncSpawner : MonoBehaviour
	{
		public GameObject PlayMakerFSMSyncerPrefab;

		void Start()
		{
			// Syncers are spawned every time a new room loads. The subscription is never removed,
			// and RoomController.instance must exist by Start.
			RoomController.instance.OnNewRoomLoaded += SpawnStuff;
		}

		private void SpawnStuff()
		{
			// When any syncer already exists, none are spawned at all, so FSMs added to a room
			// that already has syncers get none here.
			if (FindObjectsOfType<PlayMakerFsmSyncFusion>().Length == 0)
			{
				NetworkRunner runner = GameObject.FindObjectOfType<NetworkRunner>();
				foreach (SpacesNetworkPlayMakerFSM fsm in FindObjectsOfType<SpacesNetworkPlayMakerFSM>(true))
				{
					SpacesNetworkIdentity identity;
					// FSMs lacking a SpacesNetworkIdentity on the same object are skipped, because
					// the syncer links to its FSM through that netId.
					if (fsm.gameObject.TryGetComponent<SpacesNetworkIdentity>(out identity))
					{
						SpawnAndConnect(runner, identity);
					}
				}
			}
		}
		
		void SpawnAndConnect(NetworkRunner runner, SpacesNetworkIdentity identity)
		{
			var fsmSync =
				runner.Spawn(PlayMakerFSMSyncerPrefab,
					onBeforeSpawned: (NetworkRunner a, NetworkObject networkObject) =>
					{
						PlayMakerFsmSyncFusion encapsualedPlaymakerFsmSyncer =
							networkObject.GetComponent<PlayMakerFsmSyncFusion>();
						encapsualedPlaymakerFsmSyncer.FSMNetId = identity.netId;

						// The object name becomes "FSM-SYNCER - <object> - <FsmName>". This needs
						// a PlayMakerFSM on the identity's object.
						encapsualedPlaymakerFsmSyncer.gameObject.name = "FSM-SYNCER - " + identity.gameObject.name +
						                                                " - " +
						                                                identity.GetComponent<PlayMakerFSM>().FsmName;
					});
		}

		/**
		 * <summary>When a new object with SpacesNetworkPlayMakerFSM spawns during runtime, this function can be used to spawn and connect a FSM behavior syncer</summary>
		 */
		public void SpawnStuffDuringRuntime(SpacesNetworkIdentity identity)
		{
			if (identity == null)
			{
				Debug.LogError("Identity is null!", this);
				return;
			}

			if (identity.GetComponent<SpacesNetworkPlayMakerFSM>() == null)
			{
				Debug.LogError("Component is null!", this);
				return;
			}

			// The first NetworkRunner in the scene is used. If several runners exist, which one is
			// used is not defined.
			NetworkRunner runner = GameObject.FindObjectOfType<NetworkRunner>();

			SpawnAndConnect(runner, identity);
		}
	}
}
