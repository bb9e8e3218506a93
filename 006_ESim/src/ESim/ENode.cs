using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace ESim
{
    /// <summary>
    /// Controls the flow of electricity for this object by connecting conductors on each side.
    /// </summary>
    public class ENode : MonoBehaviour
    {
        /// <summary>
        /// Values after None get consecutive numbers from 1 in declaration order, so inserting a
        /// member shifts the numbers of the ones after it.
        /// </summary>
        public enum Phase
        {
            None = 0,
            L1,
            L2,
            L3,
            NPE,
            PE,
            N,
            ground,
            plus,
            minus
        }

        /// <summary>
        /// Voltage potential in Volts
        /// 0 Volt = ground.
        /// </summary>
        float _voltagePotential;
        /// <summary>
        /// Degrees: 0, 120 and 240 for L1 to L3, and -1 for the DC phases plus and minus.
        /// </summary>
        float _phaseAngle;

        /// <summary>
        /// The phase of this Node. Don't change in Inspector.
        /// </summary>
        [Tooltip("The phase of this Node. Don't change in Inspector.")]
        [SerializeField] Phase _phase;

        /// <summary>
        /// Shows all connected conductors, including the incoming ones.
        /// </summary>
        [Tooltip("Shows all connected conductors, including the incoming ones.")]
        [SerializeField] List<Conductor> _conductorList;

        /// <summary>
        /// Check to initialize power distribution from this Node on Start().
        /// </summary>
        [Tooltip("Check to initialize power distribution from this Node on Start().")]
        public bool startDistribution;

        /// <summary>
        /// This Node is the start of the distribution. So when asking to check a Circuit, this will be the endNode.
        /// </summary>
        [HideInInspector] public ENode distributionNode;

        public List<Conductor> conductorList => _conductorList;

        /// <summary>
        /// How much Volts this Node outputs/connects.
        /// </summary>
        public float voltagePotential => _voltagePotential;

        /// <summary>
        /// Phase angle for calculating three-phase power.
        /// </summary>
        public float phaseAngle => _phaseAngle;

        public UnityEvent phaseChangedEvent;
        /// <summary>
        /// Raised by Conductor.DistributePower after it has set this node's phase and distribution
        /// node.
        /// </summary>
        public Action<ENode> OnNodeDataChanged;
        
        /// <summary>
        /// The phase of this Node. Will be initialized and changed by code.
        /// </summary>
        public Phase phase
        {
            get { return _phase; }
            set
            {
                //if the value changes from inspector, phaseChangedEvent should also be raised!
                if (value != _phase) {
                    _phase = value;
                    // phaseChangedEvent fires only on a real change, but the voltage and angle
                    // below are recomputed on every assignment, even when the value is the same.
                    phaseChangedEvent.Invoke();
                }
                
                _phase = value;

                // Only L1-L3 and plus carry voltage; N, PE, NPE, ground, minus and None all end at
                // 0 V.
                switch (value)
                {
                    case Phase.L1:
                        _voltagePotential = 230f;
                        _phaseAngle = 0;
                        break;

                    case Phase.L2:
                        _voltagePotential = 230f;
                        _phaseAngle = 120;
                        break;

                    case Phase.L3:
                        _voltagePotential = 230f;
                        _phaseAngle = 240;
                        break;

                    case Phase.plus:
                        // The DC phases use 24 V against minus at 0 V, and angle -1 keeps them
                        // apart from the AC angles.
                        _voltagePotential = 24;
                        _phaseAngle = -1f;
                        break;

                    case Phase.minus:
                        _voltagePotential = 0;
                        _phaseAngle = -1f;
                        break;

                    default:
                        _voltagePotential = 0f;
                        _phaseAngle = 0f;
                        break;
                }
                
                
            }
        }

        /// <summary>
        /// Assign a Node and this script will calculate the resistance from this Node to calculateResistanceTo. -1 means there is no connection.
        /// </summary>
        [Tooltip("Assign a Node and this script will calculate the resistance from this Node to calculateResistanceTo. -1 means there is no connection.")]
        public ENode calculateResistanceTo;

        void Start()
        {
            if (calculateResistanceTo != null)
                Debug.Log("Resistance between <color=yellow> " + gameObject.name + "</color> and <color=yellow>" +
                          calculateResistanceTo.name + "</color> is <color=white>" +
                          GetResistanceToNode(calculateResistanceTo) + " Ohm</color>");
        }

        /// <summary>
        /// Reassigning a serialized phase runs the setter so the voltage and angle match it before
        /// any Start distributes power.
        /// </summary>
        void Awake()
        {
            if (_phase != Phase.None)
                phase = _phase;
        }

        /// <summary>
        /// Depth-first search over closed conductors that returns the summed resistance of the
        /// first path found, not the lowest. Example: 0.01 + 0.02 Ohm gives 0.03. It returns -1
        /// when no path exists.
        /// </summary>
        float GetResistanceToNode(ENode endNode, LinkedList<Conductor> visitedConductors, float resistanceSum)
        {
            if (this == endNode)
                return 0;

            foreach (var c in conductorList)
            {
                // The visited list is shared by every branch of the search, so a conductor that
                // one branch has tried is skipped by all later branches.
                if (visitedConductors.Contains(c) || !c.isClosed)
                    continue;

                visitedConductors.AddLast(c);

                foreach (var n in c.nodes)
                {
                    if (n == this)
                        continue;
                    if (n == endNode)
                        return resistanceSum + c.resistance;

                    // A negative result means this branch found no path, so the search goes on
                    // with the next node.
                    float result = n.GetResistanceToNode(endNode, visitedConductors, resistanceSum + c.resistance);
                    
                    if (result >= 0f)
                        return result;
                }
            }

            return -1f;
        }
        
        public bool CheckCircuitForConnectionUpwards(ENode node)
        {
            return checkCircuitForConnectionUpwards(node, new LinkedList<Conductor>());
        }
        
        /// <summary>
        /// Walks only through inNode links toward endNode. It tries each sibling conductor in turn
        /// until one of them leads to endNode.
        /// </summary>
        bool checkCircuitForConnectionUpwards(ENode endNode, LinkedList<Conductor> visitedConductors)
        {
            if (this == endNode)
                return true;

            foreach (var c in conductorList)
            {
                if (visitedConductors.Contains(c) || !c.isClosed)
                    continue;

                // This check comes after the visited and isClosed checks, so a conductor whose
                // inNode is endNode counts only when it is closed.
                if (c.inNode == endNode)
                    return true;
                
                // The node's own outgoing conductors are skipped; only its incoming conductors
                // lead upward.
                if (c.inNode == this)
                    continue;

                visitedConductors.AddLast(c);

                if (c.inNode.checkCircuitForConnectionUpwards(endNode, visitedConductors))
                    return true;
            }

            return false;
        }
        
        public float GetResistanceToNode(ENode endNode)
        {
            return GetResistanceToNode(endNode, new LinkedList<Conductor>(), 0f);
        }

        /// <summary>
        /// This Node will be grounded.
        /// </summary>
        public void groundNode()
        {
            phase = Phase.ground;
        }
    }
}
