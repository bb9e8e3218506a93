/*
 * Keeps the local user's AppUser record in a singleton that survives scene loads, restoring it
 * from a JSON string in PlayerPrefs on Awake and writing it back whenever Save runs. Accessors for
 * name, email, event role, organisation and campus read that record and fall back to PlayerPrefs
 * or to `instance` where the record has no value. Guest status is decided only by whether an email
 * key exists in PlayerPrefs. Changes go through SetLocalAppUser, which guests reach directly and
 * logged-in users reach through a backend update followed by a refetch; it compares the old and
 * new records and raises the matching change events. Logout clears the record and its stored keys,
 * notifies listeners and then logs out on the backend.
 */
using System;
using Cysharp.Threading.Tasks;
using Melritec.Spaces.Chat;
using Melritec.Spaces.Platform;
using Melritec.Spaces.Utils;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR;
using static Melritec.Spaces.Platform.SpacesPlatformClient;

namespace Melritec.Spaces
{
    public class LocalPlayer : Singleton<LocalPlayer>
    {
        public const string PPREF_USER_EMAIL = "Spaces.User.Email";
        public const string PPREF_USER_BODY_HEIGHT = "Spaces.User.BodyHeight";
        public const string PPREF_CAMPUS_ASSETBUNDLEIDENTIFIER = "Spaces.CampusAssetBundleIdentifier";
        public const string APP_USER_JSON = "Spaces.AppUserJson";
        /// <summary>
        /// Starts as an empty AppUser so the accessors work before anything is restored; Awake
        /// replaces it when stored JSON exists, and Logout resets it to a fresh empty one.
        /// </summary>
        private AppUser localAppUser = new();

        public AppUser LocalAppUser
        {
            get
            {
                return localAppUser;
            }
        }
        public string LocalUserName
        {
            get
            {
                return LocalAppUser?.username;
            }
        }

        public string LocalUniqueUserName
        {
            get
            {
                return LocalAppUser?.unique_username;
            }
        }

        public string LocalAvatarIdentifier
        {
            get
            {
                return LocalAppUser?.rpm_avatar_id;
            }
        }

        /// <summary>
        /// Backing value for talritro_jwt; the setter writes only this field, so a token set here
        /// is never written to PlayerPrefs by this class.
        /// </summary>
        private string _talritro_jwt;
        public string talritro_jwt
        {
            get
            {
                // An in-memory token wins; when it is null or empty the token stored in
                // PlayerPrefs is returned instead, which may itself be empty.
                if (_talritro_jwt != null && _talritro_jwt != "")
                    return _talritro_jwt;
                else
                    return PlayerPrefs.GetString("Spaces.User.Talritro.JWT");
            }
            set
            {
                _talritro_jwt = value;
            }
        }
        public bool IsTalritroUser
        {
            get
            {
                // Goes through the getter, so a token that exists only in PlayerPrefs also counts.
                return talritro_jwt != null && talritro_jwt != "";
            }
        }

        public static string LocalUserEmail
        {
            get
            {
                // Prefers the email on the current record and falls back to the stored email key,
                // which gives an empty string if neither is set.
                if (Instance.localAppUser != null && !string.IsNullOrEmpty(Instance.localAppUser.email))
                    return Instance.localAppUser.email;

                return PlayerPrefs.GetString(PPREF_USER_EMAIL);
            }
        }

        protected override void Awake()
        {
            base.Awake();

            // Without stored JSON, the empty AppUser from the field initializer stays in place.
            if (PlayerPrefs.HasKey(APP_USER_JSON))
            {
                string json = PlayerPrefs.GetString(APP_USER_JSON);
                Debug.Log("Restoring AppUser info from: " + json);
                localAppUser = JsonUtility.FromJson<AppUser>(json);
            }
        }

