/*
 * Asset describing one speech item: a voice profile, two multiline text fields and an audio clip.
 * It also has links to the previous and next clips plus their texts, so items can form a chain in
 * either direction.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;
using static Melritec.TTS.VoiceProfile;

namespace Melritec.TTS
{
    [Serializable]
    [CreateAssetMenu(fileName = "NewSpeechClip", menuName = "Melritec/TTS/SpeechClip")]
    public class SpeechClip : ScriptableObject
    {
        public VoiceProfile voiceProfile;

        [TextArea]
        public string text;
        [TextArea]
        public string spokenText;
        public AudioClip audioClip;

        public SpeechClip previousSpeechClip;
        public SpeechClip nextSpeechClip;

        public string previousText;
        public string nextText;

        /// <summary>
        /// The fields from here on repeat VoiceProfile's voice settings, with the same default
        /// values.
        /// </summary>
        public bool overwriteVoiceSettings;
        public float Style;
        public int seed = 53227;
        public float SimilarityBoost = 0.693f;
        public float Stability = 0.7f;
        public bool SpeakerBoost = true;
        public VoiceProfile.ProvideTextNormalization provideTextNormalization;
    }
}
