/*
 * Keeps a static registry of WorkspaceObjects by id and a baseline snapshot of their properties.
 * Saving serialises the baseline to JSON and posts it to the platform. Loading fetches a container
 * and recreates each object through MediaController. The dirty check compares live properties
 * against the baseline, which is renewed by saving, MarkClean and registering persisted objects,
 * and emptied by RestoreContainer. Instance holds the first controller, and later ones destroy
 * their GameObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using global::Spaces.Common;
using Melritec.Spaces.Customization;
using Melritec.Spaces.Utils;
using Melritec.Spaces.Platform;

namespace Melritec.Spaces
{
    /// <summary>
    /// An object which manages workspace creation, persistence and loading
    /// </summary>
    public class WorkspaceController : MonoBehaviour
    {
        /// <summary>
        /// Wraps the list because JsonUtility needs an object, not a bare list, at the top level.
        /// </summary>
        public class WorkspaceContainer
        {
            [SerializeField] public List<WorkspaceObjectProperties> data;
            public WorkspaceContainer(List<WorkspaceObjectProperties> data)
            {
                this.data = data;
            }
        }

        /// <summary>
        /// Stores the workspaceId by which which saved session get's loaded. 
        /// Needs to be set prior to entering the game play area.
        /// </summary>
        public string workspaceIdentifier;
        public string saveFile;
        public string savePath;
        /// <summary>
        /// True from posting a snapshot until either the success or the failure callback runs.
        /// </summary>
        public bool IsSaving { get; private set; }
        public static WorkspaceController Instance;

        /// <summary>
        /// Stores all WorkspaceObjects by their workspace object id
        /// </summary>
        public static Dictionary<uint, WorkspaceObject> workspaceObjectsById;

        /// <summary>
        /// The baseline the dirty check compares against. Being static, it is shared by all
        /// instances.
        /// </summary>
        public static Dictionary<uint, WorkspaceObjectProperties> propertiesById;

        public static event Action OnWorkspacesListUpdated;

        private void Awake()
        {
            // A duplicate destroys its GameObject but the rest of Awake still runs, and the shared
            // dictionary is created only when it is null.
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
            }

            if (workspaceObjectsById == null)
            {
                workspaceObjectsById = new Dictionary<uint, WorkspaceObject>();
            }
        }

  
        public void Save() 
        {
            SaveOnline();
        }
        /// <summary>
        /// Uses Newtonsoft with indentation instead of JsonUtility. It also replaces the baseline,
        /// so a dump counts as a save for the dirty check.
        /// </summary>
        [ContextMenu("DumpJSON (NewtonSoft)")]
        public void DumpJSON()
        {
            Debug.Log("WorkspacesController: Save Snapshot Online");
            if (string.IsNullOrEmpty(workspaceIdentifier))
            {
                Debug.LogWarning("Not in a Workspace");
                return;
            }
            UpdateWorkspaceObjectsById();
            UpdatePropertiesById();
            Debug.Log(string.Format("{0} objects to serialize found.", propertiesById.Count));
            string json = JsonConvert.SerializeObject(new WorkspaceContainer(propertiesById.Values.ToList()),Formatting.Indented);
            Debug.Log("==== JSON Snapshot ====");
            Debug.Log(json);
            Debug.Log("=======================");
        }
        public void SaveOnline()
        {
            Debug.Log("WorkspacesController: Save Snapshot Online");
            if (string.IsNullOrEmpty(workspaceIdentifier))
            {
                Debug.LogWarning("Not in a Workspace");
                return;
            }
            // Moderators and participants may save only when the customization settings allow it
            // for their role.
            if (LocalPlayer.IsEventModerator && !CustomizationLoader.Instance.customizationSetting.allowSaveWorkspaceForModerators)
            {
                Debug.Log("Saving Workspace not allowed for Event Moderators.");
                return;
            }
            if (LocalPlayer.IsEventParticipant && !CustomizationLoader.Instance.customizationSetting.allowSaveWorkspaceForParticipants)
            {
                Debug.Log("Saving Workspace not allowed for Event Participants.");
                return;
            }
            UpdateWorkspaceObjectsById();
            // The old baseline is kept because UpdatePropertiesById replaces the reference rather
            // than changing the dictionary.
            Dictionary<uint, WorkspaceObjectProperties> previousProperties = propertiesById;
            UpdatePropertiesById();
            Debug.Log(string.Format("{0} objects to serialize found.", propertiesById.Count));
            // The baseline is refreshed before the upload and put back if the post fails.
            string json = JsonUtility.ToJson(new WorkspaceContainer(propertiesById.Values.ToList()));
            InfoPopup infoPopup = FindObjectOfType<InfoPopup>();
            IsSaving = true;
            SpacesPlatformClient.instance.PostWorkspaceSnapshot((msg) =>
            {
                IsSaving = false;
                infoPopup.ShowText("Workspace saved.", 3f);
                LogMessageCallback(msg.message);
                // After a successful upload, every registered object counts as persisted and the
                // workspace as clean.
                foreach(WorkspaceObject worko in workspaceObjectsById.Values)
                {
                    worko.isPersisted = true;
                }
                isDirty = false;
                FindObjectOfType<WorkspaceSyncer>()?.SetSavedAt();
            }, (string msg) =>
            {
                IsSaving = false;
                // Restoring the old baseline keeps unsaved changes detectable as dirty.
                propertiesById = previousProperties;
                infoPopup.ShowText("Workspace saving failed!", 3f);
                LogMessageCallback(msg);
            },
            workspaceIdentifier,
            json);
        }

        public void LoadOnline()
        {
            Debug.Log("WorkspacesController: Load Snapshot Online");
            SpacesPlatformClient.instance.GetWorkspaceSnapshot((container) =>
            {
                Debug.Log("WorkspacesController: Got Snapshot data, restoring objects");
                RestoreContainer(container);
            }, (string msg) =>
            {
                Debug.Log("WWWCallback message: " + msg);
            },
            workspaceIdentifier);
        }

        public void LogMessageCallback(string msg)
        {
            Debug.Log("WWWCallback message: " + msg);
        }
        /// <summary>
        /// First drops entries whose objects were destroyed, since a destroyed Unity object
        /// compares equal to null. Then it adds scene objects whose id is not yet present. With two
        /// objects sharing an id, only the first one found is kept.
        /// </summary>
        public void UpdateWorkspaceObjectsById()
        {
            List<uint> idsToRemove = new List<uint>();
            foreach (uint key in workspaceObjectsById.Keys)
            {
                if (workspaceObjectsById[key] == null) idsToRemove.Add(key);
            }
            foreach (uint id in idsToRemove)
            {
                workspaceObjectsById.Remove(id);
            }
            foreach (WorkspaceObject wo in GameObject.FindObjectsOfType<WorkspaceObject>())
            { 
                if (!workspaceObjectsById.ContainsKey(wo.workspaceObjectId)) workspaceObjectsById.Add(wo.workspaceObjectId, wo);
            }
        }
        /// <summary>
        /// Gets data about the current WorkspaceObject states.
        /// </summary>
        public void UpdatePropertiesById()
        {
            // A new dictionary each time, so references held elsewhere, as in SaveOnline, keep the
            // earlier snapshot.
            propertiesById = new Dictionary<uint, WorkspaceObjectProperties>();

            foreach (uint key in workspaceObjectsById.Keys)
            {
                propertiesById[key] = workspaceObjectsById[key].GetProperties();
            }
        }

        /// <summary>
        /// Updates the cached properties and sets the workspace to dirty false.
        /// </summary>
        public void MarkClean()
        {
            UpdatePropertiesById();
            isDirty = false;
        }

        /// <summary>
        /// Restores the state of the WorkspaceObjects from the provided WorkspacesContainer.
        /// </summary>
        public void RestoreContainer(WorkspaceContainer container)
        {
            // Both registries are replaced before restoring, so the duplicate check below only
            // finds ids added to workspaceObjectsById during this loop.
            workspaceObjectsById = new Dictionary<uint, WorkspaceObject>();
            propertiesById = new Dictionary<uint, WorkspaceObjectProperties>();
            foreach (WorkspaceObjectProperties properties in container.data)
            {
                if (workspaceObjectsById.ContainsKey(properties.id))
                {
                    Debug.LogWarning("Object with SpacesNetworkIdentity " + properties.id + " already exits");
                    continue;
                }
                // A failing entry is logged and skipped so the remaining objects still load.
                try
                {
                    RestoreObject(properties);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        static void RestoreObject(WorkspaceObjectProperties props)
        {
            Debug.Log("Restore WorkspacesObject ID: " + props.id);
            if (propertiesById == null) propertiesById = new Dictionary<uint, WorkspaceObjectProperties>();
            MediaController.Instance.CreateWorkspaceObject(props,true);
        }

        /// <summary>
        /// Random.Range with ints excludes its upper bound, so ids fall in 0 to 268435454. A new id
        /// is drawn until one is free, and with no registry the first draw is returned.
        /// </summary>
        public uint GetNewUniqueId()
        {
            uint workspaceObjectId = (uint)UnityEngine.Random.Range(0, 268435455);
            while (workspaceObjectsById!= null && workspaceObjectsById.ContainsKey(workspaceObjectId))
            {
                workspaceObjectId = (uint)UnityEngine.Random.Range(0, 268435455);
            }
            return workspaceObjectId;
        }

        /// <summary>
        /// The first object registered under an id wins. Persisted objects also enter the baseline
        /// so loading them does not mark the workspace dirty. New objects stay out of it, so the
        /// count check reports dirty.
        /// </summary>
        public void RegisterWorkspaceObject(WorkspaceObject wo)
        {
            if (!workspaceObjectsById.ContainsKey(wo.workspaceObjectId))
            {
                workspaceObjectsById.Add(wo.workspaceObjectId, wo);
                if (wo.isPersisted)
                {
                    if (propertiesById == null) propertiesById = new Dictionary<uint, WorkspaceObjectProperties>();
                    propertiesById[wo.workspaceObjectId] = wo.GetProperties();
                    Debug.Log("--- Registered Object: -----\n" + JsonUtility.ToJson(propertiesById[wo.workspaceObjectId]));
                }

            }
        }
        /// <summary>
        /// Any active whiteboard focus is turned off first. The baseline entry stays, so the object
        /// counts then differ and the workspace reads as dirty.
        /// </summary>
        public void UnregisterWorkspaceObject(WorkspaceObject wo)

        {
            WhiteboardFocusManager fman = wo.GetComponentInChildren<WhiteboardFocusManager>(true);
            if (fman != null && fman.isFocusActive)
            { 
                fman.focusManager.DisableFocus(); 
            }
            workspaceObjectsById.Remove(wo.workspaceObjectId);
        }
        /// <summary>
        /// Checks if changes bewtween WorkspaceObjects exits compared to last save or load
        /// </summary>
        private bool isDirty = false;
        private Coroutine dirtyCheckRoutine;
        /// <summary>
        /// Returns a cached dirty result at once. Otherwise it starts at most one background check
        /// and returns false for now, so a polling caller sees true on a later call.
        /// </summary>
        public bool WorkspaceIsDirty()
        {
            if (string.IsNullOrEmpty(workspaceIdentifier)) return false;
            if (isDirty) return true;
            if (dirtyCheckRoutine == null)
            {
                dirtyCheckRoutine = StartCoroutine(DirtyCheckRoutine(true));
            }
            return false;
        }
        /// <summary>
        /// Each call starts its own routine, which is not tracked in dirtyCheckRoutine.
        /// </summary>
        public void WorkspaceIsDirtyAsync(Action<bool> callback)
        {
            StartCoroutine(DirtyCheckRoutine(true, callback));
        }
        public IEnumerator DirtyCheckRoutine(bool throttle = false, Action<bool> callback = null)
        {
            if (string.IsNullOrEmpty(workspaceIdentifier))
            {
                isDirty = false;
                dirtyCheckRoutine = null;
                if (callback != null) callback(isDirty);
                yield break;
            }
            UpdateWorkspaceObjectsById();
            // Throttling yields a frame here and after each object, spreading the GetProperties
            // calls over frames.
            if (throttle) yield return null;
            // && binds tighter than ||, so a missing baseline or any count difference marks the
            // workspace dirty. For example, five registered objects against four saved entries is
            // dirty.
            if (workspaceObjectsById != null && propertiesById == null || workspaceObjectsById.Count != propertiesById.Count)
            {
                Debug.LogWarning("Workspace Is Dirty! (Object Count)", gameObject);
                isDirty = true;
                dirtyCheckRoutine = null;
                if (callback != null) callback(isDirty);
                yield break;
            }
            // ToList copies the values because the registry can change while this routine yields.
            foreach (WorkspaceObject wo in workspaceObjectsById.Values.ToList())
            {
                if (wo == null) continue;
                // Relies on WorkspaceObjectProperties.Equals, so the first object missing from the
                // baseline or differing from it ends the check as dirty.
                if (!propertiesById.ContainsKey(wo.workspaceObjectId) || !wo.GetProperties().Equals(propertiesById[wo.workspaceObjectId]))
                {
                    Debug.LogWarning("Workspace Is Dirty! (" + wo.name + ")", wo.gameObject);
                    if (propertiesById.ContainsKey(wo.workspaceObjectId)) Debug.Log("--- Saved: -----\n" + JsonUtility.ToJson(propertiesById[wo.workspaceObjectId]));
                    Debug.Log("--- Current: ---\n" + JsonUtility.ToJson(wo.GetProperties()) + "\n------");
                    isDirty = true;
                    dirtyCheckRoutine = null;
                    if (callback != null) callback(isDirty);
                    yield break;
                }
                if (throttle) yield return null;
            }
            Debug.Log("Workspace is clean, no changes found.");
            isDirty = false;
            // The clean path waits one more frame before clearing the handle and calling back.
            yield return null;
            dirtyCheckRoutine = null;
            if (callback != null) callback(isDirty);
        }
    }
}
