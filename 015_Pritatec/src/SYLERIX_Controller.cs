using System;
using UnityEngine;

namespace Pritatec
{
	/// <summary>
	/// Base class for the controller-side interaction logic: it dispatches button events, tracks
	/// the touched interactable, and decides when to grab and release. Subclasses supply the input
	/// values.
	/// </summary>
	public abstract class SYLERIX_Controller : MonoBehaviour
	{
		/// <summary>The velocity of the controller in m/s</summary>
		public abstract Vector3 Velocity { get; }
		/// <summary>The angular velocity of the controller in rad/s</summary>
		public abstract Vector3 AngularVelocity { get; }
		
		/// <summary>The direction of the Touchpad or Joystick</summary>
		public abstract Vector2 GetAxis { get; }
		
		/// <summary>Whether the controller is the right hand controller</summary>
		public abstract bool isRight { get; }
		
		/// <summary>Whether the controller is the Oculus Rift controller</summary>
		public abstract bool isRift { get; }

		/// <summary>Whether the controller is the local player's controller</summary>
		public bool isLocal { get { return true; } }

		/// <summary>Whether the trigger is pressed and was pressed down within the grace time</summary>
		public bool isWithinTriggerDownGraceTime { get { return TriggerPressed && Time.time - triggerDownTime < grabPositiveGraceTime; } }

		/// <summary>Whether the grip is pressed and was pressed down within the grace time</summary>
		public bool isWithinGripDownGraceTime { get { return GripPressed && Time.time - gripDownTime < grabPositiveGraceTime; } }

		[Tooltip("Allow grabbing on contact after trigger or grip button for pressed for this time.")]
		public float grabPositiveGraceTime = 0.5f;

		/// <summary>Whether the object is grabbed soon after touch ended.</summary>
		public bool isWithinGrabNegativeGraceTime { get { return graceTouchedInteractable != null && Time.time - lastTouchedTime < grabNegativeGraceTime; } }
		public float grabNegativeGraceTime = 0.1f;

		public bool IsJoystickOverridden { get; set; }

		[Tooltip("The interactable that is currently touched by the controller with the highest priority")]
		public Interactable touchedInteractable;

		[HideInInspector]
		public bool isFarHover;

		[Tooltip("Only interact with objects on these layers.")]
		public LayerMask layerMask;

		[Tooltip("The position and rotation where objects are held. If null this GameObject is used.")]
		public Transform attachTransform;

		[Tooltip("Your tracking space origin. If not set, looks for an object tagged PlayerOrigin.")]
		public Transform trackingOriginTransform;

		[Tooltip("The interactable that is currently grabbed by the controller")]
		public BaseGrabbable grabbedBaseGrabbable;

		[Tooltip("The render model of the controller")]
		public GameObject renderModel;

		[Tooltip("Whether the controller will be hidden when it grabs an object")]
		public bool hideOnGrab;

		/// <summary>Whether the trigger is currently pressed</summary>
		public abstract bool TriggerDown { get; }
		/// <summary>Whether the trigger is currently released</summary>
		public abstract bool TriggerUp { get; }
		/// <summary>Whether the trigger is currently being pressed</summary>
		public abstract bool TriggerPressed { get; }
		/// <summary>The current value of the trigger</summary>
		public abstract float TriggerValue { get; }
		/// <summary>Event triggered when the trigger is pressed</summary>
		public event Action OnTriggerDown;
		/// <summary>Event triggered when the trigger is released</summary>
		public event Action OnTriggerUp;

		/// <summary>Whether the grip is currently pressed</summary>
		public abstract bool GripDown { get; }
		/// <summary>Whether the grip is currently released</summary>
		public abstract bool GripUp { get; }
		/// <summary>Whether the grip is currently being pressed</summary>
		public abstract bool GripPressed { get; }
		/// <summary>The current value of the grip</summary>
		public abstract float GripValue { get; }
		/// <summary>Event triggered when the grip is pressed</summary>
		public event Action OnGripDown;
		/// <summary>Event triggered when the grip is released</summary>
		public event Action OnGripUp;

