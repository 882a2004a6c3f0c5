/*
 * Collects what a map, an NPC pack or an item contains (3D assets, items and NPC types) as a list
 * of Use rows. For caches one list per map, keyed by the map object and by a number from Stamp().
 * ForNpc and ForItem share a second single-slot cache through Sub. Build joins library entries
 * recorded as used in the map with model files and item folders stored under the map's models/ and
 * items/ folders. Embedded models are matched to library assets by name, or by size and hash, and
 * new entries are created for files with no match. Titles, creators and origins come from
 * credits.json and CREDITS.md via Credits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LorviNex.Airport
{
    // Was steckt in einer Karte drin: ihre 3D-Assets, Items und NPC-Typen.
    //
    // Ein Baustein, den sie mitbringt, steht in deren models/ oder items/. Nur was in der Karte
    // steckt, nicht der ganze Vorrat.
    internal static class MapContents
    {
        /// <summary>
        /// One content row. The builders set either A, or I, or one of N and T. Body and Points are
        /// filled only on NPC rows.
        /// </summary>
        internal sealed class Use
        {
            internal WorkshopAssets.Item A;
            internal WorkshopItems.Entry I;
            internal WorkshopNpcs.Entry N;
            /// <summary>
            /// The map's own type spec. Build sets it only when no installed pack matches the type.
            /// </summary>
            internal LorviNex.Format.NpcTypeSpec T;
            /// <summary>
            /// How often the type is placed in map.json, as counted by NpcTypes. It is 0 when the
            /// type is never placed.
            /// </summary>
            internal int Points;
            /// <summary>
            /// For assets and items this is true when a same-named copy lies under the map's
            /// folder. For NPC rows and for rows from ForNpc and ForItem it is always true.
            /// </summary>
            internal bool InMap;
            internal WorkshopAssets.Item Body; // nur NPC-Typ: das zugewiesene Modell

            internal bool IsNpc { get { return N != null || T != null; } }
            internal bool IsItem { get { return I != null; } }
            /// <summary>
            /// An NPC row counts as read-only when only the map's type spec exists and no pack
            /// does. Other rows take the flag from the asset, then the item. A row with neither
            /// gives false.
            /// </summary>
            internal bool ReadOnly { get { if (IsNpc) return N == null; return A != null ? A.ReadOnly : (I != null && I.ReadOnly); } }
            internal bool Downloaded { get { if (IsNpc) return N != null && N.Downloaded; return A != null ? A.Downloaded : (I != null && I.Downloaded); } }
            internal bool Local { get { return !ReadOnly; } }
            /// <summary>
            /// First available title among asset, item and pack. A bare type spec falls back to its
            /// Name, then to Clean(null, Id); for example, Id "guard_dog" becomes "Guard dog".
            /// </summary>
            internal string Title { get { return A?.Title ?? I?.Title ?? N?.Title ?? (T != null ? (!string.IsNullOrWhiteSpace(T.Name) ? T.Name : Clean(null, T.Id)) : ""); } }

            internal Texture Thumb
            {
                get
                {
                    if (A != null) return WorkshopAssets.ThumbOf(A);
                    // An item without a thumbnail shows its icon instead.
                    if (I != null) return WorkshopItems.ThumbOf(I) ?? (Texture)WorkshopItems.IconOf(I);
                    Texture2D pack = N != null ? WorkshopNpcs.ThumbOf(N) : null;
                    // A pack's own thumbnail wins over the assigned body model's. Body is null
                    // when the type names no matching model.
                    return pack != null ? pack : WorkshopAssets.ThumbOf(Body);
                }
            }
        }

        /// <summary>
        /// Credit lookup keyed "type:id" without regard to case. Entries from credits.json and from
        /// CREDITS.md are kept apart so that Find can merge them field by field.
        /// </summary>
        internal sealed class Credits
        {
            /// <summary>
            /// Matches backticked references such as `model:crate_01`. Group 1 is the kind and
            /// group 2 is the id.
            /// </summary>
            static readonly System.Text.RegularExpressions.Regex RefRx = new System.Text.RegularExpressions.Regex("`(model|item):([^`]+)`", System.Text.RegularExpressions.RegexOptions.Compiled);
            /// <summary>
            /// Matches a list line naming the designer or author. Group 1 is the name.
            /// </summary>
            static readonly System.Text.RegularExpressions.Regex CreatorRx = new System.Text.RegularExpressions.Regex(@"^-\s*(?:Designer|Erstellt von / Created by|Autor / Author)\s*:\s*(.+)$", System.Text.RegularExpressions.RegexOptions.Compiled);

            internal sealed class Info { internal string Title; internal string Creator; internal AssetOrigin Origin; }

            readonly Dictionary<string, Info> _json = new Dictionary<string, Info>(StringComparer.OrdinalIgnoreCase);
            readonly Dictionary<string, Info> _md = new Dictionary<string, Info>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// credits.json wins for title and creator unless its value is blank, in which case the
            /// markdown value is used. Origin always comes from the JSON entry, since ReadMd never
            /// sets one. An empty id returns null.
            /// </summary>
            internal Info Find(string type, string id)
            {
                if (string.IsNullOrEmpty(id)) return null;
                Info j, m;
                _json.TryGetValue(type + ":" + id, out j);
                _md.TryGetValue(type + ":" + id, out m);
                if (j == null) return m;
                if (m == null) return j;
                return new Info
                {
                    Title = !string.IsNullOrWhiteSpace(j.Title) ? j.Title : m.Title,
                    Creator = !string.IsNullOrWhiteSpace(j.Creator) ? j.Creator : m.Creator,
                    Origin = j.Origin,
                };
            }

            /// <summary>
            /// Returns a Credits object in every case, even an empty one. A failure in one file is
            /// logged and skipped, so a broken credits.json still leaves the markdown entries
            /// usable.
            /// </summary>
            internal static Credits Load(string mapDir)
            {
                // credits.json geht vor, CREDITS.md ergänzt nur, was die Datei nicht aufführt.
                var c = new Credits();
                if (string.IsNullOrEmpty(mapDir)) return c;
                try { c.ReadJson(Path.Combine(mapDir, "credits.json")); }
                catch (Exception e) { Plugin.Log.LogWarning("[Forge] credits.json in " + mapDir + ": " + e.Message); }
                // Both markdown files are read in this order. Because ReadMd keeps the first entry
                // for a key, the top-level CREDITS.md wins over models/CREDITS.md.
                foreach (var f in new[] { Path.Combine(mapDir, "CREDITS.md"), Path.Combine(mapDir, "models", "CREDITS.md") })
                {
                    try { c.ReadMd(f); }
                    catch (Exception e) { Plugin.Log.LogWarning("[Forge] CREDITS.md in " + mapDir + ": " + e.Message); }
                }
                return c;
            }

            void ReadJson(string file)
            {
                if (!File.Exists(file)) return;
                // A parse error propagates to Load, which logs it.
                var root = JObject.Parse(File.ReadAllText(file));
                // Entries read earlier win on duplicate keys, so "entries" takes precedence over
                // "models", and "models" over "items". Items under "entries" need their own
                // "type", otherwise they count as models.
                Take(root["entries"], null);
                Take(root["models"], "model");
                Take(root["items"], "item");
            }

            void Take(JToken list, string defType)
            {
                var arr = list as JArray;
                if (arr == null) return;
                foreach (var o in arr.OfType<JObject>())
                {
                    // An explicit "type" beats the list's default, which beats "model".
                    string type = ((string)o["type"] ?? defType ?? "model").Trim().ToLowerInvariant();
                    // Origin fields may sit in a nested "origin" object or directly on the entry.
                    var body = o["origin"] as JObject ?? o;
                    AssetOrigin origin = null;
                    // A failed origin conversion leaves Origin null instead of dropping the whole
                    // credit.
                    try { origin = body.ToObject<AssetOrigin>(); } catch { }
                    var info = new Info { Title = ((string)o["title"] ?? "").Trim(), Creator = ((string)body["creator"] ?? "").Trim(), Origin = origin };
                    string id = ((string)o["id"] ?? "").Trim();
                    string file = ((string)o["file"] ?? "").Trim();
                    // The first entry for a key is kept and later duplicates are ignored.
                    if (id.Length > 0 && !_json.ContainsKey(type + ":" + id)) _json[type + ":" + id] = info;
                    if (file.Length > 0)
                    {
                        // The entry is also registered under the file's base name. For example,
                        // "models\\Crate_01.glb" in the models list gives "model:Crate_01", the
                        // key EmbeddedAsset looks up.
                        string key = type + ":" + Path.GetFileNameWithoutExtension(file.Replace('\\', '/').Split('/').Last());
                        if (!_json.ContainsKey(key)) _json[key] = info;
                    }
                }
            }

            /// <summary>
            /// Processes the file line by line. A "## " heading sets the current title and clears
            /// the creator. A creator line applies to the references that follow it. Each reference
            /// takes its title either from its own list text or from the current heading.
            /// </summary>
            void ReadMd(string file)
            {
                if (!File.Exists(file)) return;
                string title = null, creator = null;
                foreach (var raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("## ", StringComparison.Ordinal)) { title = Unmd(line.Substring(3).Trim()); creator = null; continue; }
                    var cm = CreatorRx.Match(line);
                    if (cm.Success) { creator = Unmd(cm.Groups[1].Value.Trim()); continue; }
                    var rm = RefRx.Match(line);
                    if (rm.Success)
                    {
                        string key = rm.Groups[1].Value + ":" + rm.Groups[2].Value.Trim();
                        // The first mention of a reference wins.
                        if (!_md.ContainsKey(key))
                        {
                            // For an inline entry such as "- Wooden crate (`model:crate`)", the
                            // text before " (`" becomes the title, here "Wooden crate". lt > 2
                            // requires some text after "- ".
                            int lt = line.IndexOf(" (`", StringComparison.Ordinal);
                            // Lines containing ":` " or starting with "- Baustein" or "- Item" do
                            // not count as inline entries. They take the heading's title and
                            // creator instead. A reference seen before any heading that is not
                            // inline is ignored.
                            if (line.StartsWith("- ", StringComparison.Ordinal) && lt > 2 && !line.Contains(":` ") && !line.StartsWith("- Baustein", StringComparison.Ordinal) && !line.StartsWith("- Item", StringComparison.Ordinal))
                                _md[key] = new Info { Title = Unmd(line.Substring(2, lt - 2).Trim()) };
                            else if (title != null)
                                _md[key] = new Info { Title = title, Creator = creator };
                        }
                    }
                }
            }

            /// <summary>
            /// Undoes markdown escapes for underscore, asterisk and backslash. Null becomes "".
            /// </summary>
            static string Unmd(string s) { return (s ?? "").Replace("\\_", "_").Replace("\\*", "*").Replace("\\\\", "\\"); }
        }

        /// <summary>
        /// The same map object with an unchanged stamp returns the cached List instance. A rebuild
        /// replaces that instance rather than changing it. A failed Build is logged and caches an
        /// empty list, which is not retried until the map or the stamp changes.
        /// </summary>
        public static List<Use> For(WorkshopLibrary.Entry map)
        {
            // A null map gets a fresh empty list and leaves the cache alone.
            if (map == null) return new List<Use>();
            // Einmal je Karte, solange sich der Bestand nicht ändert.
            long stamp = Stamp();
            if (!ReferenceEquals(map, _for) || stamp != _stamp)
            {
                // Frees the old list's thumbnails before it is replaced.
                Dispose();
                _for = map;
                _stamp = stamp;
                // Reset here, because Build sets these only when usage data exists.
                UnusedFiles = 0;
                UnusedNames = new List<string>();
                try { _list = Build(map); }
                catch (Exception e) { Plugin.Log.LogWarning("[Forge] Karteninhalt von " + map.Id + ": " + e.Message); _list = new List<Use>(); }
            }
            return _list;
        }

        static List<Use> _list = new List<Use>();
        internal static int UnusedFiles { get; private set; }
        internal static List<string> UnusedNames { get; private set; } = new List<string>();
        static WorkshopLibrary.Entry _for;
        static long _stamp;

        /// <summary>
        /// Clearing _for forces the next For call to rebuild, even for the same map.
        /// </summary>
        internal static void Invalidate() { _for = null; }

        // Was dem Inhalt zugrunde liegt: ändert sich der Bestand, wird die Liste neu gebaut.
        static long Stamp()
        {
            // Catalog sizes are weighted by different primes. Every asset and item adds its UsedIn
            // count and the low 16 bits of its hash code. NPC entries enter only through their
            // count.
            long s = WorkshopAssets.Items.Count * 1000003L + WorkshopItems.Items.Count * 7919L + WorkshopNpcs.Items.Count * 104729L;
            foreach (var x in WorkshopAssets.Items) s += x.UsedIn.Count * 31L + (x.GetHashCode() & 0xFFFF);
            foreach (var x in WorkshopItems.Items) s += x.UsedIn.Count * 37L + (x.GetHashCode() & 0xFFFF);
            return s;
        }

        static void Dispose()
        {
            FreeThumbs(_list);
            _list = new List<Use>();
        }

        // Vorschaubilder der nur aus der Karte gelesenen Einträge freigeben.
        static void FreeThumbs(List<Use> list)
        {
            foreach (var u in list)
            {
                // Only read-only entries have their textures destroyed. Fields are cleared so that
                // no destroyed texture stays referenced.
                if (u.A != null && u.A.ReadOnly && u.A.Thumb != null) { UnityEngine.Object.Destroy(u.A.Thumb); u.A.Thumb = null; }
                if (u.I != null && u.I.ReadOnly)
                {
                    if (u.I.Thumb != null) { UnityEngine.Object.Destroy(u.I.Thumb); u.I.Thumb = null; }
                    if (u.I.Icon != null) { UnityEngine.Object.Destroy(u.I.Icon); u.I.Icon = null; }
                }
            }
        }

        /// <summary>
        /// Steps run in order: credits, usage, library assets, embedded models, library and
        /// embedded items, then NPC types. NPC bodies are resolved only against the assets
        /// collected before them.
        /// </summary>
        static List<Use> Build(WorkshopLibrary.Entry map)
        {
            var assets = new List<Use>();
            var items = new List<Use>();
            string dir = map.Dir;
            var credits = Credits.Load(dir);

            // Was die Karte verwendet, gilt.
            var usage = LorviNex.Build.MapUsage.Of(dir);
            // Without usage data, every library entry recorded for the map and every embedded file
            // counts as used.
            if (usage != null)
            {
                UnusedFiles = usage.Unused.Count;
                UnusedNames = usage.UnusedModels.Concat(usage.UnusedItems).ToList();
            }

            // ── 3D-Assets der Bibliothek, die die Karte verwendet ──
            foreach (var a in WorkshopAssets.Items.Where(a => a.UsedIn.Contains(map.Id)
                && (usage == null || usage.Models.Contains(a.Id ?? "") || (a.File != null && usage.ModelUsed(a.File)))))
                assets.Add(new Use { A = a, InMap = a.File != null && File.Exists(Path.Combine(dir, "models", Path.GetFileName(a.File))) });

            foreach (var e in WorkshopItems.Items.Where(e => e.UsedIn.Contains(map.Id) && (usage == null || usage.Items.Contains(e.Id ?? ""))))
                items.Add(new Use { I = e, InMap = Directory.Exists(Path.Combine(dir, "items", e.Id)) });

            // ── was die Karte an Modellen mitbringt, soweit es die Bibliothek nicht selbst hat ──
            string media = Path.Combine(dir, "models");
            if (Directory.Exists(media))
                foreach (var file in Directory.GetFiles(media).Where(LorviNex.Build.Models.ModelImport.IsModel).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    if (usage != null && !usage.ModelUsed(file)) continue;
                    // An embedded file that matches a library asset marks the existing row InMap,
                    // or adds a single row for it, instead of creating a duplicate.
                    var lib = LibraryAssetFor(file);
                    if (lib != null)
                    {
                        var ex = assets.FirstOrDefault(u => u.A == lib);
                        if (ex != null) ex.InMap = true;
                        else assets.Add(new Use { A = lib, InMap = true });
                        continue;
                    }
                    // A file with no library match becomes a new entry built from the file and the
                    // map's credits.
                    assets.Add(new Use { A = EmbeddedAsset(map, file, credits), InMap = true });
                }

            // ── eingebettete Items, das sind die der Karte ──
            string iroot = Path.Combine(dir, "items");
            if (Directory.Exists(iroot))
                foreach (var sub in Directory.GetDirectories(iroot).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    var def = LorviNex.Build.Items.CustomItems.Read(sub);
                    // Subfolders without a readable item definition are skipped.
                    if (def == null) continue;
                    if (usage != null && !usage.ItemUsed(sub, def.Id)) continue;
                    var lib = WorkshopItems.Find(def.Id);
                    // An embedded item whose id is already in the library is merged into that row,
                    // just as matched models are.
                    if (lib != null)
                    {
                        var ex = items.FirstOrDefault(u => u.I == lib);
                        if (ex != null) ex.InMap = true;
                        else items.Add(new Use { I = lib, InMap = true });
                        continue;
                    }
                    items.Add(new Use { I = EmbeddedItem(map, sub, def, credits), InMap = true });
                }

            // Die NPC-Typen der Karte, je Typ das passende Pack, sonst der Typ selbst.
            var npcs = new List<Use>();
            Dictionary<string, int> pts;
            foreach (var t in NpcTypes(dir, out pts))
            {
                WorkshopAssets.Item body = null;
                // Only "model:<name>" bodies are resolved. They match a collected asset by id or
                // by file base name, ignoring case, so "model:Guard" finds ".../Guard.glb". Any
                // other form leaves Body null.
                if (t.Body != null && t.Body.StartsWith("model:", StringComparison.OrdinalIgnoreCase))
                {
                    string rel = t.Body.Substring("model:".Length);
                    body = assets.Select(u => u.A).FirstOrDefault(a => a != null && (string.Equals(a.Id, rel, StringComparison.OrdinalIgnoreCase)
                        || (a.File != null && string.Equals(Path.GetFileNameWithoutExtension(a.File), rel, StringComparison.OrdinalIgnoreCase))));
                }
                // A candidate pack needs a folder and must either come from this map and type, or
                // have a main id equal to the type id. Exact source matches are ordered first,
                // then the user's own packs.
                var pack = WorkshopNpcs.Items.Where(n => n.Dir != null)
                    .OrderByDescending(n => string.Equals(n.Data?.SourceMap, map.Id, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(n.Data?.SourceType, t.Id, StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(n => n.Mine).FirstOrDefault(n =>
                        string.Equals(n.Data?.SourceMap, map.Id, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(n.Data?.SourceType, t.Id, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(n.Main?.Id, t.Id, StringComparison.OrdinalIgnoreCase));
                // When several types resolve to the same pack, only one row is kept, carrying the
                // points of the first type.
                if (pack != null && npcs.Any(u => u.N == pack)) continue;
                int pn; pts.TryGetValue(t.Id, out pn);
                npcs.Add(new Use { N = pack, T = pack == null ? t : null, Body = body, InMap = true, Points = pn });
            }

            // Final order: assets, then items, then NPCs, each group sorted by title ignoring
            // case.
            var list = assets.OrderBy(u => u.Title, StringComparer.OrdinalIgnoreCase).ToList();
            list.AddRange(items.OrderBy(u => u.Title, StringComparer.OrdinalIgnoreCase));
            list.AddRange(npcs.OrderBy(u => u.Title, StringComparer.OrdinalIgnoreCase));

            Plugin.Log.LogInfo(string.Format("[Forge] Karteninhalt {0}: {1} 3D-Assets, {2} Items, {3} NPCs ({4} nur aus der Karte)", map.Id, assets.Count, items.Count, npcs.Count, list.Count(u => u.ReadOnly))
                + (UnusedFiles > 0 ? string.Format(", {0} ungenutzte Datei(en) im Kartenordner ({1})", UnusedFiles, string.Join(", ", UnusedNames)) : "") + ".");
            return list;
        }

        // Die NPC-Typen aus map.json, dazu je Typ, wie oft er in der Karte platziert ist.
        static List<LorviNex.Format.NpcTypeSpec> NpcTypes(string dir, out Dictionary<string, int> points)
        {
            // Placements are counted from prop prefabs (via NpcCatalog.IdOf) and from the spawn
            // types. For example, two guard props and one "guard" spawn give points["guard"] = 3.
            points = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string mf = Path.Combine(dir ?? "", "map.json");
                // Without map.json there are no types and no points.
                if (!File.Exists(mf)) return new List<LorviNex.Format.NpcTypeSpec>();
                var root = JObject.Parse(File.ReadAllText(mf));
                var placed = (IEnumerable<string>)((root["props"] as JArray)?.Select(p => LorviNex.Npc.NpcCatalog.IdOf(p?.Value<string>("prefab"))) ?? Enumerable.Empty<string>())
                    .Concat((IEnumerable<string>)((root["npcs"]?["spawns"]) as JArray ?? new JArray()).Select(s => s?.Value<string>("type")) ?? Enumerable.Empty<string>());
                // Null or empty ids are not counted.
                foreach (string id in placed.Where(i => !string.IsNullOrEmpty(i)))
                    points[id] = points.TryGetValue(id, out int k) ? k + 1 : 1;
                JArray defined = root["npcs"]?["types"] as JArray;
                // Type specs that are null or have a blank Id are dropped.
                return defined?.ToObject<List<LorviNex.Format.NpcTypeSpec>>()?.Where(t => t != null && !string.IsNullOrWhiteSpace(t.Id)).ToList() ?? new List<LorviNex.Format.NpcTypeSpec>();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] NPC-Typen in " + dir + ": " + e.Message); return new List<LorviNex.Format.NpcTypeSpec>(); }
        }

        // Erst nach Name, sonst nach gleicher Größe und gleichem Hash.
        static WorkshopAssets.Item LibraryAssetFor(string file)
        {
            // A library asset with the file's base name wins outright.
            var byName = WorkshopAssets.Find(Path.GetFileNameWithoutExtension(file));
            if (byName != null) return byName;
            long need;
            // An unreadable file matches nothing.
            try { need = new FileInfo(file).Length; } catch { return null; }
            string have = null;
            foreach (var a in WorkshopAssets.Items)
            {
                // Library entries whose file is missing or unreadable are skipped.
                if (a.File == null || !File.Exists(a.File)) continue;
                long l;
                try { l = new FileInfo(a.File).Length; } catch { continue; }
                if (l != need) continue;
                // The embedded file is hashed at most once, and only after a size match. An empty
                // hash never matches.
                if (have == null) have = WorkshopAssets.HashOf(file);
                // Returns the first library asset with the same size and the same hash, ignoring
                // case.
                if (have.Length > 0 && string.Equals(have, WorkshopAssets.HashOf(a.File), StringComparison.OrdinalIgnoreCase)) return a;
            }
            return null;
        }

        static WorkshopAssets.Item EmbeddedAsset(WorkshopLibrary.Entry map, string file, Credits credits)
        {
            var a = EmbeddedAsset(map.Title ?? map.Id, map.Id, map.Author, file, credits, "map", null);
            // The map id is added to UsedIn so the new entry appears as used in this map.
            a.UsedIn.Add(map.Id);
            return a;
        }
        /// <summary>
        /// Title precedence: credits, then the "title" in the model's .forge.json sidecar, then
        /// Clean of the file name. An origin from the credits beats the one passed in.
        /// </summary>
        static WorkshopAssets.Item EmbeddedAsset(string fromTitle, string fromId, string author, string file, Credits credits, string kind, AssetOrigin origin)
        {
            string raw = Path.GetFileNameWithoutExtension(file);
            var fromCredits = credits?.Find("model", raw);
            string title = fromCredits != null ? fromCredits.Title : null;
            if (string.IsNullOrWhiteSpace(title)) title = ForgeJsonTitle(file);
            title = Clean(title, raw);
            var a = new WorkshopAssets.Item
            {
                Dir = Path.GetDirectoryName(file),
                File = file,
                Data = new WorkshopAssets.ItemFile
                {
                    Id = raw, Title = title, Author = author ?? "", File = Path.GetFileName(file),
                    Origin = fromCredits?.Origin ?? origin,
                },
                FromMap = fromTitle, FromMapId = fromId, FromKind = kind,
            };
            try
            {
                var fi = new FileInfo(file);
                a.Created = fi.CreationTime;
                a.Modified = fi.LastWriteTime;
                // Größe samt der Dateien, die das Modell braucht.
                long b = fi.Length;
                foreach (string m in LorviNex.Build.Models.ModelImport.Dependencies(file))
                {
                    string p = Path.Combine(a.Dir, m);
                    if (File.Exists(p) && !p.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) b += new FileInfo(p).Length;
                }
                a.Bytes = b;
            }
            catch { }
            return a;
        }

        // Was ein NPC-Pack an Modellen und Items mitbringt, steht in seinem models/ und items/.
        internal static List<Use> ForNpc(WorkshopNpcs.Entry e)
        {
            // A null pack or folder gives an empty list and does not touch the shared cache.
            if (e == null || e.Dir == null) return new List<Use>();
            // The "npc:" prefix keeps pack keys apart from "item:" keys in the shared slot.
            return Sub("npc:" + e.Dir, delegate
            {
                List<Use> list = new List<Use>();
                var credits = Credits.Load(e.Dir);
                string media = Path.Combine(e.Dir, "models");
                if (Directory.Exists(media))
                    foreach (var file in Directory.GetFiles(media).Where(LorviNex.Build.Models.ModelImport.IsModel).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    {
                        var lib = LibraryAssetFor(file);
                        // Each library asset appears at most once per pack.
                        if (lib != null && list.Any(u => u.A == lib)) continue;
                        list.Add(new Use { A = lib ?? EmbeddedAsset(e.Title, e.Id, e.Author, file, credits, "npc", null), InMap = true });
                    }
                string iroot = Path.Combine(e.Dir, "items");
                if (Directory.Exists(iroot))
                    foreach (var sub in Directory.GetDirectories(iroot).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                    {
                        var def = LorviNex.Build.Items.CustomItems.Read(sub);
                        if (def == null) continue;
                        var lib = WorkshopItems.Find(def.Id);
                        // Unlike Build, no usage filter applies: every readable item folder in the
                        // pack is listed.
                        list.Add(new Use { I = lib ?? EmbeddedItem(e.Title, e.Id, sub, def, credits, "npc"), InMap = true });
                    }
                return list;
            });
        }

        internal static List<Use> ForItem(WorkshopItems.Entry e)
        {
            // Needs a folder and a parsed definition; otherwise returns an empty list without
            // caching.
            if (e == null || e.Dir == null || e.Def == null) return new List<Use>();
            return Sub("item:" + e.Dir, delegate
            {
                var list = new List<Use>();
                // Das Modell des Items und das seines Geschosses.
                void Add(string rel, bool main)
                {
                    // Missing paths, game models and files absent from the item folder are not
                    // listed.
                    if (string.IsNullOrWhiteSpace(rel) || LorviNex.Build.Items.GameModels.Is(rel)) return;
                    string f = Path.Combine(e.Dir, rel);
                    if (!File.Exists(f)) return;
                    WorkshopAssets.Item lib = null;
                    // For the main model, the item's SourceAsset is tried first as a library name,
                    // unless it is a game model. The size-and-hash match is used after that.
                    if (main && !string.IsNullOrEmpty(e.Def.SourceAsset) && !LorviNex.Build.Items.GameModels.Is(e.Def.SourceAsset))
                        lib = WorkshopAssets.Find(e.Def.SourceAsset);
                    lib = lib ?? LibraryAssetFor(f);
                    if (lib != null && list.Any(u => u.A == lib)) return;
                    // No credits are passed here, so the title comes from the sidecar or the file
                    // name, and the item's own Origin is used.
                    list.Add(new Use { A = lib ?? EmbeddedAsset(e.Title, e.Id, e.Author, f, null, "item", e.Def.Origin), InMap = true });
                }
                Add(e.Def.Model, true);
                // The projectile model is added second and deduplicated against the main one.
                Add(e.Def.RangedCfg?.ProjectileModel, false);
                return list;
            });
        }

        /// <summary>
        /// One slot shared by ForNpc and ForItem. Switching between two keys rebuilds each time and
        /// frees the previous list's thumbnails.
        /// </summary>
        static List<Use> Sub(string key, Func<List<Use>> build)
        {
            long stamp = Stamp();
            if (key == _subKey && stamp == _subStamp) return _subList;
            FreeThumbs(_subList);
            _subKey = key; _subStamp = stamp;
            try { _subList = build() ?? new List<Use>(); }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Inhalt von " + key + ": " + e.Message); _subList = new List<Use>(); }
            return _subList;
        }
        static string _subKey; static long _subStamp; static List<Use> _subList = new List<Use>();

        static WorkshopItems.Entry EmbeddedItem(WorkshopLibrary.Entry map, string dir, LorviNex.Build.Items.ItemDef def, Credits credits)
        {
            var it = EmbeddedItem(map.Title ?? map.Id, map.Id, dir, def, credits, "map");
            // The map id is added to UsedIn so the item appears as used in this map.
            it.UsedIn.Add(map.Id);
            return it;
        }
        static WorkshopItems.Entry EmbeddedItem(string fromTitle, string fromId, string dir, LorviNex.Build.Items.ItemDef def, Credits credits, string kind)
        {
            // Both callers pass the result of Credits.Load, which is never null.
            var fromCredits = credits.Find("item", def.Id);
            string title = fromCredits != null ? fromCredits.Title : null;
            if (string.IsNullOrWhiteSpace(title)) title = def.Title;
            // Title precedence: credits, the definition's Title, then "name" in item.json, and
            // finally Clean of the id.
            if (string.IsNullOrWhiteSpace(title)) title = JsonField(Path.Combine(dir, "item.json"), "name");
            // The definition is changed in place. Title is overwritten, while Origin and Author
            // are filled from the credits only when missing.
            def.Title = Clean(title, def.Id);
            if (def.Origin == null && fromCredits?.Origin != null) def.Origin = fromCredits.Origin;
            if (string.IsNullOrWhiteSpace(def.Author) && !string.IsNullOrWhiteSpace(fromCredits?.Creator)) def.Author = fromCredits.Creator;
            var e = new WorkshopItems.Entry { Def = def, Dir = dir, FromMap = fromTitle, FromMapId = fromId, FromKind = kind };
            // An error is recorded when the model is not a game model and ModelFile does not name
            // an existing file.
            if (!LorviNex.Build.Items.GameModels.Is(def.Model) && (e.ModelFile == null || !File.Exists(e.ModelFile)))
                e.LoadError = Loc.Tr("Modelldatei fehlt.", "Model file is missing.");
            try
            {
                string df = Path.Combine(dir, "item.json");
                e.Created = Directory.GetCreationTime(dir);
                e.Modified = File.GetLastWriteTime(df);
            }
            catch { }
            // When the list is replaced, FreeThumbs destroys this entry's Thumb and Icon if the
            // entry reports ReadOnly.
            WorkshopItems.LoadImages(e);
            return e;
        }

        static string ForgeJsonTitle(string modelFile)
        {
            // For example, models/crate.glb reads models/crate.forge.json.
            return JsonField(Path.Combine(Path.GetDirectoryName(modelFile) ?? "", Path.GetFileNameWithoutExtension(modelFile) + ".forge.json"), "title");
        }

        static string JsonField(string file, string field)
        {
            // A missing file, invalid JSON or a non-string field gives null. Otherwise the value
            // is trimmed.
            try { return File.Exists(file) ? ((string)JObject.Parse(File.ReadAllText(file))[field])?.Trim() : null; }
            catch { return null; }
        }

        // Der Titel gilt, sonst wird der Dateiname lesbar gemacht.
        internal static string Clean(string title, string raw)
        {
            title = (title ?? "").Trim();
            // A non-empty title that differs from raw (compared case-sensitively) is kept as it
            // is.
            if (title.Length > 0 && !string.Equals(title, raw, StringComparison.Ordinal)) return title;
            // For example, "old-barrel__v2" becomes "old barrel  v2" and, once double spaces are
            // collapsed, "Old barrel v2".
            string s = (raw ?? "").Replace('_', ' ').Replace('-', ' ').Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            // When raw holds only separators or is empty, the title is returned, or else raw.
            if (s.Length == 0) return title.Length > 0 ? title : (raw ?? "");
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }
}
