using System;
using System.IO;
using StbImageWriteSharp;

namespace LorviNex.Build.Models.Optimize;

/// <summary>
/// PNG files from top-down RGBA pixels, written by StbImageWriteSharp. Managed code only, so it
/// runs on any thread.
/// </summary>
internal static class PngEncoder
{
    /// <summary>Without <paramref name="alpha"/> the file holds RGB only and the alpha bytes are
    /// left out.</summary>
    internal static byte[] Encode(byte[] rgba, int width, int height, bool alpha)
    {
        byte[] data = alpha ? rgba : Rgb(rgba, width * height);
        using var stream = new MemoryStream();
        new ImageWriter().WritePng(data, width, height,
            alpha ? ColorComponents.RedGreenBlueAlpha : ColorComponents.RedGreenBlue, stream);
        return stream.ToArray();
    }

    private static byte[] Rgb(byte[] rgba, int pixels)
    {
        var rgb = new byte[pixels * 3];
        for (int i = 0, o = 0; i < pixels * 4; i += 4, o += 3)
        {
            rgb[o] = rgba[i]; rgb[o + 1] = rgba[i + 1]; rgb[o + 2] = rgba[i + 2];
        }
        return rgb;
    }
}

/// <summary>
/// JPEG files from top-down RGBA pixels (alpha is dropped), written by StbImageWriteSharp.
/// Managed code only, so it runs on any thread.
/// </summary>
internal static class JpegEncoder
{
    /// <summary>
    /// <paramref name="quality"/> 1..100. With <paramref name="withChroma"/> the colour detail may
    /// be stored at half resolution, as photos usually are; without it every pixel keeps its own
    /// colour, which normal maps need because their channels are directions. The writer halves
    /// colour detail only at quality 90 and below, so a file without it is written at 91 or more.
    /// </summary>
    internal static byte[] Encode(byte[] rgba, int width, int height, int quality, bool withChroma)
    {
        int q = Math.Max(1, Math.Min(100, quality));
        if (!withChroma) q = Math.Max(q, 91);
        using var stream = new MemoryStream();
        new ImageWriter().WriteJpg(rgba, width, height, ColorComponents.RedGreenBlueAlpha, stream, q);
        return stream.ToArray();
    }
}
