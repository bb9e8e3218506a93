/*
 * Network-synchronized float; all its behavior comes from SpacesNetworkVariableBase.
 */
using UnityEngine;

namespace Melritec.Spaces
{
	[DisallowMultipleComponent]
	public class SpacesNetworkFloat : SpacesNetworkVariableBase<float>
	{
	}
}
