/*
 * Keeps the list of rooms and workspaces the app can show, taken either from a platform request or
 * from the customization settings, with a PlayerPrefs cache as a fallback. Start waits briefly and
 * then calls UpdateContentList once, unless another caller has already done so. The platform path
 * answers through UpdateContentListCallback, which also stores start-room and organization data
 * and can reload the start room. Every path that replaces the stored container raises
 * OnContentListUpdate. The getters fill the container from the defaults if nothing has arrived
 * yet.
 */
using System.Collections;
using UnityEngine;
using Melritec.Spaces.Platform;
using System;
using System.Collections.Generic;
using Melritec.Spaces.Utils;
using Melritec.Spaces.Customization;

namespace Melritec.Spaces
{
    /// <summary>
    /// Manages the retrieval of a predefined list (roomlist) or by querying the platform
    /// Use the event OnContentListUpdate to catch the moment the list has arrived
    /// This class is implemented as a Singleton
    /// </summary>
    public class ContentListManager : MonoBehaviour
    {
        public static ContentListManager instance;
        bool isInitialized = false;
        /// <summary>
        /// A duplicate object is destroyed, so only the first instance stays in the static field.
        /// </summary>
        public void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }

        public event System.Action OnContentListUpdate;

        IEnumerator Start()
        {
            // At that moment, the CustomizationLoader should have a filled
            // CustomizationSetting object thus LoadDefaultList will give a
            // fully filled ContentListContainer
            yield return new WaitForSeconds(0.5f);
            // Skips the automatic load if UpdateContentList ran during the 0.5 second wait.
            if (!isInitialized)
            {
                UpdateContentList();
            }
        }

        /// <summary>
        /// On the platform path the flag is set before the async reply arrives, so a failed request
        /// still counts as initialized; CallbackOnFail only logs it.
        /// </summary>
        public void UpdateContentList()
        {
            if(Melritec.Spaces.Utils.Singleton<Melritec.Spaces.Customization.CustomizationLoader>.Instance.customizationSetting.useSpacesPlatform)
                SpacesPlatformClient.instance.GetContent(UpdateContentListCallback, CallbackOnFail);
            else
                LoadDefaultList();

            isInitialized = true;
        }

        /// <summary>
        /// Lazily builds the default list when no platform data has arrived. The second null check
        /// covers a load attempt that left the container unset.
        /// </summary>
        public SpacesPlatformClient.Content[] GetContentList()
        {
            if (contentListContainer == null)
                LoadDefaultList();

            if (contentListContainer != null)
                return contentListContainer.contentList;
            else
                return null;
        }

        public SpacesPlatformClient.Workspace[] GetWorkspacesList()
        {
            if (contentListContainer == null)
                LoadDefaultList();

            // Returns an empty array rather than null when there is no container or no workspaces.
            return contentListContainer?.workspaces ?? new SpacesPlatformClient.Workspace[0];
        }

        ContentListContainer contentListContainer;

        /// <summary>
        /// Its fields match the JSON stored under "Spaces.ContentList" and are read back by
        /// JsonUtility.
        /// </summary>
        class ContentListContainer
        {
            public SpacesPlatformClient.Content[] contentList;
            public SpacesPlatformClient.Workspace[] workspaces;
        }

