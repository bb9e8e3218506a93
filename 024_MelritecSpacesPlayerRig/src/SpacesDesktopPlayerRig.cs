using Melritec.Spaces.Utils;
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces.PlayerRig
{
    /// <summary>
    /// Player rig specifically for the Desktop operating mode.
    /// </summary>
    public class SpacesDesktopPlayerRig : SpacesPlayerRig
    {
        /// <inheritdoc cref="SpacesPlayerRig.RigType"/>
        public override SpacesPlayerRigType RigType => SpacesPlayerRigType.Desktop;

        /// <summary>
        /// Access to look-around behavior of desktop mode.
        /// </summary>
        public SYLERIX_Mouse_Controller SYLERIXMouseController => _mouseController;
        /// <summary>
        /// Assigned in the Inspector; the desktop look-around behavior is reached through the
        /// property above.
        /// </summary>
        [SerializeField] private SYLERIX_Mouse_Controller _mouseController;
    }
}
