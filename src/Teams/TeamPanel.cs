/*
 * Shows a view-only overlay, opened and closed with a key, that lists the room's players grouped
 * by team, with alive/total counts, King-of-the-Hill scores and notes on the winner or grace
 * period. Boot binds the key and attaches the single instance. Update toggles the panel and, while
 * it is open, calls Refresh four times a second to copy team, session and character state into
 * fields. OnGUI then draws only from those cached fields. Draw measures and places the groups,
 * Notes builds the headline lines, and DrawGroup renders each group through StateText and
 * StateColor.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using LorviNex.Airport;
using LorviNex.Editor;
using LorviNex.Net;

namespace LorviNex.Teams
{
    using Player = Photon.Realtime.Player;

    /// <summary>F7: Übersicht, wer in welchem Team ist — lebend jetzt (grün), bewusstlos (gelb),
    /// tot (rot). Sie beantwortet auf der Insel die eine Frage, die sonst über "Sieger: Team 3"
    /// geradeheraus gar nicht zu beantworten ist: wie viele der anderen noch dem Team angehören.
    ///
    /// Bewusst nur Anzeige. Teams setzt der Gastgeber am Terminal.</summary>
    internal sealed class TeamPanel : MonoBehaviour
    {
        /// <summary>
        /// _open is the toggle state, _next is the unscaled time of the next allowed refresh, and
        /// _lastError holds the last logged exception message so that a repeated failure is logged
        /// only once.
        /// </summary>
        private bool _open;
        private float _next;
        private string _lastError;

        // Die Sichtung, vom letzten Refresh gemerkt: jeden Belebungsstand, jeden Koth-Punkt
        // und jede Phase hat OnGUI so viele Male erneut ausgewertet, wie es Bilder gab.
        private readonly List<Member> _members = new List<Member>();
        /// <summary>
        /// These fields are written only by Refresh and read by Draw, Notes and DrawGroup. A
        /// _winner of -1 means no winner, and _koth holds a cloned copy, so its values change only
        /// at the next refresh.
        /// </summary>
        private TeamConfig _cfg = new TeamConfig();
        private SessionPhase _phase;
        private bool _active;
        private int _winner = -1;
        private string _why = "";
        private bool _grace;
        private float _kothNeed;
        private double _graceEnd;
        private float[] _koth = Array.Empty<float>();

        /// <summary>
        /// Boot sets this, and OnDestroy clears it only when the destroyed component is this same
        /// instance.
        /// </summary>
        internal static TeamPanel Instance { get; private set; }
        internal static bool IsOpen { get { return Instance != null && Instance._open; } }

        /// <summary>
        /// This is bound once in Boot. Key.None, or no binding at all, makes Pressed always return
        /// false.
        /// </summary>
        internal static ConfigEntry<Key> PanelKey;
        /// <summary>
        /// Layout sizes are in GUI units before the UiScale zoom is applied in OnGUI.
        /// </summary>
        private const float ColW = 400f;
        private const float Gap = 22f;   // zwischen den Spalten — größer als innerhalb der Spalte

        private const float Pad = 24f;
        private const float RowH = 22f;
        private const float GroupHead = 30f;

        /// <summary>
        /// The config comes from the boot context, or from the plugin if the context has none. The
        /// key is bound only on the first call, and a second call returns once an instance already
        /// exists.
        /// </summary>
        [PmfBoot(100)]
        internal static void Boot(BootContext ctx)
        {
            ConfigFile cfg = ctx != null ? ctx.Config : null;
            if (cfg == null) cfg = Plugin.Instance != null ? Plugin.Instance.Config : null;
            // The null check keeps a repeated Boot from binding the same config entry a second
            // time.
            if (cfg != null && PanelKey == null)
            PanelKey = cfg.Bind("Teams", "PanelKey", Key.F7,
            "Taste für die Team-Übersicht am Flughafen und auf der Insel (nur Anzeige: " +
            "Teams, lebend/gesamt, King-of-the-Hill-Stand). None = aus. Eingestellt werden die " +
            "Teams am Terminal (Workshop › MEHRSPIELER).");
            if (Instance != null) return;
            GameObject host = ctx != null ? ctx.Host : null;
            // Without a host from the context, a new GameObject is created and kept across scene
            // loads, so the panel survives the switch between airport and island.
            if (host == null)
            {
                host = new GameObject("LorviNex_TeamPanel");
                DontDestroyOnLoad(host);
            }
            Instance = host.AddComponent<TeamPanel>();
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            // With the plugin disabled, the panel is forced closed and no refresh runs.
            if (Plugin.Enabled != null && !Plugin.Enabled.Value) { _open = false; return; }
            Keyboard kb = Keyboard.current;
            if (kb != null)
            {
                if (Pressed(kb))
                {
                    // Nur in einem Raum sinnvoll; außerhalb gibt es nichts zu teilen.
                    _open = !_open && PhotonNetwork.InRoom;
                    // Zero forces an immediate refresh on the next check below, so a freshly
                    // opened panel shows current data at once. Pressing the key while closed opens
                    // the panel only inside a room.
                    _next = 0f;
                    Plugin.Trace("[Forge/Teams] Team-Übersicht " + (_open ? "geöffnet" : "geschlossen") + ".");
                }
                else if (_open && kb.escapeKey.wasPressedThisFrame)
                    _open = false;
            }
            if (_open && !PhotonNetwork.InRoom) _open = false;  // Raum verlassen ⇒ zu
            // Throttling runs on unscaled time, so a timeScale of zero does not stop refreshes.
            // The 0.25 s step gives four refreshes per second.
            if (!_open || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;
            try
            {
                Refresh();
            }
            catch (Exception e)
            {
                // Only the member rows are cleared, so the panel shows no stale players. Mode,
                // phase and scores keep their last good values.
                _members.Clear();
                if (e.Message != _lastError)  // eine Meldung je Fehlerart, nie je Bildschirmaufbau
                {
                    _lastError = e.Message;
                    Plugin.Log.LogWarning("[Forge/Teams] Team-Übersicht: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns false when no usable key is bound, when an IMGUI text field has keyboard focus,
        /// or when the workshop or editor is open.
        /// </summary>
        private static bool Pressed(Keyboard kb)
        {
            ConfigEntry<Key> entry = PanelKey;
            if (entry == null || entry.Value == Key.None) return false;
            // Nicht beim Tippen im Suchfeld und nicht im Editor ⇒ derselbe Grundsatz wie die
            // Spielerliste über dem Flughafen.
            if (GUIUtility.keyboardControl != 0 || WorkshopPanel.IsOpen || EditorMode.Active)
                return false;
            // The Keyboard indexer can throw for a key the device does not have, and that case
            // counts as not pressed.
            try { return kb[entry.Value].wasPressedThisFrame; }
            catch { return false; }
        }

        /// <summary>
        /// Rebuilds the whole snapshot: the global team and session state first, then one Member
        /// per entry in PhotonNetwork.PlayerList, skipping null entries.
        /// </summary>
        private void Refresh()
        {
            _members.Clear();
            if (!PhotonNetwork.InRoom) return;
            // A null config is replaced by a default one, so Draw and Notes never read _cfg as
            // null.
            _cfg = TeamState.Config ?? new TeamConfig();
            RoomSnapshot room = SessionState.Room;
            _phase = room.Phase;
            _active = TeamRules.Active;
            _winner = TeamState.Winner;
            _why = TeamUi.Why;
            float[] koth = TeamState.Koth;
            _koth = koth != null ? (float[])koth.Clone() : Array.Empty<float>();
            _kothNeed = TeamUi.KothNeed(_cfg);
            _grace = TeamState.InGrace;
            // The grace end is the match start time plus the configured grace seconds. Notes
            // compares it against PhotonNetwork.Time.
            _graceEnd = StartCountdown.MatchT0(room) + _cfg.Grace;
            bool teams = _cfg.Mode == "teams";

            Dictionary<int, Character> chars = TeamUi.CharactersByActor();
            foreach (Player p in PhotonNetwork.PlayerList)
            {
                if (p == null) continue;
                PlayerSnapshot snap = SessionState.Of(p);
                Character c;
                chars.TryGetValue(p.ActorNumber, out c);
                // Outside teams mode every player stays in team 0. In teams mode the lookup by
                // Player runs first, then the lookup by UserId if the result is negative. A value
                // that stays negative ends up in the "No team" group.
                int team = 0;
                if (teams)
                {
                    team = TeamRules.TeamOf(p);
                    if (team < 0 && !string.IsNullOrEmpty(p.UserId)) team = TeamRules.TeamOf(p.UserId);
                }
                // A player without a nickname is shown as, for example, "#3". Load is -1 without a
                // snapshot, which StateText shows as loading, and Built can only be true once
                // room.Run is above 0.
                _members.Add(new Member
                {
                    Name = string.IsNullOrEmpty(p.NickName) ? "#" + p.ActorNumber : p.NickName,
                    Team = team,
                    Load = snap != null ? snap.Load : -1,
                    Built = snap != null && room.Run > 0 && snap.Built(room.Run),
                    Life = TeamUi.LifeOf(c),
                    Me = p.IsLocal,
                    Host = p.IsMasterClient,
                    Inactive = p.IsInactive
                });
            }
        }

        /// <summary>
        /// Draw uses only absolute rects, so the GUILayout pass is turned off.
        /// </summary>
        private void Awake() { useGUILayout = false; }

        /// <summary>Groß genug, um die TV- bzw. Steam-Deck-Entfernung aufzuholen.</summary>
        private void OnGUI()
        {
            // Only Repaint events draw, because the panel has no interactive controls.
            if (!_open || Event.current.type != EventType.Repaint) return;
            // Kraft des Editors und des Werkstatt-Panels (§2, §3): derselbe Bildschirm, derselbe Platz.
            if (EditorMode.Active || WorkshopPanel.IsOpen) return;
            using (Loc.UiNumbers())
            {
                Matrix4x4 prev = GUI.matrix;
                float zoom = TeamUi.UiScale;
                // Draw receives the screen size divided by zoom, so the layout in unscaled units
                // still spans the screen. For example, 1920 px wide at zoom 1.5 gives 1280. The
                // finally block restores the matrix even if drawing throws.
                GUI.matrix = Matrix4x4.Scale(new Vector3(zoom, zoom, 1f));
                try { Draw(Screen.width / zoom, Screen.height / zoom); }
                finally { GUI.matrix = prev; }
            }
        }

        private void Draw(float sw, float sh)
        {
            bool teams = _cfg.Mode == "teams";
            bool ffa = _cfg.Mode == "ffa";
            int teamCount = TeamUi.CountOf(_cfg);
            // Im Koth-Lauf steht der Stand neben dem Team: welcher Gipfel gehört, ist sonst nur eine
            // hochgezogene Augenbraue, und das Spiel zeigt es nirgends als Zahl.
            bool koth = teams && TeamUi.UsesKoth(_cfg.Win) && _koth.Length > 0 && _phase != SessionPhase.Lobby;

            // Die Gruppen, die gezeigt werden: bei Teams alle der Reihe nach, auch die, die
            // (noch) niemand bekommen hat — sie sind da, und man muss sie zählen können.
            var groups = new List<KeyValuePair<int, List<Member>>>();
            if (teams)
            {
                // Teams mode adds one group per team index, including empty ones. Members whose
                // team is negative or not below teamCount go to group -1, which is appended only
                // if it has members. Every other mode uses a single group -2 holding everyone.
                for (int i = 0; i < teamCount; i++)
                    groups.Add(new KeyValuePair<int, List<Member>>(i, new List<Member>()));
                var unassigned = new List<Member>();
                foreach (Member m in _members)
                {
                    if (m.Team >= 0 && m.Team < teamCount) groups[m.Team].Value.Add(m);
                    else unassigned.Add(m);
                }
                if (unassigned.Count > 0) groups.Add(new KeyValuePair<int, List<Member>>(-1, unassigned));
            }
            else groups.Add(new KeyValuePair<int, List<Member>>(-2, new List<Member>(_members)));

            // Zwei Spalten, sobald es mehr als vier Gruppen gibt: 22 Mitspieler in einer Spalte
            // würden den Bildschirm hinunterlaufen und wären von drüben nicht mehr lesbar.
            int cols = groups.Count > 4 ? 2 : 1;
            float[] colH = new float[cols];
            // Der Ort merkt sich, damit Zeichnen und Messen dieselbe Aufteilung benutzen.
            var place = new List<KeyValuePair<int, float>>();
            foreach (KeyValuePair<int, List<Member>> g in groups)
            {
                // Groups are placed greedily: a group goes to the right column only when it is
                // strictly shorter, so ties go left. Each group takes 30 for the header, plus 10
                // for the KOTH bar, plus max(1, count) × 22 for rows, plus 14. For example, three
                // members without KOTH take 110.
                int col = cols == 2 && colH[1] < colH[0] ? 1 : 0;   // in die kürzere Spalte
                place.Add(new KeyValuePair<int, float>(col, colH[col]));
                colH[col] += GroupHead + (koth && g.Key >= 0 ? 10f : 0f)
                    + Mathf.Max(1, g.Value.Count) * RowH + 14f;
            }
            float extra = 0f;
            // The box height follows the tallest column.
            foreach (float h in colH) extra = Mathf.Max(extra, h);

            var notes = Notes(ffa);
            // One column gives 400 + 48 = 448 wide, and two columns give 800 + 22 + 48 = 870.
            float w = cols * ColW + (cols - 1) * Gap + 2f * Pad;
            // The height is padding, the title, one Pad per note, the tallest column and 40 for
            // the footer. For example, one note and a 110 column give 48 + 28 + 24 + 110 + 40 =
            // 250.
            float height = Pad * 2f + 28f + notes.Count * Pad + extra + 40f;
            // The box is centred horizontally, with its top at 12% of the screen height. It moves
            // up if the bottom would come within 20 of the edge, but its top never goes above 20.
            Rect box = new Rect(Mathf.Round((sw - w) * 0.5f),
                Mathf.Round(Mathf.Max(20f, Mathf.Min(sh * 0.12f, sh - height - 20f))), w, height);
            // Schatten, dann die Fläche in der Editor-Farbe.
            TeamUi.Fill(new Rect(box.x - 1f, box.y - 1f, box.width + 2f, box.height + 2f),
                new Color(0f, 0f, 0f, 0.35f), 15f);
            TeamUi.Fill(box, new Color(EditorUi.Pal.Bg.r, EditorUi.Pal.Bg.g, EditorUi.Pal.Bg.b, 0.94f), 14f);

            float x = box.x + Pad, y = box.y + 16f, cw = w - 2f * Pad;

            TeamUi.Text(new Rect(x, y, cw, GroupHead),
                Loc.Tr("TEAMS", "TEAMS"), TeamUi.Style(24, TextAnchor.MiddleLeft, true), EditorUi.Pal.Text);
            // teamCount, nicht _cfg.Count: der Unterschied ist der Wert, den wir runtergeklemmt
            // haben.
            string mode = (teams ? Loc.Tr("Teams (" + teamCount + ")", "Teams (" + teamCount + ")") : TeamUi.ModeLabel(_cfg.Mode))
                + (TeamUi.UsesFriendlyFire(_cfg.Mode) ? " · " + Loc.Tr("Friendly Fire ", "Friendly fire ") + TeamUi.OnOff(_cfg.FriendlyFire) : "")
                + " · " + TeamUi.PhaseLabel(_phase);
            TeamUi.Text(new Rect(x, y + GroupHead + 2f, cw, 20f), mode,
                TeamUi.Style(13, TextAnchor.MiddleLeft), EditorUi.Pal.Muted);
            // Skips past the title and the mode line below it, which is drawn 32 below the title's
            // top.
            y += GroupHead + 30f;

            // Die Hinweise, jeder in einer eigenen Zeile.
            foreach (var note in notes)
            {
                TeamUi.Text(new Rect(x, y, cw, RowH), note.Key,
                    TeamUi.Style(14, TextAnchor.MiddleLeft, false, true), note.Value);
                // Each note line steps by Pad (24) while being drawn RowH (22) high, which matches
                // the notes.Count × Pad reserved in the height.
                y += Pad;
            }
            TeamUi.Fill(new Rect(x, y + 2f, cw, 1f),
                new Color(EditorUi.Pal.LineSoft.r, EditorUi.Pal.LineSoft.g, EditorUi.Pal.LineSoft.b, 0.8f));
            y += 12f;

            // Groups are drawn at the column and offset recorded in place, so the drawing matches
            // the measured heights.
            for (int i = 0; i < groups.Count; i++)
            {
                var spot = place[i];
                int col = spot.Key;
                float top = spot.Value;
                DrawGroup(x + col * (ColW + Gap), y + top, ColW,
                    groups[i].Key, groups[i].Value, ffa, koth);
            }

            // Falls back to the text "F7" for the footer when no key entry is bound.
            string key = PanelKey != null ? PanelKey.Value.ToString() : "F7";
            TeamUi.Text(new Rect(x, box.yMax - 32f, cw, 20f),
                Loc.Tr(key + " schließt · nur Anzeige – eingestellt wird am Terminal › MEHRSPIELER",
                       key + " closes · view only – set up at the terminal › MULTIPLAYER"),
                TeamUi.Style(12, TextAnchor.MiddleRight), EditorUi.Pal.Faint);
        }

        /// <summary>Der Fazit-, Grace- und Geltungshinweis, von Draw geholt.</summary>
        private List<KeyValuePair<string, Color>> Notes(bool ffa)
        {
            // The winner line takes precedence over the grace countdown. The note about team rules
            // being inactive is added independently of both.
            var notes = new List<KeyValuePair<string, Color>>();
            bool teams = _cfg.Mode == "teams";

            // Das Fazit. Ziel erreicht oder die Uhr ausgelaufen — die aktuelle Lage der
            // Lebendigen liegt hier nicht bei.
            if (_winner >= 0)
            {
                string how = TeamUi.WhyLabel(_why, ffa);
                // Outside teams and ffa, whom stays empty, which gives the generic "round is
                // decided" line.
                string whom = teams || ffa ? TeamUi.TeamName(_winner) : "";
                string line = whom.Length == 0 ? Loc.Tr("Die Runde ist entschieden.", "The round is decided.")
                    : how.Length > 0 ? Loc.Tr("Sieger: " + whom + " (" + how + ")", "Winner: " + whom + " (" + how + ")")
                    : Loc.Tr("Sieger: " + whom, "Winner: " + whom);
                notes.Add(new KeyValuePair<string, Color>(line, teams ? TeamUi.TeamColor(_winner) : EditorUi.Pal.Accent));
            }
            else if (_grace)
            {
                // Remaining grace is measured on the shared Photon clock, and no line appears once
                // it reaches zero, even while _grace is still true.
                double left = _graceEnd - PhotonNetwork.Time;
                if (left > 0)
                notes.Add(new KeyValuePair<string, Color>(
                    Loc.Tr("Schonzeit noch " + TeamUi.Clock((float)left) + " – kein Schaden zwischen Gegnern",
                           "Grace period " + TeamUi.Clock((float)left) + " – no damage between opponents"),
                    EditorUi.Pal.Accent));
            }

            // Coop is left out of this note.
            if (!_active && _cfg.Mode != "coop")
                notes.Add(new KeyValuePair<string, Color>(
                    Loc.Tr("Die Teamregeln greifen gerade nicht (z. B. in einem Ranked-Lauf).",
                           "Team rules aren’t active right now (e.g. in a ranked run)."),
                    EditorUi.Pal.Muted));
            return notes;
        }

        /// <summary>
        /// A team of 0 or above is a real team, -1 is the group without a team, and -2 is the whole
        /// room, labelled by whether the mode is ffa.
        /// </summary>
        private void DrawGroup(float x, float y, float w, int team, List<Member> members,
            bool ffa, bool koth)
        {
            Color tint = team >= 0 ? TeamUi.TeamColor(team) : EditorUi.Pal.Muted;
            TeamUi.Fill(new Rect(x, y + 5f, 4f, 20f), tint, 2f);
            string title = team >= 0 ? TeamUi.TeamName(team) : team == -1 ? Loc.Tr("Ohne Team", "No team") : ffa ? Loc.Tr("Jeder für sich", "Everyone for themselves") : Loc.Tr("Alle zusammen", "Everyone together");
            TeamUi.Text(new Rect(x + 12f, y, w - 170f, GroupHead), title,
                TeamUi.Style(17, TextAnchor.MiddleLeft, false, true), EditorUi.Pal.Text);

            // Disconnected members count toward neither number, and unconscious members count as
            // alive. For example, four members with one disconnected, one dead and one down give
            // "2/3 alive".
            int alive = 0, total = 0;
            foreach (Member m in members)
            {
                if (m.Inactive) continue;  // der Getrennte ist weder Sieger noch Verlust
                total++;
                if (m.Life == TeamUi.Life.Alive || m.Life == TeamUi.Life.Down) alive++;
            }

            // Am Flughafen gibt es noch nichts Lebendiges zu zählen, also nur die Spielerzahl.
            string count = _phase == SessionPhase.Lobby ? TmPlayers(total)
                : Loc.Tr(alive + "/" + total + " leben", alive + "/" + total + " alive");
            if (koth && team >= 0 && team < _koth.Length)
            {
                // The score is rounded down and the target rounded. For example, 37.8 with a
                // target of 60 shows "37/60 s", and without a target it shows "37 s".
                string score = _kothNeed > 0f ? Mathf.FloorToInt(_koth[team]) + "/" + Mathf.RoundToInt(_kothNeed) + " s" : Mathf.FloorToInt(_koth[team]) + " s";
                count = Loc.Tr("Gipfel ", "Summit ") + score + " · " + count;
            }
            TeamUi.Text(new Rect(x + w - 220f, y, 220f, GroupHead), count,
                TeamUi.Style(13, TextAnchor.MiddleRight), EditorUi.Pal.Muted);
            y += GroupHead;

            // Der Koth-Stand als Balken unter der Zeile: die Zahl allein erzählt, wer *vorne* liegt —
            // wie viel dem Ziel fehlt, ist sie nicht.
            if (koth && team >= 0)
            {
                Rect bar = new Rect(x + 12f, y, w - 12f, 5f);
                float v = team < _koth.Length ? _koth[team] : 0f;
                float top = 1f;
                foreach (float t in _koth) top = Mathf.Max(top, t);
                // The fill is relative to the target, or without one to the leading team's score
                // (at least 1). For example, with no target and scores of 20 and 40, the team at
                // 20 gets half a bar. A non-zero fill is at least 5 wide.
                float fill = Mathf.Clamp01(v / (_kothNeed > 0f ? _kothNeed : top));
                TeamUi.Fill(bar, new Color(1f, 1f, 1f, 0.10f), 2.5f);
                if (fill > 0f)
                TeamUi.Fill(new Rect(bar.x, bar.y, Mathf.Max(5f, bar.width * fill), bar.height), tint, 2.5f);
                // These 10 units match the 10f that Draw reserves per team when KOTH is shown.
                y += 10f;
            }

            // An empty group fills the one row that Draw reserved via max(1, count) with "nobody".
            if (members.Count == 0)
            {
                TeamUi.Text(new Rect(x + 12f, y, w - 12f, RowH),
                    Loc.Tr("niemand", "nobody"), TeamUi.Style(13, TextAnchor.MiddleLeft), EditorUi.Pal.Faint);
                return;
            }
            foreach (Member m in members)
            {
                Color dot = StateColor(m);
                TeamUi.Fill(new Rect(x + 14f, y + 7f, 8f, 8f), dot, 4f);
                string who = m.Name + (m.Me ? Loc.Tr("  (du)", "  (you)") : "") + (m.Host ? Loc.Tr("  · Gastgeber", "  · host") : "");
                TeamUi.Text(new Rect(x + GroupHead, y, w - 170f, RowH), who,
                    TeamUi.Style(14, TextAnchor.MiddleLeft, false, m.Me),
                    m.Inactive ? EditorUi.Pal.Faint : EditorUi.Pal.Text);
                TeamUi.Text(new Rect(x + w - 150f, y, 150f, RowH), StateText(m),
                    TeamUi.Style(13, TextAnchor.MiddleRight), dot);
                y += RowH;
            }
        }

        /// <summary>
        /// Uses the singular form only for exactly one player.
        /// </summary>
        private static string TmPlayers(int n)
        {
            if (n == 1) return Loc.Tr("1 Spieler", "1 player");
            return Loc.Tr(n + " Spieler", n + " players");
        }

        /// <summary>
        /// Checks are ordered: disconnected, then the airport lobby, then build progress while
        /// loading for players without a character yet, and only then the life state.
        /// </summary>
        private string StateText(Member m)
        {
            if (m.Inactive) return Loc.Tr("getrennt", "disconnected");
            if (_phase == SessionPhase.Lobby) return Loc.Tr("am Flughafen", "at the airport");
            if (_phase == SessionPhase.Loading && m.Life == TeamUi.Life.Missing)
            {
                if (!m.Built)
                {
                    if (m.Load < 0) return Loc.Tr("lädt …", "loading …");
                    return Loc.Tr("baut " + m.Load + " %", "building " + m.Load + " %");
                }
                return Loc.Tr("fertig gebaut", "built");
            }
            switch (m.Life)
            {
                case TeamUi.Life.Alive: return Loc.Tr("lebt", "alive");
                case TeamUi.Life.Down: return Loc.Tr("bewusstlos", "unconscious");
                case TeamUi.Life.Dead: return Loc.Tr("tot", "dead");
                default: return Loc.Tr("noch nicht da", "not here yet");
            }
        }

        /// <summary>
        /// Follows the same order as StateText, except that the loading case has no colour of its
        /// own, so a missing character stays faint.
        /// </summary>
        private Color StateColor(Member m)
        {
            if (m.Inactive) return EditorUi.Pal.Faint;
            if (_phase == SessionPhase.Lobby) return EditorUi.Pal.Muted;
            switch (m.Life)
            {
                case TeamUi.Life.Alive: return EditorUi.Pal.Green;
                case TeamUi.Life.Down: return EditorUi.Pal.Accent;
                case TeamUi.Life.Dead: return EditorUi.Pal.Red;
                default: return EditorUi.Pal.Faint;
            }
        }

        /// <summary>
        /// One cached row per player. Load of -1 means no session snapshot, and Team below 0 means
        /// no team was found.
        /// </summary>
        private struct Member
        {
            internal string Name;
            internal int Team;
            internal int Load;
            internal TeamUi.Life Life;
            internal bool Me, Host, Inactive, Built;
        }
    }
}
