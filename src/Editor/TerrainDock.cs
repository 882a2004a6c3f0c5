using System;
using System.Collections.Generic;
using LorviNex.Format;
using LorviNex.Build;
using UnityEngine;

namespace LorviNex.Editor
{
    /// <summary>Placement for heightmap terrain. Two tools over one set of math:</summary>
    internal static class TerrainDock
    {
        internal const float SnapDistance = 5f;
        private const float TouchTolerance = 0.15f;
        private const float TurnPenaltyPerDegree = 0.02f;

        /// <summary>
        /// One side of a terrain's rectangular footprint, in world space, plus the local-space
        /// data needed to place another terrain flush against it.
        /// </summary>
        internal struct Edge
        {
            public Vector3 Center;           // world centre of this edge
            public Vector3 Direction;        // world direction along the edge (normalised)
            public float HalfLength;          // half the edge's extent along Direction
            public Vector3 InwardLocal;      // local-space direction toward the box's centre
            public Vector3 DirLocal;         // local-space direction along the edge (tangential)
            public float ToCenter;            // distance from the edge to the box's centre
        }
        /// <summary>Mesh vertex grid: one quad per cell, so (size - 1) * cellSize spans the gap.</summary>
        private static float HalfX(TerrainSpec t) => (t.Size[0] - 1) * t.CellSize * 0.5f;
        private static float HalfZ(TerrainSpec t) => (t.Size[1] - 1) * t.CellSize * 0.5f;
        private static Quaternion Rot(TerrainSpec t) => Quaternion.Euler(TerrainBuilder.Vec(t.Rot));
        private static float Yaw(TerrainSpec t) => t.Rot != null && t.Rot.Length >= 3 ? t.Rot[1] : 0f;
        /// <summary>
        /// Tilt is wrapped into 0..360; yaw and roll are returned as stored.
        /// </summary>
        private static float Tilt(TerrainSpec t) => t.Rot != null && t.Rot.Length >= 3 ? Mathf.Repeat(t.Rot[0], 360f) : 0f;
        private static float Roll(TerrainSpec t) => t.Rot != null && t.Rot.Length >= 3 ? t.Rot[2] : 0f;

        internal static Edge[] EdgesOf(TerrainSpec t)
            => Edges(t, TerrainBuilder.Vec(t.Origin), Rot(t));   // shaped terrain has no edges

