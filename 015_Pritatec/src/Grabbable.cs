using UnityEngine;
using UnityEngine.Events;
using Pritatec.Teleporter;

namespace Pritatec
{
    public class Grabbable : BaseGrabbable
    {
        #region Enumerables
        public enum GRAB_TYPE
        {
            INSTANTANEOUS,
            KINEMATIC,
            FORCE,
            NEWTON
        }

        public enum FAR_ATTACH_MODE
        {
            Near,
            Far
        }
        #endregion

        #region Variables
        //The amount of frames to perform velocity smoothing over
        private const int k_ThrowSmoothingFrameCount = 20;

        #region Force Grab Variables
        public float MaxVelocityChange = 10f;
        public float MaxAngularVelocityChange = 20f;
        public float jointBreakForce = 5000f;
        #region Cached Variables
        float grabbedBodyOriginalMaxAngularVelocity;
        #endregion
        #endregion

        #region Newton Variables
        /// <summary>
        /// Gains for NEWTON grabs. Targets scale with VelocityMagic or AngularVelocityMagic times
        /// the frame time.
        /// </summary>
        private const float VelocityMagic = 6000f;
        private const float AngularVelocityMagic = 50f;
        #endregion

        #region Force & Newton Variables
        // Connected rigidbody representing the joint point
        public Rigidbody rbToApplyForceOn;

        Quaternion grabBodyRotation = Quaternion.identity;
        Quaternion grabWandRotation = Quaternion.identity;
        Vector3 deltaGrabPosition = Vector3.zero;
        #endregion

        #region Kinematic & Instantaneous Variables
        Vector3 m_TargetWorldPosition;
        Quaternion m_TargetWorldRotation;
        #endregion

        FixedJoint fixedJoint;
        GameObject forceGrabPointGO;

        const float k_DefaultAttachEaseInTime = 0.5f;

        #region Animated Hand Easing
        Vector3 startEasePosition;
        Quaternion startEaseRotation;

        bool itemPositioned = false;
        /// <summary>
        /// Allows an interactable to be moved and positioned after selection.
        /// </summary>
        public bool ItemPositioned
        {
            get { return itemPositioned; }
            set { itemPositioned = value; }
        }

        [Tooltip("Event fires when the ease in time is up and the final position is reached.")]
        public UnityEvent OnFinalPositionReachedEvent;

        //The time which the ease process starts at in seconds
        float m_CurrentAttachEaseTime;
        #endregion

        [Header("Grabbable Settings")]
        [SerializeField]
        bool stayKinematicAfterGrab = true;
        #region Animated Hand Easing
        [Tooltip("The attachment point to use on this Grabbable (will use this object's position if none set)")]
        [SerializeField]
        Transform attachTransform;

        [Tooltip("Represents the local position and local rotation of the grabbable when placed under the left hand " +
            "anchor. When Null Attach Transform is used.")]
        [SerializeField]
        Transform leftHandAttachTransform;
        #endregion

        #region Far Grab Variables
        // Defines if and how a far grabbed object is moved to the hand. Either near (hand) or far (cursor).
        [Tooltip("Near: object comes to hand. Far: object stays at distance, controlled by joystick.")]
        [SerializeField]
        [Header("Far Grab")]
        FAR_ATTACH_MODE farAttachMode;
        public FAR_ATTACH_MODE FarAttachMode { get { return farAttachMode; } }
        // Defines whether the grabbable is currently grabbed with a far grab.
        // Using the action of FarInteractor is not sufficient because of the 
        // delay in setting it on and off.
        // Assumption is tht no object may be grabbed by both RCT and LCT at the same time.
        [HideInInspector] public bool isFarGrabbed = false;
        #endregion

        #region Delta Pos & Initial Pos for Defaults
        // Represents the default transform attachTransform may use if few transforms for the animated hand are present;
        // It also represents the local position and local rotation of the gameobject attached to once it is grabbed,
        Vector3 defaultGrabPos;
        Quaternion defaultGrabRot;
        #endregion

        public GRAB_TYPE grabType = GRAB_TYPE.INSTANTANEOUS;
        bool isEasingIn = false;
        public bool StayKinematicAfterGrab
        {
            get
            {
                return stayKinematicAfterGrab;
            }

            set
            {
                stayKinematicAfterGrab = value;
            }
        }
        public float attachEaseInTime
        {
            get
            {
                return m_AttachEaseInTime;
            }

            set
            {
                m_AttachEaseInTime = value;
            }
        }
        public bool throwOnDetach
        {
            get
            {
                return m_ThrowOnDetach;
            }

            set
            {
                m_ThrowOnDetach = value;
            }
        }
        public float throwSmoothingDuration
        {
            get
            {
                return m_ThrowSmoothingDuration;
            }

            set
            {
                m_ThrowSmoothingDuration = value;
            }
        }
        public AnimationCurve throwSmoothingCurve
        {
            get
            {
                return m_ThrowSmoothingCurve;
            }

            set
            {
                m_ThrowSmoothingCurve = value;
            }
        }
        public float throwVelocityScale
        {
            get
            {
                return m_ThrowVelocityScale;
            }

            set
            {
                m_ThrowVelocityScale = value;
            }
        }
        public float throwAngularVelocityScale
        {
            get
            {
                return m_ThrowAngularVelocityScale;
            }
            set
            {
                m_ThrowAngularVelocityScale = value;
            }
        }

