using TMPro;
using UnityEngine;

namespace Melritec.Spaces{
    /// <summary>
    /// Routes a Portal's entry to a workspace or content location, gating non-public portals on the
    /// shared UserAccessCache and showing a denied or closed marker from the result.
    /// </summary>
    public class PortalHandler : MonoBehaviour{
        
        public AudioClip warpSound;
        
        [SerializeField]
        [Tooltip("GameObject to display when the user does not have access to the portal destination.")]
        private GameObject accessDeniedIndicator;
        
        [Tooltip("GameObject to display when the portal is closed due to backend connection failure.")]
        [SerializeField]
        private GameObject portalClosedIndicator;
        
        private Portal portalInfo;
        private bool accessCheckInProgress = false;
        /// <summary>
        /// Null means unknown: either never checked or the last check could not reach the backend.
        /// Only true or false short-circuits later entries.
        /// </summary>
        private bool? cachedAccessResult = null;

        private void Start(){
            portalInfo = GetComponent<Portal>();
            
            // Hide indicators initially
            if (accessDeniedIndicator != null){
                accessDeniedIndicator.SetActive(false);
            }
            if (portalClosedIndicator != null){
                portalClosedIndicator.SetActive(false);
            }
            
            // Start checking access if portal has restricted access
            if (portalInfo != null && !portalInfo.allowPublicAccess){
                // Pre-checks restricted portals so the markers show before anyone walks in; public
                // portals never touch the cache.
                StartCoroutine(CheckAccessOnStartup());
            }
        }
        
        private System.Collections.IEnumerator CheckAccessOnStartup(){
            yield return StartCoroutine(CheckUserAccessCoroutine());
        }

        private void OnTriggerEnter(Collider other){
            if (!other.gameObject.CompareTag("Player")){
                return;
            }

            // The Player tag is the only filter, so any tagged collider entering the trigger
            // starts a transition.
            EnterPortal();
        }
        
        /// <summary>
        /// Public method to trigger portal entry, called by the shared portal button.
        /// </summary>
        public void EnterPortal(){
            Debug.Log("Player entered portal: " + this.gameObject.name, this);
            if (portalInfo == null){
                portalInfo = GetComponent<Portal>();
            }

            if (portalInfo == null){
                Debug.LogError("PortalHandler: No Portal component found on PortalHandler!");
                return;
            }
            
            if (string.IsNullOrEmpty(portalInfo.workspaceIdentifier) && string.IsNullOrEmpty(portalInfo.contentIdentifier)){
                Debug.LogError("PortalHandler: No workspaceIdentifier or contentIdentifier found on Portal component!");
                return;
            }

            if (portalInfo.allowPublicAccess){
                // Public access portal, proceed immediately
                ExecutePortalTransition();
                return;
            }
            
            // Check if we need to perform an access check
            if (accessCheckInProgress){
                Debug.Log("PortalHandler: Access check already in progress, ignoring entry.", this);
                return;
            }
            
            // A cached denial is final until RefreshAccessCheck clears it; a cached null falls
            // through and rechecks.
            if (cachedAccessResult.HasValue){
                if (cachedAccessResult.Value){
                    ExecutePortalTransition();
                } else{
                    Debug.Log("PortalHandler: User does not have access to this portal destination.", this);
                }
                return;
            }
            
            // Perform access check
            StartCoroutine(CheckAccessAndEnterCoroutine());
        }
        
        private System.Collections.IEnumerator CheckAccessAndEnterCoroutine(){
            yield return StartCoroutine(CheckUserAccessCoroutine());
            
            // Execute based on result
            if (cachedAccessResult.HasValue && cachedAccessResult.Value){
                ExecutePortalTransition();
            }
        }
        
