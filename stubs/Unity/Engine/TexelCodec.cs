// Stand-in for the engine's texel formats: sizes of each format's pixels, blocks and mip levels,
// and reading and writing single texels of the uncompressed formats as Color.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    internal static class TexelCodec
    {
        /// <summary>Bytes of one pixel; 0 for block-compressed formats.</summary>
        internal static int PixelBytes(TextureFormat f) => f switch
        {
            TextureFormat.Alpha8 or TextureFormat.R8 => 1,
            TextureFormat.ARGB4444 or TextureFormat.RGBA4444 or TextureFormat.RGB565 or TextureFormat.R16 or TextureFormat.RG16 or TextureFormat.RHalf => 2,
            TextureFormat.RGB24 => 3,
            TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32 or TextureFormat.RFloat or TextureFormat.RGHalf => 4,
            TextureFormat.RGBAHalf or TextureFormat.RGFloat => 8,
            TextureFormat.RGBAFloat => 16,
            _ => 0,
        };

        /// <summary>Bytes of one 4x4 block for the block-compressed formats.</summary>
        internal static int BlockBytes(TextureFormat f) => f switch
        {
            TextureFormat.DXT1 or TextureFormat.BC4 or TextureFormat.ETC_RGB4 or TextureFormat.ETC2_RGB or TextureFormat.DXT1Crunched => 8,
            _ => 16,
        };

        /// <summary>
        /// Any format with no pixel size above counts as compressed, so uncompressed formats such
        /// as RGBA64, RG32, R8_SIGNED or RGB9e5Float are treated as compressed here, though Unity
        /// treats them as uncompressed.
        /// </summary>
        internal static bool IsCompressed(TextureFormat f) => PixelBytes(f) == 0;

        internal static int LevelBytes(TextureFormat f, int w, int h)
        {
            int px = PixelBytes(f);
            if (px > 0) return w * h * px;
            // Every compressed format is sized as 4x4 blocks here. Unity sizes ASTC blocks larger
            // than 4x4, PVRTC and the crunched formats differently, so their level sizes differ
            // from Unity's.
            return Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * BlockBytes(f);
        }

        internal static int MaxMips(int w, int h, int d = 1)
        {
            int m = Math.Max(w, Math.Max(h, d)), n = 1;
            while (m > 1) { m >>= 1; n++; }
            return n;
        }

        internal static bool HasAlpha(TextureFormat f) => f switch
        {
            TextureFormat.RGB24 or TextureFormat.RGB565 or TextureFormat.R8 or TextureFormat.R16 or TextureFormat.RG16
                or TextureFormat.RHalf or TextureFormat.RGHalf or TextureFormat.RFloat or TextureFormat.RGFloat
                or TextureFormat.DXT1 or TextureFormat.BC4 or TextureFormat.BC5 or TextureFormat.BC6H => false,
            _ => true,
        };

        internal static Color Read(TextureFormat f, byte[] d, int o)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: return new Color(1f, 1f, 1f, d[o] / 255f);
                case TextureFormat.R8: return new Color(d[o] / 255f, 0f, 0f, 1f);
                case TextureFormat.R16: return new Color(BitConverter.ToUInt16(d, o) / 65535f, 0f, 0f, 1f);
                case TextureFormat.RG16: return new Color(d[o] / 255f, d[o + 1] / 255f, 0f, 1f);
                case TextureFormat.RGB24: return new Color(d[o] / 255f, d[o + 1] / 255f, d[o + 2] / 255f, 1f);
                case TextureFormat.RGBA32: return new Color(d[o] / 255f, d[o + 1] / 255f, d[o + 2] / 255f, d[o + 3] / 255f);
                case TextureFormat.ARGB32: return new Color(d[o + 1] / 255f, d[o + 2] / 255f, d[o + 3] / 255f, d[o] / 255f);
                case TextureFormat.BGRA32: return new Color(d[o + 2] / 255f, d[o + 1] / 255f, d[o] / 255f, d[o + 3] / 255f);
                case TextureFormat.RHalf: return new Color(H(d, o), 0f, 0f, 1f);
                case TextureFormat.RGHalf: return new Color(H(d, o), H(d, o + 2), 0f, 1f);
                case TextureFormat.RGBAHalf: return new Color(H(d, o), H(d, o + 2), H(d, o + 4), H(d, o + 6));
                case TextureFormat.RFloat: return new Color(BitConverter.ToSingle(d, o), 0f, 0f, 1f);
                case TextureFormat.RGFloat: return new Color(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), 0f, 1f);
                case TextureFormat.RGBAFloat:
                    return new Color(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8), BitConverter.ToSingle(d, o + 12));
                case TextureFormat.RGB565:
                {
                    int v = BitConverter.ToUInt16(d, o);
                    return new Color((v >> 11) / 31f, ((v >> 5) & 63) / 63f, (v & 31) / 31f, 1f);
                }
                case TextureFormat.RGBA4444:
                {
                    int v = BitConverter.ToUInt16(d, o);
                    return new Color((v >> 12) / 15f, ((v >> 8) & 15) / 15f, ((v >> 4) & 15) / 15f, (v & 15) / 15f);
                }
                case TextureFormat.ARGB4444:
                {
                    int v = BitConverter.ToUInt16(d, o);
                    return new Color(((v >> 8) & 15) / 15f, ((v >> 4) & 15) / 15f, (v & 15) / 15f, (v >> 12) / 15f);
                }
                default: throw new UnityException($"Unsupported texture format - needs to be uncompressed to read pixels ({f})");
            }
        }

        internal static void Write(TextureFormat f, byte[] d, int o, Color c)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: d[o] = B(c.a); break;
                case TextureFormat.R8: d[o] = B(c.r); break;
                case TextureFormat.R16: Put16(d, o, (int)(Mathf.Clamp01(c.r) * 65535f + 0.5f)); break;
                case TextureFormat.RG16: d[o] = B(c.r); d[o + 1] = B(c.g); break;
                case TextureFormat.RGB24: d[o] = B(c.r); d[o + 1] = B(c.g); d[o + 2] = B(c.b); break;
                case TextureFormat.RGBA32: d[o] = B(c.r); d[o + 1] = B(c.g); d[o + 2] = B(c.b); d[o + 3] = B(c.a); break;
                case TextureFormat.ARGB32: d[o] = B(c.a); d[o + 1] = B(c.r); d[o + 2] = B(c.g); d[o + 3] = B(c.b); break;
                case TextureFormat.BGRA32: d[o] = B(c.b); d[o + 1] = B(c.g); d[o + 2] = B(c.r); d[o + 3] = B(c.a); break;
                case TextureFormat.RHalf: PutH(d, o, c.r); break;
                case TextureFormat.RGHalf: PutH(d, o, c.r); PutH(d, o + 2, c.g); break;
                case TextureFormat.RGBAHalf: PutH(d, o, c.r); PutH(d, o + 2, c.g); PutH(d, o + 4, c.b); PutH(d, o + 6, c.a); break;
                case TextureFormat.RFloat: PutF(d, o, c.r); break;
                case TextureFormat.RGFloat: PutF(d, o, c.r); PutF(d, o + 4, c.g); break;
                case TextureFormat.RGBAFloat: PutF(d, o, c.r); PutF(d, o + 4, c.g); PutF(d, o + 8, c.b); PutF(d, o + 12, c.a); break;
                case TextureFormat.RGB565:
                    Put16(d, o, (int)(Mathf.Clamp01(c.r) * 31f + 0.5f) << 11 | (int)(Mathf.Clamp01(c.g) * 63f + 0.5f) << 5 | (int)(Mathf.Clamp01(c.b) * 31f + 0.5f));
                    break;
                case TextureFormat.RGBA4444:
                    Put16(d, o, N4(c.r) << 12 | N4(c.g) << 8 | N4(c.b) << 4 | N4(c.a));
                    break;
                case TextureFormat.ARGB4444:
                    Put16(d, o, N4(c.a) << 12 | N4(c.r) << 8 | N4(c.g) << 4 | N4(c.b));
                    break;
                default: throw new UnityException($"Unsupported texture format - needs to be uncompressed to write pixels ({f})");
            }
        }

        private static byte B(float v) => (byte)(Mathf.Clamp01(v) * 255f + 0.5f);
        private static int N4(float v) => (int)(Mathf.Clamp01(v) * 15f + 0.5f);
        private static float H(byte[] d, int o) => (float)BitConverter.UInt16BitsToHalf(BitConverter.ToUInt16(d, o));
        private static void Put16(byte[] d, int o, int v) { d[o] = (byte)v; d[o + 1] = (byte)(v >> 8); }
        private static void PutH(byte[] d, int o, float v) => Put16(d, o, BitConverter.HalfToUInt16Bits((Half)v));
        private static void PutF(byte[] d, int o, float v) => BitConverter.TryWriteBytes(new Span<byte>(d, o, 4), v);

        internal static TextureFormat FromRenderFormat(RenderTextureFormat f) => f switch
        {
            RenderTextureFormat.ARGBHalf or RenderTextureFormat.DefaultHDR => TextureFormat.RGBAHalf,
            RenderTextureFormat.ARGBFloat => TextureFormat.RGBAFloat,
            RenderTextureFormat.RFloat or RenderTextureFormat.Depth or RenderTextureFormat.Shadowmap => TextureFormat.RFloat,
            RenderTextureFormat.RHalf => TextureFormat.RHalf,
            RenderTextureFormat.RGFloat => TextureFormat.RGFloat,
            RenderTextureFormat.RGHalf => TextureFormat.RGHalf,
            RenderTextureFormat.R8 => TextureFormat.R8,
            _ => TextureFormat.RGBA32,
        };

        internal static GraphicsFormat ToGraphicsFormat(TextureFormat f, bool linear) => f switch
        {
            TextureFormat.RGBA32 => linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB,
            TextureFormat.ARGB32 => linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB,
            TextureFormat.BGRA32 => linear ? GraphicsFormat.B8G8R8A8_UNorm : GraphicsFormat.B8G8R8A8_SRGB,
            TextureFormat.RGB24 => linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB,
            TextureFormat.R8 or TextureFormat.Alpha8 => GraphicsFormat.R8_UNorm,
            TextureFormat.R16 => GraphicsFormat.R16_UNorm,
            TextureFormat.RHalf => GraphicsFormat.R16_SFloat,
            TextureFormat.RGHalf => GraphicsFormat.R16G16_SFloat,
            TextureFormat.RGBAHalf => GraphicsFormat.R16G16B16A16_SFloat,
            TextureFormat.RFloat => GraphicsFormat.R32_SFloat,
            TextureFormat.RGFloat => GraphicsFormat.R32G32_SFloat,
            TextureFormat.RGBAFloat => GraphicsFormat.R32G32B32A32_SFloat,
            TextureFormat.DXT1 => linear ? GraphicsFormat.RGBA_DXT1_UNorm : GraphicsFormat.RGBA_DXT1_SRGB,
            TextureFormat.DXT5 => linear ? GraphicsFormat.RGBA_DXT5_UNorm : GraphicsFormat.RGBA_DXT5_SRGB,
            _ => GraphicsFormat.None,
        };

        internal static TextureFormat FromGraphicsFormat(GraphicsFormat f) => f switch
        {
            GraphicsFormat.R8G8B8A8_UNorm or GraphicsFormat.R8G8B8A8_SRGB => TextureFormat.RGBA32,
            GraphicsFormat.B8G8R8A8_UNorm or GraphicsFormat.B8G8R8A8_SRGB => TextureFormat.BGRA32,
            GraphicsFormat.R8G8B8_UNorm or GraphicsFormat.R8G8B8_SRGB => TextureFormat.RGB24,
            GraphicsFormat.R8_UNorm => TextureFormat.R8,
            GraphicsFormat.R16_UNorm => TextureFormat.R16,
            GraphicsFormat.R16_SFloat => TextureFormat.RHalf,
            GraphicsFormat.R16G16_SFloat => TextureFormat.RGHalf,
            GraphicsFormat.R16G16B16A16_SFloat => TextureFormat.RGBAHalf,
            GraphicsFormat.R32_SFloat => TextureFormat.RFloat,
            GraphicsFormat.R32G32_SFloat => TextureFormat.RGFloat,
            GraphicsFormat.R32G32B32A32_SFloat => TextureFormat.RGBAFloat,
            GraphicsFormat.RGBA_DXT1_UNorm or GraphicsFormat.RGBA_DXT1_SRGB => TextureFormat.DXT1,
            GraphicsFormat.RGBA_DXT5_UNorm or GraphicsFormat.RGBA_DXT5_SRGB => TextureFormat.DXT5,
            _ => TextureFormat.RGBA32,
        };

        internal static bool IsSRGB(GraphicsFormat f) => f.ToString().EndsWith("_SRGB", StringComparison.Ordinal);
    }
}
