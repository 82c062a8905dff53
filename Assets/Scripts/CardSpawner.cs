/*
 * Spawns artwork cards, either by restoring a saved collection at start or by running an
 * asynchronous delivery order. Start resolves the catalogue and then restores saved cards. Those
 * cards are held kinematic in pendingRestore until the room's wall colliders are live, and
 * CompleteCollectionRestore releases them and saves positions. A delivery request checks the
 * arrival mode, funds and readiness, fetches candidates, caches their images, charges the order,
 * and hands the works to ArtDelivery, whose callbacks spawn cards through SpawnImportedCards. The
 * two in-flight flags block a delivery while a restore is pending or another delivery is running.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;

public class CardSpawner : MonoBehaviour
{
    /// <summary>
    /// True from the moment a delivery passes its checks until its completion callback runs, or
    /// until the request ends before hand-off.
    /// </summary>
    public bool DeliveryRequestInFlight => deliveryRequestInFlight;
    /// <summary>
    /// A restore counts as in flight while any restored card is still waiting to be released.
    /// </summary>
    public bool CollectionRestoreInFlight => pendingRestore.Count > 0;

    [Header("Card Spawning Settings")]
    [SerializeField]
    public GameObject cardPrefab; // Prefab for the general card

    private ArtCatalog artCatalog;

    /// <summary>
    /// Every card this spawner instantiated, including restored or imported ones whose prefab
    /// lacked CardData.
    /// </summary>
    private readonly List<GameObject> spawnedCards = new List<GameObject>();
    /// <summary>
    /// Restored cards paired with their save data. They are held here until
    /// CompleteCollectionRestore applies physics and presentation, and are emptied there.
    /// </summary>
    private readonly List<(CardData card, CardSaveData save)> pendingRestore =
        new List<(CardData, CardSaveData)>();
    private bool deliveryRequestInFlight;

    void Start()
    {
        // The catalogue is resolved before the restore. A missing catalogue is only logged;
        // RequestArtworkDelivery looks it up again later.
        InitializeManagers();
        RestoreCollection();
    }

    private void InitializeManagers()
    {
        artCatalog = ArtCatalog.Instance;

        // Basic check for essential managers that CardSpawner still depends on.
        if (artCatalog == null)
        {
            Debug.LogError("Failed to initialize ArtCatalog.");
        }
    }

    private void RestoreCollection()
    {
        if (DorsatorSystems.IsSmokeTest)
            return;

        if (CardManager.Instance == null)
            return;

        // An empty list still goes through SpawnSavedCards, which then only checks the walls and
        // refreshes the minimap, since nothing is queued.
        List<CardSaveData> savedCardPositions = CardManager.Instance.LoadCardPositions();
        SpawnSavedCards(savedCardPositions);

        // With no saved cards, show the current funds and orders briefly.
        if (savedCardPositions.Count == 0)
            DorsatorHints.Flash(
                GameCopy.Format(
                    "CardSpawner.exhibitionstate_current_funds_credits_exhibitionstate_current_ord",
                    ExhibitionState.Current.funds, ExhibitionState.Current.orders),
                5f);
    }

    // Method to spawn art cards from saved data
    private void SpawnSavedCards(
        List<CardSaveData> savedCardPositions,
        Dictionary<string, ArtworkRecord> refreshedById = null)
    {
        foreach (CardSaveData cardSaveData in savedCardPositions)
        {
            // Restored cards are held still until the room can contain all
            // of them, then the whole collection is promoted together.
            GameObject newCard = Instantiate(
                cardPrefab, cardSaveData.position, cardSaveData.rotation);
            CardData cardData = newCard.GetComponent<CardData>();

            if (cardData != null)
            {
                // Prefer a refreshed catalogue entry when one was supplied.
                ArtworkRecord artwork = null;
                // With no refreshed map, or no entry for this id, artwork stays null and the
                // record is rebuilt from the save snapshot instead.
                refreshedById?.TryGetValue(cardSaveData.cardId, out artwork);
                artwork ??= CardSnapshotMapper.ToArtwork(cardSaveData);

                cardData.Initialize(artwork);
                cardData.SetLocked(cardSaveData.isLocked);
                cardData.SetFrameStyle(cardSaveData.frameStyle); // Apply saved frame style

                Rigidbody newCardRigidbody = newCard.GetComponent<Rigidbody>();
                if (newCardRigidbody != null)
                {
                    // Keeps the card from falling or being pushed before the room can contain it.
                    newCardRigidbody.isKinematic = true;
                    // Reactivated in CompleteCollectionRestore.
                }
                // Only cards with CardData are queued. A prefab without it is logged, keeps its
                // default physics state, and is still tracked in spawnedCards.
                pendingRestore.Add((cardData, cardSaveData));
            }
            else
            {
                Debug.LogError("CardData component not found on instantiated prefab for card ID: "
                               + cardSaveData.cardId);
            }

            spawnedCards.Add(newCard);
        }

        PhysicsScene scene =
            gameObject.scene.GetPhysicsScene();
        // A wall counts as live only if it shares this spawner's physics scene and has an enabled
        // collider. One such wall is enough to release the whole batch.
        bool roomColliderIsLive = FindObjectsByType<WallPinSurface>(
                FindObjectsSortMode.None)
            .Any(wall => wall.gameObject.scene.GetPhysicsScene() == scene
                && wall.GetComponent<Collider>() != null
                && wall.GetComponent<Collider>().enabled);

        // Once the room's walls are live the held cards can be released now;
        // otherwise they stay kinematic until the restore is completed later.
        if (roomColliderIsLive)
        {
            CompleteCollectionRestore();
            return;
        }

        // When no wall is live, the cards stay kinematic and queued until the public
        // CompleteCollectionRestore is called.
        RefreshMinimap();
    }

    public void CompleteCollectionRestore()
    {
        // Returns at once when nothing is queued, so repeated calls do nothing.
        if (!CollectionRestoreInFlight) return;

        // Flush pending transform changes before releasing the cards.
        Physics.SyncTransforms();
        foreach ((CardData card, CardSaveData save) in pendingRestore)
        {
            // A card destroyed since it was queued compares equal to null under Unity's object
            // equality and is skipped.
            if (card == null)
                continue;
            Rigidbody rb = card.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = false;
                rb.useGravity = true;
            }

            // Presentation is applied after physics is restored, card by card, using the same save
            // entry that spawned it.
            CardSnapshotMapper.ApplyPresentation(card, save);
        }
        // Clearing the queue ends the in-flight restore, which in turn unblocks deliveries.
        pendingRestore.Clear();

        RefreshMinimap();
        // Positions are saved once, after every queued card has been released.
        CardManager.Instance?.SaveCardPositions();
    }

    public void RequestThreeArtworkDelivery()
    {
        RequestArtworkDelivery(3);
    }

    public void RequestArtworkDelivery(int count, string source = null, bool van = false)
    {
        // The bool overload maps van to Van and anything else to Tumble; Float is only reachable
        // through the enum overload.
        RequestArtworkDelivery(
            count, source,
            van ? ArtworkArrival.Van : ArtworkArrival.Tumble);
    }

    /// <summary>
    /// Because this is async void, callers can neither await it nor observe its exceptions. Every
    /// failure is therefore caught inside and reported as a hint.
    /// </summary>
    public async void RequestArtworkDelivery(
        int count, string source, ArtworkArrival arrival)
    {
        // A pending restore, an earlier request, or a busy delivery system turns the request into
        // a silent no-op.
        if (CollectionRestoreInFlight || deliveryRequestInFlight
            || ArtDelivery.Instance != null && ArtDelivery.Instance.IsBusy)
            return;

        if (!ArtOrderOptions.CanUseArrival(
                ExhibitionState.Current, arrival))
        {
            DorsatorHints.Flash(
                ArtOrderOptions.ArrivalLockedReason(
                    ExhibitionState.Current, arrival), 2.5f);
            return;
        }

        // Check funds and order scarcity before the request can disappear into
        // preparation, duplicate checking, or a slow image acquisition.
        if (!ExhibitionState.Current.CanOrder(count, !string.IsNullOrEmpty(source)))
        {
            DorsatorHints.Flash(GameCopy.Get(
                    "CardSpawner.order_unavailable_check_funds_orders_or_close_the_exhibition"),
                2.5f);
            return;
        }

        if (cardPrefab == null || cardPrefab.GetComponent<CardData>() == null)
        {
            DorsatorHints.Flash(GameCopy.Get(
                    "CardSpawner.delivery_bay_not_ready"),
                2.5f);
            return;
        }
        // The catalogue lookup is retried here in case it was not ready when Start ran.
        if (artCatalog == null) artCatalog = ArtCatalog.Instance;
        if (artCatalog == null)
        {
            DorsatorHints.Flash(GameCopy.Get(
                    "CardSpawner.delivery_catalogue_is_still_booting"), 2.5f);
            return;
        }

        // From here on, the finally block clears this flag unless the works reach ArtDelivery, in
        // which case onComplete clears it.
        deliveryRequestInFlight = true;
        DorsatorHints.Flash(
            GameCopy.Format(
                "CardSpawner.searching_the_archive_for_count_new_count_1_find_finds",
                count, count == 1
                    ? GameCopy.Get("CardSpawner.find")
                    : GameCopy.Get("CardSpawner.finds")), 2.5f);
        // Stays false on every early return or exception, which lets finally clear the flag and
        // roll back any charge.
        var handedToDelivery = false;
        ExhibitionOrderCharge charge = null;
        try
        {
            // Works already on the scene are excluded from the candidates.
            var existing = new HashSet<string>(CardData.All
                .Where(c => c != null).Select(c => c.GetCardId()));
            var candidates = await artCatalog.FetchDeliveryCandidates(
                count, source, existing);
            // The await can outlive this component. A destroyed spawner compares equal to null, so
            // the request stops before touching scene state.
            if (this == null) return;
            // Bundled art is preferred; the rest is shuffled.
            List<ArtworkRecord> eligible = ArtDeliverySelection.Select(
                candidates?.Where(
                        work => ArtDeliverySizing.CanAcquire(
                            work, ExhibitionState.Current))
                    .OrderBy(
                        work => BundledArtworkLibrary.ResolvePath(
                            work.screenshot_url) != null ? 0 : 1)
                    .ThenBy(a => UnityEngine.Random.value),
                existing, Mathf.Max(count * 3, 12));

            // Only works whose image could be cached are delivered.
            var delivery = new List<ArtworkRecord>();
            // All image caching shares one 30-second real-time budget. It is checked before each
            // work, not during an await, so a slow download can overrun it once.
            float imageDeadline = Time.realtimeSinceStartup + 30f;
            foreach (ArtworkRecord work in eligible)
            {
                if (Time.realtimeSinceStartup >= imageDeadline) break;
                // CanAcquire is evaluated again against the current exhibition state, which may
                // have changed during earlier awaits.
                if (!ArtDeliverySizing.CanAcquire(
                        work, ExhibitionState.Current))
                    continue;
                // The normalized URL is sized from the work's dimensions in metres, using 0 when a
                // dimension is missing. It is both what gets cached and what is stored back on the
                // record.
                string imageUrl = WikimediaThumbnailPolicy.Normalize(
                    work.screenshot_url,
                    work.art_width_m.GetValueOrDefault(),
                    work.art_height_m.GetValueOrDefault());
                if (!CardData.IsScreenshotEligible(work, imageUrl)
                    || !await CardScreenshotService.EnsureCached(imageUrl, 1600))
                    continue;
                if (this == null) return;
                work.screenshot_url = imageUrl;
                delivery.Add(work);
                // Stops as soon as the requested number of works is ready; fewer is accepted once
                // the list or the time budget runs out.
                if (delivery.Count >= count) break;
            }
            // No charge exists yet at this point, so returning here costs the player nothing.
            if (delivery.Count == 0)
            {
                DorsatorHints.Flash(GameCopy.Get("CardSpawner.no_new_ready_to_hang_works_try_another_artist_nothing_charged"), 2.5f);
                return;
            }
            // Remember only after both the record and every image were
            // cached, so an unusable attempt consumes no variety.
            ArtCatalog.RememberDownloaded(delivery);
            if (ArtDelivery.Instance == null)
            {
                DorsatorHints.Flash(
                    GameCopy.Get("CardSpawner.delivery_bay_not_ready"),
                    2.5f);
                return;
            }
            // The chosen arrival could have been turned off while the
            // artwork was being found or its picture cached.
            if (!ArtOrderOptions.CanUseArrival(
                ExhibitionState.Current, arrival)) return;
            // Funds and order scarcity are charged once, after the complete
            // acquisition path succeeds.
            if (!ExhibitionEconomy.TryChargeOrder(
                    ExhibitionState.Current, count, delivery.Count,
                    !string.IsNullOrEmpty(source), out charge)) return;
            ExhibitionProfit.RecordAcquisitionCosts(
                delivery, charge.Amount);
            // Runs when the delivery finishes and clears deliveryRequestInFlight after a
            // successful hand-off. A shortfall such as 2 of 3 requested gets its own message, with
            // the amount spent and funds left appended.
            Action onComplete = () =>
            {
                if (this == null) return;
                RefreshMinimap();
                deliveryRequestInFlight = false;
                CardManager.Instance?.SaveCardPositions();
                DorsatorHints.Flash(
                    (delivery.Count < count
                        ? GameCopy.Format(
                            "CardSpawner.found_delivery_count_of_count_requested",
                            delivery.Count, count)
                        : GameCopy.Format(
                            "CardSpawner.delivery_count_new_delivery_count_1_possibility_possibilities",
                            delivery.Count, delivery.Count == 1
                                ? GameCopy.Get("CardSpawner.possibility")
                                : GameCopy.Get("CardSpawner.possibilities")))
                    + GameCopy.Format(
                        "CardSpawner.charge_amount_credits_spent_exhibitionstate_current_funds_left_fi",
                        charge.Amount, ExhibitionState.Current.funds),
                    7f);
            };
            // Van batches spawn within 1.1 of the drop point at ground height, with no burst and
            // no per-batch minimap refresh. The tumble default spreads 0.55 wide, 1.4 up, with a
            // burst at the default force.
            if (arrival == ArtworkArrival.Van)
                handedToDelivery = ArtDelivery.Instance.Deliver(
                    delivery,
                    (batch, point) =>
                    {
                        if (this != null) SpawnImportedCards(
                            batch, point, 1.1f, 0f, false, 2f, false);
                    },
                    onComplete);
            else if (arrival == ArtworkArrival.Float)
                handedToDelivery = ArtDelivery.Instance.DeliverFloating(
                    delivery, SpawnFloatingArtwork, onComplete);
            else
                handedToDelivery = ArtDelivery.Instance.DeliverJoyfully(
                    delivery,
                    (batch, point) =>
                    {
                        if (this != null) SpawnImportedCards(
                            batch, point, 0.55f, 1.4f, true);
                    },
                    onComplete);
            // Only a successful hand-off commits the charge. If the Deliver call returns false,
            // the charge is rolled back in finally.
            if (handedToDelivery) charge.Commit();
        }
        catch (Exception exception)
        {
            // Only the message is logged. The flag is still cleared in finally because
            // handedToDelivery is false.
            Debug.LogWarning(
                "CardSpawner: delivery request failed: "
                + exception.Message);
            DorsatorHints.Flash(GameCopy.Get("CardSpawner.delivery_couldn_t_be_booked_try_again"), 2.5f);
        }
        finally
        {
            if (!handedToDelivery)
            {
                deliveryRequestInFlight = false;
                charge?.Rollback();
            }
        }
    }

    // Floating deliveries spawn one upright artwork through the same
    // spawn path as other deliveries.
    private CardData SpawnFloatingArtwork(
        ArtworkRecord work, Vector3 position)
    {
        // Guards the callback in case the spawner was destroyed while the float delivery was
        // running.
        if (this == null) return null;
        // A radius and height of 0 place the card exactly at position, upright, with no burst and
        // no minimap refresh.
        SpawnImportedCards(
            new List<ArtworkRecord> { work },
            position, 0f, 0f, false, 2f, false, true);
        // The new card is found again by id in CardData.All. Null is returned when none matches,
        // for example when the sizing check skipped the work.
        return CardData.All.FirstOrDefault(
            card => card != null && card.id == work.id);
    }


    /// <summary>
    /// Instantiates one card per non-null work that passes sizing, scattered around origin. Each
    /// card gets a parcel identity and is shifted clear of the receiving area; an optional
    /// horizontal burst is applied, and it is tracked in spawnedCards.
    /// </summary>
    public void SpawnImportedCards(List<ArtworkRecord> scrapDataList,
                                   Vector3 origin,
                                   float radius,
                                   float height,
                                   bool applyBurst = false,
                                   float burstForce = 2f,
                                   bool refreshMinimap = true,
                                   bool upright = false)
    {
        if (cardPrefab == null)
        {
            Debug.LogError("CardSpawner: cardPrefab is not assigned, cannot spawn imported cards.");
            return;
        }

        foreach (var scrapData in scrapDataList)
        {
            if (scrapData == null) continue;

            // Nothing is instantiated before this sizing check.
            if (!ArtDeliverySizing.TryEvaluate(
                    scrapData, out string sizingFailure))
            {
                // The failure reason from the sizing check is logged, and the remaining works in
                // the list are still processed.
                Debug.Log("CardSpawner: skipped '" + scrapData.id
                    + "' before instantiation — " + sizingFailure + ".");
                continue;
            }

            // The unit sphere scaled by radius keeps x and z within radius of origin; y is then
            // replaced. For radius 0.55 and height 1.4, a card lands up to 0.55 away horizontally
            // and 1.4 above origin.
            Vector3 randomSpawnPosition =
                origin
                + UnityEngine.Random.insideUnitSphere *
                radius;

            randomSpawnPosition.y =
                origin.y +
                height;

            GameObject newCard = Instantiate(
                cardPrefab,
                randomSpawnPosition,
                // Upright cards stand facing out; others get a random rotation.
                upright
                    ? Quaternion.Euler(-90f, 0f, 0f)
                    : UnityEngine.Random.rotation
            );

            CardData newCardData =
                newCard.GetComponent<CardData>();

            if (newCardData != null)
            {
                newCardData.Initialize(scrapData);
                // Record the parcel identity, chosen by the id's hash parity.
                ArtParcel.Restore(
                    newCardData,
                    (TradingCardTheme.StableHash(scrapData.id ?? "") & 1) == 0
                        ? 1 : 2,
                    0, null);
                // The offset is computed from the renderer's world bounds at the spawn point and
                // applied in one step. Cards without a Renderer keep their random spawn point.
                var deliveredRenderer = newCard
                    .GetComponent<Renderer>();
                // Keep the new card out of the receiving area's colliders.
                if (deliveredRenderer != null)
                    newCard.transform.position +=
                        ArtDeliveryPlacement.ContainmentOffset(
                            deliveredRenderer.bounds,
                            ArtWorldLayout.Current.receiving);
            }
            else
            {
                Debug.LogError("CardData component not found on instantiated prefab for scrap ID: " + scrapData.id);
            }

            // The burst is applied whether or not CardData was found, as long as the card has a
            // Rigidbody.
            if (applyBurst)
            {
                Rigidbody newCardRigidbody =
                    newCard.GetComponent<Rigidbody>();

                if (newCardRigidbody != null)
                {
                    // Each horizontal axis gets an independent value in -1..1, so with burstForce
                    // 2 each component of the velocity change falls in -2..2.
                    Vector3 randomXZForce =
                        new Vector3(
                            UnityEngine.Random.Range(
                                -1f,
                                1f
                            ),
                            0f,
                            UnityEngine.Random.Range(
                                -1f,
                                1f
                            )
                        );

                    newCardRigidbody.AddForce(
                        randomXZForce *
                        burstForce,
                        ForceMode.VelocityChange
                    );
                }
            }

            spawnedCards.Add(newCard);
        }

        // Batch callers pass false and leave the refresh to a single call on completion.
        if (refreshMinimap)
            RefreshMinimap();
    }

    private void RefreshMinimap()
    {
        // The minimap is looked up on every call; if the scene has none, nothing happens.
        MinimapManager minimapManager = FindFirstObjectByType<MinimapManager>();
        if (minimapManager != null) minimapManager.RefreshCardDots();
    }
}
