// Stand-in for UnityWeld's [Binding] attribute (marks a class or member the UI may bind to).
using System;

namespace UnityWeld.Binding
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Event)]
    public class BindingAttribute : Attribute { }
}
