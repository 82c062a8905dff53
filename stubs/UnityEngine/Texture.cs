// Stand-in for the Unity engine: textures (Texture, Texture2D with real pixels and PNG/JPG files via Stb, RenderTexture, Sprite) and their enums.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1 }

    public class Texture : Object
    {
        protected int texWidth, texHeight;
        public int width => texWidth;
        public int height => texHeight;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain and linear are ignored, so only one level of Color32 pixels is kept and no
        /// color space is recorded, whereas Unity allocates a mip chain when asked for one.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D dimensions must be positive.");
            format = textureFormat;
            Allocate(width, height);
        }

        void Allocate(int w, int h)
        {
            texWidth = w; texHeight = h; pixels = new Color32[w * h];
            // A new Unity texture starts out grey-ish undefined; transparent black is used here.
        }
        internal void Fill(Color c)
        {
            Color32 v = Clip(c);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = v;
        }
        Color32 Clip(Color c)
        {
            Color32 v = c;
            if (format == TextureFormat.RGB24 || format == TextureFormat.RGB565) v.a = 255;
            else if (format == TextureFormat.Alpha8) { v.r = v.g = v.b = 255; }
            return v;
        }

        int Wrap(int v, int size, TextureWrapMode mode)
        {
            // MirrorOnce is treated as Clamp here, while Unity mirrors the coordinate once around
            // zero before clamping to the edge pixels.
            if (mode == TextureWrapMode.Clamp || mode == TextureWrapMode.MirrorOnce) return Math.Clamp(v, 0, size - 1);
            if (mode == TextureWrapMode.Mirror)
            {
                int period = size * 2, m = ((v % period) + period) % period;
                return m < size ? m : period - 1 - m;
            }
            return ((v % size) + size) % size;
        }

        public Color GetPixel(int x, int y) => pixels[Wrap(y, texHeight, wrapModeV) * texWidth + Wrap(x, texWidth, wrapModeU)];
        public Color[] GetPixels() => GetPixels(0, 0, texWidth, texHeight);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) result[j * blockWidth + i] = pixels[(y + j) * texWidth + x + i];
            return result;
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, texWidth, texHeight, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) pixels[(y + j) * texWidth + x + i] = Clip(colors[j * blockWidth + i]);
        }
        void CheckBlock(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > texWidth || y + h > texHeight)
                throw new ArgumentException($"Texture rectangle is out of bounds ({x},{y},{w},{h}) for a {texWidth}x{texHeight} texture");
        }

        /// <summary>Nothing to upload: the pixels are the texture.</summary>
        public void Apply() { }

        // Image files: rows are stored top-down in files and bottom-up here.
        internal bool Decode(byte[] data)
        {
            // On data it cannot read this returns false and leaves the texture's size and pixels
            // as they were, whereas Unity's LoadImage replaces the texture with a small
            // placeholder image.
            if (data == null || data.Length < 4) return false;
            bool png = data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
            bool jpg = data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpg) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Data == null || image.Width <= 0 || image.Height <= 0) return false;
            // As the engine documents: JPG files load as RGB24, PNG files as ARGB32.
            format = jpg ? TextureFormat.RGB24 : TextureFormat.ARGB32;
            Allocate(image.Width, image.Height);
            byte[] d = image.Data;
            for (int y = 0; y < texHeight; y++)
            {
                int src = (texHeight - 1 - y) * texWidth * 4, dst = y * texWidth;
                for (int x = 0; x < texWidth; x++, src += 4)
                    pixels[dst + x] = new Color32(d[src], d[src + 1], d[src + 2], d[src + 3]);
            }
            return true;
        }

        internal byte[] Encode(bool jpg, int quality)
        {
            bool alpha = !jpg && format != TextureFormat.RGB24 && format != TextureFormat.RGB565;
            int comps = alpha ? 4 : 3;
            var data = new byte[texWidth * texHeight * comps];
            for (int y = 0; y < texHeight; y++)
            {
                int src = (texHeight - 1 - y) * texWidth, dst = y * texWidth * comps;
                for (int x = 0; x < texWidth; x++)
                {
                    Color32 c = pixels[src + x];
                    data[dst++] = c.r; data[dst++] = c.g; data[dst++] = c.b;
                    if (alpha) data[dst++] = c.a;
                }
            }
            var stream = new MemoryStream();
            var writer = new ImageWriter();
            var cc = alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue;
            if (jpg) writer.WriteJpg(data, texWidth, texHeight, cc, stream, Math.Clamp(quality, 1, 100));
            else writer.WritePng(data, texWidth, texHeight, cc, stream);
            return stream.ToArray();
        }

        /// <summary>Loads an image file found by Resources (png/jpg/...); null when it cannot be decoded.</summary>
        internal static Texture2D FromFile(string path)
        {
            var t = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(path) };
            return t.Decode(File.ReadAllBytes(path)) ? t : null;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            return tex.Decode(data);
        }
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.Encode(false, 100);
    }

    public class RenderTexture : Texture
    {
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool sRGB { get; private set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            texWidth = width; texHeight = height; this.depth = depth;
            this.format = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format == RenderTextureFormat.DefaultHDR ? RenderTextureFormat.ARGBHalf : format;
            sRGB = readWrite != RenderTextureReadWrite.Linear;
        }
        /// <summary>
        /// No memory is allocated in this stub, so Create always reports success and Release does
        /// nothing.
        /// </summary>
        public bool Create() => true;
        public void Release() { }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            // Each call builds a new texture, while Unity keeps a pool of temporary textures and
            // may hand back one released earlier.
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, name = "TempBuffer" };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp is null) return;
            // Release is empty, so the texture goes back to no pool, unlike Unity's
            // ReleaseTemporary.
            temp.Release();
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture is null) return null;
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture.name
            };
        }
    }
    public enum SpriteMeshType { Tight = 1 }
}

