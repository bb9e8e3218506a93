/*
 * Animates one spawned emote: StartEmote sets the sprite and sound, records the local position and
 * start time, and plays the audio. Each frame, Update then drives PlayEmote. PlayEmote turns
 * elapsed time into a fraction of the lifetime and samples the scale, height and roll curves,
 * while turning the object toward the main camera. Once that fraction passes 1, the GameObject is
 * destroyed. Emote and EmotesContainer hold sprite, sound and name entries as a list asset with a
 * language code.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces.Emote 
{
    public class EmoteBehaviour : MonoBehaviour
    {
        [SerializeField] private Image image;
        [SerializeField] private AudioSource aSource;
        [Header("Behaviour")]
        [SerializeField] private float lifetime = 5f;
        [SerializeField] private AnimationCurve yPosOverLifetime = new AnimationCurve(); // x: lifetime, y: yPos
        [SerializeField] private AnimationCurve zRotationOverLifetime = new AnimationCurve(); // x: lifetime, y: ZRot
        [SerializeField] private AnimationCurve scaleOverLifetime= new AnimationCurve(); // x: lifetime, y: scale
    
        private Sprite emote;
        private AudioClip aClip;
        private Vector3 startPos = Vector3.zero;
        private float startTime;
        private float evaluationPos;
        
        public void StartEmote(Sprite emote, AudioClip aClip = null) {
            this.emote = emote;
            this.aClip = aClip;
            
            this.image.sprite = this.emote;
            this.aSource.clip = this.aClip;

            this.startPos = transform.localPosition;
            this.startTime = Time.time;
            this.aSource.Play();
        }


        private void Update() {
            // startTime stays 0 until StartEmote runs, so nothing animates before then.
            if (this.startTime > 0) {
                PlayEmote();
            }
        }

        private void PlayEmote() {
            // Fraction of the lifetime elapsed: with lifetime 5, 2.5 seconds after the start gives
            // 0.5.
            evaluationPos = (Time.time - this.startTime) / lifetime;

            if (evaluationPos <= 1) {
                transform.localScale = scaleOverLifetime.Evaluate(evaluationPos) * Vector3.one;
                transform.localPosition = yPosOverLifetime.Evaluate(evaluationPos) * Vector3.up + startPos;
                var mainCam = Camera.main;
                if (mainCam != null) {
                    // LookAt resets the rotation every frame, so the roll below is applied fresh
                    // each time instead of piling up.
                    transform.LookAt(mainCam.transform, Vector3.up); 
                    transform.Rotate(transform.forward,  zRotationOverLifetime.Evaluate(evaluationPos), Space.World);
                }   
            }
            else
            {
                Destroy(this.gameObject);
            }
        }
    }


    [System.Serializable]
    public class Emote 
    {
        public Sprite image;
        public AudioClip sound;
        public string name = "";
    }


    [CreateAssetMenu(fileName = "Emotes Container", menuName = "Spaces/Emote Container", order = 0)]
    public class EmotesContainer : ScriptableObject 
    {
        public string languageCode = "";
        public List<Emote> emotes = new List<Emote>();
    }
}
