using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Build.Items;
using LorviNex.Build.Models;
using LorviNex.Format;

namespace LorviNex.Build
{
    /// <summary>
    /// Welche Dateien einer Karte benutzt werden und welche nicht. Was keinem
    /// Verweis zugeordnet werden kann, gilt als ungenutzt.
    /// </summary>
    internal sealed class MapUsage
    {
        internal string MapDir { get; private set; }
        internal readonly HashSet<string> Models = new(StringComparer.OrdinalIgnoreCase);   // Modellbasisnamen
        internal readonly HashSet<string> Items = new(StringComparer.OrdinalIgnoreCase);    // Item-Ordnernamen
        /// <summary>
        /// Paths use '/' as separator and are relative to MapDir.
        /// </summary>
        internal readonly HashSet<string> Unused = new(StringComparer.OrdinalIgnoreCase);   // relative Pfade, die die Karte nie anfasst
        internal readonly List<string> UnusedModels = new();    // Dateinamen der ungenutzten Modelle und Bundles
        internal readonly List<string> UnusedItems = new();     // Ordnernamen der ungenutzten Items

        /// <summary>
        /// Ob ein relativer Pfad zu <see cref="Unused"/> gehört. Die Trenner zählen nicht.
        /// </summary>
        internal bool IsUnused(string rel) => rel != null && Unused.Contains(rel.Replace('\\', '/'));

        /// <summary>
        /// Only the base name counts, so "tree.obj" and "tree.fbx" are both used by "model:tree".
        /// </summary>
        internal bool ModelUsed(string file) => Models.Contains(Path.GetFileNameWithoutExtension(file ?? ""));
        /// <summary>
        /// An item folder counts as used by its folder name or by the Id read from its item.json.
        /// </summary>
        internal bool ItemUsed(string itemDir, string id = null)
            => Items.Contains(Path.GetFileName((itemDir ?? "").TrimEnd('\\', '/')))
               || (!string.IsNullOrEmpty(id) && Items.Contains(id));

        /// <summary>
        /// Der Bestand der Karte aus map.json und den benutzten Items.
        /// null = map.json nicht lesbar (dann wird nichts angeboten).
        /// </summary>
        internal static MapUsage Of(string mapDir)
        {
            try
            {
                if (string.IsNullOrEmpty(mapDir)) return null;
                var file = Path.Combine(mapDir, "map.json");
                if (!File.Exists(file)) return null;
                var json = File.ReadAllText(file);
                // A map that fails to load returns null, and MoveUnusedToTrash then moves nothing.
                if (!MapLoader.TryLoad(mapDir, out var map, out var errors) || map == null)
                    return null;   // lieber gar nichts anbieten als im Zweifel abräumen
                return Of(mapDir, map, json);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge] Kartenbezüge von {mapDir}: {e.Message} – alle Dateien gelten als benutzt."); return null; }
        }

        internal static MapUsage Of(string mapDir, PeakMap map, string mapJsonText)
        {
            var u = new MapUsage { MapDir = mapDir };
            var needs = MapNeeds.Of(map);                      // Karten- und Item-Bestand
            u.Models.UnionWith(needs.Models);
            u.Items.UnionWith(needs.Items);
            // Raw text references are added too, catching "model:" and "item:" strings the typed
            // fields do not reach.
            u.TakeRefs(mapJsonText);                           // Verweise im map.json-Text

            // Item-Ketten: was ein benutztes item.json zieht, gilt als benutzt.
            var itemDirs = Directory.Exists(Path.Combine(mapDir, "items"))
                ? Directory.GetDirectories(Path.Combine(mapDir, "items")).OrderBy(d => d, StringComparer.Ordinal).ToList()
                : new List<string>();
            var itemIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // Ordner → Item-Id
            // An unreadable item.json leaves the Id null, and that item is then kept as used.
            foreach (var d in itemDirs) { string id = null; try { id = LorviNex.Build.Items.CustomItems.Read(d)?.Id; } catch { } if (id == null && File.Exists(Path.Combine(d, "item.json"))) u.Items.Add(Path.GetFileName(d)); itemIds[d] = id; }
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Repeats until a full pass adds no item or model, so chains of any depth are
            // followed; each folder is read at most once, so the loop ends.
            for (bool grew = true; grew;)
            {
                grew = false;
                foreach (var d in itemDirs)
                {
                    if (used.Contains(d) || !u.ItemUsed(d, itemIds[d])) continue;
                    used.Add(d);
                    int before = u.Items.Count + u.Models.Count;
                    try { var ij = Path.Combine(d, "item.json"); if (File.Exists(ij)) u.TakeRefs(File.ReadAllText(ij)); } catch (Exception e) { throw new IOException($"item.json in {d}: {e.Message}", e); }
                    if (u.Items.Count + u.Models.Count != before) grew = true;   // die Kette wächst weiter
                }
            }
            // Judged only after the chain is complete, so an item reached late is not listed as
            // unused.
            foreach (var d in itemDirs)
                if (!u.ItemUsed(d, itemIds[d]))
                { u.UnusedItems.Add(Path.GetFileName(d)); foreach (var f in Directory.GetFiles(d, "*", SearchOption.AllDirectories)) u.Unused.Add(Rel(mapDir, f)); }

            var mdir = Path.Combine(mapDir, "models");
            if (Directory.Exists(mdir))
            {
                var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var dead = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in Directory.GetFiles(mdir).Where(ModelImport.IsModel).OrderBy(f => f, StringComparer.Ordinal))
                {
                    // Ein Modell samt seiner Begleitdateien ist benutzt, wenn die Karte es zieht;
                    // was auch ein benutztes Modell braucht, bleibt.
                    bool benutzt = u.ModelUsed(f);
                    // Companion files of a dead model are collected too, but line 269 drops any
                    // also needed by a kept model, e.g. a shared .png.
                    var into = benutzt ? kept : dead;
                    into.Add(Rel(mapDir, f));
                    foreach (var dep in ModelImport.Dependencies(f)) into.Add(Rel(mapDir, Path.Combine(mdir, dep)));   // .mtl/.png daneben
                    if (!benutzt) u.UnusedModels.Add(Path.GetFileName(f));
                }
                dead.ExceptWith(kept);
                u.Unused.UnionWith(dead);
            }
            var adir = Path.Combine(mapDir, "assets");
            if (Directory.Exists(adir))
            {
                // Bundle ids are matched against file names without trimming or lowering, unlike
                // MapNeeds.
                var want = new HashSet<string>((map.Assets ?? new List<AssetSpec>()).Select(a => a.Id), StringComparer.OrdinalIgnoreCase);
                foreach (var f in Directory.GetFiles(adir, "*.bundle"))
                    if (!want.Contains(Path.GetFileNameWithoutExtension(f)))
                    {
                        // Ein Bundle ohne Eintrag in map.json["assets"] ist ungenutzt.
                        u.Unused.Add(Rel(mapDir, f));
                        u.UnusedModels.Add(Path.GetFileName(f));
                    }
            }
            return u;
        }

