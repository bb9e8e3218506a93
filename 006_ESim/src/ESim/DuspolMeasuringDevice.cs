/*
 * Evaluate stores the value from evaluateResistance(true) in resistance, calls
 * evaluatePhaseAndVoltage on the two probe nodes, then displayValue. displayValue reads that
 * resistance, the measuredValue, measuredPhaseRotation and formattedMeasuredValue fields it shares
 * with MeasuringDevice, and the probe nodes' voltage potentials. It turns them into LED materials,
 * halo objects and text on the tester model. The renderer arrays are filled in Awake, so Awake
 * must run before the first displayValue. Each call rebuilds the whole display state, so nothing
 * from the previous reading is left lit.
 */
using System.Collections;
using TMPro;
using UnityEngine;

namespace ESim
{
    public class DuspolMeasuringDevice : MeasuringDevice
    {
        [Header("Duspol")]
        [Tooltip("Where the measured voltage will be displayed."), SerializeField] TMP_Text VoltageDisplay;
        [Tooltip("Where the measured phase will be displayed."), SerializeField] TMP_Text PhaseDisplay;
        [Tooltip("Indicates AC voltage."), SerializeField] GameObject Vac;
        
        [Tooltip("Reference the phase rotation arrows."), SerializeField] MeshRenderer phaseRotationCW;
        [Tooltip("Reference the phase rotation arrows."), SerializeField] MeshRenderer phaseRotationCCW;

        [Tooltip("Reference the voltage LED root GOs. Variables are named after roman numerals.")]
        [SerializeField] GameObject L;
        [Tooltip("Reference the voltage LED root GOs. Variables are named after roman numerals."), SerializeField] GameObject CXX;
        [Tooltip("Reference the voltage LED root GOs. Variables are named after roman numerals."), SerializeField] GameObject CCXXX;
        [Tooltip("Reference the voltage LED root GOs. Variables are named after roman numerals."), SerializeField] GameObject CD;
        [Tooltip("Reference the voltage LED root GOs. Variables are named after roman numerals."), SerializeField] GameObject outerConductor;

        [Tooltip("Reference the voltage LED root GOs. Variables are named after roman numerals."), SerializeField] GameObject continuity;

        [Tooltip("Reference emissive and non-emissive materials."), SerializeField] Material greenEmissive;
        [Tooltip("Reference emissive and non-emissive materials."), SerializeField] Material greenNonEmissive;
        
       [Tooltip("Reference emissive and non-emissive materials."), SerializeField] Material redEmissive;
        [Tooltip("Reference emissive and non-emissive materials."), SerializeField] Material redNonEmissive;
        
        [Tooltip("Reference emissive and non-emissive materials."), SerializeField] Material whiteEmissive;
        [Tooltip("Reference emissive and non-emissive materials."), SerializeField] Material whiteNonEmissive;

        [SerializeField] GameObject greenLeftHalo;
        [SerializeField] GameObject greenRightHalo;
       
        [SerializeField] GameObject red50Halo;
        [SerializeField] GameObject red120Halo;
        [SerializeField] GameObject red230Halo;
        [SerializeField] GameObject red400Halo;
        [SerializeField] GameObject redAussenleiterHalo;
        [SerializeField] GameObject yellowDurchgangsHalo;
        
        /// <summary>
        /// Written by Evaluate and read by displayValue to decide the continuity LED; hidden in the
        /// Inspector because it is set from code on each evaluation.
        /// </summary>
        [HideInInspector]
        public float resistance = 0f;
        
        /// <summary>
        /// Child renderers of each LED root, gathered once in Awake so displayValue can swap the
        /// material on each of them without searching the hierarchy again.
        /// </summary>
        MeshRenderer[] rndrL;
        MeshRenderer[] rndrCXX;
        MeshRenderer[] rndrCCXXX;
        MeshRenderer[] rndrCD;
        MeshRenderer[] rndrOuterConductor;
        MeshRenderer[] rndrContinuity;

        DuspolMeasuringDevice twinDuspol;

        public void Awake()
        {
            rndrL = L.GetComponentsInChildren<MeshRenderer>();
            rndrCXX = CXX.GetComponentsInChildren<MeshRenderer>();
            rndrCCXXX = CCXXX.GetComponentsInChildren<MeshRenderer>();
            rndrCD = CD.GetComponentsInChildren<MeshRenderer>();
            rndrOuterConductor = outerConductor.GetComponentsInChildren<MeshRenderer>();
            rndrContinuity = continuity.GetComponentsInChildren<MeshRenderer>();

            // Sets up the inherited audio source to loop the beep clip.
            audioSource.loop = true;
            audioSource.clip = beep;
        }

        private IEnumerator Start()
        {
            yield return new WaitForSecondsRealtime(1);
        }

        public override void Evaluate()
        {
            // The order matters: resistance and the measured phase and voltage must be set before
            // displayValue reads them.
            resistance = evaluateResistance(true);
            evaluatePhaseAndVoltage(node1, node2);
            displayValue();
        }
        
