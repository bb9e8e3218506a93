/*
 * Drives one player's info panel, showing the name, mute state, host badge and global voice chat
 * state of the avatar it is bound to. ConnectToPlayer must run first, because it stores the
 * SpacesAvatarSyncFusion that every other method reads. It sets up the controls one way for the
 * local player and another way for remote players, and it subscribes UpdatePlayerInfo to the
 * avatar's change notifications. For the local player the panel also follows the static
 * push-to-talk event to lock the mic toggle, and OnDestroy removes both subscriptions.
 */
using Cysharp.Threading.Tasks;
using Melritec.Spaces.Chat;
using Melritec.Spaces.PlayerRig;
using Melritec.Spaces.Voice;
using Melritec.Spaces.Utils;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;
namespace Melritec.Spaces
{
    public class PlayerInfo : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI nameObject;

        [SerializeField]
        private GameObject audioSpriteMuted;

        [SerializeField]
        private GameObject audioSpriteUnmuted;

        [SerializeField]
        private MicrophoneDisplay localMicInfo;

        [SerializeField]
        private GameObject isHostIcon;

        [FormerlySerializedAs("globalChatBoolVarDisplay")]
        [SerializeField] private BoolVarToggleDisplay globalVoiceChatBoolVarDisplay;

        [FormerlySerializedAs("globalChatToggle")]
        [SerializeField] private Toggle globalVoiceChatToggle;

        [FormerlySerializedAs("openPrivateChat")]
        [SerializeField] private Button openPrivateTextChatButton;


        SpacesAvatarSyncFusion spacesAvatarSync;

        ChatController chatController;

        /// <summary>
        /// Requires ConnectToPlayer to have set spacesAvatarSync; the two mute sprites are optional
        /// and null-checked, but the name text and the voice chat display must be assigned.
        /// </summary>
        public void UpdatePlayerInfo()
        {
            if (audioSpriteMuted != null)
            {
                audioSpriteMuted.SetActive(spacesAvatarSync.GetPlayerIsMuted());
            }

            if (audioSpriteUnmuted != null)
            {
                audioSpriteUnmuted.SetActive(!spacesAvatarSync.GetPlayerIsMuted());
            }

            nameObject.text = spacesAvatarSync.GetPlayerName();

            globalVoiceChatBoolVarDisplay.UpdateDisplay(spacesAvatarSync.GetPlayerIsInGlobalChat());
        }

        /// <summary>
        /// Declared async void, so callers cannot await it, and the final refresh runs about 100 ms
        /// after it returns to them.
        /// </summary>
        public async void ConnectToPlayer(SpacesAvatarSyncFusion spacesAvatarSync)
        {
            this.spacesAvatarSync = spacesAvatarSync;

            // For remote players the mic and global voice chat controls only display state, and
            // the mic display stops following the local mute variable.
            if (!this.spacesAvatarSync.isLocalPlayer())
            {
                localMicInfo.GetComponent<Toggle>().interactable = false;
                localMicInfo.DontUpdateFromMuteBoolVar();
                globalVoiceChatToggle.enabled = false;
                globalVoiceChatBoolVarDisplay.enabled = false;
                openPrivateTextChatButton.gameObject.SetActive(true);
                openPrivateTextChatButton.onClick.AddListener(OnOpenChat);
            }
            else
            {
                // For the local player the chat button appears only when sending messages to
                // oneself is allowed.
                if (ChatController.Instance.AllowSelfMessage)
                {
                    openPrivateTextChatButton.gameObject.SetActive(true);
                    openPrivateTextChatButton.onClick.AddListener(OnOpenChat);
                }
                else
                {
                    openPrivateTextChatButton.gameObject.SetActive(false);
                }

                // This is a static event, so OnDestroy must remove the handler or the destroyed
                // panel would stay referenced and keep being called.
                PushToTalkController.pushToTalkEnabledChanged += OnPushToTalkChanged;

                // The mic toggle is locked while push-to-talk is on, and OnPushToTalkChanged keeps
                // that in step when the setting changes.
                localMicInfo.GetComponent<Toggle>().interactable = !PushToTalkController.PushToTalkEnabled;

                // Shows the muted sprite at once when the local mute variable is already set,
                // before the delayed refresh runs.
                if (localMicInfo.muteBool.Value)
                    if (audioSpriteMuted != null) // Set sprite if necessary
                        audioSpriteMuted.SetActive(true);
            }

            if (isHostIcon != null)
            {
                isHostIcon.SetActive(spacesAvatarSync.IsEventHost());
            }

            spacesAvatarSync.OnPlayerInfoChanged += UpdatePlayerInfo;

            await UniTask.Delay(100); // Small delay to make sure the sync var change has been updated

            UpdatePlayerInfo();
        }

        void OnPushToTalkChanged()
        {
            localMicInfo.GetComponent<Toggle>().interactable = !PushToTalkController.PushToTalkEnabled;
        }

        public void SetPlayerIsInGlobalChat(bool value)
        {
            spacesAvatarSync.SetPlayerIsInGlobalChat(value);
        }

        public void OnDestroy()
        {
            if (spacesAvatarSync != null)
                spacesAvatarSync.OnPlayerInfoChanged -= UpdatePlayerInfo;

            // Also runs for remote panels; removing a handler that was never added leaves the
            // event unchanged.
            PushToTalkController.pushToTalkEnabledChanged -= OnPushToTalkChanged;
        }

        public void OnOpenChat()
        {
            ChatController.Instance.ChatVisible = true;
            // The chat user is looked up by the avatar's unique username and then becomes the
            // message target.
            var userinfo = ChatController.Instance.GetUserinfo(spacesAvatarSync.GetUniqueUsername());
            ChatController.Instance.SetMessageTargetToUser(userinfo);

            // In VR the chat panel of the enclosing PlayerMenu is opened too, which requires this
            // panel to sit under one.
            if (SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.VR)
            {
                GetComponentInParent<PlayerMenu>().OpenChatPanel();
            }

            ChatController.Instance.RequestInputFocus();
        }
    }
}
