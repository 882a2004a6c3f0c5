// Stands in for the online catalogue's server: its state (users, sessions, contents with revisions,
// uploads, reports, news, featured picks, expedition codes, lobbies), saved as JSON in the data
// folder, and the blob store of files by SHA-256.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OnlineServer
{
    sealed class FileEntry
    {
        public string Path = "";
        public string Sha256 = "";
        public long Size;
        public int Mode = 420;
    }

    sealed class Revision
    {
        public int Rev;
        public string Pkg = "";          // SHA-256 of the canonical files JSON
        public string Cid = "";
        public string UploadSha = "";    // SHA-256 of the uploaded zip
        public long Size;                // uploaded bytes
        public long UnpackedSize;
        public List<FileEntry> Files = new List<FileEntry>();
        public string Changelog = "";
        public long CreatedAt;
        public string Thumb;             // package path of the thumbnail, or null
        public JObject Play;
        public JObject Deps;
        public JArray Credits;
    }

    sealed class ModMark
    {
        public long At;
        public string Reason = "";
        public string By = "";
    }

    sealed class Content
    {
        public string Id = "";
        public string Type = "map";
        public string Owner = "";
        public string Title = "";
        public string Description = "";
        public List<string> Tags = new List<string>();
        public string License = "";
        public string Category = "";
        public string Difficulty = "";
        public string Visibility = "public";   // public | unlisted
        public string Status = "active";       // active | hidden | removed | pending_review
        public string HiddenBy = "";           // "" | auto | mod
        public ModMark ModPrivate;
        public string LocalId = "";
        public long CreatedAt, UpdatedAt;
        public int Downloads, Plays;
        public HashSet<string> DownloadedBy = new HashSet<string>();
        public Dictionary<string, long> LastPlay = new Dictionary<string, long>();
        public Dictionary<string, int> Votes = new Dictionary<string, int>();
        public List<Revision> Revisions = new List<Revision>();

        [JsonIgnore] public Revision Latest => Revisions.Count > 0 ? Revisions[Revisions.Count - 1] : null;
        [JsonIgnore] public bool MapLike => Type == "map" || Type == "biome";
    }

    sealed class User
    {
        public string SteamId = "";
        public string Name = "";
        public long FirstSeen, LastSeen;
        public bool Banned;
        public long BannedUntil;
        public string BanReason = "";
        public List<SubRef> Subs = new List<SubRef>();
        public string DailyDate = "";
        public long DailyBytes;
    }

    sealed class SubRef
    {
        public string Type = "";
        public string Id = "";
    }

    sealed class Session
    {
        public string SteamId = "";
        public long ExpiresAt;
        public string Level = "ticket";
    }

    sealed class Upload
    {
        public string Id = "";
        public string Owner = "";
        public string Type = "";
        public string Sha256 = "";
        public long Size;
        public JObject Meta = new JObject();
        public List<FileEntry> Files;          // delta manifest, or null
        public string ContentId = "";          // update of this content …
        public string NewId = "";              // … or a new content under this id
        public string State = "created";       // created | received | done | failed
        public long CreatedAt;
        public JObject Result;                 // finalize reply once done
    }

    sealed class Report
    {
        public long Id;
        public string ContentId = "";
        public string Reporter = "";
        public string Reason = "";
        public string Text = "";
        public long CreatedAt;
        public bool Resolved;
        public long ResolvedAt;
        public string ResolvedBy = "";
    }

    sealed class NewsItem
    {
        public long Id;
        public string Kind = "motd";
        public string TitleDe = "", TitleEn = "", TextDe = "", TextEn = "";
        public string Version, Url;
        public bool Active = true;
        public long CreatedAt;
    }

    sealed class FeaturedSet
    {
        public string Mode = "auto";
        public List<string> Ids = new List<string>();
    }

    sealed class ExpCode
    {
        public string Code = "";
        public int Seed;
        public JArray Stages = new JArray();
        public int Uses;
        public long CreatedAt;
        public string By = "";
    }

    sealed class PlayEvent
    {
        public long At;
        public string User = "";
        public string Id = "";
        public string Mode = "";
    }

    sealed class ExpStart
    {
        public long At;
        public string User = "";
        public string Mode = "";
        public int Players;
        public int StartStage;
        public bool ModTest;
        public JArray Stages = new JArray();
    }

    sealed class Ban
    {
        public string SteamId = "";
        public long Until;
        public string Reason = "";
    }

    sealed class Lobby
    {
        public string Id = "";
        public string Host = "";
        public string HostName = "";
        public string Name = "";
        public string Room = "";
        public string Code = "";
        public string Region = "";
        public string Visibility = "public";
        public string State = "";
        public int Players, MaxPlayers, HostPingMs;
        public List<string> PlayerNames = new List<string>();
        public bool FriendlyFire;
        public bool LateJoin = true;
        public string TeamMode = "";
        public string ForgeVersion = "", GameVersion = "";
        public JObject Map;
        public List<JObject> Biomes = new List<JObject>();
        public List<Ban> Bans = new List<Ban>();
        public string Grant = "";
        public List<string> Refused = new List<string>();
        public long CreatedAt, UpdatedAt, GoneAt;
        public JObject Scatter;
    }

    sealed class State
    {
        public string Secret = "";
        public Dictionary<string, User> Users = new Dictionary<string, User>();
        public Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        public Dictionary<string, Content> Contents = new Dictionary<string, Content>();
        public Dictionary<string, Upload> Uploads = new Dictionary<string, Upload>();
        public List<Report> Reports = new List<Report>();
        public long NextReportId = 1;
        public List<NewsItem> News = new List<NewsItem>();
        public long NextNewsId = 1;
        public Dictionary<string, FeaturedSet> Featured = new Dictionary<string, FeaturedSet>();
        public Dictionary<string, ExpCode> Codes = new Dictionary<string, ExpCode>();
        public List<PlayEvent> PlayLog = new List<PlayEvent>();
        public List<ExpStart> ExpStarts = new List<ExpStart>();
        public Dictionary<string, Lobby> Lobbies = new Dictionary<string, Lobby>();
    }

    /// <summary>The state, its file and the blob store. Every handler runs under <see cref="Gate"/>.</summary>
    static class Store
    {
        internal static readonly object Gate = new object();
        internal static State S = new State();
        internal static string Dir = "";
        static string StateFile => Path.Combine(Dir, "state.json");
        internal static string BlobDir => Path.Combine(Dir, "blobs");
        internal static string UploadDir => Path.Combine(Dir, "uploads");
        internal static string TmpDir => Path.Combine(Dir, "tmp");

        internal static void Load(string dir)
        {
            Dir = Path.GetFullPath(dir);
            Directory.CreateDirectory(Dir);
            Directory.CreateDirectory(BlobDir);
            Directory.CreateDirectory(UploadDir);
            Directory.CreateDirectory(TmpDir);
            foreach (var f in Directory.GetFiles(TmpDir)) { try { File.Delete(f); } catch { } }
            if (File.Exists(StateFile))
                S = JsonConvert.DeserializeObject<State>(File.ReadAllText(StateFile)) ?? new State();
            if (string.IsNullOrEmpty(S.Secret)) { S.Secret = Util.RandomHex(32); Save(); }
        }

        internal static void Save()
        {
            var tmp = StateFile + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(S, Formatting.Indented), new UTF8Encoding(false));
            File.Move(tmp, StateFile, true);
        }

        internal static string BlobPath(string sha) => Path.Combine(BlobDir, sha.Substring(0, 2), sha);
        internal static bool HasBlob(string sha) => Util.IsSha(sha) && File.Exists(BlobPath(sha));
        internal static long BlobSize(string sha) => HasBlob(sha) ? new FileInfo(BlobPath(sha)).Length : -1;

        /// <summary>Copies <paramref name="src"/> into the blob store (at most <paramref name="limit"/>
        /// bytes, -1 if more) and returns its hash and length.</summary>
        internal static (string sha, long size) PutBlob(Stream src, long limit)
        {
            var tmp = Path.Combine(TmpDir, Util.RandomHex(8));
            long n = 0;
            string sha;
            using (var hash = SHA256.Create())
            {
                using (var fs = File.Create(tmp))
                {
                    var buf = new byte[81920];
                    int r;
                    while ((r = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        n += r;
                        if (n > limit) { fs.Dispose(); File.Delete(tmp); return (null, -1); }
                        hash.TransformBlock(buf, 0, r, null, 0);
                        fs.Write(buf, 0, r);
                    }
                }
                hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                sha = Util.Hex(hash.Hash);
            }
            AdoptBlob(tmp, sha);
            return (sha, n);
        }

        /// <summary>Moves a file whose hash is known into the blob store.</summary>
        internal static void AdoptBlob(string file, string sha)
        {
            var dest = BlobPath(sha);
            if (File.Exists(dest)) { File.Delete(file); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Move(file, dest, true);
        }

        internal static byte[] ReadBlob(string sha) => HasBlob(sha) ? File.ReadAllBytes(BlobPath(sha)) : null;

        internal static User UserOf(string steamId) =>
            steamId != null && S.Users.TryGetValue(steamId, out var u) ? u : null;

        internal static string NameOf(string steamId) => UserOf(steamId)?.Name ?? "";

        internal static Content Find(string id) =>
            id != null && S.Contents.TryGetValue(id.ToLowerInvariant(), out var c) ? c : null;
    }

    static class Util
    {
        internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        internal static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        internal static string Sha256(byte[] data)
        {
            using (var h = SHA256.Create()) return Hex(h.ComputeHash(data));
        }

        internal static string RandomHex(int bytes) => Hex(RandomNumberGenerator.GetBytes(bytes));

        internal static bool IsSha(string s) =>
            s != null && s.Length == 64 && s.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

        internal static string Plural(string type)
        {
            switch (type)
            {
                case "asset": return "assets";
                case "item": return "items";
                case "npc": return "npcs";
                case "biome": return "biomes";
                case "expedition": return "expeditions";
                default: return "maps";
            }
        }

        internal static string TypeOfPlural(string p)
        {
            switch (p)
            {
                case "maps": return "map";
                case "biomes": return "biome";
                case "assets": return "asset";
                case "items": return "item";
                case "npcs": return "npc";
                case "expeditions": return "expedition";
                default: return null;
            }
        }

        /// <summary>The client's canonical files JSON: sorted by path (ordinal), {path, sha256, size, mode},
        /// no whitespace.</summary>
        internal static string CanonicalJson(IEnumerable<FileEntry> files)
        {
            var sb = new StringBuilder("[");
            bool first = true;
            foreach (var f in files.OrderBy(x => x.Path ?? "", StringComparer.Ordinal))
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"path\":"); JsonString(sb, f.Path ?? "");
                sb.Append(",\"sha256\":"); JsonString(sb, (f.Sha256 ?? "").ToLowerInvariant());
                sb.Append(",\"size\":").Append(f.Size.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"mode\":").Append(f.Mode.ToString(CultureInfo.InvariantCulture));
                sb.Append('}');
            }
            return sb.Append(']').ToString();
        }

        internal static string ManifestSha(IEnumerable<FileEntry> files) =>
            Sha256(Encoding.UTF8.GetBytes(CanonicalJson(files)));

        static void JsonString(StringBuilder sb, string s)
        {
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { sb.Append(c).Append(s[i + 1]); i++; }
                        else if (char.IsSurrogate(c)) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        static readonly HashSet<string> TextExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".json", ".txt", ".md", ".csv", ".obj", ".mtl", ".gltf", ".xml", ".yml", ".yaml" };

        /// <summary>Whether a package file counts toward a map's cid (the client's MapIdentity.Counts):
        /// not under cache/, not the stamp, online link, votes or a backup.</summary>
        static bool CountsForMapCid(string rel)
        {
            if (rel.StartsWith("cache/", StringComparison.OrdinalIgnoreCase)) return false;
            string name = rel.Substring(rel.LastIndexOf('/') + 1);
            return name != ".peakmap.stamp" && name != ".forge-online.json" && name != "votes.json"
                   && !name.EndsWith(".bak", StringComparison.Ordinal);
        }

        /// <summary>A map's cid as the client computes it from its folder: per file (ordinal path order)
        /// the UTF-8 path, a frame 0 + length (8 bytes little-endian) + 0, then the bytes; text files
        /// without a byte-order mark and with CRLF folded to LF.</summary>
        internal static string MapCid(IEnumerable<FileEntry> files)
        {
            using (var sha = SHA256.Create())
            {
                foreach (var f in files.Where(x => CountsForMapCid(x.Path)).OrderBy(x => x.Path, StringComparer.Ordinal))
                {
                    byte[] data = Store.ReadBlob(f.Sha256) ?? Array.Empty<byte>();
                    if (TextExt.Contains(System.IO.Path.GetExtension(f.Path))) data = Normalize(data);
                    byte[] rel = Encoding.UTF8.GetBytes(f.Path);
                    sha.TransformBlock(rel, 0, rel.Length, null, 0);
                    var frame = new byte[10];
                    long len = data.Length;
                    for (int i = 0; i < 8; i++) frame[1 + i] = (byte)(len >> (8 * i));
                    sha.TransformBlock(frame, 0, frame.Length, null, 0);
                    sha.TransformBlock(data, 0, data.Length, null, 0);
                }
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return Hex(sha.Hash);
            }
        }

        static byte[] Normalize(byte[] d)
        {
            int start = d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF ? 3 : 0;
            var o = new MemoryStream(d.Length);
            for (int i = start; i < d.Length; i++)
            {
                if (d[i] == 0x0D && i + 1 < d.Length && d[i + 1] == 0x0A) continue;
                o.WriteByte(d[i]);
            }
            return o.ToArray();
        }

        /// <summary>The cid of other content kinds (the client's NetContent scheme): SHA-256 over
        /// "path\nsha256\n" in ordinal path order, .source.json left out.</summary>
        internal static string ContentCid(IEnumerable<FileEntry> files)
        {
            var sb = new StringBuilder();
            foreach (var f in files.Where(x => !string.Equals(System.IO.Path.GetFileName(x.Path), ".source.json", StringComparison.OrdinalIgnoreCase))
                                   .OrderBy(x => x.Path, StringComparer.Ordinal))
                sb.Append(f.Path).Append('\n').Append(f.Sha256.ToLowerInvariant()).Append('\n');
            return Sha256(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        static readonly System.Text.RegularExpressions.Regex IdRe = new System.Text.RegularExpressions.Regex("^[a-z0-9][a-z0-9_-]{2,47}$");

        internal static bool ValidId(string id) => id != null && IdRe.IsMatch(id);

        /// <summary>The client's SafeId: lower case, umlauts spelled out, [a-z0-9_-], 3–48 characters.</summary>
        internal static string SafeId(string id)
        {
            var s = (id ?? "").Trim().ToLowerInvariant().Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
            s = System.Text.RegularExpressions.Regex.Replace(s, "[^a-z0-9_-]+", "_");
            s = System.Text.RegularExpressions.Regex.Replace(s, "_{2,}", "_");
            s = System.Text.RegularExpressions.Regex.Replace(s, "^[^a-z0-9]+", "");
            if (s.Length > 48) s = s.Substring(0, 48);
            s = s.TrimEnd('_', '-');
            if (s.Length == 0) return null;
            if (s.Length < 3) s = s.PadRight(3, '0');
            return ValidId(s) ? s : null;
        }

        internal static string NextId(string baseId, int n)
        {
            var suffix = "-" + n;
            return (baseId.Length + suffix.Length > 48 ? baseId.Substring(0, 48 - suffix.Length).TrimEnd('_', '-') : baseId) + suffix;
        }

        /// <summary>Dotted version compare ("0.5.10" > "0.5.9"); non-numbers count as 0.</summary>
        internal static int CompareVersion(string a, string b)
        {
            var x = (a ?? "").Split('.'); var y = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int.TryParse(i < x.Length ? x[i] : "0", out int p);
                int.TryParse(i < y.Length ? y[i] : "0", out int q);
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }
    }
}
