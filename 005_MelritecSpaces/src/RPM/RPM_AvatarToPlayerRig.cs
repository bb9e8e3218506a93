/*
 * Attaches a freshly loaded avatar to the networked player prefab. Half-body avatars are parented
 * to the head transform and their hands are hidden. Full-body avatars stand on the prefab root and
 * are driven either by VR IK or by the desktop 2D animation controller, depending on whether the
 * player uses VR. For remote copies, the info collider, name label, voice visualizer and speaker
 * are reparented onto the avatar's head bones, and a blend shape controller is added. The client
 * with input authority publishes its avatar scale through a networked property, which the other
 * peers apply to their copies. DisconnectAvatar undoes the reparenting before the avatar is
 * destroyed.
 */
using ReadyPlayerMe.Core;
using Melritec.Spaces;
using Fusion;
using UnityEngine;
using Pritatec;
using Melritec.Spaces.RPM.AvatarIK;
using RootMotion.FinalIK;
using System;



namespace Melritec.Spaces.RPM
{
    public class RPM_AvatarToPlayerRig : NetworkBehaviour
    {
        // network and view references of avatars
        [SerializeField] SpacesAvatarSyncFusion spacesAvatarSyncFusion;

        // references for VR rig
        [SerializeField] Transform head;
        /// <summary>
        /// The network hands act as IK anchors on remote copies, as the sources for hand joint
        /// rotation transfer, and as the VR hands compared against the avatar hands for visibility.
        /// </summary>
        [SerializeField] Transform leftNetworkHand;
        [SerializeField] Transform rightNetworkHand;
        [SerializeField] Transform prefabRoot;
        [SerializeField] private Transform avatarInfoCollider;
        [SerializeField] private Transform avatarInfoLabel;
        [SerializeField] private Transform voiceVisualizer;
        [SerializeField] private Transform speaker;
        public Transform LeftNetworkHand => leftNetworkHand;
        public Transform RightNetworkHand => rightNetworkHand;


        GameObject avatarGO;
        public GameObject AvatarGO
        {
            get => avatarGO;
            private set => avatarGO = value;
        }

        // Hand attachment and offset
        [SerializeField] JointOffsets leftHandJointOffsets;
        [SerializeField] JointOffsets rightHandJointOffsets;
        TransferJointRotation leftHandTransfer;
        TransferJointRotation rightHandTransfer;

        ChangeVisibilityOnDistance leftVRHandVisibility;
        ChangeVisibilityOnDistance rightVRHandVisibility;

        LoadRPMAvatarIK avatarIK;

        /// <summary>
        /// Kept after chaining so that RescaleAvatar can read the avatar's outfit metadata later.
        /// </summary>
        CompletionEventArgs args;

        Transform _HeadTop_End;


        /// <summary>
        /// Searched for on first access and then cached; AvatarGO must already be set before this
        /// is read.
        /// </summary>
        public Transform HeadTop_End
        {
            get
            {
                if (_HeadTop_End == null)
                {
                    _HeadTop_End = AvatarGO.transform.FindChildRecursive("HeadTop_End");
                }
                return _HeadTop_End;
            }
        }

        public Vector3 avatarInFoLableToHeadOffset => avatarInfoLabelToHeadOffset;
        /// <summary>
        /// The half-body branch returns early, so it skips IK or desktop setup, the info and voice
        /// reparenting, and the blend shape controller. For full-body avatars, the avatar is placed
        /// on the ground before the VR or desktop setup runs.
        /// </summary>
        public void ChainAvatarToPlayerRig(CompletionEventArgs args)
        {
            AvatarGO = args.Avatar;
            this.args = args;
            if (args.Metadata.BodyType == BodyType.HalfBody)
            {
                PlaceHalfbodyAvatarOntoHeadTransform();
                ReduceHandsToZero();
                return;
            }

            // Connect Head- and Hand References to Players Rigidbody
            PlaceFullbodyAvatarOntoGround();

            // If LocalPlayer is on VR -> Connect Rigidbodies and Transforms to VR Rig
            if (spacesAvatarSyncFusion.PlayerInfoRef.UsesVR)
            {
                SetupVR(args);
            }

            // Else, connect Rigidbodies etc. to desktop equipment. 
            else
            {
                SetupDesktop(args);
            }
            SetupVoiceVisualizerAndAvatarInfo(args.Avatar.transform);
            SetupBlendShapesController(args.Avatar);
        }

