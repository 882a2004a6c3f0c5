/*
 * Reduces a triangle mesh toward a target triangle count by repeatedly collapsing one position
 * into a neighbouring position, ranked by quadric error. Simplify first welds bit-identical
 * vertices into wedges and wedges into shared positions, classifies positions as free, on one
 * boundary loop, or locked, and accumulates per-position quadrics that include boundary constraint
 * planes. It then runs passes that score the allowed directed edges, apply the cheapest collapses
 * that pass Working.Ok, and skip any collapse touching a position already changed in that pass.
 * Rebuild finally compacts the surviving wedges into fresh vertex arrays and indices.
 */
using System;
using System.Collections.Generic;

namespace LorviNex.Build.Models.Optimize;

/// <summary>
/// Quadric-error-metric mesh simplification with boundary constraint planes,
/// plus the flipped-normal / wedge / manifoldness guards.
/// </summary>
internal static class MeshSimplifier
{
    /// <summary>
    /// Manifold is the default for positions with no boundary edge and a single wedge; Border
    /// positions have exactly one boundary edge leaving and one arriving; Locked positions never
    /// move.
    /// </summary>
    private enum Kind : byte { Manifold, Border, Locked }

    /// <summary>Simplifies in place; returns the surviving triangle count.</summary>
    internal static int Simplify(ref float[] positions, ref float[] normals, ref float[] uvs, ref int[] indices, int targetTriangles)
    {
        int tcnt = indices.Length / 3;
        // Meshes under 4 triangles, or already at or under the target, return without reassigning
        // any array.
        if (targetTriangles >= tcnt || tcnt < 4) return tcnt;
        targetTriangles = Math.Max(4, targetTriangles);
        int vcnt = positions.Length / 3;

        // wd maps each vertex to the first vertex with bit-identical position, normal and uv; e.g.
        // if vertices 0 and 5 match in all three, wd[5] = 0.
        int[] wd = new int[vcnt];
        var seen = new Dictionary<VKey, int>(vcnt);
        for (int i = 0; i < vcnt; i++)
        {
            var k = new VKey(positions, normals, uvs, i);
            if (seen.TryGetValue(k, out int first)) wd[i] = first; else { seen[k] = i; wd[i] = i; }
        }
        var pos = new int[vcnt];
        var pseen = new Dictionary<PKey, int>(vcnt);
        var pt = new List<double>(vcnt * 3);
        var pcount = new List<int>(vcnt);
        var prep = new List<int>(vcnt);
        for (int i = 0; i < vcnt; i++)
        {
            // Only wedge representatives get their own position id; duplicates copy it. pcount[p]
            // counts distinct wedges at position p, so a value above 1 marks a seam where normal
            // or uv differ.
            if (wd[i] != i) { pos[i] = pos[wd[i]]; continue; }
            var k = new PKey(positions, i);
            if (!pseen.TryGetValue(k, out int p)) { p = pcount.Count; pseen[k] = p; pt.Add(positions[i * 3]); pt.Add(positions[i * 3 + 1]); pt.Add(positions[i * 3 + 2]); pcount.Add(0); prep.Add(i); }
            pos[i] = p;
            pcount[p]++;
        }
        int pn = pcount.Count;

        var w = new Working { pt = pt.ToArray() };
        w.tp = new int[tcnt * 3]; w.tv = new int[tcnt * 3]; w.alive = new bool[tcnt];
        int live = 0;
        for (int t = 0; t < tcnt; t++)
        {
            int v0 = wd[indices[t * 3]], v1 = wd[indices[t * 3 + 1]], v2 = wd[indices[t * 3 + 2]];
            w.tv[t * 3] = v0; w.tv[t * 3 + 1] = v1; w.tv[t * 3 + 2] = v2;
            int p0 = pos[v0], p1 = pos[v1], p2 = pos[v2];
            w.tp[t * 3] = p0; w.tp[t * 3 + 1] = p1; w.tp[t * 3 + 2] = p2;
            // A triangle with two equal position ids is degenerate and is dead from the start.
            w.alive[t] = p0 != p1 && p1 != p2 && p0 != p2;
            if (w.alive[t]) live++;
        }
        // With nothing dropped the arrays come back as given; otherwise Rebuild still runs to
        // remove the degenerate triangles.
        if (live <= targetTriangles) return live == tcnt ? tcnt : Rebuild(ref positions, ref normals, ref uvs, ref indices, w.tv, w.alive);

        w.tris = new List<int>[pn];
        for (int p = 0; p < pn; p++) w.tris[p] = new List<int>(6);
        for (int t = 0; t < tcnt; t++)
            if (w.alive[t]) for (int i = 0; i < 3; i++) w.tris[w.tp[t * 3 + i]].Add(t);

        // Counts each directed edge between position ids, so an edge and its reverse are separate
        // keys.
        var count = new Dictionary<long, int>(live * 3, EdgeComparer.Instance);
        for (int t = 0; t < tcnt; t++)
            if (w.alive[t])
                for (int i = 0; i < 3; i++)
                {
                    long key = EdgeKey(w.tp[t * 3 + i], w.tp[t * 3 + (i + 1) % 3]);
                    count.TryGetValue(key, out int c); count[key] = c + 1;
                }
        w.kind = new Kind[pn]; w.next = new int[pn]; w.prev = new int[pn];
        byte[] inE = new byte[pn], outE = new byte[pn];
        // Seam positions are locked so collapses never have to merge different wedges at one
        // point.
        for (int p = 0; p < pn; p++) { w.next[p] = -1; w.prev[p] = -1; if (pcount[p] > 1) w.kind[p] = Kind.Locked; }
        foreach (var kv in count)
        {
            int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xffffffffL);
            // A directed edge used twice means inconsistent winding or more than two faces on the
            // edge, so both ends are locked.
            if (kv.Value > 1) { w.kind[a] = Kind.Locked; w.kind[b] = Kind.Locked; continue; }
            // An edge whose reverse also exists is interior; the rest are boundary edges, chained
            // a to b through next and prev. The byte counters stop at 255 instead of wrapping.
            if (count.ContainsKey(EdgeKey(b, a))) continue;
            if (inE[a] < 255) inE[a]++;
            if (outE[b] < 255) outE[b]++;
            w.next[a] = b; w.prev[b] = a;
        }
        // A boundary position with several boundary edges leaving or arriving, such as where two
        // boundary loops touch, becomes Locked rather than Border.
        for (int p = 0; p < pn; p++)
            if (w.kind[p] != Kind.Locked && (inE[p] != 0 || outE[p] != 0))
                w.kind[p] = inE[p] == 1 && outE[p] == 1 ? Kind.Border : Kind.Locked;

