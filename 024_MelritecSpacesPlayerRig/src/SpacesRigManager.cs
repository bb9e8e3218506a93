/*
 * Chooses and switches between three configured player rigs (VR, desktop, touch/mobile) and serves
 * as a scene-wide singleton. Awake registers the first instance, and Start then runs
 * ActivateRigAuto, which picks VR whenever an XR device is active and otherwise falls back on a
 * static touch-mode flag. The explicit Activate…Rig methods update that flag and request a switch
 * only when no activation is in progress. GetActivator maps a rig back to the optional activator
 * stored with it in its RigInfo slot. The static coroutines let other code wait for the singleton
 * and its first rig.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR;

namespace Melritec.Spaces.PlayerRig
{

	/// <summary>
	/// Handles activation of the various player rigs:
	/// 
	/// 1. VR rig (using OpenXR)
	/// 2. Desktop rig (mouse, keyboard)
	/// 3. Mobile rig (touch device)
	/// </summary>
	[DefaultExecutionOrder(-10000)] // do this before everything else!
	public class SpacesRigManager : SpacesRigManagerBase
	{
		#region ► SERIALIZABLE FIELDS

		[SerializeField]
		RigInfo _vrRig;

		[SerializeField]
		RigInfo _desktopRig;

		[SerializeField]
		RigInfo _mobileRig;

		#endregion

		#region ► PUBLIC PROPERTIES

		public static SpacesRigManager Instance { get; private set; }

		/// <summary>
		/// The `as` cast yields null if the rig assigned to the VR slot is not a SpacesVRPlayerRig;
		/// DesktopRig and MobileRig below behave the same way.
		/// </summary>
		public SpacesVRPlayerRig VRRig
		{
			get => _vrRig.Rig as SpacesVRPlayerRig;
		}

		public SpacesDesktopPlayerRig DesktopRig
		{
			get => _desktopRig.Rig as SpacesDesktopPlayerRig;
		}

		public SpacesMobilePlayerRig MobileRig
		{
			get => _mobileRig.Rig as SpacesMobilePlayerRig;
		}

		#endregion

		#region ► LIFECYCLE INITIALIZATION

		protected virtual void Awake()
		{
			Debug.LogFormat(" ### RigManager Awake", Color.blue);
			// make this class a singleton (first instance wins)
			if (Instance != null)
			{
				// The duplicate stays alive but is not registered, so Instance keeps pointing at
				// the first one.
				Debug.LogError ("Multiple singleton istances of type " + nameof(SpacesRigManager).ToString() + " detected. Make sure there is only one instance.", this);
				return;
			}
			Instance = this;
		}

		protected virtual void Start ()
		{
			Debug.LogFormat ("<color=#8ac8ff>### RigManager Start</color>", Color.blue);
			ActivateRigAuto ();
		}
		#endregion

		protected virtual void OnDestroy ()
		{
			// Without this check, destroying a rejected duplicate would clear the live singleton.
			if (Instance == this)
			{
				Instance = null;
			}
		}

		#region ► PUBLIC METHODS
		static bool touchModeOnDesktopActive; // STATIC so it will persist scene reloads!
		/// <summary>
		/// Automatically activates a player rig as follows:
		/// 
		/// VR device is detected => VR rig
		/// 
		/// Otherwise => Mobile rig if touch mode was chosen via ActivateMobileRig, else Desktop rig
		/// 
		/// Use this on start, or when something changes (device activated...)
		/// </summary>
		public RigChangeOperation ActivateRigAuto ()
		{
			Debug.LogFormat ("<color=#8ac8ff>### RigManager Activating automatic player rig</color>");
			// An active XR device overrides a stored touch-mode choice.
			if (XRSettings.isDeviceActive)
				return ActivateRig (VRRig);
			else if (touchModeOnDesktopActive)
				return ActivateRig (MobileRig);
			else
				return ActivateRig (DesktopRig);
		}

		public void ActivateVRRig ()
		{
			if(CurrentState != State.Idle)
			{
				Debug.LogError ("Cannot activate rig. Activation already in progress");
				return;
			}
			// The flag is written before the same-rig check, so the choice is still remembered
			// when no switch happens. When busy, the method returns earlier and the flag stays
			// unchanged.
			touchModeOnDesktopActive = false;
			if (CurrentRigType == SpacesPlayerRigType.VR)
				return;
			ActivateRig (VRRig);
		}

		public void ActivateMobileRig ()
		{
			if(CurrentState != State.Idle)
			{
				Debug.LogError ("Cannot activate rig. Activation already in progress");
				return;
			}
			touchModeOnDesktopActive = true;
			if (CurrentRigType == SpacesPlayerRigType.Mobile)
				return;
			ActivateRig (MobileRig);
        }

		public void ActivateDesktopRig ()
		{
			if(CurrentState != State.Idle)
			{
				Debug.LogError ("Cannot activate rig. Activation already in progress");
				return;
			}
			touchModeOnDesktopActive = false;
			if (CurrentRigType == SpacesPlayerRigType.Desktop)
				return;
			ActivateRig (DesktopRig);
        }

		public override IPlayerRigActivator GetActivator (SpacesPlayerRig rig)
		{
			if (rig == null)
				return null;

			// Rigs are compared by reference in VR, desktop, mobile order. If one rig sits in two
			// slots, the earlier slot's activator is returned, and an unregistered rig gets null.
			if (rig == _vrRig.Rig)
				return _vrRig.CustomActivator;
			if (rig == _desktopRig.Rig)
				return _desktopRig.CustomActivator;
			if (rig == _mobileRig.Rig)
				return _mobileRig.CustomActivator;
			
			return null;
		}
		#endregion

		[System.Serializable]
		struct RigInfo
		{
			[SerializeField]
			SpacesPlayerRig _rig;
			public SpacesPlayerRig Rig => _rig;

			[SerializeField, Tooltip ("(optional) Handles custom activation logic. If no activator is assigned, the object is simply activated / deactivated.")]
			PlayerRigActivator _customActivator;
			public PlayerRigActivator CustomActivator => _customActivator;
		}
	
		#region ► COROUTINES

		public static IEnumerator WaitUntilInitializedCoroutine ()
		{
			while (Instance == null)
				yield return null;
		}

		public static IEnumerator WaitUntilRigInitializedCoroutine ()
		{
			// The loop waits one frame per pass until the singleton exists and reports a current
			// rig.
			while (Instance == null || Instance.CurrentRig==null)
				yield return null;
		}

		#endregion
	}
}
