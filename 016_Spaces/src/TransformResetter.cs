/*
 * Returns a set of transforms on demand to either their Start poses or matching target transforms,
 * handling snap fields and networked rigidbodies. DoReset restarts one coroutine per transform.
 * Each releases its object from its current snap field if it sits more than 0.001 from its
 * destination, then waits a frame. For a networked rigidbody it then requests state authority and
 * waits up to 8 seconds before teleporting. Otherwise it sets the pose directly or goes through
 * SnapToGrid.
 */
using System.Collections;
using UnityEngine;
using Pritatec;

public class TransformResetter : MonoBehaviour
{
    [SerializeField] Transform[] transforms;
    [SerializeField] Transform[] targetTransforms;
    [SerializeField] bool useStartPositions;
    [Tooltip("Use SnapToGrid (SnapPoint) to place object at target position")]
    [SerializeField] bool useSnapPoints;

    Pose[] poses;

    void Start()
    {
        if (useStartPositions)
        {
            poses = new Pose[transforms.Length];

            for (int i = 0; i < transforms.Length; i++)
            {
                poses[i].position = transforms[i].position;
                poses[i].rotation = transforms[i].rotation;
            }
        }
    }

    public void DoReset()
    {
        StopAllCoroutines();

        for (int i = 0; i < transforms.Length; i++)
        {
            StartCoroutine(GetAndOwnershipAndMove(i));
        }
    }

    IEnumerator GetAndOwnershipAndMove(int i)
    {
        if (transforms[i].TryGetComponent<Snappable>(out Snappable snappable))
        {
            if (snappable.CurrentSnapField != null)
            {
                if(useStartPositions)
                {
                    // Release happens in the DoReset frame, before the one-frame wait. An object
                    // already within 0.001 of its destination stays in its snap field.
                    if((transforms[i].position - poses[i].position).magnitude > 0.001f)
                        snappable.CurrentSnapField.ExtReleaseObject();
                }
                else
                {
                    // Compares against the target even when useSnapPoints is set, since that mode
                    // also aims at targetTransforms.
                    if ((transforms[i].position - targetTransforms[i].position).magnitude > 0.001f)
                        snappable.CurrentSnapField.ExtReleaseObject();
                }
            }
        }

        yield return null;

        Fusion.NetworkRigidbody nr = transforms[i].GetComponent<Fusion.NetworkRigidbody>();

        if (nr != null && nr.Object != null)
        {
            // Request state authority over the object
            nr.Object.RequestStateAuthority();

            // Wait until state authority is granted or for a specified time
            float waitStartTime = Time.time;
            // Checks once per frame; Time.time makes the 8 second limit count game time.
            while (!nr.Object.HasStateAuthority && (Time.time - waitStartTime) < 8.0f)
            {
                yield return null;
            }

            // If authority was not granted in time, the object is left where it is and the
            // coroutine ends.
            if(!nr.Object.HasStateAuthority)
            {
                yield break;
            }
        }

        if (useStartPositions)
        {
            if (nr != null && nr.Object != null)
            {
                // Networked objects are teleported through the rigidbody component instead of by
                // writing the transform.
                nr.TeleportToPositionRotation(poses[i].position, poses[i].rotation);
            }
            else
            {
                transforms[i].position = poses[i].position;
                transforms[i].rotation = poses[i].rotation;
            }
        }
        else if (useSnapPoints)
        {
            transforms[i].GetComponent<SnapToGrid>()?.SnapToPosition(targetTransforms[i].position, targetTransforms[i].rotation);
        }
        else
        {
            if (nr != null && nr.Object != null)
            {
                nr.TeleportToPositionRotation(targetTransforms[i].position, targetTransforms[i].rotation);
            }
            else
            {
                transforms[i].position = targetTransforms[i].position;
                transforms[i].rotation = targetTransforms[i].rotation;
            }
        }

        yield return null;
    }
}
