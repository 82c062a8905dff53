using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Maps live card scrap fields and visual state to/from saved snapshots.
/// </summary>
public static class CardSnapshotMapper
{
    /// <summary>
    /// Captures the current card state into a saved snapshot.
    /// </summary>
    /// <param name="card">Card to capture.</param>
    /// <returns>Saved snapshot record.</returns>
    public static CardSaveData Capture(CardData card)
    {
        if (card == null) throw new ArgumentNullException(nameof(card));
        // The transform's current world position and rotation are used, but the pinned flag comes
        // from the card itself; use the other overload to capture a pose that differs from the
        // live transform.
        return Capture(card, card.transform.position, card.transform.rotation, card.IsPinned());
    }

    /// <summary>
    /// Captures the current card state at an explicit transform.
    /// </summary>
    /// <param name="card">Card to capture.</param>
    /// <param name="position">Snapshot world position.</param>
    /// <param name="rotation">Snapshot world rotation.</param>
    /// <param name="pinned">Whether the snapshot is pinned.</param>
    /// <returns>Saved snapshot record.</returns>
    public static CardSaveData Capture(CardData card, Vector3 position, Quaternion rotation, bool pinned)
    {
        if (card == null) throw new ArgumentNullException(nameof(card));
        // Tag, relationship and cut lists are copied so later edits to the card do not change an
        // existing snapshot. Cards without an ArtParcel save the default style, zero counts and an
        // empty cut list.
        return new CardSaveData
        {
            cardId = card.GetCardId(),
            position = position,
            rotation = rotation,
            scale = card.transform.localScale,
            isLocked = card.IsLocked(),
            isPinned = pinned,
            screenshotUrl = card.screenshotUrl,
            scrapId = card.scrapId,
            title = card.title,
            href = card.GetUrl(),
            content = card.GetContent(),
            summary = card.GetSummary(),
            source = card.GetSource(),
            createdAt = card.GetCreatedAt(),
            publishedAt = card.GetPublishedAt(),
            updatedAt = card.GetUpdatedAt(),
            metaSummary = card.GetMetaSummary(),
            scrapType = card.GetScrapType(),
            contentType = card.GetContentType(),
            location = card.GetLocation(),
            hasCoordinates = card.HasCoordinates,
            latitude = card.GetLatitude(),
            longitude = card.GetLongitude(),
            artWidthM = card.GetArtWidthM(),
            artHeightM = card.GetArtHeightM(),
            acquisitionCostKnown = card.HasKnownAcquisitionCost,
            acquisitionCost = card.GetAcquisitionCost(),
            parcelStyle = card.GetComponent<ArtParcel>()?.Style ?? 0,
            parcelRemoved = card.GetComponent<ArtParcel>()?.Removed ?? 0,
            parcelBrokenSeals = card.GetComponent<ArtParcel>()?.BrokenSeals ?? 0,
            artCuts = card.GetComponent<ArtParcel>() != null ? new List<ArtCut>(card.GetComponent<ArtParcel>().Cuts) : new List<ArtCut>(),
            frameStyle = card.GetFrameStyle(),
            author = card.GetAuthor(),
            siteName = card.GetSiteName(),
            readLater = card.IsReadLater(),
            shared = card.IsShared(),
            tags = Copy(card.GetTags()),
            conceptTags = Copy(card.GetConceptTags()),
            relationships = CopyRelationships(card.GetRelationships()),
        };
    }

