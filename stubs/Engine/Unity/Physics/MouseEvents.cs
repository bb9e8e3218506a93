// Stand-in for Unity's OnMouse messages: each frame a ray from the main camera through the mouse picks the collider under it,
// whose object gets OnMouseEnter/Over/Exit, and OnMouseDown/Drag/Up/UpAsButton for the left button.
namespace UnityEngine
{
    internal static class MouseEvents
    {
        static GameObject over, pressed;

        internal static void Init()
        {
            _ = EngineInput.mousePosition; // the input of the frame is begun first
            Engine.EarlyUpdate += Update;
            Engine.Resetting += () => over = pressed = null;
        }

        static void Update()
        {
            var cam = Camera.main;
            GameObject hit = null;
            if (cam != null && Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition), out var h, cam.farClipPlane, cam.cullingMask & Physics.DefaultRaycastLayers))
                hit = h.collider.gameObject;
            if (hit != over)
            {
                Send(over, "OnMouseExit");
                over = hit;
                Send(over, "OnMouseEnter");
            }
            Send(over, "OnMouseOver");
            if (Input.GetMouseButtonDown(0)) { pressed = over; Send(pressed, "OnMouseDown"); }
            else if (Input.GetMouseButton(0)) Send(pressed, "OnMouseDrag");
            if (Input.GetMouseButtonUp(0) && pressed != null)
            {
                var was = pressed;
                pressed = null;
                Send(was, "OnMouseUp");
                if (was == over) Send(was, "OnMouseUpAsButton");
            }
        }

        static void Send(GameObject go, string message)
        {
            if (go == null) return;
            foreach (var mb in go.GetComponents<MonoBehaviour>())
                if (mb.isActiveAndEnabled) Messages.Call(mb, message);
        }
    }
}
