/*
 * Declares callbacks for an object that a held grabbable hovers over: enter, exit and release.
 */
using UnityEngine;

namespace Pritatec {
	public interface IGrabbableDragOverHandler {
	
		public void OnGrabbableHoverEnter(SYLERIX_Controller controller, Grabbable grabbable);
		public void OnGrabbableHoverExit(SYLERIX_Controller controller, Grabbable grabbable);
		public void OnGrabbableHoverRelease(SYLERIX_Controller controller, Grabbable grabbable);

	}
}
