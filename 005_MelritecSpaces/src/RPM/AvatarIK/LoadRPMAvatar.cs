using UnityEngine;

namespace Melritec.Spaces.RPM.AvatarIK
{
    /// <summary>
    /// Base of the components that take a loaded Ready Player Me avatar onto the player's rig. It
    /// keeps the avatar; a subclass adds its body setup (LoadRPMAvatarIK: the VR IK).
    /// </summary>
    public class LoadRPMAvatar : MonoBehaviour
    {
        protected GameObject loadedAvatar;

        /// <summary>
        /// targetSize is the user's body height to scale to, 0 for no scaling (used by subclasses).
        /// </summary>
        protected virtual void AvatarLoadedCallback(GameObject avatar, float targetSize = 0f)
        {
            loadedAvatar = avatar;
        }
    }
}
