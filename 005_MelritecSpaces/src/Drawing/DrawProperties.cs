/*
 * Holds a drawing's saved colour string, point count and points, with value equality so that two
 * snapshots are equal only when all three match.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces.Drawing
{
    [Serializable]
    public class DrawProperties : AdditionalWorkspaceProperties
    {
        public string CurrentColor;
        public int PointCount;
        public DrawPoint[] DrawPoints;
        
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            DrawProperties other = (DrawProperties)obj;

            if (CurrentColor != other.CurrentColor || PointCount != other.PointCount)
                return false;
            // Points are compared over the full array length, not only up to PointCount, so arrays
            // of different length are never equal.
            if (DrawPoints.Length != other.DrawPoints.Length)
                return false;
            for (int i = 0; i < DrawPoints.Length; i++)
            {
                if(!DrawPoints[i].Equals(other.DrawPoints[i]))
                    return false;
            }
            return true;
        }
        public override int GetHashCode()
        {
            // Hashing only colour and count keeps equal objects on equal hashes while skipping the
            // point array.
            return HashCode.Combine(CurrentColor, PointCount);
        }
    }
}
