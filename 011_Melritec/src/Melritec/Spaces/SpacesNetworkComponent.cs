/*
 * Base class for network components; the SpacesNetworkIdentity on the same object is looked up on
 * first access and then cached.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces
{
	[RequireComponent(typeof(SpacesNetworkIdentity))]
	public abstract class SpacesNetworkComponent : MonoBehaviour, ISpacesNetworkUpdateSender
	{
		private SpacesNetworkIdentity _identity;
		
		public SpacesNetworkIdentity identity
		{
			get
			{
				if (_identity == null)
					_identity = GetComponent<SpacesNetworkIdentity>();

				return _identity;
			}
		}

		public Action sendUpdateDelegate { get; set; }
    }
}
