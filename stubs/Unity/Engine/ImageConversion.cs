// Stand-in for the engine's ImageConversion: image files are decoded with StbImageSharp and
// encoded with StbImageWriteSharp. Texture rows run bottom-up as in the engine, files top-down.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>
        /// Held only and never read by the decoder, unlike Unity, where it changes how PNG gamma is
        /// handled on load.
        /// </summary>
        public static bool EnableLegacyPngGammaRuntimeLoadBehavior { get; set; }

        /// <summary>Decodes a PNG/JPG (or any image stb reads) into the texture: JPG as RGB24, others as RGBA32.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            ImageResult img;
            try
            {
                bool jpg = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
                img = ImageResult.FromMemory(data, jpg ? StbImageSharp.ColorComponents.RedGreenBlue : StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img?.Data == null || img.Width <= 0 || img.Height <= 0) return false;
            var format = img.Comp == StbImageSharp.ColorComponents.RedGreenBlue ? TextureFormat.RGB24 : TextureFormat.RGBA32;
            tex.Replace(img.Width, img.Height, format, img.Data, markNonReadable);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = TexelCodec.HasAlpha(tex.format);
            byte[] pixels = TopDown(tex, alpha);
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(pixels, tex.width, tex.height,
                alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, stream);
            return stream.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            byte[] pixels = TopDown(tex, false);
            using var stream = new MemoryStream();
            new ImageWriter().WriteJpg(pixels, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, Math.Clamp(quality, 1, 100));
            return stream.ToArray();
        }

        public static byte[] EncodeToTGA(this Texture2D tex)
        {
            bool alpha = TexelCodec.HasAlpha(tex.format);
            byte[] pixels = TopDown(tex, alpha);
            using var stream = new MemoryStream();
            new ImageWriter().WriteTga(pixels, tex.width, tex.height,
                alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, stream);
            return stream.ToArray();
        }

        // Top mip level as 8-bit RGB(A) rows from top to bottom.
        private static byte[] TopDown(Texture2D tex, bool alpha)
        {
            Color32[] px = tex.GetPixels32(0);
            int w = tex.width, h = tex.height, n = alpha ? 4 : 3;
            var result = new byte[w * h * n];
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w, dst = y * w * n;
                for (int x = 0; x < w; x++, dst += n)
                {
                    Color32 c = px[src + x];
                    result[dst] = c.r;
                    result[dst + 1] = c.g;
                    result[dst + 2] = c.b;
                    if (alpha) result[dst + 3] = c.a;
                }
            }
            return result;
        }
    }
}
