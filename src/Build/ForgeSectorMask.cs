using System;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Ein Ring- oder Tortenstück um einen Mittelpunkt: Abstand zwischen radiusMin und radiusMax,
    /// Richtung innerhalb angleWidth um angleMid (Grad, x = cos, z = sin). Flach in der
    /// Draufsicht, oder mit <see cref="spherical"/> als Kugelschale um (centerX, centerY, centerZ).
    /// </summary>
    [Serializable]
    public class ForgeSectorMask : PropSpawnerConstraint
    {
        public float centerX, centerY, centerZ;
        public float radiusMin;
        public float radiusMax = 100f;
        public float angleMid;
        public float angleWidth = 360f;
        public bool spherical;

        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            Vector3 p = spawnData.pos;
            float dx = p.x - centerX, dz = p.z - centerZ;
            float r = spherical ? new Vector3(dx, p.y - centerY, dz).magnitude : Mathf.Sqrt(dx * dx + dz * dz);
            if (r < radiusMin || r > radiusMax) return false;
            return InAngle(dx, dz, 0f);
        }

        private bool InAngle(float dx, float dz, float slackDeg)
        {
            if (angleWidth >= 359.5f) return true;
            if (dx * dx + dz * dz < 1e-10f) return radiusMin <= 0f;
            float a = Mathf.Atan2(dz, dx) * Mathf.Rad2Deg;
            return Mathf.Abs(Mathf.DeltaAngle(a, angleMid)) <= angleWidth * 0.5f + slackDeg;
        }

        /// <summary>
        /// For a flat sector: true only when x, z lies beyond <paramref name="margin"/> outside
        /// the ring or the wedge, so a ray drifting by the margin could not land inside.
        /// </summary>
        internal bool SurelyRejects(float x, float z, float margin)
        {
            if (spherical) return false;
            float dx = x - centerX, dz = z - centerZ;
            float r = Mathf.Sqrt(dx * dx + dz * dz);
            if (r < radiusMin - margin || r > radiusMax + margin) return true;
            // Across the wedge's edge the margin is an arc: in degrees at this distance.
            float slack = r > 1e-4f ? margin / r * Mathf.Rad2Deg : 180f;
            return !InAngle(dx, dz, slack);
        }
    }
}
