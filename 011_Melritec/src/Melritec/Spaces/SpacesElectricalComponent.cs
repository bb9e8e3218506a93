using UnityEngine;

namespace Melritec.Spaces
{
	/// <summary>
	/// A two-terminal part of a circuit, wired from _connection1 to _connection2. The circuit solver sets its current:
	/// positive when it flows through the part from _connection1 to _connection2.
	/// </summary>
	public abstract class SpacesElectricalComponent : MonoBehaviour
	{
		[SerializeField]
		protected SpacesElectricalConnector _connection1;

		[SerializeField]
		protected SpacesElectricalConnector _connection2;

		public SpacesElectricalConnector Connection1 => _connection1;
		public SpacesElectricalConnector Connection2 => _connection2;

		public double current { get; private set; }

		/// <summary>
		/// Called by the solver after each update; parts that report changes override OnCurrentSolved.
		/// </summary>
		internal void SetCurrent(double value)
		{
			double old = current;
			current = value;
			OnCurrentSolved(old);
		}

		protected virtual void OnCurrentSolved(double oldCurrent) { }
	}
}
