/*
 * Switches the local player between an XR rig and a desktop rig, and saves the choice in
 * PlayerPrefs. On the first run (isFirstRun defaults to 1) Start follows initializeXrOnStartup; on
 * later runs it follows the saved isVRActive key. Either way, XR is chosen only when an XR device
 * is active. StartXR and StopXR save the preference, then run coroutines that swap the active rig,
 * carry its pose across, move the AudioListener to the active head, and start or stop the XR
 * Management loader before raising OnSwitchToVR or OnSwitchToDesktop.
 */
using UnityEngine;

/*
 * This script is meant as a draft to show how to switch to VR or Desktop.
 * Don't use this script as is.
 */

namespace Pritatec
{
	public class XRDesktopSwitcher : MonoBehaviour
	{
		static XRDesktopSwitcher instance;
		public static XRDesktopSwitcher Instance
		{
			get { return instance; }
		}


		[Header("Default Mode")]
		[Tooltip( "If true, the application starts in XR mode. Otherwise, it starts in Desktop mode." )]
		public bool initializeXrOnStartup;

		[Header( "Desktop Player Rig" )]
		[Tooltip("The GameObject representing the Desktop Player Rig.")]
		public GameObject localPlayerDesktop;

		[Tooltip("The GameObject representing the Desktop Player's head.")]
		public GameObject localPlayerHeadDesktop;

		[Header("VR Player Rig")]
		[Tooltip("The GameObject representing the VR Player Rig.")]
		public GameObject localPlayerVR;

		[Tooltip("The GameObject representing the VR Player's head.")]
		public GameObject localPlayerHeadVR;

		public UnityEngine.Events.UnityEvent OnSwitchToVR;
		public UnityEngine.Events.UnityEvent OnSwitchToDesktop;

		bool isVRActive = false;
		public bool IsVRActive { get { return isVRActive; } }
		/// <summary>
		/// The first instance to wake becomes Instance. A later one destroys only this component,
		/// so its GameObject stays in the scene.
		/// </summary>
		void Awake()
		{
			if( instance == null )
			{
				instance = this;
			}
			else
			{
				Destroy( this );
			}
		}


		void Start()
		{
			if( PlayerPrefs.GetInt("isFirstRun", 1) == 1 )
			{
				if( initializeXrOnStartup && UnityEngine.XR.XRSettings.isDeviceActive )
				{
					StartXR();
				}
				else
				{
					StopXR();
				}
				PlayerPrefs.SetInt("isFirstRun", 0);
			}
			else
			{
				if( PlayerPrefs.GetInt("isVRActive", 0) == 1 && UnityEngine.XR.XRSettings.isDeviceActive )
				{
					StartXR();
				}
				else
				{
					StopXR();
				}
			}
		}


		/// <summary>
		/// Toggle between XR and Desktop mode.
		/// </summary>
		[ContextMenu( "Toggle XR Mode" )]
		public void ToggleMode()
		{
			// The current mode is read from the desktop rig's activeSelf, not from isVRActive. The
			// toggle therefore follows whichever rig the coroutines last enabled.
			if( localPlayerDesktop.activeSelf )
			{
				StartXR();
			}
			else
			{
				StopXR();
			}
		}


		public void StartXR()
		{
			PlayerPrefs.SetInt("isVRActive", 1);
			PlayerPrefs.Save();
			isVRActive = true;
			StartCoroutine(StartXRRoutine());
		}


		public void StopXR()
		{
			PlayerPrefs.SetInt("isVRActive", 0);
			PlayerPrefs.Save();
			isVRActive = false;
			StartCoroutine(StopXRRoutine());
		}


		System.Collections.IEnumerator StartXRRoutine()
		{
			localPlayerDesktop.SetActive(false);

			// Only x and z come from the desktop rig. The VR head keeps its own current y.
			localPlayerHeadVR.transform.position = new Vector3(localPlayerDesktop.transform.position.x, localPlayerHeadVR.transform.position.y, localPlayerDesktop.transform.position.z);
			localPlayerHeadVR.transform.rotation = localPlayerDesktop.transform.rotation;
			// The listener moves from the desktop head to the VR head, and one is added only if
			// the VR head has none.
			Destroy(localPlayerHeadDesktop.GetComponent<AudioListener>());
			if(localPlayerHeadVR.GetComponent<AudioListener>() == null)
				localPlayerHeadVR.AddComponent<AudioListener>();

			localPlayerVR.SetActive(true);
			UnityEngine.Debug.Log("Initializing XR...");
			// The loader is initialized only when none is active. A second StartXR while XR is
			// running skips initialization and just starts subsystems again.
			if( UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.activeLoader == null )
			{
				UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.InitializeLoaderSync();
				// Initialisation is synchronous. If no loader became active, one frame passes
				// and the failure branch below reports it.
				if( UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.activeLoader == null )
				{
					yield return null;
				}
			}

			if( UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.activeLoader == null )
			{
				UnityEngine.Debug.LogError("Initializing XR Failed. Check Editor or Player log for details.");
			}
			else
			{
				UnityEngine.Debug.Log("Starting XR...");
				UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.StartSubsystems();
			}
			OnSwitchToVR?.Invoke();
			isVRActive = true;
		}


		System.Collections.IEnumerator StopXRRoutine()
		{
			// Subsystems are stopped only if initialization completed. In both cases one frame
			// passes before the rigs are swapped.
			if(UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.isInitializationComplete)
			{
				UnityEngine.Debug.Log("Stopping XR...");
				UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.StopSubsystems();
				UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.DeinitializeLoader();
			}
			yield return null;

			localPlayerVR.SetActive(false);

			localPlayerDesktop.transform.position = localPlayerVR.transform.position;
			// The desktop rig is lifted by half of StartHeight above the VR rig's origin. For
			// example, a StartHeight of 1.8 raises it by 0.9.
			localPlayerDesktop.transform.position += new Vector3(0, localPlayerDesktop.GetComponent<MovementModeSelector>().StartHeight * 0.5f, 0);	//adjust start height to height of player
			localPlayerDesktop.transform.rotation = localPlayerVR.transform.rotation;
			Destroy(localPlayerHeadVR.GetComponent<AudioListener>());
			if(localPlayerHeadDesktop.GetComponent<AudioListener>() == null)
				localPlayerHeadDesktop.AddComponent<AudioListener>();
			localPlayerDesktop.SetActive(true);

			// In desktop mode the frame rate is capped at the monitor's refresh rate.
			Application.targetFrameRate = Screen.currentResolution.refreshRate;

			UnityEngine.Debug.Log("XR Stopped.");
			OnSwitchToDesktop?.Invoke();
		}


		/// <summary>
		/// The rig is picked by XRSettings.isDeviceActive rather than isVRActive, so the result can
		/// differ from the saved mode.
		/// </summary>
		public GameObject getLocalPlayer()
		{
			if (UnityEngine.XR.XRSettings.isDeviceActive)
			{
				return localPlayerVR;
			}
			else
			{
				return localPlayerDesktop;
			}
		}

	}

}
