using System;

namespace Melritec.Spaces
{
	/// <summary>
	/// A consumer's place in a circuit (e.g. a lamp holder on a SnapField). Its resistance is that of the consumer put
	/// in; an empty place is open (double.MaxValue). OnCurrentChanged reports every change of the current through it.
	/// </summary>
	public class SpacesElectricalConsumer : SpacesElectricalResistor
	{
		public event Action<double> OnCurrentChanged;

		public SpacesElectricalConsumer()
		{
			resistance = double.MaxValue;
		}

		protected override void OnCurrentSolved(double oldCurrent)
		{
			if (current != oldCurrent)
				OnCurrentChanged?.Invoke(current);
		}
	}
}
