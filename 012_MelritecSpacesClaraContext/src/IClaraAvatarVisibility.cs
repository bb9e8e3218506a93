namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Abstraction for showing or hiding Clara's avatar.
    /// </summary>
    public interface IClaraAvatarVisibility
    {
        /// <summary>True when the avatar is enabled</summary>
        bool IsAvatarEnabled { get; }

        /// <summary>Enables or disables the avatar</summary>
        void SetAvatarEnabled(bool enabled);
    }
}
