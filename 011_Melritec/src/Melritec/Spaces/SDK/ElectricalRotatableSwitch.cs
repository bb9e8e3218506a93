/*
 * Ties a Rotatable's events to the switch state inherited from SpacesElectricalSwitch. Reaching
 * the lower limit or the upper threshold calls CloseSwitch, and reaching the lower threshold calls
 * OpenSwitch.
 */
using UnityEngine;
using Pritatec;

namespace Melritec.Spaces.SDK
{
	[RequireComponent(typeof(Rotatable))]
	public class ElectricalRotatableSwitch : SpacesElectricalSwitch
	{
		private Rotatable rotatable;

		protected override void Start()
		{
			base.Start();

			rotatable = GetComponent<Rotatable>();
			rotatable.OnLowerLimitReached.AddListener(CloseSwitch);
			rotatable.OnUpperThresholdReached.AddListener(CloseSwitch);
			rotatable.OnLowerThresholdReached.AddListener(OpenSwitch);
		}
	}
}