		/// <summary>Whether the Touchpad was pressed down in the current frame</summary>
		public abstract bool TouchpadDown { get; }
		/// <summary>Whether the Touchpad was released in the current frame</summary>
		public abstract bool TouchpadUp { get; }
		/// <summary>Whether the Touchpad is currently pressed</summary>
		public abstract bool TouchpadPressed { get; }
		/// <summary>Event triggered when the touchpad is pressed</summary>
		public event Action OnTouchpadDown;
		/// <summary>Event triggered when the touchpad is released</summary>
		public event Action OnTouchpadUp;

		/// <summary>Whether the Primary Button is currently pressed</summary>
		public abstract bool PrimaryButtonDown { get; }
		/// <summary>Whether the Primary Button was released in the current frame</summary>
		public abstract bool PrimaryButtonUp { get; }
		/// <summary>Whether the Primary Button is currently pressed</summary>
		public abstract bool PrimaryButtonPressed { get; }
		/// <summary>Event triggered when the primary button is pressed</summary>
		public event Action OnPrimaryButtonDown;
		/// <summary>Event triggered when the primary button is released</summary>
		public event Action OnPrimaryButtonUp;

		/// <summary>Whether the Secondary Button is currently pressed</summary>
		public abstract bool SecondaryButtonDown { get; }
		/// <summary>Whether the Secondary Button was released in the current frame</summary>
		public abstract bool SecondaryButtonUp { get; }
		/// <summary>Whether the Secondary Button is currently pressed</summary>
		public abstract bool SecondaryButtonPressed { get; }
		/// <summary>Event triggered when the secondary button is pressed</summary>
		public event Action OnSecondaryButtonDown;
		/// <summary>Event triggered when the secondary button is released</summary>
		public event Action OnSecondaryButtonUp;

		/// <summary>Whether the Menu Button is currently pressed</summary>
		public abstract bool MenuButtonDown { get; }
		/// <summary>Whether the Menu Button was released in the current frame</summary>
		public abstract bool MenuButtonUp { get; }
		/// <summary>Whether the Menu Button is currently pressed</summary>
		public abstract bool MenuButtonPressed { get; }
		/// <summary>Event triggered when the menu button is pressed</summary>
		public event Action OnMenuButtonDown;
		/// <summary>Event triggered when the menu button is released</summary>
		public event Action OnMenuButtonUp;


		/// <summary>Time when trigger as pressed</summary>
		protected float triggerDownTime;
		/// <summary>Time when grip is pressed</summary>
		protected float gripDownTime;
		/// <summary>Last time touched an interactable</summary>
		protected float lastTouchedTime;
		/// <summary>Touched interactable that has ended or a frame ago (buffer)</summary>
		protected Interactable graceTouchedInteractable;
		/// <summary>Far interactor attatched to this gameObject</summary>
		protected SYLERIX_FarInteractor m_FarInteractor;

		[Tooltip("Triggered just before OnGrab runs on the interactable. Use to set up pre-grab state (e.g. proxy attach transform).")]
		public UnityEngine.Events.UnityEvent OnBeforeGrab;
		[Tooltip("Triggered when an object is just grabbed")]
		public UnityEngine.Events.UnityEvent OnGrab;
		[Tooltip("Triggered when an object is just released")]
		public UnityEngine.Events.UnityEvent OnRelease;
		[Tooltip("This interactor just touched an Interactable.")]
		public UnityEngine.Events.UnityEvent OnTouchStartEvent;
		[Tooltip("This interactor just stopped touching an Interactable. (Might be because it was grabbed)")]
		public UnityEngine.Events.UnityEvent OnTouchEndEvent;

		[Tooltip("Whether the onBeforeRender function is active")]
		bool onBeforeRenderActive;
		/// <summary>Amount of status updates for the controller since the last interaction with an interactable</summary>
		protected int physicsUpdatesSinceLastInteractableCollision;

