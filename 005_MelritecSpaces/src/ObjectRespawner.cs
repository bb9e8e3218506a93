/*
 * Declares a spawn point and an object field, with no behaviour.
 */
using Spaces.Utils;
using UnityEngine;

namespace Melritec.Spaces
{
    public class ObjectRespawner : MonoBehaviour
    {
        Transform spawnPoint;
        GameObject _object;
    }
}
