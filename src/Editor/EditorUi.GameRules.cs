/*
 * Draws the editor's game-rule sections (round, teams, host permissions) and the shortcut help
 * overlay with Unity's immediate-mode GUI. The section methods read the current map and resolved
 * game spec, draw controls, and queue any change through GmEdit, GmTeamsEnsure or Later instead of
 * changing data in the middle of a draw pass. The help overlay keeps its query, scroll position
 * and frame counters in fields across calls. It draws its header with fixed rects, but draws its
 * searchable body only in frames that began with a Layout event. A split point chosen from
 * estimated group heights decides which help groups go in the left and right columns.
 */
namespace LorviNex.Editor
{
    using System.Collections.Generic;
    using System.Linq;
    using LorviNex.Format;
    using LorviNex.Teams;
    using UnityEngine;
    using IconId = LorviNex.Editor.EditorUi.IconId;

    internal sealed partial class EditorUi : MonoBehaviour
    {
        // ---- Runde ---------------------------------------------------------------------------

        private void GmRound(PeakMap map, GameSpec g)
        {
            // The summary text is built only during repaint events; every other event passes null
            // to BeginSection.
            string summary = IsRepaint ? (g.TimeLimit > 0f ? TeamUi.Duration(g.TimeLimit) : Loc.Tr("ohne Zeitlimit", "no time limit")) : null;
            if (!BeginSection("gm.round", Loc.Tr("Runde", "Round"), summary, true, IconId.Settings))
                return;
            if (g.Engine == "rounds")
            {
                // The rounds engine edits seconds from 0 to 600. The stored value is clamped first
                // so an out-of-range limit cannot put the slider outside its range.
                float secs = Slider(Loc.Tr("Rundenzeit", "Round time"), Mathf.Clamp(g.TimeLimit, 0f, 600f), 0f, 600f, "s");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Kampfzeit jeder Runde nach der Vorbereitung. 0 = ohne Uhr (nur Ausscheiden bzw. Ziel entscheidet).",
                    "Fight time of each round after the preparation. 0 = no clock (only elimination or the objective decides)."));
                // The 2-second threshold ignores slider jitter, and the stored value snaps to 5
                // seconds. For example, going from 30 to a slider value of 47.3 stores
                // Round(9.46)*5 = 45.
                if (Mathf.Abs(secs - g.TimeLimit) > 2f)
                {
                    float v = Mathf.Round(secs / 5f) * 5f;
                    GmEdit(s => s.TimeLimit = v);
                }
            }
            else
            {
                // Other engines edit whole minutes from 0 to 60, but TimeLimit itself stays in
                // seconds.
                float minutes = Mathf.Clamp(g.TimeLimit / 60f, 0f, 60f);
                float v = Slider(Loc.Tr("Zeitlimit", "Time limit"), minutes, 0f, 60f, "min");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Minuten ab „LOS!“. 0 = kein Zeitlimit.", "Minutes from “GO!”. 0 = no time limit."));
                // A move of more than 0.2 minutes counts as an edit, and the value is rounded to
                // whole minutes. For example, 7.6 becomes 8 and stores 480 seconds.
                if (Mathf.Abs(v - minutes) > 0.2f)
                {
                    float secs = Mathf.Round(v) * 60f;
                    GmEdit(s => s.TimeLimit = secs);
                }
            }

            // The time-out winner is offered only when a limit exists. The effective time win
            // marks the current choice, so a default that was never set still shows as selected.
            if (g.TimeLimit > 0f)
            {
                var wins = GameModes.TimeWins(g);
                string current = g.EffectiveTimeWin;
                WoChoiceRow(Loc.Tr("Bei Zeitablauf", "On time-out"), wins, GmTimeWinName, w => w == current,
                    w => { if (w != current) GmEdit(s => s.TimeWin = w); },
                    w => GmTimeWinHint(w, g), Loc.Tr("Wer gewinnt, wenn das Zeitlimit abläuft.", "Who wins when the time limit runs out."));
            }

