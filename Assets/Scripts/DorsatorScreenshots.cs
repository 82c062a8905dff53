/*
 * Saves screenshots into a per-session folder, each with a JSON sidecar and a line in a shared
 * captures.jsonl log, and can also take photos automatically. Start builds the session folder,
 * finds the player, camera and card interaction, and reads the saved Auto Trail choice. Each
 * frame, Update shows any queued toast, then UpdateAutoTrail measures travel and turning since the
 * last photo and asks AutoCaptureReady whether to shoot. Manual, print, automatic and autoshot
 * requests all go through TakePhoto, which picks a supersample factor with ResolveSuperSize,
 * builds the note before the journey counters are zeroed, and sets captureInFlight until
 * FinishCapture clears it two frames later.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

/// <summary>
/// Screenshot capture plus Auto Trail — a quiet trail of stills that builds on its own while
/// someone explores.
///
/// Manual photographs are unlimited. Auto Trail is opt-in, captures at the settled end of a
/// real movement burst, and rate-limits itself.
/// </summary>
public class DorsatorScreenshots : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key that stores 1 or 0 for Auto Trail, so the choice carries over between runs.
    /// </summary>
    private const string AutoTrailPreference = "dorsator.photoTrail.enabled";

    // Manual photos are unlimited. Automatic photos use the modest supersample and subsequent
    // pixel budget so a long exploration leaves a pretty, manageable trail.
    [Header("Manual photos")]
    [SerializeField, Range(1, 4)] private int manualSuperSize = 2;
    /// <summary>
    /// Requested factor for print photos; ResolveSuperSize may lower it to fit printPixelBudget.
    /// </summary>
    [SerializeField, Range(1, 6)] private int printSuperSize = 4;

    /// <summary>Regular photos back off supersampling above this output size. Keeps 4K captures
    /// practical.</summary>
    [Tooltip("Regular photos back off supersampling above this output size. Keeps 4K captures practical.")]
    [SerializeField, Min(8000000)] private int manualPixelBudget = 20000000;
    /// <summary>Print photos may use a larger print-oriented output budget.</summary>
    [Tooltip("Print photos may use a larger print-oriented output budget.")]
    [SerializeField, Min(12000000)] private int printPixelBudget = 40000000;
    /// <summary>Minimum real seconds between automatic photographs.</summary>
    [Tooltip("Minimum real seconds between automatic photographs.")]
    [SerializeField, Min(10)] private float autoCooldownSeconds = 40f;
    /// <summary>Travel that makes a new scene photographically distinct.</summary>
    [Tooltip("Travel that makes a new scene photographically distinct.")]
    [SerializeField, Min(1)] private float minimumTravelMeters = 6f;
    /// <summary>Looking around can make a distinct composition without much travel.</summary>
    [Tooltip("Looking around can make a distinct composition without much travel.")]
    [SerializeField, Range(5, 180)] private float minimumTurnDegrees = 38f;
    /// <summary>Continuous exploration required before a short pause can become a photograph.</summary>
    [Tooltip("Continuous exploration required before a short pause can become a photograph.")]
    [SerializeField, Min(0.25f)] private float movementWarmupSeconds = 1.4f;
    /// <summary>The quiet window after movement in which Auto Trail takes the clean frame.</summary>
    [Tooltip("The quiet window after movement in which Auto Trail takes the clean frame.")]
    [SerializeField, Min(0.1f)] private float settleWindowSeconds = 0.65f;
    /// <summary>Hard safety cap. Manual photographs are always unlimited.</summary>
    [Tooltip("Hard safety cap. Manual photographs are always unlimited.")]
    [SerializeField, Range(1, 100)] private int maxAutomaticCapturesPerSession = 18;
    /// <summary>
    /// Automatic photos pass the screen's own pixel count as their budget, so any factor above 1 is
    /// stepped back to 1 and trail shots come out at screen size.
    /// </summary>
    [SerializeField, Range(1, 2)] private int automaticSuperSize = 1;

    /// <summary>Auto Trail is opt-in the first time; the menu remembers the player's choice.</summary>
    [Header("Auto Trail")]
    [Tooltip("Auto Trail is opt-in the first time; the menu remembers the player's choice.")]
    [SerializeField] private bool autoTrailDefault = false;

    /// <summary>
    /// Pictures/dorsator, or persistentDataPath/dorsator when the Pictures folder cannot be found.
    /// </summary>
    private string rootDirectory;
    private string sessionDirectory;
    /// <summary>
    /// The session folder's own name, which may carry a _2 or _3 suffix; it is written into every
    /// note.
    /// </summary>
    private string sessionId;
    /// <summary>
    /// A message queued from anywhere in this class and flashed on the next Update, so one toast at
    /// a time reaches DorsatorHints.
    /// </summary>
    private string pendingToast;
    /// <summary>
    /// True from a successful capture request until FinishCapture runs; it blocks new captures and
    /// pauses journey tracking.
    /// </summary>
    private bool captureInFlight;
    private bool autoTrailEnabled;
    /// <summary>
    /// False means the next tracked frame only records a baseline position and rotation, so no jump
    /// is counted as movement.
    /// </summary>
    private bool trackingReady;
    private bool capToastShown;
    private int sequence;
    private int automaticCaptureCount;
    /// <summary>
    /// Starts far in the past so the cooldown test already passes on the first eligible frame of a
    /// session.
    /// </summary>
    private float lastCaptureAt = -1000f;
    /// <summary>
    /// Seconds of movement added since the last reset; settling does not clear it, so several short
    /// bursts can add up to the warmup.
    /// </summary>
    private float movementBurstSeconds;
    /// <summary>
    /// Seconds still since the last movement, counted only after some movement; AutoCaptureReady
    /// needs it inside the settle window.
    /// </summary>
    private float settledSeconds;
    private float travelSinceCapture;
    private float turnSinceCapture;
    /// <summary>
    /// Next unscaled time at which a missing player or camera is looked up again, which limits the
    /// lookups to one every two seconds.
    /// </summary>
    private float nextReferenceSearchAt;
    private Vector3 lastPlayerPosition;
    private Quaternion lastViewRotation;
    private FirstPersonController player;
    private Camera playerCamera;
    private CardInteraction cardInteraction;

    /// <summary>
    /// Makes the autoshot check run once per session, whether or not the flag is on the command
    /// line.
    /// </summary>
    private bool autoShotDone;
    public string SessionDirectory => sessionDirectory;
    public bool AutoTrailEnabled => autoTrailEnabled;
    public int AutomaticCaptureCount => automaticCaptureCount;

    /// <summary>
    /// JsonUtility writes these fields under their own snake_case names, both to the per-image
    /// sidecar and to captures.jsonl.
    /// </summary>
    [Serializable]
    private sealed class CaptureNote
    {
        public string image;
        public string captured_at_local;
        public string captured_at_utc;
        public string trigger;
        public string scene;
        public string session;
        public int requested_supersize;
        public int supersize;
        public int output_width;
        public int output_height;
        public float session_seconds;
        public Vector3 player_position;
        public float player_yaw;
        public float camera_pitch;
        public float travel_since_previous_m;
        public float turn_since_previous_deg;
        public bool auto_trail_enabled;

        public bool clean_capture;
        public string capture_camera_id;
        public Vector3 capture_camera_position;
        public Quaternion capture_camera_rotation;
        public float capture_camera_fov;
        public float capture_focus_distance;

        // The scrap the photographer was looking at or carrying, if any.
        public string focus_kind;
        public string scrap_id;
        public string scrap_title;
        public string scrap_source;
        public string scrap_content_type;
        public string scrap_url;
        /// <summary>
        /// Empty arrays by default, so a photo with no focus card writes [] here instead of
        /// omitting the tag lists.
        /// </summary>
        public string[] scrap_tags = Array.Empty<string>();
        public string[] scrap_concept_tags = Array.Empty<string>();
        public int scrap_relationship_count;
        public string scrap_location;
        public bool scrap_read_later;
    }

    /// <summary>
    /// The order matters: the folder and sessionId must exist before the guide is written, and the
    /// references are needed before tracking starts.
    /// </summary>
    private void Start()
    {
        CreateSessionDirectory();
        FindReferences();
        ResetJourney(true);
        // With no saved value the Inspector default decides; any saved value other than 1 counts
        // as off.
        autoTrailEnabled = PlayerPrefs.GetInt(AutoTrailPreference, autoTrailDefault ? 1 : 0) == 1;
        WriteSessionGuide();
        // The startup hint is delayed 1.25 seconds rather than flashed during Start.
        Invoke(nameof(ShowStartupHint), 1.25f);
    }

    private void Update()
    {
        // A toast set during this frame's capture is shown on the next Update, because the flash
        // happens before tracking runs.
        if (pendingToast != null)
        {
            DorsatorHints.Flash(pendingToast);
            pendingToast = null;
        }
        UpdateAutoTrail();
        UpdateAutoShot();
    }

    private void UpdateAutoShot()
    {
        // Dev hook: auto-capture one screenshot after a short delay so the *live* game (card
        // prefabs, assembly, datamosh) can be verified without a manual screenshot hotkey in the
        // New Input System. Inert unless the game is launched with `-autoshot`.
        if (autoShotDone || Time.unscaledTime < 35f) return;
        // Set done either way, so the command line is checked only once, 35 unscaled seconds into
        // the session.
        if (!Environment.CommandLine.Contains("-autoshot"))
        {
            autoShotDone = true;
            return;
        }

        autoShotDone = true;
        TakePhoto(manualSuperSize, "autoshot", false);
    }

    private void ShowStartupHint()
    {
        DorsatorHints.Flash(autoTrailEnabled
            ? GameCopy.Get("DorsatorScreenshots.esc_menu_photos_auto_trail_on")
            : GameCopy.Get("DorsatorScreenshots.esc_menu_take_photos_or_enable_auto_trail"), 4.5f);
    }

    /// <summary>Photogenic traversal capture. Invoked from the escape menu's Photo button.</summary>
    public void CapturePhoto()
    {
        TakePhoto(manualSuperSize);
    }

    /// <summary>Larger print-oriented traversal capture, still saved as ordinary PNGs.</summary>
    public void CapturePrintPhoto()
    {
        TakePhoto(printSuperSize, "print");
    }

    /// <summary>
    /// Turns Auto Trail on or off. The menu's button drives this; the preference survives runs.
    /// </summary>
    public void ToggleAutoTrail()
    {
        // Toggling also clears the cap toast flag, so reaching the cap again after re-enabling
        // shows the message again.
        autoTrailEnabled = !autoTrailEnabled;
        PlayerPrefs.SetInt(AutoTrailPreference, autoTrailEnabled ? 1 : 0);
        PlayerPrefs.Save();
        capToastShown = false;
        // A full reset, tracking included, so the first frame after toggling only sets the
        // baseline.
        ResetJourney();
        // Backdating the last capture by exactly one cooldown lets the first Auto Trail photo come
        // as soon as the movement rules are met.
        lastCaptureAt = Time.unscaledTime - autoCooldownSeconds;

        DorsatorHints.Flash(autoTrailEnabled
            ? GameCopy.Format("DorsatorScreenshots.auto_trail_on_settles_after_movement_max_maxautomaticcapturespers", maxAutomaticCapturesPerSession
                )
            : GameCopy.Get("DorsatorScreenshots.auto_trail_off"), 2.5f);
    }

    private void UpdateAutoTrail()
    {
        // Without a player or camera nothing is tracked. FindReferences falls back to Camera.main,
        // but tracking still needs the player, so lookups repeat every two seconds until one
        // appears.
        if (player == null || playerCamera == null)
        {
            if (Time.unscaledTime >= nextReferenceSearchAt)
            {
                FindReferences();
                nextReferenceSearchAt = Time.unscaledTime + 2f;
            }
            trackingReady = false;
            return;
        }

        var playerPosition = player.transform.position;
        var viewRotation = playerCamera.transform.rotation;
        if (!trackingReady)
        {
            lastPlayerPosition = playerPosition;
            lastViewRotation = viewRotation;
            trackingReady = true;
            return;
        }

        // Capping the frame time at 0.1 s keeps one long hitch from filling the warmup or skipping
        // the settle window on its own.
        var delta = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        var frameDistance = Vector3.Distance(lastPlayerPosition, playerPosition);
        var turn = Quaternion.Angle(lastViewRotation, viewRotation);
        // The baseline updates on every tracked frame, even when Auto Trail is off or blocked, so
        // resuming never sees a stored jump.
        lastPlayerPosition = playerPosition;
        lastViewRotation = viewRotation;

        if (!autoTrailEnabled)
        {
            ResetJourney(false);
            return;
        }

        if (DorsatorGate.WorldInputBlocked || captureInFlight || delta <= 0f)
        {
            ResetJourney(false);
            return;
        }

        // Per-frame moves over 2 m or turns over 55° are treated as jumps rather than travel and
        // are left out of the totals.
        if (frameDistance <= 2f) travelSinceCapture += frameDistance;
        if (turn <= 55f) turnSinceCapture += turn;

        // Movement counts from 0.004 m or 0.12° in one frame; for example, 0.003 m with 0.1° of
        // turn counts as still and adds to settledSeconds.
        if (frameDistance > 0.004f || turn > 0.12f)
        {
            movementBurstSeconds += delta;
            settledSeconds = 0f;
        }
        else if (movementBurstSeconds > 0f)
        {
            settledSeconds += delta;
        }

        // With the defaults, 2 s of walking covering 7 m and then 0.3 s of stillness passes: the
        // warmup of 1.4 s is met, 0.3 is within 0 to 0.65, and 7 ≥ 6. After 0.65 s of stillness
        // the window closes until movement starts again.
        if (AutoCaptureReady(
                autoTrailEnabled,
                DorsatorGate.WorldInputBlocked,
                captureInFlight,
                automaticCaptureCount,
                maxAutomaticCapturesPerSession,
                Time.unscaledTime - lastCaptureAt,
                autoCooldownSeconds,
                movementBurstSeconds,
                movementWarmupSeconds,
                settledSeconds,
                settleWindowSeconds,
                travelSinceCapture,
                minimumTravelMeters,
                turnSinceCapture,
                minimumTurnDegrees))
            TakePhoto(automaticSuperSize, "trail", true);
        else if (automaticCaptureCount >= maxAutomaticCapturesPerSession && !capToastShown)
        {
            // Shown once per cap; only ToggleAutoTrail clears the flag.
            capToastShown = true;
            DorsatorHints.Flash(GameCopy.Get("DorsatorScreenshots.auto_trail_resting_session_photo_cap_reached"));
        }
    }

    /// <summary>
    /// Pure rule. A capture must follow meaningful movement and a brief quiet moment after it;
    /// the clock, the cap, and obscuring UI all win over both criteria.
    /// </summary>
    public static bool AutoCaptureReady(bool enabled, bool worldBlocked, bool captureBusy,
        int captureCount, int captureLimit, float sinceLastCapture, float cooldown,
        float movementSeconds, float movementWarmup, float settledFor, float settleWindow,
        float travelMeters, float minimumTravel, float turnDegrees, float minimumTurn)
    {
        // Checks run in priority order: the switch, blocking UI, an unfinished capture and the cap
        // come first, then the cooldown and warmup, then the settle window, and only then the
        // distance or turn totals.
        if (!enabled || worldBlocked || captureBusy || captureCount >= captureLimit) return false;
        if (sinceLastCapture < cooldown || movementSeconds < movementWarmup) return false;
        // Zero settle time means the player is still moving. Above the window the pause has lasted
        // too long for the frame to count as the end of that movement.
        if (settledFor <= 0f || settledFor > settleWindow) return false;
        return travelMeters >= minimumTravel || turnDegrees >= minimumTurn;
    }

    /// <summary>
    /// Unity supersampling multiplies both dimensions. Step the integer factor down until the
    /// output fits the pixel budget.
    /// </summary>
    public static int ResolveSuperSize(int width, int height, int requested, long maximumOutputPixels)
    {
        // Sizes below 1 are clamped to 1 and the product is taken as a long, so a large screen
        // times the factor squared cannot overflow int.
        var factor = Mathf.Max(1, requested);
        long screenPixels = (long)Mathf.Max(1, width) * Mathf.Max(1, height);
        long budget = Math.Max(1, maximumOutputPixels);
        while (factor > 1 && screenPixels * factor * factor > budget) factor--;
        return factor;
    }

    private void TakePhoto(int superSize, string trigger = "manual", bool automatic = false)
    {
        // Automatic attempts fail quietly while a capture is pending; manual ones queue a toast.
        if (captureInFlight)
        {
            if (!automatic)
                pendingToast = GameCopy.Get("DorsatorScreenshots.photo_still_developing");
            return;
        }

        if (!EnsureSessionDirectory()) return;

        // The clamped request is recorded in the note even when the budget lowers the factor
        // actually used.
        var requested = Mathf.Max(1, superSize);
        var budgetPixels = automatic
            ? Screen.width * Screen.height
            : trigger == "print" ? printPixelBudget : manualPixelBudget;
        superSize = ResolveSuperSize(Screen.width, Screen.height, requested, budgetPixels);

        var now = DateTime.Now;
        // The sequence rises before the capture is tried, so a failed attempt still uses up its
        // number; the millisecond timestamp and the sequence together keep file names apart.
        sequence++;
        var filename = $"dorsator_{now:yyyy-MM-dd_HH-mm-ss-fff}_{sequence:000}_{trigger}.png";
        var path = Path.Combine(sessionDirectory, filename);
        // The note is built before ResetJourney below zeroes the travel and turn totals it
        // records.
        var note = BuildCaptureNote(filename, trigger, requested, superSize, now);
        try
        {
            // An opt-in reproducible capture, not a generic screenshot: outside clean mode this
            // event does not exist (see CardPresentationContext.IsCleanCapture).
            if (CardPresentationContext.IsCleanCapture)
            {
                // Observers get the camera's pose before the screenshot is requested, with the
                // bare file name as detail.
                DorsatorCaptureEvents.Raise(new DorsatorCaptureEventData(
                    DorsatorCaptureEventType.FrameRequested, note.capture_camera_id,
                    note.capture_camera_position, note.capture_camera_rotation,
                    note.capture_camera_fov, note.capture_focus_distance, filename));
            }

            ScreenCapture.CaptureScreenshot(path, Mathf.Max(1, superSize));
            // The sidecar is written at once, though the PNG itself may not exist yet;
            // FinishCapture waits for it.
            WriteCaptureNote(note, filename);
            DorsatorAudio.PlayUi(DorsatorSfxCue.Screenshot, 0.5f, 1.05f);

            if (note.clean_capture)
            {
                // FrameSaved carries the full path; both events are raised only in clean capture
                // mode.
                DorsatorCaptureEvents.Raise(new DorsatorCaptureEventData(
                    DorsatorCaptureEventType.FrameSaved, note.capture_camera_id,
                    note.capture_camera_position, note.capture_camera_rotation,
                    note.capture_camera_fov, note.capture_focus_distance, path));
            }
            // State changes only after the request and the note have succeeded; an exception above
            // leaves the count, cooldown and journey totals unchanged.
            captureInFlight = true;
            if (automatic) automaticCaptureCount++;
            lastCaptureAt = Time.unscaledTime;
            ResetJourney(false);
            StartCoroutine(FinishCapture(filename, automatic));
            Debug.Log($"Screenshot ({trigger}): {path}");
        }
        catch (Exception exception)
        {
            // Clears the busy flag so a failed attempt cannot block later captures.
            captureInFlight = false;
            pendingToast = GameCopy.Get("DorsatorScreenshots.could_not_save_photo_see_console"
                );
            Debug.LogException(exception);
        }
    }

    private IEnumerator FinishCapture(string filename, bool automatic)
    {
        // ScreenCapture is asynchronous; the sidecar already exists. Give the PNG two frames.
        yield return null;
        yield return null;
        // Two frames after the request, the busy flag clears and the saved-photo toast is queued;
        // automatic toasts show the running count against the cap.
        captureInFlight = false;
        pendingToast = automatic
            ? GameCopy.Format("DorsatorScreenshots.auto_trail_automaticcapturecount_maxautomaticcapturespersession_f", automaticCaptureCount, maxAutomaticCapturesPerSession, filename
                )
            : GameCopy.Format("DorsatorScreenshots.saved_filename_esc_menu_open_photo_folder", filename);
    }

    private CaptureNote BuildCaptureNote(string filename, string trigger, int requestedSuperSize, int superSize, DateTime now)
    {
        var note = new CaptureNote
        {
            image = filename,
            captured_at_local = now.ToString("o"),
            captured_at_utc = now.ToUniversalTime().ToString("o"),
            trigger = trigger,
            scene = SceneManager.GetActiveScene().name,
            session = sessionId,
            requested_supersize = requestedSuperSize,
            supersize = superSize,
            output_width = Screen.width * superSize,
            output_height = Screen.height * superSize,
            session_seconds = Time.unscaledTime,
            travel_since_previous_m = travelSinceCapture,
            turn_since_previous_deg = turnSinceCapture,
            auto_trail_enabled = autoTrailEnabled,
            clean_capture = CardPresentationContext.IsCleanCapture
        };

        if (player != null)
        {
            note.player_position = player.transform.position;
            note.player_yaw = player.transform.eulerAngles.y;
        }

        if (playerCamera != null)
        {
            // Euler angles run from 0 to 360, so pitch is converted to a signed value: 350°
            // looking up is stored as −10°.
            note.camera_pitch = SignedAngle(playerCamera.transform.eulerAngles.x);
            note.capture_camera_id = playerCamera.name;
            note.capture_camera_position = playerCamera.transform.position;
            note.capture_camera_rotation = playerCamera.transform.rotation;
            note.capture_camera_fov = playerCamera.fieldOfView;
            note.capture_focus_distance = playerCamera.focusDistance;
        }

        var focusCard = FindFocusCard(out var focusKind);
        note.focus_kind = focusKind;
        if (focusCard != null)
        {
            note.scrap_id = focusCard.GetCardId();
            note.scrap_title = focusCard.GetTitle();
            note.scrap_source = focusCard.GetSource();
            note.scrap_content_type = focusCard.GetContentType();
            note.scrap_url = focusCard.GetUrl();
            note.scrap_tags = focusCard.GetTags()?.ToArray() ?? Array.Empty<string>();
            note.scrap_concept_tags = focusCard.GetConceptTags()?.ToArray() ?? Array.Empty<string>();
            note.scrap_relationship_count = focusCard.GetRelationshipCount();
            note.scrap_location = focusCard.GetLocation();
            note.scrap_read_later = focusCard.IsReadLater();
        }

        return note;
    }

    /// <summary>
    /// The card this frame is "of": something in the hand first, then whatever the crosshair
    /// rests on.
    /// </summary>
    private CardData FindFocusCard(out string focusKind)
    {
        focusKind = null;

        // A card in hand takes priority over one under the crosshair; it is marked inspected when
        // the inspect view is open.
        if (cardInteraction != null && cardInteraction.HeldCard != null)
        {
            var held = cardInteraction.HeldCard.GetComponent<CardData>();
            if (held != null)
            {
                focusKind = DorsatorGate.InspectActive ? "inspected" : "held";
                return held;
            }
        }

        // Aiming reaches 14 m, and GetComponentInParent lets a hit on a child collider still find
        // the card.
        if (playerCamera != null &&
            Physics.Raycast(playerCamera.transform.position, playerCamera.transform.forward,
                out var hit, 14f))
        {
            var card = hit.collider.GetComponentInParent<CardData>();
            if (card != null)
            {
                focusKind = "aimed";
                return card;
            }
        }

        return null;
    }

    private void WriteCaptureNote(CaptureNote note, string filename)
    {
        // The indented JSON goes to a sidecar named after the image; the compact form adds one
        // line per capture to captures.jsonl.
        var pretty = JsonUtility.ToJson(note, true);
        var compact = JsonUtility.ToJson(note);
        File.WriteAllText(Path.Combine(sessionDirectory, Path.ChangeExtension(filename, ".json")), pretty);
        File.AppendAllText(Path.Combine(sessionDirectory, "captures.jsonl"), compact + Environment.NewLine);
    }

    private void CreateSessionDirectory()
    {
        var picturesDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (string.IsNullOrWhiteSpace(picturesDirectory))
            picturesDirectory = Application.persistentDataPath;

        rootDirectory = Path.Combine(picturesDirectory, "dorsator");
        // Session names use local time to the second; if that folder exists, _2, _3 and so on are
        // tried until a free name is found.
        sessionId = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        sessionDirectory = Path.Combine(rootDirectory, sessionId);
        var suffix = 2;
        while (Directory.Exists(sessionDirectory))
            sessionDirectory = Path.Combine(rootDirectory, $"{sessionId}_{suffix++}");
        // sessionId follows the folder name that was actually chosen, suffix included.
        sessionId = Path.GetFileName(sessionDirectory);
        EnsureSessionDirectory();
    }

    /// <summary>
    /// CreateDirectory is run before every write, so a session folder removed mid-session is
    /// created again; on failure the reason is queued as a toast and the write is skipped.
    /// </summary>
    private bool EnsureSessionDirectory()
    {
        try
        {
            Directory.CreateDirectory(sessionDirectory);
            return true;
        }
        catch (Exception exception)
        {
            pendingToast = GameCopy.Get("DorsatorScreenshots.could_not_create_screenshot_folder_see_console"
                );
            Debug.LogException(exception);
            return false;
        }
    }

    private void WriteSessionGuide()
    {
        if (!EnsureSessionDirectory()) return;
        var text = GameCopy.Get("DorsatorScreenshots.artworld_photo_session")
            + GameCopy.Format("DorsatorScreenshots.started_datetime_now_o_n", DateTime.Now)
            + GameCopy.Format("DorsatorScreenshots.scene_scenemanager_getactivescene_name_n_n", SceneManager.GetActiveScene().name
                )
            + GameCopy.Get("DorsatorScreenshots.escape_menu_take_photo_adaptive_20_mp_max")
            + GameCopy.Get("DorsatorScreenshots.escape_menu_take_print_photo_adaptive_40_mp_max")
            + GameCopy.Get("DorsatorScreenshots.escape_menu_auto_trail_on_off")
            + GameCopy.Get("DorsatorScreenshots.escape_menu_open_photo_folder")
            + GameCopy.Get("DorsatorScreenshots.auto_trail_takes_a_native_size_photograph_at_a_short_breathing_po")
            + GameCopy.Get("DorsatorScreenshots.after_meaningful_movement_or_a_substantially_new_view_it_has_a")
            + GameCopy.Format("DorsatorScreenshots.autocooldownseconds_0_s_cooldown_and_a_maxautomaticcapturesperses", autoCooldownSeconds, maxAutomaticCapturesPerSession
                )
            + GameCopy.Get("DorsatorScreenshots.each_png_has_a_json_sidecar_captures_jsonl_is_the_session_wide_in");

        // A failure to write the guide is logged only; capturing still works.
        try { File.WriteAllText(Path.Combine(sessionDirectory, "SESSION.txt"), text); }
        catch (Exception exception) { Debug.LogException(exception); }
    }

    /// <summary>Open the current photo session in Finder/Explorer.</summary>
    public void OpenSessionFolder()
    {
        if (!EnsureSessionDirectory()) return;
        try
        {
            // Shell execute opens the folder in the system file browser; if that throws, a file
            // URI of the same folder is passed to Application.OpenURL.
            Process.Start(new ProcessStartInfo
            {
                FileName = sessionDirectory,
                UseShellExecute = true
            });
            DorsatorHints.Flash(GameCopy.Get("DorsatorScreenshots.opened_photo_session_folder"
                ), 2.5f);
        }
        catch (Exception)
        {
            Application.OpenURL(new Uri(sessionDirectory).AbsoluteUri);
        }
    }

    private void FindReferences()
    {
        player = FindFirstObjectByType<FirstPersonController>();
        // Prefers the camera under the player, falling back to Camera.main when no player exists.
        playerCamera = player != null ? player.GetComponentInChildren<Camera>() : Camera.main;
        cardInteraction = player != null
            ? player.GetComponent<CardInteraction>()
            : FindFirstObjectByType<CardInteraction>();
    }

    /// <summary>
    /// Passing false keeps trackingReady and the stored baseline, so only the journey totals and
    /// timers restart.
    /// </summary>
    private void ResetJourney(bool resetTracking = true)
    {
        movementBurstSeconds = 0f;
        settledSeconds = 0f;
        travelSinceCapture = 0f;
        turnSinceCapture = 0f;
        if (resetTracking) trackingReady = false;
    }

    private static float SignedAngle(float degrees)
    {
        return degrees > 180f ? degrees - 360f : degrees;
    }
}
