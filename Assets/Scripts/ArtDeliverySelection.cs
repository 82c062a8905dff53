/*
 * Picks up to count catalog records in their given order, skipping nulls, blank ids, ids already
 * owned or already picked, and works that fail the first-gallery size check.
 */
using System;
using System.Collections.Generic;

public static class ArtDeliverySelection {
  public static List<ArtworkRecord> Select(
    IEnumerable<ArtworkRecord> orderedCatalog, IEnumerable<string> ownedIds,
    int count) {
    List<ArtworkRecord> result = new();
    if (orderedCatalog == null || count <= 0) return result;
    HashSet<string> seen =
      ownedIds == null ? new HashSet<string>(StringComparer.Ordinal)
                      : new HashSet<string>(ownedIds, StringComparer.Ordinal);
    foreach (ArtworkRecord record in orderedCatalog) {
      if (record == null || string.IsNullOrWhiteSpace(record.id) ||
          seen.Contains(record.id) || !ArtDeliverySizing.FitsFirstGallery(record)) {
        continue;
      }
      // Recording the id stops a duplicate catalog entry from being chosen twice.
      seen.Add(record.id);
      result.Add(record);
      if (result.Count >= count) break;
    }
    return result;
  }
}