            TeamsSpec teams = map.Teams;
            // With no team block yet, friendly fire shows as on for the coop lineup and off
            // otherwise. This is the same default GmTeamsEnsure gives a newly created block.
            bool ffAble = g.Lineup == "coop", ffOn = teams != null ? teams.FriendlyFire : ffAble;
            // Free-for-all lineups and modes with the pushOnly flag get no friendly-fire toggle.
            if (g.Lineup != "ffa" && !g.Has("pushOnly"))
            {
                bool ff = Toggle(ffAble ? Loc.Tr("Friendly Fire: Spieler können sich verletzen", "Friendly fire: players can hurt each other")
                                        : Loc.Tr("Friendly Fire: Teamkameraden können sich verletzen", "Friendly fire: teammates can hurt each other"),
                    ffOn, Loc.Tr("Startwert für den Host. Aus: kein echter Schaden unter Teamkameraden (Waffen, Explosionen, Gift, Verletzungen); Stöße und Helfen bleiben.",
                        "Starting value for the host. Off: no real damage between teammates (weapons, explosions, poison, injuries); shoves and helping stay."));
                // The edit goes through GmTeamsEnsure, so the first toggle also creates the team
                // block if the map has none.
                if (ff != ffOn)
                    GmTeamsEnsure(s => s.FriendlyFire = ff);
            }