        /// <summary>
        /// Snap so terrain's footprint touches a specific neighbor's footprint and inherit yaw.
        /// Unlike TrySnap (which picks from all terrains), this uses one selected edge.
        /// Returns false when no placement fits the selected edge.
        /// </summary>
        internal static bool DockToEdge(PeakMap map, int index, int neighbor, int edgeIndex, out Vector3 snapped, out float[] rot)
        {
            snapped = Vector3.zero;
            rot = null;
            if (map == null || index < 0 || index >= map.Terrain.Count
                || neighbor < 0 || neighbor >= map.Terrain.Count || neighbor == index)
                return false;
            var t = map.Terrain[index];
            var n = map.Terrain[neighbor];
            var origin = TerrainBuilder.Vec(t.Origin);
            float tilt = Tilt(t), roll = Roll(t), curYaw = Yaw(t);
            // Built at zero origin with no yaw, so only the edges' relative offsets are used; yaw
            // is applied per candidate.
            var tEdges = Edges(t, Vector3.zero, Quaternion.Euler(tilt, 0f, roll));  // inherited tilt/roll, varying yaw

            var nEdges = EdgesOf(n);
            if (edgeIndex < 0 || edgeIndex >= nEdges.Length)
                return false;
            var tgt = nEdges[edgeIndex];

            var nq = Rot(n);
            var upN = nq * Vector3.up;                        // neighbour's up axis
            // InwardLocal points to the neighbour's centre, so negating it gives the outward
            // normal of the chosen edge.
            var inward = -(nq * tgt.InwardLocal);             // outward direction of the selected edge

            // True when our current up axis is parallel to the neighbour's, in either sense; only
            // then is a landing inside the neighbour penalised.
            bool shapedAlign = Mathf.Abs(Vector3.Dot(Quaternion.Euler(tilt, curYaw, roll) * Vector3.up, upN)) > 0.99f;
            // Level edges and upright edges get different candidate yaws.
            bool choseVertEdge = Mathf.Abs(tgt.Direction.y) < 0.01f;   // level edge chosen
            bool choseHorizEdge = Mathf.Abs(tgt.Direction.y) > 0.99f;   // upright edge chosen
            float bestScore = float.MaxValue;
            bool found = false;
            var candidates = new List<float>(4);
            foreach (var e in tEdges)
            {
                var dir = e.Direction;
                bool tVert = Mathf.Abs(dir.y) < 0.01f;
                bool tHoriz = Mathf.Abs(dir.y) > 0.99f;
                candidates.Clear();
                if (tVert && choseVertEdge)
                {
                    // Aligning our edge with the target edge, either way round, leaves two yaws
                    // 180 degrees apart.
                    float want = AngleOf(tgt.Direction), mine = AngleOf(dir);
                    candidates.Add(want - mine);
                    candidates.Add(want - mine + 180f);
                }
                else if (tHoriz && choseHorizEdge)
                {
                    // An upright edge gives no heading to align, so try the neighbour's yaw in
                    // each of four quarter turns.
                    float yaw = Yaw(n);
                    candidates.Add(yaw);
                    candidates.Add(yaw + 90f);
                    candidates.Add(yaw + 180f);
                    candidates.Add(yaw + 270f);
                }
                else continue;
                foreach (var deg in candidates)
                {
                    float y = Mathf.Repeat(deg, 360f);
                    var q = Quaternion.Euler(tilt, y, roll);
                    // From the target edge, step inward along our own rotated normal by the
                    // distance to our centre; that gives the origin that puts our edge on it.
                    var innerHalf = q * e.InwardLocal * e.ToCenter;
                    var p = tgt.Center + innerHalf;   // our edge lies on the selected edge
                    // Sliding keeps the terrain alongside the neighbour; cell snap keeps heightmap cells aligned.
                    float slide = Vector3.Dot(origin - p, tgt.Direction);
                    // Rounding the slide to whole neighbour cells keeps both grids aligned along
                    // the seam.
                    if (n.CellSize > 0.01f) slide = Mathf.Round(slide / n.CellSize) * n.CellSize;
                    // Clamps the slide so the two edges keep at least 0.5 units of overlap, and
                    // never goes negative on short edges.
                    float close = Mathf.Max(0f, tgt.HalfLength + e.HalfLength - 0.5f);
                    slide = Mathf.Clamp(slide, -close, close);
                    p += tgt.Direction * slide;

                    // Turning costs 0.02 per degree, so a 90-degree turn weighs the same as 1.8
                    // units of distance, since distance costs 0.05 per unit.
                    float yawPenalty = Mathf.Abs(Mathf.DeltaAngle(curYaw, y)) * TurnPenaltyPerDegree;
                    // A negative gap puts our centre on the neighbour's side of the edge.
                    float gap = Vector3.Dot(p - tgt.Center, inward);   // >0 outside neighbour edge, <0 overlapping
                    if (shapedAlign && gap < 0f)
                        yawPenalty += 1000f;                          // don't land overlapping the neighbour
                    else
                        yawPenalty += Vector3.Distance(p, origin) * 0.05f;   // prefer the spot nearest the current origin
                    if (yawPenalty < bestScore)
                    {
                        bestScore = yawPenalty;
                        snapped = p;
                        // Yaw is stored rounded to a tenth of a degree.
                        rot = new[] { tilt, Mathf.Round(y * 10f) / 10f, roll };
                        found = true;
                    }
                }
            }
            return found;
        }
        // ---- shared geometry ----

        // Shared queries reuse this fixed buffer so hover and motion don't allocate per frame.
        private static readonly Edge[] NeighborEdges = new Edge[4];

        /// <summary>Writes the four edges of an oriented box into a caller-owned buffer. Shaped terrain has no neighbor edges.</summary>
        private static int EdgesInto(TerrainSpec t, Vector3 origin, Quaternion q, Edge[] into)
        {
            if (TerrainShape.IsShaped(t)) return 0;
            float hx = HalfX(t), hz = HalfZ(t);
            // Order +X, -X, +Z, -Z matches LockedEdges and Extend's side numbers; keep them in
            // step.
            into[0] = MakeEdge(origin, q, new Vector3(hx, 0, 0), Vector3.forward, hz, hx);
            into[1] = MakeEdge(origin, q, new Vector3(-hx, 0, 0), Vector3.forward, hz, hx);
            // X edges run along Z and are hz long each side and hx from the centre; Z edges swap
            // the two.
            into[2] = MakeEdge(origin, q, new Vector3(0, 0, hz), Vector3.right, hx, hz);
            into[3] = MakeEdge(origin, q, new Vector3(0, 0, -hz), Vector3.right, hx, hz);
            return 4;
        }

