/*
 * Tests the SyncVars variable assets and the event, activator, display and reset components that
 * watch them. Each test builds its assets and components through the EngineTest helpers, changes a
 * value with ChangeValue, ToggleValue, Increment or SetToDefaultValue, and checks the resulting
 * values, listener calls, object states, texts and entries in the shared Logs collection. One test
 * drives the same parts through Host script lines instead of direct calls.
 */
using Spaces.SyncVars;
using Spaces.SyncVars.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace Spaces.Tests
{
    public class SyncVarsTests : EngineTest
    {
        [Fact]
        public void BoolVarTogglesFromItsDefaultAndNotifiesOnlyRealChanges()
        {
            // Starting at true, ToggleValue flips to false and the following ChangeValue(false) is
            // no change, so exactly one notification and one red log line are expected.
            var door = Asset<BoolVar>("Door", ("defaultValue", true));
            var seen = new System.Collections.Generic.List<bool>();
            door.onValueChanged += seen.Add;
            Assert.True(door.Value);

            door.ToggleValue();
            door.ChangeValue(false);

            Assert.False(door.Value);
            Assert.Equal(new[] { false }, seen);
            Assert.Equal(new[] { "<color=red>Door: Value changed to False</color>" }, Logs);
        }

        [Fact]
        public void IntVarIncrementWrapsAndResetGoesThroughChangeValue()
        {
            var score = Asset<IntVar>("Score", ("defaultValue", 5));
            // Incrementing int.MaxValue is expected to wrap to int.MinValue rather than throw;
            // SetToDefaultValue then brings back 5.
            score.ChangeValue(int.MaxValue);
            score.Increment();
            Assert.Equal(int.MinValue, score.Value);
            score.SetToDefaultValue();
            Assert.Equal(5, score.Value);
        }

        [Fact]
        public void BoolVarUnityEventsSendsInvertedValueButRawTrueFalse()
        {
            var v = Asset<BoolVar>("V");
            var got = new System.Collections.Generic.List<string>();
            // With sendInvertedValue set, OnValueChanged is expected to receive False for a true
            // value while OnTrue still follows the raw value.
            var bridge = Make<BoolVarUnityEvents>("bridge", ("variable", v), ("sendInvertedValue", true), ("InvokeOnEnable", true));
            Get<UnityEvent<bool>>(bridge, "OnValueChanged").AddListener(b => got.Add("changed " + b));
            bridge.OnTrue.AddListener(() => got.Add("true"));
            bridge.OnFalse.AddListener(() => got.Add("false"));

            v.ChangeValue(true);
            // Once the bridge is disabled nothing more is forwarded, so the later change to false
            // adds no entry.
            bridge.enabled = false;
            v.ChangeValue(false);

            Assert.Equal(new[] { "changed False", "true" }, got);
        }

        [Fact]
        public void IntVarUnityEventsDropsChangesInsideTheIgnorePeriod()
        {
            var v = Asset<IntVar>("V");
            // The clock is advanced first so the bridge's ignore period is measured from a nonzero
            // creation time.
            Engine.Wait(10f);
            var bridge = Make<IntVarUnityEvents>("bridge", ("variable", v), ("ignorePeriod", 2f));
            var got = new System.Collections.Generic.List<int>();
            Get<UnityEvent<int>>(bridge, "OnValueChanaged").AddListener(got.Add);

            // The change at 1.5 s after creation falls inside the 2 s ignore period and is
            // dropped; the one at 2.1 s passes.
            Engine.Wait(1.5f);
            v.ChangeValue(1);
            Engine.Wait(0.6f);
            v.ChangeValue(2);

            Assert.Equal(new[] { 2 }, got);
        }

        [Fact]
        public void IntVarIsEqualFiresOnlyOnTheCheckedValue()
        {
            var v = Asset<IntVar>("V");
            // Of the two changes only the one to 3 matches checkValue, so the event fires once.
            var c = Make<IntVarIsEqualUnityEvents>("eq", ("checkVariable", v), ("checkValue", 3));
            int fired = 0;
            Get<UnityEvent>(c, "unityEventToFire").AddListener(() => fired++);
            v.ChangeValue(4);
            v.ChangeValue(3);
            Assert.Equal(1, fired);
        }

        [Fact]
        public void ListObjectActivatorShowsOnlyTheIndexedObject()
        {
            var no = Asset<IntVar>("No", ("defaultValue", 1));
            var objs = new[] { new GameObject("A"), new GameObject("B"), new GameObject("C") };
            Make<ListObjectActivator>("switcher", ("objectNo", no), ("objectsToActivate", objs));
            // The default of 1 already selects the second of the three objects at creation, before
            // any change.
            Assert.Equal(new[] { false, true, false }, System.Array.ConvertAll(objs, o => o.activeSelf));

            no.ChangeValue(2);
            Assert.Equal(new[] { false, false, true }, System.Array.ConvertAll(objs, o => o.activeSelf));
        }

        [Fact]
        public void ListObjectActivatorWarnsOutOfRangeAndLogsANegativeIndex()
        {
            var no = Asset<IntVar>("No");
            var objs = new[] { new GameObject("A"), new GameObject("B") };
            Make<ListObjectActivator>("switcher", ("objectNo", no), ("objectsToActivate", objs));

            // Index 5 lies past both objects, so their states stay as they were and only a warning
            // is logged.
            no.ChangeValue(5);
            Assert.True(objs[0].activeSelf);
            Assert.Contains("Warning: switcher: newValue out of bounds", Logs);

            // Unlike 5, the index -1 deactivates both objects and then shows up as a logged
            // IndexOutOfRangeException.
            no.ChangeValue(-1);
            Assert.False(objs[0].activeSelf || objs[1].activeSelf);
            Assert.Contains(Logs, l => l.StartsWith("Exception: System.IndexOutOfRangeException"));
        }

        [Fact] // as Host joins it
        public void DisplaysWriteTheVariableIntoTheirTextFromHost()
        {
            // The script creates the variable and displayer, sets 42 through a call, and prints
            // the text of the displayer's child displayText.
            string output = Host(@"
asset score IntVar
new label UIIntVarDisplayer
set label.UIIntVarDisplayer.variable score
call score.ChangeValue 42
print label/displayText.TextMeshProUGUI.text");
            Assert.Contains("label/displayText.TextMeshProUGUI.text = 42", output);
        }

        [Fact]
        public void FloatVectorAndBoolDisplaysFormatTheirValues()
        {
            var f = Asset<FloatVar>("F", ("defaultValue", 3.14159f));
            var v = Asset<Vector3Var>("V", ("defaultValue", new Vector3(1, 2.5f, 0)));
            var b = Asset<BoolVar>("B", ("defaultValue", true));
            TMP_Text Label() => new GameObject("t").AddComponent<TextMeshProUGUI>();
            var ft = Label(); var vt = Label(); var bt = Label();
            // "{0:F2}" turns 3.14159 into "3.14"; the bool displayer shows trueText "An" for true
            // and "false" after the toggle, where no false text is set.
            Make<UIFloatVarDisplayer>("f", ("variable", f), ("format", "{0:F2}"), ("displayText", ft));
            Make<UIVector3VarDisplayer>("v", ("variable", v), ("displayText", vt));
            Make<UIBoolVarDisplayer>("b", ("variable", b), ("trueText", "An"), ("displayText", bt));
            Assert.Equal("3.14", ft.text);
            Assert.Equal("(x:1, y:2.5, z:0)", vt.text);
            Assert.Equal("An", bt.text);
            b.ToggleValue();
            Assert.Equal("false", bt.text);
        }

        [Fact]
        public void QuaternionDisplayShowsItsQuaternionVar()
        {
            // The identity quaternion is expected as (x:0, y:0, z:0, w:1), in the same form as the
            // vector display.
            var q = Asset<QuaternionVar>("Q", ("defaultValue", Quaternion.identity));
            var qt = new GameObject("t").AddComponent<TextMeshProUGUI>();
            Make<UIQuaternionVarDisplayer>("q", ("variable", q), ("displayText", qt));
            Assert.Equal("(x:0, y:0, z:0, w:1)", qt.text);
        }

        [Fact]
        public void SyncVarResetterResetsEveryListedVariableAndSkipsEmptySlots()
        {
            var b = Asset<BoolVar>("b");
            var s = Asset<StringVar>("s", ("defaultValue", "start"));
            b.ChangeValue(true);
            s.ChangeValue("changed");
            // The null slot in boolSyncVars is expected to be skipped; b goes back to false since
            // no default was given, and s goes back to "start".
            var resetter = Make<SyncVarResetter>("resetter", ("boolSyncVars", new BoolVar[] { b, null }), ("stringSyncVars", new[] { s }));
            resetter.DoReset();
            Assert.False(b.Value);
            Assert.Equal("start", s.Value);
            Assert.Contains("Resetting SyncVars", Logs);
        }
    }
}
