/*
 * Sets the physics step to the display refresh rate, using the XR device's rate when it reports
 * one and the screen's rate otherwise. The start coroutine applies this three times, one second
 * apart.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.XR;

namespace Pritatec
{
    public class SetFixedTimeStep : MonoBehaviour
    {
        IEnumerator Start()
        {
            yield return new WaitForSeconds(1);
            SetTimeStep();
            yield return new WaitForSeconds(1);
            SetTimeStep();
            yield return new WaitForSeconds(1);
            SetTimeStep();
        }

        static void SetTimeStep()
        {
            float timeStep;
            if (XRDevice.refreshRate != 0)
            {
                // For example, a 90 Hz headset gives a fixedDeltaTime of about 0.0111 seconds.
                timeStep = 1f / XRDevice.refreshRate;
            }
            else
            {
                timeStep = 1f / Screen.currentResolution.refreshRate;
            }
            Debug.Log("Setting fixedDeltaTime to " + timeStep);
            Time.fixedDeltaTime = timeStep;
        }

        private void Update()
        {
        }
    }
}
