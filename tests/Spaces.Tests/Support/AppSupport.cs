using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Melritec.Spaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Servers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Spaces.Tests
{
    /// <summary>The stand-in servers in-process on a free port, with the platform's store at hand (codes the platform mails).</summary>
    public sealed class PlatformServer
    {
        static readonly Lazy<PlatformServer> shared = new Lazy<PlatformServer>(() => new PlatformServer());
        public static PlatformServer Shared => shared.Value;

        readonly WebApplication app;
        /// <summary>http://127.0.0.1:PORT, what Host's SPACES_SERVER holds.</summary>
        public string Url { get; }
        public PlatformStore Store => app.Services.GetRequiredService<PlatformStore>();

        PlatformServer()
        {
            app = StandInServers.Create(new[] { "--port=0" });
            System.Threading.Tasks.Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
            Url = app.Urls.First();
        }

        /// <summary>The API's base URL as the customization setting holds it (ends in "/").</summary>
        public string BaseUrl => Url + PlatformApi.Prefix + "/";

        /// <summary>A signed-in user of the first organisation and the token its requests carry.</summary>
        public (PlatformStore.User user, string token) SignIn(string name)
        {
            lock (Store)
            {
                var user = Store.NewUser(name + "@example.org", Store.DefaultOrg.id);
                user.username = name;
                return (user, Store.IssueToken(user));
            }
        }

        /// <summary>The code the platform sent to the address last.</summary>
        public string CodeFor(string email) { lock (Store) return Store.RegistrationCodes.Last(c => c.Value == email).Key; }

        /// <summary>An event's login code for the role.</summary>
        public (string eventCode, string loginCode) EventCodes(string role)
        {
            lock (Store) { var ev = Store.Events[0]; return (ev.code, ev.loginCodes.First(c => c.Value == role).Key); }
        }
    }

    /// <summary>
    /// Base of the tests of the application's start: Host builds the first scene, as the app does, against the
    /// in-process servers. The project's static events and flags (one process per run in the app) start clear.
    /// </summary>
    public abstract class AppTest : EngineTest, IDisposable
    {
        protected static PlatformServer Server => PlatformServer.Shared;
        readonly StringWriter output = new StringWriter();
        readonly global::Host.Interpreter host;

        protected AppTest()
        {
            ClearStaticEvents();
            LocalPlayer.OnLocalDisplayNameChanged = LocalPlayer.OnLocalUniqueNameChanged = LocalPlayer.OnLocalAvatarIDChanged = null;
            LocalPlayer.HasLoggedIn = false;
            LearningRecordCache.Clear();
            Melritec.Spaces.SettingsManager.UsePushToTalk = false;
            typeof(RoomController).GetProperty("InStartroom").SetValue(null, true);
            typeof(RoomController).GetMethod("ResetRoomTransitionDepth", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            global::Host.AppScene.ServerUrl = Server.Url;
            host = new global::Host.Interpreter(output) { StartsApp = true };
        }

        /// <summary>The app's objects are gone after the test, but the static events would still call them.</summary>
        void IDisposable.Dispose()
        {
            Dispose();
            ClearStaticEvents();
        }

        static void ClearStaticEvents()
        {
            foreach (var t in typeof(RoomController).Assembly.GetTypes())
                foreach (var e in t.GetEvents(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    t.GetField(e.Name, BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, null);
        }

        /// <summary>Runs typed commands in the app (the first ones start it) and returns what they printed and logged.</summary>
        protected string App(string lines)
        {
            var prev = Debug.Output;
            Debug.Output = output;
            output.GetStringBuilder().Clear();
            try { host.Run(new StringReader(lines)); }
            finally { Debug.Output = prev; }
            return output.ToString();
        }

        protected static T Find<T>() where T : Object => Object.FindObjectOfType<T>(true);

        /// <summary>No error or exception was logged.</summary>
        protected void NothingFailed() => Xunit.Assert.DoesNotContain(Logs, l => l.StartsWith("Error") || l.StartsWith("Exception"));

        protected const string Email = "welcome/container_loginScreen/container_appUserlogin/emailButton";
        protected const string Code = "welcome/container_loginScreen/container_appUserlogin/codeButton";
        protected const string Guest = "welcome/container_loginScreen/container_guestLogin/guestButton";
        protected const string EventLogin = "welcome/container_loginScreen/container_eventUserLogin";
        protected const string EmailLogin = EventLogin + "/container_button_login_with_email/emailLoginButton";

        /// <summary>Typed input into the dialog a button opens.</summary>
        protected static string Typed(string button, string text) => $"click {button}\ntype modal/inputField {text}\nkey Return\nwait 0.5\n";

        /// <summary>
        /// A user (with a built-in avatar) who signed in on an earlier run (token, e-mail and profile kept): the app starts straight into the
        /// main menu. Returns the platform's record of the user.
        /// </summary>
        protected PlatformStore.User SignedIn(string name, string eventRole = null)
        {
            PlatformStore.User user;
            string token;
            lock (Server.Store)
            {
                user = Server.Store.NewUser(name.ToLowerInvariant() + "." + System.Guid.NewGuid().ToString("N") + "@example.org", Server.Store.DefaultOrg.id);
                user.username = name;
                user.unique_username = Server.Store.UniqueName(name, user);
                user.rpm_avatar_id = "builtinavatar00000000001";
                token = Server.Store.IssueToken(user);
                if (eventRole != null)
                {
                    user.event_code = Server.Store.Events[0].code;
                    user.event_role = eventRole;
                    user.talritro_jwt = "jwt." + user.uuid;
                    PlayerPrefs.SetString("Spaces.User.Talritro.JWT", user.talritro_jwt);
                }
            }
            PlayerPrefs.SetString("Spaces.Authorization.Token", token);
            PlayerPrefs.SetString(LocalPlayer.PPREF_USER_EMAIL, user.email);
            PlayerPrefs.SetString(LocalPlayer.APP_USER_JSON, JsonUtility.ToJson(new Melritec.Spaces.Platform.SpacesPlatformClient.AppUser
                { uuid = user.uuid, email = user.email, username = user.username, unique_username = user.unique_username, rpm_avatar_id = user.rpm_avatar_id }));
            App("wait 1");
            return user;
        }

        /// <summary>A workspace of the user, made on the platform.</summary>
        protected static PlatformStore.Workspace Workspace(PlatformStore.User owner, string name)
        {
            var w = new PlatformStore.Workspace { identifier = System.Guid.NewGuid().ToString(), name = name, description = "", asset_bundle_identifier = "seminar-room",
                owner_uuid = owner.uuid, org = owner.org, updated_at = PlatformStore.Now() };
            lock (Server.Store) Server.Store.Workspaces.Add(w);
            return w;
        }

        /// <summary>A new user registers by e-mail with the code the platform sent, gives name and ID, and reaches the main menu.</summary>
        protected string Register(string email, string name)
        {
            string log = App("wait 1\nclick " + EmailLogin + "\n" + Typed(Email, email));
            return log + App(Typed(Code, Server.CodeFor(email))
                + Typed("welcome/container_additionalUserInfos/userNameButton", name)
                + Typed("welcome/container_additionalUserInfos/uniqueUsernameButton", name)
                + "click welcome/container_additionalUserInfos/finishButton\nwait 1\n");
        }
    }
}
