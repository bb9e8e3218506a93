using Fusion;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR;

namespace Pritatec.Teleporter
{
    /// <summary>
    /// Drives arc, snap turn and back step from one controller's input; the play area origin is
    /// moved and rotated, never the camera, so the head keeps its offset inside the tracked space.
    /// </summary>
    [RequireComponent(typeof(SYLERIX_Controller))]
    public class Teleporter : MonoBehaviour
    {
        [Tooltip("Is teleporting enabled?")]
        public bool teleportEnabled = true;

        [Tooltip("Is snap turning enabled?")]
        public bool snapTurnEnabled = true;

        [Tooltip("Is stepping back enabled?")]
        public bool backStepEnabled = true;

        [Tooltip("Should the player only be able to teleport to flat surfaces?")]
        public bool onlyLandOnFlat = true;

        [Tooltip("The maximum angle (in degrees) of a surface that the player can teleport to.")]
        public float slopeLimit = 5f;

        [Tooltip("The tag that's used to identify teleport spots in the scene.")]
        public string teleportTag = "Teleport";

        [Tooltip("Should the player always snap to the center of the teleport spot?")]
        public bool teleportSpotAlwaysSnap = true;

        [Tooltip("Should the player's rotation be adjusted when teleporting?")]
        public bool enableTeleportRotation = true;

        [Tooltip("The time (in seconds) that the player has to wait before teleporting again.")]
        public float teleportCooldown = .25f;

        [Tooltip("The scale factor of the highlight material.")]
        public float matScale = 5f;

        [Tooltip("The width of the arc line that represents the player's teleport path.")]
        public float arcLineWidth = 0.05f;

        [Tooltip("Your tracking space origin. If not set, it looks for an object tagged PlayerOrigin.")]
        public Transform playArea;

        [Tooltip("The camera that represents the player's viewpoint.")]
        public Transform playerCamera;

        public bool expandArc;

        [Tooltip("The material that's used to highlight good teleport spots.")]
        public Material teleporterGood;
        [Tooltip("The material that's used to highlight bad teleport spots.")]
        public Material teleporterBad;

        public float expansionSpeedFactor = 5;
        public float expansionSpeedSummand;

        public float iterationCount = 500;
        public float totalDistanceCap = 30;

        public GameObject UILaser;

        [Tooltip("The prefab for the dot that represents the teleport destination.")]
        public GameObject teleporterDot;

        [Tooltip("The material that's used to render the dot when it's a good teleport spot.")]
        public Material dotMaterialOnGood;

        [Tooltip("The material that's used to render the dot when it's a bad teleport spot.")]
        public Material dotMaterialOnBad;

        [Tooltip("The prefab for the teleport highlight that represents the teleportable area.")]
        public GameObject teleporterRoom;

        private GameObject teleportHighlightInstance;
        private GameObject roomShapeInstance;

        private LineRenderer lineRenderer;

        private float initialVelMagnitude = 10;
        private float gravity = 9f;
        private float timeStep = .01f;

        private Vector2 texMovementSpeed = new Vector2(-0.035f, 0.0f);

        [Header("Sounds"), Tooltip("The sound that's played when the player starts teleporting.")]
        public AudioClip soundOnTeleport;
        [Tooltip("The sound that's played when the player is aiming to teleport.")]
        public AudioClip soundOnTeleportAim;

        private Vector3 roomPosition;
        private Vector3 destination;

        private Quaternion destinationRotation;
        private Vector3 destinationNormal;
        private float destinationAngle;

        private bool useDestinationOrientation = false;

        private TeleportPoint curPoint;
        private GameObject arcTeleportObj;

        private float lastTeleportTime;
        private Vector2 oldTrackpadAxis = Vector2.zero;
        [Tooltip("The rotation deadzone on the trackpad. The player's rotation will not change when the trackpad is within this deadzone."), Range(0f, 1f)]
        public float rotationDeathzoneOnTrackpad = 0.5f;
        private bool IsAimingUI => farInteractor != null && farInteractor.IsAimingUI || UILaser != null && UILaser.activeInHierarchy;

