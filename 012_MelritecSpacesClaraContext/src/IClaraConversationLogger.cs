namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Abstraction for Clara's own conversation transcript (ConversationLogger in the project).
    /// </summary>
    public interface IClaraConversationLogger
    {
        /// <summary>Logs a Clara message anywhere (chat, NPC, PlayMaker) to the current conversation</summary>
        void LogClaraMessage(string content, bool fromPlayMaker = false);

        /// <summary>Adds a user message, for backfilling history loaded from the server</summary>
        void AddUserMessage(string content);

        /// <summary>Adds an assistant message</summary>
        void AddAssistantMessage(string content);

        /// <summary>Returns all messages in API format</summary>
        ConversationHistoryMessage[] GetMessagesForAPI();

        /// <summary>Empties the conversation memory</summary>
        void ClearHistory();

        /// <summary>Number of logged messages</summary>
        int MessageCount { get; }
    }
}
