/*
 * Relays this object's trigger contacts to any Touchable on the other collider, calling its start,
 * stay and end handlers with this Toucher, through which the HardwareHand found on Awake is
 * reachable.
 */
using Fusion.XR.Shared.Rig;
using UnityEngine;

public class Toucher : MonoBehaviour
{
    public HardwareHand hardwareHand;

    private void Awake()
    {
        hardwareHand = GetComponentInParent<HardwareHand>();
    }

    void OnTriggerEnter(Collider other)
    {
        Touchable touchable = other.GetComponent<Touchable>();
        if (touchable) touchable.OnTouchStart(this);
    }

    void OnTriggerStay(Collider other)
    {
        Touchable touchable = other.GetComponent<Touchable>();
        if (touchable) touchable.OnTouchStay(this);
    }

    void OnTriggerExit(Collider other)
    {
        Touchable touchable = other.GetComponent<Touchable>();
        if (touchable) touchable.OnTouchEnd(this);
    }


}
