namespace Melritec.Spaces.PlayerRig
{
    /// <summary>
    /// Player Rig specifically for VR mode.
    /// </summary>
    public class SpacesVRPlayerRig : SpacesPlayerRig
    {
        /// <inheritdoc cref="SpacesPlayerRig.RigType"/>
        public override SpacesPlayerRigType RigType => SpacesPlayerRigType.VR;
    }
}
