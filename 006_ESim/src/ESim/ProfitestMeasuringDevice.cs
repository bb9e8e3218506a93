using System;
using System.Collections;
using System.Collections.Generic;
using Pritatec;
using UnityEngine;

namespace ESim
{
    /// <summary>
    /// ProfitestMeasuringDevice contains all methods needed to simulate the measurement benchmarks of the Profitest
    /// MXTRA in <see cref="TestTasks"/> like RCD, Isolation, Impedance-Loop, L-PE (L to earth resistance),
    /// 	L-N (phase to neutral resistance).
    /// </summary>
    public class ProfitestMeasuringDevice : MeasuringDevice
    {
        #region Variables

        /// <summary>
        /// Enumeration for all possible measurements.
        /// </summary>
        public enum Measurements { RE, RLo, RIso, IN, IF, ZLPE, ZLN, U1, U3, none }

        /// <summary>
        /// A value shown on the display of a measurement menu.
        /// </summary>
        [System.Serializable]
        public struct MeasuredValue
        {
            /// <summary>
            /// Reference the text field, that will show the value.
            /// </summary>
            /// <remarks>
            /// textField: Reference the text field, that will show the value.
            /// </remarks>
            [Tooltip("Reference the text field, that will show the value.")]
            public TMPro.TMP_Text textField;
            /// <summary>
            /// Is shown, before the measurement started. Mostly ---.
            /// </summary>
            /// <remarks>
            /// notMeasured: Is shown, before the measurement started. Mostly ---.
            /// </remarks>
            [Tooltip("Is shown, before the measurement started. Mostly ---.")]
            public string notMeasured;
            /// <summary>
            /// Is shown, if the user is measuring wrong. I.e. not plugging in probes.
            /// </summary>
            /// <remarks>
            /// standardValue: Is shown, if the user is measuring wrong. I.e. not plugging in probes.
            /// </remarks>
            [Tooltip("Is shown, if the user is measuring wrong. I.e. not plugging in probes.")]
            public string standardValue;
        }

        /// <summary>
        /// A menu of the Profitest MXTRA for one measurement.
        /// </summary>
        [System.Serializable]
        public struct ProfitestMenu
        {
            public Measurements measurement;
            public GameObject measurementScreen;
            public GameObject icon;
            public MeasuredValue[] values;
            public GameObject[] helpScreens;
            public GameObject[] submenus;
            public TMPro.TextMeshPro[] submenuValues;
            public GameObject[] secondaryIcons;
            public int[] enabledContextButtonIndices;
        }

        /// <summary>
        /// The screen of the Profitest MXTRA.
        /// </summary>
        ///
        /// <remarks>
        /// screen: The screen of the Profitest MXTRA.
        /// </remarks>
        [Header("Profitest MXTRA")]
        [Tooltip("Please assign the screen GameObject here.")]
        [SerializeField] GameObject screen;

        /// <summary>
        /// The time it takes, between starting a measurement and the result showing up on the display.
        /// </summary>
        ///
        /// <remarks>
        /// measuringTime: The time it takes to perform a measurement.
        /// </remarks>
        [Tooltip("The time it takes, between starting a measurement and the result showing up on the display.")]
        [SerializeField] float measuringTime = 1f;

        /// <summary> 
        /// The RCD unit of the workshop, that is tested by the the measurements I_delta_n and I_f.
        /// </summary>
        ///
        /// <remarks>
        /// rcd: The RCD unit of the workshop.
        /// </remarks>
        [SerializeField]
        [Tooltip("The RCD unit of the workshop, that is tested by the the measurements I_delta_n and If.")]
        RCD rcd;

        /// <summary>
        /// Probe L3 of the Profitest MXTRA.
        /// </summary>
        ///
        /// <remarks>
        /// probeL3: Probe L3 of the Profitest MXTRA.
        /// </remarks>
        [Tooltip("Probe L3 of the Profitest.")]
        [SerializeField] GameObject probeL3;

        /// <summary>
        /// The walking ICON, that is shown while a calculation is happening.
        /// </summary>
        ///
        /// <remarks>
        /// walkingIcon: The walking ICON, that is shown while a calculation is happening.
        /// </remarks>
        public GameObject walkingIcon;

        /// <summary>
        /// The standing ICON, that is shown while a calculation is happening.
        /// </summary>
        ///
        /// <remarks>
        /// standingIcon: The standing ICON, that is shown while a calculation is happening.
        /// </remarks>
        public GameObject standingIcon;

        /// <summary>
        /// An array, holding all the GameObjects of popups that may be triggered.
        /// </summary>
        ///
        /// <remarks>
        /// popUps: An array, holding all the GameObjects of popups that may be triggered.
        /// </remarks>
        [SerializeField] GameObject[] popUps;

        /// <summary>
        /// The background of the popups.
        /// </summary>
        ///
        /// <remarks>
        /// popUpBackground: The background of the popups.
        /// </remarks>
        [SerializeField] GameObject popUpBackground;

        /// <summary>
        /// An array, holding all the subMenu selections.
        /// </summary>
        ///
        /// <remarks>
        /// subMenuMarkers: An array, holding all the subMenu selections.
        /// </remarks>
        [SerializeField] GameObject[] subMenuMarkers;

        /// <summary>
        /// The measure point that connects the NPE conductor to the earth. Located beneath the junction box.
        /// </summary>
        ///
        /// <remarks>
        /// groundMP: The measure point that connects the NPE conductor to the earth.
        /// </remarks>
        [Tooltip("The measure point that connects the NPE conductor to the earth. Located beneath the junction box.")]
        [SerializeField] ENode groundMP;

        #endregion

        /// <summary>
        /// The menu that is currently selected by the rotary switch.
        /// </summary>
        ///
        /// <remarks>
        /// activeMeasurementMenu: The menu that is currently selected by the rotary switch. Read only for debugging.
        /// </remarks>
        [Header("Menus and Values")]
        [Tooltip("The Menu that is currently selected by the rotary switch. Read only for debugging.")]
        [SerializeField] Measurements activeMeasurementMenu;

        /// <summary> 
        /// The menu of the RE measurement.
        /// </summary>
        ///
        /// <remarks>
        /// rE: The menu of the RE measurement.
        /// </remarks>
        [SerializeField] ProfitestMenu rE;

        /// <summary> The menu of the RLo measurement. </summary>
        ///
        /// <remarks>
        /// rLo: The menu of the RLo measurement.
        /// </remarks>
        [SerializeField] ProfitestMenu rLo;

        /// <summary> The menu of the RIso measurement. </summary>
        ///
        /// <remarks>
        /// rIso: The menu of the RIso measurement.
        /// </remarks>
        [SerializeField] ProfitestMenu rIso;

        /// <summary> The menu of the I_delta_n measurement. </summary>
        ///
        /// <remarks>
        /// iN: The menu of the I_delta_n measurement.
        /// </remarks>
        [SerializeField] ProfitestMenu iN;

