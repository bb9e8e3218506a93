using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Which panel a queued speech clip should display in.
    /// </summary>
    public enum SpeechClipTarget
    {
        /// <summary>No router in the scene, or the router had no opinion: the personal chat panel.</summary>
        PersonalClara,

        /// <summary>Near a stationary Clara: her conversation service, her chat flow.</summary>
        StationaryClara,

        /// <summary>The personal panel stays silent.</summary>
        Suppress
    }

    /// <summary>
    /// Decides for a position which panel displays a speech clip.
    /// </summary>
    public interface ISpeechClipRouter
    {
        /// <summary>
        /// Implementations may return Suppress to keep the personal panel silent for that position.
        /// </summary>
        SpeechClipTarget GetSpeechClipTarget(Vector3 fsmPosition);
    }
}
