using UnityEngine;

namespace Spaces.Demo
{
    public class AllwaysFaceCamera : MonoBehaviour
    {
        private Transform camera;
        private Transform transform;

        // Start is called before the first frame update
        void Start()
        {
            camera = Camera.main.transform;
            transform = gameObject.transform;
        }

        // Update is called once per frame
        void Update()
        {
            // LookAt aims forward at the camera; the next line turns 180° about Y and drops pitch
            // and roll.
            transform.LookAt(camera.position);
            //Make it Allways face the camera
            transform.localEulerAngles = new Vector3(0f, transform.localEulerAngles.y + 180f, 0f);
        }
    }
}
