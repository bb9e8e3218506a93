/*
 * Tests that local state changes on networked objects reach the Fusion syncers and that networked
 * writes reach the components. Each test starts a session, builds an object that carries a
 * SpacesNetworkIdentity, and spawns a syncer that connects to it. It then changes a value on one
 * side, steps the engine tick by tick and checks the other side. Some tests write a synced field
 * directly or release state authority to act as a remote client. The variable, component, event
 * and active-state syncers each get coverage, as do authority hand-over, a missing identity and
 * keyboard input.
 */
using System.Collections.Generic;
using Fusion;
using Melritec.Spaces;
using Pritatec;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    public class MelritecFusionTests : MelritecTest
    {
        [Fact] // a variable changed locally is written to the networked state; its OnChanged handler updates the listeners
        public void NetworkBoolGoesThroughTheVariableSyncerFromHost()
        {
            // The script ties the lamp and the syncer together only through the shared netId 7,
            // then starts the runner with GameMode 2 before toggling.
            var output = Host(@"
asset light BoolVar
new lamp SpacesNetworkIdentity SpacesNetworkBool
set lamp.SpacesNetworkIdentity.netId 7
set lamp.SpacesNetworkBool.onValueChangedEvent light.ChangeValue
new syncer NetworkObject SpacesNetworkVariableSyncFusion
set syncer.SpacesNetworkVariableSyncFusion._SpacesNetworkId 7
new runner NetworkRunner
call runner.NetworkRunner.StartGame {""GameMode"":2}
step
call lamp.SpacesNetworkBool.ToggleValue
print syncer.SpacesNetworkVariableSyncFusion.networkBoolSync
print light.Value
step
print light.Value
step 5
call lamp.SpacesNetworkBool.ToggleValue
step 3
print light.Value
");
            // Right after the toggle the networked field is already True but the light still reads
            // False, because the change handler runs on a later tick.
            Assert.Contains("syncer.SpacesNetworkVariableSyncFusion.networkBoolSync = True\nlight.Value = False\n", output.Replace("\r", ""));
            // After one step the handler logs the network change and the listener has set the
            // light to True.
            Assert.Contains("<color=white>lamp: Value changed by Network to True</color>\nlight.Value = True\n", output.Replace("\r", ""));
            // The second toggle follows the same path back to False, and because of EndsWith it
            // must be the last thing printed.
            Assert.EndsWith("<color=white>lamp: Value changed by Network to False</color>\nlight.Value = False\n", output.Replace("\r", ""));
            // Connecting renames the syncer's object to "VARIABLE-SYNCER - " followed by the
            // identity object's name.
            Assert.Equal("VARIABLE-SYNCER - lamp", GameObject.Find("VARIABLE-SYNCER - lamp").name);
        }

        [Fact]
        public void VariableSyncerPushesTheAuthoritysValuesAndAppliesTheOthersOnChange()
        {
            var runner = Session();
            // The object gets netId 3, which the syncer later reports as its NetworkId.
            var go = Networked("dial", 3, typeof(SpacesNetworkFloat), typeof(SpacesNetworkString));
            var number = go.GetComponent<SpacesNetworkFloat>();
            number.Value = 2.5f;
            var syncer = Spawn<SpacesNetworkVariableSyncFusion>(runner, go.GetComponent<SpacesNetworkIdentity>());
            Assert.Equal(2.5f, syncer.networkFloatSync); // the authority publishes its value on connect
            Assert.Equal(3u, syncer.NetworkId);

            var heard = new List<string>();
            go.GetComponent<SpacesNetworkString>().onValueChangedEvent.AddListener(heard.Add);
            // Writing the synced field directly acts as a remote write. The 200-character string
            // arrives shortened to 128.
            syncer.networkStringSync = new string('x', 200); // written by another client: cut to 128 characters
            Engine.Step(1);
            // The listener is called exactly once, with the shortened value.
            Assert.Equal(new[] { new string('x', 128) }, heard);
            Assert.Equal(new string('x', 128), go.GetComponent<SpacesNetworkString>().Value);
        }

        [Fact]
        public void ComponentSyncerWritesAFlipAndAppliesOnlyWhatArrivesWithoutAuthority()
        {
            var runner = Session();
            var go = Networked("switch", 4, typeof(FlipSwitch), typeof(SpacesNetworkFlipSwitch));
            var sw = go.GetComponent<FlipSwitch>();
            Set(sw, "switchAxis", go.transform);
            var syncer = Spawn<SpacesNetworkComponentSyncFusion>(runner, go.GetComponent<SpacesNetworkIdentity>());
            // A local flip while holding authority is written into the networked struct on the
            // next step.
            sw.FlipUp();
            Engine.Step(1);
            Assert.True(syncer.networkFlipSwitchSync.isFlippedUp);

            // Without state authority, a write to the struct counts as remote and is applied to
            // both the FlipSwitch and its network component.
            syncer.Object.ReleaseStateAuthority();
            syncer.networkFlipSwitchSync = new NetworkFlipSwitchStruct { isFlippedUp = false }; // another client flipped it down
            Engine.Step(1);
            Assert.False(sw.IsUp);
            Assert.False(go.GetComponent<SpacesNetworkFlipSwitch>().isFlippedUp);

            // A second component syncer connecting to the same identity only logs an error.
            Spawn<SpacesNetworkComponentSyncFusion>(runner, go.GetComponent<SpacesNetworkIdentity>()).ConnectTo(go.GetComponent<SpacesNetworkIdentity>());
            Assert.Contains("Error: SpacesNetworkComponentSyncFusion is already connected!", Logs);
        }

        [Fact]
        public void InteractableFlagChangedWithoutAuthorityIsPushedOnceAuthorityArrives()
        {
            var runner = Session();
            var go = Networked("door", 5, typeof(Interactable));
            var syncer = Spawn<SpacesNetworkComponentSyncFusion>(runner, go.GetComponent<SpacesNetworkIdentity>());
            syncer.Object.ReleaseStateAuthority();
            go.GetComponent<Interactable>().IsInteractable = false;
            Assert.True(syncer.networkInteractableSync.isInteractable);
            // Within two steps the syncer claims the free authority and pushes the pending false
            // value.
            Engine.Step(2);
            Assert.True(syncer.HasStateAuthority);
            Assert.False(syncer.networkInteractableSync.isInteractable);
        }

        [Fact] // authority hand-over
        public void IdentityHandsAuthorityBackAndRegainsItThroughTheSyncer()
        {
            var runner = Session();
            var go = Networked("box", 6, typeof(SpacesNetworkInt));
            var identity = go.GetComponent<SpacesNetworkIdentity>();
            int changes = 0;
            identity.OnAuthorityChanged += () => changes++;
            var syncer = Spawn<SpacesNetworkVariableSyncFusion>(runner, identity);

            // With KeepAuthority set, ReleaseAuthority is ignored and OnAuthorityChanged does not
            // fire.
            identity.KeepAuthority = true;
            identity.ReleaseAuthority();
            Engine.Step(2);
            Assert.True(identity.HasAuthority); // pinned

            identity.KeepAuthority = false;
            // Without the pin the release goes through: state authority becomes PlayerRef.None and
            // the change counter reaches 1.
            identity.ReleaseAuthority();
            Engine.Step(1);
            Assert.False(identity.HasAuthority);
            Assert.Equal(PlayerRef.None, syncer.Object.StateAuthority);
            Assert.Equal(1, changes);

            // WaitForAuthority returns a task that is still pending; it completes with true on the
            // next tick, and the counter rises to 2.
            var wait = identity.WaitForAuthority();
            Assert.False(wait.IsCompleted); // granted at the next tick
            Engine.StepUntil(() => wait.IsCompleted, 1);
            Assert.True(wait.Result);
            Assert.Equal(2, changes);

            // An Increment made while holding authority ends with Value 1 and authority released
            // again after three steps.
            go.GetComponent<SpacesNetworkInt>().Increment(); // sent, applied back at the next tick, then released again
            Engine.Step(3);
            Assert.Equal(1, go.GetComponent<SpacesNetworkInt>().Value);
            Assert.False(identity.HasAuthority);
        }

        [Fact]
        public void SyncerWithoutIdentityReportsIt()
        {
            var runner = Session();
            // A syncer spawned without an identity keeps an id of 0 and logs an error.
            Spawn<SpacesNetworkVariableSyncFusion>(runner, null);
            Assert.Contains("Error: SpacesNetworkId is 0 on the master!", Logs);

            var prefab = new GameObject("late");
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<SpacesNetworkVariableSyncFusion>();
            // Id 99 matches no identity, so the lookup is retried. Waiting 6.5 s gives the last
            // retry time to run before the error is checked.
            Set(prefab.GetComponent<SpacesNetworkVariableSyncFusion>(), "_SpacesNetworkId", 99u);
            runner.Spawn(prefab);
            Engine.Wait(6.5f); // retried after 0.1, 1 and 5 s
            Assert.Contains("Error: Could not find SpacesNetworkIdentity for netID: 99", Logs);
        }

        [Fact]
        public void NetworkEventRunsOnItsListenersThroughTheEventSyncer()
        {
            var runner = Session();
            var go = Networked("bell", 8, typeof(Melritec.Spaces.SpacesNetworkEvent));
            var evt = go.GetComponent<Melritec.Spaces.SpacesNetworkEvent>();
            int rang = 0;
            evt.onEvent.AddListener(() => rang++);
            var syncer = Spawn<SpacesNetworkEventSyncFusion>(runner, go.GetComponent<SpacesNetworkIdentity>());
            Assert.Equal(0, rang); // nothing fires on connect

            // The event is invoked without authority, so nothing runs at once. After the two steps
            // needed to claim authority it runs locally exactly once.
            syncer.Object.ReleaseStateAuthority();
            evt.Invoke();
            Assert.Equal(0, rang);
            Engine.Step(2); // the free authority is claimed first
            Assert.Equal(1, rang); // run here, and broadcast to the proxies only
            Assert.Contains("<color=cyan>bell: Event triggered from network</color>", Logs);
        }

        [Fact] // from Host, authority held: the broadcast goes to the proxies only; the syncer named itself with spaces (quoted path)
        public void NetworkEventInvokedInASessionFiresItsListenerOnce()
        {
            // The same path driven by script while holding authority: one Invoke raises the
            // counter to exactly 1.
            string output = Host(@"
asset rang IntVar
new bell SpacesNetworkIdentity SpacesNetworkEvent
set bell.SpacesNetworkIdentity.netId 8
set bell.SpacesNetworkEvent.onEvent rang.Increment
new syncer NetworkObject SpacesNetworkEventSyncFusion
set syncer.SpacesNetworkEventSyncFusion._SpacesNetworkId 8
new runner NetworkRunner
call runner.NetworkRunner.StartGame {""GameMode"":2}
call bell.SpacesNetworkEvent.Invoke
step 2
print rang.Value
print ""EVENT-SYNCER - bell"".SpacesNetworkEventSyncFusion.HasStateAuthority
");
            Assert.Contains("rang.Value = 1", output);
            // The syncer's new name contains spaces, so its path has to be quoted in the print
            // command.
            Assert.Contains("\"EVENT-SYNCER - bell\".SpacesNetworkEventSyncFusion.HasStateAuthority = True", output);
        }

        [Fact]
        public void ActiveStateSyncerCarriesActiveStatesBothWays()
        {
            var runner = Session();
            Engine.BeginLoad();
            var door = new GameObject("door").AddComponent<SpacesNetworkActiveState>();
            door.netId = 21;
            Engine.EndLoad();
            var prefab = new GameObject("states");
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<SpacesNetworkActiveStateSyncFusion>();
            // Setup runs before spawning with the door and a null entry. Only the door (21) ends
            // up in the dictionary, which is why the count is 2 after adding the lamp.
            var syncer = runner.Spawn(prefab, onBeforeSpawned: (r, o) => o.GetComponent<SpacesNetworkActiveStateSyncFusion>().Setup(new[] { door, null }))
                .GetComponent<SpacesNetworkActiveStateSyncFusion>();
            // Get returns an object, so the value is cast to bool.
            Assert.True((bool)syncer.ActiveStatesDictionary.Get(21));

            // Deactivating the door updates the dictionary at once, without waiting for a step.
            door.gameObject.SetActive(false);
            Assert.False((bool)syncer.ActiveStatesDictionary.Get(21));
            Engine.Step(1);

            // A direct write to the dictionary acts as a remote change. After one step the door is
            // active again and marks the value as remote.
            syncer.ActiveStatesDictionary.Set(21, true); // another client switched it on
            Engine.Step(1);
            Assert.True(door.gameObject.activeSelf);
            Assert.True(door.remoteValue);

            bool? added = null;
            // A null state is refused: the callback runs at once with false, and an error is
            // logged.
            syncer.AddActiveState(null, ok => added = ok);
            Assert.False(added);
            Assert.Contains("Error: AddActiveState failed: state is null.", Logs);
            Engine.BeginLoad();
            var lamp = new GameObject("lamp").AddComponent<SpacesNetworkActiveState>();
            lamp.netId = 22;
            Engine.EndLoad();
            // Adding a second state with its own netId succeeds, brings the count to 2 and leaves
            // capacity for more.
            syncer.AddActiveState(lamp, ok => added = ok);
            Assert.True(added);
            Assert.Equal(2, syncer.ActiveStatesDictionary.Count);
            Assert.True(syncer.hasCapacity);
        }

        [Fact]
        public void KeyboardInputIsGivenToTheRunnerEachTick()
        {
            var runner = Session();
            // PlayerInput must be registered as a runner callback before the runner will ask it
            // for input each tick.
            runner.gameObject.AddComponent<Melritec.Spaces.PlayerInput>();
            runner.AddCallbacks(runner.GetComponent<Melritec.Spaces.PlayerInput>());
            EngineInput.Press(KeyCode.W);
            EngineInput.Press(KeyCode.D);
            Engine.Step(2);
            Assert.Contains("Forward!", Logs);
            Assert.True(Get<NetworkInput>(runner, "input").TryGet(out NetworkInputData data));
            // W gives forward (z = 1) and D gives right (x = 1), so the stored direction is (1, 0,
            // 1).
            Assert.Equal(new Vector3(1, 0, 1), data.direction);
        }
    }
}
