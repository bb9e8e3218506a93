/*
 * At start, takes the avatar ID out of the configured download URL and asks a new RPM_AvatarLoader
 * for that avatar with high detail and a high-quality texture atlas.
 */
using UnityEngine;
using ReadyPlayerMe.Core;

namespace Melritec.Spaces.RPM
{
    public class RPM_TestLoading : MonoBehaviour
    {
        public string downloadURL = "";
        // Start is called before the first frame update
        void Start()
        {
            string id = RPM_AvatarLoader.IsolateAvatarID(downloadURL);
            LoadAvatar(id);
        }

        public async void LoadAvatar(string avatarID)
        {
            RPM_AvatarLoader avatarLoader = new RPM_AvatarLoader();
            await avatarLoader.GetAvatar(avatarID, Lod.High, TextureAtlas.High);
        }
    }
}
