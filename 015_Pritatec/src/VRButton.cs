/*
 * A button pressed by hand colliders in its box trigger, by the mouse, or by far pointers with
 * analog pressure. For touch, OnTriggerStay registers hand colliders and UpdateSpritePosition, at
 * most once per physics step, takes the nearest one's distance to the button plane as the height,
 * moves the touch sprite and clicks when the height reaches 0. When the last collider leaves, a
 * spring coroutine raises the height back to maxButtonHeight. Far input keeps one pressure per
 * controller and maps the largest to a height between 80% of the rest height and 0. Colour and
 * sprite methods mark each state and are overridden by subclasses.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
	/// <summary>
	/// A simple button that the player can touch and press via VR controllers.
	///
	/// - Attach this script to a GameObject that has both a <see cref="BoxCollider"/> and a <see cref="SpriteRenderer"/>.
	/// - Assign a child sprite (the “touching” element that follows the player’s finger) to <see cref="touchSpriteRenderer"/>.
	/// - The button will invoke its <see cref="OnClick"/> event whenever pressed.
	/// </summary>
	[RequireComponent(typeof(BoxCollider))]
	public class VRButton : MonoBehaviour, IFarPressable
	{
		/// <summary>
		/// Unity event that will be fired when the button is clicked.
		/// </summary>
		[System.Serializable]
		public class ButtonClickedEvent : UnityEvent { }

		/// <summary>
		/// When false, trigger, mouse and far handlers return early; setting it through
		/// IsInteractable also runs InteractabilityChanged.
		/// </summary>
		[Header("General Settings")]
		[Tooltip("Determines if the button can be interacted with.")]
		[SerializeField]
		protected bool Interactable = true;

		/// <summary>
		/// Rest height of the touch sprite; CurrentButtonHeight is clamped to 0..this, and
		/// SetupCollider sizes the trigger depth from it.
		/// </summary>
		[Tooltip("Resting distance of the sprite to touch towards the background sprite.")]
		[SerializeField, Range(0.01f, 1.0f)]
		protected float maxButtonHeight = 0.1f;

		[Tooltip("The image that is being touched and moved by the finger.")]
		[SerializeField]
		private SpriteRenderer touchSpriteRenderer;

		[Tooltip("Determines whether to also use sprite swap or only color change for button visual feedback.")]
		[SerializeField]
		protected bool useSpriteSwap = false;

		[Tooltip("The sprite to be used when the button is not pressed.")]
		[SerializeField]
		protected Sprite defaultSprite;

		[Tooltip("The sprite to be used when the button is pressed.")]
		[SerializeField]
		protected Sprite clickedSprite;

		[Tooltip("Determines whether only index fingers can press the button.")]
		[SerializeField]
		public bool indexFingerOnly = false;

		[Tooltip("The VR Button takes the audiosource on this or its parent object and calls play when clicked.")]
		[SerializeField]
		public bool playAudioSource = true;

		[Tooltip("Allow this button to be pressed via far interaction (beam ray).")]
		[SerializeField]
		protected bool allowFarInteraction = true;

		[Header("Colors")]
		[Tooltip("The default color of the button.")]
		[SerializeField]
		public Color defaultColor = Color.white;

		[Tooltip("The color of the button when it is highlighted.")]
		[SerializeField]
		public Color highlightColor = Color.white;

		[Tooltip("The color of the button when it is clicked.")]
		[SerializeField]
		public Color clickedColor = Color.white;

		[Tooltip("The color of the button when it is disabled.")]
		[SerializeField]
		public Color disabledColor = Color.white;

		[Header("Event")]
		[Tooltip("The event that will be invoked when the button is clicked.")]
		public ButtonClickedEvent OnClick = new ButtonClickedEvent();

		/// <summary>
		/// Hover height as a fraction of maxButtonHeight, e.g. 0.5 with 0.1 gives 0.05.
		/// </summary>
		public float mouseOverButtonHeightFactor = 0.5f;

		private float currentButtonHeight;
		/// <summary>
		/// The clamp turns any distance at or behind the plane into 0, which UpdateSpritePosition
		/// treats as a press, and turns infinity into the rest height.
		/// </summary>
		protected float CurrentButtonHeight
		{
			get => currentButtonHeight;
			set => currentButtonHeight = Mathf.Clamp(value, 0, maxButtonHeight);
		}

		protected bool isClicked = false;
		public bool IsClicked => isClicked;

		/// <summary>
		/// Twice the rest height but at least 0.1: 0.1 gives 0.2, while 0.03 gives 0.1 because 0.06
		/// is below the floor.
		/// </summary>
		protected float MinOverpressDistance => maxButtonHeight * 2.0f < 0.1f ? 0.1f : maxButtonHeight * 2.0f;

		/// <summary>
		/// Cleared in FixedUpdate; since several OnTriggerStay calls can arrive in one physics
		/// step, only the first recomputes the position.
		/// </summary>
		private bool positionUpdated = false;

		/// <summary>
		/// Hand colliders that entered from in front of the current height; only these drive the
		/// height and the touch click.
		/// </summary>
		protected List<Collider> registeredColliders = new List<Collider>();

		protected SpriteRenderer bgSprite;
		protected Transform touchSpriteTransform;
		protected BoxCollider boxCollider;
		protected AudioSource ownAS;
		protected Coroutine springBehaviourRoutine;

		private const float farHoverHeightFraction = 0.8f;
		/// <summary>
		/// Latest analog pressure per controller; the largest value drives the far visual.
		/// </summary>
		private readonly Dictionary<SYLERIX_Controller, float> m_FarPressures = new Dictionary<SYLERIX_Controller, float>(2);
		/// <summary>
		/// Counts hover enters minus exits, floored at 0, and counts even while not interactable so
		/// enters and exits stay balanced.
		/// </summary>
		private int m_FarHoverCount = 0;

		#region IFarPressable

		public bool IsInteractable { get => Interactable; set => InteractabilityChanged(value); }
		public bool AllowFarInteraction => allowFarInteraction && Interactable;

		#endregion

		#region Unity step functions
		/// <summary>
		/// Sprite swap is turned off unless both sprites are assigned, so later swaps never set a
		/// null sprite; the AudioSource may come from this object or any parent.
		/// </summary>
		protected virtual void Awake()
		{
			bgSprite = GetComponent<SpriteRenderer>();

			if (touchSpriteRenderer != null)
				touchSpriteTransform = touchSpriteRenderer.transform;

			boxCollider = GetComponent<BoxCollider>();

			ownAS = GetComponentInParent<AudioSource>();
			CurrentButtonHeight = maxButtonHeight;

			if (defaultSprite == null ||
				clickedSprite == null)
			{
				useSpriteSwap = false;
			}
		}

		/// <summary>
		/// Runs after Awake, so bgSprite is available for sizing the collider.
		/// </summary>
		protected virtual void Start()
		{
			SetupCollider();
		}

		protected virtual void OnEnable()
		{
			if (defaultSprite != null &&
				useSpriteSwap)
			{
				touchSpriteRenderer.sprite = defaultSprite;
			}

			// Reapplies colours and sprite height so they match Interactable after any disable.
			InteractabilityChanged(Interactable);
		}

		protected virtual void OnDisable()
		{
			// Clears click and far state and stops every coroutine, including the spring, so the
			// button comes back without stale presses.
			isClicked = false;
			m_FarHoverCount = 0;
			m_FarPressures.Clear();

			StopAllCoroutines();
			springBehaviourRoutine = null;
			ToDisabledColorAndSprite();
		}

		protected virtual void FixedUpdate() => positionUpdated = false;
		#endregion

		protected virtual void OnTriggerStay( Collider other )
		{
			if (!gameObject.activeInHierarchy) { return; }
			if (!Interactable) { return; }

			if (indexFingerOnly)
			{
				if (!IsIndexFinger(other.transform)) { return; }
			}
			else
			{
				if (!IsHand(other.transform)) { return; }
			}

			// A collider is taken up only if it is farther from the plane than the current height,
			// so a finger has to come in from the front; one that enters already below the
			// surface, e.g. from the side, is ignored.
			if (!registeredColliders.Contains(other))
			{
				if (CalculateShortestDistance(other) > CurrentButtonHeight)
				{
					registeredColliders.Add(other);
					// Cleared so this step's position includes the new collider even if it was
					// already computed this step.
					positionUpdated = false;

					if (springBehaviourRoutine != null)
					{
						// A finger pushing the button takes over from any running spring-back.
						StopCoroutine(springBehaviourRoutine);
						springBehaviourRoutine = null;
					}
				}
				else
				{
					return;
				}
			}
			UpdateSpritePosition();
		}

		protected virtual void OnTriggerExit( Collider other )
		{
			if (!gameObject.activeInHierarchy) { return; }
			if (!Interactable) { return; }

			if (!registeredColliders.Contains(other)) { return; }

			registeredColliders.Remove(other);

			// Only when the last registered collider leaves does the button re-arm and spring up
			// from wherever the finger left it.
			if (registeredColliders.Count == 0)
			{
				ToDefaultColorAndSprite();
				isClicked = false;

				if (springBehaviourRoutine != null)
				{
					StopCoroutine(springBehaviourRoutine);
				}
				springBehaviourRoutine = StartCoroutine(SpringBehaviourRoutine());
			}
		}

		#region Gameplay Functions
		protected virtual bool IsHand( Transform obj )
		{
			// Checks this transform and then each parent in turn, so a tag on any ancestor counts.
			if (obj.CompareTag(TagData.handTag))
			{
				return true;
			}
			else if (obj.transform.parent != null)
			{
				return IsHand(obj.transform.parent);
			}
			else
			{
				return false;
			}
		}

		protected virtual bool IsIndexFinger( Transform obj )
		{
			if (obj.CompareTag(TagData.indexFingerTag))
			{
				return true;
			}
			else if (obj.transform.parent != null)
			{
				return IsIndexFinger(obj.transform.parent);
			}
			else
			{
				return false;
			}
		}

		protected virtual void SetupCollider()
		{
			boxCollider.isTrigger = true;

			// Example: maxButtonHeight 0.1 gives depth 0.3 centred 0.1 along local -z, so the
			// trigger spans 0.25 in front of the sprite plane to 0.05 behind it.
			var zSize = MinOverpressDistance + maxButtonHeight;

			boxCollider.center = new Vector3(0, 0, -maxButtonHeight);
			boxCollider.size = new Vector3(bgSprite.size.x, bgSprite.size.y, zSize);
		}

		protected virtual void UpdateSpritePosition()
		{
			if (positionUpdated) { return; }

			// With no registered colliders this stays infinite and the clamp sets the rest height.
			var shortDist = float.PositiveInfinity;
			Collider colliderInRange = null;

			foreach (var col in registeredColliders)
			{
				float dist = CalculateShortestDistance(col);

				if (dist < shortDist)
				{
					shortDist = dist;
					colliderInRange = col;
				}
			}

			CurrentButtonHeight = shortDist;

			// Clicks once at height 0; isClicked stays set until the height rises to at least 10%
			// of the rest height, e.g. 0.01 of 0.1, so small jitter near the bottom cannot click
			// twice, and heights between 0 and that mark change no state.
			if (CurrentButtonHeight == 0 && !isClicked)
			{
				HandleClick(colliderInRange);
			}
			else if (CurrentButtonHeight >= 0.1f * maxButtonHeight)
			{
				// Below the rest height shows highlight, at rest height shows default.
				if (CurrentButtonHeight < maxButtonHeight)
				{
					ToHightlighColorAndSprite();
				}
				else
				{
					ToDefaultColorAndSprite();
				}

				isClicked = false;
			}

			ChangeTouchSpritePosition(CurrentButtonHeight);

			positionUpdated = true;
		}
		#endregion

		#region Button State Functions
		protected virtual void ToDefaultColorAndSprite()
		{
			bgSprite.color = defaultColor;
			if (defaultSprite != null &&
				useSpriteSwap)
			{
				touchSpriteRenderer.sprite = defaultSprite;
			}
		}

		protected virtual void ToClickedColorAndSprite()
		{
			bgSprite.color = clickedColor;
			if (clickedSprite != null &&
				useSpriteSwap)
			{
				touchSpriteRenderer.sprite = clickedSprite;
			}
		}

		protected virtual void ToHightlighColorAndSprite()
		{
			bgSprite.color = highlightColor;
			if (defaultSprite != null &&
				useSpriteSwap)
			{
				touchSpriteRenderer.sprite = defaultSprite;
			}
		}

		protected virtual void ToDisabledColorAndSprite()
		{
			bgSprite.color = disabledColor;
			if (defaultSprite != null &&
				useSpriteSwap)
			{
				touchSpriteRenderer.sprite = defaultSprite;
			}
		}

		#endregion

		protected virtual float CalculateShortestDistance( Collider fingerTipColl )
		{
			// The plane normal -forward points to the button's front, so distances in front are
			// positive.
			Plane plane = new Plane(-transform.forward, transform.position);

			Vector3 idxFingerCenter = fingerTipColl.bounds.center;

			Vector3 planePoint = plane.ClosestPointOnPlane(idxFingerCenter);

			// Collider.ClosestPoint returns the point itself when it lies inside the collider, so
			// a finger that crosses the plane gives 0; only a collider wholly behind the plane
			// gives a negative value.
			Vector3 closestButtonPoint = fingerTipColl.ClosestPoint(planePoint);

			return plane.GetDistanceToPoint(closestButtonPoint);
		}

		protected virtual void HandleClick( Collider fingerColl )
		{
			// The controller is looked up on the finger collider or its parents; with none, only
			// the plain click runs.
			var controller = fingerColl.GetComponentInParent<SYLERIX_Controller>();
			if (controller != null)
			{
				controller.TriggerHapticPulse(1000, 0.1f);
			}

			HandleClick();
		}

		protected virtual void HandleClick()
		{
			// Setting isClicked first keeps later updates from firing again until the button is
			// re-armed.
			isClicked = true;
			ToClickedColorAndSprite();

			if (ownAS != null &&
				ownAS.clip != null &&
				playAudioSource)
			{
				ownAS.Play();
			}

			// Listeners run last, after colour and audio, and may change Interactable.
			OnClick?.Invoke();
		}

		protected virtual void ChangeTouchSpritePosition( float distanceFromBG )
		{
			if (touchSpriteTransform == null) { return; }

			var pos = touchSpriteTransform.localPosition;

			//z scale may be 0 in some cases. Only have object be effected by parent scale if scale is not zero.
			if (touchSpriteTransform.lossyScale.z > 0)
			{
				// The distance is clamped to 0..1 and divided by the sprite's world z scale; e.g.
				// 0.05 with lossyScale.z 0.5 gives local z -0.1.
				pos.z = -Mathf.Clamp01(distanceFromBG) /
					touchSpriteTransform.lossyScale.z;
			}

			touchSpriteTransform.localPosition = pos;
		}

		protected virtual void InteractabilityChanged( bool value )
		{
			Interactable = value;

			// Fills bgSprite and touchSpriteTransform if still unset, as when called through
			// IsInteractable before Awake.
			if (bgSprite == null)
			{
				bgSprite = GetComponent<SpriteRenderer>();
			}

			if (Interactable)
			{
				ToDefaultColorAndSprite();
				CurrentButtonHeight = maxButtonHeight;
			}
			else
			{
				isClicked = false;
				// Disabling drops every registered finger and lays the touch sprite flat at height
				// 0.
				registeredColliders.Clear();
				ToDisabledColorAndSprite();
				CurrentButtonHeight = 0;
			}

			if (touchSpriteTransform == null && touchSpriteRenderer != null)
			{
				touchSpriteTransform = touchSpriteRenderer.transform;
			}
			ChangeTouchSpritePosition(CurrentButtonHeight);
		}

		protected virtual IEnumerator SpringBehaviourRoutine()
		{
			while (CurrentButtonHeight < maxButtonHeight)
			{
				// The rise per second is 2π times the rest height, so a full rise from 0 takes
				// about 0.16 s whatever maxButtonHeight is; with 0.1 at 60 fps that is about
				// 0.0105 per frame, about 10 frames.
				CurrentButtonHeight += maxButtonHeight * Time.deltaTime * 2 * Mathf.PI;       //factor * 2 * pi = frequency [Hz]
				ChangeTouchSpritePosition(CurrentButtonHeight);
				yield return null;
			}

			// Re-arming here lets the next press click again once the button is back at rest.
			ToDefaultColorAndSprite();
			isClicked = false;
			springBehaviourRoutine = null;
			yield break;
		}

		public void OnMouseDown()
		{
			// Mouse clicks covered by UI are ignored.
			if (UIhit()) { return; }
			if (!Interactable) { return; }

			Debug.Log("OnMouseDown " + name);
			currentButtonHeight = 0;
			ChangeTouchSpritePosition(CurrentButtonHeight);
			HandleClick();

			// Checked again because OnClick listeners may have made the button non-interactable.
			if (!Interactable) { return; }

			if (springBehaviourRoutine == null &&
				gameObject.activeInHierarchy)
			{
				springBehaviourRoutine = StartCoroutine(SpringBehaviourRoutine());
			}
		}

		public void OnMouseOver()
		{
			// When UI covers the button the pointer is treated as leaving, so the button springs
			// back.
			if (UIhit())
			{
				OnMouseExit();
			}

			if (!Interactable) { return; }

			if (!isClicked && !UIhit())
			{
				// While not clicked the button is held at hover height each frame the mouse stays
				// over it.
				CurrentButtonHeight = mouseOverButtonHeightFactor * maxButtonHeight;
				ChangeTouchSpritePosition(CurrentButtonHeight);
				ToHightlighColorAndSprite();
			}
		}

		public void OnMouseExit()
		{
			if (!Interactable) { return; }

			if (springBehaviourRoutine == null)
			{
				springBehaviourRoutine = StartCoroutine(SpringBehaviourRoutine());
			}
		}

		#region IFarPressable
		// Max of all currently-tracked per-controller pressures.
		private float GetMaxFarPressure()
		{
			// Starts at 0, so no tracked controllers or only non-positive pressures give 0.
			float max = 0f;
			foreach (var v in m_FarPressures.Values)
			{
				if (v > max) { max = v; }
			}
			return max;
		}

		// Apply the sprite visual driven by aggregate pressure.
		// hapticTarget may be null (for overpress from mixed touch+far input).
		private void ApplyFarButtonState(float maxPressure, SYLERIX_Controller hapticTarget)
		{
			// Far input takes over the height, so any running spring is stopped.
			if (springBehaviourRoutine != null)
			{
				StopCoroutine(springBehaviourRoutine);
				springBehaviourRoutine = null;
			}

			// Anchor far visual offset to the same resting height regardless of whether
			// a touch collider is also registered.
			float farHeight = farHoverHeightFraction * maxButtonHeight;
			// Example with rest height 0.1: hover height 0.08, pressure 0.5 gives 0.04; Lerp
			// clamps pressure to 0..1.
			CurrentButtonHeight = Mathf.Lerp(farHeight, 0f, maxPressure);
			ChangeTouchSpritePosition(CurrentButtonHeight);

			// Height 0.01 or less, i.e. pressure 0.875 or more, clicks once; it re-arms only at
			// height 0.02 or more, pressure 0.75 or less, giving a gap so a held trigger cannot
			// click repeatedly.
			if (CurrentButtonHeight <= 0.1f * maxButtonHeight && !isClicked)
			{
				HandleClick();
				if (hapticTarget != null)
				{
					hapticTarget.TriggerHapticPulse(1000, 0.1f);
				}
			}
			else if (!isClicked)
			{
				ToHightlighColorAndSprite();
			}

			if (CurrentButtonHeight >= 0.2f * maxButtonHeight)
			{
				isClicked = false;
			}
		}

		public virtual void OnFarHoverEnter()
		{
			// Counted before the interactable check so a later exit still balances it.
			m_FarHoverCount++;
			if (!Interactable) { return; }
			if (springBehaviourRoutine != null)
			{
				StopCoroutine(springBehaviourRoutine);
				springBehaviourRoutine = null;
			}
			CurrentButtonHeight = farHoverHeightFraction * maxButtonHeight;
			ChangeTouchSpritePosition(CurrentButtonHeight);
			ToHightlighColorAndSprite();
		}

		public virtual void OnFarHoverExit( SYLERIX_Controller controller )
		{
			m_FarHoverCount = Mathf.Max(0, m_FarHoverCount - 1);
			m_FarPressures.Remove(controller);

			if (!Interactable) { return; }

			isClicked = false;

			// Another controller still hovers, so the button follows its pressure or waits at
			// hover height instead of springing back.
			if (m_FarHoverCount > 0)
			{
				// Another controller still hovering – drive button from their current pressure.
				var maxP = GetMaxFarPressure();
				if (maxP > 0.01f)
				{
					ApplyFarButtonState(maxP, null);
				}
				else
				{
					if (springBehaviourRoutine != null)
					{
						StopCoroutine(springBehaviourRoutine);
					}
					springBehaviourRoutine = null;
					CurrentButtonHeight = farHoverHeightFraction * maxButtonHeight;
					ChangeTouchSpritePosition(CurrentButtonHeight);
					ToHightlighColorAndSprite();
				}
				return;
			}

			// No hovering controllers remain - reset to default.
			if (springBehaviourRoutine != null)
			{
				StopCoroutine(springBehaviourRoutine);
			}

			// StartCoroutine cannot run on an inactive object, hence the active check.
			if (gameObject.activeInHierarchy)
			{
				springBehaviourRoutine = StartCoroutine(SpringBehaviourRoutine());
			}
		}

		public virtual void OnFarAnalogPress( float pressure, SYLERIX_Controller controller )
		{
			if (!Interactable) { return; }

			// Only the latest pressure per controller is kept, and the button follows the highest
			// of them.
			m_FarPressures[controller] = pressure;
			ApplyFarButtonState(GetMaxFarPressure(), controller);
		}

		public virtual void OnFarRelease( SYLERIX_Controller controller )
		{
			// Removed before the interactable check so a stale pressure cannot linger while the
			// button is disabled.
			m_FarPressures.Remove(controller);

			if (!Interactable) { return; }

			// If another controller is still pressing, keep button driven by their pressure.
			var maxP = GetMaxFarPressure();
			if (maxP > 0.01f)
			{
				ApplyFarButtonState(maxP, null);
				return;
			}

			isClicked = false;
			if (springBehaviourRoutine != null)
			{
				StopCoroutine(springBehaviourRoutine);
			}
			springBehaviourRoutine = null;

			// Resting: far pointer still hovering – hold at hover height.
			CurrentButtonHeight = farHoverHeightFraction * maxButtonHeight;
			ChangeTouchSpritePosition(CurrentButtonHeight);
			ToHightlighColorAndSprite();
		}
		#endregion

		protected virtual bool UIhit()
		{
			// Returns true when a UI raycast under the mouse should block this button; with no
			// EventSystem nothing blocks.
			if (UnityEngine.EventSystems.EventSystem.current == null) { return false;  }
			// Create pointer event data and perform raycast.
			var pointerEventData = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
			pointerEventData.position = Input.mousePosition;

			var results = new List<UnityEngine.EventSystems.RaycastResult>();
			UnityEngine.EventSystems.EventSystem.current.RaycastAll(pointerEventData, results);

			// No UI hit means no modal UI is above this button.
			if (results.Count == 0)
			{
				return false;
			}

			// A button that lives on a Canvas is blocked by any UI hit.
			if (GetComponentInParent<Canvas>() != null)
			{
				return true;
			}

			// For world-space Canvas, compare UI hit depth against this button's world hit point.
			var cam = Camera.main;
			if (cam == null)
			{
				// Preserve legacy blocking behavior when no camera is available.
				return true;
			}

			var mouseRay = cam.ScreenPointToRay(Input.mousePosition);
			float buttonDistance;
			// The depth compared against UI hits is the mouse ray's hit on the box collider, or
			// the camera-to-button distance when the ray misses it.
			if (boxCollider != null && boxCollider.Raycast(mouseRay, out RaycastHit hit, float.MaxValue))
			{
				buttonDistance = hit.distance;
			}
			else
			{
				// Fallback if this button is not under the ray but UI is hit.
				buttonDistance = Vector3.Distance(cam.transform.position, transform.position);
			}

			foreach (var result in results)
			{
				var canvas = result.gameObject != null
					? result.gameObject.GetComponentInParent<Canvas>()
					: null;

				if (canvas == null || canvas.renderMode != RenderMode.WorldSpace)
				{
					// Non-world UI is considered above regular button geometry.
					return true;
				}

				// Only block clicks if UI is actually in front of the button.
				if (result.distance < buttonDistance - 0.01f)
				{
					return true;
				}
			}

			return false;
		}
	}
}
