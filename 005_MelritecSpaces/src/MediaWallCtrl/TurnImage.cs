using UnityEngine;

namespace Melritec.Spaces.MediaWallCtrl
{
    /// <summary>
    /// Spins a loading indicator around its z axis while enabled.
    /// </summary>
    public class TurnImage : MonoBehaviour
    {
        [Tooltip("Degrees per second; negative turns clockwise.")]
        [SerializeField] private float speed = -180f;

        private void Update()
        {
            transform.Rotate(0f, 0f, speed * Time.deltaTime);
        }
    }
}
