namespace Melritec.Spaces
{
	using UnityEngine;

	/// <summary>
	/// Holds local copies of a single LearningRecord's fields for editing and
	/// submitting through the LearningRecordCache.
	/// </summary>
	[System.Serializable]
	public class LearningRecord
	{
		/// <summary>
		/// Empty or missing keys are rejected by LearningRecordCache writes and Submit.
		/// </summary>
		[Tooltip("Required")]
		public string key;

		[Tooltip("optional")]
		public bool completed = false;

		[Tooltip("optional")]
		public int score;

		[Tooltip("optional")]
		public int max_score;

		[Tooltip("optional")]
		public bool custom_bool;

		[Tooltip("optional")]
		public int custom_int;

		[Tooltip("optional")]
		public float custom_float;

		[Tooltip("optional")]
		public string custom_string;

		/// <summary>Copy all values from another record (used after a successful submit/fetch).</summary>
		public void CopyValuesFrom(LearningRecord other)
		{
			if (other == null)
				return;
			// The key is overwritten too. Copying from a record with a different key rekeys this
			// object but does not move its cache entry.
			key = other.key;
			completed = other.completed;
			score = other.score;
			max_score = other.max_score;
			custom_bool = other.custom_bool;
			custom_int = other.custom_int;
			custom_float = other.custom_float;
			custom_string = other.custom_string;
		}

		/// <summary>Create a new record that's a copy of this one.</summary>
		public LearningRecord Clone()
		{
			LearningRecord copy = new LearningRecord();
			copy.CopyValuesFrom(this);
			return copy;
		}

		public override string ToString()
		{
			// The "points" label prints max_score.
			return $"key: {key}, completed: {completed}, score: {score}, points: {max_score}, custom_bool: {custom_bool}, " +
				   $"custom_int: {custom_int}, custom_float: {custom_float}, custom_string: {custom_string}";
		}
	}

	/// <summary>
	/// Components component for accessing LearningRecords whitin Spaces Visor.
	/// Reads and writes go through the LearningRecordCache, so repeated gameplay
	/// logic doesn't turn into hundreds of Visor REST calls per second.
	/// </summary>
	public class SpacesLearningRecordHelper : MonoBehaviour
	{
		// Sole Public Instance
		public LearningRecord learning_record = new LearningRecord();

		// A delegate that returns all records for the current user in the current room.
		// Async, so provide a callback which will be called for the response.
		//
		// Registered by the backend during initialization. Signature: void fn(Action<LearningRecord[]> callback)
		public static System.Action<System.Action<LearningRecord[]>> FetchAllLearningRecordsDelegate;

		// ------------------------------------------------------------------
		//  Convenience accessors for the fields of learning_record
		// ------------------------------------------------------------------

		public string Key
		{
			get { return learning_record.key; }
			// Changing the key does not load that key's values; call FetchLearningRecord to load
			// them.
			set { learning_record.key = value; }
		}

		public int Score
		{
			get { return learning_record.score; }
			set { learning_record.score = value; }
		}

		public int MaxScore
		{
			get { return learning_record.max_score; }
			set { learning_record.max_score = value; }
		}

		public bool Completed
		{
			get { return learning_record.completed; }
			set { learning_record.completed = value; }
		}

		public bool CustomBool
		{
			get { return learning_record.custom_bool; }
			set { learning_record.custom_bool = value; }
		}

		public int CustomInt
		{
			get { return learning_record.custom_int; }
			set { learning_record.custom_int = value; }
		}

		public float CustomFloat
		{
			get { return learning_record.custom_float; }
			set { learning_record.custom_float = value; }
		}

		public string CustomString
		{
			get { return learning_record.custom_string; }
			set { learning_record.custom_string = value; }
		}

		// ------------------------------------------------------------------
		//  Public API
		// ------------------------------------------------------------------

		/// <summary>
		/// Submit the local Learning Record values to the cache, which stores them
		/// and pushes them to Visor against the active content location
		/// (LearningRecordCache.CurrentLocationIdentifier).
		/// </summary>
		[ContextMenu("Submit Learning Record")]
		public void Submit()
		{
			if (learning_record == null || string.IsNullOrEmpty(learning_record.key))
			{
				Debug.LogWarning("SpacesLearningRecordHelper: cannot submit a learning record without a key.");
				return;
			}

			Debug.Log("Submitting Learning Record: " + learning_record.ToString());

			// The cache copies the values, so later edits here are not sent until Submit is called
			// again.
			LearningRecordCache.Submit(learning_record);
		}

		/// <summary>
		/// Fetch the learning record for the given key for the current user and
		/// current location (as determined by the cache). If no matching record
		/// exists, learning_record is reinitialized with just the key set.
		/// </summary>
		[ContextMenu("Fetch Learning Record for Key")]
		public void FetchLearningRecord()
		{
			FetchLearningRecord(Key);
		}

		/// <summary>
		/// Load a copy of the cached record for the given key into learning_record.
		/// </summary>
		public void FetchLearningRecord(string key)
		{
			LearningRecord cached = LearningRecordCache.Get(key);
			// A clone is used so that edits here do not change the cache without being marked
			// dirty.
			learning_record = cached != null ? cached.Clone() : new LearningRecord { key = key };
		}

		/// <summary>
		/// Fetch all Learning Records accessible to the current user.
		/// </summary>
		[ContextMenu("Fetch All Learning Records")]
		public void FetchAllLearningRecords()
		{
			// Call the delegate with our callback method to ask the backend to send
			// us all records for the current content.
			FetchAllLearningRecordsDelegate(CallbackOnAllLearningRecordsFetched);
		}

		/// <summary>
		/// Called when the backend sends us all learning records for the current
		/// user and workspace.
		/// </summary>
		/// <param name="records"></param>
		public void CallbackOnAllLearningRecordsFetched(LearningRecord[] records)
		{
			if (records != null)
			{
				int counter = 0;
				foreach (var record in records)
				{
					// A null element in records would throw here.
					Debug.Log("Record #" + counter + ": " + record.ToString());
					++counter;
				}
			}
		}

		/// <summary>
		/// Delete a learning record for the current user and given key.
		/// </summary>
		[ContextMenu("Delete Learning Record for Key")]
		public void DeleteLearningRecord()
		{
			// With an empty key, this falls through to deleting all records.
			DeleteLearningRecord(learning_record.key);
		}

		/// <summary>
		/// Delete all learning records for the current user. This only can delete
		/// all the ones we have access to, so considing user roles and locations.
		/// </summary>
		[ContextMenu("Delete All Learning Records (for current user and Location)")]
		public void DeleteAllLearningRecords()
		{
			// A null key routes to LearningRecordCache.DeleteAll.
			DeleteLearningRecord(null);
		}

		/// <summary>
		/// Delete a learning record for the current user and given key. If key is
		/// empty or null, delete all learning records for the current user and
		/// location instead.
		/// </summary>
		public void DeleteLearningRecord(string key)
		{
			if (string.IsNullOrEmpty(key))
			{
				LearningRecordCache.DeleteAll();
			}
			else
			{
				LearningRecordCache.DeleteKey(key);
			}
		}
		
		/// <summary>
		/// Sets all local values within learning_record to their default.
		/// </summary>
		[ContextMenu("Clear Learning Record values")]
		public void ClearLearningRecord()
		{
			// The key is cleared too, so Submit is refused until a key is set again.
			learning_record = new LearningRecord();
		}
	}
}
