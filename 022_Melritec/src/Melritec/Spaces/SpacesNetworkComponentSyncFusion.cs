/*
 * Mirrors the state of several interactive components on a networked identity through Fusion
 * networked structs: transform, rotatable, snap field, quiz, flip switch, pressable, kinematic
 * pullable, highlight and the interactable flag. Each kind follows one pattern. The state
 * authority reads its component in XLocalToNetwork and replaces the whole struct. The static
 * change callback then runs XNetworkToLocal only on peers without state authority, which write the
 * values into the first matching component found by FirstOfTypeOrDefault. The interactable flag
 * also listens for local changes and requests authority when needed; while a reset runs or
 * authority is missing, it defers the push and retries on the identity's next authority change.
 */
using System;
using Fusion;
using Fusion.XR.Shared;
using UnityEngine;
using UnityEngine.Scripting;
using Pritatec;


namespace Melritec.Spaces
{
    public partial class SpacesNetworkComponentSyncFusion : SpacesNetworkSyncFusion<SpacesNetworkComponent>
    {   
        /// <summary>
        /// Inspector-assigned components, exposed read-only to subclasses as
        /// spacesNetworkSyncObjects.
        /// </summary>
        [SerializeField] private SpacesNetworkComponent[] spacesNetworkComponents;
        protected SpacesNetworkComponent[] spacesNetworkSyncObjects => spacesNetworkComponents;

        // The local Interactable flag is mirrored through networkInteractableSync.
        // Local changes are pushed from OnLocalInteractableChanged.
        private Interactable _interactable;
        /// <summary>
        /// Non-null means ConnectTo has already run, so the guard there rejects a second connection
        /// until Despawned clears it.
        /// </summary>
        private SpacesNetworkIdentity _cachedIdentity;
        /// <summary>
        /// Echo guard that is true only while InteractableNetworkToLocal writes IsInteractable. The
        /// change event raised by that write then neither requests authority nor pushes the value
        /// back.
        /// </summary>
        private bool _applyingInteractableFromNetwork;
        /// <summary>
        /// Set while OnLocalInteractableChanged awaits authority. Further local changes during that
        /// wait return early, and the eventual push reads the current IsInteractable. For example,
        /// true→false→true during one wait sends only the final true.
        /// </summary>
        private bool _interactableAuthorityRequestInFlight;
        /// <summary>
        /// Records a local flag change that could not be pushed yet. It is consumed by
        /// ReconcileInteractableOnAuthorityGained and cleared on every successful push and on
        /// Despawned.
        /// </summary>
        private bool _pendingFlagPush;

        // Reset sources on the identity, cached once at ConnectTo.
        private IResettable[] _resettables;
        private SpacesNetworkResettable[] _resetProviders;

        public override void ConnectTo(SpacesNetworkIdentity spacesNetworkIdentity) 
        {           
            // A second call logs an error and returns without touching the existing subscriptions
            // or cached components.
            if(_cachedIdentity != null)
            {
                Debug.LogError("SpacesNetworkComponentSyncFusion is already connected!", this);
                return;
            }

            _cachedIdentity = spacesNetworkIdentity;

            _interactable = spacesNetworkIdentity.GetComponent<Interactable>();
            _resettables = spacesNetworkIdentity.GetComponents<IResettable>();
            _resetProviders = spacesNetworkIdentity.GetComponents<SpacesNetworkResettable>();
            if (_interactable != null)
            {
                // Removing before adding leaves exactly one subscription, so one flag change never
                // pushes twice. Authority changes are watched only when an Interactable exists,
                // because they serve only the deferred flag push.
                _interactable.OnIsInteractableChanged -= OnLocalInteractableChanged;
                _interactable.OnIsInteractableChanged += OnLocalInteractableChanged;
                _cachedIdentity.OnAuthorityChanged -= ReconcileInteractableOnAuthorityGained;
                _cachedIdentity.OnAuthorityChanged += ReconcileInteractableOnAuthorityGained;
            }

            base.ConnectTo(spacesNetworkIdentity);

            // Only peers without state authority initialize the transform component here, and only
            // if one is found.
            var t = this.FirstOfTypeOrDefault<SpacesNetworkTransform>();
            if (!HasStateAuthority && t != null)
            {
                t.InitializeIfNecessary();
            }
        }

