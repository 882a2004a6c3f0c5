/*
 * Builds the in-match HUD for the team modes. Four times a second, Refresh reads the synced room,
 * team and score state into cached fields and a sorted player row list. On every repaint, OnGUI
 * draws from that cache and from the Match* static classes. Drawing runs in two stages. First come
 * world markers, projected with the main camera in raw screen pixels. Then come banners and
 * panels, drawn under a GUI scale matrix, where screen width and height are divided by
 * TeamUi.UiScale. OnGUI draws nothing until a Refresh has set _show, and the full scoreboard
 * appears only while the configured score key is held.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using LorviNex.Format;
using LorviNex.Net;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Zorro.Core;

namespace LorviNex.Teams
{
    /// <summary>
    /// Drives itself through Unity's Update, Awake and OnGUI callbacks once Boot has added it to a
    /// host GameObject. Refresh writes the instance fields below, and the OnGUI drawing routines
    /// only read them.
    /// </summary>
    internal sealed class MatchHud : MonoBehaviour
    {
        /// <summary>
        /// Stays null if Boot found no config. ScoreHeld then falls back to LeftAlt.
        /// </summary>
        internal static ConfigEntry<Key> ScoreKey;
        /// <summary>
        /// Rebuilt from scratch on every Refresh, with one entry per active Photon player, then
        /// sorted for the scoreboard. It stays empty outside combat modes.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// _show is the master gate for OnGUI. _combat mirrors MatchCombat.Active. _score decides
        /// whether the points line may be drawn. _teams is true only when the config mode is
        /// "teams".
        /// </summary>
        private bool _combat, _score, _show, _teams;
        /// <summary>
        /// _mySide starts at -1, and SideColor treats negative sides as "no team". _limit of 0
        /// hides the goal part of the score line. _myPoints and _leadPoints feed the score, ladder
        /// and tag banners.
        /// </summary>
        private int _limit, _myPoints, _leadPoints, _mySide = -1;
        /// <summary>
        /// Kill feed entries older than this many seconds are skipped. Each entry fades out
        /// linearly during its last second.
        /// </summary>
        private const float FeedSeconds = 6f;
        /// <summary>
        /// Holds the unscaled time of the next allowed Refresh. Because it uses unscaled time,
        /// refreshes keep running even when Time.timeScale is changed or zero.
        /// </summary>
        private float _next; // Anzeige regelmäßig neu berechnen, nicht an Frametakt hängen

        // Zustandswerte aus den synchronisierten Spieltabellen
        private const int RoleIt = 1, RoleVip = 2;
        /// <summary>
        /// Compared against the synced round phase. Prep shows the buy/side-swap banner, Live shows
        /// the objective banner, and Settle shows the round verdict.
        /// </summary>
        private const int PhasePrep = 1, PhaseLive = 2, PhaseSettle = 3;
        /// <summary>
        /// Bomb states from MatchTactic.TheBomb. A planted bomb is announced to everyone, while a
        /// loose bomb is marked only for the attacking side.
        /// </summary>
        private const int BombCarried = 1, BombLoose = 2, BombPlanted = 3;
        /// <summary>
        /// HostageIdle and HostageLoose hostages get world markers. A HostageCarried entry whose
        /// carrier is the local actor adds a "carry to rescue zone" hint.
        /// </summary>
        private const int HostageIdle = 0, HostageCarried = 1, HostageLoose = 2;
        /// <summary>
        /// Object kinds from MatchObjects. ObjBase objects never get a marker, and ObjName returns
        /// an empty label for them.
        /// </summary>
        private const int ObjFlag = 1, ObjTreasure = 2, ObjBase = 3, ObjBomb = 4, ObjRescue = 5;
        /// <summary>
        /// Object states. In the capture-the-flag line, any state other than ObjAtBase or
        /// ObjCarried reads as "dropped".
        /// </summary>
        private const int ObjAtBase = 0, ObjCarried = 1, ObjDone = 3;
        /// <summary>
        /// Objective status values. In the cart text, any value not listed here shows as "waiting".
        /// </summary>
        private const int StatusMoving = 1, StatusThreatened = 2, StatusArrived = 3;

        /// <summary>
        /// True only while the last Refresh succeeded in a combat mode. It is reset to false at the
        /// start of each Refresh and whenever Refresh throws.
        /// </summary>
        internal static bool BoardAvailable { get; private set; }

        /// <summary>
        /// Boot hook. It binds the score key config entry once and attaches a MatchHud, either to
        /// the host supplied by the boot context or to a new persistent object.
        /// </summary>
        [PmfBoot(101)]
        internal static void Boot(BootContext ctx)
        {
            // Prefers the boot context's config and falls back to the plugin instance's. If both
            // are missing, no key is bound.
            var cfg = ctx?.Config ?? Plugin.Instance?.Config;
            // The ScoreKey == null check means a repeated Boot does not bind the entry again.
            if (cfg != null && ScoreKey == null)
                ScoreKey = cfg.Bind("Teams", "ScoreKey", Key.LeftAlt,
                    "Taste für die Rangliste in Kampfmodi (gedrückt halten). Input-System-Name, z. B. LeftAlt, CapsLock, H. Nicht Tab: damit legt das Spiel den Gegenstand in der Hand weg.");
            var host = ctx?.Host;
            // With no host given, a dedicated GameObject is created and marked DontDestroyOnLoad,
            // so the HUD survives scene changes.
            if (host == null) { host = new GameObject("LorviNex_MatchHud"); DontDestroyOnLoad(host); }
            host.AddComponent<MatchHud>();
        }

        private void Update()
        {
            // Returns early until the next slot, so Refresh runs at about 4 Hz regardless of frame
            // rate.
            if (Time.unscaledTime < _next) return; // 4 Hz statt 60 Hz
            // Schedules from the current time, not from _next. After a long hitch there is one
            // refresh, not a burst of catch-up calls.
            _next = Time.unscaledTime + 0.25f;
            // Any exception hides the HUD and the scoreboard until a later Refresh succeeds. The
            // message is written to the plugin trace.
            try { Refresh(); } catch (System.Exception ex) { _show = false; BoardAvailable = false; Plugin.Trace("[Forge/Teams] Modus-Anzeige: " + ex.Message); }
        }

        /// <summary>
        /// Recomputes everything OnGUI needs. Each early return leaves the HUD hidden, because the
        /// reset happens first.
        /// </summary>
        private void Refresh()
        {
            // Resets before any check. Leaving the room or entering the airport therefore hides
            // the HUD on the very next tick.
            _show = false; BoardAvailable = false; _rows.Clear();
            // Without a Photon room or a local character, there is nothing to show.
            if (!PhotonNetwork.InRoom || Character.localCharacter == null) return;
            // Room phase 0 and the airport layout both keep the HUD off.
            if (SessionState.Room.Phase == 0 || Airport.AirportLayout.InAirport) return;
            var cfg = TeamState.Config;
            _combat = Teams.MatchCombat.Active;
            // The points line applies only to combat modes whose game config has unlimited combat,
            // and only for the engines combat, domination, or objects (except its "rescue" mode).
            // For example, Engine "objects" with Mode "rescue" gives false.
            _score = _combat && cfg.Game != null && cfg.Game.Combat.Unlimited
                     && (cfg.Engine == "combat" || cfg.Engine == "domination" || (cfg.Engine == "objects" && cfg.Game.Mode != "rescue"));
            // The goal value is kept only when the score line applies. Otherwise it is 0, so no
            // goal text is appended.
            _limit = _score ? cfg.Game.Combat.ScoreLimit : 0;
            _teams = cfg.Mode == "teams";
            _mySide = TeamRules.TeamOf(PhotonNetwork.LocalPlayer);
            // From here on, the HUD shows for all modes. The scoreboard is offered only in combat
            // modes.
            _show = true; BoardAvailable = _combat;
            if (!_combat) return; // rundenbasiert: die Runden-Anzeige genügt
            var table = MatchScore.Table; _ = table;
            foreach (var pl in PhotonNetwork.PlayerList)
            {
                // Null or inactive players get no row, so only active players appear on the board.
                if (pl == null || pl.IsInactive) continue;
                // Scores are looked up by the player's team-rules key, not by actor number.
                var l = MatchScore.Of(TeamRules.KeyOf(pl));
                // A player with an empty nickname is shown as "#" plus the actor number, for
                // example "#3".
                _rows.Add(new Row { Name = string.IsNullOrEmpty(pl.NickName) ? "#" + pl.ActorNumber : pl.NickName, Side = TeamRules.TeamOf(pl), Points = l.Points, Kills = l.Kills, Deaths = l.Deaths, Mine = pl.IsLocal });
            }
            // Sort order is points descending, then kills descending, then deaths ascending. For
            // example, two players with 10 points and 5 kills and 2 and 1 deaths end up with the
            // 1-death player first. List.Sort is not stable, so rows equal on all three may swap
            // order between refreshes.
            _rows.Sort((a, b) => b.Points != a.Points ? b.Points.CompareTo(a.Points) : b.Kills != a.Kills ? b.Kills.CompareTo(a.Kills) : a.Deaths.CompareTo(b.Deaths));
            var totals = MatchScore.SideTotals();
            // If the local side has no entry (for example, side -1), _myPoints is set to 0.
            totals.TryGetValue(_mySide, out _myPoints);
            // The roles engine shows personal points rather than a side total. The tag banner
            // reads this value.
            if (cfg.Engine == "roles") _myPoints = MatchScore.Of(TeamRules.KeyOf(PhotonNetwork.LocalPlayer)).Points;
            // The lead is the largest side total, or 0 when no totals exist. For example, totals
            // {0: 7, 1: 4} give 7.
            _leadPoints = totals.Count > 0 ? totals.Values.Max() : 0;
        }

        private void Awake()
        {
            // Turns off Unity's GUI layout pass. OnGUI draws only with explicit rects and only
            // reacts to Repaint events.
            useGUILayout = false;
        }

        /// <summary>
        /// Draws the HUD in two passes: world-anchored markers in screen pixels, then scaled panels
        /// inside a try/finally that restores the GUI matrix.
        /// </summary>
        private void OnGUI()
        {
            // Input and layout events are ignored. Everything is drawn on Repaint only, and only
            // after Refresh has allowed it.
            if (!_show || Event.current.type != EventType.Repaint) return;
            // The HUD stays hidden behind the editor, the workshop panel, loading screens and the
            // end screen.
            if (LorviNex.Editor.EditorMode.Active || LorviNex.Airport.WorkshopPanel.IsOpen
                || LoadingScreenHandler.loading || TeamUi.EndScreenOpen) return;
            // All drawing runs inside the Loc.UiNumbers scope. It is disposed even when a branch
            // below returns early.
            using (Loc.UiNumbers())
            {
                // Markers are drawn before the matrix changes because WorldToScreenPoint yields
                // raw pixel coordinates. These methods apply UiScale to their own sizes instead.
                DrawZoneMarker();
                if (MatchZones.Active) DrawCaptureMarkers(); // vor der Skalierung (Screen→GUI)
                // The Active flags are read once into locals. The marker pass and the panel pass
                // then agree within the same repaint.
                bool roles = MatchRoles.Active; if (roles) DrawRoleMarkers();
                bool objects = MatchObjects.Active; if (objects) DrawObjectMarkers();
                bool rounds = MatchRounds.Active; if (rounds) DrawTacticMarkers();
                bool objective = MatchObjective.Active; if (objective) DrawObjectiveMarker();
                if (MatchBall.Active) DrawBallMarker();
                // The previous matrix is saved and restored in finally, which also covers the
                // returns inside the try block.
                var priorGui = GUI.matrix;
                float scale = TeamUi.UiScale;
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
                try
                {
                    // Sizes are in GUI units after scaling. For example, a 1920-pixel-wide screen
                    // at scale 1.5 gives sw = 1280.
                    float sw = Screen.width / scale, sh = Screen.height / scale;
                    DrawZoneCountdown(sw);
                    if (MatchZones.Active) DrawCaptureBar(sw);
                    // When DrawRoles reports the frozen head start, everything after it is skipped
                    // for this frame, including the kill feed, life text and scoreboard.
                    if (roles && DrawRoles(sw, sh)) return; // eingefroren: nur die Rollenkarte
                    if (objects) DrawObjects(sw);
                    if (MatchRoyale.Active) DrawRoyale(sw);
                    if (rounds) DrawRounds(sw, sh);
                    if (MatchMoney.Active) DrawMoney(sh);
                    if (objective) DrawObjective(sw);
                    if (MatchDisguise.Active) DrawDisguise(sw, sh);
                    if (MatchRace.Active)
                        DrawRace(sw);
                    // The kill feed, ladder, life text and scoreboard exist only in combat modes.
                    if (!_combat) return;
                    DrawFeed(sw);
                    var me = Character.localCharacter;
                    bool dead = me != null && me.data != null && me.data.dead;
                    // A negative ladder level means no weapon ladder. In that case the points line
                    // is shown instead, but only when _score applies and no race is active. Both
                    // are hidden while the local character is dead.
                    int lvl = MatchCombat.LadderLevel(out int ladderSteps);
                    if (lvl >= 0 && !dead) DrawLadder(sw, lvl, ladderSteps);
                    else if (_score && !MatchRace.Active && !dead) DrawScoreLine(sw);
                    DrawLife(sw, sh);
                    // The full board is shown only while the key is held. During a race, the race
                    // board replaces the score board.
                    if (ScoreHeld())
                    {
                        if (MatchRace.Active) DrawRaceBoard(sw, sh);
                        else DrawBoard(sw, sh);
                    }
                }
                finally { GUI.matrix = priorGui; }
            }
        }

        /// <summary>
        /// Polls the keyboard directly each repaint, so no key event is required.
        /// </summary>
        private static bool ScoreHeld()
        {
            var kb = Keyboard.current;
            // With no keyboard device, the board can never open.
            if (kb == null) return false;
            // Uses the configured key or LeftAlt. Any exception from the key lookup counts as "not
            // pressed" instead of breaking the HUD.
            try { return kb[ScoreKey != null ? ScoreKey.Value : Key.LeftAlt].isPressed; } catch { return false; }
        }

        /// <summary>Abschuss-Feed: Meldungen der letzten Sekunden.</summary>
        private void DrawFeed(float sw)
        {
            // The feed starts below the hotkey hint (at least 18 down) and is right-aligned with
            // an 18-unit margin. For example, sw 1280 gives x = 922 for the 340-wide strip.
            float y = Mathf.Max(18f, LorviNex.Airport.HotkeyHint.Bottom + 8f), w = 340f, x = sw - w - 18f;
            float now = Time.unscaledTime;
            // Entries are drawn in feed order, each 30 units below the previous one. Expired
            // entries take no space.
            foreach (var f in Teams.MatchCombat.Feed)
            {
                float age = now - f.At; if (age > FeedSeconds) continue;
                // Alpha stays at 1 until the last second, then falls linearly. For example, an age
                // of 5.5 gives alpha 0.5.
                float a = Mathf.Clamp01((FeedSeconds - age) / 1f);
                TeamUi.Fill(new Rect(x, y, w, 26), new Color(0, 0, 0, 0.45f * a), 6f);
                var st = TeamUi.Style(14, TextAnchor.MiddleRight, false, true);
                // A null killer marks a self-inflicted death. No killer text or arrow is drawn,
                // and the victim gets a "(self)" suffix.
                string arrow = f.Killer != null ? "  ›  " : "", kname = f.Killer ?? "", vname = f.Victim ?? "?";
                string self = f.Killer == null ? Loc.Tr("  (selbst)", "  (self)") : "";
                // Both parts are measured so they can be placed right-aligned: victim at the right
                // edge, killer directly to its left. For example, right 1252 and a victim width of
                // 80 start the victim at 1172; a killer width of 100 starts the killer at 1072.
                var victimSize = st.CalcSize(new GUIContent(vname + self)); var killerSize = st.CalcSize(new GUIContent(kname + arrow));
                float right = x + w - 10f;
                TeamUi.Text(new Rect(right - victimSize.x, y, victimSize.x, 26), vname + self, st, Tint(SideColor(f.VictimSide), a));
                if (f.Killer != null) TeamUi.Text(new Rect(right - victimSize.x - killerSize.x, y, killerSize.x, 26), kname + arrow, st, Tint(SideColor(f.KillerSide), a));
                y += 30;
            }
        }

        /// <summary>
        /// In free-for-all, or for negative sides, the neutral text color is used. Only team mode
        /// colors by side.
        /// </summary>
        private Color SideColor(int side) { return !_teams || side < 0 ? LorviNex.Editor.EditorUi.Pal.Text : TeamUi.TeamColor(side); }
        /// <summary>
        /// Scales only the alpha channel, so faded feed text keeps its hue.
        /// </summary>
        private static Color Tint(Color c, float a) { return new Color(c.r, c.g, c.b, c.a * a); }

        /// <summary>
        /// Draws the top points line, or diverts to the soccer score display.
        /// </summary>
        private void DrawScoreLine(float sw)
        {
            // Soccer uses the two-team goal display only when teams mode has exactly two teams.
            if (_teams && TeamState.Config.Game?.Mode == "soccer" && TeamState.Config.Count == 2)
            {
                DrawSoccerScore(sw); return;
            }
            string who = _teams ? Loc.Tr("Dein Team", "Your team") : Loc.Tr("Du", "You");
            // Builds text such as "Your team 12 · Lead 15 · Goal 30". The goal part is left out
            // when _limit is 0.
            string text = $"{who} {_myPoints}   ·   {Loc.Tr("Führung", "Lead")} {_leadPoints}" + (_limit > 0 ? $"   ·   {Loc.Tr("Ziel", "Goal")} {_limit}" : "");
            // Y 124 is the shared top line, also used by the ladder, race, roles and rounds
            // banners.
            TeamUi.Plate(new Rect(0, 124, sw, 24), text, TeamUi.Style(17, TextAnchor.MiddleCenter, false, true), new Color(1, 1, 1, 0.92f));
        }

        /// <summary>Fußball: Torstand, Teamnamen in ihren Farben.</summary>
        private void DrawSoccerScore(float sw)
        {
            // Goals come from the side totals. A side with no entry counts as 0.
            var gol = MatchScore.SideTotals();
            gol.TryGetValue(0, out int g0); gol.TryGetValue(1, out int g1);
            string a = TeamUi.TeamName(0).ToUpperInvariant(), b = TeamUi.TeamName(1).ToUpperInvariant();
            string mid = $"   {g0} : {g1}   ";
            var st = TeamUi.Style(24, TextAnchor.MiddleCenter, true);
            // Each of the three parts is measured so the whole line can be centred and each part
            // colored separately. For example, widths 90, 80 and 100 with sw 1280 give x = 505.
            float wa = st.CalcSize(new GUIContent(a)).x, wm = st.CalcSize(new GUIContent(mid)).x, wb = st.CalcSize(new GUIContent(b)).x;
            float total = wa + wm + wb, x = (sw - total) * 0.5f, y = 118f;
            TeamUi.Fill(new Rect(x - 16, y - 2, total + 32, 36), new Color(0, 0, 0, 0.45f), 8f);
            TeamUi.Text(new Rect(x, y, wa, 32), a, st, TeamUi.TeamColor(0));
            TeamUi.Text(new Rect(x + wa, y, wm, 32), mid, st, Color.white);
            TeamUi.Text(new Rect(x + wa + wm, y, wb, 32), b, st, TeamUi.TeamColor(1));
            // The "first to N goals" subtitle appears only when a score limit is set.
            if (_limit > 0) TeamUi.Plate(new Rect(0, y + 38, sw, 20), Loc.Tr($"bis {_limit} Tore", $"first to {_limit} goals"),
                TeamUi.Style(14, TextAnchor.MiddleCenter, false, true), new Color(1, 1, 1, 0.8f));
        }

        /// <summary>
        /// Shows the respawn countdown, the elimination message, or the spawn protection note for
        /// the local player.
        /// </summary>
        private void DrawLife(float sw, float sh)
        {
            var me = Character.localCharacter;
            // Nothing is shown once a match winner exists.
            if (me == null || me.data == null || TeamState.Winner >= 0) return;
            float y = sh * 0.36f;
            if (me.data.dead)
            {
                // A non-negative RespawnIn is shown rounded up, so 2.1 seconds reads as 3.
                float back = Teams.MatchCombat.RespawnIn;
                if (back >= 0)
                    TeamUi.Shadowed(new Rect(0, y, sw, 50), Loc.Tr("WIEDER DABEI IN", "BACK IN") + "  " + Mathf.CeilToInt(back), TeamUi.Style(40, TextAnchor.MiddleCenter, true), LorviNex.Editor.EditorUi.Pal.Accent, 3);
                else if (Teams.MatchCombat.LocalOut)
                {
                    // In round modes, the elimination text shows only during the live phase. In
                    // other phases nothing is drawn.
                    if (MatchRounds.Active)
                    {
                        if (MatchRounds.Phase != PhaseLive) return;
                        TeamUi.Shadowed(new Rect(0, y, sw, 50), Loc.Tr("AUSGESCHIEDEN", "ELIMINATED"), TeamUi.Style(40, TextAnchor.MiddleCenter, true), LorviNex.Editor.EditorUi.Pal.Red, 3);
                        TeamUi.Shadowed(new Rect(0, y + 50, sw, 24), Loc.Tr("Du steigst in der nächsten Runde wieder ein.", "You're back in next round."), TeamUi.Style(16, TextAnchor.MiddleCenter), new Color(1, 1, 1, 0.85f), 2);
                    }
                    else
                    {
                        TeamUi.Shadowed(new Rect(0, y, sw, 50), Loc.Tr("AUSGESCHIEDEN", "ELIMINATED"), TeamUi.Style(40, TextAnchor.MiddleCenter, true), LorviNex.Editor.EditorUi.Pal.Red, 3);
                        TeamUi.Shadowed(new Rect(0, y + 50, sw, 24), Loc.Tr("Keine Leben mehr – du schaust bis zum Rundenende zu.", "No lives left – you’re spectating until the round ends."), TeamUi.Style(16, TextAnchor.MiddleCenter), new Color(1, 1, 1, 0.85f), 2);
                    }
                }
                // A dead player returns here, so the spawn protection note never shows together
                // with the death texts.
                return;
            }
            if (Teams.MatchCombat.LocalProtected)
                TeamUi.Shadowed(new Rect(0, sh - 150, sw, 24), Loc.Tr("SPAWNSCHUTZ", "SPAWN PROTECTION"), TeamUi.Style(18, TextAnchor.MiddleCenter, true), LorviNex.Editor.EditorUi.Pal.Green, 2);
        }

        /// <summary>
        /// Panel height is 70 plus 28 per row, with at least one row. For example, 6 rows give 238.
        /// The panel is centred vertically but never higher than y 40.
        /// </summary>
        private void DrawBoard(float sw, float sh)
        {
            float w = 560, rowH = 28, h = 70 + Mathf.Max(1, _rows.Count) * rowH;
            float x = (sw - w) / 2f, y = Mathf.Max(40f, (sh - h) / 2f);
            TeamUi.Fill(new Rect(x, y, w, h), TeamUi.PanelColor, 12f);
            TeamUi.Text(new Rect(x + 18, y + 12, w - 36, 26), Loc.Tr("RANGLISTE", "SCOREBOARD"), TeamUi.Style(18, TextAnchor.MiddleLeft, true), LorviNex.Editor.EditorUi.Pal.Text);
            var hdr = TeamUi.Style(12, TextAnchor.MiddleRight, false, true);
            float hy = y + 42;
            // Header columns sit at w-250, w-170 and w-90, matching the right-aligned value
            // columns below.
            TeamUi.Text(new Rect(x + w - 250, hy, 70, 20), Loc.Tr("Abschüsse", "Kills"), hdr, LorviNex.Editor.EditorUi.Pal.Muted);
            TeamUi.Text(new Rect(x + w - 170, hy, 70, 20), Loc.Tr("Ausfälle", "Deaths"), hdr, LorviNex.Editor.EditorUi.Pal.Muted);
            TeamUi.Text(new Rect(x + w - 90, hy, 70, 20), Loc.Tr("Punkte", "Points"), hdr, LorviNex.Editor.EditorUi.Pal.Muted);
            hy += 24;
            // Rank numbers follow the sorted row order and are 1-based. Tied players still get
            // distinct numbers.
            int pos = 0;
            foreach (var r in _rows)
            {
                pos++;
                // The local player's row gets a faint highlight, and its text is drawn in the bold
                // style variant.
                if (r.Mine) TeamUi.Fill(new Rect(x + 8, hy, w - 16, rowH - 2), new Color(1, 1, 1, 0.07f), 6f);
                // Team color dots appear only in team mode and only for rows with a non-negative
                // side.
                if (_teams && r.Side >= 0) TeamUi.Fill(new Rect(x + 18, hy + 8, 10, 10), TeamUi.TeamColor(r.Side), 3);
                var ns = TeamUi.Style(15, TextAnchor.MiddleLeft, false, r.Mine);
                TeamUi.Text(new Rect(x + 36, hy, 40, rowH), pos + ".", ns, LorviNex.Editor.EditorUi.Pal.Muted);
                // The name column is w-340 wide, so long names stop before the kills column.
                TeamUi.Text(new Rect(x + 70, hy, w - 340, rowH), r.Name, ns, LorviNex.Editor.EditorUi.Pal.Text);
                var vs = TeamUi.Style(15, TextAnchor.MiddleRight, false, r.Mine);
                TeamUi.Text(new Rect(x + w - 250, hy, 70, rowH), r.Kills.ToString(), vs, LorviNex.Editor.EditorUi.Pal.Text);
                TeamUi.Text(new Rect(x + w - 170, hy, 70, rowH), r.Deaths.ToString(), vs, LorviNex.Editor.EditorUi.Pal.Text);
                TeamUi.Text(new Rect(x + w - 90, hy, 70, rowH), r.Points.ToString(), vs, LorviNex.Editor.EditorUi.Pal.Accent);
                hy += rowH;
            }
        }

        /// <summary>Waffenstufen: aktuelle Stufe mit ihrer Waffe und die Führung.</summary>
        private void DrawLadder(float sw, int level, int steps)
        {
            // Shows the current ladder step with its item label, plus the leading total.
            var list = TeamState.Config.Game?.Combat?.Ladder;
            // A level past the end of the ladder list, or a missing list, shows "done". An item
            // without a catalog label shows its raw list entry.
            string cur = (list == null || level >= list.Count) ? Loc.Tr("geschafft", "done") : (LorviNex.Build.ItemCatalog.Label(list[level]) ?? list[level]);
            // The level is shown 1-based and capped at steps. For example, level 4 of 5 reads
            // "5/5". The lead is shown against the step count.
            string text = Loc.Tr("Stufe", "Level") + $" {Mathf.Min(level + 1, steps)}/{steps}  ·  {cur}" + $"   ·   {Loc.Tr("Führung", "Lead")} {_leadPoints}/{steps}";
            TeamUi.Plate(new Rect(0, 124, sw, 24), text, TeamUi.Style(17, TextAnchor.MiddleCenter, false, true), new Color(1, 1, 1, 0.92f));
        }

        /// <summary>
        /// Draws one square per capture zone in a row under the top banners, with an optional
        /// capture progress bar and assault instructions.
        /// </summary>
        private void DrawCaptureBar(float sw)
        {
            var zs = MatchZones.Zones;
            if (zs.Count == 0) return;
            bool assault = MatchZones.Assault;
            // Each square is 40 wide with 10-unit gaps. For example, 3 zones give w = 140, and
            // squares start every 50 units.
            float w = zs.Count * 40 + (zs.Count - 1) * 10, x = (sw - w) / 2f, y = 156f;
            for (int i = 0; i < zs.Count; i++)
            {
                var z = zs[i];
                // In assault mode, only the zone at index Captured is active. Inactive unowned
                // zones are drawn at alpha 0.35.
                bool active = !assault || i == MatchZones.Captured;
                var col = z.Owner >= 0 ? TeamUi.TeamColor(z.Owner) : new Color(0.25f, 0.25f, 0.25f, 0.85f);
                if (!active && z.Owner < 0) col.a = 0.35f;
                var r = new Rect(x + i * 50, y, 40, 40);
                // A contested zone gets a red frame instead of the dark one.
                TeamUi.Fill(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), z.Contested ? LorviNex.Editor.EditorUi.Pal.Red : new Color(0, 0, 0, 0.55f), 8f);
                TeamUi.Fill(r, col, 6f);
                TeamUi.Text(r, z.Letter, TeamUi.Style(20, TextAnchor.MiddleCenter, true), Color.white);
                // The bar fill is proportional to Cap. For example, Cap 0.25 fills 10 of 40 units.
                // Bars appear only strictly between 0 and 1.
                if (z.CapSide >= 0 && z.Cap > 0f && z.Cap < 1f) // wer erobert gerade?
                {
                    var prog = new Rect(r.x, r.yMax + 4, r.width, 5);
                    TeamUi.Fill(prog, new Color(0, 0, 0, 0.5f), 2f);
                    TeamUi.Fill(new Rect(prog.x, prog.y, prog.width * z.Cap, prog.height), TeamUi.TeamColor(z.CapSide), 2f);
                }
            }
            if (assault)
            {
                // In assault mode, side 0 is treated as the attacking side when choosing between
                // the capture and defend wording.
                bool att = _mySide == 0;
                // Once Captured reaches the zone count, there is no current zone and a dash is
                // shown.
                string letter = MatchZones.Captured < zs.Count ? zs[MatchZones.Captured].Letter : "–";
                string verb = att ? Loc.Tr("Erobert Zone " + letter + "!", "Capture zone " + letter + "!")
                                  : Loc.Tr("Verteidigt Zone " + letter + "!", "Defend zone " + letter + "!");
                // The counter shows how many zones have been captured out of the total, for
                // example (1/3).
                TeamUi.Shadowed(new Rect(0, y + 52, sw, 22), verb + $"   ({MatchZones.Captured}/{zs.Count})", TeamUi.Style(16, TextAnchor.MiddleCenter, false, true),
                    att ? LorviNex.Editor.EditorUi.Pal.Accent : new Color(0.6f, 0.8f, 1f), 2);
            }
        }

        /// <summary>Eroberungszonen: Buchstabe in Besitzerfarbe über der Zone, darunter die Entfernung.</summary>
        private void DrawCaptureMarkers()
        {
            // Runs before the scale matrix is set. Positions are in raw pixels, and sizes are
            // multiplied by UiScale.
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
            if (cam == null) return;
            var zs = MatchZones.Zones;
            bool assault = MatchZones.Assault;
            float s = TeamUi.UiScale;
            for (int i = 0; i < zs.Count; i++)
            {
                // In assault mode, only the current target zone gets a world marker.
                if (assault && i != MatchZones.Captured) continue; // Angriff: nur die aktuelle Zone
                var z = zs[i];
                // The marker floats 6 units above the zone centre.
                var sp = cam.WorldToScreenPoint(z.Center + Vector3.up * 6f);
                // A non-positive z means the point is behind the camera, so it is not drawn.
                if (sp.z <= 0) continue;
                // Screen space has its origin at the bottom, while GUI space has it at the top, so
                // y is flipped.
                float x = sp.x, y = Screen.height - sp.y;
                // Distance is measured to the zone centre, not to the raised marker point.
                float dist = Vector3.Distance(cam.transform.position, z.Center);
                // d is the half-size of the marker square, scaled by UiScale. The backing square
                // is 3 pixels larger on each side.
                float d = 13f * s;
                var col = z.Owner >= 0 ? TeamUi.TeamColor(z.Owner) : new Color(0.85f, 0.85f, 0.85f);
                TeamUi.Fill(new Rect(x - d - 3, y - d - 3, 2 * d + 6, 2 * d + 6), new Color(0, 0, 0, 0.6f), d + 3f);
                TeamUi.Fill(new Rect(x - d, y - d, 2 * d, 2 * d), col, d);
                TeamUi.Text(new Rect(x - d, y - d, 2 * d, 2 * d), z.Letter, TeamUi.Style(Mathf.RoundToInt(16 * s), TextAnchor.MiddleCenter, true), Color.white);
                TeamUi.Shadowed(new Rect(x - 80 * s, y + d + 2, 160 * s, 20 * s), $"{Mathf.RoundToInt(dist)} m",
                    TeamUi.Style(Mathf.RoundToInt(13 * s), TextAnchor.UpperCenter, false, true), Color.white, 1.5f);
            }
        }

        /// <summary>Rennen: Kopfzeile mit eigenem Stand und Rangliste rechts (Checkpoints bzw. Zielzeit).</summary>
        private void DrawRace(float sw)
        {
            // Builds the race header from the ranking and the local player's table entry, then
            // lists up to eight racers on the right.
            var ranking = MatchRace.Ranking();
            int cps = MatchRace.CheckpointCount;
            string myKey = TeamRules.KeyOf(PhotonNetwork.LocalPlayer);
            // The position is 1-based. FindIndex returns -1 when the local key is missing, so pos
            // becomes 0 and the place part is omitted.
            int pos = ranking.FindIndex(r => r.Key == myKey) + 1;
            // A null key is looked up as an empty string, so TryGetValue does not receive null.
            MatchRace.Table.TryGetValue(myKey ?? "", out var me);
            // The header picks the first match: finished (with place), then eliminated, then
            // checkpoint and place parts joined with separators. Null parts are dropped, so with
            // no checkpoints and place 3 the text is just "Place 3".
            string top = me != null && me.FinishMs >= 0 ? Loc.Tr($"Im Ziel – Platz {me.Place}", $"Finished – place {me.Place}")
                : me != null && me.Out ? Loc.Tr("Ausgeschieden", "Eliminated")
                : string.Join("   ·   ", new[] { cps > 0 ? Loc.Tr($"Checkpoint {me?.Cp ?? 0}/{cps}", $"Checkpoint {me?.Cp ?? 0}/{cps}") : null,
                                                pos > 0 ? Loc.Tr($"Platz {pos}", $"Place {pos}") : null }.Where(x => x != null));
            int q = MatchRace.QualifyCount;
            var rg = TeamState.Config.Game;
            // The qualify count is added only when the race win rule is "qualify" and the count is
            // positive.
            if (rg != null && rg.RaceR.Win == "qualify" && q > 0) top += "   ·   " + Loc.Tr($"{q} kommen weiter", $"{q} qualify");
            TeamUi.Plate(new Rect(0, 124, sw, 24), top, TeamUi.Style(17, TextAnchor.MiddleCenter, false, true), new Color(1, 1, 1, 0.92f));
            float w = 260, x = sw - w - 18, y = 210f;
            int p = 0;
            foreach (var (key, e) in ranking)
            {
                // The post-increment stops the list after eight entries and leaves p as the
                // displayed rank.
                if (p++ >= 8) break;
                bool mine = key == myKey;
                TeamUi.Fill(new Rect(x, y, w, 24), new Color(0, 0, 0, mine ? 0.6f : 0.4f), 6f);
                string nm = NameOfKey(key);
                // Finish times are milliseconds converted to seconds for the course formatter. An
                // unfinished racer with no checkpoints gets an empty result.
                string res = e.FinishMs >= 0 ? LorviNex.Build.ForgeCourse.Format(e.FinishMs / 1000f) : e.Out ? Loc.Tr("raus", "out") : (cps > 0 ? $"CP {e.Cp}/{cps}" : "");
                var st = TeamUi.Style(14, TextAnchor.MiddleLeft, false, mine);
                TeamUi.Text(new Rect(x + 10, y, w - 100, 24), $"{p}. {nm}", st, e.Out ? LorviNex.Editor.EditorUi.Pal.Faint : LorviNex.Editor.EditorUi.Pal.Text);
                TeamUi.Text(new Rect(x + w - 96, y, 86, 24), res, TeamUi.Style(14, TextAnchor.MiddleRight, false, mine),
                    e.FinishMs >= 0 ? LorviNex.Editor.EditorUi.Pal.Accent : LorviNex.Editor.EditorUi.Pal.Muted);
                y += 27;
            }
        }

        /// <summary>Ranglisten-Tafel im Rennen: Platz, CP-Stand und Zielzeit.</summary>
        private void DrawRaceBoard(float sw, float sh)
        {
            // Unlike the side list, the held-key race board shows every ranked entry.
            var ranking = MatchRace.Ranking();
            float w = 520, rowH = 28;
            // Height is 60 plus 28 per entry, with at least one row.
            float h = 60 + Mathf.Max(1, ranking.Count) * rowH;
            float x = (sw - w) / 2, y = Mathf.Max(40f, (sh - h) / 2);
            TeamUi.Fill(new Rect(x, y, w, h), TeamUi.PanelColor, 12f);
            TeamUi.Text(new Rect(x + 18, y + 12, w - 36, 26), Loc.Tr("RENNEN", "RACE"), TeamUi.Style(18, TextAnchor.MiddleLeft, true), LorviNex.Editor.EditorUi.Pal.Text);
            float ry = y + 48;
            int p = 0;
            int cps = MatchRace.CheckpointCount;
            foreach (var (key, e) in ranking)
            {
                p++;
                string res = e.FinishMs >= 0 ? LorviNex.Build.ForgeCourse.Format(e.FinishMs / 1000f) : e.Out ? Loc.Tr("ausgeschieden", "eliminated") : $"Checkpoint {e.Cp}/{cps}";
                TeamUi.Text(new Rect(x + 24, ry, w - 200, rowH), $"{p}. {NameOfKey(key)}", TeamUi.Style(15, TextAnchor.MiddleLeft), LorviNex.Editor.EditorUi.Pal.Text);
                TeamUi.Text(new Rect(x + w - 180, ry, 160, rowH), res, TeamUi.Style(15, TextAnchor.MiddleRight), e.FinishMs >= 0 ? LorviNex.Editor.EditorUi.Pal.Accent : LorviNex.Editor.EditorUi.Pal.Muted);
                ry += rowH;
            }
        }

        /// <summary>Spielerschlüssel → sichtbarer Name.</summary>
        private static string NameOfKey(string key)
        {
            // Linear search through the Photon player list. Any exception, or no match, gives "?".
            try
            {
                foreach (var p in PhotonNetwork.PlayerList)
                    if (p != null && TeamRules.KeyOf(p) == key) return string.IsNullOrEmpty(p.NickName) ? "#" + p.ActorNumber : p.NickName;
            }
            catch { }
            return "?";
        }

        /// <summary>Rollenname je Modus-Variante.</summary>
        private static string RoleName(string mode, int role)
        {
            // The VIP role overrides the variant name. Unknown variants, and roles other than it
            // or VIP in those variants, fall through the switch to an empty name.
            if (role == RoleVip) return Loc.Tr("VIP", "VIP");
            switch (mode)
            {
                case "hunt": return role == RoleIt ? Loc.Tr("Jäger", "hunter") : Loc.Tr("Gejagter", "hunted");
                case "infection": return role == RoleIt ? Loc.Tr("infiziert", "infected") : Loc.Tr("Überlebender", "survivor");
                case "hideseek": return role == RoleIt ? Loc.Tr("Sucher", "seeker") : Loc.Tr("Versteckter", "hider");
                case "prophunt": return role == RoleIt ? Loc.Tr("Sucher", "seeker") : Loc.Tr("Verwandelter", "prop");
                case "tag": return role == RoleIt ? Loc.Tr("Fänger", "it") : Loc.Tr("Läufer", "runner");
                case "vip": return role == RoleIt ? Loc.Tr("Jäger", "hunter") : Loc.Tr("Begleiter", "escort");
            }
            return "";
        }

        /// <summary>
        /// Returns true only during the frozen head start. OnGUI then stops drawing everything
        /// else.
        /// </summary>
        private bool DrawRoles(float sw, float sh)
        {
            string mode = MatchRoles.Variant;
            int my = MatchRoles.LocalRole;
            float frozen = MatchRoles.FrozenLeft;
            // A near-opaque full-screen cover is drawn, with the role name and the remaining
            // seconds rounded up.
            if (frozen > 0) // Startvorsprung: die anderen sind schon unterwegs, wir stehen noch
            {
                TeamUi.Fill(new Rect(0, 0, sw, sh), new Color(0, 0, 0, 0.97f), 0f);
                TeamUi.Shadowed(new Rect(0, sh * 0.38f, sw, 60), Loc.Tr("DU BIST ", "ROLE: ") + RoleName(mode, my).ToUpperInvariant(),
                    TeamUi.Style(44, TextAnchor.MiddleCenter, true), LorviNex.Editor.EditorUi.Pal.Accent, 3);
                TeamUi.Shadowed(new Rect(0, sh * 0.38f + 64, sw, 30), Loc.Tr($"Die anderen haben Vorsprung – los in {Mathf.CeilToInt(frozen)} s", $"The others get a head start – go in {Mathf.CeilToInt(frozen)} s"),
                    TeamUi.Style(20, TextAnchor.MiddleCenter), Color.white, 2);
                return true;
            }
            // "infected" counts every player with the it role, in all variants. "it" is the first
            // such nickname in player list order, and "vip" is the last VIP seen.
            int runners = 0, infected = 0, escaped = 0; string it = null, vip = null;
            foreach (var pl in PhotonNetwork.PlayerList)
            {
                if (pl == null || pl.IsInactive) continue;
                string k = TeamRules.KeyOf(pl);
                int rl = MatchRoles.RoleOf(k);
                // Escapes are counted for players of any role.
                if (MatchRoles.Escaped(k)) escaped++;
                if (rl == RoleIt) { infected++; if (it == null) it = pl.NickName; continue; }
                if (rl == RoleVip) { vip = pl.NickName; continue; }
                var ch = MatchRoles.CharacterOf(pl);
                // Runners are players with neither special role whose character is alive and has
                // not escaped.
                if (ch != null && TeamMatch.IsAlive(ch) && !MatchRoles.Escaped(k)) runners++;
            }
            string banner = Loc.Tr("Du bist ", "You are ") + RoleName(mode, my);
            // Unknown variants show only the "You are" text.
            switch (mode)
            {
                case "hunt": banner += "   ·   " + Loc.Tr($"{runners} Gejagte unterwegs · {escaped} entkommen", $"{runners} hunted left · {escaped} escaped"); break;
                case "infection": banner += "   ·   " + Loc.Tr($"{runners} Überlebende · {infected} Infizierte", $"{runners} survivors · {infected} infected"); break;
                case "hideseek": case "prophunt": banner += "   ·   " + Loc.Tr($"{runners} versteckt · {infected} Sucher", $"{runners} hiding · {infected} seekers"); break;
                case "tag": banner += "   ·   " + Loc.Tr("Fänger: " + (it ?? "–"), "It: " + (it ?? "–")) + "   ·   " + Loc.Tr($"deine Punkte {_myPoints}", $"your points {_myPoints}"); break;
                case "vip": banner += "   ·   " + (vip != null ? Loc.Tr("VIP: " + vip, "VIP: " + vip) : Loc.Tr("kein VIP", "no VIP")); break;
            }
            TeamUi.Plate(new Rect(0, 124, sw, 24), banner, TeamUi.Style(17, TextAnchor.MiddleCenter, false, true), new Color(1, 1, 1, 0.92f));
            float y = sh * 0.30f;
            float now = Time.unscaledTime;
            // Notices stay for 5 seconds and fade over the last one. For example, an age of 4.5
            // gives alpha 0.5.
            foreach (var n in MatchRoles.Notices)
            {
                float age = now - n.At; if (age > 5f) continue;
                var c = n.Color; c.a = Mathf.Clamp01(5f - age);
                TeamUi.Shadowed(new Rect(0, y, sw, 32), Loc.Tr(n.De, n.En), TeamUi.Style(24, TextAnchor.MiddleCenter, true), c, 2);
                y += 34;
            }
            return false;
        }

        /// <summary>Fangen/VIP: Marker über dem Fänger (rot) bzw. dem VIP (gold), mit Metern.</summary>
        private void DrawRoleMarkers()
        {
            // Only tag (marks it) and vip (marks the VIP) get floating player markers.
            string mode = MatchRoles.Variant;
            if (mode != "tag" && mode != "vip") return;
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
            var chars = Character.AllCharacters;
            if (cam == null || chars == null) return;
            float s = TeamUi.UiScale;
            foreach (var c in chars)
            {
                // The local player, non-player characters, and dead characters get no marker.
                if (c == null || c == Character.localCharacter || !c.IsPlayerControlled || c.data == null || c.data.dead) continue;
                int role = MatchRoles.RoleOf(c);
                if (!(mode == "tag" ? role == RoleIt : role == RoleVip)) continue;
                // If reading Head throws, that character is skipped for this frame.
                Vector3 head; try { head = c.Head; } catch { continue; }
                var sp = cam.WorldToScreenPoint(head + Vector3.up * 0.7f);
                if (sp.z <= 0) continue;
                float x = sp.x, y = Screen.height - sp.y;
                string tag = mode == "tag" ? Loc.Tr("FÄNGER", "IT") : "VIP";
                var col = mode == "tag" ? new Color(1f, 0.35f, 0.3f) : new Color(1f, 0.85f, 0.25f);
                TeamUi.Shadowed(new Rect(x - 100 * s, y - 30 * s, 200 * s, 26 * s),
                    tag + $"  {Mathf.RoundToInt(Vector3.Distance(cam.transform.position, head))} m",
                    TeamUi.Style(Mathf.RoundToInt(16 * s), TextAnchor.LowerCenter, true), col, 1.5f);
            }
        }

        /// <summary>Nummer als Buchstabe: 1=A, 2=B … (sonst die Zahl).</summary>
        internal static string Letter(int n) { return n >= 1 && n <= 26 ? ((char)('A' + n - 1)).ToString() : n.ToString(); }

        /// <summary>'Team A (Angriff)' vs. 'Team B (Verteidigung)' je nachdem, wer gerade wo spielt.</summary>
        private static string SideName(int team)
        {
            // Adds attack or defense to a team name only when the round mode has sides.
            string n = TeamUi.TeamName(team);
            if (!MatchRounds.HasSides) return n;
            return n + (team == MatchRounds.AttackTeam ? Loc.Tr(" (Angriff)", " (attack)") : Loc.Tr(" (Verteidigung)", " (defense)"));
        }

        /// <summary>
        /// Together with _lastSwapped, this detects when the synced Swapped flag flips and
        /// remembers the round in which the flip was first seen.
        /// </summary>
        private int _swapRound = -1;
        private bool _lastSwapped;

        /// <summary>
        /// Draws the round score header, the phase or objective banner, the round verdict, and the
        /// plant/defuse hold bar or prompt.
        /// </summary>
        private void DrawRounds(float sw, float sh)
        {
            var s = MatchRounds.S;
            // Nothing is drawn before round 1, for state left over from another run, or after a
            // match winner.
            if (s.Round <= 0 || s.Run != SessionState.Room.Run || TeamState.Winner >= 0) return;
            // Missing round rules fall back to defaults, which supply ToWin for the header.
            var r = TeamState.Config.Game?.RoundR ?? new RoundRules();
            var me = Character.localCharacter;
            int my = _mySide;
            string mode = MatchRounds.Mode;
            // Kopfzeile: jeder sieht den für ihn gültigen Stand
            string line;
            // Team mode shows team 0 wins against team 1 wins. Free-for-all shows the local side's
            // wins (0 when the side index is out of range) against the highest win count.
            if (_teams) line = $"{SideName(0)}  {s.Wins[0]}  :  {s.Wins[1]}  {SideName(1)}";
            else { int myWins = my >= 0 && my < s.Wins.Length ? s.Wins[my] : 0; line = Loc.Tr($"Du {myWins}  ·  Führung {s.Wins.Max()}", $"You {myWins}  ·  Lead {s.Wins.Max()}"); }
            line += "   ·   " + Loc.Tr($"Runde {s.Round}", $"Round {s.Round}") + $"   ·   {Loc.Tr("Erster mit", "First to")} {r.ToWin}";
            TeamUi.Plate(new Rect(0, 124, sw, 24), line, TeamUi.Style(17, TextAnchor.MiddleCenter, false, true), new Color(1, 1, 1, 0.95f));

            // Phasenzeile + Status
            if (s.Swapped != _lastSwapped) { _lastSwapped = s.Swapped; _swapRound = s.Round; }
            string bannerLine = null;
            Color bannerCol = new Color(1, 1, 1, 0.92f);
            if (s.Phase == PhasePrep)
            {
                // The swap wording appears only during the prep phase of the round where the flip
                // was seen, and only after round 1. For example, a flip seen in round 4 marks
                // round 4's prep, and round 5's prep is normal again.
                bannerLine = s.Round == _swapRound && s.Round > 1
                    ? Loc.Tr("SEITENWECHSEL – Vorbereitung", "SIDE SWAP – preparation")
                    : Loc.Tr("VORBEREITUNG – kaufen und aufstellen", "PREPARATION – buy and get ready");
                bannerCol = LorviNex.Editor.EditorUi.Pal.Accent;
            }
            else if (s.Phase == PhaseLive && mode == "bomb")
            {
                var bomb = MatchTactic.TheBomb;
                // Attacker status compares the local side with the round's attack team.
                bool attacker = my == MatchRounds.AttackTeam;
                int myActor = PhotonNetwork.LocalPlayer.ActorNumber;
                // A planted bomb is announced to both sides, with the site letter and the
                // remaining fuse rounded up.
                if (bomb.State == BombPlanted)
                { bannerLine = Loc.Tr($"BOMBE GELEGT – {Letter(bomb.Site)} – {Mathf.CeilToInt(MatchTactic.FuseLeft)} s", $"BOMB PLANTED – {Letter(bomb.Site)} – {Mathf.CeilToInt(MatchTactic.FuseLeft)} s"); bannerCol = LorviNex.Editor.EditorUi.Pal.Red; }
                else if (attacker)
                {
                    if (bomb.State == BombCarried && bomb.Carrier == myActor) { bannerLine = Loc.Tr("Du trägst die Bombe – leg sie in einer Bombenzone", "You carry the bomb – plant it at a bomb site"); bannerCol = LorviNex.Editor.EditorUi.Pal.Accent; }
                    else if (bomb.State == BombCarried) bannerLine = Loc.Tr("Bombe: " + (MatchObjects.CharOfActor(bomb.Carrier)?.photonView?.Owner?.NickName ?? "?"), "Bomb: " + (MatchObjects.CharOfActor(bomb.Carrier)?.photonView?.Owner?.NickName ?? "?"));
                    else if (bomb.State == BombLoose) { bannerLine = Loc.Tr("Die Bombe liegt am Boden – aufheben!", "The bomb is on the ground – pick it up!"); bannerCol = LorviNex.Editor.EditorUi.Pal.Accent; }
                }
                else bannerLine = Loc.Tr("Verhindert, dass die Bombe gelegt wird", "Stop the bomb from being planted");
            }
            else if (s.Phase == PhaseLive && mode == "hostage")
            {
                bannerLine = Loc.Tr($"Geiseln gerettet {MatchTactic.Rescued}/{MatchTactic.Total}", $"Hostages rescued {MatchTactic.Rescued}/{MatchTactic.Total}");
                // The hint is added only when the local actor carries a hostage.
                if (MatchTactic.Hostages.Any(h => h.State == HostageCarried && h.Carrier == PhotonNetwork.LocalPlayer.ActorNumber))
                { bannerLine += Loc.Tr("   ·   zur Rettungszone tragen!", "   ·   carry them to the rescue zone!"); bannerCol = LorviNex.Editor.EditorUi.Pal.Accent; }
            }
            if (bannerLine != null) TeamUi.Plate(new Rect(0, 152, sw, 24), bannerLine, TeamUi.Style(17, TextAnchor.MiddleCenter, false, true), bannerCol);

            // Rundenausgang-Meldung
            if (s.Phase == PhaseSettle && TeamState.Winner < 0)
            {
                // A negative LastWinner, or any value of 16 or more, is shown as a draw.
                bool draw = s.LastWinner < 0 || s.LastWinner >= 16;
                bool mineWon = !draw && s.LastWinner == my;
                string verdict = draw ? Loc.Tr("UNENTSCHIEDEN", "DRAW")
                    : mineWon ? Loc.Tr("RUNDE GEWONNEN", "ROUND WON")
                    : Loc.Tr("RUNDE VERLOREN", "ROUND LOST");
                // In free-for-all, a lost round names the winning side instead of saying "round
                // lost".
                if (!draw && !_teams && !mineWon) verdict = Loc.Tr("RUNDE AN " + TeamUi.TeamName(s.LastWinner).ToUpperInvariant(), "ROUND TO " + TeamUi.TeamName(s.LastWinner).ToUpperInvariant());
                var col = draw ? LorviNex.Editor.EditorUi.Pal.Accent : mineWon ? LorviNex.Editor.EditorUi.Pal.Green : LorviNex.Editor.EditorUi.Pal.Red;
                float y = sh * 0.30f;
                TeamUi.Shadowed(new Rect(0, y, sw, 56), verdict, TeamUi.Style(44, TextAnchor.MiddleCenter, true), col, 3);
                TeamUi.Shadowed(new Rect(0, y + 56, sw, 26), RoundWhy(s.Why), TeamUi.Style(18, TextAnchor.MiddleCenter, false, true), new Color(1, 1, 1, 0.9f), 2);
            }
            // Halte-Balken (Entschärfen/Bombe legen)
            if (MatchTactic.HoldKind != 0)
            {
                float bw = 360, bh = 18, x = (sw - bw) / 2f, y = sh * 0.62f;
                var lbl = MatchTactic.HoldKind == 1 ? Loc.Tr("BOMBE LEGEN …", "PLANTING …") : Loc.Tr("ENTSCHÄRFEN …", "DEFUSING …");
                TeamUi.Shadowed(new Rect(0, y - 30, sw, 26), lbl, TeamUi.Style(18, TextAnchor.MiddleCenter, true), LorviNex.Editor.EditorUi.Pal.Accent, 2);
                TeamUi.Fill(new Rect(x, y, bw, bh), new Color(0, 0, 0, 0.55f), 6f);
                TeamUi.Fill(new Rect(x + 2, y + 2, (bw - 4) * MatchTactic.HoldProgress, bh - 4),
                    MatchTactic.HoldKind == 1 ? LorviNex.Editor.EditorUi.Pal.Red : LorviNex.Editor.EditorUi.Pal.Green, 5f);
            }
            else if (MatchTactic.CanDo != 0 && me != null && !me.data.dead)
            {
                string act = MatchTactic.CanDo == 1 ? Loc.Tr("E halten: Bombe legen (stillstehen)", "Hold E: plant the bomb (stand still)") : Loc.Tr("E halten: Bombe entschärfen", "Hold E: defuse the bomb");
                TeamUi.Shadowed(new Rect(0, sh * 0.62f, sw, 26), act, TeamUi.Style(18, TextAnchor.MiddleCenter, true), LorviNex.Editor.EditorUi.Pal.Accent, 2);
            }
        }

        /// <summary>
        /// Unknown reasons give an empty subtitle.
        /// </summary>
        private static string RoundWhy(string why)
        {
            switch (why)
            {
                case "bomb": return Loc.Tr("Die Bombe ist explodiert", "The bomb exploded");
                case "defuse": return Loc.Tr("Die Bombe wurde entschärft", "The bomb was defused");
                case "rescue": return Loc.Tr("Die Geiseln sind gerettet", "The hostages were rescued");
                case "elim": return Loc.Tr("Alle Gegner ausgeschaltet", "All opponents taken out");
                case "time": return Loc.Tr("Zeit abgelaufen", "Time ran out");
                default: return "";
            }
        }

        /// <summary>Geld unten links + aufsteigende +/−-Beträge.</summary>
        private void DrawMoney(float sh)
        {
            // The culture switch changes the digit grouping. For example, 12345 shows as "12,345"
            // in English and "12.345" in German.
            var me = Character.localCharacter;
            if (me == null || me.data == null) return;
            float x = 22, y = sh - 150;
            TeamUi.Shadowed(new Rect(x, y, 260, 34), "$ " + MatchMoney.LocalMoney.ToString("N0", Loc.En ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.GetCultureInfo("de-DE")),
                TeamUi.Style(26, TextAnchor.MiddleLeft, true), new Color(0.55f, 0.95f, 0.45f), 2);
            float now = Time.unscaledTime, by = y - 26;
            // Each change pop lives 3 seconds and fades over the last one. Pops drift up 8 units
            // per second and stack 22 units apart.
            foreach (var pop in MatchMoney.Pops)
            {
                float age = now - pop.At; if (age > 3f) continue;
                float a = Mathf.Clamp01(3 - age);
                // Any amount that is not positive gets the minus sign, followed by its absolute
                // value.
                string txt = (pop.Amount > 0 ? "+" : "−") + Mathf.Abs(pop.Amount).ToString("N0", Loc.En ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
                var col = pop.Amount > 0 ? new Color(0.55f, 0.95f, 0.45f, a) : new Color(1f, 0.45f, 0.4f, a);
                TeamUi.Shadowed(new Rect(x, by - age * 8, 200, 22), txt, TeamUi.Style(17, TextAnchor.MiddleLeft, true), col, 1.5f);
                by -= 22;
            }
        }

        /// <summary>Bombenzonen, gelegte oder liegende Bombe und Geiseln als Marker.</summary>
        private void DrawTacticMarkers()
        {
            // Markers for bomb sites, the bomb and hostages. It runs before scaling, so the shared
            // mark helper works in pixels and culls points behind the camera.
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
            if (cam == null) return;
            float s = TeamUi.UiScale;
            void mark(Vector3 at, string text, Color col, int size)
            {
                var sp = cam.WorldToScreenPoint(at);
                if (sp.z <= 0) return;
                float x = sp.x, y = Screen.height - sp.y;
                TeamUi.Shadowed(new Rect(x - 110 * s, y - 26 * s, 220 * s, 24 * s),
                    text + $"  {Mathf.RoundToInt(Vector3.Distance(cam.transform.position, at))} m", TeamUi.Style(Mathf.RoundToInt(size * s), TextAnchor.LowerCenter, true), col, 1.5f);
            }
            string mode = MatchRounds.Mode;
            if (mode == "bomb")
            {
                var bomb = MatchTactic.TheBomb;
                foreach (var (id, pos) in MatchTactic.Sites())
                {
                    // The site holding a planted bomb loses its letter, and the bomb marker is
                    // drawn there instead.
                    if (bomb.State == BombPlanted && bomb.Site == id) continue;
                    mark(pos + Vector3.up * 2f, Letter(id), new Color(1f, 0.85f, 0.3f), 20);
                }
                bool attacker = _mySide == MatchRounds.AttackTeam;
                if (bomb.State == BombPlanted) mark(bomb.Pos + Vector3.up * 1.2f, Loc.Tr("BOMBE " + Letter(bomb.Site), "BOMB " + Letter(bomb.Site)), LorviNex.Editor.EditorUi.Pal.Red, 18);
                else if (bomb.State == BombLoose && attacker) mark(bomb.Pos + Vector3.up * 1.2f, Loc.Tr("BOMBE", "BOMB"), new Color(1f, 0.5f, 0.3f), 16);
            }
            else if (mode == "hostage")
            {
                // Only idle or loose hostages are considered, and only the four closest to the
                // camera. Squared distance is enough for ordering.
                foreach (var h in MatchTactic.Hostages.Where(x => x.State == HostageIdle || x.State == HostageLoose)
                             .OrderBy(x => (x.Pos - cam.transform.position).sqrMagnitude).Take(4))
                    mark(h.Pos + Vector3.up * 1.4f, Loc.Tr("GEISEL", "HOSTAGE"), new Color(1f, 0.85f, 0.3f), 15);
            }
        }

        /// <summary>Objective-Marker am Wagen (Eskorte) bzw. an der Zone (Verteidigung).</summary>
        private void DrawObjectiveMarker()
        {
            // Both objective modes ignore state from a different run.
            var s = MatchObjective.S;
            if (s.Run != SessionState.Room.Run) return;
            if (MatchObjective.Mode == "defend")
            {
                var zone = MatchObjective.DefendZone;
                // The defend marker sits half a unit above the zone's top face. It is red while
                // threatened and green otherwise.
                if (zone != null) ScreenMark(zone.Bounds.center + Vector3.up * (zone.Bounds.extents.y + 0.5f), Loc.Tr("SCHÜTZEN", "DEFEND"),
                    s.Status == StatusThreatened ? LorviNex.Editor.EditorUi.Pal.Red : LorviNex.Editor.EditorUi.Pal.Green, 16);
            }
            else ScreenMark(s.Pos + Vector3.up * 2.4f, Loc.Tr("WAGEN", "CART"),
                s.Status == StatusThreatened ? LorviNex.Editor.EditorUi.Pal.Red
                : s.Status == StatusMoving ? LorviNex.Editor.EditorUi.Pal.Green : LorviNex.Editor.EditorUi.Pal.Accent, 16);
        }

        /// <summary>Objective-Zeile: Verteidigung/Eskorte + Fortschrittsbalken.</summary>
        private void DrawObjective(float sw)
        {
            var s = MatchObjective.S;
            if (s.Run != SessionState.Room.Run) return;
            bool defend = MatchObjective.Mode == "defend";
            // Defend mode uses the health fraction, guarded against a zero max, while escort uses
            // Progress. For example, 30/120 gives 0.25.
            float frac = defend ? (s.MaxHp > 0f ? s.Hp / s.MaxHp : 0f) : s.Progress;
            string text = defend
                ? Loc.Tr($"Objekt  {Mathf.CeilToInt(s.Hp)}/{Mathf.CeilToInt(s.MaxHp)}", $"Objective  {Mathf.CeilToInt(s.Hp)}/{Mathf.CeilToInt(s.MaxHp)}") + (s.Status == StatusThreatened ? Loc.Tr("  ·  wird angegriffen!", "  ·  under attack!") : "")
                : Loc.Tr($"Wagen  {Mathf.RoundToInt(s.Progress * 100)} %", $"Cart  {Mathf.RoundToInt(s.Progress * 100)} %") + "  ·  " +
                  (s.Status == StatusMoving ? Loc.Tr("fährt", "moving") : s.Status == StatusThreatened ? Loc.Tr("blockiert – Gegner in der Nähe!", "blocked – enemies nearby!") : s.Status == StatusArrived ? Loc.Tr("am Ziel", "arrived") : Loc.Tr("wartet – geht zum Wagen!", "waiting – go to the cart!"));
            float w = 380, x = (sw - w) / 2, y = 128f;
            // In defend mode, the bar is green above 0.5, accent above 0.25, and red at or below
            // it, so 0.25 exactly is red.
            var col = defend
                ? (frac > 0.5f ? LorviNex.Editor.EditorUi.Pal.Green : frac > 0.25f ? LorviNex.Editor.EditorUi.Pal.Accent : LorviNex.Editor.EditorUi.Pal.Red)
                : (s.Status == StatusThreatened ? LorviNex.Editor.EditorUi.Pal.Red : LorviNex.Editor.EditorUi.Pal.Accent);
            TeamUi.Fill(new Rect(x, y, w, 14), new Color(0, 0, 0, 0.5f), 5f);
            // The fill is clamped, so out-of-range progress never draws outside the 376-unit
            // track.
            TeamUi.Fill(new Rect(x + 2, y + 2, (w - 4) * Mathf.Clamp01(frac), 10), col, 4f);
            TeamUi.Plate(new Rect(0, y + 16, sw, 22), text, TeamUi.Style(16, TextAnchor.MiddleCenter, false, true), new Color(1, 1, 1, 0.92f));
        }

        /// <summary>Verkleiden: Statuszeilen unten mittig (Verwandlung, Hupe, erlaubte Formen).</summary>
        private void DrawDisguise(float sw, float sh)
        {
            var rules = MatchDisguise.Rules;
            // The interval horn countdown shows whenever it is non-negative and the local player
            // is not frozen. It switches to the accent color at 5 seconds or less.
            float intKey = MatchDisguise.NextIntervalTaunt;
            if (intKey >= 0 && !MatchRoles.LocalFrozen)
                TeamUi.Plate(new Rect(0, sh - 156, sw, 22), Loc.Tr($"Hupe in {Mathf.CeilToInt(intKey)} s", $"Horn in {Mathf.CeilToInt(intKey)} s"),
                    TeamUi.Style(15, TextAnchor.MiddleCenter, false, true), intKey <= 5 ? LorviNex.Editor.EditorUi.Pal.Accent : new Color(1, 1, 1, 0.85f));
            // The disguise details below apply only to players allowed to disguise who are not
            // frozen.
            if (!MatchDisguise.LocalCan || MatchRoles.LocalFrozen) return;
            // A null entry means the local player is not currently disguised. The line then only
            // offers the disguise key.
            var mine = MatchDisguise.Of(PhotonNetwork.LocalPlayer.ActorNumber);
            string detail = (mine != null ? Loc.Tr("Du bist: " + MatchDisguise.Label(mine.Prefab) + "   ·   ", "You are: " + MatchDisguise.Label(mine.Prefab) + "   ·   ") : "") + Loc.Tr(MatchDisguise.KeyName + ": verwandeln", MatchDisguise.KeyName + ": disguise");
            // The honk cooldown or honk key is added only while disguised and only when the rules
            // allow manual taunts.
            if (mine != null && rules.Manual)
            {
                float cd = MatchDisguise.TauntCooldownLeft;
                detail += cd > 0 ? Loc.Tr($"   ·   Hupe in {Mathf.CeilToInt(cd)} s", $"   ·   horn in {Mathf.CeilToInt(cd)} s") : Loc.Tr("   ·   " + MatchDisguise.TauntKeyName + ": hupen", "   ·   " + MatchDisguise.TauntKeyName + ": honk");
            }
            TeamUi.Plate(new Rect(0, sh - 128, sw, 24), detail,
                TeamUi.Style(16, TextAnchor.MiddleCenter, false, true), mine != null ? LorviNex.Editor.EditorUi.Pal.Green : LorviNex.Editor.EditorUi.Pal.Accent);
            // The list of allowed forms is shown only while undisguised and only under restricted
            // rules. At most 6 forms are passed to AllowedText.
            if (mine == null && rules.Restricted) TeamUi.Plate(new Rect(0, sh - 104, sw, 20),
                Loc.Tr("Erlaubt: " + MatchDisguise.AllowedText(rules, 6), "Allowed: " + MatchDisguise.AllowedText(rules, 6)), TeamUi.Style(14, TextAnchor.MiddleCenter, false, true), new Color(1, 1, 1, 0.8f));
        }

        /// <summary>Einfacher Bildschirmmarker über ein Weltobjekt (gecullt).</summary>
        private static void ScreenMark(Vector3 at, string text, Color col, int size)
        {
            // Works in raw screen pixels, so it must run before OnGUI sets the scale matrix, as
            // both of its callers do.
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
            if (cam == null) return;
            float s = TeamUi.UiScale;
            var sp = cam.WorldToScreenPoint(at);
            if (sp.z <= 0) return;
            float cx = sp.x, cy = Screen.height - sp.y;
            TeamUi.Shadowed(new Rect(cx - 110 * s, cy - 26 * s, 220 * s, 24 * s),
                text + $"  {Mathf.RoundToInt(Vector3.Distance(cam.transform.position, at))} m", TeamUi.Style(Mathf.RoundToInt(size * s), TextAnchor.LowerCenter, true), col, 1.5f);
        }

        /// <summary>Ball-Marker mit Entfernung, erst ab 8 m Abstand.</summary>
        private void DrawBallMarker()
        {
            // The ball marker is skipped when no ball is present, and within 8 units of the
            // camera.
            if (!MatchBall.Present) return;
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
            if (cam == null || (MatchBall.Position - cam.transform.position).magnitude < 8f) return;
            ScreenMark(MatchBall.Position + Vector3.up * 1.2f, Loc.Tr("BALL", "BALL"), new Color(1f, 0.85f, 0.5f), 15);
        }

        /// <summary>
        /// Marker label per object kind. ObjBase and unknown kinds get an empty label.
        /// </summary>
        private static string ObjName(int kind)
        {
            switch (kind)
            {
                case ObjBomb: return Loc.Tr("BOMBE", "BOMB");
                case ObjFlag: return Loc.Tr("FLAGGE", "FLAG");
                case ObjTreasure: return Loc.Tr("SCHATZ", "TREASURE");
                case ObjRescue: return Loc.Tr("BERGEN", "RESCUE");
                default: return "";
            }
        }

        /// <summary>
        /// Builds one status line per objects variant and joins the parts with separators. Unknown
        /// variants add nothing, and the method returns without drawing.
        /// </summary>
        private void DrawObjects(float sw)
        {
            var objs = MatchObjects.Objects;
            int me = PhotonNetwork.LocalPlayer.ActorNumber;
            var lines = new List<string>();
            switch (MatchObjects.Variant)
            {
                case "ctf":
                    foreach (var f in objs.Where(o => o.Kind == ObjFlag))
                    {
                        string who = f.Team == _mySide ? Loc.Tr("Eure Flagge", "Your flag") : Loc.Tr("Flagge " + TeamUi.TeamName(f.Team), TeamUi.TeamName(f.Team) + " flag");
                        // At base, carried (split into the local player and others), and any other
                        // state as dropped.
                        string st = f.State == ObjAtBase ? Loc.Tr("daheim", "at home") : f.State == ObjCarried ? (f.Carrier == me ? Loc.Tr("trägst du!", "you carry it!") : Loc.Tr("wird getragen", "carried")) : Loc.Tr("liegt", "dropped");
                        lines.Add(who + ": " + st);
                    }
                    break;
                case "treasure":
                    // Passing -1 as the kind matches a carried object of any kind.
                    if (Carries(objs, me, -1)) lines.Add(Loc.Tr("Du trägst einen Schatz – ab in eure Basis!", "You carry a treasure – get it to your base!"));
                    else lines.Add(Loc.Tr($"{objs.Count(o => o.Kind == ObjTreasure && o.State != ObjDone)} Schätze auf der Karte", $"{objs.Count(o => o.Kind == ObjTreasure && o.State != ObjDone)} treasures on the map"));
                    break;
                case "rescue":
                    lines.Add(Loc.Tr($"Gerettet {MatchObjects.Rescued}/{MatchObjects.RescueTotal}", $"Rescued {MatchObjects.Rescued}/{MatchObjects.RescueTotal}"));
                    if (Carries(objs, me, -1)) lines.Add(Loc.Tr("zur Rettungszone tragen!", "carry it to the rescue zone!"));
                    break;
                case "hotpotato": // Bombe weiterreichen – bis sie hochgeht und neu kommt
                    // Only a carried bomb counts. When none is carried, the "next bomb incoming"
                    // line is shown.
                    var bomb = objs.FirstOrDefault(o => o.Kind == ObjBomb && o.State == ObjCarried);
                    if (bomb != null)
                    {
                        var c = MatchObjects.CharOfActor(bomb.Carrier);
                        string carrierName = bomb.Carrier == me ? Loc.Tr("DU", "YOU") : (c?.photonView?.Owner?.NickName ?? "?");
                        lines.Add(Loc.Tr("Bombe: " + carrierName, "Bomb: " + carrierName));
                    }
                    else lines.Add(Loc.Tr("Nächste Bombe kommt …", "Next bomb incoming …"));
                    break;
            }
            if (lines.Count == 0) return;
            // The line turns red in hot potato while the local actor holds the bomb.
            bool hot = MatchObjects.Variant == "hotpotato" && Carries(objs, me, ObjBomb);
            TeamUi.Plate(new Rect(0, 152, sw, 24), string.Join("   ·   ", lines), TeamUi.Style(17, TextAnchor.MiddleCenter, false, true),
                hot ? LorviNex.Editor.EditorUi.Pal.Red : new Color(1, 1, 1, 0.92f));
        }

        /// <summary>
        /// Returns true if the actor carries an object. A negative kind accepts any kind.
        /// </summary>
        private static bool Carries(IReadOnlyList<MatchObjects.Obj> objs, int me, int kind)
        {
            for (int i = 0; i < objs.Count; i++)
            {
                var o = objs[i]; if (o.State != ObjCarried || o.Carrier != me) continue;
                if (kind < 0 || o.Kind == kind) return true;
            }
            return false;
        }

        /// <summary>
        /// World markers for flags, bombs and ground treasures or rescue objects. It runs before
        /// scaling, in pixel coordinates.
        /// </summary>
        private void DrawObjectMarkers()
        {
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
            if (cam == null) return;
            float s = TeamUi.UiScale;
            var camPos = cam.transform.position;
            var objs = MatchObjects.Objects;
            // Schätze/Bergeobjekte am Boden: nur die vier nächsten markieren
            var nearest = objs.Where(o => (o.Kind == ObjTreasure || o.Kind == ObjRescue)
                                      && o.State != ObjDone && o.State != ObjCarried)
                              .OrderBy(o => (o.Pos - camPos).sqrMagnitude).Take(4).ToList();
            foreach (var o in objs)
            {
                if (o.State == ObjDone || o.Kind == ObjBase) continue;
                bool route = o.Kind == ObjTreasure || o.Kind == ObjRescue;
                // Carried treasure or rescue objects are always marked. Ground ones are marked
                // only if they are among the nearest four.
                if (route && o.State != ObjCarried && !nearest.Contains(o)) continue;
                Vector3 at = o.Pos;
                // A carried object's marker follows the carrier's head. It is skipped for the
                // local carrier or a missing character, and falls back to Center if Head throws.
                if (o.State == ObjCarried)
                {
                    if (o.Carrier == PhotonNetwork.LocalPlayer.ActorNumber) continue;
                    var c = MatchObjects.CharOfActor(o.Carrier); if (c == null) continue;
                    try { at = c.Head; } catch { at = c.Center; }
                }
                var sp = cam.WorldToScreenPoint(at + Vector3.up * 1.4f);
                if (sp.z <= 0) continue;
                float x = sp.x, y = Screen.height - sp.y;
                // Flags use their team color, bombs orange, and all other kinds gold.
                var col = o.Kind == ObjFlag ? TeamUi.TeamColor(o.Team)
                    : o.Kind == ObjBomb ? new Color(1f, 0.45f, 0.2f) : new Color(1f, 0.85f, 0.3f);
                TeamUi.Shadowed(new Rect(x - 100 * s, y - 24 * s, 200 * s, 22 * s),
                    ObjName(o.Kind) + $"  {Mathf.RoundToInt(Vector3.Distance(camPos, at))} m",
                    TeamUi.Style(Mathf.RoundToInt(14 * s), TextAnchor.LowerCenter, true), col, 1.5f);
            }
        }

        private void DrawRoyale(float sw)
        {
            // Draws nothing while MatchRoyale has no current zone.
            if (!MatchRoyale.Current(out _, out _, out int phase, out bool shrinking, out float next, out _, out _)) return;
            // Missing royale rules count as a single phase.
            var rr = TeamState.Config.Game?.RoyaleR; int phases = rr?.Phases ?? 1;
            // At or past the last phase, "Final zone" is shown. Otherwise the text shows a shrink
            // countdown or a clock until the next shrink. The phase is shown 1-based and capped;
            // for example, phase 1 of 3 reads "Phase 2/3".
            string line = (phase >= phases ? Loc.Tr("Letzte Zone", "Final zone") : shrinking ? Loc.Tr($"Zone schrumpft!  ({Mathf.CeilToInt(next)} s)", $"Zone closing!  ({Mathf.CeilToInt(next)} s)") : Loc.Tr("Zone schrumpft in " + TeamUi.Clock(next), "Zone closes in " + TeamUi.Clock(next)))
                + $"   ·   {Loc.Tr("Phase", "Phase")} {Mathf.Min(phase + 1, phases)}/{phases}";
            TeamUi.Plate(new Rect(0, 152, sw, 24), line, TeamUi.Style(17, TextAnchor.MiddleCenter, false, true),
                shrinking ? LorviNex.Editor.EditorUi.Pal.Accent : new Color(1, 1, 1, 0.9f));
            float out_ = MatchRoyale.LocalOutside;
            var me = Character.localCharacter;
            // The outside warning needs a real, positive distance and a living local character. A
            // NaN value hides it.
            if (!float.IsNaN(out_) && out_ > 0 && me != null && !me.data.dead)
                TeamUi.Plate(new Rect(0, 180, sw, 30), Loc.Tr($"AUSSERHALB DER ZONE – {Mathf.CeilToInt(out_)} m", $"OUTSIDE THE ZONE – {Mathf.CeilToInt(out_)} m"),
                    TeamUi.Style(22, TextAnchor.MiddleCenter, true), LorviNex.Editor.EditorUi.Pal.Red);
        }

        /// <summary>Hill-Mode: gut sichtbarer Marker über dem aktuellen Hügel (mit Entfernung).</summary>
        private void DrawZoneMarker()
        {
            // Marks the active king-of-the-hill zone with a dot and its distance. It runs before
            // scaling, in pixel coordinates.
            var z = LorviNex.Build.ForgeKingOfTheHill.ActiveZone;
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
            if (z == null || cam == null) return;
            var b = z.Bounds;
            // The marker is centred horizontally on the zone bounds and placed 2 units above their
            // top.
            var world = new Vector3(b.center.x, b.max.y + 2f, b.center.z); // über dem Kamm
            var sp = cam.WorldToScreenPoint(world);
            if (sp.z <= 0) return; // hinter der Kamera
            float s = TeamUi.UiScale;
            float x = sp.x, y = Screen.height - sp.y;
            // The distance is measured to the bounds centre, not to the raised marker.
            float dist = Vector3.Distance(cam.transform.position, b.center);
            float d = 9f * s;
            TeamUi.Fill(new Rect(x - d - 3, y - d - 3, 2 * d + 6, 2 * d + 6), new Color(0, 0, 0, 0.55f), d + 3f); // Hintergrund-Kreis
            TeamUi.Fill(new Rect(x - d, y - d, 2 * d, 2 * d), LorviNex.Editor.EditorUi.Pal.Accent, d);
            TeamUi.Shadowed(new Rect(x - 160 * s, y - d - 28 * s, 320 * s, 24 * s), Loc.Tr("HÜGEL", "HILL") + $"  {Mathf.RoundToInt(dist)} m",
                TeamUi.Style(Mathf.RoundToInt(15 * s), TextAnchor.LowerCenter, false, true), Color.white, 1.5f);
        }

        /// <summary>Countdown, bis der Hügel wandert.</summary>
        private void DrawZoneCountdown(float sw)
        {
            float next = LorviNex.Build.ForgeKingOfTheHill.NextMoveIn;
            // A negative NextMoveIn means no move is scheduled. The countdown also hides once a
            // match winner exists. It turns red at 5 seconds or less.
            if (next < 0 || TeamState.Winner >= 0) return;
            var col = next <= 5f ? LorviNex.Editor.EditorUi.Pal.Red : new Color(1, 1, 1, 0.9f);
            TeamUi.Shadowed(new Rect(0, 150, sw, 22), Loc.Tr("Hügel wandert in", "Hill moves in") + "  " + Mathf.CeilToInt(next).ToString() + " s",
                TeamUi.Style(16, TextAnchor.MiddleCenter, false, true), col, 2);
        }

        /// <summary>
        /// One scoreboard row, copied from Photon and MatchScore during Refresh. Side is the
        /// player's team index, and Mine marks the local player.
        /// </summary>
        private sealed class Row { internal string Name; internal int Side, Points, Kills, Deaths; internal bool Mine; }
    }
}
