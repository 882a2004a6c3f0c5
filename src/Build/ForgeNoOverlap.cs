/*
 * Rejects a scattered prop when a shrunk box around it overlaps a solid collider that is neither
 * ground nor part of the prop or of the hit object's hierarchy. CheckConstraint builds world
 * bounds, queries physics into a shared buffer and classifies each hit with IsGround.
 */
using LorviNex.Editor;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>Lehnt eine Streuung ab, wenn das Ding einen festen Collider beruehrt, der weder Boden ist
    /// noch zum getroffenen Objekt gehoert.</summary>
    public class ForgeNoOverlap : PropSpawnerConstraintPost
    {
        /// <summary>Faktor, um den die gepruefte Huelle verkleinert wird.</summary>
        public float shrink = 0.55f;

        /// <summary>
        /// One buffer shared by every instance of this constraint.
        /// </summary>
        static readonly Collider[] Found = new Collider[64];

        public override bool CheckConstraint(GameObject spawned, PropSpawner.SpawnData spawnData)
        {
            if (spawned == null) return true;
            Bounds bounds = WorldBounds(spawned);
            // True means accept; a missing object, or bounds whose diagonal is under 0.01, passes
            // untested.
            if (bounds.size.sqrMagnitude < 0.0001f) return true;

            // Everything under the same top-level object as the surface spawned on is ignored.
            Transform groundRoot = spawnData.hit.transform != null ? spawnData.hit.transform.root : null;
            int mask = ForgeMasks.TerrainMapDefault;
            Collider[] hits = Found;
            // An axis-aligned box at 0.55 of the extents: a 2 m wide prop is checked as 1.1 m
            // wide, so contact only at the edges passes.
            int n = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents * shrink, hits, Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so the query is repeated with the allocating
            // variant to see them all.
            if (n == hits.Length)
            {
                hits = Physics.OverlapBox(bounds.center, bounds.extents * shrink, Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
                n = hits.Length;
            }

            for (int i = 0; i < n; i++)
            {
                Collider hit = hits[i];
                if (hit == null || hit.isTrigger) continue;
                Transform t = hit.transform;
                if (t.IsChildOf(spawned.transform)) continue;
                if (groundRoot != null && t.root == groundRoot) continue;
                // The first solid collider that is not ground rejects the spawn.
                if (!IsGround(t)) return false;
            }

            return true;
        }

        static bool IsGround(Transform t)
        {
            // Ground means the terrain layer, or a ForgeTag of kind Terrain on the object or one
            // of its parents.
            if (t.gameObject.layer == ForgeMasks.TerrainLayer) return true;
            ForgeTag tag = t.GetComponentInParent<ForgeTag>();
            return tag != null && tag.kind == ForgeTag.Kind.Terrain;
        }

        /// <summary>Begrenzung aller MeshRenderer eines Objekts, ohne solche die seiner Collider.</summary>
        static Bounds WorldBounds(GameObject go)
        {
            MeshRenderer[] renderers = go.GetComponentsInChildren<MeshRenderer>(true);
            bool any = false;
            Bounds bounds = new Bounds(go.transform.position, Vector3.zero);
            foreach (MeshRenderer r in renderers)
            {
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }

            // Colliders, inactive ones included, are only used when there is no MeshRenderer; with
            // neither, the zero-size box at the position makes CheckConstraint accept.
            if (!any)
            {
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                {
                    if (!any) { bounds = c.bounds; any = true; }
                    else bounds.Encapsulate(c.bounds);
                }
            }

            return bounds;
        }
    }
}
