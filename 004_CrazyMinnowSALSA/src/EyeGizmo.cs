/*
 * Draws an "EyeGizmo" icon at the object's position in the Scene view while showGizmo is on;
 * ToggleShowGizmo flips that flag.
 */
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public class EyeGizmo : MonoBehaviour
    {
        public bool inspStateFoldoutSettings = true;
        public bool showGizmo = true;

        public void ToggleShowGizmo()
        {
            showGizmo = !showGizmo;
        }

        private void OnDrawGizmos()
        {
            if (showGizmo) Gizmos.DrawIcon(transform.position, "EyeGizmo", true);
        }
    }
}
