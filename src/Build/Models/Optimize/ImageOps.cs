/*
 * Picks downscaled texture sizes, detects transparency, resizes RGBA8 pixel buffers with an
 * area-weighted box filter, and reads pixel dimensions from PNG or JPEG headers without decoding
 * them. Resize gets per-axis Span weight tables from Spans. For each output row it sums weighted
 * source rows into a float row buffer, then applies horizontal weights for each output pixel.
 * Color is filtered in linear light through the ToLinear and ToSrgb tables, alpha images are
 * premultiplied, and normal maps are decoded to vectors and renormalized.
 */
using System;

namespace LorviNex.Build.Models.Optimize {
    internal static class ImageOps {
        /// <summary>
        /// Scales so the longer edge fits maxEdge, then rounds each side to a multiple of 4 with a
        /// floor of 4. With maxEdge 510 and w 1000, s is 0.51 and 510/4 = 127.5 rounds to 128,
        /// giving 512, so the loop below trims it to 508. When maxEdge is 0 or less, sizes are only
        /// rounded.
        /// </summary>
        internal static void TargetSize(int w, int h, int maxEdge, out int tw, out int th) {
            double s = (maxEdge > 0 && Math.Max(w, h) > maxEdge) ? (double)maxEdge / Math.Max(w, h) : 1;
            tw = Math.Max(4, (int)Math.Round(w * s / 4) * 4);
            th = Math.Max(4, (int)Math.Round(h * s / 4) * 4);
            if (maxEdge > 0)
                while (tw > maxEdge) tw -= 4;
            if (maxEdge > 0)
                while (th > maxEdge) th -= 4;
        }

        /// <summary>
        /// Checks only the alpha bytes at 3, 7, 11 and so on, and stops at the first one below 255.
        /// An image with no pixels returns false.
        /// </summary>
        internal static bool HasAlpha(byte[] rgba, int w, int h) {
            for (int i = w * h * 4, a = 3; a < i; a += 4)
                if (rgba[a] != 255) return true;
            return false;
        }

