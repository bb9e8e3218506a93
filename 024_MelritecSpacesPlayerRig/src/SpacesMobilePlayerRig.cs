namespace Melritec.Spaces.PlayerRig
{
    /// <summary>
    /// Rig for mobile Devices.
    /// </summary>
    public class SpacesMobilePlayerRig : SpacesPlayerRig
    {
        /// <inheritdoc cref="SpacesPlayerRig.RigType"/>
        public override SpacesPlayerRigType RigType => SpacesPlayerRigType.Mobile;
    }
}
