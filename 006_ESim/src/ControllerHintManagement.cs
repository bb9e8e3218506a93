/*
 * Shows hints on a controller model by outlining the trigger, grip or joystick and swapping that
 * part's first material to highlightMat. The model is visible only while at least one hint is on.
 * Update switches a hint off once the user performs its input, which can hide the model again.
 * Awake caches the Outline components of the three button objects, and every toggle and highlight
 * property relies on them.
 */
using UnityEngine;
using Pritatec;

public class ControllerHintManagement : MonoBehaviour
{
    [SerializeField] Material transparentMat;
    [SerializeField] Material highlightMat;

    [Space]
    [SerializeField] GameObject controllerObj;

    [SerializeField] GameObject triggerButtonObj;
    Outline triggerOutline;
    [SerializeField] GameObject gripButtonObj;
    Outline gripOutline;
    [SerializeField] GameObject joystickObj;
    Outline joystickOutline;

    SYLERIX_XR_Controller controller;



    /// <summary>
    /// These read their state from the outline's enabled flag, so there is no separate bool to keep
    /// in sync.
    /// </summary>
    bool triggerHighlightActive { get => triggerOutline.enabled; }
    bool gripHighlightActive { get => gripOutline.enabled; }
    bool joystickHighlightActive { get => joystickOutline.enabled; }

    private void Awake()
    {
        controller = GetComponentInParent<SYLERIX_XR_Controller>();
        triggerOutline = triggerButtonObj.GetComponent<Outline>();
        gripOutline = gripButtonObj.GetComponent<Outline>();
        joystickOutline = joystickObj.GetComponent<Outline>();
    }

    private void Start()
    {
        // Starting with all hints off also hides the controller model.
        DisableHighlights();
    }

    private void Update()
    {
        if (triggerHighlightActive && controller.TriggerDown)
        {
            ToggleTriggerHighlight(false);
        }
        if (gripHighlightActive && controller.GripDown)
        {
            ToggleGripHighlight(false);
        }
        // The joystick hint clears only on a forward push.
        if (joystickHighlightActive && controller.GetJoystickForward())
        {
            ToggleJoystickHighlight(false);
        }
    }

    public void ToggleController(bool setActive)
    {
        controllerObj.SetActive(setActive);
    }

    public void ToggleTriggerHighlight(bool highlight)
    {
        triggerOutline.enabled = highlight;
        // The array is edited and then assigned back, because changing the returned array alone
        // does not update the renderer.
        var materials = triggerOutline.GetComponent<MeshRenderer>().materials;
        materials[0] = highlight ? highlightMat : transparentMat;
        triggerOutline.GetComponent<MeshRenderer>().materials = materials;
        ManageControllerVisibility();
    }
    public void ToggleGripHighlight(bool highlight)
    {
        gripOutline.enabled = highlight;
        var materials = gripOutline.GetComponent<MeshRenderer>().materials;
        materials[0] = highlight ? highlightMat : transparentMat;
        gripOutline.GetComponent<MeshRenderer>().materials = materials;
        ManageControllerVisibility();
    }
    public void ToggleJoystickHighlight(bool highlight)
    {
        joystickOutline.enabled = highlight;
        var materials = joystickOutline.GetComponent<MeshRenderer>().materials;
        materials[0] = highlight ? highlightMat : transparentMat;
        joystickOutline.GetComponent<MeshRenderer>().materials = materials;
        ManageControllerVisibility();
    }

    /// <summary>
    /// Recomputes visibility from the three outlines after each toggle. A model shown through
    /// ToggleController is hidden again by the next toggle if no hint is active.
    /// </summary>
    void ManageControllerVisibility()
    {
        bool anyHighlight = triggerHighlightActive || gripHighlightActive || joystickHighlightActive;
        if (anyHighlight)
        {
            controllerObj.SetActive(true);

        }
        else
        {
            controllerObj.SetActive(false);
        }
    }

    public void DisableHighlights()
    {
        ToggleTriggerHighlight(false);
        ToggleGripHighlight(false);
        ToggleJoystickHighlight(false);
    }
}
