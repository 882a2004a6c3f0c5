/*
 * Draws the course overlay with Unity's immediate-mode GUI: the start countdown, the run clock,
 * the hill progress and short timed messages. One persistent instance is created when Show or
 * Ensure is first called. Show stores a message that OnGUI draws until its unscaled expiry time.
 * OnGUI acts only on repaint events and reads ForgeCourse and ForgeKingOfTheHill state fresh each
 * frame. Clock strings are cached per hundredth of a second, and the team hill line is measured
 * into _parts before it is laid out centred.
 */
using System.Collections.Generic;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Bannerloses Anzeigen: Countdown, Uhr, Gipfelbalken und kurze Meldungen, jeweils
    /// mit Schatten, damit der Schriftzug ohne Banner dahinter lesbar bleibt.
    /// </summary>
    internal sealed class ForgeHud : MonoBehaviour
    {
        /// <summary>
        /// Unity's null test is also true for a destroyed object, so Show builds a new instance in
        /// either case.
        /// </summary>
        private static ForgeHud _instance;
        /// <summary>
        /// Both variants are kept; OnGUI passes them to Loc.Tr when it draws.
        /// </summary>
        private string _de, _en;
        private Color _color;
        /// <summary>
        /// Expiry in unscaled time, so the time scale does not lengthen or shorten a message.
        /// </summary>
        private float _until;
        private GUIStyle _big, _small;
        /// <summary>
        /// Set once the fonts no longer need to be checked.
        /// </summary>
        private bool _fontDone;

        /// <summary>The team hill bars are drawn elsewhere on the screen.</summary>
        internal static bool KothBarsElsewhere;

        internal static void Show(string text, Color color, float seconds)
        {
            Show(text, text, color, seconds);
        }

        internal static void Show(string de, string en, Color color, float seconds)
        {
            if (_instance == null)
            {
                var go = new GameObject("LorviNex_Hud");
                Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<ForgeHud>();
            }
            _instance._de = de;
            _instance._en = en;
            _instance._color = color;
            // With seconds 0 the message is already expired and is never drawn.
            _instance._until = Time.unscaledTime + seconds;
        }

        internal static void Ensure()
        {
            // Only creates the object; the empty message with zero duration shows nothing.
            if (_instance == null) Show("", "", Color.clear, 0f);
        }

        internal static void Clear()
        {
            // The flag is cleared even when no instance exists yet.
            KothBarsElsewhere = false;
            if (_instance == null) return;
            _instance._de = _instance._en = "";
            _instance._until = 0f;
        }

        private void Awake() { useGUILayout = false; }

        // The clock text is kept per hundredth and language; its last two digits are
        // drawn apart from the rest.
        private string _clockText;
        /// <summary>
        /// _clockFor is the clock string last split; _clockHead is all but its last two characters,
        /// and _clockTail is those two.
        /// </summary>
        private string _clockFor, _clockHead, _clockTail;
        private readonly List<(string text, Color color, float width)> _parts
            = new List<(string, Color, float)>();

        /// <summary>
        /// Sentinels that no real hundredth count or Loc.Version is assumed to match, so the first
        /// call formats.
        /// </summary>
        private int _clockCs = int.MinValue;
        private int _clockLang = -1;

        private string Clock(float seconds)
        {
            // Time is cached by whole hundredths: 75.5 s gives 7550.
            int cs = Mathf.RoundToInt(seconds * 100f);
            // Returning the same string instance lets the reference check in PlatedClock skip
            // splitting it again.
            if (_clockText != null && cs == _clockCs && _clockLang == Loc.Version) return _clockText;
            _clockCs = cs;
            _clockLang = Loc.Version;
            return _clockText = ForgeCourse.Format(seconds, Loc.Numbers);
        }

        private static string TeamName(int team)
        {
            string name = null;
            // Any exception from TeamState is swallowed; without a name, the team is labelled by
            // its 1-based number.
            try { name = TeamState.NameOf(team); } catch { }
            if (!string.IsNullOrEmpty(name)) return name;
            return Loc.Tr($"Team {team + 1}", $"Team {team + 1}");
        }

        private static Color TeamColor(int team)
        {
            try { return TeamState.ColorOf(team); }
            catch { return Color.white; }
        }

        private static bool InGrace()
        {
            try { return TeamState.InGrace; }
            catch { return false; }
        }

        // One measured pill behind the whole clock; the head and the last two digits are
        // drawn as a centred pair.
        private void PlatedClock(Rect r, string clock, Color color, GUIStyle style)
        {
            int n = clock?.Length ?? 0;
            // Text shorter than four characters, or not ending in two digits, is drawn as a single
            // plated block.
            if (n < 4 || !(char.IsDigit(clock[n - 1]) && char.IsDigit(clock[n - 2])))
            {
                Plated(r, clock, color, style);
                return;
            }
            // Compares references: cached Clock strings and the repeated "0:00.00" literal keep
            // this check cheap from frame to frame.
            if (!ReferenceEquals(clock, _clockFor))
            {
                _clockFor = clock;
                // The head is rebuilt only when the leading characters change, so "1:15.50"
                // followed by "1:15.51" keeps "1:15.".
                if (_clockHead == null || string.CompareOrdinal(_clockHead, 0, clock, 0, n - 2) != 0
                    || _clockHead.Length != n - 2)
                    _clockHead = clock.Substring(0, n - 2);
                _clockTail = CentiText(clock[n - 2], clock[n - 1]);
            }
            Vector2 inkHead = GuiText.Size(style, clock);
            // The pill is sized to the whole clock's ink plus 32 padding, at most the rect's
            // width, and 6 taller than the ink.
            float width = Mathf.Min(r.width, inkHead.x + 32f);
            float height = inkHead.y + 6f;
            Rect core = new Rect(r.x + (r.width - width) * 0.5f, r.y + (r.height - height) * 0.5f, width, height);
            // Background is only drawn on repaint; a corner radius of half the height gives round
            // ends.
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(core, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                    new Color(0.06f, 0.06f, 0.08f, 0.62f), 0f, height * 0.5f);
            var head = GuiText.Aligned(style, TextAnchor.MiddleRight);
            var tail = GuiText.Aligned(style, TextAnchor.MiddleLeft);
            float wHead = GuiText.Size(head, _clockHead).x;
            float wTail = GuiText.Size(tail, _clockTail).x;
            // x0 is where the head ends and the tail begins, placed so the pair is centred in the
            // pill; the 1.5 shift offsets the shadow's 3-pixel drop.
            float x0 = core.x - 1.5f + (core.width - wHead - wTail) * 0.5f + wHead;
            float half = r.width * 0.5f;
            // Right-aligned head and left-aligned tail meet exactly at x0.
            Shadowed(new Rect(x0 - half, core.y - 1.5f, half, core.height), _clockHead, color, head);
            Shadowed(new Rect(x0, core.y - 1.5f, half, core.height), _clockTail, color, tail);
        }

        // Each possible pair is built once, then reused.
        private static readonly string[] CentiTexts = new string[100];

        private static string CentiText(char tens, char ones)
        {
            // The index comes from the two digit characters: '5' and '0' give 50. Digits that
            // char.IsDigit accepts outside '0'–'9' fall outside 0–99 and get a fresh string.
            int i = (tens - '0') * 10 + (ones - '0');
            if (i < 0 || i > 99) return new string(new[] { tens, ones });
            return CentiTexts[i] ?? (CentiTexts[i] = new string(new[] { tens, ones }));
        }

        // One block of text with a pill of its own behind it, sized to the measured ink
        // so nothing beside it is covered: the clock and the hill line both use it.
        private static void Plated(Rect r, string text, Color color, GUIStyle style)
        {
            Vector2 ink = GuiText.Size(style, text);
            float width = Mathf.Min(r.width, ink.x + 32f);
            float height = ink.y + 6f;
            Rect core = new Rect(r.x + (r.width - width) * 0.5f, r.y + (r.height - height) * 0.5f, width, height);
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(core, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                    new Color(0.06f, 0.06f, 0.08f, 0.62f), 0f, height * 0.5f);
            // Shifting by 1.5 centres the text and its shadow together on the pill.
            Shadowed(new Rect(core.x - 1.5f, core.y - 1.5f, core.width, core.height), text, color,
                GuiText.Centered(style));
        }

        // Text with a drop shadow whose strength follows the colour's alpha.
        private static void Shadowed(Rect r, string text, Color color, GUIStyle style)
        {
            var prev = GUI.color;
            GUIContent scratch = GuiText.Content(text);
            // The shadow is drawn 3 pixels right and down first, with 0.6 of the colour's alpha,
            // so the text covers it.
            GUI.color = new Color(0f, 0f, 0f, 0.6f * color.a);
            GUI.Label(new Rect(r.x + 3f, r.y + 3f, r.width, r.height), scratch, style);
            GUI.color = color;
            GUI.Label(r, scratch, style);
            // GUI.color is restored so later drawing is not tinted.
            GUI.color = prev;
        }

        private void OnGUI()
        {
            if (Event.current.type != EventType.Repaint) return;
            if (EditorMode.Active || !WorldUi.InIsland) return;

            var kothRule = ForgeKingOfTheHill.Counting;
            // The hill counts only while a hold target is set, it is not yet won, and its rule is
            // not Off.
            bool kothActive = ForgeKingOfTheHill.Need > 0f && !ForgeKingOfTheHill.Won && kothRule != ForgeKingOfTheHill.Rule.Off;
            string alert = Loc.Tr(_de, _en);
            bool alerting = !string.IsNullOrEmpty(alert) && Time.unscaledTime < _until;
            // With nothing to show, the method returns before any style is built.
            if (!ForgeCourse.StartSet && !kothActive && !alerting) return;

            // Styles are built lazily here because GUI.skin can only be read inside OnGUI.
            if (_big == null)
            {
                _big = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 64,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
                _small = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 26,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.UpperCenter
                };
            }

            // The game's own rounded face, if it can be found by now; until then Unity's.
            if (!_fontDone)
            {
                // Only a missing font or one of Unity's built-in fonts is replaced; any other font
                // is kept. If the game font is not found yet, this is tried again on the next
                // repaint.
                if (_big.font == null || _big.font.name == "LegacyRuntime" || _big.font.name == "Arial")
                {
                    var game = TeamUi.Style(12, TextAnchor.MiddleCenter, true).font;
                    if (game != null)
                    {
                        _big.font = game;
                        _small.font = game;
                        _big.fontStyle = FontStyle.Normal;
                        _small.fontStyle = FontStyle.Normal;
                        // Sizes drop slightly with the game's face.
                        _big.fontSize = 56;
                        _small.fontSize = 24;
                        _fontDone = true;
                    }
                }
                else _fontDone = true;
            }

            // Same clock that ForgeCourse uses for StartTime and FinishTime.
            float now = ForgeMotion.Now;

            if (ForgeCourse.StartSet)
            {
                // Countdown rounds up: 2.3 s left shows "3"; for 1.2 s after the start the GO text
                // is shown.
                float left = ForgeCourse.StartTime - now;
                if (left > 0f)
                    Shadowed(new Rect(0, Screen.height * 0.30f, Screen.width, 120), Mathf.CeilToInt(left).ToString(), Color.white, _big);
                else if (left > -1.2f)
                    Shadowed(new Rect(0, Screen.height * 0.30f, Screen.width, 120), Loc.Tr("LOS!", "GO!"), new Color(0.4f, 1f, 0.4f), _big);

                // A finished run freezes on FinishTime; during the countdown the clock reads zero,
                // and after it the clock shows elapsed time.
                string clock = ForgeCourse.FinishTime >= 0f
                    ? Clock(ForgeCourse.FinishTime)
                    : left > 0f
                        ? "0:00.00"
                        : Clock(now - ForgeCourse.StartTime);
                PlatedClock(new Rect(0, 12, Screen.width, 40), clock, Color.white, _small);
            }

            if (kothActive)
            {
                // The hill line sits below the clock when a course timer is shown, otherwise at
                // the top.
                float line = ForgeCourse.StartSet ? 56 : 12;
                if (kothRule == ForgeKingOfTheHill.Rule.Teams)
                {
                    if (!KothBarsElsewhere) DrawTeamKoth(line);
                }
                else
                {
                    // The line shows held and needed seconds, adds Inside/Total when Total is
                    // above one, and turns green while Holding.
                    Plated(new Rect(0, line, Screen.width, 40), Loc.Tr("GIPFEL", "HILL") + $"  {ForgeKingOfTheHill.Held:0} / {ForgeKingOfTheHill.Need:0} s" +
                        (ForgeKingOfTheHill.Total > 1 ? $"   ({ForgeKingOfTheHill.Inside}/{ForgeKingOfTheHill.Total})" : ""),
                        ForgeKingOfTheHill.Holding ? new Color(0.45f, 1f, 0.45f) : new Color(1f, 1f, 1f, 0.75f), _small);
                }
            }

            // Drawn last, so the message lies over everything else.
            if (alerting)
                Shadowed(new Rect(0, Screen.height * 0.42f, Screen.width, 200), alert, _color, _big);
        }

        // The hill bar across the top: every team's held seconds side by side in its own
        // colour, the holding team at full strength.
        private void DrawTeamKoth(float y)
        {
            float[] held = ForgeKingOfTheHill.HeldByTeam;
            int[] inside = ForgeKingOfTheHill.InsideByTeam;
            if (held == null || held.Length == 0) return;
            int mine = ForgeTeamPlay.LocalTeam;
            _parts.Clear();

            Add(Loc.Tr("GIPFEL", "HILL"), Color.white);
            for (int i = 0; i < held.Length; i++)
            {
                bool stepping = inside != null && i < inside.Length && inside[i] > 0;
                // A team is skipped while it has under 0.5 s held and nobody inside, unless it is
                // the local team.
                if (held[i] < 0.5f && !stepping && i != mine) continue;
                Color tint = TeamColor(i);
                // The holding team is drawn at full alpha and the others at 0.7.
                tint.a = i == ForgeKingOfTheHill.HoldingTeam ? 1f : 0.7f;
                Add(string.Format("{0} {1:0}", TeamName(i), held[i]), tint);
            }
            string note = ForgeKingOfTheHill.Contested
                ? Loc.Tr("umkämpft", "contested")
                : ForgeKingOfTheHill.Paused && InGrace() ? Loc.Tr("Schonzeit", "grace period") : "";
            Add($"/ {ForgeKingOfTheHill.Need:0} s" + (note.Length > 0 ? "  ·  " + note : ""), new Color(1f, 1f, 1f, 0.75f));

            const float gap = 18f;
            // Starting at minus one gap leaves n−1 gaps for n parts: widths 100, 80 and 60 total
            // 276.
            float total = -gap;
            foreach (var part in _parts) total += part.width + gap;
            float x = (Screen.width - total) * 0.5f;
            foreach (var part in _parts)
            {
                // Four pixels of slack keep the measured text from clipping.
                Shadowed(new Rect(x, y, part.width + 4f, 40), part.text, part.color, _small);
                x += part.width + gap;
            }
        }

        private void Add(string text, Color color)
        {
            // Each part's width is measured once with the small style and reused for both the
            // total and the placement.
            _parts.Add((text, color, GuiText.Size(_small, text).x));
        }
    }
}
