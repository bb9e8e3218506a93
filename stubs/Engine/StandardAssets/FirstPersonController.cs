// Stand-in for Unity Standard Assets' FirstPersonController: the first-person walker whose mouse look can be restarted from its current rotation.
using UnityEngine;

namespace UnityStandardAssets.Characters.FirstPerson
{
    [RequireComponent(typeof(CharacterController))]
    public class FirstPersonController : MonoBehaviour
    {
        /// <summary>Takes the current rotation as the start of the mouse look (the stand-in has no mouse look of its own).</summary>
        public void InitMouseLook() { }
    }
}
