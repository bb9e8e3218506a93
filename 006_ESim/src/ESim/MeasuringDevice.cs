/*
 * Holds up to three probe nodes for a measuring instrument and turns their data into a reading.
 * Each SetNodeN call stores its node, moves the change subscription to that node and, when
 * alwaysEvaluate is set, calls the virtual Evaluate, so a later node update runs back through the
 * same setter. Helper methods write resistance, or voltage and phase rotation, into the shared
 * measuredValue and measuredPhaseRotation fields. formatMeasuredValueToString then turns
 * measuredValue into the displayed text.
 */
using UnityEngine;

namespace ESim {
    public class MeasuringDevice : MonoBehaviour {
        private bool _isCalibrated = true;
        public string formattedMeasuredValue = "-";

        [Tooltip("How many digits behind the decimal point should be diplayed on the device?")]
        public int roundToDigits = 2;

        [Tooltip("True: The device will evaluate everytime its probes are updated. False: the device will only evaluate if it is told so.")]
        public bool alwaysEvaluate = true;
        [Tooltip("The resistance of the probes, that needs to be calibrated before resistance measuring.")]
        public float inherentResistance = 0.45f;

        /// <summary>
        /// Node whose change event this probe is currently subscribed to, kept so that handler can
        /// be removed before another node is plugged in.
        /// </summary>
        private ENode lastPluggedMP1;
        private ENode lastPluggedMP2;
        private ENode lastPluggedMP3;

        [Header("Measuring Device: Inherited fields")]
        [Tooltip("NodeData currently read by probe L1.")]
        public ENode node1;
        [Tooltip("NodeData currently read by probe L2.")]
        public ENode node2;
        [Tooltip("NodeData currently read by probe L3.")]
        public ENode node3;
        public float measuredValue;

        [Tooltip("1 is clockwise (Rechtsdrehfeld). -1 is counter-clockwise (Linksdrehfeld). 0 is no or same phase.")]
        public int measuredPhaseRotation;
        public AudioSource audioSource;
        public AudioClip beep;

        public bool isCalibrated { get => _isCalibrated; }

        /// <summary>
        /// The old subscription is removed before the new one is added, so plugging the same node
        /// again leaves exactly one handler and plugging null leaves none. SetNode2 and SetNode3
        /// follow the same steps for their probes.
        /// </summary>
        public void SetNode1(ENode node) {
            node1 = node;
            if (lastPluggedMP1 != null) {
                lastPluggedMP1.OnNodeDataChanged -= SetNode1;
                lastPluggedMP1 = null;
            }
            if (node != null) {
                lastPluggedMP1 = node;
                lastPluggedMP1.OnNodeDataChanged += SetNode1;
            }
            if (alwaysEvaluate) { Evaluate(); }
        }

        public void SetNode2(ENode node) {
            node2 = node;
            if (lastPluggedMP2 != null) {
                lastPluggedMP2.OnNodeDataChanged -= SetNode2;
                lastPluggedMP2 = null;
            }
            if (node != null) {
                lastPluggedMP2 = node;
                lastPluggedMP2.OnNodeDataChanged += SetNode2;
            }
            if (alwaysEvaluate) { Evaluate(); }
        }

        public void SetNode3(ENode node) {
            node3 = node;
            if (lastPluggedMP3 != null) {
                lastPluggedMP3.OnNodeDataChanged -= SetNode3;
                lastPluggedMP3 = null;
            }
            if (node != null) {
                lastPluggedMP3 = node;
                lastPluggedMP3.OnNodeDataChanged += SetNode3;
            }
            if (alwaysEvaluate) { Evaluate(); }
        }

        /// <summary>
        /// Does nothing here, yet with alwaysEvaluate set every probe change calls it, so an
        /// override must compute the reading.
        /// </summary>
        public virtual void Evaluate() {}

        public virtual void displayValue() { formatMeasuredValueToString(); }

        public virtual string getMenuValueByIndex(int menuValueIndex) {
            return "Override this method!";
        }

        public virtual void Calibrate(bool isCalibrated) {
            _isCalibrated = isCalibrated;
        }

        /// <summary>
        /// Uses the isCalibrated argument, not the stored calibration state. Gives -1 when a probe
        /// is unplugged or the two nodes are on different phases. Without calibration any
        /// non-negative reading gains inherentResistance, so 2.0 becomes 2.45 with the default,
        /// while a negative result stays unchanged.
        /// </summary>
        public float evaluateResistance(bool isCalibrated) {
            if (node1 != null && node2 != null) {
                if (node1.phase == node2.phase) {
                    measuredValue = node1.GetResistanceToNode(node2);
                    if (!isCalibrated && measuredValue >= 0f) { measuredValue += inherentResistance; }
                } else {
                    measuredValue = -1f;
                }
            } else {
                measuredValue = -1f;
            }
            return measuredValue;
        }

        /// <summary>
        /// Returns false only when measuredValue ends at 0, that is with a missing or phase-less
        /// probe, or with equal potentials on the same angle.
        /// </summary>
        public bool evaluatePhaseAndVoltage(ENode mp1, ENode mp2) {
            if (mp1 != null && mp2 != null && mp1.phase!=ENode.Phase.None && mp2.phase!=ENode.Phase.None) {
                // A shared angle or a zero potential on either side reads as a plain potential
                // difference with no rotation.
                if (mp1.phaseAngle == mp2.phaseAngle || mp1.voltagePotential == 0 || mp2.voltagePotential == 0) {
                    measuredValue = Mathf.Abs(mp2.voltagePotential - mp1.voltagePotential);
                    this.measuredPhaseRotation = 0;
                } else {
                    // Any two different live angles give this fixed reading, regardless of their
                    // potentials.
                    measuredValue = 398.37f;
                    float deltaPhi = mp1.phaseAngle - mp2.phaseAngle;
                    // With mp1 at 0 and mp2 at 120, deltaPhi is -120, so rotation is 1. With mp1
                    // at 0 and mp2 at 240, it is -240, so rotation is -1.
                    if (Mathf.Abs(deltaPhi).Equals(120)) {
                        if (deltaPhi < 0) {
                            this.measuredPhaseRotation = 1;
                        } else {
                            this.measuredPhaseRotation = -1;
                        }
                    }
                    if (Mathf.Abs(deltaPhi).Equals(240)) {
                        if (deltaPhi < 0) {
                            this.measuredPhaseRotation = -1;
                        } else {
                            this.measuredPhaseRotation = 1;
                        }
                    }
                }
            } else {
                this.measuredValue = 0f;
                this.measuredPhaseRotation = 0;
            }
            if (this.measuredValue == 0f) {
                return false;
            } else {
                return true;
            }
        }


        /// <summary>
        /// Plays the clip at full volume, so audioSource must be assigned.
        /// </summary>
        public void playBeepSound() {
            audioSource.PlayOneShot(beep,1f);
        }


        /// <summary>
        /// A negative roundToDigits shows the unrounded value. Otherwise the value is rounded
        /// through decimal, so 3.14159 with 2 digits gives 3.14. System.Math.Round accepts only 0
        /// to 28 digits.
        /// </summary>
        public void formatMeasuredValueToString() {
            if (roundToDigits < 0) { formattedMeasuredValue = measuredValue.ToString(); return; }
            formattedMeasuredValue = System.Math.Round((decimal)measuredValue, roundToDigits).ToString();
        }
    }
}