        /// <summary> The menu of the I_f measurement. </summary>
        ///
        /// <remarks>
        /// iF: The menu of the I_f measurement.
        /// </remarks>
        [SerializeField] ProfitestMenu iF;

        /// <summary> The menu of the Z_LN measurement. </summary>
        ///
        /// <remarks>
        /// zLN: The menu of the Z_LN measurement.
        /// </remarks>
        [SerializeField] ProfitestMenu zLN;

        /// <summary> The menu of the Z_LPE measurement. </summary>
        ///
        /// <remarks>
        /// zLPE: The menu of the Z_LPE measurement.
        /// </remarks>
        [SerializeField] ProfitestMenu zLPE;

        /// <summary> The menu of the U1 measurement. </summary>
        ///
        /// <remarks>
        /// u1: The menu of the U1 measurement.
        /// </remarks>
        [SerializeField] ProfitestMenu u1;

        /// <summary> The menu of the U3 measurement. </summary>
        ///
        /// <remarks>
        /// u3: The menu of the U3 measurement.
        /// </remarks>
        [SerializeField] ProfitestMenu u3;

        /// <summary> The menu shown when no measurement is selected. </summary>
        ///
        /// <remarks>
        /// none: The menu shown when no measurement is selected.
        /// </remarks>
        [SerializeField] ProfitestMenu none;

        ProfitestMenu[] menus;
        
        ProfitestMenu activeMenu; 

        /// <summary>
        /// The context sensitive menu buttons of the Profitest MXTRA.
        /// </summary>
        ///
        /// <remarks>
        /// contextButtonColliders: The context sensitive menu buttons of the Profitest MXTRA.
        /// </remarks>
        [Tooltip("The context sensitive menu buttons of the Profitest MXTRA.")]
        [SerializeField] BoxCollider[] contextButtonColliders = new BoxCollider[5];
        Pressable[] contextSimplePressables;

        int rISOsubMenuSelectionIndex = 4;

        int helpScreenIndex;

        /// <summary>
        /// Cooldown for button presses to prevent multiple button presses in VR.
        /// </summary>
        ///
        /// <remarks>
        /// buttonCooldown: Cooldown for button presses to prevent multiple button presses in VR.
        /// </remarks>
        [Tooltip("Cooldown for button presses to prevent multiple button presses in VR.")]
        [SerializeField] float buttonCooldown = 0.2f;
        Coroutine coolroutine;
        bool isInCooldown;

        bool switchedOn;

        bool waitForStart = true;

        bool isInSubmenu;

        bool isRCDTestReady;

        /// <summary>
        /// The resistance of the conductors leading from the junction box to the trafo outside of the workshop.
        /// </summary>
        ///
        /// <remarks>
        /// conductorResistanceToTrafo: The resistance of the conductors leading from the junction box to the trafo outside of the workshop.
        /// </remarks>
        [Tooltip("The resistance of the conductors leading from the junction box to the trafo outside of the workshop.")]
        [SerializeField] float conductorResistanceToTrafo = 0.4f;

        int voltageIndex = 4;

        /// <summary>
        /// The resistance of the groundMP to the trafo outside of the workshop.
        /// </summary>
        ///
        /// <remarks>
        /// groundResistanceToTrafo: The resistance of the groundMP to the trafo outside of the workshop.
        /// </remarks>
        [Tooltip("The resistance of the groundMP to the trafo outside of the workshop.")]
        [SerializeField] float groundResistanceToTrafo = 2.5f;

        bool isSchukoPlugged;

        float ik;

        float uz;

        #region Functions

        /// <summary>
        /// Awake is called when the script instance is being loaded.
        /// Activates the first measurement.
        /// </summary>
        ///
        /// <remarks>
        /// Awake: Awake is called when the script instance is being loaded.
        /// </remarks>
        private void Awake()
        {
            // The array order has to match the order of the Measurements enum only for menus[0];
            // the array is used in SetMeasurement to hide every screen. The structs are copied
            // here, so later changes to the serialized fields are not reflected.
            menus = new ProfitestMenu[] { rE, rLo, rIso, iN, iF, zLN, zLPE, u1, u3, none };
            activeMenu = menus[0];
            activeMeasurementMenu = activeMenu.measurement;

            // Every context collider needs a Pressable on the same object, otherwise the enable
            // and disable loops will throw.
            contextSimplePressables = new Pressable[contextButtonColliders.Length];
            for (int m = 0; m < contextButtonColliders.Length; m++)
            {
                contextSimplePressables[m] = contextButtonColliders[m].GetComponent<Pressable>();
            }

            // Runs before activeMenu has its texts set up. Calibrate only writes the RLo field
            // when RLo is active.
            Calibrate(false);
        }

        /// <summary>
        /// Start is called on the frame when a script is enabled just before any of the Update methods are called the first time.
        /// Initializes the ProfitestMeasuringDevice in the beginning of the task.
        /// </summary>
        ///
        /// <remarks>
        /// Start: Start is called on the frame when a script is enabled just before any of the Update methods are called the first time.
        /// </remarks>
        private void Start()
        {
            // This must be cleared before SetMeasurement, because while it is set the button
            // enable and disable helpers do nothing.
            waitForStart = false;
            SetMeasurement(1);
        }

        /// <summary>
        /// Called in the beginning of the initialization, so no button is usable.
        /// Disables all context sensitive buttons of the device.
        /// </summary>
        ///
        /// <remarks>
        /// DisableAndUnsubAllContextButtons: Called in the beginning of the initialization, so no button is usable.
        ///  Disables all context sensitive buttons of the device.
        /// </remarks>
        private void disableAndUnsubAllContextButtons()
        {
            // During Awake the Pressables may not be ready yet, so button state changes are
            // ignored until Start.
            if (waitForStart)
                return;

            for (int m = 0; m < contextButtonColliders.Length; m++)
            {
                contextButtonColliders[m].enabled = false;
                contextSimplePressables[m].enabled = false;
            }
        }

        private void enableContextButton(int index, bool enable)
        {
            if (waitForStart)
                return;

            if (contextButtonColliders[index] != null)
            {
                contextButtonColliders[index].enabled = enable;
                contextSimplePressables[index].enabled = enable;
            }
        }
        
        /// <summary> 
        /// Resets the cooldown of buttons of the Profitest MXTRA.
        /// </summary>
        ///
        /// <remarks>
        /// ResetCooldown: Resets the cooldown of buttons of the Profitest MXTRA.
        /// </remarks>
        private void resetCooldown()
        {
            isInCooldown = false;
        }

        /// <summary>
        /// Closes all help screens that are shown.
        /// </summary>
        ///
        /// <remarks>
        /// CloseHelpScreens: Closes all help screens that are shown.
        /// </remarks>
        private void closeHelpScreens()
        {
            walkingIcon.SetActive(false);
            standingIcon.SetActive(false);
            if (activeMenu.icon != null)
                activeMenu.icon.SetActive(true);

            helpScreenIndex = 0;
            foreach (GameObject popUp in activeMenu.helpScreens)
            {
                popUp.SetActive(false);
            }
        }

