/*
 * Tests an electrical-wiring simulation. It covers two-ended wires held to a body by joints, cable
 * colliders along drawn lines, dispensers that feed and cut wire, and wire-end states. It also
 * covers screw terminals that lock a snapped end once tight, checkers that compare placed cables
 * with expected wiring, CSV export, and desktop mouse tools. Each test builds its scene with the
 * ESimTest helpers and moves time forward with Engine.Step or Engine.Wait, so physics and timed
 * behaviour run between asserts. Logs collects log output for message checks. The nested Cabinet
 * clears PlayerPrefs before building its managers.
 */
using System.Collections.Generic;
using System.Linq;
using Pritatec;
using Spaces.Common;
using Spaces.Demo;
using UnityEngine;
using UnityEngine.XR;
using Xunit;
using static WireEndController.WireEndState;

namespace Spaces.Tests
{
    /// <summary>Part 006: cables, cutting, wire ends, screw terminals and the wiring checks.</summary>
    public class ESimCablingTests : ESimTest
    {
        [Fact]
        public void LyingCableIsWeldedAndFollowsTheEndThatIsHeld()
        {
            // A 0.5 m wire along x. The two steps let both ends weld to the body with FixedJoints
            // before the checks.
            var wire = NewWire("wire", Vector3.zero, new Vector3(0.5f, 0, 0));
            var states = new List<string>();
            Engine.Step(2);
            // Child index 2 is the wire body, which carries the Rigidbody and the segment
            // colliders. The machine and cabinet tests use the same index.
            var (end0, end1, body) = (wire.OneEnd.gameObject, wire.OtherEnd.gameObject, wire.transform.GetChild(2).gameObject);
            Assert.Same(body.GetComponent<Rigidbody>(), end0.GetComponent<FixedJoint>().connectedBody);
            Assert.NotNull(end1.GetComponent<FixedJoint>());
            Assert.NotEmpty(body.GetComponents<SphereCollider>()); // segment colliders along the drawn line
            // Ends are linked both ways: the far end's OtherEnd leads back, through OwnWire, to
            // this same wire.
            Assert.Same(wire, end1.GetComponent<WireEndController>().OtherEnd.OwnWire);

            wire.OnGrabStateChanged.AddListener(() => states.Add("changed"));
            var (hand, _) = Hand(Vector3.zero);
            Engine.Step(1);
            // Grabbing end0 removes its weld. The far end and the body then follow end0 through
            // KinematicJoints, and the far end's collider becomes a trigger while held.
            hand.Grab(end0.GetComponent<Grabbable>());
            Engine.Step(1);
            Assert.Null(end0.GetComponent<FixedJoint>());
            Assert.Same(end0.GetComponent<Rigidbody>(), end1.GetComponent<KinematicJoint>().targetRB);
            Assert.Same(end0.GetComponent<Rigidbody>(), body.GetComponent<KinematicJoint>().targetRB);
            Assert.True(end1.GetComponent<BoxCollider>().isTrigger);
            // The hand lifts end0 by 1 m. After three steps end1 keeps its 0.5 m x offset, so the
            // wire moves as a whole rather than stretching.
            hand.transform.position = new Vector3(0, 1, 0);
            Engine.Step(3);
            Assert.Equal(end0.transform.position + new Vector3(0.5f, 0, 0), end1.transform.position);
            Assert.Equal(1f, end0.transform.position.y, 2);

            // Release welds end0 again and makes end1's collider solid. The grab and the release
            // each raise OnGrabStateChanged once, giving the two entries.
            hand.Release();
            Engine.Step(1);
            Assert.NotNull(end0.GetComponent<FixedJoint>());
            Assert.False(end1.GetComponent<BoxCollider>().isTrigger);
            Assert.Equal(new[] { "changed", "changed" }, states);

            // Snapping the far end into a field makes the body kinematic and keeps end0 kinematic
            // after later grabs.
            var field = Make<SnapField>("field");
            field.ExtSnapObject(end1.GetComponent<Snappable>());
            Assert.True(body.GetComponent<Rigidbody>().isKinematic && end0.GetComponent<Grabbable>().StayKinematicAfterGrab);
            Engine.Step(1);
            // Destroyed Unity objects compare as false, so the predicate c => c matching no
            // collider means every segment collider is gone after the step.
            Assert.DoesNotContain(body.GetComponents<SphereCollider>(), c => c);
        }

        [Fact]
        public void CableCollidersFollowTheLineLength()
        {
            Engine.BeginLoad();
            var go = new GameObject("cable");
            var draw = go.AddComponent<DrawCable>();
            var colliders = go.AddComponent<CableCollider>();
            Engine.EndLoad();
            // Setup runs after the load and before Line is used, so the positions below go into a
            // prepared LineRenderer.
            draw.Setup();
            draw.Line.positionCount = 21;
            // 21 points 5 cm apart span 0 to 1 m, which gives 20 spheres of 2.5 cm radius. Sphere
            // i sits at point i+1, so sphere 19 is at (1,0,0).
            draw.Line.SetPositions(Enumerable.Range(0, 21).Select(i => new Vector3(i / 20f, 0, 0)).ToArray());
            colliders.UpdateCollider();
            var spheres = go.GetComponents<SphereCollider>();
            Assert.Equal(20, spheres.Length); // 1 m / 5 cm
            Assert.All(spheres, s => Assert.Equal(0.025f, s.radius));
            Assert.Equal(new Vector3(1, 0, 0), spheres[19].center);
            // RemoveColliders uses Unity destruction, which takes effect only at the end of the
            // frame, hence the step.
            colliders.RemoveColliders();
            Engine.Step(1);
            Assert.Empty(go.GetComponents<SphereCollider>());

            // After 0.2 s the dispenser line with 250 positions has 100 child collider objects,
            // not one per position.
            var dispenserLine = Make<DispenserCableColliders>("dispenser line");
            var line = dispenserLine.gameObject.AddComponent<LineRenderer>();
            line.positionCount = 250;
            Engine.Wait(0.2f);
            Assert.Equal(100, dispenserLine.transform.childCount);

            var wire = NewWire("wire", Vector3.zero, Vector3.right);
            var point = Terminal("point", Vector3.zero);
            // Registering the same point twice, and unregistering a point never registered, each
            // log an error rather than throw, so the test goes on to read both messages.
            wire.RegisterWireScrewedPoint(point);
            wire.RegisterWireScrewedPoint(point);
            wire.UnregisterWireScrewedPoint(Terminal("other", Vector3.up));
            Assert.Contains("Error: WireScrewedPoint already registered", Logs);
            Assert.Contains("Error: WireScrewedPoint not registered", Logs);
        }

