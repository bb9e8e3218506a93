/*
 * Keeps the scrollable list of modifiable objects in step with the runtime editor. Each add
 * registers the object with the editor and instantiates a list entry under contentParent. Each
 * remove destroys that entry and deletes the object from the editor. Entries are tracked per
 * object in objectInfoDict, which Awake creates. It can also report the root objects of a scene
 * that carry ModifiableObject.
 */
using Battlehub.RTCommon;
using System.Collections.Generic;
using Melritec.Spaces.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    public class ModifiableObjectList : Singleton<ModifiableObjectList>
    {
        [SerializeField] ModifiableObjectListEntry listEntryPrefab;
        [SerializeField] Transform contentParent;
        [SerializeField] GameObject viewport;
        private Dictionary<ModifiableObject, ModifiableObjectListEntry> objectInfoDict;

        protected override void Awake()
        {
            // The dictionary is created after base.Awake; the null-conditional add and the null
            // check in RemoveModifiableObject allow for it not existing yet.
            base.Awake();
            objectInfoDict = new Dictionary<ModifiableObject, ModifiableObjectListEntry>();
        }

        public void AddModifiableObject(ModifiableObject modObject)
        {
            //Register with RTEditor
            IOC.Resolve<IRTE>().RegisterCreatedObjects(new GameObject[] { modObject.gameObject }, false);

            //Create list entry
            CreateObjectListEntry(modObject);
        }

        public void RemoveModifiableObject(ModifiableObject modObject)
        {
            // Skips objects that were never listed or whose entry is already destroyed; the editor
            // delete below still runs in both cases.
            if (objectInfoDict != null && objectInfoDict.ContainsKey(modObject) && objectInfoDict[modObject] != null)
            {
                var listEntry = objectInfoDict[modObject].gameObject;
                //remove object from hierarchy
                objectInfoDict.Remove(modObject);
                // Destroy is deferred to the end of the frame, after which the entry's OnDestroy
                // removes its listeners.
                Destroy(listEntry);
            }

            //deregister with RTEditor
            IOC.Resolve<IRTE>().Delete(new GameObject[] { modObject.gameObject });
        }

        private void CreateObjectListEntry(ModifiableObject modObject)
        {
            // The prefab must be a ModifiableObjectListEntry whose parent, contentParent, carries
            // the ToggleGroup that Init registers with.
            ModifiableObjectListEntry listEntry = Instantiate(listEntryPrefab, contentParent);
            listEntry.name = modObject.gameObject.name;
            listEntry.Init(modObject);
            // A second add for the same object throws here, after its entry has already been
            // instantiated.
            this.objectInfoDict?.Add(modObject, listEntry);

            ScrollRect scroll = GetComponent<ScrollRect>();
            // A vertical normalized position of 1 is the top, so each new entry scrolls the list
            // to the top.
            scroll.verticalNormalizedPosition = 1f;
        }

        //function to find all top level ModifiableObject within a scene
        public List<GameObject> FindModifiableObjects(Scene scene)
        {
            // Only root objects are checked, so ModifiableObjects nested under another object are
            // not returned.
            GameObject[] rootObjects = scene.GetRootGameObjects();
            List<ModifiableObject> exposedObjects = new List<ModifiableObject>();
            List<GameObject> exposedObjectGameobjects = new List<GameObject>();

            // Iterate through the root objects to find exposed objects in scene
            foreach (GameObject rootObject in rootObjects)
            {
                ModifiableObject exposedObject = rootObject.GetComponent<ModifiableObject>();
                if (exposedObject)
                {
                    exposedObjectGameobjects.Add(rootObject);
                }
            }

            return exposedObjectGameobjects;
        }
    }
}
