using System;
using System.Collections.Generic;
using System.IO;

namespace LorviNex.Format;

/// <summary>Which files a map package may contain.</summary>
internal static class PackRules
{
    /// <summary>File types a package may hold, for upload (MapPublisher.AllowedExt) and download alike.</summary>
    internal static readonly HashSet<string> AllowedExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".json", ".gltf", ".obj", ".mtl", ".md", ".txt", ".png", ".jpg", ".jpeg", ".glb", ".ogg", ".wav", ".mp3", ".fbx", ".tga", ".bin", ".pmfc"
    };

    /// <summary>
    /// May a download write this package path? Only relative '/' paths without empty, "." or
    /// ".." segments, backslashes, drive colons, control characters or padded names, with one of
    /// the <see cref="AllowedExt"/> file types.
    /// </summary>
    internal static bool AllowedDownload(string relPath)
    {
        if (string.IsNullOrWhiteSpace(relPath) || relPath.Length > 260) return false;
        foreach (char c in relPath)
            if (char.IsControl(c) || c == '\\' || c == ':') return false;
        foreach (string segment in relPath.Split('/'))
            if (segment.Length == 0 || segment == "." || segment == ".." || segment.Trim() != segment) return false;
        return AllowedExt.Contains(Path.GetExtension(relPath));
    }
}
