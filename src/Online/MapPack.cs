using System;
using System.Collections.Generic;
using System.IO;

namespace LorviNex
{
    /// <summary>
    /// The files of a map or content folder that can travel in a package: every file below the
    /// folder except hidden folders, system clutter and half-written temporary files. Paths are
    /// relative with '/' and listed in ordinal order, so the content id, the manifest and the upload
    /// all see the same files in the same order. (Namespace LorviNex: both the map identity in Net
    /// and the publishers in Online use it.)
    /// </summary>
    internal static class MapPack
    {
        /// <summary>File names of the operating system's own bookkeeping.</summary>
        private static readonly HashSet<string> SystemFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Thumbs.db", "desktop.ini", ".DS_Store",
        };

        /// <summary>Endings of files that are still being written (downloads, saves, editors).</summary>
        private static readonly string[] TempEndings = { ".tmp", ".part", ".dl", "~" };

        /// <summary>
        /// Whether a file (path relative to the folder, '/' or '\') belongs in a package: not inside
        /// a hidden folder (name starting with '.'), not system clutter, not a temporary file.
        /// </summary>
        internal static bool ShouldPack(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return false;
            string[] parts = rel.Replace('\\', '/').Split('/');
            for (int i = 0; i < parts.Length - 1; i++)
                if (parts[i].StartsWith(".", StringComparison.Ordinal)) return false;
            string name = parts[parts.Length - 1];
            if (name.Length == 0 || SystemFiles.Contains(name) || name.StartsWith("~$", StringComparison.Ordinal)) return false;
            foreach (string end in TempEndings)
                if (name.EndsWith(end, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// Every packable file below <paramref name="dir"/> as (relative path with '/', file), in
        /// ordinal path order. A missing folder gives an empty list.
        /// </summary>
        internal static List<(string rel, FileInfo file)> Files(string dir)
        {
            var list = new List<(string rel, FileInfo file)>();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return list;
            var root = new DirectoryInfo(Path.GetFullPath(dir));
            Walk(root, "", list);
            list.Sort((a, b) => string.CompareOrdinal(a.rel, b.rel));
            return list;
        }

        private static void Walk(DirectoryInfo dir, string prefix, List<(string rel, FileInfo file)> list)
        {
            foreach (FileInfo f in dir.GetFiles())
            {
                string rel = prefix + f.Name;
                if (ShouldPack(rel)) list.Add((rel, f));
            }
            foreach (DirectoryInfo sub in dir.GetDirectories())
            {
                // Hidden folders and linked folders (which may point back up) are not entered.
                if (sub.Name.StartsWith(".", StringComparison.Ordinal)
                    || (sub.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                Walk(sub, prefix + sub.Name + "/", list);
            }
        }
    }
}