        /// <summary>
        /// Returns each helper transform to the prefab root at its local origin. The avatar object
        /// itself is left for the caller to destroy.
        /// </summary>
        public void DisconnectAvatar()
        {

            avatarInfoCollider.SetParent(prefabRoot);
            avatarInfoCollider.localPosition = Vector3.zero;
            avatarInfoLabel.SetParent(prefabRoot);
            avatarInfoLabel.localPosition = Vector3.zero;
            voiceVisualizer.SetParent(prefabRoot);
            voiceVisualizer.localPosition = Vector3.zero;
            voiceVisualizer.localRotation = Quaternion.identity;
            speaker.SetParent(prefabRoot);
            speaker.localPosition = Vector3.zero;

        }

        /// <summary>
        /// Parented without keeping its world position, then set to a fixed local offset, so the
        /// half body follows every head movement.
        /// </summary>
        private void PlaceHalfbodyAvatarOntoHeadTransform()
        {
            avatarGO.transform.SetParent(head, false);
           
            avatarGO.transform.localPosition = new Vector3(0f, -0.67f, -0.1f);
        }

        private void PlaceFullbodyAvatarOntoGround()
        {
            avatarGO.transform.SetParent(prefabRoot, false);
            avatarGO.transform.localPosition = Vector3.zero;

        }

        /// <summary>
        /// On the input-authority client, the IK anchors are the local controllers found in the
        /// scene; on remote copies they are the networked hand transforms.
        /// </summary>
        private void SetupVR(CompletionEventArgs args)
        {
            // Setup avatarIK.
            avatarIK = GetComponent<LoadRPMAvatarIK>();
            avatarIK.centerEyeAnchor = head;
            if (Object.HasInputAuthority)
            {
                var controllers = FindObjectsOfType<ControllerOffset>();
                foreach (var c in controllers)
                {
                    if (c.hand == ControllerOffset.Hand.Left)
                        avatarIK.leftHandAnchor = c.handAnchor;
                    else if (c.hand == ControllerOffset.Hand.Right)
                        avatarIK.rightHandAnchor = c.handAnchor;
                }
            }
            else
            {
                avatarIK.leftHandAnchor = leftNetworkHand;
                avatarIK.rightHandAnchor = rightNetworkHand;
            }

            // Setup IK
            if (Object.HasInputAuthority)
            {
                // The local client sizes the IK from its own body height, hides the avatar's head
                // by scaling it to zero, then rescales and publishes the resulting scale.
                avatarIK.Setup_VRIK(args.Avatar, LocalPlayer.LocalUserBodyHeight);
                AvatarScale = AvatarGO.transform.localScale;
                AvatarGO.GetComponent<RPM_AvatarRigReferences>().GetHead.localScale = Vector3.zero;
                RescaleAvatar();
            }
            else
            {
                Debug.Log($"ASD: Avatar = {args.Avatar.name} and avatar scale: {AvatarScale}");
                // Remote copies pass zero for body height and instead take the scale that the
                // owning client published.
                avatarIK.Setup_VRIK(args.Avatar, 0);
                SetAvatarScale(AvatarScale);
            }

            // Setup Joint Transfer
            SetupJointRotationTransferForHands(args.Avatar);

            SetupHandVisibilityManagement();

        }
        /// <summary>
        /// Guarded because the networked scale can change before any avatar has been loaded on this
        /// peer.
        /// </summary>
        void SetAvatarScale(Vector3 avatarScale)
        {
            if (AvatarGO != null)
            {
                AvatarGO.transform.localScale = avatarScale;
            }
        }

        /// <summary>
        /// Whenever the value changes, the callback applies it to this peer's avatar copy; until
        /// then the scale stays at one.
        /// </summary>
        [Networked(OnChanged = nameof(OnAvatarScaleChanged))]
        Vector3 AvatarScale { get; set; } = Vector3.one;

        protected static void OnAvatarScaleChanged(Changed<RPM_AvatarToPlayerRig> changed)
        {
            changed.Behaviour.SetAvatarScale(changed.Behaviour.AvatarScale);
        }

