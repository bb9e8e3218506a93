/*
 * Holds where a portal leads, either a workspace or a learning-content location identifier. It
 * also holds an optional token that names the content's network room, whether users are grouped by
 * event, and whether users without explicit access may pass.
 */
using UnityEngine;

namespace Melritec.Spaces
{
	public class Portal : MonoBehaviour
	{
		[Tooltip("The Identifier of the Workspace this portal leads to.")]
		public string workspaceIdentifier;

		[Tooltip("The Identifier of Learning Content (Location) this portal leads to. Only one of either workspaces or content should be specified.")]
		public string contentIdentifier;
		
		[Tooltip("On optional, arbitrary string used to distinguish the network room of the content instance.")]
		public string contentInstanceToken;

		[Tooltip("Move player into an instance created for the event user's group.")]
		public bool useEventGrouping = true;

		[Tooltip("When enabled, any user can use this portal. When disabled, only users with explicit access to the target workspace or content can use the portal.")]
		public bool allowPublicAccess = true;
	}
}
