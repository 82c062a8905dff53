using UnityEngine;

/// First-person controller: double-tap W to sprint, move while airborne,
/// double-tap Space to toggle flight, Space jumps while on the ground, and a
/// safety teleport if you fall through the world.
public class FirstPersonController : MonoBehaviour
{
    // General Movement Settings
    public float moveSpeed = 5f;
    public float boostMultiplier = 1.33f;
    public float doubleTapTime = 0.3f;

    // Camera and Mouse Control Settings
    public bool canMove = true;
    public float mouseSensitivity = 2f;
    public float upDownRange = 90f;

    [Header("Gamepad look")]
    [Tooltip(
        "Right-stick turn rate in degrees per second, independent of mouse sensitivity.")]
    [SerializeField] private float gamepadLookDegreesPerSecond = 150f;

    [Header("Movement feel")]
    [Tooltip("How quickly walking reaches the requested WASD velocity.")]
    [SerializeField] private float groundAcceleration = 28f;
    [Tooltip("How quickly movement stops after WASD is released.")]
    [SerializeField] private float groundBraking = 44f;
    [Tooltip(
        "Fraction of ground acceleration retained while airborne.")]
    [Range(0f, 1f)]
    [SerializeField] private float airControl = 0.55f;
    [Tooltip(
        "Acceleration and braking used by planar and vertical flight.")]
    [SerializeField] private float flightAcceleration = 34f;
    [Tooltip(
        "Ignores tiny controller-axis noise while preserving keyboard taps.")]
    [Range(0f, 0.25f)]
    [SerializeField] private float movementDeadZone = 0.08f;

    // Private Variables for Camera and Movement
    private float verticalRotation = 0;
    private CharacterController characterController;
    private Camera playerCamera;
    private float currentSpeed;

    // Separate planar and vertical momentum; flight does not share the jump's
    // Y-velocity.
    private Vector2 planarVelocity;
    private float verticalVelocity;
    private bool waitForPlanarNeutral;
    private bool waitForGamepadLookNeutral;
    private bool waitForMovementButtonsNeutral;
    /// <summary>
    /// Planar and vertical velocity are integrated separately, so flight braking never touches
    /// ground momentum and vice versa.
    /// </summary>
    [Header("Jump & flight (Minecraft-creative style)")]
    public float jumpSpeed = 4.5f;       // jump launch speed (ground jump)
    public float gravity = -13f;
    private bool flying = false;         // accessed via IsFlying
    public float flyVerticalSpeed = 5.5f;
    public float flySpeedMultiplier = 1.6f;

    /// True while in creative-style flight. Fly merges Space + Shift into a
    /// move velocity directly (no up/down impulse), for smooth vertical motion.
    public bool IsFlying => flying;

    /// Jump launch speed scaled by the square root of the progression jump
    /// multiplier, so jump height scales with the multiplier.
    public float EffectiveJumpSpeed =>
        jumpSpeed * Mathf.Sqrt(GalleryProgression.JumpMultiplier(ExhibitionState.Current));

    /// Toggles flight when progression allows it.
    public bool TryToggleFlight()
    {
        if (!GalleryProgression.CanFly(ExhibitionState.Current)) return false;
        flying = !flying;
        // Clears vertical momentum so switching modes mid-jump or mid-climb does not carry speed
        // into the new mode.
        verticalVelocity = 0f;
        DorsatorHints.Flash(flying ? GameCopy.Get(GamepadInput.Active ? "Gamepad.flight_hint" : "FirstPersonController.mode_flight_space_up_shift_down") : GameCopy.Get("FirstPersonController.mode_walk_gravity_on"),2.5f);
        return true;
    }

    void Start()
    {
        characterController = GetComponent<CharacterController>();
        playerCamera = GetComponentInChildren<Camera>();
        Cursor.lockState = CursorLockMode.Locked;
        currentSpeed = moveSpeed; // Initialize to the normal speed
    }

