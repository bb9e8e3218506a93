/*
 * Checks an emote's animation over its lifetime and an emote button's click animation. A shared
 * helper builds an EmoteBehaviour with its image, audio source and three linear lifetime curves,
 * then lifts it to height 1. One test starts the emote and samples it at the middle and just after
 * the end of its life. The other test leaves an emote unstarted, then clicks a button.
 */
using Melritec.Spaces.Emote;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 021: emotes floating over a player and the emote button animation.</summary>
    public class EmoteTests : EngineTest
    {
        /// <summary>
        /// Fields are set between BeginLoad and EndLoad, so they are in place when the behaviour
        /// wakes. The start height of 1 is set after loading, and the second test expects it
        /// unchanged.
        /// </summary>
        static EmoteBehaviour Emote()
        {
            Engine.BeginLoad();
            var emote = new GameObject("emote").AddComponent<EmoteBehaviour>();
            Set(emote, "image", emote.gameObject.AddComponent<Image>());
            Set(emote, "aSource", emote.gameObject.AddComponent<AudioSource>());
            Set(emote, "yPosOverLifetime", AnimationCurve.Linear(0, 0, 1, 2));
            Set(emote, "scaleOverLifetime", AnimationCurve.Linear(0, 1, 1, 0));
            Set(emote, "zRotationOverLifetime", AnimationCurve.Linear(0, 0, 1, 90));
            Engine.EndLoad();
            emote.transform.localPosition = new Vector3(0, 1, 0);
            return emote;
        }

        [Fact]
        public void EmoteRisesShrinksAndTurnsToTheCameraOverItsLifetimeThenGoes()
        {
            // Tagged MainCamera so Camera.main finds it. It stands on the negative z side of the
            // emote, so facing it means forward.z near -1.
            var cam = new GameObject("cam") { tag = "MainCamera" }.AddComponent<Camera>();
            cam.transform.position = new Vector3(0, 2, -5);
            var emote = Emote();
            var smile = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
            var laugh = AudioClip.Create("laugh", 48000, 1, 48000, false);
            Engine.Wait(1f);

            emote.StartEmote(smile, laugh);
            Engine.Wait(2.5f);

            // The expected values are each curve at the middle of its 0..1 range. Scale 1→0 gives
            // 0.5 and z rotation 0→90 gives 45. The rise 0→2 gives 1, which on top of the start
            // height 1 makes 2.
            Assert.Same(smile, emote.GetComponent<Image>().sprite);
            Assert.Equal(0.5f, emote.transform.localScale.x, 1);
            Assert.Equal(2f, emote.transform.localPosition.y, 1);
            Assert.True(emote.transform.forward.z < -0.9f); // faces the camera
            // the spin turns about the emote's own facing direction: 45 degrees about its forward
            Assert.InRange(Vector3.SignedAngle(Vector3.up, emote.transform.up, emote.transform.forward), 44.5f, 46f);
            // 2.5 s plus 2.6 s is 5.1 s after StartEmote, past the end of the life the halfway
            // values imply, so the object is destroyed and compares equal to null.
            Engine.Wait(2.6f);
            Assert.True(emote == null);
        }

        [Fact]
        public void EmoteNeverStartedStaysAndButtonClickPlaysItsAnimation()
        {
            var idle = Emote();
            Engine.Wait(6f);
            Assert.False(idle == null);
            Assert.Equal(new Vector3(0, 1, 0), idle.transform.localPosition);

            Engine.BeginLoad();
            var go = new GameObject("button");
            var button = go.AddComponent<Button>();
            go.AddComponent<Animation>().clip = new AnimationClip { name = "pop", length = 0.5f };
            go.GetComponent<Animation>().playAutomatically = false;
            go.AddComponent<EmoteButtonBehaviour>();
            Engine.EndLoad();
            // playAutomatically is off, so only the click starts the clip.
            Assert.False(go.GetComponent<Animation>().isPlaying);
            button.onClick.Invoke();
            Assert.True(go.GetComponent<Animation>().isPlaying);
        }
    }
}
