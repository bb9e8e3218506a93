/*
 * Tracks which SnapField holds this object and which one it is touching, and passes each SnapField
 * call on as UnityEvents and C# events. On OnSnapped it saves its Grabbable's ease-in time,
 * dynamic attach point and throw-on-detach flag, then applies the field's settings.
 * OnReleasedFromSnapfield puts them back. While snapped, the SnapField calls
 * UpdatePositionAndRotation each frame with its own transform.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{

	[RequireComponent(typeof(Grabbable))]
	[DisallowMultipleComponent]


	public class Snappable : MonoBehaviour
	{

		public delegate void SnapFieldInteraction(SnapField snapField, Snappable snappable);


		[Tooltip("If any of those tags overlap with any of the tags of the SnapField, this object can snap to it.")]
		public List<IdentificationTag> identificationTags;

		/// <summary>
		/// Forwards to the Grabbable, so setting this also changes what SnapField.IsValidItem
		/// checks through otherSnappable.Grabbable.IsInteractable.
		/// </summary>
		public bool IsInteractable { 
			get{ return this.Grabbable.IsInteractable; }
			set{ this.Grabbable.IsInteractable = value; }
		}





		[SerializeField]
		private SnapField currentSnapField;
		/// <summary>
		/// While this is non-null, every SnapField's IsValidItem rejects the object, so it can be
		/// held by only one field at a time.
		/// </summary>
		public SnapField CurrentSnapField => currentSnapField;

		[SerializeField]
		private SnapField currentTouchedSnapfield;
		/// <summary>
		/// A field that takes this object first calls ClearTouchingSnappable on the field stored
		/// here, if it is a different one.
		/// </summary>
		public SnapField CurrentTouchedSnapfield => currentTouchedSnapfield;

		[Tooltip("If true, Snapfields will use the AttachTransform of this Snappables Grabbable for snapping. Otherwise the transform of this GameObject will be used.")]
		[SerializeField]
		bool useAttachTransform;

		public UnityEvent OnSnappedEvent;
		public UnityEvent OnReleasedEvent;
		public UnityEvent OnSnapFieldEnteredEvent;
		public UnityEvent OnSnapFieldExitedEvent;

		public event SnapFieldInteraction OnSnappedInteraction;
		public event SnapFieldInteraction OnReleasedInteraction;
		public event SnapFieldInteraction OnSnapFieldEnteredInteraction;
		public event SnapFieldInteraction OnSnapFieldExitedInteraction;



		private Grabbable grabbable;
		public Func<bool> HasNetworkAuthorityDelegate;
		public List<IdentificationTag> GetIdentificationTags()
		{
			return identificationTags;
		}

		/// <summary>
		/// Looked up on first use and cached; RequireComponent makes sure a Grabbable exists.
		/// </summary>
		public Grabbable Grabbable
		{
			get
			{
				if (grabbable == null)
				{
					grabbable = GetComponent<Grabbable>();
				}
				return grabbable;
			}
		}

		float originalPositioningTime;
		bool originalUseDynamicAttachPoint;
		bool originalThrowOnDetatch;
		bool hasSavedGrabbableStates;

		Fusion.NetworkObject networkObject;

		public void Awake()
		{
			networkObject = GetComponent<Fusion.NetworkObject>();
		}

		public void OnSnapped(SnapField snapField)
		{
			// Set before the events fire, so listeners can already read CurrentSnapField.
			currentSnapField = snapField;

			SaveAndSetGrabbableStates(snapField);

			Grabbable.ItemPositioned = false;

			OnSnappedEvent?.Invoke();
			OnSnappedInteraction?.Invoke(snapField, this);

		}

		public void OnSnappedRemote(SnapField snapField)
		{
			OnSnapped(snapField);
		}

		public void OnReleasedFromSnapfield(SnapField snapField)
		{
			RestoreGrabbableStates();

			OnReleasedEvent?.Invoke();
			OnReleasedInteraction?.Invoke(snapField, this);
			// Cleared only after the events fire, so release listeners can still read the field
			// being left.
			currentSnapField = null;
		}

		public void OnSnapFieldEntered(SnapField snapField)
		{
			currentTouchedSnapfield = snapField;
			OnSnapFieldEnteredEvent?.Invoke();
			OnSnapFieldEnteredInteraction?.Invoke(snapField, this);


		}
		public void OnSnapFieldExited(SnapField snapField)
		{
			// Cleared only when it matches, so a late exit from an older field leaves a newer
			// field's claim alone.
			if (currentTouchedSnapfield == snapField)
			{
				currentTouchedSnapfield = null;
			}
			OnSnapFieldExitedEvent?.Invoke();
			OnSnapFieldExitedInteraction?.Invoke(snapField, this);
		}


		public void UpdatePositionAndRotation(Vector3 position, Quaternion rotation)
		{
			// Positioning is skipped when this peer lacks state authority on its network object,
			// or when the delegate says no.
			if (networkObject != null && !networkObject.HasStateAuthority) {
                return;
            }
			if(HasNetworkAuthorityDelegate != null && !HasNetworkAuthorityDelegate())
			{
				return;
			}
			Grabbable.InstantaneousSetPositionAndRotation(position, rotation, useAttachTransform);
			Grabbable.UpdateEaseInTimer();

			if (currentSnapField != null)
			{
				Debug.DrawLine(grabbable.transform.position, currentSnapField.transform.position, Color.cyan);
			}
		}

		public void Update()
		{
			if (currentTouchedSnapfield != null)
			{
				Debug.DrawLine(Grabbable.transform.position, currentTouchedSnapfield.transform.position, Color.magenta);
			}
		}

		private void SaveAndSetGrabbableStates(SnapField snapField)
		{

			SaveGrabbableStates();
			SetGrabbableStates(snapField);
		}

		private void SetGrabbableStates(SnapField snapField)
		{
			Grabbable.attachEaseInTime = snapField.AttachEaseInTime;
			Grabbable.useDynamicAttachPoint = false;
			Grabbable.throwOnDetach = false;

			Grabbable.GrabSettingsInstantaneous(snapField.transform, true);
		}

		/// <summary>
		/// Saves only once until restored, so a second OnSnapped without a release keeps the
		/// original values. Otherwise the field's overrides, such as throwOnDetach false, would be
		/// saved as the originals.
		/// </summary>
		private void SaveGrabbableStates()
		{
			// Don't save if they're already saved
			if (hasSavedGrabbableStates)
			{
				return;
			}
			hasSavedGrabbableStates = true;
			originalPositioningTime = Grabbable.attachEaseInTime;
			originalUseDynamicAttachPoint = Grabbable.useDynamicAttachPoint;
			originalThrowOnDetatch = Grabbable.throwOnDetach;
		}

		private void RestoreGrabbableStates()
		{
			// Values are restored only if they were saved, but OnReleaseSettingsInstantaneous is
			// called in every case.
			if(hasSavedGrabbableStates)
			{
				hasSavedGrabbableStates = false;
				Grabbable.attachEaseInTime = originalPositioningTime;
				Grabbable.useDynamicAttachPoint = originalUseDynamicAttachPoint;
				Grabbable.throwOnDetach = originalThrowOnDetatch;
			}
			Grabbable.OnReleaseSettingsInstantaneous();
		}
	}
}
