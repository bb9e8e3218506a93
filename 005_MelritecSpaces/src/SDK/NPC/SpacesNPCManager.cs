using Fusion;
using UnityEngine;
using Melritec.Spaces;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.STT;
using Melritec.Spaces.Clara.TTS;
using Melritec.Spaces.Clara.Avatar;
using Melritec.Spaces.ClaraContext;
using Melritec.Spaces.SDK.NPC.Networking;
using System.Collections.Generic;

namespace Melritec.Spaces.SDK.NPC
{
    /// <summary>
    /// Central manager for all NPCs in a scene. Discovers NPCs on scene load,
    /// initializes their AI services, and coordinates network synchronization.
    /// </summary>
    public class SpacesNPCManager : MonoBehaviour
    {
        public static SpacesNPCManager Instance { get; private set; }

        [Header("Prefabs")]
        [SerializeField]
        [Tooltip("Network object prefab for NPC state sync (must be registered in NetworkProjectConfig)")]
        private NetworkObject npcNetworkObjectPrefab;

        [SerializeField]
        [Tooltip("World UI prefab (voice-only variant of Clara's world UI)")]
        private GameObject npcWorldUIPrefab;

        [SerializeField]
        [Tooltip("Message bubble prefab — assign Clara's existing ClaraWorldMessageBubble prefab so NPC bubbles match Clara's bubble look. If left null, NPCs will not show bubbles.")]
        private ClaraWorldMessageBubble npcBubblePrefab;

        [Header("Debug")]
        [SerializeField]
        private bool debugMode = false;

        [SerializeField]
        [Header("Humanoid look-at IK defaults (applied to every NPC at spawn)")]
        [Tooltip("Default value for HumanoidLookAtIK.DebugLog on Humanoid NPCs. Also propagated to SpeakerLookTargetDriver. Toggle on for per-frame look-at diagnostics.")]
        private bool humanoidLookAtIKDebugLog = false;

        // Per-NPC state, one entry per discovered NPC after each scene load.
        private readonly List<NPCInstance> npcInstances = new List<NPCInstance>();

        // The NPC currently armed for voice input.
        private NPCInstance activeNpc;

        // The NPC whose world UI mic button is currently holding the recorder.
        private NPCInstance recordingNpc;

        // Shared STT service; cached on first recording subscription.
        private ClaraSTTService sttService;

        // Flag set when an NPC has already fired a limit popup for the current recording attempt.
        private bool suppressNextSTTError;

        /// <summary>All registered NPC instances. Read-only view for external management UI.</summary>
        public IReadOnlyList<NPCInstance> NPCInstances => npcInstances;

        /// <summary>The currently active NPC (last interacted with).</summary>
        public NPCInstance ActiveNpc => activeNpc;

        private void Awake()
        {
            // A second manager destroys its own GameObject, and Instance keeps pointing at the
            // first one.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            if (RoomController.instance != null)
            {
                // Removing each handler before adding it makes a repeat subscription harmless.
                RoomController.instance.OnSceneLoaded -= OnSceneLoaded;
                RoomController.instance.OnSceneLoaded += OnSceneLoaded;
                RoomController.instance.OnNewRoomLoaded -= OnNewRoomLoaded;
                RoomController.instance.OnNewRoomLoaded += OnNewRoomLoaded;
                Log("Subscribed to RoomController events");
            }
            else
            {
                Debug.LogWarning("[SpacesNPCManager] RoomController.instance is null — cannot subscribe to room events");
            }
        }

        private void OnDestroy()
        {
            if (RoomController.instance != null)
            {
                RoomController.instance.OnSceneLoaded -= OnSceneLoaded;
                RoomController.instance.OnNewRoomLoaded -= OnNewRoomLoaded;
            }

            // Instance is cleared only by the manager that owns it, so a destroyed duplicate does
            // not erase the live singleton.
            if (Instance == this)
                Instance = null;

            CleanupAll();
        }

        /// <summary>
        /// Each frame this checks the one stuck case: an owner is still set but the shared STT is
        /// neither recording nor processing. The button state machine is reset and ownership is
        /// released, so the next tap starts a fresh recording.
        /// </summary>
        void Update()
        {
            // Auto-recover if the recording NPC's mic button missed its pointer up
            // and STT returned to idle without ever firing the transcription callback.
            if (recordingNpc != null)
            {
                var stt = recordingNpc.STTService;
                if (stt != null && !stt.IsRecording && !stt.IsProcessing)
                {
                    Log("Clearing stale recording state — STT returned to idle without transcription callback");
                    recordingNpc.HybridMic.Reset();
                    OnNPCRecordingComplete();
                }
            }
        }

