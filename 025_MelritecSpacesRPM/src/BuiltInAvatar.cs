/*
 * Serializable holder for one built-in avatar's thumbnail sprite, editable in the Inspector.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces.RPM
{
    [Serializable]
    public struct BuiltInAvatar
    {
        public Sprite thumbnail;
    }
}
