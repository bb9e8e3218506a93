/*
 * Tests the circuit demo, a sprite push button, presentation effects, sound components and delayed
 * resets. Each scenario builds objects in code or through the scripted CircuitScene, steps the
 * engine, and checks state and logs. The circuit helpers follow one order. Build creates the
 * BoolVar assets, four sockets, the battery and lamp components and four plugs on two cables, then
 * steps once. Close or Short then snap plugs into sockets directly through ExtSnapObject. Button,
 * Dropped and Plug set up components between Engine.BeginLoad and Engine.EndLoad, and Button and
 * Dropped assign private fields with Set.
 */
using System.Collections.Generic;
using Pritatec;
using Spaces.Demo;
using Spaces.SyncVars;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 003: the electrical circuit demo, the sprite push button, presentation effects, sounds, delayed resets.</summary>
    public class DemoTests : EngineTest
    {
        // The README's circuit: a battery and a lamp with two sockets each, two cables of two plugs each, all put in place
        // with the mouse; then the loop is closed, opened, and shorted with one cable.
        internal static readonly string CircuitScene = @"
" + MousePlayer("0,1,-4") + @"
asset plugTag IdentificationTag
asset batteryInPlace BoolVar
set batteryInPlace.defaultValue true
asset isShortCircuit BoolVar
new battery ElectricalSource
new battery/in SnapField BoxCollider
set battery/in.Transform.localPosition -2,0,0
new battery/out SnapField BoxCollider
set battery/out.Transform.localPosition -2,1,0
set battery.ElectricalSource.inputSnapField battery/in
set battery.ElectricalSource.outputSnapField battery/out
set battery.ElectricalSource.batteryInPlace batteryInPlace
set battery.ElectricalSource.isShortCircuit isShortCircuit
new lamp ElectricalConsumer
new lamp/in SnapField BoxCollider
set lamp/in.Transform.localPosition 2,1,0
new lamp/out SnapField BoxCollider
set lamp/out.Transform.localPosition 2,0,0
set lamp.ElectricalConsumer.connection1SnapField lamp/in
set lamp.ElectricalConsumer.connection2SnapField lamp/out
set battery/in.BoxCollider.isTrigger true
set battery/out.BoxCollider.isTrigger true
set lamp/in.BoxCollider.isTrigger true
set lamp/out.BoxCollider.isTrigger true
set battery/in.BoxCollider.size 0.4,0.4,2
set battery/out.BoxCollider.size 0.4,0.4,2
set lamp/in.BoxCollider.size 0.4,0.4,2
set lamp/out.BoxCollider.size 0.4,0.4,2
set battery/in.SnapField.idsThatFit plugTag
set battery/out.SnapField.idsThatFit plugTag
set lamp/in.SnapField.idsThatFit plugTag
set lamp/out.SnapField.idsThatFit plugTag
new cableA
new cableA/a1 BoxCollider Rigidbody Grabbable Snappable ElectricalCable
set cableA/a1.Transform.localPosition -1,1.5,0
new cableA/a2 BoxCollider Rigidbody Grabbable Snappable ElectricalCable
set cableA/a2.Transform.localPosition 1,1.5,0
new cableB
new cableB/b1 BoxCollider Rigidbody Grabbable Snappable ElectricalCable
set cableB/b1.Transform.localPosition 1,-0.5,0
new cableB/b2 BoxCollider Rigidbody Grabbable Snappable ElectricalCable
set cableB/b2.Transform.localPosition -1,-0.5,0
set cableA/a1.layer 8
set cableA/a2.layer 8
set cableB/b1.layer 8
set cableB/b2.layer 8
set cableA/a1.BoxCollider.size 0.2,0.2,0.2
set cableA/a2.BoxCollider.size 0.2,0.2,0.2
set cableB/b1.BoxCollider.size 0.2,0.2,0.2
set cableB/b2.BoxCollider.size 0.2,0.2,0.2
set cableA/a1.Rigidbody.isKinematic true
set cableA/a2.Rigidbody.isKinematic true
set cableB/b1.Rigidbody.isKinematic true
set cableB/b2.Rigidbody.isKinematic true
set cableA/a1.Grabbable.connectedRigidbody cableA/a1
set cableA/a2.Grabbable.connectedRigidbody cableA/a2
set cableB/b1.Grabbable.connectedRigidbody cableB/b1
set cableB/b2.Grabbable.connectedRigidbody cableB/b2
set cableA/a1.Snappable.identificationTags plugTag
set cableA/a2.Snappable.identificationTags plugTag
set cableB/b1.Snappable.identificationTags plugTag
set cableB/b2.Snappable.identificationTags plugTag
new table BoxCollider
set table.Transform.localPosition 0,-1,0
step
click cableA/a1 down
click battery/out up
click cableA/a2 down
click lamp/in up
click cableB/b1 down
click lamp/out up
click cableB/b2 down
click battery/in up
wait 0.2
print isShortCircuit.Value
call lamp.ElectricalConsumer.getIsActive
click cableB/b2 down
click table up
click cableA/a2 down
click battery/in up
wait 0.2
print battery/in.SnapField.snappedObject
print isShortCircuit.Value
";

        [Fact] // through Host: closed loop lights the lamp, one cable across the battery is a short
        public void HostCircuitClosesThroughTheLampThenShorts()
        {
            // The script first plugs cable A from battery out to lamp in and cable B from lamp out
            // to battery in. It then moves B's second plug to the table and A's second plug to
            // battery in, so A alone spans the battery.
            string output = Host(CircuitScene);

            // The checks use positions in the output: the False print comes before the
            // short-circuit log, which comes before the variable's change log.
            int shortFound = output.IndexOf("<color=yellow>Kurzschluss!</color>");
            Assert.True(output.IndexOf("isShortCircuit.Value = False") < shortFound);
            Assert.Contains("lamp.ElectricalConsumer.getIsActive -> True", output);
            Assert.True(shortFound < output.IndexOf("<color=red>isShortCircuit: Value changed to True</color>"));
            // Battery in now holds a2 from cable A.
            Assert.Contains("battery/in.SnapField.snappedObject = a2 (Snappable)", output);
            // The last print, after the short, shows True.
            Assert.EndsWith("isShortCircuit.Value = True" + System.Environment.NewLine, output);
        }

        /// <summary>
        /// Handles to the parts Build creates, so Close, Short and the tests can reach them.
        /// </summary>
        sealed class Circuit
        {
            public SnapField sourceIn, sourceOut, lampIn, lampOut;
            public ElectricalConsumer lamp;
            public Snappable a1, a2, b1, b2;
            public BoolVar battery, shorted;
        }

        /// <summary>
        /// A plug: kinematic so physics does not move it, grabbable through its own body, snappable
        /// and part of a cable.
        /// </summary>
        static Snappable Plug(string name, Transform cable, Vector3 at)
        {
            Engine.BeginLoad();
            var go = new GameObject(name);
            go.transform.SetParent(cable, false);
            // Set as a world position after parenting, so the cable's transform does not offset
            // it.
            go.transform.position = at;
            var body = go.AddComponent<Rigidbody>();
            body.isKinematic = true;
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
            go.AddComponent<Grabbable>().connectedRigidbody = body;
            var plug = go.AddComponent<Snappable>();
            go.AddComponent<ElectricalCable>();
            Engine.EndLoad();
            return plug;
        }

        static SnapField Socket(string name, Vector3 at)
        {
            // Sockets are made with Make and placed at the same points as in the scripted scene.
            var socket = Make<SnapField>(name);
            socket.transform.position = at;
            return socket;
        }

        /// <summary>
        /// batteryInPlace sets the BoolVar's default, so false builds a circuit without a battery.
        /// </summary>
        static Circuit Build(bool batteryInPlace = true)
        {
            var c = new Circuit
            {
                battery = Asset<BoolVar>("batteryInPlace", ("defaultValue", batteryInPlace)),
                shorted = Asset<BoolVar>("isShortCircuit"),
                sourceIn = Socket("sourceIn", new Vector3(-2, 0, 0)),
                sourceOut = Socket("sourceOut", new Vector3(-2, 1, 0)),
                lampIn = Socket("lampIn", new Vector3(2, 1, 0)),
                lampOut = Socket("lampOut", new Vector3(2, 0, 0)),
            };
            Make<ElectricalSource>("battery", ("inputSnapField", c.sourceIn.gameObject), ("outputSnapField", c.sourceOut.gameObject),
                ("batteryInPlace", c.battery), ("isShortCircuit", c.shorted));
            c.lamp = Make<ElectricalConsumer>("lamp", ("connection1SnapField", c.lampIn.gameObject), ("connection2SnapField", c.lampOut.gameObject));
            var cableA = new GameObject("cableA").transform;
            var cableB = new GameObject("cableB").transform;
            c.a1 = Plug("a1", cableA, new Vector3(-1, 2, 0));
            c.a2 = Plug("a2", cableA, new Vector3(1, 2, 0));
            c.b1 = Plug("b1", cableB, new Vector3(1, -1, 0));
            c.b2 = Plug("b2", cableB, new Vector3(-1, -1, 0));
            // One step so the new components start before any plug is snapped.
            Engine.Step(1);
            return c;
        }

        static void Close(Circuit c)
        {
            // Battery out to A to lamp in, lamp out to B to battery in: one loop through the lamp.
            c.sourceOut.ExtSnapObject(c.a1);
            c.lampIn.ExtSnapObject(c.a2);
            c.lampOut.ExtSnapObject(c.b1);
            c.sourceIn.ExtSnapObject(c.b2);
        }

        static void Short(Circuit c)
        {
            // Both ends of cable A sit on the battery's sockets and B is left unused, so the
            // battery is bridged without the lamp.
            c.sourceOut.ExtSnapObject(c.a1);
            c.sourceIn.ExtSnapObject(c.a2);
        }

        [Fact]
        public void ClosedLoopMarksTheLampEveryFrameWithoutAShort()
        {
            var c = Build();
            Close(c);

            // The lamp is checked after every step, since it is expected to be marked active anew
            // each frame.
            for (int i = 0; i < 5; i++)
            {
                Engine.Step(1);
                Assert.True(c.lamp.getIsActive());
            }

            Assert.False(c.shorted.Value);
            // No short-circuit message may appear in the logged messages.
            Assert.DoesNotContain(Logs, l => l.Contains("Kurzschluss"));
        }

        [Fact]
        public void ShortIsReportedOnceHeldWhileItLastsAndReleasedAfterATenthOfASecond()
        {
            var c = Build();
            Short(c);
            // Five steps with the short held, yet the message is logged once.
            Engine.Step(5);
            Assert.True(c.shorted.Value);
            Assert.Single(Logs, "<color=yellow>Kurzschluss!</color>");

            // Unplugging ends the short. The flag is still true one step later and false after
            // 0.12 s, so it is held about a tenth of a second.
            c.sourceIn.ExtReleaseObject();
            Engine.Step(1);
            Assert.True(c.shorted.Value);
            Engine.Wait(0.12f);
            Assert.False(c.shorted.Value);
        }

        [Fact]
        public void NoBatteryOrAnOpenLoopNeverShorts()
        {
            // Without the battery the same bridge is not a short.
            var dead = Build(batteryInPlace: false);
            Short(dead);
            Engine.Step(3);
            Assert.False(dead.shorted.Value);
            // Reset clears the scene so the second circuit is built fresh.
            Engine.Reset();

            var open = Build();
            Close(open);
            // Removing one plug opens the loop: the lamp goes dark and nothing shorts.
            open.lampOut.ExtReleaseObject();
            Engine.Step(3);
            Assert.False(open.shorted.Value);
            Assert.False(open.lamp.getIsActive());
            Assert.DoesNotContain(Logs, l => l.Contains("Kurzschluss"));
        }

        /// <summary>
        /// A button with a touch sprite child, a 0.1 s click sound (4800 samples at 48000 Hz), two
        /// sprites, and highlight and click colours. Extra field values given as pairs are applied
        /// after these defaults, then the button is stepped once.
        /// </summary>
        static VRButtonFixForSpriteChanging Button(params (string, object)[] fields)
        {
            Engine.BeginLoad();
            var go = new GameObject("button");
            go.AddComponent<BoxCollider>();
            go.AddComponent<SpriteRenderer>();
            go.AddComponent<AudioSource>().clip = AudioClip.Create("click", 4800, 1, 48000, false);
            var touch = new GameObject("touch").AddComponent<SpriteRenderer>();
            touch.transform.SetParent(go.transform, false);
            var button = go.AddComponent<VRButtonFixForSpriteChanging>();
            Set(button, "touchSprite", touch);
            Set(button, "defaultSprite", Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero));
            Set(button, "clickedSprite", Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero));
            Set(button, "highlightColor", Color.blue);
            Set(button, "clickedColor", Color.green);
            foreach (var (f, v) in fields) Set(button, f, v);
            Engine.EndLoad();
            Engine.Step(1);
            return button;
        }

        /// <summary>
        /// A hand tagged Hand by default, with a kinematic body and a small sphere collider on a
        /// child tip. Another tag makes it something the button must ignore.
        /// </summary>
        static Transform Finger(Vector3 at, string tag = "Hand")
        {
            var hand = new GameObject("hand") { tag = tag };
            hand.AddComponent<Rigidbody>().isKinematic = true;
            var tip = new GameObject("tip");
            tip.transform.SetParent(hand.transform, false);
            tip.AddComponent<SphereCollider>().radius = 0.01f;
            hand.transform.position = at;
            return hand.transform;
        }

        [Fact]
        public void FingerPushingTheSpriteToThePlateClicksAndItSpringsBackAfter()
        {
            var button = Button();
            var box = button.GetComponent<BoxCollider>();
            // Expected after setup: the collider is 0.4 deep and centred, so it spans z from -0.2
            // to 0.2; FloatPairComparer absorbs float rounding.
            Assert.Equal((0.4f, 0f), (box.size.z, box.center.z), new FloatPairComparer());
            var background = button.GetComponent<SpriteRenderer>();
            var touch = button.transform.Find("touch").GetComponent<SpriteRenderer>();
            int clicks = 0;
            button.OnClick.AddListener(() => clicks++);

            // -0.16 lies inside that span, in front of the plate.
            var finger = Finger(new Vector3(0, 0, -0.16f));
            Engine.Step(2); // enter, then stay
            Assert.Equal(Color.blue, background.color);
            // Pushing through to z = 0.01 gives one click. It brings the click colour, the clicked
            // sprite and the sound, and puts the touch sprite at the plate's depth.
            finger.position = new Vector3(0, 0, 0.01f);
            Engine.Step(1);

            Assert.Equal(1, clicks);
            Assert.Equal(Color.green, background.color);
            Assert.Same(Get<Sprite>(button, "clickedSprite"), touch.sprite);
            Assert.True(button.GetComponent<AudioSource>().isPlaying);
            Assert.Equal(0f, touch.transform.localPosition.z, 4);

            // The finger is pulled away; 0.2 s later the sprite, the colour and the touch depth of
            // -0.1 are back.
            finger.position = new Vector3(0, 0, -1);
            Engine.Wait(0.2f);
            Assert.Same(Get<Sprite>(button, "defaultSprite"), touch.sprite);
            Assert.Equal(Color.white, background.color);
            Assert.Equal(-0.1f, touch.transform.localPosition.z, 4);
        }

        sealed class FloatPairComparer : IEqualityComparer<(float, float)>
        {
            /// <summary>
            /// Equal when both items differ by less than 1e-5.
            /// </summary>
            public bool Equals((float, float) a, (float, float) b) => Mathf.Abs(a.Item1 - b.Item1) < 1e-5f && Mathf.Abs(a.Item2 - b.Item2) < 1e-5f;
            /// <summary>
            /// A constant hash puts every pair in one bucket, so Equals with its tolerance always
            /// decides. A value-based hash could separate pairs that are equal within the
            /// tolerance.
            /// </summary>
            public int GetHashCode((float, float) p) => 0;
        }

        [Fact]
        public void ButtonIgnoresOtherCollidersFingersAppearingInsideAndAnyTouchWhileDisabledButTakesTheMouse()
        {
            var button = Button();
            int clicks = 0;
            button.OnClick.AddListener(() => clicks++);
            // An untagged finger enters like a real one. Another starts at z = -0.05, already
            // inside the collider, without coming in from the front.
            var stick = Finger(new Vector3(0, 0, -0.16f), "Untagged");
            var inside = Finger(new Vector3(0.3f, 0, -0.05f));
            Engine.Step(2);
            // Both are pushed through the plate, and neither is expected to click.
            stick.position = inside.position = new Vector3(0, 0, 0.01f);
            Engine.Step(2);
            Assert.Equal(0, clicks);

            // While not interactable, even a proper push from the front does not click.
            button.IsInteractable = false;
            var late = Finger(new Vector3(0.2f, 0, -0.16f));
            Engine.Step(2);
            late.position = new Vector3(0.2f, 0, 0.01f);
            Engine.Step(1);
            Assert.Equal(0, clicks);

            // The mouse still clicks the disabled button and logs its name, but no sound plays.
            button.OnMouseDown();
            Assert.Equal(1, clicks);
            Assert.Contains("OnMouseDown button", Logs);
            Assert.False(button.GetComponent<AudioSource>().isPlaying);
        }

        [Fact]
        public void BlobShadowFollowsTheCasterShrinkingAndFadingWithHeight()
        {
            // A fully transparent and an opaque black material, assigned to the shadow's private
            // fields below.
            var clear = new Material(Shader.Find("Standard")) { color = new Color(0, 0, 0, 0) };
            var dark = new Material(Shader.Find("Standard")) { color = Color.black };
            var caster = new GameObject("caster");
            // Caster height 0.5 is a quarter of the 0 to 2 range; a linear shrink from maxScale to
            // minScale gives 1 - 0.25 × (1 - 0.2) = 0.8, as checked.
            caster.transform.position = new Vector3(3, 0.5f, 4);
            Engine.BeginLoad();
            var shadow = new GameObject("shadow");
            shadow.transform.position = new Vector3(0, 0.01f, 0);
            shadow.AddComponent<MeshRenderer>().sharedMaterial = clear;
            var blob = shadow.AddComponent<BlobShadow>();
            foreach (var (f, v) in new (string, object)[] { ("caster", caster), ("minScale", 0.2f), ("maxScale", 1f), ("casterMinHeight", 0f),
                ("casterMaxHeight", 2f), ("trasparentMat", clear), ("opaqueMat", dark) }) Set(blob, f, v);
            Engine.EndLoad();

            Engine.Step(1);
            // The shadow takes the caster's x and z but keeps its own height of 0.01.
            Assert.Equal(new Vector3(3, 0.01f, 4), shadow.transform.position);
            Assert.Equal(0.8f, shadow.transform.localScale.x, 4);
            Assert.Equal(0.5f, shadow.GetComponent<MeshRenderer>().material.color.a, 4);

            // Height 1.5 is three quarters of the range: 1 - 0.75 × 0.8 = 0.4, and the shadow is
            // expected to be fully transparent.
            caster.transform.position = new Vector3(1, 1.5f, 1);
            Engine.Step(1);
            Assert.Equal(new Vector3(1, 0.01f, 1), shadow.transform.position);
            Assert.Equal(0.4f, shadow.transform.localScale.x, 4);
            Assert.Equal(0f, shadow.GetComponent<MeshRenderer>().material.color.a, 4);
        }

        [Fact]
        public void ScaleAnimationEasesToTheTargetOnceAndBillboardShowsItsFrontToTheCamera()
        {
            // Starts at the small scale 0.5 and grows to 1 over one second when ScaleUp is called.
            var pop = Make<ScaleAnimation>("pop", ("animationTime", 1f), ("bigScale", 1f), ("smallScale", 0.5f), ("startScaledDown", true));
            // The camera is on the +x side of the sign and tagged so it counts as the main camera.
            var cam = new GameObject("cam") { tag = "MainCamera" }.AddComponent<Camera>();
            cam.transform.position = new Vector3(5, 0, 0);
            var sign = Make<AllwaysFaceCamera>("sign");
            Engine.Step(1);
            Assert.Equal(Vector3.one * 0.5f, pop.transform.localScale);
            // The sign's forward points away from the camera, along -x.
            Assert.True(Vector3.Distance(Vector3.left, sign.transform.forward) < 1e-4f);

            pop.ScaleUp();
            Engine.Wait(0.5f);
            // Halfway through the second, the scale is about midway at 0.75, checked to one
            // decimal.
            Assert.Equal(0.75f, pop.transform.localScale.x, 1);
            Engine.Wait(0.6f);
            Assert.Equal(Vector3.one, pop.transform.localScale);
            // A second ScaleUp at full size changes nothing.
            pop.ScaleUp();
            Engine.Step(1);
            Assert.Equal(Vector3.one, pop.transform.localScale);
        }

        [Fact]
        public void AmbientSoundStartsWithinItsWindowAndHitsSoundByImpactSpeed()
        {
            var source = new GameObject("speaker").AddComponent<AudioSource>();
            // A 10 s clip (480000 samples at 48000 Hz), so it is still playing when checked.
            source.clip = AudioClip.Create("birds", 480000, 1, 48000, false);
            Make<AudioDelayedStart>("ambient", ("source", source), ("minWaitTime", 2f), ("maxWaitTime", 5f));
            // At 1.9 s the 2 s window has not opened; by 5.1 s the 5 s window has closed, so the
            // sound must have started.
            Engine.Wait(1.9f);
            Assert.False(source.isPlaying);
            Engine.Wait(3.2f);
            Assert.True(source.isPlaying);

            var floor = new GameObject("floor").AddComponent<BoxCollider>();
            floor.size = new Vector3(10, 1, 10);
            var knock = AudioClip.Create("knock", 4800, 1, 48000, false);
            // The fast box starts with its bottom at 0.9, 0.4 above the floor top at 0.5. With
            // gravity off it falls at a steady 2.5 m/s and hits after 0.16 s, well within the
            // wait.
            var (fast, fastSound) = Dropped(new Vector3(0, 1, 0), 2.5f, knock);
            // The slow box's bottom starts at 0.5, level with the floor top, moving at 0.2.
            var (slow, slowSound) = Dropped(new Vector3(3, 0.6f, 0), 0.2f, knock);
            Engine.Wait(0.5f);

            Assert.Same(knock, fastSound.LastOneShot);
            // The volume fits impact speed over maxCollisionSpeed, 2.5 / 5 = 0.5, and the pitch is
            // varied within 0.7 to 1.3.
            Assert.Equal(0.5f, fastSound.volume, 3);
            Assert.InRange(fastSound.pitch, 0.7f, 1.3f);
            // The slow contact plays nothing.
            Assert.Null(slowSound.LastOneShot);
        }

        (Rigidbody, AudioSource) Dropped(Vector3 at, float speed, AudioClip clip)
        {
            // A box moving down at the given speed with gravity off, so the speed holds. Its
            // collision sound controller gets its source, clip list and maximum speed through Set.
            Engine.BeginLoad();
            var go = new GameObject("box");
            go.transform.position = at;
            var body = go.AddComponent<Rigidbody>();
            body.useGravity = false;
            body.velocity = Vector3.down * speed;
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            var sound = go.AddComponent<AudioSource>();
            var controller = go.AddComponent<CollisionSoundController>();
            Set(controller, "source", sound);
            Set(controller, "clips", new[] { clip });
            Set(controller, "maxCollisionSpeed", 5f);
            Engine.EndLoad();
            return (body, sound);
        }

        [Fact]
        public void DelayedChangeAppliesOnlyTheLastRequestAndMultipleResetsRepeat()
        {
            var flag = Asset<BoolVar>("flag");
            var delay = Make<DelayBoolVarChange>("delay", ("resetBoolVar", flag));
            // Two requests 0.1 s apart; only the second is expected to take effect.
            delay.delayChangeValue(true);
            Engine.Wait(0.1f);
            delay.delayChangeValue(true);
            Engine.Wait(0.15f);
            // The flag is still false 0.25 s after the first request and true 0.35 s after it. So
            // the change lands between 0.15 and 0.25 s after the second request.
            Assert.False(flag.Value);
            Engine.Wait(0.1f);
            Assert.True(flag.Value);

            var cube = new GameObject("cube").transform;
            // useStartPositions records the cube's starting position, zero, as the reset target
            // once stepped.
            var resetter = Make<TransformResetter>("resetter", ("transforms", new[] { cube }), ("useStartPositions", true));
            var twice = Make<DelayedTransformResetter>("twice", ("transformResetter", resetter));
            Engine.Step(1);
            cube.position = Vector3.one;
            // doMultipleResets resets once on the next step and again within 0.1 s; moving the
            // cube back to one between the checks shows the second reset.
            twice.doMultipleResets();
            Engine.Step(1);
            Assert.Equal(Vector3.zero, cube.position);
            cube.position = Vector3.one;
            Engine.Wait(0.1f);
            Assert.Equal(Vector3.zero, cube.position);
        }
    }
}