		/// <summary>
		/// Set on release while a button is still held; grabbing is blocked until both grip and
		/// trigger are up.
		/// </summary>
		bool m_RequireNewGrabPress;


		protected virtual void Awake()
		{
			onBeforeRenderActive = false;
			graceTouchedInteractable = null;
			m_FarInteractor = GetComponent<SYLERIX_FarInteractor>();

			if (attachTransform == null)
			{
				attachTransform = transform;
			}

			// A mask of 0 means unset in the inspector, and it falls back to the two interaction
			// layers.
			if (layerMask == 0)
			{
				layerMask = LayerMask.GetMask("Interactable") | LayerMask.GetMask("Interactable Handling");
			}
		}

		protected virtual void Start()
		{
			//find PlayerOrigin if trackingOriginTransform isn't already set
			if( trackingOriginTransform == null )
			{
				// This throws if no object has the PlayerOrigin tag and the field is unset.
				trackingOriginTransform = GameObject.FindGameObjectWithTag( "PlayerOrigin" ).transform;
			}
		}

		public virtual void  Update()
		{
			if (TriggerDown)
			{
				// The press time is stored before the event is invoked, so listeners see the grace
				// window already started.
				triggerDownTime = Time.time;
				if (OnTriggerDown != null)
				{
					OnTriggerDown();
				}
			}

			if (TriggerUp)
			{
				if (OnTriggerUp != null)
				{
					OnTriggerUp();
				}
			}

			if (GripDown)
			{
				gripDownTime = Time.time;
				if (OnGripDown != null)
				{
					OnGripDown();
				}
			}

			if (GripUp)
			{
				if (OnGripUp != null)
				{
					OnGripUp();
				}
			}


			if (TouchpadDown)
			{
				if (OnTouchpadDown != null)
				{
					OnTouchpadDown();
				}
			}

			if (TouchpadUp)
			{
				if (OnTouchpadUp != null)
				{
					OnTouchpadUp();
				}
			}


			if (PrimaryButtonDown)
			{
				if (OnPrimaryButtonDown != null)
				{
					OnPrimaryButtonDown();
				}
			}

			if (PrimaryButtonUp)
			{
				if (OnPrimaryButtonUp != null)
				{
					OnPrimaryButtonUp();
				}
			}


			if (SecondaryButtonDown)
			{
				if (OnSecondaryButtonDown != null)
				{
					OnSecondaryButtonDown();
				}
			}

			if (SecondaryButtonUp)
			{
				if (OnSecondaryButtonUp != null)
				{
					OnSecondaryButtonUp();
				}
			}


			if (MenuButtonDown)
			{
				if (OnMenuButtonDown != null)
				{
					OnMenuButtonDown();
				}
			}

			if (MenuButtonUp)
			{
				if (OnMenuButtonUp != null)
				{
					OnMenuButtonUp();
				}
			}


			//Release grabbed interactable if the grab button is not pressed
			if ( grabbedBaseGrabbable != null )
			{
				// For TriggerAndGrip, the object is released only when the last held button comes
				// up, or when both come up in the same frame.
				if (grabbedBaseGrabbable.grabButton == BaseGrabbable.INTERACTIONBUTTON.Trigger && TriggerUp || 
				    grabbedBaseGrabbable.grabButton == BaseGrabbable.INTERACTIONBUTTON.Grip && GripUp ||
				    grabbedBaseGrabbable.grabButton == BaseGrabbable.INTERACTIONBUTTON.TriggerAndGrip && 
				    	( TriggerUp && !GripPressed || GripUp && !TriggerPressed || TriggerUp && GripUp ) )
				{
					Release();
				}
			}

			//UpdateController
			if ( grabbedBaseGrabbable != null )
			{
				// The onBeforeRender handler is subscribed once per grab; Release unsubscribes it
				// using the same grabbable, so grabbedBaseGrabbable must not change while the
				// handler is attached.
				if( !onBeforeRenderActive )
				{
					onBeforeRenderActive = true;
					//late updates to reduce latency for attached interactables
					Application.onBeforeRender += grabbedBaseGrabbable.GrabbedOnBeforeRender;
				}

				grabbedBaseGrabbable.GrabbedUpdate();
			}

			if ( !isWithinGrabNegativeGraceTime )
			{
				graceTouchedInteractable = null;
			}

			//Touched Interactable
			Interactable currentTouchedInteractable = touchedInteractable;
			
			// If contact was lost within the negative grace time and nothing is held, the recently
			// touched object is still offered for grabbing.
			if ( grabbedBaseGrabbable == null && touchedInteractable == null && graceTouchedInteractable != null )
			{
				currentTouchedInteractable = graceTouchedInteractable;
			}

			// Clear the per-grab grip/trigger lockout only once both buttons are fully released,
			// so it never re-grabs on the same press that just released an object.
			if ( m_RequireNewGrabPress && !GripPressed && !TriggerPressed )
			{
				m_RequireNewGrabPress = false;
			}
			// Don't let Grip or Trigger grab world objects while the far interactor is aiming
			// at a UI panel — the user's intent is to click the panel widget, not to grab a
			// cube sitting under the reticle behind/near it.
			bool isAimingUI = m_FarInteractor != null && m_FarInteractor.IsAimingUI;
			// The interactable must be enabled, interactable and grabbable, with no lockout and no
			// UI being aimed at. Only then do the button rules below apply.
			if (grabbedBaseGrabbable == null && currentTouchedInteractable != null && currentTouchedInteractable.IsInteractable && currentTouchedInteractable.isActiveAndEnabled && currentTouchedInteractable is BaseGrabbable && !m_RequireNewGrabPress && !isAimingUI)
			{
				if ((currentTouchedInteractable as BaseGrabbable).grabButton == BaseGrabbable.INTERACTIONBUTTON.Trigger &&
				      (TriggerPressed || isWithinTriggerDownGraceTime || isWithinGrabNegativeGraceTime && TriggerPressed) ||
				    (currentTouchedInteractable as BaseGrabbable).grabButton == BaseGrabbable.INTERACTIONBUTTON.Grip &&
				      (GripPressed || isWithinGripDownGraceTime || isWithinGrabNegativeGraceTime && GripPressed ) ||
				    (currentTouchedInteractable as BaseGrabbable).grabButton == BaseGrabbable.INTERACTIONBUTTON.TriggerAndGrip && 
				      (TriggerPressed || GripPressed || isWithinGripDownGraceTime || isWithinTriggerDownGraceTime || isWithinGrabNegativeGraceTime && (TriggerPressed || GripPressed)))
				{
					Grab(currentTouchedInteractable as BaseGrabbable);
				}
			}
		}

