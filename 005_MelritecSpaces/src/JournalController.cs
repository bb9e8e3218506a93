/*
 * Keeps the event user's journal, a titled list of text and image entries, shown either in a
 * screen panel or in an in-world panel depending on whether the rig is VR. Loading takes the
 * static JSON cache when a load has completed and no save is pending; otherwise it asks the
 * platform client, and on failure falls back to the cache or a local Journal.json file, after
 * which ProcessJournalJson rebuilds the entry objects. Closing saves the entries, ordered by their
 * place in the hierarchy, as JSON, and sends them only when the JSON changed or an earlier save is
 * unconfirmed. Saves are refused until a load has completed, so a load must run first. Image
 * textures come through LoadImageContent, which resolves a media id to a URL, downloads it and
 * keeps it in a per-instance cache; images of a loaded journal are fetched one at a time from a
 * queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;
using static Melritec.Spaces.Platform.ServerCommunicationCore;
using Melritec.Spaces.Platform;
using Melritec.Spaces.PlayerRig;
using Melritec.Spaces.Utils;
using UnityEngine.Networking;
using VRKB;

namespace Melritec.Spaces {
    /// <summary>
    /// Scene singleton behind the journal UI. Each entry is a prefab instance under the content
    /// parent of the current mode, and it is also listed in activeJournal.entries. Saving and
    /// loading read and write both, so the list and the hierarchy must stay in step.
    /// </summary>
    public class JournalController : MonoBehaviour {
        /// <summary>
        /// Set by the first instance to wake; later instances destroy their own game object.
        /// </summary>
        public static JournalController Instance { get; private set; }

        /// <summary>
        /// Read on every access, so rig checks always use the manager's current rig type.
        /// </summary>
        private SpacesRigManager rigManager => SpacesRigManager.Instance;
        [SerializeField] private GameObject onScreenJournalPanel;
        [SerializeField] private GameObject inWorldJournalPanel;
        [SerializeField] private GameObject journalTextEntryPrefab;
        [SerializeField] private GameObject journalImageEntryPrefab;

        [SerializeField] private ScrollRectInputManager scrollRectInputManager;
        [SerializeField] private ScrollRectInputManager inWorldScrollRectInputManager;

        /// <summary>
        /// The journal that is edited, saved and loaded. Start creates it, and OpenJournal falls
        /// back to journals[0] when it is null.
        /// </summary>
        private Journal activeJournal;
        /// <summary>
        /// Start adds exactly one journal, so SwitchActiveJournal only accepts index 0 unless other
        /// code adds more.
        /// </summary>
        private List<Journal> journals = new List<Journal>();

        [SerializeField] private TMP_InputField titleField;
        [SerializeField] private TMP_InputField inWorldTitleField;
        [SerializeField] private Transform contentParent;
        [SerializeField] private Transform inWorldContentParent;
        [SerializeField] private MediaListFilter mediaFilter;
        [SerializeField] private MediaListFilter inWorldMediaFilter;
        [SerializeField] private GameObject mediaBrowser;
        [SerializeField] private GameObject inWorldMediaBrowser;
        /// <summary>
        /// The image entry that a media choice or a screenshot id will be written to.
        /// CloseMediaBrowser clears it and deletes the entry if it still has no id.
        /// </summary>
        private JournalImageField activeImageField;

        // Journal image loading queue
        private Queue<KeyValuePair<string, JournalImageField>> pendingJournalImages = new Queue<KeyValuePair<string, JournalImageField>>();
        /// <summary>
        /// True while ProcessJournalImageQueue runs, so a load that queues more images does not
        /// start a second runner.
        /// </summary>
        private bool isLoadingJournalImages = false;

        // RAM cache + tracking
        private static string cachedJournalJson;
        /// <summary>
        /// Gate for saving: SaveJournal does nothing until a load has finished, so an empty journal
        /// is never saved over server content. Each Awake resets it to false.
        /// </summary>
        private static bool initialLoadCompleted;
        /// <summary>
        /// Set when a save is sent and cleared only when the platform reports success, so a failed
        /// save is sent again on the next close even if the JSON is unchanged.
        /// </summary>
        private static bool journalModifiedSinceLastSave;

        // Runtime image cache for reuse
        private Dictionary<string, Texture2D> imageCache = new Dictionary<string, Texture2D>();

        #region MonoBehaviour Lifecycle Methods

        // Awake is called when the script instance is being loaded.
        private void Awake()
        {
            // Only the first controller becomes Instance; a duplicate logs an error and destroys
            // its whole game object.
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Debug.LogError("Multiple JournalControllers detected. Destroying duplicate.");
                Destroy(gameObject);
            }

            initialLoadCompleted = false;
        }

        /// <summary>
        /// Backing field for the lazily found VR keyboard.
        /// </summary>
        private VRKB.KeyboardBehaviour _xrKeyBoard;

        /// <summary>
        /// Found once with FindObjectOfType including inactive objects, then reused. It stays null
        /// when the scene has no KeyboardBehaviour, and the lookup runs again on the next access.
        /// </summary>
        private VRKB.KeyboardBehaviour xrKeyboard
        {
            get
            {
                return _xrKeyBoard ?? (_xrKeyBoard = FindObjectOfType<VRKB.KeyboardBehaviour>(true));
            }
        }

        /// <summary>
        /// The in-world panel may be unassigned, but the on-screen panel is assumed to exist.
        /// </summary>
        private bool IsOpen
        {
            get
            {
                return (inWorldJournalPanel != null && inWorldJournalPanel.activeSelf) || onScreenJournalPanel.activeSelf;
            }
        }

        /// <summary>
        /// True only for the VR rig, and evaluated on every call, so each method picks the in-world
        /// or on-screen objects for the rig active at that moment.
        /// </summary>
        private bool inWorldMode
        {
            get
            {
                return SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.VR;
            }
        }

        /// <summary>
        /// Builds the starting journal, clears stale entry objects and adds an empty text entry.
        /// Event users then start a load, and the journal is hooked to close (and so save) when the
        /// room is left.
        /// </summary>
        private void Start()
        {
            // Create a new journal
            var journal = new Journal();
            // The new journal has no entries, so the loop below destroys every child that carries
            // a JournalEntry.
            journals.Add(journal);
            activeJournal = journal;

            // Only the parent of the current mode is cleaned; the other mode's parent keeps its
            // children.
            Transform parent = inWorldMode ? inWorldContentParent : contentParent;

            // Remove any children of contentParent that aren't part of activeJournal.entries.
            foreach (Transform child in parent)
            {
                JournalEntry entry = child.GetComponent<JournalEntry>();
                if (entry != null && !activeJournal.entries.Contains(entry))
                {
                    Destroy(child.gameObject);
                }
            }

            // Add a new text field on create to get started right away
            AddTextFieldOnTop();
            // Closes any media browser left open and clears activeImageField before the first
            // entry is edited.
            CloseMediaBrowser();

            // Non-event users never load, so initialLoadCompleted stays false and SaveJournal
            // refuses to save for them.
            if (LocalPlayer.IsEventUser)
            {
                LoadJournal();
            }

            // Room leaving closes the journal, which also saves it when a load has completed.
            RoomController.instance.OnRoomLeaving += CloseJournal;
            CloseJournal();
        }

        /// <summary>
        /// Escape closes the journal in any rig; CloseJournal returns at once when nothing is open.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                CloseJournal();
            }
        }

        /// <summary>
        /// Destroys the cached textures this instance owns and removes the room-leaving handler
        /// that Start added.
        /// </summary>
        private void OnDestroy()
        {
            ClearImageCache();
            RoomController.instance.OnRoomLeaving -= CloseJournal;
        }
        #endregion

        #region Open/Close Journal Methods
        /// <summary>
        /// Open state is read from the panels' active flags, not from a stored field.
        /// </summary>
        public void ToggleJournal()
        {
            if (!IsOpen)
            {
                OpenJournal();
            }
            else
            {
                CloseJournal();
            }
        }

        /// <summary>
        /// Shows the panel for the current rig and hides the other. In VR the player menu is
        /// closed; on screen the menu hotkey is disabled. Then it reloads the journal unless a save
        /// is still unconfirmed after the first load.
        /// </summary>
        public void OpenJournal()
        {

            if (!LocalPlayer.IsEventUser)
            {
                Debug.Log("Won't open Journal, User is not an Event User");
                return;
            }

            // The rig is checked here and again in CloseJournal, so a rig switch while open can
            // change whether hotkeys are re-enabled.
            if (rigManager.CurrentRigType == SpacesPlayerRigType.VR)
            {
                if (inWorldJournalPanel != null)
                {
                    inWorldJournalPanel.SetActive(true);
                }
                onScreenJournalPanel.SetActive(false);
                PlayerMenu.Instance.Close();
            }
            else
            {
                if (inWorldJournalPanel != null)
                {
                    inWorldJournalPanel.SetActive(false);
                }
                onScreenJournalPanel.SetActive(true);
                Singleton<HotkeyManager>.Instance.DisableMenuHotkey();
            }

            // We want this called after disabling menu hotkey, because this may disable hotkey
            if (activeJournal == null)
            {
                // Assumes journals has at least one element, which Start provides.
                activeJournal = journals[0];
            }

            // reload journal entries when open; while a save is unconfirmed the local content is newer
            if (!journalModifiedSinceLastSave || !initialLoadCompleted)
            {
                LoadJournal();
            }
        }


        /// <summary>
        /// Saves and hides both panels. The media browser is closed first so an image entry without
        /// an image is deleted and not saved as an empty image.
        /// </summary>
        public void CloseJournal()
        {
            if (!IsOpen)
            {
                return;
            }

            CloseMediaBrowser();

            // Before the first load completes the content on screen may not be the user's journal,
            // so no save is attempted.
            if (initialLoadCompleted && activeJournal != null)
            {
                SaveJournal();
            }

            if (inWorldJournalPanel != null)
            {
                inWorldJournalPanel.SetActive(false);
            }

            onScreenJournalPanel.SetActive(false);

            // State here is VR when we get here, so we don't want to enable hotkeys because
            // journal was opened in VR with disabled hotkeys
            if (rigManager.CurrentRigType != SpacesPlayerRigType.VR)
            {
                // Mirrors OpenJournal, which only disables the menu hotkey outside VR.
                Singleton<HotkeyManager>.Instance.EnableMenuHotkey();
            }

        }
        #endregion

        #region Save/Load Journal Methods

        /// <summary>
        /// Turns activeJournal into JSON and sends it through the platform client. It returns the
        /// request, or null when nothing is sent because there is no journal, no completed load or
        /// no change.
        /// </summary>
        public PlatformRequest SaveJournal()
        {
            if (activeJournal == null)
            {
                Debug.LogError("No active journal to save");
                return null;
            }

            // Prevents an empty journal created in Start from overwriting the stored one before
            // the stored one has arrived.
            if (!initialLoadCompleted)
            {
                Debug.LogError("Journal not yet loaded, skipping save");
                return null;
            }

            SerializableJournal saveData = new SerializableJournal();
            saveData.title = activeJournal.title;

            // Entries are kept in insertion order, so they are sorted by sibling index to match
            // what the user sees. For example, a text entry added below an image appears before it
            // in the hierarchy and so also in the saved JSON.
            activeJournal.entries.Sort((a, b) => a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex()));

            foreach (JournalEntry entry in activeJournal.entries)
            {
                SerializableJournalEntry element = new SerializableJournalEntry();
                // Types are checked in order; any other JournalEntry subtype is still added, with
                // null type and content, and the load loop skips it.
                if (entry is JournalTextField)
                {
                    element.type = "text";
                    element.content = (entry as JournalTextField).GetText();
                }
                else if (entry is JournalImageField)
                {
                    element.type = "image";
                    element.content = (entry as JournalImageField).GetImageID();
                }
                saveData.entries.Add(element);
            }

            // Pretty-printed; JsonUtility serializes only the public fields of the serializable
            // classes below.
            string json = JsonUtility.ToJson(saveData, true);

            // The server is only called when the serialized JSON differs from the last cached
            // JSON or an earlier save has not yet succeeded. The cache is updated before the
            // request completes, and journalModifiedSinceLastSave stays true until a save succeeds.
            if (!string.Equals(cachedJournalJson, json) || journalModifiedSinceLastSave)
            {
                // The cache and flag are set before the request finishes. If the request fails the
                // flag stays true, so the next SaveJournal resends and OpenJournal keeps the local
                // entries instead of reloading.
                cachedJournalJson = json;
                journalModifiedSinceLastSave = true;

                UnityAction<SpacesPlatformClient.ApiMessage> resultAction = (SpacesPlatformClient.ApiMessage msg) =>
                {
                    Debug.Log("Journal saved to Spaces Platform");
                    // Only success clears the flag; the error callback leaves it set.
                    journalModifiedSinceLastSave = false;
                };

                UnityAction<string> errorAction = (string errorMessage) =>
                {
                    Debug.LogError("Failed to save Journal to Spaces Platform: " + errorMessage);
                };

                // A null title is sent as "Journal" in the request, while the JSON itself keeps
                // the null title.
                return SpacesPlatformClient.instance.UpdateEventJournal(resultAction, errorAction, activeJournal.title == null ? "Journal" : activeJournal.title, json);
            }
            else
            {
                Debug.Log("Journal content unchanged, skipping save");
                return null;
            }
        }

        /// <summary>
        /// Two paths: replay the cached JSON when the first load is done and no save is pending, or
        /// request the journal from the platform client, whose callbacks rebuild the UI later.
        /// </summary>
        public void LoadJournal()
        {
            // RAM cache - fastest path
            if (initialLoadCompleted && !journalModifiedSinceLastSave && !string.IsNullOrEmpty(cachedJournalJson))
            {
                // Replaying the cache still destroys and rebuilds every entry object.
                Debug.Log("Using RAM cached journal (no changes since last save)");
                ProcessJournalJson(cachedJournalJson, "RAM Cache");
                return;
            }

            // Backend fetch
            Debug.Log("Loading journal from backend API...");

            // The backend result arrives through OnJournalLoadSuccess or OnJournalLoadFail.
            UnityAction<SpacesPlatformClient.ApiMessage> resultAction = OnJournalLoadSuccess;
            UnityAction<string> errorAction = OnJournalLoadFail;

            SpacesPlatformClient.instance.GetEventJournal(resultAction, errorAction);
        }

        /// <summary>
        /// Accepts the backend journal, stores its JSON as the cache and rebuilds the entries from
        /// it.
        /// </summary>
        private void OnJournalLoadSuccess(SpacesPlatformClient.ApiMessage apiMessage)
        {
            if (apiMessage != null && apiMessage.journal != null && apiMessage.journal.JSON != null)
            {
                Debug.Log("JOURNAL LOAD RECEIVED: " + apiMessage.journal.JSON);
            }

            // A missing or blank journal counts as a finished load, so the entries already on
            // screen stay and can be saved.
            if (apiMessage == null || apiMessage.journal == null || apiMessage.journal.JSON == null || apiMessage.journal.JSON == "")
            {
                Debug.Log("No journal found on the server");
                // The cache is left as it was, so the first save with any content sends a request.
                initialLoadCompleted = true; // mark complete even on blank
                return;
            }

            // Store JSON in RAM cache
            string json = apiMessage.journal.JSON;
            // The fetched JSON becomes the new baseline; an unchanged journal then skips the next
            // save.
            cachedJournalJson = json;
            journalModifiedSinceLastSave = false;

            ProcessJournalJson(json, "Backend API");
        }

        /// <summary>
        /// On a failed request the cache is used first, then a Journal.json file in
        /// persistentDataPath. When neither exists nothing is loaded and initialLoadCompleted is
        /// left as it was.
        /// </summary>
        private void OnJournalLoadFail(string errorMessage)
        {
            Debug.LogError("Failed to load journal from API: " + errorMessage);

            // Fallback to RAM cache if available
            if (!string.IsNullOrEmpty(cachedJournalJson))
            {
                // Replaying the cache marks the load complete, so saves are allowed again.
                Debug.Log("Falling back to RAM cached journal after API failure");
                ProcessJournalJson(cachedJournalJson, "RAM Cache (fallback)");
                return;
            }

            // Last resort: check local backup file
            string fileName = $"{"Journal"}.json";
            // Builds persistentDataPath + "/Journal.json".
            string filePath = Application.persistentDataPath + "/" + fileName;
            if (System.IO.File.Exists(filePath))
            {
                Debug.Log("Falling back to local journal file after API failure");
                LoadJournalFromLocalFile(filePath);
            }
        }

        /// <summary>
        /// Read or parse errors are logged and leave the journal as it was.
        /// </summary>
        private void LoadJournalFromLocalFile(string filePath)
        {
            try
            {
                string json = System.IO.File.ReadAllText(filePath);
                ProcessJournalJson(json, filePath);
            }
            catch (System.Exception e)
            {
                Debug.LogError("Failed to load journal from local file: " + e.Message);
            }
        }

        // Processes loaded JSON (cache or backend)
        private void ProcessJournalJson(string json, string source)
        {
            // Parses JSON into SerializableJournal, then replaces every entry object and the title
            // with the loaded ones. A parse exception returns before anything on screen changes.
            SerializableJournal loadedData;
            try
            {
                loadedData = JsonUtility.FromJson<SerializableJournal>(json);
                Debug.Log("Raw title field from deserialization: '" + loadedData.title + "'");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Failed to parse journal JSON from {source}: {e.Message}");
                return;
            }

            // Clear existing UI
            foreach (JournalEntry entry in activeJournal.entries)
            {
                // The old entries are destroyed only after parsing succeeds, so bad JSON never
                // empties the journal.
                Destroy(entry.gameObject);
            }
            activeJournal.entries.Clear();

            activeJournal.title = loadedData.title;
            if (inWorldMode)
            {
                inWorldTitleField.text = activeJournal.title;
            }
            else
            {
                titleField.text = activeJournal.title;
            }

            // Queued images from an earlier load point at fields that were just destroyed, so the
            // queue is emptied before new requests are added.
            pendingJournalImages.Clear();
            isLoadingJournalImages = false;

            // Rebuild entries
            for (int i = 0; i < loadedData.entries.Count; i++)
            {
                // Entries are rebuilt in saved order. Each new object is placed just before the
                // parent's last child, so the saved order is kept.
                var element = loadedData.entries[i];
                if (element.type == "text")
                {
                    AddTextFieldOnTop();

                    // SetupNewEntry appends to entries, so the last element is the field just
                    // created. The text goes both to the entry and to its input field, because the
                    // input field's change listener is what normally updates the entry.
                    var journalTextField = activeJournal.entries[activeJournal.entries.Count - 1] as JournalTextField;
                    journalTextField.SetText(element.content);
                    journalTextField.GetComponentInChildren<TMP_InputField>().text = element.content;
                }
                else if (element.type == "image")
                {
                    // Built directly instead of through SetupNewEntry, so loading an image entry
                    // never opens the media browser and does not add the entry twice.
                    GameObject newEntryObject = Instantiate(journalImageEntryPrefab, inWorldMode ? inWorldContentParent : contentParent);
                    SetupSiblingIndex(newEntryObject);
                    JournalEntry newEntry = newEntryObject.GetComponent<JournalEntry>();
                    activeJournal.entries.Add(newEntry);

                    var imageField = newEntry as JournalImageField;
                    imageField.SetImageID(element.content);

                    string mediaId = element.content;
                    // A texture already in this instance's cache is shown at once; all others wait
                    // in the queue.
                    if (imageCache.ContainsKey(mediaId))
                    {
                        imageField.SetImage(imageCache[mediaId]);
                        Debug.Log($"Using cached image: {mediaId}");
                    }
                    else
                    {
                        pendingJournalImages.Enqueue(new KeyValuePair<string, JournalImageField>(mediaId, imageField));
                    }
                }
            }

            // One runner empties the whole queue; when one is already running it picks up the new
            // items.
            if (pendingJournalImages.Count > 0 && !isLoadingJournalImages)
            {
                StartCoroutine(ProcessJournalImageQueue());
            }

            // Set after the rebuild; from now on SaveJournal may write to the server.
            initialLoadCompleted = true;
            Debug.Log($"Journal loaded from: {source}");
        }

        /// <summary>
        /// Loads queued images one at a time. Each download must report success or failure before
        /// the next starts, so images appear in the order they were queued.
        /// </summary>
        private IEnumerator ProcessJournalImageQueue()
        {
            isLoadingJournalImages = true;
            try
            {
                // The cache is checked again because an earlier item with the same media id may
                // have filled it.
                while (pendingJournalImages.Count > 0)
                {
                    var kvp = pendingJournalImages.Dequeue();
                    string mediaId = kvp.Key;
                    JournalImageField imageField = kvp.Value;

                    if (imageCache.ContainsKey(mediaId))
                    {
                        imageField.SetImage(imageCache[mediaId]);
                        Debug.Log($"Using cached image during processing: {mediaId}");
                    }
                    else
                    {
                        Debug.Log($"Loading journal image: {mediaId}");
                        bool done = false;
                        // Started as a separate coroutine, and the flag set by either callback
                        // ends the wait below.
                        StartCoroutine(LoadImageContent(mediaId, (Texture2D tex) =>
                        {
                            imageField.SetImage(tex);
                            Debug.Log($"Successfully loaded journal image: {mediaId}");
                            done = true;
                        }, () =>
                        {
                            Debug.LogWarning($"Failed to load journal image: {mediaId}");
                            done = true;
                        }));
                        // If LoadImageContent calls neither callback, the queue stops here.
                        yield return new WaitUntil(() => done);
                    }
                }
            }
            finally
            {
                // Cleared in finally so a later load can start a new runner once the loop ends.
                isLoadingJournalImages = false;
            }

            Debug.Log("Finished loading all journal images");
        }
        #endregion

        /// <summary>
        /// Out-of-range indexes only log; the entries already on screen are not rebuilt for the new
        /// journal.
        /// </summary>
        public void SwitchActiveJournal(int index)
        {
            if (index >= 0 && index < journals.Count)
            {
                activeJournal = journals[index];
            }
            else
            {
                Debug.LogError("Invalid journal index");
            }
        }

        /// <summary>
        /// Creates an empty text entry, places it before the parent's last child and registers it
        /// in activeJournal.entries.
        /// </summary>
        public void AddTextFieldOnTop()
        {
            // The scroll input manager is refreshed after the new input field exists, so it can
            // pick up that field.
            GameObject newEntryObject = Instantiate(journalTextEntryPrefab, inWorldMode ? inWorldContentParent : contentParent);
            SetupSiblingIndex(newEntryObject);
            if (inWorldMode) inWorldScrollRectInputManager.RefreshInputFields();
            else scrollRectInputManager.RefreshInputFields();
            SetupNewEntry(newEntryObject);
        }
        public void AddImageFieldOnTop() { AddImageFieldOnTop(false); }
        /// <summary>
        /// For screenshots the media browser is not opened, because the image id comes from the
        /// screenshot.
        /// </summary>
        public JournalImageField AddImageFieldOnTop(bool isScreenShot = false)
        {
            GameObject newEntryObject = Instantiate(journalImageEntryPrefab, inWorldMode ? inWorldContentParent : contentParent);
            SetupSiblingIndex(newEntryObject);
            SetupNewEntry(newEntryObject, !isScreenShot);

            return newEntryObject.GetComponent<JournalImageField>();
        }

        /// <summary>
        /// Only one screenshot routine runs at a time; a second request while one is pending only
        /// logs a warning.
        /// </summary>
        public void AddScreenshotOnTop()
        {
            if (insertScreenShotCoroutine == null)
            {
                insertScreenShotCoroutine = StartCoroutine(InsertScreenshotRoutine(null));
            }
            else
            {
                Debug.LogWarning("InsertScreenShot is already running");
            }
        }

        /// <summary>
        /// Moves the object to last, then one place back, so it sits just before the previous last
        /// child. Example: with children A, B, F the new N goes to index 3, then to 2, giving A, B,
        /// N, F. A lone child stays at 0.
        /// </summary>
        private void SetupSiblingIndex(GameObject newEntryObject)
        {
            newEntryObject.transform.SetAsLastSibling();
            if (newEntryObject.transform.GetSiblingIndex() != 0)
            {
                newEntryObject.transform.SetSiblingIndex(newEntryObject.transform.GetSiblingIndex() - 1);
            }
        }

        /// <summary>
        /// Creates a text entry at the sibling index entryAbove had, which shifts entryAbove and
        /// everything after it one place later.
        /// </summary>
        public void AddTextFieldBelow(JournalEntry entryAbove)
        {
            int index = entryAbove.transform.GetSiblingIndex();
            GameObject newEntryObject = Instantiate(journalTextEntryPrefab, inWorldMode ? inWorldContentParent : contentParent);
            // Example: with entryAbove at index 2, the new object takes index 2 and entryAbove
            // moves to 3.
            newEntryObject.transform.SetSiblingIndex(index);
            if (inWorldMode) inWorldScrollRectInputManager.RefreshInputFields();
            else scrollRectInputManager.RefreshInputFields();

            SetupNewEntry(newEntryObject);
        }
        /// <summary>
        /// Same placement as AddTextFieldBelow; for screenshots the media browser is skipped and
        /// the caller sets the image.
        /// </summary>
        public JournalImageField AddImageFieldBelow(JournalEntry entryAbove, bool isScreenShot = false)
        {
            int index = entryAbove.transform.GetSiblingIndex();
            GameObject newEntryObject = Instantiate(journalImageEntryPrefab, inWorldMode ? inWorldContentParent : contentParent);
            newEntryObject.transform.SetSiblingIndex(index);

            SetupNewEntry(newEntryObject, !isScreenShot);
            return newEntryObject.GetComponent<JournalImageField>();
        }
        /// <summary>
        /// Registers the entry in activeJournal.entries and wires it to its type: text entries copy
        /// every input change into the entry, and image entries open the media browser unless told
        /// not to.
        /// </summary>
        private void SetupNewEntry(GameObject newEntryObject, bool openMediaBrowserForImages = true)
        {
            JournalEntry newEntry = newEntryObject.GetComponent<JournalEntry>();
            activeJournal.entries.Add(newEntry);

            if (newEntry is JournalTextField)
            {
                // Without this listener SetText is never called for typed text, and SaveJournal
                // would read stale text.
                newEntry.GetComponentInChildren<TMP_InputField>().onValueChanged.AddListener((text) => { (newEntry as JournalTextField).SetText(text); });
            }
            else if (newEntry is JournalImageField)
            {
                if (openMediaBrowserForImages)
                {
                    OpenMediaBrowser(newEntry as JournalImageField);
                }
            }

        }

        /// <summary>
        /// The id is set on the field when the image is chosen, so closing the media browser while
        /// the image downloads keeps the entry. With no active image field nothing happens.
        /// </summary>
        public void SetImageContent(string mediaObjectID)
        {
            // Without an active field the chosen media id is dropped.
            if (activeImageField == null)
            {
                Debug.LogError("No active image field to set image for");
                return;
            }

            // Check if image is already cached
            if (imageCache.ContainsKey(mediaObjectID))
            {
                activeImageField.SetImage(imageCache[mediaObjectID]);
                activeImageField.SetImageID(mediaObjectID);
                Debug.Log($"Using cached image for SetImageContent: {mediaObjectID}");
                return;
            }

            // The field is copied to a local, because activeImageField is cleared when the media
            // browser closes, which may happen before the download ends.
            JournalImageField imageField = activeImageField;
            imageField.SetImageID(mediaObjectID);
            // On failure the id stays set, so the entry is kept and saved even without a texture.
            StartCoroutine(LoadImageContent(mediaObjectID,
                (Texture2D texture) =>
                {
                    // The field is captured when the download starts, so the texture goes to the
                    // entry it was chosen for.
                    imageField.SetImage(texture);
                    Debug.Log("Texture loaded successfully!");
                },
                () =>
                {
                    Debug.LogWarning("Failed to load texture!");
                }
            ));
        }

        /// <summary>
        /// Same guard as AddScreenshotOnTop, with the new image placed relative to entryAbove.
        /// </summary>
        public void AddScreenshotBelow(JournalEntry entryAbove)
        {
            if (insertScreenShotCoroutine == null)
            {
                insertScreenShotCoroutine = StartCoroutine(InsertScreenshotRoutine(entryAbove));
            }
            else
            {
                Debug.LogWarning("InsertScreenShot is already running");
            }
        }

        /// <summary>
        /// Non-null while a screenshot insert is in progress; the routine clears it when it ends.
        /// </summary>
        private Coroutine insertScreenShotCoroutine = null;
        private IEnumerator InsertScreenshotRoutine(JournalEntry entryAbove)
        {
            // The sibling index is read before the journal closes; -1 means no entry was given.
            int index = entryAbove != null ? entryAbove.transform.GetSiblingIndex() : -1;
            // Closing saves the journal and hides it so the panel is not in the screenshot.
            CloseJournal();
            string mediaObjectID = null;
            // The callback stores the id; if it is never called the id stays null and the new
            // entry is cleared below.
            yield return StartCoroutine(ScreenshotController.instance.ScreenshotSequence((string id) =>
            {
                mediaObjectID = id;
            }, false));

            // Reopening can start a reload, which rebuilds the entries before the index below is
            // used.
            OpenJournal();
            // Wait one frame for content size to update before adding new item, otherwise position is incorrect
            yield return null;

            if (index < 0)
            {
                // With no entry given the index becomes the last child of the current parent.
                index = (inWorldMode ? inWorldContentParent : contentParent).childCount - 1;
            }

            // Assumes the index is still valid after the reopen; a child without a JournalEntry
            // sends control to AddImageFieldOnTop.
            var entryAtIndex = (inWorldMode ? inWorldContentParent : contentParent).GetChild(index).GetComponent<JournalEntry>();

            if (entryAtIndex != null)
            {
                activeImageField = AddImageFieldBelow(entryAtIndex, true);
            }
            else
            {
                activeImageField = AddImageFieldOnTop(true);
            }

            // SetImageContent writes to activeImageField, which was just set to the new entry.
            if (mediaObjectID != null)
            {
                SetImageContent(mediaObjectID);
            }
            else
            {
                activeImageField = null;
                Debug.LogError("Failed to get screenshot media ID");
            }
            // If the routine stops before this line, the field stays set and later screenshot
            // requests are refused.
            insertScreenShotCoroutine = null;
        }

        /// <summary>
        /// Removes the entry from the journal and destroys its object. CloseMediaBrowser passes
        /// false so it is not called again from inside itself.
        /// </summary>
        public void DeleteEntry(JournalEntry entry, bool closeMediaBrowser = true)
        {
            if (closeMediaBrowser)
            {
                CloseMediaBrowser();
            }


            // Removed from the list first so a save before the destroy finishes does not include
            // it.
            activeJournal.entries.Remove(entry);

            if (entry is JournalTextField)
            {
                entry.GetComponentInChildren<TMP_InputField>().onValueChanged.RemoveListener((text) => { (entry as JournalTextField).SetText(text); });
            }

            Destroy(entry.gameObject);
        }


        /// <summary>
        /// Only the model title changes; the title input fields are not updated here.
        /// </summary>
        public void SetTitle(string title)
        {
            if (activeJournal != null)
            {
                activeJournal.title = title;
            }
            else
            {
                Debug.LogError("No active journal to set title for");
            }
        }

        #region Media Browser

        /// <summary>
        /// Stores the entry that will receive the chosen image, shows the browser of the current
        /// mode limited to jpg and png, and on screen disables hotkeys and rig input while it is
        /// open.
        /// </summary>
        private void OpenMediaBrowser(JournalImageField activeImageField)
        {
            this.activeImageField = activeImageField;

            (inWorldMode ? inWorldMediaBrowser : mediaBrowser).SetActive(true);
            MediaController.MediaType[] filter = new MediaController.MediaType[] { MediaController.MediaType.jpg, MediaController.MediaType.png };
            (inWorldMode ? inWorldMediaFilter : mediaFilter).SetFilterValue(filter);

            if (SpacesRigManager.Instance.CurrentRigType != SpacesPlayerRigType.VR)
            {
                Singleton<HotkeyManager>.Instance.DisableHotkeysAndRig();
            }
        }

        /// <summary>
        /// Hides the browser, deletes an image entry that never received an id, clears
        /// activeImageField and on screen restores hotkeys and rig input.
        /// </summary>
        public void CloseMediaBrowser()
        {
            // if mediaBrowser is not active skip to prevent errors from appearing in other methods
            if (!(inWorldMode ? inWorldMediaBrowser : mediaBrowser).activeInHierarchy)
            {
                return;
            }

            // did we end up opening, but not setting any image
            if (activeImageField != null)
            {
                // Null and empty ids both count as no image chosen.
                if (activeImageField.GetImageID() == null || activeImageField.GetImageID() == "")
                {
                    // False stops DeleteEntry from calling CloseMediaBrowser again while the
                    // browser is still active.
                    DeleteEntry(activeImageField, false);

                }

            }

            this.activeImageField = null;

            (inWorldMode ? inWorldMediaBrowser : mediaBrowser).SetActive(false);

            if (SpacesRigManager.Instance.CurrentRigType != SpacesPlayerRigType.VR)
            {
                Singleton<HotkeyManager>.Instance.EnableHotkeysAndRig();
            }
        }

        /// <summary>
        /// Coroutine that gives a texture for a media id: from the cache, or by asking the platform
        /// client for the file URL and downloading it. Exactly one callback runs, except when the
        /// URL request never completes.
        /// </summary>
        public IEnumerator LoadImageContent(string mediaObjectID, Action<Texture2D> CallbackOnSuccess, Action CallbackOnFail)
        {
            // Check cache first
            if (imageCache.TryGetValue(mediaObjectID, out Texture2D cachedTexture))
            {
                Debug.Log("Using cached texture for: " + mediaObjectID);
                CallbackOnSuccess?.Invoke(cachedTexture);
                yield break;
            }

            Debug.Log("Starting to load image: " + mediaObjectID);

            // fetch media url
            string url = null;
            // No error callback is passed; a failed request leaves url null and is handled below.
            var urlRequest = SpacesPlatformClient.instance.GetMediaURL((msg) =>
            {
                url = msg.media_file_url;
            }, null, mediaObjectID);
            // Waits on the request itself, so it continues even when the success callback never
            // runs.
            yield return new WaitUntil(() => urlRequest.isDone);

            if (url == null)
            {
                Debug.LogWarning("Failed to retrieve backend URL for media object: " + mediaObjectID);
                CallbackOnFail.Invoke();
                yield break;
            }

            // now proceed to fetch the content and set the texture
            // UniTask can't be awaited from the coroutine, so poll a flag instead
            bool isDone = false;
            Texture2D result = null;
            // The continuation sets the flag and result, and the coroutine polls the flag each
            // frame.
            MediaController.GetRemoteTexture(url).ContinueWith(texture =>
            {
                isDone = true;
                result = texture;
            });

            yield return new WaitUntil(() => isDone);

            if (result != null)
            {
                // Each downloaded texture is kept, so later loads of the same id skip the network;
                // ClearImageCache destroys them.
                imageCache[mediaObjectID] = result;
                CallbackOnSuccess?.Invoke(result);
            }
            else
            {
                Debug.LogError("Failed to load texture: Task completed but no result or error was returned");
                CallbackOnFail?.Invoke();
            }
        }

        // Clear cache when needed (call this when journal is destroyed or to free memory)
        public void ClearImageCache()
        {
            // Destroys the textures, so image fields still showing a cached texture lose it.
            foreach (var texture in imageCache.Values)
            {
                Destroy(texture);
            }
            imageCache.Clear();
            Debug.Log("Image cache cleared");
        }

        #endregion

        #region XR

        /// <summary>
        /// Starts editing a text entry. On screen it blocks hotkeys and rig input; in VR it shows
        /// the keyboard with the field's placeholder and text and hooks confirm and key presses to
        /// the entry and its input field.
        /// </summary>
        public void OnTextFieldFocusStart(JournalTextField textField)
        {
            // Any open entry menus are closed before editing starts.
            JournalMenuInteraction.CloseAllMenus();

            if (SpacesRigManager.Instance.CurrentRigType != SpacesPlayerRigType.VR)
            {
                Singleton<HotkeyManager>.Instance.DisableHotkeysAndRig();
            }
            else
            {
                // Returns early in VR when there is no field or no keyboard in the scene.
                if (textField == null) return;
                if (xrKeyboard == null) return;


                var inputField = textField.GetComponentInChildren<TMP_InputField>();


                if (inputField.enabled && textField != null)
                {
                    xrKeyboard.gameObject.SetActive(true);
                    xrKeyboard.PlaceholderText = inputField.placeholder.GetComponent<TextMeshProUGUI>().text;
                    xrKeyboard.Text = inputField.text;
                    // Listeners are added on each focus; OnTextFieldFocusEnd removes every
                    // listener, so focus end must follow focus start.
                    xrKeyboard.OnConfirm.AddListener((s) => { textField.SetText(s); });
                    xrKeyboard.OnConfirm.AddListener((s) => { inputField.text = s; });

                    // On each key press the field shows the keyboard's current text followed by
                    // the first label of the pressed key.
                    xrKeyboard.OnKeyPress.AddListener((a, b, c) =>
                    {
                        textField.SetText(xrKeyboard.Text + a.Config.Labels[0]);
                    });
                    xrKeyboard.OnKeyPress.AddListener((a, b, c) =>
                    {
                        inputField.text = xrKeyboard.Text + a.Config.Labels[0];
                    });
                }
            }
        }

        /// <summary>
        /// Ends text editing: on screen it restores hotkeys and rig input, and in VR it removes
        /// every keyboard listener and hides the keyboard.
        /// </summary>
        public void OnTextFieldFocusEnd(JournalTextField textField)
        {
            // While the media browser is open, its own close restores the hotkeys, so nothing is
            // changed here.
            if ((inWorldMode ? inWorldMediaBrowser : mediaBrowser).activeInHierarchy)
            {
                // Swap out hack so that focus will still be enabled
                return;
            }

            // The null check comes after the media browser check, so a null field still returns
            // early while the browser is open.
            if (textField == null) return;

            if (SpacesRigManager.Instance.CurrentRigType != SpacesPlayerRigType.VR)
            {
                Singleton<HotkeyManager>.Instance.EnableHotkeysAndRig();
            }
            else
            {
                // RemoveAllListeners also removes any listeners other code added to the keyboard.
                xrKeyboard.OnConfirm.RemoveAllListeners();
                xrKeyboard.OnKeyPress.RemoveAllListeners();
                xrKeyboard.gameObject.SetActive(false);
            }

        }

        /// <summary>
        /// VR only: the keyboard edits the in-world title, updating the journal title and the field
        /// on confirm and on each key press.
        /// </summary>
        public void OnXRTitleFieldFocusStart()
        {
            if (SpacesRigManager.Instance.CurrentRigType != SpacesPlayerRigType.VR)
            {
                return;
            }
            xrKeyboard.gameObject.SetActive(true);
            xrKeyboard.PlaceholderText = inWorldTitleField.placeholder.GetComponent<TextMeshProUGUI>().text;
            xrKeyboard.Text = inWorldTitleField.text;
            // Listeners from this method are removed only by OnXRTitleFieldFocusEnd.
            xrKeyboard.OnConfirm.AddListener((s) => { SetTitle(s); });
            xrKeyboard.OnConfirm.AddListener((s) => { inWorldTitleField.text = s; });

            xrKeyboard.OnKeyPress.AddListener((a, b, c) =>
            {
                SetTitle(xrKeyboard.Text + a.Config.Labels[0]);
            });
            xrKeyboard.OnKeyPress.AddListener((a, b, c) =>
            {
                inWorldTitleField.text = xrKeyboard.Text + a.Config.Labels[0];
            });
        }

        /// <summary>
        /// Removes every keyboard listener and hides the keyboard; outside VR it does nothing.
        /// </summary>
        public void OnXRTitleFieldFocusEnd()
        {
            if (SpacesRigManager.Instance.CurrentRigType != SpacesPlayerRigType.VR)
            {
                return;
            }

            xrKeyboard.OnConfirm.RemoveAllListeners();
            xrKeyboard.OnKeyPress.RemoveAllListeners();
            xrKeyboard.gameObject.SetActive(false);
        }

        // for inspector button
        public async void DownloadPDF()
        {
            // Saves first so the export covers the latest content, then fetches the PDF export and
            // writes it to a path the user chooses.
            Debug.Log("<color=red>Download PDF</color>");
            // Ensure that we download the lastest version
            var saveRequest = SaveJournal();
            // SaveJournal returns null when nothing was sent, and then there is nothing to wait
            // for.
            if (saveRequest != null)
            {
                await UniTask.WaitUntil(() => saveRequest.isDone);
            }

            // Ayncronouely wait working file on the server
            await UniTask.WaitForSeconds(0.1f);
            // The export request only has an error callback; the outcome is read from the request
            // below.
            var fetchRequest = SpacesPlatformClient.instance.GetEventJournalExport((error) =>
            {
                Debug.LogError("Error downloading Journal PDF: " + error);
            });

            await UniTask.WaitUntil(() => fetchRequest.isDone);

            // On a failed request nothing is written and only the error callback has logged.
            if (fetchRequest.result == UnityWebRequest.Result.Success)
            {
                byte[] pdfData = fetchRequest.webRequest.downloadHandler.data;

                var content_dispoistion = fetchRequest.webRequest.GetResponseHeader("Content-Disposition");
                Debug.Log("Fetched Journal PDF, content_disposition: " + content_dispoistion);

                // Takes the filename from Content-Disposition. Example: attachment;
                // filename="notes.pdf" splits on ';', the trimmed part filename="notes.pdf" is
                // found, the text after '=' has its quotes removed, giving notes.pdf. A missing
                // header or part gives null.
                var filename = content_dispoistion?.Split(';').ToList().Find((part) => part.Trim().StartsWith("filename="))
                    ?.Split('=')[1].Replace("\"", "").Trim();
                Debug.Log("Fetched Journal PDF, filename: " + filename);

                // A null or empty filename makes the dialog suggest "document".
                var binpath = await GetSaveFilePath(filename);

                // An empty path means the dialog was cancelled, so nothing is written.
                if (string.IsNullOrEmpty(binpath))
                {
                    return;
                }

                // Writes the raw response bytes and replaces any existing file at that path.
                System.IO.File.WriteAllBytes(binpath, pdfData);
            }
        }

        /// <summary>
        /// Shows a save dialog limited to pdf files on a thread-pool thread and returns the chosen
        /// path.
        /// </summary>
        private async UniTask<string> GetSaveFilePath(string name)
        {
            return await UniTask.RunOnThreadPool(() =>
            {
                var extensions = new[] { new SFB.ExtensionFilter("PDF Files", "pdf") };
                return SFB.StandaloneFileBrowser.SaveFilePanel("SavePDF", "", name != null && name != "" ? name : "document", extensions);
            });
        }
        #endregion

        /// <summary>
        /// Save format for JsonUtility, which needs [Serializable] and public fields.
        /// </summary>
        [Serializable]
        private class SerializableJournal
        {
            public string title;
            /// <summary>
            /// Initialized so a new save starts with an empty list; the load loop reads Count
            /// directly.
            /// </summary>
            public List<SerializableJournalEntry> entries = new List<SerializableJournalEntry>();
        }

        [Serializable]
        private class SerializableJournalEntry
        {
            /// <summary>
            /// "text" or "image"; content is the entry text or the image's media id.
            /// </summary>
            public string type;
            public string content;
        }

    }
}
