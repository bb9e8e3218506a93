using System.Collections.Generic;
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Sits on the desktop rig root and selects how the desktop player moves: the movement
    /// components listed for the chosen mode are enabled and those of the other modes disabled.
    /// NONE disables them all, so user input moves nothing.
    /// </summary>
    public class MovementModeSelector : MonoBehaviour
    {
        public enum MovementMode
        {
            NONE,
            WALK,
            FLY
        }

        [System.Serializable]
        public class ModeComponents
        {
            public MovementMode mode;
            public List<Behaviour> components = new List<Behaviour>();
        }

        [Tooltip("Eye height of the desktop player; the rig stands half of it above the ground.")]
        [SerializeField] private float startHeight = 1.8f;
        [SerializeField] private MovementMode startMode = MovementMode.WALK;
        [SerializeField] private List<ModeComponents> modes = new List<ModeComponents>();

        public float StartHeight => startHeight;
        public MovementMode CurrentMode { get; private set; }

        private void Start()
        {
            SetMovementMode(startMode);
        }

        public void SetMovementMode(MovementMode mode)
        {
            CurrentMode = mode;
            // Disabling first and enabling after keeps a component listed for several modes on.
            foreach (var entry in modes)
                if (entry.mode != mode)
                    foreach (var component in entry.components)
                        if (component != null) component.enabled = false;
            foreach (var entry in modes)
                if (entry.mode == mode)
                    foreach (var component in entry.components)
                        if (component != null) component.enabled = true;
        }
    }
}
