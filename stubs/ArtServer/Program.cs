// Stand-in for the outside services the game calls: this local server replaces the Wikimedia Commons API
// (category members with imageinfo, wbgetentities for MediaInfo M-ids), the Wikidata API (wbgetentities for
// Q-ids), the Wikimedia image host (originals and thumbnails, as blank placeholder PNGs of the real pixel size)
// and the playtest update manifest. Every answer is computed from the request and artdata.json (re-read when
// it changes). It listens on 127.0.0.1 only; the game reaches it through DORSATOR_HOST_MAP.
//   dotnet run --project stubs/ArtServer -- [--port N] [--data FILE] [--parent PID] [--log]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ArtServer
{
    public static class Program
    {
        /// <summary>The hosts the game names, all served here.</summary>
        public static readonly string[] Hosts =
            { "commons.wikimedia.org", "www.wikidata.org", "upload.wikimedia.org", "thumb.wikimedia.org", "playtest.example.com" };

        public static int Main(string[] args)
        {
            int port = 0, parent = 0;
            bool log = false;
            string data = Path.Combine(AppContext.BaseDirectory, "artdata.json");
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": port = int.Parse(next, CultureInfo.InvariantCulture); i++; break;
                    case "--data": data = Path.GetFullPath(next); i++; break;
                    case "--parent": parent = int.Parse(next, CultureInfo.InvariantCulture); i++; break;
                    case "--log": log = true; break;
                    default: Console.Error.WriteLine("usage: ArtServer [--port N] [--data FILE] [--parent PID] [--log]"); return 2;
                }
            }
            var server = new Server(new Catalog(data), log);
            port = server.Start(port);
            Console.WriteLine("ArtServer listening on http://127.0.0.1:" + port + " (port " + port + ")");
            Console.WriteLine("DORSATOR_HOST_MAP=" + string.Join(",", Hosts.Select(h => h + "=http://127.0.0.1:" + port)));
            Console.Out.Flush();
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
            // A server started by a test goes away with the test host, even when the host is killed.
            if (parent > 0)
                new Thread(() =>
                {
                    while (!stop.IsSet)
                    {
                        try { using var p = Process.GetProcessById(parent); if (p.HasExited) break; }
                        catch (ArgumentException) { break; }
                        Thread.Sleep(500);
                    }
                    stop.Set();
                }) { IsBackground = true }.Start();
            stop.Wait();
            server.Stop();
            return 0;
        }
    }

    /// <summary>One file of a category (a work, a detail of a work, or any other file).</summary>
    sealed class CommonsFile
    {
        public string Name, Category, Artist, Title, Date, License, Item;
        public long PageId;
        public int Width, Height;
        public Size Size;
        /// <summary>Name with underscores, as in URLs and the hash path.</summary>
        public string Key => Name.Replace(' ', '_');
        public string HashPath { get { string h = Md5(Key); return h.Substring(0, 1) + "/" + h.Substring(0, 2); } }
        static string Md5(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));
    }

    sealed class Size { public double? Height, Width; public string Unit; }

    /// <summary>artdata.json, read again whenever the file changes.</summary>
    sealed class Catalog
    {
        public static readonly Dictionary<string, string> UnitItems = new()
        { ["cm"] = "Q174728", ["mm"] = "Q174789", ["m"] = "Q11573", ["in"] = "Q218593", ["ft"] = "Q3710" };

        readonly string path;
        DateTime stamp;
        public Dictionary<string, List<CommonsFile>> Categories { get; private set; }
        public Dictionary<string, CommonsFile> FilesByKey { get; private set; }
        public Dictionary<long, CommonsFile> FilesByPageId { get; private set; }
        public Dictionary<string, Size> Items { get; private set; }
        public JsonArray Releases { get; private set; }

        public Catalog(string path) { this.path = path; Refresh(); }

        public Catalog Refresh()
        {
            lock (this)
            {
                DateTime now = File.GetLastWriteTimeUtc(path);
                if (now == stamp && Categories != null) return this;
                var root = JsonNode.Parse(File.ReadAllText(path)).AsObject();
                var categories = new Dictionary<string, List<CommonsFile>>(StringComparer.Ordinal);
                var byKey = new Dictionary<string, CommonsFile>(StringComparer.Ordinal);
                var byId = new Dictionary<long, CommonsFile>();
                foreach (var c in root["categories"].AsArray())
                {
                    string category = (string)c["title"], artist = (string)c["artist"];
                    var files = new List<CommonsFile>();
                    foreach (var f in c["files"].AsArray())
                    {
                        var file = new CommonsFile
                        {
                            Name = (string)f["name"], PageId = (long)f["pageid"], Width = (int)f["width"], Height = (int)f["height"],
                            Category = category, Artist = artist, Title = (string)f["title"], Date = (string)f["date"],
                            License = (string)f["license"] ?? "Public domain", Item = (string)f["item"], Size = ReadSize(f["size"]),
                        };
                        files.Add(file);
                        // Detail files of a work: half its pixel size, no title, no structured data.
                        int details = (int?)f["details"] ?? 0;
                        string stem = Path.GetFileNameWithoutExtension(file.Name), ext = Path.GetExtension(file.Name);
                        for (int k = 1; k <= details; k++)
                            files.Add(new CommonsFile
                            {
                                Name = stem + " (detail " + k + ")" + ext, PageId = file.PageId * 10 + k,
                                Width = file.Width / 2, Height = file.Height / 2, Category = category, Artist = artist,
                                Date = file.Date, License = file.License,
                            });
                    }
                    foreach (var file in files) { byKey[file.Key] = file; byId[file.PageId] = file; }
                    // Category members come in sort-key order (the title, upper-cased), then page id.
                    files.Sort((a, b) => Compare(SortKey(a), a.PageId, SortKey(b), b.PageId));
                    categories[Normalize(category)] = files;
                }
                var items = new Dictionary<string, Size>(StringComparer.Ordinal);
                foreach (var item in root["items"]?.AsObject() ?? new JsonObject()) items[item.Key] = ReadSize(item.Value?["size"]);
                Categories = categories; FilesByKey = byKey; FilesByPageId = byId; Items = items;
                Releases = root["releases"]?.DeepClone().AsArray() ?? new JsonArray();
                stamp = now;
                return this;
            }
        }

        static Size ReadSize(JsonNode n) => n == null ? null
            : new Size { Height = (double?)n["height"], Width = (double?)n["width"], Unit = (string)n["unit"] };

        /// <summary>A page title as MediaWiki keeps it: underscores are spaces, the first letter upper case.</summary>
        public static string Normalize(string title)
        {
            title = (title ?? "").Replace('_', ' ').Trim();
            return title.Length == 0 ? title : char.ToUpperInvariant(title[0]) + title.Substring(1);
        }

        public static string SortKey(CommonsFile f) => f.Name.ToUpperInvariant();

        public static int Compare(string keyA, long idA, string keyB, long idB)
        {
            int c = string.CompareOrdinal(keyA, keyB);
            return c != 0 ? c : idA.CompareTo(idB);
        }
    }

    sealed class Server
    {
        const string Commons = "https://commons.wikimedia.org", Upload = "https://upload.wikimedia.org";
        static readonly Regex ThumbName = new(@"^(?:lossy-)?(?:page\d+-)?(?<width>\d+)px-");
        static readonly Regex MId = new(@"^M[1-9]\d*$"), QId = new(@"^Q[1-9]\d*$");
        readonly Catalog catalog;
        readonly bool log;
        HttpListener listener;

        public Server(Catalog catalog, bool log) { this.catalog = catalog; this.log = log; }

        /// <summary>Listens on 127.0.0.1:port (a free port when 0) and returns the port.</summary>
        public int Start(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                int chosen = port;
                if (chosen == 0)
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    chosen = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                }
                listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + chosen + "/");
                try { listener.Start(); }
                catch (HttpListenerException) when (port == 0 && attempt < 20) { continue; }
                _ = Task.Run(Loop);
                return chosen;
            }
        }

        public void Stop() { try { listener.Close(); } catch (ObjectDisposedException) { } }

        async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { if (!listener.IsListening) return; continue; }
                _ = Task.Run(() => Handle(context));
            }
        }

        sealed class Reply
        {
            public int Status = 200;
            public string Type = "application/json; charset=utf-8";
            public byte[] Body;
            static readonly JsonSerializerOptions Plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            public static Reply Json(JsonNode node) => new() { Body = Encoding.UTF8.GetBytes(node.ToJsonString(Plain)) };
            public static Reply Text(int status, string text) =>
                new() { Status = status, Type = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text) };
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string raw = request.RawUrl ?? "/";
            int q = raw.IndexOf('?');
            string path = q < 0 ? raw : raw.Substring(0, q), query = q < 0 ? "" : raw.Substring(q + 1);
            // The stand-in's web layer sends the game's host along; without it the request came straight here.
            string host = (request.Headers["X-Forwarded-Host"] ?? "").Split(':')[0].ToLowerInvariant();
            Reply reply;
            try { reply = Route(host, path, Query(query), request.Headers["User-Agent"], request.HttpMethod); }
            catch (Exception e) { reply = Reply.Text(500, "Internal error: " + e.Message); }
            if (log) Console.WriteLine(request.HttpMethod + " " + (host.Length > 0 ? host : "-") + " " + raw + " -> " + reply.Status);
            try
            {
                var response = context.Response;
                response.StatusCode = reply.Status;
                response.ContentType = reply.Type;
                response.ContentLength64 = reply.Body.Length;
                if (request.HttpMethod != "HEAD") response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                response.Close();
            }
            catch (Exception) { /* the client went away */ }
        }

        static Dictionary<string, string> Query(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string key = WebUtility.UrlDecode(eq < 0 ? part : part.Substring(0, eq));
                result[key] = eq < 0 ? "" : WebUtility.UrlDecode(part.Substring(eq + 1));
            }
            return result;
        }

        static bool HostIs(string host, params string[] allowed) => host.Length == 0 || allowed.Contains(host);

        Reply Route(string host, string path, Dictionary<string, string> query, string userAgent, string method)
        {
            // Only GET and HEAD are answered here. The MediaWiki API also accepts POST, which this
            // stub turns away with 405.
            if (method != "GET" && method != "HEAD") return Reply.Text(405, "Method not allowed");
            var data = catalog.Refresh();
            if (path == "/updates/manifest.json" && HostIs(host, "playtest.example.com"))
                return Reply.Json(new JsonObject { ["schemaVersion"] = 1, ["releases"] = data.Releases.DeepClone() });
            bool api = path == "/w/api.php" && HostIs(host, "commons.wikimedia.org", "www.wikidata.org");
            bool image = path.StartsWith("/wikipedia/commons/", StringComparison.Ordinal) &&
                         HostIs(host, "upload.wikimedia.org", "thumb.wikimedia.org");
            if (!api && !image) return Reply.Text(404, "Not found: " + path);
            // The Wikimedia sites refuse clients that do not name themselves.
            if (string.IsNullOrWhiteSpace(userAgent))
                return Reply.Text(403, "Please set a user-agent and respect our robot policy.");
            if (image) return Image(data, path);
            bool wikidata = host == "www.wikidata.org";
            query.TryGetValue("action", out string action);
            // Any format other than json is refused here, while the real API also serves other
            // formats such as xml and php.
            if (query.TryGetValue("format", out string format) && format != "json")
                return ApiError("badvalue", "Only format=json is served here.");
            // Only action=query with the categorymembers generator and action=wbgetentities are
            // served here. The real API offers many other actions and generators, which this stub
            // answers with a badvalue error.
            if (action == "query") return wikidata ? ApiError("badvalue", "No categories on this wiki.") : CategoryMembers(data, query);
            if (action == "wbgetentities") return Entities(data, query, wikidata);
            return ApiError("badvalue", "Unrecognized value for parameter \"action\": " + action + ".");
        }

        static Reply ApiError(string code, string info) =>
            Reply.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["info"] = info } });

        // action=query&generator=categorymembers&gcmtitle=Category:...&prop=imageinfo&iiprop=...
        Reply CategoryMembers(Catalog data, Dictionary<string, string> query)
        {
            if (!query.TryGetValue("generator", out string generator) || generator != "categorymembers")
                return ApiError("badvalue", "Only generator=categorymembers is served here.");
            if (!query.TryGetValue("gcmtitle", out string title) || !title.StartsWith("Category:", StringComparison.Ordinal))
                return ApiError("invalidcategory", "The category name you entered is not valid.");
            int limit = 10;
            if (query.TryGetValue("gcmlimit", out string l))
                limit = l == "max" ? 500 : Math.Clamp(int.Parse(l, CultureInfo.InvariantCulture), 1, 500);
            data.Categories.TryGetValue(Catalog.Normalize(title.Substring(9)), out var members);
            members ??= new List<CommonsFile>();
            if (query.TryGetValue("gcmtype", out string types) && !types.Split('|').Contains("file")) members = new List<CommonsFile>();
            int start = 0;
            if (query.TryGetValue("gcmcontinue", out string token))
            {
                // The token names the first member of the next page: "file|<hex of its sort key>|<page id>".
                string[] parts = token.Split('|');
                if (parts.Length != 3 || !long.TryParse(parts[2], out long fromId))
                    return ApiError("badcontinue", "Invalid continue param. You should pass the original value returned by the previous query.");
                string fromKey = Encoding.UTF8.GetString(Convert.FromHexString(parts[1]));
                start = members.FindIndex(m => Catalog.Compare(Catalog.SortKey(m), m.PageId, fromKey, fromId) >= 0);
                if (start < 0) start = members.Count;
            }
            var page = members.Skip(start).Take(limit).ToList();
            var root = new JsonObject();
            if (start + page.Count < members.Count)
            {
                var next = members[start + page.Count];
                root["continue"] = new JsonObject
                {
                    ["gcmcontinue"] = "file|" + Convert.ToHexString(Encoding.UTF8.GetBytes(Catalog.SortKey(next))) + "|" + next.PageId,
                    ["continue"] = "gcmcontinue||",
                };
            }
            else root["batchcomplete"] = "";
            if (page.Count == 0) return Reply.Json(root);
            var props = query.TryGetValue("prop", out string p) ? p.Split('|') : Array.Empty<string>();
            var pages = new JsonObject();
            // The API lists generated pages by page id, not in category order.
            foreach (var file in page.OrderBy(f => f.PageId))
            {
                var entry = new JsonObject { ["pageid"] = file.PageId, ["ns"] = 6, ["title"] = "File:" + file.Name, ["imagerepository"] = "local" };
                if (props.Contains("imageinfo")) entry["imageinfo"] = new JsonArray(ImageInfo(file, query));
                pages[file.PageId.ToString(CultureInfo.InvariantCulture)] = entry;
            }
            root["query"] = new JsonObject { ["pages"] = pages };
            return Reply.Json(root);
        }

        static JsonObject ImageInfo(CommonsFile file, Dictionary<string, string> query)
        {
            // This stub never writes the default iiprop values, timestamp and user, so a request
            // without iiprop gets an empty imageinfo object. Commons returns the upload time and
            // the uploader instead.
            var iiprop = (query.TryGetValue("iiprop", out string v) ? v : "timestamp|user").Split('|');
            var info = new JsonObject();
            if (iiprop.Contains("size")) { info["width"] = file.Width; info["height"] = file.Height; }
            if (iiprop.Contains("url"))
            {
                int boxW = query.TryGetValue("iiurlwidth", out string w) ? int.Parse(w, CultureInfo.InvariantCulture) : 0;
                int boxH = query.TryGetValue("iiurlheight", out string h) ? int.Parse(h, CultureInfo.InvariantCulture) : 0;
                if (boxW > 0 || boxH > 0)
                {
                    // The thumbnail fits the asked box; an image already inside it is given as is.
                    double scale = Math.Min(boxW > 0 ? (double)boxW / file.Width : double.MaxValue,
                                            boxH > 0 ? (double)boxH / file.Height : double.MaxValue);
                    // Files that must be rendered (TIFF, PDF, SVG) always get a thumbnail, at most the native size.
                    string ext = Path.GetExtension(file.Name).ToLowerInvariant();
                    bool render = ext is ".tif" or ".tiff" or ".pdf" or ".svg";
                    if (scale >= 1 && !render)
                    {
                        info["thumburl"] = OriginalUrl(file); info["thumbwidth"] = file.Width; info["thumbheight"] = file.Height;
                    }
                    else
                    {
                        int tw = Math.Max(1, (int)Math.Round(file.Width * Math.Min(1, scale)));
                        info["thumburl"] = ThumbUrl(file, tw); info["thumbwidth"] = tw; info["thumbheight"] = ThumbHeight(file, tw);
                    }
                }
                info["url"] = OriginalUrl(file);
                info["descriptionurl"] = Commons + "/wiki/File:" + Escape(file.Key);
                info["descriptionshorturl"] = Commons + "/w/index.php?curid=" + file.PageId;
            }
            if (iiprop.Contains("extmetadata"))
            {
                var meta = new JsonObject();
                // Only ObjectName, DateTimeOriginal, Artist and LicenseShortName are filled here.
                // Commons extmetadata carries many more fields, such as ImageDescription, Credit
                // and UsageTerms.
                void Add(string key, string value) { if (!string.IsNullOrEmpty(value)) meta[key] = new JsonObject { ["value"] = value, ["source"] = "commons-desc-page" }; }
                Add("ObjectName", file.Title);
                var year = Regex.Match(file.Date ?? "", @"\b\d{4}\b");
                Add("DateTimeOriginal", file.Date == null ? null
                    : year.Success ? file.Date + "\ndate QS:P571,+" + year.Value + "-00-00T00:00:00Z/9" : file.Date);
                Add("Artist", "<a href=\"" + Commons + "/wiki/Category:" + Escape(file.Artist.Replace(' ', '_')) + "\">" + WebUtility.HtmlEncode(file.Artist) + "</a>");
                Add("LicenseShortName", file.License);
                info["extmetadata"] = meta;
            }
            return info;
        }

        /// <summary>Thumbnail file names: "1280px-X.jpg"; paged and TIFF files get a JPEG of page 1.</summary>
        static string ThumbFile(CommonsFile file, int width)
        {
            string ext = Path.GetExtension(file.Name).ToLowerInvariant();
            if (ext == ".tif" || ext == ".tiff") return "lossy-page1-" + width + "px-" + file.Key + ".jpg";
            if (ext == ".pdf") return "page1-" + width + "px-" + file.Key + ".jpg";
            if (ext == ".svg") return width + "px-" + file.Key + ".png";
            return width + "px-" + file.Key;
        }

        static string ThumbUrl(CommonsFile f, int width) =>
            Upload + "/wikipedia/commons/thumb/" + f.HashPath + "/" + Escape(f.Key) + "/" + Escape(ThumbFile(f, width));
        static string OriginalUrl(CommonsFile f) => Upload + "/wikipedia/commons/" + f.HashPath + "/" + Escape(f.Key);
        static int ThumbHeight(CommonsFile f, int width) => Math.Max(1, (int)Math.Round((double)f.Height * width / f.Width));

        /// <summary>Percent-encoding of a file name as MediaWiki writes it in URLs.</summary>
        static string Escape(string name)
        {
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                char c = (char)b;
                if (b < 128 && (char.IsLetterOrDigit(c) || "-_.~()!*,;:@$'".IndexOf(c) >= 0)) sb.Append(c);
                else sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        // action=wbgetentities&ids=M1|M2 (Commons MediaInfo) or Q1|Q2 (Wikidata items)
        Reply Entities(Catalog data, Dictionary<string, string> query, bool wikidata)
        {
            if (!query.TryGetValue("ids", out string list) || list.Length == 0)
                return ApiError("param-missing", "Either provide the Item \"ids\" or pairs of \"sites\" and \"titles\" for corresponding pages.");
            var ids = list.Split('|');
            if (ids.Length > 50) return ApiError("toomanyvalues", "Too many values supplied for parameter \"ids\". The limit is 50.");
            string props = query.TryGetValue("props", out string pr) ? pr : "info|sitelinks|aliases|labels|descriptions|claims|datatype";
            bool claims = props.Split('|').Contains("claims");
            var entities = new JsonObject();
            foreach (string id in ids)
            {
                if (!(wikidata ? QId : MId).IsMatch(id))
                    return ApiError("no-such-entity", "Could not find an entity with the ID \"" + id + "\".");
                if (entities.ContainsKey(id)) continue;
                Size size = null; string item = null; bool found;
                if (wikidata) found = data.Items.TryGetValue(id, out size);
                else
                {
                    found = data.FilesByPageId.TryGetValue(long.Parse(id.Substring(1), CultureInfo.InvariantCulture), out var file);
                    if (found) { size = file.Size; item = file.Item; }
                }
                if (!found) { entities[id] = new JsonObject { ["id"] = id, ["missing"] = "" }; continue; }
                var statements = new JsonObject();
                if (size?.Height != null) statements["P2048"] = Quantity(id, "P2048", size.Height.Value, size.Unit);
                if (size?.Width != null) statements["P2049"] = Quantity(id, "P2049", size.Width.Value, size.Unit);
                if (item != null) statements["P6243"] = Claim(id, "P6243", "wikibase-entityid", "wikibase-item", new JsonObject
                    { ["entity-type"] = "item", ["numeric-id"] = long.Parse(item.Substring(1), CultureInfo.InvariantCulture), ["id"] = item });
                var entity = new JsonObject { ["type"] = wikidata ? "item" : "mediainfo", ["id"] = id };
                // Commons calls them statements, Wikidata claims; an empty set comes out as [] (as the API writes it).
                if (claims) entity[wikidata ? "claims" : "statements"] = statements.Count == 0 ? new JsonArray() : statements;
                entities[id] = entity;
            }
            return Reply.Json(new JsonObject { ["entities"] = entities, ["success"] = 1 });
        }

        static JsonArray Quantity(string subject, string property, double amount, string unit)
        {
            string unitUri = unit != null && Catalog.UnitItems.TryGetValue(unit, out string q) ? "http://www.wikidata.org/entity/" + q : "1";
            return Claim(subject, property, "quantity", "quantity", new JsonObject
            {
                ["amount"] = (amount >= 0 ? "+" : "") + amount.ToString("0.###", CultureInfo.InvariantCulture),
                ["unit"] = unitUri,
            });
        }

        /// <summary>
        /// Each call makes a fresh GUID, so the same statement gets a new id on every request,
        /// unlike Wikibase, where a statement keeps its id.
        /// </summary>
        static JsonArray Claim(string subject, string property, string valueType, string dataType, JsonObject value) =>
            new JsonArray(new JsonObject
            {
                ["mainsnak"] = new JsonObject
                {
                    ["snaktype"] = "value", ["property"] = property,
                    ["datavalue"] = new JsonObject { ["value"] = value, ["type"] = valueType },
                    ["datatype"] = dataType,
                },
                ["type"] = "statement",
                ["id"] = subject + "$" + Guid.NewGuid().ToString("D").ToUpperInvariant(),
                ["rank"] = "normal",
            });

        // /wikipedia/commons/a/ab/Name.jpg (original) and /wikipedia/commons/thumb/a/ab/Name.jpg/1280px-Name.jpg
        static Reply Image(Catalog data, string path)
        {
            string[] parts = path.Split('/').Select(Uri.UnescapeDataString).ToArray();
            bool thumb = parts.Length == 8 && parts[3] == "thumb";
            if (!thumb && parts.Length != 6) return Reply.Text(404, "Not found");
            int at = thumb ? 4 : 3;
            if (!data.FilesByKey.TryGetValue(parts[at + 2], out var file) || file.HashPath != parts[at] + "/" + parts[at + 1])
                return Reply.Text(404, "File not found: " + parts[at + 2]);
            // Originals and thumbnails alike come back as a one-colour PNG of the right pixel
            // size, whatever the file's own format. The image host sends the actual picture, in
            // the file's format for originals.
            if (!thumb) return Png(file.Width, file.Height, file.Key);
            var match = ThumbName.Match(parts[7]);
            if (!match.Success || !int.TryParse(match.Groups["width"].Value, out int width) || width <= 0 ||
                ThumbFile(file, width) != parts[7])
                return Reply.Text(404, "Invalid thumbnail name: " + parts[7]);
            // The image host scales down only.
            if (width > file.Width)
                return Reply.Text(400, "Error generating thumbnail: Image was not scaled, is the requested width bigger than the source?");
            return Png(width, ThumbHeight(file, width), file.Key);
        }

        static Reply Png(int width, int height, string seed) =>
            new() { Type = "image/png", Body = Placeholder.Blank(width, height, seed) };
    }

    /// <summary>A blank PNG (one muted colour, picked from the file name) of the asked size.</summary>
    static class Placeholder
    {
        static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        public static byte[] Blank(int width, int height, string seed)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(seed));
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + 3 * width];
                for (int x = 0; x < width; x++) { row[1 + 3 * x] = (byte)(90 + hash[0] % 80); row[2 + 3 * x] = (byte)(80 + hash[1] % 80); row[3 + 3 * x] = (byte)(70 + hash[2] % 80); }
                z.Write(row);
                // Every later row repeats the first: filter "Up" with zero differences.
                Array.Clear(row); row[0] = 2;
                for (int y = 1; y < height; y++) z.Write(row);
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, (uint)width); BigEndian(header, 4, (uint)height);
            header[8] = 8; header[9] = 2; // 8-bit RGB
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", pixels.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] body)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)body.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head);
            s.Write(body);
            uint c = 0xFFFFFFFFu;
            foreach (byte b in head.AsSpan(4).ToArray().Concat(body)) c = Crc[(c ^ b) & 0xFF] ^ (c >> 8);
            var crc = new byte[4];
            BigEndian(crc, 0, c ^ 0xFFFFFFFFu);
            s.Write(crc);
        }

        static void BigEndian(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
    }
}
