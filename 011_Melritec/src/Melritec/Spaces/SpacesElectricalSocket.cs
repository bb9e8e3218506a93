namespace Melritec.Spaces
{
	/// <summary>
	/// A socket wired into a circuit (usually on a SnapField); plugs put into it join its node.
	/// </summary>
	public class SpacesElectricalSocket : SpacesElectricalConnector
	{
	}
}
