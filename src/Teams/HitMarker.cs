/*
 * Show stamps the hit time and kind in static fields and plays a sound for prop hits. Each
 * HitMarker component's OnGUI reads those fields on every repaint. Until the duration runs out, it
 * draws four fading, outward-drifting diagonal arms around the screen centre.
 */
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Net;
using LorviNex.Generation;
using UnityEngine;

namespace LorviNex.Teams
{
    /// <summary>
    /// Kurzes Treffer-Kreuz in der Bildmitte nach einem eigenen Treffer: weiß und knapp für normale
    /// Treffer, größer, rot, länger sichtbar und mit Ton für Prop-Treffer.
    /// </summary>
    internal sealed class HitMarker : MonoBehaviour
    {
        /// <summary>
        /// Starts in the past so nothing shows before the first hit.
        /// </summary>
        private static float _at = -10f;
        private const string PropSound = "game:SFXI Bonk 2";
        private static bool _prop;

        internal static void Show(bool prop)
        {
            _at = Time.unscaledTime; _prop = prop;
            if (!prop) return;
            try
            {
                Camera cam = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
                if (cam != null) ItemSounds.Play(PropSound, RuntimeGenerator.ActiveMapDir, cam.transform.position, 0.6f);
            }
            catch { }
        }

        /// <summary>
        /// Turns off the layout pass; OnGUI only draws on Repaint.
        /// </summary>
        private void Awake() { useGUILayout = false; }

        private void OnGUI()
        {
            if (Event.current.type != EventType.Repaint) return;
            float dur = _prop ? 0.5f : 0.3f;
            // Unscaled time keeps the marker timing independent of Time.timeScale.
            float t = Time.unscaledTime - _at;
            if (t < 0f || t > dur) return;
            float k = 1f - t / dur;
            float s = TeamUi.UiScale;
            float cx = Screen.width * 0.5f, cy = Screen.height * 0.5f;
            // Arms drift outward while fading linearly. Example, a normal hit at t = 0.15 s: k =
            // 0.5 and offset (7 + 0.15·18) = 9.7, times UiScale.
            float off = ((_prop ? 9f : 7f) + t * (_prop ? 26f : 18f)) * s;
            float len = (_prop ? 15f : 9f) * s, th = (_prop ? 3.5f : 2.5f) * s;
            var col = _prop ? new Color(1f, 0.22f, 0.18f, k) : new Color(1f, 1f, 1f, k);
            var shadow = new Color(0f, 0f, 0f, k * 0.55f);
            var save = GUI.matrix;
            for (int i = 0; i < 4; i++)
            {
                // The matrix is restored on each pass so the rotations of 45°, 135°, 225° and 315°
                // do not add up; the four arms form an X.
                GUI.matrix = save;
                GUIUtility.RotateAroundPivot(45f + i * 90f, new Vector2(cx, cy));
                // The shadow rect is 1 unit larger on each side and is drawn first, behind the
                // arm.
                GUI.DrawTexture(new Rect(cx + off - 1f, cy - th * 0.5f - 1f, len + 2f, th + 2f),
                                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, shadow, 0f, 0f);
                GUI.DrawTexture(new Rect(cx + off, cy - th * 0.5f, len, th),
                                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, col, 0f, 0f);
            }
            GUI.matrix = save;
        }
    }

    /// <summary>
    /// Marker-Komponente für die Ball-Vorschau.
    /// </summary>
    internal sealed class BallPreviewMarker : MonoBehaviour { }
}
