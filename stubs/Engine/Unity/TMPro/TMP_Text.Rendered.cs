// Stand-in for TMP_Text.GetRenderedValues: the rendered size, taken as the preferred size of the plain metrics.
namespace TMPro
{
    public abstract partial class TMP_Text
    {
        public UnityEngine.Vector2 GetRenderedValues() => GetPreferredValues();
    }
}
