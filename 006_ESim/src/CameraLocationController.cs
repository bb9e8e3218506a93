/*
 * Glides the camera object to one of the poses transforms in desktop mode. MoveToPose cancels any
 * move that is running, then starts MoveToPoseRoutine. The routine switches off the movement mode
 * selector and the camera collider for the move and turns both back on when the pose is reached.
 */
using UnityEngine;
using Pritatec;
using System.Collections;

public class CameraLocationController : MonoBehaviour
{
    [SerializeField] private SpacesPortHelper SpacesPortHelper;

    public float animationTime = 1f;
    public Transform[] poses;
    public AnimationCurve animationProgressCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);


    [SerializeField] GameObject camera;
    [SerializeField] MovementModeSelector modeSelector;
    Coroutine moveToPoseRoutine;
    private Vector3 startPosition;
    private Quaternion startRotation;

    public void MoveToPose(int poseIndex)
    {
        if (SpacesPortHelper.IsVRModeActive())
            return;

        if (moveToPoseRoutine != null)
        {
            // A cancelled routine never reaches its own restore step, so the collider and selector
            // are switched back on here before the next move turns them off again.
            StopCoroutine(moveToPoseRoutine);
            moveToPoseRoutine = null;
            camera.GetComponent<Collider>().enabled = true;
            modeSelector.enabled = true;
        }

        // A pose that is already reached, within 0.1 units and 0.1°, starts no routine. poseIndex
        // must be a valid index into poses.
        if (Vector3.Magnitude(camera.transform.position - poses[poseIndex].position) < 0.1f &&
            Quaternion.Angle(camera.transform.rotation, poses[poseIndex].rotation) < 0.1f)
            return;

        moveToPoseRoutine = StartCoroutine(MoveToPoseRoutine(poseIndex));
    }


    private IEnumerator MoveToPoseRoutine(int poseIndex)
    {
        if (modeSelector.CurrentMode != MovementModeSelector.MovementMode.NONE)
        {
            modeSelector.SetMovementMode(MovementModeSelector.MovementMode.NONE);
        }
        modeSelector.enabled = false;
        var collider = camera.GetComponent<Collider>();
        collider.enabled = false;
        startPosition = camera.transform.position;
        startRotation = camera.transform.rotation;
        float startTime = Time.time;
        float progress = 0;
        while (progress < 1)
        {
            progress = (Time.time - startTime) / animationTime;
            // The loop ends only when the curve's value reaches 1, so the curve must end at 1 or
            // above. With the default ease curve and animationTime 1, progress is 0.5 after 0.5 s.
            progress = animationProgressCurve.Evaluate(progress);
            camera.transform.position = Vector3.Lerp(startPosition, poses[poseIndex].position, progress);
            camera.transform.rotation = Quaternion.Slerp(startRotation, poses[poseIndex].rotation, progress);
            yield return null;
        }

        camera.transform.position = poses[poseIndex].position;
        camera.transform.rotation = poses[poseIndex].rotation;
        collider.enabled = true;
        modeSelector.enabled = true;
        modeSelector.SetMovementMode(MovementModeSelector.MovementMode.NONE);
    }
}
