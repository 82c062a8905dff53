/*
 * Coroutine that spawns a card from the spawner's prefab and loads an artwork record whose image
 * URL asks for a 3840px thumbnail. It waits for loading to finish or for a 75-second real-time
 * limit. It passes only if the art is ready and the card's URL now contains "/1280px-". It then
 * logs the result, destroys the card and quits with exit code 0 or 1.
 */
using System.Collections;
using UnityEngine;

public static class LiveThumbnailHarness
{
    public static IEnumerator Run()
    {
        var spawner = Object.FindFirstObjectByType<CardSpawner>();
        // Spawned 100 units above the origin.
        var fixture = Object.Instantiate(
            spawner.cardPrefab, Vector3.up * 100f, Quaternion.identity);
        var card = fixture.GetComponent<CardData>();
        // A portrait artwork saved with a 3840px thumbnail URL, which the card
        // loader is expected to repair to a 1280px thumbnail before decoding.
        card.Initialize(new ArtworkRecord {
            id = "thumbnail-regression",
            title = "Death and the Miser",
            type = "painting",
            art_width_m = 0.6,
            art_height_m = 1.8074540503744043,
            screenshot_url = "https://thumb.wikimedia.org/wikipedia/commons/thumb/"
                + "2/2a/Hieronymus_Bosch_-_Death_and_the_Miser_-_Google_Art_Project.jpg/"
                + "3840px-Hieronymus_Bosch_-_Death_and_the_Miser_-_Google_Art_Project.jpg"
                + "?utm_source=commons.wikimedia.org&utm_campaign=imageinfo"
                + "&utm_content=thumbnail"
        });
        // Real time ignores the time scale. If loading is still running at the deadline, the check
        // runs anyway and fails.
        float deadline = Time.realtimeSinceStartup + 75f;
        while (card.IsArtLoading && Time.realtimeSinceStartup < deadline) yield return null;
        bool success = card.IsArtReady
            && card.screenshotUrl.Contains("/1280px-");
        if (success) Debug.LogWarning(
            "[LiveThumbnailHarness] PASS — saved 3840px Bosch URL repaired and "
            + "decoded through the actual card texture loader.");
        else Debug.LogError(
            "[LiveThumbnailHarness] FAIL — repaired portrait did not load: "
            + card.screenshotUrl);
        Object.Destroy(fixture);
        // The exit code reports the result to whatever launched the player.
        Application.Quit(success ? 0 : 1);
    }
}
