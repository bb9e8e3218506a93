using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
	/// <summary>
	/// Component on a slot that holds at most one Snappable: touchingSnappable is the candidate in
	/// range, snappedObject the one placed. A Snappable counts as taken while its CurrentSnapField
	/// is set, so no other field accepts it until it is released.
	/// </summary>
	public class SnapField : MonoBehaviour, IGrabbableDragOverHandler
	{

		[Tooltip("Only interact with objects on these layers.")]
		public LayerMask layerMask;



		[Tooltip("Shall object be positioned on contact (as soon as it touches the snapfield) or when released from controller")]
		[SerializeField]
		private bool snapOnContact = true;

		[Header("Runtime Info")]
		[Tooltip("The snappable overlapping this snapfield. Might not be snapped, yet, but only held by the user.")]
		public Snappable touchingSnappable;
		[Tooltip("The snappable object currently snapped by the snapField. (Not touchedInteractable)")]
		public Snappable snappedObject;
		[HideInInspector]
		[Tooltip("The last snapped object, which was removed from this snapfield. Can be used to access the previous snapped object in OnItemRemoved events. Will be null if no object was snapped before.")]
		public Snappable prevSnappedObject;

		[Header("Hologram")]
		[Tooltip("A hologram to show when this snapfield is active (unlocked).")]
		public GameObject HoloObject;
		[Tooltip("A hologram to show when this snapfield is beeing hovered.")]
		public GameObject HoverHoloObject;
		public bool showHoloWhenUnlocked;



		[Header("Events")]
		[Tooltip("This SnapField just touched a snappable.")]
		public UnityEvent OnSnapFieldEnterEvent;
		[Tooltip("This SnapField just stopped touching a snappable.")]
		public UnityEvent OnSnapFieldExitEvent;
		[Tooltip("Event for when an object is snapped into this field.")]
		public UnityEvent OnItemPlaced;
		[Tooltip("Event for when an object is removed from this field.")]
		public UnityEvent OnItemRemoved;
		/// <summary>
		/// Optional extra gate checked in IsValidItem after the local checks; returning false
		/// rejects the item.
		/// </summary>
		public Func<Snappable, bool> IsValidItemNetworkDelegate;
		[Tooltip("Is invoked at the end of the positioning routine when the item has reached its final position and rotation during snapped placement.")]
		public UnityEvent OnItemPositioned;

		[Tooltip("Time to smoothly attach the snapped object in place.")]
		[SerializeField]
		private float attachEaseInTime = 0.3f;
		public float AttachEaseInTime => attachEaseInTime;

		[SerializeField]
		private bool isItemInPlace;
		public bool IsItemInPlace => isItemInPlace;
		private bool onBeforeRenderActive = false;
		/// <summary>
		/// True from ReleaseObject until CheckForClearanceRoutine finishes; while set, triggers and
		/// hover handlers ignore new objects so a just-released item is not grabbed straight back.
		/// </summary>
		public bool isWaitingForClearance { get; private set; }


		[SerializeField]
		private bool isLocked;
		public bool IsLocked
		{
			get
			{
				return isLocked;
			}
			// Runs on every assignment, including Start re-applying the serialized value, so
			// collider, grab state and hologram always match the flag.
			set
			{
				isLocked = value;
				// update the grabbable state of the snapped object
				if (snappedObject != null) {UpdateSnappedObjectGrabbableState(!isLocked, snappedObject);}
				// deactivate the collider
				Collider myCollider = GetComponent<Collider>();
				if (myCollider != null)
				{
					myCollider.enabled = !value;
				}
				// deactivate the holo if SnapField is locked
				if (showHoloWhenUnlocked)
				{
					// Only show the idle hologram when unlocked and empty.
					ShowHolo(!value && snappedObject == null);
				}
			}
		}

		[Tooltip("If true, the SnapField collider and the Grabbable component of the SnappedObject will be disabled when a snappable is snapped into it.")]
		public bool lockOnSnap;

		[SerializeField]
		[Tooltip("List of game objects that can be placed into this field.")]
		public List<GameObject> itemsThatFit = new List<GameObject>();
		[Tooltip("List of identification tags that can be placed into this field. Also searches active child objects for tags.")]
		public List<IdentificationTag> idsThatFit = new List<IdentificationTag>();

		/// <summary>
		/// Turns both the Grabbable component and every collider on the object on or off, so a
		/// locked item can neither be grabbed nor trigger other fields.
		/// </summary>
		private void UpdateSnappedObjectGrabbableState(bool canBeGrabbed, Snappable snappableObject)
		{
			Debug.Log("UpdateSnappedObjectGrabbableState: " + snappableObject + " canBeGrabbed: " + canBeGrabbed, this);
			// change grab state
			snappableObject.GetComponent<Grabbable>().enabled = canBeGrabbed;
			foreach(var myCollider in snappableObject.GetComponents<Collider>())
			{
				myCollider.enabled = canBeGrabbed;
			}

		}

		protected virtual void Awake()
		{
			// if using defaults...
			if (layerMask == 0)
			{
				// ... look for objects in these layers
				layerMask = LayerMask.GetMask("Interactable") | LayerMask.GetMask("Interactable Handling");
			}
		}


		protected void OnEnable()
		{
			// Ensure reset on re-enable
			isWaitingForClearance = false;
			UpdateHoloStates();
		}

		protected virtual void Start()
		{
			// Assigning through the property applies the serialized lock state to collider and
			// holograms at startup.
			IsLocked = isLocked;
			InitializePreplacedSnappedObject();
		}
		/// <summary>
		/// Snaps an object assigned in the Inspector. snappedObject is cleared first because
		/// SnapObject snaps from touchingSnappable.
		/// </summary>
		protected void InitializePreplacedSnappedObject()
		{
			Snappable snappableToSnap = snappedObject != null ? snappedObject : touchingSnappable;
			if (snappableToSnap == null)
			{
				return;
			}

			// Check if already correctly snapped
			if (IsItemInPlace && snappableToSnap.CurrentSnapField == this)
			{
				return;
			}

			// This is a pre-placed object
			snappedObject = null;
			touchingSnappable = snappableToSnap;
			SnapObject();
		}

		private void Reset()
		{
			if (layerMask == 0)
			{
				layerMask = LayerMask.GetMask("Interactable");
			}
		}

		/// <summary>
		/// Keeps the snapped object on this transform every frame; Snappable skips this where it
		/// lacks network authority.
		/// </summary>
		protected virtual void Update()
		{
			if (snappedObject != null)
			{
				snappedObject.UpdatePositionAndRotation(transform.position, transform.rotation);
			}
		}

		/// <summary>
		/// Drops the candidate when another field takes it, then starts the clearance cooldown. The
		/// release listener is removed whatever the snap mode, so it is never left attached.
		/// </summary>
		private void ClearTouchingSnappable()
		{
			if (touchingSnappable != null)
			{
				if (!snapOnContact)
				{
					touchingSnappable.Grabbable.OnReleasedEvent.RemoveListener(SnapObject);
				}
				StopAllCoroutines();
				if(gameObject.activeInHierarchy)
				{
					StartCoroutine(CheckForClearanceRoutine());
				}
				Debug.Log("ClearTouchingSnappable: " + touchingSnappable, this);
				touchingSnappable.Grabbable.OnReleasedEvent.RemoveListener(SnapObject);
				touchingSnappable = null;
			}
		}

		protected virtual void OnTriggerEnter(Collider other)
		{
			// The order matters: cheap state checks come before looking up components.
			if (isWaitingForClearance || !IsOnValidLayer(other) || IsLocked || isItemInPlace)
			{
				// Disable trigger for a moment - prevent overly quick reattachment between snapfields
				// If object is already in a snap and it's not locked, return right away
				return;
			}

			Snappable newSnappable = GetSnappableFromCollider(other);
			// Lets check if the object is compatible
			if (newSnappable == null || !IsValidItem(newSnappable))
			{
				return;
			}
			if (snapOnContact)
			{
				// A Snappable has only one touched field; the previous one is told to let go
				// before this one claims it.
				if (newSnappable.CurrentTouchedSnapfield != null && newSnappable.CurrentTouchedSnapfield != this)
				{
					newSnappable.CurrentTouchedSnapfield.ClearTouchingSnappable();
				}
				touchingSnappable = newSnappable;
				touchingSnappable.OnSnapFieldEntered(this);
				OnSnapFieldEnterEvent?.Invoke();
				// Directly snap if we have contact
				SnapObject();
			}
			else if (touchingSnappable == null)
			{
				if (newSnappable.CurrentTouchedSnapfield != null && newSnappable.CurrentTouchedSnapfield != this)
				{
					newSnappable.CurrentTouchedSnapfield.ClearTouchingSnappable();
				}
				touchingSnappable = newSnappable;
				touchingSnappable.OnSnapFieldEntered(this);
				OnSnapFieldEnterEvent?.Invoke();
				// add snapping check for when it's released later
				touchingSnappable.Grabbable.OnReleasedEvent.AddListener(SnapObject);
				// Display Holo
				ShowHoverHolo(true);
				framesSinceLastSnappableCollision = 0;
			}
		}

		protected virtual void OnTriggerStay(Collider other)
		{
			if (!IsOnValidLayer(other))
			{
				return;
			}

			Snappable snappable = GetSnappableFromCollider(other);
			if (snappable != null)
			{
				// Contact still holds, so the clearance counter restarts and the object is not
				// treated as having left.
				if (snappable == touchingSnappable && snappable.CurrentTouchedSnapfield == this || snappedObject == snappable)
				{
					framesSinceLastSnappableCollision = 0;
				}
			}
		}

		protected int framesSinceLastSnappableCollision = 0;

		public void OnTriggerExit(Collider other)
		{
			if (!IsOnValidLayer(other))
			{
				return;
			}

			Snappable snappable = GetSnappableFromCollider(other);
			// If this isn't even a valid snappable, or none of ours, we aren't interested
			if (snappable == null || isItemInPlace || (snappable != touchingSnappable && !IsValidItem(snappable)))
			{
				return;
			}

			framesSinceLastSnappableCollision = 0;
			// Trigger cooldown
			StopAllCoroutines();
			if(gameObject.activeInHierarchy)
			{
				StartCoroutine(CheckForClearanceRoutine());
			}
		}

		/// <summary>
		/// Runs under StopAllCoroutines from every caller, so only one copy is active at a time.
		/// The release listener is removed and re-added, because UnityEvent would otherwise call
		/// SnapObject twice.
		/// </summary>
		private IEnumerator CheckForClearanceRoutine()
		{
			// Prevent oscillation when an object is sitting half in the snapfield, but not 'touching' it. 
			// Rapid sporadic oscillation between placement mode ON and OFF can occur, 
			// because the collider trigger is moving in and out of contact with the snappable.
			// That makes Unity register the snappable as aditionally 'moved')
			// But it might not have been moved from the snapfields perspective.
			// Wait some extra cycles, to confirm if it has really left the contact zone or is just
			// wiggling at the boundary - prevents the object loosing integration between snapfield and cover. 
			
			// (Since these objects are able to freely move in and out of the snapfields trigger collider
			// (with some limitations))

			// Re-Enable Holo
			UpdateHoloStates();
			if (touchingSnappable != null && !isItemInPlace)
			{
				// Add snapping check for when it's released later
				// Need to remove this listener before we add it again, or we get it twice.
				touchingSnappable.Grabbable.OnReleasedEvent.RemoveListener(SnapObject);
				touchingSnappable.Grabbable.OnReleasedEvent.AddListener(SnapObject);
			}
			// Continuous check within our cooldown period
			while (framesSinceLastSnappableCollision < (0.1 / Time.fixedDeltaTime))
			{
				yield return new WaitForFixedUpdate();
				framesSinceLastSnappableCollision++;
				// Still in range, no need to release anything
			}
			// Release if still held
			if (touchingSnappable != null && !isItemInPlace)
			{
				try
				{
					// Remove snapping check again, if held object left the zone
					touchingSnappable.OnSnapFieldExited(this);
					touchingSnappable.Grabbable.OnReleasedEvent.RemoveListener(SnapObject);
					touchingSnappable = null;

					if(snappedObject!=null){
						prevSnappedObject = snappedObject;
					}
					snappedObject = null; // Reset snappedObject
					OnSnapFieldExitEvent?.Invoke();
				}
				catch (Exception e)
				{
					// This catches any exceptions within touchingSnappable.OnSnapFieldExited()
					// or the exit event listeners.
					Debug.LogException(e);
				}
			}

			// A snapped object can still be present only if the path above did not clear it.
			if (snappedObject != null)
			{
				Debug.Log("I lost my Snappable!", gameObject);
				Debug.Log("SnapfieldExitCooldownRoutine triggered ReleaseObject", gameObject);
				ReleaseObject();
			}
			ShowHolo(showHoloWhenUnlocked && !isLocked);
			// Stops this routine itself, along with anything else started on this component.
			StopAllCoroutines();
			isWaitingForClearance = false;
		}

		private Snappable GetSnappableFromCollider(Collider other)
		{
			Snappable snappable = other.GetComponent<Snappable>();
			return snappable != null ? snappable : other.GetComponentInParent<Snappable>();
		}

		private bool IsOnValidLayer(Collider other)
		{
			// Builds a bit for the collider's layer and tests it against the mask.
			return (layerMask & (1 << other.gameObject.layer)) != 0;
		}

		// Returns wether the object of the given snappable 'fits' in and can be placed into this field.
		// The conditional arguments for this are the following:
		// - Is an ID from 'idsThatFit' contained in the 'identifications' list of the otherSnappable? If that list is null or empty, the ID of an Identification in its children is used.
		// - Is the gameobject from 'itemsThatFit' among the snapfields 'itemsThatFit' list?
		protected virtual bool IsValidItem(Snappable otherSnappable)
		{
			// Checks run from cheapest to most specific. Any object already held by a SnapField is
			// refused.
			if (!otherSnappable.enabled)
			{
				return false;
			}
			if (!otherSnappable.Grabbable.IsInteractable)
			{
				return false;
			}
			if (otherSnappable.CurrentSnapField != null) // A snappable should only be used by one SnapField at a time.
			{
				return false;
			}
			if (IsValidItemNetworkDelegate != null && !IsValidItemNetworkDelegate(otherSnappable))
			{
				Debug.Log("Not a valid Network Item!");
				return false;
			}
			List<IdentificationTag> otherPiecesIdentificationTags = otherSnappable.GetIdentificationTags();
			List<IdentificationTag> overlappingTagsList;
			// Check object itself, otherwise check children recursively below.
			if (otherPiecesIdentificationTags == null || otherPiecesIdentificationTags.Count == 0)
			{
				otherPiecesIdentificationTags = new List<IdentificationTag>();
				Identification idComponent = otherSnappable.gameObject.GetComponentInChildren<Identification>();
				if(idComponent != null)
				{
					otherPiecesIdentificationTags.Add(idComponent.ID);
				}
			}
				// Check if any of the tags match
				overlappingTagsList = otherPiecesIdentificationTags.Intersect(idsThatFit).ToList();
			if (itemsThatFit.Contains(otherSnappable.gameObject) || overlappingTagsList.Count > 0)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Does nothing unless touchingSnappable is set; callers set it first.
		/// ReleaseFromInteractor drops the hand grab, and from then on grabbing the object again
		/// calls ReleaseObject.
		/// </summary>
		protected virtual void SnapObject()
		{
			if (touchingSnappable != null)
			{
				StopAllCoroutines();
				snappedObject = touchingSnappable;
				// Send status update
				isItemInPlace = true;
				isWaitingForClearance = false;
				snappedObject.Grabbable.OnReleasedEvent.RemoveListener(SnapObject);
				snappedObject.Grabbable.OnGrabbedEvent.AddListener(ReleaseObject);
				snappedObject.Grabbable.ReleaseFromInteractor();
				snappedObject.Grabbable.OnFinalPositionReachedEvent.AddListener(FinalPositionReached);
				touchingSnappable.OnSnapped(this);
				if (lockOnSnap)
				{
					IsLocked = true;
				}

				// Disable hologram
				ShowHolo(false);
				ShowHoverHolo(false);

				OnItemPlaced?.Invoke();
			}
		}

		/// <summary>
		/// Replaces another object already in this field. An object already here is left alone. If
		/// the item is in another field, that field releases it before the snap.
		/// </summary>
		public virtual void SnapObjectRemote(Snappable snappable)
		{
			if (snappedObject != null && snappedObject != snappable)
			{
				Debug.LogWarning("There is already an object in this Snapfield - replacing it!", snappedObject);
				ReleaseObject();
				prevSnappedObject.Grabbable.OnReleasedEvent.RemoveListener(SnapObject);
			}
			if (snappedObject != null && snappedObject == snappable)
			{
				Debug.LogWarning("Object is already snapped!", gameObject);
				return;
			}
			if (snappable.CurrentSnapField != null && snappable.CurrentSnapField != this)
			{
				Debug.Log("SnapObjectRemote: Snappable is still snapped to another SnapField - releasing it first.", gameObject);
				snappable.CurrentSnapField.ExtReleaseObject();
			}
			touchingSnappable = snappable;
			SnapObject();
		}

		/// <summary>
		/// Safe to call with nothing snapped: it still resets the state flags and starts the
		/// cooldown. The released object stays as the candidate so it can snap again after
		/// clearance.
		/// </summary>
		protected virtual void ReleaseObject()
		{
			Debug.Log("Snapfield.ReleaseObject(" + snappedObject + ")", gameObject);
			if (snappedObject != null)
			{
				snappedObject.OnReleasedFromSnapfield(this);
				// Remove ReleaseListener
				snappedObject.Grabbable.OnGrabbedEvent.RemoveListener(ReleaseObject);
				snappedObject.Grabbable.OnFinalPositionReachedEvent.RemoveListener(FinalPositionReached);
				// If the object gets released, keep it as a possible candidate to be snapped by this snapfield again.
				touchingSnappable = snappedObject;

				if(lockOnSnap){
					IsLocked = false;
				}

				framesSinceLastSnappableCollision = 0;
				prevSnappedObject = snappedObject;
				snappedObject = null;

				OnItemRemoved?.Invoke();
			}
			// Send status update
			isItemInPlace = false;
			// Blocks new snaps until the clearance routine finishes.
			isWaitingForClearance = true;
			StopAllCoroutines();
			if(gameObject.activeInHierarchy)
			{
				StartCoroutine(CheckForClearanceRoutine());
			}
		}

		internal virtual void FinalPositionReached()
		{
			if (snappedObject != null && snappedObject.Grabbable != null)
			{
				snappedObject.Grabbable.OnFinalPositionReachedEvent.RemoveListener(FinalPositionReached);
			}

			OnItemPositioned?.Invoke();
		}

		/// <summary>
		/// Unlike SnapObjectRemote, this never replaces an occupant; a different object only logs
		/// an error.
		/// </summary>
		public virtual void ExtSnapObject(Snappable snappable)
		{
			Debug.Log("Snapfield.ExtSnapObject(" + snappable + ")", gameObject);
			if (snappedObject != null)
			{
				if (snappedObject != snappable)
				{
					Debug.LogError("There is already a snapped object in this Snapfield!", gameObject);
				}
				return;
			}
			if (snappable == null)
			{
				Debug.LogError("Cannot snap a null object to SnapField!", gameObject);
				return;
			}
			if (snappable.CurrentSnapField != null && snappable.CurrentSnapField != this)
			{
				Debug.Log("Snappable is already snapped to another SnapField! Releasing it first.", gameObject);
				snappable.CurrentSnapField.ExtReleaseObject();
			}
			touchingSnappable = snappable;
			SnapObject();
		}

		/// <summary>
		/// Grabbing is re-enabled after release, because a lock set earlier may have switched off
		/// the Grabbable and its colliders.
		/// </summary>
		public virtual void ExtReleaseObject()
		{
			Debug.Log("Snapfield.ExtReleaseObject()", gameObject);
			if (snappedObject == null)
			{
				return;
			}
			ReleaseObject();
			// Reactivate grabbing on the previous snapped object
			UpdateSnappedObjectGrabbableState(true, prevSnappedObject);
			UpdateHoloStates();
		}

		public void YEET()
		{
			Debug.Log("Snapfield.YEET() ", gameObject);
			if (snappedObject == null)
			{
				return;
			}
			Snappable yeetedObject = snappedObject;
			ReleaseObject();
			// Objects without a Rigidbody are just released in place.
			if (!yeetedObject.TryGetComponent<Rigidbody>(out Rigidbody rbody))
			{
				return;
			}
			rbody.isKinematic = false;
			rbody.useGravity = true;
			// The impulse is mass times one, so every object gets the same downward speed change
			// of one unit per second.
			rbody.AddRelativeForce(Vector3.down * rbody.mass, ForceMode.Impulse);
		}

		/// <summary>
		/// In release mode the hover hologram is preferred; otherwise the idle one is shown.
		/// </summary>
		public void UpdateHoloStates(){
			if(showHoloWhenUnlocked && !isLocked && !snapOnContact && HoverHoloObject != null){
				ShowHoverHolo(true);
			}
			else if (showHoloWhenUnlocked && !isLocked)
			{
				ShowHolo(true);
			}
		}

		// Disable the Hologram if an object is already locked in, or if a plug is awaiting placement.
		public void ShowHolo(bool value){
			ShowHolo(value, false);
		}
		/// <summary>
		/// Passing force shows the hologram even while an object is snapped. Showing the idle
		/// hologram always hides the hover one.
		/// </summary>
		public void ShowHolo(bool value, bool force)
		{
			// Decide to show/hide hologram
			if (value && snappedObject != null && !force)
			{
				Debug.Log("Won't activate Holo for " + gameObject.name + " because we have a snapped object.");
				return;
			}
			if (HoloObject != null)
			{
				HoloObject.SetActive(value);
			}
			if (HoverHoloObject != null && value == true)
			{
				HoverHoloObject.SetActive(false);
			}
			Debug.Log("Holo set to " + value + " for " + gameObject.name);
		}

		public void ShowHoverHolo(bool value)
		{
			// Decide to show/hide hologram
			if (value && snappedObject != null)
			{
				Debug.Log("Won't activate HoverHolo for " + gameObject.name + " because we have a snapped object.");
				return;
			}
			if (HoverHoloObject != null)
			{
				// Showing or hiding the hover hologram always hides the idle one.
				HoverHoloObject.SetActive(value);
				ShowHolo(false);
			}
		}

		public void OnGrabbableHoverEnter(SYLERIX_Controller controller, Grabbable grabbable)
		{
			Snappable snappable = GetValidSnappableFromGrabbable(grabbable);
			if (snappable == null)
			{
				return;
			}
			ShowHoverHolo(true);
		}

		public void OnGrabbableHoverExit(SYLERIX_Controller controller, Grabbable grabbable)
		{
			Snappable snappable = GetValidSnappableFromGrabbable(grabbable);
			if (snappable == null)
			{
				return;
			}
			ShowHolo(true);
		}

		/// <summary>
		/// Releasing over the field snaps at once, like contact mode, whatever snapOnContact is set
		/// to.
		/// </summary>
		public void OnGrabbableHoverRelease(SYLERIX_Controller controller, Grabbable grabbable)
		{
			Snappable snappable = GetValidSnappableFromGrabbable(grabbable);
			if (snappable == null)
			{
				return;
			}

			if (snappable.CurrentTouchedSnapfield != null && snappable.CurrentTouchedSnapfield != this)
			{
				snappable.CurrentTouchedSnapfield.ClearTouchingSnappable();
			}
			touchingSnappable = snappable;
			touchingSnappable.OnSnapFieldEntered(this);
			OnSnapFieldEnterEvent?.Invoke();
			// Directly snap if we have contact
			SnapObject();
		}

		/// <summary>
		/// Uses the first collider on a valid layer that resolves to a Snappable; other colliders
		/// are not checked.
		/// </summary>
		private Snappable GetValidSnappableFromGrabbable(Grabbable grabbable)
		{
			if (isWaitingForClearance || IsLocked || isItemInPlace)
			{
				// Disable trigger for a moment - prevent overly quick reattachment between snapfields
				// If object is already in a snap and it's not locked, return right away
				return null;
			}

			Snappable newSnappable = null;
			foreach (Collider collider in grabbable.colliders)
			{
				if (IsOnValidLayer(collider))
				{
					newSnappable = GetSnappableFromCollider(collider);
					if (newSnappable != null)
					{
						break;
					}
				}
			}
			// Lets check if the object is compatible
			if (newSnappable == null || !IsValidItem(newSnappable))
			{
				return null;
			}
			return newSnappable;
		}
	}
}