        /// <summary>
        /// Fires when the local <see cref="Interactable.IsInteractable"/> flag changes. Lazily
        /// acquires authority if the local client doesn't own the object (mirrors
        /// SpacesNetworkEventSyncFusion.LocalToNetwork) and pushes the new value into the synced
        /// struct. Skips silently while the echo guard is up so a remote-driven apply doesn't
        /// loop back through authority.
        ///
        /// Waits for authority via WaitForAuthority with an 8 second timeout, and defers the push
        /// while a reset is in progress — see <see cref="IsResetInProgress"/>.
        /// </summary>
        private async void OnLocalInteractableChanged()
        {
            // Ignores writes made by InteractableNetworkToLocal, as well as changes that arrive
            // before ConnectTo or after Despawned.
            if(_applyingInteractableFromNetwork) return;
            if(_interactable == null || _cachedIdentity == null) return;

            // With authority already held, the current value is pushed at once and any earlier
            // deferred push is dropped, since it would send the same current value.
            if(_cachedIdentity.HasAuthority)
            {
                _pendingFlagPush = false;
                InteractableLocalToNetwork();
                return;
            }

            // Defer the push until authority is gained (ReconcileInteractableOnAuthorityGained).
            if(IsResetInProgress())
            {
                _pendingFlagPush = true;
                return;
            }

            // Single in-flight request: collapses bursts of intermediate values into one round-trip.
            if(_interactableAuthorityRequestInFlight) return;
            _interactableAuthorityRequestInFlight = true;

            // The in-flight flag is cleared in finally, so a timeout or an exception never blocks
            // later changes from requesting authority.
            try
            {
                // Only the boolean result is used. The object may have been despawned during the
                // wait, which the _interactable check covers.
                bool hasAuthority = await _cachedIdentity.WaitForAuthority(8f);
                if(hasAuthority && _interactable != null)
                {
                    _pendingFlagPush = false;
                    InteractableLocalToNetwork();
                    return;
                }

                // After a timeout the push stays pending for the next authority change. If
                // authority arrived but _interactable is gone, nothing is pushed and nothing is
                // marked pending.
                if(!hasAuthority)
                {
                    _pendingFlagPush = true;
                    Debug.LogWarning("SpacesNetworkComponentSyncFusion: could not get authority to sync IsInteractable; will retry on next authority gain.", this);
                }
            }
            finally
            {
                _interactableAuthorityRequestInFlight = false;
            }
        }

        /// <summary>
        /// Handler for the identity's OnAuthorityChanged, which fires on every authority change.
        /// The Object.HasStateAuthority check filters out losses and leaves _pendingFlagPush set
        /// for a later change.
        /// </summary>
        private void ReconcileInteractableOnAuthorityGained()
        {
            if(!_pendingFlagPush) return;
            if(_interactable == null || Object == null || !Object.HasStateAuthority) return;
            // Cleared before the comparison, so the deferred push is consumed once whether or not
            // it ends up being sent.
            _pendingFlagPush = false;

            // Stale-intent gate: remote Enable/Disable may have landed during the deferred window.
            if(_interactable.IsInteractable == networkInteractableSync.isInteractable)
            {
                // networkInteractableSync already matches — drop the deferred push.
                return;
            }

            // The local flag still differs from the synced one (for example local false, synced
            // true), so the local value is written.
            InteractableLocalToNetwork();
        }

        /// <summary>
        /// True while any wired <see cref="SpacesNetworkResettable"/> or <see cref="IResettable"/>
        /// reports IsResetting.
        /// </summary>
        private bool IsResetInProgress()
        {
            // Either array is null before ConnectTo and after Despawned, and null entries are
            // skipped. The first resetting source ends the scan.
            if (_resetProviders != null)
            {
                for (int i = 0; i < _resetProviders.Length; i++)
                    if (_resetProviders[i] != null && _resetProviders[i].IsResetting) return true;
            }
            if (_resettables != null)
            {
                for (int i = 0; i < _resettables.Length; i++)
                    if (_resettables[i] != null && _resettables[i].IsResetting) return true;
            }
            // Also reached when both arrays are null or empty.
            return false;
        }

