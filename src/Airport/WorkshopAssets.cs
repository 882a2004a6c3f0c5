/*
 * Keeps a library of 3D model assets, one folder per asset under the maps root's _workshop
 * directory, each holding item.json, the model file, thumb.png and votes.json. Reload runs Scan to
 * read local folders and then downloaded ones into a ScanResult, and Apply copies that into the
 * shared static Items list, keeps thumbnails whose file did not change, rebuilds AllTags and bumps
 * Version. Publish loads a source model under a hidden container to count vertices and triangles
 * and measure bounds, rejects files whose source hash is already known, optimizes into a new
 * unique folder and writes item.json. Subscriptions live in a shared set saved to
 * subscriptions.json. UseInMap copies an asset into a map and Remove moves a folder to the trash,
 * and these writes refresh the CREDITS.md files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Build.Models;
using LorviNex.Build.Models.Optimize;
using LorviNex.Editor;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Airport
{
    /// <summary>
    /// Die Assets-Werkbank (Werkstatt → Workshop → Assets). Ein Asset ist eine 3D-Datei – GLB, glTF, OBJ oder FBX –
    /// mit ein paar Angaben.
    ///
    /// ABLAGE: Forge-Ordner/maps/_workshop/&lt;id&gt;/ – item.json, die optimierte Modelldatei, thumb.png, votes.json.
    /// Der Name _workshop unter maps/ ist reserviert, die Assets gehören im Spiel nicht zu den Karten.
    ///
    /// IN DIE KARTE: Übernehmen legt eine KOPIE in den models-Ordner der Karte (maps/&lt;Karte&gt;/models/) und schreibt
    /// dort die Karten-CREDITS.md fort. Löschen verschiebt den Ablageordner in den Papierkorb.
    /// </summary>
    internal static class WorkshopAssets
    {
        /// <summary>
        /// The shared asset list. Apply replaces its whole content, while Publish (without
        /// reloadAll) and AfterOptimize swap single entries by id. Find, Known, Candidates, ThumbOf
        /// and the credits code read it.
        /// </summary>
        internal static readonly List<WorkshopAssets.Item> Items = new List<WorkshopAssets.Item>();
        /// <summary>
        /// Distinct tags across all items, compared case-insensitively and sorted by Apply.
        /// WriteMeta appends new tags at the end without sorting again.
        /// </summary>
        internal static readonly List<string> AllTags = new List<string>();
        /// <summary>
        /// Set to true by SetSubscribed, by AfterOptimize for subscribed assets and by Remove for
        /// downloaded ones. This class only ever sets it.
        /// </summary>
        internal static bool LibraryDirty;          // Inhalt geändert: die Palette muss neu gelesen werden
        /// <summary>
        /// Incremented by Apply and AfterOptimize. The other edits to Items in this class leave it
        /// unchanged.
        /// </summary>
        internal static int Version;                // zählt jede Änderung der Liste mit

        /// <summary>
        /// Set to true by Apply after the first scan has been copied in.
        /// </summary>
        internal static bool Loaded;           // schon einmal von der Platte gelesen
        /// <summary>
        /// Created on first use in Probe. It is inactive and survives scene loads, so models loaded
        /// under it stay invisible until the caller destroys them.
        /// </summary>
        private static Transform _probe;       // versteckter Behälter, in den Import-Proben gelegt werden

        /// <summary>
        /// Default Format of a new ItemFile. CreditsText tells item entries apart by the Format
        /// value "item", so any other value is treated as a model.
        /// </summary>
        internal const string FormatId = "peakasset/1";
        /// <summary>
        /// WriteMapCredits overwrites a map's CREDITS.md only if the file contains this text. The
        /// generated footer line in CreditsText includes it.
        /// </summary>
        private const string CreditsMarker = "LorviNex";

        /// <summary>
        /// The serialized shape of item.json. Field initialisers supply the values for keys missing
        /// from the JSON, and reads use the Replace settings so JSON lists take the place of the
        /// default ones.
        /// </summary>
        internal sealed class ItemFile
        {
            [JsonProperty("format")] public string Format = FormatId;
            [JsonProperty("id")] public string Id = "";
            [JsonProperty("title")] public string Title = "";
            [JsonProperty("author")] public string Author = "";
            [JsonProperty("authorId")] public string AuthorId = "";
            [JsonProperty("description")] public string Description = "";
            [JsonProperty("category")] public string Category = "";
            [JsonProperty("tags")] public List<string> Tags = new List<string>();
            [JsonProperty("created")] public string Created = "";
            [JsonProperty("modified")] public string Modified = "";
            /// <summary>
            /// Starts at 1. WriteMeta raises it by one whenever it is called with bump set.
            /// </summary>
            [JsonProperty("revision")] public int Revision = 1;

            /// <summary>
            /// File name relative to the asset folder. If it is empty or the file is gone,
            /// ResolveFile falls back to Id plus a known model extension.
            /// </summary>
            [JsonProperty("file")] public string File = "";
            /// <summary>
            /// Hash of the source file before optimization, taken by HashOf. Known and Publish
            /// compare new sources against it to detect duplicates.
            /// </summary>
            [JsonProperty("sourceSha256")] public string SourceSha256 = "";
            [JsonProperty("vertices")] public int Vertices;
            /// <summary>
            /// Left out of the JSON when null. Item.Clips then counts the clips from the model file
            /// once.
            /// </summary>
            [JsonProperty("clips", NullValueHandling = NullValueHandling.Ignore)] public int? Clips;  // Figur mit mehreren Animationen – nur zum Anzeigen
            /// <summary>
            /// Publish stores the triangle count after optimization, while Vertices comes from the
            /// probe of the unoptimized source.
            /// </summary>
            [JsonProperty("triangles")] public int Triangles;
            [JsonProperty("materials")] public int Materials;
            /// <summary>
            /// Width, height and depth of the combined mesh bounds in the probe root's space, each
            /// rounded to two decimals by Round.
            /// </summary>
            [JsonProperty("size")] public float[] Size = new float[3];
            /// <summary>
            /// Publish requires a complete origin through CheckOrigin. Older files may lack it, and
            /// CreditsText lists those under "Missing origin".
            /// </summary>
            [JsonProperty("origin", NullValueHandling = NullValueHandling.Ignore)] public AssetOrigin Origin;

            [JsonProperty("optimized", NullValueHandling = NullValueHandling.Ignore)] public OptimizedInfo Optimized;
        }

        /// <summary>
        /// The shape of subscriptions.json, which is a single list of asset ids.
        /// </summary>
        private sealed class Subs
        {
            [JsonProperty("items")] public List<string> Items = new List<string>();
        }

        /// <summary>Was die Optimierung brachte.</summary>
        internal sealed class OptimizedInfo
        {
            /// <summary>
            /// Of always writes 2 here.
            /// </summary>
            [JsonProperty("version")] public int Version;            // Optimierer-Version
            [JsonProperty("at")] public string At = "";              // UTC
            [JsonProperty("bytesBefore")] public long BytesBefore;   // vorher
            [JsonProperty("bytesAfter")] public long BytesAfter;     // danach
            [JsonProperty("textureEdge")] public int TextureEdge;
            [JsonProperty("trianglesBefore")] public int TrianglesBefore;
            [JsonProperty("trianglesAfter")] public int TrianglesAfter;

            /// <summary>
            /// Merges a new optimizer result with the earlier record. The larger "before" values
            /// are kept, so a second run still reports the original size. Example: earlier
            /// BytesBefore 5,000,000 and a re-run with r.BytesBefore 3,000,000 gives BytesBefore
            /// 5,000,000, with BytesAfter and TrianglesAfter taken from the new run.
            /// </summary>
            internal static OptimizedInfo Of(ModelOptimizer.Result r, OptimizedInfo earlier = null) => new OptimizedInfo
            {
                Version = 2,
                BytesBefore = earlier != null && earlier.BytesBefore > r.BytesBefore ? earlier.BytesBefore : r.BytesBefore,
                BytesAfter = r.BytesAfter,
                TextureEdge = r.TextureEdge,
                TrianglesBefore = earlier != null && earlier.TrianglesBefore > r.TrianglesBefore ? earlier.TrianglesBefore : r.TrianglesBefore,
                TrianglesAfter = r.TrianglesAfter,
                At = DateTime.UtcNow.ToString("o")
            };
        }

        /// <summary>
        /// Runtime view of one asset: the parsed ItemFile plus resolved paths, thumbnail, votes,
        /// size on disk, map usage and flags that say whether it is local, downloaded or only known
        /// from the online catalog.
        /// </summary>
        internal sealed class Item
        {
            internal const string FigureCategory = "Figuren & Tiere";
            /// <summary>
            /// File is the absolute path of the model, or null when ResolveFile found nothing. A
            /// null Dir also makes Apply, ThumbOf and WantThumb skip the item.
            /// </summary>
            internal string Dir, File;                    // Dir = null → nur im Netzkatalog
            internal ItemFile Data = new ItemFile();
            internal OnlineCatalog.Remote Remote;         // nur online: Server-Eintrag
            internal string OnlineId => Remote?.Id ?? "";  // Id im Online-Katalog, "" ohne Server-Eintrag

            internal string Id => Data.Id;
            /// <summary>
            /// A blank title falls back to the id, so lists and credits never show an empty name.
            /// </summary>
            internal string Title => !string.IsNullOrWhiteSpace(Data.Title) ? Data.Title : Data.Id;
            internal string Author => Data.Author ?? "";
            internal string Description => Data.Description ?? "";
            /// <summary>
            /// Example: an asset with no category whose model has 3 clips is listed under
            /// FigureCategory, while one with a single clip keeps the empty category.
            /// </summary>
            internal string Category { get { string c = (Data.Category ?? "").Trim(); return c.Length > 0 ? c : (Animated ? FigureCategory : ""); } }  // keine Rubrik gewählt: Figuren landen unter FigureCategory

            /// <summary>
            /// int.MinValue marks "not computed yet", because every real count is 0 or more after
            /// the clamp below.
            /// </summary>
            private int _clips = int.MinValue;
            // Mehr als eine Animation → Figur. Aus der item.json; fehlt die Angabe, wird sie ein Mal aus der Datei gelesen.
            internal int Clips { get {
                if (_clips != int.MinValue) return _clips;
                // A value stored in item.json wins even when it is 0. Otherwise the file is read
                // once, with a negative result from CountClips clamped to 0, and a missing file
                // counts as 0. The value is cached in _clips either way.
                int c = Data.Clips ?? ((File != null && System.IO.File.Exists(File)) ? Math.Max(0, GltfLoader.CountClips(File)) : 0);
                _clips = c;
                return c;
            } }
            /// <summary>
            /// At least two clips are needed, so a model with one animation still counts as a plain
            /// object.
            /// </summary>
            internal bool Animated => Clips >= 2;

            internal readonly ThumbLoader.Slot ThumbSlot = new ThumbLoader.Slot();  // das eine Vorschaubild, leise (siehe ThumbLoader)

            /// <summary>
            /// Creates and stores an empty list when Data.Tags is null, so callers can add to the
            /// result directly.
            /// </summary>
            internal List<string> Tags { get => Data.Tags ?? (Data.Tags = new List<string>()); }
            /// <summary>
            /// Example: a File of "C:/x/barrel.glb" gives "GLB", and a null File gives "".
            /// </summary>
            internal string Ext => Path.GetExtension(File ?? "").TrimStart('.').ToUpperInvariant();

            /// <summary>
            /// True only for entries found online that have no local folder.
            /// </summary>
            internal bool OnlineOnly => Dir == null && Remote != null; // nur im Netz gefunden, nirgends lokal
            internal float Average => Remote == null ? 0f : Remote.VoteAvg;
            internal int VoteCount => Remote == null ? 0 : Remote.VoteCount;

            /// <summary>
            /// Owned GPU texture. Apply, LoadThumb, WantThumb's callback and Remove destroy it
            /// before replacing or dropping it.
            /// </summary>
            internal Texture2D Thumb;
            /// <summary>
            /// Stamp of thumb.png as seen at read time. Apply reuses an old texture only when the
            /// stamps are equal, and ThumbOf treats 0 as "no thumbnail to load".
            /// </summary>
            internal long ThumbStamp;
            internal bool Mine;
            internal bool Subscribed;
            internal DateTime Created, Modified;
            internal long Bytes;
            internal WorkshopLibrary.Votes Votes = new WorkshopLibrary.Votes();
            internal string LoadError;
            internal Vector3 Size => Data.Size != null && Data.Size.Length >= 3 ? new Vector3(Data.Size[0], Data.Size[1], Data.Size[2]) : Vector3.zero;

            /// <summary>
            /// Filled in Scan by matching Prefab against the map references. UseInMap adds the map
            /// id when the asset is copied.
            /// </summary>
            internal readonly List<string> UsedIn = new List<string>();  // Karten, die das Asset nutzen (rückwärts zusammengebaut)
            /// <summary>
            /// The key maps use to refer to this asset. PrefixOf builds the same "model:" form for
            /// the credits.
            /// </summary>
            internal string Prefab => "model:" + Data.Id;

            internal AssetOrigin Origin => Data.Origin;
            internal bool OriginOk => Data.Origin != null && Data.Origin.Complete;
            internal string OriginKind => AssetOrigin.NormKind(Data.Origin?.Kind);
            /// <summary>
            /// Uses the origin's creator when set, otherwise the uploader name from Author.
            /// </summary>
            internal string Creator => string.IsNullOrWhiteSpace(Data.Origin?.Creator) ? Author : Data.Origin.Creator.Trim();

            internal string FromMap;                      // Asset kommt aus maps/&lt;id&gt;/models – nur lesen
            internal string FromMapId;                    // dasselbe als Karten-Ordnername
            internal string LinkId = "";                  // eigene Workshop-Nummer aus link.json
            internal string FromKind = "map";
            // Kommt von einer Karte → nur lesen
            internal bool ReadOnly => FromMap != null;
            /// <summary>
            /// Set by LoadDownloaded. WriteMeta and SaveThumb call NetContent.BreakLink on such
            /// items before writing into their folder, and Remove hands them to NetContent.Remove
            /// instead of the trash.
            /// </summary>
            internal bool Downloaded;
            internal string NetPkg = "";                   // das Netz-Paket dieser Zeile ("" wenn unbekannt)
            /// <summary>
            /// Copied from the download's source info in LoadDownloaded, or 0 when that info is
            /// missing.
            /// </summary>
            internal int NetRev;                           // Katalog-Revision beim Herunterladen (0 = unbekannt)
            internal bool Outdated;
        }

        /// <summary>
        /// Folder names under it that start with "_" are not assets: Scan and Candidates skip them,
        /// which keeps _upload and _papierkorb out of the list.
        /// </summary>
        internal static string Root
        {
            get { return Path.Combine(EditorSession.MapsRoot(), "_workshop"); }
        }

        private static string SubsFile
        {
            get { return Path.Combine(Root, "subscriptions.json"); }
        }

        /// <summary>
        /// Drop folder for upload sources. Scan creates it and Candidates lists what is inside.
        /// </summary>
        internal static string UploadDir
        {
            get { return Path.Combine(Root, "_upload"); }
        }

        /// <summary>
        /// Receives deleted asset folders. UniqueId also checks this folder, so a new id does not
        /// collide with a trashed one.
        /// </summary>
        internal static string TrashDir
        {
            get { return Path.Combine(Root, "_papierkorb"); }
        }

        /// <summary>
        /// Case-insensitive ids of subscribed assets. Apply replaces the content, SetSubscribed
        /// edits it, and SaveSubs writes it to disk sorted.
        /// </summary>
        private static readonly HashSet<string> Subscribed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// With Replace, a list from the JSON replaces the initialised default instead of being
        /// appended to it, so Tags is not doubled up with the default empty list's content.
        /// </summary>
        private static readonly JsonSerializerSettings Replace = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };
        /// <summary>
        /// UTF-8 without a byte order mark, used for every text file this class writes.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        // ─────────────────────────────── Lesen

        internal static void Reload()
        {
            // A failure while reading the download root is swallowed and leaves netRoot null,
            // which LoadDownloaded treats as "no downloads".
            string netRoot = null;
            try { netRoot = NetContent.AssetsRoot; } catch { }
            // Scan only collects, Apply swaps the result into the shared state, and WriteCredits
            // then rebuilds CREDITS.md from the new list.
            var r = Scan(Root, netRoot, MapIndex.OwnMapRefs(EditorSession.MapsRoot()));
            Apply(r);
            WriteCredits();
        }

        /// <summary>
        /// Scan writes its findings here instead of into Items or Subscribed. Apply later copies
        /// them over.
        /// </summary>
        internal sealed class ScanResult
        {
            internal readonly List<Item> Items = new List<Item>();
            internal readonly HashSet<string> Subscribed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Milliseconds spent in FolderBytes across all items of one scan.
            /// </summary>
            internal long MsSizes;   // Messung: davon der FolderBytes-Anteil
        }

        /// <summary>
        /// Replaces the shared lists with a scan result. Old items are indexed by folder so their
        /// textures can be handed over or destroyed.
        /// </summary>
        internal static void Apply(ScanResult r)
        {
            // Vorschaubilder behalten, wenn sich die Datei nicht geändert hat.
            var old = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
            // Entries without a folder (online-only) are left out of the index, and their textures
            // are not destroyed here.
            foreach (Item i in Items) if (i.Dir != null) old[i.Dir] = i;
            foreach (Item item in r.Items)
            {
                Item e;
                // Same folder and same thumbnail stamp means thumb.png did not change. The texture
                // moves to the new item, and clearing e.Thumb keeps the destroy loop below from
                // freeing it.
                if (old.TryGetValue(item.Dir, out e) && e.Thumb != null && e.ThumbStamp == item.ThumbStamp)
                    { item.Thumb = e.Thumb; e.Thumb = null; }
            }
            // Whatever textures remain belong to items that left the list or whose thumbnail
            // changed. New items load theirs again later through ThumbOf.
            foreach (Item i in old.Values) { if (i.Thumb != null) { UnityEngine.Object.Destroy(i.Thumb); i.Thumb = null; } }
            Items.Clear(); Items.AddRange(r.Items);
            Subscribed.Clear(); foreach (string s in r.Subscribed) Subscribed.Add(s);

            AllTags.Clear();
            // The first spelling seen wins: with "Tree" on an earlier item and "tree" on a later
            // one, only "Tree" is kept.
            foreach (string t in Items.SelectMany(i => i.Tags))
                if (!AllTags.Contains(t, StringComparer.OrdinalIgnoreCase)) AllTags.Add(t);
            AllTags.Sort(StringComparer.OrdinalIgnoreCase);
            Version++; Loaded = true;
        }

        internal static ScanResult Scan(string root, string netRoot, List<KeyValuePair<string, HashSet<string>>> mapRefs)
        {
            var r = new ScanResult();
            // Subscriptions are read first because ReadItemCore needs the set to mark each item as
            // subscribed.
            foreach (string s in ReadSubs(Path.Combine(root, "subscriptions.json"))) r.Subscribed.Add(s);
            var sizes = new Stopwatch();
            try
            {
                // Creates the workshop root and _upload if missing, so a first run starts with an
                // empty library instead of an error.
                Directory.CreateDirectory(root);
                Directory.CreateDirectory(Path.Combine(root, "_upload"));     // Ablage anlegen
                // Sorted by path for a stable order. Folders starting with "_" are skipped, and
                // ReadItemCore returns null for any folder without item.json.
                foreach (string d in Directory.GetDirectories(root).OrderBy(d => d))
                {
                    if (Path.GetFileName(d).StartsWith("_", StringComparison.Ordinal)) continue;
                    Item item = ReadItemCore(d, r.Subscribed, sizes);
                    if (item != null) r.Items.Add(item);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Workshop-Assets: " + e.Message); }

            // Downloads are read after local folders, so in LoadDownloaded's id check a local
            // asset wins over a downloaded one with the same id.
            LoadDownloaded(netRoot, r, sizes);
            // The reverse lookup runs after the list is complete, so downloaded assets get their
            // UsedIn too.
            foreach (Item i in r.Items) i.UsedIn.AddRange(MapIndex.UsersOf(mapRefs, i.Prefab));
            r.MsSizes = sizes.ElapsedMilliseconds;
            return r;
        }

        /// <summary>Heruntergeladene Modelle aus dem Netz-Ordner – die zuletzt heruntergeladenen zuerst;
        /// ein Asset, das es schon gibt, wird übersprungen.</summary>
        private static void LoadDownloaded(string root, ScanResult r, Stopwatch sizes)
        {
            try
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;
                // Only folders whose name contains "@" count. They are sorted by their
                // DownloadedAt text in descending ordinal order, with a missing source info
                // sorting last, and ties are broken by path. Among two downloads with the same id,
                // the one that comes first in this order is kept.
                IEnumerable<(string dir, NetContent.SourceInfo src)> candidates =
                    Directory.GetDirectories(root, "*@*")
                        .Select(d => (dir: d, src: NetContent.ReadSource(d)))
                        .OrderByDescending(x => x.src?.DownloadedAt ?? "", StringComparer.Ordinal)
                        .ThenBy(x => x.dir, StringComparer.Ordinal);
                int loaded = 0;
                foreach (var cand in candidates)
                {
                    string d = cand.dir;
                    var src = cand.src;
                    Item item = ReadItemCore(d, r.Subscribed, sizes);
                    if (item == null) continue;
                    // Skips an id that is already present, whether as a local asset or an earlier
                    // download, compared case-insensitively.
                    if (r.Items.Any(i => string.Equals(i.Id, item.Id, StringComparison.OrdinalIgnoreCase))) continue;
                    // Overrides the Mine = true that ReadItemCore sets for every folder.
                    item.Downloaded = true; item.Mine = false;
                    item.NetRev = src != null ? src.Rev : 0;
                    item.NetPkg = MapStore.NormPkg(src?.Pkg) ?? "";
                    // A title from the download source replaces the one in item.json, while the
                    // source author only fills in a blank Author.
                    if (!string.IsNullOrWhiteSpace(src?.Title)) item.Data.Title = src.Title.Trim();
                    if (string.IsNullOrWhiteSpace(item.Data.Author) && !string.IsNullOrWhiteSpace(src?.Author)) item.Data.Author = src.Author.Trim();
                    r.Items.Add(item);
                    loaded++;
                }
                if (loaded > 0) Plugin.Trace("[Forge] Workshop-Assets: " + loaded + " heruntergeladene(s) Modell(e) aus " + root + ".");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Heruntergeladene Assets: " + e.Message); }
        }

        internal static Item Find(string id)
        {
            // Case-insensitive match on Data.Id. Returns the first hit, or null.
            return Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Der Ordner eines Assets: aus der Liste oder direkt unter dem Workshop-Ordner.</summary>
        internal static string DirOf(string id)
        {
            // Falls back to a folder of that name under Root, which also works before the first
            // Reload. An item that is in the list but only online returns its null Dir.
            Item a = Find(id);
            if (a != null) return a.Dir;
            string d = Path.Combine(Root, id ?? "");
            return Directory.Exists(d) ? d : null;
        }

        private static Item ReadItem(string dir)
        {
            // Unlike the scan path, this uses the shared Subscribed set, does not time FolderBytes
            // and loads the thumbnail right away.
            Item item = ReadItemCore(dir, Subscribed, null);
            if (item != null) LoadThumb(item);
            return item;
        }

        // Liest nur – kein GPU-Objekt, kein Vorschaubild.
        // subscribed = Abo-Snapshot des Scans; sizes = Stoppuhr für FolderBytes (nur der Scan misst sie).
        private static Item ReadItemCore(string dir, HashSet<string> subscribed, Stopwatch sizes)
        {
            // A folder without item.json is not an asset and yields null.
            string json = Path.Combine(dir, "item.json");
            if (!File.Exists(json)) return null;
            var item = new Item { Dir = dir };
            // Unreadable JSON still yields an item with empty data and LoadError set, so the
            // broken folder stays visible. The id is then taken from the folder name below.
            try { item.Data = JsonConvert.DeserializeObject<ItemFile>(File.ReadAllText(json), Replace) ?? new ItemFile(); }
            catch (Exception e) { item.LoadError = e.Message; item.Data = new ItemFile(); }
            if (string.IsNullOrWhiteSpace(item.Data.Id)) item.Data.Id = Path.GetFileName(dir);
            // Example: [" Tree", "tree", null, ""] becomes ["Tree"]. Entries are trimmed, blanks
            // dropped and case-insensitive duplicates removed, keeping the first.
            item.Data.Tags = (item.Data.Tags ?? new List<string>()).Select(t => (t ?? "").Trim())
                .Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            item.File = ResolveFile(dir, item.Data);
            // A parse error takes priority over the missing-file message.
            if (item.File == null && item.LoadError == null) item.LoadError = "Modelldatei fehlt.";
            // Missing or unparsable dates fall back to the folder's creation time and item.json's
            // write time.
            item.Created = ParseDate(item.Data.Created, Directory.GetCreationTime(dir));
            item.Modified = ParseDate(item.Data.Modified, File.GetLastWriteTime(json));
            // The stopwatch runs only around FolderBytes, so MsSizes measures that step alone.
            if (sizes != null) sizes.Start();
            item.Bytes = FolderBytes(dir);
            if (sizes != null) sizes.Stop();
            item.Votes = LoadVotes(dir);
            item.Subscribed = subscribed.Contains(item.Id);
            // Every folder read here is marked as the user's own. LoadDownloaded resets this for
            // downloads.
            item.Mine = true;
            item.ThumbStamp = WorkshopLoad.Stamp(Path.Combine(dir, "thumb.png"));
            item.LinkId = MapPublisher.ReadLink(dir)?.Id ?? "";
            return item;
        }

        /// <summary>
        /// Example: with an empty File and Id "barrel", the first of barrel plus each ModelImport
        /// extension that exists is returned, in that list's order. Null means no model file was
        /// found.
        /// </summary>
        private static string ResolveFile(string dir, ItemFile data)
        {
            if (!string.IsNullOrEmpty(data.File))
            {
                string name = Path.Combine(dir, data.File);
                if (File.Exists(name)) return name;
            }
            foreach (string ext in ModelImport.Extensions)
            {
                string candidate = Path.Combine(dir, data.Id + ext);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        internal static DateTime ParseDate(string s, DateTime fallback)
        {
            DateTime d;
            // RoundtripKind keeps a trailing "Z" as UTC before ToLocalTime converts it. Null,
            // empty or invalid text returns the fallback unchanged.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d) ? d.ToLocalTime() : fallback;
        }

        private static long FolderBytes(string dir)
        {
            try
            {
                // Counts files in all subfolders, but not thumb.png or .json files, using
                // case-sensitive endings. Any IO error gives 0.
                return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                    .Where(f => !f.EndsWith("thumb.png", StringComparison.Ordinal) && !f.EndsWith(".json", StringComparison.Ordinal))
                    .Sum(f => new FileInfo(f).Length);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Das Vorschaubild eines Gegenstands. Fehlt es noch, wird es einmal im Hintergrund angefordert (ThumbLoader)
        /// und bis dahin null geliefert.
        /// </summary>
        internal static Texture2D ThumbOf(Item a)
        {
            // Returns the current value without asking the loader when a thumbnail is already
            // loaded, when no thumb.png was seen (stamp 0), or when the item has no folder.
            if (a == null || a.Thumb != null || a.ThumbStamp == 0 || a.Dir == null)
                return a == null ? null : a.Thumb;
            // A slot the loader has already seen is not requested again, so a missing or
            // undecodable image is not retried every frame.
            if (ThumbLoader.Seen(a.ThumbSlot)) return null;
            WantThumb(a);
            return null;
        }

        /// <summary>Fordert das Vorschaubild beim ThumbLoader an; das fertige Bild ersetzt ein vorhandenes.</summary>
        private static void WantThumb(Item item)
        {
            // The request stays wanted only while the item still has no texture and is still in
            // Items. Once Apply has replaced the list, an old item's request does not produce a
            // texture.
            ThumbLoader.Want(item.ThumbSlot, Path.Combine(item.Dir, "thumb.png"),
                () => item.Thumb == null && Items.Contains(item),
                t =>
                {
                    if (item.Thumb != null) UnityEngine.Object.Destroy(item.Thumb);
                    item.Thumb = t;
                });
        }

        /// <summary>Synchron: liest das Vorschaubild sofort von der Platte.</summary>
        internal static void LoadThumb(Item item)
        {
            // Frees the previous texture first, then refreshes the stamp before checking whether
            // the file exists.
            if (item.Thumb != null) { UnityEngine.Object.Destroy(item.Thumb); item.Thumb = null; }
            string png = Path.Combine(item.Dir, "thumb.png");
            item.ThumbStamp = WorkshopLoad.Stamp(png);
            if (!File.Exists(png)) return;
            try
            {
                // The 2×2 size is only a placeholder that LoadImage resizes. HideAndDontSave keeps
                // the texture out of the scene. A failed decode destroys it and leaves Thumb null.
                var t = new Texture2D(2, 2) { hideFlags = HideFlags.HideAndDontSave };
                if (ImageConversion.LoadImage(t, File.ReadAllBytes(png))) item.Thumb = t;
                else UnityEngine.Object.Destroy(t);
            }
            catch { }
        }

        private static WorkshopLibrary.Votes LoadVotes(string dir)
        {
            try
            {
                string file = Path.Combine(dir, "votes.json");
                // A missing, empty or unreadable votes.json gives a fresh Votes object. A read
                // error is also logged.
                if (File.Exists(file)) return JsonConvert.DeserializeObject<WorkshopLibrary.Votes>(File.ReadAllText(file), Replace) ?? new WorkshopLibrary.Votes();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] votes.json: " + e.Message); }
            return new WorkshopLibrary.Votes();
        }

        // ─────────────────────────────── Abo-Liste

        internal static List<string> SubscribedIds()
        {
            // Reads the file again instead of using the in-memory set. Blank ids are dropped, the
            // rest trimmed, and any error gives an empty list without logging.
            try
            {
                if (!File.Exists(SubsFile)) return new List<string>();
                Subs s = JsonConvert.DeserializeObject<Subs>(File.ReadAllText(SubsFile), Replace);
                return (s?.Items ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
            }
            catch { return new List<string>(); }
        }

        private static List<string> ReadSubs(string file)
        {
            // Same filtering as SubscribedIds, but reads a given path (Scan passes its own root)
            // and logs read errors.
            var ids = new List<string>();
            try
            {
                if (!File.Exists(file)) return ids;
                Subs s = JsonConvert.DeserializeObject<Subs>(File.ReadAllText(file), Replace);
                foreach (string id in s?.Items ?? new List<string>())
                    if (!string.IsNullOrWhiteSpace(id)) ids.Add(id.Trim());
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] subscriptions.json: " + e.Message); }
            return ids;
        }

        private static void SaveSubs()
        {
            try
            {
                Directory.CreateDirectory(Root);
                // The set is sorted before writing, so the file's order does not depend on hash
                // order.
                File.WriteAllText(SubsFile, JsonConvert.SerializeObject(
                    new Subs { Items = Subscribed.OrderBy(s => s).ToList() },
                    Formatting.Indented), Utf8);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] subscriptions.json: " + e.Message); }
        }

        internal static void SetSubscribed(Item item, bool on)
        {
            // Does nothing for null items, read-only items, or when the state already matches, so
            // a call that changes nothing writes no file and sends no sync.
            if (item == null || item.ReadOnly || item.Subscribed == on) return;
            if (on) Subscribed.Add(item.Id);
            else Subscribed.Remove(item.Id);
            item.Subscribed = on;
            SaveSubs();
            LibraryDirty = true;
            Plugin.Log.LogInfo("[Forge] Workshop: '" + item.Id + "' " + (on ? "abonniert" : "abbestellt") + ".");
            // Only entries with a server record that belongs to someone else are synced to the
            // online catalog.
            if (item.Remote != null && !item.Remote.Mine) OnlineCatalog.SyncSubscription("asset", item.Remote.Id, on);
        }

        // ─────────────────────────────── Herkunft: Prüfung

        /// <summary>Gibt es eine Datei mit demselben Inhalt schon im Workshop?</summary>
        internal static bool Known(string modelFile)
        {
            // An empty hash (unreadable file) counts as unknown.
            string h = HashOf(modelFile);
            return h.Length > 0 && Items.Any(i =>
                string.Equals(i.Data.SourceSha256, h, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Maps a cache key of path, length and write time to a content hash, so each unchanged
        /// file is hashed only once.
        /// </summary>
        private static readonly Dictionary<string, string> HashCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal static string HashOf(string file)
        {
            try
            {
                var fi = new FileInfo(file);
                // Example key: "C:/up/chair.glb|20480|638…". Writing or resizing the file changes
                // the key and forces a new hash.
                string key = file + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                string v;
                if (HashCache.TryGetValue(key, out v)) return v;
                v = AssetLibrary.Hash(file);
                HashCache[key] = v;
                return v;
            }
            catch { return ""; }
        }

        // ─────────────────────────────── Eintrag anlegen

        /// <summary>Quellen zum Hochladen: Ordner und Dateien aus der Ablage, dazu die Modelle der Bibliothek.
        /// Bereits erfasste Dateien bleiben außen vor.</summary>
        internal static List<ImportSet> Candidates()
        {
            // Ids of current assets. Library files whose name without extension equals one of them
            // are not offered again.
            var out_ = new List<ImportSet>();
            var own = new HashSet<string>(Items.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
            try
            {
                if (Directory.Exists(UploadDir))
                {
                    foreach (string d in Directory.GetDirectories(UploadDir).OrderBy(d => d))
                    {
                        if (Path.GetFileName(d).StartsWith("_", StringComparison.Ordinal)) continue;
                        var set = ImportSet.FromPath(d);
                        set.Kind = "upload-folder";
                        // A folder with models is listed unless every model is already known. A
                        // folder without models is listed only if it has a BlendCandidate.
                        // Example: one known a.glb plus an unknown b.obj means the folder is
                        // listed.
                        if (set.Models.Count > 0 ? !set.Models.All(Known) : (set.Models.Count == 0 && set.BlendCandidate != null))
                            out_.Add(set);
                    }
                    foreach (string f in Directory.GetFiles(UploadDir).OrderBy(f => f))
                    {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        // Loose model files are listed only if their content is unknown. .blend
                        // files and archives are listed without a hash check.
                        if (ModelImport.IsModel(f)) { if (!Known(f)) out_.Add(ImportSet.FromPath(f)); }
                        else if (ext == ".blend" || ImportSet.ArchiveExtensions.Contains(ext)) out_.Add(ImportSet.FromPath(f));
                    }
                }
                if (Directory.Exists(ModelLibrary.LibraryDir))
                    foreach (string f in Directory.GetFiles(ModelLibrary.LibraryDir).Where(ModelImport.IsModel).OrderBy(f => f))
                        if (!own.Contains(Path.GetFileNameWithoutExtension(f)) && !Known(f)) { ImportSet ls = ImportSet.FromPath(f); ls.Kind = "library"; out_.Add(ls); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Upload-Liste: " + e.Message); }
            return out_;
        }

        /// <summary>
        /// Collects per material its name, base texture name, UV presence and vertex-colour flag,
        /// and lets TextureMatcher suggest maps from the given texture files. Materials already in
        /// the sidecar are skipped.
        /// </summary>
        internal static void AutoMatch(GameObject root, string modelFile, IList<string> textures, ModelSidecar into)
        {
            List<Material> mats = ModelSidecar.MaterialsOf(root);
            var infos = new List<(string, string, bool, bool)>();
            foreach (Material m in mats)
            {
                Texture t = m.GetTexture("_BaseMap");
                infos.Add((m.name, t != null ? t.name : null, ModelSidecar.HasUv(root, m.name), ModelSidecar.Colored(root, m.name)));
            }
            foreach (ModelSidecar.Mat s in TextureMatcher.Suggest(infos, textures, Path.GetFileNameWithoutExtension(modelFile)))
            {
                if (into.Find(s.Name) != null) continue;
                Material m = mats.FirstOrDefault(x => x.name == s.Name);
                // Was das Modell schon mitbringt, wird nicht überschrieben
                if (m != null && m.GetTexture("_BumpMap") != null) s.NormalMap = null;
                if (m != null && m.GetTexture("_EmissionMap") != null) s.EmissionMap = null;
                if (s.BaseMap != null || s.NormalMap != null || s.EmissionMap != null) into.Materials.Add(s);
            }
        }

        // Lädt das Modell unter einen versteckten Behälter, um es zu prüfen und zu messen.
        internal static GameObject Probe(string modelFile, ModelSidecar sidecar, IEnumerable<string> roots, List<string> warnings, List<string> used)
        {
            // Created once and reused. Being inactive keeps loaded models from rendering or
            // running, and DontDestroyOnLoad keeps the container across scene changes.
            if (_probe == null)
            {
                GameObject g = new GameObject("LorviNex_UploadProbe");
                g.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(g);
                _probe = g.transform;
            }
            // The caller owns the returned object and must destroy it, as both Publish overloads
            // do right after measuring.
            return ModelImport.Load(modelFile, _probe, warnings, sidecar, roots, used, false);
        }

        /// <summary>
        /// Legt ein Asset aus einer Quelle (Datei, Ordner oder Archiv) an: das Modell wird geprüft, gemessen,
        /// optimiert und mit seinen Angaben in einen eigenen Ordner gelegt.
        /// </summary>
        internal static Item Publish(string source, string title, string description, string category, List<string> tags,
            bool subscribe, AssetOrigin origin, out string error, string model = null)
        {
            // The origin is checked before the source is opened, so an incomplete origin fails
            // without loading anything.
            if (!CheckOrigin(origin, out error)) return null;
            var set = ImportSet.FromPath(source);
            if (set.Error != null) { error = set.Error; return null; }
            // Blocks until a pending unpack finishes, ignores its failure, and then Poll picks up
            // whatever the set now holds.
            if (set.Pending != null) { try { set.Pending.Wait(); } catch { } set.Poll(); }
            if (set.Kind == "blend") { error = Loc.Tr("Eine .blend erst im Workshop umwandeln lassen (braucht Blender).",
                                                      "Convert a .blend in the workshop first (needs Blender)."); return null; }
            if (!string.IsNullOrEmpty(model))
            {
                // Matches either the exact path or a path suffix with slashes normalised. Example:
                // model "tex/chair.glb" picks "C:\src\tex\chair.glb".
                string chosen = set.Models.FirstOrDefault(m => string.Equals(m, model, StringComparison.OrdinalIgnoreCase)
                    || m.Replace('\\', '/').EndsWith(model.Replace('\\', '/').TrimStart('/'), StringComparison.OrdinalIgnoreCase));
                if (chosen == null) { error = Loc.Tr("Modell '" + model + "' ist nicht in der Quelle.", "Model '" + model + "' is not in the source."); return null; }
                set.Model = chosen;
            }
            if (set.Model == null) { error = Loc.Tr("Kein Modell in der Quelle.", "No model in the source."); return null; }
            // This probe exists only to feed AutoMatch the loaded materials. The Publish overload
            // below loads the model again with the filled sidecar.
            GameObject probe = Probe(set.Model, null, set.SearchRoots, new List<string>(), null);
            AutoMatch(probe, set.Model, set.Textures, set.Sidecar);
            UnityEngine.Object.Destroy(probe);
            return Publish(set, set.Model, title, description, category, tags, subscribe, set.Sidecar, origin, true, out error);
        }

        internal static bool CheckOrigin(AssetOrigin origin, out string error)
        {
            error = null;
            // A null origin is checked like an empty one, so its missing fields are reported
            // instead of throwing.
            List<string> miss = (origin ?? new AssetOrigin()).Missing();
            if (miss.Count == 0) return true;
            error = Loc.Tr("Herkunft unvollständig – es fehlt: ", "Origin incomplete – missing: ") + string.Join(", ", miss) + ".";
            return false;
        }

        internal static Item Publish(ImportSet set, string modelFile, string title, string description, string category, List<string> tags,
            bool subscribe, ModelSidecar sidecar, AssetOrigin origin, bool reloadAll, out string error)
        {
            // error is set first because the out parameter must be assigned on every path,
            // including the early return.
            error = null;
            string dir = null;
            if (!CheckOrigin(origin, out error)) return null;
            try
            {
                if (!File.Exists(modelFile)) { error = Loc.Tr("Datei nicht gefunden.", "File not found."); return null; }
                if (!ModelImport.IsModel(modelFile)) { error = Loc.Tr("Nur GLB, glTF, OBJ oder FBX.", "Only GLB, glTF, OBJ or FBX."); return null; }
                string sourceHash = HashOf(modelFile);
                // Duplicates are found by the hash of the unoptimized source, matched against
                // SourceSha256 of every listed asset.
                Item dup = Items.FirstOrDefault(i => string.Equals(i.Data.SourceSha256, sourceHash, StringComparison.OrdinalIgnoreCase));
                if (dup != null)
                {
                    error = Loc.Tr("Diese Datei ist schon im Workshop: „" + dup.Title + "“ (" + dup.Id + ").",
                                   "This file is already in the workshop: “" + dup.Title + "” (" + dup.Id + ").");
                    return null;
                }
                // Einmal einlesen: prüfen, messen
                var warnings = new List<string>();
                // Loaded with the sidecar so that material overrides are in place when materials
                // are counted below.
                GameObject probe = Probe(modelFile, sidecar, set?.SearchRoots, warnings, null);
                int verts = 0, tris = 0;
                var b = new Bounds();
                bool first = true;
                // Inactive children are included. Triangles are index count divided by 3 per
                // submesh, for example 36 indices give 12. A mesh shared by several filters is
                // counted once for each.
                foreach (MeshFilter filter in probe.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null) continue;
                    verts += filter.sharedMesh.vertexCount;
                    for (int s = 0; s < filter.sharedMesh.subMeshCount; s++)
                        tris += (int)(filter.sharedMesh.GetIndexCount(s) / 3u);
                    Bounds lb = filter.sharedMesh.bounds;
                    // Each of the 8 corners of the mesh's local bounds is chosen by the bits of i:
                    // bit 0 picks x, bit 1 y, bit 2 z. For example, i = 5 gives max x, min y and
                    // max z. The corner is then moved into the probe root's space.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = new Vector3((i & 1) == 0 ? lb.min.x : lb.max.x,
                                                     (i & 2) == 0 ? lb.min.y : lb.max.y,
                                                     (i & 4) == 0 ? lb.min.z : lb.max.z);
                        Vector3 p = probe.transform.InverseTransformPoint(filter.transform.TransformPoint(corner));
                        // The first corner starts the bounds. A default Bounds would always
                        // include the point (0,0,0) and overstate the size of models placed away
                        // from it.
                        if (first) { b = new Bounds(p, Vector3.zero); first = false; }
                        else b.Encapsulate(p);
                    }
                }
                int materials = ModelSidecar.MaterialsOf(probe).Count;
                UnityEngine.Object.Destroy(probe);
                // An empty model fails with the first loader warning appended, since that warning
                // usually explains why nothing loaded.
                if (verts == 0) { error = Loc.Tr("Das Modell enthält kein sichtbares Mesh.", "The model contains no visible mesh.") + (warnings.Count > 0 ? " " + warnings[0] : ""); return null; }

                // A model taken from the library folder keeps its file name as id regardless of
                // the title, which is what Candidates relies on to hide it afterwards.
                bool lib = string.Equals(Path.GetFullPath(Path.GetDirectoryName(modelFile) ?? ""), Path.GetFullPath(ModelLibrary.LibraryDir), StringComparison.OrdinalIgnoreCase);
                // Example: title "Old Barrel" becomes "old_barrel", or "old_barrel_2" if that
                // folder or a trashed one with that name exists.
                string id = UniqueId(lib ? Slug(Path.GetFileNameWithoutExtension(modelFile)) : Slug(string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(modelFile) : title));
                dir = Path.Combine(Root, id);
                Directory.CreateDirectory(dir);
                // Jeder Eintrag wird optimiert
                ModelOptimizer.Result opt = ModelOptimizer.Optimize(modelFile, sidecar, set?.SearchRoots, dir, id);
                if (opt.Error != null)
                {
                    error = Loc.Tr("Optimieren fehlgeschlagen: ", "Optimizing failed: ") + opt.Error;
                    try { Directory.Delete(dir, true); } catch { }
                    return null;
                }
                string now = DateTime.UtcNow.ToString("o");
                // Vertices comes from the source probe while Triangles and Clips come from the
                // optimized file. Tags keep the caller's spelling, with case-insensitive
                // duplicates removed.
                var file = new ItemFile
                {
                    Id = id, Title = string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(modelFile) : title.Trim(),
                    Author = WorkshopLibrary.Name, AuthorId = WorkshopLibrary.Who,
                    Description = description ?? "", Category = category ?? "",
                    Tags = (tags ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    Created = now, Modified = now, File = Path.GetFileName(opt.ModelFile),
                    SourceSha256 = sourceHash, Vertices = verts, Triangles = opt.TrianglesAfter,
                    Materials = materials, Clips = Math.Max(0, GltfLoader.CountClips(opt.ModelFile)),
                    Size = new[] { Round(b.size.x), Round(b.size.y), Round(b.size.z) },
                    Origin = origin.Normalized(),
                    Optimized = OptimizedInfo.Of(opt)
                };
                File.WriteAllText(Path.Combine(dir, "item.json"), JsonConvert.SerializeObject(file, Formatting.Indented), Utf8);
                Plugin.Log.LogInfo("[Forge] Workshop: Asset '" + id + "' aus '" + modelFile + "' übernommen und optimiert ("
                    + opt.Summary(true) + "), Herkunft: " + file.Origin.Kind + ", " + file.Origin.Creator + ", " + file.Origin.License + ".");
                foreach (string w in opt.Warnings) Plugin.Log.LogWarning("[Forge] Workshop: Asset '" + id + "': " + w);

                // reloadAll rescans everything. Otherwise only this folder is read again and
                // replaces any entry with the same id, which is cheaper when many assets are
                // published in a row.
                if (reloadAll) Reload();
                else
                {
                    Item added = ReadItem(dir);
                    if (added != null) { Items.RemoveAll(i => i.Id == id); Items.Add(added); }
                    WriteCredits();
                }
                Item item = Find(id);
                // Subscribing happens only after the item is in Items, because SetSubscribed works
                // on the listed object.
                if (item != null && subscribe) SetSubscribed(item, true);
                return item;
            }
            catch (Exception e)
            {
                // Unexpected exceptions are reported through error and return null. A folder that
                // was already created is left in place.
                error = e.Message;
                Plugin.Log.LogError("[Forge] Workshop-Upload: " + e);
                return null;
            }
        }

        // ─────────────────────────────── Optimieren (Liste + Aktionsleiste)

        /// <summary>Ob ein eigenes Asset noch optimiert werden sollte – mit Begründung auf Deutsch und Englisch.</summary>
        internal static bool NeedsOptimize(Item a, out string whyDe, out string whyEn)
        {
            // Downloaded, read-only or fileless assets are never flagged, and for them both
            // reasons stay null.
            whyDe = whyEn = null;
            if (a == null || a.File == null || a.Downloaded || a.ReadOnly || !File.Exists(a.File)) return false;
            return ModelOptimizer.Needed(a.File, null, out whyDe, out whyEn);
        }

        // Optimiert die Modelldatei am Ort; heruntergeladene und schreibgeschützte Assets bleiben unverändert.
        internal static ModelOptimizer.Result Optimize(Item a)
        {
            // Errors come back inside a Result instead of as exceptions, so callers handle every
            // outcome the same way.
            if (a == null) return new ModelOptimizer.Result { Error = "kein Asset" };
            if (a.Downloaded || a.ReadOnly) return new ModelOptimizer.Result { Source = a.File, Error = Loc.Tr("Heruntergeladene Assets werden nicht verändert.", "Downloaded assets are not changed.") };
            ModelOptimizer.Result r = ModelOptimizer.InPlace(a.File, null);
            AfterOptimize(a, r);
            return r;
        }

        /// <summary>Übernimmt das Ergebnis einer Optimierung in die Angaben des Assets und liest es neu ein.</summary>
        internal static void AfterOptimize(Item a, ModelOptimizer.Result r)
        {
            // Failed results, or results without an output file, leave the asset untouched.
            if (a == null || r == null || r.Error != null || r.ModelFile == null) return;
            // The optimizer may produce a file with a different name, so both the stored name and
            // the absolute path are updated.
            a.Data.File = Path.GetFileName(r.ModelFile);
            a.File = r.ModelFile;
            a.Data.Triangles = r.TrianglesAfter;
            a.Data.Optimized = OptimizedInfo.Of(r, a.Data.Optimized);
            // Writes with a revision bump. The fresh read then replaces the entry in Items, so the
            // passed-in object is no longer listed and a caller holding it should look it up again
            // with Find.
            WriteMeta(a, true);
            Item added = ReadItem(a.Dir);
            if (added != null) { Items.RemoveAll(i => i.Id == a.Id); Items.Add(added); }
            if (a.Subscribed) LibraryDirty = true;
            Version++;
        }

        private static string UniqueId(string id)
        {
            // Example: "rock" is taken, so "rock_2" is tried, then "rock_3", until neither the
            // workshop nor the trash has that folder.
            string candidate = id;
            int n = 2;
            while (Directory.Exists(Path.Combine(Root, candidate)) || Directory.Exists(Path.Combine(TrashDir, candidate)))
                candidate = id + "_" + (n++);
            return candidate;
        }

        /// <summary>Ein lesbarer Name aus Dateivorlagen: "SM_Chimney_Log" → "Chimney Log".</summary>
        internal static string PrettyTitle(string name)
        {
            // A prefix is stripped only if more than two characters stay behind. "SM Chimney Log"
            // loses "SM ", but "S Ab" keeps its prefix. "SM " is tried before "S ", so the longer
            // prefix wins.
            string t = (name ?? "").Replace('_', ' ').Replace('-', ' ').Trim();
            foreach (string p in new[] { "SM ", "SK ", "S ", "M " })
                if (t.StartsWith(p, StringComparison.Ordinal) && t.Length > p.Length + 2) { t = t.Substring(p.Length); break; }
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            return t.Length > 0 ? char.ToUpperInvariant(t[0]) + t.Substring(1) : t;
        }

        /// <summary>Eine Ordner-id aus dem Titel: Kleinbuchstaben, Ziffern und Unterstriche.</summary>
        internal static string Slug(string title)
        {
            var sb = new StringBuilder();
            foreach (char c in (title ?? "").Trim().ToLowerInvariant())
            {
                // Example: "Große Tür!" becomes "grosse_tuer". Other non-ASCII letters and
                // punctuation are dropped, and space, dash, underscore and dot turn into "_".
                if (char.IsLetterOrDigit(c) && c < 128) sb.Append(c);
                else if (c == 'ä') sb.Append("ae"); else if (c == 'ö') sb.Append("oe");
                else if (c == 'ü') sb.Append("ue"); else if (c == 'ß') sb.Append("ss");
                else if (c == ' ' || c == '-' || c == '_' || c == '.') sb.Append('_');
            }
            // Mehrere Sonderzeichen hintereinander dürfen keine Doppelstriche ergeben
            string name = sb.ToString().Trim('_');
            while (name.Contains("__")) name = name.Replace("__", "_");
            // Repeated separators collapse and separators at the ends are trimmed. A title with
            // nothing usable falls back to a timestamped name.
            return name.Length > 0 ? name : "asset_" + DateTime.Now.ToString("yyyyMMdd_HHmm");
        }

        /// <summary>
        /// Updates measured figures after a fresh load. Sizes are rounded first and compared with a
        /// tolerance of 0.006, so float noise under one rounding step causes no write. The revision
        /// is not bumped.
        /// </summary>
        internal static void SetStats(Item item, int vertices, int triangles, int materials, Vector3 size)
        {
            if (item == null) return;
            ItemFile f = item.Data;
            var newSize = new[] { Round(size.x), Round(size.y), Round(size.z) };
            if (f.Vertices == vertices && f.Triangles == triangles && f.Materials == materials
                && f.Size != null && f.Size.Length == 3
                && Mathf.Abs(f.Size[0] - newSize[0]) < 0.006f && Mathf.Abs(f.Size[1] - newSize[1]) < 0.006f
                && Mathf.Abs(f.Size[2] - newSize[2]) < 0.006f) return;   // nichts geändert: nichts schreiben
            Plugin.Trace($"[Forge] Asset '{item.Id}': Kennzahlen geändert ({f.Vertices}→{vertices} Ecken, {f.Triangles}→{triangles} Dreiecke, {f.Materials}→{materials} Materialien) – item.json wird aktualisiert.");
            f.Vertices = vertices; f.Triangles = triangles; f.Materials = materials;
            f.Size = newSize;
            // Read-only assets keep the new values only in memory.
            if (item.ReadOnly) return;
            WriteMeta(item, false);
        }

        /// <summary>
        /// Rounds to two decimals: 1.234 gives 1.23, 1.235 gives 1.24 or 1.23 depending on float
        /// rounding.
        /// </summary>
        private static float Round(float v) => Mathf.Round(v * 100f) / 100f;

        internal static void SaveMeta(Item item)
        {
            // The origin is normalised before saving, then the revision is bumped and the credits
            // rebuilt so they show the edited details.
            if (item.Data.Origin != null) item.Data.Origin = item.Data.Origin.Normalized();
            WriteMeta(item, true);
            WriteCredits();
        }

        private static void WriteMeta(Item item, bool bump)
        {
            try
            {
                // The stored Modified is UTC text, while Item.Modified keeps local time to match
                // ParseDate's output.
                if (bump) { item.Data.Revision++; item.Data.Modified = DateTime.UtcNow.ToString("o"); item.Modified = DateTime.Now; }
                string file = Path.Combine(item.Dir, "item.json");
                if (item.Downloaded) NetContent.BreakLink(file);
                File.WriteAllText(file, JsonConvert.SerializeObject(item.Data, Formatting.Indented), Utf8);
                // New tags are appended to AllTags unsorted until the next Apply.
                foreach (string t in item.Tags)
                    if (!AllTags.Contains(t, StringComparer.OrdinalIgnoreCase)) AllTags.Add(t);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] item.json: " + e.Message); }
        }

        internal static void SaveThumb(Item item, Texture2D image)
        {
            try
            {
                string file = Path.Combine(item.Dir, "thumb.png");
                if (item.Downloaded) NetContent.BreakLink(file);
                // LoadThumb reads the written file back, which replaces the texture and refreshes
                // ThumbStamp.
                File.WriteAllBytes(file, image.EncodeToPNG());
                LoadThumb(item);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Asset-Vorschaubild: " + e.Message); }
        }

        // ─────────────────────────────── In eine Karte übernehmen

        internal static bool UseInMap(Item item, string mapId, out string error)
        {
            // Copies the asset's model and its dependencies into the map's models folder,
            // subscribes the asset and updates the map's credits.
            error = null;
            try
            {
                if (item == null || item.File == null) { error = Loc.Tr("Modelldatei fehlt.", "Model file is missing."); return false; }
                string mapDir = Path.Combine(EditorSession.MapsRoot(), mapId);
                // A folder only counts as a map if it holds map.json.
                if (!File.Exists(Path.Combine(mapDir, "map.json"))) { error = Loc.Tr("Karte nicht gefunden.", "Map not found."); return false; }
                string models = Path.Combine(mapDir, "models");
                Directory.CreateDirectory(models);
                string ext = Path.GetExtension(item.File).ToLowerInvariant();
                var files = new List<string> { Path.GetFileName(item.File) };
                // The model and its dependency files are resolved relative to the asset folder.
                // Missing ones are skipped, existing copies in the map are overwritten, and
                // subfolders in dependency paths are created.
                files.AddRange(ModelImport.Dependencies(item.File));
                foreach (string name in files)
                {
                    string src = Path.Combine(item.Dir, name);
                    string dst = Path.Combine(models, name);
                    if (!File.Exists(src)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dst) ?? models);
                    File.Copy(src, dst, true);
                }
                // Copying into a map also subscribes the asset. For read-only items SetSubscribed
                // does nothing.
                SetSubscribed(item, true);
                if (!item.UsedIn.Contains(mapId)) item.UsedIn.Add(mapId);
                WriteMapCredits(mapDir);
                Plugin.Log.LogInfo("[Forge] Workshop: '" + item.Id + "' in die Karte '" + mapId + "' kopiert (models/).");
                return true;
            }
            catch (Exception e) { error = e.Message; Plugin.Log.LogError("[Forge] Workshop → Karte: " + e); return false; }
        }

        // ─────────────────────────────── Löschen

        internal static bool Remove(Item item, out string error)
        {
            // Downloaded assets go through NetContent. Own assets are moved to the trash and
            // logged with WorkshopTrash.
            error = null;
            try
            {
                if (item.Downloaded)
                {
                    // If NetContent refuses, the item stays listed and subscribed and error
                    // carries its message.
                    if (!NetContent.Remove(item.Dir, out error, item.Subscribed)) return false;
                    SetSubscribed(item, false);
                    if (item.Thumb != null) { UnityEngine.Object.Destroy(item.Thumb); item.Thumb = null; }
                    Items.Remove(item);
                    LibraryDirty = true;
                    return true;
                }
                // The subscription is read before SetSubscribed clears it, so the trash record
                // keeps the earlier state.
                bool wasSubscribed = item.Subscribed;
                SetSubscribed(item, false);
                if (item.Thumb != null) { UnityEngine.Object.Destroy(item.Thumb); item.Thumb = null; }
                Directory.CreateDirectory(TrashDir);
                string trashed = Path.Combine(TrashDir, item.Id);
                // A name already in the trash gets a second-precision timestamp appended, for
                // example "rock_20240101_120000".
                if (Directory.Exists(trashed)) trashed = trashed + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                Directory.Move(item.Dir, trashed);
                WorkshopTrash.Record("asset", trashed, item.Dir, item.Id, item.Title, null, false, wasSubscribed);
                Items.Remove(item);
                WriteCredits();
                Plugin.Log.LogInfo("[Forge] Workshop: '" + item.Id + "' in den Papierkorb verschoben (" + trashed + ").");
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }

        // ─────────────────────────────── Credits (deutsch/englisch)

        internal static string CreditsFile => Path.Combine(Root, "CREDITS.md");

        /// <summary>
        /// Schreibt die Übersicht aller eigenen Assets und Items im Workshop (CREDITS.md).
        /// Die Datei wird nur bei wirklich anderem Text neu geschrieben.
        /// </summary>
        internal static void WriteCredits()
        {
            try
            {
                if (!Directory.Exists(Root)) return;
                // Lists own, non-downloaded assets together with the entries from WorkshopItems.
                // Downloaded assets are left out.
                string text = CreditsText(
                    Items.Where(i => !i.Downloaded).Select(i => i.Data).Concat(WorkshopItems.CreditEntries()),
                    "Alle 3D-Assets und Items im Workshop mit Herkunft und Lizenz.",
                    "All 3D assets and items in the workshop with origin and license.", null);
                // An unchanged text is not written again, so the file's write time only moves when
                // the credits actually change.
                if (File.Exists(CreditsFile) && File.ReadAllText(CreditsFile) == text) return;
                File.WriteAllText(CreditsFile, text, Utf8);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Workshop-Credits: " + e.Message); }
        }

        /// <summary>
        /// Schreibt die CREDITS.md einer Karte: die Workshop-Modelle unter maps/&lt;id&gt;/models und die Items unter items/,
        /// fremde Modelle als eigene Liste. Eine selbst geschriebene CREDITS.md bleibt unberührt.
        /// </summary>
        internal static void WriteMapCredits(string mapDir)
        {
            try
            {
                if (string.IsNullOrEmpty(mapDir) || !Directory.Exists(mapDir)) return;
                // owned collects workshop entries in use and foreign the model files without a
                // matching entry.
                var owned = new List<ItemFile>();
                var foreign = new List<string>();
                string models = Path.Combine(mapDir, "models");
                if (Directory.Exists(models))
                    foreach (string f in Directory.GetFiles(models).Where(ModelImport.IsModel).OrderBy(f => f))
                    {
                        // A model counts as a workshop asset only when an entry named like the
                        // file stem exists and its File name equals this file's name. Example:
                        // models/barrel.glb with entry barrel whose File is barrel.glb. Anything
                        // else is foreign.
                        ItemFile d = ReadData(Path.GetFileNameWithoutExtension(f));
                        if (d != null && string.Equals(Path.GetFileName(d.File ?? ""), Path.GetFileName(f), StringComparison.OrdinalIgnoreCase)) owned.Add(d);
                        else foreign.Add(Path.GetFileName(f));
                    }
                // ...und die Items der Karte unter items/<id>/
                string items = Path.Combine(mapDir, "items");
                if (Directory.Exists(items))
                    foreach (string d in Directory.GetDirectories(items).OrderBy(d => d))
                    {
                        // Folders that CustomItems.Read cannot parse are skipped. The others
                        // become Format "item" entries, so CreditsText labels them as items.
                        ItemDef def = CustomItems.Read(d);
                        if (def != null)
                            owned.Add(new ItemFile { Id = def.Id, Title = def.Title, Author = def.Author, Origin = def.Origin, File = def.Model, Format = "item" });
                    }
                // A map with only foreign models gets no CREDITS.md.
                if (owned.Count == 0) return;        // ohne Workshop-Eintrag keine Übersicht
                string file = Path.Combine(mapDir, "CREDITS.md");
                // An existing file without the marker is left alone. A file this code wrote
                // earlier carries the marker and is replaced.
                if (File.Exists(file) && !File.ReadAllText(file).Contains(CreditsMarker)) return;   // eine selbst geschriebene Übersicht gehört ihrem Besitzer
                File.WriteAllText(file, CreditsText(owned,
                        "Diese Karte benutzt folgende 3D-Assets und Items aus dem Workshop.",
                        "This map uses the following 3D assets and items from the workshop.", foreign), Utf8);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Karten-Credits: " + e.Message); }
        }

        /// <summary>Die Angaben aus der Liste, sonst direkt aus der item.json im Workshop-Ordner.</summary>
        private static ItemFile ReadData(string id)
        {
            // Prefers the listed data, which may hold edits not yet on disk. Otherwise reads
            // item.json directly, giving null on absence or error and filling a blank id from the
            // folder name.
            Item mine = Find(id);
            if (mine != null) return mine.Data;
            try
            {
                string p = Path.Combine(Root, id, "item.json");
                if (!File.Exists(p)) return null;
                var d = JsonConvert.DeserializeObject<ItemFile>(File.ReadAllText(p), Replace);
                if (d != null && string.IsNullOrWhiteSpace(d.Id)) d.Id = id;
                return d;
            }
            catch { return null; }
        }

        private static string CreditsText(IEnumerable<ItemFile> items, string introDe, string introEn, List<string> foreign)
        {
            // Null entries are dropped and the rest sorted by title, or by id when the title is
            // blank, ignoring case.
            List<ItemFile> list = items.Where(d => d != null).OrderBy(d => string.IsNullOrWhiteSpace(d.Title) ? d.Id : d.Title, StringComparer.OrdinalIgnoreCase).ToList();
            var sb = new StringBuilder();
            sb.AppendLine("# Credits – 3D-Assets");
            sb.AppendLine();
            sb.AppendLine(introDe + "  ");
            sb.AppendLine(introEn);
            sb.AppendLine();
            sb.AppendLine("_Automatisch erzeugt von LorviNex · generated automatically by LorviNex_");

            // Only entries with a complete origin get a full section. An origin kind other than
            // "self" or "ai" is shown as downloaded.
            foreach (ItemFile d in list.Where(d => d.Origin != null && d.Origin.Complete))
            {
                AssetOrigin o = d.Origin;
                string kind = AssetOrigin.NormKind(o.Kind);
                string title = string.IsNullOrWhiteSpace(d.Title) ? d.Id : d.Title.Trim();
                sb.AppendLine();
                sb.AppendLine("## " + Md(title));
                sb.AppendLine();
                sb.AppendLine("- Herkunft / Origin: " + (kind == "self" ? "Selbst gebaut / Self-made" : kind == "ai" ? "KI-generiert / AI-generated" : "Heruntergeladen / Downloaded"));
                sb.AppendLine("- " + (kind == "self" ? "Designer" : kind == "ai" ? "Erstellt von / Created by" : "Autor / Author") + ": " + Md(o.Creator.Trim()));
                if (kind == "ai" && !string.IsNullOrWhiteSpace(o.Tool)) sb.AppendLine("- KI-Werkzeug / AI tool: " + Md(o.Tool.Trim()));
                if (!string.IsNullOrWhiteSpace(o.Source)) sb.AppendLine("- Quelle / Source: " + o.Source.Trim());
                AssetOrigin.LicenseInfo lic = o.LicenseOf;
                // A known license shows its German and English names, just once when they are
                // equal, plus the URL when present. An unknown one shows the raw text, escaped.
                string licText = lic == null ? Md(o.License.Trim()) : (lic.De == lic.En ? lic.De : lic.De + " / " + lic.En);
                sb.AppendLine("- Lizenz / License: " + licText + (lic != null && lic.Url.Length > 0 ? " – " + lic.Url : ""));
                if (!string.IsNullOrWhiteSpace(o.Credit)) sb.AppendLine("- Namensnennung / Credit: " + Md(o.Credit.Trim()));
                sb.AppendLine("- " + (d.Format == "item" ? "Item" : "Baustein / Block") + ": `" + PrefixOf(d) + d.Id + "`" + (string.IsNullOrWhiteSpace(d.Author) ? "" : " · hochgeladen von / uploaded by " + Md(d.Author)));
            }

            // Entries with a missing or incomplete origin are listed by name and key only.
            List<ItemFile> missing = list.Where(d => d.Origin == null || !d.Origin.Complete).ToList();
            if (missing.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("## Ohne Herkunftsangabe / Missing origin");
                sb.AppendLine();
                sb.AppendLine("Im Workshop unter „Angaben bearbeiten“ nachtragen, bevor diese Assets weitergegeben werden.  ");
                sb.AppendLine("Add it in the workshop via “Edit details” before passing these assets on.");
                sb.AppendLine();
                foreach (ItemFile d in missing) sb.AppendLine("- " + Md(string.IsNullOrWhiteSpace(d.Title) ? d.Id : d.Title.Trim()) + " (`" + PrefixOf(d) + d.Id + "`)");
            }
            // foreign is passed only for map credits. The workshop-wide file gets null here.
            if (foreign != null && foreign.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("## Weitere Modelle ohne Workshop-Eintrag / Other models without a workshop entry");
                sb.AppendLine();
                foreach (string f in foreign) sb.AppendLine("- " + Md(f));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Produces the same "model:" key as Item.Prefab, or "item:" for item entries.
        /// </summary>
        private static string PrefixOf(ItemFile d) => d.Format == "item" ? "item:" : "model:";
        /// <summary>
        /// Backslashes are escaped first so the backslashes added for * and _ are not doubled.
        /// Backticks become apostrophes and line breaks become spaces, keeping each entry on one
        /// Markdown line.
        /// </summary>
        private static string Md(string s) => (s ?? "").Replace("\\", "\\\\").Replace("*", "\\*").Replace("_", "\\_").Replace("`", "'").Replace("\r", " ").Replace("\n", " ");

        internal static string SizeText(long bytes)
        {
            // Uses integer division: 1536 bytes gives "1 KB", while 5,242,880 bytes gives "5.0 MB"
            // with a dot separator in any culture.
            if (bytes < 1024 * 1024)
                return bytes < 1024 ? bytes + " B" : (bytes / 1024) + " KB";
            return (bytes / 1048576f).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }
    }
}
