namespace Spaces.Demo
{
    /// <summary>
    /// A part of an electrical circuit that passes current on to its connections.
    /// </summary>
    public interface ElectricalConductor
    {
        /// <summary>
        /// The previous conductor is passed along, presumably so a part can tell which neighbour
        /// the current came from.
        /// </summary>
        void SendCurrent(int id, bool isActive, ElectricalConductor prev, bool consumer);
        void SetInput(ElectricalConductor inputObject);
        void SetOutput(ElectricalConductor OutputObject);
        void RemoveConnection(ElectricalConductor connection); // Remove connection on demand
    }
}
