/*
 * Sets a renderer's material to onMaterial or offMaterial to follow a synced bool. It applies the
 * current value on enable and then reacts to change events until disabled.
 */
using UnityEngine;

namespace Spaces.Utils
{
    public class MaterialToggle : MonoBehaviour
    {
        [SerializeField] private SyncVars.BoolVar status;
        [SerializeField] private Material onMaterial;
        [SerializeField] private Material offMaterial;
        [SerializeField] private Renderer targetRenderer;

        private void OnEnable()
        {
            if (status != null)
            {
                status.onValueChanged += OnStatusChanged;
                // Applied immediately, so the renderer matches the current value even if no change
                // event follows.
                OnStatusChanged(status.Value);
            }
        }

        private void OnDisable()
        {
            if (status != null)
            {
                status.onValueChanged -= OnStatusChanged;
            }
        }

        private void OnStatusChanged(bool status)
        {
            if (targetRenderer != null)
            {
                // A missing renderer skips the update, while an unassigned material is assigned as
                // null.
                targetRenderer.material = status ? onMaterial : offMaterial;
            }
        }
    }
}
