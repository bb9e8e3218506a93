using System;
using UnityEngine;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Represents a single function mark that was triggered during TTS playback.
    /// Used for real-time function execution (point, animate, etc.)
    /// </summary>
    [Serializable]
    public struct ClaraFunctionMark
    {
        /// <summary>
        /// Time since synthesis started when this mark was triggered
        /// </summary>
        public float TimeSeconds;

        /// <summary>
        /// The function call that was triggered
        /// </summary>
        public string FunctionCall;
    }
}
