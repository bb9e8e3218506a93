/*
 * Runs a timed sequence that spawns one of four cable prefabs and slides its ends out of the
 * machine. Each public Dispense method goes through DispenseCable, which starts the coroutine only
 * when none is running. The coroutine plays the particles and sounds, creates the cable with
 * kinematic parts, animates its ends and then leaves it held in place. The cable is kept in
 * lastCable until its WireController raises OnGrabStateChanged, which calls ClearDispenser. A
 * cable still kept when the next dispense passes its working time is made non-kinematic so it
 * drops.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(AudioSource))]
public class FinishedCableDispenser : MonoBehaviour
{

    public float dispenseTime = 2f;
    public float preperationTime = 0.5f;
    public float workingTime = 0.7f;

    public float cableLength = 0.13f;

    public GameObject blackCablePrefab;
    public GameObject darkBlueCablePrefab;
    public GameObject lightBlueCablePrefab;
    public GameObject yellowGreenCablePrefab;

    /// <summary>
    /// Non-null while a sequence runs and reset at the end of the coroutine, so requests that
    /// arrive meanwhile are ignored rather than queued.
    /// </summary>
    Coroutine dispenseRoutine;

    AudioSource audioSource;

    [SerializeField]
    private ParticleSystem smoke;
    [SerializeField]
    private ParticleSystem magic1;
    [SerializeField]
    private AudioClip machine;
    [SerializeField]
    private AudioClip success;

    GameObject lastCable;

    void Start()
    {
        audioSource = GetComponent<AudioSource>();
    }
    public void DispenseBlackCable()
    {
        DispenseCable(blackCablePrefab);
    }

    public void DispenseDarkBlueCable()
    {
        DispenseCable(darkBlueCablePrefab);
    }

    public void DispenseLightBlueCable()
    {
        DispenseCable(lightBlueCablePrefab);
    }

    public void DispenseYellowGreenCable()
    {
        DispenseCable(yellowGreenCablePrefab);
    }

    private void DispenseCable(GameObject cablePrefab)
    {
        if (dispenseRoutine != null) return;

        dispenseRoutine = StartCoroutine(DispenseCableRoutine(cablePrefab));
    }



    IEnumerator DispenseCableRoutine(GameObject cablePrefab)
    {
        if (!magic1.isEmitting) magic1.Play();
        audioSource.PlayOneShot(machine);

        yield return new WaitForSeconds(preperationTime);

        if (!smoke.isEmitting) smoke.Play();

        yield return new WaitForSeconds(workingTime);

        GameObject oneEnd;
        GameObject otherEnd;
        GameObject wire;

        // The previous cable is released only after the preparation and working delays. All three
        // of its child bodies are handed back to physics, and ClearDispenser is unsubscribed so a
        // later grab of the old cable cannot clear the new one.
        if (lastCable != null)
        {
            Debug.Log("Cable still in dispenser, drop it", this);
            oneEnd = lastCable.transform.GetChild(0).gameObject;
            otherEnd = lastCable.transform.GetChild(1).gameObject;
            wire = lastCable.transform.GetChild(2).gameObject;

            oneEnd.GetComponent<Rigidbody>().isKinematic = false;
            otherEnd.GetComponent<Rigidbody>().isKinematic = false;
            wire.GetComponent<Rigidbody>().isKinematic = false;
            lastCable.GetComponent<WireController>().OnGrabStateChanged.RemoveListener(ClearDispenser);
            lastCable = null;
        }

        // Every colour spawns at the black prefab's position and rotation. Children 0, 1 and 2 are
        // taken as the two ends and the wire, in that order.
        GameObject newCable = Instantiate(cablePrefab, blackCablePrefab.transform.position, blackCablePrefab.transform.rotation);
        oneEnd = newCable.transform.GetChild(0).gameObject;
        otherEnd = newCable.transform.GetChild(1).gameObject;
        wire = newCable.transform.GetChild(2).gameObject;

        oneEnd.GetComponent<Rigidbody>().isKinematic = true;
        otherEnd.GetComponent<Rigidbody>().isKinematic = true;
        wire.GetComponent<Rigidbody>().isKinematic = true;

        float timer = dispenseTime;
        Vector3 startPos = oneEnd.transform.position;
        Vector3 startPos2 = otherEnd.transform.position;
        // With cableLength 0.13, the first end travels 0.13 down and 0.01 along negative x over
        // dispenseTime seconds.
        Vector3 endPos = startPos + new Vector3(-0.01f, -cableLength, 0);
        newCable.SetActive(true);

        while (timer > 0)
        {
            oneEnd.transform.position = Vector3.Lerp(startPos, endPos, 1 - timer / dispenseTime);

            // With the default dispenseTime of 2, the factor is 0.5 when timer first drops below
            // 1. The second end therefore appears halfway toward the first end's start position
            // and covers the rest of the way by the end of the loop.
            if (timer < 1) //Start moving second cable end when first one is 50% onwards
                otherEnd.transform.position = Vector3.Lerp(startPos2, startPos, 1 - timer / dispenseTime);


            timer -= Time.deltaTime;
            yield return null;
        }

        audioSource.PlayOneShot(success);

        wire.transform.position = oneEnd.transform.position;

        lastCable = newCable;
        lastCable.GetComponent<WireController>().OnGrabStateChanged.AddListener(ClearDispenser);

        smoke.Stop();
        magic1.Stop();
        dispenseRoutine = null;
    }

    public void ClearDispenser()
    {
        Debug.Log("ClearDispenser (cable taken)", this);
        lastCable.GetComponent<WireController>().OnGrabStateChanged.RemoveListener(ClearDispenser);
        lastCable = null;
    }

    public delegate void ControllerInteraction();
}
