/*
 * Keeps a cable current by hooking UpdateCable to Application.onBeforeRender while enabled. Each
 * update recomputes the curve through CurveCalculation, then lets DrawCable update. With
 * updateSelf off, no hook is added and DrawCable is never fetched, so an outside caller must drive
 * Setup and UpdateCable.
 */
using System.ComponentModel;
using UnityEngine;

namespace Spaces.Common
{
    [RequireComponent(typeof(CurveCalculation))]
    public class Cable : MonoBehaviour
    {
        [Description("If true, the cable will update itself. Leave it on true if you don't know what it means.")]
        [SerializeField] bool updateSelf = true;
        
        private DrawCable drawCable;
        private CurveCalculation curve;

        void Awake()
        {
            if (updateSelf)
            {
                drawCable = GetComponent<DrawCable>();
            }
            curve = GetComponent<CurveCalculation>();
        }

        void OnEnable()
        {
            if (updateSelf)
            {
                Application.onBeforeRender += UpdateCable;
            }
        }

        void OnDisable()
        {
            if (updateSelf)
            {
                Application.onBeforeRender -= UpdateCable;
            }
        }

        /// <summary>
        /// Removing a handler that is not subscribed has no effect, so repeating OnDisable's
        /// removal changes nothing.
        /// </summary>
        void OnDestroy()
        {
            if (updateSelf)
            {
                Application.onBeforeRender -= UpdateCable;
            }
        }
        
        public void Setup()
        {
            if (updateSelf)
            {
                drawCable.Setup();
            }
            curve.Setup();
        }

        public void UpdateCable()
        {
            if (!gameObject.activeSelf) return;
            
            // The curve is recomputed before the drawer updates.
            curve.UpdateCurve();
            if (updateSelf)
            {
                drawCable.UpdateCable();
            }
        }

    }
}
