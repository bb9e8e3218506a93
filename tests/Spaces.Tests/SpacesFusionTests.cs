/*
 * These tests check networked grabbing, snapping, the syncing of shared variables into networked
 * arrays, and a multiplayer quiz station, using the SpacesTest harness. Some tests pass a script
 * to Host and check the printed output. The others build objects between Engine.BeginLoad and
 * Engine.EndLoad, call Session, and then step simulated time. Private and networked members are
 * read and written by name through Get and Set. The Station helper builds the fixture that all
 * four quiz tests share.
 */
using System.Collections.Generic;
using System.Linq;
using Fusion;
using Melritec.Spaces;
using Pritatec;
using Spaces.Common;
using Spaces.Demo;
using Spaces.Fusion;
using Spaces.SyncVars;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 018: networked grab and snap, SyncVar replication, the quiz station.</summary>
    public class SpacesFusionTests : SpacesTest
    {
        [Fact] // through Host: a peer without authority grabs, gets authority, and gives it up after the release
        public void GrabbingTakesStateAuthorityAndReleasingGivesItBackFromHost()
        {
            // The plug's state authority is released before the first step, so the click has to
            // request it. While held, the rigidbody is kinematic. The 0.2 s wait gives the release
            // time to hand authority back. The second grab is followed by a forced release, which
            // acts like another peer taking the plug.
            string output = Host(MouseHand + @"
new plug NetworkObject NetworkGrabbableFusion
set plug.Grabbable.grabType NEWTON
new runner NetworkRunner
call runner.NetworkRunner.StartGame {""GameMode"":2}
call plug.NetworkObject.ReleaseStateAuthority
step
click plug down
step
print plug.NetworkObject.HasStateAuthority
print plug.Rigidbody.isKinematic
click plug up
wait 0.2
print plug.NetworkObject.HasStateAuthority
click plug down
step
call plug.NetworkObject.ReleaseStateAuthority
print plug.Grabbable.IsGrabbed");
            Assert.Contains("NetworkGrabbableFusion: Requested Ownership.\n", output);
            Assert.Contains("NetworkGrabbableFusion: Got Ownership!\n", output);
            Assert.Contains("plug.NetworkObject.HasStateAuthority = True\nplug.Rigidbody.isKinematic = True\n", output);
            Assert.Contains("plug.NetworkObject.HasStateAuthority = False\n", output);
            // another peer takes it while held: the hand here lets go
            Assert.Contains("NetworkGrabbableFusion: Lost Ownership - Release from controller!", output.Substring(output.LastIndexOf("Got Ownership!")));
            // EndsWith makes the released grab the final printed state.
            Assert.EndsWith("plug.Grabbable.IsGrabbed = False\n", output);
        }

        [Fact] // a local snap is sent as the snapped object's id; ids from other peers snap and release here
        public void SnapFieldSyncSendsLocalSnapsAndAppliesRemoteOnes()
        {
            Engine.BeginLoad();
            var field = new GameObject("socket");
            field.AddComponent<SnapField>();
            field.AddComponent<NetworkObject>();
            var sync = field.AddComponent<SnapFieldSync>();
            var plug = new GameObject("plug");
            plug.AddComponent<Rigidbody>();
            plug.AddComponent<BoxCollider>();
            var snappable = plug.AddComponent<Snappable>();
            // Only Snappable is added, yet GetComponent finds a Grabbable here, so the test relies
            // on Snappable bringing one with it.
            plug.GetComponent<Grabbable>().connectedRigidbody = plug.GetComponent<Rigidbody>();
            plug.AddComponent<NetworkObject>();
            Engine.EndLoad();
            var runner = Session();
            var snapField = field.GetComponent<SnapField>();

            // A local snap is checked through the networked property SnappedObjectSync, read by
            // name: it holds the plug's NetworkObject id.
            snapField.ExtSnapObject(snappable);
            Assert.Equal(plug.GetComponent<NetworkObject>().Id, Get<NetworkId>(sync, "SnappedObjectSync"));
            snapField.ExtReleaseObject();
            // On release the id returns to the default NetworkId, whose Raw value is 0.
            Assert.Equal(0u, Get<NetworkId>(sync, "SnappedObjectSync").Raw);
            // A second of simulated time separates the local round from the remote one below.
            Engine.Wait(1);

            // Writing the property directly skips the local snap call, so only the change handler
            // can make the field take the plug within one step.
            Set(sync, "SnappedObjectSync", plug.GetComponent<NetworkObject>().Id); // written by another peer
            Engine.Step(1);
            Assert.Same(snappable, snapField.snappedObject);
            // A default NetworkId is the empty id, and one step after writing it the field must
            // hold nothing.
            Set(sync, "SnappedObjectSync", new NetworkId());
            Engine.Step(1);
            Assert.Null(snapField.snappedObject);
        }

        [Fact] // the standalone networked field glides the ball in and shares its id
        public void NetworkSnapFieldPlacesTheBallAndSharesIt()
        {
            Engine.BeginLoad();
            var field = new GameObject("field");
            // The field sits at (0,1,0) with a default unit trigger box, so it reaches 0.5 to each
            // side; the ball starts 3 units away, outside it.
            field.transform.position = new Vector3(0, 1, 0);
            field.AddComponent<BoxCollider>().isTrigger = true;
            field.AddComponent<NetworkObject>();
            var snap = field.AddComponent<NetworkSnapField>();
            var ball = new GameObject("ball");
            ball.transform.position = new Vector3(3, 1, 0);
            // Gravity is off so the ball stays exactly where the test moves it.
            ball.AddComponent<Rigidbody>().useGravity = false;
            ball.AddComponent<SphereCollider>().radius = 0.1f;
            ball.AddComponent<Grabbable>().connectedRigidbody = ball.GetComponent<Rigidbody>();
            ball.AddComponent<NetworkObject>();
            snap.itemsThatFit.Add(ball);
            Engine.EndLoad();
            Session();
            int positioned = 0;
            snap.OnItemPositioned.AddListener(() => positioned++);

            // The offset (0.3,0.2,0) is within the box's 0.5 half-extent, so the ball enters the
            // trigger.
            ball.transform.position = new Vector3(0.3f, 1.2f, 0);
            Engine.Step(2);
            Assert.True(snap.IsItemInPlace);
            Assert.Equal(ball.GetComponent<NetworkObject>().Id, Get<NetworkId>(snap, "SnappedObjectSync"));
            // The id is shared as soon as the ball snaps, but OnItemPositioned fires only after
            // the glide ends; by 0.35 s it has fired once and the ball rests at the field's
            // centre.
            Assert.Equal(0, positioned);
            Engine.Wait(0.35f);
            Assert.Equal(1, positioned);
            Assert.Equal(new Vector3(0, 1, 0), ball.transform.position);

            // Releasing clears both the in-place flag and the shared id.
            snap.ExtReleaseObject();
            Assert.False(snap.IsItemInPlace);
            Assert.Equal(0u, Get<NetworkId>(snap, "SnappedObjectSync").Raw);
        }

        [Fact] // offline, without a spawned network object, an item snapped from outside is placed and released again
        public void OfflineNetworkSnapFieldSnapsAnItemFromOutsideAndReleasesIt()
        {
            Engine.BeginLoad();
            // No NetworkObject is added and Session is never called, so this runs with no network
            // at all.
            var snap = new GameObject("field").AddComponent<NetworkSnapField>();
            var ball = new GameObject("ball");
            var grabbable = ball.AddComponent<Grabbable>();
            grabbable.connectedRigidbody = ball.AddComponent<Rigidbody>();
            Engine.EndLoad();
            int removed = 0;
            snap.OnItemRemoved.AddListener(() => removed++);

            // This field takes a Grabbable directly, whereas SnapField above was given a
            // Snappable.
            snap.ExtSnapObject(grabbable);
            Assert.True(snap.IsItemInPlace);
            snap.ExtReleaseObject();
            Assert.False(snap.IsItemInPlace);
            // OnItemRemoved counts one removal for one release.
            Assert.Equal(1, removed);
        }

        [Fact] // through Host: a BoolVar listed in a NetworkVarSyncer is mirrored into the syncer's networked array
        public void ListedBoolVarIsMirroredIntoTheNetworkedArrayFromHost()
        {
            // doorOpen and lightOn are listed in that order, so lightOn maps to slot 1 of the bool
            // array. Changing lightOn writes True to slot 1, and slot 0 stays False. When the
            // array change comes back, doorOpen must still read False.
            string output = Host(@"
asset doorOpen BoolVar
asset lightOn BoolVar
new vars NetworkVarSyncer
set vars.NetworkVarSyncer.boolSyncVars doorOpen lightOn
new syncer NetworkObject FusionSyncvarSyncer
new runner NetworkRunner
call runner.NetworkRunner.StartGame {""GameMode"":2}
step
call lightOn.ChangeValue true
call syncer.FusionSyncvarSyncer.NetBoolArray.Get 0
call syncer.FusionSyncvarSyncer.NetBoolArray.Get 1
step
print doorOpen.Value");
            Assert.Contains("OnLocalBoolVarChanged / Sync Local To Network\n", output);
            Assert.Contains("syncer.FusionSyncvarSyncer.NetBoolArray.Get -> False\nsyncer.FusionSyncvarSyncer.NetBoolArray.Get -> True\n", output);
            Assert.EndsWith("OnNetBoolArrayChanged\ndoorOpen.Value = False\n", output);
        }

        [Fact] // each type has its own slots, in list order over the syncers; empty entries take none
        public void EachVariableTakesTheNextSlotOfItsTypeAndEmptyEntriesTakeNone()
        {
            var a = Asset<IntVar>("a");
            var b = Asset<IntVar>("b");
            var f = Asset<FloatVar>("f");
            var s = Asset<StringVar>("s");
            // The null between a and b takes no slot, so a gets int slot 0 and b gets int slot 1.
            // f and s are each the first of their types and get slot 0 of the float and string
            // arrays.
            Make<NetworkVarSyncer>("vars", ("intSyncVars", new[] { a, null, b }), ("floatSyncVars", new[] { f }), ("stringSyncVars", new[] { s }));
            Engine.BeginLoad();
            var go = new GameObject("syncer");
            go.AddComponent<NetworkObject>();
            var syncer = go.AddComponent<FusionSyncvarSyncer>();
            Engine.EndLoad();
            Session();
            Engine.Step(1);

            b.ChangeValue(7);
            f.ChangeValue(2.5f);
            s.ChangeValue("hello");
            // Setting b to 7 therefore yields the int array 0, 7 in its first two slots.
            Assert.Equal(new[] { 0, 7 }, syncer.NetIntArray.Take(2));
            Assert.Equal(2.5f, syncer.NetFloatArray[0]);
            Assert.Equal("hello", syncer.NetStringArray[0].Value);

            Engine.StepUntil(() => !syncer.HasStateAuthority, 1, 5); // handed back after the replication delay
            // Once authority is gone, these writes stand in for another peer. After one step, slot
            // 0 sets a to 3 and the string slot sets s to "bye". b keeps 7 because slot 1 was not
            // written.
            syncer.NetIntArray.Set(0, 3); // another peer's values
            syncer.NetStringArray.Set(0, "bye");
            Engine.Step(1);
            Assert.Equal(3, a.Value);
            Assert.Equal(7, b.Value);
            Assert.Equal("bye", s.Value);
        }

        // ---------------- quiz station ----------------

        [Fact] // one player answers through the popup, sees the evaluation, and goes through to the end
        public void PlayerAnswersThroughThePopupSeesTheEvaluationAndFinishesTheQuiz()
        {
            // With one player, the local one, every player in the zone has answered as soon as the
            // popup is used.
            var quiz = Station(1);
            var popup = QuizPopup.Instance;
            int finished = 0;
            quiz.OnQuizFinished.AddListener(() => finished++);
            Engine.Step(1);
            Assert.Equal("Which cable is PE?", Get<TMP_Text>(quiz, "MainQuestion").text);
            Assert.True(popup.IsPopupActive);
            var buttons = Get<Button[]>(popup, "answerButtons");
            // The first question has three answers, so only three of the four popup buttons are
            // shown.
            Assert.Equal(new[] { true, true, true, false }, buttons.Select(x => x.gameObject.activeSelf));
            Assert.Equal("green-yellow", buttons[1].GetComponentInChildren<TMP_Text>().text);

            // Button 1 holds the correct answer, green-yellow.
            buttons[1].onClick.Invoke();
            Engine.Step(1);
            Assert.False(popup.IsPopupActive);
            // Only the third evaluation panel carries an AnswerInterface, and it shows the
            // per-answer counts.
            var panel = Get<List<GameObject>>(quiz, "EvaluationPanels")[2].GetComponent<AnswerInterface>();
            Assert.True(panel.gameObject.activeSelf);
            Assert.Equal(new[] { "0", "1", "0" }, panel.AntwortCount.Select(t => t.text));
            // The colours are compared exactly as constructed: green for the correct answer at
            // index 1, red for the wrong one at index 0.
            Assert.Equal(new Color(0, 255, 0, 255), panel.backgroundImages[1].color);
            Assert.Equal(new Color(255, 0, 0, 1), panel.backgroundImages[0].color);

            // Advancing hides the evaluation panel. Advancing after the last question shows the
            // finished text and the start button and raises OnQuizFinished.
            quiz.NextQuestionButtonPress();
            Engine.Step(1);
            Assert.Equal("Is the cabinet live?", Get<TMP_Text>(quiz, "MainQuestion").text);
            Assert.False(panel.gameObject.activeSelf);
            quiz.NextQuestionButtonPress();
            Engine.Step(1);
            Assert.Equal("Quiz finished", Get<TMP_Text>(quiz, "MainQuestion").text);
            Assert.True(Get<GameObject>(quiz, "StartButton").activeSelf);
            Assert.True(finished > 0);
        }

        [Fact] // each player's answer counts once; the evaluation waits for every player in the zone
        public void EachPlayersAnswerCountsOnceAndTheEvaluationWaitsForAll()
        {
            // Two players: the local one and one remote player, so a single answer cannot complete
            // the evaluation.
            var quiz = Station(2);
            Engine.Step(1);
            var panel = Get<List<GameObject>>(quiz, "EvaluationPanels")[2];

            Get<Button[]>(QuizPopup.Instance, "answerButtons")[1].onClick.Invoke();
            Engine.Step(1);
            // The local player already answered index 1, so this answer for index 2 leaves the
            // counts at one and zero.
            quiz.SubmitAnswer(2); // a second answer of the same player is ignored
            Engine.Step(1);
            Assert.Equal(1, quiz.CountAnswers(1));
            Assert.Equal(0, quiz.CountAnswers(2));
            Assert.False(panel.activeSelf);
            Assert.False(QuizPopup.Instance.IsPopupActive); // no second popup for this question

            // The remote answer arrives by RPC with the player id 7. After it, the counts show
            // both answers on index 1.
            quiz.RPC_SubmitAnswer(7, 1); // the other player's answer arrives
            Engine.Step(1);
            Assert.True(panel.activeSelf);
            Assert.Equal(new[] { "0", "2", "0" }, panel.GetComponent<AnswerInterface>().AntwortCount.Select(t => t.text));
        }

        [Fact] // an answer stops counting once its player leaves the zone, so the evaluation still waits for those inside
        public void AnswerOfAPlayerWhoLeftTheZoneNoLongerCounts()
        {
            // Three players. The two RPC answers come first, and the local player answers last.
            var quiz = Station(3);
            Engine.Step(1);
            var panel = Get<List<GameObject>>(quiz, "EvaluationPanels")[2];

            quiz.RPC_SubmitAnswer(7, 1);
            quiz.RPC_SubmitAnswer(8, 0);
            Engine.Step(1);
            // Moving player1 to x = 5 takes it well outside the zone's unit box. Two steps give
            // the trigger exit time to register, and the panel stays hidden because the local
            // player has not answered.
            GameObject.Find("player1").transform.position = new Vector3(5, 0, 0); // player 7 walks away
            Engine.Step(2);
            Assert.False(panel.activeSelf);

            // Once the local player answers, every player still inside has answered, and the
            // evaluation appears.
            Get<Button[]>(QuizPopup.Instance, "answerButtons")[1].onClick.Invoke();
            Engine.Step(1);
            Assert.True(panel.activeSelf);
        }

        [Fact] // offline (a single-player runner) the local answer is stored under the id the quiz looks up, so no second popup opens
        public void OfflineTheLocalAnswerIsFoundAgainAndNoSecondPopupOpens()
        {
            // The offline flag is set before the station is built, so the session starts as a
            // single-player runner.
            PlayerPrefs.SetInt("Spaces.OfflineMode", 1);
            Station(2);
            Engine.Step(1);

            Get<Button[]>(QuizPopup.Instance, "answerButtons")[1].onClick.Invoke();
            Engine.Step(1);
            // A closed popup shows that the local answer was recorded in a way the quiz finds
            // again.
            Assert.False(QuizPopup.Instance.IsPopupActive);
        }

        /// <summary>A quiz station with two questions, its zone, the popup, and players standing in the zone (the first is local, the others have ids 7, 8, ...).</summary>
        QuizHandler Station(int players)
        {
            // Each question is a QuizData asset whose QuizQuestion and QuizAnswers fields are
            // filled by name.
            QuizData Question(string q, params (string a, bool ok)[] answers) => Asset<QuizData>(q, ("QuizQuestion", q),
                ("QuizAnswers", answers.Select(x => new QuizData.QuizAnswer { Answer = x.a, IsCorrect = x.ok }).ToList()));
            var questions = new[]
            {
                Question("Which cable is PE?", ("blue", false), ("green-yellow", true), ("brown", false)),
                Question("Is the cabinet live?", ("yes", false), ("no", true)),
            };
            Engine.BeginLoad();
            // SetParent with worldPositionStays false keeps every child at its parent's position.
            GameObject Child(GameObject parent, string name) { var c = new GameObject(name); c.transform.SetParent(parent.transform, false); return c; }
            TextMeshProUGUI Text(GameObject parent, string name) => Child(parent, name).AddComponent<TextMeshProUGUI>();

            var popupGo = new GameObject("popup");
            var root = Child(popupGo, "root");
            var popup = popupGo.AddComponent<QuizPopup>();
            Set(popup, "root", root);
            Set(popup, "questionText", Text(root, "question"));
            // Four buttons, each with a text child, so GetComponentInChildren finds its label.
            var buttons = Enumerable.Range(0, 4).Select(i => Child(root, "answer" + i).AddComponent<Button>()).ToArray();
            foreach (var b in buttons) Text(b.gameObject, "label");
            Set(popup, "answerButtons", buttons);

            var zone = new GameObject("zone").AddComponent<QuizZone>();
            // The zone has a unit trigger box at the origin, where all players are created.
            zone.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            var go = new GameObject("quiz");
            go.AddComponent<NetworkObject>();
            var quiz = go.AddComponent<QuizHandler>();
            quiz.quizData = questions;
            quiz.QuizZone = zone;
            // Three panels are created, but only the third is wired as an AnswerInterface, with
            // three rows for up to three answers.
            var panels = Enumerable.Range(1, 3).Select(n => Child(go, "panel" + n)).ToList();
            var answers = panels[2].AddComponent<AnswerInterface>();
            for (int i = 0; i < 3; i++)
            {
                answers.AntwortListe.Add(Text(panels[2], "answer" + i));
                answers.AntwortCount.Add(Text(panels[2], "count" + i));
                answers.backgroundImages.Add(Child(panels[2], "background" + i).AddComponent<Image>());
            }
            Set(quiz, "EvaluationPanels", panels);
            Set(quiz, "MainQuestion", Text(go, "main"));
            // These three are plain objects, so the quiz can show and hide them.
            foreach (var name in new[] { "WeiterButton", "StartButton", "QuizScreen" }) Set(quiz, name, Child(go, name));

            for (int i = 0; i < players; i++)
            {
                var player = new GameObject("player" + i);
                player.AddComponent<SpacesPlayer>();
                player.AddComponent<NetworkObject>();
                // The small kinematic bodies let the players raise trigger events with the zone
                // without being moved by physics.
                player.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
                player.AddComponent<Rigidbody>().isKinematic = true;
            }
            Engine.EndLoad();
            Session();
            // Player 0 keeps the input authority it received and counts as local. Each other
            // player's reference is reassigned after Session.
            for (int i = 1; i < players; i++)
            {
                // PlayerRef is a struct, so it is boxed first: Set then changes the boxed copy,
                // and the same box is stored as the input authority. Its raw value is 7 + i.
                object remote = PlayerRef.None;
                Set(remote, "raw", 7 + i); // player ids 7, 8, ...
                Set(GameObject.Find("player" + i).GetComponent<NetworkObject>(), "inputAuthority", remote);
            }
            return quiz;
        }
    }
}
