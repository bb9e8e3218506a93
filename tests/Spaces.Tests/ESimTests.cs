/*
 * Exercises the circuit simulation and the measuring devices built on it. Each test builds a small
 * network of nodes and conductors with the inherited helpers, advances the engine with Engine.Step
 * or Engine.Wait, and then checks node phases, device readings, log lines and display texts. One
 * test runs a text script through Host and searches its printed output. The others build
 * components directly. Profitest, FlukeBench, Loop, Phases and RcdCircuit assemble the shared
 * fixtures. Their objects get serialized fields through Set, then Bind, between Engine.BeginLoad
 * and Engine.EndLoad, before anything reads them.
 */
using System.Collections.Generic;
using System.Linq;
using ESim;
using Pritatec;
using TMPro;
using UnityEngine;
using Xunit;
using static ESim.ENode.Phase;

namespace Spaces.Tests
{
    /// <summary>Part 006: the circuit simulation and its testers (two-pole tester, installation tester, multifunction tester and its quiz).</summary>
    public class ESimTests : ESimTest
    {
        // The README's circuit: a supply node, a switched conductor to a lamp node, and a tester on the lamp and the neutral.
        const string Circuit = @"
new supply ENode
new lamp ENode
new neutral ENode
set supply.ENode._phase L1
set supply.ENode.startDistribution true
set neutral.ENode._phase N
new supply/wire Conductor
set supply/wire.Conductor._outNode lamp
new switch SwitchDevice
set switch.SwitchDevice.deviceConductors supply/wire
new tester DuspolMeasuringDevice
step
call tester.DuspolMeasuringDevice.SetNode1 lamp
call tester.DuspolMeasuringDevice.SetNode2 neutral
print lamp.ENode.phase
print tester.DuspolMeasuringDevice.measuredValue
print tester/VoltageDisplay.TextMeshProUGUI.text
call switch.SwitchDevice.SwitchAllConductors false
print lamp.ENode.phase
print tester.DuspolMeasuringDevice.measuredValue
call switch.SwitchDevice.SwitchAllConductors true
print tester/PhaseDisplay.TextMeshProUGUI.text
";

        /// <summary>
        /// Host runs the script and returns text holding "path.Component.field = value" for each
        /// print. Assert.Contains matches anywhere in that text, so the order of the prints is not
        /// checked here, only that each value appeared.
        /// </summary>
        [Fact] // through Host: the phase reaches the lamp only with the switch closed, and the tester reads it
        public void SwitchedSupplyReachesTheLampAndTheTesterReadsItFromHost()
        {
            string output = Host(Circuit);
            Assert.Contains("lamp.ENode.phase = L1", output);
            Assert.Contains("tester.DuspolMeasuringDevice.measuredValue = 230", output);
            Assert.Contains("tester/VoltageDisplay.TextMeshProUGUI.text = 230", output);
            Assert.Contains("lamp.ENode.phase = None", output);
            Assert.Contains("tester.DuspolMeasuringDevice.measuredValue = 0", output); // the tester follows the node
            Assert.Contains("tester/PhaseDisplay.TextMeshProUGUI.text = 50 Hz", output);
        }

        [Fact]
        public void PhaseSpreadsThroughClosedConductorsAndDropsBehindAnOpenOne()
        {
            // Only nodes made with source: true start the distribution; A and B get their phase
            // from it through the wires on the next step.
            var supply = Node("S", L1, source: true);
            var a = Node("A");
            var b = Node("B");
            var first = Wire(supply, a);
            // The two extra numbers feed the resistance expected below. The default wire adds the
            // 1/2.5 term and this one the 2/1.5 term, each scaled by 0.0178571.
            Wire(a, b, 2f, 1.5f);
            var seen = new List<ENode.Phase>();
            // Recording every change on B lets the test check that each phase change raises
            // OnNodeDataChanged exactly once.
            b.OnNodeDataChanged += n => seen.Add(n.phase);
            Engine.Step(1);
            Assert.Equal("S->A", first.name);
            // After one step B carries the supply's phase, 230 V and angle 0, and remembers the
            // supply as the node it was fed from.
            Assert.Equal((L1, 230f, 0f, supply), (b.phase, b.voltagePotential, b.phaseAngle, b.distributionNode));
            // Worked value: 0.0178571 · (0.4 + 1.3333) = 0.0178571 · 1.7333 ≈ 0.030952 Ω across
            // both wires in series, checked to six decimals.
            Assert.Equal(0.0178571f * (1 / 2.5f + 2 / 1.5f), supply.GetResistanceToNode(b), 6);
            Assert.Equal(0f, b.GetResistanceToNode(b));

            first.SwitchConductor(false);
            Assert.Equal((None, 0f), (b.phase, b.voltagePotential));
            // With the path open there is no resistance to report, and -1 stands for that.
            Assert.Equal(-1f, supply.GetResistanceToNode(b));
            // Exactly two notifications: L1 when the step fed B, None when the first wire opened.
            // Nothing fires twice.
            Assert.Equal(new[] { L1, None }, seen);

            supply.phase = L3;
            // Closing the wire again pushes the supply's current phase, so B comes back as L3 with
            // angle 240 rather than the earlier L1.
            first.SwitchConductor(true);
            Assert.Equal((L3, 240f), (b.phase, b.phaseAngle));
            supply.phase = plus;
            // DistributePower on the conductor repropagates the new phase without another engine
            // step. A DC phase gives 24 V and angle -1.
            first.DistributePower();
            Assert.Equal((24f, -1f), (b.voltagePotential, b.phaseAngle));
        }

        [Fact]
        public void ParallelWiresToOneNodeKeepItLiveWhenOneOpens()
        {
            var supply = Node("S", L1, source: true);
            var a = Node("A");
            var first = Wire(supply, a);
            Wire(supply, a);
            Engine.Step(1);
            Assert.Equal(L1, a.phase);
            first.SwitchConductor(false);
            // A node stays live while any closed conductor still reaches it from a source.
            Assert.Equal(L1, a.phase); // still fed through the second wire
        }

