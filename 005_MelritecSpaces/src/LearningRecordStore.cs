using System;
using System.Collections.Generic;
using Melritec.Spaces;
using Melritec.Spaces.Platform;
using UnityEngine;

/// <summary>
/// Wires the SDK's learning-record functionality to the backend.
///
/// On Start it installs delegates that route the SDK's learning-record calls to
/// SpacesPlatformClient, and it drives the LearningRecordCache lifecycle.
/// </summary>
public class LearningRecordStore : MonoBehaviour
{
    /// <summary>
    /// The delegates are static and set in Start, not Awake. Code that uses the cache before this
    /// Start runs finds them unset, and a second store overwrites the first one's delegates.
    /// </summary>
    private void Start()
    {
        // Route the SDK's learning-record look-up to the platform client.
        SpacesLearningRecordHelper.FetchAllLearningRecordsDelegate = FetchAllLearningRecordsDelegate;

        // Bridge the LearningRecordCache statics to the platform client.
        LearningRecordCache.LoadAllDelegate =
            delegate (string location, Action<LearningRecord[]> onDone, Action<string> onFail)
            {
                LoadAll(location, onDone, onFail);
            };
        LearningRecordCache.PushBatchDelegate =
            delegate (string location, List<LearningRecord> batch)
            {
                PushBatch(location, batch);
            };
        LearningRecordCache.DeleteKeyDelegate =
            delegate (string location, string key)
            {
                // An empty location skips the delete without notice. The null handlers mean
                // neither success nor failure is reported back.
                if (!string.IsNullOrEmpty(location))
                    SpacesPlatformClient.instance.DeleteLearningRecords(null, null, location, key);
            };
        LearningRecordCache.DeleteAllDelegate =
            delegate (string location)
            {
                if (!string.IsNullOrEmpty(location))
                    SpacesPlatformClient.instance.DeleteLearningRecords(null, null, location, null);
            };
    }

    private void Update()
    {
        // The static cache is ticked from here every frame while this component is enabled.
        LearningRecordCache.Tick();
    }

    /// <summary>
    /// Push outstanding batched writes before the app quits so learning records are not lost.
    /// </summary>
    private void OnApplicationQuit()
    {
        LearningRecordCache.Flush();
    }

    /// <summary>Push outstanding batched writes when the app is paused so they are not stranded in the local cache.</summary>
    private void OnApplicationPause(bool pauseStatus)
    {
        // pauseStatus is false when the app resumes, and that call does nothing.
        if (pauseStatus)
            LearningRecordCache.Flush();
    }

    public void OnDestroy()
    {
    }

    /// <summary>Debug: right-click this component (or use its inspector menu) to push any pending learning-record writes to the backend now.</summary>
    [ContextMenu("Flush Learning Record Cache")]
    public void FlushCache()
    {
        Debug.Log("LearningRecordStore: flushing learning record cache (pushing pending writes to the backend).");
        LearningRecordCache.Flush();
    }

    /// <summary>Debug: right-click this component (or use its inspector menu) to re-download all learning records for the current location from the backend into the cache.</summary>
    [ContextMenu("Reload Learning Record Cache")]
    public void ReloadCache()
    {
        Debug.Log("LearningRecordStore: reloading learning record cache for '" + LearningRecordCache.CurrentLocationIdentifier + "' from the backend.");
        LearningRecordCache.Reload(() => Debug.Log("LearningRecordStore: learning record cache reloaded."));
    }

    /// <summary>
    /// If this is not a content room or workspace, the callback receives null;
    /// otherwise learning records for the current location are fetched from the backend.
    /// </summary>
    public void FetchAllLearningRecordsDelegate(Action<LearningRecord[]> callback)
    {
        RoomController.RoomInviteInfo currentRoomInfo = RoomController.instance.GetCurrentRoomInfo();
        // Null room info means the player is outside a content room or workspace. The callback
        // gets null, the same value an empty fetch result maps to.
        if (currentRoomInfo == null)
        {
            Debug.LogWarning("Cannot fetch LearningRecords: not currently in a content room or workspace.");
            callback?.Invoke(null);
            return;
        }

        Debug.Log("Fetching LearningRecord for Location: " + currentRoomInfo.identifier);
        SpacesPlatformClient.instance.GetLearningRecord(
            delegate (SpacesPlatformClient.ApiMessage msg)
            {
                callback.Invoke(IntToExt(msg.learning_records));
            },
            null,
            currentRoomInfo.identifier);
    }

    /// <summary>Bridge target for LearningRecordCache.LoadAllDelegate: download all learning records for a location.</summary>
    private void LoadAll(string location, Action<LearningRecord[]> onDone, Action<string> onFail)
    {
        // An empty location completes through onDone with null rather than onFail, so callers see
        // it as "no records".
        if (string.IsNullOrEmpty(location)) { onDone?.Invoke(null); return; }
        SpacesPlatformClient.instance.GetLearningRecord(
            delegate (SpacesPlatformClient.ApiMessage msg)
            {
                // IntToExt turns an empty result into null, so onDone(null) means "no records"
                // whichever way it arose.
                onDone.Invoke(IntToExt(msg.learning_records));
            },
            delegate (string err)
            {
                onFail?.Invoke(err);
            },
            location);
    }

    /// <summary>Bridge target for LearningRecordCache.PushBatchDelegate: send each changed learning
    /// record of the batch to the backend.</summary>
    private void PushBatch(string location, List<LearningRecord> batch)
    {
        // Sends one CreateOrUpdate request per record in batch order, with no success or error
        // handlers attached.
        if (string.IsNullOrEmpty(location) || batch == null) return;
        foreach (LearningRecord record in batch)
            SpacesPlatformClient.instance.CreateOrUpdateLearningRecord(null, null, location, record);
    }

    /// <summary>Map a backend record (platform DTO) to the cached SDK record.</summary>
    private LearningRecord IntToExt(SpacesPlatformClient.LearningRecord record)
    {
        // A null element maps to null, so the array keeps its slot.
        if (record == null) return null;
        return new LearningRecord
        {
            key = record.key,
            score = record.score,
            max_score = record.max_score,
            completed = record.completed,
            custom_bool = record.custom_bool,
            custom_int = record.custom_int,
            custom_float = record.custom_float,
            custom_string = record.custom_string
        };
    }

    /// <summary>Map an array of backend records; null for an empty or missing result.</summary>
    private LearningRecord[] IntToExt(SpacesPlatformClient.LearningRecord[] records)
    {
        // Both null and zero-length map to null rather than an empty array, so consumers must
        // treat null as "no records". Three records map to three slots at the same indices.
        if (records == null || records.Length == 0) return null;
        LearningRecord[] list = new LearningRecord[records.Length];
        for (int i = 0; i < records.Length; i++)
            list[i] = IntToExt(records[i]);
        return list;
    }
}
