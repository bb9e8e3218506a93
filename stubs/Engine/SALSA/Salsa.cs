// Stand-in for the expression library's lip-sync component: reads its AudioSource's amplitude every pulse and queues the viseme whose trigger it reaches.
using System.Collections.Generic;
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    /// <summary>
    /// Every audioUpdateDelay seconds, while audioSrc plays, the peak of its current output (channel 0) is scaled
    /// from loCutoff..hiCutoff to 0..1; below loCutoff the mouth stays closed. The viseme with the highest trigger
    /// not above that value is queued on queueProcessor once its previous run has reached its OFF phase (a change of
    /// viseme queues at once). The advanced-dynamics settings are held only.
    /// </summary>
    public partial class Salsa : MonoBehaviour
    {
        public AudioSource audioSrc;
        public QueueProcessor queueProcessor;
        public bool useExternalAnalysis;
        public bool autoAdjustAnalysis = true;
        public float audioUpdateDelay = 0.08f;
        public float loCutoff = 0.015f;
        public float hiCutoff = 0.75f;
        public bool useAdvDyn;
        public float advDynPrimaryBias;
        public bool useAdvDynJitter;
        public float advDynJitterAmount;
        public float advDynJitterProb;
        public float advDynSecondaryMix;
        public float emphasizerTrigger;
        public List<LipsyncExpression> visemes = new List<LipsyncExpression>();

        const int SampleWindow = 512;
        [System.NonSerialized] float nextPulse;
        [System.NonSerialized] int lastViseme = -1;
        [System.NonSerialized] float lastQueuedAt;
        [System.NonSerialized] readonly float[] samples = new float[SampleWindow];

        /// <summary>Spreads the triggers over 0..1 along the easing curve, the first viseme at 0.</summary>
        public void DistributeTriggers(LerpEasings.EasingType easing)
        {
            for (int i = 0; i < visemes.Count; i++)
                visemes[i].trigger = LerpEasings.Ease(easing, (float)i / visemes.Count);
        }

        /// <summary>Builds every viseme component's controller from its inspector data.</summary>
        public void UpdateExpressionControllers()
        {
            foreach (var viseme in visemes)
                SalsaUtil.RuntimeUpdateExpressionController(viseme.expData);
        }

        void Update()
        {
            if (useExternalAnalysis || audioSrc == null || queueProcessor == null) return;
            float now = SalsaUtil.GetTime();
            if (now < nextPulse) return;
            nextPulse = now + audioUpdateDelay;

            float peak = 0f;
            if (audioSrc.isPlaying)
            {
                audioSrc.GetOutputData(samples, 0);
                peak = SalsaAudioAnalyzer.SalsaLssCalcSimpleAbs(1, samples);
            }
            if (peak < loCutoff || visemes.Count == 0) { lastViseme = -1; return; }
            float amplitude = Mathf.Clamp01((peak - loCutoff) / Mathf.Max(hiCutoff - loCutoff, 0.0001f));

            int index = 0;
            for (int i = 0; i < visemes.Count; i++)
                if (visemes[i].trigger <= amplitude) index = i;
            if (index == lastViseme && now - lastQueuedAt < OnAndHold(visemes[index].expData)) return;
            queueProcessor.Enqueue(visemes[index].expData);
            lastViseme = index;
            lastQueuedAt = now;
        }

        static float OnAndHold(Expression expression)
        {
            float longest = 0f;
            foreach (var c in expression.components)
                longest = Mathf.Max(longest, c.durationDelay + c.durationOn + c.durationHold);
            return longest;
        }
    }

    /// <summary>The silence add-on's settings; held for the Salsa instance it names.</summary>
    public partial class SalsaAdvancedDynamicsSilenceAnalyzer : MonoBehaviour
    {
        public Salsa salsaInstance;
        public float silenceThreshold;
        public float timingStartPoint;
        public float timingEndVariance;
        public float silenceSampleWeight;
        public int bufferSize;
    }
}