        /// <summary>
        /// Sets cachedAccessResult to true, false or null and updates the markers. The in-progress
        /// flag is cleared only at the end, so another check cannot start while this one waits on
        /// the cache.
        /// </summary>
        private System.Collections.IEnumerator CheckUserAccessCoroutine(){
            accessCheckInProgress = true;
            
            // Ensure UserAccessCache exists
            if (UserAccessCache.Instance == null){
                Debug.LogWarning("PortalHandler: UserAccessCache not found, creating one.", this);
                var cacheObject = new GameObject("UserAccessCache");
                cacheObject.AddComponent<UserAccessCache>();
            }
            
            bool? accessResult = null;
            
            // Check workspace access
            if (!string.IsNullOrEmpty(portalInfo.workspaceIdentifier)){
                // Wait for cache if not ready
                if (!UserAccessCache.Instance.IsWorkspaceCacheReady){
                    // If no fetch is in progress, trigger one
                    if (!UserAccessCache.Instance.IsWorkspaceFetchInProgress){
                        UserAccessCache.Instance.FetchWorkspaceAccess();
                    }
                    
                    // Wait up to 10 seconds for cache to be ready
                    float timeout = 10f;
                    // Stops as soon as the fetch ends, whether it succeeded or failed, or after
                    // about 10 seconds of frame time. A fetch still running at the timeout leaves
                    // HasWorkspaceAccess returning null, which closes the portal.
                    while (!UserAccessCache.Instance.IsWorkspaceCacheReady && UserAccessCache.Instance.IsWorkspaceFetchInProgress && timeout > 0){
                        timeout -= Time.deltaTime;
                        yield return null;
                    }
                }
                
                accessResult = UserAccessCache.Instance.HasWorkspaceAccess(portalInfo.workspaceIdentifier);
                // If the last fetch failed, don't cache a denial (treat as error)
                if (accessResult == false && !UserAccessCache.Instance.LastWorkspaceFetchSucceeded){
                    accessResult = null; // Don't cache, so retry can work
                }
            }
            // Check content access
            else if (!string.IsNullOrEmpty(portalInfo.contentIdentifier)){
                // Wait for cache if not ready
                if (!UserAccessCache.Instance.IsContentCacheReady){
                    // If no fetch is in progress, trigger one
                    if (!UserAccessCache.Instance.IsContentFetchInProgress){
                        UserAccessCache.Instance.FetchContentAccess();
                    }
                    
                    // Wait up to 10 seconds for cache to be ready
                    float timeout = 10f;
                    while (!UserAccessCache.Instance.IsContentCacheReady && UserAccessCache.Instance.IsContentFetchInProgress && timeout > 0){
                        timeout -= Time.deltaTime;
                        yield return null;
                    }
                }
                
                accessResult = UserAccessCache.Instance.HasContentAccess(portalInfo.contentIdentifier);
                // If the last fetch failed, don't cache a denial (treat as error)
                if (accessResult == false && !UserAccessCache.Instance.LastContentFetchSucceeded){
                    accessResult = null; // Don't cache, so retry can work
                }
            }
            else{
                // A portal with neither identifier is denied and cached as such.
                accessResult = false;
            }
            
            accessCheckInProgress = false;
            // Must follow clearing the flag; EnterPortal reads both in the same frame after the
            // coroutine returns.
            cachedAccessResult = accessResult;
            
            // Update visual state based on result
            UpdatePortalVisualState(accessResult);
        }
        
        /// <summary>
        /// Updates the portal's visual state based on access check result.
        /// </summary>
        /// <param name="accessGranted">True if access granted, false if denied, null on error.</param>
        private void UpdatePortalVisualState(bool? accessGranted){
            if (accessGranted == null){
                // Cache could not be loaded - portal is closed
                if (accessDeniedIndicator != null){
                    accessDeniedIndicator.SetActive(false);
                }
                if (portalClosedIndicator != null){
                    portalClosedIndicator.SetActive(true);
                }
                Debug.Log("PortalHandler: Portal closed due to backend connection failure.", this);
            } else if (!accessGranted.Value){
                // Access denied
                if (accessDeniedIndicator != null){
                    accessDeniedIndicator.SetActive(true);
                }
                if (portalClosedIndicator != null){
                    portalClosedIndicator.SetActive(false);
                }
                Debug.Log("PortalHandler: Access denied to portal destination.", this);
            } else{
                // Access granted - hide all indicators
                if (accessDeniedIndicator != null){
                    accessDeniedIndicator.SetActive(false);
                }
                if (portalClosedIndicator != null){
                    portalClosedIndicator.SetActive(false);
                }
            }
        }
        
        private void ExecutePortalTransition(){
            // The warp sound plays through the loading helper's AudioSource, likely so it keeps
            // playing through the room change; with no helper or clip it is silently skipped.
            AudioSource roomLoadingAudioSource = Melritec.Spaces.Utils.Singleton<RoomLoadingHelper>.Instance != null ? Melritec.Spaces.Utils.Singleton<RoomLoadingHelper>.Instance.GetComponent<AudioSource>() : null;
            
            if (roomLoadingAudioSource != null && warpSound != null){
                roomLoadingAudioSource.PlayOneShot(warpSound);
            }

            if (!string.IsNullOrEmpty(portalInfo.workspaceIdentifier)){
                RoomController.instance.EnterWorkspace(portalInfo.workspaceIdentifier, null, RoomController.instance.IsMultiUser);
            } else{
                RoomController.instance.EnterLocation(portalInfo.contentIdentifier, RoomController.instance.IsMultiUser, portalInfo.contentInstanceToken, portalInfo.useEventGrouping);
            }
        }
        
        /// <summary>
        /// Refreshes the access check, clearing cached results.
        /// </summary>
        public void RefreshAccessCheck(){
            cachedAccessResult = null;
            
            if (portalInfo == null){
                portalInfo = GetComponent<Portal>();
            }
            
            if (portalInfo != null && !portalInfo.allowPublicAccess){
                StartCoroutine(CheckUserAccessCoroutine());
            } else{
                // Public portals are always accessible
                if (accessDeniedIndicator != null){
                    accessDeniedIndicator.SetActive(false);
                }
                if (portalClosedIndicator != null){
                    portalClosedIndicator.SetActive(false);
                }
            }
        }
    }
}