        /// <summary>Übernimmt die model:- und item:-Verweise aus einem JSON-Text.</summary>
        void TakeRefs(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (var r in LorviNex.Airport.MapIndex.RefsOf(text))
            {
                if (r.StartsWith("model:", StringComparison.OrdinalIgnoreCase)) Models.Add(r.Substring("model:".Length));
                else if (r.StartsWith("item:", StringComparison.OrdinalIgnoreCase))  Items.Add(r.Substring("item:".Length));
            }
        }

        static string Rel(string mapDir, string file)
        {
            var root = Path.GetFullPath(mapDir).TrimEnd('\\', '/');
            var full = Path.GetFullPath(file);
            // A file outside mapDir keeps its full path, minus leading separators.
            return (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length) : full).TrimStart('\\', '/').Replace('\\', '/');
        }

        /// <summary>
        /// Verschiebt alle <see cref="Unused"/>-Dateien der Karte in einen datierten Ordner
        /// des Papierkorbs, damit sie wiederherstellbar bleiben.
        /// Rückgabe: Anzahl bewegter Dateien; leere Unterordner der Karte werden entfernt.
        /// </summary>
        internal static int MoveUnusedToTrash(string mapDir, out string target, out string error)
        {
            target = null; error = null;
            var u = Of(mapDir);
            if (u == null) { error = "map.json nicht lesbar"; return 0; }
            if (u.Unused.Count == 0) return 0;
            var name = Path.GetFileName(Path.GetFullPath(mapDir).TrimEnd('\\', '/'));
            // Timestamp to the second keeps repeated cleanups of one map in separate folders.
            target = Path.Combine(LorviNex.Airport.WorkshopAssets.TrashDir, "_karten", name, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            int moved = 0;
            // Ordinal order makes the move sequence and the error text repeatable.
            foreach (var rel in u.Unused.OrderBy(r => r, StringComparer.Ordinal))
            {
                try
                {
                    var src = Path.Combine(mapDir, rel.Replace('/', Path.DirectorySeparatorChar));
                    // A file already gone is skipped without counting or error.
                    if (!File.Exists(src)) continue;
                    var dst = Path.Combine(target, rel.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(dst) ?? target);
                    File.Move(src, dst);
                    moved++;
                }
                catch (Exception e) { error = (error == null ? "" : error + " · ") + rel + ": " + e.Message; }
            }
            // Runs even when nothing moved, but removes only folders with no entries at all.
            foreach (var sub in new[] { "items", "models" })   // leergewordene Ordner aufräumen
                PruneEmpty(Path.Combine(mapDir, sub));
            // Den Papierkorb-Eintrag vermerken.
            if (moved > 0)
                LorviNex.Airport.WorkshopTrash.Record("cleanup", target, mapDir, name,
                    LorviNex.Airport.WorkshopTrash.ReadMeta(mapDir).Item2 ?? name, null, true, false);
            Plugin.Log.LogInfo($"[Forge] Karte {name}: {moved} unbenutzte Datei(en) in den Papierkorb verschoben ({target})" + (u.UnusedModels.Count > 0 ? " – Modelle: " + string.Join(", ", u.UnusedModels) : "") + (u.UnusedItems.Count > 0 ? " – Items: " + string.Join(", ", u.UnusedItems) : "") + (error != null ? " – Fehler: " + error : "") + ".");
            return moved;
        }

        static void PruneEmpty(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                // Children first, so a folder emptied by deleting its empty subfolders is removed
                // too.
                foreach (var sub in Directory.GetDirectories(dir)) PruneEmpty(sub);
                if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir, false);
            }
            catch { }
        }
    }
}
