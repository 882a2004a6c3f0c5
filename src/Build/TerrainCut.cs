using System.Collections.Generic;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Entfernt Geländedreiecke, deren Mitte tief im Inneren einer Felsmasse
    /// liegt. Die Originaldreiecke werden gemerkt, damit jeder Schnitt von der
    /// vollen Fläche ausgeht.
    /// </summary>
    internal sealed class TerrainCut : MonoBehaviour
    {
        private int[] _original;
        private Mesh _mesh;
        private int _vertexCount;

        /// <summary>Wie viele Dreiecke zuletzt unter Felsen entfernt wurden.</summary>
        internal int Removed;

        /// <summary>Schneidet alle Geländeplatten unter <paramref name="root"/> neu zu.</summary>
        internal static void ApplyAll(PeakMap map, Transform root)
        {
            if (root == null) return;
            foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
            {
                if (tag.kind == ForgeTag.Kind.Terrain) Apply(tag.gameObject, map);
            }
        }

        /// <summary>
        /// Schneidet eine Geländeplatte neu aus ihren Originaldreiecken zu. Ohne
        /// Felsen und ohne früheren Schnitt bleibt sie unberührt.
        /// </summary>
        internal static void Apply(GameObject go, PeakMap map)
        {
            if (go == null) return;
            var mf = go.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null) return;
            var cut = go.GetComponent<TerrainCut>();
            bool hasRocks = map?.Rocks != null && map.Rocks.Count > 0;
            // Slabs that have never been cut and have no rocks get no component. A slab that was
            // cut before is still processed, so its triangles can be restored.
            if (cut == null && !hasRocks) return;
            if (cut == null) cut = go.AddComponent<TerrainCut>();

            // If the mesh changes or the vertex count differs, the saved triangles are out of date
            // and are taken again from the current mesh.
            if (cut._mesh != mesh || cut._vertexCount != mesh.vertexCount || cut._original == null)
            {
                cut._mesh = mesh;
                cut._vertexCount = mesh.vertexCount;
                // Originaldreiecke des aktuellen Meshes merken.
                cut._original = mesh.triangles;
            }
            var masses = new List<(RockSpec rock, Bounds bounds)>();
            if (hasRocks)
            {
                // Ohne Renderer gilt eine sehr große Fläche.
                Bounds area = go.GetComponent<Renderer>() != null
                    ? go.GetComponent<Renderer>().bounds
                    : new Bounds(go.transform.position, Vector3.one * 100000f);
                foreach (var rock in map.Rocks)
                {
                    if (rock?.Pos == null || rock.Size == null || rock.Size.Length < 3) continue;
                    var box = new Bounds(new Vector3(rock.Pos[0], rock.Pos[1], rock.Pos[2]),
                        new Vector3(rock.Size[0], rock.Size[1], rock.Size[2]));
                    // Nur Massen, die die Fläche berühren.
                    if (box.Intersects(area)) masses.Add((rock, box));
                }
            }

            int[] primary = cut._original;
            int removed = 0;
            if (masses.Count > 0)
            {
                Vector3[] verts = mesh.vertices;
                Transform tr = go.transform;
                var kept = new List<int>(primary.Length);
                for (int i = 0; i + 2 < primary.Length; i += 3)
                {
                    Vector3 centroid = tr.TransformPoint(
                        (verts[primary[i]] + verts[primary[i + 1]] + verts[primary[i + 2]]) / 3f);
                    bool cutTriangle = false;
                    foreach (var (rock, bounds) in masses)
                    {
                        // nur ganz im Inneren, mit dem Abstand des Rands
                        if (bounds.Contains(centroid) && RockBuilder.HullDistance(rock, centroid) < -Margin(rock))
                        {
                            cutTriangle = true;
                            break;
                        }
                    }
                    if (cutTriangle) removed++;
                    else
                    {
                        kept.Add(primary[i]);
                        kept.Add(primary[i + 1]);
                        kept.Add(primary[i + 2]);
                    }
                }
                primary = kept.ToArray();
            }
            // If nothing is cut now or before, the mesh stays untouched. A previous cut must still
            // be undone even when removed is 0.
            if (removed == 0 && cut.Removed == 0) return;

            mesh.triangles = primary;
            mesh.RecalculateBounds();

            // Die Kollision folgt dem zugeschnittenen Mesh.
            if (go.GetComponent<MeshCollider>() != null)
            {
                // The argument is null, so the stored Ground flag stays unchanged.
                TerrainCollision.Apply(go, mesh, null, false);
            }

            cut.Removed = removed;
            if (removed > 0)
            {
                Plugin.Trace($"[Forge] Gelände '{go.name}': {removed} Dreiecke unter " +
                    $"Felsmassen ausgestanzt.");
            }
        }

        /// <summary>Sicherheitsabstand zur Hülle aus Rauheit und Zellgröße.</summary>
        private static float Margin(RockSpec r)
        {
            // Cell is clamped to 0.5..4. For example, Rough 0.5 and Cell 10 give a margin of 4.5.
            return Mathf.Max(0f, r.Rough)
                + Mathf.Clamp(r.Cell, 0.5f, 4f);
        }
    }
}
