/*
 * Models a screw that moves between tight and loose as its total rotation goes from 0 to
 * maxRotation degrees, turning and sliding the screw transform to match and firing events when it
 * crosses the midpoint. RotateScrew is the only place where the rotation changes, and
 * AutoRotateScrew drives it over SCREWINGTIME seconds to flip the state. The static
 * AllActiveScrews list tracks screws through OnEnable, OnDisable and SetScrewInteractability.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class ScrewBehaviour : MonoBehaviour
{
    public static List<ScrewBehaviour> AllActiveScrews = new List<ScrewBehaviour>();
    [SerializeField] private bool startScrewAsLoose = true;
    [Tooltip("Offset in local space of screw")]
    [SerializeField] private Vector3 loosePosOffset = Vector3.zero;
    [SerializeField] private Transform screw;
    private Vector3 loosePos = Vector3.zero;
    private Vector3 tightPos = Vector3.zero;
    /// <summary>
    /// 0 while free, 1 when fully tight at zero rotation, 2 when fully loose at maxRotation; set in
    /// RotateScrew.
    /// </summary>
    private int isRotationBlocked = 0;
    private float maxRotation = 720;
    private float totalRotation;
    private const float SCREWINGTIME = 0.3f;
    private bool isTightlyScrewed = true;
    private bool isScrewEnabled = true;

    public UnityEvent OnScrewIsActiveChanged;
    public UnityEvent OnTightlyScrewed, OnLooselyScrewed;

    private Coroutine rotateRoutine;

    public int IsRotationBlocked { get {  return isRotationBlocked; } }
    public bool IsTightlyScrewed { get { return isTightlyScrewed; } }
    public bool IsScrewEnabled 
    { 
        get { return isScrewEnabled; } 
        private set { isScrewEnabled = value; }
    }
    public bool ScrewIsCurrentlyRotating { get { return rotateRoutine != null; } }


    private void Awake()
    {
        if(screw == null)
        {
            screw = transform;
        }

        tightPos = screw.localPosition;
        // The starting local position is the tight position, and the loose one is offset from it
        // in the same parent space.
        loosePos = loosePosOffset + tightPos;
    }

    private void OnEnable()
    {
        // isTightlyScrewed is set before the rotation so RotateScrew sees no change and fires no
        // event at start, and the full-range turn then clamps to 0 or maxRotation.
        isTightlyScrewed = !startScrewAsLoose;
        AllActiveScrews.Add(this);

        RotateScrew(startScrewAsLoose ? maxRotation : -maxRotation);
    }

    private void Start()
    {
        // Disabling the component runs OnDisable, so the screw leaves AllActiveScrews right after
        // Start.
        enabled = false;
    }

    private void OnDisable()
    {
        AllActiveScrews.Remove(this);
    }

    public void SetScrewInteractability(bool enable)
    {
        if (IsScrewEnabled == enable) return;

        IsScrewEnabled = enable;
        if (enable) 
        {
            if(!AllActiveScrews.Contains(this))
            {
                AllActiveScrews.Add(this);
            }
        }
        else
        {
            if (AllActiveScrews.Contains(this))
            {
                AllActiveScrews.Remove(this);
            }
        }

        OnScrewIsActiveChanged?.Invoke();
    }

    [ContextMenu("Turn off Interactibility of all Screws")]
    private void turnOffScrewInteractibility()
    {
        var screws = AllActiveScrews.ToArray();
        foreach(var s in screws)
        {
            s.SetScrewInteractability(false);
        }

        Debug.Log("All Screw Interactibility turned off.");
    }

    public void RotateScrew(float rotationAngle)
    {
        if (!IsScrewEnabled) return;
        totalRotation += rotationAngle;
        // Clamping keeps totalRotation between 0 and 720, e.g. 700 plus 50 stops at 720.
        totalRotation = Mathf.Clamp(totalRotation, 0, maxRotation);

        screw.localRotation = Quaternion.Euler(0, 0, -totalRotation);
        // Linear blend: 0 gives tightPos, maxRotation gives loosePos, and 360 lands halfway.
        screw.localPosition = (1 - (totalRotation / maxRotation)) * (tightPos - loosePos) + loosePos;

        if(totalRotation >= maxRotation)
        {
            isRotationBlocked = 2;
        }
        else if(totalRotation <= 0)
        {
            isRotationBlocked = 1;
        }
        else
        {
            isRotationBlocked = 0;
        }

        // The screw counts as tight up to half of maxRotation, so the events fire only when 360 is
        // crossed.
        if(isTightlyScrewed != (totalRotation <= 0.5f * maxRotation))
        {
            isTightlyScrewed = (totalRotation <= 0.5f * maxRotation);
            // Every change between tight and loose fires its event, whether turned by hand or by
            // AutoRotateScrew.
            if (IsTightlyScrewed) OnTightlyScrewed?.Invoke();
            else OnLooselyScrewed?.Invoke();
        }
    }

    public void AutoRotateScrew()
    {
        Debug.Log("AUTO ROTATE SCREW");
        if (rotateRoutine != null) return;
        rotateRoutine = StartCoroutine(AutoRotateRoutine());
    }

    private IEnumerator AutoRotateRoutine()
    {
        Debug.Log("AUTO ROTATE SCREW ROUTINE: " + name);
        float t = 0;

        // A tight screw is turned loose over SCREWINGTIME; t then already exceeds SCREWINGTIME, so
        // the tightening loop below runs only for a screw that started loose.
        if (IsTightlyScrewed)
        {
            while (t <= SCREWINGTIME)
            {
                t += Time.deltaTime;
                // Each frame adds its share of the full turn, e.g. about 40 degrees at 60 frames
                // per second, and clamping stops it at the end.
                RotateScrew((Time.deltaTime / SCREWINGTIME) * maxRotation);
                yield return null;
            }
        }

        while (t <= SCREWINGTIME)
        {
            t += Time.deltaTime;
            RotateScrew((Time.deltaTime / SCREWINGTIME) * -maxRotation);
            yield return null;
        }

        rotateRoutine = null;
    }
}
