using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Melritec.Spaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Servers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Spaces.Tests
{
    /// <summary>The stand-in servers in-process on a free port, with the demo user (token "demo-token") and its workspace "demo-workspace".</summary>
    public sealed class DemoPlatformServer : IDisposable
    {
        public const string Token = "demo-token";
        readonly WebApplication app;
        /// <summary>The platform's base URL as the customization holds it (ends in "/").</summary>
        public string Url { get; }
        public PlatformStore Store => app.Services.GetRequiredService<PlatformStore>();

        public DemoPlatformServer()
        {
            app = StandInServers.Create(new[] { "--port=0", "--Platform:DemoToken=" + Token });
            Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
            Url = app.Urls.First() + PlatformApi.Prefix + "/";
        }

        public void Dispose() => Task.Run(() => app.StopAsync()).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Base of the workspace, media and journal tests: a platform server per test, and the parts' static state that
    /// outlives an engine reset cleared.
    /// </summary>
    public abstract class PlatformTest : EngineTest, IDisposable
    {
        protected readonly DemoPlatformServer Server = new DemoPlatformServer();
        /// <summary>The sample image (a 4×2 PNG) in the test data.</summary>
        protected static readonly string Poster = Path.Combine(AppContext.BaseDirectory, "Data", "poster.png");

        protected PlatformTest()
        {
            SetStatic(typeof(LocalPlayer), "hasLoggedIn", false);
            WorkspaceController.workspaceObjectsById = null;
            WorkspaceController.propertiesById = null;
            SetStatic(typeof(MediaListFilter), "filterValue", ~0);
            SetStatic(typeof(JournalController), "cachedJournalJson", null);
            SetStatic(typeof(JournalController), "journalModifiedSinceLastSave", false);
            ((System.Collections.IList)typeof(JournalMenuInteraction).GetField("allMenus", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
            ((System.Collections.IDictionary)typeof(MediaPreview).GetField("thumbnailURLCache", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        }

        public new void Dispose() { Server.Dispose(); base.Dispose(); }

        static void SetStatic(Type type, string field, object value) =>
            type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);

        /// <summary>
        /// Host lines of a signed-in demo user's workspace: customization pointing at the server, platform client, local
        /// player, popup, rig manager, runtime editor, game modes, media and workspace controllers, the extra lines, and
        /// a started Fusion session (the user's profile fetched).
        /// </summary>
        protected string Workspace(string extra = "") => $@"
call PlayerPrefs.SetString Spaces.Authorization.Token {DemoPlatformServer.Token}
call PlayerPrefs.SetString Spaces.User.Email demo@example.com
asset custom CustomizationSetting
set custom.ServerBaseURL {Server.Url}
new app CustomizationLoader SpacesPlatformClient LocalPlayer LocalPlayerHandsController
set app.CustomizationLoader.customizationSetting custom
new popup InfoPopup
new rig SpacesRigManager
new editor RuntimeEditor
new modes GamemodeManager
new media MediaController
new workspace WorkspaceController
set workspace.WorkspaceController.workspaceIdentifier demo-workspace
{extra}
new runner NetworkRunner
call runner.NetworkRunner.StartGame {{""GameMode"":2}}
call app.LocalPlayer.FetchAppUpserFromBackend
wait 0.5
";

        protected static T Find<T>(string name = null) where T : Component =>
            Object.FindObjectsOfType<T>().First(c => name == null || c.name == name);
    }
}
