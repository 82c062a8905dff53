/*
 * Builds the gallery and its fittings once the scene has settled, then drives the delivery button
 * and the single on-screen loop hint every frame. Start waits two frames, fixes the room seed, and
 * builds the shell, furnishings, button, loop console and signs under one Rooms object before
 * moving the player to spawn. Update refreshes the button's light and status text, shows its
 * action hint when aimed at, and opens the delivery order through TryOpenDeliveryOrder, whose
 * callback plays the press and requests artwork. Every material made here is recorded and
 * destroyed with the component. WorldButtonTargeting supplies the shared aim and press tests.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Dorsator Library — the room is a receiving dump grown into a gallery.
//
// This file constructs the secondary layer around the warehouse: the gallery
// shell, the procedural furnishings, the delivery button, the loop signs and
// the player's spawn.
//
// The flow it closes: pick over the pile, take choices into the gallery and
// hang them on the walls. The red button, always lit, asks for more.
[DefaultExecutionOrder(-50)]
public class DorsatorLibrary : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this component, so a
    /// later instance is never unset by an older one.
    /// </summary>
    public static DorsatorLibrary Instance { get; private set; }

    /// <summary>
    /// Every material built through MatteMaterial is added here; this component owns them and
    /// destroys them all in OnDestroy.
    /// </summary>
    readonly List<Material> materials = new List<Material>();
    GameObject roomsRoot;
    Transform deliveryButton;
    Transform deliveryButtonCap;
    Light deliveryButtonLight;
    TextMesh deliveryButtonStatus;
    ParticleSystem deliveryButtonSparks;
    /// <summary>
    /// True from the start of PressDeliveryButton until the cap has returned; it refuses a second
    /// press and makes the hints and the button report a pending order.
    /// </summary>
    bool deliveryButtonAnimating;
    /// <summary>
    /// Found lazily on the first hint update that lacks it, then reused.
    /// </summary>
    CardInteraction interaction;
    RoomDressingPlan dressing;

    /// <summary>
    /// Returns at once if any DorsatorLibrary already exists, so repeated calls create at most one;
    /// the object survives scene loads.
    /// </summary>
    internal static void Install() {
        if (FindFirstObjectByType<DorsatorLibrary>() != null) {
            return;
        }
        var go = new GameObject("[DorsatorLibrary]");
        DontDestroyOnLoad(go);
        go.AddComponent<DorsatorLibrary>();
    }

    void Awake() {
        Instance = this;
    }

    IEnumerator Start() {
        // Wait two frames so the warehouse has built itself first.
        yield return null;
        yield return null;

        // A stored seed of zero means none has been chosen yet; a smoke test gets the fixed 1001,
        // otherwise a fresh hash from a new GUID.
        int roomSeed = ExhibitionState.Current.roomSeed;
        if (roomSeed == 0) {
            roomSeed = DorsatorSystems.IsSmokeTest ? 1001 : System.Guid.NewGuid().GetHashCode();
        }
        // A command-line seed overrides both the stored and the generated seed; the last matching
        // argument that parses wins, and ones that fail to parse are ignored.
        foreach (string arg in System.Environment.GetCommandLineArgs()) {
            // The prefix is 11 characters, so Substring(11) is the number itself: "-room-seed=42"
            // yields 42.
            if (arg.StartsWith("-room-seed=") &&
                int.TryParse(arg.Substring(11), out int seed)) {
                roomSeed = seed;
            }
        }
        // Zero can still arrive from the command line or the GUID hash, so it is replaced by 1001
        // before being written back, keeping the zero check above meaningful on the next run.
        ExhibitionState.Current.roomSeed = roomSeed == 0 ? 1001 : roomSeed;
        // The plan is made from the seed as written back, and its positions are read later by
        // BuildLoopSignposts, which therefore must run after this line.
        dressing = RoomDressingPlan.Create(ExhibitionState.Current.roomSeed, ArtWorldLayout.Current);

        var floor = MatteMaterial(new Color(0.29f, 0.28f, 0.26f), 0.12f);
        var walls = MatteMaterial(new Color(0.94f, 0.92f, 0.88f), 0.06f);
        // All geometry below hangs under this one object, which is a child of the library and so
        // persists with it across scene loads.
        roomsRoot = new GameObject("Rooms");
        roomsRoot.transform.SetParent(transform, false);
        GalleryShell.Build(roomsRoot.transform, ArtWorldLayout.Current, floor, walls);

        // Finish restoring the saved collection now that the rooms exist.
        FindFirstObjectByType<CardSpawner>()?.CompleteCollectionRestore();
        // Furnishings, the button and the signs all need roomsRoot, so they are built only after
        // the shell.
        var signage = new GameObject("Procedural room furnishings");
        signage.transform.SetParent(roomsRoot.transform, false);
        signage.AddComponent<ProceduralRoomDressing>().Build(dressing);
        BuildDeliveryButton();

        // Installed before the lookup on the next statement so that the console is handed the
        // loop.
        ExhibitionLoop.Install();
        GalleryConsole.Build(roomsRoot.transform, ArtWorldLayout.Current,
            FindFirstObjectByType<ExhibitionLoop>());
        BuildLoopSignposts();
        // Runs as its own coroutine; Start does not wait for the player to be placed before saving
        // the card layout.
        StartCoroutine(PlacePlayerAtSpawn());

        // Save the card layout again now that the rooms are in place.
        CardManager.Instance?.SaveCardPositions();
    }

    /// <summary>
    /// The button update runs before the hint update within the frame.
    /// </summary>
    void Update() {
        UpdateDeliveryButton();
        UpdateCoreLoopHint();
    }

    // A player already standing inside a room or the passage stays there;
    // otherwise they are moved to the spawn point, facing the pile.
    IEnumerator PlacePlayerAtSpawn() {
        // Two further frames pass so the player controller can exist and settle before its
        // position is read.
        yield return null;
        yield return null;
        var controller = FindFirstObjectByType<FirstPersonController>();
        if (controller == null) {
            yield break;
        }

        Vector3 current = controller.transform.position;
        current.y = 0f;
        // A position within 0.1 units of the origin counts as not yet placed, so such a player is
        // always moved even if that point lies inside a room.
        if (current.sqrMagnitude >= 0.01f &&
            (ArtWorldLayout.InPassage(current) ||
            InsideRoom(current, ArtWorldLayout.WarehouseCenter,
                ArtWorldLayout.WarehouseW, ArtWorldLayout.WarehouseD) ||
            InsideRoom(current, ArtWorldLayout.GalleryCenter,
                ArtWorldLayout.GalleryW, ArtWorldLayout.GalleryD))) {
            yield break;
        }

        var toward = ArtWorldLayout.DumpPoint - ArtWorldLayout.SpawnPos;
        toward.y = 0f;
        // An enabled CharacterController overwrites direct transform changes, so it is switched
        // off for the teleport and back on afterwards.
        var body = controller.GetComponent<CharacterController>();
        if (body != null) {
            body.enabled = false;
        }
        controller.transform.SetPositionAndRotation(
            ArtWorldLayout.SpawnPos, Quaternion.LookRotation(toward));
        if (body != null) {
            body.enabled = true;
        }
    }

    /// <summary>
    /// The test keeps a one-unit margin inside each wall: for a room 20 wide the player must be
    /// less than 9 units from its centre on x.
    /// </summary>
    static bool InsideRoom(Vector3 flat, Vector3 center, float width, float depth) {
        return Mathf.Abs(flat.x - center.x) < width * 0.5f - 1.0f &&
            Mathf.Abs(flat.z - center.z) < depth * 0.5f - 1.0f;
    }

    // ------------------------------------------------------------------
    // Core-loop hint table
    // ------------------------------------------------------------------

    // One hint at a time and plainly: for a held card, in the gallery, with
    // no cards yet, and near or away from the pile.
    void UpdateCoreLoopHint() {
        // The checks below run in priority order and each shown hint returns, so only the first
        // matching case is displayed.
        var camera = Camera.main;
        if (camera == null || DorsatorGate.WorldInputBlocked) {
            DorsatorHints.Hide("core-loop");
            return;
        }
        if (interaction == null) {
            interaction = FindFirstObjectByType<CardInteraction>();
        }

        // A held card wins over everything else; the wording depends only on whether the camera
        // stands in the gallery.
        if (interaction != null && interaction.HeldCard != null) {
            DorsatorHints.Show("core-loop",
                ArtWorldLayout.InGallery(camera.transform.position)
                    ? GameCopy.Get("DorsatorLibrary.wall_nearby_click_to_hang_otherwise_it_drops")
                    : GameCopy.Get("DorsatorLibrary.sort_it_on_the_floor_take_picks_through_the_gallery_door"),
                contentVersion: 4);
            return;
        }
        if (ArtWorldLayout.InGallery(camera.transform.position)) {
            // Only pinned cards that are themselves inside the gallery count as hung; pinned cards
            // elsewhere leave the count at zero.
            int hung = System.Linq.Enumerable.Count(CardData.All, c =>
                c != null && c.IsPinned() && ArtWorldLayout.InGallery(c.transform.position));
            DorsatorHints.Show("core-loop",
                hung == 0
                    ? GameCopy.Get("DorsatorLibrary.pick_a_work_from_receiving_bring_it_here_hang_it_on_a_wall")
                    : ExhibitionState.Current.opened
                        ? GameCopy.Get("DorsatorLibrary.gallery_entrance_button_review_offers_or_end_the_show")
                        : GameCopy.Get("DorsatorLibrary.ready_for_visitors_press_open_gallery_at_the_entrance"),
                contentVersion: 4);
            return;
        }
        // Any non-null card anywhere, pinned or loose, counts as having cards.
        bool anyCards = false;
        foreach (var card in CardData.All) {
            if (card != null) {
                anyCards = true;
                break;
            }
        }
        if (!anyCards) {
            var spawner = FindFirstObjectByType<CardSpawner>();
            // Any of three sources counts as waiting: the local press animation, a request still
            // with the spawner, or a delivery being carried in.
            bool waiting = deliveryButtonAnimating ||
                (spawner != null && spawner.DeliveryRequestInFlight) ||
                (ArtDelivery.Instance != null && ArtDelivery.Instance.IsBusy);
            DorsatorHints.Show("core-loop",
                waiting
                    ? GameCopy.Get("DorsatorLibrary.your_art_is_on_its_way_watch_the_marked_delivery_area")
                    : GameCopy.Get("DorsatorLibrary.esc_order_artwork_or_aim_at_the_red_button_and_press_e"),
                contentVersion: 4);
            return;
        }
        // The distance is measured on the floor plane only; a squared distance under 30 means
        // within about 5.5 units of the dump point.
        Vector3 o = camera.transform.position - ArtWorldLayout.DumpPoint;
        o.y = 0f;
        DorsatorHints.Show("core-loop",
            o.sqrMagnitude < 30f
                ? GameCopy.Get("DorsatorLibrary.the_pile_pick_what_you_like_drop_the_rest_into_new_piles")
                : GameCopy.Get("DorsatorLibrary.red_button_new_works_north_door_gallery"),
            contentVersion: 4);
    }

    // ------------------------------------------------------------------
    // The delivery button
    // ------------------------------------------------------------------

    void BuildDeliveryButton() {
        var button = new GameObject("New Delivery Button");
        button.transform.SetParent(roomsRoot.transform, false);
        // The button sits 0.32 units inside the warehouse's minimum-x wall, at the height and
        // depth of the delivery position.
        button.transform.position = new Vector3(
            ArtWorldLayout.WarehouseCenter.x - ArtWorldLayout.WarehouseW / 2f + 0.32f,
            ArtWorldLayout.DeliveryPos.y,
            ArtWorldLayout.DeliveryPos.z);
        // The half turn makes local −x face into the warehouse, which is why the cap, light,
        // sparks and text all sit at negative local x.
        button.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        deliveryButton = button.transform;

        var steel = MatteMaterial(new Color(0.12f, 0.11f, 0.1f), 0.28f);
        var signalRed = MatteMaterial(new Color(0.95f, 0.2f, 0.16f), 0.18f);
        // The Standard shader ignores the emission colour unless this keyword is enabled, and the
        // same pattern recurs for the zone and sign boards.
        signalRed.EnableKeyword("_EMISSION");
        signalRed.SetColor("_EmissionColor", new Color(1.0f, 0.08f, 0.03f));

        MakeBox(button.transform, "Housing", Vector3.zero,
            new Vector3(0.18f, 0.65f, 0.85f), steel);
        // The cap's transform is kept so SetDeliveryButtonVisual can slide it between x −0.15 at
        // rest and −0.035 fully pressed.
        deliveryButtonCap = MakeBox(button.transform, "Button",
            new Vector3(-0.15f, 0f, 0f), new Vector3(0.12f, 0.31f, 0.31f),
            signalRed).transform;

        var ready = new GameObject("Ready Light");
        ready.transform.SetParent(button.transform, false);
        ready.transform.localPosition = new Vector3(-0.25f, 0f, 0f);
        deliveryButtonLight = ready.AddComponent<Light>();
        deliveryButtonLight.type = LightType.Point;
        deliveryButtonLight.color = new Color(1.0f, 0.22f, 0.08f);
        deliveryButtonLight.range = 2.2f;
        deliveryButtonLight.intensity = 1.1f;
        deliveryButtonLight.shadows = LightShadows.None;
        deliveryButtonLight.renderMode = LightRenderMode.ForcePixel;

        var sparkObject = new GameObject("Call Sparks");
        sparkObject.transform.SetParent(button.transform, false);
        sparkObject.transform.localPosition = new Vector3(-0.24f, 0f, 0f);
        // A one-shot burst of 24 sparks with no continuous emission, started only by
        // PressDeliveryButton; 42 particles leaves headroom for the burst.
        deliveryButtonSparks = sparkObject.AddComponent<ParticleSystem>();
        var main = deliveryButtonSparks.main;
        main.loop = false;
        main.playOnAwake = false;
        main.duration = 0.35f;
        main.startLifetime = 0.42f;
        main.startSpeed = 1.7f;
        main.startSize = 0.055f;
        main.startColor = new Color(1.0f, 0.72f, 0.25f, 1.0f);
        main.maxParticles = 42;
        var emission = deliveryButtonSparks.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 24) });
        var shape = deliveryButtonSparks.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.06f;
        deliveryButtonSparks.GetComponent<ParticleSystemRenderer>().material =
            MatteMaterial(new Color(1.0f, 0.64f, 0.18f), 0.1f);

        var label = new GameObject("Label");
        label.transform.SetParent(button.transform, false);
        label.transform.localPosition = new Vector3(-0.105f, 0.31f, 0f);
        label.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        var tm = DorsatorUI.WorldText(label);
        tm.text = GameCopy.Get("DorsatorLibrary.new_delivery");
        tm.fontSize = 42;
        tm.characterSize = 0.035f;
        tm.anchor = TextAnchor.MiddleCenter;
        tm.alignment = TextAlignment.Center;
        tm.color = new Color(1f, 0.86f, 0.7f);

        // The status text starts empty and is filled each frame by UpdateDeliveryConsoleVisual.
        var statusObject = new GameObject("Status");
        statusObject.transform.SetParent(button.transform, false);
        statusObject.transform.localPosition = new Vector3(-0.11f, -0.31f, 0f);
        statusObject.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        deliveryButtonStatus = DorsatorUI.WorldText(statusObject);
        deliveryButtonStatus.fontSize = 24;
        deliveryButtonStatus.characterSize = 0.028f;
        deliveryButtonStatus.anchor = TextAnchor.MiddleCenter;
        deliveryButtonStatus.alignment = TextAlignment.Center;
    }

    void BuildLoopSignposts() {
        Sign(GameCopy.Get("DorsatorLibrary.delivery_pile_pick_one_drop_the_rest"),
            dressing.pileSign, facingNorth: true,
            color: new Color(1f, 0.78f, 0.35f));
        // The arrow is drawn at the plan's arrow position pointing along world +z.
        var yellow = MatteMaterial(new Color(0.85f, 0.67f, 0.22f), 0.16f);
        FloorArrow(dressing.arrow, Vector3.forward, yellow);
        BuildDeliveryZone();
    }

    // A painted rectangle marks where deliveries arrive. It has no collider.
    void BuildDeliveryZone() {
        var amber = MatteMaterial(new Color(0.92f, 0.62f, 0.18f), 0.1f);
        amber.EnableKeyword("_EMISSION");
        amber.SetColor("_EmissionColor", new Color(0.18f, 0.075f, 0.012f));
        const float width = 4.1f;
        const float depth = 3.0f;
        const float line = 0.05f;
        // The outline is centred on the dump point and raised 0.045 units; each strip sits half
        // the width or depth from the centre, so the north edge lies 1.5 units along +z.
        Vector3 center = ArtWorldLayout.DumpPoint + new Vector3(0f, 0.045f, 0f);
        MakeBox(roomsRoot.transform, "DeliveryZoneNorth", center + new Vector3(0f, 0f, depth * 0.5f), new Vector3(width, 0.025f, line), amber, solid: false);
        MakeBox(roomsRoot.transform, "DeliveryZoneSouth", center + new Vector3(0f, 0f, -depth * 0.5f), new Vector3(width, 0.025f, line), amber, solid: false);
        MakeBox(roomsRoot.transform, "DeliveryZoneLeft", center + new Vector3(-width * 0.5f, 0f, 0f), new Vector3(line, 0.025f, depth), amber, solid: false);
        MakeBox(roomsRoot.transform, "DeliveryZoneRight", center + new Vector3(width * 0.5f, 0f, 0f), new Vector3(line, 0.025f, depth), amber, solid: false);
    }

    void Sign(string text, Vector3 at, bool facingNorth, Color color) {
        // Newlines become underscores so a multi-line text still gives a one-line object name.
        var go = new GameObject("Sign_" + text.Replace('\n', '_'));
        go.transform.SetParent(roomsRoot.transform, false);
        go.transform.position = at;
        go.transform.rotation = Quaternion.LookRotation(
            facingNorth ? Vector3.back : Vector3.forward);
        var board = MatteMaterial(new Color(0.055f, 0.052f, 0.047f), 0.12f);
        board.EnableKeyword("_EMISSION");
        // The board glows faintly in the text's own hue, scaled down to 3.5 percent of the colour.
        board.SetColor("_EmissionColor", new Color(color.r, color.g, color.b) * 0.035f);
        // Set slightly behind the text so the two are never coplanar.
        MakeBox(go.transform, "Backboard", new Vector3(0f, 0f, 0.025f),
            new Vector3(3.25f, 1.05f, 0.035f), board, solid: false);
        var tm = DorsatorUI.WorldText(go);
        tm.text = text;
        tm.fontSize = 34;
        tm.characterSize = 0.075f;
        tm.anchor = TextAnchor.MiddleCenter;
        tm.alignment = TextAlignment.Center;
        tm.color = color;
    }

    void FloorArrow(Vector3 at, Vector3 direction, Material material) {
        var go = new GameObject("Loop Arrow");
        go.transform.SetParent(roomsRoot.transform, false);
        go.transform.position = at;
        go.transform.rotation = Quaternion.LookRotation(direction);
        // The shaft runs from the origin back 0.56 units, and the two head strips angled at ±45
        // degrees sit ahead of it, so the point leads in the arrow's direction.
        MakeBox(go.transform, "Shaft", new Vector3(0f, 0f, -0.28f),
            new Vector3(0.18f, 0.025f, 0.56f), material, solid: false);
        MakeBox(go.transform, "HeadL", new Vector3(-0.16f, 0f, 0.18f),
            new Vector3(0.18f, 0.025f, 0.32f), material, solid: false).transform
            .localRotation = Quaternion.Euler(0f, -45f, 0f);
        MakeBox(go.transform, "HeadR", new Vector3(0.16f, 0f, 0.18f),
            new Vector3(0.18f, 0.025f, 0.32f), material, solid: false).transform
            .localRotation = Quaternion.Euler(0f, 45f, 0f);
    }

    void UpdateDeliveryButton() {
        if (deliveryButton == null) {
            return;
        }
        var camera = Camera.main;
        if (camera == null) {
            return;
        }

        var view = new Ray(camera.transform.position, camera.transform.forward);
        // The light and status text are refreshed whether or not the player aims at the button;
        // only the hint and the press depend on aim.
        bool aimed = WorldButtonTargeting.IsAimedAt(deliveryButton, view);
        var spawner = FindFirstObjectByType<CardSpawner>();
        bool curating = spawner != null &&
            spawner.DeliveryRequestInFlight;
        bool inbound = ArtDelivery.Instance != null && ArtDelivery.Instance.IsBusy;

        UpdateDeliveryConsoleVisual(curating, inbound);

        if (!aimed || DorsatorGate.WorldInputBlocked) {
            DorsatorHints.Hide("delivery-button");
            return;
        }

        // The first matching state decides the prompt: console not ready, press playing, order
        // being curated, delivery inbound, a new show needed, otherwise plan a delivery.
        string action = spawner == null
            ? GameCopy.Get("DorsatorLibrary.delivery_console_booting")
            : deliveryButtonAnimating
                ? GameCopy.Get("DorsatorLibrary.sending_your_order")
                : curating
                    ? GameCopy.Get("DorsatorLibrary.your_order_is_being_curated")
                    : inbound
                        ? GameCopy.Get("DorsatorLibrary.delivery_inbound_clear_the_pile")
                        : ArtOrderOptions.NeedsShow(ExhibitionState.Current)
                            ? GameCopy.Get(GamepadInput.Active
                                ? "DorsatorLibrary.controller_continue"
                                : "DorsatorLibrary.e_or_click_continue_your_gallery")
                            : GameCopy.Get(GamepadInput.Active
                                ? "DorsatorLibrary.controller_delivery"
                                : "DorsatorLibrary.e_or_click_plan_a_delivery");
        DorsatorHints.Show("delivery-button", action,
            contentVersion: 80);

        bool clicked = Input.GetMouseButtonDown(0);
        // A mouse click over the UI belongs to the UI; the E key is not
        // affected by the pointer.
        bool pointerOnUi = clicked &&
            UnityEngine.EventSystems.EventSystem.current != null &&
            UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject();
        // The frame is stamped before the dialog opens, so this same key press is not read by the
        // dialog.
        if (WorldButtonTargeting.CanPress(
                deliveryButton,
                view,
                Input.GetKeyDown(KeyCode.E) || GamepadInput.InteractPressed,
                clicked,
                DorsatorGate.WorldInputBlocked,
                pointerOnUi)) {
            // The dialog's own E must not count as its answer.
            DorsatorGate.DeliveryOrderClosedFrame = Time.frameCount;
            TryOpenDeliveryOrder();
        }
    }

    // The delivery order, as a gesture.
    //
    // Public so that other input paths open the same order under the same
    // rules about what blocks it.
    public bool TryOpenDeliveryOrder() {
        // Any open overlay, paused time or text entry refuses silently and returns false without a
        // message.
        if (!isActiveAndEnabled || Time.timeScale == 0f ||
            DorsatorGate.SearchActive || DorsatorGate.InspectActive ||
            DorsatorGate.DeliveryOrderActive || DorsatorGate.ExhibitionActive ||
            DorsatorGate.PlacementActive || DorsatorGate.TypingInField) {
            return false;
        }
        var spawner = FindFirstObjectByType<CardSpawner>();
        if (spawner == null || deliveryButton == null) {
            DorsatorHints.Flash(GameCopy.Get("DorsatorLibrary.delivery_is_getting_ready_try_again_in_a_moment"),
                2.5f);
            return false;
        }
        // Only one order may be pending at a time; a second request while busy gets a flash
        // instead of a dialog.
        if (deliveryButtonAnimating || spawner.DeliveryRequestInFlight ||
            (ArtDelivery.Instance != null && ArtDelivery.Instance.IsBusy)) {
            DorsatorHints.Flash(GameCopy.Get("DorsatorLibrary.your_delivery_is_already_on_its_way_find_it_in_the_receiving_room"),
                2.5f);
            return false;
        }
        // True here means the dialog was shown, not that anything was ordered; the press and the
        // request happen only when the dialog calls back with a count, source and arrival.
        ArtDeliveryOrder.ShowWithArrival(
            (count, source, arrival) => StartCoroutine(
                PressDeliveryButton(spawner, count, source, arrival)));
        return true;
    }

    void UpdateDeliveryConsoleVisual(bool curating, bool inbound) {
        if (deliveryButtonStatus == null || deliveryButtonLight == null) {
            return;
        }
        Color ready = new Color(1.0f, 0.22f, 0.08f);
        Color busy = new Color(1.0f, 0.62f, 0.12f);
        Color inboundColor = new Color(0.35f, 0.78f, 1.0f);
        // The pulse swings 0 to 1 on unscaled time so it keeps moving while time is paused, and
        // faster while curating; curating intensity thus ranges 1.6 to 4.0 and inbound 2.0 to 5.0.
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (curating ? 5.5f : 3.0f));
        if (curating) {
            deliveryButtonStatus.text = GameCopy.Get("DorsatorLibrary.curating");
            deliveryButtonStatus.color = busy;
            deliveryButtonLight.color = busy;
            deliveryButtonLight.intensity = 1.6f + pulse * 2.4f;
        }
        else if (inbound) {
            deliveryButtonStatus.text = GameCopy.Get("DorsatorLibrary.inbound");
            deliveryButtonStatus.color = inboundColor;
            deliveryButtonLight.color = inboundColor;
            deliveryButtonLight.intensity = 2.0f + pulse * 3.0f;
        }
        else {
            // Idle state text prefers the open show, then a needed next show, then ready; colour
            // follows only whether a new show is needed.
            bool showReady = ArtOrderOptions.NeedsShow(ExhibitionState.Current);
            deliveryButtonStatus.text = ExhibitionState.Current.opened
                ? GameCopy.Get("DorsatorLibrary.show_open")
                : showReady ? GameCopy.Get("DorsatorLibrary.next_show") : GameCopy.Get("DorsatorLibrary.ready");
            deliveryButtonStatus.color = showReady ? busy : ready;
            deliveryButtonLight.color = showReady ? busy : ready;
            deliveryButtonLight.intensity = 1.1f;
        }
    }

    IEnumerator PressDeliveryButton(CardSpawner spawner, int count, string source,
        ArtworkArrival arrival) {
        // A second callback while a press is playing does nothing.
        if (deliveryButtonAnimating || spawner == null) {
            yield break;
        }

        deliveryButtonAnimating = true;
        DorsatorHints.Flash(GameCopy.Get("DorsatorLibrary.delivery_request_accepted"),
            2.5f);
        DorsatorAudio.PlayCue(DorsatorSfxCue.DeliveryInbound,
            deliveryButton.position, 0.26f, 1.35f);
        deliveryButtonSparks?.Play(true);

        float t = 0f;
        // The press takes about 0.12 s with eased motion; t grows after each yield, so the first
        // frame shows the rest pose and the loop ends with an explicit full press.
        while (t < 1f) {
            SetDeliveryButtonVisual(Mathf.SmoothStep(0f, 1f, t));
            yield return null;
            t += Time.deltaTime / 0.12f;
        }
        SetDeliveryButtonVisual(1f);

        // The request is sent once, at full press; the flag stays set through the 0.18 s hold and
        // the 0.26 s release, so the button cannot be pressed again for about half a second.
        spawner.RequestArtworkDelivery(count, source, arrival);

        // Request at the peak of the press, then return the switch.
        yield return new WaitForSeconds(0.18f);
        t = 0f;
        while (t < 1f) {
            SetDeliveryButtonVisual(1f - Mathf.SmoothStep(0f, 1f, t));
            yield return null;
            t += Time.deltaTime / 0.26f;
        }
        SetDeliveryButtonVisual(0f);
        deliveryButtonAnimating = false;
    }

    /// <summary>
    /// Pressed runs from 0 at rest to 1 fully in; at 0.5 the cap sits at x −0.0925, the light at
    /// intensity 3.05 and range 3.3.
    /// </summary>
    void SetDeliveryButtonVisual(float pressed) {
        if (deliveryButtonCap != null) {
            deliveryButtonCap.localPosition = new Vector3(
                Mathf.Lerp(-0.15f, -0.035f, pressed), 0f, 0f);
        }
        if (deliveryButtonLight != null) {
            deliveryButtonLight.intensity = Mathf.Lerp(1.1f, 5.0f, pressed);
            deliveryButtonLight.range = Mathf.Lerp(2.2f, 4.4f, pressed);
        }
    }

    /// <summary>
    /// Boxes built with solid false lose their collider, so they neither block the player nor stop
    /// the aim raycast.
    /// </summary>
    static GameObject MakeBox(Transform parent, string name, Vector3 localPos,
        Vector3 size, Material mat, bool solid = true) {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = size;
        go.GetComponent<Renderer>().sharedMaterial = mat;
        if (!solid) {
            var col = go.GetComponent<Collider>();
            // Destroy takes effect only at frame end, so the collider is also disabled to keep it
            // out of physics for the rest of this frame.
            col.enabled = false;
            Destroy(col);
        }
        return go;
    }

    Material MatteMaterial(Color albedo, float glossiness, Texture mainTexture = null,
        Vector2 textureScale = default) {
        var m = new Material(Shader.Find("Standard"));
        m.color = albedo;
        m.SetFloat("_Glossiness", glossiness);
        if (mainTexture != null) {
            m.mainTexture = mainTexture;
            // A default scale of (0, 0) is read as "not given" and becomes (1, 1).
            m.mainTextureScale = textureScale == default ? Vector2.one : textureScale;
        }
        materials.Add(m);
        return m;
    }

    void OnDestroy() {
        if (Instance == this) {
            Instance = null;
        }
        // Destroying the recorded materials releases every one this component created.
        foreach (var m in materials) {
            if (m != null) {
                Destroy(m);
            }
        }
    }
}

/// <summary>
/// Has no members; DisallowMultipleComponent keeps it to at most one per GameObject.
/// </summary>
[DisallowMultipleComponent]
public sealed class WallPinSurface : MonoBehaviour
{
}

// Targeting used by the library's console buttons.
public static class WorldButtonTargeting
{
    /// <summary>
    /// Default reach in world units for aiming at and pressing a console button.
    /// </summary>
    public const float UseRange = 3.5f;

    public static bool IsAimedAt(Transform target, Ray view,
        float range = UseRange)
    {
        if (target == null || !target.gameObject.activeInHierarchy ||
            range <= 0f)
        {
            return false;
        }

        // The ray is cast in the target's own physics scene, against default layers and ignoring
        // triggers; the first hit must be the target or one of its children, so anything solid in
        // front of it blocks the aim.
        var targetScene = target.gameObject.scene.GetPhysicsScene();
        return targetScene.IsValid() && targetScene.Raycast(
            view.origin, view.direction, out var hit, range,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) &&
            hit.transform.IsChildOf(target);
    }

    // One press rule for every console button.
    public static bool CanPress(Transform target, Ray view, bool usePressed,
        bool clickPressed, bool worldInputBlocked, bool pointerOverUi,
        float range = UseRange)
    {
        // A key or pad press still counts when the pointer is over UI; only a mouse click is then
        // refused. With no press at all, or while the parcel tool holds input, the aim test is
        // never run.
        if (worldInputBlocked || ArtParcelTool.OwnsInput ||
            (!usePressed && !clickPressed) || (clickPressed && pointerOverUi))
        {
            return false;
        }
        return IsAimedAt(target, view, range);
    }
}