        // Ten doubles per position hold the upper triangle of a symmetric 4x4 quadric, in the slot
        // order AddPlane writes.
        w.q = new double[pn * 10];
        for (int t = 0; t < tcnt; t++)
        {
            if (!w.alive[t]) continue;
            int a = w.tp[t * 3], b = w.tp[t * 3 + 1], c = w.tp[t * 3 + 2];
            Normal(w.pt, a, b, c, out double nx, out double ny, out double nz, out double len);
            if (len <= 0d) continue;
            nx /= len; ny /= len; nz /= len;
            double d = -(nx * w.pt[a * 3] + ny * w.pt[a * 3 + 1] + nz * w.pt[a * 3 + 2]);
            // len is the cross product length, twice the triangle area, so aw weights each face
            // plane by its area.
            double aw = len * 0.5;
            AddPlane(w.q, a, nx, ny, nz, d, aw);
            AddPlane(w.q, b, nx, ny, nz, d, aw);
            AddPlane(w.q, c, nx, ny, nz, d, aw);
            for (int i = 0; i < 3; i++)
            {
                int a0 = w.tp[t * 3 + i], b0 = w.tp[t * 3 + (i + 1) % 3];
                // Interior edges get no constraint plane.
                if (count.ContainsKey(EdgeKey(b0, a0))) continue;
                double ex = w.pt[b0 * 3] - w.pt[a0 * 3], ey = w.pt[b0 * 3 + 1] - w.pt[a0 * 3 + 1], ez = w.pt[b0 * 3 + 2] - w.pt[a0 * 3 + 2];
                // The constraint plane contains the boundary edge and stands perpendicular to the
                // face, so sliding a border position off its edge line costs error; its weight is
                // ten times the squared edge length, e.g. an edge of length 2 gives 40.
                double px = ey * nz - ez * ny, py = ez * nx - ex * nz, pz = ex * ny - ey * nx;
                double pl = Math.Sqrt(px * px + py * py + pz * pz);
                if (pl <= 0d) continue;
                px /= pl; py /= pl; pz /= pl;
                double pd = -(px * w.pt[a0 * 3] + py * w.pt[a0 * 3 + 1] + pz * w.pt[a0 * 3 + 2]);
                double pw = (ex * ex + ey * ey + ez * ez) * 10d;
                AddPlane(w.q, a0, px, py, pz, pd, pw);
                AddPlane(w.q, b0, px, py, pz, pd, pw);
            }
        }
        count = null;