        private void OnSceneLoaded()
        {
            CleanupAll();
            DiscoverAndInitializeNPCs();
        }

        private void OnNewRoomLoaded()
        {
            SpawnNetworkObjects();
        }

        /// <summary>
        /// Finds all SpacesNPC components in the active scene and wires up AI, network,
        /// audio, and optional UI adapters for each one. Runs on every scene load.
        /// </summary>
        private void DiscoverAndInitializeNPCs()
        {
            // Attach runtime eye animation to every EyesConfig-tagged NPC before the
            // SpacesNPC discovery loop so the mouth binder (SalsaLipSyncBinder, added
            // inside the loop for NPCs with LipSyncConfig) runs after eye intent is set.
            var eyesConfigs = FindObjectsOfType<EyesConfig>();
            foreach (var eyes in eyesConfigs)
            {
                WireEyesRuntime(eyes.gameObject);
            }

            SpacesNPC[] discovered = FindObjectsOfType<SpacesNPC>();

            if (discovered.Length == 0)
            {
                Log("No SpacesNPC components found in scene");
                return;
            }

            Log($"Found {discovered.Length} SpacesNPC component(s)");

            // Resolve a gateway configuration once — shared across all NPCs in the scene.
            IClaraGatewayConfig coordinatorConfig = null;
            // The first MonoBehaviour that implements the interface wins; search order decides
            // which one, if several exist.
            foreach (MonoBehaviour behaviour in FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour is IClaraGatewayConfig gatewayConfig)
                {
                    coordinatorConfig = gatewayConfig;
                    break;
                }
            }

            // Without a gateway URL no NPC is registered at all, not even audio or UI, so
            // npcInstances stays empty.
            if (coordinatorConfig == null ||
                string.IsNullOrEmpty(coordinatorConfig.ClaraGatewayUrl))
            {
                Debug.LogError("[SpacesNPCManager] No IClaraGatewayConfig found. NPCs will not function.");
                return;
            }

