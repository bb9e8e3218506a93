/*
 * Runs the Spaces network components and helpers offline in a simulated engine. Each test builds
 * objects through Networked, Spawnable or Quiz and replaces the send, authority or backend
 * delegates with counters and flags. It then steps or waits engine time and checks values, events
 * and log lines. With no authority delegates set, an object counts as its own owner, so local
 * changes apply at once. Setting checkAuthorityDelegate to false makes it follow received values
 * instead. The tests rely on the base constructor clearing static registries, the learning-record
 * cache and helper delegates, because static calls such as SpacesHelper.NotifyRoomFullyLoaded
 * would otherwise leak between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces;
using Melritec.Spaces.SDK;
using Pritatec;
using Spaces;
using TMPro;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    public class MelritecTests : MelritecTest
    {
        [Fact]
        public void IdentityOwnsOfflineAndWaitsForAuthorityItIsNotGiven()
        {
            // Both objects carry netId 5. The first one registered keeps the id, and the second
            // only causes the duplicate error checked below.
            var box = Networked("box", 5).GetComponent<SpacesNetworkIdentity>();
            Networked("copy", 5);
            Assert.True(box.HasAuthority);
            // No authority delegates are set yet, so the object is owner offline and the wait
            // already resolves true.
            Assert.True(box.WaitForAuthority().Result);
            Assert.Same(box, SpacesNetworkIdentity.GetByID(5)); // the first one keeps the id
            Assert.Contains("Error: Duplicate NetId found - one of these object will not be synced!", Logs);

            int requests = 0, clears = 0;
            box.requestAuthorityDelegate = () => requests++;
            box.clearAuthorityDelegate = () => clears++;
            bool owner = false;
            // From here the delegate decides authority. The next wait therefore requests authority
            // once, is never granted it, and gives up.
            box.checkAuthorityDelegate = () => owner;
            var wait = box.WaitForAuthority(0.1f);
            // The 1 s step limit is only a guard. The time check below shows the wait returns
            // false at its own 0.1 s timeout, between 0.1 and 0.2 s of engine time.
            Engine.StepUntil(() => wait.IsCompleted, 1);
            Assert.False(wait.Result);
            Assert.InRange(Time.time, 0.1f, 0.2f);
            Assert.Equal(1, requests);

            owner = true;
            // The object is now owner and releases with a 2 s delay. The clear callback must not
            // have fired at 1.9 s and must have fired exactly once by 2.1 s.
            box.ReleaseAuthority(2);
            Engine.Wait(1.9f);
            Assert.Equal(0, clears);
            Engine.Wait(0.2f);
            Assert.Equal(1, clears);
        }

        [Fact]
        public void AuthorityVisualizerShowsWhoOwnsTheObject()
        {
            // The renderer is added here and the visualizer inside its own load block, so its
            // private material field is set before Awake.
            var go = Networked("box", 1, typeof(MeshRenderer));
            var owned = new Material(Shader.Find("Standard")) { name = "owned" };
            Engine.BeginLoad();
            go.AddComponent<AuthorityVisualizer>();
            Set(go.GetComponent<AuthorityVisualizer>(), "material", owned);
            Engine.EndLoad();
            // Two steps after start, the offline owner shows the owned material.
            Engine.Step(2);
            Assert.Same(owned, go.GetComponent<MeshRenderer>().material);
            bool owner = false;
            // Once authority is lost, the visualizer switches the renderer to a different material
            // on the next step.
            go.GetComponent<SpacesNetworkIdentity>().checkAuthorityDelegate = () => owner;
            Engine.Step(1);
            Assert.NotSame(owned, go.GetComponent<MeshRenderer>().material);
        }

        [Fact]
        public void NetworkVariablesApplyAtOnceOfflineAndWaitForTheNetworkOtherwise()
        {
            var go = Networked("counter", 1, typeof(SpacesNetworkInt));
            var counter = go.GetComponent<SpacesNetworkInt>();
            var heard = new List<int>();
            counter.onValueChangedEvent.AddListener(heard.Add);
            // Offline, Increment applies at once and the listener hears 1.
            counter.Increment();
            counter.Value = 1; // the same value again: ignored
            Assert.Equal(new[] { 1 }, heard);
            Assert.Contains("<color=white>counter: Value changed locally to 1</color>", Logs);

            int sent = 0;
            // Once a send delegate exists, a change no longer applies locally. Setting 5 sends
            // once and stores 5 as newSyncValue, while Value stays 1 until the network echoes it.
            counter.sendUpdateDelegate = () => sent++;
            counter.Value = 5;
            Assert.Equal((1, 5, 1), (sent, counter.newSyncValue, counter.Value));
            // The echo through NetworkToLocal is what applies 5 and raises the change event.
            counter.NetworkToLocal(5);
            Assert.Equal(new[] { 1, 5 }, heard);

            var sw = Networked("switch", 2, typeof(SpacesNetworkBool)).GetComponent<SpacesNetworkBool>();
            var events = new List<string>();
            sw.onTrueEvent.AddListener(() => events.Add("true"));
            sw.onValueChangedInvertedEvent.AddListener(b => events.Add("inverted " + b));
            // Toggling from false to true raises the inverted event with False before onTrue, the
            // order asserted below.
            sw.ToggleValue();
            Assert.Equal(new[] { "inverted False", "true" }, events);
        }

        [Fact]
        public void NetworkEventRelaysRoomLoadingAndItsOwnLifeCycle()
        {
            Engine.BeginLoad();
            var go = new GameObject("bell");
            var evt = go.AddComponent<Melritec.Spaces.SpacesNetworkEvent>();
            Engine.EndLoad();
            var heard = new List<string>();
            evt.onRoomLoadedEvent.AddListener(() => heard.Add("loaded"));
            evt.onStartEvent.AddListener(() => heard.Add("start"));
            evt.onDisableEvent.AddListener(() => heard.Add("disabled"));
            // One step lets Start run, so "start" comes before "loaded" in the expected list.
            Engine.Step(1);
            SpacesHelper.NotifyRoomFullyLoaded();
            Assert.True(SpacesHelper.IsRoomFullyLoaded);
            // Disabling raises onDisable and stops listening, so the second room-loaded notice
            // adds nothing.
            evt.enabled = false;
            SpacesHelper.NotifyRoomFullyLoaded(); // no longer listening
            Assert.Equal(new[] { "start", "loaded", "disabled" }, heard);
        }

        [Fact]
        public void NetworkTransformSendsTheOwnersMovesAndEasesTheOthersToTheTarget()
        {
            var go = Networked("box", 1, typeof(Rigidbody), typeof(SpacesNetworkTransform));
            // The body has no gravity and is kinematic, so it stays where the test puts it.
            go.GetComponent<Rigidbody>().useGravity = false;
            go.GetComponent<Rigidbody>().isKinematic = true;
            var t = go.GetComponent<SpacesNetworkTransform>();
            int sent = 0;
            t.sendUpdateDelegate = () => sent++;
            go.transform.position = new Vector3(0, 2, 0);
            // As owner, the transform sends its new position once within two steps and records it
            // as targetPosition.
            Engine.Step(2);
            Assert.Equal(1, sent);
            Assert.Equal(new Vector3(0, 2, 0), t.targetPosition);

            // Without authority the object eases toward the received target instead. It forces the
            // body back to kinematic and sends nothing, so sent stays 1.
            go.GetComponent<SpacesNetworkIdentity>().checkAuthorityDelegate = () => false;
            go.GetComponent<Rigidbody>().isKinematic = false;
            // Only x differs from the current position (0,2,0), so one step moves x from 0 toward
            // 1.
            t.targetPosition = new Vector3(1, 2, 0);
            Engine.Step(1);
            Assert.Equal(0.6f, go.transform.position.x, 4); // deltaTime 0.02 * lerpSpeed 30 of the way
            Assert.True(go.GetComponent<Rigidbody>().isKinematic);
            Assert.Equal(1, sent);
        }

        [Fact]
        public void NetworkSnapfieldReportsLocalSnapsAndFollowsRemoteOnes()
        {
            // A trigger field carrying the SnapField and its network part. The plug is placed 5
            // units up so the two do not overlap before the explicit snap.
            var field = Networked("field", 10, typeof(BoxCollider), typeof(SnapField), typeof(SpacesNetworkSnapfield));
            field.GetComponent<BoxCollider>().isTrigger = true;
            var net = field.GetComponent<SpacesNetworkSnapfield>();
            int sent = 0;
            net.sendUpdateDelegate = () => sent++;
            var plug = Networked("plug", 42, typeof(Rigidbody), typeof(BoxCollider), typeof(Snappable), typeof(SpacesNetworkSnappable));
            plug.transform.position = new Vector3(0, 5, 0);
            plug.GetComponent<Rigidbody>().isKinematic = true;
            Engine.Step(4);

            // A local snap reports the plug's netId 42 and sends once.
            field.GetComponent<SnapField>().ExtSnapObject(plug.GetComponent<Snappable>());
            Engine.Step(2);
            Assert.Equal((42u, 1), (net.snappedObjectID, sent));

            net.snappedObjectID = 0; // another client took it out
            net.NetworkToLocal();
            Assert.False(field.GetComponent<SnapField>().IsItemInPlace);
            // Receiving 42 snaps the plug found by its network id back in. An unknown id 7 only
            // logs a warning.
            net.snappedObjectID = 42;
            net.NetworkToLocal();
            Assert.Same(plug.GetComponent<Snappable>(), field.GetComponent<SnapField>().snappedObject);
            net.snappedObjectID = 7;
            net.NetworkToLocal();
            Assert.Contains("Warning: Could not find NetworkSnappable with ID: 7", Logs);
        }

        [Fact]
        public void SnappableResetCutShortByDisablingCanRunAgain()
        {
            // This field has no network snapfield, so snapping here is purely local.
            var field = Networked("field", 10, typeof(BoxCollider), typeof(SnapField));
            field.GetComponent<BoxCollider>().isTrigger = true;
            var plug = Networked("plug", 42, typeof(Rigidbody), typeof(BoxCollider), typeof(Snappable), typeof(SpacesNetworkTransform), typeof(SpacesNetworkSnappable));
            plug.GetComponent<Rigidbody>().isKinematic = true;
            field.GetComponent<SnapField>().ExtSnapObject(plug.GetComponent<Snappable>());
            Engine.Step(4);

            // Release followed by reset starts a re-snap, and the disable/enable pair cuts it
            // short. The second ResetObject must still finish within a second and leave the plug
            // snapped.
            field.GetComponent<SnapField>().ExtReleaseObject();
            plug.GetComponent<SpacesNetworkSnappable>().ResetObject();
            plug.SetActive(false); // disabled before the re-snap ran
            plug.SetActive(true);
            plug.GetComponent<SpacesNetworkSnappable>().ResetObject();
            Engine.Wait(1f);
            Assert.Same(plug.GetComponent<Snappable>(), field.GetComponent<SnapField>().snappedObject);
        }

        [Fact]
        public void ReleasingAPhysicsTrayHandsBackWhatIsSnappedIntoIt()
        {
            // The tray is grabbable, a snap field and a physics object, and the cup starts snapped
            // into it.
            var tray = Networked("tray", 1, typeof(Rigidbody), typeof(Grabbable), typeof(SpacesNetworkTransform), typeof(SnapField), typeof(SpacesNetworkPhysicsObject), typeof(SpacesNetworkGrabbable));
            var cup = Networked("cup", 2, typeof(Rigidbody), typeof(Snappable), typeof(SpacesNetworkTransform), typeof(SpacesNetworkPhysicsObject));
            tray.GetComponent<SnapField>().snappedObject = cup.GetComponent<Snappable>();
            var hand = Make<SYLERIX_XR_Controller>("hand");
            Engine.Step(1);

            // While the tray is held, the snapped cup's physics syncing is off. Release turns it
            // back on, drops the cup's KeepAuthority and empties the tray's list of snapped
            // identities.
            tray.GetComponent<Grabbable>().OnGrab(hand);
            Assert.False(cup.GetComponent<SpacesNetworkPhysicsObject>().enabled);
            tray.GetComponent<Grabbable>().OnRelease();
            Assert.True(cup.GetComponent<SpacesNetworkPhysicsObject>().enabled);
            Assert.False(cup.GetComponent<SpacesNetworkIdentity>().KeepAuthority);
            Assert.Empty(Get<List<SpacesNetworkIdentity>>(tray.GetComponent<SpacesNetworkGrabbable>(), "snappableNetIDs"));
        }

        [Fact]
        public void PushingAnotherPhysicsObjectKeepsTheMomentumOfBoth()
        {
            // Builds a gravity-free box body at position x with the given mass.
            Rigidbody Body(string name, uint id, float x, float mass)
            {
                var go = Networked(name, id, typeof(Rigidbody), typeof(BoxCollider), typeof(SpacesNetworkTransform), typeof(SpacesNetworkPhysicsObject));
                go.transform.position = new Vector3(x, 0, 0);
                var body = go.GetComponent<Rigidbody>();
                (body.useGravity, body.mass) = (false, mass);
                return body;
            }
            var pusher = Body("pusher", 1, 0, 2);
            // The ball starts at x 1.015, 0.015 beyond the pusher's default unit box, so contact
            // follows soon after the push.
            var ball = Body("ball", 2, 1.015f, 1);
            pusher.GetComponent<SpacesNetworkIdentity>().requestAuthorityDelegate = () => { };
            Engine.Step(1);
            pusher.velocity = new Vector3(0.1f, 0, 0);
            // Steps until the ball first moves, with a 1 s guard.
            Engine.StepUntil(() => ball.velocity != Vector3.zero, 1);

            // Momentum before contact is 2 × 0.1 + 1 × 0 = 0.2. After the push, mass-weighted
            // velocities must still sum to 0.2 to four places.
            Assert.Equal(0.2f, 2 * pusher.velocity.x + ball.velocity.x, 4);
        }

        [Fact]
        public void SwitchesAndPullablesSendWithAuthorityAndFollowTheNetworkWithout()
        {
            var go = Networked("switch", 1, typeof(FlipSwitch), typeof(SpacesNetworkFlipSwitch));
            // The private switch axis is set to the switch's own transform.
            Set(go.GetComponent<FlipSwitch>(), "switchAxis", go.transform);
            var identity = go.GetComponent<SpacesNetworkIdentity>();
            int sent = 0;
            go.GetComponent<SpacesNetworkFlipSwitch>().sendUpdateDelegate = () => sent++;
            // As offline owner, flipping up sends once.
            go.GetComponent<FlipSwitch>().FlipUp();
            Assert.Equal(1, sent);
            // Authority is now requested but never granted. Flipping down sends nothing and, by
            // 8.1 s, has logged that authority could not be obtained.
            identity.requestAuthorityDelegate = () => { };
            identity.checkAuthorityDelegate = () => false;
            go.GetComponent<FlipSwitch>().FlipDown();
            Engine.Wait(8.1f);
            Assert.Equal(1, sent);
            Assert.Contains("Warning: Failed to get Authority", Logs);

            var drawer = Networked("drawer", 2, typeof(KinematicPullable), typeof(SpacesNetworkKinematicPullable));
            drawer.GetComponent<KinematicPullable>().maxDistance = 3;
            drawer.GetComponent<SpacesNetworkIdentity>().checkAuthorityDelegate = () => false;
            // A received target of 5 exceeds maxDistance 3, so the non-owner drawer is placed at 3
            // after one step.
            drawer.GetComponent<SpacesNetworkKinematicPullable>().targetDistance = 5;
            Engine.Step(1);
            Assert.Equal(3f, drawer.GetComponent<KinematicPullable>().distance); // beyond the end: set to the end

            var state = Networked("light", 3, typeof(SpacesNetworkActiveState)).GetComponent<SpacesNetworkActiveState>();
            // Gives the active-state component its own id 33, which it reports together with each
            // value.
            Set(state, "netId", 33u);
            var reported = new List<(bool, uint)>();
            state.onValueChanged = (v, id) => reported.Add((v, id));
            // Deactivating locally reports (false, 33). The received true afterward adds no
            // report, so the list holds a single entry.
            state.gameObject.SetActive(false);
            state.NetworkToLocal(true);
            Assert.Equal(new[] { (false, 33u) }, reported);
        }

        [Fact]
        public void HighlightOwnerSendsMarkings()
        {
            var go = Networked("valve", 1, typeof(HighlightController), typeof(SpacesNetworkHighlightController));
            var net = go.GetComponent<SpacesNetworkHighlightController>();
            // The highlighting configuration asset is assigned to the controller's private field
            // before the first step.
            Set(go.GetComponent<HighlightController>(), "config", Asset<HighlightingEffectConfiguration>("cfg"));
            int sent = 0;
            net.sendUpdateDelegate = () => sent++;
            Engine.Step(1);
            // Marking red as owner fills isMarked, hasMarkedColor and markedColor and sends once.
            go.GetComponent<HighlightController>().MarkObject(Color.red);
            Engine.Step(1);
            Assert.Equal((true, true, Color.red, 1), (net.isMarked, net.hasMarkedColor, net.markedColor, sent));

            net.isMarked = false; // arrives from the network
            net.NetworkToLocal();
            Assert.False(go.GetComponent<HighlightController>().IsMarked);
        }

        [Fact] // reset of listed objects
        public void ListResetterResetsTheListedObjectsOnly()
        {
            // Box and counter are listed in the resetter. The third object also has a resettable
            // but is not listed, so it must keep its value.
            var box = Networked("box", 1, typeof(Rigidbody), typeof(SpacesNetworkTransform), typeof(SpacesNetworkResettable));
            box.GetComponent<Rigidbody>().isKinematic = true;
            var counter = Networked("counter", 2, typeof(SpacesNetworkInt), typeof(SpacesNetworkResettable));
            var other = Networked("other", 3, typeof(SpacesNetworkInt), typeof(SpacesNetworkResettable));
            var resetter = Make<SpacesNetworkListResetter>("resetter",
                ("resettables", new[] { box.GetComponent<SpacesNetworkResettable>(), counter.GetComponent<SpacesNetworkResettable>() }));
            int done = 0;
            box.GetComponent<SpacesNetworkResettable>().OnReset.AddListener(() => done++);
            Engine.Step(1);
            // These changes come after the first step. The reset returns the box to its creation
            // point at the origin and the counter to 0.
            box.transform.position = new Vector3(3, 1, 0);
            counter.GetComponent<SpacesNetworkInt>().Value = 4;
            other.GetComponent<SpacesNetworkInt>().Value = 4;

            // The reset spans frames: IsResetting is true right after DoReset and false after
            // three steps, with OnReset raised once.
            resetter.DoReset();
            Assert.True(resetter.IsResetting);
            Engine.Step(3);
            Assert.False(resetter.IsResetting);
            Assert.Equal(Vector3.zero, box.transform.position);
            Assert.Equal(0, counter.GetComponent<SpacesNetworkInt>().Value);
            Assert.Equal(4, other.GetComponent<SpacesNetworkInt>().Value);
            Assert.Equal(1, done);

            // An inactive resetter refuses to reset and logs why. Resetting an inactive resettable
            // directly also ends in an error log.
            resetter.gameObject.SetActive(false);
            resetter.DoReset();
            Assert.Contains("Error: Cannot reset: the SpacesNetworkListResetter's GameObject is inactive. Place it on an active object (e.g. a manager) so it can run reset coroutines for inactive resettables.", Logs);
            box.SetActive(false);
            box.GetComponent<SpacesNetworkResettable>().DoReset();
            Assert.StartsWith("Error: Directly resetting inactive GameObjects", Logs.Last());
        }

        [Fact]
        public void ChildrenResetterWaitsForAuthorityBeforeResettingAChild()
        {
            Engine.BeginLoad();
            // A root resetter created inside a load block. The counter is parented to it
            // afterward, making it a child the resetter covers.
            var root = new GameObject("room").AddComponent<SpacesNetworkChildrenResetter>();
            Engine.EndLoad();
            var counter = Networked("counter", 2, typeof(SpacesNetworkInt), typeof(SpacesNetworkResettable));
            counter.transform.SetParent(root.transform);
            var identity = counter.GetComponent<SpacesNetworkIdentity>();
            bool owner = false;
            // Authority arrives only when requested, and the check reads the same flag.
            identity.requestAuthorityDelegate = () => owner = true;
            identity.checkAuthorityDelegate = () => owner;
            int sent = 0;
            counter.GetComponent<SpacesNetworkInt>().sendUpdateDelegate = () => sent++;
            // A received 9 is applied as the network value without sending.
            counter.GetComponent<SpacesNetworkInt>().NetworkToLocal(9);
            root.DoReset(1);
            // One second after DoReset(1) with a little margin, the child has requested authority,
            // owns the counter and has sent once.
            Engine.Wait(1.1f);
            Assert.True(owner);
            Assert.Equal(1, sent); // the original value is sent as the owner
            Assert.Equal(0, counter.GetComponent<SpacesNetworkInt>().newSyncValue);
        }

        [Fact] // spawn and despawn by prefab id
        public void SpawnerSpawnsByPrefabIdAndTheDespawnerShrinksAndRemoves()
        {
            // The prefab is registered in a table referenced by the controller, so spawning can
            // find it by its spawnable id.
            var prefab = Spawnable("crate", "6f1c1b1e-1111-4222-8333-944455556666");
            var table = Asset<SpacesNetworkPrefabTable>("table", ("spacesNetworkSpawnables", new[] { prefab }));
            Make<SpacesNetworkRuntimeSpawnController>("spare"); // a controller without a table is skipped
            var controller = Make<SpacesNetworkRuntimeSpawnController>("controller", ("prefabTable", table));
            var spawned = new List<SpacesNetworkIdentity>();
            var despawned = new List<SpacesNetworkIdentity>();
            // The controller events collect each spawned and despawned identity in order.
            controller.onLocallySpawned += spawned.Add;
            controller.onLocallyDespawned += despawned.Add;
            Engine.BeginLoad();
            var spawner = new GameObject("spawner").AddComponent<SpacesNetworkRuntimeSpawner>();
            Set(spawner, "prefab", prefab.gameObject);
            spawner.transform.position = new Vector3(0, 0, 5);
            Engine.EndLoad();
            Engine.Step(1);

            // Two copies appear at the spawner's position (0,0,5), each with the prefab's
            // spawnable id.
            spawner.Spawn(2);
            Assert.Equal(2, spawned.Count);
            Assert.All(spawned, s => Assert.Equal(new Vector3(0, 0, 5), s.transform.position));
            Assert.All(spawned, s => Assert.Equal(prefab.spawnableId, s.GetComponent<SpacesNetworkSpawnable>().spawnableId));

            // A trigger bin at the spawn point catches both copies. Within three steps they shrink
            // below half scale, and twelve more steps despawn and destroy them in spawn order.
            Engine.BeginLoad();
            var bin = new GameObject("bin");
            bin.transform.position = new Vector3(0, 0, 5);
            bin.AddComponent<BoxCollider>().isTrigger = true;
            bin.AddComponent<SpacesNetworkDespawner>();
            Engine.EndLoad();
            Engine.Step(3);
            Assert.True(spawned[0].transform.localScale.x < 0.5f);
            Engine.Step(12);
            Assert.Equal(spawned, despawned);
            Assert.True(spawned.All(s => s == null));

            // This spawnable is in no table, so spawning it logs an error instead of creating an
            // object.
            var stray = Spawnable("stray", "00000000-0000-4000-8000-000000000001");
            Engine.BeginLoad();
            var lost = new GameObject("lost").AddComponent<SpacesNetworkRuntimeSpawner>();
            Set(lost, "prefab", stray.gameObject);
            Engine.EndLoad();
            Engine.Step(1);
            lost.Spawn();
            Assert.Contains("Error: Spawnable not found in any prefab table referenced in any SpacesNetworkRuntimeSpawnController!", Logs);
        }

        [Fact] // quiz scoring
        public void QuizCountsCorrectAnswersAndScoresTheEnd()
        {
            // Both questions have their correct answer at index 1.
            var quiz = Quiz(new QuizManager.Question("2+2?", new List<string> { "3", "4", "5" }, 1),
                            new QuizManager.Question("Capital of France?", new List<string> { "Rome", "Paris" }, 1));
            int right = 0, wrong = 0;
            quiz.OnCorrectAnswer.AddListener(() => right++);
            quiz.OnWrongAnswer.AddListener(() => wrong++);
            Engine.Step(1);
            // The first NextQuestion plus two steps builds one button per answer under
            // AnswerParent.
            quiz.NextQuestion();
            Engine.Step(2);
            var answers = Get<GameObject>(quiz, "AnswerParent").transform;
            Assert.Equal(3, answers.childCount);
            Assert.Equal("4", answers.GetChild(1).GetComponentInChildren<TextMeshProUGUI>().text);
            // Clicking child 1, the right answer, counts one correct answer and disables all three
            // buttons.
            answers.GetChild(1).GetComponent<VRUIButton>().OnClick.Invoke();
            Assert.Equal((1, 1), (right, quiz.correctAnswers));
            Assert.Contains("<color=green>Correct Answer</color>", Logs);
            Assert.All(Enumerable.Range(0, 3), i => Assert.False(answers.GetChild(i).GetComponent<VRUIButton>().IsInteractable));

            quiz.NextQuestion();
            Engine.Step(2);
            Assert.Equal(2, answers.childCount);
            // On question two, index 0 is wrong and 5 is out of range. The disabled colors then
            // mark answer 0 red and answer 1 green.
            Assert.False(quiz.CheckAnswer(0));
            Assert.False(quiz.CheckAnswer(5)); // no such answer
            Assert.Equal(Color.red, answers.GetChild(0).GetComponent<VRUIButton>().disabledColor);
            Assert.Equal(Color.green, answers.GetChild(1).GetComponent<VRUIButton>().disabledColor); // the one allowed wrong try reveals it

            // Going past the last question sets the index to -2 and writes the end text for 1
            // correct out of 2.
            quiz.NextQuestion();
            Assert.Equal(-2, quiz.currentQuestionIndex);
            Assert.Equal("Good Effort!<br><br>You answered</b><b>1 out of 2</b></b>questions correctly!<br><br>There's room for improvement.",
                Get<TextMeshProUGUI>(quiz, "endScreenText").text);

            // Setup restarts the quiz. With the questions cleared, the result text starts with the
            // lowest message.
            quiz.Setup();
            quiz.questions.Clear(); // 0 of 0 is no percentage at all
            quiz.DisplayResult();
            Assert.StartsWith("Don't Give Up!", Get<TextMeshProUGUI>(quiz, "endScreenText").text);
        }

        [Fact]
        public void NetworkQuizSendsAnswersAndReplaysReceivedOnes()
        {
            // One question whose correct index is 1. The quiz then gets an identity and a network
            // quiz part inside a load block.
            var quiz = Quiz(new QuizManager.Question("2+2?", new List<string> { "3", "4" }, 1));
            Engine.BeginLoad();
            quiz.gameObject.AddComponent<SpacesNetworkIdentity>().netId = 8;
            var net = quiz.gameObject.AddComponent<SpacesNetworkQuiz>();
            Engine.EndLoad();
            int sent = 0;
            net.sendUpdateDelegate = () => sent++;
            Engine.Step(1);
            // Showing the question as owner sends once. Answering 1 then sends a second time with
            // targetAnswerIndex 1.
            quiz.NextQuestion();
            Engine.Step(2);
            Assert.Equal(1, sent);
            quiz.CheckAnswer(1);
            Assert.Equal((2, 1), (sent, net.targetAnswerIndex));

            quiz.Setup(); // another client then loads question 0 and answers 0: two updates
            Engine.Step(1);
            // Simulates receiving question 0 with no answer (-1). The quiz loads it and sends
            // nothing back.
            net.targetQuestionIndex = 0;
            net.targetAnswerIndex = -1;
            net.StartCoroutine(net.NetworkToLocal());
            Engine.Step(2);
            Assert.Equal(0, quiz.currentQuestionIndex);
            Assert.Equal(2, sent); // loading a received question sends nothing back
            // Receiving answer 0 applies it at once, before any step, and logs it as incorrect
            // because index 1 is right.
            net.targetAnswerIndex = 0;
            net.StartCoroutine(net.NetworkToLocal());
            Assert.Equal(0, quiz.answerIndex);
            Assert.Contains("<color=red>Incorrect Answer</color>", Logs);
        }

        [Fact] // learning-record caching
        public void LearningRecordCacheBatchesWritesAfterAQuietSecond()
        {
            var pushed = new List<(string location, string[] keys)>();
            // Each pushed batch is kept as key=score strings. Loading answers at once with q1=1
            // and q2=2.
            LearningRecordCache.PushBatchDelegate = (loc, batch) => pushed.Add((loc, batch.Select(r => r.key + "=" + r.score).ToArray()));
            LearningRecordCache.LoadAllDelegate = (loc, ok, fail) => ok(new[] { new LearningRecord { key = "q1", score = 1 }, new LearningRecord { key = "q2", score = 2 } });
            LearningRecordCache.Preload("loc-1", null);
            Assert.Equal(2, LearningRecordCache.GetScore("q2"));

            // Both writes to q1 merge into one pending record. A push needs a quiet second, so
            // nothing goes at 0.9 s and one batch holding q1=6 goes at 1.1 s.
            LearningRecordCache.SetScore("q1", 5);
            LearningRecordCache.SetScore("q1", 6);
            LearningRecordCache.Tick();
            Engine.Wait(0.9f);
            LearningRecordCache.Tick();
            Assert.Empty(pushed);
            Engine.Wait(0.2f);
            LearningRecordCache.Tick();
            Assert.Equal("loc-1", pushed.Single().location);
            Assert.Equal(new[] { "q1=6" }, pushed.Single().keys);

            // A write every 0.5 s never leaves a quiet second. Over these 6 s only the 5 s cap
            // flushes, adding one batch, and the last writes stay pending.
            for (int i = 0; i < 12; i++) { LearningRecordCache.SetCustomInt("steps", i); Engine.Wait(0.5f); LearningRecordCache.Tick(); }
            Assert.Equal(2, pushed.Count); // a burst is flushed after 5 s at the latest
            // The pending 7 must survive the reload that answers q1=1.
            LearningRecordCache.SetScore("q1", 7);
            LearningRecordCache.Preload("loc-1", null); // the server's older value does not overwrite a pending write
            Assert.Equal(7, LearningRecordCache.GetScore("q1"));

            // Switching to loc-2 first pushes loc-1's pending writes under loc-1.
            LearningRecordCache.Preload("loc-2", null); // another location: the old one's writes are pushed first
            Assert.Equal("loc-1", pushed.Last().location);
            LearningRecordCache.SetScore("", 1);
            Assert.Contains("Warning: LearningRecordCache: ignoring write with an empty key.", Logs);
        }

        [Fact]
        public void LearningRecordCacheKeepsEarlyWritesAndDropsAnotherLocationsLateAnswer()
        {
            var pushed = new List<(string location, string key)>();
            // Each pushed record is kept as its location and key.
            LearningRecordCache.PushBatchDelegate = (loc, batch) => pushed.AddRange(batch.Select(r => (loc, r.key)));
            LearningRecordCache.SetScore("q1", 5); // written before any location is bound
            LearningRecordCache.Preload("loc-1", null);
            // Flush pushes the early write under the location bound after it.
            LearningRecordCache.Flush();
            Assert.Equal(new[] { ("loc-1", "q1") }, pushed);

            Action<LearningRecord[]> answer = null;
            // Keeps only the first load callback, the one for loc-2. The loc-3 preload leaves it
            // unchanged.
            LearningRecordCache.LoadAllDelegate = (loc, ok, fail) => answer ??= ok;
            LearningRecordCache.Preload("loc-2", null);
            LearningRecordCache.Preload("loc-3", null);
            answer(new[] { new LearningRecord { key = "a", score = 1 } }); // loc-2's answer arrives late
            Assert.False(LearningRecordCache.Has("a"));
        }

        [Fact]
        public void LearningRecordHelperSubmitsThroughTheCache()
        {
            // Submitting without a key only warns. With a key but no location, the record is
            // queued instead of pushed.
            var helper = Make<SpacesLearningRecordHelper>("helper");
            helper.Submit();
            Assert.Contains("Warning: SpacesLearningRecordHelper: cannot submit a learning record without a key.", Logs);
            helper.Key = "step1";
            helper.Completed = true;
            helper.Submit(); // no location yet: kept for later
            Assert.Contains("Warning: LearningRecordCache: immediate submit not possible yet (no content location or backend bridge); queuing for the next flush.", Logs);

            var pushed = new List<LearningRecord>();
            LearningRecordCache.PushBatchDelegate = (loc, batch) => pushed.AddRange(batch);
            // After loc-1 is bound, the next submit pushes one record carrying score 3 and
            // completed.
            LearningRecordCache.Preload("loc-1", null);
            helper.Score = 3;
            helper.Submit();
            Assert.Equal(3, pushed.Single().score);
            Assert.True(pushed.Single().completed);
            // Fetching an unknown key switches the helper to it with score 0, and fetching step1
            // restores 3. Deleting all then removes step1 from the cache.
            helper.FetchLearningRecord("other");
            Assert.Equal(("other", 0), (helper.Key, helper.Score));
            helper.FetchLearningRecord("step1");
            Assert.Equal(3, helper.Score);
            helper.DeleteAllLearningRecords();
            Assert.False(LearningRecordCache.Has("step1"));
        }

        [Fact]
        public void PanoramaSpotTakesThePlayerIntoThe360ViewAndBack()
        {
            // The main camera sees every layer (-1), so the tour's narrowing of the mask and its
            // restoring can both be checked.
            var cam = new GameObject("cam") { tag = "MainCamera" }.AddComponent<Camera>();
            cam.cullingMask = -1;
            var moves = new List<string>();
            var receiver = Make<SpacesInputReceiver>("receiver");
            // The movement delegates record each call as on or off with its options value.
            receiver.DisablePlayerMovementDelegate = o => moves.Add("off " + o);
            receiver.EnablePlayerMovementDelegate = o => moves.Add("on " + o);
            // The returned name ends in a semicolon, and the synced list value is expected without
            // it.
            receiver.GetPlayerNameDelegate = () => "Ann;";
            var names = Networked("names", 4, typeof(SpacesNetworkString)).GetComponent<SpacesNetworkString>();

            Engine.BeginLoad();
            var spot = new GameObject("spot");
            new GameObject("marker").transform.SetParent(spot.transform);
            var jump = new GameObject("jump").AddComponent<Canvas>();
            new GameObject("button").transform.SetParent(jump.transform);
            var vp = spot.AddComponent<Spaces360ViewPoint>();
            vp.jumpCanvas = jump;
            vp.inputReceiver = receiver;
            vp.panoramicTexture = new Texture2D(2, 1);
            vp.skyboxRotation = 90;
            // Animation, list, name prefab and sync fields are private and are set before Awake.
            Set(vp, "scaleAnimation", spot.AddComponent<SpacesScaleAnimation>());
            Set(vp, "playerList", new GameObject("list"));
            Set(vp, "nameObjectPrefab", new GameObject("name"));
            Set(vp, "playerListSync", names);
            Engine.EndLoad();
            int started = 0;
            vp.onTourStarted.AddListener(() => started++);
            Engine.Step(1);
            // The room is not yet fully loaded, so activating starts no tour.
            vp.ActivateViewPoint();
            Assert.Equal(0, started); // not set up before the room is loaded

            // After the room loads and about a second passes, the jump canvas is hidden and
            // activation starts the tour.
            SpacesHelper.NotifyRoomFullyLoaded();
            Engine.Wait(1.1f);
            Assert.False(jump.gameObject.activeSelf);
            vp.ActivateViewPoint();
            Assert.Equal(1, started);
            // The tour installs a panoramic skybox rotated by skyboxRotation 90 and limits the
            // camera to the 360-Visible layer.
            Assert.Equal("Skybox/Panoramic", RenderSettings.skybox.shader.name);
            Assert.Equal(90f, RenderSettings.skybox.GetFloat("_Rotation"));
            Assert.Equal(1 << LayerMask.NameToLayer("360-Visible"), cam.cullingMask);
            Assert.Equal("Ann", names.Value);
            Assert.Equal(new[] { "off 5" }, moves); // Basic | BackStep: only turning is left

            // Stopping restores the full culling mask, clears the skybox and re-enables movement
            // with the same options value 5.
            vp.StopTour();
            Assert.Equal(-1, cam.cullingMask);
            Assert.Null(RenderSettings.skybox);
            Assert.Equal("on 5", moves.Last());

            // With no texture and no custom skybox material, activation logs an error.
            vp.panoramicTexture = null;
            vp.ActivateViewPoint();
            Assert.Contains("Error: Neither Panoramic Texture nor Custom Skybox Material assigned.", Logs);
        }

        [Fact]
        public void JumpingBetweenSpotsKeepsThePlayerListedAndTheTourRunning()
        {
            new GameObject("cam") { tag = "MainCamera" }.AddComponent<Camera>();
            var receiver = Make<SpacesInputReceiver>("receiver");
            receiver.GetPlayerNameDelegate = () => "Ann";
            var names = Networked("names", 4, typeof(SpacesNetworkString)).GetComponent<SpacesNetworkString>();
            // Both spots share one player list and overview canvas, but each gets its own on-spot
            // canvas.
            var list = new GameObject("list", typeof(RectTransform));
            var overview = new GameObject("overview").transform;
            // Builds a spot with a marker child, a jump canvas and the shared list, with private
            // fields set before Awake.
            Spaces360ViewPoint Spot(string name)
            {
                Engine.BeginLoad();
                var spot = new GameObject(name);
                new GameObject("marker").transform.SetParent(spot.transform);
                var vp = spot.AddComponent<Spaces360ViewPoint>();
                vp.jumpCanvas = new GameObject("jump").AddComponent<Canvas>();
                vp.inputReceiver = receiver;
                vp.panoramicTexture = new Texture2D(2, 1);
                Set(vp, "playerList", list);
                Set(vp, "nameObjectPrefab", new GameObject("name"));
                Set(vp, "playerListSync", names);
                Set(vp, "playerListCanvas", overview);
                Set(vp, "playerListOnSpotCanvas", new GameObject("onSpot").transform);
                Engine.EndLoad();
                return vp;
            }
            var (a, b) = (Spot("a"), Spot("b"));
            int started = 0;
            a.onTourStarted.AddListener(() => started++);
            b.onTourStarted.AddListener(() => started++);
            SpacesHelper.NotifyRoomFullyLoaded();
            Engine.Wait(1.1f);

            // Activating b while a's tour runs counts as a jump. The list moves under b's on-spot
            // canvas, the name stays listed, and onTourStarted fires once in total.
            a.ActivateViewPoint();
            b.ActivateViewPoint();
            Assert.Same(Get<Transform>(b, "playerListOnSpotCanvas"), list.transform.parent);
            Assert.Equal("Ann", names.Value);
            Assert.Equal(1, started); // a jump is no new tour
        }

        [Fact]
        public void InputReceiverFallsBackWhenTheHostGivesNothing()
        {
            var receiver = Make<SpacesInputReceiver>("receiver");
            // With no name delegate, the name falls back to Player and a warning is logged.
            Assert.Equal("Player", receiver.GetPlayerName());
            Assert.Contains("Warning: GetPlayerName delegate is null.", Logs);
            var got = new List<SpacesInputReceiver.MovementOptions>();
            receiver.DisablePlayerMovementDelegate = got.Add;
            receiver.DisablePlayerMovement();
            Assert.Equal((SpacesInputReceiver.MovementOptions)7, got.Single());

            // A throwing input delegate is caught and logged, and the Horizontal axis value 0.5 is
            // returned instead.
            receiver.Input_X = () => throw new InvalidOperationException("gone");
            EngineInput.SetAxis("Horizontal", 0.5f);
            Assert.Equal(0.5f, receiver.GetInput_X());
            Assert.Contains("Error: Error while getting input X: gone", Logs);

            int exits = 0;
            receiver.OnExitButtonPressed.AddListener(() => exits++);
            // Escape reads as always pressed, and two exit events are expected in total once
            // provideInputEvents is switched on.
            receiver.Input_Escape = () => true;
            Engine.Step(1);
            receiver.provideInputEvents = true;
            Engine.Step(2);
            Assert.Equal(2, exits);

            // Outside the Spaces app, loading a workspace only logs an error. The teleport helper
            // passes the transform to its static event.
            SpacesRoomHelper.LoadWorkspace("ws1");
            Assert.Contains("Error: Cannot load workspaces while not connected to Spaces app. Open content with the Spaces player.", Logs);
            Transform target = null;
            TeleportHelper.OnTeleportPlayerTo += t => target = t;
            TeleportHelper.TeleportPlayerStatic(receiver.transform);
            Assert.Same(receiver.transform, target);
        }

        [Fact]
        public void ScenePlaceholdersHoldWhatTheHostReads()
        {
            // IsURL accepts an upper-case scheme. IsMediaID holds for a plain string but not for
            // an unset one.
            Assert.True(new MediaWall.MediaContent { fileURL = "HTTPS://x" }.IsURL());
            Assert.True(new MediaWall.MediaContent { fileURL = "abc" }.IsMediaID());
            Assert.False(new MediaWall.MediaContent().IsMediaID());
            // Exercise data set on the private field is read back by index.
            var info = Make<EventInfo>("event", ("exercises", new[] { new EventInfo.ExerciseData { exerciseName = "Wiring", exerciseContentIdentifer = "c1" } }));
            Assert.Equal((1, "Wiring", "c1"), (info.GetExerciseCount(), info.GetExerciseName(0), info.GetExerciseContentIdentifier(0)));
            Make<Melritec.Spaces.Logger>("log").DebugLog("hi");
            Assert.Contains("hi", Logs);
            // The fixed screen-sharing screen deactivates its own object after one step.
            var screen = Make<SpacesFixedScreenSharingScreen>("screen");
            Engine.Step(1);
            Assert.False(screen.gameObject.activeSelf);
        }

        /// <summary>
        /// Builds a kinematic spawnable at x 50, away from the spawn point and the bin, with its id
        /// string set before Awake.
        /// </summary>
        static SpacesNetworkSpawnable Spawnable(string name, string id)
        {
            Engine.BeginLoad();
            var go = new GameObject(name);
            go.transform.position = new Vector3(50, 0, 0);
            go.AddComponent<SpacesNetworkIdentity>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<Rigidbody>().isKinematic = true;
            var s = go.AddComponent<SpacesNetworkSpawnable>();
            s.spawnableIdString = id;
            Engine.EndLoad();
            return s;
        }

        /// <summary>
        /// Builds a quiz with an answer parent under a RectTransform panel and a button template.
        /// The template holds a background image, a touch image and a text label, and every private
        /// quiz field is set before Awake.
        /// </summary>
        static QuizManager Quiz(params QuizManager.Question[] questions)
        {
            Engine.BeginLoad();
            var panel = new GameObject("panel", typeof(RectTransform));
            var answers = new GameObject("answers");
            answers.transform.SetParent(panel.transform);
            var button = new GameObject("answerButton");
            button.transform.position = new Vector3(0, -50, 0);
            var vrButton = button.AddComponent<VRUIButton>();
            vrButton.bgImage = button.AddComponent<UnityEngine.UI.Image>();
            vrButton.touchSpriteImage = new GameObject("touch").AddComponent<UnityEngine.UI.Image>();
            vrButton.touchSpriteImage.transform.SetParent(button.transform);
            new GameObject("label").AddComponent<TextMeshProUGUI>().transform.SetParent(button.transform);
            var quiz = new GameObject("quiz").AddComponent<QuizManager>();
            Set(quiz, "AnswerParent", answers);
            Set(quiz, "VRButtonPrefab", button);
            Set(quiz, "endScreenText", new GameObject("end").AddComponent<TextMeshProUGUI>());
            quiz.questions = questions.ToList();
            Engine.EndLoad();
            return quiz;
        }
    }
}
