/*
 * Runs a close-reading mode for the held card. A key or gamepad press becomes an intent, and
 * SubmitIntent routes toggle, close and flip requests to Enter, BeginExit and Flip. While active,
 * Update steps springs for flip and tilt, eases zoom, moves pan within a zoom-dependent range and
 * adds slow drift. It then hands the resulting camera-local pose to the hand pose driver. Entrance
 * and exit blend between the grip pose and that reading pose along a smootherstep curve with a
 * small upward arc. Finish restores camera near clip, player movement, presentation context and
 * the interaction session; it also runs if the card or camera vanishes mid-inspection.
 */
using UnityEngine;

public class DorsatorInspect : MonoBehaviour {
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this component.
    /// </summary>
    public static DorsatorInspect Instance { get; private set; }

    /// <summary>
    /// The card sits BaseDist away at zoom 0 and MinDist away at full zoom, before the
    /// field-of-view scale. ZoomCurve makes effZoom = zoomCur^1.35, so 0.5 becomes about 0.39.
    /// </summary>
    private const float BaseDist = 0.62f;
    private const float MinDist = 0.1f;
    private const float ZoomCurve = 1.35f;
    /// <summary>
    /// Tilt and drift are multiplied by 1 - 0.85 * effZoom, so only 15% of each remains at full
    /// zoom.
    /// </summary>
    private const float TiltZoomDamp = 0.85f;
    private const float TiltGain = 1.6f;
    private const float TiltMaxX = 10f;
    private const float TiltMaxY = 14f;
    /// <summary>
    /// The tilt target is multiplied by exp(-1.4 * dt) every frame, which halves it in about 0.5 s
    /// once input stops.
    /// </summary>
    private const float TiltReturn = 1.4f;
    private const float TiltOmega = 16f;
    private const float TiltZeta = 0.8f;
    private const float FlipOmega = 11f;
    private const float FlipZeta = 0.75f;
    private const float ZoomGain = 1.1f;
    private const float ZoomEase = 9f;
    private const float ZoomEaseFlip = 18f;
    /// <summary>
    /// Holding the gamepad zoom axis at 1 for one second moves zoomTarget by 0.75, because the
    /// division by ZoomGain in Update cancels the later multiplication.
    /// </summary>
    private const float GamepadZoomPerSecond = 0.75f;
    private const float GamepadTiltPerSecond = 35f;
    private const float DriftDeg = 0.2f;
    private const float DriftPosAmp = 0.0008f;

    [Header("Inspect transitions")]
    [Tooltip("Seconds from the exact held pose to the centered reading pose.")]
    [SerializeField] private float enterDuration = 0.38f;
    [Tooltip("Seconds from the current reading pose back to the exact held pose.")]
    [SerializeField] private float exitDuration = 0.30f;
    [Tooltip("Small camera-local lift in the middle of the entrance path.")]
    [SerializeField] private float enterArc = 0.035f;
    [Tooltip("Small camera-local lift as the card returns to the hand grip.")]
    [SerializeField] private float exitArc = 0.018f;
    /// <summary>
    /// Pan speed runs from panSpeedOut at zoom 0 to panSpeedIn at full zoom. The pan range is
    /// effZoom * panRangeMax, so the card cannot pan at all when unzoomed.
    /// </summary>
    [Header("Inspect WASD precision")] [SerializeField] private float panSpeedOut = 0.55f;
    [SerializeField] private float panSpeedIn = 0.30f;
    [SerializeField] private float panRangeMax = 0.85f;
    [SerializeField] private float panAcceleration = 4.8f;
    [SerializeField] private float panBraking = 9.5f;
    [SerializeField] private float panFollowTime = 0.055f;
    [Range(0f,0.25f)]
    [SerializeField] private float panDeadZone = 0.08f;

