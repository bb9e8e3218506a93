/*
 * Simulates an installation tester. The selected SampleMode decides which probes are shown, and
 * readings taken from the electrical nodes under the probes are reported through OnMeasurement
 * together with the mode. Start hooks into the L, N and PE probes, so placing or removing one, or
 * any data change on a touched node, recomputes voltage and phase rotation live. Resistance and
 * RCD values are only computed when the button is pressed in the matching mode. The first press
 * powers the screen and applies the current mode; later presses run a measurement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESim;
using Pritatec;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
///     Speichert und berechnet den aktuellen SensorModus
/// </summary>
public class FlukeController : MonoBehaviour
{
    
    private bool isOn = false;
    public ProfitestScreenController screenController;

    [SerializeField] private Probe probeL;
    [SerializeField] private Probe probeN;
    [SerializeField] private Probe probePE;
    [SerializeField] private Probe probeSchuKo;
    [SerializeField] private GameObject schuKoCable;
    [SerializeField] private GameObject schuKoCablePlug;
    [SerializeField] private RCD rcd;

    [SerializeField] private FlukeQuizManager quizManager;

    public SampleMode CurrentMode { get { return currentMode; } }
    /// <summary>
    /// Starts at None, which activateProbes treats like the two-probe modes: L and N are shown,
    /// while PE and the socket probe are put away.
    /// </summary>
    private SampleMode currentMode = SampleMode.None;

    private float measuredResistanceOhm = 0f; // RLO RISO
    private float measuredVoltageV = 0f;      // V
    private float measuredPhaseHz = 0f;       // V
    private float measuredPhaseRotation = 0f; // PHASE
    private float measuredIDeltaN_RCDmA = 0f; // I DELTA N
    private float measuredDeltaT_RCDmS = 0f;  // DELTA T

    // Konstante eingeführt
    const float I_DELTA_N_RCD_mA = 23.7f;
    const float DELTA_T_RCD_mS = 18f;

    /// <summary>
    /// Listeners receive the probed nodes, the mode and the value. The RCD modes pass a null node
    /// list, and -1 marks a failed resistance or RCD reading.
    /// </summary>
    public Action<List<ENode>, SampleMode, float> OnMeasurement;

    private Coroutine ifRampRoutine;

    /// <summary>
    /// SetMode casts a raw int into this enum and StartMeasuring switches on the int 0 for RLO. The
    /// member order must therefore match the index passed to SetMode and on to
    /// screenController.SwitchScreens.
    /// </summary>
    public enum SampleMode
    {
        RLO,
        DELTA_T,
        I_DELTA_N,
        PHASE_ROT,
        V,
        RISO,
        None
    }

    private void Start()
    {
        if (probeN != null)
        {
            probeN.OnProbePlaced += ProbePlaced;
            probeN.OnProbeRemoved += ProbeRemoved;
        }

        if (probeL != null)
        {
            probeL.OnProbePlaced += ProbePlaced;
            probeL.OnProbeRemoved += ProbeRemoved;
        }

        if (probePE != null)
        {
            probePE.OnProbePlaced += ProbePlaced;
            probePE.OnProbeRemoved += ProbeRemoved;
        }

        if (screenController != null)
        {
            screenController.TurnOffScreen();
        }
        // isOn is still false here, so this call turns the screen back on and applies the current
        // mode rather than measuring.
        StartOnButtonPressed();
    }

    /// <summary>
    /// Unsubscribes the same three probes. The socket probe is never subscribed, so the RCD modes
    /// get no live updates.
    /// </summary>
    private void OnDisable()
    {
        if (probeN != null)
        {
            probeN.OnProbePlaced -= ProbePlaced;
            probeN.OnProbeRemoved -= ProbeRemoved;
        }

        if (probeL != null)
        {
            probeL.OnProbePlaced -= ProbePlaced;
            probeL.OnProbeRemoved -= ProbeRemoved;
        }

        if (probePE != null)
        {
            probePE.OnProbePlaced -= ProbePlaced;
            probePE.OnProbeRemoved -= ProbeRemoved;
        }
    }

    /// <summary>
    /// The RCD modes use only the socket probe and its cable. The other modes use L and N, and
    /// PHASE_ROT adds PE because EvaluatePhaseRotation needs three nodes.
    /// </summary>
    private void activateProbes()
    {
        if (currentMode is SampleMode.I_DELTA_N or SampleMode.DELTA_T)
        {
            deactivateProbe(probeN);
            deactivateProbe(probeL);
            deactivateProbe(probePE);
            probeSchuKo.gameObject.SetActive(true);
            schuKoCable.SetActive(true);
            schuKoCablePlug.SetActive(true);
        }
        else
        {
            deactivateProbe(probeSchuKo);
            probeL.gameObject.SetActive(true);
            probeN.gameObject.SetActive(true);
            if (currentMode is SampleMode.PHASE_ROT)
            {
                probePE.gameObject.SetActive(true);
            }
            else
            {
                deactivateProbe(probePE);
            }
        }
    }


    // c) return to start position, if probed is snapped to snapfield
    private void deactivateProbe(Probe probe)
    {
        // The probe is released from its snap field before being sent back, so the field does not
        // keep holding a probe that has moved away.
        SnapField snapField = probe.GetComponent<Snappable>().CurrentSnapField;
        if (snapField != null)
        {
            snapField.ExtReleaseObject();
        }

        probe.GetComponent<ReturnToStartPosition>().ReturnToStart();
        probe.gameObject.SetActive(false);
        if (probe.probeType == ProbeType.SchuKo)
        {
            schuKoCable.SetActive(false);
            schuKoCablePlug.SetActive(false);
        }
    }

    /// <summary>
    /// For example, SetMode(5) selects RISO, passes 5 to SwitchScreens, clears old values, shows
    /// only L and N and hides the quiz. V and PHASE_ROT also get an immediate reading because they
    /// update live.
    /// </summary>
    public void SetMode(int mode)
    {
        Debug.Log("Switched mode from " + currentMode.ToString() + " to " + ((SampleMode)mode).ToString());
        currentMode = (SampleMode)mode;
        screenController.SwitchScreens(mode);
        screenController.ResetMeasuredValues();
        activateProbes();
        quizManager.showQuiz(false);

        if (currentMode == SampleMode.V || currentMode == SampleMode.PHASE_ROT)
        {
            updatePhaseAndVoltage(null);
        }
    }
    public void StartOnButtonPressed()
    {
        if (!isOn)
        {
            isOn = true;
            screenController.TurnOnScreen();
            SetMode((int)currentMode); // start at first mode
        }
        else
        {
            StartMeasuring();
        }
    }

    private void StartMeasuring()
    {
        // RLO is handled by this int switch, case 0 being SampleMode.RLO. The enum switch below
        // covers the other modes. None matches neither switch, so a press does nothing.
        switch ((int)currentMode)
        {
            case 0: // rlo
                EvaluateResistance();
                OnMeasurement?.Invoke(new List<ENode>() { probeL.eNode, probeN.eNode }, currentMode, measuredResistanceOhm);
                break;
        }

        switch (currentMode)
        {
            case SampleMode.RISO:
                {
                    EvaluateResistance();
                    OnMeasurement?.Invoke(new List<ENode>() { probeL.eNode, probeN.eNode }, currentMode, measuredResistanceOhm);
                    break;
                }
            // The RCD modes report their fixed value only when evaluateRCD succeeds, and -1
            // otherwise.
            case SampleMode.DELTA_T:
                {
                    EvaluateRCDmS();
                    break;
                }
            case SampleMode.I_DELTA_N:
                {
                    EvaluateRCDmA();
                    break;
                }
            case SampleMode.V:
                {
                    updatePhaseAndVoltage(null);
                    break;
                }
            case SampleMode.PHASE_ROT:
                {
                    updatePhaseAndVoltage(null);
                    break;
                }
        }
    }

    /// <summary>
    /// Recomputes first so the reading reflects the new placement, then follows later changes of
    /// this node.
    /// </summary>
    private void ProbePlaced(ENode eNode)
    {
        updatePhaseAndVoltage(null);
        eNode.OnNodeDataChanged += updatePhaseAndVoltage;

    }

    /// <summary>
    /// Probe raises this event before clearing its eNode, so the recomputation here still sees the
    /// node being removed.
    /// </summary>
    private void ProbeRemoved(ENode eNode)
    {
        updatePhaseAndVoltage(null);
        eNode.OnNodeDataChanged -= updatePhaseAndVoltage;
        quizManager.showQuiz(false);
    }

    /// <summary>
    /// The argument is ignored: every call reads all three probe nodes. Phase rotation is computed
    /// even without PE, where a null node yields 0, and only the value for the current mode is
    /// reported.
    /// </summary>
    private void updatePhaseAndVoltage(ENode c)
    {
        measuredPhaseRotation = EvaluatePhaseRotation(probeL.eNode, probePE.eNode, probeN.eNode);
        EvaluateVoltage(probeL.eNode, probeN.eNode);
        if (currentMode == SampleMode.V)
        {
            OnMeasurement?.Invoke(new List<ENode>() { probeL.eNode, probeN.eNode }, currentMode, measuredVoltageV);
        }
        if (currentMode == SampleMode.PHASE_ROT)
        {
            OnMeasurement?.Invoke(new List<ENode>() { probeL.eNode, probePE.eNode, probeN.eNode }, currentMode, measuredPhaseRotation);
        }
    }

    

    private void EvaluateRCDmA()
    {
        if (evaluateRCD())
        {
            measuredIDeltaN_RCDmA = I_DELTA_N_RCD_mA;
        }
        else
        {
            measuredIDeltaN_RCDmA = -1;
        }
        OnMeasurement?.Invoke(null, currentMode, measuredIDeltaN_RCDmA);
    }

    private void EvaluateRCDmS()
    {
        if (evaluateRCD())
        {
            measuredDeltaT_RCDmS = DELTA_T_RCD_mS;
        }
        else
        {
            measuredDeltaT_RCDmS = -1;
        }
        OnMeasurement?.Invoke(null, currentMode, measuredDeltaT_RCDmS);
    }

    /// <summary>
    /// Fails when the socket probe is hidden, is not snapped into a field, or the RCD is already
    /// off. On success it asks the RCD to flip its switch off before returning true.
    /// </summary>
    private bool evaluateRCD()
    {
        if (!probeSchuKo.isActiveAndEnabled)
        {
            return false;
        }
        Snappable snappable = probeSchuKo.GetComponent<Snappable>();

        if (rcd.isSwitchedOn && snappable.CurrentSnapField != null)
        {
            rcd.flipRCDSwitch(false);
            return true;
        }
        return false;
    }

    /**
     * Evaluates the measured Resistance of the two Probes
     * @return the Resistance in Ohm
     */
    public float EvaluateResistance()
    {
        // Resistance is only read between nodes of the same phase. Nodes on different phases, or
        // an unplaced probe, give -1.
        if (probeL.eNode != null && probeN.eNode != null)
        {
            if (probeL.eNode.phase == probeN.eNode.phase)
            {
              measuredResistanceOhm = probeL.eNode.GetResistanceToNode(probeN.eNode);
            }
            else
            {
                measuredResistanceOhm = -1;
            }
        }
        else
        {
            measuredResistanceOhm = -1;
        }
      return measuredResistanceOhm;
    }

    /**
     * Evaluates the measured Voltage of the two Probes
     * @return the Voltage in Volt
     */
        public bool EvaluateVoltage(ENode mp1, ENode mp2)
    {
        // A missing node or one without a phase gives 0 V and false. For example, with equal phase
        // angles, potentials 230 and 0 give 230 V at 50 Hz, while equal potentials give 0 V, 0 Hz
        // and false.
        if (mp1 != null && mp2 != null && mp1.phase != ENode.Phase.None && mp2.phase != ENode.Phase.None)
        {
            // if the phases are the same the voltage is either 0V or 230V
            if (mp1.phaseAngle == mp2.phaseAngle || mp1.voltagePotential == 0 || mp2.voltagePotential == 0)
            {
                measuredVoltageV = Mathf.Abs(mp2.voltagePotential - mp1.voltagePotential);
                if (measuredVoltageV != 0)
                {
                    measuredPhaseHz = 50;
                } else
                {
                    measuredPhaseHz = 0;
                }
                
            }
            else
            {
                // Here the phase angles differ and both potentials are non-zero. A negative angle
                // yields 0 V, 0 Hz and false; otherwise the fixed line-to-line value at 50 Hz is
                // used.
                if (mp1.phaseAngle < 0 || mp2.phaseAngle < 0)
                {
                    measuredVoltageV = 0;
                    measuredPhaseHz = 0f; 
                    return false;
                }
                    // if not the voltage is the line-to-line voltage 230V * sqrt(3)
                    measuredVoltageV = 398.37f;
                measuredPhaseHz = 50f;
                
            }
        }
        else
        {
            measuredVoltageV = 0;
        }
        if (measuredVoltageV == 0)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns 1 when the three phases follow the cycle L1, L2, L3, starting at any of them, -1 for
    /// the reversed cycle, and 0 otherwise. For example, (L2, L3, L1) gives 1 and (L1, L3, L2)
    /// gives -1. A repeated phase or any zero potential gives 0.
    /// </summary>
    public static int EvaluatePhaseRotation(ENode node1, ENode node2, ENode node3)
    {
        if (node1 == null || node2 == null || node3 == null || node1.voltagePotential == 0 || node2.voltagePotential == 0 || node3.voltagePotential == 0)
        {
            return 0;
        }
        const ENode.Phase L1 = ENode.Phase.L1;
        const ENode.Phase L2 = ENode.Phase.L2;
        const ENode.Phase L3 = ENode.Phase.L3; 
        if (
            (node1.phase == L1 && node2.phase == L2 && node3.phase == L3) ||
            (node1.phase == L2 && node2.phase == L3 && node3.phase == L1) ||
            (node1.phase == L3 && node2.phase == L1 && node3.phase == L2)
            )
        {
            return 1;
        }
        else if (
            (node1.phase == L1 && node2.phase == L3 && node3.phase == L2) ||
            (node1.phase == L3 && node2.phase == L2 && node3.phase == L1) ||
            (node1.phase == L2 && node2.phase == L1 && node3.phase == L3)
            )
        {
            return -1;
        } else
        {
            return 0;
        }
    }
}
