// Stand-in for Unity's coroutines, yield instructions and Invoke: run by the engine's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_WaitUntil = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0) m_WaitUntil = Time.realtimeSinceStartupAsDouble + waitTime;
                bool wait = Time.realtimeSinceStartupAsDouble < m_WaitUntil;
                if (!wait) m_WaitUntil = -1;
                return wait;
            }
        }
        public override void Reset() { m_WaitUntil = -1; }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        internal bool m_IsDone;
        internal float m_Progress;
        Action<AsyncOperation> m_Completed;
        public bool isDone => m_IsDone;
        public float progress => m_IsDone ? 1f : m_Progress;
        public int priority { get; set; }
        /// <summary>
        /// Stored only in this stub, since isDone and progress ignore it; in Unity, false holds a
        /// scene load at progress 0.9 and keeps isDone false until it is set back to true.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (m_IsDone) value(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }
        /// <summary>Marks the operation done and raises completed (called by the stand-in that runs it).</summary>
        internal void Complete()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            m_Progress = 1f;
            var c = m_Completed; m_Completed = null;
            c?.Invoke(this);
        }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal IEnumerator m_Routine;
        internal string m_MethodName;
        internal object m_Wait;
        internal int m_WaitFrame;
        internal long m_WaitFixedStep;
        internal double m_ResumeAt;
        internal bool m_Done;
        internal bool m_Waiting;
    }

    internal static class Coroutines
    {
        internal enum Phase { Fixed, Update, EndOfFrame }
        internal static readonly List<Coroutine> running = new List<Coroutine>();

        sealed class InvokeEntry { public MonoBehaviour owner; public string method; public double at; public float repeat; }
        static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();

        public static void Reset() { running.Clear(); invokes.Clear(); }

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!Object.IsAlive(owner) || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner?.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { m_Owner = owner, m_Routine = routine, m_MethodName = methodName };
            c.m_Stack.Push(routine);
            running.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            c.m_Waiting = false;
            c.m_Wait = null;
            while (!c.m_Done)
            {
                var top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, c.m_Owner); Finish(c); return; }
                if (c.m_Done) return;
                if (!more)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { c.m_Stack.Push(nested); continue; }
                if (y is Coroutine other && other.m_Done) continue;
                c.m_Wait = y;
                c.m_Waiting = true;
                c.m_WaitFrame = Time.frameCount;
                c.m_WaitFixedStep = Engine.fixedStepCount;
                if (y is WaitForSeconds ws) c.m_ResumeAt = Time.timeAsDouble + ws.m_Seconds;
                return;
            }
        }

        static void Finish(Coroutine c)
        {
            if (c.m_Done) return;
            c.m_Done = true;
            running.Remove(c);
            foreach (var w in running.ToArray())
                if (!w.m_Done && w.m_Waiting && ReferenceEquals(w.m_Wait, c)) Advance(w);
        }

        static bool Ready(Coroutine c, Phase phase)
        {
            switch (c.m_Wait)
            {
                case WaitForFixedUpdate _: return phase == Phase.Fixed && Engine.fixedStepCount > c.m_WaitFixedStep;
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case WaitForSeconds _: return phase == Phase.Update && Time.frameCount > c.m_WaitFrame && Time.timeAsDouble >= c.m_ResumeAt - 1e-9;
                case Coroutine other: return other.m_Done;
                case AsyncOperation op: return phase == Phase.Update && op.isDone;
                default: return phase == Phase.Update && Time.frameCount > c.m_WaitFrame;
            }
        }

        public static void Run(Phase phase)
        {
            foreach (var c in running.ToArray())
            {
                if (c.m_Done || !c.m_Waiting) continue;
                if (!Object.IsAlive(c.m_Owner) || !c.m_Owner.gameObject.activeInHierarchy) { Finish(c); continue; }
                if (Ready(c, phase)) Advance(c);
            }
        }

        public static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in running.ToArray()) if (c.m_Owner == owner && ReferenceEquals(c.m_Routine, routine)) Finish(c);
        }
        public static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && routine.m_Owner == owner) Finish(routine);
        }
        public static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (var c in running.ToArray()) if (c.m_Owner == owner && c.m_MethodName == methodName) Finish(c);
        }
        public static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in running.ToArray()) if (ReferenceEquals(c.m_Owner, owner)) Finish(c);
        }
        public static void StopAllOn(GameObject go)
        {
            foreach (var c in running.ToArray()) if (c.m_Owner != null && ReferenceEquals(c.m_Owner.m_GameObject, go)) Finish(c);
        }

        public static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            if (Messages.Find(owner.GetType(), method, 0) == null)
            {
                Debug.LogError($"Trying to Invoke method: {owner.GetType().Name}.{method} couldn't be called.");
                return;
            }
            invokes.Add(new InvokeEntry { owner = owner, method = method, at = Time.timeAsDouble + Math.Max(0, time), repeat = repeat });
        }
        public static void CancelInvoke(MonoBehaviour owner, string method) => invokes.RemoveAll(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));
        public static bool IsInvoking(MonoBehaviour owner, string method) => invokes.Exists(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));

        public static void RunInvokes()
        {
            foreach (var i in invokes.ToArray())
            {
                if (!invokes.Contains(i)) continue;
                if (!Object.IsAlive(i.owner)) { invokes.Remove(i); continue; }
                if (Time.timeAsDouble + 1e-9 < i.at) continue;
                if (i.repeat > 0) i.at += i.repeat; else invokes.Remove(i);
                if (i.owner.gameObject.activeInHierarchy) Messages.Call(i.owner, i.method);
            }
        }
    }
}
