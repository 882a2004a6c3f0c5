using System;
using System.Collections;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LorviNex.Bridge
{
    /// <summary>
    /// Pictures for map.thumbnail, view.screenshot, the editor's thumbnail button and BiomeFinish:
    /// a camera of its own renders into a texture at the end of a frame, the texture is written as
    /// PNG. The job (if any) is completed with file, size and bytes, or failed with the reason.
    /// </summary>
    internal sealed class Screenshotter : MonoBehaviour
    {
        internal static Screenshotter Instance { get; private set; }

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Perspective picture from <paramref name="pos"/> looking along <paramref name="rot"/>.</summary>
        internal void Capture(Vector3 pos, Quaternion rot, float fov, int width, int height, string file, EditorBridge.Job job)
            => StartCoroutine(Shoot(pos, rot, false, fov, 0f, width, height, file, job));

        /// <summary>Orthographic picture: <paramref name="halfHeight"/> is half the visible height, <paramref name="far"/> the far plane.</summary>
        internal void CaptureOrtho(Vector3 pos, Quaternion rot, float halfHeight, float far, int width, int height, string file, EditorBridge.Job job = null)
            => StartCoroutine(Shoot(pos, rot, true, halfHeight, far, width, height, file, job));

        /// <summary>What the screen shows at the end of this frame, in screen size.</summary>
        internal void CaptureScreen(string file, EditorBridge.Job job) => StartCoroutine(ShootScreen(file, job));

        private IEnumerator Shoot(Vector3 pos, Quaternion rot, bool ortho, float lens, float far, int width, int height, string file, EditorBridge.Job job)
        {
            yield return new WaitForEndOfFrame();
            var go = new GameObject("LorviNex_Screenshot");
            try
            {
                var cam = go.AddComponent<Camera>();
                cam.enabled = false;
                var main = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
                if (main != null) cam.CopyFrom(main);
                cam.transform.SetPositionAndRotation(pos, rot);
                cam.orthographic = ortho;
                if (ortho) { cam.orthographicSize = lens; cam.farClipPlane = far; }
                else cam.fieldOfView = lens;
                Done(job, From(cam, width, height, file));
            }
            catch (Exception e) { Failed(job, file, e); }
            finally { Object.Destroy(go); }
        }

        private IEnumerator ShootScreen(string file, EditorBridge.Job job)
        {
            yield return new WaitForEndOfFrame();
            try
            {
                int w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
                var prev = RenderTexture.active;
                RenderTexture.active = null;
                var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
                try
                {
                    tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                    tex.Apply();
                }
                finally { RenderTexture.active = prev; }
                Done(job, Write(tex, file));
            }
            catch (Exception e) { Failed(job, file, e); }
        }

        /// <summary>Renders <paramref name="cam"/> into a <paramref name="width"/>×<paramref name="height"/> texture and writes it as PNG to <paramref name="file"/>.</summary>
        internal static JObject From(Camera cam, int width, int height, string file)
        {
            width = Mathf.Clamp(width, 16, 4096);
            height = Mathf.Clamp(height, 16, 4096);
            var rt = new RenderTexture(width, height, 24);
            var prevTarget = cam.targetTexture;
            var prevActive = RenderTexture.active;
            try
            {
                cam.targetTexture = rt;
                cam.Render();
                RenderTexture.active = rt;
                var tex = new Texture2D(width, height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                tex.Apply();
                return Write(tex, file);
            }
            finally
            {
                cam.targetTexture = prevTarget;
                RenderTexture.active = prevActive;
                Object.Destroy(rt);
            }
        }

        private static JObject Write(Texture2D tex, string file)
        {
            try
            {
                var png = tex.EncodeToPNG();
                var dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(file, png);
                return new JObject { ["file"] = file, ["width"] = tex.width, ["height"] = tex.height, ["bytes"] = png.Length };
            }
            finally { Object.Destroy(tex); }
        }

        private static void Done(EditorBridge.Job job, JObject result)
        {
            Plugin.Trace($"[Forge] Bild gespeichert: {result.Value<string>("file")}");
            job?.Complete(result);
        }

        private static void Failed(EditorBridge.Job job, string file, Exception e)
        {
            Plugin.Log.LogWarning($"[Forge] Bild '{file}' nicht gespeichert: {e.Message}");
            job?.Fail("Bild nicht gespeichert: " + e.Message);
        }
    }
}
