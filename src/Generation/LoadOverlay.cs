/*
 * Draws a status panel over loading screens showing the current build stage, a smoothed progress
 * bar, a remaining-time estimate and, in a Photon room, one row per player. Each LateUpdate runs
 * Tick, which opens or closes a session around the active loading screen, then uses Gather (or
 * PreviewInfo during a preview) to choose a Phase and fill an Info. Present smooths the bar and
 * ETA, rebuilds the texts at most every 0.1 s and lays out a uGUI panel, created on the screen's
 * canvas or on an own overlay canvas. The TextMeshPro texts stay invisible because OnGUI repaints
 * them through IMGUI, together with a download or join line. Other code reads or feeds shared
 * static state: SetRows pushes player rows, NoteFlight marks the flight screen, PlaneProgress
 * hands progress to the plane animation, and FrozenTick drives everything by hand while the world
 * is frozen.
 */
using BepInEx.Configuration;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Online;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;

namespace LorviNex.Generation
{
    /// <summary>
    /// Statusanzeige im Ladebildschirm: WAS gerade gebaut wird, wie weit es ist, wie lange noch,
    /// und – im Netz als Host – wer fertig ist und wen wir gerade warten lassen.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    internal sealed class LoadOverlay : MonoBehaviour
    {
        // Lage auf dem eigenen Bildschirm (Canvas-Pixel; Canvas = bildschirmgroß bei 1920×1080).
        private const float PanelWidth = 1000f;
        /// <summary>
        /// Panel geometry in canvas units, measured from the panel's top-left. Pad is the inner
        /// margin, Row1 and Row2 are the heights of the stage/percent row and the detail/ETA row,
        /// and Gap1 to Gap3 separate the rows, the bar and the list.
        /// </summary>
        private const float Pad = 22f;
        private const float SpinSize = 46f;
        private const float Row1 = 46f;
        private const float Row2 = 30f;
        private const float Gap1 = 2f;
        private const float Gap2 = 10f;
        private const float BarHeight = 12f;
        private const float Gap3 = 12f;
        private const float PercentWidth = 150f;
        private const float ListLine = 26f;
        /// <summary>
        /// Caps the wrapped player list at three lines, so its height stays between 26 and 78
        /// units.
        /// </summary>
        private const float ListMaxLines = 3f;
        /// <summary>
        /// BottomMargin lifts the panel off the bottom edge on plane screens. CenterOffset raises
        /// the centred panel on all other screens.
        /// </summary>
        private const float BottomMargin = 90f;
        private const float CenterOffset = 70f;
        /// <summary>
        /// Seconds that rows pushed through SetRows take priority over rows pulled from LoadSync.
        /// </summary>
        private const float PushFresh = 2f;

        /// <summary>
        /// Bound once in Boot. Tick treats a null entry as "show", so the panel also works before
        /// or without a config file.
        /// </summary>
        internal static ConfigEntry<bool> ShowStatus;

        /// <summary>
        /// Set by NoteFlight. A session whose screen is this object counts as a flight, and only
        /// flights get the PreBuild phase.
        /// </summary>
        private static LoadingScreen _flightScreen;

        /// <summary>
        /// The loading screen whose canvas currently holds the panel. PlaneProgress answers only
        /// animations that sit on this screen's object.
        /// </summary>
        private static LoadingScreen _planeScreen;

        /// <summary>
        /// Shown while vanilla biome loading holds the build. It is also the timeline key in
        /// TrackBuild, so that time is recorded under one fixed stage name.
        /// </summary>
        private const string VanillaStageDe = "Biome laden";

        /// <summary>
        /// True while VanillaStages holds and ForgeLoad is not busy. The rising edge resets the bar
        /// and the ETA in Tick.
        /// </summary>
        private bool _vanilla;

        private float _vanillaSince;

        /// <summary>
        /// Lower limit for the progress handed to the plane. It is 1 during a vanilla hold and 0
        /// after StartSession.
        /// </summary>
        private float _planeFloor;

        /// <summary>
        /// Rows, footer and timestamp last pushed by SetRows. _pushedNull records that the caller
        /// explicitly passed no rows.
        /// </summary>
        private static bool _pushedNull;
        private static string _pushedFooter;
        private static float _previewSeconds;
        private static TMP_FontAsset _font;
        private static Material _fontMaterial;
        /// <summary>
        /// Makes the TextMeshPro font search in FontFor run only once, even when it finds nothing.
        /// </summary>
        private static bool _fontSearched;
        private static Sprite _round;
        private static Sprite _ring;
        private static GameObject _ownCanvas;
        /// <summary>
        /// Cached rich-text colour for finished rows, derived once from the editor palette green.
        /// </summary>
        private static string _hexGreen;
        /// <summary>
        /// The font that the Glyphs cache belongs to. When _font changes, HasGlyph clears the
        /// cache.
        /// </summary>
        private static TMP_FontAsset _glyphFont;
        private bool _session;
        private LoadingScreen _screen;
        private bool _flight;
        private bool _planeLayout;
        /// <summary>
        /// Map that was active when the session started. IsBuilt needs a different map object, so
        /// an old map can't count as freshly built.
        /// </summary>
        private PeakMap _mapAtStart;
        /// <summary>
        /// Frames presented in this session. Tick needs at least one earlier frame before a gap
        /// between frames counts as a measured freeze.
        /// </summary>
        private int _frames;
        /// <summary>
        /// _sawBusy marks that timing started on a busy frame. _built marks that FinishBuild has
        /// already run for this session.
        /// </summary>
        private bool _sawBusy;
        private bool _built;
        /// <summary>
        /// LoadTimes.Records when the build began. If it changes before the end, FinishBuild does
        /// not record its own stage timeline.
        /// </summary>
        private int _recordsAtStart;
        private string _curStage;
        private float _curStageAt;
        /// <summary>
        /// Smoothed bar value in 0..1. Present only raises it, apart from the PreBuild reset.
        /// </summary>
        private float _shown;
        private float _spin;
        private Phase _phase;
        /// <summary>
        /// Real-time deadlines that throttle text composition (0.1 s), room polling (0.5 s) and row
        /// pulling (0.25 s).
        /// </summary>
        private float _nextText;
        private float _nextRoom;
        private float _nextPull;
        private string _seenStage;
        private string _seenDetail;
        private bool _roomLoading;
        /// <summary>
        /// Whether the build runs in time slices. When it doesn't, the PreBuild text warns that the
        /// picture will freeze.
        /// </summary>
        private bool _sliced;
        /// <summary>
        /// Consecutive Tick failures. LateUpdate disables the overlay after five.
        /// </summary>
        private int _errors;
        private bool _failed;
        private RectTransform _root;
        private RectTransform _panel;
        private RectTransform _spinner;
        private RectTransform _barBack;
        private RectTransform _barFill;
        private CanvasGroup _group;
        private Image _backdrop;
        private TextMeshProUGUI _stage;
        private TextMeshProUGUI _percent;
        private TextMeshProUGUI _detail;
        private TextMeshProUGUI _eta;
        private TextMeshProUGUI _list;
        /// <summary>
        /// Plane layout flag that the current panel geometry was built for. Layout compares it to
        /// _planeLayout to decide whether a rebuild is needed.
        /// </summary>
        private bool _layoutPlane;
        private float _listH;
        /// <summary>
        /// IMGUI style shared by every label in OnGUI. Each draw overwrites its size, wrap,
        /// alignment and colour.
        /// </summary>
        private GUIStyle _guiStyle;
        private Font _guiFont;
        private bool _guiFontSearched;
        /// <summary>
        /// Last instance that ran LateUpdate, so the static FrozenTick can reach it.
        /// </summary>
        private static LoadOverlay _current;

        /// <summary>
        /// Real time of the previous LateUpdate, used to measure how long a blocking build held the
        /// frame.
        /// </summary>
        private float _lastLate = -1f;
        private float _buildStart = -1f;
        private float _builtSeconds = -1f;
        private float _buildEnd = -1f;
        /// <summary>
        /// Stage name and duration in ms for each finished build stage, in order. FinishBuild saves
        /// it through LoadTimes.
        /// </summary>
        private readonly List<(string, double)> _timeline = new List<(string, double)>();
        /// <summary>
        /// Smoothed bar for the Waiting phase. It is -1 when no player has a known progress.
        /// </summary>
        private float _waitBar = -1f;
        private float _etaShown = -1f;
        /// <summary>
        /// Loc.Version at the last text composition. A language switch forces new texts.
        /// </summary>
        private int _seenLoc = -1;
        private string _roomTitle = "";
        private string _roomKey = "";
        /// <summary>
        /// Expected total build time in ms from earlier recordings, or -1 if none is known for the
        /// room's map.
        /// </summary>
        private double _totalMs = -1d;
        /// <summary>
        /// Reused buffer for rows pulled from LoadSync. Rows returns this list itself, not a copy.
        /// </summary>
        private readonly List<(string, string, float)> _pulled = new List<(string, string, float)>();
        /// <summary>
        /// Inputs of the last Layout pass. Layout skips its work while they match. -1 forces a
        /// rebuild.
        /// </summary>
        private float _layoutWidth = -1f;
        private float _layoutListH = -1f;
        private float _layoutEtaW = -1f;
        private string _listText = "";
        private string _etaText = "";
        /// <summary>
        /// Width of the ETA box, snapped to steps of 40 between 120 and 440 in Compose.
        /// </summary>
        private float _etaW = 200f;
        /// <summary>
        /// Corner buffer for GetWorldCorners, reused on each draw to avoid allocations.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];
        /// <summary>
        /// Reused buffer for the CanvasGroups above the panel, whose alphas OnGUI multiplies.
        /// </summary>
        private readonly List<CanvasGroup> _parentGroups = new List<CanvasGroup>();

        private static readonly Color SoftText = new Color(0.84f, 0.79f, 0.72f, 1f);
        /// <summary>
        /// Progress exposed to the plane animation through PlaneProgress. It is -1 when nothing is
        /// shown.
        /// </summary>
        private static float _planeProgress = -1f;
        private static readonly List<(string, string, float)> _pushed = new List<(string, string, float)>();
        /// <summary>
        /// Starts far in the past so nothing counts as pushed until SetRows is called.
        /// </summary>
        private static float _pushedAt = -100f;
        /// <summary>
        /// Start of the preview run, or -1 when no preview is active.
        /// </summary>
        private static float _previewStart = -1f;
        /// <summary>
        /// Cache of per-character glyph checks for _glyphFont.
        /// </summary>
        private static readonly Dictionary<char, bool> Glyphs = new Dictionary<char, bool>();
        /// <summary>
        /// Animators under active loading screens, rescanned at most every 2 s by
        /// TickLoadingScreenAnimators.
        /// </summary>
        private static readonly List<Animator> _screenAnims = new List<Animator>();
        private static float _screenAnimsAt = -10f;

        /// <summary>
        /// German and English stage labels that the preview runs through evenly. Index 7 also gets
        /// a fake counter detail.
        /// </summary>
        private static readonly string[][] PreviewStages = new string[][]
        {
            new string[] { "Karte lesen", "Reading map" },
            new string[] { "Biome wählen", "Choosing biomes" },
            new string[] { "Bausteine laden", "Loading assets" },
            new string[] { "Insel ausdünnen", "Pruning island" },
            new string[] { "Gelände bauen", "Building terrain" },
            new string[] { "Offenheit backen", "Baking openness" },
            new string[] { "Spiel-Generierung", "Game generation" },
            new string[] { "Flächen streuen", "Scattering areas" },
            new string[] { "Nacharbeit", "Finishing" },
            new string[] { "Licht", "Lighting" },
            new string[] { "Netz-IDs", "Network IDs" },
        };

        /// <summary>
        /// Phase of the last Present call, readable by other code.
        /// </summary>
        internal static Phase Current { get; private set; }

        /// <summary>
        /// Set only by Present, and cleared by HideUi. OnGUI draws nothing while it is false.
        /// </summary>
        internal static bool Visible { get; private set; }

        /// <summary>
        /// True when the panel sits on the own overlay canvas rather than on a loading screen's
        /// canvas.
        /// </summary>
        internal static bool OnOwnCanvas { get; private set; }

        /// <summary>
        /// Stage, percent, detail, ETA and list texts from the last composition, in that order.
        /// </summary>
        internal static string[] LastTexts { get; private set; } = new string[] { "", "", "", "", "" };

        /// <summary>
        /// Bar value last shown (0..1), or -1 when no bar is shown or the panel is hidden.
        /// </summary>
        internal static float LastBar { get; private set; } = -1f;

        public LoadOverlay() { }

        /// <summary>
        /// Boot hook at order 0. It binds the config entry and attaches one LoadOverlay to the
        /// plugin's host object. A missing context falls back to the plugin instance for both the
        /// config and the host.
        /// </summary>
        [PmfBoot(0)]
        internal static void Boot(BootContext ctx)
        {
            ConfigFile config = ctx != null ? ctx.Config : null;
            if (config == null)
            {
                config = Plugin.Instance?.Config;
            }
            // Binds only once, so a second boot does not rebind the setting.
            if (config != null && ShowStatus == null)
            {
                ShowStatus = config.Bind("Load", "ShowStatus", true, "Statusanzeige im Ladebildschirm: Stufe des Aufbaus, Fortschritt, Restzeit, Mitspieler – und das Flugzeug zeigt den echten Fortschritt. Aus = nur der Ladebildschirm des Spiels. Wirkt nicht auf die Karte.");
            }
            GameObject host = (ctx != null ? ctx.Host : null) != null
                ? ctx.Host
                : Plugin.Instance != null ? Plugin.Instance.gameObject : null;
            if (host == null)
            {
                Plugin.Log.LogWarning("[Forge/Load] Ladeanzeige: kein Plugin-Objekt – keine Statusanzeige im Ladebildschirm.");
                return;
            }
            // Adds the component only if the host has none, so repeated boots don't stack
            // overlays.
            if (host.GetComponent<LoadOverlay>() == null)
            {
                host.AddComponent<LoadOverlay>();
            }
            Plugin.Trace("[Forge/Load] Ladeanzeige bereit.");
        }

        /// <summary>
        /// Replaces the pushed rows with a copy and stamps the time. The rows then override pulled
        /// rows for PushFresh seconds in any phase. Passing null means "show no rows" for that
        /// window, not "fall back".
        /// </summary>
        internal static void SetRows(IReadOnlyList<(string, string, float)> rows, string footer)
        {
            _pushed.Clear();
            _pushedNull = rows == null;
            if (rows != null)
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    _pushed.Add(rows[i]);
                }
            }
            _pushedFooter = footer;
            _pushedAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Remembers the loading screen of a flight to the island. This is ignored when the plugin
        /// is disabled. Tick compares later sessions against it.
        /// </summary>
        internal static void NoteFlight(LoadingScreen screen)
        {
            if (screen == null || Plugin.Enabled == null || !Plugin.Enabled.Value)
            {
                return;
            }
            _flightScreen = screen;
            Plugin.Trace("[Forge/Load] Ladeanzeige: Flug nach WilIsland erkannt.");
        }