        [Tooltip("Will create an additional gameObject with a fixedJoint connected to this grabbables rigidbody. The " +
            "fixedJoint GO will be used as a new pivot to apply forces on.")]
        public bool useForceGrabReference = true;

        [Space]
        [Tooltip("If true grabPoses and the attach Transform are ignored and the grabbable will be grabbed at the " +
            "position of the grabber.")]
        public bool useDynamicAttachPoint = true;

        public bool IsEasingIn { get { return isEasingIn; } }

        private Vector3? m_FarCursorAttachWorld;


        #region Throwing Variables
        [SerializeField]
        float m_AttachEaseInTime = k_DefaultAttachEaseInTime;

        [SerializeField]
        bool m_ThrowOnDetach = true;

        [SerializeField]
        float m_ThrowSmoothingDuration = 0.2f;

        /// <summary>
        /// The default curve is a straight line from (1,1) to (1,0). Both keys share time 1, so how
        /// it evaluates at inputs below 1 depends on Unity's curve clamping.
        /// </summary>
        [SerializeField]
        AnimationCurve m_ThrowSmoothingCurve = AnimationCurve.Linear(1f, 1f, 1f, 0f);

        [SerializeField]
        float m_ThrowVelocityScale = 1.5f;

        [SerializeField]
        float m_ThrowAngularVelocityScale = 1f;

        readonly float[] m_ThrowSmoothingFrameTimes = new float[k_ThrowSmoothingFrameCount];
        readonly Vector3[] m_ThrowSmoothingVelocityFrames = new Vector3[k_ThrowSmoothingFrameCount];
        readonly Vector3[] m_ThrowSmoothingAngularVelocityFrames = new Vector3[k_ThrowSmoothingFrameCount];
    
        int m_ThrowSmoothingCurrentFrame;

        Vector3 m_LastPosition;
        Quaternion m_LastRotation;
        #endregion
        #endregion

        #region Startup
        protected override void Awake()
        {
            //Creates a new gameobject attach transform if none is provided
            if (attachTransform == null)
            {
                // A new attach transform is made at the object's origin with no rotation, so the
                // default grab pose is the object's own pose.
                attachTransform = new GameObject().transform;

                attachTransform.gameObject.name = "Attach Transform";
                attachTransform.parent = transform;

                attachTransform.localPosition = Vector3.zero;
                attachTransform.localEulerAngles = Vector3.zero;
            }

            //Save off attachTransforms current localPosition and RotationValues
            defaultGrabPos = attachTransform.localPosition;
            defaultGrabRot = attachTransform.localRotation;

            base.Awake();
        }

        //Retrieves & Validate attributes of the rigidbody
        private void Start()
        {
            if (rbToApplyForceOn == null)
            {
                rbToApplyForceOn = GetComponent<Rigidbody>();
            }

            // connectedRigidbody comes from the base class. Without it the object is made
            // non-interactable and setup stops here.
            if (connectedRigidbody == null)
            {
                Debug.LogError("There is no Rigidbody on this Grabbable (" + this.name + ")!");
                IsInteractable = false;
                return;
            }

            // a grabbable pre-set with a translational offset will ease from the original 
            // startd position to the pre-set position of the object even after grabbed
            // we dont want that behavioud for items that wee self placed
            if (useDynamicAttachPoint)
            {
                attachEaseInTime = 0f;
            }

            ItemPositioned = false;

            isEasingIn = false;
        }
        #endregion

        #region Destroying
        private void OnJointBreak(float breakForce)
        {
            Debug.Log("Joint broke");
            // Only releases if still grabbed, so a break after release does nothing.
            if (IsGrabbed)
            {
                ReleaseFromInteractor();
            }
        }

        public void OnDestroy()
        {
            // Unsubscribes so static events do not keep calling a destroyed object.
            Teleporter.Teleporter.OnMove -= OnTeleporterMove;
            Application.onBeforeRender -= GrabbedOnBeforeRender;
        }
        #endregion

