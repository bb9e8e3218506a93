/*
 * Holds one process-wide texture property name, defaulting to "_MainTex", which a component
 * overwrites with its own field when enabled.
 */
using UnityEngine;

namespace CrazyMinnow.SALSA {
    public static class SalsaSettings {
        public static string RenderPipelineTextureName = "_MainTex";
    }

    public class SalsaSettingsConfigurator : MonoBehaviour {
        public string texturePropertyName;
        /// <summary>
        /// Every enable rewrites the shared static, so the most recently enabled configurator sets
        /// the name.
        /// </summary>
        private void OnEnable () {
            SetName( texturePropertyName );
        }

        public void SetName ( string newName ) {
            SalsaSettings.RenderPipelineTextureName = newName;
        }
    }
}
