// Stand-in for the expression library's eye component: an eyelid template built from the character's renderers, and random blinks queued once initialized.
using System.Collections.Generic;
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    /// <summary>
    /// BuildEyelidTemplate makes a left and a right lid ("eyelidL", "eyelidR"), each one blend-shape component
    /// (index 0, weight 0..1) on the first SkinnedMeshRenderer under characterRoot that has a mesh; with no such
    /// renderer the template is empty. After Initialize every lid is queued on queueProcessor at random intervals
    /// of 1 to 4 seconds (closing 0.06 s, shut 0.04 s, opening 0.12 s).
    /// </summary>
    public partial class Eyes : MonoBehaviour
    {
        public enum EyelidTemplates { REMOVE_EYELASHES }
        public enum EyelidSelection { BUILD_FROM_RENDERERS }

        public Transform characterRoot;
        public QueueProcessor queueProcessor;
        public List<EyesExpression> blinklids = new List<EyesExpression>();

        [SerializeField] float blinkIntervalMin = 1f;
        [SerializeField] float blinkIntervalMax = 4f;
        [System.NonSerialized] bool initialized;
        [System.NonSerialized] float nextBlink;

        public void BuildEyelidTemplate(EyelidTemplates template, EyelidSelection selection)
        {
            blinklids.Clear();
            SkinnedMeshRenderer smr = null;
            foreach (var r in (characterRoot != null ? characterRoot : transform).GetComponentsInChildren<SkinnedMeshRenderer>())
                if (r.sharedMesh != null) { smr = r; break; }
            if (smr == null) return;
            foreach (var side in new[] { "eyelidL", "eyelidR" })
            {
                var lid = new EyesExpression(side, false);
                lid.expData.components.Add(new ExpressionComponent { name = side, durationOn = 0.06f, durationHold = 0.04f, durationOff = 0.12f });
                lid.expData.controllerVars.Add(new InspectorControllerHelperData { smr = smr, maxShape = 1f });
                blinklids.Add(lid);
            }
        }

        public void RemoveExpression(ref List<EyesExpression> expressions, int index) => expressions.RemoveAt(index);

        public void UpdateRuntimeExpressionControllers(ref List<EyesExpression> expressions)
        {
            foreach (var e in expressions)
                SalsaUtil.RuntimeUpdateExpressionController(e.expData);
        }

        /// <summary>Starts blinking; the first blink comes after one random interval.</summary>
        public void Initialize()
        {
            initialized = true;
            nextBlink = SalsaUtil.GetTime() + Random.Range(blinkIntervalMin, blinkIntervalMax);
        }

        void Update()
        {
            if (!initialized || queueProcessor == null || SalsaUtil.GetTime() < nextBlink) return;
            foreach (var lid in blinklids)
                queueProcessor.Enqueue(lid.expData);
            nextBlink = SalsaUtil.GetTime() + Random.Range(blinkIntervalMin, blinkIntervalMax);
        }
    }
}