        // ---------------- dispensing and cutting ----------------

        [Fact]
        public void CuttingTheDispenserWireFreesItAndFeedsANewOne()
        {
            var dispenser = Dispenser();
            var cut = new List<string>();
            dispenser.OnWireCut.AddListener(() => cut.Add("cut"));
            Engine.Step(2);
            var first = dispenser.CurrentWire.GetComponent<WireController>();
            // While the wire hangs from the dispenser, its far end is inactive.
            Assert.False(first.OtherEnd.gameObject.activeSelf);
            // The initiator only looks at the objects in lineGOs; here that is just the
            // dispenser's drawn line.
            var initiator = Make<CutWireInitiator>("cut here", ("lineGOs", new List<GameObject> { Get<GameObject>(dispenser, "drawWire") }));
            initiator.transform.position = new Vector3(0.004f, 0.5f, 0); // 4 mm beside the wire

            // With IsWireInteractable false the check does nothing. Set true, the same position
            // cuts once.
            dispenser.IsWireInteractable = false;
            initiator.CheckForAWireToCut();
            Assert.Empty(cut);
            dispenser.IsWireInteractable = true;
            initiator.CheckForAWireToCut();
            Assert.Equal(new[] { "cut" }, cut);
            // After the cut, the freed wire's far end is active at the cut height of 0.5 m and the
            // wire is no longer connected to the dispenser. A new current wire starts at that
            // height too.
            Assert.True(first.OtherEnd.gameObject.activeSelf && !first.IsConnectedToDispenser);
            Assert.Equal(0.5f, first.OtherEnd.transform.position.y, 3);
            Assert.NotSame(first.gameObject, dispenser.CurrentWire);
            Assert.Equal(0.5f, dispenser.CurrentWire.transform.position.y, 3);

            // 10 cm to the side no wire is in reach, so the cut count stays at one.
            initiator.transform.position = new Vector3(0.1f, 0.3f, 0); // out of reach
            initiator.CheckForAWireToCut();
            Assert.Single(cut);
        }

        [Fact] // the VR cutter cuts where its jaws are when the trigger is pressed while held
        public void HeldCutterCutsOnTheTrigger()
        {
            var dispenser = Dispenser();
            Engine.Step(2);
            var first = dispenser.CurrentWire;
            Engine.BeginLoad();
            var go = new GameObject("cutter");
            go.transform.position = new Vector3(0, 0.4f, 0);
            go.AddComponent<Rigidbody>().isKinematic = true;
            go.AddComponent<Grabbable>();
            go.AddComponent<MouseTool>().DesktopInteractionManager = Built<DesktopInteractionManager>("tools");
            var cutter = go.AddComponent<CableCutter>();
            // The cutter only knows the dispenser's line through the DrawCable listed in
            // drawCables.
            cutter.drawCables.Add(Get<GameObject>(dispenser, "drawWire").GetComponent<DrawCable>());
            Bind(cutter);
            Engine.EndLoad();
            var (hand, device) = Hand(new Vector3(0, 0.4f, 0));
            Engine.Step(1);
            hand.Grab(go.GetComponent<Grabbable>());
            // Half of the analog trigger's travel turns the left jaw to a local y angle of 7.5°
            // but does not cut. Only the trigger button press cuts.
            device.Set(CommonUsages.trigger, 0.5f);
            Engine.Step(1);
            Assert.Equal(7.5f, Get<Transform>(cutter, "cutPartLeft").localEulerAngles.y, 2);
            Assert.Same(first, dispenser.CurrentWire); // no trigger press yet
            device.Set(CommonUsages.triggerButton, true);
            Engine.Step(2);
            Assert.NotSame(first, dispenser.CurrentWire);
            // The new wire starts at the cutter's height of 0.4 m, where the cut was made.
            Assert.Equal(0.4f, dispenser.CurrentWire.transform.position.y, 2);
        }

        [Fact]
        public void CableMachineFeedsOneFinishedCableAtATime()
        {
            // The template is inactive, so FindObjectsOfType, which skips inactive objects, never
            // counts it.
            var black = NewWire("black cable", new Vector3(0, 1, 0), new Vector3(0.1f, 1, 0), active: false);
            var machine = Built<FinishedCableDispenser>("machine", ("blackCablePrefab", black.gameObject));
            Engine.Step(1);
            // Smoke is playing 1.1 s after the first call. By 3.4 s in total, exactly one cable
            // exists: its first end lies within 2 mm of (-0.01, 0.87, 0), its body lies at that
            // end, and the smoke has stopped.
            machine.DispenseBlackCable();
            machine.DispenseBlackCable(); // still feeding: ignored
            Engine.Wait(1.1f);
            Assert.True(Get<ParticleSystem>(machine, "smoke").isPlaying);
            Engine.Wait(2.3f);
            var cables = Object.FindObjectsOfType<WireController>();
            var cable = Assert.Single(cables);
            Assert.Equal(new Vector3(-0.01f, 0.87f, 0), cable.OneEnd.transform.position, new VectorNear(0.002f));
            Assert.Equal(cable.OneEnd.transform.position, cable.transform.GetChild(2).position);
            Assert.False(Get<ParticleSystem>(machine, "smoke").isPlaying);

            // The earlier cable is still lying in the machine, so it is logged and dropped. Its
            // end's Rigidbody stops being kinematic, and a second cable is fed.
            machine.DispenseBlackCable(); // the cable left lying is dropped for the new one
            Engine.Wait(3.4f);
            Assert.Contains("Cable still in dispenser, drop it", Logs);
            Assert.False(cable.OneEnd.GetComponent<Rigidbody>().isKinematic);
            Assert.Equal(2, Object.FindObjectsOfType<WireController>().Length);
        }

