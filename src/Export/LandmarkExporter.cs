/*
 * Builds a JSON description of the active scene's landmarks and writes it to
 * island_landmarks.json. The landmarks are map segments with approximate bounds, campfires, spawn
 * points, fog origins and mountain progress points. Export asks each section generator for one
 * preformatted object string per entry and joins them with commas, so no trailing comma is left.
 * Seed and biome values are read from MapExporter's last stored state rather than computed here.
 * Vectors are formatted through N, and names, paths and titles go through Escape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LorviNex.Build;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace LorviNex.Export;

internal static class LandmarkExporter
{
    internal static string Export()
    {
        MapHandler handler = Singleton<MapHandler>.Instance;
        StringBuilder json = new StringBuilder();
        json.Append("{\n");
        json.Append("  \"format\": \"peaklandmarks/1\",\n");
        json.Append("  \"scene\": \"").Append(SceneManager.GetActiveScene().name).Append("\",\n");
        json.Append("  \"seed\": \"").Append(MapExporter.LastSeed).Append("\",\n");
        json.Append("  \"biomes\": \"").Append(MapExporter.LastBiomes).Append("\",\n");
        // If a section has no entries, string.Join returns an empty string, so the array holds
        // only whitespace and is still valid JSON.
        json.Append("  \"segments\": [\n").Append(string.Join(",\n", Segments(handler))).Append("\n  ],\n");
        json.Append("  \"campfires\": [\n").Append(string.Join(",\n", Campfires())).Append("\n  ],\n");
        json.Append("  \"spawnPoints\": [\n").Append(string.Join(",\n", SpawnPoints())).Append("\n  ],\n");
        json.Append("  \"fogOrigins\": [\n").Append(string.Join(",\n", FogOrigins())).Append("\n  ],\n");
        json.Append("  \"progressPoints\": [\n").Append(string.Join(",\n", ProgressPoints())).Append("\n  ]\n");
        json.Append("}\n");

        string dir = Plugin.ExportDirectory.Value;

        // An empty or whitespace setting falls back to DataPaths.Exports.
        if (string.IsNullOrWhiteSpace(dir)) dir = DataPaths.Exports;

        Directory.CreateDirectory(dir);

        string path = Path.Combine(dir, "island_landmarks.json");

        // The text is built before the call, so the lambda captures a finished string rather than
        // the builder.
        string jsonText = json.ToString();

        ExportWriter.Write(path, () => jsonText, new UTF8Encoding(false));

        Plugin.Log.LogInfo($"[Forge] Landmarken geschrieben → '{path}'");

        return path;
    }

    /// <summary>
    /// Each segment's written index is its array position, so skipping null entries leaves gaps in
    /// the indices.
    /// </summary>
    private static IEnumerable<string> Segments(MapHandler handler)
    {
        if (handler?.segments == null) yield break;

        for (int i = 0; i < handler.segments.Length; i++)
        {
            MapHandler.MapSegment seg = handler.segments[i];

            if (seg == null) continue;

            Bounds b = BoundsOf(seg.segmentParent);

            yield return
                "    {" +
                $"\"index\": {i}, \"biome\": \"{seg.biome}\", " +
                $"\"parent\": \"{Escape(seg.segmentParent != null ? seg.segmentParent.name : "")}\", " +
                $"\"boundsMin\": [{V(b.min)}], \"boundsMax\": [{V(b.max)}]" +
                "}";
        }
    }

    private static IEnumerable<string> Campfires()
    {
        // Inactive objects are included. The index written is the position in the list
        // MarkerOverrides.Sorted returns, not an identifier from the game.
        List<Campfire> fires = MarkerOverrides.Sorted(UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsInactive.Include, FindObjectsSortMode.None));

        for (int i = 0; i < fires.Count; i++)
        {
            yield return
                "    {" +
                $"\"index\": {i}, \"advanceToSegment\": \"{fires[i].advanceToSegment}\", " +
                $"\"path\": \"{Escape(MarkerOverrides.PathOf(fires[i].transform))}\", \"pos\": [{V(fires[i].transform.position)}]" +
                "}";
        }
    }

    private static IEnumerable<string> SpawnPoints()
    {
        List<SpawnPoint> spawns = MarkerOverrides.Sorted(UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None));

        for (int i = 0; i < spawns.Count; i++)
        {
            yield return
                "    {" +
                $"\"index\": {i}, \"path\": \"{Escape(MarkerOverrides.PathOf(spawns[i].transform))}\", " +
                $"\"pos\": [{V(spawns[i].transform.position)}]" +
                "}";
        }
    }

    private static IEnumerable<string> FogOrigins()
    {
        List<FogSphereOrigin> origins = MarkerOverrides.Sorted(UnityEngine.Object.FindObjectsByType<FogSphereOrigin>(FindObjectsInactive.Include, FindObjectsSortMode.None));

        for (int i = 0; i < origins.Count; i++)
        {
            yield return
                "    {" +
                $"\"index\": {i}, \"path\": \"{Escape(MarkerOverrides.PathOf(origins[i].transform))}\", " +
                $"\"pos\": [{V(origins[i].transform.position)}]" +
                "}";
        }
    }

    private static IEnumerable<string> ProgressPoints()
    {
        // Only the first handler found is used; if there is none, the section stays empty.
        MountainProgressHandler handler = UnityEngine.Object.FindFirstObjectByType<MountainProgressHandler>();

        if (handler?.progressPoints == null) yield break;

        for (int i = 0; i < handler.progressPoints.Length; i++)
        {
            MountainProgressHandler.ProgressPoint point = handler.progressPoints[i];

            // Skips null points and points without a transform. Unity's overloaded null comparison
            // also treats destroyed objects as null.
            if ((point != null ? point.transform : null) == null) continue;

            yield return
                "    {" +
                $"\"index\": {i}, \"title\": \"{Escape(point.title)}\", " +
                $"\"biome\": \"{point.biome}\", " +
                $"\"pos\": [{V(point.transform.position)}]" +
                "}";
        }
    }

    /// <summary>
    /// Returns default bounds for a missing root. A root with no mesh renderers gets a zero-size
    /// box at its position, so the caller always has numbers to write.
    /// </summary>
    private static Bounds BoundsOf(GameObject root)
    {
        if (root == null) return default;

        MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);

        if (renderers.Length == 0) return new Bounds(root.transform.position, Vector3.zero);

        Bounds bounds = renderers[0].bounds;

        // Renderer 0 always seeds the box. With 10000 renderers, step is 10000 / 4000 = 2 and
        // every second one is merged; below 8000 renderers the step is 1 and all are merged.
        int step = Mathf.Max(1, renderers.Length / 4000); // sampeln, nicht jeden Renderer prüfen — die Box muss nicht millimetergenau sein.

        for (int i = step; i < renderers.Length; i += step) bounds.Encapsulate(renderers[i].bounds);

        return bounds;
    }

    private static string V(Vector3 v) => $"{N(v.x)}, {N(v.y)}, {N(v.z)}";

    /// <summary>
    /// NaN and infinities become 0 because JSON has no literal for them. "0.##" keeps at most two
    /// decimals, so 3.14159 gives "3.14" and 5 gives "5". The invariant culture forces a dot as the
    /// separator.
    /// </summary>
    private static string N(float value) => (float.IsNaN(value) || float.IsInfinity(value) ? 0f : value).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added before quotes are not doubled again.
    /// </summary>
    private static string Escape(string value) => (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
}
