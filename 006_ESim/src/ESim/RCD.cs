/*
 * A switch device that drives a flip switch and reports whether a node connects upwards to the
 * output node of any of its conductors.
 */
using ESim;
using Pritatec;
using UnityEngine;

namespace ESim
{
    public class RCD : SwitchDevice
    {
        [SerializeField]
        private FlipSwitch flipSwitch;

        public bool checkRCDCircuitForMeasurePoint(ENode eNode)
        {
            // A null node gives false, as does an empty conductor list.
            if (eNode == null) { return false; }

            foreach (Conductor cond in deviceConductors)
            {
                if (eNode.CheckCircuitForConnectionUpwards(cond.outNode))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// On maps to FlipDown and off maps to FlipUp.
        /// </summary>
        public void flipRCDSwitch(bool switchOn) 
        {
            if (switchOn)
            {
                flipSwitch.FlipDown();
            }
            else
            {
                flipSwitch.FlipUp();
            }
        }
    }
}
