/*
 * A resistor whose two connections must be plugs. Start only checks this, and logs an error tied
 * to this object when either connection is missing or is not a SpacesElectricalPlug.
 */
using UnityEngine;

namespace Melritec.Spaces.SDK
{
	public class SpacesElectricalCable : SpacesElectricalResistor
	{
		private SpacesElectricalPlug Plug1
		{
			get { return _connection1 as SpacesElectricalPlug; }
		}

		private SpacesElectricalPlug Plug2
		{
			get { return _connection2 as SpacesElectricalPlug; }
		}

		protected virtual void Start()
		{
			if (Plug1 == null || Plug2 == null)
			{
				Debug.LogError("Cable requires _connection1 and _connection2 to be SpacesElectricalPlug references.", gameObject);
			}
		}
	}
}
