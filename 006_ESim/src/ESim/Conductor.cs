using System;
using System.Collections.Generic;
using UnityEngine;

namespace ESim
{
    /// <summary>
    /// Converts the in Node voltage into resistance for the outNode.
    /// </summary>
    public class Conductor : MonoBehaviour
    {
        /// <summary>
        /// Input Node for resistance conversion.
        /// </summary>
        ENode _inNode;

        /// <summary>
        /// Output Node of resistance for this conductor.
        /// </summary>
        [SerializeField]
        [Tooltip("Please assign a Node that will be connected to this GOs parent Node.")]
        ENode _outNode;
        
        /// <summary>
        /// Input Node of this conductor.
        /// </summary>
        public ENode inNode
        {
            get { return _inNode;}
            set
            {
                // _inNode must already be set (Awake does this), otherwise this line throws.
                _inNode.conductorList.Remove(this);
                _inNode = value;
                _nodes[0] = value;
                _inNode.conductorList.Add(this);
            }
        }

        bool _isClosed = true;

        /// <summary>
        /// True while this conductor is distributing, so a call coming back round is skipped.
        /// </summary>
        bool _isDistributing;

        /// <summary>
        /// Are you closed yet?
        /// </summary>
        public bool isClosed => _isClosed;

        /// <summary>
        /// Output Node for resistance conversion.
        /// </summary>
        public ENode outNode
        {
            get { return _outNode;}
            set {
                _outNode?.conductorList.Remove(this);
                _outNode = value;
                _nodes[1] = value;
                _outNode.conductorList?.Add(this);
                // The new outNode takes on the distribution source of inNode.
                _outNode.distributionNode = inNode.distributionNode;
            }
        }

        ENode[] _nodes = new ENode[2];
        /// <summary>
        /// Returns an array with the two connected Nodes. [0] = inNode, [1] = outNode.
        /// </summary>
        public ENode[] nodes => _nodes;

        /// <summary>
        /// True: the resistance will be calculated by length and diameter. False: the resistance entered in resistance at start will be used.
        /// </summary>
        [Tooltip("True: the resistance will be calculated by length and diameter. False: the resistance entered in resistance at start will be used.")]
        public bool calculateResistance = true;

        /// <summary>
        /// The diameter in mm^2 of this conductor. For calculation of resistance.
        /// </summary>
        [SerializeField]
        [Tooltip("The diameter in mm^2 of this conductor. For calculation of resistance.")]
        float diameter = 2.5f;

        /// <summary>
        /// The length in m of this conductor (laying length from this GO to Node Outs GO). For calculation of resistance.
        /// </summary>
        [Tooltip("The length in m of this conductor (laying length from this GO to Node Outs GO). For calculation of resistance.")]
        [SerializeField] float length = 1;

        /// <summary>
        /// The inner resistance of this conductor in Ohm. / The resistance between the Node of this GO and Node Out.
        /// </summary>
        [Tooltip("The inner resistance of this conductor in Ohm. / The resistance between the Node of this GO and Node Out.")]
        public float resistance = 0.001f;

        void Awake()
        {
            // The in node is the nearest ENode on this GameObject or its parents, so a conductor
            // always needs one above it.
            _inNode = GetComponentInParent<ENode>();
            _nodes[0] = _inNode;
            
            if(!_inNode.conductorList.Contains(this))
                _inNode.conductorList.Add(this);

            if (_outNode == null)
            {
                Debug.Log("<color=red>Conductor Error: </color><color=white>" + gameObject.name +
                          "'s</color> conductor has no out Node assigned. Please assign it in the Inspector or remove this conductor.");
                return;
            }
            
            _nodes[1] = _outNode;
            
            if (!_outNode.conductorList.Contains(this))
                _outNode.conductorList.Add(this);
            
            // Renamed to "in->out" so a path shows up readably in logs.
            name = _inNode.name + "->" + outNode.name;
        }

        void Start()
        {
            // The self-assignment runs the phase setter, which sets the voltage before the
            // distribution starts from the source node.
            if (inNode.startDistribution)
            {
                inNode.distributionNode = inNode;
                inNode.phase = inNode.phase;
                DistributePower();
            }

            // This runs after distribution, so the first distribution already has its resistance
            // values at hand.
            if (calculateResistance)
                CalculateResistance();
        }

        /// <summary>
        /// Open or Close this Conductor. Changed Nodes will start their power distribution.
        /// </summary>
        /// <param name="isClosed">True to close and make connection, false to break.</param>
        public void SwitchConductor(bool isClosed)
        {
            _isClosed = isClosed;
            DistributePower();
        }

        /// <summary>
        /// Will set the outNode.phase to _inNode.phase if closed or 0 if opened.
        /// </summary>
        public void DistributePower()
        {
            if (_outNode == null)
            {
                Debug.LogError("<color=red>Conductor Error: </color><color=white>" + gameObject.name +
                               "'s</color> conductor has no OUT Node assigned. Please assign it in the Inspector or remove this conductor.");
                return;
            }
            
            // This only logs and does not return, so a missing in node still throws at the phase
            // read below.
            if (_inNode == null)
            {
                Debug.LogError("<color=red>Conductor Error: </color><color=white>" + gameObject.name +
                          "'s</color> conductor has no IN Node assigned.");
            }
            
            
            if (_isDistributing)
                return;
            _isDistributing = true;
            try
            {
            // When open, the out node falls back to Phase.None (0), which has 0 V.
            _outNode.phase = _isClosed ? _inNode.phase : 0;
             _outNode.distributionNode = _inNode.distributionNode;
             _outNode.OnNodeDataChanged?.Invoke(_outNode);
             
             // The change spreads recursively to every other conductor on the out node. A conductor
             // already distributing skips a call that comes back round to it.
             foreach (var c in outNode.conductorList)
             {
                 if (c != this)
                     c.DistributePower();
             }
            }
            finally
            {
                _isDistributing = false;
            }
        }

        /// <summary>
        /// Calculates the resistance using diameter and line length and saves it in resistance.
        /// </summary>
        /// <returns>The calculated resistance of this conductor.</returns>
        public float CalculateResistance()
        {
            // 0.0178571 is copper resistivity in Ohm·mm²/m (1/56). Example: 1 m of 2.5 mm² gives
            // 0.0178571 × 0.4 ≈ 0.00714 Ohm.
            resistance = 0.0178571f * (length / diameter);
            return resistance;
        }
    }
}