        private static Edge MakeEdge(Vector3 origin, Quaternion q, Vector3 c, Vector3 d, float half, float to)
            => new Edge
            {
                Center = origin + q * c,
                Direction = (q * d).normalized,
                HalfLength = half,
                InwardLocal = -c.normalized,
                DirLocal = d,
                ToCenter = to,
            };

        private static Edge[] Edges(TerrainSpec t, Vector3 origin, Quaternion q)
        {
            if (TerrainShape.IsShaped(t)) return Array.Empty<Edge>();
            var e = new Edge[4];
            EdgesInto(t, origin, q, e);
            return e;
        }

        /// <summary>Two parallel edges are touching when their lines coincide within a tolerance AND
        /// their extents overlap.</summary>
        private static bool Touches(in Edge a, in Edge b, float tolerance)
        {
            if (Mathf.Abs(Vector3.Dot(a.Direction, b.Direction)) < 0.99f)
                return false;                              // not parallel
            Vector3 between = b.Center - a.Center;
            float along = Vector3.Dot(between, a.Direction);
            Vector3 perp = between - a.Direction * along;
            if (perp.magnitude > tolerance)
                return false;                              // not on the same line
            // Edges must overlap by more than 0.5 units; meeting only at a corner does not count.
            if (Mathf.Abs(along) > a.HalfLength + b.HalfLength - 0.5f)
                return false;                              // lines coincide, extents miss
            return true;
        }

        /// <summary>Yaw of a horizontal direction, degrees, clockwise from +Z.</summary>
        private static float AngleOf(Vector3 horizontal)
            => Mathf.Atan2(horizontal.x, horizontal.z) * Mathf.Rad2Deg;

        // ---- snapping ----

        /// <summary>
        /// Snap origin so terrain's footprint touches the nearest neighbour edge within
        /// SnapDistance, and inherit that neighbour's yaw. Returns false in empty space,
        /// where there is no neighbour to inherit from.
        /// </summary>
        internal static bool TrySnap(PeakMap map, int index, Vector3 origin,
            out Vector3 snapped, out float[] rot, out int neighbor)
        {
            snapped = origin;
            rot = null;
            neighbor = -1;
            if (map == null || index < 0 || index >= map.Terrain.Count)
                return false;
            var t = map.Terrain[index];
            float tilt = Tilt(t), roll = Roll(t), curYaw = Yaw(t);
            // The candidate must keep its current tilt and roll; only yaw may change.
            var tQuat = Quaternion.Euler(tilt, 0, roll);           // our tilt/roll, any yaw
            // Starts at SnapDistance, so a candidate scoring that much or more, with turn cost
            // included, never snaps.
            float bestDist = TerrainDock.SnapDistance;
            var tEdges = Edges(t, Vector3.zero, tQuat);
            var scratch = new List<float>(4);
            for (int n = 0; n < map.Terrain.Count; n++)
            {
                if (n == index)
                    continue;
                var o = map.Terrain[n];
                Vector3 oOrigin = TerrainBuilder.Vec(o.Origin);
                // Fills the shared buffer, so nothing may call EdgesInto again while these edges
                // are still in use.
                int nE = EdgesInto(o, oOrigin, Rot(o), NeighborEdges);
                for (int oi = 0; oi < nE; oi++)   // for each edge of other chunk
                {
                    var or = NeighborEdges[oi];
                    bool neighborVert = Mathf.Abs(or.Direction.y) < 0.01f;
                    bool neighborHoriz = Mathf.Abs(or.Direction.y) > 0.99f;
                    if (!(neighborVert || neighborHoriz)) continue;     // diagonal edge
                    foreach (var my in tEdges)
                    {
                        var dir = my.Direction;
                        bool vert = Mathf.Abs(dir.y) < 0.01f;
                        bool horiz = Mathf.Abs(dir.y) > 0.99f;
                        scratch.Clear();
                        if (vert && neighborVert)
                        {
                            float theirs = AngleOf(or.Direction), mine = AngleOf(dir);
                            scratch.Add(theirs - mine);
                            scratch.Add(theirs - mine + 180f);
                        }
                        else if (horiz && neighborHoriz)
                        {
                            float theirYaw = Yaw(o);
                            scratch.Add(theirYaw);
                            scratch.Add(theirYaw + 90f);
                            scratch.Add(theirYaw + 180f);
                            scratch.Add(theirYaw + 270f);
                        }
                        else continue;  // level edge vs upright edge
                        foreach (float deg in scratch)
                        {
                            float y = Mathf.Repeat(deg, 360f);
                            var q = Quaternion.Euler(tilt, y, roll);
                            var innerHalf = q * my.InwardLocal * my.ToCenter;
                            var p = or.Center + innerHalf;   // our edge lies on the neighbour's edge
                            // Sliding keeps the extruded sides and cell grid glued at obtuse and offset joints.
                            float slide = Vector3.Dot(origin - p, or.Direction);
                            if (o.CellSize > 0.01f) slide = Mathf.Round(slide / o.CellSize) * o.CellSize;
                            float close = Mathf.Max(0f, or.HalfLength + my.HalfLength - 0.5f);
                            slide = Mathf.Clamp(slide, -close, close);
                            p += or.Direction * slide;
                            // The score adds 0.02 per degree of turn to the distance moved, so a
                            // nearer spot can lose to one that needs less turning.
                            float d = Vector3.Distance(p, origin) + Mathf.Abs(Mathf.DeltaAngle(curYaw, y)) * TurnPenaltyPerDegree;
                            if (d < bestDist)
                            {
                                bestDist = d;
                                snapped = p;
                                rot = new[] { tilt, Mathf.Round(y * 10f) / 10f, roll };
                                neighbor = n;
                            }
                        }
                    }
                }
            }
            // Snapping succeeded only if some candidate beat the distance limit.
            return neighbor >= 0;
        }

