using UnityEngine;
using Melritec.Spaces.Platform;
using Melritec.Spaces.Utils;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Handles the "enter_space" Clara function.
    /// Clara picks the target from a STRICTLY typed enum (workspace | content |
    /// startroom | campus) and optionally passes a resource identifier.
    ///
    /// Routing:
    ///   type=workspace  → shows RoomEnteringPopup with the cached workspace
    ///                     metadata, then refreshes it with the full record
    ///                     from GetSingleWorkspaceInfo; if the cache misses,
    ///                     no navigation is performed (we don't guess).
    ///   type=content    → shows RoomEnteringPopup with the cached Content
    ///                     found by identifier; nothing happens on a miss.
    ///   type=startroom  → RoomController.instance.GotoStartroom(false)
    ///   type=campus     → uses LocalPlayer.LocalAppUser.event_user.event_campus_*
    ///                     and EnterWorkspace(...). Ignored if no campus is available.
    ///
    /// "multiuser" for the campus defaults to TRUE. Clara can override per-call.
    /// </summary>
    public class EnterSpaceClaraHandler : MonoBehaviour
    {
        /// <summary>
        /// Registration only happens if the executor singleton already exists when this component
        /// is enabled; if the executor comes up later, "enter_space" stays unregistered until the
        /// next disable/enable cycle.
        /// </summary>
        void OnEnable()
        {
            if (ClaraFunctionExecutor.Instance != null)
            {
                ClaraFunctionExecutor.Instance.RegisterFunction("enter_space", OnEnterSpace);
            }
        }

        void OnDisable()
        {
            if (ClaraFunctionExecutor.Instance != null)
            {
                ClaraFunctionExecutor.Instance.UnregisterFunction("enter_space");
            }
        }

        private void OnEnterSpace(ClaraFunctionCall function)
        {
            // A missing "type" becomes an empty string rather than null, so it falls through to
            // the default warning instead of throwing; trimming and lower-casing let "Campus "
            // match "campus".
            string type = (function.GetParameter("type", null) ?? string.Empty).Trim().ToLowerInvariant();
            string identifier = function.GetParameter("identifier", null);
            // Defaults to true when Clara omits the flag; only the campus branch reads it.
            bool multiuser = function.GetParameterBool("multiuser", true);

            // Checked before the switch because the campus and startroom branches call
            // RoomController directly.
            if (RoomController.instance == null)
            {
                Debug.LogWarning("[EnterSpaceClaraHandler] RoomController.instance is null — cannot enter space.");
                return;
            }

            switch (type)
            {
                case "workspace":
                    HandleWorkspace(identifier);
                    break;
                case "content":
                    HandleContent(identifier);
                    break;
                case "campus":
                    HandleCampus(multiuser);
                    break;
                case "startroom":
                    RoomController.instance.GotoStartroom(false);
                    break;
                default:
                    Debug.LogWarning($"[EnterSpaceClaraHandler] Unknown type '{type}' — expected workspace | content | startroom | campus.");
                    break;
            }
        }

        // Workspace enter goes through the RoomEnteringPopup: show the popup
        // with cached metadata and let the user confirm or cancel there.
        //
        // If the cache misses we do NOT navigate — we'd be acting on
        // guesswork, not user intent.
        private void HandleWorkspace(string identifier)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                Debug.LogWarning("[EnterSpaceClaraHandler] type=workspace requires identifier — ignoring.");
                return;
            }

            var popup = RoomEnteringPopup.Instance;
            // The lookup runs before any UI change, so a cache miss leaves the menu exactly as it
            // was.
            var ws = LookupWorkspaceByIdentifier(identifier);
            if (ws == null || popup == null)
            {
                Debug.LogWarning(
                    $"[EnterSpaceClaraHandler] No cached workspace for identifier " +
                    $"'{identifier}' (or popup unavailable) — cannot open popup; not navigating.");
                return;
            }

            // The popup lives under MainMenuUI's canvas, which may currently
            // be hidden. Restore visibility BEFORE Show.
            EnsureMainMenuOpen();
            // Show cached fields first so the popup appears immediately, then
            // upgrade to the full record from the API.
            popup.Show(ws);

            if (SpacesPlatformClient.instance != null)
            {
                // Captures the cached record's own identifier, not the caller's argument, because
                // the lookup may have matched on the asset bundle identifier instead.
                string canonicalId = ws.identifier;
                // Only replace the popup contents if it is still showing the
                // workspace we asked for.
                SpacesPlatformClient.instance.GetSingleWorkspaceInfo(new UnityEngine.Events.UnityAction<SpacesPlatformClient.ApiMessage>((msg) =>
                {
                    // The callback can arrive after the popup was closed or switched to another
                    // item; each guard drops a stale reply rather than overwriting what the user
                    // now sees.
                    if (msg.workspace == null) return;
                    if (RoomEnteringPopup.Instance == null) return;
                    if (!RoomEnteringPopup.Instance.IsShowingWorkspace(canonicalId)) return;
                    RoomEnteringPopup.Instance.Show(msg.workspace);
                }), new UnityEngine.Events.UnityAction<string>((err) =>
                {
                    // On failure the popup keeps the cached fields already shown, so nothing else
                    // needs undoing.
                    Debug.LogWarning($"[EnterSpaceClaraHandler] GetSingleWorkspaceInfo failed for '{canonicalId}' ({err}) — popup will show cached fields only (no description).");
                }), canonicalId);
            }
        }

        // Campus is a locked-to-one-workspace event variant of an existing
        // workspace. Lift its identifiers off the authenticated user record
        // and let RoomController branch on the optional asset bundle identifier.
        private void HandleCampus(bool multiuser)
        {
            // Null-conditional chain: a missing LocalPlayer, app user or event_user all end in the
            // same ignored-campus warning.
            var user = Singleton<LocalPlayer>.Instance?.LocalAppUser;
            var evUser = user?.event_user;
            if (evUser == null || string.IsNullOrEmpty(evUser.event_campus_workspace_identifier))
            {
                Debug.LogWarning("[EnterSpaceClaraHandler] type=campus but no event campus is configured for this user — ignoring.");
                return;
            }

            string workspaceId = evUser.event_campus_workspace_identifier;
            string bundleId = evUser.event_campus_asset_bundle_identifier;

            // An empty bundle identifier selects the two-argument overload; any non-empty value is
            // passed through so RoomController can branch on it.
            if (string.IsNullOrEmpty(bundleId))
            {
                RoomController.instance.EnterWorkspace(workspaceId, multiuser);
            }
            else
            {
                RoomController.instance.EnterWorkspace(workspaceId, bundleId, multiuser);
            }
        }

        // Content enter follows the same cached-record / no-fabrication contract
        // as HandleWorkspace and opens RoomEnteringPopup the same way.
        private void HandleContent(string identifier)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                Debug.LogWarning("[EnterSpaceClaraHandler] type=content requires identifier — ignoring.");
                return;
            }

            var popup = RoomEnteringPopup.Instance;
            // Same no-fabrication rule as workspaces: unlike that path, no follow-up API refresh
            // is made, so the popup shows only cached content fields.
            var content = LookupContentByIdentifier(identifier);
            if (content == null || popup == null)
            {
                Debug.LogWarning(
                    $"[EnterSpaceClaraHandler] No cached content for identifier " +
                    $"'{identifier}' (or popup unavailable) — cannot open popup; not navigating.");
                return;
            }

            // RoomEnteringPopup sits under MainMenuUI's canvas, which may be
            // closed. Restore visibility BEFORE Show.
            EnsureMainMenuOpen();
            popup.Show(content);
        }

        // Open MainMenuUI, searching inactive objects too.
        private static void EnsureMainMenuOpen()
        {
            // The true argument includes inactive objects, which is needed because the menu may be
            // hidden; if none exists the popup is shown without opening it.
            var menu = Object.FindObjectOfType<MainMenuUI>(true);
            if (menu != null)
            {
                menu.OpenMenu();
            }
        }

        // Look the identifier up in ContentListManager's cached lists,
        // matching either the identifier or the asset bundle identifier.
        private static SpacesPlatformClient.Workspace LookupWorkspaceByIdentifier(string identifier)
        {
            if (ContentListManager.instance == null) return null;
            var all = ContentListManager.instance.GetWorkspacesList();
            if (all == null) return null;
            foreach (var ws in all)
            {
                if (ws == null) continue;
                // A workspace identifier match is checked first, so if one item's identifier
                // equals another's bundle identifier the earlier list entry wins.
                if (ws.identifier == identifier) return ws;
                // The emptiness check keeps an empty identifier from matching items with no bundle
                // name, although empty identifiers are already rejected upstream.
                if (!string.IsNullOrEmpty(ws.asset_bundle_identifier) &&
                    ws.asset_bundle_identifier == identifier) return ws;
            }
            return null;
        }

        private static SpacesPlatformClient.Content LookupContentByIdentifier(string identifier)
        {
            if (ContentListManager.instance == null) return null;
            var all = ContentListManager.instance.GetContentList();
            if (all == null) return null;
            foreach (var c in all)
            {
                if (c == null) continue;
                if (c.identifier == identifier) return c;
                if (!string.IsNullOrEmpty(c.assetBundleName) &&
                    c.assetBundleName == identifier) return c;
            }
            return null;
        }
    }
}