        internal static byte[] Resize(byte[] src, int w, int h, int tw, int th, TexRole role, bool alpha) {
            // Returns the same array, not a copy, when no scaling is needed.
            if (tw == w && th == h) return src;
            Span[] xs = Spans(w, tw), ys = Spans(h, th);
            byte[] dst = new byte[tw * th * 4];
            bool nrm = role == TexRole.Normal;
            // Alpha images keep 7 floats per pixel: premultiplied RGB, coverage, and plain RGB for
            // when coverage is nearly zero.
            int ch = nrm ? 3 : alpha ? 7 : 3;
            // Holds one source-width row filtered vertically for the current output row. It is
            // cleared and reused for every output row.
            float[] row = new float[w * ch];
            for (int y = 0; y < th; y++) {
                Array.Clear(row, 0, row.Length);
                Span ay = ys[y];
                for (int j = 0; j < ay.Weights.Length; j++) {
                    float wj = ay.Weights[j];
                    int p = (ay.First + j) * w * 4, o = 0;
                    for (int x = 0; x < w; x++, p += 4, o += ch) {
                        if (nrm) {
                            // Maps a byte from 0..255 to a vector component in -1..1.
                            row[o] += wj * (src[p] / 127.5f - 1);
                            row[o + 1] += wj * (src[p + 1] / 127.5f - 1);
                            row[o + 2] += wj * (src[p + 2] / 127.5f - 1);
                        } else {
                            float lr = ToLinear[src[p]], lg = ToLinear[src[p + 1]], lb = ToLinear[src[p + 2]];
                            if (alpha) {
                                float ar = src[p + 3] / 255f;
                                row[o] += wj * lr * ar;
                                row[o + 1] += wj * lg * ar;
                                row[o + 2] += wj * lb * ar;
                                row[o + 3] += wj * ar;
                                row[o + 4] += wj * lr;
                                row[o + 5] += wj * lg;
                                row[o + 6] += wj * lb;
                            } else {
                                row[o] += wj * lr;
                                row[o + 1] += wj * lg;
                                row[o + 2] += wj * lb;
                            }
                        }
                    }
                }
                // Dividing by both spans' totals normalizes the weights, so t = 1 / (ay.Total *
                // ax.Total).
                float ayt = 1f / ay.Total;
                for (int x = 0; x < tw; x++) {
                    Span ax = xs[x];
                    float sr = 0, sg = 0, sb = 0, sa = 0, cr = 0, cg = 0, cb = 0;
                    for (int i = 0; i < ax.Weights.Length; i++) {
                        float wi = ax.Weights[i];
                        int o = (ax.First + i) * ch;
                        sr += wi * row[o]; sg += wi * row[o + 1]; sb += wi * row[o + 2];
                        if (ch == 7) { sa += wi * row[o + 3]; cr += wi * row[o + 4]; cg += wi * row[o + 5]; cb += wi * row[o + 6]; }
                    }
                    float t = ayt / ax.Total, r, g, b;
                    int d = (y * tw + x) * 4;
                    if (nrm) {
                        r = sr * t; g = sg * t; b = sb * t;
                        float len = (float)Math.Sqrt(r * r + g * g + b * b);
                        // Opposing normals can cancel to zero length; such pixels fall back to
                        // straight up, (0,0,1).
                        if (len < 1e-6f) { r = 0; g = 0; b = 1; } else { r /= len; g /= len; b /= len; }
                        dst[d] = Byte((r + 1) * 127.5f);
                        dst[d + 1] = Byte((g + 1) * 127.5f);
                        dst[d + 2] = Byte((b + 1) * 127.5f);
                        dst[d + 3] = 255;
                    } else if (alpha) {
                        float ra = sa * t;
                        // Dividing by sa undoes premultiplication, and t cancels out.
                        // Near-transparent pixels take the plain average instead, so their color
                        // does not collapse to black.
                        if (ra > 1e-4f) { dst[d] = Srgb(sr / sa); dst[d + 1] = Srgb(sg / sa); dst[d + 2] = Srgb(sb / sa); }
                        else { dst[d] = Srgb(cr * t); dst[d + 1] = Srgb(cg * t); dst[d + 2] = Srgb(cb * t); }
                        dst[d + 3] = Byte(ra * 255);
                    } else {
                        dst[d] = Srgb(sr * t); dst[d + 1] = Srgb(sg * t); dst[d + 2] = Srgb(sb * t); dst[d + 3] = 255;
                    }
                }
            }
            return dst;
        }

        /// <summary>
        /// First is the first source pixel covered, Weights is the overlap with each covered pixel,
        /// and Total is their sum.
        /// </summary>
        private struct Span { internal int First; internal float[] Weights; internal float Total; }

        /// <summary>
        /// Output pixel i covers source interval [i*scale, (i+1)*scale). For src 5 and dst 2, scale
        /// is 2.5, so i=0 gets weights 1, 1, 0.5 from pixel 0 and i=1 gets 0.5, 1, 1 from pixel 2.
        /// When enlarging, each span covers a single source pixel.
        /// </summary>
        private static Span[] Spans(int src, int dst) {
            Span[] sp = new Span[dst];
            double scale = (double)src / dst;
            for (int i = 0; i < dst; i++) {
                double lo = i * scale, hi = Math.Min(src, (i + 1) * scale);
                int a = Math.Min(src - 1, (int)Math.Floor(lo));
                int b = Math.Min(src - 1, Math.Max(a, (int)Math.Ceiling(hi) - 1));
                float[] w = new float[b - a + 1];
                float tot = 0;
                for (int k = a; k <= b; k++) {
                    float v = (float)(Math.Min(hi, k + 1) - Math.Max(lo, k));
                    if (v < 0) v = 0;
                    w[k - a] = v; tot += v;
                }
                // Falls back to one full-weight pixel when every overlap is zero, so the later
                // division by Total stays finite.
                if (tot <= 0) { w[0] = 1; tot = 1; }
                sp[i] = new Span { First = a, Weights = w, Total = tot };
            }
            return sp;
        }

