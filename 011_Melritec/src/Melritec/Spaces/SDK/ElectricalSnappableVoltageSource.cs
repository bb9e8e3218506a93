/*
 * Lets a snappable item act as a voltage source. Snapping takes the field's
 * SpacesElectricalVoltageSource, copies voltage and the short-circuit threshold into it, and
 * subscribes to its short-circuit notifications. Those notifications switch objectsToEnable and
 * fire ShortCircuitStart or ShortCircuitEnd. Releasing unsubscribes, forces the end state and
 * neutralises the source, and both paths then ask the circuit to recompute.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using Melritec.Spaces;
using Pritatec;

namespace Melritec.Spaces.SDK
{
	public class ElectricalSnappableVoltageSource : Snappable
	{
		public float voltage = 9;
		/// <summary>
		/// FormerlySerializedAs keeps values saved under the old field name loading into this
		/// field.
		/// </summary>
		[FormerlySerializedAs("minShortCircuitCurrent")]
		public float shortCircuitCurrentThreshold = 1_000_000;

		private Melritec.Spaces.SpacesElectricalVoltageSource voltageSource;

		[SerializeField]
		private GameObject[] objectsToEnable;

		public UnityEvent ShortCircuitStart;
		public UnityEvent ShortCircuitEnd;

		void OnEnable()
		{
			OnSnappedInteraction += OnVoltageSourceSnapped;
			OnReleasedInteraction += OnVoltageSourceReleased;
		}

		void OnDisable()
		{
			OnSnappedInteraction -= OnVoltageSourceSnapped;
			OnReleasedInteraction -= OnVoltageSourceReleased;
		}

		private void OnVoltageSourceSnapped(SnapField snapField, Snappable snappable)
		{
			// The field must carry this component; if it doesn't, the subscription on the next
			// line throws.
			this.voltageSource = snapField.GetComponent<Melritec.Spaces.SpacesElectricalVoltageSource>();
			this.voltageSource.OnShortCircuitChange += OnShortCircuitChanged;
			this.voltageSource.voltage = voltage;
			this.voltageSource.shortCircuitCurrentThreshold = shortCircuitCurrentThreshold;
			SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();
		}

		private void OnVoltageSourceReleased(SnapField snapField, Snappable snappable)
		{
			voltageSource.OnShortCircuitChange -= OnShortCircuitChanged;
			// Called directly after unsubscribing, so the visuals and ShortCircuitEnd are reset
			// even if no short circuit was active.
			OnShortCircuitChanged(false);
			// Replaces the values copied in on snap with zero voltage and the highest threshold a
			// float allows.
			voltageSource.voltage = 0;
			voltageSource.shortCircuitCurrentThreshold = float.MaxValue;
			voltageSource = null;
			SpacesElectricalCircuitUpdateEventAggregator.BroadcastCallForUpdate();
		}

		private void OnShortCircuitChanged(bool hasShortCircuit)
		{
			if (hasShortCircuit)
			{
				foreach (GameObject obj in objectsToEnable)
				{
					obj.SetActive(true);
				}
				ShortCircuitStart.Invoke();
			}
			else
			{
				foreach (GameObject obj in objectsToEnable)
				{
					obj.SetActive(false);
				}
				ShortCircuitEnd.Invoke();
			}
		}
	}
}