            for (int i = 0; i < discovered.Length; i++)
            {
                SpacesNPC npc = discovered[i];

                NPCInstance instance = new NPCInstance();
                instance.Config = npc;
                // Use a hash of the GameObject's scene hierarchy path, which is the same on every
                // client, as the NPC identifier.
                instance.NpcId = "npc_" + GetStableNpcHash(npc.transform).ToString("x8");

                // Create AI service with current auth (use getters so token refresh is picked up)
                IClaraGatewayConfig capturedGatewayConfig = coordinatorConfig;
                instance.AIService = new SpacesNPCAIService(
                    coordinatorConfig.ClaraGatewayUrl,
                    coordinatorConfig.ClaraGatewayApiKey,
                    npc,
                    debugMode,
                    () => capturedGatewayConfig?.SpacesBackendUrl,
                    () => capturedGatewayConfig?.CurrentContentId,
                    () => capturedGatewayConfig?.CurrentWorkspaceId);

                // Wire Clara's history feed into NPCData so non-public behaviors that
                // need "last user message" context (e.g. speaker look target) can ask
                // the NPC what the user just said without reaching into SpacesNPCAIService
                // themselves.
                npc.ConversationHistoryProvider = instance.AIService.GetFullHistorySnapshot;

                // Wire scripted-speech delivery into NPCData so external triggers
                // (ClaraMessage) can route through the AIService pipeline.
                SpacesNPCAIService capturedAi = instance.AIService;
                MonoBehaviour capturedRunner = this;
                npc.DeliverScriptedSpeechHandler = (ClaraScriptedSpeechRequest request) =>
                {
                    capturedAi.ProcessScriptedMessage(request, capturedRunner);
                };
                npc.RestartConversationHandler = capturedAi.RestartConversation;
                // Each handler captures its own per-iteration local, so the closures stay tied to
                // this NPC and not to whatever the loop variable holds later.
                NPCInstance manualSpeechInstance = instance;
                npc.ManualSpeechHandler = (ClaraManualSpeechRequest request) =>
                {
                    DeliverManualSpeech(manualSpeechInstance, request);
                };

                // Create context builder
                instance.ContextBuilder = new SpacesNPCContextBuilder(npc);
                instance.AIService.SetContextBuilder(instance.ContextBuilder);

                // Create playback queue
                if (npc.AudioSource != null)
                {
                    instance.PlaybackQueue = npc.gameObject.AddComponent<AudioPlaybackQueue>();
                    instance.PlaybackQueue.Initialize(npc.AudioSource, debugMode);
                    instance.AIService.SetPlaybackQueue(instance.PlaybackQueue);
                }
                else
                {
                    Log($"NPC '{npc.NpcName}' has no AudioSource — TTS audio will not play");
                }

                // Attach the Salsa mouth binder only for NPCs that actually have a
                // LipSyncConfig stack.
                if (npc.GetComponent<LipSyncConfig>() != null)
                {
                    npc.gameObject.AddComponent<Melritec.Spaces.SDK.NPC.Salsa.SalsaLipSyncBinder>();
                }

                // Create world UI
                if (npcWorldUIPrefab != null)
                {
                    if (npc.WorldUIAnchor != null)
                    {
                        instance.WorldUI = Instantiate(npcWorldUIPrefab, npc.WorldUIAnchor);
                        // Adapter wrapper itself stays identity; the prefab is responsible
                        // for its own designer-tuned internal offset (set on its inner
                        // WorldUI child). Anchors are identity-only by rule.
                        instance.WorldUI.transform.localPosition = Vector3.zero;
                        instance.WorldUI.transform.localRotation = Quaternion.identity;
                    }
                    else
                    {
                        // Direct NPC root parent + adapter-only lift (height sits on the
                        // wrapper, not on the prefab's inner tuned position).
                        instance.WorldUI = Instantiate(npcWorldUIPrefab, npc.transform);
                        // With no anchor, the UI is lifted 2 units above the NPC root on the
                        // wrapper, leaving the prefab's inner offset unchanged.
                        instance.WorldUI.transform.localPosition = Vector3.up * 2f;
                    }

                    // Connect speech recognition + mic/indicator Clara control components
                    ConnectWorldUIVoiceInput(instance);

                    // Wire up world UI visibility from the per-NPC selectable options flag.
                    // Must run after the world UI is instantiated so the handler has a
                    // valid target reference.
                    NPCInstance capturedInstance = instance;
                    npc.MicrophoneUIVisibilityHandler = (bool visible) =>
                    {
                        if (capturedInstance.WorldUI != null)
                            capturedInstance.WorldUI.SetActive(visible);
                    };

                    // Apply the inspector default.
                    instance.WorldUI.SetActive(npc.ShowMicrophoneUI);
                }

                // Create message bubble
                if (npcBubblePrefab != null)
                {
                    Transform bubbleParent;
                    float bubbleLift;
                    // Bubble parent priority is the NPC's own bubble anchor, then the world UI
                    // anchor, then the NPC root. The lift grows as the anchor gets lower, for
                    // example 0.55 above the mic UI or 2.6 above the root.
                    if (npc.BubbleAnchor != null)
                    {
                        // Highest priority — NPC has its own authored bubble anchor.
                        bubbleParent = npc.BubbleAnchor;
                        // Adapter-only lift; the authored anchor itself stays identity.
                        bubbleLift = 0f;
                    }
                    else if (npc.WorldUIAnchor != null)
                    {
                        // Share Clara's anchor but add a small lift so bubble sits above the mic UI.
                        bubbleParent = npc.WorldUIAnchor;
                        bubbleLift = 0.55f;
                    }
                    else
                    {
                        bubbleParent = npc.transform;
                        bubbleLift = 2.6f;
                    }

                    instance.BubbleController = SpacesNPCBubbleController.Create(
                        bubbleParent,
                        npcBubblePrefab,
                        bubbleLift
                    );
                }
                else
                {
                    Log($"NPC '{npc.NpcName}' will not show text bubbles — npcBubblePrefab not assigned");
                }

                npcInstances.Add(instance);
                Log($"Initialized NPC '{npc.NpcName}' (id: {instance.NpcId})");
            }

            // Subscribe to recording events
            SubscribeToRecordingEvents();
        }