        /// <summary>
        /// Opens a new pop-up.
        /// </summary>
        ///
        /// <remarks>
        /// OpenPopUp: Opens a new pop-up.
        /// </remarks>
        private void openPopUp(int popUpIndex)
        {
            closeAllPopUps();

            popUpBackground.SetActive(true);
            popUps[popUpIndex].SetActive(true);
        }

        /// <summary>
        /// Closes all pop-UPS that are shown.
        /// </summary>
        ///
        /// <remarks>
        /// CloseAllPopUps: Closes all pop-UPS that are shown.
        /// </remarks>
        private void closeAllPopUps()
        {
            // Closing pop-ups also resets every value of the active menu to its "not measured"
            // text, so any caller that closes pop-ups erases the display.
            foreach (MeasuredValue value in activeMenu.values)
            {
                value.textField.text = value.notMeasured;
            }

            foreach (GameObject popUp in popUps)
            {
                popUp.SetActive(false);
            }
            popUpBackground.SetActive(false);
        }

        /// <summary>
        /// Closes all submenus that are shown and resets the RISO submenu marker.
        /// </summary>
        ///
        /// <remarks>
        /// CloseAllSubmenus: Closes all submenus that are shown and resets the RISO submenu marker.
        /// </remarks>
        private void closeAllSubmenus()
        {
            walkingIcon.SetActive(false);
            standingIcon.SetActive(false);
            if (activeMenu.icon != null)
                activeMenu.icon.SetActive(true);

            for (int m = 0; m < contextButtonColliders.Length; m++)
            {
                enableContextButton(m, false);
            }
            foreach (int index in activeMenu.enabledContextButtonIndices)
            {
                enableContextButton(index, true);
            }

            foreach (TMPro.TextMeshPro text in activeMenu.submenuValues)
            {
                text.text = getVoltageByIndex(voltageIndex);
            }

            foreach (GameObject sMM in subMenuMarkers)
            {
                sMM.SetActive(false);
            }
            // voltageIndex has to stay within the bounds of subMenuMarkers, which
            // SetIsoTestVoltage does not check.
            subMenuMarkers[voltageIndex].SetActive(true);

            foreach (GameObject submenu in activeMenu.submenus)
            {
                submenu.SetActive(false);
            }
            isInSubmenu = false;
        }

        /// <summary>
        /// Returns the voltage that represents the int effectively.
        /// </summary>
        ///
        /// <remarks>
        /// GetVoltageByIndex: Returns the voltage that represents the int effectively.
        /// </remarks>
        ///
        /// <param name="selectionIndex">The index of the array that saves the voltages as strings.</param>
        /// <returns>The voltage written as a string.</returns>
        private string getVoltageByIndex(int selectionIndex)
        {
            switch (selectionIndex)
            {
                case 0:
                    return "50V";
                case 1:
                    return "100V";
                case 2:
                    return "250V";
                case 3:
                    return "325V";
                case 4:
                    return "500V";
                case 5:
                    return "1000V";
                default:
                    return "500V";
            }
        }

        /// <summary>
        /// Shows or hides the icons for walking.
        /// </summary>
        ///
        /// <remarks>
        /// WalkingAnimation: The ProfitestMeasuringDevice "walks" when actually calculating a value, while measuring.
        /// 	So the icons of the standing or walking person is shown, according to the animation.
        /// </remarks>
        ///
        /// <param name="walk">Bool, that represents if the measuringDevice is walking right now or not.</param>
        private void walkingAnimation(bool walk)
        {
            if (activeMenu.icon != null)
                activeMenu.icon.SetActive(false);

            standingIcon.SetActive(!walk);
            walkingIcon.SetActive(walk);
        }

        /// <summary>
        /// CheckVoltageBeforeMeasuring checks the voltage between the nodes that are selected
        /// and displays an error message if needed.
        /// </summary>
        ///
        /// <remarks>
        /// CheckVoltageBeforeMeasuring: CheckVoltageBeforeMeasuring checks the voltage between the nodes that are selected.
        /// </remarks>
        private bool checkVoltageBeforeMeasuring()
        {
            // measuredValue is reset to -1 on both outcomes, so IN and IF display the "not
            // measured" placeholder until testRCD writes a trip value.
            measuredValue = -1f;
            if (evaluatePhaseAndVoltage(node1, node2))
            {
                measuredValue = -1f;
                isRCDTestReady = true;
                closeAllPopUps();

                return true;
            }
            isRCDTestReady = false;
            openPopUp(1);

            return false;
        }

     /// <summary>
     /// Checks the phase and voltage between all three nodes. Sets all icons.
     /// </summary>
     ///
     /// <remarks>
     /// EvaluateAndDisplayPhaseAndVoltageThreePhases: Checks the phase and voltage between all three nodes. Sets all icons.
     /// </remarks>
     ///
     /// <returns> The phaseRotation between node1 and node3, if all three nodes have a voltage, otherwise an int error code. </returns>
     private int evaluateAndDisplayPhaseAndVoltageThreePhases()
        {
            // All secondary icons are hidden first so that exactly one status icon remains after
            // the checks below.
            foreach (GameObject secondaryIcon in activeMenu.secondaryIcons)
            {
                secondaryIcon.SetActive(false);
            }

            evaluatePhaseAndVoltage(node1, node2);
            float measuredValue12 = measuredValue;
            int measuredPhaseRotation12 = measuredPhaseRotation;
            evaluatePhaseAndVoltage(node1, node3);
            float measuredValue13 = measuredValue;
            int measuredPhaseRotation13 = measuredPhaseRotation;
            evaluatePhaseAndVoltage(node2, node3);
            float measuredValue23 = measuredValue;
            int measuredPhaseRotation23 = measuredPhaseRotation;

            foreach (MeasuredValue val in activeMenu.values)
            {
                val.textField.text = val.standardValue;
            }

            if (measuredValue12 < 0f)
            {
                activeMenu.values[0].textField.text = activeMenu.values[0].standardValue;
            }
            else
            {
                // The values are placed crosswise: field 0 shows the node1–node3 voltage and field
                // 1 shows the node1–node2 voltage, while each field's dash placeholder is chosen
                // by the other pair.
                activeMenu.values[0].textField.text = measuredValue13.ToString();
                activeMenu.values[3].textField.text = "50.0";
            }

            if (measuredValue13 < 0f)
            {
                // Every pair falls back to the placeholder of field 0, not its own field.
                activeMenu.values[1].textField.text = activeMenu.values[0].standardValue;
            }
            else
            {
                activeMenu.values[1].textField.text = measuredValue12.ToString();
                activeMenu.values[3].textField.text = "50.0";
            }

            if (measuredValue23 < 0f)
            {
                activeMenu.values[2].textField.text = activeMenu.values[0].standardValue;
            }
            else
            {
                activeMenu.values[2].textField.text = measuredValue23.ToString();
                activeMenu.values[3].textField.text = "50.0";
            }

            // The checks run in priority order, and the first failing check picks the icon and
            // returns 0. Icons 1, 3 and 5 mean a missing or neutral node; icons 0, 2 and 4 mean a
            // dead node; icons 8 to 10 mean two nodes on the same phase.
            if (node1 == null || node1.phase == ENode.Phase.N)
            {
                activeMenu.secondaryIcons[1].SetActive(true);
                return 0;
            }
            if (node1.voltagePotential == 0f)
            {
                activeMenu.secondaryIcons[0].SetActive(true);
                return 0;
            }

            if (node2 == null || node2.phase == ENode.Phase.N)
            {
                activeMenu.secondaryIcons[3].SetActive(true);
                return 0;
            }
            if (node2.voltagePotential == 0f)
            {
                activeMenu.secondaryIcons[2].SetActive(true);
                return 0;
            }

            if (node3 == null || node3.phase == ENode.Phase.N)
            {
                activeMenu.secondaryIcons[5].SetActive(true);
                return 0;
            }
            if (node3.voltagePotential == 0f)
            {
                activeMenu.secondaryIcons[4].SetActive(true);
                return 0;
            }

            if (node1.phase == node2.phase)
            {
                activeMenu.secondaryIcons[8].SetActive(true);
                return 0;
            }
            if (node1.phase == node3.phase)
            {
                activeMenu.secondaryIcons[9].SetActive(true);
                return 0;
            }
            if (node2.phase == node3.phase)
            {
                activeMenu.secondaryIcons[10].SetActive(true);
                return 0;
            }

            // A negative product of the three pairwise rotation signs shows icon 7 and returns 1;
            // otherwise icon 6 is shown and -1 is returned.
            if (measuredPhaseRotation12 * measuredPhaseRotation13 * measuredPhaseRotation23 < 0)
            {
                activeMenu.secondaryIcons[7].SetActive(true);
                return 1;
            }
            activeMenu.secondaryIcons[6].SetActive(true);
            return -1;
        }

