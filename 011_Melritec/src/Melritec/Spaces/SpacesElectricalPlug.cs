using UnityEngine;

namespace Melritec.Spaces
{
	/// <summary>
	/// A plug (e.g. the end of a cable): while it is in a socket it is the same node as the socket, otherwise a loose
	/// end that closes no circuit.
	/// </summary>
	public class SpacesElectricalPlug : SpacesElectricalConnector
	{
		[SerializeField]
		private SpacesElectricalSocket socket;

		public SpacesElectricalSocket Socket => socket;

		internal override SpacesElectricalConnector Node => socket != null && socket.isActiveAndEnabled ? socket : (SpacesElectricalConnector)this;

		/// <summary>
		/// A plug placed in a socket in the scene is part of the circuit from the start.
		/// </summary>
		protected virtual void Start()
		{
			SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();
		}

		public void PlugIntoSocket(SpacesElectricalSocket socket)
		{
			this.socket = socket;
			SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();
		}

		public void Unplug()
		{
			socket = null;
			SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();
		}
	}
}
