namespace Melritec.Spaces.SDK
{
    /// <summary>
    /// Represents an object that has a unique identifier.
    /// </summary>
    public interface IIdentifyable
    {
        /// <summary>
        /// Identifier string; the interface alone does not enforce uniqueness.
        /// </summary>
        public string id { get; }
    }
}