        /// <summary>
        /// Calculates the impedance between the measurePoint1 within the inspected workshop
        /// (i.e. phase and ground sockets, and the socket under the grounded junction box) and the Profitest MXTRA.
        /// </summary>
        ///
        /// <remarks>
        /// GetImpedanceFromMP1ToMeasurePoint: Calculates the impedance between the measurePoint1 within the inspected
        ///  workshop (i.e. phase  and ground sockets, and the socket under the grounded junction box) and the
        ///  Profitest MXTRA.
        /// </remarks>
        ///
        /// <param name="mp">The second measurePoint, the Impedance should be calculated to.</param>
        /// <returns>The Impedance in ohms.</returns>
        private float getImpedanceFromMP1ToMeasurePoint(ENode mp)
        {
            // The popup depends on where the voltage is. If only mp carries voltage, popup 2 is
            // shown; if neither node does, popup 1 is shown. Either way -1 is returned and callers
            // treat it as "not measured".
            if (node1 == null || node1.voltagePotential == 0f)
            {
                if (mp != null && mp.voltagePotential != 0f)
                {
                    openPopUp(2);
                    return -1f;
                }
                else
                {
                    openPopUp(1);
                    return -1f;
                }
            }

            // A loop needs a return conductor that is neither neutral nor on the same phase as
            // node1; otherwise popup 3 is shown.
            if (mp == null || mp.phase == ENode.Phase.N || node1.phase == mp.phase)
            {
                openPopUp(3);
                return -1f;
            }

            // If the two nodes lie in different RCD circuits, this trips the RCD and aborts,
            // because the loop test's fault current would trip it.
            if (triggerRCD(node1, mp))
            {
                openPopUp(1);
                return -1f;
            }

            // Resistance from node1 back to its distribution node; a negative result means no path
            // was found, and the sum below is skipped so the negative value is returned as the
            // failure marker.
            float measuredValue = node1.GetResistanceToNode(node1.distributionNode);
            Debug.Log("Impedance " + node1.name + " -> HAK: " + measuredValue);

            if (measuredValue >= 0f)
            {
                measuredValue += conductorResistanceToTrafo;
                Debug.Log("Impedance " + node1.name + " -> HAK -> trafo: " + measuredValue);

                // When the return path is groundMP, the current can flow back through the supply
                // conductors and through the earth at the same time. That gives a parallel
                // resistance, R1*R2/(R1+R2). For example, 0.4 and 2.5 ohms in parallel give about
                // 0.345 ohms.
                if (mp == groundMP) // calculate impedance  as parallel when connected to groundMP
                {
                    // While groundMP is itself in the ground phase it has no conductor path back
                    // to the junction box, so only the earth resistance is added in series.
                    if (groundMP.phase == ENode.Phase.ground)
                    {
                        measuredValue += groundResistanceToTrafo;
                    }
                    else
                    {
                        float mpResistanceToHAK = groundMP.GetResistanceToNode(groundMP.distributionNode) + conductorResistanceToTrafo;
                        measuredValue += mpResistanceToHAK * groundResistanceToTrafo
                            / (mpResistanceToHAK + groundResistanceToTrafo);
                    }
                    Debug.Log("Impedance " + node1.name + " -> HAK -> trafo -> ground: " + measuredValue);
                }
                else
                {
                    // An NPE conductor whose junction box is not grounded returns both through the
                    // supply conductor and through groundMP plus the earth. With a groundMP path
                    // of 0 ohms, 2.5 and 0.4 ohms in parallel give about 0.345 ohms.
                    if (mp.phase == ENode.Phase.NPE && groundMP.phase != ENode.Phase.ground)
                    {
                        float trafoResistanceToNpeGround = groundMP.GetResistanceToNode(groundMP.distributionNode) + groundResistanceToTrafo;
                        float exchangeResistance = trafoResistanceToNpeGround * conductorResistanceToTrafo / (trafoResistanceToNpeGround + conductorResistanceToTrafo);
                        measuredValue += mp.GetResistanceToNode(mp.distributionNode) + exchangeResistance;
                    }
                    else
                    {
                        measuredValue += mp.GetResistanceToNode(mp.distributionNode) + conductorResistanceToTrafo;
                    }
                    Debug.Log("Impedance " + node1.name + " -> HAK -> trafo -> HAK -> " + mp.name + ": " + measuredValue);
                }
            }
            return measuredValue;
        }

