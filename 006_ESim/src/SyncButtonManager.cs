using UnityEngine;


public class SyncButtonManager : MonoBehaviour
{
    public Canvas mainCanvas;  // The main Canvas
    public Canvas copyCanvas;  // The copy Canvas
    public bool debug = false;
}