        public void Save()
        {
            // Serializes the whole in-memory record, so anything set only in memory, such as a
            // generated guest unique name, replaces the previously stored copy.
            string AppUserJSON = JsonUtility.ToJson(localAppUser);
            Debug.Log("Saving AppUser info to: " + AppUserJSON);
            PlayerPrefs.SetString(APP_USER_JSON, AppUserJSON);
            PlayerPrefs.Save();
        }
        public static string LocalUserUuid
        {
            get
            {
                return Instance.LocalAppUser?.uuid;
            }
        }

        public static float LocalUserBodyHeight
        {
            get
            {
                // Returns 1.7 when no height has been stored yet; the setter flushes PlayerPrefs
                // at once instead of waiting for a later Save.
                return PlayerPrefs.GetFloat(PPREF_USER_BODY_HEIGHT, 1.7f);
            }
            set
            {
                PlayerPrefs.SetFloat(PPREF_USER_BODY_HEIGHT, value);
                PlayerPrefs.Save();
            }
        }

        public static bool IsGuest
        {
            get
            {
                // Depends only on the stored email key and not on localAppUser, so a record
                // restored from JSON does not by itself make the user a non-guest.
                return !PlayerPrefs.HasKey(PPREF_USER_EMAIL);
            }
        }

        public static bool IsEventUser
        {
            get
            {
                // An event user counts only when it has a non-empty role; an event_user whose role
                // is null or empty is treated as no event user.
                return Instance.localAppUser.event_user != null && Instance.localAppUser.event_user.event_role != null && Instance.localAppUser.event_user.event_role != "";
            }
        }

        public static bool IsEventParticipant
        {
            get
            {
                return Instance.localAppUser.event_user != null && Instance.localAppUser.event_user.IsParticipant;
            }
        }
        public static bool IsEventModerator
        {
            get
            {
                return Instance.localAppUser.event_user != null && Instance.localAppUser.event_user.IsModerator;
            }
        }
        public static bool IsEventHost
        {
            get
            {
                return Instance.localAppUser.event_user != null && Instance.localAppUser.event_user.IsHost;
            }
        }

        public static string EventRole
        {
            get
            {
                if (Instance.localAppUser.event_user == null)
                    return null;
                return Instance.localAppUser.event_user.event_role;
            }
        }

        private static bool hasLoggedIn = false;
        public static bool HasFollowedURLParameters = false;

        public static bool HasLoggedIn
        {
            get
            {
                return hasLoggedIn;
            }

            set
            {
                // Assigning the current value again does nothing, so the cache is refreshed only
                // on a change from false to true, and only when a UserAccessCache exists.
                if (hasLoggedIn == value)
                    return;

                hasLoggedIn = value;

                if (hasLoggedIn && UserAccessCache.Instance != null)
                {
                    UserAccessCache.Instance.RefreshCache();
                }
            }
        }


        public static event Action<string> OnEventRoleChanged;
        public static event Action OnCampusChanged;
        public static event Action OnAppUserUpated;
        /// <summary>
        /// Unlike the three above, these are plain delegate fields and not events, so code outside
        /// the class can assign or invoke them directly.
        /// </summary>
        public static Action<string> OnLocalDisplayNameChanged;
        public static Action<string> OnLocalUniqueNameChanged;
        public static Action<string> OnLocalAvatarIDChanged;
        /// <summary>
        /// True while an XR device is active, regardless of login state.
        /// </summary>
        public static bool IsVRUSer { get { return XRSettings.isDeviceActive; } }

        private void Start()
        {
            // Keeps the singleton alive across scene loads so the record and its subscribers are
            // not lost.
            DontDestroyOnLoad(gameObject);
        }

        public static string GetLocalPlayerName(bool withGuestSuffix = false)
        {
            // String concatenation treats a null name as empty, so a guest with no username and
            // withGuestSuffix true gets only the suffix " (Gast)".
            return Instance.LocalUserName + ((withGuestSuffix && IsGuest) ? " (Gast)" : "");
        }

