/*
 * Declares the replicated state of a workspace object as Photon Fusion [Networked] properties on
 * the WorkspaceObject class. Every property but isPersisted names a change handler that Fusion
 * calls when its replicated value changes; isPersisted is synced with no callback. Text values use
 * fixed-capacity NetworkString types, whose type argument is the character capacity: 32, 64 or
 * 512.
 */
using Fusion;
using UnityEngine;

namespace Melritec.Spaces
{
    public partial class WorkspaceObject
    {
        // The networked state of a workspace object; the backing fields above hold the inspector values, and the
        // OnChanged handlers apply a changed value on every peer.
        [Networked]
        public NetworkBool isPersisted { get; set; }

        /// <summary>
        /// The name has a capacity of 32 characters.
        /// </summary>
        [Networked(OnChanged = nameof(WorkspaceObjectNameChanged))]
        public NetworkString<_32> workspaceObjectName { get; set; }

        [Networked(OnChanged = nameof(WorkspaceObjectIdChanged))]
        public uint workspaceObjectId { get; set; }

        /// <summary>
        /// Media ids have the same 32-character capacity as names.
        /// </summary>
        [Networked(OnChanged = nameof(MediumIdChanged))]
        public NetworkString<_32> mediaObjectId { get; set; }

        /// <summary>
        /// Replicated as an enum value, so every peer reads it against the same
        /// MediaController.MediaType members.
        /// </summary>
        [Networked(OnChanged = nameof(MediumTypeChanged))]
        public MediaController.MediaType mediaObjectType { get; set; }

        [Networked(OnChanged = nameof(MediumScaleChanged))]
        public Vector3 mediaObjectScale { get; set; }

        [Networked(OnChanged = nameof(ColorChanged))]
        public Color color { get; set; }

        [Networked(OnChanged = nameof(HasColorPropertyChanged))]
        public NetworkBool hasColorProperty { get; set; }

        [Networked(OnChanged = nameof(MediumInteractabilityChanged))]
        public NetworkBool mediumIsInteractable { get; set; }

        [Networked(OnChanged = nameof(WorkspaceObjectTypeChanged))]
        public WorkspaceObjectType workspaceObjectType { get; set; }

        [Networked(OnChanged = nameof(MediaWallActivationRadiusChanged))]
        public float mediaWallActivationRadius { get; set; }

        /// <summary>
        /// The whole id list is one JSON text within 512 characters; the URL list below has the
        /// same capacity.
        /// </summary>
        [Networked(OnChanged = nameof(MediaWallImageIdsChanged))]
        public NetworkString<_512> mediaWallImageIdsJson { get; set; }

        [Networked(OnChanged = nameof(MediaWallURLsChanged))]
        public NetworkString<_512> mediaWallURLsJson { get; set; }

        /// <summary>
        /// The portal and text fields below all have a capacity of 64 characters.
        /// </summary>
        [Networked(OnChanged = nameof(PortalWSIdentifierChanged))]
        public NetworkString<_64> portalWSIdentifierNet { get; set; }

        [Networked(OnChanged = nameof(PortalTitleChanged))]
        public NetworkString<_64> portalTitleNet { get; set; }

        [Networked(OnChanged = nameof(PortalAllowPublicAccessChanged))]
        public NetworkBool portalAllowPublicAccessNet { get; set; }

        [Networked(OnChanged = nameof(TextFieldContentChanged))]
        public NetworkString<_64> textFieldContentNet { get; set; }

        [Networked(OnChanged = nameof(LinkChanged))]
        public NetworkString<_64> linkNet { get; set; }
    }
}
