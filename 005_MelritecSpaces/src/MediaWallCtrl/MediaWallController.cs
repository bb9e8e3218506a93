/*
 * Runs a networked, paged media wall. On start it finds a MediaWall data holder, either under a
 * parent MediaWallContentManager or through the networked SpacesNetIdOfDataHolder. It hides that
 * holder, takes its pose, and builds one image or video page per content entry, resolving media
 * IDs to URLs first unless it sits under a WorkspaceObject. The page index is a Fusion networked
 * property that only the state-authority peer steps, and peers redraw pages and dots from its
 * change callback. Each frame, the local avatar's distance shows or hides the pages, and hover
 * events fade the navigation controls.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Fusion;
using Melritec.Spaces.SDK;
using Melritec.Spaces.Platform;

using UnityEngine.EventSystems;

namespace Melritec.Spaces.MediaWallCtrl {

    public class MediaWallController : NetworkBehaviour, IStateAuthorityChanged, IPointerEnterHandler, IPointerExitHandler {
        [SerializeField]
        Transform pageHolder;
        [SerializeField, Space]
        GameObject imagePagePrefab;
        [SerializeField]
        GameObject videoPagePrefab;
        [SerializeField, Space]
        Transform pointListHolder;
        [SerializeField]
        GameObject listPointPrefab;
        [SerializeField, Space]
        Button prevButton;
        [SerializeField]
        Button nextButton;
        [SerializeField]
        Toggle muteToggle;
        [SerializeField]
        GameObject emptyText;
        [SerializeField]
        GameObject linkButton;

        /// <summary>
        /// One indicator dot per built page, created in FinalizePagesSetup, so points[i] pairs with
        /// contentPages[i] after setup.
        /// </summary>
        List<Image> points = new List<Image>();

        [Header("Controls Fade Settings")]
        [SerializeField]
        private CanvasGroup controlsCanvasGroup;
        
        [SerializeField]
        private float fadeDuration = 0.3f;
        
        [SerializeField]
        private float fadeOutDelay = 1f;
        
        /// <summary>
        /// Handle of the running fade, if any. Each new fade stops the previous one so only one
        /// coroutine writes the alpha.
        /// </summary>
        private Coroutine fadeCoroutine;
        /// <summary>
        /// Read after the fade-out delay, so a pointer that came back during the delay keeps the
        /// controls visible.
        /// </summary>
        private bool isHovering = false;

        /// <summary>
        /// Distance in world units within which the page holder is shown. It is overwritten from
        /// the data holder's activationRadius when a holder is found.
        /// </summary>
        float activationRadius = 5f;
        private WorkspaceObject workspaceObject;

        /// <summary>
        /// Caches the parent WorkspaceObject lookup; while none is found, the lookup repeats on
        /// every read. Workspace walls skip media-ID resolution and treat missing content as empty
        /// rather than as an error.
        /// </summary>
        bool IsWorkspaceMediaWall {
            get {
                if (workspaceObject == null) {
                    workspaceObject = this.GetComponentInParent<WorkspaceObject>();
                }
                return workspaceObject != null;
            }
        }

        /// <summary>
        /// Zero means no ID has been assigned, and LoadSettingsFromContent then skips its search by
        /// net ID.
        /// </summary>
        [Networked]
        private uint SpacesNetIdOfDataHolder { get; set; } //set this in constructor of MediaWallObject

        MediaWall mediaWallContent = null;

        /// <summary>
        /// Re-entry guard held while SetupMediaWall runs.
        /// </summary>
        bool isSettingUp = false;

        /// <summary>
        /// Handle of the async page build. PreparePages stops it before a rebuild so an older build
        /// cannot add pages after the lists are cleared.
        /// </summary>
        Coroutine preparePagesCoroutine;

        /// <summary>
        /// Built page objects in content order, minus entries whose URL was empty or failed to
        /// resolve. Its count bounds ActivePage.
        /// </summary>
        List<GameObject> contentPages = new List<GameObject>();

        /// <summary>
        /// Shared by every controller and filled lazily by LocalPlayer.
        /// </summary>
        private static SpacesAvatarSyncFusion _localPlayer;
        public MediaWall MediaWallContent {
            get { 
                return mediaWallContent;    
            }
        }

        /// <summary>
        /// Scans all SpacesAvatarSyncFusion objects only while the cache is empty. A destroyed
        /// cached avatar compares equal to null under Unity's operator, so a rescan follows. If
        /// several report isLocalPlayer, the last one found is kept.
        /// </summary>
        public static SpacesAvatarSyncFusion LocalPlayer {
            get {
                if(_localPlayer == null) {
                    var spASFs = UnityEngine.Object.FindObjectsOfType<SpacesAvatarSyncFusion>();
                    foreach (var spASF in spASFs) {
                        if (spASF.isLocalPlayer()) {
                            _localPlayer = spASF;
                        }
                    }
                }
                return _localPlayer;
            }
        }

        /// <summary>
        /// Builds the pages first, then hides the controls until the pointer enters.
        /// </summary>
        void Start() {
               SetupMediaWall();
               InitializeControlsFade();
        }

        /// <summary>
        /// The distance check runs every frame; until a local avatar exists it only logs a warning
        /// and returns.
        /// </summary>
        void Update() {
            ManageMediaWallActivity();
        }

        /// <summary>
        /// Hides the controls and stops them taking clicks or raycasts; the fade-in switches both
        /// flags back on.
        /// </summary>
        void InitializeControlsFade() {
            if (controlsCanvasGroup != null) {
                controlsCanvasGroup.alpha = 0f;
                controlsCanvasGroup.interactable = false;
                controlsCanvasGroup.blocksRaycasts = false;
            }
        }

        public void OnPointerEnter(PointerEventData eventData) {
            isHovering = true;
            FadeControlsIn();
        }

        /// <summary>
        /// Starts a delayed fade-out, which isHovering lets a re-entry cancel.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData) {
            isHovering = false;
            FadeControlsOut();
        }

        /// <summary>
        /// Fades from the current alpha rather than from zero, so an interrupted fade-out reverses
        /// smoothly. For example, at alpha 0.4 the fade-in covers the remaining 0.6 over
        /// fadeDuration.
        /// </summary>
        void FadeControlsIn() {
            if (controlsCanvasGroup == null) return;
            
            if (fadeCoroutine != null) {
                StopCoroutine(fadeCoroutine);
            }
            fadeCoroutine = StartCoroutine(FadeCanvasGroup(controlsCanvasGroup, controlsCanvasGroup.alpha, 1f, fadeDuration, true));
        }

        void FadeControlsOut() {
            if (controlsCanvasGroup == null) return;
            
            if (fadeCoroutine != null) {
                StopCoroutine(fadeCoroutine);
            }
            fadeCoroutine = StartCoroutine(FadeControlsOutWithDelay());
        }

        /// <summary>
        /// Waits fadeOutDelay seconds, then fades out only if the pointer is still outside.
        /// </summary>
        IEnumerator FadeControlsOutWithDelay() {
            yield return new WaitForSeconds(fadeOutDelay);
            
            if (!isHovering) {
                yield return FadeCanvasGroup(controlsCanvasGroup, controlsCanvasGroup.alpha, 0f, fadeDuration, false);
            }
        }

        /// <summary>
        /// Interaction is switched on before a fade-in starts but off only after a fade-out ends,
        /// so the controls stay clickable while they disappear. Alpha is lerped by
        /// elapsed/duration: with start 0.4, target 1 and duration 0.3, alpha is 0.7 after 0.15 s.
        /// A duration of zero or less skips the loop and sets the target at once.
        /// </summary>
        IEnumerator FadeCanvasGroup(CanvasGroup canvasGroup, float startAlpha, float targetAlpha, float duration, bool enableInteraction) {
            float elapsed = 0f;
            
            if (enableInteraction) {
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
            }
            
            while (elapsed < duration) {
                elapsed += Time.deltaTime;
                float normalizedTime = Mathf.Clamp01(elapsed / duration);
                canvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, normalizedTime);
                yield return null;
            }
            
            canvasGroup.alpha = targetAlpha;
            
            if (!enableInteraction) {
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
            }
            
            // Clears the handle even when this runs nested inside FadeControlsOutWithDelay.
            fadeCoroutine = null;
        }


        /// <summary>
        /// Only stores the ID; content is read from it at the next SetupMediaWall, for example
        /// through UpdateMediaWallContent.
        /// </summary>
        public void SetDataHolderID(uint dataHolderID) {
            Debug.Log("MW SETTING DATA HOLDER ID: " + dataHolderID);
            this.SpacesNetIdOfDataHolder = dataHolderID;
        }
        
        public void UpdateMediaWallContent()
        {
            Debug.Log("MW Update Media Wall Content: " + this.SpacesNetIdOfDataHolder);
            SetupMediaWall();
        }

        /// <summary>
        /// Hides the page holder until the distance check shows it again. It swaps in a single mute
        /// listener so repeated setups do not stack handlers, then loads the data holder and
        /// rebuilds the pages. In the async path pages are still being built after this returns, so
        /// isSettingUp guards only the synchronous part.
        /// </summary>
        void SetupMediaWall() {
            Debug.Log("MW SetupMediaWall()");
            if (isSettingUp) return;
            
            isSettingUp = true;

            pageHolder.gameObject.SetActive(false);

            muteToggle.onValueChanged.RemoveAllListeners();
            muteToggle.onValueChanged.AddListener(MuteMedia);

            LoadSettingsFromContent();
            PreparePages();
            
            isSettingUp = false;
        }

        /// <summary>
        /// Sends the toggle state to every page that has a VideoController and passes over image
        /// pages.
        /// </summary>
        void MuteMedia(bool state) {
            for (int i = 0; i < contentPages.Count; i++) {
                VideoController vid;
                if (contentPages[i].TryGetComponent<VideoController>(out vid)) {
                    vid.MuteVideo(state, i);
                }
            }
        }

        /// <summary>
        /// Looks for the data holder first as a MediaWall under the parent MediaWallContentManager.
        /// If none is found, it searches all SpacesNetworkIdentity objects, inactive ones included,
        /// for a matching netId; that second search is skipped while the ID is zero.
        /// </summary>
        void LoadSettingsFromContent() {
            Debug.Log("MW LoadSettingsFromContent START. this.gameObject=" + this.gameObject.name);

            GameObject mediaWallObject = null;

            var mediaWallContentManagerOfMediaContentController = this.GetComponentInParent<MediaWallContentManager>();
            if (mediaWallContentManagerOfMediaContentController != null) {
                mediaWallObject = mediaWallContentManagerOfMediaContentController.GetComponentInChildren<MediaWall>()?.gameObject;
                Debug.Log("MW Found MediaWall via parent hierarchy: " + (mediaWallObject != null ? mediaWallObject.name : "null"));
            }

            if (mediaWallObject == null && this.SpacesNetIdOfDataHolder != 0) {
                Debug.Log($"MW Searching for MediaWall by netId: {this.SpacesNetIdOfDataHolder}");
                var spacesNetworkIdentityArray = UnityEngine.Object.FindObjectsOfType<SpacesNetworkIdentity>(true);
                foreach (var spacesNetworkIdentity in spacesNetworkIdentityArray) {
                    if (spacesNetworkIdentity.netId == this.SpacesNetIdOfDataHolder) {
                        mediaWallObject = spacesNetworkIdentity.gameObject;
                        Debug.Log("MW Found MediaWall by netId: " + mediaWallObject.name);
                    }
                    if (mediaWallObject != null) {
                        break;
                    }
                }
            }

            // A separate holder is hidden and the controller takes its position and rotation, so
            // the wall appears where the holder was placed. A holder on this same object is left
            // active.
            if (mediaWallObject != null) {
                mediaWallContent = mediaWallObject.GetComponent<MediaWall>();
                if (!mediaWallObject.gameObject.Equals(this.gameObject)) {
                    mediaWallObject.SetActive(false);
                    this.transform.position = mediaWallContent.transform.position;
                    this.transform.rotation = mediaWallContent.transform.rotation;
                }
                activationRadius = mediaWallContent.activationRadius;
                Debug.Log($"MW LoadSettingsFromContent END. mediaWallContent.mediaContent.Count={mediaWallContent.mediaContent.Count}");
            } else {
                // When no holder is found, mediaWallContent keeps whatever it held before, and
                // workspace walls log nothing here.
                if (!IsWorkspaceMediaWall) {
                    Debug.LogError("MW Media wall content holder for spaces network id: " + this.SpacesNetIdOfDataHolder + " has not been found.");
                }
            }
        }

        /// <summary>
        /// Tears down the previous build first: it stops any running async build, destroys pages
        /// and dots back to front, and clears both lists. With no content, both branches return
        /// before any page is built, and a workspace wall shows emptyText instead of logging an
        /// error.
        /// </summary>
        void PreparePages() {
            Debug.Log($"MW PreparePages called. mediaWallContent: {(mediaWallContent != null ? "exists" : "null")}, content count: {(mediaWallContent != null ? mediaWallContent.mediaContent.Count : 0)}");
            
            // Clear existing content first
            if (preparePagesCoroutine != null) {
                StopCoroutine(preparePagesCoroutine);
                preparePagesCoroutine = null;
            }
            if (contentPages != null && contentPages.Count > 0) {
                for (int i = contentPages.Count - 1; i >= 0; i--) {
                    GameObject content = contentPages[i];
                    Destroy(content);
                }
                contentPages.Clear();
            }
            
            // Clear existing points
            if (points != null && points.Count > 0) {
                for (int i = points.Count - 1; i >= 0; i--) {
                    Destroy(points[i].gameObject);
                }
                points.Clear();
            }

            if (mediaWallContent == null) {
                Debug.Log("MW mediaWallContent is NULL");
                if (!IsWorkspaceMediaWall) {
                    Debug.LogError("MW No media wall content is referenced.");
                    return;
                } else {
                    if (emptyText != null) {
                        emptyText.SetActive(true);
                    }
                    return;
                }
            } else {
                if (mediaWallContent.mediaContent.Count > 0) {
                    Debug.Log($"MW mediaWallContent has {mediaWallContent.mediaContent.Count} items, hiding emptyText");
                    if (emptyText != null) {
                        emptyText.SetActive(false);
                    }
                } else {
                    Debug.Log("MW mediaWallContent exists but has 0 items, showing emptyText");
                    if (emptyText != null) {
                        emptyText.SetActive(true);
                    }
                }
            }

            // Non-workspace content may hold media IDs that need network lookups, so a coroutine
            // builds it. Workspace content is built at once from its stored URLs.
            if (!IsWorkspaceMediaWall) {
                preparePagesCoroutine = StartCoroutine(PreparePagesAsync());
            } else {
                PreparePagesSync();
            }
        }

        /// <summary>
        /// Builds pages directly from fileURL without media-ID resolution, then finalizes.
        /// </summary>
        void PreparePagesSync() {
            bool containsVideo = false;
            foreach (MediaWall.MediaContent content in mediaWallContent.mediaContent) {
                switch (content.type) {
                    case MediaWall.ContentType.VIDEO:
                        containsVideo = true;
                        SetupVideoPage(content);
                        break;
                    case MediaWall.ContentType.IMAGE:
                        SetupImagePage(content);
                        break;
                }
            }
            FinalizePagesSetup(containsVideo);
        }

        /// <summary>
        /// Starts one ResolveMediaID coroutine per media-ID entry so the lookups run together, then
        /// waits on each handle in turn, which lasts about as long as the slowest. Each entry gets
        /// a null placeholder so results land at their original index whatever order they finish
        /// in. For [ID, URL, ID], slots 0 and 2 are filled by callbacks and slot 1 is filled
        /// immediately.
        /// </summary>
        IEnumerator PreparePagesAsync() {
            List<MediaWall.MediaContent> resolvedContent = new List<MediaWall.MediaContent>();
            List<Coroutine> resolveCoroutines = new List<Coroutine>();
            
            // Start all coroutines in parallel
            foreach (MediaWall.MediaContent content in mediaWallContent.mediaContent) {
                resolvedContent.Add(null); // Placeholder
                int index = resolvedContent.Count - 1;
                
                if (content.IsMediaID()) {
                    Debug.Log($"MW Resolving mediaID at index {index}: {content.fileURL}");
                    int currentIndex = index;
                    Coroutine resolveCoroutine = StartCoroutine(ResolveMediaID(content, currentIndex, (resolvedIndex, resolvedContentItem) => {
                        resolvedContent[resolvedIndex] = resolvedContentItem;
                    }));
                    resolveCoroutines.Add(resolveCoroutine);
                } else {
                    Debug.Log($"MW Using URL directly at index {index}: {content.fileURL}");
                    resolvedContent[index] = new MediaWall.MediaContent { fileURL = content.fileURL, type = content.type };
                }
            }
            
            // Wait for all coroutines to complete
            foreach (var coroutine in resolveCoroutines) {
                yield return coroutine;
            }
            
            // Process all content
            bool containsVideo = false;
            foreach (MediaWall.MediaContent content in resolvedContent) {
                // Entries whose lookup failed or timed out stay null and produce no page, so page
                // indices can shift relative to content indices.
                if (content == null) {
                    Debug.LogWarning("MW Skipping null content (failed to resolve)");
                    continue;
                }
                
                switch (content.type) {
                    case MediaWall.ContentType.VIDEO:
                        containsVideo = true;
                        SetupVideoPage(content);
                        break;
                    case MediaWall.ContentType.IMAGE:
                        SetupImagePage(content);
                        break;
                }
            }
            FinalizePagesSetup(containsVideo);
        }

        /// <summary>
        /// Both the success and error callbacks set requestDone, so the wait ends on either. The
        /// error path leaves fetchedUrl null, which the empty check then rejects. The 10-second
        /// limit uses Time.time, so it follows scaled game time. onResolved is called only on
        /// success, leaving the caller's placeholder null otherwise.
        /// </summary>
        IEnumerator ResolveMediaID(MediaWall.MediaContent content, int index, System.Action<int, MediaWall.MediaContent> onResolved) {
            string fetchedUrl = null;
            bool requestDone = false;
            
            SpacesPlatformClient.instance.GetMediaURL((message) => {
                fetchedUrl = message.media_file_url;
                requestDone = true;
            }, (error) => {
                Debug.LogError($"MW Failed to fetch URL for mediaID: {content.fileURL}. Error: {error}");
                requestDone = true;
            }, content.fileURL);

            // Wait with timeout
            float timeout = 10f; // 10 seconds timeout
            float startTime = Time.time;
            yield return new WaitUntil(() => requestDone || (Time.time - startTime) > timeout);
            
            if (!requestDone) {
                Debug.LogError($"MW Timeout while resolving mediaID: {content.fileURL}");
                yield break;
            }
            
            if (string.IsNullOrEmpty(fetchedUrl)) {
                Debug.LogError($"MW Failed to resolve mediaID to URL: {content.fileURL}");
                yield break;
            }
            
            Debug.Log($"MW Successfully resolved mediaID to URL at index {index}: {fetchedUrl}");
            
            // Call the callback with resolved content
            var resolvedContent = new MediaWall.MediaContent { fileURL = fetchedUrl, type = content.type };
            onResolved?.Invoke(index, resolvedContent);
        }

        /// <summary>
        /// Clamps the networked page to the built range: with 3 pages and ActivePage 5 the shown
        /// page is 2, and with no pages Max(-1, 0) gives 0. Only the state-authority peer writes
        /// the clamped value back; others receive it through UpdatePageSelection. One dot is
        /// created per page, white for the shown one.
        /// </summary>
        void FinalizePagesSetup(bool containsVideo) {
            preparePagesCoroutine = null;
            int shownPage = Mathf.Clamp(ActivePage, 0, Mathf.Max(contentPages.Count - 1, 0));
            for (int i = 0; i < contentPages.Count; i++) {
                contentPages[i].SetActive(i == shownPage);
                Image point = Instantiate(listPointPrefab, pointListHolder, false).GetComponent<Image>();
                points.Add(point);
                point.color = i == shownPage ? Color.white : Color.grey;
            }
            if (shownPage != ActivePage && Object.HasStateAuthority) {
                ActivePage = shownPage;
            }

            // containsVideo follows the content type and is set before SetupVideoPage decides
            // whether a page is built.
            if (containsVideo) {
                muteToggle.gameObject.SetActive(true);
            } else {
                muteToggle.gameObject.SetActive(false);
            }

            // Navigation appears only with two or more pages. Listeners are replaced rather than
            // added, so rebuilds do not fire NextPage twice.
            if (contentPages.Count > 1) {
                pointListHolder.gameObject.SetActive(true);
                prevButton.gameObject.SetActive(true);
                nextButton.gameObject.SetActive(true);
                prevButton.onClick.RemoveAllListeners();
                nextButton.onClick.RemoveAllListeners();
                prevButton.onClick.AddListener(PreviousPage);
                nextButton.onClick.AddListener(NextPage);
            } else {
                pointListHolder.gameObject.SetActive(false);
                prevButton.gameObject.SetActive(false);
                nextButton.gameObject.SetActive(false);
            }

            // A rebuild hides the controls again and refreshes the link button for the shown page.
            InitializeControlsFade();
            UpdateLinkButtonVisibility();
            Debug.Log($"MW PreparePages finished: contentPages.Count={contentPages.Count}, pageHolder.activeSelf={pageHolder.gameObject.activeSelf}, activationRadius={activationRadius}");
        }

        /// <summary>
        /// Converts Drive share links to direct downloads. An empty result builds no page, so later
        /// pages shift down one index.
        /// </summary>
        void SetupVideoPage(MediaWall.MediaContent content) {
            string url = MediaWallUtility.ConvertURLToDirectDownloadLink(content.fileURL);

            if (string.IsNullOrEmpty(url)) {
                Debug.LogError("URL is null or empty. Content: " + content.fileURL);
                return;
            }

            GameObject videoPage = Instantiate(videoPagePrefab, pageHolder, false);
            contentPages.Add(videoPage);
            VideoController videoController = videoPage.GetComponent<VideoController>();
            videoController.SetupVideo(url);
        }

        /// <summary>
        /// Same flow as SetupVideoPage, handing the URL to the page's ImageController instead.
        /// </summary>
        void SetupImagePage(MediaWall.MediaContent content) {
            string url = MediaWallUtility.ConvertURLToDirectDownloadLink(content.fileURL);

            if (string.IsNullOrEmpty(url)) {
                Debug.LogError("MW URL is null or empty. Content: " + content.fileURL);
                return;
            }

            GameObject imagePage = Instantiate(imagePagePrefab, pageHolder, false);
            contentPages.Add(imagePage);
            ImageController imageController = imagePage.GetComponent<ImageController>();
            imageController.SetURL(url);
        }

        /// <summary>
        /// Uses a 0.1 margin as hysteresis: with radius 5 the holder turns on below 5 and off
        /// beyond 5.1, and between those distances it keeps its state, so it does not flicker at
        /// the boundary.
        /// </summary>
        void ManageMediaWallActivity() {
            if (MediaWallController.LocalPlayer == null) {
                Debug.LogWarning("MW LocalPlayer is null in ManageMediaWallActivity");
                return;
            }
            
            float playerDist = Vector3.Distance(this.transform.position, MediaWallController.LocalPlayer.transform.position);

            if (pageHolder.gameObject.activeSelf) {
                if (playerDist > activationRadius + 0.1f) {
                    Debug.Log($"MW Deactivating pageHolder - distance: {playerDist}, activationRadius: {activationRadius}");
                    pageHolder.gameObject.SetActive(false);
                }
            } else {
                if (playerDist < activationRadius) {
                    Debug.Log($"MW Activating pageHolder - distance: {playerDist}, activationRadius: {activationRadius}, contentPages.Count: {contentPages.Count}");
                    pageHolder.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Pending step of +1 or -1 from a button press, held until this peer has state authority
        /// and reset to 0 once applied.
        /// </summary>
        int changeActivePageBy = 0;

        /// <summary>
        /// Networked current page; each change runs the static UpdatePageSelection callback.
        /// </summary>
        [Networked(OnChanged = nameof(UpdatePageSelection))]
        int ActivePage { get; set; } = 0;

        /// <summary>
        /// With authority the step is applied at once. Otherwise authority is requested, and
        /// StateAuthorityChanged applies the stored step when it arrives.
        /// </summary>
        void NextPage() {
            changeActivePageBy = 1;
            if (Object.HasStateAuthority) {
                ManageLocalValueOf_ActivePage();
            } else {
                Object.RequestStateAuthority();
            }
        }

        void PreviousPage() {
            changeActivePageBy = -1;
            if (Object.HasStateAuthority) {
                ManageLocalValueOf_ActivePage();
            } else {
                Object.RequestStateAuthority();
            }
        }

        /// <summary>
        /// Runs when authority changes. If no step is pending, the same page is written back after
        /// the wrap logic.
        /// </summary>
        public void StateAuthorityChanged() {
            if (Object.HasStateAuthority) {
                ManageLocalValueOf_ActivePage();
            }
        }

        /// <summary>
        /// Wraps the page around both ends: with 3 pages, stepping 0 by -1 gives 2, and stepping 2
        /// by +1 gives 3 % 3 = 0. With no pages it returns early and leaves any pending step in
        /// place.
        /// </summary>
        void ManageLocalValueOf_ActivePage() {
            if (contentPages.Count <= 0) return;

            int newPage = ActivePage;
            newPage += changeActivePageBy;
            changeActivePageBy = 0;

            if (newPage < 0) {
                newPage = contentPages.Count - 1;
            } else  if (newPage >= contentPages.Count) {
                newPage = newPage % contentPages.Count;
            }
            ActivePage = newPage;
        }

        /// <summary>
        /// Fusion change callback that forwards the new value to the instance overload.
        /// </summary>
        static void UpdatePageSelection(Changed<MediaWallController> changed) {
            changed.Behaviour.UpdatePageSelection(changed.Behaviour.ActivePage);
        }

        /// <summary>
        /// Shows only the active page and colours its dot white; this relies on points having one
        /// entry per page.
        /// </summary>
        void UpdatePageSelection(int activePage) {
            ActivePage = activePage;
            for (int i = 0; i < contentPages.Count; i++) {
                contentPages[i].SetActive(i == ActivePage);
                points[i].color = i == ActivePage ? Color.white : Color.grey;
            }
            UpdateLinkButtonVisibility();
        }

        /// <summary>
        /// Only workspace walls show the link. IsWorkspaceMediaWall is evaluated first and fills
        /// workspaceObject, then a URL must exist at the ActivePage index and be non-empty. The URL
        /// is pushed to a UILinkButton found among the children, inactive ones included, before the
        /// button is shown.
        /// </summary>
        void UpdateLinkButtonVisibility() {
            if (linkButton == null) return;

            bool hasLink = false;
            if (IsWorkspaceMediaWall && workspaceObject != null && 
                workspaceObject.mediaWallURLs != null && 
                ActivePage >= 0 && ActivePage < workspaceObject.mediaWallURLs.Length) {
                
                string activeUrl = workspaceObject.mediaWallURLs[ActivePage];
                hasLink = !string.IsNullOrEmpty(activeUrl);
                
                if (hasLink) {
                    UILinkButton uiLinkButton = linkButton.GetComponentInChildren<UILinkButton>(true);
                    uiLinkButton.url = activeUrl;
                }
            }
            
            linkButton.SetActive(hasLink);
        }
    }
}
