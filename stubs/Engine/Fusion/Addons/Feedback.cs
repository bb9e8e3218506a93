// Stand-in for the Fusion feedback addon's Feedback: plays the clip named after an audio type on the object's AudioSource.
using System;
using UnityEngine;

namespace Fusion.Addons.Feedback
{
    public partial class Feedback : MonoBehaviour
    {
        [SerializeField] AudioClip[] clips;

        public void PlayAudioFeeback(string audioType)
        {
            var clip = Array.Find(clips, c => c != null && c.name == audioType);
            if (clip == null) return;
            var source = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
            source.PlayOneShot(clip);
        }
    }
}
