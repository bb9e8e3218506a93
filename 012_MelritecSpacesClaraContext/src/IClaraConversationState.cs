using System;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Abstraction for the state of Clara's conversation turns.
    /// </summary>
    public interface IClaraConversationState
    {
        /// <summary>True while a conversation turn is active</summary>
        bool IsConversationActive { get; }

        /// <summary>Fires when a conversation turn starts</summary>
        event Action OnConversationTurnStarted;

        /// <summary>Fires when a conversation turn ends</summary>
        event Action OnConversationTurnEnded;
    }
}
