/*
 * Keeps a rigidbody object's pose, scale and grab state matched across instances. Each LateUpdate,
 * the authority holder compares the transform with the values it last applied. When they differ,
 * it copies them into the target fields and calls sendUpdateDelegate. Other instances lerp their
 * transform toward the target fields and keep their rigidbody kinematic. Authority is given up
 * when a dynamic rigidbody sleeps or, without a rigidbody, when nothing changed. The pose captured
 * at initialization lets ResetObject restore and broadcast it.
 */
using Pritatec;
using System;
using UnityEngine;
namespace Melritec.Spaces{
    [RequireComponent(typeof(SpacesNetworkIdentity), typeof(Rigidbody))]
    public class SpacesNetworkTransform : SpacesNetworkComponent, IResettable
    {

		#region public fields

		[Tooltip("Don't use LocalSpace for parent-grabbing!")]
        public SyncMode syncMode = SyncMode.WorldSpace;
        /// <summary>
        /// Selects world or parent-relative coordinates for position and rotation; scale is always
        /// localScale in both modes.
        /// </summary>
        public enum SyncMode{LocalSpace, WorldSpace}

		[Tooltip("Lerp to target value within 1/LerpSpeed seconds. (Only used where it makes sense.)")]
		public float lerpSpeed = 30f;

		[Tooltip("If the magnitude of the vector is smaller than this lerping stops and the value is set to the target value.")]
		public float lerpThreshold = 1f / 1000f;

        #endregion public fields

        #region synced fields

        [HideInInspector]
        public Vector3 targetPosition;
        [HideInInspector]
        public Quaternion targetRotation;
        [HideInInspector]
        public Vector3 targetScale;

        [HideInInspector]
        public bool targetIsGrabbed;
        #endregion synced fields

        #region private fields
        /// <summary>
        /// The values this instance last wrote or read. ChangedLocally compares the transform
        /// against them, so any other script moving the object counts as a local change.
        /// </summary>
        Vector3 lastSetPosition;
        Quaternion lastSetRotation;
        Vector3 lastSetScale;
        bool lastIsGrabbed;

        Rigidbody rb;

        Vector3 originalPosition;
        Vector3 originalScale;
        Quaternion originalRotation;

        /// <summary>
        /// Objects with a SpacesNetworkPhysicsObject keep authority even while their rigidbody
        /// sleeps.
        /// </summary>
        bool isPhysicsObject = false;

        SpacesNetworkGrabbable networkGrabbable = null;
        #endregion

		public bool IsInitialized { get; private set; }

        public Action networkTransformUpdatedRemote;

        #region unity functions
        public void Awake()
        {
			InitializeIfNecessary();
		}

        /// <summary>
        /// Runs only once: Awake calls it, and ResetObject calls it instead of resetting if it
        /// hasn't run yet. Seeding the targets and last-set values from the current transform
        /// leaves a non-authority instance with nothing to lerp toward.
        /// </summary>
        public void InitializeIfNecessary()
        {
			if (IsInitialized) return;

            rb = GetComponent<Rigidbody>();
            isPhysicsObject = GetComponent<SpacesNetworkPhysicsObject>() != null;
            networkGrabbable = GetComponent<SpacesNetworkGrabbable>();

            // Initialize data so lerping will work when this instance does not have authority and nothing changed locally.
            if (syncMode == SyncMode.WorldSpace)
            {
                targetPosition = lastSetPosition = this.transform.position;
                targetRotation = lastSetRotation = this.transform.rotation;

                if( targetPosition == Vector3.zero && targetRotation == default(Quaternion) )
                {
                    targetPosition = transform.position;
                }
            }
            else // syncMode == SyncMode.LocalSpace
            {
                targetPosition = lastSetPosition = this.transform.localPosition;
                targetRotation = lastSetRotation = this.transform.localRotation;
            }
            targetScale = lastSetScale = this.transform.localScale;

            lastIsGrabbed = targetIsGrabbed = false;

            // The starting pose becomes the pose that ResetObject restores.
            SetCurrentStateAsOriginal();

            IsInitialized = true;
        }