            // Grace time is offered only for team play outside the rounds engine. A missing team
            // block reads as 0 seconds.
            if (g.IsTeamPlay && g.Engine != "rounds")
            {
                float grace = Mathf.Clamp(teams != null ? teams.Grace : 0f, 0f, 300f);
                float v = Slider(Loc.Tr("Schonzeit", "Grace period"), grace, 0f, 300f, "s");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Sekunden nach „LOS!“ ohne Schaden zwischen Gegnern (Startwert für den Host).",
                    "Seconds after “GO!” without damage between opponents (starting value for the host)."));
                // Changes of more than half a second are stored, rounded to whole seconds.
                if (Mathf.Abs(v - grace) > 0.5f)
                {
                    float secs = Mathf.Round(v);
                    GmTeamsEnsure(s => s.Grace = secs);
                }
            }

            // Per-team rules need an existing block, so they stay hidden until GmTeamsEnsure or
            // the Teams section creates one.
            if (teams != null && g.IsTeamPlay)
                WoTeamRules(teams, g.Lineup);
            EndSection();
        }

        // Ändert den Teamblock – legt ihn an, wenn die Karte noch keinen hat.
        private void GmTeamsEnsure(System.Action<TeamsSpec> edit)
        {
            // The edit is deferred and reads EditorSession.Map when it runs, not the map that was
            // drawn. If no map is open, it does nothing.
            Later(() =>
            {
                PeakMap m = EditorSession.Map;
                if (m == null) return;
                bool fresh = m.Teams == null;
                if (fresh)
                {
                    // A new block takes its friendly-fire default from the spec resolved against
                    // the map at that moment.
                    GameSpec eff = GameSpec.Resolve(m, out _);
                    m.Teams = new TeamsSpec { FriendlyFire = eff.Lineup == "coop" };
                }
                // The team list is fitted before the caller's edit runs, so the edit works on a
                // list that TeamsFitList has already adjusted.
                TeamsFitList(m.Teams);
                edit(m.Teams);
                // Spawns are synced only when this call created the block.
                if (fresh) EditorSession.SyncSpawns();
                Change(false);
            });
        }

        // Die Zeitwertungen.
        internal static string GmTimeWinName(string w) => w switch
        {
            "koth" => Loc.Tr("Meiste Haltezeit", "Most hold time"),
            "score" => Loc.Tr("Meiste Punkte", "Most points"),
            "draw" => Loc.Tr("Niemand", "Nobody"),
            "progress" => Loc.Tr("Weitester Fortschritt", "Furthest progress"),
            "defenders" => Loc.Tr("Verteidiger", "Defenders"),
            _ => Loc.Tr("Überlebende", "Survivors"),
        };

        /// <summary>
        /// Any key without its own case, the survivors choice included, gets a hint that depends on
        /// team play: in teams, most living players wins; otherwise, anyone still alive wins.
        /// </summary>
        private static string GmTimeWinHint(string w, GameSpec g) => w switch
        {
            "koth" => Loc.Tr("Die Seite mit der längsten Haltezeit gewinnt; Gleichstand = niemand.", "The side with the longest hold time wins; a tie = nobody."),
            "score" => Loc.Tr("Die Seite mit den meisten Punkten gewinnt; Gleichstand = niemand.", "The side with the most points wins; a tie = nobody."),
            "draw" => Loc.Tr("Niemand gewinnt – alle sehen „verloren“.", "Nobody wins – everyone sees “lost”."),
            "progress" => Loc.Tr("Wer am weitesten gekommen ist (im Ziel, sonst höchster Checkpoint), gewinnt.", "Whoever got furthest (finished, else highest checkpoint) wins."),
            "defenders" => Loc.Tr("Läuft die Zeit ab, haben die Verteidiger gehalten.", "When time runs out, the defenders held."),
            _ => g.IsTeamPlay
                ? Loc.Tr("Die Seite mit den meisten Lebenden gewinnt; Gleichstand = niemand.", "The side with the most players alive wins; a tie = nobody.")
                : Loc.Tr("Wer noch lebt, hat durchgehalten und gewinnt.", "Whoever is still alive held out and wins."),
        };

        // ---- Teams -----------------------------------------------------------------------------

        private void GmTeams(PeakMap map, GameSpec g)
        {
            TeamsSpec teams = map.Teams;
            int count = TeamCount(teams);
            // The header shows an empty summary until a team block exists, and the team count
            // after that.
            if (!BeginSection("gm.teams", Loc.Tr("Teams", "Teams"), teams == null ? "" : GuiText.Int(count), true, IconId.Person)) return;

            if (teams == null)
            {
                Muted(Loc.Tr("Noch kein Teamblock.", "No teams block yet."));
                if (Button(Loc.Tr("Teams einrichten", "Set up teams"), Btn.Primary, IconId.Plus, null, 28f))
                    GmEdit(s => s.Lineup = "teams");
                EndSection();
                return;
            }

            // Die festen Formationen brauchen genau zwei Teams.
            string engine = g.Engine;
            // Bomb and hostage modes, and the roles and assault engines, need exactly two teams.
            // While the count differs, each draw queues a reset to two teams.
            bool fixedForm = g.Mode == "bomb" || g.Mode == "hostage";
            if ((engine == "roles" || engine == "assault") || fixedForm)
            {
                if (count != 2) Later(() => WoTeamsSetCount(2));
                Muted(fixedForm
                    ? Loc.Tr("Genau 2 Teams. Die Spawns von Team 1 sind der Angriff, die von Team 2 die Verteidigung – beim Seitenwechsel tauschen die Teams die Spawns.",
                        "Exactly 2 teams. Team 1's spawns are the attack, team 2's the defense – on a side swap the teams trade spawns.")
                    : engine == "assault"
                        ? Loc.Tr("Genau 2 Teams: Team 1 greift an, Team 2 verteidigt.", "Exactly 2 teams: team 1 attacks, team 2 defends.")
                        : Loc.Tr("Genau 2 Teams: Team 2 ist die besondere Rolle (beim Abflug zufällig verteilt).",
                            "Exactly 2 teams: team 2 is the special role (assigned at random at departure)."));
            }
            else
            {
                // The count row queues a change only when a different number is picked, and the
                // change runs later through WoTeamsSetCount.
                WoChoiceRow(Loc.Tr("Anzahl", "Teams"), WoTeamCounts, n => n.ToString(), n => n == count,
                    n => { if (n != count) Later(() => WoTeamsSetCount(n)); },
                    null, Loc.Tr("Wie viele Teams (2–8). Weniger Teams entfernt die hinteren samt Namen und Spawns – Strg+Z holt sie zurück.",
                        "How many teams (2–8). Fewer teams removes the last ones with their names and spawns – Ctrl+Z brings them back."));
            }

            // The selection is clamped only for this draw. _woTeamSel itself keeps its stored
            // value, so it can point past a shortened list.
            int sel = Mathf.Clamp(_woTeamSel, 0, count - 1);
            for (int i = 0; i < count; i++)
                WoTeamRow(teams, i, i == sel);

            // Splitting spawns in order is offered only when the map has spawn points.
            int points = map.Spawns?.Points?.Count ?? 0;
            if (points > 0 && Button(Loc.Tr("Spawns der Reihe nach aufteilen", "Split spawns in order"), false, IconId.Person, null, 28f))
                WoTeamsEdit(s => TeamSpawnsSplit(s, points));
            WoTeamEditor(map, teams, sel);

            // Issues and the bad-spawn count are worked out only during Layout and cached in
            // fields. This way Layout and Repaint draw the same number of callouts and buttons,
            // which immediate-mode GUI needs.
            if (Event.current.type == EventType.Layout)
            {
                _woTeamIssues = TeamIssues(map, teams, Loc.Tr);
                // Passing false here only yields the count used to show the button. The button's
                // deferred action passes true against the live map.
                _woTeamBadSpawns = TeamSpawnsPrune(map, false);
            }
            foreach ((bool error, string text) in _woTeamIssues)
                Callout(text, error ? CalloutKind.Error : CalloutKind.Warning);
            if (_woTeamBadSpawns > 0 && Button(Loc.Tr("Ungültige Team-Spawns entfernen", "Remove invalid team spawns"), false, IconId.Trash,
                    Loc.Tr("Entfernt Verweise auf Spawnpunkte, die es nicht mehr gibt, und Spawns, die mehreren Teams gehören (das erste Team behält sie).",
                        "Removes references to spawn points that no longer exist and spawns claimed by several teams (the first team keeps them)."), 28f))
                Later(() =>
                {
                    int n = TeamSpawnsPrune(EditorSession.Map, true);
                    // When nothing was removed, no change is recorded and no message is shown.
                    if (n == 0) return;
                    Change(false);
                    EditorSession.Say(Loc.Tr($"{n} ungültige Team-Spawns entfernt.", $"Removed {n} invalid team spawns."), 3f);
                });
            EndSection();
        }

        // ---- darf der Host ändern -------------------------------------------------------------

        private void GmHostMay(GameSpec g)
        {
            // The permission list comes from GmRuleKeysFor, so only rules the current mode uses
            // can be granted. The summary counts the rules that are granted.
            var keys = GmRuleKeysFor(g);
            string summary = null;
            if (IsRepaint)
            {
                int n = keys.Count(g.HostMayChange);
                summary = n == 0 ? Loc.Tr("nichts", "nothing") : GuiText.Int(n);
            }
            if (!BeginSection("gm.host", Loc.Tr("Host darf ändern", "Host may change"), summary, false, IconId.Person)) return;
            Hint(Loc.Tr("Alles hier Eingestellte gilt verbindlich. Was du anhakst, darf der Host in der Lobby vor der Runde ändern. " +
                "Friendly Fire, Schonzeit und Zuteilung darf er immer.", "Everything set here is binding. Whatever you tick, the host may change in the lobby before the round. " +
                "Friendly fire, grace period and assignment are always up to the host."));
            foreach (string rule in keys)
            {
                bool on = g.HostMayChange(rule);
                bool want = Toggle(GmRuleName(rule), on);
                if (want != on)
                    GmEdit(s =>
                    {
                        // A null HostMay list starts empty. Adding checks for duplicates, and
                        // removing a rule that is not in the list changes nothing; the list is
                        // then written back.
                        List<string> list = s.HostMay ?? new List<string>();
                        if (want) { if (!list.Contains(rule)) list.Add(rule); }
                        else list.Remove(rule);
                        s.HostMay = list;
                    });
            }
            EndSection();
        }

        // Nur die Regeln, die dieser Modus hat – eine nie ausgewertete wäre ein stummes Versprechen.
        private static List<string> GmRuleKeysFor(GameSpec g)
        {
            // timeLimit is always offered, and timeWin only when a limit is set, the same
            // condition GmRound uses for its time-out row. An engine with no case here gets only
            // these two keys.
            var keys = new List<string> { "timeLimit" };
            if (g.TimeLimit > 0f) keys.Add("timeWin");
            switch (g.Engine)
            {
                case "koth":
                    keys.AddRange(new[] { "koth.hold", "koth.contested", "koth.decay" });
                    if (g.Mode != "summitflag") keys.Add("koth.rotate");
                    break;
                case "combat":
                    keys.Add("combat.lives");
                    // Points to win applies only with unlimited lives, and respawn delay unless
                    // there is exactly one life. For example, royale with one life and limited
                    // lives adds lives, royale.wait, royale.shrink and mutators.
                    if (g.Combat.Unlimited) keys.Add("combat.scoreLimit");
                    if (g.Combat.Lives != 1) keys.Add("combat.respawnDelay");
                    if (g.Mode == "royale") keys.AddRange(new[] { "royale.wait", "royale.shrink" });
                    keys.Add("mutators");
                    break;
                case "domination":
                    keys.AddRange(new[] { "zones.captureTime", "combat.scoreLimit", "combat.respawnDelay" });
                    break;
                case "assault":
                    keys.AddRange(new[] { "zones.captureTime", "zones.bonusTime", "combat.respawnDelay" });
                    break;
                case "race":
                    keys.AddRange(new[] { "race.win", "race.qualify", "race.onFall" });
                    break;
                case "roles":
                    keys.AddRange(new[] { "roles.ratio", "roles.delay", "combat.respawnDelay" });
                    if (g.Mode == "prophunt")
                        keys.AddRange(new[] { "disguise.taunt", "disguise.tauntEvery" });
                    break;
                case "objects":
                    // Hot potato and rescue get no score limit, only ctf and treasure get a return
                    // time, and hot potato gets no respawn delay.
                    if (g.Mode != "hotpotato" && g.Mode != "rescue")
                        keys.Add("combat.scoreLimit");
                    if (g.Mode == "ctf" || g.Mode == "treasure")
                        keys.Add("objects.returnTime");
                    if (g.Mode != "hotpotato") keys.Add("combat.respawnDelay");
                    keys.Add("mutators");
                    break;
                case "objective":
                    // The defend mode sets the object's hit points; every other objective mode
                    // sets its speed.
                    keys.Add(g.Mode == "defend" ? "objective.hp" : "objective.speed");
                    keys.Add("combat.respawnDelay");
                    break;
                case "rounds":
                    keys.Add("rounds.toWin");
                    if (g.Mode != "duel") keys.Add("rounds.swapAfter");
                    keys.Add("rounds.prep");
                    if (g.HasMoney) keys.Add("money.start");
                    if (g.Mode == "bomb") keys.Add("bomb.fuse");
                    keys.Add("mutators");
                    break;
            }
            return keys;
        }
        /// <summary>
        /// A key without a case here is shown as its raw key text.
        /// </summary>
        internal static string GmRuleName(string key) => key switch
        {
            "mode" => Loc.Tr("Modus", "Mode"),
            "lineup" => Loc.Tr("Aufstellung", "Line-up"),
            "timeLimit" => Loc.Tr("Zeitlimit", "Time limit"),
            "timeWin" => Loc.Tr("Bei Zeitablauf", "On time-out"),
            "koth.hold" => Loc.Tr("Haltezeit", "Hold time"),
            "koth.contested" => Loc.Tr("Umkämpft", "Contested"),
            "koth.decay" => Loc.Tr("Abbau", "Decay"),
            "koth.rotate" => Loc.Tr("Wandernder Hügel", "Moving hill"),
            "combat.lives" => Loc.Tr("Leben", "Lives"),
            "combat.scoreLimit" => Loc.Tr("Punkte zum Sieg", "Points to win"),
            "combat.respawnDelay" => Loc.Tr("Wiedereinstieg", "Respawn delay"),
            "mutators" => Loc.Tr("Mutatoren", "Mutators"),
            "zones.captureTime" => Loc.Tr("Eroberungszeit", "Capture time"),
            "zones.bonusTime" => Loc.Tr("Zeit je Zone", "Time per zone"),
            "race.win" => Loc.Tr("Sieg im Rennen", "Race victory"),
            "race.qualify" => Loc.Tr("Plätze weiter", "Qualifying places"),
            "race.onFall" => Loc.Tr("Sturz", "Fall"),
            "roles.ratio" => Loc.Tr("Anteil besondere Rolle", "Special role share"),
            "roles.delay" => Loc.Tr("Vorsprung", "Head start"),
            "disguise.taunt" => Loc.Tr("Hupe", "Horn"),
            "disguise.tauntEvery" => Loc.Tr("Hupe alle", "Horn every"),
            "combat.voidY" => Loc.Tr("Fallgrenze", "Void height"),
            "objects.returnTime" => Loc.Tr("Liegt bis Heimkehr", "Returns after"),
            "royale.wait" => Loc.Tr("Warten je Phase", "Wait per phase"),
            "royale.shrink" => Loc.Tr("Schrumpfen je Phase", "Shrink per phase"),
            "rounds.toWin" => Loc.Tr("Rundensiege zum Match", "Round wins for the match"),
            "rounds.swapAfter" => Loc.Tr("Seitenwechsel nach", "Swap sides after"),
            "rounds.prep" => Loc.Tr("Vorbereitung", "Preparation"),
            "money.start" => Loc.Tr("Startgeld", "Start money"),
            "bomb.fuse" => Loc.Tr("Zündschnur", "Fuse"),
            "objective.hp" => Loc.Tr("Lebenspunkte des Objekts", "Objective hit points"),
            "objective.speed" => Loc.Tr("Tempo des Wagens", "Cart speed"),
            _ => key,
        };

        // ---- Hilfe -----------------------------------------------------------------------------

        private void DrawHelp(Rect card)
        {
            HpStyles();
            // _w is changed for the search and body areas, and is restored to this value when the
            // body has been drawn.
            float save = _w;
            Rect inner = new Rect(card.x + HpCapH, card.y + OlIndent, card.width - 40f, card.height - 26f);
            // If more than one frame has passed since the last draw, the overlay was closed in
            // between. A leftover query is then cleared and the scroll reset, which gives the
            // behaviour described just below.
            int frame = Time.frameCount;
            // Frisch geöffnet beginnt die Suche leer.
            if (frame > _hpSeenFrame + 1 && _hpQuery.Length > 0) { _hpQuery = ""; _hpScroll = Vector2.zero; }
            _hpSeenFrame = frame;
            // The body is drawn only when this frame's Layout event reached here, so its GUILayout
            // areas always get a matching Layout pass before Repaint.
            if (Event.current.type == EventType.Layout)
                _hpLayoutFrame = frame;
            bool body = _hpLayoutFrame == frame;

            // Kopfzeile: Marke links, Schließen rechts, die Suche daneben oder darunter
            string tagline = Loc.Tr(" – Tasten & Werkzeuge", " – Shortcuts & tools");
            float wBrand = SizeOf(_brand, "Peak Workshop").x, wTagline = SizeOf(_brand, tagline).x;
            Rect xBtn = new Rect(inner.xMax - 30f, inner.y + 1f, 30f, 30f);
            // This is the width left for the search field between the brand text and the close
            // button. For example, with xBtn.x 600, inner.x 0, brand 150 and tagline 180, it is
            // 600-10-150-180-16 = 244, so the search sits beside them at width 244.
            float wide = xBtn.x - 10f - inner.x - wBrand - wTagline - 16f;
            bool searchBeside = wide >= 180f;
            Rect rSearch = searchBeside
                ? new Rect(xBtn.x - 10f - Mathf.Min(280f, wide), inner.y + 1f, Mathf.Min(280f, wide), 30f)
                : new Rect(inner.x, inner.y + PaListH + 6f, inner.width, 30f);
            // The brand bar ends at the search field when that sits beside it, otherwise at the
            // close button.
            float barW = (searchBeside ? rSearch.x - 16f : xBtn.x - 10f) - inner.x;
            Lbl(new Rect(inner.x, inner.y, Mathf.Min(wBrand + 2f, barW), PaListH), "Peak Workshop", _brand);
            // The tagline is drawn only when room is left after the brand. The shared _brand style
            // gets a new color for it and has the old color restored afterwards.
            if (barW > wBrand + HpCapH)
            {
                Rect rx = new Rect(inner.x + wBrand, inner.y, barW - wBrand, PaListH);
                var prev = _brand.normal.textColor;
                _brand.normal.textColor = Pal.Text;
                Lbl(rx, tagline, _brand);
                _brand.normal.textColor = prev;
            }
            // Closing also clears keyboard focus, so the search field gives up its typed input.
            if (ButtonAt(xBtn, "", _ghost, IconId.Close, Loc.Tr("Schließen (H/Esc)", "Close (H/Esc)"), TextAnchor.MiddleCenter))
            {
                _showHelp = false;
                GUI.FocusControl(null);
            }

            // Everything below uses GUILayout areas and so waits for a frame with a Layout pass.
            if (!body) return;
            GUILayout.BeginArea(rSearch);
            _w = rSearch.width;
            string query = SearchField(_hpQuery, HpSearchId, Loc.Tr("Taste oder Stichwort suchen …", "Search keys or topics …"));
            GUILayout.EndArea();
            // A new query is applied later, together with a scroll reset, so this draw pass keeps
            // filtering with a single query.
            if (query != _hpQuery)
                Later(() => { _hpQuery = query; _hpScroll = Vector2.zero; });
            float top = (searchBeside ? inner.y + PaListH : rSearch.yMax) + 6f;
            HpRule(new Rect(inner.x, top, inner.width, 1f));

            // Fußzeile mit dem Hinweis auf die Sicherung
            string backup = Loc.Tr("Sicherung: alle 2 Minuten und beim Verlassen schreibt der Editor map.autosave.json neben die Karte.", "Backup: every 2 minutes and when you leave, the editor writes map.autosave.json next to the map.");
            float backupW = inner.width - 22f;
            // The footer is at least 18 high and grows as its wrapped text needs. The body is then
            // fitted between the top rule and this footer.
            float backupH = Mathf.Max(18f, HeightOf(_hint, backup, backupW));
            Rect rect = new Rect(inner.x, inner.yMax - backupH, inner.width, backupH);
            HpRule(new Rect(inner.x, rect.y - 7f, inner.width, 1f));
            Icon(new Rect(inner.x, rect.y + 2f, OlIndent, OlIndent), IconId.Save, Pal.Muted);
            Lbl(new Rect(inner.x + 22f, rect.y, backupW, backupH), backup, _hint);

            // The scroll area is never made lower than 40, even when the header and footer fill
            // the card.
            Rect block = new Rect(inner.x, top + 8f, inner.width, Mathf.Max(40f, rect.y - OlIndent - (top + 8f)));
            List<HpGroup> groups = HpFilter(HpContent(), _hpQuery);
            GUILayout.BeginArea(block);
            _w = block.width;
            BeginScroll(ref _hpScroll);
            if (groups.Count == 0)
            {
                Spacer(8f);
                Muted(Loc.Tr("Nichts gefunden für „" + _hpQuery.Trim() + "“.", "Nothing found for “" + _hpQuery.Trim() + "”."));
            }
            else if (_w >= 664f)
            {
                // Two equal columns share the width minus the gap, rounded down. For example, _w
                // 700 with a gap of 20 gives 340 each.
                float colW = Mathf.Floor((_w - HpColGap) * 0.5f);
                int split = HpSplit(groups, colW);
                GUILayout.BeginHorizontal(GUILayout.Width(_w));
                HpColumn(groups, 0, split, colW);
                LayoutSpace(HpColGap);
                HpColumn(groups, split, groups.Count, colW);
                GUILayout.EndHorizontal();
            }
            else HpColumn(groups, 0, groups.Count, _w);
            Spacer(8f);
            EndScroll();
            GUILayout.EndArea();
            _w = save;
        }

        // Geschlossen gibt die Suche den Fokus wieder her.
        private void HpReleaseSearch()
        {
            // Focus is released only while the overlay is hidden and the named search control
            // still holds it.
            if (!_showHelp && GuiFocus.Name() == "forge_hp_search")
                GUI.FocusControl(null);
        }

        private static void HpRule(Rect r)
        {
            // This draws only on repaint: a one-pixel-tinted white texture, after which the global
            // GUI color is restored.
            if (!IsRepaint) return;
            Color prev = GUI.color;
            GUI.color = Pal.LineSoft;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        private void HpStyles()
        {
            // The styles are rebuilt when they are missing or when _key's background texture no
            // longer matches the cached cap style.
            if (_hpCap != null && _hpCap.normal.background != null && _hpCap.normal.background == _key.normal.background)
                return;
            _hpCap = new GUIStyle(_key) { fontSize = HintSize, padding = new RectOffset(6, 6, 1, 1), normal = { textColor = Pal.Text } };
            _hpCapJoin = new GUIStyle(_rowLabel) { fontSize = HintSize, alignment = TextAnchor.MiddleCenter, normal = { textColor = Pal.Muted } };
            _hpKeyLabel = new GUIStyle(_label) { fontSize = SmallSize, fontStyle = FontStyle.Bold, padding = new RectOffset(0, 0, 3, 2), normal = { textColor = new Color(0.91f, 0.77f, 0.54f) } };
        }

        /// <summary>
        /// The key column takes 36% of the column width, bounded to 104–168. For example, 300 gives
        /// 108, 200 is raised to 104, and 600 is capped at 168.
        /// </summary>
        private static float HpKeyW(float colW) => Mathf.Clamp(colW * 0.36f, 104f, 168f);

        // Spaltenlayout: jede Spalte wächst mit ihren Abschnitten, die Spalten gleich breit.
        private void HpColumn(List<HpGroup> groups, int from, int to, float width)
        {
            // The column width is pushed for the group rows and popped afterwards. Each group
            // except the first in the column gets a gap above it.
            GUILayout.BeginVertical(GUILayout.Width(width));
            PushWidth(width);
            for (int i = from; i < to; i++)
                HpGroupRows(groups[i], i > from);
            PopWidth();
            GUILayout.EndVertical();
        }

        // Wo soll die rechte Spalte anfangen? Beim Schnitt, dessen höhere Spalte am niedrigsten ist.
        private int HpSplit(List<HpGroup> groups, float colW)
        {
            // With zero or one group, everything goes into the left column.
            if (groups.Count <= 1) return groups.Count;
            float[] heights = new float[groups.Count];
            float total = 0f;
            for (int i = 0; i < groups.Count; i++)
            {
                heights[i] = HpGroupHeight(groups[i], colW);
                total += heights[i];
            }
            // The split tries every cut k and keeps the one whose taller side is lowest. For
            // heights 100, 200 and 150 the total is 450; k=1 gives 350 and k=2 gives 300, so 2
            // wins. Because the comparison is strict, a tie keeps the earlier cut.
            int best = 1;
            float bestMax = float.MaxValue;
            float left = 0f;
            for (int k = 1; k < groups.Count; k++)
            {
                left += heights[k - 1];
                float high = Mathf.Max(left, total - left);
                if (high < bestMax)
                { bestMax = high; best = k; }
            }
            return best;
        }

        private float HpGroupHeight(HpGroup g, float colW)
        {
            float keyW = HpKeyW(colW);
            // The estimate adds a fixed 39 for the heading and spacing to the row heights, which
            // HpRowHeight works out the same way HpRow does.
            float h = 39f;
            foreach (HpEntry en in g.Entries)
                h += HpRowHeight(en, keyW, colW);
            return h;
        }

        // Abschnittstitel mit Symbol und Notiz, darunter eine Zeile pro Eintrag.
        private void HpGroupRows(HpGroup g, bool gapAbove)
        {
            if (gapAbove) LayoutSpace(HpGroupGap);
            Rect line = Line(HpHeadH);
            // Line reserves the heading's space in every event, but the heading is painted only on
            // repaint.
            if (IsRepaint)
            {
                Icon(new Rect(line.x, line.y + 4f, 15f, 15f), g.Icon, Pal.Accent);
                // The note's width is capped at 45% of the line, and the title takes what remains.
                float note = string.IsNullOrEmpty(g.Note) ? 0f : Mathf.Min(SizeOf(_rowDetail, g.Note).x, line.width * 0.45f);
                int size = _heading.fontSize;
                TextAnchor anchor = _heading.alignment;
                // The shared heading style is shrunk and left-aligned for this title, then
                // restored to its previous size and alignment.
                _heading.fontSize = SmallSize;
                _heading.alignment = TextAnchor.MiddleLeft;
                Lbl(new Rect(line.x + 22f, line.y, line.width - 22f - note - 8f, line.height - 3f), Upper(g.Title), _heading);
                _heading.fontSize = size;
                _heading.alignment = anchor;
                if (note > 0f)
                    Lbl(new Rect(line.xMax - note, line.y, note, line.height - 3f), g.Note, _rowDetail);
                HpRule(new Rect(line.x, line.yMax - 2f, line.width, 1f));
            }
            LayoutSpace(3f);
            float keyW = HpKeyW(_w);
            for (int i = 0; i < g.Entries.Count; i++)
                HpRow(g.Entries[i], keyW, i % 2 == 1);
        }

        private float HpRowHeight(HpEntry en, float keyW, float width)
        {
            // Missing text counts as empty. The key caps are measured with the draw flag false,
            // and the row takes the tallest of text, caps and one cap height, plus 6 for padding.
            float text = HeightOf(_label, en.Text ?? "", width - keyW - HpKeyTextGap);
            float keys = HpKeysLayout(en.Keys, new Rect(0, 0, keyW - 4f, 0), false);
            return Mathf.Max(Mathf.Max(text, keys), HpCapH) + 6f;
        }

        private void HpRow(HpEntry en, float keyW, bool shade)
        {
            float h = HpRowHeight(en, keyW, _w);
            // Space is reserved before the repaint check, so Layout and Repaint give the same rows
            // the same height.
            Rect line = Line(h);
            if (!IsRepaint) return;
            if (shade)
            {
                Color prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.035f);
                GUI.DrawTexture(line, Texture2D.whiteTexture);
                GUI.color = prev;
            }
            HpKeysLayout(en.Keys, new Rect(line.x + 4f, line.y + 3f, keyW - 4f, h - 6f), true);
            Lbl(new Rect(line.x + keyW + HpKeyTextGap, line.y + 3f, line.width - keyW - HpKeyTextGap, h - 6f), en.Text ?? "", _label);
        }

        /// <summary>
        /// Joiner tokens are drawn as plain text between key caps, not as caps of their own.
        /// </summary>
        private static bool HpIsJoin(string token) => token == "+" || token == "/" || token == "…";

        private float HpTokenW(string token)
        {
            if (HpIsJoin(token)) return SizeOf(_hpCapJoin, token).x;
            // Underscores in a token are shown as spaces, and each cap is at least HpCapH wide.
            return Mathf.Max(HpCapH, SizeOf(_hpCap, token.Replace('_', ' ')).x);
        }

        private void HpToken(Rect r, string token)
        {
            if (HpIsJoin(token)) { Lbl(r, token, _hpCapJoin); return; }
            Lbl(r, token.Replace('_', ' '), _hpCap);
        }
    }
}
