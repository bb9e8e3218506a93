/*
 * Keeps a media wall's images and optional links in step with its WorkspaceObject, which stores
 * them as two parallel arrays (image IDs and URLs) plus an activation radius. On Start the arrays
 * are read into a list of MediaItem objects. Inspector edits are debounced, validated and written
 * back to the arrays. Adding media or resetting the list writes the arrays and then reloads
 * images. Loading resolves each 32-character image ID to a file URL through SpacesPlatformClient,
 * one request after another, fills MediaWall.mediaContent and asks the MediaWallController to
 * rebuild. The isChangingContent flag stops a reload from replacing the in-memory list with the
 * arrays while a local change is being applied.
 */
using Fusion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Melritec.Spaces.Utils;
using Melritec.Spaces.Platform;
using Fusion.XR.Shared;
using Melritec.Spaces.MediaWallCtrl;
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Battlehub.UIControls.DockPanels;
using UnityEngine.EventSystems;

namespace Melritec.Spaces
{
    /// <summary>
    /// Manages the loading and rendering of content for a media wall.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(WorkspaceObject))]
    public class MediaWallContentManager : MonoBehaviour
    {
        /// <summary>
        /// Builds inspector rows named "Image 1", "Image 2" and so on from mediaItems. The cache is
        /// rebuilt only when it is null or its count differs from mediaItems.
        /// </summary>
        public List<MediaItemDisplay> MediaItemsDisplay
        {
            get
            {
                if (cachedDisplayList == null || cachedDisplayList.Count != mediaItems.Count)
                {
                    cachedDisplayList = new List<MediaItemDisplay>();
                    for (int i = 0; i < mediaItems.Count; i++)
                    {
                        cachedDisplayList.Add(new MediaItemDisplay("Image " + (i + 1).ToString(), mediaItems[i].url));
                    }
                }
                return cachedDisplayList;
            }
            set
            {
                if (value != null)
                {
                    // URLs are copied by position up to the shorter list, so adding or removing
                    // rows never changes how many items exist. With 3 items and 5 rows, only the
                    // first 3 URLs are read.
                    for (int i = 0; i < value.Count && i < mediaItems.Count; i++)
                    {
                        if (mediaItems[i].url != value[i].url)
                        {
                            mediaItems[i].url = value[i].url;
                            // This is called for each changed row, but each call restarts the
                            // one-second timer, so several edits produce one update.
                            ScheduleContentUpdate();
                        }
                    }
                    // The caller's list becomes the cache, so the inspector keeps the rows it just
                    // edited.
                    cachedDisplayList = value;
                }
            }
        }
        private List<MediaItemDisplay> cachedDisplayList;
        /// <summary>
        /// Parallel by index to wo.mediaWallImageIds and wo.mediaWallURLs; it is rebuilt whole on
        /// Start and whenever it is synced from the WorkspaceObject.
        /// </summary>
        private List<MediaItem> mediaItems = new List<MediaItem>();
        /// <summary>
        /// Default value only; Start replaces it with the radius stored on the WorkspaceObject.
        /// </summary>
        private float activationRadius = 20f;

        public float ActivationRadius
        {
            get => activationRadius;
            set
            {
                if (activationRadius != value)
                {
                    Debug.Log("ActivationRadius changed: " + value, this.gameObject);
                    activationRadius = value;
                    // A radius change takes the same debounced path as URL edits, which copies it
                    // to wo.mediaWallActivationRadius.
                    ScheduleContentUpdate();
                }
            }
        }

        private MediaWall _mediaWall;
        private MediaWallController _mediaWallController;
        private WorkspaceObject _wo;

        /// <summary>
        /// True while a local change is being applied. While it is set, UpdateContentLocal skips
        /// re-reading mediaItems from the WorkspaceObject, so pending edits are not replaced.
        /// </summary>
        private bool isChangingContent;

        // Debouncing for URL changes
        private Coroutine pendingUpdateCoroutine;

        private RectTransform popup;
        private Transform m_contentBrowserWindow;

