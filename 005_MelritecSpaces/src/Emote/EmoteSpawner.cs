/*
 * Shows a networked emote above a player's avatar: the state-authority peer calls the RPC, and
 * every peer then runs it on its own. Each peer looks up the emote by name in the container for
 * its own selected locale, so the image and sound that appear follow each viewer's language. On
 * the peer with input authority, in VR or first-person view, the emote is placed in front of the
 * camera instead of over the head. The camera and avatar rig are found on first use and cached.
 */
using Melritec.Spaces.RPM;
using System;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Scripting;
using Fusion;

namespace Melritec.Spaces.Emote
{
    public class EmoteSpawner : NetworkBehaviour
    {
        [SerializeField] private EmotesContainer[] languageContainers;
        [SerializeField] private GameObject emotePrefab;

        private RPM_AvatarToPlayerRig avatarToPlayerRig;
        private Transform mainCam;

        /// <summary>
        /// Looks up Camera.main only while the cached transform is null, then reuses it.
        /// </summary>
        private Transform MainCam
        {
            get
            {
                if (mainCam == null)
                {
                    mainCam = Camera.main.transform;
                }

                return mainCam;
            }
        }

        /// <summary>
        /// The first container whose languageCode equals the locale code wins; otherwise it logs a
        /// warning and returns the first container, or null when the array is empty.
        /// </summary>
        private EmotesContainer CurrentContainer
        {
            get
            {
                var locale = LocalizationSettings.SelectedLocale;
                foreach (var container in languageContainers)
                {
                    if (container.languageCode == locale.Identifier.Code)
                    {
                        return container;
                    }
                }

                Debug.LogWarning("No emote container found for language " + locale.Identifier.Code + ". Using fallback.");
                return languageContainers.Length > 0 ? languageContainers[0] : null;
            }
        }
        
        /// <summary>
        /// Only the state authority may send this, and it runs on all peers, so each one spawns its
        /// own local copy of the emote.
        /// </summary>
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RpcSpawnEmote(string name)
        {
            var container = CurrentContainer;
            if (container == null)
            {
                Debug.LogError("No emote container available!");
                return;
            }

            // Takes the first emote whose name matches exactly.
            var emote = container.emotes.Find(x => x.name == name);
            if (emote == null)
            {
                Debug.LogError("Emote '" + name + "' not found in container for language " + LocalizationSettings.SelectedLocale.Identifier.Code);
                return;
            }

            var emoteBehaviour = Instantiate(emotePrefab).GetComponent<EmoteBehaviour>();

            if (avatarToPlayerRig == null)
            {
                // Searches the parent and its children for the rig, so the rig must sit under this
                // object's parent; the result is cached for later calls.
                avatarToPlayerRig = transform.parent.GetComponentInChildren<RPM_AvatarToPlayerRig>();
            }

            // The over-avatar position is the head-top bone plus the label offset, and it is used
            // for remote players and for third-person view.
            Vector3 position = avatarToPlayerRig.HeadTop_End.position;
            position += avatarToPlayerRig.avatarInFoLableToHeadOffset;
            var rotation = avatarToPlayerRig.HeadTop_End.rotation;

            // If this is our local player
            if (Object.HasInputAuthority)
            {
                // Set Pos for 1st person
                if (LocalPlayer.IsVRUSer || PlayerViewChanger.Instance.IsFirstPersonView)
                {
                    // The emote is placed 0.4 units ahead of the camera in VR and 0.2 in desktop
                    // first person, and its canvas shrinks to half (VR) or 0.3 of its prefab
                    // scale, so a scale of 1 becomes 0.5 or 0.3.
                    emoteBehaviour.transform.SetPositionAndRotation(MainCam.transform.position + MainCam.transform.forward * (LocalPlayer.IsVRUSer ? 0.4f : 0.2f), rotation);
                    emoteBehaviour.GetComponentInChildren<Canvas>().transform.localScale *= (LocalPlayer.IsVRUSer ? 0.5f : 0.3f);
                }
                else 
                {
                    emoteBehaviour.transform.SetPositionAndRotation(position, rotation); // set over avatar
                }
            }
            else 
            {
                emoteBehaviour.transform.SetPositionAndRotation(position, rotation); // set over avatar
            }

            emoteBehaviour.StartEmote(emote.image, emote.sound);
        }
    }
}
