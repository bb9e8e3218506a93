/*
 * Drives a profile panel that shows the local player's name, email, organization and body height.
 * Through the same panel the player picks a built-in avatar or sees a downloaded custom one in a
 * preview holder, switches organization through a dropdown dialog, and types in or calibrates
 * their height. Start wires the built-in selection pages and UI listeners and subscribes to
 * LocalPlayer name and avatar-ID events; OnEnable refreshes only after Start has set isSetup.
 * OnBuiltInAvatarSelected only hands an ID to LocalPlayer, while the preview itself is loaded by
 * UpdateProfileWindow, which runs from Start, OnEnable and each OnLocalAvatarIDChanged event, and
 * routes to SelectBuiltInAvatar or DownloadCustomAvatar, both ending in PreviewAvatar.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ReadyPlayerMe.Core;
using Melritec.Spaces.Platform;
using Melritec.Spaces.PlayerRig;
using Spaces.Common;
using Spaces.Utils;
using Debug = UnityEngine.Debug;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization;

namespace Melritec.Spaces.RPM
{

    public class ProfileWindowController : MonoBehaviour
    {
        [SerializeField] private Transform previewAvatarHolder;
        [SerializeField] private GameObject previewLoadingCircle;

        [SerializeField] private RuntimeAnimatorController preview_F_AnimControl;
        [SerializeField] private RuntimeAnimatorController preview_M_AnimControl;

        [Header("BuiltIn Avatar Selection")]
        [SerializeField] private GameObject builtInAvatarWindow;
        /// <summary>
        /// Fetched in Awake from builtInAvatarWindow, so that object must carry a
        /// BuiltInAvatarSelection component or the setup call in Start fails on a null reference.
        /// </summary>
        private BuiltInAvatarSelection builtInSelectionController;
        [SerializeField] private Button builtInAvatarTabButton;

        /// <summary>
        /// Created by the field initializer and shared by both loading paths; its cancelTokenSource
        /// is cancelled in OnDestroy.
        /// </summary>
        private RPM_AvatarLoader avatarLoader = new RPM_AvatarLoader();

        [Space]
        [SerializeField] private TextMeshProUGUI userNameText;

        [SerializeField] private TextMeshProUGUI userEmailText;

        [SerializeField] private TMP_InputField userHeightInput;

        [SerializeField] private Button heightCallibrationButton;

        /// <summary>
        /// The avatar instance parented under previewAvatarHolder; PreviewAvatar destroys it when a
        /// new one arrives.
        /// </summary>
        private GameObject currentlyPreviewedAvatar;
        /// <summary>
        /// Set only after a load succeeds, so a failed load of the same ID is not blocked by the
        /// already-loaded check in LoadSelectedAvatar.
        /// </summary>
        private string currentPreviewAvatarID;

        /// <summary>
        /// Stays Vector3.zero until HeightCalibrationRoutine runs, and OnDisable treats zero as
        /// "nothing to restore".
        /// </summary>
        private Vector3 defaultPopupOffset;

        [Header("Organization")]
        [SerializeField] TextMeshProUGUI organizationText;
        public Button switchOrgButton;
        public ConfirmDialog confirmDialog;

        [Header("Localization")]
        [SerializeField] LocalizedString cancelBtn;
        [SerializeField] LocalizedString saveBtn;
        [SerializeField] LocalizedString dialogTitle;

        /// <summary>
        /// Unity calls OnEnable before Start on first activation; this flag keeps that first
        /// OnEnable from refreshing, since Start does the initial refresh itself.
        /// </summary>
        private bool isSetup;


        private void Awake()
        {
            builtInSelectionController = builtInAvatarWindow.GetComponent<BuiltInAvatarSelection>();
        }

        private void OnEnable()
        {
            Debug.Log("ProfileWindowController enabled (Avatar)");
            if (isSetup && LocalPlayer.HasLoggedIn)
            {
                UpdateProfileWindow();
            }

            if (!LocalPlayer.HasLoggedIn)
            {
                Debug.Log("Player has NOT logged in...?!");
            }
        }

        private void Start()
        {
            // Each click on a built-in page entry calls OnBuiltInAvatarSelected with that entry's
            // ID.
            builtInSelectionController.SetupBuiltInAvatarPages(AvatarController.BuiltInAvatars, OnBuiltInAvatarSelected);
            ShowBuiltInSelectionWindow();

            UpdateDisplayedName(null);
            UpdateDisplayedEmailAndOrg();
            UpdateBodyHeight();

            // Selecting the height field opens the modal dialog from StartSetHeight rather than
            // relying on typing into the field.
            userHeightInput.onSelect.AddListener((_) => StartSetHeight());
            switchOrgButton.onClick.AddListener(StartSwitchOrganization);

            heightCallibrationButton.onClick.AddListener(CalibrateAvatarHeight);

            // Both handlers are removed again in OnDestroy; the avatar-ID event uses the string
            // overload of UpdateProfileWindow.
            LocalPlayer.OnLocalDisplayNameChanged += UpdateDisplayedName;
            LocalPlayer.OnLocalAvatarIDChanged += UpdateProfileWindow;

            if (LocalPlayer.HasLoggedIn)
            {
                UpdateProfileWindow();
                // UpdateDisplayedName ignores its argument, so the label still shows
                // LocalPlayer.GetLocalPlayerName(true).
                UpdateDisplayedName("Tigerente");
            }
            else
            {
                Debug.Log("Player has NOT logged in...?!");
            }

            isSetup = true;
        }

        private void OnDisable()
        {
            // Restores the popup's body-lock offset if calibration was started, which covers the
            // coroutine being stopped by deactivation before its own restore line.
            if (defaultPopupOffset != Vector3.zero)
            {
                Debug.Log("Resetting popup offset: " + defaultPopupOffset);
                var popup = FindObjectOfType<InfoPopup>();
                if (popup != null)
                {
                    popup.GetComponent<global::HoloToolkit.Unity.SolverBodyLock>().offset = defaultPopupOffset;
                }
            }
        }

        private void OnDestroy()
        {
            // Cancels the loader's token source before unsubscribing, so event callbacks cannot
            // reach this destroyed component.
            avatarLoader.cancelTokenSource.Cancel();
            LocalPlayer.OnLocalDisplayNameChanged -= UpdateDisplayedName;
            LocalPlayer.OnLocalAvatarIDChanged -= UpdateProfileWindow;
        }


        /// <summary>
        /// Matches the string signature of OnLocalAvatarIDChanged; the argument is discarded.
        /// </summary>
        private void UpdateProfileWindow(string devnull)
        {
            UpdateProfileWindow();
        }

        private void UpdateProfileWindow()
        {
            Debug.Log("UpdateProfileWindow");
            // The calibration button is shown only when the active rig type is VR.
            heightCallibrationButton.gameObject.SetActive((SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.VR));


            if (LocalPlayer.IsGuest)
            {
                // A guest whose label equals this exact literal is sent into the name dialog with
                // cancelling disabled, so a name must be entered.
                if (userNameText.text == " (Gast)")
                {
                    StartEditName(false);
                }
            }

            if (LocalPlayer.IsGuest)
            {
                switchOrgButton.gameObject.SetActive(false);
            }
            else
            {
                SpacesPlatformClient.AppUser user = LocalPlayer.Instance.LocalAppUser;
                // The switch button is shown only when the app user exists and has at least one
                // member organization.
                if (user != null && user.member_organizations != null && user.member_organizations.Length > 0)
                {
                    switchOrgButton.gameObject.SetActive(true);
                }
                else
                {
                    switchOrgButton.gameObject.SetActive(false);
                }
            }

            // A logged-in player without an avatar ID gets a random built-in ID written to
            // LocalPlayer; this call loads no preview itself.
            if (string.IsNullOrEmpty(LocalPlayer.Instance.LocalAvatarIdentifier) && LocalPlayer.HasLoggedIn)
            {
                Debug.Log("Selecting random built in avatar.");
                OnBuiltInAvatarSelected(AvatarController.RandomBuiltinAvatarID());
            }
            else
            {
                LoadSelectedAvatar(LocalPlayer.Instance.LocalAvatarIdentifier);
            }

            UpdateDisplayedName(null);
            UpdateDisplayedEmailAndOrg();
        }

        // ----- AVATAR LOADING -----

        private void ShowBuiltInSelectionWindow()
        {
            builtInAvatarWindow.SetActive(true);
            builtInAvatarTabButton.interactable = false;
        }


        private void LoadSelectedAvatar(string avatarID)
        {
            if (string.IsNullOrEmpty(avatarID))
            {
                Debug.LogWarning("AvatarID not set", this);
                return;
            }

            // Skips reloading the avatar already in the preview; currentPreviewAvatarID changes
            // only on success.
            if (avatarID == currentPreviewAvatarID) {
                Debug.Log("Avatar already loaded.");
                return;
            }

            previewLoadingCircle.SetActive(true);

            // IDs recognised by AvatarController as built-in go through the built-in path,
            // anything else is treated as a custom download.
            if (AvatarController.IsBuiltInAvatar(avatarID))
            {
                Debug.Log("Selecting Build in Avatar");
                SelectBuiltInAvatar(avatarID);
            }
            else
            {
                Debug.Log("AvatarID not found in built in avatars, trying to load custom avatar.");
                DownloadCustomAvatar(avatarID);
            }
        }

        private void UpdateDisplayedName(string name)
        {
            // Reads the name from LocalPlayer each time, so the event argument is not needed.
            userNameText.text = LocalPlayer.GetLocalPlayerName(true);
        }

        private void UpdateDisplayedEmailAndOrg()
        {
            if (LocalPlayer.IsGuest)
            {
                userEmailText.text = "- Gast - nicht registriert -";
            }
            else
            {
                userEmailText.text = LocalPlayer.LocalUserEmail;
            }
            organizationText.text = "Organisation: " + LocalPlayer.GetOrgName();
        }
        private void UpdateBodyHeight()
        {
            // "F2" gives two decimals, e.g. 1.756 becomes "1.76", using the current culture's
            // decimal separator.
            userHeightInput.text = LocalPlayer.LocalUserBodyHeight.ToString("F2");
        }

        // ----- BUILT IN AVATARS -----

        void OnBuiltInAvatarSelected(string newAvatarID)
        {
            // An ID that cannot be isolated is logged and dropped without touching LocalPlayer.
            string avatarID = RPM_AvatarLoader.IsolateAvatarID(newAvatarID);

            if (string.IsNullOrEmpty(avatarID))
            {
                Debug.LogError("Avatar ID could not be isolated from: \nID: " + newAvatarID);
                return;
            }

            Debug.Log("Setting selected AvatarID to " + avatarID);

            if (LocalPlayer.Instance != null)
            {
                // Forget starts the task without awaiting it, so the preview is not loaded here.
                LocalPlayer.Instance.SetLocalAvatarIdentifier(avatarID).Forget();
            }
        }

        private async void SelectBuiltInAvatar(string avatarID)
        {
            Debug.Log("SelectBuiltInAvatar: " + avatarID);
            if (avatarID == null || avatarID == "")
            {
                return;
            }
            previewLoadingCircle.SetActive(true);
            // Marks the chosen tile in the selection pages before loading.
            builtInSelectionController.SelectBuiltInAvatar(avatarID);

            // Outside the start room this waits at least one 100 ms delay, then keeps polling
            // until RPM_AvatarLoader.isBusy is false; in the start room it loads at once.
            if (!RoomController.InStartroom)
            {
                do
                {
                    await UniTask.Delay(100);
                } while (RPM_AvatarLoader.isBusy);
            }

            CompletionEventArgs args = await avatarLoader.GetAvatar(avatarID, Lod.Medium, TextureAtlas.Medium);
            // On failure only the spinner is hidden; the old preview and currentPreviewAvatarID
            // stay as they were.
            if (args == null || args.Avatar == null)
            {
                previewLoadingCircle.SetActive(false);
                return;
            }
            currentPreviewAvatarID = avatarID;
            PreviewAvatar(args);
        }

        // ----- AVATAR PREVIEW and clean up -----

        private void PreviewAvatar(CompletionEventArgs args)
        {
            if (args == null || args.Avatar == null)
            {
                Debug.LogWarning("Can't preview empty avatar.");
                return;
            }

            if (previewLoadingCircle != null)
            {
                previewLoadingCircle.SetActive(false);
            }

            if (currentlyPreviewedAvatar != null)
            {
                // Destroy is deferred to the end of the frame, and the new avatar is parented only
                // after the child loop, so the loop cannot remove the incoming avatar.
                Destroy(currentlyPreviewedAvatar);
            }

            currentlyPreviewedAvatar = args.Avatar;

            if (previewAvatarHolder != null && previewAvatarHolder.childCount > 0)
            {
                foreach (Transform child in previewAvatarHolder)
                {
                    Destroy(child.gameObject);
                }
            }

            // With worldPositionStays false the avatar keeps its local transform relative to the
            // holder.
            currentlyPreviewedAvatar.transform.SetParent(previewAvatarHolder, false);

            // Half-body avatars get their legacy Animation stopped and both hands scaled to zero;
            // full-body ones are placed at local y 0.32, scaled to 0.3 and given the male
            // controller for Masculine outfits, the female one otherwise.
            if (args.Metadata.BodyType == BodyType.HalfBody)
            {
                Animation animation = args.Avatar.GetComponent<Animation>();

                if (animation != null)
                {
                    animation.playAutomatically = false;
                    animation.Stop();
                }

                currentlyPreviewedAvatar.transform.FindChildRecursive("RightHand").localScale = Vector3.zero;
                currentlyPreviewedAvatar.transform.FindChildRecursive("LeftHand").localScale = Vector3.zero;
            }
            else if (args.Metadata.BodyType == BodyType.FullBody)
            {
                currentlyPreviewedAvatar.transform.localPosition = new Vector3(0, 0.32f, 0);
                currentlyPreviewedAvatar.transform.localScale = Vector3.one * 0.3f;
                Animator animator = currentlyPreviewedAvatar.GetComponent<Animator>();
                animator.runtimeAnimatorController = args.Metadata.OutfitGender == OutfitGender.Masculine
                    ? preview_M_AnimControl
                    : preview_F_AnimControl;
            }
        }

        // ----- Change NAME, HEIGHT & ORG -----

        public void StartEditName() { StartEditName(true); }
        public void StartEditName(bool allowCancel = true)
        {
            // An empty entry is stored as "anonymous"; the dialog is prefilled with
            // GetLocalPlayerName(false), and nothing opens if no ModalInputDialog exists.
            FindObjectOfType<ModalInputDialog>()?.OpenInputDialog("Name...", (name) => LocalPlayer.Instance.SetLocalPlayerName(string.IsNullOrEmpty(name) ? "anonymous" : name), null, LocalPlayer.GetLocalPlayerName(false), allowCancel);
        }

        void StartSwitchOrganization()
        {
            string currentOrg = LocalPlayer.Instance.LocalAppUser.org_name;
            string[] orgs = LocalPlayer.Instance.LocalAppUser.member_organizations;

            // Array.IndexOf returns -1 when the current organization is not in the member list,
            // and that -1 is passed on as the preselection.
            int preselected = Array.IndexOf(orgs, currentOrg);

            confirmDialog.OpenDropdownDialog(
                helpText: "This is not displayed",
                cancelBtn: cancelBtn.GetLocalizedString(),
                confirmBtn: saveBtn.GetLocalizedString(),
                confirm: ConfirmSwitchOrg,
                cancel: null,
                labels: orgs,
                preselected: preselected,
                canCancel: true,
                dialogTitle: dialogTitle.GetLocalizedString()
            );
        }

        void ConfirmSwitchOrg(int selected)
        {
            Debug.Log("Confirm Switch Org to option: " + selected + " (" + LocalPlayer.Instance.LocalAppUser.member_organizations[selected] + ")");
            // The dialog's selected index is looked up in the same member_organizations array that
            // supplied the labels; picking the current organization does nothing.
            string targetOrg = LocalPlayer.Instance.LocalAppUser.member_organizations[selected];

            if (targetOrg != LocalPlayer.Instance.LocalAppUser.org_name)
            {
                Debug.Log("Switching Organisation!");
                SpacesPlatformClient.instance.SwitchOrganization(
                    (i) =>
                    {
                        // On success the app user is fetched again and the player is sent to the
                        // start room; no failure callback is given.
                        LocalPlayer.Instance.FetchAppUpserFromBackend(); //to be sure org-name is updated
                        RoomController.instance.GotoStartroom(false);
                    },
                    null,
                    targetOrg);
            }
        }

        public void SetAvatarHeight(string heightString)
        {
            float height;
            // A failed parse leaves height at 0, so unparsable or zero input is ignored; the parse
            // follows the current culture, so "1,75" and "1.75" can differ.
            float.TryParse(heightString, out height);
            if (height != 0)
            {
                LocalPlayer.LocalUserBodyHeight = height;
                UpdateBodyHeight();
            }
        }

        public void StartSetHeight()
        {
            // A height of 0 opens the dialog empty instead of showing "0.00".
            FindObjectOfType<ModalInputDialog>()?.OpenInputDialog("Größe...", SetAvatarHeight, null, LocalPlayer.LocalUserBodyHeight == 0 ? null : LocalPlayer.LocalUserBodyHeight.ToString("F2"), true);
        }

        // ----- Calibrate Height ------
        public void CalibrateAvatarHeight()
        {
            StartCoroutine(HeightCalibrationRoutine());
        }

        /// <summary>
        /// Moves the popup 0.8 forward, then shows 3 s of instructions and a countdown of 1 + 1 +
        /// 0.95 s, about 5.95 s in total. It then takes the main camera's local y as body height,
        /// rescales the local player's avatar and restores the offset.
        /// </summary>
        public IEnumerator HeightCalibrationRoutine()
        {
            InfoPopup popup = FindObjectOfType<InfoPopup>();
            global::HoloToolkit.Unity.SolverBodyLock solver = popup.GetComponent<global::HoloToolkit.Unity.SolverBodyLock>();
            defaultPopupOffset = solver.offset;
            solver.offset = new Vector3(0, 0, 0.8f);
            popup.ShowText("Bitte schauen Sie geradeaus.", 3);
            yield return new WaitForSeconds(3);
            popup.ShowText("Kalibrierung erfolgt in 3", 1);
            yield return new WaitForSeconds(1);
            popup.ShowText("Kalibrierung erfolgt in 2", 1);
            yield return new WaitForSeconds(1);
            popup.ShowText("Kalibrierung erfolgt in 1", 1);
            yield return new WaitForSeconds(0.95f);
            LocalPlayer.LocalUserBodyHeight = Camera.main.transform.localPosition.y;
            UpdateBodyHeight();
            SpacesPlayer.LocalPlayer.GetComponentInChildren<RPM_AvatarToPlayerRig>().RescaleAvatar();
            solver.offset = defaultPopupOffset;
        }

        // ----- CUSTOM AVATAR DOWNLOADER -----

        private async void DownloadCustomAvatar(string avatarID)
        {
            previewLoadingCircle.SetActive(true);
            CompletionEventArgs args = await avatarLoader.GetAvatar(avatarID, Lod.Medium, TextureAtlas.Medium);
            if (args == null || args.Avatar == null)
            {
                previewLoadingCircle.SetActive(false);
                return;
            }
            // Half-body custom avatars are destroyed and not previewed, and their ID is not
            // recorded.
            if (args.Metadata.BodyType == BodyType.HalfBody)
            {
                Destroy(args.Avatar);
                previewLoadingCircle.SetActive(false);
                return;
            }
            currentPreviewAvatarID = avatarID;
            PreviewAvatar(args);
            // Clears the built-in tile selection, since the preview now shows a custom avatar.
            builtInSelectionController.SelectBuiltInAvatar("");
        }
    }
}