        /// <summary>
        /// Wires the runtime eye animation binders for an EyesConfig holder GameObject.
        /// - Always adds SalsaBlinkBinder.
        /// - Always adds SpeakerLookTargetDriver.
        /// - Adds HumanoidLookAtIK only on humanoid Animators.
        /// Idempotent against SalsaBlinkBinder presence so a second EyesConfig pass is a
        /// safe no-op.
        /// </summary>
        private void WireEyesRuntime(GameObject npcGo)
        {
            // An existing SalsaBlinkBinder marks this GameObject as already wired, so a second
            // call adds no duplicate driver or IK.
            if (npcGo.GetComponent<Melritec.Spaces.SDK.NPC.Salsa.SalsaBlinkBinder>() != null)
                return;
            var animator = npcGo.GetComponent<UnityEngine.Animator>();
            bool isHumanoid = animator != null && animator.isHuman;

            var binder = npcGo.AddComponent<Melritec.Spaces.SDK.NPC.Salsa.SalsaBlinkBinder>();
            var driver = npcGo.AddComponent<Melritec.Spaces.SDK.NPC.Runtime.SpeakerLookTargetDriver>();
            driver.DebugLog = humanoidLookAtIKDebugLog;

            // HumanoidLookAtIK needs a humanoid rig; generic or missing Animators get only the
            // blink binder and the look target driver.
            if (isHumanoid)
            {
                var ik = npcGo.AddComponent<Melritec.Spaces.SDK.NPC.Runtime.HumanoidLookAtIK>();
                ik.DebugLog = humanoidLookAtIKDebugLog;
            }
        }

        private static int GetStableNpcHash(Transform t)
        {
            string path = t.name + "#" + t.GetSiblingIndex();
            while (t.parent != null)
            {
                t = t.parent;
                path = t.name + "#" + t.GetSiblingIndex() + "/" + path;
            }
            path = t.gameObject.scene.name + ":" + path;
            unchecked
            {
                int hash = 17;
                foreach (char c in path)
                    hash = hash * 31 + c;
                return hash;
            }
        }

        private void SubscribeToRecordingEvents()
        {
            // Any earlier subscription is cleared first, so when the service instance changes, the
            // old one is not left holding these handlers.
            UnsubscribeFromRecordingEvents();

            sttService = FindObjectOfType<ClaraSTTService>();
            if (sttService != null)
            {
                sttService.OnRecordingStarted += HandleRecordingStarted;
                sttService.OnError += HandleSTTError;
                sttService.OnLimitReached += HandleSTTLimitReached;
                Log("Subscribed to STT events — NPC speech stops on record, errors route to NPC popup");
            }
        }

        private void UnsubscribeFromRecordingEvents()
        {
            if (sttService != null)
            {
                sttService.OnRecordingStarted -= HandleRecordingStarted;
                sttService.OnError -= HandleSTTError;
                sttService.OnLimitReached -= HandleSTTLimitReached;
                sttService = null;
            }
        }

        /// <summary>
        /// Called when any recording starts (world chat UI or NPC world UI).
        /// Stops all NPC speech so the player doesn't hear an NPC while speaking.
        /// </summary>
        private void HandleRecordingStarted()
        {
            // Only NPCs that already have a network bridge are stopped; NPCs whose network object
            // has not registered are skipped.
            foreach (var instance in npcInstances)
            {
                instance.NetworkBridge?.StopSpeech();
            }
            Log("All NPC speech stopped — user started recording");
        }

        /// <summary>
        /// Routes an STT error to the recording NPC's popup. If a limit callback
        /// already fired for this attempt, the popup is skipped here so the player
        /// only sees one message.
        /// </summary>
        private void HandleSTTError(string error)
        {
            // A limit callback sets this flag, and the error that follows for the same attempt is
            // then dropped, so only one popup appears. The flag is used once and then cleared.
            if (suppressNextSTTError)
            {
                suppressNextSTTError = false;
                return;
            }

            if (recordingNpc == null)
                return;

            recordingNpc.MessagePopup?.Show("Voice input failed: " + error, 6f);
        }

        /// <summary>Routes STT quota messages to the recording NPC's popup.</summary>
        private void HandleSTTLimitReached(Melritec.Spaces.Clara.ClaraGatewayClient.GatewayLimitError limitError)
        {
            // The flag is set even when no NPC owns the recording, so the error that follows this
            // limit is still swallowed.
            suppressNextSTTError = true;

            if (recordingNpc == null)
            {
                return;
            }

            string friendly = Melritec.Spaces.Clara.ClaraGatewayLimitFormatter.Format(limitError);
            Debug.LogWarning($"[SpacesNPCManager] STT limit reached on NPC '{recordingNpc.Config?.NpcName}': {friendly}");
            recordingNpc.MessagePopup?.Show(friendly, 6f);
        }

        // MARK: - Recording Management

        /// <summary>Returns true if the given NPC instance is the one currently holding the recorder.</summary>
        public bool IsRecordingOwner(NPCInstance instance)
        {
            // When both values are null this is true, but HandleTranscription is only reached
            // through an instance, so the instance is never null there.
            return recordingNpc == instance;
        }

        /// <summary>Called by NPC after successfully submitting recorded speech.</summary>
        public void OnNPCRecordingComplete()
        {
            recordingNpc = null;
            SuppressAllMicAnimators(false);
        }