        // ---------------- wire ends ----------------

        [Fact]
        public void WireEndIsStrippedFittedAndCrimpedInThatOrder()
        {
            var end = NewWire("wire", Vector3.zero, Vector3.right).OneEnd;
            // The clipping trigger is a 5 cm box that starts 0.5 m above the end, so at first it
            // does not touch the end.
            var clip = Make<ChangeWireEnd>("clipping point", ("changeToState", Clipped));
            var box = clip.gameObject.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = Vector3.one * 0.05f;
            clip.transform.position = new Vector3(0, 0.5f, 0);
            var events = new List<WireEndController.WireEndState>();
            clip.OnWireEndChanged = new WireEndEvent();
            clip.OnWireEndChanged.AddListener(events.Add);
            int changes = 0;
            end.OnEndStateChanged += () => changes++;
            Engine.Step(1);
            // From the unclipped state, both Crimped and FerrulePlaced are refused, and no change
            // event fires.
            Assert.False(end.ChangeEndState(Crimped));
            Assert.False(end.ChangeEndState(FerrulePlaced));
            Assert.Equal(0, changes);

            clip.transform.position = Vector3.zero; // the jaws close on the end
            Engine.Step(2);
            // Once the trigger overlaps the end, the end becomes Clipped and the clipping point
            // reports that state exactly once.
            Assert.Equal(Clipped, end.EndState);
            Assert.Equal(new[] { Clipped }, events);
            Assert.True(end.clipped.activeSelf && !end.unclipped.activeSelf);
            // The accepted order is Clipped, then FerrulePlaced, then Crimped. After that Clipped
            // is refused, and Unclipped is accepted. That is four changes in all.
            Assert.True(end.ChangeEndState(FerrulePlaced));
            Assert.True(end.ChangeEndState(Crimped));
            Assert.True(end.crimped.activeSelf && !end.ferrulePlaced.activeSelf);
            Assert.False(end.ChangeEndState(Clipped));
            Assert.True(end.ChangeEndState(Unclipped)); // always allowed: a fresh end
            Assert.Equal(4, changes);

            end.isStrand = false; // a solid wire takes a ferrule straight away
            Assert.True(end.ChangeEndState(FerrulePlaced));
        }

        [Fact]
        public void FerruleDispenserHandsOutAFreshFerrule()
        {
            Engine.BeginLoad();
            var ferrule = new GameObject("ferrule");
            ferrule.AddComponent<Rigidbody>().isKinematic = true;
            ferrule.AddComponent<Grabbable>();
            // The inactive ferrule is the template that the dispenser clones.
            ferrule.SetActive(false);
            var box = new GameObject("ferrule box");
            box.transform.position = new Vector3(0, 1, 0);
            box.AddComponent<Rigidbody>().isKinematic = true;
            box.AddComponent<Grabbable>();
            Set(box.AddComponent<FerruleDispenser>(), "ferrule", ferrule);
            Engine.EndLoad();
            var (hand, _) = Hand(new Vector3(0, 1, 0));
            Engine.Step(1);
            hand.Grab(box.GetComponent<Grabbable>());
            Engine.Step(2);
            // Grabbing the box does not leave it in hand. After two steps the hand holds a clone
            // named "ferrule(Clone)" instead.
            Assert.False(box.GetComponent<Grabbable>().IsGrabbed);
            var held = hand.grabbedBaseGrabbable;
            Assert.NotNull(held);
            Assert.NotSame(ferrule, held.gameObject);
            Assert.Equal("ferrule(Clone)", held.name);
        }

        // ---------------- screw terminals ----------------

        [Fact]
        public void TighteningTheScrewFixesTheSnappedWireAndLooseningFreesIt()
        {
            var point = Terminal("X1", Vector3.zero);
            var wire = NewWire("wire", Vector3.zero, Vector3.right);
            Port();
            int fixedChanges = 0;
            point.OnWireFixedChanged += () => fixedChanges++;
            Engine.Step(1);
            // With nothing snapped, the screw is disabled and absent from AllActiveScrews.
            var screw = point.screw;
            Assert.False(screw.enabled);
            Assert.DoesNotContain(screw, ScrewBehaviour.AllActiveScrews);

            // Snapping an end enables and registers the screw, marks the end as attached, lists
            // the point on the wire, and highlights the screw.
            point.wireSnapfield.ExtSnapObject(wire.OneEnd.GetComponent<Snappable>());
            Assert.True(screw.enabled && wire.OneEnd.IsAttached);
            Assert.Contains(screw, ScrewBehaviour.AllActiveScrews);
            Assert.Equal(new[] { point }, wire.connectedWireScrewedPoints);
            Assert.True(screw.GetComponent<HighlightController>().IsMarked);

            // Starting from loose, AutoRotateScrew tightens within 0.4 s. A tight screw fixes the
            // wire, locks the field, makes the end ungrabbable, and clears the highlight.
            screw.AutoRotateScrew();
            Engine.Wait(0.4f);
            Assert.True(screw.IsTightlyScrewed && point.IsWireFixed && point.wireSnapfield.IsLocked);
            Assert.False(wire.OneEnd.GetComponent<Grabbable>().IsInteractable);
            Assert.False(screw.GetComponent<HighlightController>().IsMarked);
            Assert.Contains("WireScrewedPoint: ManageFixedWireBool: Wire is fixed", Logs);

            // The same call on a tight screw loosens it and undoes the fixing and locking. Fixing
            // and unfixing each raise OnWireFixedChanged, giving two calls.
            screw.AutoRotateScrew();
            Engine.Wait(0.4f);
            Assert.False(screw.IsTightlyScrewed || point.IsWireFixed || point.wireSnapfield.IsLocked);
            Assert.False(wire.OneEnd.GetComponent<Grabbable>().IsInteractable); // only a VR hand may take it off again
            Assert.Equal(2, fixedChanges);

            // Releasing the end disables the screw again and removes the point from the wire's
            // list.
            point.wireSnapfield.ExtReleaseObject();
            Assert.False(screw.enabled || wire.OneEnd.IsAttached);
            Assert.Empty(wire.connectedWireScrewedPoints);
        }

