using Melritec.Spaces.Utils;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// This script is responsible for the height button controls (shortcuts)
    /// </summary>

    [RequireComponent(typeof(CharacterController))]
    public class HeightController : MonoBehaviour
    {
        CharacterController cc;
        public float step = 0.01f;

        // Start is called before the first frame update
        void Start()
        {
            cc = GetComponent<CharacterController>();
            // Registers with the hotkey manager, which must already exist when this Start runs.
            Singleton<HotkeyManager>.Instance.InitHeightController(this);
        }

        public void MoveUp()
        {
            cc.height += step;
        }

        public void MoveDown()
        {
            // Stops lowering once height reaches zero; a height just above zero can still drop
            // below it by up to one step, e.g. 0.005 - 0.01 = -0.005.
            if (cc.height <= 0) { return; }
            cc.height -= step;
        }
    }
}
