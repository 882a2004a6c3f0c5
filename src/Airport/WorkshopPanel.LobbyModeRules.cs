/*
 * Draws the rule rows for the match being set up in the lobby, choosing a block by the game's
 * engine and then by its mode. Most rules are checked against the free predicate by key. A free
 * rule gets a choice list or toggle whose callback hands LobbyGame a label and a change to make to
 * the game; any other rule becomes a read-only LobbyBound row. Every row helper returns its
 * height, which is added to y so rows stack downwards, and the method returns the total height.
 * After the engine switch, a few rows shared across engines are appended: respawn delay, flag
 * return time and royale zone timing.
 */
using System;
using System.Linq;
using UnityEngine;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Teams;

namespace LorviNex.Airport
{
    // The rule controls for the match being set up, one set per game engine and mode.
    internal sealed partial class WorkshopPanel
    {
        // The rules of the match being set up, below the slots. A rule that may be changed ("free") gets a
        // choice or a toggle, any other rule is only shown. Returns the height used.
        private float LobbyModeRules(float x, float y, float w, GameSpec g, Func<string, bool> free)
        {
            // Dur formats a duration but shows "off" for zero or less. It is used for the hill
            // rotation list, where 0 stands for no rotation.
            string Dur(float v) { return v > 0 ? LorviNex.Teams.TeamUi.Duration(v) : Loc.Tr("aus", "off"); }
            // y0 keeps the start so the height used can be returned as y - y0. Every row call
            // below adds its own height to y.
            float y0 = y;
            // An engine that matches no case adds no rows here, so only the shared rows after the
            // switch can add height.
            switch (g.Engine)
            {
                // The objective: its hit points (defend), or how fast the cart moves.
                case "objective":
                {
                    // Each setter here first assigns x2.ObjectiveR to x2.ObjectiveRules and only
                    // then changes one field on ObjectiveRules. Every rule pair in this method
                    // (RoundR/RoundRules, KothR/KothRules and so on) uses the same two steps, so a
                    // new setter should follow them.
                    var o = g.ObjectiveR;
                    if (g.Mode == "defend")
                    {
                        float[] steps = { 50, 100, 200, 400 };
                        // A rule that is not free shows its current value and breaks out of the
                        // whole case. For defend, this row is the only one anyway.
                        if (!free("objective.hp")) { y += LobbyBound(x, y, w, Loc.Tr("Objekt", "Objective"), Loc.Tr($"{o.Hp:0} Lebenspunkte", $"{o.Hp:0} hit points")); break; }
                        // Wv builds the offered values from the fixed steps and the current hit
                        // points, and StepIndex marks the current one. The callback looks up the
                        // chosen index i in the same vals array, so the labels and the stored
                        // values stay in step.
                        var vals = Wv(steps, o.Hp);
                        y += LobbyChoice(x, y, w, Loc.Tr("Lebenspunkte", "Hit points"), vals.Select(v => v.ToString("0")).ToList(),
                            StepIndex(vals, o.Hp), i => LobbyGame($"Lebenspunkte {vals[i]:0}", x2 => { x2.ObjectiveRules = x2.ObjectiveR; x2.ObjectiveRules.Hp = vals[i]; }));
                    }
                    else
                    {
                        // Every mode of this engine other than defend is handled as a cart mode
                        // and gets the speed row.
                        float[] steps = { 1f, 1.5f, 2f, 3f };
                        // The 0.# format drops a trailing zero: a speed of 1.5 shows as "1.5 m/s"
                        // and 2 as "2 m/s".
                        if (!free("objective.speed")) { y += LobbyBound(x, y, w, Loc.Tr("Wagen", "Cart"), $"{o.Speed:0.#} m/s"); break; }
                        var vals = Wv(steps, o.Speed);
                        y += LobbyChoice(x, y, w, Loc.Tr("Tempo des Wagens", "Cart speed"), vals.Select(v => $"{v:0.#} m/s").ToList(),
                            StepIndex(vals, o.Speed), i => LobbyGame($"Wagentempo {vals[i]:0.#}", x2 => { x2.ObjectiveRules = x2.ObjectiveR; x2.ObjectiveRules.Speed = vals[i]; }));
                    }
                    break;
                }

                // The match as a whole: how many rounds one team must win, and (not in a duel) when the sides swap.
                case "rounds":
                {
                    RoundRules r = g.RoundR;
                    // Integer tables such as ToWinSteps are searched with Array.IndexOf, which
                    // gives -1 when the current value is not among the steps. Unlike the float
                    // lists, they do not pass through Wv.
                    if (!free("rounds.toWin")) y += LobbyBound(x, y, w, Loc.Tr("Match", "Match"), Loc.Tr($"Erster mit {r.ToWin} Rundensiegen", $"First to {r.ToWin} round wins"));
                    else y += LobbyChoice(x, y, w, Loc.Tr("Rundensiege zum Match", "Round wins for the match"), ToWinSteps.Select(v => v.ToString()).ToList(),
                        Array.IndexOf(ToWinSteps, r.ToWin), i => LobbyGame($"Rundensiege {ToWinSteps[i]}", x2 => { x2.RoundRules = x2.RoundR; x2.RoundRules.ToWin = ToWinSteps[i]; }));
                    // Duels get no side swap row here and no sides row below.
                    if (g.Mode != "duel")
                    {
                        // A SwapAfter of 0 or less reads as "never", both in the read-only text
                        // and in the labels built from SwapSteps.
                        if (!free("rounds.swapAfter")) y += LobbyBound(x, y, w, Loc.Tr("Seitenwechsel", "Side swap"), r.SwapAfter > 0 ? Loc.Tr($"nach {r.SwapAfter} Runden", $"after {r.SwapAfter} rounds") : Loc.Tr("nie", "never"));
                        else y += LobbyChoice(x, y, w, Loc.Tr("Seitenwechsel nach", "Swap sides after"), SwapSteps.Select(v => v > 0 ? v.ToString() : Loc.Tr("nie", "never")).ToList(),
                            Array.IndexOf(SwapSteps, r.SwapAfter), i => LobbyGame($"Seitenwechsel {SwapSteps[i]}", x2 => { x2.RoundRules = x2.RoundR; x2.RoundRules.SwapAfter = SwapSteps[i]; }));
                    }
                    // The read-only preparation time shows at least 3 seconds: a stored Prep of 0
                    // displays as 3 s. The choice list below uses the raw value.
                    if (!free("rounds.prep")) y += LobbyBound(x, y, w, Loc.Tr("Vorbereitung", "Preparation"), LorviNex.Teams.TeamUi.Duration(Mathf.Max(3f, r.Prep)));
                    else { var vals = Wv(PrepSteps, r.Prep);
                        y += LobbyChoice(x, y, w, Loc.Tr("Vorbereitung", "Preparation"), vals.Select(v => LorviNex.Teams.TeamUi.Duration(v)).ToList(),
                            StepIndex(vals, r.Prep), i => LobbyGame($"Vorbereitung {vals[i]:0} s", x2 => { x2.RoundRules = x2.RoundR; x2.RoundRules.Prep = vals[i]; })); }
                    // Start money appears only for games with HasMoney, whatever the mode.
                    if (g.HasMoney)
                    {
                        // Unlike the other setters, which start from an R accessor, the money
                        // setter keeps the stored MoneyRules and creates a new one only when it is
                        // null.
                        MoneyRules m = g.MoneyRules;
                        if (!free("money.start")) y += LobbyBound(x, y, w, Loc.Tr("Startgeld", "Start money"), "$" + m.Start);
                        else y += LobbyChoice(x, y, w, Loc.Tr("Startgeld", "Start money"), StartMoneySteps.Select(v => "$" + v).ToList(),
                            Array.IndexOf(StartMoneySteps, m.Start), i => LobbyGame($"Startgeld {StartMoneySteps[i]}", x2 => { x2.MoneyRules = x2.MoneyRules ?? new MoneyRules(); x2.MoneyRules.Start = StartMoneySteps[i]; }));
                    }
                    if (g.Mode == "bomb")
                    {
                        // The fuse row is specific to bomb mode and sits after the money row.
                        BombRules b = g.BombR;
                        if (!free("bomb.fuse")) y += LobbyBound(x, y, w, Loc.Tr("Zündschnur", "Fuse"), LorviNex.Teams.TeamUi.Duration(b.Fuse));
                        else { var vals = Wv(FuseSteps, b.Fuse);
                            y += LobbyChoice(x, y, w, Loc.Tr("Zündschnur", "Fuse"), vals.Select(v => LorviNex.Teams.TeamUi.Duration(v)).ToList(),
                                StepIndex(vals, b.Fuse), i => LobbyGame($"Zündschnur {vals[i]:0} s", x2 => { x2.BombRules = x2.BombR; x2.BombRules.Fuse = vals[i]; })); }
                    }
                    // The sides row has no control: team 0 is always named as the first attacker
                    // in non-duel round modes.
                    if (g.Mode != "duel") y += LobbyBound(x, y, w, Loc.Tr("Seiten", "Sides"), Loc.Tr($"{LorviNex.Teams.TeamUi.TeamName(0)} greift zuerst an", $"{LorviNex.Teams.TeamUi.TeamName(0)} attacks first"));
                    // A Rescue of 0 or less means every hostage must be rescued. For example,
                    // Rescue 3 shows "rescue 3 hostages".
                    if (g.Mode == "hostage") y += LobbyBound(x, y, w, Loc.Tr("Ziel", "Goal"), g.ObjectR.Rescue > 0
                        ? Loc.Tr($"{g.ObjectR.Rescue} Geiseln retten", $"rescue {g.ObjectR.Rescue} hostages") : Loc.Tr("alle Geiseln retten", "rescue all hostages"));
                    break;
                }

                // King of the Hill: hold time, how a contested hill counts, decay of held time, how often the
                // hill moves.
                case "koth":
                {
                    KothRules k = g.KothR;
                    // A Hold of 0 or less means the hold time comes from the hold zone itself. The
                    // read-only text and the choice labels both word it that way.
                    if (!free("koth.hold")) y += LobbyBound(x, y, w, Loc.Tr("Haltezeit", "Hold time"), k.Hold > 0 ? LorviNex.Teams.TeamUi.Duration(k.Hold) : Loc.Tr("aus der Haltezone", "from the hold zone"));
                    else
                    {
                        var hold = Wv(KothHoldSteps, k.Hold);
                        y += LobbyChoice(x, y, w, Loc.Tr("Haltezeit", "Hold time"), hold.Select(v => v > 0 ? LorviNex.Teams.TeamUi.Duration(v) : Loc.Tr("wie die Zone", "as the zone")).ToList(),
                            StepIndex(hold, k.Hold), i => LobbyGame($"Haltezeit {hold[i]:0} s", x2 => { x2.KothRules = x2.KothR; x2.KothRules.Hold = hold[i]; }));
                    }
                    // Contested holds one of these two strings, and the labels and hints come from
                    // TeamUi. In both branches the hint passed is the one for the current
                    // k.Contested.
                    string[] rules = { "exclusive", "majority" };
                    if (!free("koth.contested")) y += LobbyBound(x, y, w, Loc.Tr("Umkämpft", "Contested"), LorviNex.Teams.TeamUi.KothRuleLabel(k.Contested), LorviNex.Teams.TeamUi.KothRuleHint(k.Contested));
                    else y += LobbyChoice(x, y, w, Loc.Tr("Umkämpft", "Contested"), rules.Select(LorviNex.Teams.TeamUi.KothRuleLabel).ToList(),
                        Array.IndexOf(rules, k.Contested), i => LobbyGame($"Umkämpft {LorviNex.Teams.TeamUi.KothRuleLabel(rules[i])}", x2 => { x2.KothRules = x2.KothR; x2.KothRules.Contested = rules[i]; }),
                        LorviNex.Teams.TeamUi.KothRuleHint(k.Contested));
                    // Decay is a plain on/off value, so it uses LobbyToggle. The label sent to
                    // LobbyGame names the new state as "an" or "aus".
                    if (!free("koth.decay")) y += LobbyBound(x, y, w, Loc.Tr("Abbau", "Decay"), LorviNex.Teams.TeamUi.OnOff(k.Decay));
                    else y += LobbyToggle(x, y, w, Loc.Tr("Abbau", "Decay"), k.Decay,
                        on => LobbyGame($"KotH-Abbau {(on ? "an" : "aus")}", x2 => { x2.KothRules = x2.KothR; x2.KothRules.Decay = on; }),
                        Loc.Tr("Ist niemand in der Zone, schmilzt die gehaltene Zeit langsam.", "With nobody in the zone, held time slowly melts away."));
                    // When rotation is not free and Rotate is 0 or less, no row is drawn and the
                    // height is unchanged. Only the choice list offers "off", through Dur.
                    if (!free("koth.rotate")) { if (k.Rotate > 0) y += LobbyBound(x, y, w, Loc.Tr("Hügel wandert alle", "Hill moves every"), LorviNex.Teams.TeamUi.Duration(k.Rotate)); }
                    else
                    {
                        var wv = Wv(RotateSteps, k.Rotate);
                        y += LobbyChoice(x, y, w, Loc.Tr("Hügel wandert alle", "Hill moves every"), wv.Select(Dur).ToList(),
                            StepIndex(wv, k.Rotate), i => LobbyGame($"Hügel wandert {(wv[i] > 0 ? LorviNex.Teams.TeamUi.Duration(wv[i]) : Loc.Tr("aus", "off"))}",
                                x2 => { x2.KothRules = x2.KothR; x2.KothRules.Rotate = wv[i]; }));
                    }
                    // LastStanding is only shown, and only when set; it has no control here.
                    if (k.LastStanding) y += LobbyBound(x, y, w, Loc.Tr("Auch", "Also"), Loc.Tr("letztes stehendes Team gewinnt", "last side standing wins"));
                    break;
                }

                // The fight: lives, the score to win (unlimited lives), how soon one is back, the starting
                // gear, the void height and the royale zone.
                case "combat":
                {
                    CombatRules cb = g.Combat;
                    // LivesText is a local function declared after the switch. C# allows calling
                    // it here, and it turns 0 or less into "unlimited".
                    if (!free("combat.lives")) y += LobbyBound(x, y, w, Loc.Tr("Leben", "Lives"), LivesText(cb.Lives));
                    else y += LobbyChoice(x, y, w, Loc.Tr("Leben", "Lives"), LivesSteps.Select(LivesText).ToList(),
                        Array.IndexOf(LivesSteps, cb.Lives), i => LobbyGame($"Leben {LivesSteps[i]}", x2 => { x2.CombatRules = x2.Combat; x2.CombatRules.Lives = LivesSteps[i];
                            // Choosing unlimited lives (0 or less) while there is no score limit
                            // sets the limit to 25, so the match still has a score goal. For
                            // example, Lives 0 with ScoreLimit 0 gives ScoreLimit 25, while an
                            // existing ScoreLimit of 10 is kept.
                            if (LivesSteps[i] <= 0 && x2.CombatRules.ScoreLimit <= 0) x2.CombatRules.ScoreLimit = 25;
                            // Every lives change also clears TimeWin, whatever value was chosen.
                            x2.TimeWin = null; }));
                    // The points-to-win row depends on cb.Unlimited. In the read-only text, a
                    // limit of 0 or less means the match ends on time only.
                    if (cb.Unlimited)
                    {
                        if (!free("combat.scoreLimit")) y += LobbyBound(x, y, w, Loc.Tr("Punkte zum Sieg", "Points to win"), cb.ScoreLimit > 0 ? cb.ScoreLimit.ToString() : Loc.Tr("nur Zeitlimit", "time limit only"));
                        else y += LobbyChoice(x, y, w, Loc.Tr("Punkte zum Sieg", "Points to win"), ScoreSteps.Select(v => v > 0 ? v.ToString() : Loc.Tr("aus", "off")).ToList(),
                            Array.IndexOf(ScoreSteps, cb.ScoreLimit), i => LobbyGame($"Punkteziel {ScoreSteps[i]}", x2 => { x2.CombatRules = x2.Combat; x2.CombatRules.ScoreLimit = ScoreSteps[i]; }));
                    }
                    // A single life has no respawn.
                    if (cb.Lives != 1)
                    {
                        if (!free("combat.respawnDelay")) y += LobbyBound(x, y, w, Loc.Tr("Wiedereinstieg nach", "Respawn after"), LorviNex.Teams.TeamUi.Duration(cb.RespawnDelay));
                        else { var vals = Wv(RespawnSteps, cb.RespawnDelay);
                            y += LobbyChoice(x, y, w, Loc.Tr("Wiedereinstieg nach", "Respawn after"), vals.Select(v => LorviNex.Teams.TeamUi.Duration(v)).ToList(),
                                StepIndex(vals, cb.RespawnDelay), i => LobbyGame($"Respawn {vals[i]:0} s", x2 => { x2.CombatRules = x2.Combat; x2.CombatRules.RespawnDelay = vals[i]; })); }
                    }
                    // The starting gear is listed by item label, comma separated, and only when
                    // the loadout has entries. It has no control here.
                    if (cb.Loadout != null && cb.Loadout.Count > 0) y += LobbyBound(x, y, w, Loc.Tr("Startausrüstung", "Starting gear"), string.Join(", ", cb.Loadout.Select(ItemCatalog.Label)));
                    // The void height is shown only when VoidY has a value, in whole metres.
                    if (cb.VoidY.HasValue) y += LobbyBound(x, y, w, Loc.Tr("Fallgrenze", "Void height"), Loc.Tr($"{cb.VoidY.Value:0} m", $"{cb.VoidY.Value:0} m"));
                    // In royale the zone and drop rows here are read-only. The editable wait and
                    // shrink lists are appended after the switch and appear below the rest of this
                    // case.
                    if (g.Mode == "royale")
                    {
                        RoyaleRules ry = g.RoyaleR;
                        y += LobbyBound(x, y, w, Loc.Tr("Zone", "Zone"), Loc.Tr($"{ry.Phases} Phasen · {LorviNex.Teams.TeamUi.Duration(ry.Wait)} warten · {LorviNex.Teams.TeamUi.Duration(ry.Shrink)} schrumpfen", $"{ry.Phases} phases · {LorviNex.Teams.TeamUi.Duration(ry.Wait)} wait · {LorviNex.Teams.TeamUi.Duration(ry.Shrink)} shrink"));
                        // A Drop of 0 or less means players start at the spawns instead of
                        // dropping by parachute. For example, 300 shows "300 m with parachute".
                        y += LobbyBound(x, y, w, Loc.Tr("Abwurf", "Drop"), ry.Drop > 0 ? Loc.Tr($"{ry.Drop:0} m mit Fallschirm", $"{ry.Drop:0} m with parachute") : Loc.Tr("an den Spawns", "at the spawns"));
                    }
                    break;
                }

                // Hill climb: only a held goal has rules here, its hold time.
                case "climb":
                {
                    // Hill climb adds nothing unless its goal is "hold". The break leaves the
                    // switch, so the shared rows after it still run.
                    if (g.ClimbR.Goal != "hold") break;
                    KothRules k = g.KothR;
                    // This uses the same koth.hold key as King of the Hill, so one free entry
                    // governs both engines' hold time.
                    if (!free("koth.hold")) { y += LobbyBound(x, y, w, Loc.Tr("Ziel", "Goal"), Loc.Tr("Zone halten", "Hold the zone") + " · " + (k.Hold > 0 ? LorviNex.Teams.TeamUi.Duration(k.Hold) : Loc.Tr("Zeit der Zone", "zone's time"))); break; }
                    var hold = Wv(KothHoldSteps, k.Hold);
                    y += LobbyChoice(x, y, w, Loc.Tr("Zone halten", "Hold the zone"), hold.Select(v => v > 0 ? LorviNex.Teams.TeamUi.Duration(v) : Loc.Tr("wie die Zone", "as the zone")).ToList(),
                        StepIndex(hold, k.Hold), i => LobbyGame($"Haltezeit {hold[i]:0} s", x2 => { x2.KothRules = x2.KothR; x2.KothRules.Hold = hold[i]; }));
                    break;
                }

                // Scenario: only its win condition is shown.
                case "scenario":
                    // An empty or whitespace-only win condition shows a placeholder instead of the
                    // raw text.
                    y += LobbyBound(x, y, w, Loc.Tr("Ziel", "Goal"), string.IsNullOrWhiteSpace(g.ScenarioR.Win) ? Loc.Tr("(keine Siegbedingung)", "(no win condition)") : g.ScenarioR.Win);
                    break;

                // Domination and Assault: the capture time. Domination adds the score goal; Assault adds the
                // time per zone and the attacker/defender line.
                case "domination":
                case "assault":
                {
                    ZoneRules zr = g.ZoneR;
                    // Domination and Assault share the capture row. dom picks the rows that
                    // follow.
                    bool dom = g.Engine == "domination";
                    if (!free("zones.captureTime")) y += LobbyBound(x, y, w, Loc.Tr("Eroberung", "Capture"), LorviNex.Teams.TeamUi.Duration(zr.CaptureTime));
                    else { var vals = Wv(CaptureSteps, zr.CaptureTime);
                        y += LobbyChoice(x, y, w, Loc.Tr("Eroberung", "Capture"), vals.Select(v => LorviNex.Teams.TeamUi.Duration(v)).ToList(),
                            StepIndex(vals, zr.CaptureTime), i => LobbyGame($"Eroberung {vals[i]:0} s", x2 => { x2.ZoneRules = x2.ZoneR; x2.ZoneRules.CaptureTime = vals[i]; })); }
                    // Domination's score goal is stored in the combat rules, and its break ends
                    // the case. Time per zone and the sides line are therefore drawn for Assault
                    // only.
                    if (dom)
                    {
                        CombatRules c = g.Combat;
                        if (!free("combat.scoreLimit")) y += LobbyBound(x, y, w, Loc.Tr("Punkteziel", "Score goal"), c.ScoreLimit > 0 ? c.ScoreLimit.ToString() : Loc.Tr("nur Zeitlimit", "time limit only"));
                        else { var goals = new[] { 50, 100, 150, 200 };
                            // Domination offers fixed goals of 50 to 200, and the label sent to
                            // LobbyGame does not include the chosen value. Array.IndexOf gives -1
                            // when the current limit is not one of them.
                            y += LobbyChoice(x, y, w, Loc.Tr("Punkteziel", "Score goal"), goals.Select(v => v.ToString()).ToList(),
                                Array.IndexOf(goals, c.ScoreLimit), i => LobbyGame("Punkteziel", x2 => { x2.CombatRules = x2.Combat; x2.CombatRules.ScoreLimit = goals[i]; })); }
                        break;
                    }
                    // For Assault, a BonusTime of 0 or less appears as "none" in the choice list.
                    if (!free("zones.bonusTime")) y += LobbyBound(x, y, w, Loc.Tr("Zeit je Zone", "Time per zone"), LorviNex.Teams.TeamUi.Duration(zr.BonusTime));
                    else { var vals = Wv(BonusSteps, zr.BonusTime);
                        y += LobbyChoice(x, y, w, Loc.Tr("Zeit je Zone", "Time per zone"), vals.Select(v => v > 0 ? LorviNex.Teams.TeamUi.Duration(v) : Loc.Tr("keine", "none")).ToList(),
                            StepIndex(vals, zr.BonusTime), i => LobbyGame($"Zeit je Zone {vals[i]:0} s", x2 => { x2.ZoneRules = x2.ZoneR; x2.ZoneRules.BonusTime = vals[i]; })); }
                    // The Assault sides line has no control: team 0 attacks and team 1 defends.
                    y += LobbyBound(x, y, w, Loc.Tr("Seiten", "Sides"), Loc.Tr($"{LorviNex.Teams.TeamUi.TeamName(0)} greift an, {LorviNex.Teams.TeamUi.TeamName(1)} verteidigt", $"{LorviNex.Teams.TeamUi.TeamName(0)} attacks, {LorviNex.Teams.TeamUi.TeamName(1)} defends"));
                    break;
                }

                // Carried items: the score goal, the ball and how it is kicked (soccer), the rescue goal and
                // the hot potato's fuse.
                case "objects":
                {
                    var co = g.Combat;
                    // Only these four modes get a score goal row. Rescue and hot potato have their
                    // own goals below.
                    if (g.Mode == "ctf" || g.Mode == "treasure" || g.Mode == "confirmed" || g.Mode == "soccer")
                    {
                        // Fixed score goals; the modes' defaults (3, 5, 10, 20) are among them.
                        var steps = new[] { 3, 5, 10, 20, 30 };
                        // In the read-only text, a ScoreLimit of 0 or less means the match ends on
                        // time only.
                        if (!free("combat.scoreLimit")) y += LobbyBound(x, y, w, Loc.Tr("Punkteziel", "Score goal"), co.ScoreLimit > 0 ? co.ScoreLimit.ToString() : Loc.Tr("nur Zeitlimit", "time limit only"));
                        else y += LobbyChoice(x, y, w, Loc.Tr("Punkteziel", "Score goal"), steps.Select(v => v.ToString()).ToList(),
                            Array.IndexOf(steps, co.ScoreLimit), i => LobbyGame("Punkteziel", x2 => { x2.CombatRules = x2.Combat; x2.CombatRules.ScoreLimit = steps[i]; }));
                    }
                    if (g.Mode == "soccer")
                    {
                        // The ball: the item it is built from and whether it is kicked by key or by running into it.
                        BallRules bl = g.BallR;
                        // The ball's name comes from the item label of ModelOrDefault.
                        string ball = LorviNex.Build.ItemCatalog.Label(bl.ModelOrDefault);
                        // With Shoot set, the ball is kicked with the right mouse button;
                        // otherwise players run into it. The row is read-only.
                        y += LobbyBound(x, y, w, Loc.Tr("Ball", "Ball"), bl.Shoot ? Loc.Tr($"{ball} · Kick: rechte Maustaste", $"{ball} · kick: right mouse") : Loc.Tr($"{ball} · hineinlaufen", $"{ball} · run into it"));
                    }
                    // A Rescue of 0 or less means all must be rescued, as with hostages.
                    if (g.Mode == "rescue") y += LobbyBound(x, y, w, Loc.Tr("Ziel", "Goal"), g.ObjectR.Rescue > 0
                        ? Loc.Tr($"{g.ObjectR.Rescue} retten", $"rescue {g.ObjectR.Rescue}") : Loc.Tr("alle retten", "rescue all"));
                    // The hot potato fuse is a range in whole seconds; FuseMin 20 and FuseMax 40
                    // show as "20–40 s".
                    if (g.Mode == "hotpotato")
                        y += LobbyBound(x, y, w, Loc.Tr("Zündschnur", "Fuse"), $"{g.ObjectR.FuseMin:0}–{g.ObjectR.FuseMax:0} s");
                    break;
                }

                // Role modes: how many get the special role, their head start and gear. Prop Hunt adds what
                // may be disguised as and the horn.
                case "roles":
                {
                    RoleRules r = g.RoleR;
                    // Tag has no ratio row. Every other role mode shows how many players get the
                    // special role.
                    if (g.Mode != "tag")
                    {
                        // A Ratio of n means one special player per n players. For example, 4
                        // shows "1 in every 4 players".
                        if (!free("roles.ratio")) y += LobbyBound(x, y, w, Loc.Tr("Besondere Rolle", "Special role"), Loc.Tr($"1 von je {r.Ratio} Spielern", $"1 in every {r.Ratio} players"));
                        else y += LobbyChoice(x, y, w, Loc.Tr("Besondere Rolle", "Special role"), RatioSteps.Select(v => Loc.Tr($"1 je {v}", $"1 per {v}")).ToList(),
                            Array.IndexOf(RatioSteps, r.Ratio), i => LobbyGame($"Anteil 1/{RatioSteps[i]}", x2 => { x2.RoleRules = x2.RoleR; x2.RoleRules.Ratio = RatioSteps[i]; }));
                    }
                    // A Delay of 0 or less reads as no head start, in both the text and the list.
                    if (!free("roles.delay")) y += LobbyBound(x, y, w, Loc.Tr("Vorsprung", "Head start"), r.Delay > 0 ? LorviNex.Teams.TeamUi.Duration(r.Delay) : Loc.Tr("keiner", "none"));
                    else { var vals = Wv(DelaySteps, r.Delay);
                        y += LobbyChoice(x, y, w, Loc.Tr("Vorsprung", "Head start"), vals.Select(v => v > 0 ? LorviNex.Teams.TeamUi.Duration(v) : Loc.Tr("keiner", "none")).ToList(),
                            StepIndex(vals, r.Delay), i => LobbyGame($"Vorsprung {vals[i]:0} s", x2 => { x2.RoleRules = x2.RoleR; x2.RoleRules.Delay = vals[i]; })); }
                    // The role's gear is listed by item label and only when the list has entries.
                    if (r.Loadout != null && r.Loadout.Count > 0) y += LobbyBound(x, y, w, Loc.Tr("Ausrüstung der Rolle", "Role gear"), string.Join(", ", r.Loadout.Select(ItemCatalog.Label)));
                    if (g.Mode == "prophunt")
                    {
                        DisguiseRules d = g.DisguiseR;
                        y += LobbyBound(x, y, w, Loc.Tr("Verwandeln in", "Disguise as"), MatchDisguise.AllowedText(d, 3));
                        // The horn choices come from DisguiseRules.Taunts. TauntText words
                        // "interval", "manual" and "off" and treats any other value as key plus
                        // intervals.
                        string[] horns = DisguiseRules.Taunts;
                        if (!free("disguise.taunt")) y += LobbyBound(x, y, w, Loc.Tr("Hupe", "Horn"), TauntText(d.Taunt));
                        else y += LobbyChoice(x, y, w, Loc.Tr("Hupe", "Horn"), horns.Select(TauntText).ToList(),
                            Array.IndexOf(horns, d.Taunt), i => LobbyGame($"Hupe {horns[i]}", x2 => { x2.DisguiseRules = x2.DisguiseR; x2.DisguiseRules.Taunt = horns[i]; }));
                        // The interval row appears only when d.Interval is set. Its value list is
                        // built before the free check but is used only by the choice.
                        if (d.Interval)
                        {
                            var every = Wv(TauntSteps, d.TauntEvery);
                            if (!free("disguise.tauntEvery")) y += LobbyBound(x, y, w, Loc.Tr("Hupe alle", "Horn every"), LorviNex.Teams.TeamUi.Duration(d.TauntEvery));
                            else y += LobbyChoice(x, y, w, Loc.Tr("Hupe alle", "Horn every"), every.Select(v => LorviNex.Teams.TeamUi.Duration(v)).ToList(),
                                StepIndex(every, d.TauntEvery), i => LobbyGame($"Hupe alle {every[i]:0} s", x2 => { x2.DisguiseRules = x2.DisguiseR; x2.DisguiseRules.TauntEvery = every[i]; }));
                        }
                    }
                    break;
                }

                // Race: how it is won, (qualify) how many top places go on, and what a fall does.
                case "race":
                {
                    RaceRules ra = g.RaceR;
                    // A race is won by "first", "qualify" or "all". WinText treats any value other
                    // than the last two as first wins.
                    string[] wins = { "first", "qualify", "all" };
                    if (!free("race.win")) y += LobbyBound(x, y, w, Loc.Tr("Sieg", "Victory"), WinText(ra.Win));
                    else y += LobbyChoice(x, y, w, Loc.Tr("Sieg", "Victory"), wins.Select(WinText).ToList(),
                        Array.IndexOf(wins, ra.Win), i => LobbyGame($"Rennsieg {wins[i]}", x2 => { x2.RaceRules = x2.RaceR; x2.RaceRules.Win = wins[i]; }));
                    // The qualifying places row appears only while the win rule is "qualify", and
                    // it follows the current stored value.
                    if (ra.Win == "qualify")
                    {
                        if (!free("race.qualify")) y += LobbyBound(x, y, w, Loc.Tr("Plätze weiter", "Qualifying places"), QText(ra.Qualify));
                        else y += LobbyChoice(x, y, w, Loc.Tr("Plätze weiter", "Qualifying places"), QualifySteps.Select(QText).ToList(),
                            Array.IndexOf(QualifySteps, ra.Qualify), i => LobbyGame($"Plätze weiter {QualifySteps[i]}", x2 => { x2.RaceRules = x2.RaceR; x2.RaceRules.Qualify = QualifySteps[i]; }));
                    }
                    // A fall sends the racer to a checkpoint or eliminates them. FallText treats
                    // anything but "eliminate" as a checkpoint.
                    string[] falls = { "checkpoint", "eliminate" };
                    if (!free("race.onFall")) y += LobbyBound(x, y, w, Loc.Tr("Sturz", "Fall"), FallText(ra.OnFall));
                    else y += LobbyChoice(x, y, w, Loc.Tr("Sturz", "Fall"), falls.Select(FallText).ToList(),
                        Array.IndexOf(falls, ra.OnFall), i => LobbyGame($"Sturz {falls[i]}", x2 => { x2.RaceRules = x2.RaceR; x2.RaceRules.OnFall = falls[i]; }));
                    break;
                }
            }

            // The text helpers below are local functions, usable from the switch above even though
            // they are declared after it.
            string LivesText(int h)
            {
                if (h <= 0) return Loc.Tr("unbegrenzt", "unlimited");
                // Exactly one life gets the singular form; 2 and above read as "n lives".
                if (h == 1) return Loc.Tr("1 Leben", "1 life");
                return Loc.Tr($"{h} Leben", $"{h} lives");
            }
            string TauntText(string v)
            {
                switch (v)
                {
                    case "interval": return Loc.Tr("nur Abstände", "intervals only");
                    case "manual": return Loc.Tr("nur Taste H", "key H only");
                    case "off": return Loc.Tr("aus", "off");
                    // Any taunt value not listed, including the default entry of the table, reads
                    // as key H plus intervals.
                    default: return Loc.Tr("Taste H + Abstände", "key H + intervals");
                }
            }
            string WinText(string v)
            {
                switch (v)
                {
                    case "qualify": return Loc.Tr("Top-Plätze kommen weiter", "Top places qualify");
                    case "all": return Loc.Tr("Alle laufen durch", "Everyone runs");
                    // The default covers "first" and any unknown win value.
                    default: return Loc.Tr("Erster gewinnt", "First wins");
                }
            }
            // A Qualify of 0 or less reads as "half" instead of a count.
            string QText(int v) { return v > 0 ? v.ToString() : Loc.Tr("Hälfte", "half"); }
            string FallText(string v) { return v == "eliminate" ? Loc.Tr("raus", "out") : Loc.Tr("zum Checkpoint", "to checkpoint"); }

            // The respawn delay of the other engines that fight with more than one life.
            if (g.Engine != "combat" && g.UsesCombat && g.Engine != "rounds" && g.Combat.Lives != 1 && free("combat.respawnDelay"))
            {
                // This runs for engines that fight (UsesCombat) other than combat and rounds, when
                // lives are not exactly 1 and the delay is free. When the delay is not free, no
                // read-only row is drawn here, unlike in the combat case.
                float[] wv = Wv(RespawnSteps, g.Combat.RespawnDelay);
                y += LobbyChoice(x, y, w, Loc.Tr("Wiedereinstieg nach", "Respawn after"), wv.Select(v => LorviNex.Teams.TeamUi.Duration(v)).ToList(),
                    StepIndex(wv, g.Combat.RespawnDelay), i => LobbyGame($"Respawn {wv[i]:0} s", x2 => { x2.CombatRules = x2.Combat; x2.CombatRules.RespawnDelay = wv[i]; }));
            }

            // How long a dropped flag or treasure lies before it returns home.
            if (g.Mode == "ctf" || g.Mode == "treasure")
            {
                // A dropped flag or treasure can return after 10, 20, 30 or 60 seconds. The row
                // appears only when the rule is free and is otherwise omitted.
                float[] returns = { 10, 20, 30, 60 };
                if (free("objects.returnTime"))
                {
                    var wv = Wv(returns, g.ObjectR.ReturnTime);
                    y += LobbyChoice(x, y, w, Loc.Tr("Liegt bis Heimkehr", "Returns home after"), wv.Select(v => LorviNex.Teams.TeamUi.Duration(v)).ToList(),
                        StepIndex(wv, g.ObjectR.ReturnTime), i => LobbyGame($"Heimkehr {wv[i]:0} s", x2 => { x2.ObjectRules = x2.ObjectR; x2.ObjectRules.ReturnTime = wv[i]; }));
                }
            }

            // The royale zone: how long it waits and how long it shrinks per phase.
            if (g.Mode == "royale")
            {
                // Royale offers fixed wait and shrink steps per phase. Each list appears only when
                // its key is free, with nothing drawn otherwise.
                float[] waits = { 30, 60, 90, 120 };
                float[] shrinks = { 20, 45, 60, 90 };
                if (free("royale.wait"))
                {
                    var wv = Wv(waits, g.RoyaleR.Wait);
                    y += LobbyChoice(x, y, w, Loc.Tr("Zone wartet je Phase", "Zone waits per phase"), wv.Select(v => LorviNex.Teams.TeamUi.Duration(v)).ToList(),
                        StepIndex(wv, g.RoyaleR.Wait), i => LobbyGame($"Royale warten {wv[i]:0} s", x2 => { x2.RoyaleRules = x2.RoyaleR; x2.RoyaleRules.Wait = wv[i]; }));
                }
                if (free("royale.shrink"))
                {
                    var wv = Wv(shrinks, g.RoyaleR.Shrink);
                    y += LobbyChoice(x, y, w, Loc.Tr("Zone schrumpft je Phase", "Zone shrinks per phase"), wv.Select(v => LorviNex.Teams.TeamUi.Duration(v)).ToList(),
                        StepIndex(wv, g.RoyaleR.Shrink), i => LobbyGame($"Royale schrumpfen {wv[i]:0} s", x2 => { x2.RoyaleRules = x2.RoyaleR; x2.RoyaleRules.Shrink = wv[i]; }));
                }
            }

            // This is the summed height of every row drawn in this call, 0 when nothing was drawn.
            return y - y0;
        }
    }
}
