/*
 * Splits the far-grab beam between the owning client and everyone else. Update runs only with
 * input authority and publishes the grab flags and targets, while the change handlers and Render
 * run on every client to show the beams. Spawned caches the avatar rig that the beams hang under.
 * A flag change creates a beam on demand and toggles it. Target changes while a flag stays set
 * fire no handler, so Render is what keeps a visible tip on its target.
 */
using UnityEngine;
using UnityEngine.Scripting;
using Pritatec;
using Melritec.Spaces;
using Fusion;

namespace Melritec.Spaces.RPM
{
    /// <summary>
    /// Networked sync of the local player's VR far-grab beam.
    ///
    /// The client with input authority reads the local player's
    /// `SYLERIX_FarInteractor` state every frame and writes replicated `[Networked]`
    /// properties (grab flag and beam target per hand). On every client, a
    /// change of the grab flag creates a beam child under the avatar's network
    /// hand on first use and shows or hides it; while shown, the beam tip is
    /// kept on the networked target each render.
    /// </summary>
    [RequireComponent(typeof(RPM_AvatarToPlayerRig))]
    public class RPM_AvatarVRFarGrabSync : NetworkBehaviour
    {
        /// <summary>
        /// Supplies PlayerInfoRef.UsesVR. If it is unset, Update publishes nothing and no remote
        /// beams appear.
        /// </summary>
        [SerializeField] private SpacesAvatarSyncFusion spacesAvatarSyncFusion;

        [Header("Beam Visual")]
        [Tooltip("Material for the beam LineRenderer. Use the same material the local VR far-grab beam uses " +
                 "(typically an unlit/emissive material) so remote beams match the visual style of the local beam.")]
        [SerializeField] private Material beamMaterial;

        [ColorUsage(true, true)]
        [Tooltip("Emissive color applied to the beam during a far grab. Default matches SYLERIX_FarInteractor.grabColor.")]
        [SerializeField] private Color beamGrabColor = new Color(1f, 0.5f, 0.2f, 1f);

        /// <summary>
        /// Used both as the LineRenderer point count and as the curve resolution passed to
        /// VRFarBeamVisual, so the two stay in step.
        /// </summary>
        [Tooltip("Number of points in the Bezier curve. Defaults match SYLERIX_FarInteractor.")]
        [SerializeField] private int   beamCurveResolution = 20;
        [Tooltip("Smoothing rate for the Bezier midpoint.")]
        [SerializeField] private float beamLerpRate = 5f;
        [Tooltip("Width of the beam at the hand end.")]
        [SerializeField] private float beamStartWidth = 0.005f;
        [Tooltip("Angular size of the beam tip: tip width = distance * this value.")]
        [SerializeField] private float beamTipAngularSize = 0.03f;

        /// <summary>
        /// The handler runs only when the value changes, so once when a grab starts and once when
        /// it ends.
        /// </summary>
        [Networked(OnChanged = nameof(OnLeftFarGrabChanged))]
        private NetworkBool LeftFarGrabbing { get; set; }

        [Networked(OnChanged = nameof(OnRightFarGrabChanged))]
        private NetworkBool RightFarGrabbing { get; set; }

        /// <summary>
        /// Written only while the matching hand is grabbing, so after a release they keep the last
        /// grab point.
        /// </summary>
        [Networked] private Vector3 LeftBeamTarget { get; set; }
        [Networked] private Vector3 RightBeamTarget { get; set; }

        private RPM_AvatarToPlayerRig avatarRig;

        // Local player's interactors, resolved once.
        private SYLERIX_FarInteractor localLeftInteractor;
        private SYLERIX_FarInteractor localRightInteractor;
        /// <summary>
        /// True only once both hands are found. Until then the scene search repeats every frame.
        /// </summary>
        private bool localInteractorsResolved;

        // Per-hand remote beam state.
        private GameObject leftBeamInstance;
        private GameObject rightBeamInstance;
        private VRFarBeamVisual leftBeam;
        private VRFarBeamVisual rightBeam;

        public override void Spawned()
        {
            avatarRig = GetComponent<RPM_AvatarToPlayerRig>();
        }

        // ---- Per frame: local player writes networked state ---------------

        public void Update()
        {
            if (!HasInputAuthority) return;

            // Only VR players have far-grab beams.
            if (spacesAvatarSyncFusion == null || !spacesAvatarSyncFusion.PlayerInfoRef.UsesVR) return;

            // Returns at once after both interactors have been found.
            ResolveLocalInteractors();

            bool lGrab = false;
            Vector3 lTarget = Vector3.zero;
            ReadInteractorState(localLeftInteractor, out lGrab, out lTarget);
            LeftFarGrabbing = lGrab;
            // The target is written only during a grab, so a release leaves the last target in
            // place.
            if (lGrab) LeftBeamTarget = lTarget;

            bool rGrab = false;
            Vector3 rTarget = Vector3.zero;
            ReadInteractorState(localRightInteractor, out rGrab, out rTarget);
            RightFarGrabbing = rGrab;
            if (rGrab) RightBeamTarget = rTarget;
        }

        // ---- Render: beam visuals -----------------------------------------

        public override void Render()
        {
            // Keep the tip of each visible beam on the networked target.
            if (leftBeam != null && leftBeamInstance != null && leftBeamInstance.activeSelf)
            {
                // Only active beams are updated, so a hidden beam's visual is left as it was.
                leftBeam.SetTarget(LeftBeamTarget);
            }

            if (rightBeam != null && rightBeamInstance != null && rightBeamInstance.activeSelf)
            {
                rightBeam.SetTarget(RightBeamTarget);
            }
        }