        /// <summary>
        /// Prevents ALL ClaraMicButtonAnimators from mutating the shared
        /// ClaraSTTService while an NPC recording is in progress. NPC animators
        /// other than the recording owner have their visuals suppressed.
        /// </summary>
        private void SuppressAllMicAnimators(bool suppress)
        {
            var currentOwner = recordingNpc?.MicAnimator;

            // The true argument also includes inactive animators, so mic buttons on hidden UI
            // sub-roots follow the same suppression state.
            foreach (var animator in FindObjectsOfType<ClaraMicButtonAnimator>(true))
            {
                bool isNpcAnimator = false;

                foreach (var inst in npcInstances)
                {
                    if (inst.MicAnimator == animator)
                    {
                        isNpcAnimator = true;
                        break;
                    }
                }

                // NPC animators only switch visuals on or off based on ownership. Non-NPC
                // animators get the suppress flag instead, which keeps them from changing the
                // shared STT service during an NPC recording.
                if (isNpcAnimator)
                {
                    animator.SuppressVisuals = (animator != currentOwner);
                }
                else
                {
                    animator.SuppressForNPCRecording = suppress;
                }
            }
        }

        // MARK: - World UI Voice Input

        /// <summary>
        /// Sets up Clara's speech recognition on an NPC's world UI.
        /// Hooks up ClaraMicButtonAnimator (tap-to-record, sole voice input path),
        /// ClaraThinkingIndicator (NPC responding), Button (tap), and
        /// SpacesNPCMessagePopup (STT errors) on the world UI.
        /// Listens to ClaraSTTService directly for transcription delivery.
        /// </summary>
        private void ConnectWorldUIVoiceInput(NPCInstance instance)
        {
            ClaraSTTService stt = FindObjectOfType<ClaraSTTService>();
            if (stt == null)
            {
                Log($"No ClaraSTTService found in scene — NPC '{instance.Config.NpcName}' voice input will not work");
                return;
            }

            instance.STTService = stt;

            // Tap-to-record animator on world UI mic button
            ClaraMicButtonAnimator micAnimator = FindInWorldUI<ClaraMicButtonAnimator>(instance.WorldUI);
            if (micAnimator != null)
            {
                micAnimator.SetSTTService(stt);
                micAnimator.SuppressVisuals = true;
                instance.MicAnimator = micAnimator;
            }

            // NPC thinking indicator on the world UI.
            instance.ThinkingIndicator = FindInWorldUI<ClaraThinkingIndicator>(instance.WorldUI);

            // Button for mic tap handling
            UnityEngine.UI.Button micButton = FindInWorldUI<UnityEngine.UI.Button>(instance.WorldUI);
            if (micButton != null)
            {
                var eventTrigger = micButton.GetComponent<UnityEngine.EventSystems.EventTrigger>();
                if (eventTrigger == null)
                    eventTrigger = micButton.gameObject.AddComponent<UnityEngine.EventSystems.EventTrigger>();

                var pointerDown = new UnityEngine.EventSystems.EventTrigger.Entry { eventID = UnityEngine.EventSystems.EventTriggerType.PointerDown };
                pointerDown.callback.AddListener(_ => HandleNPCMicPointerDown(instance));
                eventTrigger.triggers.Add(pointerDown);

                var pointerUp = new UnityEngine.EventSystems.EventTrigger.Entry { eventID = UnityEngine.EventSystems.EventTriggerType.PointerUp };
                pointerUp.callback.AddListener(_ => HandleNPCMicPointerUp(instance));
                eventTrigger.triggers.Add(pointerUp);

                // Message popup anchored to the mic button rect
                RectTransform buttonRect = micButton.GetComponent<RectTransform>();
                if (buttonRect != null)
                {
                    instance.MessagePopup = SpacesNPCMessagePopup.CreateForAnchor(buttonRect);
                }
            }
            else
            {
                Log($"No Button found on NPC '{instance.Config.NpcName}' world UI");
            }

            // Listen to STT transcription events for this NPC
            stt.OnTranscriptionReceived -= instance.HandleTranscription;
            stt.OnTranscriptionReceived += instance.HandleTranscription;

            Log($"Connected voice input for NPC '{instance.Config.NpcName}'");
        }

