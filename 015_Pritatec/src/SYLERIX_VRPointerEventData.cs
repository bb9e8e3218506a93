/*
 * Extends pointer event data with controller-specific state: the controller, analog trigger
 * pressure and trigger flags, a OneEuroFilterVector3 for the cursor, and two canvases.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Pritatec
{
    /// <summary>
    /// An extended Pointer Event
    /// </summary>
    public class SYLERIX_VRPointerEventData : PointerEventData
	{
		public SYLERIX_VRPointerEventData(EventSystem eventSystem) : base(eventSystem) { }

		public float AnalogPressure;
		public SYLERIX_Controller Controller;
		public OneEuroFilterVector3 CursorFilter;
		public Canvas FilterCanvas;
		public Canvas CaptureCanvas;

		public bool TriggerDown;
		public bool TriggerWentDownThisFrame;
    }
}
