using System;
using System.Collections.Generic;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// The user-facing texts of the Clara UI, by key. German is built in; a host can put a
    /// translated table in place with SetStrings, which raises OnStringsChanged so open panels
    /// re-apply their labels. An unknown key is returned as it is.
    /// </summary>
    public static class ClaraStrings
    {
        private static readonly Dictionary<string, string> German = new Dictionary<string, string>
        {
            ["Clara.Chat.Welcome"] = "Hallo, ich bin Clara. Wie kann ich dir helfen?",
            ["Clara.Chat.NoAiService"] = "Ich kann gerade nicht antworten, der KI-Dienst ist nicht verfügbar.",
            ["Clara.Chat.You"] = "Du",
            ["Clara.Tagline"] = "Deine KI-Assistentin",
            ["Clara.Mode.Public"] = "Öffentlich",
            ["Clara.Mode.Private"] = "Privat",
            ["Clara.Mic.NoneAvailable"] = "Kein Mikrofon verfügbar.",
            ["Clara.Mic.NoneDetected"] = "Kein Mikrofon erkannt.",
            ["Clara.Mic.NoAudio"] = "Es wurde kein Ton aufgenommen.",
            ["Clara.Mic.WarmupTimeout"] = "Das Mikrofon liefert keinen Ton.",
            ["Clara.Stt.NoSpeech"] = "Es wurde keine Sprache erkannt.",
            ["Clara.Stt.NotRecognized"] = "Die Aufnahme konnte nicht verstanden werden.",
            ["Clara.Stt.Recording"] = "Aufnahme",
            ["Clara.Stt.Transcribing"] = "Wird in Text umgewandelt …",
            ["Clara.Error.AI"] = "Entschuldigung, das hat nicht geklappt: {0}",
            ["Clara.Error.Stt"] = "Die Spracheingabe hat nicht geklappt: {0}",
            ["Clara.Limit.User"] = "Du hast dein Nutzungslimit erreicht.",
            ["Clara.Limit.Client"] = "Das Nutzungslimit dieser Anwendung ist erreicht.",
            ["Clara.Limit.Voice"] = "Spracheingabe:",
            ["Clara.Limit.RetryIn"] = "Versuche es in {0} wieder.",
            ["Clara.Time.Minutes"] = "{0} Min.",
            ["Clara.Time.Hours"] = "{0} Std.",
        };

        private static IDictionary<string, string> current = German;

        public static event Action OnStringsChanged;

        public static string Get(string key)
        {
            if (key != null && current.TryGetValue(key, out var text))
                return text;
            if (key != null && German.TryGetValue(key, out text))
                return text;
            return key;
        }

        /// <summary>Uses the given table (keys missing from it keep the German text); null goes back to German.</summary>
        public static void SetStrings(IDictionary<string, string> table)
        {
            current = table ?? German;
            OnStringsChanged?.Invoke();
        }
    }
}
