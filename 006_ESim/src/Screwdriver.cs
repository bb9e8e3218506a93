/*
 * Turns a held screwdriver by circling the controller's thumbstick. The signed angle between the
 * last and current stick direction rotates the tool about its local X axis. The same angle goes to
 * the nearest active screw within minScrewDistance and to OnScrewdriverRotation listeners.
 * Teleporting is switched off on the holding controller when the tool is grabbed and back on when
 * it is released.
 */
using System;
using Pritatec;
using UnityEngine;

public class Screwdriver : MonoBehaviour
{
    [SerializeField] private Transform driverPoint;
    private BaseGrabbable baseGrabbable;
    private ScrewBehaviour currentScrew;

    private float minScrewDistance = 0.01f;
    
    private void OnEnable()
    {
        baseGrabbable = GetComponent<BaseGrabbable>();
        baseGrabbable.OnGrabbedEvent.AddListener(DisableTeleport);
        baseGrabbable.OnReleased += EnableTeleport;
    }
    
    private void OnDisable()
    {
        baseGrabbable.OnGrabbedEvent.RemoveListener(DisableTeleport);
        baseGrabbable.OnReleased -= EnableTeleport;
    }

    private Vector2 lastthumbstickAxis = Vector3.zero;

    public event Action<float> OnScrewdriverRotation;

    // Update is called once per frame
    void Update()
    {
        if(baseGrabbable.IsGrabbed)
        {
            UpdateDriverRotation(baseGrabbable.interactor.GetAxis);
        }
        else
        {
            // Resetting while the tool is not held means the first angle after a grab is measured
            // from a zero stick.
            lastthumbstickAxis = Vector2.zero;
        }
    }

    private void UpdateDriverRotation(Vector2 thumbstickAxis)
    {
        // Moving the stick from (1,0) to (0,1) gives +90, which turns the tool by -90 degrees
        // about X.
        float deltaAngle = Vector2.SignedAngle(lastthumbstickAxis, thumbstickAxis);

        lastthumbstickAxis = thumbstickAxis;

        FindClosestScrewInVicinity();
        if (currentScrew != null)
        {
            // Near a screw, a centred stick or an IsRotationBlocked value of 3 stops all turning,
            // 2 stops positive angles and 1 stops negative ones. With no screw nearby, none of
            // these checks apply.
            if (lastthumbstickAxis == Vector2.zero || currentScrew.IsRotationBlocked == 3)
            {
                return;
            }
            else if (deltaAngle > 0 && currentScrew.IsRotationBlocked == 2)
            {
                return;
            }
            else if (deltaAngle < 0 && currentScrew.IsRotationBlocked == 1)
            {
                return;
            }
        }


        transform.localRotation *= Quaternion.Euler(-deltaAngle, 0, 0);

        currentScrew?.RotateScrew(deltaAngle);

        OnScrewdriverRotation?.Invoke(deltaAngle);
    }

    public void ToggleTeleportOnGrab(bool isON)
    {
        baseGrabbable.interactor.GetComponent<Pritatec.Teleporter.Teleporter>().enabled = isON;
    }

    // The releasing hand is passed in, because the interactor is already cleared on release.
    private void DisableTeleport() => ToggleTeleportOnGrab(false);
    private void EnableTeleport(SYLERIX_Controller controller, Interactable interactable) =>
        controller.GetComponent<Pritatec.Teleporter.Teleporter>().enabled = true;
    
    private void FindClosestScrewInVicinity()
    {
        // Cleared first, so a screw that has moved out of range is no longer driven.
        currentScrew = null;
        float closestDistance = Mathf.Infinity;
        foreach (ScrewBehaviour screw in ScrewBehaviour.AllActiveScrews)
            {
                float currentDistance = Vector3.Distance(screw.transform.position, driverPoint.position);
                
                if (currentDistance < minScrewDistance && currentDistance < closestDistance)
                {
                    closestDistance = currentDistance;
                    currentScrew = screw;
                }
        }

    }
}
