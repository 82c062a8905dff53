// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock (properties and keywords held in dictionaries; nothing is drawn).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// PropertyToID gives out ids 1, 2, 3 and so on in the order names are first asked for, unlike
    /// Unity's engine-assigned ids, so code must not store or compare raw id numbers. A Shader
    /// holds only a set of property ids and a queue, filled from a built-in table or a .shader
    /// file. A Material holds per-id values in dictionaries and looks at its shader's set only for
    /// HasProperty and colour defaults.
    /// </summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>(StringComparer.Ordinal);
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        // The built-in shaders the game names, with the properties they declare, so HasProperty answers as it would under the engine.
        // Any other shader is one of the project's: a .shader file under Assets/Resources (see FromFile).
        const string StandardProps = "_Color _MainTex _Cutoff _Glossiness _GlossMapScale _SmoothnessTextureChannel _Metallic _MetallicGlossMap _SpecularHighlights _GlossyReflections _BumpScale _BumpMap _Parallax _ParallaxMap _OcclusionStrength _OcclusionMap _EmissionColor _EmissionMap _DetailMask _DetailAlbedoMap _DetailNormalMapScale _DetailNormalMap _UVSec _Mode _SrcBlend _DstBlend _ZWrite";
        static readonly Dictionary<string, (string props, int queue)> known = new Dictionary<string, (string, int)>
        {
            ["Standard"] = (StandardProps, 2000),
            ["Universal Render Pipeline/Lit"] = ("_BaseColor _BaseMap _Color _MainTex _Cutoff _Smoothness _Glossiness _Metallic _MetallicGlossMap _SpecColor _BumpScale _BumpMap _OcclusionStrength _EmissionColor _EmissionMap _Surface _Blend _SrcBlend _DstBlend _ZWrite _Cull", 2000),
            ["Unlit/Color"] = ("_Color", 2000),
            ["Sprites/Default"] = ("_MainTex _Color _RendererColor _Flip _AlphaTex _EnableExternalAlpha PixelSnap", 3000),
            ["Skybox/Procedural"] = ("_SunDisk _SunSize _SunSizeConvergence _AtmosphereThickness _SkyTint _GroundColor _Exposure", 1000),
            ["Skybox/Panoramic"] = ("_Tint _Exposure _Rotation _MainTex _Mapping _ImageType _MirrorOnBack _Layout", 1000),
            ["GUI/Text Shader"] = ("_MainTex _Color", 3000),
            ["Hidden/InternalErrorShader"] = ("", 2000),
        };

        internal readonly HashSet<int> properties = new HashSet<int>();
        /// <summary>
        /// This is always true in this stub, whereas Unity reports whether the shader can run on
        /// the current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; private set; } = 2000;

        Shader(string shaderName, string props, int queue)
        {
            name = shaderName; renderQueue = queue;
            foreach (var p in props.Split(' ', StringSplitOptions.RemoveEmptyEntries)) properties.Add(PropertyToID(p));
        }

        /// <summary>A built-in shader the game names, or a shader of the project; null for any other name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var s = Loaded(name);
            if (!(s is null)) return s;
            if (known.ContainsKey(name)) return Make(name);
            string file = ProjectFile(name);
            return file == null ? null : FromFile(file);
        }

        static Shader Loaded(string name) => found.TryGetValue(name, out var s) && !(s is null) && s ? s : null;
        static Shader Make(string name)
        {
            bool builtIn = known.TryGetValue(name, out var info);
            var s = new Shader(name, builtIn ? info.props : "", builtIn ? info.queue : 2000);
            Object.DontDestroyOnLoad(s);
            return found[name] = s;
        }

        static string NameIn(string text)
        {
            var header = Regex.Match(text, "Shader\\s+\"([^\"]+)\"");
            return header.Success ? header.Groups[1].Value : null;
        }

        /// <summary>The .shader file under Assets/Resources whose `Shader "..."` line gives this name, or null.</summary>
        static string ProjectFile(string name)
        {
            string root = Path.Combine(Application.dataPath ?? "", "Resources");
            if (!Directory.Exists(root)) return null;
            return Directory.GetFiles(root, "*.shader", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault(f => NameIn(File.ReadAllText(f)) == name);
        }

        /// <summary>For Resources and Find: a .shader file becomes the shader named on its `Shader "..."` line, with the properties it lists.</summary>
        internal static Shader FromFile(string path)
        {
            string text = File.ReadAllText(path);
            string shaderName = NameIn(text) ?? Path.GetFileNameWithoutExtension(path);
            var shader = Loaded(shaderName) ?? Make(shaderName);
            foreach (Match m in Regex.Matches(text, @"^\s*(?:\[[^\]]*\]\s*)*(_\w+)\s*\(", RegexOptions.Multiline))
                shader.properties.Add(PropertyToID(m.Groups[1].Value));
            var queue = Regex.Match(text, "\"Queue\"\\s*=\\s*\"(\\w+)\\s*([+-]\\s*\\d+)?\"");
            if (queue.Success)
            {
                int q = queue.Groups[1].Value switch { "Background" => 1000, "AlphaTest" => 2450, "Transparent" => 3000, "Overlay" => 4000, _ => 2000 };
                if (queue.Groups[2].Success) q += int.Parse(queue.Groups[2].Value.Replace(" ", ""));
                shader.renderQueue = q;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name ?? "", out int id)) { ids[name ?? ""] = id = ids.Count + 1; names.Add(name ?? ""); }
                return id;
            }
        }
        static readonly List<string> names = new List<string>();
        internal static string NameOfID(int id) { lock (ids) return id >= 1 && id <= names.Count ? names[id - 1] : "#" + id; }

        public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => globals.TryGetValue(nameID, out var v) && v is float f ? f : 0f;

        internal static void ResetGlobals() => globals.Clear();
    }

    public class Material : Object
    {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        internal readonly HashSet<string> keywords = new HashSet<string>();
        Shader shaderValue;
        int queue = -1;
        internal Renderer instanceOwner; // set on the copy that Renderer.material makes
        static readonly int ColorID = Shader.PropertyToID("_Color"), MainTexID = Shader.PropertyToID("_MainTex");

        static Material defaultMaterial;
        /// <summary>The shared "Default-Material" (Standard shader) that primitives and bare renderers start with.</summary>
        internal static Material DefaultMaterial
        {
            get
            {
                if (defaultMaterial is null || !defaultMaterial) { defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" }; DontDestroyOnLoad(defaultMaterial); }
                return defaultMaterial;
            }
        }

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader), "Material: the shader is null");
            shaderValue = shader; name = "";
        }
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            name = source.name; shaderValue = source.shaderValue;
            CopyPropertiesFromMaterial(source);
            queue = source.queue;
        }

        public Shader shader => shaderValue;
        public int renderQueue { get => queue >= 0 ? queue : shaderValue?.renderQueue ?? 2000; set => queue = value; }

        public Color color { get => GetColor(ColorID); set => SetColor(ColorID, value); }
        public Texture mainTexture { get => GetTexture(MainTexID); set => SetTexture(MainTexID, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTexID); set => SetTextureScale(MainTexID, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTexID); set => SetTextureOffset(MainTexID, value); }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Unlike Unity, which asks only the shader, any float, colour, vector or texture set on
        /// the material also makes this true here.
        /// </summary>
        public bool HasProperty(int nameID) =>
            (!(shaderValue is null) && shaderValue.properties.Contains(nameID)) || floats.ContainsKey(nameID) || colors.ContainsKey(nameID) ||
            vectors.ContainsKey(nameID) || textures.ContainsKey(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID)
        {
            if (colors.TryGetValue(nameID, out var c)) return c;
            if (vectors.TryGetValue(nameID, out var v)) return new Color(v.x, v.y, v.z, v.w);
            // Colour properties of the built-in shaders default to white, emission to black.
            return HasProperty(nameID) && nameID != Shader.PropertyToID("_EmissionColor") ? Color.white : default;
        }
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        /// <summary>
        /// An unset float gives 0 here, whereas Unity gives the value the shader declares as that
        /// property's default.
        /// </summary>
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out var f) ? f : 0f;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out var t) && !(t is null) && t ? t : null;

        // Texture scale/offset live in the <name>_ST vector as (scale.x, scale.y, offset.x, offset.y).
        static int ST(int nameID) => Shader.PropertyToID(NameOf(nameID) + "_ST");
        static string NameOf(int nameID) => Shader.NameOfID(nameID);
        Vector4 GetST(int nameID) => vectors.TryGetValue(ST(nameID), out var st) ? st : new Vector4(1, 1, 0, 0);
        public void SetTextureScale(int nameID, Vector2 value) { var st = GetST(nameID); vectors[ST(nameID)] = new Vector4(value.x, value.y, st.z, st.w); }
        public Vector2 GetTextureScale(int nameID) { var st = GetST(nameID); return new Vector2(st.x, st.y); }
        public void SetTextureOffset(int nameID, Vector2 value) { var st = GetST(nameID); vectors[ST(nameID)] = new Vector4(st.x, st.y, value.x, value.y); }
        public Vector2 GetTextureOffset(int nameID) { var st = GetST(nameID); return new Vector2(st.z, st.w); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat is null) throw new ArgumentNullException(nameof(mat));
            foreach (var p in mat.floats) floats[p.Key] = p.Value;
            foreach (var p in mat.colors) colors[p.Key] = p.Value;
            foreach (var p in mat.vectors) vectors[p.Key] = p.Value;
            foreach (var p in mat.textures) textures[p.Key] = p.Value;
            keywords.Clear(); foreach (var k in mat.keywords) keywords.Add(k);
        }
    }

    /// <summary>Only named: Graphics.DrawMesh takes one, and the game passes none.</summary>
    public sealed class MaterialPropertyBlock { }
}
