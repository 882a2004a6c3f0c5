// Stand-in for the engine's RenderTexture: a texture whose texels are kept in memory as colours
// (cleared to transparent black on creation); nothing renders into it except the copies made by
// Graphics.Blit and the clear of a camera's Render. The active render texture is what
// Texture2D.ReadPixels reads from.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15,
        R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24,
        RG16 = 25, BGRA10101010_XR = 26, BGR101010_XR = 27, R16 = 28,
    }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public enum RenderTextureMemoryless { None = 0, Color = 1, Depth = 2, MSAA = 4 }

    public enum VRTextureUsage { None = 0, OneEye = 1, TwoEyes = 2, DeviceSpecific = 3 }

    [Flags]
    public enum RenderTextureCreationFlags { MipMap = 1, AutoGenerateMips = 2, SRGB = 4, EyeTexture = 8, EnableRandomWrite = 16, CreatedFromScript = 32, AllowVerticalFlip = 128, NoResolvedColorSurface = 256, DynamicallyScalable = 1024, BindMS = 2048 }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat) : this(width, height, colorFormat, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this(width, height, colorFormat, depthBufferBits, 1) { }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits, int mipCount)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            this.mipCount = mipCount;
            volumeDepth = 1;
            msaaSamples = 1;
            dimension = TextureDimension.Tex2D;
            sRGB = colorFormat == RenderTextureFormat.ARGB32 || colorFormat == RenderTextureFormat.Default || colorFormat == RenderTextureFormat.BGRA32;
            useMipMap = false;
            autoGenerateMips = true;
            enableRandomWrite = false;
            bindMS = false;
            useDynamicScale = false;
            memoryless = RenderTextureMemoryless.None;
            vrUsage = VRTextureUsage.None;
            shadowSamplingMode = ShadowSamplingMode.None;
        }

        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int mipCount { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public GraphicsFormat graphicsFormat
        {
            get => TexelCodec.ToGraphicsFormat(TexelCodec.FromRenderFormat(colorFormat), !sRGB);
            set => colorFormat = RenderTexture.FromGraphicsFormat(value);
        }
        public int depthBufferBits { get; set; }
        public TextureDimension dimension { get; set; }
        public ShadowSamplingMode shadowSamplingMode { get; set; }
        public VRTextureUsage vrUsage { get; set; }
        public RenderTextureMemoryless memoryless { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool bindMS { get; set; }
        public bool useDynamicScale { get; set; }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();
        private static RenderTexture s_Active;

        private Color[] m_Texels;
        private int m_VolumeDepth = 1;
        private TextureDimension m_Dimension = TextureDimension.Tex2D;
        private bool m_Temporary;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
            sRGB = readWrite != RenderTextureReadWrite.Linear;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, int mipCount) : this(width, height, depth, format)
        {
            // Only whether mips are used is kept, so any count other than 1 gives the full chain
            // in mipmapCount. Unity keeps the requested count.
            useMipMap = mipCount != 1;
        }

        public RenderTexture(int width, int height, int depth, GraphicsFormat format) : this(width, height, depth, FromGraphicsFormat(format))
        {
            sRGB = TexelCodec.IsSRGB(format);
        }

        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat)
        {
            descriptor = desc;
        }

        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.descriptor) { }

        internal static RenderTextureFormat FromGraphicsFormat(GraphicsFormat f) => TexelCodec.FromGraphicsFormat(f) switch
        {
            TextureFormat.RGBAHalf => RenderTextureFormat.ARGBHalf,
            TextureFormat.RGBAFloat => RenderTextureFormat.ARGBFloat,
            TextureFormat.RFloat => RenderTextureFormat.RFloat,
            TextureFormat.RHalf => RenderTextureFormat.RHalf,
            TextureFormat.RGFloat => RenderTextureFormat.RGFloat,
            TextureFormat.RGHalf => RenderTextureFormat.RGHalf,
            TextureFormat.R8 => RenderTextureFormat.R8,
            _ => RenderTextureFormat.ARGB32,
        };

        public static RenderTexture active
        {
            get => s_Active != null ? s_Active : null;
            set => s_Active = value;
        }

        public override int width
        {
            get => m_Width;
            set { if (m_Width != value) { m_Width = value; m_Texels = null; } }
        }

        public override int height
        {
            get => m_Height;
            set { if (m_Height != value) { m_Height = value; m_Texels = null; } }
        }

        public override TextureDimension dimension
        {
            get => m_Dimension;
            set => m_Dimension = value;
        }

        public int volumeDepth
        {
            get => m_VolumeDepth;
            set { if (m_VolumeDepth != value) { m_VolumeDepth = Math.Max(1, value); m_Texels = null; } }
        }

        public int depth { get; set; }
        public int depthBufferBits { get => depth; set => depth = value; }
        public RenderTextureFormat format { get; set; }
        public override GraphicsFormat graphicsFormat => TexelCodec.ToGraphicsFormat(TexelCodec.FromRenderFormat(format), !sRGB);
        public GraphicsFormat depthStencilFormat { get; set; }
        public bool sRGB { get; private set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public bool useDynamicScale { get; set; }
        public bool bindTextureMS { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool isPowerOfTwo { get; set; }
        public VRTextureUsage vrUsage { get; set; }
        public RenderTextureMemoryless memorylessMode { get; set; }
        public override bool isReadable => false;
        public override int mipmapCount => useMipMap ? TexelCodec.MaxMips(m_Width, m_Height) : 1;

        public RenderTextureDescriptor descriptor
        {
            get => new RenderTextureDescriptor(m_Width, m_Height, format, depth)
            {
                volumeDepth = m_VolumeDepth, dimension = m_Dimension, sRGB = sRGB, useMipMap = useMipMap,
                autoGenerateMips = autoGenerateMips, enableRandomWrite = enableRandomWrite, msaaSamples = antiAliasing,
                mipCount = useMipMap ? -1 : 1, useDynamicScale = useDynamicScale, vrUsage = vrUsage, memoryless = memorylessMode,
            };
            // vrUsage, memoryless and useDynamicScale in the descriptor are not kept by this
            // setter, unlike Unity, which applies the whole descriptor.
            set
            {
                width = value.width;
                height = value.height;
                format = value.colorFormat;
                depth = value.depthBufferBits;
                volumeDepth = value.volumeDepth;
                m_Dimension = value.dimension;
                sRGB = value.sRGB;
                useMipMap = value.useMipMap;
                autoGenerateMips = value.autoGenerateMips;
                enableRandomWrite = value.enableRandomWrite;
                antiAliasing = Math.Max(1, value.msaaSamples);
            }
        }

        public bool Create()
        {
            if (m_Width <= 0 || m_Height <= 0) return false;
            if (m_Texels == null) m_Texels = new Color[(long)m_Width * m_Height * m_VolumeDepth];
            return true;
        }

        public bool IsCreated() => m_Texels != null;
        public void Release() => m_Texels = null;
        public void DiscardContents() { }
        public void DiscardContents(bool discardColor, bool discardDepth) { }
        public void MarkRestoreExpected() { }
        public void ResolveAntiAliasedSurface() { }
        /// <summary>
        /// No mip levels are stored here, so this does nothing. Unity fills the lower levels from
        /// the top one.
        /// </summary>
        public void GenerateMips() { }
        public void SetGlobalShaderProperty(string propertyName) => Shader.SetGlobalTexture(propertyName, this);

        // ----- texels (for Blit, ReadPixels and camera clears) ------------------------------

        internal Color ReadTexel(int x, int y, int slice = 0)
        {
            if (m_Texels == null || x < 0 || y < 0 || x >= m_Width || y >= m_Height || slice < 0 || slice >= m_VolumeDepth) return Color.clear;
            return m_Texels[((long)slice * m_Height + y) * m_Width + x];
        }

        internal void WriteTexel(int x, int y, Color c, int slice = 0)
        {
            if (!Create() || x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Texels[((long)slice * m_Height + y) * m_Width + x] = c;
        }

        internal void Fill(Color c)
        {
            if (Create()) Array.Fill(m_Texels, c);
        }

        internal Color Sample(float u, float v)
        {
            float fx = u * m_Width - 0.5f, fy = v * m_Height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color At(int x, int y) => ReadTexel(Wrap(x, m_Width, wrapModeU), Wrap(y, m_Height, wrapModeV));
            return Color.Lerp(Color.Lerp(At(x0, y0), At(x0 + 1, y0), tx), Color.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx), ty);
        }

        // ----- temporaries ------------------------------------------------------------------

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format, readWrite, 1);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            bool srgb = readWrite != RenderTextureReadWrite.Linear;
            for (int i = 0; i < s_Pool.Count; i++)
            {
                var rt = s_Pool[i];
                if (rt == null) { s_Pool.RemoveAt(i--); continue; }
                if (rt.m_Width == width && rt.m_Height == height && rt.depth == depthBuffer && rt.format == format && rt.sRGB == srgb && rt.antiAliasing == antiAliasing)
                {
                    s_Pool.RemoveAt(i);
                    // A reused temporary is cleared to transparent black here. In Unity, its old
                    // contents may still be there.
                    rt.Fill(Color.clear);
                    return rt;
                }
            }
            var made = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, name = "TempBuffer", m_Temporary = true };
            made.Create();
            return made;
        }

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            var rt = GetTemporary(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat,
                desc.sRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear, Math.Max(1, desc.msaaSamples));
            rt.descriptor = desc;
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || !temp.m_Temporary || s_Pool.Contains(temp)) return;
            if (s_Active == temp) s_Active = null;
            // Pooled textures stay here until reused, however long that takes. Unity frees
            // temporaries that go unused for a few frames.
            s_Pool.Add(temp);
        }
    }
}
