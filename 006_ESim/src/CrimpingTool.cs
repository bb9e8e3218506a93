/*
 * Implements a crimping tool driven like the clipping tool. Grabbing routes the holding
 * controller's trigger to CrimpWire, and the trigger value feeds the animator's Closed parameter
 * each frame. The crimping point object stays active only until the LateUpdate after a crimp, or
 * is switched off at once when the tool is not held.
 */
using Pritatec;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(BaseGrabbable))]
public class CrimpingTool : MonoBehaviour, ITool
{
    [SerializeField] private GameObject crimpingPoint;
    public UnityEvent crimpWire;

    private Animator ownAnimator;

    private BaseGrabbable baseGrabbable;
    private bool justCrimped;

    private void Awake()
    {
        baseGrabbable = GetComponent<BaseGrabbable>();
        ownAnimator = GetComponent<Animator>();

        justCrimped = false;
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
        controller.OnTriggerDown += CrimpWire;
    }
    
    private void RemoveTriggerListener(SYLERIX_Controller controller, Interactable interactable)
    {
        controller.OnTriggerDown -= CrimpWire;
    }
    
    void Update()
    {
        if (baseGrabbable.IsGrabbed)
        {
            UpdateAnimator(baseGrabbable.interactor.TriggerValue);
        }
    }
    
    private void LateUpdate()
    {
        if (baseGrabbable.IsGrabbed)
        {
            if (!justCrimped && crimpingPoint.activeSelf)
                crimpingPoint.SetActive(false);
        }
        else
        {
            crimpingPoint.SetActive(false);
        }
        
        // Clearing the flag here means the point survives one LateUpdate at most, and the
        // following frame switches it off.
        justCrimped = false;
    }
    
    public void UpdateAnimator(float closeAmount)
    {
        ownAnimator.SetFloat("Closed", closeAmount);
    }
    
    public void CrimpWire()
    {
        crimpingPoint.SetActive(true);
        justCrimped = true;
        crimpWire.Invoke();
    }

    public void UseTool()
    {
        CrimpWire();
        // Desktop use crimps and then passes the collider under the mouse to the crimping point's
        // ChangeWireEnd.
        crimpingPoint.GetComponent<ChangeWireEnd>().DoChangeWireEnd(GetComponent<MouseTool>().GetInteractedCollider());
    }

    public void FullyCloseTool()
    {
        UpdateAnimator(1);
    }
}
