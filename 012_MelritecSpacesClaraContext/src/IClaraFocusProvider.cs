using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Abstraction over Melritec.Spaces.SDK.FocusResolver — deictic resolution and active focus lookups.
    /// The app (or SDK service) provides the concrete implementation backed by its own FocusResolver.
    /// </summary>
    public interface IClaraFocusProvider
    {
        /// <summary>Returns the ClaraContextProvider for the object this hand is currently manipulating, or null. VR-specific: returns null on web.</summary>
        ClaraContextProvider GetGrabbedObject(int handIndex = 0);

        /// <summary>Returns the ClaraContextProvider for the object the user has focused/hovered, or null</summary>
        ClaraContextProvider GetHoveredObject();

        /// <summary>Returns the ClaraContextProvider for the object the user's gaze is currently on, or null. On web this is the object the avatar is tracking.</summary>
        ClaraContextProvider GetGazedObject();

        /// <summary>Returns the most recently interacted-with ClaraContextProvider, or null</summary>
        ClaraContextProvider GetRecentInteraction();

        /// <summary>
        /// Resolves a deictic textual reference ("this", "that one", …) against current state.
        /// Hovered object takes priority over recent interaction history.
        /// </summary>
        ClaraContextProvider ResolveDeictic(string reference);
    }
}
