using UnityEngine;

namespace Pritatec
{
    //creates a ping pong movment between a Start a and End b point for the Gameobject mesh
    public class PingPong : MonoBehaviour
    {
        public GameObject mesh;

        [Range(0f, 1f)] public float speed = 1;

        public Transform a, b;
        public bool stopMotion;
        float myTime;

        public bool SetStopMotion { set => stopMotion = value; }

        private void Awake()
        {
            myTime = Time.time;    
        }

        void Update()
        {
            // Time does not advance while stopped, so the motion resumes where it paused.
            if (!stopMotion)
            {
                myTime += Time.deltaTime;
                // Runs 0→1→0 with a period of 2/speed seconds, for example 4 s at speed 0.5.
                // SmoothStep eases the motion near a and b.
                var rad = Mathf.PingPong(myTime * speed, 1.0f);
                mesh.transform.position = Vector3.Lerp(a.position, b.position, Mathf.SmoothStep(0.0f, 1.0f, rad));
            }
        }

    }
}
