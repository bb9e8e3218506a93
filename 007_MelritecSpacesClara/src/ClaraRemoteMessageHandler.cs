using System;
using System.Collections.Generic;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Shows a shared (stationary) Clara conversation that another peer runs: its user messages
    /// and the reply it streams. The tokens arrive already cleaned of function markup by the
    /// owner, so they go into the bubble as they are.
    /// </summary>
    internal sealed class ClaraRemoteMessageHandler
    {
        private readonly ClaraChatUI chatUI;
        private readonly List<ClaraChatMessage> conversationHistory;
        private readonly Action<ClaraChatMessage> onRemoteUserMessage;
        private readonly Action<bool> setInputEnabled;
        private readonly Action onStreamingStarted;
        private readonly Action<string> onStreamingToken;
        private readonly Action<ClaraChatMessage> onClaraMessageSent;

        private ClaraChatMessageUI bubble;

        // The local streaming handler is not touched: a remote reply has its own bubble.
        public ClaraRemoteMessageHandler(ClaraChatUI chatUI, ClaraStreamingMessageHandler streaming,
            List<ClaraChatMessage> conversationHistory, Action<ClaraChatMessage> onRemoteUserMessage,
            Action<bool> setInputEnabled, Action onStreamingStarted, Action<string> onStreamingToken,
            Action<ClaraChatMessage> onClaraMessageSent)
        {
            this.chatUI = chatUI;
            this.conversationHistory = conversationHistory;
            this.onRemoteUserMessage = onRemoteUserMessage;
            this.setInputEnabled = setInputEnabled;
            this.onStreamingStarted = onStreamingStarted;
            this.onStreamingToken = onStreamingToken;
            this.onClaraMessageSent = onClaraMessageSent;
        }

        public void AddUserMessage(string senderName, string content)
        {
            var message = new ClaraChatMessage(ClaraChatMessage.Sender.User, content) { SenderName = senderName };
            conversationHistory.Add(message);
            chatUI?.AddMessage(message);
            onRemoteUserMessage?.Invoke(message);
        }

        /// <summary>Opens an empty Clara bubble for the remote reply; input stays locked until it is finalized.</summary>
        public void StartStreamingMessage()
        {
            var message = new ClaraChatMessage(ClaraChatMessage.Sender.Clara, "");
            conversationHistory.Add(message);
            bubble = chatUI?.AddMessage(message);
            setInputEnabled?.Invoke(false);
            onStreamingStarted?.Invoke();
        }

        public void AppendToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return;
            }
            if (bubble != null)
            {
                bubble.AppendText(token);
                chatUI.ScrollToBottom();
            }
            onStreamingToken?.Invoke(token);
        }

        /// <summary>Puts the full reply (or an error text) into the bubble and the history and unlocks input.</summary>
        public void FinalizeStreamingMessage(string fullResponse)
        {
            fullResponse = fullResponse ?? "";
            if (bubble != null)
            {
                bubble.SetText(fullResponse);
                ClaraChatMessage.ReplaceLastClaraEntry(conversationHistory, fullResponse);
            }
            else
            {
                // Finalized without a start (e.g. an error before the first token): a new message.
                var message = new ClaraChatMessage(ClaraChatMessage.Sender.Clara, fullResponse);
                conversationHistory.Add(message);
                chatUI?.AddMessage(message);
            }
            bubble = null;
            setInputEnabled?.Invoke(true);
            onClaraMessageSent?.Invoke(new ClaraChatMessage(ClaraChatMessage.Sender.Clara, fullResponse));
        }
    }
}