        [Fact] // a switch device with a lamp watching its output
        public void PowerCheckLightsTheLampWhileTheSwitchDeviceConducts()
        {
            var supply = Node("S", L1, source: true);
            var socket = Node("socket");
            var wire = Wire(supply, socket);
            var lamp = new GameObject("lamp");
            // Make creates the component and fills the named serialized fields from the name/value
            // pairs.
            var device = Make<SwitchDevice>("switch", ("deviceConductors", new List<Conductor> { wire }));
            var check = Make<PowerCheck>("check", ("measurePointsToCheck", new[] { new PowerCheck.MeasurePointCondition { gameObjectPoweringMP = socket, phaseNeeded = L1 } }),
                ("gameObjectsToActivate", new[] { lamp }), ("gameObjectActivationState", true));
            var events = new List<string>();
            // Get reads the listed field by name, so these listeners attach to the check's own
            // event objects.
            Get<UnityEngine.Events.UnityEvent>(check, "OnAllPoweringConditionsMet").AddListener(() => events.Add("met"));
            Get<UnityEngine.Events.UnityEvent>(check, "OnPoweringConditionsNotMet").AddListener(() => events.Add("not met"));
            device.OnSwitchedOff.AddListener(() => events.Add("off"));
            // The lamp starts inactive, so only the check can switch it on.
            lamp.SetActive(false);
            Engine.Step(2);
            Assert.True(lamp.activeSelf && check.ConditionsMet && device.isSwitchedOn);

            device.SwitchAllConductors(false);
            // Opening the device's conductors drops the socket's phase at once, without a step.
            Assert.Equal(None, socket.phase);
            Engine.Step(1);
            Assert.False(lamp.activeSelf || check.ConditionsMet);
            // The order shows the timing. "off" fires inside SwitchAllConductors, while the check
            // only notices the lost phase on the next step, so "not met" comes after it.
            Assert.Equal(new[] { "met", "off", "not met" }, events);
        }

        [Fact] // the RCD's switch opens its conductors only through the switch's events, as the scene wires them
        public void TrippedRcdCutsItsCircuitAndKnowsWhichNodesItGuards()
        {
            var (rcd, supply, guarded) = RcdCircuit();
            Engine.Step(1);
            // Only nodes past the RCD's own conductors count as its circuit. The supply before it
            // does not, and a null node returns false instead of throwing.
            Assert.True(rcd.checkRCDCircuitForMeasurePoint(guarded));
            Assert.False(rcd.checkRCDCircuitForMeasurePoint(supply));
            Assert.False(rcd.checkRCDCircuitForMeasurePoint(null));
            Assert.Equal(L1, guarded.phase);

            // false flips the switch up. RcdCircuit wires up to open the conductors, so the
            // guarded node goes dead.
            rcd.flipRCDSwitch(false);
            Assert.True(Get<FlipSwitch>(rcd, "flipSwitch").IsUp);
            Assert.Equal(None, guarded.phase);
            rcd.flipRCDSwitch(true);
            Assert.Equal(L1, guarded.phase);
        }

        [Fact]
        public void RcdGuardsANodeThatIsAlsoWiredFromOutsideIt()
        {
            var (rcd, _, guarded) = RcdCircuit();
            var lamp = Node("lamp");
            // The spare node is no source, so the lamp is fed only through the guarded node, yet
            // it also hangs off a second conductor.
            Wire(Node("spare"), lamp);
            Wire(guarded, lamp);
            Engine.Step(1);
            Assert.True(rcd.checkRCDCircuitForMeasurePoint(lamp));
        }

        [Fact]
        public void MisbuiltPartsOfTheNetworkAreReported()
        {
            // Made with Make instead of Node, so the dangling conductor below is this node's only
            // child conductor.
            var supply = Make<ENode>("S", ("_phase", L1), ("startDistribution", true));
            Engine.BeginLoad();
            // Adding the conductor inside a load lets it register with its parent node without an
            // out node being set.
            new GameObject("dangling").AddComponent<Conductor>().transform.SetParent(supply.transform, false);
            Engine.EndLoad();
            Make<SwitchDevice>("empty");
            var other = Node("T", L2, source: true);
            var far = Node("far");
            Wire(other, far);
            // calculateResistanceTo makes the node log its resistance to far during the step. The
            // log text below starts with " T", with a leading space.
            Set(other, "calculateResistanceTo", far);
            Engine.Step(1);
            Assert.Contains(Logs, l => l.Contains("Conductor Error: ") && l.Contains("has no out Node assigned"));
            Assert.Contains(Logs, l => l.StartsWith("Error: ") && l.Contains("has no OUT Node assigned"));
            Assert.Contains(Logs, l => l.Contains("There are no conductors assigned to <color=yellow>empty</color>"));
            Assert.Contains(Logs, l => l.StartsWith("Resistance between <color=yellow> T</color> and <color=yellow>far</color>"));
        }

        // ---------------- two-pole tester ----------------

