/*
 * Puts a rigidbody back at its starting pose, or at an optional custom transform, two seconds
 * after it touches a collider tagged Teleport or Reset. Awake records the starting pose.
 * OnCollisionStay arms a timer, and Update performs the return once the timer runs out. Grabbing
 * the object cancels a pending return.
 */
using UnityEngine;

namespace Pritatec
{
    public class ReturnToStartPosition : MonoBehaviour
    {
        Vector3 startPos = Vector3.zero;
        Quaternion startRot = Quaternion.identity;
        [SerializeField]
        private Transform customPosition;

        private Rigidbody ownRB;
        private const float returnTime = 2;
        private bool isReturning = false;
        private float isReturningStarttime = 0;

        BaseGrabbable baseGrabbable;

        private void Awake()
        {
            startPos = transform.position;
            startRot = transform.rotation;
            ownRB = GetComponent<Rigidbody>();
        }

        private void Start()
        {
            baseGrabbable = GetComponent<BaseGrabbable>();
        }

        private void Update()
        {
            // While contact continues, OnCollisionStay rearms the timer on the next physics step,
            // which restarts the two-second wait.
            if (baseGrabbable.IsGrabbed)
            {
                isReturning = false;
            }

            if (isReturning && Time.time >= isReturningStarttime + returnTime)
            {
                ReturnToStart();
            }
        }

        private void OnCollisionStay(Collision collision)
        {
            if (isReturning)
            {
                return;
            }

            // The tag strings come from TagData, so renaming a tag in the project means changing
            // them there as well.
            if (collision.collider.tag == TagData.teleport || collision.collider.tag == TagData.reset)
            {
                isReturning = true;
                isReturningStarttime = Time.time;
            }
        }

        public void ReturnToStart()
        {
            if (customPosition != null)
            {
                transform.position = customPosition.position;
                transform.rotation = customPosition.rotation;
            }
            else
            {
                transform.position = startPos;
                transform.rotation = startRot;
            }

            // Clears both velocities so the object stays at the restored pose instead of keeping
            // its old motion.
            ownRB.velocity = Vector3.zero;
            ownRB.angularVelocity = Vector3.zero;
            isReturning = false;
        }
    }
}