		protected virtual void FixedUpdate()
		{ 
			//UpdateController
			if ( grabbedBaseGrabbable != null )
			{
				//physics updates rigid body every fixed update
				grabbedBaseGrabbable.GrabbedFixedUpdate();
			}

			//Check InteractableTouched
			if ( touchedInteractable != null )
			{
				// Far-hover candidates don't ride collider contact and don't reliably
				// emit OnTriggerExit as the ray sweeps off their colliders, so the
				// auto-release is skipped for them; SetFarHoverCandidate decides
				// whether such a candidate is still valid.
				if ( !isFarHover )
				{
					physicsUpdatesSinceLastInteractableCollision++;
					// OnTriggerStay resets this counter while contact lasts. After 6 fixed steps
					// without contact (0.12 s at the default 0.02 s step), the touch is dropped.
					if( physicsUpdatesSinceLastInteractableCollision >= 6 )
					{
						//wasn't touched for a while so clear this touched interactable
						ClearTouchedInteractable();
					}
				}
			}
		}

		internal void ClearTouchedInteractable()
		{
			if (touchedInteractable != null)
			{
				TouchEnd();
			}
		}


		protected virtual void OnTriggerEnter(Collider other)
		{
			OnTriggerStay(other);
		}

		protected virtual void OnTriggerStay(Collider other)
		{
			//Don't check anything on other layers
			if(((1 << other.gameObject.layer) & layerMask.value) == 0)
			{
				return; // do nothing.
			}

			//A collider of the currently hovered interactable is seen -> Cancel FarTouch
			if( isFarHover && touchedInteractable != null )
			{
				// If a real collider of the far-hovered object is touched, the far hover becomes a
				// contact touch, so the normal contact timeout now applies to it.
				var wItems = other.GetComponentsInParent<Interactable>();
				foreach ( var item in wItems )
				{
					//found the currently hovered interactable
					if( item == touchedInteractable )
					{
						isFarHover = false;
						physicsUpdatesSinceLastInteractableCollision = 0;
						break;
					}
				}
			}

			//Don't check for interactables if trigger or grip are pressed outside of grace period.
			if (TriggerPressed && !isWithinTriggerDownGraceTime ||
			    GripPressed && !isWithinGripDownGraceTime)
			{
				return;
			}

			UpdateTouchedInteractable( other );

			if ( grabbedBaseGrabbable == null && touchedInteractable != null && touchedInteractable.IsInteractable )
			{
				lastTouchedTime = Time.time;
				graceTouchedInteractable = touchedInteractable;
			}
		}


