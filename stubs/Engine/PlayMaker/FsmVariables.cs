// Stand-in for PlayMaker's named FSM variables (bool, int, float, string, vectors, quaternion, rect, color, GameObject) and the attributes of action fields.
using System;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    /// <summary>A variable of an FSM, or an action field that may point at one ("None" when it should but names none).</summary>
    [Serializable]
    public abstract class NamedVariable
    {
        [SerializeField] string name = "";
        [SerializeField] bool useVariable;
        [SerializeField] bool networkSync;

        public string Name { get => name; set => name = value; }
        public bool UseVariable { get => useVariable; set => useVariable = value; }
        public bool UsesVariable => useVariable && !string.IsNullOrEmpty(name);
        public bool IsNone => useVariable && string.IsNullOrEmpty(name);
        public bool NetworkSync { get => networkSync; set => networkSync = value; }
    }

    [Serializable]
    public abstract class FsmVariable<T> : NamedVariable
    {
        [SerializeField] T value;
        public T Value { get => value; set => this.value = value; }
    }

    [Serializable] public class FsmBool : FsmVariable<bool> { }
    [Serializable] public class FsmInt : FsmVariable<int> { }
    [Serializable] public class FsmString : FsmVariable<string> { }
    [Serializable] public class FsmVector2 : FsmVariable<Vector2> { }
    [Serializable] public class FsmVector3 : FsmVariable<Vector3> { }
    [Serializable] public class FsmQuaternion : FsmVariable<Quaternion> { }
    [Serializable] public class FsmRect : FsmVariable<Rect> { }
    [Serializable] public class FsmColor : FsmVariable<Color> { }
    [Serializable] public class FsmGameObject : FsmVariable<GameObject> { }
    [Serializable]
    public class FsmFloat : FsmVariable<float>
    {
        public static implicit operator FsmFloat(float value) => new FsmFloat { Value = value };
    }

    /// <summary>The variables an FSM holds, by type.</summary>
    [Serializable]
    public class FsmVariables
    {
        /// <summary>
        /// Unlike PlayMaker's FsmVariables, this stub has no array for GameObject variables,
        /// although FsmGameObject is defined above.
        /// </summary>
        public FsmBool[] BoolVariables = new FsmBool[0];
        public FsmFloat[] FloatVariables = new FsmFloat[0];
        public FsmInt[] IntVariables = new FsmInt[0];
        public FsmVector2[] Vector2Variables = new FsmVector2[0];
        public FsmVector3[] Vector3Variables = new FsmVector3[0];
        public FsmColor[] ColorVariables = new FsmColor[0];
        public FsmRect[] RectVariables = new FsmRect[0];
        public FsmQuaternion[] QuaternionVariables = new FsmQuaternion[0];
        public FsmString[] StringVariables = new FsmString[0];
    }

    public enum UIHint { None, Variable }

    /// <summary>
    /// These attribute constructors drop their argument in this stub, so the category, tooltip
    /// text, hint or component type cannot be read back, whereas PlayMaker's attributes keep them
    /// for its editor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActionCategoryAttribute : Attribute { public ActionCategoryAttribute(string category) { } }
    [AttributeUsage(AttributeTargets.All)]
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string text) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RequiredFieldAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class UIHintAttribute : Attribute { public UIHintAttribute(UIHint hint) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class CheckForComponentAttribute : Attribute { public CheckForComponentAttribute(Type type) { } }
}
