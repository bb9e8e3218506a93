/*
 * Model kind stored in one byte, where Legacy is 0 and Humanoid is 1.
 */
using System;

namespace Melritec.Spaces.Clara.Avatar
{
    
    [Serializable]
    public enum ClaraModelType: byte
    {
        Legacy,
        Humanoid
    }
}
