/*
 * Adds rail feedback to a Pullable whose ConfigurableJoint slides along local X. Awake records the
 * rest position and the far end one linearLimit.limit away. While grabbed, GrabbedUpdate ticks the
 * controller every hapticStepDistance of travel and plays a clip near either end.
 */
using UnityEngine;

namespace Pritatec
{
    public class PullableRail : Pullable
    {
        public ConfigurableJoint configurableJoint;

        [Header("Haptic Settings")]
        public float hapticStepDistance = 0.01f;
        public ushort hapticStepPulse = 500;
        public ushort hapticEndPulse = 1500;

        
        private Vector3 lastPulsePos;
        private Vector3 startPos;
        private Vector3 endPos;

        public AudioClip InsideHitAudioClip;
        public AudioClip OutsideHitAudioClip;
        
        protected override void Awake()
        {
            base.Awake();
            startPos = configurableJoint.transform.localPosition;
            endPos = startPos + configurableJoint.linearLimit.limit * Vector3.right;
        }

        public override void GrabbedUpdate()
        {
            if (getsPulled)
            {
                float deltaPos = Vector3.Distance(configurableJoint.transform.localPosition, lastPulsePos);
                // lastPulsePos starts at the zero vector. After that, a tick fires each time the
                // joint has moved more than hapticStepDistance (0.01 by default) from the last
                // tick.
                if (deltaPos > hapticStepDistance)
                {
                    if (interactor != null)
                    {
                        interactor.TriggerHapticPulse(hapticStepPulse, 0f);
                    }
                    
                    lastPulsePos = configurableJoint.transform.localPosition;
                }
                
                // Being within 10% of the travel from an end counts as a hit. For example, a limit
                // of 0.5 gives a 0.05 zone. The start zone is checked first.
                if (Vector3.Distance(startPos, configurableJoint.transform.localPosition) / configurableJoint.linearLimit.limit < 0.1f)
                {
                    PlayAudioClip(InsideHitAudioClip);
                }
                else if (Vector3.Distance(endPos, configurableJoint.transform.localPosition) / configurableJoint.linearLimit.limit < 0.1f)
                {
                    PlayAudioClip(OutsideHitAudioClip);
                }
            }
        }

        private void PlayAudioClip(AudioClip clip)
        {
            // Returning while the source is playing keeps the per-frame checks from restarting the
            // clip. The random pitch of 0.9–1.1 varies repeated hits.
            if (clip == null || audioSource == null || audioSource.isPlaying) return;
            audioSource.clip = clip;
            audioSource.pitch = Random.Range(0.9f, 1.1f);
            audioSource.Play();
        }
    }
}
