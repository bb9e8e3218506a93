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

        [Fact] // C1, C2 through Host: the phase reaches the lamp only with the switch closed, and the tester reads it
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
            var supply = Node("S", L1, source: true);
            var a = Node("A");
            var b = Node("B");
            var first = Wire(supply, a);
            Wire(a, b, 2f, 1.5f);
            var seen = new List<ENode.Phase>();
            b.OnNodeDataChanged += n => seen.Add(n.phase);
            Engine.Step(1);
            Assert.Equal("S->A", first.name);
            Assert.Equal((L1, 230f, 0f, supply), (b.phase, b.voltagePotential, b.phaseAngle, b.distributionNode));
            Assert.Equal(0.0178571f * (1 / 2.5f + 2 / 1.5f), supply.GetResistanceToNode(b), 6);
            Assert.Equal(0f, b.GetResistanceToNode(b));

            first.SwitchConductor(false);
            Assert.Equal((None, 0f), (b.phase, b.voltagePotential));
            Assert.Equal(-1f, supply.GetResistanceToNode(b));
            Assert.Equal(new[] { L1, None }, seen);

            supply.phase = L3;
            first.SwitchConductor(true);
            Assert.Equal((L3, 240f), (b.phase, b.phaseAngle));
            supply.phase = plus;
            first.DistributePower();
            Assert.Equal((24f, -1f), (b.voltagePotential, b.phaseAngle));
        }

        [Fact] // C1: a switch device with a lamp watching its output
        public void PowerCheckLightsTheLampWhileTheSwitchDeviceConducts()
        {
            var supply = Node("S", L1, source: true);
            var socket = Node("socket");
            var wire = Wire(supply, socket);
            var lamp = new GameObject("lamp");
            var device = Make<SwitchDevice>("switch", ("deviceConductors", new List<Conductor> { wire }));
            var check = Make<PowerCheck>("check", ("measurePointsToCheck", new[] { new PowerCheck.MeasurePointCondition { gameObjectPoweringMP = socket, phaseNeeded = L1 } }),
                ("gameObjectsToActivate", new[] { lamp }), ("gameObjectActivationState", true));
            var events = new List<string>();
            Get<UnityEngine.Events.UnityEvent>(check, "OnAllPoweringConditionsMet").AddListener(() => events.Add("met"));
            Get<UnityEngine.Events.UnityEvent>(check, "OnPoweringConditionsNotMet").AddListener(() => events.Add("not met"));
            device.OnSwitchedOff.AddListener(() => events.Add("off"));
            lamp.SetActive(false);
            Engine.Step(2);
            Assert.True(lamp.activeSelf && check.ConditionsMet && device.isSwitchedOn);

            device.SwitchAllConductors(false);
            Assert.Equal(None, socket.phase);
            Engine.Step(1);
            Assert.False(lamp.activeSelf || check.ConditionsMet);
            Assert.Equal(new[] { "met", "off", "not met" }, events);
        }

        [Fact] // C1: the RCD's switch opens its conductors only through the switch's events, as the scene wires them
        public void TrippedRcdCutsItsCircuitAndKnowsWhichNodesItGuards()
        {
            var (rcd, supply, guarded) = RcdCircuit();
            Engine.Step(1);
            Assert.True(rcd.checkRCDCircuitForMeasurePoint(guarded));
            Assert.False(rcd.checkRCDCircuitForMeasurePoint(supply));
            Assert.False(rcd.checkRCDCircuitForMeasurePoint(null));
            Assert.Equal(L1, guarded.phase);

            rcd.flipRCDSwitch(false);
            Assert.True(Get<FlipSwitch>(rcd, "flipSwitch").IsUp);
            Assert.Equal(None, guarded.phase);
            rcd.flipRCDSwitch(true);
            Assert.Equal(L1, guarded.phase);
        }

        [Fact]
        public void MisbuiltPartsOfTheNetworkAreReported()
        {
            var supply = Make<ENode>("S", ("_phase", L1), ("startDistribution", true));
            Engine.BeginLoad();
            new GameObject("dangling").AddComponent<Conductor>().transform.SetParent(supply.transform, false);
            Engine.EndLoad();
            Make<SwitchDevice>("empty");
            var other = Node("T", L2, source: true);
            var far = Node("far");
            Wire(other, far);
            Set(other, "calculateResistanceTo", far);
            Engine.Step(1);
            Assert.Contains(Logs, l => l.Contains("Conductor Error: ") && l.Contains("has no out Node assigned"));
            Assert.Contains(Logs, l => l.StartsWith("Error: ") && l.Contains("has no OUT Node assigned"));
            Assert.Contains(Logs, l => l.Contains("There are no conductors assigned to <color=yellow>empty</color>"));
            Assert.Contains(Logs, l => l.StartsWith("Resistance between <color=yellow> T</color> and <color=yellow>far</color>"));
        }

        // ---------------- C2: two-pole tester ----------------

        [Fact] // C2
        public void TwoPoleTesterShowsVoltageStepsAndTheRotatingField()
        {
            var (l1, l2, l3, n) = Phases();
            var tester = Built<DuspolMeasuringDevice>("duspol");
            tester.SetNode1(l1);
            tester.SetNode2(n);
            Assert.Equal((230f, 0), (tester.measuredValue, tester.measuredPhaseRotation));
            Assert.Equal(("230", "50 Hz"), (Text(tester, "VoltageDisplay"), Text(tester, "PhaseDisplay")));
            Assert.Equal(new[] { true, true, true, false }, Halos(tester, "red50Halo", "red120Halo", "red230Halo", "red400Halo"));
            Assert.True(Get<GameObject>(tester, "Vac").activeSelf);

            tester.SetNode2(l2);
            Assert.Equal(("398.37", 1), (Text(tester, "VoltageDisplay"), tester.measuredPhaseRotation));
            Assert.Equal("greenEmissive", Get<MeshRenderer>(tester, "phaseRotationCW").sharedMaterial.name);
            Assert.Equal(new[] { true, false, true }, Halos(tester, "greenRightHalo", "greenLeftHalo", "red400Halo"));

            tester.SetNode1(l2); tester.SetNode2(l1);
            Assert.Equal(-1, tester.measuredPhaseRotation);
            tester.SetNode1(l1); tester.SetNode2(l3); // 0 − 240: the wrap-around pair counts the other way
            Assert.Equal(-1, tester.measuredPhaseRotation);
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
            Assert.Equal(new[] { true, true }, Halos(tester, "yellowDurchgangsHalo", "redAussenleiterHalo"));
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
            var tester = Built<DuspolMeasuringDevice>("duspol", ("roundToDigits", 1));
            tester.SetNode1(l1);
            tester.SetNode2(l2);
            Assert.Equal("398.4", tester.formattedMeasuredValue);
            tester.roundToDigits = -1;
            tester.Evaluate();
            Assert.Equal(398.37f.ToString(), tester.formattedMeasuredValue);
            tester.alwaysEvaluate = false;
            tester.SetNode2(null);
            Assert.Equal(398.37f.ToString(), tester.formattedMeasuredValue); // nothing read until told so
        }

        // ---------------- helpers ----------------

        internal static (ENode l1, ENode l2, ENode l3, ENode n) Phases() => (Node("L1", L1), Node("L2", L2), Node("L3", L3), Node("N", N));

        static string Text(Component c, string field) => Get<TMP_Text>(c, field).text;
        static bool[] Halos(Component c, params string[] fields) => fields.Select(f => Get<GameObject>(c, f).activeSelf).ToArray();

        /// <summary>Supply → RCD conductor → guarded node; the RCD's switch, flipped up, opens its conductors (and down closes them), as the scene wires it.</summary>
        internal static (RCD rcd, ENode supply, ENode guarded) RcdCircuit()
        {
            var supply = Node("supply", L1, source: true);
            var guarded = Node("guarded");
            var wire = Wire(supply, guarded);
            var rcd = Built<RCD>("rcd", ("deviceConductors", new List<Conductor> { wire }));
            var flip = Built<FlipSwitch>("flip");
            Set(rcd, "flipSwitch", flip);
            flip.onFlipUp.AddListener(() => rcd.SwitchAllConductors(false));
            flip.onFlipDown.AddListener(() => rcd.SwitchAllConductors(true));
            return (rcd, supply, guarded);
        }
    }
}