        /// <summary>
        /// Returns the loading screen last made active by the game's handler, without creating the
        /// handler. Returns null when there is no handler or no screen.
        /// </summary>
        internal static LoadingScreen CurrentScreen()
        {
            LoadingScreenHandler handler = RetrievableResourceSingleton<LoadingScreenHandler>.GetInstanceWithoutCreating();
            if (handler == null)
            {
                return null;
            }
            LoadingScreen screen = handler._lastActiveLoadingScreen;
            if (screen == null)
            {
                return null;
            }
            return screen;
        }

        /// <summary>
        /// Returns the progress to show on the plane, but only for an animation on the same object
        /// as the screen holding the panel. Returns -1 otherwise, or when no progress is set.
        /// </summary>
        internal static float PlaneProgress(LoadingScreenAnimation anim)
        {
            if (anim == null || _planeProgress < 0f)
            {
                return -1f;
            }
            LoadingScreen screen = _planeScreen;
            if (screen == null || screen.gameObject != anim.gameObject)
            {
                return -1f;
            }
            return _planeProgress;
        }

        /// <summary>
        /// Starts a display-only run of all phases. The length is clamped to 3..120 s, so
        /// Preview(200) runs for 120 s. Tick switches to PreviewInfo while the window lasts.
        /// </summary>
        internal static void Preview(float seconds)
        {
            _previewSeconds = Mathf.Clamp(seconds, 3f, 120f);
            _previewStart = Time.realtimeSinceStartup;
            Plugin.Log.LogInfo("[Forge/Load] Ladeanzeige: Vorschau für " + _previewSeconds.ToString("0", CultureInfo.InvariantCulture) + " s (nur Anzeige, kein Aufbau).");
        }

        /// <summary>
        /// Turns off the IMGUI layout pass. OnGUI only uses GUI.Label with explicit rectangles.
        /// </summary>
        private void Awake()
        {
            useGUILayout = false;
        }

