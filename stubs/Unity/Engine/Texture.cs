// Stand-in for the engine's textures: Texture, Texture2D, Texture3D, Texture2DArray, Cubemap and
// their enums. Pixels live in memory in the texture's own format (one pinned block holding the
// whole mip chain), so pixel reads and writes, raw data views and image files work for real.
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        YUY2 = 21, RGB9e5Float = 22, BC6H = 24, BC7 = 25, BC4 = 26, BC5 = 27, DXT1Crunched = 28, DXT5Crunched = 29,
        PVRTC_RGB2 = 30, PVRTC_RGBA2 = 31, PVRTC_RGB4 = 32, PVRTC_RGBA4 = 33, ETC_RGB4 = 34, EAC_R = 41, EAC_R_SIGNED = 42,
        EAC_RG = 43, EAC_RG_SIGNED = 44, ETC2_RGB = 45, ETC2_RGBA1 = 46, ETC2_RGBA8 = 47, ASTC_4x4 = 48, ASTC_5x5 = 49,
        ASTC_6x6 = 50, ASTC_8x8 = 51, ASTC_10x10 = 52, ASTC_12x12 = 53, RG16 = 62, R8 = 63, ETC_RGB4Crunched = 64,
        ETC2_RGBA8Crunched = 65, ASTC_HDR_4x4 = 66, ASTC_HDR_5x5 = 67, ASTC_HDR_6x6 = 68, ASTC_HDR_8x8 = 69,
        ASTC_HDR_10x10 = 70, ASTC_HDR_12x12 = 71, RG32 = 72, RGB48 = 73, RGBA64 = 74, R8_SIGNED = 75, RG16_SIGNED = 76,
        RGB24_SIGNED = 77, RGBA32_SIGNED = 78, R16_SIGNED = 79, RG32_SIGNED = 80, RGB48_SIGNED = 81, RGBA64_SIGNED = 82,
    }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public enum NPOTSupport { None = 0, Restricted = 1, Full = 2 }

    public abstract class Texture : Object
    {
        protected int m_Width, m_Height;
        private TextureWrapMode m_WrapU, m_WrapV, m_WrapW;

        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int masterTextureLimit { get; set; }
        public static int globalMipmapLimit { get; set; }
        public static bool allowThreadedTextureCreation => true;
        /// <summary>
        /// Both figures are always 0 in this stub; Unity reports the bytes its textures take.
        /// </summary>
        public static ulong currentTextureMemory => 0;
        public static ulong totalTextureMemory => 0;
        /// <summary>
        /// Does nothing in this stub; Unity clamps every texture's anisotropic level to these
        /// limits.
        /// </summary>
        public static void SetGlobalAnisotropicFilteringLimits(int forcedMin, int globalMax) { }

        public virtual int width { get => m_Width; set => throw new NotSupportedException("Can't set width of this texture"); }
        public virtual int height { get => m_Height; set => throw new NotSupportedException("Can't set height of this texture"); }
        public virtual TextureDimension dimension { get => TextureDimension.Tex2D; set => throw new NotSupportedException("Can't set dimension of this texture"); }
        public virtual bool isReadable => false;
        public virtual int mipmapCount => 1;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;
        public bool isDataSRGB => TexelCodec.IsSRGB(graphicsFormat);
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public Vector2 texelSize => new Vector2(1f / Math.Max(1, width), 1f / Math.Max(1, height));
        public uint updateCount { get; private set; }

        public TextureWrapMode wrapMode
        {
            get => m_WrapU;
            set { m_WrapU = m_WrapV = m_WrapW = value; }
        }

        public TextureWrapMode wrapModeU { get => m_WrapU; set => m_WrapU = value; }
        public TextureWrapMode wrapModeV { get => m_WrapV; set => m_WrapV = value; }
        public TextureWrapMode wrapModeW { get => m_WrapW; set => m_WrapW = value; }

        public void IncrementUpdateCount() => updateCount++;

        /// <summary>There is no graphics device, so no texture has a native handle.</summary>
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;

        // Texel index along one axis for GetPixel/GetPixelBilinear per the wrap mode.
        internal static int Wrap(int i, int size, TextureWrapMode mode)
        {
            if (size <= 1) return 0;
            switch (mode)
            {
                case TextureWrapMode.Repeat:
                    i %= size;
                    return i < 0 ? i + size : i;
                case TextureWrapMode.Mirror:
                {
                    int period = size * 2;
                    i %= period;
                    if (i < 0) i += period;
                    return i < size ? i : period - 1 - i;
                }
                case TextureWrapMode.MirrorOnce:
                    if (i < 0) i = -1 - i;
                    return Math.Min(i, size - 1);
                default:
                    return Math.Clamp(i, 0, size - 1);
            }
        }
    }

    /// <summary>The pixels of a texture: every mip level (and slice) of one format in one pinned block.</summary>
    internal sealed class TexelStore
    {
        internal TextureFormat format;
        internal int width, height, depth, mips;
        internal byte[] data;
        internal int[] levelOffset;

        internal TexelStore Copy()
        {
            var c = (TexelStore)MemberwiseClone();
            c.data = GC.AllocateArray<byte>(data.Length, pinned: true);
            Buffer.BlockCopy(data, 0, c.data, 0, data.Length);
            return c;
        }

        internal TexelStore(int width, int height, int depth, TextureFormat format, int mips)
        {
            if (width <= 0 || height <= 0 || depth <= 0) throw new ArgumentException("Texture dimensions must be positive");
            this.width = width; this.height = height; this.depth = depth; this.format = format;
            this.mips = Math.Clamp(mips, 1, TexelCodec.MaxMips(width, height));
            levelOffset = new int[this.mips + 1];
            long total = 0;
            for (int m = 0; m < this.mips; m++)
            {
                levelOffset[m] = checked((int)total);
                total += (long)TexelCodec.LevelBytes(format, W(m), H(m)) * depth;
            }
            levelOffset[this.mips] = checked((int)total);
            data = GC.AllocateArray<byte>((int)total, pinned: true);
        }

        internal int W(int mip) => Math.Max(1, width >> mip);
        internal int H(int mip) => Math.Max(1, height >> mip);
        internal int LevelBytes(int mip) => levelOffset[mip + 1] - levelOffset[mip];
        internal int SliceBytes(int mip) => LevelBytes(mip) / depth;

        internal void CheckMip(int mip)
        {
            if (mip < 0 || mip >= mips) throw new ArgumentException($"Invalid mip level {mip}; the texture has {mips}.");
        }

        internal int Offset(int x, int y, int slice, int mip) =>
            levelOffset[mip] + slice * SliceBytes(mip) + (y * W(mip) + x) * TexelCodec.PixelBytes(format);

        internal Color Get(int x, int y, int slice, int mip) => TexelCodec.Read(format, data, Offset(x, y, slice, mip));
        internal void Set(int x, int y, int slice, int mip, Color c) => TexelCodec.Write(format, data, Offset(x, y, slice, mip), c);

        internal Color[] GetBlock(int x, int y, int w, int h, int slice, int mip)
        {
            CheckMip(mip);
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > W(mip) || y + h > H(mip))
                throw new ArgumentException("Texture rectangle is out of bounds");
            var r = new Color[w * h];
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++) r[j * w + i] = Get(x + i, y + j, slice, mip);
            return r;
        }

        internal void SetBlock(int x, int y, int w, int h, int slice, int mip, Color[] colors)
        {
            CheckMip(mip);
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > W(mip) || y + h > H(mip))
                throw new ArgumentException("Texture rectangle is out of bounds");
            if (colors.Length < w * h) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++) Set(x + i, y + j, slice, mip, colors[j * w + i]);
        }

        /// <summary>Fills levels 1.. from level 0 with a 2x2 box filter (uncompressed formats only).</summary>
        internal void BuildMips()
        {
            if (TexelCodec.IsCompressed(format)) return;
            for (int m = 1; m < mips; m++)
                for (int s = 0; s < depth; s++)
                {
                    int pw = W(m - 1), ph = H(m - 1);
                    for (int y = 0; y < H(m); y++)
                        for (int x = 0; x < W(m); x++)
                        {
                            int x0 = Math.Min(x * 2, pw - 1), x1 = Math.Min(x * 2 + 1, pw - 1);
                            int y0 = Math.Min(y * 2, ph - 1), y1 = Math.Min(y * 2 + 1, ph - 1);
                            Color c = (Get(x0, y0, s, m - 1) + Get(x1, y0, s, m - 1) + Get(x0, y1, s, m - 1) + Get(x1, y1, s, m - 1)) * 0.25f;
                            Set(x, y, s, m, c);
                        }
                }
        }

        internal NativeArray<T> View<T>(int offset, int bytes) where T : struct =>
            NativeArray<T>.View(data, offset, bytes / Unsafe.SizeOf<T>());

        internal void Load(ReadOnlySpan<byte> src)
        {
            if (src.Length < data.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            src.Slice(0, data.Length).CopyTo(data);
        }
    }

    public class Texture2D : Texture
    {
        internal TexelStore m_Store;
        private bool m_Readable = true;
        private bool m_Linear;

        private static Texture2D s_White, s_Black, s_Gray, s_Red, s_Normal, s_LinearGray;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }

        /// <summary>
        /// createUninitialized is ignored here, and the pixels always start zeroed; in Unity the
        /// flag leaves the pixel memory uninitialized.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear, bool createUninitialized)
            : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            Init(width, height, textureFormat, mipCount);
            m_Linear = linear;
        }

        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
            : this(width, height, TexelCodec.FromGraphicsFormat(format), (flags & TextureCreationFlags.MipChain) != 0 ? -1 : 1, !TexelCodec.IsSRGB(format)) { }

        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags)
            : this(width, height, TexelCodec.FromGraphicsFormat(format), mipCount, !TexelCodec.IsSRGB(format)) { }

        private void Init(int w, int h, TextureFormat f, int mipCount)
        {
            m_Store = new TexelStore(w, h, 1, f, mipCount < 0 ? TexelCodec.MaxMips(w, h) : Math.Max(1, mipCount));
            m_Width = w;
            m_Height = h;
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy.m_Store = m_Store.Copy();
            return copy;
        }

        public TextureFormat format => m_Store.format;
        public override int mipmapCount => m_Store.mips;
        public override bool isReadable => m_Readable;
        public override GraphicsFormat graphicsFormat => TexelCodec.ToGraphicsFormat(format, m_Linear);
        public bool alphaIsTransparency { get; set; }
        public bool streamingMipmaps => false;
        public int requestedMipmapLevel { get; set; }
        public int minimumMipmapLevel { get; set; }
        public bool isPreProcessed => false;

        private static Texture2D Solid(ref Texture2D slot, string name, Color c)
        {
            if (slot == null)
            {
                var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
                t.m_Store.SetBlock(0, 0, 4, 4, 0, 0, Filled(16, c));
                slot = t;
            }
            return slot;
        }

        private static Color[] Filled(int n, Color c)
        {
            var a = new Color[n];
            Array.Fill(a, c);
            return a;
        }

        public static Texture2D whiteTexture => Solid(ref s_White, "UnityWhite", Color.white);
        public static Texture2D blackTexture => Solid(ref s_Black, "UnityBlack", new Color(0f, 0f, 0f, 0f));
        public static Texture2D grayTexture => Solid(ref s_Gray, "UnityGrey", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        public static Texture2D linearGrayTexture => Solid(ref s_LinearGray, "UnityLinearGrey", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        public static Texture2D redTexture => Solid(ref s_Red, "UnityRed", Color.red);
        public static Texture2D normalTexture => Solid(ref s_Normal, "UnityNormalMap", new Color(0.5f, 0.5f, 1f, 0.5f));

        private void CheckReadable()
        {
            if (!m_Readable)
                throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        // ----- pixels -----------------------------------------------------------------------

        public Color GetPixel(int x, int y) => GetPixel(x, y, 0);

        public Color GetPixel(int x, int y, int mipLevel)
        {
            CheckReadable();
            m_Store.CheckMip(mipLevel);
            int w = m_Store.W(mipLevel), h = m_Store.H(mipLevel);
            return m_Store.Get(Wrap(x, w, wrapModeU), Wrap(y, h, wrapModeV), 0, mipLevel);
        }

        public Color GetPixelBilinear(float u, float v) => GetPixelBilinear(u, v, 0);

        public Color GetPixelBilinear(float u, float v, int mipLevel)
        {
            CheckReadable();
            m_Store.CheckMip(mipLevel);
            int w = m_Store.W(mipLevel), h = m_Store.H(mipLevel);
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color c00 = m_Store.Get(Wrap(x0, w, wrapModeU), Wrap(y0, h, wrapModeV), 0, mipLevel);
            Color c10 = m_Store.Get(Wrap(x0 + 1, w, wrapModeU), Wrap(y0, h, wrapModeV), 0, mipLevel);
            Color c01 = m_Store.Get(Wrap(x0, w, wrapModeU), Wrap(y0 + 1, h, wrapModeV), 0, mipLevel);
            Color c11 = m_Store.Get(Wrap(x0 + 1, w, wrapModeU), Wrap(y0 + 1, h, wrapModeV), 0, mipLevel);
            return Color.Lerp(Color.Lerp(c00, c10, tx), Color.Lerp(c01, c11, tx), ty);
        }

        public void SetPixel(int x, int y, Color color) => SetPixel(x, y, color, 0);

        public void SetPixel(int x, int y, Color color, int mipLevel)
        {
            CheckReadable();
            m_Store.CheckMip(mipLevel);
            if (x < 0 || y < 0 || x >= m_Store.W(mipLevel) || y >= m_Store.H(mipLevel)) return;
            m_Store.Set(x, y, 0, mipLevel, color);
        }

        public Color[] GetPixels() => GetPixels(0);

        public Color[] GetPixels(int miplevel)
        {
            CheckReadable();
            m_Store.CheckMip(miplevel);
            return m_Store.GetBlock(0, 0, m_Store.W(miplevel), m_Store.H(miplevel), 0, miplevel);
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) => GetPixels(x, y, blockWidth, blockHeight, 0);

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel)
        {
            CheckReadable();
            return m_Store.GetBlock(x, y, blockWidth, blockHeight, 0, miplevel);
        }

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);

        public void SetPixels(Color[] colors, int miplevel)
        {
            CheckReadable();
            m_Store.CheckMip(miplevel);
            m_Store.SetBlock(0, 0, m_Store.W(miplevel), m_Store.H(miplevel), 0, miplevel, colors);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) => SetPixels(x, y, blockWidth, blockHeight, colors, 0);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel)
        {
            CheckReadable();
            m_Store.SetBlock(x, y, blockWidth, blockHeight, 0, miplevel, colors);
        }

        public Color32[] GetPixels32() => GetPixels32(0);
        public Color32[] GetPixels32(int miplevel) => Array.ConvertAll(GetPixels(miplevel), c => (Color32)c);

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels(Array.ConvertAll(colors, c => (Color)c), miplevel);

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors) => SetPixels32(x, y, blockWidth, blockHeight, colors, 0);

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel) =>
            SetPixels(x, y, blockWidth, blockHeight, Array.ConvertAll(colors, c => (Color)c), miplevel);

        // ----- raw data ---------------------------------------------------------------------

        public byte[] GetRawTextureData()
        {
            CheckReadable();
            return (byte[])m_Store.data.Clone();
        }

        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            CheckReadable();
            return m_Store.View<T>(0, m_Store.data.Length);
        }

        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            CheckReadable();
            m_Store.CheckMip(mipLevel);
            return m_Store.View<T>(m_Store.levelOffset[mipLevel], m_Store.LevelBytes(mipLevel));
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            CheckReadable();
            m_Store.CheckMip(mipLevel);
            ReadOnlySpan<byte> bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, sourceDataStartIndex, data.Length - sourceDataStartIndex));
            int n = m_Store.LevelBytes(mipLevel);
            if (bytes.Length < n) throw new ArgumentException("SetPixelData: not enough data provided (will result in overread).");
            bytes.Slice(0, n).CopyTo(new Span<byte>(m_Store.data, m_Store.levelOffset[mipLevel], n));
        }

        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct =>
            SetPixelData(data.ToArray(), mipLevel, sourceDataStartIndex);

        public void LoadRawTextureData(byte[] data)
        {
            CheckReadable();
            m_Store.Load(data);
        }

        public void LoadRawTextureData<T>(NativeArray<T> data) where T : struct
        {
            CheckReadable();
            m_Store.Load(System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data.ToArray())));
        }

        public unsafe void LoadRawTextureData(IntPtr data, int size)
        {
            CheckReadable();
            m_Store.Load(new ReadOnlySpan<byte>((void*)data, size));
        }

        // ----- whole texture ----------------------------------------------------------------

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (updateMipmaps) m_Store.BuildMips();
            if (makeNoLongerReadable) m_Readable = false;
            IncrementUpdateCount();
        }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, mipmapCount > 1);

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            CheckReadable();
            Init(width, height, format, hasMipMap ? -1 : 1);
            return true;
        }

        public bool Reinitialize(int width, int height, GraphicsFormat format, bool hasMipMap)
        {
            m_Linear = !TexelCodec.IsSRGB(format);
            return Reinitialize(width, height, TexelCodec.FromGraphicsFormat(format), hasMipMap);
        }

        [Obsolete("Texture2D.Resize(int, int) has been renamed to Reinitialize.")]
        public bool Resize(int width, int height) => Reinitialize(width, height);

        [Obsolete("Texture2D.Resize(int, int, TextureFormat, bool) has been renamed to Reinitialize.")]
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

        /// <summary>Block compression needs a graphics device; the texture keeps its format.</summary>
        public void Compress(bool highQuality) { }

        /// <summary>Copies from the active render texture (nothing is drawn to a screen here).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            // With no active render texture, this stub writes black; Unity reads the screen's back
            // buffer instead.
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int dx = destX + i, dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    Color c = rt != null ? rt.ReadTexel(sx + i, sy + j) : Color.black;
                    m_Store.Set(dx, dy, 0, 0, c);
                }
            if (recalculateMipMaps) m_Store.BuildMips();
        }

        public Rect[] PackTextures(Texture2D[] textures, int padding) => PackTextures(textures, padding, 2048, false);
        public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize) => PackTextures(textures, padding, maximumAtlasSize, false);

        /// <summary>Shelf packing of the sources into this texture, in uv rectangles.</summary>
        public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize, bool makeNoLongerReadable)
        {
            int size = 1;
            Rect[] rects;
            while (true)
            {
                rects = new Rect[textures.Length];
                int x = 0, y = 0, row = 0;
                bool fits = true;
                for (int i = 0; i < textures.Length && fits; i++)
                {
                    int w = textures[i].width, h = textures[i].height;
                    if (x + w > size) { x = 0; y += row + padding; row = 0; }
                    if (x + w > size || y + h > size) fits = false;
                    rects[i] = new Rect(x, y, w, h);
                    x += w + padding;
                    row = Math.Max(row, h);
                }
                if (fits || size >= maximumAtlasSize) break;
                size *= 2;
            }
            Reinitialize(size, size, TextureFormat.RGBA32, mipmapCount > 1);
            for (int i = 0; i < textures.Length; i++)
            {
                Rect r = rects[i];
                // Sources that still do not fit at maximumAtlasSize are cropped at the atlas edge,
                // and the returned rect keeps their full size. Unity scales the sources down to
                // fit instead.
                int w = Math.Min((int)r.width, size - (int)r.x), h = Math.Min((int)r.height, size - (int)r.y);
                if (w > 0 && h > 0) m_Store.SetBlock((int)r.x, (int)r.y, w, h, 0, 0, textures[i].GetPixels(0, 0, w, h));
                rects[i] = new Rect(r.x / size, r.y / size, r.width / size, r.height / size);
            }
            Apply(true, makeNoLongerReadable);
            return rects;
        }

        // For decoding image files into this texture.
        internal void Replace(int width, int height, TextureFormat format, byte[] topDownPixels, bool markNonReadable)
        {
            int mips = mipmapCount > 1 ? -1 : 1;
            Init(width, height, format, mips);
            int row = width * TexelCodec.PixelBytes(format);
            for (int y = 0; y < height; y++)
                Buffer.BlockCopy(topDownPixels, (height - 1 - y) * row, m_Store.data, y * row, row);
            m_Store.BuildMips();
            m_Readable = !markNonReadable;
            IncrementUpdateCount();
        }
    }

    public sealed class Texture3D : Texture
    {
        internal TexelStore m_Store;
        private bool m_Readable = true;
        private readonly bool m_Linear;

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
            : this(width, height, depth, textureFormat, mipChain ? -1 : 1) { }

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, int mipCount)
        {
            m_Store = new TexelStore(width, height, depth, textureFormat, mipCount < 0 ? TexelCodec.MaxMips(width, height) : mipCount);
            m_Width = width;
            m_Height = height;
            m_Linear = true;
        }

        public Texture3D(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags)
            : this(width, height, depth, TexelCodec.FromGraphicsFormat(format), (flags & TextureCreationFlags.MipChain) != 0) { }

        internal override Object CloneAsset()
        {
            var copy = (Texture3D)base.CloneAsset();
            copy.m_Store = m_Store.Copy();
            return copy;
        }

        public int depth => m_Store.depth;
        public TextureFormat format => m_Store.format;
        public override TextureDimension dimension { get => TextureDimension.Tex3D; set => throw new NotSupportedException("Can't set dimension of this texture"); }
        public override int mipmapCount => m_Store.mips;
        public override bool isReadable => m_Readable;
        public override GraphicsFormat graphicsFormat => TexelCodec.ToGraphicsFormat(format, m_Linear);

        private void CheckReadable()
        {
            if (!m_Readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        public Color GetPixel(int x, int y, int z) => GetPixel(x, y, z, 0);

        public Color GetPixel(int x, int y, int z, int mipLevel)
        {
            CheckReadable();
            return m_Store.Get(Wrap(x, m_Store.W(mipLevel), wrapModeU), Wrap(y, m_Store.H(mipLevel), wrapModeV), Wrap(z, depth, wrapModeW), mipLevel);
        }

        public void SetPixel(int x, int y, int z, Color color) => SetPixel(x, y, z, color, 0);

        public void SetPixel(int x, int y, int z, Color color, int mipLevel)
        {
            CheckReadable();
            if (x < 0 || y < 0 || z < 0 || x >= m_Store.W(mipLevel) || y >= m_Store.H(mipLevel) || z >= depth) return;
            m_Store.Set(x, y, z, mipLevel, color);
        }

        public Color[] GetPixels() => GetPixels(0);

        public Color[] GetPixels(int miplevel)
        {
            CheckReadable();
            int w = m_Store.W(miplevel), h = m_Store.H(miplevel);
            var r = new Color[w * h * depth];
            for (int z = 0; z < depth; z++) Array.Copy(m_Store.GetBlock(0, 0, w, h, z, miplevel), 0, r, z * w * h, w * h);
            return r;
        }

        public Color32[] GetPixels32() => Array.ConvertAll(GetPixels(0), c => (Color32)c);
        public Color32[] GetPixels32(int miplevel) => Array.ConvertAll(GetPixels(miplevel), c => (Color32)c);

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);

        public void SetPixels(Color[] colors, int miplevel)
        {
            CheckReadable();
            int w = m_Store.W(miplevel), h = m_Store.H(miplevel);
            if (colors.Length < w * h * depth) throw new ArgumentException("Array size must be at least width*height*depth");
            var slice = new Color[w * h];
            for (int z = 0; z < depth; z++)
            {
                Array.Copy(colors, z * w * h, slice, 0, w * h);
                m_Store.SetBlock(0, 0, w, h, z, miplevel, slice);
            }
        }

        public void SetPixels32(Color32[] colors) => SetPixels(Array.ConvertAll(colors, c => (Color)c), 0);
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels(Array.ConvertAll(colors, c => (Color)c), miplevel);

        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            CheckReadable();
            m_Store.CheckMip(mipLevel);
            return m_Store.View<T>(m_Store.levelOffset[mipLevel], m_Store.LevelBytes(mipLevel));
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            CheckReadable();
            m_Store.CheckMip(mipLevel);
            ReadOnlySpan<byte> bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, sourceDataStartIndex, data.Length - sourceDataStartIndex));
            int n = m_Store.LevelBytes(mipLevel);
            if (bytes.Length < n) throw new ArgumentException("SetPixelData: not enough data provided (will result in overread).");
            bytes.Slice(0, n).CopyTo(new Span<byte>(m_Store.data, m_Store.levelOffset[mipLevel], n));
        }

        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct =>
            SetPixelData(data.ToArray(), mipLevel, sourceDataStartIndex);

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (updateMipmaps) m_Store.BuildMips();
            if (makeNoLongerReadable) m_Readable = false;
            IncrementUpdateCount();
        }
    }

    public sealed class Texture2DArray : Texture
    {
        internal TexelStore m_Store;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
            : this(width, height, depth, textureFormat, mipChain, false) { }

        /// <summary>
        /// linear is ignored. The class keeps the base graphicsFormat, so it always reports
        /// R8G8B8A8_SRGB whatever the format; Unity reports the array's real format.
        /// </summary>
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Store = new TexelStore(width, height, depth, textureFormat, mipChain ? TexelCodec.MaxMips(width, height) : 1);
            m_Width = width;
            m_Height = height;
        }

        public int depth => m_Store.depth;
        public TextureFormat format => m_Store.format;
        public override TextureDimension dimension { get => TextureDimension.Tex2DArray; set => throw new NotSupportedException("Can't set dimension of this texture"); }
        public override int mipmapCount => m_Store.mips;
        public override bool isReadable => true;

        public Color[] GetPixels(int arrayElement) => GetPixels(arrayElement, 0);
        public Color[] GetPixels(int arrayElement, int miplevel) => m_Store.GetBlock(0, 0, m_Store.W(miplevel), m_Store.H(miplevel), arrayElement, miplevel);
        public void SetPixels(Color[] colors, int arrayElement) => SetPixels(colors, arrayElement, 0);
        public void SetPixels(Color[] colors, int arrayElement, int miplevel) => m_Store.SetBlock(0, 0, m_Store.W(miplevel), m_Store.H(miplevel), arrayElement, miplevel, colors);
        public Color32[] GetPixels32(int arrayElement) => Array.ConvertAll(GetPixels(arrayElement, 0), c => (Color32)c);
        public void SetPixels32(Color32[] colors, int arrayElement) => SetPixels(Array.ConvertAll(colors, c => (Color)c), arrayElement, 0);
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        /// <summary>
        /// makeNoLongerReadable is ignored and isReadable stays true; in Unity the flag makes the
        /// texture unreadable from scripts.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (updateMipmaps) m_Store.BuildMips();
            IncrementUpdateCount();
        }
    }

    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public sealed class Cubemap : Texture
    {
        internal TexelStore m_Store;

        /// <summary>
        /// The class keeps the base graphicsFormat, so it always reports R8G8B8A8_SRGB whatever the
        /// format; Unity reports the cubemap's real format.
        /// </summary>
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            m_Store = new TexelStore(width, width, 6, textureFormat, mipChain ? TexelCodec.MaxMips(width, width) : 1);
            m_Width = m_Height = width;
        }

        public TextureFormat format => m_Store.format;
        public override TextureDimension dimension { get => TextureDimension.Cube; set => throw new NotSupportedException("Can't set dimension of this texture"); }
        public override int mipmapCount => m_Store.mips;
        public override bool isReadable => true;

        public Color GetPixel(CubemapFace face, int x, int y) => m_Store.Get(Math.Clamp(x, 0, m_Width - 1), Math.Clamp(y, 0, m_Height - 1), (int)face, 0);
        public void SetPixel(CubemapFace face, int x, int y, Color color) => m_Store.Set(x, y, (int)face, 0, color);
        public Color[] GetPixels(CubemapFace face) => GetPixels(face, 0);
        public Color[] GetPixels(CubemapFace face, int miplevel) => m_Store.GetBlock(0, 0, m_Store.W(miplevel), m_Store.H(miplevel), (int)face, miplevel);
        public void SetPixels(Color[] colors, CubemapFace face) => SetPixels(colors, face, 0);
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel) => m_Store.SetBlock(0, 0, m_Store.W(miplevel), m_Store.H(miplevel), (int)face, miplevel, colors);
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        /// <summary>
        /// makeNoLongerReadable is ignored and isReadable stays true, unlike Unity, where the flag
        /// makes the cubemap unreadable from scripts.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (updateMipmaps) m_Store.BuildMips();
            IncrementUpdateCount();
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1, DontInitializePixels = 4, Crunch = 64, DontUploadUponCreate = 1024, IgnoreMipmapLimit = 2048 }

    public enum GraphicsFormat
    {
        None = 0,
        R8_SRGB = 1, R8G8_SRGB = 2, R8G8B8_SRGB = 3, R8G8B8A8_SRGB = 4,
        R8_UNorm = 5, R8G8_UNorm = 6, R8G8B8_UNorm = 7, R8G8B8A8_UNorm = 8,
        R8_SNorm = 9, R8G8_SNorm = 10, R8G8B8_SNorm = 11, R8G8B8A8_SNorm = 12,
        R8_UInt = 13, R8G8_UInt = 14, R8G8B8_UInt = 15, R8G8B8A8_UInt = 16,
        R8_SInt = 17, R8G8_SInt = 18, R8G8B8_SInt = 19, R8G8B8A8_SInt = 20,
        R16_UNorm = 21, R16G16_UNorm = 22, R16G16B16_UNorm = 23, R16G16B16A16_UNorm = 24,
        R16_SNorm = 25, R16G16_SNorm = 26, R16G16B16_SNorm = 27, R16G16B16A16_SNorm = 28,
        R16_UInt = 29, R16G16_UInt = 30, R16G16B16_UInt = 31, R16G16B16A16_UInt = 32,
        R16_SInt = 33, R16G16_SInt = 34, R16G16B16_SInt = 35, R16G16B16A16_SInt = 36,
        R32_UInt = 37, R32G32_UInt = 38, R32G32B32_UInt = 39, R32G32B32A32_UInt = 40,
        R32_SInt = 41, R32G32_SInt = 42, R32G32B32_SInt = 43, R32G32B32A32_SInt = 44,
        R16_SFloat = 45, R16G16_SFloat = 46, R16G16B16_SFloat = 47, R16G16B16A16_SFloat = 48,
        R32_SFloat = 49, R32G32_SFloat = 50, R32G32B32_SFloat = 51, R32G32B32A32_SFloat = 52,
        B8G8R8_SRGB = 56, B8G8R8A8_SRGB = 57, B8G8R8_UNorm = 58, B8G8R8A8_UNorm = 59,
        B10G11R11_UFloatPack32 = 74, A2B10G10R10_UNormPack32 = 64,
        D16_UNorm = 90, D24_UNorm = 91, D24_UNorm_S8_UInt = 92, D32_SFloat = 93, D32_SFloat_S8_UInt = 94, S8_UInt = 95,
        RGBA_DXT1_SRGB = 96, RGBA_DXT1_UNorm = 97, RGBA_DXT3_SRGB = 98, RGBA_DXT3_UNorm = 99,
        RGBA_DXT5_SRGB = 100, RGBA_DXT5_UNorm = 101, R_BC4_UNorm = 102, R_BC4_SNorm = 103, RG_BC5_UNorm = 104,
        RG_BC5_SNorm = 105, RGB_BC6H_UFloat = 106, RGB_BC6H_SFloat = 107, RGBA_BC7_SRGB = 108, RGBA_BC7_UNorm = 109,
    }

    public enum FormatUsage { Sample = 0, Linear = 1, Sparse = 2, Render = 3, Blend = 4, GetPixels = 5, SetPixels = 6, SetPixels32 = 7, ReadPixels = 8, LoadStore = 9, MSAA2x = 10, MSAA4x = 11, MSAA8x = 12, StencilSampling = 13 }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
}
