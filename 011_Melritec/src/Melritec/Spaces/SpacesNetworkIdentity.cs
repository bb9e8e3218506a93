/*
 * Gives a GameObject a network id and wraps its authority state. A static cache mapping id to
 * identity is built on demand by scanning the scene, inactive objects included. Exists, GetByID,
 * SpawnedDuringRuntime and GenerateUniqueID look it up, and Flush drops it so the next lookup
 * rebuilds it. Authority is checked, requested and cleared through delegates set from outside, and
 * with no check delegate the object counts as having authority. Releasing is deferred through a
 * coroutine, which requesting authority or setting KeepAuthority cancels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces
{
	[DisallowMultipleComponent]
	public class SpacesNetworkIdentity : MonoBehaviour
	{
		public uint netId;
		
		#region Static Net Id Handling
		private static Dictionary<uint, SpacesNetworkIdentity> allNetIds;

		public Action OnAuthorityChanged;
		#endregion

		[SerializeField]
		[Tooltip("Don't drop authority when changes stop happening.")]
		private bool keepAuthority = false;

		public Action requestAuthorityDelegate;
		public Action clearAuthorityDelegate;
		public Func<bool> checkAuthorityDelegate;
		
		public bool HasAuthority => checkAuthorityDelegate == null || checkAuthorityDelegate.Invoke();
		
		public void NotifyAuthorityChangeListeners()
		{
			OnAuthorityChanged?.Invoke();
		}
		
		public bool KeepAuthority
		{
			get => keepAuthority;

			// Setting it to true stops all coroutines on this component, which cancels a pending
			// ReleaseAuthorityRoutine. Setting it to false starts nothing.
			set
			{
				keepAuthority = value;
				if (keepAuthority)
					StopAllCoroutines();
			}
		}

		public static void SetupAllNetIds()
		{
			Debug.Log("Setting up allNetId cache.");
			allNetIds = new Dictionary<uint, SpacesNetworkIdentity>();
			SpacesNetworkIdentity[] array = FindObjectsOfType<SpacesNetworkIdentity>(true);
			if (array != null)
			{
				foreach (SpacesNetworkIdentity networkIdentity in array)
				{
					// When ids repeat, the first object found stays in the cache and later ones
					// are logged and left out.
					if (allNetIds.ContainsKey(networkIdentity.netId))
					{
						Debug.LogError($"Duplicate NetId found - one of these object will not be synced!", networkIdentity);
						Debug.LogError($"The other one.", GetByID(networkIdentity.netId));
						continue;
					}
					allNetIds.Add(networkIdentity.netId, networkIdentity);
				}
			}
		}
		
		public void OnDisable()
		{
			keepAuthority = false;
			ReleaseAuthority();
		}

		public void OnDestroy()
		{
			if(allNetIds != null && allNetIds.ContainsKey(netId))
				allNetIds.Remove(netId);

			requestAuthorityDelegate = null;
			clearAuthorityDelegate = null;
			checkAuthorityDelegate = null;

		}

		public static void Flush()
		{
			allNetIds = null;
		}

		public static bool Exists(uint netId)
        {
	        // Lazily ensure cache exists
	        if (allNetIds == null)
		        SetupAllNetIds();
	        return allNetIds.ContainsKey(netId);
        }

		public static SpacesNetworkIdentity GetByID(uint netId)
        {
	        if (Exists(netId))
		        return allNetIds[netId];
	        return null;
        }

		public void SpawnedDuringRuntime(uint newNetId)
        {
	        // On a clash, netId is left unchanged and the object is not added.
	        if (Exists(newNetId))
	        {
		        Debug.LogError($"Duplicate NetId found after runtime spawning - one of these object will not be synced!", this);
		        Debug.LogError($"The other one.", GetByID(newNetId));
		        return;
	        }

	        netId = newNetId;
	        if (allNetIds == null)
		        SetupAllNetIds();
	        else
		        allNetIds.Add(netId, this);
        }

		/// <summary>
		/// Draws random ids until one is not in the cache, building the cache first if needed.
		/// </summary>
		public static uint GenerateUniqueID()
        {
	        uint id;
	        do
	        {
		        id = (uint)UnityEngine.Random.Range(uint.MinValue, uint.MaxValue);
	        }
	        while (Exists(id));
	        return id;
        }

		/// <summary>
		/// Unity calls Reset when the component is added or reset in the editor. The new id is
		/// random and is not checked against the cache.
		/// </summary>
		public void Reset()
        {
	        netId = (uint)UnityEngine.Random.Range(uint.MinValue, uint.MaxValue);
        }
        

        /// <summary>
        /// Returns true at once when no request delegate is set. Otherwise it requests authority
        /// and polls once per Task.Yield until authority is held or maxWaitTime seconds of scaled
        /// game time have passed, then returns the final HasAuthority.
        /// </summary>
        public async Task<bool> WaitForAuthority(float maxWaitTime = 8f)
		{
			if (requestAuthorityDelegate == null)
				return true;

			float waitStartTime = Time.time;
			
			requestAuthorityDelegate.Invoke();
			while (!HasAuthority && Time.time - waitStartTime < maxWaitTime)
			{
				await Task.Yield();
			}
			return HasAuthority;
		}

		public void ReleaseAuthority(float releaseAuthorityAfterSeconds = 0f)
		{
			// A new release replaces any pending one. The coroutine starts only when authority
			// isn't pinned and the GameObject is active in the hierarchy.
			StopAllCoroutines();

			if (!KeepAuthority && gameObject.activeInHierarchy)
				StartCoroutine(ReleaseAuthorityRoutine(releaseAuthorityAfterSeconds));
		}

		/// <summary>
		/// Authority is checked again after the waits because it can move meanwhile. For example,
		/// if another client takes it during a 2 second delay, nothing is cleared here.
		/// </summary>
		private IEnumerator ReleaseAuthorityRoutine(float releaseAuthorityAfterSeconds)
		{
			if (!HasAuthority)
				yield break;
			
			if (TryGetComponent<Grabbable>(out var grabbable))
			{
				// Necessary so it does not go through the wall
				while (grabbable.IsEasingIn)
					yield return null;
			}

			yield return new WaitForSeconds(releaseAuthorityAfterSeconds);
			
			if (!HasAuthority)
				yield break;

			if (!KeepAuthority)
				clearAuthorityDelegate?.Invoke();
		}

		public void RequestAuthority()
		{
			// Stopping coroutines first cancels a pending release, so it cannot clear the
			// authority just requested.
			StopAllCoroutines();

			if (requestAuthorityDelegate != null)
				requestAuthorityDelegate.Invoke();
		}
	}
}