        #region Grabbing
        /// <summary>
        /// Handles grab behaviour upon grabbing, depending on the selected grabtype. Only interactor grab will be 
        /// perfomed here, Grabbable is handled later in the call stack.
        /// </summary>
        /// <param name="_interactor"></param>
        public override void OnGrab(SYLERIX_Controller _interactor)
        {
            base.OnGrab(_interactor);

            if (interactor == null)
            {
                Debug.LogError("Interactor not set!", gameObject);
                return;
            }

            //Set up empty transform, will only apply to grabs from FarInteractor
            m_FarCursorAttachWorld = null;
            //If it's a ranged-grab and using pull-to-hand behavior (Near)
            if (useDynamicAttachPoint && _interactor.isFarHover && farAttachMode == FAR_ATTACH_MODE.Near)
            {
                SYLERIX_FarInteractor farInteractor = _interactor.GetComponent<SYLERIX_FarInteractor>();
                //If the raycast hit something, use hit point
                if (farInteractor != null && farInteractor.LastHit.HasValue)
                {
                    // The ray's hit point becomes the grab point, so the object is held where the
                    // cursor touched it.
                    m_FarCursorAttachWorld = farInteractor.LastHit.Value.point;
                }
                else
                {
                    //Otherwise the closest object to the ray, often what is being grabbed anyway.
                    m_FarCursorAttachWorld = connectedRigidbody != null ? connectedRigidbody.position : transform.position;
                }
            }

            switch (grabType)
            {
                case GRAB_TYPE.INSTANTANEOUS:
                    GrabSettingsInstantaneous(interactor.attachTransform);
                    break;
                case GRAB_TYPE.KINEMATIC:
                    GrabSettingsKinematic(interactor.attachTransform);
                    break;
                case GRAB_TYPE.FORCE:
                    GrabSettingsForceAndNewton();
                    break;
                case GRAB_TYPE.NEWTON:
                    GrabSettingsForceAndNewton(); 
                    break;
            }

            // The grab settings have already taken in the far point, so it is dropped here.
            m_FarCursorAttachWorld = null;

            // Starts the velocity history at grab time. Without this, the ring buffer could keep
            // samples from an earlier grab.
            if (throwOnDetach)
                SmoothVelocityStart();
        }

        /// <summary>
        /// Grab behaviour to be used for KINEMATIC grabbing of objects. Defines a new attach transform out of reference
        /// in case none was set by the user beforehand, also provides eases-in duration based on dist. to the attach 
        /// transform. Can be overriden by derived classes.
        /// </summary>
        /// <param name="interactorAttachTransform"></param>
        protected virtual void GrabSettingsKinematic(
            Transform interactorAttachTransform, bool saveColliderStates = true)
        {
            // Avoid collisions between objects if wanted
            if (saveColliderStates) { SaveColliderStatesAndSetTrigger(); }

            connectedRigidbody.isKinematic = true;

            //Target world position and rotation set here
            //Simplified approach for defining new attach transform in case user uses no reference for the grabbable

            //Case #1: If user wishes to use the dynamic intial attach pt. the grabbable will be grabbed directly at the
            //position of the controller OR far cursor (farGrabbaing only)
            if (useDynamicAttachPoint)
            {
                // With a dynamic point, the attach transform is moved onto the hand or far cursor,
                // so the object is held at its current pose relative to that point.
                attachTransform.position = m_FarCursorAttachWorld.HasValue ? 
                    m_FarCursorAttachWorld.Value : interactorAttachTransform.position;
                attachTransform.rotation = interactorAttachTransform.rotation;
            }
            //Case #2: If user wishes to use a preset attach transform for the grabbable     
            else
            {
                //If it's in the left hand and we have a special left hand attach transform defined
                if (interactor != null && leftHandAttachTransform != null && !interactor.isRight)
                {
                    //Relies on the animated hands container starting position
                    attachTransform.localRotation = leftHandAttachTransform.localRotation;
                    attachTransform.localPosition = leftHandAttachTransform.localPosition;
                }
                //Else default case
                else
                {
                    // Restores the pose saved in Awake, because a previous dynamic grab may have
                    // moved attachTransform.
                    attachTransform.localRotation = defaultGrabRot;
                    attachTransform.localPosition = defaultGrabPos;
                }
            }
            //Set the common position and rotation variables
            m_TargetWorldPosition = attachTransform.position;
            m_TargetWorldRotation = attachTransform.rotation;

            //Ease-In values set
            m_CurrentAttachEaseTime = 0;
            // Easing starts from the body's pose at grab time.
            startEasePosition = connectedRigidbody.position;
            startEaseRotation = connectedRigidbody.rotation;
            itemPositioned = false;
        }

        /// <summary>
        /// Grab behaviour to be used for INSTANTANEOUS grabbing of objects. Virtually the same as a KINEMATIC grab.
        /// </summary>
        /// <param name="interactorAttachTransform"></param>
        /// <param name="saveColliderStates"></param>
        public virtual void GrabSettingsInstantaneous(
            Transform interactorAttachTransform, bool saveColliderStates = true)
        {
            GrabSettingsKinematic(interactorAttachTransform, saveColliderStates);
        }

