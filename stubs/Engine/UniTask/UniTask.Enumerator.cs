// Stand-in for UniTask's awaiting of a coroutine (IEnumerator): it runs as a coroutine on the player loop, and the await ends with it.
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public static partial class UniTaskExtensions
    {
        public static UniTask.Awaiter GetAwaiter(this IEnumerator enumerator) => ToUniTask(enumerator).GetAwaiter();

        public static UniTask ToUniTask(this IEnumerator enumerator)
        {
            var tcs = new TaskCompletionSource<bool>();
            var runner = new GameObject("UniTask coroutine") { hideFlags = HideFlags.HideAndDontSave }.AddComponent<CoroutineRunner>();
            runner.StartCoroutine(Run(enumerator, tcs, runner.gameObject));
            return new UniTask(tcs.Task);
        }

        static IEnumerator Run(IEnumerator enumerator, TaskCompletionSource<bool> tcs, GameObject runner)
        {
            yield return enumerator;
            tcs.TrySetResult(true);
            Object.Destroy(runner);
        }

        sealed class CoroutineRunner : MonoBehaviour { }
    }
}
