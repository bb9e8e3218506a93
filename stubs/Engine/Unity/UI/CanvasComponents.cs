// Stand-in for UGUI's canvas scaler, graphic raycaster, content size fitter and LayoutUtility: settings held; nothing is scaled or laid out, and preferred sizes are the rect's current size.
namespace UnityEngine.UI
{
    public partial class CanvasScaler : EventSystems.UIBehaviour { }

    /// <summary>Host's click sends pointer events directly; this raycaster finds nothing itself.</summary>
    public partial class GraphicRaycaster : EventSystems.BaseRaycaster
    {
        public override Camera eventCamera => null;
        public override void Raycast(EventSystems.PointerEventData eventData, System.Collections.Generic.List<EventSystems.RaycastResult> resultAppendList) { }
    }

    public partial class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        [SerializeField] FitMode m_HorizontalFit;
        [SerializeField] FitMode m_VerticalFit;
        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }
    }

    public static partial class LayoutUtility
    {
        public static float GetPreferredHeight(RectTransform rect) => rect.rect.height;
        public static float GetPreferredWidth(RectTransform rect) => rect.rect.width;
    }
}