        /// <summary>
        /// Any previous transfer object is destroyed before a new one is created, so loading
        /// another avatar does not stack transfer objects. Each new object is parented under this
        /// behaviour.
        /// </summary>
        private void SetupJointRotationTransferForHands(GameObject avatar)
        {
            // Left Hand
            if (leftHandTransfer != null)
            {
                Destroy(leftHandTransfer.gameObject);
            }
            leftHandTransfer = new GameObject("Left Hand Joint Transfer").AddComponent<TransferJointRotation>();
            leftHandTransfer.transform.SetParent(transform);
            leftHandTransfer.source = leftNetworkHand;
            leftHandTransfer.target = avatar.transform;
            leftHandTransfer.jointOffsets = leftHandJointOffsets;

            // Right Hand
            if (rightHandTransfer != null)
            {
                Destroy(rightHandTransfer.gameObject);
            }
            rightHandTransfer = new GameObject("Right Hand Joint Transfer").AddComponent<TransferJointRotation>();
            rightHandTransfer.transform.SetParent(transform);
            rightHandTransfer.source = rightNetworkHand;
            rightHandTransfer.target = avatar.transform;
            rightHandTransfer.jointOffsets = rightHandJointOffsets;
        }

        /// <summary>
        /// Only the input-authority client gets distance-based hand visibility managers. Remote
        /// copies simply hide the networked hand meshes, so only the avatar's hands are shown.
        /// </summary>
        private void SetupHandVisibilityManagement()
        {
            // VISIBILITY MANAGEMENT
            if (Object.HasInputAuthority)
            {

                // Left VR Hand
                if (leftVRHandVisibility != null)
                {
                    Destroy(leftVRHandVisibility.gameObject);
                }
                leftVRHandVisibility = new GameObject("Left VR Hand Visibility Manager").AddComponent<ChangeVisibilityOnDistance>();
                leftVRHandVisibility.transform.SetParent(transform);
                leftVRHandVisibility.vrHand = leftNetworkHand;
                leftVRHandVisibility.avatarHand = AvatarGO.GetComponent<RPM_AvatarRigReferences>().GetLeftHand; //get leftAvatarHand;

                // Right VR Hand
                if (rightVRHandVisibility != null)
                {
                    Destroy(rightVRHandVisibility.gameObject);
                }
                rightVRHandVisibility = new GameObject("Right VR Hand Visibility Manager").AddComponent<ChangeVisibilityOnDistance>();
                rightVRHandVisibility.transform.SetParent(transform);
                rightVRHandVisibility.vrHand = rightNetworkHand;
                rightVRHandVisibility.avatarHand = AvatarGO.GetComponent<RPM_AvatarRigReferences>().GetRightHand; //get rightAvatarHand;
            }

            else
            {
                leftNetworkHand.GetComponentInChildren<SkinnedMeshRenderer>().enabled = false;
                rightNetworkHand.GetComponentInChildren<SkinnedMeshRenderer>().enabled = false;
            }

        }

        /// <summary>
        /// The scale is body height divided by 1.7 for masculine outfits and by 1.6 otherwise: a
        /// height of 1.87 gives 1.1, and 1.6 with a non-masculine outfit gives 1.0. It relies on
        /// args and the VRIK component from an earlier chain call, and only the input-authority
        /// client republishes the scale.
        /// </summary>
        [ContextMenu("Rescale Avatar")]
        public void RescaleAvatar()
        {
            VRIK mainVRIK = avatarGO.GetComponent<VRIK>();

            if (args.Metadata.OutfitGender == OutfitGender.Masculine)
            {
                mainVRIK.references.root.localScale = Vector3.one * (LocalPlayer.LocalUserBodyHeight / 1.7f);
            }

            else
            {
                mainVRIK.references.root.localScale = Vector3.one * (LocalPlayer.LocalUserBodyHeight / 1.6f);
            }
            if (Object.HasInputAuthority)
            {
                AvatarScale = AvatarGO.transform.localScale;
            }


        }

