/*
 * Drives a networked Ready Player Me avatar on desktop. It picks the animator controller by gender
 * and view mode, rigs the right arm with FinalIK ArmIK and rotation limits copied from a reference
 * rig, and swaps the body for a floating head in flight mode. SetupDesktopAnimationControl must
 * run after the avatar loads, because the other methods use the bones, animator, ArmIK and
 * interaction visuals it assigns, and several of them return early until then. On the local
 * player, Update samples the CharacterController and input into PlayerAnimationRef and the IK
 * target pose into PlayerIkVectorsRef. IK target events choose a point, grab or reset blend and
 * record it in PlayerIkRef. On peers that receive those networked properties, the Fusion OnChanged
 * callbacks read them back and replay the animator parameters, IK blends, target pose, controller
 * choice and flight visuals.
 */
using Fusion;
using RootMotion.FinalIK;
using Melritec.Spaces.PlayerMovement;
using Pritatec;
using System.Collections;
using System.Runtime.InteropServices;
using UnityEngine;
using ReadyPlayerMe.Core;
using Spaces.Common;

namespace Melritec.Spaces.RPM
{


    public class RPM_AvatarDesktopAnimationController : NetworkBehaviour
    {
        /// <summary>
        /// Queried through isLocalPlayer, so that input sampling and IK event hookup run only for
        /// the local avatar.
        /// </summary>
        [SerializeField] private SpacesAvatarSyncFusion spacesAvatarSyncFusion;
        /// <summary>
        /// First-person controllers. The _3P pair below is used when the avatar is seen in third
        /// person, and each pair is chosen by OutfitGender.
        /// </summary>
        [SerializeField]
        private RuntimeAnimatorController animController_F;
        [SerializeField]
        private RuntimeAnimatorController animController_M;
        [SerializeField]
        private RuntimeAnimatorController animController_F_3P;
        [SerializeField]
        private RuntimeAnimatorController animController_M_3P;
        /// <summary>
        /// Root of a reference right-arm hierarchy whose RotationLimit components are copied onto
        /// the loaded avatar. Its first child at each level supplies the upper arm, forearm and
        /// hand limits.
        /// </summary>
        [SerializeField]
        private Transform rightShoulder;
        /// <summary>
        /// Template sphere that setup clones under Spine2 and hands to the hand target's
        /// HandTargetPositioner. Only its local position is reused, because the clone's scale is
        /// set by gender.
        /// </summary>
        [SerializeField]
        private SphereCollider ikProjectionSphere;
        SphereCollider ikProjectionSphereInstance;
        /// <summary>
        /// Prefab for the beam and particles. Its own localPosition is reused as the offset on the
        /// hand, both when it is instantiated and when it returns from flight.
        /// </summary>
        [SerializeField]
        private GameObject interactionVisuals;
        GameObject interactionVisualsInstance;
        private GameObject interactionParticles; // Auto-detected particle system from interactionVisualsInstance
        private Animator animator;
        private ArmIK armIK;
        /// <summary>
        /// Found by name as "IK Target" under this object's parent. The beam aims at it, and its
        /// pose is what PlayerIkVectorsRef replicates.
        /// </summary>
        private Transform desktopIkTarget;
        /// <summary>
        /// Found by name as "IK Hand Target" under this object's parent, and set as the ArmIK arm
        /// target.
        /// </summary>
        private Transform handIkTarget;
        private Transform hand;
        /// <summary>
        /// Handle to the weight blend that is currently running, kept so that a new IK request can
        /// stop it before starting another.
        /// </summary>
        private Coroutine switchTargetRoutine;
        /// <summary>
        /// First CharacterController found in the scene. While it is null, movement sampling and IK
        /// event hookup are skipped.
        /// </summary>
        private CharacterController localCharacterController;


        private OutfitGender gender;
        private Transform armature;
        private Transform head;
        /// <summary>
        /// Original parent of the head bone, recorded at setup so that DisableFlightVisuals can
        /// reattach the head.
        /// </summary>
        private Transform neck;
        private RPM_AvatarManager avatarManager;

        [SerializeField]
        private Material flightCamHeadMaterial;
        /// <summary>
        /// Head material cached on the first flight switch after setup. Null means nothing has been
        /// cached yet.
        /// </summary>
        private Material defaultMaterial;
        private Renderer renderer;
        [SerializeField]
        private GameObject trail;

