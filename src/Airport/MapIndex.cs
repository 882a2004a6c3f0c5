/*
 * Caches one summary per map folder under a root in a JSON file in that root, so map.json is
 * parsed again only when its length or last-write time changes. EnsureOpen loads that file lazily
 * into static state tied to one root. It drops the file's entries when the version differs or the
 * file cannot be read. Get returns the cached summary or rebuilds it, and Get and SetBytes mark
 * the state dirty. Save prunes the entries, then writes them through a temporary file. OwnMapRefs
 * refreshes every map folder under Gate and saves, and UsersOf filters its result for one prefab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using LorviNex.Format;

namespace LorviNex.Airport
{
    /// <summary>Summary-Index je Karte (<c>_maps/.workshop-index.json</c>):
    /// <c>{len, mtime, title, author, tags, …, refs}</c> – Felder kommen aus <c>map.json</c>.
    /// Der Index ist reiner Zwischenstand: ein Index mit anderer Version wird verworfen, der nächste Lauf baut neu auf.
    /// </summary>
    internal static class MapIndex
    {
        /// <summary>
        /// Len and Ticks are the staleness key that Get compares. The other fields are copied from
        /// map.json or derived from it.
        /// </summary>
        internal sealed class Summary
        {
            [JsonProperty("len")] public long Len;
            [JsonProperty("mtime")] public long Ticks;
            [JsonProperty("title")] public string Title;
            [JsonProperty("author")] public string Author;
            [JsonProperty("description")] public string Description;
            [JsonProperty("category")] public string Category;
            [JsonProperty("difficulty")] public string Difficulty;
            [JsonProperty("tags")] public List<string> Tags;
            [JsonProperty("revision")] public int Revision;
            [JsonProperty("terrain")] public int Terrain;
            [JsonProperty("props")] public int Props;
            [JsonProperty("scatters")] public int Scatters;
            [JsonProperty("hazards")] public int Hazards;
            [JsonProperty("base")] public BaseSpec Base;
            /// <summary>
            /// Get creates a fresh Summary whenever map.json changes, so the size falls back to -1
            /// until SetBytes sets it again.
            /// </summary>
            [JsonProperty("bytes")] public long Bytes = -1;     // map.json-Größe (-1 = noch nicht gelesen)
            [JsonProperty("mode")] public string Mode;
            [JsonProperty("lineup")] public string Lineup;
            /// <summary>
            /// Null when the map has no players block.
            /// </summary>
            [JsonProperty("players")] public int[] Players;     // [min,max,rec.min,rec.max]
            [JsonProperty("kind")] public string Kind;
            [JsonProperty("biomeSize")] public string BiomeSize;
            [JsonProperty("error")] public string Error;
            /// <summary>
            /// Built by RefsOf from the raw text, so the keys are lowercase and unique.
            /// </summary>
            [JsonProperty("refs")] public List<string> Refs;    // referenzierte Objekt-Schlüssel „model:…“/„item:…“
        }

        /// <summary>
        /// Version defaults to FormatVersion, so Save always writes the current version.
        /// </summary>
        private sealed class FileData { [JsonProperty("version")] public int Version = FormatVersion; [JsonProperty("maps")] public Dictionary<string, Summary> Maps = new Dictionary<string, Summary>(); }
        /// <summary>
        /// Raising this makes EnsureOpen ignore existing index files, and every map is parsed again
        /// on its next Get.
        /// </summary>
        internal const int FormatVersion = 3;
        internal const string FileName = ".workshop-index.json";
        /// <summary>
        /// Only OwnMapRefs locks this. Get, SetBytes and Save touch the same static state without
        /// locking.
        /// </summary>
        internal static readonly object Gate = new object();
        /// <summary>
        /// Replace makes Json.NET build new collections instead of filling the ones created by
        /// field initializers.
        /// </summary>
        private static readonly JsonSerializerSettings Replace = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

        private static Dictionary<string, Summary> _maps;
        private static string _root;
        /// <summary>
        /// Set when an entry is added, changed or removed. Save writes only while it is set.
        /// </summary>
        private static bool _dirty;

        private static string FileOf(string root) => Path.Combine(root, FileName);

        private static void EnsureOpen(string root)
        {
            // Same root, ignoring case, keeps the loaded state. A different root resets it and
            // discards unsaved changes of the previous root.
            if (_maps != null && string.Equals(_root, root, StringComparison.OrdinalIgnoreCase)) return;
            _root = root;
            _dirty = false;
            _maps = new Dictionary<string, Summary>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var file = FileOf(root);
                // Without a file the dictionary stays empty, and each map is parsed on its first
                // Get.
                if (!File.Exists(file)) return;
                var data = JsonConvert.DeserializeObject<FileData>(File.ReadAllText(file), Replace);
                // A version mismatch leaves the dictionary empty but not dirty. The file is
                // rewritten once Get adds entries.
                if (data?.Maps != null && data.Version == FormatVersion)
                {
                    // Null entries are skipped. Because the dictionary ignores case, keys that
                    // differ only in case keep the last one read.
                    foreach (var kv in data.Maps) if (kv.Value != null) _maps[kv.Key] = kv.Value;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Workshop-Index unlesbar, wird neu aufgebaut: " + e.Message); }
        }

        /// <summary>Summary einer Karte (Stand) – liest map.json nur bei neuer Länge/Zeit (<paramref name="parsed"/> =
        /// diesmal gelesen). Null wenn <c>map.json</c> fehlt.</summary>
        internal static Summary Get(string root, string key, string dir, out bool parsed)
        {
            parsed = false;
            EnsureOpen(root);
            var file = Path.Combine(dir, "map.json");
            var fi = new FileInfo(file);
            if (!fi.Exists) return null;
            var len = fi.Length;
            var tk = fi.LastWriteTimeUtc.Ticks;
            // The match must be exact. A save that keeps the same length but changes the write
            // time still forces a re-parse.
            if (_maps.TryGetValue(key, out var s) && s.Len == len && s.Ticks == tk) return s;
            parsed = true;
            // Refs starts empty, so an unreadable file still yields a non-null list.
            s = new Summary { Len = len, Ticks = tk, Refs = new List<string>() };
            try
            {
                var text = File.ReadAllText(file);
                // Refs are taken from the raw text before deserialising, so they survive a JSON
                // parse failure.
                s.Refs = RefsOf(text);
                var map = JsonConvert.DeserializeObject<LorviNex.Format.PeakMap>(text);
                if (map != null)
                {
                    s.Title = map.Title; s.Author = map.Author; s.Description = map.Description;
                    s.Category = map.Category; s.Difficulty = map.Difficulty; s.Tags = map.Tags;
                    s.Revision = map.Revision;
                    // A missing list counts as 0.
                    s.Terrain = map.Terrain?.Count ?? 0; s.Props = map.Props?.Count ?? 0; s.Scatters = map.Scatters?.Count ?? 0; s.Hazards = map.Hazards?.Count ?? 0;
                    s.Base = map.Base; s.Kind = map.Kind; s.BiomeSize = map.Biome?.Size;
                    // If Resolve throws, Mode and Lineup fall back to the raw Game fields.
                    try { var gm = LorviNex.Format.GameSpec.Resolve(map, out _); s.Mode = gm?.Mode; s.Lineup = gm?.Lineup; }
                    catch { s.Mode = map.Game?.Mode; s.Lineup = map.Game?.Lineup; }
                    // The order is min, max, recommended min, recommended max.
                    var pl = map.Players; s.Players = pl != null ? new[] { pl.Min, pl.Max, pl.RecommendedMin, pl.RecommendedMax } : null;
                }
            }
            catch (Exception e) { s.Error = e.Message; }
            // Failed parses are cached too, with Error set and the current Len and Ticks. A broken
            // file is not retried until it changes.
            _maps[key] = s;
            _dirty = true;
            return s;
        }

        /// <summary>
        /// A null summary is ignored, and dirty is set only when the value really changes.
        /// </summary>
        internal static void SetBytes(Summary s, long bytes) { if (s != null && s.Bytes != bytes) { s.Bytes = bytes; _dirty = true; } }

        internal static void Save(string root, ICollection<string> keep)
        {
            EnsureOpen(root);
            // Only a non-null keep prunes. Contains uses the collection's own comparer, while the
            // index keys ignore case.
            if (keep != null)
                foreach (var k in _maps.Keys.Where(k => !keep.Contains(k)).ToList()) { _maps.Remove(k); _dirty = true; }   // gelöschte Karten ausnehmen
            if (!_dirty) return;
            try
            {
                var data = new FileData { Maps = _maps };
                var json = JsonConvert.SerializeObject(data, Formatting.None,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                var file = FileOf(root);
                var tmp = file + ".tmp";
                File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
                // File.Move throws if the target exists, so the old file is deleted first. If the
                // process stops between these steps, no index remains and the next run rebuilds
                // it.
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                // Cleared only after a successful write, so a failed write is retried by the next
                // Save.
                _dirty = false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Workshop-Index speichern: " + e.Message); }
        }

        // ─────────────────────── Nutzungszählung ──────────────────────────

        /// <summary>Referenzierte Schlüssel einer map.json (Index „refs“): jede Zeichenfolge
        /// <c>"model:…"</c> oder <c>"item:…"</c> im Text wird kleingeschrieben erfasst – ohne JSON-Leser.
        /// Nachteil: in einem Text-Feld derselben Datei kann dieselbe Zeichenfolge auftauchen (dann zählt die Karte zu viel).</summary>
        internal static List<string> RefsOf(string text)
        {
            var found = new HashSet<string>(StringComparer.Ordinal);
            foreach (var prefix in new[] { "\"model:", "\"item:" })
            {
                int pos = 0;
                // The search ignores case. For "MODEL:Rock_A", pos lands on the opening quote and
                // end on the closing quote. The substring between them becomes model:rock_a, and
                // scanning resumes after the closing quote.
                while ((pos = text.IndexOf(prefix, pos, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    var end = text.IndexOf('"', pos + 1);
                    // A string with no closing quote ends the search for this prefix.
                    if (end < 0) break;
                    found.Add(text.Substring(pos + 1, end - pos - 1).ToLowerInvariant());
                    pos = end + 1;
                }
            }
            return found.ToList();
        }

        /// <summary>Eigene Karten, die ein Prefab benutzen (ohne <c>map.json</c>-Lesen – die Daten stehen im Index).
        /// <paramref name="refs"/> = Ergebnis von <see cref="OwnMapRefs"/>.</summary>
        internal static IEnumerable<string> UsersOf(List<KeyValuePair<string, HashSet<string>>> refs, string prefab)
        {
            // The method is lazy, so these checks run on enumeration. The prefab is lowercased to
            // match the stored refs.
            if (refs == null || string.IsNullOrEmpty(prefab)) yield break;
            var p = prefab.ToLowerInvariant();
            foreach (var kv in refs)
                if (kv.Value.Contains(p)) yield return kv.Key;
        }

        /// <summary>Sammelstand: alle eigenen Karten (ein Datei-Scan) → Schlüsselmenge je Karte; im Gang aufgefrischte
        /// Indexeinträge schreibt er wie üblich mit.</summary>
        internal static List<KeyValuePair<string, HashSet<string>>> OwnMapRefs(string root)
        {
            var result = new List<KeyValuePair<string, HashSet<string>>>();
            lock (Gate)
            {
                try
                {
                    // Folder paths are sorted with the default string comparison, so results come
                    // back in that order.
                    foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d))
                    {
                        var key = Path.GetFileName(dir);
                        // Folders whose names start with an underscore are not maps and are
                        // skipped.
                        if (key.StartsWith("_", StringComparison.Ordinal)) continue;
                        // Get may parse a map and set dirty. The Save call below then writes these
                        // refreshed entries.
                        var s = Get(root, key, dir, out _);
                        if (s != null) result.Add(new KeyValuePair<string, HashSet<string>>(key, new HashSet<string>(s.Refs ?? new List<string>())));
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Forge] Workshop-Nutzung: " + e.Message); }
                // Runs even after a scan error, so entries refreshed before the error are kept. A
                // null keep means nothing is pruned.
                Save(root, null);
            }
            return result;
        }
    }
}