    private CardInteraction interaction;
    private CardHandPoseDriver handPoseDriver;
    private FirstPersonController player;
    private Camera cam;
    private bool active, flipped;
    /// <summary>
    /// flipCur is in degrees, with 0 showing the front and 180 the back. zoomCur and zoomTarget
    /// stay within 0..1.
    /// </summary>
    private float flipCur, flipVel, zoomCur, zoomTarget;
    /// <summary>
    /// panTarget is integrated from panVelocity; panCur follows it through SmoothDamp and is the
    /// value actually applied.
    /// </summary>
    private Vector2 panCur, panTarget, panVelocity, panFollowVelocity;
    /// <summary>
    /// While false, pan input is zeroed until keys or stick return inside the dead zone, so a
    /// movement key still held as inspection opens does not pan the card.
    /// </summary>
    private bool panInputArmed;
    private Vector2 tilt, tiltVel, tiltTarget;
    /// <summary>
    /// Holds the camera's near clip from Enter so that Finish can restore it.
    /// </summary>
    private float savedNearClip = 0.3f;
    /// <summary>
    /// Zoom sounds are throttled to one every 0.12 s of unscaled time.
    /// </summary>
    private float lastZoomCueAt = -1f;
    /// <summary>
    /// Records which hint text is shown, so Update can refresh it when the input device changes.
    /// </summary>
    private bool gamepadHint;
    // Entrance animation: between grip pose and centered inspection pose.
    private bool entering;
    private float enterT;
    private Vector3 enterStartPos;
    private Quaternion enterStartRot;
    // ESC exit animation: between inspection pose and grip pose.
    private bool closing;
    private float closeT;
    /// <summary>
    /// heldPos and heldRot are the grip pose that the exit animation returns to.
    /// </summary>
    private Vector3 heldPos;
    private Vector3 closeStartPos;
    private Quaternion heldRot, closeStartRot;

    void Awake() => Instance = this;

    void OnDestroy() {
        // Clears the reading presentation even if the object is destroyed mid-inspection.
        CardPresentationContext.Reset();
        if (Instance == this) Instance = null;
    }

    // Damped spring step toward target (underdamped or critically damped).
    public static void StepDampedSpring(ref float x, ref float v, float target, float omega, float zeta, float dt) {
        if (dt <= 0f || omega <= 0f) return;
        float x0 = x - target;
        // A zeta of 0.999 or more uses the critically damped formula, whose damped frequency would
        // otherwise be zero.
        if (zeta < 0.999f) {
            float alpha = omega * Mathf.Max(0f, zeta);
            // The 0.0001 floor keeps wd above zero just below zeta 1, which protects the divisions
            // by wd.
            float wd = omega * Mathf.Sqrt(Mathf.Max(0.0001f, 1f - zeta * zeta));
            float exp = Mathf.Exp(-alpha * dt);
            float cos = Mathf.Cos(wd * dt);
            float sin = Mathf.Sin(wd * dt);
            float nextX = exp * (x0 * cos + (v + alpha * x0) / wd * sin);
            float nextV = exp * (v * cos - (omega * omega * x0 + alpha * v) / wd * sin);
            x = target + nextX;
            v = nextV;
        } else {
            float e = Mathf.Exp(-omega * dt);
            float mix = v + omega * x0;
            x = target + (x0 + mix * dt) * e;
            v = (v - omega * mix * dt) * e;
        }
    }

    // Quintic smootherstep used for the enter and exit transitions.
    public static float SmootherStep(float t) {
        // The first and second derivatives are zero at both ends. For example, t = 0.25 gives
        // 0.1035 and t = 0.5 gives 0.5.
        t = Mathf.Clamp01(t);
        return t * t * t * (t * (t * 6f - 15f) + 10f);
    }