        internal static List<int> Neighbors(PeakMap map, int index)
        {
            var found = new List<int>();
            if (map == null || index < 0 || index >= map.Terrain.Count)
                return found;
            var t = map.Terrain[index];
            var tQ = Rot(t);
            var edges = Edges(t, TerrainBuilder.Vec(t.Origin), tQ);
            Vector3 up = tQ * Vector3.up;
            for (int n = 0; n < map.Terrain.Count; n++)
            {
                if (n == index)
                    continue;
                var o = map.Terrain[n];
                var oQ = Rot(o);
                // Only terrains whose up axes are parallel, in either sense, can share a flush
                // edge.
                if (Mathf.Abs(Vector3.Dot(up, oQ * Vector3.up)) < 0.99f)
                    continue;                              // tilted differently: not flush
                int nE = EdgesInto(o, TerrainBuilder.Vec(o.Origin), oQ, NeighborEdges);
                bool adjacent = false;
                foreach (var mine in edges)                // four by four at most
                    for (int k = 0; k < nE; k++)
                        if (Touches(mine, NeighborEdges[k], TouchTolerance))
                            adjacent = true;
                if (adjacent) found.Add(n);
            }
            return found;
        }

        /// <summary>Which of a terrain's four edges touch a neighbour, as (neighbour, edge) pairs.
        /// The editor draws the contact line on the hovered terrain using this.</summary>
        internal static List<(int neighbor, int edge)> Contacts(PeakMap map, int index)
        {
            var found = new List<(int, int)>();
            if (map == null || index < 0 || index >= map.Terrain.Count)
                return found;
            var t = map.Terrain[index];
            var edges = Edges(t, TerrainBuilder.Vec(t.Origin), Rot(t));
            for (int n = 0; n < map.Terrain.Count; n++)
            {
                if (n == index)
                    continue;
                var o = map.Terrain[n];
                int nE = EdgesInto(o, TerrainBuilder.Vec(o.Origin), Rot(o), NeighborEdges);
                for (int e = 0; e < nE; e++)
                {
                    bool touch = false;
                    foreach (var mine in edges)
                        if (Touches(mine, NeighborEdges[e], 0.5f)) { touch = true; break; }
                    if (touch) found.Add((n, e));
                }
            }
            return found;
        }

