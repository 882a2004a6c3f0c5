/*
 * Caches planet height measurements on disk under a key meant to change whenever the measured
 * fields or the colliders near them change. Key hashes any number of string parts, and
 * FieldsSignature and GeometrySignature turn the current fields and nearby colliders into such
 * strings. TryLoad and Save read and write a plain header followed by a deflate-compressed body of
 * value bytes and delta-coded indices, and Save trims the local folder afterwards. TryLoad returns
 * false on any mismatch or read error so the caller measures again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Zwischenspeicher für die Höhenmessung der Planeten-Ovale (<see cref="ForgeEffectZone"/>).
    /// Der Schlüssel enthält je Oval Ort/Drehung/Grösse/Radius und die Form der Wirkung
    /// sowie die Kollider-Geometrie darum; die Datei hält Werte und Indizes (als Deltas),
    /// Deflate-komprimiert.
    /// </summary>
    internal static class PlanetMeasureCache
    {
        // ---------- Schlüssel ----------
        internal static string Key(params string[] parts)
        {
            // SHA-256 over the parts joined with newlines, written as 64 lowercase hex characters.
            using (var sha = SHA256.Create())
            {
                var b = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", parts)));
                var sb = new StringBuilder(64);
                foreach (var v in b) sb.Append(v.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Kennung des eigenen Builds (ModuleVersionId des Assemblies).</summary>
        internal static string ModBuild => typeof(PlanetMeasureCache).Assembly.ManifestModule.ModuleVersionId.ToString("N");

        /// <summary>Eigener Cache-Ordner für Planeten-Messungen.</summary>
        internal static string LocalDir => Path.Combine(DataPaths.Cache, "planet");

        // ---------- Geometrie der Ovale ----------
        internal static string FieldsSignature()
        {
            // A single builder is reused for each field via Clear, and each field becomes one
            // line.
            var sb = new StringBuilder();
            var lines = new List<string>();
            foreach (var kv in ForgeEffectZone.PlanetFields())
            {
                var z = kv.Key;
                if (z == null) continue;
                sb.Clear();
                var t = z.transform;
                // Position and size are rounded to 2 decimals and rotation to 3, in invariant
                // culture, so the locale and float noise below that precision do not change the
                // key.
                sb.Append(Fmt(t.position)).Append(Fmt(t.rotation)).Append(Fmt(z.Bounds.size))
                  .Append('r').Append(kv.Value.ToString("F2", CultureInfo.InvariantCulture));
                if (z.Sphere) sb.Append('s');
                // Form der Wirkung gehört mit in den Schlüssel.
                if (z.Effects != null)
                    foreach (var f in z.Effects)
                    {
                        // Only planet effects count. Null values append nothing between the
                        // separators, while Dir and Center use round-trip formatting and are
                        // therefore exact.
                        if (f == null || f.Kind != "planet") continue;
                        sb.Append('[')
                          .Append(f.Radius?.ToString("F2", CultureInfo.InvariantCulture)).Append('|')
                          .Append(f.Edge?.ToString("F2", CultureInfo.InvariantCulture)).Append('|')
                          .Append(f.Walk?.ToString())
                          .Append('|').Append(f.Amount.ToString("F3", CultureInfo.InvariantCulture))
                          .Append('|').Append(f.Dir != null ? string.Join(",", Array.ConvertAll(f.Dir, x => x.ToString("R", CultureInfo.InvariantCulture))) : "")
                          .Append('|').Append(f.Center != null ? string.Join(",", Array.ConvertAll(f.Center, x => x.ToString("R", CultureInfo.InvariantCulture))) : "")
                          .Append(']');
                    }
                lines.Add(sb.ToString());
            }
            // Sorting makes the result independent of the order in which PlanetFields yields the
            // fields.
            lines.Sort(StringComparer.Ordinal);
            return string.Join(";", lines);
        }

        /// <summary>Kollider-Geometrie um die Ovale (ohne Trigger): Anzahl, Summe und Xor der Hashes (reihenfolgeunabhängig), nach Physik-Sync.</summary>
        internal static string GeometrySignature(int mask)
        {
            // Pushes pending transform changes to physics so that OverlapSphere sees current
            // positions.
            Physics.SyncTransforms();
            var seen = new HashSet<Collider>();
            ulong sum = 0, xor = 0;
            int n = 0;
            foreach (var kv in ForgeEffectZone.PlanetFields())
            {
                if (kv.Key == null) continue;
                // Oval + Rand: ein geänderter Kollider verändert das Feld – in den Schlüssel mitnehmen.
                var r = kv.Value * 3f + 30f;
                // The search radius is three times the field radius plus 30; for example, a radius
                // of 10 gives 60.
                foreach (var c in Physics.OverlapSphere(kv.Key.transform.position, r, mask, QueryTriggerInteraction.Ignore))
                {
                    // seen makes sure a collider near several fields is counted only once.
                    if (c == null || !seen.Add(c)) continue;
                    var h = ScatterCache.ColliderHash(c);
                    sum += h;
                    // Sum and xor do not depend on the order of the colliders, and ulong
                    // arithmetic wraps in the default unchecked context. Each hash is multiplied
                    // by a fixed constant before the xor.
                    xor ^= h * 11400714819323198485UL;
                    n++;
                }
            }
            // The format is count:sum:xor, with sum and xor each written as 16 hex digits.
            return n.ToString(CultureInfo.InvariantCulture) + ":" + sum.ToString("x16") + ":" + xor.ToString("x16");
        }

        // ---------- Datei-IO ----------
        internal static bool TryLoad(string path, string key, long total, out int[] index, out byte[] value)
        {
            index = null;
            value = null;
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                using (var fs = File.OpenRead(path))
                using (var r = new BinaryReader(fs, Encoding.UTF8))
                {
                    // The header holds the magic, version, length-prefixed key, total and count.
                    // Any mismatch marks the file as stale and returns false.
                    if (r.ReadUInt32() != Magic || r.ReadInt32() != Version) return false;
                    if (r.ReadString() != key) return false;
                    if (r.ReadInt64() != total) return false;
                    int n = r.ReadInt32();
                    // n is the number of stored points and cannot be negative or exceed total.
                    if (n < 0 || n > total) return false;
                    using (var z = new DeflateStream(fs, CompressionMode.Decompress))
                    using (var r2 = new BinaryReader(z))
                    {
                        index = new int[n];
                        // The body order must match Save, with n value bytes first and then n
                        // index deltas. A short read returns false.
                        value = r2.ReadBytes(n);
                        if (value.Length != n) return false;
                        long prev = -1;
                        for (int i = 0; i < n; i++)
                        {
                            // Indices are rebuilt by summing deltas from -1, so deltas 1, 1, 3
                            // give 0, 1, 4. Each index must lie in 0..total-1.
                            prev += r2.ReadInt32();
                            if (prev < 0 || prev >= total) return false;
                            index[i] = (int)prev;
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // A read error is logged and both outputs are reset, so the caller measures again.
                Plugin.Log.LogWarning("[Forge] Planeten-Messung: Datei '" + Path.GetFileName(path) + "' nicht lesbar – wird neu gemessen (" + e.Message + ").");
                index = null; value = null;
                return false;
            }
        }

        internal static void Save(string path, string key, long total, IList<int> index, IList<byte> value)
        {
            // Null lists or lists with different counts write nothing.
            if (string.IsNullOrEmpty(path) || index == null || value == null || index.Count != value.Count) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The data is written to a .tmp file next to the target and moved into place only
                // once it is complete.
                var tmp = path + ".tmp";
                using (var fs = File.Create(tmp))
                {
                    // leaveOpen keeps fs open for the deflate stream that follows the uncompressed
                    // header.
                    using (var w = new BinaryWriter(fs, Encoding.UTF8, true)) { w.Write(Magic); w.Write(Version); w.Write(key); w.Write(total); w.Write(index.Count); }
                    using (var z = new DeflateStream(fs, CompressionLevel.Fastest, true))
                    using (var w2 = new BinaryWriter(z))
                    {
                        for (int i = 0; i < value.Count; i++) w2.Write(value[i]);
                        long prev = -1;
                        // Uses delta coding from -1, as TryLoad expects, and each delta is cast to
                        // int.
                        for (int i = 0; i < index.Count; i++) { w2.Write((int)(index[i] - prev)); prev = index[i]; }
                    }
                }
                // File.Move throws when the target already exists, which is why the old file is
                // deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                // Eigener Ordner nach jedem Schreiben auf 24 Dateien kürzen.
                if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(LocalDir), StringComparison.OrdinalIgnoreCase))
                    PruneLocal();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Forge] Planeten-Messung: '" + Path.GetFileName(path) + "' nicht gespeichert – " + e.Message);
            }
        }

        private static void PruneLocal()
        {
            try
            {
                // Keeps the KeepLocal newest .pmfc files by last write time and deletes the rest.
                // A failure is only logged.
                var files = new DirectoryInfo(LocalDir).GetFiles("*.pmfc");
                if (files.Length <= KeepLocal) return;
                Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                for (int i = KeepLocal; i < files.Length; i++) files[i].Delete();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Forge] Planeten-Messung: alte Dateien nicht aufgeräumt – " + e.Message);
            }
        }

        // ---------- intern ----------
        private static string Fmt(Vector3 v) => F(v.x, "F2") + "," + F(v.y, "F2") + "," + F(v.z, "F2") + ";";
        private static string Fmt(Quaternion q) => F(q.x, "F3") + "," + F(q.y, "F3") + "," + F(q.z, "F3") + "," + F(q.w, "F3") + ";";
        private static string F(float v, string format) => v.ToString(format, CultureInfo.InvariantCulture);

        /// <summary>
        /// Magic and Version are written first and checked by TryLoad. Raising Version makes every
        /// older file fail to load, so it is measured again.
        /// </summary>
        private const uint Magic = 0x43504D50u; // 'PMPC'
        private const int Version = 1;
        /// <summary>
        /// The maximum number of files that PruneLocal keeps in LocalDir.
        /// </summary>
        private const int KeepLocal = 24;
    }
}
