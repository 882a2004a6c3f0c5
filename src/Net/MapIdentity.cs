/*
 * Derives a map folder's identity: the header fields come from the loaded map or from map.json,
 * plus a SHA-256 content id over the files that count. Compute and ComputeAsync run Describe and
 * then Fill, and Fill times Resolve. Resolve scans path, size and write-time stamps and returns a
 * cached id when they all match; otherwise it hashes, rescans to confirm nothing moved, and stores
 * the result. The stamp cache is one process-wide dictionary that is loaded lazily from cid.json,
 * guarded by Gate and written back by Save after each fresh hash. A second per-folder cache holds
 * the usage report that decides which files are skipped as unused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Build.Models;
using LorviNex.Format;

namespace LorviNex.Net
{
    /// <summary>
    /// A map's identity: the content hash over the files that travel with the map. Cache files,
    /// the stamp, online and vote state and backups are left out, and so is the revision
    /// counter, so two copies of the same folder settle on the same name. A bounded cache keyed
    /// by folder reuses the hash while no file changed its path, size or write time.
    /// </summary>
    internal sealed class MapIdentity
    {
        /// <summary>
        /// The map's id, or the folder name when the header gives none; sent as pmf.map.
        /// </summary>
        internal string MapId = "";
        internal string Folder = "";
        internal string Title = "";
        internal string Cid = "";
        internal string Pkg = "";
        internal int Revision;
        /// <summary>
        /// Describe always sets this to 1.
        /// </summary>
        internal int Gen;
        internal long Size;
        /// <summary>
        /// Fill sets Files and Bytes from the stamped files; Bytes sums on-disk lengths, before any
        /// text normalization.
        /// </summary>
        internal int Files;
        internal long Bytes;
        /// <summary>
        /// True when Resolve matched a cached stamp list instead of hashing.
        /// </summary>
        internal bool FromCache;
        /// <summary>
        /// Wall time of Resolve in milliseconds.
        /// </summary>
        internal long Ms;
        /// <summary>
        /// A file's cache key. Full is not serialized, so stamps read back from cid.json carry no
        /// path to open; they are only compared by Same, never hashed.
        /// </summary>
        private sealed class FileStamp
        {
            [JsonProperty("p")] public string Rel;
            [JsonProperty("n")] public long Length;
            [JsonProperty("t")] public long Ticks;
            [JsonIgnore] public string Full;
        }

        /// <summary>
        /// A cid.json whose version differs is ignored on load, so all its ids are recomputed.
        /// </summary>
        internal const int HashVersion = 1;
        internal const string CacheDir = "cache";
        /// <summary>Extensions hashed as text, with byte-order mark and CRLF normalized.</summary>
        internal static readonly string[] TextExtensions =
            { ".json", ".txt", ".md", ".csv", ".obj", ".mtl", ".gltf", ".xml", ".yml", ".yaml" };

        /// <summary>
        /// Case-insensitive, so a file ending .JSON is normalized like one ending .json.
        /// </summary>
        private static readonly HashSet<string> TextSet = new HashSet<string>(TextExtensions, StringComparer.OrdinalIgnoreCase);
        private static readonly object UsageGate = new object();
        /// <summary>
        /// Keyed by folder root; each report remembers the map.json length and write ticks it was
        /// built from.
        /// </summary>
        private static readonly Dictionary<string, (long Length, long Ticks, MapUsage Use)> UsageCache =
            new Dictionary<string, (long Length, long Ticks, MapUsage Use)>(StringComparer.OrdinalIgnoreCase);
        private static readonly byte[] Empty = Array.Empty<byte>();
        /// <summary>
        /// Save evicts the least recently used entries above this count.
        /// </summary>
        private const int MaxCacheEntries = 128;
        private static readonly object Gate = new object();
        /// <summary>
        /// Names the temporary file in Save, so separate processes never write the same tmp.
        /// </summary>
        private static readonly int ProcessId = Process.GetCurrentProcess().Id;
        /// <summary>
        /// At holds the UTC ticks of the last hit or store and sets the eviction order in Save.
        /// </summary>
        private sealed class CacheEntry
        {
            [JsonProperty("cid")] public string Cid;
            [JsonProperty("at")] public long At;
            [JsonProperty("files")] public List<FileStamp> Files;
        }
        private sealed class CacheFile
        {
            [JsonProperty("v")] public int Version = HashVersion;
            [JsonProperty("maps")] public Dictionary<string, CacheEntry> Maps =
                new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Loaded on first access to Cache; in this class, every access to it and every Save call
        /// run under Gate.
        /// </summary>
        private static CacheFile _cache;

        /// <param name="mapDir">the map folder</param>
        /// <param name="map">the loaded map, if it is loaded — its id settles it</param>
        internal static MapIdentity Compute(string mapDir, PeakMap map)
        {
            if (string.IsNullOrWhiteSpace(mapDir) || !Directory.Exists(mapDir))
            {
                Plugin.Log.LogWarning("[Forge/Net] Karten-Identität: Ordner '" + mapDir + "' fehlt.");
                return null;
            }
            MapIdentity id = Describe(mapDir, map);
            // Null when hashing fails; Fill has already logged why.
            return Fill(id, mapDir) ? id : null;
        }

        /// <summary>Reads the header on the calling thread and hashes the files on a worker
        /// thread.</summary>
        internal static Task<MapIdentity> ComputeAsync(string mapDir, PeakMap map)
        {
            if (string.IsNullOrWhiteSpace(mapDir) || !Directory.Exists(mapDir))
            {
                Plugin.Log.LogWarning("[Forge/Net] Karten-Identität: Ordner '" + mapDir + "' fehlt.");
                return Task.FromResult<MapIdentity>(null);
            }
            // Describe runs on the caller, so any map.json header read happens before the task
            // starts; only Fill goes to the thread pool.
            MapIdentity id = Describe(mapDir, map);
            string dir = mapDir;
            return Task.Run(() => Fill(id, dir) ? id : null);
        }

        /// <summary>The content hash — the whole version, no revision number behind it.</summary>
        internal static string CidOf(string mapDir, out bool fromCache)
        {
            int files; long bytes;
            // Goes through the stamp cache and may store a new entry; the file and byte counts are
            // dropped.
            return Resolve(mapDir, out fromCache, out files, out bytes);
        }

        /// <summary>The folder fingerprint, computed fresh without the cache.</summary>
        internal static string ContentHash(string mapDir)
        {
            // Scans once and hashes without the stamp cache or the rescan check, so a file
            // changing mid-hash shows only through HashFiles' own length check.
            return HashFiles(Scan(Root(mapDir)));
        }

        /// <summary>Whether a file counts toward the map's name: only files that ship with the
        /// map, without the cache folder, the stamp, online and vote state, and backups.</summary>
        internal static bool Counts(string rel)
        {
            if (string.IsNullOrEmpty(rel) || !MapPack.ShouldPack(rel)) return false;
            // Slashes are folded only for these checks; Scan stores the path as MapPack gave it.
            rel = rel.Replace('\\', '/');
            // Excludes cache/x.bin and CACHE/x.bin alike, but not a folder named cache deeper
            // down.
            if (rel.StartsWith(CacheDir + "/", StringComparison.OrdinalIgnoreCase)) return false;
            string name = rel.Substring(rel.LastIndexOf('/') + 1);
            // Name comparisons are ordinal and case-sensitive, so Votes.json counts while
            // votes.json does not; a .bak file at any depth, such as models/a.obj.bak, is left
            // out.
            return name != ".peakmap.stamp" && name != ".forge-online.json" && name != "votes.json"
                   && !name.EndsWith(".bak", StringComparison.Ordinal);
        }

        /// <summary>The content id as it crosses the wire: exactly 64 lowercase hex digits,
        /// otherwise null.</summary>
        internal static string NormalizeCid(string cid)
        {
            if (string.IsNullOrEmpty(cid)) return null;
            // Surrounding whitespace and upper case are accepted; the result is the lowercase form
            // that Hex produces.
            cid = cid.Trim().ToLowerInvariant();
            if (cid.Length != 64) return null;
            foreach (char c in cid)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return null;
            return cid;
        }

        /// <summary>The identity as a room's custom properties; the title is cut to 100
        /// characters.</summary>
        internal Hashtable ToRoomProps()
        {
            // Null becomes empty; a 150-character title is sent as its first 100 characters.
            string t = Title ?? "";
            if (t.Length > 100) t = t.Substring(0, 100);
            return new Hashtable
            {
                { "pmf.map", MapId ?? "" },
                { "pmf.rev", Revision },
                { "pmf.title", t },
                { "pmf.cid", Cid ?? "" },
                { "pmf.pkg", Pkg ?? "" },
                { "pmf.size", Size },
                { "pmf.gen", Gen },
            };
        }

        public override string ToString()
        {
            // Shows the first 12 hex digits of the cid, or all of it when shorter.
            return string.Format("'{0}' Rev. {1} cid {2}…", MapId, Revision, Cid.Length >= 12 ? Cid.Substring(0, 12) : Cid);
        }

        /// <summary>Does the map ship with everything it claims — is the folder enough to play?
        /// Claims come from the parsed map.</summary>
        internal static bool SelfContained(string mapDir, PeakMap map, out List<string> missing)
        {
            // Each gap is listed as model:, item: or asset: plus the name; a missing folder or an
            // unreadable map.json yields just map.json.
            missing = new List<string>();
            if (string.IsNullOrWhiteSpace(mapDir) || !Directory.Exists(mapDir)) { missing.Add("map.json"); return false; }
            if (map == null && !MapLoader.TryLoad(mapDir, out map, out _)) { missing.Add("map.json"); return false; }
            MapNeeds claims = MapNeeds.Of(map);

            // Models the map uses must lie in its models folder.
            var haveModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only files at the top of models count, compared by name without extension and
            // case-insensitively, so a claim tree is met by any file named tree with an extension
            // ModelImport accepts.
            string models = Path.Combine(mapDir, "models");
            if (Directory.Exists(models))
                foreach (string file in Directory.GetFiles(models))
                    if (ModelImport.IsModel(file)) haveModels.Add(Path.GetFileNameWithoutExtension(file));
            foreach (string need in claims.Models.OrderBy(n => n, StringComparer.Ordinal))
                if (!haveModels.Contains(need)) missing.Add("model:" + need);

            // Custom items the map uses must lie in its items folder.
            var haveItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string custom = Path.Combine(mapDir, "items");
            if (Directory.Exists(custom))
                foreach (string dir in Directory.GetDirectories(custom))
                {
                    // Items match by the id their definition declares, not by folder name;
                    // unreadable or id-less folders add nothing.
                    ItemDef def = CustomItems.Read(dir);
                    if (def != null && !string.IsNullOrEmpty(def.Id)) haveItems.Add(def.Id);
                }
            foreach (string need in claims.Items.OrderBy(n => n, StringComparer.Ordinal))
                if (!haveItems.Contains(need)) missing.Add("item:" + need);

            // Asset bundles the map uses must lie in its assets folder.
            var haveBundles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string bundles = Path.Combine(mapDir, "assets");
            if (Directory.Exists(bundles))
                foreach (string file in Directory.GetFiles(bundles, "*.bundle"))
                    haveBundles.Add(Path.GetFileNameWithoutExtension(file));
            foreach (string need in claims.Bundles.OrderBy(n => n, StringComparer.Ordinal))
                if (!haveBundles.Contains(need)) missing.Add("asset:" + need + "/*");

            // Sorting the whole list interleaves the three kinds in ordinal order, so asset:
            // entries come before item: and model: entries.
            missing.Sort(StringComparer.Ordinal);
            return missing.Count == 0;
        }

        // --------------------------------------------------------------- Ausführung ---

        private static MapIdentity Describe(string mapDir, PeakMap map)
        {
            // Root trims trailing separators, so GetFileName yields the folder name rather than an
            // empty string.
            string root = Root(mapDir);
            string folder = Path.GetFileName(root);
            string id;
            string title;
            int revision;
            // ReadHeader's result is ignored: on failure id stays null and revision 0, and the
            // folder name stands in for the id.
            if (map != null) { id = map.Id; title = map.Title; revision = map.Revision; }
            else ReadHeader(root, out id, out title, out revision);

            // The folder name is the fallback when the map has no id.
            return new MapIdentity
            {
                MapId = string.IsNullOrWhiteSpace(id) ? folder : id,
                Folder = folder,
                Title = title ?? "",
                Revision = revision,
                Gen = 1,
            };
        }

        /// <summary>Reads the three header fields from map.json without loading the whole map.</summary>
        internal static bool ReadHeader(string mapDir, out string id, out string title, out int revision)
        {
            // Streams tokens instead of deserializing, so large maps are not loaded just for three
            // fields.
            id = null; title = null; revision = 0;
            string file = Path.Combine(mapDir, "map.json");
            if (!File.Exists(file)) return false;
            try
            {
                using (var stream = new StreamReader(file))
                using (var reader = new JsonTextReader(stream))
                {
                    int found = 0;
                    while (found < 3 && reader.Read())
                    {
                        // Depth 1 holds the root object's own property names and their values;
                        // anything deeper is skipped rather than searched.
                        if (reader.Depth != 1) continue;
                        if (reader.TokenType == JsonToken.PropertyName)
                        {
                            string key = (string)reader.Value;
                            // Every matching key counts, so a repeated id also counts toward the
                            // three and can end the scan early.
                            if (key == "id") { id = reader.ReadAsString(); found++; }
                            else if (key == "title") { title = reader.ReadAsString(); found++; }
                            else if (key == "revision") { revision = reader.ReadAsInt32() ?? 0; found++; }
                        }
                        else if (reader.TokenType == JsonToken.StartObject || reader.TokenType == JsonToken.StartArray)
                            reader.Skip();
                    }
                }
                // True once the read finishes without error, even if fewer than three keys were
                // found.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Any exception, including Resolve giving up after three passes or a file changing during
        /// hashing, is logged and returns false.
        /// </summary>
        private static bool Fill(MapIdentity id, string mapDir)
        {
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                id.Cid = Resolve(mapDir, out id.FromCache, out id.Files, out id.Bytes);
                id.Ms = watch.ElapsedMilliseconds;
                // Cache hits go only to the trace log; fresh hashes report whole megabytes by
                // integer division, so 1.9 MB shows as 1.
                if (id.FromCache) Plugin.Trace(string.Format("[Forge/Net] Karten-Identität '{0}' Rev. {1}: cid {2} (aus cid.json, {3} ms).",
                        id.MapId, id.Revision, id.Cid, id.Ms));
                else Plugin.Log.LogInfo(string.Format("[Forge/Net] Karten-Identität '{0}' Rev. {1}: cid {2} – {3} Dateien, ", id.MapId, id.Revision, id.Cid, id.Files)
                        + string.Format("{0} MB, gerechnet in {1} ms.", id.Bytes / (1024 * 1024), id.Ms));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[Forge/Net] Karten-Identität für '" + mapDir + "' nicht bestimmbar: " + ex.Message);
                return false;
            }
        }

        private static string Root(string mapDir)
        {
            // Full path without trailing separators, so maps\x\ and maps\x resolve to the same
            // cache key.
            return Path.GetFullPath(mapDir).TrimEnd('\\', '/');
        }

        private static List<FileStamp> Scan(string root)
        {
            var files = new List<FileStamp>();
            MapUsage use = UsageOf(root);
            foreach ((string rel, FileInfo info) in MapPack.Files(root))
            {
                if (!Counts(rel)) continue;
                // Files the usage report marks unused are neither hashed nor stamped, so changing
                // them does not change the id.
                if (use != null && use.IsUnused(rel)) continue;
                // Write times are stored as UTC ticks, so a time-zone change does not invalidate
                // stamps.
                files.Add(new FileStamp { Rel = rel, Length = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Full = info.FullName });
            }
            return files;
        }

        /// <summary>The usage report is cached per folder while map.json keeps its size and write
        /// time. Two threads may compute it twice; the dictionary is only touched under the lock.</summary>
        private static MapUsage UsageOf(string root)
        {
            try
            {
                var map = new FileInfo(Path.Combine(root, "map.json"));
                if (!map.Exists) return null;
                // The report is built outside the lock, so two threads may both build it; the last
                // one stored wins.
                lock (UsageGate)
                    if (UsageCache.TryGetValue(root, out var hit) && hit.Length == map.Length && hit.Ticks == map.LastWriteTimeUtc.Ticks)
                        return hit.Use;
                MapUsage fresh = MapUsage.Of(root);
                // Any error, including a missing map.json, means no usage filter, and then every
                // counted file is hashed.
                lock (UsageGate) UsageCache[root] = (map.Length, map.LastWriteTimeUtc.Ticks, fresh);
                return fresh;
            }
            catch { return null; }
        }

        /// <summary>
        /// Order-sensitive: the same files listed in a different order do not match. Full is
        /// ignored, because cached stamps lack it.
        /// </summary>
        private static bool Same(List<FileStamp> a, List<FileStamp> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].Length != b[i].Length || a[i].Ticks != b[i].Ticks
                    || !string.Equals(a[i].Rel, b[i].Rel, StringComparison.Ordinal)) return false;
            return true;
        }

        private static string Resolve(string mapDir, out bool fromCache, out int files, out long bytes)
        {
            fromCache = false;
            files = 0;
            bytes = 0;
            // Despite its name, this holds the normalized folder path, which is also the cache
            // key.
            string sha = Root(mapDir);
            // Each pass retries when the folder changed between scan and hash; after three
            // unstable passes it throws.
            for (int pass = 0; pass < 3; pass++)
            {
                List<FileStamp> stamp = Scan(sha);
                files = stamp.Count;
                bytes = stamp.Sum(s => s.Length);
                lock (Gate)
                    if (Cache.Maps.TryGetValue(sha, out var hit) && hit != null && Same(hit.Files, stamp))
                    {
                        // The hit's timestamp changes only in memory; it reaches disk with the
                        // next Save.
                        hit.At = DateTime.UtcNow.Ticks;
                        fromCache = true;
                        return hit.Cid;
                    }
                string cid = HashFiles(stamp);
                // A second scan must equal the first before the cid is trusted and cached;
                // otherwise the loop starts over.
                if (Same(stamp, Scan(sha)))
                {
                    lock (Gate)
                    {
                        // Only confirmed stamp lists are stored, so a later match implies the same
                        // hashed content.
                        Cache.Maps[sha] = new CacheEntry { Cid = cid, At = DateTime.UtcNow.Ticks, Files = stamp };
                        Save();
                    }
                    return cid;
                }
            }
            throw new IOException("Der Kartenordner hat sich während der Berechnung dreimal geändert – später erneut versuchen.");
        }

        private static string HashFiles(List<FileStamp> files)
        {
            // Norm is one byte longer because a CR held back from the previous chunk plus a full
            // chunk can emit n+1 bytes.
            var buf = new byte[1024 * 1024];
            var norm = new byte[buf.Length + 1];
            var lenBytes = new byte[1 + 8 + 1];
            using (SHA256 sha = SHA256.Create())
            {
                foreach (FileStamp file in files)
                {
                    // Each file adds its UTF-8 path, a 10-byte length block and then its content,
                    // in the order Scan listed the files.
                    byte[] rel = Encoding.UTF8.GetBytes(file.Rel);
                    sha.TransformBlock(rel, 0, rel.Length, null, 0);

                    // Text is chosen by extension alone; other files are hashed byte for byte.
                    bool text = TextSet.Contains(Path.GetExtension(file.Rel));
                    using (var stream = new FileStream(file.Full, FileMode.Open, FileAccess.Read,
                                                       FileShare.Delete | FileShare.Read | FileShare.Write, 64 * 1024, FileOptions.SequentialScan))
                    {
                        // Count first, then contents — the reader learns where the file ends.
                        long length = text ? Normalized(stream, buf, norm, null) : stream.Length;
                        lenBytes[0] = 0;
                        // The length goes little-endian between two zero bytes: 300 (0x12C)
                        // becomes 00 2C 01 00 00 00 00 00 00 00.
                        for (int i = 0; i < 8; i++) lenBytes[1 + i] = (byte)(length >> (8 * i));
                        lenBytes[9] = 0;
                        sha.TransformBlock(lenBytes, 0, lenBytes.Length, null, 0);

                        long wrote;
                        if (text)
                        {
                            // The counting pass read to the end, so the stream must be rewound
                            // before hashing.
                            stream.Position = 0;
                            wrote = Normalized(stream, buf, norm, sha);
                        }
                        else
                            wrote = Raw(stream, buf, sha);
                        // A mismatch means the file changed after its length was taken.
                        if (wrote != length) throw new IOException("'" + file.Rel + "' hat sich beim Lesen geändert.");
                    }
                }
                // All data went through TransformBlock; an empty final block completes the digest.
                sha.TransformFinalBlock(Empty, 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>Feeds the open stream unchanged into the hash and returns the byte count.</summary>
        private static long Raw(Stream s, byte[] buf, HashAlgorithm sha)
        {
            long total = 0;
            int n;
            // Returns the bytes actually read, which HashFiles compares with the length it
            // reported earlier.
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                sha.TransformBlock(buf, 0, n, null, 0);
                total += n;
            }
            return total;
        }

        /// <summary>Removes a byte-order mark and folds CRLF to LF; a lone CR is real content and
        /// stays.</summary>
        private static long Normalized(Stream s, byte[] buf, byte[] norm, HashAlgorithm sha)
        {
            long total = 0;
            bool pendingCr = false;
            // ReadFull fills the whole buffer, so the BOM check sees three bytes unless the file
            // is shorter.
            int n = ReadFull(s, buf);
            // Only the first chunk may skip a BOM; skip is reset to 0 after it.
            int skip = n >= 3 && buf[0] == 0xEF && buf[1] == 0xBB && buf[2] == 0xBF ? 3 : 0;
            while (n > 0)
            {
                int used = 0;
                for (int i = skip; i < n; i++)
                {
                    byte b = buf[i];
                    // A held CR is dropped before LF and emitted otherwise, across chunk borders
                    // too: a\r\nb\rc becomes a\nb\rc, five bytes.
                    if (pendingCr) { pendingCr = false; if (b != 0x0A) norm[used++] = 0x0D; }
                    if (b == 0x0D) pendingCr = true;
                    else norm[used++] = b;
                }
                if (used > 0) { sha?.TransformBlock(norm, 0, used, null, 0); total += used; }
                skip = 0;
                n = ReadFull(s, buf);
            }
            // A CR as the very last byte has no following LF and is kept.
            if (pendingCr)
            {
                norm[0] = 0x0D;
                sha?.TransformBlock(norm, 0, 1, null, 0);
                total++;
            }
            return total;
        }

        private static int ReadFull(Stream s, byte[] buf)
        {
            // Loops because a single Read may return fewer bytes; a short result means end of
            // stream.
            int total = 0;
            int r;
            while (total < buf.Length && (r = s.Read(buf, total, buf.Length - total)) > 0) total += r;
            return total;
        }

        private static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            // Lowercase output matches NormalizeCid, so fresh ids pass the filter used when
            // loading the cache.
            foreach (byte b in bytes) { sb.Append("0123456789abcdef"[b >> 4]); sb.Append("0123456789abcdef"[b & 0xF]); }
            return sb.ToString();
        }

        private static string CachePath =>
            Path.Combine(DataPaths.Cache, "cid.json");

        private static CacheFile Cache
        {
            get
            {
                // Lazy loading is not locked here; Resolve reaches it only under Gate.
                if (_cache != null) return _cache;
                _cache = new CacheFile();
                try
                {
                    string p = CachePath;
                    if (File.Exists(p))
                    {
                        CacheFile f = JsonConvert.DeserializeObject<CacheFile>(File.ReadAllText(p));
                        // Entries lacking stamps or holding a cid that is not already 64 lowercase
                        // hex digits are dropped.
                        if (f != null && f.Version == HashVersion && f.Maps != null)
                            foreach (var kv in f.Maps)
                                if (kv.Value?.Files != null && NormalizeCid(kv.Value.Cid) == kv.Value.Cid)
                                    _cache.Maps[kv.Key] = kv.Value;
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Net] cid.json nicht lesbar, fange leer an: " + ex.Message); }
                // A read or parse error leaves whatever was copied so far, normally nothing.
                return _cache;
            }
        }

        private static void Save()
        {
            string dest = CachePath;
            // One tmp per PROCESS, never one shared across the copies.
            string tmp = dest + "." + ProcessId + ".tmp";
            try
            {
                // Entries for folders that no longer exist are dropped first.
                foreach (string gone in _cache.Maps.Keys.Where(k => !Directory.Exists(k)).ToList())
                    _cache.Maps.Remove(gone);
                // With 130 entries, the 2 with the oldest At are removed.
                if (_cache.Maps.Count > MaxCacheEntries)
                    foreach (string old in _cache.Maps.OrderBy(kv => kv.Value.At).Take(_cache.Maps.Count - MaxCacheEntries).Select(kv => kv.Key).ToList())
                        _cache.Maps.Remove(old);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(tmp, JsonConvert.SerializeObject(_cache), new UTF8Encoding(false));
                // Deletes first, since File.Move here does not overwrite an existing target.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Forge/Net] cid.json schreiben: " + ex.Message);
                // The in-memory cache stays as it is; only the leftover tmp file is removed.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }
}
