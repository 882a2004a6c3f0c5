using System;
using StbImageSharp;
using UnityEngine;

namespace LorviNex.Build.Models;

/// <summary>
/// TGA images, which the engine's own image loader does not read. The decoding is handed to
/// StbImageSharp, which reads uncompressed and RLE TGA in grey, colour and colour with alpha, and
/// whichever corner the file starts in.
/// </summary>
internal static class Tga
{
    /// <summary>
    /// The image as an RGBA32 texture with mip maps (null, with the reason in
    /// <paramref name="error"/>, when it cannot be read). <paramref name="linear"/> marks data
    /// textures such as normal maps.
    /// </summary>
    internal static Texture2D Decode(byte[] bytes, bool linear, out string error)
    {
        error = null;
        ImageResult img;
        try
        {
            img = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception e)
        {
            error = e.Message;
            return null;
        }
        if (img?.Data == null || img.Width <= 0 || img.Height <= 0)
        {
            error = "kein lesbares Bild";
            return null;
        }
        // The decoder hands rows top-down; texture rows run bottom-up.
        int row = img.Width * 4;
        var data = new byte[row * img.Height];
        for (int y = 0; y < img.Height; y++)
            Buffer.BlockCopy(img.Data, y * row, data, (img.Height - 1 - y) * row, row);
        var tex = new Texture2D(img.Width, img.Height, TextureFormat.RGBA32, true, linear);
        tex.SetPixelData(data, 0);
        tex.Apply(true);
        return tex;
    }
}
