/*
 * Asset holding one text-to-speech voice configuration: a provider selector and a separate group
 * of settings for each of the three TTSProvider values. It carries data only; nothing in this
 * class reads or applies it.
 */
using OpenAI.Audio; 
using ElevenLabs.Voices;
using UnityEngine;

namespace Melritec.TTS
{
    [CreateAssetMenu(fileName = "NewVoiceProfile", menuName = "Melritec/TTS/VoiceProfile", order = 1)]
    public class VoiceProfile : ScriptableObject
    {
        public enum TTSProvider
        {
            OpenAI,
            ElevenLabs,
            Google
        }

        /// <summary>
        /// Three-state setting, also stored per clip by SpeechClip.
        /// </summary>
        public enum ProvideTextNormalization
        {
            auto,
            on,
            off
        }

        public TTSProvider provider;

        // OpenAI Voices
        public OpenAI.Audio.SpeechVoice openAIVoice;

        // ElevenLabs Voices
        public ElevenLabs.Voices.Voice elevenLabsVoice;
        /// <summary>
        /// Header only groups these fields under a heading in the inspector.
        /// </summary>
        [Header("Settings")]
        public int pitch;
        public float Style;
        public int seed = 53227;
        public float SimilarityBoost = 0.693f;
        public float Stability = 0.7f;
        public bool SpeakerBoost = true;
        public ProvideTextNormalization provideTextNormalization;

        // Google Voices
        public string googleVoice = "de-DE-Wavenet-C";
        public float speakingRate = 1.1f;
        public string languageCode = "de-DE";
    }


}
