using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Abstraction for the chat-message and speech-clip-bubble display surface.
    /// The project (in Unity) binds this to the real ChatPanelController.
    /// </summary>
    public interface IClaraChatDisplay
    {
        /// <summary>Appends a Clara message to the chat panel</summary>
        void AddClaraMessage(string content);

        /// <summary>Shows speech clip text as a bubble alongside Clara</summary>
        void AddSpeechClipMessage(string content, bool isForStationaryClara = false);

        /// <summary>Opens the chat panel (in VR mode this also surfaces the wrist button)</summary>
        void OpenChat();

        /// <summary>True when the chat panel is currently visible</summary>
        bool IsChatOpen { get; }
    }
}
