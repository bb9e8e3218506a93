/*
 * Runs the start screen's sign-in flow and decides which panel to show from the LocalPlayer state
 * and the CustomizationLoader settings. Start applies the footer logo, wires the name buttons and
 * calls UpdateLoginScreen, the central branch that later callbacks call again to redraw. Email
 * registration, the confirmation code, event login and the name form each open the shared
 * ModalInputDialog, store what was typed in a label or field, and post it through
 * SpacesPlatformClient. Its callbacks write the server's message into messageText, then either
 * redraw the panels or move on to the main menu or the start room.
 */
using Melritec.Spaces.Customization;
using Melritec.Spaces.Platform;
using Melritec.Spaces.Utils;
using System.Collections;
using System.Net.Mail;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    /// <summary>
    /// Unity adds a Canvas automatically when this component is placed on an object without one.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class WelcomeUI : MonoBehaviour
    {
        /// <summary>
        /// Panels and buttons that SwitchToAppUserLogin and SwitchToEventUserLogin turn on and off;
        /// the two text labels also hold the entered email and registration code that later
        /// requests read back.
        /// </summary>
        [Header("Login window")]
        public GameObject container_loginScreen;
        public GameObject container_appUserlogin;
        public GameObject container_eventUserLogin;
        public GameObject container_guestLogin;
        public GameObject container_button_login_as_event_user;
        public GameObject container_button_login_with_email;
        public TMP_Text userRegisterEmailText;
        public TMP_Text codeText;

        [Header("Event Login")]
        public TMP_Text eventCodeText;
        public TMP_Text usernameText;
        public TMP_Text loginCodeText;

        /// <summary>
        /// Form shown to registered users whose display name or unique username is still empty; the
        /// two labels hold the values that FinalizeRegistration submits.
        /// </summary>
        [Header("Formular - Additional user infos")]
        public GameObject container_additionalUserInfos;
        [SerializeField] private Button userNameButton;
        [SerializeField] private Button uniqueUsernameButton;
        [SerializeField] private TMP_Text emailDisplay;
        [SerializeField] private TMP_Text userNameText;
        [SerializeField] private TMP_Text uniqueUsernameText;

        [Space]
        public TMP_Text messageText;
        public Image footerImage;
        private ModalInputDialog modalInput;

        /// <summary>
        /// Looks up the dialog in the scene on first use and caches it; while none is found the
        /// field stays null, so each access searches again.
        /// </summary>
        private ModalInputDialog ModalInput
        {
            get
            {
                if (modalInput == null)
                {
                    modalInput = FindObjectOfType<ModalInputDialog>();
                }

                return modalInput;
            }
        }

        [SerializeField]
        [Header("Localized Strings")]
        private LocalizedString emailPlaceholder;
        [SerializeField]
        private LocalizedString codePlaceholder;
        [SerializeField]
        private LocalizedString confirmationCodeSent;
        [SerializeField]
        private LocalizedString invalidEmail;
        [SerializeField]
        private LocalizedString registrationCodePlaceholder;
        [SerializeField]
        private LocalizedString displayNamePlaceholder;
        [SerializeField]
        private LocalizedString userIdPlaceholder;
        [SerializeField]
        private LocalizedString selectNameAndId;

        /// <summary>
        /// The listeners are added only here, so the name buttons work only after Start has run.
        /// </summary>
        private void Start()
        {
            var customizedFooterLogo = CustomizationLoader.Instance.customizationSetting.footerLogo;
            if (customizedFooterLogo != null)
            {
                footerImage.sprite = customizedFooterLogo;
                footerImage.enabled = true;
            }
            else
            {
                footerImage.enabled = false;
            }

            userNameButton.onClick.AddListener(ChangeUserName);
            uniqueUsernameButton.onClick.AddListener(ChangeUniqueUsername);

            UpdateLoginScreen();
        }

        /// <summary>
        /// The last confirmed event-login inputs; they start empty, and TrySendEventLogin posts
        /// only once none of them is empty.
        /// </summary>
        private string eventCode = "";
        private string eventUsername = "";
        private string eventLoginCode = "";

        public void UpdateLoginScreen()
        {
            Debug.Log("Update Login Screen");

            // Clears any earlier status message; callbacks that redraw must therefore write their
            // message after calling this method.
            messageText.text = " ";

            if (!LocalPlayer.IsGuest)
            {
                Debug.Log("WelcomeUI: User is already registered.");
                container_loginScreen.SetActive(false);

                // Either missing name sends the user to the form; ValidateAppUser then replaces
                // both labels with the values the server returns.
                if (string.IsNullOrEmpty(LocalPlayer.Instance.LocalAppUser.username) ||
                    string.IsNullOrEmpty(LocalPlayer.Instance.LocalAppUser.unique_username))
                {
                    Debug.Log("WelcomeUI: User is new. Show additional user infos formular.");
                    container_additionalUserInfos.SetActive(true);
                    emailDisplay.text = LocalPlayer.Instance.LocalAppUser.email;
                    userNameText.text = LocalPlayer.Instance.LocalAppUser.username;
                    uniqueUsernameText.text = LocalPlayer.Instance.LocalAppUser.unique_username;
                    ValidateAppUserInfo(LocalPlayer.Instance.LocalAppUser.username, LocalPlayer.Instance.LocalAppUser.unique_username);
                }
                else
                {
                    // A complete profile is first refreshed from the backend before the main menu
                    // opens.
                    StartCoroutine(LoginRoutine());
                }
            }
            else
            {
                // A guest who has already logged in skips the login panel and enters the menu
                // without a backend fetch.
                if (LocalPlayer.HasLoggedIn)
                {
                    Login();
                }
                else
                {
                    Debug.Log("WelcomeUI: User is new. Show registration / login dialogue");
                    container_loginScreen.SetActive(true);
                    container_additionalUserInfos.SetActive(false);
                    // When event login is enabled it is shown first, and the app-user panel is
                    // reached through its own button.
                    if (CustomizationLoader.Instance.customizationSetting.showEventUserLogin)
                    {
                        SwitchToEventUserLogin();
                    }
                    else
                    {
                        SwitchToAppUserLogin();
                    }
                }
            }
        }

        /// <summary>
        /// Resets the email and code labels to their localized placeholders, so anything typed
        /// earlier is no longer shown; the event-login button and guest login follow the
        /// customization flags.
        /// </summary>
        public void SwitchToAppUserLogin()
        {
            var customizationSetting = CustomizationLoader.Instance.customizationSetting;
            
            container_appUserlogin.SetActive(true);
            container_eventUserLogin.SetActive(false);

            container_button_login_as_event_user.SetActive(customizationSetting.showEventUserLogin);
            container_guestLogin.SetActive(customizationSetting.allowGuestLogin);
            
            userRegisterEmailText.text = emailPlaceholder.GetLocalizedString();
            codeText.text = codePlaceholder.GetLocalizedString();
        }

        /// <summary>
        /// Guest login is hidden here whatever the settings say; the event labels and stored fields
        /// are left unchanged.
        /// </summary>
        public void SwitchToEventUserLogin()
        {
            var customizationSetting = CustomizationLoader.Instance.customizationSetting;
            
            container_appUserlogin.SetActive(false);
            container_eventUserLogin.SetActive(true);
            container_guestLogin.SetActive(false);
            
            container_button_login_with_email.SetActive(customizationSetting.showAppUserLogin);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        #region Register

        /// <summary>
        /// The localized placeholder is the dialog prompt, and the confirmed text goes to
        /// OnConfirmEnterEmail.
        /// </summary>
        public void StartRegister()
        {
            ModalInput.OpenInputDialog(emailPlaceholder.GetLocalizedString(), OnConfirmEnterEmail, null, null, true);
        }

        /// <summary>
        /// The localized confirmation text is passed through string.Format, so the email is
        /// inserted wherever that text has its placeholder; invalid input only shows a message and
        /// sends nothing.
        /// </summary>
        public void OnConfirmEnterEmail(string email)
        {
            Debug.Log("Input: " + email);

            if (IsValidEmail(email))
            {
                messageText.text = string.Format(confirmationCodeSent.GetLocalizedString(), email);
                userRegisterEmailText.text = email;
                SpacesPlatformClient.instance.PostRegister(CallbackOnSuccess, CallbackOnFail, userRegisterEmailText.text);
            }
            else
            {
                messageText.text = invalidEmail.GetLocalizedString();
            }
        }

        /// <summary>
        /// Reads the email back from the label; after SwitchToAppUserLogin the label holds the
        /// placeholder, which fails IsValidEmail unless an email was entered through the dialog.
        /// </summary>
        public void OnRegistrationButtonPressed()
        {
            if (IsValidEmail(userRegisterEmailText.text) == true)
            {
                messageText.text = string.Format(confirmationCodeSent.GetLocalizedString(), userRegisterEmailText.text);
                SpacesPlatformClient.instance.PostRegister(CallbackOnSuccess, CallbackOnFail, userRegisterEmailText.text);
            }
            else
            {
                messageText.text = invalidEmail.GetLocalizedString();
            }
        }
        
        public void StartRegistrationCode()
        {
            ModalInput.OpenInputDialog(registrationCodePlaceholder.GetLocalizedString(), OnConfirmEnterRegistrationCode, null, null, true);
        }

        /// <summary>
        /// The key is not checked before it is sent, so an empty entry is still posted; success
        /// leads to CallbackOnRegistrationSuccess.
        /// </summary>
        public void OnConfirmEnterRegistrationCode(string registration_key)
        {
            Debug.Log("Input: " + registration_key);

            codeText.text = registration_key; 
            SpacesPlatformClient.instance.PostFinishRegistration(CallbackOnRegistrationSuccess, CallbackOnFail, codeText.text);
        }

        public void OnSendRegistrationCodeButtonPressed()
        {
            SpacesPlatformClient.instance.PostFinishRegistration(CallbackOnRegistrationSuccess, CallbackOnFail, codeText.text);
        }
        #endregion


        #region Event-Login

        /// <summary>
        /// The prompt is the label's current text and the dialog starts with the stored value; the
        /// lambda updates both before trying to send.
        /// </summary>
        public void StartEditEventCode()
        {
            ModalInput.OpenInputDialog(eventCodeText.text, (string value) =>
            {
                eventCodeText.text = eventCode = value;
                TrySendEventLogin();
            }, null, eventCode, true);
        }

        public void StartEditUsername()
        {
            ModalInput.OpenInputDialog(usernameText.text, (string value) =>
            {
                usernameText.text = eventUsername = value;
                TrySendEventLogin();
            }, null, eventUsername, true);
        }

        public void StartEditLoginCode()
        {
            ModalInput.OpenInputDialog(loginCodeText.text, (string value) =>
            {
                loginCodeText.text = eventLoginCode = value;
                TrySendEventLogin();
            }, null, eventLoginCode, true);
        }

        /// <summary>
        /// With code "A1" and username "sam" set, entering login code "42" triggers the post; any
        /// later edit posts again with all three values.
        /// </summary>
        private void TrySendEventLogin()
        {
            if (eventCode != "" && eventUsername != "" && eventLoginCode != "")
            {
                SpacesPlatformClient.instance.PostEventLogin(CallbackOnEventLoginSuccess, CallbackOnFail, eventCode, eventUsername, eventLoginCode);
            }
        }

        #endregion

        #region callbacks

        /// <summary>
        /// Shows the server's reply to the registration request; the panels stay as they are.
        /// </summary>
        public void CallbackOnSuccess(SpacesPlatformClient.ApiMessage msg)
        {
            Debug.Log("Success: " + msg.message);
            messageText.text = msg.message;
        }

        /// <summary>
        /// Redraws first because UpdateLoginScreen blanks messageText; writing the message
        /// afterwards keeps it visible.
        /// </summary>
        public void CallbackOnRegistrationSuccess(SpacesPlatformClient.ApiMessage msg)
        {
            Debug.Log("Success: " + msg.message);
            UpdateLoginScreen();
            messageText.text = msg.message;
        }

        /// <summary>
        /// An event user is given a random built-in avatar when none is set, and the room change
        /// waits for that call to finish; other users get a redraw followed by the message.
        /// </summary>
        public async void CallbackOnEventLoginSuccess(SpacesPlatformClient.ApiMessage msg)
        {
            Debug.Log("Success: " + msg.message);

            if (LocalPlayer.IsEventUser)
            {
                messageText.text = msg.message;
                
                if (string.IsNullOrEmpty(LocalPlayer.Instance.LocalAvatarIdentifier))
                {
                    Debug.Log("Selecting random builtin avatar.");
                    await LocalPlayer.Instance.SetLocalAvatarIdentifier(AvatarController.RandomBuiltinAvatarID());
                }
                
                RoomController.instance.GotoStartroom(false);
            }
            else
            {
                UpdateLoginScreen();
                messageText.text = msg.message;
            }
        }

        /// <summary>
        /// Shows the failure text exactly as received.
        /// </summary>
        public void CallbackOnFail(string msg)
        {
            Debug.Log("Fail: " + msg);
            messageText.text = msg;
        }
        #endregion

        #region login/logout

        /// <summary>
        /// Logs out with false, then redraws the panels to match the new player state.
        /// </summary>
        public void Logout()
        {
            LocalPlayer.Logout(false);
            UpdateLoginScreen();
        }

        /// <summary>
        /// Enters the main menu without fetching user data; it needs a StartMenuUI in the scene.
        /// </summary>
        public void Login()
        {
            Debug.Log("WelcomeUI: Login (as Guest)");
            ContentListManager.instance.UpdateContentList();
            FindObjectOfType<StartMenuUI>().SwitchToMainMenu();
        }

        /// <summary>
        /// Polls the request each frame until it is done, then continues whether it succeeded or
        /// not.
        /// </summary>
        IEnumerator LoginRoutine()
        {
            Debug.Log("WelcomeUI: LoginRoutine - fetch userinfos from backend.");
            var request = LocalPlayer.Instance.FetchAppUpserFromBackend();
            yield return new WaitUntil(() => request.isDone);

            ContentListManager.instance.UpdateContentList();
            FindObjectOfType<StartMenuUI>().SwitchToMainMenu();
		}

        /// <summary>
        /// Checks input before any registration request is sent.
        /// </summary>
        bool IsValidEmail(string email)
        {
            // Prüfe, ob die E-Mail-Adresse nicht mit einem Punkt endet
            if (email.Trim().EndsWith("."))
            {
                return false;
            }

            try
            {
                var addr = new MailAddress(email);
                return addr.Address == email.Trim();
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region additional user infos

        /// <summary>
        /// The dialog starts with the current display name, and the confirmed text goes to
        /// GetUsernameFromInput.
        /// </summary>
        private void ChangeUserName()
        {
            // Open input dialog to get user name from input
            ModalInput.OpenInputDialog(displayNamePlaceholder.GetLocalizedString(), GetUsernameFromInput, null, userNameText.text, true);
        }

        /// <summary>
        /// The dialog starts with the current unique username, and the confirmed text goes to
        /// GetUniqueUsernameFromInput.
        /// </summary>
        private void ChangeUniqueUsername()
        {
            // Open input dialog to get unique username from input
            ModalInput.OpenInputDialog(userIdPlaceholder.GetLocalizedString(), GetUniqueUsernameFromInput, null, uniqueUsernameText.text, true);
        }

        /// <summary>
        /// The typed name is shown at once, then validated together with the current unique
        /// username.
        /// </summary>
        private void GetUsernameFromInput(string userName)
        {
            userNameText.text = userName;
            ValidateAppUserInfo(userName, uniqueUsernameText.text);
        }

        /// <summary>
        /// Input is lowercased, so "Alice" is sent as "alice"; unlike the display name, the label
        /// changes only when the validation reply arrives.
        /// </summary>
        private void GetUniqueUsernameFromInput(string uniqueUsername)
        {
            uniqueUsername = uniqueUsername.ToLower();
            ValidateAppUserInfo(userNameText.text, uniqueUsername);
        }

        /// <summary>
        /// No failure handler is passed, so on failure the labels keep their current values.
        /// </summary>
        private void ValidateAppUserInfo(string username, string uniqueUsername)
        {
            // is called when the user changes its name 
            SpacesPlatformClient.instance.ValidateAppUser((SpacesPlatformClient.ApiMessage msg) =>
            {
                userNameText.text = msg.app_user.username;
                uniqueUsernameText.text = msg.app_user.unique_username;
            }, null, username, uniqueUsername);
        }

        /// <summary>
        /// Validates the two labels again and updates the user only with the names the server
        /// returned, so the update never runs before validation succeeds; the login routine then
        /// refreshes the user and opens the menu.
        /// </summary>
        public void FinalizeRegistration()
        {
            // first make sure we have display name and id
            if (string.IsNullOrEmpty(userNameText.text) || string.IsNullOrEmpty(uniqueUsernameText.text))
            {
                messageText.text = selectNameAndId.GetLocalizedString();
                return;
            }

            SpacesPlatformClient.instance.ValidateAppUser((SpacesPlatformClient.ApiMessage msg) => {
                SpacesPlatformClient.instance.UpdateAppUser((SpacesPlatformClient.ApiMessage a) =>
                {
                    StartCoroutine(LoginRoutine());
                }, null, msg.app_user.username, msg.app_user.unique_username, null);
            }, null, userNameText.text, uniqueUsernameText.text);
        }
        #endregion
    }
}