        [Fact]
        public void TwoPoleTesterShowsVoltageStepsAndTheRotatingField()
        {
            // Phases gives L1 at 0°, L2 at 120°, L3 at 240° and a neutral, all set directly
            // without a step.
            var (l1, l2, l3, n) = Phases();
            var tester = Built<DuspolMeasuringDevice>("duspol");
            tester.SetNode1(l1);
            tester.SetNode2(n);
            // Line to neutral reads 230 V with rotation 0, since a neutral gives no phase order.
            Assert.Equal((230f, 0), (tester.measuredValue, tester.measuredPhaseRotation));
            Assert.Equal(("230", "50 Hz"), (Text(tester, "VoltageDisplay"), Text(tester, "PhaseDisplay")));
            // At 230 V the 50, 120 and 230 markers light and the 400 marker stays dark.
            Assert.Equal(new[] { true, true, true, false }, Halos(tester, "red50Halo", "red120Halo", "red230Halo", "red400Halo"));
            Assert.True(Get<GameObject>(tester, "Vac").activeSelf);

            tester.SetNode2(l2);
            // Line to line: 2 · 230 · sin 60° ≈ 398.37 V, and L1 then L2 counts as clockwise (1).
            Assert.Equal(("398.37", 1), (Text(tester, "VoltageDisplay"), tester.measuredPhaseRotation));
            Assert.Equal("greenEmissive", Get<MeshRenderer>(tester, "phaseRotationCW").sharedMaterial.name);
            Assert.Equal(new[] { true, false, true }, Halos(tester, "greenRightHalo", "greenLeftHalo", "red400Halo"));

            tester.SetNode1(l2); tester.SetNode2(l1);
            Assert.Equal(-1, tester.measuredPhaseRotation);
            tester.SetNode1(l1); tester.SetNode2(l3); // 0 − 240: the wrap-around pair counts the other way
            Assert.Equal(-1, tester.measuredPhaseRotation);
            // L3 then L1 goes from 240° on to 360°, the forward direction, so it reads 1 again.
            tester.SetNode1(l3);
            tester.SetNode2(l1);
            Assert.Equal(1, tester.measuredPhaseRotation);
            Assert.Equal("greenEmissive", Get<MeshRenderer>(tester, "phaseRotationCW").sharedMaterial.name);
        }

        [Fact]
        public void TwoPoleTesterFindsContinuityAndASinglePoleOnALiveWire()
        {
            var supply = Node("S", L1, source: true);
            var a = Node("A");
            var far = Node("far");
            Wire(supply, a);
            Wire(a, far, 100f, 1.5f); // 1.19 Ω: no continuity
            Engine.Step(1);
            var tester = Built<DuspolMeasuringDevice>("duspol");
            tester.SetNode1(supply);
            tester.SetNode2(a);
            // Supply and A are joined by a short wire, so continuity lights, and the
            // outer-conductor marker lights because a probe touches a live node.
            Assert.Equal(new[] { true, true }, Halos(tester, "yellowDurchgangsHalo", "redAussenleiterHalo"));
            // Far lies behind about 1.19 Ω, which no longer counts as continuity. The live marker
            // stays on.
            tester.SetNode2(far);
            Assert.Equal(new[] { false, true }, Halos(tester, "yellowDurchgangsHalo", "redAussenleiterHalo"));

            tester.SetNode2(null); // one probe on the live wire
            Assert.Equal(0f, tester.measuredValue);
            Assert.Equal(new[] { false, true, false }, Halos(tester, "yellowDurchgangsHalo", "redAussenleiterHalo", "red50Halo"));
            tester.SetNode1(Node("dead"));
            Assert.False(Halos(tester, "redAussenleiterHalo")[0]);
        }

        [Fact]
        public void MeasuredValuesAreRoundedToTheDeviceDigits()
        {
            var (l1, l2, _, _) = Phases();
            // Built with roundToDigits 1, so 398.37 shows as 398.4.
            var tester = Built<DuspolMeasuringDevice>("duspol", ("roundToDigits", 1));
            tester.SetNode1(l1);
            tester.SetNode2(l2);
            Assert.Equal("398.4", tester.formattedMeasuredValue);
            // -1 switches rounding off: Evaluate then formats the raw float, so the expected text
            // comes from the float's own ToString.
            tester.roundToDigits = -1;
            tester.Evaluate();
            Assert.Equal(398.37f.ToString(), tester.formattedMeasuredValue);
            // With alwaysEvaluate off, SetNode no longer measures, so the old reading stays until
            // Evaluate is called.
            tester.alwaysEvaluate = false;
            tester.SetNode2(null);
            Assert.Equal(398.37f.ToString(), tester.formattedMeasuredValue); // nothing read until told so
        }

        // ---------------- installation tester ----------------

        [Fact]
        public void InstallationTesterReadsVoltageLiveAndTheLoopImpedanceOnStart()
        {
            var (l1, l2, _, n) = Phases();
            // With both arguments null the helper supplies a default RCD and an NPE ground node.
            var p = Profitest(null, null);
            Engine.Step(1);
            Assert.Equal(ProfitestMeasuringDevice.Measurements.RLo, Get<ProfitestMeasuringDevice.Measurements>(p, "activeMeasurementMenu"));
            Assert.Equal("0.00", Value(p, "rLo", 1)); // not calibrated
            p.SetNode1(l1);
            p.SetNode2(n);
            // SetMeasurement takes an index that differs from the Measurements values. In these
            // tests 0 opens RE, 1 rLo, 7 u1, 8 iN, 10 zLPE and 11 zLN.
            p.SetMeasurement(7);
            // u1 shows voltage and frequency, and formattedMeasuredValue follows the voltage.
            Assert.Equal(("230", "50.0", "230"), (Value(p, "u1", 0), Value(p, "u1", 1), p.formattedMeasuredValue));
            p.SetNode2(l2);
            Assert.Equal("398.37", Value(p, "u1", 0));

            // Loop returns a socket fed from L1 and a node fed from a PE source, each 0.1 Ω from
            // its source.
            var (socket, pe) = Loop("earth", PE, "pe");
            Engine.Step(1);
            p.SetNode1(socket);
            p.SetNode2(pe);
            p.SetMeasurement(10);
            p.startButton(); // the first press switches the screen on
            Assert.True(Get<GameObject>(p, "screen").activeSelf);
            // The wait lets the first press finish before the second starts the measurement. The
            // walking icon shows while it runs.
            Engine.Wait(0.3f);
            p.startButton();
            Assert.True(p.walkingIcon.activeSelf);
            // After 1.1 s the loop result is shown in the menu's values: impedance in slot 0,
            // current in slot 1, voltage in slot 3.
            Engine.Wait(1.1f);
            Assert.Equal(("1", "153.33", "230"), (Value(p, "zLPE", 0), Value(p, "zLPE", 1), Value(p, "zLPE", 3))); // 0.1 + 0.4 + 0.1 + 0.4 Ω; 230 V / 1.5 Ω
            // The log names each hop of the loop and ends with the same 1 Ω.
            Assert.Contains("Impedance socket -> HAK -> trafo -> HAK -> pe: 1", Logs);
        }

