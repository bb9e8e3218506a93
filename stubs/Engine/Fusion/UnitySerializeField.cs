// Stand-in for Photon Fusion's UnitySerializeField: shows a [Networked] property's value in the inspector (nothing to do here).
using System;

namespace Fusion
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class UnitySerializeFieldAttribute : Attribute { }
}
