using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;

namespace LorviNex;

/// <summary>
/// One folder for everything the mod keeps on disk:
///     BepInEx/PeakWorkshop/maps            maps
///     BepInEx/PeakWorkshop/maps/_net       downloads
///     BepInEx/PeakWorkshop/cache           the cache
///     BepInEx/PeakWorkshop/exports         exports
///
/// Data from earlier locations is moved here once, the first time this version starts:
/// entries are moved (not copied) and never overwritten; whatever is already in the new
/// folder wins. Entries that can't be moved stay where they are, are logged, and a readme
/// is left beside them. Old folders that end up empty are removed.
/// </summary>
internal static class DataPaths
{
    /// <summary>Folder in the BepInEx folder that holds all of the mod's data.</summary>
    internal const string FolderName = "PeakWorkshop";
    /// <summary>
    /// Once this marker file exists in Root, MigrateOnce returns at once. Deleting it makes the
    /// next start run the move again, which only moves what is still in the old places and never
    /// overwrites.
    /// </summary>
    private const string MarkerName = ".umzug-v1";
    /// <summary>
    /// MoveChildren skips files with this name, so a readme left in an old folder is never carried
    /// into the new one on a later run.
    /// </summary>
    private const string ReadmeName = "WO_SIND_MEINE_KARTEN.txt";

    internal static string Root => Path.Combine(Paths.BepInExRootPath, FolderName);
    internal static string Maps => Path.Combine(Root, "maps");

    /// <summary>The configured map file, but only if that path exists on this machine.</summary>
    internal static string? ConfiguredMapFile
    {
        get
        {
            var configured = Plugin.MapFile?.Value;
            if (string.IsNullOrWhiteSpace(configured))
                return null;
            // The trimmed path is both checked and returned.
            configured = configured.Trim();
            if (Directory.Exists(configured) || File.Exists(configured))
                return configured;
            // Usually a left-over value from another PC; warn only once.
            if (!_warnedMissingMapFile)
            {
                // The flag is static and set before logging, so this warns at most once per
                // process, however often the getter runs.
                _warnedMissingMapFile = true;
                Plugin.Log.LogWarning($"[Forge] [Map] File zeigt auf '{configured}', das gibt es auf diesem PC nicht – nehme {Maps}. (Konfig von einem anderen Rechner? In BepInEx/config die Zeile File = leeren.)");
            }
            return null;
        }
    }

    private static bool _warnedMissingMapFile;
    internal static string Cache => Path.Combine(Root, "cache");
    internal static string Exports => Path.Combine(Root, "exports");

    /// <summary>The folder the mod assembly runs from (manual / workshop installation).</summary>
    internal static string PluginDir =>
        Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".";

    /// <summary>
    /// Manual map packages ship without a config folder, so they live right where the
    /// assembly is, or in a maps subfolder beside it.
    /// </summary>
    internal static IEnumerable<string> PackageDirs()
    {
        yield return PluginDir;
        yield return Path.Combine(PluginDir, "maps");
    }

    // ---- one-time move ------------------------------------------------------

    /// <summary>Moves the data from the folders earlier versions used, once.</summary>
    internal static void MigrateOnce()
    {
        var root = Root;
        var marker = Path.Combine(root, MarkerName);
        try
        {
            if (File.Exists(marker))
                return;
            // Root has to exist before the marker can be written at the end.
            Directory.CreateDirectory(root);

            var movedNow = 0;
            var leftNow = 0;
            var plugins = Paths.PluginPath;
            // Earlier map folders; the same folder reached by different paths is handled once.
            var oldMapHomes = new List<string>
            {
                Path.Combine(plugins, "maps"),
                Path.Combine(plugins, "LorviNex", "maps"),
                Path.Combine(plugins, FolderName, "maps"),
                Path.Combine(PluginDir, "maps")
            };
            // Full resolves the path and drops trailing separators, and Distinct ignores case. So
            // when PluginDir is the plugins folder, its "maps" entry and the first entry become
            // one source.
            foreach (var home in oldMapHomes.Select(Full).Distinct(StringComparer.OrdinalIgnoreCase))
                MoveTree(home, Maps, IsMapContainer, ref movedNow, ref leftNow);

            // The cache was a single folder (<game>\BepInEx\cache\LorviNex)
            MoveTree(Path.Combine(Paths.CachePath, "LorviNex"), Cache,
                     rel => rel.IndexOf(Path.DirectorySeparatorChar) < 0, ref movedNow, ref leftNow);
            // No merging for exports: an export folder whose name already exists stays in the old
            // place.
            MoveTree(Path.Combine(plugins, "LorviNex", "exports"), Exports, _ => false, ref movedNow, ref leftNow);

            // The marker is written only after all sources ran. MoveTree catches its own errors,
            // so a failing source does not block it. If writing the marker throws, the next start
            // tries the whole move again.
            File.WriteAllText(marker, $"Umzug nach {root} am {DateTime.Now:yyyy-MM-dd HH:mm:ss}: {movedNow} verschoben, {leftNow} am alten Ort geblieben.\r\n");
            if (movedNow > 0 || leftNow > 0)
                Plugin.Log.LogInfo($"[Forge] Datenumzug fertig: {movedNow} Einträge nach {root} verschoben, {leftNow} am alten Ort geblieben (gab es schon).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[Forge] Datenumzug: {ex}");
        }
    }