        /// <summary>
        /// Grab behaviour for NEWTON and FORCE grabbing of objects. Sets up varied parameters for movement physics
        /// based on hand offset and difference in rotation.
        /// </summary>
        private void GrabSettingsForceAndNewton()
        {
            // Keep the body non-kinematic to support collisions still
            rbToApplyForceOn.isKinematic = false;

            // Create rigidbody retrieved through GetComponent as a fixed joint point if physics interactions are needed
            if (useForceGrabReference && grabType == GRAB_TYPE.FORCE)
            {
                // Old ungrab for old forcegrab joint/object
                if (fixedJoint != null)
                {
                    UngrabNewForcegrab();
                }

                SetupGrabPoint();
            }
            //Else the rigidbody being forcefully grabbed or newtonigrabbed will be the current rb attached to the component

            // Keep the body non-kinematic to support collisions still
            rbToApplyForceOn.isKinematic = false;

            // Rotate the connected game object, the force grab rigidbody or the current rigidbody being interacted with,
            // based on the delta position and rotation of the gameobject rb and the grabbing interactor
            if (attachTransform != null && !useDynamicAttachPoint)
            {
                if (leftHandAttachTransform != null && !interactor.isRight)
                {
                    // The grab offset is taken in world space from the hand to where the preset
                    // local pose lands under the hand.
                    deltaGrabPosition = interactor.attachTransform.transform.TransformPoint(
                        leftHandAttachTransform.localPosition) - interactor.attachTransform.position;
                    grabBodyRotation = interactor.attachTransform.transform.rotation * leftHandAttachTransform.localRotation;
                }
                else
                {
                    deltaGrabPosition = interactor.attachTransform.transform.TransformPoint(
                        attachTransform.localPosition) - interactor.attachTransform.position;
                    grabBodyRotation = interactor.attachTransform.transform.rotation * attachTransform.localRotation;
                }
            }
            else
            {
                // Without a preset pose, the body keeps its current offset from the far point or
                // the hand, so it does not jump when grabbed.
                deltaGrabPosition = rbToApplyForceOn.transform.position - (
                    m_FarCursorAttachWorld.HasValue ? m_FarCursorAttachWorld.Value : interactor.attachTransform.position);
                grabBodyRotation = rbToApplyForceOn.transform.rotation;
            }

            grabWandRotation = interactor.attachTransform.rotation;

            // Saved so it can be restored on release.
            grabbedBodyOriginalMaxAngularVelocity = rbToApplyForceOn.maxAngularVelocity;

            // Subscribes only for FORCE and NEWTON grabs. The subscription is removed again in
            // OnReleaseSettingsForceAndNewton and OnDestroy.
            Teleporter.Teleporter.OnMove += OnTeleporterMove;
        }

        /// <summary>
        /// For FORCE grabbing (new reference), creates a seperate tracking point to move the grabbed object
        /// around, instead of only impulsing it and hoping for controlance.
        /// </summary>
        private void SetupGrabPoint()
        {
            forceGrabPointGO = new GameObject("GrabPoint: Force Grab");
            // The force point starts at the far cursor or the hand, so the fixed joint joins the
            // object to it at the grab offset.
            forceGrabPointGO.transform.position = (m_FarCursorAttachWorld.HasValue ? 
                m_FarCursorAttachWorld.Value : interactor.attachTransform.transform.position);

            rbToApplyForceOn = forceGrabPointGO.AddComponent<Rigidbody>();
            rbToApplyForceOn.isKinematic = false;

            // Breaking the joint calls OnJointBreak, which releases the grab.
            fixedJoint = gameObject.AddComponent<FixedJoint>();
            fixedJoint.connectedBody = rbToApplyForceOn;
            fixedJoint.breakForce = jointBreakForce;
            fixedJoint.breakTorque = jointBreakForce;
        }

        #region OnBeforeRender Instantaneous Support
        public override void GrabbedOnBeforeRender()
        {
            //Checks if the grabbable is currently selected by a far hover
            if (isFarGrabbed)
            {
                return;
            }

            // Setting the pose again just before rendering removes a one-frame lag between the
            // tracked hand and an instantaneous object.
            if (grabType == GRAB_TYPE.INSTANTANEOUS && interactor != null)
                InstantaneousSetPositionAndRotation(
                    interactor.attachTransform.position, interactor.attachTransform.rotation, true);
        }
        #endregion
        #endregion

        /// <summary>
        /// Updates the Grabbable number/scalar values even while being grabbed. E.g. maybe the grab drops because enough
        /// force was applied to break the joint. Transform in this case is the same as the Grabbable this script is on
        /// </summary>
        public override void GrabbedUpdate() 
        {
            //Checks if the grabbable is currently selected by a far hover
            if (isFarGrabbed)
            {
                //Update smooth velocity timers.
                if (throwOnDetach)
                    SmoothVelocityUpdate();
                return;
            }

            if (grabType == GRAB_TYPE.INSTANTANEOUS && interactor != null)
                InstantaneousSetPositionAndRotation(
                    interactor.attachTransform.position, interactor.attachTransform.rotation, true);

            //Update smooth velocity timers.
            if(throwOnDetach)
                SmoothVelocityUpdate();

            //Update Animated hands Ease-In timers on all grab types
            UpdateEaseInTimer();
        }

