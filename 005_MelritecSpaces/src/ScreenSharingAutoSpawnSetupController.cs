/*
 * Sets up a networked screen-sharing object spawned for a fixed screen in the room. Spawned wires
 * the start button to the child ScreenSharingController and remembers that controller's
 * GameObject. SetScreenData, called by the spawner, writes the screen's size and start-button
 * transform into Fusion networked properties. Their OnChanged callbacks then apply the size as
 * scale and camera size and place the button on each peer where the values change.
 */
using Fusion;
using UnityEngine;
using Pritatec;
using TMPro;

namespace Melritec.Spaces
{
    public class ScreenSharingAutoSpawnSetupController : NetworkBehaviour
    {
        [SerializeField]
        private VRButton startButton;
        GameObject screenSharingSetup;
        [Networked(OnChanged = nameof(OnSizeChanged)), UnitySerializeField]
        private float size { get; set; }
        [Networked(OnChanged = nameof(OnStartButtonTransformChanged))]
        private NetworkTransformStruct startButtonTransform { get; set; }

        public override void Spawned()
        {
            ScreenSharingController screenSharingController = GetComponentInChildren<ScreenSharingController>();
            if (screenSharingController == null)
            {
                Debug.LogError("ScreensharingController not found.");
                return;
            }
            // Clicking the start button starts sharing on the child controller; when no controller
            // is found, the button stays unwired and screenSharingSetup stays unset.
            startButton.OnClick.AddListener(screenSharingController.InitScreenShare);
            screenSharingSetup = screenSharingController.gameObject;
        }

        public void SetScreenData(SpacesFixedScreenSharingScreen screenData)
        {
            Debug.Log("SetScreenData called");
            size = screenData.size;
            // The struct is filled locally and assigned once, so the networked property changes in
            // a single step.
            NetworkTransformStruct startButtonTransform = new NetworkTransformStruct();
            startButtonTransform.position = screenData.vrStartButton.position;
            startButtonTransform.rotation = screenData.vrStartButton.rotation;
            startButtonTransform.scale = screenData.vrStartButton.localScale;
            this.startButtonTransform = startButtonTransform;
        }

        public static void OnSizeChanged(Changed<ScreenSharingAutoSpawnSetupController> changed)
        {
            Debug.Log("OnSizeChanged called");
            // Scales uniformly by size; for example, size 2 gives a localScale of (2, 2, 2).
            changed.Behaviour.screenSharingSetup.transform.localScale = new Vector3(changed.Behaviour.size, changed.Behaviour.size, changed.Behaviour.size);
            Debug.Log("Changed.Behaviour.size: " + changed.Behaviour.size + " -> " + changed.Behaviour.screenSharingSetup.transform.localScale + " -> " + changed.Behaviour.screenSharingSetup.transform.position + " -> " + changed.Behaviour.screenSharingSetup.transform.rotation + " -> " + changed.Behaviour.screenSharingSetup.transform.localScale);
            // Inactive cameras are included, and the orthographic size follows the scale; size 2
            // gives 2 * 0.81 = 1.62.
            changed.Behaviour.screenSharingSetup.GetComponentInChildren<Camera>(true).orthographicSize = changed.Behaviour.size * 0.81f;
        }

        public static void OnStartButtonTransformChanged(Changed<ScreenSharingAutoSpawnSetupController> changed)
        {
            Debug.Log("OnStartButtonTransformChanged called");
            changed.Behaviour.startButton.transform.position = changed.Behaviour.startButtonTransform.position;
            changed.Behaviour.startButton.transform.rotation = changed.Behaviour.startButtonTransform.rotation;
            changed.Behaviour.startButton.transform.localScale = changed.Behaviour.startButtonTransform.scale;
            changed.Behaviour.startButton.GetComponentInChildren<TextMeshPro>().text = "Screensharing";
        }
    }
}
