/*
 * A singleton that owns the push-to-talk state and drives the shared mute flag in _muteVar.
 * Push-to-talk is on when the settings ask for it and a player rig exists that is not the Desktop
 * rig; turning it on mutes the mic. StartTalking plays a start sound and unmutes after
 * _startDelay. StopTalking mutes at once and plays the stop sound after a delay. Each cancels the
 * other's pending routine. Static events report changes in availability, talking and mic state to
 * UI components.
 */
using System;
using System.Collections;
using Melritec.Spaces.Utils;
using Photon.Voice.Unity;
using Spaces.SyncVars;
using UnityEngine;

namespace Melritec.Spaces.Voice
{
    /// <summary>
    /// Makes this component's Awake and OnEnable run ahead of default-order scripts.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public class PushToTalkController : Singleton<PushToTalkController>
    {
		[SerializeField] private float _startDelay = 0.3f;
		[SerializeField] private float _stopDelay = 0.15f;
		[SerializeField] private BoolVar _muteVar;
		[SerializeField] private AudioClip _startRecSound;
		[SerializeField] private AudioClip _stopRecSound;
		[SerializeField] private AudioSource _audioSource;

		public static bool PushToTalkEnabled => Instance != null && Instance._pushToTalkEnabled;
		public static event Action pushToTalkEnabledChanged;
		private bool _pushToTalkEnabled;

		public static bool IsTalking => Instance._isTalking;
		public static event Action IsTalkingChanged;
		private bool _isTalking;

		/// <summary>
		/// The inverse of the shared mute value, and false when no instance exists.
		/// </summary>
		public static bool MicEnabled => Instance != null && !Instance._muteVar.Value;
		public static event Action MicEnabledChanged;

		private Coroutine _startRoutine;
		private Coroutine _stopRoutine;

		private void OnEnable()
		{
			SettingsManager.UsePushToTalkChanged += OnPushToTalkEnabledChanged;
			PlayerRig.SpacesRigManager.Instance.rigChanged += OnPlayerRigChanged;
			_muteVar.onValueChanged += OnMuteChanged;
		}

		private void OnDisable()
		{
			SettingsManager.UsePushToTalkChanged -= OnPushToTalkEnabledChanged;
			if(PlayerRig.SpacesRigManager.Instance!=null)
				PlayerRig.SpacesRigManager.Instance.rigChanged -= OnPlayerRigChanged;
			_muteVar.onValueChanged -= OnMuteChanged;
		}

		private void OnPushToTalkEnabledChanged()
		{
			UpdatePushToTalkEnabled();
		}

		private void OnPlayerRigChanged(object sender, PlayerRig.SpacesRigManagerBase.RigChangedEventArgs e)
		{
			UpdatePushToTalkEnabled();
		}

		/// <summary>
		/// Example: with the setting on and a non-Desktop rig, the flag becomes true, the mic is
		/// muted, and the event fires if it was off. Switching to Desktop makes it false while
		/// wasEnabled is true, so the mute is set to false.
		/// </summary>
		private void UpdatePushToTalkEnabled()
		{
			bool wasEnabled = _pushToTalkEnabled;
			
			_pushToTalkEnabled = SettingsManager.UsePushToTalk;

			if (PlayerRig.SpacesRigManager.Instance == null ||
			    PlayerRig.SpacesRigManager.Instance.CurrentRigType == PlayerRig.SpacesPlayerRigType.Desktop)
			{
				_pushToTalkEnabled = false;
			}
			
			// When push-to-talk was off and stays off, the mute value is left alone, so a mute set
			// elsewhere is kept.
			if (_pushToTalkEnabled || wasEnabled)
				_muteVar.ChangeValue(_pushToTalkEnabled);
			
			// Dropping an active talk also cancels any pending start or stop routine, so no
			// delayed unmute or sound follows the mode change.
			if (_isTalking)
			{
				_isTalking = false;
				StopAllCoroutines();
				IsTalkingChanged?.Invoke();
			}

			if (wasEnabled != _pushToTalkEnabled)
			{
				pushToTalkEnabledChanged?.Invoke();
			}
		}

		private void OnMuteChanged(bool on)
		{
			MicEnabledChanged?.Invoke();
		}

        public static void StartTalking()
        {
	        if (Instance == null)
	        {
		        Debug.LogError("Push-to-talk not available. No instance of PushToTalkController found.");
				return;
	        }
	        
	        if (!SettingsManager.UsePushToTalk)
	        {
		        Debug.LogWarning("Push-to-talk disabled in settings");
				return;
	        }

			Instance._isTalking = true;
		
			// Cancelling a pending stop keeps its delayed stop sound from playing after the new
			// start.
			if(Instance._stopRoutine != null)
				Instance.StopCoroutine(Instance._stopRoutine);
				
			Instance._startRoutine = Instance.StartCoroutine(Instance.StartTalkRoutine(Instance._startDelay));
			
			IsTalkingChanged?.Invoke();
        }

        public static void StopTalking()
        {
	        if (Instance == null)
	        {
		        Debug.LogError("Push-to-talk not available. No instance of PushToTalkController found.");
				return;
	        }
	        
	        if (!SettingsManager.UsePushToTalk)
	        {
		        Debug.LogWarning("Push-to-talk disabled in settings");
				return;
	        }

        	Instance._isTalking = false;
		
			if(Instance._startRoutine != null)
				Instance.StopCoroutine(Instance._startRoutine);
			
			// The delay is 0 when the mic is still muted, for example on a release before the 0.3
			// s start delay ran out; otherwise it is _stopDelay (0.15 s by default).
			Instance._stopRoutine = Instance.StartCoroutine(Instance.StopTalkRoutine(Instance._muteVar.Value ? 0 : Instance._stopDelay));
			
			IsTalkingChanged?.Invoke();
        }

		private IEnumerator StartTalkRoutine(float delay = 0.5f)
		{
			_audioSource.PlayOneShot(_startRecSound);
			yield return new WaitForSeconds(delay);
			_muteVar.ChangeValue(false);
		}
	
		private IEnumerator StopTalkRoutine(float delay = 0.5f)
		{
			// Muting comes first, so the stop sound plays only after the mic is already closed.
			Instance._muteVar.ChangeValue(true);
			yield return new WaitForSeconds(delay);
			_audioSource.PlayOneShot(_stopRecSound);
		}
    }
}