    void Update() {
        // References are looked up lazily on every frame until found, so scene objects that appear
        // later are picked up.
        if (interaction == null) interaction = FindFirstObjectByType<CardInteraction>();
        if (handPoseDriver == null)
            handPoseDriver = interaction != null
                ? interaction.HandPoseDriver
                : FindFirstObjectByType<CardHandPoseDriver>();
        if (player == null) player = FindFirstObjectByType<FirstPersonController>();
        if (cam == null) cam = Camera.main;
        // The gate conditions match SubmitIntent's InspectToggle branch, so a press here enters
        // only when Enter would be allowed.
        if (!active) {
            if (interaction != null
                && interaction.HeldCard != null
                && interaction.SessionState != CardInteractionState.Pinning
                && !DorsatorGate.WorldInputBlocked
                && (Input.GetKeyDown(KeyCode.X) || GamepadInput.InspectPressed)) {
                SubmitIntent(new CardActionIntent(CardActionIntentType.InspectToggle,
                    CardActionIntentSource.Human, default(Vector3)));
            }
            return;
        }
        Transform t = interaction != null && interaction.HeldCard != null ? interaction.HeldCard.transform : null;
        // Losing the card or camera mid-inspection ends the session at once instead of leaving it
        // active.
        if (t == null || cam == null) { Finish(); return; }
        float dt = Time.deltaTime;
        if (closing) {
            // During the exit, Escape or cancel is only claimed through DorsatorGate; no other
            // inspect input is read until the card is back at its grip.
            if (Input.GetKeyDown(KeyCode.Escape) || GamepadInput.CancelPressed) DorsatorGate.ClaimEsc();
            closeT += dt;
            // The 0.01 floor guards a zero duration. With exitDuration 0.30 and closeT 0.15, prog
            // and curve are both 0.5 and the arc adds its full 0.018 lift.
            float prog = Mathf.Clamp01(closeT / Mathf.Max(0.01f, exitDuration));
            float curve = SmootherStep(prog);
            handPoseDriver?.ApplyLocalPose(
                Vector3.LerpUnclamped(closeStartPos, heldPos, curve) + Vector3.up * (Mathf.Sin(curve * Mathf.PI) * exitArc),
                Quaternion.SlerpUnclamped(closeStartRot, heldRot, curve));
            if (prog >= 1f) Finish();
            return;
        }
        // Swaps the hint text when the player changes between keyboard and gamepad.
        if (gamepadHint != GamepadInput.Active) RefreshHint();
        if (Input.GetKeyDown(KeyCode.X) || Input.GetKeyDown(KeyCode.Escape)
            || GamepadInput.InspectPressed || GamepadInput.CancelPressed) {
            SubmitIntent(new CardActionIntent(CardActionIntentType.InspectClose,
                CardActionIntentSource.Human, t.position));
            // Returns so that no pose is applied on this frame; the closing branch takes over from
            // the next one.
            return;
        }
        if (Input.GetMouseButtonDown(1) || GamepadInput.InteractPressed) {
            SubmitIntent(new CardActionIntent(CardActionIntentType.InspectFlip, CardActionIntentSource.Human,
                t.position));
        }
        float flipTarget = flipped ? 180f : 0f;
        float previousFlip = flipCur;
        StepDampedSpring(ref flipCur, ref flipVel, flipTarget, FlipOmega, FlipZeta, dt);
        // The product is negative only when the previous and current angles lie on opposite sides
        // of 90°, for example 85 to 97 gives -5 * 7. The cue and glitch therefore fire once per
        // turn, in either direction, at the edge-on moment.
        if ((previousFlip - 90f) * (flipCur - 90f) < 0f) {
            DorsatorAudio.PlayCue(DorsatorSfxCue.InspectFlip, t.position, 0.44f,
                flipped ? 0.98f : 1.02f);
            DorsatorGlitch.Trigger(0.18f);
        }
        // The flip counts as animating until it is within 5° of its target, and during that time
        // zoom eases at the faster rate.
        bool flipAnimating = Mathf.Abs(flipCur - flipTarget) > 5f;
        // Zoom. Scroll-up = closer. Eases faster while the card is turning.
        float zoomIn = Input.GetAxis("Mouse ScrollWheel") + GamepadInput.ZoomAxis * GamepadZoomPerSecond * dt / ZoomGain;
        // The gamepad term is divided by ZoomGain because the next step multiplies by it again.
        if (Mathf.Abs(zoomIn) > 0.0001f) {
            float beforeZoom = zoomTarget;
            zoomTarget = Mathf.Clamp01(zoomTarget + zoomIn * ZoomGain);
            // A sound plays only if the clamp let the target actually move and 0.12 s have passed.
            // Its pitch falls from 1.08 to 0.92 as zoom deepens.
            if (Mathf.Abs(zoomTarget - beforeZoom) > 0.001f
                && Time.unscaledTime - lastZoomCueAt > 0.12f) {
                DorsatorAudio.PlayCue(DorsatorSfxCue.InspectZoom, t.position, 0.14f,
                    Mathf.Lerp(1.08f, 0.92f, zoomTarget));
                lastZoomCueAt = Time.unscaledTime;
            }
        }
        float zoomOmega = flipAnimating ? ZoomEaseFlip : ZoomEase;
        // Frame-rate independent easing: at ZoomEase 9 and 60 fps, each frame closes about 14% of
        // the gap.
        zoomCur = Mathf.Lerp(zoomCur, zoomTarget, 1f - Mathf.Exp(-zoomOmega * dt));
        float effZoom = Mathf.Pow(zoomCur, ZoomCurve);
        Vector2 rawPan = ReadPanInput();
        if (!panInputArmed) {
            if (rawPan.sqrMagnitude <= panDeadZone * panDeadZone) panInputArmed = true;
            else rawPan = Vector2.zero;
        }
        // Keyboard and gamepad input is shaped into one planar direction
        // before maximum speed is chosen.
        Vector2 targetDir = FirstPersonController.ShapePlanarInput(rawPan, panDeadZone);
        // At effZoom 0.5 the maximum speed is 0.425, halfway between 0.55 and 0.30.
        float maxSpeed = Mathf.Lerp(panSpeedOut, panSpeedIn, effZoom);
        Vector2 targetVelocity = targetDir * maxSpeed;
        // Braking (9.5) is about twice as strong as acceleration (4.8), so the card stops more
        // quickly than it starts.
        float rate = targetDir.sqrMagnitude > 0f ? panAcceleration : panBraking;
        panVelocity = Vector2.MoveTowards(panVelocity, targetVelocity, rate * dt);
        // At effZoom 0 the range is 0 and the pan is clamped to centre; at full zoom it reaches
        // ±0.85 on each axis.
        float range = effZoom * panRangeMax;
        var proposedPan = panTarget + panVelocity * dt;
        var boundedPan = new Vector2(Mathf.Clamp(proposedPan.x, -range, range), Mathf.Clamp(proposedPan.y, -range, range));
        // Stop the velocity on any axis that hit the pan range.
        if (!Mathf.Approximately(proposedPan.x, boundedPan.x)) panVelocity.x = 0f;
        if (!Mathf.Approximately(proposedPan.y, boundedPan.y)) panVelocity.y = 0f;
        panTarget = boundedPan;
        // The 0.001 floor keeps SmoothDamp from receiving a zero smoothing time.
        panCur = Vector2.SmoothDamp(panCur, panTarget, ref panFollowVelocity,
            Mathf.Max(0.001f, panFollowTime), Mathf.Infinity, dt);
        // Mouse/stick tilt springs toward a target that decays back to zero.
        Vector2 gamepadLook = GamepadInput.Look * (GamepadTiltPerSecond * dt);
        // Mouse Y adds to pitch within ±10° and mouse X subtracts from yaw within ±14°. The clamp
        // runs before the decay, so a target can never exceed these limits.
        tiltTarget.x = Mathf.Clamp(tiltTarget.x + Input.GetAxis("Mouse Y") * TiltGain + gamepadLook.y,
            -TiltMaxX, TiltMaxX);
        tiltTarget.y = Mathf.Clamp(tiltTarget.y - Input.GetAxis("Mouse X") * TiltGain - gamepadLook.x,
            -TiltMaxY, TiltMaxY);
        float returnK = Mathf.Exp(-TiltReturn * dt);
        tiltTarget *= returnK;
        // Each tilt axis springs separately toward its decaying target, with omega 16 and zeta
        // 0.8.
        StepDampedSpring(ref tilt.x, ref tiltVel.x, tiltTarget.x, TiltOmega, TiltZeta, dt);
        StepDampedSpring(ref tilt.y, ref tiltVel.y, tiltTarget.y, TiltOmega, TiltZeta, dt);
        // Living reading: layered low-frequency drift in angle and depth, so the
        // card and the letters on it never hold a dead-still camera while reading.
        float time = Time.time;
        // motionActivity reaches 1 whenever pan input or pan speed is at full. For example, drift
        // is 1 at rest and unzoomed, but only (1 - 0.85) * (1 - 0.8) = 0.03 at full zoom while
        // moving.
        float motionActivity = Mathf.Clamp01(
            targetDir.magnitude + panVelocity.magnitude / Mathf.Max(0.01f, maxSpeed));
        float driftAmount = (1f - TiltZoomDamp * effZoom)
                            * (1f - TiltZeta * motionActivity);
        // Two sines at unrelated frequencies, weighted 0.6 and 0.4, keep each drift angle within
        // DriftDeg and stop it repeating visibly.
        float driftV =
            (Mathf.Sin(time * 0.53f) * 0.6f + Mathf.Sin(time * 0.91f + 1.7f) * 0.4f) * DriftDeg * driftAmount;
        float driftH =
            (Mathf.Sin(time * 0.41f + 0.9f) * 0.6f + Mathf.Sin(time * 0.77f + 3.1f) * 0.4f) * DriftDeg * driftAmount;
        // This offset is added to the vertical pan component below, not to depth.
        float driftZ = Mathf.Sin(time * 0.47f) * DriftPosAmp * driftAmount;
        // Keep the card's on-screen size constant as the field of view varies.
        float frustumScale = Mathf.Tan(60f * Mathf.Deg2Rad / 2f)
                             / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // frustumScale is 1 at a 60° field of view. At 30° it is tan 30° / tan 15°, about 2.15, so
        // the whole offset moves that much farther out.
        float baseDist = Mathf.Lerp(BaseDist, MinDist, effZoom);
        Vector3 targetPos = new Vector3(panCur.x, panCur.y + driftZ, baseDist) * frustumScale;
        float tiltScale = 1f - TiltZoomDamp * effZoom;
        // Drift is applied outermost, then the fixed 90° pitch and 180° yaw with scaled tilt. The
        // flip is last, about the card's own forward axis.
        Quaternion targetRot = Quaternion.Euler(driftV, driftH, 0f)
            * Quaternion.Euler(90f - tilt.x * tiltScale, 180f + tilt.y * tiltScale, 0f)
            * Quaternion.AngleAxis(flipCur, Vector3.forward);
        // The entrance blends toward the live reading pose, so zoom, pan and tilt input already
        // steer where it lands. A roll of up to 0.8° peaks midway and is gone at the end.
        if (entering) {
            enterT += dt;
            float prog = Mathf.Clamp01(enterT / Mathf.Max(0.01f, enterDuration));
            float curve = SmootherStep(prog);
            handPoseDriver?.ApplyLocalPose(
                Vector3.LerpUnclamped(enterStartPos, targetPos, curve)
                + Vector3.up * (Mathf.Sin(curve * Mathf.PI) * enterArc * frustumScale),
                Quaternion.SlerpUnclamped(enterStartRot, targetRot, curve)
                * Quaternion.AngleAxis(Mathf.Sin(curve * Mathf.PI) * TiltZeta, Vector3.forward));
            if (prog >= 1f) entering = false;
        } else handPoseDriver?.ApplyLocalPose(targetPos, targetRot);
    }