    /// <summary>
    /// Entries of the old maps folder whose contents are merged into an existing folder
    /// of the same name instead of being left behind.
    /// </summary>
    private static bool IsMapContainer(string rel)
    {
        // rel is built by MoveChildren with Path.DirectorySeparatorChar, e.g. "_net\assets" on
        // Windows.
        var parts = rel.Split(Path.DirectorySeparatorChar);
        // Top level: anything starting with an underscore or a dot (_workshop, _net, ...)
        if (parts.Length == 1)
            return parts[0].StartsWith('_') || parts[0].StartsWith('.');
        // Network downloads live in _net\assets and _net\items
        if (parts.Length == 2 && string.Equals(parts[0], "_net", StringComparison.OrdinalIgnoreCase))
            return parts[1] == "assets" || parts[1] == "items" || parts[1].StartsWith('.');
        // Workshop entries starting with an underscore, e.g. _workshop\_all
        if (parts.Length == 2 && string.Equals(parts[0], "_workshop", StringComparison.OrdinalIgnoreCase))
            return parts[1].StartsWith('_');
        // A folder that clashes and is not listed here stays behind and counts as kept.
        return false;
    }

    private static void MoveTree(string src, string dst, Func<string, bool> merge, ref int moved, ref int kept)
    {
        try
        {
            if (!Directory.Exists(src))
                return;
            // Normalized after the existence check so the equality test below catches the same
            // folder written two ways, e.g. PluginDir being the data root itself.
            src = Full(src);
            dst = Full(dst);
            if (string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
                return;
            // Only entries kept from this source decide whether it gets a readme.
            var keptBefore = kept;
            MoveChildren(src, dst, "", merge, ref moved, ref kept);
            // Runs before the readme is written, otherwise the readme itself would keep otherwise
            // empty folders alive.
            RemoveEmpty(src);
            if (Directory.Exists(src) && kept > keptBefore)
                WriteReadme(src);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Forge] Datenumzug {src}: {ex.Message}");
        }
    }

    private static void MoveChildren(string srcDir, string dstDir, string rel, Func<string, bool> merge,
                                     ref int moved, ref int kept)
    {
        // Created even when nothing ends up moved into it.
        Directory.CreateDirectory(dstDir);
        // Sorted for a stable order.
        foreach (var from in Directory.GetFileSystemEntries(srcDir).OrderBy(e => e, StringComparer.Ordinal))
        {
            var name = Path.GetFileName(from);
            if (name == ReadmeName)
                continue;
            var to = Path.Combine(dstDir, name);
            var childRel = rel.Length == 0 ? name : rel + Path.DirectorySeparatorChar + name;
            // Checked before any move; a folder and a file both block a target of the same name.
            var isFolder = Directory.Exists(from);
            try
            {
                if (isFolder)
                {
                    if (!Directory.Exists(to) && !File.Exists(to))
                    {
                        Directory.Move(from, to);
                        moved++;
                        Plugin.Log.LogInfo($"[Forge] Daten umgezogen: {from} → {to}");
                    }
                    else if (Directory.Exists(to) && merge(childRel))
                    {
                        // Same rules one level down; kept entries inside count one by one.
                        MoveChildren(from, to, childRel, merge, ref moved, ref kept);
                    }
                    else
                    {
                        // A blocked folder counts as one kept entry, however much it holds.
                        kept++;
                        Plugin.Log.LogWarning($"[Forge] Datenumzug: {from} bleibt liegen – {to} gibt es schon.");
                    }
                }
                else if (!File.Exists(to) && !Directory.Exists(to))
                {
                    File.Move(from, to);
                    moved++;
                    Plugin.Log.LogInfo($"[Forge] Daten umgezogen: {from} → {to}");
                }
                else
                {
                    kept++;
                    Plugin.Log.LogWarning($"[Forge] Datenumzug: {from} bleibt liegen – {to} gibt es schon.");
                }
            }
            catch (Exception ex)
            {
                // A failed move counts as kept, and the loop goes on with the next entry.
                kept++;
                Plugin.Log.LogWarning($"[Forge] Datenumzug: {from} → {to} ging nicht ({ex.Message}), bleibt am alten Ort.");
            }
        }
    }

    private static void RemoveEmpty(string dir)
    {
        try
        {
            // Children first, so a parent holding only empty folders is empty by the time it is
            // checked.
            foreach (var sub in Directory.GetDirectories(dir))
                RemoveEmpty(sub);
            // A non-recursive delete only removes an empty folder. Any error is swallowed and the
            // folder just stays.
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir, false);
        }
        catch { }
    }

    private static void WriteReadme(string oldDir)
    {
        try
        {
            // A failed readme write is ignored; the entries stay and the log already names them.
            File.WriteAllText(Path.Combine(oldDir, ReadmeName),
                "Peak Workshop speichert Karten, Downloads und Zwischenspeicher jetzt in EINEM Ordner:\r\n"
              + "    " + Root + "\r\n"
              + "(Karten unter maps\\, Downloads unter maps\\_net\\, Zwischenspeicher unter cache\\).\r\n\r\n"
              + "Beim Umzug ist hier etwas liegen geblieben, weil es am neuen Ort schon einen gleichnamigen "
              + "Eintrag gab.\r\nNichts davon wurde gelöscht. Vergleichen und dann von Hand verschieben "
              + "oder löschen.\r\n\r\n"
              + "Peak Workshop now keeps maps, downloads and caches in ONE folder:\r\n"
              + "    " + Root + "\r\n"
              + "The entries left here already existed in the new place and were not moved (nothing was deleted).\r\n");
        }
        catch { }
    }

    // ---- small helpers ------------------------------------------------------

    private static string Safe(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string((name ?? "").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim(' ', '.');
        return cleaned.Length == 0 ? "PeakMapMod" : cleaned;
    }

    /// <summary>
    /// Trailing separators are dropped so "x\maps\" and "x\maps" compare equal in Distinct and in
    /// MoveTree.
    /// </summary>
    private static string Full(string p) =>
        Path.GetFullPath(p).TrimEnd('\\', '/');
}
