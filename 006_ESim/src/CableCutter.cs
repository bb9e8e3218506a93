/*
 * Implements a cutter that cuts wires either on a trigger press while held or through desktop
 * UseTool. It finds the wire segment nearest the cut position within a radius and asks that wire's
 * dispense controller to cut it there. Grabbing subscribes CheckForAWireToCut to the holding
 * controller's trigger, and releasing unsubscribes it. While the cutter is held, the trigger value
 * also opens and closes the two blade transforms every frame.
 */
using System.Collections.Generic;
using Pritatec;
using Spaces.Common;
using UnityEngine;

[RequireComponent(typeof(Interactable))]
public class CableCutter : MonoBehaviour, ITool
{
    [Space] 
    public List<DrawCable> drawCables = new List<DrawCable>();
        
    [SerializeField] private Transform cutPoint;
    [SerializeField] private Transform cutPartLeft;
    [SerializeField] private Transform cutPartRight;
    /// <summary>
    /// The largest distance from the cut position to a wire that still counts as a hit; it is the
    /// starting value for the search in CheckForAWireToCut.
    /// </summary>
    [SerializeField] private float effectiveCutRadius = .01f;
        
    private const float cutPartTurnAngle = 15f;
    private BaseGrabbable baseGrabbable;
    private MouseTool mouseInteraction;
    private bool justGrabbed = false;
    private bool justUngrabbed = false;
        
    void Awake()
    {
        baseGrabbable = GetComponent<BaseGrabbable>();
        mouseInteraction = GetComponent<MouseTool>();
    }

    private void OnEnable()
    {
        // These subscriptions are paired with the removals in OnDisable, so a disabled cutter
        // leaves no handlers on the grabbable.
        baseGrabbable.OnGrabbed += AddTriggerListener;
        baseGrabbable.OnReleased += RemoveTriggerListener;
    }

    private void OnDisable()
    {
        baseGrabbable.OnGrabbed -= AddTriggerListener;
        baseGrabbable.OnReleased -= RemoveTriggerListener;
    }

    private void AddTriggerListener(SYLERIX_Controller controller, Interactable interactable)
    {
        controller.OnTriggerDown += CheckForAWireToCut;
    }

    private void RemoveTriggerListener(SYLERIX_Controller controller, Interactable interactable)
    {
        controller.OnTriggerDown -= CheckForAWireToCut;
    }

    void Update()
    {
        if(baseGrabbable.IsGrabbed)
        {
            UpdateCutterTransforms(baseGrabbable.interactor.TriggerValue);
        }
    }
    private void UpdateCutterTransforms(float closeAmount)
    {
        // A trigger value of 0 opens each blade 15 degrees and 1 closes both to 0, so 0.4 gives 9
        // degrees. The right blade mirrors the left with a negative angle.
        cutPartLeft.transform.localRotation = Quaternion.Euler(0, (1-closeAmount) * cutPartTurnAngle, 0);
        cutPartRight.transform.localRotation = Quaternion.Euler(0, (1-closeAmount) * -cutPartTurnAngle, 0);
    }

    public void UseTool()
    {
        CheckForAWireToCut();
    }
        
    public void CheckForAWireToCut()
    {
        LineRenderer closestWire = null;
        Vector3 intersectionPoint = Vector3.zero;
        // Starting at the radius means only points no farther away than the radius are accepted.
        // The <= test lets a later segment at the same distance replace an earlier one.
        float closestDistance = effectiveCutRadius;


        foreach (DrawCable drawCable in drawCables)
        {
            LineRenderer currentWire = drawCable.GetComponent<LineRenderer>();

            if (currentWire == null)
            {
                continue;
            }

            Vector3[] wirePositions = new Vector3[currentWire.positionCount];

            currentWire.GetPositions(wirePositions);

            Vector3 interactionPointPosition;
            // When the desktop manager has an active tool, the point hit by the mouse ray is used
            // instead of the cut point transform.
            if (mouseInteraction.DesktopInteractionManager.ActiveTool != null)
                interactionPointPosition = GetComponent<MouseTool>().GetInteractionPoint();
            else
                interactionPointPosition = cutPoint.transform.position;


            // Each pair of consecutive line renderer positions forms one segment, so a line with
            // fewer than two positions yields none.
            for (int i = 0; i < currentWire.positionCount-1; i++)
            {
                Vector3 tempIntersectionPoint = Vector3.zero;

                if (IsClosestPointOnLine(wirePositions[i], wirePositions[i + 1], 
                    interactionPointPosition, ref tempIntersectionPoint))
                {
                    if (Vector3.Distance(tempIntersectionPoint, interactionPointPosition) <= closestDistance)
                    {
                        closestDistance = Vector3.Distance(tempIntersectionPoint, interactionPointPosition);
                        intersectionPoint = tempIntersectionPoint;
                        closestWire = currentWire;
                    }
                }
            }
        }

        if(closestWire != null)
        {
            // Nothing is cut if there is no WireDispenseController on the wire or its parents.
            closestWire.GetComponentInParent<WireDispenseController>()?.CutWire(intersectionPoint);
        }
    }

    /// <summary>
    /// Projects cutPoint onto the segment from l0 to l1 as the cosine of the angle times the
    /// distance, writes that foot point and reports whether it lies on the segment. Example: l0
    /// (0,0,0), l1 (2,0,0) and cutPoint (1,1,0) give 45 degrees, a projection of 1, the point
    /// (1,0,0) and true.
    /// </summary>
    bool IsClosestPointOnLine(Vector3 l0, Vector3 l1, Vector3 cutPoint, ref Vector3 intersectionPoint)
    {
        Vector3 line = (l1 - l0);
        Vector3 intersectionVector = (cutPoint - l0);

        float distance = intersectionVector.magnitude;
        float lineLength = Mathf.Cos(Vector3.Angle(line, intersectionVector)*Mathf.Deg2Rad) * distance;

        intersectionPoint = line.normalized * lineLength + l0;

        if (lineLength >= 0 && lineLength <= line.magnitude)
        {
            return true;
        }

        return false;

    }

    public void FullyCloseTool()
    {
        UpdateCutterTransforms(1);
    }
}
