/*
 * Describes the local user (name, guest status, organization, event role, platform, input mode,
 * local time and date) as a German text block wrapped in user_info tags for the assistant prompt.
 * Identity values come from the LocalPlayer singleton when it exists, with a settable name and an
 * inspector default behind it. The platform comes from the rig manager's rig type, falling back to
 * an XR device check, unless the inspector override is on. Input mode follows from the platform,
 * and display helpers map enums and role strings to German labels. Instance is registered in
 * OnEnable and released in OnDisable.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Spaces.Common;
using Melritec.Spaces;
using Melritec.Spaces.PlayerRig;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Context provider that gathers information about the current user.
    /// Provides context-aware information to the AI assistant about user's platform, input mode, name, time, and date.
    /// </summary>
    public class ClaraUserContextProvider : MonoBehaviour
    {
        /// <summary>
        /// Only the first enabled instance registers; later ones log an error and leave it
        /// unchanged.
        /// </summary>
        public static ClaraUserContextProvider Instance { get; private set; }

        [Header("User Info")]
        [Tooltip("Default user name if not set")]
        [SerializeField]
        private string defaultUserName = "Nutzer";

        [Header("Platform Override (for testing)")]
        [Tooltip("Override the detected platform")]
        [SerializeField]
        private bool overridePlatform = false;

        /// <summary>
        /// Used only while overridePlatform is true; CurrentPlatform then skips detection entirely.
        /// </summary>
        [SerializeField]
        private Platform overriddenPlatform = Platform.PC;

        [SerializeField]
        [Header("Debug")]
        private bool debugMode = false;

        // User info
        private string userName;

        #region Platform & Input Mode

        public enum Platform
        {
            WebGL,
            Tablet,
            PC,
            VR
        }

        public enum InputMode
        {
            SingleHand,
            TwoHands
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the current user name. Falls back to "Nutzer" if not set.
        /// </summary>
        public string UserName
        {
            get
            {
                // Precedence: a non-empty LocalUserName from LocalPlayer, then a name assigned
                // through the setter, then defaultUserName, so the setter has no visible effect
                // while LocalPlayer supplies a name.
                if (Utils.Singleton<LocalPlayer>.Instance != null && !string.IsNullOrEmpty(Utils.Singleton<LocalPlayer>.Instance.LocalUserName))
                {
                    return Utils.Singleton<LocalPlayer>.Instance.LocalUserName;
                }

                if (!string.IsNullOrEmpty(userName))
                {
                    return userName;
                }

                return defaultUserName;
            }
            set
            {
                userName = value;
                Log($"User name set to: {userName}");
            }
        }

        /// <summary>
        /// Gets the current platform.
        /// </summary>
        public Platform CurrentPlatform
        {
            get
            {
                if (overridePlatform)
                {
                    return overriddenPlatform;
                }

                return DetectPlatform();
            }
        }

        /// <summary>
        /// Gets the current input mode based on platform.
        /// </summary>
        public InputMode CurrentInputMode
        {
            get
            {
                // Recomputed on each read, so it follows platform changes and the override.
                return GetInputModeForPlatform(CurrentPlatform);
            }
        }

        /// <summary>
        /// Gets the current time formatted as "HH:mm" (German format).
        /// </summary>
        public string CurrentTime
        {
            get
            {
                // Uses the device's local clock; "HH" is a 24-hour hour, e.g. 2:05 pm becomes
                // 14:05.
                return DateTime.Now.ToString("HH:mm");
            }
        }

        /// <summary>
        /// Gets the current date formatted in German: "Dienstag, 11. Maerz 2025"
        /// </summary>
        public string CurrentDate
        {
            get
            {
                return FormatGermanDate(DateTime.Now);
            }
        }

        /// <summary>
        /// Gets the current locale/language code (e.g., "de", "en", "es").
        /// Uses Unity Localization System if available, otherwise falls back to system language.
        /// </summary>
        public string Language
        {
            get
            {
                // Try to get locale from Unity's Localization system
                var locale = LocalizationSettings.SelectedLocale;
                // Null when no locale is selected; the system language then decides.
                string localeCode = locale?.Identifier.Code;

                if (!string.IsNullOrEmpty(localeCode))
                {
                    return localeCode;
                }

                // Fallback to system language
                switch (Application.systemLanguage)
                {
                    // Only German and Spanish get their own codes; English and every other system
                    // language return "en".
                    case SystemLanguage.German:
                        return "de";
                    case SystemLanguage.Spanish:
                        return "es";
                    case SystemLanguage.English:
                    default:
                        return "en";
                }
            }
        }

        /// <summary>
        /// Gets whether the local player is a guest.
        /// </summary>
        public bool IsGuest
        {
            get
            {
                // The LocalPlayer singleton must exist before the static IsGuest flag is
                // consulted; without it the user is not a guest.
                return Utils.Singleton<LocalPlayer>.Instance != null && LocalPlayer.IsGuest;
            }
        }

        /// <summary>
        /// Gets the event role of the local player (e.g., "host", "participant", or null).
        /// </summary>
        public string EventRole
        {
            get
            {
                // Null without a LocalPlayer; BuildContextDescription then omits the role line.
                if (Utils.Singleton<LocalPlayer>.Instance == null)
                    return null;
                return LocalPlayer.EventRole;
            }
        }

        /// <summary>
        /// Gets the organization name of the local player.
        /// </summary>
        public string OrganizationName
        {
            get
            {
                // Null without a LocalPlayer; BuildContextDescription then omits the organization
                // line.
                if (Utils.Singleton<LocalPlayer>.Instance == null)
                    return null;
                return LocalPlayer.GetOrgName();
            }
        }

        #endregion

        #region Lifecycle

        protected virtual void OnEnable()
        {
            if (Instance != null && Instance != this)
            {
                Debug.LogError($"[{nameof(ClaraUserContextProvider)}] Multiple instances detected.", this);
                return;
            }
            Instance = this;
            // Logs the platform detected at enable time; detection runs again on every later read.
            Log($"User context initialized. Platform: {CurrentPlatform}, Input: {CurrentInputMode}");
        }

        protected virtual void OnDisable()
        {
            if (Instance == this) Instance = null;
        }

        #endregion

        #region Context Building

        /// <summary>
        /// Builds the XML-wrapped user context description for the AI Assistant prompt.
        /// </summary>
        public string BuildContextDescription()
        {
            // Name, platform, input mode, time and date lines are always present; the guest,
            // organization and role lines appear only when set, and OrganizationName and EventRole
            // are each read twice per call.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<user_info>");
            sb.AppendLine($"Name: {UserName}");

            if (IsGuest)
            {
                sb.AppendLine($"Status: Gast");
            }

            // Organization info
            if (!string.IsNullOrEmpty(OrganizationName))
            {
                sb.AppendLine($"Organisation: {OrganizationName}");
            }

            // Event role
            if (!string.IsNullOrEmpty(EventRole))
            {
                sb.AppendLine($"Event-Rolle: {GetEventRoleDisplayName(EventRole)}");
            }

            sb.AppendLine($"Plattform: {GetPlatformDisplayName(CurrentPlatform)}");
            sb.AppendLine($"Eingabemodus: {GetInputModeDisplayName(CurrentInputMode)}");
            // The suffix follows the HH:mm value, e.g. "14:05 Uhr".
            sb.AppendLine($"Aktuelle Zeit: {CurrentTime} Uhr");
            sb.AppendLine($"Datum: {CurrentDate}");
            sb.Append("</user_info>");

            return sb.ToString();
        }

        #endregion

        #region Platform Detection (Using PlayerRig + Active Input Methods)

        /// <summary>
        /// The rig type decides when the rig manager exists: VR gives VR, Mobile gives Tablet, and
        /// Desktop gives WebGL in a browser player or PC otherwise. Without the manager, or for a
        /// rig type with no case, an active XR device means VR and everything else is PC.
        /// </summary>
        private Platform DetectPlatform()
        {
            if (SpacesRigManager.Instance != null)
            {
                switch (SpacesRigManager.Instance.CurrentRigType)
                {
                    case SpacesPlayerRigType.VR:
                        return Platform.VR;

                    case SpacesPlayerRigType.Mobile:
                        return Platform.Tablet;

                    case SpacesPlayerRigType.Desktop:
                        // Check for WebGL (no XR on WebGL either)
                        if (Application.platform == RuntimePlatform.WebGLPlayer)
                        {
                            return Platform.WebGL;
                        }
                        return Platform.PC;
                }
            }

            // Fallback detection
            // Check VR
            if (UnityEngine.XR.XRSettings.isDeviceActive)
            {
                return Platform.VR;
            }

            // Default to PC for desktop
            return Platform.PC;
        }

        /// <summary>
        /// Only VR yields two hands; every other platform, Tablet and WebGL included, is single
        /// hand.
        /// </summary>
        private InputMode GetInputModeForPlatform(Platform platform)
        {
            switch (platform)
            {
                case Platform.VR:
                    return InputMode.TwoHands;
                default:
                    return InputMode.SingleHand;
            }
        }

        #endregion

        #region Display Name Helpers

        private string GetPlatformDisplayName(Platform platform)
        {
            switch (platform)
            {
                case Platform.WebGL:
                    return "WebGL (Browser)";
                case Platform.Tablet:
                    return "Tablet";
                case Platform.PC:
                    return "PC";
                case Platform.VR:
                    return "VR";
                default:
                    // Values without a case fall back to the raw enum name.
                    return platform.ToString();
            }
        }

        private string GetInputModeDisplayName(InputMode mode)
        {
            switch (mode)
            {
                case InputMode.SingleHand:
                    return "Eine Hand";
                case InputMode.TwoHands:
                    return "Zwei Haende";
                default:
                    return mode.ToString();
            }
        }

        private string GetEventRoleDisplayName(string role)
        {
            // Matching is case-insensitive via ToLower, so "Host" and "HOST" both give the host
            // label; unknown roles are returned as given, and null becomes an empty string.
            switch (role?.ToLower())
            {
                case "host":
                    return "Gastgeber";
                case "participant":
                    return "Teilnehmer";
                default:
                    return role ?? "";
            }
        }

        /// <summary>
        /// Formats a date in German style: "Dienstag, 11. Maerz 2025"
        /// </summary>
        private string FormatGermanDate(DateTime date)
        {
            // The list starts at Sunday because DayOfWeek numbers Sunday as 0, so the cast indexes
            // it directly.
            string[] dayNames = new string[] { "Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag" };
            string[] monthNames = new string[] { "Januar", "Februar", "Maerz", "April", "Mai", "Juni",
                                                  "Juli", "August", "September", "Oktober", "November", "Dezember" };

            string dayName = dayNames[(int)date.DayOfWeek];
            // Month is 1-based, so March (3) reads index 2.
            string monthName = monthNames[date.Month - 1];

            // The day number has no leading zero and is followed by a period, then the month name
            // and the year.
            return $"{dayName}, {date.Day}. {monthName} {date.Year}";
        }

        #endregion

        private void Log(string message)
        {
            // Output only when debugMode is enabled in the inspector.
            if (debugMode)
                Debug.Log($"[ClaraUserContext] {message}");
        }
    }
}
