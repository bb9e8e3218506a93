// Stand-in for the VR keyboard (VRKB): its text, placeholder and events; the keys it shows are not modelled.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace VRKB
{
    [Serializable] public class KeyConfig { public string[] Labels = new string[0]; }

    /// <summary>One key of the keyboard.</summary>
    public partial class KeyBehaviour : MonoBehaviour
    {
        public KeyConfig Config = new KeyConfig();
    }

    [Serializable] public class KeyboardEvent : UnityEvent<string> { }
    /// <summary>A key press: the key, the collider that pressed it, and whether it repeats.</summary>
    [Serializable] public class KeyPressEvent : UnityEvent<KeyBehaviour, Collider, bool> { }

    public partial class KeyboardBehaviour : MonoBehaviour
    {
        [SerializeField] string m_Text = "";
        [SerializeField] string m_PlaceholderText = "";
        public KeyboardEvent OnConfirm = new KeyboardEvent();
        public KeyboardEvent OnCancel = new KeyboardEvent();
        public KeyPressEvent OnKeyPress = new KeyPressEvent();

        public string Text { get => m_Text; set => m_Text = value ?? ""; }
        public string PlaceholderText { get => m_PlaceholderText; set => m_PlaceholderText = value ?? ""; }

        /// <summary>Sets the keyboard up again (the code calls it after activating the keyboard).</summary>
        public void Start() { }
    }
}