        /// <summary>
        /// The method tests the rcd between node1 and node 2, if none is tested and is not ready yet
        /// (executes the last measurement - so it works with evaluate()).
        /// Shows "walk", trips the RCD during the measurement and shows the trip-time after some time.
        /// </summary>
        ///
        /// <remarks>
        /// TestRCD: The method tests the rcd between node1 and node 2, if no is tested and is not ready yet
        /// (executes the last measurement - so it works with evaluate()). Shows "walk", trips the RCD
        /// during the measurement and shows the trip-time after some time.
        /// </remarks>
        ///
        /// <returns>An enumerator for doing the coroutine in the next frame.</returns>
        IEnumerator testRCD()
        {
            // If no voltage check has succeeded yet, a normal measurement is run first. The loop
            // then waits until checkVoltageBeforeMeasuring sets isRCDTestReady, so it never
            // continues while the check keeps failing.
            if (!isRCDTestReady)
            {
                StartCoroutine(measuringCoroutine());
                while (!isRCDTestReady)
                {
                    yield return null;
                }
            }
            walkingAnimation(true);

            yield return new WaitForSeconds(measuringTime);

            // The RCD trips only when node1 and node2 are in different RCD circuits. The displayed
            // value is a fixed figure for each test type, 18 for IN and 23.7 for IF.
            if (rcd.checkRCDCircuitForMeasurePoint(node1) != rcd.checkRCDCircuitForMeasurePoint(node2))
            {
                if (activeMenu.measurement == Measurements.IN)
                    measuredValue = 18f;
                else 
                    measuredValue = 23.7f;

                rcd.flipRCDSwitch(false);
            }
            else
            {
                measuredValue = -1f;
            }

            // Cleared so that the next iButton press has to pass the voltage check again, and so
            // displayValue shows the result rather than the "not measured" text.
            isRCDTestReady = false;

            yield return new WaitForSeconds(measuringTime);
            displayValue();
            walkingAnimation(false);
        }

        /// <summary>
        /// Checks if the RCD trips, because of a fault on the connection between the measure points,
        /// which are also selected to be measured.
        /// </summary>
        ///
        /// <remarks>
        /// TriggerRCD: Checks if the RCD trips, because of a fault on the connection between the measure points,
        /// which are also selected to be measured.
        /// </remarks>
        ///
        /// <param name="mp1">One of the measure points, that are selected to be measured.</param>
        /// <param name="mp2">The other measure point, that are selected to be measured.</param>
        /// <returns>True, when the RCD trips because of the missing connection between the measure points.
        /// Otherwise False.</returns>
        private bool triggerRCD(ENode mp1, ENode mp2)
        {
            if (rcd.isSwitchedOn &&  rcd.checkRCDCircuitForMeasurePoint(mp1) != rcd.checkRCDCircuitForMeasurePoint(mp2))
            {
                rcd.flipRCDSwitch(false);                
                return true;
            }
            return false;
        }

        /// <summary>
        /// MeasuringCoroutine in called to soft start the evaluation in the beginning of the simulation.
        /// </summary>
        ///
        /// <remarks>
        /// MeasuringCoroutine: MeasuringCoroutine in called to soft start the evaluation in the beginning of the simulation.
        /// </remarks>
        ///
        /// <returns>An IEnumerator for the coroutine.</returns>
        IEnumerator measuringCoroutine()
        {
            walkingAnimation(true);
            yield return new WaitForSeconds(measuringTime);
            walkingAnimation(false);
            Evaluate();
        }

        /// <summary> 
        /// Selects the right evaluation for the measurement currently selected.
        /// </summary>
        ///
        /// <remarks>
        /// Evaluate: Selects the right evaluation for the measurement currently selected.
        /// </remarks>
        public override void Evaluate()
        {
            switch (activeMenu.measurement)
            {
                case Measurements.RE:
                    // The RE measurement needs node3 to be dead; any voltage on it shows popup 4
                    // and leaves measuredValue unchanged.
                    if (node3 != null && node3.voltagePotential > 0f)
                    {
                        openPopUp(4);
                    }
                    else
                    {
                        float measuredValue1 = getImpedanceFromMP1ToMeasurePoint(node2);
                        float measuredValue2 = getImpedanceFromMP1ToMeasurePoint(node3);
                        // Operator precedence makes this measuredValue1 - (measuredValue2 / 2).
                        // Either call may have returned -1, so the result can be negative; the RE
                        // case in displayValue shows its absolute value.
                        measuredValue = measuredValue1 - measuredValue2 / 2;
                    }
                    break;
                case Measurements.RLo:
                    // RLo and RIso only run on de-energised nodes. evaluatePhaseAndVoltage
                    // returning true means voltage was found, so popup 4 is shown instead.
                    if (!evaluatePhaseAndVoltage(node1, node2))
                    {
                        // The resistance measurement between nodes in different RCD circuits also
                        // trips the RCD; it still goes on to evaluate the resistance.
                        triggerRCD(node1, node2);
                        evaluateResistance(isCalibrated);
                    }
                    else
                    {
                        openPopUp(4);
                    }
                    break;
                case Measurements.RIso:
                    if (!evaluatePhaseAndVoltage(node1, node2))
                    {
                        checkIsolation();
                    }
                    else
                    {
                        openPopUp(4);
                    }
                    break;
                case Measurements.IN:
                    checkVoltageBeforeMeasuring();
                    break;
                case Measurements.IF:
                    checkVoltageBeforeMeasuring();
                    break;
                case Measurements.ZLN:
                case Measurements.ZLPE:
                    // Evaluating phase and voltage leaves the loop voltage in measuredValue, and
                    // it is saved in uz before measuredValue is overwritten by the impedance.
                    evaluatePhaseAndVoltage(node1, node2);
                    uz = measuredValue;
                    measuredValue = getImpedanceFromMP1ToMeasurePoint(node2);
                    // Short-circuit current is uz divided by 1.5 times the impedance. For example,
                    // 230 V over 1.5 * 0.8 ohms gives about 191.7 A. If the impedance is -1
                    // (failed), ik comes out negative, and if it is 0, ik is infinite;
                    // displayValue only shows ik when the impedance is greater than zero.
                    ik = uz / (1.5f * measuredValue);
                    break;
                case Measurements.U1:
                    evaluatePhaseAndVoltage(node1, node2);
                    break;
                case Measurements.U3:
                    evaluateAndDisplayPhaseAndVoltageThreePhases();
                    break;
                default:
                    break;
            }
            displayValue();
        }
        
