using System;

namespace Melritec.Spaces
{
	/// <summary>
	/// An ideal voltage source (e.g. a battery holder on a SnapField): _connection1 is the plus pole, voltage the potential
	/// difference to _connection2; 0 V means no source is in place (open). A current above shortCircuitCurrentThreshold,
	/// or a path without resistance between the poles, is a short circuit: OnShortCircuitChange reports its start and
	/// end.
	/// </summary>
	public class SpacesElectricalVoltageSource : SpacesElectricalComponent
	{
		public double voltage;
		public double shortCircuitCurrentThreshold = 1_000_000;

		public event Action<bool> OnShortCircuitChange;

		public bool HasShortCircuit { get; private set; }

		protected override void OnCurrentSolved(double oldCurrent)
		{
			bool shortCircuit = Math.Abs(current) > shortCircuitCurrentThreshold;
			if (shortCircuit == HasShortCircuit)
				return;
			HasShortCircuit = shortCircuit;
			OnShortCircuitChange?.Invoke(shortCircuit);
		}
	}
}