        /// <summary>
        /// Found among the children on first use and cached. Start stops early when there is none.
        /// </summary>
        private MediaWall mediaWall
        {
            get
            {
                if (_mediaWall == null)
                {
                    _mediaWall = GetComponentInChildren<MediaWall>();
                }
                return _mediaWall;
            }
        }

        /// <summary>
        /// Cached reference to the MediaWallController in this workspace object.
        /// </summary>
        private MediaWallController mediaWallController
        {
            get
            {
                if (_mediaWallController == null)
                {
                    _mediaWallController = GetComponentInChildren<MediaWallController>();
                }
                return _mediaWallController;
            }
        }

        /// <summary>
        /// Cached reference to the WorkspaceObject.
        /// </summary>
        private WorkspaceObject wo
        {
            get
            {
                if (_wo == null)
                {
                    _wo = GetComponent<WorkspaceObject>();
                }
                return _wo;

            }
        }
        
        /// <summary>
        /// Coroutine. After one frame it keys the controller to the MediaWall's network ID, reads
        /// the stored radius and rebuilds mediaItems from the two arrays.
        /// </summary>
        private IEnumerator Start()
        {
            // Wait for automatic NetworkTransform syncing which will move the object to the correct position before setting the media wall positions
            yield return null;
            isChangingContent = false;

            if (mediaWall == null)
            {
                Debug.LogError("MW MediaWall component not found in children.");
                yield break;
            }
            // The controller's data holder is set to the netId of the SpacesNetworkIdentity on the
            // MediaWall object.
            mediaWallController.SetDataHolderID(mediaWall.GetComponent<SpacesNetworkIdentity>().netId); 
               
            activationRadius = wo.mediaWallActivationRadius;

            // Load mediaItems from WorkspaceObject
            Debug.Log($"MW Loading from WorkspaceObject: mediaWallImageIds length={wo.mediaWallImageIds?.Length ?? -1}, mediaWallURLs length={wo.mediaWallURLs?.Length ?? -1}");
            mediaItems = new List<MediaItem>();
            // The item count is the length of the longer array, and missing entries become empty
            // strings. For example, 3 image IDs and 1 URL give 3 items, the last two with no URL.
            int maxCount = Mathf.Max(wo.mediaWallImageIds != null ? wo.mediaWallImageIds.Length : 0, wo.mediaWallURLs != null ? wo.mediaWallURLs.Length : 0);
            Debug.Log($"MW maxCount: {maxCount}");
            for (int i = 0; i < maxCount; i++)
            {
                string imageId = wo.mediaWallImageIds != null && i < wo.mediaWallImageIds.Length ? wo.mediaWallImageIds[i] : "";
                string url = wo.mediaWallURLs != null && i < wo.mediaWallURLs.Length ? wo.mediaWallURLs[i] : "";
                Debug.Log($"MW Loading item {i}: imageId='{imageId}', url='{url}'");
                mediaItems.Add(new MediaItem(imageId, url));
            }
            Debug.Log($"MW Loaded {mediaItems.Count} media items");
            cachedDisplayList = null; // Invalidate cached display list
            
            // Load content if any media items exist
            if (mediaItems.Count > 0)
            {
                // One more frame passes before loading. With no items, nothing is loaded at start.
                yield return null;
                UpdateContentLocal();
                
            }

        }

        public void Nothing()
        {

        }

        /// <summary>
        /// Clears the list first. UpdateContent then gains authority, writes empty arrays to the
        /// WorkspaceObject and empties the wall.
        /// </summary>
        public void ResetMediaList()
        {
            mediaItems.Clear();
            cachedDisplayList = null;
            UpdateContent(); 
            RefreshInspector();
        }

        public void OpenContentBrowser()
        {
            IWindowManager m_windowManager = IOC.Resolve<IWindowManager>();
            // Opens the popup by its registered name and keeps the handle so AddMedia can close
            // it.
            m_contentBrowserWindow = m_windowManager.CreatePopup("SpacesMediaBrowserRTE", new Vector2(500, -200), false, 10, 10);
            // The popup's RectTransform is the one on the RegionPopupBehaviour that
            // FindObjectOfType returns; it is then centred on its own pivot.
            popup = FindObjectOfType<RegionPopupBehaviour>().GetComponent<RectTransform>();
            popup.pivot = new Vector2(0.5f, 0.5f);

            popup.localPosition = new Vector3(0f, 0f, 0f);

            // Hands this manager to the MediaListManager inside the popup.
            popup.GetComponentInChildren<MediaListManager>().SetMediaWallContentManager(this);
        }