        /// <summary>
        /// Paints the panel's texts with IMGUI on each repaint, at the positions of their
        /// TextMeshPro rects, plus a download/join status line at the bottom.
        /// </summary>
        private void OnGUI()
        {
            // Only Repaint events draw. Layout and input events would only repeat the work.
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            // Counts repaint events while WorldFreeze is active, before any visibility check.
            if (WorldFreeze.Active)
            {
                WorldFreeze.GuiFrames++;
            }
            if (!Visible || _root == null || !_root.gameObject.activeInHierarchy || _stage == null)
            {
                return;
            }
            // Multiplies the alphas of all CanvasGroups from the panel root upward, so the IMGUI
            // text fades with the uGUI panel. For example, 0.5 times 0.8 gives 0.4.
            float alpha = 1f;
            _parentGroups.Clear();
            _root.GetComponentsInParent(false, _parentGroups);
            foreach (CanvasGroup group in _parentGroups)
            {
                alpha *= group.alpha;
            }
            if (alpha <= 0.01f)
            {
                return;
            }
            // Number formatting scope from Loc. It is disposed in finally even when drawing
            // throws.
            Loc.UiNumberScope numbers = Loc.UiNumbers();
            try
            {
                if (_guiStyle == null)
                {
                    _guiStyle = new GUIStyle(GUI.skin.label)
                    {
                        clipping = TextClipping.Clip,
                        padding = new RectOffset(0, 0, 0, 0),
                        margin = new RectOffset(0, 0, 0, 0)
                    };
                }
                // One-time font search. The first match for either name pattern is kept, and the
                // first pattern is preferred.
                if (!_guiFontSearched)
                {
                    _guiFontSearched = true;
                    Font daruma = null;
                    Font pangolin = null;
                    foreach (Font font in Resources.FindObjectsOfTypeAll<Font>())
                    {
                        string name = font != null ? font.name ?? "" : "";
                        if (daruma == null && name.IndexOf("Daruma", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            daruma = font;
                        }
                        else if (pangolin == null && name.IndexOf("Pangolin", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            pangolin = font;
                        }
                    }
                    // If no plain Font matched the first pattern, the source font file of a
                    // TextMeshPro asset with that name is used instead.
                    if (daruma == null)
                    {
                        foreach (TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                        {
                            if (asset != null && asset.sourceFontFile != null
                                && (asset.name ?? "").IndexOf("Daruma", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                daruma = asset.sourceFontFile;
                                break;
                            }
                        }
                    }
                    // Without any match, the style keeps the skin's default font.
                    _guiFont = daruma ?? pangolin;
                    if (_guiFont != null)
                    {
                        _guiStyle.font = _guiFont;
                    }
                    Plugin.Log.LogInfo("[Forge/Load] Ladeanzeige: Schrift „" + (_guiFont != null ? _guiFont.name : "Standard") + "“ (IMGUI).");
                }
                // The list row is skipped while Layout has deactivated it for having no text.
                DrawLine(_stage, alpha);
                DrawLine(_percent, alpha);
                DrawLine(_detail, alpha);
                DrawLine(_eta, alpha);
                if (_list != null && _list.gameObject.activeInHierarchy)
                {
                    DrawLine(_list, alpha);
                }
                DrawDownload(alpha);
            }
            finally
            {
                numbers.Dispose();
            }
        }

        /// <summary>
        /// Draws a single centred line near the bottom edge for a map download or a join in
        /// progress. A running or failed download wins over an unfinished join. Any exception while
        /// reading these objects skips the line.
        /// </summary>
        private void DrawDownload(float alpha)
        {
            TransferProgress progress = null;
            try
            {
                DownloadJob job = MapDownloader.Current;
                if (job != null && (!job.Finished || job.Progress.Failed))
                {
                    progress = job.Progress;
                }
                else
                {
                    TransferProgress join = JoinFlow.Progress;
                    if (join != null && !join.Finished)
                    {
                        progress = join;
                    }
                }
            }
            catch
            {
                return;
            }
            if (progress == null)
            {
                return;
            }
            // Step text and, separated by a dash, the error text on failure or the detail text
            // otherwise. Nothing is drawn if both are empty.
            string text = progress.StepText();
            string detail = progress.Failed ? progress.ErrorText() : progress.DetailText();
            if (!string.IsNullOrEmpty(detail))
            {
                text = text + "  –  " + detail;
            }
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Font size scales with screen height, with a minimum of 12. A 1080-pixel screen gives
            // 22 (1080/50 = 21.6, rounded).
            _guiStyle.fontSize = Mathf.Max(12, Mathf.RoundToInt(Screen.height / 50f));
            _guiStyle.wordWrap = false;
            _guiStyle.richText = false;
            _guiStyle.alignment = TextAnchor.MiddleCenter;
            // Failed transfers are drawn reddish at full panel alpha, others white at 90 %.
            _guiStyle.normal.textColor = progress.Failed
                ? new Color(1f, 0.55f, 0.5f, alpha)
                : new Color(1f, 1f, 1f, 0.9f * alpha);
            // The label box is 1.8 font sizes tall, inset 16 pixels at the sides and 12 pixels
            // from the bottom.
            float height = _guiStyle.fontSize * 1.8f;
            GUI.Label(new Rect(16f, Screen.height - height - 12f, Screen.width - 32f, height), text, _guiStyle);
        }

        /// <summary>
        /// Keeps the TextMeshPro text hidden and draws its string with IMGUI in the same screen
        /// rectangle, size, wrap, alignment and colour.
        /// </summary>
        private void DrawLine(TextMeshProUGUI t, float alpha)
        {
            if (t == null)
            {
                return;
            }
            // Forces the uGUI copy to zero alpha so the text is not drawn twice.
            if (t.canvasRenderer.GetAlpha() > 0f)
            {
                t.canvasRenderer.SetAlpha(0f);
            }
            string text = t.text;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // World corners serve as screen pixels here. IMGUI counts y from the top, so the
            // top-left corner is flipped: a top at y = 900 on a 1080 screen gives y = 180.
            t.rectTransform.GetWorldCorners(_corners);
            float x = _corners[0].x;
            float width = _corners[2].x - _corners[0].x;
            float height = _corners[1].y - _corners[0].y;
            float y = Screen.height - _corners[1].y;
            if (width <= 1f || height <= 1f)
            {
                return;
            }
            // Scales the TextMeshPro size by the canvas scale. Size 32 on a canvas scaled to 0.5
            // gives 16, with a minimum of 8.
            float scale = Mathf.Max(0.01f, t.rectTransform.lossyScale.y);
            _guiStyle.fontSize = Mathf.Max(8, Mathf.RoundToInt(t.fontSize * scale));
            _guiStyle.wordWrap = t.textWrappingMode != TextWrappingModes.NoWrap;
            _guiStyle.richText = t.richText;
            _guiStyle.alignment = Anchor(t.alignment);
            Color color = t.color;
            color.a *= alpha;
            _guiStyle.normal.textColor = color;
            GUI.Label(new Rect(x, y, width, height), text, _guiStyle);
        }

        /// <summary>
        /// Maps the alignments used by the panel to IMGUI anchors. Everything else, including
        /// MidlineLeft, becomes MiddleLeft.
        /// </summary>
        private static TextAnchor Anchor(TextAlignmentOptions alignment)
        {
            switch (alignment)
            {
                case TextAlignmentOptions.TopLeft:
                    return TextAnchor.UpperLeft;
                case TextAlignmentOptions.Center:
                case TextAlignmentOptions.Midline:
                    return TextAnchor.MiddleCenter;
                case TextAlignmentOptions.Right:
                case TextAlignmentOptions.MidlineRight:
                    return TextAnchor.MiddleRight;
                default:
                    return TextAnchor.MiddleLeft;
            }
        }

        /// <summary>
        /// Called from outside while the world is frozen. It runs one overlay update and steps the
        /// loading screen animators by hand.
        /// </summary>
        internal static void FrozenTick()
        {
            if (_current != null && _current.isActiveAndEnabled)
            {
                _current.LateUpdate();
            }
            TickLoadingScreenAnimators();
        }

        /// <summary>
        /// Steps every active Animator under active loading screens by unscaled time, capped at
        /// 0.25 s per step. The list is rebuilt at most every 2 s, and all exceptions are
        /// swallowed.
        /// </summary>
        private static void TickLoadingScreenAnimators()
        {
            try
            {
                float now = Time.realtimeSinceStartup;
                if (now - _screenAnimsAt > 2f)
                {
                    _screenAnimsAt = now;
                    _screenAnims.Clear();
                    foreach (LoadingScreen screen in FindObjectsByType<LoadingScreen>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    {
                        if (screen != null)
                        {
                            _screenAnims.AddRange(screen.GetComponentsInChildren<Animator>(false));
                        }
                    }
                }
                float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.25f);
                foreach (Animator animator in _screenAnims)
                {
                    if (animator != null && animator.isActiveAndEnabled)
                    {
                        animator.Update(dt);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs Tick and resets the error count on success. After five failures in a row, the
        /// overlay stays off for this component.
        /// </summary>
        private void LateUpdate()
        {
            _current = this;
            if (_failed)
            {
                return;
            }
            try
            {
                Tick();
                _errors = 0;
            }
            catch (Exception ex)
            {
                _errors++;
                Plugin.Log.LogWarning(string.Format("[Forge/Load] Ladeanzeige: Fehler ({0}/5): {1}", _errors, ex));
                if (_errors >= 5)
                {
                    _failed = true;
                    HideUi();
                    Plugin.Log.LogWarning("[Forge/Load] Ladeanzeige abgeschaltet (zu viele Fehler) – der Aufbau selbst ist davon nicht betroffen.");
                }
            }
        }

        private void OnDisable()
        {
            HideUi();
        }

        /// <summary>
        /// Also destroys the panel. The shared overlay canvas is static and is only deactivated.
        /// </summary>
        private void OnDestroy()
        {
            HideUi();
            if (_root != null)
            {
                Destroy(_root.gameObject);
            }
        }

        /// <summary>
        /// Per-frame driver. It works out enabled, preview and busy states, keeps the session in
        /// step with the loading screen, picks the Info, times the build and hands everything to
        /// Present.
        /// </summary>
        private void Tick()
        {
            float now = Time.realtimeSinceStartup;
            // Real-time step for smoothing, capped at 0.1 s so a long stall does not make the bar
            // jump.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
            // Gap since the previous LateUpdate. A blocking build shows up here as one long gap.
            float sinceLast = _lastLate >= 0f ? now - _lastLate : -1f;
            _lastLate = now;
            bool enabled = Plugin.Enabled != null && Plugin.Enabled.Value;
            bool preview = enabled && _previewStart >= 0f && now - _previewStart < _previewSeconds;
            if (!preview)
            {
                _previewStart = -1f;
            }
            // A preview shows even when ShowStatus is off. A disabled plugin shows nothing.
            bool show = enabled && (preview || ShowStatus == null || ShowStatus.Value);
            LoadingScreen screen = CurrentScreen();
            bool vanilla = !ForgeLoad.Busy && VanillaStages.Holding;
            bool busy = ForgeLoad.Busy || vanilla;
            bool hostWaits = ForgeLoad.WaitingForPlayers;
            // On entering a vanilla hold, the bar and ETA restart from zero and the plane floor is
            // pinned to full.
            if (vanilla && !_vanilla)
            {
                _vanillaSince = now;
                _shown = 0f;
                _etaShown = -1f;
                _planeFloor = 1f;
            }
            _vanilla = vanilla;
            // A new or different screen restarts the session. A vanished screen ends it only once
            // nothing is busy, waiting or previewing. Without any screen, a build or preview
            // starts a screenless session on the own canvas.
            if (screen != null)
            {
                if (!_session || screen != _screen)
                {
                    StartSession(screen, now);
                }
            }
            else if (_session)
            {
                if (!(busy || hostWaits || preview))
                {
                    EndSession();
                }
            }
            else if (busy || preview)
            {
                StartSession(null, now);
            }
            if (!_session || !show)
            {
                Present(Phase.Hidden, default(Info), null, now, dt);
                return;
            }
            // Needs a frame earlier in this session, so a gap is counted as a freeze only once the
            // panel has been up. For example, an 8 s blocking build between two frames gives
            // freeze = 8.
            bool measured = _frames > 0 && sinceLast > 0f;
            _frames++;
            // The flight can be noted after the session started, so it is checked on every frame.
            if (!_flight && _screen != null && _screen == _flightScreen)
            {
                _flight = true;
            }
            // Build frames feed the stage timeline. The first Waiting or Done frame closes the
            // build once per session.
            Info info = preview ? PreviewInfo(now) : Gather(now, busy, hostWaits);
            if (!preview)
            {
                if (info.Phase == Phase.Build)
                {
                    TrackBuild(now);
                }
                else if (info.Phase == Phase.Waiting || info.Phase == Phase.Done)
                {
                    if (!_built)
                    {
                        FinishBuild(now, measured ? sinceLast : -1f);
                    }
                }
            }
            Present(info.Phase, info, screen, now, dt);
        }

        /// <summary>
        /// Resets all per-session state. A plane layout is used when the screen carries a
        /// LoadingScreenAnimation.
        /// </summary>
        private void StartSession(LoadingScreen screen, float now)
        {
            _session = true;
            _screen = screen;
            _flight = screen != null && screen == _flightScreen;
            _planeLayout = screen != null && screen.GetComponent<LoadingScreenAnimation>() != null;
            _mapAtStart = RuntimeGenerator.ActiveMap;
            _frames = 0;
            _sawBusy = _built = false;
            _buildStart = _builtSeconds = _buildEnd = -1f;
            _timeline.Clear();
            _curStage = null;
            _shown = 0f;
            _waitBar = -1f;
            _etaShown = -1f;
            _vanilla = false;
            _planeFloor = 0f;
            _nextText = _nextRoom = _nextPull = 0f;
            _seenStage = _seenDetail = null;
            _roomTitle = _roomKey = "";
            _roomLoading = false;
            _totalMs = -1d;
            _pulled.Clear();
            _layoutWidth = -1f;
            Plugin.Trace("[Forge/Load] Ladeanzeige: neue Sitzung (" + (screen != null ? screen.name : "ohne Ladebildschirm") + (_flight ? ", Flug nach WilIsland" : "") + ").");
        }

        /// <summary>
        /// Ends the session and hides the panel. Layout caches stay, and the panel object is kept
        /// for reuse.
        /// </summary>
        private void EndSession()
        {
            _session = false;
            _screen = null;
            _flight = false;
            _mapAtStart = null;
            _timeline.Clear();
            _pulled.Clear();
            HideUi();
        }

        /// <summary>
        /// Picks the phase in priority order: busy means Build, a freshly built island means
        /// Waiting or Done, an unfinished flight means PreBuild, and anything else means Hidden.
        /// Then it fills the values for that phase.
        /// </summary>
        private Info Gather(float now, bool busy, bool hostWaits)
        {
            Info info = new Info { Eta = -1f, WaitLeft = -1f };
            RefreshRoom(now, busy);
            if (busy)
            {
                info.Phase = Phase.Build;
            }
            else if (IsBuilt())
            {
                info.Phase = WaitingNow(hostWaits, out info.Host) ? Phase.Waiting : Phase.Done;
            }
            else if (_flight && (!InIsland() || !MapHandler.ExistsAndInitialized))
            {
                info.Phase = Phase.PreBuild;
            }
            else
            {
                info.Phase = Phase.Hidden;
            }
            switch (info.Phase)
            {
                case Phase.Build:
                    if (_vanilla)
                    {
                        info.StageDe = VanillaStageDe;
                        info.StageEn = "Loading biomes";
                        info.Detail = "";
                        // Vanilla holds take progress and ETA from VanillaStages and time from the
                        // moment the hold began.
                        info.Progress = Mathf.Clamp01(VanillaStages.HoldProgress);
                        info.Elapsed = now - _vanillaSince;
                        info.Eta = VanillaStages.HoldEta;
                    }
                    else
                    {
                        info.StageDe = ForgeLoad.StageDe;
                        info.StageEn = ForgeLoad.StageEn;
                        info.Detail = ForgeLoad.Detail;
                        info.Progress = Mathf.Clamp01(ForgeLoad.Progress);
                        info.Elapsed = _buildStart >= 0f ? now - _buildStart : 0f;
                        info.Eta = EtaEstimate(info.Progress, info.Elapsed);
                    }
                    break;
                case Phase.Waiting:
                    // The host's countdown is the wait timeout (default 120 s) minus the time
                    // since the build ended. With 30 s gone, 90 s are left.
                    if (info.Host)
                    {
                        int timeout = ForgeLoad.WaitTimeoutSec != null ? ForgeLoad.WaitTimeoutSec.Value : 120;
                        if (_buildEnd >= 0f)
                        {
                            info.WaitLeft = Mathf.Max(0f, timeout - (now - _buildEnd));
                        }
                    }
                    break;
            }
            info.Rows = Rows(info.Phase, now, out info.Footer);
            return info;
        }

        private static bool InIsland()
        {
            return SceneManager.GetActiveScene().name == "WilIsland";
        }

        /// <summary>
        /// Built means a map that differs from the session-start map, no build running, an
        /// initialized MapHandler and the island scene active.
        /// </summary>
        private bool IsBuilt()
        {
            PeakMap map = RuntimeGenerator.ActiveMap;
            return map != null && !ReferenceEquals(map, _mapAtStart) && !RuntimeGenerator.InBuild && MapHandler.ExistsAndInitialized && InIsland();
        }

        /// <summary>
        /// Without a room, or as master client, this player is host and waits while ForgeLoad says
        /// so. A client waits while the room's phase reports loading. Exceptions count as host.
        /// </summary>
        private bool WaitingNow(bool hostWaits, out bool host)
        {
            try
            {
                host = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
            }
            catch
            {
                host = true;
            }
            if (!host)
            {
                return _roomLoading;
            }
            return hostWaits;
        }

        /// <summary>
        /// Reads room title, map key and loading phase at most every 0.5 s. If the room has no key
        /// during a build, the active map's key is used. The expected total time and the sliced
        /// flag are refreshed at the same moment.
        /// </summary>
        private void RefreshRoom(float now, bool busy)
        {
            if (now < _nextRoom)
            {
                return;
            }
            _nextRoom = now + 0.5f;
            try
            {
                RoomSnapshot room = MapResolver.Room;
                _roomLoading = room.Run > 0 && room.Phase == SessionPhase.Loading;
                // An empty room title falls back to the map id.
                _roomTitle = room.Title.Length > 0 ? room.Title : room.MapId;
                _roomKey = LoadTimes.KeyOf(room.MapId, room.Rev);
            }
            catch (Exception ex)
            {
                _roomLoading = false;
                Plugin.Trace("[Forge/Load] Ladeanzeige: Raumwerte nicht lesbar: " + ex.Message);
            }
            string key = _roomKey;
            if (key.Length == 0 && busy)
            {
                key = LoadTimes.KeyOf(RuntimeGenerator.ActiveMap);
            }
            _totalMs = key.Length > 0 ? LoadTimes.TotalMs(key) : -1d;
            _sliced = ForgeLoad.Sliced != null && ForgeLoad.Sliced.Value && ForgeLoadRunner.Instance != null;
        }

        /// <summary>
        /// Uses the ETA from ForgeLoad when it has one. Otherwise it extrapolates from the rate so
        /// far once progress is at least 8 % after 2 s: 25 % after 10 s gives 10 × 0.75 / 0.25 = 30
        /// s. Before that it uses the recorded total minus elapsed time, and -1 without any data.
        /// </summary>
        private float EtaEstimate(float progress, float elapsed)
        {
            float eta = ForgeLoad.EtaSeconds;
            if (eta >= 0f)
            {
                return eta;
            }
            if (progress >= 0.08f && elapsed >= 2f)
            {
                return elapsed * (1f - progress) / progress;
            }
            if (_totalMs > 0d)
            {
                return Mathf.Max(0f, (float)(_totalMs / 1000d) - elapsed);
            }
            return -1f;
        }

        /// <summary>
        /// Rows pushed within PushFresh win in any phase, together with their footer. Otherwise
        /// rows are pulled from LoadSync only in Waiting or Done, at most every 0.25 s. A failed
        /// pull leaves the list empty until the next pull.
        /// </summary>
        private IReadOnlyList<(string, string, float)> Rows(Phase phase, float now, out string footer)
        {
            footer = null;
            if (_pushedAt >= 0f && now - _pushedAt <= PushFresh)
            {
                footer = _pushedFooter;
                if (!_pushedNull)
                {
                    return _pushed;
                }
                return null;
            }
            if (phase != Phase.Waiting && phase != Phase.Done)
            {
                return null;
            }
            if (now >= _nextPull)
            {
                _nextPull = now + 0.25f;
                _pulled.Clear();
                try
                {
                    IReadOnlyList<(string, string, float)> rows = LoadSync.Rows();
                    if (rows != null)
                    {
                        for (int i = 0; i < rows.Count; i++)
                        {
                            _pulled.Add(rows[i]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Trace("[Forge/Load] Ladeanzeige: Mitspieler nicht lesbar: " + ex.Message);
                }
            }
            return _pulled;
        }

        /// <summary>
        /// The first busy frame starts the clock and the timeline. After that, a change of stage
        /// name closes the old stage and opens the new one, so each stage is timed from its first
        /// frame to the first frame of the next.
        /// </summary>
        private void TrackBuild(float now)
        {
            if (!_sawBusy)
            {
                _sawBusy = true;
                _buildStart = now;
                _recordsAtStart = LoadTimes.Records;
                _timeline.Clear();
                _curStage = null;
            }
            string stage = _vanilla ? VanillaStageDe : ForgeLoad.StageDe ?? "";
            if (string.Equals(stage, _curStage, StringComparison.Ordinal))
            {
                return;
            }
            CloseStage(now);
            _curStage = stage;
            _curStageAt = now;
        }

        /// <summary>
        /// Appends the open stage with its duration in ms, never negative. An unnamed or empty
        /// stage is dropped.
        /// </summary>
        private void CloseStage(float now)
        {
            if (!string.IsNullOrEmpty(_curStage))
            {
                _timeline.Add((_curStage, Math.Max(0d, (now - _curStageAt) * 1000d)));
            }
            _curStage = null;
        }

        /// <summary>
        /// Takes the build time from the stage clock when build frames were seen. Otherwise it uses
        /// the frame gap if that exceeded 0.2 s, and otherwise leaves it unmeasured. Then it stores
        /// the timeline and total under the map's key and logs the result.
        /// </summary>
        private void FinishBuild(float now, float freeze)
        {
            _built = true;
            _buildEnd = now;
            double totalMs = -1d;
            string how;
            if (_sawBusy)
            {
                CloseStage(now);
                totalMs = (now - _buildStart) * 1000d;
                how = "in Zeitscheiben";
            }
            else if (freeze > 0.2f)
            {
                totalMs = freeze * 1000d;
                how = "am Stück (so lange stand das Bild)";
            }
            else
            {
                how = "ohne Messung";
            }
            _builtSeconds = totalMs > 0d ? (float)(totalMs / 1000d) : -1f;
            // Without a map key, nothing is recorded, though the build still counts as finished
            // for display.
            string key = LoadTimes.KeyOf(RuntimeGenerator.ActiveMap);
            if (key.Length == 0)
            {
                return;
            }
            bool recorded = false;
            // If LoadTimes gained records during the build, the code skips its own timeline and
            // logs that the build recorded its stage times itself.
            if (_sawBusy && _timeline.Count > 0 && LoadTimes.Records == _recordsAtStart)
            {
                LoadTimes.Record(key, _timeline);
                recorded = true;
            }
            if (totalMs > 0d)
            {
                LoadTimes.RecordTotal(key, totalMs);
            }
            string total = totalMs > 0d ? (totalMs / 1000d).ToString("0.0", CultureInfo.InvariantCulture) + " s" : "–";
            string stages = recorded
                ? string.Format("{0} Stufenzeiten gemerkt", _timeline.Count)
                : _sawBusy ? "Stufenzeiten hat der Aufbau selbst gemerkt" : "keine Stufenzeiten";
            Plugin.Log.LogInfo("[Forge/Load] Ladeanzeige: Aufbau von '" + key + "' " + how + ": " + total + "; " + stages + " (LorviNex.loadtimes.json).");
        }

        /// <summary>
        /// Splits the preview into 12 % PreBuild, 60 % Build, 18 % Waiting and 10 % Done. In a 20 s
        /// preview at t = 0.42, build progress is 0.5, the stage index is floor(0.5 × 11) = 5 and
        /// the ETA is 0.5 × 0.6 × 20 = 6 s.
        /// </summary>
        private Info PreviewInfo(float now)
        {
            float t = Mathf.Clamp01((now - _previewStart) / Mathf.Max(0.1f, _previewSeconds));
            Info info = new Info { Eta = -1f, WaitLeft = -1f };
            if (t < 0.12f)
            {
                info.Phase = Phase.PreBuild;
                _roomTitle = "Ring Arena";
                _totalMs = _previewSeconds * 0.6f * 1000f;
            }
            else if (t < 0.72f)
            {
                info.Phase = Phase.Build;
                float progress = (t - 0.12f) / 0.6f;
                int stage = Mathf.Clamp(Mathf.FloorToInt(progress * PreviewStages.Length), 0, PreviewStages.Length - 1);
                info.StageDe = PreviewStages[stage][0];
                info.StageEn = PreviewStages[stage][1];
                // Only stage 7 shows a counter, running from 1 to 64 as progress goes from 0 to 1.
                info.Detail = stage == 7 ? string.Format("{0}/64 · „Lianen zwischen den Bäumen“", 1 + Mathf.FloorToInt(progress * 63f)) : "";
                info.Progress = progress;
                info.Elapsed = now - _previewStart - 0.12f * _previewSeconds;
                info.Eta = (1f - progress) * 0.6f * _previewSeconds;
            }
            else if (t < 0.9f)
            {
                info.Phase = Phase.Waiting;
                info.Host = true;
                info.WaitLeft = (0.9f - t) * _previewSeconds;
                // The simulated slow player rises from 40 % by 3 per unit of t, so it shows 64 %
                // at t = 0.8. The other rows show a finished player and one with unknown progress.
                float other = 0.4f + (t - 0.72f) * 3f;
                int percent = Mathf.FloorToInt(other * 100f);
                info.Rows = new List<(string, string, float)>
                {
                    ("Anna", Loc.Tr(string.Format("{0} %", percent), string.Format("{0}%", percent)), other),
                    ("Ben", Loc.Tr("fertig", "ready"), 1f),
                    ("Carl", Loc.Tr("keine Rückmeldung", "no response"), -1f),
                };
            }
            else
            {
                info.Phase = Phase.Done;
                _builtSeconds = 0.6f * _previewSeconds;
            }
            return info;
        }

        /// <summary>
        /// Applies a phase to the panel. It moves the panel to the right canvas, smooths the bar,
        /// wait bar and ETA, recomposes texts when needed, spins the spinner, lays out and
        /// publishes the shared statics.
        /// </summary>
        private void Present(Phase phase, Info info, LoadingScreen screen, float now, float dt)
        {
            Current = phase;
            if (phase == Phase.Hidden)
            {
                HideUi();
                _phase = phase;
                return;
            }
            // Uses the own overlay canvas when there is no screen or the screen has no canvas.
            bool own = screen == null || screen.canvas == null;
            Transform parent = own ? OwnCanvas().transform : screen.canvas.transform;
            Ensure(parent, own);
            float target = phase == Phase.Build ? info.Progress : phase == Phase.PreBuild ? 0f : 1f;
            if (phase == Phase.PreBuild)
            {
                _shown = 0f;
            }
            else if (target > _shown)
            {
                // Moves up at the larger of 0.35 per second and five times the gap. A gap of 0.4
                // rises at 2 per second, and the value never moves down here.
                _shown = Mathf.MoveTowards(_shown, target, Mathf.Max(0.35f, (target - _shown) * 5f) * dt);
            }
            Count(info.Rows, out int done, out int total, out float slowest);
            // The wait bar follows the slowest unfinished player. It is full when every row is
            // done, and none when no row has a known progress. From its first value it moves at
            // 1.5 per second.
            float waitTarget = slowest >= 0f ? slowest : total > 0 && done == total ? 1f : -1f;
            if (waitTarget < 0f)
            {
                _waitBar = -1f;
            }
            else
            {
                _waitBar = _waitBar < 0f ? waitTarget : Mathf.MoveTowards(_waitBar, waitTarget, 1.5f * dt);
            }
            // The shown ETA counts down in real time and then eases toward the new estimate with a
            // 1.5 s time constant. A 0.1 s step closes about 6 % of the gap, so estimates that
            // jump are steadied.
            if (phase != Phase.Build || info.Eta < 0f)
            {
                _etaShown = -1f;
            }
            else if (_etaShown < 0f)
            {
                _etaShown = info.Eta;
            }
            else
            {
                float step = Mathf.Min(Time.unscaledDeltaTime, 5f);
                _etaShown = Mathf.Max(0f, _etaShown - step);
                _etaShown += (info.Eta - _etaShown) * (1f - Mathf.Exp(-step / 1.5f));
            }
            // Texts are rebuilt right away when phase, language, stage or detail change, and
            // otherwise at most every 0.1 s, which keeps the ETA line current.
            if (phase != _phase || Loc.Version != _seenLoc
                || !string.Equals(info.StageDe, _seenStage, StringComparison.Ordinal)
                || !string.Equals(info.Detail, _seenDetail, StringComparison.Ordinal)
                || now >= _nextText)
            {
                _nextText = now + 0.1f;
                _seenStage = info.StageDe;
                _seenDetail = info.Detail;
                _seenLoc = Loc.Version;
                Compose(phase, info, done, total, slowest);
            }
            _phase = phase;
            if (_group != null)
            {
                // Fades in at 5 per second, so a freshly activated panel is fully visible after
                // 0.2 s.
                _group.alpha = Mathf.MoveTowards(_group.alpha, 1f, dt * 5f);
            }
            // Turns the spinner at 330 degrees per second in the decreasing-angle direction,
            // wrapped to 0..360.
            _spin = Mathf.Repeat(_spin - 330f * dt, 360f);
            _spinner.localEulerAngles = new Vector3(0f, 0f, _spin);
            // Waiting shows the wait bar, PreBuild shows no bar, and other phases show the
            // smoothed progress.
            float bar = phase == Phase.Waiting ? _waitBar : phase == Phase.PreBuild ? -1f : _shown;
            bool showBar = bar >= 0f;
            if (_barBack.gameObject.activeSelf != showBar)
            {
                _barBack.gameObject.SetActive(showBar);
            }
            if (showBar)
            {
                // The fill is hidden below 0.4 %. Its width comes from anchorMax.x as a fraction
                // of the bar.
                bool showFill = bar > 0.004f;
                if (_barFill.gameObject.activeSelf != showFill)
                {
                    _barFill.gameObject.SetActive(showFill);
                }
                _barFill.anchorMax = new Vector2(Mathf.Clamp01(bar), 1f);
            }
            LastBar = bar;
            Layout();
            Visible = true;
            OnOwnCanvas = own;
            // The plane gets progress in Build, Waiting and Done, raised to the floor, and only
            // while the panel sits on that screen's canvas.
            _planeScreen = own ? null : screen;
            _planeProgress = phase == Phase.Build || phase == Phase.Waiting || phase == Phase.Done
                ? Mathf.Max(_shown, _planeFloor)
                : -1f;
        }

        /// <summary>
        /// Builds the five texts for a phase from Info and the smoothed values. The ETA width and
        /// the list height are remeasured only when their texts change, and the result is copied
        /// into LastTexts.
        /// </summary>
        private void Compose(Phase phase, Info info, int done, int total, float slowest)
        {
            string stage = "";
            string percent = "";
            string detail = "";
            string eta = "";
            string list = "";
            switch (phase)
            {
                case Phase.PreBuild:
                    stage = Loc.Tr("Insel laden", "Loading the island");
                    if (_roomTitle.Length > 0)
                    {
                        detail = Loc.Tr("Karte „" + _roomTitle + "“", "Map “" + _roomTitle + "”");
                    }
                    float expected = _totalMs > 0d ? (float)(_totalMs / 1000d) : -1f;
                    eta = expected > 0f
                        ? Loc.Tr("danach Aufbau, ca. " + Dur(expected), "then building, about " + Dur(expected))
                        : Loc.Tr("danach: Karte bauen", "then: building the map");
                    // Without time slicing, the build blocks the frame, so the list line warns
                    // about the freeze, with the expected duration when one is known.
                    if (!_sliced)
                    {
                        list = Muted(expected > 0f
                            ? Loc.Tr("Die Karte wird am Stück gebaut – das Bild steht dabei ca. " + Dur(expected) + " still. Das ist normal.", "The map is built in one go – the picture freezes for about " + Dur(expected) + ". That’s normal.")
                            : Loc.Tr("Die Karte wird am Stück gebaut – das Bild steht dabei eine Weile still. Das ist normal.", "The map is built in one go – the picture freezes for a while. That’s normal."));
                    }
                    break;
                case Phase.Build:
                    stage = StageText(info.StageDe, info.StageEn);
                    detail = info.Detail ?? "";
                    // The cap of 99 keeps the build from showing 100 % before it has finished.
                    percent = Percent(info.Progress, 99);
                    if (_etaShown >= 0f)
                    {
                        // Below 1.5 s the ETA says "almost done". Otherwise a rounded duration is
                        // shown. Without an ETA, the time running is shown once it reaches 1 s.
                        eta = _etaShown < 1.5f
                            ? Loc.Tr("gleich fertig", "almost done")
                            : Loc.Tr("noch ca. " + Dur(RoundEta(_etaShown)), "about " + Dur(RoundEta(_etaShown)) + " left");
                    }
                    else if (info.Elapsed >= 1f)
                    {
                        eta = Loc.Tr("läuft seit " + Dur(info.Elapsed), "running for " + Dur(info.Elapsed));
                    }
                    list = RowsText(info.Rows);
                    // With no rows, and world freezing active, the list explains that scatter
                    // areas are being recomputed.
                    if (string.IsNullOrEmpty(list) && ForgeLoad.FreezeWorld)
                    {
                        list = Soft(Loc.Tr("Streuflächen werden neu berechnet (Karte oder Mod neu) – beim nächsten Laden kommen sie aus dem Cache.", "Recomputing scatter areas (map or mod changed) – next time they come from the cache."));
                    }
                    break;
                case Phase.Waiting:
                    stage = info.Host ? Loc.Tr("Warte auf Mitspieler", "Waiting for players") : Loc.Tr("Warte auf den Host", "Waiting for the host");
                    // Shows the slowest player's percent, or 100 % when every row is done, and
                    // otherwise nothing.
                    percent = slowest >= 0f ? Percent(slowest, 99) : total > 0 && done == total ? Percent(1f, 100) : "";
                    if (!string.IsNullOrEmpty(info.Footer))
                    {
                        detail = info.Footer;
                    }
                    else if (info.Host)
                    {
                        detail = total > 0
                            ? Loc.Tr(string.Format("{0} von {1} fertig – deine Karte steht", done, total), string.Format("{0} of {1} ready – your map is done", done, total))
                            : Loc.Tr("Deine Karte steht – die anderen bauen noch", "Your map is ready – the others are still building");
                    }
                    else
                    {
                        detail = Loc.Tr("Deine Karte steht – der Host gibt den Start frei", "Your map is ready – the host starts the round");
                    }
                    // The start countdown is shown only to the host, only without a pushed footer,
                    // and only when a wait deadline is known.
                    if (info.Host && string.IsNullOrEmpty(info.Footer) && info.WaitLeft >= 0f)
                    {
                        eta = info.WaitLeft >= 1f
                            ? Loc.Tr("Start spätestens in " + Dur(info.WaitLeft), "starting in " + Dur(info.WaitLeft) + " at the latest")
                            : Loc.Tr("Start gleich", "starting now");
                    }
                    list = RowsText(info.Rows);
                    break;
                case Phase.Done:
                    stage = Loc.Tr("Fertig – gleich geht’s los", "Ready – starting now");
                    if (_builtSeconds > 0f)
                    {
                        detail = Loc.Tr("Karte gebaut in " + DurFine(_builtSeconds), "Map built in " + DurFine(_builtSeconds));
                    }
                    percent = Percent(1f, 100);
                    list = RowsText(info.Rows);
                    break;
            }
            _stage.text = Clean(stage);
            _percent.text = Clean(percent);
            _detail.text = Clean(detail);
            string etaText = Clean(eta);
            // The ETA box width is remeasured only when its text changes: a preferred width of 150
            // gives ceil(162/40) × 40 = 200, kept within 120..440.
            if (!string.Equals(etaText, _etaText, StringComparison.Ordinal))
            {
                _etaText = etaText;
                _eta.text = etaText;
                float preferred = etaText.Length > 0 ? _eta.GetPreferredValues(etaText, 2000f, Row2).x : 0f;
                _etaW = Mathf.Clamp(Mathf.Ceil((preferred + 12f) / 40f) * 40f, 120f, 440f);
            }
            // A changed list resets the cached list height so Layout measures it again.
            if (!string.Equals(list, _listText, StringComparison.Ordinal))
            {
                _listText = list;
                _list.text = list;
                _layoutListH = -1f;
            }
            LastTexts = new string[] { _stage.text, _percent.text, _detail.text, _eta.text, _listText };
        }

        /// <summary>
        /// Falls back to the other language when one label is empty, and to a generic label when
        /// both are.
        /// </summary>
        private static string StageText(string de, string en)
        {
            de = de ?? "";
            en = en ?? "";
            if (de.Length == 0 && en.Length == 0)
            {
                return Loc.Tr("Karte bauen", "Building the map");
            }
            return Loc.Tr(de.Length > 0 ? de : en, en.Length > 0 ? en : de);
        }

        /// <summary>
        /// Floors to whole percent with a small epsilon against float error: 0.29 × 100 is 28.99998
        /// and still shows 29. The result is clamped to the cap.
        /// </summary>
        private static string Percent(float p, int cap)
        {
            int value = Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(p) * 100f + 0.0001f), 0, cap);
            string text = value.ToString(CultureInfo.InvariantCulture);
            return Loc.Tr(text + " %", text + "%");
        }

        /// <summary>
        /// Whole seconds below a minute, otherwise m:ss. 59.4 gives "59 s" and 75 gives "1:15 min".
        /// </summary>
        private static string Dur(float seconds)
        {
            int total = Mathf.Max(0, Mathf.RoundToInt(seconds));
            if (total < 60)
            {
                return total.ToString(CultureInfo.InvariantCulture) + " s";
            }
            return (total / 60).ToString(CultureInfo.InvariantCulture) + ":" + (total % 60).ToString("00", CultureInfo.InvariantCulture) + " min";
        }

        /// <summary>
        /// One decimal under a minute, with a decimal comma unless the language is English. 12.34
        /// gives "12,3 s" in German.
        /// </summary>
        private static string DurFine(float seconds)
        {
            if (seconds >= 60f)
            {
                return Dur(seconds);
            }
            string text = seconds.ToString("0.0", CultureInfo.InvariantCulture);
            return (Loc.En ? text : text.Replace('.', ',')) + " s";
        }

        /// <summary>
        /// Rounds up to 1 s steps up to 10 s, to 5 s steps up to a minute, and to 10 s steps above:
        /// 7.2 gives 8, 23 gives 25, 61 gives 70.
        /// </summary>
        private static float RoundEta(float s)
        {
            if (s <= 10f)
            {
                return Mathf.Ceil(s);
            }
            if (s <= 60f)
            {
                return Mathf.Ceil(s / 5f) * 5f;
            }
            return Mathf.Ceil(s / 10f) * 10f;
        }

        /// <summary>
        /// Each row counts toward total. A progress of 1 or more counts as done, and negative
        /// progress counts as unknown. slowest is the lowest progress in 0..1, or -1 if there is
        /// none.
        /// </summary>
        private static void Count(IReadOnlyList<(string, string, float)> rows, out int done, out int total, out float slowest)
        {
            done = 0;
            total = 0;
            slowest = -1f;
            if (rows == null)
            {
                return;
            }
            for (int i = 0; i < rows.Count; i++)
            {
                float progress = rows[i].Item3;
                total++;
                if (progress >= 1f)
                {
                    done++;
                }
                else if (progress >= 0f && (slowest < 0f || progress < slowest))
                {
                    slowest = progress;
                }
            }
        }

        /// <summary>
        /// Joins the rows as "name status" with a dim separator. The status is green when done,
        /// grey when unknown and light otherwise. Names and statuses pass through Plain, so their
        /// angle brackets can't act as rich-text tags.
        /// </summary>
        private static string RowsText(IReadOnlyList<(string, string, float)> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                return "";
            }
            if (_hexGreen == null)
            {
                _hexGreen = "#" + ColorUtility.ToHtmlStringRGB(EditorUi.Pal.Green);
            }
            StringBuilder sb = new StringBuilder();
            string separator = Clean(" · ");
            for (int i = 0; i < rows.Count; i++)
            {
                (string, string, float) row = rows[i];
                if (i > 0)
                {
                    sb.Append("<color=").Append("#786b60").Append(">  ").Append(separator).Append("  </color>");
                }
                string color = row.Item3 >= 1f ? _hexGreen : row.Item3 < 0f ? "#a89a8a" : "#f4ebdd";
                sb.Append(Plain(row.Item1)).Append(' ').Append("<color=").Append(color).Append('>').Append(Plain(row.Item2)).Append("</color>");
            }
            return sb.ToString();
        }

        private static string Muted(string text)
        {
            return "<color=#a89a8a>" + Plain(text) + "</color>";
        }

        private static string Soft(string text)
        {
            return "<color=#e6dccd>" + Plain(text) + "</color>";
        }

        /// <summary>
        /// Cleans the text and swaps angle brackets for parentheses. The list renders rich text,
        /// and brackets in names or statuses would otherwise be parsed as tags.
        /// </summary>
        private static string Plain(string s)
        {
            s = Clean(s ?? "");
            if (s.IndexOf('<') < 0 && s.IndexOf('>') < 0)
            {
                return s;
            }
            return s.Replace('<', '(').Replace('>', ')');
        }

        /// <summary>
        /// Rebuilds the panel if any of its parts was destroyed, and moves it when the target
        /// canvas changes. The dark backdrop appears only on the own canvas. A reactivated panel
        /// starts transparent and fades in, and the own canvas is active only while used.
        /// </summary>
        private void Ensure(Transform parent, bool own)
        {
            if (_root != null)
            {
                if (_panel == null || _spinner == null || _stage == null || _percent == null || _detail == null
                    || _eta == null || _list == null || _barBack == null || _barFill == null || _backdrop == null)
                {
                    Destroy(_root.gameObject);
                    _root = null;
                }
            }
            if (_root == null)
            {
                Create(parent);
            }
            else if (_root.parent != parent)
            {
                _root.SetParent(parent, false);
                Stretch(_root);
                PlaceSibling(parent);
                _layoutWidth = -1f;
            }
            if (_backdrop.enabled != own)
            {
                _backdrop.enabled = own;
            }
            if (!_root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(true);
                _group.alpha = 0f;
            }
            if (_ownCanvas != null && _ownCanvas.activeSelf != own)
            {
                _ownCanvas.SetActive(own);
            }
        }

        /// <summary>
        /// Puts the panel just below a sibling named "Fade" so that sibling is drawn over it.
        /// Without one, the panel goes last and draws on top.
        /// </summary>
        private void PlaceSibling(Transform parent)
        {
            Transform fade = null;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child != _root && child.name == "Fade")
                {
                    fade = child;
                    break;
                }
            }
            if (fade != null)
            {
                _root.SetSiblingIndex(fade.GetSiblingIndex());
                return;
            }
            _root.SetAsLastSibling();
        }

        /// <summary>
        /// Builds the panel tree while inactive and activates it at the end. The root's CanvasGroup
        /// starts transparent and blocks no input.
        /// </summary>
        private void Create(Transform parent)
        {
            TMP_FontAsset font = FontFor(_screen, out Material material);
            GameObject go = new GameObject("LorviNex_LoadStatus", typeof(RectTransform), typeof(CanvasGroup));
            go.SetActive(false);
            go.layer = parent.gameObject.layer;
            _root = (RectTransform)go.transform;
            _root.SetParent(parent, false);
            Stretch(_root);
            PlaceSibling(parent);
            _group = go.GetComponent<CanvasGroup>();
            _group.interactable = false;
            _group.blocksRaycasts = false;
            _group.alpha = 0f;
            _backdrop = NewImage("Backdrop", _root, null, new Color(0f, 0f, 0f, 0.86f), 1f);
            Stretch(_backdrop.rectTransform);
            _panel = NewImage("Panel", _root, RoundSprite(), new Color(EditorUi.Pal.Bg.r, EditorUi.Pal.Bg.g, EditorUi.Pal.Bg.b, 0.8f), 1f).rectTransform;
            Image spinner = NewImage("Spinner", _panel, RingSprite(), EditorUi.Pal.Accent, 1f);
            spinner.preserveAspect = true;
            _spinner = spinner.rectTransform;
            _stage = NewText("Stage", _panel, font, material, 32f, EditorUi.Pal.Text, TextAlignmentOptions.MidlineLeft, false);
            _percent = NewText("Percent", _panel, font, material, 32f, EditorUi.Pal.Accent, TextAlignmentOptions.MidlineRight, false);
            _detail = NewText("Detail", _panel, font, material, 23f, SoftText, TextAlignmentOptions.MidlineLeft, false);
            _eta = NewText("Eta", _panel, font, material, 23f, SoftText, TextAlignmentOptions.MidlineRight, false);
            _barBack = NewImage("Bar", _panel, RoundSprite(), new Color(1f, 1f, 1f, 0.13f), 2f).rectTransform;
            _barFill = NewImage("Fill", _barBack, RoundSprite(), EditorUi.Pal.Accent, 2f).rectTransform;
            _barFill.anchorMin = Vector2.zero;
            // The fill grows from the left edge. Present sets its width through anchorMax.x.
            _barFill.anchorMax = new Vector2(0f, 1f);
            _barFill.pivot = new Vector2(0f, 0.5f);
            _barFill.offsetMin = _barFill.offsetMax = Vector2.zero;
            // Only the list wraps and renders rich text. The other texts are single lines cut off
            // with an ellipsis.
            _list = NewText("List", _panel, font, material, 23f, EditorUi.Pal.Text, TextAlignmentOptions.TopLeft, true);
            _list.richText = true;
            _listText = _etaText = "";
            _layoutWidth = _layoutListH = -1f;
            _nextText = 0f;
            go.SetActive(true);
        }

        /// <summary>
        /// The panel is 1000 units wide, shrunk to 60 below the canvas width but at least 480 (a
        /// 900 canvas gives 840). Rows stack as stage at 22, detail at 70, bar at 110 and panel
        /// height 144. The list then adds 12 plus its clamped height. Work is skipped while width,
        /// list height, ETA width and plane mode are unchanged.
        /// </summary>
        private void Layout()
        {
            float width = _root.rect.width;
            float panelWidth = width > 1f ? Mathf.Min(PanelWidth, Mathf.Max(480f, width - 60f)) : PanelWidth;
            bool hasList = _listText.Length > 0;
            if (hasList && (_layoutListH < 0f || !Mathf.Approximately(panelWidth, _layoutWidth)))
            {
                float preferred = _list.GetPreferredValues(_listText, panelWidth - 2f * Pad, 0f).y;
                _listH = Mathf.Clamp(Mathf.Ceil(preferred), ListLine, ListLine * ListMaxLines);
            }
            float listHeight = hasList ? _listH : 0f;
            if (Mathf.Approximately(panelWidth, _layoutWidth) && Mathf.Approximately(listHeight, _layoutListH)
                && Mathf.Approximately(_etaW, _layoutEtaW) && _planeLayout == _layoutPlane)
            {
                return;
            }
            _layoutWidth = panelWidth;
            _layoutListH = listHeight;
            _layoutEtaW = _etaW;
            _layoutPlane = _planeLayout;
            float textX = Pad + SpinSize + 14f;
            _spinner.anchorMin = _spinner.anchorMax = new Vector2(0f, 1f);
            _spinner.pivot = new Vector2(0.5f, 0.5f);
            _spinner.sizeDelta = new Vector2(SpinSize, SpinSize);
            _spinner.anchoredPosition = new Vector2(Pad + SpinSize / 2f, -(Pad + SpinSize / 2f));
            Place(_stage.rectTransform, textX, Pad, panelWidth - textX - Pad - PercentWidth - 8f, Row1);
            Place(_percent.rectTransform, panelWidth - Pad - PercentWidth, Pad, PercentWidth, Row1);
            float row2Y = Pad + Row1 + Gap1;
            Place(_detail.rectTransform, textX, row2Y, Mathf.Max(80f, panelWidth - textX - Pad - _etaW - 8f), Row2);
            Place(_eta.rectTransform, panelWidth - Pad - _etaW, row2Y, _etaW, Row2);
            float barY = row2Y + Row2 + Gap2;
            Place(_barBack, Pad, barY, panelWidth - 2f * Pad, BarHeight);
            float height = barY + BarHeight + Pad;
            if (hasList)
            {
                Place(_list.rectTransform, Pad, height - Pad + Gap3, panelWidth - 2f * Pad, listHeight);
                height += Gap3 + listHeight;
            }
            if (_list.gameObject.activeSelf != hasList)
            {
                _list.gameObject.SetActive(hasList);
            }
            // Plane screens anchor the panel at the bottom centre, 90 units up. Other screens
            // centre it, 70 units above the middle.
            if (_planeLayout)
            {
                _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0f);
                _panel.pivot = new Vector2(0.5f, 0f);
                _panel.anchoredPosition = new Vector2(0f, BottomMargin);
            }
            else
            {
                _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
                _panel.pivot = new Vector2(0.5f, 0.5f);
                _panel.anchoredPosition = new Vector2(0f, CenterOffset);
            }
            _panel.sizeDelta = new Vector2(panelWidth, height);
        }

        /// <summary>
        /// Deactivates the panel and the own canvas and clears every static that other code reads,
        /// so they stop seeing a panel.
        /// </summary>
        private void HideUi()
        {
            if (_root != null && _root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(false);
            }
            if (_ownCanvas != null && _ownCanvas.activeSelf)
            {
                _ownCanvas.SetActive(false);
            }
            Visible = false;
            OnOwnCanvas = false;
            LastBar = -1f;
            _planeProgress = -1f;
            _planeScreen = null;
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Places a rect by its top-left corner in panel coordinates, with y growing downward.
        /// Negative sizes become zero.
        /// </summary>
        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(Mathf.Max(0f, w), Mathf.Max(0f, h));
        }

        /// <summary>
        /// Builds a non-raycast image on the parent's layer. Sprites with borders are drawn
        /// nine-sliced, so rounded corners keep their size when stretched.
        /// </summary>
        private static Image NewImage(string name, Transform parent, Sprite sprite, Color color, float pixelsPerUnit)
        {
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            Image image = go.AddComponent<Image>();
            image.sprite = sprite;
            image.type = sprite != null && sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
            image.pixelsPerUnitMultiplier = pixelsPerUnit;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Creates a non-raycast text with a fixed size and rich text off. Its renderer starts at
        /// zero alpha, since OnGUI draws the visible copy.
        /// </summary>
        private static TextMeshProUGUI NewText(string name, Transform parent, TMP_FontAsset font, Material material, float size, Color color, TextAlignmentOptions alignment, bool wrap)
        {
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                text.font = font;
            }
            if (material != null)
            {
                text.fontSharedMaterial = material;
            }
            text.fontSize = size;
            text.enableAutoSizing = false;
            text.color = color;
            text.alignment = alignment;
            text.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.richText = false;
            text.raycastTarget = false;
            text.text = "";
            text.canvasRenderer.SetAlpha(0f);
            return text;
        }

        /// <summary>
        /// One-time search across all loaded TextMeshPro assets. It skips one name pattern, prefers
        /// another, and takes only fonts that pass Covers, falling back to the default font. If
        /// nothing is found, the search is not repeated and texts are created without a font.
        /// </summary>
        private static TMP_FontAsset FontFor(LoadingScreen screen, out Material material)
        {
            if (_font == null && !_fontSearched)
            {
                _fontSearched = true;
                TMP_FontAsset pangolin = null;
                TMP_FontAsset any = null;
                foreach (TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (asset == null)
                    {
                        continue;
                    }
                    string name = asset.name ?? "";
                    if (name.IndexOf("DarumaDropOne", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                    if (pangolin == null && name.IndexOf("Pangolin", StringComparison.OrdinalIgnoreCase) >= 0 && Covers(asset))
                    {
                        pangolin = asset;
                    }
                    else if (any == null && Covers(asset))
                    {
                        any = asset;
                    }
                }
                TMP_FontAsset chosen = pangolin ?? any;
                if (chosen == null)
                {
                    try
                    {
                        chosen = TMP_Settings.defaultFontAsset;
                    }
                    catch
                    {
                        chosen = null;
                    }
                }
                if (chosen == null)
                {
                    Plugin.Log.LogWarning("[Forge/Load] Ladeanzeige: keine vollständige TextMeshPro-Schrift gefunden – die Texte bleiben leer.");
                }
                else
                {
                    Plugin.Log.LogInfo("[Forge/Load] Ladeanzeige: Schrift „" + chosen.name + "“.");
                    _font = chosen;
                    _fontMaterial = chosen.material;
                }
            }
            material = _fontMaterial;
            return _font;
        }

        /// <summary>
        /// Accepts a font only if it has all the listed letters, German umlauts, sharp s, digits
        /// and the percent sign. Any exception counts as no.
        /// </summary>
        private static bool Covers(TMP_FontAsset font)
        {
            try
            {
                return font != null
                    && font.HasCharacters("AaZzÄäÖöÜüß0123456789%", out uint[] missing, true, true)
                    && (missing == null || missing.Length == 0);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates on first use a persistent screen-space overlay canvas at sorting order 250. It
        /// scales with a 1920×1080 reference and matches height fully, so it is always 1080 units
        /// tall.
        /// </summary>
        private static GameObject OwnCanvas()
        {
            if (_ownCanvas != null)
            {
                return _ownCanvas;
            }
            GameObject go = new GameObject("LorviNex_LoadCanvas");
            DontDestroyOnLoad(go);
            go.layer = 5;
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 250;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 1f;
            _ownCanvas = go;
            return go;
        }

        /// <summary>
        /// Builds a 32-pixel white square with 12-pixel rounded corners and half-pixel
        /// antialiasing, set up for nine-slicing with 12-pixel borders. The centre pixel is fully
        /// opaque, and the corner pixel (0,0), about 16.3 from its clamped centre, is transparent.
        /// </summary>
        private static Sprite RoundSprite()
        {
            if (_round != null)
            {
                return _round;
            }
            Color32[] pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float px = x + 0.5f;
                    float py = y + 0.5f;
                    float cx = Mathf.Clamp(px, 12f, 20f);
                    float cy = Mathf.Clamp(py, 12f, 20f);
                    float dist = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
                    float coverage = Mathf.Clamp01(12f - dist + 0.5f);
                    pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(coverage * 255f));
                }
            }
            _round = Sprite.Create(NewTexture("LorviNex_Round", 32, pixels), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(12f, 12f, 12f, 12f));
            _round.name = "LorviNex_Round";
            _round.hideFlags = HideFlags.HideAndDontSave;
            return _round;
        }

        /// <summary>
        /// Builds a 128-pixel ring from radius 40.96 to 62.5 whose alpha runs around the circle. It
        /// starts full at the angle −π and falls as (1 − a)^1.6 to a 14 % floor, which gives the
        /// spinner its tail.
        /// </summary>
        private static Sprite RingSprite()
        {
            if (_ring != null)
            {
                return _ring;
            }
            float center = 64f;
            float outer = center - 1.5f;
            float inner = center * 0.64f;
            Color32[] pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float dx = x + 0.5f - center;
                    float dy = y + 0.5f - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float ring = Mathf.Clamp01(outer - dist + 0.5f) * Mathf.Clamp01(dist - inner + 0.5f);
                    float angle = (Mathf.Atan2(dy, dx) + 3.1415927f) / 6.2831855f;
                    float tail = Mathf.Pow(1f - angle, 1.6f);
                    float alpha = ring * (0.14f + 0.86f * tail);
                    pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f));
                }
            }
            _ring = Sprite.Create(NewTexture("LorviNex_Ring", 128, pixels), new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
            _ring.name = "LorviNex_Ring";
            _ring.hideFlags = HideFlags.HideAndDontSave;
            return _ring;
        }

        /// <summary>
        /// Uploads the pixels without mipmaps and makes the texture non-readable, which frees its
        /// CPU-side copy.
        /// </summary>
        private static Texture2D NewTexture(string name, int size, Color32[] pixels)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s ?? "";
            }
            StringBuilder sb = null;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                string replacement = ch >= 128 && !char.IsSurrogate(ch) && !HasGlyph(ch) ? Replacement(ch) : null;
                if (replacement == null)
                {
                    sb?.Append(ch);
                }
                else
                {
                    if (sb == null)
                    {
                        sb = new StringBuilder(s.Length + 8);
                        sb.Append(s, 0, i);
                    }
                    sb.Append(replacement);
                }
            }
            if (sb == null)
            {
                return s;
            }
            return sb.ToString();
        }

