/*
 * Collects the area-weighted surface of terrain colliders inside a box volume and hands out random
 * spawn points on it. Collect reads readable mesh colliders triangle by triangle. Other colliders
 * are sampled with rays, when allowed. Each piece is then filtered through a rock filter, shape
 * masks and an open sky check, and the pieces are turned into a running-area table. GetRandomPoint
 * either binary-searches that table directly or, when StableAttempts is set, goes through a cell
 * grid built by BuildCells, so a placement depends only on its attempt seed. ColliderOrder gives
 * the scanned colliders a fixed order, so the same scene yields the same table.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;
using Unity.Jobs;

namespace LorviNex.Build
{
    /// <summary>
    /// Two picking modes share one collected surface: a single area-weighted table over all
    /// triangles, or, with StableAttempts, per-cell tables drawn through PickCell.
    /// </summary>
    public class ForgeSurfaceSpawner : ForgeSpawner {

        /// <summary>
        /// Triangles are kept only if their centre lies in this box, and the box also spans the
        /// cell grid used for stable picks.
        /// </summary>
        public Bounds volume;
        /// <summary>
        /// Colliders without a readable mesh are sampled with rays only when this is set; otherwise
        /// they add nothing.
        /// </summary>
        public bool includeObjects;

        /// <summary>
        /// Colliders to scatter over instead of those found in <see cref="volume"/>.
        /// <c>null</c> scans the volume.
        /// </summary>
        internal MeshCollider[] rockColliders;
        /// <summary>
        /// When set, a triangle must pass Accepts on its centre and normal, and it keeps its
        /// collider so the final re-cast hits only that collider.
        /// </summary>
        internal RockSurfaceFilter rockFilter;

        /// <summary>
        /// a is the first vertex, ab and ac are the edges from it, and n is the unit normal; cum
        /// first holds the area, then the running area total.
        /// </summary>
        struct Tri { public Vector3 a, ab, ac, n; public float cum; public Collider col; }
        /// <summary>
        /// Triangles that survived collection, in collection order; the array can be longer than
        /// _count.
        /// </summary>
        private Tri[]         _tris;
        private int           _count;
        private float         _total;
        /// <summary>
        /// Set at the start of Collect and cleared by Forget; picking collects lazily while this is
        /// false.
        /// </summary>
        private bool          _ready;

        // --- reproducible scatter (ForgeSpawner.StableAttempts) ------------------------------
        //
        // With StableAttempts the collected surface is sorted into grid cells in a canonical order,
        // so a placement depends only on its own attempt seed, not on how many attempts came before.
        internal const float CellSize = 16f;

        /// <summary>area one cell can hold at most, in m² – the rest of a busier cell goes unplaced</summary>
        private const float CellCapacity = 4096f;

        // a cell's triangles are the range start..start+count-1 in _cellTris
        struct Cell { public int start, count; public float area; }

        // cells of the surface by key, and the bounding grid of the volume
        private Dictionary<long, Cell> _cells;
        /// <summary>
        /// All triangles grouped cell by cell; inside a cell, cum restarts at zero, so it is the
        /// running area within that cell.
        /// </summary>
        private Tri[] _cellTris;
        /// <summary>
        /// First cell column and row of the volume, its width and depth in cells, and their
        /// product, which is the range PickCell draws from.
        /// </summary>
        private long _cx0, _cz0, _nx, _nz, _ncells;

        /// <summary>
        /// Most cell draws <see cref="PickCell"/> makes before giving up.
        /// </summary>
        private const int MaxDraws = 20000;

        /// <summary>
        /// Content fingerprint per cell (triangle geometry in order).
        /// </summary>
        internal Dictionary<long, ulong> CellHashes;
        /// <summary>
        /// Summed triangle area per cell, before the capacity cap is applied.
        /// </summary>
        internal Dictionary<long, float> CellAreas;
        /// <summary>number of cells whose area exceeds <see cref="CellCapacity"/></summary>
        internal int CappedCells;

        // rays per batch of the open sky check
        private const int SkyBatch = 65536;
        /// <summary>
        /// Build-time list of pieces, indexed the same as _probePos; it only lives during Collect.
        /// </summary>
        private Tri[] _buf;
        private int _n;

        // centre of each triangle, for the raycasts of the open sky check
        private Vector3[] _probePos;

        /// <summary>
        /// Only sector, polygon and circle masks; they are tested per triangle while collecting.
        /// </summary>
        private readonly List<PropSpawnerConstraint> _shapeMasks = new List<PropSpawnerConstraint>();
        private readonly List<ForgeOpenSky> _skies = new List<ForgeOpenSky>();
        /// <summary>
        /// Set by a ForgeAvoidProps constraint; prop colliders are then skipped during collection.
        /// </summary>
        private bool _avoidProps;
        /// <summary>
        /// One SpawnData reused for every mask test, so shape checks allocate nothing per triangle.
        /// </summary>
        private PropSpawner.SpawnData _probe;

        /// <summary>
        /// Chooses batched RaycastCommand jobs over one Physics.Raycast per triangle in the open
        /// sky check.
        /// </summary>
        internal static bool BatchSky = true;

        /// <summary>
        /// Drops the collected surface so that the next pick collects again; the cell statistics
        /// are left as they are.
        /// </summary>
        internal void Forget() { _ready = false; _tris = null; _count = 0; _buf = null; _probePos = null; _probe = null; _cells = null; _cellTris = null; }
        internal bool Collected { get { return _ready; } }
        internal void EnsureCollected()
        {
            // Collect reseeds and consumes UnityEngine.Random when sampling, so the caller's
            // random state is saved and restored around it, even if collecting throws.
            if (_ready) return; var before = UnityEngine.Random.state;
            try { Collect(); } finally { UnityEngine.Random.state = before; }
        }

        /// <summary>
        /// A cell of the surface by its grid coordinates.
        /// </summary>
        internal static long CellKey(long x, long y, long z)
            => ((x + (1L << 20)) << 42) | ((y + (1L << 20)) << 21) | (z + (1L << 20));

        /// <summary>
        /// Floor, not truncation, so negatives map down: -0.5 gives cell -1, 15.9 gives 0 and 16
        /// gives 1.
        /// </summary>
        private static long CellOf(float v)
            => (long)Math.Floor(v / CellSize);

        /// <summary>
        /// The candidate of a given attempt without deciding on anything (attempt-pure sibling of
        /// <see cref="GetRandomPoint"/>).
        /// </summary>
        internal bool SimulatePick(int attempt, List<(long key, float value)> visited, out Vector3 point)
        {
            // Seeds the global generator itself and leaves it in the post-draw state; no raycast
            // is made, so the point lies on the triangle, not on the re-cast surface.
            point = default;
            UnityEngine.Random.InitState(AttemptSeed(RunSeed, attempt, 0));
            if (!PickCell(visited, out var tri)) return false;
            float u = UnityEngine.Random.value, v = UnityEngine.Random.value;
            // Folds a point from the far half of the parallelogram back into the triangle, e.g.
            // u=0.7, v=0.6 becomes 0.3, 0.4.
            if (u + v > 1f) { u = 1f - u; v = 1f - v; }
            point = tri.a + tri.ab * u + tri.ac * v;
            return true;
        }

        /// <summary>The cell draw only (a cell of the bounding grid, then a position within its capacity); the attempt is
        /// already seeded.</summary>
        private bool PickCell(List<(long key, float value)> visited, out Tri tri)
        {
            // The pick fails at once when no cells were built or the volume spans no cells.
            tri = default; if (_cells == null || _cells.Count == 0 || _ncells <= 0) return false;
            // Every draw consumes exactly two random values whatever its outcome, so the result
            // follows from the seed alone. A cell is accepted with chance proportional to
            // min(area, CellCapacity).
            for (int draw = 0; draw < MaxDraws; draw++)
            {
                float u = UnityEngine.Random.value, v = UnityEngine.Random.value;
                long k = (long)(u * _ncells);        // 0…1 onto a cell of the bounding grid
                if (k >= _ncells) k = _ncells - 1;   // u can reach exactly 1
                // The flat index walks rows of _nx cells: with _nx = 3 and k = 7, the cell is
                // column _cx0+1, row _cz0+2.
                long key = CellKey(_cx0 + k % _nx, 0, _cz0 + k / _nx);
                float pos = v * CellCapacity;        // position within the cell's capacity
                visited?.Add((key, pos));
                // Every drawn key and position is recorded before the check, including rejected
                // ones, so a caller can replay the whole draw sequence.
                if (!_cells.TryGetValue(key, out var cell) || pos >= cell.area) continue; // empty cell or beyond its area: redraw
                int lo = cell.start, hi = cell.start + cell.count - 1;
                // Binary search for the first triangle in the cell whose running area reaches pos,
                // so each triangle is hit in proportion to its area.
                while (lo < hi)
                {
                    int m = (lo + hi) >> 1;
                    if (_tris == null || _cellTris[m].cum < pos) lo = m + 1; else hi = m;
                }
                tri = _cellTris[lo]; return true;
            }
            // All MaxDraws draws landed on empty cells or beyond a cell's area.
            return false;
        }

        /// <summary>
        /// Sorts the surface into cells in canonical order and computes a content fingerprint per cell.
        /// </summary>
        private void BuildCells(float[] areas)
        {
            // Groups triangle indices by the cell of their centroid in x and z; y is always 0, so
            // cells are columns.
            var dict = new Dictionary<long, List<int>>();
            for (int i = 0; i < _count; i++)
            {
                var t = _tris[i];
                Vector3 c = t.a + (t.ab + t.ac) / 3f;
                long key = CellKey(CellOf(c.x), 0, CellOf(c.z));
                if (!dict.TryGetValue(key, out var list)) dict[key] = list = new List<int>(8);
                list.Add(i);
            }
            // Sorted keys fix the cell layout in _cellTris; x occupies the top bits, so cells run
            // by x first, then z.
            var keys = new List<long>(dict.Keys); keys.Sort();
            _cellTris = new Tri[_count];
            _cells = new Dictionary<long, Cell>(keys.Count);
            CellHashes = new Dictionary<long, ulong>(keys.Count);
            CellAreas = new Dictionary<long, float>(keys.Count);
            CappedCells = 0;
            int start = 0;
            foreach (long key in keys)
            {
                var list = dict[key];
                // Sorting by geometry removes any dependence on collider or collection order
                // within a cell.
                list.Sort((a, b) => CompareTri(_tris[a], areas[a], _tris[b], areas[b]));
                float cum = 0f; ulong h = 14695981039346656037UL; // FNV offset basis
                int s0 = start;
                foreach (int i in list)
                {
                    var t = _tris[i]; cum += areas[i]; t.cum = cum; _cellTris[start++] = t;
                    // The fingerprint covers every triangle's vertices, edges, normal and area in
                    // sorted order, so a cell hashes equal only if its content matches bit for
                    // bit.
                    h = Mix(h, t.a); h = Mix(h, t.ab); h = Mix(h, t.ac); h = Mix(h, t.n); h = Mix(h, areas[i]);
                }
                // A capped cell still keeps all its triangles, but PickCell never draws a position
                // beyond CellCapacity.
                if (cum > CellCapacity) CappedCells++;
                _cells[key] = new Cell { start = s0, count = list.Count, area = cum }; CellHashes[key] = h; CellAreas[key] = cum;
            }
            // The grid comes from the volume, not from the occupied cells. A volume from x = -20
            // to 40 covers columns -2 to 2, so _nx = 5.
            _cx0 = CellOf(volume.min.x); _cz0 = CellOf(volume.min.z);
            _nx = CellOf(volume.max.x) - _cx0 + 1; _nz = CellOf(volume.max.z) - _cz0 + 1;
            _ncells = _nx * _nz;
        }

        /// <summary>
        /// Ordering keys: centroid, then area, then normal, then the first vertex; triangles equal
        /// in all of them compare as 0.
        /// </summary>
        private static int CompareTri(Tri a, float areaA, Tri b, float areaB)
        {
            Vector3 ca = a.a + (a.ab + a.ac) / 3f, cb = b.a + (b.ab + b.ac) / 3f;
            int c;
            if ((c = ca.x.CompareTo(cb.x)) != 0 || (c = ca.y.CompareTo(cb.y)) != 0 || (c = ca.z.CompareTo(cb.z)) != 0) return c;
            if ((c = areaA.CompareTo(areaB)) != 0) return c;
            if ((c = a.n.x.CompareTo(b.n.x)) != 0 || (c = a.n.y.CompareTo(b.n.y)) != 0 || (c = a.n.z.CompareTo(b.n.z)) != 0) return c;
            // fall back to the first vertex
            if ((c = a.a.x.CompareTo(b.a.x)) != 0 || (c = a.a.y.CompareTo(b.a.y)) != 0) return c;
            return a.a.z.CompareTo(b.a.z);
        }

        private static ulong Mix(ulong h, Vector3 v) => Mix(Mix(Mix(h, v.x), v.y), v.z);
        /// <summary>
        /// FNV-1a over the four bytes of the float's bit pattern, low byte first, so 0f and -0f
        /// hash differently.
        /// </summary>
        private static ulong Mix(ulong h, float f)
        {
            uint b = (uint)BitConverter.SingleToInt32Bits(f);
            for (int i = 0; i < 4; i++) { h ^= (b >> (8 * i)) & 0xFF; h *= 1099511628211UL; }
            return h; // FNV-1a
        }

        /// <summary>
        /// Stable fingerprint of a collider from its bounds and name, used to seed its sampling.
        /// </summary>
        private static int ColliderSalt(Collider col)
        {
            // Mixes the world bounds centre and size, then each UTF-16 character of the object
            // name, and folds the 64-bit hash into an int by XORing its halves.
            var b = col.bounds;
            ulong h = 14695981039346656037UL;
            h = Mix(h, b.center); h = Mix(h, b.size);
            string nm = col.gameObject.name ?? "";
            for (int i = 0; i < nm.Length; i++) { h ^= nm[i]; h *= 1099511628211UL; }
            return (int)(h ^ (h >> 32));
        }

        private void Collect()
        {
            // Marked collected before any work, so a failure midway does not make the next pick
            // try again.
            _ready = true;
            var stopwatch = Stopwatch.StartNew();
            using (BuildClock.Step("Oberflächen einsammeln"))
            {
                // The build buffers start at 4096 entries and double in Add as needed.
                _n = 0; _buf = new Tri[4096]; _probePos = new Vector3[4096];
                SplitMasks(); // proper distribution of constraints
                // Colliders passed in through rockColliders are used in the given order; only
                // scanned results get the canonical sort.
                Collider[] found = rockColliders ?? Physics.OverlapBox(volume.center, volume.extents, Quaternion.identity, ForgeMasks.TerrainMap, QueryTriggerInteraction.Ignore);
                // deterministic enumeration instead of traversal order
                if (rockColliders == null) ColliderOrder.Sort(found);
                // vertices and triangles per shared mesh
                var meshData = new Dictionary<Mesh, (Vector3[] verts, int[] tris)>();
                // One world-space vertex buffer is reused across colliders and grown to at least
                // the largest mesh, with a minimum of 1024.
                Vector3[] world = null;

                for (int k = 0; k < found.Length; k++)
                {
                    NetKeepAlive.Tick();
                    Collider col = found[k];
                    // Props are skipped before any mesh work when an avoid-props constraint is
                    // present.
                    if (_avoidProps && ForgeScatterLayers.IsProp(col)) continue; // against props on top of rock
                    Mesh sharedMesh = (col as MeshCollider)?.sharedMesh;
                    if (sharedMesh == null || !sharedMesh.isReadable)
                    {
                        // not readable → sample surface points with rays cast inward from outside the bounds
                        if (includeObjects)
                        {
                            // Each collider seeds from its own salt, so its samples do not depend
                            // on how many colliders came before it.
                            if (StableAttempts) UnityEngine.Random.InitState(AttemptSeed(RunSeed, 0, ColliderSalt(col)));
                            Sample(col);
                        }
                        continue;
                    }
                    // The vertex and index arrays are read once per shared mesh, even when many
                    // colliders use it.
                    if (!meshData.TryGetValue(sharedMesh, out var data))
                    {
                        meshData[sharedMesh] = data = (sharedMesh.vertices, sharedMesh.triangles);
                    }
                    var verts = data.verts;
                    var tris = data.tris;
                    var localToWorld = col.transform.localToWorldMatrix;
                    if (world == null || world.Length < verts.Length)
                    {
                        world = new Vector3[Mathf.Max(verts.Length, 1024)];
                    }
                    for (int i = 0; i < verts.Length; i++) world[i] = localToWorld.MultiplyPoint3x4(verts[i]);
                    // t + 2 < Length ignores a trailing incomplete index triple.
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        // t steps by 3, so this fires when t is a multiple of 65536, which is once
                        // every 65536 triangles.
                        if ((t & 0xFFFF) == 0) NetKeepAlive.Pump(false);
                        Vector3 a = world[tris[t]], b = world[tris[t + 1]], c = world[tris[t + 2]];
                        Vector3 tc = (a + b + c) / 3f;
                        // Only the centroid has to lie inside the volume, so kept triangles can
                        // reach past its faces.
                        if (!volume.Contains(tc)) continue;
                        Vector3 n = Vector3.Cross(b - a, c - a);
                        // Half the cross product's length is the triangle area; e.g. legs of 1 m
                        // and 2 m at a right angle give 1 m².
                        float area = n.magnitude * 0.5f;
                        if (area < 0.02f) { continue; } // degenerate triangle (side point/line)
                        Vector3 nn = n.normalized;
                        if (rockFilter != null && !rockFilter.Accepts(tc, nn)) continue; // rock filter
                        if (!PassesShapes(tc, nn)) continue; // shape masks, decided on the triangle's centre
                        // cum carries the raw area until the running total is built below.
                        Add(new Tri { a = a, ab = b - a, ac = c - a, n = nn, cum = area, col = rockFilter != null ? col : null }, tc);
                    }
                }

                // CheckSky indexes _buf and _probePos by build order, so it must run before the
                // compaction loop below rewrites _buf.
                bool[] keep = CheckSky(out int skyRays, out int skySamples, out int skyMismatch);
                float total = 0f; int count = 0;
                // Raw areas, compacted in step with the kept triangles, for BuildCells.
                float[] oracle = StableAttempts ? new float[_n] : null;
                for (int i = 0; i < _n; i++)
                {
                    if (keep != null && !keep[i]) continue;
                    // Turns areas into a running total, e.g. areas 2, 3, 5 give cum 2, 5, 10 and
                    // _total 10.
                    var t = _buf[i]; if (oracle != null) oracle[count] = t.cum; total += t.cum; t.cum = total;
                    _buf[count++] = t;
                }
                _tris = _buf; _count = count; _total = total;
                if (oracle != null) BuildCells(oracle);
                // The picking arrays survive, but From and Covered rely on these buffers and only
                // work during collection.
                _buf = null; _probePos = null; _probe = null; // release build buffers
                Plugin.Trace($"[Forge] Oberflächen-Streuer '{name}': {_count} Flächenstücke aus {found.Length} Kollidern in {stopwatch.ElapsedMilliseconds} ms eingesammelt"
                    + (skyRays > 0 ? $" (Himmelsprüfung gestapelt: {skyRays} Strahlen" + (skySamples > 0 ? $", Stichprobe {skySamples} mit {skyMismatch} Abweichung(en)" : "") + ")." : "."));
            }
        }

        private void Add(Tri tri, Vector3 pos)
        {
            // Both arrays double together so indices keep matching between them.
            if (_n == _buf.Length) { Array.Resize(ref _buf, _n * 2); Array.Resize(ref _probePos, _n * 2); }
            _buf[_n] = tri; _probePos[_n] = pos; _n++;
        }

        /// <summary>Fallback for colliders without a readable mesh: rays from outside the bounds towards the middle.</summary>
        private void Sample(Collider col)
        {
            // surface of the bounding box; one ray per ≈ 24 m², each hit weighted with a quarter of its share
            var b = col.bounds;
            // The sampled surface is the collider's bounding box, not its mesh.
            if (!b.Intersects(volume)) return;
            var s = b.size;
            float area = 2f * (s.x * s.y + s.y * s.z + s.z * s.x);
            if (area < 1f) return;
            // One ray per 24 m², between 4 and 40 rays. A 10×4×6 box has 248 m², which gives 10
            // rays worth 6.2 m² each.
            int samples = Mathf.Clamp(Mathf.RoundToInt(area / 24f), 4, 40);
            float each = area * 0.25f / samples;
            Vector3 mid = b.center;
            for (int i = 0; i < samples; i++)
            {
                // Flattening y keeps the ray origins mostly around the sides rather than above and
                // below.
                Vector3 outside = UnityEngine.Random.onUnitSphere; outside.y *= 0.25f; outside = outside.normalized;
                // Starting one metre past the bounds' half-diagonal places the origin outside the
                // box.
                Vector3 origin = mid + outside * (b.extents.magnitude + 1f);
                origin.y = Mathf.Lerp(b.min.y, b.max.y, UnityEngine.Random.value);
                // The ray is horizontal towards the vertical axis through the box centre, and long
                // enough to cross the whole box.
                if (col.Raycast(new Ray(origin, (new Vector3(mid.x, origin.y, mid.z) - origin).normalized), out var hit, b.extents.magnitude * 2f + 2f)
                    && volume.Contains(hit.point) && PassesShapes(hit.point, hit.normal))
                {
                    // A hit becomes a zero-size piece, so any pick on it returns the hit point
                    // itself, weighted with area each.
                    Add(new Tri { a = hit.point, ab = Vector3.zero, ac = Vector3.zero, n = hit.normal, cum = each }, hit.point);
                }
            }
        }

        private void SplitMasks()
        {
            // Clearing first lets repeated collections rebuild the mask split from the current
            // constraints.
            _shapeMasks.Clear(); _skies.Clear(); _avoidProps = false;
            _probe = new PropSpawner.SpawnData { spawnerTransform = transform };
            // Without constraints, the probe is still created, because PassesShapes and the
            // re-cast code may use it.
            if (constraints == null) return;
            foreach (var m in constraints)
            {
                if (m == null || m.Muted) continue;
                if (m is ForgeAvoidProps) { _avoidProps = true; continue; }
                if (m is ForgeOpenSky sky) { _skies.Add(sky); continue; }
                // Constraints of other types play no part in collection.
                if (m is ForgeSectorMask || m is ForgePolygonMask || m is PSC_CircleMask) _shapeMasks.Add(m);
            }
        }

        private bool PassesShapes(Vector3 pos, Vector3 normal)
        {
            if (_shapeMasks.Count == 0) return true;
            // Masks see the piece as if a ray had come straight down onto it against its normal.
            _probe.pos = pos; _probe.normal = normal; _probe.rayDir = -normal;
            for (int i = 0; i < _shapeMasks.Count; i++) if (!_shapeMasks[i].CheckConstraint(_probe)) return false;
            return true;
        }

        /// <summary>
        /// The open sky check of all collected triangles: batched raycasts with <see cref="BatchSky"/>,
        /// otherwise one raycast per triangle.</summary>
        private bool[] CheckSky(out int rays, out int samples, out int mismatches)
        {
            rays = 0; samples = 0; mismatches = 0;
            // Null means keep all; the caller's compaction loop treats it that way.
            if (_skies.Count == 0 || _n == 0) return null;
            var keep = new bool[_n];
            for (int i = 0; i < _n; i++) keep[i] = true;
            bool spot = Plugin.Verbose != null && Plugin.Verbose.Value;
            // Sky constraints combine: a piece must pass every one of them to stay.
            foreach (var m in _skies)
            {
                if (!BatchSky)
                {
                    // Covered means something lies within sky.up above the lifted point; inverted
                    // constraints keep only covered pieces instead.
                    for (int i = 0; i < _n; i++) { NetKeepAlive.Tick(); if (keep[i] && Covered(m, i) != m.inverted) keep[i] = false; }
                    continue;
                }
                // Terrain layer, one hit per ray, triggers ignored, and back faces as the physics
                // settings currently say.
                var query = new QueryParameters(ForgeMasks.Terrain, false, QueryTriggerInteraction.Ignore, Physics.queriesHitBackfaces);
                for (int begin = 0; begin < _n; begin += SkyBatch)
                {
                    NetKeepAlive.Pump(false);
                    // The last batch takes the remainder, e.g. 150000 pieces give batches of
                    // 65536, 65536 and 18928.
                    int size = Mathf.Min(SkyBatch, _n - begin);
                    // Persistent native arrays are disposed in the finally, even when scheduling
                    // throws.
                    var commands = new NativeArray<RaycastCommand>(size, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                    var result = new NativeArray<RaycastHit>(size, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                    try
                    {
                        for (int i = 0; i < size; i++) commands[i] = new RaycastCommand(From(m, begin + i), Vector3.up, query, m.up);
                        // At least 256 commands per job and one hit per ray; Complete blocks until
                        // all the results are written.
                        RaycastCommand.ScheduleBatch(commands, result, 256, 1, default(JobHandle)).Complete();
                        rays += size;
                        for (int i = 0; i < size; i++)
                        {
                            int tri = begin + i;
                            var h = result[i];
                            // An empty result slot has collider id 0, so a non-zero id counts as a
                            // hit.
                            bool hit = h.colliderInstanceID != 0;
                            if (hit && h.distance <= 0.001f)
                            {
                                // ray began inside a collider: decide with the single raycast instead
                                hit = Covered(m, tri);
                            }
                            else if (spot && (tri & 63) == 0)
                            {
                                samples++;
                                if (Covered(m, tri) != hit) mismatches++;
                            }
                            if (m.inverted ? !hit : hit) keep[tri] = false;
                        }
                    }
                    finally { commands.Dispose(); result.Dispose(); }
                }
            }
            if (mismatches > 0) Plugin.Log.LogWarning($"[Forge] Oberflächen-Streuer '{name}': gestapelte Himmelsprüfung weicht in {mismatches} von {samples} Stichproben vom Einzelstrahl ab – verwendet wird weiter der Stapel; mit BatchSky = false gäbe es an diesen Stellen ein anderes Ergebnis.");
            return keep;
        }

        /// <summary>
        /// The probe point is the triangle centre, or the hit point for sampled pieces, lifted
        /// along its normal by the constraint's offset.
        /// </summary>
        private Vector3 From(ForgeOpenSky sky, int k) => _probePos[k] + _buf[k].n * sky.offset;
        private bool Covered(ForgeOpenSky sky, int k) => Physics.Raycast(From(sky, k), Vector3.up, sky.up, ForgeMasks.Terrain, QueryTriggerInteraction.Ignore);

        // Generation
        public override PropSpawner.SpawnData GetRandomPoint()
        {
            // An exhausted spawner returns nothing before any collection work.
            if (OutOfPatience()) return null;
            if (!_ready)
            {
                // In stable mode the random state is shielded from collecting; otherwise
                // collecting consumes random values before the draw below.
                if (StableAttempts) EnsureCollected(); else Collect();
                ResetPatience(); // collecting takes time; it does not count against patience
            }
            // An empty or zero-area surface yields no point.
            if (_tris == null || _count == 0 || _total <= 0f) return null;
            Tri tri;
            if (StableAttempts)
            {
                if (!PickCell(null, out tri)) return null; // empty bounding grid / no remainder in the cells
            }
            else
            {
                // The target lies in [0, _total]. The first triangle whose running total reaches
                // it is chosen, e.g. cum 2, 5, 10 and target 6.3 pick index 2.
                float target = UnityEngine.Random.value * _total;
                int lo = 0, hi = _count - 1;
                while (lo < hi)
                {
                    int m = (lo + hi) >> 1;
                    if (_tris[m].cum < target) lo = m + 1; else hi = m;
                }
                tri = _tris[lo];
            }
            float u = UnityEngine.Random.value, v = UnityEngine.Random.value;
            if (u + v > 1f) { u = 1f - u; v = 1f - v; }
            Vector3 p = tri.a + tri.ab * u + tri.ac * v;
            // re-cast onto the surface from 0.75 m above the sampled point
            bool hit = tri.col != null
                ? tri.col.Raycast(new Ray(p + tri.n * 0.75f, -tri.n), out var h, 2f)
                : Physics.Raycast(p + tri.n * 0.75f, -tri.n, out h, 2f, ForgeMasks.TerrainMap, QueryTriggerInteraction.Ignore);
            // When the re-cast misses, the position stays on the triangle and hit holds the
            // default hit; placement keeps the barycentric pair.
            return new PropSpawner.SpawnData
            {
                pos = hit ? h.point : p,
                normal = tri.n,
                rayDir = -tri.n,
                hit = h,
                spawnerTransform = transform,
                placement = new Vector2(u, v)
            };
        }
    }
    /// <summary>
    /// Fixes the order of scanned colliders by a chain of keys, so a scan works through the same
    /// colliders in the same order each time.
    /// </summary>
    internal static class ColliderOrder {
        // Canonical sort so a spawner works over the same colliders in the same order each time.
        // Collider is not comparable, so the sort keys are precomputed once.
        internal static void Sort(Collider[] found)
        {
            if (found == null || found.Length < 2) return;
            var keys = new Key[found.Length];
            for (int i = 0; i < found.Length; i++)
            {
                var col = found[i]; var tr = col.transform; var b = col.bounds;
                Mesh mesh = (col as MeshCollider)?.sharedMesh;
                keys[i] = new Key
                {
                    Col = col, Center = b.center, Size = b.size,
                    Type = col.GetType().FullName ?? "", Mesh = mesh != null ? mesh.name : "", Verts = mesh != null ? mesh.vertexCount : -1,
                    Name = col.gameObject.name ?? "", Pos = tr.position, Rot = tr.rotation, Scale = tr.lossyScale
                };
            }
            // The keys are sorted and the colliders are moved in step with them.
            Array.Sort(keys, found, Comparer.Instance);
        }

        /// <summary>
        /// Values read once per collider; Path is built only if every other key ties.
        /// </summary>
        private sealed class Key
        {
            internal Collider Col;
            internal Vector3 Center, Size, Pos, Scale;
            internal Quaternion Rot;
            internal string Type, Mesh, Name; internal int Verts;
            private string _path;
            internal string Path // not really unique, but fallback so that no equal case occurs
            {
                get
                {
                    if (_path != null) return _path;
                    var sb = new System.Text.StringBuilder();
                    // One six-digit sibling index per level from the root down, e.g.
                    // "/000002/000005" for the sixth child of the third root object.
                    for (Transform t = Col.transform; t != null; t = t.parent) sb.Insert(0, "/" + t.GetSiblingIndex().ToString("D6", System.Globalization.CultureInfo.InvariantCulture));
                    sb.Insert(0, Col.gameObject.scene.name ?? "");
                    // A four-digit index among the object's colliders separates several colliders
                    // on one object.
                    var all = Col.GetComponents<Collider>(); sb.Append('#').Append(Array.IndexOf(all, Col).ToString("D4", System.Globalization.CultureInfo.InvariantCulture));
                    return _path = sb.ToString();
                }
            }
        }

        private sealed class Comparer : IComparer<Key>
        {
            internal static readonly Comparer Instance = new Comparer();

            /// <summary>
            /// Keys in order: bounds centre and size, type, mesh name, vertex count (-1 without a
            /// mesh), object name, position, rotation components, scale, then Path.
            /// </summary>
            public int Compare(Key a, Key b)
            {
                if (ReferenceEquals(a, b)) return 0;
                int c;
                if ((c = Cmp(a.Center, b.Center)) != 0 || (c = Cmp(a.Size, b.Size)) != 0 || (c = string.CompareOrdinal(a.Type, b.Type)) != 0
                    || (c = string.CompareOrdinal(a.Mesh, b.Mesh)) != 0 || (c = a.Verts.CompareTo(b.Verts)) != 0 || (c = string.CompareOrdinal(a.Name, b.Name)) != 0
                    || (c = Cmp(a.Pos, b.Pos)) != 0 || (c = a.Rot.x.CompareTo(b.Rot.x)) != 0 || (c = a.Rot.y.CompareTo(b.Rot.y)) != 0 || (c = a.Rot.z.CompareTo(b.Rot.z)) != 0 || (c = a.Rot.w.CompareTo(b.Rot.w)) != 0
                    || (c = Cmp(a.Scale, b.Scale)) != 0) return c;
                return string.CompareOrdinal(a.Path, b.Path);
            }
            /// <summary>
            /// Lexicographic order by x, then y, then z.
            /// </summary>
            private static int Cmp(Vector3 a, Vector3 b)
            {
                int c = a.x.CompareTo(b.x);
                if (c != 0) return c;
                c = a.y.CompareTo(b.y);
                if (c != 0) return c;
                return a.z.CompareTo(b.z);
            }
        }
    }
}
