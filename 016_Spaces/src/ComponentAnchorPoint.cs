/*
 * Pairs anchor points between components. When another anchor's trigger overlaps this one and that
 * anchor's connectable tag equals this anchor's own component tag, the other anchor is remembered.
 * It is forgotten when that same anchor leaves. TryConnectComponent then hands its world pose to
 * SnapToGrid for alignment.
 */
using Pritatec;
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class ComponentAnchorPoint : MonoBehaviour
{
    [SerializeField] IdentificationTag belongingComponentTag;
    [SerializeField] IdentificationTag canConnectWithComponentTag;

    /// <summary>
    /// Holds the last matching anchor in range. A later matching arrival replaces it, and only the
    /// exit of this exact anchor clears it.
    /// </summary>
    ComponentAnchorPoint otherAnchorPoint;

    private void OnTriggerEnter(Collider other)
    {
        ComponentAnchorPoint cap = other.gameObject.GetComponent<ComponentAnchorPoint>();

        if (cap != null)
        {
            if (cap.GetPossibleConnectingType() == belongingComponentTag)
            {
                otherAnchorPoint = cap;
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        ComponentAnchorPoint cap = other.gameObject.GetComponent<ComponentAnchorPoint>();

        if (cap != null)
        {
            if (cap == otherAnchorPoint)
            {
                otherAnchorPoint = null;
            }
        }
    }

    /// <summary>
    /// Returns true with the partner's world position and rotation, or false with Pose.identity
    /// when no partner is in range.
    /// </summary>
    public bool TryConnectComponent(out Pose connectPose)
    {
        if (otherAnchorPoint != null)
        {
            Debug.Log("KONNEKTIERE " + gameObject.name + " (" + belongingComponentTag + ") MIT " + otherAnchorPoint.name + " (" + otherAnchorPoint.GetBelongingComponent() + ")");

            connectPose.position = otherAnchorPoint.transform.position;
            connectPose.rotation = otherAnchorPoint.transform.rotation;
            return true;
        }
        else
        {
            connectPose = Pose.identity;
            return false;
        }
    }

    public IdentificationTag GetPossibleConnectingType()
    {
        return canConnectWithComponentTag;
    }

    public IdentificationTag GetBelongingComponent()
    {
        return belongingComponentTag;
    }
}
