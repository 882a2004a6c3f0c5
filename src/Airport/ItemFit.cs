using System.Collections.Generic;
using UnityEngine;
using LorviNex.Build.Items;
using static LorviNex.Editor.PrefabPreview;

namespace LorviNex.Airport
{
    /// <summary>
    /// Passprüfung eines gehaltenen Modells: Abstände der Hände zum Modell, Freiraum von Kopf
    /// und Rumpf, Frontpunkt über <see cref="ItemHold.FrontPoint"/> und Strahltest gegen die Dreiecke.
    /// </summary>
    internal sealed class ItemFit
    {
        /// <summary>Zwischenspeicher der Eckpunkte und Dreiecke je Mesh; unlesbare Meshes als Quader ersetzt.</summary>
        private static readonly Dictionary<Mesh, (Vector3[] v, int[] t)> MeshData
            = new Dictionary<Mesh, (Vector3[], int[])>();

        /// <summary>Dreiecksliste des gesetzten Modells im Welt-Raum.</summary>
        private readonly List<Vector3> _v = new List<Vector3>();
        private readonly List<int> _t = new List<int>();
        private string _key;
        private Result _last;
        private Vector3? _front;
        private Vector3 _frontDir;

        internal sealed class Result
        {
            /// <summary>Abstand für „berührt“ (Greifbereich).</summary>
            internal const float Touch = 0.06f;

            /// <summary>Rechter Abstand höchstens 0,06 Meter.</summary>
            internal bool RightOk => GapR <= Touch;
            /// <summary>Linker Abstand höchstens 0,06 Meter, ohne linke Hand immer gültig.</summary>
            internal bool LeftOk => !HasL || GapL <= Touch;
            /// <summary>Weder Kopf noch Rumpf dringen mehr als 0,005 Meter in das Modell ein.</summary>
            internal bool BodyOk => HeadClear >= -0.005f && TorsoClear >= -0.005f;
            /// <summary>Ob eine linke Hand gemessen wird.</summary>
            internal bool HasL;
            /// <summary>Punkt am Modell nächst der rechten Hand.</summary>
            internal Vector3 NearR;
            /// <summary>Punkt am Modell nächst der linken Hand.</summary>
            internal Vector3 NearL;
            /// <summary>Ob die Abstände gültig gemessen wurden.</summary>
            internal bool Valid;
            /// <summary>Rechter Abstand in Metern.</summary>
            internal float GapR = float.MaxValue;
            /// <summary>Linker Abstand in Metern.</summary>
            internal float GapL = float.MaxValue;
            /// <summary>Freie Lücke zwischen Kopf und Konstruktion.</summary>
            internal float HeadClear = float.MaxValue;
            /// <summary>Freie Lücke zwischen Rumpf und Konstruktion.</summary>
            internal float TorsoClear = float.MaxValue;
        }

        /// <summary>Dreiecksliste des gesetzten Modells im Welt-Raum, neu wenn sich der Schlüssel ändert.</summary>
        internal void Build(AssetViewer.Model model, Matrix4x4 pose, string key)
        {
            // The key alone decides whether the world-space list is rebuilt; a changed pose or
            // model under the same key keeps the old triangles and cached results.
            if (_key == key) return;
            _key = key;
            // Cached analysis and front point refer to the old geometry, so both are dropped
            // before anything else can return.
            _last = null;
            _front = null;
            _v.Clear(); _t.Clear();
            if (model == null) return;

            // die Gesamtzahl der Dreiecke bestimmt die Schrittweite, damit höchstens rund 80000 übrig bleiben
            int total = 0;
            foreach (Part p in model.Parts)
                if (p.Mesh != null) total += MeshOf(p.Mesh).t.Length / 3;
            // Keeps roughly 80000 triangles at most: 240000 triangles give step 3, so only every
            // third triangle is kept; below 160000 the step stays 1.
            int step = Mathf.Max(1, total / 80000);

            foreach (Part p in model.Parts)
            {
                if (p.Mesh == null) continue;
                (Vector3[] v, int[] t) = MeshOf(p.Mesh);
                Matrix4x4 m = pose * p.Rel;
                int o = _v.Count;
                // All vertices are transformed even when triangles are skipped, so offset o stays
                // valid for the original indices.
                for (int i = 0; i < v.Length; i++) _v.Add(m.MultiplyPoint3x4(v[i]));
                // i + 2 < t.Length guards against a trailing partial triple when the step jumps
                // past the end.
                for (int i = 0; i + 2 < t.Length; i += 3 * step)
                {
                    _t.Add(o + t[i]); _t.Add(o + t[i + 1]); _t.Add(o + t[i + 2]);
                }
            }
        }

        /// <summary>Eckpunkte und Dreiecke, unlesbare Meshes als Ersatzquader aus den Bounds.</summary>
        private static (Vector3[] v, int[] t) MeshOf(Mesh mesh)
        {
            if (MeshData.TryGetValue(mesh, out var d)) return d;
            if (!mesh.isReadable) d = Box(mesh.bounds);
            else
            {
                // A readable flag does not guarantee access succeeds, so any exception also falls
                // back to the bounds box.
                try { d = (mesh.vertices, mesh.triangles); }
                catch { d = Box(mesh.bounds); }
            }
            // The cache is emptied wholesale once it holds more than 64 meshes rather than
            // evicting single entries.
            if (MeshData.Count > 64) MeshData.Clear();
            return MeshData[mesh] = d;
        }

