/*
 * Drives a networked avatar's body animation, right-arm IK and flight look across Fusion clients.
 * Setup2DAnimationControl must run first on a loaded avatar. It finds bones, picks one of four
 * animator controllers by gender and view, builds an arm IK chain with copied rotation limits, and
 * spawns the interaction visuals. On the local player, Update samples the character controller and
 * input into networked structs each frame. The OnChanged callbacks then replay those values into
 * the animator and IK target on each client where they change. Point, grab and reset blend IK
 * weights through one coroutine at a time, and flight mode hides the body but keeps the head
 * through paired enable and disable methods.
 */
using System.Collections;
using System.Runtime.InteropServices;
using Fusion;
using ReadyPlayerMe.Core;
using Melritec.Spaces.MobileControls;
using Melritec.Spaces.PlayerRig;
using Melritec.Spaces.Utils;
using Pritatec;
using UnityEngine;
using UnityEngine.Scripting;


namespace Melritec.Spaces.RPM
{
    public class RPM_Avatar2DAnimationController : NetworkBehaviour
    {
        [SerializeField] private SpacesAvatarSyncFusion spacesAvatarSyncFusion;
        /// <summary>
        /// The unsuffixed pair is used in first-person view and the _3P pair in third-person view.
        /// OutfitGender.Masculine picks the _M controller and any other value picks _F.
        /// </summary>
        [SerializeField] private RuntimeAnimatorController animController_F;
        [SerializeField] private RuntimeAnimatorController animController_M;
        [SerializeField] private RuntimeAnimatorController animController_F_3P;
        [SerializeField] private RuntimeAnimatorController animController_M_3P;
        /// <summary>
        /// Reference rig whose rotation limits are copied in setup. Its first child is read as the
        /// upper arm, that child's first child as the forearm, and the next first child as the
        /// palm, so the rig must keep that shape.
        /// </summary>
        [SerializeField] private Transform rightShoulder;
        /// <summary>
        /// Prefab collider cloned under the avatar's Spine2 bone and handed to the hand target's
        /// positioner. The clone is scaled per gender.
        /// </summary>
        [SerializeField] private SphereCollider ikProjectionSphere;
        private SphereCollider ikProjectionSphereInstance;
        [SerializeField] private GameObject interactionVisuals;
        private GameObject interactionVisualsInstance;
        /// <summary>
        /// Filled lazily by SetupParticles and stays null until a ParticleSystem is found under the
        /// interaction visuals instance.
        /// </summary>
        private GameObject interactionParticles;
        private Animator animator;
        private RootMotion.FinalIK.ArmIK armIK;
        /// <summary>
        /// The local player publishes this sibling target's pose, and remote clients apply it in
        /// UpdateIkVectors. The beam aims at it.
        /// </summary>
        private Transform desktopIkTarget;
        /// <summary>
        /// The point the arm IK solver reaches for.
        /// </summary>
        private Transform handIkTarget;
        private Transform hand;
        /// <summary>
        /// Handle of the running blend. Each new IK state stops it before starting another, so two
        /// blends never drive the weights at once.
        /// </summary>
        private Coroutine switchTargetRoutine;
        private CharacterController localCharacterController;
        private OutfitGender gender;
        private Transform armature;
        private Transform head;
        /// <summary>
        /// Holds the head's original parent from setup, so DisableFlightVisuals can reattach the
        /// head after flight has moved it.
        /// </summary>
        private Transform neck;
        private RPM_AvatarManager avatarManager;
        [SerializeField] private Material flightCamHeadMaterial;
        /// <summary>
        /// Captured the first time flight is enabled and restored when flight ends. It is reset to
        /// null on each setup so that a new avatar's material is captured.
        /// </summary>
        private Material defaultMaterial;
        private Renderer renderer;
        [SerializeField] private GameObject trail;
        private IKLimitEnforcer shoulderLimitEnforcer;
        private IKLimitEnforcer armLimitEnforcer;
        private IKLimitEnforcer foreArmLimitEnforcer;
        private IKLimitEnforcer handLimitEnforcer;
        private InteractionBeam beam;
        private ISpaces2DPlayerController spacesPlayerController;