        /// <summary>Which edges touch a neighbour. Those stay put on a resize; the rest follow the size.</summary>
        internal static bool[] LockedEdges(PeakMap map, int index)
        {
            var locked = new bool[4];   // edges: +X, -X, +Z, -Z
            if (map == null || index < 0 || index >= map.Terrain.Count)
                return locked;
            var t = map.Terrain[index];
            if (TerrainShape.IsShaped(t)) return locked;   // fixed perimeter with no edge to grow from
            var tQ = Rot(t);
            var edges = Edges(t, TerrainBuilder.Vec(t.Origin), tQ);
            Vector3 up = tQ * Vector3.up;
            for (int n = 0; n < map.Terrain.Count; n++)
            {
                if (n == index) continue;
                var o = map.Terrain[n];
                var oQ = Rot(o);
                if (Mathf.Abs(Vector3.Dot(up, oQ * Vector3.up)) < 0.99f) continue;
                int m = EdgesInto(o, TerrainBuilder.Vec(o.Origin), oQ, NeighborEdges);
                // The loop covers all four edges; shaped terrain has already returned, so edges
                // always has four entries.
                for (int e = 0; e < 4; e++)
                {
                    if (locked[e]) continue;
                    for (int k = 0; k < m; k++)
                        if (Touches(edges[e], NeighborEdges[k], TouchTolerance)) { locked[e] = true; break; }
                }
            }
            return locked;
        }

        /// <summary>
        /// Write source's surface heights into target's perimeter so the two meshes
        /// meet exactly, removing the raw seam between two uncoordinated heightmaps.
        /// </summary>
        internal static bool StitchInto(TerrainSpec target, GameObject targetGo,
            TerrainSpec source, GameObject sourceGo)
        {
            if (target == null || source == null || targetGo == null || sourceGo == null) return false;
            var tb = targetGo.GetComponent<TerrainBases>();
            var sb = sourceGo.GetComponent<TerrainBases>();
            if (tb == null || tb.values == null || sb == null || sb.values == null) return false;
            int cols = target.Size[0], rows = target.Size[1];
            var th = TerrainRaster.Decode(target);
            if (th.Length != cols * rows) return false;
            if (tb.values.Length != th.Length) return false;
            var sh = TerrainRaster.Decode(source);
            if (sh.Length != source.Size[0] * source.Size[1]) return false;
            if (sb.values.Length != sh.Length) return false;
            float hx = (cols - 1) * target.CellSize * 0.5f;
            float hz = (rows - 1) * target.CellSize * 0.5f;
            bool changed = false;
            for (int z = 0; z < rows; z++)
            {
                for (int x = 0; x < cols; x++)
                {
                    // Only perimeter vertices are stitched; interior heights keep their own
                    // values.
                    bool onPerimeter = z == 0 || x == 0 || z == rows - 1 || x == cols - 1;
                    if (!onPerimeter) continue;
                    int i = z * cols + x;
                    // Target-local vertex -> world -> the source's surface.
                    var local = new Vector3(x * target.CellSize - hx, 0f, z * target.CellSize - hz);
                    var world = targetGo.transform.TransformPoint(local);
                    // Vertices that fall outside the source's grid are skipped and keep their
                    // height.
                    if (!SampleSurface(source, sourceGo, sb.values, sh, world, out Vector3 surfaceWorld)) continue;
                    // The target stores a residual above its base, so subtract the base at this
                    // vertex from the source surface's local height.
                    float want = targetGo.transform.InverseTransformPoint(surfaceWorld).y - tb.values[i];
                    // Writes only when the change exceeds 0.001, so a stitch that is already
                    // aligned leaves the payload untouched and returns false.
                    if (Mathf.Abs(want - th[i]) > 0.001f) { th[i] = want; changed = true; }
                }
            }
            // Re-encodes only on change, because encoding re-quantises every cell against a new
            // min and max.
            if (changed) TerrainRaster.Encode(target, th);
            return changed;
        }