        public void LateUpdate()
        {
			// if this NTransform does not keep authority after sleeping, and the object has a rigidbody (and is not kinematic)
			if (!identity.KeepAuthority && identity.HasAuthority && rb != null && !rb.isKinematic &&
                // and the rigidbody is sleeping
                rb.IsSleeping() && !isPhysicsObject)
            {
                identity.ReleaseAuthority();
            }
			SyncValue();
		}
        #endregion unity functions

        #region reset

        bool _isResetting = false;
        public bool IsResetting => _isResetting;

        /// <summary>
        /// Stores the world or local pose according to syncMode, matching how ResetObject writes it
        /// back. Changing syncMode between the two calls would apply one kind of value as the
        /// other.
        /// </summary>
        public void SetCurrentStateAsOriginal()
        {
            if (syncMode == SyncMode.WorldSpace)
            {
                originalPosition = transform.position;
                originalRotation = transform.rotation;
                originalScale = transform.localScale;
            }
            else
            {
				originalPosition = transform.localPosition;
				originalRotation = transform.localRotation;
				originalScale = transform.localScale;
			}
        }

        public void ResetObject()
        {
			// Before initialization there is no captured original, so this call only initializes,
			// which records the current pose as the original.
			if (!IsInitialized)
			{
				InitializeIfNecessary();
				return;
			}
			// IsResetting is true only while this method runs, including during the
			// sendUpdateDelegate call below.
			_isResetting = true;

			if (syncMode == SyncMode.WorldSpace)
            {
				transform.position = originalPosition;
				transform.rotation = originalRotation;
				transform.localScale = originalScale;
			}
            else
            {
				transform.localPosition = originalPosition;
				transform.localRotation = originalRotation;
				transform.localScale = originalScale;
			}

            // Update target values since we don't move directly towards them.
            lastIsGrabbed = targetIsGrabbed = false;
            // Zeroing both velocities keeps a dynamic body from drifting off the restored pose on
            // the next physics step.
            if(rb)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }

            // Setting targets and last-set values from the restored transform keeps ChangedLocally
            // false and stops this instance from lerping back toward older targets.
            if (syncMode == SyncMode.WorldSpace)
            {
                lastSetPosition = targetPosition = transform.position;
                lastSetRotation = targetRotation = transform.rotation;
            }
            else
            {
                lastSetPosition = targetPosition = transform.localPosition;
                lastSetRotation = targetRotation = transform.localRotation;
            }
			lastSetScale = targetScale = transform.localScale;

            // Only the authority holder broadcasts the reset; other instances restore locally.
            if (identity.HasAuthority)
            {
                sendUpdateDelegate?.Invoke();
            }

            _isResetting = false;
		}
        #endregion

        #region SyncValue

        /// <summary>
        /// Runs one last sync so a change made this frame is still handled before LateUpdate stops
        /// being called.
        /// </summary>
        public void OnDisable()
        {
            SyncValue();
        }

