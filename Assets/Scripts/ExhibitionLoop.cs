/*
 * Runs one exhibition show at a time. TryOpenExhibition checks the preconditions, builds a runtime
 * NavMesh, registers the pinned gallery works with ExhibitionRules and starts Admit, which spawns
 * one Visit coroutine per arrival at jittered intervals. Each Visit walks a NavMeshAgent to
 * reserved viewing spots, adds attention figures to the matching work records in
 * ExhibitionState.Current, and may add offers. Update runs the show clock and hints; Show and Hide
 * pause the game around the review view, where Decide settles single offers. CloseExhibition stops
 * every coroutine, removes visitors, settles through ExhibitionRules.TryClose and deletes the sold
 * cards.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.AI;

/// <summary>Per-show loop: opens the gallery, admits visitors, collects their
///     offers, and settles everything when the show closes.</summary>
public class ExhibitionLoop : MonoBehaviour
{
    const int MinVisitors = 4;
    const int MaxVisitors = 6;
    /// <summary>
    /// Gap between arrivals in seconds before VisitorPacing scales it: 1.6 ± 0.45, so between 1.15
    /// and 2.05.
    /// </summary>
    const float ArrivalSpacing = 1.6f, ArrivalJitter = 0.45f;
    /// <summary>
    /// Show length is ShowBaseSeconds plus 1.1 s per work, counting at most 8 works: 5 works give
    /// 62 + 5.5 = 67.5 s, and any 8 or more give 70.8 s.
    /// </summary>
    const float ShowBaseSeconds = 62f, ShowLengthPerWork = 1.1f, ShowCloseGrace = 7f;
    ExhibitionReviewView reviewView;
    bool menu;
    /// <summary>
    /// The cursor and time scale from before the review opened; Hide restores them.
    /// </summary>
    CursorLockMode oldLock;
    bool oldCursor;
    float oldTimeScale;
    /// <summary>
    /// The runtime NavMesh registration and its data. BuildNavigation replaces both, and OnDestroy
    /// removes them.
    /// </summary>
    NavMeshDataInstance navigation;
    NavMeshData mesh;
    readonly List<GameObject> visitors = new List<GameObject>();
    /// <summary>
    /// Visitors spawned and not yet gone out. Visit raises it and lowers it; CloseExhibition resets
    /// it to zero.
    /// </summary>
    int activeVisitors;
    /// <summary>
    /// Arrivals Admit has not started yet. Update sets it to zero when show time runs out, which
    /// ends Admit.
    /// </summary>
    int arrivalsRemaining;
    float showEndsAt;
    bool showExpired;
    /// <summary>
    /// The time of the "visit finished" prompt; float.MaxValue means no prompt is pending.
    /// </summary>
    float closePromptAt;
    /// <summary>
    /// Show number whose settlement has been celebrated; -1 means none yet.
    /// </summary>
    int celebratedSettlement = -1;
    string deskFeedback;
    string closingFeedback;
    /// <summary>
    /// Viewing-spot reservations shared by every visitor, so two agents do not get the same spot.
    /// </summary>
    readonly GalleryViewingSpots viewingSpots = new GalleryViewingSpots();

    public ExhibitionReviewView ReviewView => reviewView;
    ExhibitionState State => ExhibitionState.Current;
    /// <summary>
    /// Rebuilt on every read from the current counters. The seconds left are rounded up and floored
    /// at zero: 3.2 s left reads as 4, and a past deadline reads as 0.
    /// </summary>
    ExhibitionPresentation Presentation => ExhibitionPresentation.Read(
        State,
        activeVisitors,
        arrivalsRemaining,
        showExpired,
        Mathf.Max(0, Mathf.CeilToInt(showEndsAt - Time.time)));
    public ExhibitionPresentation CurrentPresentation => Presentation;
    public int ActiveVisitorCount => activeVisitors;
    public int ArrivalsRemainingCount => arrivalsRemaining;

    /// <summary>
    /// Returns true at most once per show number, and only after CloseExhibition has set a closing
    /// summary. A second call for the same show returns false.
    /// </summary>
    public bool TryCelebrateSettlement(int show)
    {
        if (string.IsNullOrWhiteSpace(closingFeedback) || celebratedSettlement == show)
            return false;
        celebratedSettlement = show;
        return true;
    }

    /// <summary>
    /// Adds a desk object only when no ExhibitionLoop exists yet, so there stays a single instance.
    /// </summary>
    public static void Install()
    {
        if (Object.FindFirstObjectByType<ExhibitionLoop>() == null)
            new GameObject("Exhibition desk").AddComponent<ExhibitionLoop>();
    }

    void Update()
    {
        // && binds tighter than ||, so both key checks require the menu to be open. A pending
        // confirmation in the review view is dismissed first, and only when there is none does the
        // menu close.
        if (menu && Input.GetKeyDown(KeyCode.Escape) || menu && GamepadInput.CancelPressed)
        {
            DorsatorGate.ClaimEsc();
            if (reviewView == null || !reviewView.DismissConfirmation()) Hide();
        }
        // When visitor time runs out, later arrivals are stopped; visitors
        // already in the building finish their visit.
        if (State.opened)
        {
            // On the first frame past the deadline: mark the show expired, start the close grace
            // and zero the arrivals so Admit stops.
            if (!showExpired && Time.time >= showEndsAt)
            {
                showExpired = true;
                closePromptAt = Time.time + ShowCloseGrace;
                arrivalsRemaining = 0;
                DorsatorHints.Flash(GameCopy.Get("ExhibitionLoop.visitor_time_has_ended_use_the_gallery_entrance_button_to_review"), 2.5f);
            }
            else if (showExpired && Time.time >= closePromptAt && activeVisitors == 0)
            {
                DorsatorHints.Flash(
                    GameCopy.Get("ExhibitionLoop.the_visit_is_finished_review_offers_and_close_at_the_gallery_entr"), 2.5f);
                closePromptAt = float.MaxValue;
            }
        }
        // Refreshes the HUD hint every frame. The live summary is appended only while the gallery
        // is open.
        var presentation = Presentation;
        string live = State.opened ? " · " + presentation.HudSummary : "";
        DorsatorHints.Show("exhibition", GameCopy.Format("ExhibitionLoop.gallery_entrance_button_show_state_show_state_funds_credits_openl", 
            State.show, State.funds, live), presentation.HintPriority);
    }

    /// <summary>
    /// The cursor and time scale are saved only on the first Show. A repeated call just re-renders,
    /// so the saved values are never overwritten with the paused ones.
    /// </summary>
    public void Show()
    {
        if (!menu)
        {
            // Saved here so Hide can put back exactly what was active before the review.
            oldLock = Cursor.lockState; oldCursor = Cursor.visible; oldTimeScale = Time.timeScale;
            menu = true;
            DorsatorGate.ExhibitionActive = true;
            DorsatorGate.SetPlayerFrozen(true);
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            // The simulation pauses during the review: nobody moves, arrives or decides.
            Time.timeScale = 0;
        }
        Render();
    }

    public void Hide()
    {
        // Safe to call when already hidden. OpenExhibition and OnDisable rely on this.
        if (!menu) return;
        menu = false;
        if (reviewView != null) { reviewView.DestroyView(); reviewView = null; }
        DorsatorGate.ExhibitionActive = false;
        DorsatorGate.DeliveryOrderClosedFrame = Time.frameCount;
        DorsatorGate.SetPlayerFrozen(false);
        // Restores the values saved by the first Show.
        Cursor.lockState = oldLock; Cursor.visible = oldCursor; Time.timeScale = oldTimeScale;
    }

    void Render()
    {
        // The view is created lazily on first render and destroyed by Hide.
        if (reviewView == null)
            reviewView = ExhibitionReviewView.Create(transform, this);
        reviewView.Refresh(State, Presentation, deskFeedback, closingFeedback);
    }

    void RenderFromTop() => Render();

    /// <summary>Click verbs never run new economy code: they only finish a visit decision.</summary>
    public void Decide(ExhibitionOffer offer, bool accept)
    {
        // The rules decide whether the choice is allowed. A rejected decision changes nothing and
        // does not re-render.
        if (!ExhibitionRules.TryDecide(State, offer, accept)) return;
        // Profit is passed to the flight animation and the message only when it can be computed;
        // otherwise the raw offer amount is used.
        bool profitKnown = ExhibitionProfit.TryGetOfferProfit(
            State, offer, out int profitIfSold);
        if (accept && reviewView != null)
            OfferAcceptanceFlight.Play(
                reviewView.Canvas,
                reviewView.SelectedPreview,
                reviewView.SaleDestination,
                offer.amount,
                null,
                profitKnown ? (int?)profitIfSold : null);
        // An accepted offer reports profit or amount plus who chose the work. A declined one names
        // the title that stays with the player.
        deskFeedback = (accept
            ? (profitKnown ? GameCopy.Format("ExhibitionLoop.exhibitionprofit_signedcredits_profit_credits_profit_reserved", ExhibitionProfit.SignedCredits(profitIfSold)) : GameCopy.Format("ExhibitionLoop.offer_amount_credits_reserved", offer.amount))
              + GameCopy.Format("ExhibitionLoop.offer_visitor_chose_your_painting_close_the_show_to_collect", offer.visitor)
            : GameCopy.Format("ExhibitionLoop.offer_declined_offer_title_stays_with_you_unless_you_accept_anoth", offer.title));
        CardManager.Instance?.SaveCardPositions();
        if (menu) RenderFromTop();
    }

    public void OpenExhibition() => TryOpenExhibition(out _);

    /// <summary>Entrance-button order. The room becomes the player's
    /// exhibition and visitors start arriving.</summary>
    public bool TryOpenExhibition(out string feedback)
    {
        if (State.opened)
            return OpeningFailed(GameCopy.Get("ExhibitionLoop.the_gallery_is_already_open_press_the_button_to_review_the_show"), out feedback);
        var spawner = Object.FindFirstObjectByType<CardSpawner>();
        if ((spawner != null && spawner.DeliveryRequestInFlight) ||
            ArtDelivery.Instance != null && ArtDelivery.Instance.IsBusy)
            return OpeningFailed(GameCopy.Get("ExhibitionLoop.your_art_is_still_arriving_wait_for_the_delivery_to_finish"), out feedback);
        // Only cards pinned to a wall and positioned inside the gallery take part; loose or
        // outside cards are ignored.
        var works = CardData.All.Where(c => c != null && c.IsPinned() && ArtWorldLayout.InGallery(c.transform.position)).ToList();
        if (works.Count == 0)
            return OpeningFailed(GameCopy.Get("ExhibitionLoop.hang_at_least_one_work_on_a_gallery_wall_first"), out feedback);
        // Navigation is built before the rules are asked, so a failed rules check still leaves the
        // new NavMesh in place.
        if (!BuildNavigation())
            return OpeningFailed(
                GameCopy.Get("ExhibitionLoop.visitors_need_a_clear_path_clear_the_gallery_entrance_and_try_aga"), out feedback);
        if (!ExhibitionRules.TryOpen(State, works.Select(c => new ExhibitionWork
        {
            id = c.GetCardId(),
            title = c.GetTitle(),
            acquisitionCostKnown = c.HasKnownAcquisitionCost,
            acquisitionCost = c.GetAcquisitionCost()
        })))
            return OpeningFailed(GameCopy.Get("ExhibitionLoop.the_gallery_could_not_open_check_your_selection_and_try_again"), out feedback);
        // Under 4 works gives 4 visitors; 4–7 gives 5; 8 or more gives 6 or more, clamped to 6.
        // For example, 12 works give 4 + 3 = 7, clamped to 6.
        arrivalsRemaining = Mathf.Clamp(
            works.Count >= 4 ? 4 + works.Count / 4 : 4, MinVisitors, MaxVisitors);
        showEndsAt = Time.time + ShowBaseSeconds + Mathf.Min(works.Count, 8) * ShowLengthPerWork;
        showExpired = false;
        closePromptAt = float.MaxValue;
        deskFeedback = null;
        closingFeedback = null;
        CardManager.Instance?.SaveCardPositions();
        // Closing the menu restores the time scale, so the admission coroutine runs at normal
        // speed.
        Hide();
        StartCoroutine(Admit(works));
        feedback = GameCopy.Get("ExhibitionLoop.gallery_open_visitors_are_on_their_way");
        DorsatorHints.Flash(GameCopy.Get("ExhibitionLoop.your_gallery_is_open_return_to_the_entrance_button_to_review_offe"), 6f);
        return true;
    }

    /// <summary>
    /// The hint flattens line breaks, but the caller gets the message unchanged.
    /// </summary>
    static bool OpeningFailed(string message, out string feedback)
    {
        feedback = message;
        DorsatorHints.Flash(message.Replace('\n', ' '), 6f);
        return false;
    }

    /// <summary>
    /// Clears reservations and drops the previous mesh, then bakes a new one from physics colliders
    /// on all layers (-1) within the gallery bounds. Success also needs the entrance to lie within
    /// 1.5 m of the mesh.
    /// </summary>
    public bool BuildNavigation()
    {
        viewingSpots.Clear();
        if (navigation.valid) navigation.Remove();
        if (mesh != null) Object.Destroy(mesh);
        // Core NavMesh.CalculatePath refuses to look at an empty NavMesh, so
        // even a single-map query needs one authored, runtime mesh.
        var sources = new List<NavMeshBuildSource>();
        var walk = GalleryNavigation.Bounds(ArtWorldLayout.Current);
        NavMeshBuilder.CollectSources(
            walk, -1, NavMeshCollectGeometry.PhysicsColliders,
            0, new List<NavMeshBuildMarkup>(), sources);
        var settings = GalleryNavigation.Settings();
        mesh = NavMeshBuilder.BuildNavMeshData(
            settings, sources, walk, Vector3.zero, Quaternion.identity);
        if (mesh == null) return false;
        navigation = NavMesh.AddNavMeshData(mesh);
        return NavMesh.SamplePosition(Entrance, out _, 1.5f, NavMesh.AllAreas);
    }

    /// <summary>The gallery entrance: centred on the gallery's X, at floor
    /// level, just inside the south wall.</summary>
    Vector3 Entrance => new Vector3(ArtWorldLayout.GalleryCenter.x, 0f,
        ArtWorldLayout.GallerySouthZ + 0.8f);

    // Each visitor gets its own taste, restlessness and resources.
    struct VisitorPersona
    {
        /// <summary>
        /// budget is in credits. maxStops limits viewed works, and maxOffers limits offers per
        /// visitor.
        /// </summary>
        public int seed, budget, maxStops, maxOffers;
        public bool likesLarge, isBuyer;
        public float engagement, crowdTolerance, valuation, movementTempo;
    }

    /// <summary>
    /// Deterministic for a given show, visitor index and work count. For show 1, index 0 and 5
    /// works, the seed is 2·7919 + 1937 + 5·97 = 18260. The Perlin mood drives the thresholds:
    /// buyer above 0.2, likes large above 0.52, two offers above 0.72. With mood 0.5 and 5 works:
    /// budget 46 + 10 = 56, maxStops 4, engagement 0.85.
    /// </summary>
    VisitorPersona BuildVisitorPersona(int index, int workCount)
    {
        float mood = Mathf.PerlinNoise((State.show + index + 1) * 0.17f, workCount * 0.11f);
        int seed = (State.show + 1) * 7919 + (index + 1) * 1937 + workCount * 97;
        var pace = new System.Random(seed);
        // The tempo is the fifth draw of the seeded sequence, so the same persona always gets the
        // same tempo.
        for (int i = 0; i < 4; i++) pace.NextDouble();
        return new VisitorPersona
        {
            seed = seed,
            movementTempo = Mathf.Lerp(0.8f, 1.35f, (float)pace.NextDouble()),
            likesLarge = mood > 0.52f,
            isBuyer = mood > 0.2f,
            budget = Mathf.RoundToInt(Mathf.Lerp(24f, 68f, mood) + workCount * 2f),
            maxStops = Mathf.Clamp(3 + Mathf.RoundToInt(mood * 2f), 3, 5),
            maxOffers = mood > 0.72f ? 2 : 1,
            engagement = Mathf.Lerp(0.5f, 1.2f, mood),
            crowdTolerance = Mathf.Lerp(0.55f, 1.15f, mood),
            valuation = Mathf.Lerp(0.9f, 1.35f, mood)
        };
    }

    /// <summary>
    /// Higher scores attract the visitor. Distance in metres counts against the work, a size match
    /// adds 2.2, an artist match 0.8 and light 0.75, and crowding is weighted by tolerance. At 3 m,
    /// with size match, light, one overlap and one close neighbour, and tolerance 1.0: -3 + 2.2 +
    /// 0.75 - 1.9 = -1.95.
    /// </summary>
    float ScoreCard(CardData card, Vector3 personPosition, bool likesLarge, string artist, float crowdTolerance)
    {
        var placement = GalleryArrangementRating.ReadPlacement(card);
        float crowdingPenalty = placement.overlaps + placement.closeNeighbours * 0.9f;
        bool matchesSize = VisitorReaction.MatchesSize(
            GalleryArrangementRating.ArtworkArea(card), likesLarge);
        bool matchesArtist = VisitorReaction.MatchesArtist(artist, card.GetAuthor());
        float light = placement.hasLight ? 0.75f : 0f;
        return -Vector3.Distance(personPosition, card.transform.position)
            + (matchesSize ? 2.2f : 0f)
            + (matchesArtist ? 0.8f : 0f)
            + light
            - crowdingPenalty * crowdTolerance;
    }

    /// <summary>
    /// The count is decremented before each visit starts. The index advances only after the wait,
    /// so visitor numbers match arrival order.
    /// </summary>
    IEnumerator Admit(List<CardData> works)
    {
        int index = 0;
        while (arrivalsRemaining > 0)
        {
            if (showExpired) break;
            arrivalsRemaining--;
            StartCoroutine(Visit(index, works, BuildVisitorPersona(index, works.Count)));
            yield return new WaitForSeconds(VisitorPacing.Duration(ArrivalSpacing +
                UnityEngine.Random.Range(-ArrivalJitter, ArrivalJitter)));
            index++;
        }
    }

    IEnumerator Visit(int index, List<CardData> works, VisitorPersona persona)
    {
        // If the entrance is off the mesh, the visitor is never created and counts toward neither
        // activeVisitors nor attendance.
        if (!NavMesh.SamplePosition(Entrance, out var entry, 1.5f, NavMesh.AllAreas)) yield break;
        var person = new GameObject("Visitor " + (index + 1));
        visitors.Add(person);
        person.transform.position = entry.position;
        var agent = person.AddComponent<NavMeshAgent>();
        // The body is created by ToyVisitorVisual; the agent uses its
        // radius and standing height.
        var toy = ToyVisitorVisual.Create(person.transform, persona.seed,
            GalleryNavigation.PlayerStandingHeight(), persona.movementTempo);
        agent.radius = toy.NavigationRadius;
        agent.height = toy.StandingHeight;
        // Maps tempo 0.8–1.35 onto 0.84–1.35, then doubles it: the slowest walks at 1.68, the
        // fastest at 2.7.
        agent.speed = Mathf.Lerp(0.84f, 1.35f, Mathf.InverseLerp(0.8f, 1.35f, persona.movementTempo)) * 2f;
        agent.angularSpeed = 480f;
        agent.acceleration *= 4f;
        // In Unity a lower number means higher avoidance priority, so earlier visitors keep their
        // path and later ones give way.
        agent.avoidancePriority = 40 + index;
        var presence = person.AddComponent<ExhibitionVisitorPresence>();
        presence.Initialize(index + 1, null, null,
            persona.likesLarge, persona.isBuyer, persona.engagement);
        activeVisitors++;
        State.attendance++;
        CardManager.Instance?.SaveCardPositions();
        // The favourite artist comes from the work list rotated by index and show. For show 1,
        // visitor 0 takes works[0].
        string artist = works[(index + State.show - 1) % works.Count].GetAuthor();
        int budget = persona.budget;
        int offersMade = 0;
        float engagement = persona.engagement;
        // A private copy, so each visitor views each work at most once. A work is removed only
        // once a spot has been reserved for it.
        var remaining = new List<CardData>(works);
        for (int stop = 0; stop < persona.maxStops && remaining.Count > 0; stop++)
        {
            // After the grace period, a visitor still inside starts no new stop.
            if (showExpired && Time.time > showEndsAt + ShowCloseGrace) break;
            // A busy room may briefly have every wall spot occupied: wait a
            // short while, polling at intervals rather than every frame.
            var best = remaining
                .Where(c => c != null && c.IsPinned())
                .Select(c => new { card = c, score = ScoreCard(c, person.transform.position,
                        persona.likesLarge, artist, persona.crowdTolerance) + Random.Range(-0.35f, 0.35f) })
                .OrderByDescending(x => x.score).FirstOrDefault();
            var card = best?.card;
            if (card == null) break;
            Vector3 viewPosition;
            NavMeshPath viewingPath;
            bool reservedSpot = viewingSpots.TryReserve(card, agent,
                out viewPosition, out viewingPath);
            // Retries the reservation every 0.35 paced seconds for up to 4 s. It gives up early if
            // the show expires or the card is unpinned.
            float spaceDeadline = Time.time + 4f;
            while (!reservedSpot && Time.time < spaceDeadline && !showExpired &&
                card != null && card.IsPinned())
            {
                yield return new WaitForSeconds(VisitorPacing.Duration(0.35f));
                reservedSpot = viewingSpots.TryReserve(card, agent,
                    out viewPosition, out viewingPath);
            }
            // An unreserved work stays in the list for a later stop, but this stop still counts
            // against maxStops.
            if (!reservedSpot)
            {
                TraceVisit(index, "no free reachable viewing spot");
                continue;
            }
            remaining.Remove(card);
            // The finally releases this agent's spot on every continue and on the normal end of
            // the stop.
            try
            {
            // First requires a record with this card id. The list was filled from these same cards
            // when the show opened.
            var record = State.works.First(w => w.id == card.GetCardId());
            presence.StopObserving();

            // Walk the reserved route and stop in front of the work.
            agent.SetPath(viewingPath);
            // The approach timeout grows with engagement: 0.5 gives 12 s, 0.85 gives 15.5 s, and
            // 1.0 or more gives 19 s.
            float deadline = Time.time + Mathf.Lerp(12f, 19f, engagement);
            while (agent.pathPending || agent.remainingDistance > 0.2f)
            {
                if (Time.time > deadline) break;
                yield return null;
            }
            if (Time.time > deadline || card == null || !card.IsPinned() ||
                !ArtWorldLayout.InGallery(card.transform.position))
            {
                TraceVisit(index, "viewing approach failed; remaining=" + agent.remainingDistance);
                continue;
            }
            // The card must still be visible from the visitor's eyes.
            if (Physics.Linecast(toy.EyePosition, card.transform.position, out var sightHit,
                    Physics.AllLayers, QueryTriggerInteraction.Ignore) &&
                sightHit.collider.GetComponentInParent<CardData>() != card)
            {
                TraceVisit(index, "view blocked by " + sightHit.collider.name);
                continue;
            }
            // noticed counts arrival with a clear view. visits is counted just before observing.
            record.noticed++;
            Vector3 surfacePoint = card.transform.position;
            person.transform.LookAt(new Vector3(surfacePoint.x, person.transform.position.y,
                surfacePoint.z));

            var placement = GalleryArrangementRating.ReadPlacement(card);
            // The room's response is authored from WHAT is on the wall and how
            // it is hung: crowding, height and light all count.
            var reaction = VisitorReaction.Evaluate(
                GalleryArrangementRating.ArtworkArea(card), persona.likesLarge,
                VisitorReaction.MatchesArtist(artist, card.GetAuthor()), placement.overlaps,
                placement.closeNeighbours, placement.centreHeight,
                placement.hasLight, index + stop);
            // Crowding is ignored by visitors whose tolerance is above 0.85. Others in a crowded
            // spot still engage with chance 0.15 × engagement, for example 18% at 1.2.
            bool noCrowd = !reaction.Crowded || persona.crowdTolerance > 0.85f;
            bool engaged = (reaction.SizeMatch || reaction.ArtistMatch) &&
                           (noCrowd || Random.value < 0.15f * engagement);
            TraceVisit(index, "viewing; engaged=" + engaged + "; at=" + viewPosition);
            string reason = reaction.Reason;
            // Everyone examines; buyers additionally make an offer.
            float duration = VisitorPacing.Duration(Mathf.Max(3.2f,
                (engaged ? 4.8f : 3.2f) * Mathf.Lerp(0.7f, 1.3f, engagement)));
            record.visits++;
            presence.Observe(card, reaction, duration);

            float elapsed = 0f;
            // Each frame's time is clipped so record.seconds grows by exactly the duration. Under
            // a zero time scale it does not grow.
            while (elapsed < duration)
            {
                yield return null;
                float used = Mathf.Min(Time.deltaTime, duration - elapsed);
                elapsed += used;
                record.seconds += used;
            }
            presence.StopObserving();
            if (card == null || !card.IsPinned() || !ArtWorldLayout.InGallery(card.transform.position)) continue;

            // Price is (25 + 10·area) × engagement factor × valuation × artist bonus. Lerp clamps
            // t, so engagement above 1 uses 1.45. For 0.5 m², engagement 0.85 (1.375), valuation
            // 1.1 and no artist match: 30 × 1.375 × 1.1 = 45.375, rounded to 45.
            float area = (float)(card.GetArtWidthM() * card.GetArtHeightM());
            int price = Mathf.RoundToInt(
                (25f + area * 10f) *
                Mathf.Lerp(0.95f, 1.45f, engagement) *
                persona.valuation * (reaction.ArtistMatch ? 1.08f : 1f));
            if (offersMade < persona.maxOffers)
            {
                bool savedOffer = false;
                // A buyer with money returns to make an offer; a visitor still
                // saving up does not.
                if (engaged && persona.isBuyer && price <= budget && ExhibitionRules.CanOffer(State, card.GetCardId()))
                {
                    presence.StopObserving();
                    // The buyer steps back toward the entrance, pauses, and walks back to the same
                    // viewing spot before offering.
                    agent.SetDestination(entry.position);
                    yield return new WaitForSeconds(VisitorPacing.Duration(Mathf.Lerp(0.8f, 1.7f, engagement)));
                    agent.SetDestination(viewPosition);
                    float returnDeadline = Time.time + 12f;
                    while ((agent.pathPending || agent.remainingDistance > 0.2f) &&
                           Time.time < returnDeadline)
                        yield return null;
                    // Everything is checked again after the return walk, because the card or the
                    // rules may have changed meanwhile.
                    if (Time.time >= returnDeadline || card == null || !card.IsPinned() ||
                        !ArtWorldLayout.InGallery(card.transform.position) ||
                        !ExhibitionRules.CanOffer(State, card.GetCardId()))
                    {
                        TraceVisit(index, "offer return failed; remaining=" + agent.remainingDistance);
                        continue;   // a deleted / returned / unsold painting cannot become an actionable offer
                    }
                    person.transform.LookAt(new Vector3(card.transform.position.x, person.transform.position.y,
                        card.transform.position.z));
                    State.offers.Add(new ExhibitionOffer { id = card.GetCardId(), title = card.GetTitle(),
                        visitor = GameCopy.Get("ExhibitionLoop.visitor_prefix") + (index + 1), reason = reason, amount = price });
                    // The offer reduces the budget, so a second offer has to fit in what is left.
                    offersMade++; budget -= price;
                    CardManager.Instance?.SaveCardPositions();   // an offer must not disappear on restart
                    savedOffer = true;
                    float pricePause = VisitorPacing.Duration(4f);
                    presence.ShowOffer(card, price, pricePause);
                    DorsatorHints.Flash(
                        GameCopy.Format("ExhibitionLoop.new_offer_price_credits_for_card_gettitle_review_at_the_gallery_e", price, card.GetTitle()), 6f);
                    yield return new WaitForSeconds(pricePause);
                    presence.StopObserving();
                }
                // Positions are saved whether or not an offer was made; the offer branch has
                // already saved its own.
                if (!savedOffer) CardManager.Instance?.SaveCardPositions();
                if (menu) Render();
            }
            }   // spot reservation must be released once, regardless of either exit
            finally { presence.StopObserving(); viewingSpots.Release(agent); }
        }

        // The exit walk is capped at 12 s. The visitor is destroyed even if the walk has not
        // finished.
        presence.StopObserving();
        agent.SetDestination(entry.position);
        float exitDeadline = Time.time + 12f;
        while ((agent.pathPending || agent.remainingDistance > 0.3f) && Time.time < exitDeadline) yield return null;
        activeVisitors--;
        visitors.Remove(person);
        Object.Destroy(person);
        // The final hint appears only when the last visitor leaves and no arrivals are left.
        if (activeVisitors == 0 && arrivalsRemaining == 0)
            DorsatorHints.Flash(
                GameCopy.Get("ExhibitionLoop.your_visitors_have_finished_use_the_gallery_entrance_button_to_re"), 6f);
        if (menu) Render();
    }

    /// <summary>Ends the show: removes the visitors, settles the offers and
    /// removes the sold works.</summary>
    public void CloseExhibition()
    {
        if (!State.opened) return;
        // Stops Admit and every Visit, so no visitor keeps changing counters or offers.
        StopAllCoroutines();
        viewingSpots.Clear();
        foreach (var v in visitors) if (v != null) Object.Destroy(v);
        visitors.Clear();
        activeVisitors = 0;
        arrivalsRemaining = 0;
        showExpired = false;
        closePromptAt = float.MaxValue;
        if (!ExhibitionRules.TryClose(State, out var report)) return;
        // Remove the works sold in this settlement.
        foreach (var card in CardData.All.ToArray())
        {
            if (card == null || !report.IncludesWork(card.GetCardId())) continue;
            CardManager.Instance?.UnregisterCard(card);
            // Deactivating hides the card immediately, since Destroy only takes effect at the end
            // of the frame.
            card.gameObject.SetActive(false);
            Object.Destroy(card.gameObject);
        }
        // Setting the closing summary is what lets TryCelebrateSettlement return true for this
        // show.
        closingFeedback = ExhibitionPresentation.ClosingSummary(report); deskFeedback = null;
        if (!menu) DorsatorHints.Flash(
            GameCopy.Get("ExhibitionLoop.exhibition_closed_escape_menu_has_your_results_press_open_gallery"), 6f);
        CardManager.Instance?.SaveCardPositions();
        if (menu) RenderFromTop();
    }

    /// <summary>
    /// Disabling the desk also closes an open review and removes its HUD hint.
    /// </summary>
    void OnDisable() { Hide(); DorsatorHints.Hide("exhibition"); }
    /// <summary>
    /// Also drops the runtime NavMesh and any visitors still in the scene.
    /// </summary>
    void OnDestroy()
    {
        viewingSpots.Clear();
        Hide();
        if (navigation.valid) navigation.Remove();
        if (mesh != null) Object.Destroy(mesh);
        foreach (var v in visitors) if (v != null) Object.Destroy(v);
    }

    /// <summary>
    /// Writes visitor traces to the log only during smoke tests; otherwise it does nothing.
    /// </summary>
    static void TraceVisit(int index, string detail)
    {
        if (DorsatorSystems.IsSmokeTest)
            Debug.Log("[VisitorCycle] " + (index + 1) + ": " + detail);
    }
}
