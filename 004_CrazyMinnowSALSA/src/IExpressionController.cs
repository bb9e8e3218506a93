/*
 * Declares what an expression controller must provide: an ID and equality with other controllers,
 * lerp and influence updates, a new delta plus stored previous delta data, a fraction and min/max
 * extents, a target object and transform, and a check for an invalid controller.
 */
using System;
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public interface IExpressionController : IEquatable<IExpressionController>
    {
        int GetID();
        void SetLerp(float lerper, bool isActivating);
        void ProcessInfluence(bool isInfluenced, float lerper);
        bool HasDirtyInfluence();
        bool GetInfluenceStatus();
        float GetNewDelta(bool isActive, bool isPersistent);
        ControllerData GetPreviousDeltaData();
        void SetPreviousDeltaData(ControllerData controllerData);
        void SetFrac(float frac);
        float GetMinExtent();
        float GetMaxExtent();
        GameObject GetObject();
        bool HasInvalidController();
        void SetTarget(TformBase tform, float frac = 1f);
        void SetDelta(float delta);
        void LogType();
    }
}
