/*
 * Keeps the single avatar instance shown for this player. It awaits a model from the loader, swaps
 * it in only after a successful load, and hands it to RPM_AvatarToPlayerRig for attachment. It can
 * also hide or show the avatar's skinned meshes.
 */
using UnityEngine;
using ReadyPlayerMe.Core;
using System;
using Fusion;

namespace Melritec.Spaces.RPM
{
    public class RPM_AvatarManager : MonoBehaviour
    {
        RPM_AvatarLoader avatarLoader = new RPM_AvatarLoader();
        GameObject currentLoadedAvatar;
        private RPM_AvatarToPlayerRig avatarToPlayerRig;

        private void Awake()
        {
            avatarToPlayerRig = GetComponent<RPM_AvatarToPlayerRig>();
        }

        /// <summary>
        /// The old avatar is removed only after the new one has arrived, so a failed load leaves
        /// the current avatar in place.
        /// </summary>
        public async void LoadAvatar(string avatarID, Action callbackOnSuccess, Action callbackOnFail = null)
        {
            CompletionEventArgs args = await avatarLoader.GetAvatar(avatarID, Lod.Medium, TextureAtlas.Medium);

            if (args != null && args.Avatar != null)
            {
                if (currentLoadedAvatar != null)
                {
                    RemoveCurrentAvatar();
                }

                currentLoadedAvatar = args.Avatar;
                // This component is added before chaining because the rig setup reads the avatar's
                // head and hand transforms from it.
                currentLoadedAvatar.AddComponent<RPM_AvatarRigReferences>();
                avatarToPlayerRig.ChainAvatarToPlayerRig(args);
                callbackOnSuccess?.Invoke();
            }

            else
            {
                Debug.LogError("Failed to load Avatar: " + avatarID);
                callbackOnFail?.Invoke();
            }

        }

        /// <summary>
        /// Disconnecting comes first, so the label, collider, visualizer and speaker return to the
        /// prefab before Destroy removes the hierarchy they were parented into.
        /// </summary>
        private void RemoveCurrentAvatar()
        {
            avatarToPlayerRig.DisconnectAvatar();

            UnityEngine.Object.Destroy(currentLoadedAvatar);
            currentLoadedAvatar = null;
        }

        /// <summary>
        /// Only the skinned mesh renderers are toggled; the avatar object itself stays active.
        /// </summary>
        public void ShowAvatar(bool show)
        {
            if (currentLoadedAvatar != null)
            {
                foreach (var renderer in currentLoadedAvatar.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    renderer.enabled = show;
                }
            }
        }

        private void OnDestroy()
        {
            avatarLoader.cancelTokenSource.Cancel();
        }

    }

}
