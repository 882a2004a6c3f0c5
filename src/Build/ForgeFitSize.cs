using System;
using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Bringt jeden gestreuten Baustein zuerst auf eine feste Größe (<see cref="size"/>, die
    /// größte Kante in Metern) oder deckelt übergroße auf <see cref="maxSize"/>; die übrigen
    /// Modifier rechnen danach von dieser Größe aus.
    /// </summary>
    [Serializable]
    public class ForgeFitSize : PropSpawnerMod
    {
        public float size;
        public float maxSize;

        /// <summary>Largest edge per prefab name, measured before scattering.</summary>
        private readonly Dictionary<string, float> _edge = new(StringComparer.Ordinal);

        /// <summary>Measures the prefabs once, so copies are scaled from the prefab's size, not their own.</summary>
        internal void Prepare(List<GameObject> prefabs)
        {
            if (prefabs == null) return;
            foreach (GameObject p in prefabs)
                if (p != null) _edge[p.name] = Edge(p);
        }

        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        {
            if (spawned == null) return;
            string key = spawned.name.Replace("(Clone)", "").Trim();
            // A prepared prefab keeps any scale earlier modifiers gave the copy; otherwise the copy itself is measured.
            if (!_edge.TryGetValue(key, out float edge)) edge = Edge(spawned);
            float k = Factor(edge, size, maxSize);
            if (Mathf.Abs(k - 1f) > 1e-4f) spawned.transform.localScale *= k;
        }

        /// <summary>The scale that brings a prefab to <paramref name="size"/> or caps it at <paramref name="maxSize"/>; 1 without either.</summary>
        internal static float FactorFor(GameObject prefab, float size, float maxSize) =>
            prefab == null ? 1f : Factor(Edge(prefab), size, maxSize);

        private static float Factor(float edge, float size, float maxSize)
        {
            if (edge <= 1e-4f) return 1f;
            if (size > 0f) return size / edge;
            if (maxSize > 0f && edge > maxSize) return maxSize / edge;
            return 1f;
        }

        private static float MaxAxis(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));

        /// <summary>The largest edge of the object's visible bounds (colliders when it shows nothing).</summary>
        private static float Edge(GameObject go)
        {
            bool got = false;
            Bounds b = default;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                if (!got) { b = r.bounds; got = true; } else b.Encapsulate(r.bounds);
            }
            if (!got)
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null) continue;
                    if (!got) { b = c.bounds; got = true; } else b.Encapsulate(c.bounds);
                }
            return got ? MaxAxis(b.size) : 0f;
        }
    }
}
