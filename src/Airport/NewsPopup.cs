using System.Collections.Generic;
using LorviNex.Editor;
using LorviNex.Online;
using LorviNex.Teams;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LorviNex.Airport
{
    // An overlay that lists the news items.
    internal sealed class NewsPopup : MonoBehaviour
    {
        /// <summary>
        /// One popup for the whole session; Show reuses it instead of building a second.
        /// </summary>
        private static NewsPopup _instance;
        private bool _open;
        private Vector2 _scroll;
        private GameObject _blocker;   // a whole-canvas dim + input blocker parented into
        // the live lobby canvas, so the rest of the menu cannot be clicked under the
        // popup.
        private Rect _panel;           // measured each repaint, same for hit test as draw
        private const float W = 620f;

        internal static bool IsOpen { get { return _instance != null && _instance._open; } }

        internal static void Show()
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("LorviNex_NewsPopup");
                // Survives scene loads, so the open flag and scroll position persist; Update
                // closes it once the main menu is gone.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<NewsPopup>();
            }
            _instance._open = true;
            // Every opening starts scrolled to the top, even if the last one was scrolled down.
            _instance._scroll = Vector2.zero;
            _instance.Block(true);
            // Touch is called on every opening, not only the first.
            News.Touch(true);
        }

        /// <summary>
        /// The blocker goes with the popup, so the menu becomes clickable again on the same frame.
        /// </summary>
        private void Close() { _open = false; Block(false); }

        private void Block(bool on)
        {
            // Turning off is safe to repeat: with no blocker it only clears the field.
            if (!on) { if (_blocker != null) Destroy(_blocker); _blocker = null; return; }
            // Show can run while already open; this keeps it to a single blocker.
            if (_blocker != null) return;
            MonoBehaviour page = MainMenuLobby.Page;   // live only while the main menu is open
            Canvas canvas = page != null ? page.GetComponentInParent<Canvas>()?.rootCanvas : null;
            // Outside the lobby there is no canvas to dim, so the popup still opens, just without
            // a blocker.
            if (canvas == null) return;
            _blocker = new GameObject("PMF_NewsBlocker", typeof(RectTransform));
            _blocker.transform.SetParent(canvas.transform, false);
            _blocker.transform.SetAsLastSibling();     // over every other lobby panel
            RectTransform rt = (RectTransform)_blocker.transform;
            // Stretched to all four edges with zero offsets, so it covers the canvas at any
            // resolution.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            Image img = _blocker.AddComponent<Image>();
            img.color = new Color(0, 0, 0, 0.5f);
            img.raycastTarget = true;                  // swallow clicks from the page behind
        }

        private void Update()
        {
            if (!_open) return;
            // Leaving the main menu or opening the workshop panel closes the popup.
            if (!MainMenuLobby.InMainMenu || WorkshopPanel.IsOpen) { Close(); return; }
            Keyboard kb = Keyboard.current;
            // Keyboard.current is null when no keyboard is attached; Esc is then simply
            // unavailable.
            if (kb != null && kb.escapeKey.wasPressedThisFrame) Close();
        }

        private void OnDestroy() => Block(false);    // do not strand an orphaned blocker

        private void Awake()
        {
            // Drawing uses only fixed Rects, so the layout pass is skipped to save an OnGUI event
            // per frame.
            useGUILayout = false;
        }

        private void OnGUI()
        {
            if (!_open) return;
            using (Loc.UiNumbers())
            {
                // Drawn above IMGUI content that uses a higher depth.
                GUI.depth = -100;
                float s = TeamUi.UiScale;
                Matrix4x4 save = GUI.matrix;
                // Everything below is in unscaled units; at scale 2 on a 1920x1080 screen the
                // space is 960x540.
                GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
                try
                {
                    // Screen size in those same unscaled units, so centering matches the scaled
                    // matrix.
                    float W_ = Screen.width / s, H_ = Screen.height / s;
                    // Measure the real height, then draw whatever fits in the screen.
                    float full = Body(0, 0, false);
                    // Leaves 60 units top and bottom; content 900 tall on a 540-tall space gives a
                    // 420-tall panel.
                    float panelH = Mathf.Min(full, H_ - 120f);
                    _panel = new Rect((W_ - W) / 2f, (H_ - panelH) / 2f, W, panelH);
                    OverlayUi.Panel(_panel);
                    // Fits as is: draw straight in place with no scroll view.
                    if (full <= panelH)
                    {
                        Body(_panel.x, _panel.y, true);
                    }
                    else
                    {
                        // Hidden scrollbars and a content width 20 less than the panel; Body then
                        // draws in scroll-local coordinates from 0,0.
                        _scroll = GUI.BeginScrollView(_panel, _scroll, new Rect(0f, 0f, W - 20f, full), false, false, GUIStyle.none, GUIStyle.none);
                        Body(0f, 0f, true);
                        GUI.EndScrollView();
                    }
                    // Clicking outside closes; do not pass the click through to the menu behind.
                    Event e = Event.current;
                    // The panel is only a hit test here, so a click inside reaches the buttons
                    // while a click outside is eaten and closes.
                    if (_open && e.type == EventType.MouseDown && !_panel.Contains(e.mousePosition))
                    { e.Use(); Close(); }
                }
                finally { GUI.matrix = save; }
            }
        }

        // Draws, or only measures when draw is false. One layout so the two cannot
        // disagree about how tall it is.
        private float Body(float x, float y, bool draw)
        {
            float top = y;
            float w = W - OverlayUi.Pad * 2f;
            x += OverlayUi.Pad;
            y += 16f;
            // The accent mark shows at a glance that an update is waiting.
            y += OverlayUi.Caps(x, y, w, Loc.Tr("PEAK WORKSHOP · NEUIGKEITEN", "PEAK WORKSHOP · NEWS"),
                News.HasUpdate ? EditorUi.Pal.Accent : EditorUi.Pal.Teal, draw);
            List<NewsItem> list = News.Items;
            if (list.Count == 0)
            {
                // Empty before loading ends reads as loading, afterwards as no news.
                string text = News.Loaded
                    ? Loc.Tr("Gerade gibt es keine Neuigkeiten.", "No news right now.")
                    : Loc.Tr("Lade …", "Loading …");
                y += OverlayUi.Para(x, y, w, text, OverlayUi.Body, EditorUi.Pal.Muted, draw) + 12f;
            }
            foreach (NewsItem n in list)
            {
                y += OverlayUi.Para(x, y, w, n.Title, OverlayUi.Head, n.IsUpdate ? EditorUi.Pal.Accent : EditorUi.Pal.Text, draw) + 4f;
                if (n.IsUpdate)
                    y += OverlayUi.Marked(x, y, w, Loc.Tr("Deine Version: 0.5.1 → neu: " + n.Version, "Your version: 0.5.1 → new: " + n.Version), EditorUi.Pal.Accent, draw) + 6f;
                if (!string.IsNullOrEmpty(n.Text))
                    y += OverlayUi.Para(x, y, w, n.Text, OverlayUi.Body, EditorUi.Pal.Text, draw) + 6f;
                if (!string.IsNullOrEmpty(n.Url))
                {
                    // While measuring, no button is made, but the same 40 units are still reserved
                    // below.
                    if (draw && OverlayUi.Button(new Rect(x, y, 220f, 32f), Loc.Tr("Download-Seite öffnen", "Open download page"), true))
                        Application.OpenURL(n.Url);
                    y += 40f;
                }
                y += 14f;
            }
            if (draw && OverlayUi.Button(new Rect(x + w - 130f, y, 130f, 34f), Loc.Tr("Schließen", "Close"), false))
                Close();
            // Reserves 32 for the 34-tall Close button, plus bottom padding.
            y += 32f + OverlayUi.Pad;
            // Returns height only, so measuring from 0 and drawing from the panel origin give the
            // same value.
            return y - top;
        }
    }
    internal static class OverlayUi
    {
        internal const float Pad = 20f;
        static GUIStyle _field;

        internal static GUIStyle Caption { get { return TeamUi.Style(11, TextAnchor.MiddleLeft, false, true); } }
        internal static GUIStyle Body { get { return TeamUi.Style(15, TextAnchor.UpperLeft, false, false, true); } }
        internal static GUIStyle Small { get { return TeamUi.Style(12, TextAnchor.UpperLeft, false, false, true); } }
        internal static GUIStyle Head { get { return TeamUi.Style(20, TextAnchor.UpperLeft, true, false, true); } }

        internal static void Panel(Rect r)
        {
            TeamUi.Fill(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), new Color(EditorUi.Pal.Line.r, EditorUi.Pal.Line.g, EditorUi.Pal.Line.b, 0.6f), 13f);
            TeamUi.Fill(r, new Color(EditorUi.Pal.Bg.r, EditorUi.Pal.Bg.g, EditorUi.Pal.Bg.b, 0.96f), 12f);
        }

        // A little colored square followed by tracked caps, used as a section head.
        internal static float Caps(float x, float y, float w, string text, Color mark, bool draw)
        {
            if (draw)
            {
                TeamUi.Fill(new Rect(x, y + 3, 10, 10), mark, 3f);
                TeamUi.Text(new Rect(x + 18, y, w - 18, 16), text, Caption, EditorUi.Pal.Muted);
            }
            // Fixed height whether drawn or not, so measure and draw agree.
            return 26f;
        }

        // Height is measured, never guessed, so a long text grows the panel
        // instead of being cut off.
        internal static float Para(float x, float y, float w, string text, GUIStyle st, Color c, bool draw)
        {
            // Empty text takes no space, so an item without body adds only its gap.
            if (string.IsNullOrEmpty(text)) return 0f;
            float h = st.CalcHeight(GuiText.Content(text), w);
            if (draw) TeamUi.Text(new Rect(x, y, w, h), text, st, c);
            return h;
        }

        // A paragraph with a slim bar at its start.
        internal static float Marked(float x, float y, float w, string text, Color bar, bool draw)
        {
            float h = Para(x + 14, y, w - 14, text, Body, EditorUi.Pal.Text, draw);
            // The bar starts 2 lower and is 2 shorter, so it ends level with the text; empty text
            // draws no bar.
            if (draw && h > 0f) TeamUi.Fill(new Rect(x, y + 2, 4, h - 2), bar, 2f);
            return h;
        }

        // A rounded button with a hover state, and accent fill when it is the one to press.
        internal static bool Button(Rect r, string label, bool primary)
        {
            bool hot = r.Contains(Event.current.mousePosition);
            Color fill = primary ? (hot ? EditorUi.Pal.AccentHover : EditorUi.Pal.Accent) : (hot ? EditorUi.Pal.Hover : EditorUi.Pal.Bg3);
            TeamUi.Fill(r, fill, 8f);
            TeamUi.Text(r, label, TeamUi.Style(14, TextAnchor.MiddleCenter, false, true), primary ? EditorUi.Pal.AccentInk : EditorUi.Pal.Text);
            // An invisible button supplies the click while the fill and label above supply the
            // look.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        internal static void Bar(Rect r, float fraction)
        {
            TeamUi.Fill(r, EditorUi.Pal.Inset, r.height * 0.5f);
            // Never shorter than it is tall: a pill under its own height renders as a
            // lozenge, which reads as broken at 7px.
            TeamUi.Fill(new Rect(r.x, r.y, Mathf.Max(r.height, r.width * Mathf.Clamp01(fraction)), r.height), EditorUi.Pal.Accent, r.height * 0.5f);
        }

        // Three pulsing dots to show that something is in progress.
        internal static void Dots(float x, float y)
        {
            float t = Time.unscaledTime * 3f;
            for (int i = 0; i < 3; i++)
            {
                // Each dot lags 0.7 radians behind the one before; alpha stays between 0.35 and 1.
                float a = 0.35f + 0.65f * Mathf.Clamp01(Mathf.Sin(t - i * 0.7f) * 0.5f + 0.5f);
                TeamUi.Fill(new Rect(x + i * 11f, y, 7f, 7f), new Color(EditorUi.Pal.Accent.r, EditorUi.Pal.Accent.g, EditorUi.Pal.Accent.b, a), 3.5f);
            }
        }

        // The text box every overlay uses, on the styled frame. The GUIStyle is
        // rebuilt when the shared style's font changes: building one per frame
        // would be an allocation per repaint.
        internal static string Field(Rect r, string value, int max)
        {
            TeamUi.Fill(r, EditorUi.Pal.Inset, 8f);
            // Also built on first use, when no style exists yet.
            if (!(_field is object) || _field.font != TeamUi.Style(15, TextAnchor.MiddleLeft).font)
            {
                _field = new GUIStyle(TeamUi.Style(15, TextAnchor.MiddleLeft)) { normal = { textColor = EditorUi.Pal.Text }, focused = { textColor = EditorUi.Pal.Text }, hover = { textColor = EditorUi.Pal.Text } };
            }
            // A null value is shown as empty; the text is inset 10 on the left and the width
            // shrinks by Pad.
            return GUI.TextField(new Rect(r.x + 10f, r.y, r.width - Pad, r.height), value ?? "", max, _field);
        }
    }
}
