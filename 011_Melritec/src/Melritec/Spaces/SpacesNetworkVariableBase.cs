/*
 * Base for a typed value kept matched across the network. Setting Value does nothing when Equals
 * finds no change. With a sendUpdateDelegate, the new value goes to newSyncValue and
 * LocalToNetwork invokes the delegate. Without one, LocalToLocal applies the value and notifies
 * listeners at once. NetworkToLocal applies incoming values, notifies and releases authority.
 * Reset restores the value captured at setup through the Value setter, so a reset travels like any
 * other change.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces
{
	[RequireComponent(typeof(SpacesNetworkIdentity))]
	public abstract class SpacesNetworkVariableBase<T> : MonoBehaviour, IResettable, ISpacesNetworkVariable, ISpacesNetworkUpdateSender
	{
		[TextArea]
		[SerializeField]
		private string description;

		[HideInInspector]
		[SerializeField]
		protected T value;

		[HideInInspector]
		public T newSyncValue;

		protected T originalValue;

		[Space(25)]
		public bool invokeOnEnable = false;
		public UnityEvent<T> onValueChangedEvent;

		#region Properties

		/// <summary>
		/// While _identity is null, every access runs Setup again, which also overwrites
		/// newSyncValue and originalValue.
		/// </summary>
		public SpacesNetworkIdentity identity
		{
			get
			{
				if (_identity == null)
				{
					Setup();
				}

				return _identity;
			}
			private set => _identity = value;
		}

		/// <summary>
		/// The one delegate method that combines sending of update.
		/// This allows this component (SpacesNetworkVariableBase) to work with multisocket and multi-viewer.
		/// </summary>
		public Action sendUpdateDelegate
		{
			get;
			set;
		}

		public Action<T> onValueChanged
		{
			get;
			set;
		}

		public virtual T Value
		{
			get => value;
			set
			{
				Debug.Log("Setting network var on " + this.gameObject.name + " to: " + value, this);

				if (Changed(value))
				{
					// On the delegate path value itself is not written, so Value returns the old
					// value until NetworkToLocal applies one. Setting the same new value twice
					// therefore passes Changed and invokes the delegate twice.
					newSyncValue = value;

					if (sendUpdateDelegate != null)
					{
						// If no identity is found, the change stays only in newSyncValue and is
						// neither sent nor applied.
						if (identity != null)
						{
							LocalToNetwork();
						}
					}
					else
					{
						LocalToLocal(value);
					}
				}
			}
		}

        #endregion

        private SpacesNetworkIdentity _identity;

		#region MonoBehaviour methods

		public virtual void Awake()
		{
			Setup();
		}

		private void Setup()
		{
			identity = GetComponent<SpacesNetworkIdentity>();

			newSyncValue = value;
			SetCurrentStateAsOriginal();
		}

		public virtual void OnEnable()
		{
			// The current Value is replayed to both listeners only when invokeOnEnable is set.
			if (!invokeOnEnable) return;

			onValueChanged?.Invoke(Value);
			onValueChangedEvent?.Invoke(Value);
		}
		#endregion

		#region communication wrapper methods (to make inheritance easier)

		public virtual void LocalToNetwork()
		{
			sendUpdateDelegate.Invoke();
			Debug.Log("<color=white>" + this.name + ": Sent value update to " + newSyncValue + "</color>", this);
		}

		public virtual void NetworkToLocal(T newValue)
		{
			value = newValue;
			newSyncValue = newValue;
			// Only invoke the local event. We don't want any wrong network messages to be sent!
			onValueChangedEvent?.Invoke(newValue);
			onValueChanged?.Invoke(newValue);

			if (identity != null)
			{
				// Authority is released after every value that arrives this way.
				identity.ReleaseAuthority();
			}
			Debug.Log("<color=white>" + this.name + ": Value changed by Network to " + value + "</color>");
		}

		protected virtual void LocalToLocal(T newValue)
		{
			value = newValue;
			newSyncValue = newValue;

			onValueChangedEvent?.Invoke(newValue);
			// note we don't need to notify co local client, as the below line will do it!
			onValueChanged?.Invoke(newValue);
			Debug.Log("<color=white>" + this.name + ": Value changed locally to " + value + "</color>");
		}
		#endregion

		#region other methods

		protected virtual bool Changed(T newValue)
		{
			// The static Equals handles nulls, so setting null over null counts as no change.
			return !Equals(newValue, Value);
		}

		#endregion

		#region reset

		bool _isResetting = false;
		public bool IsResetting => _isResetting;

		public virtual void ResetObject()
		{
			_isResetting = true;
			// Goes through the Value setter, so the reset is sent when a delegate is attached and
			// skipped when the value already equals the original.
			Value = originalValue;
			_isResetting = false;
		}

		public virtual void SetCurrentStateAsOriginal()
		{
			originalValue = Value;
		}
		#endregion

		#region interface implementation

		string ISpacesNetworkVariable.name => name;

		#endregion
	}
}
