/*
 * Drives a machine that runs only while the rotary power switch is on, the start button has been
 * pressed and the cover is closed. Running means starting the belt animations and engine sounds,
 * showing the display and raising StartRunning. Each input re-checks these conditions and starts
 * or stops the machine accordingly. startPressed survives power changes, so turning power back on
 * restarts a machine whose cover is closed.
 */
using Pritatec;
using UnityEngine;
using UnityEngine.Events;

public class WorkStationPower : MonoBehaviour
{
    [SerializeField] private BeltAnimation[] beltAnimation;
    [SerializeField] private GameObject displayText;

    [SerializeField] private RotarySwitch rotarySwitch;
    [SerializeField] private Pressable pressableStartButton;
    [SerializeField] private Pressable pressableStopButton;
    [SerializeField] private AudioSource[] engineAudioSource;

    public bool isOpen;
    public bool powerSwitchIsOn;
    public bool startPressed;

    private RotarySwitch.Step[] rotarySteps;

    public UnityEvent StartRunning;
    public UnityEvent StopRunning;
    public UnityEvent PowerSwitchOn;
    public UnityEvent PowerSwitchOff;

    private void Awake()
    {
        isOpen = false;
        powerSwitchIsOn = false;
        startPressed = false;
    }

    private void OnEnable()
    {
        // Subscribe to the event
        pressableStartButton.OnButtonPressed.AddListener(StartButtonPressed);
        pressableStopButton.OnButtonPressed.AddListener(StopButtonPressed);
        // Steps are matched by name, so only steps named exactly On and Off control power. The
        // array is cached so that OnDisable removes the listeners from the same steps.
        rotarySteps = rotarySwitch.Steps;
        for (int i = 0; i < rotarySteps.Length; i++)
        {
            if (rotarySteps[i].name == "On")
            {
                rotarySteps[i].onFlip.AddListener(SetPowerOnline);
            }
            else if (rotarySteps[i].name == "Off")
            {
                rotarySteps[i].onFlip.AddListener(SetPowerOffline);
            }
        }
    }

    private void OnDisable()
    {
        pressableStartButton.OnButtonPressed.RemoveListener(StartButtonPressed);
        pressableStopButton.OnButtonPressed.RemoveListener(StopButtonPressed);

        for (int i = 0; i < rotarySteps.Length; i++)
        {
            if (rotarySteps[i].name == "On")
            {
                rotarySteps[i].onFlip.RemoveListener(SetPowerOnline);
            }
            else if (rotarySteps[i].name == "Off")
            {
                rotarySteps[i].onFlip.RemoveListener(SetPowerOffline);
            }
        }
    }

    /// <summary>
    /// Opening always stops the machine. Closing only brings back the display text when power is
    /// on; it does not restart the belts or the sound.
    /// </summary>
    public void ToggleOpenCover()
    {
        isOpen = !isOpen;
        if (isOpen)
        {
            StopRunning?.Invoke();
            foreach (var bA in beltAnimation)
            {
                bA.Animate(false);
            }
            foreach (var audioSource in engineAudioSource)
            {
                audioSource.Stop();
            }
            displayText.SetActive(false);
        }
        else
        {
            if (powerSwitchIsOn)
            {
                displayText.SetActive(true);
            }
        }
    }

    private void SetPowerOnline()
    {
        Debug.Log("Power is on");
        PowerSwitchOn?.Invoke();
        powerSwitchIsOn = true;

        // For example, with start pressed and the cover closed, switching to On starts the
        // machine. With the cover open, the same switch only stops everything.
        if (!isOpen && startPressed)
        {
            StartRunning?.Invoke();
            foreach (var bA in beltAnimation)
            {
                bA.Animate(true);
            }
            foreach (var audioSource in engineAudioSource)
            {
                audioSource.Play();
            }
            displayText.SetActive(true);
        }
        else
        {
            StopRunning?.Invoke();
            foreach (var bA in beltAnimation)
            {
                bA.Animate(false);
            }
            foreach (var audioSource in engineAudioSource)
            {
                audioSource.Stop();
            }
        }
    }

    private void SetPowerOffline()
    {
        Debug.Log("Power is off");
        PowerSwitchOff?.Invoke();
        powerSwitchIsOn = false;
        // Power off stops the machine but leaves startPressed set, so turning power on again
        // resumes running.
        StopRunning.Invoke();
        foreach (var bA in beltAnimation)
        {
            bA.Animate(false);
        }
        displayText.SetActive(false);
        foreach (var audioSource in engineAudioSource)
        {
            audioSource.Stop();
        }
    }

    private void StartButtonPressed()
    {
        Debug.Log("Start button pressed");
        startPressed = true;
        // startPressed is already true here, so the machine starts only when power is on and the
        // cover is closed; otherwise the press is just remembered.
        if (startPressed == true && powerSwitchIsOn == true && isOpen == false)
        {
            StartRunning?.Invoke();
            foreach (var bA in beltAnimation)
            {
                bA.Animate(true);
            }
            displayText.SetActive(true);
            foreach (var audioSource in engineAudioSource)
            {
                audioSource.Play();
            }
        }
    }

    private void StopButtonPressed()
    {
        Debug.Log("Stop button pressed");
        startPressed = false;
        // Unlocks the start button so it can be pressed again.
        pressableStartButton.ReleaseFromLockedState();
        StopRunning?.Invoke();
        foreach (var bA in beltAnimation)
        {
            bA.Animate(false);
        }
        foreach (var audioSource in engineAudioSource)
        {
            audioSource.Stop();
        }
    }
}
