// Stand-in for Selectable's OnEnable/OnDisable, which subclasses override and call as base methods (the stand-in's own work is in its engine hooks).
namespace UnityEngine.UI
{
    public partial class Selectable
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }
}
