/*
 * Implements a powered screwdriver. While it is held and not cooling down, it searches every frame
 * for the nearest active screw within minScrewDistance of its driver point and starts a short
 * drilling coroutine on it. The coroutine picks the animation direction from the screw's
 * tightness, lets the screw rotate itself and plays a sound. After drillTime it stops the
 * animation and starts the cooldown.
 */
using System.Collections;
using System.Collections.Generic;
using Pritatec;
using UnityEngine;
using UnityEngine.Events;


public class ElectricDrillController : MonoBehaviour, ITool
{
    [SerializeField] private Transform driverPoint;
    public float minScrewDistance = 0.01f;
    [SerializeField] private Animator animator;
    [SerializeField] private AudioSource aSource;
    [SerializeField] private AudioClip clip;
    [SerializeField] private float cooldownTime = 0.2f;
    [SerializeField] private float drillTime = 0.2f;
    private BaseGrabbable baseGrabbable;
    private Coroutine drillingRoutine;

    /// <summary>
    /// Seconds left before Update may search again; it counts down only while the drill is held.
    /// </summary>
    private float cooldown;

    // Start is called before the first frame update
    private void Start()
    {
        cooldown = 0;
        baseGrabbable = GetComponent<BaseGrabbable>();
    }

    private void Update()
    {
        if (baseGrabbable.IsGrabbed)
        {
            if (cooldown > 0)
            {
                cooldown -= Time.deltaTime;
            }
            else
            {
                CheckForScrew();
            }
        }
    }

    private void CheckForScrew()
    {
        ScrewBehaviour closestScrew = null;
        var closestDistance = Mathf.Infinity;
        foreach (var screw in ScrewBehaviour.AllActiveScrews)
        {
            float currentDistance = Vector3.Distance(screw.transform.position, driverPoint.position);

            if (currentDistance < minScrewDistance && currentDistance < closestDistance)
            {
                closestDistance = currentDistance;
                closestScrew = screw;
            }
        }

        // A screw that is still turning is skipped. If a drill run is still going, it is stopped
        // first and the cooldown is set.
        if (closestScrew != null && !closestScrew.ScrewIsCurrentlyRotating)
        {
            if (drillingRoutine != null)
            {
                StopCoroutine(drillingRoutine);
                drillingRoutine = null;
                DeactivateDrill();
                cooldown = cooldownTime;
            }
            drillingRoutine = StartCoroutine(DrillRoutine(closestScrew));
        }
    }

    private void ActivateDrill(bool clockwiseRotation)
    {
        animator.SetTrigger(clockwiseRotation ? "Clockwise" : "CounterClockwise");
    }

    private void DeactivateDrill()
    {
        animator.SetTrigger("Stop");
    }

    private IEnumerator DrillRoutine(ScrewBehaviour screw)
    {
        // A tight screw is driven counter-clockwise and a loose one clockwise.
        ActivateDrill(screw.IsTightlyScrewed ? false : true);
        screw.AutoRotateScrew();
        aSource.PlayOneShot(clip);
        yield return new WaitForSeconds(drillTime);
        DeactivateDrill();
        cooldown = cooldownTime;
        drillingRoutine = null;
}

    public void UseTool()
    {
        var mousePosition = Input.mousePosition;
        var ray = Camera.main.ScreenPointToRay(mousePosition);

        // Only colliders on the Screw layer, up to 20 units away, are hit.
        int uiLayerMask = 1 << LayerMask.NameToLayer("Screw");

        if (Physics.Raycast(ray, out RaycastHit hit, 20f, uiLayerMask))
        {
            // The driver point is moved to the hit for one search and then put back, so the check
            // runs at the mouse position and ignores the cooldown.
            var initialPosition = driverPoint.localPosition;

            driverPoint.position = hit.point;
            CheckForScrew();

            driverPoint.localPosition = initialPosition;
        }
    }

    public void FullyCloseTool()
    {
    }
}
