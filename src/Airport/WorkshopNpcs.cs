/*
 * Keeps a library of NPC-type packages on disk. Own packages sit under Root and downloaded copies
 * under NetContent.NpcsRoot. Each package folder holds item.json (a PackFile), and may also hold
 * thumb.png, models/, items/ and credits.json. Items rescans both roots into a cached Entry list
 * whenever _dirty is set, and each saving or removing method ends with Invalidate so the next read
 * sees its change. Share and SaveStandalone clone a type with its boss helpers, give the main type
 * the package id and let Assemble stage models, items and credits before swapping them in.
 * UseInMap works the other way: it copies models and items into a map folder and merges the types,
 * renaming ids that clash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Build.Items;
using LorviNex.Build.Models;
using LorviNex.Format;
using LorviNex.Online;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LorviNex.Airport
{
    /// Die Gegner-Bibliothek des Workshops: NPC-Typen als teilbare Pakete. Eigene liegen unter
    /// WorkshopAssets.Root/_npcs/<id>/, Heruntergeladene unter NetContent.NpcsRoot/<id>@<paket>/
    /// – beide im gleichen Format (peaknpc/1).
    internal static class WorkshopNpcs
    {
        /// <summary>
        /// Read drops any item.json whose format field differs from this string, so changing the
        /// value hides every existing package from the library.
        /// </summary>
        internal const string FormatId = "peaknpc/1";
        /// <summary>
        /// Goes up by one on each Invalidate and SaveThumb; a caller that keeps an earlier value
        /// can compare it to tell that the list or a thumbnail changed since.
        /// </summary>
        internal static int Version;

        /// Die festen Kategorien.
        internal static readonly string[] Categories =
        {
            "Gegner", "Bosse", "Fernkampf", "Zombies", "Tiere", "Figuren & NPCs", "Haustiere"
        };

        /// Gespeicherte Pakete sind deutsch; sichtbar in der Sprache des Spiels.
        internal static string Display(string cat) => cat switch
        {
            "Gegner" => Loc.Tr("Gegner", "Enemies"),
            "Bosse" => Loc.Tr("Bosse", "Bosses"),
            "Fernkampf" => Loc.Tr("Fernkampf", "Ranged"),
            "Zombies" => Loc.Tr("Zombies", "Zombies"),
            "Tiere" => Loc.Tr("Tiere", "Animals"),
            "Figuren & NPCs" => Loc.Tr("Figuren & NPCs", "Characters & NPCs"),
            "Haustiere" => Loc.Tr("Haustiere", "Pets"),
            _ => string.IsNullOrEmpty(cat) ? Loc.Tr("Gegner", "Enemies") : cat
        };

        /// <summary>
        /// The checks run in priority order, so a boss is always "Bosse" even when its brain is pet
        /// or ranged. A hostile zombie with a ranged brain lands in "Zombies", not "Fernkampf".
        /// Example: Boss null, Brain "ranged", Faction "hostile", Body "zombie" fails the first
        /// three tests and returns "Zombies" at the fourth.
        /// </summary>
        internal static string AutoCategory(NpcTypeSpec t)
        {
            if (t == null) return "Gegner";
            if (t.Boss != null) return "Bosse";
            if (t.Brain == "pet") return "Haustiere";
            // Faction is compared by exact ordinal string, so a null faction or a differently
            // cased "Hostile" counts as non-hostile and goes to "Figuren & NPCs".
            if (t.Faction != "hostile") return "Figuren & NPCs";
            if (t.Body == "zombie") return "Zombies";
            if (t.Brain == "ranged") return "Fernkampf";
            return "Gegner";
        }

        /// <summary>
        /// Result of the last Scan. Scan assigns a new list instead of changing this one, so a list
        /// obtained from Items earlier keeps its old contents after a rescan.
        /// </summary>
        private static List<Entry> _items = new List<Entry>();
        /// <summary>
        /// Starts true so the first access to Items runs a scan.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Recomputed on each access from WorkshopAssets.Root; Scan, NewId and the staging folder
        /// in Assemble all resolve through it.
        /// </summary>
        internal static string Root => Path.Combine(WorkshopAssets.Root, "_npcs");
        internal static string TrashDir => Path.Combine(WorkshopAssets.TrashDir, "_npcs");

        /// <summary>
        /// Shape of item.json. Every field has a non-null default, and the Json settings replace
        /// lists instead of appending to them, so a property missing from the file keeps its
        /// default and a present list fully replaces it.
        /// </summary>
        internal sealed class PackFile
        {
            [JsonProperty("format")] public string Format = FormatId;
            [JsonProperty("id")] public string Id = "";
            [JsonProperty("title")] public string Title = "";
            [JsonProperty("author")] public string Author = "";
            [JsonProperty("authorId")] public string AuthorId = "";
            [JsonProperty("description")] public string Description = "";
            [JsonProperty("category")] public string Category = "";
            [JsonProperty("tags")] public List<string> Tags = new List<string>();
            /// <summary>
            /// A fresh object defaults to 1, but Share and SaveStandalone create packages with 0
            /// and increment before writing, so the first saved revision is 1.
            /// </summary>
            [JsonProperty("revision")] public int Revision = 1;
            [JsonProperty("created")] public string Created = "";
            [JsonProperty("modified")] public string Modified = "";
            /// Karte und NPC-Typ, aus denen das Paket geteilt wurde – so findet ein erneutes
            /// Teilen das alte Paket wieder.
            [JsonProperty("sourceMap", NullValueHandling = NullValueHandling.Ignore)] public string SourceMap;
            /// <summary>
            /// Null source fields are left out of the JSON, so packages from SaveStandalone carry
            /// no sourceMap or sourceType at all.
            /// </summary>
            [JsonProperty("sourceType", NullValueHandling = NullValueHandling.Ignore)] public string SourceType;
            [JsonProperty("types")] public List<NpcTypeSpec> Types = new List<NpcTypeSpec>();
        }

        /// <summary>
        /// One row of the library. AddDir builds it for each readable package folder; rows with a
        /// null Dir come from the online catalog and have no files here.
        /// </summary>
        internal sealed class Entry
        {
            /// <summary>
            /// Taken from item.json, or from the folder name before the first '@' when the file has
            /// no id.
            /// </summary>
            internal string Id;
            /// null = Online-Katalogeintrag, den das Gerät noch nicht hat.
            internal string Dir;
            internal PackFile Data;
            /// <summary>
            /// Mine is set for packages under Root and also for downloaded copies whose AuthorId
            /// equals WorkshopLibrary.Who, so Mine and Downloaded can both be true.
            /// </summary>
            internal bool Mine;
            /// Privatkopie von einem anderen; die kann man nur löschen.
            internal bool Downloaded;
            /// <summary>
            /// Revision and package name from NetContent.ReadSource for downloaded copies; 0 and ""
            /// when no source record is found.
            /// </summary>
            internal int NetRev;
            internal string NetPkg;
            /// <summary>
            /// Decoded thumb.png together with the file's last-write time at decoding. Scan carries
            /// both over to the new entry for the same folder, so a rescan does not decode the
            /// image again.
            /// </summary>
            internal Texture2D Thumb;
            internal DateTime ThumbStamp;
            internal OnlineCatalog.Remote Remote;
            internal bool Outdated;
            internal bool OnlineOnly => Dir == null;
            /// <summary>
            /// A blank title falls back to the package id, so a list never shows an empty label.
            /// </summary>
            internal string Title => !string.IsNullOrWhiteSpace(Data?.Title) ? Data.Title : Id;
            internal string Author => Data?.Author ?? "";
            /// <summary>
            /// A blank stored category is derived from the main type through AutoCategory each time
            /// it is read, so it follows later changes to that type.
            /// </summary>
            internal string Category => !string.IsNullOrWhiteSpace(Data?.Category) ? Data.Category : AutoCategory(Main);

            /// Der Haupttyp – der mit der Paket-Kennung, sonst der erste in der Liste.
            internal NpcTypeSpec Main =>
                Data?.Types?.FirstOrDefault(t => string.Equals(t.Id, Id, StringComparison.OrdinalIgnoreCase))
                ?? Data?.Types?.FirstOrDefault();

            /// <summary>
            /// Null for online-only entries, which have no folder.
            /// </summary>
            internal string ThumbFile => Dir != null ? Path.Combine(Dir, "thumb.png") : null;

            /// <summary>
            /// Body string last looked up and the model file found for it, the cache behind
            /// BodyFile.
            /// </summary>
            private string _bodyFor, _bodyFile;
            private float _bodyNextCheck;

            /// Modelldatei des Haupttyps im Paket, null wenn er kein mitgepacktes Modell hat.
            /// Höchstens alle halbe Sekunde neu gesucht.
            internal string BodyFile
            {
                // A cached result is reused only while the half-second window is open and
                // Main.Body is unchanged; a different body string forces an immediate lookup.
                // Example: after a lookup at 10.0 s, calls up to 10.5 s with the same body return
                // the stored path even if a model file has since been added.
                get
                {
                    if (Dir == null) return null;
                    string body = Main?.Body;
                    // Unscaled time keeps the refresh going when the game's time scale is zero.
                    float now = Time.unscaledTime;
                    if (now < _bodyNextCheck && string.Equals(body, _bodyFor, StringComparison.Ordinal))
                        return _bodyFile;
                    _bodyFor = body;
                    _bodyNextCheck = now + 0.5f;
                    return _bodyFile = ModelFile(Dir, body);
                }
            }

            /// <summary>
            /// Reads credits.json and the models and items folders on every access; nothing is
            /// cached.
            /// </summary>
            internal List<string> MissingOrigins =>
                Dir != null ? WorkshopNpcs.MissingOrigins(Dir, Data) : new List<string>();

            /// Zuletzt geladenes Vorschaubild und wann wieder auf der Platte nachgesehen wird.
            internal Texture2D ThumbLast;
            /// <summary>
            /// SaveThumb resets this to zero so the next ThumbOf goes straight to the disk.
            /// </summary>
            internal float ThumbNextCheck;
        }

        /// <summary>
        /// Each read rescans first if the library was invalidated; the scan does synchronous file
        /// access on the calling thread.
        /// </summary>
        internal static IReadOnlyList<Entry> Items { get { if (_dirty) Scan(); return _items; } }

        /// <summary>
        /// Only marks the cache; the actual rescan waits for the next read of Items.
        /// </summary>
        internal static void Invalidate() { _dirty = true; Version++; }

        /// <summary>
        /// Returns false while a rescan is pending anyway. Otherwise it reports whether any listed
        /// folder has vanished from disk since the last scan, which means a rescan would change the
        /// list.
        /// </summary>
        internal static bool AnyGone() => !_dirty && _items.Any(e => e.Dir != null && !Directory.Exists(e.Dir));

        /// <summary>
        /// Case-insensitive and rescans if needed. Own packages come before downloaded ones in the
        /// list, and AddDir skips a downloaded copy whose id is already listed, so an id resolves
        /// to the own package when both exist.
        /// </summary>
        internal static Entry Find(string id) => string.IsNullOrEmpty(id) ? null
            : Items.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Own folders are read in case-insensitive name order, then downloaded
        /// "&lt;id&gt;@&lt;package&gt;" folders with the most recently written first. Any exception
        /// ends the scan early; the entries gathered up to then become the new list, and the
        /// problem is logged.
        /// </summary>
        private static void Scan()
        {
            // Cleared before reading, so a scan that throws does not repeat on every later access
            // to Items.
            _dirty = false;
            // Only entries that already hold a decoded thumbnail are kept, keyed by folder path
            // ignoring case, for AddDir to reuse.
            var old = _items.Where(e => e.Thumb != null).ToDictionary(e => e.Dir ?? "", e => e, StringComparer.OrdinalIgnoreCase);
            var list = new List<Entry>();
            try
            {
                // Names starting with a dot are skipped, which keeps Assemble's ".neu-<id>"
                // staging folders out of the library.
                if (Directory.Exists(Root))
                    foreach (var dir in Directory.GetDirectories(Root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                        if (!Path.GetFileName(dir).StartsWith(".", StringComparison.Ordinal))
                            AddDir(dir, false, old, list);
                // Only folder names containing '@' are taken from the download root.
                if (Directory.Exists(NetContent.NpcsRoot))
                    foreach (var dir in Directory.GetDirectories(NetContent.NpcsRoot, "*@*")
                        .OrderByDescending(Directory.GetLastWriteTimeUtc))
                        AddDir(dir, true, old, list);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Forge] Workshop-Gegner lesen: " + ex.Message);
            }
            _items = list;
        }

        /// <summary>
        /// Adds one Entry for a folder whose item.json Read accepts; unreadable folders are
        /// silently left out.
        /// </summary>
        private static void AddDir(string dir, bool downloaded, Dictionary<string, Entry> old, List<Entry> list)
        {
            var d = Read(dir);
            if (d == null) return;
            // Example: a downloaded folder "boar@123" whose item.json has an empty id gets the id
            // "boar"; own folders have no '@', so their whole name is used.
            string id = string.IsNullOrWhiteSpace(d.Id) ? Path.GetFileName(dir).Split('@')[0] : d.Id;
            // The duplicate check applies only to downloaded folders, so own folders with the same
            // id are all listed, while of several downloaded copies with one id only the newest is
            // kept.
            if (downloaded && list.Any(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase)))
                return;
            var e = new Entry { Id = id, Dir = dir, Data = d, Mine = !downloaded, Downloaded = downloaded };
            if (downloaded)
            {
                var src = NetContent.ReadSource(dir);
                e.NetRev = src?.Rev ?? 0;
                e.NetPkg = src?.Pkg ?? "";
                // Eigenes, aber in der Privatkopie: zählt als eigen.
                if (!string.IsNullOrEmpty(d.AuthorId) && d.AuthorId == WorkshopLibrary.Who)
                    e.Mine = true;
            }
            // Reuses the old texture and stamp when the same folder had one, so ThumbFromDisk can
            // skip decoding while the file's write time is unchanged.
            if (old.TryGetValue(dir, out var prev)) { e.Thumb = prev.Thumb; e.ThumbStamp = prev.ThumbStamp; }
            list.Add(e);
        }

        /// <summary>
        /// Returns null when item.json is missing, fails to parse (logged), deserializes to null or
        /// carries a different format value.
        /// </summary>
        internal static PackFile Read(string dir)
        {
            try
            {
                string file = Path.Combine(dir, "item.json");
                if (!File.Exists(file)) return null;
                // Uses the shared Json settings, so lists in the file replace the PackFile
                // defaults instead of being added to them.
                var p = JsonConvert.DeserializeObject<PackFile>(File.ReadAllText(file), Json);
                return p != null && p.Format == FormatId ? p : null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Forge] Gegnertyp {dir}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Overwrites item.json as indented UTF-8 without byte-order mark; exceptions are left to
        /// the caller's try block.
        /// </summary>
        private static void Write(string dir, PackFile p) =>
            File.WriteAllText(Path.Combine(dir, "item.json"), JsonConvert.SerializeObject(p, Formatting.Indented, Json), Utf8);

        /// <summary>
        /// Per entry the disk is checked at most every half second, and in between the last result
        /// is returned. Online-only entries show the thumbnail of their remote catalog record.
        /// </summary>
        internal static Texture2D ThumbOf(Entry e)
        {
            if (e == null) return null;
            if (e.OnlineOnly) return e.Remote?.Thumb;
            float now = Time.unscaledTime;
            if (now < e.ThumbNextCheck) return e.ThumbLast;
            e.ThumbNextCheck = now + 0.5f;
            return e.ThumbLast = ThumbFromDisk(e);
        }

        /// <summary>
        /// Decodes thumb.png again only when its last-write time differs from the stored stamp. The
        /// old texture is destroyed only after the new one decoded successfully; any exception
        /// yields null and leaves e.Thumb as it was.
        /// </summary>
        private static Texture2D ThumbFromDisk(Entry e)
        {
            string file = e.ThumbFile;
            try
            {
                if (!File.Exists(file)) return null;
                var stamp = File.GetLastWriteTimeUtc(file);
                if (e.Thumb != null && stamp == e.ThumbStamp) return e.Thumb;
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the image, and
                // its third argument drops the CPU-side copy after upload.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "pmf_npc_" + e.Id };
                // A failed decode destroys only the new texture, so the previous thumbnail is kept
                // but this call still returns null.
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(file), true)) { Object.Destroy(tex); return null; }
                if (e.Thumb != null) Object.Destroy(e.Thumb);
                e.Thumb = tex;
                e.ThumbStamp = stamp;
                return tex;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the texture as PNG into the package folder; does nothing for null input or
        /// entries without a folder.
        /// </summary>
        internal static void SaveThumb(Entry e, Texture2D tex)
        {
            if (e == null || e.Dir == null || tex == null) return;
            File.WriteAllBytes(e.ThumbFile, ImageConversion.EncodeToPNG(tex));
            // Clearing the stamp forces a fresh decode even if the file's write time looks
            // unchanged, and the zeroed check time lets the next ThumbOf read at once.
            e.ThumbStamp = default;
            e.ThumbNextCheck = 0;
            Version++;
        }

        /// Vorschaumotiv ohne Kamera, nur ein Platzhalter – grün freundlich, rot feindlich,
        /// gelb neutral.
        internal static Texture2D PaintedThumb(NpcTypeSpec t)
        {
            // Fixed canvas of 640 by 360 pixels; all shapes below are placed relative to its
            // centre point (cx, cy).
            const int w = 640, h = 360;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var px = new Color32[w * h];
            // "friendly" gives green, "neutral" gives yellow, and any other value, including
            // "hostile" and null, gives red. The accent only tints the background; the body colour
            // is the same for every faction.
            Color accent = t?.Faction == "friendly" ? new Color(0.35f, 0.75f, 0.40f)
                         : t?.Faction == "neutral" ? new Color(0.85f, 0.70f, 0.30f)
                         : new Color(0.85f, 0.30f, 0.25f);
            Color bg = new Color(0.08f, 0.10f, 0.09f);
            Color bg2 = Color.Lerp(bg, accent, 0.35f);
            Color body = new Color(0.72f, 0.20f, 0.18f);
            Color eye = new Color(0.95f, 0.90f, 0.80f);
            Color maw = new Color(0.90f, 0.86f, 0.75f);
            Color shadow = new Color(0f, 0f, 0f, 0.35f);
            float cx = 320, cy = 187.2f, rx = 118, ry = 92;
            Vector2[] eyes = { new Vector2(-55, 40), new Vector2(20, 62), new Vector2(70, 25), new Vector2(-10, 20), new Vector2(-85, 12) };
            // Unity stores texture rows from the bottom, so y = 0 is the lowest row. The shadow
            // ellipse at y about 57.6 therefore sits near the bottom, and the sphere is drawn only
            // for y >= cy - 6, its upper part.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float t01 = y / (float)h;
                    Color bgc = Color.Lerp(bg2, bg, t01);
                    // The glow falls linearly from 1 at the centre to 0 at 260 pixels; at 130
                    // pixels it is 0.5, so the background moves 12.5 percent toward the accent.
                    float glow = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy)) / 260f);
                    bgc = Color.Lerp(bgc, accent, glow * 0.25f);
                    // Boden-Ellipse als Schatten.
                    float ex = (x - cx) / 120f, ey = (y - 57.6f) / 16f;
                    // An ellipse 240 pixels wide and 32 high, darkened toward black by the shadow
                    // colour's alpha of 0.35.
                    if (ex * ex + ey * ey < 1f) bgc = Color.Lerp(bgc, Color.black, shadow.a);
                    // Maul: vom Kopf bis zum Hals.
                    float mw = Mathf.Lerp(46, 36, Mathf.InverseLerp(61.2f, cy, y));
                    if (y > 61.2f && y < cy + 10 && Mathf.Abs(x - cx) < mw)
                        bgc = Color.Lerp(maw, Color.black, Mathf.Abs(x - cx) / mw * 0.25f);
                    // Kugel mit Licht von oben links.
                    float dx = (x - cx) / rx, dy = (y - cy) / ry;
                    // Ellipse with radii 118 by 92 around the centre. The darkening factor is 0.1
                    // at the centre, 0.4 at the left edge (dx = -1) and zero from dx = 1/3
                    // rightward.
                    if (y >= cy - 6 && dx * dx + dy * dy < 1f)
                    {
                        bgc = Color.Lerp(body, Color.black, Mathf.Clamp01(-dx * 0.3f + 0.1f)); // Kugel
                        // Each eye is a disc of radius 14 pixels around its offset from the
                        // centre; positive y offsets lie above the centre because rows count
                        // upward.
                        foreach (var e in eyes)
                            if (Vector2.Distance(new Vector2(x - cx, y - cy), e) < 14) bgc = eye;
                    }
                    px[y * w + x] = bgc;
                }
            // SetPixels32 fills the CPU copy and Apply uploads it; the caller owns the returned
            // texture.
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// For a body like "model:Wolf" it strips the six-character "model:" prefix and returns the
        /// first file in dir/models that ModelImport accepts as a model and whose name without
        /// extension equals "Wolf", ignoring case. It returns null for an empty dir, a non-model
        /// body, a missing models folder or no match.
        /// </summary>
        internal static string ModelFile(string dir, string body)
        {
            if (string.IsNullOrEmpty(dir) || !ModelLibrary.IsModel(body)) return null;
            string name = body.Substring("model:".Length);
            string mDir = Path.Combine(dir, "models");
            if (!Directory.Exists(mDir)) return null;
            return Directory.GetFiles(mDir).Where(ModelImport.IsModel).FirstOrDefault(
                f => ModelImport.IsModel(f) && string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
        }

        /// Haupttyp plus alle über boss.adds angehängten Helfer (Tiefe begrenzt, gegen Zyklen).
        internal static List<NpcTypeSpec> WithHelpers(NpcTypeSpec main, IList<NpcTypeSpec> all)
        {
            var res = new List<NpcTypeSpec>();
            var q = new Queue<NpcTypeSpec>();
            q.Enqueue(main);
            while (q.Count > 0 && res.Count < 16)
            {
                var t = q.Dequeue();
                if (t == null || res.Contains(t)) continue;
                res.Add(t);
                string adds = t.Boss?.Adds;
                if (!string.IsNullOrEmpty(adds))
                {
                    var h = all.FirstOrDefault(x => string.Equals(x.Id, adds, StringComparison.OrdinalIgnoreCase));
                    if (h != null) q.Enqueue(h);
                }
            }
            return res;
        }

        /// <summary>
        /// Gathers item ids from drops starting with "item:" (prefix removed, trimmed) and from
        /// dialog actions of the form "give: item:&lt;id&gt;". The set ignores case, so "Key" and
        /// "key" count once; null drop, node, option and action lists are treated as empty.
        /// </summary>
        internal static HashSet<string> ItemRefs(IEnumerable<NpcTypeSpec> types)
        {
            var refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in types)
            {
                foreach (var d in t.Drops ?? new List<NpcDropSpec>())
                    if (d?.Item != null && d.Item.StartsWith("item:", StringComparison.OrdinalIgnoreCase))
                        refs.Add(d.Item.Substring("item:".Length).Trim());
                foreach (var n in t.Dialog?.Nodes ?? new List<DialogNodeSpec>())
                    foreach (var o in n.Options ?? new List<DialogOptionSpec>())
                        foreach (var a in o.Actions ?? new List<string>())
                        {
                            var mm = GiveItem.Match(a ?? "");
                            // Group 1 still holds the "item:" prefix, which is cut off here.
                            // Example: "give: item:gold_key" yields "gold_key"; because the regex
                            // ignores case, "GIVE: ITEM:x" also yields "x".
                            if (mm.Success) refs.Add(mm.Groups[1].Value.Substring("item:".Length));
                        }
            }
            return refs;
        }

        /// <summary>
        /// Anchored at both ends, so an action with anything after the item reference does not
        /// match and is not counted.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex GiveItem =
            new System.Text.RegularExpressions.Regex(@"^give:\s*(item:[^\s]+)\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Nulls are left out when writing. Replace makes deserialization overwrite default lists
        /// instead of appending to them, which matters for the PackFile defaults and for Clone.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };
        /// <summary>
        /// UTF-8 without a byte-order mark at the start of written files.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false);

        /// <summary>
        /// Renames the matching type and every boss.adds that pointed at the old id, so helper
        /// links still resolve after the rename. Ids are matched ignoring case; only an exactly
        /// equal pair returns early, so renaming "Wolf" to "wolf" still rewrites the stored case.
        /// </summary>
        private static void RenameType(List<NpcTypeSpec> types, string from, string to)
        {
            if (string.Equals(from, to, StringComparison.Ordinal)) return;
            foreach (var t in types)
            {
                if (string.Equals(t.Id, from, StringComparison.OrdinalIgnoreCase)) t.Id = to;
                if (t.Boss != null && string.Equals(t.Boss.Adds, from, StringComparison.OrdinalIgnoreCase)) t.Boss.Adds = to;
            }
        }

        /// <summary>
        /// Deep copy by JSON round trip, so later renames and edits touch neither the map's nor the
        /// package's own type objects; only state that the serializer writes is carried over.
        /// </summary>
        private static List<NpcTypeSpec> Clone(IEnumerable<NpcTypeSpec> types) =>
            JsonConvert.DeserializeObject<List<NpcTypeSpec>>(JsonConvert.SerializeObject(types.ToList(), Json), Json);

        /// <summary>
        /// Serialized form used in UseInMap to compare two types by content; with nulls omitted, a
        /// null property and a missing one compare as equal.
        /// </summary>
        private static string Canon(NpcTypeSpec t) => JsonConvert.SerializeObject(t, Json);

        /// <summary>
        /// Applies the same id rename to the types array of a raw package document; a null document
        /// or one without a "types" array is left unchanged.
        /// </summary>
        internal static void RenameMain(JObject doc, string oldId, string newId)
        {
            var token = doc?["types"] as JArray;
            if (token == null) return;
            var types = token.ToObject<List<NpcTypeSpec>>(JsonSerializer.Create(Json));
            RenameType(types, oldId, newId);
            doc["types"] = JArray.FromObject(types, JsonSerializer.Create(Json));
        }

        /// <summary>
        /// Parsed credits.json of a folder, or null when the file is missing, unreadable, or the
        /// folder path is null.
        /// </summary>
        private static JObject ReadCredits(string dir)
        {
            try { string f = Path.Combine(dir, "credits.json"); return File.Exists(f) ? JObject.Parse(File.ReadAllText(f)) : null; }
            catch { return null; }
        }

        /// Modelle und Items des Pakets, für die noch keine vollständige Quelle hinterlegt ist.
        internal static List<string> MissingOrigins(string dir, PackFile data)
        {
            // Models are reported by file name and items as "item:<id>".
            var missing = new List<string>();
            var entries = ReadCredits(dir)?["entries"] as JArray;
            var sources = entries?.OfType<JObject>().ToList() ?? new List<JObject>();

            // An entry counts only when both type and id match ignoring case and its origin parses
            // to an AssetOrigin marked Complete.
            bool Has(string type, string id) => sources.Any(j =>
                string.Equals(j.Value<string>("type"), type, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(j.Value<string>("id"), id, StringComparison.OrdinalIgnoreCase) &&
                (j["origin"] as JObject)?.ToObject<AssetOrigin>()?.Complete == true);

            string mDir = Path.Combine(dir, "models");
            if (Directory.Exists(mDir))
                foreach (string file in Directory.GetFiles(mDir).Where(ModelImport.IsModel))
                {
                    string model = Path.GetFileNameWithoutExtension(file);
                    // Each model file in the package is checked by its name without extension
                    // against the credit entries.
                    if (!Has("model", model)) missing.Add(Path.GetFileName(file));
                }
            string iDir = Path.Combine(dir, "items");
            if (Directory.Exists(iDir))
                foreach (string itemDir in Directory.GetDirectories(iDir))
                {
                    var it = CustomItems.Read(itemDir);
                    if (it == null) continue;
                    // An item passes when its own origin is complete or credits.json covers it;
                    // item folders that CustomItems.Read cannot read are not reported.
                    if (it.Origin?.Complete != true && !Has("item", it.Id)) missing.Add("item:" + it.Id);
                }
            return missing;
        }

        /// Modelle, Items und credits.json werden erst in einem versteckten Ordner gebaut und dann
        /// Unterordner für Unterordner eingesetzt; das Alte wandert in den Papierkorb.
        /// Rückgabe: Zahl der Herkunftseinträge.
        private static int Assemble(string dir, string id, List<NpcTypeSpec> types, string mapDir, List<string> notes)
        {
            // The staging folder sits under Root with a leading dot so Scan ignores it; leftovers
            // from an earlier failed run are deleted first.
            string neu = Path.Combine(Root, ".neu-" + id);
            if (Directory.Exists(neu)) Directory.Delete(neu, true);
            Directory.CreateDirectory(neu);

            // Pool order is this package's own credits, then the map's, then every other listed
            // package. CreditOrigin returns the first complete match, so earlier sources take
            // precedence.
            var creditPool = new List<JObject>();
            void Pool(string d) { var found = (ReadCredits(d)?["entries"] as JArray)?.OfType<JObject>(); if (found != null) creditPool.AddRange(found); }
            Pool(dir);
            Pool(mapDir);
            // Folders that are null or exactly equal to this package's folder are skipped; a null
            // mapDir contributes nothing because ReadCredits returns null for it.
            foreach (var e in Items) if (e.Dir != null && e.Dir != dir) Pool(e.Dir);

            var outCredits = new JArray();
            // Model names come from Body and AnimFrom of every type, with the prefix stripped and
            // duplicates removed ignoring case; "model:Wolf" in one type and "model:wolf" in
            // another are packed once.
            foreach (var m in types.SelectMany(t => new[] { t.Body, t.AnimFrom })
                         .Where(ModelLibrary.IsModel).Select(b => b.Substring("model:".Length)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string src = ResolveModel(m, dir);
                // A model that cannot be found only adds a note; packing goes on without it.
                if (src == null) { notes.Add(Loc.Tr("Modell „" + m + "“ fehlt.", "Model “" + m + "” is missing.")); continue; }
                CopyModel(src, Path.Combine(neu, "models"));
                var origin = OriginOfModel(m, creditPool);
                string title = WorkshopAssets.Find(m)?.Title ?? m;
                // A credit entry is written only when some origin is known, complete or not.
                if (origin != null)
                    outCredits.Add(new JObject
                    {
                        ["type"] = "model", ["id"] = m, ["file"] = "models/" + Path.GetFileName(src),
                        ["title"] = title, ["origin"] = origin.ToJson(title)
                    });
            }
            // Each item referenced by drops or give actions is located and copied into the staging
            // items folder under its id.
            foreach (var itemId in ItemRefs(types))
            {
                string src = ResolveItem(itemId, dir, mapDir);
                if (src == null)
                {
                    notes.Add(Loc.Tr("Item „" + itemId + "“ fehlt – nicht mitgenommen.", "Item “" + itemId + "” is missing – not included."));
                    continue;
                }
                string target = Path.Combine(neu, "items", itemId);
                CustomItems.CopyItemFolder(src, target);
                // These two marker files are removed from the staged copy, so they are never
                // shipped inside the package.
                foreach (var marker in new[] { ".forge-online.json", ".source.json" })
                {
                    string m = Path.Combine(target, marker);
                    if (File.Exists(m)) File.Delete(m);
                }
                var it = CustomItems.Read(target);
                string title = string.IsNullOrWhiteSpace(it?.Title) ? itemId : it.Title;
                // The item's own complete origin wins; otherwise the first complete origin in the
                // credit pool is used.
                var origin = it?.Origin != null && it.Origin.Complete ? it.Origin : CreditOrigin(creditPool, "item", itemId);
                if (origin != null)
                    outCredits.Add(new JObject
                    {
                        ["type"] = "item", ["id"] = it?.Id ?? itemId, ["title"] = title, ["origin"] = origin.ToJson(title)
                    });
            }
            // credits.json is written only when there is at least one entry; otherwise the swap
            // below leaves the package without one.
            if (outCredits.Count > 0)
                File.WriteAllText(Path.Combine(neu, "credits.json"),
                    new JObject { ["format"] = "peakcredits/1", ["entries"] = outCredits }.ToString(Formatting.Indented), Utf8);
            // The package folder is created only after staging succeeded, so a first save that
            // fails earlier leaves no folder under the new id.
            Directory.CreateDirectory(dir);

            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // For models and items in turn, the current subfolder moves into
            // TrashDir/.alt/<id>_<sub>_<stamp> and the staged one takes its place. A subfolder the
            // staging did not produce disappears from the package.
            foreach (string sub in new[] { "models", "items" })
            {
                string alt = Path.Combine(dir, sub);
                if (Directory.Exists(alt))
                {
                    string a = Path.Combine(TrashDir, ".alt", id + "_" + sub + "_" + stamp);
                    Directory.CreateDirectory(Path.GetDirectoryName(a));
                    Directory.Move(alt, a);
                }
                string nou = Path.Combine(neu, sub);
                if (Directory.Exists(nou)) Directory.Move(nou, alt);
            }
            string credAlt = Path.Combine(dir, "credits.json");
            string credNou = Path.Combine(neu, "credits.json");
            // The old credits.json is deleted even when no new one was staged.
            if (File.Exists(credAlt)) File.Delete(credAlt);
            if (File.Exists(credNou)) File.Move(credNou, credAlt);
            // Removes what remains of the staging folder; a failure here is ignored because the
            // package is already complete.
            try { Directory.Delete(neu, true); } catch { }
            // The count is only reported in the callers' log lines.
            return outCredits.Count;
        }

        /// <summary>
        /// Search order: this package's models folder, ModelLibrary, WorkshopAssets, then any
        /// listed package's models folder. Paths from the two libraries are used only if the file
        /// exists on disk.
        /// </summary>
        private static string ResolveModel(string name, string pkgDir)
        {
            string body = "model:" + name;
            string f = ModelFile(pkgDir, body);
            if (f != null) return f;
            f = ModelLibrary.Find(body)?.File;
            if (f != null && File.Exists(f)) return f;
            f = WorkshopAssets.Find(name)?.File;
            if (f != null && File.Exists(f)) return f;
            foreach (var e in Items) { f = ModelFile(e.Dir, body); if (f != null) return f; }
            return null;
        }

        /// <summary>
        /// Search order: the package's items folder, the map's items folder, WorkshopItems, then
        /// any listed package. A candidate counts only if it holds an item.json.
        /// </summary>
        private static string ResolveItem(string itemId, string pkgDir, string mapDir)
        {
            bool Ok(string d) => d != null && File.Exists(Path.Combine(d, "item.json"));
            string p = pkgDir == null ? null : Path.Combine(pkgDir, "items", itemId);
            if (Ok(p)) return p;
            p = mapDir == null ? null : Path.Combine(mapDir, "items", itemId);
            if (Ok(p)) return p;
            p = WorkshopItems.DirOf(itemId);
            if (Ok(p)) return p;
            foreach (var e in Items) { p = e.Dir == null ? null : Path.Combine(e.Dir, "items", itemId); if (Ok(p)) return p; }
            return null;
        }

        /// <summary>
        /// Returns the first complete origin among matching entries; origins that fail to parse are
        /// skipped rather than ending the search.
        /// </summary>
        private static AssetOrigin CreditOrigin(List<JObject> pool, string type, string id)
        {
            foreach (var j in pool.Where(x => string.Equals(x.Value<string>("type"), type, StringComparison.OrdinalIgnoreCase)
                                              && string.Equals(x.Value<string>("id"), id, StringComparison.OrdinalIgnoreCase)))
                try { var o = (j["origin"] as JObject)?.ToObject<AssetOrigin>(); if (o != null && o.Complete) return o; } catch { }
            return null;
        }

        /// <summary>
        /// Builds the base id from the slug of the title, then of the fallback, then "npc", and
        /// appends _2, _3 and so on until no folder in Root or TrashDir has that name and no listed
        /// entry uses it. Example: "npc" taken, "npc_2" free gives "npc_2".
        /// </summary>
        private static string NewId(string title, string fallback)
        {
            string reg = ContentPublisher.SafeId(WorkshopAssets.Slug(title)) ?? ContentPublisher.SafeId(WorkshopAssets.Slug(fallback)) ?? "npc";
            string id = reg; int n = 2;
            while (Directory.Exists(Path.Combine(Root, id)) || Directory.Exists(Path.Combine(TrashDir, id)) || Find(id) != null)
            { id = reg + "_" + n; n++; }
            return id;
        }

        /// Einen eigenen NPC-Typ im Workshop ablegen. Helfer per boss.adds gehören dazu.
        internal static Entry Share(PeakMap map, string mapDir, NpcTypeSpec type, out string error)
        {
            // On success error may still carry notes about models or items that could not be
            // packed.
            error = null;
            try
            {
                if (map?.Npcs == null || type == null) { error = Loc.Tr("Kein NPC-Typ.", "No NPC type."); return null; }
                // Clones the type and its boss helpers taken from the map, with the main type at
                // index 0, so the renames below leave the map's objects unchanged.
                var chain = Clone(WithHelpers(type, map.Npcs.Types));
                // Wiederabgabe: dieselbe Kennung aktualisiert das schon geteilte Paket statt ein
                // zweites anzulegen.
                var prev = Items.FirstOrDefault(e => e.Mine && !e.Downloaded
                                                     && e.Data.SourceMap == map.Id
                                                     && string.Equals(e.Data.SourceType, type.Id, StringComparison.OrdinalIgnoreCase));
                // An earlier package shared by this user from the same map and type id is found
                // here; reusing its id and folder updates it in place instead of creating a second
                // package.
                string id = prev?.Id ?? NewId(type.Id, type.Name);
                // Der Haupttyp trägt die Paket-Kennung.
                RenameType(chain, chain[0].Id, id);
                // A new package folder is named after its id under Root.
                string dir = prev?.Dir ?? Path.Combine(Root, id);

                var notes = new List<string>();
                // Assemble runs before item.json is written, so if it throws, the old item.json
                // stays as it was; a staging folder left behind is cleared on the next attempt.
                int n = Assemble(dir, id, chain, mapDir, notes);
                string now = DateTime.UtcNow.ToString("o");
                // An existing package keeps its title, description, category, tags and created
                // time; only types, revision and modified change. A new one starts at revision 0
                // so its first write is 1.
                var pack = prev?.Data ?? new PackFile
                {
                    Id = id, Created = now, Author = WorkshopLibrary.Name, AuthorId = WorkshopLibrary.Who,
                    Revision = 0, Title = string.IsNullOrWhiteSpace(type.Name) ? type.Id : type.Name.Trim(),
                    Category = AutoCategory(type),
                    SourceMap = map.Id, SourceType = type.Id, Description = DescribeTypes(chain)
                };
                pack.Id = id;
                pack.Types = chain;
                pack.Revision++;
                pack.Modified = now;
                Write(dir, pack);
                // Invalidate comes before Find so the lookup rescans and returns an entry built
                // from the file just written.
                Invalidate();
                // Notes are joined into error while a non-null entry is still returned, so callers
                // see a success with warnings.
                if (notes.Count > 0) error = string.Join(" ", notes);
                Plugin.Log.LogInfo($"[Forge] NPC-Typ '{type.Id}' aus '{map.Id}' als Workshop-Paket '{id}' abgelegt (Rev {pack.Revision}, {chain.Count} Typ(en), {n} Herkunftseinträge): {dir}");
                return Find(id);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Plugin.Log.LogError("[Forge] NPC-Typ teilen: " + ex);
                return null;
            }
        }

        /// Neuen oder eigenen NPC-Typ als eigenständiges Paket ablegen: der Typ mit Helfern,
        /// Modelle und Items werden neben item.json mitgepackt.
        internal static Entry SaveStandalone(Entry existing, NpcTypeSpec main, List<NpcTypeSpec> helpers, string title,
                                             string description, string category, List<string> tags, out string error)
        {
            // On success error may still carry notes about models or items that could not be
            // packed.
            error = null;
            try
            {
                if (main == null) { error = Loc.Tr("Kein NPC.", "No NPC."); return null; }
                // Downloaded entries are refused even when Mine is set because the author matches.
                if (existing != null && (existing.Downloaded || existing.Dir == null))
                { error = Loc.Tr("Nur eigene NPCs lassen sich bearbeiten.", "Only your own NPCs can be edited."); return null; }
                // A new id comes from the title, falling back to the main type's name.
                string id = existing?.Id ?? NewId(title, main.Name);
                // Null helpers are dropped and the main type is placed first before cloning.
                var chain = Clone((new[] { main }).Concat(helpers ?? new List<NpcTypeSpec>()).Where(t => t != null));
                RenameType(chain, chain[0].Id, id);
                // Doppelte Kennungen unter den Helfern bekommen ein _h-Suffix.
                for (int i = 1; i < chain.Count; i++)
                    if (chain.Take(i).Any(t => string.Equals(t.Id, chain[i].Id, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Example: ids [boss, imp, imp] become [boss, imp, imp_h], or imp_h2 if
                        // imp_h is already used. Only the later duplicates are renamed, and
                        // boss.adds values are not rewritten, so they keep resolving to the first
                        // type with that id.
                        string h = chain[i].Id + "_h"; int k = 2;
                        while (chain.Any(t => string.Equals(t.Id, h, StringComparison.OrdinalIgnoreCase))) { h = chain[i].Id + "_h" + k; k++; }
                        chain[i].Id = h;
                    }
                // A nameless main type takes the trimmed title, or the id when the title is null.
                if (string.IsNullOrWhiteSpace(chain[0].Name)) chain[0].Name = title?.Trim() ?? id;
                string dir = existing?.Dir ?? Path.Combine(Root, id);
                var notes = new List<string>();
                // With no map folder, only package folders and the libraries are searched for
                // models, items and credits.
                int n = Assemble(dir, id, chain, null, notes);
                string now = DateTime.UtcNow.ToString("o");
                // Unlike Share, title, description, category and tags are overwritten from the
                // arguments on every save.
                var pack = existing?.Data ?? new PackFile
                {
                    Id = id, Created = now, Author = WorkshopLibrary.Name, AuthorId = WorkshopLibrary.Who, Revision = 0
                };
                pack.Id = id;
                pack.Types = chain;
                pack.Title = string.IsNullOrWhiteSpace(title) ? chain[0].Name : title.Trim();
                pack.Description = (description ?? "").Trim();
                // A blank category is filled from AutoCategory of the main type at save time.
                pack.Category = string.IsNullOrWhiteSpace(category) ? AutoCategory(chain[0]) : category;
                pack.Tags = tags ?? new List<string>();
                pack.Revision++;
                pack.Modified = now;
                Write(dir, pack);
                Invalidate();
                if (notes.Count > 0) error = string.Join(" ", notes);
                Plugin.Log.LogInfo($"[Forge] NPC '{id}' im Workshop gespeichert (Rev {pack.Revision}, {chain.Count} Typ(en), {n} Herkunftseinträge): {dir}");
                return Find(id);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Plugin.Log.LogError("[Forge] NPC speichern: " + ex);
                return null;
            }
        }

        /// <summary>
        /// A complete origin on the workshop asset wins, then a complete one from the credit pool,
        /// then the asset's incomplete origin as a last resort, which may be null.
        /// </summary>
        private static AssetOrigin OriginOfModel(string name, List<JObject> creditPool)
        {
            var wsItem = WorkshopAssets.Find(name);
            if (wsItem?.Data?.Origin?.Complete == true) return wsItem.Data.Origin;
            return CreditOrigin(creditPool, "model", name) ?? wsItem?.Data?.Origin;
        }

        /// <summary>
        /// Copies the model file and the dependency paths that ModelImport.Dependencies lists,
        /// relative to the model's folder, keeping subfolders and overwriting targets; dependencies
        /// that do not exist are skipped.
        /// </summary>
        private static void CopyModel(string src, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            string sDir = Path.GetDirectoryName(src);
            var files = new List<string> { Path.GetFileName(src) };
            files.AddRange(ModelImport.Dependencies(src));
            foreach (string f in files.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string from = Path.Combine(sDir, f);
                if (!File.Exists(from)) continue;
                string to = Path.Combine(targetDir, f);
                Directory.CreateDirectory(Path.GetDirectoryName(to) ?? targetDir);
                File.Copy(from, to, true);
            }
        }

        /// Kurzbeschreibung anhand des Haupttyps.
        internal static string DescribeTypes(List<NpcTypeSpec> types)
        {
            // Requires a non-empty list; only the first type, the main one, is described.
            var t = types[0];
            var sb = new System.Text.StringBuilder();
            // The "0" format rounds to whole numbers, so an Hp of 120.6 reads "121".
            sb.Append(Loc.Tr($"{t.Hp:0} Lebenspunkte, {t.Damage:0} Schaden.", $"{t.Hp:0} health, {t.Damage:0} damage."));
            if (t.Brain == "ranged") sb.Append(Loc.Tr(" Schießt aus der Ferne.", " Shoots from range."));
            if (t.Boss != null) sb.Append(Loc.Tr(string.IsNullOrEmpty(t.Boss.Adds)
                ? " Boss mit großem Lebensbalken." : " Boss mit großem Lebensbalken – ruft Helfer.",
                string.IsNullOrEmpty(t.Boss.Adds)
                    ? " Boss with a big health bar." : " Boss with a big health bar – calls helpers."));
            if (t.Dialog != null) sb.Append(Loc.Tr(" Kann reden.", " Can talk."));
            if (t.Brain == "pet") sb.Append(Loc.Tr(" Haustier, folgt dem Spieler.", " Pet that follows the player."));
            return sb.ToString();
        }

        /// <summary>
        /// Changes only the metadata of an own package on disk; the types, models and items stay as
        /// they are. Downloaded or online-only entries are refused.
        /// </summary>
        internal static bool SaveMeta(Entry e, string title, string description, string category, List<string> tags, out string error)
        {
            error = null;
            if (e == null || e.Dir == null || e.Downloaded)
            { error = Loc.Tr("Nur eigene NPCs lassen sich bearbeiten.", "Only your own NPCs can be edited."); return false; }
            try
            {
                e.Data.Title = (title ?? "").Trim();
                e.Data.Description = (description ?? "").Trim();
                // Stored exactly as given; an empty value makes Entry.Category fall back to
                // AutoCategory when read.
                e.Data.Category = category ?? "";
                e.Data.Tags = tags ?? new List<string>();
                // The revision goes up even for a metadata-only change.
                e.Data.Revision++;
                e.Data.Modified = DateTime.UtcNow.ToString("o");
                Write(e.Dir, e.Data);
                Invalidate();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// In die offene Karte übernehmen. Gleiche Kennungen mit anderem Inhalt bekommen neue,
        /// identische Typen bleiben stehen; Modelle und Items werden in den Kartenordner kopiert.
        /// mainId: die Typkennung, die jetzt platziert werden soll (der Haupttyp, bei einem
        /// Konflikt umbenannt).
        internal static bool UseInMap(Entry e, PeakMap map, string mapDir, out string mainId, out string error)
        {
            mainId = null; error = null;
            try
            {
                // The package must exist on disk and contain at least one type.
                if (e == null || e.Dir == null || e.Data?.Types == null || e.Data.Types.Count == 0)
                { error = Loc.Tr("Das Paket enthält keinen NPC.", "The package contains no NPC."); return false; }
                if (map == null || string.IsNullOrEmpty(mapDir)) { error = Loc.Tr("Keine Karte offen.", "No map open."); return false; }
                // Creates the map's NPC section if it has none yet.
                map.Npcs = map.Npcs ?? new NpcsSpec();
                // Renames below apply to this clone, so the package's own data stays unchanged.
                var chain = Clone(e.Data.Types);
                // Starts from the type whose id matches the package id, else the first type;
                // follows any rename below.
                string main = e.Main?.Id ?? chain[0].Id;

                // Modelle
                string modSrc = Path.Combine(e.Dir, "models"), modDst = Path.Combine(mapDir, "models");
                if (Directory.Exists(modSrc))
                {
                    Directory.CreateDirectory(modDst);
                    foreach (string f in Directory.GetFiles(modSrc).Where(ModelImport.IsModel))
                    {
                        string name = Path.GetFileNameWithoutExtension(f), ext = Path.GetExtension(f);
                        string existing = Directory.GetFiles(modDst).FirstOrDefault(
                            x => ModelImport.IsModel(x) && string.Equals(Path.GetFileNameWithoutExtension(x), name, StringComparison.OrdinalIgnoreCase));
                        string newName = name;
                        // A model with the same name but different SHA-256 content is imported as
                        // name_<package id>, and Body and AnimFrom of every type in the chain are
                        // pointed at it. Example: the map has its own "wolf" and the package
                        // "boar" brings another, so the new one is named "wolf_boar", or "wolf_2"
                        // if SafeId rejects that. Identical content reuses the map's file.
                        if (existing != null && MapStore.Sha256File(existing) != MapStore.Sha256File(f))
                        {
                            newName = ContentPublisher.SafeId(name + "_" + e.Id) ?? name + "_2";
                            foreach (var t in chain)
                            {
                                if (string.Equals(t.Body, "model:" + name, StringComparison.OrdinalIgnoreCase)) t.Body = "model:" + newName;
                                if (string.Equals(t.AnimFrom, "model:" + name, StringComparison.OrdinalIgnoreCase)) t.AnimFrom = "model:" + newName;
                            }
                        }
                        // Abhängigkeiten nur kopieren, wenn sie noch fehlen.
                        foreach (string dep in ModelImport.Dependencies(f))
                        {
                            // Dependency paths are resolved relative to both models folders and
                            // are never overwritten.
                            string from = Path.Combine(modSrc, dep), to = Path.Combine(modDst, dep);
                            if (File.Exists(from) && !File.Exists(to))
                            { Directory.CreateDirectory(Path.GetDirectoryName(to) ?? modDst); File.Copy(from, to, false); }
                        }
                        // The file keeps its extension under the possibly new name; an existing
                        // file of that name is left untouched.
                        string dst = Path.Combine(modDst, newName + ext);
                        if (!File.Exists(dst)) File.Copy(f, dst, false);
                    }
                }

                // Items
                string itemSrc = Path.Combine(e.Dir, "items");
                var imported = new List<string>();
                if (Directory.Exists(itemSrc))
                    foreach (string src in Directory.GetDirectories(itemSrc))
                    {
                        // An item whose folder name already exists in the map is skipped, so the
                        // map's version stays in use.
                        string dst = Path.Combine(mapDir, "items", Path.GetFileName(src));
                        if (Directory.Exists(dst)) continue;
                        CustomItems.CopyItemFolder(src, dst);
                        // Collected so the copied items can be loaded once all types are merged.
                        imported.Add(dst);
                    }

                // NPC-Typen einfügen; abweichender Inhalt unter bekannter Kennung bekommt eine neue
                var mapTypes = map.Npcs.Types;
                foreach (var t in chain)
                {
                    // A type with the same id and identical content is left to the map's copy. A
                    // differing one is renamed to id_2, id_3 and so on until the name is used
                    // neither in the map nor by another type in the chain. RenameType also updates
                    // boss.adds in the chain, and the main id follows the rename.
                    var prev = mapTypes.FirstOrDefault(x => string.Equals(x.Id, t.Id, StringComparison.OrdinalIgnoreCase));
                    if (prev == null || Canon(prev) == Canon(t)) continue;
                    string id = t.Id; int n = 2;
                    while (mapTypes.Any(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
                           || chain.Any(x => x != t && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)))
                    { id = t.Id + "_" + n; n++; }
                    if (string.Equals(main, t.Id, StringComparison.OrdinalIgnoreCase)) main = id;
                    RenameType(chain, t.Id, id);
                }
                // Only types whose ids are not yet in the map are added; identical ones already
                // there are not duplicated.
                int added = 0;
                foreach (var t in chain)
                    if (!mapTypes.Any(x => string.Equals(x.Id, t.Id, StringComparison.OrdinalIgnoreCase)))
                    { mapTypes.Add(t); added++; }
                // Each new item is loaded with the source "Karte"; a failure is logged for that
                // item and the import goes on.
                foreach (string dir in imported)
                    try { CustomItems.LoadOne(dir, "Karte"); } catch (Exception ex) { Plugin.Log.LogWarning("[Forge] Item aus Gegner-Paket: " + ex.Message); }
                // The map's credits are written again after models and items were copied in.
                WorkshopAssets.WriteMapCredits(mapDir);
                mainId = main;
                Plugin.Log.LogInfo($"[Forge] Workshop-Gegner '{e.Id}' in die Karte '{map.Id}' übernommen: {added} neue(r) Typ(en), Haupttyp '{main}', {imported.Count} Item(s).");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Plugin.Log.LogError("[Forge] Workshop-Gegner → Karte: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Moves the whole package folder into the trash instead of deleting it, and destroys its
        /// cached thumbnail.
        /// </summary>
        internal static bool Remove(Entry e, out string error)
        {
            error = null;
            try
            {
                if (e == null || e.Dir == null || !Directory.Exists(e.Dir)) { error = Loc.Tr("Ordner fehlt.", "Folder is missing."); return false; }
                // Trailing separators are trimmed so GetFileName returns the folder name.
                // Downloaded copies get a "_net_" prefix, and a local-time stamp to the second
                // keeps repeated removals of the same package apart.
                string trash = Path.Combine(TrashDir, (e.Downloaded ? "_net_" : "") + Path.GetFileName(e.Dir.TrimEnd('\\', '/')) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                Directory.CreateDirectory(TrashDir);
                Directory.Move(e.Dir, trash);
                if (e.Thumb != null) { Object.Destroy(e.Thumb); e.Thumb = null; }
                Invalidate();
                Plugin.Log.LogInfo($"[Forge] Gegnertyp '{e.Id}' in den Papierkorb: {trash}");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
