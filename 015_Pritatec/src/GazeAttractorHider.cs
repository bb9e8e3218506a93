/*
 * Hides a marker's renderers while a tracked transform is within a horizontal radius of the
 * marker's parent, and shows them again once it moves away. If no transform is assigned, one is
 * looked up from XRDesktopSwitcher or from an active MainCamera-tagged object. Update retries that
 * lookup while it is null.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    /// <summary>
    /// If the player is within the hideDistance, the GazeAttractor is hidden.
    /// </summary>
    public class GazeAttractorHider : MonoBehaviour
    {
        [Tooltip("If a transform is assigned, the gaze attractor's visibility determines on this object's proximity. Otherwise the player main cam will be searched and used.")]
        [SerializeField] Transform visibilityTriggerTransform;


        [SerializeField] float HideDistance = 1.5f;
        [SerializeField] MeshRenderer[] Renderers;
        float hideDistanceSquared;

        bool visible = true;

        void Awake()
        {
            // Assigned renderers take precedence; only a null or empty array falls back to every
            // MeshRenderer in the children.
            if (Renderers == null || Renderers.Length == 0)
                Renderers = GetComponentsInChildren<MeshRenderer>();
        }

        void Start()
        {
            // Squared once so Update can compare squared distances without a square root; for 1.5
            // the threshold is 2.25. Later changes to HideDistance are ignored.
            hideDistanceSquared = HideDistance * HideDistance;
            GetPlayerTarget();
        }

        void Update()
        {
            if (visibilityTriggerTransform == null)
                GetPlayerTarget();

            if (visibilityTriggerTransform != null)
                ChangeVisibility(CalcDistanceSquared() >= hideDistanceSquared);
        }

        void GetPlayerTarget()
        {
            if (visibilityTriggerTransform == null)
            {
                if (XRDesktopSwitcher.Instance != null)
                {
                    if (XRDesktopSwitcher.Instance.IsVRActive)
                        visibilityTriggerTransform = XRDesktopSwitcher.Instance.localPlayerHeadVR.transform;
                    else
                        visibilityTriggerTransform = XRDesktopSwitcher.Instance.localPlayerHeadDesktop.transform;

                    // These listeners retarget the tracked head whenever the view mode switches.
                    XRDesktopSwitcher.Instance.OnSwitchToDesktop.AddListener(() => visibilityTriggerTransform = XRDesktopSwitcher.Instance.localPlayerHeadDesktop.transform);
                    XRDesktopSwitcher.Instance.OnSwitchToVR.AddListener(() => visibilityTriggerTransform = XRDesktopSwitcher.Instance.localPlayerHeadVR.transform);
                }
                else
                {
                    var go = GameObject.FindGameObjectsWithTag("MainCamera");

                    // Each active camera overwrites the previous pick, so the last active one in
                    // the array is used.
                    foreach (var go1 in go)
                    {
                        if (go1.gameObject.activeInHierarchy)
                            visibilityTriggerTransform = go1.transform; //use an active main camera in the scene
                    }

                }
            }
            else
                Debug.LogWarning("No trigger transform found, the gaze attractor wil never be hidden", this);
        }

        float CalcDistanceSquared()
        {
            Vector3 point = visibilityTriggerTransform.position;
            // Lifting the target to the parent's height makes the test purely horizontal. For
            // example, a head 1 m to the side and 1.7 m above gives 1 < 2.25, so the renderers are
            // hidden.
            point.y = transform.parent.position.y;
            return Vector3.SqrMagnitude(point - transform.parent.position);
        }

        void ChangeVisibility(bool visible)
        {
            if (this.visible == visible)
                return;

            for (var i = 0; i < Renderers.Length; i++)
            {
                Renderers[i].enabled = visible;
            }

            this.visible = visible;
        }
    }
}
