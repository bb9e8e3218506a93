/*
 * Holds a button label and a target Transform as inspector data.
 */
using Melritec.Spaces.SDK;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class SpacesTeleportMapButton : MonoBehaviour
{
    public string buttonText;
    public Transform target;
}
