/*
 * Spins a mesh about one axis every frame, with its speed swinging smoothly between minSpeed and
 * maxSpeed along a sine wave. Awake fixes the axis and space from the inspector values, so
 * changing them later has no effect.
 */
using UnityEngine;

namespace Pritatec
{
    public class GazeAttractorRotator : MonoBehaviour
    {
        public GameObject mesh;
        public float frequency = 3;
        public float minSpeed = 1.5f;
        public float maxSpeed = 2f;
        [Tooltip("use the local axis for rotation")]
        public bool localSpace = true;
        public enum RotationAxis { x, y, z };

        private float rotationSpeed;
        private float t;
        private float timer;
        private Vector3 rotationDirection = Vector3.left;

        private Space rotationSpace = Space.Self;
        public RotationAxis rotationAxis = new RotationAxis();

        void Awake()
        {
            switch (rotationAxis)
            {
                case RotationAxis.x:
                    // The x option turns about negative x.
                    rotationDirection = Vector3.left;
                    break;

                case RotationAxis.y:
                    rotationDirection = Vector3.up;
                    break;

                case RotationAxis.z:
                    rotationDirection = Vector3.forward;
                    break;
            }

            rotationSpace = localSpace ? Space.Self : Space.World;
        }

        // Update is called once per frame
        void Update()
        {
            // t stays within 0 to 1. At timer 0 it is 0.5, so with the defaults the first frame
            // turns by 1.75 degrees.
            t = 0.5f + 0.5f * Mathf.Sin(timer);

            rotationSpeed = Mathf.Lerp(minSpeed, maxSpeed, t);

            mesh.transform.Rotate(rotationDirection * rotationSpeed, rotationSpace);

            timer = timer + Time.deltaTime * frequency;
        }
    }
}
