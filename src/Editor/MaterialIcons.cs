/*
 * Renders preview tiles for surface materials one at a time and caches them by key. Get returns a
 * cached tile, or queues the key and returns null, so callers keep asking on later frames. Each
 * Update first reads back the render issued on the previous frame into a Texture2D. It then takes
 * pending keys until one resolves to a material, places the camera and draws the shared block mesh
 * for that camera only. Keys that fail to resolve, to get a camera or to read back go into Failed
 * and are not queued again until MaterialCatalog.Version changes. The caches are static, while the
 * camera and render texture belong to the component.
 */
using Newtonsoft.Json;
using LorviNex.Build;
using LorviNex.Format;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Editor
{
    // Live material previews as 96 px tiles: one lazily spawned camera
    // renders each material once onto a block out in the void.
    internal sealed class MaterialIcons : MonoBehaviour
    {
        internal const int Size = 96;
        /// <summary>
        /// The camera's culling mask selects only this layer, and DrawMesh uses it too, so the
        /// camera sees nothing but the preview block.
        /// </summary>
        private const int Layer = 31;
        private const float Block = 6f;
        /// <summary>
        /// The base of the block; the camera is placed relative to this point.
        /// </summary>
        private static readonly Vector3 Studio = new Vector3(400f, -8000f, 0f);
        private static readonly Dictionary<string, Texture2D> Icons = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// Keys that produced no tile; Get will not queue them again until the catalog version
        /// changes.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Queue<string> Pending = new Queue<string>();
        /// <summary>
        /// Mirrors the contents of Pending so that a key is never enqueued twice.
        /// </summary>
        private static readonly HashSet<string> Queued = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at -1 so the first Get call always syncs with the catalog version.
        /// </summary>
        private static int _catalog = -1;
        private Camera _cam;
        private RenderTexture _rt;
        /// <summary>
        /// Key whose draw was issued during the last Update; while it is non-null, a readback is
        /// due at the start of the next Update.
        /// </summary>
        private string _rendering;
        private static Mesh _block;

        internal static Texture2D Get(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            // Only Failed is cleared here, so keys that failed before can be queued again; Icons
            // keeps its entries.
            if (_catalog != MaterialCatalog.Version)
            {
                // A pack remap changes which game material an entry borrows:
                // cached icons and earlier dead ends describe the old atlas.
                _catalog = MaterialCatalog.Version;
                Failed.Clear();
            }
            if (Icons.TryGetValue(key, out Texture2D tile))
            {
                return tile;
            }
            // Queued.Add returns false for a key that is already waiting, so repeated calls from
            // the UI enqueue it once.
            if (!Failed.Contains(key) && Queued.Add(key))
            {
                Pending.Enqueue(key);
            }
            return null;
        }

        // The preview cache is per map or per preset; a bare custom name
        // stops meaning by itself once that scope changes.
        internal static string Key(string value, PeakMap map)
        {
            if (!SurfaceMaterials.IsCustom(value))
            {
                return value;
            }
            MaterialDefSpec def = SurfaceMaterials.Def(SurfaceMaterials.CustomName(value), map);
            // Example: a custom value "x" with a definition becomes "x|" followed by the
            // definition's JSON, so a changed definition gives a new cache key. Update cuts the
            // key at the first '|' to get "x" back.
            return def == null ? value : value + "|" + JsonConvert.SerializeObject(def);
        }

        private void Update()
        {
            // The draw from the previous Update has been rendered into _rt by now, so its pixels
            // can be read.
            if (_rendering != null)
            {
                try
                {
                    // ReadPixels reads from the active render texture, so _rt is made active and
                    // the previous target is put back afterwards.
                    RenderTexture saved = RenderTexture.active;
                    RenderTexture.active = _rt;
                    Texture2D tile = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
                    {
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    tile.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
                    tile.Apply();
                    RenderTexture.active = saved;
                    Icons[_rendering] = tile;
                }
                catch (Exception exception)
                {
                    Failed.Add(_rendering);
                    Plugin.Log.LogWarning("[Forge/Editor] Material-Vorschau: " + exception.Message);
                }
                _rendering = null;
            }
            // Keys that are cached or fail are skipped; the first key that gets set up ends the
            // loop, so at most one material is drawn per frame.
            while (Pending.Count > 0)
            {
                string key = Pending.Dequeue();
                Queued.Remove(key);
                if (Icons.ContainsKey(key))
                {
                    continue;
                }
                // The key may carry a value suffix; the material comes from
                // the part before the separator (previews belong to an ID).
                int bar = key.IndexOf('|');
                // A bar at index 0 is not treated as a separator, so such a key is resolved whole.
                string value = bar > 0 ? key.Substring(0, bar) : key;
                Material material = null;
                try { material = SurfaceMaterials.Resolve(value, EditorSession.Map, null, null); }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("[Forge/Editor] Material-Vorschau '" + value + "': " + exception.Message);
                }
                // A missing camera fails the key the same way as a material that does not resolve.
                if (material == null || !EnsureCamera())
                {
                    Failed.Add(key);
                    continue;
                }
                // The camera sits 24 units along this direction from a point 3 units above the
                // block base and looks back at it. The orthographic half-height of 5.16 frames the
                // 6-unit block, and the far plane of 60 covers the 24-unit distance.
                Vector3 sun = new Vector3(1f, 0.9f, -1.1f).normalized;
                Vector3 center = Studio + new Vector3(0f, 3f, 0f);
                _cam.transform.position = center + sun * 24f;
                _cam.transform.rotation = Quaternion.LookRotation(-sun, Vector3.up);
                _cam.orthographicSize = 5.16f;
                _cam.nearClipPlane = 0.1f;
                _cam.farClipPlane = 60f;
                _cam.enabled = true;
                // Passing the camera makes the draw appear only in that camera, and only for this
                // frame.
                Graphics.DrawMesh(BlockMesh(), Matrix4x4.TRS(Studio, Quaternion.identity, Vector3.one),
                    material, Layer, _cam);
                _rendering = key;
                break;
            }
            // With no render in flight, the camera is switched off so it does not redraw every
            // frame.
            if (_rendering == null && _cam != null && _cam.enabled)
            {
                _cam.enabled = false;
            }
        }

        // Two boxes: a full-height back block and a lower front step. UVs
        // are planar per face, in world units.
        private static Mesh BlockMesh()
        {
            // The mesh is built once and shared by every render.
            if (_block != null)
            {
                return _block;
            }
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tris = new List<int>();

            // Adds four corners with one shared normal as two triangles (a,b,c) and (a,c,d). Faces
            // pointing up use x/z as UV, faces pointing along x use z/y, and the rest use x/y.
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
            {
                int i = v.Count;
                foreach (Vector3 p in new[] { a, b, c, d })
                {
                    v.Add(p);
                    n.Add(normal);
                    float ax = Mathf.Abs(normal.x), ay = Mathf.Abs(normal.y);
                    uv.Add(ay > 0.5f ? new Vector2(p.x, p.z)
                        : ax > 0.5f ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y));
                }
                tris.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }

            // Emits top, back, right, front and left faces; no bottom face is built.
            void Box(Vector3 min, Vector3 max)
            {
                float x0 = min.x, y0 = min.y, z0 = min.z, x1 = max.x, y1 = max.y, z1 = max.z;
                Quad(new Vector3(x0, y1, z0), new Vector3(x0, y1, z1), new Vector3(x1, y1, z1), new Vector3(x1, y1, z0), Vector3.up);
                Quad(new Vector3(x0, y0, z0), new Vector3(x0, y1, z0), new Vector3(x1, y1, z0), new Vector3(x1, y0, z0), Vector3.back);
                Quad(new Vector3(x1, y0, z0), new Vector3(x1, y1, z0), new Vector3(x1, y1, z1), new Vector3(x1, y0, z1), Vector3.right);
                Quad(new Vector3(x1, y0, z1), new Vector3(x1, y1, z1), new Vector3(x0, y1, z1), new Vector3(x0, y0, z1), Vector3.forward);
                Quad(new Vector3(x0, y0, z1), new Vector3(x0, y1, z1), new Vector3(x0, y1, z0), new Vector3(x0, y0, z0), Vector3.left);
            }

            float half = Block * 0.5f;
            // The back block spans z 0 to 3 at full height 6. The front step spans z -3 to 0 at
            // height 3.3 (6 × 0.55), on the side the camera looks from.
            Box(new Vector3(-half, 0f, 0f), new Vector3(half, Block, half));
            Box(new Vector3(-half, 0f, -half), new Vector3(half, Block * 0.55f, 0f));
            // Vertex colours are all white, so shaders that multiply by vertex colour leave the
            // material unchanged.
            var colors = new Color[v.Count];
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = Color.white;
            }
            _block = new Mesh { name = "Forge_MaterialBlock", hideFlags = HideFlags.HideAndDontSave };
            _block.SetVertices(v);
            _block.SetNormals(n);
            _block.SetUVs(0, uv);
            // The second UV channel gets the same planar coordinates as the first.
            _block.SetUVs(1, uv);
            _block.colors = colors;
            _block.SetTriangles(tris, 0);
            // Tangents are computed after normals and UVs are set, because they are derived from
            // both.
            _block.RecalculateTangents();
            _block.RecalculateBounds();
            return _block;
        }

        private bool EnsureCamera()
        {
            if (_cam != null)
            {
                return true;
            }
            try
            {
                // The render target matches the tile size, with a 16-bit depth buffer.
                _rt = new RenderTexture(Size, Size, 16, RenderTextureFormat.ARGB32)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    antiAliasing = 1
                };
                GameObject rig = new GameObject("LorviNex_MaterialIconCamera")
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                DontDestroyOnLoad(rig);
                _cam = rig.AddComponent<Camera>();
                _cam.orthographic = true;
                _cam.clearFlags = CameraClearFlags.SolidColor;
                // The background alpha is zero, so empty pixels in the read-back tile are
                // transparent.
                _cam.backgroundColor = new Color(0.13f, 0.16f, 0.22f, 0f);
                _cam.cullingMask = unchecked((int)0x80000000); // layer 31 only
                _cam.targetTexture = _rt;
                // A low depth makes this camera render before the scene cameras.
                _cam.depth = -100f;
                _cam.allowHDR = false;
                _cam.allowMSAA = false;
                _cam.useOcclusionCulling = false;
                // The camera starts disabled; Update enables it only for the frame a draw is
                // issued.
                _cam.enabled = false;
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("[Forge/Editor] Material-Vorschau-Kamera: " + exception.Message);
                // The caller treats false as a failure of the key it was about to render.
                return false;
            }
        }

        private void OnDestroy()
        {
            if (_cam != null)
            {
                Destroy(_cam.gameObject);
            }
            if (_rt != null)
            {
                _rt.Release();
            }
        }
    }
}