    // Inspection does not orbit: the card slides and tips toward the camera
    // while the viewpoint stays put.
    void Enter() {
        // Only reached from SubmitIntent after its checks, so interaction and HeldCard are
        // non-null here.
        active = true;
        closing = false;
        DorsatorGate.InspectActive = true;
        CardPresentationContext.Set(
            CardPresentationMode.Reading, CardPresentationFocus.CardFront);
        interaction.BeginInspectSession();
        if (player != null) player.SuspendMovementForModal();
        if (cam != null) {
            // The near clip drops to 0.04 because the card can come as close as 0.1 times
            // frustumScale.
            savedNearClip = cam.nearClipPlane;
            cam.nearClipPlane = 0.04f;
        }
        flipped = false; flipCur = 0f; flipVel = 0f;
        zoomCur = 0f; zoomTarget = 0f;
        panCur = Vector2.zero; panTarget = Vector2.zero;
        panVelocity = Vector2.zero; panFollowVelocity = Vector2.zero;
        // Arms pan input only if no pan keys or stick are being held as inspection opens.
        panInputArmed = ReadPanInput().sqrMagnitude <= panDeadZone * panDeadZone;
        tilt = Vector2.zero; tiltVel = Vector2.zero; tiltTarget = Vector2.zero;
        lastZoomCueAt = -1f;
        Transform held = interaction.HeldCard.transform;
        CardInteractionEvents.Raise(new CardInteractionEventData(
            CardInteractionEventType.InspectStarted, CardId(held.gameObject),
            held.position, default, CardPlacementSurface.None, 0f, "reading", null));
        // If no grip pose is available, the exit returns to the card's local pose from the moment
        // inspection began.
        if (!interaction.TryGetHeldGripPose(out heldPos, out heldRot)) {
            heldPos = held.localPosition;
            heldRot = held.localRotation;
        }
        entering = true; enterT = 0f;
        // The entrance starts from wherever the card currently sits in the hand.
        enterStartPos = held.localPosition; enterStartRot = held.localRotation;
        DorsatorGlitch.Trigger(0.35f);
        RefreshHint();
    }

