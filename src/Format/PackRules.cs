using System;
using System.IO;
using LorviNex.Online;

namespace LorviNex.Format;

/// <summary>Which files a map package may contain.</summary>
internal static class PackRules
{
    /// <summary>
    /// May a download write this package path? Only relative '/' paths without empty, "." or
    /// ".." segments, backslashes, drive colons or control characters, with a file type the
    /// workshop accepts for upload (<see cref="MapPublisher.AllowedExt"/>).
    /// </summary>
    internal static bool AllowedDownload(string relPath)
    {
        if (string.IsNullOrWhiteSpace(relPath) || relPath.Length > 260) return false;
        foreach (char c in relPath)
            if (char.IsControl(c) || c == '\\' || c == ':') return false;
        foreach (string segment in relPath.Split('/'))
            if (segment.Length == 0 || segment == "." || segment == ".." || segment.Trim() != segment) return false;
        return MapPublisher.AllowedExt.Contains(Path.GetExtension(relPath));
    }
}
