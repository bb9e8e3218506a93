/*
 * In spaces scenes only, Awake raises the XR event when an XR device is active and the desktop
 * event otherwise; other scenes raise neither.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR;

public class SetupDesktopOrXRMode : MonoBehaviour
{
    [SerializeField] private SpacesPortHelper _spacesPortHelper;
    [SerializeField] private UnityEvent _XRMode;
    [SerializeField] private UnityEvent _DesktopMode;

    private void Awake() {
        if (!_spacesPortHelper.IsSpacesScene) return;

        if (XRSettings.isDeviceActive){
            _XRMode.Invoke();
            return;
        }

        _DesktopMode.Invoke();
    }
}
