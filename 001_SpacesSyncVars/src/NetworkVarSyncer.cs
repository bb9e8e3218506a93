/*
 * Holds the SyncVar assets, one array per value type, that are listed for synchronisation with
 * other players; it has no methods of its own.
 */
using UnityEngine;

namespace Spaces.SyncVars
{
    public class NetworkVarSyncer : MonoBehaviour
    {
        [Header("Add SyncVars to these lists in order to be synchronized with other players")]
        [SerializeField]
        public BoolVar[] boolSyncVars;
        [SerializeField]
        public IntVar[] intSyncVars;
        [SerializeField]
        public FloatVar[] floatSyncVars;
        [SerializeField]
        public StringVar[] stringSyncVars;
        [SerializeField]
        public Vector3Var[] vector3SyncVars;
        [SerializeField]
        public QuaternionVar[] quaternionSyncVars;
    }
}
