/*
 * Fetches artwork records from Wikimedia Commons for a fixed roster of artists, then fills in
 * physical dimensions from structured data. Fetch picks artists with SelectArtists and starts one
 * FetchArtist task per artist at once. Each task pages through the artist's category with GetJson
 * and hands every page to WikimediaArtworkParser. The combined records are interleaved round-robin
 * and cut to the limit, and then AttachDimensions runs batched wbgetentities lookups on Commons
 * and, for files still lacking dimensions, on Wikidata. Request and parse failures are logged and
 * become null, so a failed artist or batch is skipped rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

// Pulls art from Wikimedia Commons: a hand-picked roster of public-domain artists, browsing each
// artist's Commons category and taking width/height from Commons' structured data, falling back
// to the Wikidata item the file represents.
public static class WikimediaArtSource
{
    /// <summary>
    /// Sent as the User-Agent header on every request that goes through GetJson, including the
    /// entity lookups against Wikidata.
    /// </summary>
    public const string UserAgent = "ArtWorld/0.1 (https://contact.example; artworld@contact.example) UnityWebRequest";

    /// <summary>
    /// MediaWiki API endpoint for Commons, used both for category paging and for the first hop of
    /// the entity lookups.
    /// </summary>
    const string ApiBase = "https://commons.wikimedia.org/w/api.php";

    /// <summary>
    /// Sent as both iiurlwidth and iiurlheight, so the returned thumbnail URL is bounded by this
    /// many pixels on each side.
    /// </summary>
    const int ThumbWidth = 2048;

    /// <summary>
    /// One roster entry: Category drives the Commons query, Source is matched against the caller's
    /// pick and used as log context, and the whole object is passed to the parser.
    /// </summary>
    public sealed class Artist
    {
        public string Source;                 // query source token
        public string FullName;               // display name
        public string Category;               // Commons category title
        public string Movement;
        public string Century;
        /// <summary>
        /// Every painter keeps this default; only the three photographer entries set "photograph".
        /// </summary>
        public string Medium = "painting";
        /// <summary>
        /// Left at 0 for every painter; only the photographer entries set a nonzero value.
        /// </summary>
        public float HousePrintLongSideM = 0;
    }

    /// <summary>
    /// Order matters: SelectArtists rotates through this array by index, and that order carries
    /// through to the family order Interleave uses. Source tokens are compared case-insensitively,
    /// so two entries must not share a token unless both should be picked together.
    /// </summary>
    public static readonly Artist[] Roster = new[]
    {
        new Artist { Source = "van gogh",   FullName = "Vincent van Gogh",         Category = "Google Art Project works by Vincent van Gogh",         Movement = "post-impressionism",  Century = "1800s" },
        new Artist { Source = "vermeer",    FullName = "Johannes Vermeer",         Category = "Google Art Project works by Johannes Vermeer",         Movement = "dutch golden age",    Century = "1600s" },
        new Artist { Source = "rembrandt",  FullName = "Rembrandt",                Category = "Google Art Project works by Rembrandt",                Movement = "dutch golden age",    Century = "1600s" },
        new Artist { Source = "monet",      FullName = "Claude Monet",             Category = "Google Art Project works by Claude Monet",             Movement = "impressionism",       Century = "1800s" },
        new Artist { Source = "degas",      FullName = "Edgar Degas",              Category = "Google Art Project works by Edgar Degas",              Movement = "impressionism",       Century = "1800s" },
        new Artist { Source = "botticelli", FullName = "Sandro Botticelli",        Category = "Google Art Project works by Sandro Botticelli",        Movement = "renaissance",         Century = "1400s" },
        new Artist { Source = "da vinci",   FullName = "Leonardo da Vinci",        Category = "Google Art Project works by Leonardo da Vinci",        Movement = "renaissance",         Century = "1500s" },
        new Artist { Source = "bruegel",    FullName = "Pieter Bruegel the Elder", Category = "Google Art Project works by Pieter Bruegel the Elder", Movement = "northern renaissance", Century = "1500s" },
        new Artist { Source = "bosch",      FullName = "Hieronymus Bosch",         Category = "Google Art Project works by Hieronymus Bosch",         Movement = "northern renaissance", Century = "1500s" },
        new Artist { Source = "turner",     FullName = "Joseph Mallord William Turner", Category = "Google Art Project works by Joseph Mallord William Turner", Movement = "romanticism", Century = "1800s" },
        new Artist { Source = "klimt",      FullName = "Gustav Klimt",             Category = "Google Art Project works by Gustav Klimt",             Movement = "symbolism",           Century = "1900s" },
        new Artist { Source = "hokusai",    FullName = "Katsushika Hokusai",       Category = "Google Art Project works by Katsushika Hokusai",       Movement = "ukiyo-e",             Century = "1800s" },
        new Artist { Source = "caravaggio", FullName = "Caravaggio",               Category = "Google Art Project works by Caravaggio",               Movement = "baroque",             Century = "1600s" },
        new Artist { Source = "raphael",    FullName = "Raphael",                  Category = "Google Art Project works by Raphael",                  Movement = "renaissance",         Century = "1500s" },
        new Artist { Source = "titian",     FullName = "Titian",                   Category = "Google Art Project works by Titian",                   Movement = "renaissance",         Century = "1500s" },
        new Artist { Source = "el greco",   FullName = "El Greco",                 Category = "Google Art Project works by El Greco",                 Movement = "mannerism",           Century = "1500s" },
        new Artist { Source = "velazquez",  FullName = "Diego Velázquez",          Category = "Google Art Project works by Diego Velázquez",          Movement = "baroque",             Century = "1600s" },
        new Artist { Source = "hals",       FullName = "Frans Hals",               Category = "Google Art Project works by Frans Hals",               Movement = "dutch golden age",    Century = "1600s" },
        new Artist { Source = "steen",      FullName = "Jan Steen",                Category = "Google Art Project works by Jan Steen",                Movement = "dutch golden age",    Century = "1600s" },
        new Artist { Source = "rubens",     FullName = "Peter Paul Rubens",        Category = "Google Art Project works by Peter Paul Rubens",        Movement = "baroque",             Century = "1600s" },
        new Artist { Source = "van dyck",   FullName = "Anthony van Dyck",         Category = "Google Art Project works by Anthony van Dyck",         Movement = "baroque",             Century = "1600s" },
        new Artist { Source = "gentileschi", FullName = "Artemisia Gentileschi",   Category = "Google Art Project works by Artemisia Gentileschi",   Movement = "baroque",             Century = "1600s" },
        new Artist { Source = "leyster",    FullName = "Judith Leyster",           Category = "Google Art Project works by Judith Leyster",           Movement = "dutch golden age",    Century = "1600s" },
        new Artist { Source = "canaletto",  FullName = "Canaletto",                Category = "Google Art Project works by Canaletto",                Movement = "veduta",              Century = "1700s" },
        new Artist { Source = "gainsborough", FullName = "Thomas Gainsborough",    Category = "Google Art Project works by Thomas Gainsborough",      Movement = "rococo",              Century = "1700s" },
        new Artist { Source = "fragonard",  FullName = "Jean-Honoré Fragonard",    Category = "Google Art Project works by Jean-Honoré Fragonard",    Movement = "rococo",              Century = "1700s" },
        new Artist { Source = "utamaro",    FullName = "Kitagawa Utamaro",         Category = "Google Art Project works by Kitagawa Utamaro",         Movement = "ukiyo-e",             Century = "1700s" },
        new Artist { Source = "david",      FullName = "Jacques-Louis David",      Category = "Google Art Project works by Jacques-Louis David",      Movement = "neoclassicism",       Century = "1700s" },
        new Artist { Source = "goya",       FullName = "Francisco Goya",           Category = "Google Art Project works by Francisco Goya",           Movement = "romanticism",         Century = "1800s" },
        new Artist { Source = "friedrich",  FullName = "Caspar David Friedrich",   Category = "Google Art Project works by Caspar David Friedrich",   Movement = "romanticism",         Century = "1800s" },
        new Artist { Source = "delacroix",  FullName = "Eugène Delacroix",         Category = "Google Art Project works by Eugène Delacroix",         Movement = "romanticism",         Century = "1800s" },
        new Artist { Source = "constable",  FullName = "John Constable",           Category = "Google Art Project works by John Constable",           Movement = "romanticism",         Century = "1800s" },
        new Artist { Source = "blake",      FullName = "William Blake",            Category = "Google Art Project works by William Blake",            Movement = "romanticism",         Century = "1800s" },
        new Artist { Source = "aivazovsky", FullName = "Ivan Aivazovsky",          Category = "Google Art Project works by Ivan Aivazovsky",          Movement = "romanticism",         Century = "1800s" },
        new Artist { Source = "courbet",    FullName = "Gustave Courbet",          Category = "Google Art Project works by Gustave Courbet",          Movement = "realism",             Century = "1800s" },
        new Artist { Source = "homer",      FullName = "Winslow Homer",            Category = "Google Art Project works by Winslow Homer",            Movement = "realism",             Century = "1800s" },
        new Artist { Source = "repin",      FullName = "Ilya Repin",               Category = "Google Art Project works by Ilya Repin",               Movement = "realism",             Century = "1800s" },
        new Artist { Source = "sargent",    FullName = "John Singer Sargent",      Category = "Google Art Project works by John Singer Sargent",      Movement = "realism",             Century = "1800s" },
        new Artist { Source = "whistler",   FullName = "James McNeill Whistler",   Category = "Google Art Project works by James McNeill Whistler",   Movement = "tonalism",            Century = "1800s" },
        new Artist { Source = "manet",      FullName = "Édouard Manet",            Category = "Google Art Project works by Édouard Manet",            Movement = "impressionism",       Century = "1800s" },
        new Artist { Source = "pissarro",   FullName = "Camille Pissarro",         Category = "Google Art Project works by Camille Pissarro",         Movement = "impressionism",       Century = "1800s" },
        new Artist { Source = "renoir",     FullName = "Pierre-Auguste Renoir",    Category = "Google Art Project works by Pierre-Auguste Renoir",    Movement = "impressionism",       Century = "1800s" },
        new Artist { Source = "cassatt",    FullName = "Mary Cassatt",             Category = "Google Art Project works by Mary Cassatt",             Movement = "impressionism",       Century = "1800s" },
        new Artist { Source = "morisot",    FullName = "Berthe Morisot",           Category = "Google Art Project works by Berthe Morisot",           Movement = "impressionism",       Century = "1800s" },
        new Artist { Source = "cezanne",    FullName = "Paul Cézanne",             Category = "Google Art Project works by Paul Cézanne",             Movement = "post-impressionism",  Century = "1800s" },
        new Artist { Source = "gauguin",    FullName = "Paul Gauguin",             Category = "Google Art Project works by Paul Gauguin",             Movement = "post-impressionism",  Century = "1800s" },
        new Artist { Source = "seurat",     FullName = "Georges Seurat",           Category = "Google Art Project works by Georges Seurat",           Movement = "post-impressionism",  Century = "1800s" },
        new Artist { Source = "lautrec",    FullName = "Henri de Toulouse-Lautrec", Category = "Google Art Project works by Henri de Toulouse-Lautrec", Movement = "post-impressionism",  Century = "1800s" },
        new Artist { Source = "rousseau",   FullName = "Henri Rousseau",           Category = "Google Art Project works by Henri Rousseau",           Movement = "naive",               Century = "1800s" },
        new Artist { Source = "hiroshige",  FullName = "Utagawa Hiroshige",        Category = "Google Art Project works by Utagawa Hiroshige",        Movement = "ukiyo-e",             Century = "1800s" },
        new Artist { Source = "durer",      FullName = "Albrecht Dürer",           Category = "Google Art Project works by Albrecht Dürer",           Movement = "northern renaissance",Century = "1500s" },
        new Artist { Source = "van eyck",   FullName = "Jan van Eyck",             Category = "Google Art Project works by Jan van Eyck",             Movement = "northern renaissance",Century = "1400s" },
        new Artist { Source = "piero",      FullName = "Piero della Francesca",    Category = "Google Art Project works by Piero della Francesca",    Movement = "renaissance",         Century = "1400s" },
        new Artist { Source = "munch",      FullName = "Edvard Munch",             Category = "Google Art Project works by Edvard Munch",             Movement = "symbolism",           Century = "1900s" },
        new Artist { Source = "schiele",    FullName = "Egon Schiele",             Category = "Google Art Project works by Egon Schiele",             Movement = "expressionism",       Century = "1900s" },
        new Artist { Source = "kandinsky",  FullName = "Wassily Kandinsky",        Category = "Google Art Project works by Wassily Kandinsky",        Movement = "abstract art",        Century = "1900s" },
        new Artist { Source = "klee",       FullName = "Paul Klee",                Category = "Google Art Project works by Paul Klee",                Movement = "modernism",           Century = "1900s" },
        new Artist { Source = "malevich",   FullName = "Kazimir Malevich",         Category = "Google Art Project works by Kazimir Malevich",         Movement = "suprematism",         Century = "1900s" },
        new Artist { Source = "franz marc", FullName = "Franz Marc",               Category = "Google Art Project works by Franz Marc",               Movement = "expressionism",       Century = "1900s" },
        new Artist { Source = "fabritius",  FullName = "Carel Fabritius",          Category = "Google Art Project works by Carel Fabritius",          Movement = "dutch golden age",    Century = "1600s" },
        // Photographers.
        new Artist { Source = "julia cameron",FullName = "Julia Margaret Cameron",    Category = "Google Art Project works by Julia Margaret Cameron",    Movement = "pictorial photography", Century = "1800s", Medium = "photograph", HousePrintLongSideM = 0.72f },
        new Artist { Source = "muybridge",  FullName = "Eadweard Muybridge",        Category = "Photographs by Eadweard Muybridge in the Wellcome Collection", Movement = "motion studies", Century = "1800s", Medium = "photograph", HousePrintLongSideM = 0.84f },
        new Artist { Source = "nadar",      FullName = "Nadar",                     Category = "Photographs by Nadar",                                  Movement = "early photography", Century = "1800s", Medium = "photograph", HousePrintLongSideM = 0.68f },
    };

    // Per-family failure is tolerated — a family that fails just mints no records.
    // Null result = every family failed.
    public static async Task<List<ArtworkRecord>> Fetch(int limit, string source = null)
    {
        // Empty when a named source matches no Source token; a broad pull of a large roster may
        // come back as a rotated slice.
        var selected = SelectArtists(source, limit);
        // An unmatched source yields an empty list, not null, so callers can tell "nothing asked
        // for" from "everything failed".
        if (selected.Count == 0) return new List<ArtworkRecord>();

        // Per-artist quota, clamped to 1..18: limit 40 over 14 artists gives ceil(2.86) = 3, a
        // single picked artist with limit 40 gets 18, and a limit of 0 or less still asks for 1.
        var quota = Mathf.Clamp(Mathf.CeilToInt((float)limit / selected.Count), 1, 18);
        var tasks = new List<Task<List<ArtworkRecord>>>();
        // Every task is started before any is awaited, so the artists' category requests run
        // concurrently.
        foreach (var artist in selected) tasks.Add(FetchArtist(artist, quota));

        var records = new List<ArtworkRecord>();
        var anySucceeded = false;
        // Awaiting in list order keeps each artist's records together and in selection order,
        // which Interleave then takes as its family order.
        foreach (var task in tasks)
        {
            var r = await task;
            // A null from FetchArtist means none of its pages arrived; an empty list still counts
            // as a success below.
            if (r == null) continue;        // family failed
            anySucceeded = true;
            records.AddRange(r);
        }
        // Null only when every selected artist failed outright, as promised above Fetch.
        if (!anySucceeded) return null;

        // Quota times artists can exceed the limit (3 × 14 = 42 for a limit of 40), so Interleave
        // also trims.
        var mixed = Interleave(records, limit);
        // Dimensions are filled into the record objects in place, after trimming, so only records
        // that are returned cost lookups.
        await AttachDimensions(mixed);
        return mixed;
    }

    // Paginates a family's category until we have the quota of keepers.
    // Returns null when no page came back, and an empty list when the pages came back but
    // held nothing keepable.
    static async Task<List<ArtworkRecord>> FetchArtist(Artist artist, int quota)
    {
        var records = new List<ArtworkRecord>();
        string cmcontinue = null;
        bool anyPage = false;
        // At most four pages of 50 files, so at most 200 category members are scanned per artist
        // even if few are kept.
        for (int page = 0; page < 4 && records.Count < quota; page++)
        {
            // The generator lists only files in the category; imageinfo adds URL, size and
            // extended metadata, and %7C is the escaped pipe that separates the iiprop values.
            var url = ApiBase + "?action=query&format=json"
                + "&generator=categorymembers"
                + "&gcmtitle=Category:" + UnityWebRequest.EscapeURL(artist.Category)
                + "&gcmtype=file&gcmlimit=50"
                + "&prop=imageinfo&iiprop=url%7Csize%7Cextmetadata"
                + "&iiurlwidth=" + ThumbWidth + "&iiurlheight=" + ThumbWidth
                + (cmcontinue == null ? "" : "&gcmcontinue=" + UnityWebRequest.EscapeURL(cmcontinue));

            // The artist's Source token labels any warning GetJson logs.
            var root = await GetJson(url, artist.Source);
            // A failed page ends paging, but records from earlier pages are still returned because
            // anyPage is already true.
            if (root == null) break;
            anyPage = true;
            // Passes how many keepers are still wanted so the parser can stop once the quota is
            // reached.
            records.AddRange(WikimediaArtworkParser.ParsePage(artist, root, quota - records.Count));

            // The API returns this continuation token only when more members remain, so its
            // absence means the last page was read.
            cmcontinue = (string)root["continue"]?["gcmcontinue"];
            if (cmcontinue == null) break;
        }
        return anyPage ? records : null;
    }

    /// <summary>
    /// Returns the parsed response body, or null after logging a warning with logContext when the
    /// request or the JSON parse fails.
    /// </summary>
    static async Task<JObject> GetJson(string url, string logContext)
    {
        using (var request = UnityWebRequest.Get(url))
        {
            request.SetRequestHeader("User-Agent", UserAgent);
            // Seconds before UnityWebRequest gives up; a timeout surfaces as a non-success result
            // below.
            request.timeout = 20;
            // Not awaited directly; the loop polls isDone and yields between checks so the calling
            // task does not block.
            request.SendWebRequest();
            while (!request.isDone) await Task.Yield();
            // Connection, HTTP-error and data-processing results all take this path and become
            // null.
            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"WikimediaArtSource: {logContext} request failed: {request.error}");
                return null;
            }
            // Malformed or non-object JSON throws here and is turned into null; the using block
            // disposes the request on every return path.
            try { return JObject.Parse(request.downloadHandler.text); }
            catch (Exception e)
            {
                Debug.LogWarning($"WikimediaArtSource: {logContext} parse failed: {e.Message}");
                return null;
            }
        }
    }

    // Width/height comes from two structured-data hops: the file's entity on Commons, and —
    // only for files whose entity has no dimensions — the Wikidata item the file links via P6243.
    static async Task AttachDimensions(List<ArtworkRecord> records)
    {
        // Maps record ids of the form "wm<digits>" to Commons MediaInfo ids, so "wm12345" becomes
        // "M12345"; other ids are skipped, and with duplicate ids the later record wins.
        var mids = new Dictionary<string, ArtworkRecord>();
        foreach (var r in records)
            if (r.id != null && r.id.StartsWith("wm")) mids["M" + r.id.Substring(2)] = r;

        var pendingQids = new Dictionary<string, ArtworkRecord>();
        // Each result is the "entities" object of one batch, keyed by entity id; failed batches
        // are already dropped.
        foreach (var entities in await FetchEntityBatches(ApiBase, new List<string>(mids.Keys)))
            foreach (var prop in entities.Properties())
            {
                // Skips any returned entity the map does not know, such as a redirect target id.
                if (!mids.TryGetValue(prop.Name, out var record)) continue;
                // Commons MediaInfo entities carry their data under "statements"; "claims" is read
                // when that is absent.
                var statements = prop.Value["statements"] as JObject ?? prop.Value["claims"] as JObject;
                // When the file's own entity yields dimensions, or it has no statements at all, no
                // Wikidata hop is queued for it.
                if (statements == null || WikimediaArtworkParser.TryReadDimensions(statements, record)) continue;
                var depicted = WikimediaArtworkParser.FirstItemId(statements, "P6243");
                // If two files point at the same item, only the later record is kept here and
                // receives the Wikidata dimensions.
                if (depicted != null) pendingQids[depicted] = record;
            }

        // Second hop, only for the queued items; an empty key list makes Batches yield nothing, so
        // no request is sent.
        foreach (var entities in await FetchEntityBatches("https://www.wikidata.org/w/api.php",
                                                          new List<string>(pendingQids.Keys)))
            foreach (var prop in entities.Properties())
            {
                if (!pendingQids.TryGetValue(prop.Name, out var record)) continue;
                // Wikidata items keep their statements under "claims"; records whose item has none
                // stay without dimensions.
                if (prop.Value["claims"] is JObject claims) WikimediaArtworkParser.TryReadDimensions(claims, record);
            }
    }

    /// <summary>
    /// Splits ids into batches of 50, starts every batch request before awaiting any, and returns
    /// the successful batches' entities in batch order.
    /// </summary>
    static async Task<List<JObject>> FetchEntityBatches(string apiBase, List<string> ids)
    {
        var tasks = new List<Task<JObject>>();
        foreach (var batch in Batches(ids, 50))
            tasks.Add(FetchEntities(apiBase, batch));
        var results = new List<JObject>();
        foreach (var task in tasks)
        {
            var entities = await task;
            // A failed batch is simply left out, so its records go without dimensions while the
            // rest proceed.
            if (entities != null) results.Add(entities);
        }
        return results;
    }

    /// <summary>
    /// Yields consecutive slices of at most size ids: 120 ids in batches of 50 give 50, 50 and 20.
    /// </summary>
    static IEnumerable<List<string>> Batches(List<string> ids, int size)
    {
        for (var start = 0; start < ids.Count; start += size)
            yield return ids.GetRange(start, Math.Min(size, ids.Count - start));
    }

    static async Task<JObject> FetchEntities(string apiBase, List<string> ids)
    {
        // The ids are joined with pipes and then URL-escaped; props=claims limits the response to
        // statements.
        var url = apiBase + "?action=wbgetentities&props=claims&format=json"
                        + "&ids=" + UnityWebRequest.EscapeURL(string.Join("|", ids));
        // Null when the request failed or the response has no "entities" object.
        return (await GetJson(url, "entity lookup"))?["entities"] as JObject;
    }

    // A source pick bypasses the per-pull rotation: the picked artist gets the whole quota.
    static List<Artist> SelectArtists(string source, int limit)
    {
        var selected = new List<Artist>();
        // An empty source or the word "wikimedia" (any case) means the whole roster.
        var broadSource = string.IsNullOrEmpty(source) || string.Equals(source, "wikimedia", StringComparison.OrdinalIgnoreCase);
        foreach (var artist in Roster)
            if (broadSource || string.Equals(artist.Source, source, StringComparison.OrdinalIgnoreCase))
                selected.Add(artist);
        // Rotation applies only to a broad pull of more than 20 artists whose limit allows fewer
        // than three works each; otherwise every matched artist is returned.
        if (broadSource && selected.Count > 20 && limit < selected.Count * 3)
        {
            // About three works per artist, held between 12 and 20 artists: a limit of 40 gives
            // ceil(13.3) = 14.
            var take = Mathf.Clamp(Mathf.CeilToInt(limit / 3f), 12, 20);
            // Start index taken from elapsed real time, so successive pulls land on different
            // slices; at 10 s it is 110 mod the roster size.
            var offset = Mathf.Abs((int)(Time.realtimeSinceStartup * 11f)) % selected.Count;
            var rotated = new List<Artist>();
            // The modulo wraps past the end of the roster, so a slice that starts near the end
            // continues from the beginning.
            for (var i = 0; i < take; i++) rotated.Add(selected[(offset + i) % selected.Count]);
            return rotated;
        }
        return selected;
    }

    // Round-robin one per family until the quota is met, so no family runs dry before the rest start.
    static List<ArtworkRecord> Interleave(List<ArtworkRecord> records, int limit)
    {
        // Records are grouped by their source value into queues, and families keep the order in
        // which they first appear.
        var byArtist = new Dictionary<string, Queue<ArtworkRecord>>();
        var order = new List<string>();
        foreach (var r in records)
        {
            if (!byArtist.TryGetValue(r.source, out var q)) { q = new Queue<ArtworkRecord>(); byArtist[r.source] = q; order.Add(r.source); }
            q.Enqueue(r);
        }
        var mixed = new List<ArtworkRecord>();
        // Each round takes one record from every non-empty queue: with A holding 3, B holding 1
        // and a limit of 4, the result is A, B, A, A.
        while (mixed.Count < limit)
        {
            var anyLeft = false;
            foreach (var a in order)
            {
                // Stops mid-round once the limit is reached, so earlier families in the order may
                // get one more record than later ones.
                if (mixed.Count >= limit) break;
                if (byArtist[a].Count == 0) continue;
                mixed.Add(byArtist[a].Dequeue());
                anyLeft = true;
            }
            // Ends early when every queue is empty, returning fewer than limit records; a limit of
            // 0 or less returns an empty list.
            if (!anyLeft) break;
        }
        return mixed;
    }
}
