/*
 * Exposes the tag of a sibling Identification component, fetched in Awake, plus a placement flag
 * that starts false.
 */
using UnityEngine;
using Pritatec;

public class ElectricComponent : MonoBehaviour
{
    Identification id;
    bool isPlaced = false;

    public IdentificationTag Id => id.ID;
    public bool IsPlaced => isPlaced;

    private void Awake()
    {
        id = GetComponent<Identification>();
    }
}
