using Fusion;
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Melritec.Spaces.Drawing
{
    // A simple struct to keep the data sent by the clients upon draw. That data will be received by the server.
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    [Serializable]
    /// <summary>
    /// A point on a path
    /// </summary>
    public struct DrawPoint : INetworkStruct
    {
        /// <summary>
        /// Does this point start a new line?
        /// </summary>
        [FieldOffset(0)] public NetworkBool isNewLineOrigin;
        /// <summary>
        /// This point const position in the drawing's local space
        /// </summary>
        [FieldOffset(4)] public Vector3 localPosition;
        /// <summary>
        /// The pressure of the brush on this point
        /// </summary>
        [FieldOffset(16)] public float drawPressure;

        public override bool Equals(object obj)
        {
            // Null and boxed values of other types return false before the unboxing cast.
            if (!(obj is DrawPoint)) return false;
            DrawPoint other = (DrawPoint)obj;
            // All three fields must agree. Unity's Vector3 == treats positions within about 1e-5
            // as equal, so nearly identical positions match.
            return other.isNewLineOrigin == isNewLineOrigin && other.localPosition == localPosition && other.drawPressure == drawPressure;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(isNewLineOrigin, localPosition, drawPressure);
        }

        public const int RepresentationSize = 4; // In bytes. The amount of bytes for the members of this struct that are to be transmitted through the Network.
    }
}
