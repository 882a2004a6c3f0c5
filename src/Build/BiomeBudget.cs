using System.Collections.Generic;
using System.IO;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Online;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Build
{
    /// <summary>
    /// Was ein Biom kosten darf, je Kastengröße: GameObjects, gestreute Objekte, vernetzte Objekte
    /// (Photon-Ansichten) und die Paketgröße. Gemessen wird am gebauten Inhalt, ohne Bau nach den
    /// Angaben der Karte; dazu Bau- und Einschaltzeit für die Expedition, die Biome im Nebel
    /// nachlädt.
    /// </summary>
    internal static class BiomeBudget
    {
        internal sealed class Limits
        {
            internal long GameObjects, Scattered, NetWarn, NetHard, PackedBytes;
        }

        internal sealed class Usage
        {
            internal string Size;
            internal Limits Limit;
            internal long GameObjects, Scattered, Net, PackedBytes;
            /// <summary>Background build time in seconds: measured for this map when known, else estimated.</summary>
            internal double BuildSeconds;
            /// <summary>The part of it spent on the main thread (scatter and placement work).</summary>
            internal double WorkSeconds;
            /// <summary>Estimated time to switch the finished biome on in the fog.</summary>
            internal double ActivateMs;
            /// <summary>True when counted on the built level, false when estimated from the map.</summary>
            internal bool Built;
        }

        /// <summary>The limits of a box size; null for an unknown one.</summary>
        internal static Limits LimitsFor(string size)
        {
            switch ((size ?? "").Trim().ToUpperInvariant())
            {
                case "S": return new Limits { GameObjects = 25_000, Scattered = 4_000, NetWarn = 40, NetHard = 80, PackedBytes = 24L << 20 };
                case "M": return new Limits { GameObjects = 45_000, Scattered = 8_000, NetWarn = 60, NetHard = 120, PackedBytes = 40L << 20 };
                case "L": return new Limits { GameObjects = 70_000, Scattered = 14_000, NetWarn = 90, NetHard = 180, PackedBytes = 64L << 20 };
                case "XL": return new Limits { GameObjects = 110_000, Scattered = 24_000, NetWarn = 130, NetHard = 260, PackedBytes = 96L << 20 };
                case "XXL": return new Limits { GameObjects = 160_000, Scattered = 36_000, NetWarn = 180, NetHard = 360, PackedBytes = 128L << 20 };
                default: return null;
            }
        }

        internal static Usage Measure(PeakMap map, string mapDir)
        {
            var u = new Usage { Size = map?.Biome?.Size, Limit = LimitsFor(map?.Biome?.Size) };
            if (map == null) return u;
            MapHandler handler = Singleton<MapHandler>.Instance;
            Transform root = handler != null ? MapBuilder.FindRoot(handler) : null;
            if (root != null && ReferenceEquals(map, RuntimeGenerator.ActiveMap ?? EditorSession.Map))
            {
                u.Built = true;
                u.GameObjects = root.GetComponentsInChildren<Transform>(true).Length;
                u.Net = root.GetComponentsInChildren<PhotonView>(true).Length;
                foreach (PropSpawner sp in root.GetComponentsInChildren<PropSpawner>(true))
                    u.Scattered += sp.transform.childCount;
            }
            else
            {
                // Without a build: a few objects per placed piece, and each scattered piece.
                foreach (ScatterSpec s in map.Scatters ?? new List<ScatterSpec>()) u.Scattered += s != null ? System.Math.Max(0, s.Count) : 0;
                u.GameObjects = (map.Terrain?.Count ?? 0) * 2 + (map.Rocks?.Count ?? 0) * 8 + (map.Props?.Count ?? 0) * 6
                                + (map.Hazards?.Count ?? 0) * 10 + u.Scattered * 5;
                foreach (PropSpec p in map.Props ?? new List<PropSpec>())
                    if (p?.Loot != null) u.Net++;
            }
            u.PackedBytes = PackedBytes(mapDir);
            double measured = LoadTimes.TotalMs(LoadTimes.KeyOf(map));
            u.WorkSeconds = (u.Scattered * 1.5 + u.GameObjects * 0.02) / 1000.0;
            u.BuildSeconds = measured > 0 ? measured / 1000.0 : 0.5 + u.WorkSeconds * 4.0;
            u.ActivateMs = u.GameObjects * 0.004 + u.Net * 0.5;
            return u;
        }

        /// <summary>The bytes of the map as saved: every file in its folder but caches and trash.</summary>
        private static long PackedBytes(string mapDir)
        {
            if (string.IsNullOrEmpty(mapDir) || !Directory.Exists(mapDir)) return 0;
            long sum = 0;
            foreach (string f in Directory.GetFiles(mapDir, "*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(mapDir.Length).Replace('\\', '/');
                if (rel.Contains("/_")) continue;
                try { sum += new FileInfo(f).Length; } catch { }
            }
            return sum;
        }

        /// <summary>Over a hard limit is an error, over a warning limit a warning.</summary>
        internal static List<BiomeCheck.Finding> Findings(Usage u)
        {
            var list = new List<BiomeCheck.Finding>();
            if (u?.Limit == null) return list;
            void Over(BiomeCheck.Level level, string de, string en) =>
                list.Add(new BiomeCheck.Finding { Level = level, De = de, En = en });
            Limits l = u.Limit;
            if (u.GameObjects > l.GameObjects)
                Over(BiomeCheck.Level.Warn, $"{u.GameObjects:N0} GameObjects – mehr als {l.GameObjects:N0} für {u.Size}.",
                    $"{u.GameObjects:N0} GameObjects – more than {l.GameObjects:N0} for {u.Size}.");
            if (u.Scattered > l.Scattered)
                Over(BiomeCheck.Level.Warn, $"{u.Scattered:N0} gestreute Objekte – mehr als {l.Scattered:N0} für {u.Size}.",
                    $"{u.Scattered:N0} scattered objects – more than {l.Scattered:N0} for {u.Size}.");
            if (u.Net > l.NetHard)
                Over(BiomeCheck.Level.Error, $"{u.Net:N0} vernetzte Objekte – höchstens {l.NetHard:N0}.",
                    $"{u.Net:N0} networked objects – at most {l.NetHard:N0}.");
            else if (u.Net > l.NetWarn)
                Over(BiomeCheck.Level.Warn, $"{u.Net:N0} vernetzte Objekte – ab {l.NetWarn:N0} wird es eng.",
                    $"{u.Net:N0} networked objects – tight from {l.NetWarn:N0}.");
            if (u.PackedBytes > l.PackedBytes)
                Over(BiomeCheck.Level.Error, $"Paket {ByteText.Size(u.PackedBytes)} – höchstens {ByteText.Size(l.PackedBytes)}.",
                    $"Package {ByteText.Size(u.PackedBytes)} – at most {ByteText.Size(l.PackedBytes)}.");
            if (!u.Built)
                Over(BiomeCheck.Level.Info, "Geschätzt aus der Karte – genau gezählt wird am gebauten Biom.",
                    "Estimated from the map – counted exactly on the built biome.");
            return list;
        }
    }
}
