using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// A loading spinner: turns its object clockwise around z while enabled.
    /// </summary>
    public class TurnImage : MonoBehaviour
    {
        [SerializeField] private float degreesPerSecond = 180f;

        private void Update()
        {
            transform.Rotate(0f, 0f, -degreesPerSecond * Time.deltaTime);
        }
    }
}
