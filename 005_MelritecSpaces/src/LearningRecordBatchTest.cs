using System.Collections;
using System.Text;
using Melritec.Spaces;
using TMPro;
using UnityEngine;

/// <summary>
/// On-device stress test for learning-record batching.
///
/// This harness drives learning records through the shared LearningRecordCache single-record API
/// (SetCompleted / SetScore / SetCustomX / Get / DeleteKey). The cache then auto-flushes the writes
/// through the PushBatchDelegate / LoadAllDelegate bridge installed by LearningRecordStore.
///
/// Three buttons, each issuing `recordCount` requests with an optional delay between them:
///   - Submit : write `recordCount` learning records under keys keyPrefix0..N-1 (cache -> backend)
///   - Fetch  : reload the cache from the backend, then read each key back
///   - Delete : remove the same `recordCount` keys via the cache's delete (cache -> backend)
///
/// Requirements:
///   - LearningRecordCache.PushBatchDelegate, LoadAllDelegate and DeleteKeyDelegate must be installed
///     (by LearningRecordStore) before any operation is run.
///   - locationIdentifier is optional. If it is empty the harness uses the location the cache is
///     currently loaded for (LearningRecordCache.CurrentLocationIdentifier). If it is set to a different
///     location, the cache is Preloaded for it first (this switches the cache's active content).
///
/// The run log is written into the TMP_InputField `logField`.
/// </summary>
public class LearningRecordBatchTest : MonoBehaviour
{
    /// <summary>
    /// Headers and tooltips only affect the inspector layout.
    /// </summary>
    [Header("Output")]
    [Tooltip("Multiline (ideally read-only) TMP_InputField that the run log is written into.")]
    public TMP_InputField logField;
    [Tooltip("Clear the log automatically at the start of each run.")]
    public bool clearLogOnRun = false;

    [Header("Target")]
    [Tooltip("Location / workspace identifier the records are stored under.\n" +
             "Leave empty to use whatever the cache is currently loaded for (LearningRecordCache.CurrentLocationIdentifier, set by the room you are in).\n" +
             "If set and different, the cache is Preloaded for it first (this switches the cache's active content).")]
    public string locationIdentifier = "";

    [Header("Batch settings")]
    [Tooltip("How many records to submit / fetch / delete per run.")]
    public int recordCount = 10;
    [Tooltip("Key prefix. Records are keyed <prefix>0 .. <prefix>(count-1).")]
    public string keyPrefix = "batch_test_";
    [Tooltip("Delay between each write/delete, in seconds. Set to 0 to fire as fast as possible.\n" +
             "(Fetch is a single bulk reload, so this does not apply there.)")]
    public float delaySeconds = 0.5f;

    [Tooltip("Safety net: give up waiting on a cache preload/reload after this many seconds. " +
             "The platform layer sets no request timeout, so without this a hung load would lock the harness.")]
    public float maxWaitSeconds = 15f;

    readonly StringBuilder log = new StringBuilder();
    /// <summary>
    /// Every routine sets this as its first step. StartCoroutine runs up to the first yield at
    /// once, so a second click in the same frame is already rejected.
    /// </summary>
    bool busy;

    // --- Buttons ---------------------------------------------------------

    public void Submit() { RunIfFree(SubmitRoutine()); }
    public void Fetch() { RunIfFree(FetchRoutine()); }
    public void DeleteTestRecords() { RunIfFree(DeleteRoutine()); }

    public void ClearLog()
    {
        log.Clear();
        WriteLog();
    }

    // --- Routines --------------------------------------------------------

    IEnumerator SubmitRoutine()
    {
        // The finally also clears busy after the early yield break when no target is found.
        busy = true;
        try
        {
            string target = BeginRun("SUBMIT");
            // A missing target aborts the run after the error is logged.
            if (target == null) yield break;

            // No forced reload: writes go into whatever the cache holds for target, after a
            // Preload if it was on another location.
            yield return EnsureLocation(target, false);

            for (int i = 0; i < recordCount; i++)
            {
                string key = keyPrefix + i;
                LearningRecordCache.SetCompleted(key, true);
                // Score i out of recordCount. With recordCount 10, key batch_test_3 gets score
                // 3/10, custom_bool false, custom_int 3 and custom_float 4.5.
                LearningRecordCache.SetScore(key, i, recordCount);
                LearningRecordCache.SetCustomBool(key, i % 2 == 0);
                LearningRecordCache.SetCustomInt(key, i);
                LearningRecordCache.SetCustomFloat(key, i * 1.5f);
                LearningRecordCache.SetCustomString(key, "batch test #" + i);
                Append(string.Format("[{0}/{1}] written to cache  key={2}", i + 1, recordCount, key));
                // The returned value is null when there is no delay, and yield return null still
                // waits one frame. Each record therefore takes at least a frame.
                yield return BetweenRequests(i);
            }

            Append(string.Format("=== SUBMIT DONE: wrote {0} record(s) into the cache (debounced). The cache auto-flushes them to the backend within a few seconds; then click Fetch to verify. ===", recordCount));
        }
        finally
        {
            busy = false;
        }
    }

