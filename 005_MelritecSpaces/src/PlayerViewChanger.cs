using Fusion;
using Melritec.Spaces.RPM;
using Melritec.Spaces.Utils;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// First- or third-person view of the desktop player: the camera (a child of the head's pivot)
    /// moves back along the view to the target distance (0 = first person). The view hotkey toggles it;
    /// content can force first person. In first person the local player's own avatar is hidden.
    /// </summary>
    public class PlayerViewChanger : MonoBehaviour
    {
        public static PlayerViewChanger Instance { get; private set; }

        [SerializeField] private Transform cameraTransform;
        [SerializeField] private float thirdPersonDistance = 2.5f;
        [Tooltip("Meters per second the camera moves towards the target distance.")]
        [SerializeField] private float zoomSpeed = 10f;

        private float targetDistance;
        private float currentDistance;
        private bool isForcedFirstPersonView;
        private HotkeyManager hotkeys;

        public bool IsFirstPersonView => targetDistance <= 0f;

        /// <summary>While set, the view stays in first person.</summary>
        public bool IsForcedFirstPersonView
        {
            get => isForcedFirstPersonView;
            set
            {
                isForcedFirstPersonView = value;
                if (value)
                {
                    SetTargetDistance(0f);
                    UpdateAvatarVisuals(false);
                }
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            hotkeys = Singleton<HotkeyManager>.Instance;
            if (hotkeys != null)
                hotkeys.OnChangePlayerViewHotkeyDown += ChangeView;
        }

        private void OnDestroy()
        {
            if (hotkeys != null)
                hotkeys.OnChangePlayerViewHotkeyDown -= ChangeView;
        }

        private void ChangeView()
        {
            ToggleCameraZoom();
            UpdateAvatarVisuals(false);
        }

        /// <summary>Switches between first and third person, unless first person is forced.</summary>
        public void ToggleCameraZoom()
        {
            if (isForcedFirstPersonView)
                return;
            SetTargetDistance(IsFirstPersonView ? thirdPersonDistance : 0f);
        }

        public void SetTargetDistance(float distance)
        {
            targetDistance = isForcedFirstPersonView ? 0f : Mathf.Max(0f, distance);
        }

        /// <summary>The local player's avatar shows in third person, and in first person only if asked.</summary>
        public void UpdateAvatarVisuals(bool visibleInFirstPerson)
        {
            bool show = !IsFirstPersonView || visibleInFirstPerson;
            foreach (var avatar in FindObjectsOfType<RPM_AvatarManager>())
            {
                var networkObject = avatar.GetComponent<NetworkObject>();
                if (networkObject != null && networkObject.HasInputAuthority)
                    avatar.ShowAvatar(show);
            }
        }

        private void LateUpdate()
        {
            currentDistance = Mathf.MoveTowards(currentDistance, targetDistance, zoomSpeed * Time.deltaTime);
            cameraTransform.localPosition = new Vector3(0f, 0f, -currentDistance);
        }
    }
}