        private bool goodSpot;
        private bool teleportActive;
        private float lastArcHapticPulse;
        private bool goodSpotHaptic;
        private Renderer dotRenderer;
        public LayerMask RaycastLayerMask = -1;
        private SYLERIX_Controller pritatec_controller;
        private AudioSource audioSource;
        [Space]
        public UnityEvent OnTeleportStart;
        public UnityEvent<Vector3, Quaternion> OnTeleportEnd;
        public static UnityAction<bool> OnMove;

        void Awake()
        {
            pritatec_controller = GetComponentInParent<SYLERIX_Controller>();
            farInteractor = GetComponentInParent<SYLERIX_FarInteractor>();

            audioSource = GetComponent<AudioSource>();
            audioSource.clip = soundOnTeleportAim;
        }

        void Start()
        {
            // Starting one cooldown in the past lets the very first ShowArc pass the cooldown
            // check at time zero.
            lastTeleportTime = -teleportCooldown;
            TrySetup();
        }

        /// <summary>
        /// Creates the teleport line/dot/ghost objects if the play area is known. Safe to call repeatedly until
        /// it succeeds; a scene without PlayerOrigin simply rejects teleport instead of throwing a null reference.
        /// </summary>
        private bool TrySetup()
        {
            if (playArea == null)
            {
                var origin = GameObject.FindGameObjectWithTag("PlayerOrigin");
                if (origin != null)
                {
                    playArea = origin.transform;
                }
            }

            if (playArea == null)
            {
                return false;
            }

            // The arc objects already exist, so repeated calls from Update and MoveToPos create
            // nothing more.
            if (arcTeleportObj != null)
            {
                return true;
            }

            arcTeleportObj = new GameObject("ArcTeleporter");
            // Kept across scene loads, so OnDestroy is the only place that removes it.
            DontDestroyOnLoad(arcTeleportObj);
            arcTeleportObj.transform.localScale = playArea.localScale;

            var arcObj = new GameObject("ArcLine");
            arcObj.transform.SetParent(arcTeleportObj.transform);
            lineRenderer = arcObj.AddComponent<LineRenderer>();
            // Width follows the play area scale, so a scaled-up rig sees a proportionally thicker
            // line.
            lineRenderer.endWidth = lineRenderer.startWidth = arcLineWidth * playArea.localScale.magnitude;
            lineRenderer.material = teleporterGood;
            lineRenderer.enabled = false;
            teleportHighlightInstance = Instantiate(teleporterDot, Vector3.zero, Quaternion.identity);
            teleportHighlightInstance.transform.SetParent(arcTeleportObj.transform);
            teleportHighlightInstance.transform.localScale = Vector3.one;
            teleportHighlightInstance.SetActive(false);
            dotRenderer = teleportHighlightInstance.GetComponentInChildren<Renderer>();
            roomShapeInstance = Instantiate(teleporterRoom, Vector3.zero, Quaternion.identity);
            roomShapeInstance.transform.SetParent(arcTeleportObj.transform);
            roomShapeInstance.transform.rotation = playArea.rotation;
            roomShapeInstance.transform.localScale = Vector3.one;
            roomShapeInstance.SetActive(false);

            return true;
        }

