/*
 * Lets a desktop user wire screw terminals with the mouse. Each frame a ray from the cursor finds
 * the SnapField_Wire under it and highlights its screw. A press, drag and release between two
 * different fields spawns a cable prefab, snaps its two child ends onto them and screws them down.
 * During the drag a cubic Bézier preview is drawn in a LineRenderer, and toggles pick the cable
 * colour. Hover must run before input handling and drawing in each frame, because both read the
 * field it picks.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Pritatec;
using TMPro;

public class DesktopCabelingManager : MonoBehaviour
{
    [SerializeField] private SpacesPortHelper SpacesPortHelper;
    [SerializeField] private CableManager CableManager;
    public UnityEngine.UI.Toggle darkBlue;
    public UnityEngine.UI.Toggle lightBlue;
    public UnityEngine.UI.Toggle black;
    public UnityEngine.UI.Toggle yellowGreen;

    [SerializeField] private FinishedCableDispenser cableDispenser;

    /// <summary>
    /// Field under the cursor that is free to take a cable end; null when nothing valid is hovered.
    /// </summary>
    public SnapField_Wire currentHitSnapField;
    /// <summary>
    /// Field where the left button went down; set only during a drag, and DrawLine shows the
    /// preview only then.
    /// </summary>
    public SnapField_Wire firstHitSnapField;
    public SnapField_Wire secondHitSnapField;
    /// <summary>
    /// Screw highlight that is currently marked, kept so it can be unmarked when the hover moves
    /// away.
    /// </summary>
    HighlightController currentHighlightController;

    [SerializeField] private GameObject UI_CableSelection;

    [SerializeField] private LineRenderer lineRenderer;
    [SerializeField] private Material yellowGreenLineRndrMat;

    /// <summary>
    /// Prefab spawned when a drag completes; chosen by SetCurrentColor from the dispenser.
    /// </summary>
    private GameObject cablePrefab;

    [SerializeField] private Color removalModeActiveButtonColor;
    [SerializeField] private Color defaultButtonColor;
    [SerializeField] private Color removalModeActiveLabelColor;
    [SerializeField] private Image removalModeButton;
    [SerializeField] private TMP_Text removalModeLabel;
    [SerializeField] private UnityEngine.UI.Toggle removalModeToggle;


    /// <summary>
    /// One cached delegate shared by all four toggles, so RemoveListener finds the same instance
    /// that AddListener registered.
    /// </summary>
    private UnityAction<bool> action;

    private bool removalModeEnabled = false;

    public bool RemovalModeEnabled { get => removalModeEnabled; }

    private void Awake()
    {
        SetupReferences();

        action = delegate { SetCurrentColor(); };
    }

    private void OnEnable()
    {
        UI_CableSelection.SetActive(true);

        // Removing first keeps a repeated enable from adding the listener twice, which would run
        // SetCurrentColor twice per toggle change.
        darkBlue.onValueChanged.RemoveListener(action);
        lightBlue.onValueChanged.RemoveListener(action);
        black.onValueChanged.RemoveListener(action);
        yellowGreen.onValueChanged.RemoveListener(action);

        darkBlue.onValueChanged.AddListener(action);
        lightBlue.onValueChanged.AddListener(action);
        black.onValueChanged.AddListener(action);
        yellowGreen.onValueChanged.AddListener(action);
    }

    private void OnDisable()
    {
        darkBlue.onValueChanged.RemoveListener(action);
        lightBlue.onValueChanged.RemoveListener(action);
        black.onValueChanged.RemoveListener(action);
        yellowGreen.onValueChanged.RemoveListener(action);

        // Unity's null check also catches a panel already destroyed during teardown.
        if (UI_CableSelection != null)
        {
            UI_CableSelection.SetActive(false);
        }
    }

    void Start()
    {
        // Sets the line material and prefab from the starting toggle state, so a drag works before
        // any toggle is touched.
        SetCurrentColor();
    }

    private void Update()
    {
        CheckInput();
    }

    private void SetupReferences()
    {
        // The true argument includes inactive objects, so every CableMeshHandler and
        // DesktopCableRemover found here gets this manager.
        foreach (CableMeshHandler cableMeshHandler in FindObjectsOfType<CableMeshHandler>(true))
        {
            cableMeshHandler.DesktopCabelingManager = this;
        }

        foreach (DesktopCableRemover desktopCableRemover in FindObjectsOfType<DesktopCableRemover>(true))
        {
            desktopCableRemover.DesktopCabelingManager = this;
        }
    }

    /// <summary>
    /// The first toggle that is on wins, in the order dark blue, light blue, black, yellow-green;
    /// if none is on, the previous material and prefab stay.
    /// </summary>
    void SetCurrentColor()
    {
        if (darkBlue.isOn)
        {
            lineRenderer.material = CableManager.DarkBlueCable;
            cablePrefab = cableDispenser.darkBlueCablePrefab;
        }
        else if (lightBlue.isOn)
        {
            lineRenderer.material = CableManager.LightBlueCable;
            cablePrefab = cableDispenser.lightBlueCablePrefab;
        }
        else if (black.isOn)
        {
            lineRenderer.material = CableManager.BlackCable;
            cablePrefab = cableDispenser.blackCablePrefab;
        }
        else if (yellowGreen.isOn)
        {
            lineRenderer.material = yellowGreenLineRndrMat;
            cablePrefab = cableDispenser.yellowGreenCablePrefab;
        }
    }

    void CheckInput()
    {
        Vector3 mousePosition = Input.mousePosition;
        Ray ray = Camera.main.ScreenPointToRay(mousePosition);

        // Each layer index becomes one bit, for example layer 0 gives 1 << 0 = 1; OR-ing the three
        // bits limits the ray to these layers.
        int layerMask = (1 << LayerMask.NameToLayer("Default")) |
                        (1 << LayerMask.NameToLayer("Custom Content 1")) |
                        (1 << LayerMask.NameToLayer("Static World"));

        // HoverCheck sets currentHitSnapField, which InputCheck and DrawLine both read in this
        // same frame.
        RaycastHit hit = HoverCheck(ray, layerMask);

        InputCheck();

        DrawLine(mousePosition, hit);
    }

    RaycastHit HoverCheck(Ray ray, int layerMask)
    {
        // The ray reaches at most 20 units.
        if (Physics.Raycast(ray, out RaycastHit hit, 20, layerMask))
        {
            if (hit.collider.TryGetComponent<SnapField_Wire>(out SnapField_Wire snapfield))
            {
                // An occupied field that shares its screw with another field passes the hover to
                // that partner, so a second cable end can go on the same screw.
                if (snapfield.snappedObject != null && snapfield.sameScrewSnapField != null)
                {
                    snapfield = snapfield.sameScrewSnapField;
                }
                NewHitSnapFieldHoverEvaluation(snapfield);
            }
            else if (hit.collider.gameObject.layer == LayerMask.NameToLayer("Custom Content 1"))
            {
                snapfield = null;

                Collider[] hitColliders = Physics.OverlapSphere(hit.point, 0.02f, 1 << LayerMask.NameToLayer("Default"));
                List<SnapField_Wire> snapfields = new List<SnapField_Wire>();

                for (int i = 0; i < hitColliders.Length; i++)
                {
                    SnapField_Wire comp = hitColliders[i].GetComponent<SnapField_Wire>();
                    if (comp != null && comp != this)
                    {
                        snapfields.Add(comp);
                    }
                }

                if (snapfields.Count > 0)
                {
                    if (snapfields[0].snappedObject != null && snapfields[0].sameScrewSnapField != null)
                    {
                        snapfield = snapfields[0].sameScrewSnapField;
                    }
                    else
                    {
                        snapfield = snapfields[0];
                    }

                    // Starts from the first field found; each field closer than the stored
                    // distance replaces the choice, or its same-screw partner does when that field
                    // is occupied.
                    float dist = Vector3.Distance(hit.point, snapfields[0].transform.position);
                    foreach (SnapField_Wire field in snapfields)
                    {
                        float temp = Vector3.Distance(hit.point, field.transform.position);

                        if (temp < dist)
                        {
                            if (field.snappedObject != null && field.sameScrewSnapField != null)
                            {
                                snapfield = field.sameScrewSnapField;
                            }
                            else
                            {
                                snapfield = field;
                                dist = temp;
                            }
                        }
                    }

                    NewHitSnapFieldHoverEvaluation(snapfield);
                }
            }

            // Clears the hover when the hit collider was neither a snap field nor close to one.
            if (snapfield == null)
            {
                currentHitSnapField = null;
            }
        }
        else
        {
            currentHitSnapField = null;
        }
        // Removes the screw highlight as soon as no valid field is hovered.
        if (currentHitSnapField == null && currentHighlightController != null)
        {
            UnmarkHighlightController();
        }
        return hit;
    }

    void UnmarkHighlightController()
    {
        currentHighlightController.UnmarkObject();
        currentHighlightController = null;
    }

    /// <summary>
    /// Accepts a new hover target only if it differs from the current one and is not locked. An
    /// empty field becomes current and its screw is marked, while an occupied one clears the hover.
    /// Hovering the same field again changes nothing, and a locked field clears the hover.
    /// </summary>
    void NewHitSnapFieldHoverEvaluation(SnapField_Wire newHitSnapField)
    {
        if (currentHitSnapField != newHitSnapField && !newHitSnapField.IsLocked)
        {
            if (newHitSnapField.point == null)
            {
                Debug.LogError("SnapField_wire.point is null on " + newHitSnapField.name + ". " + "Please reference it.");
            }
            else if (newHitSnapField.point.screw == null)
            {
                Debug.LogError("WireScrewedPoint.screw is null on " + newHitSnapField.point.name + ". " + "Please reference it.");
            }

            // The highlight lives on the screw the field points to; moving to a field on a
            // different screw unmarks the old one first.
            HighlightController highlightController = newHitSnapField.point.screw.GetComponent<HighlightController>();

            if (currentHighlightController != null && currentHighlightController != highlightController)
            {
                UnmarkHighlightController();
            }

            if (newHitSnapField.snappedObject == null)
            {
                currentHitSnapField = newHitSnapField;
                currentHighlightController = highlightController;
                currentHighlightController.MarkObject();
            }
            else
            {
                currentHitSnapField = null;
            }
        }
        else if (newHitSnapField.IsLocked)
        {
            currentHitSnapField = null;
        }
    }

    void InputCheck()
    {
        // A press on a valid field starts a drag and also turns removal mode off, so placing and
        // removing never run together.
        if (currentHitSnapField != null && Input.GetMouseButtonDown(0))
        {
            if (removalModeEnabled)
            {
                ToggleRemovalMode();
            }

            firstHitSnapField = currentHitSnapField;
        }

        // A release completes the drag only over a valid field other than the start one. Either
        // way the drag state is reset afterwards, so releasing over empty space cancels.
        if (Input.GetMouseButtonUp(0))
        {
            if (currentHitSnapField != null && firstHitSnapField != null)
            {
                secondHitSnapField = currentHitSnapField;

                if (firstHitSnapField != secondHitSnapField)
                {
                    // Children 0 and 1 of the cable prefab are its two ends; each is moved to one
                    // field's position and then snapped to that field.
                    GameObject cable = Instantiate(cablePrefab, firstHitSnapField.transform.position, Quaternion.identity);
                    cable.transform.GetChild(0).transform.position = firstHitSnapField.transform.position;
                    cable.transform.GetChild(1).transform.position = secondHitSnapField.transform.position;
                    cable.SetActive(true);
                    firstHitSnapField.ExtSnapObject(cable.transform.GetChild(0).GetComponent<Snappable>());
                    secondHitSnapField.ExtSnapObject(cable.transform.GetChild(1).GetComponent<Snappable>());

                    // Runs while the first and second fields are still set, because TightenScrews
                    // reads them.
                    TightenScrews();

                    if (currentHighlightController != null)
                    {
                        UnmarkHighlightController();
                    }
                    // Clearing the hover makes the next frame re-evaluate the field, which is now
                    // occupied.
                    currentHitSnapField = null;
                }
            }
            firstHitSnapField = null;
            secondHitSnapField = null;
        }
    }

    /// <summary>
    /// Flips the flag and recolours the button and label. SetIsOnWithoutNotify updates the toggle
    /// without firing its onValueChanged listeners again.
    /// </summary>
    public void ToggleRemovalMode()
    {
        removalModeEnabled = !removalModeEnabled;

        if (removalModeEnabled)
        {
            removalModeButton.color = removalModeActiveButtonColor;
            removalModeLabel.color = removalModeActiveLabelColor;
            removalModeToggle.SetIsOnWithoutNotify(true);
        }
        else
        {
            removalModeButton.color = defaultButtonColor;
            removalModeLabel.color = removalModeActiveButtonColor;
            removalModeToggle.SetIsOnWithoutNotify(false);
        }
    }

    /// <summary>
    /// Handles each end's field whose screw is still loose. A field without a same-screw partner is
    /// screwed down at once, and a shared screw is turned only when both of its fields hold an
    /// object. Otherwise the cable end is made non-interactable, except on
    /// isBedienkastenWireSnapfield fields or in VR mode.
    /// </summary>
    private void TightenScrews()
    {
        if (firstHitSnapField != null && !firstHitSnapField.point.screw.IsTightlyScrewed)
        {
            if (firstHitSnapField.sameScrewSnapField == null)
            {
                firstHitSnapField.point.screw.AutoRotateScrew();
            }
            else if (firstHitSnapField.sameScrewSnapField.snappedObject != null && firstHitSnapField.snappedObject != null)
            {
                firstHitSnapField.point.screw.AutoRotateScrew();
            }
            else
            {
                if(!firstHitSnapField.isBedienkastenWireSnapfield &&!SpacesPortHelper.IsVRModeActive())
                    firstHitSnapField.snappedObject.IsInteractable = false;
            }
        }
        if (secondHitSnapField != null && !secondHitSnapField.point.screw.IsTightlyScrewed)
        {
            if (secondHitSnapField.sameScrewSnapField == null)
            {
                secondHitSnapField.point.screw.AutoRotateScrew();
            }
            else if (secondHitSnapField.sameScrewSnapField.snappedObject != null && secondHitSnapField.snappedObject != null)
            {
                secondHitSnapField.point.screw.AutoRotateScrew();
            }
            else
            {
                if(!secondHitSnapField.isBedienkastenWireSnapfield&&!SpacesPortHelper.IsVRModeActive())
                    secondHitSnapField.snappedObject.IsInteractable = false;
            }
        }
    }

    /// <summary>
    /// The curve starts at the first field and ends at the hovered field, or at a world point under
    /// the cursor if none is hovered.
    /// </summary>
    void DrawLine(Vector3 mousePosition, RaycastHit hit)
    {
        if (firstHitSnapField == null)
        {
            lineRenderer.enabled = false;
            return;
        }

        lineRenderer.enabled = true;

        Vector3 P0 = firstHitSnapField.transform.position;
        Vector3 P3;

        if (currentHitSnapField != null)
        {
            P3 = currentHitSnapField.transform.position;
        }
        else
        {
            // Screen depth is set just short of the ray hit distance, so the end point sits
            // slightly in front of the surface under the cursor.
            mousePosition.z = hit.distance - 0.1f;
            P3 = Camera.main.ScreenToWorldPoint(mousePosition);
        }

        // The inner control points sit at a quarter and three quarters of the way; P1 is pushed
        // 0.1 against the start field's up axis so the cable sags from its terminal.
        Vector3 P1 = P0 + ((P3 - P0) * 0.25f);
        P1 -= (firstHitSnapField.transform.up * 0.1f);

        Vector3 P2 = Vector3.zero;

        if (currentHitSnapField != null)
        {
            P2 = P0 + ((P3 - P0) * 0.75f);
            P2 -= (currentHitSnapField.transform.up * 0.1f);
        }
        else
        {
            // Away from a field, P2's vertical offset follows the cursor's screen height: 0.2 down
            // at the bottom edge, none in the middle, 0.2 up at the top.
            float screenPercentage = Mathf.Clamp01(mousePosition.y / Screen.height);
            Vector3 maxOffset = Vector3.up * 0.2f;
            Vector3 offsetVector = Vector3.Lerp(Vector3.down * 0.2f, maxOffset, screenPercentage);
            P2 = P0 + ((P3 - P0) * 0.75f);
            P2 += offsetVector;
        }


        // With 40 samples, t runs from 0 at i = 0 to exactly 1 at i = 39, so the line meets both
        // end points.
        int numCurvePoints = 40;
        lineRenderer.positionCount = numCurvePoints;

        for (int i = 0; i < numCurvePoints; i++)
        {
            float t = i / (float)(numCurvePoints - 1);

            Vector3 point = CalculateBezierPoint(t, P0, P1, P2, P3);

            lineRenderer.SetPosition(i, point);
        }
    }

    /// <summary>
    /// Cubic Bézier in Bernstein form; the weights (1−t)³, 3(1−t)²t, 3(1−t)t² and t³ always sum to
    /// 1. At t = 0.5 they are 0.125, 0.375, 0.375 and 0.125.
    /// </summary>
    Vector3 CalculateBezierPoint(float t, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        float oneMinusT = 1f - t;
        float tSquared = t * t;
        float oneMinusTSquared = oneMinusT * oneMinusT;
        float oneMinusTCubed = oneMinusTSquared * oneMinusT;
        float tCubed = tSquared * t;

        return (oneMinusTCubed * p0) + (3f * oneMinusTSquared * t * p1)
            + (3f * oneMinusT * tSquared * p2) + (tCubed * p3);
    }
}
