// Stand-in for the Unity engine: renderers (bounds are real; nothing is drawn), LineRenderer, TextMesh, Font and the text enums.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        // Arrays are replaced, never written in place, so a copy made by Instantiate never shares edits with its original.
        Material[] shared = Array.Empty<Material>();
        bool enabledValue = true;

        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        void Put(int i, Material m)
        {
            var a = new Material[Math.Max(shared.Length, i + 1)];
            Array.Copy(shared, a, shared.Length);
            a[i] = m; shared = a;
        }
        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set => Put(0, value);
        }
        public Material[] sharedMaterials => (Material[])shared.Clone();
        /// <summary>The first read makes this renderer's own copy of the shared material, as the engine does.</summary>
        public Material material
        {
            get => Instance(0);
            set => sharedMaterial = value;
        }
        Material Instance(int i)
        {
            if (i > 0 && i >= shared.Length) return null;
            Material m = i < shared.Length ? shared[i] : null;
            // A renderer without a material gets an instance of the default material, as a drawn object would.
            if (m is null || !m) m = Material.DefaultMaterial;
            if (!ReferenceEquals(m.instanceOwner, this))
            {
                m = new Material(m) { name = m.name + " (Instance)", instanceOwner = this };
                Put(i, m);
            }
            return m;
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(shared); }

        /// <summary>What this renderer draws, in its own space; false when it draws nothing measurable.</summary>
        internal virtual bool TryLocalBounds(out Bounds b) { b = default; return false; }

        public Bounds localBounds => TryLocalBounds(out var b) ? b : new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>World-space box around what is drawn: the local bounds carried through the transform; a zero box at the position when nothing is drawn.</summary>
        public virtual Bounds bounds => TryLocalBounds(out var b) ? Transformed(b, transform.localToWorldMatrix) : new Bounds(transform.position, Vector3.zero);
        internal static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            var ext = new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool TryLocalBounds(out Bounds b)
        {
            var filter = GetComponent<MeshFilter>();
            if (!(filter is null) && filter && !(filter.sharedMesh is null) && filter.sharedMesh) { b = filter.sharedMesh.bounds; return true; }
            var text = GetComponent<TextMesh>();
            if (!(text is null) && text) { b = text.LocalBounds(); return true; }
            b = default; return false;
        }
    }

    public class LineRenderer : Renderer
    {
        // A new line has two points, as in the engine.
        Vector3[] points = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get => points.Length;
            set { var a = new Vector3[Math.Max(0, value)]; Array.Copy(points, a, Math.Min(a.Length, points.Length)); points = a; }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            var a = (Vector3[])points.Clone(); a[index] = position; points = a;
        }
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            var a = (Vector3[])points.Clone();
            Array.Copy(positions, a, Math.Min(positions.Length, a.Length)); points = a;
        }

        Bounds PointBox()
        {
            var b = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            b.Expand(Mathf.Max(startWidth, endWidth));
            return b;
        }
        internal override bool TryLocalBounds(out Bounds b)
        {
            b = default;
            if (points.Length == 0) return false;
            b = useWorldSpace ? Transformed(PointBox(), transform.worldToLocalMatrix) : PointBox();
            return true;
        }
        public override Bounds bounds => points.Length == 0 ? new Bounds(transform.position, Vector3.zero) : useWorldSpace ? PointBox() : Transformed(PointBox(), transform.localToWorldMatrix);
    }

    public enum FontStyle { Normal = 0 }
    public enum TextAnchor { UpperLeft = 0, MiddleCenter = 4, LowerCenter = 7 }
    public enum TextAlignment { Left = 0, Center = 1 }

    public class Font : Object
    {
        /// <summary>Raised when a dynamic font's atlas is rebuilt; this stand-in never rebuilds one.</summary>
        public static event Action<Font> textureRebuilt;

        Material atlasMaterial;
        public Font() { name = ""; }
        public Font(string name) { this.name = name; }
        public Material material
        {
            get
            {
                if (atlasMaterial is null)
                    atlasMaterial = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material", mainTexture = new Texture2D(256, 256, TextureFormat.Alpha8, false) { name = "Font Texture" } };
                return atlasMaterial;
            }
        }

        /// <summary>For Resources: a font file (ttf/otf) becomes a Font named after the file.</summary>
        internal static Font FromFile(string path) => new Font(System.IO.Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>3D text. Nothing is drawn; its MeshRenderer's bounds follow a simple measure:
    /// a line is characterSize × fontSize × 0.1 units high (font size 0 counts as 13), a character
    /// is 0.55 of that wide (a tab is four), and the anchor places the block around the origin.</summary>
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "Hello World";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public bool richText { get; set; } = true;
        public Color color { get; set; } = Color.white;

        static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        internal Bounds LocalBounds()
        {
            string shown = text ?? "";
            if (richText) shown = Tags.Replace(shown, "");
            string[] lines = shown.Replace("\r", "").Split('\n');
            float lineHeight = characterSize * (fontSize > 0 ? fontSize : 13) * .1f;
            int longest = lines.Max(l => l.Replace("\t", "    ").Length);
            if (shown.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            float w = longest * lineHeight * .55f, h = lines.Length * lineHeight;
            int a = (int)anchor;
            float x = (a % 3) switch { 0 => w * .5f, 1 => 0f, _ => -w * .5f };
            float y = (a / 3) switch { 0 => -h * .5f, 1 => 0f, _ => h * .5f };
            return new Bounds(new Vector3(x, y, 0f), new Vector3(w, h, 0f));
        }
    }
}
