using System;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Provides STT error + limit-reached notifications.
    /// </summary>
    public interface IClaraSTTEventSource
    {
        /// <summary>Raised when the STT pipeline encounters an error.</summary>
        event Action<string> OnError;

        /// <summary>Raised when the voice input limit has been reached.</summary>
        event Action<ClaraGatewayClient.GatewayLimitError> OnLimitReached;
    }
}
