/*
 * Holds the tag strings that are compared against collider tags, such as Teleport and Reset.
 */
using UnityEngine;

namespace Pritatec
{
    public static class TagData
    {
        public static string indexFingerTag = "IndexFinger";
        public static string handTag = "Hand";
        public static string teleport = "Teleport";
        public static string reset = "Reset";
    }
}