        /// <summary>
        /// Evaluates the isolation resistance between the selected nodes, with special cases for the
        /// grounded junction box (only for RIso).
        /// </summary>
        ///
        /// <remarks>CheckIsolation: Evaluates the isolation resistance between the selected nodes,
        /// with special cases for the grounded junction box (only for RIso).</remarks>
        private void checkIsolation()
        {
            // When the junction box is grounded, only the groundMP–NPE pairing in either order
            // yields a value. Any other pair leaves measuredValue as it was set by the earlier
            // evaluatePhaseAndVoltage call.
            if (groundMP.phase == ENode.Phase.ground)
            {
                //special case 2: workshop junction box on (isolation from neutral to lpe)
                if (node1 == groundMP && node2 != null && node2.phase == ENode.Phase.NPE)
                {
                    // The insulation path runs from the NPE node to the junction box, then through
                    // the supply conductor and the earth, all in series. For example, 0 + 2.5 +
                    // 0.4 gives 2.9 ohms.
                    measuredValue = node2.GetResistanceToNode(node2.distributionNode);
                    measuredValue += groundResistanceToTrafo + conductorResistanceToTrafo;
                    return;
                }
                if (node2 == groundMP && node1 != null && node1.phase == ENode.Phase.NPE)
                {
                    measuredValue = node1.GetResistanceToNode(node1.distributionNode);
                    measuredValue += groundResistanceToTrafo + conductorResistanceToTrafo;
                    return;
                }
            }
            else
            {
                evaluateResistance(false);
            }
        }
        /// <summary>
        /// Displays the value if all needed conditions have been met before.
        /// </summary>
        ///
        /// <remarks>
        /// DisplayValue: Displays the value if all needed conditions have been met before.
        /// </remarks>
        public override void displayValue()
        {
            base.displayValue();

            // U3 writes its own fields in evaluateAndDisplayPhaseAndVoltageThreePhases, so the
            // generic first-field update is skipped for it.
            if (activeMenu.measurement != Measurements.U3)
            {
                foreach (MeasuredValue val in activeMenu.values)
                {
                    val.textField.text = val.standardValue;
                }

                if (measuredValue < 0f)
                {
                    activeMenu.values[0].textField.text = activeMenu.values[0].standardValue;
                }
                else
                {
                    activeMenu.values[0].textField.text = formattedMeasuredValue;
                }
            }

            switch (activeMenu.measurement)
            {
                case Measurements.RLo:
                    string standVal = isCalibrated ? standVal = inherentResistance.ToString() : "0.00";
                    activeMenu.values[1].textField.text = standVal;
                    break;
                case Measurements.RIso:
                    activeMenu.values[1].textField.text = activeMenu.values[1].standardValue;
                    if (measuredValue < 0f)
                    {
                        activeMenu.values[2].textField.text = activeMenu.values[2].standardValue;
                    }
                    else
                    {
                        // A non-negative result is always shown as "< 1k" in the main field.
                        activeMenu.values[2].textField.text = activeMenu.values[1].standardValue;
                        activeMenu.values[0].textField.text = "< 1k";
                    }
                    break;
                case Measurements.IF:
                    // While an RCD test is armed but not yet run, the placeholder is shown instead
                    // of the voltage-check value.
                    if (isRCDTestReady)
                    {
                        activeMenu.values[0].textField.text = activeMenu.values[0].notMeasured;
                    }
                    break;
                case Measurements.IN:
                    if (isRCDTestReady)
                    {
                        activeMenu.values[0].textField.text = activeMenu.values[0].notMeasured;
                    }
                    else 
                    {
                        if (measuredValue < 0f)
                        {
                            activeMenu.values[0].textField.text = activeMenu.values[0].standardValue + " m";
                            formattedMeasuredValue = activeMenu.values[0].standardValue;
                            // These returns skip the final line that copies field 0 into
                            // formattedMeasuredValue. On the negative branch
                            // formattedMeasuredValue is set by hand so it does not carry the " m"
                            // suffix.
                            return;
                        }
                        else
                        {
                            activeMenu.values[0].textField.text = "        " + formattedMeasuredValue + " m";
                            return;
                        }
                    }
                    break;
                case Measurements.ZLN:
                    if (measuredValue > 0f)
                    {
                        activeMenu.values[1].textField.text = Math.Round((decimal)ik, roundToDigits).ToString();
                        activeMenu.values[3].textField.text = Math.Round((decimal)uz, roundToDigits).ToString();
                    }
                    break;
                case Measurements.ZLPE:
                    if (measuredValue > 0f)
                    {
                        activeMenu.values[1].textField.text = Math.Round((decimal)ik, roundToDigits).ToString();
                        activeMenu.values[3].textField.text = Math.Round((decimal)uz, roundToDigits).ToString();
                    }
                    break;
                case Measurements.U1:
                    if (measuredValue > 0f)
                    {
                        activeMenu.values[1].textField.text = "50.0";
                    }
                    break;
                case Measurements.RE:
                    if (measuredValue < 0f)
                    {
                        measuredValue = Mathf.Abs(measuredValue);
                        formatMeasuredValueToString();
                        activeMenu.values[0].textField.text = formattedMeasuredValue;
                    }
                    break;
                default:
                    break;
            }
            // formattedMeasuredValue is kept in sync with what the main field shows, because
            // getMenuValueByIndex falls back to it.
            formattedMeasuredValue = activeMenu.values[0].textField.text;
        }

        /// <summary>
        /// Sets the ProfitestMeasuringDevices isCalibrated attribute.
        /// </summary>
        ///
        /// <remarks>
        /// Calibrate : Sets the ProfitestMeasuringDevices isCalibrated attribute.
        /// </remarks>
        ///
        /// <param name="isCalibrated">A bool that represents if the device is calibrated.</param>
        public override void Calibrate(bool isCalibrated)
        {
            base.Calibrate(isCalibrated);
            string standVal = isCalibrated ? standVal = inherentResistance.ToString() : "0.00";
            if (activeMenu.measurement == Measurements.RLo)
                activeMenu.values[1].textField.text = standVal;
        }

        /// <summary>
        /// Returns the menu value, according to the index.
        /// </summary>
        ///
        /// <remarks>GetMenuValueByIndex: Returns the value, according to the index.
        /// Sizes in activeMenu.values, correct index selection should be enured by read out eval-descriptions.</remarks>
        ///
        /// <param name="menuValueIndex">The index of the menu value wanted.</param>
        /// <returns>The string version of the menu value wanted.</returns>
        public override string getMenuValueByIndex(int menuValueIndex)
        {
            // An index beyond the fields of the active menu returns the main formatted value
            // instead of throwing.
            if (menuValueIndex < activeMenu.values.Length)
            {
                return activeMenu.values[menuValueIndex].textField.text;
            }
            return formattedMeasuredValue;
        }

        
        