        [Fact] // mended: after the first change by hand the screw stayed silent until the next automatic turn
        public void ScrewTurnsBetweenItsLimitsAndReportsEveryChange()
        {
            // The screw moves out along z in proportion to its rotation: 0 at tight, 1 cm at the
            // loose limit of 720°.
            var screw = Make<ScrewBehaviour>("screw", ("loosePosOffset", new Vector3(0, 0, 0.01f)));
            var events = new List<string>();
            screw.OnTightlyScrewed.AddListener(() => events.Add("tight"));
            screw.OnLooselyScrewed.AddListener(() => events.Add("loose"));
            Assert.Equal((2, false), (screw.IsRotationBlocked, screw.IsTightlyScrewed)); // starts loose: 720°
            // Negative angles tighten: 720 - 400 leaves 320°, so z is 0.01·320/720. Then +100 and
            // -100 return to 320°, and -1000 stops at the tight limit, where IsRotationBlocked is
            // 1 (it was 2 at the loose limit).
            screw.RotateScrew(-400);
            Assert.Equal(0.01f * 320 / 720, screw.transform.localPosition.z, 5);
            screw.RotateScrew(100);
            screw.RotateScrew(-100);
            screw.RotateScrew(-1000);
            Assert.Equal(1, screw.IsRotationBlocked);
            Assert.Equal(new[] { "tight", "loose", "tight" }, events);

            int active = 0;
            screw.OnScrewIsActiveChanged.AddListener(() => active++);
            // Switching interactability off raises OnScrewIsActiveChanged once. After that, a full
            // 720° loosening turn leaves the screw tight.
            screw.SetScrewInteractability(false);
            screw.RotateScrew(720);
            Assert.True(screw.IsTightlyScrewed);
            Assert.Equal(1, active);
        }

        [Fact] // mended: the teleporter was switched on again by the same grab that switched it off
        public void ScrewdriverTurnsTheNearScrewWithTheStickAndPausesTeleporting()
        {
            var (hand, device) = Hand(Vector3.zero);
            Engine.BeginLoad();
            hand.gameObject.AddComponent<AudioSource>();
            // The teleporter on the hand is off while the screwdriver is held and on again after
            // release.
            var porter = hand.gameObject.AddComponent<Pritatec.Teleporter.Teleporter>();
            Bind(porter);
            var driver = new GameObject("screwdriver");
            driver.AddComponent<Rigidbody>().isKinematic = true;
            driver.AddComponent<Grabbable>();
            var tip = Child(driver.transform, "tip");
            Set(driver.AddComponent<Screwdriver>(), "driverPoint", tip.transform);
            Engine.EndLoad();
            // startScrewAsLoose false makes the screw start tight, at 0°.
            var screw = Make<ScrewBehaviour>("screw", ("startScrewAsLoose", false));
            Engine.Step(1);
            screw.enabled = true; // a wire lies under it
            hand.Grab(driver.GetComponent<Grabbable>());
            Assert.False(porter.enabled);
            // The first stick reading at (1,0) only sets the starting angle. The move to (0,1) is
            // the turn that counts.
            device.Set(CommonUsages.primary2DAxis, new Vector2(1, 0));
            Engine.Step(1);
            device.Set(CommonUsages.primary2DAxis, new Vector2(0, 1));
            Engine.Step(1);
            Assert.Equal(90f, TotalRotation(screw), 3); // a quarter turn of the stick loosens by 90°
            device.Set(CommonUsages.primary2DAxis, new Vector2(1, 0)); // back: tightens, and at 0° it stops
            Engine.Step(2);
            Assert.Equal(0f, TotalRotation(screw));
            // Turning the stick on past (1,0) would tighten further, but tight is the limit, so
            // the rotation stays at 0°.
            device.Set(CommonUsages.primary2DAxis, new Vector2(0, -1));
            Engine.Step(1);
            Assert.Equal(0f, TotalRotation(screw));

            hand.Release();
            Assert.True(porter.enabled);
        }

        [Fact]
        public void DrillTurnsTheScrewItTouches()
        {
            // Make gives a screw that starts loose. The drill touching it turns it clockwise at
            // once; within 0.4 s the screw is tight and the drill signals Stop.
            var screw = Make<ScrewBehaviour>("screw");
            Engine.BeginLoad();
            var drill = new GameObject("drill");
            drill.AddComponent<Rigidbody>().isKinematic = true;
            drill.AddComponent<Grabbable>();
            var controller = drill.AddComponent<ElectricDrillController>();
            Bind(controller);
            Engine.EndLoad();
            var (hand, _) = Hand(Vector3.zero);
            Engine.Step(1);
            screw.enabled = true;
            hand.Grab(drill.GetComponent<Grabbable>());
            Engine.Step(1);
            var animator = Get<Animator>(controller, "animator");
            Assert.True(animator.IsTriggerSet("Clockwise") && screw.ScrewIsCurrentlyRotating);
            Engine.Wait(0.4f);
            Assert.True(screw.IsTightlyScrewed && animator.IsTriggerSet("Stop"));
            Engine.Wait(0.3f); // after the cooldown it works the same screw again: loosens it
            Assert.True(animator.IsTriggerSet("CounterClockwise"));
        }

