/*
 * Samples the ground as a regular height grid by casting rays straight down over a configured
 * area, then writes the result as a JSON file. Export runs one pass: it switches on every map
 * segment, samples each grid point with SampleColumn, restores the segments and hands Encode to
 * ExportWriter. Encode quantizes the heights to 16-bit values and stores them as Base64. In the
 * surface pass only, tall, narrow colliders under a PropSpawner are skipped, and the static
 * SpawnedCache and HitBuffer are reused across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace LorviNex.Export
{
    /// <summary>
    /// Liest den fertigen Boden als Höhenfeld aus: senkrecht von oben
    /// wird jede Stelle des Abtastbereichs auf Kollisionsgeometrie
    /// abgefragt.
    /// </summary>
    internal static class TerrainProbe
    {
        /// <summary>
        /// Basiskarte: der Grund vor der Bearbeitung.
        /// </summary>
        internal const string BaseFile = "island_base_heightfield.json";

        /// <summary>
        /// Endstand: dieselbe Abfrage nach der Bearbeitung.
        /// </summary>
        internal const string SurfaceFile = "island_heightfield.json";

        internal static string ExportBase()
        {
            // An aspect of 0 turns off the thin-prop filter, so the base map keeps the first hit
            // of every ray.
            return Export(BaseFile, aspect: 0f, "Basiskarte");
        }

        internal static string ExportSurface()
        {
            // Uses the configured aspect, so tall spawned props are looked through and the ground
            // beneath them is recorded.
            return Export(SurfaceFile, Plugin.ProbeSpikeAspect.Value, "Endstand");
        }

        private static string Export(string fileName, float aspect, string label)
        {
            float minX = Plugin.ProbeAreaMinX.Value;
            float maxX = Plugin.ProbeAreaMaxX.Value;
            float minZ = Plugin.ProbeAreaMinZ.Value;
            float maxZ = Plugin.ProbeAreaMaxZ.Value;
            // A step below 1 m is raised to 1, which keeps the grid size bounded.
            float step = Mathf.Max(1f, Plugin.ProbeAreaStep.Value);

            // Both edges are included, so a span of 0 to 100 with step 8 gives floor(12.5)+1 = 13
            // columns, the last one at 96 rather than at 100.
            int cols = Mathf.FloorToInt((maxX - minX) / step) + 1;
            int rows = Mathf.FloorToInt((maxZ - minZ) / step) + 1;
            if (cols < 2 || rows < 2) throw new InvalidOperationException("Abtastbereich zu klein.");

            // Only colliders on these two layers stop a ray.
            int mask = LayerMask.GetMask("Terrain", "Map");
            // Negative Werte gelten als aus.
            aspect = Mathf.Max(0f, aspect);
            // Starts with an empty cache, so PropSpawner lookups from an earlier export are not
            // reused.
            SpawnedCache.Clear();

            int skipped = 0;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // Einschalten, messen, zurücklegen — siehe ActivateAllSegments.
            var restore = ActivateAllSegments(out int spawnedCount);
            if (spawnedCount > 0)
            {
                // Without this sync, raycasts may not see the colliders of segments that were just
                // switched on.
                Physics.SyncTransforms();
                Plugin.Trace($"[Forge] Höhenfeld: {spawnedCount} Segmente für die Abtastung eingeschaltet.");
            }

            // The grid is stored row by row, with NaN marking a point where no ray hit counted.
            float[] heights = new float[rows * cols];
            float lowest = float.MaxValue, highest = float.MinValue;
            int hits = 0;

            for (int row = 0; row < rows; row++)
            {
                // Einmal je Zeile, nie je Abfrage.
                LorviNex.Build.NetKeepAlive.Pump(false);
                float z = minZ + row * step;
                for (int col = 0; col < cols; col++)
                {
                    // Each ray starts at y = 2500 and travels 12000 units, so ground between 2500
                    // and -9500 can be hit.
                    float height = SampleColumn(new Vector3(minX + col * step, 2500f, z), 12000f, mask, aspect, ref skipped);
                    if (!float.IsNaN(height))
                    {
                        hits++;
                        if (height < lowest) lowest = height;
                        if (height > highest) highest = height;
                    }
                    heights[row * cols + col] = height;
                }
            }

            // Segments are restored before the no-hit check, so their previous active state
            // returns even when the export then fails.
            foreach (var kv in restore)
            {
                if (kv.Key != null)
                {
                    kv.Key.SetActive(kv.Value);
                }
            }
            if (spawnedCount > 0) Physics.SyncTransforms();

            if (hits == 0)
                throw new InvalidOperationException("Kein einziger Treffer im Abtastbereich.");

            string directory = Plugin.ExportDirectory.Value;
            // An empty or blank configured directory falls back to the default export folder.
            if (string.IsNullOrWhiteSpace(directory)) directory = DataPaths.Exports;
            Directory.CreateDirectory(directory);

            string path = Path.Combine(directory, fileName);
            // The stage tag is taken from the file name, so any name other than BaseFile is
            // labelled "surface".
            string stage = (fileName == BaseFile) ? "base" : "surface";
            string scene = SceneManager.GetActiveScene().name;
            string seed = MapExporter.LastSeed;
            string biomes = MapExporter.LastBiomes;
            // Copies of the range are handed to the encoding delegate along with the other values.
            float lo = lowest;
            float hi = highest;

            ExportWriter.Write(
                path,
                () => Encode(heights, stage, scene, seed, biomes,
                             minX, minZ, step, cols, rows, lo, hi),
                new System.Text.UTF8Encoding(false));

            // Holes are grid points left as NaN.
            int holes = heights.Length - hits;
            stopwatch.Stop();
            Plugin.Log.LogInfo(
                $"[Forge] Höhenfeld ({label}): {cols} x {rows} Punkte ({step} m Raster), " +
                $"{hits} Treffer, {holes} Löcher, {skipped} Aufsetzer übersprungen, " +
                $"Höhe {lowest:0.#} bis {highest:0.#} m, " +
                $"{stopwatch.ElapsedMilliseconds} ms → '{path}'");
            return path;
        }

        /// <summary>
        /// Setzt alle Höhen auf 16-Bit-Ganzzahlen zwischen Minimum und
        /// Maximum; fehlende Werte werden als 0 geschrieben und zusätzlich
        /// in "noData" aufgeführt.
        /// </summary>
        private static string Encode(
            float[] heights, string stage, string scene, string seed, string biomes,
            float minX, float minZ, float step, int cols, int rows,
            float lowest, float highest)
        {
            var buffer = new ushort[heights.Length];
            // The span has a floor, so a perfectly flat field does not divide by zero, and every
            // value then encodes as 0.
            float span = Mathf.Max(0.001f, highest - lowest);

            var gaps = new System.Text.StringBuilder();
            int holes = 0;
            for (int i = 0; i < heights.Length; i++)
            {
                if (float.IsNaN(heights[i]))
                {
                    buffer[i] = 0;
                    holes++;
                    // The index list stops growing after about two million characters, while
                    // "holes" still counts every gap, so the list can be shorter than that count.
                    if (gaps.Length < 2000000)
                    {
                        if (gaps.Length > 0) gaps.Append(',');
                        gaps.Append(i);
                    }
                    continue;
                }
                // Maps the height range linearly onto 0 to 65535; with min 100 and max 300, a
                // height of 150 gives 50/200·65535 = 16383.75, which rounds to 16384.
                buffer[i] = (ushort)Mathf.Clamp(
                    Mathf.RoundToInt((heights[i] - lowest) / span * 65535f), 0, 65535);
            }

            // Niederwertiges Byte vorn.
            var raw = new byte[buffer.Length * 2];
            for (int i = 0; i < buffer.Length; i++)
            {
                // Writes the value 16384 (0x4000) as the bytes 0x00 followed by 0x40.
                raw[i * 2] = (byte)(buffer[i] & 0xFF);
                raw[i * 2 + 1] = (byte)(buffer[i] >> 8);
            }

            var json = new System.Text.StringBuilder();
            json.Append("{\n");
            json.Append("  \"format\": \"peakheightfield/1\",\n");
            json.Append("  \"stage\": \"").Append(stage).Append("\",\n");
            json.Append("  \"scene\": \"").Append(scene).Append("\",\n");
            json.Append("  \"seed\": \"").Append(seed).Append("\",\n");
            json.Append("  \"biomes\": \"").Append(biomes).Append("\",\n");
            json.Append("  \"origin\": [").Append(N(minX)).Append(", ").Append(N(minZ)).Append("],\n");
            json.Append("  \"step\": ").Append(N(step)).Append(",\n");
            json.Append("  \"size\": [").Append(cols).Append(", ").Append(rows).Append("],\n");
            json.Append("  \"min\": ").Append(N(lowest)).Append(",\n");
            json.Append("  \"max\": ").Append(N(highest)).Append(",\n");
            json.Append("  \"holes\": ").Append(holes).Append(",\n");
            json.Append("  \"noData\": [").Append(gaps).Append("],\n");
            // The quantized grid is embedded as a single Base64 string in row-major order, with
            // cols values in each row.
            json.Append("  \"heights\": \"")
                .Append(Convert.ToBase64String(raw)).Append("\"\n");
            json.Append("}\n");
            return json.ToString();
        }

        /// <summary>
        /// Fragt eine Säule von oben ab und liefert die Höhe des nächsten
        /// Treffers, der kein dünner Körper ist.
        /// </summary>
        private static float SampleColumn(Vector3 from, float length, int mask, float aspect, ref int skipped)
        {
            // Trigger colliders are ignored, and at most 64 hits fit in the shared buffer.
            int tally = Physics.RaycastNonAlloc(from, Vector3.down, HitBuffer, length, mask, QueryTriggerInteraction.Ignore);
            if (tally == 0) return float.NaN;

            // Sorting by distance puts the highest surface first, because every ray points
            // straight down.
            Array.Sort(HitBuffer, 0, tally, ByDistance);
            for (int i = 0; i < tally; i++)
            {
                var hit = HitBuffer[i];
                if (hit.collider == null) continue;
                // A skipped prop lets the ray continue to the next collider underneath.
                if (aspect > 0f && IsThinProp(hit.collider, aspect))
                {
                    skipped++;
                    continue;
                }
                return hit.point.y;
            }

            // Every hit was filtered out, so the point counts as a hole.
            return float.NaN;
        }

        /// <summary>
        /// Ein hoher, schmaler Körper, der von einem PropSpawner stammt.
        /// </summary>
        private static bool IsThinProp(Collider collider, float aspect)
        {
            var bounds = collider.bounds;
            float width = Mathf.Max(bounds.size.x, bounds.size.z);
            // Degenerate footprints never count as thin props.
            if (width <= 0.01f) return false;
            // The body must be at least aspect times as tall as it is wide; with aspect 3 and a
            // width of 2, it needs a height of at least 6.
            if (bounds.size.y < width * aspect) return false;
            return IsSpawned(collider.transform);
        }

        private static bool IsSpawned(Transform transform)
        {
            // Walks up the hierarchy from the hit collider and stops at the first cached answer or
            // the first PropSpawner it finds.
            for (var t = transform; t != null; t = t.parent)
            {
                if (SpawnedCache.TryGetValue(t, out bool known)) return known;
                if (t.GetComponent<PropSpawner>() != null)
                {
                    // Only the starting transform is cached, not the ancestors that were walked.
                    SpawnedCache[transform] = true;
                    return true;
                }
            }
            SpawnedCache[transform] = false;
            return false;
        }

        /// <summary>
        /// Schaltet alle Kartensegmente ein und liefert ihren vorherigen
        /// Zustand zurück, damit er nach der Abtastung wiederhergestellt
        /// werden kann.
        /// </summary>
        private static Dictionary<GameObject, bool> ActivateAllSegments(out int changed)
        {
            var previous = new Dictionary<GameObject, bool>();
            int activated = 0;

            void Take(MapHandler.MapSegment[] list)
            {
                if (list == null) return;
                foreach (var segment in list)
                {
                    var parent = segment?.segmentParent;
                    // A parent object that appears in both lists, or twice in one list, is
                    // recorded only once, so its first-seen state is what gets restored.
                    if (parent == null || previous.ContainsKey(parent)) continue;
                    previous[parent] = parent.activeSelf;
                    // Segments that were already active are still recorded but are not counted as
                    // switched on.
                    if (parent.activeSelf) continue;

                    parent.SetActive(true);
                    activated++;
                }
            }

            changed = 0;
            var handler = Singleton<MapHandler>.Instance;
            // Without a MapHandler nothing is switched on, and the empty map makes the restore
            // loop do nothing.
            if (handler == null) return previous;

            Take(handler.segments);
            Take(handler.variantSegments);
            changed = activated;
            return previous;
        }

        private static string N(float value)
        {
            // Invariant culture keeps a dot as the decimal separator in the JSON; for example,
            // 12.34567 becomes "12.346".
            return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps a hit transform to whether a PropSpawner sits on it or on one of its ancestors.
        /// </summary>
        private static readonly Dictionary<Transform, bool> SpawnedCache = new Dictionary<Transform, bool>();

        /// <summary>
        /// A shared buffer for the rays, so each sample allocates no new array.
        /// </summary>
        private static readonly RaycastHit[] HitBuffer = new RaycastHit[64];

        /// <summary>
        /// Orders hits by ascending distance from the ray origin.
        /// </summary>
        private static readonly IComparer<RaycastHit> ByDistance =
            Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));
    }
}
