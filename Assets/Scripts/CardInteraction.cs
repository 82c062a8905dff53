using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CardInteraction : MonoBehaviour
{
    [Header("Pickup Settings")]
    [Tooltip("How far you can pick up cards from (meters)")]
    [SerializeField] private float pickupRange = 5f;
    [Tooltip("Minimum carry distance. Larger paintings move farther away to fit the view.")]
    [SerializeField] private float cardHoldDistance = 2.25f;
    [Tooltip("Vertical offset of held cards (scroll to adjust)")]
    [SerializeField] private float cardVerticalOffset = -0.15f;
    [Tooltip("Speed of scroll wheel adjustment")]
    [SerializeField] private float scrollSpeed = 0.1f;
    [Header("Pinning & Animation")]
    [Tooltip("Enable verbose pinning logs")]
    [SerializeField] private bool pinningDebug = false;
    [Tooltip("Debug ray duration for pinning visualization")]
    [SerializeField] private float raycastDistance = 0.1f;
    [Tooltip("Surface offset to prevent z-fighting when pinning")]
    [SerializeField] private float pinSurfaceOffset = 0.01f;
    [Header("Magnetic wall hanging")]
    [Tooltip("How close the held card must be to a wall to advertise a hang.")]
    [SerializeField, Min(0.25f)] private float magneticSnapRange = 1.25f;
    [Tooltip("How far the center aim can search for a forgiving magnetic candidate.")]
    [SerializeField, Min(1f)] private float magneticAimRange = 4.5f;
    [Tooltip("Radius around the center aim; makes near-miss surface clicks intentional.")]
    [SerializeField, Range(0.02f, 0.5f)] private float magneticAimRadius = 0.2f;
    [Tooltip("Small separation from the surface so the preview and final card do not z-fight.")]
    [SerializeField, Range(0.005f, 0.1f)] private float magneticSurfaceOffset = 0.045f;
    [Tooltip("Seconds the card takes to glide from where it lay into the hand.")]
    [SerializeField] private float pickupGlideSeconds = 0.55f;
    private static readonly Vector3[] MagneticProbeDirections =
    {
        Vector3.down, Vector3.forward, Vector3.back, Vector3.left, Vector3.right,
        new Vector3(1, 0, 1).normalized, new Vector3(1, 0, -1).normalized,
        new Vector3(-1, 0, 1).normalized, new Vector3(-1, 0, -1).normalized,
    };
    private readonly RaycastHit[] magneticHitBuffer = new RaycastHit[32];
    [Tooltip("A nearby structural wall can catch the held work within this distance.")]
    [SerializeField] private float pinWallMagnetRange = 1.5f;

    [Header("References")]
    [SerializeField] private CardManager cardManager;

    private Camera playerCamera;
    private FirstPersonController fpsController;
    private LineRenderer laserPointer;
    private CardFocusTargeter cardFocusTargeter;
    private CardPlacementPreview placementPreview;
    private CardHandPoseDriver handPoseDriver;
    private GameObject heldCard;
    public GameObject HeldCard => heldCard;
    // Roll of the held card in degrees (90-degree steps).
    private float heldRoll = 0f;
    public float HeldAngle => heldRoll;

    /// <summary>
    /// Rolls the held card by the given degrees. False when no card is held or
    /// there is no room to turn it; the caller decides what to do about that.
    /// </summary>
    public bool RotateHeldDegrees(float degrees)
    {
        if (heldCard == null || isPinningMode || DorsatorGate.InspectActive) return false;
        float wasRoll = heldRoll;
        // Keeps the roll in [0, 360): three presses of 90 from 270 give 0, not 360, so HeldAngle
        // and the rotate hint never show a growing number.
        heldRoll = Mathf.Repeat(heldRoll + degrees, 360f);
        // Tests the new roll at the carry pose it would get; CarryDistance already reads the new
        // heldRoll, so a turned wide painting is tested at its longer fit distance.
        Vector3 pos = playerCamera.transform.position + playerCamera.transform.forward * CarryDistance
                      + playerCamera.transform.up * cardVerticalOffset;
        if (!handPoseDriver.TryConstrain(pos, playerCamera.transform.rotation * GripRotation, out _))
        {
            // Undoes the roll when the hand cannot fit the turned card, so heldRoll never
            // describes a pose that was refused.
            heldRoll = wasRoll;
            DorsatorHints.Flash(GameCopy.Get("CardInteraction.not_enough_room_to_rotate"), 2.5f);
            return false;
        }
        // A rotation is already a player action; never make it watch a pickup glide.
        pickupStartedAt = Time.time - pickupGlideSeconds;
        UpdateHeldCardPosition();
        return true;
    }
    private bool isPinningMode = false;
    private CardInteractionState sessionState = CardInteractionState.Focused;
    private Vector3 grabOriginPos;
    private Quaternion grabOriginRot;
    private bool grabWasPinned;
    private float pickupStartedAt;
    public bool TryGetRestingPose(GameObject card, out Vector3 position, out Quaternion rotation, out bool pinned)
    {
        position = grabOriginPos;
        rotation = grabOriginRot;
        pinned = grabWasPinned;
        // The pose outputs are always filled from the last grab; the result says whether they
        // belong to the given card, and is false for null or for any card not held now.
        return card != null && card == heldCard;
    }
    private Vector3 currentPinTarget;
    private Vector3 currentPinNormal;
    private bool currentPinIsWall;
    public CardInteractionState SessionState => sessionState;
    public CardHandPoseDriver HandPoseDriver => handPoseDriver;
    public GameObject FocusedCard => cardFocusTargeter?.FocusedCard;
    private CardPlacementPreview PlacementPreview => placementPreview ?? (placementPreview = new CardPlacementPreview(transform));
    private CardPlacementCandidate tapPlacement;
    private bool placementPreviewWasValid;
    private CardPlacementSurface placementPreviewKind = CardPlacementSurface.None;
    private Vector3 placementPreviewPosition = Vector3.zero;
    private float defaultCardVerticalOffset;
    private float defaultHoldDistance;
    private Coroutine heldCardUpdateCoroutine;
    private Coroutine pinningModeCoroutine;
    private string lastHint;
    private Renderer heldCardRenderer;
    private static readonly WaitForSeconds PinningTick = new WaitForSeconds(0.05f);
    /// <summary>
    /// The grip pose is reported relative to the camera. False when the card is not a direct child
    /// of the camera; when the hand cannot reach the wanted pose, the card's current local pose is
    /// reported and the result is still true.
    /// </summary>
    public bool TryGetHeldGripPose(out Vector3 localPosition, out Quaternion localRotation)
    {
        localPosition = new Vector3(0f, cardVerticalOffset, CarryDistance);
        localRotation = GripRotation;
        if (heldCard == null || playerCamera == null || heldCard.transform.parent != playerCamera.transform)
        {
            return false;
        }
        Vector3 desired = playerCamera.transform.TransformPoint(localPosition);
        Quaternion desiredRotation = playerCamera.transform.rotation * localRotation;
        bool fits = handPoseDriver.TryConstrain(desired, desiredRotation, out Vector3 actual);
        localPosition = fits
            ? playerCamera.transform.InverseTransformPoint(actual)
            : heldCard.transform.localPosition;
        if (!fits)
        {
            localRotation = heldCard.transform.localRotation;
        }
        return true;
    }

    /// <summary>
    /// Order matters: the targeter needs the camera from InitializeComponents, and CacheDefaults
    /// takes the inspector values as the baseline that ResetHeldCardOffsets returns to.
    /// </summary>
    void Start()
    {
        InitializeComponents();
        SetupCardFocus();
        SetupCardManager();
        InitializeLaserPointer();
        CacheDefaults();
    }

    void OnEnable()
    {
        ResumeCardFocus();
        // Resumes the carry loop after a disable, since OnDisable stopped every coroutine but left
        // heldCard set.
        if (heldCard != null) StartHeldCardUpdates();
    }

    void OnDisable()
    {
        SuspendCardFocus();
        StopAllUpdateCoroutines();
        placementPreview?.Suspend();
    }

    private void InitializeComponents()
    {
        playerCamera = GetComponentInChildren<Camera>();
        if (playerCamera == null) Debug.LogError("Camera not found as a child of CardInteraction object.");
        
        fpsController = GetComponent<FirstPersonController>();
        if (fpsController == null) Debug.LogError("FirstPersonController not found on the same object as CardInteraction.");

        handPoseDriver = GetComponent<CardHandPoseDriver>();
        // The hand pose driver is required by every carry, pin and placement check, so one is
        // added when the object has none.
        if (handPoseDriver == null) handPoseDriver = gameObject.AddComponent<CardHandPoseDriver>();
        if (GetComponent<HeldArtworkFade>() == null) gameObject.AddComponent<HeldArtworkFade>();
    }

    private void SetupCardManager()
    {
        if (cardManager == null)
        {
            cardManager = Object.FindFirstObjectByType<CardManager>();
            if (cardManager == null) Debug.LogError("CardManager not found in the scene. Please add a CardManager to the scene or assign it in the inspector.");
        }
    }

    private void SetupCardFocus()
    {
        cardFocusTargeter = new CardFocusTargeter(playerCamera, pickupRange);
        cardFocusTargeter.FocusChanged += HandleFocusChanged;
        ResumeCardFocus();
    }

    private void InitializeLaserPointer()
    {
        laserPointer = gameObject.AddComponent<LineRenderer>();
        laserPointer.startWidth = 0.01f;
        laserPointer.endWidth = 0.01f;
        laserPointer.enabled = false;
    }

    void Update()
    {
        // Released is a short state set at the end of a pin, drop or return; the next frame with
        // no card in hand turns it back into Focused.
        if (heldCard == null && sessionState == CardInteractionState.Released)
        {
            // A card can release programmatically (loses support, returns home).
            SetSessionState(CardInteractionState.Focused);
        }
        // Owner seam: the art tool takes the cursor and edits a canvas, not this card.
        cardFocusTargeter?.Tick(
            DorsatorGate.WorldInputBlocked || ArtParcelTool.OwnsInput,
            UnityEngine.Cursor.lockState == CursorLockMode.Locked);
        // The preview is worked out before input is handled, so a click in this frame commits
        // against a preview that is at most one frame old; TryCommitTapPlacement also recalculates
        // before it commits.
        UpdateTapPlacementPreview();
        placementPreview?.Tick(Time.unscaledDeltaTime);
        HandleInputEvents();
        UpdateHint();
    }

    // One hint line for the held card, shown again only when its text changes.
    private void UpdateHint()
    {
        // The hint chain is checked in order: blocked or empty hand hides it, then pinning, then
        // flying on a gamepad, then a valid tap preview, then the plain held text.
        bool gp = GamepadInput.Active;
        string state = DorsatorGate.WorldInputBlocked || heldCard == null ? null
            : isPinningMode
                ? (currentPinIsWall
                    ? GameCopy.Get(gp ? "CardInteraction.controller_pin" : "CardInteraction.release_p_right_mouse_to_hang_q_esc_to_keep_holding")
                    : GameCopy.Get(gp ? "CardInteraction.controller_no_wall" : "CardInteraction.no_wall_release_to_drop_q_esc_to_keep_holding"))
            : gp && fpsController != null && fpsController.IsFlying
                ? GameCopy.Get("CardInteraction.controller_flying_held")
            : TapPreviewActive
                ? GameCopy.Get(gp ? "CardInteraction.controller_hang" : "CardInteraction.click_to_hang")
            : GameCopy.Get(gp ? "CardInteraction.controller_held" : "CardInteraction.click_to_drop_x_to_inspect_1_6_frame");
        // Compares against the last text so Show is called only on a change; null stands for a
        // hidden hint.
        if (state == lastHint) return;
        lastHint = state;
        if (state == null) DorsatorHints.Hide("held");
        else DorsatorHints.Show("held", state, 10);
    }
    
    private void HandleInputEvents()
    {
        if (ArtParcelTool.OwnsInput) return;   // the tool's canvas is not this gripper's to move
        if (DorsatorGate.WorldInputBlocked) return;   // a legible menu is open

        // Gamepad Esc, unless the menu button or another owner already took it this frame.
        bool escPressed = GamepadInput.CancelPressed && !GamepadInput.MenuPressed
                          && !DorsatorGate.EscClaimedThisFrame;

        // Handle pinning mode updates
        if (isPinningMode)
        {
            // Esc, Q or the gamepad cancel leaves pinning mode and keeps the card in hand; the
            // return further down is never reached in pinning mode.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Q) || escPressed)
            {
                if (escPressed) DorsatorGate.ClaimEsc();
                SubmitIntent(new CardActionIntent(CardActionIntentType.PinCancel, CardActionIntentSource.Human));
                return;
            }

        }

        // While flying, the gamepad cancel does not send the card back, so the same button stays
        // free for flight.
        bool returnPressed = escPressed
            && (fpsController == null || !fpsController.IsFlying);
        // Middle mouse or the gamepad cancel puts the held card back where it was picked up,
        // rather than dropping it.
        if (heldCard != null && !isPinningMode
            && (Input.GetMouseButtonDown(2) || returnPressed))
        {
            if (returnPressed) DorsatorGate.ClaimEsc();
            ReturnHeldCard();
            return;
        }

        // A left click over a UI element does not count as a world click.
        bool overUI = Input.GetMouseButtonDown(0)
                      && UnityEngine.EventSystems.EventSystem.current != null
                      && UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject();

        // In pinning mode the gamepad tool button hangs the card.
        if (isPinningMode && GamepadInput.ToolPressed)
        {
            SubmitIntent(new CardActionIntent(CardActionIntentType.PinCommit, CardActionIntentSource.Human));
            return;
        }

        // In pinning mode a primary press is sent as PrimaryDown, which SubmitIntent handles as a
        // cancel of pinning mode, not a drop.
        if (isPinningMode && (Input.GetKeyDown(KeyCode.E)
                              || GamepadInput.InteractPressed
                              || (Input.GetMouseButtonDown(0) && !overUI)))
        {
            SubmitIntent(new CardActionIntent(CardActionIntentType.PrimaryDown, CardActionIntentSource.Human));
            return;
        }

        // A carried lamp owns the primary press; no card pickup can replace it.
        if (!DorsatorLamps.IsCarryingLamp
            && (Input.GetKeyDown(KeyCode.E) || GamepadInput.InteractPressed
                || ((heldCard != null && GamepadInput.ToolPressed)  // hang, exactly like E
                    || (Input.GetMouseButtonDown(0) && !overUI))))
        {
            SubmitIntent(new CardActionIntent(CardActionIntentType.PrimaryDown, CardActionIntentSource.Human));
        }
        
        // PrimaryUp is always sent, and SubmitIntent always turns it down; it has no effect in
        // this class.
        if (Input.GetKeyUp(KeyCode.E) || Input.GetMouseButtonUp(0) || GamepadInput.InteractReleased)
        {
            SubmitIntent(new CardActionIntent(CardActionIntentType.PrimaryUp, CardActionIntentSource.Human));
        }

        // Toggle pinning mode while holding a card.
        if (heldCard != null)
        {
            // Press to start pinning, release to commit. Both go through SubmitIntent, which
            // ignores a commit outside pinning mode.
            if (Input.GetKeyDown(KeyCode.P) || Input.GetMouseButtonDown(1) || GamepadInput.PinPressed)
            {
                SubmitIntent(new CardActionIntent(CardActionIntentType.PinStart, CardActionIntentSource.Human));
            }
            else if (Input.GetKeyUp(KeyCode.P) || Input.GetMouseButtonUp(1) || GamepadInput.PinReleased)
            {
                // Releasing the right mouse button or P hangs the card
                SubmitIntent(new CardActionIntent(CardActionIntentType.PinCommit, CardActionIntentSource.Human));
            }
        }

        // Rotate the held card in 90-degree steps. Ctrl+R must never turn a card.
        if (heldCard != null)
        {
            // The rotate hint is built from heldRoll after the call, so a refused turn shows the
            // angle that was kept.
            if (GamepadInput.RotatePressed
                || (Input.GetKeyDown(KeyCode.R) && !Input.GetKey(KeyCode.LeftControl)
                    && !Input.GetKey(KeyCode.RightControl)))
            {
                RotateHeldDegrees(90f);
                DorsatorAudio.PlayCue(DorsatorSfxCue.Rotate, heldCard.transform.position, 0.42f, 1f);
                DorsatorHints.Flash(GameCopy.Format("CardInteraction.rotate_heldroll", heldRoll), 2.5f);
            }
        }

        // Number keys or the gamepad step pick the held card's frame style.
        if (heldCard != null)
        {
            int pressedFrame = FrameStylePressed();
            CardData frameTarget = heldCard.GetComponent<CardData>();
            int framePad = GamepadInput.FrameStep;
            if (pressedFrame < 0 && framePad != 0 && frameTarget != null)
                pressedFrame = (frameTarget.GetFrameStyle() + framePad + TradingCardView.FrameStyles.Length) % TradingCardView.FrameStyles.Length;
            if (pressedFrame >= 0 && frameTarget != null)
            {
                frameTarget.SetFrameStyle(pressedFrame);
                DorsatorAudio.PlayCue(DorsatorSfxCue.FrameSwitch, heldCard.transform.position, 0.42f, 1f);
                DorsatorHints.Flash(GameCopy.Format("CardInteraction.frame_tradingcardview_framestyles_pick_name", TradingCardView.FrameStyles[pressedFrame].name), 2.5f);
            }
        }

        // Mouse wheel scrolling for held cards
        if (heldCard != null)
        {
            float scrollInput = Input.GetAxis("Mouse ScrollWheel");
            if (scrollInput != 0)
            {
                HandleCardScrolling(scrollInput);
            }

            // Gamepad Up/Down nudges the same clamped offset, so a card hangs exactly
            // as high from the pad as from the wheel.
            float padHeight = GamepadInput.HeightAxis * Time.deltaTime * 0.6f;
            if (padHeight != 0)
            {
                // In pinning mode the stick moves the card in the world like the wheel; otherwise
                // it changes the offset directly, clamped to the same [-1, 1] as the wheel.
                if (isPinningMode) HandleCardScrolling(padHeight);
                else cardVerticalOffset = Mathf.Clamp(cardVerticalOffset + padHeight, -1f, 1f);
            }
        }
    }

    public bool SubmitIntent(CardActionIntent intent)
    {
        switch (intent.type)
        {
            case CardActionIntentType.PrimaryDown:
                // A primary press during pinning cancels it and keeps the card; it does not drop.
                if (isPinningMode) { CancelPinningMode(); return true; }
                // Reports whether a card is now held, so a press with nothing in focus returns
                // false.
                if (heldCard == null) { TryPickupCard(); return heldCard != null; }
                DropCard();
                return true;
            case CardActionIntentType.PrimaryUp:
                return false;
            case CardActionIntentType.PinStart:
                if (heldCard == null || isPinningMode) return false;
                TogglePinningMode();
                return true;
            case CardActionIntentType.PinCommit:
                if (!isPinningMode) return false;
                // Pinning ends in one of two ways: the card hangs on the wall, or it falls under
                // physics when no wall can take it.
                ExecutePinning();
                return true;
            case CardActionIntentType.PinCancel:
                if (!isPinningMode) return false;
                // Only a human Esc press claims the gate's Esc for this frame.
                if (intent.source == CardActionIntentSource.Human
                    && (Input.GetKeyDown(KeyCode.Escape) || GamepadInput.CancelPressed))
                {
                    DorsatorGate.ClaimEsc();
                }
                CancelPinningMode();
                return true;
        }
        return false;
    }
    
    /// <summary>
    /// Pins the held card to the current pin target, or drops it when there is no supporting wall.
    /// </summary>
    private void ExecutePinning()
    {
        // Sync transforms to ensure physics queries work correctly
        Physics.SyncTransforms();

        // Refresh the raycast data once before committing
        UpdatePinningMode();

        if (!currentPinIsWall)
        {
            DropUnsupportedPin();
            return;
        }

        if (pinningDebug)
        {
            Debug.Log($"ExecutePinning called at position: {currentPinTarget}");
        }
        PinCardToWall(currentPinTarget, currentPinNormal);
    }

    private void DropUnsupportedPin()
    {
        // Pinning state is cleared before the card is let go, so nothing left over from pinning
        // mode can move the released card.
        isPinningMode = false;
        currentPinIsWall = false;
        StopPinningModeUpdates();
        if (laserPointer != null) laserPointer.enabled = false;
        placementPreview?.EndPinMode();
        // A small downward push rather than zero, so the card clearly falls.
        if (heldCard != null) ReleaseHeldToPhysics(Vector3.down * 0.15f);
        DorsatorHints.Flash(GameCopy.Get("CardInteraction.no_wall_artwork_dropped"), 2.5f);
    }

    /// <summary>
    /// Handles scrolling adjustments for held cards.
    /// </summary>
    /// <param name="scrollInput">The mouse scroll wheel input value.</param>
    private void HandleCardScrolling(float scrollInput)
    {
        if (isPinningMode && heldCard != null)
        {
            // In pinning mode the scroll moves the held card's world height directly
            handPoseDriver.ApplyWorldPose(
                heldCard.transform.position + Vector3.up * scrollInput,
                heldCard.transform.rotation);
        }
        else
        {
            // Outside pinning mode the wheel only changes the camera-relative offset, kept within
            // [-1, 1].
            cardVerticalOffset += scrollInput * scrollSpeed;
            cardVerticalOffset = Mathf.Clamp(cardVerticalOffset, -1f, 1f);
        }
    }

    private void ResumeCardFocus() => cardFocusTargeter?.SetActive(heldCard == null);
    private void SuspendCardFocus() => cardFocusTargeter?.SetActive(false);
    
    /// <summary>
    /// Stops all active update coroutines for held card and pinning mode updates.
    /// </summary>
    private void StopAllUpdateCoroutines()
    {
        if (heldCardUpdateCoroutine != null)
        {
            StopCoroutine(heldCardUpdateCoroutine);
            heldCardUpdateCoroutine = null;
        }
        
        if (pinningModeCoroutine != null)
        {
            StopCoroutine(pinningModeCoroutine);
            pinningModeCoroutine = null;
        }
    }

    /// <summary>
    /// Attempts to pick up a card if one is focused, handling components and updates accordingly.
    /// </summary>
    private void TryPickupCard()
    {
        // Picks up only the card the focus targeter reports; with nothing in focus the call does
        // nothing.
        GameObject focusedCard = cardFocusTargeter?.FocusedCard;
        if (focusedCard != null)
        {
            heldCard = focusedCard;
            SetSessionState(CardInteractionState.Acquiring);
            CardInteractionEvents.Raise(new CardInteractionEventData(CardInteractionEventType.PickupStarted,
                CardId(heldCard), heldCard.transform.position));

            SuspendCardFocus();

            // Cache the renderer for fast scale calculations
            heldCardRenderer = heldCard.GetComponent<Renderer>();
            
            // Cache the card data component to reduce lookups
            CardData cardData = heldCard.GetComponent<CardData>();

            // Where the card was, so it can be put back there and pinned again if it was pinned.
            grabOriginPos = heldCard.transform.position;
            grabOriginRot = heldCard.transform.rotation;
            grabWasPinned = cardData != null && cardData.IsPinned();

            // The piece glides from where it was into the hand.
            pickupStartedAt = Time.time;

            // Every pickup starts at zero roll, whatever roll the card had last time.
            heldRoll = 0;
            if (cardData != null && cardData.IsPinned())
            {
                cardData.SetPinned(false);
                
                // Refresh minimap after pinning state changes
                var minimapManager = Object.FindFirstObjectByType<MinimapManager>();
                if (minimapManager != null)
                {
                    minimapManager.RefreshCardDots();
                }
            }

            Rigidbody rb = heldCard.GetComponent<Rigidbody>();
            // Velocities are cleared only on a dynamic body, before it is made kinematic.
            if (!rb.isKinematic)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            rb.isKinematic = true;
            // The hand driver must be set up before the carry loop starts, because each loop step
            // applies its pose through it.
            handPoseDriver.Begin(heldCard.transform, playerCamera.transform);

            // Start the held card update coroutine
            StartHeldCardUpdates();
        }
    }

    /// <summary>
    /// Starts the coroutine that continuously updates the held card's position.
    /// </summary>
    private void StartHeldCardUpdates()
    {
        if (heldCardUpdateCoroutine == null && heldCard != null)
        {
            heldCardUpdateCoroutine = StartCoroutine(UpdateHeldCardCoroutine());
        }
    }

    /// <summary>
    /// Stops the held card update coroutine.
    /// </summary>
    private void StopHeldCardUpdates()
    {
        if (heldCardUpdateCoroutine != null)
        {
            StopCoroutine(heldCardUpdateCoroutine);
            heldCardUpdateCoroutine = null;
        }
    }

    /// <summary>
    /// Coroutine that continuously updates the position of the held card.
    /// </summary>
    private IEnumerator UpdateHeldCardCoroutine()
    {
        while (heldCard != null)
        {
            // While an inspection is active it places the card, not this loop.
            if (!DorsatorGate.InspectActive) UpdateHeldCardPosition();
            yield return null; // Wait for next frame
        }
    }

    // Where a held card sits in world space, including the glide right after pickup.
    private void UpdateHeldCardPosition()
    {
        if (heldCard == null) return;

        Vector3 pos = playerCamera.transform.position + playerCamera.transform.forward * CarryDistance
                      + playerCamera.transform.up * cardVerticalOffset;
        Quaternion gripRotation = playerCamera.transform.rotation * GripRotation;

        // The arrival must be visible while it happens; the hint already speaks for it.
        float t = pickupGlideSeconds <= 0f ? 1f : (Time.time - pickupStartedAt) / pickupGlideSeconds;
        if (t < 1f)
        {
            float k = DorsatorEase.QuadInOut(t);
            Vector3 glidePos = Vector3.Lerp(grabOriginPos, pos, k);
            // Adds an arc on top of the straight line: sin(k*pi) is 0 at both ends and 1 halfway,
            // so the card rises up to 6 cm mid-glide.
            glidePos += playerCamera.transform.up * (Mathf.Sin(k * Mathf.PI) * 0.06f);
            handPoseDriver.ApplyWorldPose(glidePos, Quaternion.Slerp(grabOriginRot, gripRotation, k));
            return;
        }
        // PickupCompleted is raised once, on the first frame after the glide, and only while the
        // state is still Acquiring.
        bool heldEvent = sessionState == CardInteractionState.Acquiring;
        if (heldEvent) SetSessionState(CardInteractionState.Held);
        if (heldEvent)
            CardInteractionEvents.Raise(new CardInteractionEventData(CardInteractionEventType.PickupCompleted,
                CardId(heldCard), pos));
        handPoseDriver.ApplyWorldPose(pos, gripRotation);
    }

    /// <summary>
    /// Lays the card face-on to the camera, then applies the player's roll about the card's own up
    /// axis.
    /// </summary>
    Quaternion GripRotation => Quaternion.Euler(90, 180, 0) * Quaternion.Euler(0, heldRoll, 0);

    /// <summary>
    /// Keeps the entire painting inside the field of view. The carry length
    /// budgets for rotation, scale, image aspect, and the vertical offset.
    /// </summary>
    private float CarryDistance
    {
        get
        {
            // The carry distance is never below 2.25 m, even when the inspector value is set
            // lower.
            float minimum = Mathf.Max(2.25f, cardHoldDistance);
            if (heldCard == null || playerCamera == null) return minimum;
            Vector3 localSize = heldCardRenderer != null
                ? heldCardRenderer.localBounds.size
                : Vector3.one;
            Vector3 worldSize = Vector3.Scale(localSize, heldCard.transform.lossyScale);

            // Size of the rolled card as seen by the camera. At 90 degrees width and height swap:
            // a 1 x 0.5 card shows as 0.5 x 1.
            float radians = heldRoll * Mathf.Deg2Rad;
            float cos = Mathf.Abs(Mathf.Cos(radians));
            float sin = Mathf.Abs(Mathf.Sin(radians));
            Vector2 projectedSize = new Vector2(
                cos * worldSize.x + sin * worldSize.z,
                sin * worldSize.x + cos * worldSize.z);
            return CardHandPoseDriver.FitDistance(
                projectedSize,
                playerCamera.fieldOfView,
                playerCamera.aspect,
                cardVerticalOffset,
                minimum);
        }
    }

    /// <summary>
    /// Toggles pinning mode for precise card placement with a laser pointer.
    /// </summary>
    private void TogglePinningMode()
    {
        // Only the switch into pinning is reached from SubmitIntent; the switch back out runs when
        // PinCardToWall calls this after hanging.
        isPinningMode = !isPinningMode;
        
        if (laserPointer == null)
        {
            Debug.LogError("Laser pointer is null. Creating a new one.");
            laserPointer = gameObject.AddComponent<LineRenderer>();
            laserPointer.startWidth = 0.01f;
            laserPointer.endWidth = 0.01f;
        }

        laserPointer.enabled = isPinningMode;
        if (isPinningMode)
        {
            SetSessionState(CardInteractionState.Pinning);
            CardInteractionEvents.Raise(new CardInteractionEventData(CardInteractionEventType.PinStarted,
                CardId(heldCard), heldCard != null ? heldCard.transform.position : Vector3.zero));
            
            PlacementPreview.BeginPinMode();
            // The carry loop is stopped so it does not pull the card back to the hand while it is
            // held in place for pinning.
            StopHeldCardUpdates();
            StartPinningModeUpdates();
        }
        else
        {
            StopPinningModeUpdates();
            placementPreview?.EndPinMode();
            // Restart held card updates when exiting pinning mode
            if (heldCard != null)
            {
                StartHeldCardUpdates();
            }

            // The Held state is not set while an inspection is running; that inspection owns the
            // state until EndInspectSession.
            if (heldCard != null && !DorsatorGate.InspectActive)
                SetSessionState(CardInteractionState.Held);
        }
    }

    /// <summary>
    /// Starts the coroutine that continuously updates pinning mode.
    /// </summary>
    private void StartPinningModeUpdates()
    {
        if (pinningModeCoroutine == null && isPinningMode)
        {
            pinningModeCoroutine = StartCoroutine(PinningModeCoroutine());
        }
    }

    /// <summary>
    /// Stops the pinning mode update coroutine.
    /// </summary>
    private void StopPinningModeUpdates()
    {
        if (pinningModeCoroutine != null)
        {
            StopCoroutine(pinningModeCoroutine);
            pinningModeCoroutine = null;
        }
    }

    /// <summary>
    /// Coroutine that continuously updates pinning mode at a lower frequency.
    /// </summary>
    private IEnumerator PinningModeCoroutine()
    {
        while (isPinningMode)
        {
            UpdatePinningMode();
            // A single cached WaitForSeconds is reused so the loop does not allocate each tick.
            yield return PinningTick; // Update at 20Hz instead of 60Hz
        }
    }

    /// <summary>
    /// Updates the pinning mode, calculating positions for card placement on walls or in space.
    /// </summary>
    private void UpdatePinningMode()
    {
        // Cast ray to find pinning position
        Ray ray = new Ray(playerCamera.transform.position, playerCamera.transform.forward);
        
        // Debug visualization
        Debug.DrawRay(ray.origin, ray.direction * magneticAimRange, Color.red, raycastDistance);
        
        RaycastHit hit;
        bool hitSomething = TryPlacementRay(
            playerCamera.transform.position,
            playerCamera.transform.forward,
            magneticAimRange,
            out hit);

        bool isWall = false;
        if (hitSomething)
        {
            isWall = WallPinSupport.IsWall(hit);
            if (pinningDebug)
            {
                Debug.Log($"Ray hit: {hit.collider.gameObject.name} (normal.y={hit.normal.y:F2}, isWall={isWall})");
            }
        }

        Vector3 targetPosition;
        Vector3 normal;

        // The card's own position, captured before anything below can move it: the
        // fallback hit test and the too-far placements share it.
        Vector3 cardPosition = heldCard != null ? heldCard.transform.position
            : playerCamera.transform.position + playerCamera.transform.forward * cardHoldDistance;

        if (isWall)
        {
            // Lifts the target off the surface along the normal, by the driver's version of
            // pinSurfaceOffset, so the card does not z-fight with the wall.
            targetPosition = hit.point + hit.normal * handPoseDriver.SurfaceOffset(pinSurfaceOffset);
            normal = hit.normal;
            laserPointer.startColor = Color.green;
            laserPointer.endColor = Color.green;
        }
        else if (FindNearbyWall(cardPosition, out RaycastHit nearWall))
        {
            targetPosition = nearWall.point + nearWall.normal * handPoseDriver.SurfaceOffset(pinSurfaceOffset);
            normal = nearWall.normal;
            isWall = true;
            laserPointer.startColor = Color.green;
            laserPointer.endColor = Color.green;
        }
        else
        {
            // Not aimed at a wall, and no wall within magnet range: the card stays
            // where it is held.
            targetPosition = cardPosition;
            normal = -playerCamera.transform.forward;
            laserPointer.startColor = Color.red;
            laserPointer.endColor = Color.red;
        }

        Quaternion orient = WallRotation(normal) * Quaternion.Euler(0f, heldRoll, 0f);
        // Being a wall is not enough: the card must also have support there and the hand must be
        // able to place it. The laser colour is set again to match this final answer.
        currentPinIsWall = isWall && WallPinSupport.HasSupport(heldCard, targetPosition, orient)
                         && handPoseDriver.CanPlace(targetPosition, orient);
        laserPointer.startColor = laserPointer.endColor = currentPinIsWall ? Color.green : Color.red;

        // Update laser pointer
        laserPointer.SetPosition(0, playerCamera.transform.position);
        laserPointer.SetPosition(1, targetPosition);

        // Update ghost card position
        UpdateGhostCard(targetPosition, normal);
        
        // Store pinning data for ExecutePinning
        currentPinTarget = targetPosition;
        currentPinNormal = normal;
    }

    // A card being carried can be aimed away from any wall; this finds a structural
    // wall within pinWallMagnetRange so it still hangs. Nearest only: magnetism settles
    // a card against one wall, never between walls.
    private bool FindNearbyWall(Vector3 from, out RaycastHit best)
    {
        best = default;
        float nearest = float.MaxValue;
        // Eight flat compass directions plus the camera's forward; the card's own position is the
        // ray origin.
        Vector3[] directions =
        {
            Vector3.forward, Vector3.back, Vector3.left, Vector3.right,
            new Vector3(1, 0, 1).normalized, new Vector3(1, 0, -1).normalized,
            new Vector3(-1, 0, 1).normalized, new Vector3(-1, 0, -1).normalized,
            playerCamera.transform.forward
        };
        foreach (Vector3 direction in directions)
        {
            if (!TryPlacementRay(from, direction, pinWallMagnetRange, out RaycastHit hit)) continue;
            if (!WallPinSupport.IsWall(hit)) continue;
            if (hit.distance >= nearest) continue;
            nearest = hit.distance;
            best = hit;
        }
        // Only the single nearest wall is kept; false when no ray hit a wall.
        return nearest < float.MaxValue;
    }

    /// <summary>
    /// Nearest collider along the ray, skipping the player, cards and the placement preview.
    /// </summary>
    private bool TryPlacementRay(Vector3 from, Vector3 direction, float range, out RaycastHit nearest)
    {
        nearest = default;
        float bestDistance = float.MaxValue;
        foreach (RaycastHit candidate in Physics.RaycastAll(from, direction, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            // The player's own colliders, every card (including the held one) and the ghost
            // preview are skipped, so none of them can block or become a target.
            if (candidate.collider.transform.IsChildOf(transform.root)) continue;
            if (candidate.collider.GetComponentInParent<CardData>() != null) continue;
            if (placementPreview != null && placementPreview.Contains(candidate.collider.transform)) continue;
            if (candidate.distance >= bestDistance) continue;
            nearest = candidate;
            bestDistance = candidate.distance;
        }
        return bestDistance < float.MaxValue;
    }

    // The number row and keypad pick a frame style by its position.
    private static int FrameStylePressed()
    {
        for (int i = 0; i < TradingCardView.FrameStyles.Length; i++)
        {
            // Relies on KeyCode.Alpha1 to Alpha9 and Keypad1 to Keypad9 each being consecutive, so
            // index i maps to key 1 + i. Only the first nine styles can be picked this way.
            if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i)) return i;
        }
        return -1;
    }

    private Quaternion WallRotation(Vector3 normal)
    {
        Vector3 up = playerCamera != null ? playerCamera.transform.up : Vector3.up;
        return CardPlacementGeometry.WallRotation(normal, up);
    }

    /// <summary>
    /// Shows the ghost of the held card at the target position and normal.
    /// </summary>
    /// <param name="position">The target world position for the ghost card.</param>
    /// <param name="normal">The surface normal guiding the card's orientation.</param>
    private void UpdateGhostCard(Vector3 position, Vector3 normal)
    {
        PlacementPreview.ShowPin(heldCard, position,
            WallRotation(normal) * Quaternion.Euler(0, heldRoll, 0), currentPinIsWall);
    }
    /// <summary>
    /// Pins the held card to a world surface, updating its position, rotation, and persistent data.
    /// </summary>
    /// <param name="position">The target world position for the card.</param>
    /// <param name="normal">The surface normal guiding the card's orientation.</param>
    private void PinCardToWall(Vector3 position, Vector3 normal)
    {
        if (pinningDebug)
        {
            Debug.Log($"PinCardToWall called! Position: {position}, Normal: {normal}");
        }
        
        if (heldCard == null)
        {
            Debug.LogError("Cannot pin card - heldCard is null!");
            return;
        }

        Quaternion targetWallRotation = WallRotation(normal) * Quaternion.Euler(0, heldRoll, 0);
        // Checked again at commit, in case the target changed after the last pinning update.
        if (!currentPinIsWall
                || !WallPinSupport.HasSupport(heldCard, position, targetWallRotation)
                || !handPoseDriver.CanPlace(position, targetWallRotation))
        {
            DropUnsupportedPin();
            return;
        }

        SetSessionState(CardInteractionState.Committing);
        // A local copy is kept because heldCard is cleared before the placed event is raised.
        GameObject pinnedCard = heldCard;
        pinnedCard.transform.position = position;
        pinnedCard.transform.rotation = WallRotation(normal) * Quaternion.Euler(0, heldRoll, 0);
        // Unparented after the pose is set, so the world pose given above is kept.
        pinnedCard.transform.SetParent(null);

        Rigidbody rb = pinnedCard.GetComponent<Rigidbody>();
        if (rb != null)
        {
            if (!rb.isKinematic)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            rb.isKinematic = true;
        }

        CardData cardData = pinnedCard.GetComponent<CardData>();
        if (cardData != null) cardData.SetPinned(true);

        StopHeldCardUpdates();
        // heldCard is cleared before TogglePinningMode, so the toggle does not restart the carry
        // loop for the card just hung.
        heldCard = null;
        handPoseDriver.End(pinnedCard.transform);
        TogglePinningMode();
        
        // Reset cached offsets after pinning
        ResetHeldCardOffsets();
        
        // Save the card position
        if (CardManager.Instance != null)
        {
            CardManager.Instance.SaveCardPositions();
        }
        else
        {
            Debug.LogWarning("CardManager.Instance is null!");
        }
        
        // Refresh minimap after pinning state changes
        var minimapManager = Object.FindFirstObjectByType<MinimapManager>();
        if (minimapManager != null)
        {
            minimapManager.RefreshCardDots();
        }

        ResumeCardFocus();
        CardInteractionEvents.Raise(new CardInteractionEventData(CardInteractionEventType.Placed,
            CardId(pinnedCard), pinnedCard.transform.position, position, CardPlacementSurface.Wall,
            0f, "pin"));

        // Placement reads as a fact about the wall; the artwork has no opinion to repeat.
        if (cardData != null)
        {
            var rating = GalleryArrangementRating.ReadPlacement(cardData);
            DorsatorHints.Flash(rating.message, 2.5f);
        }

        // Released is set last, after saving, the minimap refresh and events; Update turns it into
        // Focused on the next frame.
        SetSessionState(CardInteractionState.Released);

    }

    /// <summary>
    /// Drops the held card with a push from the camera, letting it fall to the floor.
    /// </summary>
    private void DropCard()
    {
        if (heldCard == null) return;
        SetSessionState(CardInteractionState.Committing);

        // Preview and commit share one calculation, so sneaking onto a wall between
        // the last frame and this click cannot turn a hang into a fall.
        if (TryCommitTapPlacement()) return;

        // Apply push in the direction camera is facing
        Vector3 pushDirection = Vector3.ProjectOnPlane(playerCamera.transform.forward, Vector3.up);
        Vector3 pushForce = (pushDirection + Vector3.down * 0.6f) * 0.4f; // Small push down
        ReleaseHeldToPhysics(pushForce);
    }

    /// <summary>
    /// Detaches the held card and turns it loose in the world under physics. Shared
    /// by the deliberate set-down and the rule that an unhung card cannot stay in
    /// hand. Zero impulse is a clean sink, not a shove - the carrier decides that.
    /// </summary>
    private void ReleaseHeldToPhysics(Vector3 impulse)
    {
        // The card is taken out of the hand first, so the carry loop and the preview cannot touch
        // it once physics owns it.
        GameObject card = ClearHeldCard();
        SetSessionState(CardInteractionState.Committing);
        card.transform.SetParent(null);

        // Putting a card down un-hangs it: the reading and the minimap follow
        // whether the artwork is on a wall or lying still in the world.
        card.GetComponent<CardData>()?.SetPinned(false);

        Rigidbody rb = card.GetComponent<Rigidbody>();
        // The card has no Rigidbody null check here; every released card is expected to have one.
        rb.isKinematic = false;
        rb.useGravity = true;
        rb.AddForce(impulse, ForceMode.Impulse);
        CardInteractionEvents.Raise(new CardInteractionEventData(CardInteractionEventType.Dropped,
            CardId(card), card.transform.position, default, CardPlacementSurface.None,
            impulse.magnitude, "set-down"));

        // Save position after a delay
        StartCoroutine(FinishRelease());
        
        // Ensure held card updates are stopped
        StopHeldCardUpdates();

        // Reset cached offsets after dropping card
        ResetHeldCardOffsets();
        
        // Restart card focus
        ResumeCardFocus();
        SetSessionState(CardInteractionState.Released);
    }

    /// <summary>
    /// Detaches the held card from the player and returns the reference.
    /// </summary>
    private GameObject ClearHeldCard()
    {
        GameObject card = heldCard;
        heldCard = null;
        // The hand driver is ended before the renderer cache is cleared and the preview ghost is
        // destroyed, so nothing refers to the released card afterwards.
        handPoseDriver?.End(card != null ? card.transform : null);
        heldCardRenderer = null;
        StopHeldCardUpdates();
        HideTapPlacementPreview(true);
        ResetHeldCardOffsets();
        return card;
    }

    /// <summary>
    /// True only while a card is held outside pinning and inspection and the last preview found a
    /// valid wall.
    /// </summary>
    private bool TapPreviewActive => tapPlacement.valid && heldCard != null && !isPinningMode
                                     && !DorsatorGate.InspectActive;

    private void UpdateTapPlacementPreview()
    {
        // Pinning mode has its own ghost; the tap preview is cleared and Begin is called again
        // every frame so the pin ghost stays on.
        if (isPinningMode)
        {
            PublishPlacementPreview(false);
            tapPlacement = default;
            placementPreview?.BeginPinMode();
            return;
        }
        // No tap preview while acquiring, because the card is still gliding and its position does
        // not say where it will be.
        if (heldCard == null || playerCamera == null || sessionState == CardInteractionState.Acquiring || DorsatorGate.InspectActive || DorsatorGate.WorldInputBlocked)
        {
            PublishPlacementPreview(false);
            tapPlacement = default;
            HideTapPlacementPreview(false);
            return;
        }
        // Same frame-safe calculation the click will use, so the hollow card is an
        // honest answer rather than an optimistic sketch.
        if (!FindTapPlacement(out tapPlacement))
        {
            PublishPlacementPreview(false);
            // Moves back from PlacementPreview to Held when no wall candidate is left.
            if (heldCard != null) SetSessionState(CardInteractionState.Held);
            HideTapPlacementPreview(false);
            return;
        }

        SetSessionState(CardInteractionState.PlacementPreview);
        PublishPlacementPreview(true);
        PlacementPreview.ShowMagnetic(heldCard, heldCardRenderer, heldCard.transform.localScale, tapPlacement);
    }

    private void PublishPlacementPreview(bool valid)
    {
        // Raises an event only when validity changes, or when a valid placement changes kind or
        // moves more than about 0.35 m (0.12 squared distance), so small jitter stays quiet.
        bool changed = valid != placementPreviewWasValid;
        if (valid && placementPreviewWasValid) changed = changed
            || tapPlacement.kind != placementPreviewKind
            || (tapPlacement.position - placementPreviewPosition).sqrMagnitude > 0.12f;
        if (changed)
        {
            CardInteractionEvents.Raise(new CardInteractionEventData(
                CardInteractionEventType.PlacementPreviewChanged, CardId(heldCard),
                valid ? tapPlacement.position : Vector3.zero, valid ? tapPlacement.point : Vector3.zero,
                valid ? tapPlacement.kind : CardPlacementSurface.None, valid ? 1f : 0f,
                valid ? "enter" : "leave"));
        }
        placementPreviewWasValid = valid;
        if (valid)
        {
            placementPreviewKind = tapPlacement.kind;
            placementPreviewPosition = tapPlacement.position;
        }
    }

    private bool FindMagneticPlacement(out CardPlacementCandidate best)
    {
        best = CardPlacementGeometry.EmptyCandidate();
        Vector3 cardPosition = heldCard.transform.position;

        // Center aiming is forgiving. A deliberate near-miss is enough; the final
        // result must still be a real wall candidate with support and free space.
        int aimedHits = Physics.SphereCastNonAlloc(playerCamera.transform.position, magneticAimRadius,
            playerCamera.transform.forward, magneticHitBuffer, magneticAimRange, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < aimedHits; i++) ConsiderMagneticHit(magneticHitBuffer[i], cardPosition, true, ref best);

        // A nearby structural surface can also win; the nearest valid wall remains
        // the single result rather than making a card ambiguously "between" walls.
        foreach (Vector3 direction in MagneticProbeDirections)
        {
            // Thin sphere probes out from the card find walls within magneticSnapRange even when
            // the player aims elsewhere.
            int snapHits = Physics.SphereCastNonAlloc(cardPosition, 0.055f, direction, magneticHitBuffer,
                magneticSnapRange, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < snapHits; i++) ConsiderMagneticHit(magneticHitBuffer[i], cardPosition, false, ref best);
        }
        if (!best.valid) return false;
        // The surface position and rotation are set only for the winning candidate, after all hits
        // have been weighed.
        best.position = CardPlacementGeometry.SurfacePosition(best.point, best.normal, handPoseDriver.SurfaceOffset(magneticSurfaceOffset));
        best.rotation = WallRotation(best.normal) * Quaternion.Euler(0f, heldRoll, 0f);
        return true;
    }

    private void ConsiderMagneticHit(RaycastHit hit, Vector3 cardPosition, bool aimed,
        ref CardPlacementCandidate best)
    {
        if (hit.collider == null) return;
        if (hit.collider.transform.IsChildOf(transform.root)) return;
        if (heldCard != null && hit.collider.transform.IsChildOf(heldCard.transform)) return;
        if (placementPreview != null && placementPreview.Contains(hit.collider.transform)) return;
        if (!WallPinSupport.IsWall(hit)) return;
        // The sphere cast can strike a wall behind something else; the wall only counts
        // when a plain ray from the origin reaches it first.
        Vector3 origin = aimed ? playerCamera.transform.position : cardPosition;
        Vector3 aimedVector = hit.point - origin;
        // The 3 cm extra length lets the ray reach the hit point itself, so it can report the same
        // collider.
        if (!TryPlacementRay(origin, aimedVector.normalized,
                aimedVector.magnitude + 0.03f, out RaycastHit aimedNearest)
            || aimedNearest.collider != hit.collider) return;
        CardPlacementGeometry.TryConsiderCandidate(hit.point, hit.normal, cardPosition,
            magneticSnapRange, aimed, ref best);
    }

    private void HideTapPlacementPreview(bool destroyGhost)
    {
        placementPreview?.HideMagnetic(destroyGhost);
        // The stored candidate is wiped only together with the ghost; a plain hide leaves it for
        // the caller.
        if (destroyGhost) tapPlacement = default;
    }

    private bool TryCommitTapPlacement()
    {
        if (heldCard == null || isPinningMode || DorsatorGate.InspectActive || DorsatorGate.WorldInputBlocked)
            return false;
        // Synchronously recalculate immediately before committing. This is the same
        // source of truth as the preview, never a stale value from the prior frame.
        Physics.SyncTransforms();
        if (!FindTapPlacement(out tapPlacement)) return false;
        // A copy is taken because ClearHeldCard sets tapPlacement back to default.
        CardPlacementCandidate placement = tapPlacement;

        GameObject card = ClearHeldCard();
        card.transform.SetParent(null);
        card.transform.SetPositionAndRotation(placement.position, placement.rotation);
        Rigidbody rb = card.GetComponent<Rigidbody>();
        if (rb != null)
        {
            if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            rb.isKinematic = true;
        }
        CardData data = card.GetComponent<CardData>();
        if (data != null) data.SetPinned(true);
        if (CardManager.Instance != null) CardManager.Instance.SaveCardPositions();
        var minimapManager = Object.FindFirstObjectByType<MinimapManager>();
        if (minimapManager != null) minimapManager.RefreshCardDots();
        if (data != null)
        {
            var rating = GalleryArrangementRating.ReadPlacement(data);
            DorsatorHints.Flash(rating.message, 2.5f);
        }
        else DorsatorHints.Flash(GameCopy.Get("CardInteraction.hung"), 2.5f);
        ResumeCardFocus();
        CardInteractionEvents.Raise(new CardInteractionEventData(CardInteractionEventType.Placed,
            CardId(card), card.transform.position, placement.position, placement.kind,
            0f, null));
        SetSessionState(CardInteractionState.Released);
        return true;
    }

    // One answer for what a click on a wall would do now; preview and commit both use it.
    private bool FindTapPlacement(out CardPlacementCandidate best)
    {
        // Needs a wall candidate with support and free space; anything else becomes an empty
        // candidate, so callers never see a half-valid result.
        bool hit = FindMagneticPlacement(out best) && best.kind == CardPlacementSurface.Wall
            && WallPinSupport.HasSupport(heldCard, best.position, best.rotation)
            && handPoseDriver.CanPlace(best.position, best.rotation);
        if (!hit) best = CardPlacementGeometry.EmptyCandidate();
        return hit;
    }

    // The alternative to dropping: the card goes back to where it was picked up,
    // pinned again if it was pinned there.
    private void ReturnHeldCard()
    {
        if (heldCard == null) return;
        SetSessionState(CardInteractionState.Committing);

        GameObject card = ClearHeldCard();
        CardData data = card.GetComponent<CardData>();
        card.transform.SetParent(null);
        // The card's exact starting pose is restored; grabWasPinned decides whether it is pinned
        // again.
        card.transform.SetPositionAndRotation(grabOriginPos, grabOriginRot);

        Rigidbody rb = card.GetComponent<Rigidbody>();
        if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        // The card is returned as a dynamic body with gravity, even when it was pinned before.
        rb.isKinematic = false;
        rb.useGravity = true;

        if (grabWasPinned && data != null)
        {
            data.SetPinned(true);
            MinimapManager minimap = Object.FindFirstObjectByType<MinimapManager>();
            if (minimap != null) minimap.RefreshCardDots();
        }

        DorsatorHints.Flash(GameCopy.Get("CardInteraction.back_where_it_was"), 2.5f);
        ResumeCardFocus();
        CardInteractionEvents.Raise(new CardInteractionEventData(CardInteractionEventType.Returned,
            CardId(card), grabOriginPos, grabOriginPos, CardPlacementSurface.None, 0f, "origin"));
        SetSessionState(CardInteractionState.Released);
    }

    private IEnumerator FinishRelease()
    {
        // Gives a dropped card about 1.5 s to come to rest before its position is saved.
        yield return new WaitForSeconds(1.5f);
        CardManager.Instance?.SaveCardPositions();
    }

    void OnDestroy()
    {
        PerformCleanup();
    }

    /// <summary>
    /// Pausing the application also lets go of a held card, so it is never left attached to the
    /// camera.
    /// </summary>
    void OnApplicationPause(bool pauseStatus)
    {
        if (pauseStatus)
        {
            PerformCleanup();
        }
        else
        {
            ResumeCardFocus();
        }
    }

    private void PerformCleanup()
    {
        StopAllUpdateCoroutines();
        if (heldCard != null)
        {
            handPoseDriver?.End(heldCard.transform);
            // Unparent and restore physics to avoid leaving cards in impossible states
            heldCard.transform.SetParent(null);
            Rigidbody rb = heldCard.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = false;
            }
            heldCard = null;
        }

        placementPreview?.Dispose();
        placementPreview = null;

        if (laserPointer != null) laserPointer.enabled = false;
        isPinningMode = false;
        tapPlacement = default;
        placementPreviewWasValid = false;
        placementPreviewKind = CardPlacementSurface.None;
        placementPreviewPosition = Vector3.zero;

        cardFocusTargeter?.SetActive(false);

        ResetHeldCardOffsets();
        // The session state is reset last, after the card and preview have been cleared.
        SetSessionState(CardInteractionState.Focused);
    }
    
    /// <summary>
    /// Caches the default offset values for cards when first picked up.
    /// </summary>
    private void CacheDefaults()
    {
        defaultCardVerticalOffset = cardVerticalOffset;
        defaultHoldDistance = cardHoldDistance;
    }
    
    /// <summary>
    /// Resets the held card offsets to their default values when a card is dropped.
    /// </summary>
    private void ResetHeldCardOffsets()
    {
        // The carry height and distance go back to the values cached at Start, so the next pickup
        // begins from the same place.
        cardVerticalOffset = defaultCardVerticalOffset;
        cardHoldDistance = defaultHoldDistance;
    }

    /// <summary>
    /// Cancels pinning mode and restores the default held card position.
    /// </summary>
    private void CancelPinningMode()
    {
        isPinningMode = false;
        // laserPointer is used with no null check; it is always created in Start.
        laserPointer.enabled = false;
        
        // Stop pinning mode updates
        StopPinningModeUpdates();
        
        placementPreview?.EndPinMode();
        ResumeCardFocus();

        // Restart held card updates without resetting cached offsets
        if (heldCard != null)
        {
            StartHeldCardUpdates();
        }
        if (heldCard != null) SetSessionState(CardInteractionState.Held);
        else SetSessionState(CardInteractionState.Focused);
    }

    // An inspection of the held card marks the session as inspecting until it ends.
    public void BeginInspectSession()
    {
        if (heldCard != null) SetSessionState(CardInteractionState.Inspecting);
    }

    public void EndInspectSession()
    {
        if (heldCard != null && !isPinningMode) SetSessionState(CardInteractionState.Held);
        else if (heldCard == null) SetSessionState(CardInteractionState.Focused);
    }

    private void HandleFocusChanged(GameObject next)
    {
        CardInteractionEvents.Raise(new CardInteractionEventData(CardInteractionEventType.FocusChanged,
            CardId(next), next != null ? next.transform.position : Vector3.zero));
    }

    private static string CardId(GameObject card)
    {
        return card != null ? card.GetComponent<CardData>()?.GetCardId() : null;
    }

    private void SetSessionState(CardInteractionState next)
    {
        // Changes to the same state are ignored, so repeated calls each frame do nothing.
        if (sessionState == next) return;
        sessionState = next;
    }
}
