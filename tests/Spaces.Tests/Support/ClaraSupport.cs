using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Melritec.Spaces.Clara;
using Melritec.Spaces.ClaraContext;
using Microsoft.AspNetCore.Builder;
using Servers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Spaces.Tests
{
    /// <summary>The stand-in servers started in-process on 127.0.0.1 with a free port.</summary>
    public sealed class GatewayServer : IDisposable
    {
        static readonly Lazy<GatewayServer> shared = new Lazy<GatewayServer>(() => new GatewayServer());
        /// <summary>One server with the default settings for every test that needs no special limit.</summary>
        public static GatewayServer Shared => shared.Value;

        readonly WebApplication app;
        /// <summary>The gateway's base URL as the assistant's config holds it (the clients append /chat, /tts, /transcribe).</summary>
        public string Url { get; }

        public GatewayServer(params string[] settings)
        {
            app = StandInServers.Create(new[] { "--port=0" }.Concat(settings).ToArray());
            // Off the test thread, whose synchronization context is the engine's (it only runs inside frames).
            System.Threading.Tasks.Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
            Url = app.Urls.First() + ClaraGateway.Prefix;
        }

        public void Dispose() => System.Threading.Tasks.Task.Run(() => app.StopAsync()).GetAwaiter().GetResult();
    }

    /// <summary>Base of the assistant tests: clears the parts' static state that outlives an engine reset.</summary>
    public abstract class ClaraTest : EngineTest
    {
        protected ClaraTest()
        {
            ClaraGatewayClient.ClearCachedAggregator();
            ClaraContextProvider.ClearCachedAggregator();
            ClaraEventTrigger.ActiveTriggers.Clear();
            ClaraResponseContextCache.ClearAll();
            ClaraDebugLog.SetActive(false);
            ClaraGuestGate.IsLocalUserGuest = null;
            ClaraGuestGate.IsLocalUserInStationaryZone = null;
            // The room state the app shares through statics: no room loaded, no room controller.
            foreach (var f in new[] { "OnRoomLoadingStarted", "OnRoomFullyLoaded" })
                typeof(Melritec.Spaces.SDK.SpacesHelper).GetField(f, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            typeof(Melritec.Spaces.SDK.SpacesHelper).GetProperty("IsRoomFullyLoaded").SetValue(null, false);
            Melritec.Spaces.RoomController.instance = null;
            typeof(Melritec.Spaces.RoomController).GetProperty("InStartroom").SetValue(null, true);
            typeof(ClaraScriptedSpeech).GetField("tokens", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, (float)ClaraScriptedSpeech.BucketCapacity);
            typeof(ClaraScriptedSpeech).GetField("lastRefillTime", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0f);
        }

        /// <summary>The assistant's scene as Host lines: gateway config, chat (UI, AI service, manager), voice output, voice input.</summary>
        protected static string Scene(string url, string extra = "") => $@"
asset custom CustomizationSetting
set custom.claraGatewayUrl {url}
set custom.claraGatewayApiKey local-key
new gateway CustomizationLoader
set gateway.CustomizationLoader.customizationSetting custom
new localPlayer LocalPlayer
new prefabs
new prefabs/bubble ClaraChatMessageUI HorizontalLayoutGroup
new chat ClaraChatUI ClaraAIService ClaraChatManager
set chat.ClaraChatUI.messagePrefab prefabs/bubble
asset voiceConfig ClaraTTSConfig
new voice ClaraTTSService
set voice.ClaraTTSService.config voiceConfig
asset micConfig ClaraSTTConfig
new mic ClaraSTTService
set mic.ClaraSTTService.config micConfig
{extra}
call prefabs.SetActive false
step
";

        /// <summary>Builds the scene through Host; the gateway is the shared stand-in unless another URL is given.</summary>
        protected static void BuildScene(string url = null, string extra = "") => Host(Scene(url ?? GatewayServer.Shared.Url, extra));

        protected static T Find<T>() where T : Object => Object.FindObjectOfType<T>();

        protected static bool StepUntil(Func<bool> condition, float seconds = 10f) => Engine.StepUntil(condition, seconds);

        /// <summary>The texts of the chat bubbles, top to bottom.</summary>
        internal static List<string> Bubbles() =>
            Find<ClaraChatUI>().MessagesContainer.Cast<Transform>().Where(t => t.gameObject.activeSelf)
                .Select(t => t.GetComponentInChildren<TMPro.TMP_InputField>(true).text).ToList();
    }

    /// <summary>The conversation memory a host provides (IClaraConversationLogger).</summary>
    public class TestConversationLogger : MonoBehaviour, IClaraConversationLogger
    {
        public readonly List<ConversationHistoryMessage> Messages = new List<ConversationHistoryMessage>();
        public void LogClaraMessage(string content, bool fromPlayMaker = false) => AddAssistantMessage(content);
        public void AddUserMessage(string content) => Messages.Add(new ConversationHistoryMessage { Role = "user", Content = content });
        public void AddAssistantMessage(string content) => Messages.Add(new ConversationHistoryMessage { Role = "assistant", Content = content });
        public ConversationHistoryMessage[] GetMessagesForAPI() => Messages.ToArray();
        public void ClearHistory() => Messages.Clear();
        public int MessageCount => Messages.Count;
    }

    /// <summary>Records the function calls Clara's replies ask for, with the (unscaled) time each was run.</summary>
    public class TestFunctionExecutor : MonoBehaviour, IClaraFunctionExecutor
    {
        public readonly List<(string call, float time)> Executed = new List<(string, float)>();
        public void Execute(ClaraFunctionCall function) => Executed.Add((function.RawText, Time.unscaledTime));
        public void ExecuteAll(IEnumerable<ClaraFunctionCall> functions) { foreach (var f in functions) Execute(f); }
        public void StopAll() { }
    }

    /// <summary>The runtime context a host builds: the registered providers and the active triggers as the "world".</summary>
    public class TestContextAggregator : MonoBehaviour, IClaraContextAggregator
    {
        public readonly List<ClaraContextProvider> Providers = new List<ClaraContextProvider>();
        public void RegisterContextProvider(ClaraContextProvider provider) => Providers.Add(provider);
        public void UnregisterContextProvider(ClaraContextProvider provider) => Providers.Remove(provider);
        public string BuildRuntimeContext() => BuildRuntimeContextParts().World;
        public RuntimeContextParts BuildRuntimeContextParts() => new RuntimeContextParts
        {
            World = string.Join("\n", Providers.Select(p => p.BuildContextDescription())
                .Concat(ClaraEventTrigger.ActiveTriggers.Select(t => t.BuildContextDescription())))
        };
        public ContextSlices GetContextSlices() => new ContextSlices();
    }
}
