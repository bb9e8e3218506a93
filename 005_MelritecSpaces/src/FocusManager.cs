/*
 * Base component for focus behaviour on an interactable object. Every hook is virtual and empty
 * here except Awake, which falls back to the scene's DesktopFocusManager when none is assigned in
 * the inspector. Subclasses override the hover and focus hooks they need.
 */
using Pritatec;
using UnityEngine;
using Melritec.Spaces.Drawing;
using Melritec.Spaces.DesktopFocus;

namespace Melritec.Spaces
{
    public class FocusManager : MonoBehaviour
    {
        public Interactable interactable;
        [Space] public SYLERIX_Controller controller;
        public DesktopFocusManager focusManager;
        
        /// <summary>
        /// Subclasses that override Awake must call base.Awake to keep this fallback lookup.
        /// </summary>
        protected virtual void Awake()
        {
            if (focusManager == null)
            {
                focusManager = FindObjectOfType<DesktopFocusManager>();
            }
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void Update()
        {
        }

        public virtual void OnHover(SYLERIX_Controller controller, Interactable interactable)
        {
        }

        public virtual void OnNoHover(SYLERIX_Controller controller, Interactable interactable)
        {
        }

        protected virtual void DisableHover()
        {
        }

        public virtual void ActivateFocus()
        {
        }

        public virtual void ResetFocus()
        {
        }
    }
}
