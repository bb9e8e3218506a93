using UnityEngine;

namespace CrazyMinnow.SALSA
{
    /// <summary>
    /// DEPRECATED
    /// </summary>
    public class UmaUepEditorPreviewTwirler : MonoBehaviour
    {
    }
}
