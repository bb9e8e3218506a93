/*
 * Declares callbacks for objects pressed from afar: hover enter and exit, pressure-valued analog
 * press, and release.
 */
using UnityEngine;

namespace Pritatec {

	public interface IFarPressable {

		public bool AllowFarInteraction { get; }

		public void OnFarHoverEnter();
		public void OnFarHoverExit(SYLERIX_Controller controller);
		public void OnFarAnalogPress(float pressure, SYLERIX_Controller controller);
		public void OnFarRelease(SYLERIX_Controller controller);
		
	}
}