        // Update is called once per frame
        void Update()
        {
            // Retried every frame until a PlayerOrigin appears; until then nothing below runs.
            if (!TrySetup())
            {
                Debug.LogWarning("Cannot find Tracking Origin Transform (Object tagged PlayerOrigin)");
                return;
            }

            if (pritatec_controller == null)
            {
                Debug.LogWarning("Cannot find PritatecController");
                return;
            }

            // While aiming at UI the arc is cancelled; the return only happens when both teleport
            // and snap turn are on, otherwise the remaining input still runs.
            if (IsAimingUI)
            {
                if (teleportActive)
                {
                    DisableTeleport();
                }

                if (teleportEnabled && snapTurnEnabled)
                {
                    return;
                }
            }

            //Show the arc when player presses touch pad
            if (pritatec_controller.TouchpadDown)
            {
                if (teleportEnabled && !teleportActive)
                {
                    ShowArc();
                }
                else
                {
                    // A second touchpad press while the arc is shown (or with teleport disabled)
                    // acts as release.
                    TeleportReleased();
                }
            }

            //Showing the arc
            SYLERIX_XR_Controller reference = (SYLERIX_XR_Controller)pritatec_controller;

            if (IsAimingUI)
            {
                if (teleportActive)
                {
                    DisableTeleport();
                }

                if (teleportEnabled && snapTurnEnabled)
                {
                    return;
                }
            }

            if (teleportEnabled && reference.GetJoystickForward() && !teleportActive)
            {
                ShowArc();
            }

            //Releasing the arc teleports the player
            if (reference.GetJoystickReleased() && teleportActive)
            {
                TeleportReleased();
            }

            // Holding the trigger past half way lengthens the arc through expansionSpeedFactor and
            // expansionSpeedSummand in CalculateArc.
            this.expandArc = teleportActive && reference.TriggerValue > 0.5f;

            if (snapTurnEnabled)
            {
                //Do snap turning
                if (!teleportActive && reference.GetJoystickLeft())
                {
                    //Rotate counterclockwise 30 degrees, if snap turning is enabled
                    RatchetLeft();

                }
                if (!teleportActive && reference.GetJoystickRight())
                {
                    //Rotate clockwise 30 degrees
                    RatchetRight();
                }
            }

            if (backStepEnabled)
            {
                //Step back
                if (reference.GetJoystickBack())
                {
                    BackStep();
                }
            }

            //Haptic pulse where the arc lands (limited to once every 0.3 seconds) when teleport is active
            if (teleportActive && Time.time > lastArcHapticPulse + 0.3f)
            {

                pritatec_controller.TriggerHapticPulse(500, 0.0f);
                lastArcHapticPulse = Time.time;
            }

            if (teleportActive)
            {
                // Cleared each frame so IsGoodSpot only sees a spot result that CalculateSpot set
                // in this same frame.
                destinationResult = null;

                // Spots win over the ballistic arc; the arc is only computed when no spot is
                // targeted.
                if (!CalculateSpot())
                {
                    CalculateArc();
                }                

                //Instantiate the dot and orient it to match the teleport surface, if possible and enabled
                if (teleportHighlightInstance != null && teleportHighlightInstance.activeSelf)
                {
                    // Lifted 5 cm along the surface normal so the dot does not z-fight with the
                    // floor.
                    teleportHighlightInstance.transform.position = destination + destinationNormal * 0.05f;

                    if (destinationNormal == Vector3.zero)
                    {
                        teleportHighlightInstance.transform.rotation = Quaternion.identity;
                    }
                    else if (roomShapeInstance == null)
                    {
                        teleportHighlightInstance.transform.rotation = Quaternion.LookRotation(destinationNormal);
                    }
                    else //match the destination normal while also aligning the custom room shape with the playarea forward
                    {
                        teleportHighlightInstance.transform.rotation = Quaternion.LookRotation(destinationNormal, Quaternion.FromToRotation(playArea.transform.forward, roomShapeInstance.transform.forward) * Camera.main.transform.forward);

                    }
                }

                //Instantiate the ghosting room, if it exists and the teleport dot is active
                if (roomShapeInstance != null && roomShapeInstance.activeSelf && teleportHighlightInstance != null
                    && !curPoint) //don't allow rotation if targeting a teleport point
                {
                    // Head offset on the x,z plane only: with the origin at (0,0,0) and the head
                    // at (1,1.7,2), diffFromCenter is (-1,0,-2), so the ghost room sits where the
                    // origin will land if the head ends on the destination.
                    Vector3 diffOfParent = new Vector3(playerCamera.position.x, 0f, playerCamera.position.z);
                    Vector3 diffFromCenter = new Vector3(playArea.position.x, 0f, playArea.position.z) - diffOfParent;
                    roomShapeInstance.transform.position = destination + diffFromCenter + destinationNormal * 0.05f;

                    //match the rotation for Rift controllers if snap turning is enabled
                    if (pritatec_controller.isRift)
                    {
                        roomShapeInstance.transform.rotation = playArea.rotation;
                    }

                    //now do orientation rotation if it's enabled
                    if (enableTeleportRotation)
                    {
                        Vector2 trackpadAxis = new Vector2(pritatec_controller.GetAxis.x, pritatec_controller.GetAxis.y);
                        //make sure there's a difference between last frame's axis and this frame's axis
                        if (trackpadAxis.magnitude > rotationDeathzoneOnTrackpad && trackpadAxis != Vector2.zero && oldTrackpadAxis != Vector2.zero)
                        {
                            //if the controller is a rift, just use a simple x, y comparison to get the angle
                            float oldTrackpadAngle = Mathf.Atan2(oldTrackpadAxis.x, oldTrackpadAxis.y) * 180 / Mathf.PI;
                            float newTrackpadAngle = Mathf.Atan2(trackpadAxis.x, trackpadAxis.y) * 180 / Mathf.PI;
                            if (pritatec_controller.isRift)
                            {
                                //rotates the room gameobject and also updates the angle of the destination (to account for otherwise-lost rotation changes when a destination is chosen)
                                roomShapeInstance.transform.RotateAround(destination, Vector3.up, newTrackpadAngle);
                                // Kept and reused by MoveToTarget, MoveToTeleportPoint and
                                // MoveToPos as the extra yaw after landing.
                                destinationAngle = newTrackpadAngle; //this setting is how changing player orientation after choosing destination works

                            }
                            else
                            {
                                //for other controllers, track the rate of change from frame to frame instead of the raw x,y value, and use that to determine the direction
                                float differenceX = (trackpadAxis.x - oldTrackpadAxis.x) * 100;
                                float differenceY = (trackpadAxis.y - oldTrackpadAxis.y) * 100;
                                //this way doesn't update destinationAngle
                                if (newTrackpadAngle >= oldTrackpadAngle)
                                {
                                    roomShapeInstance.transform.RotateAround(destination, Vector3.up, new Vector2(differenceX, differenceY).magnitude);
                                }
                                else
                                {
                                    roomShapeInstance.transform.RotateAround(destination, Vector3.up, -new Vector2(differenceX, differenceY).magnitude);
                                }
                            }
                        }
                        // Stored even inside the deadzone so the next frame compares against the
                        // latest sample.
                        oldTrackpadAxis = trackpadAxis;
                    }
                }
            }
        }

