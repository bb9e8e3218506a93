using System;
using System.Reflection;
using Fusion;
using Melritec.Spaces;
using UnityEngine;

namespace Spaces.Tests
{
    /// <summary>Base of the 011/022 tests: the parts' static registries and events start empty, and a local Fusion session is at hand.</summary>
    public abstract class MelritecTest : EngineTest
    {
        protected MelritecTest()
        {
            SpacesNetworkIdentity.Flush();
            SpacesNetworkPooledComponent.Flush();
            LearningRecordCache.Clear();
            LearningRecordCache.PushBatchDelegate = null;
            LearningRecordCache.LoadAllDelegate = null;
            foreach (var f in typeof(Melritec.Spaces.SDK.SpacesHelper).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                if (typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(null, null);
            var spots = typeof(Spaces360ViewPoint);
            ((System.Collections.IList)spots.GetField("viewPoints", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
            spots.GetField("currentViewPoint", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            spots.GetField("defaultsSaved", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        }

        /// <summary>A scene object with a network identity and the given components (fields set before Awake).</summary>
        protected static GameObject Networked(string name, uint netId, params Type[] components)
        {
            Engine.BeginLoad();
            var go = new GameObject(name);
            go.AddComponent<SpacesNetworkIdentity>().netId = netId;
            foreach (var t in components) go.AddComponent(t);
            Engine.EndLoad();
            return go;
        }

        /// <summary>A running local session (shared mode).</summary>
        protected static NetworkRunner Session()
        {
            var runner = new GameObject("runner").AddComponent<NetworkRunner>();
            Assert(runner.StartGame(new StartGameArgs { GameMode = GameMode.Shared, SessionName = "room" }).Result.Ok);
            return runner;
        }

        /// <summary>Spawns a syncer T for the identity as the app's spawners do: InitNetId runs before Spawned.</summary>
        protected static T Spawn<T>(NetworkRunner runner, SpacesNetworkIdentity identity) where T : NetworkBehaviour
        {
            var prefab = new GameObject(typeof(T).Name);
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<T>();
            var obj = runner.Spawn(prefab, null, null, null, (r, o) =>
            {
                if (identity != null) o.GetComponent<T>().GetType().GetMethod("InitNetId").Invoke(o.GetComponent<T>(), new object[] { identity });
            });
            UnityEngine.Object.Destroy(prefab);
            return obj.GetComponent<T>();
        }

        static void Assert(bool ok) { if (!ok) throw new InvalidOperationException("StartGame failed"); }
    }
}
