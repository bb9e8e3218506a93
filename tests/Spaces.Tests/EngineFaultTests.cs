/*
 * Runs scripts of Host lines and checks the printed "path.Component.member = value" lines in the
 * returned output. The lines create objects, components and assets, set fields, call methods, step
 * frames and click. The scenes cover a teleporter arc on a controller, cable checking and quiz
 * questions fed from typed data, a static field set before an object reads it, and one click on a
 * canvas button.
 */
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Jobs that faults of the engine stand-in and Host stopped, run from Host lines.</summary>
    public class EngineFaultTests : EngineTest
    {
        [Fact] // the dot is looked up after it was deactivated: GetComponentInChildren searches the object itself
        public void TeleporterOnAControllerShowsItsArc()
        {
            // The floor is a wide Teleport-tagged collider below the hand, so the arc has
            // somewhere valid to land. The frames stepped after ShowArc come before goodSpot is
            // read. The printed dotRenderer is a clone named after the teleporterDot child.
            string output = Host(@"
new player
set player.tag PlayerOrigin
new player/head Camera
set player/head.tag MainCamera
asset tex Texture2D
asset arc Material
set arc.mainTexture tex
new player/hand SYLERIX_XR_Controller Teleporter
set player/hand.Transform.localPosition 0,1,0
new player/hand/teleporterDot MeshRenderer
set player/hand.Teleporter.teleporterGood arc
set player/hand.Teleporter.teleporterBad arc
new floor BoxCollider
set floor.tag Teleport
set floor.BoxCollider.size 40,1,40
step
call player/hand.Teleporter.ShowArc
step 2
print player/hand.Teleporter.goodSpot
print player/hand.Teleporter.dotRenderer
");
            Assert.DoesNotContain("error", output);
            Assert.DoesNotContain("Exception", output);
            Assert.Contains("player/hand.Teleporter.goodSpot = True", output);
            Assert.Contains("player/hand.Teleporter.dotRenderer = teleporterDot(Clone) (MeshRenderer)", output);
        }

        [Fact] // serialized data whose only constructors take arguments (CableConnection, QuizManager.Question) is typed in with set
        public void TypedCablingListAndQuizQuestionsAreUsed()
        {
            // The JSON object sets the first expected connection's colour, and index 0 then fills
            // its cable meshes. everythingCorrect is bound to correct.ChangeValue with true, so
            // correct.Value shows whether TestCorrectness passed. QuizManager is added only after
            // its button prefab and label exist under quiz.
            string output = Host(@"
new spare
call spare.SetActive false
asset correct BoolVar
new difficulty DifficultyManager
new k1 CableMeshController Grabbable MeshRenderer
new k2 CableMeshController Grabbable MeshRenderer
new spare/wire WireController
set spare/wire.WireController.wireColor Black
new states CorrectCableingStateManager
set states.CorrectCableingStateManager._difficultyManager difficulty
set states.CorrectCableingStateManager.correctConnectionsEasy {""cableColor"":""Black""}
set states.CorrectCableingStateManager.correctConnectionsEasy.0.cableMeshes k1 k2
set states.CorrectCableingStateManager.everythingCorrect correct.ChangeValue true
new quiz RectTransform
new quiz/VRButtonPrefab VRUIButton
new quiz/VRButtonPrefab/label TextMeshProUGUI
new quiz QuizManager
set quiz.QuizManager.questions {""questionText"":""2+2?"",""answers"":[""3"",""4""]} {""questionText"":""Capital?"",""answers"":[""Rome"",""Paris"",""Oslo""]}
step
call states.CorrectCableingStateManager.AddConnection k1 k2 spare/wire
call states.CorrectCableingStateManager.TestCorrectness
print correct.Value
call quiz.QuizManager.NextQuestion
step 2
print quiz/questionTMP.TextMeshProUGUI.text
call quiz.QuizManager.NextQuestion
step 2
print quiz/questionTMP.TextMeshProUGUI.text
print quiz/AnswerParent/#2/label.TextMeshProUGUI.text
");
            Assert.DoesNotContain("error", output);
            Assert.Contains("correct.Value = True", output);
            Assert.Contains("quiz/questionTMP.TextMeshProUGUI.text = 2+2?", output);
            Assert.Contains("quiz/questionTMP.TextMeshProUGUI.text = Capital?", output);
            // #2 picks Oslo, the third answer, so the child index counts from zero.
            Assert.Contains("quiz/AnswerParent/#2/label.TextMeshProUGUI.text = Oslo", output);
        }

        [Fact] // a name that is one type's full name takes that type; Type.field sets a static field
        public void HostLinesNameGlobalTypesAndStaticFields()
        {
            // The static EngineXR.headsetActive is set before XRDesktopSwitching is created and
            // stepped, and isVrActive reports it.
            string output = Host(@"
new settings SettingsManager
new master SettingsAgent
set EngineXR.headsetActive true
new switching XRDesktopSwitching
step
print master/valueText.TextMeshProUGUI.text
print switching.XRDesktopSwitching.isVrActive
");
            Assert.DoesNotContain("error", output);
            Assert.Contains("master/valueText.TextMeshProUGUI.text = 100 %", output);
            Assert.Contains("switching.XRDesktopSwitching.isVrActive = True", output);
        }

        [Fact] // a UI object gets the pointer events only, not the mouse messages as well
        public void OneClickOnACanvasButtonCountsOnce()
        {
            string output = Host(@"
asset clicks IntVar
new canvas Canvas
new canvas/button VRUIButton
set canvas/button.VRUIButton.OnClick clicks.Increment
step
click canvas/button
print clicks.Value
");
            // The count must be exactly 1. A count of 2 would mean the click arrived both as a
            // pointer event and as a mouse message.
            Assert.Contains("clicks.Value = 1", output);
        }
    }
}
