using UnityEngine;
using UnityEngine.UI;


public class MenueController : MonoBehaviour
{
    [SerializeField]
    private GameObject mainMenue;

    [SerializeField]
    private ZoomCamera zoomController;

    bool isZoomActive;

    // Start is called before the first frame update
    public void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ToggleMainMenue();
        }
    }
    
    public void CloseMainMenue()
    {
        if (zoomController != null)
        {
            // Restores the zoom state saved when the menu was opened.
            zoomController.SetZoomCamActive(isZoomActive);
        }
        mainMenue.SetActive(false);
    }

    public void ToggleMainMenue()
    {        
        mainMenue.SetActive(!mainMenue.activeSelf);
        if (zoomController == null)
            return;
        // On opening, the current zoom state is saved and zoom is switched off. On closing, the
        // saved state is restored.
        if (mainMenue.activeSelf == true)
        {
            // Override to give correct state, after toggling on the main menu.
            isZoomActive = zoomController.isActive;
            zoomController.SetZoomCamActive(false);
            return;
        }
        zoomController.SetZoomCamActive(isZoomActive);
    }
}
