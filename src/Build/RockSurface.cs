using System.Collections.Generic;
using System.Linq;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    /// What "on a shape" means when the shape is a rock or painted terrain.
    internal static class RockSurface
    {
        internal const string TerrainPrefix = "terrain:";

        /// Facing bands in degrees: top, walls, overhang and bottom.
        internal static readonly (string Label, float From, float To)[] FacingPresets =
        {
            ("all",      0f,   180f),
            ("top",      0f,  35f),
            ("walls",   35f,  115f),
            ("overhang",115f,  155f),
            ("bottom", 155f,  180f),
        };

        internal static bool IsTerrain(string of) => of != null && of.Trim().StartsWith(TerrainPrefix, System.StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Non-terrain ids are returned unchanged. For example, " Terrain: hill " gives "hill".
        /// </summary>
        internal static string TerrainId(string of) => IsTerrain(of) ? of.Trim().Substring(TerrainPrefix.Length).Trim() : of;

        /// The spec for a rock id, or a spec made up for a terrain id, sized from its built colliders
        /// when it has been built and from its grid otherwise. Null when nothing matches.
        internal static RockSpec Spec(PeakMap map, string id, out int index)
        {
            index = -1;
            if (IsTerrain(id))
            {
                string tid = TerrainId(id);
                TerrainSpec t = map?.Terrain?.FirstOrDefault(x => x != null
                    && string.Equals(x.Id, tid, System.StringComparison.OrdinalIgnoreCase));
                if (t == null) return null;
                // The id is rebuilt from the stored terrain id, so the lookup uses the canonical
                // casing and no extra spaces.
                string full = TerrainPrefix + t.Id;
                RockMeshCleanup owner = Built(full);
                // An unbuilt terrain spans (cells - 1) * CellSize on each axis, with a fixed
                // height of 10. For example, 65 cells at size 2 gives 128.
                Vector3 size = owner != null ? OwnBounds(owner).size
                    : new Vector3((t.Size[0] - 1) * t.CellSize, 10f,
                                  (t.Size[1] - 1) * t.CellSize);
                // The origin is cloned, so the spec returned here does not share the terrain's
                // array.
                return new RockSpec { Id = full, Pos = t.Origin != null ? (float[])t.Origin.Clone() : new[] { 0f, 0f, 0f },
                                      Size = new[] { size.x, size.y, size.z } };
            }
            if (map?.Rocks == null || string.IsNullOrWhiteSpace(id)) return null;
            for (int i = 0; i < map.Rocks.Count; i++)
                if (map.Rocks[i] != null && string.Equals(map.Rocks[i].Id, id.Trim(),
                    System.StringComparison.OrdinalIgnoreCase)) { index = i; return map.Rocks[i]; }
            return null;
        }

        /// A built instance, looked up by its exact id first and then case-insensitively.
        internal static RockMeshCleanup Built(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            if (RockMeshCleanup.ById.TryGetValue(id.Trim(), out RockMeshCleanup owner) && owner != null) return owner;
            foreach (KeyValuePair<string, RockMeshCleanup> kv in RockMeshCleanup.ById)
                if (kv.Value != null && string.Equals(kv.Key, id.Trim(), System.StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        internal static void Rename(string oldId, string newId)
        {
            RockMeshCleanup owner = Built(oldId);
            if (owner == null || string.IsNullOrWhiteSpace(newId)) return;
            // The old key is removed only if it still maps to this owner, so another instance
            // registered under it stays in place.
            if (owner.Id != null && RockMeshCleanup.ById.TryGetValue(owner.Id, out RockMeshCleanup cur) && cur == owner)
                RockMeshCleanup.ById.Remove(owner.Id);
            owner.Id = newId;
            // Any entry already under newId is overwritten.
            RockMeshCleanup.ById[newId] = owner;
        }

        /// A terrain's own enabled colliders on the owner; for a rock, every active child mesh collider.
        internal static MeshCollider[] Colliders(RockMeshCleanup owner)
        {
            if (owner == null) return new MeshCollider[0];
            if (!IsTerrain(owner.Id))
                return owner.GetComponentsInChildren<MeshCollider>(false);
            return owner.GetComponents<MeshCollider>().Where(c => c.enabled).ToArray();
        }

        /// Enabled colliders, as one box.
        private static Bounds OwnBounds(RockMeshCleanup owner)
        {
            MeshCollider[] cs = Colliders(owner);
            // With no colliders, this falls back to a one-unit box at the owner's position.
            if (cs.Length == 0) return new Bounds(owner.transform.position, Vector3.one);
            Bounds b = cs[0].bounds;
            for (int i = 1; i < cs.Length; i++) b.Encapsulate(cs[i].bounds);
            return b;
        }

        internal static Bounds Box(RockSpec r)
        {
            if (IsTerrain(r.Id))
            {
                RockMeshCleanup owner = Built(r.Id);
                if (owner != null)
                {
                    Bounds b = OwnBounds(owner);
                    // A built terrain's box grows by 1 on each axis, half a unit per side. This is
                    // a margin around the collider bounds.
                    b.Expand(1f);
                    return b;
                }
            }
            // Rocks, and terrain that is not built, use the spec's position as the centre and its
            // size as the full extent.
            return new Bounds(TerrainBuilder.Vec(r.Pos), TerrainBuilder.Vec(r.Size));
        }

        /// The last triangle list gathered, kept for the owner and version it was built from.
        private static TriList _tris;

        private sealed class TriList
        {
            internal int Owner;
            internal int Version;
            internal int Count;
            internal Vector3[] A, B, C, N, Mid;
            internal float[] Area;
        }

        /// Every triangle that passes, seen once. Returns the total area that passed.
        internal static float ForEach(RockMeshCleanup owner, RockSurfaceFilter filter,
            System.Action<Vector3, Vector3, Vector3, Vector3, float> each)
        {
            TriList tris = Tris(owner);
            float painted = 0f;
            for (int i = 0; i < tris.Count; i++)
            {
                // A null filter accepts every triangle.
                if (filter != null && !filter.Accepts(tris.Mid[i], tris.N[i])) continue;
                painted += tris.Area[i];
                each?.Invoke(tris.A[i], tris.B[i], tris.C[i], tris.N[i], tris.Area[i]);
            }
            return painted;
        }

        /// Each collider's triangles in world space, with normal, midpoint and area. Cached for the
        /// owner and its version, so repeated queries on an unchanged owner are not rebuilt.
        private static TriList Tris(RockMeshCleanup owner)
        {
            // A null owner caches under id 0 and gives an empty list.
            int owns = owner != null ? owner.GetInstanceID() : 0;
            int gen = owner != null ? owner.Version : 0;
            if (_tris != null && _tris.Owner == owns && _tris.Version == gen) return _tris;
            var l = new TriList { Owner = owns, Version = gen };
            var a = new List<Vector3>();  var b = new List<Vector3>();  var c = new List<Vector3>();
            var n = new List<Vector3>();  var mid = new List<Vector3>(); var ar = new List<float>();
            foreach (MeshCollider mc in Colliders(owner))
            {
                Mesh m = mc.sharedMesh;
                // Meshes that cannot be read from the CPU are skipped, because their vertex data
                // is not accessible.
                if (m == null || !m.isReadable) continue;
                Vector3[] v = m.vertices;  int[] t = m.triangles;
                Matrix4x4 M = mc.transform.localToWorldMatrix;
                var wv = new Vector3[v.Length];
                // Vertices are transformed once per mesh and shared by all their triangles, so
                // areas and normals are in world units.
                for (int i = 0; i < v.Length; i++) wv[i] = M.MultiplyPoint3x4(v[i]);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 p = wv[t[i]], q = wv[t[i + 1]], s = wv[t[i + 2]];
                    Vector3 cross = Vector3.Cross(q - p, s - p);
                    float area = cross.magnitude * 0.5f;
                    // Triangles under 0.02 square units are dropped. This also avoids dividing by
                    // a near-zero length in the normal below.
                    if (area < 0.02f) continue;
                    a.Add(p); b.Add(q); c.Add(s);
                    // The cross product has length 2 * area, so this division gives a unit normal
                    // without a second square root.
                    n.Add(cross / (area * 2f));
                    mid.Add((p + q + s) / 3f);
                    ar.Add(area);
                }
            }
            l.A = a.ToArray(); l.B = b.ToArray(); l.C = c.ToArray(); l.N = n.ToArray(); l.Mid = mid.ToArray(); l.Area = ar.ToArray();
            l.Count = l.A.Length;
            return _tris = l;
        }
    }

    /// Turns each scattered copy's up to its landing point's surface normal, or against gravity.
    public class ForgeSurfaceAlign : PropSpawnerMod
    {
        public bool normal;

        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        {
            // A normal that is zero or nearly zero falls back to gravity.
            Vector3 target = normal && spawnData.normal.sqrMagnitude > 1e-6f
                ? spawnData.normal.normalized : ForgeUp.GravityAt(spawnData.pos);
            if ((target - Vector3.up).sqrMagnitude < 1e-10f) return;   // already upright
            Transform tr = spawned.transform;
            // Applied in world space on top of the existing rotation, so any yaw from the spawner
            // is kept.
            tr.rotation = Quaternion.FromToRotation(Vector3.up, target) * tr.rotation;
        }
    }
}