        public override void displayValue()
        {
            // The base display runs first, and everything below then overwrites the tester's own
            // LEDs, halos and texts.
            base.displayValue();
            
            //Show continuity, if resistance on closed circuit
            if (resistance >= 0 && resistance <= 1f)
            {
                foreach (var r in rndrContinuity)
                {
                    r.material = whiteEmissive;
                }
                
                yellowDurchgangsHalo.SetActive(true);
            }
            else
            {
                foreach (var r in rndrContinuity)
                {
                    r.material = whiteNonEmissive;
                }
                
                yellowDurchgangsHalo.SetActive(false);
            }
            
            // Shows the measured value as already formatted by the base class.
            VoltageDisplay.text = formattedMeasuredValue;

            // A rotation of 1 lights the clockwise arrow and the right halo, -1 the
            // counter-clockwise arrow and the left halo. 0 and any other value clear both and
            // blank the frequency text.
            switch (measuredPhaseRotation)
            {
                case 1:
                    phaseRotationCW.material = greenEmissive;
                    phaseRotationCCW.material = greenNonEmissive;
                    
                    greenRightHalo.SetActive(true);
                    greenLeftHalo.SetActive(false);
                    
                    PhaseDisplay.text = "50 Hz";
                    Vac.SetActive(true);
                    break;
                
                case -1:
                    phaseRotationCW.material = greenNonEmissive;
                    phaseRotationCCW.material = greenEmissive;
                    
                    greenRightHalo.SetActive(false);
                    greenLeftHalo.SetActive(true);
                    
                    PhaseDisplay.text = "50 Hz";
                    Vac.SetActive(true);
                    break;
                
                // The 0 case and default do the same thing. The frequency text and AC marker
                // cleared here can still be turned back on by the 50 V threshold below.
                case 0:
                    phaseRotationCW.material = greenNonEmissive;
                    phaseRotationCCW.material = greenNonEmissive;
                    
                    greenRightHalo.SetActive(false);
                    greenLeftHalo.SetActive(false);
                    
                    PhaseDisplay.text = "";
                    Vac.SetActive(false);
                    break;
                
                default:
                    phaseRotationCW.material = greenNonEmissive;
                    phaseRotationCCW.material = greenNonEmissive;
                    
                    greenRightHalo.SetActive(false);
                    greenLeftHalo.SetActive(false);
                    
                    PhaseDisplay.text = "";
                    Vac.SetActive(false);
                    break;
                
            }
            
            // Every red voltage LED and halo is reset to off first, so the threshold checks below
            // only need to switch the right ones on.
            foreach (var r in rndrL)
            {
                r.material = redNonEmissive;
            }
            
            foreach (var r in rndrCXX)
            {
                r.material = redNonEmissive;
            }
            
            foreach (var r in rndrCCXXX)
            {
                r.material = redNonEmissive;
            }
            
            foreach (var r in rndrCD)
            {
                r.material = redNonEmissive;
            }
            foreach (var r in rndrOuterConductor)
            {
                r.material = redNonEmissive;
            }
            
            red50Halo.SetActive(false);
            red120Halo.SetActive(false);
            red230Halo.SetActive(false);
            red400Halo.SetActive(false);
            
            redAussenleiterHalo.SetActive(false);
            
            // With no voltage between the probes but at least one probe on a live node, the outer
            // conductor LED lights. For example, node1 at 230 V with a measured value of 0 lights
            // it, while a null node counts as no potential.
            if (measuredValue == 0f)
            {
                if ((node1 != null && node1.voltagePotential != 0f) || (node2 != null && node2.voltagePotential != 0f))
                {
                    foreach (var r in rndrOuterConductor)
                    {
                        r.material = redEmissive;
                    }
                   
                    redAussenleiterHalo.SetActive(true);
                }
            }
            
            // The thresholds are cumulative rather than exclusive. A reading of 230 lights the 50,
            // 120 and 230 LEDs but not the 400 one, which needs at least 398.
            if (measuredValue >= 50)
            {
                // Any reading of 50 V or more shows 50 Hz and the AC marker, even when the phase
                // rotation switch above cleared them.
                PhaseDisplay.text = "50 Hz";
                Vac.SetActive(true);
                
                foreach (var r in rndrL)
                {
                    r.material = redEmissive;
                }

                red50Halo.SetActive(true);
            }

            if (measuredValue >= 120)
            {
                foreach (var r in rndrCXX)
                {
                    r.material = redEmissive;
                }

                red120Halo.SetActive(true);
            }

            if (measuredValue >= 230)
            {
                foreach (var r in rndrCCXXX)
                {
                    r.material = redEmissive;
                }

                red230Halo.SetActive(true);
            }

            if (measuredValue >= 398)
            {
                foreach (var r in rndrCD)
                {
                    r.material = redEmissive;
                }

                red400Halo.SetActive(true);
            }
        }
    }
}
