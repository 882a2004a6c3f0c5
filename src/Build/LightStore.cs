/*
 * Keeps a map's baked sunlight as a binary cache file and reads it back. The file holds a JSON
 * header, then one byte per grid point, deflate-compressed and followed by a checksum. It can also
 * hold a compressed layer of RGB light values for each brick. KeyOfJson hashes the grid, the map's
 * JSON sections and the scene into a key. TryUse loads through Load and rejects a file whose key
 * or grid differs, giving the reason in why. Save writes to a .tmp file, then replaces the target.
 * Load and Save share a one-entry in-memory cache guarded by Sync; Head reads only the header and
 * never touches that cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Format;
using LorviNex.Generation;
using Unity.Mathematics;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Das gebackene Sonnenlicht einer Karte: wie viel Sonne an jedem Punkt ankommt.
    /// Das Ergebnis steht in der Datei <c>light.pmfc</c> im Unterordner <c>cache</c> des Kartenordners und hängt an
    /// einem Schlüssel über alles, was das Licht bestimmt: Raster, Karteninhalt und Szene.
    /// </summary>
    internal static class LightStore
    {
        internal const string FileName = "light.pmfc";

        /// <summary>
        /// Magic and Kind are the first eight bytes of the file; Save writes them as ASCII and
        /// ReadHead rejects any file where they differ.
        /// </summary>
        private const string Magic = "PMFC";
        private const string Kind = "LITE";
        // v1: nur das Sonnenlicht je Punkt. v2: dahinter die Lichtquellen-Schicht (je Ziegel 8·8·8 Voxel mit RGB als u16).
        private const ushort VersionSight = 1;
        /// <summary>
        /// ReadHead accepts only these two values, and Save picks VersionLamps only when
        /// HasLampLayer is true.
        /// </summary>
        private const ushort VersionLamps = 2;

        /// <summary>
        /// Stored as "v" in the key fingerprint, so changing this string changes every key and
        /// makes every existing file report as stale in TryUse.
        /// </summary>
        private const string KeyVersion = "PMFL-2";

        // Obergrenze der Punkte, bevor der Puffer angelegt wird.
        private const long MaxVoxels = 640L * 1000L * 1000L;

        // Obergrenze der Ziegel in der Lichtquellen-Schicht.
        internal const int MaxLampBricks = 64 * 1024;

        /// <summary>
        /// ReadHead rejects a header length at or below zero, or above this, before it allocates
        /// the header bytes.
        /// </summary>
        private const int MaxHeader = 64 * 1024;

        // Ein Ziegel: 8·8·8 Voxel mit je drei u16-Farbwerten.
        private const int BrickBytes = 512 * 3 * 2;

        /// <summary>
        /// One-entry cache shared by Load and Save, with all four fields read and written together
        /// under Sync. A hit needs the path, the write-time ticks and the length to match exactly.
        /// </summary>
        private static Data _cached;
        private static string _cachedPath;
        private static long _cachedStamp;
        private static long _cachedLength;

        /// <summary>Was die Datei kann: <see cref="Format"/> 1 = nur Sonne, 2 = auch Lichtquellen (<see cref="LampBricks"/>)</summary>
        internal sealed class Data
        {
            /// <summary>
            /// TryUse compares this by exact string equality with the key built for the current
            /// map.
            /// </summary>
            internal string Key;
            internal int3 Res;
            internal Vector3 Origin;
            internal float Spacing;
            internal int Rays;
            internal string How;
            internal string Created;
            internal string Mod;
            internal long Ms;
            internal int Renderers;
            /// <summary>
            /// One byte per grid point, with Res.x·Res.y·Res.z entries. Only Load fills it; data
            /// from Head leaves it null.
            /// </summary>
            internal byte[] Sight;
            internal long FileBytes;
            internal float MeanSight;
            /// <summary>
            /// Short fingerprints for each key part from KeyOfJson: 8 hex characters per part.
            /// Changed uses them to name what differs.
            /// </summary>
            internal Dictionary<string, string> Parts;

            /// <summary>
            /// Formatstufe der Datei (Kopf <see cref="VersionSight"/>/<see cref="VersionLamps"/>).
            /// </summary>
            internal int Format;

            /// <summary>Lichtquellen laut Kopfzeile <i>lamps</i></summary>
            internal int Lamps;

            /// <summary>
            /// Mit der Lichtquellen-Schicht: je Ziegel sein Platz im Raster (aufsteigend). Ohne: null.
            /// </summary>
            internal int[] LampBricks;
            /// <summary>
            /// 1536 ushorts per brick; the brick at LampBricks[i] occupies elements i·1536 up to
            /// i·1536+1535.
            /// </summary>
            internal ushort[] LampRgb;

            /// <summary>Kopfzeile <i>lampMax</i></summary>
            internal float LampMax;

            /// <summary>Ziegel in der Datei mit Lichtquellen (Kopfzeile <i>lampBricks</i>)</summary>
            internal int LampBrickCount;

            /// <summary>Spielversion, mit der gebacken wurde (Kopfzeile <i>game</i>)</summary>
            internal string Game;

            /// <summary>Ob die Datei Lichtquellen trägt (Formatstufe 2)</summary>
            internal bool HasLampLayer => LampBricks != null && LampBricks.Length > 0 && LampRgb != null;
        }

        // Was gerade im Spiel liegt: die Spielversion und die Biome der Szene.
        internal sealed class SceneInfo
        {
            internal string Game;
            internal string[] Biomes;
            private string _text;

            /// <summary>
            /// Built on first access and kept in _text, so later changes to Game or Biomes do not
            /// show. Example: Game null, Biomes ["Alpine","Shore"] gives "?|Alpine,Shore".
            /// </summary>
            internal string Text => _text ?? (_text = (Game ?? "?") + "|" + string.Join(",", Biomes ?? Array.Empty<string>()));
        }

        // Die Biome: die vom Generator gewählten, sonst die in der Szene gefundenen.
        internal static SceneInfo Scene()
        {
            string[] biomes;

            // A non-empty generator list is used as is, in its own order; only the fallback is
            // sorted and free of duplicates.
            List<string> chosen = RuntimeGenerator.ChosenBiomes;

            if (chosen.Count > 0)
            {
                biomes = chosen.ToArray();
            }
            else
            {
                // Any exception while searching the scene yields an empty biome list instead of
                // failing.
                try
                {
                    SortedSet<string> found = new SortedSet<string>(StringComparer.Ordinal);

                    // Inactive objects are included, so disabled biomes still count.
                    foreach (Biome biome in UnityEngine.Object.FindObjectsByType<Biome>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        if (biome != null)
                        {
                            found.Add(biome.biomeType.ToString());
                        }
                    }

                    biomes = new string[found.Count];
                    found.CopyTo(biomes);
                }
                catch
                {
                    biomes = Array.Empty<string>();
                }
            }

            return new SceneInfo { Game = Application.version, Biomes = biomes };
        }

        internal static string PathOf(string mapDir)
        {
            // Returns null for a null or empty directory; every caller here treats null as "no
            // file".
            return string.IsNullOrEmpty(mapDir) ? null : Path.Combine(mapDir, "cache", FileName);
        }

        /// <summary>
        /// Index order matters: SlotOfBiome returns positions in this array, and VanillaPart reads
        /// the stage flags by those same positions.
        /// </summary>
        private static readonly string[] Stages = new string[] { "Beach", "Tropics", "Alpine", "Caldera", "TheKiln" };
        private static readonly object Sync = new object();

        /// <summary>
        /// Der Schlüssel für genau diese Karte in diesem Raster und dieser Szene.
        /// </summary>
        internal static string KeyOf(PeakMap map, int3 res, Vector3 origin, float spacing, SceneInfo scene, Dictionary<string, string> parts = null)
        {
            // Serializes the map with Json.NET's default settings and keys that text the same way
            // as a written Map.json.
            return map == null ? null : KeyOfJson(JsonConvert.SerializeObject(map), res, origin, spacing, scene, parts);
        }

        /// <summary>
        /// Der Schlüssel über fertig geschriebenes Map.json. <paramref name="parts"/> erhält je Teil einen kurzen Fingerabdruck.
        /// </summary>
        internal static string KeyOfJson(string mapJson, int3 res, Vector3 origin, float spacing, SceneInfo scene,
            Dictionary<string, string> parts = null)
        {
            // An empty or null JSON text yields a null key.
            if (string.IsNullOrEmpty(mapJson))
            {
                return null;
            }

            // JObject.Parse throws on invalid JSON; this method does not catch it.
            JObject doc = JObject.Parse(mapJson);
            // When "base" is absent or not an object, segs is null and Pick then yields JSON null
            // for every field taken from it, so a key still forms.
            JObject segs = doc["base"] as JObject;

            // A missing object or property becomes an explicit JSON null, so an absent section
            // always hashes the same way.
            JToken Pick(JObject o, string name) => o?[name] ?? JValue.CreateNull();

            // Der Gitterraum: Raster, Ursprung, Maßstab.
            // Die Quellen einzeln statt eines Fingerabdrucks: geändert meldet sich, was geändert ist.
            JObject fp = new JObject();
            fp["v"] = KeyVersion;
            // Two decimals in the invariant culture. Example: res 64,32,64, origin (1.234,0,-5),
            // spacing 0.5 gives "64x32x64|1.23,0.00,-5.00|0.50". Origin shifts below the rounding
            // step therefore leave the key unchanged, and TryUse checks the grid separately.
            fp["grid"] = string.Format(CultureInfo.InvariantCulture, "{0}x{1}x{2}|{3:F2},{4:F2},{5:F2}|{6:F2}",
                res.x, res.y, res.z, origin.x, origin.y, origin.z, spacing);
            fp["terrain"] = Pick(doc, "terrain");
            fp["rocks"] = Pick(doc, "rocks");
            fp["props"] = Pick(doc, "props");
            fp["scatters"] = Pick(doc, "scatters");
            fp["natives"] = Pick(doc, "natives");
            fp["segments"] = Pick(segs, "segments");
            fp["moves"] = Pick(segs, "segmentMoves");
            fp["copies"] = Pick(segs, "copies");
            fp["biomes"] = Pick(segs, "biomes");
            fp["strip"] = Pick(segs, "stripNative");
            fp["seed"] = Pick(segs, "seed");

            // Die Szene, in der gebacken wird.
            string game = VanillaPart(segs, scene);

            if (game != null)
            {
                fp["game"] = game;
            }

            // Each part is hashed from its own compact JSON, keeping 4 bytes (8 hex characters).
            // The whole fingerprint keeps 16 bytes (32 hex characters). JObject keeps insertion
            // order, so reordering the assignments above changes every key.
            using (SHA256 sha = SHA256.Create())
            {
                if (parts != null)
                {
                    foreach (JProperty p in fp.Properties())
                    {
                        parts[p.Name] = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(p.Value.ToString(Newtonsoft.Json.Formatting.None))), 4);
                    }
                }

                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(fp.ToString(Newtonsoft.Json.Formatting.None))), 16);
            }
        }

        // Die Spielversion und die Biome der Stufen, die Vanilla-Inhalt behalten; null, wenn keine Stufe ihn behält.
        private static string VanillaPart(JObject b, SceneInfo scene)
        {
            // stripNative defaults to "none" when it is missing or not a string.
            JToken st = b?["stripNative"];
            string strip = st is { Type: JTokenType.String } ? (string)st : "none";
            JObject s = b?["segments"] as JObject;
            bool[] peak = new bool[Stages.Length];
            bool any = false;

            for (int i = 0; i < Stages.Length; i++)
            {
                JToken sx = s?[Stages[i]];
                string v = sx is { Type: JTokenType.String } ? (string)sx : null;
                // A stage's own entry in segments wins; an empty, whitespace or "default" entry
                // falls back to stripNative.
                string fix = string.IsNullOrWhiteSpace(v) || v == "default" ? strip : v;
                // A stage keeps native content unless its resolved value is "off" or "naked", in
                // any letter case. Example: stripNative "OFF" with segments {"Alpine":"default"}
                // makes every stage false, so the method returns null.
                peak[i] = (fix ?? "").ToLowerInvariant() != "off" && (fix ?? "").ToLowerInvariant() != "naked";
                any |= peak[i];
            }

            if (!any)
            {
                return null;
            }

            // Die Biome: nur die, die zu einer solchen Stufe gehören.
            List<string> used = new List<string>();
            string[] at = scene != null ? scene.Biomes : null;

            foreach (string biome in at ?? Array.Empty<string>())
            {
                int slot = SlotOfBiome(biome);

                // Swamp and Volcano (slot 3) count if either Caldera or TheKiln keeps native
                // content; Peak (slot 4) counts only with TheKiln. Example: only TheKiln kept,
                // scene [Volcano, Shore] gives just Volcano.
                bool on = slot == 3 ? peak[3] || peak[4] : slot >= 0 && slot < peak.Length && peak[slot];

                // Duplicates are dropped, and the ordinal sort below makes the result independent
                // of the scene's biome order.
                if (on && !used.Contains(biome))
                {
                    used.Add(biome);
                }
            }

            used.Sort(StringComparer.Ordinal);
            return ((scene != null ? scene.Game : null) ?? "?") + "|" + string.Join(",", used);
        }

        /// <summary>
        /// Maps a biome name to an index in Stages; unknown names give -1 and never count.
        /// </summary>
        private static int SlotOfBiome(string name)
        {
            switch (name)
            {
                case "Shore":
                    return 0;
                case "Roots":
                case "Tropics":
                    return 1;
                case "Alpine":
                case "Mesa":
                    return 2;
                case "Swamp":
                case "Volcano":
                    return 3;
                default:
                    return name == "Peak" ? 4 : -1;
            }
        }

        /// <summary>
        /// Writes the first `bytes` bytes of the hash as lowercase hex, two characters each;
        /// `bytes` must not exceed the hash length of 32.
        /// </summary>
        private static string Hex(byte[] hash, int bytes)
        {
            StringBuilder hex = new StringBuilder(bytes * 2);

            for (int i = 0; i < bytes; i++)
            {
                hex.Append(hash[i].ToString("x2"));
            }

            return hex.ToString();
        }

        // Welche Teile sich gegenüber der Datei geändert haben; leer, wo eine Seite fehlt.
        internal static string Changed(Dictionary<string, string> was, Dictionary<string, string> now)
        {
            // When either side is missing, the result is empty and TryUse then adds no list to its
            // reason.
            if (was == null || now == null)
            {
                return "";
            }

            List<string> changed = new List<string>();

            // Keys that are new or have a different fingerprint come first, in the order of `now`.
            // Keys only in `was` follow. Example: was {terrain:a, rocks:b}, now {terrain:c,
            // props:d} gives "terrain, props, rocks".
            foreach (KeyValuePair<string, string> kv in now)
            {
                if (!was.TryGetValue(kv.Key, out string old) || old != kv.Value)
                {
                    changed.Add(kv.Key);
                }
            }

            foreach (string key in was.Keys)
            {
                if (!now.ContainsKey(key))
                {
                    changed.Add(key);
                }
            }

            return string.Join(", ", changed);
        }

        // Das Licht fertig — oder nicht vorhanden, beschädigt, veraltet, aus anderem Raster
        // (why nennt dann den Grund)
        internal static Data TryUse(string mapDir, string key, int3 res, Vector3 origin, float spacing, out string why, Dictionary<string, string> parts = null)
        {
            string path = PathOf(mapDir);

            if (path == null || !File.Exists(path))
            {
                why = "keine Datei";
                return null;
            }

            // Load sets why itself when it returns null.
            Data data = Load(path, out why);

            if (data == null)
            {
                return null;
            }

            // The key is checked before the grid, so a file that is both stale and on another grid
            // reports as stale.
            if (data.Key != key)
            {
                string changed = Changed(data.Parts, parts);
                why = "veraltet (Karte seit dem Backen geändert" + (changed.Length > 0 ? ": " + changed : "") + ")";
                return null;
            }

            // Resolution must match exactly. The origin may differ by a squared distance of up to
            // 0.001 (about 0.03 units), and the spacing by up to 0.001.
            if (!data.Res.Equals(res) || (data.Origin - origin).sqrMagnitude > 0.001f || Mathf.Abs(data.Spacing - spacing) > 0.001f)
            {
                why = "anderes Raster";
                return null;
            }

            return data;
        }

        // Nur der Kopf, ohne die Daten zu entpacken.
        internal static Data Head(string mapDir)
        {
            string path = PathOf(mapDir);

            if (path == null || !File.Exists(path))
            {
                return null;
            }

            // Any exception gives null without a reason; the result is not placed in the cache.
            try
            {
                using (FileStream fs = File.OpenRead(path))
                using (BinaryReader br = new BinaryReader(fs, Encoding.UTF8))
                {
                    // Reads only the header: Sight and the lamp arrays stay null.
                    Data data = ReadHead(br, fs.Length, out _);

                    if (data != null)
                    {
                        data.FileBytes = fs.Length;
                    }

                    return data;
                }
            }
            catch
            {
                return null;
            }
        }

        // Lesen; why wird gefüllt, wenn die Datei anders als erwartet ist (Anzeige)
        internal static Data Load(string path, out string why)
        {
            why = null;

            try
            {
                FileInfo info = new FileInfo(path);

                // Schon gelesen und seitdem unverändert
                lock (Sync)
                {
                    // A hit returns the same shared instance, so changes a caller makes to it are
                    // seen by later loads.
                    if (_cached != null && _cachedPath == path && _cachedStamp == info.LastWriteTimeUtc.Ticks && _cachedLength == info.Length)
                    {
                        return _cached;
                    }
                }

                // The file is read outside the lock, so two threads may both read it; the last one
                // to finish fills the cache.
                using (FileStream fs = File.OpenRead(path))
                using (BinaryReader br = new BinaryReader(fs, Encoding.UTF8))
                {
                    Data data = ReadHead(br, fs.Length, out why);

                    if (data == null)
                    {
                        return null;
                    }

                    // After the header: the point count, then the packed length, then the deflate
                    // data, then an 8-byte checksum.
                    long voxels = br.ReadInt64();
                    long packed = br.ReadInt64();
                    long grid = (long)data.Res.x * data.Res.y * data.Res.z;

                    // The count must equal the product of Res, be positive and not exceed
                    // MaxVoxels before the buffer is allocated.
                    if (voxels != grid || voxels <= 0 || voxels > MaxVoxels)
                    {
                        why = "Voxelzahl passt nicht zum Raster";
                        return null;
                    }

                    // The packed length must leave at least 8 bytes after the data for the
                    // checksum.
                    if (packed <= 0 || packed > fs.Length - fs.Position - 8)
                    {
                        why = "Länge der Daten ungültig";
                        return null;
                    }

                    byte[] sight = new byte[voxels];
                    long start = fs.Position;

                    if (!Inflate(fs, packed, sight, out why))
                    {
                        return null;
                    }

                    // Puts the stream exactly at the checksum, however much the decompressor
                    // actually consumed inside its window.
                    fs.Position = start + packed;

                    // The checksum covers the decompressed bytes, not the packed ones.
                    if (br.ReadUInt64() != Fnv(sight))
                    {
                        why = "Prüfsumme falsch";
                        return null;
                    }

                    // Only format 2 has a lamp section after the sunlight checksum.
                    if (data.Format >= VersionLamps && !ReadLamps(fs, br, data, out why))
                    {
                        return null;
                    }

                    // Sight is attached only after every check passed, so no partly read data is
                    // returned or cached.
                    data.Sight = sight;
                    data.FileBytes = fs.Length;

                    // Einmal gelesen, bis die Datei sich ändert.
                    lock (Sync)
                    {
                        _cached = data;
                        _cachedPath = path;
                        _cachedStamp = info.LastWriteTimeUtc.Ticks;
                        _cachedLength = info.Length;
                    }

                    return data;
                }
            }
            catch (Exception ex)
            {
                why = "nicht lesbar: " + ex.Message;
                return null;
            }
        }

        // Entpacken genau in den vorgesehenen Puffer; zu kurze oder zu lange Daten gelten als kaputt.
        private static bool Inflate(Stream fs, long packed, byte[] into, out string why)
        {
            why = null;

            // Window limits the decompressor to the packed bytes so it cannot read into the
            // checksum. Disposing the window leaves fs open.
            using (Window window = new Window(fs, packed))
            using (DeflateStream deflate = new DeflateStream(window, CompressionMode.Decompress))
            {
                int n = 0;

                // Read may return fewer bytes than asked, so this loops until the buffer is full
                // or the data ends.
                while (n < into.Length)
                {
                    int got = deflate.Read(into, n, into.Length - n);

                    if (got <= 0)
                    {
                        break;
                    }

                    n += got;
                }

                if (n != into.Length)
                {
                    why = "Daten zu kurz";
                    return false;
                }

                // Any further byte means the decompressed data is longer than the buffer, which
                // counts as damaged.
                if (deflate.ReadByte() >= 0)
                {
                    why = "Daten zu lang";
                    return false;
                }
            }

            return true;
        }

        // Die Lichtquellen-Schicht: Ziegelzahl, gepackte Länge, Daten (Plätze, dann Farben), Prüfsumme.
        private static bool ReadLamps(Stream fs, BinaryReader br, Data data, out string why)
        {
            // Same framing as the sunlight: brick count, packed length, deflate data, checksum.
            int bricks = br.ReadInt32();
            long packed = br.ReadInt64();
            long grid = GridBricks(data.Res);

            // The count must be positive, at most MaxLampBricks, and no more than the bricks the
            // grid can hold.
            if (bricks <= 0 || bricks > MaxLampBricks || bricks > grid)
            {
                why = "Lampenschicht: Ziegelzahl ungültig";
                return false;
            }

            if (packed <= 0 || packed > fs.Length - fs.Position - 8)
            {
                why = "Lampenschicht: Länge ungültig";
                return false;
            }

            // A 4-byte index for each brick, followed by all colour data. Example: 10 bricks gives
            // 10·(3072+4) = 30760 bytes.
            byte[] lamps = new byte[bricks * (long)(BrickBytes + 4)];
            long start = fs.Position;

            if (!Inflate(fs, packed, lamps, out why))
            {
                why = "Lampenschicht: " + why;
                return false;
            }

            fs.Position = start + packed;

            if (br.ReadUInt64() != Fnv(lamps))
            {
                why = "Lampenschicht: Prüfsumme falsch";
                return false;
            }

            int[] index = new int[bricks];
            ushort[] rgb = new ushort[bricks * 512L * 3];

            // Raw byte copies, with indices first and colours after; Save packs the same arrays
            // the same way.
            Buffer.BlockCopy(lamps, 0, index, 0, bricks * 4);
            Buffer.BlockCopy(lamps, bricks * 4, rgb, 0, bricks * BrickBytes);

            // Die Ziegel liegen nach ihrem Platz aufsteigend; sonst ist die Datei kaputt.
            for (int i = 0; i < bricks; i++)
            {
                // Indices must lie inside the grid's brick count and rise strictly, so duplicates
                // are rejected as well.
                if (index[i] < 0 || index[i] >= grid || (i > 0 && index[i] <= index[i - 1]))
                {
                    why = "Lampenschicht: Ziegel-Index ungültig";
                    return false;
                }
            }

            data.LampBricks = index;
            data.LampRgb = rgb;

            return true;
        }

        /// <summary>
        /// Rounds each axis up to whole 8-voxel bricks. Example: res 20×8×9 gives 3·1·2 = 6 bricks.
        /// </summary>
        internal static long GridBricks(int3 res)
        {
            const int bricks = 8;

            return (long)((res.x + bricks - 1) / bricks) * ((res.y + bricks - 1) / bricks) * ((res.z + bricks - 1) / bricks);
        }

        // Der Kopf (Dateianfang + JSON mit Raster, Ursprung, Auflösung)
        private static Data ReadHead(BinaryReader br, long fileLength, out string why)
        {
            why = null;

            // 32 bytes is the minimum accepted; shorter files are rejected before anything is
            // read.
            if (fileLength < 32)
            {
                why = "zu kurz";
                return null;
            }

            string magic = Encoding.ASCII.GetString(br.ReadBytes(4));
            string kind = Encoding.ASCII.GetString(br.ReadBytes(4));

            if (magic != Magic || kind != Kind)
            {
                why = "kein gebackenes Licht";
                return null;
            }

            // Read as u16, matching the ushort that Save writes.
            ushort version = br.ReadUInt16();

            if (version != VersionSight && version != VersionLamps)
            {
                why = $"Format {version} statt {VersionSight}/{VersionLamps} (neuere Mod-Version?)";
                return null;
            }

            int headLength = br.ReadInt32();

            if (headLength <= 0 || headLength > MaxHeader)
            {
                why = "Kopf ungültig";
                return null;
            }

            // Missing optional fields fall back to 0 or null through the nullable reads; Parts
            // stays null without a "parts" object.
            JObject head = JObject.Parse(Encoding.UTF8.GetString(br.ReadBytes(headLength)));
            JArray res = head["res"] as JArray;
            JArray origin = head["origin"] as JArray;

            if (res == null || res.Count != 3 || origin == null || origin.Count != 3)
            {
                why = "Kopf ohne Raster";
                return null;
            }

            return new Data
            {
                Key = head.Value<string>("key"),
                Res = new int3(res[0].Value<int>(), res[1].Value<int>(), res[2].Value<int>()),
                Origin = new Vector3(origin[0].Value<float>(), origin[1].Value<float>(), origin[2].Value<float>()),
                Spacing = head.Value<float?>("spacing") ?? 0f,
                Rays = head.Value<int?>("rays") ?? 0,
                How = head.Value<string>("how"),
                Created = head.Value<string>("created"),
                Mod = head.Value<string>("mod"),
                Ms = head.Value<long?>("ms") ?? 0,
                Renderers = head.Value<int?>("renderers") ?? 0,
                Parts = (head["parts"] as JObject)?.ToObject<Dictionary<string, string>>(),
                Format = version,
                Lamps = head.Value<int?>("lamps") ?? 0,
                LampMax = head.Value<float?>("lampMax") ?? 0f,
                LampBrickCount = head.Value<int?>("lampBricks") ?? 0,
                Game = head.Value<string>("game"),
            };
        }

        // Schreiben (über eine .tmp-Datei im Kartenordner)
        internal static bool Save(string mapDir, Data data, out string error)
        {
            error = null;

            string path = PathOf(mapDir);

            if (path == null)
            {
                error = "kein Kartenordner";
                return false;
            }

            // The new file is fully written under this name first, so a failed write does not
            // replace the old file.
            string tmp = path + ".tmp";

            try
            {
                // Creates the cache folder when it does not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                JObject head = new JObject
                {
                    ["key"] = data.Key,
                    ["res"] = new JArray(data.Res.x, data.Res.y, data.Res.z),
                    ["origin"] = new JArray(data.Origin.x, data.Origin.y, data.Origin.z),
                    ["spacing"] = data.Spacing,
                    ["rays"] = data.Rays,
                    ["how"] = data.How,
                    ["created"] = data.Created,
                    ["mod"] = data.Mod,
                    ["ms"] = data.Ms,
                    ["renderers"] = data.Renderers,
                    ["parts"] = data.Parts != null ? (JToken)JObject.FromObject(data.Parts) : null,
                    ["lamps"] = data.Lamps,
                    ["lampBricks"] = data.HasLampLayer ? data.LampBricks.Length : 0,
                    ["lampMax"] = data.LampMax,
                    ["game"] = data.Game,
                };

                byte[] headJson = Encoding.UTF8.GetBytes(head.ToString(Newtonsoft.Json.Formatting.None));

                bool lamps = data.HasLampLayer;

                // Format and LampBrickCount are updated to match what is written, because this
                // same object becomes the cache entry later returned by Load.
                data.Format = lamps ? VersionLamps : VersionSight;
                data.LampBrickCount = lamps ? data.LampBricks.Length : 0;

                using (FileStream fs = File.Create(tmp))
                using (BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: true))
                {
                    bw.Write(Encoding.ASCII.GetBytes(Magic));
                    bw.Write(Encoding.ASCII.GetBytes(Kind));
                    // Both constants are ushort, so exactly two bytes are written, matching
                    // ReadUInt16.
                    bw.Write(lamps ? VersionLamps : VersionSight);
                    bw.Write(headJson.Length);
                    bw.Write(headJson);

                    // Sight must not be null, and its length must equal the product of Res for
                    // Load to accept the file.
                    bw.Write((long)data.Sight.Length);
                    WritePacked(fs, bw, data.Sight);
                    bw.Write(Fnv(data.Sight));

                    if (lamps)
                    {
                        int n = data.LampBricks.Length;

                        byte[] bytes = new byte[n * (long)(BrickBytes + 4)];

                        Buffer.BlockCopy(data.LampBricks, 0, bytes, 0, n * 4);
                        Buffer.BlockCopy(data.LampRgb, 0, bytes, n * 4, n * BrickBytes);

                        // The brick count goes first as an int; WritePacked then adds the length
                        // placeholder and data, and the checksum follows.
                        bw.Write(n);
                        WritePacked(fs, bw, bytes);
                        bw.Write(Fnv(bytes));
                    }

                    bw.Flush();

                    data.FileBytes = fs.Length;
                }

                // The old file is deleted first, because File.Move throws when the destination
                // already exists.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                File.Move(tmp, path);

                // Das Geschriebene gleich als gelesen merken
                FileInfo info = new FileInfo(path);

                lock (Sync)
                {
                    _cached = data;
                    _cachedPath = path;
                    _cachedStamp = info.LastWriteTimeUtc.Ticks;
                    _cachedLength = info.Length;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;

                // A leftover .tmp is removed on failure; any error while deleting it is ignored.
                try
                {
                    if (File.Exists(tmp))
                    {
                        File.Delete(tmp);
                    }
                }
                catch
                {
                    // Aufräumen: wird beim späteren Bau überschrieben
                }

                return false;
            }
        }

        // Gepackt schreiben: die Länge erst als Platzhalter, danach eingetragen.
        private static void WritePacked(Stream fs, BinaryWriter bw, byte[] bytes)
        {
            // An 8-byte zero placeholder is written and flushed so fs.Position is accurate before
            // the compressed data starts.
            long lengthAt = fs.Position;

            bw.Write(0L);
            bw.Flush();

            long dataAt = fs.Position;

            // Disposing the deflate stream writes its final block, so `end` covers all compressed
            // bytes; fs stays open.
            using (DeflateStream deflate = new DeflateStream(fs, CompressionLevel.Optimal, leaveOpen: true))
            {
                deflate.Write(bytes, 0, bytes.Length);
            }

            long end = fs.Position;

            // Goes back to fill in the real compressed length, then returns to the end for the
            // checksum.
            fs.Position = lengthAt;
            bw.Write(end - dataAt);
            bw.Flush();
            fs.Position = end;
        }

        // Zum Nachprüfen beim Öffnen (kommt die Datei wirklich komplett?)
        private static ulong Fnv(byte[] data)
        {
            // 64-bit FNV-1a: each byte is XORed in, then the hash is multiplied by the prime. An
            // empty array returns the starting value.
            ulong hash = 14695981039346656037UL;

            for (int i = 0; i < data.Length; i++)
            {
                hash ^= data[i];
                hash *= 1099511628211UL;
            }

            return hash;
        }

        /// <summary>
        /// Liest höchstens die angegebene Länge aus dem inneren Strom und schließt ihn nicht.
        /// </summary>
        private sealed class Window : Stream
        {
            private readonly Stream _inner;
            private long _left;

            internal Window(Stream inner, long length)
            {
                _inner = inner;
                _left = length;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }

            /// <summary>
            /// Never asks the inner stream for more than the bytes left. Once they are used up, it
            /// reports end of data whatever follows in the file.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (_left <= 0)
                {
                    return 0;
                }

                int n = _inner.Read(buffer, offset, (int)Math.Min(count, _left));
                _left -= n;
                return n;
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            /// <summary>
            /// Does nothing, so disposing the window never closes the file stream that Load keeps
            /// reading.
            /// </summary>
            protected override void Dispose(bool disposing) { }
        }
    }
}
