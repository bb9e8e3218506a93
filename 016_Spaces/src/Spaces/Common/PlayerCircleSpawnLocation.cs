/*
 * Marker subclass that adds nothing to PlayerSpawnLocation's random spawn behaviour.
 */
using UnityEngine;

namespace Spaces.Common
{
    public class PlayerCircleSpawnLocation : PlayerSpawnLocation
    {
    }
}
