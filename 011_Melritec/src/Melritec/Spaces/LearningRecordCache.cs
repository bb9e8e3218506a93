using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces
{
	/// <summary>
	/// Client-side cache of the current user's LearningRecords for the currently
	/// loaded content Location.
	///
	/// Why this exists:
	///   - So gameplay-frequency reads (progress bars, checkbox rendering, dynamic
	///     content) don't hammer the Visor REST API with per-user GETs.
	///   - So mutations feel instant -- we update the local cache immediately and
	///     submit to Visor in the background.
	///
	/// Lifetime: the cache is keyed by contentIdentifier (content location id).
	/// When that changes, the cache is wiped.
	///
	/// Threading: all methods must be called from the Unity main thread. The backend
	/// bridge is responsible for marshalling async Visor responses back onto the
	/// main thread before invoking the callbacks handed out here.
	///
	/// Setup: the backend bridge must assign LoadAllDelegate once at
	/// initialization so Preload/Reload can fetch from Visor. Without it, Preload
	/// simply resolves immediately (useful for offline or editor testing).
	/// </summary>
	public static class LearningRecordCache
	{
		/// <summary>
		/// Delegate wired by the backend bridge: fetch all records for the
		/// given content location, invoke onSuccess with the list or onError with a
		/// human-readable message.
		/// </summary>
		public static Action<string, Action<LearningRecord[]>, Action<string>>
			LoadAllDelegate;

		/// <summary>
		/// Delegate wired by the backend bridge: push a small batch of dirty records
		/// to Visor. Receives the current location id and the batch.
		/// Fire-and-forget from the cache's perspective -- the cache doesn't block
		/// gameplay on responses.
		/// </summary>
		public static Action<string, List<LearningRecord>> PushBatchDelegate;

		/// <summary>
		/// Delegate wired by the backend bridge: delete a single record from Visor by
		/// its key. Receives the current location id and the key. Fire & forget.
		/// </summary>
		public static Action<string, string> DeleteKeyDelegate;

		/// <summary>
		/// Delegate wired by the backend bridge: delete all records for the current
		/// user in the given content location. Fire & forget.
		/// </summary>
		public static Action<string> DeleteAllDelegate;

		/// <summary>
		/// Keyed by record key; holds both records fetched from the server and records created
		/// locally by a write.
		/// </summary>
		private static readonly Dictionary<string, LearningRecord> _records
			= new Dictionary<string, LearningRecord>();

		/// <summary>
		/// Keys changed locally but not yet pushed. A key appears once no matter how many times it
		/// was written, so a batch carries only its latest state.
		/// </summary>
		private static readonly HashSet<string> _dirtyKeys
			= new HashSet<string>();

		private const float DebounceSeconds    = 1.0f;   // wait after last write before flushing
		private const float MaxDebounceSeconds = 5.0f;   // force flush even during sustained activity
		/// <summary>
		/// -1 means no write is pending. Tick only reads these values while the dirty set is
		/// non-empty.
		/// </summary>
		private static float _lastDirtyTime  = -1f;      // relative to Time.unscaledTime
		/// <summary>
		/// Set only by the first write after a flush. Later writes leave it alone, so sustained
		/// activity still flushes after MaxDebounceSeconds.
		/// </summary>
		private static float _firstDirtyTime = -1f;      // marks start of the current dirty burst

		// Warn once (until a location is set) that changes are being held.
		private static bool _warnedNoLocation = false;

		public static string CurrentLocationIdentifier { get; private set; }

		/// <summary>
		/// Change which content location the cache is bound to. If the location is
		/// different from the currently-loaded one, the cache is cleared. If a
		/// LoadAll delegate is configured, a fetch is kicked off.
		///
		/// onDone and onFail are optional.
		/// </summary>
		public static void Preload(string locationIdentifier, Action onDone, Action<string> onFail = null)
		{
			// Switching locations: flush any pending work for the old one and wipe.
			if (CurrentLocationIdentifier != locationIdentifier)
			{
				// Only flush when the old location is known and there is pending work.
				if (_dirtyKeys.Count > 0 && !string.IsNullOrEmpty(CurrentLocationIdentifier))
				{
					// The push must run before ClearInternal below, because clearing drops the
					// dirty keys. It runs while CurrentLocationIdentifier still names the old
					// location, so the batch is recorded against that location.
					Flush();
				}
				// With no old location, the cache holds only unpushed local writes; keep them so
				// the next Flush pushes them against the new location.
				if (!string.IsNullOrEmpty(CurrentLocationIdentifier))
					ClearInternal();
				// This assignment comes after the flush on purpose. Swapping the order would push
				// the old location's changes against the new one.
				CurrentLocationIdentifier = locationIdentifier;
				// New location → reset the one-shot warning so a missing location
				// gets reported again if it happens later.
				if (!string.IsNullOrEmpty(locationIdentifier))
					_warnedNoLocation = false;
			}

			// No fetch wired up (editor / offline testing) -- just resolve immediately.
			if (LoadAllDelegate == null)
			{
				onDone?.Invoke();
				return;
			}

			// Each call to Preload starts a new fetch, even when the location has not changed.
			// Records that arrive are merged into whatever the cache currently holds.
			LoadAllDelegate(
				locationIdentifier,
				(LearningRecord[] records) =>
				{
					// Populate the cache from Visor, only if still bound to the same location.
					if (records != null && CurrentLocationIdentifier == locationIdentifier)
					{
						foreach (LearningRecord record in records)
						{
							if (record == null || string.IsNullOrEmpty(record.key))
								continue;
							// Don't stomp a dirty local write that landed while the
							// fetch was in flight; the next Flush will push it anyway.
							if (!_dirtyKeys.Contains(record.key))
							{
								// Server records replace clean local entries with the same key.
								// Local keys that the server does not return are kept.
								_records[record.key] = record;
							}
						}
					}
					onDone?.Invoke();
				},
				(string error) =>
				{
					// On failure the cache keeps its current contents, which are empty right after
					// a location switch.
					Debug.Log($"LearningRecordCache: preload failed for '{locationIdentifier}': {error}");
					onFail?.Invoke(error);
					// We still invoke onDone so the caller can proceed without being
					// stuck forever in a loading state. Callers that need to know can
					// distinguish via the onFail callback.
					onDone?.Invoke();
				}
			);
		}

		/// <summary>
		/// Reload all records from source for the currently-bound location.
		/// </summary>
		public static void Reload(Action onDone = null)
		{
			if (string.IsNullOrEmpty(CurrentLocationIdentifier))
			{
				Debug.LogWarning("LearningRecordCache: Reload requested but no content location is set.");
				onDone?.Invoke();
				return;
			}

			string loc = CurrentLocationIdentifier;
			// Clear drops the dirty set, so without this flush, pending writes would be lost on
			// reload.
			Flush();      // push pending writes BEFORE wiping the cache
			Clear();
			// This Preload sees a null current location and so rebinds to loc. The same-location
			// flush check inside it finds nothing dirty.
			Preload(loc, onDone);
		}

		/// <summary>Wipe the cache. Does not push pending writes -- call Flush() first if needed.</summary>
		public static void Clear()
		{
			ClearInternal();
			// This leaves _warnedNoLocation unchanged, so if writes arrive while no location is
			// bound, the warning is not repeated.
			CurrentLocationIdentifier = null;
		}

		private static void ClearInternal()
		{
			_records.Clear();
			_dirtyKeys.Clear();
			// Both timestamps return to -1, the "nothing pending" marker.
			_lastDirtyTime = _firstDirtyTime = -1f;
		}

		// ------------------------------------------------------------------
		//  Flush loop (call Tick() once per Update from a mono driver)
		// ------------------------------------------------------------------
		//  We batch local writes into a single PushBatchDelegate call, coalesced
		//  by key -- if a key was marked dirty multiple times, only its latest
		//  state is in the dirty set, so it only appears once in the batch.
		//
		//  Flush timing uses Time.unscaledTime so it keeps working while Time.timeScale
		//  is zero (pause screens, cutscenes).
		// ------------------------------------------------------------------

		public static void Tick()
		{
			if (_dirtyKeys.Count == 0)
				return;

			float now = Time.unscaledTime;
			// Example: a write at t=10.0 with no further writes flushes at the first Tick at or
			// after t=11.0.
			bool idleEnough = (now - _lastDirtyTime)  >= DebounceSeconds;
			// Example: writes every 0.5s starting at t=10.0 never become idle for 1s, but they
			// still flush at the first Tick at or after t=15.0.
			bool maxedOut   = (now - _firstDirtyTime) >= MaxDebounceSeconds;

			if (idleEnough || maxedOut)
				Flush();
		}

		/// <summary>
		/// Immediately push all dirty records. Call on app pause/quit, scene unload, etc.
		/// </summary>
		public static void Flush()
		{
			if (_dirtyKeys.Count == 0)
				return;

			// Scoping: records are pushed against CurrentLocationIdentifier (content location).
			// If it is empty, the server would record against the wrong/empty location.
			// Keep the dirty set intact and skip this cycle so the next Flush -- once a
			// content location has been set -- will push correctly. No data loss.
			if (string.IsNullOrEmpty(CurrentLocationIdentifier))
			{
				if (!_warnedNoLocation)
				{
					Debug.LogWarning("LearningRecordCache: changes pending but no content/workspace location set; will retry once a location is set.");
					_warnedNoLocation = true;
				}
				// Returning here leaves the dirty set and both timestamps untouched. Every Tick
				// will call Flush again until a location is set, but the warning is logged only
				// once.
				return;
			}

			if (PushBatchDelegate == null)
			{
				Debug.LogWarning("LearningRecordCache: no push delegate wired; changes stay dirty.");
				return;
			}

			// Snapshot the dirty records into a List -- the backend may process them
			// over multiple frames, and we don't want later changes to the dirty set
			// to affect what's being sent.
			var batch = new List<LearningRecord>(_dirtyKeys.Count);
			foreach (string key in _dirtyKeys)
			{
				// A dirty key with no record is skipped. DeleteKey and DeleteAll remove both
				// entries together.
				if (_records.TryGetValue(key, out LearningRecord rec))
					batch.Add(rec);
			}

			// The dirty set is cleared before the push delegate runs. If the backend fails, these
			// records are not re-queued.
			_dirtyKeys.Clear();
			_lastDirtyTime = _firstDirtyTime = -1f;

			if (batch.Count > 0)
			{
				// The batch holds references to the cached objects, not copies. A later setter
				// call changes the same instances the batch refers to.
				PushBatchDelegate(CurrentLocationIdentifier, batch);
			}
		}

		// ------------------------------------------------------------------
		//  Reads -- always target the current user's record for the current content
		// ------------------------------------------------------------------

		public static List<LearningRecord> GetAll()
		{
			// This is a new list, but it holds the same record instances as the cache. Mutating an
			// element bypasses dirty tracking.
			return new List<LearningRecord>(_records.Values);
		}

		public static bool TryGet(string key, out LearningRecord record)
		{
			if (string.IsNullOrEmpty(key))
			{
				record = null;
				return false;
			}
			// The returned record is the live cached instance.
			return _records.TryGetValue(key, out record);
		}

		public static LearningRecord Get(string key)
		{
			return TryGet(key, out LearningRecord rec) ? rec : null;
		}

		public static bool Has(string key)
		{
			return !string.IsNullOrEmpty(key) && _records.ContainsKey(key);
		}

		public static bool GetCompleted(string key)
		{
			// A missing key reads as false or 0, indistinguishable from a stored default. Use Has
			// to tell the two apart.
			return TryGet(key, out LearningRecord rec) && rec.completed;
		}

		public static int GetScore(string key)
		{
			return TryGet(key, out LearningRecord rec) ? rec.score : 0;
		}

		public static int GetMaxScore(string key)
		{
			return TryGet(key, out LearningRecord rec) ? rec.max_score : 0;
		}

		public static bool GetCustomBool(string key)
		{
			return TryGet(key, out LearningRecord rec) && rec.custom_bool;
		}

		public static int GetCustomInt(string key)
		{
			return TryGet(key, out LearningRecord rec) ? rec.custom_int : 0;
		}

		public static float GetCustomFloat(string key)
		{
			return TryGet(key, out LearningRecord rec) ? rec.custom_float : 0f;
		}

		public static string GetCustomString(string key)
		{
			// A missing key returns null; a stored record may also hold null here.
			return TryGet(key, out LearningRecord rec) ? rec.custom_string : null;
		}

		// ------------------------------------------------------------------
		//  Writes -- update local cache and mark the record dirty
		// ------------------------------------------------------------------

		public static void SetCompleted(string key, bool value)
		{
			// Mutate marks the key dirty before the field is assigned. This is harmless, because
			// the flush happens on a later Tick and on the main thread.
			LearningRecord rec = Mutate(key);
			if (rec != null) rec.completed = value;
		}

		public static void SetScore(string key, int value)
		{
			LearningRecord rec = Mutate(key);
			if (rec != null) rec.score = value;
		}

		public static void SetScore(string key, int score, int maxScore)
		{
			LearningRecord rec = Mutate(key);
			if (rec != null) { rec.score = score; rec.max_score = maxScore; }
		}

		public static void SetMaxScore(string key, int value)
		{
			LearningRecord rec = Mutate(key);
			if (rec != null) rec.max_score = value;
		}

		public static void SetCustomBool(string key, bool value)
		{
			LearningRecord rec = Mutate(key);
			if (rec != null) rec.custom_bool = value;
		}

		public static void SetCustomInt(string key, int value)
		{
			LearningRecord rec = Mutate(key);
			if (rec != null) rec.custom_int = value;
		}

		public static void SetCustomFloat(string key, float value)
		{
			LearningRecord rec = Mutate(key);
			if (rec != null) rec.custom_float = value;
		}

		public static void SetCustomString(string key, string value)
		{
			LearningRecord rec = Mutate(key);
			if (rec != null) rec.custom_string = value;
		}

		/// <summary>
		/// Look up (creating if missing) a record for the given key, mark it dirty,
		/// and return it for the caller to mutate. Returns null on empty key.
		/// </summary>
		private static LearningRecord Mutate(string key)
		{
			if (string.IsNullOrEmpty(key))
			{
				Debug.LogWarning("LearningRecordCache: ignoring write with an empty key.");
				return null;
			}

			if (!_records.TryGetValue(key, out LearningRecord record))
			{
				// Writing to an unknown key creates a record whose other fields keep their
				// defaults. Those defaults are pushed along with the changed field.
				record = new LearningRecord { key = key };
				_records[key] = record;
			}

			MarkDirty(key);
			return record;
		}

		private static void MarkDirty(string key)
		{
			_dirtyKeys.Add(key);
			float now = Time.unscaledTime;
			_lastDirtyTime = now;
			// Only the first write of a burst sets the start time; it is reset by Flush and
			// ClearInternal.
			if (_firstDirtyTime < 0f)
				_firstDirtyTime = now;
		}

		/// <summary>
		/// Low-level write: copy a fully-built record into the cache and push it
		/// to Visor. Bypasses the field-by-field setters so callers can set multiple
		/// fields and not pay for a debounce cycle per field. If no location or
		/// delegate is wired, stays dirty for the next Flush.
		/// </summary>
		public static void Submit(LearningRecord record)
		{
			if (record == null || string.IsNullOrEmpty(record.key))
			{
				Debug.LogWarning("LearningRecordCache: Submit called without a key.");
				return;
			}

			// Overwrite local cache entry.
			if (!_records.TryGetValue(record.key, out LearningRecord existing))
			{
				existing = new LearningRecord { key = record.key };
				_records[record.key] = existing;
			}
			// The cache keeps its own instance and copies values into it. Later changes to the
			// caller's record therefore do not reach the cache.
			existing.CopyValuesFrom(record);

			// If we can submit immediately, do it; otherwise fall back to marking dirty
			// and going through the normal flush path (which already handles scoping
			// and location availability).
			if (string.IsNullOrEmpty(CurrentLocationIdentifier) || PushBatchDelegate == null)
			{
				Debug.LogWarning("LearningRecordCache: immediate submit not possible yet (no content location or backend bridge); queuing for the next flush.");
				// MarkDirty starts a debounce cycle, so Tick will retry through Flush.
				MarkDirty(record.key);
				return;
			}

			// If it was previously dirty, remove from dirty set -- we're pushing it now.
			_dirtyKeys.Remove(record.key);
			// The cached instance is sent, not the caller's object.
			PushBatchDelegate(CurrentLocationIdentifier, new List<LearningRecord> { existing });
		}

		/// <summary>
		/// Delete a single record by its key -- local cache entry is removed
		/// immediately, then the backend deletion is sent as fire-and-forget.
		/// No-op on empty key. Clears any pending dirty state for that key.
		/// </summary>
		public static void DeleteKey(string key)
		{
			if (string.IsNullOrEmpty(key))
				return;

			// No location check is made here. The delegate receives CurrentLocationIdentifier even
			// when it is null or empty.
			_records.Remove(key);
			_dirtyKeys.Remove(key);

			DeleteKeyDelegate?.Invoke(CurrentLocationIdentifier, key);
		}

		/// <summary>
		/// Delete all records for the current user in the currently bound content
		/// location. Local cache is wiped immediately, then the backend deletion is
		/// sent as fire-and-forget. Leaves the location identifier intact so a
		/// subsequent gameplay session can start fresh.
		/// </summary>
		public static void DeleteAll()
		{
			_records.Clear();
			_dirtyKeys.Clear();
			// This matches ClearInternal, but CurrentLocationIdentifier is left bound, so later
			// writes still flush to it.
			_lastDirtyTime = _firstDirtyTime = -1f;

			// Invoked even when no location is bound; the delegate receives a null or empty id in
			// that case.
			DeleteAllDelegate?.Invoke(CurrentLocationIdentifier);
		}
	}
}
