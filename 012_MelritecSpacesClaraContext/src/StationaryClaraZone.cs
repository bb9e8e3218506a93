/*
 * Scene marker for a stationary Clara: it stores her context text, role label, leash radius and
 * three colors, and reports where her avatar should stand. The pose comes from a placeholder
 * object until DestroyPlaceholder is called. That method first copies the placeholder's position
 * and rotation into cached fields, so the getters keep returning the same pose afterwards. In the
 * editor, OnValidate trims the text fields, and the gizmo for a selected zone draws the leash
 * sphere at the avatar position.
 */
using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Marks the place of a stationary Clara with her own context, role, movement leash and colors.
    /// </summary>
    [AddComponentMenu("Clara/Stationary Clara Zone")]
    public class StationaryClaraZone : MonoBehaviour
    {
        public const int MaxContextLength = 10000;
        public const int MaxRoleLength = 20;

        /// <summary>
        /// Only its transform is read; DestroyPlaceholder removes the object itself.
        /// </summary>
        [Tooltip("Placeholder object showing where the stationary Clara will appear. Destroyed at runtime.")]
        [SerializeField] private GameObject avatarPlaceholder;

        [Tooltip("Additional context for this stationary Clara (max 10000 characters). Describes who this Clara is and how she should behave.")]
        [TextArea(3, 8)]
        [SerializeField] private string stationaryContext;

        [Tooltip("Role/title displayed alongside Clara's name in chat (e.g., 'Tour Guide', 'Receptionist').")]
        [SerializeField] private string role;

        /// <summary>
        /// The Range attribute limits only the Inspector slider to 0..50; values set by other means
        /// are not clamped here.
        /// </summary>
        [Tooltip("Maximum distance Clara can move from her position when avoiding the player (default 1m). Set to 0 to prevent any movement.")]
        [Range(0f, 50f)]
        [SerializeField] private float leashRadius = 1f;

        [Tooltip("Primary UI accent color for this stationary Clara. Used for mode indicator icons when this zone is active.")]
        [SerializeField] private Color primaryColor = Color.white;

        [Tooltip("Secondary color for this stationary Clara. Applied to face renderers (eyes, mouth).")]
        [SerializeField] private Color secondaryColor = Color.white;

        [Tooltip("Accent color for this stationary Clara. Applied to the second material slot on body renderers.")]
        [SerializeField] private Color accentColor = Color.white;

        // Placeholder pose, kept after the placeholder is destroyed
        private Vector3? cachedPosition;
        /// <summary>
        /// Null until DestroyPlaceholder runs; both fields are set together, and once they are
        /// filled the placeholder is no longer consulted.
        /// </summary>
        private Quaternion? cachedRotation;

        public string StationaryContext => stationaryContext;
        public string Role => role;
        public float LeashRadius => leashRadius;
        public Color PrimaryColor => primaryColor;
        public Color SecondaryColor => secondaryColor;
        public Color AccentColor => accentColor;

        /// <summary>
        /// Position of the avatar: cached placeholder pose, else the placeholder, else this transform
        /// </summary>
        public Vector3 AvatarPosition
        {
            get
            {
                // The cache takes priority, so moving this component after the placeholder is
                // destroyed does not change the reported pose.
                if (cachedPosition.HasValue)
                {
                    return cachedPosition.Value;
                }
                if (avatarPlaceholder != null)
                {
                    return avatarPlaceholder.transform.position;
                }
                // With neither a cache nor a placeholder, the zone's own transform is used.
                return transform.position;
            }
        }

        /// <summary>
        /// Rotation of the avatar: cached placeholder pose, else the placeholder, else this transform
        /// </summary>
        public Quaternion AvatarRotation
        {
            get
            {
                if (cachedRotation.HasValue)
                {
                    return cachedRotation.Value;
                }
                if (avatarPlaceholder != null)
                {
                    return avatarPlaceholder.transform.rotation;
                }
                return transform.rotation;
            }
        }

        /// <summary>
        /// Caches the placeholder's pose and destroys the placeholder
        /// </summary>
        public void DestroyPlaceholder()
        {
            // Calling again after destruction, or with no placeholder assigned, does nothing and
            // leaves any cached pose as it is.
            if (avatarPlaceholder != null)
            {
                cachedPosition = avatarPlaceholder.transform.position;
                cachedRotation = avatarPlaceholder.transform.rotation;
                // Unity defers Destroy to the end of the frame; clearing the field right after
                // makes the getters switch to the cache immediately.
                Destroy(avatarPlaceholder);
                avatarPlaceholder = null;
            }
        }

        /// <summary>
        /// Trims in the editor only; for example, a 25-character role is cut to its first 20
        /// characters.
        /// </summary>
        private void OnValidate()
        {
            // Enforce character limits
            if (!string.IsNullOrEmpty(stationaryContext) && stationaryContext.Length > MaxContextLength)
            {
                stationaryContext = stationaryContext.Substring(0, MaxContextLength);
            }

            if (!string.IsNullOrEmpty(role) && role.Length > MaxRoleLength)
            {
                role = role.Substring(0, MaxRoleLength);
            }
        }

        private void OnDrawGizmosSelected()
        {
            // Uses the same fallback chain as AvatarPosition, so the sphere follows the
            // placeholder while it exists.
            Vector3 position = AvatarPosition;
            Gizmos.color = new Color(0f, 1f, 1f, 0.5f);
            Gizmos.DrawWireSphere(position, leashRadius);
            // A translucent fill drawn over the wire outline; with a radius of 0 neither is
            // visible.
            Gizmos.color = new Color(0f, 1f, 1f, 0.1f);
            Gizmos.DrawSphere(position, leashRadius);
        }
    }
}