        [Fact] // mended: Z_LN measured nothing and showed whatever value was left from before
        public void InstallationTesterMeasuresTheLineNeutralLoopOnStart()
        {
            // Same loop as the earth test, but the return comes from an NPE source, so the
            // line–neutral menu has a loop to measure.
            var (socket, neutral) = Loop("pen", NPE, "neutral");
            var p = Profitest(null, Node("ground", ground));
            Engine.Step(1);
            p.SetNode1(socket);
            p.SetNode2(neutral);
            // Index 11 opens the zLN menu; its values fill in the same slots as zLPE's.
            p.SetMeasurement(11);
            p.startButton();
            Engine.Wait(0.3f);
            p.startButton();
            Engine.Wait(1.1f);
            Assert.Equal(("1", "153.33", "230"), (Value(p, "zLN", 0), Value(p, "zLN", 1), Value(p, "zLN", 3)));
        }

        [Fact] // mended: with the second probe unplugged, the earth test threw while logging the third probe's loop
        public void InstallationTesterEarthTestRunsWithTheSecondProbeUnplugged()
        {
            var (socket, pe) = Loop("earth", PE, "pe");
            var p = Profitest(null, null);
            Engine.Step(1);
            // RE works with the first and third probes. SetNode2 is never called, so the second
            // probe stays empty.
            p.SetMeasurement(0);
            p.SetNode1(socket);
            p.SetNode3(pe);
            // Evaluate runs the measurement directly, without the two start presses.
            p.Evaluate();
            Assert.Contains("Impedance socket -> HAK -> trafo -> HAK -> pe: 1", Logs);
        }

        [Fact]
        public void InstallationTesterRefusesLiveDeadOrNeutralProbesWithItsPopups()
        {
            var (l1, _, _, n) = Phases();
            var dead = Node("dead");
            var p = Profitest(null, null);
            Engine.Step(1);
            p.SetNode1(l1);
            p.SetNode2(n);
            p.Evaluate(); // RLo on live probes
            // The popup index tells which refusal showed: 4 for live probes on RLo.
            Assert.Equal(4, OpenPopUp(p));
            p.SetMeasurement(10);
            p.SetNode1(dead);
            p.SetNode2(l1);
            p.Evaluate();
            // Popup 2 when only the return probe is live, and popup 1 when both are dead.
            Assert.Equal(2, OpenPopUp(p)); // only the return is live
            p.SetNode2(dead);
            p.Evaluate();
            Assert.Equal(1, OpenPopUp(p));
            p.SetNode1(l1);
            p.SetNode2(n);
            p.Evaluate();
            Assert.Equal(3, OpenPopUp(p)); // neutral is no loop return
            // A refused loop test leaves the menu's standardValue "- -" in place of a number.
            Assert.Equal("- -", Value(p, "zLPE", 0));

            var (far, near) = (Node("far"), Node("near")); // dead nodes 0.5 Ω apart: RLo adds the probes' 0.45 Ω until calibrated
            var link = Wire(far, near);
            Engine.Step(1);
            link.resistance = 0.5f;
            p.SetMeasurement(1);
            p.SetNode1(far);
            p.SetNode2(near);
            p.Evaluate();
            // Worked value: 0.5 Ω of wire plus the probes' 0.45 Ω reads 0.95. The second slot
            // shows the stored calibration, still 0.00.
            Assert.Equal(("0.95", "0.00"), (Value(p, "rLo", 0), Value(p, "rLo", 1)));
            // Calibration stores the 0.45 Ω probe offset, so the next reading is 0.95 − 0.45 =
            // 0.5, with 0.45 shown beside it.
            p.Calibrate(true);
            p.Evaluate();
            Assert.Equal(("0.5", "0.45"), (Value(p, "rLo", 0), Value(p, "rLo", 1)));

            p.SetMeasurement(0); // RE: a live third probe refuses too
            p.SetNode3(l1);
            p.Evaluate();
            // Popup 4 again, this time raised by the live third probe.
            Assert.Equal(4, OpenPopUp(p));
        }

        [Fact]
        public void InstallationTesterTripsTheRcdOnlyAcrossItsCircuitAndIgnoresBouncedPresses()
        {
            var (rcd, supply, guarded) = RcdCircuit();
            var pe = Node("pe", PE);
            var p = Profitest(rcd, null);
            Engine.Step(1);
            p.SetNode1(supply);
            p.SetNode2(pe);
            // Index 8 opens the iN menu, the RCD trip test.
            p.SetMeasurement(8);
            p.iButton();
            p.iButton(); // within the cooldown: ignored
            Engine.Wait(3.2f);
            // With neither probe on the guarded node the test shows "- - m" and the guarded node
            // stays live.
            Assert.Equal("- - m", Value(p, "iN", 0)); // both outside the RCD: nothing trips
            Assert.Equal(L1, guarded.phase);

            p.SetNode1(guarded);
            p.iButton();
            Engine.Wait(3.2f);
            // Once a probe sits past the RCD it trips: the trip time shows as padded "18 m", the
            // flip switch goes up, and the guarded node loses its phase.
            Assert.Equal("        18 m", Value(p, "iN", 0));
            Assert.True(Get<FlipSwitch>(rcd, "flipSwitch").IsUp);
            Assert.Equal(None, guarded.phase);

            rcd.flipRCDSwitch(true);
            p.SetMeasurement(10); // the loop test trips it as well, and shows popup 1 instead of a value
            p.Evaluate();
            Assert.Equal(1, OpenPopUp(p));
            Assert.False(rcd.isSwitchedOn);
        }

