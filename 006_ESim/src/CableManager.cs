/*
 * Holds the four cable materials and, in Awake, hands itself to every CableMeshHandler and
 * CableMeshController in the scene, inactive ones included, so they can look up wire materials by
 * color.
 */
using System;
using UnityEngine;

public class CableManager : MonoBehaviour
{
    public Material BlackCable => blackCable;
    public Material LightBlueCable => lightBlueCable;
    public Material DarkBlueCable => darkBlueCable;
    public Material YellowGreenCable => yellowGreenCable;

    [SerializeField] private Material blackCable, lightBlueCable, darkBlueCable, yellowGreenCable;

    private void Awake()
    {
        SetupReferences();
    }

    private void SetupReferences()
    {
        // The true argument includes inactive objects, which matters because CableMeshController
        // switches its own GameObject on and off.
        foreach (CableMeshHandler handler in UnityEngine.Object.FindObjectsOfType<CableMeshHandler>(true))
        {
            handler.CableManager = this;
        }

        foreach (CableMeshController meshController in UnityEngine.Object.FindObjectsOfType<CableMeshController>(true))
        {
            meshController.CableManager = this;
        }
    }

    /// <summary>
    /// Maps each wire color to its material; any color outside the four cases falls back to the
    /// black material.
    /// </summary>
    public Material GetWireMaterial(WireController.WIRECOLOR color)
    {
        switch (color)
        {
            case WireController.WIRECOLOR.Black:
                return BlackCable;
            case WireController.WIRECOLOR.LightBlue:
                return LightBlueCable;
            case WireController.WIRECOLOR.DarkBlue:
                return DarkBlueCable;
            case WireController.WIRECOLOR.YellowGreen:
                return YellowGreenCable;
        }

        return blackCable;
    }
}
