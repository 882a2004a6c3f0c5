/*
 * Builds and draws a translucent green overlay of the rock triangles that the current scatter
 * paint target selects. Draw derives a key from the target, its rock and the owning mesh cleanup.
 * It rebuilds the cached mesh only when that key changes or Invalidate was called. While the paint
 * tool is active, rebuilds are at least 0.15 s apart; a skipped rebuild happens on a later Draw,
 * because the stored key still differs.
 */
using System.Collections.Generic;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    /// Zeigt beim Streumalen die Felsflächen grün an, die unter dem aktuellen Pinsel zu diesem
    /// Streuset zählen.
    internal static class RockScatterPreview
    {
        internal static readonly Color PaintColor = new Color(0.35f, 1f, 0.55f, 1f);
        internal static int Triangles { get; private set; }
        /// <summary>
        /// -1 means there is no preview target; otherwise this holds the value RockSurface.ForEach
        /// returned on the last build.
        /// </summary>
        internal static float Area { get; private set; } = -1f;

        /// <summary>
        /// Key of the mesh currently built; long.MinValue before any build.
        /// </summary>
        static long _key = long.MinValue;
        static Mesh _mesh;
        static Material _material;
        static float _nextBuild;
        static bool _dirty;

        internal static void Invalidate() => _dirty = true;

        internal static void Draw(EditorTools tools)
        {
            ScatterSpec s = EditorTools.PaintTarget(out _);
            if (s == null || !EditorSession.RockOfScatter(s, out RockSpec rock, out RockMeshCleanup owner)
                || owner == null) { Area = -1f; return; }

            long key = KeyOf(s, rock, owner);
            bool dragging = tools.Current == EditorTools.Tool.ScatterPaint && Time.unscaledTime < _nextBuild;
            if (key != _key || _dirty)
                if (!dragging) Build(s, rock, owner, key);

            Material m = Material();
            if (_mesh == null || m == null || Triangles == 0) return;
            // Alpha is 0.42 while painting and 0.26 otherwise; _Color is also set when the shader
            // has it.
            m.SetColor("_BaseColor", WithAlpha(PaintColor, tools.Current == EditorTools.Tool.ScatterPaint ? 0.42f : 0.26f));
            if (m.HasProperty("_Color"))
                m.SetColor("_Color", WithAlpha(PaintColor, tools.Current == EditorTools.Tool.ScatterPaint ? 0.42f : 0.26f));
            Camera cam = tools.Camera != null ? tools.Camera.Cam : null;
            if (cam == null) return;
            // With the identity matrix the vertices are drawn as given, only for this camera,
            // casting and receiving no shadows.
            Graphics.DrawMesh(_mesh, Matrix4x4.identity, m, 0, cam, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }

        static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        static long KeyOf(ScatterSpec s, RockSpec rock, RockMeshCleanup owner)
        {
            long k = 17;
            // Paint contributes only its length and, from four entries on, its last four values.
            k = k * 31 + owner.GetInstanceID();
            k = k * 31 + owner.Version;
            k = k * 31 + (s.Rock.Whole ? 1 : 0);
            k = k * 31 + (s.Rock.Side == "front" ? 1 : s.Rock.Side == "back" ? 2 : 0);
            k = k * 31 + (s.Rock.Paint?.Length ?? 0);
            if (s.Rock.Paint != null && s.Rock.Paint.Length >= 4)
                for (int i = s.Rock.Paint.Length - 4; i < s.Rock.Paint.Length; i++)
                    k = k * 31 + s.Rock.Paint[i].GetHashCode();
            if (s.Rock.Facing != null) foreach (float v in s.Rock.Facing) k = k * 31 + v.GetHashCode();
            if (s.Rock.Toward != null) foreach (float v in s.Rock.Toward) k = k * 31 + v.GetHashCode();
            k = k * 31 + (s.Rock.TowardAngle ?? -1f).GetHashCode();
            if (rock.Pos != null) foreach (float v in rock.Pos) k = k * 31 + v.GetHashCode();
            return k;
        }

        static void Build(ScatterSpec s, RockSpec rock, RockMeshCleanup owner, long key)
        {
            _key = key;
            _dirty = false;
            // Earliest time the paint tool may rebuild again.
            _nextBuild = Time.unscaledTime + 0.15f;
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            RockSurfaceFilter filter = new RockSurfaceFilter(s.Rock, TerrainBuilder.Vec(rock.Pos));
            Area = RockSurface.ForEach(owner, filter, (a, b, c, n, _) =>
            {
                int start = verts.Count;
                // Each triangle gets three fresh vertices, offset 0.06 along n so the overlay sits
                // just off the rock surface.
                Vector3 lift = n * 0.06f;
                verts.Add(a + lift); verts.Add(b + lift); verts.Add(c + lift);
                tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
            });
            Triangles = tris.Count / 3;

            if (_mesh == null)
                _mesh = new Mesh { name = "LorviNex_RockScatterPreview", hideFlags = HideFlags.HideAndDontSave };
            _mesh.Clear();
            // 16-bit indices reach only 65535, so larger meshes switch to 32-bit; for example,
            // 22,000 triangles make 66,000 vertices and use UInt32.
            _mesh.indexFormat = verts.Count > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16;
            _mesh.SetVertices(verts);
            _mesh.SetTriangles(tris, 0);
            _mesh.RecalculateBounds();
        }

        static Material Material()
        {
            // Copied once from the ghost material so colour changes do not touch the source; this
            // is null when no source exists, and Draw then skips drawing.
            if (_material != null) return _material;
            Material source = PrefabPreview.GhostMaterial();
            if (source == null) return null;
            _material = new Material(source) { hideFlags = HideFlags.HideAndDontSave };
            return _material;
        }
    }
}