        private static bool SampleSurface(TerrainSpec source, GameObject sourceGo,
            float[] bases, float[] values, Vector3 world, out Vector3 surfaceWorld)
        {
            surfaceWorld = world;
            int cols = source.Size[0];
            int rows = source.Size[1];
            float surface(int x, int z) => bases[z * cols + x] + values[z * cols + x];
            float hx = (cols - 1) * source.CellSize * 0.5f;
            float hz = (rows - 1) * source.CellSize * 0.5f;
            var local = sourceGo.transform.InverseTransformPoint(world);
            float fx = (local.x + hx) / source.CellSize;
            float fz = (local.z + hz) / source.CellSize;
            // Allows a 0.01-cell margin so vertices lying exactly on the shared edge still sample
            // despite float error; anything beyond it is off the source grid.
            if (fx < -0.01f || fz < -0.01f || fx > cols - 1 + 0.01f || fz > rows - 1 + 0.01f) return false;
            fx = Mathf.Clamp(fx, 0f, cols - 1);
            fz = Mathf.Clamp(fz, 0f, rows - 1);
            int x0 = Mathf.FloorToInt(fx), z0 = Mathf.FloorToInt(fz);
            // Clamping the upper corner keeps the far edge in range; there tx or tz is 0, so the
            // duplicate sample adds no weight.
            int x1 = Mathf.Min(x0 + 1, cols - 1), z1 = Mathf.Min(z0 + 1, rows - 1);
            float tx = fx - x0, tz = fz - z0;
            float y = Mathf.Lerp(Mathf.Lerp(surface(x0, z0), surface(x1, z0), tx),
                                 Mathf.Lerp(surface(x0, z1), surface(x1, z1), tx), tz);
            // Keeps the query's local x and z and replaces only the height, so the result sits
            // directly above or below the input point in the source's frame.
            surfaceWorld = sourceGo.transform.TransformPoint(new Vector3(local.x, y, local.z));
            return true;
        }
    }