        public static string GetLocalUniqueUserName(bool withGuestSuffix = false)
        {
            // A guest without a unique name gets one generated on the first request; it is set in
            // memory only and reaches PlayerPrefs the next time Save runs.
            if (IsGuest && String.IsNullOrEmpty(Instance.LocalUniqueUserName))
            {
                // when logged in, username may already be set
                Instance.localAppUser.unique_username = CreateUniqueGuestUsername();
            }
            return Instance.LocalUniqueUserName;
        }

        private static string CreateUniqueGuestUsername()
        {
            Debug.Log("Creating new uniqueUsername for Guest user");
            // Random.Range with int bounds excludes the upper bound, so the number runs from
            // 10000000 to 99999998 and always has eight digits, as in guest#12345678.
            return "guest#" + UnityEngine.Random.Range(10000000, 99999999);
        }

        public void SetLocalPlayerName(string playerName)
        {
            // Guests are updated locally. The new record copies only the username and avatar id,
            // so fields such as email, event_user and campus are not carried over, and each rename
            // generates a fresh unique name, which raises OnLocalUniqueNameChanged.
            if (IsGuest)
            {
                AppUser updatedUser = new AppUser()
                {
                    username = LocalAppUser.username,
                    rpm_avatar_id = LocalAppUser.rpm_avatar_id
                };
                updatedUser.username = playerName;
                updatedUser.unique_username = CreateUniqueGuestUsername();
                SetLocalAppUser(updatedUser);
            }
            else
            {
                // Logged-in users go through the backend; the completion callback refetches the
                // user, and the SetLocalAppUser call made by that refetch is what raises the
                // change events.
                instance.UpdateAppUser(__ => FetchAppUpserFromBackend(), displayName: playerName);
            }
        }

        public async UniTask SetLocalAvatarIdentifier(string avatarID)
        {
            ServerCommunicationCore.PlatformRequest updateRequest = null;
            // Returning early avoids a backend round trip and repeated events when the avatar is
            // unchanged.
            if (localAppUser != null && localAppUser.rpm_avatar_id == avatarID)
            {
                // Avatar is the same already
                return;
            }

            if (IsGuest)
            {
                // Unlike SetLocalPlayerName, this keeps the existing unique name, so no
                // unique-name change is reported.
                AppUser updateUser = new AppUser()
                {
                    username = LocalAppUser.username,
                    rpm_avatar_id = avatarID,
                    unique_username = LocalAppUser.unique_username
                };
                SetLocalAppUser(updateUser);
            }
            else
            {
                updateRequest = instance.UpdateAppUser(__ => FetchAppUpserFromBackend(), rpmAvatarID: avatarID);
                // The wait ends when the update request is done, but the refetch started by its
                // callback may still be running, so LocalAppUser can briefly still hold the old
                // avatar id.
                await UniTask.WaitUntil(() => updateRequest.isDone);
            }
        }

        public ServerCommunicationCore.PlatformRequest FetchAppUpserFromBackend()
        {
            Debug.Log("FetchAppUpserFromBackend");
            // The response's app_user replaces the whole local record; no second callback is
            // passed.
            return instance.GetUserInfo(msg => { SetLocalAppUser(msg.app_user); }, null);
        }

