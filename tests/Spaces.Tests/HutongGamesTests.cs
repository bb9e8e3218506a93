/*
 * Tests PlayMaker condition actions and the mirroring of networked PlayMaker FSMs. The first test
 * builds its states through a Host script; the others build them in code with the Machine, State
 * and Act helpers. Each test steps the engine and checks the active state name, the events
 * received, the logs or the syncer's network arrays. NetworkedFsm puts an FSM on a networked
 * object with id 9 and spawns a PlayMakerFsmSyncFusion whose FSMNetId is set before spawn, which
 * ties the two together. The network tests then either write the syncer's values directly or
 * release its state authority, so that the FSM's side behaves as a peer without authority.
 */
using System.Linq;
using Fusion;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Melritec.Spaces;
using Melritec.Spaces.Common.Playmaker;
using Pritatec;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 019 and the FSM sync of 018: the Pritatec condition actions, networked PlayMaker FSMs.</summary>
    public class HutongGamesTests : SpacesTest
    {
        [Fact] // through Host: a grab check on the plug finishes with its event once the mouse takes the plug, then a release check
        public void GrabCheckOnTheGrabbedPlugFinishesWithItsEventFromHost()
        {
            // Both checks share the one FsmGameObject plugVar, so they watch the same plug. The
            // first sends GRABBED, which the WaitForGrab transition maps to Held. The second, with
            // condition Released and no sendEvent, finishes with FINISHED, which Held maps to
            // Dropped. Five steps let the FSM enter WaitForGrab before the first click.
            string output = Host(MouseHand + @"
asset check GrabbableCheck
call check.Reset
asset plugVar FsmGameObject
set plugVar.Value plug
set check.grabbableObject plugVar
set check.sendEvent {""name"":""GRABBED""}
asset waiting FsmState
set waiting.Name WaitForGrab
set waiting.Actions check
set waiting.Transitions {""eventName"":""GRABBED"",""toState"":""Held""}
asset released GrabbableCheck
call released.Reset
set released.grabbableObject plugVar
set released.condition Released
asset held FsmState
set held.Name Held
set held.Actions released
set held.Transitions {""eventName"":""FINISHED"",""toState"":""Dropped""}
asset dropped FsmState
set dropped.Name Dropped
new task PlayMakerFSM
set task.PlayMakerFSM.Fsm.States waiting held dropped
step 5
print task.PlayMakerFSM.ActiveStateName
click plug down
print check.Finished
print task.PlayMakerFSM.ActiveStateName
print task.PlayMakerFSM.Fsm.ReceivedEvents
click plug up
print task.PlayMakerFSM.ActiveStateName");
            // This is the first print, taken before any click.
            Assert.Contains("task.PlayMakerFSM.ActiveStateName = WaitForGrab\n", output);
            // The three prints after the press come out in sequence, so one Contains proves the
            // check finished, the state moved to Held and GRABBED was the only event received.
            Assert.Contains("check.Finished = True\ntask.PlayMakerFSM.ActiveStateName = Held\ntask.PlayMakerFSM.Fsm.ReceivedEvents = [GRABBED]\n", output);
            // EndsWith pins the last print, taken after the release, so the release check finished
            // with FINISHED.
            Assert.EndsWith("task.PlayMakerFSM.ActiveStateName = Dropped\n", output);
        }

        [Fact] // required checks wait for each other (a met one may stay met), a sufficient one goes alone and stores its result
        public void RequiredChecksWaitForEachOtherAndASufficientOneGoesAlone()
        {
            // The switches are created and set to down inside the load bracket, so every check
            // starts unmet.
            Engine.BeginLoad();
            var switches = Enumerable.Range(0, 4).Select(i => new GameObject("switch" + i).AddComponent<FlipSwitch>()).ToArray();
            // Set writes each switch's switchAxis to its own transform.
            foreach (var sw in switches) { Set(sw, "switchAxis", sw.transform); sw.IsUp = false; }
            Engine.EndLoad();
            var result = new FsmBool();
            // Up builds a FlipSwitchCheck on switch i; the optional callback adds settings such as
            // stayMet or the evaluation type.
            FlipSwitchCheck Up(int i, System.Action<FlipSwitchCheck> more = null) => Act<FlipSwitchCheck>(c => { c.flipSwitchObject = Var(switches[i].gameObject); more?.Invoke(c); });
            // Both holds two required checks, the first with stayMet. Either holds two sufficient
            // checks, and only the second stores its outcome in result.
            var fsm = Machine(new GameObject("task"),
                State("Both", new FsmStateAction[] { Up(0, c => c.stayMet = true), Up(1) }, "FINISHED>Either"),
                State("Either", new FsmStateAction[] { Up(2, c => c.evaluationType = PritatecCheck.EvaluationType.Sufficient),
                    Up(3, c => { c.evaluationType = PritatecCheck.EvaluationType.Sufficient; c.Result = result; }) }, "FINISHED>End"),
                State("End", new FsmStateAction[0]));

            // With only switch 0 up, one required check of two is met, so two steps leave the
            // state in place and raise no event.
            switches[0].FlipUp();
            Engine.Step(2);
            Assert.Equal("Both", fsm.ActiveStateName);
            Assert.Empty(fsm.Fsm.ReceivedEvents);
            // Switch 0 goes back down, but its check has stayMet, so once switch 1 is up both
            // required checks count as met and Both finishes.
            switches[0].FlipDown();
            switches[1].FlipUp();
            Engine.Step(1);
            Assert.Equal("Either", fsm.ActiveStateName);
            // Switch 3 is still down on entering Either, so the stored result starts false.
            Assert.False(result.Value);

            // Only switch 3 goes up. As a sufficient check it finishes the state by itself,
            // without switch 2, and writes true into result.
            switches[3].FlipUp();
            Engine.Step(1);
            Assert.Equal("End", fsm.ActiveStateName);
            Assert.True(result.Value);
        }

        [Fact] // position within tolerance; missing references are reported when the state is entered
        public void PositionCheckMeasuresTheDistanceAndMissingReferencesAreReported()
        {
            // a stays at the origin and b goes to (3, 4, 0), so their distance is exactly 5.
            var a = new GameObject("a");
            var b = new GameObject("b");
            b.transform.position = new Vector3(3, 4, 0);
            PositionCheck Near(float tolerance) => Act<PositionCheck>(c => { c.gameObjectA = Var(a); c.gameObjectB = Var(b); c.compare = PositionCheck.ValuesToCompare.Vector3; c.tolerance = tolerance; });
            // The distance is 5, so tolerance 5 passes and 4.9 fails; a distance equal to the
            // tolerance counts as within it.
            Assert.True(Near(5).EvaluateCondition());
            Assert.False(Near(4.9f).EvaluateCondition());

            // The position check's B uses a variable with none behind it, and the snap check asks
            // for a SnapField on a Snappable that has none. Both faults are logged when the state
            // is entered.
            Machine(new GameObject("task"), State("Check", new FsmStateAction[]
            {
                Act<PositionCheck>(c => { c.gameObjectA = Var(a); c.gameObjectB = new FsmGameObject { UseVariable = true }; }),
                Act<SnappableCheck>(c => { c.snappableObject = Var(Make<Snappable>("plug").gameObject); c.condition = SnappableCheck.Condition.SnappableSnappedToSnapField; }),
            }));
            Engine.Step(1);
            Assert.Contains("Error: GameObject B is None!", Logs);
            Assert.Contains("Error: No SnapField component found!", Logs);
        }

        // ---------------- networked FSMs ----------------

        /// <summary>A networked FSM object (netId 9) and its syncer, spawned as PlayMakerFSMSyncSpawner does.</summary>
        (PlayMakerFSM fsm, PlayMakerFsmSyncFusion syncer) NetworkedFsm(System.Action<FsmVariables> variables, params FsmState[] states)
        {
            // The FSM object carries PlayMakerFSM and SpacesNetworkPlayMakerFSM under netId 9. The
            // variables callback runs before the syncer spawns, so its values are already in place
            // at spawn.
            var runner = Session();
            var fsm = Machine(Networked("panel", 9, typeof(PlayMakerFSM), typeof(SpacesNetworkPlayMakerFSM)), states);
            variables?.Invoke(fsm.FsmVariables);
            var prefab = new GameObject("syncer");
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<PlayMakerFsmSyncFusion>();
            // FSMNetId is set in onBeforeSpawned, before the spawn completes, which links the
            // syncer to the FSM with netId 9.
            var syncer = runner.Spawn(prefab, onBeforeSpawned: (r, o) => o.GetComponent<PlayMakerFsmSyncFusion>().FSMNetId = 9).GetComponent<PlayMakerFsmSyncFusion>();
            // Only the template built in code is destroyed; the spawned syncer is a separate
            // object.
            Object.Destroy(prefab);
            return (fsm, syncer);
        }

        [Fact] // a synced state goes on once its index is shared; events from a peer without authority reach the FSM
        public void SyncedStateGoesOnOnceSharedAndEventsGoToTheAuthority()
        {
            var (fsm, syncer) = NetworkedFsm(null,
                State("Intro", new FsmStateAction[] { new SyncFsmStateAction() }, "FINISHED>Task"),
                State("Task", new FsmStateAction[0], "Next>Done"),
                State("Done", new FsmStateAction[0]));
            // The syncer's name is built from the FSM object's name.
            Assert.Equal("FSM-SYNCER - panel - FSM", syncer.name);
            // After one step the FSM is still held in Intro by the SyncFsmStateAction.
            Engine.Step(1);
            Assert.Equal("Intro", fsm.ActiveStateName);
            // Two more steps share index 0, Intro's index, and the state goes on to Task.
            Engine.Step(2);
            Assert.Equal(0, syncer.ActiveStateIndex);
            Assert.Equal("Task", fsm.ActiveStateName);

            // After ReleaseStateAuthority this side has no authority, so the master-only event is
            // dropped and only the one sent to the master arrives.
            var net = fsm.GetComponent<SpacesNetworkPlayMakerFSM>();
            syncer.Object.ReleaseStateAuthority();
            net.SendEventFromMasterOnly("Next"); // not the authority: dropped
            net.SendEventToMaster("Next");
            Assert.Equal("Task", fsm.ActiveStateName);
            // The state reaches Done after a step, authority is back on the syncer, and Next
            // arrives exactly once, which proves the dropped event never arrived.
            Engine.StepUntil(() => fsm.ActiveStateName == "Done", 1);
            Assert.Equal("Done", fsm.ActiveStateName);
            Assert.True(syncer.HasStateAuthority);
            Assert.Equal(1, fsm.Fsm.ReceivedEvents.Count(e => e == "Next"));
        }

        [Fact] // a state index from another peer moves the FSM into a state that has no action to finish
        public void SyncedIndexEntersAStateWithoutActions()
        {
            var (fsm, syncer) = NetworkedFsm(null, State("Idle", new FsmStateAction[0]), State("Task", new FsmStateAction[0]));
            Engine.Step(1);
            // Writing ActiveStateIndex directly plays a value arriving from the authority.
            syncer.ActiveStateIndex = 1; // written by the authority elsewhere
            Engine.Step(1);
            Assert.Equal("Task", fsm.ActiveStateName);
            Assert.DoesNotContain(Logs, l => l.StartsWith("Exception"));
        }

        [Fact] // an FSM the registry missed when the syncer spawned is bound by the backup scan and jumps to the synced state
        public void FsmFoundOnlyByTheBackupScanIsBoundAndSynced()
        {
            // Here the syncer spawns before the FSM exists and already carries index 1, so at
            // spawn time nothing with netId 9 can be bound.
            var runner = Session();
            var prefab = new GameObject("syncer");
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<PlayMakerFsmSyncFusion>();
            var syncer = runner.Spawn(prefab, onBeforeSpawned: (r, o) =>
            {
                o.GetComponent<PlayMakerFsmSyncFusion>().FSMNetId = 9;
                o.GetComponent<PlayMakerFsmSyncFusion>().ActiveStateIndex = 1;
            }).GetComponent<PlayMakerFsmSyncFusion>();
            var fsm = Machine(Networked("panel", 9, typeof(PlayMakerFSM), typeof(SpacesNetworkPlayMakerFSM)),
                State("Idle", new FsmStateAction[0]), State("Task", new FsmStateAction[0]));
            // This single bool is marked for sync, so its value should reach slot 0 of
            // NetBoolArray once the FSM is bound.
            fsm.FsmVariables.BoolVariables = new[] { new FsmBool { Value = true, NetworkSync = true } };
            // Half a second and more of engine time lets the backup scan find the FSM and enter
            // state 1, Task.
            Engine.Wait(0.6f);
            Assert.Equal("Task", fsm.ActiveStateName);
            Engine.Step(1);
            Assert.True(Get<NetworkArray<NetworkBool>>(syncer, "NetBoolArray")[0]);
        }

        [Fact] // a synced string variable after the eighth of its FSM goes out like the first ones
        public void StringVariablesPastTheEighthAreMirrored()
        {
            // There are nine strings, s0 to s8, and only the ninth is marked for sync.
            var strings = Enumerable.Range(0, 9).Select(i => new FsmString { Value = "s" + i }).ToArray();
            strings[8].NetworkSync = true;
            var (_, syncer) = NetworkedFsm(v => v.StringVariables = strings, State("Idle", new FsmStateAction[0]));
            Engine.Step(1);
            // The value lands in slot 8 of NetStringArray, so slots follow the variable's index in
            // its FSM.
            Assert.Equal("s8", Get<NetworkArray<NetworkString<_128>>>(syncer, "NetStringArray")[8].Value);
        }

        [Fact] // every variable type marked NetworkSync goes out from the authority and comes back in elsewhere
        public void FsmVariablesOfEveryTypeAreMirroredBothWays()
        {
            // Synced marks a variable for sync and hands it back, so it can sit inline in the
            // array initialisers.
            T Synced<T>(T variable) where T : NamedVariable { variable.NetworkSync = true; return variable; }
            var (fsm, syncer) = NetworkedFsm(v =>
            {
                v.BoolVariables = new[] { Synced(new FsmBool { Value = true }), new FsmBool() };
                v.FloatVariables = new[] { Synced(new FsmFloat { Value = 1.5f }) };
                v.IntVariables = new[] { Synced(new FsmInt { Value = 4 }) };
                v.Vector2Variables = new[] { Synced(new FsmVector2 { Value = new Vector2(1, 2) }) };
                v.Vector3Variables = new[] { Synced(new FsmVector3 { Value = new Vector3(1, 2, 3) }) };
                v.ColorVariables = new[] { Synced(new FsmColor { Value = Color.red }) };
                v.RectVariables = new[] { Synced(new FsmRect { Value = new Rect(0, 0, 2, 1) }) };
                v.QuaternionVariables = new[] { Synced(new FsmQuaternion { Value = Quaternion.Euler(0, 90, 0) }) };
                v.StringVariables = new[] { Synced(new FsmString { Value = "on" }) };
            }, State("Idle", new FsmStateAction[0]));
            var v = fsm.FsmVariables;
            // One step with authority pushes each marked value into its array.
            Engine.Step(1);
            // Net reads the syncer's array named "Net" + type + "Array".
            NetworkArray<T> Net<T>(string name) => Get<NetworkArray<T>>(syncer, "Net" + name + "Array");
            Assert.True(Net<NetworkBool>("Bool")[0]);
            Assert.False(Net<NetworkBool>("Bool")[1]);
            Assert.Equal(1.5f, Net<float>("Float")[0]);
            Assert.Equal(new Vector3(1, 2, 3), Net<Vector3>("Vector3")[0]);
            Assert.Equal("on", Net<NetworkString<_128>>("String")[0].Value);

            // Without authority, values written to the arrays travel from the network into the FSM
            // variables.
            syncer.Object.ReleaseStateAuthority(); // another peer writes now
            // Slot 1 of the bool array belongs to the unmarked bool, so this write must not reach
            // it.
            Net<NetworkBool>("Bool").Set(1, true);
            Net<int>("Int").Set(0, 8);
            Net<Vector2>("Vector2").Set(0, new Vector2(5, 6));
            Net<Color>("Color").Set(0, Color.blue);
            Net<Rect>("Rect").Set(0, new Rect(1, 1, 1, 1));
            Net<Quaternion>("Quaternion").Set(0, Quaternion.identity);
            Net<NetworkString<_128>>("String").Set(0, "off");
            Engine.Step(1);
            Assert.Equal(8, v.IntVariables[0].Value);
            Assert.Equal(new Vector2(5, 6), v.Vector2Variables[0].Value);
            Assert.Equal(Color.blue, v.ColorVariables[0].Value);
            Assert.Equal(new Rect(1, 1, 1, 1), v.RectVariables[0].Value);
            Assert.Equal(Quaternion.identity, v.QuaternionVariables[0].Value);
            Assert.Equal("off", v.StringVariables[0].Value);
            Assert.False(v.BoolVariables[1].Value); // not marked: left alone

            Engine.Wait(0.5f);
            // No state index has been synced in this test, so after half a second the syncer warns
            // that the index is below 0.
            Assert.Contains("Warning: Active State Index smaller than 0!", Logs); // nothing synced yet
        }
    }
}