        /// <summary>
        /// Button event. Sets the ProfitestMeasuringDevices measurement.
        /// </summary>
        ///
        /// <remarks>
        /// SetMeasurement : Button event. Sets the ProfitestMeasuringDevices measurement.
        /// </remarks>
        ///
        /// <param name="measurementIndex">The index as a menu selection. R_E = 0, R_Lo = 1, R_ISO = 2, U_1 = 7,
        ///  I_N = 8, I_F = 9, Z_LPE = 10, Z_LN = 11, U_3 = 100.</param>
        public void SetMeasurement(int measurementIndex)
        {
            disableAndUnsubAllContextButtons();
            isRCDTestReady = false;
            isInSubmenu = false;
            alwaysEvaluate = false;
            // The secondary icons of the previous menu are hidden before activeMenu is replaced,
            // since afterwards they are no longer reachable.
            foreach (GameObject popUp in activeMenu.secondaryIcons)
            {
                popUp.SetActive(false);
            }

            closeHelpScreens();
            closeAllPopUps();
            closeAllSubmenus();
            walkingIcon.SetActive(false);
            standingIcon.SetActive(false);

            // Every screen and icon is hidden, and only the new menu's screen and icon are shown
            // again at the end.
            foreach(ProfitestMenu menu in menus)
            {
                menu.measurementScreen.SetActive(false);
                if (menu.icon != null)
                    menu.icon.SetActive(false);
            }

            // This still refers to the old menu; the new menu's values are not reset here.
            foreach (MeasuredValue val in activeMenu.values)
            {
                val.textField.text = val.notMeasured;
            }

            switch (measurementIndex)
            {
                case 0:
                    // Probe L3 is only needed for the RE and U3 measurements when no Schuko plug
                    // is used.
                    if (!isSchukoPlugged)
                        probeL3.SetActive(true);
                    activeMenu = rE;
                    break;
                case 1:
                    activeMenu = rLo;
                    string standVal = isCalibrated ? standVal = inherentResistance.ToString() : "0.00";
                    activeMenu.values[1].textField.text = standVal;
                    break;
                case 2:
                    activeMenu = rIso;
                    break;
                case 7:
                    activeMenu = u1;
                    // U1 and U3 are live readings. alwaysEvaluate makes closeEverything re-measure
                    // them each time a button closes the menus.
                    alwaysEvaluate = true;
                    evaluatePhaseAndVoltage(node1, node2);
                    displayValue();
                    break;
                case 8:
                    activeMenu = iN;
                    break;
                case 9:
                    activeMenu = iF;
                    break;
                case 10:
                    activeMenu = zLPE;
                    break;
                case 11:
                    activeMenu = zLN;
                    break;
                case 100:
                    if (!isSchukoPlugged)
                        probeL3.SetActive(true);
                    activeMenu = u3;
                    alwaysEvaluate = true;
                    break;
                default:
                    activeMenu = none;
                    break;
            }

            foreach (int index in activeMenu.enabledContextButtonIndices)
            {
                enableContextButton(index, true);
            }

            if (activeMenu.icon != null)
                activeMenu.icon?.SetActive(true);
            activeMenu.measurementScreen.SetActive(true);
            activeMeasurementMenu = activeMenu.measurement;
        }

        /// <summary>
        /// Sets the isolation test voltage to a selection.
        /// </summary>
        ///
        /// <remarks>SetIsoTestVoltage: Sets the isolation test voltage to a selection. The array in the display consists of
        ///  7 values but the array for the index selection consists of the correct voltages. Therefore, the index of the
        ///  voltages are one less than the shown array: 50V (0), 100V (1), 250V (2), 325V (3), 500V (4), 1000V (5).</remarks>
        ///
        /// <param name="voltageIndex">The index of the voltages. 50V (0), 100V (1), 250V (2), 325V (3), 500V (4),
        ///  1000V (5).</param>
        public void SetIsoTestVoltage(int voltageIndex)
        {
            this.voltageIndex = voltageIndex;
            // The pending selection is synced with the committed voltage so that the marker shown
            // by closeAllSubmenus matches.
            rISOsubMenuSelectionIndex = voltageIndex;
            closeAllSubmenus();
        }

        /// <summary> 
        /// Method is invoked so the device knows, if the plug is plugged in the beginning of a TestTask.
        /// </summary>
        ///
        /// <remarks>
        /// SetIsSchukoPlugged :  Method is invoked so the device knows, if the plug is plugged in the beginning
        /// of a TestTask.
        /// </remarks>
        ///
        /// <param name="isSchukoPlugged">Boolean for the plug connection at the very beginning of the TestTask.</param>
        public void SetIsSchukoPlugged(bool isSchukoPlugged)
        {
            this.isSchukoPlugged = isSchukoPlugged;
            if (!isSchukoPlugged && (activeMenu.measurement == Measurements.RE || activeMenu.measurement == Measurements.U3))
                probeL3.SetActive(true);
            else
                probeL3.SetActive(false);
        }

        /// <summary> 
        /// Closes all help screens and pop-ups. Evaluates voltage, if there is a measurement selected,
        /// that needs it all the time.
        /// </summary>
        ///
        /// <remarks>
        /// CloseEverything: Closes all help screens and pop-ups. Evaluates voltage, if there is a measurement selected,
        /// that needs it all the time.
        /// </remarks>
        private void closeEverything()
        {
            closeHelpScreens();
            closeAllPopUps();
            closeAllSubmenus();
            activeMenu.measurementScreen.SetActive(true);

            if (alwaysEvaluate)
            {
                Evaluate();
            }
        }

        /// <summary>
        /// Closes all layers of the Profitest MXTRA menu in the right order.
        /// </summary>
        ///
        /// <remarks>
        /// escButton : Closes all layers of the Profitest MXTRA menu in the right order.
        /// </remarks>
        public void escButton()
        {
            if (!isInCooldown)
            {
                // Invoke schedules the cooldown reset by method name, so renaming resetCooldown
                // silently breaks every button after its first press.
                Invoke("resetCooldown", buttonCooldown);
                isInCooldown = true;
                closeEverything();
            }
        }

        /// <summary>
        /// Opens the help screens, one by one ordered as they appear in a real Profitest MXTRA.
        /// </summary>
        ///
        /// <remarks>
        /// helpButton : Opens the help screens, one by one ordered as they appear in a real Profitest MXTRA.
        /// The closing helpScreens are basically a messy heuristic, that find the right index of the help pictures.
        /// </remarks>
        public void helpButton()
        {
            if (!isInCooldown)
            {
                Invoke("resetCooldown", buttonCooldown);
                isInCooldown = true;
                closeAllPopUps();
                closeAllSubmenus();
                activeMenu.measurementScreen.SetActive(false);
                foreach (GameObject popUp in activeMenu.secondaryIcons)
                {
                    popUp.SetActive(false);
                }

                if (activeMenu.icon != null)
                    activeMenu.icon.SetActive(false);

                walkingIcon.SetActive(false);
                standingIcon.SetActive(false);

                // Index 0 means either the first opening or a wrap-around from the last screen.
                // The last screen is hidden in that case, and the beep only plays there.
                if (helpScreenIndex == 0)
                {
                    activeMenu.helpScreens[activeMenu.helpScreens.Length - 1].SetActive(false);
                    playBeepSound();
                }
                else
                {
                    activeMenu.helpScreens[helpScreenIndex - 1].SetActive(false);
                }

                // Menus with no help screens throw here.
                activeMenu.helpScreens[helpScreenIndex].SetActive(true);

                if (helpScreenIndex < activeMenu.helpScreens.Length - 1)
                {
                    helpScreenIndex++;
                }
                else
                {
                    helpScreenIndex = 0;
                }
            }
        }

        /// <summary>
        /// Switches the Profitest MXTRA on or off and starts a measurement.
        /// </summary>
        ///
        /// <remarks>
        /// startButton : Switches the Profitest MXTRA on or off and starts a measurement.
        /// The first button event opens the screen of the Profitest MXTRA. The second event starts a measurement.
        /// </remarks>
        public void startButton()
        {
            if (!isInCooldown)
            {
                Invoke("resetCooldown", buttonCooldown);
                isInCooldown = true;
                closeEverything();
                if (switchedOn)
                {
                    // Stops any RCD test or measurement still running, so their delayed
                    // displayValue cannot overwrite the new result.
                    StopAllCoroutines();
                    StartCoroutine(measuringCoroutine());
                }
                else
                {
                    // The first press only switches the display on; measuring starts from the
                    // second press.
                    screen.SetActive(true);
                    switchedOn = true;
                }
            }
        }

