/*
 * Compares each configured measurement state against the probe nodes, Fluke sample mode and
 * reading that arrive through the quiz manager's OnMeasurementQuizAnswered event. CheckStates is
 * subscribed to that event only while the component is enabled. For every matching state,
 * checkCondition fires the state's UnityEvent, activates its feedback object and sends its FSM
 * event. A flag array parallel to measurementStates records which states have matched in any call.
 * After each check, one FSM event goes out when every flag is set and another when every state
 * matched in this same call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using Debug = UnityEngine.Debug;

/// <summary>
/// When certain Fluke settings are set to specifc Elly nodes then a linked PlayMakerFSM will receive relevant Events.
/// </summary>
public class MeasurementStateController : MonoBehaviour {
  public enum ConditionType { ProbePlacementOnly, MeasurementOnly, Both }
  [Serializable]
  public struct MeasurementState {
    public string Name;
    [Tooltip("What the Fluke needs to be set to. ")]
    public FlukeController.SampleMode sampleMode;
    [Tooltip("Where the L1 probe needs to be placed. (Or L2 if InterchangeableProbePlacement is TRUE)")]
    public ESim.ENode eNodeL;
    [Tooltip("Where the L2 probe needs to be placed. (Or L1 if InterchangeableProbePlacement is TRUE)")]
    public ESim.ENode eNodeN;
    [Tooltip("Where the L3 probe needs to be placed. Only used for Phase Rotation.")]
    public ESim.ENode eNodePE;
    [Tooltip("TRUE: It is arbitrary if the probes are placed on eNodeL or eNodeN. They just have to be placed on either of those. FALSE: L1 and N probes need to be placed on the corresponding eNode defined in eNodeL and eNodeN.")]
    public bool InterchangeableProbePlacement;

    [Tooltip("The PlayMakerFSM referenced in this MeasurementStateController will receive this event, when this specific condition is met.")]
    public string fsmEventName;
    [Tooltip("This gameobject will be set active, if the condition is met.")]
    public GameObject feedbackGO;
    [Tooltip("This event will be fired, if the condition is met.")]
    public UnityEvent onConditionMet;
  }

  [SerializeField] [Tooltip("Reference the PlayMaker FSM that will receive Events from this Measurement State Controller")]
  private PlayMakerFSM fSM;

  [Tooltip("FSM will receive this event, when all conditions are met at the same time.")]
  [SerializeField] private string fsmEvent_AllConditionsMet;
  [Tooltip("FSM will receive this event, when all conditions were met at least once. Even if some conditions are not met at the time.")]
  [SerializeField] private string fsmEvent_AllConditionsMetAtLeastOnce = "";

  [SerializeField] private FlukeQuizManager quizManager;
  [SerializeField] private MeasurementState[] measurementStates;

  // Helper to remember if each condition was met at least once
  bool[] conditionsMetOnce;

  private void Awake() {
    conditionsMetOnce = new bool[measurementStates.Length];
  }

  private void OnEnable() {
    quizManager.OnMeasurementQuizAnswered += CheckStates;
  }

  private void OnDisable() {
    quizManager.OnMeasurementQuizAnswered -= CheckStates;
  }

  /// <summary>
  /// Rejects on the first mismatch, in this order: sample mode, probe nodes, then the sign of the
  /// reading. eNodes is read by position: the L1 probe at 0, the N probe at 1 and, for PHASE_ROT
  /// only, the third probe at 2.
  /// </summary>
  private bool checkCondition(MeasurementState state, List<ESim.ENode> eNodes, FlukeController.SampleMode measuredMode, float measuredValue) {
    if (state.sampleMode != measuredMode) return false;

    // This only warns; the comparisons below still run with the unset nodes.
    if (state.eNodeL == null || state.eNodeN == null) Debug.LogWarning($"Can't check {state.sampleMode}{state.Name} because ProbePoints are not set.");

    // DELTA_T and I_DELTA_N skip the node comparison, so any probe placement passes for them.
    if (measuredMode != FlukeController.SampleMode.DELTA_T &&
        measuredMode != FlukeController.SampleMode.I_DELTA_N) {

      if (!state.InterchangeableProbePlacement) {
        if (state.eNodeL != eNodes[0]) return false;
        if (state.eNodeN != eNodes[1]) return false;
        if (state.sampleMode == FlukeController.SampleMode.PHASE_ROT && state.eNodePE != eNodes[2]) return false;
      }
      else {
        // Each configured node only has to match one of the first two probes. With eNodeL A and
        // eNodeN B, both the placements (A, B) and (B, A) pass.
        if (state.eNodeL != eNodes[0] && state.eNodeL != eNodes[1]) return false;
        if (state.eNodeN != eNodes[0] && state.eNodeN != eNodes[1]) return false;
      }
    }

    // A zero voltage is accepted only when the two probes sit on N and PE, in either order; a zero
    // between any other pair fails below.
    bool allowedNegative = measuredValue == 0 && measuredMode == FlukeController.SampleMode.V && (eNodes[0].phase == ESim.ENode.Phase.N && eNodes[1].phase == ESim.ENode.Phase.PE ||
                                                                   eNodes[0].phase == ESim.ENode.Phase.PE && eNodes[1].phase == ESim.ENode.Phase.N);
    // RISO needs a strictly negative reading; every other mode needs a strictly positive one
    // unless the zero-voltage case above applies.
    if (measuredMode == FlukeController.SampleMode.RISO) {
      if (measuredValue >= 0) {
        Debug.Log($"Wrong measured value ({measuredValue}) for {measuredMode}");
        return false;
      }
    }
    else if (measuredValue <= 0 && !allowedNegative) {
      Debug.Log($"Wrong measured value ({measuredValue}) for {measuredMode}");
      return false;
    }

    Debug.Log($"Measurement state {state.sampleMode} {state.Name} is met!");
    // These side effects run on every call that matches, so a state met again fires its event,
    // feedback and FSM event again.
    state.onConditionMet?.Invoke();
    if (state.feedbackGO != null)
      state.feedbackGO.SetActive(true);

    fSM.SendEvent(state.fsmEventName);

    return true;
  }

  public void CheckStates(List<ESim.ENode> eNodes, FlukeController.SampleMode measuredMode, float measuredValue) {
    // Resize the helper array if necessary
    if (conditionsMetOnce.Length != measurementStates.Length) {
      // The new array starts with every flag cleared, so matches recorded earlier are forgotten.
      conditionsMetOnce = new bool[measurementStates.Length];
    }
    bool allConditionsMet = true;

    // There is no early exit, so each matching state fires its feedback even when an earlier state
    // failed.
    for (int i = 0; i < measurementStates.Length; i++) {
      if (checkCondition(measurementStates[i], eNodes, measuredMode, measuredValue))
        conditionsMetOnce[i] = true;
      else
        allConditionsMet = false;
    }

    // Once all flags are set, this event is sent on every later call; with no states configured,
    // both events are sent each time.
    if (conditionsMetOnce.All(x => x))
      fSM.SendEvent(fsmEvent_AllConditionsMetAtLeastOnce);

    if (allConditionsMet) {
      fSM.SendEvent(fsmEvent_AllConditionsMet);
    }
  }
}
