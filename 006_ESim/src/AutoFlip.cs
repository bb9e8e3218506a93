/*
 * Stands a grabbable object back up after it has lain tilted while not held. FixedUpdate counts
 * how long the up axis stays tilted past the threshold. Once that time reaches flipTime and the
 * rigidbody is at rest, it starts FlipAnimation. The coroutine makes the body kinematic and not
 * interactable, lifts it while turning it upright, pauses, then hands it back to physics.
 * flipCoroutine stays set while a flip runs, which keeps a second one from starting.
 */
using Pritatec;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(BaseGrabbable))]
public class AutoFlip : MonoBehaviour
{
    [Tooltip("Time in seconds before flipping"), SerializeField] float flipTime = 1;
    [Tooltip("Angle in Degrees that will cause flip, when the Grabbable is not grabbed."), SerializeField] float flipThreshold = 20f;
    [Tooltip("TRUE: Turns the object towards the main camera. FALSE: Turns the object to the start rotation."), SerializeField] bool facePlayerAfterFlip = true;

    [SerializeField, Tooltip("Animationspeed of the jump."), Header("Animation Design")] float jumpSpeed = 6;
    [SerializeField, Tooltip("Animationspeed of the rotation.")] float flipSpeed = 8;
    [SerializeField, Tooltip("Height of the jump animation.")] float jumpHeight = 0.1f;
    [SerializeField, Tooltip("Pause between animation and falling down.")] float pauseTime = 0.1f;

    bool isUpsideDown;
    float timer = 0;
    Quaternion targetRotation;
    Quaternion initialRotation;
    Coroutine flipCoroutine;
    Rigidbody rb;
    BaseGrabbable grabbable;

    private void Awake()
    {
        grabbable = GetComponent<BaseGrabbable>();
        rb = GetComponent<Rigidbody>();
        initialRotation = transform.rotation;
    }

    private void FixedUpdate()
    {
        // While the object is held, timer and isUpsideDown keep their values, so counting resumes
        // from there after release.
        if (!grabbable.IsGrabbed)
        {
            // count time when object is upside down
            if ((Vector3.Angle(transform.up, Vector3.up) > flipThreshold && Vector3.Angle(transform.up, Vector3.up) < 180 - flipThreshold) || Vector3.Dot(transform.up, Vector3.down) > 0.9f)
            {
                // The object counts as tilted when its tilt is above flipThreshold and below 180
                // minus it, or when up points within about 26° of straight down (dot > 0.9). With
                // a threshold of 20, tilts of 30° and 170° both count. The first tilted tick
                // restarts the timer from zero.
                if (!isUpsideDown)
                {
                    timer = 0;
                    isUpsideDown = true;
                }
                timer += Time.fixedDeltaTime;

                // flipObject after time.
                if (timer >= flipTime && flipCoroutine == null && rb.velocity == Vector3.zero)
                {
                    // A flip starts only when velocity is exactly zero, so a body that is still
                    // sliding keeps adding time without flipping.
                    timer = 0;
                    flipCoroutine = StartCoroutine(FlipAnimation());
                }
            }
            else
            {
                timer = 0;
                isUpsideDown = false;
            }
        }
    }

    /// <summary>
    /// Aligns the up axis with world up by the shortest rotation, keeping the current heading, and
    /// applies it through the rigidbody.
    /// </summary>
    void FlipObject()
    {
        Quaternion newRotation = Quaternion.FromToRotation(transform.up, Vector3.up) * transform.rotation;
        rb.MoveRotation(newRotation);
    }

    IEnumerator FlipAnimation()
    {
        // calculate animation target
        Vector3 startPos = transform.position;
        Vector3 targetPos = startPos + Vector3.up * jumpHeight;

        Quaternion startRotation = transform.rotation;
        targetRotation = initialRotation;
        if (facePlayerAfterFlip)
        {
            targetRotation = Quaternion.LookRotation(Camera.main.transform.position - transform.position, Vector3.up);
            // Keeps only the yaw of the look-at rotation, so the object stays upright while it
            // turns toward the camera.
            targetRotation = Quaternion.Euler(new Vector3(0, targetRotation.eulerAngles.y, 0));
        }


        float timeElapsed = 0;

        // disable gravity during flip
        rb.isKinematic = true;
        grabbable.IsInteractable = false;

        // set object up and rotate it to face forward + rotation on the z axis to upright position
        while ((transform.position - targetPos).magnitude > 0.01 && Quaternion.Angle(transform.rotation, targetRotation) > 0.01)
        {
            // The loop exits once either the position or the rotation is within 0.01 of its
            // target. Slerp clamps t at 1, so with flipSpeed 8 the rotation arrives after 0.125 s.
            // The snap below then finishes the lift.
            timeElapsed += Time.deltaTime;
            transform.rotation = Quaternion.Slerp(startRotation, targetRotation, timeElapsed * flipSpeed);
            transform.position = Vector3.Slerp(startPos, targetPos, timeElapsed * jumpSpeed);
            yield return null;
        }
        transform.position = targetPos;
        transform.rotation = targetRotation;
        yield return new WaitForSeconds(pauseTime);
        rb.isKinematic = false;
        grabbable.IsInteractable = true;

        flipCoroutine = null;
    }
}