        /// <summary>
        /// Puts the head over pos and turns it to face forward on the horizontal plane;
        /// destinationAngle left from the last aim is applied too.
        /// </summary>
        public void MoveToPos(Vector3 pos, Vector3 forward)
        {
            if (!TrySetup())
            {
                Debug.LogWarning("Teleporter not ready: no PlayerOrigin (Object tagged PlayerOrigin) — MoveToPos ignored.");
                return;
            }

            Vector3 diffOfParent = new Vector3(playerCamera.position.x, 0f, playerCamera.position.z);
            Vector3 diffFromCenter = new Vector3(playArea.position.x, 0f, playArea.position.z) - diffOfParent;
            //normal teleport

            playArea.position = pos + diffFromCenter;

            // Signed yaw from forward to the camera facing, measured about world up; negating it
            // below turns the head onto forward.
            float snapAngle = Vector3.SignedAngle(forward, playerCamera.transform.forward, Vector3.up); //figures out the angle between the spot facing forward and the camera's facing forward
            playArea.RotateAround(pos, Vector3.up, -snapAngle);
            playArea.RotateAround(pos, Vector3.up, destinationAngle); //this is for rotating the player with the transform


            if (roomShapeInstance != null)
            {
                roomShapeInstance.transform.position = playArea.position;
                roomShapeInstance.SetActive(false);
            }
        }

        private TeleportSpot previousDestinationSpot;
        private Transform destinationResult;
        private SYLERIX_FarInteractor farInteractor;