		protected virtual void UpdateTouchedInteractable( Collider other )
		{
			Interactable[] wItems = other.GetComponentsInParent<Interactable>();
			Interactable wTouchedInteractable = null;
			foreach( var item in wItems )
			{
				// Among the Interactables on the collider and its parents, the enabled one with
				// the highest priority wins; on equal priority the first one found is kept.
				if( item.enabled && (wTouchedInteractable == null || item.interactionPriority > wTouchedInteractable.interactionPriority) )
				{
					wTouchedInteractable = item;
				}
			}

			if( wTouchedInteractable == null )
			{
				return;
			}

			// set new touched interactable if in buffer range, 
			if( touchedInteractable == null )
			{
				TouchStart( wTouchedInteractable );
			}
			else if( wTouchedInteractable.interactionPriority > touchedInteractable.interactionPriority )
			{
				TouchEnd();
				TouchStart( wTouchedInteractable );
			}
			else if ( wTouchedInteractable == touchedInteractable )
			{
				physicsUpdatesSinceLastInteractableCollision = 0;
				if( isFarHover )
				{
					isFarHover = false;		//touchable collider found
				}
			}
		}


		public virtual void TouchStart (Interactable i)
		{
			i.IsHovered = true;
			i.OnControllerHoverStart(this);
			touchedInteractable = i;
			touchedInteractable.touchingInteractor = this;
			physicsUpdatesSinceLastInteractableCollision = 0;

			if(OnTouchStartEvent != null)
			{
				OnTouchStartEvent.Invoke();
			}
		}

		public virtual void TouchEnd ()
		{
			// TouchEnd requires touchedInteractable to be non-null; ClearTouchedInteractable
			// guards for this.
			touchedInteractable.IsHovered = false;
			touchedInteractable.OnControllerHoverEnd(this);
			touchedInteractable.touchingInteractor = null;
			touchedInteractable = null;
			isFarHover = false;

			if(OnTouchEndEvent != null)
			{
				OnTouchEndEvent.Invoke();
			}
		}

