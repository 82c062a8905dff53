/*
 * Arranges every movable card into a single sorted row in front of the camera and animates them
 * back to where they lay before. Configure must run first: it stores the settings and, once only,
 * starts a delayed snapshot of each card's resting position and rotation. Toggle then alternates
 * between OrganizeCards and ScatterCards, and each of those runs one AnimateCard coroutine per
 * card. While a card moves it is made kinematic and listed in animatingCards, and it is handed
 * back to physics when its animation ends or when the component is disabled. The minimap is
 * refreshed after each finished transition.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using System.Linq;

/// <summary>
/// Organizes all movable cards into a neat line in front of the camera.
/// Toggle switches between scattered and organized states.
/// </summary>
[DisallowMultipleComponent]
public sealed class CardOrganizer : MonoBehaviour
{
    private Camera playerCamera;
    private CardInteraction interaction;
    private float organizationSpeed;
    private float cardSpacing;
    private float organizationHeight;

    private bool isOrganized;
    private bool isTransitioning;
    private bool configured;
    /// <summary>
    /// Handle to the pending delayed snapshot; non-null only until that snapshot has run or
    /// OrganizeCards has taken it early.
    /// </summary>
    private Coroutine captureCoroutine;

    // Store original scattered positions to return to.
    private readonly Dictionary<CardData, Vector3> originalPositions = new Dictionary<CardData, Vector3>();
    private readonly Dictionary<CardData, Quaternion> originalRotations = new Dictionary<CardData, Quaternion>();
    /// <summary>
    /// Cards whose rigidbody is currently held kinematic by AnimateCard, so OnDisable can release
    /// them if their coroutines are cut short.
    /// </summary>
    private readonly HashSet<CardData> animatingCards = new HashSet<CardData>();

    public bool IsTransitioning => isTransitioning;

    /// <summary>
    /// Can be called again to change camera and settings, but the early return means the position
    /// snapshot is scheduled only on the first call. Speed is clamped to at least 0.01 because
    /// AnimateCard divides by it, and spacing is clamped so it is never negative.
    /// </summary>
    public void Configure(Camera camera, float speed, float spacing, float height)
    {
        playerCamera = camera;
        interaction = FindFirstObjectByType<CardInteraction>();
        organizationSpeed = Mathf.Max(0.01f, speed);
        cardSpacing = Mathf.Max(0f, spacing);
        organizationHeight = height;
        if (configured)
        {
            return;
        }

        configured = true;
        captureCoroutine = StartCoroutine(CaptureOriginalPositionsAfterSpawn());
    }

    public void Toggle()
    {
        // Ignores the request while a transition runs, so the organized flag and the stored
        // positions cannot be overwritten halfway through a move.
        if (!configured || playerCamera == null || isTransitioning)
        {
            return;
        }

        CardSpawner spawner = FindFirstObjectByType<CardSpawner>();
        // Also waits while the spawner is restoring a collection, because cards being respawned
        // would be missed or moved twice.
        if (spawner != null && spawner.CollectionRestoreInFlight)
        {
            return;
        }

        if (isOrganized)
        {
            DorsatorHints.Flash(GameCopy.Get("CardOrganizer.sort_date_state_restored"), 2.5f);
            StartCoroutine(ScatterCards());
        }
        else
        {
            DorsatorHints.Flash(GameCopy.Get("CardOrganizer.sort_date_state_ordered"), 2.5f);
            StartCoroutine(OrganizeCards());
        }
    }

    /// <summary>
    /// Centres a row of count cards five units along the camera's forward direction, then forces it
    /// to a fixed world height. The left offset uses world-space Vector3.left, not the camera's
    /// right. Example: count 4 and spacing 0.5 shift the start 1 unit toward -X.
    /// </summary>
    public static Vector3 CalculateLineStart(Vector3 cameraPosition, Vector3 cameraForward, int count, float spacing, float height)
    {
        Vector3 lineStart = cameraPosition + cameraForward * 5f + Vector3.left * (count * spacing * 0.5f);
        lineStart.y = height;
        return lineStart;
    }

    /// <summary>
    /// Steps along world +X from the line start. Continuing the example, indexes 0 to 3 land at -1,
    /// -0.5, 0 and +0.5 units from the centre point.
    /// </summary>
    public static Vector3 CalculateTargetPosition(Vector3 lineStart, int index, float spacing)
    {
        return lineStart + Vector3.right * (index * spacing);
    }

    /// <summary>
    /// The two-second wait lets freshly spawned cards settle before their resting poses are
    /// recorded.
    /// </summary>
    IEnumerator CaptureOriginalPositionsAfterSpawn()
    {
        // Wait for cards to land on the ground.
        yield return new WaitForSeconds(2f);

        CaptureOriginalPositions();
        captureCoroutine = null;
    }

    /// <summary>
    /// Overwrites existing entries rather than clearing, so cards that are pinned, locked or held
    /// at this moment keep any older entry or have none.
    /// </summary>
    void CaptureOriginalPositions()
    {
        CardData[] cards = FindObjectsByType<CardData>(FindObjectsSortMode.None);
        foreach (CardData card in cards)
        {
            if (CanMove(card))
            {
                originalPositions[card] = card.transform.position;
                originalRotations[card] = card.transform.rotation;
            }
        }
    }

    IEnumerator OrganizeCards()
    {
        isTransitioning = true;

        // Sorting by scrapId gives the row a stable order that does not depend on what
        // FindObjectsByType returns.
        CardData[] cards = FindObjectsByType<CardData>(FindObjectsSortMode.None)
            .Where(CanMove)
            .OrderBy(card => card.scrapId)
            .ToArray();

        // If the user organizes before the delayed snapshot has fired, the snapshot is taken now,
        // before any card moves, so scattering later returns cards to their current poses rather
        // than to the row.
        if (captureCoroutine != null)
        {
            StopCoroutine(captureCoroutine);
            captureCoroutine = null;
            CaptureOriginalPositions();
        }

        // Calculate line position in front of camera.
        Vector3 lineStart = CalculateLineStart(
            playerCamera.transform.position,
            playerCamera.transform.forward,
            cards.Length,
            cardSpacing,
            organizationHeight);

        // Animate each card to its line position
        Quaternion faceRotation = Quaternion.LookRotation(playerCamera.transform.forward);

        List<Coroutine> cardCoroutines = new List<Coroutine>(cards.Length);
        for (int i = 0; i < cards.Length; i++)
        {
            Vector3 targetPos = CalculateTargetPosition(lineStart, i, cardSpacing);
            cardCoroutines.Add(StartCoroutine(AnimateCard(cards[i], targetPos, faceRotation)));
        }

        // Wait for all animations.
        foreach (Coroutine coroutine in cardCoroutines)
        {
            yield return coroutine;
        }

        // The flags are only reached if every card coroutine completes; OnDisable clears
        // isTransitioning itself because stopping this coroutine skips these lines.
        isOrganized = true;
        isTransitioning = false;
        RefreshMinimap();
    }

    IEnumerator ScatterCards()
    {
        isTransitioning = true;

        List<Coroutine> cardCoroutines = new List<Coroutine>();
        foreach (CardData card in FindObjectsByType<CardData>(FindObjectsSortMode.None))
        {
            // Only cards that are movable now and were recorded in the snapshot move back; any
            // other card stays where it is.
            if (CanMove(card) &&
                originalPositions.TryGetValue(card, out Vector3 originalPos) &&
                originalRotations.TryGetValue(card, out Quaternion originalRot))
            {
                cardCoroutines.Add(StartCoroutine(AnimateCard(card, originalPos, originalRot)));
            }
        }

        foreach (Coroutine coroutine in cardCoroutines)
        {
            yield return coroutine;
        }

        isOrganized = false;
        isTransitioning = false;
        RefreshMinimap();
    }

    /// <summary>
    /// Moves one card from its current pose to the target over 1 / organizationSpeed seconds, after
    /// a random delay of up to 0.3 seconds. Example: speed 2 gives 0.5 seconds of easing, so a card
    /// finishes between 0.5 and 0.8 seconds after starting. It stops early if the card becomes
    /// pinned, locked, held or destroyed.
    /// </summary>
    IEnumerator AnimateCard(CardData card, Vector3 targetPosition, Quaternion targetRotation)
    {
        if (!CanMove(card))
        {
            yield break;
        }

        Vector3 startPosition = card.transform.position;
        Quaternion startRotation = card.transform.rotation;

        // Hold the card kinematic so the rigidbody integrator can't fight the
        // lerp for the transform. Residual velocity is cleared first while the
        // body is still dynamic.
        Rigidbody body = card.GetComponent<Rigidbody>();
        if (body != null)
        {
            // Velocities are cleared only on a body that is still dynamic, and before it is
            // switched to kinematic.
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            body.isKinematic = true;
        }

        animatingCards.Add(card);
        try
        {
            float elapsed = 0f;
            float duration = 1f / organizationSpeed;

            // Slightly stagger the start so the card organize transition
            // reads as a wave rather than a synchronised blast.
            yield return new WaitForSeconds(Random.Range(0f, 0.3f));

            while (elapsed < duration)
            {
                if (!CanMove(card))
                {
                    yield break;
                }

                // SmoothStep eases the motion in and out, so t goes from 0 to 1 with zero slope at
                // both ends.
                float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);

                card.transform.position = Vector3.Lerp(startPosition, targetPosition, t);
                card.transform.rotation = Quaternion.Lerp(startRotation, targetRotation, t);

                elapsed += Time.deltaTime;
                yield return null;
            }

            // Re-checked after the last frame, so the snap to the exact target never moves a card
            // the player has just grabbed or pinned.
            if (!CanMove(card))
            {
                yield break;
            }

            // Ensure exact final position after the lerp loop completes.
            card.transform.position = targetPosition;
            card.transform.rotation = targetRotation;
        }
        finally
        {
            ReleaseToPhysics(card);
            animatingCards.Remove(card);
        }
    }

    /// <summary>
    /// A card is movable only when it exists, is neither pinned nor locked, and is not the object
    /// the interaction component is holding. With no interaction component, no card counts as held.
    /// </summary>
    private bool CanMove(CardData card)
    {
        return card != null &&
               !card.IsPinned() &&
               !card.IsLocked() &&
               (interaction == null || interaction.HeldCard != card.gameObject);
    }

    /// <summary>
    /// Pinned cards and the held card keep their kinematic state; locked cards are not excluded
    /// here, so a locked card that was animating is still released to gravity.
    /// </summary>
    private void ReleaseToPhysics(CardData card)
    {
        if (card == null || card.IsPinned() ||
            (interaction != null && interaction.HeldCard == card.gameObject))
        {
            return;
        }
        Rigidbody body = card.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.isKinematic = false;
            body.useGravity = true;
        }
    }

    /// <summary>
    /// Stopping all coroutines also cancels any pending snapshot and transition, so the tracked
    /// cards are released here, the transition flag is cleared, and Toggle works again once the
    /// component is re-enabled. The set is copied to an array before the loop.
    /// </summary>
    private void OnDisable()
    {
        StopAllCoroutines();
        foreach (CardData card in animatingCards.ToArray())
        {
            ReleaseToPhysics(card);
        }
        animatingCards.Clear();
        isTransitioning = false;
        captureCoroutine = null;
    }

    static void RefreshMinimap()
    {
        MinimapManager minimap = FindFirstObjectByType<MinimapManager>();
        if (minimap != null)
        {
            minimap.RefreshCardDots();
        }
    }
}
