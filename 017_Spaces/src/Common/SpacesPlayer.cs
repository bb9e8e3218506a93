/*
 * Keeps a static list of every SpacesPlayer and finds the one whose Fusion NetworkObject has input
 * authority. Players join the list in Start and leave it in OnDestroy. LocalPlayer searches the
 * list and caches the first match.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Spaces.Common
{
    public class SpacesPlayer : MonoBehaviour
    {
        public static List<SpacesPlayer> allPlayers;

        private static SpacesPlayer localPlayer;

        public Transform headTransform;

        public InfoObject infoObject;

        private void Awake()
        {
            if (allPlayers == null)
                allPlayers = new List<SpacesPlayer>();
        }

        private void Start()
        { 
            if (allPlayers == null)
                allPlayers = new List<SpacesPlayer>();

            // Registration happens in Start, so in the first frame a new player is not yet listed
            // and LocalPlayer may return null.
            allPlayers.Add(this);
        }

        public void OnDestroy()
        {
            allPlayers.Remove(this);
        }

        public static SpacesPlayer LocalPlayer
        {
            get
            {
                if (allPlayers == null)
                {
                    return null;
                }

                // A destroyed cached player compares equal to null under Unity's equality, so the
                // search runs again after it is gone.
                if (localPlayer == null)
                {
                    foreach (SpacesPlayer player in allPlayers)
                    {
                        if (player.IsLocalPlayer)
                        {
                            localPlayer = player;
                            break;
                        }
                    }
                }

                return localPlayer;
            }
        }

        public bool IsLocalPlayer
        {
            // Requires a Fusion NetworkObject on the same GameObject.
            get { return GetComponent<global::Fusion.NetworkObject>().HasInputAuthority; }
        }
    }
}