        /// <summary>
        /// Delivers a manual one-shot line through the same TTS pipeline used by
        /// reactive NPC speech.
        /// </summary>
        private void DeliverManualSpeech(NPCInstance instance, ClaraManualSpeechRequest request)
        {
            // A one-shot line is refused while the networked state shows the NPC responding, so it
            // does not overlap a reactive reply. With no network object yet, it goes ahead.
            if (instance.NetworkObject != null && instance.NetworkObject.IsResponding)
            {
                request.OnError?.Invoke("NPC is busy");
                return;
            }

            // The request is wrapped so bubble display and thinking-indicator reset happen
            // alongside the caller's own callbacks, which still run after them.
            var wrapped = new ClaraManualSpeechRequest
            {
                Text = request.Text,
                AppendToHistory = request.AppendToHistory,
                ShowBubble = request.ShowBubble,
                OnStarted = () =>
                {
                    if (request.ShowBubble && instance.BubbleController != null)
                    {
                        instance.BubbleController.ShowManualBubble(request.Text);
                    }
                    request.OnStarted?.Invoke();
                },
                OnComplete = () =>
                {
                    ResetThinkingIndicator(instance);
                    request.OnComplete?.Invoke();
                },
                OnError = (string error) =>
                {
                    ResetThinkingIndicator(instance);
                    request.OnError?.Invoke(error);
                },
            };

            instance.AIService.SpeakManual(wrapped, this);
        }

        private static void ResetThinkingIndicator(NPCInstance instance)
        {
            if (instance.ThinkingIndicator == null)
                return;

            // The indicator is hidden only when the network state shows the NPC neither responding
            // nor speaking; otherwise that state keeps control of it.
            if (instance.NetworkObject != null &&
                (instance.NetworkObject.IsResponding || instance.NetworkObject.IsSpeaking))
            {
                return;
            }

            instance.ThinkingIndicator.CurrentState = ClaraThinkingIndicator.ThinkingState.Idle;
        }

        /// <summary>
        /// Finds a component on the world UI that is NOT a child of an inactive parent.
        /// The world UI may contain multiple sub-roots (Grounded, Grabbable, etc.) but
        /// only one is active at a time.
        /// </summary>
        private static T FindInWorldUI<T>(GameObject worldUI) where T : UnityEngine.Component
        {
            // Inactive children are searched too, and then each result is filtered by hand,
            // because the world UI has several sub-roots and only one is active. The first match
            // whose chain up to the root is all activeSelf wins.
            T[] components = worldUI.GetComponentsInChildren<T>(true);
            foreach (T comp in components)
            {
                bool ancestorInactive = false;
                Transform t = comp.transform;
                // The walk stops at the world UI root, so whether the root itself is active is not
                // checked. This lets the search run while the whole UI is hidden.
                while (t != worldUI.transform)
                {
                    if (!t.gameObject.activeSelf)
                    {
                        ancestorInactive = true;
                        break;
                    }
                    t = t.parent;
                }
                if (!ancestorInactive)
                    return comp;
            }
            // Returns null when every match sits under an inactive sub-root; callers check for
            // null before wiring.
            return default;
        }

        /// <summary>
        /// Called when the player presses DOWN on an NPC's mic button.
        /// Forwards the pointer-down to the NPC's HybridMicButton state machine,
        /// which decides whether to start a new recording or stop the current one.
        /// </summary>
        private void HandleNPCMicPointerDown(NPCInstance instance)
        {
            ClaraSTTService stt = instance.STTService;
            if (stt == null)
            {
                return;
            }

            instance.IsMicPointerDown = true;

            // The button state machine gets the live STT state, so a tap during recording or
            // processing can mean stop rather than start; StartNew is the only path that claims
            // the recorder for this NPC.
            var action = instance.HybridMic.HandlePointerDown(stt.IsRecording, stt.IsProcessing);
            switch (action)
            {
                case HybridMicButton.MicAction.StartRecording:
                    // The owner is set before StartRecording so that OnRecordingStarted, the
                    // transcription callback and any error or limit callback already find this NPC
                    // as recordingNpc.
                    recordingNpc = instance;
                    // Called after recordingNpc is assigned, so this NPC's animator is picked out
                    // as the current owner and keeps its visuals while every other NPC animator is
                    // hidden.
                    SuppressAllMicAnimators(true);

                    // Suppress auto-submit so our HandleTranscription controls delivery
                    stt.SuppressNextAutoSubmit();
                    stt.StartRecording();
                    break;
                case HybridMicButton.MicAction.StopRecording:
                    stt.StopRecording();
                    break;
            }
        }

