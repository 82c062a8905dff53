// Stand-in for the Unity engine: Resources (loads from <dataPath>/Resources), TextAsset, ScriptableObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.CallMessage("Awake");
            so.CallMessage("OnEnable");
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        internal void CallMessage(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
                return;
            }
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        internal TextAsset(byte[] bytes) { m_Bytes = bytes ?? new byte[0]; }
        public string text
        {
            get
            {
                int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
            }
        }
        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();
        static readonly string[] s_TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".md", ".fnt" };

        static string Root => Path.Combine(Application.dataPath, "Resources");
        internal static void ClearCache() { lock (s_Cache) s_Cache.Clear(); }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            Type type = systemTypeInstance ?? typeof(Object);
            var key = (path.Replace('\\', '/'), type);
            lock (s_Cache) if (s_Cache.TryGetValue(key, out var cached) && cached != null) return cached;
            var file = FindFile(path, type);
            if (file == null) return null;
            var asset = Create(file, type);
            if (asset != null) lock (s_Cache) s_Cache[key] = asset;
            return asset;
        }

        /// <summary>
        /// Unloads nothing and returns an operation that is already finished, whereas Unity frees
        /// the assets that nothing references any more.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation(true);

        static string FindFile(string path, Type type)
        {
            string full = Path.Combine(Root, path.Replace('\\', '/'));
            string dir = Path.GetDirectoryName(full), name = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return null;
            var files = Directory.GetFiles(dir).Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase) &&
                (string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase))).OrderBy(f => f, StringComparer.Ordinal).ToList();
            if (files.Count == 0) return null;
            string ext(string f) => Path.GetExtension(f).ToLowerInvariant();
            if (type == typeof(TextAsset)) return files.FirstOrDefault(f => s_TextExtensions.Contains(ext(f))) ?? files[0];
            if (typeof(Texture).IsAssignableFrom(type) || type == typeof(Sprite)) return files.FirstOrDefault(f => GraphicsAssets.ImageExtensions.Contains(ext(f))) ?? files[0];
            if (type == typeof(AudioClip)) return files.FirstOrDefault(f => GraphicsAssets.AudioExtensions.Contains(ext(f))) ?? files[0];
            if (type == typeof(Shader)) return files.FirstOrDefault(f => ext(f) == ".shader") ?? files[0];
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return files.FirstOrDefault(f => ext(f) == ".json" || ext(f) == ".asset") ?? files[0];
            return files[0];
        }

        static Object Create(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(file);
            Object asset = null;
            try
            {
                if (type == typeof(TextAsset) || (type == typeof(Object) && s_TextExtensions.Contains(ext)))
                    asset = new TextAsset(File.ReadAllBytes(file));
                else if (GraphicsAssets.Handles(type) || type == typeof(Object))
                {
                    asset = GraphicsAssets.Load(file, type);
                    // When the matched file is not of the asked kind, this stub still returns a
                    // blank texture, sprite, clip, shader or font, where Unity returns null for an
                    // asset stored as another type.
                    if (asset == null && type != typeof(Object))
                    {
                        // A placeholder file of another kind: a blank asset of the asked type.
                        if (typeof(Texture).IsAssignableFrom(type) || type == typeof(Sprite))
                        {
                            var tex = new Texture2D(2, 2) { name = name };
                            asset = type == typeof(Sprite) ? (Object)Sprite.Create(tex, new Rect(0, 0, 2, 2), new Vector2(.5f, .5f)) : tex;
                        }
                        else if (type == typeof(AudioClip)) asset = AudioClip.Create(name, 1, 1, 44100, false);
                        else if (type == typeof(Shader)) asset = Shader.Find(name);
                        else if (type == typeof(Font)) asset = Font.FromFile(file);
                    }
                }
                else if (typeof(ScriptableObject).IsAssignableFrom(type))
                {
                    var so = ScriptableObject.CreateInstance(type);
                    if (so != null)
                    {
                        string text = File.ReadAllText(file).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                        // A ScriptableObject gets field values only from a file whose text starts
                        // with a brace, read as JSON. Any other file, such as a serialized .asset,
                        // yields an instance that keeps its default values, unlike Unity, which
                        // deserializes the asset file itself.
                        if (text.StartsWith("{"))
                        {
                            try { JsonUtility.FromJsonOverwrite(text, so); }
                            catch (Exception e) { Debug.LogWarning("Resources: " + file + " is not valid for " + type.Name + ": " + e.Message); }
                        }
                    }
                    asset = so;
                }
                else if (!type.IsAbstract && typeof(Object).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
                    asset = (Object)Activator.CreateInstance(type, true);
            }
            catch (Exception e) { Debug.LogWarning("Resources: could not load " + file + " as " + type.Name + ": " + e.Message); }
            if (asset != null && string.IsNullOrEmpty(asset.name)) asset.name = name;
            if (asset is TextAsset) asset.name = name;
            return asset;
        }
    }
}
