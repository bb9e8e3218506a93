/*
 * Canvas version of the VR button: colours and sprites go to UI Images, the box collider is sized
 * from the RectTransform in canvas units, and EventSystem pointer events are routed by type. A
 * mouse pointer down clicks at once and springs back, and mouse hover is held each frame by
 * Update. Pointer events of type SYLERIX_VRPointerEventData go to the inherited far hover and far
 * release handlers, and hand touch through the trigger works as in the base class.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Pritatec
{
	/// <summary>
	/// A simple button that the player can touch and press via VR controllers, adopted for usage in a canvas space.
	///
	/// - Attach this script to a GameObject that has both a <see cref="BoxCollider"/> and a <see cref="Image"/>.
	/// - Assign a child image (the “touching” element that follows the player’s finger) to <see cref="touchSpriteImage"/>.
	/// - The button will invoke its <see cref="VRButton.OnClick"/> event whenever pressed.
	/// </summary>
	public class VRUIButton : VRButton, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, IDragHandler
	{
		public Image bgImage;
		[FormerlySerializedAs("TouchBaseImage")] public Image touchSpriteImage;

		private bool isPointerOver = false;

		public UnityEvent onPointerEnter;
		public UnityEvent onPointerExit;

		#region Unity step functions
		/// <summary>
		/// Waits one frame and forces a canvas layout so the rect sizes read by SetupCollider are
		/// final.
		/// </summary>
		protected IEnumerator Start()
		{
			yield return null;
			Canvas.ForceUpdateCanvases();

			base.Start();
		}

		protected override void OnEnable()
		{
			if (bgImage == null)
			{
				bgImage = GetComponent<Image>();
			}

			// Builds the collider early only while it still has the default 1×1×1 size, so it is
			// not rebuilt on every enable.
			if (boxCollider.size == Vector3.one)
			{
				SetupCollider();
			}

			InteractabilityChanged(Interactable);
		}

		private void Update()
		{
			// Holds the hover height every frame while the mouse is over the button and it is not
			// clicked, overriding the spring.
			if (IsInteractable && isPointerOver && !isClicked)
			{
				CurrentButtonHeight = mouseOverButtonHeightFactor * maxButtonHeight;
				ChangeTouchSpritePosition(CurrentButtonHeight);
				ToHightlighColorAndSprite();
			}
		}
		#endregion

		protected override void ToDefaultColorAndSprite()
		{
			bgImage.color = defaultColor;
			if (defaultSprite != null &&
				useSpriteSwap)
			{
				touchSpriteImage.sprite = defaultSprite;
			}
		}

		protected override void ToClickedColorAndSprite()
		{
			bgImage.color = clickedColor;
			if (clickedSprite != null &&
				useSpriteSwap)
			{
				touchSpriteImage.sprite = clickedSprite;
			}
		}

		protected override void ToHightlighColorAndSprite()
		{
			bgImage.color = highlightColor;
			if (defaultSprite != null &&
				useSpriteSwap)
			{
				touchSpriteImage.sprite = defaultSprite;
			}
		}

		protected override void ToDisabledColorAndSprite()
		{
			bgImage.color = disabledColor;
			if (defaultSprite != null &&
				useSpriteSwap)
			{
				touchSpriteImage.sprite = defaultSprite;
			}
		}

		protected override void InteractabilityChanged(bool value)
		{
			Interactable = value;

			// Any mouse hover is dropped whenever interactability changes.
			isPointerOver = false;

			if (bgImage == null)
			{
				bgImage = GetComponent<Image>();
			}

			if (Interactable)
			{
				ToDefaultColorAndSprite();
				CurrentButtonHeight = maxButtonHeight;
			}
			else
			{
				isClicked = false;
				registeredColliders.Clear();
				ToDisabledColorAndSprite();
				CurrentButtonHeight = 0;
			}

			if (touchSpriteTransform == null)
			{
				// Requires touchSpriteImage to be assigned when touchSpriteTransform has not been
				// set yet.
				touchSpriteTransform = touchSpriteImage.transform;
			}

			if (springBehaviourRoutine != null)
			{
				StopCoroutine(springBehaviourRoutine);
			}
			ChangeTouchSpritePosition(CurrentButtonHeight);
		}

		protected override void SetupCollider()
		{
			boxCollider.isTrigger = true;

			float pixelsPerUnit = 1f;
			var canvas = GetComponentInParent<Canvas>();
			if (canvas != null)
			{
				// Converts world-sized heights to canvas units; e.g. canvas scale 0.001 and
				// maxButtonHeight 0.1 give a centre z of -100 and a depth of (0.2 + 0.1) × 1000 =
				// 300.
				pixelsPerUnit = 1 / canvas.transform.localScale.z;
			}

			var zSize = MinOverpressDistance + maxButtonHeight;
			zSize *= pixelsPerUnit;

			boxCollider.center = new Vector3(0, 0, -maxButtonHeight * pixelsPerUnit);
			boxCollider.size = new Vector3(bgImage.rectTransform.rect.width, bgImage.rectTransform.rect.height, zSize);

		}

		#region PointerDown/Drag/Up and Enter/Exit Handlers
		public void OnPointerDown(PointerEventData eventData)
		{
			if (!IsInteractable || eventData.button != PointerEventData.InputButton.Left) return;
			// VR pointer presses are skipped here; far presses go through the analog press path.
			if (eventData is SYLERIX_VRPointerEventData) { return; }

			CurrentButtonHeight = 0;
			ChangeTouchSpritePosition(CurrentButtonHeight);

			// The spring is started before the click, so the button returns to rest after a mouse
			// press.
			if (springBehaviourRoutine == null)
			{
				springBehaviourRoutine = StartCoroutine(SpringBehaviourRoutine());
			}

			HandleClick();
		}

		public void OnDrag(PointerEventData eventData)
		{
			
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (!IsInteractable || eventData.button != PointerEventData.InputButton.Left) return;
			// Only far (VR) pointer releases are handled here.
			if (eventData is SYLERIX_VRPointerEventData vrData)
			{
				OnFarRelease(vrData.Controller);
			}
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (!IsInteractable) return;

			if (eventData is SYLERIX_VRPointerEventData )
			{
				OnFarHoverEnter();
			}
			else
			{
				// The mouse hover itself is applied each frame in Update.
				isPointerOver = true;
			}

			springBehaviourRoutine = null;

			onPointerEnter?.Invoke();
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			// Cleared before the interactable check so Update stops holding the hover height even
			// while disabled.
			isPointerOver = false;

			if (!IsInteractable) return;

			// A VR hover passes its controller; a mouse exit springs the button back.
			if (eventData is SYLERIX_VRPointerEventData vrData)
			{
				OnFarHoverExit(vrData.Controller);
			}
			else if (springBehaviourRoutine == null)
			{
				springBehaviourRoutine = StartCoroutine(SpringBehaviourRoutine());
			}

			onPointerExit?.Invoke();
		}
		#endregion
	}
}
