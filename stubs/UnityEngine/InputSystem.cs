// Stand-in for the Unity engine: the Input System package (devices, controls, Gamepad state events, UI input module).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public class InputSettings
    {
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices = 0, IgnoreFocus = 2 }
        /// <summary>
        /// Nothing here reads backgroundBehavior, so setting it changes no device behaviour, unlike
        /// the Input System, where it decides what happens to devices when the application loses
        /// focus; this enum also lacks the Input System's ResetAndDisableAllDevices value (1).
        /// </summary>
        public BackgroundBehavior backgroundBehavior { get; set; }
        public float defaultButtonPressPoint { get; set; } = 0.5f;
        public float defaultDeadzoneMin { get; set; } = 0.125f;
        public float defaultDeadzoneMax { get; set; } = 0.925f;
    }

    /// <summary>
    /// Devices and state events. A queued state event is applied at the end of the current frame
    /// (InputState.EndFrame, right after the previous values are rolled), so wasPressedThisFrame is
    /// true during exactly the next frame. An event queued between frames (no Engine.Frame
    /// running) is applied at once, so again the next frame sees the edge. InputSystem.Update() applies the queue at once.
    /// </summary>
    public static class InputSystem
    {
        static readonly List<InputDevice> list = new List<InputDevice>();
        static readonly List<(InputDevice device, object state)> queue = new List<(InputDevice, object)>();

        public static InputSettings settings { get; set; } = new InputSettings();

        // The desktop always has a keyboard and a mouse.
        static InputSystem() => AddDesktop();
        internal static void Init() { }
        static void AddDesktop() { AddDevice<Keyboard>(); AddDevice<Mouse>(); }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            if (name != null) device.name = name;
            AddDevice(device);
            return device;
        }

        public static void AddDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (device.added) return;
            if (list.Any(d => d.name == device.name))
                device.name += list.Count(d => d.GetType() == device.GetType());
            device.added = true;
            device.enabled = true;
            list.Add(device);
            device.OnAdded();
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !device.added) return;
            list.Remove(device);
            queue.RemoveAll(e => e.device == device);
            device.added = false;
            device.enabled = false;
            device.OnRemoved();
        }

        /// <summary>
        /// The time argument is ignored in this stub, while the Input System stamps the event with
        /// it and uses the current time when it is negative.
        /// </summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException("Device " + device.name + " has not been added");
            queue.Add((device, state));
            if (BetweenFrames) Update();
        }

        static bool BetweenFrames => !UnityEngine.StandIn.Engine.s_InFrame;

        /// <summary>Applies the queued state events now.</summary>
        public static void Update()
        {
            var events = queue.ToArray();
            queue.Clear();
            foreach (var e in events)
                if (e.device.added) e.device.ApplyState(e.state);
        }

        internal static void EndFrame()
        {
            foreach (var d in list) d.Roll();
            Update();
        }

        internal static void ResetAll()
        {
            foreach (var d in list.ToArray()) RemoveDevice(d);
            queue.Clear();
            settings = new InputSettings();
            AddDesktop();
        }
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => device == null || device == this ? "/" + name : device.path + "/" + name;
        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public abstract class InputDevice : InputControl
    {
        public bool added { get; internal set; }
        public bool enabled { get; internal set; }
        public virtual void MakeCurrent() { }
        internal virtual void OnAdded() { }
        internal virtual void OnRemoved() { }
        internal virtual void ApplyState(object state) => throw new ArgumentException("State not accepted by " + name);
        internal virtual void Roll() { }
    }

    public class Gamepad : InputDevice
    {
        static readonly List<Gamepad> pads = new List<Gamepad>();
        internal GamepadState state, previous;

        public static Gamepad current { get; private set; }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        /// <summary>
        /// These sticks have no x, y, up, down, left or right sub-controls, which the Input
        /// System's StickControl provides.
        /// </summary>
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        public Gamepad()
        {
            name = "Gamepad";
            device = this;
            buttonSouth = Button("buttonSouth", GamepadButton.South);
            buttonEast = Button("buttonEast", GamepadButton.East);
            buttonWest = Button("buttonWest", GamepadButton.West);
            buttonNorth = Button("buttonNorth", GamepadButton.North);
            startButton = Button("start", GamepadButton.Start);
            selectButton = Button("select", GamepadButton.Select);
            leftShoulder = Button("leftShoulder", GamepadButton.LeftShoulder);
            rightShoulder = Button("rightShoulder", GamepadButton.RightShoulder);
            leftStickButton = Button("leftStickPress", GamepadButton.LeftStick);
            rightStickButton = Button("rightStickPress", GamepadButton.RightStick);
            leftTrigger = new ButtonControl(this, "leftTrigger", () => state.leftTrigger, () => previous.leftTrigger);
            rightTrigger = new ButtonControl(this, "rightTrigger", () => state.rightTrigger, () => previous.rightTrigger);
            leftStick = new StickControl(this, "leftStick", () => state.leftStick);
            rightStick = new StickControl(this, "rightStick", () => state.rightStick);
            dpad = new DpadControl(this, "dpad",
                () => Bit(state, GamepadButton.DpadUp), () => Bit(state, GamepadButton.DpadDown),
                () => Bit(state, GamepadButton.DpadLeft), () => Bit(state, GamepadButton.DpadRight),
                () => Bit(previous, GamepadButton.DpadUp), () => Bit(previous, GamepadButton.DpadDown),
                () => Bit(previous, GamepadButton.DpadLeft), () => Bit(previous, GamepadButton.DpadRight));
        }

        ButtonControl Button(string control, GamepadButton b) =>
            new ButtonControl(this, control, () => Bit(state, b), () => Bit(previous, b));
        static float Bit(GamepadState s, GamepadButton b) => (s.buttons & (1u << (int)b)) != 0 ? 1f : 0f;

        public override void MakeCurrent() => current = this;
        internal override void OnAdded() { pads.Add(this); current = this; }
        internal override void OnRemoved()
        {
            pads.Remove(this);
            state = previous = default;
            if (current == this) current = pads.Count > 0 ? pads[pads.Count - 1] : null;
        }
        internal override void ApplyState(object s)
        {
            if (!(s is GamepadState gs)) { base.ApplyState(s); return; }
            state = gs;
            current = this;
        }
        internal override void Roll() { base.Roll(); previous = state; }
    }

    /// <summary>The desktop keyboard; key state comes from UnityEngine.StandIn.InputState.</summary>
    public class Keyboard : InputDevice
    {
        static Keyboard s_current;
        public static Keyboard current { get { InputSystem.Init(); return s_current; } private set => s_current = value; }
        /// <summary>
        /// This Keyboard has only anyKey, while the Input System's Keyboard also exposes a
        /// ButtonControl for each key.
        /// </summary>
        public AnyKeyControl anyKey { get; }
        public Keyboard()
        {
            name = "Keyboard";
            device = this;
            anyKey = new AnyKeyControl(this);
        }
        public override void MakeCurrent() => current = this;
        internal override void OnAdded() => current = this;
        internal override void OnRemoved() { if (s_current == this) s_current = null; }
    }

    /// <summary>The desktop mouse; values come from UnityEngine.StandIn.InputState.</summary>
    public class Mouse : InputDevice
    {
        static Mouse s_current;
        public static Mouse current { get { InputSystem.Init(); return s_current; } private set => s_current = value; }
        /// <summary>
        /// The Input System's Mouse also has a position control; this one has none, and the pointer
        /// position lives only in InputState.MousePosition.
        /// </summary>
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public Mouse()
        {
            name = "Mouse";
            device = this;
            delta = new Vector2Control(this, "delta", () => InputState.MouseDelta);
            // The Input System reports 120 per wheel notch.
            scroll = new Vector2Control(this, "scroll", () => InputState.Scroll * 120f);
            leftButton = ButtonControl.FromKey(this, "leftButton", KeyCode.Mouse0);
            rightButton = ButtonControl.FromKey(this, "rightButton", KeyCode.Mouse1);
            middleButton = ButtonControl.FromKey(this, "middleButton", KeyCode.Mouse2);
        }
        public override void MakeCurrent() => current = this;
        internal override void OnAdded() => current = this;
        internal override void OnRemoved() { if (s_current == this) s_current = null; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        readonly Func<float> now;
        internal AxisControl(InputDevice d, string n, Func<float> now) { device = d; name = n; this.now = now; }
        public override float ReadValue() => now != null && device.enabled ? now() : 0f;
    }

    public class ButtonControl : AxisControl
    {
        readonly Func<float> prev;
        readonly Func<bool> down, up;
        public float pressPoint { get; set; } = -1f;
        float PressPoint => pressPoint > 0 ? pressPoint : InputSystem.settings.defaultButtonPressPoint;

        internal ButtonControl(InputDevice d, string n, Func<float> now, Func<float> prev) : base(d, n, now) { this.prev = prev; }
        internal ButtonControl(InputDevice d, string n, Func<float> now, Func<bool> down, Func<bool> up) : base(d, n, now)
        { this.down = down; this.up = up; }
        internal static ButtonControl FromKey(InputDevice d, string n, KeyCode key) =>
            new ButtonControl(d, n, () => InputState.IsHeld(key) ? 1f : 0f, () => InputState.WentDown(key), () => InputState.WentUp(key));

        public bool isPressed => ReadValue() >= PressPoint;
        bool WasPressed => device.enabled && prev != null && prev() >= PressPoint;
        public bool wasPressedThisFrame => down != null ? device.enabled && down() : isPressed && !WasPressed;
        public bool wasReleasedThisFrame => up != null ? device.enabled && up() : !isPressed && WasPressed;
    }

    public class AnyKeyControl : ButtonControl
    {
        /// <summary>
        /// Here isPressed is also true while a mouse button is held, because AnyHeld counts every
        /// held KeyCode, and the release callback always gives false, so wasReleasedThisFrame is
        /// never true; the Input System's anyKey reacts only to keyboard keys and reports releases.
        /// </summary>
        internal AnyKeyControl(InputDevice d) : base(d, "anyKey",
            () => InputState.AnyHeld ? 1f : 0f, () => InputState.AnyKeyboardDown, () => false) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        readonly Func<Vector2> now;
        internal Vector2Control(InputDevice d, string n, Func<Vector2> now) { device = d; name = n; this.now = now; }
        public override Vector2 ReadValue() => now != null && device.enabled ? now() : Vector2.zero;
    }

    /// <summary>A stick with the Input System's default radial dead zone (0.125..0.925).</summary>
    public class StickControl : Vector2Control
    {
        internal StickControl(InputDevice d, string n, Func<Vector2> now) : base(d, n, () => DeadZone(now())) { }
        internal static Vector2 DeadZone(Vector2 v)
        {
            float min = InputSystem.settings.defaultDeadzoneMin, max = InputSystem.settings.defaultDeadzoneMax;
            float m = v.magnitude;
            if (m < min || m <= 0f) return Vector2.zero;
            float scaled = m >= max ? 1f : (m - min) / (max - min);
            return v * (scaled / m);
        }
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
        internal DpadControl(InputDevice d, string n, Func<float> u, Func<float> dn, Func<float> l, Func<float> r,
            Func<float> pu, Func<float> pdn, Func<float> pl, Func<float> pr)
            : base(d, n, () => Vector(u(), dn(), l(), r()))
        {
            up = new ButtonControl(d, n + "/up", u, pu);
            down = new ButtonControl(d, n + "/down", dn, pdn);
            left = new ButtonControl(d, n + "/left", l, pl);
            right = new ButtonControl(d, n + "/right", r, pr);
        }
        static Vector2 Vector(float up, float down, float left, float right)
        {
            var v = new Vector2(right - left, up - down);
            return v.x != 0f && v.y != 0f ? v.normalized : v;
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3, North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13,
        LeftTrigger = 32, RightTrigger = 33,
    }

    public struct GamepadState
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        /// <summary>A copy with the button set (LeftTrigger/RightTrigger set the trigger to 1 or 0).</summary>
        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            var s = this;
            if (button == GamepadButton.LeftTrigger) s.leftTrigger = value ? 1f : 0f;
            else if (button == GamepadButton.RightTrigger) s.rightTrigger = value ? 1f : 0f;
            else if (value) s.buttons |= 1u << (int)button;
            else s.buttons &= ~(1u << (int)button);
            return s;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    using UnityEngine.EventSystems;

    /// <summary>
    /// The Input System's uGUI module: navigation from the pad's d-pad or left stick and from the
    /// arrow/WASD keys (a move on the first frame of a direction, then after moveRepeatDelay every
    /// moveRepeatRate, unscaled time), submit from South or Return/keypad Enter, cancel from East or
    /// Escape, and the mouse pointer (through <c>input</c>, so an inputOverride also drives it).
    /// </summary>
    public class InputSystemUIInputModule : BaseInputModule
    {
        MoveDirection lastDir = MoveDirection.None;
        float nextMoveTime;

        public bool deselectOnBackgroundClick { get; set; } = true;
        public float moveRepeatDelay { get; set; } = 0.5f;
        public float moveRepeatRate { get; set; } = 0.1f;

        /// <summary>The default UI actions are built in here; nothing to assign.</summary>
        public void AssignDefaultActions() { }

        static Vector2 NavigationVector()
        {
            var pad = Gamepad.current;
            Vector2 v = Vector2.zero;
            if (pad != null && pad.enabled)
            {
                v = pad.dpad.ReadValue();
                if (v.sqrMagnitude < 0.01f) v = pad.leftStick.ReadValue();
            }
            if (v.sqrMagnitude < 0.01f)
            {
                float x = (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D) ? 1f : 0f)
                        - (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A) ? 1f : 0f);
                float y = (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W) ? 1f : 0f)
                        - (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S) ? 1f : 0f);
                v = new Vector2(x, y);
            }
            return v;
        }

        static bool Pressed(System.Func<Gamepad, ButtonControl> button, params KeyCode[] keys)
        {
            var pad = Gamepad.current;
            if (pad != null && pad.enabled && button(pad).wasPressedThisFrame) return true;
            foreach (var k in keys) if (Input.GetKeyDown(k)) return true;
            return false;
        }

        public override void Process()
        {
            var es = eventSystem;
            if (es == null || !es.isFocused) return;
            bool used = SendUpdateEventToSelectedObject();
            if (es.sendNavigationEvents && !used)
            {
                Vector2 move = NavigationVector();
                MoveDirection dir = DetermineMoveDirection(move.x, move.y, 0.6f);
                float now = Time.unscaledTime;
                if (dir == MoveDirection.None) lastDir = MoveDirection.None;
                else if (dir != lastDir || now >= nextMoveTime)
                {
                    nextMoveTime = now + (dir != lastDir ? moveRepeatDelay : moveRepeatRate);
                    lastDir = dir;
                    used = SendMoveEventToSelectedObject(move);
                }
                if (!used && Pressed(p => p.buttonSouth, KeyCode.Return, KeyCode.KeypadEnter))
                    used = SendSubmitEventToSelectedObject();
                if (!used && es.currentSelectedGameObject != null && Pressed(p => p.buttonEast, KeyCode.Escape))
                    SendCancelEventToSelectedObject();
            }

            var inp = input;
            var pressed = new bool[3];
            var released = new bool[3];
            for (int i = 0; i < 3; i++) { pressed[i] = inp.GetMouseButtonDown(i); released[i] = inp.GetMouseButtonUp(i); }
            GameObject keep = es.currentSelectedGameObject;
            Vector2 position = PointerPosition();
            ProcessMouse(position, inp.mouseScrollDelta, pressed, released);
            // With deselectOnBackgroundClick off, a click on nothing keeps the selection.
            if (!deselectOnBackgroundClick && pressed[0] && keep != null && es.currentSelectedGameObject == null &&
                !IsPointerOverGameObject(-1))
                es.SetSelectedGameObject(keep);
        }

        public override void ActivateModule()
        {
            var es = eventSystem;
            if (es == null) return;
            GameObject toSelect = es.currentSelectedGameObject ?? es.firstSelectedGameObject;
            es.SetSelectedGameObject(toSelect, GetBaseEventData());
        }

        public override void DeactivateModule() => ClearSelection();
    }
}
