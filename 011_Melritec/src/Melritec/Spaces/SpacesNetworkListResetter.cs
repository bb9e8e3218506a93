/*
 * Resets a list of SpacesNetworkResettable objects together. DoReset starts one coroutine per
 * non-null entry on this component and counts them, so IsResetting stays true until every wrapper
 * has finished. In the emulator, Awake first records the current state of every IResettable on
 * each entry as its original.
 */
using Melritec.Spaces.SDK;
using System.Collections;
using UnityEngine;

namespace Melritec.Spaces
{
	public class SpacesNetworkListResetter : MonoBehaviour, IResetter, IResetProvider
	{
		public SpacesNetworkResettable[] resettables;

		/// <summary>Number of child reset coroutines currently running (in flight).</summary>
		private int numCoroutinesRunning;

		public bool IsResetting => numCoroutinesRunning > 0;

		public object[] ObjectsToReset => resettables;

		private void Awake()
		{
			// In the emulator, record the current states as originals up-front.
			if (SpacesRuntimeData.IsEmulator())
			{
				foreach (SpacesNetworkResettable r in resettables)
				{
					if (r != null)
					{
						IResettable[] components = r.GetComponents<IResettable>();
						foreach (IResettable resetComponent in components)
							resetComponent.SetCurrentStateAsOriginal();
					}
				}
			}
		}

		public void DoReset() => DoReset(0f);

		public void DoReset(float delay)
		{
			ResetResettables(delay);
		}

		private void OnDisable()
		{
			StopAllCoroutines();
			numCoroutinesRunning = 0;
		}

		// ------------------------------------------------------------------

		private void ResetResettables(float delay)
		{
			// Coroutines cannot start on an inactive GameObject — bail loudly so the caller
			// sees the misconfiguration.
			if (!gameObject.activeInHierarchy)
			{
				Debug.LogError("Cannot reset: the SpacesNetworkListResetter's GameObject is inactive. Place it on an active object (e.g. a manager) so it can run reset coroutines for inactive resettables.", this);
				return;
			}

			foreach (SpacesNetworkResettable r in resettables)
			{
				if (r != null)
				{
					// Counted before starting, so IsResetting covers the wrapper from its first
					// step.
					numCoroutinesRunning++;
					StartCoroutine(ResetCoroutineWrapper(r, delay));
				}
			}
		}

		private IEnumerator ResetCoroutineWrapper(SpacesNetworkResettable resettable, float delay)
		{
			try
			{
				// The entry's coroutine runs on this component, so entries on inactive objects can
				// still be reset.
				yield return StartCoroutine(resettable.ResetCoroutine(delay));
			}
			finally
			{
				// The clamp keeps the count at zero or more, since OnDisable may already have set
				// it to zero.
				numCoroutinesRunning = Mathf.Max(0, numCoroutinesRunning - 1);
			}
		}
	}

}
