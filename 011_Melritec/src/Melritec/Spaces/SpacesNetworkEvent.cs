/*
 * Raises a networked event and passes local lifecycle moments on to UnityEvents set in the
 * inspector. Invoke calls sendUpdateDelegate so that a sending layer can spread the event, and
 * onEvent runs only when NetworkToLocal is called. In the emulator, Invoke calls NetworkToLocal
 * itself. While the component is enabled, it listens to SpacesHelper's room-loaded and
 * language-changed notifications and forwards them to onRoomLoadedEvent and
 * onLanguageChangedEvent.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces
{
	[RequireComponent(typeof(SpacesNetworkIdentity))]
	public class SpacesNetworkEvent : MonoBehaviour, ISpacesNetworkEvent, ISpacesNetworkUpdateSender
	{
		[SerializeField] 
		[TextArea]
		private string description;
		
		public SpacesNetworkIdentity identity
		{
			get
			{
				if (_identity == null)
					_identity = GetComponent<SpacesNetworkIdentity>();

				return _identity;
			}
		}

		public Action sendUpdateDelegate { get; set; }

		[Space(25)]
		[Tooltip("The UnityEvent that will be invoked on all clients when Invoke() is called.")]
		public UnityEvent onEvent;

		[Tooltip("Invoked locally when this component is enabled. Not networked.")]
		public UnityEvent onEnableEvent;

		[Tooltip("Invoked locally when this component is disabled. Not networked.")]
		public UnityEvent onDisableEvent;

		[Tooltip("Invoked locally on Start. Not networked.")]
		public UnityEvent onStartEvent;

		[Tooltip("Invoked locally when the room is fully loaded (single-player room ready, or multi-user network connection established). Not networked.")]
		public UnityEvent onRoomLoadedEvent;

		[Tooltip("Invoked locally when the Spaces app's language setting changes. Passes the new language code (e.g. \"en\", \"de\"). Fires only on changes after this component is enabled — use the GetSpacesLanguage PlayMaker action to read the initial value. Not networked.")]
		public UnityEvent<string> onLanguageChangedEvent;

		/// <summary>
		/// Explicit interface implementation that gives ISpacesNetworkEvent the GameObject's name.
		/// </summary>
		string ISpacesNetworkEvent.name => name;

		private SpacesNetworkIdentity _identity;

		private void OnEnable()
		{
			onEnableEvent?.Invoke();
			// These static subscriptions are paired with the removals in OnDisable, so handlers
			// never pile up across enable cycles and are not left pointing at a disabled
			// component.
			Spaces.SDK.SpacesHelper.OnRoomFullyLoaded += HandleRoomFullyLoaded;
			Spaces.SDK.SpacesHelper.OnLanguageChanged += HandleLanguageChanged;
		}

		private void OnDisable()
		{
			onDisableEvent?.Invoke();
			Spaces.SDK.SpacesHelper.OnRoomFullyLoaded -= HandleRoomFullyLoaded;
			Spaces.SDK.SpacesHelper.OnLanguageChanged -= HandleLanguageChanged;
		}

		private void Start() => onStartEvent?.Invoke();

		private void HandleRoomFullyLoaded() => onRoomLoadedEvent?.Invoke();

		private void HandleLanguageChanged(string languageCode) => onLanguageChangedEvent?.Invoke(languageCode);

		public void Invoke()
		{
			sendUpdateDelegate?.Invoke();
			
			// Outside the emulator, Invoke does not run onEvent directly; the event fires only
			// when NetworkToLocal is called.
			if (SpacesRuntimeData.IsEmulator())
				NetworkToLocal();
			
			Debug.Log($"<color=cyan>{name}: Event invoke requested</color>", this);
		}

		public void NetworkToLocal()
		{
			onEvent?.Invoke();
			
			Debug.Log($"<color=cyan>{name}: Event triggered from network</color>", this);
		}
	}
}