        [Fact]
        public void WireFixedAtBothPointsIsSwappedForThePlacedOne()
        {
            var (a, b) = (Terminal("A", Vector3.zero), Terminal("B", Vector3.right));
            var wire = NewWire("wire", Vector3.zero, Vector3.right);
            var other = NewWire("other", Vector3.up, Vector3.one);
            var placed = new GameObject("placed");
            // PlacedWire watches terminals A and B. Only one wire fixed at both swaps that wire
            // for placedWireGO.
            var placement = Make<PlacedWire>("placement", ("wirePointA", a), ("wirePointB", b), ("placedWireGO", placed));
            var seen = new List<string>();
            placement.OnWirePlaced.AddListener(() => seen.Add("placed"));
            placement.OnWireRemoved.AddListener(() => seen.Add("removed"));
            Port();
            Engine.Step(1);
            a.wireSnapfield.ExtSnapObject(wire.OneEnd.GetComponent<Snappable>());
            b.wireSnapfield.ExtSnapObject(other.OneEnd.GetComponent<Snappable>());
            Tighten(a, b);
            Assert.Empty(seen); // two different wires

            // B is loosened, the other wire is released, and this wire's second end is snapped in
            // and tightened. The same wire is now fixed at A and B, so the placed object appears
            // and the loose wire is hidden.
            b.screw.AutoRotateScrew();
            Engine.Wait(0.4f);
            b.wireSnapfield.ExtReleaseObject();
            b.wireSnapfield.ExtSnapObject(wire.OtherEnd.GetComponent<Snappable>());
            Tighten(b);
            Assert.Equal(new[] { "placed" }, seen);
            Assert.True(placed.activeSelf);
            Assert.False(wire.gameObject.activeSelf);

            // Loosening A undoes the swap: "removed" is raised, the wire shows again, and the
            // placed object hides.
            a.screw.AutoRotateScrew();
            Engine.Wait(0.4f);
            Assert.Equal(new[] { "placed", "removed" }, seen);
            Assert.True(wire.gameObject.activeSelf && !placed.activeSelf);
        }

        [Fact]
        public void TerminalCheckersReportTheRightCableAndJoinTwoEndsOfOne()
        {
            var (a, b) = (Terminal("A", Vector3.zero), Terminal("B", Vector3.right));
            var wire = NewWire("wire", Vector3.zero, Vector3.right);
            var mesh = new GameObject("fixed wire");
            mesh.SetActive(false);
            // CorrectCableChecker expects the wire's first end at A. SameCableChecker watches A
            // and B and shows cableMesh once both ends of one wire are tight.
            var right = Make<CorrectCableChecker>("right", ("snapField", a.wireSnapfield), ("screwBehaviour", a.screw), ("correctObject", wire.OneEnd.gameObject));
            var same = Make<SameCableChecker>("same", ("snapField_1", a.wireSnapfield), ("snapField_2", b.wireSnapfield), ("screwBehaviour_1", a.screw),
                ("screwBehaviour_2", b.screw), ("cableMesh", mesh));
            var seen = new List<string>();
            right.correctCablePlaced.AddListener(() => seen.Add("right"));
            right.correctCableRemoved.AddListener(() => seen.Add("removed"));
            same.sameCablePlaced.AddListener(() => seen.Add("same"));
            Port();
            Engine.Step(1);
            a.wireSnapfield.ExtSnapObject(wire.OneEnd.GetComponent<Snappable>());
            b.wireSnapfield.ExtSnapObject(wire.OtherEnd.GetComponent<Snappable>());
            // Tightening only A raises "right", and the log records that not all screws are
            // tightened.
            Tighten(a);
            Assert.Equal(new[] { "right" }, seen);
            Assert.Contains("Not all screws are tightened", Logs);
            a.screw.AutoRotateScrew();
            Engine.Wait(0.4f);
            Assert.Equal(new[] { "right", "removed" }, seen);
            // With both screws tight, "right" comes again and then "same". The mesh shows, field A
            // is emptied, and the wire is destroyed; Unity's overloaded == detects that through
            // wire == null.
            Tighten(a, b);
            Assert.Equal(new[] { "right", "removed", "right", "same" }, seen);
            Assert.True(mesh.activeSelf);
            Assert.Null(a.wireSnapfield.snappedObject);
            Assert.True(wire == null);
        }

        // ---------------- wiring checks ----------------

        [Fact]
        public void FixedWireBecomesACableMeshThatIsCheckedAgainstTheExpectedWiring()
        {
            var cabinet = new Cabinet();
            var (m1, m2) = (cabinet.Mesh(cabinet.k1), cabinet.Mesh(cabinet.k2));
            // The easy list expects a black cable from K1 to K2. The hard list expects K1 to K3.
            cabinet.states.correctConnectionsEasy.Add(new CableConnection(m1, m2, WireController.WIRECOLOR.Black));
            cabinet.states.correctConnectionsHard.Add(new CableConnection(m1, cabinet.Mesh(cabinet.k3), WireController.WIRECOLOR.Black));
            Engine.Step(1);
            // After Connect, both ends' cable meshes show in the black material, and the loose
            // wire is hidden.
            cabinet.Connect(cabinet.wire, cabinet.k1, cabinet.k2);
            Assert.True(m1.gameObject.activeSelf && m2.gameObject.activeSelf);
            Assert.Same(cabinet.black, m1.MeshRenderer.sharedMaterial);
            Assert.False(cabinet.wire.OneEnd.gameObject.activeSelf); // the loose wire is hidden
            // Hovering one mesh highlights the mesh at the cable's other end.
            m1.grabbable.OnHoverStartEvent.Invoke();
            Assert.True(m2.GetComponent<HighlightController>().IsMarked);

            // In the default easy mode, the K1 to K2 black connection matches, so the check
            // reports "correct".
            cabinet.states.TestCorrectness();
            Assert.Equal(new[] { "correct" }, cabinet.results);
            // Changing the expected colour to dark blue makes the same connection wrong, and
            // ShowWrongConnections gives m1 the wrong-colour material.
            cabinet.states.correctConnectionsEasy[0].cableColor = WireController.WIRECOLOR.DarkBlue;
            cabinet.states.TestCorrectness();
            cabinet.states.ShowWrongConnections();
            Assert.Equal("wrong", cabinet.results[1]);
            Assert.Same(cabinet.states.wrongColorMaterial, m1.MeshRenderer.sharedMaterial);

            cabinet.difficulty.SelectDifficultyMode(1);
            Assert.True(cabinet.difficulty.IsEasyModeActive); // chosen, not yet applied
            // UpdateDifficultyMode applies the selection and stores it in PlayerPrefs. Cabinet
            // cleared PlayerPrefs first, so the stored value comes from this call.
            cabinet.difficulty.UpdateDifficultyMode();
            Assert.Equal(1, PlayerPrefs.GetInt("SternDreieckAnlauf_DifficultyMode"));
            cabinet.states.ShowMissingConnections(); // the hard list wants K1 to K3: K3's mesh shows as missing
            Assert.True(cabinet.Mesh(cabinet.k3).isMissing && cabinet.Mesh(cabinet.k3).gameObject.activeSelf);

            cabinet.desk.ToggleRemovalMode(); // grabbing the mesh in removal mode takes the wire out
            m1.grabbable.OnGrabbedEvent.Invoke();
            // After 0.4 s the K1 screw is loose, the wire is destroyed, both meshes are hidden,
            // and the current connection list is empty.
            Engine.Wait(0.4f);
            Assert.True(cabinet.wire == null);
            Assert.False(m1.gameObject.activeSelf || m2.gameObject.activeSelf);
            Assert.Empty(cabinet.states.currentConnections);
            Assert.False(cabinet.k1.screw.IsTightlyScrewed);
        }

