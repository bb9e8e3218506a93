using System;
using UnityEngine;

namespace Melritec.Spaces
{
	public class TeleportHelper : MonoBehaviour
	{

		public static event Action<Transform> OnTeleportPlayerTo;


		/// <summary>
		/// This function can be used to interact with the Unity based VR locomotion system.
		/// </summary>
		/// <param name="transform">The target Transform you would like to teleport to.</param>
		public void TeleportPlayerTo(Transform transform) {
			TeleportPlayerStatic(transform);
		}


		public static void TeleportPlayerStatic(Transform target)
		{
			Debug.Log("TeleportPlayerTo: " + target);
			// Emulator mode moves the rig directly. Otherwise teleporting is left to whoever
			// subscribes to OnTeleportPlayerTo, and nothing happens if nobody does.
			if ( SpacesRuntimeData.IsEmulator() )
			{
				// NOTE: The Emulator based teleportation can only work using the SpacesInputReceiver Monobehaviour Component. 
				//			 This component can teleport the player (all input stays single), with the teleporter locomotion, or default first Person Controller.

				Transform rig = null;

				Melritec.Spaces.SDK.SpacesInputReceiver ir = GameObject.FindObjectOfType<Melritec.Spaces.SDK.SpacesInputReceiver>();
				if( ir == null) {
					Debug.LogError("No SpacesInputReceiver found in scene. Cannot teleport player.");
					return;
				}

				if (ir.IsVRModeActive()) {
					rig = ir.GetXR_Rig().transform;
				} else {
					rig = ir.GetDesktop_Rig().transform;
				}


				// Check if we have to move the first person capsule! NOTE: The capsule is disabled, so we have to teleport using another way.
				Pritatec.Teleporter.Teleporter teleporter = rig.GetComponentInChildren<Pritatec.Teleporter.Teleporter>(true);
				if (teleporter != null) {
					teleporter.MoveToPos(target.position, target.rotation * Vector3.forward);
				} else {
					CharacterController characterController = rig.GetComponent<CharacterController>();
					if (characterController != null) {
						// An enabled CharacterController would overwrite a direct transform
						// change, so it is switched off around the move.
						characterController.enabled = false; // Disable the controller to allow teleportation
						characterController.transform.position = target.position; // Set the new position
						characterController.transform.rotation = target.rotation; // Set the new rotation
						characterController.enabled = true; // Re-enable the controller

						UnityStandardAssets.Characters.FirstPerson.FirstPersonController firstPersonController = characterController.GetComponent<UnityStandardAssets.Characters.FirstPerson.FirstPersonController>();
						// Resets the mouse-look state to the new rotation, so the old view
						// direction does not snap back.
						firstPersonController.InitMouseLook();
					} else {
						rig.position = target.position;
						rig.rotation = target.rotation;
					}
				}
			} else {
				OnTeleportPlayerTo?.Invoke(target);
			}
		}
	}
}
