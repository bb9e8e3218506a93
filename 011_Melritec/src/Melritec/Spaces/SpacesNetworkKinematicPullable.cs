/*
 * Synchronizes a KinematicPullable's pulled distance. In each LateUpdate, the authority holder
 * sends the distance whenever it has moved since the last sync. Other clients instead ease their
 * local distance toward the received targetDistance. Grabbing requests authority, and losing
 * authority while grabbed releases the pullable. Reset support restores the original distance and
 * interactability.
 */
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces
{
	[RequireComponent(typeof(KinematicPullable))]
	public class SpacesNetworkKinematicPullable : SpacesNetworkComponent, IResettable
	{
		private KinematicPullable _kinematicPullable;
		public KinematicPullable kinematicPullable
		{
			get
			{
				if (_kinematicPullable == null)
					Setup();

				return _kinematicPullable;
			}
			private set => _kinematicPullable = value;
		}

		[Tooltip("Lerp to target value within 1/LerpSpeed seconds. (Only used where it makes sense.)")]
		public float lerpSpeed = 30f;

		[Tooltip("If the remaining distance is smaller than this lerping stops and the value is set to the target value.")]
		public float lerpThreshold = 0.001f;

		private float originalDistance;
		private bool originalIsInteractable = true;

		#region Data Syncronization
		public float targetDistance;
		/// <summary>
		/// The distance last sent or last applied. Comparing against it separates a local move from
		/// a value this component wrote itself.
		/// </summary>
		private float lastSetDistance;
		#endregion

		#region IResettable
		private bool _isResetting = false;
		public bool IsResetting => _isResetting;
		#endregion

		public void Awake()
		{
			Setup();
			SetCurrentStateAsOriginal();
		}

		private void Setup()
		{
			kinematicPullable = GetComponent<KinematicPullable>();
			kinematicPullable.OnGrabbed += OnBeforeGrab;
		}

		public void LateUpdate()
		{
			SyncValue();
		}

		#region IResettable
		public void ResetObject()
		{
			_isResetting = true;
			kinematicPullable.Settle(originalDistance);
			kinematicPullable.IsInteractable = originalIsInteractable;
			_isResetting = false;
		}

		public void SetCurrentStateAsOriginal()
		{
			originalDistance = kinematicPullable.distance;
			originalIsInteractable = kinematicPullable.IsInteractable;
		}
		#endregion

		public void SyncValue()
		{
			if (identity.HasAuthority)
			{
				if (ChangedLocally())
				{
					// write to target
					targetDistance = lastSetDistance = kinematicPullable.distance;
					sendUpdateDelegate?.Invoke();
					return;
				}
			}
			// apply lerp if too far away
			else if (lastSetDistance != targetDistance) // only do this if the target has changed since last sync
			{
				// Targets outside 0 to maxDistance are clamped at once without easing.
				// lastSetDistance then stays unequal to such a target, so the clamp is reapplied
				// every frame until a new target arrives.
				const float min = 0f;
				float max = kinematicPullable.maxDistance;

				if (targetDistance <= min)
				{
					kinematicPullable.distance = min;
				}
				else if (targetDistance >= max)
				{
					kinematicPullable.distance = max;
				}
				else
				{
					// Each frame closes a fraction Time.deltaTime * lerpSpeed of the remaining
					// gap. At 60 fps and lerpSpeed 30 that fraction is 0.5, so a 0.1 gap shrinks
					// to 0.05. Within lerpThreshold it snaps to the target instead.
					if (Mathf.Abs(targetDistance - kinematicPullable.distance) > lerpThreshold)
						kinematicPullable.distance = Mathf.Lerp(kinematicPullable.distance, targetDistance, Time.deltaTime * lerpSpeed);
					else
					{
						if(kinematicPullable.distance != targetDistance)
							kinematicPullable.distance = targetDistance;
					}
				}

				// Recording the applied distance ends the easing once it equals targetDistance. It
				// also keeps ChangedLocally false for this value if authority arrives later.
				lastSetDistance = kinematicPullable.distance;
			}
		}

		public bool ChangedLocally()
		{
			return kinematicPullable.distance != lastSetDistance;
		}

		private void OnBeforeGrab(SYLERIX_Controller c, Interactable i)
		{
			if (!identity.HasAuthority)
				identity.RequestAuthority();
		}

		public void OnAuthorityChanged()
		{
			if (kinematicPullable == null)
				Setup();

			if (!identity.HasAuthority && kinematicPullable.IsGrabbed)
			{
				Debug.Log("NetworkKinematicPullable: Lost Ownership - Release from controller!");
				kinematicPullable.ReleaseFromInteractor();
			}
		}
	}
}
