/*
 * Lets a snappable item act as an electrical load. When it snaps into a field, it takes that
 * field's SpacesElectricalConsumer, gives it this item's resistance and listens for current
 * changes. Each current value is compared with requiredCurrent to switch objectsToEnable and raise
 * one of two events. Snapping and releasing both end by asking the circuit to recompute through
 * the update aggregator.
 */
using UnityEngine;
using UnityEngine.Events;
using Melritec.Spaces;
using Pritatec;

namespace Melritec.Spaces.SDK
{
	public class ElectricalSnappableConsumer : Snappable
	{
		public float requiredCurrent;
		public float resistance = 5;

		private float current;
		private SpacesElectricalConsumer consumer;

		[SerializeField]
		private GameObject[] objectsToEnable;

		public UnityEvent OnRequiredCurrent;
		public UnityEvent OnNotRequiredCurrent;

		void OnEnable()
		{
			OnSnappedInteraction += OnConsumerSnapped;
			OnReleasedInteraction += OnConsumerReleased;
		}

		void OnDisable()
		{
			OnSnappedInteraction -= OnConsumerSnapped;
			OnReleasedInteraction -= OnConsumerReleased;
		}

		private void OnConsumerSnapped(SnapField snapField, Snappable snappable)
		{
			// The snap field is expected to carry a SpacesElectricalConsumer; without one the
			// subscription below throws.
			this.consumer = snapField.GetComponent<Melritec.Spaces.SpacesElectricalConsumer>();
			this.consumer.OnCurrentChanged += OnCurrentChanged;
			this.consumer.resistance = resistance;
			SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();

			// Applies the consumer's present current straight away instead of waiting for its next
			// change notification.
			OnCurrentChanged(consumer.current);
		}

		private void OnConsumerReleased(SnapField snapField, Snappable snappable)
		{
			consumer.OnCurrentChanged -= OnCurrentChanged;
			// The largest possible resistance replaces this item's value, so the detached consumer
			// stays in the circuit but carries next to no load.
			consumer.resistance = double.MaxValue;
			consumer = null;
			// Reports zero current, which switches the outputs off. If requiredCurrent is zero or
			// less, 0 >= requiredCurrent holds and they stay on.
			OnCurrentChanged(0);

			SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();
		}

		private void OnCurrentChanged(double newCurrent)
		{
			// Abs makes the direction of flow irrelevant: a current of -0.3 against a
			// requiredCurrent of 0.25 still counts as enough.
			current = Mathf.Abs((float)newCurrent);
			if (current >= requiredCurrent)
			{
				foreach (GameObject obj in objectsToEnable)
				{
					obj.SetActive(true);
				}
				OnRequiredCurrent.Invoke();
			}
			else
			{
				foreach (GameObject obj in objectsToEnable)
				{
					obj.SetActive(false);
				}
				OnNotRequiredCurrent.Invoke();
			}
		}
	}
}
