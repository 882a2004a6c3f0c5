using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build
{
    /// Hands a rock builder's paint over to its scatter as a placement constraint, tested per hit.
    /// Verdicts are cached per collider and per scattered object.
    public class ForgePaintMask : PropSpawnerConstraint
    {
        internal RockSurfaceFilter filter;

        /// True when the scattered prefabs are tested as whole objects against the paint.
        internal bool objects;

        private readonly Dictionary<int, bool> _byObject = new Dictionary<int, bool>();
        /// <summary>
        /// Per collider: 1 means painted, 0 means not painted, and -1 means the hit is not on a
        /// scattered object, so the hit point decides.
        /// </summary>
        private readonly Dictionary<int, sbyte> _byCollider = new Dictionary<int, sbyte>();

        /// Null when there is no paint data.
        internal static ForgePaintMask For(float[] paint)
        {
            // Paint is read as groups of four floats, and only the fourth of each group is checked
            // here. Null, or shorter than one group, gives no mask.
            if (paint == null || paint.Length < 4) return null;
            bool any = false;
            // If no fourth value is above zero, nothing is painted, and the filter is told to take
            // the whole surface.
            for (int i = 3; i < paint.Length; i += 4) { if (paint[i] > 0f) { any = true; break; } }
            return new ForgePaintMask
            {
                filter = new RockSurfaceFilter(new LorviNex.Format.ScatterRockSpec
                {
                    Paint = paint, Whole = !any,   // an unpainted layer is a whole surface
                }, Vector3.zero),
            };
        }

        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            if (filter == null) return true;
            int collider = spawnData.hit.colliderInstanceID;
            // Collider id 0 skips the caches and goes straight to the point test.
            if (objects && collider != 0)
            {
                if (!_byCollider.TryGetValue(collider, out sbyte v))
                {
                    Transform root = PaintedObjects.RootOf(spawnData.hit);
                    if (root == null)
                    {
                        // Not one of the forge's scattered objects: answer with the surface itself.
                        v = -1;
                    }
                    else
                    {
                        int id = root.GetInstanceID();
                        if (!_byObject.TryGetValue(id, out bool ok))
                            _byObject[id] = ok = PaintedObjects.Bounds(root, out Bounds own)
                                              ? filter.PaintedBox(own) : filter.Painted(spawnData.pos);
                        v = (sbyte)(ok ? 1 : 0);
                    }
                    _byCollider[collider] = v;
                }
                // A -1 entry falls through to the point test on every later hit as well.
                if (v >= 0) return v == 1;
            }
            return filter.Painted(spawnData.pos);
        }
    }
}
