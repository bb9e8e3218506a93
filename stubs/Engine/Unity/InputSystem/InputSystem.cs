// Stand-in for the Input System's actions: an action bound to a keyboard key or mouse button, performed on press and canceled on release (read from EngineInput).
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }

    [Serializable]
    public partial class InputAction
    {
        public partial struct CallbackContext
        {
            public InputAction action { get; internal set; }
            /// <summary>
            /// Unlike Unity, where these follow the callback's phase, both read the action's
            /// pressed flag at the moment they are asked.
            /// </summary>
            public bool performed => action != null && action.m_Pressed;
            public bool canceled => action != null && !action.m_Pressed;
            /// <summary>
            /// Unity's ReadValue is generic and reads the bound control, but this one gives 1 or 0
            /// from the pressed flag.
            /// </summary>
            public float ReadValue() => performed ? 1f : 0f;
            public bool ReadValueAsButton() => performed;
        }

        [SerializeField] string m_Name = "";
        [SerializeField] string m_Binding = "";
        [NonSerialized] internal bool m_Pressed;
        [NonSerialized] bool m_Enabled;
        static readonly List<InputAction> active = new List<InputAction>();

        public InputAction() { }
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            m_Name = name ?? ""; m_Binding = binding ?? "";
        }

        public string name => m_Name;
        public bool enabled => m_Enabled;
        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable() { if (m_Enabled) return; m_Enabled = true; active.Add(this); }
        /// <summary>
        /// Clears the pressed flag without raising canceled, whereas Unity cancels an action that
        /// is in progress when it is disabled.
        /// </summary>
        public void Disable() { m_Enabled = false; active.Remove(this); m_Pressed = false; }
        public bool IsPressed() => m_Pressed;

        /// <summary>"&lt;Keyboard&gt;/t", "&lt;Keyboard&gt;/space", "&lt;Mouse&gt;/leftButton", "&lt;Mouse&gt;/rightButton", "&lt;Mouse&gt;/middleButton".</summary>
        KeyCode Key
        {
            get
            {
                int slash = m_Binding.LastIndexOf('/');
                string control = slash < 0 ? m_Binding : m_Binding.Substring(slash + 1);
                if (m_Binding.StartsWith("<Mouse>"))
                    return control == "rightButton" ? KeyCode.Mouse1 : control == "middleButton" ? KeyCode.Mouse2 : KeyCode.Mouse0;
                return EngineInput.Parse(control);
            }
        }

        static InputAction()
        {
            _ = EngineInput.mousePosition; // input is read after EngineInput has begun the frame
            Engine.EarlyUpdate += Poll;
            Engine.Resetting += () => active.Clear();
        }

        static void Poll()
        {
            foreach (var a in active.ToArray())
            {
                var key = a.Key;
                if (key == KeyCode.None) continue;
                var ctx = new CallbackContext { action = a };
                if (Input.GetKeyDown(key)) { a.m_Pressed = true; ctx.action = a; a.started?.Invoke(ctx); a.performed?.Invoke(ctx); }
                if (Input.GetKeyUp(key)) { a.m_Pressed = false; a.canceled?.Invoke(ctx); }
            }
        }
    }

    [Serializable]
    public partial struct InputActionProperty
    {
        [SerializeField] InputAction m_Action;
        public InputActionProperty(InputAction action) { m_Action = action; }
        public InputAction action => m_Action;
    }
}