        /// <summary>
        /// Returns true when the controller points at a TeleportSpot; fills the destination from
        /// the spot and draws the line through the hit result instead of the arc.
        /// </summary>
        private bool CalculateSpot()
        {
            //disable previous spot hover if we had one
            if (previousDestinationSpot != null)
            {
                // Each frame ends the previous hover first, so a spot only stays hovered while it
                // is hit again this frame.
                previousDestinationSpot.onHoverEnd?.Invoke();
                previousDestinationSpot = null;

                dotRenderer.enabled = true;
            }

            //see if we're pointing at places we can teleport to
            var hit = SpotTeleportHelper.FindTeleportSpot(pritatec_controller, RaycastLayerMask);

            //we hit a spot!
            if (hit != null && hit.Destination != null)
            {
                destination = hit.Destination.Position;
                destinationResult = hit.Destination.transform;
                // Spots are treated as flat, whatever surface they sit on.
                destinationNormal = Vector3.up;
                useDestinationOrientation = hit.Destination.UseSpotOrientation;
                previousDestinationSpot = hit.Destination;
                hit.Destination.onHoverStart?.Invoke();

                goodSpot = true;

                dotRenderer.material = dotMaterialOnGood;
                if (useDestinationOrientation)
                {
                    // The dot is hidden when the spot supplies its own orientation.
                    dotRenderer.enabled = false;
                }

                //haptic pulse on new good/bad selection
                if (!goodSpotHaptic)
                {
                    pritatec_controller.TriggerHapticPulse(1000, 0f);
                    goodSpotHaptic = true;
                }

                //actually display the kind of arc you need based on the result
                hit.Draw(lineRenderer, teleporterGood, teleporterBad, matScale, texMovementSpeed, playArea);

                //play looping sound
                if (!audioSource.isPlaying)
                {
                    audioSource.Play();
                    // Made fully 3D while aiming; Teleport sets it back to 2D for the landing
                    // sound.
                    audioSource.spatialBlend = 1f;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Steps a projectile from the controller with gravity, raycasting each segment until it
        /// hits something, runs iterationCount steps or passes totalDistanceCap scaled by the play
        /// area.
        /// </summary>
        private void CalculateArc()
        {
            List<Vector3> pointPositions = new List<Vector3>();
            RaycastHit hit = default(RaycastHit);

            float totalDistance = 0;

            Vector3 pointPosition = transform.position;

            pointPositions.Add(pointPosition);

            Vector3 lastPointPosition = pointPosition;

            //get property velocity of controller
            Vector3 velocity = transform.forward * initialVelMagnitude * playArea.localScale.x;
            velocity *= this.expandArc ? expansionSpeedFactor : 1f;

            velocity += this.expandArc ? new Vector3(0, this.expansionSpeedSummand, 0) : Vector3.zero;

            //arm based arc (also incorporates scale of play area)
            var gravitytimesstep = new Vector3(0, -gravity * playArea.localScale.x, 0);
            for (int i = 0; i < iterationCount; i++)
            {
                // Semi-implicit Euler: velocity first, then position, at a fixed 0.01 s step
                // regardless of frame time.
                velocity += gravitytimesstep * timeStep;

                pointPosition += velocity * timeStep;

                //Check for collisions
                var ray = new Ray(lastPointPosition, pointPosition - lastPointPosition);

                // find distance between that points and previous to stop raycast once there is already a hit point
                float pointsDistance = Vector3.Distance(pointPosition, lastPointPosition);
                // Cast 10% past the segment so a surface right at its end is not slipped between
                // two casts.
                float distanceToEnd = pointsDistance * 1.1f; // Do it a little more from the target position to handle miss of last raycast
                bool checkForHit = false;

                Physics.Raycast(ray, out hit, distanceToEnd, RaycastLayerMask.value);

                if (hit.transform != null)
                {
                    TeleportPoint point = hit.transform.GetComponentInParent<TeleportPoint>();
                    checkForHit = true;

                    // A hit without a TeleportPoint sets curPoint to null, but the old point keeps
                    // hovered true because it is only cleared on a miss.
                    curPoint = point;  //the current teleport point in range of the last raycast's hit point
                    if (point)
                    {
                        point.hovered = true; //set hovered to true so we enable the TP point to appear above the ground
                    }
                }
                else
                {
                    if (curPoint)
                    {
                        curPoint.hovered = false; //set hovered to false so we disable the point's appearance above the ground
                        curPoint = null;
                    }
                }

                if (checkForHit)
                {
                    totalDistance += Vector3.Distance(lastPointPosition, hit.point);

                    //check for last point position and good point otherwise where we hit
                    pointPositions.Add(hit.point);

                    // destinationNormal is only updated on a hit; after a miss it keeps the last
                    // value.
                    destinationNormal = hit.normal;
                    break;
                }

                totalDistance += pointsDistance;

                //check for last point position and good point otherwise where we hit
                pointPositions.Add(pointPosition);

                lastPointPosition = pointPosition;

                if (totalDistance > totalDistanceCap * playArea.localScale.x)
                {
                    break;
                }
            }

            // Without a hit this is the last sampled point in the air; IsGoodSpot then rejects it
            // since hit.transform is null.
            destination = pointPositions[pointPositions.Count - 1];
            goodSpot = IsGoodSpot(hit);

            // If spot is good, check boundaries are complied
            if (goodSpot && !TeleporterBoundaries.ValidateDestination(destination))
            {
                goodSpot = false;
            }

            //Set up the color of the line and tp dots/room gameobjects depending on good or bad spots
            if (goodSpot)
            {
                // Compared by texture name so assigning the material again each frame is avoided.
                if (lineRenderer.material.mainTexture.name != teleporterGood.mainTexture.name)
                {
                    lineRenderer.material = teleporterGood;
                }
                if (roomShapeInstance != null)
                {
                    roomShapeInstance.SetActive(true);
                }
                if (!goodSpotHaptic)
                {
                    pritatec_controller.TriggerHapticPulse(1000, 0f);
                    goodSpotHaptic = true;
                }
            }
            else
            {
                if (lineRenderer.material.mainTexture.name != teleporterBad.mainTexture.name)
                {
                    lineRenderer.material = teleporterBad;
                }
                if (roomShapeInstance != null)
                {
                    roomShapeInstance.SetActive(false);
                }
                if (goodSpotHaptic)
                {
                    pritatec_controller.TriggerHapticPulse(1000, 0f);
                    goodSpotHaptic = false;
                }
            }

            //update positions and tex look of rendered teleport arc
            lineRenderer.positionCount = pointPositions.Count;
            lineRenderer.SetPositions(pointPositions.ToArray());
            // Texture repeats per unit of arc length divided by rig scale, so the pattern density
            // stays constant as the arc grows.
            lineRenderer.material.mainTextureScale = new Vector2(totalDistance * matScale / playArea.localScale.magnitude, 1);
            // The offset moves by texMovementSpeed each frame, so the scroll speed depends on
            // frame rate.
            lineRenderer.material.mainTextureOffset = new Vector2(lineRenderer.material.mainTextureOffset.x + this.texMovementSpeed.x, lineRenderer.material.mainTextureOffset.y + this.texMovementSpeed.y);

            //update the materials on the dot based on good or bad spots
            if (goodSpot)
            {
                dotRenderer.material = dotMaterialOnGood;
            }
            else
            {
                dotRenderer.material = dotMaterialOnBad;
            }

            //play looping sound
            if (!audioSource.isPlaying)
            {
                audioSource.Play();
                audioSource.spatialBlend = 1f;
            }
        }

        /// <summary>
        /// Also shows or hides the dot as a side effect: hidden for no hit and for TeleportPoints,
        /// shown for plain surfaces.
        /// </summary>
        private bool IsGoodSpot(RaycastHit hit)
        {
            if (hit.transform == null)
            {
                teleportHighlightInstance.gameObject.SetActive(false);
                return false;
            }

            if (curPoint)  //a valid TP point is found
            {
                teleportHighlightInstance.gameObject.SetActive(false);
                return true;
            }

            teleportHighlightInstance.gameObject.SetActive(true);

            // Only colliders tagged teleportTag are landable; the tag is checked on the hit
            // collider itself, not on its parents.
            if (hit.collider.transform.tag != teleportTag)
            {
                return false;
            }

            // With slopeLimit 5, a floor tilted 6 degrees from up is rejected.
            if (onlyLandOnFlat && Vector3.Angle(Vector3.up, hit.normal) > slopeLimit)
            {
                return false;
            }

            return true;
        }

        //show the teleport arc if performing a valid teleport action
        private void ShowArc()
        {
            if (Time.time - lastTeleportTime < teleportCooldown) //don't start a new teleport action until the cooldown has expired
            {
                return;
            }
            teleportActive = true;

            foreach (var spot in TeleportSpot.TeleportSpots)
            {
                spot.onActivateTeleportBeam?.Invoke();
            }

            //enable the arc line and other teleport gameobjects
            lineRenderer.enabled = true;

            if (teleportHighlightInstance != null)
            {
                teleportHighlightInstance.SetActive(true);
            }
            if (roomShapeInstance != null)
            {
                roomShapeInstance.SetActive(true);
            }

            CalculateArc();

        }

        //teleport the player if the trigger or analog is released and it's enabled
        private void TeleportReleased()
        {
            foreach (var spot in TeleportSpot.TeleportSpots)
            {
                spot.onDeactivateTeleportBeam?.Invoke();
            }

            // goodSpot keeps its last value after the arc is gone, so it only counts while an arc
            // is shown.
            if (goodSpot && teleportActive)
            {
                // The ghost room position is passed on, but MoveToTarget recomputes from
                // destination; it is only reported through OnTeleportEnd.
                StartTeleport(roomShapeInstance.transform.position);
            }
            else
            {
                DisableTeleport();
                audioSource.Stop();
            }
        }

        //disable/deactivate teleport stuff
        private void DisableTeleport()
        {
            teleportActive = false;

            //disable the arc line and other teleport gameobjects
            lineRenderer.enabled = false;

            if (teleportHighlightInstance != null)
            {
                teleportHighlightInstance.SetActive(false);
            }

            if (roomShapeInstance != null)
            {
                roomShapeInstance.transform.position = playArea.position;
                roomShapeInstance.SetActive(false);
            }
        }

        private void StartTeleport(Vector3 pos)
        {
            // The TeleportPoint is captured now, since curPoint can change before the coroutine
            // runs.
            StartCoroutine(Teleport(pos, curPoint));
        }

        private IEnumerator Teleport(Vector3 pos, TeleportPoint p = null)
        {
            OnTeleportStart?.Invoke();

            // OnMove is true from here until 0.3 s after the move.
            OnMove?.Invoke(true);
            roomPosition = pos;

            if (!p)
            {
                roomPosition = pos;
                MoveToTarget();
            }
            else
            {
                roomPosition = p.destination.position;
                MoveToTeleportPoint(p);
            }
            // Cooldown starts at landing, so ShowArc stays blocked for teleportCooldown seconds
            // after it.
            lastTeleportTime = Time.time;

            DisableTeleport();

            audioSource.Stop();

            audioSource.spatialBlend = 0f;
            if (soundOnTeleport != null)
            {
                audioSource.PlayOneShot(soundOnTeleport);
            }

            // Rotation is always reported as identity, not the final facing.
            OnTeleportEnd?.Invoke(pos, Quaternion.identity);

            foreach (var spot in TeleportSpot.TeleportSpots)
            {
                spot.onTeleported?.Invoke();
            }

            yield return new WaitForSeconds(.3f);

            OnMove?.Invoke(false);
            yield return new WaitForSeconds(.3f);
        }

        private void MoveToTarget()
        {
            //calculate where the play area needs to go (maintaining a consistent x, z distance between play area and player's head)
            Vector3 diffOfParent = new Vector3(playerCamera.position.x, 0f, playerCamera.position.z);
            Vector3 diffFromCenter = new Vector3(playArea.position.x, 0f, playArea.position.z) - diffOfParent;
            // Same head-offset rule as the ghost room, so the head, not the origin, ends over the
            // destination.
            playArea.position = destination + diffFromCenter + destinationNormal * 0.05f;

            //rotate player on completion of teleport if snap turning isn't set to manual or if the destination results in a pitch/roll (not flat to ground)
            //we can then assume this is a bound result tp point that selected this new player rotation
            if (teleportSpotAlwaysSnap && destinationResult != null && useDestinationOrientation)
            {
                Vector3 vectorFromPoint = playerCamera.transform.forward;
                vectorFromPoint.y = 0f;
                Vector3 vectorFromTeleporter = destinationResult.transform.forward;
                vectorFromTeleporter.y = 0f;
                //we then set the player to face the same direction as the spot they're landing in
                float angle = Vector3.SignedAngle(vectorFromPoint, vectorFromTeleporter, destinationResult.transform.up);
                // Rotating about destination keeps the landing point fixed while the facing
                // changes.
                playArea.RotateAround(destination, destinationResult.transform.up, angle); //rotates around the spot's up
            }
            else
            {
                //for normal teleports we're just going to rotate the player wherever they're facing
                playArea.RotateAround(destination, Vector3.up, destinationAngle);

            }

            if (previousDestinationSpot)
            {
                // Invoked without a null check, so a spot with no onTeleportedToSpot event would
                // throw.
                previousDestinationSpot.onTeleportedToSpot.Invoke();
            }

            // Cleared so the orientation of a spot is not reused by the next plain teleport.
            destinationResult = null;

            if (roomShapeInstance != null)
            {
                roomShapeInstance.transform.position = playArea.position;
                roomShapeInstance.SetActive(false);
            }

            //show all tp points in the scene since we teleported
            foreach (var tp in FindObjectsOfType<TeleportPoint>(true))
            {
                tp.Show();
            }
        }

        //ratchets player 30 degrees counterclockwise
        private void RatchetLeft()
        {
            OnMove?.Invoke(true);
            // Rotating around the head rather than the origin keeps the player's position
            // unchanged while turning.
            playArea.RotateAround(playerCamera.transform.position, Vector3.up, 30f);
            if (roomShapeInstance != null)
            {
                roomShapeInstance.transform.RotateAround(playerCamera.transform.position, Vector3.up, 30f);
            }

            OnMove?.Invoke(false);
        }

        //ratchets player 30 degrees clockwise
        private void RatchetRight()
        {
            OnMove?.Invoke(true);
            playArea.RotateAround(playerCamera.transform.position, Vector3.up, -30f);
            if (roomShapeInstance != null)
            {
                roomShapeInstance.transform.RotateAround(playerCamera.transform.position, Vector3.up, -30f);
            }

            OnMove?.Invoke(false);
        }

        //steps player back 20 cm along the x,z plane
        private void BackStep()
        {
            OnMove?.Invoke(true);
            Vector3 forward = Camera.main.transform.forward;
            forward.y = 0;
            forward.Normalize();
            // Flattened then normalized, so the step is always 20 cm horizontally even when
            // looking down; looking straight down gives a zero vector and no step.
            forward.Scale(new Vector3(0.2f, 0, 0.2f));
            playArea.position -= forward;
            OnMove?.Invoke(false);

        }

        private void MoveToTeleportPoint(TeleportPoint p)
        {
            p.Hide();
            // Full 3D offset from head to origin, so the head, not the origin, lands on the point.
            Vector3 d = playArea.transform.position - playerCamera.transform.position;
            Vector3 newPosition = p.destination.position + d;
            if (!p.useDestinationHeight)
            {
                // Origin height is forced to world zero unless the point asks to keep its own
                // height.
                newPosition.y = 0;
            }
            playArea.position = newPosition;
            // Signed yaw about world up, so the turn follows whichever side the point faces.
            float d2 = Vector3.SignedAngle(p.destination.transform.forward, playerCamera.transform.forward, Vector3.up);
            playArea.RotateAround(playerCamera.transform.position, Vector3.up, -d2);
            playArea.RotateAround(playerCamera.transform.position, Vector3.up, destinationAngle);

            if (roomShapeInstance != null)
            {
                roomShapeInstance.transform.position = playArea.position;
                roomShapeInstance.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            Destroy(arcTeleportObj);
        }
    }
}
