/*
 * Draws a translucent ring-shaped wall around a centre given as (x, z), as a mesh of Segments+1
 * columns by four height rows. The constructor fixes vertex colours, triangles and the material,
 * then hides the object. Each Draw shows it and scrolls the shimmer. Only when the centre, radius,
 * bottom or top has moved past small tolerances does Draw rewrite positions, UVs and bounds in the
 * reused _v and _uv arrays. The beam texture is generated once and shared by every instance
 * through a static field.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace LorviNex.Teams
{
    // A vertical wall mesh. The colour is baked into the vertex colours; the animated shimmer
    // bands are grayscale baked into the base map and tint the vertex colour.
    //
    // The mesh is built ONCE — every radius, height and position change mutates the vertex
    // buffer in place.
    internal sealed class RoyaleWall
    {
        /// <summary>
        /// Column Segments lands at angle 2π, the same spot as column 0, so the texture seam gets
        /// its own vertices with a different u.
        /// </summary>
        private const int Segments = 192;
        // Rows as u in [0,1]: full alpha over the lower rows, half at the third row,
        // fading to transparent at the top.
        private static readonly float[] Rows = { 0f, 0.12f, 0.45f, 1f };
        /// <summary>
        /// Lazily built by Beams and then reused by all walls.
        /// </summary>
        private static Texture2D _beams;

        private readonly GameObject _go;
        private readonly Mesh _mesh;
        private readonly Material _mat;
        private readonly float[] _alpha;
        private readonly float _repeat;

        /// <summary>
        /// Vertex index is column * 4 + row, with row 0 at the bottom.
        /// </summary>
        private readonly Vector3[] _v = new Vector3[4 * (Segments + 1)];
        private readonly Vector2[] _uv = new Vector2[4 * (Segments + 1)];
        /// <summary>
        /// NaN makes the first distance check in Draw false, so the first call always builds the
        /// geometry.
        /// </summary>
        private Vector2 _lastCenter = new Vector2(float.NaN, 0f);
        private float _lastRadius = -1f;
        private float _lastBottom;
        private float _lastTop;

        internal RoyaleWall(string name, Color color, float alpha, float repeat, bool additive)
        {
            // One alpha per entry of Rows: full, full, half, then zero at the top edge.
            _alpha = new[] { alpha, alpha, alpha * 0.5f, 0f };
            _repeat = repeat;
            _go = new GameObject(name);
            Object.DontDestroyOnLoad(_go);

            _mesh = new Mesh { name = name };
            _mesh.MarkDynamic();

            // Topology and vertex colours never change — only the vertices do.
            var colors = new Color[_v.Length];
            var uv = new Vector2[_v.Length];
            for (int i = 0; i <= Segments; i++)
            {
                for (int r = 0; r < Rows.Length; r++)
                {
                    colors[i * 4 + r] = new Color(color.r, color.g, color.b, _alpha[r]);
                    uv[i * 4 + r] = new Vector2(0f, Rows[r]);
                }
            }
            // Each segment has 3 row bands, each with 2 triangles of 3 indices, so 18 indices per
            // segment and 3456 in total.
            var tris = new int[Segments * 3 * 6];
            int t = 0;
            for (int i = 0; i < Segments; i++)
            {
                for (int r = 0; r < 3; r++)
                {
                    int a = i * 4 + r;
                    int b = a + 4;
                    // a and a+1 are neighbouring rows in one column; b and b+1 are the same rows
                    // in the next column.
                    tris[t++] = a; tris[t++] = a + 1; tris[t++] = b;
                    tris[t++] = b; tris[t++] = a + 1; tris[t++] = b + 1;
                }
            }
            // _v is still all zeros here; Draw supplies the real positions.
            _mesh.vertices = _v;
            _mesh.colors = colors;
            _mesh.uv = uv;
            _mesh.triangles = tris;

            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var renderer = _go.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            // If the shader is missing, _mat stays null and the renderer has no material, and Draw
            // then skips the texture scroll.
            if (shader != null)
            {
                _mat = new Material(shader) { name = name };
                _mat.SetFloat("_Surface", 1f);                 // transparent
                _mat.SetFloat("_Blend", additive ? 2f : 0f);   // 2 = additive
                _mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                _mat.SetInt("_DstBlend", additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
                _mat.SetInt("_ZWrite", 0);
                if (_mat.HasProperty("_Cull"))
                    _mat.SetFloat("_Cull", 0f);                // both faces
                _mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                _mat.renderQueue = 3000;
                var tex = Beams();
                _mat.mainTexture = tex;
                if (_mat.HasProperty("_BaseMap")) _mat.SetTexture("_BaseMap", tex);
                renderer.sharedMaterial = _mat;
            }
            // Stays hidden until the first Draw or a Show(true).
            _go.SetActive(false);
        }

        internal void Draw(Vector2 center, float radius, float bottom, float top, float time)
        {
            if (!_go.activeSelf) _go.SetActive(true);
            // Scroll the shimmer upward over time.
            if (_mat != null)
            {
                // A falling v offset makes the texture appear to move upward on the wall.
                var off = new Vector2(0f, -time * 0.035f);
                _mat.mainTextureOffset = off;
                if (_mat.HasProperty("_BaseMap")) _mat.SetTextureOffset("_BaseMap", off);
            }
            // Rebuild only when the geometry actually changed.
            if ((center - _lastCenter).sqrMagnitude < 0.0001f
                && Mathf.Abs(radius - _lastRadius) < 0.01f
                && Mathf.Abs(bottom - _lastBottom) < 0.01f
                && Mathf.Abs(top - _lastTop) < 0.01f) return;
            _lastCenter = center;
            _lastRadius = radius;
            _lastBottom = bottom;
            _lastTop = top;

            // All four rows share one column position and differ only in height, as bottom + h *
            // Rows[r].
            float h = top - bottom;
            for (int i = 0; i <= Segments; i++)
            {
                float a = i / (float)Segments * Mathf.PI * 2f;
                float x = center.x + Mathf.Cos(a) * radius;
                float z = center.y + Mathf.Sin(a) * radius;
                for (int r = 0; r < Rows.Length; r++)
                    _v[i * 4 + r] = new Vector3(x, bottom + h * Rows[r], z);
            }
            _mesh.vertices = _v;
            // One texture repeat per _repeat units of circumference.
            float vRepeats = Mathf.Max(1f, Mathf.Round(Mathf.PI * 2f * radius / _repeat));
            for (int i = 0; i <= Segments; i++)
            {
                for (int r = 0; r < Rows.Length; r++)
                    _uv[i * 4 + r] = new Vector2(i / (float)Segments * vRepeats, Rows[r] * h / 90f);
            }
            _mesh.uv = _uv;
            // The box is padded by one unit beyond the ring on each side in x and z.
            _mesh.bounds = new Bounds(new Vector3(center.x, bottom + h * 0.5f, center.y),
                new Vector3(radius * 2f + 2f, h, radius * 2f + 2f));
        }

        internal void Show(bool on)
        {
            if (_go != null && _go.activeSelf != on) _go.SetActive(on);
        }

        // Beams along u: nine soft Gaussian bands of random position, width and brightness,
        // with a gentle sine pulse along v.
        private static Texture2D Beams()
        {
            if (_beams != null) return _beams;
            const int w = 256, h = 64;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "LorviNex_ZoneBeams";
            // Cached before filling, so any later call returns this same texture.
            _beams = tex;
            // The fixed seed gives the same band layout every run.
            var rng = new System.Random(2718);
            var quanta = new float[w];
            var px = new Color32[w * h];
            for (int b = 0; b < 9; b++)
            {
                float centerU = (float)rng.NextDouble() * w;
                float widthPx = 2f + (float)rng.NextDouble() * 7f;
                float bright = 0.5f + (float)rng.NextDouble() * 0.5f;
                for (int x = 0; x < w; x++)
                {
                    float d = Mathf.Abs(x - centerU);
                    // Wrapping the distance lets a band near u = 0 continue past u = w, which
                    // keeps horizontal tiling seamless.
                    d = Mathf.Min(d, w - d);
                    quanta[x] += bright * Mathf.Exp(-(d * d) / (2f * widthPx * widthPx));
                }
            }
            for (int y = 0; y < h; y++)
            {
                // vFade swings between 0.5 and 1, with one sine period over the texture height.
                float vFade = 0.75f + 0.25f * Mathf.Sin(y / (float)h * Mathf.PI * 2f);
                for (int x = 0; x < w; x++)
                {
                    // The 0.35 floor keeps the wall faintly visible between bands.
                    float a = Mathf.Clamp01((0.35f + 0.9f * quanta[x]) * vFade);
                    byte v = (byte)(255f * Mathf.Clamp01(0.7f + 0.3f * quanta[x]));
                    px[y * w + x] = new Color32(v, v, v, (byte)(255f * a));
                }
            }
            _beams.SetPixels32(px);
            // This builds the mipmaps and drops the CPU-side copy, so the pixels can't be read or
            // rewritten afterwards.
            _beams.Apply(true, true);
            return _beams;
        }
    }
}