        /// <summary>
        /// Adds a media item to the media wall and closes the content browser.
        /// </summary>
        /// <param name="mediaId"></param>
        public void AddMedia(string mediaId)
        {
            // Add a new media item with empty URL
            mediaItems.Add(new MediaItem(mediaId, ""));
            // The new item has an empty URL. Clearing the cache makes the inspector rows rebuild
            // at the new count.
            cachedDisplayList = null; // Invalidate cached display list
            
            // Close the browser
            IWindowManager m_windowManager = IOC.Resolve<IWindowManager>();
            // The browser is closed only while this manager still holds its handle.
            if (m_contentBrowserWindow != null)
            {
                m_windowManager.DestroyWindow(m_contentBrowserWindow);
                m_contentBrowserWindow = null;
            }
            
            // Convert mediaItems to lists for WorkspaceObject
            List<string> imageIds = new List<string>();
            List<string> urls = new List<string>();
            // Image IDs are copied unchanged and URLs in validated form. Null entries become empty
            // strings, so both arrays match the length of mediaItems.
            foreach (var item in mediaItems)
            {
                imageIds.Add(item.imageID ?? "");
                urls.Add(item.GetValidatedUrl() ?? "");
            }
            // No authority is requested on this path; the arrays are written locally, and
            // LoadNewlyAddedMedia loads images from them.
            wo.mediaWallImageIds = imageIds.ToArray();
            wo.mediaWallURLs = urls.ToArray();
            
            // Update content with new image (local changes now, so it appears locally too)
            StartCoroutine(LoadNewlyAddedMedia());
            RefreshInspector();
            
            Debug.Log("Media with ID " + mediaId + " added to MediaWall.", this.gameObject);
        }

        /// <summary>
        /// Coroutine to wait until local changes are complete and then load the images
        /// </summary>
        /// <returns></returns>
        private IEnumerator LoadNewlyAddedMedia()
        {
            yield return null;
            // The flag is held for half a second, so an UpdateContentLocal call in that window
            // does not re-sync mediaItems from the arrays.
            isChangingContent = true;
            // Any image load already running is stopped, so two loads do not both fill
            // mediaContent.
            if(localUpdate != null) {
                StopCoroutine(localUpdate);
            }
            // Loads from a copy of the image ID array. Unlike UpdateContentLocal(), this path
            // never re-syncs mediaItems first.
            localUpdate = StartCoroutine(this.UpdateContentLocal(new List<string>(wo.mediaWallImageIds)));
            yield return new WaitForSeconds(0.5f);
            isChangingContent = false;
        }


        public void RefreshInspector()
        {
            IRuntimeEditor editor = IOC.Resolve<IRuntimeEditor>();

            // When no runtime editor is registered, nothing happens. Otherwise the inspector is
            // activated and this component's editor is reloaded to show the new values.
            if (editor != null)
            {
                editor.ActivateWindow(RuntimeWindowType.Inspector);

                ExposeToEditor exposeToEditor = GetComponent<ExposeToEditor>();
                exposeToEditor.ReloadComponentEditor(this, true);
            }
        }

        #region Content Update Methods
        /// <summary>
        /// Schedule a content update with debouncing to avoid rapid updates
        /// </summary>
        private void ScheduleContentUpdate()
        {
            // Restarting the coroutine is the debounce. With edits at 0 s, 0.4 s and 0.9 s, only
            // the last timer survives, and the update runs at about 1.9 s.
            if (pendingUpdateCoroutine != null)
            {
                StopCoroutine(pendingUpdateCoroutine);
            }
            pendingUpdateCoroutine = StartCoroutine(DebouncedUpdate());
        }

