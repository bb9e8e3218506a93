/*
 * Requires a Button on the same object and receives pointer-down events; the handler only reads
 * the pressed pointer button.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(Button))]
    public class UploadButton : MonoBehaviour, IPointerDownHandler
    {
        public void OnPointerDown(PointerEventData eventData)
        {
            _ = eventData.button;
        }
    }
}