    /// <summary>
    /// Heightmap store. Encoding packs a float grid into a
    /// <see cref="HeightSpec"/>; applying writes one into a terrain mesh; resampling rebuilds the
    /// whole store at a new resolution.
    /// <br/><br/>
    /// The stored heights are local residuals above each vertex's collider base.
    /// </summary>
    internal static class TerrainRaster
    {
        /// <summary>Grid to floats. Any payload that is not valid b64 falls back to the analytic
        /// kinds (flat or radial), so the editor always has something editable.</summary>
        internal static float[] Decode(TerrainSpec spec)
        {
            int cols = spec.Size[0], rows = spec.Size[1];
            var heights = new float[cols * rows];
            var h = spec.Heights ?? new HeightSpec();
            if (string.Equals(h.Kind, "b64", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(h.Data))
            {
                try
                {
                    byte[] bytes = Convert.FromBase64String(h.Data);
                    float span = h.Max - h.Min;
                    // A payload shorter than the grid fills only its leading cells; a longer one
                    // is truncated to the grid.
                    int n = Math.Min(heights.Length, bytes.Length / 2);
                    for (int i = 0; i < n; i++)
                    {
                        // Each height is two bytes, low byte first; a trailing odd byte is
                        // ignored, and cells past the payload stay 0.
                        ushort q = (ushort)(bytes[i * 2] | (bytes[i * 2 + 1] << 8));
                        // Dequantise linearly: q=0 gives Min, q=65535 gives Max. With Min 2 and
                        // Max 10, q=32768 gives about 6.0.
                        heights[i] = h.Min + (q / 65535f) * span;
                    }
                    return heights;
                }
                catch { /* fall through to the analytic kinds */ }
            }

            // Analytic kinds carry parameters, not heights
            float hx = (cols - 1) * spec.CellSize * 0.5f, hz = (rows - 1) * spec.CellSize * 0.5f;
            for (int z = 0; z < rows; z++)
                for (int x = 0; x < cols; x++)
                {
                    float px = x * spec.CellSize - hx, pz = z * spec.CellSize - hz;
                    float y = h.Height;
                    if (string.Equals(h.Kind, "radial", StringComparison.OrdinalIgnoreCase))
                    {
                        // A radius of zero or less falls back to 1 so the division stays defined.
                        float rad = h.Radius > 0 ? h.Radius : 1f;
                        float d = Mathf.Clamp01(1f - Mathf.Sqrt(px * px + pz * pz) / rad);
                        // SmoothStep falls from Height at the centre to 0 at the radius and stays
                        // 0 beyond it.
                        y = h.Height * Mathf.SmoothStep(0f, 1f, d);
                    }
                    heights[z * cols + x] = y;
                }
            return heights;
        }

        /// <summary>Floats back into a payload. All-equal quantises to nothing by itself, so we pad
        /// the range and let the whole thing cost 2 bytes a cell.</summary>
        internal static void Encode(TerrainSpec spec, float[] values)
        {
            float mn = float.MaxValue, mx = float.MinValue;
            foreach (float v in values) { if (v < mn) mn = v; if (v > mx) mx = v; }
            // Pads a flat range so the span is never zero and the division below stays finite;
            // every cell then quantises to 0 and decodes back to mn.
            if (mx - mn < 0.001f) mx = mn + 0.001f;
            var bytes = new byte[values.Length * 2];
            float span = mx - mn;
            for (int i = 0; i < values.Length; i++)
            {
                // Maps mn..mx onto 0..65535, so the step is span/65535; a 10-unit range keeps
                // about 0.00015 units of precision.
                int q = Mathf.Clamp(Mathf.RoundToInt(((values[i] - mn) / span) * 65535f), 0, 65535);
                bytes[i * 2] = (byte)(q & 0xFF);
                bytes[i * 2 + 1] = (byte)(q >> 8);
            }
            spec.Heights = new HeightSpec { Kind = "b64", Data = Convert.ToBase64String(bytes), Min = mn, Max = mx };
        }

        /// <summary>
        /// Grow or shrink heights by a number of cells on one side. Heights are decoded, edited and
        /// encoded back through the b64 path. Sides: 0: +X, 1: -X, 2: +Z, other: -Z.
        /// Returns how far the centre moves in local space.
        /// </summary>
        internal static Vector3 Extend(TerrainSpec spec, int side, int cells)
        {
            int cols = spec.Size[0], rows = spec.Size[1];
            int newCols = cols, newRows = rows, offX = 0, offZ = 0;
            switch (side)
            {
                case 0: newCols += cells; break;
                // Growing on the negative side shifts old cells by the gain, so new cells are
                // added at index 0.
                case 1: newCols += cells; offX = cells; break;
                case 2: newRows += cells; break;
                default: newRows += cells; offZ = cells; break;
            }
            // A zero change, or one that would leave fewer than two columns or rows, returns with
            // the spec unchanged.
            if (cells == 0 || newCols < 2 || newRows < 2) return Vector3.zero;
            var old = Decode(spec);
            var resized = new float[newCols * newRows];
            for (int z = 0; z < newRows; z++)
                for (int x = 0; x < newCols; x++)
                {
                    int sx = x - offX, sz = z - offZ;
                    // New cells start at 0; with a negative count the offset drops the cells on
                    // that side.
                    resized[z * newCols + x] = (sx >= 0 && sz >= 0 && sx < cols && sz < rows) ? old[sz * cols + sx] : 0f;
                }
            spec.Size = new[] { newCols, newRows };
            Encode(spec, resized);
            // The grid is centered on Origin, so growing one side slides
            // the centre by half the gain along the axis that grew.
            float shift = cells * spec.CellSize * 0.5f;
            switch (side)
            {
                case 0: return new Vector3(shift, 0f, 0f);
                case 1: return new Vector3(-shift, 0f, 0f);
                case 2: return new Vector3(0f, 0f, shift);
                default: return new Vector3(0f, 0f, -shift);
            }
        }

        /// <summary>
        /// Rebuild a heightmap at a new resolution without moving its extent: the
        /// new grid spans the same physical size at a new cell spacing, sampled
        /// bilinearly off the current heights.
        /// </summary>
        internal static HeightSpec Resample(TerrainSpec spec, int newCols, int newRows)
        {
            var old = Decode(spec);
            int cols = spec.Size[0], rows = spec.Size[1];
            var next = new float[newCols * newRows];
            for (int z = 0; z < newRows; z++)
                for (int x = 0; x < newCols; x++)
                {
                    // map the new grid's own span onto the old grid's index range
                    float fx = newCols > 1 ? x * (cols - 1f) / (newCols - 1) : 0f;
                    float fz = newRows > 1 ? z * (rows - 1f) / (newRows - 1) : 0f;
                    int x0 = Mathf.FloorToInt(fx), z0 = Mathf.FloorToInt(fz);
                    // Clamping covers the last node, where fx equals cols-1 exactly and tx is 0.
                    int x1 = Mathf.Min(x0 + 1, cols - 1), z1 = Mathf.Min(z0 + 1, rows - 1);
                    float tx = fx - x0, tz = fz - z0;
                    float a = Mathf.Lerp(old[z0 * cols + x0], old[z0 * cols + x1], tx);
                    float b = Mathf.Lerp(old[z1 * cols + x0], old[z1 * cols + x1], tx);
                    next[z * newCols + x] = Mathf.Lerp(a, b, tz);
                }
            // A scratch spec is used only to carry the encoded result, so the caller's spec is
            // never modified.
            var ts = new TerrainSpec { Size = new[] { newCols, newRows } };
            Encode(ts, next);
            return ts.Heights;
        }

        /// <summary>Write values into the chunk mesh's displaced vertices. Vertex layouts this code did not
        /// build are left alone; shaped terrain is refilled whole.</summary>
        internal static void ApplyToMesh(TerrainSpec spec, float[] values, GameObject go)
        {
            if (go == null) return;
            var hm = go.GetComponent<HeightmapMesh>();
            var mf = go.GetComponent<MeshFilter>();
            if (hm == null || mf == null || mf.sharedMesh == null) return;
            int cols = spec.Size[0], rows = spec.Size[1], n = cols * rows;
            var mesh = mf.sharedMesh;
            if (TerrainShape.IsShaped(spec))
            {
                // A reshaped perimeter means rebuilding faces, not patching them, and
                // the two vertex layouts do not share an index space.
                var tb = go.GetComponent<TerrainBases>();
                // Bases and values must cover the whole grid, or the sums below would read past
                // the end.
                if (tb == null || tb.values == null || tb.values.Length != n || values.Length < n) return;
                var grid = new float[rows, cols];
                for (int z = 0; z < rows; z++)
                    for (int x = 0; x < cols; x++)
                        grid[z, x] = tb.values[z * cols + x] + values[z * cols + x];
                TerrainShape.Fill(mesh, spec, grid, spec.Thickness);
                if (go.GetComponent<MeshCollider>() != null) TerrainCollision.Apply(go, mesh, spec, false);
                return;
            }
            // Reuses one static list for vertices, so calls are not re-entrant and must stay on
            // one thread.
            mesh.GetVertices(VertexBuffer);
            int count = VertexBuffer.Count;
            bool solid = spec.Thickness > 0.01f;
            int[] perimeter = solid ? TerrainBuilder.Perimeter(cols, rows) : null;
            // Two plates of n vertices plus two wall vertices per perimeter index; 4x3 with a
            // 10-entry perimeter gives 24 + 20 = 44.
            int expectedSolid = solid ? n * 2 + perimeter.Length * 2 : -1;
            // Accepts only a single plate (n), two plates (2n), or two plates plus paired side
            // walls; any other count returns with the mesh untouched.
            if (count != n && count != n * 2 && count != expectedSolid) return; // layout we did not build
            var t = go.GetComponent<TerrainBases>();              // collider height base per vertex
            if (t == null || t.values == null || t.values.Length != n) return;
            // Caps the loop at the two plates; side-wall vertices past 2n are set from the
            // perimeter below.
            int liveCount = Mathf.Min(count, n * 2);
            for (int i = 0; i < liveCount; i++)
            {
                var v = VertexBuffer[i];
                // Indices 0..n-1 are the top plate and n..2n-1 the bottom plate, so i % n picks
                // the same grid cell; only the bottom plate drops by Thickness.
                v.y = t.values[i % n] + values[i % n] - (solid && i >= n ? spec.Thickness : 0f);
                VertexBuffer[i] = v;
            }

            if (solid && count == expectedSolid)
            {
                // Side-wall vertices follow the two plates as top/bottom pairs along the perimeter.
                for (int i = 0; i < perimeter.Length; i++)
                {
                    float y = t.values[perimeter[i]] + values[perimeter[i]];
                    // Wall vertices start at 2n and come in top/bottom pairs, so perimeter entry i
                    // owns slots 2n+2i and 2n+2i+1.
                    var top = VertexBuffer[2 * n + 2 * i];
                    top.y = y;
                    VertexBuffer[2 * n + 2 * i] = top;
                    var lower = VertexBuffer[2 * n + 2 * i + 1];
                    lower.y = y - spec.Thickness;
                    VertexBuffer[2 * n + 2 * i + 1] = lower;
                }
            }
            mesh.SetVertices(VertexBuffer);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Displacing the mesh must refresh the MeshCollider too, or it would keep the old shape.
            if (go.GetComponent<MeshCollider>() != null)
                TerrainCollision.Apply(go, mesh, spec, true);
        }
        private static readonly List<Vector3> VertexBuffer = new List<Vector3>();
    }
    public sealed class TerrainBases : MonoBehaviour
    {
        public float[] values;   // collider height base per vertex
    }
}