        // ---------------- multifunction tester with snap-on probes, and its quiz ----------------

        [Fact]
        public void MultifunctionTesterReadsTheNodesItsProbesAreSnappedTo()
        {
            // The bench builds its own RCD circuit, probes, screen, quiz and tester, and records
            // the tester's last reading in Last.
            var b = new FlukeBench();
            var (l1, _, _, n) = Phases();
            var (a, far) = (Node("A", L1), Node("B", L1));
            var w = Wire(a, far);
            // With calculation off, the wire keeps the fixed 0.5 Ω the RLO reading is checked
            // against.
            w.calculateResistance = false;
            w.resistance = 0.5f;
            Engine.Step(1);
            Assert.True(Get<GameObject>(b.screen, "mainScreen").activeSelf);
            // Only the L and N probes are shown at first; the PE probe and the plug stay hidden.
            Assert.False(b.PE.gameObject.activeSelf || b.SchuKo.gameObject.activeSelf);

            b.fluke.SetMode(4);
            b.Snap(b.L, l1);
            b.Snap(b.N, n);
            // Mode 4 is voltage: snapping both probes yields 230 V with the nodes listed as L then
            // N.
            Assert.Equal((FlukeController.SampleMode.V, 230f), (b.Last.mode, b.Last.value));
            Assert.Equal(new[] { l1, n }, b.Last.nodes);
            // While a quiz runs, the voltage field shows the quiz banner instead of the reading.
            Assert.Equal("   Quiz Time!   ", Get<TextMeshProUGUI>(b.screen, "uMeasuredVoltText").text);

            b.fluke.SetMode(0);
            b.Snap(b.L, a);
            b.Snap(b.N, far);
            b.fluke.StartOnButtonPressed();
            // Mode 0 is RLO. The reading taken on the start button is the wire's fixed 0.5 Ω.
            Assert.Equal((FlukeController.SampleMode.RLO, 0.5f), (b.Last.mode, b.Last.value));

            b.fluke.SetMode(1); // the RCD test takes the plug: the single probes go back and hide
            Assert.True(b.SchuKo.gameObject.activeSelf);
            Assert.False(b.L.gameObject.activeSelf);
            Assert.Null(b.L.GetComponent<Snappable>().CurrentSnapField);
            b.fluke.StartOnButtonPressed();
            Assert.Equal(-1f, b.Last.value); // not plugged in
            b.Snap(b.SchuKo, Node("socket"));
            b.fluke.StartOnButtonPressed();
            // Once the plug is snapped, the RCD test reads 18 with no node list and trips the
            // bench's RCD.
            Assert.Equal((FlukeController.SampleMode.DELTA_T, 18f), (b.Last.mode, b.Last.value));
            Assert.Null(b.Last.nodes);
            Assert.False(b.rcd.isSwitchedOn);
            b.fluke.StartOnButtonPressed();
            Assert.Equal(-1f, b.Last.value); // tripped already
        }

        [Fact]
        public void MultifunctionTesterFormatsItsValuesAndChecksThePhaseOrder()
        {
            var screen = Built<ProfitestScreenController>("screen");
            // Values of -1 become "---" or "> 1MΩ" depending on the mode. 1500 in DELTA_T shows as
            // 1.5 S, 2500 in RISO as 2.5 kΩ.
            Assert.Equal(new[] { "0.5 Ω", "---", "> 1MΩ", "1.5 S", "2.5 kΩ", "23.7 mA", "230 V" }, new[] {
                screen.formatMeasuredValue(0.5f, FlukeController.SampleMode.RLO), screen.formatMeasuredValue(-1f, FlukeController.SampleMode.V),
                screen.formatMeasuredValue(-1f, FlukeController.SampleMode.RISO), screen.formatMeasuredValue(1500f, FlukeController.SampleMode.DELTA_T),
                screen.formatMeasuredValue(2500f, FlukeController.SampleMode.RISO), screen.formatMeasuredValue(23.7f, FlukeController.SampleMode.I_DELTA_N),
                screen.formatMeasuredValue(230f, FlukeController.SampleMode.V) });
            // A rotation of -1 shows as "321".
            screen.SetUMeasureValue(230f, 50f, -1);
            Assert.Equal(("230 V", "50 Hz", "321"), (Get<TextMeshProUGUI>(screen, "uMeasuredVoltText").text, Get<TextMeshProUGUI>(screen, "uMeasuredHZText").text,
                Get<TextMeshProUGUI>(screen, "phaseMeasuredRotationText").text));
            screen.SetRLOMeasureValue(1.23456f);
            // RLO keeps three decimals: 1.23456 shows as 1.235Ω.
            Assert.Equal("1.235Ω", Get<TextMeshProUGUI>(screen, "rloMeasuredOhmText").text);

            var (l1, l2, l3, n) = Phases();
            // Both cyclic orders of L1, L2, L3 give 1, the reversed order gives -1, and a repeated
            // phase or a neutral gives 0.
            Assert.Equal(new[] { 1, 1, -1, 0, 0 }, new[] { FlukeController.EvaluatePhaseRotation(l1, l2, l3), FlukeController.EvaluatePhaseRotation(l2, l3, l1),
                FlukeController.EvaluatePhaseRotation(l1, l3, l2), FlukeController.EvaluatePhaseRotation(l1, l1, l2), FlukeController.EvaluatePhaseRotation(l1, l2, n) });
            var fluke = new FlukeBench().fluke;
            // DC paired with AC gives false; plus against minus gives true.
            Assert.False(fluke.EvaluateVoltage(Node("plus", plus), l1)); // DC against AC reads nothing
            Assert.True(fluke.EvaluateVoltage(Node("plus2", plus), Node("minus", minus)));
        }

