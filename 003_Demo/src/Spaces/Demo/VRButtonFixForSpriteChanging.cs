/*
 * Drives a sprite-based VR button: the touch sprite follows the nearest hand collider toward the
 * background sprite, and OnClick fires when it reaches the background. Trigger callbacks collect
 * colliders that belong to a Hand-tagged hierarchy. UpdateSpritePosition takes the smallest plane
 * distance among them once per physics step, and HandleClick adds colour, sprite, haptic and audio
 * feedback. When the last finger leaves, a coroutine springs the sprite back to rest. OnMouseDown
 * fires the event without any of this.
 */
using System.Collections.Generic;
using Pritatec;
using UnityEngine;
using UnityEngine.Events;

namespace Spaces.Demo
{
    /// <summary>
    /// A VR button built from sprites that swaps its touch sprite when pressed.
    /// The BoxCollider is resized by this script and used as a trigger, not as an isPressable object.
    /// </summary>
    [RequireComponent(typeof(BoxCollider))]
    [RequireComponent(typeof(SpriteRenderer))]
    public class VRButtonFixForSpriteChanging : MonoBehaviour
    {
        [Header("General Settings")]
        [SerializeField] private bool Interactable = true;
        [SerializeField][Tooltip("The image that is being touched and moved by the finger.")] private SpriteRenderer touchSprite = null;
        [SerializeField] private Sprite defaultSprite = null;
        [SerializeField] private Sprite clickedSprite = null;
        [Tooltip("Resting distance of the sprite to touch towards the background sprite.")]
        [Range(0.01f, 1f)]
        [SerializeField] private float maxButtonHeight = 0.1f;

        [Header("Colors")]
        [SerializeField] private Color defaultColor = Color.white;
        [SerializeField] private Color highlightColor = Color.white;
        [SerializeField] private Color clickedColor = Color.white;
        [SerializeField] private Color disabledColor = Color.white;

        [Header("Event")]
        public ButtonClickedEvent OnClick = new ButtonClickedEvent();

        /// <summary>
        /// Hand colliders that entered in front of the touch sprite and are still inside the
        /// trigger; only these drive the sprite and clicks.
        /// </summary>
        private List<Collider> fingerTipColliderList = new List<Collider>();
        private float currentButtonHeight;

        private const string INDEX_FINGER_TAG = "IndexFinger";
        private const string HAND_TAG = "Hand";
        /// <summary>
        /// Latch set by HandleClick so that one press fires OnClick once; it is cleared on exit, on
        /// disable, or when the finger backs off.
        /// </summary>
        private bool isClicked;
        /// <summary>
        /// Cleared every FixedUpdate so UpdateSpritePosition works at most once per physics step,
        /// even though OnTriggerStay runs once per overlapping collider.
        /// </summary>
        private bool positionUpdated;

