/*
 * Turns a scene object into a 360° view point. Clicking its jump canvas swaps the skybox for a
 * panorama, limits the main camera to one layer, locks the player's input into a seated 3DOF mode
 * and teleports them onto the spot. All instances share static state: a registry filled in Awake,
 * the currently active view point, and the scene's original skybox and camera settings captured on
 * the first activation. Activating while another point is active does a partial hand-over through
 * DeactivateViewPoint(false), while StopTour does a full stop that restores everything. A
 * networked semicolon-separated string lists the players at each point, and every change to it
 * redraws that point's name entries.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Melritec.Spaces;
using Melritec.Spaces.SDK;
using TMPro;
using UnityEngine.EventSystems;

public class Spaces360ViewPoint : MonoBehaviour
{
    [Tooltip("The 360° panoramic texture to use as the skybox.")]
    public Texture panoramicTexture;

    [Range(0f, 360f)]
    [Tooltip("The rotation of the skybox in degrees around the Y axis.")]
    public float skyboxRotation = 0.0f;

    [Header("OPTIONAL Custom Skybox Material:")]
    [Space(-10)]
    [Header("Assign a custom skybox material below to override both")]
    [Space(-13)]
    [Space(5)]
    [Tooltip("Assign your own custom skybox material to override both the panoramic texture and skybox rotation settings.")]
    [Header("panoramic texture and rotation settings and use your own shader.")]
    public Material customSkyboxMaterial;

    [Space(20)]
    public SpacesInputReceiver inputReceiver;

    [SerializeField] private Melritec.Spaces.TeleportHelper teleportHelper;
    [SerializeField] private SpacesScaleAnimation scaleAnimation;
    [SerializeField] private Transform tourFinishPosition;

    public UnityEvent onViewPointActivated;
    public UnityEvent onViewPointDeactivated;
    public UnityEvent onTourStarted;
    public UnityEvent onTourStopped;

    /// <summary>
    /// Either a new panoramic material built on each activation or the assigned custom material.
    /// </summary>
    private Material skyboxMaterial;
    /// <summary>
    /// These defaults are static, so they are captured once, from the first activation of any view
    /// point, and a full stop restores them.
    /// </summary>
    private static Material defaultSkybox;
    private static int defaultCullingMask;
    private static CameraClearFlags defaultClearFlags;
    private static bool defaultsSaved = false;
    /// <summary>
    /// The single active view point across all instances, or null when no tour is running.
    /// </summary>
    private static Spaces360ViewPoint currentViewPoint = null;
    private static List<Spaces360ViewPoint> viewPoints = new List<Spaces360ViewPoint>();
    public Canvas jumpCanvas;
    public Canvas exitCanvas;
    private EventTrigger eventTrigger;

    /// <summary>
    /// Keeps ActivateViewPoint a no-op until SetupRoutine has finished.
    /// </summary>
    private bool isSetup = false;

    [SerializeField] private GameObject playerList;
    [SerializeField] private GameObject nameObjectPrefab;
    [SerializeField] private Transform playerListCanvas;
    [SerializeField] private Transform playerListOnSpotCanvas;
    [SerializeField] private SpacesNetworkString playerListSync;

    /// <summary>
    /// Registers in the shared list and defers setup until the room reports it is fully loaded.
    /// </summary>
    private void Awake()
    {
        isSetup = false;

        viewPoints.Add(this);

        SpacesHelper.OnRoomFullyLoaded += Setup;
    }

    /// <summary>
    /// Wires hover and click handling onto the jump canvas. Hover scales the marker up, leaving
    /// scales it down, and a left click activates this view point. When no EventTrigger exists, one
    /// is added to the canvas's first child.
    /// </summary>
    private void Start()
    {
        if (jumpCanvas == null)
        {
            Debug.LogError("Jump canvas not assigned.");
            return;
        }

        eventTrigger = jumpCanvas.GetComponentInChildren<EventTrigger>();
        if (eventTrigger == null)
        {
            eventTrigger = jumpCanvas.transform.GetChild(0)?.gameObject.AddComponent<EventTrigger>();
        }

        if (eventTrigger != null)
        {
            var pointerEnterEntry = new EventTrigger.Entry();
            pointerEnterEntry.eventID = EventTriggerType.PointerEnter;
            pointerEnterEntry.callback.AddListener((BaseEventData entry) =>
            {
                scaleAnimation.ScaleUp();
            });
            eventTrigger.triggers.Add(pointerEnterEntry);

            var pointerExitEntry = new EventTrigger.Entry();
            pointerExitEntry.eventID = EventTriggerType.PointerExit;
            pointerExitEntry.callback.AddListener((BaseEventData entry) =>
            {
                scaleAnimation.ScaleDown();
            });
            eventTrigger.triggers.Add(pointerExitEntry);

            var pointerClickEntry = new EventTrigger.Entry();
            pointerClickEntry.eventID = EventTriggerType.PointerClick;
            pointerClickEntry.callback.AddListener((data) =>
            {
                if (((PointerEventData)data).button == PointerEventData.InputButton.Left) // 0 is the left mouse button
                {
                    ActivateViewPoint();
                }
            });
            eventTrigger.triggers.Add(pointerClickEntry);
        }

        if (playerListSync != null)
        {
            playerListSync.onValueChanged += UpdatePlayerListRender;
        }

        // In the emulator without VR mode, setup runs directly here. Otherwise it waits for
        // OnRoomFullyLoaded, subscribed in Awake.
        if (SpacesRuntimeData.IsEmulator() == true && inputReceiver.IsVRModeActive() == false)
        {
            Setup();
        }
    }

    private void Setup()
    {
        StartCoroutine(SetupRoutine());
    }

    /// <summary>
    /// Waits one real-time second, which time scale does not affect, then hides the first child and
    /// both canvases. Only after that does the point accept activation.
    /// </summary>
    private IEnumerator SetupRoutine()
    {
        yield return new WaitForSecondsRealtime(1);

        transform.GetChild(0)?.gameObject.SetActive(false);

        if (jumpCanvas != null)
        {
            jumpCanvas.gameObject.SetActive(false);
        }

        if (exitCanvas != null)
        {
            exitCanvas.gameObject.SetActive(false);
        }

        isSetup = true;
    }

    /// <summary>
    /// Unregisters from both the shared list and the events, so a destroyed point is not touched by
    /// later loops or callbacks.
    /// </summary>
    private void OnDestroy()
    {
        viewPoints.Remove(this);

        SpacesHelper.OnRoomFullyLoaded -= Setup;

        if (playerListSync != null)
        {
            playerListSync.onValueChanged -= UpdatePlayerListRender;
        }
    }

    /// <summary>
    /// Does nothing unless some view point is active. It ends the tour with a full deactivation and
    /// then teleports the player to the finish position when one is set.
    /// </summary>
    public void StopTour()
    {
        if (currentViewPoint == null)
        {
            return;
        }

        DeactivateViewPoint(true);

        transform.GetChild(0).gameObject.SetActive(false);

        if (tourFinishPosition != null && teleportHelper != null)
        {
            teleportHelper.TeleportPlayerTo(tourFinishPosition);
        }

        onTourStopped.Invoke();
    }

    /// <summary>
    /// Activation runs in this order: validate, hand over from any other active point, join the
    /// player list, lock input, capture defaults once, apply the skybox and camera mask, reveal all
    /// points if the tour is starting, then teleport and swap canvases. currentViewPoint is
    /// assigned last, so an early return leaves the previous value.
    /// </summary>
    public void ActivateViewPoint()
    {
        if (!isSetup)
        {
            return;
        }

        if (panoramicTexture == null && customSkyboxMaterial == null)
        {
            Debug.LogError("Neither Panoramic Texture nor Custom Skybox Material assigned.");
            return;
        }

        if (inputReceiver == null)
        {
            Debug.LogError("Input receiver not assigned.");
            return;
        }

        // Computed before the hand-over because DeactivateViewPoint clears currentViewPoint.
        // Re-activating the same point skips the hand-over and counts as no tour start.
        bool tourStarting = currentViewPoint == null;
        if (currentViewPoint != null && currentViewPoint != this)
        {
            DeactivateViewPoint(false);
        }

        AddToPlayerList();

        if (playerList != null && playerListOnSpotCanvas != null)
        {
            // Moves the shared list object onto this point's spot canvas and zeroes its local
            // position and rotation. DeactivateViewPoint moves it back.
            playerList.transform.parent = playerListOnSpotCanvas;
            playerList.GetComponent<RectTransform>().SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        }

        // Puts the player into a seated, first-person, monoscopic 3DOF mode with the 360 cursor. A
        // full DeactivateViewPoint undoes each of these steps.
        inputReceiver.DisableMenuHotkey();
        inputReceiver.DisableEditHotkey();
        inputReceiver.DisablePlayerMovement(SpacesInputReceiver.MovementOptions.Basic | SpacesInputReceiver.MovementOptions.BackStep);
        inputReceiver.EnableForcedFirstPerson();
        inputReceiver.EnableForcedNoFlight();
        inputReceiver.SwitchTo3DOF();
        inputReceiver.SwitchToMonoscopicRendering();
        inputReceiver.SwitchOn360Cursor();
        inputReceiver.provideInputEvents = true;
        inputReceiver.OnExitButtonPressed.AddListener(StopTour);

        //Ensure proper wrap mode
        if (panoramicTexture != null)
        {
            // Clamp stops the texture's edges from wrapping into each other on the sphere.
            panoramicTexture.wrapMode = TextureWrapMode.Clamp;
        }

        if (defaultsSaved == false)
        {
            defaultSkybox = RenderSettings.skybox;
            if (Camera.main != null)
            {
                defaultCullingMask = Camera.main.cullingMask;
                defaultClearFlags = Camera.main.clearFlags;
            }
            defaultsSaved = true;
        }

        if (customSkyboxMaterial == null)
        {
            // The built-in panoramic skybox shader is looked up by name. If it is missing,
            // activation stops here, after input has already been locked.
            Shader panoramicSkyboxShader = Shader.Find("Skybox/Panoramic");
            if (panoramicSkyboxShader == null)
            {
                Debug.LogError("Skybox/Panoramic shader not found.");
                return;
            }

            skyboxMaterial = new Material(panoramicSkyboxShader);
            skyboxMaterial.SetTexture("_MainTex", panoramicTexture);
            skyboxMaterial.SetFloat("_Rotation", skyboxRotation);
        }
        else
        {
            skyboxMaterial = customSkyboxMaterial;
        }

        RenderSettings.skybox = skyboxMaterial;

        if (Camera.main != null)
        {
            // The main camera then renders only the "360-Visible" layer over the skybox. For
            // example, a layer index of 8 gives a mask of 1 << 8 = 256.
            int visible360Layer = LayerMask.NameToLayer("360-Visible");
            Camera.main.cullingMask = 1 << visible360Layer;
            Camera.main.clearFlags = CameraClearFlags.Skybox;
        }

        // At tour start every registered point's first child and jump canvas become visible,
        // including this one's, whose jump canvas is hidden again further down.
        if (tourStarting)
        {
            foreach (Spaces360ViewPoint vp in viewPoints)
            {
                vp.transform.GetChild(0).gameObject.SetActive(true);
                vp.jumpCanvas.gameObject.SetActive(true);
            }
            onTourStarted.Invoke();
        }

        // Sets this transform to the camera's yaw only, so the transform passed to
        // TeleportPlayerTo carries the player's current heading with pitch and roll removed.
        transform.rotation = Quaternion.Euler(0, Camera.main.transform.rotation.eulerAngles.y, 0);
        if (teleportHelper != null)
        {
            teleportHelper.TeleportPlayerTo(transform);
        }

        if (scaleAnimation != null)
        {
            scaleAnimation.ScaleDown();
        }

        if (jumpCanvas != null)
        {
            jumpCanvas.gameObject.SetActive(false);
        }

        if (exitCanvas != null)
        {
            exitCanvas.gameObject.SetActive(true);
        }

        onViewPointActivated.Invoke();
        currentViewPoint = this;
    }

    /// <summary>
    /// Acts on the static currentViewPoint, not on a particular instance. With fullStop false it
    /// only releases the current point, showing its jump canvas, hiding its exit canvas and
    /// returning its player-list entry, so that another point can take over. With true it also
    /// restores input, skybox and camera and hides every point.
    /// </summary>
    public static void DeactivateViewPoint(bool fullStop)
    {
        // Returns when nothing was ever activated or no point is active. This makes StopTour and
        // repeated calls harmless.
        if (defaultsSaved == false || currentViewPoint == null || currentViewPoint.isSetup == false)
        {
            return;
        }

        if (fullStop == true && currentViewPoint != null && currentViewPoint.inputReceiver != null)
        {
            currentViewPoint.inputReceiver.EnableMenuHotkey();
            currentViewPoint.inputReceiver.EnableEditHotkey();
            currentViewPoint.inputReceiver.EnablePlayerMovement(SpacesInputReceiver.MovementOptions.Basic | SpacesInputReceiver.MovementOptions.BackStep);
            currentViewPoint.inputReceiver.DisableForcedFirstPerson();
            currentViewPoint.inputReceiver.DisableForcedNoFlight();
            currentViewPoint.inputReceiver.SwitchTo6DOF();
            currentViewPoint.inputReceiver.SwitchToStereoscopicRendering();
            currentViewPoint.inputReceiver.SwitchOff360Cursor();
            currentViewPoint.inputReceiver.OnExitButtonPressed.RemoveListener(currentViewPoint.StopTour);
        }

        if (fullStop == true)
        {
            RenderSettings.skybox = defaultSkybox;
        }

        if (fullStop == true && Camera.main != null)
        {
            Camera.main.cullingMask = defaultCullingMask;
            Camera.main.clearFlags = defaultClearFlags;
        }

        // Showing the jump canvas again lets the player return to the point they just left.
        if (currentViewPoint.jumpCanvas != null)
        {
            currentViewPoint.jumpCanvas.gameObject.SetActive(true);
        }

        currentViewPoint.RemoveFromPlayerList();
        if (currentViewPoint.playerList != null && currentViewPoint.playerListCanvas != null)
        {
            currentViewPoint.playerList.transform.parent = currentViewPoint.playerListCanvas;
            currentViewPoint.playerList.GetComponent<RectTransform>().SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        }

        // A full stop hides the markers and canvases of every registered point, ending the tour
        // view.
        if (fullStop == true)
        {
            foreach (Spaces360ViewPoint vp in viewPoints)
            {
                vp.transform.GetChild(0)?.gameObject.SetActive(false);
                if (vp.jumpCanvas != null)
                {
                    vp.jumpCanvas.gameObject.SetActive(false);
                }

                if (vp.exitCanvas != null)
                {
                    vp.exitCanvas.gameObject.SetActive(false);
                }
            }
        }

        if (currentViewPoint.exitCanvas != null)
        {
            currentViewPoint.exitCanvas.gameObject.SetActive(false);
        }

        if (currentViewPoint.scaleAnimation != null)
        {
            currentViewPoint.scaleAnimation.ScaleDown();
        }

        currentViewPoint.onViewPointDeactivated.Invoke();
        currentViewPoint = null;
    }

    /// <summary>
    /// Appends the local player's name to the networked list. Semicolons are stripped because they
    /// separate entries, so "A;B" plus "C" becomes "A;B;C". The == false checks use Unity's object
    /// truth test, which also treats destroyed objects as missing.
    /// </summary>
    void AddToPlayerList()
    {
        if (playerList == false || nameObjectPrefab == false || playerListSync == false || inputReceiver == false)
        {
            return;
        }

        string playerName = inputReceiver.GetPlayerName();
        playerName = playerName.Replace(";", ""); // avoid names conflicting with the list separator
        string currentList = playerListSync.Value;
        if (string.IsNullOrEmpty(currentList))
        {
            playerListSync.Value = playerName;
            return;
        }

        playerListSync.Value = $"{currentList};{playerName}";
    }

    /// <summary>
    /// Splits the list, drops empty entries and removes only the first exact match. For example,
    /// removing "A" from "A;B;A" writes "B;A".
    /// </summary>
    void RemoveFromPlayerList()
    {
        if (playerList == false || playerListSync == false || inputReceiver == false)
        {
            return;
        }

        string playerName= inputReceiver.GetPlayerName();
        string currentList = playerListSync.Value;

        List<string> playerNames = new(string.IsNullOrEmpty(currentList) ? new string[0] : currentList.Split(';', System.StringSplitOptions.RemoveEmptyEntries));
        int index = playerNames.IndexOf(playerName);

        if (index >= 0)
        {
            playerNames.RemoveAt(index);
        }

        playerListSync.Value = string.Join(";", playerNames);
    }

    /// <summary>
    /// Redraws the list by reusing existing children by position, instantiating more when there are
    /// extra names and deactivating any surplus. With 3 children and 2 names, two children are
    /// relabelled and the third is hidden; with 5 names, 2 new entries are created. The name text
    /// is set on a TextMeshProUGUI on the entry itself or, failing that, on one of its children.
    /// </summary>
    void UpdatePlayerListRender(string playerListString)
    {
        if (playerList == false || playerListSync == false || inputReceiver == false)
        {
            return;
        }

        string[] playerNames = string.IsNullOrEmpty(playerListString) ? new string[0] : playerListString.Split(';', System.StringSplitOptions.RemoveEmptyEntries);

        var existingEntries = new List<GameObject>();
        for (int i = 0; i < playerList.transform.childCount; i++)
        {
            existingEntries.Add(playerList.transform.GetChild(i).gameObject);
        }

        for (int i = 0; i < playerNames.Length; i++)
        {
            GameObject entry;
            if (i < existingEntries.Count)
            {
                entry = existingEntries[i];
            }
            else
            {
                entry = Instantiate(nameObjectPrefab, playerList.transform);
            }

            entry.SetActive(true);

            TextMeshProUGUI textComponent = entry.GetComponent<TextMeshProUGUI>();
            if (textComponent != null)
            {
                textComponent.text = playerNames[i];
            }
            else
            {
                textComponent = entry.GetComponentInChildren<TextMeshProUGUI>();
                if (textComponent != null)
                {
                    textComponent.text = playerNames[i];
                }
            }
        }

        for (int i = playerNames.Length; i < existingEntries.Count; i++)
        {
            existingEntries[i].SetActive(false);
        }
    }
}
