using UnityEngine;

namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Controls eye and mouth expressions on the Clara avatar.
    /// Supports two UV modes:
    ///   - Legacy blob sheet: shape index selected in 0.1 UV steps along X, full-size tiling
    ///   - Humanoid face sheet (Quby "human_01_base"): 1 row, 8 eyes + 8 mouths in 0.125 UV steps
    /// </summary>
    public class ClaraExpressionController : MonoBehaviour
    {
        [Header("Renderers")]
        [SerializeField] private Renderer eyesRenderer;
        [SerializeField] private Renderer mouthRenderer;

        [Header("Shader Settings")]
        [Tooltip("Texture property name in shader (_BaseMap for URP, _MainTex for Built-in)")]
        [SerializeField] private string texturePropertyName = "_BaseMap";

        [Header("Idle Animation")]
        [SerializeField] private ClaraEyes defaultEyes = ClaraEyes.Circles;
        [SerializeField] private float blinkIntervalMin = 2.0f;
        [SerializeField] private float blinkIntervalMax = 6.0f;
        [SerializeField] private float blinkDuration = 0.15f;

        [Header("Humanoid Idle Eyes")]
        [Tooltip("Min seconds between random idle eye expressions")]
        [SerializeField] private float idleEyeIntervalMin = 8.0f;
        [Tooltip("Max seconds between random idle eye expressions")]
        [SerializeField] private float idleEyeIntervalMax = 20.0f;
        [Tooltip("How long the idle eye expression stays before returning to default")]
        [SerializeField] private float idleEyeDuration = 2.0f;

        [Header("Talking Animation")]
        [Tooltip("Fastest mouth change interval (at max volume)")]
        [SerializeField] private float talkIntervalMin = 0.05f;
        [Tooltip("Slowest mouth change interval (at low volume)")]
        [SerializeField] private float talkIntervalMax = 0.20f;
        [Tooltip("Volume below this keeps mouth closed")]
        [Range(0f, 1f)][SerializeField] private float talkVolumeThreshold = 0.08f;

        [Header("Debug")]
        [SerializeField] private bool debugMode = false;
        [SerializeField] private bool testBlink = false;
        [SerializeField] private bool testTalk = false;

        /// <summary>
        /// Read in legacy mode only; humanoid mode always uses ClosedSmile as its default mouth.
        /// </summary>
        [SerializeField] private ClaraMouth defaultMouth = ClaraMouth.NormalSmile;

        private static readonly float[] HumanoidEyeOffsets =
        {
            0.000f, 0.125f, 0.250f, 0.375f, 0.500f, 0.625f, 0.750f, 0.875f
        };

        /// <summary>
        /// These offsets do not fall on exact 1/8 steps like the eye ones, so each entry lines up
        /// with its mouth frame one at a time.
        /// </summary>
        private static readonly float[] HumanoidMouthOffsets =
        {
            0.000f, 0.123f, 0.247f, 0.373f, 0.496f, 0.625f, 0.751f, 0.877f
        };

        // Legacy talk-pool: a subset of the blob sheet's mouth shapes,
        // picked for their open/close dynamics so the avatar reads as "talking"
        // rather than staring.
        private static readonly ClaraMouth[] LegacyTalkMouthShapes =
        {
            ClaraMouth.NormalSmile,    // closed-smile rest
            ClaraMouth.BigSmileOpen,   // wide open smile
            ClaraMouth.HorizontalLine, // mid close
            ClaraMouth.Circle,         // round mid-open
            ClaraMouth.SadWavey,       // off-axis curve (wave-like)
            ClaraMouth.OpenMouth,      // wide O
        };

        // Humanoid talk-pool: variety shapes that look like natural mid-sentence
        // mouth states. Includes ClosedSmile so the avatar naturally returns to
        // a closed mouth between syllables instead of staying wide open.
        private static readonly ClaraHumanoidMouth[] HumanoidTalkMouthShapes =
        {
            ClaraHumanoidMouth.ClosedSmile,        // closed-ish recovery
            ClaraHumanoidMouth.SlightlyOpenSmile,  // light articulation
            ClaraHumanoidMouth.OpenSmile,          // standard conversational open
            ClaraHumanoidMouth.OMouth,             // vowel /o/
            ClaraHumanoidMouth.BigOpenSmile,       // animated / expressive
            ClaraHumanoidMouth.CircleMouth,        // round mouth
        };

        // Humanoid idle eye pool: weighted toward gentle natural shapes (circles, wink,
        // hearts) with Angry deliberately excluded — angry eyes every 8–20 s would read
        // as hostile, not as Clara's personality.
        private static readonly ClaraHumanoidEyes[] HumanoidIdleEyePool =
        {
            ClaraHumanoidEyes.RightWink,
            ClaraHumanoidEyes.LeftWink,
            ClaraHumanoidEyes.CircleEyes,
            ClaraHumanoidEyes.CircleEyes,  // weighted ×7 — Clara's signature look
            ClaraHumanoidEyes.CircleEyes,
            ClaraHumanoidEyes.CircleEyes,
            ClaraHumanoidEyes.CircleEyes,
            ClaraHumanoidEyes.CircleEyes,
            ClaraHumanoidEyes.CircleEyes,
            ClaraHumanoidEyes.Hearts,
        };

        private bool isHumanoid = false;

        private int currentEyeIndex = 0;
        private int defaultEyeIndex;

        private bool isTalking = false;

        // Blink
        private float blinkTimer = 0f;
        private float nextBlinkTime;
        private bool isBlinking = false;
        private float blinkEndTime;
        private int blinkEyeIndex;

        // Humanoid idle eye variations
        private float idleEyeTimer = 0f;
        private float nextIdleEyeTime;
        private bool isShowingIdleEye = false;
        private float idleEyeEndTime;

        // Talk
        private int currentMouthIndex = 0;
        private int defaultMouthIndex;
        private int silentMouthIndex;
        private float currentAmplitude = 0f;
        private float talkTimer = 0f;
        private float nextTalkInterval;

        /// <summary>Wink faces are shown only briefly as idle eye variations.</summary>
        private static bool IsWink(ClaraHumanoidEyes eyes)
        {
            return eyes == ClaraHumanoidEyes.RightWink || eyes == ClaraHumanoidEyes.LeftWink;
        }

        public ClaraEyes CurrentEyes => (ClaraEyes)currentEyeIndex;
        public ClaraMouth CurrentMouth => (ClaraMouth)currentMouthIndex;
        public bool IsTalking => isTalking;

        void Start()
        {
            if (eyesRenderer == null)
                Debug.LogError("[ClaraExpressionController] Eyes renderer not assigned!");
            if (mouthRenderer == null)
                Debug.LogError("[ClaraExpressionController] Mouth renderer not assigned!");

            // isHumanoid is still false here unless SetHumanoidMode ran before Start; in that case
            // the humanoid indices are picked so the first frame draws from the right sheet.
            if (!isHumanoid)
            {
                defaultEyeIndex = (int)defaultEyes;
                defaultMouthIndex = (int)defaultMouth;
                silentMouthIndex = (int)ClaraMouth.NormalSmile;
                blinkEyeIndex = (int)ClaraEyes.HorizontalLines;
            }
            else
            {
                defaultEyeIndex = (int)ClaraHumanoidEyes.CircleEyes;
                defaultMouthIndex = (int)ClaraHumanoidMouth.ClosedSmile;
                silentMouthIndex = (int)ClaraHumanoidMouth.ClosedSmile;
                blinkEyeIndex = (int)ClaraHumanoidEyes.BothClosed;
            }

            // The offsets are applied before the current indices are stored; both take the same
            // values, so the order does not matter.
            ApplyEyeOffset(defaultEyeIndex);
            ApplyMouthOffset(defaultMouthIndex);
            currentEyeIndex = defaultEyeIndex;
            currentMouthIndex = defaultMouthIndex;

            ScheduleNextBlink();
            ScheduleNextIdleEye();
        }

        void Update()
        {
            UpdateBlinking();
            if (isHumanoid) UpdateIdleEyeVariations();
            UpdateTalking();

            if (testBlink)
            {
                testBlink = false;
                DoBlink();
            }

            if (testTalk)
            {
                testTalk = false;
                if (isTalking) StopTalking();
                else StartTalking();
            }

            // With no amplitude fed in since StartTalking, Perlin noise supplies one once; any
            // later value, external or this one, stays until changed, so the noise runs only while
            // the amplitude is exactly zero.
            if (isTalking && currentAmplitude == 0f)
            {
                // Pow with 0.7 lifts mid-range noise, e.g. 0.3 becomes about 0.43, so the
                // self-driven mouth clears the talk threshold more often.
                float noise = Mathf.PerlinNoise(Time.time * 8f, 0f);
                currentAmplitude = Mathf.Pow(noise, 0.7f);
            }
        }

        /// <summary>Switches between legacy blob mode and humanoid mode. Updates default indices.</summary>
        public void SetHumanoidMode(bool humanoid)
        {
            // The mode flag must be set before the Apply calls below, because the offset tables
            // and the X scale are chosen from it.
            isHumanoid = humanoid;
            if (humanoid)
            {
                defaultEyeIndex = (int)ClaraHumanoidEyes.CircleEyes;
                defaultMouthIndex = (int)ClaraHumanoidMouth.ClosedSmile;
                silentMouthIndex = (int)ClaraHumanoidMouth.ClosedSmile;
                blinkEyeIndex = (int)ClaraHumanoidEyes.BothClosed;
            }
            else
            {
                defaultEyeIndex = (int)defaultEyes;
                defaultMouthIndex = (int)defaultMouth;
                silentMouthIndex = (int)ClaraMouth.NormalSmile;
                blinkEyeIndex = (int)ClaraEyes.HorizontalLines;
            }
            // Switching modes drops any shape set before, since indices from one sheet do not map
            // onto the other.
            currentEyeIndex = defaultEyeIndex;
            currentMouthIndex = defaultMouthIndex;
            ApplyEyeOffset(defaultEyeIndex);
            ApplyMouthOffset(defaultMouthIndex);
        }

        /// <summary>Reassigns the runtime's eyes / mouth renderers after the model prefab has been re-instantiated.</summary>
        public void SetRenderers(Renderer eyes, Renderer mouth)
        {
            eyesRenderer = eyes;
            mouthRenderer = mouth;
        }

        // === LEGACY MODE — for imported avatar model ===

        /// <summary>Set eye shape using the legacy blob sheet enum.</summary>
        public void SetEyes(ClaraEyes eyes)
        {
            currentEyeIndex = (int)eyes;
            ApplyEyeOffset(currentEyeIndex);
        }

        /// <summary>Set mouth shape using the legacy blob sheet enum.</summary>
        public void SetMouth(ClaraMouth mouth)
        {
            currentMouthIndex = (int)mouth;
            if (!isTalking) ApplyMouthOffset(currentMouthIndex);
        }

        /// <summary>Set both eyes and mouth at once (legacy mode).</summary>
        public void SetExpression(ClaraEyes eyes, ClaraMouth mouth)
        {
            SetEyes(eyes);
            SetMouth(mouth);
        }

        // === HUMANOID MODE (8 shapes) — for Quby human_01_base sheet ===

        /// <summary>Set eye shape using the humanoid 8-shape enum.</summary>
        public void SetHumanoidEyes(ClaraHumanoidEyes eyes)
        {
            currentEyeIndex = (int)eyes;
            ApplyEyeOffset(currentEyeIndex);
        }

        /// <summary>Set mouth shape using the humanoid 8-shape enum.</summary>
        public void SetHumanoidMouth(ClaraHumanoidMouth mouth)
        {
            currentMouthIndex = (int)mouth;
            if (!isTalking) ApplyMouthOffset(currentMouthIndex);
        }

        // === TALKING ===

        /// <summary>Resumes mouth-shape cycling. Driven externally by amplitude telemetry.</summary>
        public void StartTalking()
        {
            // A second call while talking is ignored, so the amplitude and timer are not reset in
            // the middle of speech.
            if (isTalking) return;
            isTalking = true;
            currentAmplitude = 0f;
            talkTimer = 0f;
            // The first mouth change waits the slowest interval, as no loudness is known yet.
            nextTalkInterval = talkIntervalMax;
            Debug.Log($"[ClaraExpressionController] StartTalking — isHumanoid={isHumanoid}, mouthRenderer={(mouthRenderer != null ? mouthRenderer.name : "NULL")}");
        }

        /// <summary>Stops mouth-shape cycling; returns the mouth to the currently set shape.</summary>
        public void StopTalking()
        {
            // Calling this while not talking does nothing and leaves the mouth untouched.
            if (!isTalking) return;
            isTalking = false;
            currentAmplitude = 0f;
            talkTimer = 0f;
            ApplyMouthOffset(currentMouthIndex);
        }

        /// <summary>External amplitude telemetry (0..1). Drives talk-mouth cycle speed and threshold gating.</summary>
        public void SetTalkingAmplitude(float amplitude)
        {
            // Values outside 0..1 are clamped, so the lerp below never goes past the inspector
            // interval bounds.
            currentAmplitude = Mathf.Clamp01(amplitude);
        }

        /// <summary>Resets to the default eye and mouth shapes.</summary>
        public void ResetToDefault()
        {
            currentEyeIndex = defaultEyeIndex;
            currentMouthIndex = defaultMouthIndex;
            ApplyEyeOffset(defaultEyeIndex);
            ApplyMouthOffset(defaultMouthIndex);
        }

        private void UpdateBlinking()
        {
            // Blink end is measured against Time.time, but the wait before a blink builds up from
            // deltaTime on a timer that only runs while not blinking.
            if (isBlinking)
            {
                if (Time.time >= blinkEndTime)
                {
                    isBlinking = false;
                    // The eyes come back to currentEyeIndex rather than the default, so an idle
                    // eye shape or one set during the blink shows once it ends.
                    ApplyEyeOffset(currentEyeIndex);
                    ScheduleNextBlink();
                }
            }
            else
            {
                blinkTimer += Time.deltaTime;
                if (blinkTimer >= nextBlinkTime) DoBlink();
            }
        }

        private void DoBlink()
        {
            // Calling this during a blink, as testBlink can, only pushes the end time back; a
            // single reschedule still follows.
            isBlinking = true;
            blinkEndTime = Time.time + blinkDuration;
            ApplyEyeOffset(blinkEyeIndex);
        }

        private void ScheduleNextBlink()
        {
            blinkTimer = 0f;
            // Random.Range with floats can return either bound, so a blink may come exactly
            // blinkIntervalMin or blinkIntervalMax seconds later.
            nextBlinkTime = Random.Range(blinkIntervalMin, blinkIntervalMax);
        }

        /// <summary>Humanoid: shows a random eye expression occasionally while idle (wink / circles / hearts). Cancelled while talking; not drawn over a blink.</summary>
        private void UpdateIdleEyeVariations()
        {
            // Talking drops an idle eye at once and resets the idle countdown, so a new idle face
            // is not timed from before the speech.
            if (isTalking)
            {
                if (isShowingIdleEye)
                {
                    isShowingIdleEye = false;
                    currentEyeIndex = defaultEyeIndex;
                    // During a blink only the index changes; the blink end then draws the default
                    // from currentEyeIndex.
                    if (!isBlinking) ApplyEyeOffset(defaultEyeIndex);
                    ScheduleNextIdleEye();
                }
                return;
            }

            if (isShowingIdleEye)
            {
                if (Time.time >= idleEyeEndTime)
                {
                    isShowingIdleEye = false;
                    currentEyeIndex = defaultEyeIndex;
                    if (!isBlinking) ApplyEyeOffset(defaultEyeIndex);
                    ScheduleNextIdleEye();
                }
            }
            else
            {
                // The idle timer keeps running through blinks, so an idle eye can start mid-blink
                // and appear only when the blink ends.
                idleEyeTimer += Time.deltaTime;
                if (idleEyeTimer >= nextIdleEyeTime) ShowRandomIdleEye();
            }
        }

        private void ShowRandomIdleEye()
        {
            // An integer Random.Range excludes the upper bound, so every pool entry can be picked;
            // CircleEyes fills 7 of 10 slots, so about 70% of idle faces are circles.
            ClaraHumanoidEyes chosen = HumanoidIdleEyePool[Random.Range(0, HumanoidIdleEyePool.Length)];
            currentEyeIndex = (int)chosen;
            if (!isBlinking) ApplyEyeOffset(currentEyeIndex);
            isShowingIdleEye = true;
            // Wink stays just long enough to read as an expression, then flips back.
            idleEyeEndTime = Time.time + (IsWink(chosen) ? 0.4f : idleEyeDuration);
            if (debugMode) Debug.Log($"[ClaraExpressionController] Idle eye: {chosen}");
        }

        private void ScheduleNextIdleEye()
        {
            idleEyeTimer = 0f;
            nextIdleEyeTime = Random.Range(idleEyeIntervalMin, idleEyeIntervalMax);
        }

        // Lip-sync: pick mouth shape from `HumanoidTalkMouthShapes` (humanoid sheet)
        // or `LegacyTalkMouthShapes` (blob sheet), so the mouth visibly cycles per
        // syllable instead of holding a single static frame.
        //
        // Interval lerps faster as amplitude rises — loud speech gives rapid cycling so
        // the mouth tracks the audio temporally; soft speech gives slow cycling.
        // Silence: mouth snaps to the silent mouth shape and stays there.
        private void UpdateTalking()
        {
            if (!isTalking) return;

            // Below the threshold the silent shape is reapplied every frame and the timer
            // restarts, so the first shape after a pause comes one full interval after speech
            // resumes.
            if (currentAmplitude < talkVolumeThreshold)
            {
                ApplyMouthOffset(silentMouthIndex);
                // Taking the silent shape does not change currentMouthIndex, so the shape set from
                // outside survives pauses in speech.
                talkTimer = 0f;
                return;
            }

            talkTimer += Time.deltaTime;
            // At most one mouth change happens per frame, so when an interval is shorter than a
            // frame the change rate is capped at the frame rate.
            if (talkTimer >= nextTalkInterval)
            {
                talkTimer = 0f;

                if (isHumanoid)
                {
                    // A shape is picked at random and may repeat, so the mouth can hold the same
                    // frame across two intervals.
                    ClaraHumanoidMouth pick = HumanoidTalkMouthShapes[Random.Range(0, HumanoidTalkMouthShapes.Length)];
                    ApplyMouthOffset((int)pick);
                }
                else
                {
                    ClaraMouth pick = LegacyTalkMouthShapes[Random.Range(0, LegacyTalkMouthShapes.Length)];
                    ApplyMouthOffset((int)pick);
                }

                // The interval is set after a pick, so a change in loudness shows from the next
                // change on; at amplitude 0.5 with the defaults it is 0.20 + (0.05 - 0.20) * 0.5 =
                // 0.125 s.
                nextTalkInterval = Mathf.Lerp(talkIntervalMax, talkIntervalMin, currentAmplitude);
            }
        }

        private void ApplyEyeOffset(int index)
        {
            if (eyesRenderer == null) return;
            // The humanoid tables hold 8 entries, so an index of 8 or more throws here; legacy
            // indices have no bound and step 0.1, e.g. index 3 gives 0.3.
            float offsetX = isHumanoid ? HumanoidEyeOffsets[index] : index * 0.1f;
            ApplyTextureOffset(eyesRenderer, offsetX);
        }

        private void ApplyMouthOffset(int index)
        {
            if (mouthRenderer == null) return;
            // Talking never writes currentMouthIndex, so StopTalking restores the last shape set
            // through SetMouth or SetHumanoidMouth.
            float offsetX = isHumanoid ? HumanoidMouthOffsets[index] : index * 0.1f;
            ApplyTextureOffset(mouthRenderer, offsetX);
        }

        private void ApplyTextureOffset(Renderer renderer, float offsetX)
        {
            // Reading Renderer.material gives this renderer its own material instance, so the
            // offsets do not spread to other renderers that share the asset.
            Material mat = renderer.material;

            // The offset always lands on X. The humanoid sheet is 8 columns x 1 row,
            // so a frame is 1/8 wide; the legacy blob sheet keeps full scale.
            float scaleX = isHumanoid ? 0.125f : 1f;

            Vector2 offset = new Vector2(offsetX, 0f);
            Vector2 scale = new Vector2(scaleX, 1f);

            // Write the configured texture property first; if the material exposes
            // neither it nor its _ST vector, fall back to the URP and Built-in names.
            bool applied = false;

            if (mat.HasProperty(texturePropertyName))
            {
                // The offset and scale calls and the _ST vector below may both hit the same data;
                // writing both covers shaders that expose only one form.
                mat.SetTextureOffset(texturePropertyName, offset);
                mat.SetTextureScale(texturePropertyName, scale);
                applied = true;
            }

            // Packed _ST vector: (tileX, tileY, offsetX, offsetY).
            string stName = texturePropertyName + "_ST";
            if (mat.HasProperty(stName))
            {
                // The packed vector gets scale first and then offset, as the _ST layout expects,
                // so swapping the pairs would tile the sheet wrongly.
                mat.SetVector(stName, new Vector4(scaleX, 1f, offsetX, 0f));
                applied = true;
            }

            // The fallback names are tried only when the configured name matched neither form, so
            // a shader with the configured name never gets _BaseMap or _MainTex written too.
            if (!applied)
            {
                if (mat.HasProperty("_BaseMap"))
                {
                    mat.SetTextureOffset("_BaseMap", offset);
                    mat.SetTextureScale("_BaseMap", scale);
                }
                if (mat.HasProperty("_BaseMap_ST"))
                    mat.SetVector("_BaseMap_ST", new Vector4(scaleX, 1f, offsetX, 0f));

                if (mat.HasProperty("_MainTex"))
                {
                    mat.SetTextureOffset("_MainTex", offset);
                    mat.SetTextureScale("_MainTex", scale);
                }
                if (mat.HasProperty("_MainTex_ST"))
                    mat.SetVector("_MainTex_ST", new Vector4(scaleX, 1f, offsetX, 0f));
            }
        }

        // ───────────────────────────────────────────────────────
        //  COMPAT: broad-expression API written against an
        //  older expression model (round eyes + smile mouth etc.)
        //  These wrappers map onto the current blob-sheet
        //  indexing.
        // ───────────────────────────────────────────────────────

        /// <summary>Humanoid presets in ClaraExpression order (Neutral … Love).</summary>
        private static readonly (ClaraHumanoidEyes eyes, ClaraHumanoidMouth mouth)[] HumanoidExpressionPresets =
        {
            (ClaraHumanoidEyes.CircleEyes, ClaraHumanoidMouth.ClosedSmile),
            (ClaraHumanoidEyes.Cute, ClaraHumanoidMouth.BigOpenSmile),
            (ClaraHumanoidEyes.SquintEyes, ClaraHumanoidMouth.LippsPressed),
            (ClaraHumanoidEyes.SquintEyes, ClaraHumanoidMouth.WWMouth),
            (ClaraHumanoidEyes.CircleEyes, ClaraHumanoidMouth.OMouth),
            (ClaraHumanoidEyes.BothClosed, ClaraHumanoidMouth.ClosedSmile),
            (ClaraHumanoidEyes.SquintEyes, ClaraHumanoidMouth.CircleMouth),
            (ClaraHumanoidEyes.RightWink, ClaraHumanoidMouth.OpenSmile),
            (ClaraHumanoidEyes.BothClosed, ClaraHumanoidMouth.WWMouth),
            (ClaraHumanoidEyes.Hearts, ClaraHumanoidMouth.OpenSmile),
        };

        /// <summary>Compat property; always reports Neutral.</summary>
        public ClaraExpression CurrentExpression => ClaraExpression.Neutral;

        /// <summary>Set the broad expression preset — translates the legacy
        /// enum into blob-sheet eye + mouth indices.</summary>
        public void SetExpression(ClaraExpression expression)
        {
            // The humanoid sheet holds 8 shapes, so humanoid mode takes the humanoid preset of the
            // same expression; the switch below holds the legacy blob-sheet presets. A value with
            // no preset leaves the face unchanged.
            if (isHumanoid)
            {
                if ((uint)expression < (uint)HumanoidExpressionPresets.Length)
                {
                    SetHumanoidEyes(HumanoidExpressionPresets[(int)expression].eyes);
                    SetHumanoidMouth(HumanoidExpressionPresets[(int)expression].mouth);
                }
                return;
            }
            switch (expression)
            {
                case ClaraExpression.Neutral:
                    SetExpression(ClaraEyes.Circles, ClaraMouth.NormalSmile);
                    break;
                case ClaraExpression.Happy:
                    SetExpression(ClaraEyes.HalfCirclesBottom, ClaraMouth.BigSmileOpen);
                    break;
                case ClaraExpression.Sad:
                    SetExpression(ClaraEyes.Sad, ClaraMouth.SadWavey);
                    break;
                case ClaraExpression.Distrust:
                    SetExpression(ClaraEyes.HalfCirclesTop, ClaraMouth.WaveyLine);
                    break;
                case ClaraExpression.Wonder:
                    SetExpression(ClaraEyes.Circles, ClaraMouth.Circle);
                    break;
                case ClaraExpression.Sleep:
                    SetExpression(ClaraEyes.HorizontalLines, ClaraMouth.HorizontalLine);
                    break;
                case ClaraExpression.Disgust:
                    SetExpression(ClaraEyes.HalfCirclesTop, ClaraMouth.FrownTongue);
                    break;
                case ClaraExpression.Mischievous:
                    SetExpression(ClaraEyes.Angry, ClaraMouth.BigSmileOpen);
                    break;
                case ClaraExpression.Cry:
                    SetExpression(ClaraEyes.Sad, ClaraMouth.Frown);
                    break;
                case ClaraExpression.Love:
                    SetExpression(ClaraEyes.Hearts, ClaraMouth.BigSmileOpen);
                    break;
            }
        }

        /// <summary>COMPAT: no-op; idle-animation parameters stay at their
        /// inspector values.</summary>
        public void SetConfig(ClaraAvatarConfig avatarConfig)
        {
        }
    }
}
