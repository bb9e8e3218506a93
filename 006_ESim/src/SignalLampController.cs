/*
 * Runs a start/stop circuit with a time relay. Pressing on while all three switch devices are on,
 * and off is not held, starts a coroutine that loops the relay sound. After startUpTime it lights
 * the lamp, plays the switch sound and sends Dreieck engaged. The off button and switching off any
 * of the three devices share one handler, which reports Pressed off in time if a timer was running
 * and Pressed off too late otherwise, then resets the lamp.
 */
using System.Collections;
using UnityEngine;

public class SignalLampController : MonoBehaviour{
  [SerializeField] ESim.SwitchDevice distribution;
  [SerializeField] ESim.SwitchDevice f2;
  [SerializeField] ESim.SwitchDevice f3;
  [SerializeField] private AudioSource subdistributionAudioSource;
  [SerializeField] private AudioClip switchSound;
  [SerializeField] private AudioClip timeRelaySound;
  [SerializeField] private float startUpTime = 5.0f;
  [SerializeField] private Pritatec.Pressable onButton;
  [SerializeField] private Pritatec.Pressable offButton;
  [SerializeField] private MeshRenderer onLampRndr;
  [SerializeField] private Material lampDefault;
  [SerializeField] private Material onLampEmissive;
  [Tooltip("The FSM will receive the Events: 'Dreieck engaged', 'Pressed off in time' and 'Pressed off too late'.")]
  [SerializeField] private PlayMakerFSM playMakerFSM;

  private Coroutine timerelayCoroutine;
  private bool schuetzeEngaged = false;

  private void OnEnable() {
    onButton.OnButtonPressed.AddListener(pressedOnButton);
    offButton.OnButtonPressed.AddListener(pressedOffButton);
    distribution.OnSwitchedOff.AddListener(pressedOffButton);
    f2.OnSwitchedOff.AddListener(pressedOffButton);
    f3.OnSwitchedOff.AddListener(pressedOffButton);
  }

  private void OnDisable() {
    onButton.OnButtonPressed.RemoveListener(pressedOnButton);
    offButton.OnButtonPressed.RemoveListener(pressedOffButton);
    distribution.OnSwitchedOff.RemoveListener(pressedOffButton);
    f2.OnSwitchedOff.RemoveListener(pressedOffButton);
    f3.OnSwitchedOff.RemoveListener(pressedOffButton);
  }

  private void pressedOnButton() {
    // Refuses while a timer runs or after engagement, so repeated presses never stack coroutines.
    if (hasPower() && !offButton.IsButtonPressed && !schuetzeEngaged && timerelayCoroutine == null) {
      timerelayCoroutine = StartCoroutine(waitForTimeRelay());
    }
  }

  private void pressedOffButton() {
    if (timerelayCoroutine != null) {
      // Stopping the coroutine also cancels its pending lamp switch and FSM event; clearing the
      // field lets a later on-press start again.
      StopAllCoroutines();
      timerelayCoroutine = null;
      playMakerFSM.SendEvent("Pressed off in time");
    }
    else {
      playMakerFSM.SendEvent("Pressed off too late");
    }

    // Plays the switch sound only if on had taken effect; this also replaces the looping relay
    // clip on the shared AudioSource.
    if (schuetzeEngaged) playSound(switchSound, false);
    schuetzeEngaged = false;
    onLampRndr.material = lampDefault;
  }

  private IEnumerator waitForTimeRelay() {
    // Set before the wait, so a second on-press during startUpTime is refused.
    schuetzeEngaged = true;
    playSound(timeRelaySound, true);
    yield return new WaitForSeconds(startUpTime);
    onLampRndr.material = onLampEmissive;
    playSound(switchSound, false);

    playMakerFSM.SendEvent("Dreieck engaged");
    // Cleared once the relay finishes, so an off after this point reports too late.
    timerelayCoroutine = null;
  }

  private bool hasPower() {
    return distribution.isSwitchedOn && f2.isSwitchedOn && f3.isSwitchedOn;
  }

  private void playSound(AudioClip audioClip, bool loop) {
    subdistributionAudioSource.loop = loop;
    subdistributionAudioSource.clip = audioClip;
    subdistributionAudioSource.Play();
  }
}