        public void SyncValue()
        {
            // The authority holder sends any change. Other instances lerp while any target is off
            // by more than lerpThreshold or the grab state differs. Once they have arrived, the
            // grabbable's ItemPositioned is set.
            if (identity.HasAuthority)
            {
                // send updates to all nodes if changed locally
                if (ChangedLocally())
                {
                    if (syncMode == SyncMode.WorldSpace)
                    {
                        lastSetPosition = targetPosition = this.transform.position;
                        lastSetRotation = targetRotation = this.transform.rotation;
                    }
                    else // syncMode == SyncMode.LocalSpace
                    {
                        lastSetPosition = targetPosition = this.transform.localPosition;
                        lastSetRotation = targetRotation = this.transform.localRotation;
                    }
					lastSetScale = targetScale = this.transform.localScale;

                    // Grab state is only tracked for objects with a SpacesNetworkGrabbable.
                    if (networkGrabbable != null)
                    {
                        lastIsGrabbed = targetIsGrabbed = networkGrabbable.grabbable.IsGrabbed;
                    }

                    sendUpdateDelegate?.Invoke();
                }
                else if (!identity.KeepAuthority && rb == null)
                {
                    identity.ReleaseAuthority(0);
                }
            }
            else if ((Vector3.Distance(lastSetPosition, targetPosition) > lerpThreshold) ||
                      (Quaternion.Angle(lastSetRotation, targetRotation) > lerpThreshold) ||
                      (Vector3.Distance(lastSetScale, targetScale) > lerpThreshold) ||
                      (lastIsGrabbed != targetIsGrabbed))
            {
                // lerp to last targeted values if change was not local
                if (syncMode == SyncMode.WorldSpace)
                {
                    // The last-set values take the lerped transform, so ChangedLocally sees this
                    // movement as already known rather than as a local edit.
                    lastSetPosition = this.transform.position = Vector3.Lerp(this.transform.position, targetPosition, Time.deltaTime * lerpSpeed);
                    lastSetRotation = this.transform.rotation = Quaternion.Lerp(this.transform.rotation, targetRotation, Time.deltaTime * lerpSpeed);
                }
                else // syncMode == SyncMode.LocalSpace
                {
                    lastSetPosition = this.transform.localPosition = Vector3.Lerp(this.transform.localPosition, targetPosition, Time.deltaTime * lerpSpeed);
                    lastSetRotation = this.transform.localRotation = Quaternion.Lerp(this.transform.localRotation, targetRotation, Time.deltaTime * lerpSpeed);
                }
                lastSetScale = this.transform.localScale = Vector3.Lerp(this.transform.localScale, targetScale, Time.deltaTime * lerpSpeed);
                // The grab state is copied at once instead of interpolated.
                lastIsGrabbed = targetIsGrabbed;
            }
            else if (((Vector3.Distance(lastSetPosition, targetPosition) <= lerpThreshold) &&
                      (Quaternion.Angle(lastSetRotation, targetRotation) <= lerpThreshold))
                      && (networkGrabbable != null) 
                      && !networkGrabbable.grabbable.ItemPositioned)
            {
                networkGrabbable.grabbable.ItemPositioned = true;
            }

            // set kinematic to true if I don't have authority
            if (!identity.HasAuthority && rb != null && !rb.isKinematic)
            {
                // Keeps a non-authority copy from being moved by its own physics while it follows
                // the target values.
                rb.isKinematic = true;
            }
        }


        /// <summary>
        /// Check if values were changed in the Unity3D system and send network message if this Component has authority!
        /// This approach is used because LateUpdate is called only after all Update function have been called.
        /// So the user can manipulate the position in the Update() function of a component
        /// like e.g UserInput and be sure the updates are collected here and send over the network as well (if this
        /// object has authority).
        /// </summary>
        public bool ChangedLocally()
        {
            if (syncMode == SyncMode.WorldSpace)
            {
                // The Vector3 and Quaternion inequality operators compare approximately, so tiny
                // floating-point drift does not count as a change.
                return  this.transform.position != lastSetPosition ||
                        this.transform.rotation != lastSetRotation ||
                        this.transform.localScale != lastSetScale ||
                       (networkGrabbable!=null && networkGrabbable.grabbable.IsGrabbed != lastIsGrabbed);
            }
            else // syncMode == SyncMode.LocalSpace
            {
                return  this.transform.localPosition != lastSetPosition ||
                        this.transform.localRotation != lastSetRotation ||
                        this.transform.localScale != lastSetScale ||
                       (networkGrabbable != null && networkGrabbable.grabbable.IsGrabbed != lastIsGrabbed);
            }
        }
        #endregion
    }
}
