/*
 * Builds the editor's checklist of game-mode hints for a map. Each GmCheck pairs a status (Ok, and
 * optionally Error) with bilingual text from Loc.Tr, an optional button label and action, and a
 * tooltip. GmChecks first adds a spawn-count check that every mode gets, then a per-team spawn
 * check for team lineups. It then switches on the spec's Engine and, inside several engines, on
 * its Mode, adding the entries that engine depends on. Counts are read from the passed map through
 * helpers such as GmZones and GmCaptureNumbers. Button actions read EditorSession.Map when
 * clicked, and in-place edits end with Change(false, false, false).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    /// <summary>Konkrete Hinweise nichtstandard: was im Spiel unsichtbar, unerreichbar oder tot bleibt.</summary>
    private List<GmCheck> GmChecks(PeakMap map, GameSpec g)
    {
        // Entries are appended in a fixed order: spawns first, then team spawns, then the
        // engine-specific checks. The caller receives them in that order.
        var list = new List<GmCheck>();
        // A null Spawns or Points counts as zero spawn points, so a fresh map still gets a check
        // instead of throwing.
        int nsp = map.Spawns?.Points?.Count ?? 0;
        bool teams = g.IsTeamPlay;
        // The required count is the map's maximum player count, but at least 2 for team play and 1
        // otherwise. For example, team play with Players.Max 8 needs 8, and a free-for-all map
        // without Players needs 1. The text appends "of need" only while short. The check is an
        // Error only for team play with no spawns at all.
        int need = Math.Max(teams ? 2 : 1, map.Players?.Max ?? 0);
        // Always = true is set here and on the pitch hint further down; every other entry leaves
        // it unset.
        list.Add(new GmCheck
        {
            Ok = nsp >= need,
            Error = teams && nsp == 0,
            Text = Loc.Tr($"Spawnpunkte: {nsp}" + (nsp < need ? $" von {need}" : ""), $"Spawn points: {nsp}" + (nsp < need ? $" of {need}" : "")),
            Button = Loc.Tr("Spawns setzen", "Place spawns"),
            Act = () => Tools?.BeginPlaceSpecial("spawn"),
            Always = true,
            Tip = Loc.Tr("Setzt einen Spawnpunkt dort, wohin die Kamera schaut. Jeder Spieler braucht einen eigenen; die Spieleranzahl (oben) legt fest, wie viele.",
                         "Places a spawn point where the camera looks. Every player needs their own; the player count (above) sets how many.")
        });
        // Per-team start spawns are checked only when Lineup is exactly "teams" and Teams exists.
        // This is a separate test from the IsTeamPlay flag used for the spawn minimum above.
        if (g.Lineup == "teams" && map.Teams != null)
        {
            // A team lacks start spawns when TeamSpawnsOf returns an empty list for its index.
            // lackend counts such teams over the indices 0 to TeamCount minus 1.
            int tnum = TeamCount(map.Teams);
            int lackend = 0;
            for (int ti = 0; ti < tnum; ti++) if (TeamSpawnsOf(map.Teams, ti).Count == 0) lackend++;
            // The Split button is offered only when the map has at least one spawn point. With
            // none, Button is null.
            list.Add(new GmCheck
            {
                Ok = lackend == 0,
                Text = lackend == 0 ? Loc.Tr("Jedes Team hat Start-Spawns", "Every team has start spawns")
                                    : Loc.Tr($"{lackend} Team(s) ohne eigene Start-Spawns", $"{lackend} team(s) without start spawns"),
                Button = nsp > 0 ? Loc.Tr("Aufteilen", "Split") : null,
                Act = () => { var m = EditorSession.Map; if (m?.Teams == null) return;
                              // The action works on the current session map and returns early if
                              // it has no Teams. TeamsFitList runs before TeamSpawnsSplit, which
                              // receives the spawn count as it is at click time.
                              TeamsFitList(m.Teams); TeamSpawnsSplit(m.Teams, m.Spawns?.Points?.Count ?? 0);
                              Change(false, false, false); },
                Tip = Loc.Tr("Ohne eigene Spawns starten Teams gemischt auf den allgemeinen Punkten. „Aufteilen“ gibt die Spawns der Reihe nach an die Teams.",
                             "Without own spawns, teams start mixed on the shared points. “Split” hands the spawns to the teams in order.")
            });
        }
        // Hold zones are counted once before the switch, and only the koth branch reads nHold.
        int nHold = GmZones(map, "hold");
        switch (g.Engine)
        {
            case "koth":
                // One hold zone is the minimum for king of the hill.
                list.Add(GmZoneCheck(nHold, 1, true, "hold", Loc.Tr("Haltezone", "Hold zone"),
                    Loc.Tr("Die Zone, die gehalten werden muss (Effekt „hold“). Mehrere Zonen zählen zusammen – beim wandernden Hügel ist immer eine aktiv.",
                           "The zone to hold (effect “hold”). Several zones count together – with a moving hill one of them is active at a time.")));
                // For a rotating hill (Rotate > 0), a second check reuses the same count against a
                // minimum of 2. One hold zone therefore passes the first check but fails this one.
                if (g.KothR.Rotate > 0) list.Add(GmZoneCheck(nHold, 2, true, "hold", Loc.Tr("Haltezonen zum Wandern", "Hold zones to move between"),
                    Loc.Tr("Der wandernde Hügel braucht mindestens zwei Haltezonen.", "The moving hill needs at least two hold zones.")));
                break;
            case "climb":
                // The legacy climb goal "hold" yields a single Error entry without a button.
                if (g.ClimbR.Goal == "hold")
                {
                    list.Add(new GmCheck { Ok = false, Error = true, Text = Loc.Tr("Altes Ziel „Zone halten“ – unter Regeln umstellen", "Old goal “hold a zone” – switch it under Rules") });
                    // This break leaves the switch, so none of the ending checks below are added
                    // for that goal.
                    break;
                }
                // EndMode is compared case-insensitively. A missing Base makes the comparison
                // false, which leads to the helicopter branch.
                if (string.Equals(map.Base?.EndMode, "nadir", StringComparison.OrdinalIgnoreCase)) {
                    // The Nadir campfires are resolved once. Their display names are joined with
                    // ", " for reuse in two texts below.
                    var nFires = GmNadirFires(map);
                    var nNames = string.Join(", ", nFires.Select(f => GmFireName(map, f)));
                    // When EndingPlacer reports gems active, the checks cover statue, shrines and
                    // optional campfires. Otherwise only the campfire route is checked.
                    if (EndingPlacer.GemsActive(map)) {
                        // The statue counts as placed only when its array has at least three
                        // entries. An unplaced statue is an Error only if GmStatueUnreachable also
                        // returns true.
                        bool sgesetzt = map.Base.Nadir?.Statue != null && map.Base.Nadir.Statue.Length >= 3;
                        list.Add(new GmCheck {
                            Ok = sgesetzt, Error = !sgesetzt && GmStatueUnreachable(map),
                            Text = sgesetzt ? Loc.Tr("Amulett-Statue gesetzt", "Amulet statue placed")
                                            : Loc.Tr("Amulett-Statue setzen", "Place the amulet statue"),
                            Button = Loc.Tr("Statue setzen", "Place statue"),
                            Act = () => Tools?.BeginPlaceSpecial("statue"),
                            Tip = Loc.Tr("In die Welt klicken: Dort steht die Statue, in die man die vier Amulette setzt. Ohne eigenen Platz steht sie oben am Kiln – auf nackten oder abgeschalteten Etappen im Leeren.",
                                         "Click into the world: the statue for the four amulets stands there. Without an own spot it stands up at the Kiln – in the void on bare or switched-off stages.")
                        });
                        // PlacedShrines supplies the number found on the map, which the check
                        // below compares against 4.
                        int schreine = LorviNex.Build.NadirStatue.PlacedShrines(map);
                        // naechster is the first name in NadirStatue.Shrines with no prop of that
                        // prefab, compared case-insensitively. With no props at all, the first
                        // name is chosen. When every shrine exists it is null, which removes both
                        // the button and the action.
                        string naechster = LorviNex.Build.NadirStatue.Shrines.FirstOrDefault(a => map.Props == null || !map.Props.Exists(p => string.Equals(p.Prefab, a, StringComparison.OrdinalIgnoreCase)));
                        // The (Action)null cast gives the conditional expression a type, because a
                        // lambda and a bare null have none on their own.
                        list.Add(new GmCheck {
                            Ok = schreine >= 4, Text = Loc.Tr($"Amulett-Schreine {schreine}/4 gesetzt", $"Amulet shrines {schreine}/4 placed"),
                            Button = naechster != null ? Loc.Tr("Schrein setzen", "Place shrine") : null,
                            Act = naechster != null ? () => GmPlaceAmulet(naechster) : (Action)null,
                            Tip = Loc.Tr("Fehlende Schreine bringen nur Etappen mit, die nicht „nackt“ sind. Alle vier Amulette in die Statue → Scout's Honor → Nadir.",
                                         "Missing shrines only come with stages that are not “bare”. All four amulets into the statue → Scout's Honor → Nadir.")
                        });
                        // Campfires that also lead into the Nadir are listed as an informational
                        // entry that is always Ok.
                        if (nFires.Count > 0) list.Add(new GmCheck { Ok = true,
                            Text = Loc.Tr($"Zusätzlich Lagerfeuer {nNames} → Nadir", $"Also campfire {nNames} → Nadir") });
                    } else {
                        // Without gems the campfires are the only listed way in, so an empty list
                        // is both not ok and an Error.
                        list.Add(new GmCheck { Ok = nFires.Count > 0, Error = nFires.Count == 0,
                            Text = nFires.Count > 0 ? Loc.Tr($"Ende: Nadir über Lagerfeuer {nNames}", $"Ending: Nadir via campfire {nNames}")
                                                    : Loc.Tr("Nadir: kein Lagerfeuer führt hinein", "Nadir: no campfire leads into it"),
                            Tip = Loc.Tr("Unter „Ablauf: Start und Ziel“ die Lagerfeuer abhaken, die ins Nadir führen.",
                                         "Tick the campfires that lead into the Nadir under “Flow: start and goal”.") });
                    }
                    // Independent of gems, a warning is added whenever GmNadirNeedsReload returns
                    // true.
                    if (GmNadirNeedsReload(map)) list.Add(new GmCheck { Ok = false,
                        Text = Loc.Tr("Nadir erst nach dem nächsten Laden der Karte da", "Nadir only there after the map is loaded again"),
                        Tip = Loc.Tr("Beim Laden war das Nadir noch aus der Karte geräumt.", "When the map was loaded the Nadir was still removed.") });
                } else {
                    // A helicopter goal counts as set when EndPoint has at least three entries.
                    bool gesetzt = map.Base?.EndPoint != null && map.Base.EndPoint.Length >= 3;
                    // The check passes when a goal is set, when Base is missing, or when
                    // EndSegment is negative. Only a non-negative EndSegment without an EndPoint
                    // fails. The text follows the same cases: goal set, end campfire, or the
                    // game's original summit. The tooltip formats the constant 45 with "0", so it
                    // shows as a whole number of metres.
                    list.Add(new GmCheck
                    {
                        Ok = gesetzt || map.Base == null || map.Base.EndSegment < 0,
                        Text = gesetzt ? Loc.Tr("Ziel (Helikopter) gesetzt", "Goal (helicopter) set")
                             : (map.Base != null && map.Base.EndSegment >= 0 ? Loc.Tr("Ziel: End-Lagerfeuer", "Goal: end campfire")
                                                                              : Loc.Tr("Ziel: Original-Gipfel des Spiels", "Goal: the game's original summit")),
                        Button = Loc.Tr("Ziel setzen", "Set goal"),
                        Act = () => Tools?.BeginPlaceSpecial("summit"),
                        Tip = Loc.Tr($"In die Welt klicken: Dort ruft eine gezündete Leuchtfackel (Umkreis {45f:0} m) den Helikopter – er fliegt an, lässt das Seil herab.",
                                     $"Click into the world: a lit flare there (within {45f:0} m) calls the helicopter – it flies in and lowers the rope.")
                    });
                }
                break;
            case "waves":
                // Comparing the nullable result of Any with == true turns a missing Npcs or Types
                // into false.
                bool hasEnemy = map.Npcs?.Types?.Any(t => t.Faction == "hostile") == true;
                list.Add(new GmCheck
                {
                    Ok = hasEnemy,
                    Error = !hasEnemy,
                    Text = hasEnemy ? Loc.Tr("Feindlicher NPC-Typ vorhanden", "Hostile NPC type present")
                                    : Loc.Tr("Kein feindlicher NPC-Typ", "No hostile NPC type"),
                    Button = Loc.Tr("Pilz-Zombie anlegen", "Add mushroom zombie"),
                    Act = () => NpcCreateType("zombie", null),
                    Tip = Loc.Tr("Die Wellen bestehen aus feindlichen NPC-Typen. Der Pilz-Zombie des Spiels braucht kein eigenes Modell.",
                                 "Waves consist of hostile NPC types. The game's mushroom zombie needs no model of its own.")
                });
                // Waves count as on only when a WavesSpec exists and Enabled is set. The button
                // creates NpcsSpec and WavesSpec on demand, sets Enabled, and then calls Change.
                bool wOn = map.Npcs?.Waves != null && map.Npcs.Waves.Enabled;
                list.Add(new GmCheck { Ok = wOn, Error = !wOn,
                    Text = wOn ? Loc.Tr("Wellen eingerichtet", "Waves set up") : Loc.Tr("Wellen sind aus", "Waves are off"),
                    Button = Loc.Tr("Wellen an", "Waves on"),
                    Act = () => { var m = EditorSession.Map; if (m == null) return; m.Npcs ??= new NpcsSpec(); m.Npcs.Waves ??= new WavesSpec(); m.Npcs.Waves.Enabled = true; Change(false, false, false); } });
                // Enemy spawn zones are counted from the collection GmCaptureNumbers returns for
                // "wavespawn". The false third argument to GmZoneCheck differs from the true that
                // most zone checks pass.
                int wSpawns = GmCaptureNumbers(map, "wavespawn").Count;
                list.Add(GmZoneCheck(wSpawns, 1, false, "wavespawn", Loc.Tr("Spawnzonen für Gegner", "Enemy spawn zones"),
                    Loc.Tr("Hier erscheinen die Wellen-Gegner – zufällig in der Zone. Mehrere Zonen (A, B …) lassen sich je Gegner-Gruppe zuordnen. Ohne Zone: an NPC-Spawnpunkten, sonst im Ring um die Spieler.",
                           "Wave enemies appear here – at random inside the zone. Several zones (A, B …) can be assigned per enemy group. Without a zone: at NPC spawn points, otherwise in a ring around the players.")));
                break;
            case "scenario":
                // ScenarioR supplies the win expression and is also handed to GmUnsetFlags below.
                var zenario = g.ScenarioR;
                // A win condition that is empty or only whitespace counts as missing and is an
                // Error.
                bool winGesetzt = !string.IsNullOrWhiteSpace(zenario.Win);
                list.Add(new GmCheck { Ok = winGesetzt, Error = !winGesetzt,
                    Text = winGesetzt ? Loc.Tr($"Sieg, wenn: {zenario.Win}", $"Win when: {zenario.Win}") : Loc.Tr("Keine Siegbedingung", "No win condition"),
                    Tip = Loc.Tr("Unter „Regeln“ eintragen, z. B. flag:generator_an oder count:teile>=4.", "Enter it under “Rules”, e.g. flag:generator_on or count:parts>=4.") });
                // MapFlagSet collects the map's flags, and GmUnsetFlags compares them with the
                // scenario. Every name it returns is listed in one warning without a button. An
                // empty result adds nothing.
                var unbrauchbar = GmUnsetFlags(MapFlagSet(map), zenario);
                if (unbrauchbar.Count > 0) list.Add(new GmCheck { Ok = false,
                    Text = Loc.Tr($"Merker nirgends gesetzt: {string.Join(", ", unbrauchbar)}", $"Flags never set: {string.Join(", ", unbrauchbar)}"),
                    Tip = Loc.Tr("Kein Gespräch, keine Interaktion und kein Auslöser der Karte setzt diesen Merker – Tippfehler?",
                                 "No dialog, interaction or trigger on this map sets this flag – a typo?") });
                break;
            case "domination":
            case "assault":
                // Domination and assault share one block. Domination needs two capture zones and
                // assault needs one; either is an Error only at zero. For example, assault with
                // one zone is ok and shows just "Capture zones: 1".
                bool kothMode = g.Engine == "domination";
                int nCaps = GmCaptureNumbers(map, "capture").Count;
                int needCaps = kothMode ? 2 : 1;
                // The button label is the letter that GmLetter gives for the number GmNextNumber
                // returns for "capture".
                string nextLetter = GmLetter(GmNextNumber(map, "capture"));
                list.Add(new GmCheck
                {
                    Ok = nCaps >= needCaps, Error = nCaps == 0,
                    Text = Loc.Tr($"Eroberungszonen: {nCaps}", $"Capture zones: {nCaps}") + (nCaps < needCaps ? Loc.Tr($" von {needCaps}", $" of {needCaps}") : ""),
                    Button = Loc.Tr($"Zone {nextLetter}", $"Zone {nextLetter}"),
                    Act = () => GmPlaceZone("capture"),
                    Tip = kothMode
                        ? Loc.Tr("Zonen A, B, C … – wer eine hält, sammelt Punkte. Kästen mit derselben Nummer sind eine Zone.",
                                 "Zones A, B, C … – holding one scores points. Boxes with the same number form one zone.")
                        : Loc.Tr("Die Angreifer (Team 1) erobern die Zonen der Reihe nach: A, dann B … Die letzte Zone ist der Gipfel.",
                                 "The attackers (team 1) take the zones in order: A, then B … The last zone is the summit.")
                });
                // Only assault checks staged spawns.
                if (!kothMode)
                {
                    // Spawns with a non-null Stage are counted, and null entries in the list are
                    // skipped. Having none is a warning, not an Error.
                    int nStaged = map.Spawns?.Points?.Count(sp => sp?.Stage != null) ?? 0;
                    list.Add(new GmCheck
                    {
                        Ok = nStaged > 0,
                        Text = nStaged > 0 ? Loc.Tr($"{nStaged} Spawn(s) mit Abschnitt", $"{nStaged} spawn(s) with a stage")
                                           : Loc.Tr("Spawns wandern nicht mit (kein Abschnitt gesetzt)", "Spawns don't move up (no stage set)"),
                        Tip = Loc.Tr("Im Inspektor eines Spawnpunkts „Abschnitt“ setzen: 0 = vor Zone A, 1 = nach A … Nach jeder Eroberung steigen die Teams an den Spawns des neuen Abschnitts wieder ein.",
                                     "Set “Stage” in a spawn point's Inspector: 0 = before zone A, 1 = after A … After each capture, teams respawn at the new stage's spawns.")
                    });
                }
                break;
            case "objects":
                // ctf and treasure share the base check. Its tooltip is chosen by mode.
                if (g.Mode == "ctf" || g.Mode == "treasure")
                {
                    // Team lineups need one base per team and never fewer than two; any other
                    // lineup needs a single base. GmBase receives true as its third argument
                    // whenever the lineup is not teams.
                    int nBasen = g.Lineup == "teams" ? Math.Max(2, TeamCount(map.Teams)) : 1;
                    int geBase = Enumerable.Range(0, nBasen).Count(t => GmBase(map, t, g.Lineup != "teams"));
                    // fehlt is the first index without a base. FirstOrDefault yields 0 when
                    // nothing is missing, but the button is null in that case. For example, three
                    // teams with bases for 0 and 2 give geBase 2 and fehlt 1, so the button reads
                    // "Base team 2". The action passes fehlt only for team lineups and null
                    // otherwise.
                    int fehlt = Enumerable.Range(0, nBasen).FirstOrDefault(t => !GmBase(map, t, g.Lineup != "teams"));
                    list.Add(new GmCheck
                    {
                        Ok = geBase >= nBasen, Error = geBase == 0,
                        Text = Loc.Tr($"Basen: {geBase} von {nBasen}", $"Bases: {geBase} of {nBasen}"),
                        Button = geBase < nBasen
                            ? (g.Lineup == "teams" ? Loc.Tr($"Basis Team {fehlt + 1}", $"Base team {fehlt + 1}") : Loc.Tr("Basis", "Base")) : null,
                        Act = () => GmPlaceZone("base", g.Lineup == "teams" ? fehlt : (int?)null),
                        Tip = g.Mode == "ctf"
                            ? Loc.Tr("Jede Basis trägt die Flagge ihres Teams; dorthin bringt man die gegnerische Flagge.",
                                     "Each base holds its team's flag; that's where you bring the enemy flag.")
                            : Loc.Tr("Hierhin werden die Schätze getragen (jeder für sich: eine Basis für alle).",
                                     "Treasures are carried here (free-for-all: one base for everyone).")
                    });
                }
                // Treasure mode also needs at least one treasure spot zone.
                if (g.Mode == "treasure")
                    list.Add(GmZoneCheck(GmZones(map, "treasure"), 1, true, "treasure", Loc.Tr("Schatz-Fundorte", "Treasure spots"),
                        Loc.Tr("An jedem Fundort taucht ein Schatz auf (und nach dem Abliefern wieder).",
                               "A treasure appears at each spot (and again after delivery).")));
                if (g.Mode == "soccer")
                {
                    // Goals are looked up by defending team index, 0 and 1. Both missing is an
                    // Error; one missing only makes the check not ok.
                    bool t1 = GmGoal(map, 0), t2 = GmGoal(map, 1);
                    // The button and action target the first missing goal: index 0 unless it
                    // exists, then index 1. With both present the button is null.
                    list.Add(new GmCheck { Ok = t1 && t2, Error = !t1 && !t2,
                        Text = Loc.Tr($"Tore: {(t1 ? 1 : 0) + (t2 ? 1 : 0)} von 2", $"Goals: {(t1 ? 1 : 0) + (t2 ? 1 : 0)} of 2"),
                        Button = !t1 ? Loc.Tr("Tor Team 1", "Goal team 1") : (!t2 ? Loc.Tr("Tor Team 2", "Goal team 2") : null),
                        Act = () => GmPlaceZone("goal", t1 ? 1 : 0),
                        Tip = Loc.Tr("Je Team ein Tor (Zone „goal“ mit Team = wer es verteidigt). Ball darin = Punkt für das andere Team.",
                                     "One goal per team (zone “goal” with team = who defends it). Ball inside = point for the other team.") });
                    // A missing kick-off spot is only a warning without the Error flag. The button
                    // is shown even when a spot exists.
                    int nBall = GmZones(map, "ball");
                    list.Add(new GmCheck { Ok = nBall > 0,
                        Text = nBall > 0 ? Loc.Tr("Anstoßpunkt gesetzt", "Kick-off spot set")
                                         : Loc.Tr("Kein Anstoßpunkt – Ball startet zwischen den Toren", "No kick-off spot – ball starts between the goals"),
                        Button = Loc.Tr("Anstoß", "Kick-off"), Act = () => GmPlaceZone("ball") });
                    // Frames are checked only once at least one goal exists. With neither goal,
                    // the pitch hint below takes this place.
                    if (t1 || t2)
                    {
                        // GoalZonesWithoutFrame is read here for the count and again inside the
                        // action, so a click handles whatever is unframed at that moment.
                        int ohne = EditorSession.GoalZonesWithoutFrame().Count;
                        list.Add(new GmCheck { Ok = ohne == 0,
                            Text = ohne == 0 ? Loc.Tr("Tore haben ein Gestell", "Goals have a frame")
                                             : Loc.Tr($"{ohne} Tor(e) ohne Gestell – im Spiel unsichtbar", $"{ohne} goal(s) without frame – invisible in game"),
                            Button = Loc.Tr("Gestelle bauen", "Build frames"),
                            Act = () => { int n = 0; foreach (int gi in EditorSession.GoalZonesWithoutFrame())
                                              if (EditorSession.BuildGoalFrame(gi, _pitch) != null) n++;
                                          // n counts only the BuildGoalFrame calls that return
                                          // non-null, so the reported number can be lower than the
                                          // number of unframed goals. Each call receives _pitch.
                                          EditorSession.Say(Loc.Tr($"{n} Torgestell(e) gebaut – Maße aus den Zonen.",
                                                                   $"{n} goal frame(s) built – sized from the zones."), 4f, true); },
                            Tip = Loc.Tr("Pfosten, Latte und Netz um die Tor-Zone (Holz und Netz aus „Spielfeld bauen“).",
                                         "Posts, crossbar and net around the goal zone (wood and net from “Build a pitch”).") });
                    }
                    else list.Add(new GmCheck { Ok = false, Always = true,
                        Text = Loc.Tr("Noch kein Feld – „Spielfeld bauen“ legt alles auf einmal an", "No pitch yet – “Build a pitch” adds everything at once"),
                        Button = Loc.Tr("Spielfeld", "Pitch"), Act = GmCreatePitchAhead,
                        Tip = Loc.Tr("Rasen, Linien, Tore mit Gestell und Zone, Anstoß und Team-Spawns dort, wohin die Kamera schaut.",
                                     "Grass, lines, goals with frame and zone, kick-off and team spawns where the camera looks.") });
                }
                // Rescue needs at least one victim zone and one extract zone, each checked on its
                // own.
                if (g.Mode == "rescue")
                {
                    list.Add(GmZoneCheck(GmZones(map, "victim"), 1, true, "victim", Loc.Tr("Bergungsgut", "Rescue items"),
                        Loc.Tr("Jede Zone wird zu einem Bergungsgut, das getragen werden muss.",
                               "Each zone becomes an item that has to be carried.")));
                    list.Add(GmZoneCheck(GmZones(map, "extract"), 1, true, "extract", Loc.Tr("Rettungszone", "Rescue zone"),
                        Loc.Tr("Hierhin wird das Bergungsgut getragen.", "Rescue items are carried here.")));
                }
                break;
            case "roles":
                // hunt and vip share the extraction check; only the tooltip differs by mode.
                if (g.Mode == "hunt" || g.Mode == "vip")
                    list.Add(GmZoneCheck(GmZones(map, "extract"), 1, true, "extract", Loc.Tr("Rettungszone", "Extraction zone"),
                        g.Mode == "hunt" ? Loc.Tr("Wer von den Gejagten hier ankommt, ist entkommen (z. B. oben am Helikopter).",
                                                  "Hunted players who get here have escaped (e.g. at the helicopter up top).")
                                         : Loc.Tr("Erreicht der VIP diese Zone, gewinnt sein Team.",
                                                  "If the VIP reaches this zone, their team wins.")));
                if (g.Mode == "prophunt")
                {
                    var dm = g.DisguiseR;
                    // With a restricted disguise list, only non-null props whose Prefab dm.Allows
                    // accepts are counted. Without a restriction, every prop counts, and a null
                    // Props list gives 0.
                    int verstecke = dm.Restricted ? (map.Props?.Count(p => p != null && dm.Allows(p.Prefab)) ?? 0)
                                                  : (map.Props?.Count ?? 0);
                    // Ok needs a restricted list and at least 10 matching objects, so an
                    // unrestricted setup never passes. For example, a restricted list with 12
                    // allowed props passes, while 9 shows the count but fails.
                    list.Add(new GmCheck { Ok = dm.Restricted && verstecke >= 10,
                        Text = !dm.Restricted ? Loc.Tr("Erlaubte Objekte wählen (jetzt: alles bis 3,5 m)", "Choose allowed objects (now: anything up to 3.5 m)")
                                              : Loc.Tr($"Verstecke: {verstecke} Objekte aus {dm.Props.Count} Arten", $"Hiding spots: {verstecke} objects of {dm.Props.Count} kinds"),
                        Tip = Loc.Tr("Unter „Regeln › Verwandeln in“ die Bausteine anhaken, in die sich Versteckte verwandeln dürfen. Viele gleiche Objekte (mind. 10) machen gute Verstecke.",
                                     "Tick the blocks hiders may turn into under “Rules › Disguise as”. Many identical objects (at least 10) make good hiding spots.") });
                    // Seekers count as armed when touch counts or their loadout has entries. A
                    // null loadout is treated as empty.
                    if (!g.RoleR.Touch && (g.RoleR.Loadout == null || g.RoleR.Loadout.Count == 0))
                        list.Add(new GmCheck { Ok = false, Text = Loc.Tr("Sucher ohne Waffe", "Seekers without a weapon"),
                            Tip = Loc.Tr("Gefunden wird durch Abschießen: unter „Regeln › Ausrüstung (Sucher)“ eine Schusswaffe eintragen (item:<id>) – oder „Berührung zählt“ einschalten.",
                                         "Hiders are found by shooting them: enter a gun under “Rules › Gear (seeker)” (item:<id>) – or turn on “Touch counts”.") });
                }
                // Hunters need a non-empty loadout; the check has no touch alternative.
                if (g.Mode == "hunt" && (g.RoleR.Loadout == null || g.RoleR.Loadout.Count == 0))
                    list.Add(new GmCheck { Ok = false, Text = Loc.Tr("Jäger ohne Waffen", "Hunters without weapons"),
                        Tip = Loc.Tr("Unter „Regeln“ eine Ausrüstung für die Jäger eintragen (z. B. eine Workshop-Waffe als item:<id>).",
                                     "Enter gear for the hunters under “Rules” (e.g. a workshop weapon as item:<id>).") });
                break;
            case "race":
            {
                // Finish and reset zones are counted with GmZones, and checkpoints through
                // GmCaptureNumbers.
                int nFinish = GmZones(map, "finish");
                int nCp = GmCaptureNumbers(map, "checkpoint").Count;
                int nReset = GmZones(map, "respawn");
                // The finish check's tooltip depends on whether the mode is summitrace.
                list.Add(GmZoneCheck(nFinish, 1, true, "finish", Loc.Tr("Zielzone", "Finish zone"),
                    g.Mode == "summitrace"
                        ? Loc.Tr("Die Zielzone gehört auf den Gipfel – wer zuerst drin ist, hat gewonnen.",
                                 "The finish zone goes on the summit – first one inside wins.")
                        : Loc.Tr("Wer die Zielzone betritt, ist im Ziel; der Host vergibt die Plätze.",
                                 "Entering the finish zone means you finished; the host hands out places.")));
                // Checkpoint buttons show the plain next number, not a letter.
                int nextCp = GmNextNumber(map, "checkpoint");
                list.Add(new GmCheck
                {
                    Ok = nCp > 0, Text = Loc.Tr($"Checkpoints: {nCp}", $"Checkpoints: {nCp}"),
                    Button = Loc.Tr($"Checkpoint {nextCp}", $"Checkpoint {nextCp}"),
                    Act = () => GmPlaceZone("checkpoint"),
                    Tip = Loc.Tr("Wiedereinstieg nach einem Sturz und Fortschritt in der Rangliste. Nummern aufsteigend entlang der Strecke.",
                                 "Respawn after a fall and progress in the ranking. Numbers rising along the track.")
                });
                // Reset zones are checked only for mode "race", so summitrace gets finish and
                // checkpoint checks alone. A missing reset zone is not an Error.
                if (g.Mode == "race") list.Add(new GmCheck
                {
                    Ok = nReset > 0, Text = Loc.Tr($"Rücksetzzonen: {nReset}", $"Reset zones: {nReset}"),
                    Button = Loc.Tr("Rücksetzzone", "Reset zone"), Act = () => GmPlaceZone("respawn"),
                    Tip = Loc.Tr("Wer hineinfällt, kommt zum letzten Checkpoint zurück – oder scheidet aus (Regel „Sturz“).",
                                 "Falling in takes you back to the last checkpoint – or eliminates you (rule “Fall”).")
                });
                break;
            }
            case "objective":
            {
                // Mode "defend" needs one defend zone. Every other mode of this engine is checked
                // as an escort route instead.
                if (g.Mode == "defend")
                    list.Add(GmZoneCheck(GmZones(map, "defend"), 1, true, "defend", Loc.Tr("Objekt (Zone „schützen“)", "Objective (zone “defend”)"),
                        Loc.Tr("Um das Objekt (Lagerfeuer, Funkmast) eine Zone legen: Gegner darin beschädigen es.",
                               "Put a zone around the object (campfire, radio mast): enemies inside damage it.")));
                else
                {
                    int nWp = GmCaptureNumbers(map, "escort").Count;
                    int nextWp = GmNextNumber(map, "escort");
                    // The escort route needs two waypoints. Fewer is an Error and appends " of 2"
                    // to the text.
                    list.Add(new GmCheck { Ok = nWp >= 2, Error = nWp < 2,
                        Text = Loc.Tr($"Wegpunkte: {nWp}", $"Waypoints: {nWp}") + (nWp < 2 ? Loc.Tr(" von 2", " of 2") : ""),
                        Button = Loc.Tr($"Wegpunkt {nextWp}", $"Waypoint {nextWp}"), Act = () => GmPlaceZone("escort"),
                        Tip = Loc.Tr("Der Wagen fährt von Wegpunkt 1 über 2, 3 … zum letzten. Gerade Linien dazwischen – Kurven mit mehr Punkten.",
                                     "The cart drives from waypoint 1 via 2, 3 … to the last. Straight lines between them – more points for curves.") });
                }
                // Hostile types and enabled waves are combined into one entry. The button
                // addresses the first missing piece, the hostile type before the waves.
                bool escHostile = map.Npcs?.Types?.Any(t => t.Faction == "hostile") == true;
                bool escWaves = map.Npcs?.Waves != null && map.Npcs.Waves.Enabled;
                list.Add(new GmCheck { Ok = escHostile && escWaves,
                    Text = escHostile && escWaves ? Loc.Tr("Gegnerwellen eingerichtet", "Enemy waves set up")
                         : (!escHostile ? Loc.Tr("Kein feindlicher NPC-Typ", "No hostile NPC type") : Loc.Tr("Wellen sind aus", "Waves are off")),
                    Button = !escHostile ? Loc.Tr("Pilz-Zombie anlegen", "Add mushroom zombie")
                           : Loc.Tr("Wellen an", "Waves on"),
                    Act = !escHostile ? () => NpcCreateType("zombie", null)
                        : (Action)(() => { var m = EditorSession.Map; if (m == null) return; m.Npcs ??= new NpcsSpec();
                              // Besides creating and enabling the waves, this action also sets
                              // AutoStart, which the waves-engine button does not.
                              m.Npcs.Waves ??= new WavesSpec(); m.Npcs.Waves.Enabled = true; m.Npcs.Waves.AutoStart = true;
                              Change(false, false, false); }),
                    Tip = Loc.Tr("Die Gegner kommen aus den Wellen (Abschnitt „Wellen“ unten) und laufen auf das Ziel zu, wenn sie niemanden jagen.",
                                 "Enemies come from the waves (section “Waves” below) and head for the objective when they aren't chasing anyone.") });
                break;
            }
            case "rounds":
            {
                if (g.Mode == "bomb")
                {
                    // Bomb sites use letters like capture zones. Two pass the check, and zero is
                    // an Error.
                    int nSites = GmCaptureNumbers(map, "bombsite").Count;
                    string next = GmLetter(GmNextNumber(map, "bombsite"));
                    list.Add(new GmCheck { Ok = nSites >= 2, Error = nSites == 0,
                        Text = Loc.Tr($"Bombenzonen: {nSites}", $"Bomb sites: {nSites}") + (nSites < 2 ? Loc.Tr(" von 2", " of 2") : ""),
                        Button = Loc.Tr($"Zone {next}", $"Site {next}"), Act = () => GmPlaceZone("bombsite"),
                        Tip = Loc.Tr("Hier legen die Angreifer die Bombe (E halten). Üblich: A und B, von beiden Spawns ähnlich weit entfernt.",
                                     "Attackers plant the bomb here (hold E). Usually A and B, about equally far from both spawns.") });
                }
                if (g.Mode == "hostage")
                {
                    // Hostage mode reuses the victim and extract zone effects from rescue, with
                    // its own labels.
                    list.Add(GmZoneCheck(GmZones(map, "victim"), 1, true, "victim", Loc.Tr("Geiseln", "Hostages"),
                        Loc.Tr("Jede Zone wird zu einer Geisel, die die Angreifer tragen müssen (Verteidiger können sie nicht aufheben).",
                               "Each zone becomes a hostage the attackers must carry (defenders can't pick them up).")));
                    list.Add(GmZoneCheck(GmZones(map, "extract"), 1, true, "extract", Loc.Tr("Rettungszone", "Rescue zone"),
                        Loc.Tr("Hierhin tragen die Angreifer die Geiseln – meist nahe ihrem Spawn.",
                               "Attackers carry the hostages here – usually near their spawn.")));
                }
                // The buy-counter check appears only when the spec has money.
                if (g.HasMoney)
                {
                    // Buy counters are props whose interaction price is above zero. Null props or
                    // interactions are skipped.
                    int nCounter = map.Props?.Count(pp => pp?.Interact?.Price != null && pp.Interact.Price.Value > 0) ?? 0;
                    list.Add(new GmCheck { Ok = nCounter > 0,
                        Text = nCounter > 0 ? Loc.Tr($"Kauftheken: {nCounter}", $"Buy counters: {nCounter}")
                                             : Loc.Tr("Keine Kauftheke – das Geld lässt sich nicht ausgeben", "No buy counter – money can't be spent"),
                        Tip = Loc.Tr("Einen Baustein wählen › Inspektor › Interaktion (E) › „Kauftheke“: Preis und give:Itemname. Am besten in beide Spawnbereiche.",
                                     "Select a block › Inspector › Interaction (E) › “Buy counter”: price and give:item name. Best in both spawn areas.") });
                }
                // ffa is true when the combat loadout has entries.
                bool ffa = g.Combat.Loadout != null && g.Combat.Loadout.Count > 0;
                // shop accepts any non-null price, including zero, unlike the counter count above.
                // The no-weapons warning is added only when both ffa and shop are false.
                bool shop = map.Props?.Any(pp => pp?.Interact?.Price != null) == true;
                if (!ffa && !shop)
                    list.Add(new GmCheck { Ok = false, Text = Loc.Tr("Keine Waffen: weder Startausrüstung noch Kauftheke", "No weapons: neither starting gear nor a buy counter"),
                        Tip = Loc.Tr("Startausrüstung unter „Regeln“ eintragen (z. B. eine Workshop-Pistole als item:<id>) oder Kauftheken aufstellen.",
                                     "Enter starting gear under “Rules” (e.g. a workshop pistol as item:<id>) or set up buy counters.") });
                break;
            }
            case "combat":
            {
                if (g.Mode == "skywars")
                {
                    float? v = g.Combat.VoidY;
                    // A missing void height is an Error. The action goes through GmEdit, copies
                    // Combat into CombatRules, and sets VoidY from GmVoidFromSpawns on the current
                    // session map.
                    list.Add(new GmCheck { Ok = v != null, Error = v == null,
                        Text = v != null ? Loc.Tr($"Fallgrenze bei {UiNum(v.Value, "0")} m", $"Void at {UiNum(v.Value, "0")} m") : Loc.Tr("Keine Fallgrenze", "No void height"),
                        Button = Loc.Tr("Aus Spawns", "From spawns"),
                        Act = () => GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.VoidY = GmVoidFromSpawns(EditorSession.Map); }),
                        Tip = Loc.Tr("Wer unter diese Höhe fällt, ist raus. „Aus Spawns“ setzt sie 25 m unter den tiefsten Spawnpunkt.",
                                     "Falling below this height means out. “From spawns” sets it 25 m below the lowest spawn point.") });
                }
                if (g.Mode == "gungame")
                {
                    int nWaffen = g.Combat.Ladder?.Count ?? 0;
                    // A ladder passes with two steps or more. It is an Error only when empty or
                    // null.
                    list.Add(new GmCheck { Ok = nWaffen >= 2, Error = nWaffen == 0,
                        Text = Loc.Tr($"Waffenleiter: {nWaffen} Stufe(n)", $"Gun ladder: {nWaffen} step(s)"),
                        Tip = Loc.Tr("Unter „Regeln“ die Waffen der Reihe nach eintragen – Workshop-Waffen als item:<id>.",
                                     "Enter the weapons in order under “Rules” – workshop weapons as item:<id>.") });
                }
                // Elimination zones are counted for every combat mode and reused by the flood
                // check.
                var avoid = GmZones(map, "eliminate");
                // sumo, shaky and endure require an elimination zone with minimum 1. Other modes
                // pass minimum 0.
                bool avoidReq = g.Mode == "sumo" || g.Mode == "shaky" || g.Mode == "endure";
                var avoidCheck = GmZoneCheck(avoid, avoidReq ? 1 : 0, avoidReq, "eliminate",
                    Loc.Tr("Ausscheidezone", "Elimination zone"),
                    Loc.Tr("Wer sie betritt, ist raus (Wasser, Lava, Abgrund unter der Arena). Wer ihn vorher gestoßen hat, bekommt den Abschuss.",
                           "Entering it means you're out (water, lava, the pit below the arena). Whoever shoved you before gets the takedown."));
                // For shaky with no elimination zone, and only when GmShakyBounds returns bounds,
                // the check gets an automatic placement button and a matching tooltip.
                if (g.Mode == "shaky" && avoid == 0 && GmShakyBounds(map) != null)
                {
                    avoidCheck.Button = Loc.Tr("Unter die Felder", "Below the tiles");
                    avoidCheck.Act = () => GmAutoZoneShaky("eliminate");
                    avoidCheck.Tip = Loc.Tr("Legt eine Ausscheidezone 3 m unter das unterste Feld, 20 m breiter als alle Böden – wer durchfällt, ist raus.",
                                            "Puts an elimination zone 3 m below the lowest tile, 20 m wider than all floors – whoever falls through is out.");
                }
                // The elimination check is listed only when required or when zones already exist.
                if (avoidReq || avoid > 0) list.Add(avoidCheck);
                // The spectator checks apply only when Lives is exactly 1.
                if (g.Combat.Lives == 1)
                {
                    int nEli = GmZones(map, "spectate");
                    // fire is true when any stage campfire has a position with at least three
                    // entries. It decides whether the button places the area automatically or
                    // starts manual drawing.
                    bool fire = map.Base?.StageFires != null && map.Base.StageFires.Values.Any(f => f?.Pos != null && f.Pos.Length >= 3);
                    list.Add(new GmCheck
                    {
                        Ok = nEli > 0,
                        Text = nEli > 0 ? Loc.Tr("Zuschauerplatz für Ausgeschiedene", "Spectator area for players who are out")
                                        : Loc.Tr("Ausgeschiedene werden Geister (kein Zuschauerplatz)", "Players who are out become ghosts (no spectator area)"),
                        Button = nEli > 0 ? null : (fire ? Loc.Tr("Am Lagerfeuer", "At the campfire") : Loc.Tr("Aufziehen", "Draw")),
                        Act = () => { if (fire) GmAutoSpectate(); else GmPlaceZone("spectate"); },
                        Tip = Loc.Tr("Wer raus ist, steht lebend auf diesem Platz und schaut zu (laufen, winken, reden) – statt als Geist. Er bleibt raus; fällt er zurück in die Arena, steht er gleich wieder dort. „Am Lagerfeuer“ legt den Platz ums Etappen-Feuer.",
                                     "Players who are out stand alive on this spot and watch (walk, wave, talk) – instead of being a ghost. They stay out; if they fall back into the arena they're right back there. “At the campfire” puts the area around the stage fire.")
                    });
                    // The arena lock is checked only after a spectator area exists.
                    if (nEli > 0)
                    {
                        int nFace = GmZones(map, "arena");
                        list.Add(new GmCheck
                        {
                            Ok = nFace > 0,
                            Text = nFace > 0 ? Loc.Tr("Spielfeld für Zuschauer gesperrt", "Arena closed to spectators")
                                             : Loc.Tr("Zuschauer können zurück ins Spielfeld springen", "Spectators can jump back into the arena"),
                            Button = nFace > 0 ? null : Loc.Tr("Aufziehen", "Draw"),
                            Act = () => GmPlaceZone("arena"),
                            Tip = Loc.Tr("Zone „Spielfeld“ über die ganze Arena: Wer raus ist und hineinspringt, steht sofort wieder auf dem Zuschauerplatz.",
                                         "Zone “arena” over the whole play area: whoever is out and jumps in is put right back on the spectator area.")
                        });
                    }
                }
                if (g.Mode == "flood")
                {
                    // Rising liquid means a water or lava hazard with a non-null Liquid.Rise. The
                    // check also passes with just an elimination zone and is an Error only when
                    // both are missing.
                    bool rises = map.Hazards?.Any(h => h?.Liquid?.Rise != null && (h.Type == "water" || h.Type == "lava")) == true;
                    list.Add(new GmCheck { Ok = rises || avoid > 0, Error = !rises && avoid == 0,
                        Text = rises ? Loc.Tr("Steigendes Wasser/Lava vorhanden", "Rising water/lava present")
                                     : Loc.Tr("Kein steigendes Wasser/Lava", "No rising water/lava"),
                        Tip = Loc.Tr("Wasser oder Lava aus den Bausteinen setzen und im Inspektor „Steigt“ einschalten. Lava schaltet aus; für Wasser eine Ausscheidezone darüber legen oder Ertrinken wirken lassen.",
                                     "Place water or lava from the blocks and turn on “Rises” in the Inspector. Lava knocks out; for water add an elimination zone or let drowning do its work.") });
                }
                if (g.Mode == "shaky")
                {
                    // nShaky counts props with any Shaky setting, and nNeu counts those with
                    // Crumble set.
                    int nShaky = map.Props?.Count(p => p?.Shaky != null) ?? 0;
                    int nNeu = map.Props?.Count(p => p?.Shaky?.Crumble == true) ?? 0;
                    // Floors are the distinct non-empty Unit values among shaky props. They appear
                    // in the text only when at least one prop crumbles.
                    int nFloors = map.Props?.Where(p => p?.Shaky != null && !string.IsNullOrEmpty(p.Unit))
                                            .Select(p => p.Unit).Distinct().Count() ?? 0;
                    list.Add(new GmCheck { Ok = nShaky > 0, Error = nShaky == 0,
                        Text = nNeu > 0 ? Loc.Tr($"Wackelblöcke: {nShaky} ({nNeu} zerbröseln, {nFloors} Böden)",
                                                 $"Crumbling blocks: {nShaky} ({nNeu} crumble, {nFloors} floors)")
                                        : Loc.Tr($"Wackelblöcke: {nShaky}", $"Crumbling blocks: {nShaky}"),
                        Tip = Loc.Tr("Bausteine mit „Wackelt“ im Inspektor fallen beim Betreten. Wabenboden: Bausteine › Formen › Sechseck setzen, im Inspektor „Wabenboden anlegen“, dann „Stockwerk darunter“.",
                                     "Blocks with “Shaky” in the Inspector drop when stepped on. Honeycomb floor: place Blocks › Shapes › Hexagon, “Create honeycomb floor” in the Inspector, then “Floor below”.") });
                    int nInv = GmZones(map, "invincible");
                    // The fall-damage check is added only once shaky blocks exist. The button is
                    // hidden when an invincible zone is already present.
                    if (nShaky > 0) list.Add(new GmCheck { Ok = nInv > 0,
                        Text = nInv > 0 ? Loc.Tr("Kein Fallschaden zwischen den Böden", "No fall damage between floors")
                             : Loc.Tr("Fallschaden beim Durchfallen", "Fall damage when dropping through"),
                        Button = nInv > 0 ? null : Loc.Tr("Zone anlegen", "Add zone"), Act = () => GmAutoZoneShaky("invincible"),
                        Tip = Loc.Tr("Im Kampf zählt bewusstlos als raus – ein harter Sturz aufs Stockwerk darunter darf nicht schon das Aus sein. Die Zone „Unverwundbar“ über allen Böden schaltet Fallschaden ab (wie in Fall Guys).",
                                     "In combat knocked out counts as out – a hard drop onto the floor below must not already end the round. The “Invincible” zone over all floors turns fall damage off (like Fall Guys).") });
                }
                if (g.Mode == "dodge")
                {
                    // Launchers are props with a non-null Emit. Having none is an Error.
                    int nLau = map.Props?.Count(p => p?.Emit != null) ?? 0;
                    list.Add(new GmCheck { Ok = nLau > 0, Error = nLau == 0,
                        Text = Loc.Tr($"Werfer: {nLau}", $"Launchers: {nLau}"),
                        Tip = Loc.Tr("Werfer aus den Bausteinen schießen die Brocken.", "Launchers from the blocks fire the boulders.") });
                }
                // The weapons check is skipped for pushOnly rules, for gun game, and for modes
                // whose GameModes family is "party".
                if (!g.Has("pushOnly") && g.Mode != "gungame" && LorviNex.Format.GameModes.Get(g.Mode).Family != "party")
                {
                    bool loadout = g.Combat.Loadout != null && g.Combat.Loadout.Count > 0;
                    // Because && binds tighter than ||, a prop counts when it has a non-empty
                    // Items array or any Loot.
                    bool shop = map.Props?.Any(p => p?.Items != null && p.Items.Length > 0 || p?.Loot != null) == true;
                    // The text names the starting gear first, loot second, and only then the
                    // no-weapons case.
                    list.Add(new GmCheck { Ok = loadout || shop,
                        Text = loadout ? Loc.Tr("Startausrüstung eingerichtet", "Starting gear set up")
                             : (shop ? Loc.Tr("Beute auf der Karte", "Loot on the map") : Loc.Tr("Keine Waffen: weder Startausrüstung noch Beute", "No weapons: neither starting gear nor loot")),
                        Tip = Loc.Tr("Echter Schaden zwischen Spielern kommt vor allem von Workshop-Waffen. Startausrüstung (Regeln) oder Koffer mit Waffen einrichten.",
                                     "Real damage between players mostly comes from workshop weapons. Set up starting gear (rules) or cases with weapons.") });
                }
                break;
            }
        }
        // The caller receives every entry collected for this map and spec, in the order it was
        // added.
        return list;
    }
}
