/*
 * Makes a scene object editable through the runtime editor and lists it in the shared
 * ModifiableObjectList UI. Start subscribes to gamemode changes, editor selection, transform
 * changes and delete signals, then registers with the list. The list creates a
 * ModifiableObjectListEntry that calls SetListEntry back here. OnDestroy undoes those
 * subscriptions and unregisters. Selecting the object in the editor requests Fusion state
 * authority and highlights its entry, and losing authority clears the editor selection. Gizmo and
 * collider helpers fit boxes around child renderer bounds.
 */
using System.Linq;
using Battlehub.RTCommon;
using Fusion;
using Pritatec;
using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces
{
    [SelectionBase]
    [RequireComponent(typeof(ExposeToEditor))]
    public class ModifiableObject : MonoBehaviour, IStateAuthorityChanged
    {
        /// <summary>
        /// Starts false and is set only through ToggleInteractability, which ToggleState calls with
        /// true in Edit mode and false otherwise.
        /// </summary>
        public bool isModifiable { get; private set; }
        /// <summary>
        /// Looked up in Start, including inactive objects, when not assigned; OnDestroy uses it
        /// without a null check.
        /// </summary>
        ModifiableObjectList modList;
        private ModifiableObjectListEntry listEntry;
        public ModifiableObjectListEntry ListEntry
        {
            get { return listEntry; }
        }

        /// <summary>
        /// Calls GetComponent on every access, so it is null when no WorkspaceObject is attached;
        /// SetLocked, OnTransformChanged and AddBoxCollider dereference it.
        /// </summary>
        public WorkspaceObject WorkspaceObject
        {
            get { return GetComponent<WorkspaceObject>(); }
        }

        private IRTE runtimeEditor;
        private IRuntimeObjects m_object;

        private ExposeToEditor exposeToEditor;
        /// <summary>
        /// Caches the component on first access; RequireComponent on the class makes sure one
        /// exists.
        /// </summary>
        private ExposeToEditor GetExposeToEditor
        {
            get
            {
                if (exposeToEditor == null)
                {
                    this.exposeToEditor = GetComponent<ExposeToEditor>();
                }
                return this.exposeToEditor;
            }
        }

        public Interactable Interactable
        {
            get { return GetComponent<Interactable>(); }
        }

        //rt: runtime editor
        private void Awake()
        {
            bool success = gameObject.TryGetComponent(out ExposeToEditor editor);
            Debug.Log($"ExposeToEditor: {success.ToString()}");
            // Start and OnDestroy read the Object service from this editor reference.
            this.runtimeEditor = IOC.Resolve<IRTE>();
        }

        private void Start()
        {
            if (!modList)
                modList = FindObjectOfType<ModifiableObjectList>(true);
            // Must be matched by the removal in OnDestroy, or the GamemodeManager instance keeps
            // calling into a destroyed component.
            GamemodeManager.Instance.OnGamemodeChanged += ToggleState;
            GetExposeToEditor.Selected.AddListener(OnSelected);
            GetExposeToEditor.Unselected.AddListener(OnUnselected);
            
            // The Object service can be null, so the subscription is conditional and OnDestroy
            // repeats the same check.
            if (runtimeEditor.Object != null)
            {
                runtimeEditor.Object.TransformChanged += OnTransformChanged;
            }

            if (TryGetComponent(out Deletable deletable))
            {
                deletable.OnForwardDelete += OnForwardDelete;
            }

            // Stored in m_object so OnDestroy unsubscribes from exactly the instance subscribed to
            // here.
            m_object = IOC.Resolve<IRTE>().Object;
            if (m_object != null) m_object.MarkAsDestroyedChanged += OnForwardDelete;
            
            // Runs last. The list registers this GameObject with the editor and builds the entry,
            // whose Init calls SetListEntry on this object.
            modList.AddModifiableObject(this);
        }

        /// <summary>
        /// Handler for Deletable.OnForwardDelete, which passes no arguments.
        /// </summary>
        private void OnForwardDelete()
        {
            MediaController.Instance.DestroyModifiableObject(this);
        }
        /// <summary>
        /// MarkAsDestroyedChanged reports any editor object, so this acts only when the object is
        /// this GameObject.
        /// </summary>
        private void OnForwardDelete(ExposeToEditor obj)
        {
            if (obj.gameObject != this.gameObject) return;
            
            MediaController.Instance.DestroyModifiableObject(this);
        }

        private void OnDestroy()
        {
            // Removing from the list destroys the entry and deletes the GameObject from the
            // editor.
            modList.RemoveModifiableObject(this);

            GamemodeManager.Instance.OnGamemodeChanged -= ToggleState;
            GetExposeToEditor?.Selected.RemoveListener(OnSelected);
            GetExposeToEditor.Unselected.RemoveListener(OnUnselected);
            
            if (runtimeEditor.Object != null)
            {
                runtimeEditor.Object.TransformChanged -= OnTransformChanged;
            }

            if (TryGetComponent(out Deletable deletable))
            {
                deletable.OnForwardDelete -= OnForwardDelete;
            }

            if (m_object == null) return;
            m_object.MarkAsDestroyedChanged -= OnForwardDelete;

        }

        /// <summary>
        /// Only Edit mode makes the object modifiable; every other mode clears the flag.
        /// </summary>
        protected void ToggleState(GamemodeManager.Gamemode mode)
        {
            if (mode == GamemodeManager.Gamemode.Edit)
            {
                ToggleInteractability(true);
            }
            else
            {
                ToggleInteractability(false);
            }
        }

        /// <summary>
        /// With null, each renderer flips on its own, so mixed states stay mixed; a value forces
        /// every child renderer to it.
        /// </summary>
        protected void ToggleView(bool? isVisible = null)
        {
            var renderers = base.gameObject.GetComponentsInChildren<Renderer>();

            if (renderers != null)
            {
                foreach (Renderer ren in renderers)
                {
                    if (isVisible.HasValue) ren.enabled = isVisible.Value;
                    else ren.enabled = !ren.enabled;
                }
            }
        }

        public void ToggleInteractability(bool state)
        {
            isModifiable = state;
        }

        public void OnSelected(ExposeToEditor obj)
        {
            // Selecting takes Fusion state authority so this client can change the networked
            // object, and highlights the list row.
            GetComponent<NetworkObject>()?.RequestStateAuthority();
            //UI element selection in Hierarchy
            listEntry?.SetSelected(true);
        }

        public void OnUnselected(ExposeToEditor obj)
        {
            // Releases authority on unselect so other clients can take it.
            GetComponent<NetworkObject>()?.ReleaseStateAuthority();

            //UI element deselection in Hierarchy
            listEntry?.SetSelected(false);
        }

        public void SetHidden(bool state)
        {
        }

        /// <summary>
        /// Writes the lock toggle's value into the WorkspaceObject.
        /// </summary>
        public void SetLocked(bool state)
        {
            this.WorkspaceObject.mediumIsInteractable = state;
        }

        public void SetListEntry(ModifiableObjectListEntry entry)
        {
            listEntry = entry;
        }

        /// <summary>
        /// Only a loss of authority is acted on; gaining it is ignored.
        /// </summary>
        public void StateAuthorityChanged()
        {
            //Act on (negative) changes
            NetworkObject networkObject = GetComponent<NetworkObject>();
            if (networkObject != null)
            {
                if (!networkObject.HasStateAuthority)
                {
                    Debug.Log("StateAuthority lost, clear selection.", this);
                    //Deselect if we're in selection state
                    if (IOC.Resolve<IRTE>().Selection.objects != null && IOC.Resolve<IRTE>().Selection.objects.Contains(gameObject))
                    {
                        // Replaces the whole selection with an empty array, not only this object,
                        // whenever this object was part of it.
                        IOC.Resolve<IRTE>().Selection.objects = new UnityEngine.Object[] { };
                    }
                }
            }
        }

        /// <summary>
        /// TransformChanged fires for every editor object; only this object's changes copy its
        /// localScale into mediaObjectScale.
        /// </summary>
        private void OnTransformChanged(ExposeToEditor rteObject)
        {
            if (rteObject != GetExposeToEditor) return;

            if (rteObject.GetComponent<WorkspaceObject>().workspaceObjectId == this.WorkspaceObject.workspaceObjectId)
            {
                this.WorkspaceObject.mediaObjectScale = rteObject.transform.localScale;
            }
        }

        /// <summary>
        /// Forwarded only when an Interactable is attached.
        /// </summary>
        public void InteractabilityChanged(bool state)
        {
            if (Interactable != null)
            {
                Debug.Log("Setting interactable state to: " + state + " for "+gameObject.name, this);
                Interactable.IsInteractable = state;
            }
        }
        
        /// <summary>
        /// Off by default; enable in the inspector to draw the bound gizmos.
        /// </summary>
        public bool showBoundGizmos = false;
        /// <summary>
        /// Draws a blue box around each non-sprite child renderer, then a yellow box around their
        /// union.
        /// </summary>
        public void OnDrawGizmos()
        {
            if (!showBoundGizmos) return;
            
            Renderer[] renderers = GetComponentsInChildren<Renderer>();
            if (renderers != null)
            {
                foreach (Renderer renderer in renderers)
                {
                    if (renderer is not SpriteRenderer)
                    {
                        Gizmos.matrix = Matrix4x4.identity;    
                        Gizmos.color = Color.blue;
                        Bounds visualB = renderer.bounds;
                        // Extents are half sizes, so doubling gives the full box size.
                        Gizmos.DrawWireCube(visualB.center, visualB.extents * 2);
                    }
                }
                
                Bounds combinedVisualBounds = new Bounds();
                Bounds combinedColliderBounds = new Bounds();
                // With a single renderer the blue box already shows it, so the union is drawn only
                // for two or more. The union starts from renderers[0] rather than an empty Bounds,
                // which would stretch the box to include the world origin.
                if (renderers.Length > 1)
                {
                    combinedVisualBounds = renderers[0].bounds;
                    for (int i = 1; i < renderers.Length; i++)
                    {
                        //skip sprites
                        if (renderers[i] is SpriteRenderer) continue;
                        
                        combinedVisualBounds.Encapsulate(renderers[i].bounds);
                    }
                    Gizmos.matrix = Matrix4x4.identity;
                    Gizmos.color = Color.yellow;
                    Gizmos.DrawWireCube(combinedVisualBounds.center, combinedVisualBounds.extents * 2);
                }
            }
        }

        /// <summary>
        /// Callable from the component's context menu.
        /// </summary>
        [ContextMenu("RecalculateCollider")]
        public void RecalculateCollider()
        {
            // With zero or one renderer nothing changes.
            Renderer[] renderers = MediaController.GetRenderers(this.gameObject);
            Bounds combinedVisualBounds = new Bounds();
            if (renderers.Length > 1)
            {
                combinedVisualBounds = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++)
                {
                    //skip sprites
                    if (renderers[i] is SpriteRenderer) continue;
                        
                    combinedVisualBounds.Encapsulate(renderers[i].bounds);
                }

                if (TryGetComponent<BoxCollider>(out BoxCollider boxCollider))
                {
                    // The world-space center is converted to local space, and the world-space
                    // bounds size is assigned as the collider size.
                    boxCollider.center = this.transform.InverseTransformPoint(combinedVisualBounds.center);
                    boxCollider.size = combinedVisualBounds.extents * 2;
                }
            }
        }

        [ContextMenu("AddBoxCollider")]
        public void AddBoxCollider()
        {
            // Adds a new BoxCollider on each call, even if one exists. Only glb media get fitted;
            // other types keep the default size.
            var boxCol = this.gameObject.AddComponent<BoxCollider>();
            
            // Set the center and size of the box collider based on the bounding box of the mesh
            if (WorkspaceObject.mediaObjectType == MediaController.MediaType.glb)
            {
                Bounds meshBounds = MediaController.CalculateLocalBounds(this.gameObject);
                boxCol.center = this.transform.InverseTransformPoint(meshBounds.center);
                // Divides the world size by the x scale to get a local size: a world size of 4 at
                // scale 2 gives 2. The x scale is used for every axis.
                boxCol.size = meshBounds.extents * 2 / this.transform.localScale.x;    
            }
        }
    }
}
