/*
 * Implements a networked sticky note whose text, colour and size are written by whichever client
 * gains state authority and then applied on every client by static change handlers. Edits start
 * from UI: EditNote opens a modal text dialog, OnSetColor and OnSetSize pick from the serialized
 * colors and scales lists, and each awaits state authority before writing the networked value.
 * Action buttons show while a grab controller hovers the note or the pointer is over its canvas.
 * Deletion needs a two-second button hold or a forwarded delete from the Deletable component, and
 * ends by despawning the note.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Fusion;
using Fusion.XR.Shared;
using Pritatec;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;
using TMPro;

namespace Melritec.Spaces
{
    public partial class StickyNote : NetworkBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public GameObject noteObjectParent;
        public MeshRenderer noteMesh;
        public Canvas canvas;
        public TextMeshProUGUI textObject;
        public StickyNoteProperties.Size size;
        [SerializeField] private Image colorSwapIcon;
        [SerializeField] private UnityEngine.UI.Toggle colorSwapAction;
        [SerializeField] private UnityEngine.UI.Toggle sizeSwapAction;
        [SerializeField] private GameObject actionButtons;
        [SerializeField] private GameObject actionContent;
        [SerializeField] private GameObject deleteButton;
        [SerializeField] private GameObject colorButtonParent;
        [SerializeField] private GameObject sizeButtonParent;
        /// <summary>
        /// Indexed by the int passed to OnSetColor, so each colour button's argument must be a
        /// valid index here.
        /// </summary>
        [SerializeField] private List<Image> colors;
        /// <summary>
        /// Indexed by the Size enum's int value, so entries must follow small, medium, large.
        /// </summary>
        [SerializeField] private List<Vector3> scales;
        [SerializeField] private DeleteHandler deleteHandler;
        [SerializeField] private Deletable deletable;
        
        public Color color = Color.yellow;
        /// <summary>
        /// Seconds the delete button must be held before the note is removed.
        /// </summary>
        private float deleteTimer = 2f;
        private ModalInputDialog inputDialog;
        private Grabbable grabbable;
        /// <summary>
        /// Two separate flags so that leaving one hover source does not hide the buttons while the
        /// other is still active.
        /// </summary>
        private bool isColliderHovering, isCanvasHovering;
        
        private bool deleteTimerActive;
        private Coroutine deleteCoroutine;
        
        private void Awake()
        {
            grabbable = GetComponent<Grabbable>();
            deletable = GetComponent<Deletable>();
            // The serialized deletable reference is overwritten here with the component on this
            // object.
            deletable.OnForwardDelete += DeleteWithController;
            colorSwapAction.onValueChanged.AddListener(ToggleColorChangeButtons);
            sizeSwapAction.onValueChanged.AddListener(ToggleSizeChangeButtons);
            grabbable.OnHoverStart += OnHoverStart;
            grabbable.OnHoverEnd += OnHoverEnd;
            // Buttons start hidden until a hover begins.
            HideButtons();
        }
        
        private void DeleteWithController()
        {
            ConfirmDeletion();
        }
        
        private void OnDestroy()
        {
            colorSwapAction.onValueChanged.RemoveListener(ToggleColorChangeButtons);
            sizeSwapAction.onValueChanged.RemoveListener(ToggleSizeChangeButtons);
            grabbable.OnHoverStart -= OnHoverStart;
            grabbable.OnHoverEnd -= OnHoverEnd;
        }

        private void Start()
        {
            inputDialog = FindObjectOfType<ModalInputDialog>(true);
            // Applies the serialized size locally only; nothing is written to the network.
            SetSize((int)size);
        }

        public void EditNote()
        {
            // An empty note passes a fixed German placeholder and an empty string; otherwise the
            // current text is passed in both places, and the confirm callback writes the result to
            // the network.
            inputDialog.OpenInputDialog(string.IsNullOrEmpty(textObject.text) ? "Inhalt der Notiz" : textObject.text, OnConfirmEditNote, null, string.IsNullOrEmpty(textObject.text) ? "" : textObject.text);
        }

        /// <summary>
        /// Reapplies the stored color and size fields to the mesh material and scale.
        /// </summary>
        public void Restore()
        {
            SetColor(color);
            SetSize((int)size);
        }
        
        /// <summary>
        /// The colour and size panels are mutually exclusive: opening one closes the other.
        /// </summary>
        private void ToggleColorChangeButtons(bool state)
        {
            colorButtonParent.SetActive(state);
            sizeButtonParent.SetActive(false);
        }

        private void ToggleSizeChangeButtons(bool state)
        {
            sizeButtonParent.SetActive(state);
            colorButtonParent.SetActive(false);
        }
        
        private void OnHoverStart(SYLERIX_Controller controller, Interactable interactable)
        {
            isColliderHovering = true;
            SetButtonState();
        }

        private void OnHoverEnd(SYLERIX_Controller controller, Interactable interactable)
        {
            isColliderHovering = false;
            SetButtonState();
        }
        
        public void OnPointerEnter(PointerEventData eventData)
        {
            isCanvasHovering = true;
            SetButtonState();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            isCanvasHovering = false;
            SetButtonState();
        }
        
        public void OnDeleteButtonHold()
        {
            // The active flag stops a second timer coroutine from starting while one is running.
            if (!deleteTimerActive)
            {
                deleteCoroutine = StartCoroutine(DeleteTimer());
            }
        }

        public void OnDeleteButtonReleased()
        {
            if (deleteTimerActive)
            {
                ResetDeleteTimer();
            }
        }

        /// <summary>
        /// Fills the progress circle from 0 to 1 over deleteTimer seconds; at 60 fps each frame
        /// adds about 0.0167 / 2, roughly 0.008, so about 120 frames pass before deletion.
        /// </summary>
        public IEnumerator DeleteTimer()
        {
            deleteTimerActive = true;
        
            float passedTime = 0f;
            while (passedTime < deleteTimer)
            {
                passedTime += Time.deltaTime;
                deleteHandler.progressCircle.fillAmount = passedTime / deleteTimer;
                yield return null;
            }
            ResetDeleteTimer();
            ConfirmDeletion();
        }

        /// <summary>
        /// Used both for an early release and after the hold completes, so the circle returns to 0
        /// and a new hold can start.
        /// </summary>
        private void ResetDeleteTimer()
        {
            if (deleteCoroutine != null)
            {
                StopCoroutine(deleteCoroutine);
            }
            deleteHandler.progressCircle.fillAmount = 0f;
            deleteTimerActive = false;
        }
        
        private void SetButtonState()
        {
            if (isColliderHovering || isCanvasHovering)
            {
                ShowButtons();
            }
            else
            {
                HideButtons();
            }
        }

        private void HideButtons()
        {
            actionButtons.SetActive(false);
            actionContent.SetActive(false);
        }

        private void ShowButtons()
        {
            actionButtons.SetActive(true);
            actionContent.SetActive(true);
        }
        
        /// <summary>
        /// Only writes the networked colour; ColorChanged then applies it on every client.
        /// </summary>
        public async void OnSetColor(int colorEnumIndex)
        {
            await Object.WaitForStateAuthority();
            noteColor = colors[colorEnumIndex].color;
        }

        public async void OnSetSize(int sizeValue)
        {
            await Object.WaitForStateAuthority();
            noteSize = (uint)sizeValue;
        }
        
        private void SetColor(Color color)
        {
            // A new material copy per call keeps recolouring from affecting other renderers that
            // share the original material.
            Material noteMaterial = new Material(noteMesh.sharedMaterial);
            colorSwapIcon.color = color;
            noteMaterial.color = color;
            noteMesh.sharedMaterial = noteMaterial;
        }

        private void SetSize(int sizeValue)
        {
            noteObjectParent.transform.localScale = scales[sizeValue];
        }

        private async void ConfirmDeletion()
        {
            await Object.WaitForStateAuthority();
            // If authority is not obtained only a warning is logged and the note stays.
            if (HasStateAuthority) Runner.Despawn(Object);
            else Debug.LogWarning("Failed to get Authority!", this);
        }

        private void CancelDeletion()
        {}
        
        private async void OnConfirmEditNote(string text)
        {
            await Object.WaitForStateAuthority();
            noteText = text;
        }
        
        /// <summary>
        /// Null or empty text is ignored, so the previously displayed text remains.
        /// </summary>
        private void ChangeText(string noteContent)
        {
            if (!string.IsNullOrEmpty(noteContent))
            {
                textObject.text = noteContent;
            }
        }
        
        /// <summary>
        /// Preserve keeps the linker from stripping this handler, which nothing in this class calls
        /// directly.
        /// </summary>
        [UnityEngine.Scripting.Preserve]
        protected static void TextChanged(Changed<StickyNote> changed)
        {
            changed.Behaviour.ChangeText(changed.Behaviour.noteText.ToString());
        }
        
        [UnityEngine.Scripting.Preserve]
        protected static void ColorChanged(Changed<StickyNote> changed)
        {
            // Mirrors the networked colour into the public field so that Restore later reapplies
            // the same colour.
            changed.Behaviour.color = changed.Behaviour.noteColor;
            changed.Behaviour.SetColor(changed.Behaviour.noteColor);
        }
        
        [UnityEngine.Scripting.Preserve]
        protected static void SizeChanged(Changed<StickyNote> changed)
        {
            // Converts the networked uint back to the enum, e.g. noteSize 2 becomes large and uses
            // scales[2].
            changed.Behaviour.size = (StickyNoteProperties.Size)(int)changed.Behaviour.noteSize;
            changed.Behaviour.SetSize((int)changed.Behaviour.noteSize);
        }
    }
}