        // ---- Local-side helpers -------------------------------------------

        // Finds the local player's SYLERIX_FarInteractor on each side; the search
        // stops once both hands have been found.
        private void ResolveLocalInteractors()
        {
            if (localInteractorsResolved) return;

            // Scans every far interactor in the scene and keeps the first one found under a
            // ControllerOffset for each side. Interactors with no ControllerOffset above them are
            // skipped.
            var interactors = FindObjectsOfType<SYLERIX_FarInteractor>();
            foreach (var interactor in interactors)
            {
                var ctrl = interactor.GetComponentInParent<ControllerOffset>();
                if (ctrl == null) continue;

                if (ctrl.hand == ControllerOffset.Hand.Left && localLeftInteractor == null)
                    localLeftInteractor = interactor;
                else if (ctrl.hand == ControllerOffset.Hand.Right && localRightInteractor == null)
                    localRightInteractor = interactor;
            }

            localInteractorsResolved =
                localLeftInteractor != null && localRightInteractor != null;
        }

        private static void ReadInteractorState(
            SYLERIX_FarInteractor interactor, out bool grabbing, out Vector3 target)
        {
            grabbing = false;
            target = Vector3.zero;

            // Reports no grab unless far grab is active and the controller holds a grabbable. A
            // missing controller also counts as no grab.
            if (interactor == null || !interactor.IsFarGrabActive) return;

            var controller = interactor.GetComponent<SYLERIX_Controller>();
            if (controller == null || controller.grabbedBaseGrabbable == null) return;

            var handler = interactor.GetComponent<FarGrabHandler>();
            // Uses the handler's proxy grab point. It falls back to the grabbable's position when
            // there is no handler or the proxy point is null.
            target = handler != null
                ? handler.ProxyGrabPoint ?? controller.grabbedBaseGrabbable.transform.position
                : controller.grabbedBaseGrabbable.transform.position;
            grabbing = true;
        }

        // ---- On-change handlers -------------------------------------------

        [Preserve]
        private static void OnLeftFarGrabChanged(Changed<RPM_AvatarVRFarGrabSync> changed)
            => changed.Behaviour.ApplyLeftBeamState();

        [Preserve]
        private static void OnRightFarGrabChanged(Changed<RPM_AvatarVRFarGrabSync> changed)
            => changed.Behaviour.ApplyRightBeamState();

        private void ApplyLeftBeamState()
        {
            // Anchors the beam on the rig's left network hand. Without a rig or hand, no beam is
            // made and the method returns.
            EnsureBeamInstance(avatarRig != null ? avatarRig.LeftNetworkHand : null, "VRFarBeam_Left",
                ref leftBeamInstance, ref leftBeam);

            if (leftBeamInstance == null) return;

            // The target is set before activation, so a beam that turns visible starts at the
            // current target.
            if ((bool)LeftFarGrabbing && leftBeam != null)
            {
                leftBeam.SetTarget(LeftBeamTarget);
            }

            leftBeamInstance.SetActive((bool)LeftFarGrabbing);
        }

        private void ApplyRightBeamState()
        {
            EnsureBeamInstance(avatarRig != null ? avatarRig.RightNetworkHand : null, "VRFarBeam_Right",
                ref rightBeamInstance, ref rightBeam);

            if (rightBeamInstance == null) return;

            if ((bool)RightFarGrabbing && rightBeam != null)
            {
                rightBeam.SetTarget(RightBeamTarget);
            }

            rightBeamInstance.SetActive((bool)RightFarGrabbing);
        }

        /// <summary>
        /// Builds a beam once per hand and stores it through the ref parameters, so later calls
        /// return at once. If the hand anchor is missing, nothing is built and the next flag change
        /// tries again.
        /// </summary>
        private void EnsureBeamInstance(Transform handAnchor, string beamGoName,
            ref GameObject beamInstance, ref VRFarBeamVisual beam)
        {
            if (beamInstance != null) return;
            if (handAnchor == null) return;

            // Create a dedicated child GO per hand so each hand has its own
            // beam.
            beamInstance = new GameObject(beamGoName);
            // Passing false keeps a zero local offset, so the beam object sits on the hand.
            beamInstance.transform.SetParent(handAnchor, false);

            var lr = beamInstance.AddComponent<LineRenderer>();
            // Points are given in world space, so the curve can reach targets away from the hand
            // whatever the hand's transform is.
            lr.useWorldSpace = true;
            lr.positionCount = beamCurveResolution;
            lr.startWidth = beamStartWidth;
            lr.endWidth = beamStartWidth;

            // Apply the authored material and the grab colour.
            if (beamMaterial != null)
            {
                lr.material = beamMaterial;
                // The grab colour goes into the _EmissionColor property. When beamMaterial is
                // unset, neither the material nor the colour is applied.
                lr.material.SetColor("_EmissionColor", beamGrabColor);
            }

            beam = beamInstance.AddComponent<VRFarBeamVisual>();
            beam.Configure(
                beamCurveResolution,
                beamLerpRate,
                beamStartWidth,
                beamTipAngularSize);

            // Created hidden. The calling Apply method then turns it on or off to match the
            // networked flag.
            beamInstance.SetActive(false);
        }
    }
}
