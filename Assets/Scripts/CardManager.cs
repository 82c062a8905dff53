/*
 * Keeps the live registry of cards in the scene and writes their layout to a JSON file under
 * Application.persistentDataPath, reading it back on request. Saving captures each registered card
 * through CardSnapshotMapper, preferring the resting pose reported by CardInteraction, and hands
 * the list to CardLayoutPersistence and DorsatorSave.WriteAtomic. A flag set while loading blocks
 * later saves when the file on disk is newer or unreadable, so that file stays as it is until a
 * load succeeds, no file exists, or the file is cleared. Saves also run when the application
 * pauses, loses focus or quits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class CardSaveData
{
    /// <summary>
    /// Deserialize requires a non-blank cardId for every saved card and matches decoded cards back
    /// to the file by it.
    /// </summary>
    public string cardId;
    public Vector3 position;
    public Quaternion rotation;
    public Vector3 scale;
    public bool isLocked;
    public bool isPinned;
    public string screenshotUrl;
    public string scrapId;
    public string title;
    public string href;
    public string content;
    public string summary;
    public string source;
    public string createdAt;
    public string publishedAt;
    public string updatedAt;
    public string metaSummary;
    public string scrapType;
    public string contentType;
    public string location;
    public bool hasCoordinates;
    /// <summary>
    /// Stored as doubles, which the persistence adapter writes in round-trip form so coordinates
    /// are not rounded by a save.
    /// </summary>
    public double latitude;
    public double longitude;
    /// <summary>
    /// Lists start empty; on load, tags, conceptTags and relationships left null by the file are
    /// replaced with empty lists.
    /// </summary>
    public List<ArtCut> artCuts = new List<ArtCut>();
    public List<string> tags = new List<string>();
    public List<string> conceptTags = new List<string>();
    public double artWidthM;
    public double artHeightM;
    public bool acquisitionCostKnown;
    public int acquisitionCost;
    public int parcelStyle;
    public int parcelRemoved;
    public int parcelBrokenSeals;
    public int frameStyle;
    public string author;
    public string siteName;
    public bool readLater;
    public bool shared;
    public List<ScrapRelationship> relationships = new List<ScrapRelationship>();
}

public class CardManager : MonoBehaviour
{
    // Smoke-test runs get their own file so a diagnostic launch can never clobber the
    // player's real card layout.
    private static readonly string SaveFileName = DorsatorSystems.IsSmokeTest
        ? "CardPositions.smoke.json"
        : "CardPositions.json";

    /// <summary>
    /// Set by the first instance to wake, which then survives scene loads; any later instance
    /// destroys its own GameObject.
    /// </summary>
    public static CardManager Instance { get; private set; }

    private readonly List<CardData> cards = new List<CardData>();

    /// <summary>
    /// Set when the file on disk was written by a newer build or failed to load; while set, every
    /// save returns false without writing.
    /// </summary>
    private bool saveBlockedByNewerVersion;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public void RegisterCard(CardData card)
    {
        // Null and already-registered cards are ignored, so registering twice does not produce a
        // duplicate entry in the save.
        if (card != null && !cards.Contains(card))
        {
            cards.Add(card);
        }
    }

    public void UnregisterCard(CardData card)
    {
        cards.Remove(card);
    }

    public void SaveCardPositions()
    {
        TrySaveCardPositions();
    }

    public bool TrySaveCardPositions()
    {
        CardSpawner spawner = UnityEngine.Object.FindFirstObjectByType<CardSpawner>();
        // While the spawner is delivering cards or restoring the collection the registry may be
        // incomplete, so the save is skipped and false returned.
        if (spawner != null &&
            (spawner.DeliveryRequestInFlight || spawner.CollectionRestoreInFlight))
            return false;
        if (saveBlockedByNewerVersion)
        {
            Debug.LogWarning("CardPositions.json was written by a newer build - leaving it untouched.");
            return false;
        }
        List<CardSaveData> cardsToSave = new List<CardSaveData>();
        CardInteraction cardInteraction = UnityEngine.Object.FindFirstObjectByType<CardInteraction>();
        foreach (CardData card in cards.Where(c => c != null))
        {
            try
            {
                Vector3 restingPosition = card.transform.position;
                Quaternion restingRotation = card.transform.rotation;
                bool restingPinned = card.IsPinned();
                // Persist the resting pose the interaction reports, never an in-flight transform.
                if (cardInteraction != null &&
                    cardInteraction.TryGetRestingPose(card.gameObject, out Vector3 savedPosition,
                        out Quaternion savedRotation, out bool savedPinned))
                {
                    restingPosition = savedPosition;
                    restingRotation = savedRotation;
                    restingPinned = savedPinned;
                }
                // A capture failure for any one card aborts the whole save before writing, so the
                // file is never replaced by a partial collection.
                cardsToSave.Add(CardSnapshotMapper.Capture(card, restingPosition, restingRotation,
                    restingPinned));
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Failed to save card data for card " + card?.GetCardId() + ": " +
                    exception.Message);
                DorsatorHints.Flash(GameCopy.Get("CardManager.save_failed_collection_snapshot_left_unchanged"), 8f);
                return false;
            }
        }
        try
        {
            string json = CardLayoutPersistence.Serialize(cardsToSave);
            // Reaching this point means every card was captured; true is returned only after the
            // write completes.
            DorsatorSave.WriteAtomic(System.IO.Path.Combine(Application.persistentDataPath, SaveFileName), json);
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogError("Failed to save card positions: " + e.Message);
            DorsatorHints.Flash(GameCopy.Get("CardManager.save_failed_keep_the_game_open_and_check_disk_space"), 8f);
            return false;
        }
    }

    public List<CardSaveData> LoadCardPositions()
    {
        string path = System.IO.Path.Combine(Application.persistentDataPath, SaveFileName);
        if (System.IO.File.Exists(path))
        {
            try
            {
                string json = System.IO.File.ReadAllText(path);
                // Exhibition state is replaced inside Deserialize when a versioned file loads, not
                // here.
                List<CardSaveData> saveData = CardLayoutPersistence.Deserialize(json, out bool newerVersion);
                if (newerVersion)
                {
                    saveBlockedByNewerVersion = true;
                    Debug.LogWarning("CardPositions.json was written by a newer build - leaving it untouched.");
                    return new List<CardSaveData>();
                }
                // A successful read of a current-version file lifts any earlier block.
                saveBlockedByNewerVersion = false;
                return saveData;
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to load card positions: " + e.Message);
                // An ownership file is never silently reverted: preserve it unchanged
                // and block saving until a readable file is present.
                saveBlockedByNewerVersion = true;
                return new List<CardSaveData>();
            }
        }
        // With no file there is nothing to protect, so saving is allowed again and an empty list
        // returned.
        saveBlockedByNewerVersion = false;
        return new List<CardSaveData>();
    }

    public void ClearSavedPositions()
    {
        try
        {
            string path = System.IO.Path.Combine(Application.persistentDataPath, SaveFileName);
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
            // The flag is reset only after the delete succeeds; if deletion throws, an existing
            // block stays in place.
            saveBlockedByNewerVersion = false;
        }
        catch (System.Exception e)
        {
            Debug.LogError("Failed to clear saved positions: " + e.Message);
        }
    }

    // Destroys all active cards from scene
    public void ClearAllCards()
    {
        // Iterates a copy of the non-null cards; Destroy takes effect at the end of the frame, so
        // the list is cleared here rather than waiting for the objects to go.
        foreach (CardData card in cards.Where(card => card != null).ToList())
        {
            UnityEngine.Object.Destroy(card.gameObject);
        }
        cards.Clear();
    }

    // Spawns a new card with the same data as source at given position
    public GameObject SpawnCard(CardData source, Vector3 position)
    {
        CardSpawner spawner = UnityEngine.Object.FindFirstObjectByType<CardSpawner>();
        // Needs a source card and a CardSpawner with a prefab; otherwise null is returned and
        // nothing is created.
        if (source == null || spawner == null || spawner.cardPrefab == null)
        {
            Debug.LogError("Cannot spawn card: source data or CardSpawner prefab is missing.");
            return null;
        }
        GameObject newCard = UnityEngine.Object.Instantiate(
            spawner.cardPrefab,
            position,
            Quaternion.identity
        );
        CardData newData = newCard.GetComponent<CardData>();
        if (newData == null)
        {
            Debug.LogError("The configured card prefab has no CardData component.");
            UnityEngine.Object.Destroy(newCard);
            return null;
        }
        // The source is captured once, and the same snapshot feeds both the artwork data and the
        // presentation overlay.
        CardSaveData sourceSnapshot = CardSnapshotMapper.Capture(source);
        // Clone the artwork data, then overlay the presentation state.
        newData.Initialize(CardSnapshotMapper.ToArtwork(sourceSnapshot));
        newData.SetTimestamp(source.GetTimestamp());
        // The dictionary is copied so adding or removing keys on one card does not change the
        // other; the stored values themselves are shared.
        newData.SetMetadata(new Dictionary<string, object>(source.GetMetadata()));
        CardSnapshotMapper.ApplyPresentation(newData, sourceSnapshot);
        return newCard;
    }

    /// <summary>
    /// Each lifecycle hook calls the same save and ignores its result; a save skipped because of a
    /// block or an in-flight delivery is not retried here.
    /// </summary>
    private void OnApplicationPause(bool pauseStatus)
    {
        if (pauseStatus)
        {
            SaveCardPositions();
        }
    }

    private void OnApplicationQuit()
    {
        SaveCardPositions();
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus)
        {
            SaveCardPositions();
        }
    }

}