        [Fact]
        public void ExpectedWiringIsExportedAsCsv()
        {
            var cabinet = new Cabinet();
            cabinet.states.correctConnectionsHard.Add(new CableConnection(cabinet.Mesh(cabinet.k1), cabinet.Mesh(cabinet.k2), WireController.WIRECOLOR.YellowGreen));
            var box = cabinet.ControlBox(out var plug);
            var export = Make<WriteCableConnectionsToCSV>("export", ("CorrectCableingStateManager", cabinet.states), ("BedienkastenCableing", box));
            Engine.Step(1);
            // A new GUID in the temp file name keeps test runs from sharing a file. The file is
            // deleted after the check.
            export.filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Kabelverbindungen-" + System.Guid.NewGuid() + ".csv");
            export.PrintConnectionsCSV();
            // The cabinet section lists the yellow-green cable as grün/gelb between K1 and K2. The
            // control box's one-ended cable has no colour, shown as "-". Line endings are
            // normalised so the compare does not depend on the platform newline.
            Assert.Equal("Schaltschrank:;\nFarbe:;Knotenpunkt-Anschlüsse:\ngrün/gelb;K1;K2;\n\nBedienkasten:;\nFarbe:;Knotenpunkt-Anschlüsse:\n-;X3:5;X3 5;\n",
                System.IO.File.ReadAllText(export.filePath).Replace(System.Environment.NewLine, "\n"));
            System.IO.File.Delete(export.filePath);
        }

        [Fact]
        public void ControlBoxChecksItsOneEndedCables()
        {
            var cabinet = new Cabinet();
            var box = cabinet.ControlBox(out var plug);
            var results = new List<string>();
            box.everythingCorrect.AddListener(() => results.Add("correct"));
            box.somethingWrong.AddListener(() => results.Add("wrong"));
            var field = box.correctConnectionsHard[0].connection1;
            var foreign = NewWire("foreign", Vector3.up, Vector3.one);
            Engine.Step(2);
            box.TestCorrectness(); // nothing plugged: the screw is missing
            box.ShowMissingConnections();
            // With nothing plugged, ShowMissingConnections marks the expected field's screw using
            // the config named "wrong highlight".
            var screwLight = field.point.screw.GetComponent<HighlightController>();
            Assert.True(screwLight.IsMarked);
            Assert.Equal("wrong highlight", screwLight.config.name);

            // Plugging in the expected end makes the check correct, clears the mark, and restores
            // the "highlight" config.
            field.ExtSnapObject(plug.GetComponent<Snappable>());
            box.TestCorrectness();
            Assert.False(screwLight.IsMarked);
            Assert.Equal("highlight", screwLight.config.name);

            // A foreign end in the twin field, which shares the screw, makes the check wrong again
            // and turns that cable's line red.
            field.sameScrewSnapField.ExtSnapObject(foreign.OneEnd.GetComponent<Snappable>());
            box.TestCorrectness();
            box.ShowWrongConnections();
            Assert.Equal(Color.red, foreign.GetComponentInChildren<LineRenderer>().material.color);
            Assert.Equal(new[] { "wrong", "correct", "wrong" }, results);
        }

        // ---------------- desktop tools and cabling ----------------

