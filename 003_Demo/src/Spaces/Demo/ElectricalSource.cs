/*
 * A battery-like source. In each LateUpdate, while both sockets are connected and batteryInPlace
 * is true, it sends a pulse tagged with its random id out through its output and watches whether
 * that pulse comes back. A pulse that returns without passing a consumer marks a short circuit,
 * which is published through the isShortCircuit BoolVar. The flag clears after more than 0.1 s
 * without a short, or when the battery is removed. Sockets are linked and unlinked the same way as
 * in ElectricalConsumer.
 */
using UnityEngine;
using Pritatec;
using Spaces.SyncVars;
using Spaces;

namespace Spaces.Demo
{
    public class ElectricalSource : MonoBehaviour, ElectricalConductor
    {
        [Tooltip("Insert the socket SnapFields.")]
        [SerializeField]
        public GameObject inputSnapField;

        [Tooltip("Insert the socket SnapFields.")]
        [SerializeField]
        private GameObject outputSnapField;

        // connections to communicate with other interactive game objects.
        private ElectricalConductor input;
        private ElectricalConductor output;

        [SerializeField]
        private BoolVar batteryInPlace;
        [SerializeField]
        private BoolVar isShortCircuit;
        private bool shortCircuit;
        private bool currentRecieved;
        private float delay;

        private SnapField snap1;
        private SnapField snap2;

        private int id;

        // Start is called before the first frame update
        void Start()
        {
            input = null;
            output = null;
            delay = 0f;

            shortCircuit = false;
            currentRecieved = false;

            // The id tags this source's pulses so that SendCurrent can recognize its own current
            // coming back. The int overload excludes int.MaxValue.
            id = UnityEngine.Random.Range(0, int.MaxValue);

            snap1 = inputSnapField.GetComponent<SnapField>();
            snap2 = outputSnapField.GetComponent<SnapField>();
        }

        void LateUpdate()
        {
            UpdateSockets();

            if (!batteryInPlace.Value)
            {
                isShortCircuit.ChangeValue(false);
            }
        }

        private void UpdateSockets() 
        {
            if (input == null && snap1.IsItemInPlace ) 
            {
                SetInput(snap1.snappedObject.gameObject.GetComponent<ElectricalConductor>());
            }

            if (output == null && snap2.IsItemInPlace)
            {
                SetOutput(snap2.snappedObject.gameObject.GetComponent<ElectricalConductor>());
            }

            if (!snap1.IsItemInPlace && input != null)
            {
                // The other side is told first, because this.RemoveConnection nulls input, and the
                // first call needs it.
                input.RemoveConnection(this);
                this.RemoveConnection(input);
            }

            if (!snap2.IsItemInPlace && output != null)
            {
                output.RemoveConnection(this);
                this.RemoveConnection(output);
            }

            // Cleared before sending. SendCurrent sets it if the pulse returns during the
            // synchronous call chain below.
            currentRecieved = false;
            if (output != null && input != null &&  batteryInPlace.Value)
            {
                // The pulse starts with isActive and consumer both false, and any consumer along
                // the path switches consumer to true.
                output.SendCurrent(id, false, this, false);
            }

            delay += Time.deltaTime;

            // While the short persists, the BoolVar is set again and the 0.1 s timer restarts
            // every frame.
            if(shortCircuit){
                isShortCircuit.ChangeValue(true);
                delay = 0f;
            }
            // If no pulse came back this frame, the circuit is open, so the short flag is cleared.
            if(!currentRecieved)
            {
                shortCircuit = false;
            }
            // Example: once shorts stop, delay grows by Time.deltaTime each frame; at 60 fps it
            // passes 0.1 after about seven frames (7 × 0.0167 ≈ 0.117), and then the BoolVar is
            // set false.
            if (delay > 0.1f) {
               isShortCircuit.ChangeValue(false);
            }
        }

        public void SetInput(ElectricalConductor inputObject)
        {
            this.input = inputObject;
            inputObject.SetOutput(this);
        }

        public void SetOutput(ElectricalConductor outputObject)
        {
            this.output = outputObject;
            outputObject.SetInput(this);
        }

        public void RemoveConnection(ElectricalConductor connection)
        {
            if (connection.Equals(input))
            {
                this.input = null;
            }

            else if (connection.Equals(output))
            {
                this.output = null;
            }
        }

        public void SendCurrent(int id, bool isActive, ElectricalConductor prev, bool consumer)
        {
            // Only pulses carrying this source's id are counted. The log lines print only when the
            // short state changes.
            if (this.id == id) {
                currentRecieved = true;
                if(!consumer) {
                    if(!shortCircuit ) {
                        Debug.Log("<color=yellow>Kurzschluss!</color>");
                    }
                    shortCircuit = true;
                } else 
                {
                    if(shortCircuit) {
                        Debug.Log("<color=yellow>Kurzschluss beendet!</color>");
                    }
                    
                    shortCircuit = false;
                }
            }
            
            // A returning pulse with isActive false is sent round once more with isActive true,
            // which lets consumers on the path mark themselves active. When that second pulse
            // returns, isActive is true and the loop stops.
            if (this.id == id && !isActive)
            {   
                
                output.SendCurrent(id, true, this, consumer);
            }
        }
    }
}
