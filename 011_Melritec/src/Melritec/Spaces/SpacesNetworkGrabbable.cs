/*
 * Ties a Grabbable's grab and release to network authority. On grab it takes and pins authority
 * for this object and for every networked object snapped into its child SnapFields, and switches
 * off their physics sync while carried. On release it unpins those and re-enables their physics
 * sync. It then either just unpins this object, when it has a physics object, or releases
 * authority outright for kinematic and instantaneous grabs. Losing authority while held drops the
 * object from the controller. Reset support records and restores interactability, except on
 * objects that also carry a SpacesNetworkSnappable.
 */
using Pritatec;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Melritec.Spaces
{
	[RequireComponent(typeof(Grabbable))]
	[RequireComponent(typeof(SpacesNetworkTransform))]
	[RequireComponent(typeof(SpacesNetworkIdentity))]
	public class SpacesNetworkGrabbable : MonoBehaviour, IResettable
	{
		private Grabbable _grabbable;
		private SpacesNetworkIdentity identity;
		private SpacesNetworkPhysicsObject physicsObject;
		/// <summary>
		/// Identities pinned during the current grab; OnBeforeGrab fills the list and OnReleased
		/// empties it.
		/// </summary>
		private List<SpacesNetworkIdentity> snappableNetIDs;

		public Grabbable grabbable
		{
			get
			{
				if (_grabbable == null)
					Setup();

				return _grabbable;
			}
			private set => _grabbable = value;
		}

		private bool originalIsInteractable = true;
		#region IResettable
		private bool _isResetting = false;
		public bool IsResetting => _isResetting;
		#endregion

		private void Start()
		{
			Setup();
			SetCurrentStateAsOriginal();
		}

		#region IResettable
		public void SetCurrentStateAsOriginal()
		{
			if (grabbable != null && GetComponent<SpacesNetworkSnappable>() == null)
				originalIsInteractable = grabbable.IsInteractable;
		}

		public void ResetObject()
		{
			_isResetting = true;
			if (grabbable != null && GetComponent<SpacesNetworkSnappable>() == null)
				grabbable.IsInteractable = originalIsInteractable;
			_isResetting = false;
		}
		#endregion

		public void Setup()
		{
			// This guard subscribes the event handlers only once, since the grabbable getter calls
			// Setup whenever the cached reference is null.
			if (_grabbable != null)
				return;

			snappableNetIDs = new List<SpacesNetworkIdentity>();

			grabbable = GetComponent<Grabbable>();
			grabbable.OnGrabbed += OnBeforeGrab;
			grabbable.OnReleased += OnReleased;
			identity = GetComponent<SpacesNetworkIdentity>();
			physicsObject = GetComponent<SpacesNetworkPhysicsObject>();

			identity.OnAuthorityChanged += OnAuthorityChanged;
		}

		public void OnAuthorityChanged()
		{
			if (grabbable == null)
				Setup();

			// Runs through the identity's OnAuthorityChanged event, which Setup subscribes to.
			if (!identity.HasAuthority && grabbable.IsGrabbed)
			{
				Debug.Log("NetworkGrabbable: Lost Ownership - Release from controller!");
				grabbable.ReleaseFromInteractor();
			}
		}

		private void OnBeforeGrab(SYLERIX_Controller c, Interactable i)
		{
			if (!identity.HasAuthority)
			{
				Debug.Log("Trying to get Authority for this NetworkGrabbale", i);
				identity.RequestAuthority();
			}
			// Pinning authority also cancels any pending release on the identity, because the
			// KeepAuthority setter stops its coroutines.
			identity.KeepAuthority = true;

			SnapField[] componentsInChildren = GetComponentsInChildren<SnapField>();
			foreach (var snapField in componentsInChildren)
			{
				if (snapField != null)
				{
					if (snapField.snappedObject != null)
					{
						SpacesNetworkIdentity snappable = snapField.snappedObject.GetComponent<SpacesNetworkIdentity>();
						if (snappable != null)
						{
							snappable.RequestAuthority();
							snappable.KeepAuthority = true;
							// This out variable is a local that hides the physicsObject field, so
							// only the snapped object's component is disabled.
							if(snappable.TryGetComponent<SpacesNetworkPhysicsObject>(out var physicsObject))
								physicsObject.enabled = false;

							snappableNetIDs.Add(snappable);
						}
					}
				}
			}
		}

		private void OnReleased(SYLERIX_Controller c, Interactable i)
		{
			//used instead of OnStopInteractingWithController, because the controller might be null if grabbed IK etc.
			foreach (var snappableNetId in snappableNetIDs)
			{
				// An entry that was destroyed, or whose authority moved elsewhere during the grab,
				// is skipped, and its physics component stays disabled.
				if (snappableNetId != null && snappableNetId.HasAuthority)
				{
					snappableNetId.KeepAuthority = false;
					if (snappableNetId.TryGetComponent<SpacesNetworkPhysicsObject>(out var physicsObject))
						physicsObject.enabled = true;
				}
			}
			snappableNetIDs.Clear();

			// With a physics object, authority is only unpinned here and not released.
			if (physicsObject != null)
			{
				identity.KeepAuthority = false;
				return;
			}

			Debug.Log("SpacesNetworkGrabbable.OnReleased", gameObject);
			Debug.Log("Rigidbody is kinematic: " + grabbable.connectedRigidbody.isKinematic);
			// Other grab types fall through with KeepAuthority still true.
			switch (grabbable.grabType)
			{
				case Grabbable.GRAB_TYPE.KINEMATIC:
				case Grabbable.GRAB_TYPE.INSTANTANEOUS:
					identity.KeepAuthority = false;
					identity.ReleaseAuthority();
					break;
				
			}
		}
	}
}
