/*
 * Drives a magnifier. The Zoom button toggles a render-texture overlay, which Update moves beside
 * the cursor or a custom anchor, while FixedUpdate turns this camera toward the same point.
 * SetCustomAnchor pins the target to an object, and FollowCursor returns it to the mouse.
 */
using UnityEngine;

public class ZoomCamera : MonoBehaviour
{
    [SerializeField]
    private float speed = 5;

    private Vector3 newPosition;
    private Quaternion newRotation;

    public bool isActive;

    private GameObject customAnchor;

    [SerializeField]
    private GameObject renderTextureObject;

    private void Start()
    {
        isActive = false;
    }

    private void FixedUpdate()
    {
        if (isActive)
        {
            UpdatePositionAndRotation();
        }
    }

    private void Update()
    {
        if (Input.GetButtonDown("Zoom"))
        {
            SetZoomCamActive(!isActive);
        }

        if (isActive)
        {
            if (customAnchor != null)
            {
                UpdatePosition(Camera.main.WorldToScreenPoint(customAnchor.transform.position));
            }
            else
            {
                UpdatePosition(Input.mousePosition);
            }
        }
    }

    private void UpdatePosition(Vector3 refPosition)
    {
        // The threshold is 80% of screen width. The overlay sits 0.1042 × width to the right of
        // the target, or to its left near the right edge. At 1920 px wide the threshold is 1536 px
        // and the offset is about 200 px.
        if (refPosition.x < Screen.width * 3.2f / 4f)
        {
            Vector2 position = (Vector2)refPosition;
            position.x = position.x + (0.1042f * Screen.width);
            renderTextureObject.transform.position = position;
        }
        else
        {
            Vector2 position = (Vector2)refPosition;
            position.x = position.x - (0.1042f * Screen.width);
            renderTextureObject.transform.position = position;
        }
    }

    public void SetZoomCamActive(bool active)
    {
        isActive = active;
        renderTextureObject.SetActive(active);
    }

    public void SetCustomAnchor(GameObject anchor)
    {
        customAnchor = anchor;
    }

    public void FollowCursor()
    {
        customAnchor = null;
    }

    private void UpdatePositionAndRotation()
    {
        if (customAnchor != null)
        {
            newPosition = Camera.main.WorldToScreenPoint(customAnchor.transform.position);
        }
        else
        {
            newPosition = Input.mousePosition;
        }

        // Projects the screen point 1000 units deep, then aims along that point's direction from
        // the world origin.
        newPosition.z = 1000;
        newPosition = Camera.main.ScreenToWorldPoint(newPosition);

        newRotation = Quaternion.LookRotation(newPosition.normalized, transform.up);

        // The Lerp factor Time.deltaTime × speed eases the turn over several steps; roll is then
        // zeroed so the view stays level.
        transform.rotation = Quaternion.Lerp(transform.rotation, newRotation, Time.deltaTime * speed);
        transform.eulerAngles = new Vector3(transform.eulerAngles.x, transform.eulerAngles.y, 0);
    }
}
