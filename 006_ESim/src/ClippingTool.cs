/*
 * Implements a clipping tool that clips either on the holding controller's trigger press or
 * through desktop UseTool, switching its clipping point object on for each clip. Grab and release
 * add and remove the trigger handler, and Update bends both handles from the trigger value.
 * LateUpdate switches the clipping point off again once the frame it was activated in has passed,
 * or at once when the tool is not held.
 */
using Pritatec;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(Interactable))]
public class ClippingTool : MonoBehaviour, ITool
{
    [SerializeField] private GameObject clippingPoint;
    [SerializeField] private Transform leftHandle;
    [SerializeField] private Transform rightHandle;
    
    private const float handleTurnAngle = 15f;
    private BaseGrabbable baseGrabbable;
    public UnityEvent OnClipWire;

    /// <summary>
    /// Rest rotations captured in Awake; the handle angles are applied on top of them rather than
    /// replacing them.
    /// </summary>
    Quaternion defaultRotLeft = Quaternion.identity;
    Quaternion defaultRotRight = Quaternion.identity;
    private bool justClipped;

    private void Awake()
    {
        baseGrabbable = GetComponent<BaseGrabbable>();

        defaultRotLeft = leftHandle.transform.localRotation;
        defaultRotRight = rightHandle.transform.localRotation;

        justClipped = false;
    }
    
    private void OnEnable()
    {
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
        controller.OnTriggerDown += ClipWire;
    }
    
    private void RemoveTriggerListener(SYLERIX_Controller controller, Interactable interactable)
    {
        controller.OnTriggerDown -= ClipWire;
    }
    
    void Update()
    {
        if (baseGrabbable.IsGrabbed)
        {
            UpdateHandeTransform(baseGrabbable.interactor.TriggerValue);
        }
    }
    
    private void LateUpdate()
    {
        if (baseGrabbable.IsGrabbed)
        {
            if (!justClipped && clippingPoint.activeSelf)
                clippingPoint.SetActive(false);
        }
        else
        {
            clippingPoint.SetActive(false);
        }
        
        justClipped = false;
    }
    
    private void UpdateHandeTransform(float closeAmount)
    {
        // A trigger value of 0 turns each handle 15 degrees about Z from its rest rotation, and 1
        // returns it to rest.
        leftHandle.transform.localRotation = defaultRotLeft * Quaternion.Euler(0, 0 , (1-closeAmount) * handleTurnAngle);
        rightHandle.transform.localRotation = defaultRotRight * Quaternion.Euler(0, 0 , (1-closeAmount) * handleTurnAngle);
    }
    
    public void ClipWire()
    {
        // The point is activated before the event is raised, so listeners see it already active.
        clippingPoint.SetActive(true);
        OnClipWire?.Invoke();
        justClipped = true;
    }

    public void UseTool()
    {
        ClipWire();
        // Besides clipping, desktop use hands the collider under the mouse to the clipping point's
        // ChangeWireEnd.
        clippingPoint.GetComponent<ChangeWireEnd>().DoChangeWireEnd(GetComponent<MouseTool>().GetInteractedCollider());
    }
    
    public void FullyCloseTool()
    {
        UpdateHandeTransform(1);
    }
}