    void Update()
    {
        // Flight is revoked on the next frame if progression no longer allows it.
        if (flying && !GalleryProgression.CanFly(ExhibitionState.Current))
        {
            flying = false; verticalVelocity = 0;
        }
        if (!canMove)
        {
            ClearMovementState();
            // While movement is blocked, latches stay armed so input held through the block is
            // ignored until released.
            ArmNeutralLatches();
            return;
        }

        Vector2 rawPlanar = ReadPlanarInput();
        // After a modal, a held direction is discarded until the stick or keys return inside the
        // dead zone.
        if (waitForPlanarNeutral)
        {
            if (rawPlanar.sqrMagnitude <= movementDeadZone * movementDeadZone)
                waitForPlanarNeutral = false;
            else rawPlanar = Vector2.zero;
        }
        Vector2 planarInput = ShapePlanarInput(rawPlanar, movementDeadZone);

        if (waitForMovementButtonsNeutral && !MovementButtonsHeld())
            waitForMovementButtonsNeutral = false;
        // Jump is suppressed until every movement button has been released once, so a confirm
        // press cannot also jump.
        bool jumpPressed = !waitForMovementButtonsNeutral &&
            (Input.GetKeyDown(KeyCode.Space) || GamepadInput.JumpPressed);

        // --- Sprint on double-tap W ---
        if (!waitForPlanarNeutral && Input.GetKeyDown(KeyCode.W))
        {
            // Unscaled time keeps double-tap detection working when time scale is changed.
            if (Time.unscaledTime - lastWPressTime <= doubleTapTime)
                currentSpeed = moveSpeed * boostMultiplier;
            lastWPressTime = Time.unscaledTime;
        }
        if (Input.GetKeyUp(KeyCode.W))
            currentSpeed = moveSpeed;

        // --- Double-tap Space toggles flight ---
        if (jumpPressed)
        {
            // The second press of a double tap still counts as a jump on the ground; the toggle
            // happens on the same frame.
            if (Time.unscaledTime - lastSpacePressTime <= doubleTapTime)
            {
                TryToggleFlight();
            }
            lastSpacePressTime = Time.unscaledTime;
        }

        float forwardSpeed =
            (!waitForMovementButtonsNeutral && GamepadInput.SprintHeld
                ? moveSpeed * boostMultiplier
                : currentSpeed) *
            (flying ? flySpeedMultiplier : 1f);
        Vector2 plannedPlanarVelocity = planarInput * forwardSpeed;
        bool hasMoveInput = planarInput.sqrMagnitude > 0f;
        // Releasing input on the ground uses braking, even in the air; airControl only scales
        // acceleration toward a new input.
        float acceleration = flying
            ? flightAcceleration
            : hasMoveInput
                ? groundAcceleration * (characterController.isGrounded
                    ? 1f
                    : airControl)
                : groundBraking;
        planarVelocity = StepPlanarVelocity(
            planarVelocity, plannedPlanarVelocity, acceleration, Time.deltaTime);
        Vector3 move = transform.right * planarVelocity.x +
            transform.forward * planarVelocity.y;

        if (flying)
        {
            // Flight: vertical is a separate controlled axis. Space/Shift steer
            // velocity, and releasing both brakes rather than sharing a jump
            // impulse.
            float vertical = 0f;
            if (!waitForMovementButtonsNeutral)
            {
                if (Input.GetKey(KeyCode.Space) || GamepadInput.JumpHeld) vertical += 1f;
                if (Input.GetKey(KeyCode.LeftShift) ||
                    Input.GetKey(KeyCode.RightShift) ||
                    // The gamepad descend button yields while a lamp is
                    // carried or Esc was claimed this frame.
                    (GamepadInput.DescendHeld &&
                     !DorsatorLamps.IsCarryingLamp &&
                     !DorsatorGate.EscClaimedThisFrame)) vertical -= 1f;
            }
            // Releasing both vertical keys eases vertical speed to zero at flightAcceleration
            // instead of stopping instantly.
            verticalVelocity = Mathf.MoveTowards(
                verticalVelocity, vertical * flyVerticalSpeed,
                flightAcceleration * Time.deltaTime);
            characterController.Move(
                (move + Vector3.up * verticalVelocity) * Time.deltaTime);
        }
        else
        {
            // Walking: jump impulse + gravity on the independent vertical axis.
            if (characterController.isGrounded)
            {
                // A small constant downward speed keeps isGrounded true on the next frame; zero
                // can let it flicker.
                verticalVelocity = -1f;   // small downward nudge to stay grounded
                if (jumpPressed)
                    verticalVelocity = EffectiveJumpSpeed;
            }
            else
            {
                verticalVelocity += gravity * Time.deltaTime;
            }
            characterController.Move(
                (move + Vector3.up * verticalVelocity) * Time.deltaTime);
        }

        // Safety fallback: if we somehow fall through the floor, tp
        // up and zero the vertical velocity.
        if (transform.position.y < -50f)
        {
            // CharacterController overrides transform changes while enabled, so it is disabled
            // around the teleport.
            characterController.enabled = false;   // CC must be off to reposition
            transform.position = new Vector3(transform.position.x, 3f, transform.position.z);
            characterController.enabled = true;
            verticalVelocity = 0f;
        }

        // Mouse yaw/pitch look.
        float mouseX = Input.GetAxis("Mouse X") * mouseSensitivity;
        float mouseY = Input.GetAxis("Mouse Y") * mouseSensitivity;
        Vector2 rawLook = GamepadInput.Look;
        if (waitForGamepadLookNeutral)
        {
            // Unlike planar input, the look latch needs an exact zero, with no dead zone.
            if (rawLook.sqrMagnitude <= 0f) waitForGamepadLookNeutral = false;
            else rawLook = Vector2.zero;
        }
        Vector2 gamepadLookDegrees = rawLook *
            Mathf.Max(0f, gamepadLookDegreesPerSecond) * Time.deltaTime;
        transform.Rotate(Vector3.up * (mouseX + gamepadLookDegrees.x));
        verticalRotation -= (mouseY + gamepadLookDegrees.y);
        verticalRotation = Mathf.Clamp(
            verticalRotation, -upDownRange, upDownRange);
        playerCamera.transform.localRotation = Quaternion.Euler(verticalRotation, 0, 0);
    }

