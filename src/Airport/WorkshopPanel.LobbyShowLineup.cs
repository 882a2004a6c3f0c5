/*
 * Draws the lobby's show card and team line-up card, plus the caption, choice and rule rows they
 * use, in an immediate-mode GUI panel. Each drawing method takes a start position and a width,
 * lays its rows out from top to bottom and returns the height it used, so callers can stack cards
 * one under another. Host edits are not applied during drawing: button and chip handlers queue
 * closures with Later, and the change lands after the current pass. Data comes from LobbyPlaylist
 * (the host's list and settings, or what joiners received), TeamState and the lobby peer list. The
 * host and joiners see the same card, but joiners get read-only text where the host gets controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel
    {
        // ------------------------------- Lobby show -------------------------

        /// <summary>
        /// The card shown in the lobby for a show: every player gets the show
        /// list (or the host's planned playlist), the host additionally edits it and
        /// decides what happens between cartridges. Returns the drawn height.
        /// </summary>
        private float DrawLobbyShow(float x, float y, float w)
        {
            // The flags and index describe how far the show has got, and shared is the title list
            // the joiner view draws. startsAt is not used by this card.
            bool active = LobbyPlaylist.Read(out bool running, out bool finished, out int index, out string[] shared);
            LobbyPlaylist.ReadExtra(out double startsAt, out bool winsSent, out float delaySent);

            // The host's own setting is what the rest of the flow uses; joiners take it
            // from the schedule entry.
            bool winsShown = _lobbyHost ? LobbyPlaylist.CountWins : winsSent;
            // Same rule as winsShown: the host reads its live setting, a joiner the value it was
            // sent.
            float delayShown = _lobbyHost ? LobbyPlaylist.Delay : delaySent;

            // startY is kept so the card can return y - startY as its height and BoxEnd can size
            // the background drawn by BoxBg.
            float startY = y;
            BoxBg("lobbyshow", x, y, w, null, 12f);
            float padX = x + 20f;
            float innerW = w - 40f;
            y += Gap;
            Caps(new Rect(padX, y, innerW, 16f), Loc.Tr("Show (mehrere Karten)", "Show (several maps)"));
            y += 28f;

            // A joiner with no planned show sees only a hint. The card closes early with its own
            // BoxEnd, so the background still frames it.
            if (!_lobbyHost && !active)
            {
                string hint = Loc.Tr("Der Gastgeber hat keine Show geplant.", "The host hasn’t planned a show.");
                Label(new Rect(padX, y, innerW, 22f), hint, STiny);
                y += 22f + 8f;
                BoxEnd("lobbyshow", startY, y);
                return y - startY;
            }

            // The host lists titles from its editable playlist; a joiner lists the titles it
            // received.
            string[] list = _lobbyHost ? LobbyPlaylist.List.Select(e => e.Title).ToArray() : shared;
            if (list.Length == 0)
            {
                string empty = Loc.Tr("Mehrere Karten hintereinander – wie eine Fall-Guys-Show. „Karten hinzufügen …“ öffnet den Kartenbrowser mit Filtern.",
                                      "Several maps in a row – like a Fall Guys show. “Add maps …” opens the map browser with filters.");
                // The explanation is measured with Height before it is drawn, so its wrapped lines
                // push the rows below down.
                float eh = Height(STiny, empty, innerW);
                Label(new Rect(padX, y, innerW, eh), empty, STiny);
                y += eh + 10f;
            }

            // The playlist in its current order, with the map that is next / just played.
            for (int i = 0; i < list.Length; i++)
            {
                // Example with index 2 while running: rows 0 and 1 get the check mark, row 2 gets
                // the next/playing marker and row 3 stays plain. After the show ends, rows before
                // index keep their check and no row is marked next.
                bool isNext = running && i == index;
                bool isDone = (running || finished) && i < index;
                string line = (i + 1) + ". " + TerminalText.Esc(list[i])
                              + (isNext ? Loc.Tr("  ·  als Nächstes / läuft", "  ·  next / playing") : isDone ? "  ✓" : "");
                Label(new Rect(padX, y, innerW - 34f, 24f), line, St(F.Body, 13, isNext ? Ws.Accent : isDone ? Ws.Muted : Ws.Text, TextAnchor.MiddleLeft, true, false));
                // Trash buttons appear only for the host and only while the show is not running.
                // This means rows cannot be removed while index points into the list.
                if (_lobbyHost && !running)
                {
                    // row copies i for the deferred closure. Without the copy, every closure would
                    // share the loop variable and remove the wrong row.
                    int row = i;
                    if (Button(new Rect(padX + innerW - 28f, y + 1f, 28f, 22f), "", Btn.Ghost, Icon.Trash, true, 12))
                        Later(() => LobbyPlaylist.RemoveAt(row));
                }
                y += 26f;
            }

            if (_lobbyHost)
            {
                y += 6f;
                if (!running)
                {
                    // Two buttons share the width with a 10 px gap between them. For example,
                    // innerW 300 gives two buttons of 145 each.
                    float half = (innerW - 10f) / 2f;
                    // The lobby map can be appended only if one is set, the list has room
                    // (CanAdd), and that map is not already in the list. This stops it being added
                    // twice.
                    bool addActive = _lobbyActiveId.Length > 0 && LobbyPlaylist.CanAdd && LobbyPlaylist.IndexOf(_lobbyActiveId) < 0;
                    if (Button(new Rect(padX, y, half, 34f), Loc.Tr("Karten hinzufügen …", "Add maps …"), Btn.Secondary, Icon.Search, LobbyPlaylist.CanAdd))
                        Later(() => OpenLobbyBrowser(true));
                    // The button needs at least two entries to be enabled. Start can still refuse,
                    // and its German and English reasons are then shown through Say flagged as an
                    // error.
                    if (Button(new Rect(padX + half + 10f, y, half, 34f), Loc.Tr("Show starten", "Start show"), Btn.Primary, Icon.Play, LobbyPlaylist.List.Count >= 2))
                        Later(() =>
                        {
                            if (!LobbyPlaylist.Start(out string de, out string en)) Say(Loc.Tr(de, en), true);
                        });
                    y += 40f;
                    if (Button(new Rect(padX, y, half, 30f), Loc.Tr("Lobbykarte anhängen", "Add lobby map"), Btn.Ghost, Icon.Plus, addActive, 12))
                        Later(() => LobbyPlaylist.Add(_lobbyActiveId, _lobbyActiveTitle));
                    // The && short-circuits, so with an empty list no Clear button is created at
                    // all.
                    if (LobbyPlaylist.List.Count > 0 && Button(new Rect(padX + half + 10f, y, half, 30f), Loc.Tr("Liste leeren", "Clear list"), Btn.Ghost, Icon.Cross, true, 12))
                        Later(LobbyPlaylist.Clear);
                    y += 36f;
                }
                else
                {
                    // While the show runs, the host can still append maps, but removal and Start
                    // give way to End show.
                    float half = (innerW - 10f) / 2f;
                    if (Button(new Rect(padX, y, half, 32f), Loc.Tr("Karten anhängen …", "Add maps …"), Btn.Secondary, Icon.Search, LobbyPlaylist.CanAdd))
                        Later(() => OpenLobbyBrowser(true));
                    if (Button(new Rect(padX + half + 10f, y, half, 32f), Loc.Tr("Show beenden", "End show"), Btn.Secondary, Icon.Cross))
                        Later(LobbyPlaylist.Stop);
                    y += 40f;
                }

                y += 6f;
                float[] steps = LobbyPlaylist.DelaySteps;
                // StepIndex returns -1 when the delay is not one of the steps. The caption then
                // appends the actual duration, so the value stays readable even though no chip is
                // highlighted.
                int delayIndex = StepIndex(steps, delayShown);
                // Picking a chip sets LobbyPlaylist.Delay to that step, deferred through
                // LobbyChoice's Later.
                y += LobbyChoice(padX, y, innerW, Loc.Tr("Countdown im Flughafen", "Countdown at the airport")
                                                 + (delayIndex < 0 ? " · " + TeamUi.Duration(delayShown) : ""),
                                 steps.Select(v => TeamUi.Duration(v)).ToList(), delayIndex,
                                 i => LobbyPlaylist.Delay = steps[i],
                                 Loc.Tr("So lange zeigt der Flughafen die nächste Karte, bevor sie startet. Mitspieler laden sie in der Zeit schon herunter.",
                                        "This long the airport shows the next map before it starts. Players already download it during that time."));
                // Winning a toggle writes CountWins. The same flag decides below whether the
                // leaderboard is drawn.
                y += LobbyToggle(padX, y, innerW, Loc.Tr("Siege zählen", "Count wins"), winsShown,
                                 on => LobbyPlaylist.CountWins = on,
                                 Loc.Tr("Nach jeder Karte bekommen die Sieger einen Sieg. Die Spielerliste wird zur Bestenliste, am Ende zeigt der Flughafen die ersten drei.",
                                        "After every map the winners get a win. The player list becomes the leaderboard; at the end the airport shows the top three."));
            }
            else
            {
                // Joiners see the host's countdown and win counting as one line of read-only text.
                y += 4f;
                string nums = Loc.Tr("Countdown im Flughafen: " + TeamUi.Duration(delayShown) + " · Siege zählen: " + TeamUi.OnOff(winsShown),
                                     "Countdown at the airport: " + TeamUi.Duration(delayShown) + " · Count wins: " + TeamUi.OnOff(winsShown));
                Label(new Rect(padX, y, innerW, 20f), nums, STiny);
                y += 28f;
            }

            // Standings: a leaderboard while the show runs, the final standings once it
            // is over – same ordering, same words.
            var ranking = LobbyPlaylist.Ranking();
            // The standings block appears only when wins are counted and Ranking has at least one
            // entry. Its caption switches to final standings once the show has finished.
            if (winsShown && ranking.Count > 0)
            {
                y += 4f;
                Caps(new Rect(padX, y, innerW, 16f), finished ? Loc.Tr("Endstand", "Final standings") : Loc.Tr("Bestenliste", "Leaderboard"));
                y += 24f;
                // At most 16 ranking rows are drawn.
                for (int i = 0; i < ranking.Count && i < 16; i++)
                {
                    var total = ranking[i];
                    // The shown place comes from PlaceOf rather than i + 1, so the numbering
                    // follows that method.
                    int place = LobbyPlaylist.PlaceOf(ranking, i);
                    string name = place + ". " + TerminalText.Esc(total.Name);
                    string wins = total.Wins == 1 ? Loc.Tr("1 Sieg", "1 win") : Loc.Tr($"{total.Wins} Siege", $"{total.Wins} wins");
                    // Green marks only a first place with at least one win, so a table of zeros
                    // has no highlighted leader.
                    Color nameColour = place == 1 && total.Wins > 0 ? Ws.Green : Ws.Text;
                    Label(new Rect(padX, y, innerW * 0.65f, 22f), name, St(F.Body, 13, nameColour, TextAnchor.MiddleLeft, true, false));
                    Label(new Rect(padX + innerW * 0.65f, y, innerW * 0.35f, 22f), wins, St(F.Body, 13, Ws.Muted, TextAnchor.MiddleRight, true, false));
                    y += 24f;
                }
            }

            // Bottom padding before the background is closed; the returned height includes it.
            y += 8f;
            BoxEnd("lobbyshow", startY, y);
            return y - startY;
        }

        // Read-only row for a value the map fixes.
        private float LobbyBound(float x, float y, float w, string caption, string value, string hint = null)
        {
            // The row reserves a caption line and then a value line that starts with a map icon.
            float startY = y;
            Caps(new Rect(x, y, w, 16f), caption);
            y += 22f;

            IconAt(new Rect(x, y + 5f, 16f, 16f), Icon.Map, Ws.Accent);
            GUIStyle valueSt = St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft, false, true);
            string shown = TerminalText.Esc(value ?? "");
            // The value's width is capped at w - 30, so a long value cannot push past the row's
            // right edge after the 24 px icon offset.
            float valueW = Mathf.Min(Measure(valueSt, shown), w - 30f);
            Label(new Rect(x + 24f, y, valueW + 4f, 26f), shown, valueSt);
            string badgeText = Loc.Tr("Legt die Karte fest", "Set by the map");
            // The badge sits beside the value when it fits within x + w. For example, with w 300
            // and valueW 200, the badge starts at offset 238 and must be at most 62 wide;
            // otherwise it moves to its own line under the value.
            if (x + 24f + valueW + 14f + BadgeWidth(badgeText, 11) <= x + w)
            {
                Badge(x + 24f + valueW + 14f, y + 4f, badgeText, Ws.Muted, false, 11);
                y += 28f;
            }
            else
            {
                y += 26f;
                Badge(x + 24f, y + 2f, badgeText, Ws.Muted, false, 11);
                y += 28f;
            }

            if (!string.IsNullOrEmpty(hint))
            {
                y += 4f;
                float hintH = Height(STiny, hint, w);
                Label(new Rect(x, y, w, hintH), hint, STiny);
                y += hintH;
            }

            // The extra 16 is spacing after the row, counted in the returned height.
            return y - startY + 16f;
        }

        /// <summary>How many players the fixed cartridge is cut for, and what the
        /// current lobby means for it (nothing is drawn if the cartridge doesn't say).</summary>
        private float LobbyPlayersLine(float x, float y, float w, PlayersSpec p, int active)
        {
            string map = MapPlayersText(p);
            // If the cartridge states no player counts, the method draws nothing and returns 0, so
            // the caller adds no space.
            if (map == null) return 0f;

            var now = Ws.Muted;
            // An active count of 0 adds no warning. Example with Min 4 and 2 active: "2 more
            // needed" in accent. With Max 6 and 8 active: "2 too many" in red. The minimum is
            // checked first.
            if (active > 0 && p.Min > 0 && active < p.Min)
            {
                map += " · " + Loc.Tr("es fehlen noch " + (p.Min - active), (p.Min - active) + " more needed");
                now = Ws.Accent;
            }
            else if (active > 0 && p.Max > 0 && active > p.Max)
            {
                map += " · " + Loc.Tr((active - p.Max) + " zu viel", (active - p.Max) + " too many");
                now = Ws.Red;
            }

            GUIStyle body = St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft, true, false);
            // The row is at least 24 high, and the icon is centred vertically in whatever height
            // the wrapped text needs.
            float h = Mathf.Max(24f, Height(body, map, w - 26f));
            IconAt(new Rect(x, y + (h - 16f) * 0.5f, 16f, 16f), Icon.Person, now);
            Label(new Rect(x + 26f, y, w - 26f, h), map, body);
            return h + 14f;
        }

        // "The map says: 3–8 players, recommended 4–6" – from the cartridge itself.
        private static string MapPlayersText(PlayersSpec p)
        {
            // Range(3, 8) gives "3–8" and Range(5, 5) gives "5". Range(4, 0) gives the "4+" form,
            // and Range(0, 6) gives the "up to 6" form.
            static string Range(int lo, int hi) => lo > 0 && hi > 0
                ? (lo == hi ? lo.ToString() : lo + "–" + hi)
                : lo > 0 ? Loc.Tr("ab " + lo, lo + "+") : Loc.Tr("bis " + hi, "up to " + hi);

            // && binds tighter than ||, so this returns null for a null spec or when all four
            // bounds are zero or below. Callers read null as "nothing to show".
            if (p == null || p.Min <= 0 && p.Max <= 0 && p.RecommendedMin <= 0 && p.RecommendedMax <= 0)
                return null;
            var parts = new List<string>();
            if (p.Min > 0 || p.Max > 0) parts.Add(Loc.Tr("Karte: " + Range(p.Min, p.Max) + " Spieler", "Map: " + Range(p.Min, p.Max) + " players"));
            if (p.RecommendedMin > 0 || p.RecommendedMax > 0) parts.Add(Loc.Tr("empfohlen " + Range(p.RecommendedMin, p.RecommendedMax), "recommended " + Range(p.RecommendedMin, p.RecommendedMax)));
            // Example with Min 3, Max 8, RecommendedMin 4 and RecommendedMax 6: "Map: 3–8 players
            // · recommended 4–6".
            return string.Join(" · ", parts);
        }

        // One line about the time out: what really happens when the cartridge's clock
        // runs down.
        private static string TimeWinHint(string w) => w switch
        {
            "koth" => Loc.Tr("Bei Zeitablauf gewinnt, wer am längsten auf dem Gipfel war.", "At time-out, whoever held the summit longest wins."),
            "draw" => Loc.Tr("Bei Zeitablauf gewinnt niemand.", "At time-out nobody wins."),
            "score" => Loc.Tr("Bei Zeitablauf gewinnt, wer die meisten Punkte hat.", "At time-out the most points win."),
            _ => Loc.Tr("Bei Zeitablauf gewinnt das Team mit den meisten Lebenden (im Koop: wer lebt).", "At time-out the team with the most players alive wins (co-op: whoever is alive).")
        };

        // "Blau, Grün" – the cartridge's colour names instead of a bare number.
        private static string LobbyTeamNames(TeamConfig c)
        {
            int count = TeamUi.CountOf(c);
            // Names teams 0 to count - 1 with TeamName, in index order.
            return string.Join(", ", Enumerable.Range(0, count).Select(TeamUi.TeamName));
        }

        // A caption plus a row of choices – the lobby's own widget. The chips wrap onto
        // further lines when the width runs out instead of running off the panel's edge.
        private float LobbyChoice(float x, float y, float w, string caption, IList<string> labels, int selected,
                                  Action<int> pick, string hint = null)
        {
            float startY = y;
            Caps(new Rect(x, y, w, 16f), caption);
            y += 22f;
            // ChipFlow is given a 300 px tall area to wrap into and returns the height it used.
            // That height, not the 300, advances y.
            y += ChipFlow(new Rect(x, y, w, 300f), labels, i => i == selected, out int picked);
            // pick runs only for a click on a chip other than the selected one, so clicking the
            // current choice does nothing.
            if (picked >= 0 && picked != selected && pick != null)
            {
                // option copies picked for the closure that Later runs after this pass.
                int option = picked;
                Later(() => pick(option));
            }
            if (!string.IsNullOrEmpty(hint))
            {
                y += 6f;
                float hintH = Height(STiny, hint, w);
                Label(new Rect(x, y, w, hintH), hint, STiny);
                y += hintH;
            }
            // Returns the caption, chips and hint height plus 16 px of trailing space.
            return y - startY + 16f;
        }

        /// <summary>
        /// On is chip 0 and Off is chip 1. The bool maps to that index, and a pick maps back with i
        /// == 0.
        /// </summary>
        private float LobbyToggle(float x, float y, float w, string caption, bool value, Action<bool> set, string hint = null)
        {
            return LobbyChoice(x, y, w, caption, new[] { Loc.Tr("An", "On"), Loc.Tr("Aus", "Off") }, value ? 0 : 1,
                               i => set(i == 0), hint);
        }

        private static int StepIndex(float[] steps, float value)
        {
            // The 0.01 tolerance lets values with float rounding still match a step. With no match
            // the result is -1.
            return Array.FindIndex(steps, v => Mathf.Abs(v - value) < 0.01f);
        }

        // A value the steps don't offer is slotted in as its own chip so it reads back
        // unchanged.
        private static float[] Wv(float[] steps, float value)
        {
            // Values of zero or below, and values already among the steps, leave the array
            // unchanged.
            if (value <= 0f || StepIndex(steps, value) >= 0) return steps;
            var list = steps.ToList();
            // The value goes in before the first larger step. Example: steps {5, 10, 15, 0} with
            // 12 give {5, 10, 12, 15, 0}.
            int pos = list.FindIndex(v => v > value);
            // With no larger step, the value goes at the end but before any trailing zero or
            // negative entries. Example: 20 with {5, 10, 15, 0} gives {5, 10, 15, 20, 0}.
            if (pos < 0) { pos = list.Count; while (pos > 0 && list[pos - 1] <= 0f) pos--; }
            list.Insert(pos, value);
            return list.ToArray();
        }

        // ---------------------- The start sheet's rules section ----------------------
        // The rules that run the fight as (label, value) rows. Values the current map
        // cartridge fixes are marked as the map's.
        private static List<(string Labl, string Val)> LobbyRuleRows(TeamConfig c, TeamState.MapRuleSource r, int active)
        {
            // M tags a value as the map's when the source reports that key as map-bound. With a
            // null source, nothing is tagged.
            string M(string key, string v) => r != null && r.IsMapBound(key) ? v + Loc.Tr(" · Karte", " · map") : v;
            // A missing mode is read as co-op. The teams and ffa flags then decide which rule rows
            // follow.
            string mode = c.Mode ?? "coop";
            bool teams = mode == "teams", ffa = mode == "ffa";
            var rows = new List<(string, string)>();

            float left = TeamState.TimeLeft;
            // The remaining-time row appears only when TimeLeft is zero or more.
            if (left >= 0) rows.Add((Loc.Tr("Restzeit", "Time left"), TeamUi.Clock(left)));
            string players = MapPlayersText(r?.Players);
            // The player line comes from the rule source's PlayersSpec, with the current count
            // appended when it is above 0.
            if (players != null) rows.Add((Loc.Tr("Spieler", "Players"), players + (active > 0 ? Loc.Tr($" (jetzt {active})", $" (now {active})") : "")));

            // A missing Game is replaced by a default GameSpec, so the rows below can read its
            // fields.
            GameSpec g = c.Game ?? new GameSpec();
            rows.Add((Loc.Tr("Modus", "Mode"), Loc.Tr(g.Info.TitleDe, g.Info.TitleEn) + " · " + (teams ? Loc.Tr($"Teams ({TeamUi.CountOf(c)})", $"Teams ({TeamUi.CountOf(c)})") : TeamUi.ModeLabel(mode))));
            // The lives row appears only for the combat engine. Unlimited lives show the score
            // goal instead of a count.
            if (g.Engine == "combat") rows.Add((Loc.Tr("Leben", "Lives"), g.Combat.Unlimited ? Loc.Tr($"unbegrenzt · Ziel {g.Combat.ScoreLimit}", $"unlimited · goal {g.Combat.ScoreLimit}") : g.Combat.Lives.ToString()));
            if (g.Mutators != null && g.Mutators.Count > 0) rows.Add((Loc.Tr("Mutatoren", "Mutators"), string.Join(", ", g.Mutators.Select(global::LorviNex.Editor.EditorUi.GmMutatorName))));

            if (teams) rows.Add((Loc.Tr("Zuteilung", "Assignment"), TeamUi.AssignLabel(c.Assign)));

            if (TeamUi.UsesFriendlyFire(mode)) rows.Add((Loc.Tr("Friendly Fire", "Friendly fire"), TeamUi.OnOff(c.FriendlyFire)));
            // Grace, helping, backpacks, carrying, summit and skin rows appear only in team or
            // free-for-all mode.
            if (teams || ffa)
            {
                rows.Add((Loc.Tr("Schonzeit", "Grace period"), c.Grace > 0f ? TeamUi.Duration(c.Grace) : Loc.Tr("aus", "off")));
                rows.Add((Loc.Tr("Helfen", "Helping"), c.HelpEnemies ? Loc.Tr("auch Gegnern", "opponents too") : Loc.Tr("nur im Team", "own team only")));
                rows.Add((Loc.Tr("Rucksäcke", "Backpacks"), c.EnemyBackpacks ? Loc.Tr("auch fremde", "others’ too") : Loc.Tr("nur im Team", "own team only")));
                rows.Add((Loc.Tr("Tragen", "Carrying"), c.CarryEnemies ? Loc.Tr("auch Gegner", "opponents too") : Loc.Tr("nur im Team", "own team only")));
                if (TeamUi.UsesKoth(c.Win))
                    rows.Add((Loc.Tr("Gipfel", "Summit"), M("kothRule", TeamUi.KothRuleLabel(c.KothRule) + " · " + (c.KothNeed > 0f ? TeamUi.Duration(c.KothNeed) : Loc.Tr("Zeit der Karte", "map’s time")))));
                if (teams && c.TeamSkins) rows.Add((Loc.Tr("Hautfarbe", "Skin"), Loc.Tr("Teamfarbe", "team colour")));
            }
            rows.Add((Loc.Tr("Zeitlimit", "Time limit"), M("timeLimit", c.TimeLimit > 0f ? TeamUi.Duration(c.TimeLimit) : Loc.Tr("keins", "none"))));
            // The time-out rule is listed only when a time limit is set.
            if (c.TimeLimit > 0f) rows.Add((Loc.Tr("Zeitablauf", "Time-out"), M("timeWin", global::LorviNex.Editor.EditorUi.GmTimeWinName(c.TimeWin))));
            return rows;
        }

        // ---------------------- The lineup section ----------------------
        // Teams and their players; the host can re-shuffle or balance them.
        private float DrawLobbyLineup(float x, float y, float w, TeamConfig cfg, bool edit)
        {
            float startY = y;
            BoxBg("lobbylineup", x, y, w, null, 12f);
            float padX = x + 20f;
            float innerW = w - 40f;
            y += Gap;
            Caps(new Rect(padX, y, innerW, 16f), Loc.Tr("Aufstellung", "Line-up"));
            y += 28f;

            // Inactive peers are left out of every count, name list and balance check below.
            var alive = _lobbyPeers.Where(p => !p.Inactive).ToList();
            string curMode = cfg.Mode ?? "coop";
            // Modes other than teams get one sentence with the player count, and the card returns
            // early.
            if (curMode != "teams")
            {
                string text = curMode == "ffa" ? Loc.Tr(TmCount(alive.Count, "Spieler", "Spieler", "player", "players") + ", jeder für sich.", TmCount(alive.Count, "Spieler", "Spieler", "player", "players") + ", everyone for themselves.")
                                               : Loc.Tr("Alle zusammen in einem Team (" + TmCount(alive.Count, "Spieler", "Spieler", "player", "players") + ").", "Everyone together in one team (" + TmCount(alive.Count, "Spieler", "Spieler", "player", "players") + ").");
                float th = Height(SBody, text, innerW);
                Label(new Rect(padX, y, innerW, th), text, SBody);
                y += th + 16f;
                BoxEnd("lobbylineup", startY, y);
                return y - startY;
            }

            int count = TeamUi.CountOf(cfg);
            int[] sizes = new int[count];
            var unassigned = new List<LobbyPeer>();
            foreach (var p in alive)
            {
                // A team index outside 0 to count - 1, such as -1, puts the player in the no-team
                // list instead of a team.
                if (p.Team >= 0 && p.Team < count) sizes[p.Team]++;
                else unassigned.Add(p);
            }

            float[] clock = TeamState.Koth;
            // The summit clock appears only when the win rule uses it, clock data exists, and the
            // room has left the Lobby phase.
            bool kothClock = TeamUi.UsesKoth(cfg.Win) && clock != null && clock.Length > 0 && _lobbyRoom.Phase != SessionPhase.Lobby;
            float holdNeed = kothClock ? TeamUi.KothNeed(cfg) : 0f;
            float clockMax = 1f;
            // clockMax starts at 1, so the bar scale is never zero. Without a hold target, the
            // biggest clock fills its bar.
            if (kothClock) foreach (float v in clock) clockMax = Mathf.Max(clockMax, v);

            for (int t = 0; t < count; t++)
            {
                Fill(new Rect(padX, y + 5f, 14f, 14f), TeamUi.TeamColor(t), 4f);
                string head = TerminalText.Esc(TeamUi.TeamName(t));
                Label(new Rect(padX + 22f, y, innerW - 120f, 24f), "<b>" + head + "</b>", St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft, false, false));
                Label(new Rect(padX + innerW - 110f, y, 110f, 24f), TmCount(sizes[t], "Spieler", "Spieler", "player", "players"),
                      St(F.Body, 12, sizes[t] == 0 ? Ws.Faint : Ws.Muted, TextAnchor.MiddleRight, false, false));
                y += 24f;

                int team = t;
                // team copies t for the lambda, so each team lists only its own players.
                string names = string.Join(", ", alive.Where(p => p.Team == team).Select(p => TerminalText.Esc(p.Name)));
                if (names.Length > 0)
                {
                    float nh = Height(SSmall, names, innerW - 22f);
                    Label(new Rect(padX + 22f, y, innerW - 22f, nh), names, SSmall);
                    y += nh;
                }

                // The summit row: the same holder and clock the end of the flight shows.
                if (kothClock && t < clock.Length)
                {
                    Rect w2 = new Rect(padX + 22f, y + 5f, innerW - 92f, 6f);
                    Fill(w2, Ws.Inset, 3f);
                    // Example: holdNeed 60 and clock 45 give a fill of 0.75 and the label "45/60
                    // s". Without a target, the clock is scaled against clockMax.
                    float fill = Mathf.Clamp01(clock[t] / (holdNeed > 0f ? holdNeed : clockMax));
                    // Any fill above zero is drawn at least 6 px wide, so a small share stays
                    // visible.
                    if (fill > 0f) Fill(new Rect(w2.x, w2.y, Mathf.Max(6f, w2.width * fill), w2.height), TeamUi.TeamColor(t), 3f);
                    string secs = holdNeed > 0f ? Mathf.FloorToInt(clock[t]) + "/" + Mathf.RoundToInt(holdNeed) + " s" : Mathf.FloorToInt(clock[t]) + " s";
                    Label(new Rect(padX + innerW - 64f, y, 64f, 16f), secs, St(F.Body, 11, Ws.Faint, TextAnchor.MiddleRight, false, false));
                    y += 16f;
                }

                y += 10f;
            }

            if (unassigned.Count > 0)
            {
                string names = string.Join(", ", unassigned.Select(p => TerminalText.Esc(p.Name)));
                string ut = Loc.Tr("Ohne Team: " + names, "No team: " + names);
                GUIStyle us = St(F.Body, 12, Ws.Red, TextAnchor.UpperLeft, true, false);
                float uh = Height(us, ut, innerW);
                Label(new Rect(padX, y, innerW, uh), ut, us);
                y += uh + 8f;
            }

            // The uneven warning needs at least as many players as teams and a size gap above 1.
            // For example, 3 : 1 warns, but 2 : 1 does not.
            if (alive.Count >= count && sizes.Max() - sizes.Min() > 1)
            {
                string bt = Loc.Tr("Die Teams sind ungleich groß (" + string.Join(" : ", sizes) + ").", "The teams are uneven (" + string.Join(" : ", sizes) + ").");
                GUIStyle bs = St(F.Body, 12, Ws.Accent, TextAnchor.UpperLeft, true, false);
                float bh = Height(bs, bt, innerW);
                Label(new Rect(padX, y, innerW, bh), bt, bs);
                y += bh + 8f;
            }

            if (edit)
            {
                y += 4f;
                float half = (innerW - 8f) / 2f;
                if (Button(new Rect(padX, y, half, 38f), Loc.Tr("Zufällig verteilen", "Shuffle teams"), Btn.Primary, Icon.Rotate, alive.Count > 0))
                    Later(LobbyRandomize);
                // Unlike the warning, uneven also counts players without a team. When nothing is
                // uneven, Balance only shows a message and queues nothing.
                bool uneven = unassigned.Count > 0 || sizes.Max() - sizes.Min() > 1;
                if (Button(new Rect(padX + half + 8f, y, half, 38f), Loc.Tr("Ausgleichen", "Balance"), Btn.Secondary, Icon.Layers, alive.Count > 0))
                {
                    if (uneven) Later(LobbyBalance);
                    else Say(Loc.Tr("Die Teams sind schon ausgeglichen.", "The teams are already balanced."), false);
                }
                y += 46f;
            }

            // The departure note appears only in the Lobby phase, and its text depends on whether
            // teams are reshuffled at start.
            if (_lobbyRoom.Phase == SessionPhase.Lobby)
            {
                string note = cfg.Assign == "randomOnStart"
                    ? Loc.Tr("Beim Abflug wird ausgeglichen neu gewürfelt; danach sind die Teams bis zur Rückkehr gesperrt.",
                             "At departure the teams are shuffled evenly; after that they stay locked until everyone is back.")
                    : Loc.Tr("Beim Abflug werden die Teams eingefroren – wer dann noch ohne Team ist, kommt ins kleinste.",
                             "At departure the teams are frozen – anyone still without a team joins the smallest one.");
                float nh = Height(STiny, note, innerW);
                Label(new Rect(padX, y, innerW, nh), note, STiny);
                y += nh;
            }

            y += 16f;
            BoxEnd("lobbylineup", startY, y);
            return y - startY;
        }

        private static string LobbyNotApplied => Loc.Tr("Nicht übernommen – nur der Gastgeber stellt Teams ein, und nur am Flughafen.",
                                                        "Not applied – only the host sets up teams, and only at the airport.");
    }
}
