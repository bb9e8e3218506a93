using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    /// <summary>
    /// Teleporter spot, the user can teleport to.
    /// You can add different behaviours on various events, e.g. on teleport, on hover start and on hover end.
    /// </summary>
    public class TeleportSpot : MonoBehaviour
    {
        /// <summary>
        /// The beam snaps within CircleRadius + AdditionalThreshhold of the spot.
        /// </summary>
        [Tooltip("Visible size of Teleport spot and its children")]
        [SerializeField] float CircleRadius = 1.5f;
        [Tooltip("size of \"snap\" area, that attracts the teleporter beam and does not interfere with indicator mesh size.")]
        [SerializeField] float AdditionalThreshhold = 0;

        /// <summary>
        /// Position of the teleport spot.
        /// </summary>
        Vector3 position = Vector3.zero;
        /// <summary>
        /// Rotation of the teleport spot.
        /// </summary>
        Quaternion rotation = Quaternion.identity;

        [Space]
        [Tooltip("Use the orientation of the teleport spot object to rotate the player after teleporting to it.")]
        [SerializeField] bool useSpotOrientation;

        [Tooltip("A visual object that can be used as an alternative target to the snap circle when on the floor when the teleporter beam is active.")]
        [Space]
        [SerializeField] GameObject indicatorGO;
        [SerializeField]
        [Tooltip("A visual object that displays the selected spot while the teleporter beam is hovered.")]
        GameObject hoverIndicatorGO;

        [Tooltip("A visual object that shows the forward orientation of the spot that the teleporting player may get rotated to.")]
        [SerializeField] GameObject spotOrientationIndicator;
        [Tooltip("A visual object that shows the forward orientation of the spot that the teleporting player may get rotated to while the teleporter beam is hovered.")]
        [SerializeField] GameObject spotOrientationHoverIndicator;

        Transform thisTransform;

        /// <summary>
        /// Shared by all enabled spots and read by SpotTeleportHelper.
        /// </summary>
        static List<TeleportSpot> teleportSpots = new List<TeleportSpot>();

        #region Events
        /// <summary>
        /// Triggers when a player enables the teleportation beam.
        /// </summary>
        [Space]
        [Tooltip("Triggers when a player enables the teleportation beam.")]
        public UnityEvent onActivateTeleportBeam;
        /// <summary>
        /// Triggers when a player disables the teleportation beam.
        /// </summary>
        [Tooltip("Triggers when a player disables the teleportation beam.")]
        public UnityEvent onDeactivateTeleportBeam;

        /// <summary>
        /// Triggers when this spot is hovered over by a player's teleport beam.
        /// </summary>
        [Tooltip("Triggers when this spot is hovered over by a player's teleport beam.")]
        public UnityEvent onHoverStart;
        /// <summary>
        /// Triggers when this spot is not hovered over by a player's teleport beam anymore.
        /// </summary>
        [Tooltip("Triggers when this spot is not hovered over by a player's teleport beam anymore.")]
        public UnityEvent onHoverEnd;

        /// <summary>
        /// Triggers when a player teleported somewhere.
        /// </summary>
        [Tooltip("Triggers when a player teleported somewhere.")]
        public UnityEvent onTeleported;
        /// <summary>
        /// Triggers when player teleported to this specific teleport spot.
        /// </summary>
        [Tooltip("Triggers when player teleported to this specific teleport spot.")]
        public UnityEvent onTeleportedToSpot;

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets the position of the teleport spot.
        /// </summary>
        public Vector3 Position => position;

        /// <summary>
        /// Gets the rotation of the teleport spot.
        /// </summary>
        public Quaternion Rotation => rotation;

        /// <summary>
        /// Gets a value indicating whether to use the spot orientation.
        /// </summary>
        public bool UseSpotOrientation => useSpotOrientation;

        /// <summary>
        /// Gets the list of teleport spots.
        /// </summary>
        public static List<TeleportSpot> TeleportSpots => teleportSpots;

        #endregion

        private void Awake()
        {
            thisTransform = transform;
            // Position is captured once here. Moving the spot later does not update Position,
            // while IsInside uses the live transform.
            position = transform.position;
            // Only the yaw is kept, so pitch or roll of the spot object never tilts the player.
            rotation = Quaternion.Euler(0, transform.rotation.eulerAngles.y, 0);

            if (spotOrientationIndicator != null)
            {
                // Requires spotOrientationHoverIndicator whenever spotOrientationIndicator is
                // assigned.
                if (useSpotOrientation)
                {
                    spotOrientationIndicator.SetActive(true);
                    spotOrientationHoverIndicator.SetActive(true);
                }
                else
                {
                    spotOrientationIndicator.SetActive(false);
                    spotOrientationHoverIndicator.SetActive(false);
                }
            }

            // Orientation indicators stay active here. Their renderers are toggled separately.
            HideAllIndicators();
        }

        private void Start()
        {
            // Listeners are added in Start, so events raised before this spot's Start do not drive
            // the indicators.
            AddListener();
        }

        private void OnEnable()
        {
            // OnEnable runs after Awake, so position is already set for sorting.
            teleportSpots.Add(this);
            // The list is re-sorted by descending height on every enable, and ties keep enable
            // order. This replaces the list instance, so a reference held to an older
            // TeleportSpots list goes stale.
            teleportSpots = teleportSpots.OrderByDescending(o => o.position.y).ToList();
        }

        private void OnDisable()
        {
            teleportSpots.Remove(this);
        }

        private void OnDrawGizmos()
        {
        }

        /// <summary>
        /// Shows all teleportspot indicators.
        /// </summary>
        public static void Show()
        {
            foreach (var item in teleportSpots)
            {
                item.ChangeIndicatorVisibility(true);
            }
        }

        /// <summary>
        /// Hides all teleportspot indicators.
        /// </summary>
        public static void Hide()
        {
            // Unlike Show, this leaves the orientation indicator renderers as they are.
            foreach (var item in teleportSpots)
            {
                item.HideAllIndicators();
            }
        }

        /// <summary>
        /// Hides all indicators of the teleportspot.
        /// </summary>
        public void HideAllIndicators()
        {
            if (indicatorGO != null)
            {
                indicatorGO.SetActive(false);
            }
            if (hoverIndicatorGO != null)
            {
                hoverIndicatorGO.SetActive(false);
            }
        }

        public void ChangeIndicatorVisibility(bool isVisible)
        {
            if (indicatorGO != null)
            {
                indicatorGO.SetActive(isVisible);
            }

            // Toggles the first child MeshRenderer, not the object, which stays active as set in
            // Awake. Throws if there is no MeshRenderer.
            if (useSpotOrientation && spotOrientationIndicator != null) spotOrientationIndicator.GetComponentInChildren<MeshRenderer>().enabled = isVisible;
        }

        /// <summary>
        /// Sets hover indicator visibility.
        /// The code automatically turns off the default indicator when turning on the hover indicator.
        /// </summary>
        /// <param name="isVisible">Visibility flag of the hover indicator.</param>
        public void ChangeHoverIndicatorVisibility(bool isVisible)
        {
            // Hover and default indicators are exclusive, and ending the hover shows the default
            // indicator again.
            if (hoverIndicatorGO != null) hoverIndicatorGO.SetActive(isVisible);
            if (indicatorGO != null) indicatorGO.SetActive(!isVisible);

            if (useSpotOrientation)
            {
                if (spotOrientationIndicator != null)
                {
                    spotOrientationIndicator.GetComponentInChildren<MeshRenderer>().enabled = !isVisible;
                }

                if (spotOrientationHoverIndicator != null)
                {
                    spotOrientationHoverIndicator.GetComponentInChildren<MeshRenderer>().enabled = isVisible;
                }
            }
        }

        /// <summary>
        /// Checks whether a point lies within the zone of the TeleportSpot.
        /// </summary>
        /// <param name="point">The point to be evaluated.</param>
        /// <returns>Returns true if the point is within the TeleportSpot, otherwise returns false.</returns>
        public bool IsInside(Vector3 point)
        {
            // Uses 3D distance from the live transform, so the zone is a sphere. With radius 1.5
            // and threshold 0.5, points within 2 units are accepted, including above and below.
            return Vector3.Distance(thisTransform.position, point) <= CircleRadius + AdditionalThreshhold;
        }

        /// <summary>
        /// Logs the teleportation to this specific spot along with its name.
        /// </summary>
        void OnTeleportedToSpot()
        {
            Debug.Log("Teleported to " + gameObject.name, this);
        }

        private void AddListener()
        {
            // These run in addition to any handlers assigned in the inspector.
            onActivateTeleportBeam.AddListener(() =>
            {
                ChangeIndicatorVisibility(true);
            });

            onDeactivateTeleportBeam.AddListener(() =>
            {
                ChangeIndicatorVisibility(false);
            });

            onHoverStart.AddListener(() =>
            {
                ChangeHoverIndicatorVisibility(true);
            });

            onHoverEnd.AddListener(() =>
            {
                ChangeHoverIndicatorVisibility(false);
            });

            onTeleported.AddListener(() =>
            {
                Debug.Log("player teleported", this);
            });

            onTeleportedToSpot.AddListener(() =>
            {
                OnTeleportedToSpot();
            });
        }
    }
}
