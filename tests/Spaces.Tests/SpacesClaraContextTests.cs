/*
 * Tests of the assistant's context layer, run through a scripted host. Markup strings build a
 * scene with a logged-in user, the context manager and executor, the avatar with its pointer, and
 * a microscope. Tests then drive it by typed chat, reply markup with [[function:args]] tags,
 * direct API calls and simulated time, and check printed output, logs and component state. The
 * shared markup constants are concatenated with Manager first, so the context manager and function
 * executor exist before the scene and avatar that use them. Time moves only through wait or step
 * lines and Engine.Wait or Engine.Step, so every duration and delay asserted here is measured
 * against those amounts.
 */
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces;
using Melritec.Spaces.AC.ClaraContext;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.Avatar;
using Melritec.Spaces.Clara.Context;
using Melritec.Spaces.ClaraContext;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 005's assistant context: what the user does and where, the functions Clara's replies run, the gate, the mic, the memory.</summary>
    public class SpacesClaraContextTests : ClaraTest
    {
        /// <summary>A logged-in user (not a guest) and the context manager with its function executor, loaded first.</summary>
        internal const string Manager = @"
call PlayerPrefs.SetString Spaces.User.Email nutzer@example.org
new context ClaraContextManager ClaraFunctionContextProvider ClaraSessionContextProvider ClaraFunctionExecutor
";

        /// <summary>The avatar's pointer with its beam and highlight, and a microscope.</summary>
        internal const string Pointer = @"
new clara/pointer ClaraPointingController ClaraHighlightEffect
new clara/pointer/beam InteractionBeam
set clara/pointer.ClaraPointingController.interactionBeamObject clara/pointer/beam
set context.ClaraFunctionExecutor.pointingController clara/pointer
new microscope ClaraContextProvider
set microscope.ClaraContextProvider.displayName Mikroskop
set microscope.Transform.localPosition 3,1,4
new clara/queue ClaraAnimationQueueController";

        /// <summary>
        /// Puts Manager first, then the scene against the shared gateway server, with the avatar
        /// carrying the Pointer markup. Extra markup is joined after a newline because Pointer ends
        /// without one; otherwise the first extra line would run into its last line.
        /// </summary>
        static void BuildAssistant(string extra = "") => Host(Manager + Scene(GatewayServer.Shared.Url, ClaraAvatarTests.AvatarWith(Pointer + "\n" + extra)));

        /// <summary>
        /// Hands a reply string containing [[name:key=value]] tags to the avatar tests' runner.
        /// Tests read executor errors and trigger values right after it returns.
        /// </summary>
        static void Run(string markup) => ClaraAvatarTests.Run(markup);

        [Fact]
        public void AskedForTheMicroscopeSheNamesItPointsAtItAndOutlinesIt()
        {
            // Composes the host by hand rather than through BuildAssistant so the interaction
            // script runs in the same Host call. The first prints come 3.5 s after sending, while
            // the pointing is still on. The last print comes 3 s later, after it has ended.
            string output = Host(Manager + Scene(GatewayServer.Shared.Url, ClaraAvatarTests.AvatarWith(Pointer)) + @"
type chat/messageInputField Wo ist das Mikroskop
key Return
wait 3.5
print chat/messagesContainer/#-1/messageInput.TMP_InputField.text
print clara/pointer/beam.activeSelf
print clara/pointer/beam.InteractionBeam.target
print microscope.Outline.OutlineColor
print microscope.Outline.OutlineWidth
wait 3
print clara/pointer/beam.activeSelf");

            // The last bubble (#-1) is the test gateway's reply: it quotes the message and names
            // the object by its displayName from the Pointer markup, not by its GameObject name.
            Assert.Contains("#-1/messageInput.TMP_InputField.text = Du hast „Wo ist das Mikroskop“ gesagt. Schau, dort ist Mikroskop.", output);
            Assert.Contains("beam.activeSelf = True", output);
            Assert.Contains("beam.InteractionBeam.target = microscope (Transform)", output);
            // RGBA(0,1,1,1) is Color.cyan, the same highlight colour the hidden-avatar test
            // checks.
            Assert.Contains("microscope.Outline.OutlineColor = RGBA(0.000, 1.000, 1.000, 1.000)", output);
            Assert.Contains("microscope.Outline.OutlineWidth = 5", output);
            Assert.Contains("beam.activeSelf = False", output);
            // The Outline component is still on the object after pointing ends, but it is
            // disabled.
            Assert.False(GameObject.Find("microscope").GetComponent<Outline>().enabled); // the outline she added is off again
        }

        [Fact]
        public void TargetsAndEventsAreFoundByLooseNamesAndMissesAreReported()
        {
            // Both targets are reached by loose names below: "MIKRO-skop" has to match displayName
            // "Mikroskop", "probe" has to match "Rote Probe", and "wall-screen" has to match
            // eventName "Wall Screen". The trigger is marked activeInContext because lookups
            // search only active triggers, as the error text asserted below shows.
            BuildAssistant(@"
new wallScreen ClaraEventTrigger
set wallScreen.ClaraEventTrigger.eventName Wall Screen
set wallScreen.ClaraEventTrigger.activeInContext true
new sample ClaraContextProvider
set sample.ClaraContextProvider.displayName Rote Probe
set sample.Transform.localPosition 0.5,1.6,2");
            var executor = ClaraFunctionExecutor.Instance;
            var errors = new List<string>();
            // Handlers are attached before Run, so every error and pointing start from the reply
            // is captured; errors are stored as "function: message".
            executor.OnFunctionError += (f, e) => errors.Add(f.FunctionName + ": " + e);
            var pointer = Find<ClaraPointingController>();
            var targets = new List<string>();
            // The second part is the id as written in the reply, so the list shows which spelling
            // resolved to which object.
            pointer.OnPointingStarted += (t, id) => targets.Add(t.name + "/" + id);
            string triggered = null;
            var screen = GameObject.Find("wallScreen").GetComponent<ClaraEventTrigger>();

            // A single reply with seven calls: two valid points, a point at an unknown object, a
            // point with no arguments, a trigger with a value, a trigger of an unknown event, and
            // an unknown function.
            Run("[[point:target=MIKRO-skop,duration=1]][[point:target=probe]][[point:target=Kühlschrank]][[point]][[trigger_event:target=wall-screen,value=42]][[trigger_event:target=Licht]][[fly]]");
            // Read straight after Run, with no time passed, so the trigger fires while the reply
            // is being processed.
            triggered = screen.LastRawValue;
            // 1.2 s is past the first pointing's duration of 1, and by then the second pointing
            // has started too.
            Engine.Wait(1.2f);
            // Only the two resolved targets raise OnPointingStarted; the failed calls add nothing
            // here.
            Assert.Equal(new[] { "microscope/MIKRO-skop", "sample/probe" }, targets);
            Assert.Equal("42", triggered);
            Assert.Contains("point: Target 'Kühlschrank' not found", errors);
            Assert.Contains("point: No target specified", errors);
            Assert.Contains("trigger_event: Event trigger 'Licht' not found among active triggers", errors);
            Assert.Contains("fly: Unknown function: fly", errors);

            // The sample stands 0.5 m beside her: she moves round it so it is between her and the player.
            Engine.Wait(1.5f);
            var clara = Find<ClaraAvatar>().transform.position;
            // The sample's horizontal distance from the origin is |(0.5, 2)| ≈ 2.06 m. Her own
            // distance must be 0.3 to 0.6 m more, that is about 2.36 to 2.66 m.
            Assert.InRange(new Vector2(clara.x, clara.z).magnitude - new Vector2(0.5f, 2).magnitude, 0.3f, 0.6f);
            // Point followed by stop_point in one reply: afterwards nothing is pointing and the
            // queue is empty.
            Run("[[point:target=Mikroskop]][[stop_point]]");
            Assert.False(pointer.IsPointing);
            Assert.Equal(0, pointer.QueuedPointingCount);
        }

        [Fact]
        public void WithTheAvatarHiddenTheTargetIsOnlyOutlinedForAWhile()
        {
            // No extra markup, so only the microscope is a target.
            BuildAssistant();
            // Opening a menu is what hides the avatar here, and hiding is the condition this test
            // needs.
            Find<ClaraVisibilityController>().NotifyMenuOpened();
            // With the avatar hidden, the outline comes on at once, before any time passes.
            Run("[[point:target=Mikroskop,duration=2]]");
            var outline = GameObject.Find("microscope").GetComponent<Outline>();
            Assert.True(outline.enabled);
            Assert.Equal(Color.cyan, outline.OutlineColor);
            Engine.Wait(2.1f);
            // Unity's == null is true for a destroyed component, so this passes if the outline was
            // either removed or turned off after the 2 s duration.
            Assert.True(outline == null || !outline.enabled);
            // GameObject.Find returns only active objects, so a found beam must also be active in
            // the hierarchy to fail this check.
            Assert.False(GameObject.Find("beam") != null && GameObject.Find("beam").activeInHierarchy);
        }
    
        /// <summary>A desktop player's mouse (right hand) and a microscope that can be picked up.</summary>
        static readonly string Mouse = MousePlayer("3,1,1") + @"set cam/hand.SYLERIX_Mouse_Controller.isRightHand true
new microscope BoxCollider Rigidbody Grabbable
set microscope.layer 8
set microscope.Rigidbody.isKinematic true
set microscope.Grabbable.connectedRigidbody microscope
set microscope.Grabbable.rbToApplyForceOn microscope";

        [Fact]
        public void WhatTheUserPicksUpIsWhatSheHearsAbout()
        {
            // The Mouse markup gives the object named microscope a collider, a kinematic rigidbody
            // and a Grabbable on layer 8. The test expects that same object to carry the
            // ClaraContextProvider used below.
            BuildAssistant(Mouse);
            // Presses on the microscope without releasing, so it stays grabbed while the checks
            // run.
            Host("click microscope down");
            var focus = ClaraFocusTracker.Instance;
            var microscope = GameObject.Find("microscope").GetComponent<ClaraContextProvider>();

            // The grab is recorded under index 0.
            Assert.Same(microscope, focus.GetGrabbedObject(0));
            // The deictic phrase "dies hier" resolves to the held object.
            Assert.Same(microscope, focus.ResolveDeictic("dies hier"));
            Assert.Equal("Hält gerade: Mikroskop (ID: Mikroskop)\n\nWenn der Nutzer \"dies\"/\"das hier\" sagt, ist vermutlich \"Mikroskop\" gemeint.",
                focus.BuildContextDescription().Replace("\r", ""));
            // The builder's Situation starts with the focus tracker's held line, so it includes
            // the focus description.
            Assert.Equal("Hält gerade: Mikroskop (ID: Mikroskop)", ClaraContextBuilder.Instance.BuildRuntimeContextParts().Situation.Split('\n')[0]);
            // The one click is logged as two actions, first looked at and then grabbed.
            Assert.Equal("<recent_actions>\n- [gerade] Mikroskop betrachtet\n- [gerade] Mikroskop gegriffen\n</recent_actions>",
                ClaraEventStream.Instance.BuildContextDescription().Replace("\r", ""));
        }

        [Fact]
        public void HoversCountAfterHalfASecondAndOldActionsAreSummedUp()
        {
            // No Mouse markup: hovers and grabs are sent to the focus tracker directly.
            BuildAssistant();
            var stream = ClaraEventStream.Instance;
            var focus = ClaraFocusTracker.Instance;
            var microscope = GameObject.Find("microscope");
            focus.NotifyHoverEnter(microscope);
            Engine.Wait(0.3f);
            // After 0.3 s the hover does not count yet; after another 0.3 s, 0.6 s in total, it
            // does.
            Assert.Null(focus.GetHoveredObject());
            Engine.Wait(0.3f);
            Assert.Same(microscope.GetComponent<ClaraContextProvider>(), focus.GetHoveredObject());
            // The same object is grabbed in slots 0 and 2, and an object without a provider in
            // slot 1. The description below lists the microscope once and leaves out the object
            // without a provider.
            focus.NotifyObjectGrabbed(microscope, 0);
            focus.NotifyObjectGrabbed(microscope, 2);
            focus.NotifyObjectGrabbed(new GameObject("no provider"), 1);
            // Waiting 61 s turns the earlier microscope actions into one history_summary line.
            // Only actions made afterwards stay under recent_actions.
            Engine.Wait(61f);
            // No displayName is set, so the output shows the object name "Lampe" as both name and
            // ID.
            var lamp = Make<ClaraContextProvider>("Lampe");
            focus.NotifyHoverEnter(lamp.gameObject);
            Engine.Wait(0.6f);

            Assert.Equal("<recent_actions>\n- [gerade] Lampe betrachtet\n</recent_actions>\n<history_summary>\n- Mikroskop mehrfach untersucht\n</history_summary>",
                stream.BuildContextDescription().Replace("\r", ""));
            // With something held and something hovered, the hint sends "dies"/"das hier" to the
            // held object and "das da"/"dort" to the hovered one.
            Assert.Equal("Hält gerade: Mikroskop (ID: Mikroskop)\nMaus schwebt über: Lampe (ID: Lampe)\n\nWenn der Nutzer \"dies\"/\"das hier\" sagt, ist vermutlich \"Mikroskop\" gemeint; mit \"das da\"/\"dort\" eher \"Lampe\".",
                focus.BuildContextDescription().Replace("\r", ""));
        }

        [Fact]
        public void TheRequestCarriesWhoTheUserIsTheStepAndTheFunctions()
        {
            BuildAssistant();
            var builder = ClaraContextBuilder.Instance;
            // The second argument is the step's id; the World text shows only the step name.
            ClaraStepTracker.Instance.SetCurrentStep("Kabel anschließen", "S1");
            var parts = builder.BuildRuntimeContextParts();

            // World holds the user block and the steps block with the active step. The name
            // "Nutzer" comes from the logged-in user set in Manager.
            Assert.Equal("<user>\nNutzername: Nutzer\n</user>\n\n<steps>\n<current_step status=\"aktiv\">\nKabel anschließen\n</current_step>\n</steps>", parts.World.Replace("\r", ""));
            Assert.StartsWith("<local_functions>", parts.LocalFunctionTools);
            Assert.Contains("<animation_state>", parts.LocalFunctionTools);
            var slices = builder.GetContextSlices();
            Assert.Equal("- Mikroskop (ID: Mikroskop)", slices.object_list);
            // StartsWith, because further lines follow the input mode.
            Assert.StartsWith("<user_info>\nName: Nutzer\nPlattform: PC\nEingabemodus: Eine Hand\n", slices.user_context.Replace("\r", ""));
            // The session has only just started, so its duration reads 0 minutes.
            Assert.Equal("<session_info>\nRaum: Startbereich (keine anderen Spieler, kein Chat)\nModus: Einzelspieler\nSitzungsdauer: 0 Minuten\n</session_info>", slices.session_context.Replace("\r", ""));
            // Setting the step also adds an event to the stream.
            Assert.Contains("- [gerade] Schritt gestartet: Kabel anschließen", slices.event_stream);
        }

        [Fact]
        public void OverBudgetTheLeastImportantSectionsGoFirstAndVisitsAreListed()
        {
            BuildAssistant(@"
new views PlayerViewChanger
new rig
new rig/pivot
new rig/pivot/moves DesktopMovementModeController SpacesDesktopPlayerController DesktopFlightController
set rig/pivot/moves.DesktopMovementModeController.walkController rig/pivot/moves
set rig/pivot/moves.DesktopMovementModeController.flightController rig/pivot/moves");
            var builder = ClaraContextBuilder.Instance;
            // One zoom toggle switches the session description to third person.
            PlayerViewChanger.Instance.ToggleCameraZoom();
            Assert.Contains("Kameramodus: Dritte Person", ClaraSessionContextProvider.Instance.BuildContextDescription());
            // Fully qualified, because the movement namespace is not imported; toggling the mode
            // makes the camera mode read flight.
            Find<Melritec.Spaces.PlayerMovement.DesktopMovementModeController>().ToggleMovementMode();
            Assert.Contains("Kameramodus: Flugmodus", ClaraSessionContextProvider.Instance.BuildContextDescription());
            ClaraStepTracker.Instance.SetCurrentStep("Schritt eins", "S1");
            // Starting a second step moves the first into completed_steps, numbered from 1.
            ClaraStepTracker.Instance.SetCurrentStep("Schritt zwei", "S2");
            Assert.Contains("<completed_steps shown=\"1\" total=\"1\">\n<step n=\"1\" status=\"abgeschlossen\">\nSchritt eins\n</step>", builder.BuildRuntimeContextParts().World.Replace("\r", ""));

            int tools = builder.BuildRuntimeContextParts().LocalFunctionTools.Length;
            // Budget equals the function text's length divided by 4, plus 30. For example, 4000
            // characters of functions give a budget of 1030. That is room for the functions, the
            // user block and the focus, but not for the steps.
            Set(builder, "maxContextTokens", tools / 4 + 30); // room for the functions, user and focus, not for the steps too
            var parts = builder.BuildRuntimeContextParts();
            // Over budget, the steps are dropped and only the user block stays in World, while the
            // function tools are kept.
            Assert.Equal("<user>\nNutzername: Nutzer\n</user>", parts.World.Replace("\r", ""));
            Assert.NotEmpty(parts.LocalFunctionTools);

            RecentVisitsStore.Record("workspace", "ws-1", "Zell-Labor");
            RecentVisitsStore.Record("content", "c-7", "Werkstatt", "bundle-7");
            // Recording ws-1 again does not add a second line: the output has a header line and
            // two entries, with the workspace first.
            RecentVisitsStore.Record("workspace", "ws-1", "Zell-Labor");
            var lines = builder.GetContextSlices().recent_visits.Replace("\r", "").Split('\n');
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("- type=workspace | identifier=ws-1 | name=Zell-Labor | besucht=", lines[1]);
            // Only the content visit carries an asset bundle, appended as the last field.
            Assert.EndsWith(" | asset_bundle_identifier=bundle-7", lines[2]);
        }

        [Fact]
        public void ABuiltInRoomSheNamesOpensInTheEnteringPopup()
        {
            // custom.rooms adds a built-in room labelled "Werkstatt" with room name "Workshop".
            // The popup starts inactive, so activeSelf below shows that the handler opened it.
            BuildAssistant(@"
new lists ContentListManager
new popup RoomEnteringPopup
new room RoomController RoomLoadingHelper
set custom.rooms {""label"":""Werkstatt"",""roomName"":""Workshop""}
call popup.SetActive false");
            // Only the first call is valid. The next three each log a warning for a missing
            // identifier, a campus with none configured, or an unknown type; take_screenshot finds
            // no ScreenshotController.
            Run("[[enter_space:type=content,identifier=Workshop]][[enter_space:type=workspace]][[enter_space:type=campus]][[enter_space:type=moon]][[take_screenshot]]");

            var popup = RoomEnteringPopup.Instance;
            Assert.True(popup.gameObject.activeSelf);
            // The popup shows the room's label, while the reply named the room by its roomName.
            Assert.Equal("Werkstatt", popup.roomName.text);
            Assert.Contains("Warning: [EnterSpaceClaraHandler] type=workspace requires identifier — ignoring.", Logs);
            Assert.Contains("Warning: [EnterSpaceClaraHandler] type=campus but no event campus is configured for this user — ignoring.", Logs);
            Assert.Contains("Warning: [EnterSpaceClaraHandler] Unknown type 'moon' — expected workspace | content | startroom | campus.", Logs);
            Assert.Contains(Logs, l => l.StartsWith("Warning: [TakeScreenshotClaraHandler] ScreenshotController.instance is null"));
        }
    
        /// <summary>Raises one of the room controller's events, as loading or leaving a room does.</summary>
        static void Raise(string roomEvent) =>
            ((System.Action)typeof(RoomController).GetField(roomEvent, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(RoomController.instance))();

        [Fact]
        public void SwitchedOffByTheCustomizationClaraComesBackInARoomThatUsesHer()
        {
            // The customization turns the assistant off before the menu and room controller are
            // built.
            BuildAssistant(@"
set custom.enableClara false
new menu PlayerMenu
new room RoomController RoomLoadingHelper");
            var chat = Find<ClaraChatUI>();
            // Reads the private toggle button field by reflection so its visibility can be
            // checked.
            var toggle = (UnityEngine.UI.Button)typeof(ClaraChatUI).GetField("personalClaraToggleButton", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(chat);
            var tab = GameObject.Find("menu").transform.Find("claraTab").gameObject;
            var gate = ClaraFeatureGate.Instance;
            var changes = new List<bool>();
            gate.OnClaraEnabledChanged += changes.Add;
            // Opening the chat does not show the avatar while the gate is off.
            chat.OpenChat();
            Assert.False(gate.IsClaraEnabled);
            Assert.False(toggle.gameObject.activeSelf);
            Assert.False(tab.activeSelf);
            Assert.False(Object.FindObjectOfType<ClaraVisibilityController>(true).IsVisible);

            // Invokes the room controller's private OnSceneLoaded delegate; loading a room with
            // context turns the gate on, along with its toggle and menu tab.
            Raise("OnSceneLoaded"); // the room holds the microscope with its context
            Assert.True(gate.IsClaraEnabled);
            Assert.True(toggle.gameObject.activeSelf);
            Assert.True(tab.activeSelf);
            Raise("OnRoomLeft");
            // The initial off state raised no event; only the two later changes did.
            Assert.Equal(new[] { true, false }, changes);
            Assert.False(tab.activeSelf);
        }

        [Fact]
        public void AGuestHasNoPersonalClaraOutsideAStationaryZone()
        {
            // Manager without its PlayerPrefs line, so no user email is stored and the user counts
            // as a guest. The plain avatar is used, with no pointer.
            Host(Manager.Replace("call PlayerPrefs.SetString Spaces.User.Email nutzer@example.org", "") + Scene(GatewayServer.Shared.Url, ClaraAvatarTests.Avatar));
            var chat = Find<ClaraChatManager>();
            Assert.True(ClaraGuestGate.IsGuest);
            chat.SubmitMessage("Hallo");
            Engine.Wait(1f);
            // A guest's message gets no reply: only the welcome bubble is shown, and the avatar
            // stays hidden.
            Assert.Equal(new[] { ClaraStrings.Get("Clara.Chat.Welcome") }, Bubbles());
            Assert.False(Object.FindObjectOfType<ClaraVisibilityController>(true).IsVisible);

            // Setting the email afterwards is enough to unblock her, so the guest check reads the
            // stored email each time it is asked.
            PlayerPrefs.SetString(LocalPlayer.PPREF_USER_EMAIL, "nutzer@example.org");
            Assert.False(ClaraGuestGate.IsPersonalClaraBlocked());
        }

        [Fact]
        public void AScriptedMomentMakesHerSpeakWithTheSessionAndAuthorData()
        {
            // The moment carries only an instruction; Trigger sends it with no user message.
            string output = Host(Manager + Scene(GatewayServer.Shared.Url, ClaraAvatarTests.AvatarWith(@"
new speech ClaraScriptedSpeechService
new moment ClaraScriptedSpeech
set moment.ClaraScriptedSpeech.instruction Begrüße den Nutzer")) + @"
call moment.ClaraScriptedSpeech.Trigger
wait 2
print chat/messagesContainer/#-1/messageInput.TMP_InputField.text");
            // The gateway echoes the instruction and the context it received, which begins with a
            // scripted_speech block.
            Assert.Contains("#-1/messageInput.TMP_InputField.text = Du hast „Begrüße den Nutzer“ gesagt. Dazu weiß ich: <scripted_speech> This is a scripted, unprompted moment", output);
            // A scripted moment opens the chat and shows the avatar.
            Assert.True(Find<ClaraChatUI>().IsChatOpen);
            Assert.True(Object.FindObjectOfType<ClaraVisibilityController>(true).IsVisible);
        }

        [Fact]
        public void ScriptedSpeechCarriesTheLayersAndAuthorDataAndSkipsEmptyRequests()
        {
            BuildAssistant("new speech ClaraScriptedSpeechService");
            var service = Find<ClaraScriptedSpeechService>();
            // An instruction of whitespace only counts as empty: it is logged and not sent, so the
            // cache below holds only the second request.
            service.Speak(new ClaraScriptedSpeechRequest { Instruction = "  " });
            Assert.Contains("Warning: [ClaraScriptedSpeechService] Empty request — ignored.", Logs);

            // Requests the session and object layers plus author data, with the chat kept closed.
            service.Speak(new ClaraScriptedSpeechRequest { Instruction = "Erkläre den Raum", Layers = ClaraScriptedContextLayers.Session | ClaraScriptedContextLayers.Objects, DynamicData = "Temperatur 21 °C", OpenChat = false });
            var cached = ClaraResponseContextCache.List();
            Assert.Single(cached);
            Assert.StartsWith("Scripted speech at ", cached[0].Item2);
            // Item1 is the cache key and Item2 a label; TryGet returns the runtime context built
            // for the request.
            ClaraResponseContextCache.TryGet(cached[0].Item1, out string runtime);
            Assert.Contains("</scripted_speech>\n\n<session_info>\nRaum: Startbereich", runtime.Replace("\r", ""));
            Assert.Contains("<objects>\n- Mikroskop (ID: Mikroskop)\n</objects>", runtime.Replace("\r", ""));
            // Ends with the author data, followed by a blank line.
            Assert.EndsWith("<author_data>\nTemperatur 21 °C\n</author_data>\n\n", runtime.Replace("\r", ""));
            Assert.False(Find<ClaraChatUI>().IsChatOpen);
        }

        [Fact]
        public void HerMemoryKeepsTheExchangeAndDropsTheOldestOverItsLimit()
        {
            BuildAssistant();
            var chat = Find<ClaraChatManager>();
            var history = ClaraConversationHistory.Instance;
            chat.SubmitMessage("Hallo");
            // Steps the engine until the conversation ends, so the reply is in the history before
            // it is read.
            Assert.True(StepUntil(() => !chat.IsConversationActive));
            Assert.Equal(new[] { "user:Hallo", "assistant:Du hast „Hallo“ gesagt." }, history.GetMessagesForAPI().Select(m => m.Role + ":" + m.Content));

            // Caps the history at 100 characters before refilling it.
            Set(history, "maxHistoryCharacters", 100);
            history.Clear();
            history.AddUserMessage(new string('a', 60));
            history.AddClaraMessage(new string('b', 50));
            history.AddUserMessage(new string('c', 30));
            history.AddClaraMessage("");
            history.AddClaraMessage(new string('d', 20));
            // Of 210 characters added, only the 30-character user message and the 20-character
            // reply reach the API list; the empty reply does not appear.
            Assert.Equal(new[] { 30, 20 }, history.GetMessagesForAPI().Select(m => m.Content.Length));
            for (int i = 0; i < 50; i++) history.AddUserMessage("m" + i);
            Assert.Equal(50, history.Count);
            // GetHistory now holds 140 characters, over the 100 set above. The count is 50 with m0
            // oldest, so all earlier entries are gone.
            Assert.Equal("m0", history.GetHistory()[0].Content);
        }

        [Fact]
        public void ASnapshotBringsThePersonalConversationBackIntoTheChat()
        {
            BuildAssistant();
            var chat = Find<ClaraChatManager>();
            var history = ClaraConversationHistory.Instance;
            history.AddUserMessage("Wo ist das Labor?");
            history.AddClaraMessage("Im ersten Stock. [[point:target=Mikroskop]]");
            var snapshot = new PersonalClaraHistorySnapshot();
            // Restoring before any Save changes nothing.
            snapshot.Restore(chat); // nothing saved yet: nothing happens
            Assert.Equal(2, history.Count);
            snapshot.Save();
            history.Clear();
            history.AddUserMessage("Etwas anderes");

            snapshot.Restore(chat);
            // The checks follow one Engine.Step after restoring.
            Engine.Step();
            // Restoring uses up the snapshot.
            Assert.False(snapshot.HasSnapshot);
            Assert.Equal(new[] { "Wo ist das Labor?", "Im ersten Stock. [[point:target=Mikroskop]]" }, history.GetHistory().Select(e => e.Content));
            // The restored messages come back as chat bubbles after the welcome. Function tags are
            // stripped from the shown text, but the history keeps them.
            Assert.Equal(new[] { ClaraStrings.Get("Clara.Chat.Welcome"), "Wo ist das Labor?", "Im ersten Stock." }, Bubbles());
        }
    
        /// <summary>A shared Fusion session with voice chat (recorder, the user's mute switch) and the coordinator that shares its microphone.</summary>
        const string VoiceChat = @"
new runner NetworkRunner
call runner.NetworkRunner.StartGame {""GameMode"":2}
asset muted BoolVar
new voiceChat FusionVoiceClient Recorder MuteRecorder
set voiceChat.FusionVoiceClient.primaryRecorder voiceChat
set voiceChat.MuteRecorder.muteBool muted
set voiceChat.MuteRecorder.enabled false
new micShare ClaraVoiceChatCoordinator
";

        [Fact]
        public void WhileInVoiceChatHerSpeechInputRecordsFromTheSameMicrophone()
        {
            // Five steps let the voice chat start. Then speech input records for 2 s, and 2 s are
            // left for the gateway's reply.
            string output = Host(Manager + VoiceChat + Scene(GatewayServer.Shared.Url) + @"
step 5
click mic/recordButton
wait 2
click mic/recordButton
wait 2
print chat/messagesContainer/#-2/messageInput.TMP_InputField.text
print voiceChat.Recorder.SourceType
print voiceChat.Recorder.IsCurrentlyTransmitting");
            // The user's bubble (#-2) holds the test gateway's transcription of a 2 s recording.
            Assert.Contains("#-2/messageInput.TMP_InputField.text = Ich habe zwei Sekunden lang gesprochen.", output);
            // While shared, the voice recorder takes its audio from a Factory source and keeps
            // transmitting.
            Assert.Contains("voiceChat.Recorder.SourceType = Factory", output);
            Assert.Contains("IsCurrentlyTransmitting = True", output);
            // About 4 s of audio at 20 ms per frame is 200 frames; the range allows for the setup
            // steps.
            Assert.InRange(Find<Recorder>().FramesSent, 200, 260); // 20 ms frames all along
        }

        [Fact]
        public void MutingStopsTransmittingAMomentLaterAndUnmutingResumesAtOnce()
        {
            Host(Manager + VoiceChat + Scene(GatewayServer.Shared.Url) + "step 5");
            var recorder = Find<Recorder>();
            var muted = Find<Melritec.Spaces.MuteRecorder>().muteBool;
            var coordinator = Find<ClaraVoiceChatCoordinator>();
            // The speech-input service gets its audio from the coordinator.
            Assert.Same(coordinator, Find<Melritec.Spaces.Clara.STT.ClaraMicrophoneService>().ExternalProvider);

            muted.ChangeValue(true);
            // Muting does not stop transmission at once.
            Assert.True(recorder.TransmitEnabled);
            Engine.Wait(0.12f);
            Assert.False(recorder.TransmitEnabled);
            muted.ChangeValue(false);
            // Unmuting turns transmission back on with no delay.
            Assert.True(recorder.TransmitEnabled);
            muted.ChangeValue(true);
            muted.ChangeValue(false); // unmuted again within the delay: the voice is sent again, not silence
            Engine.Wait(0.12f);
            Assert.True(recorder.TransmitEnabled);
            // After a quick mute and unmute, the pusher is not left suppressing audio.
            Assert.False(Get<Melritec.Spaces.Voice.MicrophoneAudioPusher>(coordinator, "micPusher").SuppressAudio);

            // Records at 16000 Hz for about 0.1 s.
            coordinator.StartRecording(16000, 20);
            Engine.Wait(0.1f);
            var (samples, rate) = coordinator.StopRecording();
            Assert.Equal(16000, rate);
            // 0.1 s at 16000 Hz is 1600 samples; the range allows 20 % either way.
            Assert.InRange(samples.Length, 1280, 1920); // 0.1 s at 48 kHz, resampled
            // A second stop with no recording running returns no samples and a rate of 0.
            Assert.Equal((null, 0), coordinator.StopRecording());
        }
    }
}
