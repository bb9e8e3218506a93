/*
 * Moves a set of rigidbodies back to a pose on demand. The pose is, in priority order: the poses
 * captured at Start, a SnapToGrid placement at the matching target transform, or the target
 * transform itself. DoReset cancels pending moves and starts one coroutine per body, which waits a
 * frame before moving.
 */
using System.Collections;
using UnityEngine;

public class RigidbodyResetter : MonoBehaviour
{
    [SerializeField] Rigidbody[] bodies;
    /// <summary>
    /// Indexed in parallel with bodies; read only when useStartPositions is off.
    /// </summary>
    [SerializeField] Transform[] targetTransforms;
    [SerializeField] bool useStartPositions;
    [Tooltip("Use SnapToGrid (SnapPoint) to place object at target position")]
    [SerializeField] bool useSnapPoints;

    Pose[] poses;

    void Start()
    {
        if ( useStartPositions )
        {
            poses = new Pose[bodies.Length];

            for (int i = 0; i < bodies.Length; i++)
            {
                poses[i].position = bodies[i].position;
                poses[i].rotation = bodies[i].rotation;
            }
        }
    }

    public void DoReset()
    {
        StopAllCoroutines();

        for (int i = 0; i < bodies.Length; i++)
        {
            StartCoroutine(GetAndOwnershipAndMove(i));
        }
    }

    IEnumerator GetAndOwnershipAndMove(int i)
    {
        yield return null;

        if ( useStartPositions )
        {
            bodies[i].MovePosition(poses[i].position);
            bodies[i].MoveRotation(poses[i].rotation);
        }
        else if (useSnapPoints)
        {
            // Places the body's snap point at the target; a body without SnapToGrid is left where
            // it is.
            bodies[i].GetComponent<SnapToGrid>()?.SnapToPosition(targetTransforms[i].position, targetTransforms[i].rotation);
        }
        else
        {
            bodies[i].MovePosition(targetTransforms[i].position);
            bodies[i].MoveRotation(targetTransforms[i].rotation);
        }

        yield return null;
    }
}
