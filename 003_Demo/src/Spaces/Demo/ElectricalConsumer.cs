/*
 * A device with two sockets that joins the circuit through whatever conductors are snapped into
 * its SnapFields, and reports whether current passed through it. Update clears isActive and
 * re-syncs the sockets, and the source's LateUpdate pulse can then set it again, so getIsActive
 * reflects the latest pulse. Current passes from one socket to the other with the consumer flag
 * forced to true, which the source uses to tell a load from a short circuit.
 */
using UnityEngine;
using Pritatec;

namespace Spaces.Demo
{
    public class ElectricalConsumer : MonoBehaviour, ElectricalConductor
    {
        [Tooltip("Insert the socket SnapFields.")]
        [SerializeField]
        public GameObject connection1SnapField;

        [Tooltip("Insert the socket SnapFields.")]
        [SerializeField]
        private GameObject connection2SnapField;

        // connections to communicate with other interactive game objects.
        private ElectricalConductor connection1;
        private ElectricalConductor connection2;

        // connected parts/wires
        private SnapField snap1;
        private SnapField snap2;

        private bool isActive;

        /// <summary>
        /// Both SnapField objects must be assigned. Connections are cleared each time the component
        /// is enabled.
        /// </summary>
        void OnEnable()
        {
            this.connection1 = null;
            this.connection2 = null;
            isActive = false;
            snap1 = connection1SnapField.GetComponent<SnapField>();
            snap2 = connection2SnapField.GetComponent<SnapField>();
        }

        void Update ()
        {
            isActive = false;
            UpdateSockets();
        }

        private void UpdateSockets() 
        {
            // A newly snapped item is linked once. SetInput also calls the item's SetOutput, so
            // both sides hold the link.
            if (connection1 == null && snap1.IsItemInPlace) 
            {
                this.SetInput(snap1.snappedObject.GetComponent<ElectricalConductor>());
            }

            if (connection2 == null && snap2.IsItemInPlace)
            {
                SetOutput(snap2.snappedObject.GetComponent<ElectricalConductor>());
            }

            // On removal, the other side is told first, because this.RemoveConnection nulls
            // connection1, and the first call needs it.
            if (snap1 != null && !snap1.IsItemInPlace && connection1 != null) 
            {
                connection1.RemoveConnection(this);
                this.RemoveConnection(connection1);
            }

            if (snap2 != null && !snap2.IsItemInPlace && connection2 != null)
            {
                connection2.RemoveConnection(this);
                this.RemoveConnection(connection2);
            }
        }
        

        public void RemoveConnection(ElectricalConductor connection)
        {
            if (connection.Equals(connection1))
            {
                this.connection1 = null;
            }

            else if (connection.Equals(connection2))
            {
                this.connection2 = null;
            }
        }

        public void SendCurrent(int id, bool isActive, ElectricalConductor prev, bool consumer)
        {
            // Only a true value sets isActive. A false value never clears it here; Update clears
            // it each frame.
            if (isActive)
            {
                this.isActive = isActive;
            }
            if (connection1 != null && connection2 != null)
            {
                // The same conductor on both sockets leaves no path through, so nothing is
                // forwarded.
                if (connection1.Equals(connection2))
                {
                    return;
                }

                if (prev.Equals(connection1))
                {
                    // consumer is forced to true, so a pulse returning to the source shows that it
                    // passed through a load. The isActive value is passed along unchanged.
                    connection2.SendCurrent(id, isActive, this, true);
                }

                else if (prev.Equals(connection2))
                {
                    connection1.SendCurrent(id, isActive, this, true);
                }
            }
        }

        public void SetInput(ElectricalConductor inputObject)
        {
            this.connection1 = inputObject;
            // The call back into the other conductor makes it store this one as its output, so one
            // call links both sides.
            inputObject.SetOutput(this);
        }

        public void SetOutput(ElectricalConductor outputObject)
        {
            this.connection2 = outputObject;
            outputObject.SetInput(this);
        }

        /// <summary>
        /// True only if an isActive pulse has reached this consumer since its last Update.
        /// </summary>
        public bool getIsActive()
        {
            return this.isActive;
        }
    }
}