        /// <summary>
        /// Clamps to 0..255 and rounds to the nearest value.
        /// </summary>
        private static byte Byte(float v) => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5f);
        /// <summary>
        /// Quantizes linear values to SrgbSteps+1 levels and looks up the encoded byte.
        /// </summary>
        private static byte Srgb(float lin) => lin <= 0 ? (byte)0 : lin >= 1 ? (byte)255 : ToSrgb[(int)(lin * SrgbSteps + 0.5f)];

        private static float[] MakeToLinear() {
            var t = new float[256];
            for (int i = 0; i < 256; i++) {
                double c = i / 255.0;
                // Standard sRGB decoding curve.
                t[i] = (float)(c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4));
            }
            return t;
        }

        /// <summary>
        /// ToLinear and ToSrgb are built when the class first initializes. SrgbSteps is a constant,
        /// so MakeToSrgb can use it regardless of field order.
        /// </summary>
        private const int SrgbSteps = 16383;
        private static readonly float[] ToLinear = MakeToLinear();
        private static readonly byte[] ToSrgb = MakeToSrgb();

        private static byte[] MakeToSrgb() {
            var t = new byte[SrgbSteps + 1];
            for (int i = 0; i <= SrgbSteps; i++) {
                double v = i / (double)SrgbSteps;
                double c = v <= 0.0031308 ? v * 12.92 : 1.055 * Math.Pow(v, 1.0 / 2.4) - 0.055;
                t[i] = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(c * 255)));
            }
            return t;
        }

        /// <summary>
        /// Returns false with zeroed outputs for null input, an out-of-range window, or an unknown
        /// format. Requiring 24 bytes keeps the PNG header fields within reach.
        /// </summary>
        internal static bool Size(byte[] b, int offset, int length, out int width, out int height, out string ext) {
            width = height = 0;
            ext = null;
            if (b == null || length < 24 || offset < 0 || offset + length > b.Length) return false;
            if (b[offset] == 0x89 && b[offset + 1] == 'P' && b[offset + 2] == 'N' && b[offset + 3] == 'G') {
                // Big-endian width at bytes 16–19, the start of the IHDR chunk data.
                width = (b[offset + 16] << 24) | (b[offset + 17] << 16) | (b[offset + 18] << 8) | b[offset + 19];
                height = (b[offset + 20] << 24) | (b[offset + 21] << 16) | (b[offset + 22] << 8) | b[offset + 23];
                ext = ".png";
                return width > 0 && height > 0;
            }
            // A JPEG must start with the FF D8 start-of-image marker.
            if (b[offset] != 0xFF || b[offset + 1] != 0xD8) return false;
            int i = offset + 2, end = offset + length;
            // Walks marker segments and needs 4 bytes for the marker and its length.
            while (i + 4 <= end) {
                if (b[i] != 0xFF) { i++; continue; }
                int m = b[i + 1];
                // Repeated FF bytes are fill and are skipped.
                if (m == 0xFF) { i++; continue; }
                // These markers stand alone with no length field.
                if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { i += 2; continue; }
                int n = (b[i + 2] << 8) | b[i + 3];
                // SOF frame markers, which exclude C4, C8 and CC. After the precision byte, height
                // comes before width.
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) {
                    if (i + 9 > end) return false;
                    height = (b[i + 5] << 8) | b[i + 6];
                    width = (b[i + 7] << 8) | b[i + 8];
                    ext = ".jpg";
                    return width > 0 && height > 0;
                }
                // Reaching start-of-scan or end-of-image before any frame header means no size can
                // be found.
                if (m == 0xDA || m == 0xD9) return false;
                // The length n counts its own two bytes, so the next marker is at i + 2 + n.
                i += 2 + n;
            }
            return false;
        }
    }
}
