// Stand-in for UnityEngine.CharacterController: the capsule collider that moves a character (here only the type, enabled and its transform).
namespace UnityEngine
{
    public partial class CharacterController : Collider { }
}
