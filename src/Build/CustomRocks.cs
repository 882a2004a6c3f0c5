/*
 * Custom rocks are rock specs turned into reusable templates. SaveFrom copies a map rock into a
 * library folder of JSON files and into the map's own CustomRocks. Prepare then builds one hidden
 * template GameObject per id, so the prefab catalog can offer it under the name "rock:<id>".
 * Library() reads that folder and caches the result until the folder's write time changes; SyncMap
 * copies used library entries into the map, and when building, a map entry overrides a library
 * entry with the same id. Templates is static state shared by every method here: Ensure rebuilds a
 * template only when its serialized rock changes, and Delete removes props, scatter references,
 * the library file and the template together.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using LorviNex.Format;
using LorviNex.Editor;
using LorviNex.Generation;

namespace LorviNex.Build
{
    // Eigene Felsen. Ein eigener Fels ist eine Streuvorlage wie jede andere:
    // beim Bauen als Vorlage gebaut und im Katalog unter eigenem Biom geführt.
    //
    // „Als Fels speichern" legt eine Kopie des Felses in der BIBLIOTHEK ab
    // (Maps/_rocks/<id>.json) und trägt sie zugleich in die Karte ein, samt
    // Herkunft (Source).
    //
    // Namensschema der Vorlagen: rock:<id>.
    //
    // Ein an der Karte genutzter Fels wird aus der Bibliothek in die Karte
    // übernommen; beim Bauen gewinnt die Fassung der Karte.
    internal static class CustomRocks
    {
        /// <summary>
        /// Prefab names of custom rocks are this prefix plus the library id; IsCustom and IdOf
        /// match it case-insensitively, so "ROCK:abc" yields the id "abc".
        /// </summary>
        internal const string Prefix = "rock:";
        /// <summary>
        /// Biome label handed to the registration callback in RegisterInto.
        /// </summary>
        internal const string Biome = "Eigene Felsen";

        internal static bool IsCustom(string name) =>
            !string.IsNullOrEmpty(name) && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

        internal static string IdOf(string name) =>
            IsCustom(name) ? name.Substring(Prefix.Length) : null;

        // ── Die übergreifende Bibliothek ────────────────────────────────────

        internal static string LibraryDir => Path.Combine(EditorSession.MapsRoot(), "_rocks");

        /// <summary>
        /// Cached library, keyed by file name without extension and compared case-insensitively;
        /// null means the folder must be read again.
        /// </summary>
        private static Dictionary<string, CustomRockSpec> _library;
        /// <summary>
        /// Write time of the library folder at the moment _library was read.
        /// </summary>
        private static DateTime _libraryStamp;

        /// <summary>
        /// Returns the cached dictionary itself, not a copy, so changes made by a caller land in
        /// the cache; TargetId and Prepare copy it before adding to it.
        /// </summary>
        internal static Dictionary<string, CustomRockSpec> Library()
        {
            string dir;
            // If the maps root cannot be resolved, an empty dictionary is returned and nothing is
            // cached.
            try { dir = LibraryDir; } catch { return new Dictionary<string, CustomRockSpec>(); }
            // Only the folder's own write time is compared, so the cache stays in use as long as
            // that stamp is unchanged; a missing folder gives DateTime.MinValue.
            DateTime stamp = Directory.Exists(dir) ? Directory.GetLastWriteTimeUtc(dir) : DateTime.MinValue;
            if (_library != null && stamp == _libraryStamp) return _library;
            var lib = new Dictionary<string, CustomRockSpec>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(dir))
            {
                foreach (var file in Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var spec = JsonConvert.DeserializeObject<CustomRockSpec>(File.ReadAllText(file));
                        // Files without a Rock, including JSON that parses to null, are skipped
                        // silently; files that fail to read or parse only log a warning.
                        if (spec?.Rock != null) lib[Path.GetFileNameWithoutExtension(file)] = spec;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning($"[Forge] Eigener Fels '{Path.GetFileName(file)}': {e.Message}");
                    }
                }
            }
            _library = lib;
            _libraryStamp = stamp;
            return lib;
        }

        /// <summary>
        /// Lookup order: the map's own entry wins when it has a Rock, otherwise the library entry
        /// is used; a null or empty id gives null.
        /// </summary>
        internal static CustomRockSpec Find(PeakMap map, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (map?.CustomRocks != null && map.CustomRocks.TryGetValue(id, out var own) && own?.Rock != null)
                return own;
            return Library().TryGetValue(id, out var lib) ? lib : null;
        }

        // Anzeigename eines Prefab-Namens: eigener Fels → sein Name, sonst der Name selbst.
        internal static string NameOf(string prefab)
        {
            // Names without the prefix come back unchanged.
            var id = IdOf(prefab);
            if (id == null) return prefab;
            // A built template's stored name comes first; Ensure refreshes that name from the spec
            // on every call.
            if (Templates.TryGetValue(id, out var t) && !string.IsNullOrEmpty(t.Name)) return t.Name;
            // Otherwise the running map is asked, then the editor map, and finally the bare id is
            // shown.
            var spec = Find(RuntimeGenerator.ActiveMap ?? EditorSession.Map, id);
            return !string.IsNullOrEmpty(spec?.Name) ? spec.Name : id;
        }

        // Name → Bibliotheks-Schlüssel (einfach, kurz, eindeutig).
        internal static string Slug(string name)
        {
            // Lowercases before replacing umlauts, so "Ä" also becomes "ae". Example: "Großer
            // Fels!" becomes "grosser fels!", then "grosser_fels_", and after trimming
            // "grosser_fels".
            var s = new string((name ?? "").Trim().ToLowerInvariant()
                .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
                .Select(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c : '_').ToArray());
            while (s.Contains("__")) s = s.Replace("__", "_");
            s = s.Trim('_');
            // A name with no usable letters or digits falls back to "fels"; longer results are cut
            // to 40 characters.
            if (s.Length == 0) return "fels";
            return s.Length <= 40 ? s : s.Substring(0, 40);
        }

        // Macht den Fels der Karte zum eigenen Felsen: er wird in der Bibliothek
        // unter einem (kollisionsfreien) Schlüssel abgelegt und in die eigenen
        // Felsen der Karte eingetragen.
        internal static string SaveFrom(PeakMap map, int rockIndex, string name, out string error)
        {
            // Returns the new id, or null with error set when the rock index is invalid; a failed
            // library write still returns the id with error set, because the map entry already
            // exists.
            error = null;
            if (map?.Rocks == null || rockIndex < 0 || rockIndex >= map.Rocks.Count || map.Rocks[rockIndex] == null)
            { error = "Felsmasse fehlt."; return null; }
            var source = map.Rocks[rockIndex];
            // A JSON round trip makes a deep copy, so the changes below leave the map's rock
            // untouched.
            var rock = JsonConvert.DeserializeObject<RockSpec>(JsonConvert.SerializeObject(source));
            // Without a name, the old rock id serves as the base for the slug.
            string id = TargetId(map, string.IsNullOrWhiteSpace(name) ? source.Id : name);
            rock.Id = id;
            // Position is zeroed and Dark and Planet are cleared, the same fields Ensure clears
            // before building.
            rock.Pos = new float[3];
            rock.Dark = false;
            rock.Planet = null;
            // When the rock names no material, the name of the material it was actually built with
            // is recorded instead.
            if (string.IsNullOrWhiteSpace(rock.Material)) rock.Material = BuiltMaterial(source.Id);
            var spec = new CustomRockSpec
            {
                Name = string.IsNullOrWhiteSpace(name) ? source.Id : name.Trim(),
                Rock = rock,
                Source = SourceOf(map, source.Id)
            };
            // If TargetId had to add a suffix, that number is also added to the display name: a
            // second "Kante" saved under the id "kante_2" is named "Kante 2".
            if (Slug(spec.Name) != id) spec.Name += " " + id.Substring(id.LastIndexOf('_') + 1); // die Zahl des Schlüssels macht den Namen eindeutig
            // Eigene Materialdefinitionen an den Fels binden, sonst fehlen sie
            // nach dem Übertragen auf andere Karten.
            if (rock.Material != null && rock.Material.StartsWith("custom:", StringComparison.OrdinalIgnoreCase)
                && map.Materials != null && map.Materials.TryGetValue(rock.Material.Substring(7), out var mat))
                spec.Materials = new Dictionary<string, MaterialDefSpec> { [rock.Material.Substring(7)] = mat };
            // Created with a case-insensitive comparer, matching the library's keys.
            map.CustomRocks = map.CustomRocks ?? new Dictionary<string, CustomRockSpec>(StringComparer.OrdinalIgnoreCase);
            // The map entry is written before the file, so it stays in place even if the library
            // write fails.
            map.CustomRocks[id] = spec;
            try
            {
                Directory.CreateDirectory(LibraryDir);
                // Written as UTF-8 without a byte order mark; TargetId picked an id outside the
                // library keys it read just before.
                File.WriteAllText(Path.Combine(LibraryDir, id + ".json"),
                    JsonConvert.SerializeObject(spec, Formatting.Indented), new System.Text.UTF8Encoding(false));
                // Clearing the cache makes Library() read the folder again, even if the folder's
                // stamp looks unchanged.
                _library = null; // Zwischenspeicher neu lesen
            }
            catch (Exception e) { error = "Bibliothek: " + e.Message; }
            // Prepare syncs the map and builds the new template at once; its warnings go to a
            // report that is then discarded.
            Prepare(map, new BuildReport()); // Vorlage sofort bauen
            return id;
        }

        // Umsatz eines Felses an der Karte: (Objekte, Streuflächen).
        internal static (int objects, int scatters) Uses(PeakMap map, string id)
        {
            // Counts props whose Prefab is this rock, and scatter areas that list it; a scatter
            // listing it twice counts once.
            string key = Prefix + id;
            int objects = map?.Props?.Count(p => string.Equals(p?.Prefab, key, StringComparison.OrdinalIgnoreCase)) ?? 0;
            int scatters = map?.Scatters?.Count(s => s?.Prefabs != null &&
                s.Prefabs.Any(n => string.Equals(n, key, StringComparison.OrdinalIgnoreCase))) ?? 0;
            return (objects, scatters);
        }

        // Fels endgültig löschen: alle Objekte mit ihm aus der Karte entfernt,
        // aus allen Streuflächen entfernt, in den Papierkorb der Bibliothek verschoben.
        internal static (int objects, int scatters) Delete(PeakMap map, string id)
        {
            // Returns how many props were removed and how many scatter areas lost the name.
            string key = Prefix + id;
            int objects = 0, scatters = 0;
            if (map != null)
            {
                if (map.Props != null)
                    objects = map.Props.RemoveAll(p => string.Equals(p?.Prefab, key, StringComparison.OrdinalIgnoreCase));
                foreach (var s in map.Scatters ?? new List<ScatterSpec>())
                {
                    if (s?.Prefabs == null) continue;
                    if (s.Prefabs.Any(n => string.Equals(n, key, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The array is replaced rather than edited, and every occurrence of the
                        // name is dropped.
                        s.Prefabs = s.Prefabs.Where(n => !string.Equals(n, key, StringComparison.OrdinalIgnoreCase)).ToArray();
                        scatters++;
                    }
                }
                // An emptied dictionary is set back to null.
                if (map.CustomRocks != null) { map.CustomRocks.Remove(id); if (map.CustomRocks.Count == 0) map.CustomRocks = null; }
            }
            try
            {
                string file = Path.Combine(LibraryDir, id + ".json");
                if (File.Exists(file))
                {
                    string trashDir = Path.Combine(LibraryDir, "_geloescht");
                    Directory.CreateDirectory(trashDir);
                    // The file goes into a "_geloescht" folder with a local timestamp in its name,
                    // so earlier deleted copies with the same id are kept.
                    File.Move(file, Path.Combine(trashDir, $"{id}_{DateTime.Now:yyyy-MM-dd_HHmmss}.json"));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge] Eigener Fels '{id}' – Bibliothek: {e.Message}"); }
            // The cache is dropped whether or not the move succeeded.
            _library = null;
            if (Templates.TryGetValue(id, out var templ))
            {
                // Unity destroys the object at the end of the frame, so the template lingers until
                // then.
                if (templ.Go != null) UnityEngine.Object.Destroy(templ.Go);
                Templates.Remove(id);
            }
            // The catalog is registered again, so the removed name disappears from the browser.
            PrefabCatalog.RegisterAssets(); // Browser: der Fels ist weg
            Plugin.Log.LogInfo($"[Forge] Eigener Fels '{id}' gelöscht ({objects} Objekte, {scatters} Streuflächen).");
            return (objects, scatters);
        }

        // Herkunft für die Bibliothek: „<Ort>/<alter Felsname>".
        internal static string SourceOf(PeakMap map, string rockId) =>
            (map?.Id) + "/" + rockId;

        // Schlüssel für einen neuen Fels: einfach (Name → Slug), eindeutig (Suffix),
        // nie eine bestehende Datei überschrieben.
        internal static string TargetId(PeakMap map, string name)
        {
            // Taken ids come from the library, the map's own rocks and built templates, so the new
            // id clashes with none of them.
            var taken = new Dictionary<string, CustomRockSpec>(Library(), StringComparer.OrdinalIgnoreCase);
            foreach (var kv in map?.CustomRocks ?? new Dictionary<string, CustomRockSpec>()) taken[kv.Key] = kv.Value;
            // Template ids are added with a null value; only the key matters for the check.
            foreach (var id in Templates.Keys) if (!taken.ContainsKey(id)) taken[id] = null;
            string baseId = Slug(name), id2 = baseId;
            // Suffixes start at 2: "fels", then "fels_2", "fels_3".
            for (int i = 2; taken.ContainsKey(id2); i++) id2 = baseId + "_" + i;
            return id2;
        }

        // Das Material, in das der Fels gebaut wurde (Name des Materials am
        // gebauten Fels, ohne " (Instance)").
        private static string BuiltMaterial(string rockId)
        {
            // Looks up the rock built in the scene under that id; null when it was never built or
            // its object is gone.
            if (rockId == null || !RockMeshCleanup.ById.TryGetValue(rockId, out var built) || built == null)
                return null;
            // The true argument also searches inactive children.
            var mr = built.GetComponentInChildren<MeshRenderer>(true);
            string name = mr != null && mr.sharedMaterial != null ? mr.sharedMaterial.name : null;
            // Unity appends " (Instance)" to the names of runtime material copies; stripping it
            // leaves the plain material name.
            return string.IsNullOrEmpty(name) ? null : name.Replace(" (Instance)", "").Trim();
        }

        // Felsnamen, die die Karte verwendet.
        internal static HashSet<string> Used(PeakMap map)
        {
            // Collects ids from prop prefabs, from props' emitted prefabs and from scatter lists;
            // the set is case-insensitive, so "rock:A" and "rock:a" count once.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (map == null) return used;
            foreach (var prop in map.Props ?? new List<PropSpec>())
            {
                if (IsCustom(prop?.Prefab)) used.Add(IdOf(prop.Prefab));
                if (IsCustom(prop?.Emit?.Prefab)) used.Add(IdOf(prop.Emit.Prefab));
            }
            foreach (var s in map.Scatters ?? new List<ScatterSpec>())
                foreach (var name in s?.Prefabs ?? Array.Empty<string>())
                    if (IsCustom(name)) used.Add(IdOf(name));
            return used;
        }

        // Sichert, dass jeder an der Karte verwendete eigene Fels in der Karte steht:
        // ein genutzter Fels kommt aus der Bibliothek in die Karte – niemals umgekehrt.
        // Fehlt er ganz, wird gewarnt statt stillzuschweigen.
        internal static string SyncMap(PeakMap map)
        {
            // Returns a localized warning that names the missing ids, or null when nothing is
            // missing or the map is null.
            if (map == null) return null;
            var missing = new List<string>();
            foreach (string id in Used(map))
            {
                // An existing map entry is kept even when the library holds a different copy.
                if (map.CustomRocks != null && map.CustomRocks.ContainsKey(id)) continue;
                if (!Library().TryGetValue(id, out var spec)) { missing.Add(id); continue; }
                map.CustomRocks = map.CustomRocks ?? new Dictionary<string, CustomRockSpec>(StringComparer.OrdinalIgnoreCase);
                // A deep copy through JSON, so later edits to the map leave the cached library
                // entry untouched.
                map.CustomRocks[id] = JsonConvert.DeserializeObject<CustomRockSpec>(JsonConvert.SerializeObject(spec));
            }
            // Materialdefinitionen der eigenen Felsen kommen in die Materialien der
            // Karte mit, sofern sie dort noch fehlen.
            foreach (var spec in map.CustomRocks?.Values ?? Enumerable.Empty<CustomRockSpec>())
                foreach (var m in spec?.Materials ?? new Dictionary<string, MaterialDefSpec>())
                {
                    // Materials already present in the map are kept; only missing keys are added.
                    map.Materials = map.Materials ?? new Dictionary<string, MaterialDefSpec>();
                    if (!map.Materials.ContainsKey(m.Key)) map.Materials[m.Key] = m.Value;
                }
            return missing.Count == 0 ? null : Loc.Tr(
                "Eigene Felsen fehlen: " + string.Join(", ", missing) + ".",
                "Custom rocks missing: " + string.Join(", ", missing) + ".");
        }

        // ── Bauen ───────────────────────────────────────────────────────────

        internal static void Prepare(PeakMap map, BuildReport report)
        {
            // Syncing first puts every used rock into the map before anything is built.
            string missing = SyncMap(map);
            if (missing != null) report?.Warn(missing);
            // Library entries are built too, so every library rock appears in the catalog, not
            // only the ones this map uses.
            var wanted = new Dictionary<string, CustomRockSpec>(Library(), StringComparer.OrdinalIgnoreCase);
            if (map?.CustomRocks != null)
                foreach (var kv in map.CustomRocks)
                    if (kv.Value?.Rock != null) wanted[kv.Key] = kv.Value; // die Karte gewinnt
            bool rebuilt = false;
            // Every id is ensured regardless of earlier results; using |= keeps the loop from
            // stopping early.
            foreach (var kv in wanted) rebuilt |= Ensure(kv.Key, kv.Value, report);
            // The catalog is registered again when a template changed or when one of the template
            // names cannot be found in it.
            if (rebuilt || Names.Any(n => !PrefabCatalog.TryGet(n, out _)))
                PrefabCatalog.RegisterAssets();
        }

        /// <summary>
        /// One built template per id; Hash holds the serialized rock and is used to detect changes.
        /// </summary>
        private sealed class Template
        {
            public string Hash;
            public GameObject Go;
            public RockSpec Spec;
            public string Name;
        }

        /// <summary>
        /// Kept for the whole session across maps, keyed case-insensitively; the objects survive
        /// scene loads because their holder is DontDestroyOnLoad.
        /// </summary>
        private static readonly Dictionary<string, Template> Templates =
            new Dictionary<string, Template>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Inactive root under which all templates are built, so they stay out of the active scene.
        /// </summary>
        private static Transform _holder;

        private static bool Ensure(string id, CustomRockSpec spec, BuildReport report)
        {
            // The rock's JSON acts as the change key: an identical rock whose object still exists
            // only refreshes the name and reports no rebuild.
            string hash = JsonConvert.SerializeObject(spec.Rock);
            if (Templates.TryGetValue(id, out var t) && t.Hash == hash && t.Go != null)
            { t.Name = spec.Name; return false; }
            // A changed rock destroys the old object before the new one is built.
            if (t?.Go != null) UnityEngine.Object.Destroy(t.Go);
            if (_holder == null)
            {
                var go = new GameObject("LorviNex_CustomRocks");
                // Deactivated first, so every template built under it stays inactive in the
                // hierarchy.
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                _holder = go.transform;
            }
            // Built from a copy parsed from the hash, so the spec that was passed in is not
            // modified.
            var rock = JsonConvert.DeserializeObject<RockSpec>(hash);
            rock.Id = "customrock:" + id;
            rock.Pos = new float[3]; rock.Dark = false; rock.Planet = null;
            var go2 = RockBuilder.Build(rock, _holder, report ?? new BuildReport(), false);
            // A failed build removes the entry but still returns true, so Prepare refreshes the
            // catalog.
            if (go2 == null) { Templates.Remove(id); return true; }
            // If the build registered this template in RockMeshCleanup.ById, that entry is removed
            // again.
            if (RockMeshCleanup.ById.TryGetValue(rock.Id, out var cleanup) && cleanup != null && cleanup.gameObject == go2)
                RockMeshCleanup.ById.Remove(rock.Id);
            // Renamed to its catalog prefab name; the marker component carries the id over to
            // placed copies.
            go2.name = Prefix + id;
            go2.AddComponent<ForgeCustomRock>().rockId = id;
            Templates[id] = new Template { Hash = hash, Go = go2, Spec = rock, Name = spec.Name };
            Plugin.Log.LogInfo($"[Forge] Eigener Fels '{id}' als Vorlage gebaut.");
            return true;
        }

        /// <summary>
        /// Hands each template whose object still exists to the callback, together with its prefab
        /// name and the custom biome.
        /// </summary>
        internal static void RegisterInto(Action<string, GameObject, string> register)
        {
            foreach (var kv in Templates)
                if (kv.Value.Go != null) register(Prefix + kv.Key, kv.Value.Go, Biome);
        }

        /// <summary>
        /// Prefab names of the templates whose object still exists.
        /// </summary>
        internal static IEnumerable<string> Names =>
            Templates.Where(kv => kv.Value.Go != null).Select(kv => Prefix + kv.Key);

        // Felsmasse der gebauten Vorlage zum Schlüssel.
        internal static RockSpec SpecOf(string id)
            => id != null && Templates.TryGetValue(id, out var t) ? t.Spec : null;

        // Distanz eines Punktes (Weltkoordinaten) zur HÜLLE des Felses in einem
        // Spielobjekt. Größer als irgendein Radius: nicht getroffen.
        internal static float HullDistance(ForgeCustomRock inst, Vector3 world)
        {
            // Returns 1e6 when no template exists for the id or the point lies outside the rock's
            // local box.
            var spec = SpecOf(inst.rockId);
            if (spec == null) return 1e6f;
            var t = inst.transform;
            var local = t.InverseTransformPoint(world);
            // Half-extents of the rock's size in the instance's local space.
            var half = TerrainBuilder.Vec(spec.Size) * 0.5f;
            if (Mathf.Abs(local.x) > half.x || Mathf.Abs(local.y) > half.y || Mathf.Abs(local.z) > half.z)
                return 1e6f;
            var ls = t.lossyScale;
            // The local distance is scaled by the smallest absolute axis scale: with lossyScale
            // (2, 1, 3), a local distance of 0.5 becomes 0.5.
            float minScale = Mathf.Min(Mathf.Abs(ls.x), Mathf.Min(Mathf.Abs(ls.y), Mathf.Abs(ls.z)));
            return RockBuilder.HullDistance(spec, local) * minScale;
        }
    }

    // Markiert die Instanz eines eigenen Felsens im Level.
    public sealed class ForgeCustomRock : MonoBehaviour
    {
        /// <summary>
        /// Library id of the rock, set by Ensure on the template; Unity copies public serialized
        /// fields into instantiated copies.
        /// </summary>
        public string rockId;
        /// <summary>
        /// Holds the currently enabled markers; templates under the inactive holder never receive
        /// OnEnable, so they do not appear here.
        /// </summary>
        internal static readonly HashSet<ForgeCustomRock> Live = new HashSet<ForgeCustomRock>();
        private void OnEnable() => Live.Add(this);
        private void OnDisable() => Live.Remove(this);
    }
}
