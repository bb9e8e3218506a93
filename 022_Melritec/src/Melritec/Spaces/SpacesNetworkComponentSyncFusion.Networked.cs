/*
 * Declares the networked state of SpacesNetworkComponentSyncFusion as nine Fusion-networked struct
 * properties. Each property is bound by nameof to its own OnChanged handler, so a change to one
 * property runs only that handler. Because nameof must name an existing member, renaming a handler
 * without updating the property that points to it fails to build.
 */
using Fusion;

namespace Melritec.Spaces
{
    [NetworkBehaviourWeaved(29)]
    public partial class SpacesNetworkComponentSyncFusion
    {
        // One networked struct per kind of scene component; the OnChanged handlers apply them on the other clients.
        [Networked(OnChanged = nameof(OnNetworkTransformChanged))]
        public NetworkTransformStruct networkTransformSync { get; set; }

        /// <summary>
        /// Each property holds a whole struct, so a field is changed by assigning a new struct
        /// value. C# does not allow modifying a field of a struct returned by a property.
        /// </summary>
        [Networked(OnChanged = nameof(OnNetworkRotatableChanged))]
        public NetworkRotatableStruct networkRotatableSync { get; set; }

        [Networked(OnChanged = nameof(OnNetworkSnapFieldChanged))]
        public NetworkSnapFieldStruct networkSnapFieldSync { get; set; }

        [Networked(OnChanged = nameof(OnNetworkQuizChanged))]
        public NetworkQuizStruct networkQuizSync { get; set; }

        [Networked(OnChanged = nameof(OnNetworkFlipSwitchChanged))]
        public NetworkFlipSwitchStruct networkFlipSwitchSync { get; set; }

        [Networked(OnChanged = nameof(OnNetworkPressableChanged))]
        public NetworkPressableStruct networkPressableSync { get; set; }

        [Networked(OnChanged = nameof(OnNetworkKinematicPullableChanged))]
        public NetworkKinematicPullableStruct networkKinematicPullableSync { get; set; }

        [Networked(OnChanged = nameof(OnNetworkHighlightChanged))]
        public NetworkHighlightStruct networkHighlightSync { get; set; }

        [Networked(OnChanged = nameof(OnNetworkInteractableChanged))]
        public NetworkInteractableStruct networkInteractableSync { get; set; }
    }
}
