/*
 * Moves media between the local machine, the platform backend and the networked workspace, and is
 * reached through a static singleton. Uploads start from a file dialog or raw bytes, pass a size
 * check, go to the backend with progress shown in the shared popup, may get a rendered thumbnail,
 * and end with a media list refresh. Loading asks the backend for a media URL by identifier, then
 * picks a glTF or texture loader by MediaType to fill an already spawned WorkspaceObject.
 * Workspace objects are spawned through the Fusion NetworkRunner when one is running, with saved
 * properties written in the onBeforeSpawned callback, and are instantiated locally otherwise.
 * Localized UI strings are cached in a dictionary that is refilled on each locale change, and PDF
 * downloads and uploads share one loading popup.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization;
using GLTFast;
using TMPro;
using Spaces.Common;
using Spaces.Fusion;
using Battlehub.RTCommon;
using Cysharp.Threading.Tasks;
using Fusion;
using Melritec.Spaces.Drawing;
using Debug = UnityEngine.Debug;
using UnityEngine.Networking;
using Melritec.Spaces.Platform;
using Melritec.Spaces.Utils;
using Pritatec;
using Melritec.Spaces.PlayerRig;

namespace Melritec.Spaces
{
    /// <summary>
    /// Needs uploadButton, the popup objects and both prefabs assigned in the inspector, since
    /// Awake, ShowLoadMessage and CreateWorkspaceObject use them without null checks.
    /// </summary>
    public class MediaController : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake; the static LimitMediaObjectSize reads
        /// mediaLimitDivisor through it, so it needs a live instance.
        /// </summary>
        public static MediaController Instance;

        /// <summary>
        /// Upload limit in mebibytes; UploadFileRoutine compares the byte count against this value
        /// times 1048576.
        /// </summary>
        public uint maxFileSizeInMB = 5;
        /// <summary>
        /// Used by LimitMediaObjectSize, which divides the scale by this value times the bounds
        /// diagonal, so the diagonal ends near 1 / 0.4 = 2.5 units.
        /// </summary>
        public float mediaLimitDivisor = 0.4f;

        public Button uploadButton;
        public TMP_Text MessageText;
        /// <summary>
        /// Cached runner, looked up again where it is missing; a null or shut-down runner means
        /// offline mode for spawning and deleting.
        /// </summary>
        NetworkRunner runner;



        /// <summary>
        /// Single popup shown by ShowLoadMessage and hidden by HideLoadMessage; the three texts
        /// below are its message, asset name and headline lines.
        /// </summary>
        public GameObject loadingPopup;

        public TMP_Text loadingMessageText;
        public TMP_Text loadingAssetText;
        public TMP_Text loadingHeadlineText;

        // Dictionary to store all localized values
        private Dictionary<string, string> localizedValues = new Dictionary<string, string>();

        public UnityEngine.Object activeMedium;
        string mediumURL = string.Empty;
        /// <summary>
        /// True while a native file dialog is open; OnButtonUpload returns early while it is set,
        /// so a second dialog is not opened during an upload pick or a PDF save.
        /// </summary>
        bool isSelecting = false;

        public static Dictionary<string, string> gltfLinks;

        /// <summary>
        /// GetMediumPrefab returns mediumPrefab for glb, other and every unmatched value, and
        /// imagePrefab only for png and jpg.
        /// </summary>
        public GameObject mediumPrefab;
        public GameObject imagePrefab;

        /// <summary>
        /// Found once in Start; used after model uploads to render a preview, and by
        /// UploadThumbnailRoutine, which reads its TextureResult.
        /// </summary>
        ThumbnailCreator thumbnailCreator;

        /// <summary>
        /// Each string below is resolved in StoreLocalizedStrings and cached under a fixed key that
        /// GetLocalizedValue reads back.
        /// </summary>
        [Header("Localization")]
        public LocalizedString localized_Downloading;
        public LocalizedString localized_PDFDocument;
        public LocalizedString localized_PreparingDownload;
        public LocalizedString localized_FetchingFile;
        public LocalizedString localized_DownloadComplete;
        public LocalizedString localized_FileSavedSuccessfully;
        public LocalizedString localized_PDFOpenedInNewTab;
        public LocalizedString localized_SavePDF;
        public LocalizedString localized_MaxUploadSizeExceeded;
        public LocalizedString localized_Uploading;
        public LocalizedString localized_Processing;
        public LocalizedString localized_FinishedUploading;
        public LocalizedString localized_ThumbnailCreation;
        public LocalizedString localized_UploadFailure;

        /// <summary>
        /// Values are separate bits so they can be combined, and the enum is serialized as its
        /// integer. A stored 0 is not a member and is turned into glb when a workspace object is
        /// initialized.
        /// </summary>
        [Flags]

        [Newtonsoft.Json.JsonConverter(typeof(EnumAsIntConverter))]
        public enum MediaType
        {
            other = 1,
            glb = 2,
            png = 4,
            jpg = 8,
            pdf = 16,
        }


        /// <summary>
        /// Keeps the first instance as Instance and destroys the GameObject of any later one. It
        /// then subscribes to rig changes and, if a rig already exists, applies it once right away
        /// so the upload button matches the current rig type; SpacesRigManager.Instance must
        /// already exist at this point.
        /// </summary>
        public void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
            SpacesRigManager.Instance.rigChanged += OnPlayerRigChanged;
            if (SpacesRigManager.Instance.CurrentRig != null)
            {
                OnPlayerRigChanged(null, null);
            }
            uploadButton.onClick.AddListener(OnButtonUpload);
        }

        /// <summary>
        /// Unsubscribes only while the rig manager still exists, because it may be destroyed first
        /// during scene teardown.
        /// </summary>
        public void OnDestroy()
        {
            if (SpacesRigManager.Instance)
            {
                SpacesRigManager.Instance.rigChanged -= OnPlayerRigChanged;
            }
        }
        /// <summary>
        /// Store all localized strings in the dictionary
        /// </summary>
        private void StoreLocalizedStrings()
        {
            // Each string is resolved synchronously for the current locale and overwrites the
            // earlier value, which is why this runs again on every locale change.
            localizedValues["Downloading"] = localized_Downloading.GetLocalizedString();
            localizedValues["PDFDocument"] = localized_PDFDocument.GetLocalizedString();
            localizedValues["PreparingDownload"] = localized_PreparingDownload.GetLocalizedString();
            localizedValues["FetchingFile"] = localized_FetchingFile.GetLocalizedString();
            localizedValues["DownloadComplete"] = localized_DownloadComplete.GetLocalizedString();
            localizedValues["FileSavedSuccessfully"] = localized_FileSavedSuccessfully.GetLocalizedString();
            localizedValues["PDFOpenedInNewTab"] = localized_PDFOpenedInNewTab.GetLocalizedString();
            localizedValues["SavePDF"] = localized_SavePDF.GetLocalizedString();
            localizedValues["MaxUploadSizeExceeded"] = localized_MaxUploadSizeExceeded.GetLocalizedString();
            localizedValues["Uploading"] = localized_Uploading.GetLocalizedString();
            localizedValues["Processing"] = localized_Processing.GetLocalizedString();
            localizedValues["FinishedUploading"] = localized_FinishedUploading.GetLocalizedString();
            localizedValues["ThumbnailCreation"] = localized_ThumbnailCreation.GetLocalizedString();
            localizedValues["UploadFailure"] = localized_UploadFailure.GetLocalizedString();
        }

        /// <summary>
        /// Get a localized value from the dictionary
        /// </summary>
        private string GetLocalizedValue(string key)
        {
            // When the cache is not filled yet, for example before any locale is selected, the key
            // itself such as "Uploading" is returned and shown.
            if (localizedValues.TryGetValue(key, out string value))
            {
                return value;
            }

            Debug.LogWarning($"Localized string for key '{key}' not found.");
            return key; // Return the key itself as fallback
        }

        /// <summary>
        /// The event arguments are not read; the rig type comes from the manager, which is why
        /// Awake can call this with two nulls.
        /// </summary>
        private void OnPlayerRigChanged(object sender, SpacesRigManagerBase.RigChangedEventArgs e)
        {
            // The upload button, which opens a native file dialog, is disabled for VR rigs and
            // enabled for every other rig type.
            if (SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.VR)
            {
                OnSwitchToVR();
            }
            else
            {
                OnSwitchToDesktop();
            }
        }

        private void OnSwitchToVR()
        {
            uploadButton.interactable = false;
        }

        private void OnSwitchToDesktop()
        {
            uploadButton.interactable = true;
        }

        private void Start()
        {
            // Both lookups happen once here; runner is searched again later where it is needed,
            // thumbnailCreator is not.
            runner = FindObjectOfType<NetworkRunner>();
            thumbnailCreator = FindObjectOfType<ThumbnailCreator>();

            // Strings are cached now only when a locale is already selected; otherwise the
            // SelectedLocaleChanged handler fills the cache once one is chosen.
            if (UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale != null)
            {
                // If locale is already selected, store strings immediately
                StoreLocalizedStrings();
            }

            // Listen for locale changes to update stored values
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged += (locale) => StoreLocalizedStrings();
        }

        /// <summary>
        /// Removes a workspace object: with Destroy when offline, otherwise by despawning it
        /// through the runner after taking state authority. It is async void, so callers cannot
        /// await it and the object may still exist when they continue.
        /// </summary>
        public async void DestroyModifiableObject(ModifiableObject modifiableObject)
        {
            if (!runner)
            {
                runner = FindObjectOfType<NetworkRunner>();
            }

            if (runner == null || runner.IsShutdown)
            {
                // Offline there is no runner to despawn through, so the object is destroyed
                // locally; this removes the whole GameObject of the ModifiableObject.
                Destroy(modifiableObject.gameObject);
                return;
            }

            var netObject = modifiableObject.GetComponent<NetworkObject>();

            // Waits for this client to hold state authority, since only the authority despawns;
            // authority is checked again afterwards and the delete is abandoned with an error if
            // it was not gained.
            await netObject.WaitForStateAuthority();

            if (netObject.HasStateAuthority)
            {
                // The selection is emptied first so it no longer holds the object about to be
                // removed.
                IOC.Resolve<IRTE>().Selection.objects = new GameObject[0];
                runner.Despawn(netObject);
            }
            else
            {
                Debug.LogError("Trying to delete but failed to get StateAuthority!", modifiableObject);
            }
        }

        #region download logic
        /// <summary>
        /// downloads a PDF by identifier on your backend, first checks for the corresponding backend URL, then downloads the file as bytes, then saves it into a local file
        /// </summary>
        public void DownloadPDF(string identifier, string name)
        {
            // A null or empty identifier is ignored without showing the popup.
            if (!string.IsNullOrEmpty(identifier))
            {
                StartCoroutine(DownloadPDFRoutine(identifier, name));
            }
        }

        /// <summary>
        /// First half of a PDF download: shows the popup, asks the backend for the file URL, waits
        /// for that request, then starts DownloadPDFToFileSystem without waiting for it.
        /// </summary>
        private IEnumerator DownloadPDFRoutine(string identifier, string name)
        {
            ShowLoadMessage(
                GetLocalizedValue("Downloading"),
                GetLocalizedValue("PDFDocument"),
                GetLocalizedValue("PreparingDownload"));

            // Retrieve the backend URL for the PDF using identifier
            string url = null;
            // url is set only by the success callback; the error callback is null, so a failed
            // request leaves url null and the routine ends below with the popup hidden.
            ServerCommunicationCore.PlatformRequest urlRequest = SpacesPlatformClient.instance.GetMediaURL(
                (message) => { url = message.media_file_url; }, null, identifier);

            yield return new WaitUntil(() => urlRequest.isDone);

            if (url == null)
            {
                Debug.LogWarning("Failed to retrieve backend URL for PDF download.");
                HideLoadMessage();
                yield break;
            }

            // Start the async download routine
            DownloadPDFToFileSystem(url, name).Forget();
        }

        /// <summary>
        /// Fetches the bytes, asks for a save path on a worker thread, writes the file and shows a
        /// completion message. Each early exit hides the popup so it does not stay open.
        /// </summary>
        private async UniTask DownloadPDFToFileSystem(string url, string name)
        {
            using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
            {
                ShowLoadMessage(
                    GetLocalizedValue("Downloading"),
                    GetLocalizedValue("PDFDocument"),
                    GetLocalizedValue("FetchingFile"));

                await webRequest.SendWebRequest();

                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("Error downloading PDF: " + webRequest.error);
                    HideLoadMessage();
                    return;
                }

                // Get the downloaded PDF as a byte array
                byte[] pdfData = webRequest.downloadHandler.data;

                // Use SFB to open a save file dialog asynchronously
                isSelecting = true;
                // isSelecting is set around the dialog so OnButtonUpload does not open a second
                // dialog meanwhile.
                string filePath = await GetSaveFilePath(name);
                isSelecting = false;

                // An empty path means the dialog gave no target; the downloaded bytes are dropped
                // and nothing is written.
                if (string.IsNullOrEmpty(filePath))
                {
                    HideLoadMessage();
                    return;
                }

                // Write the PDF data to the specified file path
                File.WriteAllBytes(filePath, pdfData);
                // File.WriteAllBytes above creates the file or overwrites an existing one at that
                // path.
                ShowLoadMessage(
                    GetLocalizedValue("DownloadComplete"),
                    GetLocalizedValue("PDFDocument"),
                    GetLocalizedValue("FileSavedSuccessfully"));
                // Keeps the success message visible for 2000 ms before the popup is hidden.
                await UniTask.Delay(2000);
                HideLoadMessage();

                pdfData = null;
            }
        }


        /// <summary>
        /// Runs the save dialog on a thread-pool thread and returns its path; the default file name
        /// is the given name, or "document" when it is null or empty, and the filter allows .pdf
        /// files.
        /// </summary>
        public async UniTask<string> GetSaveFilePath(string name)
        {
            return await UniTask.RunOnThreadPool(() =>
            {
                var extensions = new[]
                {
                    new SFB.ExtensionFilter("PDF Files", "pdf")
                };

                return SFB.StandaloneFileBrowser.SaveFilePanel(
                    GetLocalizedValue("SavePDF"), // Dialog title
                    "",            // Directory to open
                    name != null && name != "" ? name : "document", // Default file name into directory
                    extensions     // Allowed extension
                );
            });
        }





        #endregion
        #region load media logic

        // Use this method if there is a WorkspaceObjectProperties available
        public void CreateWorkspaceObject(WorkspaceObjectProperties props, bool isRestoredFromSave = false)
        {
            // The prefab is chosen by object type: media by MediaType, drawings and sticky notes
            // from fixed Resources paths, and built-ins by name across three Resources folders. A
            // type with no case here leaves prefab null and aborts below.
            Debug.Log("MediaController.CreateBuiltinMedium: " + props.name);
            //create any 'object' that will be listed on the HUD, identify via:
            GameObject prefab = null;
            switch (props.type)
            {
                case WorkspaceObject.WorkspaceObjectType.MediaObject:
                    prefab = GetMediumPrefab(props.mediumType);
                    break;
                case WorkspaceObject.WorkspaceObjectType.DrawLine2D:
                    prefab = Resources.Load<GameObject>("Drawing/2D Draw");
                    break;
                case WorkspaceObject.WorkspaceObjectType.DrawLine3D:
                    prefab = Resources.Load<GameObject>("Drawing/3D Draw");
                    break;
                case WorkspaceObject.WorkspaceObjectType.StickyNote:
                    prefab = Resources.Load<GameObject>("MediaCenter/InteractiveMedia/StickyNote");
                    break;
                case WorkspaceObject.WorkspaceObjectType.BuiltIn:
                    prefab = GetPrefabFromResourcePath(props.name);
                    break;
            }

            if (prefab == null)
            {
                // Resources.Load returns null for an unknown path, so a wrong built-in name also
                // ends here.
                Debug.LogErrorFormat("Prefab <color=#FF0000>" + props.name + "</color> not found, abort");
                return;
            }

            GameObject medium = null;

            // if runner does not exist (offline), do Instantiate
            if (!runner)
            {
                runner = FindObjectOfType<NetworkRunner>();
            }
            // Offline, meaning no runner or a shut-down one, the prefab is instantiated with only
            // position and rotation taken from props; online it is spawned, and the callback
            // writes all properties into the networked fields before spawning completes.
            if (runner == null || runner.IsShutdown)
            {
                medium = Instantiate(prefab, props.position, props.rotation);
            }
            else
            {
                var result = runner.Spawn(prefab, props.position, props.rotation, onBeforeSpawned: (runner, networkObject) =>
                {
                    InitializeWorkspaceObjectFromProperties(networkObject, props, isRestoredFromSave);
                });

                // A null spawn result leaves medium null, which is logged as an error below.
                if (result != null)
                {
                    medium = result.gameObject;
                }
            }

            if (medium == null)
            {
                Debug.LogError("Error creating object " + props.name);
                return;
            }
            Debug.Log("created object " + props.name + " successfully", medium);
        }

        #region Media Object Network Properties
        private void InitializeWorkspaceObjectFromProperties(NetworkObject parentObject, WorkspaceObjectProperties props, bool isRestoredFromSave = false)
        {
            // Copies the saved properties into the WorkspaceObject and applies scale,
            // interactability, note content and drawing strokes. Defaults: a null name becomes
            // "Default", a null identifier an empty string, a MediaType of 0 becomes glb, and an
            // id of 0 is replaced by a new id from WorkspaceController.
            Debug.Log("InitializeWorkspaceObjectFromProperties");
            var networkObj = parentObject.GetComponent<WorkspaceObject>();
            if (networkObj == null)
            {
                Debug.LogWarning("Missing WorkspaceObject component on parentObj!");
                return;
            }

            // isPersisted marks objects restored from a save; LoadGLTF skips its automatic
            // resizing for them so their stored scale stays.
            networkObj.isPersisted = isRestoredFromSave;
            networkObj.workspaceObjectName = props.name == null ? "Default" : props.name;

            networkObj.mediaObjectId = props.identifier == null ? "" : props.identifier;
            networkObj.mediaObjectType = (int)props.mediumType == 0 ? MediaType.glb : props.mediumType;

            // A new object with id 0 gets a fresh unique id, while a restored object with id 42
            // keeps 42.
            networkObj.workspaceObjectId = props.id == 0 ? WorkspaceController.Instance.GetNewUniqueId() : props.id;

            // The null-conditional call skips objects that have no ModifiableObject.
            parentObject.GetComponent<ModifiableObject>()?.InteractabilityChanged(props.isInteractable);

            networkObj.mediumIsInteractable = props.isInteractable;
            networkObj.mediaObjectScale = props.scale;

            networkObj.color = props.color;
            networkObj.hasColorProperty = props.hasColorProperty;

            networkObj.mediaWallActivationRadius = props.activationRadius;
            networkObj.mediaWallImageIds = props.mediaWallImageIds;
            networkObj.mediaWallURLs = props.mediaWallURLs;

            networkObj.portalWSIdentifier = props.portalWSIdentifier;
            networkObj.portalTitle = props.portalTitle;
            networkObj.portalAllowPublicAccess = props.portalAllowPublicAccess;

            networkObj.textFieldContent = props.textFieldContent;

            networkObj.link = props.link;

            // set scale
            parentObject.transform.localScale = props.scale;

            // set interactable
            if (parentObject.TryGetComponent<Grabbable>(out Grabbable grabbable))
            {
                grabbable.IsInteractable = props.isInteractable;
            }

            // StickyNote
            if (props.type == WorkspaceObject.WorkspaceObjectType.StickyNote)
            {
                // Note and drawing content is restored only when the type matches and the prefab
                // carries the matching component; otherwise it is skipped without a message.
                if (parentObject.TryGetComponent<StickyNote>(out StickyNote stickyNote))
                {
                    RestoreNote(stickyNote, props.noteProperties);
                }
            }

            // Drawing
            if (props.type == WorkspaceObject.WorkspaceObjectType.DrawLine2D || props.type == WorkspaceObject.WorkspaceObjectType.DrawLine3D)
            {
                if (parentObject.TryGetComponent<Draw>(out var draw))
                {
                    Melritec.Spaces.Drawing.DrawController.RestoreDraw(draw, props.drawProperties);
                }
            }
        }

        /// <summary>
        /// Copies text, color and size into the note, casting size to uint, then calls Restore so
        /// the note applies them.
        /// </summary>
        public static void RestoreNote(StickyNote note, StickyNoteProperties noteProperties)
        {
            note.noteText = noteProperties.text;
            note.noteColor = noteProperties.color;
            note.noteSize = (uint)noteProperties.size;
            note.Restore();
        }

        #endregion

        /// <summary>
        /// Each call overwrites all three texts, so the upload progress loops can call it once per
        /// frame.
        /// </summary>
        public void ShowLoadMessage(string headline, string assetName, string msg)
        {
            loadingPopup.SetActive(true);
            loadingHeadlineText.text = headline;
            loadingAssetText.text = assetName;
            loadingMessageText.text = msg;
        }

        public void HideLoadMessage()
        {
            loadingPopup.SetActive(false);
        }

        /// <summary>
        /// Adds a GltfAsset to the object, loads the model from the URL, and on success resizes it
        /// when allowed, names its list entry and calls CallbackOnSuccess. On failure it logs and
        /// returns. It is async void, so callers continue before the model is loaded.
        /// </summary>
        private static async void LoadGLTF(WorkspaceObject rootObject, string url, Action CallbackOnSuccess = null, Action CallbackOnFail = null)
        {
            var modObject = rootObject.GetComponent<ModifiableObject>();
            var properties = rootObject.GetProperties();
            GltfAsset gltfAsset = rootObject.gameObject.AddComponent<GltfAsset>();
            // LoadOnStartup is turned off so the component does not start its own load; Load is
            // awaited directly instead.
            gltfAsset.LoadOnStartup = false;
            gltfAsset.Url = url;
            bool gltf_success = await gltfAsset.Load(url);
            if (!gltf_success)
            {
                Debug.LogError("Loading of object failed, abort!", rootObject);
                return;
            }

            // scale model
            if (rootObject.Object.HasStateAuthority)
                if (!rootObject.isPersisted) // do this only if the object was not saved
                {
                    // Only the state authority resizes, and only objects that were not restored
                    // from a save, so a stored scale is not replaced.
                    LimitMediaObjectSize(rootObject.gameObject);
                }

            modObject.ListEntry.SetName(properties.name);

            CallbackOnSuccess?.Invoke();
        }

        /// <summary>
        /// Downloads the texture and assigns it to every MeshRenderer under the object, reshaping
        /// each to the image aspect ratio with a height of 1. A 1920x1080 image gives aspect 1.778,
        /// so x scale 1.778, y scale 1, z unchanged. Returns false when no texture came back.
        /// </summary>
        private static async UniTask<bool> LoadImage(WorkspaceObject rootObject, string url, Action CallbackOnSuccess = null, Action CallbackOnFail = null)
        {
            var modObject = rootObject.GetComponent<ModifiableObject>();
            var properties = rootObject.GetProperties();
            Texture2D tex = await GetRemoteTexture(url);
            if (tex == null)
            {
                Debug.LogError("Loading of image failed, abort!", rootObject);
                return false;
            }
            foreach (var meshRenderer in rootObject.GetComponentsInChildren<MeshRenderer>())
            {
                // Reading .material gives each renderer its own material instance, so the shared
                // prefab material keeps its texture.
                meshRenderer.material.mainTexture = tex;

                // dynamically resize to fit image aspect ratio
                float aspectRatio = tex.width / (float)tex.height;
                float height = 1.0f;
                float width = height * aspectRatio;
                meshRenderer.transform.localScale = new Vector3(width, height, meshRenderer.transform.localScale.z);
            }

            modObject.ListEntry.SetName(properties.name);

            CallbackOnSuccess?.Invoke();
            return true;
        }

        /// <summary>
        /// Polls the request every 33 ms until it finishes, returns null on connection or protocol
        /// errors and otherwise returns the decoded texture.
        /// </summary>
        public static async UniTask<Texture2D> GetRemoteTexture(string url)
        {
            using (UnityWebRequest www = UnityWebRequestTexture.GetTexture(url))
            {
                var asyncOp = www.SendWebRequest();
                while (!asyncOp.isDone)
                {
                    await UniTask.Delay(33);
                }

                if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
                {
                    Debug.Log(www.error + ", URL:" + www.url);
                    return null;
                }
                else
                {
                    return DownloadHandlerTexture.GetContent(www);
                }
            }
        }

        /// <summary>
        /// Runs as a coroutine on this component, so the load stops if this GameObject is
        /// deactivated or destroyed.
        /// </summary>
        public void LoadMediaContentForWorkspaceObject(WorkspaceObject workspaceObject, Action CallbackOnSuccess = null, Action CallbackOnFail = null)
        {
            StartCoroutine(LoadMediaContentForWorkspaceObjectRoutine(workspaceObject, CallbackOnSuccess, CallbackOnFail));
        }

        public IEnumerator LoadMediaContentForWorkspaceObjectRoutine(WorkspaceObject workspaceObject, Action CallbackOnSuccess = null, Action CallbackOnFail = null)
        {
            // The URL for the object's identifier is resolved first; the loader is then picked by
            // mediaObjectType.
            string identifier = workspaceObject.mediaObjectId.ToString();

            // Retrieve the backend URL for the media object using identifier
            string url = null;
            ServerCommunicationCore.PlatformRequest urlRequest = SpacesPlatformClient.instance.GetMediaURL(
                (message) => { url = message.media_file_url; }, null, identifier);

            yield return new WaitUntil(() => urlRequest.isDone);

            if (url == null)
            {
                Debug.LogWarning("Failed to retrieve backend URL for media object.", workspaceObject);
                yield break;
            }

            // different loading algorithms depending on the media type
            switch (workspaceObject.mediaObjectType)
            {
                // glb, glb combined with other, and every value not matched by another case, pdf
                // included, go to the glTF loader. On success a box collider is added for
                // raycasting before CallbackOnSuccess runs; the load is not awaited, so this
                // routine ends before the model appears.
                case MediaController.MediaType.glb or MediaController.MediaType.glb | MediaController.MediaType.other:
                default:
                    {
                        Debug.Log("### loading glb", workspaceObject);
                        LoadGLTF(workspaceObject,
                            url,
                            () =>
                            {
                                // add box collider for raycast interaction
                                workspaceObject.GetComponent<ModifiableObject>().AddBoxCollider();

                                CallbackOnSuccess?.Invoke();
                            },
                            CallbackOnFail);
                    }
                    break;
                // png and jpg go to LoadImage, with the caller's callbacks passed on unchanged.
                case MediaController.MediaType.png or MediaController.MediaType.jpg:
                    {
                        Debug.Log("### loading image", workspaceObject);
                        yield return LoadImage(workspaceObject, url,
                            CallbackOnSuccess,
                            CallbackOnFail);
                    }
                    break;
                // other on its own loads nothing and calls no callback.
                case MediaController.MediaType.other:
                    {
                        Debug.Log("No medium");
                    }
                    break;
            }
        }
        #endregion
        #region fileupload

        /// <summary>
        /// Opens the file dialog unless one is already open and uploads the first chosen file; an
        /// empty result does nothing.
        /// </summary>
        public async void OnButtonUpload()
        {
            if (isSelecting)
            {
                return;
            }

            string[] filePaths = await GetFilePaths();
            if (filePaths.Length > 0)
            {
                StartCoroutine(UploadFileRoutine(filePaths[0]));
            }
        }

        public void OnFileUpload(string url)
        {
            Debug.Log("OnFileUpload(" + url + ")");

            // filename will be the remainder of the path after a space
            var tokens = url.Split(' ');

            StartCoroutine(UploadFileRoutine(tokens[0], tokens[1]));
        }

        /// <summary>
        /// Opens a single-selection dialog on a thread-pool thread, filtered to glb, pdf, png, jpg
        /// and jpeg files, with isSelecting set while it is open.
        /// </summary>
        public async UniTask<string[]> GetFilePaths()
        {
            isSelecting = true;
            string[] paths = await UniTask.RunOnThreadPool(() =>
            {
                var extensions = new[] {
                new SFB.ExtensionFilter("GLTF Binary, PDF & Image Files", "glb", "pdf", "png", "jpg", "jpeg"),
                };
                return SFB.StandaloneFileBrowser.OpenFilePanel("Open File", "", extensions, false);
            });
            isSelecting = false;
            return paths;
        }

        /// <summary>
        /// Reads the whole file into memory and passes its bytes, its extension with the dot (for
        /// example ".glb") and its file name to the byte-based overload.
        /// </summary>
        private IEnumerator UploadFileRoutine(string path_or_url, string objectName = null, Action<string> mediaObjectIdCallback = null, bool waitForLoadMessage = true)
        {
            Debug.Log("UploadFileRoutine(from disk): " + path_or_url);

            var name = Path.GetFileName(path_or_url);
            var type = Path.GetExtension(path_or_url);

            // open local file from path
            byte[] data = File.ReadAllBytes(path_or_url);

            // go on with the loaded file data
            yield return UploadFileRoutine(data, type, name, mediaObjectIdCallback, waitForLoadMessage);
        }

        /// <summary>
        /// Uploads bytes to the backend with progress in the popup. Null or empty data and files
        /// over the size limit stop before any request is sent; the limit is compared as 64-bit
        /// values, so the product cannot overflow.
        /// </summary>
        public IEnumerator UploadFileRoutine(byte[] fileBytes, string fileExtension, string objectName, Action<string> mediaObjectIdCallback = null, bool waitForLoadMessage = true)
        {
            Debug.Log("UploadFileRoutine(bytes): " + objectName);

            string identifier = null;

            if (fileBytes == null || fileBytes.Length == 0)
            {
                Debug.LogError("No data found, abort!");
                yield break;
            }

            // With maxFileSizeInMB 5 the limit is 5 × 1,048,576 = 5,242,880 bytes; a file of
            // exactly that size is still accepted.
            if ((UInt64)fileBytes.Length > (UInt64)maxFileSizeInMB * 1048576)
            {
                Debug.LogError("Selected File is too big, abort!");
                var infoPopup = FindObjectOfType<InfoPopup>();
                if (infoPopup != null)
                {
                    infoPopup.ShowText(GetLocalizedValue("MaxUploadSizeExceeded") + " \n(" + maxFileSizeInMB + " MB)", 5);
                }

                yield break;
            }

            Debug.Log("Data size is: " + fileBytes.Length);
            Debug.Log("Name of object is: " + objectName);


            // identifier is set only by the success callback, so it stays null when creation
            // fails.
            ServerCommunicationCore.PlatformRequest request = SpacesPlatformClient.instance.CreateMediaObject(
                (message) => { identifier = message.media_object.identifier; }, null, fileBytes, objectName);

            // show progress while uploading to backend
            while (request.uploadProgress < 1)
            {
                // Two waiting phases, each yielding one frame per pass: while bytes are being sent
                // the popup shows Uploading with one decimal, so 0.456 shows as 45.6%; after that
                // it shows Processing until the request leaves InProgress.
                ShowLoadMessage(
                    GetLocalizedValue("Uploading"),
                    objectName,
                    String.Format("{0:0.0}%", request.uploadProgress * 100));
                yield return null;
            }

            // still show progress while the backend processes the upload
            while (request.result == UnityWebRequest.Result.InProgress)
            {
                ShowLoadMessage(
                    GetLocalizedValue("Processing"),
                    objectName,
                    String.Format("{0:0.0}%", request.uploadProgress * 100));
                yield return null;
            }

            if (request.success)
            {
                yield return null;
                if (identifier != null)
                {
                    // Thumbnails are rendered only for uploads that are neither images nor PDFs,
                    // such as .glb models, and the routine waits for that task to finish.
                    if (!IsImageMedia(fileExtension) && !IsPDFMedia(fileExtension))
                    {
                        ShowLoadMessage(
                        GetLocalizedValue("FinishedUploading"),
                        objectName,
                        GetLocalizedValue("ThumbnailCreation"));
                        yield return thumbnailCreator.CreateNewThumbnail(identifier, fileBytes, objectName).ToCoroutine();
                    }
                }
                else
                {
                    Debug.LogError("Could not create thumbnail for uploaded medium!");
                }
            }
            else
            {
                ShowLoadMessage(
                    GetLocalizedValue("FinishedUploading"),
                    objectName,
                    GetLocalizedValue("UploadFailure"));
            }

            // Runs once the request has finished, whether it succeeded or not, and gets null when
            // no identifier was returned; the two early aborts above never call it.
            if (mediaObjectIdCallback != null)
                mediaObjectIdCallback.Invoke(identifier);

            // The final message stays on screen for 2 seconds unless the caller opts out.
            if (waitForLoadMessage)
                yield return new WaitForSeconds(2.0f);
            HideLoadMessage();

            // update media list in case it's currently open
            MediaListManager listManager = FindObjectOfType<MediaListManager>();
            // Refreshes an open media list so the new upload appears in it.
            if (listManager != null)
            {
                listManager.UpdateButtonList();
            }
        }

        public void ChangeAccessLevel(string identifier, bool isPublic)
        {
            // Both callbacks are null, so the result of this request is not observed here.
            SpacesPlatformClient.instance.SetMediaObjectIsPublic(null, null, identifier, isPublic);
        }
        #endregion
        #region utility

        // scales the passed gameobject to a normalized size
        public static void LimitMediaObjectSize(GameObject go)
        {
            // The divisor is mediaLimitDivisor × the world-space bounds diagonal. A model with
            // diagonal 10 and divisor 0.4 is scaled by 1/4 and ends with diagonal 2.5.
            Bounds b = CalculateLocalBounds(go);
            go.transform.localScale /= Instance.mediaLimitDivisor * b.size.magnitude;
        }

        /// <summary>
        /// Maps a MIME type string to the MediaType integer: octet-stream counts as glb, image/jpg
        /// and image/jpeg both map to jpg, and any other string, null included, maps to other.
        /// </summary>
        public int ParseMimeToEnum(string mime)
        {
            switch (mime)
            {
                case "application/pdf":
                    return (int)MediaController.MediaType.pdf;
                case "model/gltf-binary":
                case "application/octet-stream":
                    return (int)MediaController.MediaType.glb;
                case "image/png":
                    return (int)MediaController.MediaType.png;
                case "image/jpg":
                case "image/jpeg":
                    return (int)MediaController.MediaType.jpg;
                default:
                    return (int)MediaController.MediaType.other;
            }
        }

        /// <summary>
        /// Retrieve medium prefab via MediaType
        /// </summary>
        GameObject GetMediumPrefab(MediaType mediumType)
        {
            // Only png and jpg get the image prefab; every other value, including combined flags
            // and pdf, uses mediumPrefab.
            switch (mediumType)
            {
                case MediaType.other or MediaType.glb:
                    return mediumPrefab;
                case MediaType.png or MediaType.jpg:
                    return imagePrefab;
                default:
                    return mediumPrefab;
            }
        }

        /// <summary>
        /// Retrieve medium prefab via WorkspaceObject name
        /// </summary>
        GameObject GetPrefabFromResourcePath(string name)
        {
            // Searches Primitives, then InteractiveMedia, then Other, and returns the first hit;
            // null when no folder holds a prefab with that name.
            GameObject prefab = Resources.Load<GameObject>("MediaCenter/Primitives/" + name);
            if (prefab == null)
            {
                prefab = Resources.Load<GameObject>("MediaCenter/InteractiveMedia/" + name);
            }

            if (prefab == null)
            {
                return Resources.Load<GameObject>("MediaCenter/Other/" + name);
            }
            else
            {
                return prefab;
            }
        }

        bool IsImageMedia(string type)
        {
            // Compares the lowercased extension with its dot, so ".JPG" matches but "jpg" does
            // not.
            var extension = type.ToLower();
            if (extension == ".png" || extension == ".jpg" || extension == ".jpeg")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        bool IsPDFMedia(string type)
        {
            var extension = type.ToLower();
            return extension == ".pdf";
        }

        /// <summary>
        /// Encodes the creator's current TextureResult to PNG, uploads it as the preview image for
        /// the identifier, waits through upload and processing, refreshes any open media list and
        /// warns on failure. The texture must already be rendered when this starts.
        /// </summary>
        public IEnumerator UploadThumbnailRoutine(string identifier)
        {
            ServerCommunicationCore.PlatformRequest request = SpacesPlatformClient.instance.SetMediaObjectPreviewImage(null, null, identifier, thumbnailCreator.TextureResult.EncodeToPNG());

            // wait while uploading to backend
            while (request.uploadProgress < 1)
            {
                yield return null;
            }

            // wait while the backend processes the upload
            while (request.result == UnityWebRequest.Result.InProgress)
            {
                yield return null;
            }

            // update media list in case it's currently open
            MediaListManager listManager = FindObjectOfType<MediaListManager>();
            if (listManager != null)
            {
                listManager.UpdateButtonList();
            }

            if (!request.success)
            {
                Debug.LogWarning("Thumbnail upload failure!", this);
            }

        }

        /// <summary>
        /// Starts from the first mesh or skinned renderer's bounds and grows it to include the
        /// others. Renderer.bounds is axis-aligned in world space, so the result changes with
        /// position, rotation and scale.
        /// </summary>
        public static Bounds CalculateLocalBounds(GameObject go)
        {
            Renderer[] rendererList = GetRenderers(go);

            Bounds b = rendererList[0].bounds;
            if (rendererList.Length > 1)
            {
                for (int i = 1; i < rendererList.Length; i++)
                {
                    if (rendererList[i] is not SpriteRenderer)
                    {
                        b.Encapsulate(rendererList[i].bounds);
                    }
                }
            }

            return b;
        }

        /// <summary>
        /// Keeps only MeshRenderer and SkinnedMeshRenderer components on the object and its active
        /// children, so sprite, particle and line renderers do not affect the bounds.
        /// </summary>
        public static Renderer[] GetRenderers(GameObject go)
        {
            Renderer[] rendererList = go.GetComponentsInChildren<Renderer>();

            List<Renderer> filteredRendererList = new List<Renderer>();

            foreach(var r in rendererList)
            {
                if (r is MeshRenderer || r is SkinnedMeshRenderer)
                {
                    filteredRendererList.Add(r);
                }
            }            

            return filteredRendererList.ToArray();
        }

        /// <summary>
        /// Averages every vertex in world space, so meshes weigh by vertex count, not size: 100
        /// vertices centred at x=0 and 300 at x=4 give x=3. MeshFilters are used when any exist;
        /// otherwise the skinned meshes' shared vertices are used.
        /// </summary>
        public static Vector3 CalculateCombinedMeshCenterWorld(GameObject obj)
        {
            MeshFilter[] meshFilters = obj.GetComponentsInChildren<MeshFilter>();
            Vector3 center = Vector3.zero;
            int vertexCount = 0;

            // good for gltf models
            if (meshFilters.Length > 0)
            {
                foreach (MeshFilter meshFilter in meshFilters)
                {
                    Vector3[] vertices = meshFilter.mesh.vertices;
                    foreach (Vector3 vertex in vertices)
                    {
                        Vector3 worldVertex = meshFilter.transform.TransformPoint(vertex);
                        center += worldVertex;
                    }
                    vertexCount += vertices.Length;
                }
            }
            // good for fbx models as used in animations
            else if (obj.GetComponentsInChildren<SkinnedMeshRenderer>().Length > 0)
            {
                var meshRenderers = obj.GetComponentsInChildren<SkinnedMeshRenderer>();
                foreach (var meshRenderer in meshRenderers)
                {
                    Vector3[] vertices = meshRenderer.sharedMesh.vertices;
                    foreach (Vector3 vertex in vertices)
                    {
                        Vector3 worldVertex = meshRenderer.transform.TransformPoint(vertex);
                        center += worldVertex;
                    }
                    vertexCount += vertices.Length;
                }
            }

            // Check if any vertices were found to avoid DivideByZeroException
            if (vertexCount > 0)
            {
                return center / vertexCount; // Average position of all vertices in world space
            }

            // With no vertices at all this returns Vector3.zero, the world origin rather than the
            // object position.
            return center;
        }

        /// <summary>
        /// Builds the sprite from a fixed 256x256 rect at the lower-left corner with pivot (0,0),
        /// so the texture needs at least 256 pixels per side; a null texture gives null.
        /// </summary>
        public static Sprite CreateThumbnailSpriteFromTexture(Texture2D tex)
        {
            if (tex != null)
            {
                return Sprite.Create(tex, new Rect(0, 0, 256, 256), new Vector2());
            }
            else
            {
                return null;
            }
        }

        #endregion
    }
}
