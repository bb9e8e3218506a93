using UnityEngine;

namespace Melritec.Spaces.PlayerRig
{
    /// <summary>
    /// This component makes sure that the Player Root and Player Head are assigned as children of the root and head of the currently active rig.
    /// </summary>
    public class SpacesRigAnchorManager : MonoBehaviour
    {
        [SerializeField]
        private Transform _localPlayerRoot;

        [SerializeField]
        private Transform _localPlayerHead;

        /// <inheritdoc cref="MonoBehaviour.OnEnable()"/>
        private void OnEnable()
        {
            // Subscribing before the check below means a change that completes later is still
            // caught even if no rig is active yet.
            SpacesRigManager.Instance.rigChanged += RigChanged;
            if (SpacesRigManager.Instance.CurrentRig != null)
            {
                // A rig may already be active before this component is enabled, so the handler is
                // run once by hand to attach to it.
                RigChanged(null, new SpacesRigManagerBase.RigChangedEventArgs(null, SpacesRigManager.Instance.CurrentRig));
            }
        }
        /// <inheritdoc cref="MonoBehaviour.OnDisable()"/>
        private void OnDisable()
        {
            SpacesRigManager.Instance.rigChanged -= RigChanged;
        }

        /// <summary>
        /// Event Handler for the RigChanged event of the SpacesRigManager.
        /// This method assigns the child of the players root and head to the active rig.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event Args.</param>
        private void RigChanged(object sender, SpacesRigManagerBase.RigChangedEventArgs e)
        {
            var newRig = e.NextRig;
            // A null next rig happens when the manager switches to no rig; root and head then keep
            // their world pose under this object.
            if (newRig == null)
            {
                // Stay where you are, parented to this object.
                _localPlayerRoot.SetParent(this.transform, true);
                _localPlayerHead.SetParent(this.transform, true);
            }
            else
            {
                // worldPositionStays is false so root and head snap onto the rig's anchors instead
                // of keeping their old world offset.
                _localPlayerRoot.SetParent(newRig.Root, false);
                _localPlayerHead.SetParent(newRig.Head, false);
            }
        }
    }
}