        /// <summary>
        /// Debounced update that waits before updating content to allow user to finish typing
        /// </summary>
        private IEnumerator DebouncedUpdate()
        {
            // Wait for 1 second to allow user to finish typing
            yield return new WaitForSeconds(1f);
            
            // The handle is cleared before the work, so an edit during the one-frame wait below
            // starts a fresh timer instead of stopping this run.
            pendingUpdateCoroutine = null;
            
            // Validate URLs before applying
            bool urlsWereCorrected = false;
            for (int i = 0; i < mediaItems.Count; i++)
            {
                if (!string.IsNullOrEmpty(mediaItems[i].url))
                {
                    string originalUrl = mediaItems[i].url;
                    string validatedUrl = mediaItems[i].GetValidatedUrl();
                    if (originalUrl != validatedUrl)
                    {
                        mediaItems[i].url = validatedUrl;
                        urlsWereCorrected = true;
                        Debug.LogWarning($"URL for Image {i + 1} was automatically corrected from '{originalUrl}' to '{validatedUrl}'", this);
                    }
                }
            }
            
            // Update WorkspaceObject properties to mark it as dirty
            wo.mediaWallActivationRadius = activationRadius;
            
            // Convert mediaItems to lists for WorkspaceObject
            List<string> imageIds = new List<string>();
            List<string> urls = new List<string>();
            foreach (var item in mediaItems)
            {
                imageIds.Add(item.imageID ?? "");
                urls.Add(item.GetValidatedUrl() ?? "");
            }
            wo.mediaWallImageIds = imageIds.ToArray();
            wo.mediaWallURLs = urls.ToArray();
            
            // After one frame only the controller is refreshed. Image URLs are not fetched again,
            // so mediaWall.mediaContent keeps the images already loaded.
            yield return null;
            
            // Update the media wall content (local changes now)
            mediaWallController.UpdateMediaWallContent();
            
            // Refresh inspector to show any corrections
            if (urlsWereCorrected)
            {
                // The inspector is reloaded only when a URL was rewritten, so the corrected text
                // appears.
                RefreshInspector();
            }
        }

        /// <summary>
        /// Do a media wall image update across the network to all players.
        /// </summary>
        public void UpdateContent()
        {
            // Authority is requested first; the coroutine below waits for it before writing the
            // arrays.
            wo.RequestAuthority();
            Debug.Log("UpdateContent");
            // A run already in progress is stopped, so the newest list is the one applied.
            if (isChangingContent)
            {
                StopCoroutine(updateContent);
            }
            updateContent = StartCoroutine(UpdateMediaWallContent());
        }

        /// <summary>
        /// Handles for the networked update and the image-loading coroutine, kept so a newer
        /// request can stop an older one.
        /// </summary>
        private Coroutine updateContent, localUpdate;
        private IEnumerator UpdateMediaWallContent()
        {
            isChangingContent = true;

            // Wait (up to a max wait time) until WorkspaceObject has authority
            float maxWaitTime = 8f;
            float waitStartTime = Time.time;
            // Waits at most 8 seconds. After that it carries on and writes the arrays even without
            // authority.
            while (!wo.HasStateAuthority && Time.time - waitStartTime < maxWaitTime)
            {
                yield return null;
            }

            yield return null;

            Debug.Log("Update Media Wall Content");
            // A fresh list is assigned here; the image load below clears it again before filling
            // it.
            mediaWall.mediaContent = new List<MediaWall.MediaContent>();
            
            // Validate URLs before applying
            for (int i = 0; i < mediaItems.Count; i++)
            {
                if (!string.IsNullOrEmpty(mediaItems[i].url))
                {
                    string originalUrl = mediaItems[i].url;
                    string validatedUrl = mediaItems[i].GetValidatedUrl();
                    if (originalUrl != validatedUrl)
                    {
                        mediaItems[i].url = validatedUrl;
                        Debug.LogWarning($"URL for Image {i + 1} was automatically corrected from '{originalUrl}' to '{validatedUrl}'", this);
                    }
                }
            }
            
            // Update WorkspaceObject properties to mark it as dirty
            wo.mediaWallActivationRadius = activationRadius;
            
            // Convert mediaItems to lists for WorkspaceObject
            List<string> imageIds = new List<string>();
            List<string> urls = new List<string>();
            foreach (var item in mediaItems)
            {
                imageIds.Add(item.imageID ?? "");
                urls.Add(item.GetValidatedUrl() ?? "");
            }
            wo.mediaWallImageIds = imageIds.ToArray();
            wo.mediaWallURLs = urls.ToArray();

            // isChangingContent is still true when this call runs, so mediaItems is not re-read
            // from the arrays. The call only starts the loading coroutine, so the flag is reset
            // once loading has begun, not when the images arrive.
            try
            {
                // Update MediaWall locally (with correct URLs)
                UpdateContentLocal();
            }
            finally
            {
                isChangingContent = false;
                Debug.Log("Finished loading URLs for this media wall.", this.gameObject);
            }
        }

