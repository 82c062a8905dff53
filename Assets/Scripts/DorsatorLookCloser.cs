/*
 * Narrows the main camera's field of view while a key is held and the CanStartLookCloser
 * conditions pass, then eases back out. Update starts zoom only on a key press, ends it on release
 * or once the conditions fail, and sets returning so the ease-out runs until within 0.01°. When
 * idle, it keeps copying the camera's current field of view into the base, so outside changes are
 * adopted. SetBaseFieldOfView sends external changes through the instance, or straight to the main
 * camera when none exists.
 */
using UnityEngine;

/// <summary>
/// First-person look-closer zoom. Holding the bound key narrows the camera FOV;
/// when the key is released or zooming is no longer allowed, the view returns
/// to the base FOV smoothly instead of snapping.
/// </summary>
[DisallowMultipleComponent]
public sealed class DorsatorLookCloser : MonoBehaviour {
    /// <summary>
    /// Lets the static SetBaseFieldOfView reach the live component.
    /// </summary>
    private static DorsatorLookCloser instance;

    [SerializeField] private KeyCode lookCloserKey = KeyCode.Q;
    /// <summary>
    /// With base 60 and multiplier 0.5 the target is 30. With base 30 it would be 15, which the 18
    /// minimum raises to 18.
    /// </summary>
    [SerializeField, Range(0.3f, 0.8f)]
    private float fieldOfViewMultiplier = 0.5f;
    [SerializeField, Range(10f, 30f)]
    private float minimumFieldOfView = 18f;
    [SerializeField, Range(1f, 30f)]
    private float zoomInSharpness = 13f;
    [SerializeField, Range(1f, 30f)]
    private float zoomOutSharpness = 17f;

    private float baseFieldOfView = 60f;
    private Camera playerCamera;
    private FirstPersonController player;
    private CardInteraction cardInteraction;
    private bool baseFieldOfViewSet;
    private bool zoomActive;
    private bool returning;

    private void Awake() => instance = this;

    private void OnDestroy() {
        if (instance == this) instance = null;
    }

    private void Start() {
        ResolveReferences();
        if (!baseFieldOfViewSet && playerCamera != null) {
            baseFieldOfView = playerCamera.fieldOfView;
            baseFieldOfViewSet = true;
        }
    }

    private void Update() {
        ResolveReferences();
        if (playerCamera == null) return;

        // Carrying a camera is always passed as false here.
        bool canZoom = CanStartLookCloser(
            DorsatorGate.WorldInputBlocked,
            player != null && player.canMove,
            cardInteraction != null && cardInteraction.HeldCard != null,
            DorsatorLamps.IsCarryingLamp,
            false,
            Cursor.lockState == CursorLockMode.Locked);

        // Zoom starts only on a fresh press; holding the key while the conditions become true does
        // not start it.
        if (Input.GetKeyDown(lookCloserKey)) {
            zoomActive = canZoom;
            if (zoomActive) DorsatorAudio.PlayUi(DorsatorSfxCue.LookCloserStart, 0.35f, 1f);
        }
        if (zoomActive) {
            if (!Input.GetKey(lookCloserKey) || !canZoom) {
                zoomActive = false;
                returning = true;
                DorsatorAudio.PlayUi(DorsatorSfxCue.LookCloserLeave, 0.30f, 1f);
            }
        } else if (!returning) {
            // While idle and not returning, the current field of view becomes the base and nothing
            // is eased.
            baseFieldOfView = playerCamera.fieldOfView;
            baseFieldOfViewSet = true;
            return;
        }

        float target = zoomActive
            ? CalculateTargetFieldOfView(baseFieldOfView, fieldOfViewMultiplier, minimumFieldOfView)
            : baseFieldOfView;
        float sharpness = zoomActive ? zoomInSharpness : zoomOutSharpness;
        // Unscaled time keeps the zoom moving while the time scale is zero.
        playerCamera.fieldOfView = StepFieldOfView(
            playerCamera.fieldOfView, target, sharpness, Time.unscaledDeltaTime);

        // Snapping to exact equality lets returning end, so the next idle frame records a clean
        // base.
        if (!zoomActive && Mathf.Abs(playerCamera.fieldOfView - target) < 0.01f) {
            playerCamera.fieldOfView = target;
            returning = false;
        }
    }

    private void ResolveReferences() {
        if (playerCamera == null) playerCamera = Camera.main;
        if (player == null) player = FindFirstObjectByType<FirstPersonController>();
        if (cardInteraction == null)
            cardInteraction = FindFirstObjectByType<CardInteraction>();
    }

    private void ApplyBaseFieldOfView(float value) {
        // Clamped to 10..120°. During a zoom or return, the camera is left alone and the new base
        // only changes the target.
        baseFieldOfView = Mathf.Clamp(value, 10f, 120f);
        baseFieldOfViewSet = true;
        ResolveReferences();
        if (playerCamera != null && !zoomActive && !returning)
            playerCamera.fieldOfView = baseFieldOfView;
    }

    public static void SetBaseFieldOfView(float value) {
        if (instance != null) instance.ApplyBaseFieldOfView(value);
        else {
            var camera = Camera.main;
            // Without an instance, the value is written straight to the main camera.
            if (camera != null) camera.fieldOfView = value;
        }
    }

    public static bool CanStartLookCloser(bool worldInputBlocked,
        bool canMove, bool hasHeldCard, bool carryingLamp,
        bool carryingCamera, bool cursorLocked) {
        return !worldInputBlocked
            && canMove
            && !hasHeldCard
            && !carryingLamp
            && !carryingCamera
            && cursorLocked;
    }

    public static float CalculateTargetFieldOfView(
        float baseFov, float multiplier, float minimumFov) {
        return Mathf.Max(minimumFov, baseFov * multiplier);
    }

    public static float StepFieldOfView(
        float current, float target, float sharpness, float deltaTime) {
        // With sharpness 13 at 60 fps, the blend is about 0.195, so the field of view goes from 60
        // toward 30 and reaches about 54.15 in one frame.
        if (deltaTime <= 0f) return current;
        float blend = 1f - Mathf.Exp(-Mathf.Max(0f, sharpness) * deltaTime);
        float next = Mathf.Lerp(current, target, blend);
        return Mathf.Abs(next - target) < 0.001f ? target : next;
    }
}