        /// <summary>
        /// Closes an open info pop-up, otherwise shows the info pop-up in RLo or starts the RCD test in I_N and I_F.
        /// </summary>
        ///
        /// <remarks>
        /// iButton: Closes an open info pop-up, otherwise shows the info pop-up in RLo or starts the RCD test in I_N and I_F.
        /// </remarks>
        public void iButton()
        {
            if (!isInCooldown)
            {
                Invoke("resetCooldown", buttonCooldown);
                isInCooldown = true;
                // While the RLo info pop-up is open, the i button closes it instead of starting
                // anything.
                if (popUps[0].activeInHierarchy)
                {
                    closeAllPopUps();
                    walkingAnimation(true);
                }
                else
                {
                    switch (activeMenu.measurement)
                    {
                        case Measurements.RLo:
                            openPopUp(0);
                            playBeepSound();
                            break;
                        case Measurements.IF:
                            StopAllCoroutines();
                            StartCoroutine(testRCD());
                            break;
                        case Measurements.IN:
                            StopAllCoroutines();
                            StartCoroutine(testRCD());
                            break;
                        default:
                            break;
                    }
                }
            }
        }
        
        /// <summary>
        /// Context sensitive button behaviour.
        /// </summary>
        ///
        /// <remarks>contextButton0: Context sensitive button behaviour. Voltage selection up for RIso.
        /// In U1 a measurement of all three phase-pairs between the three selected nodes is made.</remarks>
        public void contextButton0()
        {
            if (!isInCooldown)
            {
                Invoke("resetCooldown", buttonCooldown);
                isInCooldown = true;
                switch (activeMenu.measurement)
                {
                    case Measurements.RIso:
                        // The selection moves toward lower voltages but stops at index 0.
                        if (rISOsubMenuSelectionIndex > 0)
                        {
                            subMenuMarkers[rISOsubMenuSelectionIndex].SetActive(false);
                            rISOsubMenuSelectionIndex--;
                            subMenuMarkers[rISOsubMenuSelectionIndex].SetActive(true);
                        }
                        break;
                    case Measurements.U1:
                        // Switching to U3 first, so the three-phase evaluation writes into the U3
                        // menu's fields.
                        SetMeasurement(100);
                        evaluateAndDisplayPhaseAndVoltageThreePhases();
                        break;
                    case Measurements.U3:
                        SetMeasurement(7);
                        evaluatePhaseAndVoltage(node1, node2);
                        displayValue();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Context sensitive button behaviour. Evaluates a submenu for RIso. 
        /// </summary>
        ///
        /// <remarks>
        /// contextButton1 : Context sensitive button behaviour. Evaluates a submenu for RIso.
        /// If open, the button shows the next submenu or the help screens (that use the same button).
        /// </remarks>
        public void contextButton1()
        {
            if (!isInCooldown)
            {
                Invoke("resetCooldown", buttonCooldown);
                isInCooldown = true;
                if (activeMenu.measurement == Measurements.RIso)
                {
                    // Context button 1 is also used to page the help screens, so it does nothing
                    // while either of the first two is visible. This requires that RIso has at
                    // least two help screens.
                    if (activeMenu.helpScreens[0].activeInHierarchy || activeMenu.helpScreens[1].activeInHierarchy)
                        return;
                    
                    if (!isInSubmenu) 
                    {
                        activeMenu.measurementScreen.SetActive(false);
                        activeMenu.icon.SetActive(false);
                        activeMenu.submenus[0].SetActive(true);
                        isInSubmenu = true;
                        // The submenu opens at the voltage that is currently committed, discarding
                        // any previous selection that was not confirmed.
                        rISOsubMenuSelectionIndex = voltageIndex;
                        enableContextButton(0, false);
                        enableContextButton(1, false);
                        enableContextButton(2, true);
                        enableContextButton(3, true);
                        
                    }
                    else
                    {
                        if (rISOsubMenuSelectionIndex < subMenuMarkers.Length - 1)
                        {
                            subMenuMarkers[rISOsubMenuSelectionIndex].SetActive(false);
                            rISOsubMenuSelectionIndex++;
                            subMenuMarkers[rISOsubMenuSelectionIndex].SetActive(true);
                        }   
                    }
                }
            }
        }

        /// <summary>
        /// Context sensitive button behaviour.
        /// </summary>
        ///
        /// <remarks>
        /// contextButton2: Shows the a RIso submenu and hides it.
        /// </remarks>
        public void contextButton2()
        {
            if (!isInCooldown)
            {
                Invoke("resetCooldown", buttonCooldown);
                isInCooldown = true;
                if (activeMenu.measurement == Measurements.RIso)
                {
                    if (activeMenu.submenus[0].activeInHierarchy)
                    {
                        activeMenu.submenus[0].SetActive(false);
                        activeMenu.submenus[1].SetActive(true);
                        subMenuMarkers[rISOsubMenuSelectionIndex].SetActive(true);
                        enableContextButton(0, true);
                        enableContextButton(1, true);
                        enableContextButton(2, true);
                        enableContextButton(3, false);
                    }
                    else
                    {
                        // Going back to the overview shows the pending selection, which is only
                        // committed by contextButton3.
                        activeMenu.submenuValues[0].text = getVoltageByIndex(rISOsubMenuSelectionIndex);
                        activeMenu.submenuValues[1].text = getVoltageByIndex(rISOsubMenuSelectionIndex);
                        activeMenu.submenus[0].SetActive(true);
                        activeMenu.submenus[1].SetActive(false);
                        subMenuMarkers[rISOsubMenuSelectionIndex].SetActive(false);
                        enableContextButton(0, false);
                        enableContextButton(1, false);
                        enableContextButton(2, true);
                        enableContextButton(3, true);
                    }
                }
            }
        }

        /// <summary>
        /// Context sensitive button behaviour. Closes measurement submenus and selects the voltage selection.
        /// </summary>
        ///
        /// <remarks>
        /// contextButton3: Context sensitive button behaviour. Closes measurement submenus and selects the voltage selection.
        /// </remarks>
        public void contextButton3()
        {
            if (!isInCooldown)
            {
                Invoke("resetCooldown", buttonCooldown);
                isInCooldown = true;
                if (activeMenu.measurement == Measurements.RIso)
                {
                    // Commits the pending selection; closeEverything then redraws the submenu
                    // values and the marker from it.
                    voltageIndex = rISOsubMenuSelectionIndex;
                    isInSubmenu = false;
                    enableContextButton(0, false);
                    enableContextButton(1, true);
                    enableContextButton(2, false);
                    enableContextButton(3, false);
                    closeEverything();
                }
            }
        }
        
        /// <summary>
        /// Context sensitive button behaviour.
        /// </summary>
        ///
        /// <remarks>
        /// contextButton4: Context sensitive button behaviour.
        /// </remarks>
        public void contextButton4()
        {
            if (!isInCooldown)
            {
                Invoke("resetCooldown", buttonCooldown);
                isInCooldown = true;
            }
        }
        #endregion
    }
}
