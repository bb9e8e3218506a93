using UnityEngine;

namespace Melritec.Spaces
{
	/// <summary>
	/// A switch between two connection points: closed it is an ideal wire, open it breaks the circuit.
	/// </summary>
	public class SpacesElectricalSwitch : SpacesElectricalComponent
	{
		[SerializeField]
		private bool isClosed;

		public bool IsClosed => isClosed;

		/// <summary>
		/// The circuit is solved with the switch's state from the start.
		/// </summary>
		protected virtual void Start()
		{
			SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();
		}

		public void CloseSwitch()
		{
			isClosed = true;
			SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();
		}

		public void OpenSwitch()
		{
			isClosed = false;
			SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();
		}
	}
}
