// Stand-in for the Unity engine: legacy Input and KeyCode, read from UnityEngine.StandIn.InputState.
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

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>Raw values: keys give -1/0/1 at once (no smoothing), so GetAxis equals GetAxisRaw.</summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                // Only keys are read here, whereas Unity's default Horizontal and Vertical axes
                // also take a joystick axis.
                case "Horizontal":
                    return Pair(KeyCode.D, KeyCode.RightArrow) - Pair(KeyCode.A, KeyCode.LeftArrow);
                case "Vertical":
                    return Pair(KeyCode.W, KeyCode.UpArrow) - Pair(KeyCode.S, KeyCode.DownArrow);
                case "Mouse X": return InputState.MouseDelta.x * MouseSensitivity;
                case "Mouse Y": return InputState.MouseDelta.y * MouseSensitivity;
                case "Mouse ScrollWheel": return InputState.Scroll.y * MouseSensitivity;
                default:
                    // An axis name that is not listed gives 0 here, whereas Unity throws an
                    // ArgumentException for an axis that is not set up.
                    KeyCode[] keys = ButtonKeys(axisName);
                    return keys != null && keys.Any(GetKey) ? 1f : 0f;
            }
        }
        static float Pair(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1f : 0f;

        public static bool GetButtonDown(string buttonName) => Keys(buttonName).Any(GetKeyDown);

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

        public static string inputString => InputState.Typed;
        public static Vector3 mousePosition => InputState.MousePosition;
        public static Vector2 mouseScrollDelta => InputState.Scroll;
    }

    /// <summary>Unity's key codes with their numeric values (Alpha1..9 and Keypad1..9 consecutive).</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, D = 100, E, J = 106, K, L, N = 110, P = 112, Q, R, S, U = 117, W = 119, X,
        Keypad1 = 257, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3,
    }
}