    private static Vector2 ReadPanInput() {
        // Input is negated, and gamepad movement takes priority over keyboard axes whenever the
        // gamepad is active.
        if (GamepadInput.Active) return -GamepadInput.Move;
        return new Vector2(
            -Input.GetAxisRaw("Horizontal"),
            -Input.GetAxisRaw("Vertical"));
    }

    void RefreshHint() {
        // Storing the device here lets Update detect a change and call this method again.
        gamepadHint = GamepadInput.Active;
        DorsatorHints.Show("inspect",
            GameCopy.Get(gamepadHint
                ? "DorsatorInspect.gamepad_controls"
                : "DorsatorInspect.scroll_zoom_wasd_pan_rmb_flip_x_close"), 20);
    }

    /// <summary>
    /// Returns true only if the intent took effect. A toggle enters when inactive and begins the
    /// exit when active. A close needs an active, not-yet-closing session. A flip is accepted
    /// during the entrance but not during the exit.
    /// </summary>
    public bool SubmitIntent(CardActionIntent intent) {
        switch (intent.type) {
            case CardActionIntentType.InspectToggle:
                if (!active && interaction != null && interaction.HeldCard != null
                    && interaction.SessionState != CardInteractionState.Pinning
                    && !DorsatorGate.WorldInputBlocked) { Enter(); return true; }
                if (active && !closing && interaction != null && interaction.HeldCard != null) {
                    BeginExit(interaction.HeldCard.transform);
                    return true;
                }
                return false;
            case CardActionIntentType.InspectClose:
                if (active && !closing && interaction != null && interaction.HeldCard != null) {
                    // Only a human close consumes the coincident Escape press;
                    // queued intents close without one.
                    if (intent.source == CardActionIntentSource.Human && (Input.GetKeyDown(KeyCode.Escape) || GamepadInput.CancelPressed)) DorsatorGate.ClaimEsc();
                    BeginExit(interaction.HeldCard.transform); return true;
                }
                return false;
            case CardActionIntentType.InspectFlip:
                if (active && !closing) { Flip(); return true; }
                return false;
        }
        return false;
    }