    /// A centered axis is zero; a diagonal keyboard/stick vector cannot exceed
    /// unit magnitude.
    public static Vector2 ShapePlanarInput(Vector2 input, float deadZone)
    {
        if (input.sqrMagnitude <= deadZone * deadZone) return Vector2.zero;
        // Only vectors over length 1 are normalized; a partial stick tilt keeps its analogue
        // magnitude. Keyboard diagonal (1,1) becomes about (0.707, 0.707).
        return input.sqrMagnitude > 1f ? input.normalized : input;
    }

    /// Frame-rate independent approach to requested planar velocity.
    public static Vector2 StepPlanarVelocity(
        Vector2 current, Vector2 target, float acceleration,
        float deltaTime)
    {
        // Negative acceleration or delta is treated as zero, so velocity never moves away from the
        // target.
        return Vector2.MoveTowards(
            current, target,
            Mathf.Max(0f, acceleration) * Mathf.Max(0f, deltaTime));
    }

        private float lastWPressTime = -10f;
        private float lastSpacePressTime = -10f;

    /// Required at every blocking transition boundary.  Capture the current
    /// hardware intent so an old WASD/stick/button press cannot inherit speed or
    /// gravity when the modal closes.
    public void SuspendMovementForModal()
    {
        canMove = false;
        ClearMovementState();
        ArmNeutralLatches();
    }

    /// Call immediately before a modal removes its mouse lock.  A continued
    /// planar latch ignores exit/confirm repeats but permits mouse-look.
    public void ResumeMovementAfterModal(
        bool requirePlanarNeutral = true)
    {
        canMove = true;
        ClearMovementState();
        // Latches are set only for input actually held now, unlike suspension, which arms all of
        // them.
        waitForPlanarNeutral = requirePlanarNeutral &&
            ReadPlanarInput().sqrMagnitude >
                movementDeadZone * movementDeadZone;
        waitForGamepadLookNeutral = GamepadInput.Look.sqrMagnitude > 0f;
        waitForMovementButtonsNeutral = MovementButtonsHeld();
    }

    private void ClearMovementState()
    {
        planarVelocity = Vector2.zero;
        verticalVelocity = 0f;
        currentSpeed = moveSpeed;
        lastWPressTime = -10f;
        lastSpacePressTime = -10f;
    }

    private void ArmNeutralLatches()
    {
        waitForPlanarNeutral = true;
        waitForGamepadLookNeutral = true;
        waitForMovementButtonsNeutral = true;
    }

    private static Vector2 ReadPlanarInput()
    {
        Vector2 keyboard = new Vector2(
            (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)
                ? 1f : 0f) -
            (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)
                ? 1f : 0f),
            (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)
                ? 1f : 0f) -
            (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)
                ? 1f : 0f));
        Vector2 gamepad = GamepadInput.Move;
        // Simultaneous keyboard and stick input are not a vector blend; a
        // tiny stick rest axis must not veto a deliberate keyboard direction.
        return keyboard.sqrMagnitude >= gamepad.sqrMagnitude ? keyboard : gamepad;
    }

    private static bool MovementButtonsHeld()
    {
        return Input.GetKey(KeyCode.Space) ||
            Input.GetKey(KeyCode.LeftShift) ||
            Input.GetKey(KeyCode.RightShift) ||
            GamepadInput.JumpHeld || GamepadInput.DescendHeld ||
            GamepadInput.SprintHeld;
    }
}
