/*
 * Checks what the scene feeds into Clara's context: provider IDs, the XML helpers, event triggers,
 * lecture progress, rate-limited scripted speech, stationary zones and the recall cache. It ends
 * with one chat round trip through a built scene. The nested components are minimal versions that
 * the code under test finds in the scene: a tracker that only remembers the active lecture, a
 * speech service that records each request, and an NPC with no history.
 */
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces;
using Melritec.Spaces.Clara;
using Melritec.Spaces.ClaraContext;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 012: what the scene tells Clara (objects, events, workspace, scripted speech, zones) and the recall cache.</summary>
    public class ClaraContextTests : ClaraTest
    {
        /// <summary>
        /// Only the active lecture index is kept, starting at -1. This lets the workspace test read
        /// which index the holder passed on.
        /// </summary>
        public class StepTracker : MonoBehaviour, IClaraStepTracker
        {
            public int ActiveLectureIndex { get; private set; } = -1;
            public string CurrentStepDescription => null;
            public void SetCurrentStep(string stepDescription, string stateName) { }
            public void CompleteCurrentStep() { }
            public void SetActiveLecture(int lectureIndex) => ActiveLectureIndex = lectureIndex;
            public void CompleteLecture(int lectureIndex) { }
            public void ResetLectureProgress() => ActiveLectureIndex = -1;
        }

        public class SpeechService : MonoBehaviour, IClaraScriptedSpeechService
        {
            /// <summary>
            /// Requests are kept in arrival order so the test can count them and inspect the first
            /// one.
            /// </summary>
            public readonly List<ClaraScriptedSpeechRequest> Requests = new List<ClaraScriptedSpeechRequest>();
            public void Speak(ClaraScriptedSpeechRequest request) => Requests.Add(request);
        }

        /// <summary>
        /// Reports no conversation, so the scripted speech fills this NPC's section with the
        /// no-conversation line.
        /// </summary>
        public class Npc : MonoBehaviour, IClaraConversationSource
        {
            public string SourceId => "bob";
            public string DisplayName => "Bob";
            public string PersonaSummary => "Der Hausmeister.";
            public bool HasConversation => false;
            public ConversationHistoryMessage[] GetConversationHistory() => new ConversationHistoryMessage[0];
        }

        [Fact]
        public void ProvidersGetStableIdsAndRegisterWithTheAggregator()
        {
            var aggregator = Make<TestContextAggregator>("context");
            // The test expects "  Big Red-Box! " to give the ID Big_Red-Box. Inner spaces become
            // underscores, the exclamation mark is dropped and the hyphen is kept, while the
            // display part keeps the raw name.
            var box = Make<ClaraContextProvider>("  Big Red-Box! ", ("description", "A red box"));
            var lampA = Make<ClaraContextProvider>("Lamp");
            var lampB = Make<ClaraContextProvider>("Lamp");
            var odd = Make<ClaraContextProvider>("!!!");

            Assert.Equal("  Big Red-Box!  (ID: Big_Red-Box): A red box", box.BuildContextDescription());
            // Equal names get numbered suffixes in creation order. A name with no usable
            // characters falls back to Unknown.
            Assert.Equal(("Lamp1", "Lamp2"), (lampA.TargetId, lampB.TargetId));
            Assert.Equal("Unknown", odd.TargetId);
            Assert.Equal(new[] { box, lampA, lampB, odd }, aggregator.Providers);

            // Once the second lamp is disabled and unregistered, the remaining lamp loses its
            // suffix.
            lampB.gameObject.SetActive(false);
            Assert.Equal("Lamp", lampA.TargetId);
            Assert.DoesNotContain(lampB, aggregator.Providers);
        }

        [Fact]
        public void SpawnedCopiesAreNamedByTheirNetworkId()
        {
            // The tree is built between BeginLoad and EndLoad so the child's provider starts with
            // the parent's network identity already in place. netId 7 then yields the name "Box
            // #7" and the ID Box_7.
            Engine.BeginLoad();
            var spawned = new GameObject("Box");
            spawned.AddComponent<SpacesNetworkIdentity>().netId = 7;
            spawned.AddComponent<SpacesNetworkSpawnable>();
            var part = new GameObject("Lid");
            part.transform.SetParent(spawned.transform);
            var provider = part.AddComponent<ClaraContextProvider>();
            Set(provider, "displayName", "Box");
            Set(provider, "description", "A red box");
            Engine.EndLoad();

            Assert.Equal("Box #7 (ID: Box_7): A red box", provider.BuildContextDescription());
        }

        [Fact]
        public void ContextXmlEscapesAttributesAndCollapsesEmptyBodies()
        {
            // The newline becomes a space, and the ampersand, quotes and angle brackets are
            // encoded.
            string attribute = "name=\"" + ClaraContextXml.EscapeAttribute("A&B \"x\"\n<z>") + "\"";

            Assert.Equal("<workspace name=\"A&amp;B &quot;x&quot; &lt;z&gt;\">\nBody\n</workspace>",
                ClaraContextXml.Wrap("workspace", "  Body  ", attribute).Replace("\r", ""));
            // A whitespace-only body collapses to a self-closing tag.
            Assert.Equal("<t />", ClaraContextXml.Wrap("t", " \n "));
            Assert.Equal("", ClaraContextXml.EscapeAttribute(null));
        }

        [Fact]
        public void EventTriggerDescribesItselfAndParsesTheValueItIsGiven()
        {
            var trigger = Make<ClaraEventTrigger>("door", ("eventName", "Open Door!"), ("parameterType", ClaraEventParameterType.Bool),
                ("description", " Opens the door "), ("activeInContext", true));
            var got = new List<string>();
            Get<UnityEvent>(trigger, "onTriggered").AddListener(() => got.Add("triggered"));
            Get<ClaraBoolEvent>(trigger, "onTriggeredBool").AddListener(b => got.Add("bool " + b));
            // Read before the static handler is added, so the recorded list holds only what the
            // Trigger calls produce.
            string described = ClaraEventTrigger.ActiveTriggers.Single().BuildContextDescription();
            // The static event outlives this test, so the handler is removed in finally.
            ClaraEventTrigger.OnEventTriggered += got.Add;
            try
            {
                // " Yes " is trimmed and parsed, recording triggered, bool True and the ID
                // Open_Door, in that order.
                trigger.Trigger(" Yes ");
                // Null fails the bool parse and logs a warning with an empty value. The plain and
                // static events still fire, the bool event does not, and LastBoolValue stays true.
                trigger.Trigger(null);
                Set(trigger, "parameterType", ClaraEventParameterType.Int);
                trigger.Trigger("abc");
            }
            finally { ClaraEventTrigger.OnEventTriggered -= got.Add; }

            Assert.Equal("<trigger-event event-id=\"Open_Door\" name=\"Open Door!\" value-type=\"bool\">Opens the door</trigger-event>",
                described);
            Assert.Equal(new[] { "triggered", "bool True", "Open_Door", "triggered", "Open_Door", "triggered", "Open_Door" }, got);
            Assert.True(trigger.LastBoolValue);
            Assert.Equal(new[] { "Warning: [ClaraEventTrigger] 'Open_Door': could not parse bool from ''.",
                "Warning: [ClaraEventTrigger] 'Open_Door': could not parse int from 'abc'." }, Logs);
            trigger.ActiveInContext = false;
            Assert.Empty(ClaraEventTrigger.ActiveTriggers);
        }

        [Fact]
        public void CourseProgressListsEveryLectureAndActivationIsClamped()
        {
            var workspace = Asset<ClaraWorkspaceContext>("ws", ("workspaceName", "Werkstatt"), ("lectures", new List<ClaraLectureContext>
            {
                Lecture("Intro", "Sum0", null), Lecture(null, null, "Long desc"), Lecture("Dritte", null, null)
            }));
            // Index 7 lies outside the three lectures, and Activate runs before any step tracker
            // exists. It therefore logs an index warning and a missing-tracker warning.
            var holder = Make<ClaraWorkspaceContextHolder>("holder", ("workspaceContext", workspace), ("lectureIndex", 7));
            var activated = 0;
            Get<UnityEvent>(holder, "onLectureActivated").AddListener(() => activated++);

            string progress = workspace.BuildCourseProgressDescription(1, new HashSet<int> { 0 });
            holder.Activate();
            var tracker = Make<StepTracker>("steps");
            // Index 9 is clamped to the last lecture, 2. Together with Activate this gives two
            // index warnings and one activation event overall.
            holder.ActivateLecture(9);

            // The untitled lecture is listed as "Lektion 1", yet its active_lecture title is
            // empty. Lectures without a summary collapse to self-closing tags, and each status
            // follows the active index and the completed set.
            Assert.Equal(string.Join("\n",
                "<lectures count=\"3\" active=\"1\">",
                "Der index ist zugleich der Parameter für get_lecture_context. Höchstens eine Lektion hat status=\"aktiv\"; active=\"-1\" bedeutet, dass noch keine Lektion gestartet wurde.",
                "<lecture index=\"0\" title=\"Intro\" status=\"abgeschlossen\">Sum0</lecture>",
                "<lecture index=\"1\" title=\"Lektion 1\" status=\"aktiv\" />",
                "<lecture index=\"2\" title=\"Dritte\" status=\"offen\" />",
                "<active_lecture index=\"1\" title=\"\">", "Long desc", "</active_lecture>", "</lectures>"), progress.Replace("\r", ""));
            Assert.Equal("<workspace name=\"Werkstatt\" />", workspace.BuildWorkspaceContextDescription());
            Assert.Equal((2, 1), (tracker.ActiveLectureIndex, activated));
            Assert.Equal(2, Logs.Count(l => l.StartsWith("Warning: [ClaraWorkspaceContextHolder] Lecture index")));
            Assert.Contains(Logs, l => l.StartsWith("Warning: [ClaraWorkspaceContextHolder] No IClaraStepTracker found"));
        }

        static ClaraLectureContext Lecture(string title, string summary, string description)
        {
            var lecture = new ClaraLectureContext();
            Set(lecture, "title", title);
            Set(lecture, "summary", summary);
            Set(lecture, "description", description);
            return lecture;
        }

        [Fact]
        public void ScriptedSpeechIsRateLimitedAndCarriesTheNpcConversations()
        {
            var service = Make<SpeechService>("speech");
            Make<Npc>("bob");
            var speech = Make<ClaraScriptedSpeech>("evaluation", ("instruction", "Bewerte"), ("npcSelection", ClaraScriptedSpeech.NpcSelectionMode.AllInScene));
            int started = 0, completed = 0;
            speech.OnSpeechStarted.AddListener(() => started++);
            speech.OnSpeechCompleted.AddListener(() => completed++);

            // The first four triggers are accepted. The fifth, even after a 20-second wait, is
            // dropped with the global-bucket warning.
            for (int i = 0; i < 4; i++) speech.Trigger();
            Engine.Wait(20f);
            speech.Trigger();

            Assert.Equal((4, 4, 4), (service.Requests.Count, started, completed));
            var request = service.Requests[0];
            Assert.Equal(("Bewerte", ClaraScriptedContextLayers.Session | ClaraScriptedContextLayers.Functions), (request.Instruction, request.Layers));
            Assert.Equal("## NPC Conversations\n\n### Bob (id: bob)\nDer Hausmeister.\n\n_(no conversation — the user did not speak with this NPC)_\n\n",
                request.NpcConversationsContext.Replace("\r", ""));
            Assert.Equal(new[] { "Warning: [ClaraScriptedSpeech] 'evaluation': dropped — global token bucket exhausted." }, Logs);
        }

        [Fact]
        public void StationaryZoneKeepsItsPlaceholderPoseOnceThePlaceholderIsGone()
        {
            var zone = Make<StationaryClaraZone>("zone", ("role", "Receptionist at the front"));
            var placeholder = new GameObject("placeholder");
            placeholder.transform.position = new Vector3(1, 0, 2);
            Set(zone, "avatarPlaceholder", placeholder);

            // The destruction lands on the next step, and the null comparison uses Unity's
            // destroyed-object check.
            zone.DestroyPlaceholder();
            Engine.Step();
            // OnValidate cuts the 25-character role to its first 20 characters. The pose taken
            // from the placeholder survives the placeholder's destruction.
            zone.SendMessage("OnValidate");

            Assert.True(placeholder == null);
            Assert.Equal(new Vector3(1, 0, 2), zone.AvatarPosition);
            Assert.Equal("Receptionist at the ", zone.Role);
        }

        [Fact]
        public void RecallCacheKeepsTheFiftyMostRecentlyUsedEntries()
        {
            string first = ClaraResponseContextCache.Store("c0", "l0");
            string second = ClaraResponseContextCache.Store("c1", "l1");
            // Reading the first entry marks it as used. When c2 to c50 bring the total to 51, the
            // untouched second entry is evicted and the count stays at 50.
            ClaraResponseContextCache.TryGet(first, out _);
            for (int i = 2; i < 51; i++) ClaraResponseContextCache.Store("c" + i, "l" + i);

            Assert.Equal(50, ClaraResponseContextCache.Count);
            Assert.False(ClaraResponseContextCache.TryGet(second, out _));
            Assert.True(ClaraResponseContextCache.TryGet(first, out string context));
            Assert.Equal("c0", context);
            // The TryGet just before made the first entry the most recently used one.
            Assert.Equal((first, "l0"), ClaraResponseContextCache.List().Last());
            Assert.Matches("^ss_[0-9a-f]{8}$", first);
        }

        [Fact]
        public void ARecallRequestInTheReplyFetchesTheContextAndAsksAgain()
        {
            // The extra lines add a conversation logger and a function executor, so the test can
            // observe what reaches each of them.
            BuildScene(extra: "new memory TestConversationLogger\nnew calls TestFunctionExecutor");
            ClaraResponseContextCache.Store("Die Lampe steht im Flur.", "Lampe");
            var ai = Find<ClaraAIService>();
            var chat = Find<ClaraChatManager>();
            int segments = 0;
            ai.OnMessageEnd += () => segments++;

            chat.SubmitMessage("Erinnere dich");
            Assert.True(StepUntil(() => !chat.IsConversationActive));

            // The recall stays inside one reply: there is one message end, and the logger sees
            // only the user's message and the final answer.
            Assert.Equal(1, segments);
            Assert.Equal("Du hast „Erinnere dich“ gesagt. Dazu weiß ich: Die Lampe steht im Flur.",
                chat.GetConversationHistory().Last().Content);
            Assert.Equal(new[] { "Erinnere dich", chat.GetConversationHistory().Last().Content },
                Find<TestConversationLogger>().Messages.Select(m => m.Content));
            Assert.Empty(Find<TestFunctionExecutor>().Executed); // the recall is the service's own, not the executor's
        }
    }
}
