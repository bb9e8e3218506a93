/*
 * Keeps a GameObject's active flag in step with the network. Enabling or disabling the object
 * locally reports the new state, with netId, through onValueChanged. NetworkToLocal applies a
 * received state, and remoteValue holds the last synced state. ResetObject restores the active
 * state captured in Start, or earlier through SetCurrentStateAsOriginal.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces
{
	public class SpacesNetworkActiveState : SpacesNetworkPooledComponent, IResettable
	{
		public Action<bool, uint> onValueChanged { get; set; }
		
		public bool remoteValue = false;
		private bool originalState;
		private bool _capturedOriginal;

		private bool _isResetting = false;

		public bool IsResetting => _isResetting;

		private void Start()
		{
			// Skips the capture if another component has already called SetCurrentStateAsOriginal,
			// so that earlier snapshot is kept.
			if (!_capturedOriginal)
				SetCurrentStateAsOriginal();
		}

		private void OnEnable()
		{
			LocalToNetwork();
		}

		private void OnDisable()
		{
			LocalToNetwork();
		}

		public void LocalToNetwork()
		{
			// When NetworkToLocal calls SetActive, OnEnable or OnDisable fire, but remoteValue
			// already matches, so the received value is not sent back out.
			if (gameObject.activeSelf != remoteValue)
			{
				remoteValue = gameObject.activeSelf;
				onValueChanged?.Invoke(gameObject.activeSelf, netId);
			}
		}

		public void NetworkToLocal(bool value)
		{
			Debug.Log("Network to Local on " + gameObject.name + " " + value);
			remoteValue = value;
			gameObject.SetActive(remoteValue);
		}

		public void SetCurrentStateAsOriginal()
		{
			originalState = gameObject.activeSelf;
			_capturedOriginal = true;
		}

		public void ResetObject()
		{
			_isResetting = true;
			gameObject.SetActive(originalState);
			_isResetting = false;
		}
	}
}