        [Fact]
        public void MeasurementQuizAsksForTheReadingAndPassesTheTaskState()
        {
            var b = new FlukeBench();
            var (l1, _, _, n) = Phases();
            var done = new GameObject("done");
            done.SetActive(false);
            var fsm = Make<PlayMakerFSM>("fsm");
            // The state expects L on the neutral and N on L1, the reverse of the snaps below.
            // InterchangeableProbePlacement lets the swapped placement count.
            Make<MeasurementStateController>("states", ("fSM", fsm), ("quizManager", b.quiz), ("fsmEvent_AllConditionsMet", "all"),
                ("fsmEvent_AllConditionsMetAtLeastOnce", "all once"), ("measurementStates", new[] { new MeasurementStateController.MeasurementState {
                    Name = "socket", sampleMode = FlukeController.SampleMode.V, eNodeL = n, eNodeN = l1, InterchangeableProbePlacement = true,
                    fsmEventName = "socket measured", feedbackGO = done, onConditionMet = new UnityEngine.Events.UnityEvent() } }));
            Engine.Step(1);
            b.fluke.SetMode(4);
            b.Snap(b.L, l1);
            b.Snap(b.N, n);
            // The quiz question appears only after these steps following the reading.
            Engine.Step(2);
            Assert.Equal("Welchen Wert erwarten Sie für diese V Messung?", Get<TextMeshProUGUI>(b.quiz, "questionTMP").text);
            // Four fixed choices; "230 V", at index 2, is the right one for this reading.
            Assert.Equal(new[] { "0 V", "24 V", "230 V", "398.37 V" }, b.Answers().Select(x => x.GetComponentInChildren<TextMeshProUGUI>().text));
            Assert.Equal("1/1", Get<TextMeshProUGUI>(b.quiz, "counterTMP").text);

            b.Answers()[1].OnClick.Invoke();
            Assert.Equal("Falsch: Wiederholen Sie bitte die V Messung.", Get<TextMeshProUGUI>(b.quiz, "questionTMP").text);
            Assert.Equal(Color.red, b.Answers()[1].disabledColor);
            // A wrong answer marks that button red and sends nothing to the state machine.
            Assert.Empty(fsm.Fsm.ReceivedEvents);

            b.fluke.StartOnButtonPressed(); // measure again, answer right
            Engine.Step(2);
            b.Answers()[2].OnClick.Invoke();
            Assert.Equal(Color.green, b.Answers()[2].disabledColor);
            Assert.All(b.Answers(), x => Assert.False(x.IsInteractable));
            Assert.Equal("230 V", Get<TextMeshProUGUI>(b.screen, "uMeasuredVoltText").text);
            // The state's own event comes first, then "all once", then "all". The state's feedback
            // object is switched on as well.
            Assert.Equal(new[] { "socket measured", "all once", "all" }, fsm.Fsm.ReceivedEvents);
            Assert.True(done.activeSelf);
            Assert.Contains("Measurement state V socket is met!", Logs);
        }

        [Fact] // mended: wrong answers were never counted, so the solution showed at once or never
        public void QuizRevealsTheSolutionOnlyAfterTheAllowedWrongTries()
        {
            var b = new FlukeBench();
            // The solution may show only once two wrong tries on one measurement have been
            // counted.
            Set(b.quiz, "nrOfTriesUntilSolutionIsShown", 2);
            var (l1, _, _, n) = Phases();
            Engine.Step(1);
            b.fluke.SetMode(4);
            b.Snap(b.L, l1);
            b.Snap(b.N, n);
            Engine.Step(2);
            b.Answers()[0].OnClick.Invoke();
            // One wrong try: the right answer, index 2, is not coloured yet.
            Assert.NotEqual(Color.green, b.Answers()[2].disabledColor);
            b.fluke.StartOnButtonPressed(); // the same measurement again keeps the count
            Engine.Step(2);
            b.Answers()[3].OnClick.Invoke();
            // The second wrong try on the same measurement reaches the limit, and the right answer
            // turns green.
            Assert.Equal(Color.green, b.Answers()[2].disabledColor);

            // Moving N onto L2 is a new measurement, so the count starts from zero.
            b.Snap(b.N, Node("N2", L2)); // another measurement starts a fresh count
            Engine.Step(2);
            b.Answers()[0].OnClick.Invoke();
            Assert.NotEqual(Color.green, b.Answers()[3].disabledColor);
        }

