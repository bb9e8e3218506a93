using System.Collections.Generic;
using Pritatec;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 015: grabbing, snapping, buttons, switches, pulls through the controllers and the physics stand-in.</summary>
    public partial class PritatecTests : EngineTest
    {
        // The Host scene of the README: a mouse hand under the camera, a plug and a socket that accepts plugs.
        const string SnapScene = @"
new player
set player.tag PlayerOrigin
new cam Camera
set cam.tag MainCamera
set cam.Transform.localPosition 0,1,-3
new cam/hand SYLERIX_Mouse_Controller SphereCollider Rigidbody
set cam/hand.layer 2
set cam/hand.SphereCollider.isTrigger true
set cam/hand.SphereCollider.radius 0.05
set cam/hand.Rigidbody.isKinematic true
set cam/hand.SYLERIX_Mouse_Controller.screenPointToRayCamera cam
set cam/hand.SYLERIX_Mouse_Controller.trackingOriginTransform player
asset plugTag IdentificationTag
new plug BoxCollider Rigidbody Grabbable Snappable
set plug.layer 8
set plug.Transform.localPosition -1,1,0
set plug.Rigidbody.isKinematic true
set plug.Grabbable.connectedRigidbody plug
set plug.Grabbable.rbToApplyForceOn plug
set plug.Snappable.identificationTags plugTag
new socket SnapField BoxCollider
set socket.Transform.localPosition 1,1,0
set socket.BoxCollider.isTrigger true
set socket.SnapField.idsThatFit plugTag
";

        [Fact] // D3, D7 through Host: the mouse takes the plug and drops it into the socket
        public void MouseGrabsThePlugAndTheSocketHoldsItFromHost()
        {
            string output = Host(SnapScene + @"
click plug down
print plug.Grabbable.IsGrabbed
click socket up
wait 0.5
print socket.SnapField.IsItemInPlace
print socket.SnapField.snappedObject
print plug.Transform.position");
            Assert.Contains("plug.Grabbable.IsGrabbed = True", output);
            Assert.Contains("socket.SnapField.IsItemInPlace = True", output);
            Assert.Contains("socket.SnapField.snappedObject = plug (Snappable)", output);
            Assert.Contains("plug.Transform.position = (1, 1, 0)", output);
        }

        [Fact] // D1
        public void XrHandGrabsWithTheTriggerCarriesAndReleases()
        {
            var cube = Body<Grabbable>("cube", new Vector3(0, 1, 0), ("grabType", Grabbable.GRAB_TYPE.KINEMATIC));
            var seen = new List<string>();
            cube.OnGrabbedEvent.AddListener(() => seen.Add("grabbed"));
            cube.OnReleasedEvent.AddListener(() => seen.Add("released"));
            var trigger = Device(true);
            var hand = Hand(new Vector3(0, 1, 0));
            Engine.Step(2);
            Assert.Same(cube, hand.touchedInteractable);

            trigger.Set(CommonUsages.triggerButton, true);
            Engine.Step(1);
            Assert.Same(hand, cube.interactor);
            Assert.True(cube.GetComponent<Rigidbody>().isKinematic && cube.GetComponent<BoxCollider>().isTrigger);
            hand.transform.position = new Vector3(0.5f, 1, 0);
            Engine.Step(2);
            Assert.Equal(0.5f, cube.transform.position.x, 3);

            trigger.Set(CommonUsages.triggerButton, false);
            Engine.Step(1);
            Assert.False(cube.IsGrabbed);
            Assert.Null(cube.interactor);
            Assert.False(cube.GetComponent<BoxCollider>().isTrigger);
            Assert.True(cube.GetComponent<Rigidbody>().isKinematic); // StayKinematicAfterGrab
            Assert.Equal(new[] { "grabbed", "released" }, seen);
        }

        [Fact]
        public void HigherPriorityWinsTheTouchAndATouchEndsSixStepsAfterContact()
        {
            var low = Body<Grabbable>("low", new Vector3(0, 1, 0));
            var high = Body<Grabbable>("high", new Vector3(0.05f, 1, 0), ("interactionPriority", 5));
            int hoverEnds = 0;
            high.OnHoverEndEvent.AddListener(() => hoverEnds++);
            Device(true);
            var hand = Hand(new Vector3(0, 1, 0));
            Engine.Step(2);
            Assert.Same(high, hand.touchedInteractable);
            Assert.True(high.IsHovered && !low.IsHovered);

            hand.transform.position = new Vector3(0, 5, 0);
            Engine.Step(5);
            Assert.Same(high, hand.touchedInteractable);
            Engine.Step(1);
            Assert.Null(hand.touchedInteractable);
            Assert.Equal(1, hoverEnds);
        }

        [Fact]
        public void ForceGrabHoldsByAJointToAGrabPointAndNewtonSteersTheVelocity()
        {
            var hand = Hand(new Vector3(0, 1, 0));
            var force = Body<Grabbable>("force", new Vector3(0, 1, 0), ("grabType", Grabbable.GRAB_TYPE.FORCE));
            Engine.Step(1);
            hand.Grab(force);
            var joint = force.GetComponent<FixedJoint>();
            Assert.Equal(5000f, joint.breakForce);
            Assert.Equal("GrabPoint: Force Grab", joint.connectedBody.name);
            Assert.False(force.GetComponent<Rigidbody>().isKinematic);
            hand.Release();
            Engine.Step(1);
            Assert.Null(force.GetComponent<FixedJoint>());
            Assert.Null(GameObject.Find("GrabPoint: Force Grab"));

            var newton = Body<Grabbable>("newton", new Vector3(0, 1, 0), ("grabType", Grabbable.GRAB_TYPE.NEWTON));
            Engine.Step(1);
            hand.Grab(newton);
            hand.transform.position += new Vector3(0.01f, 0, 0);
            Engine.Step(1);
            // 0.01 m behind the hand: 0.01 * 6000 * 0.02 s = 1.2 m/s towards it.
            Assert.Equal(1.2f, newton.GetComponent<Rigidbody>().velocity.x, 3);
        }

        [Fact]
        public void ReleaseThrowsWithTheSmoothedHandSpeedUnlessItStaysKinematic()
        {
            var ball = Body<Grabbable>("ball", new Vector3(0, 1, 0), ("grabType", Grabbable.GRAB_TYPE.KINEMATIC), ("stayKinematicAfterGrab", false));
            var hand = Hand(new Vector3(0, 1, 0));
            Engine.Step(1);
            hand.Grab(ball);
            for (int i = 0; i < 10; i++) { hand.transform.position += new Vector3(0.02f, 0, 0); Engine.Step(1); }
            hand.Release();
            Assert.Equal(1.5f, ball.GetComponent<Rigidbody>().velocity.x, 3); // 1 m/s times throwVelocityScale 1.5

            Engine.BeginLoad();
            var bare = new GameObject("bare");
            bare.AddComponent<BoxCollider>();
            var g = bare.AddComponent<Grabbable>();
            Engine.EndLoad();
            Engine.Step(1);
            Assert.Contains("Error: There is no Rigidbody on this Grabbable (bare)!", Logs);
            Assert.False(g.IsInteractable);
            g.OnGrab(hand);
            Assert.Contains("Error: Interactor not set!", Logs);
        }

        [Fact] // D3
        public void MouseThrowPushesAlongTheRayOnlyForObjectsThatDoNotStayKinematic()
        {
            Host(SnapScene + "click plug down");
            var mouse = Object.FindObjectOfType<SYLERIX_Mouse_Controller>();
            var plug = GameObject.Find("plug").GetComponent<Grabbable>();
            mouse.ThrowObject(5);
            Assert.True(plug.IsGrabbed); // StayKinematicAfterGrab is on by default

            plug.StayKinematicAfterGrab = false;
            Set(mouse, "throwSound", AudioClip.Create("whoosh", 4410, 1, 44100, false));
            mouse.ThrowObject(5);
            Assert.False(plug.IsGrabbed);
            var ray = Camera.main.ScreenPointToRay(Input.mousePosition).direction;
            Assert.Equal(ray.z * 5, plug.GetComponent<Rigidbody>().velocity.z, 3);
            Assert.True(Get<AudioSource>(mouse, "throwSource").isPlaying);
        }

        [Fact]
        public void PreciseThrowChargesAsATriangleWaveShownByTheIndicator()
        {
            Host(SnapScene + @"
set plug.Grabbable.stayKinematicAfterGrab false
set cam/hand.SYLERIX_Mouse_Controller.minThrowForce 0
new hud ThrowPowerIndicator
click plug down");
            var mouse = Object.FindObjectOfType<SYLERIX_Mouse_Controller>();
            mouse.throwForceCurve = AnimationCurve.Linear(0, 1, 1, 1);
            mouse.PreciseThrowObject();
            Engine.Wait(1.48f); // the charge took its first step at once
            Assert.Equal(7.5f, mouse.ThrowForce, 3); // 1.5 s up the 2 s ramp to 10
            // The HUD's Update runs before the charge of the frame: it shows 1.48 s, 74 %.
            Assert.Equal("74%", GameObject.Find("hud/powerText").GetComponent<TMPro.TextMeshProUGUI>().text);
            Engine.Wait(1f);
            Assert.InRange(mouse.ThrowForce, 7.3f, 7.7f); // over the top at 2 s and back down
        }

        // ---------------- helpers ----------------

        /// <summary>An interactable body on the Interactable layer: a 0.2 m box with a Rigidbody (no gravity) and the component.</summary>
        static T Body<T>(string name, Vector3 at, params (string field, object value)[] fields) where T : Component
        {
            Engine.BeginLoad();
            var go = new GameObject(name) { layer = 8 };
            go.transform.position = at;
            go.AddComponent<Rigidbody>().useGravity = false;
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            var c = go.AddComponent<T>();
            foreach (var (f, v) in fields) Set(c, f, v);
            Engine.EndLoad();
            return c;
        }

        /// <summary>An XR hand: kinematic body, 5 cm trigger sphere, the tracking origin tagged PlayerOrigin.</summary>
        static SYLERIX_XR_Controller Hand(Vector3 at, bool right = true)
        {
            var origin = GameObject.FindWithTag("PlayerOrigin") ?? new GameObject("origin") { tag = "PlayerOrigin" };
            Engine.BeginLoad();
            var go = new GameObject(right ? "right" : "left");
            go.transform.SetParent(origin.transform, false);
            go.transform.position = at;
            var c = go.AddComponent<SYLERIX_XR_Controller>();
            c.isRightHand = right;
            go.GetComponent<Rigidbody>().isKinematic = true;
            var s = go.AddComponent<SphereCollider>();
            s.isTrigger = true;
            s.radius = 0.05f;
            Engine.EndLoad();
            return c;
        }

        static EngineXR.Device Device(bool right) => EngineXR.Connect(right ? "Right Controller" : "Left Controller",
            InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Controller | (right ? InputDeviceCharacteristics.Right : InputDeviceCharacteristics.Left));
    }
}
