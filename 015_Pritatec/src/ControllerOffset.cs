using System;
using UnityEngine;

/*
 * This class rotates and moves the controller GameObject to be in the center of your hand and pointing straight forwards
 * Primarily used to let you keep your hand still while the controller is moved around.
 * Attach this to a "hand anchor" GameObject which should be a parent of your controller
 */

namespace Pritatec
{
	/// <summary>
	/// Moves the hand anchor to a per-platform offset, so the hand pose is the same whichever
	/// controller model is tracked.
	/// </summary>
	public class ControllerOffset : MonoBehaviour
	{
		public enum Hand
		{
			Left,
			Right
		}

		public Hand hand;
		public Transform handAnchor;
		public Transform picoHandOffset;
		public Transform oculusHandOffset;
		public Transform waveHandOffset; //Using WaveVR
		public Transform openXRHandOffset; //Using Unity XRPlugin or OpenXR

		private void OnEnable()
		{
			// deviceConnected covers controllers that connect after Start, such as when they are
			// switched on late.
			UnityEngine.XR.InputDevices.deviceConnected += UpdateControllerOffset;
		}
		void OnDisable()
		{
			UnityEngine.XR.InputDevices.deviceConnected -= UpdateControllerOffset;
		}

		void Start()
		{
			// The device may not be valid yet at Start; the characteristics check in
			// UpdateControllerOffset then rejects it, and the connect event retries later.
			UnityEngine.XR.InputDevice inputDevice = UnityEngine.XR.InputDevices.GetDeviceAtXRNode( hand == Hand.Left ? UnityEngine.XR.XRNode.LeftHand : UnityEngine.XR.XRNode.RightHand );
			UpdateControllerOffset( inputDevice );
		}

		//Update offsets for the current device
		void UpdateControllerOffset(UnityEngine.XR.InputDevice device)
		{
			// Every connected device fires the event, so anything that is not a hand-held
			// controller for this component's hand is ignored.
			if (!device.characteristics.HasFlag(UnityEngine.XR.InputDeviceCharacteristics.HeldInHand)               ||
				(hand == ControllerOffset.Hand.Left  && !device.characteristics.HasFlag(UnityEngine.XR.InputDeviceCharacteristics.Left))  ||
				(hand == ControllerOffset.Hand.Right && !device.characteristics.HasFlag(UnityEngine.XR.InputDeviceCharacteristics.Right))  )
			{
				UnityEngine.Debug.Log("ControllerOffset: Device ignored, Wrong characterisctics");
				return;
			}
			// OpenXR takes precedence over name matching, because under OpenXR the same offset
			// applies whatever the vendor name is.
			if(IsOpenXRActive() && openXRHandOffset != null)
			{
				UnityEngine.Debug.Log("ControllerOffset: Setting OpenXR offsets for device: " + device.name);
				handAnchor.localPosition = openXRHandOffset.localPosition;
				handAnchor.localRotation = openXRHandOffset.localRotation;
				return;
			}
			else if (device.name.Contains("PICO"))
			{
				if (picoHandOffset != null)
				{
					UnityEngine.Debug.Log("ControllerOffset: Setting PICO offsets for device: " + device.name);
					handAnchor.localPosition = picoHandOffset.localPosition;
					handAnchor.localRotation = picoHandOffset.localRotation;
					return;
				}
			}
			else if (device.name.Contains("Oculus") || device.name.Contains("Meta"))
			{
				if (oculusHandOffset != null)
				{
					UnityEngine.Debug.Log("ControllerOffset: Setting Oculus offsets for device: " + device.name);
					handAnchor.localPosition = oculusHandOffset.localPosition;
					handAnchor.localRotation = oculusHandOffset.localRotation;
					return;
				}
			}
			else if (device.name.ToLower().Contains("wave") || device.name.ToLower().Contains("vive") || device.name.ToLower().Contains("wvr"))
			{
				if (waveHandOffset != null)
				{
					UnityEngine.Debug.Log("ControllerOffset: Setting Wave/Focus offsets for device: " + device.name);
					handAnchor.localPosition = waveHandOffset.localPosition;
					handAnchor.localRotation = waveHandOffset.localRotation;
					return;
				}
			}
			UnityEngine.Debug.Log("ControllerOffset: XR device connected: name '" + device.name + "' with role '" + device.characteristics.ToString() + "'", this);
		}

		// Check if we currently use OpenXR
		static bool IsOpenXRActive()
		{
			// Each link is null-checked, because XR Management settings or its manager can be
			// absent when XR was never configured.
			return 
				UnityEngine.XR.Management.XRGeneralSettings.Instance != null &&
				UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager != null &&
				UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.activeLoader is UnityEngine.XR.OpenXR.OpenXRLoader;
		}

	}
}
