/*
 * On desktop, deletes a whole cable when one of its grabbable parts is grabbed while the cabling
 * manager's removal mode is on.
 */
using UnityEngine;
using UnityEngine.XR;
using Pritatec;

public class DesktopCableRemover : MonoBehaviour
{
    [HideInInspector] public DesktopCabelingManager DesktopCabelingManager;
    BaseGrabbable grabbable;

    void Awake()
    {
        grabbable = GetComponent<BaseGrabbable>();
    }

    void OnEnable()
    {
        grabbable.OnGrabbedEvent.AddListener(DespawnCable);
    }

    void OnDisable()
    {
        grabbable.OnGrabbedEvent.RemoveListener(DespawnCable);
    }

    /// <summary>
    /// Does nothing while an XR device is active or removal mode is off. Otherwise it destroys the
    /// WireController object above this one, and the rest of the cable goes with it.
    /// </summary>
    void DespawnCable()
    {
        if (XRSettings.isDeviceActive) return;
        if (!DesktopCabelingManager.RemovalModeEnabled) return;

        Destroy(GetComponentInParent<WireController>().gameObject);
    }
}
