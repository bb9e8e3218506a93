using Spaces.Common.Math.Extensions;
using Spaces.Utils;
using UnityEngine;
using Debug = Spaces.Utils.Debug;

namespace Melritec.Spaces
{
    /// <summary>
    /// Holds only a spawn point and an object reference; no behaviour is defined here.
    /// </summary>
    public class ObjectRespawner : MonoBehaviour
    {
        Transform spawnPoint;
        GameObject _object;
    }
}
