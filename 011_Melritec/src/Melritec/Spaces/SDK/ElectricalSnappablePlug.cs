/*
 * Connects a SpacesElectricalPlug to the snapping system. Snapping into a field that carries a
 * SpacesElectricalSocket calls PlugIntoSocket, and releasing calls Unplug.
 */
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces.SDK
{
	[RequireComponent(typeof(Snappable))]
	public class ElectricalSnappablePlug : SpacesElectricalPlug
	{

		private Snappable snappable;

		protected override void Start()
		{
			base.Start();

			snappable = GetComponent<Snappable>();
			snappable.OnSnappedInteraction += OnSnapped;
			snappable.OnReleasedInteraction += OnReleased;
		}

		private void OnSnapped(SnapField snapField, Snappable snappable)
		{
			SpacesElectricalSocket spacesElectricalSocket = snapField.GetComponent<Melritec.Spaces.SpacesElectricalSocket>();
			// A field without a socket is ignored when snapping, but releasing from it still calls
			// Unplug.
			if (spacesElectricalSocket != null)
			{
				PlugIntoSocket(spacesElectricalSocket);
			}
		}

		private void OnReleased(SnapField snapField, Snappable snappable)
		{
			Unplug();
		}
	}
}
