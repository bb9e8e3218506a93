/*
 * Holds at most one active mouse tool, uses it on left click, and shows the return-tool button for
 * the current scene type while a tool is held. SetActiveTool resets the old tool before taking a
 * new one. ResetTool and ResetCursor both clear the tool and hide the button; they differ in which
 * MouseTool call they make.
 */
using UnityEngine;
using Pritatec;

public class DesktopInteractionManager : MonoBehaviour
{
    MouseTool activeTool = null;
    bool justPickedUp = false;

    [SerializeField] private SpacesPortHelper _spacesPortHelper;
    [SerializeField] private GameObject _standaloneReturnToolButton;
    [SerializeField] private GameObject _spacesReturnToolButton;

    public MouseTool ActiveTool { get => activeTool; private set => activeTool = value; }

    public GameObject ReturnToolButton
    {
        get
        {
            if (!_spacesPortHelper.IsSpacesScene)
                return _standaloneReturnToolButton;
            else
                return _spacesReturnToolButton;
        }
    }

    private void Update()
    {
        if (ActiveTool == null)
        {
            justPickedUp = false;
            return;
        }

        // justPickedUp skips the frame in which the tool was set, so the click that picked it up
        // does not also use it. The flag clears after one Update.
        if (Input.GetMouseButtonDown(0) && !justPickedUp)
        {
            ((ITool)ActiveTool.GetComponent(typeof(ITool))).UseTool();
        }
        justPickedUp = false;
    }



    public void SetActiveTool(MouseTool tool)
    {
        // Selecting the tool that is already held does nothing; passing null puts the current tool
        // back.
        if (ActiveTool == tool)
            return;

        if (tool == null)
        {
            ResetTool();
            return;
        }

        if (ActiveTool != null)
            ResetTool();

        ActiveTool = tool;
        justPickedUp = true;

        if (activeTool != null)
        {
            ReturnToolButton.SetActive(true);
        }
    }

    public void ResetTool()
    {
        Debug.Log("What is happening?" + ActiveTool, ActiveTool);
        if (ActiveTool == null)
            return;
        Debug.Log("Manager Reset " + ActiveTool.name);
        ActiveTool.ReturnTool();
        ((ITool)ActiveTool.GetComponent(typeof(ITool))).FullyCloseTool();
        ActiveTool = null;
        ReturnToolButton.SetActive(false);
    }

    public void ResetCursor()
    {
        if (ActiveTool == null)
            return;
        ActiveTool.ResetCursor();
        ((ITool)ActiveTool.GetComponent(typeof(ITool))).FullyCloseTool();
        ActiveTool = null;
        ReturnToolButton.SetActive(false);
    }
}
