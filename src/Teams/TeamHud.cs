/*
 * Keeps a team heads-up display up to date and draws it with immediate-mode GUI. Update refreshes
 * cached room, team and timer state four times a second, and OnGUI draws only from those cached
 * fields. Refresh builds one Line row per team with alive and total counts and King-of-the-Hill
 * progress. OnGUI draws three things: markers over distant teammates in teams mode, the top-left
 * list, and then at most one of the winner banner, the grace countdown or the time-left plate.
 * While the list shows KotH bars, a static bool on ForgeHud is set through reflection so that HUD
 * leaves out its own bar line.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Airport;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Teams
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Wer steht wo: die Teamliste links oben (im Teammodus mit KotH-Balken je Team), Marker über
    /// entfernten Teamkameraden sowie Schonzeit-, Restzeit- und Siegbanner.
    /// Geteilte Anzeige-Basis: <see cref="TeamUi"/>.
    /// </summary>
    internal sealed class TeamHud : MonoBehaviour
    {
        /// <summary>
        /// Teammates closer than this to the camera get no marker. Marker opacity falls from 0.95
        /// here to 0.4 at MarkerFadeDistance and stays at 0.4 beyond it.
        /// </summary>
        private const float MarkerMinDistance = 8f;
        private const float MarkerFadeDistance = 250f;

        /// <summary>
        /// Rebuilt on every Refresh with teams added in order 0..n-1, so a team number is also its
        /// index in this list; the counting and KotH loops rely on that.
        /// </summary>
        private readonly List<Line> _lines = new List<Line>();
        private bool _show, _teamsMode, _ffa, _ff, _grace, _kothOn, _timeOnly;
        /// <summary>
        /// A negative value means no running time limit. Only values of zero or more produce the
        /// time-left plate.
        /// </summary>
        private float _timeLeft = -1f;
        /// <summary>
        /// Unscaled time of the next allowed Refresh.
        /// </summary>
        private float _next;
        /// <summary>
        /// _lastError holds the last logged exception message, so a failure that repeats every
        /// refresh is logged only once.
        /// </summary>
        private string _mode = "coop", _why = "", _lastError;
        private int _myTeam = -1, _winner = -1;
        private int _alive, _total;
        /// <summary>
        /// Absolute Photon network time, in seconds, at which the grace period ends.
        /// </summary>
        private double _graceEnd;
        private float _kothNeed, _kothMax;

        /// <summary>Feld des ForgeHud (gefunden per Reflection): wenn die Teamanzeige den Balken der
        /// Gipfel-Wartungszeile zeichnet, lässt ForgeHud seine eigene Zeile weg – sonst stünden beide übereinander.</summary>
        private static FieldInfo _barsField;
        /// <summary>
        /// Static, so the reflection lookup runs at most once per process. If the lookup fails,
        /// ForgeHud simply receives no signal.
        /// </summary>
        private static bool _barsSearched;
        /// <summary>
        /// Last value sent to ForgeHud. It starts false, so an initial false is never written.
        /// </summary>
        private bool _barsTold;

        // Die Kopfzeilen-Strings ("TEAMS · FF an", "2/2 leben") werden nur bei Änderung neu gebaut.
        private string _headText, _headMode, _aliveText;
        private bool _headTeams, _headFf;
        /// <summary>
        /// Cache keys for ListHead and AliveText; a null cached string forces the first build.
        /// Loc.Version is compared so a language switch rebuilds both strings.
        /// </summary>
        private int _headLoc = -1, _aliveLoc = -1, _aliveA = -1, _aliveT = -1;

        /// <summary>
        /// Bound only once, because Boot checks for null before binding.
        /// </summary>
        internal static ConfigEntry<bool> ShowEnemyNames;

        internal static TeamHud Instance { get; private set; }

        /// <summary>
        /// The config entry is bound even when a component already exists. Only a single TeamHud is
        /// created. Without a host from the boot context, a new object is made with
        /// DontDestroyOnLoad so the HUD survives scene loads.
        /// </summary>
        [PmfBoot(100)]
        internal static void Boot(BootContext ctx)
        {
            ConfigFile cfg = ctx?.Config ?? Plugin.Instance?.Config;
            if (cfg != null && ShowEnemyNames == null)
                ShowEnemyNames = cfg.Bind("Teams", "ShowEnemyNames", true,
                    "Namensschilder gegnerischer Spieler zeigen (nur im Teamspiel). Aus = über Gegnern steht kein Name, "
                    + "Teamkameraden behalten ihren in Teamfarbe.");
            if (Instance != null) return;
            GameObject host = ctx?.Host;
            if (host == null)
            {
                host = new GameObject("LorviNex_TeamHud");
                UnityEngine.Object.DontDestroyOnLoad(host);
            }
            Instance = host.AddComponent<TeamHud>();
            Plugin.Trace("[Forge/Teams] Team-Anzeige bereit (Teamliste, Marker, KotH-Balken, Schonzeit, Siegbanner).");
        }

        private void OnDestroy()
        {
            // Clears the singleton only if it points at this component, so destroying some other
            // stray instance leaves it in place.
            if (Instance == this) Instance = null;
        }

        // ---------- Daten sammeln (gedrosselt, alles Lesende per try/catch) ----------

        private void Update()
        {
            // Throttled by unscaled time, which keeps the 0.25 s refresh running even when
            // timeScale is changed.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;
            try
            {
                Refresh();
            }
            catch (Exception ex)
            {
                // Hides the HUD after a failed refresh so half-filled data is never drawn.
                _show = false;
                if (ex.Message != _lastError) { _lastError = ex.Message; Plugin.Log.LogWarning($"[Forge/Teams] Team-Anzeige: {ex.Message}"); }
            }
            // Runs after both success and failure. On failure _show is false, so ForgeHud gets its
            // own line back.
            TellForgeHud(_show && _kothOn);
        }

        /// <summary>Sagt dem ForgeHud, ob seinen Gipfel-Balken (eigene Wartungszeile) diesmal die Teamstände
        /// zeichnen: die Teamanzeige sitzt links oben genau da, wo die Zeile stünde. Nur geäußert, wenn es umkippt.</summary>
        private void TellForgeHud(bool drawing)
        {
            // Reflection and SetValue run only when the value flips.
            if (drawing == _barsTold) return;
            _barsTold = drawing;
            if (!_barsSearched)
            {
                _barsSearched = true;
                _barsField = typeof(ForgeHud).GetField("KothBarsElsewhere", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // A field with the expected name but not of type bool is treated as absent.
                if (_barsField != null && _barsField.FieldType != typeof(bool)) _barsField = null;
            }
            try { _barsField?.SetValue(null, drawing); }
            catch (Exception ex) { Plugin.Trace("[Forge/Teams] Team-Anzeige, ForgeHud-Gipfelzeile: " + ex.Message); }
        }

        /// <summary>Räumt einen liegengebliebenen <see cref="TeamScope"/>-Kontext.</summary>
        private void LateUpdate()
        {
            // Runs every frame, unthrottled, unlike Refresh.
            try { TeamScope.ResetIfLeaked(); }
            catch (Exception ex) { if (ex.Message != _lastError) { _lastError = ex.Message; Plugin.Log.LogWarning($"[Forge/Teams] Kontext-Prüfung: {ex.Message}"); } }
        }

        /// <summary>
        /// Starts by clearing state, so each early return below leaves the HUD hidden. The gates
        /// are: plugin disabled, not in a room, empty session or in the airport, and no local
        /// character.
        /// </summary>
        private void Refresh()
        {
            _lines.Clear();
            _show = false;
            _timeOnly = false;
            if (Plugin.Enabled != null && !Plugin.Enabled.Value) return;
            if (!PhotonNetwork.InRoom) return;
            RoomSnapshot room = SessionState.Room;
            if (room.Phase == SessionPhase.Empty || AirportLayout.InAirport) return;
            Character me = Character.localCharacter;
            if (me == null) return;

            _timeLeft = TeamState.TimeLeft;
            if (!TeamRules.Active)
            {
                // Ohne Teamregeln: nur Restzeit und das Banner für Unentschieden bzw. Überleben-Ausgänge.
                _winner = TeamState.Winner;
                _why = TeamUi.Why;
                // Without team rules the HUD appears only for a running time limit, a no-winner
                // result, or a survival-style reason with a winner. _timeOnly then hides the list
                // and picks the survival headlines in DrawBanner.
                bool survivalBanner = _why == "time" || _why == "scenario"
                    || _why == "waves" || _why == "rescue" || _why == "objective";
                _timeOnly = _show = _timeLeft >= 0f || _winner == TeamConfig.NoWinner
                    || (survivalBanner && _winner >= 0);
                _teamsMode = _ffa = false;
                _grace = _kothOn = false;
                return;
            }
            // A missing config falls back to a default TeamConfig, and a null mode counts as coop.
            TeamConfig cfg = TeamState.Config ?? new TeamConfig();
            _mode = cfg.Mode ?? "coop";
            _ff = cfg.FriendlyFire;
            _teamsMode = _mode == "teams";
            _ffa = _mode == "ffa";
            _myTeam = TeamRules.TeamOf(me);

            int n = TeamUi.CountOf(cfg);
            if (_teamsMode)
                for (int t = 0; t < n; t++)
                    _lines.Add(new Line { Team = t, Mine = t == _myTeam });

            // Players whose actor has no character get a null ch, which is then passed to LifeOf.
            var byActor = TeamUi.CharactersByActor();
            _alive = 0;
            _total = 0;
            foreach (Player p in PhotonNetwork.PlayerList)
            {
                // Inactive players are skipped entirely and do not count toward the totals.
                if (p == null || p.IsInactive) continue;
                byActor.TryGetValue(p.ActorNumber, out Character ch);
                var life = TeamUi.LifeOf(ch);
                // A downed player still counts as playing, so "2/3 alive" includes players waiting
                // for revival.
                bool playing = life == TeamUi.Life.Alive || life == TeamUi.Life.Down;
                _total++;
                if (playing) _alive++;
                if (_teamsMode)
                {
                    int t = TeamRules.TeamOf(p);
                    // A player with a team outside the list still counts in _alive and _total but
                    // on no team row.
                    if (t < 0 || t >= _lines.Count) continue;
                    _lines[t].Total++;
                    if (playing) _lines[t].Alive++;
                }
            }

            float[] koth = TeamState.Koth;
            // KotH bars need teams mode, a KotH win condition and a non-empty progress array. The
            // copy loop stops at the shorter of teams and array, so extra teams keep zero
            // progress.
            _kothOn = _teamsMode && TeamUi.UsesKoth(cfg.Win) && koth != null && koth.Length > 0;
            _kothMax = 0f;
            if (_kothOn)
                for (int t = 0; t < _lines.Count && t < koth.Length; t++)
                {
                    _lines[t].Koth = koth[t];
                    _kothMax = Mathf.Max(_kothMax, koth[t]);
                }
            _kothNeed = _kothOn ? TeamUi.KothNeed(cfg) : 0f;

            _grace = TeamState.InGrace;
            // Grace ends cfg.Grace seconds after the match start time.
            _graceEnd = StartCountdown.MatchT0(room) + cfg.Grace;
            _winner = TeamState.Winner;
            _why = TeamUi.Why;
            _show = true;
        }

        // ---------- Zeichnen (im OnGUI-Event, Komponente steht fest im Szenengraph) ----------

        private void Awake()
        {
            // Kein GUILayout: spart den Layout-Durchlauf im OnGUI.
            useGUILayout = false;
        }

        private void OnGUI()
        {
            // Draws only on Repaint, so each element is drawn once per frame and not again for
            // layout or input events. The HUD is also suppressed while the editor, workshop,
            // loading screen or end screen is up.
            if (!_show || Event.current.type != EventType.Repaint) return;
            if (EditorMode.Active || WorkshopPanel.IsOpen
                || LoadingScreenHandler.loading || TeamUi.EndScreenOpen) return;

            // Markers are drawn before the scale matrix is set: they use raw screen pixels and
            // apply the UI scale to their own sizes.
            if (_teamsMode) DrawMarkers();

            Matrix4x4 saved = GUI.matrix;
            float s = TeamUi.UiScale;
            // Everything after this is laid out in unscaled units. sw and sh are the screen size
            // divided by s, so centred rects still span the full width. The finally block restores
            // the matrix even if drawing throws.
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            try
            {
                float sw = Screen.width / s, sh = Screen.height / s;
                if (!TeamPanel.IsOpen && !_timeOnly) DrawList();
                // Priority order: result banner, then grace countdown, then remaining time.
                if (_winner >= 0) DrawBanner(sw, sh);
                else if (_grace) DrawGrace(sw);
                else if (_timeLeft >= 0f) DrawTimeLeft(sw);
            }
            finally { GUI.matrix = saved; }
        }

        private string ListHead()
        {
            if (_headText != null && _headTeams == _teamsMode && _headMode == _mode && _headFf == _ff && _headLoc == Loc.Version)
                return _headText;
            _headTeams = _teamsMode; _headMode = _mode; _headFf = _ff; _headLoc = Loc.Version;
            // In teams mode with friendly fire on, this yields "TEAMS  ·  FF " followed by the
            // upper-cased on/off word; modes without friendly fire get only their label.
            return _headText = (_teamsMode ? Loc.Tr("TEAMS", "TEAMS") : TeamUi.ModeLabel(_mode).ToUpperInvariant())
                + (TeamUi.UsesFriendlyFire(_mode) ? "  ·  FF " + TeamUi.OnOff(_ff).ToUpperInvariant() : "");
        }

        private string AliveText()
        {
            if (_aliveText != null && _aliveA == _alive && _aliveT == _total && _aliveLoc == Loc.Version) return _aliveText;
            _aliveA = _alive; _aliveT = _total; _aliveLoc = Loc.Version;
            return _aliveText = Loc.Tr($"{_alive}/{_total} leben", $"{_alive}/{_total} alive");
        }

        /// <summary>Das kleine Panel links oben: Modus-Kopfzeile, darunter je Team eine Zeile
        /// (ohne Teams nur die Zahl der Lebenden).</summary>
        private void DrawList()
        {
            float y = 18f;
            float row = _kothOn ? 40f : 26f;
            int rows = _teamsMode ? _lines.Count : 1;
            // For example, four teams with KotH give 34 + 4·40 + 8 = 202 units of panel height.
            float height = 34f + rows * row + 8f;
            TeamUi.Fill(new Rect(18f, y, 262f, height), TeamUi.PanelColor, 10f);

            TeamUi.Text(new Rect(30f, y + 8f, 238f, 18f), ListHead(), TeamUi.Style(12, TextAnchor.MiddleLeft, false, true, false), EditorUi.Pal.Muted);
            y += 32f;
            if (!_teamsMode)
            {
                TeamUi.Text(new Rect(30f, y, 238f, 24f), AliveText(), TeamUi.Style(15, TextAnchor.MiddleLeft, false, true, false), EditorUi.Pal.Text);
                return;
            }
            foreach (Line ln in _lines)
            {
                Color c = TeamUi.TeamColor(ln.Team);
                // A team is gone once it had players but none alive. Empty teams are also named in
                // the faint colour, but their swatch stays fully opaque.
                bool gone = ln.Total > 0 && ln.Alive == 0;
                TeamUi.Fill(new Rect(30f, y + 6f, 12f, 12f), gone ? new Color(c.r, c.g, c.b, 0.35f) : c, 3f);
                string nm = TeamUi.TeamName(ln.Team) + (ln.Mine ? Loc.Tr("  (du)", "  (you)") : "");
                Color nameColor = ln.Total == 0 || gone ? EditorUi.Pal.Faint : EditorUi.Pal.Text;
                TeamUi.Text(new Rect(50f, y, 158f, 24f), nm, TeamUi.Style(14, TextAnchor.MiddleLeft, false, ln.Mine, false), nameColor);
                TeamUi.Text(new Rect(208f, y, 60f, 24f), $"{ln.Alive}/{ln.Total}", TeamUi.Style(14, TextAnchor.MiddleRight, false, true, false), nameColor);
                if (_kothOn)
                {
                    Rect bar = new Rect(50f, y + 26f, 150f, 6f);
                    // The bar scale is the required hold time when one is set, otherwise the
                    // leader's progress (at least 1). With a need of 120 and 45 s held, f = 0.375,
                    // so the bar is 56.25 wide.
                    float max = _kothNeed > 0f ? _kothNeed : Mathf.Max(_kothMax, 1f);
                    TeamUi.Fill(bar, new Color(1f, 1f, 1f, 0.10f), 3f);
                    float f = Mathf.Clamp01(ln.Koth / max);
                    // Any nonzero progress is drawn at least 6 units wide so it stays visible.
                    if (f > 0f) TeamUi.Fill(new Rect(bar.x, bar.y, Mathf.Max(6f, bar.width * f), bar.height), c, 3f);
                    // For example "45/120 s", or just "45 s" when no target time is set.
                    string txt = _kothNeed > 0f ? $"{Mathf.FloorToInt(ln.Koth)}/{Mathf.RoundToInt(_kothNeed)} s" : $"{Mathf.FloorToInt(ln.Koth)} s";
                    TeamUi.Text(new Rect(204f, y + 20f, 64f, 18f), txt, TeamUi.Style(11, TextAnchor.MiddleRight), EditorUi.Pal.Muted);
                }
                y += row;
            }
        }

        private void DrawGrace(float sw)
        {
            // Computed from Photon network time, so every client counts down to the same end.
            // Nothing is drawn once it has passed, even if the grace flag is still set.
            float left = (float)(_graceEnd - PhotonNetwork.Time);
            if (left <= 0f) return;
            TeamUi.Shadowed(new Rect(0f, 92f, sw, 34f),
                Loc.Tr("SCHONZEIT", "GRACE PERIOD") + "  " + TeamUi.Clock(left),
                TeamUi.Style(26, TextAnchor.MiddleCenter, true), EditorUi.Pal.Accent, 2f);
            TeamUi.Shadowed(new Rect(0f, 126f, sw, 22f),
                Loc.Tr("Noch kein Schaden zwischen Gegnern", "No damage between opponents yet"),
                TeamUi.Style(15, TextAnchor.MiddleCenter, false), new Color(1f, 1f, 1f, 0.85f), 2f);
        }

        private void DrawTimeLeft(float sw)
        {
            // Turns red in the last 30 seconds.
            Color c = _timeLeft <= 30f ? EditorUi.Pal.Red : EditorUi.Pal.Accent;
            TeamUi.Plate(new Rect(0f, 92f, sw, 30f),
                Loc.Tr("RESTZEIT", "TIME LEFT") + "  " + TeamUi.Clock(_timeLeft),
                TeamUi.Style(22, TextAnchor.MiddleCenter, true), c);
        }

        private void DrawBanner(float sw, float sh)
        {
            string name = TeamUi.TeamName(_winner);
            string headline;
            Color c;
            // A no-winner result reads as a failed mission for scenario or objective reasons, as
            // time running out for "time", and as a draw otherwise.
            if (_winner == TeamConfig.NoWinner)
            {
                headline = _why == "scenario" || _why == "objective"
                    ? Loc.Tr("Mission gescheitert!", "Mission failed!")
                    : _why == "time" ? Loc.Tr("Zeit abgelaufen – niemand gewinnt!", "Time's up – nobody wins!")
                    : Loc.Tr("Unentschieden!", "Draw!");
                c = _why == "scenario" || _why == "objective" ? EditorUi.Pal.Red : EditorUi.Pal.Accent;
            }
            else if (_timeOnly)
            {
                headline = _why == "scenario" || _why == "objective" ? Loc.Tr("Mission erfüllt!", "Mission complete!")
                    : _why == "waves" ? Loc.Tr("Alle Wellen überstanden!", "All waves survived!")
                    : _why == "rescue" ? Loc.Tr("Alle gerettet!", "Everyone rescued!")
                    : Loc.Tr("Überlebt!", "Survived!");
                c = EditorUi.Pal.Green;
            }
            else if (_teamsMode)
            {
                // A team name already starting with "Team" (ignoring case) is used as is;
                // otherwise "Team " is prefixed.
                headline = name.StartsWith("Team", StringComparison.OrdinalIgnoreCase) ? Loc.Tr(name + " gewinnt!", name + " wins!")
                    : Loc.Tr("Team " + name + " gewinnt!", "Team " + name + " wins!");
                c = TeamUi.TeamColor(_winner);
            }
            else if (_ffa)
            {
                headline = Loc.Tr(name + " gewinnt!", name + " wins!");
                c = EditorUi.Pal.Accent;
            }
            else
            {
                headline = Loc.Tr("Die Runde ist entschieden!", "The round is decided!");
                c = EditorUi.Pal.Accent;
            }

            // The headline sits at 20% of the scaled screen height, and each later line moves y
            // down.
            float y = sh * 0.2f;
            TeamUi.Shadowed(new Rect(0f, y, sw, 72f), headline.ToUpperInvariant(),
                TeamUi.Style(56, TextAnchor.MiddleCenter, true), c, 3f);
            y += 74f;
            string why = TeamUi.WhyLabel(_why, _ffa);
            if (why.Length > 0)
            {
                TeamUi.Shadowed(new Rect(0f, y, sw, 28f), why, TeamUi.Style(20, TextAnchor.MiddleCenter, false),
                    new Color(1f, 1f, 1f, 0.9f), 2f);
                y += 30f;
            }
            if (_teamsMode || _ffa)
            {
                // The personal subline needs a team for the local player and a real winner; it
                // compares _myTeam with _winner in both teams and FFA mode.
                if (_myTeam >= 0 && _winner != TeamConfig.NoWinner)
                {
                    bool mine = _myTeam == _winner;
                    string sub = mine ? (_ffa ? Loc.Tr("Du hast gewonnen!", "You won!") : Loc.Tr("Dein Team hat gewonnen!", "Your team won!"))
                        : Loc.Tr("Diesmal nicht – nächste Runde!", "Not this time – next round!");
                    TeamUi.Shadowed(new Rect(0f, y, sw, 26f), sub,
                        TeamUi.Style(18, TextAnchor.MiddleCenter, false, true, false),
                        mine ? EditorUi.Pal.Green : new Color(1f, 1f, 1f, 0.75f), 2f);
                }
            }
        }

        // ---------- Namensschilder & Teammarker ----------

        private void DrawMarkers()
        {
            Character me = Character.localCharacter;
            MainCamera cam = MainCamera.instance;
            Camera unity = cam != null ? cam.cam : null;
            List<Character> chars = Character.AllCharacters;
            // Nothing is marked without a camera, a character list, or a team for the local
            // player.
            if (me == null || unity == null || chars == null || _myTeam < 0) return;

            Vector3 origin = unity.transform.position;
            float s = TeamUi.UiScale;
            var name = TeamUi.Style(Mathf.RoundToInt(13f * s), TextAnchor.LowerCenter, false, true, false);
            Color tc = TeamUi.TeamColor(_myTeam);

            for (int i = 0; i < chars.Count; i++)
            {
                Character c = chars[i];
                // Skips self, bots, zombies, and characters without data or already dead.
                if (c == null || c == me || c.isBot || c.isZombie || c.data == null || c.data.dead) continue;
                if (TeamRules.TeamOf(c) != _myTeam) continue; // nur eigene Teamkameraden markieren
                Vector3 head;
                // Reading Head can throw; that character is skipped and the loop carries on.
                try { head = c.Head; } catch { continue; }
                float dist = Vector3.Distance(origin, head);        // nah pfuschen Marker & Banner nur rein
                if (dist < MarkerMinDistance) continue;
                // The marker sits 0.45 above the head. A non-positive z means the point is behind
                // the camera.
                Vector3 sp = unity.WorldToScreenPoint(head + Vector3.up * 0.45f);
                if (sp.z <= 0f) continue;
                float x = sp.x;
                // WorldToScreenPoint counts y from the bottom and GUI counts from the top, so y is
                // flipped.
                float y = Screen.height - sp.y;
                // At 129 m, InverseLerp gives (129 − 8) / 242 = 0.5, so f = 0.675, which sets both
                // dot and label alpha.
                float f = Mathf.Lerp(0.95f, 0.4f, Mathf.InverseLerp(MarkerMinDistance, MarkerFadeDistance, dist));
                float r = 6f * s;
                // A dark disc 2 pixels larger at half opacity outlines the team-coloured dot.
                TeamUi.Fill(new Rect(x - r - 2f, y - r - 2f, 2f * r + 4f, 2f * r + 4f), new Color(0f, 0f, 0f, 0.5f * f), r + 2f);
                TeamUi.Fill(new Rect(x - r, y - r, 2f * r, 2f * r), new Color(tc.r, tc.g, tc.b, f), r);
                string label = $"{c.characterName ?? ""}  {Mathf.RoundToInt(dist)} m";
                TeamUi.Shadowed(new Rect(x - 160f * s, y - r - 26f * s, 320f * s, 22f * s), label, name,
                    new Color(1f, 1f, 1f, f), 1.5f);
            }
        }

        /// <summary>
        /// One team row for the list: Team is the team index, Alive and Total count players, Koth
        /// is hold time in seconds, and Mine marks the local player's team.
        /// </summary>
        private sealed class Line
        {
            internal int Team;
            internal int Alive;
            internal int Total;
            internal float Koth;
            internal bool Mine;
        }
    }
}
