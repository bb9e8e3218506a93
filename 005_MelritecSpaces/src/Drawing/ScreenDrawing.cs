/*
 * Lets a board be drawn on from the desktop by chaining three steps. ScreenTouch asks the focus
 * manager to show the board's view, subscribes to its FocusDisabled event and switches the drawer
 * into screen mode. Update then polls the mouse every frame and feeds board hits to the drawer's
 * StartLine, AddPoint and EndLine. OnFocusDisabled undoes the subscription and screen mode
 * wherever the focus ends. Nothing is drawn until ScreenTouch has run, because Update needs
 * FocusCamera to be set.
 */
using Melritec.Spaces.DesktopFocus;
using UnityEngine;

namespace Melritec.Spaces.Drawing
{
    /// <summary>
    /// Drawing on a whiteboard with the mouse: ScreenTouch turns the desktop view to the board
    /// (through the DesktopFocusManager), and while the focus lasts, a held left button draws
    /// with the drawer where the pointer meets the board.
    /// </summary>
    public class ScreenDrawing : MonoBehaviour
    {
        public Drawer drawer;
        [SerializeField] private Board board;
        [Tooltip("Pose the focus camera takes to look at the board (its projection too, if it is a camera).")]
        [SerializeField] private Transform focusView;

        private DesktopFocusManager focusManager;
        private bool isDrawing;

        /// <summary>
        /// The camera the board is seen through while focused; null otherwise.
        /// </summary>
        public Camera FocusCamera { get; private set; }

        private void Awake()
        {
            if (board == null)
            {
                // Without an assigned board, the board of the nearest parent whiteboard is used;
                // if there is none, RaycastBoard never hits.
                WhiteboardController whiteboardController = GetComponentInParent<WhiteboardController>();
                board = whiteboardController != null ? whiteboardController.board : null;
            }
        }

        public void ScreenTouch()
        {
            if (focusManager == null)
            {
                focusManager = FindObjectOfType<DesktopFocusManager>();
            }
            if (focusManager == null)
            {
                Debug.LogWarning("ScreenDrawing: no DesktopFocusManager found, cannot focus the board.", this);
                return;
            }
            focusManager.EnableFocus(focusView != null ? focusView : transform);
            // Removing the handler first keeps it subscribed only once, however often the board is
            // touched; removing a handler that is not subscribed does nothing.
            focusManager.FocusDisabled -= OnFocusDisabled;
            focusManager.FocusDisabled += OnFocusDisabled;
            FocusCamera = focusManager.FocusCamera;
            drawer.ToggleScreenDrawer(true);
        }

        private void OnFocusDisabled()
        {
            // The subscription lasts for one focus only; the next ScreenTouch adds it again.
            focusManager.FocusDisabled -= OnFocusDisabled;
            FocusCamera = null;
            isDrawing = false;
            drawer.ToggleScreenDrawer(false);
        }

        private void OnDestroy()
        {
            if (focusManager != null)
            {
                focusManager.FocusDisabled -= OnFocusDisabled;
            }
        }

        private void Update()
        {
            // Screen mode can also be switched off on the drawer itself, which stops drawing here
            // too.
            if (FocusCamera == null || drawer == null || !drawer.IsScreenDrawer)
            {
                isDrawing = false;
                return;
            }
            // Moving the pointer off the board while the button is held ends the stroke, and
            // coming back onto the board starts a new one.
            if (Input.GetMouseButton(0) && RaycastBoard(out Vector3 point))
            {
                if (!isDrawing)
                {
                    drawer.StartLine(point);
                    isDrawing = true;
                }
                else
                {
                    drawer.AddPoint(point);
                }
            }
            else if (isDrawing)
            {
                drawer.EndLine();
                isDrawing = false;
            }
        }

        private bool RaycastBoard(out Vector3 point)
        {
            point = Vector3.zero;
            if (board == null)
            {
                return false;
            }
            Ray ray = FocusCamera.ScreenPointToRay(Input.mousePosition);
            // Colliders are tried in child order and the first hit wins, not the nearest one; the
            // ray reaches only as far as the far clip plane.
            foreach (Collider collider in board.GetComponentsInChildren<Collider>())
            {
                if (collider.Raycast(ray, out RaycastHit hit, FocusCamera.farClipPlane))
                {
                    point = hit.point;
                    return true;
                }
            }
            return false;
        }
    }
}