        /// <summary>
        /// Called when the player releases on an NPC's mic button. Only acts when
        /// the release follows a real press on this button (filters the synthetic
        /// PointerUp that mobile EventTriggers can send when the button rebinds
        /// mid-recording).
        /// </summary>
        private void HandleNPCMicPointerUp(NPCInstance instance)
        {
            ClaraSTTService stt = instance.STTService;
            if (stt == null)
            {
                return;
            }

            // A release with no matching press on this button is ignored, so a synthetic PointerUp
            // cannot stop or discard a recording that was started elsewhere.
            if (!instance.IsMicPointerDown)
            {
                return;
            }
            instance.IsMicPointerDown = false;

            var action = instance.HybridMic.HandlePointerUp(
                stt.IsRecording,
                stt.RecordingDuration,
                stt.MinimumRecordingDuration
            );

            switch (action)
            {
                case HybridMicButton.MicAction.StopRecording:
                    stt.StopRecording();
                    break;
                // A discarded clip never produces a transcription callback, so ownership is
                // released here by hand; without it recordingNpc would stay set until Update
                // noticed the idle STT.
                case HybridMicButton.MicAction.CancelRecording:
                    stt.CancelRecording();
                    OnNPCRecordingComplete();
                    break;
            }
        }

        // MARK: - Network Binding

        /// <summary>
        /// Wires a spawned network object to its matching NPC instance by npcId.
        /// Called when an NPC's network object is spawned or discovered.
        /// </summary>
        public void RegisterNetworkObject(Networking.SpacesNPCNetworkObject networkObj)
        {
            // The match is by NpcId string; objects whose id matches no discovered NPC are logged
            // and left unbound.
            string npcIdString = networkObj.NpcId.ToString();

            foreach (var instance in npcInstances)
            {
                if (instance.NpcId == npcIdString)
                {
                    instance.NetworkObject = networkObj;
                    // One bridge is created per registration; a second registration for the same
                    // id replaces the earlier bridge and network object without cleaning them up
                    // first.
                    instance.NetworkBridge = new SpacesNPCNetworkBridge(instance, networkObj, this, debugMode);
                    // Subscribe the bubble controller as a secondary listener — the NPC's
                    // own IsSpeaking drives its animator; the bubble mirrors that state
                    // without fighting for animator control.
                    instance.BubbleController?.Bind(networkObj);
                    Log($"Registered network object for NPC '{instance.Config.NpcName}'");
                    return;
                }
            }

            Log($"No matching NPC instance for network object id '{npcIdString}'");
        }

        // MARK: - Active NPC Management

        /// <summary>
        /// Attempts to make the given NPC active. Fails if another NPC is currently responding.
        /// </summary>
        public bool TrySetActiveNpc(NPCInstance instance)
        {
            // Switching is blocked only while a different active NPC is busy. Picking the same NPC
            // again always succeeds.
            if (activeNpc != null && activeNpc != instance)
            {
                // Check if the current active NPC is busy (responding or speaking)
                if (activeNpc.Config.IsResponding || activeNpc.Config.IsSpeaking)
                {
                    Log($"Cannot switch to NPC '{instance.Config.NpcName}' — current NPC is busy");
                    return false;
                }
            }

            activeNpc = instance;
            return true;
        }

        /// <summary>
        /// Clears the active NPC if it matches the given instance.
        /// </summary>
        public void ClearActiveNpc(NPCInstance instance)
        {
            if (activeNpc == instance)
            {
                activeNpc = null;
            }
        }

        // MARK: - State Updates

        /// <summary>
        /// Updates the listening/responding/speaking state on an NPC instance and its config.
        /// </summary>
        public void UpdateNPCState(NPCInstance instance, bool isListening, bool isResponding, bool isSpeaking)
        {
            instance.Config.IsListening = isListening;
            instance.Config.IsResponding = isResponding;
            instance.Config.IsSpeaking = isSpeaking;
        }

        // MARK: - Experience Reset

        /// <summary>
        /// Restarts every registered NPC conversation.
        /// </summary>
        public void RestartAllConversations()
        {
            foreach (var npcInstance in npcInstances)
            {
                npcInstance?.Config?.RestartConversation();
            }
        }

        // MARK: - Network Object Spawning

