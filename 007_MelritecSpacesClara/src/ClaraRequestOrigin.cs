using UnityEngine;
using System.Linq;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// The origin of a Clara request.
    /// </summary>
    public enum ClaraRequestOrigin
    {
        /// <summary>
        /// The request is from the personal avatar Clara.
        /// </summary>
        Personal,

        /// <summary>
        /// The request is from a stationary avatar.
        /// </summary>
        Stationary,
    }
}
