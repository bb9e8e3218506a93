// Stand-in for UniTask (Cysharp.Threading.Tasks): a thin wrapper over Task whose waits run on the player loop and whose continuations resume there.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum DelayType { DeltaTime = 0, UnscaledDeltaTime = 1, Realtime = 2 }
    public enum PlayerLoopTiming { Update = 5, LateUpdate = 9 }

    [AsyncMethodBuilder(typeof(CompilerServices.AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        internal readonly Task task;
        public UniTask(Task task) { this.task = task; }
        internal Task AsTask() => task ?? Task.CompletedTask;

        public Awaiter GetAwaiter() => new Awaiter(AsTask());
        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly TaskAwaiter awaiter;
            public Awaiter(Task task) { awaiter = task.GetAwaiter(); }
            public bool IsCompleted => awaiter.IsCompleted;
            public void GetResult() => awaiter.GetResult();
            public void OnCompleted(Action continuation) => awaiter.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => awaiter.UnsafeOnCompleted(continuation);
        }

        public static UniTask CompletedTask => new UniTask(Task.CompletedTask);
        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(Task.FromResult(value));

        /// <summary>Completes on the first frame at which the game time has advanced by the delay.</summary>
        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            // Unlike UniTask, which schedules the wait at the given PlayerLoopTiming, this stub
            // ignores delayTiming. Every wait here is polled in the single EarlyUpdate hook, and
            // it finishes on the first poll at which the clock has reached the deadline.
            double until = (ignoreTimeScale ? Time.unscaledTimeAsDouble : Time.timeAsDouble) + millisecondsDelay / 1000.0;
            return Loop.Wait(() => (ignoreTimeScale ? Time.unscaledTimeAsDouble : Time.timeAsDouble) >= until - 1e-9, cancellationToken);
        }
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => Delay((int)delayTimeSpan.TotalMilliseconds, ignoreTimeScale, delayTiming, cancellationToken);
        public static UniTask WaitForSeconds(float duration, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => Delay((int)(duration * 1000), ignoreTimeScale, delayTiming, cancellationToken);
        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => Loop.Wait(predicate, cancellationToken);
        public static UniTask WaitWhile(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => Loop.Wait(() => !predicate(), cancellationToken);
        public static UniTask Yield(PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            int frame = Time.frameCount;
            // This waits for Time.frameCount to advance, so Yield always resumes on a later frame,
            // the same as NextFrame. UniTask's Yield can resume later within the same frame.
            return Loop.Wait(() => Time.frameCount > frame, cancellationToken);
        }
        public static UniTask NextFrame(PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) => Yield(timing, cancellationToken);

        /// <summary>
        /// Unlike UniTask, where configureAwait chooses the thread the await resumes on, this stub
        /// never reads configureAwait.
        /// </summary>
        public static UniTask RunOnThreadPool(Action action, bool configureAwait = true, CancellationToken cancellationToken = default)
            => Resume(Loop.Track(Task.Run(action, cancellationToken)));
        public static UniTask<T> RunOnThreadPool<T>(Func<T> func, bool configureAwait = true, CancellationToken cancellationToken = default)
            => Resume(Loop.Track(Task.Run(func, cancellationToken)));
        public static UniTask WhenAll(params UniTask[] tasks) => new UniTask(Task.WhenAll(Array.ConvertAll(tasks, t => t.AsTask())));

        /// <summary>A thread-pool task whose awaiters resume on the player loop (UniTask's configureAwait).</summary>
        static async UniTask Resume(Task t) { await t; }
        static async UniTask<T> Resume<T>(Task<T> t) => await t;

        public void Forget() => Loop.Forget(AsTask());
        public IEnumerator ToCoroutine() => Loop.ToCoroutine(AsTask());
    }

    [AsyncMethodBuilder(typeof(CompilerServices.AsyncUniTaskMethodBuilder<>))]
    public readonly partial struct UniTask<T>
    {
        internal readonly Task<T> task;
        public UniTask(Task<T> task) { this.task = task; }
        public UniTask(T result) { task = Task.FromResult(result); }
        internal Task<T> AsTask() => task ?? Task.FromResult(default(T));

        public Awaiter GetAwaiter() => new Awaiter(AsTask());
        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly TaskAwaiter<T> awaiter;
            public Awaiter(Task<T> task) { awaiter = task.GetAwaiter(); }
            public bool IsCompleted => awaiter.IsCompleted;
            public T GetResult() => awaiter.GetResult();
            public void OnCompleted(Action continuation) => awaiter.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => awaiter.UnsafeOnCompleted(continuation);
        }

        public void Forget() => Loop.Forget(AsTask());
        public IEnumerator ToCoroutine() => Loop.ToCoroutine(AsTask());
        public IEnumerator ToCoroutine(Action<T> resultHandler) => Loop.ToCoroutine(AsTask(), resultHandler);
        public static implicit operator UniTask(UniTask<T> t) => new UniTask(t.AsTask());
    }

    public static partial class UniTaskExtensions
    {
        public static UniTask AsUniTask(this Task task) => new UniTask(task);
        public static UniTask<T> AsUniTask<T>(this Task<T> task) => new UniTask<T>(task);
        public static Task AsTask(this UniTask task) => task.AsTask();
        public static Task<T> AsTask<T>(this UniTask<T> task) => task.AsTask();
        public static void Forget(this Task task) => Loop.Forget(task);
        /// <summary>Runs the action with the result, on the player loop.</summary>
        public static async UniTask ContinueWith<T>(this UniTask<T> task, Action<T> continuationFunction) => continuationFunction(await task);
        public static async UniTask<TR> ContinueWith<T, TR>(this UniTask<T> task, Func<T, TR> continuationFunction) => continuationFunction(await task);
        public static async UniTask ContinueWith(this UniTask task, Action continuationFunction) { await task; continuationFunction(); }
        /// <summary>await on an engine AsyncOperation (a web request, a scene load): resumes once it is done.</summary>
        public static UniTask.Awaiter GetAwaiter(this AsyncOperation operation) => Loop.Wait(() => operation.isDone, default).GetAwaiter();
        /// <summary>
        /// Unlike UniTask, which reports the operation's progress to progress, this stub never
        /// reports to it and also ignores timing.
        /// </summary>
        public static UniTask ToUniTask(this AsyncOperation operation, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => Loop.Wait(() => operation.isDone, cancellationToken);
        public static UniTask WithCancellation(this AsyncOperation operation, CancellationToken cancellationToken) => Loop.Wait(() => operation.isDone, cancellationToken);
    }

    /// <summary>The waits UniTask runs on the player loop, checked once per frame.</summary>
    internal static class Loop
    {
        static readonly List<(Func<bool> done, TaskCompletionSource<bool> tcs, CancellationToken ct)> waits = new List<(Func<bool>, TaskCompletionSource<bool>, CancellationToken)>();

        static Loop()
        {
            Engine.EarlyUpdate += Poll;
            Engine.Resetting += () => { waits.Clear(); lock (pool) pool.Clear(); };
        }

        public static UniTask Wait(Func<bool> done, CancellationToken ct)
        {
            var tcs = new TaskCompletionSource<bool>();
            waits.Add((done, tcs, ct));
            return new UniTask(tcs.Task);
        }

        static readonly List<Task> pool = new List<Task>();

        /// <summary>Thread-pool work: while some runs, each frame waits a little for it (as it takes real time, like a dialog).</summary>
        public static T Track<T>(T task) where T : Task { lock (pool) pool.Add(task); return task; }

        static void Poll()
        {
            Task[] running;
            lock (pool) { pool.RemoveAll(t => t.IsCompleted); running = pool.ToArray(); }
            // While thread-pool work is tracked, each frame blocks the calling thread for up to 50
            // ms waiting for it. UniTask does not block the player loop like this.
            if (running.Length > 0) Task.WaitAny(running, 50);
            foreach (var w in waits.ToArray())
            {
                bool finished;
                if (w.ct.IsCancellationRequested) { waits.Remove(w); w.tcs.TrySetCanceled(w.ct); continue; }
                try { finished = w.done(); }
                catch (Exception e) { waits.Remove(w); w.tcs.TrySetException(e); continue; }
                if (finished) { waits.Remove(w); w.tcs.TrySetResult(true); }
            }
        }

        /// <summary>Fire and forget: an exception is logged, as UniTask reports unobserved ones.</summary>
        public static void Forget(Task task)
        {
            task.ContinueWith(t => { if (t.IsFaulted) Debug.LogException(t.Exception.InnerException ?? t.Exception); },
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        public static IEnumerator ToCoroutine(Task task)
        {
            while (!task.IsCompleted) yield return null;
            if (task.IsFaulted) Debug.LogException(task.Exception.InnerException ?? task.Exception);
        }
        public static IEnumerator ToCoroutine<T>(Task<T> task, Action<T> resultHandler)
        {
            while (!task.IsCompleted) yield return null;
            if (task.IsFaulted) Debug.LogException(task.Exception.InnerException ?? task.Exception);
            else resultHandler?.Invoke(task.Result);
        }
    }
}

namespace Cysharp.Threading.Tasks.CompilerServices
{
    public struct AsyncUniTaskMethodBuilder
    {
        AsyncTaskMethodBuilder inner;
        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { inner = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(inner.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => inner.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => inner.SetStateMachine(stateMachine);
        public void SetResult() => inner.SetResult();
        public void SetException(Exception exception) => inner.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        AsyncTaskMethodBuilder<T> inner;
        public static AsyncUniTaskMethodBuilder<T> Create() => new AsyncUniTaskMethodBuilder<T> { inner = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(inner.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => inner.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => inner.SetStateMachine(stateMachine);
        public void SetResult(T result) => inner.SetResult(result);
        public void SetException(Exception exception) => inner.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }
}
