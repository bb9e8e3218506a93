/*
 * Holds the electrical state of one node. Assigning phase also sets voltagePotential and
 * phaseAngle: L1, L2 and L3 give 230 at 0, 120 and 240 degrees, while NPE, N, PE and None give 0
 * at 0 degrees. Every constructor assigns through the phase setter, so the derived fields start
 * out matching the phase.
 */
using UnityEngine;
namespace ESim
{
    [System.Serializable]
    public class NodeData
    {
        #region properties
        private ENode _thisNode;
        public ENode thisNode { get { return _thisNode; } set { _thisNode = value; } }

        /// <summary>
        /// Serialized so the current phase can be seen in the Inspector.
        /// </summary>
        [SerializeField]
        [Tooltip("Just for debugging. Dont change in Inspector.")]
        private Phase _phase;
        /// <summary>
        /// The public voltagePotential and phaseAngle fields match the phase only until someone
        /// writes them directly; the next phase assignment overwrites them.
        /// </summary>
        public Phase phase { get { return _phase; } set {
                _phase = value;
                switch (value)
                {
                    case Phase.L1:
                        voltagePotential = 230;
                        phaseAngle = 0;
                        break;
                    case Phase.L2:
                        voltagePotential = 230;
                        phaseAngle = 120;
                        break;
                    case Phase.L3:
                        voltagePotential = 230;
                        phaseAngle = 240;
                        break;
                    case Phase.NPE:
                        voltagePotential = 0;
                        phaseAngle = 0;
                        break;
                    case Phase.N:
                        voltagePotential = 0;
                        phaseAngle = 0;
                        break;
                    case Phase.PE:
                        voltagePotential = 0;
                        phaseAngle = 0;
                        break;
                    case Phase.None:
                        voltagePotential = 0;
                        phaseAngle = 0;
                        break;
                    default:
                        break;
                }
            } }
        #endregion

        public float voltagePotential = 0;
        public float phaseAngle = 0;
        public enum Phase
        {
            L1,
            L2,
            L3,
            NPE,
            PE,
            N,
            None
        }
        /// <summary>
        /// Starts as Phase.None, which gives 0 volts and 0 degrees.
        /// </summary>
        public NodeData()
        {
            phase = Phase.None;
        }
        public NodeData(Phase phase)
        {
            this.phase = phase;
        }
        /// <summary>
        /// Voltage and angle are derived again from the source's phase, not copied, so values
        /// written directly to the source's fields are not carried over.
        /// </summary>
        public NodeData(NodeData nodeData)
        {
            this.phase = nodeData.phase;
            this.thisNode = nodeData.thisNode;
        }
    }
}
