// Stand-in for the Unity engine's Texture, Texture2D, RenderTexture, Graphics.Blit and TextAsset: textures
// hold their pixels (8-bit formats keep them at 8 bits), a blit resamples one texture into another, and
// ReadPixels copies from the active render texture.
using System;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public partial class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        internal int w, h;

        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
        public float mipMapBias;
        public virtual bool isReadable => true;

        internal void Allocate(int width, int height) { w = width; h = height; pixels = new Color[width * height]; }

        /// <summary>The colour at texture coordinates (0..1 across each side), between the four nearest texels, wrapped by wrapMode.</summary>
        internal Color Sample(float u, float v)
        {
            if (w == 0 || h == 0) return default;
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            if (filterMode == FilterMode.Point) return Texel(Mathf.FloorToInt(u * w), Mathf.FloorToInt(v * h));
            return Color.Lerp(Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx), Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx), fy);
        }

        internal Color Texel(int x, int y) => pixels[Wrap(y, h) * w + Wrap(x, w)];

        int Wrap(int i, int size)
        {
            int m = ((i % (2 * size)) + 2 * size) % (2 * size);
            // MirrorOnce falls to the clamp case here, unlike Unity, which mirrors the texture
            // once and then clamps to the edge pixels.
            return wrapMode switch
            {
                TextureWrapMode.Repeat => m % size,
                TextureWrapMode.Mirror => m >= size ? 2 * size - 1 - m : m,
                _ => Mathf.Clamp(i, 0, size - 1),
            };
        }
    }

    public partial class Texture2D : Texture
    {
        bool readable = true;

        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }
        public override bool isReadable => readable;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("a texture's width and height must be above 0");
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            Allocate(width, height);
        }

        void Readable()
        {
            if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        /// <summary>A colour as this format stores it: 8-bit channels round to 1/255, a format without alpha reads alpha 1.</summary>
        Color Stored(Color c)
        {
            bool eightBit = format is TextureFormat.Alpha8 or TextureFormat.RGB24 or TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32 or TextureFormat.R8;
            if (eightBit) c = (Color)(Color32)c;
            if (format is TextureFormat.RGB24 or TextureFormat.RGB565 or TextureFormat.DXT1 or TextureFormat.R8 or TextureFormat.R16 or TextureFormat.RHalf or TextureFormat.RFloat or TextureFormat.RGHalf or TextureFormat.RGFloat) c.a = 1f;
            if (format is TextureFormat.R8 or TextureFormat.R16 or TextureFormat.RHalf or TextureFormat.RFloat) c.g = c.b = 0f;
            if (format is TextureFormat.RGHalf or TextureFormat.RGFloat) c.b = 0f;
            if (format == TextureFormat.Alpha8) c.r = c.g = c.b = 1f;
            return c;
        }

        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge here, whereas Unity
        /// clamps or repeats them by the texture's wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { Readable(); pixels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)] = Stored(color); }
        public Color GetPixel(int x, int y) { Readable(); return Texel(x, y); }
        public Color GetPixelBilinear(float u, float v) { Readable(); return Sample(u, v); }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            Readable();
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("SetPixels: not enough colours for the block");
            if (x < 0 || y < 0 || x + blockWidth > w || y + blockHeight > h) throw new ArgumentException("SetPixels: the block is outside the texture");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) pixels[(y + j) * w + x + i] = Stored(colors[j * blockWidth + i]);
        }

        public Color[] GetPixels() => GetPixels(0, 0, w, h);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Readable();
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) result[j * blockWidth + i] = pixels[(y + j) * w + x + i];
            return result;
        }

        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public Color32[] GetPixels32() => GetPixels().Select(c => (Color32)c).ToArray();

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Here this only checks readability and may mark the texture unreadable, since the stub
        /// keeps no mip levels or GPU copy, unlike Unity, which uploads the pixels and can rebuild
        /// the mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { Readable(); if (makeNoLongerReadable) readable = false; }

        /// <summary>Copies a block of the active render texture into this one at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Readable();
            // With no active render texture this stub throws, unlike Unity, which then reads from
            // the screen.
            var from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no render texture is active");
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (sx < 0 || sy < 0 || sx >= from.w || sy >= from.h || dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    pixels[dy * w + dx] = Stored(from.pixels[sy * from.w + sx]);
                }
        }

        public bool Reinitialize(int width, int height) { Readable(); Allocate(width, height); return true; }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active;
        bool created;

        public RenderTextureFormat format;
        public int depth;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            Allocate(width, height);
            this.depth = depth;
            this.format = format;
        }

        /// <summary>
        /// This always makes a new texture, unlike Unity, which can hand back a matching one
        /// released earlier from its pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };

        /// <summary>
        /// The texture is destroyed at once here, unlike Unity, which keeps it in the pool for
        /// reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) { temp.Release(); DestroyImmediate(temp); } }

        public bool Create() => created = true;
        public bool IsCreated() => created;
        public void Release() => created = false;
    }

    public static partial class Graphics
    {
        /// <summary>Draws the source texture over the whole destination, each destination texel sampling the source at its centre.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // A null destination does nothing here, unlike Unity, which then draws to the screen.
            if (dest == null) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++) dest.pixels[y * dest.w + x] = source.Sample((x + 0.5f) / dest.w, (y + 0.5f) / dest.h);
            dest.Create();
        }
    }

    public partial class TextAsset : Object
    {
        readonly byte[] data;

        public TextAsset() : this("") { }
        public TextAsset(string text) => data = Encoding.UTF8.GetBytes(text ?? "");
        internal TextAsset(byte[] bytes) => data = (byte[])bytes.Clone();

        public string text => Encoding.UTF8.GetString(data);
        public byte[] bytes => (byte[])data.Clone();
        public long dataSize => data.Length;
        public override string ToString() => text;
    }
}
