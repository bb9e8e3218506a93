/*
 * A cable segment in a circuit of ElectricalConductor parts. It looks for its other end among its
 * siblings and forwards current from one connection to the other. While an end is unplugged, that
 * connection points back at the paired conductor, so when both connections match, the current
 * stops here.
 */
using UnityEngine;
using Pritatec;

namespace Spaces.Demo
{
    public class ElectricalCable : MonoBehaviour, ElectricalConductor
    {
        private ElectricalConductor connection1;
        private ElectricalConductor connection2;

        private ElectricalConductor pairedConductor;

        // Start is called before the first frame update
        void Start()
        {
            connection1 = null;
            connection2 = null;
            GetComponent<Grabbable>().enabled = true;

            ElectricalConductor[] scripts;
            // The search covers the parent and all its children, this object included. Only the
            // first two results are examined, and the paired conductor is the one that isn't this.
            scripts = this.gameObject.transform.parent.gameObject.GetComponentsInChildren<ElectricalConductor>();

            if (scripts.Length < 2)
            {
                // With fewer than two conductors, both connections stay null and SendCurrent does
                // nothing.
                return;
            }

            if (!scripts[0].Equals(this))
            {
                pairedConductor = scripts[0];
            }

            if (!scripts[1].Equals(this))
            {
                pairedConductor = scripts[1];
            }

            this.connection1 = pairedConductor;
            this.connection2 = pairedConductor;
        }

        public void SendCurrent(int id, bool isActive, ElectricalConductor prev, bool consumer)
        {
            if (connection1 != null && connection2 != null)
            {
                // Both connections pointing at the same conductor means there is no path through,
                // so nothing is forwarded.
                if (connection1.Equals(connection2))
                {
                    return;
                }

                // Current leaves by the opposite side from where it came in. A sender that matches
                // neither connection is ignored.
                if (prev.Equals(connection1))
                {
                    connection2.SendCurrent(id, isActive, this, consumer);
                }

                else if (prev.Equals(connection2))
                {
                    connection1.SendCurrent(id, isActive, this, consumer);
                }
            }
        }

        /// <summary>
        /// These setters only record the link and don't call back, so the mutual SetInput/SetOutput
        /// exchange started by a source or consumer ends here.
        /// </summary>
        public void SetInput(ElectricalConductor inputObject)
        {
            this.connection1 = inputObject;
        }

        public void SetOutput(ElectricalConductor outputObject)
        {
            this.connection2 = outputObject;
        }

        public void RemoveConnection(ElectricalConductor connection)
        {
            if (connection.Equals(connection1))
            {
                // A removed link falls back to the paired conductor rather than to null.
                this.connection1 = pairedConductor;
            }

            else if (connection.Equals(connection2))
            {
                this.connection2 = pairedConductor;
            }
        }
    }
}
