namespace HutongGames.PlayMaker.Actions
{
    using UnityEngine;

    /// <summary>
    /// Base of the Pritatec actions: each works on one GameObject of the scene and may repeat every
    /// frame while its state is active.
    /// </summary>
    public abstract class PritatecStateAction : FsmStateAction
    {
        [Tooltip("Repeat every frame while the state is active.")]
        public bool everyFrame;

        /// <summary>
        /// The GameObject the action checks.
        /// </summary>
        public abstract FsmGameObject FsmGameObject { get; }
    }
}