        /// <summary>
        /// first try to get the list from playerpref
        /// </summary>
        public void LoadDefaultList()
        {
            bool loadBuiltIn = true;
            if (
                Singleton<CustomizationLoader>.Instance != null &&
                Singleton<CustomizationLoader>.Instance.customizationSetting.useSpacesPlatform &&
                PlayerPrefs.HasKey("Spaces.ContentList")
            ) {
                // If parsing throws, loadBuiltIn stays true and the built-in rooms are used
                // instead. The flag is cleared before the event fires, so an exception from a
                // handler is only logged and does not trigger the fallback.
                try
                {
                    Debug.Log("Loading cached roomlist from PlayerPrefs");
                    contentListContainer = JsonUtility.FromJson<ContentListContainer>(PlayerPrefs.GetString("Spaces.ContentList"));
                    Debug.Log("ContentList in PlayerPrefs: "+PlayerPrefs.GetString("Spaces.ContentList"));
                    loadBuiltIn = false;
                    OnContentListUpdate?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            if (loadBuiltIn)
            {
                Debug.Log("Loading builtin Default Roomlist");

                List<SpacesPlatformClient.Content> list = new List<SpacesPlatformClient.Content>();
                // Each room in the customization settings becomes one Content entry. The load mode
                // enum is stored as its int value.
                foreach (var room in Singleton<CustomizationLoader>.Instance.customizationSetting.rooms)
                {
                    SpacesPlatformClient.Content content = new SpacesPlatformClient.Content();
                    content.locationName = room.label;
                    content.assetBundleName = room.roomName;
                    content.loadMode = (int)room.assetBundleLoadMode;
                    list.Add(content);
                }

                contentListContainer = new ContentListContainer();
                contentListContainer.contentList = list.ToArray();
                // Built-in lists never carry workspaces, so this stays an empty array for the
                // getter.
                contentListContainer.workspaces = Array.Empty<SpacesPlatformClient.Workspace>();
                OnContentListUpdate?.Invoke();
            }
        }
        
        public void CallbackOnFail(string msg)
        {
            Debug.LogError("Fail: " + msg);
        }

        public void UpdateContentListCallback(SpacesPlatformClient.ApiMessage msg)
        {
            bool reloadStartroom = false;
            // Only a non-empty name is stored. Otherwise just the name key is removed, and any
            // stored load mode stays.
            if(msg.startRoomAssetBundleName != null && msg.startRoomAssetBundleName.Length > 0)
            {
                string oldStartRoomAssetBundleName = RoomController.instance.GetStartroomAssetBundleName();
                AssetBundleLoader.LoadMode oldStartRoomLoadMode = RoomController.instance.GetStartroomAssetBundleLoadMode();
                PlayerPrefs.SetString("Spaces.StartRoomAssetBundleName", msg.startRoomAssetBundleName);
                PlayerPrefs.SetInt("Spaces.StartRoomLoadMode", msg.startRoomLoadMode);

                // A reload happens only while the start room is shown and the name or mode
                // changed. For example, old "a"/0 and new "a"/1 differ in mode, so reload is true.
                if(RoomController.InStartroom && (oldStartRoomAssetBundleName != msg.startRoomAssetBundleName || (int)oldStartRoomLoadMode != msg.startRoomLoadMode))
                    reloadStartroom = true;
            }
            else
            {
                PlayerPrefs.DeleteKey("Spaces.StartRoomAssetBundleName");
            }
            // Empty or unchanged organization values leave the client as it is.
            if(msg.org_name != null && msg.org_name != "" && SpacesPlatformClient.instance.GetOrgName() != msg.org_name)
            {
                Debug.Log("Updating OrgName (old Name: "+SpacesPlatformClient.instance.GetOrgName()+", new Name: " + msg.org_name + ")");
                SpacesPlatformClient.instance.SetOrgName(msg.org_name);
            }
            if(msg.org_id != null && msg.org_id != "" && SpacesPlatformClient.instance.GetOrgId() != msg.org_id)
            {
                Debug.Log("Updating OrgId (old ID: "+SpacesPlatformClient.instance.GetOrgId()+", new Id: " + msg.org_id + ")");
                SpacesPlatformClient.instance.SetOrgId(msg.org_id);
            }
            // Saves the start-room and organization changes before any reload of the start room.
            PlayerPrefs.Save();

            // The reload runs after the settings are written, so GotoStartroom can read the new
            // values.
            if(reloadStartroom)
                RoomController.instance.GotoStartroom(false);

            // Server content replaces the container as a whole, workspaces included.
            if (msg.content != null && msg.content.Length > 0)
            {
                Debug.Log("Got Content List:");
                foreach (var x in msg.content)
                {
                    Debug.Log($"  LocationName: {x.locationName}, assetBundleName: {x.assetBundleName}, assetBundleLoadMode: {x.loadMode}");
                }
                contentListContainer = new ContentListContainer();
                contentListContainer.contentList = msg.content;
                contentListContainer.workspaces = msg.workspaces;
                OnContentListUpdate?.Invoke();
            }
            else
            {
                Debug.Log($"Got empty Content List, loading default list");
                // An empty reply falls back to LoadDefaultList, which may use the cached
                // PlayerPrefs list before the built-in rooms.
                LoadDefaultList();
            }
        }
    }
}
