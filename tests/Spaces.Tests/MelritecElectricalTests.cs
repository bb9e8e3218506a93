/*
 * Builds small circuits from parts laid out along the x axis and checks currents, lamp events and
 * short-circuit events against hand-worked values. Part creates a bare component with private
 * fields set while loading. Place adds a trigger collider and SnapField to such a part, so a body
 * can be snapped into it. Body makes a free rigid body above the board. Tests change the circuit
 * through snapping, switches, plugs, enable flags and resistance. They read results either right
 * away or after SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate.
 */
using System;
using System.Collections.Generic;
using Melritec.Spaces;
using Melritec.Spaces.SDK;
using Pritatec;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    public class MelritecElectricalTests : MelritecTest
    {
        [Fact] // battery, switch, cable and lamp snapped into their places on a board
        public void SnappedBatteryLightsTheSnappedLampThroughCableAndSwitch()
        {
            // The loop runs plus, cable, lampIn, lamp, lampOut, dial, minus. The holder joins plus
            // and minus, the lamp holder joins lampIn and lampOut, and the dial joins minus to
            // lampOut.
            var plus = Place<SpacesElectricalSocket>("plus", 0);
            var minus = Place<SpacesElectricalSocket>("minus", 1);
            var lampIn = Place<SpacesElectricalSocket>("lampIn", 2);
            var lampOut = Place<SpacesElectricalSocket>("lampOut", 3);
            var holder = Place<SpacesElectricalVoltageSource>("holder", 4, ("_connection1", plus.GetComponent<SpacesElectricalSocket>()), ("_connection2", minus.GetComponent<SpacesElectricalSocket>()));
            var lampHolder = Place<SpacesElectricalConsumer>("lampHolder", 5, ("_connection1", lampIn.GetComponent<SpacesElectricalSocket>()), ("_connection2", lampOut.GetComponent<SpacesElectricalSocket>()));
            var dial = Part<ElectricalRotatableSwitch>("dial", 6, ("_connection1", minus.GetComponent<SpacesElectricalSocket>()), ("_connection2", lampOut.GetComponent<SpacesElectricalSocket>()));
            var end1 = Body<ElectricalSnappablePlug>("end1", 7);
            var end2 = Body<ElectricalSnappablePlug>("end2", 8);
            Part<SpacesElectricalCable>("cable", 9, ("_connection1", end1), ("_connection2", end2), ("resistance", 1.0));
            var light = new GameObject("light");
            var lamp = Body<ElectricalSnappableConsumer>("lamp", 10, ("requiredCurrent", 0.3f), ("resistance", 5f), ("objectsToEnable", new[] { light }));
            var lit = new List<string>();
            lamp.OnRequiredCurrent.AddListener(() => lit.Add("on"));
            lamp.OnNotRequiredCurrent.AddListener(() => lit.Add("off"));
            var battery = Body<ElectricalSnappableVoltageSource>("battery", 11, ("voltage", 9f));
            Engine.Step(1);

            plus.ExtSnapObject(end1.GetComponent<Snappable>());
            lampIn.ExtSnapObject(end2.GetComponent<Snappable>());
            lampHolder.ExtSnapObject(lamp);
            holder.ExtSnapObject(battery);
            // Every part is snapped, but the dial is still open, so no current flows yet.
            Assert.False(light.activeSelf);
            dial.GetComponent<Rotatable>().OnUpperThresholdReached.Invoke(); // turned on
            Assert.Equal(1.5, lampHolder.GetComponent<SpacesElectricalConsumer>().current, 9); // 9 V / (5 + 1) Ω
            // 1.5 A is above the lamp's requiredCurrent of 0.3 A, so its objectsToEnable turn on
            // and OnRequiredCurrent is the latest event.
            Assert.True(light.activeSelf);
            Assert.Equal("on", lit[lit.Count - 1]);

            lampHolder.ExtReleaseObject();
            Assert.False(light.activeSelf);
            // After release the holder reads double.MaxValue resistance, an open branch, so its
            // current is 0 and the light goes off.
            Assert.Equal(double.MaxValue, lampHolder.GetComponent<SpacesElectricalConsumer>().resistance);
            Assert.Equal(0, lampHolder.GetComponent<SpacesElectricalConsumer>().current);
        }

        [Fact] // a path without resistance between the poles is a short circuit
        public void ZeroResistancePathRaisesTheShortCircuitUntilItIsGone()
        {
            var plus = Place<SpacesElectricalSocket>("plus", 0);
            var minus = Place<SpacesElectricalSocket>("minus", 1);
            var holder = Place<SpacesElectricalVoltageSource>("holder", 2, ("_connection1", plus.GetComponent<SpacesElectricalSocket>()), ("_connection2", minus.GetComponent<SpacesElectricalSocket>()));
            var smoke = new GameObject("smoke");
            var battery = Body<ElectricalSnappableVoltageSource>("battery", 3, ("voltage", 9f), ("objectsToEnable", new[] { smoke }));
            var events = new List<string>();
            battery.ShortCircuitStart.AddListener(() => events.Add("start"));
            battery.ShortCircuitEnd.AddListener(() => events.Add("end"));
            holder.ExtSnapObject(battery);
            // The wire gets no resistance value and joins plus to minus directly: the
            // zero-resistance path. Adding it raises no event until the next broadcast.
            var wire = Part<SpacesElectricalResistor>("wire", 4, ("_connection1", plus.GetComponent<SpacesElectricalSocket>()), ("_connection2", minus.GetComponent<SpacesElectricalSocket>()));
            Assert.Empty(events);

            SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();
            Assert.Equal(new[] { "start" }, events);
            Assert.True(smoke.activeSelf);
            // The unbounded current is reported as infinity, and the battery's objectsToEnable
            // follow the short circuit.
            Assert.True(double.IsInfinity(holder.GetComponent<SpacesElectricalVoltageSource>().current));

            wire.enabled = false;
            SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();
            Assert.Equal(new[] { "start", "end" }, events);
            Assert.False(smoke.activeSelf);

            holder.ExtReleaseObject(); // an empty holder is no source, so the wire shorts nothing
            wire.enabled = true;
            SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();
            // With the holder empty, re-enabling the wire leaves the holder's current at 0.
            Assert.Equal(0, holder.GetComponent<SpacesElectricalVoltageSource>().current);
        }

        [Fact] // circuit currents: Ohm's law in each branch, Kirchhoff's current law at each node
        public void SeriesAndParallelBranchesShareTheCurrent()
        {
            // The source drives n0 to n3, and r1 runs n0 to n1. r2 and r3 both join n1 and n2, and
            // the two switches join n2 to n3. No current flows until a switch closes.
            var n = new SpacesElectricalSocket[4];
            for (int i = 0; i < 4; i++) n[i] = Part<SpacesElectricalSocket>("n" + i, i);
            var source = Part<SpacesElectricalVoltageSource>("source", 4, ("_connection1", n[0]), ("_connection2", n[3]), ("voltage", 12.0));
            var r1 = Part<SpacesElectricalResistor>("r1", 5, ("_connection1", n[0]), ("_connection2", n[1]), ("resistance", 4.0));
            var r2 = Part<SpacesElectricalResistor>("r2", 6, ("_connection1", n[1]), ("_connection2", n[2]), ("resistance", 6.0));
            var r3 = Part<SpacesElectricalConsumer>("r3", 7, ("_connection1", n[2]), ("_connection2", n[1]), ("resistance", 3.0));
            var s1 = Part<SpacesElectricalSwitch>("s1", 8, ("_connection1", n[2]), ("_connection2", n[3]));
            var s2 = Part<SpacesElectricalSwitch>("s2", 9, ("_connection1", n[2]), ("_connection2", n[3]));
            var seen = new List<double>();
            r3.OnCurrentChanged += seen.Add;
            Engine.Step(1);
            Assert.Equal(0, r1.current); // both switches open
            Assert.Empty(seen);

            s1.CloseSwitch();
            s2.CloseSwitch(); // a second ideal wire beside the first carries nothing and breaks nothing
            Assert.Equal(2, r1.current, 9); // 12 V / (4 + 6 || 3) Ω
            // 6 Ω and 3 Ω in parallel give 2 Ω, and adding r1's 4 Ω makes 6 Ω, so 12 V gives 2 A.
            // The 4 V across the pair splits into 4/6 = 2/3 A and 4/3 A.
            Assert.Equal(2.0 / 3, r2.current, 9);
            Assert.Equal(-4.0 / 3, r3.current, 9); // wired the other way round
            // The source reports the same 2 A with the opposite sign. Only the sum of the switch
            // currents is fixed, not how it splits between them.
            Assert.Equal(-2, source.current, 9);
            Assert.Equal(2, s1.current + s2.current, 9);
            // r3's current changed once, when s1 closed. Closing s2 left it at -4/3 A, so
            // OnCurrentChanged fires only on a change.
            Assert.Single(seen);

            s1.OpenSwitch();
            Assert.Equal(2, s2.current, 9);
            Assert.Single(seen); // unchanged current, no event
            s2.OpenSwitch();
            // The two recorded values are -4/3 A from the first close and 0 from opening the last
            // switch.
            Assert.Equal(new[] { -1.333333333, 0 }, seen.ConvertAll(c => Math.Round(c, 9)));
        }

        [Fact]
        public void CurrentAboveTheThresholdIsAShortCircuitToo()
        {
            var a = Part<SpacesElectricalSocket>("a", 0);
            var b = Part<SpacesElectricalSocket>("b", 1);
            // With shortCircuitCurrentThreshold at 1000 A, a path that still has resistance counts
            // as a short circuit once its current passes that value.
            var source = Part<SpacesElectricalVoltageSource>("source", 2, ("_connection1", a), ("_connection2", b), ("voltage", 9.0), ("shortCircuitCurrentThreshold", 1000.0));
            var shorts = new List<bool>();
            source.OnShortCircuitChange += shorts.Add;
            var r = Part<SpacesElectricalResistor>("r", 3, ("_connection1", a), ("_connection2", b), ("resistance", 0.01));
            SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();
            Assert.Empty(shorts); // 900 A
            r.resistance = 0.001;
            SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();
            Assert.Equal(new[] { true }, shorts); // 9000 A
            Assert.True(source.HasShortCircuit);
        }

        [Fact]
        public void LoosePlugsAndCablesWithoutPlugsCloseNothing()
        {
            var a = Part<SpacesElectricalSocket>("a", 0);
            var b = Part<SpacesElectricalSocket>("b", 1);
            Part<SpacesElectricalVoltageSource>("source", 2, ("_connection1", a), ("_connection2", b), ("voltage", 9.0));
            var end1 = Part<SpacesElectricalPlug>("end1", 3);
            var end2 = Part<SpacesElectricalPlug>("end2", 4);
            var cable = Part<SpacesElectricalCable>("cable", 5, ("_connection1", end1), ("_connection2", end2), ("resistance", 3.0));
            // With one plug in, the cable stays open. With both in, its 3 Ω across 9 V carries 3
            // A. Pulling either plug opens the cable again.
            end1.PlugIntoSocket(a);
            Assert.Equal(0, cable.current);
            end2.PlugIntoSocket(b);
            Assert.Equal(3, cable.current, 9);
            end2.Unplug();
            Assert.Equal(0, cable.current);

            // A cable whose connection is a socket rather than a plug logs this error when the
            // step wakes it.
            Part<SpacesElectricalCable>("bad", 6, ("_connection1", a), ("_connection2", end2));
            Engine.Step(1);
            Assert.Contains("Error: Cable requires _connection1 and _connection2 to be SpacesElectricalPlug references.", Logs);
        }

        /// <summary>A part of the circuit, apart from the others (fields set before Awake).</summary>
        static T Part<T>(string name, int slot, params (string field, object value)[] fields) where T : Component
        {
            Engine.BeginLoad();
            var go = new GameObject(name);
            // Slots are 3 units apart on x, so the unit-size trigger boxes Place adds do not
            // overlap.
            go.transform.position = new Vector3(slot * 3, 0, 0);
            var c = go.AddComponent<T>();
            foreach (var (f, v) in fields) Set(c, f, v);
            Engine.EndLoad();
            return c;
        }

        /// <summary>A snap field that carries a part of the circuit.</summary>
        static SnapField Place<T>(string name, int slot, params (string field, object value)[] fields) where T : Component
        {
            var part = Part<T>(name, slot, fields);
            // The collider and SnapField are added in a second load, after the part itself has
            // woken.
            Engine.BeginLoad();
            part.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            var field = part.gameObject.AddComponent<SnapField>();
            Engine.EndLoad();
            return field;
        }

        /// <summary>
        /// Makes a loose body at height 5 above its slot, with fields set while loading as in Part.
        /// Gravity is off, so the body stays put and reaches a snap field only through an explicit
        /// ExtSnapObject call.
        /// </summary>
        static T Body<T>(string name, int slot, params (string field, object value)[] fields) where T : Component
        {
            Engine.BeginLoad();
            var go = new GameObject(name) { layer = 8 };
            go.transform.position = new Vector3(slot * 3, 5, 0);
            go.AddComponent<Rigidbody>().useGravity = false;
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            var c = go.AddComponent<T>();
            foreach (var (f, v) in fields) Set(c, f, v);
            Engine.EndLoad();
            return c;
        }
    }
}
