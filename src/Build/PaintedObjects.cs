using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build
{
    /// How a prop coming out of a scatter is tested against paint: by its own bounds against the
    /// painted region.
    internal static class PaintedObjects
    {
        /// The object a hit belongs to: the scatter's direct child holding the struck collider. Null
        /// when the hit is not on one of the forge's scatter layers.
        internal static Transform RootOf(RaycastHit hit)
        {
            ForgeScatterLayer layer = ForgeScatterLayers.Of(hit);
            if (layer == null || hit.collider == null) return null;
            // A layer that has no PropSpawner is treated as a single object, the layer itself.
            if (layer.GetComponent<PropSpawner>() == null) return layer.transform;
            Transform t = hit.collider.transform;
            while (t != null && t.parent != layer.transform) t = t.parent;
            return t;
        }

        /// <summary>
        /// One shared list, cleared after each use, so it must not be used by two calls at the same
        /// time.
        /// </summary>
        private static readonly List<Collider> Buffer = new List<Collider>();

        /// The object's bounds from its enabled, non-trigger colliders. False when it has none.
        internal static bool Bounds(Transform root, out Bounds b)
        {
            b = default;
            bool any = false;
            root.GetComponentsInChildren(false, Buffer);
            foreach (Collider c in Buffer)
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                // The first collider starts the box, so an empty default box at the origin never
                // gets encapsulated.
                if (!any) { b = c.bounds; any = true; }
                else b.Encapsulate(c.bounds);
            }
            Buffer.Clear();
            return any;
        }
    }
}
