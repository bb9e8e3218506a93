using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace Pritatec
{
    /// <summary>
    /// Base for anything a controller can hover; subclasses add grab, press or pull behaviour and
    /// may override the far-interaction default.
    /// </summary>
    public class Interactable : MonoBehaviour
    {
        [HideInInspector]
        public Rigidbody connectedRigidbody;
        /// <summary>
        /// Higher values win when several interactables compete; the tooltip's "only one" means a
        /// single winner, not a single instance.
        /// </summary>
        [Header("Interactable Settings")]
        [Tooltip("The higher the earlier. There can be only one.")]
        [FormerlySerializedAs("grabPriority")]
        public int interactionPriority;

        /// <summary>
        /// False still allows hover callbacks; only grab and press paths check it.
        /// </summary>
        [Tooltip("Can this object be grabbed / interacted with? Not-interactables will still be hovered.")]
        [SerializeField]
        private bool isInteractable = true;
        /// <summary>
        /// Per-instance override for whether this interactable accepts far interaction
        /// (rays/particles/hover/press/grab). Lives on the base class so any group
        /// component (BaseGrabbable, Pressable, future toggles) inherits it. Defaults
        /// to <see cref="FarInteractionMode.Auto"/>, which picks based on the object's
        /// type (group types default to Enabled, basic Interactable defaults to Disabled).
        /// </summary>
        [Tooltip("Auto: BaseGrabbable enabled, plain Interactable disabled. Override with Enabled/Disabled.")]
        [SerializeField]
        private FarInteractionMode farInteractionMode = FarInteractionMode.Auto;

        /// <summary>
        /// Auto must stay 0 so that serialized data with no stored value resolves to the
        /// type-derived default.
        /// </summary>
        public enum FarInteractionMode
        {
            Auto = 0,
            Enabled = 1,
            Disabled = 2
        }

        /// <summary>
        /// True if this interactable currently participates in far interaction. Resolves
        /// the configured <see cref="FarInteractionMode"/>, falling back to type-derived
        /// default in <see cref="AllowFarInteractionByDefault"/> for <c>Auto</c>.
        /// </summary>
        public bool AllowFarInteraction
        {
            get
            {
                switch (farInteractionMode)
                {
                    case FarInteractionMode.Enabled:  return true;
                    case FarInteractionMode.Disabled: return false;
                    default:                          return AllowFarInteractionByDefault;
                }
            }
            // Assigning through the property never restores Auto; after any set, the type default
            // no longer applies.
            set => farInteractionMode = value ? FarInteractionMode.Enabled : FarInteractionMode.Disabled;
        }

        /// <summary>
        /// Default behavior when <see cref="farInteractionMode"/> is
        /// <see cref="FarInteractionMode.Auto"/>. <see cref="BaseGrabbable"/> types opt in,
        /// other group components (e.g. <see cref="Pressable"/>) opt in by overriding;
        /// the basic <see cref="Interactable"/> stays opt-out.
        /// </summary>
        protected virtual bool AllowFarInteractionByDefault =>
            this is BaseGrabbable;

        /// <summary>
        /// Invoked when <see cref="IsInteractable"/> changes value. Used internally to drive
        /// teardown of in-flight interactions (e.g. a Pressable currently pressed should spring
        /// back to its rest position when the flag flips to false).
        /// </summary>
        public event Action OnIsInteractableChanged;

        /// <summary>
        /// The change event fires only on a real transition, so repeated assignments of the same
        /// value do not re-trigger teardown in listeners.
        /// </summary>
        public bool IsInteractable
        {
            get => isInteractable;
            set
            {
                if (isInteractable == value) return;
                isInteractable = value;
                OnIsInteractableChanged?.Invoke();
            }
        }

        [Tooltip("Is this object hovered by one (or both) controllers?")]
        private bool isHovered;
        public bool IsHovered { get => isHovered; set => isHovered = value; }

        [Tooltip("The interactor acting on this Interactable")]
        public SYLERIX_Controller interactor; // The SYLERIXController that is acting on this Interactable

        [Tooltip("The interactor touching this Interactable")]
        public SYLERIX_Controller touchingInteractor; // The SYLERIXController that is touching this Interactable

        [Tooltip("The audio source component for this Interactable")]
        public AudioSource audioSource;
        /// <summary>Delegate for when this Interactable is interacted by an interactor</summary>
        public delegate void ControllerInteraction(SYLERIX_Controller controller, Interactable interactable);
        
        /// <summary>Event for when a controller starts hovering over this Interactable</summary>
        public event ControllerInteraction OnHoverStart;
        /// <summary>Event for when a controller stops hovering over this Interactable</summary>
        public event ControllerInteraction OnHoverEnd;
        
        [Tooltip("Event for when a controller starts hovering over this Interactable")]
        public UnityEvent OnHoverStartEvent;
        [Tooltip("Event for when a controller stops hovering over this Interactable")]
        public UnityEvent OnHoverEndEvent;
        
        /// <summary>
        /// Fields assigned in the inspector win; lookups run only for unassigned ones. The
        /// rigidbody may sit on a parent, as with a handle on a hinged body.
        /// </summary>
        protected virtual void Awake()
        {
            if (audioSource == null)
            {
                audioSource = GetComponent<AudioSource>();
            }

            if (connectedRigidbody == null)
            {
                connectedRigidbody = GetComponentInParent<Rigidbody>();
            }
        }

        /// <summary>
        /// The UnityEvent is invoked without a null check, so it relies on Unity's serializer
        /// having created it.
        /// </summary>
        internal virtual void OnControllerHoverStart(SYLERIX_Controller controller)
        {
            OnHoverStart?.Invoke(controller, this);
            OnHoverStartEvent.Invoke();
        }

        internal virtual void OnControllerHoverEnd(SYLERIX_Controller controller)
        {
            OnHoverEnd?.Invoke(controller, this);
            OnHoverEndEvent.Invoke();
        }
    }
}
