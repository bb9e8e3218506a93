using System;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Turns gateway failures (AI reply, voice input, NPC) into one user-facing Clara chat message
    /// each. A limit notice is followed by the plain error of the same failure; the chat manager
    /// marks that error to be swallowed once so the user sees a single message.
    /// </summary>
    internal sealed class ClaraGatewayErrorReporter
    {
        private readonly ClaraStreamingMessageHandler streaming;
        private readonly Action<string> addClaraMessage;
        private bool suppressNextAIError;

        public ClaraGatewayErrorReporter(ClaraStreamingMessageHandler streaming, Action<string> addClaraMessage)
        {
            this.streaming = streaming;
            this.addClaraMessage = addClaraMessage;
        }

        public void ShowAIError(string error)
        {
            // The open reply bubble is closed first, so its text stays above the error message.
            CloseStream();
            addClaraMessage(string.Format(ClaraStrings.Get("Clara.Error.AI"), error));
        }

        public void ShowAILimit(ClaraGatewayClient.GatewayLimitError limitError)
        {
            CloseStream();
            addClaraMessage(LimitText(limitError));
        }

        public void ShowSTTError(string error)
        {
            addClaraMessage(string.Format(ClaraStrings.Get("Clara.Error.Stt"), error));
        }

        public void ShowSTTLimit(ClaraGatewayClient.GatewayLimitError limitError)
        {
            addClaraMessage(ClaraStrings.Get("Clara.Limit.Voice") + " " + LimitText(limitError));
        }

        public void ShowNpcError(string npcName, string error)
        {
            addClaraMessage(npcName + ": " + string.Format(ClaraStrings.Get("Clara.Error.AI"), error));
        }

        public void ShowNpcLimit(string npcName, ClaraGatewayClient.GatewayLimitError limitError)
        {
            addClaraMessage(npcName + ": " + LimitText(limitError));
        }

        public void MarkSuppressNextAIError()
        {
            suppressNextAIError = true;
        }

        /// <summary>True once after MarkSuppressNextAIError, then false again.</summary>
        public bool TryConsumeAIErrorSuppression()
        {
            if (!suppressNextAIError)
            {
                return false;
            }
            suppressNextAIError = false;
            return true;
        }

        private void CloseStream()
        {
            if (streaming != null && streaming.IsStreaming)
            {
                streaming.EndStream();
            }
        }

        private static string LimitText(ClaraGatewayClient.GatewayLimitError limitError)
            => ClaraGatewayLimitFormatter.Format(limitError);
    }
}
