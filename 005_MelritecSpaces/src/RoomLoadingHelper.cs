using UnityEngine;
using Melritec.Spaces;
using Melritec.Spaces.Utils;

namespace Melritec.Spaces
{
    /// <summary>
    /// This script is a "hack" it allows to load assetbundles and rooms via URL. It is not intended to be used in production.
    /// </summary>
    public class RoomLoadingHelper : Singleton<RoomLoadingHelper>
    {

        //Start is called before the first frame update
        void Start()
        {
            // avoid changes of properties in scene loads
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Inspector-set values. Start marks the object DontDestroyOnLoad, so these values persist
        /// across scene loads.
        /// </summary>
        public string workspaceIdentifier = "";
        public string locationIdentifier = "";
        public string asset_bundle_identifier = "";

        public bool loadRoomOnStartup = false;

        public string networkRoomName = "";
        public string spawnLocation = "";
        public bool isMultiUser = true;
        public string sessionSuffix = "";
        public AssetBundleLoader.LoadMode assetBundleLoadMode = AssetBundleLoader.LoadMode.none;
    }
}
