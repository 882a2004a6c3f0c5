/*
 * Checks a map's game-mode, team and player-count settings, and keeps each team's spawn
 * assignments in step when spawn points are swapped, removed, pruned, cleared, split or set one at
 * a time. It also draws the editor's marker list, grouped by marker type. TeamIssues collects
 * pairs of (is-error, localized text), and PlayerIssues adds its findings to the same list first.
 * The spawn helpers change the teams' Spawns lists in place; the swap, removal and clear helpers
 * return whether any entry changed. In the marker list, detail text is built only during Repaint,
 * and clicks hand selection and tab changes to Later, so they run outside the row being drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorviNex.Format;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Editor
{
    /// <summary>
    /// Die Oberfläche der Forge im IMGUI: Prüfungen und Zuteilungen der Teams sowie die Liste der Marker.
    /// </summary>
    internal sealed partial class EditorUi : MonoBehaviour
    {
        // ─── Teams ─────────────────────────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Hinweise und Fehler zum Spielmodus; bei Fehlern ist der erste Wert true.
        /// </summary>
        internal static List<(bool Error, string Text)> TeamIssues(PeakMap map, TeamsSpec spec,
            Func<string, string, string> tr)
        {
            // Findings keep the order in which they are found. An Error of true marks a blocking
            // error and false marks a hint.
            var list = new List<(bool, string)>();
            var c = CultureInfo.InvariantCulture;
            // A null map, or a map without Spawns or Points, gives 0. The checks below read 0 as
            // "the map has no custom spawn points".
            int spawns = map?.Spawns?.Points?.Count ?? 0;
            // If the map has a game, its Lineup is used when Info.Lineups contains it, and
            // otherwise the first listed lineup is used. Without a game, the mode comes from
            // TeamsSpec.EffectiveMode(spec).
            string mode = map?.Game != null
                ? (map.Game.Info.Lineups.Contains(map.Game.Lineup) ? map.Game.Lineup : map.Game.Info.Lineups[0])
                : TeamsSpec.EffectiveMode(spec);

            // Player checks run before the null check on spec, so a map without a teams block
            // still gets them. PlayerIssues therefore has to handle a null spec.
            PlayerIssues(list, map, spec, mode, spawns, tr);

            // Every check below reads fields of spec.
            if (spec == null) return list;

            // These limits bound Count, so for example a Count of 1 or 9 is reported as an error.
            const int minTeams = 2, maxTeams = 8;

            // Einstellungen des Spielmodus.
            if (spec.Mode != null && TeamCanon(spec.Mode, WoModes) == null)
                list.Add((true, tr("Modus „" + spec.Mode + "“ ist unbekannt – coop, teams oder ffa.",
                    "Mode “" + spec.Mode + "” is unknown – coop, teams or ffa.")));
            // A missing hold time counts as 0 and passes. NaN has to be tested on its own because
            // every comparison with NaN is false, so it would slip past the range test.
            var kah = spec.KothNeed ?? 0f;
            if (float.IsNaN(kah) || float.IsInfinity(kah) || kah < 0f || kah > 36000f)
                list.Add((true, tr("Haltezeit " + kah.ToString("0.#", c) + " s ist ungültig – 0 bis " + 36000.0f.ToString("0") + " s.",
                    "Hold time " + kah.ToString("0.#", c) + " s is invalid – 0 to " + 36000.0f.ToString("0") + " s.")));
            // A missing time limit counts as 0, which the message treats as "no limit". NaN and
            // infinities are rejected for the same reason as the hold time.
            var lim = spec.TimeLimit ?? 0f;
            if (float.IsNaN(lim) || float.IsInfinity(lim) || lim < 0f || lim > 36000f)
                list.Add((true, tr("Zeitlimit " + lim.ToString("0.#", c) + " s ist ungültig – 0 (keins) bis " + 36000.0f.ToString("0") + " s.",
                    "Time limit " + lim.ToString("0.#", c) + " s is invalid – 0 (none) to " + 36000.0f.ToString("0") + " s.")));
            // Only a value that is set gets checked; a null TimeWin passes. A null result from
            // TeamCanon is treated as an unknown name throughout.
            if (spec.TimeWin != null && TeamCanon(spec.TimeWin, TeamConfig.TimeWins) == null)
                list.Add((true, tr("Bei Zeitablauf „" + spec.TimeWin + "“ ist unbekannt – alive, koth oder draw.",
                    "On time-out “" + spec.TimeWin + "” is unknown – alive, koth or draw.")));

            // Count is optional, and only a value outside 2..8 is reported.
            if (spec.Count.HasValue && (spec.Count < minTeams || spec.Count > maxTeams))
                list.Add((true, tr("Anzahl " + spec.Count + " ist ungültig – erlaubt sind " + minTeams + " bis " + maxTeams + " Teams.",
                    "Count " + spec.Count + " is invalid – " + minTeams + " to " + maxTeams + " teams are allowed.")));

            // Unlike the neighbouring names, Assign has no null guard here, so the outcome for a
            // missing value rests entirely on TeamCanon.
            if (TeamCanon(spec.Assign, TeamAssigns) == null)
                list.Add((true, tr("Zuteilung „" + spec.Assign + "“ ist unbekannt – host, random oder randomOnStart.",
                    "Assignment “" + spec.Assign + "” is unknown – host, random or randomOnStart.")));
            // Win and KothRule are checked only when set, in the same way as TimeWin.
            if (spec.Win != null && TeamCanon(spec.Win, TeamWins) == null)
                list.Add((true, tr("Sieg „" + spec.Win + "“ ist unbekannt – lastTeam, koth, helicopter oder first.",
                    "Victory “" + spec.Win + "” is unknown – lastTeam, koth, helicopter or first.")));
            if (spec.KothRule != null && TeamCanon(spec.KothRule, TeamKothRules) == null)
                list.Add((true, tr("KotH-Regel „" + spec.KothRule + "“ ist unbekannt – exclusive oder majority.",
                    "KotH rule “" + spec.KothRule + "” is unknown – exclusive or majority.")));
            // This is only a hint, because the game still runs: a time-out without a "hold" zone
            // ends in a draw.
            if (spec.TimeWin == "koth" && !GameSpec.HasEffect(map, "hold"))
                list.Add((false, tr("Bei Zeitablauf „meiste Haltezeit“ braucht eine Effektzone mit „hold“ – ohne sie endet die Zeit unentschieden.",
                    "On time-out “most hold time” needs an effect zone with “hold” – without one time-out ends in a draw.")));
            // Grace is not nullable and has a smaller ceiling (3600 s) than the hold time and the
            // time limit (36000 s).
            if (float.IsNaN(spec.Grace) || float.IsInfinity(spec.Grace) || spec.Grace < 0f || spec.Grace > 3600f)
                list.Add((true, tr("Schonzeit " + spec.Grace.ToString("0.#", c) + " s ist ungültig – 0 bis " + 3600.0f.ToString("0") + " s.",
                    "Grace period " + spec.Grace.ToString("0.#", c) + " s is invalid – 0 to " + 3600.0f.ToString("0") + " s.")));

            // n is the number of teams actually played. Entries in List beyond n are reported once
            // as a hint and left out of the loop below.
            int n = TeamCount(spec);
            var teams = spec.List ?? new List<TeamSpec>();
            if (teams.Count > n)
                list.Add((false, tr("Die Liste hat " + teams.Count + " Teams, gespielt werden " + n + " – die übrigen werden ignoriert.",
                    "The list has " + teams.Count + " teams, " + n + " are played – the rest are ignored.")));

            // Namen, Farben und Spawns je Team.
            var owner = new Dictionary<int, int>();
            // owner maps each spawn index to the first team that claimed it. hasSpawns counts the
            // teams that have at least one valid spawn of their own.
            int hasSpawns = 0;
            for (int i = 0; i < Math.Min(n, teams.Count); i++)
            {
                var t = teams[i];
                // Null team entries are skipped and do not count toward hasSpawns.
                if (t == null) continue;
                string name = TeamDisplayName(spec, i, tr);
                // The raw name is measured, with null treated as empty. The display name is used
                // only in the later messages.
                if ((t.Name ?? "").Length > TeamNameMax)
                    list.Add((true, tr("Team " + (i + 1) + ": Name länger als " + TeamNameMax + " Zeichen.",
                        "Team " + (i + 1) + ": name longer than " + TeamNameMax + " characters.")));
                // The color is trimmed before it is validated, and an empty color means the
                // default color.
                if (!string.IsNullOrEmpty(t.Color) && !TeamColorValid(t.Color.Trim()))
                    list.Add((true, tr("Team " + name + ": Farbe „" + t.Color + "“ ist kein #RRGGBB (leer = Standardfarbe).",
                        "Team " + name + ": color “" + t.Color + "” is not #RRGGBB (empty = default color).")));
                // A team without spawns adds nothing to hasSpawns, which feeds the hint after the
                // loop.
                if (t.Spawns == null || t.Spawns.Count == 0) continue;
                bool any = false;
                var seen = new HashSet<int>();
                foreach (int s in t.Spawns)
                {
                    // A repeat within one team is only a hint and is not checked again for range
                    // or ownership. A first occurrence outside 0..spawns-1 is an error. Example:
                    // with 2 points, the list [3,3] gives an out-of-range error for the first 3
                    // and a duplicate hint for the second.
                    if (!seen.Add(s))
                        list.Add((false, tr("Team " + name + ": Spawn " + (s + 1) + " steht doppelt in der Liste.",
                            "Team " + name + ": spawn " + (s + 1) + " is listed twice.")));
                    else if (s < 0 || s >= spawns)
                        list.Add((true, spawns == 0
                            ? tr("Team " + name + " verweist auf Spawn-Index " + s + ", aber die Karte hat keine eigenen Spawnpunkte (spawns.points ist leer).",
                                "Team " + name + " refers to spawn index " + s + ", but the map has no custom spawn points (spawns.points is empty).")
                            : tr("Team " + name + " verweist auf Spawn-Index " + s + " – es gibt nur " + spawns + " Spawnpunkte (Indizes 0 bis " + (spawns - 1) + ").",
                                "Team " + name + " refers to spawn index " + s + " – there are only " + spawns + " spawn points (indices 0 to " + (spawns - 1) + ").")));
                    else
                    {
                        // any becomes true only for a spawn that is in range and not repeated.
                        any = true;
                        // The earlier team keeps the spawn and the later one is reported as an
                        // error. Example: teams 0 and 2 both list index 4, so the message names
                        // both teams and shows spawn 5.
                        if (owner.TryGetValue(s, out int other))
                            list.Add((true, tr("Spawn " + (s + 1) + " gehört zu " + TeamDisplayName(spec, other, tr) + " und zu " + name + " – ein Spawn gehört genau einem Team.",
                                "Spawn " + (s + 1) + " belongs to " + TeamDisplayName(spec, other, tr) + " and to " + name + " – a spawn belongs to exactly one team.")));
                        else owner[s] = i;
                    }
                }
                // A team with only invalid or duplicate entries does not count as having spawns.
                if (any) hasSpawns++;
            }
            // The hint fires only when some, but not all, played teams have spawns. Example: with
            // n=3 and two teams holding spawns, the hint appears; with no team holding spawns, it
            // does not appear, because everyone shares the spawns.
            if (mode == "teams" && spawns > 0 && hasSpawns > 0 && hasSpawns < n)
                list.Add((false, tr("Nicht jedes Team hat eigene Spawns – Teams ohne starten auf den allgemeinen Spawns und können dort neben einem anderen Team landen.",
                    "Not every team has its own spawns – teams without start on the shared spawns and may land next to another team.")));

            // An unknown or missing Win canonicalizes to null, so it raises no "hold" hint here.
            // Unknown values were already reported above.
            string win = TeamCanon(spec.Win, TeamWins);
            if (mode != "coop" && (win == "koth" || win == "first") && !GameSpec.HasEffect(map, "hold"))
                list.Add((false, tr("Sieg „Gipfel halten“ braucht eine Effektzone mit dem Effekt „hold“ – die Karte hat keine.",
                    "Victory “king of the hill” needs an effect zone with the “hold” effect – the map has none.")));
            // An empty list means nothing was found.
            return list;
        }

        /// <summary>Spieleranzahl: Spanne und Empfehlung gegen den Modus und die Spawnpunkte geprüft.</summary>
        private static void PlayerIssues(List<(bool Error, string Text)> list, PeakMap map, TeamsSpec spec,
            string mode, int points, Func<string, string, string> tr)
        {
            // If Players is null, only the spawn-point checks after the block run, and most stays
            // 0.
            var p = map?.Players;
            // This is the upper bound for every player-count field.
            const int max = 16;
            if (p != null)
            {
                // Each field is paired with its German and English label, so one loop can check
                // all four. A value of 0 means "not specified" and passes.
                foreach ((int v, string deT, string enT) in new[] {
                    (p.Min, "Mindestens", "Minimum"), (p.Max, "Höchstens", "Maximum"),
                    (p.RecommendedMin, "Empfohlen ab", "Recommended from"), (p.RecommendedMax, "Empfohlen bis", "Recommended up to") })
                    if (v < 0 || v > max)
                        list.Add((true, tr("Spieleranzahl „" + deT + "“ " + v + " ist ungültig – 0 (keine Angabe) bis " + max + ".",
                            "Player count “" + enT + "” " + v + " is invalid – 0 (not specified) to " + max + ".")));
                // Min and Max are compared only when both are set (greater than 0).
                if (p.Min > 0 && p.Max > 0 && p.Min > p.Max)
                    list.Add((true, tr("Spieleranzahl: mindestens " + p.Min + " ist mehr als höchstens " + p.Max + ".",
                        "Player count: minimum " + p.Min + " is more than maximum " + p.Max + ".")));
                if (p.RecommendedMin > 0 && p.RecommendedMax > 0 && p.RecommendedMin > p.RecommendedMax)
                    list.Add((true, tr("Empfohlen ab " + p.RecommendedMin + " ist mehr als empfohlen bis " + p.RecommendedMax + ".",
                        "Recommended from " + p.RecommendedMin + " is more than recommended up to " + p.RecommendedMax + ".")));
                // Each recommendation bound is tested only when it is set, and Max only limits it
                // when Max is set. Example: Min 2, Max 8, RecommendedMin 1 gives this hint.
                if ((p.RecommendedMin > 0 && (p.RecommendedMin < p.Min || (p.Max > 0 && p.RecommendedMin > p.Max)))
                    || (p.RecommendedMax > 0 && ((p.Max > 0 && p.RecommendedMax > p.Max) || p.RecommendedMax < p.Min)))
                    list.Add((false, tr("Die Empfehlung liegt außerhalb von mindestens–höchstens.",
                        "The recommendation lies outside minimum–maximum.")));
                // Only a Min of exactly 1 is flagged; 0 means "not specified".
                if (mode != "coop" && p.Min == 1)
                    list.Add((false, tr("Teams und jeder gegen jeden brauchen mindestens 2 Spieler – mindestens auf 2 stellen?",
                        "Teams and free-for-all need at least 2 players – set the minimum to 2?")));
                int n = TeamCount(spec);
                // Example: Max 2 with 3 teams means at least one team gets no player.
                if (mode == "teams" && p.Max > 0 && p.Max < n)
                    list.Add((false, tr("Höchstens " + p.Max + " Spieler, aber " + n + " Teams – mindestens ein Team bleibt leer.",
                        "At most " + p.Max + " players but " + n + " teams – at least one team stays empty.")));
            }
            // most is the stated maximum number of players, or 0 when none is set.
            int most = p != null && p.Max > 0 ? p.Max : 0;
            // The "together" spawn mode is matched case-insensitively, and it suppresses the hint
            // that several players share one point.
            bool together = string.Equals(map?.Spawns?.Mode, "together", StringComparison.OrdinalIgnoreCase);
            // Example: Max 8 with 5 points and no "together" mode gives the hint. With 0 points
            // this hint is skipped and the next check takes over.
            if (most > 1 && points > 0 && points < most && !together)
                list.Add((false, tr("Für bis zu " + most + " Spieler gibt es nur " + points + " Spawnpunkte – mehrere starten auf demselben Punkt.",
                    "Up to " + most + " players but only " + points + " spawn points – several start on the same point.")));
            // This check is independent of Players, so it also runs when p is null.
            if (mode != "coop" && points == 0)
                list.Add((false, tr("Teamspiel ohne eigene Spawnpunkte: Alle starten am Spawn des Spiels, Gegner direkt nebeneinander.",
                    "Team play without custom spawn points: everyone starts at the game's spawn, opponents right next to each other.")));
            if (mode == "teams" && most > 0 && spec?.List != null && points > 0)
            {
                int n = TeamCount(spec);
                // This is ceiling division, giving the most players one team can get. Example:
                // most 10 and n 3 give (10+2)/3 = 4.
                int per = (most + n - 1) / n;
                for (int i = 0; i < Math.Min(n, spec.List.Count); i++)
                {
                    var sp = spec.List[i]?.Spawns;
                    // Only indices inside the current point list count, and a repeated index
                    // counts each time.
                    int own = sp == null ? 0 : sp.Count(s => s >= 0 && s < points);
                    // Teams with no valid spawns are left out here; the shared-spawn hint in
                    // TeamIssues covers them.
                    if (own > 0 && own < per)
                        list.Add((false, tr(TeamDisplayName(spec, i, tr) + " hat " + own + " Start-Spawns, bei " + most + " Spielern sind es bis zu " + per + " je Team.",
                            TeamDisplayName(spec, i, tr) + " has " + own + " start spawns; with " + most + " players there are up to " + per + " per team.")));
                }
            }
        }

        /// <summary>Die Zuteilung der Team-Spawnpunkte mitziehen, wenn zwei Spawns die Plätze tauschen.</summary>
        internal static bool TeamSpawnsSwap(PeakMap map, int a, int b)
        {
            // The swap touches every team in List, including teams beyond the played count.
            var teams = map?.Teams?.List;
            // Swapping a spawn with itself changes nothing and reports false.
            if (teams == null || a == b) return false;
            bool any = false;
            foreach (var t in teams)
            {
                if (t?.Spawns == null) continue;
                for (int i = 0; i < t.Spawns.Count; i++)
                {
                    // The else-if swaps each entry only once. Example: swapping 1 and 3 turns
                    // [1,2] into [3,2] and [3] into [1].
                    if (t.Spawns[i] == a) { t.Spawns[i] = b; any = true; }
                    else if (t.Spawns[i] == b) { t.Spawns[i] = a; any = true; }
                }
            }
            // This is true if any team's list was rewritten.
            return any;
        }

        /// <summary>Nach dem Löschen der Spawns ihre Zuteilungen entfernen und die Nummern nachziehen.</summary>
        internal static bool TeamSpawnsRemoved(PeakMap map, IEnumerable<int> removed)
        {
            var teams = map?.Teams?.List;
            if (teams == null || removed == null) return false;
            // Removed indices are validated against the spawn count as it is when this method is
            // called.
            int points = map.Spawns?.Points?.Count ?? 0;
            // The set is made distinct and sorted so BinarySearch can locate indices and count the
            // smaller ones.
            var set = removed.Where(i => i >= 0 && i < points).Distinct().OrderBy(i => i).ToList();
            if (set.Count == 0) return false;
            bool any = false;
            foreach (var t in teams)
            {
                if (t?.Spawns == null) continue;
                // The loop walks backwards so RemoveAt does not shift entries that have not been
                // visited yet.
                for (int i = t.Spawns.Count - 1; i >= 0; i--)
                {
                    int s = t.Spawns[i];
                    // If s is found, its assignment is dropped. Otherwise ~at is the number of
                    // removed indices below s, which is how far s moves down. Example: with {1,4}
                    // removed, 1 is dropped, 3 becomes 2, 6 becomes 4, and 0 stays 0.
                    int at = set.BinarySearch(s);
                    if (at >= 0) { t.Spawns.RemoveAt(i); any = true; continue; }
                    int below = ~at;
                    // Entries below every removed index keep their number and do not set any.
                    if (below > 0) { t.Spawns[i] = s - below; any = true; }
                }
            }
            return any;
        }

        /// <summary>Ungültige Zuteilungen zählen: Spawns, die es nicht gibt, oder die schon ein anderes Team hat.
        /// Mit apply werden sie entfernt. Gibt zurück, wie viele Einträge betroffen sind.</summary>
        internal static int TeamSpawnsPrune(PeakMap map, bool apply)
        {
            var teams = map?.Teams;
            if (teams?.List == null) return 0;
            // Validity is measured against the current number of spawn points.
            int points = map.Spawns?.Points?.Count ?? 0;
            // Only played teams are checked, so entries of teams beyond the played count are
            // neither counted nor removed.
            int n = Math.Min(TeamCount(teams), teams.List.Count);
            // taken is shared across teams in list order. A spawn already held by an earlier team,
            // or repeated within the same team, counts as bad.
            var taken = new HashSet<int>();
            int bad = 0;
            for (int i = 0; i < n; i++)
            {
                var ss = teams.List[i]?.Spawns;
                if (ss == null) continue;
                for (int k = 0; k < ss.Count; k++)
                {
                    int s = ss[k];
                    if (s < 0 || s >= points || !taken.Add(s))
                    {
                        bad++;
                        // k-- makes the loop look again at the entry that moved into slot k.
                        // Without apply, entries are only counted.
                        if (apply) { ss.RemoveAt(k); k--; }
                    }
                }
            }
            // This count is the same whether or not apply removed the entries.
            return bad;
        }

        /// <summary>Alle Zuteilungen ohne Rückfrage auf „zufällig“ stellen.</summary>
        internal static bool TeamSpawnsClearAll(PeakMap map)
        {
            var teams = map?.Teams?.List;
            if (teams == null) return false;
            // According to the method's summary, an empty Spawns list means random placement.
            // Lists that are already empty do not set any.
            bool any = false;
            foreach (var t in teams)
                if (t?.Spawns != null && t.Spawns.Count > 0) { t.Spawns.Clear(); any = true; }
            return any;
        }

        /// <summary>Alle Spawns reihum auf die da seienden Teams verteilen, ohne eine Rückfrage.</summary>
        internal static void TeamSpawnsSplit(TeamsSpec spec, int points)
        {
            // A null spec leaves nothing to split.
            if (spec == null) return;
            // The code below indexes List up to n-1 and clears every entry's Spawns without null
            // checks, so it relies on the list shape that TeamsFitList leaves.
            TeamsFitList(spec);
            int n = TeamCount(spec);
            // Old assignments of every team are dropped, including teams beyond n.
            foreach (var t in spec.List) t.Spawns.Clear();
            // s*n/points hands out contiguous blocks of indices. Example: with 7 points and 3
            // teams, team 0 gets 0–2, team 1 gets 3–4 and team 2 gets 5–6. With 0 points nothing
            // is assigned.
            for (int s = 0; s < points; s++)
                spec.List[s * n / points].Spawns.Add(s);
        }

        /// <summary>Einen Spawn genau einem Team zuteilen (team = -1 → zufällig).</summary>
        internal static void TeamSpawnSet(TeamsSpec spec, int spawn, int team)
        {
            if (spec == null) return;
            TeamsFitList(spec);
            // The spawn is first taken away from every team, so afterwards it belongs to at most
            // one team.
            foreach (var t in spec.List) t.Spawns.RemoveAll(s => s == spawn);
            // A team of -1, or any team outside the played count, leaves the spawn unassigned,
            // which means random.
            if (team < 0 || team >= TeamCount(spec)) return;
            spec.List[team].Spawns.Add(spawn);
            // Sorting keeps each team's list in ascending order after the append.
            spec.List[team].Spawns.Sort();
        }

        /// <summary>Einen Spawn für ein Team zuteilen oder entziehen.</summary>
        internal static void TeamSpawnToggle(TeamsSpec spec, int spawn, int team)
        {
            // Unlike TeamSpawnSet, a negative team does nothing here, so it cannot clear an
            // assignment.
            if (spec == null || team < 0) return;
            TeamsFitList(spec);
            // If the team already holds the spawn, it is removed from that team only. Otherwise
            // TeamSpawnSet also takes it away from any other team.
            if (team < spec.List.Count && spec.List[team].Spawns.Contains(spawn))
                spec.List[team].Spawns.RemoveAll(s => s == spawn);
            else TeamSpawnSet(spec, spawn, team);
        }

        // ─── Marker ────────────────────────────────────────────────────────────────────────────────────────────

        private void WoMarkers()
        {
            var markers = EditorSession.Markers;
            LayoutSpace(8f);
            // The heading says "Platforms" on biome maps, and the count is shown only when markers
            // exist.
            Heading(EditorSession.Map?.IsBiome == true ? Loc.Tr("Plattformen", "Platforms") : Loc.Tr("Marker des Spiels", "Game markers"),
                markers.Count > 0 ? GuiText.Int(markers.Count) : null);
            Hint(Loc.Tr("Anklicken, 2 verschiebt, Entf setzt zurück.", "Click one, 2 moves it, Del resets it."));

            // Biome maps skip the spawn list and the link to the game-mode tab.
            bool biome = EditorSession.Map?.IsBiome == true;

            if (!biome) WoSpawns();

            if (EditorSession.Map != null && !biome
                && Button(Loc.Tr("Spielregeln & Teams → Karte › Spielmodus", "Game rules & teams → Map › Game mode"), false, IconId.Person, Loc.Tr("Modus, Regeln, Teams (Namen, Farben, Start-Spawns) und Spieleranzahl stehen im Reiter Karte › Spielmodus.", "Mode, rules, teams (names, colors, start spawns) and player count are in the Map › Game mode tab."), 28f))
            {
                // The tab switch is deferred through Later. It moves to tab 3, sub-tab 1.
                Later(() =>
                {
                    SetTab(3);
                    // Scroll positions are kept per sub-tab: the current sub-tab's position is
                    // stored before the switch, and the target's position is restored.
                    _mpSubScroll[_mpSub] = _leftScroll;
                    _mpSub = 1;
                    _leftScroll = _mpSubScroll[1];
                });
            }

            // Without markers, nothing below is drawn.
            if (markers.Count == 0)
            {
                Muted(Loc.Tr("Keine Marker gefunden.", "No markers found."));
                return;
            }
            // WoMarkerOrder sets the order of the sections. Types that have no markers get no
            // section.
            foreach (var type in WoMarkerOrder)
            {
                if (type == ForgeTag.MarkerType.None) continue;
                int count = 0, moved = 0, off = 0;
                // One counting pass per type gathers the total, the moved markers and the hidden
                // markers.
                for (int i = 0; i < markers.Count; i++)
                {
                    var m = markers[i];
                    if (m.Type != type) continue;
                    count++;
                    if (m.Overridden) moved++;
                    // Hidden markers are counted only during Repaint and only for types that can
                    // be hidden.
                    if (IsRepaint && WoCanHide(m) && m.Hidden) off++;
                }
                if (count == 0) continue;
                string detail = null;
                // The detail text exists only in Repaint; other events pass null. Example: 5
                // markers with 2 moved gives "5 · 2 moved".
                if (IsRepaint)
                {
                    detail = GuiText.Int(count);
                    if (moved > 0) detail += Loc.Tr(" · " + moved + " verschoben", " · " + moved + " moved");
                    if (off > 0) detail += Loc.Tr(" · " + off + " aus", " · " + off + " off");
                }
                // Sections for campfires and the biome start and end platforms start open.
                bool open = type == ForgeTag.MarkerType.None || type == ForgeTag.MarkerType.Campfire
                    || type == ForgeTag.MarkerType.BiomeStart || type == ForgeTag.MarkerType.BiomeEnd;
                // Rows pass their index into the full marker list, which is the index that
                // selection uses.
                if (BeginSection(WoMarkerSection(type), WoMarkerGroup(type), detail, open, WoMarkerIcon(type)))
                {
                    for (int i = 0; i < markers.Count; i++)
                        if (markers[i].Type == type) WoMarkerRow(markers[i], i);
                    EndSection();
                }
            }
        }

        private void WoMarkerRow(EditorSession.MarkerRef m, int index)
        {
            // Every marker row is 26 pixels high.
            var r = Line(26f);
            string text = m.Label;
            string tip = null;
            // The tooltip is built only when the row is hovered during Repaint.
            if (IsRepaint && Hover(r)) tip = text + "\n" + Loc.Tr("Klicken: auswählen und hinfliegen · Umschalt: dazuwählen", "Click: select and fly there · Shift: add to the selection");
            // A click on the row hands the selection to WoSelectLater instead of selecting during
            // the draw.
            if (ListRow(r, text, IsRepaint ? WoMarkerDetail(m) : null, EditorSession.IsSelected(ForgeTag.Kind.Marker, index), IconId.None, null, tip, 0f))
                WoSelectLater(ForgeTag.Kind.Marker, index);
        }

        /// <summary>
        /// Later runs SelectFromList after the current GUI pass, with the same kind and index.
        /// </summary>
        private void WoSelectLater(ForgeTag.Kind kind, int index) { Later(() => SelectFromList(kind, index)); }

        /// <summary>
        /// One section id is built per enum value and stored at that value's number. The array is
        /// sized to the highest value plus one, and gaps stay null.
        /// </summary>
        private static string[] WoBuildMarkerSectionIds()
        {
            var types = (ForgeTag.MarkerType[])Enum.GetValues(typeof(ForgeTag.MarkerType));
            int hi = 0;
            foreach (var t in types) hi = Math.Max(hi, (int)t);
            var ids = new string[hi + 1];
            foreach (var t in types) ids[(int)t] = "wo.m." + t;
            return ids;
        }

        /// <summary>
        /// Values outside the table, or gaps in it, fall back to building the same "wo.m." id.
        /// </summary>
        private static string WoMarkerSection(ForgeTag.MarkerType t)
        {
            int i = (int)t;
            return i >= 0 && i < WoMarkerSectionIds.Length && WoMarkerSectionIds[i] != null ? WoMarkerSectionIds[i] : "wo.m." + t;
        }

        /// <summary>
        /// Auswahl im Spiel öffnet den passenden Abschnitt im Fenster: bei einem Marker den seines Typs,
        /// bei einem Wegstück den der Wege. Geprüft wird nur, wenn sich die Auswahl geändert hat.
        /// </summary>
        private void WoRevealSelectedMarker()
        {
            // Only Layout events pass, so the other events of the same frame do not repeat the
            // check.
            if (Event.current.type != EventType.Layout) return;
            // Only the first selected item decides which section to open.
            Sel? sel = EditorSession.HasSelection ? EditorSession.Selection[0] : (Sel?)null;
            // Nullable.Equals treats two nulls as equal. While the selection is unchanged, a
            // section the user closed stays closed.
            if (Nullable.Equals(sel, _woLastSel)) return;
            _woLastSel = sel;
            if (!sel.HasValue) return;
            // The index is checked against Markers.Count before it is used to read a marker's
            // type.
            if (sel.Value.Kind == ForgeTag.Kind.Marker && sel.Value.Index < EditorSession.Markers.Count)
                _open[WoMarkerSection(EditorSession.Markers[sel.Value.Index].Type)] = true;
            else if (sel.Value.Kind == ForgeTag.Kind.Segment)
                _open["wo.segments"] = true;
        }

        /// <summary>
        /// Only fog walls and weather markers can be switched off.
        /// </summary>
        private static bool WoCanHide(EditorSession.MarkerRef m)
        {
            return m.Type == ForgeTag.MarkerType.FogWall || m.Type == ForgeTag.MarkerType.Weather;
        }

        private static string WoMarkerDetail(EditorSession.MarkerRef m)
        {
            // Markers of type None show spawn and team details. Hidden markers show "off", and
            // moved markers show an accented "moved". All others show their height rounded to
            // whole units.
            if (m.Type == ForgeTag.MarkerType.None) return WoSpawnDetail(m);
            if (WoCanHide(m) && m.Hidden) return Loc.Tr("aus", "off");
            return m.Overridden ? Acc(Loc.Tr("verschoben", "moved")) : "y " + m.Position.y.ToString("0");
        }

        private static string WoSpawnDetail(EditorSession.MarkerRef m)
        {
            string y = "y " + m.Position.y.ToString("0");
            PeakMap map = EditorSession.Map;
            // A negative team means the spawn has no team, so only the height is shown.
            int team = TeamOfSpawn(map, m.Index);
            if (team < 0) return y;
            // Angle brackets are replaced so a team name cannot open or close rich-text tags
            // inside the color tag.
            string name = TeamDisplayName(map.Teams, team, Loc.Tr).Replace("<", "‹").Replace(">", "›");
            return "<color=" + TeamColorHex(map.Teams, team) + ">" + name + "</color> · " + y;
        }

        /// <summary>
        /// These are plural section titles. The default case covers the remaining types, including
        /// None.
        /// </summary>
        private static string WoMarkerGroup(ForgeTag.MarkerType type)
        {
            switch (type)
            {
                case ForgeTag.MarkerType.BiomeStart: return Loc.Tr("Startplattform", "Start platform");
                case ForgeTag.MarkerType.BiomeEnd: return Loc.Tr("Zielplattform", "Goal platform");
                case ForgeTag.MarkerType.SpawnPoint: return Loc.Tr("Spawnpunkte", "Spawn points");
                case ForgeTag.MarkerType.Campfire: return Loc.Tr("Lagerfeuer", "Campfires");
                case ForgeTag.MarkerType.Summit: return Loc.Tr("Gipfel (Ziel)", "Summit (goal)");
                case ForgeTag.MarkerType.NadirStatue: return Loc.Tr("Nadir", "Nadir");
                case ForgeTag.MarkerType.FogWall: return Loc.Tr("Nebelwände", "Fog walls");
                case ForgeTag.MarkerType.Weather: return Loc.Tr("Wetter", "Weather");
                default: return Loc.Tr("Nebelursprünge", "Fog origins");
            }
        }

        /// <summary>
        /// These are singular names for a single marker, and they follow the same case order as
        /// WoMarkerGroup.
        /// </summary>
        private static string WoMarkerKind(ForgeTag.MarkerType type)
        {
            switch (type)
            {
                case ForgeTag.MarkerType.BiomeStart: return Loc.Tr("Startplattform", "Start platform");
                case ForgeTag.MarkerType.BiomeEnd: return Loc.Tr("Zielplattform", "Goal platform");
                case ForgeTag.MarkerType.SpawnPoint: return Loc.Tr("Spawnpunkt", "Spawn point");
                case ForgeTag.MarkerType.Campfire: return Loc.Tr("Lagerfeuer", "Campfire");
                case ForgeTag.MarkerType.Summit: return Loc.Tr("Gipfel", "Summit");
                case ForgeTag.MarkerType.NadirStatue: return Loc.Tr("Amulett-Statue", "Amulet statue");
                case ForgeTag.MarkerType.FogWall: return Loc.Tr("Nebelwand", "Fog wall");
                case ForgeTag.MarkerType.Weather: return Loc.Tr("Wetter", "Weather");
                default: return Loc.Tr("Nebelursprung", "Fog origin");
            }
        }

        /// <summary>
        /// Some types share an icon: BiomeEnd and Campfire share one, and SpawnPoint and
        /// NadirStatue share another.
        /// </summary>
        private static IconId WoMarkerIcon(ForgeTag.MarkerType type)
        {
            switch (type)
            {
                case ForgeTag.MarkerType.BiomeStart: return IconId.Route;
                case ForgeTag.MarkerType.BiomeEnd: return IconId.Fire;
                case ForgeTag.MarkerType.SpawnPoint: return IconId.Person;
                case ForgeTag.MarkerType.Campfire: return IconId.Fire;
                case ForgeTag.MarkerType.Summit: return IconId.Target;
                case ForgeTag.MarkerType.NadirStatue: return IconId.Person;
                case ForgeTag.MarkerType.FogWall: return IconId.Wall;
                case ForgeTag.MarkerType.Weather: return IconId.Wind;
                default: return IconId.Cloud;
            }
        }

        private static string WoMoveText(Vector3 offset, float yaw)
        {
            // Each axis is shown as a signed whole number. Example: (1.4, -2.6, 0) becomes "+1 /
            // -3 / +0 m".
            string total = offset.x.ToString("+0;-0") + " / " + offset.y.ToString("+0;-0") + " / " + offset.z.ToString("+0;-0") + " m";
            // Yaw is added only when its magnitude is more than 0.01 degrees. Example: 90.2 adds "
            // · 90°".
            return total + (Mathf.Abs(yaw) > 0.01f ? " · " + yaw.ToString("0") + "°" : "");
        }
    }
}
