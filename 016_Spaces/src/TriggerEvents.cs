/*
 * Raises UnityEvents when another collider enters or leaves this trigger and passes the filter
 * chosen by compare: a specific object, an exact name, an Identification tag or a Unity tag.
 * Listeners receive the matching GameObject. With TAG this is the object carrying the
 * Identification component, which may be the rigidbody's object rather than the collider's.
 * OnTriggerExit repeats OnTriggerEnter's filter case by case, so a change to one needs the same
 * change in the other.
 */
using UnityEngine;
using UnityEngine.Events;
using Pritatec;

public class TriggerEvents : MonoBehaviour
{
    /// <summary>
    /// GAMEOBJECT = Triggers for the referenced gameObject instance.<br></br>
    /// NAME = Triggers for gameObjects with the same name as the referenced gameObject.<br></br>
    /// TAG = Triggers for gameObjects with the same idTag on their Identification component.
    /// </summary>
    public enum CompareMethod { GAMEOBJECT, NAME, TAG, GAMEOBJECT_TAG }

    /// <summary>
    /// Read only by GAMEOBJECT, which compares by instance, not by name.
    /// </summary>
    [SerializeField] GameObject GameobjectToEnter;
    /// <summary>
    /// Read only by NAME, compared exactly with the entering object's name.
    /// </summary>
    [SerializeField] string triggerName = "";
    /// <summary>
    /// Read only by GAMEOBJECT_TAG, through CompareTag.
    /// </summary>
    [SerializeField] string gameObjectTag = "";
    /// <summary>
    /// Read only by TAG, compared with the ID of the Identification component that is found.
    /// </summary>
    [SerializeField] IdentificationTag idTag;

    [Tooltip("GAMEOBJECT = Triggers for the referenced gameObject instance.\nNAME = Triggers for gameObjects with the same name as the referenced gameObject.\nTAG = Triggers for gameObjects with the same idTag on their Identification component.")]
    [SerializeField] CompareMethod compare;

    [Space]
    [Tooltip("Fires Debug.Logs for event calls when checked.")]
    [SerializeField] bool logEvents;

    [Space]
    public TriggerEvent OnTriggerEnterEvent;
    public TriggerEvent OnTriggerExitEvent;

    public TriggerEvent OnTriggerStayEvent;

    private void OnTriggerEnter(Collider other)
    {
        switch (compare)
        {
            case CompareMethod.GAMEOBJECT:
                if (other.gameObject == GameobjectToEnter)
                {
                    if (logEvents) Debug.Log("Invoke on TriggerEnter for GameObject " + other.gameObject.name + ".");
                    OnTriggerEnterEvent.Invoke(other.gameObject);
                }
                break;
            case CompareMethod.NAME:
                // Matches against triggerName, not against GameobjectToEnter's name.
                if (other.gameObject.name == triggerName)
                {
                    if (logEvents) Debug.Log("Invoke on TriggerEnter for gameObject of name " + other.gameObject.name + ".");
                    OnTriggerEnterEvent.Invoke(other.gameObject);
                }
                break;
            case CompareMethod.TAG:
                // Looks on the collider's own object first, then on its attached rigidbody's
                // object, so child colliders of an identified rigidbody still match.
                Identification id = other.gameObject.GetComponent<Identification>();
                if (id == null && other.attachedRigidbody != null)
                {
                    id = other.attachedRigidbody.GetComponent<Identification>();
                }

                if (id != null && id.ID == idTag)
                {
                    if (logEvents) Debug.Log("Invoke on TriggerEnter for gameObject " + id.gameObject.name + " with tag " + id.ID + ".");
                    // Passes the Identification's object, which is not necessarily the collider's.
                    OnTriggerEnterEvent.Invoke(id.gameObject);
                }
                break;
            case CompareMethod.GAMEOBJECT_TAG:
                // CompareTag checks the Unity tag, which is separate from the Identification tag
                // used by TAG.
                if (other.gameObject.CompareTag(gameObjectTag))
                {
                    if (logEvents) Debug.Log("Invoke on TriggerEnter for gameObject " + other.gameObject.name + " with tag " + other.gameObject.tag + ".");
                    OnTriggerEnterEvent.Invoke(other.gameObject);
                }

                break;
        }
    }

    /// <summary>
    /// Applies the same filters as OnTriggerEnter but invokes OnTriggerExitEvent.
    /// </summary>
    private void OnTriggerExit(Collider other)
    {
        switch (compare)
        {
            case CompareMethod.GAMEOBJECT:
                if (other.gameObject == GameobjectToEnter)
                {
                    if (logEvents) Debug.Log("Invoke on TriggerExit for GameObject " + other.gameObject.name + ".");
                    OnTriggerExitEvent.Invoke(other.gameObject);
                }
                break;
            case CompareMethod.NAME:
                if (other.gameObject.name == triggerName)
                {
                    if (logEvents) Debug.Log("Invoke on TriggerExit for gameObject of name " + other.gameObject.name + ".");
                    OnTriggerExitEvent.Invoke(other.gameObject);
                }
                break;
            case CompareMethod.TAG:
                Identification id = other.gameObject.GetComponent<Identification>();
                if (id == null && other.attachedRigidbody != null)
                {
                    id = other.attachedRigidbody.GetComponent<Identification>();
                }

                if (id != null && id.ID == idTag)
                {
                    if (logEvents) Debug.Log("Invoke on TriggerExit for gameObject " + id.gameObject.name + " with tag " + id.ID + ".");
                    OnTriggerExitEvent.Invoke(id.gameObject);
                }
                break;
            case CompareMethod.GAMEOBJECT_TAG:
                if (other.gameObject.CompareTag(gameObjectTag))
                {
                    if (logEvents) Debug.Log("Invoke on TriggerExit for gameObject " + other.gameObject.name + " with tag " + other.gameObject.tag + ".");
                    OnTriggerExitEvent.Invoke(other.gameObject);
                }

                break;
        }
    }


    /// <summary>
    /// Serializable subclass, so the inspector can show and wire an event that passes a GameObject.
    /// </summary>
    [System.Serializable]
    public class TriggerEvent :  UnityEvent<GameObject> { }
}
