/*
 * Lazily loads two small JSON documents, config.json and build.json under
 * StreamingAssets/Playtest, the first time any public property is read, and validates each one
 * strictly. Load reads a file under a size cap with strict UTF-8 decoding, ParseObject rejects
 * duplicate keys and trailing content, and Reload then checks the schema version, the required
 * string fields and each field's format. A document that fails any check is marked Invalid and its
 * default values stay in place. The two documents are judged independently, and all results live
 * in static fields that Reset marks stale at the start of a session.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

[Serializable]
public sealed class PlaytestEndpoints
{
    /// <summary>
    /// This field stays at its default; Reload only requires that the document itself declares
    /// version 1.
    /// </summary>
    public int schemaVersion = 1;
    /// <summary>
    /// An empty URL means the endpoint is not configured: Reload accepts it, but FeedbackConfigured
    /// treats an empty feedback URL as unusable.
    /// </summary>
    public string feedbackUrl = "";
    public string releasePageUrl = "";
    public string updateManifestUrl = "";
}

[Serializable]
public sealed class PlaytestBuildInfo
{
    public int schemaVersion = 1;
    /// <summary>
    /// These defaults remain in effect whenever build.json is missing or invalid, except that
    /// Reload replaces "auto" with the running platform.
    /// </summary>
    public string version = "0.1.0";
    public string channel = "beta";
    public string buildId = "development";
    public string platform = "auto";
    public string builtUtc = "";
}

/// <summary>
/// Loads release-owned playtest configuration from validated StreamingAssets JSON.
/// </summary>
public static class PlaytestConfig
{
    /// <summary>
    /// Caps each document at 8 KiB; Load also treats an empty file as Invalid.
    /// </summary>
    private const int MaxLocalBytes = 8 * 1024;
    /// <summary>
    /// Ensure checks this flag, so the first property read triggers Reload and later reads reuse
    /// the cached results.
    /// </summary>
    private static bool loaded;
    private static PlaytestEndpoints endpoints;
    private static PlaytestBuildInfo build;
    private static PlaytestConfigState configState;
    private static PlaytestConfigState buildState;

    /// <summary>
    /// Release endpoints read from StreamingAssets.
    /// </summary>
    public static PlaytestEndpoints Current
    {
        get { Ensure(); return endpoints; }
    }

    /// <summary>
    /// Build metadata read from StreamingAssets.
    /// </summary>
    public static PlaytestBuildInfo Build
    {
        get { Ensure(); return build; }
    }

    /// <summary>
    /// State of the release endpoint document.
    /// </summary>
    public static PlaytestConfigState ConfigState
    {
        get { Ensure(); return configState; }
    }

    /// <summary>
    /// State of the build metadata document.
    /// </summary>
    public static PlaytestConfigState BuildState
    {
        get { Ensure(); return buildState; }
    }

    /// <summary>
    /// True only when the exact validated release feedback endpoint is usable.
    /// </summary>
    public static bool FeedbackConfigured => ConfigState == PlaytestConfigState.Ready && IsSafeHttpsUrl(Current.feedbackUrl);

    /// <summary>
    /// Current runtime platform in the manifest vocabulary.
    /// </summary>
    public static string CurrentPlatform
    {
        get
        {
            // Editor platforms map to the same names as players, so in the Editor, build.json must
            // name the host operating system.
            if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor) return "windows-x64";
            if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor) return "macos";
            if (Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.LinuxEditor) return "linux-x64";
            return "unsupported";
        }
    }

    /// <summary>
    /// Runs before the first scene loads, so statics kept from an earlier play session, such as
    /// when domain reload is disabled, are read again on next access.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        loaded = false;
        endpoints = null;
        build = null;
    }

    private static void Ensure()
    {
        if (!loaded) Reload();
    }

    /// <summary>
    /// Reloads endpoints and build metadata. Missing or invalid documents leave the default values in place.
    /// </summary>
    public static void Reload()
    {
        // Defaults are installed first so that a Missing or Invalid document leaves exactly these
        // values.
        endpoints = new PlaytestEndpoints();
        build = new PlaytestBuildInfo { platform = CurrentPlatform };
        configState = Load("config.json", out JObject configElement);
        if (configState == PlaytestConfigState.Ready)
        {
            try
            {
                RequireSchema(configElement);
                var parsed = new PlaytestEndpoints
                {
                    feedbackUrl = Text(configElement, "feedbackUrl"),
                    releasePageUrl = Text(configElement, "releasePageUrl"),
                    updateManifestUrl = Text(configElement, "updateManifestUrl")
                };
                // Empty URLs pass, but a single non-empty URL failing IsSafeHttpsUrl rejects the
                // whole document, leaving every endpoint empty.
                foreach (string candidate in new[] { parsed.feedbackUrl, parsed.releasePageUrl, parsed.updateManifestUrl })
                    if (candidate.Length > 0 && !IsSafeHttpsUrl(candidate)) throw new FormatException();
                // Assigned only after every check passes, so a partly valid document is never
                // exposed.
                endpoints = parsed;
            }
            catch (Exception exception) when (InvalidData(exception))
            {
                // Only exception types listed in InvalidData are absorbed here; any other
                // exception leaves Reload before loaded is set, so the next access retries.
                configState = PlaytestConfigState.Invalid;
            }
        }

        // build.json is judged separately, so an invalid config.json does not affect the build
        // metadata.
        buildState = Load("build.json", out JObject buildElement);
        if (buildState == PlaytestConfigState.Ready)
        {
            try
            {
                RequireSchema(buildElement);
                var parsed = new PlaytestBuildInfo
                {
                    version = Text(buildElement, "version"),
                    channel = Text(buildElement, "channel"),
                    buildId = Text(buildElement, "buildId"),
                    platform = Text(buildElement, "platform"),
                    builtUtc = Text(buildElement, "builtUtc")
                };
                // Only the "development" build ID may use "auto"; any other build must name its
                // platform explicitly.
                if (parsed.buildId == "development" && parsed.platform == "auto") parsed.platform = CurrentPlatform;
                // A build naming "macos" that is loaded on Windows fails the CurrentPlatform
                // comparison, so BuildState becomes Invalid and the default windows-x64 info
                // stays.
                if (!TryVersion(parsed.version, out _) || !ValidChannel(parsed.channel) || !ValidBuildId(parsed.buildId) ||
                    !ValidPlatform(parsed.platform) || parsed.platform != CurrentPlatform ||
                    !ValidTimestamp(parsed.builtUtc, parsed.buildId)) throw new FormatException();
                build = parsed;
            }
            catch (Exception exception) when (InvalidData(exception))
            {
                buildState = PlaytestConfigState.Invalid;
            }
        }

        // Set only after both documents have been processed.
        loaded = true;
    }

    private static PlaytestConfigState Load(string filename, out JObject value)
    {
        value = null;
        string path = Path.Combine(Application.streamingAssetsPath, "Playtest", filename);
        try
        {
            // A missing file is reported as Missing, which is distinct from Invalid.
            if (!File.Exists(path)) return PlaytestConfigState.Missing;
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A file of zero bytes or more than 8192 bytes is rejected without being read.
            if (stream.Length <= 0 || stream.Length > MaxLocalBytes) return PlaytestConfigState.Invalid;
            using StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), true);
            // The strict UTF8Encoding throws on malformed bytes; that is an ArgumentException,
            // which InvalidData turns into Invalid.
            value = ParseObject(reader.ReadToEnd());
            return PlaytestConfigState.Ready;
        }
        catch (Exception exception) when (InvalidData(exception))
        {
            return PlaytestConfigState.Invalid;
        }
    }

    /// <summary>
    /// DateParseHandling.None keeps date-like text as strings, so Text still sees builtUtc as a
    /// String token, and MaxDepth stops parsing of deeply nested input.
    /// </summary>
    internal static JObject ParseObject(string json)
    {
        using JsonTextReader reader = new JsonTextReader(new StringReader(json))
        {
            MaxDepth = 8,
            DateParseHandling = DateParseHandling.None
        };
        // A repeated key raises a JsonException instead of letting the later value win.
        var value = JObject.Load(reader, new JsonLoadSettings
        {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
        });
        // After the root object is loaded, any further token means trailing content, and the
        // document is rejected.
        if (reader.Read()) throw new FormatException();
        return value;
    }

    internal static void RequireSchema(JObject value)
    {
        // The value must be a JSON integer equal to 1; "1" or 1.0 fail, and an integer too large
        // for int throws OverflowException.
        if (value == null || value["schemaVersion"]?.Type != JTokenType.Integer ||
            value["schemaVersion"].Value<int>() != 1) throw new FormatException();
    }

    /// <summary>
    /// A missing key returns an empty string only when optional; an explicit null or a non-string
    /// value always throws.
    /// </summary>
    internal static string Text(JObject value, string key, bool optional = false)
    {
        JToken token = value[key];
        if (token == null && optional) return "";
        if (token == null || token.Type != JTokenType.String) throw new FormatException();
        return token.Value<string>();
    }

    /// <summary>
    /// Serves as the catch filter that classifies these exception types as bad or unreadable data.
    /// </summary>
    internal static bool InvalidData(Exception exception) => exception is IOException || exception is UnauthorizedAccessException || exception is JsonException || exception is FormatException || exception is ArgumentException || exception is OverflowException || exception is NotSupportedException || exception is System.Security.SecurityException;

    /// <summary>
    /// Validates the endpoint URL contract shared by the game and release tooling.
    /// It requires HTTPS on port 443 with a dotted DNS host that is neither loopback nor .local,
    /// no userinfo, backslashes, whitespace, control characters or encoded NUL/line breaks,
    /// and does not perform network I/O.
    /// </summary>
    public static bool IsSafeHttpsUrl(string value)
    {
        // Length and backslashes are checked on the raw text, before Uri parsing can reinterpret
        // the string.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2048 ||
            value.IndexOf('\\') >= 0) return false;
        foreach (char character in value)
            if (char.IsControl(character) || char.IsWhiteSpace(character)) return false;
        // An explicit or default port 443 both pass, while a port such as 8443 fails; an
        // IP-literal host fails the Dns check, and a single-label host fails the dot check.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length != 0 || uri.HostNameType != UriHostNameType.Dns || uri.IsLoopback ||
            uri.Port != 443 || uri.Host.IndexOf('.') < 0 || uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            return false;
        // Percent-encoded NUL, LF and CR are searched for case-insensitively in the raw text, so
        // %0A and %0a are both caught.
        string lowered = value.ToLowerInvariant();
        return !lowered.Contains("%00") && !lowered.Contains("%0a") && !lowered.Contains("%0d");
    }

    /// <summary>
    /// Parses a three-part release version made of ASCII digits without leading zeros.
    /// </summary>
    public static bool TryVersion(string text, out Version version)
    {
        version = null;
        if (string.IsNullOrEmpty(text) || text.Length > 32) return false;
        string[] parts = text.Split('.');
        if (parts.Length != 3) return false;
        int[] values = new int[3];
        for (int index = 0; index < parts.Length; index++)
        {
            // A single "0" is allowed, but a part with a leading zero is not: "10.0.3" passes
            // while "1.02.3" fails.
            if (parts[index].Length == 0 || (parts[index].Length > 1 && parts[index][0] == '0')) return false;
            foreach (char character in parts[index]) if (character < '0' || character > '9') return false;
            // Parts that are all digits but exceed int.MaxValue, such as "99999999999", fail here.
            if (!int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out values[index])) return false;
        }
        version = new Version(values[0], values[1], values[2]);
        return true;
    }

    internal static bool ValidChannel(string text)
    {
        // The channel must start with a lowercase letter: "beta-2" passes, while "2beta" and
        // "Beta" fail.
        if (string.IsNullOrEmpty(text) || text.Length > 32 || text[0] < 'a' || text[0] > 'z') return false;
        foreach (char character in text) if ((character < 'a' || character > 'z') && (character < '0' || character > '9') && character != '-') return false;
        return true;
    }

    internal static bool ValidPlatform(string value) => value == "windows-x64" || value == "macos" || value == "linux-x64";

    private static bool ValidBuildId(string value)
    {
        // Allows up to 80 ASCII letters, digits, '-', '_' and '.'.
        if (string.IsNullOrEmpty(value) || value.Length > 80) return false;
        foreach (char character in value)
            if ((character < 'a' || character > 'z') && (character < 'A' || character > 'Z') &&
                (character < '0' || character > '9') && character != '-' && character != '_' && character != '.') return false;
        return true;
    }

    private static bool ValidTimestamp(string text, string buildId)
    {
        // An empty timestamp is accepted only for the "development" build.
        if (text.Length == 0) return buildId == "development";
        // The timestamp needs a 'T' separator and a "Z" or "+00:00" suffix, so a "+01:00" suffix
        // fails before parsing; TryParse then confirms a zero offset.
        if (text.Length > 50 || !text.Contains("T") ||
            (!text.EndsWith("Z", StringComparison.Ordinal) && !text.EndsWith("+00:00", StringComparison.Ordinal))) return false;
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset parsed) && parsed.Offset == TimeSpan.Zero;
    }
}
