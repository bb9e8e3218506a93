/*
 * Holds the local player's placeholder hand models and a flag for hiding avatar hands;
 * HideLocalPlayerHands switches the placeholders off, and SetHideHandsForLocalPlayer sets the
 * flag.
 */
using Fusion.XR.Shared;
using Melritec.Spaces.PlayerRig;
using Melritec.Spaces.Utils;
using UnityEngine;

namespace Melritec.Spaces
{
    // This class tells all avatars wether to show their own hands or not
    public class LocalPlayerHandsController : Singleton<LocalPlayerHandsController>
    {
        /// <summary>
        /// Only stored here; SetHideHandsForLocalPlayer is its one writer in this class, and
        /// nothing in this class reads it.
        /// </summary>
        public bool hideAvatarHands = false;

        [Tooltip("Will be disabled when the actual avatar is loaded.")]
        public GameObject localPlayerHandModelLeft;
        [Tooltip("Will be disabled when the actual avatar is loaded.")]
        public GameObject localPlayerHandModelRight;

        public void HideLocalPlayerHands()
        {
            // Each model is checked on its own, so an unassigned one does not stop the other from
            // being hidden; nothing here switches them back on.
            if (localPlayerHandModelLeft != null)
            {
                localPlayerHandModelLeft.SetActive(false);
            }

            if (localPlayerHandModelRight != null)
            {
                localPlayerHandModelRight.SetActive(false);
            }
        }

        public void SetHideHandsForLocalPlayer(bool hide)
        {
            hideAvatarHands = hide;
        }
    }
}