        /// <summary>
        /// Counts and updates the amount of time the ease-in takes place
        /// </summary>
        public void UpdateEaseInTimer()
        {
            //Sets current time to the max and exits if already at max
            if (ItemPositioned)
            {
                m_CurrentAttachEaseTime = m_AttachEaseInTime;
            }

            // A zero ease time goes straight to the else branch, so the final-position event fires
            // on the first update. The <= lets the timer run one frame past the limit, and the
            // event fires on the frame after that.
            if (m_AttachEaseInTime > 0 && m_CurrentAttachEaseTime <= m_AttachEaseInTime)
            {
                m_CurrentAttachEaseTime += Time.deltaTime;
            }
            else
            {
                if (!ItemPositioned)
                {
                    ItemPositioned = true;
                    // The event fires once per grab, because ItemPositioned is set first and only
                    // reset in GrabSettingsKinematic or Start.
                    if (OnFinalPositionReachedEvent != null)
                    {
                        OnFinalPositionReachedEvent.Invoke();
                    }
                }
            }
        }

        #region GrabbedFixedUpdate Handling
        public override void GrabbedFixedUpdate()
        {
            //Checks if the grabbable is currently selected by a far hover
            if (isFarGrabbed)
            {
                return;
            }

            // Check in case the object was released in the current frame
            if (rbToApplyForceOn == null || interactor == null)
            {
                return;
            }

            // getting rotation delta by comparing to original orientation from the start
            Quaternion deltaRotation = interactor.attachTransform.rotation * Quaternion.Inverse(grabWandRotation);

            // position and rotation of the attached object
            Quaternion sourceBodyRotation = rbToApplyForceOn.transform.rotation;

            // applying rotation delta
            Quaternion desiredBodyOrientation = deltaRotation * grabBodyRotation * Quaternion.Inverse(sourceBodyRotation);

            // getting position delta 
            Vector3 positionDelta = (interactor.attachTransform.position
                                + deltaRotation * deltaGrabPosition) - rbToApplyForceOn.transform.position;

            //If it's a force grab, we want to add forces to it
            if (grabType == GRAB_TYPE.FORCE)
            {
                ForceFixedUpdateBehaviour(desiredBodyOrientation, positionDelta);
            }
            //If it's a newton grab, we want to counteract newtonian mechanics to it
            else if (grabType == GRAB_TYPE.NEWTON)
            {
                NewtonFixedUpdateBehaviour(desiredBodyOrientation, positionDelta);
            }
            //If it's a kinematic grab, we want to directly move it to the hand
            else if (grabType == GRAB_TYPE.KINEMATIC)
            {
                KinematicSetPositionAndRotation(interactor.attachTransform.position, interactor.attachTransform.rotation);
            }
            else if (grabType == GRAB_TYPE.INSTANTANEOUS)
            {
                InstantaneousSetPositionAndRotation(interactor.attachTransform.position, interactor.attachTransform.rotation, true);
            }
        }

        /// <summary>
        /// Moves the grabbable after setting it Kinematic
        /// Can be overriden in derived classes 
        /// </summary>
        /// <param name="worldPosition"></param>
        /// <param name="worldRotation"></param>
        public virtual void KinematicSetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            // The attach point's offset from the body in world space. Subtracting it from the hand
            // position places the attach point, not the body origin, at the hand.
            Vector3 localPosition = attachTransform.position - connectedRigidbody.position;
            Quaternion localRotation = Quaternion.Inverse(connectedRigidbody.rotation) * attachTransform.rotation;

            Vector3 targetPosition = worldPosition - localPosition;
            Quaternion targetRotation = worldRotation * Quaternion.Inverse(localRotation);

            // EaseIn writes m_TargetWorldPosition and m_TargetWorldRotation, and these are read
            // next, so it has to run first.
            EaseIn(targetPosition, targetRotation);

            // MovePosition and MoveRotation move a kinematic body through the physics step, not by
            // teleporting it.
            connectedRigidbody.MovePosition(m_TargetWorldPosition);
            connectedRigidbody.MoveRotation(m_TargetWorldRotation);
        }

        /// <summary>
        /// Instantaneously moves the grabbable after setting it non-kinematic to secure collisions by repositioning it 
        /// after the rb was set to non-kinematic; Use of attach transform as ref is optional
        /// Can be overriden in derived classes 
        /// </summary>
        /// <param name="worldPosition"></param>
        /// <param name="worldRotation"></param>
        /// <param name="useAttachTransform"></param>
        public virtual void InstantaneousSetPositionAndRotation(
            Vector3 worldPosition, Quaternion worldRotation, bool useAttachTransform = true)
        {
            Vector3 targetPosition = worldPosition;
            Quaternion targetRotation = worldRotation;
            //Simulates grabbing the object by an offset of the attach transform from the actual gameobject if required
            if (useAttachTransform)
            {
                // Same offset as the kinematic path, but read from the transform, because this
                // path sets transform.position directly.
                Vector3 localPosition = attachTransform.position - transform.position;
                Quaternion localRotation = Quaternion.Inverse(transform.rotation) * attachTransform.rotation;
                targetPosition -= localPosition;
                targetRotation *= Quaternion.Inverse(localRotation);
            }

            EaseIn(targetPosition, targetRotation);

            transform.position = m_TargetWorldPosition;
            transform.rotation = m_TargetWorldRotation;
        }

