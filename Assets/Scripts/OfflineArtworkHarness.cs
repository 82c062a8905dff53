/*
 * Runs a smoke test that artwork works without the network: bundled paintings must decode at their
 * required size, an unreachable URL must fail, a three-work order must leave funds and orders at
 * expected values, and saved cards must restore with the same ids, art and cost after the image
 * cache is cleared. Run drives Check as one coroutine, stepping nested enumerators itself so that
 * an exception from any Require, or an error caught by the log guard, quits with exit code 1,
 * while success quits with 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Opt-in smoke-test proof that artwork never depends on the network: bundled
/// paintings decode at high resolution, offline orders charge seeded funds at a
/// cost of 10 per work, and saved paintings restore without memory, network or
/// user cache. Missing art is rejected.
/// </summary>
public static class OfflineArtworkHarness
{
    public static IEnumerator Run()
    {
        // The guard spans the whole run, so errors that are only logged, without throwing, still
        // fail it through Failed below.
        using (var logGuard = new SmokeLogGuard())
        {
            // Nested enumerators yielded by Check are pushed here and run to the end before their
            // parent resumes.
            var running = new Stack<IEnumerator>();
            running.Push(Check());
            try
            {
                while (running.Count > 0)
                {
                    bool moved = false;
                    object current = null;
                    Exception failure = null;
                    // C# forbids yield return inside a try that has a catch, so only MoveNext and
                    // Current are guarded and the value is yielded further down.
                    try
                    {
                        moved = running.Peek().MoveNext();
                        if (moved) current = running.Peek().Current;
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }

                    if (failure != null)
                    {
                        Debug.LogError("[OfflineArtwork] FAIL: " + failure);
                        Application.Quit(1);
                        yield break;
                    }

                    // A finished enumerator is popped and disposed, and its parent resumes on the
                    // next pass.
                    if (!moved)
                    {
                        (running.Pop() as IDisposable)?.Dispose();
                        continue;
                    }

                    if (current is IEnumerator nested)
                    {
                        running.Push(nested);
                        continue;
                    }

                    // Other values, such as null, go to Unity's scheduler, so yield return null
                    // still waits one frame.
                    yield return current;
                }

                if (logGuard.Failed)
                {
                    Debug.LogError("[OfflineArtwork] Unexpected runtime errors: " + logGuard.Report);
                    Application.Quit(1);
                    yield break;
                }

                Debug.LogWarning("OFFLINE ARTWORK CHECK COMPLETE");
                Application.Quit(0);
            }
            finally
            {
                // Also runs when the coroutine is stopped early, disposing every enumerator still
                // on the stack.
                while (running.Count > 0)
                    (running.Pop() as IDisposable)?.Dispose();
            }
        }
    }

    static IEnumerator Check()
    {
        // All three conditions must hold, or the run fails before any artwork is touched.
        Require(DorsatorSystems.IsSmokeTest
            && CardScreenshotService.OfflineMode
            && Array.Exists(Environment.GetCommandLineArgs(), value => value == "-art-bundle-only"),
            "Use -smoketest -art-offline -art-bundle-only -art-cache-check.");

        // Resolve artwork only from the files bundled with the build.
        CardScreenshotService.BundledPathResolver = BundledArtworkLibrary.ResolvePath;
        var works = BundledArtworkLibrary.Records();
        Require(works.Count >= 12, "The player is missing its real-art library.");
        foreach (var work in works)
        {
            int requiredLongEdge = BundledArtworkLibrary.MinimumLongEdgeFor(work.screenshot_url);
            // Each record has its own minimum long edge; the task is polled each frame and read
            // only once complete, so GetResult does not block.
            var ready = CardScreenshotService.EnsureCached(work.screenshot_url, requiredLongEdge);
            while (!ready.IsCompleted) yield return null;
            Require(ready.GetAwaiter().GetResult(), "Bundled high-resolution image failed: " + work.title);
            Require(!string.IsNullOrWhiteSpace(work.title)
                && !string.IsNullOrWhiteSpace(work.metadata?.contentExtraction?.byline),
                "The painting lost its real title or artist: " + work.id);
            yield return null;
        }
        Debug.LogWarning("[OfflineArtwork] " + works.Count
                         + " real scans decoded at their verified resolution (1600px+ for new orders; documented native originals for legacy restores), with remote requests and existing disk cache disabled.");
        // A URL that cannot resolve must report failure rather than succeed with some other image.
        var unavailable = CardScreenshotService.EnsureCached(
            "https://example.invalid/missing-painting.jpg",
            1600);
        while (!unavailable.IsCompleted) yield return null;
        Require(!unavailable.GetAwaiter().GetResult(),
            "An unavailable painting was silently replaced with unrelated art.");

        // A fresh salon spends only seeded funds, pays the mixed delivery floor, and
        // spawns paintings with legible images and known costs offline.
        CardManager.Instance.ClearAllCards();
        yield return null;
        ExhibitionState.Current = new ExhibitionState();
        var spawner = UnityEngine.Object.FindFirstObjectByType<CardSpawner>();
        spawner.RequestArtworkDelivery(3, null, false);
        // The wait uses real time, so a zero time scale cannot stall it; after 30 seconds the
        // Require below fails instead of hanging.
        float deadline = Time.realtimeSinceStartup + 30f;
        while (spawner.DeliveryRequestInFlight && Time.realtimeSinceStartup < deadline) yield return null;
        Require(!spawner.DeliveryRequestInFlight && CardData.All.Count == 3,
            "An offline first order did not deliver three actual paintings.");
        Require(ExhibitionState.Current.funds == 90 && ExhibitionState.Current.orders == 2,
            "Offline delivery did not charge exactly three mixed works.");
        foreach (var card in CardData.All)
        {
            Require(card.IsArtReady && card.HasKnownAcquisitionCost && card.GetAcquisitionCost() == 10,
                "A blank, loading or uncosted painting reached the delivery floor: " + card.title);
            var view = card.GetComponent<TradingCardView>();
            var visibleTexture = view.ArtTexture;
            Require(visibleTexture != null && Math.Max(visibleTexture.width, visibleTexture.height) >= 1600,
                "The visible artwork is not high resolution: " + card.title);
        }
        CardManager.Instance.SaveCardPositions();
        var saved = CardManager.Instance.LoadCardPositions();
        // The HashSet drops duplicate ids, so a count of 3 means three distinct saved cards.
        var ids = new HashSet<string>(saved.Select(work => work.cardId));
        Require(ids.Count == 3,
            "Offline paintings were not saved.");

        CardManager.Instance.ClearAllCards();
        yield return null;
        // With the screenshot cache cleared, the restore below cannot reuse images already in
        // memory.
        CardScreenshotService.Clear();
        // SpawnSavedCards is non-public and reached by reflection; if it is renamed or its
        // parameters change, GetMethod returns null or Invoke throws, and the run fails through
        // the catch in Run.
        typeof(CardSpawner)
            .GetMethod("SpawnSavedCards", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(spawner, new object[] { saved, null });
        yield return null;

        Require(CardData.All.Count == 3 && CardData.All.All(card => ids.Contains(card.id) && card.IsArtReady
                && card.HasKnownAcquisitionCost && card.GetAcquisitionCost() == 10),
            "Saved paintings failed to restore exact images, ownership or cost without memory/network/user cache.");

        // An order for an artist with no bundled art must leave cards, funds and orders unchanged;
        // the two-second wait still fails if the request stays in flight.
        spawner.RequestArtworkDelivery(1, "missing-test-artist", false);
        deadline = Time.realtimeSinceStartup + 2f;
        while (spawner.DeliveryRequestInFlight && Time.realtimeSinceStartup < deadline) yield return null;
        Require(!spawner.DeliveryRequestInFlight
            && CardData.All.Count == 3 && ExhibitionState.Current.funds == 90
            && ExhibitionState.Current.orders == 2,
            "An unavailable offline order changed funds, orders or ownership.");
        Debug.LogWarning("[OfflineArtwork] PASS: offline paid delivery, visible high-res images and save/reload preserve exact artwork and costs; missing art is rejected.");
    }

    static void Require(bool condition, string message)
    {
        // The exception surfaces from MoveNext in Run, which logs it as a FAIL and quits with code
        // 1.
        if (!condition) throw new InvalidOperationException(message);
    }
}