		// Far-interaction hook. Called when the aim ray is hitting a candidate
		// Interactable that the controller hasn't claimed yet. Pass null when the
		// aim ray leaves the candidate. Calling TouchStart/TouchEnd directly keeps
		// the path uniform for any subclass without making the trigger collider
		// matter for far-grab decisions.
		internal void SetFarHoverCandidate(Interactable candidate)
		{
			// Contact touches (trigger-collider enter/exit) own touchedInteractable
			// until they end through the polling path, so brief frames where the
			// ray misses don't evict a real held-in-hand touch.
			if (touchedInteractable != null && !isFarHover)
			{
				return;
			}
			if (candidate == touchedInteractable)
			{
				return;
			}
			if (touchedInteractable != null)
			{
				TouchEnd();
			}
			if (candidate != null)
			{
				isFarHover = true;
				TouchStart(candidate);
			}
			else
			{
				// Clearing the grace candidate when the ray leaves stops a far-hovered object from
				// being grabbed after the aim has moved away.
				graceTouchedInteractable = null;
			}
		}

		public virtual void Grab (BaseGrabbable i)
		{
			TriggerHapticPulse( 250 );
			// The grabbable is assigned before ReleaseFromInteractor, so grabbedBaseGrabbable is
			// already set during that call and during OnBeforeGrab.
			grabbedBaseGrabbable = i;

			//Remove from other controller if required
			if( i.interactor != null )
			{
				i.ReleaseFromInteractor();
			}

			//Hide controller model when grabbing objects
			if (hideOnGrab) ToggleControllerVisibility(false);

			// Let the grabbable pre-configure attach state before OnGrab uses it.
			OnBeforeGrab?.Invoke();
			i.OnGrab( this );

			if(OnGrab != null)
			{
				OnGrab.Invoke();
			}
		}

		public virtual void Release ()
		{
			// Prevent immediate re-grab of the same interactable while the user still
			// holds Grip/Trigger from the grab. The flag clears once both buttons are
			// released, so the next press starts a brand-new grab.
			if (GripPressed || TriggerPressed)
			{
				m_RequireNewGrabPress = true;
			}
			TriggerHapticPulse( 250 );
			// The handler is unsubscribed before OnRelease and before the reference is cleared,
			// because it needs the grabbable it was added with.
			if( onBeforeRenderActive )
			{
				onBeforeRenderActive = false;
				//stop late update
				Application.onBeforeRender -= grabbedBaseGrabbable.GrabbedOnBeforeRender;
			}
			// Zeroing the press times ends both positive grace windows, so a release cannot be
			// followed by a grace-based re-grab.
			triggerDownTime = gripDownTime = 0;

			grabbedBaseGrabbable?.OnRelease();
			grabbedBaseGrabbable = null;

			//Release whatever this laser is touching
			if( !isFarHover )
			{
				ClearTouchedInteractable();
			}
			else if( touchedInteractable != null )
			{
				touchedInteractable.IsHovered = true;
				touchedInteractable.touchingInteractor = this;
			}

			//Unhide controller model when releasing objects
			ToggleControllerVisibility(true);

			if(OnRelease != null)
			{
				OnRelease.Invoke();
			}
		}

		/// <summary>
		/// Hide the controller
		/// </summary>
		public virtual void ToggleControllerVisibility(bool visible)
		{
			// This does nothing unless hideOnGrab is set, so Release can always call it to show
			// the controller again.
			if(!hideOnGrab) return;

			if(renderModel == null) 
			{
				Debug.LogWarning("SYLERIX_Steam_Controller: Cannot show/hide controller, renderModel is null.");
				return;
			}
			
			// Inactive children are skipped, so renderers under disabled objects keep their
			// current enabled state.
			var renderers = renderModel.GetComponentsInChildren<Renderer>(false);
			foreach(Renderer renderer in renderers)
				renderer.enabled = visible;

			var skinnedMeshRenderers = renderModel.GetComponentsInChildren<SkinnedMeshRenderer>(false);
			foreach(SkinnedMeshRenderer renderer in skinnedMeshRenderers)
				renderer.enabled = visible;
		}

		/// <summary>Sends a haptic pulse to the controller</summary>
		public virtual void TriggerHapticPulse(ushort pulse, float delay = 0)
		{
		}
	}
}
