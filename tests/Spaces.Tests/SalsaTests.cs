/*
 * Exercises the lip-sync library's expression controllers, queue, audio analysers and helpers
 * against meshes, bones, sprites, materials, animators and events built in place. A controller is
 * driven by calling GetNewDelta to take its starting value, then SetLerp with a 0..1 position and
 * a flag that is true during ON and false during OFF. The queue makes the same calls over time,
 * following an Expression's durations. The helpers build a face mesh whose shape indices follow
 * the given names, sprite frames, a Lipsync component, and an Expression named AA whose components
 * and controllerVars pair up by index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CrazyMinnow.SALSA;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Spaces.Tests
{
    public class SalsaTests : EngineTest
    {
        static SkinnedMeshRenderer Face(params string[] shapes)
        {
            var smr = new GameObject("face").AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = new Mesh();
            smr.sharedMesh.AddBlendShapes(shapes);
            return smr;
        }

        /// <summary>
        /// Each sprite has its own 1×1 texture, so frames are told apart by reference.
        /// </summary>
        static Sprite[] Sprites(int n) => Enumerable.Range(0, n).Select(_ => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero)).ToArray();

        /// <summary>
        /// A OneWay Lipsync component named c that eases with CubicOut unless told otherwise. Its
        /// ON, hold and OFF durations default to 0.2 s, 0 s and 0.2 s.
        /// </summary>
        static ExpressionComponent Component(ExpressionComponent.ControlType type, float on = 0.2f, float hold = 0f, float off = 0.2f,
            LerpEasings.EasingType easing = LerpEasings.EasingType.CubicOut) =>
            new ExpressionComponent("c", on, hold, off, ExpressionComponent.ExpressionType.Lipsync, easing, ExpressionComponent.ExpressionHandler.OneWay) { controlType = type };

        static Expression Expression(ExpressionComponent component, InspectorControllerHelperData vars)
        {
            var e = new Expression { name = "AA" };
            e.components.Add(component);
            e.controllerVars.Add(vars);
            return e;
        }

        [Fact] // from Host: the expression's ShapeController at frac 0.5, driven by the queue
        public void HostShapeExpressionEasesToTheFracWeightAndBack()
        {
            // The samples fall at 0.06 s, 0.2 s, 0.8 s and 1.0 s. After the 0.2 s ON and the 0.5 s
            // hold, OFF runs from 0.7 s to 0.9 s, so 0.8 s is its midpoint and 1.0 s is past its
            // end. The first sample is 40 × 0.2061.
            var output = Host(@"
asset mesh Mesh
call mesh.AddBlendShapes jawOpen
call mesh.AddBlendShapes mouthSmile
new face SkinnedMeshRenderer QueueProcessor
set face.SkinnedMeshRenderer.sharedMesh mesh
asset smile Expression
set smile.components {""name"":""lips"",""controlType"":""Shape"",""durationOn"":0.2,""durationHold"":0.5,""durationOff"":0.2,""easing"":""SineInOut""}
set smile.controllerVars {""blendIndex"":1,""maxShape"":0.8}
set smile.controllerVars.0.smr face
call SalsaUtil.RuntimeUpdateExpressionController smile
call smile.components.0.controller.SetFrac 0.5
call face.QueueProcessor.Enqueue smile
wait 0.06
call face.SkinnedMeshRenderer.GetBlendShapeWeight 1
wait 0.14
call face.SkinnedMeshRenderer.GetBlendShapeWeight 1
wait 0.6
call face.SkinnedMeshRenderer.GetBlendShapeWeight 1
wait 0.2
call face.SkinnedMeshRenderer.GetBlendShapeWeight 1
");
            // 40 = 0.8 max at frac 0.5, on the 0..100 weight scale; SineInOut at 30% of ON is 0.2061; at 50% of OFF 0.5.
            var weights = output.Split('\n').Where(l => l.StartsWith("face.SkinnedMeshRenderer.GetBlendShapeWeight -> ")).Select(l => l.Trim().Split(' ').Last());
            Assert.Equal(new[] { "8.2443", "40", "20", "0" }, weights);
        }

        [Fact]
        public void ShapeControllerWritesTheFracWeightAndSpotsOutsideWrites()
        {
            var smr = Face("a", "b", "c");
            // The controller drives shape 2 with a 0..0.8 range at frac 0.5. SetLerp(1) during ON
            // writes 0.8 × 0.5 × 100 = 40, and a write the controller made itself does not count
            // as dirty.
            var c = new ShapeController(smr, 2, 0f, 0.8f, 0.5f);
            Assert.Equal(0f, c.GetNewDelta(true, false));
            c.SetLerp(1f, true);
            Assert.Equal(40f, smr.GetBlendShapeWeight(2), 4);
            Assert.False(c.HasDirtyInfluence());

            // A weight set from outside, 42 instead of 40, marks the controller dirty.
            smr.SetBlendShapeWeight(2, 42f);
            Assert.True(c.HasDirtyInfluence());
            // The outside 0.42 becomes the off state: OFF now lerps from it, until GetMinExtent restores 0.
            c.ProcessInfluence(true, 0f);
            Assert.Equal(42f, smr.GetBlendShapeWeight(2), 4);
            Assert.True(c.GetInfluenceStatus());
            Assert.Equal(0f, c.GetMinExtent());
            Assert.False(c.GetInfluenceStatus());

            // Persistent mode resumes from the last value written, otherwise from the live weight.
            smr.SetBlendShapeWeight(2, 10f);
            // In persistent mode, SetLerp(1) during OFF returns to the 42 it last wrote, although
            // the live weight was reset to 10.
            c.GetNewDelta(false, true);
            c.SetLerp(1f, false);
            Assert.Equal(42f, smr.GetBlendShapeWeight(2), 4);
            smr.SetBlendShapeWeight(2, 10f);
            // Without persistence, OFF starts from the live weight of 10, and SetLerp(0.5) lands
            // halfway to the minimum of 0, giving 5.
            c.GetNewDelta(false, false);
            c.SetLerp(0.5f, false);
            Assert.Equal(5f, smr.GetBlendShapeWeight(2), 4);
        }

        [Fact]
        public void BoneControllerMovesOnlyItsChannelsAndTakesAnOutsidePoseAsRest()
        {
            var bone = new GameObject("jaw").transform;
            bone.localScale = new Vector3(2, 2, 2);
            var max = new TformBase(new Vector3(0, 2, 0), Quaternion.Euler(30, 0, 0), Vector3.one);
            // Only position is driven, at frac 0.5. At lerp 0.5 the y offset is 2 × 0.5 × 0.5 =
            // 0.5. Rotation stays identity, and the scale of 2 is left alone even though the max
            // scale is 1.
            var c = new BoneController(bone, new TformBase(), max, true, false, false, frac: 0.5f);
            c.GetNewDelta(true, false);
            c.SetLerp(0.5f, true);
            Assert.Equal(new Vector3(0, 0.5f, 0), bone.localPosition);
            Assert.Equal(Quaternion.identity, bone.localRotation);
            Assert.Equal(new Vector3(2, 2, 2), bone.localScale);
            Assert.False(c.HasDirtyInfluence());

            // Moving the bone to y 3 from outside marks it dirty, and after influence processing
            // the controller keeps y 3 as its rest.
            bone.localPosition = new Vector3(0, 3, 0);
            Assert.True(c.HasDirtyInfluence());
            c.GetNewDelta(false, false);
            c.ProcessInfluence(true, 0f);
            Assert.Equal(new Vector3(0, 3, 0), bone.localPosition);

            // A default (all-zero) rotation counts as identity: with rotation driven, OFF from 30° goes back to 0°.
            var rot = new BoneController(bone, new TformBase(), max, false, true, false);
            rot.GetNewDelta(true, false);
            rot.SetLerp(1f, true);
            Assert.Equal(30f, bone.localEulerAngles.x, 2);
            rot.GetNewDelta(false, false);
            rot.SetLerp(0f, false);
            Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, bone.localRotation), 1);

            // Offset with follow: the target is the live bone plus the min→max step.
            var follow = new BoneController(bone, new TformBase(Vector3.zero, Quaternion.identity, Vector3.one),
                new TformBase(new Vector3(0, 0.5f, 0), Quaternion.identity, Vector3.one), true, false, false, useOffset: true);
            // The rotation-only controller left y at 3, so the live 3 plus the 0.5 step gives 3.5.
            follow.GetNewDelta(true, false);
            follow.SetLerp(1f, true);
            Assert.Equal(3.5f, bone.localPosition.y, 4);
        }

        [Fact]
        public void UmaControllerDrivesItsPoseAndReportsAGoneProxy()
        {
            // The proxy holds 36 poses and reports -1 for an unknown name; jawOpen_Close resolves
            // to pose 6.
            var proxy = new GameObject("uma").AddComponent<UmaUepProxy>();
            Assert.Equal(36, proxy.Poses.Length);
            Assert.Equal(-1, proxy.GetPoseIndex("nope"));
            var c = new UmaController(proxy, proxy.GetPoseIndex("jawOpen_Close"), 1f, 0.6f);
            // With amount 1 and frac 0.6, lerp 0.5 writes 0.3 and flags the pose dirty. A later
            // outside LooseSetPose shows up as dirty influence.
            c.GetNewDelta(true, false);
            c.SetLerp(0.5f, true);
            Assert.Equal(0.3f, proxy.Poses[6].amount, 4);
            Assert.True(proxy.Poses[6].isDirty);
            proxy.LooseSetPose(6, 0.9f);
            Assert.True(c.HasDirtyInfluence());

            // Once the destroy takes effect on the next step, the controller reports itself
            // invalid.
            Object.Destroy(proxy);
            Engine.Step();
            Assert.True(c.HasInvalidController());
        }

        [Fact] // the queue eases a persistent bone expression after its delay and keeps it on
        public void QueueRunsDelayAndCubicOutAndLeavesAPersistentExpressionOn()
        {
            var bone = new GameObject("brow").transform;
            var vars = new InspectorControllerHelperData { bone = bone, endTform = new TformBase(new Vector3(0, 1, 0), Quaternion.identity, Vector3.one), fracPos = true };
            var comp = Component(ExpressionComponent.ControlType.Bone, on: 0.2f);
            comp.durationDelay = 0.1f;
            comp.isPersistent = true;
            var exp = Expression(comp, vars);
            // The controller is built from the helper data before the expression is queued.
            SalsaUtil.RuntimeUpdateExpressionController(exp);
            var queue = new GameObject("q").AddComponent<QueueProcessor>();
            queue.Enqueue(exp);

            // Nothing moves during the 0.1 s delay; 0.1 s later, ON is half done.
            Engine.Wait(0.1f);
            Assert.Equal(0f, bone.localPosition.y);
            Engine.Wait(0.1f);
            Assert.Equal(0.875f, bone.localPosition.y, 3); // CubicOut at half of ON
            // The component's 0 s hold and 0.2 s OFF would have ended well within this second, yet
            // the persistent expression keeps the bone at 1.
            Engine.Wait(1f);
            Assert.Equal(1f, bone.localPosition.y, 4);
            bone.localPosition = Vector3.zero; // the finished item no longer drives the bone
            Engine.Step();
            Assert.Equal(0f, bone.localPosition.y);
        }

        [Fact]
        public void FlipBooksPickTheFrameForTheLerperAndRestOnTheFirstOrNone()
        {
            var sr = new GameObject("mouth").AddComponent<SpriteRenderer>();
            var frames = Sprites(4);
            var vars = new InspectorControllerHelperData { spriteRenderer = sr, sprites = frames.ToList() };
            var exp = Expression(Component(ExpressionComponent.ControlType.Sprite), vars);
            SalsaUtil.RuntimeUpdateExpressionController(exp);
            // Four frames span lerp 0..1: 0.6 shows frame 2 and 1 shows the last frame. OFF at 0
            // rests on frame 0 with a stored delta of 0.
            var c = exp.components[0].controller;
            c.SetLerp(0.6f, true);
            Assert.Same(frames[2], sr.sprite);
            c.SetLerp(1f, true);
            Assert.Same(frames[3], sr.sprite);
            c.SetLerp(0f, false);
            Assert.Same(frames[0], sr.sprite);
            Assert.Equal(0f, c.GetPreviousDeltaData().floatData);

            var image = new GameObject("img").AddComponent<Image>();
            // With isRestNull, the rest state clears the image's sprite instead of showing frame
            // 0.
            var ugui = new UguiController(image, frames, default, isRestNull: true);
            ugui.SetLerp(0.3f, true);
            Assert.Same(frames[1], image.sprite);
            ugui.SetLerp(0f, false);
            Assert.Null(image.sprite);
        }

        [Fact]
        public void MaterialAndTextureFlipBooksSwapTheSlotTheyOwn()
        {
            var mr = new GameObject("eye").AddComponent<MeshRenderer>();
            var mats = new[] { new Material((Shader)null), new Material((Shader)null), new Material((Shader)null) };
            mr.sharedMaterials = new[] { mats[0], mats[1] };
            // The controller cycles the renderer's first material slot through its own list. At
            // 0.5 of two materials, slot 0 becomes mats[2] while slot 1 keeps mats[1].
            var mc = new MaterialController(mr, new[] { mats[1], mats[2] }, default);
            mc.SetLerp(0.5f, true);
            Assert.Same(mats[2], mr.sharedMaterial);
            Assert.Same(mats[1], mr.sharedMaterials[1]);

            var config = new GameObject("cfg").AddComponent<SalsaSettingsConfigurator>();
            try
            {
                // The texture property name comes from the static
                // SalsaSettings.RenderPipelineTextureName, which the configurator sets when it is
                // enabled; the finally block restores _MainTex for later tests.
                config.texturePropertyName = "_BaseMap";
                config.enabled = false;
                config.enabled = true;
                var tex = new Texture[] { new Texture2D(1, 1), new Texture2D(1, 1), new Texture2D(1, 1), new Texture2D(1, 1), new Texture2D(1, 1) };
                // Material slot 1 cycles through five textures. Lerp 0.5 puts tex[2] into _BaseMap
                // and leaves _MainTex empty, and OFF at 0 rests on tex[0].
                var tc = new TextureController(mr, 1, tex, default);
                tc.SetLerp(0.5f, true);
                Assert.Same(tex[2], mats[1].GetTexture("_BaseMap"));
                Assert.Null(mats[1].GetTexture("_MainTex"));
                tc.SetLerp(0f, false);
                Assert.Same(tex[0], mats[1].GetTexture("_BaseMap"));
            }
            finally { SalsaSettings.RenderPipelineTextureName = "_MainTex"; }
            // Destroying the renderer invalidates the material controller.
            Object.DestroyImmediate(mr);
            Assert.True(mc.HasInvalidController());
        }

        [Fact]
        public void EventControllerFiresEachPhaseOnceAndClosesAnOpenPhaseFirst()
        {
            var go = new GameObject("npc");
            var seen = new List<string>();
            EventHandler<EventController.EventControllerNotificationArgs> starting = (s, e) => seen.Add("starting " + e.eventName + " " + ((GameObject)s).name),
                on = (s, e) => seen.Add("on"), ending = (s, e) => seen.Add("ending"), off = (s, e) => seen.Add("off");
            // The events are static, so the finally block removes the handlers to keep them from
            // firing in other tests.
            EventController.AnimationStarting += starting; EventController.AnimationON += on;
            EventController.AnimationEnding += ending; EventController.AnimationOFF += off;
            try
            {
                // Starting fires when ON begins, with the event name and the GameObject as sender.
                // ON fires once when lerp reaches 1, even if 1 repeats. Ending fires when OFF
                // begins, and OFF fires when lerp reaches 0.
                var c = new EventController("blink", go);
                c.SetLerp(0.2f, true);
                c.SetLerp(0.6f, true);
                c.SetLerp(1f, true);
                c.SetLerp(1f, true);
                c.SetLerp(0.5f, false);
                c.SetLerp(0f, false);
                Assert.Equal(new[] { "starting blink npc", "on", "ending", "off" }, seen);

                seen.Clear();
                c.SetLerp(0.4f, true);
                c.SetLerp(0.7f, false); // ON never reached 1: it is closed before OFF starts
                c.SetLerp(0.3f, true);  // and OFF is closed before ON starts again
                Assert.Equal(new[] { "starting blink npc", "on", "ending", "off", "starting blink npc" }, seen);
                // An empty event name makes the controller invalid.
                Assert.True(new EventController("", go).HasInvalidController());
            }
            finally
            {
                EventController.AnimationStarting -= starting; EventController.AnimationON -= on;
                EventController.AnimationEnding -= ending; EventController.AnimationOFF -= off;
            }
        }

        [Fact]
        public void AnimatorControllerSetsEachParameterTypeAtItsPhase()
        {
            var animator = new GameObject("body").AddComponent<Animator>();
            AnimatorController Param(string name, AnimatorControllerParameterType type, int index, bool bi = false) =>
                new AnimatorController(animator, new AnimatorControllerParameter { name = name, type = type }, index, bi);

            var smile = Param("Smile", AnimatorControllerParameterType.Float, 5);
            // Float: frac 0.8 at lerp 0.5 sets 0.4.
            smile.SetFrac(0.8f);
            smile.SetLerp(0.5f, true);
            Assert.Equal(0.4f, animator.GetFloat("Smile"), 4);
            Assert.Equal(SalsaUtil.GetSignedID(animator.GetInstanceID() * 10000, 2005), smile.GetID());

            var talk = Param("Talk", AnimatorControllerParameterType.Bool, 0);
            // Bool: true as soon as ON runs, and false once OFF runs, even at 0.9.
            talk.SetLerp(0.1f, true);
            Assert.True(animator.GetBool("Talk"));
            talk.SetLerp(0.9f, false);
            Assert.False(animator.GetBool("Talk"));

            var step = Param("Step", AnimatorControllerParameterType.Int, 1);
            var ints = new List<int>();
            // Int: 0 until ON reaches 1, then 1 until OFF reaches 0.
            foreach (var (l, a) in new[] { (0.3f, true), (1f, true), (0.5f, false), (0f, false) }) { step.SetLerp(l, a); ints.Add(animator.GetInteger("Step")); }
            Assert.Equal(new[] { 0, 1, 1, 0 }, ints);

            var wave = Param("Wave", AnimatorControllerParameterType.Trigger, 2, bi: true);
            var set = new List<bool>();
            // A bidirectional trigger is set when ON starts and again when OFF starts, and cleared
            // when each phase reaches its end.
            foreach (var (l, a) in new[] { (0.3f, true), (1f, true), (0.5f, false), (0f, false) }) { wave.SetLerp(l, a); set.Add(animator.IsTriggerSet("Wave")); }
            Assert.Equal(new[] { true, false, true, false }, set);
        }

        [Fact]
        public void RuntimeUpdateBuildsEachControllerFromItsInspectorData()
        {
            var smr = Face("a", "b", "c", "d");
            var animator = new GameObject("anim").AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController();
            animator.runtimeAnimatorController.declaredParameters.Add(new AnimatorControllerParameter { name = "Smile", type = AnimatorControllerParameterType.Float });
            // Component 0 is a Shape at blend index 3. Component 1 is an Animator whose blendIndex
            // 0 selects the animator's first declared parameter. Component 2 has an unknown
            // control type.
            var exp = Expression(Component(ExpressionComponent.ControlType.Shape), new InspectorControllerHelperData { smr = smr, blendIndex = 3, maxShape = 1f });
            exp.components.Add(Component(ExpressionComponent.ControlType.Animator));
            exp.controllerVars.Add(new InspectorControllerHelperData { animator = animator, blendIndex = 0 });
            exp.components.Add(Component((ExpressionComponent.ControlType)99));
            exp.controllerVars.Add(new InspectorControllerHelperData());

            SalsaUtil.RuntimeUpdateExpressionController(exp);

            var shape = Assert.IsType<ShapeController>(exp.components[0].controller);
            // A shape controller's ID combines the renderer's instance ID times 1000 with the
            // blend index.
            Assert.Equal(SalsaUtil.GetSignedID(smr.GetInstanceID() * 1000, 3), shape.GetID());
            Assert.Equal("Smile", Assert.IsType<AnimatorController>(exp.components[1].controller).animatorParameter.name);
            // The unknown type leaves its component without a controller and logs one line naming
            // the expression and the component index.
            Assert.Null(exp.components[2].controller);
            Assert.Equal(new[] { "no controller type found. AA component #2" }, Logs);
        }

        [Fact]
        public void LipsyncTemplateAndInvalidComponentCheck()
        {
            // With null helper data, the template still holds one component and one controllerVars
            // entry, timed at 0.08 s on, no hold and 0.06 s off.
            var lips = new LipsyncExpression("AA", (InspectorControllerHelperData)null, 0.5f);
            var comp = Assert.Single(lips.expData.components);
            Assert.Equal(("component 0", 0.08f, 0f, 0.06f, LerpEasings.EasingType.CubicOut, ExpressionComponent.ExpressionHandler.OneWay),
                (comp.name, comp.durationOn, comp.durationHold, comp.durationOff, comp.easing, comp.expressionHandler));
            Assert.Single(lips.expData.controllerVars);

            var go = new GameObject("go");
            // Before any controller is built, the check reports false.
            Assert.False(SalsaUtil.CheckForInvalidComponent(go, "X", lips.expData, 0, true));
            var smr = Face("mouth");
            lips.expData.controllerVars[0].smr = smr;
            SalsaUtil.RuntimeUpdateExpressionController(lips.expData);
            // A queued item is a snapshot of the settings but shares the controller.
            var item = new QueueData(comp, 0f, 0f, true, 1);
            comp.durationOn = 1f;
            Assert.Equal(0.08f, item.queueExpressionComponent.durationOn);
            Assert.Same(comp.controller, item.queueExpressionComponent.controller);

            // Destroying the mesh invalidates the controller: the check returns true and warns
            // with the object, expression and component names. With the last argument false, it
            // returns true without logging again.
            Object.DestroyImmediate(smr);
            Assert.True(SalsaUtil.CheckForInvalidComponent(go, "X", lips.expData, 0, true));
            Assert.Equal(new[] { "Warning: X: The controller for ('go'::AA::component 0) is missing. Ensure you have not deleted it with another script or process." }, Logs);
            Assert.True(SalsaUtil.CheckForInvalidComponent(go, "X", lips.expData, 0, false));
            Assert.Single(Logs);
        }

        [Fact] // amplitude of a stereo clip made here, left channel only
        public void AnalysersReadTheFirstChannelOfAClipAndKeepRunningTotals()
        {
            // Four frames of two interleaved channels. The left channel reads 0.1, -0.6, 0.3, 0,
            // so CalcSimple returns its peak of 0.3 and the Abs variant its largest magnitude of
            // 0.6.
            var clip = AudioClip.Create("voice", 4, 2, 8000, false);
            clip.SetData(new[] { 0.1f, 0.9f, -0.6f, 0.8f, 0.3f, 0.95f, 0f, 0f }, 0);
            var data = new float[8];
            clip.GetData(data, 0);
            Assert.Equal(0.3f, SalsaAudioAnalyzer.CalcSimple(2, data));
            Assert.Equal(0.6f, SalsaAudioAnalyzer.SalsaLssCalcSimpleAbs(2, data));
            // An all-negative buffer yields 0.
            Assert.Equal(0f, SalsaAudioAnalyzer.CalcSimple(1, new[] { -0.5f, -0.2f }));

            // _dataSum and _dataCount are static running totals, so each part sets its own to 0
            // first.
            SalsaAudioAnalyzer._dataSum = 0f;
            var quarter = Enumerable.Repeat(0.25f, 8).ToArray();
            Assert.Equal(0f, SalsaAudioAnalyzer.CalcSumThreshold(1, quarter)); // 2.0 is not above 2.0
            Assert.Equal(0.25f, SalsaAudioAnalyzer.CalcSumThreshold(1, quarter)); // the sum is never reset

            SalsaAudioAnalyzer._dataCount = 0;
            // The count carries over between calls: the eleven samples return 0, and the next call
            // returns its single sample made positive, 0.2.
            Assert.Equal(0f, SalsaAudioAnalyzer.CalcSampleThreshold(1, new[] { 0.5f, 0f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }));
            Assert.Equal(0.2f, SalsaAudioAnalyzer.CalcSampleThreshold(1, new[] { -0.2f }));
        }

        [Fact]
        public void UtilitiesScaleColourIdsAndPoseSnapBack()
        {
            // Values outside the source range clamp to the target bound, so 15 in 0..10 gives 100.
            Assert.Equal(50f, SalsaUtil.ScaleRange(5, 0, 10, 0, 100));
            Assert.Equal(100f, SalsaUtil.ScaleRange(15, 0, 10, 0, 100));
            Assert.Equal(6f, SalsaUtil.ScaleRange(2, 0, 10, -10, 10), 4); // -6, made positive
            // GetSignedID adds the index to the base's magnitude and keeps the base's sign: -3 and
            // 10 give -13.
            Assert.Equal(-13, SalsaUtil.GetSignedID(-3, 10));
            Assert.Equal(13, SalsaUtil.GetSignedID(3, 10));
            // Byte channels are divided by 255, so 128 becomes about 0.502; alpha is 1.
            var color = SalsaUtil.ConvertColor(255, 128, 0);
            Assert.Equal((1f, 0.502f, 0f, 1f), (color.r, (float)Math.Round(color.g, 3), color.b, color.a));

            // A null renderer or animator gives an empty list; shape names come back in mesh
            // order.
            Assert.Empty(SalsaUtil.GetBlendShapes(null));
            Assert.Equal(new[] { "blink", "smile" }, SalsaUtil.GetBlendShapes(Face("blink", "smile")));
            Assert.Empty(SalsaUtil.GetAnimatorParameters(null));

            var bone = new GameObject("b").transform;
            bone.localPosition = new Vector3(1, 2, 3);
            // AnimCancel records the bone's local pose when it is created. Overwrite writes that
            // pose back, undoing both the moved position and the 90° turn.
            var cancel = new AnimCancel(bone);
            bone.localPosition = Vector3.zero;
            bone.localRotation = Quaternion.Euler(0, 90, 0);
            cancel.Overwrite();
            Assert.Equal(new Vector3(1, 2, 3), bone.localPosition);
            Assert.Equal(Quaternion.identity, bone.localRotation);
        }

        [Fact]
        public void SuiteVersionIsReadFromTheEditorFileWhenPresent()
        {
            // With no version file, the suite version reads not-configured.
            Assert.Equal("not-configured", SalsaUtil.SuiteVersion);
            // The file is written under Application.dataPath and deleted in finally. Its text,
            // trailing newline included, is read as major, minor, patch and internal numbers.
            string path = Application.dataPath + "/Plugins/Crazy Minnow Studio/SALSA LipSync/Editor/version.txt";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "2.5.14.108\n");
            try
            {
                Assert.Equal((2, 5, 14, 108), (SalsaUtil.VersionMajor, SalsaUtil.VersionMinor, SalsaUtil.VersionPatch, SalsaUtil.VersionInternal));
                Assert.Equal("2.5.14.108", SalsaUtil.SuiteVersion);
                Assert.True(SalsaUtil.IsVersionGreaterThan(2, 4));
            }
            finally { File.Delete(path); }
        }
    }
}
