using System;
using System.Linq;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Platzierung von Zuschauern. Eine Effektzone der Art "spectate" legt fest, wo sie landen: der Punkt liegt innerhalb ihres Kastens.
    /// </summary>
    internal static class ForgeSpectate
    {
        internal const string Kind = "spectate";

        /// <summary>Die Zone, die am weitesten in -x (bei Gleichstand in -z) liegt, damit immer dieselbe gilt.</summary>
        internal static ForgeEffectZone Zone()
        {
            ForgeEffectZone pick = null;
            foreach (var z in ForgeEffectZone.Active)
            {
                if (z == null || !z.isActiveAndEnabled || z.Effects == null) continue;
                bool has = z.Effects.Any(e => e != null && string.Equals(e.Kind, Kind, StringComparison.OrdinalIgnoreCase));
                if (!has) continue;
                // Positions within 0.01 in x count as equal and are then ordered by z. Every
                // client therefore picks the same zone no matter the order of
                // ForgeEffectZone.Active.
                if (pick == null || Before(z.transform.position, pick.transform.position)) pick = z;
            }
            return pick;
        }

        private static bool Before(Vector3 p, Vector3 q) =>
            p.x < q.x - 0.01f || (Mathf.Abs(p.x - q.x) <= 0.01f && p.z < q.z);

        internal static bool Has => Zone() != null;

        /// <summary>Stelle auf dem Boden innerhalb der Zone, per Strahl senkrecht von der Oberkante des Kastens gesucht. Ohne Treffer die Mitte knapp über dem Boden des Kastens.</summary>
        internal static Vector3? Spot(int salt)
        {
            var z = Zone();
            if (z == null) return null;
            var b = z.Bounds;
            // 75% of the smaller horizontal half-extent, but at least 0.5. Example: extents 4 × 10
            // give radius 3.
            float radius = Mathf.Max(0.5f, Mathf.Min(b.extents.x, b.extents.z) * 0.75f);
            for (int tries = 0; tries < 16; tries++)
            {
                // The salt picks one of 7 starting positions, and each try moves one step further,
                // so n is 0 to 21.
                int n = Mathf.Abs(salt) % 7 + tries;
                // 2.3999631 rad is the golden angle (about 137.5°), so successive tries do not
                // line up.
                float ang = n * 2.3999631f;
                // n at most 21 keeps rr below the radius: sqrt(21.5 / 23) ≈ 0.97.
                float rr = radius * Mathf.Sqrt((n + 0.5f) / 23f);
                var above = new Vector3(b.center.x + Mathf.Cos(ang) * rr, b.max.y, b.center.z + Mathf.Sin(ang) * rr);
                // Nur Stellen, die innerhalb der Zone liegen.
                if (z.Inside(new Vector3(above.x, b.center.y, above.z))
                    && Physics.Raycast(above, Vector3.down, out var hit, b.size.y + 4f, ForgeMasks.TerrainMap, QueryTriggerInteraction.Ignore))
                    return hit.point + Vector3.up * 0.3f;
            }
            // Fallback without a hit: box centre, 0.5 above the box floor.
            return new Vector3(b.center.x, b.min.y + 0.5f, b.center.z);
        }
    }
}
