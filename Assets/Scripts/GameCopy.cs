/*
 * Loads player-facing strings from every .json file in the Copy folder under StreamingAssets into
 * one dictionary with ordinal key comparison, which Get and Format read. Loading runs before the
 * first scene loads, and again lazily if the table is still null. Reload builds a fresh dictionary
 * and assigns it only after every file has parsed, so a failure throws and leaves any earlier
 * table in place. Each entry's placeholders are test-formatted at load, so malformed format
 * strings fail during loading rather than when first shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>Player-facing words from StreamingAssets/Copy, with load-time format checking.</summary>
public static class GameCopy
{
    public static string DirectoryPath =>
        Path.Combine(Application.streamingAssetsPath, "Copy");
    /// <summary>
    /// Reading Count forces a load.
    /// </summary>
    public static int Count { get { Ensure(); return entries.Count; } }

    /// <summary>
    /// The length of arguments is the exact number of values Format demands for this key.
    /// </summary>
    public sealed class Entry
    {
        public string text;
        public string[] arguments;
        public string source;
    }

    private static Dictionary<string, Entry> entries;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void StartSession() => Reload();

    private static void Ensure()
    {
        if (entries == null)
        {
            Reload();
        }
    }

    /// <summary>
    /// A missing key throws rather than falling back. The text comes back unformatted, so any
    /// braces in it stay literal.
    /// </summary>
    public static string Get(string key)
    {
        Ensure();
        if (!entries.TryGetValue(key, out Entry entry))
        {
            throw new KeyNotFoundException("Missing player copy: " + key);
        }
        return entry.text;
    }

    public static string Format(string key, params object[] arguments)
    {
        Ensure();
        if (!entries.TryGetValue(key, out Entry entry))
        {
            throw new KeyNotFoundException("Missing player copy: " + key);
        }
        // Only the count is compared. An entry declaring two arguments needs exactly two values,
        // whatever their types.
        if (arguments.Length != entry.arguments.Length)
        {
            throw new FormatException("Copy argument count differs: " + key);
        }
        return string.Format(CultureInfo.CurrentCulture, entry.text, arguments);
    }

    public static void Reload()
    {
        Dictionary<string, Entry> loaded =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        // Files are merged in whatever order GetFiles returns, which is safe only because
        // duplicate keys are rejected.
        foreach (string file in Directory.GetFiles(DirectoryPath, "*.json"))
        {
            try
            {
                using JsonTextReader reader = new JsonTextReader(new StringReader(File.ReadAllText(file)));
                // Error handling catches a key repeated within one file; the ContainsKey check
                // below catches one repeated across files.
                JObject root = JObject.Load(reader,
                    new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                    });
                foreach (JProperty property in root.Properties())
                {
                    Entry entry = property.Value.ToObject<Entry>();
                    Validate(property.Name, entry);
                    if (loaded.ContainsKey(property.Name))
                    {
                        throw new InvalidDataException("Duplicate copy key: " + property.Name);
                    }
                    loaded.Add(property.Name, entry);
                }
            }
            catch (Exception exception)
            {
                // Any parse or validation failure is rewrapped with the file path, so the message
                // names which file to fix.
                throw new InvalidDataException("Invalid player copy file: " + file, exception);
            }
        }
        // An empty set counts as a failure, so Get never runs against an empty table.
        if (loaded.Count == 0)
        {
            throw new InvalidDataException("No player copy found in " + DirectoryPath);
        }
        entries = loaded;
    }

    public static void Validate(string key, Entry entry)
    {
        if (string.IsNullOrWhiteSpace(key)
            || entry == null
            || entry.text == null
            || entry.arguments == null)
        {
            throw new InvalidDataException("Copy entries need a key, text, and arguments array: " + key);
        }
        // Entries with no arguments reach players only through Get, which returns them raw, so
        // their text is not format-checked.
        if (entry.arguments.Length == 0)
        {
            return;
        }
        // One probe per declared argument, so a placeholder such as {2} in an entry declaring two
        // arguments, or an unbalanced brace, makes string.Format throw here.
        object[] probes = new object[entry.arguments.Length];
        for (int i = 0; i < probes.Length; i++)
        {
            probes[i] = new FormatProbe();
        }
        try
        {
            string.Format(CultureInfo.InvariantCulture, entry.text, probes);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("Invalid copy placeholders: " + key, exception);
        }
    }

    /// <summary>
    /// Because the probe implements IFormattable, a specifier such as {0:N2} is passed to it and
    /// accepted, so only placeholder indices and brace syntax are checked.
    /// </summary>
    private sealed class FormatProbe : IFormattable
    {
        public string ToString(string format, IFormatProvider provider) => "sample";
        public override string ToString() => "sample";
    }
}
