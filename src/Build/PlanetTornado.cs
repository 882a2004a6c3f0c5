using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Das Revier eines Tornados auf einem Planeten. Es liegt als flache Karte um den Fußpunkt des
    /// Spawners: x, y sind Wege über die Oberfläche in Metern (mittabstandstreu um "oben" am
    /// Fußpunkt, gedreht um den Gierwinkel des Spawners), Form Kreis (size.x als Durchmesser),
    /// Kasten (size.x × size.z) oder freie Ecken (outline, als x,y-Paare planetenbezogen).
    /// </summary>
    internal static class PlanetTornado
    {
        /// <summary>x, y pairs as corners; null under three.</summary>
        internal static Vector2[] Corners(float[] outline)
        {
            if (outline == null || outline.Length < 6) return null;
            var c = new Vector2[outline.Length / 2];
            for (int i = 0; i < c.Length; i++) c[i] = new Vector2(outline[i * 2], outline[i * 2 + 1]);
            return c;
        }

        /// <summary>0 circle, 1 box, 2 free (only with three corners or more).</summary>
        internal static int KindOf(string shape, Vector2[] corners)
        {
            if (shape == "box") return 1;
            if (shape == "free" && corners != null && corners.Length >= 3) return 2;
            return 0;
        }

        /// <summary>The range of a tornado hazard standing in a planet field; false off every planet.</summary>
        internal static bool RangeOf(HazardSpec hz, out TornadoRange range)
        {
            range = default;
            if (hz == null || !ForgeEffectZone.HasPlanets) return false;
            Vector3 pos = TerrainBuilder.Vec(hz.Pos);
            if (!ForgeEffectZone.PlanetCenter(pos, out Vector3 center)) return false;
            Vector3 up = pos - center;
            if (up.sqrMagnitude < 1e-6f) return false;
            float yaw = hz.Rot != null && hz.Rot.Length >= 2 ? hz.Rot[1] : 0f;
            var size = hz.Size != null && hz.Size.Length >= 3 ? new Vector3(hz.Size[0], hz.Size[1], hz.Size[2]) : new Vector3(120f, 60f, 120f);
            Vector2[] corners = Corners(hz.Outline);
            range = new TornadoRange
            {
                Center = center,
                Radius = up.magnitude,
                Frame = Quaternion.FromToRotation(Vector3.up, up.normalized) * Quaternion.Euler(0f, yaw, 0f),
                Kind = KindOf(hz.Shape, corners),
                Arc = Mathf.Max(1f, size.x * 0.5f),
                Half = new Vector2(Mathf.Max(1f, size.x * 0.5f), Mathf.Max(1f, size.z * 0.5f)),
                Poly = corners,
            };
            return true;
        }

        /// <summary>The world point <paramref name="r"/> from the planet's centre over the range point <paramref name="p"/>.</summary>
        internal static Vector3 ToWorld(TornadoRange range, Vector2 p, float r)
        {
            float d = p.magnitude;
            float theta = range.Radius > 1e-4f ? d / range.Radius : 0f;
            Vector3 tangent = d > 1e-6f ? new Vector3(p.x / d, 0f, p.y / d) : Vector3.forward;
            Vector3 local = Vector3.up * Mathf.Cos(theta) + tangent * Mathf.Sin(theta);
            return range.Center + range.Frame * local * r;
        }

        /// <summary>The range point a world point lies over (its way over the surface from the foot point).</summary>
        internal static Vector2 ToLocal(TornadoRange range, Vector3 world)
        {
            Vector3 dir = world - range.Center;
            if (dir.sqrMagnitude < 1e-8f) return Vector2.zero;
            Vector3 local = Quaternion.Inverse(range.Frame) * dir.normalized;
            float theta = Mathf.Acos(Mathf.Clamp(local.y, -1f, 1f));
            var t = new Vector2(local.x, local.z);
            if (t.sqrMagnitude < 1e-10f) return Vector2.zero;
            return t.normalized * (theta * range.Radius);
        }
    }
}
