/*
 * Gathers the state of the local session (room, players, mode, microphone, camera view and elapsed
 * time) and renders it as a German-language text block wrapped in session_info tags. Most
 * properties read live from RoomController, SpacesPlayer, GamemodeManager and the movement and
 * view controllers on every access, and fall back to a fixed default when a source is missing or
 * throws. Only the room name is cached. OnEnable records the start time, subscribes to room events
 * (retrying by coroutine if RoomController is not there yet) and starts a delayed lookup that
 * fills the name once an identifier appears. Leaving a room or loading the startroom clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Spaces.Common;
using Melritec.Spaces;
using Melritec.Spaces.PlayerMovement;
using Melritec.Spaces.Platform;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Context provider that gathers information about the current session and room.
    /// Provides context-aware information to the AI assistant about room state, players, and mode.
    /// </summary>
    public class ClaraSessionContextProvider : MonoBehaviour
    {
        /// <summary>
        /// Set in OnEnable and cleared in OnDisable only while it still points at this instance; a
        /// second enabled instance logs an error and leaves it unchanged.
        /// </summary>
        public static ClaraSessionContextProvider Instance { get; private set; }

        [SerializeField]
        [Header("Debug")]
        private bool debugMode = false;

        // Cached references
        private DesktopMovementModeController movementModeController;
        /// <summary>
        /// Time.time captured in OnEnable; both duration properties subtract it, so re-enabling the
        /// component restarts the session clock.
        /// </summary>
        private float sessionStartTime;

        #region Context Properties

        public bool IsMultiUser
        {
            get
            {
                try
                {
                    // False when RoomController has no instance or reports false; any exception
                    // while reading also yields false.
                    return RoomController.instance?.IsMultiUser ?? false;
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool InStartroom
        {
            get
            {
                try
                {
                    return RoomController.InStartroom;
                }
                catch
                {
                    // Defaulting to true on failure makes BuildContextDescription print the
                    // startroom line and skip room name and type.
                    return true;
                }
            }
        } // Null-safe: defaults to startroom

        // Cached room name to avoid repeated API calls
        private string cachedRoomName;
        /// <summary>
        /// Both references are cached after the first FindObjectOfType hit (inactive objects
        /// included) and shared by FetchRoomNameDelayed and FetchRoomName.
        /// </summary>
        private RoomLoadingHelper roomLoadingHelper;
        private WorkspaceController workspaceController;

        /// <summary>
        /// Gets the cached room name, or null in the startroom.
        /// </summary>
        public string RoomName => cachedRoomName;

        public string RoomType
        {
            get
            {
                try
                {
                    // Null when there is no RoomController instance or no current room info;
                    // otherwise the name of the room type enum value.
                    return RoomController.instance?.GetCurrentRoomInfo()?.roomType.ToString();
                }
                catch
                {
                    return null;
                }
            }
        }

        public bool IsMuted
        {
            get
            {
                try
                {
                    var localPlayer = SpacesPlayer.LocalPlayer;
                    if (localPlayer == null) return false;
                    // With no local player, no SpacesAvatarSyncFusion on it, or an exception, the
                    // result is false, so the microphone line appears only on a positive reading.
                    var avatarSync = localPlayer.GetComponent<SpacesAvatarSyncFusion>();
                    return avatarSync?.GetPlayerIsMuted() ?? false;
                }
                catch
                {
                    return false;
                }
            }
        }

        public string CurrentGamemode
        {
            get
            {
                try
                {
                    var gamemodeManager = Utils.Singleton<GamemodeManager>.Instance;
                    // "Default" is the text used when no GamemodeManager singleton exists.
                    return gamemodeManager != null ? gamemodeManager.gameMode.ToString() : "Default";
                }
                catch
                {
                    return "Default";
                }
            }
        }

        public bool IsEditMode
        {
            get
            {
                try
                {
                    var gamemodeManager = Utils.Singleton<GamemodeManager>.Instance;
                    return gamemodeManager != null && gamemodeManager.gameMode == GamemodeManager.Gamemode.Edit;
                }
                catch
                {
                    return false;
                }
            }
        }

        public string MovementMode
        {
            get
            {
                try
                {
                    if (movementModeController == null)
                    {
                        // The search includes inactive objects; if none is found the field stays
                        // null and the search repeats on every read.
                        movementModeController = FindObjectOfType<DesktopMovementModeController>(true);
                    }
                    return movementModeController?.CurrentMode.ToString() ?? "Grounded";
                }
                catch
                {
                    return "Grounded";
                }
            }
        }

        public bool IsFlightMode
        {
            get
            {
                try
                {
                    if (movementModeController == null)
                    {
                        movementModeController = FindObjectOfType<DesktopMovementModeController>(true);
                    }
                    // With no controller the null-propagated comparison evaluates to false.
                    return movementModeController?.CurrentMode == DesktopMovementModeController.MovementMode.Flight;
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool IsFirstPersonView
        {
            get
            {
                try
                {
                    var viewChanger = PlayerViewChanger.Instance;
                    // Without a PlayerViewChanger the view counts as first person, which in turn
                    // makes IsThirdPersonView false.
                    return viewChanger != null ? viewChanger.IsFirstPersonView : true;
                }
                catch
                {
                    return true;
                }
            }
        }

        public bool IsThirdPersonView
        {
            get
            {
                try
                {
                    // Third person is derived, not read: neither first person nor flight. Example:
                    // first person false and flight true gives false here, and
                    // BuildContextDescription prints the flight line instead.
                    return !IsFirstPersonView && !IsFlightMode;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Example: started at Time.time 30 and read at 930 gives 900 s, i.e. 15 minutes;
        /// BuildContextDescription rounds the minutes to an integer.
        /// </summary>
        public float SessionDurationMinutes => (Time.time - sessionStartTime) / 60f;
        public float SessionDurationSeconds => Time.time - sessionStartTime;

        public int PlayerCount
        {
            get
            {
                try
                {
                    // Counts every entry in allPlayers, including those PlayerNames skips for
                    // lacking a name, so the count and the name list can differ.
                    return SpacesPlayer.allPlayers?.Count ?? 0;
                }
                catch
                {
                    return 0;
                }
            }
        }

        public List<string> PlayerNames
        {
            get
            {
                // A new list on each read; players without SpacesAvatarSyncFusion or with an empty
                // name are skipped, and an exception mid-loop returns the names collected so far.
                var names = new List<string>();
                try
                {
                    if (SpacesPlayer.allPlayers == null) return names;
                    foreach (var player in SpacesPlayer.allPlayers)
                    {
                        var avatarSync = player?.GetComponent<SpacesAvatarSyncFusion>();
                        if (avatarSync != null)
                        {
                            string name = avatarSync.GetPlayerName();
                            if (!string.IsNullOrEmpty(name))
                            {
                                names.Add(name);
                            }
                        }
                    }
                }
                catch { }
                return names;
            }
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// Attaches the three room handlers directly when RoomController exists; otherwise it hands
        /// off to RetrySubscription.
        /// </summary>
        private void SubscribeToRoomEvents()
        {
            try
            {
                if (RoomController.instance != null)
                {
                    RoomController.instance.OnRoomLoaded += OnRoomLoaded;
                    RoomController.instance.OnStartroomLoaded += OnStartroomLoaded;
                    RoomController.instance.OnRoomLeft += OnRoomLeft;
                    Log("Subscribed to room events");
                }
                else
                {
                    Log("RoomController.instance is null, starting subscription retry");
                    StartCoroutine(RetrySubscription());
                }
            }
            catch { }
        }

        private IEnumerator RetrySubscription()
        {
            // Polls every 0.5 s for at most 10 s; elapsed counts scheduled waits. Example: the
            // controller appears during the third wait, so the loop exits with elapsed 1.5.
            float timeout = 10f;
            float elapsed = 0f;

            while (RoomController.instance == null && elapsed < timeout)
            {
                yield return new WaitForSeconds(0.5f);
                elapsed += 0.5f;
            }

            if (RoomController.instance != null)
            {
                RoomController.instance.OnRoomLoaded += OnRoomLoaded;
                RoomController.instance.OnStartroomLoaded += OnStartroomLoaded;
                RoomController.instance.OnRoomLeft += OnRoomLeft;
                Log($"Subscribed to room events after {elapsed}s delay");

                // Fetch room name if already in a room
                if (!RoomController.InStartroom)
                {
                    // Room events fired before this late subscription are not received, so the
                    // name is fetched here when a room is already loaded.
                    StartCoroutine(FetchRoomNameDelayed());
                }
            }
            else
            {
                Log("Failed to subscribe - RoomController never initialized");
            }
        }

        /// <summary>
        /// Detaches the same three handlers; removing a delegate that was never attached leaves a
        /// C# event unchanged.
        /// </summary>
        private void UnsubscribeFromRoomEvents()
        {
            try
            {
                if (RoomController.instance != null)
                {
                    RoomController.instance.OnRoomLoaded -= OnRoomLoaded;
                    RoomController.instance.OnStartroomLoaded -= OnStartroomLoaded;
                    RoomController.instance.OnRoomLeft -= OnRoomLeft;
                }
            }
            catch { }
        }

        /// <summary>
        /// Each load starts its own coroutine; the handler only refreshes the cached name and emits
        /// nothing else.
        /// </summary>
        private void OnRoomLoaded(string networkRoomName)
        {
            Log($"OnRoomLoaded: {networkRoomName}");
            // Only fetch room name, no system message
            StartCoroutine(FetchRoomNameDelayed());
        }

        /// <summary>
        /// Waits up to 5 s for either a workspace identifier or a location identifier to be set,
        /// then calls FetchRoomName, even after a timeout.
        /// </summary>
        private IEnumerator FetchRoomNameDelayed()
        {
            // Wait for workspace or room info to be available
            float timeout = 5f;
            float elapsed = 0f;

            while (elapsed < timeout)
            {
                // Check if workspace is available
                if (workspaceController == null)
                {
                    workspaceController = FindObjectOfType<WorkspaceController>(true);
                }
                if (workspaceController != null && !string.IsNullOrEmpty(workspaceController.workspaceIdentifier))
                {
                    break;
                }

                // Check if room content is available
                if (roomLoadingHelper == null)
                {
                    roomLoadingHelper = FindObjectOfType<RoomLoadingHelper>(true);
                }
                if (roomLoadingHelper != null && !string.IsNullOrEmpty(roomLoadingHelper.locationIdentifier))
                {
                    // If no workspace, room info might be available directly
                    if (workspaceController == null || string.IsNullOrEmpty(workspaceController.workspaceIdentifier))
                    {
                        // A location identifier ends the wait whenever no workspace identifier is
                        // present.
                        break;
                    }
                }

                yield return null;
                // Checked once per frame; adding Time.deltaTime makes the timeout follow scaled
                // game time.
                elapsed += Time.deltaTime;
            }

            // Now fetch the room name
            FetchRoomName();
        }

        private void OnStartroomLoaded()
        {
            // RoomName then reads null until the next successful lookup.
            cachedRoomName = null; // Clear for startroom
            // Only clear room name, no system message
        }

        private void OnRoomLeft()
        {
            cachedRoomName = null;
            // Only clear room name, no system message
        }

        /// <summary>
        /// Prefers the workspace path: a non-empty workspace identifier sends an asynchronous
        /// platform request and returns at once, so cachedRoomName is set later by the callback, or
        /// not at all if the response has no workspace. Only without one is the location identifier
        /// matched against ContentListManager's list synchronously; the first match wins, and no
        /// match keeps the previous value.
        /// </summary>
        private void FetchRoomName()
        {
            try
            {
                // Find component references if not cached
                if (workspaceController == null)
                {
                    workspaceController = FindObjectOfType<WorkspaceController>(true);
                }
                if (roomLoadingHelper == null)
                {
                    roomLoadingHelper = FindObjectOfType<RoomLoadingHelper>(true);
                }

                // PRIMARY: Public room - use WorkspaceController.workspaceIdentifier + SpacesPlatformClient
                string workspaceId = workspaceController?.workspaceIdentifier;
                if (!string.IsNullOrEmpty(workspaceId))
                {
                    // If SpacesPlatformClient has no instance the request is skipped, yet the
                    // method still returns and the content-list path is not tried.
                    SpacesPlatformClient.instance?.GetSingleWorkspaceInfo((msg) =>
                    {
                        if (msg.workspace != null)
                        {
                            cachedRoomName = msg.workspace.name;
                            Log($"Workspace name: {cachedRoomName}");
                        }
                    }, null, workspaceId);
                    return;
                }

                // SECONDARY: Startroom content room - search ContentListManager.GetContentList()
                string contentRoomId = roomLoadingHelper?.locationIdentifier;
                if (!string.IsNullOrEmpty(contentRoomId))
                {
                    var contentList = ContentListManager.instance?.GetContentList();
                    if (contentList != null)
                    {
                        foreach (var content in contentList)
                        {
                            if (content.identifier == contentRoomId)
                            {
                                cachedRoomName = content.locationName;
                                Log($"Content room name: {cachedRoomName}");
                                return;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        protected virtual void OnEnable()
        {
            // A duplicate returns before timing, subscription or name lookup, so only the
            // registered instance listens to room events.
            if (Instance != null && Instance != this)
            {
                Debug.LogError($"[{nameof(ClaraSessionContextProvider)}] Multiple instances detected.", this);
                return;
            }
            Instance = this;

            // Track session start time
            sessionStartTime = Time.time;

            // Subscribe to room events
            SubscribeToRoomEvents();

            // Fetch room name if in a room
            if (!RoomController.InStartroom)
            {
                // Covers enabling while already inside a room, where no OnRoomLoaded will arrive
                // for the current room.
                StartCoroutine(FetchRoomNameDelayed());
            }

            Log($"Session context initialized");
        }

        protected virtual void OnDisable()
        {
            // Handlers are removed before the instance reference is released so room events stop
            // reaching a disabled component.
            UnsubscribeFromRoomEvents();
            if (Instance == this) Instance = null;
        }

        #endregion

        #region Context Building

        /// <summary>
        /// Builds the XML-wrapped session context for text input prompt.
        /// </summary>
        public string BuildContextDescription()
        {
            // Labels are German; optional lines appear only when their value is present, and each
            // property is queried afresh at the point it is printed.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<session_info>");

            // Room info
            if (InStartroom)
            {
                // In the startroom, room name and type are not printed at all.
                sb.AppendLine("Raum: Startbereich (keine anderen Spieler, kein Chat)");
            }
            else
            {
                if (!string.IsNullOrEmpty(RoomName))
                {
                    sb.AppendLine($"Raum: {RoomName}");
                }
                if (!string.IsNullOrEmpty(RoomType))
                {
                    sb.AppendLine($"Raumtyp: {RoomType}");
                }
            }

            // Multi-user status
            sb.AppendLine($"Modus: {(IsMultiUser ? "Mehrspieler" : "Einzelspieler")}");

            // Player count (only in multiplayer)
            if (IsMultiUser && PlayerCount > 0)
            {
                sb.AppendLine($"Spieler im Raum: {PlayerCount}");

                // Read once into a local because each PlayerNames access rebuilds the list.
                var names = PlayerNames;
                // Names are listed only for 1 to 10 named players; with 11 or more, only the count
                // line remains.
                if (names.Count > 0 && names.Count <= 10) // Don't list too many
                {
                    sb.AppendLine($"Spielerliste: {string.Join(", ", names)}");
                }
            }

            // Microphone status
            if (IsMuted)
            {
                sb.AppendLine("Mikrofon: Stummgeschaltet");
            }

            // Edit mode
            if (IsEditMode)
            {
                sb.AppendLine("Edit-Modus: Aktiv");
            }

            // Camera view mode
            if (IsFlightMode)
            {
                // Flight takes precedence; first-person view adds no line, so the camera line is
                // absent in the default case.
                sb.AppendLine("Kameramodus: Flugmodus");
            }
            else if (IsThirdPersonView)
            {
                sb.AppendLine("Kameramodus: Dritte Person");
            }

            // Time in session
            sb.AppendLine($"Sitzungsdauer: {Mathf.RoundToInt(SessionDurationMinutes)} Minuten");

            // Include zone member NPCs for conversational context
            string zoneMembersInfo = StationaryClaraManager.Instance?.BuildZoneMembersContextDescription();
            // A missing StationaryClaraManager yields null and adds nothing; otherwise its block
            // follows a blank line.
            if (!string.IsNullOrEmpty(zoneMembersInfo))
            {
                sb.AppendLine();
                sb.AppendLine(zoneMembersInfo);
            }

            // The closing tag uses Append, so the result has no trailing newline.
            sb.Append("</session_info>");

            return sb.ToString();
        }

        #endregion

        private void Log(string message)
        {
            // Output only when debugMode is enabled in the inspector.
            if (debugMode)
                Debug.Log($"[ClaraSessionContext] {message}");
        }
    }
}
