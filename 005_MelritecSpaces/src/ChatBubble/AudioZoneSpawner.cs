/*
 * When a new room loads, this spawns one networked chat bubble for each AudioZone in the scene,
 * using the scene's NetworkRunner and the zone's position and rotation. Each bubble's Zone takes
 * the zone radius as its size and gets a voice interest group one above the highest group any Zone
 * currently holds.
 */
using UnityEngine;
using Fusion;
using Fusion.XR.Zone;

namespace Melritec.Spaces.ChatBubble
{
    public class AudioZoneSpawner : MonoBehaviour
    {
        [SerializeField]
        private GameObject ChatBubblePrefab;

        void Start()
        {
            RoomController roomController = FindObjectOfType<RoomController>();
            // Bubbles are spawned only when RoomController raises this event, not in Start itself.
            roomController.OnNewRoomLoaded += SpawnChatBubbles;
        }

        public void SpawnChatBubbles()
        {
            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            AudioZone[] audioZones = FindObjectsOfType<AudioZone>();
            if (audioZones != null && audioZones.Length > 0)
            {
                foreach (AudioZone zone in audioZones)
                {
                    NetworkObject Instance = runner.Spawn(
                        ChatBubblePrefab,
                        zone.transform.position,
                        zone.transform.rotation, null, null);
                    Instance.GetComponent<Zone>().PhotonVoiceInterestGroup = NextFreeInterestGroup();
                    Instance.GetComponent<Zone>().size = zone.radius;
                }
            }
        }

        private byte NextFreeInterestGroup()
        {
            // Because the search starts at 2, the first group handed out is at least 3. For
            // example, zones holding groups 2, 5 and 4 give 6.
            byte highest = 2;
            Zone[] zones = FindObjectsOfType<Zone>();
            if (zones != null)
            {
                foreach (Zone zone in zones)
                {
                    if (zone.PhotonVoiceInterestGroup >= highest)
                    {
                        highest = zone.PhotonVoiceInterestGroup;
                    }
                }
            }
            return (byte)(highest + 1);
        }
    }
}
