using System;
using UnityEngine;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Manages avatar visibility, including a manual override mode.
    /// </summary>
    public interface IAvatarVisibilityController
    {
        /// <summary>Whether manual override mode is currently enabled</summary>
        bool ManualOverrideEnabled { get; }

        /// <summary>Delay used during manual toggle</summary>
        float ManualToggleDelay { get; }

        /// <summary>Fires when manual override state changes</summary>
        event Action<bool> OnManualOverrideChanged;

        /// <summary>Enable or disable manual override mode</summary>
        void SetManualOverride(bool enabled);

        /// <summary>Apply the current manual override state to the avatar (called after avatar instantiation)</summary>
        void ApplyManualOverrideState();

        /// <summary>Toggle the manual override</summary>
        void ToggleManualOverride();
    }
}