        /// <summary>Quader als Ersatzkörper für unlesbare Meshes.</summary>
        private static (Vector3[] v, int[] t) Box(Bounds b)
        {
            var v = new Vector3[8];
            // Bit 0 of i picks x, bit 1 picks y, bit 2 picks z between min and max, so corner 7 is
            // the max corner and corner 0 the min corner.
            for (int i = 0; i < 8; i++)
                v[i] = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                   (i & 2) == 0 ? b.min.y : b.max.y,
                                   (i & 4) == 0 ? b.min.z : b.max.z);
            // Twelve triangles, two per face of the box, indexing the eight corners built above.
            int[] t = { 0,2,1, 1,2,3, 4,5,6, 5,7,6, 0,1,4, 1,5,4, 2,6,3, 3,6,7, 0,4,2, 2,4,6, 1,3,5, 3,7,5 };
            return (v, t);
        }

        /// <summary>
        /// Abstände der Hände zum Modell und Freiraum von Kopf und Rumpf.
        /// Das Ergebnis gilt bis zum nächsten Neuaufbau über <see cref="Build"/>.
        /// </summary>
        internal Result Analyze(Vector3 handR, Vector3? handL, ItemHold.Body body)
        {
            // The first result is reused for every later call until Build clears it, even if hand
            // or body positions change between calls.
            if (_last != null) return _last;
            var res = new Result { HasL = handL != null };
            // With no triangles the result stays invalid with gaps at float.MaxValue, so RightOk
            // is false.
            if (_t.Count == 0) return _last = res;
            res.Valid = true;
            float dR = float.MaxValue, dL = float.MaxValue, dH = float.MaxValue, dT = float.MaxValue;
            var torsoPts = new Vector3[6];
            // Six samples from TorsoA to TorsoB at fractions 0, 0.2, 0.4, 0.6, 0.8 and 1
            // approximate the torso as a capsule.
            for (int i = 0; i < 6; i++) torsoPts[i] = Vector3.Lerp(body.TorsoA, body.TorsoB, i / 5f);
            for (int k = 0; k < _t.Count; k += 3)
            {
                Vector3 p = _v[_t[k]], q = _v[_t[k + 1]], r = _v[_t[k + 2]];
                Vector3 cR = Closest(handR, p, q, r);
                // Squared distances avoid a root per triangle; only the minimum is rooted
                // afterwards.
                float sR = (cR - handR).sqrMagnitude;
                if (sR < dR) { dR = sR; res.NearR = cR; }
                if (handL != null)
                {
                    Vector3 cL = Closest((Vector3)handL, p, q, r);
                    float sL = (cL - (Vector3)handL).sqrMagnitude;
                    if (sL < dL) { dL = sL; res.NearL = cL; }
                }
                // Clearance is surface distance minus radius, so a negative value means the sphere
                // reaches into the model.
                float rh = (Closest(body.Head, p, q, r) - body.Head).magnitude - body.HeadRadius;
                if (rh < dH) dH = rh;
                foreach (var tp in torsoPts)
                {
                    float rt = (Closest(tp, p, q, r) - tp).magnitude - body.TorsoRadius;
                    if (rt < dT) dT = rt;
                }
            }
            res.GapR = Mathf.Sqrt(dR);
            // Without a left hand the gap is reported as 0, and LeftOk ignores it via HasL.
            res.GapL = handL != null ? Mathf.Sqrt(dL) : 0f;
            res.HeadClear = dH;
            res.TorsoClear = dT;
            return _last = res;
        }

        /// <summary>Frontpunkt am Modell mit <see cref="ItemHold.FrontPoint"/>, neu bei geänderter Richtung.</summary>
        internal Vector3? Front(Vector3 forward)
        {
            // The front point is recomputed only when the direction differs exactly; Build resets
            // it to null when geometry changes.
            if (_front.HasValue && _frontDir == forward) return _front;
            _frontDir = forward;
            return _front = ItemHold.FrontPoint(_v, forward);
        }

        /// <summary>Ersten Dreiecksschnitt mit dem Strahl, im Welt-Raum gemessen.</summary>
        internal bool Raycast(Ray ray, out Vector3 hit)
        {
            hit = default;
            float best = float.MaxValue;
            for (int i = 0; i < _t.Count; i += 3)
            {
                if (Intersect(ray, _v[_t[i]], _v[_t[i + 1]], _v[_t[i + 2]], out float d) && d < best)
                    best = d;
            }
            // No hit leaves best at float.MaxValue and hit at its default.
            if (best == float.MaxValue) return false;
            hit = ray.origin + ray.direction * best;
            return true;
        }

        /// <summary>Nächster Punkt im Dreieck (Christer Ericson).</summary>
        internal static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
                return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// <summary>Schnitt Strahl gegen Dreieck nach Möller-Trumbore.</summary>
        private static bool Intersect(Ray ray, Vector3 a, Vector3 b, Vector3 c, out float dist)
        {
            dist = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 pv = Vector3.Cross(ray.direction, e2);
            float det = Vector3.Dot(e1, pv);
            // A near-zero determinant means the ray is parallel to the triangle plane.
            if (Mathf.Abs(det) < 1e-9f) return false;
            float inv = 1f / det;
            Vector3 tv = ray.origin - a;
            float u = Vector3.Dot(tv, pv) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 qv = Vector3.Cross(tv, e1);
            float v = Vector3.Dot(ray.direction, qv) * inv;
            if (v < 0f || u + v > 1f) return false;
            dist = Vector3.Dot(e2, qv) * inv;
            // Only hits strictly in front of the origin count; a triangle behind or at the origin
            // is ignored.
            return dist > 0f;
        }
    }
}