namespace UnityEngine
{
    /// <summary>For Resources (core): turns a file under Assets/Resources into the graphics/audio asset asked for, or null.</summary>
    internal static class GraphicsAssets
    {
        internal static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".tga", ".bmp", ".psd", ".exr", ".hdr", ".tif", ".tiff" };
        internal static readonly string[] AudioExtensions = { ".wav", ".ogg", ".mp3", ".aif", ".aiff", ".flac" };
        internal static readonly string[] FontExtensions = { ".ttf", ".otf", ".fontsettings" };

        internal static bool Handles(Type type) =>
            typeof(Texture).IsAssignableFrom(type) || type == typeof(Sprite) || type == typeof(AudioClip) || type == typeof(Shader) || type == typeof(Font);

        internal static Object Load(string file, Type type)
        {
            string ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
            try
            {
                if ((type == typeof(Texture) || type == typeof(Texture2D) || type == typeof(Sprite) || type == typeof(Object)) && Array.IndexOf(ImageExtensions, ext) >= 0)
                {
                    var t = Texture2D.FromFile(file);
                    // An image the decoder cannot read (exr/hdr/psd...) still loads, as a small grey placeholder.
                    if (t is null) { t = new Texture2D(4, 4) { name = System.IO.Path.GetFileNameWithoutExtension(file) }; t.Fill(new Color(.5f, .5f, .5f, 1f)); }
                    return type == typeof(Sprite) ? Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f)) : t;
                }
                if ((type == typeof(AudioClip) || type == typeof(Object)) && Array.IndexOf(AudioExtensions, ext) >= 0) return AudioClip.FromFile(file);
                if ((type == typeof(Shader) || type == typeof(Object)) && ext == ".shader") return Shader.FromFile(file);
                if ((type == typeof(Font) || type == typeof(Object)) && Array.IndexOf(FontExtensions, ext) >= 0) return Font.FromFile(file);
            }
            catch (Exception e) { Debug.LogWarning("Could not load " + file + ": " + e.Message); }
            return null;
        }
    }
}
