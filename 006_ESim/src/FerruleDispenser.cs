/*
 * Grabbing this dispenser instead gives the controller a fresh copy of the ferrule prefab placed
 * at the dispenser, handed over at the end of the frame.
 */
using System.Collections;
using System.Collections.Generic;
using Pritatec;
using UnityEngine;

[RequireComponent(typeof(BaseGrabbable))]
public class FerruleDispenser : MonoBehaviour
{
    [SerializeField]
    [Space]
    private GameObject ferrule;
    private BaseGrabbable baseGrabbable;

    void OnEnable()
    {
      baseGrabbable=GetComponent<BaseGrabbable>();
      baseGrabbable.OnGrabbed += OnGrab;
        
    }

    private void OnDisable() {
        baseGrabbable.OnGrabbed-=OnGrab;
    }

    private void OnGrab(SYLERIX_Controller c, Interactable i)
    {
        // The dispenser itself is let go at once, so only the spawned ferrule stays in the hand.
        c.Release();
        GameObject spawnedFerrule = Instantiate(ferrule, null);
        spawnedFerrule.transform.position=transform.position;
        spawnedFerrule.SetActive(true);
        // A new grab cancels a handover still pending from an earlier one.
        StopAllCoroutines();
        StartCoroutine(GrabDelayed(c, spawnedFerrule));
    }

    IEnumerator GrabDelayed(SYLERIX_Controller c, GameObject grabbedFerrule)
    {
        yield return new WaitForEndOfFrame();

        Grabbable g = grabbedFerrule.GetComponent<Grabbable>();
        if (g != null)
        {
            c.Grab(g);
        }
        else
        {
            // When the root has no Grabbable, a child one is grabbed with its dynamic attach point
            // off, which is switched back on a frame later.
            g = grabbedFerrule.GetComponentInChildren<Grabbable>();
            g.useDynamicAttachPoint = false;
            c.Grab(g);
            yield return new WaitForEndOfFrame();
            g.useDynamicAttachPoint = true;
        }
    }
}
