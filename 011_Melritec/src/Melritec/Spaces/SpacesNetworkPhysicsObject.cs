/*
 * Passes network authority over other networked rigidbodies when this object hits or touches them.
 * On a collision while this client holds authority, the faster of the two bodies requests
 * authority over the slower one. It waits up to two seconds, then applies an elastic impulse to
 * both and makes the other body non-kinematic. On a trigger contact while this object is grabbed,
 * it requests authority over the touched body unless that body is held or snapped, then turns it
 * dynamic and wakes it. Start caches the components both paths read, including on the other
 * object.
 */
using System.Collections;
using UnityEngine;
using Pritatec;

namespace Melritec.Spaces
{
	[RequireComponent(typeof(Rigidbody))]
	[RequireComponent(typeof(SpacesNetworkIdentity))]
	[RequireComponent(typeof(SpacesNetworkTransform))]
	public class SpacesNetworkPhysicsObject : MonoBehaviour
	{
		public Rigidbody rb { get; private set; }
		private Collider[] colliders;
		public SpacesNetworkIdentity networkIdentity { get; private set; }
		public SpacesNetworkTransform networkTransform { get; private set; }
		public SpacesNetworkGrabbable networkGrabbable { get; private set; }
        private Grabbable grabbable;
        private bool isHandlingCollision = false;
       


        public void Start()
        {
            rb = GetComponent<Rigidbody>();
            colliders = GetComponentsInChildren<Collider>();
            networkIdentity = GetComponent<SpacesNetworkIdentity>();
            networkTransform = GetComponent<SpacesNetworkTransform>();
            grabbable = GetComponent<Grabbable>();

        }

        private void OnCollisionEnter(Collision collision)
        {
            if (!isHandlingCollision)
            {
                StartCoroutine(HandleCollision(collision));
            }
        }

        private IEnumerator HandleCollision(Collision collision)
        {
            // This side acts only when this client holds authority and a request delegate is set.
            if (networkIdentity == null || !networkIdentity.HasAuthority || networkIdentity.requestAuthorityDelegate == null)
            {
                yield break;
            }
            SpacesNetworkPhysicsObject otherPhysicsObject = collision.gameObject.GetComponent<SpacesNetworkPhysicsObject>();
            if (otherPhysicsObject != null)
            {
                // A disabled component on the other object opts it out. SpacesNetworkGrabbable
                // disables it on objects snapped into a carried one.
                if (otherPhysicsObject.enabled ==false)
                    yield break;

                if (otherPhysicsObject.networkIdentity == null)
                    yield break;

                if (otherPhysicsObject.networkTransform.targetIsGrabbed)
                    yield break;

                // The strict comparison means at most one body of the pair acts. At 3 m/s against
                // 1 m/s this side handles the collision, and at equal speeds neither does.
                if (rb.velocity.magnitude > otherPhysicsObject.rb.velocity.magnitude)
                {
                    float collisionTime = Time.time;
                    Vector3 presentPosition = otherPhysicsObject.rb.position;
                    Vector3 presentVelocity = otherPhysicsObject.rb.velocity;

                    // Read before the wait, so the impulse uses values from the moment of contact
                    // rather than from up to two seconds later.
                    Vector3 collisionNormal = collision.contacts[0].normal;
                    Vector3 relativeVelocity = collision.relativeVelocity;

                    otherPhysicsObject.networkIdentity.RequestAuthority();
                    // Gives up after two seconds of Time.time if authority never arrives.
                    yield return new WaitUntil(() => otherPhysicsObject.networkIdentity.HasAuthority || Time.time - collisionTime > 2);
                    if (!otherPhysicsObject.networkIdentity.HasAuthority)
                    {
                        Debug.LogWarning($"Failed to get authority for physics object.", gameObject);
                        yield break;
                    }

                    if (rb == null || otherPhysicsObject.rb == null)
                    {
                        Debug.LogError("One of the objects is missing a Rigidbody.", gameObject);
                        yield break;
                    }

                    float mass1 = rb.mass;
                    float mass2 = otherPhysicsObject.rb.mass;

                    float coefficientOfRestitution = 1.0f;
                    // Impulse of an elastic collision (restitution 1) along the contact normal;
                    // each body's velocity changes by it over that body's mass, in opposite
                    // directions.
                    Vector3 impulseVector = -(1 + coefficientOfRestitution) * Vector3.Dot(relativeVelocity, collisionNormal) / (1 / mass1 + 1 / mass2) * collisionNormal;

                    // Example: masses 1 and 3 with dot(relativeVelocity, normal) = -4 give impulse
                    // = -(2)(-4)/(1 + 1/3) = 6 along the normal. This body's velocity changes by
                    // -6 along it and the other's by +2.
                    rb.velocity -= impulseVector / mass1;
                    otherPhysicsObject.rb.velocity += impulseVector / mass2;

                    // Made dynamic so the physics engine moves the other body with its new
                    // velocity.
                    otherPhysicsObject.rb.isKinematic = false;
                }




            }
        }

        /// <summary>
        /// Unity runs an IEnumerator OnTriggerEnter as a coroutine. Only an object with a Grabbable
        /// that is currently grabbed acts. The touched collider may sit on a child, so the physics
        /// object is looked up on it and its parents.
        /// </summary>
        private IEnumerator OnTriggerEnter(Collider other)
        {

            if (grabbable != null)
            {
                if (grabbable.IsGrabbed == false)
                    yield break;

            }
            else
                yield break;
            SpacesNetworkPhysicsObject otherPhysicsObject = other.gameObject.GetComponentInParent<SpacesNetworkPhysicsObject>();
            if (otherPhysicsObject == null)
                yield break;
            if (otherPhysicsObject.enabled == false)
                yield break;
            //Expicitely start this coroutine on "this" instance
            StartCoroutine(RequestAuthorityOverPhysicsObject(otherPhysicsObject));
            yield break;
        }

        private IEnumerator RequestAuthorityOverPhysicsObject(SpacesNetworkPhysicsObject otherPhysicsObject)
        {

            if (otherPhysicsObject != null)
            {
                if (otherPhysicsObject.networkTransform.targetIsGrabbed)
                    yield break; //Dont pass authority if the other object is grabbed

                Snappable snappable;
                if (otherPhysicsObject.TryGetComponent<Snappable>(out snappable))
                {
                    if (snappable.CurrentSnapField != null)
                        yield break; //Dont pass authority if the other object is snapped
                } 
   
                // Same two-second wait for authority as in HandleCollision.
                float collisionTime = Time.time;
                otherPhysicsObject.networkIdentity.RequestAuthority();
                yield return new WaitUntil(() => otherPhysicsObject.networkIdentity.HasAuthority || Time.time - collisionTime > 2);
                if (!otherPhysicsObject.networkIdentity.HasAuthority)
                {
                    Debug.LogWarning($"Failed to get authority for physics object.", gameObject);
                    yield break;
                }

                if (rb == null || otherPhysicsObject.rb == null)
                {
                    Debug.LogError("One of the objects is missing a Rigidbody.", gameObject);
                    yield break;
                }
                if (otherPhysicsObject.networkIdentity.HasAuthority)
                    otherPhysicsObject.rb.isKinematic = false;
                // WakeUp puts a sleeping rigidbody back into simulation right away.
                otherPhysicsObject.rb.WakeUp();
            }
        }
    }
        
}
