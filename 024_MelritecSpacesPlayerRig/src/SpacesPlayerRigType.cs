namespace Melritec.Spaces.PlayerRig
{
    /// <summary>
    /// Enum that specifies all types of player rigs.
    /// </summary>
    public enum SpacesPlayerRigType
    {
        /// <summary>
        /// No rig active.
        /// </summary>
        None,
        /// <summary>
        /// Rig for desktop mode.
        /// </summary>
        Desktop,
        /// <summary>
        /// Rig for mobile mode.
        /// </summary>
        Mobile,
        /// <summary>
        /// Rig for VR mode.
        /// </summary>
        VR,
        /// <summary>
        /// Unassigned player rig type. For rigs that do not fit into any of the 4 categories above.
        /// </summary>
        Other
    }
}
