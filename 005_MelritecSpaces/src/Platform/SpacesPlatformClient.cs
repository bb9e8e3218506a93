/*
 * Wraps the platform's REST paths in typed calls. Each public method builds a WWWForm or query
 * string. One of four private transport helpers (Get, Post, Put, Delete) loads the current token
 * into the inherited authorization_token, prefixes CurrentBaseURL and passes the request to
 * ServerCommunicationCore. Tokens, the guest organisation and a cached content list live in
 * PlayerPrefs, which several methods read and write, so sign-in, logout and the next request all
 * see the same state. Fail callbacks are wrapped so that the server's own JSON message replaces
 * the transport error when one is present.
 */
using System;
using System.Globalization;
using Melritec.Spaces.Customization;
using Melritec.Spaces.Utils;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace Melritec.Spaces.Platform
{
    /// <summary>
    /// The client of the Spaces platform API: one per app, kept across scene loads. Every call
    /// returns the request handle of ServerCommunicationCore; results arrive through the callbacks.
    /// Requests carry the signed-in user's token, or the customization's guest token while nobody
    /// is signed in. Sign-in stores the token, the e-mail key that makes LocalPlayer a registered
    /// user and the returned profile before the success callback runs; logout removes them.
    /// A failed call passes the server's message to the fail callback when the reply has one,
    /// else the transport's error text.
    /// </summary>
    public class SpacesPlatformClient : ServerCommunicationCore
    {
        /// <summary>
        /// PlayerPrefs key of the signed-in user's token; its presence, not its value, decides in
        /// UseStoredToken whether the guest token is sent instead.
        /// </summary>
        public const string PPREF_AUTH_TOKEN = "Spaces.Authorization.Token";
        /// <summary>
        /// Written only by a sign-in whose reply has a non-empty talritro_jwt, and removed by
        /// Logout.
        /// </summary>
        public const string PPREF_TALRITRO_JWT = "Spaces.User.Talritro.JWT";
        /// <summary>
        /// The guest organisation keys are written only by SetOrgName and SetOrgId; Logout leaves
        /// them in place.
        /// </summary>
        public const string PPREF_GUEST_ORG_NAME = "Spaces.Guest.OrgName";
        public const string PPREF_GUEST_ORG_ID = "Spaces.Guest.OrgId";
        /// <summary>
        /// Holds the ContentListCache JSON that GetContent writes.
        /// </summary>
        public const string PPREF_CONTENT_LIST = "Spaces.ContentList";

        /// <summary>
        /// Set by the first Awake and then kept; later copies destroy themselves without replacing
        /// it.
        /// </summary>
        public static SpacesPlatformClient instance;

        /// <summary>
        /// Unity calls this once per component; the static instance decides which copy survives.
        /// </summary>
        private void Awake()
        {
            if (instance != null && instance != this)
            {
                // The copy in a reloaded scene gives way to the one kept across loads.
                Destroy(gameObject);
                // Destroy takes effect later, so without this return the doomed copy would still
                // overwrite instance and be marked to survive loads.
                return;
            }
            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Read anew on each access, so a setting loaded later is picked up; it is null when the
        /// loader or its setting is missing, which makes CurrentBaseURL and the guest token null.
        /// </summary>
        private static CustomizationSetting Setting => Singleton<CustomizationLoader>.Instance?.customizationSetting;

        /// <summary>Base URL of the API with a trailing "/", as the customization setting holds it.</summary>
        public string CurrentBaseURL => Setting != null ? Setting.ServerBaseURL : null;

        #region Organisation of guests

        /// <summary>
        /// GetString with a null default returns null, not "", while no organisation has been
        /// stored.
        /// </summary>
        public string GetOrgName() => PlayerPrefs.GetString(PPREF_GUEST_ORG_NAME, null);
        public string GetOrgId() => PlayerPrefs.GetString(PPREF_GUEST_ORG_ID, null);
        /// <summary>
        /// Each setter saves at once, so the value survives a quit right after it.
        /// </summary>
        public void SetOrgName(string orgName) { PlayerPrefs.SetString(PPREF_GUEST_ORG_NAME, orgName); PlayerPrefs.Save(); }
        public void SetOrgId(string orgId) { PlayerPrefs.SetString(PPREF_GUEST_ORG_ID, orgId); PlayerPrefs.Save(); }

        #endregion

        #region Account and sign-in

        public PlatformRequest GetUserInfo(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            // Parsed as ApiMessage, like every call except GetWorkspaceSnapshot.
            return Get(PlatformEndpoints.AppUser, callbackOnSuccess, callbackOnFail);
        }

        /// <summary>Only the values given are changed.</summary>
        public PlatformRequest UpdateAppUser(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail = null, string displayName = null, string uniqueUsername = null, string rpmAvatarID = null)
        {
            WWWForm form = new WWWForm();
            // A null argument leaves the field out, but an empty string is still sent; e.g.
            // UpdateAppUser(cb, displayName: "Ana") sends only username=Ana.
            AddIfSet(form, "username", displayName);
            AddIfSet(form, "unique_username", uniqueUsername);
            AddIfSet(form, "rpm_avatar_id", rpmAvatarID);
            return Put(PlatformEndpoints.AppUser, form, callbackOnSuccess, callbackOnFail);
        }

        /// <summary>The reply's app_user holds the names as the server would store them.</summary>
        public PlatformRequest ValidateAppUser(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string username, string uniqueUsername)
        {
            // Both names go into the query even when null, as empty values; e.g. ("ana", null)
            // gives "?username=ana&unique_username=".
            return Get(PlatformEndpoints.ValidateAppUser + Query("username", username, "unique_username", uniqueUsername), callbackOnSuccess, callbackOnFail);
        }

        public PlatformRequest PostRegister(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string email)
        {
            WWWForm form = new WWWForm();
            form.AddField("email", email);
            // Plain success callback: no token is stored here, only by PostFinishRegistration
            // after the code arrives.
            return Post(PlatformEndpoints.Register, form, callbackOnSuccess, callbackOnFail);
        }

        public PlatformRequest PostFinishRegistration(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string registrationKey)
        {
            WWWForm form = new WWWForm();
            form.AddField("registration_key", registrationKey);
            // SignedIn wraps the callback, so the token and profile are stored before
            // callbackOnSuccess runs and before any request it starts.
            return Post(PlatformEndpoints.FinishRegistration, form, SignedIn(callbackOnSuccess), callbackOnFail);
        }

        public PlatformRequest PostEventLogin(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string eventCode, string username, string loginCode)
        {
            WWWForm form = new WWWForm();
            form.AddField("event_code", eventCode);
            form.AddField("username", username);
            form.AddField("login_code", loginCode);
            // Wrapped the same way as finishing registration, so an event login leaves the same
            // PlayerPrefs state as a registered sign-in.
            return Post(PlatformEndpoints.EventLogin, form, SignedIn(callbackOnSuccess), callbackOnFail);
        }

        /// <summary>Ends the session on the server (on every device if asked) and forgets it here.</summary>
        public void Logout(bool allDevices)
        {
            WWWForm form = new WWWForm();
            // Booleans go as the words "true" and "false", as in every other form of this class.
            form.AddField("all_devices", allDevices ? "true" : "false");
            // The request takes the token before it is removed below.
            Post(PlatformEndpoints.Logout, form, null, null);
            // After these deletions the next UseStoredToken finds no PPREF_AUTH_TOKEN and sends
            // the guest token; the guest organisation keys and the cached content list are kept.
            PlayerPrefs.DeleteKey(PPREF_AUTH_TOKEN);
            PlayerPrefs.DeleteKey(PPREF_TALRITRO_JWT);
            PlayerPrefs.DeleteKey(LocalPlayer.PPREF_USER_EMAIL);
            // With null callbacks the caller is never told whether the server ended the session;
            // the local keys are gone either way.
            PlayerPrefs.Save();
        }

        public PlatformRequest SwitchOrganization(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string orgName)
        {
            WWWForm form = new WWWForm();
            form.AddField("org_name", orgName);
            // The reply goes to the callback untouched; neither the stored token nor the guest
            // organisation keys are changed here.
            return Post(PlatformEndpoints.SwitchOrganization, form, callbackOnSuccess, callbackOnFail);
        }

        public PlatformRequest FindUsers(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string query)
        {
            // Query escapes the search text, so spaces or "&" in it cannot split the URL.
            return Get(PlatformEndpoints.FindUsers + Query("search", query), callbackOnSuccess, callbackOnFail);
        }

        /// <summary>
        /// Keeps what a sign-in returned before the caller's callback runs: the token, the e-mail
        /// key (an event user may have no address; the key marks a signed-in user), the tracking
        /// token and the profile.
        /// </summary>
        private UnityAction<ApiMessage> SignedIn(UnityAction<ApiMessage> callbackOnSuccess)
        {
            return msg =>
            {
                // Runs only on success; the token is written exactly as the reply gives it.
                PlayerPrefs.SetString(PPREF_AUTH_TOKEN, msg.token);
                // The key is written even as "" when the profile has no address, because a
                // signed-in user is marked by the key existing.
                PlayerPrefs.SetString(LocalPlayer.PPREF_USER_EMAIL, msg.app_user?.email ?? "");
                // A reply without a tracking token keeps the one stored earlier.
                if (!string.IsNullOrEmpty(msg.talritro_jwt))
                    PlayerPrefs.SetString(PPREF_TALRITRO_JWT, msg.talritro_jwt);
                // Saved before the callback, so a quit during the callback still leaves the user
                // signed in.
                PlayerPrefs.Save();
                // Without a profile in the reply, or with no LocalPlayer, only PlayerPrefs are
                // updated.
                if (msg.app_user != null && LocalPlayer.Instance != null)
                    LocalPlayer.Instance.SetLocalAppUser(msg.app_user);
                callbackOnSuccess?.Invoke(msg);
            };
        }

        #endregion

        #region Content, workspaces, templates

        /// <summary>The list is also kept in PlayerPrefs, where ContentListManager looks first.</summary>
        public PlatformRequest GetContent(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            return Get(PlatformEndpoints.Content, msg =>
            {
                // Only a non-empty list is cached, so an empty or missing list leaves the previous
                // cache in place; the workspaces are stored alongside, even when null.
                if (msg.content != null && msg.content.Length > 0)
                {
                    // JsonUtility writes the cache, which is why ContentListCache and the classes
                    // it holds are [Serializable] with public fields.
                    PlayerPrefs.SetString(PPREF_CONTENT_LIST, JsonUtility.ToJson(new ContentListCache { contentList = msg.content, workspaces = msg.workspaces }));
                    PlayerPrefs.Save();
                }
                // Called whether or not the list was cached.
                callbackOnSuccess?.Invoke(msg);
            }, callbackOnFail);
        }

        /// <summary>
        /// Without shared: the user's own and the organisation's public workspaces; with shared:
        /// the workspaces others gave the user access to.
        /// </summary>
        public PlatformRequest GetWorkspaceList(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, bool shared)
        {
            // Sent as "1" or "0", so false still adds "?shared=0".
            return Get(PlatformEndpoints.Workspaces + Query("shared", shared ? "1" : "0"), callbackOnSuccess, callbackOnFail);
        }

        /// <summary>The reply holds the workspace and the users with access to it.</summary>
        public PlatformRequest GetSingleWorkspaceInfo(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string workspaceIdentifier)
        {
            // WithId escapes the identifier, so a "/" in it stays inside one path segment.
            return Get(PlatformEndpoints.WithId(PlatformEndpoints.Workspace, workspaceIdentifier), callbackOnSuccess, callbackOnFail);
        }

        public PlatformRequest GetTemplateList(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            return Get(PlatformEndpoints.Templates, callbackOnSuccess, callbackOnFail);
        }

        public PlatformRequest CreateWorkspace(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string name, string description, string assetBundleIdentifier)
        {
            WWWForm form = new WWWForm();
            // Null values go as empty fields, unlike the update methods, so all three fields are
            // always present.
            form.AddField("name", name ?? "");
            form.AddField("description", description ?? "");
            form.AddField("asset_bundle_identifier", assetBundleIdentifier ?? "");
            return Post(PlatformEndpoints.Workspaces, form, callbackOnSuccess, callbackOnFail);
        }

        /// <summary>Only the values given are changed.</summary>
        public PlatformRequest UpdateWorkspace(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string identifier, string name = null, string description = null, bool? isPublic = null)
        {
            WWWForm form = new WWWForm();
            AddIfSet(form, "name", name);
            AddIfSet(form, "description", description);
            // A null isPublic leaves is_public out; true or false is sent as its word.
            if (isPublic.HasValue)
                form.AddField("is_public", isPublic.Value ? "true" : "false");
            return Put(PlatformEndpoints.WithId(PlatformEndpoints.Workspace, identifier), form, callbackOnSuccess, callbackOnFail);
        }

        public PlatformRequest UpdateWorkspaceAccess(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string identifier, string[] addedUserUuids, string[] removedUserUuids)
        {
            WWWForm form = new WWWForm();
            // Arrays are joined with commas, e.g. ["u1","u2"] becomes "u1,u2"; null sends an empty
            // field, so both fields are always present.
            form.AddField("add_users", addedUserUuids == null ? "" : string.Join(",", addedUserUuids));
            form.AddField("remove_users", removedUserUuids == null ? "" : string.Join(",", removedUserUuids));
            return Put(PlatformEndpoints.WithId(PlatformEndpoints.WorkspaceAccess, identifier), form, callbackOnSuccess, callbackOnFail);
        }

        /// <summary>A delete reply has no body: the success callback receives null.</summary>
        public PlatformRequest DeleteWorkspace(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string identifier)
        {
            // Same path as GetSingleWorkspaceInfo and UpdateWorkspace; only the HTTP method
            // differs.
            return Delete(PlatformEndpoints.WithId(PlatformEndpoints.Workspace, identifier), callbackOnSuccess, callbackOnFail);
        }

        public PlatformRequest GenerateInviteCode(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string workspaceIdentifier)
        {
            // An empty form still makes this a POST; the workspace is named only in the path.
            return Post(PlatformEndpoints.WithId(PlatformEndpoints.WorkspaceInviteCode, workspaceIdentifier), new WWWForm(), callbackOnSuccess, callbackOnFail);
        }

        /// <summary>A known code answers with its workspace; an unknown one fails.</summary>
        public PlatformRequest CheckInviteCode(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string code)
        {
            // The code goes into the query rather than the path, so Query escapes it, not WithId.
            return Get(PlatformEndpoints.InviteCode + Query("code", code), callbackOnSuccess, callbackOnFail);
        }

        public PlatformRequest PostWorkspaceSnapshot(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string workspaceIdentifier, string json)
        {
            WWWForm form = new WWWForm();
            // The JSON is sent unchanged as one form field; GetWorkspaceSnapshot returns it.
            form.AddField("snapshot", json);
            return Post(PlatformEndpoints.WithId(PlatformEndpoints.WorkspaceSnapshot, workspaceIdentifier), form, callbackOnSuccess, callbackOnFail);
        }

        /// <summary>The reply is the snapshot as it was posted.</summary>
        public PlatformRequest GetWorkspaceSnapshot(UnityAction<WorkspaceController.WorkspaceContainer> callbackOnSuccess, UnityAction<string> callbackOnFail, string workspaceIdentifier)
        {
            // The generic Get takes T from the callback, so this reply is parsed as
            // WorkspaceController.WorkspaceContainer instead of ApiMessage.
            return Get(PlatformEndpoints.WithId(PlatformEndpoints.WorkspaceSnapshot, workspaceIdentifier), callbackOnSuccess, callbackOnFail);
        }

        public PlatformRequest GetAssetBundleThumbnailURL(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string assetBundleIdentifier, int width, int height)
        {
            // Invariant culture keeps the numbers free of device settings; e.g. 256 and 128 give
            // "?width=256&height=128".
            return Get(PlatformEndpoints.WithId(PlatformEndpoints.AssetBundleThumbnail, assetBundleIdentifier)
                + Query("width", width.ToString(CultureInfo.InvariantCulture), "height", height.ToString(CultureInfo.InvariantCulture)), callbackOnSuccess, callbackOnFail);
        }

        /// <summary>Where the asset bundle of a room, template or workspace scene is downloaded.</summary>
        public string GetAssetBundleURL(string assetBundleIdentifier)
        {
            // Only builds the address: nothing is sent and no token is set. With no setting
            // loaded, CurrentBaseURL is null and C# concatenation yields just the relative path.
            return CurrentBaseURL + PlatformEndpoints.WithId(PlatformEndpoints.AssetBundle, assetBundleIdentifier);
        }

        #endregion

        #region Media

        public PlatformRequest GetMediaList(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            return Get(PlatformEndpoints.Media, callbackOnSuccess, callbackOnFail);
        }

        public PlatformRequest GetMediaURL(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail = null, string identifier = null)
        {
            // WithId turns a null identifier into "", giving the path "media//url/".
            return Get(PlatformEndpoints.WithId(PlatformEndpoints.MediumUrl, identifier), callbackOnSuccess, callbackOnFail);
        }

        /// <summary>The reply's thumbnail_url is null while the medium has no preview image.</summary>
        public PlatformRequest GetMediaObjectThumbnailURL(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string identifier)
        {
            return Get(PlatformEndpoints.WithId(PlatformEndpoints.MediumThumbnail, identifier), callbackOnSuccess, callbackOnFail);
        }

        /// <summary>Uploads a file as a new medium; the reply's media_object holds its identifier.</summary>
        public PlatformRequest CreateMediaObject(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, byte[] fileBytes, string objectName)
        {
            WWWForm form = new WWWForm();
            // The name is sent both as a field and as the upload's file name.
            form.AddField("name", objectName ?? "");
            form.AddBinaryData("file", fileBytes, objectName);
            return Post(PlatformEndpoints.Media, form, callbackOnSuccess, callbackOnFail);
        }

        public PlatformRequest SetMediaObjectIsPublic(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string identifier, bool isPublic)
        {
            WWWForm form = new WWWForm();
            form.AddField("is_public", isPublic ? "true" : "false");
            return Put(PlatformEndpoints.WithId(PlatformEndpoints.Medium, identifier), form, callbackOnSuccess, callbackOnFail);
        }

        public PlatformRequest SetMediaObjectPreviewImage(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string identifier, byte[] png)
        {
            WWWForm form = new WWWForm();
            // File name and MIME type are fixed, so the bytes are sent as image/png whatever they
            // hold.
            form.AddBinaryData("preview_image", png, "preview.png", "image/png");
            return Post(PlatformEndpoints.WithId(PlatformEndpoints.MediumPreview, identifier), form, callbackOnSuccess, callbackOnFail);
        }

        #endregion

        #region Learning records, journal, tracking

        public PlatformRequest GetLearningRecord(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string location)
        {
            // A null location is sent as "?location=".
            return Get(PlatformEndpoints.LearningRecords + Query("location", location), callbackOnSuccess, callbackOnFail);
        }

        /// <summary>Stores the record under its key at the location, replacing one stored before.</summary>
        public PlatformRequest CreateOrUpdateLearningRecord(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string location, Melritec.Spaces.LearningRecord record)
        {
            // The record is the namespace-level Melritec.Spaces.LearningRecord, named in full
            // because the simple name would find this class's nested LearningRecord first.
            WWWForm form = new WWWForm();
            form.AddField("location", location);
            form.AddField("key", record.key);
            form.AddField("completed", record.completed ? "true" : "false");
            // The int overload of AddField writes the number as text.
            form.AddField("score", record.score);
            form.AddField("max_score", record.max_score);
            form.AddField("custom_bool", record.custom_bool ? "true" : "false");
            form.AddField("custom_int", record.custom_int);
            // Invariant culture keeps "." as the decimal separator; e.g. 0.5 stays "0.5" on a
            // device set to German, instead of "0,5".
            form.AddField("custom_float", record.custom_float.ToString(CultureInfo.InvariantCulture));
            // A null custom_string goes empty; key and location are sent as given.
            form.AddField("custom_string", record.custom_string ?? "");
            return Post(PlatformEndpoints.LearningRecords, form, callbackOnSuccess, callbackOnFail);
        }

        /// <summary>Deletes the record of the key, or every record of the location when key is null.</summary>
        public PlatformRequest DeleteLearningRecords(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string location, string key)
        {
            // Only null selects the whole location, while an empty key still adds "&key="; e.g.
            // ("lab1", null) gives "?location=lab1", but ("lab1", "") gives "?location=lab1&key=".
            string query = key == null ? Query("location", location) : Query("location", location, "key", key);
            return Delete(PlatformEndpoints.LearningRecords + query, callbackOnSuccess, callbackOnFail);
        }

        public PlatformRequest GetEventJournal(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            return Get(PlatformEndpoints.EventJournal, callbackOnSuccess, callbackOnFail);
        }

        public PlatformRequest UpdateEventJournal(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string title, string json)
        {
            WWWForm form = new WWWForm();
            form.AddField("title", title ?? "");
            // The field name "JSON" in capitals matches EventJournal.JSON in replies.
            form.AddField("JSON", json ?? "");
            return Put(PlatformEndpoints.EventJournal, form, callbackOnSuccess, callbackOnFail);
        }

        /// <summary>
        /// The PDF stays unparsed in the request's download handler; the file name is in its
        /// Content-Disposition header.
        /// </summary>
        public PlatformRequest GetEventJournalExport(UnityAction<string> callbackOnFail)
        {
            // With no success callback, the caller works from the returned request; failures still
            // pass through WithServerMessage.
            return Get<ApiMessage>(PlatformEndpoints.EventJournalExport, null, callbackOnFail);
        }

        public PlatformRequest PostTalritroTrackingEvent(UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail, string room, string action, string task, int points, int maxPoints, int trys, string jwt)
        {
            WWWForm form = new WWWForm();
            // Null strings go as empty fields. The jwt comes from the caller; this method does not
            // read PPREF_TALRITRO_JWT.
            form.AddField("room", room ?? "");
            form.AddField("action", action ?? "");
            form.AddField("task", task ?? "");
            form.AddField("points", points);
            form.AddField("max_points", maxPoints);
            form.AddField("trys", trys);
            form.AddField("jwt", jwt ?? "");
            return Post(PlatformEndpoints.TalritroTracking, form, callbackOnSuccess, callbackOnFail);
        }

        #endregion

        #region Transport

        private PlatformRequest Get(string path, UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            // Fixes T to ApiMessage for the many calls that pass an ApiMessage callback.
            return Get<ApiMessage>(path, callbackOnSuccess, callbackOnFail);
        }

        private PlatformRequest Get<T>(string path, UnityAction<T> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            // Refreshed before every send because authorization_token is one field shared by all
            // calls, and a sign-in or logout between calls changes which token applies.
            UseStoredToken();
            // Declared before the send so the fail lambda can capture the variable; it reads the
            // variable only when a failure arrives.
            PlatformRequest request = null;
            // If a failure were reported before SendRequest returned, request() would still be
            // null, and the ?. in WithServerMessage falls back to the transport error.
            request = SendRequest(CurrentBaseURL + path, callbackOnSuccess, WithServerMessage(callbackOnFail, () => request));
            return request;
        }

        private PlatformRequest Post(string path, WWWForm form, UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            UseStoredToken();
            PlatformRequest request = null;
            request = SendPostRequest(CurrentBaseURL + path, form, callbackOnSuccess, WithServerMessage(callbackOnFail, () => request));
            return request;
        }

        private PlatformRequest Put(string path, WWWForm form, UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            UseStoredToken();
            PlatformRequest request = null;
            request = SendPutRequest(CurrentBaseURL + path, form, callbackOnSuccess, WithServerMessage(callbackOnFail, () => request));
            return request;
        }

        private PlatformRequest Delete(string path, UnityAction<ApiMessage> callbackOnSuccess, UnityAction<string> callbackOnFail)
        {
            UseStoredToken();
            PlatformRequest request = null;
            // The null takes the place of the form: a delete carries only the path and query.
            request = SendDeleteRequest(CurrentBaseURL + path, null, callbackOnSuccess, WithServerMessage(callbackOnFail, () => request));
            return request;
        }

        /// <summary>The signed-in user's token, else the guest token of the customization.</summary>
        private void UseStoredToken()
        {
            // HasKey decides, so any stored value is preferred over the customization's guest
            // token.
            authorization_token = PlayerPrefs.HasKey(PPREF_AUTH_TOKEN) ? PlayerPrefs.GetString(PPREF_AUTH_TOKEN) : Setting?.defaultAuthToken;
        }

        private static UnityAction<string> WithServerMessage(UnityAction<string> callbackOnFail, Func<PlatformRequest> request)
        {
            // A null fail callback stays null, so no wrapper is built for calls that ignore
            // failures, such as Logout.
            if (callbackOnFail == null)
                return null;
            // The body is read when the failure arrives; e.g. a reply {"message":"Code expired"}
            // gives "Code expired", while an empty or non-JSON body passes the transport text on.
            return error => callbackOnFail(ServerMessage(request()?.GetResponseText()) ?? error);
        }

        /// <summary>The "message" of a JSON reply, or null.</summary>
        private static string ServerMessage(string body)
        {
            if (string.IsNullOrEmpty(body))
                return null;
            try
            {
                // Only "message" is used here; the other fields of the parsed reply are ignored.
                string message = JsonConvert.DeserializeObject<ApiMessage>(body)?.message;
                // An empty message counts as none, so the transport error is used instead.
                return string.IsNullOrEmpty(message) ? null : message;
            }
            catch (JsonException)
            {
                // An HTML page or plain text makes Newtonsoft throw a JsonReaderException, a
                // JsonException, so the failure text falls back instead of the callback throwing.
                return null;
            }
        }

        /// <summary>"?a=1&amp;b=2" from name/value pairs, values escaped.</summary>
        private static string Query(params string[] pairs)
        {
            string query = "";
            // Pairs are read two at a time and an unpaired trailing name is dropped; e.g.
            // ("location","lab1","key","k2") gives "?location=lab1&key=k2", and no pairs give "".
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                query += (i == 0 ? "?" : "&") + pairs[i] + "=" + UnityWebRequest.EscapeURL(pairs[i + 1] ?? "");
            return query;
        }

        private static void AddIfSet(WWWForm form, string field, string value)
        {
            // Only null skips the field; an empty string is added.
            if (value != null)
                form.AddField(field, value);
        }

        /// <summary>The form ContentListManager reads back from PlayerPrefs.</summary>
        [Serializable]
        private class ContentListCache
        {
            public Content[] contentList;
            public Workspace[] workspaces;
        }

        #endregion

        #region Data

        /// <summary>A reply of the API; each call fills the fields it is about.</summary>
        [Serializable]
        public class ApiMessage
        {
            /// <summary>
            /// ServerMessage reads this from failure bodies and prefers it over the transport
            /// error.
            /// </summary>
            public string message;
            /// <summary>
            /// Read by SignedIn after finishing registration or an event login.
            /// </summary>
            public string token;
            /// <summary>
            /// Stored only when non-empty, so an earlier tracking token survives a reply without
            /// one.
            /// </summary>
            public string talritro_jwt;
            public AppUser app_user;
            public AppUser[] app_users;
            public Content[] content;
            public Workspace workspace;
            public Workspace[] workspaces;
            public Template[] templates;
            public string org_name;
            public string org_id;
            public string startRoomAssetBundleName;
            public int startRoomLoadMode;
            public MediaObject media_object;
            public MediaObject[] media_objects;
            public string media_file_url;
            public string thumbnail_url;
            public LearningRecord[] learning_records;
            public EventJournal journal;
        }

        [Serializable]
        public class AppUser
        {
            public string uuid;
            public string username;
            public string unique_username;
            public string email;
            public string rpm_avatar_id;
            public string org_name;
            public string org_identifier;
            public string campus_identifier;
            public string[] member_organizations;
            public EventUser event_user;
        }

        /// <summary>The user's part in an event; the role is "participant", "moderator" or "host".</summary>
        [Serializable]
        public class EventUser
        {
            public string event_role;
            public string event_room_token;
            public string event_campus_workspace_identifier;
            public string event_campus_asset_bundle_identifier;
            public Content[] event_locations;

            /// <summary>
            /// Exact, case-sensitive comparisons: at most one can be true, and an unknown or null
            /// role makes all three false.
            /// </summary>
            public bool IsParticipant => event_role == "participant";
            public bool IsModerator => event_role == "moderator";
            public bool IsHost => event_role == "host";
        }

        /// <summary>A location: a room scene offered by the platform.</summary>
        [Serializable]
        public class Content
        {
            public string identifier;
            public string locationName;
            public string assetBundleName;
            /// <summary>An AssetBundleLoader.LoadMode as a number.</summary>
            public int loadMode;
            public string description;
            public bool singleUserOnly;
            /// <summary>
            /// This is the nested LearningRecord, not the namespace-level type that
            /// CreateOrUpdateLearningRecord sends.
            /// </summary>
            public LearningRecord total_completion;
        }

        [Serializable]
        public class Workspace
        {
            public string identifier;
            public string name;
            public string description;
            public string asset_bundle_identifier;
            public string asset_bundle_access_key;
            public string owner_uuid;
            public string owner_username;
            public string owner_unique_username;
            public bool is_public;
            public string invite_code;
            /// <summary>ISO 8601, so it sorts as text.</summary>
            public string updated_at;
        }

        [Serializable]
        public class Template
        {
            public string name;
            public string description;
            public string asset_bundle_identifier;
        }

        [Serializable]
        public class MediaObject
        {
            public string identifier;
            public string name;
            public string description;
            public string mime_type;
            public bool is_public;
            public string owner_uuid;
            public string updated_at;
        }

        [Serializable]
        public class LearningRecord
        {
            /// <summary>
            /// The same field names that CreateOrUpdateLearningRecord reads from the
            /// namespace-level record, though the two are separate types.
            /// </summary>
            public string key;
            public bool completed;
            public int score;
            public int max_score;
            public bool custom_bool;
            public int custom_int;
            public float custom_float;
            public string custom_string;
        }

        [Serializable]
        public class EventJournal
        {
            public string title;
            /// <summary>
            /// Capitalised to match the "JSON" field that UpdateEventJournal sends; held here as
            /// text, not parsed.
            /// </summary>
            public string JSON;
        }

        #endregion
    }
}
