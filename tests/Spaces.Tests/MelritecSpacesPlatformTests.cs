/*
 * Tests the platform REST client and the lobby session client against a shared local HTTP server.
 * The platform test points the customization at the server and checks how failures are reported
 * and logged. It then issues a real token and checks that requests succeed with it. The lobby test
 * runs a full session life cycle and sends one request at a time, waiting for each to finish.
 */
using System.Collections.Generic;
using Melritec.Spaces.Customization;
using Melritec.Spaces.Lobby;
using Melritec.Spaces.Platform;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 005: the platform's REST transport and the lobby's session client against the stand-in servers.</summary>
    public class MelritecSpacesPlatformTests : EngineTest
    {
        static PlatformServer Server => PlatformServer.Shared;

        /// <summary>The customization pointing at the stand-in platform and the client reading it.</summary>
        static SpacesPlatformClient Client()
        {
            // The base URL points at the server's /platform/ path. The guest token is used until a
            // real one is stored.
            var setting = Asset<CustomizationSetting>("customization", ("ServerBaseURL", Server.Url + "/platform/"), ("defaultAuthToken", "guest-token"));
            Make<CustomizationLoader>("customizationLoader", ("customizationSetting", setting));
            return Make<SpacesPlatformClient>("platform");
        }

        /// <summary>
        /// Steps the engine for up to 5 units, or until the request finishes, and returns whether
        /// it did.
        /// </summary>
        static bool Done(ServerCommunicationCore.PlatformRequest request) => Engine.StepUntil(() => request.isDone, 5);

        [Fact]
        public void RequestsCarryTheTokenAndFailuresReachTheFailCallbackWithTheServersMessage()
        {
            var client = Client();
            var failures = new List<string>();
            // The success callback adds "success", so a wrong call to it would show up in the
            // failures list.
            var request = client.GetUserInfo(msg => failures.Add("success"), failures.Add);
            Assert.False(request.isDone);
            Assert.True(Done(request));
            Assert.False(request.success);
            Assert.Equal(new[] { "Please sign in first." }, failures); // the guest token is not enough
            // A 401 is logged as an error together with the full request URL.
            Assert.Contains("Error: HTTP/1.1 401 Unauthorized\nRequest URL was: " + Server.Url + "/platform/app_user/", Logs);

            Done(client.GetSingleWorkspaceInfo(null, failures.Add, "no-such-workspace"));
            Assert.Equal("Workspace not found.", failures[1]);
            Assert.Contains(Logs, l => l.StartsWith("Warning: HTTP/1.1 404 Not Found")); // a 404 is only a warning

            string token;
            // The lock is taken because the server reads the same store while handling requests.
            lock (Server.Store) token = Server.Store.IssueToken(Server.Store.NewUser("quinn@example.org", "melritec"));
            // The stored token replaces the guest token for later requests.
            PlayerPrefs.SetString(SpacesPlatformClient.PPREF_AUTH_TOKEN, token);
            SpacesPlatformClient.ApiMessage reply = null;
            Assert.True(Done(client.GetUserInfo(msg => reply = msg, failures.Add)));
            Assert.Equal("quinn@example.org", reply.app_user.email);

            failures.Clear();
            Done(client.GetEventJournalExport(failures.Add)); // no journal yet: 404 with its message
            Assert.Equal(new[] { "Journal not found." }, failures);
        }

        [Fact]
        public void TheLobbyCreatesListsJoinsAndLeavesSessionsOneRequestAtATime()
        {
            var lobby = Make<ServerCommunication>("lobby", ("TestBaseURL", Server.Url + "/lobby/"));
            ServerCommunication.ClientInfo host = null, guest = null;
            ServerCommunication.SessionList list = null;
            string error = null, keptAlive = null;
            lobby.PostNewSessionRequest(c => host = c, e => error = e, "lab", "Übung", 3);
            // Starting a second request while one is pending throws InvalidOperationException.
            Assert.Throws<System.InvalidOperationException>(() => lobby.GetSessions(l => list = l, null, 3));
            Engine.StepUntil(() => lobby.isDone, 5);
            Assert.Equal("lab", host.room_name);

            lobby.GetSessions(l => list = l, e => error = e, 3);
            Engine.StepUntil(() => lobby.isDone, 5);
            // The list holds exactly one session, the one just created.
            Assert.Equal(host.session_code, Assert.Single(list.sessions).session_code);

            lobby.PostJoinSessionRequest(c => guest = c, e => error = e, host.session_code);
            Engine.StepUntil(() => lobby.isDone, 5);
            Assert.Equal("Übung", guest.title);
            // The joining client gets its own client id, and the session's title is returned to
            // it.
            Assert.NotEqual(host.client_id, guest.client_id);

            lobby.PostKeepAliveRequest(m => keptAlive = m, e => error = e, guest.client_id);
            Engine.StepUntil(() => lobby.isDone, 5);
            lobby.PostLeaveSessionRequest(null, e => error = e, guest.client_id);
            Engine.StepUntil(() => lobby.isDone, 5);
            // The keep-alive reply is "ok", and neither it nor the leave request produced an
            // error.
            Assert.Equal(("ok", null), (keptAlive, error));
            lobby.PostKeepAliveRequest(null, e => error = e, guest.client_id);
            Engine.StepUntil(() => lobby.isDone, 5);
            Assert.Equal("HTTP/1.1 404 Not Found", error); // the left client is gone
        }
    }
}
