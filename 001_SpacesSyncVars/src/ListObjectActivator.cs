/*
 * Shows exactly one object from an array, chosen by an IntVar's value. On enable and on every
 * change, all other entries are deactivated and the selected one is activated. Null entries are
 * skipped. A value at or past the array length only logs a warning and leaves every object as it
 * was.
 */
using System;
using UnityEngine;

public class ListObjectActivator : MonoBehaviour
{
    public Spaces.SyncVars.IntVar objectNo;

    [Tooltip("Only the object at index == ObjectNo will be activated, all others deactivated.")]
    public GameObject[] objectsToActivate;

    private void OnEnable()
    {
        objectNo.onValueChanged += OnValueChanged;
        // Applies the current value right away so the objects match it before any change arrives.
        OnValueChanged(objectNo.Value);
    }

    private void OnDisable()
    {
        objectNo.onValueChanged -= OnValueChanged;
    }

    private void OnValueChanged(int newValue)
    {
        if (newValue >= objectsToActivate.Length)
        {
            Debug.LogWarning(name + ": newValue out of bounds");
            return;
        }
        // deactivate all other objects
        for (int i = 0; i < objectsToActivate.Length; i++)
        {
            // Each entry has its own try, so one failing object does not stop the rest from being
            // deactivated.
            try
            {
                if (objectsToActivate[i] != null && i != newValue)
                {
                    objectsToActivate[i].SetActive(false);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
        // activate the designed object
        try
        {
            if (objectsToActivate[newValue] != null)
            {
                objectsToActivate[newValue].SetActive(true);
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }
}
