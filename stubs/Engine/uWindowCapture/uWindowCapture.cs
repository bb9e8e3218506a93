// Stand-in for the window-capture library (uWindowCapture) and its recorder component: no desktop is captured here.
using UnityEngine;

namespace uWindowCapture
{
    public static class Lib
    {
        /// <summary>Releases the native capture library (nothing is held here).</summary>
#pragma warning disable CS0465
        public static void Finalize() { }
#pragma warning restore CS0465
    }
}

/// <summary>Records a desktop for screen sharing: which desktop it captures.</summary>
public partial class uWindowCaptureRecorder : MonoBehaviour
{
    [SerializeField] int m_DesktopIndex;
    public int DesktopIndex { get => m_DesktopIndex; set => m_DesktopIndex = value; }
}
