/*
 * Checks the binders that turn an NPC's per-rig config into SALSA components: SalsaLipSyncBinder
 * builds a Salsa and a silence analyzer from a LipSyncConfig and AudioSource, and SalsaBlinkBinder
 * builds an Eyes component from an EyesConfig. Helpers build the rig from child skinned mesh
 * renderers with named blend shapes, viseme and jaw-bone bindings and a synthetic tone. Each rig
 * is created between Engine.BeginLoad and Engine.EndLoad and stepped once before anything is
 * asserted. Play then drives real audio through the result and records how far each shape opens.
 */
using System.Collections.Generic;
using System.Linq;
using CrazyMinnow.SALSA;
using Melritec.Spaces.SDK.NPC;
using Melritec.Spaces.SDK.NPC.Salsa;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 014 with 013's configs: lip sync and blinking wired onto an NPC from its per-rig mapping.</summary>
    public class SpacesSDKNPCSalsaTests : EngineTest
    {
        /// <summary>
        /// Blend shape indices follow the order of shapes, and the tests rely on it: for example,
        /// "Blink_L" is index 3 on the eyes renderer but index 0 on the lashes.
        /// </summary>
        static SkinnedMeshRenderer Renderer(GameObject owner, string name, params string[] shapes)
        {
            var smr = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
            smr.transform.SetParent(owner.transform, false);
            smr.sharedMesh = new Mesh();
            smr.sharedMesh.AddBlendShapes(shapes);
            return smr;
        }

        /// <summary>A tone of this peak as long as the given seconds, at 24 kHz.</summary>
        static AudioClip Tone(float peak, float seconds)
        {
            // One second gives 24000 mono samples; a step of 0.06 radians per sample gives a cycle
            // of about 105 samples, roughly 229 Hz, with an amplitude equal to peak.
            var clip = AudioClip.Create("tone", (int)(24000 * seconds), 1, 24000, false);
            clip.SetData(Enumerable.Range(0, clip.samples).Select(i => peak * Mathf.Sin(i * 0.06f)).ToArray(), 0);
            return clip;
        }

        static VisemeBinding Shape(VisemeShape shape, SkinnedMeshRenderer smr, string name, float max) =>
            new VisemeBinding { shape = shape, renderer = smr, blendshapeName = name, maxShape = max };

        /// <summary>
        /// Only rotation is driven, and the end pose is a pitch about the x axis.
        /// </summary>
        static VisemeBoneBinding Jaw(VisemeShape shape, Transform bone, float pitch) =>
            new VisemeBoneBinding { shape = shape, bone = bone, driveRotation = true, endEulerAngles = new Vector3(pitch, 0, 0) };

        /// <summary>The largest weight each named shape reaches while the clip plays.</summary>
        static Dictionary<string, float> Play(AudioSource source, SkinnedMeshRenderer face, AudioClip clip)
        {
            var widest = new Dictionary<string, float>();
            var names = Enumerable.Range(0, face.sharedMesh.blendShapeCount).Select(face.sharedMesh.GetBlendShapeName).ToList();
            source.clip = clip;
            source.Play();
            // The peak weight of every shape is sampled each frame until the source stops, for at
            // most 5 seconds.
            Engine.StepUntil(() =>
            {
                for (int i = 0; i < names.Count; i++) widest[names[i]] = Mathf.Max(widest.GetValueOrDefault(names[i]), face.GetBlendShapeWeight(i));
                return !source.isPlaying;
            }, 5);
            // The extra half second after playback separates one Play call from the next, since
            // the loud and quiet tones share the same face.
            Engine.Wait(0.5f);
            return widest;
        }

        [Fact]
        public void BinderMapsAmplitudeVisemesOntoTheRigAndTheAudioLevelPicksTheShape()
        {
            Engine.BeginLoad();
            var npc = new GameObject("npc");
            var face = Renderer(npc, "face", "mouthSmall", "mouthOpen", "mouthWide");
            // This preset weight of 50 on mouthWide must read 0 once the binder has run.
            face.SetBlendShapeWeight(2, 50);
            var jaw = new GameObject("jaw").transform;
            jaw.SetParent(npc.transform, false);
            var source = npc.AddComponent<AudioSource>();
            var config = npc.AddComponent<LipSyncConfig>();
            // The config is deliberately out of amplitude order: Medium names a shape the mesh
            // lacks, so its blend shape is skipped with a warning, and MBP is bound to mouthOpen.
            Set(config, "visemes", new List<VisemeBinding>
            {
                Shape(VisemeShape.Large, face, "mouthWide", 1.3f), Shape(VisemeShape.Small, face, "mouthSmall", 0.5f),
                Shape(VisemeShape.Medium, face, "mouthMissing", 1), Shape(VisemeShape.MBP, face, "mouthOpen", 1),
            });
            // Medium still becomes a viseme through its jaw binding, and the Rest binding supplies
            // that bone's starting pitch of 2°.
            Set(config, "boneVisemes", new List<VisemeBoneBinding> { Jaw(VisemeShape.Medium, jaw, 15), Jaw(VisemeShape.Rest, jaw, 2) });
            npc.AddComponent<SalsaLipSyncBinder>();
            Engine.EndLoad();
            Engine.Step();

            var salsa = npc.GetComponent<Salsa>();
            Assert.Equal((source, 0.0875f, 0.015f, 0.75f), (salsa.audioSrc, salsa.audioUpdateDelay, salsa.loCutoff, salsa.hiCutoff));
            Assert.Equal(0f, face.GetBlendShapeWeight(2));
            Assert.Contains("Warning: [SalsaLipSyncBinder] Viseme 'Medium' references blend-shape 'mouthMissing' on 'face', which does not exist. Skipping.", Logs);
            // Amplitude order, whatever the config's order; MBP is not an amplitude class; triggers along the easing curve.
            Assert.Equal(new[] { "Small", "Medium", "Large" }, salsa.visemes.Select(v => v.expData.name));
            Assert.Equal(new[] { 0f, 0.25f, 0.75f }, salsa.visemes.Select(v => (float)System.Math.Round(v.trigger, 3)));
            var medium = salsa.visemes[1].expData;
            Assert.Equal(("Medium_jaw", ExpressionComponent.ControlType.Bone), (medium.components.Single().name, medium.components[0].controlType));
            // The bone starts from its Rest pose.
            Assert.Equal(2f, medium.controllerVars[0].startTform.rot.eulerAngles.x, 3);
            Assert.Equal(15f, medium.controllerVars[0].endTform.rot.eulerAngles.x, 3);
            // Large binds mouthWide at index 2, and its configured maxShape of 1.3 comes out as 1.
            Assert.Equal((2, 1f), (salsa.visemes[2].expData.controllerVars[0].blendIndex, salsa.visemes[2].expData.controllerVars[0].maxShape));
            var silence = npc.GetComponent<SalsaAdvancedDynamicsSilenceAnalyzer>();
            Assert.Equal((salsa, 0.8f, 512), (silence.salsaInstance, silence.silenceThreshold, silence.bufferSize));

            // A loud voice opens the Large shape, a quiet one only the Small shape (up to its 0.5).
            var loud = Play(source, face, Tone(0.9f, 1));
            Assert.Equal((0f, 100f), (loud["mouthSmall"], loud["mouthWide"]));
            var quiet = Play(source, face, Tone(0.08f, 1));
            // Weights run from 0 to 100, so Small's maxShape of 0.5 shows as 50.
            Assert.Equal((50f, 0f), (quiet["mouthSmall"], quiet["mouthWide"]));
            // mouthOpen is bound only through MBP, which is not an amplitude viseme, so no tone
            // moves it.
            Assert.Equal(0f, quiet["mouthOpen"]);
        }

        [Fact]
        public void BinderWithoutConfigOrAudioSourceTurnsItselfOff()
        {
            // bare has neither a config nor an audio source, while mute has a config but no
            // source; both binders end up disabled.
            var bare = Make<SalsaLipSyncBinder>("bare");
            Engine.BeginLoad();
            var mute = new GameObject("mute");
            mute.AddComponent<LipSyncConfig>();
            var binder = mute.AddComponent<SalsaLipSyncBinder>();
            Engine.EndLoad();
            Engine.Step();

            Assert.False(bare.enabled || binder.enabled);
            Assert.Null(mute.GetComponent<Salsa>());
            // The single expected log line shows that bare disables itself without logging
            // anything.
            Assert.Equal(new[] { "Warning: [SalsaLipSyncBinder] 'mute' has a LipSyncConfig but no AudioSource — skipping SALSA setup." }, Logs);
        }

        static (EyesConfig config, SkinnedMeshRenderer eyes, SkinnedMeshRenderer lashes) Eyes(string left, string right)
        {
            Engine.BeginLoad();
            var npc = new GameObject("npc");
            // Blink_L and Blink_R sit at indices 3 and 4 here and at 0 and 1 on the lashes, so
            // mirroring has to match shapes by name, not by index.
            var eyes = Renderer(npc, "eyes", "lookUp", "lookDown", "squint", "Blink_L", "Blink_R");
            var lashes = Renderer(npc, "lashes", "Blink_L", "Blink_R");
            var config = npc.AddComponent<EyesConfig>();
            Set(config, "eyesRenderer", eyes);
            Set(config, "eyelashUpperRenderer", lashes);
            Set(config, "leftUpperBlinkBlendName", left);
            Set(config, "rightUpperBlinkBlendName", right);
            npc.AddComponent<SalsaBlinkBinder>();
            Engine.EndLoad();
            Engine.Step();
            return (config, eyes, lashes);
        }

        [Fact]
        public void BlinkOnTheEyesIsMirroredToTheEyelashes()
        {
            var (config, eyes, lashes) = Eyes("Blink_L", "Blink_R");
            var lids = config.GetComponent<Eyes>().blinklids;

            // Only the eyes renderer carries blink lids; the lashes are not lids of their own.
            Assert.Equal(new[] { (eyes, 3), (eyes, 4) }, lids.Select(l => (l.expData.controllerVars[0].smr, l.expData.controllerVars[0].blendIndex)));
            bool mirrored = true;
            Assert.True(Engine.StepUntil(() =>
            {
                // mirrored stays true only if lashes and eyes agreed on every frame until the left
                // blink fully closed.
                mirrored &= lashes.GetBlendShapeWeight(0) == eyes.GetBlendShapeWeight(3) && lashes.GetBlendShapeWeight(1) == eyes.GetBlendShapeWeight(4);
                return eyes.GetBlendShapeWeight(3) == 100f;
            }, 5));
            Assert.True(mirrored);
            Assert.Equal(100f, lashes.GetBlendShapeWeight(0));
            // A mirror destroyed later is skipped.
            Object.Destroy(lashes.gameObject);
            // Four seconds leaves room for further blinks after the mirror renderer has been
            // destroyed.
            Engine.Wait(4);
            Assert.DoesNotContain(Logs, l => l.StartsWith("Exception"));
        }

        [Fact]
        public void OneNamedLidBlinksAloneAndUnknownNamesDisableBlinking()
        {
            // An empty right-lid name leaves a single lid, on the left blink shape.
            var (config, eyes, lashes) = Eyes("Blink_L", "");
            var lids = config.GetComponent<Eyes>().blinklids;
            Assert.Equal((eyes, 3), (lids.Single().expData.controllerVars[0].smr, lids.Single().expData.controllerVars[0].blendIndex));
            // A manual weight on the unnamed right shape must not reach the lashes, because only
            // configured lids are mirrored.
            eyes.SetBlendShapeWeight(4, 70);
            Engine.Step();
            Assert.Equal(0f, lashes.GetBlendShapeWeight(1));

            // The second rig names shapes that exist on neither renderer, so the binder adds no
            // Eyes component and turns itself off.
            Engine.Reset();
            var (unknown, _, _) = Eyes("blinkLeft", "blinkRight");
            Assert.False(unknown.GetComponent<SalsaBlinkBinder>().enabled);
            Assert.Null(unknown.GetComponent<Eyes>());
            Assert.Contains("Warning: [SalsaBlinkBinder] No resolvable upper-lid blink blendshape on any configured renderer.", Logs);
        }
    }
}
