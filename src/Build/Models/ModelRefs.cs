/*
 * Finds files referenced by glTF models that are not present next to the model, and restores
 * missing textures whose names are 16-digit hex hashes by copying a matching file from a tex
 * folder elsewhere under the maps root. Missing reads the references through
 * GltfLoader.Dependencies, while ModelsUnder and MissingUnder scan folder trees for models. Repair
 * combines these with Index, a lookup of hash-named images built only when needed, and with Find,
 * which checks a candidate's content hash before anything is copied. RepairOwnInBackground runs
 * Repair on a worker task over workshop items and each map's items and models folders, then logs
 * one summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorviNex.Build.Models;

/// <summary>
/// Externe Verweise von glTF-Modellen prüfen und fehlende Texturen mit Hash-Namen
/// aus den tex/-Ordnern anderer Karten ergänzen.
/// </summary>
internal static class ModelRefs
{
    /// <summary>
    /// Matches names such as "0123456789abcdef.png": exactly 16 hex digits followed by .jpg or
    /// .png, ignoring case.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex HashName =
        new System.Text.RegularExpressions.Regex(@"^[0-9a-f]{16}\.(jpg|png)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>Verweise, die neben der Datei nicht liegen. Nur glTF.</summary>
    internal static System.Collections.Generic.List<string> Missing(string modelFile)
    {
        var missing = new System.Collections.Generic.List<string>();
        // A null path counts as having no extension, so it yields an empty list, just like a
        // non-glTF file.
        string ext = System.IO.Path.GetExtension(modelFile ?? "").ToLowerInvariant();
        if (ext != ".glb" && ext != ".gltf") return missing;
        if (!System.IO.File.Exists(modelFile)) return missing;
        string dir = System.IO.Path.GetDirectoryName(modelFile) ?? ".";
        try
        {
            foreach (string raw in LorviNex.Build.Models.GltfLoader.Dependencies(modelFile))
            {
                string rel = raw.Replace('\\', '/');
                // Separators are normalised first. Rooted paths and paths with a ".." segment are
                // ignored, so only references inside the model's own folder are checked:
                // "tex/a.png" is checked, "../a.png" is not.
                if (System.IO.Path.IsPathRooted(rel) || rel.Split('/').Contains("..")) continue;
                string full = System.IO.Path.Combine(dir, rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
                // Duplicates are dropped ignoring case, and the first spelling is kept.
                if (!System.IO.File.Exists(full) && !missing.Contains(rel, StringComparer.OrdinalIgnoreCase))
                    missing.Add(rel);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Forge] Verweise von '" + modelFile + "': " + e.Message); }
        return missing;
    }

    /// <summary>Modelle (.glb/.gltf) unter einem Pfad, mit begrenzter Ordnertiefe.</summary>
    internal static System.Collections.Generic.List<string> ModelsUnder(string dir, int depth = 3)
    {
        var list = new System.Collections.Generic.List<string>();
        // Here left counts the levels still allowed below d, so the default depth of 3 scans the
        // start folder plus three levels. Folders whose name starts with a dot, and folders named
        // tex, textures or sounds, are not entered.
        void walk(string d, int left)
        {
            try
            {
                foreach (var f in System.IO.Directory.GetFiles(d))
                {
                    string ext = System.IO.Path.GetExtension(f).ToLowerInvariant();
                    if (ext == ".glb" || ext == ".gltf") list.Add(f);
                }
                // Files are still collected at the last level; only the descent stops there.
                if (left <= 0) return;
                foreach (var sub in System.IO.Directory.GetDirectories(d))
                {
                    string nm = System.IO.Path.GetFileName(sub).ToLowerInvariant();
                    if (nm.StartsWith(".") || nm == "tex" || nm == "textures" || nm == "sounds") continue;
                    walk(sub, left - 1);
                }
            }
            catch { }
        }
        if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir)) walk(dir, depth);
        return list;
    }

    /// <summary>
    /// Fehlende Verweise je Modell einsammeln: (Modell-Pfad relativ zu dir, fehlender Relativpfad).
    /// </summary>
    internal static System.Collections.Generic.List<(string Model, string Missing)> MissingUnder(string dir)
    {
        var list = new System.Collections.Generic.List<(string Model, string Missing)>();
        if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) return list;
        // Trailing separators are trimmed so that Substring(root.Length + 1) drops exactly one
        // separator: with root "C:\maps\a", "C:\maps\a\m\x.glb" becomes "m/x.glb". The root itself
        // maps to "".
        string root = System.IO.Path.GetFullPath(dir).TrimEnd('\\', '/');
        string rel(string full) => full.Length <= root.Length ? "" : full.Substring(root.Length + 1).Replace('\\', '/');
        foreach (var model in ModelsUnder(dir))
        {
            string mdir = rel(System.IO.Path.GetFullPath(System.IO.Path.GetDirectoryName(model) ?? dir));
            foreach (var miss in Missing(model))
                list.Add((rel(System.IO.Path.GetFullPath(model)), mdir.Length > 0 ? mdir + "/" + miss : miss));
        }
        return list;
    }

    /// <summary>
    /// Fehlende Verweise mit Hash-Namen aus einem tex/-Ordner unter mapsRoot ergänzen, sofern
    /// der Inhalt zum Namen passt. Ohne Treffer bleibt der Verweis fehlend. Ordner unter _net
    /// werden nicht angefasst.
    /// </summary>
    internal static int Repair(string dir, string mapsRoot, System.Collections.Generic.List<string> notFound = null)
    {
        // Returns the number of files copied. Nothing happens for a missing folder or for one
        // under _net; IsNet also answers true when the paths cannot be resolved.
        if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir) || IsNet(dir, mapsRoot)) return 0;
        // Index erst bauen, wenn er gebraucht wird
        Dictionary<string, List<string>> index = null;
        int copied = 0;
        foreach (var model in ModelsUnder(dir))
        {
            var miss = Missing(model);
            if (miss.Count == 0) continue;
            string mdir = System.IO.Path.GetDirectoryName(model) ?? dir;
            foreach (var rel in miss)
            {
                string name = System.IO.Path.GetFileName(rel);
                string src = null;
                // Only hash-named references are looked up; any other missing reference goes
                // straight to notFound.
                if (HashName.IsMatch(name))
                {
                    // The index is built at most once per call, at the first hash-named miss.
                    index = index ?? Index(mapsRoot);
                    src = Find(index, name);
                }
                if (src == null) { notFound?.Add(model + " → " + rel); continue; }
                try
                {
                    // The texture is placed at the relative path the model expects.
                    string target = System.IO.Path.Combine(mdir, rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target) ?? mdir);
                    // über eine Zwischendatei je Prozess: zwei Forge-Instanzen dürfen nicht in dieselbe Datei schreiben
                    string part = target + "." + System.Diagnostics.Process.GetCurrentProcess().Id + ".tmp";
                    System.IO.File.Copy(src, part, true);
                    // If the target appeared while copying, the existing file is kept and the
                    // temporary copy is deleted; either way the reference counts as copied.
                    if (System.IO.File.Exists(target)) System.IO.File.Delete(part);
                    else System.IO.File.Move(part, target);
                    copied++;
                    Plugin.Log.LogInfo("[Forge] Textur nachgeholt: " + target + " (aus " + src + ").");
                }
                catch (Exception e) { notFound?.Add(model + " → " + rel + " (" + e.Message + ")"); }
            }
        }
        return copied;
    }

    /// <summary>
    /// Im Hintergrund die Workshop-Items sowie die items- und models-Ordner aller Karten reparieren.
    /// </summary>
    internal static void RepairOwnInBackground(string mapsRoot, string workshopItemsRoot)
    {
        if (string.IsNullOrEmpty(mapsRoot) || !System.IO.Directory.Exists(mapsRoot)) return;
        // Returns at once; the work runs on the thread pool, and any unexpected exception only
        // logs a warning.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var dirs = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrEmpty(workshopItemsRoot) && System.IO.Directory.Exists(workshopItemsRoot))
                    dirs.AddRange(System.IO.Directory.GetDirectories(workshopItemsRoot)
                        .Where(d => !System.IO.Path.GetFileName(d).StartsWith("_")));
                foreach (var mapDir in System.IO.Directory.GetDirectories(mapsRoot))
                {
                    string nm = System.IO.Path.GetFileName(mapDir);
                    // Skips map folders starting with "_" or ".", such as _models and _workshop.
                    // Each subfolder of items is repaired, plus the models folder itself.
                    if (nm.StartsWith("_") || nm.StartsWith(".")) continue;
                    string i1 = System.IO.Path.Combine(mapDir, "items");
                    string i2 = System.IO.Path.Combine(mapDir, "models");
                    if (System.IO.Directory.Exists(i1)) dirs.AddRange(System.IO.Directory.GetDirectories(i1));
                    if (System.IO.Directory.Exists(i2)) dirs.Add(i2);
                }
                int n = 0;
                var notFound = new System.Collections.Generic.List<string>();
                // notFound is shared across all folders, and the summary lists only its first five
                // entries.
                foreach (var d in dirs) n += Repair(d, mapsRoot, notFound);
                if (n > 0 || notFound.Count > 0)
                    Plugin.Log.LogInfo("[Forge] Fehlende Modell-Texturen: " + n + " nachgeholt in " + sw.ElapsedMilliseconds + " ms"
                        + (notFound.Count > 0 ? ", " + notFound.Count + " nicht gefunden: " + string.Join("; ", notFound.Take(5)) : "") + ".");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Fehlende Modell-Texturen nachholen: " + e.Message); }
        });
    }

    /// <summary>Alle Hash-benannten Bilder in tex/-Ordnern unter mapsRoot, nach Dateiname.</summary>
    private static Dictionary<string, List<string>> Index(string mapsRoot)
    {
        var index = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        void walk(string d, int left)
        {
            string[] subs;
            try { subs = System.IO.Directory.GetDirectories(d); } catch { return; }
            foreach (var sub in subs)
            {
                string nm = System.IO.Path.GetFileName(sub);
                // This walk reaches five levels below mapsRoot and skips only dot folders and
                // _upload, so _net can still serve as a source even though Repair never writes
                // there.
                if (nm.StartsWith(".") || nm.Equals("_upload", StringComparison.OrdinalIgnoreCase)) continue;
                // A tex folder is indexed but not descended into.
                if (nm.Equals("tex", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        foreach (var f in System.IO.Directory.GetFiles(sub))
                        {
                            string fn = System.IO.Path.GetFileName(f);
                            if (!HashName.IsMatch(fn)) continue;
                            // The same hash name can exist in several maps, so every path is kept
                            // as a candidate.
                            if (!index.TryGetValue(fn, out var paths)) index[fn] = paths = new List<string>();
                            paths.Add(f);
                        }
                    }
                    catch { }
                }
                else if (left > 0) walk(sub, left - 1);
            }
        }
        if (!string.IsNullOrEmpty(mapsRoot) && System.IO.Directory.Exists(mapsRoot)) walk(mapsRoot, 5);
        return index;
    }

    /// <summary>Den Kandidaten wählen, dessen Inhalts-Hash zum Dateinamen passt.</summary>
    private static string Find(Dictionary<string, List<string>> index, string name)
    {
        if (!index.TryGetValue(name, out var cand)) return null;
        // A candidate is accepted only when ModelOptimizer.Hash of its bytes equals the
        // lower-cased file name without extension. Unreadable candidates are skipped, and null is
        // returned when none matches.
        string want = System.IO.Path.GetFileNameWithoutExtension(name).ToLowerInvariant();
        foreach (var f in cand)
        {
            try { if (LorviNex.Build.Models.Optimize.ModelOptimizer.Hash(System.IO.File.ReadAllBytes(f)) == want) return f; }
            catch { }
        }
        return null;
    }

    private static bool IsNet(string dir, string mapsRoot)
    {
        try
        {
            if (string.IsNullOrEmpty(mapsRoot)) return false;
            // Both paths end with a separator before the prefix test, so "mapsRoot/_net/x" matches
            // while "mapsRoot/_netx" does not.
            string net = System.IO.Path.GetFullPath(System.IO.Path.Combine(mapsRoot, "_net")).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            return (System.IO.Path.GetFullPath(dir).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar).StartsWith(net, StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }
}
