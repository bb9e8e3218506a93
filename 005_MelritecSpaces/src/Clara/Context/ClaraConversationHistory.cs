using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Tracks conversation history for Clara interactions.
    /// Maintains a sliding window of recent exchanges for context.
    /// </summary>
    public class ClaraConversationHistory : MonoBehaviour, ClaraContext.IClaraConversationLogger
    {
        [Header("Debug")]
        [SerializeField] private bool debugMode = false;
        
        [Header("Configuration")]
        [SerializeField, Tooltip("Maximum number of messages to keep in history")]
        private int maxHistoryEntries = 50;

        /// <summary>
        /// Applied only when building the API payload; the stored history is limited by
        /// maxHistoryEntries alone.
        /// </summary>
        [SerializeField, Tooltip("Maximum total characters of history to send to the API. Oldest messages are dropped first. 0 = no limit.")]
        private int maxHistoryCharacters = 80000;
        
        public static ClaraConversationHistory Instance { get; private set; }

        /// <summary>
        /// Represents a single message in the conversation.
        /// </summary>
        [System.Serializable]
        public class ConversationEntry
        {
            public enum Role { User, Clara, System }
            public enum Source { Chat, Voice, PlayMaker, Generated }
            
            public Role MessageRole;
            public string Content;
            public Source MessageSource;
            public float Timestamp;
            
            public ConversationEntry(Role role, string content, Source source)
            {
                MessageRole = role;
                Content = content;
                MessageSource = source;
                Timestamp = Time.time;
            }
        }
        
        private List<ConversationEntry> history = new List<ConversationEntry>();
        
        /// <summary>
        /// Event fired when a new message is added to the history.
        /// </summary>
        public event System.Action<ConversationEntry> OnMessageAdded;
        
        /// <summary>
        /// Event fired when history is cleared.
        /// </summary>
        public event System.Action OnHistoryCleared;
        
        /// <summary>
        /// A second instance logs an error and stays unregistered, but still records messages that
        /// nothing reads through Instance.
        /// </summary>
        protected virtual void OnEnable()
        {
            if (Instance != null && Instance != this)
            {
                Debug.LogError("[ClaraConversationHistory] Multiple instances detected.", this);
                return;
            }
            Instance = this;
        }
        
        protected virtual void OnDisable()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Logs a message from Clara to conversation history.
        /// Convenience method for PlayMaker actions.
        /// </summary>
        /// <param name="content">The message content from Clara</param>
        /// <param name="fromPlayMaker">Whether this message is from a PlayMaker action</param>
        public void LogClaraMessage(string content, bool fromPlayMaker = false)
        {
            var source = fromPlayMaker ? ConversationEntry.Source.PlayMaker : ConversationEntry.Source.Generated;
            AddMessage(ConversationEntry.Role.Clara, content, source);
        }

        // IClaraConversationLogger interface implementation

        void ClaraContext.IClaraConversationLogger.AddUserMessage(string content)
        {
            // Calls through the interface go to the public overloads, so they also log a query or
            // response event in the event stream.
            AddUserMessage(content, ConversationEntry.Source.Chat);
        }

        void ClaraContext.IClaraConversationLogger.AddAssistantMessage(string content)
        {
            AddClaraMessage(content, ConversationEntry.Source.Generated);
        }

        /// <summary>
        /// System messages are dropped here, so they are never sent even though they count toward
        /// maxHistoryEntries.
        /// </summary>
        public ClaraContext.ConversationHistoryMessage[] GetMessagesForAPI()
        {
            var messages = new List<ClaraContext.ConversationHistoryMessage>();

            // Collect all user/assistant messages from history
            foreach (var entry in history)
            {
                if (entry.MessageRole == ConversationEntry.Role.System)
                    continue; // Skip system messages

                messages.Add(new ClaraContext.ConversationHistoryMessage
                {
                    Role = entry.MessageRole == ConversationEntry.Role.User ? "user" : "assistant",
                    Content = entry.Content
                });
            }

            // Trim from the oldest end if total character count exceeds the budget
            if (maxHistoryCharacters > 0)
            {
                // Null content counts as zero characters, though AddMessage already rejects null
                // and empty content.
                int totalChars = 0;
                for (int i = 0; i < messages.Count; i++)
                    totalChars += messages[i].Content?.Length ?? 0;

                // Remove oldest messages until within budget (always keep at least 2: one exchange)
                while (messages.Count > 2 && totalChars > maxHistoryCharacters)
                {
                    // Drops the oldest message and then any assistant reply now at the front, so
                    // the list does not begin with an orphaned answer. With a budget of 100 and
                    // lengths 60, 50, 30, 20, the first two go and 50 characters remain.
                    totalChars -= messages[0].Content?.Length ?? 0;
                    messages.RemoveAt(0);

                    // Remove paired assistant response that follows a removed user message
                    if (messages.Count > 0 && messages[0].Role == "assistant")
                    {
                        totalChars -= messages[0].Content?.Length ?? 0;
                        messages.RemoveAt(0);
                    }
                }

                // Compares against the full history including system messages, so this may log
                // when only system messages were removed.
                if (debugMode && messages.Count < history.Count)
                    Log($"History trimmed for API: {history.Count} → {messages.Count} messages ({totalChars} chars)");
            }

            return messages.ToArray();
        }

        void ClaraContext.IClaraConversationLogger.ClearHistory()
        {
            Clear();
        }

        int ClaraContext.IClaraConversationLogger.MessageCount => Count;

        /// <summary>
        /// Add a user message to the history.
        /// </summary>
        /// <param name="content">The user's message content</param>
        /// <param name="source">Source of the message (chat or voice)</param>
        public void AddUserMessage(string content, ConversationEntry.Source source = ConversationEntry.Source.Chat)
        {
            AddMessage(ConversationEntry.Role.User, content, source);
            
            if (ClaraEventStream.Instance != null)
            {
                ClaraEventStream.Instance.LogUserQuery();
            }
        }
        
        /// <summary>
        /// Add a Clara response to the history.
        /// </summary>
        /// <param name="content">Clara's response content</param>
        /// <param name="source">Source of the response (chat, voice, or generated)</param>
        public void AddClaraMessage(string content, ConversationEntry.Source source = ConversationEntry.Source.Generated)
        {
            AddMessage(ConversationEntry.Role.Clara, content, source);
            
            if (ClaraEventStream.Instance != null)
            {
                ClaraEventStream.Instance.LogClaraResponse();
            }
        }
        
        /// <summary>
        /// Add a system message to the history.
        /// </summary>
        /// <param name="content">The system message content</param>
        public void AddSystemMessage(string content)
        {
            AddMessage(ConversationEntry.Role.System, content, ConversationEntry.Source.Chat);
        }
        
        /// <summary>
        /// Get the conversation history.
        /// </summary>
        /// <returns>Read-only list of conversation entries</returns>
        public IReadOnlyList<ConversationEntry> GetHistory()
        {
            // Returns the live list; a caller that casts it back to List can change it.
            return history;
        }
        
        /// <summary>
        /// Get the most recent messages up to a specified count.
        /// </summary>
        /// <param name="count">Maximum number of recent messages to return</param>
        /// <returns>Read-only list of recent conversation entries</returns>
        public IReadOnlyList<ConversationEntry> GetRecentHistory(int count)
        {
            // A count of zero or below yields an empty list; the capacity is clamped to zero
            // because a negative capacity throws.
            int startIndex = Mathf.Max(0, history.Count - count);
            var recent = new List<ConversationEntry>(Mathf.Min(count, history.Count));
            
            for (int i = startIndex; i < history.Count; i++)
            {
                recent.Add(history[i]);
            }
            
            return recent;
        }
        
        /// <summary>
        /// Clear all conversation history.
        /// </summary>
        public void Clear()
        {
            history.Clear();
            Log("Conversation history cleared");
            OnHistoryCleared?.Invoke();
        }
        
        /// <summary>
        /// Get the number of messages in history.
        /// </summary>
        public int Count => history.Count;
        
        private void AddMessage(ConversationEntry.Role role, string content, ConversationEntry.Source source)
        {
            // Null or empty content is ignored silently and raises no OnMessageAdded.
            if (string.IsNullOrEmpty(content))
            {
                return;
            }
            
            var entry = new ConversationEntry(role, content, source);
            history.Add(entry);
            
            // Remove oldest message if we exceed maximum
            while (history.Count > maxHistoryEntries)
            {
                history.RemoveAt(0);
            }
            
            Log($"Message added ({role}): {TruncateForLog(content, 50)}");
            
            OnMessageAdded?.Invoke(entry);
        }
        
        private string TruncateForLog(string message, int maxLength = 50)
        {
            if (string.IsNullOrEmpty(message) || message.Length <= maxLength)
            {
                return message;
            }
            // Keeps maxLength characters in total, the last three being the ellipsis.
            return message.Substring(0, maxLength - 3) + "...";
        }
        
        /// <summary>
        /// Logs a message if debug mode is enabled.
        /// </summary>
        /// <param name="message">The message to log</param>
        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[ClaraConversationHistory] {message}");
            }
        }
    }
}
