/*
 * Shows either the mute button or the push-to-talk button, depending on
 * PushToTalkController.PushToTalkEnabled. It dims the whole control group to quarter opacity and
 * blocks input whenever the voice client is not Joined. Start looks up the VoiceConnection once
 * and subscribes to its state changes. Later OnEnable calls subscribe again only if that lookup
 * succeeded, and OnDisable removes both subscriptions.
 */
using UnityEngine;
using Photon.Voice.Unity;
using Photon.Realtime;

namespace Melritec.Spaces.Voice
{
	public class MicButtonSwitch : MonoBehaviour
	{
		[SerializeField] private GameObject _muteButton;
		[SerializeField] private GameObject _pushToTalkButton;
		[SerializeField] private CanvasGroup _canvasGroup;

		private VoiceConnection _voiceConnection;
		/// <summary>
		/// Set only when Start found a client; OnEnable runs before Start on first activation, so
		/// the first hookup always happens in Start.
		/// </summary>
		private bool _voiceInitialized;

		private void OnEnable()
		{
			_muteButton.SetActive(!PushToTalkController.PushToTalkEnabled);
			_pushToTalkButton.SetActive(PushToTalkController.PushToTalkEnabled);
			PushToTalkController.pushToTalkEnabledChanged += OnSettingsChanged;
			if (_voiceInitialized)
			{
				_voiceConnection.Client.StateChanged += OnVoiceConnectionChanged;
				// The handler ignores the previous state, so passing Disconnected just applies the
				// client's current state at once.
				OnVoiceConnectionChanged(ClientState.Disconnected, _voiceConnection.Client.State);
			}

		}
		
		private void Start()
		{
			if (!_voiceInitialized)
			{
				_voiceConnection = FindObjectOfType<VoiceConnection>();
				if (_voiceConnection != null && _voiceConnection.Client != null)
				{
					_voiceConnection.Client.StateChanged += OnVoiceConnectionChanged;
					OnVoiceConnectionChanged(ClientState.Disconnected, _voiceConnection.Client.State);
					_voiceInitialized = true;
				}
				else
				{
					Debug.LogError("Voice connection not found. Mic toggle might not work.", this);
				}
			}
		}

        private void OnDisable()
        {
	        PushToTalkController.pushToTalkEnabledChanged -= OnSettingsChanged;

			if (_voiceInitialized)
				_voiceConnection.Client.StateChanged -= OnVoiceConnectionChanged;
        }
		
		private void OnSettingsChanged()
		{
			_muteButton.SetActive(!PushToTalkController.PushToTalkEnabled);
			_pushToTalkButton.SetActive(PushToTalkController.PushToTalkEnabled);
		}

		private void OnVoiceConnectionChanged(ClientState _, ClientState state2)
		{
			// Without a canvas group, connection changes have no visible effect.
			if (_canvasGroup == null)
				return;
			if (state2 == ClientState.Joined)
			{
				_canvasGroup.alpha = 1;
				_canvasGroup.interactable = true;
			}
			else
			{
				_canvasGroup.alpha = 0.25f;
				_canvasGroup.interactable = false;
			}
		}
	}
}
