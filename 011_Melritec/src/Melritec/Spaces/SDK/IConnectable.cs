namespace Melritec.Spaces.SDK
{
    /// <summary>
    /// Represents an object that can be connected to something or somewhere.
    /// </summary>
    public interface IConnectable
    {
        /// <summary>
        /// Target description; isConnected reports whether the connection currently holds.
        /// </summary>
        public string connection { get; }
        public bool isConnected { get; }
    }
}
