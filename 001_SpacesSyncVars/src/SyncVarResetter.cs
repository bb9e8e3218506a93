/*
 * Returns groups of SyncVar assets to their inspector defaults when DoReset is called, with one
 * array per value type.
 */
using UnityEngine;

namespace Spaces.SyncVars
{
    public class SyncVarResetter : MonoBehaviour
    {
        public BoolVar[] boolSyncVars;
        public IntVar[] intSyncVars;
        public FloatVar[] floatSyncVars;
        public StringVar[] stringSyncVars;
        public Vector3Var[] vector3SyncVars;
        public QuaternionVar[] quaternionSyncVars;

        /// <summary>
        /// Resets go through ChangeValue, in array order from bool to quaternion, so only variables
        /// whose value differs from their default notify listeners. Null entries are skipped by the
        /// null-conditional call. Example: an IntVar at 5 with default 0 fires its listeners, and
        /// one already at 0 stays silent.
        /// </summary>
        public void DoReset()
        {
            Debug.Log("Resetting SyncVars");
            foreach (var boolSyncVar in boolSyncVars)
            {
                boolSyncVar?.SetToDefaultValue();
            }
            foreach (var intSyncVar in intSyncVars)
            {
                intSyncVar?.SetToDefaultValue();
            }
            foreach (var floatSyncVar in floatSyncVars)
            {
                floatSyncVar?.SetToDefaultValue();
            }
            foreach (var stringSyncVar in stringSyncVars)
            {
                stringSyncVar?.SetToDefaultValue();
            }
            foreach (var vector3SyncVar in vector3SyncVars)
            {
                vector3SyncVar?.SetToDefaultValue();
            }
            foreach (var quaternionSyncVar in quaternionSyncVars)
            {
                quaternionSyncVar?.SetToDefaultValue();
            }
        }
    }
}
