/*
 * Loads rooms for the client: the startroom, or a target room scene that is either built in or
 * comes from an asset bundle. It then places the player, starts the Fusion runner in single or
 * shared mode, and raises loading events. EnterLocation, EnterRoom and EnterWorkspace load nothing
 * themselves. They store the target in the RoomLoadingHelper singleton, set loadRoomOnStartup, and
 * call GotoStartroom, which saves, leaves and reloads Main_XR_Fusion. On the next Start,
 * StartRoutine reads that target and runs EnterRoutine or EnterWorkspaceRoutine, falling back to
 * the startroom on failure. A static counter marks transitions in progress.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Melritec.Spaces.SDK;
using Melritec.Spaces.Customization;
using Melritec.Spaces.Platform;
using Newtonsoft.Json;
using Pritatec;
using Melritec.Spaces.Utils;
using static Melritec.Spaces.SpacesNetworkIdentity;
using Fusion;
using Cysharp.Threading.Tasks;
using Fusion.XR.Shared;
using Photon.Voice.Fusion;
using Melritec.Spaces.PlayerRig;
using Melritec.Spaces.PlayerMovement;
using Spaces.Fusion;
using Spaces.Common;
using TMPro;
namespace Melritec.Spaces {
/// <summary>
/// RequireComponent guarantees that the AssetBundleLoader fetched with GetComponent in
/// LoadSceneFromAssetBundle is present on the same GameObject.
/// </summary>
[RequireComponent(typeof(AssetBundleLoader))]
public class RoomController : MonoBehaviour
{
    public StartMenuUI startMenu;
    public FirstTimeUserHelpUI firstTimeUserHelpUI;
    public GameObject desktopCanvas;
    public GameObject loadingRoomUI;
    public TMP_Text messageText;
    /// <summary>
    /// Overwritten in LoadStartRoomRoutine with GetStartroomAssetBundleName.
    /// ReloadStartRoomIfNecessary compares it, together with the load mode below, against
    /// PlayerPrefs to detect a changed startroom.
    /// </summary>
    public string startRoom;

    public AssetBundleLoader.LoadMode startRoomAssetBundleLoadMode;

    /// <summary>
    /// Name of the scene loaded last. The next load destroys that scene's root objects once the new
    /// scene is active. It is null until the first load finishes.
    /// </summary>
    private string currentRoomScene;

    /// <summary>
    /// Copied from RoomLoadingHelper in StartRoutine and also set by EnterWorkspace. EnterRoutine
    /// and LeaveRoom use it to choose between single-user and networked behaviour.
    /// </summary>
    private bool isMultiUser;

    /// <summary>
    /// Handle of the running GotoStartroomRoutine. While it is non-null, further GotoStartroom
    /// calls start nothing. The routine clears it in its finally block.
    /// </summary>
    private Coroutine startRoomLoadRoutine;
    /// <summary>
    /// Started after a successful multiuser join. GotoStartroomRoutine stops it first, so a
    /// connection drop during a transition cannot begin a second transition.
    /// </summary>
    private Coroutine connectionWatchdogRoutine;

    /// <summary>
    /// Bundle behind the current room scene. It is unloaded with Unload(true) once a replacement
    /// scene is in place, before the main scene reloads, and on destroy.
    /// </summary>
    AssetBundle roomAssetBundle;
    AssetBundle startRoomAssetBundle;
    AssetBundle prefabAssetBundle;

    public PlayerSpawner playerSpawner;
    public string syncVarSyncerPrefabName;

    /// <summary>
    /// Set by the first instance to wake; see Awake.
    /// </summary>
    public static RoomController instance;
    /// <summary>
    /// Static so other systems can read it without a reference. StartRoutine sets it false before
    /// entering a target room, and EnterRoutine sets it false after a successful load.
    /// </summary>
    public static bool InStartroom { get; private set; } = true;
    public bool IsMultiUser { get { return isMultiUser; } }

    /// <summary>
    /// Used as both id and type of the recent-visits entry written when GotoStartroom runs without
    /// keeping a target room.
    /// </summary>
    private const string StartroomVisitId = "startroom";

    // Event to be called when new room is loaded (room assetbundle loaded & fully populated with multiuser content)
    public event Action OnStartLoading;
    /// <summary>
    /// Fires in EnterRoutine once the room scene is loaded and the player is placed, before any
    /// network connection is made. OnRoomLoaded follows after the connection step.
    /// </summary>
    public event Action OnSceneLoaded;
    public event Action<string> OnRoomLoaded;
    /// <summary>
    /// Fires after every single-user load, but in multiuser only on the first player in the
    /// session. Per-room setup that must run once can therefore listen here.
    /// </summary>
    public event Action OnNewRoomLoaded;
    /// <summary>
    /// Raised at the end of LoadStartRoomRoutine, after the player has been positioned.
    /// </summary>
    public event Action OnStartroomLoaded;
    /// <summary>
    /// Raised by LeaveRoom. EnterRoutine calls it before loading, and GotoStartroomRoutine calls it
    /// before the main scene reloads.
    /// </summary>
    public event Action OnRoomLeft;
    /// <summary>
    /// Raised just before the screen fades out, both in LoadSceneFromAssetBundle and in
    /// GotoStartroomRoutine.
    /// </summary>
    public event Action OnRoomLeaving;
    /// <summary>
    /// When non-empty, this replaces only the Fusion session name in the multiuser branch of
    /// EnterRoutine; OnRoomLoaded still receives the name built from the location.
    /// </summary>
    [SerializeField]
    [Header("Fusion settings")]
    [Tooltip("Set to non-empty string to override network room name. Ignores location/space/customization settings.")]
    private string overrideNetworkRoomName = "";

    private bool isLoading = false;     // Does this RoomControll load a new Room (no matter if singleuser or multiuser mode)
    public bool IsLoading { get { return isLoading; } }

    /// <summary>
    /// Result of the latest scene load. Both load routines set it false on failure and true once
    /// the new scene is active. StartRoutine and EnterWorkspaceRoutine read it after awaiting
    /// EnterRoutine.
    /// </summary>
    private bool loadingSuccessful;

    /// <summary>
    /// True when the session reported exactly one player right after this client connected.
    /// </summary>
    private bool isFirstUser;

    /// <summary>
    /// Looked up once at the start of StartRoutine and used for connection status messages.
    /// </summary>
    InfoPopup infoPopup;

    public Transform startMenuTransform;

    // Spawnable from Prefabs at Runtime
    public GameObject SyncvarSyncerPrefab;
    /// <summary>
    /// Spawned through the runner after a workspace loads, and only when no WorkspaceSyncer exists
    /// yet.
    /// </summary>
    public GameObject WorkspaceSyncerPrefab;

    // Floor of the StartRoom - deactivated in loaded rooms
    public GameObject BackupFloorPlane;

    /// <summary>
    /// Keeps one instance: the first to wake becomes instance, and later ones destroy their
    /// GameObject. Unity's overloaded == treats a destroyed object as null, so once the stored
    /// instance is destroyed a new controller can take its place.
    /// </summary>
    public void Awake()
    {
        if (instance == null)
        {
            instance = this;
            return;
        }
        Destroy(gameObject);
    }

    private void OnEnable()
    {
        // The static callback is subscribed only while enabled. OnDisable removes it, so the
        // static event stops calling this controller once it is disabled or destroyed.
        SpacesHelper.OnReloadRoomCallback += ReloadRoom;
    }

    private void OnDisable()
    {
        SpacesHelper.OnReloadRoomCallback -= ReloadRoom;
    }

    #region Room transition gate

    /// <summary>
    /// Serializable so JsonUtility writes its public fields. It carries what JoinRoom needs to
    /// reach the same room and session.
    /// </summary>
    [Serializable]
    public class RoomInviteInfo
    {
        public RoomType roomType;
        public string identifier;
        public bool isMultiUser;
        public string sessionSuffix;

        /// <summary>
        /// Example: a multiuser Workspace invite for w1 with suffix s becomes ROOM_INVITE| followed
        /// by {"roomType":1,"identifier":"w1","isMultiUser":true,"sessionSuffix":"s"}, because
        /// JsonUtility writes enums as integers.
        /// </summary>
        public string ToInviteString()
        {
            return "ROOM_INVITE|" + JsonUtility.ToJson(this);
        }

        /// <summary>
        /// Returns null for text without the ROOM_INVITE| prefix and for JSON that JsonUtility
        /// rejects, logging the parse error. Callers must handle a null result.
        /// </summary>
        public static RoomInviteInfo FromInviteString(string inviteString)
        {
            if (!inviteString.StartsWith("ROOM_INVITE|"))
                return null;

            string jsonData = inviteString.Substring("ROOM_INVITE|".Length);

            try
            {
                return JsonUtility.FromJson<RoomInviteInfo>(jsonData);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("Failed to parse room invitation: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Content rooms are shown as location, and other types use the lowercased enum name, so
        /// Workspace with id w1 gives "workspace: w1".
        /// </summary>
        public string GetDisplayName()
        {
            return $"{(roomType == RoomType.Content ? "location" : roomType.ToString().ToLower())}: {identifier}";
        }

        /// <summary>
        /// Any value outside the two defined types falls back to "room".
        /// </summary>
        public string GetRoomTypeName()
        {
            return roomType switch
            {
                RoomType.Content => "location",
                RoomType.Workspace => "workspace",
                _ => "room",
            };
        }
    }

    /// <summary>
    /// The numeric values are what invite JSON carries, so renumbering changes how stored invite
    /// strings parse.
    /// </summary>
    public enum RoomType { Content = 0, Workspace = 1 }

    /// <summary>
    /// Counts active transitions across all instances. Start adds one until the player is placed or
    /// the startup routine ends, and GotoStartroomRoutine adds one for its whole run.
    /// </summary>
    static int roomTransitionDepth;

    public static bool RoomTransitionInProgress => roomTransitionDepth > 0;

    /// <summary>
    /// Runs at subsystem registration, so the static counter starts at zero in each play session
    /// even when the editor keeps static values between sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetRoomTransitionDepth()
    {
        roomTransitionDepth = 0;
    }

    /// <summary>
    /// Ensures each instance lowers the counter at most once. StartRoutine, EnterRoutine and
    /// Start's finally block can all call ReleaseMovementGate.
    /// </summary>
    bool movementGateReleased;

    void ReleaseMovementGate()
    {
        if (movementGateReleased) return;
        movementGateReleased = true;
        roomTransitionDepth--;
    }

    /// <summary>
    /// Start runs as a coroutine. The counter goes up before any loading, and the finally block
    /// releases it when the routine ends if no earlier step has already done so.
    /// </summary>
    public IEnumerator Start()
    {
        roomTransitionDepth++;
        try
        {
            yield return StartRoutine();
        }
        finally
        {
            ReleaseMovementGate();
        }
    }

    #endregion

    private IEnumerator StartRoutine()
    {
        // Setup Info Popup
        infoPopup = FindObjectOfType<InfoPopup>();
        ShowLoadMessage(""); // Hide load message

        // Read from the helper because EnterRoom and EnterWorkspace store the multiuser choice
        // there before the scene reloads.
        isMultiUser = Singleton<RoomLoadingHelper>.Instance.isMultiUser;

        // Wait until impXR Rig is initialized
        yield return SpacesRigManager.WaitUntilRigInitializedCoroutine();

        // OR auto enter if room param set
        if (Singleton<RoomLoadingHelper>.Instance.loadRoomOnStartup)
        {
            // Set before loading, so GetCurrentRoomInfo and IsInRoom already treat the client as
            // in the target room while it loads.
            InStartroom = false;

            // If specific workspace requested, enter it directly
            if (!string.IsNullOrEmpty(Singleton<RoomLoadingHelper>.Instance.workspaceIdentifier))
            {
                yield return EnterWorkspaceRoutine(Singleton<RoomLoadingHelper>.Instance.workspaceIdentifier, Singleton<RoomLoadingHelper>.Instance.asset_bundle_identifier);
            }
            else
            {
                yield return EnterRoutine(Singleton<RoomLoadingHelper>.Instance.networkRoomName, Singleton<RoomLoadingHelper>.Instance.locationIdentifier, null, Singleton<RoomLoadingHelper>.Instance.assetBundleLoadMode);
            }

            // After EnterRoom, clear the open-address so the next reset/network drop
            // doesn't trigger an infinite retry loop on a broken room URL.
            Singleton<RoomLoadingHelper>.Instance.loadRoomOnStartup = false;

            // Fallback: if load failed, clear room state and fall back to startroom.
            if (!loadingSuccessful)
            {
                // Clearing every target field keeps GetCurrentRoomInfo and ReloadRoomRoutine from
                // pointing at the room that failed to load.
                Debug.LogWarning("RoomController: Room load failed — clearing target room state and falling back to startroom.");
                Singleton<RoomLoadingHelper>.Instance.workspaceIdentifier = null;
                Singleton<RoomLoadingHelper>.Instance.locationIdentifier = null;
                Singleton<RoomLoadingHelper>.Instance.asset_bundle_identifier = null;
                Singleton<RoomLoadingHelper>.Instance.networkRoomName = null;
                Singleton<RoomLoadingHelper>.Instance.sessionSuffix = null;
                Singleton<RoomLoadingHelper>.Instance.spawnLocation = null;
                InStartroom = true;
                yield return LoadStartRoomRoutine();
                // The gate opens once the startroom is loaded and the player placed, before the
                // menu appears.
                ReleaseMovementGate();
                yield return startMenu.ShowStartOrMainMenu();
            }
        }
        else
        {
            // Check if we have an ini or schema "PlayInEvent" setting
            if (Singleton<CustomizationLoader>.Instance.customizationSetting.autoEnterCampus && (LocalPlayer.IsEventParticipant || LocalPlayer.IsEventModerator))
            {
                // Skip Loading Startroom for event participants
                // Allow for guests to use deep link into event specific rooms
                LocalPlayer.HasLoggedIn = true;
                // EnterCampus only starts its own coroutine, so this routine finishes right away.
                // Start's finally then releases the gate while the campus choice may still be
                // pending.
                EnterCampus();
            }
            else
            {
                // Load start room immediately (so it is in the background behind the registration panels)
                InStartroom = true;
                // Loaded first so the startroom sits behind the start or main menu shown next.
                yield return LoadStartRoomRoutine();
                ReleaseMovementGate();
                Debug.Log("ShowStartOrMainMenu");
                yield return startMenu.ShowStartOrMainMenu();
            }
        }

        // Checked after the room decision, so the warning appears in whichever room ended up
        // loaded.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            Debug.Log("Internet connection not available");
            infoPopup.ShowText("No internet connection available.", 5);
        }
        else
        {
            Debug.Log("Internet connection present.");
        }
    }

    /// <summary>
    /// The PlayerPrefs startroom applies only when useSpacesPlatform is set and the key exists;
    /// otherwise the customization setting's startRoom is used.
    /// </summary>
    public string GetStartroomAssetBundleName()
    {
        CustomizationSetting customizationSetting = Singleton<CustomizationLoader>.Instance.customizationSetting;

        if (customizationSetting.useSpacesPlatform && PlayerPrefs.HasKey("Spaces.StartRoomAssetBundleName"))
        {
            return PlayerPrefs.GetString("Spaces.StartRoomAssetBundleName");
        }

        return customizationSetting.startRoom;
    }

    /// <summary>
    /// The name key, not the mode key, decides whether PlayerPrefs applies. If the name exists but
    /// no mode is stored, value 0 is cast to LoadMode.
    /// </summary>
    public AssetBundleLoader.LoadMode GetStartroomAssetBundleLoadMode()
    {
        CustomizationSetting customizationSetting = Singleton<CustomizationLoader>.Instance.customizationSetting;

        if (customizationSetting.useSpacesPlatform && PlayerPrefs.HasKey("Spaces.StartRoomAssetBundleName"))
        {
            return (AssetBundleLoader.LoadMode)PlayerPrefs.GetInt("Spaces.StartRoomLoadMode", 0);
        }

        return customizationSetting.startRoomLoadMode;
    }

    /// <summary>
    /// Loads the startroom with the same two loaders as EnterRoutine, but with no network
    /// connection, no learning-record wait and no camera cleanup.
    /// </summary>
    private IEnumerator LoadStartRoomRoutine()
    {
        SpacesHelper.NotifyRoomLoadingStarted();
        ShowLoadMessage("Loading startroom...", "Startroom");

        // While set, this blocks EnterRoutine and ReloadStartRoomIfNecessary.
        isLoading = true;
        startRoom = GetStartroomAssetBundleName();
        startRoomAssetBundleLoadMode = GetStartroomAssetBundleLoadMode();

        if (startRoomAssetBundleLoadMode == AssetBundleLoader.LoadMode.BuiltIn)
        {
            yield return StartCoroutine(LoadLocalRoomRoutine(startRoom));
        }
        else
        {
            yield return StartCoroutine(LoadSceneFromAssetBundle(startRoom, startRoomAssetBundleLoadMode));
        }

        ShowLoadMessage(null);

        isLoading = false;

        // The backup floor is turned off only after a successful load. Without a spawner, both the
        // floor change and the repositioning are skipped.
        if (playerSpawner != null)
        {
            if(loadingSuccessful)
            {
                BackupFloorPlane.SetActive(false);
            }
            playerSpawner.SetPlayerToStartPosition();
        }
        
        OnStartroomLoaded?.Invoke();

        SpacesHelper.NotifyRoomFullyLoaded();
    }

    public void ReloadStartRoomIfNecessary()
    {
        // Requires both PlayerPrefs keys and no load in progress. It reloads only when the stored
        // name or mode differs from what was loaded, e.g. stored mode 2 against a loaded mode 1.
        // GotoStartroom here also drops any pending room target.
        if (InStartroom && !isLoading && PlayerPrefs.HasKey("Spaces.StartRoomAssetBundleName") && PlayerPrefs.HasKey("Spaces.StartRoomLoadMode"))
        {
            if (startRoom != PlayerPrefs.GetString("Spaces.StartRoomAssetBundleName") || ((int)startRoomAssetBundleLoadMode != PlayerPrefs.GetInt("Spaces.StartRoomLoadMode")))
            {
                Debug.Log("Startroom has changed with new content in ContentListManager. Reloading!", this);

                GotoStartroom();
            }
        }
    }

    /// <summary>
    /// A null or empty message hides the loading panel; any other text shows it.
    /// </summary>
    void ShowLoadMessage(string msg, string roomName = null)
    {
        if(msg != null && msg.Length > 0)
        {
            loadingRoomUI.SetActive(true);
            messageText.text = msg;
        }
        else
        {
            loadingRoomUI.SetActive(false);
        }
    }

    /// <summary>
    /// Picks the session suffix. With useEventGrouping, a non-empty event room token becomes the
    /// suffix and the sessionSuffix argument is ignored; without it, a non-empty sessionSuffix is
    /// used. Only the default path with no suffix records a recent visit.
    /// </summary>
    public void EnterLocation(string location_identifier, bool multiUser, string sessionSuffix = null, bool useEventGrouping = false)
    {
        if(useEventGrouping)
        {
            // Check for "event_room_token" set on the user.
            // Special logic required to send event participants to a specific instance of a room.
            if (LocalPlayer.IsEventUser && 
                Singleton<LocalPlayer>.Instance.LocalAppUser.event_user.event_room_token != null && 
                Singleton<LocalPlayer>.Instance.LocalAppUser.event_user.event_room_token != "")
            {
                // Use a specific room instance with network name: OrgRoomPrefix-LocationIdentifier---OrgIdentifier-EventRoomInstance(Hash)
                string sessionToken = Singleton<LocalPlayer>.Instance.LocalAppUser.event_user.event_room_token;
                Debug.Log("EnterRoom found event_room_token. Sending user to their predetermined room instance: " + sessionToken);
                EnterRoom(location_identifier, AssetBundleLoader.LoadMode.OnlinePlatform, multiUser, null, sessionToken);
                return; // Do NOT run the default EnterRoom below.
            }
        } else
        {
            if(sessionSuffix != null && sessionSuffix != "")
            {
                Debug.Log("EnterLocation("+ location_identifier + " multiUser: "+ multiUser + ", sessionSuffix: "+sessionSuffix + ")");
                EnterRoom(location_identifier, AssetBundleLoader.LoadMode.OnlinePlatform, multiUser, null, sessionSuffix);
                return;
            }

        }

        // The visit is stored under the content list's location name, or under the raw identifier
        // when no entry matches.
        RecentVisitsStore.Record("content", location_identifier, LookupContentName(location_identifier));
        EnterRoom(location_identifier, AssetBundleLoader.LoadMode.OnlinePlatform, multiUser);
    }

    public void EnterRoom(string location_or_assetbundle_identifier, AssetBundleLoader.LoadMode assetBundleLoadMode, bool multiUser, string spawnLocation = null, string sessionSuffix = null)
    {
        Debug.Log("EnterRoom, Location_or_AssetBundle_Identifier: " + location_or_assetbundle_identifier + ", LoadMode: " + assetBundleLoadMode);

        // The name is built as prefix-identifier, then ---org when an org exists, then -suffix.
        // Example: prefix P, identifier loc1, org o9, suffix s2 gives P-loc1---o9-s2. With no org
        // and no suffix it is P-loc1.
        string networkRoomName = Singleton<CustomizationLoader>.Instance.customizationSetting.networkRoomPrefix + "-" + location_or_assetbundle_identifier;
        string orgIdentifier = LocalPlayer.GetOrgIdentifier();

        // Include the organization identifier in network room name to keep user only rooms separate per organization
        if (!string.IsNullOrEmpty(orgIdentifier))
            networkRoomName += "---" + orgIdentifier;

        if (!string.IsNullOrEmpty(sessionSuffix))
            networkRoomName += "-" + sessionSuffix;

        Debug.Log("EnterRoom, actual NetworkRoomName: " + networkRoomName);

        Debug.Log("  -- Save target location and initiate reload ");

        // Nothing loads here. The target is stored in the helper, workspaceIdentifier is cleared
        // so StartRoutine takes the location branch, and loadRoomOnStartup makes the next Start
        // enter this room.
        Singleton<RoomLoadingHelper>.Instance.networkRoomName = networkRoomName;
        Singleton<RoomLoadingHelper>.Instance.locationIdentifier = location_or_assetbundle_identifier;
        Singleton<RoomLoadingHelper>.Instance.assetBundleLoadMode = assetBundleLoadMode;

        Singleton<RoomLoadingHelper>.Instance.workspaceIdentifier = null;
        Singleton<RoomLoadingHelper>.Instance.loadRoomOnStartup = true;
        Singleton<RoomLoadingHelper>.Instance.spawnLocation = spawnLocation;
        Singleton<RoomLoadingHelper>.Instance.isMultiUser = multiUser;
        Singleton<RoomLoadingHelper>.Instance.sessionSuffix = sessionSuffix;

        // Passing true keeps loadRoomOnStartup set and skips the startroom visit record.
        GotoStartroom(true);
    }

    /// <summary>
    /// Leaves the asset bundle id null, so EnterWorkspaceRoutine fetches it from the platform.
    /// </summary>
    public void EnterWorkspace(string workspace_identifier, bool multiUser)
    {
        EnterWorkspace(workspace_identifier, null, multiUser);
    }


    public void EnterWorkspace(string workspace_identifier, string asset_bundle_identifier, bool multiUser)
    {
        // Also set on this instance, unlike in EnterRoom. After the reload, StartRoutine takes the
        // helper's value.
        isMultiUser = multiUser;
        Debug.Log("EnterWorkspace, workspace_identifier: " + workspace_identifier + ", asset_bundle_identifier: " + asset_bundle_identifier);

        Debug.Log("  -- Save target location and inítiate reload ");
        // networkRoomName is cleared because EnterWorkspaceRoutine builds its own ws- name.
        // locationIdentifier is cleared so no location data is left from an earlier target.
        Singleton<RoomLoadingHelper>.Instance.networkRoomName = null;
        Singleton<RoomLoadingHelper>.Instance.workspaceIdentifier = workspace_identifier;
        Singleton<RoomLoadingHelper>.Instance.locationIdentifier = null;
        Singleton<RoomLoadingHelper>.Instance.asset_bundle_identifier = asset_bundle_identifier;

        Singleton<RoomLoadingHelper>.Instance.loadRoomOnStartup = true;
        Singleton<RoomLoadingHelper>.Instance.isMultiUser = multiUser;

        Singleton<RoomLoadingHelper>.Instance.sessionSuffix = null;

        // The user's event campus workspace is recorded as type campus with the fixed name Campus;
        // other workspaces use their listed name.
        string type = IsCampusWorkspace(workspace_identifier) ? "campus" : "workspace";
        string name = type == "campus" ? "Campus" : LookupWorkspaceName(workspace_identifier);
        RecentVisitsStore.Record(type, workspace_identifier, name, asset_bundle_identifier);

        GotoStartroom(true);
    }

    /// <summary>
    /// Returns false when there is no event user or no campus id, so an empty workspace id never
    /// counts as the campus.
    /// </summary>
    static bool IsCampusWorkspace(string workspace_identifier)
    {
        var eventUser = Singleton<LocalPlayer>.Instance?.LocalAppUser?.event_user;
        if (eventUser == null)
            return false;

        string campusId = eventUser.event_campus_workspace_identifier;
        return !string.IsNullOrEmpty(campusId) && campusId == workspace_identifier;
    }

    /// <summary>
    /// Linear search returning the first entry with the same identifier and a non-empty name. It
    /// falls back to the identifier when the manager, the list or a match is missing.
    /// </summary>
    static string LookupWorkspaceName(string workspace_identifier)
    {
        if (ContentListManager.instance != null)
        {
            var list = ContentListManager.instance.GetWorkspacesList();
            if (list != null)
            {
                foreach (var ws in list)
                {
                    if (ws != null && ws.identifier == workspace_identifier && !string.IsNullOrEmpty(ws.name))
                        return ws.name;
                }
            }
        }
        return workspace_identifier;
    }

    /// <summary>
    /// Matches either the content identifier or its asset bundle name, since EnterRoom accepts both
    /// as location_or_assetbundle_identifier.
    /// </summary>
    static string LookupContentName(string location_identifier)
    {
        if (ContentListManager.instance != null)
        {
            var list = ContentListManager.instance.GetContentList();
            if (list != null)
            {
                foreach (var c in list)
                {
                    if (c != null && (c.identifier == location_identifier || c.assetBundleName == location_identifier)
                        && !string.IsNullOrEmpty(c.locationName))
                        return c.locationName;
                }
            }
        }
        return location_identifier;
    }

    private IEnumerator EnterWorkspaceRoutine(string workspace_identifier, string asset_bundle_identifier)
    {

        if (string.IsNullOrEmpty(asset_bundle_identifier))
        {
            Debug.Log("Fetching AssetBundleIdentifier for workspace: " + workspace_identifier);
            // The callback writes the captured local asset_bundle_identifier. The WaitUntil below
            // makes sure it is read only after the request completes.
            var req = SpacesPlatformClient.instance.GetSingleWorkspaceInfo((msg) => {
                if (msg.workspace != null)
                {
                    asset_bundle_identifier = msg.workspace.asset_bundle_identifier;
                }
            }, null, workspace_identifier);

            yield return new WaitUntil(() => req.isDone);

            // Fails on any status other than 200, or when no id came back. The message shows for
            // three seconds and the routine ends without loading and without touching
            // loadingSuccessful.
            if (req.webRequest.responseCode != 200 || string.IsNullOrEmpty(asset_bundle_identifier))
            {
                Debug.LogWarning("Failed to fetch AssetBundleIdentifier for Workspace: " + workspace_identifier);
                ShowLoadMessage("<color=red>Loading room failed!</color>");
                yield return new WaitForSeconds(3);
                ShowLoadMessage(null);
                yield break;
            }
            else
            {
                Debug.Log("Got AssetBundleIdentifier: " + asset_bundle_identifier);
            }
        }

        Debug.Log("Workspace Identifier: " + workspace_identifier);

        // Workspace w42 uses network room ws-w42, with no prefix or org part. The workspace id is
        // passed so the learning-record preload is keyed by it.
        yield return EnterRoutine("ws-" + workspace_identifier, asset_bundle_identifier, workspace_identifier, AssetBundleLoader.LoadMode.Workspace);

        if (loadingSuccessful)
        {
            WorkspaceController.Instance.workspaceIdentifier = workspace_identifier;

            // Spawn and load Workspace State from Backend
            if (FindObjectOfType<WorkspaceSyncer>() == null)
            {
                // A client that already finds a WorkspaceSyncer in the scene skips both the spawn
                // and loading the saved state.
                Debug.Log("Restore Workspace state");
                FindObjectOfType<NetworkRunner>().Spawn(WorkspaceSyncerPrefab);

                WorkspaceController.Instance.LoadOnline();
            }
        }
    }

    private IEnumerator EnterRoutine(string networkRoomName, string locationIdentifier, string workspaceIdentifier, AssetBundleLoader.LoadMode assetBundleLoadMode)
    {
        Debug.Log("EnterRoutine, NetworkRoom: " + networkRoomName + ", LocationIdentifier: " + locationIdentifier + ", WorkspaceIdentifier: " + workspaceIdentifier);

        // Guards against overlapping loads. The second call only logs and returns, leaving
        // loadingSuccessful unchanged for its caller.
        if (isLoading)
        {
            Debug.LogWarning("RoomController Enter called twice, isLoading already!");
            yield break;
        }

        // Leaves any previous network room and raises OnRoomLeft before isLoading is set.
        LeaveRoom();

        isLoading = true;

        OnStartLoading?.Invoke();
        SpacesHelper.NotifyRoomLoadingStarted();

        // Preload Learning Data
        Debug.Log("RoomController: Start LearningRecordCache preload");
        var preloadDone = false;
        // Keyed by the workspace id for workspaces and by the location id otherwise. Both
        // callbacks set preloadDone, so a failed preload still lets loading continue; the wait
        // below ends only when one of them runs.
        LearningRecordCache.Preload((assetBundleLoadMode == AssetBundleLoader.LoadMode.Workspace) ? workspaceIdentifier : locationIdentifier, () =>
        {
            Debug.Log("RoomController: Cache Preload done.");
            preloadDone = true;
        }, (string err) =>
        {
            Debug.LogWarning("LearningRecord preload failed: " + err);
            preloadDone = true;
        });

        yield return new WaitUntil(() => preloadDone);
        // Captured before the room scene loads, so any event systems the room brings in are the
        // ones disabled later.
        var eventSystemToKeep = UnityEngine.EventSystems.EventSystem.current;
        if (assetBundleLoadMode == AssetBundleLoader.LoadMode.BuiltIn)
        {
            yield return StartCoroutine(LoadLocalRoomRoutine(locationIdentifier));
        }
        else
        {
            yield return StartCoroutine(LoadSceneFromAssetBundle(locationIdentifier, assetBundleLoadMode));
        }

        yield return null; // to wait for awake of the loaded scenes

        // On failure the player stays where they are and InStartroom is left unchanged. isLoading
        // is reset so a later enter can run.
        if (!loadingSuccessful)
        {
            ShowLoadMessage("<color=red>Loading room failed!</color>");
            yield return new WaitForSeconds(3);
            ShowLoadMessage(null);

            isLoading = false;
            yield break;
        }

        InStartroom = false;

        // BackupFloorPlane must be assigned, since it is deactivated unconditionally here.
        BackupFloorPlane.SetActive(false);

        UnityEngine.SceneManagement.Scene rootScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        // Only root objects of the active scene are checked, and the whole root object is
        // destroyed, not just its camera. GetComponentInChildren without includeInactive skips
        // inactive children, so disabled cameras survive.
        foreach (GameObject go in rootScene.GetRootGameObjects())
        {
            // Destroy all cameras in the new scene, since we have the connected XR Rig
            Camera camera = go.GetComponentInChildren<Camera>();
            if (camera != null)
            {
                Debug.LogWarning("Found Camera on GameObject: " + go.name + ", destroying it!");
                UnityEngine.Object.Destroy(go);
            }
        }

        // Position player
        if (Singleton<RoomLoadingHelper>.Instance.spawnLocation != null)
        {
            // GameObject.Find matches by name and only finds active objects. When nothing matches,
            // the player goes to the spawner's start position instead.
            GameObject spawnLocationInScene = GameObject.Find(Singleton<RoomLoadingHelper>.Instance.spawnLocation);
            if (spawnLocationInScene != null)
            {
                TeleportController.TeleportPlayerTo(spawnLocationInScene.transform);
                // Besides teleporting there, the spawn point's pose is handed to the spawner.
                playerSpawner.RecordSpawnPose(new Pose(spawnLocationInScene.transform.position, spawnLocationInScene.transform.rotation));
            }
            else
            {
                playerSpawner.SetPlayerToStartPosition();
            }
        }
        else
        {
            playerSpawner.SetPlayerToStartPosition();
        }

        // Placement is done, so this instance's share of the transition counter is released before
        // the UI and network steps.
        ReleaseMovementGate();

        // Close all Menus
        startMenu.CloseMainMenu();

        // Show the help first time UI only one time for the absolute first login, and when upgrading. Or for guests.
        if (LocalPlayer.IsGuest || !PlayerPrefs.GetString("NeetToShowHelpUI").Equals(LocalPlayer.LocalUserUuid))
        {
            // Guests see the help on every room entry because their uuid is never stored. Others
            // see it when the stored uuid differs: stored u1 with current user u2 shows the help
            // and stores u2.
            if (!LocalPlayer.IsGuest)
            {
                PlayerPrefs.SetString("NeetToShowHelpUI", LocalPlayer.LocalUserUuid);
            }

            firstTimeUserHelpUI.Open();
        }


        if (desktopCanvas)
            desktopCanvas.SetActive(false);

        OnSceneLoaded?.Invoke();

        // Fusion Connection, MultiUser and Single User
        if (global::Spaces.Common.SpacesConfig.OfflineMode || !isMultiUser)
        {
            Debug.Log(this.name + " Spaces SinlgeUser / Offline mode, NOT connecting to Network", this);
            // A FusionVoiceClient must be present. Disabling it keeps voice from connecting in
            // single-user or offline mode.
            FindAnyObjectByType<FusionVoiceClient>().enabled = false; // Disable FusionVoiceClient connecting

            // We still start up the FusionConnectionManage to have synchronized Spin of the scene (e.g. Wheatherball Cloud rotation etc)
            // ... but not join any room
            FusionConnectionManager connectionManager = FindObjectOfType<FusionConnectionManager>();
            connectionManager.mode = Fusion.GameMode.Single;
            // Connect runs as a fire-and-forget UniTask, and completion is detected below by
            // polling the runner.
            connectionManager.Connect().AsUniTask().Forget();

            // Wait for connection to be fully established
            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            float startTime = Time.time;
            // Waits until the runner is running or 30 seconds pass. After a timeout, loading
            // continues with no further check.
            yield return new WaitUntil(() => runner.IsRunning || (Time.time - startTime > 30));
            Debug.Log("Fusion Connected in Single User Mode!");

            yield return null;

            // NetworkObjects placed in a bundle-loaded scene are registered with the runner here;
            // built-in scenes skip this step.
            if(assetBundleLoadMode != AssetBundleLoader.LoadMode.BuiltIn)
            {
                Debug.Log("Registering NetworkObjects for dynamically loaded scene.");
                var networkObjects = FindNetworkObjects(UnityEngine.SceneManagement.SceneManager.GetActiveScene());
                Dictionary<Guid, NetworkObject> sceneObjects = new Dictionary<Guid, NetworkObject>();
                foreach (var networkObject in networkObjects)
                {
                    // Dictionary.Add throws if two objects share a NetworkGuid, which would end
                    // this coroutine before the room is reported as loaded.
                    sceneObjects.Add(networkObject.NetworkGuid, networkObject);
                    Debug.Log("Add scene object " + networkObject.name);
                }
                runner.RegisterSceneObjects(sceneObjects.Values);
            }


            // Disable all but the current created EventSystem
            foreach (UnityEngine.EventSystems.EventSystem eventSystem in FindObjectsOfType<UnityEngine.EventSystems.EventSystem>())
            {
                // Deactivates the whole GameObject of every other EventSystem, leaving only the
                // one that was current before the load.
                if(eventSystem != eventSystemToKeep) {
                    Debug.Log("Roomcontroller: disabling eventSystem", eventSystem);
                    eventSystem.gameObject.SetActive(false);
                }

            }

            OnNewRoomLoaded?.Invoke();
            // Single-user rooms report the name with -single appended, e.g. P-loc1-single, and
            // OnNewRoomLoaded above always fires for them.
            OnRoomLoaded?.Invoke(networkRoomName + "-single");
            SpacesHelper.NotifyRoomFullyLoaded();
        }
        else // Multiuser mode
        {
            yield return new WaitForSeconds(1);

            Debug.Log("Fusion Connecting...");
            infoPopup.ShowText("Connecting...", 1);

            // Configure FusionConnectionManager
            FusionConnectionManager connectionManager = FindObjectOfType<FusionConnectionManager>();

            // Use overriden NetworkRoomName
            if (overrideNetworkRoomName != null && overrideNetworkRoomName.Length > 0)
            {
                // The override replaces only the session name; OnRoomLoaded below still receives
                // networkRoomName.
                connectionManager.roomName = overrideNetworkRoomName;
            }
            else
            {
                connectionManager.roomName = networkRoomName;
            }

            // Connect to Network Room
            connectionManager.Connect().AsUniTask().Forget();

            // Wait for connection to be fully established
            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            float startTime = Time.time;
            // Success here means connected to the server, not merely running. The wait gives up
            // after 30 seconds.
            yield return new WaitUntil(() => (runner.IsConnectedToServer || (Time.time - startTime > 30)));

            // Check if join failed
            if (runner.IsConnectedToServer == false)
            {
                Debug.LogWarning("Timeout while trying to connect.");
                // Show message to user
                InfoPopup _infoPopup = FindObjectOfType<InfoPopup>();
                if (_infoPopup != null)
                {
                    _infoPopup.ShowText("Connection failed!", 10);
                }
                yield return new WaitForSeconds(3);

                // GotoStartroom without keepTargetRoom clears loadRoomOnStartup, so the next Start
                // lands in the startroom instead of retrying this room.
                GotoStartroom();
                yield break;
            }

            // We are connected, let's wait for the other players to join in scene too.
            Debug.Log("Fusion Connected! Room name: " + connectionManager.roomName);
            Debug.Log("We're player No.: " + runner.SessionInfo.PlayerCount);
            // PlayerCount includes this client, so a count of 1 means nobody else was in the
            // session when it joined.
            isFirstUser = runner.SessionInfo.PlayerCount == 1;

            if (isFirstUser) {
                Debug.Log("First user!");
            }

            //Register dynamically loaded room content assetbundle NetworkObjects
            if (assetBundleLoadMode != AssetBundleLoader.LoadMode.BuiltIn)
            {

                Debug.Log("Registering NetworkObjects for dynamically loaded scene.");
                var networkObjects = FindNetworkObjects(UnityEngine.SceneManagement.SceneManager.GetActiveScene());
                Dictionary<Guid, NetworkObject> sceneObjects = new Dictionary<Guid, NetworkObject>();
                foreach (var networkObject in networkObjects)
                {
                    sceneObjects.Add(networkObject.NetworkGuid, networkObject);
                    Debug.Log("Add scene object " + networkObject.name);
                }
                runner.RegisterSceneObjects(sceneObjects.Values);
            }

            // Wait a little bit longer for all scene objects to spawn
            yield return new WaitForSeconds(1 + UnityEngine.Random.value);

            // Now NetworkSceneObjects should be spawned.
            // Spawn Scene Note Handler
            if (FindObjectsOfType<FusionSyncvarSyncer>().Length == 0)
            {
                // The first client to find no FusionSyncvarSyncer spawns one. The random part of
                // the preceding 1 to 2 second wait lowers the odds that two clients joining
                // together both find none.
                runner.Spawn(SyncvarSyncerPrefab);
            }

            // Disable all but the current created EventSystem
            foreach (UnityEngine.EventSystems.EventSystem eventSystem in FindObjectsOfType<UnityEngine.EventSystems.EventSystem>())
            {
                if (eventSystem != eventSystemToKeep)
                {
                    Debug.Log("Roomcontroller: disabling eventSystem", eventSystem);
                    eventSystem.gameObject.SetActive(false);
                }
            }

            // Notify the System to Load things, like Content, etc...
            if(isFirstUser)
                OnNewRoomLoaded?.Invoke();
            // OnRoomLoaded and the fully-loaded notice reach every client, while OnNewRoomLoaded
            // above fires only for the first user.
            OnRoomLoaded?.Invoke(networkRoomName);
            SpacesHelper.NotifyRoomFullyLoaded();

            // The watchdog runs until the connection drops or GotoStartroomRoutine stops it.
            connectionWatchdogRoutine = StartCoroutine(ConnectionWatchdog(runner));
        }

        // Reached by the single-user path and by a successful multiuser join. The early exits
        // either reset isLoading themselves or hand over to GotoStartroom.
        isLoading = false;
    }

    /// <summary>
    /// Returns the scene-placed NetworkObjects under every root of the given scene, including
    /// inactive children. It keeps those active in the hierarchy or flagged as activated by user.
    /// The buffer list is reused for each root, and a fresh result list is returned.
    /// </summary>
    public List<NetworkObject> FindNetworkObjects(UnityEngine.SceneManagement.Scene scene) {
        // Gets the root game objects in the specified scene.
        GameObject[] rootGameObjects = scene.GetRootGameObjects();

        // Create a list to store the NetworkObject instances.
        List<NetworkObject> networkObjects = new List<NetworkObject>();
        List<NetworkObject> activeSceneNetworkObjects = new List<NetworkObject>();

        // Iterate through the root game objects and get the NetworkObject components.
        foreach (GameObject go in rootGameObjects) {
            networkObjects.Clear();
            go.GetComponentsInChildren<NetworkObject>(true, networkObjects);
            foreach (NetworkObject networkObject in networkObjects) {
                if (networkObject.Flags.IsSceneObject())
                {
                    if(networkObject.gameObject.activeInHierarchy || networkObject.Flags.IsActivatedByUser())
                    {
                        activeSceneNetworkObjects.Add(networkObject);
                    }
                }
            }
        }

        // Return the list of NetworkObject instances.
        return activeSceneNetworkObjects;
    }


    /// <summary>
    /// Reports its outcome only through loadingSuccessful. It is false when the bundle is missing
    /// or holds no scene, and true once the new scene is active and the old scene's objects and
    /// bundles have been released.
    /// </summary>
    private IEnumerator LoadSceneFromAssetBundle(string assetBundleIdentifier, AssetBundleLoader.LoadMode assetBundleLoadMode)
    {
        AssetBundleLoader loader = GetComponent<AssetBundleLoader>();

        ShowLoadMessage("Downloading...");
        AssetBundle newPrefabAssetBundle = null;

        ShowLoadMessage("Downloading...");
        // Progress text from the loader replaces the loading message while the download runs.
        loader.LoadAssetBundle(assetBundleIdentifier, (string msg) => {
            ShowLoadMessage(msg);
        }, assetBundleLoadMode);
        yield return new WaitUntil(() => loader.isDone);
        ShowLoadMessage("Preparing Scene...");
        AssetBundle newRoomAssetBundle = loader.loadedAssetBundle;

        if (newRoomAssetBundle == null)
        {
            Debug.LogError("AssetBundle (" + assetBundleIdentifier + ") loading for scene loading failed!");
            loadingSuccessful = false;
            yield break;
        }

        // Only streamed scene bundles can be loaded as scenes.
        if (!newRoomAssetBundle.isStreamedSceneAssetBundle)
        {
            Debug.LogError("AssetBundle is not a StreamedSceneAssetBundle!");
            loadingSuccessful = false;
            yield break;
        }

        // Get the only Scene in the AssetBundle
        string[] scenePaths = newRoomAssetBundle.GetAllScenePaths();
        // Only the first scene path is used, so a bundle with several scenes loads just that one.
        string newSceneName = System.IO.Path.GetFileNameWithoutExtension(scenePaths[0]);

        // Load asyncronous the new Scene "additive"
        Debug.Log("Loading additional scene: " + newSceneName);

        // Load an empty scene to merge any other scene into
        var emptyScene = UnityEngine.SceneManagement.SceneManager.CreateScene("Empty Scene");
        // GameObjects created while this empty scene is active land in it rather than in the old
        // room. MergeScenes below moves them into the new room scene and unloads the empty scene.
        UnityEngine.SceneManagement.SceneManager.SetActiveScene(emptyScene);

        ShowLoadMessage(null);

        // OnRoomLeaving fires before the fade begins, while the old room is still loaded.
        OnRoomLeaving?.Invoke();
        Pritatec.SYLERIX_ScreenFader fader = FindObjectOfType<Pritatec.SYLERIX_ScreenFader>();
        if(fader != null) {
            // The fade-out is shortened to half a second and awaited plus one frame. fadeDuration
            // goes back to 1 second for the fade-in at the end.
            fader.fadeDuration = 0.5f;
            fader.FadeOut();
            yield return new WaitForSeconds(0.5f);
            yield return null;
            fader.fadeDuration = 1.0f;
        }

        // Loaded additively, so objects in the already loaded main scene stay.
        AsyncOperation asyncLoadScene = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(newSceneName, UnityEngine.SceneManagement.LoadSceneMode.Additive);

        while (!asyncLoadScene.isDone)
            yield return null;

        UnityEngine.SceneManagement.Scene newScene = UnityEngine.SceneManagement.SceneManager.GetSceneByName(newSceneName);
        UnityEngine.SceneManagement.SceneManager.SetActiveScene(newScene);

        // MergeScenes moves the empty scene's objects into the new scene and unloads the empty
        // scene.
        UnityEngine.SceneManagement.SceneManager.MergeScenes(emptyScene, newScene);

        // Only root objects are destroyed; the old scene itself is not unloaded here.
        if (currentRoomScene != null) {
            Debug.Log("Destroying all rootObjects in old scene.");
            // Destroy all rootObjects of the old scene
            foreach (var go in UnityEngine.SceneManagement.SceneManager.GetSceneByName(currentRoomScene).GetRootGameObjects()) {
                Destroy(go);
            }
        }

        // Bundles are unloaded only after the new scene is active and the old objects are queued
        // for destruction. Unload(true) also unloads assets loaded from those bundles.
        UnloadAssetBundles();

        // new Scene is active & completely loaded in, set new Asset Bundle to the back handle
        prefabAssetBundle = newPrefabAssetBundle;
        roomAssetBundle = newRoomAssetBundle;
        currentRoomScene = newSceneName;
        loadingSuccessful = true;

        yield return null; // Wait to fill LightProbes with Data
        LightProbes.TetrahedralizeAsync();

        if (fader != null)
        {
            fader.FadeIn();
        }
    }

    /// <summary>
    /// Loads a built-in scene by name. Unlike the bundle path, it creates no empty scene, does not
    /// fade, does not raise OnRoomLeaving and leaves prefabAssetBundle alone.
    /// </summary>
    private IEnumerator LoadLocalRoomRoutine(string sceneName)
    {
        // Set false up front, so every early exit reports failure.
        loadingSuccessful = false;

        // Fire-and-forget preload keyed by the current room's identifier. GetCurrentRoomInfo
        // returns null in the startroom, so null is passed then, and nothing waits for the
        // preload.
        LearningRecordCache.Preload(GetCurrentRoomInfo()?.identifier, null, (string err) =>
        {
            Debug.LogWarning("LearningRecord preload failed: " + err);
        });


        Debug.Log("Loading additional scene: " + sceneName);

        AsyncOperation asyncLoadScene = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName, UnityEngine.SceneManagement.LoadSceneMode.Additive);
        // LoadSceneAsync returns null when the scene name cannot be loaded, which ends the routine
        // with loadingSuccessful false.
        if (asyncLoadScene == null)
            yield break;

        while (!asyncLoadScene.isDone)
        {
            yield return null;
        }

        UnityEngine.SceneManagement.SceneManager.SetActiveScene(UnityEngine.SceneManagement.SceneManager.GetSceneByName(sceneName));

        if (currentRoomScene != null)
        {
            Debug.Log("Destroying all rootObjects in old scene.");
            // Destroy all rootObjects of the old scene
            foreach (var go in UnityEngine.SceneManagement.SceneManager.GetSceneByName(currentRoomScene).GetRootGameObjects())
            {
                Destroy(go);
            }
        }

        // If new Scene is active & completely loaded in, set new Asset Bundle to the back handle
        if (roomAssetBundle != null)
            roomAssetBundle.Unload(true);

        yield return null; // wait for scene awake for Tetrahedronize to work
        LightProbes.TetrahedralizeAsync();


        // Recorded only after success, so a failed load keeps the previous scene as the one to
        // clear next time.
        currentRoomScene = sceneName;
        loadingSuccessful = true;
    }

    /// <summary>
    /// Only an online multiuser session is left here: the tracking submission, the disconnect and
    /// clearing the workspace id. The identity and pooled-component flushes and OnRoomLeft run in
    /// every case.
    /// </summary>
    private void LeaveRoom()
    {
        if (!global::Spaces.Common.SpacesConfig.OfflineMode && isMultiUser)
        {
            if (Singleton<LocalPlayer>.Instance.IsTalritroUser) {
                TalritroTrackingProvider.SubmitLeaveRoom();
            }

            // disconnect from current connection
            FusionConnectionManager connectionManager = FindObjectOfType<FusionConnectionManager>();
            if (connectionManager != null)
            {
                connectionManager.Disconnect();
            }

            WorkspaceController.Instance.workspaceIdentifier = null;
        }

        SpacesNetworkIdentity.Flush();
        SpacesNetworkPooledComponent.Flush();

        // Notify the System to Unload things, like Content, etc...
        OnRoomLeft?.Invoke();
    }

    /// <summary>
    /// Unload(true) also unloads every asset loaded from the bundles. Callers run this after the
    /// new scene is in place or right before the main scene reloads.
    /// </summary>
    private void UnloadAssetBundles()
    {
        // Unload (from memory) all loaded asset bundles from before
        if (roomAssetBundle != null)
            roomAssetBundle.Unload(true);
        if (prefabAssetBundle != null)
            prefabAssetBundle.Unload(true);
    }

    public void GotoStartroom(bool keepTargetRoom = false)
    {
        Debug.Log("<color=purple>RoomController: Going to Startroom</color>");
        // Without keepTargetRoom, the pending target is dropped and a startroom visit is recorded.
        // EnterRoom and EnterWorkspace pass true so their stored target survives the reload.
        if (!keepTargetRoom)
        {
            Singleton<RoomLoadingHelper>.Instance.loadRoomOnStartup = false;
            RecentVisitsStore.Record(StartroomVisitId, StartroomVisitId, "Startraum");
        }

        // Order of execution NOT GUARANTEED, since coroutines are independent from each other and not serialized!
        if (startRoomLoadRoutine == null)
            startRoomLoadRoutine = StartCoroutine(GotoStartroomRoutine());
    }

    /// <summary>
    /// Saves a dirty workspace, fades out, leaves the network room, unloads bundles, destroys the
    /// runner and reloads Main_XR_Fusion. The transition counter stays raised for the whole
    /// routine.
    /// </summary>
    private IEnumerator GotoStartroomRoutine()
    {
        // Stopped first, so a connection drop during the transition cannot call GotoStartroom
        // again.
        if (connectionWatchdogRoutine != null)
        {
            StopCoroutine(connectionWatchdogRoutine);
            connectionWatchdogRoutine = null;
        }
        SpacesHelper.NotifyRoomLoadingStarted();
        // First send all dirty workspace content state (messages remaining) and close the session afterwards
        NetworkRunner runnerBeforeCheck = FindObjectOfType<NetworkRunner>();

        roomTransitionDepth++;
        try
        {
            // DirtyCheckRoutine completes before the dirty test below.
            yield return WorkspaceController.Instance.DirtyCheckRoutine();

            // For workspaces: persist any unsaved changes before leaving.
            // IsDirty is derived from networked state, so any client may detect and save.
            bool waitForSaving = false;
            try
            {
                // Saving needs a connected runner, the autoSaveWorkspaces setting and a dirty
                // workspace. Any exception here is logged, and the transition continues without
                // waiting for a save.
                if (runnerBeforeCheck != null && runnerBeforeCheck.IsConnectedToServer
                    && Singleton<CustomizationLoader>.Instance.customizationSetting.autoSaveWorkspaces
                    && WorkspaceController.Instance.WorkspaceIsDirty())
                {
                    Debug.Log("Workspace is dirty, Save.");
                    WorkspaceController.Instance.Save();
                    waitForSaving = true;
                }
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                waitForSaving = false;
            }

            // Hide help UI so it doesn't linger while the next room loads.
            FindObjectOfType<OnScreenHelp>()?.HideHelp();

            // Fade to black...
            OnRoomLeaving?.Invoke();
            Pritatec.SYLERIX_ScreenFader fader = FindObjectOfType<Pritatec.SYLERIX_ScreenFader>();
            if (fader != null)
            {
                fader.FadeOut();
                // Waits the fader's current fadeDuration before continuing.
                yield return new WaitForSeconds(fader.fadeDuration);
            }

            // The save wait comes after the fade, so saving and fading overlap. The wait ends once
            // IsSaving turns false.
            if (waitForSaving)
                yield return new WaitWhile(() => WorkspaceController.Instance.IsSaving);

            // Leave the room...
            Debug.Log("Leave Room");

            // Failures while leaving are logged but do not stop the scene reload.
            try
            {
                LeaveRoom();

                UnloadAssetBundles();

                if (runnerBeforeCheck != null)
                {
                    // The runner captured at the start is destroyed together with its GameObject.
                    Destroy(runnerBeforeCheck.gameObject);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            // Load our startroom
            Debug.Log("Load Scene: Main_XR_Fusion");
            // LoadScene without a mode replaces all loaded scenes, including room scenes that were
            // loaded additively.
            UnityEngine.SceneManagement.SceneManager.LoadScene("Main_XR_Fusion");
        }
        finally
        {
            // Clear handle so later transitions can start.
            startRoomLoadRoutine = null;
            // Runs right after LoadScene is requested, so the handle and counter are cleared
            // before the new scene starts.
            roomTransitionDepth--;
        }
    }

    public void ReloadRoom()
    {
        Debug.LogWarning("RoomController.ReloadRoom is not implemented yet!");
    }

    /// <summary>
    /// Re-enters the current room without a scene reload. It enters a workspace when
    /// WorkspaceController holds an id, and otherwise the location stored in the helper.
    /// EnterRoutine's isLoading guard still applies.
    /// </summary>
    public IEnumerator ReloadRoomRoutine()
    {
        // Reload Room from AssetBundle
        if (!string.IsNullOrEmpty(WorkspaceController.Instance.workspaceIdentifier))
        {
            Debug.Log("Reload Workspace!");
            yield return EnterWorkspaceRoutine(WorkspaceController.Instance.workspaceIdentifier, Singleton<RoomLoadingHelper>.Instance.asset_bundle_identifier);
        }
        else
        {
            Debug.Log("Reload Room?!");

            yield return EnterRoutine(Singleton<RoomLoadingHelper>.Instance.networkRoomName, Singleton<RoomLoadingHelper>.Instance.locationIdentifier, null, Singleton<RoomLoadingHelper>.Instance.assetBundleLoadMode);
        }
    }

    /// <summary>
    /// Returns immediately. The coroutine makes the campus choice and then goes through
    /// EnterWorkspace or EnterRoom, which means a scene reload.
    /// </summary>
    public void EnterCampus(string spawnLocation = null)
    {
        StartCoroutine(EnterCampusRoutine(spawnLocation));
    }

    private IEnumerator EnterCampusRoutine(string spawnLocation = null)
    {
        // Make sure we have the ua user available! It might need some seconds
        if (!LocalPlayer.IsGuest)
        {
            // Non-guests wait up to 10 seconds for the user record. After a timeout, the checks
            // below run on whatever user data is present.
            var req = Singleton<LocalPlayer>.Instance.FetchAppUpserFromBackend();
            float startTime = Time.time;
            yield return new WaitUntil(() => (req.isDone || (Time.time - startTime > 10)));
        }

        // Check for organization and campus id in UserProfile
        if (LocalPlayer.IsEventUser && 
            Singleton<LocalPlayer>.Instance.LocalAppUser.event_user.event_campus_workspace_identifier != null && 
            Singleton<LocalPlayer>.Instance.LocalAppUser.event_user.event_campus_workspace_identifier != "")
        {
            // Order of preference: the event user's campus workspace, then the organization campus
            // when useOrgCampus is on, then the campus bundle from the customization settings.
            // Every path enters in multiuser mode, and spawnLocation is not passed on the
            // workspace path.
            Debug.Log("Load Event Campus as Workspace");
            // Load workspace with network name prefix for workspaces and the event campus identifier
            EnterWorkspace(Singleton<LocalPlayer>.Instance.LocalAppUser.event_user.event_campus_workspace_identifier, 
                           Singleton<LocalPlayer>.Instance.LocalAppUser.event_user.event_campus_asset_bundle_identifier, true);
        }
        else if (Singleton<CustomizationLoader>.Instance.customizationSetting.useOrgCampus && LocalPlayer.GetCampusIdentifier() != null && LocalPlayer.GetCampusIdentifier() != "")
        {
            Debug.Log("Load Organization Campus defined in Backend.");
            string campus_identifier = LocalPlayer.GetCampusIdentifier();
            EnterRoom(campus_identifier, AssetBundleLoader.LoadMode.OnlinePlatform, true, spawnLocation);
        }
        else
        {
            Debug.Log("Load Campus defined in Customization Settings.");
            // Fallback to campus defined in Customization settings
            string campus_identifier = Singleton<CustomizationLoader>.Instance.customizationSetting.campusAssetBundleIdentifier;
            EnterRoom(campus_identifier, AssetBundleLoader.LoadMode.OnlinePlatform, true, spawnLocation);
        }

    }


    #region Unloading

    /// <summary>
    /// Only the room bundle is unloaded here; UnloadAssetBundles handles prefabAssetBundle.
    /// </summary>
    public void OnDestroy()
    {
        // Unload any loaded AssetBundle
        if (roomAssetBundle != null)
            roomAssetBundle.Unload(true);
    }

    #endregion

    /// <summary>
    /// FindObjectsOfType(true) also returns canvases on inactive objects. Only enabled screen-space
    /// overlay canvases are switched off, and the component is disabled, not the GameObject.
    /// </summary>
    public void DisableOverlayCanvases()
    {
        foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>(true))
        {
            if(canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                if(canvas.enabled)
                {
                    Debug.LogWarning("Disabling Overlay Canvas: " + canvas.gameObject.name, canvas);
                    canvas.enabled = false;
                }
            }
        }
    }

    /// <summary>
    /// Checks every 3.14 seconds, and because it is a do-while the first check comes after one
    /// wait. A destroyed runner compares equal to null and so counts as lost. After a 3 second
    /// notice it calls GotoStartroom, which drops the pending target.
    /// </summary>
    public IEnumerator ConnectionWatchdog(NetworkRunner runner)
    {
        Debug.Log("ConnectionWatchdog: Wuff!");

        do
        {
            yield return new WaitForSeconds(3.14f);
        }
        while (runner != null && runner.IsConnectedToServer);

        Debug.LogWarning("ConnectionWatchdog: Connection lost!");

        InfoPopup _infoPopup = FindObjectOfType<InfoPopup>();
        if (_infoPopup != null)
        {
            _infoPopup.ShowText("Connection lost!", 10);
        }
        yield return new WaitForSeconds(3);

        GotoStartroom();
    }

    /// <summary>
    /// Reads the manager's roomName. EnterRoutine sets it only in the multiuser path, to the
    /// override or the generated name.
    /// </summary>
    public string GetFusionNetworkRoomName()
    {
        FusionConnectionManager connectionManager = FindObjectOfType<FusionConnectionManager>();
        return connectionManager.roomName; 
    }

    /// <summary>
    /// Returns null in the startroom or when no target is stored. A workspace id takes priority
    /// over a location id, and only location invites carry the session suffix.
    /// </summary>
    public RoomInviteInfo GetCurrentRoomInfo()
    {
        if (InStartroom)
        {
            Debug.Log("RoomController: In startroom, no room info to share");
            return null;
        }

        RoomLoadingHelper helper = Singleton<RoomLoadingHelper>.Instance;

        // Check if we're in a workspace
        string workspaceId = helper.workspaceIdentifier;
        if (!string.IsNullOrEmpty(workspaceId))
        {
            return new RoomInviteInfo
            {
                roomType = RoomType.Workspace,
                identifier = workspaceId,
                isMultiUser = helper.isMultiUser
            };
        }
        // Check if we're in a regular location
        else if (!string.IsNullOrEmpty(helper.locationIdentifier))
        {
            return new RoomInviteInfo
            {
                roomType = RoomType.Content,
                identifier = helper.locationIdentifier,
                isMultiUser = helper.isMultiUser,
                sessionSuffix = helper.sessionSuffix
            };
        }

        Debug.LogWarning("RoomController: Could not determine current room type");
        return null;
    }

    public bool IsInRoom(RoomInviteInfo inviteInfo)
    {
        if (inviteInfo == null || InStartroom)
            return false;

        RoomLoadingHelper helper = Singleton<RoomLoadingHelper>.Instance;

        switch (inviteInfo.roomType)
        {
            // A content invite never matches while WorkspaceController holds a workspace id.
            // Location ids must be equal, and suffixes must be equal with null and empty treated
            // alike, so a helper suffix of null matches an invite suffix of "".
            case RoomType.Content:
                // For content, also check session suffix
                if (WorkspaceController.Instance != null && !string.IsNullOrEmpty(WorkspaceController.Instance.workspaceIdentifier))
                    return false; // We're in a workspace, not content

                bool locationMatches = helper.locationIdentifier == inviteInfo.identifier;
                // null and "" are considered equal as both mean "default instance"
                bool sessionMatches = helper.sessionSuffix == inviteInfo.sessionSuffix || 
                                    (string.IsNullOrEmpty(helper.sessionSuffix) && string.IsNullOrEmpty(inviteInfo.sessionSuffix));
                return locationMatches && sessionMatches;

            // Workspace invites are compared with WorkspaceController's id, not with the helper's.
            case RoomType.Workspace:
                if (WorkspaceController.Instance == null || string.IsNullOrEmpty(WorkspaceController.Instance.workspaceIdentifier))
                    return false;
                return WorkspaceController.Instance.workspaceIdentifier == inviteInfo.identifier;

            default:
                return false;
        }
    }

    /// <summary>
    /// Content invites go through EnterLocation without event grouping, so the invite's suffix is
    /// honored. Workspace invites pass no asset bundle id, which is fetched later, and their suffix
    /// is ignored.
    /// </summary>
    public void JoinRoom(RoomInviteInfo roomInfo)
    {
        if (roomInfo == null)
        {
            Debug.LogError("Cannot join room: inviteInfo is null");
            return;
        }

        Debug.Log($"Joining room via invitation: {roomInfo.roomType}: {roomInfo.identifier}");

        switch (roomInfo.roomType)
        {
            case RoomType.Content:
                EnterLocation(roomInfo.identifier, roomInfo.isMultiUser, roomInfo.sessionSuffix);
                break;

            case RoomType.Workspace:
                EnterWorkspace(roomInfo.identifier, roomInfo.isMultiUser);
                break;

            default:
                Debug.LogError($"Unknown room type: {roomInfo.roomType}");
                break;
        }
    }
}

}
