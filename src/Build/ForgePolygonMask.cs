using System;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Grundriss einer Streufläche in der Draufsicht: nur Punkte innerhalb des Vielecks
    /// (<see cref="points"/> als Welt-x,z-Paare) bleiben. Die statischen Prüfungen teilen alle
    /// Zonen mit freiem Umriss.
    /// </summary>
    [Serializable]
    public class ForgePolygonMask : PropSpawnerConstraint
    {
        /// <summary>World x, z pairs of the outline; under three corners nothing is masked.</summary>
        public float[] points;

        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            if (points == null || points.Length < 6) return true;
            return Contains(points, spawnData.pos.x, spawnData.pos.z);
        }

        /// <summary>
        /// True only when the point is outside and farther than <paramref name="margin"/> from the
        /// outline, so a drifting ray could not land inside.
        /// </summary>
        internal bool SurelyRejects(float x, float z, float margin)
        {
            if (points == null || points.Length < 6) return false;
            return !Contains(points, x, z) && EdgeDistance(points, x, z) > margin;
        }

        /// <summary>Is x, z inside the outline (even-odd rule)? Under three corners: false.</summary>
        internal static bool Contains(float[] outline, float x, float z)
        {
            if (outline == null || outline.Length < 6) return false;
            int n = outline.Length / 2;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                float xi = outline[i * 2], zi = outline[i * 2 + 1], xj = outline[j * 2], zj = outline[j * 2 + 1];
                if ((zi > z) != (zj > z) && x < (xj - xi) * (z - zi) / (zj - zi) + xi) inside = !inside;
            }
            return inside;
        }

        /// <summary>Distance from x, z to the nearest edge of the outline; infinite without one.</summary>
        internal static float EdgeDistance(float[] outline, float x, float z)
        {
            if (outline == null || outline.Length < 4) return float.PositiveInfinity;
            int n = outline.Length / 2;
            float best = float.MaxValue;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                float ax = outline[j * 2], az = outline[j * 2 + 1];
                float ex = outline[i * 2] - ax, ez = outline[i * 2 + 1] - az;
                float len2 = ex * ex + ez * ez;
                float t = len2 > 1e-12f ? Mathf.Clamp01(((x - ax) * ex + (z - az) * ez) / len2) : 0f;
                float dx = x - (ax + ex * t), dz = z - (az + ez * t);
                best = Mathf.Min(best, dx * dx + dz * dz);
            }
            return Mathf.Sqrt(best);
        }
    }
}