        [Fact]
        public void PickedToolFollowsTheMouseAndIsUsedWithAClick()
        {
            var cam = Camera();
            var end = Built<WireEndController>("wire end");
            end.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.02f;
            var tools = Built<DesktopInteractionManager>("tools", ("_spacesPortHelper", Port()));
            Engine.BeginLoad();
            var pliers = new GameObject("pliers");
            pliers.transform.position = new Vector3(0, -1, 0);
            pliers.AddComponent<Rigidbody>().isKinematic = true;
            pliers.AddComponent<BoxCollider>();
            pliers.AddComponent<Grabbable>();
            pliers.AddComponent<MouseTool>().DesktopInteractionManager = tools;
            var clipping = pliers.AddComponent<ClippingTool>();
            Bind(clipping);
            // The clipping point gets a ChangeWireEnd set to Clipped, so using the pliers on an
            // end clips it.
            Set(Get<GameObject>(clipping, "clippingPoint").AddComponent<ChangeWireEnd>(), "changeToState", Clipped);
            // The mouse controller is disabled, so it acts only through the direct Grab call
            // below.
            var mouse = new GameObject("mouse").AddComponent<SYLERIX_Mouse_Controller>();
            mouse.enabled = false;
            Engine.EndLoad();
            Engine.Step(1);

            // Picking the pliers makes them the active tool, shows the return button, and turns
            // their collider off.
            mouse.Grab(pliers.GetComponent<Grabbable>());
            Assert.Same(pliers.GetComponent<MouseTool>(), tools.ActiveTool);
            Assert.True(tools.ReturnToolButton.activeSelf);
            Assert.False(pliers.GetComponent<BoxCollider>().enabled);
            pliers.transform.position = new Vector3(3, 3, 3);
            Engine.Step(1); // the frame of the pick ignores the click
            // The mouse is placed on the end's screen point. The click one step later applies the
            // pliers' clipping to that end.
            EngineInput.mousePosition = cam.WorldToScreenPoint(end.transform.position);
            EngineInput.Tap(KeyCode.Mouse0);
            Engine.Step(2);
            Assert.Equal(Clipped, end.EndState);

            tools.SetActiveTool(pliers.GetComponent<MouseTool>()); // the same tool again: nothing happens
            tools.ResetTool();
            Assert.Null(tools.ActiveTool);
            Assert.False(tools.ReturnToolButton.activeSelf);
            // ResetTool puts the pliers back where they were picked up, (0,-1,0), even after they
            // moved to (3,3,3), and turns their collider back on.
            Assert.Equal(new Vector3(0, -1, 0), pliers.transform.position);
            Assert.True(pliers.GetComponent<BoxCollider>().enabled);
            tools.ResetTool();
            // Setting the same tool again and resetting with no active tool together log two
            // messages starting with "What is happening?".
            Assert.Equal(2, Logs.Count(l => l.StartsWith("What is happening?")));
        }

        [Fact]
        public void DraggingFromOneTerminalToAnotherLaysAScrewedCable()
        {
            var cam = Camera();
            var (x, y) = (Terminal("X", Vector3.zero), Terminal("Y", new Vector3(0.5f, 0, 0)));
            // The inactive template, with a DesktopCableRemover on its body, is the machine's
            // black cable prefab.
            var template = NewWire("black", Vector3.zero, Vector3.right, active: false);
            template.transform.GetChild(2).gameObject.AddComponent<DesktopCableRemover>();
            var port = Port();
            var machine = Built<FinishedCableDispenser>("machine", ("blackCablePrefab", template.gameObject));
            var desk = Built<DesktopCabelingManager>("desk", ("SpacesPortHelper", port), ("CableManager", Built<CableManager>("cables")), ("cableDispenser", machine));
            desk.black.isOn = true;
            Engine.Step(1);
            // Moves the mouse to a world point's screen position, then steps once so the hover
            // state updates.
            void MouseAt(Vector3 p) { EngineInput.mousePosition = cam.WorldToScreenPoint(p); Engine.Step(1); }

            MouseAt(Vector3.zero);
            // Hovering X picks X's wire field and highlights X's screw.
            Assert.Same(x.wireSnapfield, desk.currentHitSnapField);
            Assert.True(x.screw.GetComponent<HighlightController>().IsMarked);
            EngineInput.Press(KeyCode.Mouse0);
            Engine.Step(1);
            MouseAt(new Vector3(0.5f, 0, 0)); // over Y, then released over nothing: no cable
            MouseAt(new Vector3(0.25f, 0.3f, 0));
            EngineInput.Release(KeyCode.Mouse0);
            Engine.Step(1);
            // Releasing away from a terminal lays no cable and clears Y's highlight.
            Assert.Empty(Object.FindObjectsOfType<WireController>());
            Assert.False(y.screw.GetComponent<HighlightController>().IsMarked);
            MouseAt(Vector3.zero);
            EngineInput.Press(KeyCode.Mouse0);
            Engine.Step(1);
            MouseAt(new Vector3(0.25f, 0.3f, 0)); // over nothing: the preview follows the mouse
            Assert.True(Get<LineRenderer>(desk, "lineRenderer").enabled);
            // The preview line drawn toward the mouse has 40 points.
            Assert.Equal(40, Get<LineRenderer>(desk, "lineRenderer").positionCount);
            MouseAt(new Vector3(0.5f, 0, 0));
            EngineInput.Release(KeyCode.Mouse0);
            Engine.Step(1);
            Engine.Wait(0.4f);
            // Releasing over Y lays one cable with its ends snapped into X and Y. After 0.4 s both
            // screws are tight and the preview is hidden.
            var cable = Assert.Single(Object.FindObjectsOfType<WireController>());
            Assert.Same(cable.OneEnd.GetComponent<Snappable>(), x.wireSnapfield.snappedObject);
            Assert.Same(cable.OtherEnd.GetComponent<Snappable>(), y.wireSnapfield.snappedObject);
            Assert.True(x.screw.IsTightlyScrewed && y.screw.IsTightlyScrewed);
            Assert.False(Get<LineRenderer>(desk, "lineRenderer").enabled);

            // Removal mode recolours its button. Grabbing the cable body then destroys the cable
            // within one step.
            desk.ToggleRemovalMode();
            Assert.Equal(Get<Color>(desk, "removalModeActiveButtonColor"), Get<UnityEngine.UI.Image>(desk, "removalModeButton").color);
            cable.transform.GetChild(2).GetComponent<Grabbable>().OnGrabbedEvent.Invoke();
            Engine.Step(1);
            Assert.True(cable == null);
        }

        // ---------------- helpers ----------------

        /// <summary>Turns the screws of the points tight (each takes 0.3 s).</summary>
        static void Tighten(params WireScrewedPoint[] points)
        {
            // All the turns start together, so a single 0.4 s wait covers them.
            foreach (var p in points) p.screw.AutoRotateScrew();
            Engine.Wait(0.4f);
        }

        /// <summary>
        /// Reads the screw's totalRotation field by name.
        /// </summary>
        static float TotalRotation(ScrewBehaviour screw) => Get<float>(screw, "totalRotation");

