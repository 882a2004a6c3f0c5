/*
 * Renders item icons lazily: Get returns a cached texture or queues the name, and Update starts at
 * most one render per frame and reads it back on the next Update, after the camera has drawn.
 * Failures are recorded so a name is never queued again. One camera and one render texture,
 * created on first need, serve all renders.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Editor
{
    /// Ein kleines Vorschaubild pro Gegenstand: eine eigene Kamera rendert jedes Modell einmal
    /// in eine Textur, die danach zwischengespeichert bleibt.
    internal sealed class PrefabIcons : MonoBehaviour
    {
        internal const int Size = 40;
        private const int Layer = 31;
        private static readonly Vector3 Studio = new Vector3(0f, -8000f, 0f);   // außer Blickweite

        /// <summary>
        /// All four collections ignore case, so names that differ only in case share one icon, one
        /// failure mark and one queue slot.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Icons = new Dictionary<string, Texture2D>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Failed = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Queue<string> Pending = new Queue<string>();
        private static readonly HashSet<string> Queued = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        internal static Texture2D Get(string name)
        {
            if (Icons.TryGetValue(name, out Texture2D t)) return t;
            if (!Failed.Contains(name) && Queued.Add(name)) Pending.Enqueue(name);   // einmal genügt
            return null;
        }

        private Camera _cam;
        private RenderTexture _rt;
        private string _rendering;

        private void Update()
        {
            // Copy the finished render into a new texture, then restore the previously active
            // render texture.
            if (_rendering != null)
            {
                try
                {
                    RenderTexture previous = RenderTexture.active;
                    RenderTexture.active = _rt;
                    Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                    tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                    tex.Apply();
                    RenderTexture.active = previous;
                    Icons[_rendering] = tex;
                }
                catch (System.Exception e) { Failed.Add(_rendering); Plugin.Log.LogWarning("[Forge/Editor] Vorschaubild: " + e.Message); }
                // Cleared on success and on failure, so the loop below can start the next render.
                _rendering = null;
            }

            // Skip cached or unusable names until one render starts; setting _rendering ends the
            // loop.
            while (Pending.Count > 0 && _rendering == null)
            {
                string name = Pending.Dequeue();
                // Removing the mark lets Get queue the name again later if it is neither cached
                // nor failed.
                Queued.Remove(name);
                if (Icons.ContainsKey(name)) continue;

                var parts = PrefabPreview.Parts(name);
                if (parts.Count == 0) { Failed.Add(name); continue; }          // unbekannt
                if (!EnsureCamera()) { Failed.Add(name); continue; }

                Bounds b = PrefabPreview.LocalBounds(parts);
                // The radius has a floor of 0.2 so tiny models still frame. Example: extents (1,
                // 1, 1) give r ≈ 1.73, camera distance ≈ 5.20, orthographic size ≈ 1.82 and far
                // plane ≈ 13.86.
                float r = Mathf.Max(b.extents.magnitude, 0.2f);
                Vector3 view = new Vector3(1f, 0.75f, -1f).normalized;               // leicht von oben
                _cam.transform.position = Studio + b.center + view * (r * 3f);
                _cam.transform.rotation = Quaternion.LookRotation(-view, Vector3.up);
                _cam.orthographicSize = r * 1.05f;
                _cam.nearClipPlane = 0.05f;
                // The bounding sphere lies 2r to 4r from the camera, well inside the 8r far plane.
                _cam.farClipPlane = r * 8f;

                _cam.enabled = true;
                // The model is placed at Studio, the same offset the camera uses. It is drawn on
                // Layer, the only layer the camera's culling mask includes.
                PrefabPreview.Draw(parts, Matrix4x4.TRS(Studio, Quaternion.identity, Vector3.one), null, Layer, _cam);
                _rendering = name;
            }

            // Turn the camera off once nothing is being rendered, so it does not draw every frame.
            if (_rendering == null && _cam != null && _cam.enabled) _cam.enabled = false;
        }

        private bool EnsureCamera()
        {
            if (_cam != null) return true;
            try
            {
                _rt = new RenderTexture(Size, Size, 16, RenderTextureFormat.ARGB32) { hideFlags = HideFlags.HideAndDontSave, antiAliasing = 1 };
                GameObject go = new GameObject("LorviNex_IconCamera") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                _cam = go.AddComponent<Camera>();
                _cam.orthographic = true;
                _cam.clearFlags = CameraClearFlags.SolidColor;               // Hintergrund durchsichtig
                _cam.backgroundColor = new Color(0.13f, 0.16f, 0.22f, 0f);
                _cam.cullingMask = 1 << Layer;
                _cam.targetTexture = _rt;
                _cam.depth = -100;
                _cam.allowHDR = false;
                _cam.allowMSAA = false;
                _cam.useOcclusionCulling = false;
                _cam.enabled = false;
                return true;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Forge/Editor] Vorschau-Kamera: " + e.Message); return false; }
        }

        private void OnDestroy()
        {
            // Only the camera and the render texture are freed; cached icons are static and
            // remain.
            if (_cam != null) Destroy(_cam.gameObject);
            if (_rt != null) _rt.Release();
        }
    }
}
