// Stands in for Unity's UnityEngine.Texture, Texture2D and RenderTexture: pictures kept as pixel arrays (row 0 at the bottom), and Graphics.Blit copying between them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, BC7 = 25, R8 = 63, RG16 = 62 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, BGRA32 = 20 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        internal Color32[] m_pixels = new Color32[0];

        public virtual int width { get => m_width; set => throw new NotSupportedException("a texture's width is set by making or resizing it"); }
        public virtual int height { get => m_height; set => throw new NotSupportedException("a texture's height is set by making or resizing it"); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual bool isReadable => true;
        public Vector2 texelSize => new Vector2(m_width > 0 ? 1f / m_width : 0f, m_height > 0 ? 1f / m_height : 0f);
        public virtual int mipmapCount => 1;
        public uint updateCount { get; internal set; }
        /// <summary>
        /// The instance ID is wrapped as the pointer here, while Unity returns the graphics API's
        /// native texture handle.
        /// </summary>
        public IntPtr GetNativeTexturePtr() => new IntPtr(GetInstanceID());
        public void IncrementUpdateCount() => updateCount++;

        internal void Allocate(int w, int h)
        {
            m_width = Math.Max(0, w);
            m_height = Math.Max(0, h);
            m_pixels = new Color32[m_width * m_height];
        }

        internal override void OnCloned(Object original) => m_pixels = (Color32[])m_pixels.Clone();

        // The colour at a texture coordinate (0..1), sampled bilinearly with clamped edges.
        internal Color Sample(float u, float v, bool bilinear)
        {
            if (m_width == 0 || m_height == 0) return Color.clear;
            if (wrapMode == TextureWrapMode.Repeat) { u -= Mathf.Floor(u); v -= Mathf.Floor(v); }
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            if (!bilinear) return Px(Mathf.RoundToInt(fx), Mathf.RoundToInt(fy));
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.LerpUnclamped(Px(x0, y0), Px(x0 + 1, y0), tx);
            Color b = Color.LerpUnclamped(Px(x0, y0 + 1), Px(x0 + 1, y0 + 1), tx);
            return Color.LerpUnclamped(a, b, ty);
        }
        internal Color32 Px(int x, int y)
        {
            x = Mathf.Clamp(x, 0, m_width - 1);
            y = Mathf.Clamp(y, 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }
    }

    public class Texture2D : Texture
    {
        bool m_readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            m_mipChain = mipChain;
            Allocate(width, height);
            // a new Unity texture starts a uniform grey-white until written
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = new Color32(205, 205, 205, 205);
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount != 1, linear) { }

        readonly bool m_mipChain;
        public TextureFormat format { get; private set; }
        public override bool isReadable => m_readable;
        public override int mipmapCount => m_mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(m_width, m_height)), 2)) : 1;
        public bool alphaIsTransparency { get; set; }

        static Texture2D s_white, s_black, s_gray, s_red, s_normal;
        static Texture2D Solid(ref Texture2D cache, string name, Color32 c)
        {
            if (IsAlive(cache)) return cache;
            cache = new Texture2D(4, 4) { name = name };
            for (int i = 0; i < cache.m_pixels.Length; i++) cache.m_pixels[i] = c;
            return cache;
        }
        public static Texture2D whiteTexture => Solid(ref s_white, "UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => Solid(ref s_black, "UnityBlack", new Color32(0, 0, 0, 255));
        public static Texture2D grayTexture => Solid(ref s_gray, "UnityGrey", new Color32(128, 128, 128, 255));
        public static Texture2D redTexture => Solid(ref s_red, "UnityRed", new Color32(255, 0, 0, 255));
        public static Texture2D normalTexture => Solid(ref s_normal, "UnityNormalMap", new Color32(128, 128, 255, 255));

        void CheckReadable()
        {
            if (!m_readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge here, while Unity clamps
        /// or repeats them according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { CheckReadable(); return Px(x, y); }
        /// <summary>
        /// Only one mip level is kept, so the mip argument here and in the other mip overloads is
        /// ignored, while Unity reads or writes that level.
        /// </summary>
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
        public Color GetPixelBilinear(float u, float v) { CheckReadable(); return Sample(u, v, true); }
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            m_pixels[y * m_width + x] = color;
        }
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);

        public Color[] GetPixels() => GetPixels(0, 0, m_width, m_height);
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    r[j * blockWidth + i] = Px(x + i, y + j);
            return r;
        }
        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])m_pixels.Clone(); }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();

        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_width, m_height, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("SetPixels: the array is smaller than the block");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                {
                    int px = x + i, py = y + j;
                    if (px < 0 || py < 0 || px >= m_width || py >= m_height) continue;
                    m_pixels[py * m_width + px] = colors[j * blockWidth + i];
                }
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel) => SetPixels(x, y, blockWidth, blockHeight, colors);
        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, m_width, m_height, colors);
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("SetPixels32: the array is smaller than the block");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                {
                    int px = x + i, py = y + j;
                    if (px < 0 || py < 0 || px >= m_width || py >= m_height) continue;
                    m_pixels[py * m_width + px] = colors[j * blockWidth + i];
                }
        }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel) => SetPixels32(x, y, blockWidth, blockHeight, colors);

        // Raw bytes in the texture's format (RGBA32, ARGB32, RGB24, Alpha8 and R8 are understood), rows from the bottom.
        public void LoadRawTextureData(byte[] data)
        {
            int bpp = BytesPerPixel(format);
            if (data == null || data.Length < m_width * m_height * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < m_pixels.Length; i++)
            {
                int o = i * bpp;
                switch (format)
                {
                    case TextureFormat.ARGB32: m_pixels[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]); break;
                    case TextureFormat.BGRA32: m_pixels[i] = new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]); break;
                    case TextureFormat.RGB24: m_pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], 255); break;
                    case TextureFormat.Alpha8: m_pixels[i] = new Color32(255, 255, 255, data[o]); break;
                    case TextureFormat.R8: m_pixels[i] = new Color32(data[o], 0, 0, 255); break;
                    default: m_pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]); break;
                }
            }
        }
        /// <summary>
        /// This always gives four bytes per pixel in RGBA order, whatever the format, while Unity
        /// returns the bytes in the texture's own format, mip levels included.
        /// </summary>
        public byte[] GetRawTextureData()
        {
            var r = new byte[m_pixels.Length * 4];
            for (int i = 0; i < m_pixels.Length; i++) { var c = m_pixels[i]; r[i * 4] = c.r; r[i * 4 + 1] = c.g; r[i * 4 + 2] = c.b; r[i * 4 + 3] = c.a; }
            return r;
        }
        static int BytesPerPixel(TextureFormat f) => f == TextureFormat.RGB24 ? 3 : f == TextureFormat.Alpha8 || f == TextureFormat.R8 ? 1 : 4;

        // Uploading to the graphics card: nothing to do but note it; makeNoLongerReadable drops CPU access.
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            updateCount++;
            if (makeNoLongerReadable) m_readable = false;
        }

        public bool Reinitialize(int width, int height) { Allocate(width, height); return true; }
        /// <summary>
        /// hasMipMap is ignored, so mipmapCount keeps the value set when the texture was made,
        /// while in Unity it decides the new mip chain.
        /// </summary>
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; Allocate(width, height); return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

        // Copies a block of the active RenderTexture (the box counted from its bottom-left) to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        /// <summary>
        /// With no active RenderTexture the stub logs an error and copies nothing, while Unity then
        /// reads from the screen's back buffer.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            Texture src = RenderTexture.active;
            if (src == null) { Debug.LogError("ReadPixels was called to read pixels from system frame buffer, while not inside drawing frame."); return; }
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y), w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x < 0 || y < 0 || x >= src.m_width || y >= src.m_height) continue;
                    if (dx < 0 || dy < 0 || dx >= m_width || dy >= m_height) continue;
                    m_pixels[dy * m_width + dx] = src.m_pixels[y * src.m_width + x];
                }
        }

        /// <summary>
        /// The body is empty, so the pixels and format stay as they are, while Unity converts the
        /// texture to a compressed format.
        /// </summary>
        public void Compress(bool highQuality) { }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_pool = new List<RenderTexture>();
        bool m_created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            Allocate(width, height);
            this.depth = depth;
            this.format = format;
        }
        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.width, textureToCopy.height, textureToCopy.depth, textureToCopy.format) { }

        // The target that ReadPixels reads and cameras draw to.
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Setting a size reallocates and clears the pixels even after Create, while Unity refuses
        /// to resize a render texture that has already been created.
        /// </summary>
        public override int width { get => m_width; set => Allocate(value, m_height); }
        public override int height { get => m_height; set => Allocate(m_width, value); }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        /// <summary>
        /// This is always true, whatever readWrite was given, while in Unity it depends on the
        /// readWrite setting.
        /// </summary>
        public bool sRGB => true;
        internal bool m_pooled;

        public bool Create() { m_created = true; return true; }
        public bool IsCreated() => m_created;
        public void Release() { m_created = false; }
        public void DiscardContents() { }
        public void MarkRestoreExpected() { }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            s_pool.RemoveAll(r => !IsAlive(r));
            // A pooled buffer is matched on size and format only, with depth and readWrite not
            // compared, while Unity matches on the whole description of the texture.
            var rt = s_pool.Find(r => !r.m_pooled && r.m_width == width && r.m_height == height && r.format == format);
            if (rt == null)
            {
                rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer " + width + "x" + height };
                s_pool.Add(rt);
            }
            rt.m_pooled = true;
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.m_pooled = false; }
        internal static void Reset() { active = null; s_pool.Clear(); }
    }

    public static class Graphics
    {
        // Draws the source over the whole destination, stretched (sampled bilinearly); a null destination is the screen, not kept.
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest, mat, -1);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            // the material's colour tints the copy; its shader does nothing more here
            Color tint = mat != null && mat.HasProperty("_Color") ? mat.GetColor("_Color") : Color.white;
            Copy(source, dest, Vector2.one, Vector2.zero, tint);
        }
        /// <summary>
        /// This draws nothing, while Unity draws the source through the material into the current
        /// render target.
        /// </summary>
        public static void Blit(Texture source, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Copy(source, dest, scale, offset, Color.white);

        static void Copy(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset, Color tint)
        {
            // RenderTexture.active is left as it was, while Unity makes dest the active render
            // target after a Blit, so a ReadPixels straight after a Blit reads dest there but not
            // here.
            if (dest == null || source == null) return;
            bool bilinear = source.filterMode != FilterMode.Point;
            for (int y = 0; y < dest.m_height; y++)
                for (int x = 0; x < dest.m_width; x++)
                {
                    float u = (x + 0.5f) / dest.m_width * scale.x + offset.x;
                    float v = (y + 0.5f) / dest.m_height * scale.y + offset.y;
                    dest.m_pixels[y * dest.m_width + x] = source.Sample(u, v, bilinear) * tint;
                }
            dest.Create();
        }

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src == null || dst == null) return;
            if (src.m_width != dst.m_width || src.m_height != dst.m_height) throw new ArgumentException("CopyTexture: the sizes differ");
            Array.Copy(src.m_pixels, dst.m_pixels, src.m_pixels.Length);
        }
    }
}