        /// <summary>A wire dispenser at the origin: its line runs from an anchor 1 m up down to the spawned wire's first end.</summary>
        static WireDispenseController Dispenser()
        {
            // An inactive template, marked as a dispenser wire, whose ends are 0.3 m apart going
            // down.
            var template = NewWire("dispenser wire", Vector3.zero, new Vector3(0, -0.3f, 0), dispenser: true, active: false);
            Engine.BeginLoad();
            var dispenser = new GameObject("dispenser").AddComponent<WireDispenseController>();
            var line = Child(dispenser, "line");
            line.AddComponent<DrawCable>();
            line.AddComponent<CurveCalculation>();
            line.AddComponent<Cable>();
            line.AddComponent<CableCollider>();
            var anchor = Child(dispenser, "anchor");
            anchor.transform.position = Vector3.up;
            anchor.transform.rotation = Quaternion.Euler(180, 0, 0); // the line leaves it downwards
            // The dispenser's fields are set by name before Bind and EndLoad.
            foreach (var (f, v) in new (string, object)[] { ("wirePrefab", template.gameObject), ("drawWire", line), ("ownWireAnchor", anchor.transform) }) Set(dispenser, f, v);
            Bind(dispenser);
            Engine.EndLoad();
            return dispenser;
        }

        /// <summary>A cabinet: terminals K1–K3 with cable meshes, a black wire, and the managers of cable materials, expected wiring, difficulty and desktop cabling.</summary>
        sealed class Cabinet
        {
            /// <summary>
            /// Field initialisers run before the constructor body, so the terminals, wire and
            /// difficulty manager exist when the constructor builds the managers that use them.
            /// </summary>
            public readonly WireScrewedPoint k1 = Terminal("K1", Vector3.zero, true), k2 = Terminal("K2", Vector3.right, true), k3 = Terminal("K3", Vector3.left, true);
            public readonly WireController wire = NewWire("wire", Vector3.zero, Vector3.right);
            public readonly CorrectCableingStateManager states;
            public readonly DifficultyManager difficulty = Built<DifficultyManager>("difficulty");
            public readonly DesktopCabelingManager desk;
            public readonly Material black;
            public readonly List<string> results = new List<string>();

            public Cabinet()
            {
                // Clearing PlayerPrefs keeps a difficulty stored by another test out of this one.
                PlayerPrefs.DeleteAll();
                var port = Port();
                var cables = Built<CableManager>("cables");
                // The black cable material is kept so tests can compare it with a mesh's material.
                black = cables.BlackCable;
                states = Built<CorrectCableingStateManager>("states", ("_difficultyManager", difficulty));
                states.everythingCorrect.AddListener(() => results.Add("correct"));
                states.somethingWrong.AddListener(() => results.Add("wrong"));
                // The cabinet's own wire serves as the machine's black prefab.
                var machine = Built<FinishedCableDispenser>("machine", ("blackCablePrefab", wire.gameObject));
                desk = Built<DesktopCabelingManager>("desk", ("SpacesPortHelper", port), ("CableManager", cables), ("cableDispenser", machine));
            }

            /// <summary>
            /// Finds the cableMesh object held by the terminal's CableMeshHandler and returns its
            /// controller.
            /// </summary>
            public CableMeshController Mesh(WireScrewedPoint point) => Get<GameObject>(point.GetComponent<CableMeshHandler>(), "cableMesh").GetComponent<CableMeshController>();

            /// <summary>Snaps the wire's ends into the two terminals and tightens both.</summary>
            public void Connect(WireController w, WireScrewedPoint a, WireScrewedPoint b)
            {
                a.wireSnapfield.ExtSnapObject(w.OneEnd.GetComponent<Snappable>());
                b.wireSnapfield.ExtSnapObject(w.OtherEnd.GetComponent<Snappable>());
                Tighten(a, b);
            }

            /// <summary>The control box's checker: one expected one-ended cable ("plug End 5") in terminal "a b X3 5", which shares its screw with a twin field.</summary>
            public CorrectCableingStateManagerOneEnded ControlBox(out GameObject plug)
            {
                // The twin terminal is given x3's screw and linked as its sameScrewSnapField, so a
                // cable in the twin counts against the same screw.
                var (x3, twin) = (Terminal("a b X3 5", new Vector3(0, -1, 0)), Terminal("twin", new Vector3(0, -1.1f, 0)));
                x3.wireSnapfield.sameScrewSnapField = twin.wireSnapfield;
                twin.screw = x3.screw;
                plug = NewWire("plug", new Vector3(0, -2, 0), new Vector3(1, -2, 0)).OneEnd.gameObject;
                plug.name = "plug End 5";
                // The same array is given for easy and hard, so the difficulty mode does not
                // change the expected wiring.
                var expected = new[] { new BedienkastenCableConnection { correctOneEndedCable = plug, connection1 = x3.wireSnapfield } };
                Port();
                return Make<CorrectCableingStateManagerOneEnded>("control box", ("_difficultyManager", difficulty), ("correctConnectionsEasy", expected),
                    ("correctConnectionsHard", expected), ("wrongHighlightConfig", Asset<HighlightingEffectConfiguration>("wrong highlight")));
            }
        }

        static Camera Camera()
        {
            // The MainCamera tag lets Camera.main find it. It sits 2 m back and looks along +z
            // toward the origin.
            var cam = new GameObject("camera") { tag = "MainCamera" }.AddComponent<Camera>();
            cam.transform.position = new Vector3(0, 0, -2);
            return cam;
        }

        /// <summary>
        /// Treats two vectors as equal when they are within the tolerance. GetHashCode returns 0
        /// for every vector, so hashing never separates vectors that Equals calls equal.
        /// </summary>
        sealed class VectorNear : IEqualityComparer<Vector3>
        {
            readonly float tolerance;
            public VectorNear(float tolerance) { this.tolerance = tolerance; }
            public bool Equals(Vector3 a, Vector3 b) => (a - b).magnitude <= tolerance;
            public int GetHashCode(Vector3 v) => 0;
        }
    }
}