        public void UpdateContentLocal()
        {
            // Sync mediaItems from WorkspaceObject (in case it was updated remotely) - but only if we're not in the middle of a change
            if (!isChangingContent)
            {
                // Rebuilds mediaItems from the arrays, which discards any in-memory edits not yet
                // written back.
                SyncMediaItemsFromWorkspaceObject();
            }
            
            // Only one image load runs at a time; a newer call stops the older one part-way, and
            // the new run clears mediaContent before refilling it.
            if(localUpdate != null) {
                StopCoroutine(localUpdate);
            }
            localUpdate = StartCoroutine(this.UpdateContentLocal(new List<string>(wo.mediaWallImageIds)));
        }

        /// <summary>
        /// Syncs mediaItems from WorkspaceObject arrays (in case it was updated remotely)
        /// </summary>
        private void SyncMediaItemsFromWorkspaceObject()
        {
            mediaItems.Clear();
            // Uses the same padding rule as Start: the longer array sets the count, and missing
            // entries become empty strings.
            int maxCount = Mathf.Max(wo.mediaWallImageIds != null ? wo.mediaWallImageIds.Length : 0, wo.mediaWallURLs != null ? wo.mediaWallURLs.Length : 0);
            for (int i = 0; i < maxCount; i++)
            {
                string imageId = wo.mediaWallImageIds != null && i < wo.mediaWallImageIds.Length ? wo.mediaWallImageIds[i] : "";
                string url = wo.mediaWallURLs != null && i < wo.mediaWallURLs.Length ? wo.mediaWallURLs[i] : "";
                mediaItems.Add(new MediaItem(imageId, url));
            }
            cachedDisplayList = null; // Invalidate cached display list
            Debug.Log($"MW SyncMediaItemsFromWorkspaceObject: Synced {mediaItems.Count} items");
        }

        /// <summary>
        /// Resolves image IDs one at a time and waits for each platform request before starting the
        /// next, so the order on the wall follows the ID order.
        /// </summary>
        private IEnumerator UpdateContentLocal(List<string> imageIds)
        {
            mediaWall.activationRadius = activationRadius;
            mediaWall.mediaContent.Clear();
            foreach (var imageID in imageIds)
            {
                if(imageID != null)
                {
                    // Only 32-character IDs are looked up; null IDs and IDs of any other length
                    // are skipped without a log.
                    if (imageID.Length == 32)
                    {
                        Debug.Log("Starting to load imageURL: " + imageID, this.gameObject);
                        string url = null;
                        // The callback sets url only when it runs. If it does not run, url stays
                        // null and the image is skipped, so mediaContent can end up shorter than
                        // imageIds.
                        var urlRequest = SpacesPlatformClient.instance.GetMediaURL(msg => url = msg.media_file_url, null, imageID);
                        yield return new WaitUntil(() => urlRequest.isDone);
                        
                        if (url == null)
                        {
                            Debug.LogError("Failed to retrieve backend URL for media wall image: " + imageID);
                        }
                        else
                        {
                            Debug.Log("Successfully retrieved backend URL for media wall image: " + url, this.gameObject);   
                            var newContent = new MediaWall.MediaContent();
                            newContent.type = MediaWall.ContentType.IMAGE;
                            newContent.fileURL = url;
                            mediaWall.mediaContent.Add(newContent);
                        }
                    }
                }
            }

            // Runs once after every ID has been handled, including for an empty list, which leaves
            // the wall with no content.
            mediaWallController.UpdateMediaWallContent();
        }
        #endregion
    }
}