        /// <summary>
        /// Spawns one network object per NPC instance. Called after a new room has loaded.
        /// </summary>
        private void SpawnNetworkObjects()
        {
            if (npcNetworkObjectPrefab == null)
            {
                Debug.LogError("[SpacesNPCManager] npcNetworkObjectPrefab not assigned!");
                return;
            }

            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            if (runner == null)
            {
                Debug.LogWarning("[SpacesNPCManager] Cannot spawn NetworkObjects — no NetworkRunner found");
                return;
            }

            Log($"Spawning network objects for {npcInstances.Count} NPC(s)");

            // One object is spawned per NPC on every room load. The id is set in the pre-spawn
            // callback, so it is already present when the object is registered.
            foreach (var instance in npcInstances)
            {
                string npcId = instance.NpcId;
                runner.Spawn(
                    npcNetworkObjectPrefab,
                    instance.Config.transform.position,
                    Quaternion.identity,
                    null,
                    (NetworkRunner r, NetworkObject obj) =>
                    {
                        var npcNetObj = obj.GetComponent<Networking.SpacesNPCNetworkObject>();
                        if (npcNetObj != null)
                        {
                            npcNetObj.NpcId = npcId;
                        }
                    });

                Log($"Spawned network object for NPC '{instance.Config.NpcName}'");
            }
        }

        // MARK: - Cleanup

        /// <summary>
        /// Tears down all per-NPC state: network bridges, AI services, playback queues,
        /// world UI, and message bubbles. Also resets the global recording/active NPC pointers.
        /// Called on scene load and OnDestroy.
        /// </summary>
        private void CleanupAll()
        {
            // The STT event subscription is dropped before the instances are torn down, so
            // callbacks cannot reach half-destroyed NPCs.
            UnsubscribeFromRecordingEvents();

            foreach (var instance in npcInstances)
            {
                // Remove STT callback
                if (instance.STTService != null)
                {
                    instance.STTService.OnTranscriptionReceived -= instance.HandleTranscription;
                }

                instance.NetworkBridge?.Cleanup();
                instance.AIService?.Cleanup();

                if (instance.PlaybackQueue != null)
                    Destroy(instance.PlaybackQueue);

                if (instance.BubbleController != null)
                    Destroy(instance.BubbleController.gameObject);

                if (instance.WorldUI != null)
                    Destroy(instance.WorldUI);
            }

            // The list and the recorder and active pointers are reset together; an owner left
            // behind would point to a destroyed NPC and block new recordings.
            npcInstances.Clear();
            recordingNpc = null;
            activeNpc = null;
        }

        private void Log(string message)
        {
            if (debugMode)
                Debug.Log($"[SpacesNPCManager] {message}");
        }

        // MARK: - NPCInstance

        /// <summary>Per-NPC runtime state. One instance per SpacesNPC component found in the active scene.</summary>
        public class NPCInstance
        {
            public SpacesNPC Config;
            public SpacesNPCAIService AIService;
            public SpacesNPCContextBuilder ContextBuilder;
            public SpacesNPCNetworkBridge NetworkBridge;
            public SpacesNPCNetworkObject NetworkObject;
            public AudioPlaybackQueue PlaybackQueue;
            public GameObject WorldUI;
            public string NpcId;

            // Clara speech recognition state
            public ClaraSTTService STTService;
            public ClaraMicButtonAnimator MicAnimator;
            public ClaraThinkingIndicator ThinkingIndicator;
            public SpacesNPCMessagePopup MessagePopup;
            public SpacesNPCBubbleController BubbleController;

            // State machine that decides start vs. stop on the NPC's mic button tap.
            public readonly HybridMicButton HybridMic = new HybridMicButton(0.3f);

            // True while the player's pointer is held down on THIS NPC's mic
            // button. Filters out the synthetic release-press that mobile
            // EventTriggers sometimes deliver when the button rebinds mid-press.
            public bool IsMicPointerDown;

            /// <summary>
            /// Called by ClaraSTTService when transcription is ready for this NPC.
            /// Only processes if this NPC owns the current recording session.
            /// </summary>
            public void HandleTranscription(string transcribedText)
            {
                // This handler is added to the shared STT service once per NPC, so every NPC
                // receives every transcript; the ownership check below keeps all but one from
                // acting on it.
                SpacesNPCManager manager = SpacesNPCManager.Instance;
                if (manager == null)
                {
                    return;
                }

                // Only handle if this NPC is the one that started recording
                if (!manager.IsRecordingOwner(this))
                {
                    return;
                }

                // Notify manager so next NPC can record
                manager.OnNPCRecordingComplete();

                if (string.IsNullOrWhiteSpace(transcribedText))
                {
                    return;
                }

                if (NetworkBridge == null)
                {
                    return;
                }

                // When no local player name is returned, the message is sent as "Player".
                string localPlayerName = LocalPlayer.GetLocalPlayerName(false) ?? "Player";
                NetworkBridge.SubmitMessage(transcribedText, localPlayerName);
            }

        }
    }
}
