// Stand-in for the Unity engine: legacy Input, KeyCode, Touch, read from UnityEngine.StandIn.InputState.
using System;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Input
    {
        // The default Input Manager scales mouse movement and the wheel by 0.1.
        const float MouseSensitivity = 0.1f;

        public static bool GetKey(KeyCode key) => InputState.IsHeld(key);
        public static bool GetKeyDown(KeyCode key) => InputState.WentDown(key);
        public static bool GetKeyUp(KeyCode key) => InputState.WentUp(key);
        public static bool GetKey(string name) => GetKey(KeyFromName(name));
        public static bool GetKeyDown(string name) => GetKeyDown(KeyFromName(name));
        public static bool GetKeyUp(string name) => GetKeyUp(KeyFromName(name));

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>Raw values: keys give -1/0/1 at once (no smoothing), so GetAxis equals GetAxisRaw.</summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        public static float GetAxisRaw(string axisName)
        {
            if (InputState.TryAxis(axisName, out float v)) return v;
            switch (axisName)
            {
                case "Horizontal":
                    return Pair(KeyCode.D, KeyCode.RightArrow) - Pair(KeyCode.A, KeyCode.LeftArrow);
                case "Vertical":
                    return Pair(KeyCode.W, KeyCode.UpArrow) - Pair(KeyCode.S, KeyCode.DownArrow);
                case "Mouse X": return InputState.MouseDelta.x * MouseSensitivity;
                case "Mouse Y": return InputState.MouseDelta.y * MouseSensitivity;
                case "Mouse ScrollWheel": return InputState.Scroll.y * MouseSensitivity;
                default:
                    KeyCode[] keys = ButtonKeys(axisName);
                    return keys != null && keys.Any(GetKey) ? 1f : 0f;
            }
        }
        static float Pair(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1f : 0f;

        public static bool GetButton(string buttonName) => Keys(buttonName).Any(GetKey);
        public static bool GetButtonDown(string buttonName) => Keys(buttonName).Any(GetKeyDown);
        public static bool GetButtonUp(string buttonName) => Keys(buttonName).Any(GetKeyUp);

        static KeyCode[] Keys(string name) =>
            ButtonKeys(name) ?? throw new ArgumentException("Input Button " + name + " is not setup.");
        static KeyCode[] ButtonKeys(string name) => name switch
        {
            "Submit" => new[] { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.JoystickButton0 },
            "Cancel" => new[] { KeyCode.Escape, KeyCode.JoystickButton1 },
            "Jump" => new[] { KeyCode.Space, KeyCode.JoystickButton3 },
            "Fire1" => new[] { KeyCode.Mouse0, KeyCode.LeftControl, KeyCode.JoystickButton0 },
            "Fire2" => new[] { KeyCode.Mouse1, KeyCode.LeftAlt, KeyCode.JoystickButton1 },
            "Fire3" => new[] { KeyCode.Mouse2, KeyCode.LeftShift, KeyCode.JoystickButton2 },
            _ => null,
        };

        static KeyCode KeyFromName(string name)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            switch (n)
            {
                case "space": return KeyCode.Space;
                case "escape": return KeyCode.Escape;
                case "return": case "enter": return KeyCode.Return;
                case "tab": return KeyCode.Tab;
                case "backspace": return KeyCode.Backspace;
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
                case "left shift": return KeyCode.LeftShift;
                case "right shift": return KeyCode.RightShift;
                case "left ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
                case "left alt": return KeyCode.LeftAlt;
                case "right alt": return KeyCode.RightAlt;
            }
            if (n.Length == 1 && n[0] >= 'a' && n[0] <= 'z') return (KeyCode)n[0];
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9') return KeyCode.Alpha0 + (n[0] - '0');
            if (n.StartsWith("mouse ") && int.TryParse(n.Substring(6), out int b)) return KeyCode.Mouse0 + b;
            if (Enum.TryParse(name, true, out KeyCode k)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }

        public static bool anyKey => InputState.AnyHeld;
        public static bool anyKeyDown => InputState.AnyDown;
        public static string inputString => InputState.Typed;
        public static Vector3 mousePosition => InputState.MousePosition;
        public static Vector2 mouseScrollDelta => InputState.Scroll;
        public static bool mousePresent => true;
        public static bool touchSupported => false;
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => throw new ArgumentException("Index out of bounds.");
        public static Touch[] touches => Array.Empty<Touch>();
        public static bool multiTouchEnabled { get; set; } = true;
        public static bool simulateMouseWithTouches { get; set; } = true;
        public static string compositionString => "";
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static Vector2 compositionCursorPos { get; set; }

        public static string[] GetJoystickNames() =>
            UnityEngine.InputSystem.InputSystem.devices.OfType<UnityEngine.InputSystem.Gamepad>().Select(p => p.name).ToArray();

        public static void ResetInputAxes() { }
    }

    public enum IMECompositionMode { Auto = 0, On = 1, Off = 2 }
    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }
    public enum TouchType { Direct = 0, Indirect = 1, Stylus = 2 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 rawPosition { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
        public TouchType type { get; set; }
    }

    /// <summary>Unity's key codes with their numeric values (Alpha0..9 and Keypad0..9 consecutive).</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304,
        RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
        JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14,
        JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
    }
}
