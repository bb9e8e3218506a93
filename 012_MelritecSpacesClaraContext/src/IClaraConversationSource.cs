namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// One message of a conversation history in API format.
    /// </summary>
    public struct ConversationHistoryMessage
    {
        /// <summary>
        /// Role is written verbatim into the NPC context as the speaker label.
        /// </summary>
        public string Role;
        public string Content;
    }

    /// <summary>
    /// A character (e.g. an NPC) whose conversation can be surfaced to Clara as additional context.
    /// </summary>
    public interface IClaraConversationSource
    {
        /// <summary>Identifier used to select this source</summary>
        string SourceId { get; }

        /// <summary>Name shown in the context</summary>
        string DisplayName { get; }

        /// <summary>Short description of the character's persona</summary>
        string PersonaSummary { get; }

        /// <summary>True when the user has spoken with this source</summary>
        bool HasConversation { get; }

        /// <summary>Returns the conversation history of this source</summary>
        ConversationHistoryMessage[] GetConversationHistory();
    }
}
