using UnityEngine;

/// <summary>
/// Who owns input right now. Each modal screen raises its own flag; the world (walking, cards,
/// lamps, tools) asks WorldInputBlocked before acting. The tutorial never blocks.
/// </summary>
public static class DorsatorGate
{
    public static bool DeliveryOrderActive { get; set; }
    public static bool InspectActive { get; set; }
    public static bool ExhibitionActive { get; set; }
    public static bool PlaytestActive { get; set; }
    public static bool ProgressionActive { get; set; }
    public static bool PauseActive { get; set; }
    public static bool SettingsActive { get; set; }
    public static bool AccessibilityActive { get; set; }
    public static bool SearchActive { get; set; }
    public static bool TypingInField { get; set; }
    /// <summary>
    /// True while the card hand (an enabled CardInteraction) shows a pin or placement preview. It
    /// does not block world input, since the preview itself is answered by world input.
    /// </summary>
    public static bool PlacementActive
    {
        get
        {
            CardInteraction hand = Object.FindFirstObjectByType<CardInteraction>();
            return hand != null && hand.isActiveAndEnabled
                && (hand.SessionState == CardInteractionState.Pinning
                    || hand.SessionState == CardInteractionState.PlacementPreview);
        }
    }

    /// <summary>
    /// The frame on which a press was used to open or close a modal (or set down a lamp). The
    /// same press must not also act on the world in that frame.
    /// </summary>
    public static int DeliveryOrderClosedFrame { get; set; } = -1;

    /// <summary>
    /// A new play session starts with no screen open and the player not frozen, also when domain
    /// reload is off in the editor.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        DeliveryOrderActive = InspectActive = ExhibitionActive = PlaytestActive = ProgressionActive = false;
        PauseActive = SettingsActive = AccessibilityActive = SearchActive = TypingInField = false;
        DeliveryOrderClosedFrame = -1;
        escClaimedFrame = -1;
        frozen = movedBeforeFreeze = interactedBeforeFreeze = false;
    }

    public static bool WorldInputBlocked =>
        FreezingScreenOpen || InspectActive || SearchActive || TypingInField
        || DeliveryOrderClosedFrame == Time.frameCount;

    // The screens that freeze the player while they are open.
    private static bool FreezingScreenOpen =>
        DeliveryOrderActive || ExhibitionActive || PlaytestActive || ProgressionActive
        || PauseActive || SettingsActive || AccessibilityActive;

    private static int escClaimedFrame = -1;

    /// <summary>
    /// Takes this frame's Esc / cancel press so no other handler also answers it.
    /// </summary>
    public static void ClaimEsc()
    {
        escClaimedFrame = Time.frameCount;
    }

    public static bool EscClaimedThisFrame => escClaimedFrame == Time.frameCount;

    private static bool frozen;
    private static bool movedBeforeFreeze;
    private static bool interactedBeforeFreeze;

    /// <summary>
    /// Freezes walking and looking (FirstPersonController.canMove) and card handling
    /// (CardInteraction.enabled), and later gives both back exactly as they were. A second freeze
    /// while frozen keeps the first values; unfreezing waits until no freezing screen is open.
    /// </summary>
    public static void SetPlayerFrozen(bool freeze)
    {
        FirstPersonController player = Object.FindFirstObjectByType<FirstPersonController>();
        CardInteraction interaction = Object.FindFirstObjectByType<CardInteraction>();
        if (freeze)
        {
            // A screen that put the player back by itself (without unfreezing here) leaves the
            // player live; the values to restore are then taken afresh.
            bool live = (player != null && player.canMove) || (interaction != null && interaction.enabled);
            if (!frozen || live)
            {
                movedBeforeFreeze = player == null || player.canMove;
                interactedBeforeFreeze = interaction == null || interaction.enabled;
                frozen = true;
            }
            // The player's own modal pause also drops held movement and waits for neutral input.
            if (player != null) player.SuspendMovementForModal();
            if (interaction != null) interaction.enabled = false;
            return;
        }
        if (!frozen) return;
        // Another freezing screen is still open: it keeps the player frozen.
        if (FreezingScreenOpen) return;
        frozen = false;
        // Resuming latches whatever is still held (the press that closed the screen), so it
        // cannot also jump or walk.
        if (player != null)
        {
            if (movedBeforeFreeze) player.ResumeMovementAfterModal(true);
            else player.canMove = false;
        }
        if (interaction != null) interaction.enabled = interactedBeforeFreeze;
    }

    /// <summary>
    /// What a screen that pauses the game takes while it is open: the player, the clock and the
    /// cursor. Release gives them back as Take found them. The screen raises its own flag first.
    /// </summary>
    public struct ModalHold
    {
        private float timeScale;
        private CursorLockMode lockState;
        private bool cursorVisible;

        public static ModalHold Take()
        {
            var hold = new ModalHold { timeScale = Time.timeScale, lockState = Cursor.lockState, cursorVisible = Cursor.visible };
            SetPlayerFrozen(true);
            Time.timeScale = 0f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return hold;
        }

        public void Release()
        {
            SetPlayerFrozen(false);
            Time.timeScale = timeScale;
            Cursor.lockState = lockState;
            Cursor.visible = cursorVisible;
        }
    }
}
