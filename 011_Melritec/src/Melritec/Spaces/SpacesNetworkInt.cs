/*
 * Network-synchronized int; Increment and Decrement change it through the inherited Value.
 */
using UnityEngine;

namespace Melritec.Spaces
{
	[DisallowMultipleComponent]
	public class SpacesNetworkInt : SpacesNetworkVariableBase<int>
	{
		public void Increment()
		{
			Value++;
		}

		public void Decrement()
		{
			Value--;
		}
	}
}
