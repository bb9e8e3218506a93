/*
 * Chooses one visual effect for an interactable from its state and applies it to a list of
 * renderers. The order of precedence is grabbed, then hovered (split by whether the object is
 * interactable), then marked; with none of these the effect is cleared. The choice is re-run on
 * the interactable's hover events, on grab and release events when it is a Grabbable, and on every
 * mark or unmark call. Highlight effects go to a Highlighting component that is added when first
 * needed, and outline effects use an Outline component found or added on each renderer's
 * GameObject. An empty renderer list is filled with every renderer in this object's hierarchy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pritatec
{
    [RequireComponent(typeof(Interactable))]
    public class HighlightController : MonoBehaviour
    {
        [Tooltip(
            "A list of meshes to highlight. These meshes may not be on the same GameObject as this script. If empty this object and all its child objects will be highlighted."
        )]
        [SerializeField]
        private List<Renderer> highlightedMeshes = new List<Renderer>();

        [Tooltip("The configuration for the highlighting effect.")]
        public HighlightingEffectConfiguration config;

        /// <summary>
        /// Only exposed through DisableFarInteractionHighlight; nothing here reads it.
        /// </summary>
        [Tooltip("Disable the far-interaction hover highlight (the emission tint SYLERIX_FarHoverVisual applies while the far ray hovers this object). Near-hover, grab and marked effects are unaffected. Objects without a HighlightController always get the far tint.")]
        [SerializeField]
        private bool disableFarInteractionHighlight = false;

        public bool DisableFarInteractionHighlight => disableFarInteractionHighlight;

        private Highlighting highlighting;
        private List<Outline> outlineList;
        /// <summary>
        /// Serialized, so an object can start marked; Awake applies it. OnDisable resets it.
        /// </summary>
        [SerializeField] private bool isMarked = false;
        /// <summary>
        /// When set, replaces the marked effect's configured color.
        /// </summary>
        private Color? markedColorOverride = null;
        public bool IsMarked => isMarked;
        public Color? MarkedColorOverride => markedColorOverride;

        private Interactable interactable;

        private BaseGrabbable grabbable;

        /// <summary>
        /// Awake, OnEnable and UpdateEffect can each be the first to run, so each of them checks
        /// this guard.
        /// </summary>
        private bool isInitialized = false;

        private void Awake()
        {
            if (!isInitialized) { Initialize(); }
            UpdateEffect();
        }
        /// <summary>
        /// The renderer list is filled only when it is empty, so a list set in the inspector is
        /// kept.
        /// </summary>
        private void Initialize()
        {
            if (highlightedMeshes.Count == 0)
            {
                highlightedMeshes.AddRange(GetAllRenderersInChildren(gameObject));
            }

            Interactable = GetComponent<Interactable>();
            isInitialized = true;
        }
        /// <summary>
        /// Walks the hierarchy depth-first, parent before children. Inactive children are included,
        /// because enumerating a transform yields all of its children.
        /// </summary>
        public List<Renderer> GetAllRenderersInChildren(GameObject gameObject)
        {
            List<Renderer> allRenderers = new List<Renderer>();

            // Get the Renderer component on this GameObject
            Renderer rendererComponent = gameObject.GetComponent<Renderer>();
            if (rendererComponent != null)
            {
                allRenderers.Add(rendererComponent);
            }

            // Recursively get Renderer components from child GameObjects
            foreach (Transform child in gameObject.transform)
            {
                List<Renderer> childRenderers = GetAllRenderersInChildren(child.gameObject);
                allRenderers.AddRange(childRenderers);
            }

            return allRenderers;
        }


        /// <summary>
        /// Setting this also sets Grabbable by casting; Grabbable is null when the interactable is
        /// not a Grabbable.
        /// </summary>
        private Interactable Interactable
        {
            get { return interactable; }
            set
            {
                interactable = value;
                Grabbable = interactable as Grabbable;
            }
        }
        private BaseGrabbable Grabbable
        {
            get { return grabbable; }
            set
            {
                grabbable = value;
            }
        }

        private void OnEnable()
        {
            if (!isInitialized) { Initialize(); }

            // Grab and release events are hooked only for Grabbables; hover events are hooked for
            // every interactable.
            if (Grabbable)
            {
                Grabbable.OnGrabbed += UpdateListener;
                Grabbable.OnReleased += UpdateListener;
            }

            Interactable.OnHoverStart += UpdateListener;
            Interactable.OnHoverEnd += UpdateListener;

        }

        private void OnDisable()
        {
            if (Grabbable)
            {
                Grabbable.OnGrabbed -= UpdateListener;
                Grabbable.OnReleased -= UpdateListener;
            }

            Interactable.OnHoverStart -= UpdateListener;
            Interactable.OnHoverEnd -= UpdateListener;

            // Disabling drops the mark and its color, so enabling the object again does not bring
            // the mark back.
            isMarked = false;
            markedColorOverride = null;
            ClearEffect();
        }

        /// <summary>
        /// With no override to drop, marking an already-marked object triggers no update.
        /// </summary>
        public void MarkObject()
        {
            // Wenn Override wegfaellt, soll der Marked-Effekt mit dem Config-Default neu aufgebaut werden
            // (z.B. far-hover-gruen) -> Effekt auch updaten, wenn isMarked schon true ist.
            bool hadOverride = markedColorOverride.HasValue;
            markedColorOverride = null;
            if (!IsMarked)
            {
                 isMarked = true;
                 UpdateEffect();
            }
            else if (hadOverride)
            {
                 UpdateEffect();
            }
        }

        /// <summary>
        /// Always refreshes, so a new color takes effect even if the object is already marked.
        /// </summary>
        public void MarkObject(Color color)
        {
            markedColorOverride = color;
            if (!IsMarked)
            {
                 isMarked = true;
            }
            UpdateEffect();
        }

        /// <summary>
        /// Clears any color override even when the object is not marked.
        /// </summary>
        public void UnmarkObject()
        {
            markedColorOverride = null;
            if (IsMarked)
            {
                isMarked = false;
                UpdateEffect();
            }
        }

        private void UpdateListener(SYLERIX_Controller controller, Interactable interactable)
        {
            UpdateEffect();
        }

        /// <summary>
        /// Builds the effect from the current state, so any caller can trigger it without passing
        /// the reason.
        /// </summary>
        private void UpdateEffect()
        {
            if (!isInitialized) { Initialize(); }
            
            // Do not apply effects if disabled or object is inactive
            if (!enabled) return;
            // Checks only this object's own active flag, not whether its parents are active.
            if (!gameObject.activeSelf) return;

            // Grabbed comes first, so a held object shows the grab effect even while it is hovered
            // or marked.
            if (Grabbable != null && Grabbable.IsGrabbed)
            {
                ApplyEffectCase(config.GrabbedSettings);
            }
            else if (Interactable.IsHovered)
            {
                if (Interactable.IsInteractable)
                {
                    ApplyEffectCase(config.hoveredInteractableSettings);
                }
                else
                {
                    ApplyEffectCase(config.hoveredNotInteractableSettings);
                }
            }
            else if (isMarked)
            {
                // EffectCase is a struct, so this is a copy and the override never changes the
                // configuration asset. An override on an effect of type None has no effect.
                HighlightingEffectConfiguration.EffectCase markedCase = config.markedSettings;
                if (markedColorOverride != null)
                {
                    if (markedCase.effectType == HighlightingEffectConfiguration.EffectType.Outline)
                    {
                        markedCase.outlineConfig.defaultColor = markedColorOverride.Value;
                    }
                    else if (markedCase.effectType == HighlightingEffectConfiguration.EffectType.Highlight)
                    {
                        markedCase.highlightConfig.highlightColor = markedColorOverride.Value;
                    }
                }
                ApplyEffectCase(markedCase);
            }
            else
            {
                ClearEffect();
            }
        }

        /// <summary>
        /// The mesh list is copied into the Highlighting component only when it is created, so
        /// later changes to highlightedMeshes do not reach it.
        /// </summary>
        private void ApplyAndActivateHighlight(HighlightingEffectConfiguration.HighlightConfig highlightConfig)
        {
            if (highlighting == null)
            {
                highlighting = gameObject.AddComponent<Highlighting>();
                highlighting.highlightedMeshes = highlightedMeshes.ToArray();
            }
            highlighting.UpdatePropertiesAndActivateHighlight(highlightConfig);
        }

        /// <summary>
        /// Builds the outline list the first time it is needed, then enables each outline and
        /// applies the settings.
        /// </summary>
        private void ApplyAndActivateOutline(HighlightingEffectConfiguration.OutlineConfig cfgOutline)
        {
            if (outlineList == null)
            {
                UpdateOutlineList();
            }
            if (outlineList != null)
            {
                foreach (var outline in outlineList)
                {
                    outline.enabled = true;
                }
            }
            foreach (var outline in outlineList)
            {
                outline.UpdatePropertiesAndActivateOutline(cfgOutline);
            }
        }

        /// <summary>
        /// Clears first, so switching between highlight and outline never leaves both showing.
        /// </summary>
        private void ApplyEffectCase(HighlightingEffectConfiguration.EffectCase effectCase)
        {
            ClearEffect();
            if (effectCase.effectType == HighlightingEffectConfiguration.EffectType.Highlight)
            {
                ApplyAndActivateHighlight(effectCase.highlightConfig);
            }
            else if (effectCase.effectType == HighlightingEffectConfiguration.EffectType.Outline)
            {
                ApplyAndActivateOutline(effectCase.outlineConfig);
            }
        }

        /// <summary>
        /// Building the list here adds an Outline to every renderer that has none, then disables
        /// it, so clearing also prepares the outlines.
        /// </summary>
        public void ClearEffect()
        {
            if (outlineList == null)
            {
                UpdateOutlineList();
            }
            if (outlineList != null)
            {
                foreach (var outline in outlineList)
                {
                    outline.enabled = false;
                }
            }
            highlighting?.HighlightConnectedMeshes(false);
        }

        /// <summary>
        /// Rebuilds the list from scratch. An existing Outline is reused, and a new one is added
        /// only where none exists.
        /// </summary>
        public void UpdateOutlineList()
        {
            outlineList = new List<Outline>();
            for (int i = 0; i < highlightedMeshes.Count; i++)
            {
                var outlineComponent = highlightedMeshes[i].gameObject.GetComponent<Outline>();
                if (outlineComponent != null)
                {
                    outlineList.Add(outlineComponent);
                }
                else
                {
                    outlineList.Add(highlightedMeshes[i].gameObject.AddComponent<Outline>());
                }
            }
        }
    }
}