        /// <summary>
        /// Positions the animated hands grabpoint at the actual attach transform over time until both positions are 
        /// equal. Lerps and Slerps in the direction of the actual attach transform position and rotation to the 
        /// animated hands grabpoint position and rotation 
        /// </summary>
        /// <param name="rawTargetWorldPosition"></param>
        /// <param name="rawTargetWorldRotation"></param>
        private void EaseIn(Vector3 rawTargetWorldPosition, Quaternion rawTargetWorldRotation)
        {
            //Perform the ease operation only for objects where the animated hand is being grabbed at and the 
            //attachtransform is not following the ray in FarAttach Mode Near(no easing on dynamic grabs)
            if (!useDynamicAttachPoint && m_AttachEaseInTime > 0 && 
                m_CurrentAttachEaseTime <= m_AttachEaseInTime)
            {
                isEasingIn = true;
                // t runs from 0 to 1 over the ease time. 0.25 s into a 0.5 s ease gives t = 0.5,
                // halfway between the pose at grab time and the hand target.
                float t = m_CurrentAttachEaseTime / m_AttachEaseInTime;

                m_TargetWorldPosition = Vector3.Lerp(startEasePosition, rawTargetWorldPosition, t);
                m_TargetWorldRotation = Quaternion.Slerp(startEaseRotation, rawTargetWorldRotation, t);
            }
            else
            {
                isEasingIn = false;
                m_TargetWorldPosition = rawTargetWorldPosition;
                m_TargetWorldRotation = rawTargetWorldRotation;
            }
        }

        /// <summary>
        /// Based on the deltaRotation (difference in hand/wand rotation) and the positionDelta(difference in pos of the
        /// interactor hand and grabbable object), we apply forces to the rigidbody we're interacting with
        /// </summary>
        /// <param name="deltaRotation"></param>
        /// <param name="positionDelta"></param>
        private void ForceFixedUpdateBehaviour(Quaternion deltaRotation, Vector3 positionDelta)
        {
            // eulerAngles returns each component in 0..360. Values above 180 are shifted into
            // -180..180 so the torque takes the shorter way round. 350 becomes -10.
            Vector3 torqueVector = deltaRotation.eulerAngles;

            // Offsets the rotation <-> angle when you change handle points
            if (torqueVector.x > 180) torqueVector.x -= 360;
            if (torqueVector.y > 180) torqueVector.y -= 360;
            if (torqueVector.z > 180) torqueVector.z -= 360;

            //Gets the angular delta velcotiy required and clamps the resulting value, then adds it
            Vector3 angularTarget = Vector3.ClampMagnitude(torqueVector - rbToApplyForceOn.angularVelocity,
                MaxAngularVelocityChange);
            rbToApplyForceOn.AddTorque(angularTarget, ForceMode.VelocityChange);

            // We need to convert from our position delta to a velocity
            Vector3 worldDeltaVelocity = rbToApplyForceOn.velocity;

            //Form delta velocity
            //Divide by physics timestep (not regular because we are doing physics calcs)
            //Get velocity delta by subtracting result by the current velocity
            //Cap it off by predetermined max velocity change value
            //Rember this is signed/magnituded for vectors
            //Straif left is +ve x velocity
            //Move backward is +ve z velocity
            //Move up is +ve y velocity
            //Value read from physics fixed timestep since that's where the rb is also determined
            Vector3 velocityTarget = Vector3.ClampMagnitude(positionDelta / Time.fixedDeltaTime - worldDeltaVelocity,
                MaxVelocityChange);

            //Then we add it using the velocity change forcemode
            rbToApplyForceOn.AddForce(velocityTarget, ForceMode.VelocityChange);
        }

        /// <summary>
        /// Unlike forces, here we use the raw velocity and angular velocity values to move the object with increased 
        /// control compared to the case of application of forces
        /// </summary>
        /// <param name="deltaRotation"></param>
        /// <param name="positionDelta"></param>
        private void NewtonFixedUpdateBehaviour(Quaternion deltaRotation, Vector3 positionDelta)
        {
            float angle = 0;
            Vector3 axis = Vector3.zero;

            // ToAngleAxis gives an angle in 0..360. The shift below makes it signed, so the body
            // turns the shorter way.
            deltaRotation.ToAngleAxis(out angle, out axis);

            // Offsets the rotation <-> angle when you change handle points
            if (angle > 180) angle -= 360;

            if (angle != 0)
            {
                Vector3 angularTarget = angle * axis;

                // A degenerate axis can yield NaN components. Assigning NaN to angularVelocity
                // would break the body, so that step is skipped.
                if (!float.IsNaN(angularTarget.x))
                {
                    // The angular target scales with the frame time times AngularVelocityMagic.
                    // MoveTowards then limits the change per call to MaxAngularVelocityChange.
                    angularTarget = (angularTarget * AngularVelocityMagic * Time.deltaTime);
                
                    rbToApplyForceOn.angularVelocity = Vector3.MoveTowards(
                        rbToApplyForceOn.angularVelocity, angularTarget, MaxAngularVelocityChange);
                }
            }
            
            // The target velocity is the positional error times VelocityMagic times the frame
            // time. With 0.01 m error and a 0.011 s frame, that is about 0.66 m/s, reached in
            // steps of at most MaxVelocityChange.
            Vector3 velocityTarget = (positionDelta * VelocityMagic * Time.deltaTime);
            rbToApplyForceOn.velocity = Vector3.MoveTowards(rbToApplyForceOn.velocity, velocityTarget, 
                MaxVelocityChange);
        }

