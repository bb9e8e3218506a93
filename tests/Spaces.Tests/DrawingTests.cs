/*
 * Checks that a whiteboard placeholder switches its renderer off and a drawing pen keeps its
 * default settings, and that the screen-drawing switch works as a toggle and as a plain button.
 * One test drives the switch through a Host script and reads the printed output. The other tests
 * build components directly, either inside Engine.BeginLoad and EndLoad or through Make.
 */
using Fusion.Addons.Feedback;
using Melritec.Spaces.Drawing;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 020: drawing placeholders and the touch/click switch for screen drawing.</summary>
    public class DrawingTests : EngineTest
    {
        [Fact]
        public void WhiteboardPlaceholderHidesItsRendererAndPenKeepsItsSettings()
        {
            // The board and pen are created inside a load, and the asserts come only after
            // EndLoad, when their setup has run.
            Engine.BeginLoad();
            var board = GameObject.CreatePrimitive(PrimitiveType.Cube).AddComponent<Whiteboard>();
            board.size = Whiteboard.Size.Large;
            var pen = new GameObject("pen").AddComponent<DrawingPen>();
            Engine.EndLoad();

            Assert.False(board.GetComponent<Renderer>().enabled);
            // One tuple compare checks all three pen settings: 2D mode, colour change not allowed,
            // and black.
            Assert.Equal((DrawingPen.Mode._2D, false, Color.black), (pen.mode, pen.allowColorChange, pen.color));
        }

        [Fact] // through Host: a mouse click toggles the switch and plays its touch sound
        public void ClickTogglesTheSwitchWithItsSoundFromHost()
        {
            // The camera sits 3 m back and is tagged MainCamera, so "click switch" can reach the
            // switch's box collider. The clip is registered as an asset so Feedback can play it.
            // Because the switch is a toggle, the first click turns it on and the second turns it
            // off.
            string output = Host(@"
new cam Camera
set cam.tag MainCamera
set cam.Transform.localPosition 0,0,-3
asset OnTouchButton AudioClip
new switch ScreenDrawSwitch BoxCollider Feedback
set switch.ScreenDrawSwitch.isToggleButton true
set switch.Feedback.clips OnTouchButton
click switch
print switch.ScreenDrawSwitch.buttonStatus
print switch.AudioSource.LastOneShot
click switch
print switch.ScreenDrawSwitch.buttonStatus");

            Assert.Contains("switch.ScreenDrawSwitch.buttonStatus = True", output);
            Assert.Contains("switch.AudioSource.LastOneShot = OnTouchButton (AudioClip)", output);
            // EndsWith requires the False status to be the very last printed line, after the
            // second click.
            Assert.EndsWith("switch.ScreenDrawSwitch.buttonStatus = False" + System.Environment.NewLine, output);
        }

        [Fact]
        public void PlainSwitchIsOnOnlyWhileTouchedAndSetsStateQuietly()
        {
            // playSoundWhenTouched is off, but the switch still has a Feedback component, as the
            // next line checks.
            var sw = Make<ScreenDrawSwitch>("switch", ("playSoundWhenTouched", false));
            Assert.NotNull(sw.GetComponent<Feedback>());
            // Feedback is given a clip, so a missing AudioSource at the end shows that no sound
            // was requested, not that no clip existed.
            Set(sw.feedback, "clips", new[] { AudioClip.Create("OnTouchButton", 10, 1, 100, false) });
            int touches = 0, untouches = 0;
            sw.onTouch.AddListener(() => touches++);
            sw.onUnTouch.AddListener(() => untouches++);

            // Without the toggle flag, the switch is on only between OnTouch and OnUnTouch.
            sw.OnTouch();
            Assert.True(sw.buttonStatus);
            sw.OnUnTouch();
            Assert.False(sw.buttonStatus);
            // SetButtonStatus changes the state without raising onTouch, so both counters stay at
            // one.
            sw.SetButtonStatus(true);

            Assert.True(sw.buttonStatus);
            Assert.Equal((1, 1), (touches, untouches));
            Assert.Null(sw.GetComponent<AudioSource>()); // no sound was asked for
        }
    }
}
