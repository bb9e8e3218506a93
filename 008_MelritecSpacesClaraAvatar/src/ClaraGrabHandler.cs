using Pritatec;
using UnityEngine;
namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Manages the "grab/release" interaction on the Clara avatar and ensures she doesn't fight against the player when held:
    ///   - <b>OnGrabbed:</b> destroys the CharacterController so OVRPlayerController doesn't fight against the held position. The original CC properties are cached first (see <see cref="CacheCharacterControllerProperties"/>) so they can be restored exactly on release.
    ///   - <b>OnReleased:</b> re-adds a CharacterController with the cached properties and tells <see cref="ClaraFollowBehavior"/> to resume follow after a pause equal to <see cref="ClaraAvatarConfig.GrabResumeDelay"/>.
    /// </summary>
    public class ClaraGrabHandler : MonoBehaviour
    {
        /// <summary>
        /// Used only until SetConfig supplies the configured delay.
        /// </summary>
        private float grabResumeDelay = 3.0f;

        private Vector3 cachedCenter;
        private float cachedHeight;
        private float cachedRadius;
        private float cachedSlopeLimit;
        private float cachedStepOffset;
        private float cachedSkinWidth;
        private float cachedMinMoveDistance;
        private bool cachedDetectCollisions;
        private bool hasCachedProperties;

        private CharacterController characterController;
        private Grabbable grabbable;
        private ClaraFollowBehavior followBehavior;

        private void Awake()
        {
            characterController = GetComponentInChildren<CharacterController>();
            grabbable = GetComponentInChildren<Grabbable>();
            followBehavior = GetComponent<ClaraFollowBehavior>();

            // Caches at Awake so a release can rebuild the controller even if the first grab
            // happens before any other snapshot.
            CacheCharacterControllerProperties();
        }

        private void OnEnable()
        {
            if (grabbable != null)
            {
                // Subscribed in OnEnable and removed in OnDisable so a disabled avatar never
                // handles grab events.
                grabbable.OnGrabbed += HandleGrabbed;
                grabbable.OnReleased += HandleReleased;

                // Reactivation: the CC was destroyed when grabbed, so the GO comes back without one.
                // If no longer grabbed, re-add the CC from cached properties to avoid being stuck without one.
                if (!grabbable.IsGrabbed && characterController == null && hasCachedProperties)
                {
                    // Runs the release path directly so the controller is rebuilt and follow
                    // resumes after the delay; the null arguments are never read.
                    HandleReleased(null, null);
                }
            }
        }

        private void OnDisable()
        {
            if (grabbable != null)
            {
                grabbable.OnGrabbed -= HandleGrabbed;
                grabbable.OnReleased -= HandleReleased;
            }
        }

        /// <summary>Reads <see cref="ClaraAvatarConfig.GrabResumeDelay"/> so grab/release timing honors per-avatar config.</summary>
        public void SetConfig(ClaraAvatarConfig config)
        {
            if (config != null)
            {
                grabResumeDelay = config.GrabResumeDelay;
            }
        }

        /// <summary>
        /// Snapshots the current CC properties so they can be restored exactly on release. Called from Awake and
        /// each time right before the CC is destroyed on grab.
        /// </summary>
        private void CacheCharacterControllerProperties()
        {
            if (characterController == null)
            {
                return;
            }

            cachedCenter = characterController.center;
            cachedHeight = characterController.height;
            cachedRadius = characterController.radius;
            cachedSlopeLimit = characterController.slopeLimit;
            cachedStepOffset = characterController.stepOffset;
            cachedSkinWidth = characterController.skinWidth;
            cachedMinMoveDistance = characterController.minMoveDistance;
            cachedDetectCollisions = characterController.detectCollisions;
            // Gates every rebuild; without a controller at Awake, nothing is ever re-added on
            // release.
            hasCachedProperties = true;
        }

        /// <summary>
        /// Destroys the CharacterController so OVRPlayerController doesn't fight over its position, then pauses follow
        /// via <see cref="ClaraFollowBehavior.PauseForGrab"/>.
        /// </summary>
        private void HandleGrabbed(SYLERIX_Controller controller, Interactable interactable)
        {
            if (characterController != null)
            {
                // Re-snapshots right before destroying, so any changes made since Awake survive
                // the round trip.
                CacheCharacterControllerProperties();
                // Immediate destroy removes the controller in this frame rather than at the end of
                // it, so the held position is not fought during the grab frame.
                DestroyImmediate(characterController);
                characterController = null;
            }

            if (followBehavior != null)
            {
                followBehavior.PauseForGrab();
            }
        }

        /// <summary>
        /// Re-adds the CharacterController with the cached properties captured in <see cref="CacheCharacterControllerProperties"/>, then asks
        /// <see cref="ClaraFollowBehavior"/> to resume follow after <see cref="grabResumeDelay"/> seconds.
        /// </summary>
        private void HandleReleased(SYLERIX_Controller controller, Interactable interactable)
        {
            // Guard against adding a second controller if release fires twice or fires without a
            // matching grab.
            if (hasCachedProperties && characterController == null)
            {
                // Added to this GameObject, while Awake searched children, so a controller that
                // started on a child comes back on the root.
                characterController = gameObject.AddComponent<CharacterController>();
                characterController.center = cachedCenter;
                characterController.height = cachedHeight;
                characterController.radius = cachedRadius;
                characterController.slopeLimit = cachedSlopeLimit;
                characterController.stepOffset = cachedStepOffset;
                characterController.skinWidth = cachedSkinWidth;
                characterController.minMoveDistance = cachedMinMoveDistance;
                characterController.detectCollisions = cachedDetectCollisions;
            }

            if (followBehavior != null)
            {
                // Resume is requested even when no controller could be rebuilt.
                followBehavior.ResumeAfterGrab(grabResumeDelay);
            }
        }
    }
}
