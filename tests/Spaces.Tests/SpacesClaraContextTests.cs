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
set microscope.Transform.localPosition 3,1,4";

        static void BuildAssistant(string extra = "") => Host(Manager + Scene(GatewayServer.Shared.Url, ClaraAvatarTests.AvatarWith(Pointer + "\n" + extra)));

        static void Run(string markup) => ClaraAvatarTests.Run(markup);

        [Fact] // F15
        public void AskedForTheMicroscopeSheNamesItPointsAtItAndOutlinesIt()
        {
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

            Assert.Contains("#-1/messageInput.TMP_InputField.text = Du hast „Wo ist das Mikroskop“ gesagt. Schau, dort ist Mikroskop.", output);
            Assert.Contains("beam.activeSelf = True", output);
            Assert.Contains("beam.InteractionBeam.target = microscope (Transform)", output);
            Assert.Contains("microscope.Outline.OutlineColor = RGBA(0.000, 1.000, 1.000, 1.000)", output);
            Assert.Contains("microscope.Outline.OutlineWidth = 5", output);
            Assert.Contains("beam.activeSelf = False", output);
            Assert.False(GameObject.Find("microscope").GetComponent<Outline>().enabled); // the outline she added is off again
        }

        [Fact] // F15 rules
        public void TargetsAndEventsAreFoundByLooseNamesAndMissesAreReported()
        {
            BuildAssistant(@"
new wallScreen ClaraEventTrigger
set wallScreen.ClaraEventTrigger.eventName Wall Screen
set wallScreen.ClaraEventTrigger.activeInContext true
new sample ClaraContextProvider
set sample.ClaraContextProvider.displayName Rote Probe
set sample.Transform.localPosition 0.5,1.6,2");
            var executor = ClaraFunctionExecutor.Instance;
            var errors = new List<string>();
            executor.OnFunctionError += (f, e) => errors.Add(f.FunctionName + ": " + e);
            var pointer = Find<ClaraPointingController>();
            var targets = new List<string>();
            pointer.OnPointingStarted += (t, id) => targets.Add(t.name + "/" + id);
            string triggered = null;
            var screen = GameObject.Find("wallScreen").GetComponent<ClaraEventTrigger>();

            Run("[[point:target=MIKRO-skop,duration=1]][[point:target=probe]][[point:target=Kühlschrank]][[point]][[trigger_event:target=wall-screen,value=42]][[trigger_event:target=Licht]][[fly]]");
            triggered = screen.LastRawValue;
            Engine.Wait(1.2f);
            Assert.Equal(new[] { "microscope/MIKRO-skop", "sample/probe" }, targets);
            Assert.Equal("42", triggered);
            Assert.Contains("point: Target 'Kühlschrank' not found", errors);
            Assert.Contains("point: No target specified", errors);
            Assert.Contains("trigger_event: Event trigger 'Licht' not found among active triggers", errors);
            Assert.Contains("fly: Unknown function: fly", errors);

            // The sample stands 0.5 m beside her: she moves round it so it is between her and the player.
            Engine.Wait(1.5f);
            var clara = Find<ClaraAvatar>().transform.position;
            Assert.InRange(new Vector2(clara.x, clara.z).magnitude - new Vector2(0.5f, 2).magnitude, 0.3f, 0.6f);
        }

        [Fact] // F15 rules
        public void WithTheAvatarHiddenTheTargetIsOnlyOutlinedForAWhile()
        {
            BuildAssistant();
            Find<ClaraVisibilityController>().NotifyMenuOpened();
            Run("[[point:target=Mikroskop,duration=2]]");
            var outline = GameObject.Find("microscope").GetComponent<Outline>();
            Assert.True(outline.enabled);
            Assert.Equal(Color.cyan, outline.OutlineColor);
            Engine.Wait(2.1f);
            Assert.True(outline == null || !outline.enabled);
            Assert.False(GameObject.Find("beam") != null && GameObject.Find("beam").activeInHierarchy);
        }
    }
}