        private SpriteRenderer bgSprite;
        private Transform touchSpriteTransform;
        private BoxCollider boxCollider;
        private AudioSource ownAS;
        private Coroutine springBehaviourRoutine;
        public bool IsInteractable { get => Interactable; set => InteractabilityChanged(value); }
        /// <summary>
        /// Every write is clamped to the range 0 to maxButtonHeight, so the negative distance of a
        /// finger behind the plane becomes 0.
        /// </summary>
        private float CurrentButtonHeight { get => currentButtonHeight; set => currentButtonHeight = Mathf.Clamp(value, 0, maxButtonHeight); }
        /// <summary>
        /// Twice maxButtonHeight but never below 0.1; SetupCollider uses it as how far the trigger
        /// reaches behind the background.
        /// </summary>
        private float MinOverpressDistance { get => maxButtonHeight * 2 < 0.1f ? 0.1f : maxButtonHeight * 2; }
        private void Awake()
        {
            bgSprite = GetComponent<SpriteRenderer>();
            if (touchSprite != null)
                touchSpriteTransform = touchSprite.transform;
            boxCollider = GetComponent<BoxCollider>();
            ownAS = GetComponentInParent<AudioSource>();
            CurrentButtonHeight = maxButtonHeight;
        }
        private void Start()
        {
            //resize the collider to cover the press distance
            SetupCollider();
        }
        private void OnEnable()
        {
            //set idle/default state
            touchSprite.sprite = defaultSprite;
            InteractabilityChanged(Interactable);
        }
        private void OnDisable()
        {
            isClicked = false;
            StopAllCoroutines();

            //set disabled state 
            bgSprite.color = disabledColor;
        }
        private void FixedUpdate()
        {
            positionUpdated = false;
        }
        private void OnTriggerStay(Collider other)
        {
            //if current object is deactivated, return
            if (!gameObject.activeInHierarchy) return;

            //if current object is not interactable, return 
            if (!Interactable) return;

            //check if it is a hand
            if (!IsHand(other.transform)) return;

            //calculate if finger tip is close enough 
            if (!fingerTipColliderList.Contains(other))
            {
                // A new collider is tracked only while it is farther from the plane than the
                // sprite currently sits, so a hand that appears already past the sprite, or behind
                // the button, is ignored.
                if (CalculateShortestDistance(other) > CurrentButtonHeight)
                {
                    fingerTipColliderList.Add(other);
                    positionUpdated = false;
                    if (!isClicked)
                        bgSprite.color = highlightColor;

                    if (springBehaviourRoutine != null)
                    {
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

        private void OnTriggerExit(Collider other)
        {
            //if current object is deactivated, return
            if (!gameObject.activeInHierarchy) return;

            //if current object is not interactable, return 
            if (!Interactable) return;

            //return if the colliding thing was not the finger
            if (!fingerTipColliderList.Contains(other)) return;

            //remove the finger  
            fingerTipColliderList.Remove(other);

            // Reset and spring back only once the last tracked finger has left; while others
            // remain, they keep holding the sprite.
            if (fingerTipColliderList.Count == 0)
            {
                //reset to initial state
                touchSprite.sprite = defaultSprite;
                bgSprite.color = defaultColor;
                isClicked = false;
                if (springBehaviourRoutine != null)
                {
                    StopCoroutine(springBehaviourRoutine);
                }
                springBehaviourRoutine = StartCoroutine(SpringBehaviourRoutine());
            }
        }

        private bool IsHand(Transform obj)
        {
            if (obj.CompareTag(HAND_TAG))
            {
                return true;
            }
            // Walks up the parent chain, so a collider counts as a hand if it or any ancestor has
            // the Hand tag.
            return obj.transform.parent != null && IsHand(obj.transform.parent);
        }
        private void SetupCollider()
        {
            boxCollider.isTrigger = true;
            // The box runs along local z from -2 * maxButtonHeight, in front of the sprite, to
            // MinOverpressDistance behind it, divided by the touch sprite's z scale; e.g. with
            // maxButtonHeight 0.1 and scale 1, height is 0.4 and centre 0, spanning -0.2 to 0.2.
            float height = (MinOverpressDistance + maxButtonHeight * 2) / touchSpriteTransform.lossyScale.z;
            boxCollider.center = new Vector3(0, 0, (0.5f * MinOverpressDistance - maxButtonHeight) / touchSpriteTransform.lossyScale.z);
            boxCollider.size = new Vector3(bgSprite.size.x, bgSprite.size.y, height);
        }

        private void UpdateSpritePosition()
        {
            if (positionUpdated)
                return;

            float minDistance = float.PositiveInfinity;
            Collider nearestFinger = null; //nearest finger to be closest object to the button
            foreach (Collider currColl in fingerTipColliderList)
            {
                float currentDistance = CalculateShortestDistance(currColl);
                if (currentDistance < minDistance)
                {
                    minDistance = currentDistance;
                    nearestFinger = currColl;
                }
            }
                
            // A click fires when the nearest finger reaches or passes the plane and the latch is
            // open. The latch re-arms only after the height climbs back to 10% of maxButtonHeight
            // (0.01 for 0.1), so jitter near the plane cannot click repeatedly.
            CurrentButtonHeight = minDistance;    //set new height for button

            //if button position is in activation state
            if (CurrentButtonHeight == 0 && !isClicked)
            {
                HandleClick(nearestFinger);
            }
            else if (CurrentButtonHeight >= 0.1f * maxButtonHeight)
            {
                bgSprite.color = highlightColor;
                isClicked = false;
            }       

            ChangeTouchSpritePosition(CurrentButtonHeight); //move the sprite representation
            positionUpdated = true;
        }

        private float CalculateShortestDistance(Collider fingerTipColl)
        {
            // The normal faces away from the forward axis, so distances are positive on the side
            // where the touch sprite rests and negative behind the button.
            Plane plate = new Plane(-transform.forward, transform.position);
            Vector3 worldPosOfFingerTip = fingerTipColl.bounds.center;
            Vector3 hitPoint = plate.ClosestPointOnPlane(worldPosOfFingerTip);
            // Uses the collider's nearest surface point to the centre's projection, so the
            // fingertip surface, not its centre, sets the distance.
            Vector3 colliderHitPoint = fingerTipColl.ClosestPoint(hitPoint);
            return plate.GetDistanceToPoint(colliderHitPoint);
        }
        private void HandleClick(Collider fingerColl)
        {
            isClicked = true;
            OnClick?.Invoke();

            //Set visuals
            bgSprite.color = clickedColor;
            touchSprite.sprite = clickedSprite;

            //Add feedback when hit
            SYLERIX_Controller controller = fingerColl.GetComponentInParent<SYLERIX_Controller>();
            // Haptics only apply when the finger belongs to an SYLERIX_Controller; a mouse or other
            // collider gets none.
            if (controller != null)
            {
                controller.TriggerHapticPulse(1000, 0.1f);
            }
            // Sound plays only when an AudioSource exists on this object or a parent and it has a
            // clip.
            if (ownAS != null && ownAS.clip != null)
                ownAS.Play();
        }
        private void ChangeTouchSpritePosition(float distanceFromBG)
        {
            //Calculate local position of the touch sprite
            Vector3 localPos = touchSpriteTransform.localPosition;
            // The height is clamped to 0..1 and converted to the touch sprite's local units by its
            // world z scale; negative z moves the sprite in front of the background.
            localPos.z = -Mathf.Clamp01(distanceFromBG) / touchSpriteTransform.lossyScale.z;
            touchSpriteTransform.localPosition = localPos;
        }
        private void InteractabilityChanged(bool value)
        {
            Interactable = value;
            // The IsInteractable setter can run before Awake, so the renderer is fetched here on
            // demand.
            if (bgSprite == null)
                bgSprite = GetComponent<SpriteRenderer>();

            //Setting up the visuals
            if (Interactable)
            {
                bgSprite.color = defaultColor;
                CurrentButtonHeight = maxButtonHeight;
            }
            else //non-interactable
            {
                isClicked = false;
                bgSprite.color = disabledColor;
                CurrentButtonHeight = 0f;
            }
            ChangeTouchSpritePosition(CurrentButtonHeight);
        }
        private System.Collections.IEnumerator SpringBehaviourRoutine()
        {
            while (CurrentButtonHeight < maxButtonHeight)
            {
                // The step scales with maxButtonHeight, so a return from 0 takes about 1/(2π) ≈
                // 0.16 s whatever the rest height; the clamp ends the loop exactly at
                // maxButtonHeight.
                CurrentButtonHeight += maxButtonHeight * Time.deltaTime * 2 * Mathf.PI;
                ChangeTouchSpritePosition(CurrentButtonHeight);
                yield return null;
            }
            springBehaviourRoutine = null;
        }

        // for use without VR
        public void OnMouseDown()
        {
            Debug.Log("OnMouseDown " + name);
            // Fires OnClick directly, without the latch, visuals, haptics or sound of HandleClick.
            OnClick?.Invoke();
        }

        [System.Serializable]
        public class ButtonClickedEvent : UnityEvent { }
    }
}
