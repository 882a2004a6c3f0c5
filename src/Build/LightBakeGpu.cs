using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Das Backen der eigenen Spielfläche: je Voxel die Himmelssicht (Anteil der Strahlen einer
    /// Halbkugel nach oben, die nichts treffen) und das Licht der Lampen (BakedVolumeLight) in
    /// 8³-Ziegeln. Backend, Abschnitte, Strahlen je Stufe und Dispatch-Größe plant
    /// <see cref="LightBakeCompute"/>; der Absturz-Merker steht, solange ein Abschnitt läuft. Die
    /// Strahlen laufen als Stapel (RaycastCommand) über die Kollider der Szene, je Dispatch
    /// höchstens so viele Voxel, wie der Plan erlaubt, in Zeitscheiben.
    /// </summary>
    internal static class LightBakeGpu
    {
        /// <summary>
        /// Result of one bake: sky sight per voxel, lamp bricks and the counts for the report.
        /// </summary>
        internal sealed class Result
        {
            internal int Rays;
            internal string Backend;
            internal long Ms;
            internal int Renderers, Instances, Skipped;
            internal byte[] Sight;
            internal int Lamps, LampsOutside, LampsStripped;
            /// <summary>
            /// Brick indices in ascending order; LampRgb holds 8³ × 3 half-float bit patterns per
            /// brick in the same order.
            /// </summary>
            internal int[] LampBricks;
            internal ushort[] LampRgb;
            internal float LampMax;
            internal string LampNote;
        }

        internal sealed class LampInfo
        {
            internal BakedVolumeLight Light;
            /// <summary>"inside", "outside" (the box), "stripped" (on a cleared stage) or "off".</summary>
            internal string Status;
        }

        /// <summary>Whether a backend bakes here; why not otherwise.</summary>
        internal static bool Supported(out string why, string backend = null)
        {
            LightBakeCompute.Choice c = LightBakeCompute.Choose(backend);
            why = c.Kind == LightBakeCompute.Kind.None ? c.WhyNot : null;
            return c.Kind != LightBakeCompute.Kind.None;
        }

        /// <summary>The scene's lamps with where they stand against the grid; only the usable ones unless <paramref name="all"/>.</summary>
        internal static IEnumerable<LampInfo> FindLamps(LightVolume lv, int3 res, Vector3 origin, float spacing, bool all)
        {
            var box = new Bounds();
            box.SetMinMax(origin, origin + new Vector3(res.x, res.y, res.z) * spacing);
            foreach (BakedVolumeLight l in UnityEngine.Object.FindObjectsByType<BakedVolumeLight>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (l == null) continue;
                string status = !l.isActiveAndEnabled || l.intensity <= 0f ? "off"
                    : NativeStripper.IsGone(l.transform) ? "stripped"
                    : box.SqrDistance(l.transform.position) > l.radius * l.radius ? "outside"
                    : "inside";
                if (all || status == "inside") yield return new LampInfo { Light = l, Status = status };
            }
        }

        private const int Brick = 8;

        internal static IEnumerator BakeSteps(int3 res, Vector3 origin, float spacing, int rays, Func<bool> cancelled,
            Action<float> progress, Action<Result, string> done, string backend = null)
        {
            LightBakeCompute.Choice choice = LightBakeCompute.Choose(backend);
            if (choice.Kind == LightBakeCompute.Kind.None) { done?.Invoke(null, choice.WhyNot ?? "kein Backend"); yield break; }
            var clock = Stopwatch.StartNew();
            var result = new Result { Backend = LightBakeCompute.Name(choice.Kind) };

            // What the rays can hit: every mesh in reach of the grid.
            var box = new Bounds();
            box.SetMinMax(origin, origin + new Vector3(res.x, res.y, res.z) * spacing);
            var reachBox = box;
            // Expand grows the size by 400, i.e. 200 on each side of the grid.
            reachBox.Expand(400f);
            var cands = new List<LightBakeCompute.Cand>();
            LightBakeCompute.ResetMeshCheck();
            foreach (MeshRenderer mr in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (mr == null || !mr.enabled) continue;
                result.Renderers++;
                var mf = mr.GetComponent<MeshFilter>();
                Mesh m = mf != null ? mf.sharedMesh : null;
                if (m == null || !reachBox.Intersects(mr.bounds)) { result.Skipped++; continue; }
                // A mesh reporting no submeshes still gets one entry, for submesh 0.
                for (int sub = 0; sub < Mathf.Max(1, m.subMeshCount); sub++)
                {
                    cands.Add(new LightBakeCompute.Cand
                    {
                        Mesh = m, Sub = sub, Matrix = mr.transform.localToWorldMatrix, Min = mr.bounds.min, Max = mr.bounds.max,
                        Key = m.GetInstanceID(), Tris = (int)(m.GetIndexCount(sub) / 3), Verts = m.vertexCount,
                    });
                    result.Instances++;
                }
            }
            LightBakeCompute.Plan plan = LightBakeCompute.MakePlan(choice, cands, res, origin, spacing, rays);
            result.Rays = plan.Rays;
            string mapId = LorviNex.Generation.RuntimeGenerator.ActiveMap?.Id ?? "?";
            Plugin.Log.LogInfo("[Forge] Licht backen: " + LightBakeCompute.DescribeDe(plan) + ".");
            // Arm comes before the try; the finally always disarms, a cancel too (with ok false),
            // after done has been told.
            LightBakeCompute.Arm(plan, mapId);
            bool ok = false;
            int dispatches = 0;
            double slowest = 0;
            // long, since res.x × res.y × res.z can pass int's range.
            long total = (long)res.x * res.y * res.z;
            var sight = new byte[total];
            try
            {
                Vector3[] dirs = Hemisphere(plan.Rays);
                var parameters = new QueryParameters(LayerMask.GetMask("Terrain", "Map", "Default"), false, QueryTriggerInteraction.Ignore, false);
                // Rays reach at least 500 units, or the grid's diagonal if longer.
                float reach = Mathf.Max(500f, box.size.magnitude);
                // Caps the commands per dispatch at 65536, e.g. 256 rays allow at most 256 voxels,
                // fewer if the plan says so.
                int perDispatch = (int)Math.Max(1, Math.Min(plan.MaxDispatchVoxels, 65536 / Math.Max(1, plan.Rays)));
                long voxelsDone = 0;
                for (int section = 0; section < plan.Sections; section++)
                {
                    LightBakeCompute.Progress(plan, section, mapId);
                    // Sections split the grid along z; Edges holds Sections + 1 bounds.
                    int z0 = plan.Edges[section], z1 = plan.Edges[section + 1];
                    var voxels = new List<long>();
                    for (int z = z0; z < z1; z++)
                        for (int y = 0; y < res.y; y++)
                            for (int x = 0; x < res.x; x++)
                                voxels.Add(((long)z * res.y + y) * res.x + x);
                    for (int start = 0; start < voxels.Count; start += perDispatch)
                    {
                        // Cancelling is only seen between dispatches.
                        if (cancelled != null && cancelled()) { done?.Invoke(null, "abgebrochen"); yield break; }
                        var pass = Stopwatch.StartNew();
                        int count = Math.Min(perDispatch, voxels.Count - start);
                        var cmds = new NativeArray<RaycastCommand>(count * dirs.Length, Allocator.TempJob);
                        var hits = new NativeArray<RaycastHit>(count * dirs.Length, Allocator.TempJob);
                        try
                        {
                            for (int k = 0; k < count; k++)
                            {
                                long i = voxels[start + k];
                                Vector3 p = Centre(i, res, origin, spacing);
                                for (int h = 0; h < dirs.Length; h++)
                                    cmds[k * dirs.Length + h] = new RaycastCommand(p, dirs[h], parameters, reach);
                            }
                            // Complete blocks this frame until the batch is done; the yield below
                            // spreads dispatches one per frame.
                            RaycastCommand.ScheduleBatch(cmds, hits, 64, 1).Complete();
                            for (int k = 0; k < count; k++)
                            {
                                int open = 0;
                                for (int h = 0; h < dirs.Length; h++)
                                    if (hits[k * dirs.Length + h].colliderInstanceID == 0) open++;
                                // Share of open rays scaled to 0–255, e.g. 48 of 64 open gives
                                // 191.
                                sight[voxels[start + k]] = (byte)Mathf.RoundToInt(open * 255f / dirs.Length);
                            }
                        }
                        finally { cmds.Dispose(); hits.Dispose(); }
                        dispatches++;
                        slowest = Math.Max(slowest, pass.Elapsed.TotalSeconds);
                        voxelsDone += count;
                        // The sky pass fills progress up to 0.9; the lamps take the rest.
                        progress?.Invoke(total > 0 ? (float)voxelsDone / total * 0.9f : 0.9f);
                        yield return null;
                    }
                }
                result.Sight = sight;
                Lamps(result, res, origin, spacing);
                progress?.Invoke(1f);
                ok = true;
            }
            finally
            {
                LightBakeCompute.Remember(plan, dispatches, clock.Elapsed.TotalSeconds, slowest);
                LightBakeCompute.Disarm(plan, ok);
            }
            result.Ms = clock.ElapsedMilliseconds;
            done?.Invoke(result, null);
        }

        private static Vector3 Centre(long i, int3 res, Vector3 origin, float spacing)
        {
            // Inverse of the voxel index, e.g. res 10×10×n and i = 123 give x 3, y 2, z 1.
            long x = i % res.x, y = i / res.x % res.y, z = i / ((long)res.x * res.y);
            return origin + new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) * spacing;
        }

        /// <summary>Directions spread evenly over the upper hemisphere (Fibonacci).</summary>
        private static Vector3[] Hemisphere(int n)
        {
            n = Mathf.Max(1, n);
            var dirs = new Vector3[n];
            // The golden angle, about 2.4 radians, turned between successive directions.
            float phi = Mathf.PI * (3f - Mathf.Sqrt(5f));
            for (int j = 0; j < n; j++)
            {
                // Height t steps evenly through (0, 1); even steps in height cover equal areas of
                // the hemisphere, and every direction points upward.
                float t = (j + 0.5f) / n;
                float r = Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
                dirs[j] = new Vector3(r * Mathf.Cos(j * phi), t, r * Mathf.Sin(j * phi));
            }
            return dirs;
        }

        /// <summary>
        /// The lamps' light per voxel: colour × intensity, falling off to zero at the radius, where the
        /// lamp is in sight. Only bricks that receive light are kept, ascending.
        /// </summary>
        private static void Lamps(Result result, int3 res, Vector3 origin, float spacing)
        {
            // Bricks per axis, rounded up, e.g. 20 voxels give 3 bricks.
            int bx = (res.x + Brick - 1) / Brick, by = (res.y + Brick - 1) / Brick;
            var bricks = new SortedDictionary<int, float[]>();
            LightVolume lv = LightVolume.TryGetInstance(out LightVolume v) ? v : null;
            var found = new List<LampInfo>(FindLamps(lv, res, origin, spacing, true));
            // Lamp shadows test only Terrain and Map, unlike the sky rays, which also hit Default.
            int mask = LayerMask.GetMask("Terrain", "Map");
            foreach (LampInfo l in found)
            {
                if (l.Status == "outside") { result.LampsOutside++; continue; }
                if (l.Status == "stripped") { result.LampsStripped++; continue; }
                if (l.Status != "inside") continue;
                result.Lamps++;
                Vector3 at = l.Light.transform.position;
                // A radius of at least 0.1 keeps the falloff from dividing by zero.
                float r = Mathf.Max(0.1f, l.Light.radius);
                // Only voxels within the radius's cube, clamped to the grid, are visited.
                int3 lo = math.max(int3.zero, (int3)math.floor(((float3)(at - origin) - r) / spacing));
                int3 hi = math.min(res - 1, (int3)math.floor(((float3)(at - origin) + r) / spacing));
                for (int z = lo.z; z <= hi.z; z++)
                    for (int y = lo.y; y <= hi.y; y++)
                        for (int x = lo.x; x <= hi.x; x++)
                        {
                            Vector3 p = origin + new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) * spacing;
                            float d = (p - at).magnitude;
                            if (d >= r) continue;
                            // The ray goes from the lamp to the voxel; voxels within 0.01 of the
                            // lamp skip it so the direction never divides by a near-zero length.
                            if (d > 0.01f && Physics.Raycast(at, (p - at) / d, d, mask, QueryTriggerInteraction.Ignore)) continue;
                            // Quadratic falloff, e.g. halfway to the radius gives 0.25 ×
                            // intensity.
                            float k = (1f - d / r) * (1f - d / r) * l.Light.intensity;
                            int brick = x / Brick + bx * (y / Brick + by * (z / Brick));
                            if (!bricks.TryGetValue(brick, out float[] cells)) bricks[brick] = cells = new float[Brick * Brick * Brick * 3];
                            // Cell index inside the brick, x fastest, times 3 colour channels.
                            int c = (x % Brick + Brick * (y % Brick + Brick * (z % Brick))) * 3;
                            cells[c] += l.Light.color.r * k;
                            cells[c + 1] += l.Light.color.g * k;
                            cells[c + 2] += l.Light.color.b * k;
                        }
            }
            if (bricks.Count == 0)
            {
                // The note is set only when lamps exist but none lit the box.
                if (found.Count > 0 && result.Lamps == 0) result.LampNote = $"{found.Count} Lampe(n), keine im Kasten";
                return;
            }
            result.LampBricks = new int[bricks.Count];
            result.LampRgb = new ushort[bricks.Count * Brick * Brick * Brick * 3];
            int s = 0;
            foreach (var kv in bricks)
            {
                result.LampBricks[s] = kv.Key;
                for (int i = 0; i < kv.Value.Length; i++)
                {
                    // LampMax is the largest channel value before it is packed to half-float bits.
                    result.LampMax = Mathf.Max(result.LampMax, kv.Value[i]);
                    result.LampRgb[s * kv.Value.Length + i] = (ushort)math.f32tof16(kv.Value[i]);
                }
                s++;
            }
        }
    }
}