        /// <summary>
        /// Undoes ConnectTo by unsubscribing both handlers and dropping the cached references and
        /// any pending push. With _cachedIdentity null, a later ConnectTo is accepted again. The
        /// base cleanup runs last.
        /// </summary>
        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            if (_interactable != null)
                _interactable.OnIsInteractableChanged -= OnLocalInteractableChanged;
            if (_cachedIdentity != null)
                _cachedIdentity.OnAuthorityChanged -= ReconcileInteractableOnAuthorityGained;
            _interactable = null;
            _cachedIdentity = null;
            _resettables = null;
            _resetProviders = null;
            _pendingFlagPush = false;
            base.Despawned(runner, hasState);
        }

        //--------------------------------------

        [DefaultForProperty(nameof(networkTransformSync), 1, 11)]
        [SerializeField]
        private NetworkTransformStruct _networkTransformSync;


        #region Network Transform

        #pragma warning disable IDE0051 // Remove unused private members
        /// <summary>
        /// Change callback for networkTransformSync. [Preserve] keeps Unity's managed code
        /// stripping from removing it. The state authority skips it because that peer produced the
        /// value.
        /// </summary>
        [Preserve]
        public static void OnNetworkTransformChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if(!changed.Behaviour.HasStateAuthority)
                changed.Behaviour.TransformNetworkToLocal();
        }
        #pragma warning restore IDE0051 // Remove unused private members

        /// <summary>
        /// Writes into the target fields of the first SpacesNetworkTransform rather than into its
        /// Transform directly, and does nothing if there is none.
        /// </summary>
        public void TransformNetworkToLocal()
        {
            var t = this.FirstOfTypeOrDefault<SpacesNetworkTransform>();
            if(t != null)
            {
                t.targetPosition = networkTransformSync.position;
                t.targetRotation = networkTransformSync.rotation;
                t.targetScale = networkTransformSync.scale;
                t.targetIsGrabbed = networkTransformSync.isGrabbed;
            }
        }

        /// <summary>
        /// Position and rotation are taken in world space, scale as localScale, and isGrabbed from
        /// the component's target field. The whole struct is replaced, so any struct field not set
        /// here returns to its default.
        /// </summary>
        public void TransformLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var syncer = this.FirstOfTypeOrDefault<SpacesNetworkTransform>();
                if (syncer != null)
                {
                    networkTransformSync = new NetworkTransformStruct
                    {
                        position = syncer.transform.position,
                        rotation = syncer.transform.rotation,
                        scale = syncer.transform.localScale,
                        isGrabbed = syncer.targetIsGrabbed
                    };
                }
            }
        }
        #endregion

        //-------------------------------
        [DefaultForProperty(nameof(networkRotatableSync), 12, 1)]
        [SerializeField]
        private NetworkRotatableStruct _networkRotatableSync;


        #region Network Rotatable

        
        #pragma warning disable IDE0051 // Remove unused private members
        /// <summary>
        /// Same authority filter as the transform callback, applied to networkRotatableSync.
        /// </summary>
        [Preserve]
        public static void OnNetworkRotatableChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
                changed.Behaviour.RotatableNetworkToLocal();
        }
        #pragma warning restore IDE0051 // Remove unused private members
        
        /// <summary>
        /// Only the accumulated turn angle is synced, and it is handed to the rotatable as a
        /// target.
        /// </summary>
        public void RotatableNetworkToLocal()
        {
            var r = this.FirstOfTypeOrDefault<SpacesNetworkRotatable>();
            if (r != null)
            {
                r.targetTotalTurnAngle = networkRotatableSync.totalTurnAngle;
            }
        }

        /// <summary>
        /// Reads the actual TotalTurnedAngle of the wrapped rotatable, not the component's target
        /// field.
        /// </summary>
        public void RotatableLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var syncer = this.FirstOfTypeOrDefault<SpacesNetworkRotatable>();
                if (syncer != null)
                {
                    networkRotatableSync = new NetworkRotatableStruct
                    {
                        totalTurnAngle = syncer.rotatable.TotalTurnedAngle,
                    };
                }
            }
        }
        #endregion

        //---------------------------
        [DefaultForProperty(nameof(networkSnapFieldSync), 13, 2)]
        [SerializeField]
        private NetworkSnapFieldStruct _networkSnapFieldSync;


        #region Network SnapField
        #pragma warning disable IDE0051 // Remove unused private members
        [Preserve]
        public static void OnNetworkSnapFieldChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
                changed.Behaviour.SnapFieldNetworkToLocal();
        }
        #pragma warning restore IDE0051 // Remove unused private members
        /// <summary>
        /// Both fields are set before the snap field's NetworkToLocal runs, so it sees the snapped
        /// object id and the lock state together.
        /// </summary>
        public void SnapFieldNetworkToLocal()
        {
            var n = this.FirstOfTypeOrDefault<SpacesNetworkSnapfield>();
            if (n != null)
            {
                n.snappedObjectID = networkSnapFieldSync.snappedObjectId;
                n.isLocked = networkSnapFieldSync.isLocked;
                n.NetworkToLocal();
            }
        }

        public void SnapFieldLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var syncer = this.FirstOfTypeOrDefault<SpacesNetworkSnapfield>();
                if (syncer != null)
                {
                    networkSnapFieldSync = new NetworkSnapFieldStruct
                    {
                        snappedObjectId = syncer.snappedObjectID,
                        isLocked = syncer.isLocked
                    };
                    
                }
            }
        }
        #endregion

        //-----------------------------
        [DefaultForProperty(nameof(networkQuizSync), 15, 4)]
        [SerializeField]
        private NetworkQuizStruct _networkQuizSync;

        #region Network Quiz
        #pragma warning disable IDE0051 // Remove unused private members
        [Preserve]
        public static void OnNetworkQuizChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
                changed.Behaviour.QuizNetworkToLocal();
        }
        #pragma warning restore IDE0051 // Remove unused private members
        /// <summary>
        /// The four targets are set first, then the quiz's NetworkToLocal runs as a coroutine owned
        /// by this behaviour. That coroutine stops if this GameObject is deactivated or this
        /// behaviour destroyed, and each change starts another one even while an earlier one is
        /// still running.
        /// </summary>
        public void QuizNetworkToLocal()
        {
            var n = this.FirstOfTypeOrDefault<SpacesNetworkQuiz>();
            if (n != null)
            {
                n.targetRandomSeed = networkQuizSync.randomSeed;
                n.targetQuizAttempts = networkQuizSync.quizAttempts;
                n.targetQuestionIndex = networkQuizSync.questionIndex;
                n.targetAnswerIndex = networkQuizSync.answerIndex;
                StartCoroutine(n.NetworkToLocal());
            }
        }

        /// <summary>
        /// Sends the quiz's current seed, attempt count, question index and answer index, which
        /// receivers get as target values.
        /// </summary>
        public void QuizLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var syncer = this.FirstOfTypeOrDefault<SpacesNetworkQuiz>();
                if (syncer != null)
                {
                    networkQuizSync = new NetworkQuizStruct
                    {
                        randomSeed = syncer.currentRandomSeed,
                        quizAttempts = syncer.currentQuizAttempts,
                        questionIndex = syncer.currentQuestionIndex,
                        answerIndex = syncer.currentAnswerIndex,
                    };
                }
            }
        }
        #endregion

        //-----------------------------
        [DefaultForProperty(nameof(networkFlipSwitchSync), 19, 1)]
        [SerializeField]
        private NetworkFlipSwitchStruct _networkFlipSwitchSync;

        #region Network Flip Switch
        #pragma warning disable IDE0051 // Remove unused private members
        [Preserve]
        public static void OnNetworkFlipSwitchChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
                changed.Behaviour.FlipSwitchNetworkToLocal();
        }
        #pragma warning restore IDE0051 // Remove unused private members
        /// <summary>
        /// isFlippedUp is set before the switch's NetworkToLocal runs.
        /// </summary>
        public void FlipSwitchNetworkToLocal()
        {
            var n = this.FirstOfTypeOrDefault<SpacesNetworkFlipSwitch>();
            if (n != null)
            {
                n.isFlippedUp = networkFlipSwitchSync.isFlippedUp;
                n.NetworkToLocal();
            }
        }

        public void FlipSwitchLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var syncer = this.FirstOfTypeOrDefault<SpacesNetworkFlipSwitch>();
                if (syncer != null)
                {
                    networkFlipSwitchSync = new NetworkFlipSwitchStruct
                    {
                        isFlippedUp = syncer.isFlippedUp,
                    };
                }
            }
        }
        #endregion

        //-----------------------------
        [DefaultForProperty(nameof(networkPressableSync), 20, 1)]
        [SerializeField]
        private NetworkPressableStruct _networkPressableSync;

        #region Network Pressable
        #pragma warning disable IDE0051 // Remove unused private members
        [Preserve]
        public static void OnNetworkPressableChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
                changed.Behaviour.PressableNetworkToLocal();
        }
        #pragma warning restore IDE0051 // Remove unused private members
        /// <summary>
        /// Unlike the other kinds, the pressed state is passed as an argument rather than written
        /// to a field.
        /// </summary>
        public void PressableNetworkToLocal()
        {
            var n = this.FirstOfTypeOrDefault<SpacesNetworkPressable>();
            if (n != null)
            {
                n.NetworkToLocal(networkPressableSync.isPressed);
            }
        }

        /// <summary>
        /// Reads IsButtonPressed from the wrapped pressable.
        /// </summary>
        public void PressableLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var syncer = this.FirstOfTypeOrDefault<SpacesNetworkPressable>();
                if (syncer != null)
                {
                    networkPressableSync = new NetworkPressableStruct
                    {
                        isPressed = syncer.pressable.IsButtonPressed,
                    };
                }
            }
        }
        #endregion

        //-----------------------------
        [DefaultForProperty(nameof(networkKinematicPullableSync), 21, 1)]
        [SerializeField]
        private NetworkKinematicPullableStruct _networkKinematicPullableSync;

        #region Network Kinematic Pullable
        #pragma warning disable IDE0051 // Remove unused private members
        [Preserve]
        public static void OnNetworkKinematicPullableChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
                changed.Behaviour.KinematicPullableNetworkToLocal();
        }
        #pragma warning restore IDE0051 // Remove unused private members
        /// <summary>
        /// The target distance is written before SyncValue is called on the component.
        /// </summary>
        public void KinematicPullableNetworkToLocal()
        {
            var n = this.FirstOfTypeOrDefault<SpacesNetworkKinematicPullable>();
            if (n != null)
            {
                n.targetDistance = networkKinematicPullableSync.distance;
                n.SyncValue();
            }
        }

        public void KinematicPullableLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var syncer = this.FirstOfTypeOrDefault<SpacesNetworkKinematicPullable>();
                if (syncer != null)
                {
                    networkKinematicPullableSync = new NetworkKinematicPullableStruct
                    {
                        distance = syncer.kinematicPullable.distance
                    };
                }
            }
        }
        #endregion
        //-----------------------------
        [DefaultForProperty(nameof(networkHighlightSync), 22, 6)]
        [SerializeField]
        private NetworkHighlightStruct _networkHighlightSync;

        #region Network Marker
        #pragma warning disable IDE0051 // Remove unused private members
        [Preserve]
        public static void OnNetworkHighlightChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
                changed.Behaviour.HighlightNetworkToLocal();
        }
        #pragma warning restore IDE0051 // Remove unused private members
        /// <summary>
        /// The mark, the has-color flag and the color are all set before the controller's
        /// NetworkToLocal runs.
        /// </summary>
        public void HighlightNetworkToLocal()
        {
            var n = this.FirstOfTypeOrDefault<SpacesNetworkHighlightController>();
            if (n != null)
            {
                n.isMarked = networkHighlightSync.isMarked;
                n.hasMarkedColor = networkHighlightSync.hasColor;
                n.markedColor = networkHighlightSync.color;
                n.NetworkToLocal();
            }
        }

        /// <summary>
        /// All three values are copied, so the color is sent even when hasMarkedColor is false.
        /// </summary>
        public void HighlightLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var syncer = this.FirstOfTypeOrDefault<SpacesNetworkHighlightController>();
                if (syncer != null)
                {
                    networkHighlightSync = new NetworkHighlightStruct
                    {
                        isMarked = syncer.isMarked,
                        hasColor = syncer.hasMarkedColor,
                        color = syncer.markedColor
                    };
                    
                }
            }
        }
        #endregion

        //-----------------------------
        [DefaultForProperty(nameof(networkInteractableSync), 28, 1)]
        [SerializeField]
        private NetworkInteractableStruct _networkInteractableSync;

        #region Network Interactable
        #pragma warning disable IDE0051 // Remove unused private members
        [Preserve]
        public static void OnNetworkInteractableChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
                changed.Behaviour.InteractableNetworkToLocal();
        }
        #pragma warning restore IDE0051 // Remove unused private members
        /// <summary>
        /// Writes only when the values differ, so an unchanged flag raises no change event. The
        /// echo guard stays up during the setter and is dropped in finally even if a handler
        /// throws. It only covers change events that the setter raises synchronously.
        /// </summary>
        public void InteractableNetworkToLocal()
        {
            if (_interactable != null && _interactable.IsInteractable != networkInteractableSync.isInteractable)
            {
                _applyingInteractableFromNetwork = true;
                try
                {
                    _interactable.IsInteractable = networkInteractableSync.isInteractable;
                }
                finally
                {
                    _applyingInteractableFromNetwork = false;
                }
            }
        }

        /// <summary>
        /// Needs _interactable, which only ConnectTo sets, so nothing is written before connection
        /// or after Despawned.
        /// </summary>
        public void InteractableLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority && _interactable != null)
            {
                networkInteractableSync = new NetworkInteractableStruct
                {
                    isInteractable = _interactable.IsInteractable
                };
            }
        }
        #endregion

        /// <summary>
        /// Applies every synced struct to its component. Each step is a no-op when its component is
        /// missing, and unlike the change callbacks nothing here checks authority.
        /// </summary>
        public override void NetworkToLocal()
        {        
            TransformNetworkToLocal();
            RotatableNetworkToLocal();
            SnapFieldNetworkToLocal();
            QuizNetworkToLocal();
            FlipSwitchNetworkToLocal();
            PressableNetworkToLocal();
            KinematicPullableNetworkToLocal();
            HighlightNetworkToLocal();
            InteractableNetworkToLocal();
        }

        /// <summary>
        /// Each step writes only with state authority and an existing component, so on other peers
        /// the whole call changes nothing.
        /// </summary>
        public override void LocalToNetwork()
        {                 
            TransformLocalToNetwork();
            RotatableLocalToNetwork();
            SnapFieldLocalToNetwork();
            QuizLocalToNetwork();
            FlipSwitchLocalToNetwork();
            PressableLocalToNetwork();
            KinematicPullableLocalToNetwork();
            HighlightLocalToNetwork();
            InteractableLocalToNetwork();
        }

        /// <summary>
        /// The backing fields carry DefaultForProperty offsets and word counts that form one
        /// contiguous range: 1+11=12, 12+1=13, 13+2=15, 15+4=19, 19+1=20, 20+1=21, 21+1=22,
        /// 22+6=28, then 28+1. Resizing a struct means shifting every later offset, and a new
        /// struct needs a line here and in CopyStateToBackingFields.
        /// </summary>
        public override void CopyBackingFieldsToState(bool firstTime)
        {
            base.CopyBackingFieldsToState(firstTime);
            networkTransformSync = _networkTransformSync;
            networkRotatableSync = _networkRotatableSync;
            networkSnapFieldSync = _networkSnapFieldSync;
            networkQuizSync = _networkQuizSync;
            networkFlipSwitchSync = _networkFlipSwitchSync;
            networkPressableSync = _networkPressableSync;
            networkKinematicPullableSync = _networkKinematicPullableSync;
            networkHighlightSync = _networkHighlightSync;
            networkInteractableSync = _networkInteractableSync;
        }

        /// <summary>
        /// Reverse copy from networked state into the serialized fields, base first. The field list
        /// must match CopyBackingFieldsToState.
        /// </summary>
        public override void CopyStateToBackingFields()
        {
            base.CopyStateToBackingFields();
            _networkTransformSync = networkTransformSync;
            _networkRotatableSync = networkRotatableSync;
            _networkSnapFieldSync = networkSnapFieldSync;
            _networkQuizSync = networkQuizSync;
            _networkFlipSwitchSync = networkFlipSwitchSync;
            _networkPressableSync = networkPressableSync;
            _networkKinematicPullableSync = networkKinematicPullableSync;

            _networkHighlightSync = networkHighlightSync;
            _networkInteractableSync = networkInteractableSync;
        }
    }
}
