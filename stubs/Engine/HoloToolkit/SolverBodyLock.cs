// Stand-in for the mixed-reality toolkit's body-lock solver (HoloToolkit.Unity): the offset it keeps from the body, as data; nothing is moved.
namespace HoloToolkit.Unity
{
    public partial class SolverBodyLock : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Vector3 offset = new UnityEngine.Vector3(0, 0, 2);
    }
}
