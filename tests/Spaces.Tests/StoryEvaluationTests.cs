using System.Collections.Generic;
using StoryEvaluationSystem;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Spaces.Tests
{
    public class StoryEvaluationTests : EngineTest
    {
        /// <summary>
        /// a and b are the event types the rules compare, in the order named.
        /// </summary>
        readonly StoryEvent a, b;
        /// <summary>
        /// ach is the single achievement that every rule in these tests reports to.
        /// </summary>
        readonly Achievement ach;

        public StoryEvaluationTests()
        {
            a = Asset<StoryEvent>("E_A");
            b = Asset<StoryEvent>("E_B");
            ach = Asset<Achievement>("Ach");
        }

        /// <summary>
        /// Builds a logger with the given rules, the one achievement and no states to reset, then
        /// steps a frame. With no rules it is still made, which the duplicate test relies on.
        /// </summary>
        StoryEventLogger Logger(params EvaluationRule[] rules)
        {
            var logger = Make<StoryEventLogger>("logger", ("rules", rules), ("achievements", new[] { ach }), ("statesToReset", new StoryState[0]));
            Engine.Step();
            return logger;
        }

        /// <summary>
        /// The asset's name "R" is what the log assertions match, as in "Rule R evaluates to".
        /// Type, failure message and achievement are set after the asset is created.
        /// </summary>
        T Rule<T>(EvaluationRule.RuleType type, params (string, object)[] fields) where T : EvaluationRule
        {
            var r = Asset<T>("R", fields);
            r.ruleType = type;
            r.messageWhenFailed = "Do A first";
            r.achievement = ach;
            return r;
        }

        [Fact]
        public void MustRuleTurnsRedWhenBComesBeforeA()
        {
            var logger = Logger(Rule<EvaluationRule_A_before_B>(EvaluationRule.RuleType.MUST, ("eventType_A", a), ("eventType_B", b)));
            // B is logged before A, so A-before-B fails and the MUST rule gives RED with its
            // message.
            b.LogEvent();
            a.LogEvent();
            logger.Evaluate();
            Assert.Equal(Achievement.AchievementState.RED, ach.state);
            Assert.Equal("Do A first", ach.GetAchievementMessage);
            Assert.Contains("Rule R evaluates to: False", Logs);
            // The last log line reports the achievement's final state.
            Assert.EndsWith("Ach: RED", Logs[Logs.Count - 1]);

            // Reset clears the log, so the second evaluation sees only A then B.
            logger.Reset();
            a.LogEvent();
            b.LogEvent();
            logger.Evaluate();
            Assert.Equal(Achievement.AchievementState.GREEN, ach.state);
        }

        [Fact]
        public void RuleThatDoesNotApplyLeavesTheDefaultAndShouldNotLowersToYellow()
        {
            var logger = Logger(Rule<EvaluationRule_A_before_B>(EvaluationRule.RuleType.MUST, ("eventType_A", a), ("eventType_B", b)));
            // With nothing logged the rule does not apply, and the achievement stays RED.
            logger.Evaluate();
            Assert.Contains("Rule R is not applicable.", Logs);
            Assert.Equal(Achievement.AchievementState.RED, ach.state);
        }

        [Fact]
        public void ShouldNotRuleThatHappenedGivesYellow()
        {
            var logger = Logger(Rule<EvaluationRule_A_has_happened>(EvaluationRule.RuleType.SHOULDNOT, ("eventType_A", a)));
            a.LogEvent();
            logger.Evaluate();
            // A SHOULDNOT rule whose event happened lowers the achievement to YELLOW, not RED.
            Assert.Equal(Achievement.AchievementState.YELLOW, ach.state);
        }

        [Fact]
        public void BAfterAIsTrueForAnyLaterBAndNullWithoutA()
        {
            var r = Rule<EvaluationRule_B_after_A>(EvaluationRule.RuleType.MUST, ("eventType_A", a), ("eventType_B", b));
            // Entries carry only the event type, so CheckCompliance sees order alone.
            List<LogEntry> Log(params StoryEvent[] es) => new List<LogEntry>(System.Array.ConvertAll(es, e => new LogEntry { eventType = e }));
            // In a,b,a a B follows the first A, so the result is true. In b,a no B follows, so it
            // is false. With b alone A never happened, so the result is null.
            Assert.True(r.CheckCompliance(Log(a, b, a)));
            Assert.False(r.CheckCompliance(Log(b, a)));
            Assert.Null(r.CheckCompliance(Log(b)));
        }

        [Fact]
        public void StateCheckReplaysTheStatesBeforeEachOccurrence()
        {
            var s = Asset<StoryState>("S");
            var e1 = Asset<StoryEvent>("E1");
            e1.affectsState = s;
            e1.valueAfter = true;
            var rule = Rule<EvaluationRule_State_Check>(EvaluationRule.RuleType.MUST, ("eventType_A", b));
            rule.conditions = new[] { new EvaluationRule.StateCondition { state = s, mustBeTrue = true } };
            var logger = Make<StoryEventLogger>("logger", ("rules", new EvaluationRule[] { rule }), ("achievements", new[] { ach }), ("statesToReset", new[] { s }));
            Engine.Step();

            // The first b comes while S is still false, before e1 sets it. The check fails even
            // though the second b comes after e1.
            b.LogEvent();
            e1.LogEvent();
            b.LogEvent();
            Assert.False(rule.CheckCompliance(logger.eventLog));

            // S is in statesToReset. After the reset, e1 precedes the only b, so the check passes.
            logger.Reset();
            e1.LogEvent();
            b.LogEvent();
            Assert.True(rule.CheckCompliance(logger.eventLog));
        }

        [Fact]
        public void ADuplicateLoggerIsDestroyedAndOnlyStartSceneResetsTheLog()
        {
            var first = Logger();
            var second = Logger();
            Assert.True(first == StoryEventLogger.instance);
            // The second logger was destroyed, and Unity's == treats a destroyed object as null.
            Assert.True(second == null);
            // This keeps the first logger alive across both scene loads, so its log can be
            // inspected.
            Object.DontDestroyOnLoad(first.gameObject);

            a.LogEvent();
            SceneManager.LoadScene("Level2");
            Engine.Step();
            // Loading another scene keeps the entry. Only loading StartScene empties the log.
            Assert.Single(first.eventLog);

            SceneManager.LoadScene("StartScene");
            Engine.Step();
            Assert.Empty(first.eventLog);
        }

        [Fact]
        public void DisplaysFollowAchievementLogAndState()
        {
            var logger = Logger(Rule<EvaluationRule_A_has_happened>(EvaluationRule.RuleType.SHOULDNOT, ("eventType_A", a)));
            var yellow = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
            var label = new GameObject("label").AddComponent<TextMeshProUGUI>();
            var description = new GameObject("description").AddComponent<TextMeshProUGUI>();
            var image = new GameObject("icon").AddComponent<Image>();
            Make<VRAchievementDisplay>("vr", ("achievement", ach), ("label", (TMP_Text)label), ("description", (TMP_Text)description), ("image", image), ("iconYellow", yellow));
            var log = Make<ShowEventLog>("log");
            log.gameObject.AddComponent<Text>();
            var state = Asset<StoryState>("S");
            var toggle = Make<ShowStateAsUIToggle>("stateView", ("state", state)).GetComponent<Toggle>();
            Engine.Step();

            a.LogEvent();
            b.LogEvent();
            logger.Evaluate();
            state.Value = true;
            // A frame is stepped so the views pick up the evaluation and the new state value.
            Engine.Step();

            Assert.Equal("Ach", label.text);
            // The SHOULDNOT rule's event happened, so the achievement is YELLOW and its icon is
            // shown.
            Assert.Same(yellow, image.sprite);
            Assert.Equal("Do A first", description.text);
            // Event names are listed one per line, each followed by "\n".
            Assert.Equal("E_A\nE_B\n", log.GetComponent<Text>().text);
            Assert.True(toggle.isOn);
            logger.Reset();
            // No step comes between Reset and this check, yet the log view already reads empty.
            Assert.Equal("", log.GetComponent<Text>().text);
        }

        [Fact]
        public void StopwatchDisplayShowsMinutesAndWholeSeconds()
        {
            // Ten seconds pass before the stopwatch exists, and the display shows only the 125.7 s
            // after the starter: 125 = 2·60 + 5 gives "2min 5sec", with the fraction dropped.
            Engine.Wait(10f);
            Make<Stopwatch>("watch");
            Make<StopwatchStarter>("starter");
            Engine.Step();
            Engine.Wait(125.7f);
            var display = Make<StopwatchDisplay>("display");
            display.gameObject.AddComponent<TextMeshProUGUI>();
            Engine.Step();
            Assert.Equal("2min 5sec", display.GetComponent<TextMeshProUGUI>().text);
        }
    }
}
