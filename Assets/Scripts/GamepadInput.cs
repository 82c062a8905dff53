/*
 * Maps the current gamepad's sticks and buttons to named game actions, each reading false or zero
 * when no enabled pad is present. It also tracks whether the pad or mouse and keyboard was used
 * last. Button reads go through Down, Up and Held, which add the connection and null guards; the
 * pressed and released variants are true only on the frame the change happens. PollMode is the
 * only method that sets the active flag, so Active depends on it being called. Reset clears the
 * flag at subsystem registration, before any scene loads.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Gamepad reads.</summary>
public static class GamepadInput
{
    /// <summary>
    /// Gamepad.current is read on every access, so swapping pads takes effect without any cached
    /// state.
    /// </summary>
    private static Gamepad Pad => Gamepad.current;
    public static bool Connected => Pad != null && Pad.enabled;
    private static bool active;
    /// <summary>
    /// Requiring Connected makes Active false the moment the pad is disabled or unplugged, even
    /// before PollMode clears the flag.
    /// </summary>
    public static bool Active => Connected && active;

    public static Vector2 Move => Connected ? Pad.leftStick.ReadValue() : Vector2.zero;
    public static Vector2 Look => Connected ? Pad.rightStick.ReadValue() : Vector2.zero;

    public static bool JumpPressed => Down(Pad?.buttonSouth);
    public static bool JumpHeld => Held(Pad?.buttonSouth);
    public static bool SprintHeld => Held(Pad?.leftStickButton);
    /// <summary>
    /// buttonEast serves both DescendHeld and BackPressed, so one press can register as both.
    /// </summary>
    public static bool DescendHeld => Held(Pad?.buttonEast);
    public static bool BackPressed => Down(Pad?.buttonEast);
    public static bool MenuPressed => Down(Pad?.startButton);
    public static bool CancelPressed => BackPressed || MenuPressed;
    public static bool SkillsPressed => Down(Pad?.selectButton);
    public static bool InteractPressed => Down(Pad?.buttonWest);
    public static bool InteractReleased => Up(Pad?.buttonWest);
    public static bool InspectPressed => Down(Pad?.buttonNorth);
    /// <summary>
    /// The triggers act as buttons here and also feed ZoomAxis, so a pin or tool press also moves
    /// the zoom.
    /// </summary>
    public static bool PinPressed => Down(Pad?.leftTrigger);
    public static bool PinHeld => Held(Pad?.leftTrigger);
    public static bool PinReleased => Up(Pad?.leftTrigger);
    public static bool ToolPressed => Down(Pad?.rightTrigger);
    public static bool ToolHeld => Held(Pad?.rightTrigger);
    public static bool KnifePressed => Down(Pad?.rightShoulder);
    public static bool DamageModifierHeld => Held(Pad?.leftShoulder);
    public static bool RotatePressed => Down(Pad?.rightStickButton);
    /// <summary>
    /// Right minus left: right alone gives 1, left alone gives -1, and both on one frame cancel to
    /// 0.
    /// </summary>
    public static int FrameStep => (Down(Pad?.dpad.right) ? 1 : 0) - (Down(Pad?.dpad.left) ? 1 : 0);
    /// <summary>
    /// D-pad up reads 1 and down reads -1; the same presses also fire LampPressed and MapPressed.
    /// </summary>
    public static float HeightAxis => Connected ? Pad.dpad.ReadValue().y : 0f;
    public static bool LampPressed => Down(Pad?.dpad.up);
    public static bool MapPressed => Down(Pad?.dpad.down);
    /// <summary>
    /// Right trigger minus left, ranging from -1 to 1; equal pressure gives 0.
    /// </summary>
    public static float ZoomAxis =>
        Connected ? Pad.rightTrigger.ReadValue() - Pad.leftTrigger.ReadValue() : 0f;
    /// <summary>Menu navigation uses the d-pad, or the left stick when the d-pad is idle.</summary>
    public static Vector2 MenuMove =>
        Connected ? (Pad.dpad.ReadValue().sqrMagnitude > 0.01f ? Pad.dpad.ReadValue() : Move)
                  : Vector2.zero;
    public static bool SubmitPressed => JumpPressed;

    /// <summary>
    /// Connected is checked again because Pad?. only guards a missing pad, not a disabled one.
    /// </summary>
    private static bool Down(UnityEngine.InputSystem.Controls.ButtonControl button) =>
        Connected && button != null && button.wasPressedThisFrame;
    private static bool Up(UnityEngine.InputSystem.Controls.ButtonControl button) =>
        Connected && button != null && button.wasReleasedThisFrame;
    private static bool Held(UnityEngine.InputSystem.Controls.ButtonControl button) =>
        Connected && button != null && button.isPressed;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset() => active = false;

    internal static void PollMode()
    {
        // Losing the pad always returns to mouse and keyboard mode.
        if (!Connected)
        {
            active = false;
            return;
        }
        // Any deliberate pad input switches to pad mode; mouse or key input switches
        // back. Sticks are checked with a dead zone so idle drift never hijacks it.
        if (Move.sqrMagnitude > 0.04f || Look.sqrMagnitude > 0.04f
            || Pad.dpad.ReadValue().sqrMagnitude > 0.01f
            || JumpPressed || BackPressed || MenuPressed || InteractPressed
            || InspectPressed || SkillsPressed || PinPressed || ToolPressed
            || KnifePressed || Down(Pad.leftShoulder) || Down(Pad.leftStickButton)
            || RotatePressed)
        {
            active = true;
        }
        // The mouse and keyboard check runs after the pad check, so when both happen on one frame,
        // mouse and keyboard mode wins.
        Mouse mouse = Mouse.current;
        if ((Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame)
            || (mouse != null && (mouse.delta.ReadValue().sqrMagnitude > 2f
                || mouse.scroll.ReadValue().sqrMagnitude > 0.01f
                || mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame
                || mouse.middleButton.wasPressedThisFrame)))
        {
            active = false;
        }
    }
}
