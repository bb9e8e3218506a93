namespace Melritec.Spaces
{
	using UnityEngine;
	using UnityEngine.Scripting;
	using UnityEngine.Events;

	[DisallowMultipleComponent]
	public class SpacesNetworkBool : SpacesNetworkVariableBase<bool>
	{
		public UnityEvent<bool> onValueChangedInvertedEvent;

		public UnityEvent onTrueEvent;

		public UnityEvent onFalseEvent;

		public override void OnEnable()
		{
			if (!invokeOnEnable)
				return;

			// Unlike NetworkToLocal, this does not fire onValueChangedInvertedEvent.
			onValueChanged?.Invoke(Value);
			onValueChangedEvent?.Invoke(Value);

			if (Value)
				onTrueEvent?.Invoke();
			else
				onFalseEvent?.Invoke();
		}

		public void ToggleValue() => Value = !Value;

		public override void NetworkToLocal(bool newValue)
		{
			// Always mirror to newSyncValue so later syncs see the latest.
			value = newValue;
			newSyncValue = newValue;

			onValueChangedEvent?.Invoke(newValue);
			onValueChangedInvertedEvent?.Invoke(!newValue);
			onValueChanged?.Invoke(newValue);

			if (newValue) { if (onTrueEvent != null) onTrueEvent.Invoke(); }
			else if (onFalseEvent != null) onFalseEvent.Invoke();

			// Give up authority right away after applying a network value.
			if (identity != null)
				identity.ReleaseAuthority(0.0f);

			Debug.Log($"<color=white>{name}: Value changed by Network to {value}</color>");
		}

		protected override void LocalToLocal(bool newValue)  // Called on client and server
		{
			// Always mirror to newSyncValue so later syncs see the latest.
			value = newValue;
			newSyncValue = newValue;

			onValueChangedEvent?.Invoke(newValue);
			onValueChangedInvertedEvent?.Invoke(!newValue);
			onValueChanged?.Invoke(newValue);

			if (newValue) { if (onTrueEvent != null) onTrueEvent.Invoke(); }
			else if (onFalseEvent != null) onFalseEvent.Invoke();

			Debug.Log($"<color=white>{name}: Value changed locally to {value}</color>");
		}
	}
}
