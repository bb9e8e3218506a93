/*
 * A component with no members of its own, so adding it only marks a GameObject.
 */
using UnityEngine;

namespace Melritec.Spaces
{
	public class SpacesTeleportMap : MonoBehaviour
	{
	}
}