        [Fact] // mended: the tester listed its phase-rotation probes as L, PE, N while the task states read L, N, PE
        public void PhaseRotationTaskChecksEachProbeOnItsOwnNode()
        {
            var b = new FlukeBench();
            var (l1, l2, l3, _) = Phases();
            var fsm = Make<PlayMakerFSM>("fsm");
            // As the tooltips say: the L1 probe on eNodeL, the L2 probe on eNodeN, the L3 probe on eNodePE.
            var state = new MeasurementStateController.MeasurementState { sampleMode = FlukeController.SampleMode.PHASE_ROT, eNodeL = l1, eNodeN = l2, eNodePE = l3, fsmEventName = "rotation" };
            Make<MeasurementStateController>("states", ("fSM", fsm), ("quizManager", b.quiz), ("measurementStates", new[] { state }));
            Engine.Step(1);
            // Mode 3 is phase rotation; it needs all three single probes snapped.
            b.fluke.SetMode(3);
            b.Snap(b.L, l1);
            b.Snap(b.PE, l3);
            b.Snap(b.N, l2);
            // L on L1, PE on L3, N on L2 reads counter-clockwise.
            Assert.Equal((FlukeController.SampleMode.PHASE_ROT, -1f), (b.Last.mode, b.Last.value)); // counter-clockwise
            Engine.Step(2);
            b.Answers()[0].OnClick.Invoke(); // "321"
            // Both probes are released before they are snapped onto the other nodes.
            b.ProbeRemoved(b.PE);
            b.ProbeRemoved(b.N);
            Assert.DoesNotContain(Logs, l => l.Contains("is met!"));
            b.Snap(b.PE, l2);
            b.Snap(b.N, l3);
            // Swapping the PE and N probes gives L1, L2, L3 in the order read, so the reading
            // turns clockwise.
            Assert.Equal((FlukeController.SampleMode.PHASE_ROT, 1f), (b.Last.mode, b.Last.value));
            Engine.Step(2);
            b.Answers()[2].OnClick.Invoke(); // "123"
            Assert.Contains("Measurement state PHASE_ROT  is met!", Logs);
            Assert.Equal("rotation", fsm.Fsm.ReceivedEvents[0]); // the first event: the counter-clockwise answer met nothing

            b.ProbeRemoved(b.N);
            // Releasing a probe closes the quiz canvas.
            Assert.False(Get<GameObject>(b.quiz, "QuizCanvas").activeSelf);
        }

        // ---------------- helpers ----------------

        static string Value(ProfitestMeasuringDevice p, string menu, int i) =>
            Get<ProfitestMeasuringDevice.ProfitestMenu>(p, menu).values[i].textField.text;
        /// <summary>
        /// Index of the first active popup, or -1 when none is open.
        /// </summary>
        static int OpenPopUp(ProfitestMeasuringDevice p) => System.Array.FindIndex(Get<GameObject[]>(p, "popUps"), g => g.activeSelf);

        /// <summary>The installation tester with every menu (four values, two help screens, eleven status icons), five popups, six voltage markers and five context buttons.</summary>
        static ProfitestMeasuringDevice Profitest(RCD rcd, ENode ground)
        {
            // The whole device is assembled inside a load so its fields are in place before the
            // load ends.
            Engine.BeginLoad();
            var p = new GameObject("profitest").AddComponent<ProfitestMeasuringDevice>();
            // Creates count children named name plus index, such as popUp0 to popUp4.
            GameObject[] Many(string name, int count) => Enumerable.Range(0, count).Select(i => Child(p, name + i)).ToArray();
            // Each pair maps a menu field to its Measurements value. These values are not the
            // indices SetMeasurement takes.
            foreach (var (field, m) in new[] { ("rE", 0), ("rLo", 1), ("rIso", 2), ("iN", 3), ("iF", 4), ("zLPE", 5), ("zLN", 6), ("u1", 7), ("u3", 8), ("none", 9) })
            {
                var menu = Get<ProfitestMeasuringDevice.ProfitestMenu>(p, field); // as the serializer made it: submenuValues left empty
                menu.measurement = (ProfitestMeasuringDevice.Measurements)m;
                menu.measurementScreen = Child(p, field);
                // Every value has "---" for not measured and "- -" as its standard text, which
                // refused tests show.
                menu.values = Enumerable.Range(0, 4).Select(i => new ProfitestMeasuringDevice.MeasuredValue { textField = Child(p, field + i).AddComponent<TextMeshPro>(), notMeasured = "---", standardValue = "- -" }).ToArray();
                (menu.helpScreens, menu.submenus, menu.secondaryIcons) = (Many(field + "help", 2), Many(field + "sub", 2), Many(field + "icon", 11));
                // Only context button 1 is enabled in each menu.
                menu.enabledContextButtonIndices = new[] { 1 };
                // The menu is written back by name, so the changes hold whether the menu is a
                // value or a reference.
                Set(p, field, menu);
            }
            Set(p, "popUps", Many("popUp", 5));
            Set(p, "subMenuMarkers", Many("marker", 6));
            Set(p, "contextButtonColliders", Enumerable.Range(0, 5).Select(i => { var b = Child(p, "button" + i); b.AddComponent<Pressable>(); return b.AddComponent<BoxCollider>(); }).ToArray());
            // Without a given RCD or ground node, the device gets a fresh RCD and an NPE ground
            // node.
            Set(p, "rcd", rcd ?? Built<RCD>("rcd"));
            Set(p, "groundMP", ground ?? Node("ground", NPE));
            Bind(p);
            Engine.EndLoad();
            return p;
        }

        /// <summary>The multifunction tester on its screen and quiz, four probes (mouse tools with highlights) and the RCD of its socket circuit.</summary>
        sealed class FlukeBench
        {
            public readonly FlukeController fluke;
            public readonly ProfitestScreenController screen;
            public readonly FlukeQuizManager quiz;
            public readonly Probe L, N, PE, SchuKo;
            public readonly RCD rcd;
            /// <summary>
            /// Overwritten by the OnMeasurement handler with each reading: the nodes, the mode and
            /// the value.
            /// </summary>
            public (List<ENode> nodes, FlukeController.SampleMode mode, float value) Last;