        private static string Replacement(char ch)
        {
            switch (ch)
            {
                case '«':
                case '»':
                case '“':
                case '”':
                case '„':
                    return "\"";
                case '‘':
                case '’':
                case '‚':
                case '‹':
                case '›':
                    return "'";
                case '·':
                case '–':
                case '—':
                case '•':
                    return "-";
                case '…':
                    return "...";
                case '\u00A0':
                case '\u2009':
                case '\u202F':
                    return " ";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Caches per font whether a character can be drawn, checking the font and then the global
        /// fallback fonts. Without a font, or if a check throws, the character counts as drawable.
        /// </summary>
        private static bool HasGlyph(char ch)
        {
            TMP_FontAsset font = _font;
            if (font == null)
            {
                return true;
            }
            if (!ReferenceEquals(font, _glyphFont))
            {
                Glyphs.Clear();
                _glyphFont = font;
            }
            if (Glyphs.TryGetValue(ch, out bool has))
            {
                return has;
            }
            try
            {
                has = font.HasCharacter(ch, true, true);
                if (!has)
                {
                    List<TMP_FontAsset> fallbacks = TMP_Settings.fallbackFontAssets;
                    if (fallbacks != null)
                    {
                        foreach (TMP_FontAsset fallback in fallbacks)
                        {
                            if (fallback != null && fallback.HasCharacter(ch, true, false))
                            {
                                has = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                has = true;
            }
            Glyphs[ch] = has;
            return has;
        }

        /// <summary>
        /// Everything Present and Compose need for one frame. Eta and WaitLeft are -1 when unknown,
        /// and Rows may be null.
        /// </summary>
        private struct Info
        {
            internal Phase Phase;
            internal string StageDe;
            internal string StageEn;
            internal string Detail;
            internal float Progress;
            internal float Eta;
            internal float Elapsed;
            internal float WaitLeft;
            internal bool Host;
            internal IReadOnlyList<(string, string, float)> Rows;
            internal string Footer;
        }

        /// <summary>
        /// Display phases in lifecycle order. Hidden removes the panel, PreBuild covers a flight
        /// before the build, and Waiting and Done follow a finished build.
        /// </summary>
        internal enum Phase
        {
            Hidden = 0,
            PreBuild = 1,
            Build = 2,
            Waiting = 3,
            Done = 4,
        }
    }
}