        /// <summary>
        /// Animator parameter names. Both the local path and ApplyMovementToAnimation write them,
        /// so every controller must define these parameters.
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
        /// Applies PlayerViewChanger's current view to this avatar. First person gets the
        /// first-person controllers with the interaction particles hidden, and third person gets
        /// the _3P controllers with them shown. Writing isFirstPerson lets other clients follow
        /// through SetAvatarModeProxies. The animator null check lets this run before setup.
        /// </summary>
        public void SetAvatarMode()
        {
            if (PlayerViewChanger.Instance.IsFirstPersonView)
            {
                if (animator != null)
                {
                    animator.runtimeAnimatorController = gender == OutfitGender.Masculine ? animController_M : animController_F;
                }
                isFirstPerson = true;

                SetupParticles();
                if ((interactionParticles != null))
                {
                    interactionParticles.SetActive(false);
                }
            }
            else
            {
                if (animator != null)
                {
                    animator.runtimeAnimatorController = gender == OutfitGender.Masculine ? animController_M_3P : animController_F_3P;
                }
                isFirstPerson = false;

                SetupParticles();
                if ((interactionParticles != null))
                {
                    interactionParticles.SetActive(true);
                }
            }
        }

        public void SwitchFlightMode(bool toFlight)
        {
            // Only the owning client in third-person view changes its own camera, and only when the
            // flight state changes. The flight flag below is set on every path.
            if (HasInputAuthority && !PlayerViewChanger.Instance.IsFirstPersonView && toFlight != (bool)isFlightMode)
            {
                PlayerViewChanger.Instance.ToggleCameraZoom();
                PlayerViewChanger.Instance.UpdateAvatarVisuals(false);
                PlayerViewChanger.Instance.SetTargetDistance(0);
            }

            // Other clients reach the same visual methods through SwitchFlightModeProxies when
            // this networked flag changes.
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
        /// Searches the visuals instance, including inactive children, for a ParticleSystem and
        /// caches its GameObject. If the instance does not exist yet or holds no particle system,
        /// the field stays null and the next call searches again.
        /// </summary>
        private void SetupParticles()
        {
            if ((interactionParticles == null) && (interactionVisualsInstance != null))
            {
                ParticleSystem ps = interactionVisualsInstance.GetComponentInChildren<ParticleSystem>(true);
                if (ps != null)
                {
                    interactionParticles = ps.gameObject;
                }
            }
        }

        /// <summary>
        /// Networked view flag. A change runs SetAvatarModeProxies on each client that sees it.
        /// </summary>
        [Networked(OnChanged = nameof(SetAvatarModeProxies))]
        protected NetworkBool isFirstPerson { get; set; }

        /// <summary>
        /// Preserve keeps this handler from code stripping, since it is referenced only by name in
        /// the Networked attribute.
        /// </summary>
        [Preserve]
        protected static void SetAvatarModeProxies(Fusion.Changed<RPM_Avatar2DAnimationController> changed)
        {
            // Swaps the controller to match the networked view, then calls
            // ApplyMovementToAnimation so the new controller receives the current networked
            // movement values. Returns early until setup has created the animator.
            var behaviour = changed.Behaviour;
            if (behaviour.animator == null)
            {
                return;
            }
            if ((bool)behaviour.isFirstPerson)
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
        /// Networked flight flag. A change runs SwitchFlightModeProxies. InitFlighMode reads it
        /// during setup.
        /// </summary>
        [Networked(OnChanged = nameof(SwitchFlightModeProxies))]
        protected NetworkBool isFlightMode { get; set; }

        [Preserve]
        protected static void SwitchFlightModeProxies(Fusion.Changed<RPM_Avatar2DAnimationController> changed)
        {
            // Mirrors flight changes into local visuals. Both visual methods return early before
            // setup.
            var behaviour = changed.Behaviour;
            if ((bool)behaviour.isFlightMode)
            {
                behaviour.EnableFlightVisuals();
            }
            else
            {
                behaviour.DisableFlightVisuals();
            }
        }

        public void Update()
        {
            // Runs on every client, but MovementEvaluation returns at once unless this is the
            // local player with a character controller.
            MovementEvaluation();
        }

        /// <summary>
        /// Re-parents the head to the armature's parent before scaling the armature to zero, so the
        /// body vanishes while the head stays at full scale. The armature parent is then raised 1.5
        /// units and pitched 20 degrees. On the state authority the visuals sit just below the
        /// head, with particles and trail off. Elsewhere the visuals sit slightly above it, and the
        /// trail is attached to the head and shown.
        /// </summary>
        public void EnableFlightVisuals()
        {
            if (armature == null)
            {
                return;
            }
            // Only the first enable captures the material, so enabling twice never saves the
            // flight material as the original.
            if (defaultMaterial == null)
            {
                defaultMaterial = renderer.material;
            }
            renderer.material = flightCamHeadMaterial;

            head.parent = armature.parent;
            armature.localScale = Vector3.zero;
            armature.parent.localPosition = new Vector3(0, 1.5f, 0);
            armature.parent.localEulerAngles = new Vector3(20, 0, 0);
            interactionVisualsInstance.transform.parent = head;
            if (HasStateAuthority)
            {
                Vector3 pos = new Vector3(0, -0.2f, 0.1f);
                interactionVisualsInstance.transform.localPosition = pos;
                SetupParticles();
                if ((interactionParticles != null))
                {
                    interactionParticles.SetActive(false);
                }
                trail.gameObject.SetActive(false);
            }
            else
            {
                Vector3 pos = new Vector3(0, 0.1f, 0f);
                interactionVisualsInstance.transform.localPosition = pos;
                trail.transform.SetParent(head, false);
                trail.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Reverses EnableFlightVisuals. It restores the material and scale, returns the head to
        /// the neck captured in setup, zeroes the armature parent's offset and tilt, and reattaches
        /// the visuals to the right hand at the prefab's local offset.
        /// </summary>
        public void DisableFlightVisuals()
        {
            if (armature == null)
            {
                return;
            }
            if (defaultMaterial != null && renderer != null)
            {
                renderer.material = defaultMaterial;
            }
            armature.localScale = Vector3.one;
            head.parent = neck;
            armature.parent.localPosition = Vector3.zero;
            armature.parent.localEulerAngles = Vector3.zero;
            interactionVisualsInstance.transform.parent = hand;
            interactionVisualsInstance.transform.localPosition = interactionVisuals.transform.localPosition;
            trail.gameObject.SetActive(false);
            PlayerViewChanger.Instance.UpdateAvatarVisuals(false);
        }

        /// <summary>
        /// Wires a freshly loaded avatar from the load event. Bones are found by exact name, and
        /// the head's parent is taken as the neck. The right-arm lookups run in order, each
        /// searching only below the bone found before it.
        /// </summary>
        public void Setup2DAnimationControl(CompletionEventArgs args)
        {
            armature = args.Avatar.transform.FindChildRecursive("Armature");
            head = args.Avatar.transform.FindChildRecursive("Head");
            neck = head.parent;
            renderer = args.Avatar.GetMeshRenderer();
            defaultMaterial = null;
            trail.gameObject.SetActive(false);

            // The player rig singleton supplies both the input state interface and the
            // CharacterController that MovementEvaluation reads.
            spacesPlayerController = SceneSingleton<SpacesPlayerRig>.Instance.GetComponent<ISpaces2DPlayerController>();
            
            animator = args.Avatar.GetComponent<Animator>();
            if (animator == null)
            {
                animator = args.Avatar.AddComponent<Animator>();
            }
            
            gender = args.Metadata.OutfitGender;
            // The input-authority client always starts with the first-person controllers. Other
            // clients use them only when the networked view flag says first person.
            if (HasInputAuthority || (bool)isFirstPerson)
            {
                animator.runtimeAnimatorController = args.Metadata.OutfitGender == OutfitGender.Masculine ? animController_M : animController_F;
            }
            else
            {
                animator.runtimeAnimatorController = args.Metadata.OutfitGender == OutfitGender.Masculine ? animController_M_3P : animController_F_3P;
            }
            // With root motion off, clips cannot move the avatar, so its position comes only from
            // the controller and the network.
            animator.applyRootMotion = false;

            localCharacterController = SceneSingleton<SpacesPlayerRig>.Instance.GetComponent<CharacterController>();
            
            armIK = args.Avatar.GetComponent<RootMotion.FinalIK.ArmIK>();
            if (armIK == null)
            {
                armIK = args.Avatar.AddComponent<RootMotion.FinalIK.ArmIK>();
            }

            Transform spine = args.Avatar.transform.FindChildRecursive("Spine2");
            Transform shoulder = args.Avatar.transform.FindChildRecursive("RightShoulder");
            Transform upperArm = shoulder.FindChildRecursive("RightArm");
            Transform foreArm = upperArm.FindChildRecursive("RightForeArm");
            hand = foreArm.FindChildRecursive("RightHand");
            Transform root = args.Avatar.transform;

            // Both targets are looked up by exact name among the children of this object's parent.
            desktopIkTarget = transform.parent.Find("IK Target");
            handIkTarget = transform.parent.Find("IK Hand Target");

            armIK.solver.SetChain(spine, shoulder, upperArm, foreArm, hand, root);
            // Both overall weights start at 0, so the arm plays its animation until a point or
            // grab blend raises them in SwitchTargetRoutine.
            armIK.solver.IKRotationWeight = 0;
            armIK.solver.IKPositionWeight = 0;
            armIK.solver.arm.positionWeight = 1;
            armIK.solver.arm.rotationWeight = 1;
            armIK.solver.arm.shoulderRotationMode = RootMotion.FinalIK.IKSolverVR.Arm.ShoulderRotationMode.YawPitch;
            armIK.solver.arm.shoulderPitchOffset = 0;
            armIK.solver.arm.shoulderYawOffset = 0;
            armIK.solver.arm.shoulderRotationWeight = 0.5f;
            armIK.solver.arm.shoulderTwistWeight = 0.5f;
            armIK.solver.arm.target = handIkTarget;

            ikProjectionSphereInstance = UnityEngine.Object.Instantiate(ikProjectionSphere.gameObject, spine).GetComponent<SphereCollider>();
            ikProjectionSphereInstance.transform.localPosition = ikProjectionSphere.transform.localPosition;
            // Feminine gets a scale of 0.5, and any other gender gets 0.6.
            if (args.Metadata.OutfitGender == OutfitGender.Feminine)
            {
                ikProjectionSphereInstance.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            }
            else
            {
                ikProjectionSphereInstance.transform.localScale = new Vector3(0.6f, 0.6f, 0.6f);
            }
            
            handIkTarget.GetComponent<HandTargetPositioner>().sphereCollider = ikProjectionSphereInstance;
            
            // Each joint gets a rotation limit copied from the matching bone of the reference rig,
            // plus an IKLimitEnforcer whose strength the blends drive.
            var shoulderSpline = shoulder.gameObject.AddComponent<RootMotion.FinalIK.RotationLimitSpline>();
            CopySplineLimitData(shoulderSpline, rightShoulder.GetComponent<RootMotion.FinalIK.RotationLimitSpline>());
            shoulderLimitEnforcer = shoulder.gameObject.AddComponent<IKLimitEnforcer>();

            Transform refUpperArm = rightShoulder.GetChild(0);
            var upperArmSpline = upperArm.gameObject.AddComponent<RootMotion.FinalIK.RotationLimitSpline>();
            CopySplineLimitData(upperArmSpline, refUpperArm.GetComponent<RootMotion.FinalIK.RotationLimitSpline>());
            armLimitEnforcer = upperArm.gameObject.AddComponent<IKLimitEnforcer>();

            Transform refForeArm = refUpperArm.GetChild(0);
            var foreArmHinge = foreArm.gameObject.AddComponent<RootMotion.FinalIK.RotationLimitHinge>();
            var refHinge = refForeArm.GetComponent<RootMotion.FinalIK.RotationLimitHinge>();
            foreArmHinge.axis = refHinge.axis;
            foreArmHinge.defaultLocalRotation = refHinge.defaultLocalRotation;
            foreArmHinge.enabled = refHinge.enabled;
            foreArmHinge.max = refHinge.max;
            foreArmHinge.min = refHinge.min;
            foreArmHinge.useLimits = refHinge.useLimits;
            foreArmHinge.zeroAxisDisplayOffset = refHinge.zeroAxisDisplayOffset;
            foreArmLimitEnforcer = foreArm.gameObject.AddComponent<IKLimitEnforcer>();

            Transform palm = refForeArm.GetChild(0); ;
            var handPolygonal = hand.gameObject.AddComponent<RootMotion.FinalIK.RotationLimitPolygonal>();
            var refPolygonal = palm.GetComponent<RootMotion.FinalIK.RotationLimitPolygonal>();
            handPolygonal.axis = refPolygonal.axis;
            handPolygonal.defaultLocalRotation = refPolygonal.defaultLocalRotation;
            handPolygonal.enabled = refPolygonal.enabled;
            handPolygonal.P = refPolygonal.P;
            handPolygonal.points = refPolygonal.points;
            handPolygonal.reachCones = refPolygonal.reachCones;
            handPolygonal.smoothIterations = refPolygonal.smoothIterations;
            handPolygonal.twistLimit = refPolygonal.twistLimit;
            handLimitEnforcer = hand.gameObject.AddComponent<IKLimitEnforcer>();

            // Enforcement starts at 0 to match the zero IK weights. Point and grab ramp it to 1,
            // and reset ramps it back to 0.
            SetLimitEnforecment(0);

            // The visuals are cloned, parented to the right hand at the prefab's own offset, and
            // kept hidden until a blend shows them.
            interactionVisualsInstance = UnityEngine.Object.Instantiate(interactionVisuals);
            interactionVisualsInstance.transform.SetParent(hand);
            interactionVisualsInstance.transform.localPosition = interactionVisuals.transform.localPosition;
            beam = interactionVisualsInstance.GetComponentInChildren<InteractionBeam>();
            beam.target = desktopIkTarget;
            interactionVisualsInstance.SetActive(false);
            // Applies the current networked flight flag, so an avatar set up while flight is
            // already on shows flight visuals at once.
            InitFlighMode();

            // Remote avatars and setups without a CharacterController stop here. Only the local
            // player drives the IK target from its controller.
            if (localCharacterController == null || !spacesAvatarSyncFusion.isLocalPlayer())
            {
                return;
            }

            DesktopAvatarIKTarget ikTargetScript = desktopIkTarget.GetComponent<DesktopAvatarIKTarget>();
            // The target follows the SYLERIX_Controller found under the character controller, and
            // the same component is stored as its controller.
            ikTargetScript.targetToFollow = localCharacterController.GetComponentInChildren<SYLERIX_Controller>().transform;
            ikTargetScript.controller = ikTargetScript.targetToFollow.GetComponent<SYLERIX_Controller>();
            // The target's events point, reset or grab. Remote avatars follow through the networked
            // IK callback.
            ikTargetScript.targetLost += ResetIKTarget;
            ikTargetScript.targetAcquired += EnablePointIK;
            ikTargetScript.targetGrabbed += EnableGrabIK;
        }

        private void InitFlighMode()
        {
            SwitchFlightMode(isFlightMode);
        }
        
        /// <summary>
        /// Shared by the shoulder and upper arm, which both use spline limits. The forearm hinge
        /// and hand polygonal limits are copied inline in setup.
        /// </summary>
        private static void CopySplineLimitData(RootMotion.FinalIK.RotationLimitSpline newLimits, RootMotion.FinalIK.RotationLimitSpline referenceLimits)
        {
            newLimits.spline = referenceLimits.spline;
            newLimits.twistLimit = referenceLimits.twistLimit;
            newLimits.axis = referenceLimits.axis;
            newLimits.defaultLocalRotation = referenceLimits.defaultLocalRotation;
            newLimits.enabled = referenceLimits.enabled;
        }

        /// <summary>
        /// Sets all four joint enforcers to one strength, so the whole arm always carries the same
        /// limit strength.
        /// </summary>
        private void SetLimitEnforecment(float strength)
        {
            shoulderLimitEnforcer.limitStrength = strength;
            armLimitEnforcer.limitStrength = strength;
            foreArmLimitEnforcer.limitStrength = strength;
            handLimitEnforcer.limitStrength = strength;
        }

        /// <summary>
        /// Blends the IK weights and limit strength from their current values to 0 and hides the
        /// visuals, then publishes neither pointing nor grabbing. It runs locally when the target
        /// is lost, and from ApplyIkToAvatar on other clients.
        /// </summary>
        private void ResetIKTarget()
        {
            if (armIK == null)
            {
                return;
            }
            if (switchTargetRoutine != null)
            {
                StopCoroutine(switchTargetRoutine);
            }
            switchTargetRoutine = StartCoroutine(SwitchTargetRoutine(armIK.solver.IKPositionWeight, armIK.solver.IKRotationWeight, 0, 0, shoulderLimitEnforcer.limitStrength, 0, false, false));
            PlayerIkRef.IsPointing = false;
            PlayerIkRef.IsGrabbing = false;
        }

        /// <summary>
        /// Blends to weights of 0.9 and full limit strength, and shows the visuals with the
        /// non-grab beam colour. Publishes pointing only.
        /// </summary>
        private void EnablePointIK()
        {
            if (armIK == null)
            {
                return;
            }
            if (switchTargetRoutine != null)
            {
                StopCoroutine(switchTargetRoutine);
            }
            switchTargetRoutine = StartCoroutine(SwitchTargetRoutine(armIK.solver.IKPositionWeight, armIK.solver.IKRotationWeight, 0.9f, 0.9f, shoulderLimitEnforcer.limitStrength, 1, true, false));
            PlayerIkRef.IsPointing = true;
            PlayerIkRef.IsGrabbing = false;
        }

        /// <summary>
        /// Like EnablePointIK, but blends to full weights of 1 and uses the grab beam colour.
        /// Publishes grabbing only.
        /// </summary>
        private void EnableGrabIK()
        {
            if (armIK == null)
            {
                return;
            }
            if (switchTargetRoutine != null)
            {
                StopCoroutine(switchTargetRoutine);
            }
            switchTargetRoutine = StartCoroutine(SwitchTargetRoutine(armIK.solver.IKPositionWeight, armIK.solver.IKRotationWeight, 1, 1, shoulderLimitEnforcer.limitStrength, 1, true, true));
            PlayerIkRef.IsPointing = false;
            PlayerIkRef.IsGrabbing = true;
        }

        /// <summary>
        /// Waits 0.1 s, shows or hides the visuals, then eases the IK weights and limit strength
        /// from start to end over 0.5 s. For example, pointing from rest at time 0.25 s gives t 0.5
        /// and a weight of 0.45, halfway to 0.9. SmoothStep clamps t at 1, so the last frame lands
        /// exactly on the end values even when time passes 0.5. Callers pass the solver's current
        /// weights as the start, so an interrupted blend continues from the present pose.
        /// </summary>
        private IEnumerator SwitchTargetRoutine(float startPosWeight, float startRotWeight, float endPosWeight, float endRotWeight, float limitStart, float limitEnd, bool visuals, bool isGrabbed)
        {
            float time = 0;
            
            yield return new WaitForSeconds(0.1f);
            interactionVisualsInstance.SetActive(visuals);

            if (visuals)
            {
                beam.SetColor(isGrabbed);
            }
            
            while (time < 0.5f)
            {
                time += Time.deltaTime;
                
                armIK.solver.IKPositionWeight = Mathf.SmoothStep(startPosWeight, endPosWeight, time / 0.5f);
                armIK.solver.IKRotationWeight = Mathf.SmoothStep(startRotWeight, endRotWeight, time / 0.5f);
                SetLimitEnforecment(Mathf.SmoothStep(limitStart, limitEnd, time / 0.5f));
                yield return null;
            }
            // Cleared at the end, so later callers only stop a blend that is still running.
            switchTargetRoutine = null;
        }

        /// <summary>
        /// Local player only. Publishes the IK target pose and movement flags into the networked
        /// structs and applies the same flags to its own animator. In flight mode it also snaps
        /// this object's parent to the main camera's pose each frame.
        /// </summary>
        private void MovementEvaluation()
        {
            if (localCharacterController == null || !spacesAvatarSyncFusion.isLocalPlayer())
            {
                return;
            }
            // The IK target pose is published only in Default mode. In other modes, remote clients
            // keep the last pose they received.
            if (Utils.Singleton<GamemodeManager>.Instance.gameMode == GamemodeManager.Gamemode.Default)
            {
                PlayerIkVectorsRef.TargetPosition = desktopIkTarget.position;
                PlayerIkVectorsRef.TargetRotation = desktopIkTarget.rotation;
            }

            // Both branches share the same thresholds. Vertical speed above 5 counts as jumping
            // and below -10 as falling. In between, for example -3 while stepping down, neither
            // flag is set.
            if (Utils.Singleton<GamemodeManager>.Instance.gameMode == GamemodeManager.Gamemode.Default && spacesPlayerController.IsMoving)
            {
                if (localCharacterController.velocity.y > 5)
                {
                    PlayerAnimationRef.IsJumping = true;
                }
                else
                {
                    PlayerAnimationRef.IsJumping = false;
                }
                if (localCharacterController.velocity.y < -10)
                {
                    PlayerAnimationRef.IsFalling = true;
                }
                else
                {
                    PlayerAnimationRef.IsFalling = false;
                }
                // This branch requires IsMoving, so IsIdle is always false here. IsWalking is true
                // only when the player is neither sprinting nor crouching.
                PlayerAnimationRef.IsWalking = !spacesPlayerController.IsSprinting && !spacesPlayerController.IsCrouching;
                PlayerAnimationRef.IsRunning = spacesPlayerController.IsSprinting;
                PlayerAnimationRef.IsIdle = !spacesPlayerController.IsMoving;
                PlayerAnimationRef.IsCrouching = spacesPlayerController.IsCrouching;
                PlayerAnimationRef.Horizontal = spacesPlayerController.MotionInput.x;
                PlayerAnimationRef.Vertical = spacesPlayerController.MotionInput.y;
            }
            else
            {
                if (localCharacterController.velocity.y > 5)
                {
                    PlayerAnimationRef.IsJumping = true;
                }
                else
                {
                    PlayerAnimationRef.IsJumping = false;
                }
                if (localCharacterController.velocity.y < -10)
                {
                    PlayerAnimationRef.IsFalling = true;
                }
                else
                {
                    PlayerAnimationRef.IsFalling = false;
                }
                // When not moving, or outside Default mode, the avatar shows idle (crouched if the
                // input says so). Horizontal and Vertical keep their last published values.
                PlayerAnimationRef.IsWalking = false;
                PlayerAnimationRef.IsRunning = false;
                PlayerAnimationRef.IsIdle = true;
                if (spacesPlayerController.IsCrouching)
                {
                    PlayerAnimationRef.IsCrouching = true;
                }
                else
                {
                    PlayerAnimationRef.IsCrouching = false;
                }
            }

            // The local animator is set straight from the struct just written, using the same
            // parameters as ApplyMovementToAnimation.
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

            // In flight the avatar root follows the main camera. With no main camera it stays
            // where it is.
            if ((bool)isFlightMode)
            {
                Camera currentCamera = Camera.main;
                if (currentCamera != null)
                {
                    transform.parent.position = currentCamera.transform.position;
                    transform.parent.rotation = currentCamera.transform.rotation;
                }
            }
        }

        /// <summary>
        /// Explicit layout gives each field a 4-byte slot: six bools at offsets 0 to 20 and two
        /// floats at 24 and 28, for 32 bytes. Offsets and Size must change together if a field is
        /// added.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct PlayerAnimationNetworkStruct : INetworkStruct
        {
            [field: FieldOffset(0)] public bool IsIdle { get; set;}
            [field: FieldOffset(4)] public bool IsWalking { get; set;}
            [field: FieldOffset(8)] public bool IsCrouching { get; set;}
            [field: FieldOffset(12)] public bool IsRunning { get; set;}
            [field: FieldOffset(16)] public bool IsJumping { get; set;}
            [field: FieldOffset(20)] public bool IsFalling { get; set;}
            [field: FieldOffset(24)] public float Horizontal { get; set;}
            [field: FieldOffset(28)] public float Vertical { get; set;}
           
        }

        /// <summary>
        /// Returned by reference, so the field writes in MovementEvaluation change the networked
        /// state and trigger ApplyMovementToAnimation.
        /// </summary>
        [Networked(OnChanged = nameof(ApplyMovementToAnimation))]
        protected ref PlayerAnimationNetworkStruct PlayerAnimationRef => ref MakeRef<PlayerAnimationNetworkStruct>();

        /// <summary>
        /// Automatically called by Fusion when PlayerAnimationRef is changed
        /// </summary>
        [Preserve]
        protected static void ApplyMovementToAnimation(Fusion.Changed<RPM_Avatar2DAnimationController> changed)
        {
            // Returns early until setup creates the animator. Otherwise it copies every struct
            // field onto the matching animator parameter.
            if (changed.Behaviour.animator == null)
            {
                return;
            }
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
        /// Two bools in 4-byte slots at offsets 0 and 4, for 8 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        public struct PlayerIkNetworkStruct : INetworkStruct
        {
            [field: FieldOffset(0)] public bool IsPointing { get; set;}
            [field: FieldOffset(4)] public bool IsGrabbing { get; set;}
        }

        [Networked(OnChanged = nameof(ApplyIkToAvatar))]
        protected ref PlayerIkNetworkStruct PlayerIkRef => ref MakeRef<PlayerIkNetworkStruct>();
        

        [Preserve]
        protected static void ApplyIkToAvatar(Fusion.Changed<RPM_Avatar2DAnimationController> changed)
        {
            // Turns the networked IK state into a local blend. Pointing is checked first, so it
            // wins if both flags are true, and a state with neither flag resets. Skipped before
            // setup creates the solver.
            if (changed.Behaviour.armIK == null)
            {
                return;
            }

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
        /// The Vector3 at offset 0 takes 12 bytes and the Quaternion at 12 takes 16, for 28 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 28)]
        public struct PlayerIkVectorsNetworkStruct : INetworkStruct
        {
            [field: FieldOffset(0)] public Vector3 TargetPosition { get; set;}
            [field: FieldOffset(12)] public Quaternion TargetRotation { get; set;}
        }

        [Networked(OnChanged = nameof(UpdateIkVectors))]
        private ref PlayerIkVectorsNetworkStruct PlayerIkVectorsRef => ref MakeRef<PlayerIkVectorsNetworkStruct>();

        [Preserve]
        protected static void UpdateIkVectors(Fusion.Changed<RPM_Avatar2DAnimationController> changed)
        {
            // Copies the published pose onto this client's desktopIkTarget, which the beam aims
            // at. Skipped until setup has found the target.
            if (changed.Behaviour.desktopIkTarget == null)
            {
                return;
            }
            changed.Behaviour.desktopIkTarget.position = changed.Behaviour.PlayerIkVectorsRef.TargetPosition;
            changed.Behaviour.desktopIkTarget.rotation = changed.Behaviour.PlayerIkVectorsRef.TargetRotation;
        }
    }
}