        private void OnTeleporterMove(bool moveStart)
        {
            // While teleporting, the bodies become kinematic and are parented to the hand, so they
            // move with the player and are not left behind or flung by physics.
            if (moveStart)
            {
                connectedRigidbody.isKinematic = true;
                rbToApplyForceOn.isKinematic = true;

                if (useForceGrabReference)
                    rbToApplyForceOn.transform.SetParent(interactor.transform);

                transform.SetParent(interactor.transform);
            }
            else
            {
                if(useForceGrabReference)
                    rbToApplyForceOn.transform.SetParent(null);

                // Unparenting sets the root to the scene. Any hierarchy parent the object had
                // before the grab is not restored.
                transform.SetParent(null);

                connectedRigidbody.isKinematic = false;
                rbToApplyForceOn.isKinematic = false;
            }
        }
        #endregion

        #region Releasing
        public override void OnRelease()
        {
            // Cleared first so update methods stop skipping their work as a far grab.
            isFarGrabbed = false;

            if (interactor != null)
            {
                switch (grabType)
                {
                    case GRAB_TYPE.INSTANTANEOUS:
                        OnReleaseSettingsInstantaneous();
                        break;
                    case GRAB_TYPE.KINEMATIC:
                        OnReleaseSettingsKinematic();
                        break;
                    case GRAB_TYPE.FORCE:
                        OnReleaseSettingsForceAndNewton();
                        break;
                    case GRAB_TYPE.NEWTON:
                        OnReleaseSettingsForceAndNewton();
                        break;
                }

                // Throw velocity is applied after the release settings, which may already have
                // made the body non-kinematic. A body left kinematic ignores the velocity.
                if (connectedRigidbody)
                {
                    SetVelocityOnRelease();
                }

                base.OnRelease();
            }
        }

        private void OnReleaseSettingsKinematic()
        {
            //If the object should stay kinematic we do so
            if (StayKinematicAfterGrab)
                connectedRigidbody.isKinematic = true;
            //Else we revert the rb to its non-kinematic state
            else
                connectedRigidbody.isKinematic = false;
            
            // Re-enable collisions
            RestoreColliderStates();
        }

        public void OnReleaseSettingsInstantaneous()
        {
            OnReleaseSettingsKinematic();
        }

        private void OnReleaseSettingsForceAndNewton()
        {
            //If it's force grabbing, destroy the force grab gameobj created upon grab
            if (useForceGrabReference && grabType == GRAB_TYPE.FORCE)
            {
                UngrabNewForcegrab();
            }

            //If we are still holding the object, revert the raw values by backing up from the values we stored earlier
            if (rbToApplyForceOn != null)
            {
                rbToApplyForceOn.maxAngularVelocity = grabbedBodyOriginalMaxAngularVelocity;
                rbToApplyForceOn.maxDepenetrationVelocity = 0.5f;
            }

            Teleporter.Teleporter.OnMove -= OnTeleporterMove;
        }

        private void UngrabNewForcegrab()
        {
            Destroy(fixedJoint);
            fixedJoint = null;

            if (forceGrabPointGO != null)
            {
                Destroy(forceGrabPointGO);
                forceGrabPointGO = null;

                // We only reference the grabbed body after this
                rbToApplyForceOn = gameObject.GetComponent<Rigidbody>();
            }
        }
        #endregion

        #region Smoothing
        #region SMOOTH VELOCITY START
        /// <summary>
        /// Smooths the grabbable's velocity over k_ThrowSmoothingFrameCount before being thrown
        /// </summary>
        protected virtual void SmoothVelocityStart()
        {
            // Samples start from the hand's pose at grab time, so the first velocity frame
            // measures movement since the grab and not since some earlier grab.
            var t = interactor.attachTransform;
            m_LastPosition = t.position;
            m_LastRotation = t.rotation;

            //Smoothing that occurs before throwin the grabbable
            System.Array.Clear(m_ThrowSmoothingFrameTimes, 0, m_ThrowSmoothingFrameTimes.Length);
            System.Array.Clear(m_ThrowSmoothingVelocityFrames, 0, m_ThrowSmoothingVelocityFrames.Length);
            System.Array.Clear(m_ThrowSmoothingAngularVelocityFrames, 0, m_ThrowSmoothingAngularVelocityFrames.Length);
            m_ThrowSmoothingCurrentFrame = 0;
        }
        #endregion