    IEnumerator FetchRoutine()
    {
        busy = true;
        try
        {
            string target = BeginRun("FETCH");
            if (target == null) yield break;

            // Always reload so the list reflects the backend, not a stale cache.
            yield return EnsureLocation(target, true);

            int found = 0;
            for (int i = 0; i < recordCount; i++)
            {
                string key = keyPrefix + i;
                // After the reload, null means the key is absent from what the backend returned.
                LearningRecord rec = LearningRecordCache.Get(key);
                if (rec != null)
                {
                    found++;
                    Append(string.Format("[{0}/{1}] OK    key={2}  (score={3}, completed={4}, custom_string=\"{5}\")",
                                         i + 1, recordCount, key, rec.score, rec.completed, rec.custom_string));
                }
                else
                {
                    Append(string.Format("[{0}/{1}] MISS  key={2}  (not on backend)",
                                         i + 1, recordCount, key));
                }
            }

            Append(string.Format("=== FETCH DONE: {0}/{1} found on backend -> {2} ===",
                                 found, recordCount,
                                 found == recordCount ? "ALL OK" : "SOME MISSING"));
        }
        finally
        {
            busy = false;
        }
    }

    IEnumerator DeleteRoutine()
    {
        busy = true;
        try
        {
            string target = BeginRun("DELETE");
            if (target == null) yield break;

            // Deletes also go through the cache, so only a location switch needs a load first.
            yield return EnsureLocation(target, false);

            for (int i = 0; i < recordCount; i++)
            {
                string key = keyPrefix + i;
                LearningRecordCache.DeleteKey(key);
                Append(string.Format("[{0}/{1}] delete issued  key={2}", i + 1, recordCount, key));
                yield return BetweenRequests(i);
            }

            Append(string.Format("=== DELETE DONE: issued {0} delete(s) via the cache (fire-and-forget). Click Fetch to verify they are gone (expect 0 found). ===", recordCount));
        }
        finally
        {
            busy = false;
        }
    }

    // --- Helpers ---------------------------------------------------------

    void RunIfFree(IEnumerator routine)
    {
        // Refused runs only log a message and never queue.
        if (busy)
        {
            Append("A learning-record operation is already running. Please wait for it to finish.");
            return;
        }

        // The cache must be bridged to the backend before any operation.
        if (!IsCacheBridged())
        {
            if (clearLogOnRun) log.Clear();
            Append("ERROR: LearningRecordCache is not bridged to the backend. Make sure a LearningRecordStore exists in the scene (it wires the cache during the normal app boot).");
            return;
        }

        StartCoroutine(routine);
    }

    static bool IsCacheBridged()
    {
        // DeleteAllDelegate is not required because the harness only deletes single keys.
        return LearningRecordCache.PushBatchDelegate != null
            && LearningRecordCache.LoadAllDelegate != null
            && LearningRecordCache.DeleteKeyDelegate != null;
    }

    /// <summary>Common run prologue: clears the log if asked, logs the header and resolves the target.
    /// The target is the configured <see cref="locationIdentifier"/>, or, if that is empty, the location
    /// the cache is currently loaded for (<see cref="LearningRecordCache.CurrentLocationIdentifier"/>).
    /// Null is returned only when neither is available.</summary>
    string BeginRun(string op)
    {
        if (clearLogOnRun) log.Clear();

        string target = ResolveLocation();
        // Logged before validation, so an unresolved target shows as '' in the header.
        Append(string.Format("=== {0} {1} record(s) @ '{2}' (delay {3}s) ===", op, recordCount, target, delaySeconds));

        if (string.IsNullOrEmpty(target))
        {
            Append("ERROR: No location set. Either set 'Location Identifier' in the inspector, or run this while in a content/workspace so the cache has a current location.");
            return null;
        }
        return target;
    }

    string ResolveLocation()
    {
        if (!string.IsNullOrEmpty(locationIdentifier)) return locationIdentifier;
        return LearningRecordCache.CurrentLocationIdentifier;
    }

    /// <summary>Makes sure the cache is loaded for <paramref name="target"/>. Preloads when the cache is
    /// for a different location (this switches the cache's active content); otherwise reloads when
    /// <paramref name="forceFresh"/> is true. No-ops if the cache is already on the target and not
    /// forcing a reload.</summary>
    IEnumerator EnsureLocation(string target, bool forceFresh)
    {
        // Plain string comparison, so a null current location and an empty target also count as a
        // switch.
        bool switching = LearningRecordCache.CurrentLocationIdentifier != target;
        if (!switching && !forceFresh) yield break;

        bool done = false;
        if (switching)
        {
            Append("Preloading cache for '" + target + "' (this sets the cache's active content)...");
            LearningRecordCache.Preload(target, () => done = true);
        }
        else
        {
            Append("Reloading cache from backend for '" + target + "'...");
            LearningRecordCache.Reload(() => done = true);
        }

        // Uses real time so the wait still ends when Time.timeScale is 0.
        float start = Time.realtimeSinceStartup;
        while (!done && Time.realtimeSinceStartup - start < maxWaitSeconds)
            yield return null;

        // After a timeout the run continues. A later completion only sets the local flag, which is
        // no longer read.
        if (!done)
            Append("WARNING: cache load timed out after " + maxWaitSeconds + "s; proceeding with whatever is loaded.");
    }

    // Pacing delay between requests (skipped on the last so the command finishes promptly).
    WaitForSeconds BetweenRequests(int index)
    {
        // The last request gets no delay. With recordCount 3 and delay 0.5 s, waits follow records
        // 0 and 1 only, so the run takes 1 s in total.
        if (delaySeconds > 0f && index < recordCount - 1)
            return new WaitForSeconds(delaySeconds);
        return null;
    }

    void Append(string line)
    {
        log.AppendLine(line);
        WriteLog();
        // Every line is also mirrored to the Unity Console with a prefix.
        Debug.Log("[LearningRecordBatchTest] " + line);
    }

    void WriteLog()
    {
        // The log field is optional. Without it, output goes only to the Console.
        if (logField != null) logField.text = log.ToString();
    }
}
