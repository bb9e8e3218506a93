// Stand-in for UnityEngine.Input (the legacy input manager) driven by EngineInput, which Host's key/click commands and tests use.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43,
        Comma = 44, Minus = 45, Period = 46, Slash = 47, Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333
    }
    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 rawPosition { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
        public float pressure { get; set; }
    }

    public static partial class Cursor
    {
        /// <summary>
        /// These are only stored here; nothing hides, locks or confines a pointer, unlike Unity,
        /// which applies them to the system cursor.
        /// </summary>
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    /// <summary>
    /// The user's input for the stand-in engine: keys and mouse buttons pressed, held and released frame by frame.
    /// Host's key and click commands and the tests drive it; Input (and the input system stand-in) read it.
    /// </summary>
    public static partial class EngineInput
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> pressNext = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> releaseNext = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> tapped = new HashSet<KeyCode>();
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        public static Vector3 mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
        public static Vector2 mouseScrollDelta;
        public static string inputString = "";
        public static readonly List<Touch> touches = new List<Touch>();

        static EngineInput()
        {
            Engine.EarlyUpdate += BeginFrame;
            Engine.EndOfFrame += EndFrame;
            Engine.Resetting += Clear;
        }
        public static void Clear()
        {
            held.Clear(); down.Clear(); up.Clear(); pressNext.Clear(); releaseNext.Clear(); tapped.Clear(); axes.Clear(); touches.Clear();
            mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
            mouseScrollDelta = Vector2.zero;
            inputString = "";
        }

        /// <summary>Pressed at the start of the next frame and held until Release.</summary>
        public static void Press(KeyCode key) { pressNext.Add(key); }
        /// <summary>Released at the start of the next frame.</summary>
        public static void Release(KeyCode key) { releaseNext.Add(key); }
        /// <summary>Pressed for one frame: down in the next frame, up in the one after.</summary>
        public static void Tap(KeyCode key) { pressNext.Add(key); tapped.Add(key); }
        public static void SetAxis(string axisName, float value) { axes[axisName] = value; }

        static void BeginFrame()
        {
            down.Clear(); up.Clear();
            foreach (var k in releaseNext) if (held.Remove(k)) up.Add(k);
            releaseNext.Clear();
            foreach (var k in pressNext) if (held.Add(k)) down.Add(k);
            pressNext.Clear();
        }
        static void EndFrame()
        {
            foreach (var k in tapped) if (down.Contains(k)) releaseNext.Add(k);
            tapped.RemoveWhere(k => releaseNext.Contains(k));
            mouseScrollDelta = Vector2.zero;
            inputString = "";
        }

        internal static KeyCode Parse(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "space": return KeyCode.Space;
                case "enter": case "return": return KeyCode.Return;
                case "escape": case "esc": return KeyCode.Escape;
                case "tab": return KeyCode.Tab;
                case "backspace": return KeyCode.Backspace;
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
                case "left shift": case "shift": return KeyCode.LeftShift;
                case "right shift": return KeyCode.RightShift;
                case "left ctrl": case "ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
                case "left alt": case "alt": return KeyCode.LeftAlt;
                case "right alt": return KeyCode.RightAlt;
                case "mouse 0": return KeyCode.Mouse0;
                case "mouse 1": return KeyCode.Mouse1;
                case "mouse 2": return KeyCode.Mouse2;
            }
            if (name.Length == 1 && char.IsDigit(name[0])) return KeyCode.Alpha0 + (name[0] - '0');
            if (name.StartsWith("[") && name.EndsWith("]") && name.Length == 3 && char.IsDigit(name[1])) return KeyCode.Keypad0 + (name[1] - '0');
            return Enum.TryParse(name, true, out KeyCode k) ? k : KeyCode.None;
        }
    }

    public static partial class Input
    {
        public static bool GetKey(KeyCode key) => EngineInput.held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => EngineInput.down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => EngineInput.up.Contains(key);
        /// <summary>
        /// An unknown key name parses to KeyCode.None and gives false here, where Unity throws an
        /// ArgumentException; the same holds for GetKeyDown and GetKeyUp by name.
        /// </summary>
        public static bool GetKey(string name) => GetKey(EngineInput.Parse(name));
        public static bool GetKeyDown(string name) => GetKeyDown(EngineInput.Parse(name));
        public static bool GetKeyUp(string name) => GetKeyUp(EngineInput.Parse(name));
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => EngineInput.held.Count > 0;
        public static bool anyKeyDown => EngineInput.down.Count > 0;
        public static Vector3 mousePosition => EngineInput.mousePosition;
        public static Vector2 mouseScrollDelta => EngineInput.mouseScrollDelta;
        /// <summary>
        /// Fixed at true here, and touchSupported below at false, whatever the machine has, while
        /// Unity asks the device; touchCount still counts whatever EngineInput.touches holds.
        /// </summary>
        public static bool mousePresent => true;
        public static string inputString => EngineInput.inputString;
        public static bool touchSupported => false;
        public static int touchCount => EngineInput.touches.Count;
        public static Touch[] touches => EngineInput.touches.ToArray();
        public static Touch GetTouch(int index) => EngineInput.touches[index];
        /// <summary>
        /// Both flags are only stored and nothing here reads them, whereas in Unity
        /// simulateMouseWithTouches makes touches also drive the mouse buttons and position.
        /// </summary>
        public static bool multiTouchEnabled { get; set; } = true;
        public static bool simulateMouseWithTouches { get; set; } = true;
        /// <summary>
        /// Always zero here; Unity returns the device's accelerometer reading.
        /// </summary>
        public static Vector3 acceleration => Vector3.zero;

        static readonly Dictionary<string, (KeyCode neg, KeyCode pos, KeyCode altNeg, KeyCode altPos)> keyAxes = new Dictionary<string, (KeyCode, KeyCode, KeyCode, KeyCode)>
        {
            { "Horizontal", (KeyCode.A, KeyCode.D, KeyCode.LeftArrow, KeyCode.RightArrow) },
            { "Vertical", (KeyCode.S, KeyCode.W, KeyCode.DownArrow, KeyCode.UpArrow) },
        };
        static readonly Dictionary<string, KeyCode[]> buttons = new Dictionary<string, KeyCode[]>
        {
            { "Fire1", new[] { KeyCode.LeftControl, KeyCode.Mouse0 } }, { "Fire2", new[] { KeyCode.LeftAlt, KeyCode.Mouse1 } },
            { "Fire3", new[] { KeyCode.LeftShift, KeyCode.Mouse2 } }, { "Jump", new[] { KeyCode.Space } },
            { "Submit", new[] { KeyCode.Return, KeyCode.KeypadEnter } }, { "Cancel", new[] { KeyCode.Escape } },
        };

        /// <summary>Keyboard axes from WASD/arrows; other axes (mouse, sticks) as set through EngineInput.SetAxis.</summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        /// <summary>
        /// GetAxis above returns this raw value unchanged, so keyboard axes jump straight between
        /// -1, 0 and 1; Unity's GetAxis smooths them over time with each axis's sensitivity and
        /// gravity.
        /// </summary>
        public static float GetAxisRaw(string axisName)
        {
            if (EngineInput.axes.TryGetValue(axisName, out float v)) return v;
            if (keyAxes.TryGetValue(axisName, out var k))
                return ((GetKey(k.pos) || GetKey(k.altPos)) ? 1f : 0f) - ((GetKey(k.neg) || GetKey(k.altNeg)) ? 1f : 0f);
            if (axisName == "Mouse ScrollWheel") return EngineInput.mouseScrollDelta.y;
            // An axis name that is not set up gives 0 here, where Unity throws an
            // ArgumentException; the button methods below likewise give false for a name Unity
            // would reject.
            return 0f;
        }
        public static bool GetButton(string buttonName) => buttons.TryGetValue(buttonName, out var ks) && Array.Exists(ks, GetKey);
        public static bool GetButtonDown(string buttonName) => buttons.TryGetValue(buttonName, out var ks) && Array.Exists(ks, GetKeyDown);
        public static bool GetButtonUp(string buttonName) => buttons.TryGetValue(buttonName, out var ks) && Array.Exists(ks, GetKeyUp);
        /// <summary>
        /// Does more than Unity, which only zeroes the axes for a frame: Clear also drops held
        /// keys, pending presses and releases, set axes and touches, and puts the mouse back at the
        /// screen centre.
        /// </summary>
        public static void ResetInputAxes() => EngineInput.Clear();
    }
}
