namespace Melritec.Spaces
{
	/// <summary>
	/// A resistance between two connection points (Ohm's law: I = U / R). 0 is an ideal wire, double.MaxValue an open
	/// circuit.
	/// </summary>
	public class SpacesElectricalResistor : SpacesElectricalComponent
	{
		public double resistance;
	}
}
