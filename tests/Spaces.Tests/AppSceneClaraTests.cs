using System.Linq;
using Melritec.Spaces;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.Avatar;
using Melritec.Spaces.Clara.Context;
using Melritec.Spaces.Clara.Networking;
using Melritec.Spaces.Clara.STT;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>The assistant in the application's first scene, run from Host against the stand-in servers.</summary>
    public class AppSceneClaraTests : AppTest
    {
        /// <summary>
        /// Each command ends in a newline, so the result can be joined with other script text.
        /// </summary>
        static string Say(string text) => $"type claraChat/messageInputField {text}\nclick claraChat/sendButton\n";
        /// <summary>
        /// Both heights are set to zero, so only horizontal distance counts: (3,1,4) and (0,2,0)
        /// give 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }

        [Fact]
        public void InARoomQOpensTheChatHoldingItTalksTheAvatarFollowsAndAScreenshotIsUploaded()
        {
            var user = SignedIn("Uta");
            string log = App("click menu/button_Content\nwait 0.5\nclick menu/content_LearningSpaces/rooms/#0\nclick menu/roomEnteringPopup/enterMultiUserButton\nwait 5\n"
                + "key Q\nstep\n" + Say("Wo bin ich?") + "wait 1\nprint claraChat/messagesContainer/#-1/messageInput.TMP_InputField.text\nprint claraVoice/audioSource.AudioSource.isPlaying\nwait 4\n"
                + "call EngineInput.Press Q\nwait 2.5\ncall EngineInput.Release Q\nwait 3\n" + Say("Mach ein Foto [[take_screenshot]]") + "wait 12");
            Assert.Contains("#-1/messageInput.TMP_InputField.text = Du hast „Wo bin ich?“ gesagt.\nclaraVoice/audioSource.AudioSource.isPlaying = True", log.Replace("\r", ""));
            // The first bubble is skipped, and the echoed text shows the [[take_screenshot]] tag
            // removed, leaving "Mach ein Foto ".
            Assert.Equal(new[] { "Wo bin ich?", "Einen Moment, ich denke nach.", "Du hast „Wo bin ich?“ gesagt.", "Ich habe zwei Sekunden lang gesprochen.",
                "Du hast „Ich habe zwei Sekunden lang gesprochen.“ gesagt. Wir haben schon 2 Nachrichten gewechselt.", "Mach ein Foto [[take_screenshot]]",
                "Du hast „Mach ein Foto “ gesagt. Wir haben schon 4 Nachrichten gewechselt." }, ClaraTest.Bubbles().Skip(1));
            Assert.Same(Find<ClaraVoiceChatCoordinator>(), Find<ClaraMicrophoneService>().ExternalProvider); // the voice chat's microphone
            // The store is locked as its callers must; Single fails on zero or several media owned
            // by this user.
            lock (Server.Store) Assert.EndsWith(".jpg", Server.Store.Media.Single(m => m.owner_uuid == user.uuid).name);

            App("key Escape\nkey Escape\nclick playerMenu/menuPanel/claraTab\nwait 0.5\nclick playerMenu/menuPanel/claraPanel/avatarToggle\nwait 1");
            var clara = ClaraAvatar.LocalInstance.transform;
            var head = GameObject.Find("LocalPlayerHead").transform;
            Assert.True(Find<ClaraVisibilityController>().IsVisible);
            Assert.InRange(Flat(clara.position, head.position), 0.5f, 2.5f);
            Assert.Single(Object.FindObjectsOfType<ClaraGhost>(), g => g.Object != null && g.Object.IsValid); // what the others see
            App("set rigs/desktop.Transform.position 0,0,8\nwait 5");
            Assert.InRange(Flat(clara.position, head.position), 1.5f, 2.5f); // 7 m behind him before
        }

        [Fact]
        public void AGuestInARoomGetsNoChat()
        {
            App("wait 1\nclick " + Guest + "\nwait 1\ncall roomController.RoomController.EnterCampus\nwait 5\nkey Q\nwait 0.5");
            var chat = Find<ClaraChatUI>();
            // With the feature enabled, the checks below test only the guest case.
            Assert.True(LocalPlayer.IsGuest && ClaraFeatureGate.Instance.IsClaraEnabled);
            Assert.False(chat.IsChatOpen);
            Assert.False(chat.transform.Find("personalClaraToggleButton").gameObject.activeSelf);
        }
    }
}
