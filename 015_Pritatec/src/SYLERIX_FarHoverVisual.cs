using System.Collections.Generic;
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Provides visual hover feedback for far-interaction objects:
    /// applies a subtle emission tint to hovered objects and shows a
    /// dynamic cursor at the ray intersection point that scales with
    /// distance (constant apparent angular size).
    /// </summary>
    [RequireComponent(typeof(SYLERIX_FarInteractor))]
    public class SYLERIX_FarHoverVisual : MonoBehaviour
    {
        #region Cursor

        [Header("Cursor")]
        [Tooltip("Prefab for the cursor (world-space quad/sprite). Should use an unlit ZTest Always shader.")]
        [SerializeField] private GameObject cursorPrefab;

        #endregion

        #region Emission Tint

        [Header("Emission Tint")]
        [Tooltip("Apply emission tint to far-hovered objects.")]
        [SerializeField] private bool enableEmissionTint = true;
        [Tooltip("Tint color for the emission effect.")]
        [SerializeField] private Color tintColor = new Color(0.6f, 0.85f, 1f, 1f);
        [Tooltip("Intensity multiplier for the emission tint.")]
        [SerializeField] private float tintIntensity = 0.3f;
        [Tooltip("Angular size of the cursor — maintains constant apparent size regardless of distance.")]
        [SerializeField] private float cursorAngularSize = 0.03f;
        [Tooltip("Duration for cursor fade-in.")]
        [SerializeField] private float fadeInDuration = 0.15f;
        [Tooltip("Duration for cursor fade-out when no object is hovered.")]
        [SerializeField] private float fadeOutDuration = 0.1f;

        #endregion

        #region Private State

        private SYLERIX_FarInteractor m_FarInteractor;
        private Interactable m_TintedTarget;
        private readonly List<Renderer> m_TintedRenderersList = new List<Renderer>();

        // Global emission reference counting — prevents conflicts when
        // multiple interactors cursor-hover the same object simultaneously.
        private struct OriginalEmissionState
        {
            public bool hadEmission;
            public Color originalColor;
            public int refCount;
        }
        /// <summary>
        /// Shared by every SYLERIX_FarHoverVisual, so several interactors hovering one object see the
        /// same record. The first to tint a renderer stores its true original emission. refCount
        /// counts the interactors currently tinting it. The entry is removed only when the last one
        /// clears.
        /// </summary>
        private static readonly Dictionary<Renderer, OriginalEmissionState> s_OriginalEmissionCache
            = new Dictionary<Renderer, OriginalEmissionState>();

        private static readonly int s_EmissionColorId = Shader.PropertyToID("_EmissionColor");

        // Cursor instance
        private GameObject m_CursorInstance;
        private Renderer m_CursorRenderer;
        private MaterialPropertyBlock m_CursorPropertyBlock;
        private static readonly int s_ColorId = Shader.PropertyToID("_Color");


        private float m_CursorAlpha;
        private bool m_CursorFadingIn;
        private Interactable m_CursorTarget;

        // UI hover state: whether the cursor is currently shown while the
        // beam is on a UI Canvas.
        private bool m_CursorOnUI;

        #endregion

        private void Awake()
        {
            m_FarInteractor = GetComponent<SYLERIX_FarInteractor>();
            m_CursorPropertyBlock = new MaterialPropertyBlock();

            if (cursorPrefab != null)
            {
                m_CursorInstance = Instantiate(cursorPrefab);
                m_CursorInstance.name = "FarHoverCursor";
                m_CursorInstance.SetActive(false);

                // Use highest sorting order so the cursor always stays on top
                m_CursorRenderer = m_CursorInstance.GetComponentInChildren<Renderer>();
                if (m_CursorRenderer != null)
                {
                    // 32767 is the largest value sortingOrder can hold, so nothing sorts after the
                    // cursor.
                    m_CursorRenderer.sortingOrder = 32767;
                }
            }
        }

        /// <summary>
        /// Releases this instance's tint references so the shared cache does not keep counts for an
        /// interactor that no longer exists.
        /// </summary>
        private void OnDestroy()
        {
            ClearTint();

            if (m_CursorInstance != null)
            {
                Destroy(m_CursorInstance);
            }
        }

        /// <summary>
        /// Releasing the tint here matters. Otherwise a disabled interactor would hold its
        /// references, and the object would stay tinted after other hoverers leave.
        /// </summary>
        private void OnDisable()
        {
            ClearTint();
            HideCursorImmediate();
        }

        private void Update()
        {
            // While a far-grab's hang-back phase is active, the cursor is
            // placed at the grab proxy point instead of the last ray hit.
            var handler = m_FarInteractor.GetComponent<FarGrabHandler>();
            // Stays null when there is no FarGrabHandler, and then hang-back is never active.
            Vector3? proxyGrabPoint = handler != null ? handler.ProxyGrabPoint : (Vector3?)null;
            Interactable hoveredInteractable = m_FarInteractor.FarHoveredInteractable;
            BaseGrabbable activeBase = hoveredInteractable as BaseGrabbable;
            // Hang-back counts only when the hovered object is grabbed by this very far
            // interactor. A grab by another hand falls through to the normal hit-point cursor.
            bool hangBackActive = proxyGrabPoint.HasValue
                && activeBase != null
                && activeBase.IsGrabbed
                && activeBase.interactor != null
                && activeBase.interactor.GetComponent<SYLERIX_FarInteractor>() == m_FarInteractor;

            var hit = m_FarInteractor.LastHit;

            // Apply or update emission tint
            if (enableEmissionTint)
            {
                // Objects whose HighlightController disables far highlight get no tint. The cursor
                // may still show on them.
                Interactable hoveredTarget = hoveredInteractable != null && FarHighlightAllowed(hoveredInteractable)
                    ? hoveredInteractable
                    : null;

                // Tint is only rebuilt when the target changes. Per-frame reapplication would add
                // extra refCounts for the same renderer.
                if (hoveredTarget != m_TintedTarget)
                {
                    ClearTint();
                    if (hoveredTarget != null)
                    {
                        ApplyTint(hoveredTarget);
                    }
                }
            }

            // A Grabbable that is grabbed in far attach mode suppresses the cursor.
            Grabbable farCandidate = hoveredInteractable as Grabbable;
            // A far-attached grabbed object has its own dropoff handling, so the cursor is hidden
            // while it is held that way.
            bool dropoffHandlerActive = farCandidate != null
                                        && farCandidate.IsGrabbed
                                        && farCandidate.FarAttachMode == Grabbable.FAR_ATTACH_MODE.Far;

            bool cursorOnUI = m_FarInteractor.IsBeamOnCanvas;
            // The cursor shows for a BaseGrabbable with a hit or an active hang-back, or for a UI
            // canvas hit. Every other state takes the fade-out branch.
            if (m_CursorInstance != null && (
                    (hoveredInteractable != null && hoveredInteractable is BaseGrabbable
                     && !dropoffHandlerActive
                     && (hit.HasValue || hangBackActive))
                    || (cursorOnUI && hit.HasValue)))
            {
                // Position at the actual hit point (or grab proxy point during hangBack)
                Vector3 cursorPos;
                Vector3 cursorNormal;
                float distance;

                if (hangBackActive)
                {
                    cursorPos = proxyGrabPoint.Value;
                    cursorNormal = handler.ProxyGrabNormal;
                    distance = Vector3.Distance(m_FarInteractor.RayOriginPoint, cursorPos);
                }
                else if (hit.HasValue)
                {
                    cursorPos = hit.Value.point;
                    cursorNormal = hit.Value.normal;
                    distance = hit.Value.distance;
                }
                else
                {
                    cursorPos = Vector3.zero;
                    cursorNormal = Vector3.up;
                    distance = 1f;
                }

                // Track whether we're on UI so a transition between UI and
                // an Interactable doesn't trigger the brief fade-out cycle.
                if (cursorOnUI != m_CursorOnUI || (!cursorOnUI && hoveredInteractable != m_CursorTarget))
                {
                    m_CursorTarget = cursorOnUI ? null : hoveredInteractable;
                    m_CursorOnUI = cursorOnUI;

                    if (m_CursorAlpha <= 0f)
                    {
                        m_CursorAlpha = 0f;
                    }

                    m_CursorFadingIn = true;
                }

                m_CursorInstance.SetActive(true);

                // Place slightly off the surface to avoid z-fighting
                m_CursorInstance.transform.position = cursorPos + cursorNormal * 0.001f;

                // Face toward the controller (backface-cull naturally)
                if (cursorNormal != Vector3.zero)
                {
                    m_CursorInstance.transform.rotation = Quaternion.LookRotation(-cursorNormal);
                }

                // Scale by distance to maintain constant apparent angular size
                Camera mainCam = Camera.main;
                float viewDist = mainCam != null
                    ? Vector3.Distance(mainCam.transform.position, cursorPos)
                    : distance;

                // The 0.1 m floor stops the cursor shrinking to nothing when the hit point is next
                // to the camera.
                if (viewDist < 0.1f)
                {
                    viewDist = 0.1f;
                }

                // Size grows linearly with view distance. At 2 m with the default 0.03 the scale
                // is 0.06, and at the 0.1 m floor it is 0.003.
                float scale = viewDist * cursorAngularSize;
                m_CursorInstance.transform.localScale = Vector3.one * scale;

                // Fade-in logic
                if (m_CursorFadingIn)
                {
                    // The Max guards against division by zero for a zero duration. With the
                    // default 0.15 s, full alpha is reached after 0.15 s whatever the frame rate.
                    m_CursorAlpha += Time.deltaTime / Mathf.Max(fadeInDuration, 0.001f);
                    if (m_CursorAlpha >= 1f)
                    {
                        m_CursorAlpha = 1f;
                        m_CursorFadingIn = false;
                    }
                }

                UpdateCursorAlpha(m_CursorAlpha);
            }
            else
            {
                // Fade-out logic — reset cursor target tracking
                m_CursorTarget = null;
                m_CursorOnUI = false;

                // The alpha update is skipped once it is already zero, so an idle cursor costs no
                // property-block writes.
                if (m_CursorAlpha > 0f)
                {
                    m_CursorAlpha -= Time.deltaTime / Mathf.Max(fadeOutDuration, 0.001f);
                    if (m_CursorAlpha <= 0f)
                    {
                        m_CursorAlpha = 0f;
                        if (m_CursorInstance != null)
                        {
                            // The instance is deactivated only when the fade reaches zero, so the
                            // fade-out stays visible.
                            m_CursorInstance.SetActive(false);
                        }
                    }

                    UpdateCursorAlpha(m_CursorAlpha);
                }
            }
        }

        private static bool FarHighlightAllowed(Interactable interactable)
        {
            return !interactable.TryGetComponent(out HighlightController highlightController)
                || !highlightController.DisableFarInteractionHighlight;
        }

        #region Emission Tint Implementation

        private void ApplyTint(Interactable target)
        {
            m_TintedTarget = target;

            foreach (Renderer rend in target.GetComponentsInChildren<Renderer>())
            {
                // Sprites, renderers without a material and materials without an emission colour
                // are skipped, and none of them enter the cache or the list.
                if (rend == null || rend is SpriteRenderer || rend.sharedMaterial == null) continue;
                if (!rend.sharedMaterial.HasProperty(s_EmissionColorId)) continue;

                bool hadEmission;
                Color originalColor;

                // Check global cache for original values before applying tint.
                // This keeps the true original values even if another interactor is already tinting it.
                if (s_OriginalEmissionCache.TryGetValue(rend, out OriginalEmissionState state))
                {
                    hadEmission = state.hadEmission;
                    originalColor = state.originalColor;
                    
                    state.refCount++;
                    s_OriginalEmissionCache[rend] = state;
                }
                else
                {
                    // Without the _EMISSION keyword the original colour is taken as black. The
                    // restore path then clears the block and the keyword instead of writing a
                    // colour.
                    hadEmission = rend.sharedMaterial != null && rend.sharedMaterial.IsKeywordEnabled("_EMISSION");
                    originalColor = Color.black;
                    if (hadEmission && rend.sharedMaterial.HasProperty(s_EmissionColorId))
                    {
                        originalColor = rend.sharedMaterial.GetColor(s_EmissionColorId);
                    }

                    s_OriginalEmissionCache[rend] = new OriginalEmissionState
                    {
                        hadEmission = hadEmission,
                        originalColor = originalColor,
                        refCount = 1
                    };
                }

                // Apply the tint via MaterialPropertyBlock
                MaterialPropertyBlock propBlock = new MaterialPropertyBlock();
                rend.GetPropertyBlock(propBlock);

                // The tint is additive. Default values add (0.18, 0.255, 0.3) to the original
                // emission.
                Color tintedEmission = originalColor + (tintColor * tintIntensity);
                
                propBlock.SetColor(s_EmissionColorId, tintedEmission);
                rend.SetPropertyBlock(propBlock);

                // Force-enable emission keyword on the actual material so the tint is rendered.
                if (!hadEmission && rend.material != null)
                {
                    // Accessing rend.material gives this renderer its own material instance, so
                    // the keyword change does not touch the shared material.
                    rend.material.EnableKeyword("_EMISSION");
                }

                // Every renderer counted above is listed, so ClearTint decrements exactly the
                // references this instance took.
                m_TintedRenderersList.Add(rend);
            }
        }

        private void ClearTint()
        {
            foreach (Renderer rend in m_TintedRenderersList)
            {
                if (rend == null) continue;

                if (s_OriginalEmissionCache.TryGetValue(rend, out OriginalEmissionState state))
                {
                    state.refCount--;

                    // Only the last releasing interactor restores the originals. Earlier ones just
                    // lower the count and leave the tint in place.
                    if (state.refCount <= 0)
                    {
                        s_OriginalEmissionCache.Remove(rend);

                        // Restore the original values
                        MaterialPropertyBlock restoreBlock = new MaterialPropertyBlock();
                        if (state.hadEmission)
                        {
                            restoreBlock.SetColor(s_EmissionColorId, state.originalColor);
                            rend.SetPropertyBlock(restoreBlock);
                        }
                        else
                        {
                            // Clear property block so the renderer falls back to material's original properties
                            rend.SetPropertyBlock(restoreBlock);

                            // Restore the keyword if we enabled it
                            if (rend.material != null)
                            {
                                rend.material.DisableKeyword("_EMISSION");
                            }
                        }
                    }
                    else
                    {
                        // Still referenced by other hoverers, just update the reference count
                        s_OriginalEmissionCache[rend] = state;
                    }
                }
            }

            // Clearing the target too lets Update apply a fresh tint next frame if the same object
            // is still hovered.
            m_TintedRenderersList.Clear();
            m_TintedTarget = null;
        }

        #endregion

        #region Cursor Implementation

        /// <summary>
        /// Updates the cursor material alpha via MaterialPropertyBlock.
        /// </summary>
        private void UpdateCursorAlpha(float alpha)
        {
            // A cursor prefab without a Renderer still moves and scales, but its alpha is never
            // set.
            if (m_CursorRenderer == null) return;
            m_CursorRenderer.GetPropertyBlock(m_CursorPropertyBlock);
            Color color = Color.white;
            color.a = alpha;
            m_CursorPropertyBlock.SetColor(s_ColorId, color);
            m_CursorRenderer.SetPropertyBlock(m_CursorPropertyBlock);
        }

        private void HideCursorImmediate()
        {
            // Unlike the fade-out, this zeroes alpha at once, so re-enabling starts a fresh
            // fade-in.
            m_CursorAlpha = 0f;
            m_CursorTarget = null;
            m_CursorOnUI = false;
            if (m_CursorInstance != null)
            {
                m_CursorInstance.SetActive(false);
            }
        }

        #endregion
    }
}