    /// <summary>
    /// Builds a card metadata record from a saved snapshot.
    /// </summary>
    /// <param name="saved">Saved snapshot.</param>
    /// <returns>Materialised artwork record.</returns>
    public static ArtworkRecord ToArtwork(CardSaveData saved)
    {
        if (saved == null) throw new ArgumentNullException(nameof(saved));
        // A missing value is restored as null rather than zero. Coordinates are restored only when
        // hasCoordinates is set, and a width or height of 0 or less becomes null. For example,
        // artWidthM 0 gives art_width_m null, and 1.5 stays 1.5.
        ArtworkRecord artwork = new ArtworkRecord
        {
            id = saved.cardId,
            scrap_id = saved.scrapId,
            title = saved.title,
            content = saved.content,
            screenshot_url = saved.screenshotUrl,
            created_at = saved.createdAt,
            published_at = saved.publishedAt,
            updated_at = saved.updatedAt,
            meta_summary = saved.metaSummary,
            type = saved.scrapType,
            content_type = saved.contentType,
            location = saved.location,
            latitude = saved.hasCoordinates ? saved.latitude : (double?)null,
            longitude = saved.hasCoordinates ? saved.longitude : (double?)null,
            art_width_m = saved.artWidthM > 0 ? saved.artWidthM : (double?)null,
            art_height_m = saved.artHeightM > 0 ? saved.artHeightM : (double?)null,
            acquisitionCostKnown = saved.acquisitionCostKnown && saved.acquisitionCost >= 0,
            acquisitionCost = saved.acquisitionCostKnown && saved.acquisitionCost >= 0 ? saved.acquisitionCost : 0,
            parcelStyle = saved.parcelStyle,
            parcelRemoved = saved.parcelRemoved,
            parcelBrokenSeals = saved.parcelBrokenSeals,
            artCuts = saved.artCuts != null ? new List<ArtCut>(saved.artCuts) : new List<ArtCut>(),
            relationships_raw = CopyRelationships(saved.relationships),
            shared = saved.shared,
            summary = saved.summary,
            source = saved.source,
            url = saved.href,
            tags = Copy(saved.tags),
            concept_tags = Copy(saved.conceptTags),
            metadata = new Metadata
            {
                screenshotUrl = saved.screenshotUrl,
                href = saved.href,
                toread = saved.readLater,
                shared = saved.shared,
                contentExtraction = new ContentExtractionMetadata
                {
                    byline = saved.author,
                    site_name = saved.siteName,
                },
            },
        };

        // A negative saved cost is treated as unknown, and the cost is then stored as 0. For
        // example, acquisitionCostKnown true with cost -1 becomes known false and cost 0.
        return artwork;
    }

    /// <summary>
    /// Applies saved visual presentation state to a loaded card.
    /// </summary>
    /// <param name="card">Card to update.</param>
    /// <param name="saved">Saved snapshot.</param>
    public static void ApplyPresentation(CardData card, CardSaveData saved)
    {
        if (card == null) throw new ArgumentNullException(nameof(card));
        if (saved == null) throw new ArgumentNullException(nameof(saved));
        // Only lock state, frame style and pin state are applied here; position, rotation and
        // scale are left to the caller.
        card.SetLocked(saved.isLocked);
        card.SetFrameStyle(saved.frameStyle);
        card.SetPinned(saved.isPinned);
    }

    private static List<string> Copy(List<string> values)
    {
        // A null list becomes an empty list, so snapshots and records never hold a null tag list.
        return values != null ? new List<string>(values) : new List<string>();
    }

    /// <summary>
    /// Produces a deep copy of a list of relationships.
    /// </summary>
    /// <param name="values">Source list.</param>
    /// <returns>Independent copy.</returns>
    private static List<ScrapRelationship> CopyRelationships(List<ScrapRelationship> values)
    {
        List<ScrapRelationship> copy = new List<ScrapRelationship>();
        if (values == null) return copy;
        foreach (ScrapRelationship relationship in values)
        {
            // Null entries are kept in place so the copy has the same count and order as the
            // source.
            copy.Add(relationship == null ? null : new ScrapRelationship
            {
                type = relationship.type,
                evidence = relationship.evidence,
                source = CopyNode(relationship.source),
                target = CopyNode(relationship.target),
            });
        }
        return copy;
    }

    /// <summary>
    /// Produces a copy of one relationship endpoint snapshot.
    /// </summary>
    /// <param name="value">Endpoint snapshot, or null when unavailable.</param>
    /// <returns>Endpoint copy, or null when the source endpoint was missing.</returns>
    private static ScrapRelationshipNode CopyNode(ScrapRelationshipNode value)
    {
        // Only name and type are copied, which is every field this mapper reads from an endpoint.
        return value == null ? null : new ScrapRelationshipNode { name = value.name, type = value.type };
    }
}
