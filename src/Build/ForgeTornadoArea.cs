/*
 * Holds tornado area data from a hazard. TornadoRange bundles a center, radius, frame and shape
 * values, and ForgeTornadoArea keeps the size, yaw, shape name and outline that From copies in.
 */
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    internal struct TornadoRange
    {
        internal Vector3 Center;
        internal float Radius;
        internal Quaternion Frame;
        internal int Kind;
        internal float Arc;
        internal Vector2 Half;
        internal Vector2[] Poly;
        internal Vector3 Up { get { return Frame * Vector3.up; } }
    }

    internal sealed class ForgeTornadoArea : MonoBehaviour
    {
        internal Vector3 Size = new Vector3(120f, 60f, 120f);
        internal float Yaw;
        internal string Shape;
        internal Vector2[] Outline;
        internal bool Relocated;
        internal bool HasRange;
        internal TornadoRange Range;
        internal void From(HazardSpec spec, Vector3 size)
        {
            Size = size;
            // Yaw is the second Rot value, or 0 when Rot has fewer than two values.
            Yaw = spec.Rot != null && spec.Rot.Length >= 2 ? spec.Rot[1] : 0f;
            Shape = spec.Shape;
            Outline = PlanetTornado.Corners(spec.Outline);
        }
    }
}
