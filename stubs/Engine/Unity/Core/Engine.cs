// Stand-in engine core: the player loop (one public Step), the object registry, load scopes and the reset between runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Does the engine's part that Unity's native side does: registers objects, runs the life cycle and the
    /// player loop. Host and the tests drive it with <see cref="Step"/>; <see cref="Reset"/> clears all state.
    /// </summary>
    public static partial class Engine
    {
        /// <summary>Game time per frame (deterministic).</summary>
        public static float FrameDeltaTime = 0.02f;

        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Object> assets = new List<Object>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> startQueue = new List<MonoBehaviour>();
        static readonly List<Object> pendingLoad = new List<Object>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<(Object obj, double at)> timedDestroys = new List<(Object, double)>();
        static int loadDepth;
        static long sequence;
        internal static long fixedStepCount;
        static bool inStep;
        static EngineSynchronizationContext syncContext = new EngineSynchronizationContext();

        /// <summary>Raised by Reset so other stand-ins clear their static state.</summary>
        public static event Action Resetting;
        /// <summary>Before the scripts' Update of each frame (input).</summary>
        public static event Action EarlyUpdate;
        /// <summary>After the scripts' FixedUpdate of each fixed step (physics, network ticks).</summary>
        public static event Action FixedStep;
        /// <summary>After the scripts' Update and coroutines, before LateUpdate.</summary>
        public static event Action PreLateUpdate;
        /// <summary>At the very end of each frame (input release).</summary>
        public static event Action EndOfFrame;

        public static SynchronizationContext SynchronizationContext => syncContext;

        static Engine()
        {
            concreteOverrides[typeof(TMPro.TMP_Text)] = typeof(TMPro.TextMeshProUGUI);
            Reset();
        }

        /// <summary>Clears every object, scene, timer, preference and static stand-in state; time starts at 0.</summary>
        public static void Reset()
        {
            // The current and UI cultures are set to the invariant culture, so number and date
            // formatting is the same on every machine; Unity leaves the system culture in place.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            // What the last run left behind is destroyed, as leaving play mode does (OnDisable/OnDestroy run, so scripts
            // can unregister from their statics); static references to it now compare equal to null.
            inStep = false;
            loadDepth = 0;
            foreach (var go in gameObjects.ToArray()) if (!go.m_Destroyed && go.transform.m_Parent == null) DestroyNow(go);
            foreach (var a in assets.ToArray()) if (!a.m_Destroyed) DestroyNow(a);
            foreach (var go in gameObjects) { go.m_Destroyed = true; foreach (var c in go.components) c.m_Destroyed = true; }
            foreach (var a in assets) a.m_Destroyed = true;
            gameObjects.Clear(); assets.Clear(); behaviours.Clear(); startQueue.Clear(); pendingLoad.Clear();
            destroyQueue.Clear(); timedDestroys.Clear();
            loadDepth = 0; fixedStepCount = 0; inStep = false;
            Coroutines.Reset();
            // A fresh context: continuations of the last run's async work still in flight post to the old one and never run.
            syncContext.Clear();
            syncContext = new EngineSynchronizationContext();
            Time.ResetClock();
            // Every run starts the random generator from seed 0, so random values repeat from run
            // to run; Unity seeds its generator differently at each start.
            Random.InitState(0);
            // Stored preferences are wiped on each reset, so no run sees values saved by an
            // earlier one; Unity keeps PlayerPrefs on disk between play sessions.
            PlayerPrefs.DeleteAll();
            SceneManager.ResetScenes();
            Application.ResetState();
            Resetting?.Invoke();
            SynchronizationContext.SetSynchronizationContext(syncContext);
            syncContext.MainThread = Thread.CurrentThread;
        }

        // ---------------- Player loop ----------------

        /// <summary>Runs the given number of frames.</summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>Runs frames until at least the given game time has passed.</summary>
        public static void Wait(float seconds)
        {
            double until = Time.timeAsDouble + seconds - 1e-6;
            do Frame(); while (Time.timeAsDouble < until);
        }

        /// <summary>Runs frames until the condition holds or maxSeconds of game time pass; sleeps a little per frame
        /// so work done outside the loop (HTTP) can arrive. Returns whether the condition held.</summary>
        public static bool StepUntil(Func<bool> condition, float maxSeconds = 10f, int sleepMsPerFrame = 0)
        {
            double until = Time.timeAsDouble + maxSeconds;
            while (!condition())
            {
                if (Time.timeAsDouble >= until) return false;
                Frame();
                if (sleepMsPerFrame > 0) Thread.Sleep(sleepMsPerFrame);
            }
            return true;
        }

        static void Frame()
        {
            if (inStep) throw new InvalidOperationException("Engine.Step called from inside a frame");
            inStep = true;
            SynchronizationContext.SetSynchronizationContext(syncContext);
            syncContext.MainThread = Thread.CurrentThread;
            try
            {
                // Game time advances by the fixed FrameDeltaTime on every frame, whatever real
                // time the frame took; in Unity, a frame's delta time follows the real time that
                // passed.
                Time.BeginFrame(FrameDeltaTime);
                SceneManager.ProcessPending();
                EarlyUpdate?.Invoke();
                RunStarts();
                while (Time.NextFixedStep())
                {
                    fixedStepCount++;
                    RunStarts();
                    ForEachBehaviour("FixedUpdate");
                    FixedStep?.Invoke();
                    Coroutines.Run(Coroutines.Phase.Fixed);
                    Time.EndFixedStep();
                }
                RunStarts();
                ForEachBehaviour("Update");
                Coroutines.Run(Coroutines.Phase.Update);
                Coroutines.RunInvokes();
                RunTimedDestroys();
                syncContext.RunPending();
                PreLateUpdate?.Invoke();
                RunStarts();
                ForEachBehaviour("LateUpdate");
                Coroutines.Run(Coroutines.Phase.EndOfFrame);
                EndOfFrame?.Invoke();
                ProcessDestroyQueue();
            }
            finally { inStep = false; }
        }

        static void ForEachBehaviour(string message)
        {
            foreach (var b in behaviours.ToArray())
            {
                if (!b.m_Started || !b.m_EnabledState || b.m_Destroyed) continue;
                var m = Messages.Find(b.GetType(), message, 0);
                if (m != null) Messages.Invoke(b, m, Array.Empty<object>());
            }
        }

        static void RunStarts()
        {
            while (startQueue.Count > 0)
            {
                var batch = startQueue.ToArray();
                startQueue.Clear();
                foreach (var b in batch)
                {
                    if (b.m_Destroyed || b.m_Started || !b.m_EnabledState) continue;
                    b.m_Started = true;
                    Messages.Call(b, "Start");
                }
            }
        }

        // ---------------- Registry and life cycle ----------------

        internal static void RegisterGameObject(GameObject go)
        {
            gameObjects.Add(go);
            if (loadDepth > 0) pendingLoad.Add(go.transform);
        }

        internal static void AssetCreated(Object asset)
        {
            if (assets.Contains(asset)) return;
            assets.Add(asset);
            if (asset is ScriptableObject so)
            {
                if (loadDepth > 0) pendingLoad.Add(so);
                else AwakeAsset(so);
            }
        }

        static void AwakeAsset(ScriptableObject so)
        {
            if (so.m_Destroyed || so.m_Enabled) return;
            so.m_Enabled = true;
            Messages.Call(so, "Awake");
            if (!so.m_Destroyed) Messages.Call(so, "OnEnable");
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb.m_Sequence = ++sequence;
                InsertSorted(mb);
            }
            if (loadDepth > 0) { pendingLoad.Add(c); return; }
            if (c.gameObject.activeInHierarchy) Activate(c);
        }

        static readonly Dictionary<Type, int> orderCache = new Dictionary<Type, int>();
        internal static int ExecutionOrder(Type t)
        {
            if (!orderCache.TryGetValue(t, out int order))
            {
                var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
                orderCache[t] = order = attr?.order ?? 0;
            }
            return order;
        }
        static void InsertSorted(MonoBehaviour mb)
        {
            int order = ExecutionOrder(mb.GetType());
            int i = behaviours.Count;
            while (i > 0 && ExecutionOrder(behaviours[i - 1].GetType()) > order) i--;
            behaviours.Insert(i, mb);
        }

        /// <summary>Awake once, then OnEnable if enabled: what Unity does when a component's object becomes active.</summary>
        internal static void Activate(Component c)
        {
            if (c.m_Destroyed) return;
            if (loadDepth > 0) { if (!pendingLoad.Contains(c)) pendingLoad.Add(c); return; }
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                try { c.EngineAwake(); } catch (Exception e) { Debug.LogException(e, c); }
                if (c is MonoBehaviour) Messages.Call(c, "Awake");
                if (c.m_Destroyed || !c.gameObject.activeInHierarchy) return;
            }
            if (c is Behaviour b)
            {
                if (b.m_Enabled && !b.m_EnabledState) Enable(b);
            }
            else if (!c.m_EnabledState)
            {
                c.m_EnabledState = true;
                try { c.EngineEnable(); } catch (Exception e) { Debug.LogException(e, c); }
            }
        }

        static void Enable(Behaviour b)
        {
            b.m_EnabledState = true;
            try { b.EngineEnable(); } catch (Exception e) { Debug.LogException(e, b); }
            if (b is MonoBehaviour mb)
            {
                Messages.Call(mb, "OnEnable");
                if (!mb.m_Started && !startQueue.Contains(mb)) startQueue.Add(mb);
            }
        }

        static void Disable(Component c)
        {
            if (!c.m_EnabledState) return;
            c.m_EnabledState = false;
            if (c is MonoBehaviour) Messages.Call(c, "OnDisable");
            try { c.EngineDisable(); } catch (Exception e) { Debug.LogException(e, c); }
        }

        internal static void BehaviourEnabledChanged(Behaviour b)
        {
            if (b.m_Destroyed || b.gameObject == null || !b.gameObject.activeInHierarchy) return;
            if (b.m_Enabled)
            {
                if (loadDepth > 0 || !b.m_Awoken) { Activate(b); return; }
                if (!b.m_EnabledState) Enable(b);
            }
            else Disable(b);
        }

        /// <summary>Called when a GameObject's activeSelf or parent changed; was = its activeInHierarchy before.</summary>
        internal static void HierarchyActivationChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was == now) return;
            if (now)
            {
                foreach (var g in go.SelfAndDescendants(false).ToArray())
                    foreach (var c in g.components.ToArray())
                        if (g.activeInHierarchy) Activate(c);
            }
            else
            {
                foreach (var g in Subtree(go).ToArray())
                {
                    foreach (var c in g.components.ToArray()) Disable(c);
                    Coroutines.StopAllOn(g);
                }
            }
        }

        /// <summary>Hook for stand-ins that track parents (UI canvases, physics bodies).</summary>
        internal static event Action<Transform> TransformParentChanged;
        internal static void ParentChanged(Transform t) => TransformParentChanged?.Invoke(t);

        static IEnumerable<GameObject> Subtree(GameObject go)
        {
            yield return go;
            foreach (var ch in go.transform.m_Children.ToArray())
                foreach (var g in Subtree(ch.gameObject)) yield return g;
        }

        // ---------------- Load scopes ----------------

        /// <summary>
        /// Starts a load, as a scene or asset being loaded: objects created until the matching EndLoad get
        /// their fields filled first, then Awake and OnEnable run together at EndLoad.
        /// </summary>
        public static void BeginLoad() { loadDepth++; }

        public static bool IsLoading => loadDepth > 0;

        /// <summary>The objects created in the current load that have not been awoken yet.</summary>
        public static IReadOnlyList<Object> PendingObjects => pendingLoad.ToArray();

        public static void EndLoad()
        {
            if (loadDepth == 0) return;
            if (--loadDepth > 0) return;
            var pending = pendingLoad.ToArray();
            pendingLoad.Clear();
            foreach (var o in pending) if (o is ScriptableObject so) AwakeAsset(so);
            AfterDeserialize(pending);
            foreach (var o in pending)
            {
                if (o is Transform t && Object.IsAlive(t) && t.gameObject.activeInHierarchy)
                {
                    foreach (var c in t.gameObject.components.ToArray()) Activate(c);
                }
                else if (o is Component c && Object.IsAlive(c) && c.gameObject.activeInHierarchy) Activate(c);
            }
        }

        // ---------------- Destroy ----------------

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (t > 0) timedDestroys.Add((obj, Time.timeAsDouble + t));
            else if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        static void RunTimedDestroys()
        {
            foreach (var entry in timedDestroys.ToArray())
            {
                if (Time.timeAsDouble + 1e-9 < entry.at) continue;
                timedDestroys.Remove(entry);
                if (!destroyQueue.Contains(entry.obj)) destroyQueue.Add(entry.obj);
            }
        }

        static void ProcessDestroyQueue()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null || obj.m_Destroyed || obj.m_Destroying) return;
            obj.m_Destroying = true;
            switch (obj)
            {
                case GameObject go:
                    {
                        // As in Unity, OnDestroy runs while the object's components can still be found; they are gone after.
                        var all = Subtree(go).ToArray();
                        foreach (var g in all) g.m_Destroying = true;
                        foreach (var g in all) foreach (var c in g.components.ToArray()) Disable(c);
                        foreach (var g in all)
                        {
                            Coroutines.StopAllOn(g);
                            foreach (var c in g.components.ToArray()) CallOnDestroy(c);
                        }
                        foreach (var g in all) foreach (var c in g.components.ToArray()) MarkDestroyed(c);
                        var parent = go.transform.m_Parent;
                        if (parent != null) parent.m_Children.Remove(go.transform);
                        foreach (var g in all)
                        {
                            g.m_Destroyed = true;
                            gameObjects.Remove(g);
                        }
                        break;
                    }
                case Transform _:
                    obj.m_Destroying = false;
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    Disable(c);
                    CallOnDestroy(c);
                    MarkDestroyed(c);
                    c.gameObject?.components.Remove(c);
                    break;
                case ScriptableObject so:
                    if (so.m_Enabled) { so.m_Enabled = false; Messages.Call(so, "OnDisable"); }
                    Messages.Call(so, "OnDestroy");
                    so.m_Destroyed = true;
                    assets.Remove(so);
                    break;
                default:
                    obj.m_Destroyed = true;
                    assets.Remove(obj);
                    break;
            }
        }

        static void CallOnDestroy(Component c)
        {
            if (c.m_Destroyed || !c.m_Awoken) return;
            if (c is MonoBehaviour) Messages.Call(c, "OnDestroy");
            try { c.EngineDestroy(); } catch (Exception e) { Debug.LogException(e, c); }
        }

        static void MarkDestroyed(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                Coroutines.CancelInvoke(mb, null);
                mb.CancelDestroyToken();
                behaviours.Remove(mb);
                startQueue.Remove(mb);
            }
            c.m_Destroyed = true;
        }

        /// <summary>Destroys every object of the given scenes (scene unload).</summary>
        internal static void DestroyScene(SceneData scene)
        {
            foreach (var go in gameObjects.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null && go.m_Scene == scene) DestroyNow(go);
        }

        // ---------------- Helpers for stand-ins ----------------

        /// <summary>Concrete engine type used where an abstract one is required (RequireComponent, scene binding).</summary>
        public static Type ConcreteTypeFor(Type t)
        {
            if (!t.IsAbstract && !t.IsInterface) return t;
            if (concreteOverrides.TryGetValue(t, out var c)) return c;
            return t.Assembly.GetTypes()
                .Where(x => !x.IsAbstract && !x.IsGenericTypeDefinition && t.IsAssignableFrom(x))
                .OrderBy(x => Depth(x) - Depth(t)).ThenBy(x => x.Name, StringComparer.Ordinal)
                .FirstOrDefault() ?? t;
        }
        static int Depth(Type t) { int d = 0; for (; t != null; t = t.BaseType) d++; return d; }
        /// <summary>Which concrete type stands for an abstract engine type when one must be made.</summary>
        public static readonly Dictionary<Type, Type> concreteOverrides = new Dictionary<Type, Type>();

        static partial void DecoratePrimitive(GameObject go, PrimitiveType type);
        internal static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            DecoratePrimitive(go, type);
            return go;
        }
    }

    /// <summary>Runs posted continuations on the player loop, as Unity's synchronization context does.</summary>
    internal sealed class EngineSynchronizationContext : SynchronizationContext
    {
        readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();
        internal Thread MainThread;

        public override void Post(SendOrPostCallback d, object state) { lock (queue) queue.Enqueue((d, state)); }
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == MainThread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }
        public override SynchronizationContext CreateCopy() => this;
        internal void Clear() { lock (queue) queue.Clear(); }
        internal void RunPending()
        {
            int n;
            lock (queue) n = queue.Count;
            for (int i = 0; i < n; i++)
            {
                (SendOrPostCallback d, object s) item;
                lock (queue) { if (queue.Count == 0) break; item = queue.Dequeue(); }
                try { item.d(item.s); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