        public void SetLocalAppUser(AppUser newAppUser)
        {
            AppUser oldAppUser = LocalAppUser;
            localAppUser = newAppUser;
            // Save runs before any comparison, so the new record is already stored when listeners
            // are called.
            Save();
            // Change events fire only when both records are non-null; passing null stores null and
            // notifies nobody.
            if (oldAppUser != null && newAppUser != null)
            {
                if (oldAppUser.username != newAppUser.username)
                {
                    Debug.Log("Displayname changed!");
                    OnLocalDisplayNameChanged?.Invoke(newAppUser.username);
                }
                if (oldAppUser.unique_username != newAppUser.unique_username)
                {
                    Debug.Log("Unique username changed!");
                    OnLocalUniqueNameChanged?.Invoke(newAppUser.unique_username);
                }
                // Fires when an event user appears or when its role changes; losing the event
                // user, so that the new one is null, raises nothing.
                if ((oldAppUser.event_user == null && newAppUser.event_user != null) || oldAppUser.event_user != null && newAppUser.event_user != null && oldAppUser.event_user.event_role != newAppUser.event_user.event_role)
                {
                    Debug.Log("EventRole changed! New Role: " + newAppUser.event_user.event_role);
                    OnEventRoleChanged?.Invoke(newAppUser.event_user.event_role);
                }
                // An avatar change to a null or empty id is not reported.
                if (oldAppUser.rpm_avatar_id != newAppUser.rpm_avatar_id && newAppUser.rpm_avatar_id != null && newAppUser.rpm_avatar_id != "")
                {
                    Debug.Log("Avatar ID changed! New ID: " + newAppUser.rpm_avatar_id);
                    OnLocalAvatarIDChanged?.Invoke(newAppUser.rpm_avatar_id);
                }
                // This check and the event-campus check below can both raise OnCampusChanged in
                // the same call.
                if (oldAppUser.campus_identifier != newAppUser.campus_identifier)
                {
                    Debug.Log("Campus Identifer changed! New identifier: " + newAppUser.campus_identifier);
                    OnCampusChanged?.Invoke();
                }
                if ((oldAppUser.event_user == null && newAppUser.event_user != null) || oldAppUser.event_user != null && newAppUser.event_user != null && oldAppUser.event_user.event_campus_asset_bundle_identifier != newAppUser.event_user.event_campus_asset_bundle_identifier)
                {
                    Debug.Log("Event Campus Identifer changed! New identifier: " + newAppUser.event_user.event_campus_asset_bundle_identifier);
                    OnCampusChanged?.Invoke();
                }
                // Raised on every call with two non-null records, even when nothing differed.
                OnAppUserUpated?.Invoke();
            }
        }

        public static string GetOrgName()
        {
            // For guests the value comes from `instance` and not from the record.
            if (IsGuest)
                return instance.GetOrgName();
            else
                return Instance.LocalAppUser?.org_name;
        }

        public static string GetOrgIdentifier()
        {
            if (IsGuest)
                return instance.GetOrgId();
            else
                return Instance.LocalAppUser?.org_identifier;
        }

        public static string GetCampusIdentifier()
        {
            // An event campus overrides the user's own campus only for an event user whose event
            // identifier is non-empty; with a role set and an empty identifier, campus_identifier
            // is returned.
            if (IsEventUser && Instance.LocalAppUser.event_user.event_campus_asset_bundle_identifier != null && Instance.LocalAppUser.event_user.event_campus_asset_bundle_identifier != "")
                return Instance.LocalAppUser.event_user.event_campus_asset_bundle_identifier;
            return Instance.localAppUser.campus_identifier;
        }

        public static void Logout(bool allDevices = false)
        {
            // Resets the record directly and not through SetLocalAppUser, so name, avatar and role
            // change events are not raised; only the campus and AppUser-updated listeners hear
            // about it.
            Instance.localAppUser = new AppUser();
            PlayerPrefs.DeleteKey(PPREF_CAMPUS_ASSETBUNDLEIDENTIFIER);
            PlayerPrefs.DeleteKey(APP_USER_JSON);
            OnCampusChanged?.Invoke();
            OnAppUserUpated?.Invoke();
            if (UserAccessCache.Instance != null)
            {
                UserAccessCache.Instance.InvalidateCache();
            }
            // Flushes the key deletions before the backend logout and the content list refresh.
            PlayerPrefs.Save();

            instance.Logout(allDevices);
            ContentListManager.instance.UpdateContentList();

            // Setting false leaves the cache alone, because the setter refreshes it only on login.
            LocalPlayer.HasLoggedIn = false;
        }
    }
}
