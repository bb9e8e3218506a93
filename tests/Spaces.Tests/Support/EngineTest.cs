using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spaces.Tests
{
    /// <summary>Base of every test: a fresh engine, the log collected, and helpers to build objects as a scene would.</summary>
    public abstract class EngineTest : IDisposable
    {
        protected readonly List<string> Logs = new List<string>();
        readonly Application.LogCallback onLog;

        protected EngineTest()
        {
            Debug.Output = TextWriter.Null;
            Engine.Reset();
            // The rig manager keeps touch mode in a static across scene loads; every test starts on the desktop.
            typeof(Melritec.Spaces.PlayerRig.SpacesRigManager).GetField("touchModeOnDesktopActive", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            onLog = (msg, _, type) => Logs.Add(type == LogType.Log ? msg : type + ": " + msg);
            Application.logMessageReceived += onLog;
        }

        public void Dispose() { Application.logMessageReceived -= onLog; }

        /// <summary>Creates an asset whose fields are set before its OnEnable, as a loaded asset.</summary>
        protected static T Asset<T>(string name, params (string field, object value)[] fields) where T : ScriptableObject
        {
            Engine.BeginLoad();
            var a = ScriptableObject.CreateInstance<T>();
            a.name = name;
            foreach (var (f, v) in fields) Set(a, f, v);
            Engine.EndLoad();
            return a;
        }

        /// <summary>Creates a GameObject with a component whose fields are set before Awake/OnEnable, as in a loaded scene.</summary>
        protected static T Make<T>(string name, params (string field, object value)[] fields) where T : Component
        {
            Engine.BeginLoad();
            var go = new GameObject(name);
            var c = go.AddComponent<T>();
            foreach (var (f, v) in fields) Set(c, f, v);
            Engine.EndLoad();
            return c;
        }

        /// <summary>Sets a field or property, public or not, declared on the type or a base type.</summary>
        protected static void Set(object target, string member, object value)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                var f = t.GetField(member, flags);
                if (f != null) { f.SetValue(target, value); return; }
                var p = t.GetProperty(member, flags);
                if (p != null && p.CanWrite) { p.SetValue(target, value); return; }
            }
            throw new ArgumentException($"{target.GetType().Name} has no member {member}");
        }

        protected static TValue Get<TValue>(object target, string member)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                var f = t.GetField(member, flags);
                if (f != null) return (TValue)f.GetValue(target);
                var p = t.GetProperty(member, flags);
                if (p != null) return (TValue)p.GetValue(target);
            }
            throw new ArgumentException($"{target.GetType().Name} has no member {member}");
        }

        /// <summary>Host lines of the README's desktop player: the camera at the position, a mouse hand under it.</summary>
        protected static string MousePlayer(string cameraPosition) => $@"
new player
set player.tag PlayerOrigin
new cam Camera
set cam.tag MainCamera
set cam.Transform.localPosition {cameraPosition}
new cam/hand SYLERIX_Mouse_Controller SphereCollider Rigidbody
set cam/hand.layer 2
set cam/hand.SphereCollider.isTrigger true
set cam/hand.SphereCollider.radius 0.05
set cam/hand.Rigidbody.isKinematic true
set cam/hand.SYLERIX_Mouse_Controller.screenPointToRayCamera cam
set cam/hand.SYLERIX_Mouse_Controller.trackingOriginTransform player
";

        /// <summary>Runs Host commands as the start does and returns what they printed.</summary>
        protected static string Host(string script)
        {
            var sw = new StringWriter();
            var prev = Debug.Output;
            Debug.Output = sw;
            try { new global::Host.Interpreter(sw).Run(new StringReader(script)); }
            finally { Debug.Output = prev; }
            return sw.ToString();
        }
    }
}