        /// <summary>
        /// One enforcer per arm bone. Their limitStrength is written only through
        /// SetLimitEnforecment, so the shoulder's value stands for all four.
        /// </summary>
        private IKLimitEnforcer shoulderLimitEnforcer;
        private IKLimitEnforcer armLimitEnforcer;
        private IKLimitEnforcer foreArmLimitEnforcer;
        private IKLimitEnforcer handLimitEnforcer;
        private InteractionBeam beam;
        private SpacesDesktopPlayerController spacesDesktopPlayerController;

        /// <summary>
        /// Animator parameter names. HORIZONTAL and VERTICAL also name the input axes read in
        /// MovementEvaluation.
        /// </summary>
        private const string ISIDLE = "IsIdle";
        private const string ISWALKING = "IsWalking";
        private const string ISCROUCHING = "IsCrouching";
        private const string ISRUNNING = "IsRunning";
        private const string ISJUMPING = "IsJumping";
        private const string ISFALLING = "IsFalling";
        private const string HORIZONTAL = "Horizontal";
        private const string VERTICAL = "Vertical";

        /// <summary>
        /// Applies the local view mode. It selects the matching controller by gender and records
        /// the mode in the networked isFirstPerson so that receiving peers switch too. The
        /// interaction particles are hidden in first person and shown in third person.
        /// </summary>
        public void SetAvatarMode()
        {
            if (PlayerViewChanger.Instance.IsFirstPersonView)
            {
                if (animator != null)
                {
                    animator.runtimeAnimatorController =  gender == OutfitGender.Masculine ? animController_M :animController_F;
                }
                
                isFirstPerson = true;
                SetupParticles();
                if (interactionParticles != null)
                {
                    interactionParticles.SetActive(false);
                }
            }
            else
            {
                if (animator != null)
                {
                    animator.runtimeAnimatorController =  gender == OutfitGender.Masculine ?animController_M_3P : animController_F_3P;
                }
                
                isFirstPerson = false;
                SetupParticles();
                if (interactionParticles != null)
                {
                    interactionParticles.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Sets flight mode and applies its visuals. The camera zoom and distance change only
        /// happen on the input-authority peer in third person, and only when the mode actually
        /// changes. For example, InitFlighMode passes the current value, so toFlight equals
        /// isFlightMode and only the visuals are reapplied.
        /// </summary>
        public void SwitchFlightMode(bool toFlight)
        {
            if (HasInputAuthority && !PlayerViewChanger.Instance.IsFirstPersonView && toFlight != (bool)isFlightMode)
            {
                PlayerViewChanger.Instance.ToggleCameraZoom();
                PlayerViewChanger.Instance.UpdateAvatarVisuals(false);
                PlayerViewChanger.Instance.SetTargetDistance(0);
            }
            
            isFlightMode = toFlight;
            if (toFlight)
            {
                EnableFlightVisuals();
            }
            else
            {
                DisableFlightVisuals();
            }
        }

        /// <summary>
        /// Finds the particle system once, searching inactive children as well, and caches its
        /// GameObject. It does nothing before the visuals are instantiated or once a match is
        /// cached.
        /// </summary>
        private void SetupParticles()
        {
            if (interactionParticles == null && interactionVisualsInstance != null)
            {
                // Get the particle system from the prefab's hierarchy
                var particleSystem = interactionVisualsInstance.GetComponentInChildren<ParticleSystem>(true);
                if (particleSystem != null)
                {
                    interactionParticles = particleSystem.gameObject;
                }
            }
        }

        /// <summary>
        /// A change to isFirstPerson runs SetAvatarModeProxies, and a change to isFlightMode runs
        /// SwitchFlightModeProxies, on peers that receive the change.
        /// </summary>
        [Networked(OnChanged = nameof(SetAvatarModeProxies))] public NetworkBool isFirstPerson { get; set; }
        [Networked(OnChanged = nameof(SwitchFlightModeProxies))] public NetworkBool isFlightMode { get; set; }
        
        /// <summary>
        /// Written by the local player every frame in MovementEvaluation. A change triggers
        /// ApplyMovementToAnimation.
        /// </summary>
        [Networked(OnChanged = nameof(ApplyMovementToAnimation))]
        public ref PlayerAnimationNetworkStruct PlayerAnimationRef => ref MakeRef<PlayerAnimationNetworkStruct>();
        
        /// <summary>
        /// Explicit layout that gives each bool its own 4-byte slot, followed by the two floats.
        /// The fields mirror the animator parameters of the same names.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct PlayerAnimationNetworkStruct : INetworkStruct
        {
          [field: FieldOffset(0)]  public bool IsIdle { get; set; }
          [field: FieldOffset(4)]  public bool IsWalking { get; set; }
          [field: FieldOffset(8)]  public bool IsCrouching { get; set; }
          [field: FieldOffset(12)]  public bool IsRunning { get; set; }
          [field: FieldOffset(16)]  public bool IsJumping { get; set; }
          [field: FieldOffset(20)]  public bool IsFalling { get; set; }
          [field: FieldOffset(24)]  public float Horizontal { get; set; }
          [field: FieldOffset(28)]  public float Vertical { get; set; }
        }
        
        /// <summary>
        /// Written by the three IK handlers, which set only false/false, true/false or false/true.
        /// A change triggers ApplyIkToAvatar, which replays the matching blend.
        /// </summary>
        [Networked(OnChanged = nameof(ApplyIkToAvatar))]
        public ref PlayerIkNetworkStruct PlayerIkRef => ref MakeRef<PlayerIkNetworkStruct>();
        
        [StructLayout(LayoutKind.Explicit)]
        public struct PlayerIkNetworkStruct : INetworkStruct
        {
          [field: FieldOffset(0)]  public bool IsPointing { get; set; }
          [field: FieldOffset(4)]  public bool IsGrabbing { get; set; }
        }
        
        /// <summary>
        /// Pose of desktopIkTarget, written by the local player in Default game mode. A change
        /// triggers UpdateIkVectors.
        /// </summary>
        [Networked(OnChanged = nameof(UpdateIkVectors))]
        private ref PlayerIkVectorsNetworkStruct PlayerIkVectorsRef => ref MakeRef<PlayerIkVectorsNetworkStruct>();
        
        /// <summary>
        /// A Vector3 is three floats, or 12 bytes, so the rotation starts at offset 12.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct PlayerIkVectorsNetworkStruct : INetworkStruct
        {
            [field: FieldOffset(0)]   public Vector3 TargetPosition { get; set; }
            [field: FieldOffset(12)]  public Quaternion TargetRotation { get; set; }
        }

        /// <summary>
        /// Replacing the runtime controller resets its parameter values, so the replicated movement
        /// state is pushed again right after the swap. It returns early if setup has not yet
        /// created the animator.
        /// </summary>
        protected static void SetAvatarModeProxies(Changed<RPM_AvatarDesktopAnimationController> changed)
        {
            var behaviour = changed.Behaviour;
            if (behaviour.animator == null) return;
            
            if (behaviour.isFirstPerson)
            {
                behaviour.animator.runtimeAnimatorController = behaviour.gender == OutfitGender.Masculine ? behaviour.animController_M : behaviour.animController_F;
            }
            else
            {
                behaviour.animator.runtimeAnimatorController = behaviour.gender == OutfitGender.Masculine ? behaviour.animController_M_3P : behaviour.animController_F_3P;
            }

            ApplyMovementToAnimation(changed);
        }

        /// <summary>
        /// Only reapplies the visuals. The camera changes in SwitchFlightMode happen only on the
        /// input-authority peer.
        /// </summary>
        protected static void SwitchFlightModeProxies(Changed<RPM_AvatarDesktopAnimationController> changed)
        {
            var behaviour = changed.Behaviour;
            if (behaviour.isFlightMode)
            {
                behaviour.EnableFlightVisuals();
            }
            else
            {
                behaviour.DisableFlightVisuals();
            }
        }

        /// <summary>
        /// MovementEvaluation returns at once for remote avatars, so on those only the networked
        /// callbacks drive them.
        /// </summary>
        public void Update()
        {
            MovementEvaluation();
        }

        /// <summary>
        /// Turns the avatar into a floating head. It does nothing until setup has found the
        /// armature.
        /// </summary>
        public void EnableFlightVisuals()
        {
            if (armature == null) return;
            
            // The material is cached only when none is stored, so a repeated call does not store
            // the flight material as the default.
            if (defaultMaterial == null) defaultMaterial = renderer.material;
            renderer.material = flightCamHeadMaterial;
            
            // Moving the head out of the armature keeps it visible after the armature is scaled to
            // zero below.
            head.parent = armature.parent;
            
            armature.localScale = Vector3.zero;
            
            // Raises the armature's parent 1.5 units and tilts it 20 degrees about X.
            // DisableFlightVisuals sets both back to zero.
            armature.parent.localPosition = new Vector3(0, 1.5f, 0);
            armature.parent.localEulerAngles = new Vector3(20, 0, 0);
            
            interactionVisualsInstance.transform.parent = head;
            // The state-authority peer gets the visuals placed lower and forward on the head, with
            // particles and trail hidden. Other peers get the visuals just above the head and a
            // visible trail reparented onto the head.
            if (HasStateAuthority)
            {
                var visualsPos = new Vector3(0, -0.2f, 0.1f);
                interactionVisualsInstance.transform.localPosition = visualsPos;
                SetupParticles();
                if (interactionParticles != null)
                {
                    interactionParticles.SetActive(false);
                }
                
                trail.gameObject.SetActive(false);
            }
            else
            {
                var visualsPos = new Vector3(0, 0.1f, 0);
                interactionVisualsInstance.transform.localPosition = visualsPos;
                // Passing false keeps the trail's local offset, so that offset becomes relative to
                // the head.
                trail.transform.SetParent(head, false);
                trail.gameObject.SetActive(true);
            }
        }
        
        public void DisableFlightVisuals()
        {
            if (armature == null) return;
            
            // The material is restored only if EnableFlightVisuals cached one, so a call before
            // any flight leaves the head material as loaded.
            if (defaultMaterial != null && renderer != null)
            {
                renderer.material = defaultMaterial;
            }
            
            armature.localScale = Vector3.one;

            // Uses the neck recorded at setup as the head's original parent.
            head.parent = neck;
            
            armature.parent.localPosition = Vector3.zero;
            armature.parent.localEulerAngles = Vector3.zero;
            
            // Puts the visuals back on the hand at the prefab's own local offset, the same
            // placement used at setup.
            interactionVisualsInstance.transform.parent = hand;
            interactionVisualsInstance.transform.localPosition = interactionVisuals.transform.localPosition;
            
            trail.gameObject.SetActive(false);
            
            PlayerViewChanger.Instance.UpdateAvatarVisuals(false);
        }

        /// <summary>
        /// Wires a newly loaded avatar. Flight visuals, IK blending and the network callbacks
        /// depend on the references assigned here.
        /// </summary>
        public void SetupDesktopAnimationControl(CompletionEventArgs args)
        {
            armature = args.Avatar.transform.FindChildRecursive("Armature");
            head = args.Avatar.transform.FindChildRecursive("Head");
            neck = head.parent;
            renderer = args.Avatar.GetMeshRenderer(MeshType.HeadMesh);
            // Cleared so that the next flight switch caches this avatar's head material instead of
            // a previous avatar's.
            defaultMaterial = null;
            
            trail.gameObject.SetActive(false);
            
            spacesDesktopPlayerController = FindObjectOfType<SpacesDesktopPlayerController>();
            
            animator = args.Avatar.GetComponent<Animator>();
            if (animator == null)
            {
                animator = args.Avatar.AddComponent<Animator>();
            }
            
            gender = args.Metadata.OutfitGender;
            
            // The input-authority peer starts with the first-person controllers. Other peers
            // follow the replicated isFirstPerson.
            if (HasInputAuthority || isFirstPerson)
            {
                animator.runtimeAnimatorController =  args.Metadata.OutfitGender == OutfitGender.Masculine ? animController_M : animController_F;
            }
            else
            {
                animator.runtimeAnimatorController =  args.Metadata.OutfitGender == OutfitGender.Masculine ? animController_M_3P : animController_F_3P;
            }
            animator.applyRootMotion = false;
           localCharacterController =  FindObjectOfType<CharacterController>();
            armIK = args.Avatar.GetComponent<ArmIK>();
            if (armIK == null)
            {
                armIK = args.Avatar.AddComponent<ArmIK>();
            }
            
          var  spine2 = args.Avatar.transform.FindChildRecursive("Spine2");
          var  shoulder = args.Avatar.transform.FindChildRecursive("RightShoulder");
          var  upperArm = shoulder.FindChildRecursive("RightArm");
          var  foreArm = upperArm.FindChildRecursive("RightForeArm");
            hand = foreArm.FindChildRecursive("RightHand");
            var  rightEndTransform = args.Avatar.transform;
            
            // Both targets are looked up by name among the children of this object's parent.
            desktopIkTarget = transform.parent.Find("IK Target");
            handIkTarget = transform.parent.Find("IK Hand Target");
            
            armIK.solver.SetChain(spine2,shoulder,upperArm ,foreArm, hand, rightEndTransform);
            // Master weights start at 0 so the animation drives the arm until a target event
            // blends IK in. The arm's own weights stay at 1, so the master weights alone control
            // the blend.
            armIK.solver.IKRotationWeight = 0;
            armIK.solver.IKPositionWeight = 0;
            armIK.solver.arm.positionWeight = 1;
            armIK.solver.arm.rotationWeight = 1;
            armIK.solver.arm.shoulderRotationMode = IKSolverVR.Arm.ShoulderRotationMode.YawPitch;
            armIK.solver.arm.shoulderPitchOffset = 0;
            armIK.solver.arm.shoulderYawOffset = 0;
            armIK.solver.arm.shoulderRotationWeight = 0.5f;
            armIK.solver.arm.shoulderTwistWeight = 0.5f;
            armIK.solver.arm.target = handIkTarget;

            // The projection sphere is cloned onto Spine2 so that it follows the torso. It is
            // scaled to 0.5 for Feminine and 0.6 for any other gender.
            ikProjectionSphereInstance = Instantiate(ikProjectionSphere.gameObject, spine2).GetComponent<SphereCollider>();
            ikProjectionSphereInstance.transform.localPosition = ikProjectionSphere.transform.localPosition;

            if (args.Metadata.OutfitGender == OutfitGender.Feminine)
            {
                ikProjectionSphereInstance.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            }
            else
            {
                ikProjectionSphereInstance.transform.localScale = new Vector3(0.6f, 0.6f, 0.6f);
            }
           
            
            handIkTarget.GetComponent<HandTargetPositioner>().sphereCollider = ikProjectionSphereInstance;
            
            // Each limit is copied from the matching level of the reference chain: rightShoulder
            // for the shoulder, its first child for the upper arm, and further first children for
            // the forearm and hand.
            CopySplineLimitData(shoulder.gameObject.AddComponent<RotationLimitSpline>(), rightShoulder.GetComponent<RotationLimitSpline>());
            shoulderLimitEnforcer = shoulder.gameObject.AddComponent<IKLimitEnforcer>();
            
            var rightShoulderChild = rightShoulder.GetChild(0);
            CopySplineLimitData(upperArm.gameObject.AddComponent<RotationLimitSpline>(), rightShoulderChild.GetComponent<RotationLimitSpline>());
            armLimitEnforcer = upperArm.gameObject.AddComponent<IKLimitEnforcer>();
            
            var rightArmChild = rightShoulderChild.GetChild(0);
            // Hinge settings are copied field by field onto a newly added forearm limit, because
            // no helper exists for this limit type.
            var rightForeArmLimit =  foreArm.gameObject.AddComponent<RotationLimitHinge>();
            var rightArmChildLimit = rightArmChild.GetComponent<RotationLimitHinge>();
            rightForeArmLimit.axis = rightArmChildLimit.axis;
            rightForeArmLimit.defaultLocalRotation = rightArmChildLimit.defaultLocalRotation;
            rightForeArmLimit.enabled = rightArmChildLimit.enabled;
            rightForeArmLimit.max = rightArmChildLimit.max;
            rightForeArmLimit.min = rightArmChildLimit.min;
            rightForeArmLimit.useLimits = rightArmChildLimit.useLimits;
            rightForeArmLimit.zeroAxisDisplayOffset = rightArmChildLimit.zeroAxisDisplayOffset;
            foreArmLimitEnforcer = foreArm.gameObject.AddComponent<IKLimitEnforcer>();
            
            var rightForeArmChild = rightArmChild.GetChild(0);
            // The polygonal hand limit takes its points, reach cones and smoothing from the
            // reference hand.
            var handLimit =  hand.gameObject.AddComponent<RotationLimitPolygonal>();
            var rightForeArmChildLimit = rightForeArmChild.GetComponent<RotationLimitPolygonal>();
            handLimit.axis = rightForeArmChildLimit.axis;
            handLimit.defaultLocalRotation = rightForeArmChildLimit.defaultLocalRotation;
            handLimit.enabled = rightForeArmChildLimit.enabled;
            handLimit.P = rightForeArmChildLimit.P;
            handLimit.points = rightForeArmChildLimit.points;
            handLimit.reachCones = rightForeArmChildLimit.reachCones;
            handLimit.smoothIterations = rightForeArmChildLimit.smoothIterations;
            handLimit.twistLimit = rightForeArmChildLimit.twistLimit;
            handLimitEnforcer = hand.gameObject.AddComponent<IKLimitEnforcer>();
            
            // Enforcement starts at 0 so the limits do not fight the animation before any IK is
            // active.
            SetLimitEnforecment(0);
            
            // The visuals start hidden, sit on the hand at the prefab's local offset, and aim the
            // beam at desktopIkTarget.
            interactionVisualsInstance = Instantiate(interactionVisuals);
            interactionVisualsInstance.transform.SetParent(hand);
            interactionVisualsInstance.transform.localPosition = interactionVisuals.transform.localPosition;
            
            beam = interactionVisualsInstance.GetComponentInChildren<InteractionBeam>();
            beam.target = desktopIkTarget; 
            interactionVisualsInstance.SetActive(false);
                
            // Reapplies the replicated flight state to the new avatar without touching the camera.
            InitFlighMode();
            
            // Only the local player hooks up mouse-driven IK. Remote avatars receive their IK
            // through the networked callbacks.
            if(localCharacterController == null|| !spacesAvatarSyncFusion.isLocalPlayer()) return;
            
            // desktopIkTarget follows the "SYLERIX_Mouse_Controller" child of the character. Its
            // lost, acquired and grabbed events map to the reset, point and grab blends.
            var ikTarget = desktopIkTarget.GetComponent<DesktopAvatarIKTarget>();
            ikTarget.targetToFollow = localCharacterController.transform.Find("SYLERIX_Mouse_Controller");
            ikTarget.controller = ikTarget.targetToFollow.GetComponent<SYLERIX_Controller>();
            ikTarget.targetLost += ResetIKTarget;
            ikTarget.targetAcquired += EnablePointIK;
            ikTarget.targetGrabbed += EnableGrabIK;
        }

        private void InitFlighMode()
        {
            SwitchFlightMode( isFlightMode);
        }
        
        
        /// <summary>
        /// Copies the spline, twist, axis, default rotation and enabled state from the reference
        /// limit onto the newly added one.
        /// </summary>
        private static void CopySplineLimitData(RotationLimitSpline newLimits, RotationLimitSpline referenceLimits)
        {
            newLimits.spline = referenceLimits.spline;
            newLimits.twistLimit = referenceLimits.twistLimit;
            newLimits.axis = referenceLimits.axis;
            newLimits.defaultLocalRotation = referenceLimits.defaultLocalRotation;
            newLimits.enabled = referenceLimits.enabled;
        }

        /// <summary>
        /// Sets one strength on all four arm enforcers. SwitchTargetRoutine eases this strength
        /// between 0 and 1.
        /// </summary>
        void SetLimitEnforecment(float strength)
        {
            shoulderLimitEnforcer.limitStrength = strength;
            armLimitEnforcer.limitStrength = strength;
            foreArmLimitEnforcer.limitStrength = strength;
            handLimitEnforcer.limitStrength = strength;
        }

        /// <summary>
        /// Blends IK weights and limit strength from their current values down to 0, hides the
        /// visuals, and publishes a state that is neither pointing nor grabbing. Any running blend
        /// is stopped first so that two coroutines never write the weights at once.
        /// </summary>
        void ResetIKTarget()
        {
            if(armIK== null) return;
            
            if (switchTargetRoutine != null)
            {
                StopCoroutine(switchTargetRoutine);
            }
            switchTargetRoutine = StartCoroutine(SwitchTargetRoutine(armIK.solver.IKPositionWeight,armIK.solver.IKRotationWeight, 0, 0, shoulderLimitEnforcer.limitStrength, 0, false, false));
            PlayerIkRef = new()
            {
                IsPointing =  false,
                IsGrabbing =  false,
            };
        }
        
        /// <summary>
        /// Blends to 0.9 position and rotation weight with full limits, so the hand is pulled most
        /// of the way to the target while the animation keeps a 10% share. The beam shows its
        /// non-grab colour.
        /// </summary>
        void EnablePointIK()
        {
            if(armIK== null) return;
            
            if (switchTargetRoutine != null)
            {
                StopCoroutine(switchTargetRoutine);
            }
            switchTargetRoutine = StartCoroutine(SwitchTargetRoutine(armIK.solver.IKPositionWeight, armIK.solver.IKRotationWeight,  0.9f, 0.9f, shoulderLimitEnforcer.limitStrength, 1, true, false));
            PlayerIkRef = new()
            {
                IsPointing =  true,
                IsGrabbing =  false,
            };
        }

        /// <summary>
        /// Works like pointing but blends to full IK weight and gives the beam its grab colour.
        /// </summary>
        void EnableGrabIK()
        {
            if(armIK== null) return;
            
            if (switchTargetRoutine != null)
            {
                StopCoroutine(switchTargetRoutine);
            }
            switchTargetRoutine = StartCoroutine(SwitchTargetRoutine(armIK.solver.IKPositionWeight,armIK.solver.IKRotationWeight, 1, 1, shoulderLimitEnforcer.limitStrength, 1, true, true));
            PlayerIkRef= new()
            {
                IsPointing =  false,
                IsGrabbing =  true,
            };
        }

        /// <summary>
        /// Waits 0.1 s, sets the visuals, then eases the weights and limit strength over 0.5 s with
        /// SmoothStep. For example, when pointing from rest, at 0.25 s the fraction is 0.5 and both
        /// weights are 0.45. The last frame may push time past 0.5, and SmoothStep clamps the
        /// fraction at 1, so the end values are reached exactly.
        /// </summary>
        IEnumerator SwitchTargetRoutine(float startPosWeight, float startRotWeight, float endPosWeight, float endRotWeight, float limitStart, float limitEnd, bool visuals, bool isGrabbed)
        {
            float time = 0;

            yield return new WaitForSeconds(0.1f);

            interactionVisualsInstance.SetActive(visuals);
            
            if (visuals) beam.SetColor(isGrabbed);

            while (time < 0.5f)
            {
                time += Time.deltaTime;
                armIK.solver.IKPositionWeight = Mathf.SmoothStep(startPosWeight, endPosWeight, time / 0.5f);
                armIK.solver.IKRotationWeight = Mathf.SmoothStep(startRotWeight, endRotWeight, time / 0.5f);
                SetLimitEnforecment(Mathf.SmoothStep(limitStart, limitEnd, time / 0.5f));

                yield return null;
            }
            // Cleared so that a later request does not try to stop a coroutine that has already
            // finished.
            switchTargetRoutine = null;
        }
        
        /// <summary>
        /// Runs only on the local player. It samples the CharacterController and input into
        /// PlayerAnimationRef, applies them to the local animator, and in flight mode snaps the
        /// parent to the main camera.
        /// </summary>
        private void MovementEvaluation()
        {
            if (localCharacterController == null|| !spacesAvatarSyncFusion.isLocalPlayer()) return;
            // The IK target pose is published only in Default game mode. In any other mode, peers
            // keep the last pose they received.
            if (Utils.Singleton<GamemodeManager>.Instance.gameMode == GamemodeManager.Gamemode.Default)
            {
                PlayerIkVectorsRef = new()
                {
                    TargetPosition = desktopIkTarget.position,
                    TargetRotation = desktopIkTarget.rotation,
                };
            }

            // Moving requires Default game mode, some controller velocity and a nonzero movement
            // axis. Sliding with no input therefore counts as idle.
            var isMoving = Utils.Singleton<GamemodeManager>.Instance.gameMode == GamemodeManager.Gamemode.Default
                           && localCharacterController.velocity.magnitude > 0
                           && (Input.GetAxis(VERTICAL) != 0 || Input.GetAxis(HORIZONTAL) != 0);

            // Vertical speed above 5 counts as jumping and below -10 as falling. A speed in
            // between, such as -4, sets neither flag.
            PlayerAnimationRef.IsJumping = localCharacterController.velocity.y > 5;
            PlayerAnimationRef.IsFalling = localCharacterController.velocity.y < -10;

            if (isMoving)
            {
                // Crouching overrides Shift. With both held, isRunning is false and isCrouching is
                // true, so walking is false.
                var isRunning = Input.GetKey(KeyCode.LeftShift) && !spacesDesktopPlayerController.m_IsCrouching;
                var isCrouching = !isRunning && spacesDesktopPlayerController.m_IsCrouching;

                PlayerAnimationRef.IsWalking = !isRunning && !isCrouching;
                PlayerAnimationRef.IsRunning = isRunning;
                PlayerAnimationRef.IsIdle = false;
                PlayerAnimationRef.IsCrouching = isCrouching;
                PlayerAnimationRef.Horizontal = Input.GetAxis(HORIZONTAL);
                PlayerAnimationRef.Vertical = Input.GetAxis(VERTICAL);
            }
            else
            {
                // Horizontal and Vertical are not written here, so they keep their last moving
                // values while idle.
                PlayerAnimationRef.IsWalking = false;
                PlayerAnimationRef.IsRunning = false;
                PlayerAnimationRef.IsIdle = true;
                PlayerAnimationRef.IsCrouching = spacesDesktopPlayerController.m_IsCrouching;
            }

            if (animator != null)
            {
                animator.SetBool(ISWALKING, PlayerAnimationRef.IsWalking);
                animator.SetBool(ISRUNNING, PlayerAnimationRef.IsRunning);
                animator.SetBool(ISIDLE, PlayerAnimationRef.IsIdle);
                animator.SetFloat(HORIZONTAL, PlayerAnimationRef.Horizontal);
                animator.SetFloat(VERTICAL, PlayerAnimationRef.Vertical);
                animator.SetBool(ISJUMPING, PlayerAnimationRef.IsJumping);
                animator.SetBool(ISFALLING, PlayerAnimationRef.IsFalling);
                animator.SetBool(ISCROUCHING, PlayerAnimationRef.IsCrouching);
            }
            
            // In flight mode the parent is pinned to the main camera pose every frame. This step
            // is skipped when no camera is tagged as main.
            if (isFlightMode)
            {
                var cam = Camera.main;
                if (cam != null)
                {
                    transform.parent.position = cam.transform.position;
                    transform.parent.rotation = cam.transform.rotation;
                }
            }
        }
        
        /// <summary>
        /// Copies the replicated movement state into the animator. SetAvatarModeProxies also calls
        /// it after a controller swap.
        /// </summary>
        protected static void ApplyMovementToAnimation(Changed<RPM_AvatarDesktopAnimationController> changed)
        {
            if (changed.Behaviour.animator == null) return;
            
            changed.Behaviour.animator.SetBool(ISWALKING, changed.Behaviour.PlayerAnimationRef.IsWalking);
            changed.Behaviour.animator.SetBool(ISRUNNING, changed.Behaviour.PlayerAnimationRef.IsRunning);
            changed.Behaviour.animator.SetBool(ISIDLE, changed.Behaviour.PlayerAnimationRef.IsIdle);
            changed.Behaviour.animator.SetFloat(HORIZONTAL, changed.Behaviour.PlayerAnimationRef.Horizontal);
            changed.Behaviour.animator.SetFloat(VERTICAL, changed.Behaviour.PlayerAnimationRef.Vertical);
            changed.Behaviour.animator.SetBool(ISJUMPING, changed.Behaviour.PlayerAnimationRef.IsJumping);
            changed.Behaviour.animator.SetBool(ISFALLING, changed.Behaviour.PlayerAnimationRef.IsFalling);
            changed.Behaviour.animator.SetBool(ISCROUCHING, changed.Behaviour.PlayerAnimationRef.IsCrouching);
        }
        
        /// <summary>
        /// Replays the IK blend on a peer from the replicated flags. Pointing is checked first, and
        /// the blend resets when both flags are false. It returns early if setup has not yet
        /// created the ArmIK.
        /// </summary>
        protected static void ApplyIkToAvatar(Changed<RPM_AvatarDesktopAnimationController> changed)
        {
            if (changed.Behaviour.armIK == null) return;
            
            if (changed.Behaviour.PlayerIkRef.IsPointing)
            {
                changed.Behaviour.EnablePointIK();
            }
            else if (changed.Behaviour.PlayerIkRef.IsGrabbing)
            {
                changed.Behaviour.EnableGrabIK();
            }
            else
            {
                changed.Behaviour.ResetIKTarget();
            }
        }
        
        /// <summary>
        /// Moves this peer's desktopIkTarget, which the beam aims at, to the replicated pose. It
        /// does nothing until setup has found the target.
        /// </summary>
        protected static void UpdateIkVectors(Changed<RPM_AvatarDesktopAnimationController> changed)
        {
            if (changed.Behaviour.desktopIkTarget == null) return;
            
            changed.Behaviour.desktopIkTarget.position = changed.Behaviour.PlayerIkVectorsRef.TargetPosition;
            changed.Behaviour.desktopIkTarget.rotation = changed.Behaviour.PlayerIkVectorsRef.TargetRotation;
        }
    }
}