        /// <summary>
        /// The local user's own avatar is hidden while the first-person view is active.
        /// </summary>
        private void SetupDesktop(CompletionEventArgs args)
        {
            RPM_Avatar2DAnimationController avatar2DAnimationController = GetComponent<RPM_Avatar2DAnimationController>();
            avatar2DAnimationController.Setup2DAnimationControl(args);
            avatar2DAnimationController.SetAvatarMode();

            // The Local User does not need to see their own Avatar in 1st Person
            if (Object.HasInputAuthority)
            {
                GetComponent<RPM_AvatarManager>().ShowAvatar(!PlayerViewChanger.Instance.IsFirstPersonView);
            }
        }

        /// <summary>
        /// These offsets are applied in the local space of whichever bone or root each helper ends
        /// up parented to.
        /// </summary>
        [SerializeField] Vector3 avatarInfoColliderToRigOffset = Vector3.zero;
        [SerializeField] Vector3 avatarInfoLabelToHeadOffset = Vector3.zero;
        [SerializeField] Vector3 voiceVisualizerToHeadOffset = Vector3.zero;

        /// <summary>
        /// For the local user, the collider and label are simply deactivated, and the early return
        /// leaves the visualizer and speaker where they are. For remote copies, each helper falls
        /// back to the prefab root when its head bone is not found; the label then uses the sum of
        /// both offsets.
        /// </summary>
        private void SetupVoiceVisualizerAndAvatarInfo(Transform avatarBaseTransform)
        {
            
            if (Object.HasInputAuthority)
            {
                avatarInfoCollider.gameObject.SetActive(false);
                avatarInfoLabel.gameObject.SetActive(false);
                return;

            }
            Transform head = avatarBaseTransform.FindChildRecursive("Head");
            if (head != null)
            {
                avatarInfoCollider.SetParent(head);
                avatarInfoCollider.localPosition = avatarInfoColliderToRigOffset;
                avatarInfoCollider.localRotation = Quaternion.identity;
            }
            else
            {
                avatarInfoCollider.SetParent(prefabRoot);
            }
            
            // As test for AvatarInfoLabel
            Transform testHead = avatarBaseTransform.FindChildRecursive("HeadTop_End");
            Debug.Log($"Head: { testHead!=null} and name: {testHead?.name}");
            if (testHead != null)
            {
                avatarInfoLabel.SetParent(testHead);
                avatarInfoLabel.localPosition = avatarInfoLabelToHeadOffset;
            }
            else
            {
                avatarInfoLabel.SetParent(prefabRoot);
                avatarInfoLabel.localPosition = avatarInfoLabelToHeadOffset + avatarInfoColliderToRigOffset;
            }
            
            // The visualizer and speaker move only when the Head bone exists; otherwise they keep
            // their current parent and position.
            if (head != null )
            {
                voiceVisualizer.SetParent(head);
                voiceVisualizer.localPosition = voiceVisualizerToHeadOffset;
                voiceVisualizer.localRotation = Quaternion.identity;
                speaker.SetParent(head);
                speaker.localPosition = voiceVisualizerToHeadOffset;
                speaker.localRotation = Quaternion.identity;
            }         
            
        }

        /// <summary>
        /// The controller uses the first skinned mesh renderer found under the avatar and is added
        /// to the avatar itself, so it is destroyed along with it.
        /// </summary>
        private void SetupBlendShapesController(GameObject avatar)
        {
            SkinnedMeshRenderer renderer = avatar.GetComponentInChildren<SkinnedMeshRenderer>();
            if (renderer)
            {
                
                RPM_BlendShapeController blendShapeController = avatar.AddComponent<RPM_BlendShapeController>();
                blendShapeController.Setup(renderer);
            }
            else
            {
                Debug.LogError("RPM Avatar has no SkinnedMeshRenderer for Blendshapes.");
            }
        }

        /// <summary>
        /// Half-body avatars hide both hands by scaling their transforms to zero rather than
        /// disabling any renderer.
        /// </summary>
        private void ReduceHandsToZero()
        {
            avatarGO.GetComponent<RPM_AvatarRigReferences>().GetRightHand.localScale = Vector3.zero;
            avatarGO.GetComponent<RPM_AvatarRigReferences>().GetLeftHand.localScale = Vector3.zero;

        }
    }

}
