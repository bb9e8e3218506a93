// Stand-in for the standard assets' first-person controller (UnityStandardAssets.Characters.FirstPerson): there is no mouse look here to re-initialise.
namespace UnityStandardAssets.Characters.FirstPerson
{
    public partial class FirstPersonController : UnityEngine.MonoBehaviour
    {
        /// <summary>Takes the current rotation as the mouse look's start (no mouse look is simulated).</summary>
        public void InitMouseLook() { }
    }
}
