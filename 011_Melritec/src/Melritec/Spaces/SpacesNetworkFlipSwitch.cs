/*
 * Keeps a FlipSwitch's up/down position in step with the network. Setup hooks the switch's flip
 * events, so a local flip updates isFlippedUp and, on a real change, LocalToNetwork waits for
 * authority before invoking the send delegate. NetworkToLocal goes the other way and flips the
 * switch to match isFlippedUp. Reset support records the position and interactability and later
 * restores them. It sets isFlippedUp before flipping, so the flip handlers see no change and send
 * nothing.
 */
using Pritatec;
using System;
using UnityEngine;

namespace Melritec.Spaces
{
	[RequireComponent(typeof(FlipSwitch))]
	[RequireComponent(typeof(SpacesNetworkIdentity))]
	public class SpacesNetworkFlipSwitch : SpacesNetworkComponent, IResettable
	{
		private FlipSwitch _flipSwitch;
		/// <summary>
		/// Lazy accessor: the getter runs Setup on first use, so callers reached before Awake still
		/// get a switch with its listeners attached.
		/// </summary>
		private FlipSwitch flipSwitch
		{
			get
			{
				if (_flipSwitch == null)
					Setup();

				return _flipSwitch;
			}
			set => _flipSwitch = value;
		}

		/// <summary>
		/// Networked position, where true means up. It is written by the flip handlers and
		/// ResetObject, and read by NetworkToLocal.
		/// </summary>
		public bool isFlippedUp = false;

		private bool originalIsInteractable = true;
		private bool isFlippedUpOriginal = false;

		#region IResettable
		private bool _isResetting = false;
		public bool IsResetting => _isResetting;
		#endregion

		public void Awake()
		{
			Setup();
		}

		private void Setup()
		{
			// This guard keeps the listeners from being added twice when Setup is reached from
			// both Awake and the property getter.
			if (_flipSwitch != null)
				return;

			flipSwitch = GetComponent<FlipSwitch>();

			flipSwitch.onFlipUp.AddListener(FlipUp);
			flipSwitch.onFlipDown.AddListener(FlipDown);

			isFlippedUpOriginal = flipSwitch.IsUp;
			originalIsInteractable = flipSwitch.IsInteractable;
		}

		/// <summary>
		/// As async void, callers don't wait for it. Getting authority may take up to
		/// WaitForAuthority's default 8 seconds, and if authority still isn't held the send is
		/// dropped with a warning.
		/// </summary>
		private async void LocalToNetwork()
		{
			if (!identity.HasAuthority)
			{
				await identity.WaitForAuthority();
			}

			if (!identity.HasAuthority)
			{
				Debug.LogWarning("Failed to get Authority", this);
				return;
			}

			sendUpdateDelegate?.Invoke();
		}

		/// <summary>
		/// isFlippedUp already holds the wanted position here, so a flip event raised by this call
		/// finds no change in FlipUp or FlipDown and is not sent back.
		/// </summary>
		public void NetworkToLocal()
		{
			if (isFlippedUp != flipSwitch.IsUp)
			{
				if (isFlippedUp)
					flipSwitch.FlipUp();
				else
					flipSwitch.FlipDown();
			}
		}

		/// <summary>
		/// Listener for onFlipUp. It records the new position and pushes it out only when the value
		/// actually changes.
		/// </summary>
		private void FlipUp()
		{
			bool newValue = true;
			if (newValue != isFlippedUp)
			{
				isFlippedUp = newValue;
				LocalToNetwork();
			}
		}
		private void FlipDown()
		{
			bool newValue = false;
			// Skips the send when already down, so repeated down events do nothing.
			if (newValue != isFlippedUp)
			{
				isFlippedUp = newValue;
				LocalToNetwork();
			}
		}

		public void OnAuthorityChanged()
		{
			if (flipSwitch == null)
				Setup();
		}

		#region IResettable

		/// <summary>
		/// Takes the position from the networked field rather than from the switch, while
		/// interactability is read from the switch.
		/// </summary>
		public void SetCurrentStateAsOriginal()
		{
			isFlippedUpOriginal = isFlippedUp;
			originalIsInteractable = flipSwitch.IsInteractable;
		}

		public void ResetObject()
		{
			_isResetting = true;

			if (isFlippedUp != isFlippedUpOriginal)
			{
				isFlippedUp = isFlippedUpOriginal;
				if (isFlippedUp)
					flipSwitch.FlipUp();
				else
					flipSwitch.FlipDown();
			}

			flipSwitch.IsInteractable = originalIsInteractable;

			_isResetting = false;
		}

		#endregion
	}
}
