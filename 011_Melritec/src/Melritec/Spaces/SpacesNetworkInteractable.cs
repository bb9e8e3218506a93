/*
 * Resets an Interactable's interactable flag. Awake caches the component and records its current
 * IsInteractable as the original, and ResetObject writes that value back. A missing Interactable
 * is logged, and both reset methods then do nothing.
 */
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces
{
	[RequireComponent(typeof(Interactable))]
	[RequireComponent(typeof(SpacesNetworkIdentity))]
	public class SpacesNetworkInteractable : SpacesNetworkComponent, IResettable
	{
		private Interactable _interactable;
		public Interactable interactable
		{
			get
			{
				if (_interactable == null)
					Setup();

				return _interactable;
			}
			private set => _interactable = value;
		}

		/// <summary>
		/// Stays true until SetCurrentStateAsOriginal records a value.
		/// </summary>
		private bool isInteractableOriginal = true;
		#region IResettable
		private bool _isResetting = false;
		public bool IsResetting => _isResetting;
		#endregion

		public void Awake()
		{
			Setup();
			SetCurrentStateAsOriginal();
		}

		private void Setup()
		{
			if (_interactable != null)
				return;

			_interactable = GetComponent<Interactable>();

			// The problem is logged rather than thrown, so the object keeps running without reset
			// support.
			if (_interactable == null)
			{
				Debug.LogError("SpacesNetworkInteractable requires an Interactable on the same GameObject.", this);
			}
		}

		#region IResettable
		public void SetCurrentStateAsOriginal()
		{
			if (interactable != null)
				isInteractableOriginal = interactable.IsInteractable;
		}

		public void ResetObject()
		{
			_isResetting = true;
			if (interactable != null)
				interactable.IsInteractable = isInteractableOriginal;
			_isResetting = false;
		}
		#endregion
	}
}