        bool[] dead = new bool[pn];
        // stamp[p] == pass marks a position already changed in the current pass.
        var stamp = new int[pn];
        int pass = 0;
        w.candCost = new List<float>(live * 3); w.candFrom = new List<int>(live * 3); w.candTo = new List<int>(live * 3);
        w.ring = new List<int>(32); w.ringV = new List<int>(32);
        var pruneDead = new Predicate<int>(t => !w.alive[t]);

        while (live > targetTriangles)
        {
            pass++;
            w.candCost.Clear(); w.candFrom.Clear(); w.candTo.Clear();
            // Every edge of every live triangle is pushed in both directions, so an interior edge
            // appears once per adjacent face; duplicates are harmless because stamps let only one
            // apply.
            for (int t = 0; t < tcnt; t++)
            {
                if (!w.alive[t]) continue;
                for (int i = 0; i < 3; i++)
                {
                    int a = w.tp[t * 3 + i], b = w.tp[t * 3 + (i + 1) % 3];
                    w.Push(a, b); w.Push(b, a);
                }
            }
            if (w.candCost.Count == 0) break;
            var costs = w.candCost.ToArray();
            var order = new int[costs.Length];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            // Array.Sort with keys and items reorders the candidate indices in order alongside the
            // ascending costs.
            Array.Sort(costs, order);

            int applied = 0;
            for (int k = 0; k < order.Length && live > targetTriangles; k++)
            {
                int from = w.candFrom[order[k]], to = w.candTo[order[k]];
                // A position changed earlier in this pass has a stale quadric and neighbourhood
                // compared with these scores, so it waits for the next pass.
                if (dead[from] || dead[to] || stamp[from] == pass || stamp[to] == pass) continue;
                if (!w.Ok(from, to, out int toWedge)) continue;

                foreach (int t in w.tris[from])
                {
                    if (!w.alive[t]) continue;
                    // Triangles containing both ends collapse to degenerate ones and are killed
                    // rather than rewritten.
                    if (w.tp[t * 3] == to || w.tp[t * 3 + 1] == to || w.tp[t * 3 + 2] == to)
                    {
                        w.alive[t] = false; live--;
                        continue;
                    }
                    for (int i = 0; i < 3; i++)
                        if (w.tp[t * 3 + i] == from)
                        {
                            w.tp[t * 3 + i] = to;
                            // The moved corner takes the wedge Ok found at the destination, so uv
                            // and normal stay continuous across the shared edge.
                            w.tv[t * 3 + i] = toWedge;
                        }
                    // Lists may keep dead triangles until the pruning step, which is why every
                    // reader checks alive.
                    w.tris[to].Add(t);
                    for (int i = 0; i < 3; i++) stamp[w.tp[t * 3 + i]] = pass;
                }
                // The destination inherits the removed position's error so later costs still
                // measure distance to the original planes.
                for (int i = 0; i < 10; i++) w.q[to * 10 + i] += w.q[from * 10 + i];
                // A border position only ever collapses into its next or prev neighbour, so
                // splicing it out of the linked boundary keeps the loop closed; if to was
                // next[from], to inherits from's predecessor.
                if (w.kind[from] == Kind.Border)
                {
                    if (w.next[from] == to) { w.prev[to] = w.prev[from]; if (w.prev[from] >= 0) w.next[w.prev[from]] = to; }
                    else if (w.prev[from] == to) { w.next[to] = w.next[from]; if (w.next[from] >= 0) w.prev[w.next[from]] = to; }
                }
                dead[from] = true; w.tris[from] = null;
                stamp[from] = pass; stamp[to] = pass;
                applied++;
            }
            // A pass with no applicable collapse ends simplification even if live is still above
            // the target, which keeps the loop from spinning.
            if (applied == 0) break;
            for (int p = 0; p < pn; p++) if (!dead[p]) w.tris[p].RemoveAll(pruneDead);
        }
        return Rebuild(ref positions, ref normals, ref uvs, ref indices, w.tv, w.alive);
    }

    /// <summary>
    /// Holds per-position state (kind, next, prev, pt, q, tris) and per-triangle state (alive,
    /// three entries each in tp and tv) shared by Simplify, Push and Ok.
    /// </summary>
    private sealed class Working
    {
        public bool[] alive;
        public Kind[] kind;
        public int[] next;
        public int[] prev;
        public double[] pt;
        public double[] q;
        // candidate buffer, emptied between passes rather than rebuilt
        public List<float> candCost;
        public List<int> candFrom;
        public List<int> candTo;
        // per-candidate scratch, cleared at the top of Ok()
        public List<int> ring;
        public List<int> ringV;
        /// <summary>
        /// Triangle lists per position id; set to null once the position is collapsed away.
        /// </summary>
        public List<int>[] tris;
        public int[] tp;
        public int[] tv;

        // a boundary vertex may only move ALONG its own boundary
        internal void Push(int u, int v)
        {
            // Locked positions never move.
            if (kind[u] == Kind.Locked) return;
            if (kind[u] == Kind.Border && next[u] != v && prev[u] != v) return;
            // The cost is v^T Q v at the destination's position, off-diagonal terms doubled
            // because q stores only the upper triangle; collapses always go to an existing
            // position, not a computed optimum.
            double x = pt[v * 3], y = pt[v * 3 + 1], z = pt[v * 3 + 2];
            int o = u * 10;
            double cost = q[o] * x * x + 2 * q[o + 1] * x * y + 2 * q[o + 2] * x * z + 2 * q[o + 3] * x
                        + q[o + 4] * y * y + 2 * q[o + 5] * y * z + 2 * q[o + 6] * y
                        + q[o + 7] * z * z + 2 * q[o + 8] * z + q[o + 9];
            // Rounding can make the quadratic form slightly negative, so it is clamped at zero.
            candCost.Add((float)Math.Max(0d, cost));
            candFrom.Add(u);
            candTo.Add(v);
        }

        /// <summary>
        /// Accepts a collapse of u into v, returning in wedge the destination wedge the moved
        /// corners should take.
        /// </summary>
        internal bool Ok(int u, int v, out int wedge)
        {
            wedge = -1;
            ring.Clear(); ringV.Clear();
            int seams = 0;
            foreach (int t in tris[u])
            {
                if (!alive[t]) continue;
                // k is u's corner; a and b follow it in winding order, so the normals below keep
                // the face orientation.
                int k = tp[t * 3] == u ? 0 : tp[t * 3 + 1] == u ? 1 : 2;
                int a = tp[t * 3 + (k + 1) % 3], b = tp[t * 3 + (k + 2) % 3];
                if (a == v || b == v)
                {
                    seams++;
                    // All faces on the edge must show the same wedge at v, otherwise a single
                    // replacement wedge would tear a seam.
                    int cand = tv[t * 3 + (a == v ? (k + 1) % 3 : (k + 2) % 3)];
                    if (wedge < 0) wedge = cand;
                    else if (wedge != cand) return false;
                    continue;
                }
                if (!ring.Contains(a)) ring.Add(a);
                if (!ring.Contains(b)) ring.Add(b);
                // would moving u to v reverse or squash this face?
                Normal(pt, u, a, b, out double nix, out double niy, out double niz, out double ilen);
                Normal(pt, v, a, b, out double njx, out double njy, out double njz, out double jlen);
                if (ilen <= 0d) continue;
                // Rejects moves that shrink a face to near zero area, or turn its normal by more
                // than about 78 degrees (cosine below 0.2).
                if (jlen <= 1e-12 * ilen) return false;
                if ((nix * njx + niy * njy + niz * njz) / (ilen * jlen) < 0.2) return false;
            }
            // The edge must lie on one live face on a border or two in the interior.
            if (seams == 0 || seams > 2 || wedge < 0) return false;
            foreach (int t in tris[v])
            {
                if (!alive[t]) continue;
                for (int k = 0; k < 3; k++)
                {
                    int a = tp[t * 3 + k];
                    if (a != v && a != u && !ringV.Contains(a)) ringV.Add(a);
                }
            }
            // Any common neighbour of u and v other than the opposite corners of their shared
            // faces would pinch the surface after the collapse. E.g. on an interior edge with
            // opposite corners c and d, both appear in ring and ringV, shared reaches 2, and the
            // two subtractions bring it to 0.
            int shared = 0;
            foreach (int a in ring) if (ringV.Contains(a)) shared++;
            foreach (int t in tris[u])
            {
                if (!alive[t]) continue;
                if (tp[t * 3] != v && tp[t * 3 + 1] != v && tp[t * 3 + 2] != v) continue;
                for (int k = 0; k < 3; k++)
                {
                    int a = tp[t * 3 + k];
                    if (a != u && a != v && ring.Contains(a)) shared--;
                }
            }
            return shared <= 0;
        }
    }

    /// <summary>
    /// Runs the packed edge key through Mix so both ids affect the bucket.
    /// </summary>
    private sealed class EdgeComparer : IEqualityComparer<long>
    {
        internal static readonly EdgeComparer Instance = new EdgeComparer();
        public bool Equals(long a, long b) => a == b;
        public int GetHashCode(long k) => Mix((ulong)k);
    }

    /// <summary>
    /// Compares positions by exact float bit pattern, so only exactly equal coordinates weld.
    /// </summary>
    private readonly struct PKey : IEquatable<PKey>
    {
        private readonly int _x, _y, _z;
        internal PKey(float[] p, int i) { _x = Bits(p[i * 3]); _y = Bits(p[i * 3 + 1]); _z = Bits(p[i * 3 + 2]); }
        public bool Equals(PKey o) => _x == o._x && _y == o._y && _z == o._z;
        public override bool Equals(object o) => o is PKey k && Equals(k);
        public override int GetHashCode() => Mix(((ulong)(uint)_x << 32 | (uint)_y) ^ ((ulong)(uint)_z * 0x9E3779B97F4A7C15ul));
    }

    private readonly struct VKey : IEquatable<VKey>
    {
        private readonly PKey _p; private readonly int _nx, _ny, _nz, _u, _v;
        internal VKey(float[] p, float[] n, float[] uv, int i)
        {
            _p = new PKey(p, i);
            // A null normal or uv array contributes zeros, so vertices then match on the remaining
            // attributes alone.
            _nx = n != null ? Bits(n[i * 3]) : 0; _ny = n != null ? Bits(n[i * 3 + 1]) : 0; _nz = n != null ? Bits(n[i * 3 + 2]) : 0;
            _u = uv != null ? Bits(uv[i * 2]) : 0; _v = uv != null ? Bits(uv[i * 2 + 1]) : 0;
        }
        public bool Equals(VKey o) => _p.Equals(o._p) && _nx == o._nx && _ny == o._ny && _nz == o._nz && _u == o._u && _v == o._v;
        public override bool Equals(object o) => o is VKey k && Equals(k);
        public override int GetHashCode() => _p.GetHashCode() ^ Mix(((ulong)(uint)_nx << 32 | (uint)_ny) ^ ((ulong)(uint)_nz * 0x9E3779B97F4A7C15ul) ^ ((ulong)(uint)_u << 21) ^ ((ulong)(uint)_v * 0xC2B2AE3D27D4EB4Ful));
    }

    /// <summary>Drop the dead triangles, compact surviving vertices.</summary>
    private static int Rebuild(ref float[] positions, ref float[] normals, ref float[] uvs, ref int[] indices, int[] tv, bool[] alive)
    {
        // New vertex ids follow the first use by a surviving corner, so wedges no live triangle
        // references are dropped.
        int n = alive.Length;
        var map = new Dictionary<int, int>();
        var remap = new List<int>(n * 3);
        for (int t = 0; t < n; t++)
        {
            if (!alive[t]) continue;
            for (int i = 0; i < 3; i++)
            {
                int v = tv[t * 3 + i];
                if (!map.TryGetValue(v, out int o)) { o = map.Count; map[v] = o; }
                remap.Add(o);
            }
        }
        int vc = map.Count;
        var np = new float[vc * 3];
        var nn = normals != null ? new float[vc * 3] : null;
        var nu = uvs != null ? new float[vc * 2] : null;
        foreach (var kv in map)
        {
            int o = kv.Value, v = kv.Key;
            np[o * 3] = positions[v * 3]; np[o * 3 + 1] = positions[v * 3 + 1]; np[o * 3 + 2] = positions[v * 3 + 2];
            if (nn != null) { nn[o * 3] = normals[v * 3]; nn[o * 3 + 1] = normals[v * 3 + 1]; nn[o * 3 + 2] = normals[v * 3 + 2]; }
            if (nu != null) { nu[o * 2] = uvs[v * 2]; nu[o * 2 + 1] = uvs[v * 2 + 1]; }
        }
        // All four arrays are replaced; normals and uvs stay null if they came in null.
        positions = np; normals = nn; uvs = nu;
        indices = remap.ToArray();
        return indices.Length / 3;
    }

    /// <summary>
    /// Packs a directed edge with a in the high and b in the low 32 bits; the decoding in Simplify
    /// relies on ids being non-negative.
    /// </summary>
    private static long EdgeKey(int a, int b) => ((long)a << 32) | (uint)b;

    /// <summary>
    /// Shift-xor and multiply rounds spread every input bit into the low bits used for buckets.
    /// </summary>
    private static int Mix(ulong x)
    {
        x ^= x >> 33; x *= 0xff51afd7ed558ccdul;
        x ^= x >> 33; x *= 0xc4ceb9fe1a85ec53ul;
        x ^= x >> 33;
        return (int)x;
    }

    /// <summary>
    /// Returns the unnormalized (b-a) x (c-a), whose direction follows the winding and whose length
    /// is twice the area.
    /// </summary>
    private static void Normal(double[] p, int a, int b, int c, out double nx, out double ny, out double nz, out double len)
    {
        double ux = p[b * 3] - p[a * 3], uy = p[b * 3 + 1] - p[a * 3 + 1], uz = p[b * 3 + 2] - p[a * 3 + 2];
        double vx = p[c * 3] - p[a * 3], vy = p[c * 3 + 1] - p[a * 3 + 1], vz = p[c * 3 + 2] - p[a * 3 + 2];
        nx = uy * vz - uz * vy; ny = uz * vx - ux * vz; nz = ux * vy - uy * vx;
        len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
    }

    private static void AddPlane(double[] q, int p, double a, double b, double c, double d, double w)
    {
        // Adds w times the outer product of plane (a,b,c,d), stored as aa, ab, ac, ad, bb, bc, bd,
        // cc, cd, dd.
        int o = p * 10;
        q[o] += w * a * a;      q[o + 1] += w * a * b;  q[o + 2] += w * a * c;  q[o + 3] += w * a * d;
        q[o + 4] += w * b * b;  q[o + 5] += w * b * c;  q[o + 6] += w * b * d;
        q[o + 7] += w * c * c;  q[o + 8] += w * c * d;
        q[o + 9] += w * d * d;
    }

    /// <summary>IEEE sign bit folded, so +0 and -0 weld.</summary>
    private static int Bits(float f) => f == 0f ? 0 : BitConverter.SingleToInt32Bits(f);
}
