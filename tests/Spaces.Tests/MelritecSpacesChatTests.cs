/*
 * Tests the text chat's slash commands and the user search panel by typing into UI fields. The
 * chat test connects two users, records every outgoing message through MessageSent, and checks the
 * reply and what was sent for each command. It then repeats commands as a private conversation and
 * finally as a non-host.
 */
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces;
using Melritec.Spaces.Chat;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 005: the text chat's host commands and the user search.</summary>
    public class MelritecSpacesChatTests : RoomTest
    {
        /// <summary>
        /// App-user JSON whose event role is host. Commands such as /callparticipants depend on
        /// this role.
        /// </summary>
        const string Host_ = "{\"username\":\"Ann\",\"event_user\":{\"event_role\":\"host\"}}";

        [Fact]
        public void AHostsCommandsInviteTheOtherChatUsersToTheRoom()
        {
            PlayerPrefs.SetString(LocalPlayer.APP_USER_JSON, Host_);
            Run(Room("new chat ChatController\n"));
            var chat = Find<ChatController>();
            chat.OnUserConnected(new ChatUserInfo("bob#1", "Bob")); // from the chat network
            chat.OnUserConnected(new ChatUserInfo("eve#2", "Eve"));
            var sent = new List<string>();
            chat.MessageSent += (user, message) => sent.Add((user?.ID ?? "all") + " " + message);
            // Say types the text into the chat input field, presses Return and returns the last
            // line of the message log.
            string Say(string text) { Host($"type chat/inputField {text}\nkey Return"); return chat.transform.Find("messageLog").GetComponent<TMPro.TMP_Text>().text.Split('\n').Last(); }

            Assert.Equal("<b>/help</b> - Show this help message", Say("/help"));
            // With two connected users, one invite is sent to each, in connection order.
            Assert.Equal("Calling 2 participant(s) to your room", Say("/callparticipants"));
            string invite = "ROOM_INVITE|{\"roomType\":0,\"identifier\":\"Lab\",\"isMultiUser\":true,\"sessionSuffix\":\"\"}";
            Assert.Equal(new[] { "bob#1 " + invite, "eve#2 " + invite }, sent);
            Assert.Equal("<color=red>The /call command can only be used in a private message conversation.</color>", Say("/call"));
            // The unknown command appears in lowercase in the reply, so input is lowercased before
            // matching.
            Assert.Equal("<color=red>Unknown command: /dance. Type /help for available commands.</color>", Say("/DANCE"));
            Assert.EndsWith(": hello", Say("hello"));
            // Plain text goes to everyone: the handler records a null user as "all".
            Assert.Equal("all hello", sent.Last());

            // After targeting one user, /call sends that user the invite and /join sends the
            // location request, which are messages four and five.
            chat.SetMessageTargetToUser(chat.GetUserinfo("bob#1"));
            Assert.Equal("Calling Bob to your room", Say("/call"));
            Assert.Equal("Requesting location from Bob...", Say("/join"));
            Assert.Equal(new[] { "bob#1 " + invite, "bob#1 " + ChatController.LocationRequest }, sent.Skip(3));
            // An incoming location request is answered with an invite to the sender.
            chat.ReceiveMessage(chat.GetUserinfo("eve#2"), ChatController.LocationRequest);
            Assert.Equal("eve#2 " + invite, sent.Last()); // answered with the room

            // After switching the local role to participant, host commands are logged as ignored
            // and nothing is sent.
            LocalPlayer.Instance.SetLocalAppUser(JsonUtility.FromJson<Melritec.Spaces.Platform.SpacesPlatformClient.AppUser>(Host_.Replace("host", "participant")));
            int count = sent.Count;
            Say("/callparticipants");
            Assert.Contains("Command ignored: User is not a host", Logs);
            Assert.Equal(count, sent.Count);
        }
    
        [Fact]
        public void TheSearchTestFindsUsersByNameOrIdOnOneTrimmedLine()
        {
            // The result button template is placed under an inactive parent so that only its
            // copies appear in the results.
            string output = Run(@"
new events EventSystem
new prefabs
set prefabs.active false
new prefabs/result Button
new prefabs/result/label TextMeshProUGUI
new search ChatUserSearchUI
set search.ChatUserSearchUI.resultButtonPrefab prefabs/result
new tester ChatUserSearchTest
set tester.ChatUserSearchTest.searchUI search
step
type search/searchField line
step
print search/resultParent/#0/label.TextMeshProUGUI.text
type search/searchField same
step
click search/resultParent/#1
print tester.ChatUserSearchTest.result
");
            // A name that spans several lines appears as one trimmed line in the result.
            Assert.Contains("search/resultParent/#0/label.TextMeshProUGUI.text = Multi line name", output);
            Assert.Contains("tester.ChatUserSearchTest.result = User: userE#1234 Name: Same", output);
            // Clicking a result passes that user to the tester and hides the search panel.
            Assert.False(Object.FindObjectOfType<ChatUserSearchUI>(true).gameObject.activeSelf);
        }
    }
}
