using Melritec.Spaces.Utils;
using UnityEngine;

namespace Melritec.Spaces.PlayerRig.Testing
{
    /// <summary>
    /// This component can be used to quickly test functionality of the SpacesRigManager.
    /// </summary>
    public class SpacesRigManagerTest : MonoBehaviour
    {
        [SerializeField]
        private SpacesPlayerRigType _rigType = SpacesPlayerRigType.Desktop;
        /// <summary>
        /// Remembers the last applied type so OnValidate starts a change only when the Inspector
        /// value actually differs.
        /// </summary>
        private SpacesPlayerRigType _previous;

        /// <inheritdoc cref="MonoBehaviour.Start()"/>
        System.Collections.IEnumerator Start()
        {
            // Wait until the SpacesRigManager is initialized. (It may not be initialized if this script happens to run before it.)
            yield return SpacesRigManager.WaitUntilRigInitializedCoroutine();
            Debug.Log("RigManagerTest - Manager Initialized");
            // Copies the manager's live rig type into the Inspector field so the first edit is
            // compared against the real state.
            _rigType = SpacesRigManager.Instance.CurrentRigType;
            _previous = _rigType;
        }

        /// <inheritdoc cref="MonoBehaviour.OnValidate()"/>
        private void OnValidate()
        {
            // return if in editor-only and not playing (hasn't been activaed yet.
            if (!this.enabled || !Application.isPlaying || SpacesRigManager.Instance == null) return;

            // OnValidate runs on every Inspector edit in play mode, not only edits to this field,
            // so the comparison stops repeat activations.
            if (_previous != _rigType)
            {
                Debug.Log("RigManagerTest - Changing Rig");
                // Stays null for None and Other, and activating null switches to having no rig at
                // all.
                SpacesPlayerRig targetRig = null;
                switch (_rigType)
                {
                    case SpacesPlayerRigType.Desktop:
                        Debug.Log("RigManagerTest - Desktop");
                        targetRig = SpacesRigManager.Instance.DesktopRig;
                        break;
                    case SpacesPlayerRigType.Mobile:
                        Debug.Log("RigManagerTest - Mobile");
                        targetRig = SpacesRigManager.Instance.MobileRig;
                        break;
                    case SpacesPlayerRigType.VR:
                        Debug.Log("RigManagerTest - VR");
                        targetRig = SpacesRigManager.Instance.VRRig;
                        break;
                }

                // Updated before the call, so a request refused while another change is running is
                // not retried on the next edit.
                _previous = _rigType;
                SpacesRigManager.Instance.ActivateRig(targetRig);
            }
        }
    }
}