    void Flip() {
        Transform held = interaction != null && interaction.HeldCard != null ? interaction.HeldCard.transform : null;
        if (held == null) return;
        // The new focus and the event label both come from the toggled value, so they always agree
        // with the spring target read in Update.
        flipped = !flipped;
        CardPresentationContext.Set(
            CardPresentationMode.Reading,
            flipped ? CardPresentationFocus.CardBack : CardPresentationFocus.CardFront);
        CardInteractionEvents.Raise(new CardInteractionEventData(
            CardInteractionEventType.InspectFlipped, CardId(held.gameObject),
            held.position, default, CardPlacementSurface.None, 0f,
            flipped ? GameCopy.Get("DorsatorInspect.back") : GameCopy.Get("DorsatorInspect.front"), null));
        // The held card's flip spring handles the visible turn. Pan and zoom
        // return gently while it turns.
        zoomTarget = 0f;
        // Only the targets and velocities are reset. panCur keeps its value and glides back
        // through SmoothDamp, while zoomCur eases out.
        panTarget = Vector2.zero;
        panVelocity = Vector2.zero;
        panFollowVelocity = Vector2.zero;
    }

    void BeginExit(Transform card) {
        // Cancelling the entrance lets an exit that begins partway through start from the card's
        // current local pose, with no jump.
        entering = false;
        closing = true; closeT = 0f;
        closeStartPos = card.localPosition; closeStartRot = card.localRotation;
        DorsatorGlitch.Trigger(0.25f);
        DorsatorHints.Hide("inspect");
    }

    void Finish() {
        // Clearing the flags first means the next Update takes the inactive path, even if a later
        // step here fails.
        active = false; entering = false; closing = false;
        DorsatorGate.InspectActive = false;
        Transform held = interaction != null && interaction.HeldCard != null ? interaction.HeldCard.transform : null;
        // With no card left, the event carries a null id and a zero position.
        CardInteractionEvents.Raise(new CardInteractionEventData(
            CardInteractionEventType.InspectFinished, CardId(held != null ? held.gameObject : null),
            held != null ? held.position : Vector3.zero, default, CardPlacementSurface.None, 0f,
            "reading-end", null));
        // Clear the inspection presentation while CardInteraction still owns
        // and animates the card back to its normal grip.
        CardPresentationContext.Reset();
        interaction?.EndInspectSession();
        if (player != null) player.ResumeMovementAfterModal(true);
        // Restores the near clip saved by Enter; if Enter never saved one, the default of 0.3 is
        // used.
        if (cam != null) cam.nearClipPlane = savedNearClip;
        DorsatorHints.Hide("inspect");
    }

    private static string CardId(GameObject card) =>
        card != null ? card.GetComponent<CardData>()?.GetCardId() : null;
}
