using UnityEngine;

namespace Melritec.Spaces
{
	/// <summary>
	/// A connection point of a circuit: one electrical node. Components are wired between two connection points;
	/// a plug put into a socket joins their nodes.
	/// </summary>
	public abstract class SpacesElectricalConnector : MonoBehaviour
	{
		/// <summary>The connection point whose node this one belongs to (a plugged plug counts as its socket).</summary>
		internal virtual SpacesElectricalConnector Node => this;
	}
}
