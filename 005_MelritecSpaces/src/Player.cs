/*
 * Moves a networked character each Fusion tick from its gathered input direction.
 */
using Fusion;
using Spaces.Fusion;
using Spaces.SyncVars;
using UnityEngine;
using Debug = Spaces.Utils.Debug;

namespace Melritec.Spaces
{
    public class Player : NetworkBehaviour
    {
        NetworkCharacterControllerPrototype _cc;

        private void Awake()
        {
            _cc = GetComponent<NetworkCharacterControllerPrototype>();
        }

        public override void FixedUpdateNetwork()
        {
            if (GetInput(out NetworkInputData data))
            {
                // Normalizing keeps speed at 5 units per second; input (1,0,1) becomes roughly
                // (0.71,0,0.71).
                data.direction.Normalize();
                _cc.Move(5f * data.direction * Runner.DeltaTime);
            }
        }
    }
}
