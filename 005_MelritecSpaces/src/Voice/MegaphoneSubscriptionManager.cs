/*
 * Keeps the Photon Voice client subscribed to the interest group megaphoneGroup. A subscription is
 * tried whenever a room loads and again from Update each frame until the client reports Joined.
 * After that, _subscribed stops further calls. Disabling the component or loading a new room
 * clears the flag, so the group is joined again.
 */
using UnityEngine;
using Photon.Voice.Unity;
using Photon.Realtime;

namespace Melritec.Spaces.Voice
{
    public class MegaphoneSubscriptionManager : MonoBehaviour
    {
        [SerializeField]
        private VoiceConnection voiceConnection;
        [SerializeField]
        private byte megaphoneGroup;

        /// <summary>
        /// True once OpChangeGroups has been sent for the current room; it is reset on disable and
        /// on each room load.
        /// </summary>
        private bool _subscribed;

        private void Awake()
        {
            if (voiceConnection == null)
            {
                // Falls back to the first VoiceConnection in the scene when none is assigned in
                // the inspector.
                voiceConnection = FindObjectOfType<VoiceConnection>();
            }
        }

        private void OnEnable()
        {
	        if(RoomController.instance != null)
	            RoomController.instance.OnRoomLoaded += OnRoomLoaded;
            else
	            Debug.LogWarning("[MegaphoneSubscriptionManager] RoomController.instance is null at OnEnable", this);

        }

        private void OnDisable()
        {
	        if(RoomController.instance != null)
		        RoomController.instance.OnRoomLoaded -= OnRoomLoaded;

	        _subscribed = false;
        }

        private void Update()
        {
	        if (!_subscribed)
	        {
		        EnsureSubscribed();
	        }
        }

        private void OnRoomLoaded(string _)
        {
	        _subscribed = false;
	        EnsureSubscribed();
        }

        private void EnsureSubscribed()
        {
	        if (_subscribed)
	        {
		        return;
	        }

	        // If voice has not joined when the room loads, no subscription happens yet; Update
	        // retries each frame until it does.
	        if (voiceConnection == null || voiceConnection.Client == null || voiceConnection.Client.State != ClientState.Joined)
	        {
		        return;
	        }

	        Debug.Log($"[{nameof(MegaphoneSubscriptionManager)}] Subscribing to group {megaphoneGroup}");
	        
	        // Null for the groups to remove keeps existing subscriptions and only adds
	        // megaphoneGroup.
	        voiceConnection.Client.OpChangeGroups(null, new []{megaphoneGroup});

	        _subscribed = true;
        }
    }
}