        #region SMOOTH VELOCITY UPDATE
        /// <summary>
        /// Smooths the velocity values of the grabbable over time, so its most recent velocity values are averaged out
        /// </summary>
        protected virtual void SmoothVelocityUpdate()
        {
            if (interactor != null)
            {
                var t = interactor.attachTransform;
                var position = t.position;
                var rotation = t.rotation;

                // The stored time doubles as the "slot in use" flag that GetSmoothedVelocityValue
                // checks.
                m_ThrowSmoothingFrameTimes[m_ThrowSmoothingCurrentFrame] = Time.time;
                m_ThrowSmoothingVelocityFrames[m_ThrowSmoothingCurrentFrame] = (position -
                        m_LastPosition) / Time.deltaTime;

                var deltaRotation = rotation * Quaternion.Inverse(m_LastRotation);
                // DeltaAngle maps each Euler angle from 0..360 into -180..180 before dividing by
                // the frame time and converting to radians. A small backward turn of 350 degrees
                // becomes -10 degrees.
                m_ThrowSmoothingAngularVelocityFrames[m_ThrowSmoothingCurrentFrame] =
                    new Vector3(Mathf.DeltaAngle(0, deltaRotation.eulerAngles.x), Mathf.DeltaAngle(0,
                    deltaRotation.eulerAngles.y), Mathf.DeltaAngle(0, deltaRotation.eulerAngles.z)) / Time.deltaTime *
                    Mathf.Deg2Rad;

                // Advances the ring buffer index and wraps after k_ThrowSmoothingFrameCount
                // samples, so only the 20 newest frames are kept.
                m_ThrowSmoothingCurrentFrame = (m_ThrowSmoothingCurrentFrame + 1) % k_ThrowSmoothingFrameCount;

                m_LastPosition = position;
                m_LastRotation = rotation;
            }
        }
        #endregion

        #region SET VELOCITY ON RELEASE
        /// <summary>
        /// Sets the velocity values of the average velocity
        /// </summary>
        protected virtual void SetVelocityOnRelease()
        {
            if (m_ThrowOnDetach)
            {
                Vector3 velocity = GetSmoothedVelocityValue(m_ThrowSmoothingVelocityFrames);
                Vector3 angularVelocity = GetSmoothedVelocityValue(m_ThrowSmoothingAngularVelocityFrames);

                //Throw the physics object
                connectedRigidbody.velocity = velocity * m_ThrowVelocityScale;
                connectedRigidbody.angularVelocity = angularVelocity * m_ThrowAngularVelocityScale;
            }
        }
        #endregion

        #region GET SMOOTHED VELOCITY VALUE
        /// <summary>
        /// Computes the average velocity, which will then be thrown
        /// </summary>
        /// <param name="velocityFrames"></param>
        /// <returns></returns>
        protected virtual Vector3 GetSmoothedVelocityValue(Vector3[] velocityFrames)
        {
            Vector3 calculatedVelocity = new Vector3();

            float velocityWeight = 0;
            for (int i = 0; i < k_ThrowSmoothingFrameCount; i++)
            {
                // Walks the ring buffer backwards from the newest sample. C# % can return a
                // negative value, so the count is added before the second modulo. With current
                // frame 0 and i 0, (0-1)%20 is -1, then (-1+20)%20 gives index 19.
                var frameIndex = ((m_ThrowSmoothingCurrentFrame - i - 1) % k_ThrowSmoothingFrameCount +
                    k_ThrowSmoothingFrameCount) % k_ThrowSmoothingFrameCount;
                // A time of zero marks a slot never written since SmoothVelocityStart cleared the
                // arrays, so the walk stops at the first unused slot.
                if (m_ThrowSmoothingFrameTimes[frameIndex] == 0f)
                    break;

                // t is the sample's age as a fraction of the smoothing window. With a 0.2 s
                // window, a sample taken 0.05 s ago gives t = 0.25, and the curve is read at 0.75.
                var t = (Time.time - m_ThrowSmoothingFrameTimes[frameIndex]) / m_ThrowSmoothingDuration;
                var velocityStrength = m_ThrowSmoothingCurve.Evaluate(Mathf.Clamp(1f - t, 0f, 1f));

                calculatedVelocity += velocityFrames[frameIndex] * velocityStrength;
                velocityWeight += velocityStrength;

                // The sample just added can be older than the window and still count with the
                // weight the curve gives it; only the older samples after it are skipped.
                if (Time.time - m_ThrowSmoothingFrameTimes[frameIndex] > m_ThrowSmoothingDuration)
                    break;
            }

            // If no samples were taken, or every weight was zero, the throw velocity is zero, so
            // there is no division by zero.
            return velocityWeight > 0f ? calculatedVelocity / velocityWeight : Vector3.zero;
        }
        #endregion
        #endregion
    }
}
