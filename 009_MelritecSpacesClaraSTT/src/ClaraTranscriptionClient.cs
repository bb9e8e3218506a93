/*
 * Posts recorded audio to the gateway's transcribe endpoint as a multipart form and reports the
 * outcome through callbacks. Transcribe is a coroutine, so the caller must run it through
 * StartCoroutine or yield it. A usable transcript goes to onSuccess. Every failure goes to
 * onError, and a 429 response first builds limit details for onLimitReached.
 */
using System;
using System.Collections;
using Melritec.Spaces.Clara;
using UnityEngine;
using UnityEngine.Networking;

namespace Melritec.Spaces.Clara.STT
{
    /// <summary>
    /// HTTP client for transcription using the remote Clara STT API.
    /// Returns transcribed text on success, or an error message on failure.
    /// </summary>
    public class ClaraTranscriptionClient
    {
        private readonly string gatewayUrl;
        private readonly string apiKey;
        private readonly string userId;
        private readonly bool debugMode;

        /// <summary>
        /// userId is optional; when it is null or empty the user header is left out.
        /// </summary>
        public ClaraTranscriptionClient(string gatewayUrl, string apiKey, string userId = null, bool debugMode = false)
        {
            this.gatewayUrl = gatewayUrl;
            this.apiKey = apiKey;
            this.userId = userId;
            this.debugMode = debugMode;
        }

        /// <summary>
        /// Transcribes the provided audio data using the remote Clara STT API.
        /// </summary>
        /// <param name="audioData">The audio data to transcribe</param>
        /// <param name="onSuccess">Callback on successful transcription, receives the transcribed text</param>
        /// <param name="onError">Callback on error, receives the error message</param>
        /// <param name="onLimitReached">Optional callback when usage limit is reached (429), receives limit error info</param>
        public IEnumerator Transcribe(byte[] audioData, Action<string> onSuccess, Action<string> onError, Action<ClaraGatewayClient.GatewayLimitError> onLimitReached = null)
        {
            // The configuration checks run before any request is built; if both are missing, only
            // the URL error is reported.
            if (string.IsNullOrEmpty(gatewayUrl))
            {
                Debug.LogWarning("[ClaraTranscriptionClient] Gateway URL not configured");
                onError?.Invoke("Gateway URL not configured");
                yield break;
            }

            if (string.IsNullOrEmpty(apiKey))
            {
                Debug.LogWarning("[ClaraTranscriptionClient] Gateway API key not configured");
                onError?.Invoke("Gateway API key not configured");
                yield break;
            }

            // The trailing slash is trimmed, so a base ending in "/v1/" becomes
            // ".../v1/transcribe" rather than a double slash.
            string url = gatewayUrl.TrimEnd('/') + "/transcribe";

            if (debugMode)
            {
                Debug.Log($"[ClaraTranscriptionClient] Sending {audioData.Length} bytes to {url}");
            }

            WWWForm form = new WWWForm();
            // The bytes are sent unchanged under the form field "audio" with a WAV file name and
            // content type.
            form.AddBinaryData("audio", audioData, "recording.wav", "audio/wav");

            using UnityWebRequest www = UnityWebRequest.Post(url, form);
            www.SetRequestHeader("X-API-Key", apiKey);
            if (!string.IsNullOrEmpty(userId))
                www.SetRequestHeader("X-User-Id", userId);
            // Timeout is in seconds; a timed-out request takes the non-success path below.
            www.timeout = 60;

            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                string errorMessage = www.error;
                string responseBody = www.downloadHandler?.text;

                // A 429 body is used only when its type is user_limit or client_limit. Any other
                // type, an empty body or JSON that fails to parse falls back to a user-level limit
                // with a zero retry delay.
                if (www.responseCode == 429)
                {
                    ClaraGatewayClient.GatewayLimitError limitError = null;
                    if (!string.IsNullOrEmpty(responseBody))
                    {
                        try
                        {
                            limitError = JsonUtility.FromJson<ClaraGatewayClient.GatewayLimitError>(responseBody);
                            if (limitError?.type != "user_limit" && limitError?.type != "client_limit")
                            {
                                limitError = null;
                            }
                        }
                        catch { }
                    }

                    if (limitError == null)
                    {
                        limitError = new ClaraGatewayClient.GatewayLimitError
                        {
                            error = "Usage limit reached",
                            type = "user_limit",
                            scope = "user",
                            retry_after_seconds = 0
                        };
                    }

                    Debug.LogWarning($"[ClaraTranscriptionClient] Usage limit reached ({limitError.type}): {limitError.error} — retry in {limitError.retry_after_seconds}s");
                    onLimitReached?.Invoke(limitError);
                    // The limit message also goes to onError, so callers handle it through their
                    // normal error path as well.
                    onError?.Invoke(limitError.error);
                }
                else
                {
                    // The server's JSON "error" field, when present and non-empty, replaces the
                    // transport error text.
                    if (!string.IsNullOrEmpty(responseBody))
                    {
                        try
                        {
                            var errorResponse = JsonUtility.FromJson<TranscriptionErrorResponse>(responseBody);
                            if (!string.IsNullOrEmpty(errorResponse?.error))
                            {
                                errorMessage = errorResponse.error;
                            }
                        }
                        catch { }
                    }

                    Debug.LogError($"[ClaraTranscriptionClient] Error: {errorMessage}");
                    onError?.Invoke(errorMessage);
                }
            }
            else
            {
                try
                {
                    var response = JsonUtility.FromJson<TranscriptionResponse>(www.downloadHandler.text);
                    // Both conditions are required: a body with success true but empty text
                    // reports "Empty transcription result".
                    if (response.success && !string.IsNullOrEmpty(response.text))
                    {
                        if (debugMode)
                        {
                            Debug.Log($"[ClaraTranscriptionClient] Transcription: {response.text}");
                        }
                        onSuccess?.Invoke(response.text);
                    }
                    else
                    {
                        onError?.Invoke("Empty transcription result");
                    }
                }
                catch (Exception e)
                {
                    onError?.Invoke($"Failed to parse response: {e.Message}");
                }
            }
        }

        /// <summary>
        /// JsonUtility fills only public fields of [Serializable] types whose names match the JSON
        /// keys.
        /// </summary>
        [Serializable]
        private class TranscriptionResponse
        {
            public string text;
            public bool success;
        }

        [Serializable]
        private class TranscriptionErrorResponse
        {
            public string error;
            public bool success;
        }
    }
}
