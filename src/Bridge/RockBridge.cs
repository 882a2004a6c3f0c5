/*
 * Implements the debug.rock bridge command, which reports on every built rock mass that is not
 * terrain. For each mass it gives activity, block count, transform, renderer and collider counts,
 * world bounds, build statistics from RockBuilder.LastStats and, optionally, mesh topology. Check
 * gathers everything that needs Unity objects on the calling thread and copies vertex and triangle
 * arrays into plain lists. It then hands the rows to an unawaited task, which runs Topology on the
 * copies and completes or fails the job. Topology welds corners by exact float bits, counts open,
 * non-manifold and flipped edges, and finds connected parts with union-find; Corner and EdgeKeys
 * supply its dictionary hashing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using UnityEngine;
using static LorviNex.Bridge.BridgeV;
using Object = UnityEngine.Object;

namespace LorviNex.Bridge;

internal static class RockBridge
{
    // -------- debug.rock: alle gebauten Felsmassen – Render/Collider/Topologie --------

    [BridgeMethod("debug.rock")]
    static void Check(JObject p, EditorBridge.Job job)
    {
        // p may be null, in which case no id filter applies and topology defaults to true.
        string wanted = p?.Value<string>("id");
        // topology true(Default) = Dreiecksmesh-Analyse + Build-Stats;
        // topology false = nur Render/Collider/Bounds/Stats, ohne Mesh-Mitnahme.
        bool topology = p?.Value<bool?>("topology") ?? true;
        // Render/Collider liegen auf dem Main Thread -> hier snapshotten (Meshes + Build-Stats je Masse),
        // die Analyse läuft außerhalb.
        var rows = new List<(JObject, List<(Vector3[] v, int[] t)>)>();
        // Inactive objects are included because FindObjectsOfType is called with true. Ordinal
        // sorting by name keeps the order of rocks in the reply stable between calls.
        foreach (var c in Object.FindObjectsOfType<RockMeshCleanup>(true).Where(o => !RockSurface.IsTerrain(o.Id))
                                .OrderBy(o => o.name, StringComparer.Ordinal))
        {
            // The id is the object name without the "LorviNex_Rock_" prefix; names without
            // that prefix are used unchanged.
            string id = c.name.StartsWith("LorviNex_Rock_", StringComparison.Ordinal)
                ? c.name.Substring("LorviNex_Rock_".Length) : c.name;
            // The id filter ignores case, so wanted "north" matches an object named
            // LorviNex_Rock_North.
            if (!string.IsNullOrEmpty(wanted) && !string.Equals(id, wanted, StringComparison.OrdinalIgnoreCase)) continue;
            var row = new JObject { ["id"] = id, ["active"] = c.gameObject.activeInHierarchy };
            // Only meshes named ForgeRock count as blocks, and only these are copied for the
            // topology analysis.
            var meshes = c.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh)
                          .Where(m => m != null && m.name == "ForgeRock").ToList();
            row["blocks"] = meshes.Count;
            var t = c.transform;
            row["pos"] = new JArray(Math.Round(t.position.x, 2), Math.Round(t.position.y, 2), Math.Round(t.position.z, 2));
            row["scale"] = new JArray(Math.Round(t.lossyScale.x, 3), Math.Round(t.lossyScale.y, 3), Math.Round(t.lossyScale.z, 3));
            var renderers = c.GetComponentsInChildren<Renderer>(true);
            var cols = c.GetComponentsInChildren<Collider>(true);
            // Counts read enabled-and-active over total; "3/4" means one of four renderers is
            // disabled or sits on an inactive object.
            row["renderers"] = $"{renderers.Count(r => r.enabled && r.gameObject.activeInHierarchy)}/{renderers.Length}";
            row["colliders"] = $"{cols.Count(c => c.enabled && c.gameObject.activeInHierarchy)}/{cols.Length}";
            // Render/Layer-Detail nur auf Anfrage (detail=true).
            if (p != null && p.Value<bool?>("detail") == true)
            {
                row["forceOff"] = renderers.Count(r => r.forceRenderingOff);
                row["visible"] = renderers.Count(r => r.isVisible);
                row["materials"] = string.Join(",", renderers.Select(r => r.sharedMaterial != null ? r.sharedMaterial.name : "null").Distinct());
                row["meshColliders"] = string.Join(",", cols.OfType<MeshCollider>().Select(c => c.sharedMesh == null ? "null" : c.sharedMesh.vertexCount.ToString()));
                row["layers"] = string.Join(",", c.GetComponentsInChildren<Transform>(true).Select(t => LayerMask.LayerToName(t.gameObject.layer)).Distinct());
                row["scene"] = c.gameObject.scene.name;
                row["parent"] = t.parent != null ? t.parent.name : "-";
                // childLocal0 and meshBounds0 describe only the first renderer found.
                row["childLocal0"] = renderers.Length > 0 ? renderers[0].transform.localPosition.ToString() : "-";
                row["meshBounds0"] = renderers.Length > 0 ? renderers[0].GetComponent<MeshFilter>()?.sharedMesh?.bounds.ToString() ?? "-" : "-";
            }
            // Welt-AABB der Render-Masse (min xyz / max xyz) – Pfeiler-Richtung und Lücken direkt prüfbar.
            if (renderers.Length > 0)
            {
                // The union box starts from the first renderer's bounds and grows to include every
                // renderer, disabled or inactive ones too; values are rounded to one decimal.
                var bds = renderers[0].bounds;
                foreach (var r in renderers) bds.Encapsulate(r.bounds);
                row["boundsMin"] = new JArray(Math.Round(bds.min.x, 1), Math.Round(bds.min.y, 1), Math.Round(bds.min.z, 1));
                row["boundsMax"] = new JArray(Math.Round(bds.max.x, 1), Math.Round(bds.max.y, 1), Math.Round(bds.max.z, 1));
            }
            // Build stats exist only for ids that RockBuilder recorded, so build is omitted for
            // any other id.
            if (RockBuilder.LastStats.TryGetValue(id, out var st))
                row["build"] = new JObject { ["cells"] = new JArray(st.Cells.x, st.Cells.y, st.Cells.z), ["cell"] = st.Cell,
                    ["thinRemoved"] = st.ThinRemoved, ["roughClosed"] = st.RoughClosed,
                    ["normalsFixed"] = st.NormalsFixed, ["wrongBefore"] = st.WrongBefore, ["ms"] = st.Ms };
            // mesh.vertices and mesh.triangles return array copies, so the background analysis
            // works without the Mesh objects. With topology false, null is stored and Topology is
            // skipped for that row.
            rows.Add((row, topology
                ? meshes.Select(mesh => (mesh.vertices, mesh.triangles)).ToList()
                : null));
        }
        // An empty result is an error only when a specific id was requested; without a filter an
        // empty rocks array is returned.
        if (rows.Count == 0 && !string.IsNullOrEmpty(wanted))
            throw new ArgumentException($"Keine gebaute Felsmasse '{wanted}'.");
        // The task is not awaited, so Check returns at once and the job is completed or failed
        // later from the worker thread.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var arr = new JArray();
                foreach (var (row, meshes) in rows)
                {
                    if (meshes != null) Topology(meshes, row);
                    arr.Add(row);
                }
                // ms measures only the analysis inside the task, not the snapshot taken above.
                job.Complete(new JObject { ["rocks"] = arr, ["ms"] = sw.ElapsedMilliseconds });
            }
            catch (Exception ex) { job.Fail("debug.rock: " + ex.Message); }
        });
    }

    // Triangle-Welding (exakte Ecken) + Kantenzählung: Kante 1x = offen, >2x = trennende Splitter-Flächen.
    // Außerdem Zusammenhangskomponenten: kleine Stückchen (< 12 Dreiecke) zählen als Splitter.
    // "splinters" zählt sie, "splinterTris" wie viele Dreiecke sie halten.
    private readonly struct Corner : IEquatable<Corner>
    {
        /// <summary>
        /// Corners keep the raw bit patterns of x, y and z. Two corners are equal only when all
        /// three floats are bitwise identical, so 0 and -0, or values that differ in the last bit,
        /// stay distinct.
        /// </summary>
        readonly int _x, _y, _z;
        internal Corner(Vector3 v) { _x = BitConverter.SingleToInt32Bits(v.x); _y = BitConverter.SingleToInt32Bits(v.y); _z = BitConverter.SingleToInt32Bits(v.z); }
        public bool Equals(Corner o) => _x == o._x && _y == o._y && _z == o._z;
        public override bool Equals(object obj) => obj is Corner c && Equals(c);
        /// <summary>
        /// Mixes the three bit patterns with multiply and xor steps, then folds the 64-bit result
        /// down to 32 bits.
        /// </summary>
        public override int GetHashCode() { ulong h = (((uint)_x * 0x9E3779B97F4A7C15UL ^ (uint)_y) * 0xC2B2AE3D27D4EB4FUL ^ (uint)_z) * 0x165667B19E3779F9UL; return (int)(h ^ (h >> 32)); }
    }

    /// <summary>
    /// Supplies a multiply-and-fold hash for the packed edge keys in place of the default long
    /// hash.
    /// </summary>
    private sealed class EdgeKeys : IEqualityComparer<long>
    {
        internal static readonly EdgeKeys Instance = new();
        public bool Equals(long a, long b) => a == b;
        public int GetHashCode(long k) { unchecked { ulong h = (ulong)k * 0x9E3779B97F4A7C15UL; return (int)(h ^ (h >> 31)); } }
    }

    private static void Topology(List<(Vector3[] v, int[] t)> meshes, JObject row)
    {
        // Packs a directed edge with a in the high 32 bits and b in the low 32 bits. Key(1, 2) is
        // 0x0000000100000002, distinct from Key(2, 1), so both directions are stored separately.
        static long Key(int a, int b) => ((long)a << 32) | (uint)b;
        var weld = new Dictionary<Corner, int>();
        var tri = new List<int>();
        foreach (var (verts, tris) in meshes)
        {
            // map turns each mesh's local indices into global welded indices, so a corner shared
            // between blocks of one rock becomes a single vertex.
            var map = new int[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                var c = new Corner(verts[i]);
                // A new corner gets the current dictionary count as its index, which keeps welded
                // indices dense from 0.
                if (!weld.TryGetValue(c, out int idx)) { idx = weld.Count; weld[c] = idx; }
                map[i] = idx;
            }
            foreach (int i in tris) tri.Add(map[i]);
        }
        var edges = new Dictionary<long, int>(tri.Count, EdgeKeys.Instance);
        // The condition i + 2 < tri.Count ignores a trailing incomplete triangle. Each triangle
        // adds its three directed edges a→b, b→c and c→a.
        for (int i = 0; i + 2 < tri.Count; i += 3)
            for (int e = 0; e < 3; e++)
            {
                long k = Key(tri[i + e], tri[i + (e + 1) % 3]);
                edges.TryGetValue(k, out int c); edges[k] = c + 1;
            }
        int open = 0, nonmanifold = 0, flipped = 0;
        // Each undirected edge is judged once by adding both directions, and a pair seen both ways
        // is counted only from the side with a < b. A total of 1 is open, above 2 is non-manifold,
        // and unequal direction counts are flipped. For example, 4→7 twice and 7→4 never gives
        // total 2, which is not non-manifold but is flipped.
        foreach (var (k, c) in edges)
        {
            int a = (int)(k >> 32), b = (int)(k & 0xffffffffL);
            edges.TryGetValue(Key(b, a), out int rev);
            if (rev > 0 && a > b) continue;          // ungerichtete Kante zählen
            int total = c + rev;
            if (total == 1) open++;
            else { if (total > 2) nonmanifold++; if (c != rev) flipped++; }
        }
        // Zusammenhangskomponenten über Kanten (Union-Find über Eckindizes)
        var parent = new int[weld.Count];
        // Path halving points each visited node at its grandparent, which keeps later lookups
        // short.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        for (int i = 0; i < parent.Length; i++) parent[i] = i;
        // Every corner of a triangle is joined to the root of its first corner, so triangles
        // sharing even one welded corner land in the same part.
        for (int i = 0; i + 2 < tri.Count; i += 3)
        {
            int r0 = Find(tri[i]);
            for (int e = 1; e < 3; e++) { int r1 = Find(tri[i + e]); if (r1 != r0) parent[r1] = r0; }
        }
        var parts = new Dictionary<int, int>();
        // Part sizes are counted in triangles, keyed by the root of each triangle's first corner;
        // welded vertices used by no triangle never appear here.
        for (int i = 0; i + 2 < tri.Count; i += 3) { int r = Find(tri[i]); parts.TryGetValue(r, out int pc); parts[r] = pc + 1; }
        row["vertices"] = weld.Count;
        row["triangles"] = tri.Count / 3;
        row["open"] = open; row["nonManifold"] = nonmanifold; row["flipped"] = flipped;
        row["parts"] = parts.Count;
        // A part with fewer than 12 triangles is a splinter. For example, part sizes 500, 3 and 11
        // give parts 3, splinters 2 and splinterTris 14.
        row["splinters"] = parts.Values.Count(c => c < 12);
        row["splinterTris"] = parts.Values.Where(c => c < 12).Sum();
    }
}
