/*
 * Lets the mouse controller pick up a grabbable tool in desktop mode. Picking hides the listed
 * objects, turns off gravity and the tool's colliders, frees the tool from any snap field, makes
 * it the manager's active tool and swaps in a custom cursor. ReturnTool undoes this and sends the
 * tool back to its start position, while ResetCursor undoes it without moving the tool. PickTool
 * unsubscribes itself when a pick happens and ReturnTool subscribes it again, so each pick needs a
 * return before the next one.
 */
using System.Collections;
using System.Collections.Generic;
using Pritatec;
using UnityEngine;


[RequireComponent(typeof(ReturnToStartPosition))]
[RequireComponent(typeof(Grabbable))]
public class MouseTool : MonoBehaviour
{
    [SerializeField] List<GameObject> objectsToDisable;
    private ReturnToStartPosition returnToStart;
    private Rigidbody rigidbody;
    private Snappable snappable;
    private Grabbable grabbable;

    private Collider[] colliders;
    private bool hadGravity;
    public DesktopInteractionManager DesktopInteractionManager;

    [SerializeField] private Texture2D customCursor;
    [SerializeField] private Vector2 customCursorHotspot;
    private Coroutine preventControllerReleaseCoroutine;

    // Start is called before the first frame update
    private void Start()
    {
        returnToStart = GetComponent<ReturnToStartPosition>();
        rigidbody = GetComponent<Rigidbody>();
        snappable = GetComponent<Snappable>();
        grabbable = GetComponent<Grabbable>();
        grabbable.OnGrabbed += PickTool;
        colliders = GetComponents<Collider>();

        // With a zero hotspot, the top-left corner of the cursor texture marks the pointer
        // position.
        customCursorHotspot = Vector2.zero;
    }
    
    private void OnDestroy()
    {
        Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    public Vector3 GetInteractionPoint()
    {
        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
        if(Physics.Raycast(ray, out RaycastHit hit))
        {
            return hit.point;
        }
        // When the ray hits nothing, the world origin is returned.
        return Vector2.zero;
    }

    public Collider GetInteractedCollider()
    {
        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
        if(Physics.Raycast(ray, out RaycastHit hit))
        {
            return hit.collider;
        }
        return null;
    }

    public void PickTool(SYLERIX_Controller swxc, Interactable c)
    {
        SYLERIX_Mouse_Controller sylerix = swxc as SYLERIX_Mouse_Controller;
        // A grab by any other controller type leaves the tool untouched.
        if(sylerix == null)
        {
            return;
        }

        foreach(GameObject go in objectsToDisable)
        {
            go.SetActive(false);
        }

        hadGravity = rigidbody.useGravity;
        rigidbody.useGravity = false;

        foreach(Collider collider in colliders)
        {
            collider.enabled = false;
        }

        if(snappable != null && snappable.CurrentSnapField != null)
        {
            if(preventControllerReleaseCoroutine != null)
            {
                StopCoroutine(preventControllerReleaseCoroutine);
            }
            // The coroutine runs up to its first yield right away, so it reads CurrentSnapField
            // before ExtReleaseObject releases the tool.
            preventControllerReleaseCoroutine = StartCoroutine(PreventControllerRelease(sylerix));
            snappable.CurrentSnapField.ExtReleaseObject();
        }

        DesktopInteractionManager.SetActiveTool(this);
        grabbable.OnGrabbed -= PickTool;

        Cursor.SetCursor(customCursor, customCursorHotspot, CursorMode.ForceSoftware);
    }

    public void ReturnTool()
    {
        foreach(GameObject go in objectsToDisable)
        {
            go.SetActive(true);
        }

        rigidbody.useGravity = hadGravity;
        returnToStart.ReturnToStart();

        foreach(Collider collider in colliders)
        {
            collider.enabled = true;
        }

        grabbable.OnGrabbed += PickTool;

        Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    public void ResetCursor()
    {
        foreach (GameObject go in objectsToDisable)
        {
            go.SetActive(true);
        }

        // Unlike ReturnTool, this leaves the tool where it is and does not subscribe PickTool
        // again.
        rigidbody.useGravity = hadGravity;

        foreach (Collider collider in colliders)
        {
            collider.enabled = true;
        }

        Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);

        Debug.Log("Reset Cursor for Tool " + this.name);
    }

    /// <summary>
    /// Detaches the tool from the mouse controller while the snap field still holds it. If the
    /// trigger was let go during that time, it reattaches the tool and releases it, so that release
    /// is not lost.
    /// </summary>
    IEnumerator PreventControllerRelease(SYLERIX_Mouse_Controller swxc)
    {
        swxc.grabbedBaseGrabbable = null;
        bool catchMouseUpFlag = false;
        SnapField snapField = snappable.CurrentSnapField;
        while(snapField.snappedObject !=null)
        {
            if(swxc.TriggerUp)
            {
                catchMouseUpFlag = true;
            }

            yield return null;
        }

        if(catchMouseUpFlag)
        {
            swxc.grabbedBaseGrabbable = grabbable;
            swxc.Release();
        }
    }
}
