using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Which spots of a rock (or painted terrain) a scatter may use: its facing band (angle of the
    /// normal from up), an optional side and heading, and the painted strokes. Strokes are x, y, z
    /// relative to the rock's position and a radius, negative for an erase; later strokes win.
    /// Without strokes the whole surface counts when <see cref="Whole"/> is set.
    /// </summary>
    internal sealed class RockSurfaceFilter
    {
        private readonly float[] _paint;
        private readonly Vector3 _center;
        private readonly string _side;
        private readonly Vector3? _toward;
        private readonly float _towardCos;

        internal readonly bool Whole;
        internal readonly float MinAngle, MaxAngle;

        /// <summary>Number of brush strokes (painted and erased).</summary>
        internal int Strokes => _paint == null ? 0 : _paint.Length / 4;

        internal RockSurfaceFilter(ScatterRockSpec spec, Vector3 center)
        {
            _center = center;
            _paint = spec?.Paint;
            Whole = spec?.Whole ?? true;
            MinAngle = 0f;
            MaxAngle = 180f;
            if (spec?.Facing != null && spec.Facing.Length >= 2)
            {
                MinAngle = Mathf.Clamp(Mathf.Min(spec.Facing[0], spec.Facing[1]), 0f, 180f);
                MaxAngle = Mathf.Clamp(Mathf.Max(spec.Facing[0], spec.Facing[1]), 0f, 180f);
            }
            _side = string.IsNullOrEmpty(spec?.Side) ? null : spec.Side.ToLowerInvariant();
            if (spec?.Toward != null && spec.Toward.Length >= 3)
            {
                var t = new Vector3(spec.Toward[0], spec.Toward[1], spec.Toward[2]);
                if (t.sqrMagnitude > 1e-6f)
                {
                    _toward = t.normalized;
                    _towardCos = Mathf.Cos(Mathf.Clamp(spec.TowardAngle ?? 60f, 1f, 180f) * Mathf.Deg2Rad);
                }
            }
        }

        /// <summary>Does a surface spot with this unit normal pass the facing, side, heading and paint?</summary>
        internal bool Accepts(Vector3 point, Vector3 normal)
        {
            float angle = Vector3.Angle(normal, Vector3.up);
            if (angle < MinAngle - 0.01f || angle > MaxAngle + 0.01f) return false;
            if (_side == "front" && normal.y < 0f) return false;
            if (_side == "back" && normal.y >= 0f) return false;
            if (_toward != null && Vector3.Dot(normal, _toward.Value) < _towardCos) return false;
            return Painted(point);
        }

        /// <summary>Is a world point painted: inside the last stroke that reaches it, or whole and never erased?</summary>
        internal bool Painted(Vector3 point)
        {
            bool on = Whole;
            if (_paint == null) return on;
            for (int i = 0; i + 3 < _paint.Length; i += 4)
            {
                float r = _paint[i + 3];
                var c = _center + new Vector3(_paint[i], _paint[i + 1], _paint[i + 2]);
                if ((point - c).sqrMagnitude <= r * r) on = r > 0f;
            }
            return on;
        }

        /// <summary>Is an object's box painted: touched by a painted stroke, and not wholly inside a later erase?</summary>
        internal bool PaintedBox(Bounds box)
        {
            bool on = Whole;
            if (_paint == null) return on;
            for (int i = 0; i + 3 < _paint.Length; i += 4)
            {
                float r = _paint[i + 3];
                var c = _center + new Vector3(_paint[i], _paint[i + 1], _paint[i + 2]);
                if (r > 0f)
                {
                    if (box.SqrDistance(c) <= r * r) on = true;
                }
                else
                {
                    // An erase takes the object only when it covers its whole box.
                    Vector3 far = new Vector3(Mathf.Max(Mathf.Abs(box.min.x - c.x), Mathf.Abs(box.max.x - c.x)),
                        Mathf.Max(Mathf.Abs(box.min.y - c.y), Mathf.Abs(box.max.y - c.y)),
                        Mathf.Max(Mathf.Abs(box.min.z - c.z), Mathf.Abs(box.max.z - c.z)));
                    if (far.sqrMagnitude <= r * r) on = false;
                }
            }
            return on;
        }
    }
}