            public FlukeBench()
            {
                // Only the RCD is kept from its circuit; the supply and the guarded node stay in
                // the scene.
                rcd = RcdCircuit().rcd;
                var config = Asset<HighlightingEffectConfiguration>("highlight");
                Engine.BeginLoad();
                var tools = new GameObject("tools").AddComponent<DesktopInteractionManager>();
                // Each probe gets the physics, grab, snap, mouse-tool and highlight parts, all
                // sharing one interaction manager.
                Probe Probe(string name, ProbeType type)
                {
                    var go = new GameObject(name);
                    go.AddComponent<Rigidbody>();
                    go.AddComponent<Grabbable>();
                    go.AddComponent<Snappable>();
                    go.AddComponent<MouseTool>().DesktopInteractionManager = tools;
                    go.AddComponent<HighlightController>().config = config;
                    var p = go.AddComponent<Probe>();
                    p.probeType = type;
                    Set(p, "_desktopInteractionManager", tools);
                    return p;
                }
                (L, N, PE, SchuKo) = (Probe("L", ProbeType.Single), Probe("N", ProbeType.Single), Probe("PE", ProbeType.Single), Probe("SchuKo", ProbeType.SchuKo));
                screen = new GameObject("screen").AddComponent<ProfitestScreenController>();
                // The screen controller switches between seven child screens.
                Set(screen, "screens", Enumerable.Range(0, 7).Select(i => Child(screen, "screen" + i)).ToArray());
                Bind(screen);
                fluke = new GameObject("fluke").AddComponent<FlukeController>();
                quiz = new GameObject("quiz").AddComponent<FlukeQuizManager>();
                var panel = new GameObject("panel", typeof(RectTransform));
                var answers = Child(panel.transform, "answers");
                var button = new GameObject("answer").AddComponent<VRUIButton>();
                button.bgImage = button.gameObject.AddComponent<UnityEngine.UI.Image>();
                button.touchSpriteImage = Child(button, "touch").AddComponent<UnityEngine.UI.Image>();
                Child(button, "label").AddComponent<TextMeshProUGUI>();
                // The quiz creates its answer buttons under AnswerParent from the template button.
                foreach (var (f, v) in new (string, object)[] { ("AnswerParent", answers), ("VRButtonPrefab", button.gameObject), ("screenController", screen), ("fluke", fluke) }) Set(quiz, f, v);
                Bind(quiz);
                foreach (var (f, v) in new (string, object)[] { ("screenController", screen), ("probeL", L), ("probeN", N), ("probePE", PE), ("probeSchuKo", SchuKo), ("rcd", rcd), ("quizManager", quiz) }) Set(fluke, f, v);
                Bind(fluke);
                Engine.EndLoad();
                // Subscribed after the load ends, so Last holds only readings taken after
                // construction.
                fluke.OnMeasurement += (nodes, mode, value) => Last = (nodes, mode, value);
            }

            /// <summary>Snaps the probe onto a probe point of the node (a snap field with the node and the point on it).</summary>
            public void Snap(Probe probe, ENode node)
            {
                // A node is given a snap field and a probe point the first time a probe is snapped
                // to it; later snaps reuse them.
                var point = node.GetComponent<ProbePoint>();
                if (point == null)
                {
                    Engine.BeginLoad();
                    node.gameObject.AddComponent<SnapField>();
                    point = node.gameObject.AddComponent<ProbePoint>();
                    point.hint = Child(node, "hint");
                    Engine.EndLoad();
                }
                // Snapping through the snap field is what triggers the tester's reading in the
                // tests above.
                point.SnapField.ExtSnapObject(probe.GetComponent<Snappable>());
            }

            /// <summary>
            /// The probe must be snapped, since its current snap field is released directly.
            /// </summary>
            public void ProbeRemoved(Probe probe) => probe.GetComponent<Snappable>().CurrentSnapField.ExtReleaseObject();

            /// <summary>
            /// The children are read on each call, so buttons the quiz created since the last call
            /// are included.
            /// </summary>
            public List<VRUIButton> Answers() => Enumerable.Range(0, Get<GameObject>(quiz, "AnswerParent").transform.childCount)
                .Select(i => Get<GameObject>(quiz, "AnswerParent").transform.GetChild(i).GetComponent<VRUIButton>()).ToList();
        }

        /// <summary>
        /// These nodes have a phase set directly and are not sources, so no step is needed for
        /// them.
        /// </summary>
        internal static (ENode l1, ENode l2, ENode l3, ENode n) Phases() => (Node("L1", L1), Node("L2", L2), Node("L3", L3), Node("N", N));

        /// <summary>A socket fed from L1 and a return node fed from the given source, each over a fixed 0.1 Ω: the loop measurements' circuit.</summary>
        static (ENode socket, ENode back) Loop(string source, ENode.Phase phase, string back)
        {
            // The L1 supply side of the loop.
            var supply = Node("supply", L1, source: true);
            var socket = Node("socket");
            Wire(supply, socket).resistance = 0.1f;
            // The return side is fed from its own source with the given phase.
            var from = Node(source, phase, source: true);
            var end = Node(back);
            Wire(from, end).resistance = 0.1f;
            // Every conductor in the scene is switched to its fixed resistance, not only these
            // two. The 0.1 Ω values stay as set.
            foreach (var w in Object.FindObjectsOfType<Conductor>()) w.calculateResistance = false;
            return (socket, end);
        }

        static string Text(Component c, string field) => Get<TMP_Text>(c, field).text;
        static bool[] Halos(Component c, params string[] fields) => fields.Select(f => Get<GameObject>(c, f).activeSelf).ToArray();

        /// <summary>Supply → RCD conductor → guarded node; the RCD's switch, flipped up, opens its conductors (and down closes them), as the scene wires it.</summary>
        internal static (RCD rcd, ENode supply, ENode guarded) RcdCircuit()
        {
            var supply = Node("supply", L1, source: true);
            var guarded = Node("guarded");
            var wire = Wire(supply, guarded);
            // The RCD owns the one wire between supply and guarded node.
            var rcd = Built<RCD>("rcd", ("deviceConductors", new List<Conductor> { wire }));
            var flip = Built<FlipSwitch>("flip");
            Set(rcd, "flipSwitch", flip);
            // Up opens the RCD's conductors and down closes them. flipRCDSwitch(false) therefore
            // cuts the guarded node, and true restores it.
            flip.onFlipUp.AddListener(() => rcd.SwitchAllConductors(false));
            flip.onFlipDown.AddListener(() => rcd.SwitchAllConductors(true));
            return (rcd, supply, guarded);
        }
    }
}
