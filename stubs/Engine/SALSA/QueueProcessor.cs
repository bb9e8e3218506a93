// Stand-in for the expression library's queue processor: runs queued expression components through delay, ON, hold and OFF on their controllers.
using System.Collections.Generic;
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    /// <summary>
    /// Each frame (LateUpdate, after animation) every queued component moves its controller: after durationDelay,
    /// ON eases the lerper 0→1 over durationOn (the controller's GetNewDelta first takes its start), it holds for
    /// durationHold, then OFF eases 1→0 over durationOff. A persistent component stays ON. During OFF a value
    /// changed by another source (HasDirtyInfluence) is handed to ProcessInfluence, and the finished item restores
    /// the controller's off state (GetMinExtent). Items whose target is gone are dropped.
    /// </summary>
    public partial class QueueProcessor : MonoBehaviour
    {
        readonly List<QueueData> queue = new List<QueueData>();
        int nextItemID;

        /// <summary>Queues every component of the expression that has a controller.</summary>
        public void Enqueue(Expression expression)
        {
            foreach (var component in expression.components)
                if (component.controller != null)
                    queue.Add(new QueueData(component, -1f, SalsaUtil.GetTime(), true, nextItemID++));
        }

        void LateUpdate()
        {
            float now = SalsaUtil.GetTime();
            for (int i = 0; i < queue.Count; i++)
            {
                QueueData item = queue[i];
                if (!Process(ref item, now - item.startTime)) { queue.RemoveAt(i--); continue; }
                queue[i] = item;
            }
        }

        /// <summary>One frame of an item, t seconds after it was queued; false once it is done.</summary>
        static bool Process(ref QueueData item, float t)
        {
            var c = item.queueExpressionComponent;
            var controller = c.controller;
            if (controller.HasInvalidController()) return false;
            t -= c.durationDelay;
            if (t < 0f) return true;
            if (item.isActivating)
            {
                if (item.lerpProgress < 0f) controller.GetNewDelta(true, c.isPersistent);
                item.lerpProgress = c.durationOn > 0f ? Mathf.Clamp01(t / c.durationOn) : 1f;
                controller.SetLerp(LerpEasings.Ease(c.easing, item.lerpProgress), true);
                if (item.lerpProgress < 1f) return true;
                if (c.isPersistent) return false;
                if (t >= c.durationOn + c.durationHold)
                {
                    item.isActivating = false;
                    controller.GetNewDelta(false, c.isPersistent);
                }
                return true;
            }
            float off = c.durationOff > 0f ? Mathf.Clamp01((t - c.durationOn - c.durationHold) / c.durationOff) : 1f;
            item.lerpProgress = 1f - LerpEasings.Ease(c.easing, off);
            if (controller.HasDirtyInfluence()) controller.ProcessInfluence(true, item.lerpProgress);
            else controller.SetLerp(item.lerpProgress, false);
            if (off < 1f) return true;
            controller.GetMinExtent();
            return false;
        }
    }
}
