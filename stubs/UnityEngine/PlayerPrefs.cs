// Stand-in for the Unity engine: PlayerPrefs kept in a JSON file in Application.persistentDataPath (written on every change).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object s_Lock = new object();
        static Dictionary<string, object> s_Values;
        static string s_LoadedFrom;

        /// <summary>
        /// Unity keeps PlayerPrefs in a place that depends on the platform, such as the registry on
        /// Windows or a plist on macOS, while this stub always reads and writes one JSON file under
        /// persistentDataPath.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        internal static void Invalidate() { lock (s_Lock) { s_Values = null; s_LoadedFrom = null; } }

        static Dictionary<string, object> Values
        {
            get
            {
                string path = FilePath;
                if (s_Values != null && s_LoadedFrom == path) return s_Values;
                s_Values = new Dictionary<string, object>();
                s_LoadedFrom = path;
                try
                {
                    if (File.Exists(path))
                        foreach (var p in JObject.Parse(File.ReadAllText(path)).Properties())
                        {
                            var v = p.Value as JObject;
                            if (v == null) continue;
                            string type = (string)v["type"];
                            if (type == "int") s_Values[p.Name] = (int)v["value"];
                            else if (type == "float") s_Values[p.Name] = (float)v["value"];
                            else s_Values[p.Name] = (string)v["value"] ?? "";
                        }
                }
                catch (Exception e) { Console.Out.WriteLine("PlayerPrefs: could not read " + path + ": " + e.Message); }
                return s_Values;
            }
        }

        static void Write()
        {
            var o = new JObject();
            foreach (var kv in s_Values)
                o[kv.Key] = new JObject
                {
                    ["type"] = kv.Value is int ? "int" : kv.Value is float ? "float" : "string",
                    ["value"] = JToken.FromObject(kv.Value)
                };
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(s_LoadedFrom));
                string tmp = s_LoadedFrom + ".tmp";
                File.WriteAllText(tmp, o.ToString(Formatting.Indented));
                File.Move(tmp, s_LoadedFrom, true);
            }
            catch (Exception e) { Console.Out.WriteLine("PlayerPrefs: could not write " + s_LoadedFrom + ": " + e.Message); }
        }

        /// <summary>
        /// Each set rewrites the whole file at once, while Unity keeps changes in memory until Save
        /// is called or the application quits.
        /// </summary>
        static void Set(string key, object value) { lock (s_Lock) { Values[key] = value; Write(); } }
        static T Get<T>(string key, T def) { lock (s_Lock) return Values.TryGetValue(key, out var v) && v is T t ? t : def; }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key) => Get(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static string GetString(string key) => Get(key, "");
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public static bool HasKey(string key) { lock (s_Lock) return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_Lock) { if (Values.Remove(key)) Write(); } }
        public static void Save() { lock (s_Lock) { if (s_Values != null) Write(); } }
    }
}
