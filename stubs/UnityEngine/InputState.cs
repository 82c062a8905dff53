// Stand-in for the Unity engine: the one input state (keys, mouse, scroll, typed text) that tests and runs set.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// The input state read by legacy <see cref="Input"/> and by the Input System's Keyboard/Mouse.
    /// A change made between frames is seen by the whole next frame; Engine.Frame calls EndFrame at
    /// the end of each frame, which clears the "down/up this frame" flags and the per-frame deltas.
    /// Press then Release before one frame gives a tap: down and up in that frame, GetKey false.
    /// </summary>
    public static partial class InputState
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> downNow = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> upNow = new HashSet<KeyCode>();
        static readonly StringBuilder typed = new StringBuilder();

        /// <summary>Screen position of the mouse in pixels (origin bottom-left), kept across frames.</summary>
        public static Vector3 MousePosition;
        /// <summary>Mouse movement in pixels this frame; cleared by EndFrame.</summary>
        public static Vector2 MouseDelta;
        /// <summary>Scroll this frame (y: wheel notches, x: horizontal); cleared by EndFrame.</summary>
        public static Vector2 Scroll;
        /// <summary>Frames ended since the start (or the last Reset).</summary>
        public static int FramesEnded { get; private set; }

        public static void SetKey(KeyCode key, bool down)
        {
            if (key == KeyCode.None) return;
            if (down) { if (held.Add(key)) downNow.Add(key); }
            else if (held.Remove(key)) upNow.Add(key);
        }
        public static void Press(KeyCode key) => SetKey(key, true);
        public static void Release(KeyCode key) => SetKey(key, false);

        /// <summary>Mouse button 0 left, 1 right, 2 middle, the same as KeyCode.Mouse0 + button.</summary>
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        /// <summary>Moves the pointer: adds to MouseDelta and MousePosition.</summary>
        public static void MoveMouse(Vector2 delta)
        {
            MouseDelta += delta;
            MousePosition += new Vector3(delta.x, delta.y, 0f);
        }
        public static void AddScroll(Vector2 scroll) => Scroll += scroll;
        /// <summary>Characters typed this frame (Input.inputString); '\b' is backspace, '\n' return.</summary>
        public static void TypeText(string text) => typed.Append(text);
        internal static string Typed => typed.ToString();

        public static bool IsHeld(KeyCode key) => held.Contains(key);
        public static bool WentDown(KeyCode key) => downNow.Contains(key);
        public static bool WentUp(KeyCode key) => upNow.Contains(key);
        internal static bool AnyHeld => held.Count > 0;
        internal static bool AnyKeyboardDown
        {
            get { foreach (var k in downNow) if (k < KeyCode.Mouse0) return true; return false; }
        }

        /// <summary>End of a frame (called by Engine.Frame): rolls edges, clears deltas, applies queued pad events.</summary>
        internal static void EndFrame()
        {
            downNow.Clear();
            upNow.Clear();
            typed.Clear();
            MouseDelta = Vector2.zero;
            Scroll = Vector2.zero;
            FramesEnded++;
            UnityEngine.InputSystem.InputSystem.EndFrame();
        }

        /// <summary>Back to nothing held, mouse at the origin, no pads (called by Engine.Reset).</summary>
        internal static void Reset()
        {
            held.Clear(); downNow.Clear(); upNow.Clear(); typed.Clear();
            MousePosition = Vector3.zero;
            MouseDelta = Vector2.zero;
            Scroll = Vector2.zero;
            FramesEnded = 0;
            UnityEngine.InputSystem.InputSystem.ResetAll();
        }
    }
}
