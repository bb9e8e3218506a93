// Stand-in for the expression library's flip-book base (Switcher) and its OnState: maps the queue's lerp calls to SetOn/SetOff.
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    /// <summary>No member is referenced by the project.</summary>
    public enum OnState { }

    /// <summary>
    /// A controller that switches frames rather than blending values: any lerper above 0 shows the frame for that
    /// lerper (in either direction), 0 shows the rest state. It never reports an influence conflict.
    /// </summary>
    public abstract partial class Switcher : IExpressionController
    {
        protected OnState onState;
        protected bool isRestNull;
        /// <summary>The lerper span each frame covers.</summary>
        protected float frame;
        /// <summary>The lerper last shown.</summary>
        protected float currentDelta;

        public abstract int GetID();
        protected abstract void SetOn(float lerper);
        protected abstract void SetOff();
        public abstract bool Equals(IExpressionController other);
        public abstract GameObject GetObject();
        public abstract bool HasInvalidController();
        public abstract void LogType();

        public void SetLerp(float lerper, bool isActivating)
        {
            if (lerper > 0f) SetOn(lerper);
            else SetOff();
        }

        public void ProcessInfluence(bool isInfluenced, float lerper) => SetLerp(lerper, false);
        public bool HasDirtyInfluence() => false;
        public bool GetInfluenceStatus() => false;
        public float GetNewDelta(bool isActive, bool isPersistent) => isActive ? 0f : 1f;
        public ControllerData GetPreviousDeltaData() => new ControllerData(new TformBase(), currentDelta);
        public void SetPreviousDeltaData(ControllerData controllerData) => currentDelta = controllerData.floatData;
        public void SetFrac(float frac) { }
        public float GetMinExtent() => 0f;
        public float GetMaxExtent() => 1f;
        public void SetTarget(TformBase tform, float frac = 1f) { }
        public void SetDelta(float delta) => currentDelta = delta;
    }
}
