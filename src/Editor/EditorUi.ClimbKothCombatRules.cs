/*
 * Draws the editor's game-mode rule panels for climb, King of the Hill, combat and scenario play,
 * and builds a one-line summary of each engine's rules. Each panel reads the current GameSpec and
 * draws immediate-mode controls. Only when a control's value differs from the stored one does it
 * pass a lambda to GmEdit or GmEditNow, which writes the rules back onto the spec. GmCombat goes
 * on into GmRoyaleRules, then GmLadder or GmLoadout, and GmMutators. Custom items added to the
 * ladder or the loadout are later copied into the map through GmEnsureItem. Text typed into the
 * add rows is kept in _gmLadderText and _gmLoadoutText between GUI passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Airport;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi
    {
        // ---- Spielmodus ----------------------------------------------------

        // Was sich bei der aktuellen Variante ändert, in einem Satz.
        private static string GmRulesSummary(GameSpec g)
        {
            // Switches on the engine, not the mode; Mode only picks between variants inside one
            // engine. An unknown engine gives an empty string.
            switch (g.Engine)
            {
                case "koth":
                    // A zero or negative hold shows the 60 s fallback, so Hold 0 with Rotate 30
                    // reads as "60 s · moves". Any positive Rotate adds the moves suffix.
                    return UiNum(g.KothR.Hold > 0f ? g.KothR.Hold : 60f, "0") + " s" + (g.KothR.Rotate > 0f ? Loc.Tr(" · wandert", " · moves") : "");
                case "combat":
                {
                    Format.CombatRules c = g.Combat;
                    // Gun game lists ladder steps, and a null ladder counts as 0 steps.
                    if (g.Mode == "gungame")
                        return Loc.Tr((c.Ladder?.Count ?? 0) + " Stufen", (c.Ladder?.Count ?? 0) + " steps");
                    // With limited lives the count is shown, in the singular for exactly one.
                    // Otherwise the score limit is shown.
                    if (!c.Unlimited)
                        return c.Lives == 1 ? Loc.Tr("1 Leben", "1 life") : Loc.Tr(c.Lives + " Leben", c.Lives + " lives");
                    return Loc.Tr("Respawn · Ziel " + c.ScoreLimit, "Respawn · goal " + c.ScoreLimit);
                }
                case "climb":
                    // Only the legacy "hold" goal is called out; every other goal reads as the
                    // in-game ending.
                    return g.ClimbR.Goal == "hold" ? Loc.Tr("altes Ziel", "old goal") : Loc.Tr("wie im Spiel", "as in the game");
                case "domination":
                    return Loc.Tr("Ziel " + g.Combat.ScoreLimit, "goal " + g.Combat.ScoreLimit);
                case "objective":
                    // Defend shows the objective's HP with no decimals. Every other objective mode
                    // shows its speed with one decimal, e.g. 2.5 m/s.
                    return g.Mode == "defend"
                        ? Loc.Tr(UiNum(g.ObjectiveR.Hp, "0") + " LP", UiNum(g.ObjectiveR.Hp, "0") + " HP")
                        : UiNum(g.ObjectiveR.Speed, "0.0") + " m/s";
                case "assault":
                    return Loc.Tr("+" + UiNum(g.ZoneR.BonusTime, "0") + " s je Zone", "+" + UiNum(g.ZoneR.BonusTime, "0") + " s per zone");
                case "race":
                    // Any Win value other than "qualify" or "all" falls through to "first wins".
                    return g.RaceR.Win == "qualify"
                        ? Loc.Tr("Top-Plätze", "top places")
                        : g.RaceR.Win == "all" ? Loc.Tr("alle laufen", "all run") : Loc.Tr("Erster gewinnt", "first wins");
                case "objects":
                    // Modes other than rescue and hot potato show the combat score limit.
                    return g.Mode == "rescue" ? Loc.Tr("retten", "rescue")
                         : g.Mode == "hotpotato" ? Loc.Tr("Bombe", "bomb")
                         : Loc.Tr("Ziel " + g.Combat.ScoreLimit, "goal " + g.Combat.ScoreLimit);
                case "roles":
                    // Tag always has one chaser. Other role modes show one role player per Ratio
                    // players.
                    return g.Mode == "tag" ? Loc.Tr("1 Fänger", "1 it") : Loc.Tr("1 je " + g.RoleR.Ratio, "1 per " + g.RoleR.Ratio);
                case "rounds":
                    return Loc.Tr("Erster mit " + g.RoundR.ToWin, "First to " + g.RoundR.ToWin);
                default:
                    return "";
            }
        }

        // Climbing ends at the summit helicopter or in the Nadir. Old maps that still
        // use the "hold zone" goal get a warning and two ways out.
        private void GmClimb(GameSpec g)
        {
            if (g.ClimbR.Goal == "hold")
            {
                Callout(Loc.Tr("Diese Karte nutzt noch das alte Ziel „Zone halten“. Beim Aufstieg gibt es als Ende nur noch Gipfel/Helikopter oder Nadir – eine Zone halten ist der Modus King of the Hill.",
                    "This map still uses the old goal “hold a zone”. Ascent now ends only at the summit/helicopter or in the Nadir – holding a zone is the King of the Hill mode."), CalloutKind.Warn);
                Rect l = Line(30f);
                // Two buttons share one 30 px row with a 4 px gap between them: at a width of 304
                // px, each button is 150 px wide.
                float half = (l.width - 4f) / 2f;
                if (ButtonAt(new Rect(l.x, l.y, half, l.height), Loc.Tr("Gipfel/Helikopter", "Summit/helicopter"), _primary, IconId.Target, null, TextAnchor.MiddleCenter))
                    GmEdit(s => { s.ClimbRules = s.ClimbR; s.ClimbRules.Goal = "end"; s.KothRules = null; });
                // The other way out leaves the climb goal alone and switches the whole mode to
                // King of the Hill through GmSetMode.
                if (ButtonAt(new Rect(l.x + half + 4f, l.y, half, l.height), Loc.Tr("King of the Hill", "King of the Hill"), _button, IconId.Target, null, TextAnchor.MiddleCenter))
                    GmEdit(s => GmSetMode(s, "koth"));
            }
            else
                Muted(Loc.Tr("Ende unter „Ablauf: Start und Ziel“: Gipfel mit Helikopter oder Nadir. Mit Teams gewinnt das Team des Ersten am Helikopter.",
                    "The ending is under “Flow: start and goal”: summit with helicopter or the Nadir. With teams the first one's team at the helicopter wins."));
        }


        // King of the Hill: hold time to win (0 = the zone's own), what counts when a zone
        // is contested, decay while nobody holds it, and a moving hill (exactly one zone
        // at a time).
        private void GmKoth(GameSpec g, bool shared)
        {
            KothRules k = g.KothR;
            // Negative hold values are shown as 0, the zone-time fallback, so the slider never
            // starts below its range.
            float hold = k.Hold > 0f ? k.Hold : 0f;
            float nh = Slider(Loc.Tr("Haltezeit", "Hold time"), hold, 0f, 600f, "s");
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Sekunden, die gehalten werden müssen. 0 = Zeit der Haltezone (amount, Vorgabe 60 s).", "Seconds that must be held. 0 = the hold zone's time (amount, default 60 s)."));
            // The 0.5 s dead band keeps an untouched slider from writing an edit on every pass. A
            // real drag is snapped to 5 s steps: 62.4 becomes 60 and 63 becomes 65.
            if (Mathf.Abs(nh - hold) > 0.5f)
            {
                float v = Mathf.Round(nh / 5f) * 5f;
                GmEdit(s => { s.KothRules = s.KothR; s.KothRules.Hold = v; });
            }
            // The note keys off the stored value, not the slider, so it stays visible until the
            // edit has been applied.
            if (hold <= 0f)
                Muted(Loc.Tr("0 = Zeit der Haltezone (Inspektor der Zone, Vorgabe 60 s).", "0 = the hold zone's own time (zone Inspector, default 60 s)."));

            // With shared set, only the hold time is offered. Contested, decay, rotation and last
            // standing are skipped.
            if (shared) return;
            // The callback compares the pick against the captured k.Contested, so choosing the
            // current option writes nothing.
            WoChoiceRow(Loc.Tr("Umkämpft", "Contested"), GmContested, WoKothName, x => x == k.Contested,
                x => { if (x != k.Contested) GmEdit(s => { s.KothRules = s.KothR; s.KothRules.Contested = x; }); }, WoKothHint,
                Loc.Tr("Was gilt, wenn mehrere Seiten zugleich in der Zone stehen.", "What counts when several sides stand in the zone at once."));
            bool decay = Toggle(Loc.Tr("Abbau, wenn niemand hält", "Decay while nobody holds it"), k.Decay,
                Loc.Tr("Die gehaltene Zeit sinkt langsam, solange niemand in der Zone ist.", "Held time slowly drops while nobody is in the zone."));
            if (decay != k.Decay) GmEdit(s => { s.KothRules = s.KothR; s.KothRules.Decay = decay; });
            // Summit flag gets no rotation slider.
            if (g.Mode != "summitflag")
            {
                // Moving hill: exactly one zone at a time, the next one after that many seconds.
                float nr = Slider(Loc.Tr("Wandert alle", "Moves every"), k.Rotate, 0f, 300f, "s");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
                    "Wandernder Hügel: alle so viele Sekunden ist eine andere Haltezone aktiv (braucht mindestens zwei). 0 = alle Zonen gleichzeitig.",
                    "Moving hill: every so many seconds a different hold zone is active (needs at least two). 0 = all zones at once."));
                // Uses the same dead band and 5 s snapping as the hold time, over 0–300 s.
                if (Mathf.Abs(nr - k.Rotate) > 0.5f)
                {
                    float v = Mathf.Round(nr / 5f) * 5f;
                    GmEdit(s => { s.KothRules = s.KothR; s.KothRules.Rotate = v; });
                }
                if (k.Rotate <= 0f)
                    Muted(Loc.Tr("0 = der Hügel wandert nicht, alle Haltezonen zählen.", "0 = the hill doesn't move, all hold zones count."));
            }

            // "Last standing" as a second way to win: whoever is left wins.
            bool ffa = g.Lineup == "ffa";
            // Free-for-all lineups get the individual wording and any other lineup the team
            // wording; both write the same LastStanding flag.
            bool last = Toggle(ffa ? Loc.Tr("Auch wer zuletzt übrig ist, gewinnt", "The last one standing also wins") : Loc.Tr("Auch das letzte stehende Team gewinnt", "The last team standing also wins"), k.LastStanding,
                Loc.Tr("Zone halten oder alle Gegner ausschalten – was zuerst eintritt.", "Hold the zone or take out all opponents – whichever comes first."));
            if (last != k.LastStanding) GmEdit(s => { s.KothRules = s.KothR; s.KothRules.LastStanding = last; });
        }

        // Lives, takedown points, respawn delay and spawn protection. "Unlimited" = 0 lives:
        // takedowns give points and whoever reaches the score limit first wins (default 25).
        private void GmCombat(GameSpec g)
        {
            Format.CombatRules c = g.Combat;

            float nl = Slider(Loc.Tr("Leben", "Lives"), c.Lives, 0f, 10f, "");
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("1 = wer ausfällt, ist raus. Mehr = so oft Wiedereinstieg. 0 = unbegrenzt – dann entscheiden Punkte (Deathmatch).",
                "1 = whoever goes down is out. More = that many respawns. 0 = unlimited – then points decide (deathmatch)."));
            // Lives are whole numbers. The float slider is rounded, so 0.4 gives 0 (unlimited) and
            // 1.6 gives 2, and only a different integer triggers an edit.
            int nlInt = Mathf.RoundToInt(nl);
            if (nlInt != c.Lives)
                GmEdit(s =>
                {
                    s.CombatRules = s.Combat;
                    s.CombatRules.Lives = nlInt;
                    if (nlInt <= 0 && s.CombatRules.ScoreLimit <= 0) s.CombatRules.ScoreLimit = 25;  // unlimited lives need a score goal
                    // Any change of lives also clears TimeWin.
                    s.TimeWin = null;
                });
            // The text uses c, read before any edit above, so it describes the stored rules rather
            // than the value being dragged.
            Muted(c.Unlimited
                ? Loc.Tr("Unbegrenzt: Abschüsse geben Punkte, wer das Ziel erreicht, gewinnt.", "Unlimited: takedowns give points, whoever reaches the goal wins.")
                : (c.Lives == 1
                    ? Loc.Tr("Ein Leben: der Letzte (das letzte Team) gewinnt.", "One life: the last one (last team) standing wins.")
                    : Loc.Tr(string.Format("{0} Leben: wer alle verbraucht hat, schaut zu; der Letzte gewinnt.", c.Lives), string.Format("{0} lives: whoever used them all spectates; the last one wins.", c.Lives))));

            // Score goal + points per takedown with unlimited lives. Gun games count steps,
            // not points, so there's nothing to tune there.
            if (c.Unlimited && g.Mode != "gungame")
            {
                // The score goal (0–200), points per takedown (0–10) and self-takedown score (−5
                // to 0) are each rounded to an integer before being compared with the stored
                // value.
                float ns = Slider(Loc.Tr("Punkteziel", "Score goal"), c.ScoreLimit, 0f, 200f, "");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("0 = nur das Zeitlimit entscheidet.", "0 = only the time limit decides."));
                int nsInt = Mathf.RoundToInt(ns);
                if (nsInt != c.ScoreLimit)
                    GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.ScoreLimit = nsInt; });
                float np = Slider(Loc.Tr("Je Abschuss", "Per takedown"), c.KillPoints, 0f, 10f, "");
                if (Mathf.RoundToInt(np) != c.KillPoints)
                {
                    int v = Mathf.RoundToInt(np);
                    GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.KillPoints = v; });
                }
                // The range is never positive, so a self takedown can cost up to 5 points but
                // never adds any.
                float nsd = Slider(Loc.Tr("Selbst-Ausfall", "Self takedown"), c.SuicidePoints, -5f, 0f, "");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Wer ohne Gegner ausfällt (Sturz ohne Stoß, Lava …).", "Whoever goes down without an opponent (fall without a shove, lava …)."));
                if (Mathf.RoundToInt(nsd) != c.SuicidePoints)
                {
                    int v = Mathf.RoundToInt(nsd);
                    GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.SuicidePoints = v; });
                }
            }

            // Respawn and protection only exist with continues: nobody would wait out a
            // respawn they don't get.
            if (c.Lives != 1)
            {
                // Respawn delay and protection are only written when the slider moves more than
                // 0.25 s, and are snapped to whole seconds: 4.6 is stored as 5.
                float nd = Slider(Loc.Tr("Respawn nach", "Respawn after"), c.RespawnDelay, 0f, 30f, "s");
                if (Mathf.Abs(nd - c.RespawnDelay) > 0.25f)
                {
                    float v = Mathf.Round(nd);
                    GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.RespawnDelay = v; });
                }
                float np = Slider(Loc.Tr("Spawnschutz", "Spawn protection"), c.Protect, 0f, 10f, "s");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("So lange kein Schaden nach dem Wiedereinstieg – endet beim ersten eigenen Angriff.", "No damage for this long after respawning – ends with your first attack."));
                if (Mathf.Abs(np - c.Protect) > 0.25f)
                {
                    float v = Mathf.Round(np);
                    GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.Protect = v; });
                }
            }

            // Void line: below this height you're out – the last shover gets the takedown.
            // Turned on, it starts from the map's spawns. Battle royale has its own rules card.
            if (g.Mode == "royale") GmRoyaleRules(g);
            // The void row also shows for any other mode that already has a VoidY, so an existing
            // line can still be edited or turned off there.
            if (g.Mode == "skywars" || g.Mode == "sumo"
                || g.Mode == "elimination" || g.Mode == "shaky"
                || g.Mode == "endure" || g.Mode == "dodge"
                || g.Mode == "flood"
                || g.Mode == "royale" || c.VoidY != null)
            {
                bool had = c.VoidY != null;
                bool want = Toggle(Loc.Tr("Fallgrenze", "Void height"), had,
                    Loc.Tr("Wer unter diese Höhe fällt, ist raus – der letzte Stoßer bekommt den Abschuss.", "Falling below this height means out – the last shover gets the takedown."));
                // Turning the toggle on seeds the height from the session map's spawns through
                // GmVoidFromSpawns; turning it off stores null.
                if (want != had)
                    GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.VoidY = want ? GmVoidFromSpawns(EditorSession.Map) : (float?)null; });
                if (c.VoidY != null)
                {
                    // The height is a typed number, applied at once through GmEditNow whenever it
                    // differs from the stored one by more than 0.01.
                    float y = NumberField(Loc.Tr("Höhe", "Height"), c.VoidY.Value, "gm_voidy");
                    if (Mathf.Abs(y - c.VoidY.Value) > 0.01f)
                        GmEditNow(s => { s.CombatRules = s.Combat; s.CombatRules.VoidY = y; });
                }
            }

            // Gun game shows the ladder in place of the starting gear, and the mutator toggles
            // follow for every combat mode.
            if (g.Mode == "gungame") GmLadder(g);
            else GmLoadout(g);
            GmMutators(g);
        }

        // Gun game's weapon ladder: each takedown hands out the next weapon, scoring with
        // the last step wins. The list order is the ladder.
        private void GmLadder(GameSpec g)
        {
            // A null ladder is drawn as empty; the list itself is only created when the first step
            // is appended.
            List<string> ladder = g.Combat.Ladder ?? new List<string>();
            InCaption(Loc.Tr("Waffenleiter", "Gun ladder"));
            if (ladder.Count == 0)
                Muted(Loc.Tr("Noch keine Stufe – unten Waffen in der Reihenfolge eintragen.", "No step yet – enter weapons in order below."));
            for (int i = 0; i < ladder.Count; i++)
            {
                Rect r = Line(26f);
                Lbl(new Rect(r.x, r.y, r.width - 30f, r.height), (i + 1) + ". " + ladder[i], _label);
                // The loop index is copied so that each remove lambda keeps its own row instead of
                // the final loop value.
                int at = i;
                // The remove edit checks again that the ladder exists and the index is in range
                // before removing the step.
                if (ButtonAt(new Rect(r.xMax - 26f, r.y + 2f, 26f, r.height - 4f), "", _ghost, IconId.Trash, Loc.Tr("Entfernen", "Remove"), TextAnchor.MiddleCenter))
                    GmEdit(s => { s.CombatRules = s.Combat; if (s.CombatRules.Ladder != null && at < s.CombatRules.Ladder.Count) s.CombatRules.Ladder.RemoveAt(at); });
            }
            // Up to 20 steps; Enter appends like the button.
            if (ladder.Count < 20)
            {
                string add = TextRow(Loc.Tr("Waffe dazu", "Add weapon"), _gmLadderText, "gm_ladder");
                // The typed text is kept in _gmLadderText so it survives between GUI passes.
                if (add != _gmLadderText) _gmLadderText = add;
                // Enter only counts on a key-down while the field focused under the name
                // "forge_gm_ladder" has focus.
                bool enterLadder = Event.current.type == EventType.KeyDown
                    && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)
                    && GuiFocus.Name() == "forge_gm_ladder";
                // Blank or whitespace-only text is ignored, and the name is trimmed before it is
                // stored.
                if ((Button(Loc.Tr("Stufe anhängen", "Append step"), false, IconId.Plus, null, 28f) || enterLadder) && _gmLadderText.Trim().Length > 0)
                {
                    string name = _gmLadderText.Trim();
                    // The field is cleared before the edit is queued, so the next pass shows it
                    // empty.
                    _gmLadderText = "";
                    // The Enter event is consumed so that no other control acts on the same key
                    // press.
                    if (enterLadder) Event.current.Use();
                    GmEdit(s => { s.CombatRules = s.Combat; (s.CombatRules.Ladder ?? (s.CombatRules.Ladder = new List<string>())).Add(name); });
                    Later(() => GmEnsureItem(name));  // wear the mesh if the map ships it
                }
                Hint(Loc.Tr("Jeder Abschuss nimmt die aktuelle Waffe weg und gibt die nächste. Wer mit der letzten Stufe trifft, gewinnt.",
                    "Each takedown removes the current weapon and hands out the next. Score with the last step to win."));
            }
        }

        // Starting gear (up to 8 items). Names come from the item catalog; an unknown name
        // is added anyway, with a note.
        private void GmLoadout(GameSpec g, string caption = null)
        {
            // As with the ladder, a null loadout is drawn as empty and only created on the first
            // add.
            List<string> gear = g.Combat.Loadout ?? new List<string>();
            InCaption(caption ?? Loc.Tr("Startausrüstung", "Starting gear"));
            if (gear.Count == 0)
                Muted(Loc.Tr("Keine – jeder startet mit leeren Händen.", "None – everyone starts empty-handed."));
            for (int i = 0; i < gear.Count; i++)
            {
                Rect r = Line(26f);
                Lbl(new Rect(r.x, r.y, r.width - 30f, r.height), gear[i], _label);
                int at = i;
                if (ButtonAt(new Rect(r.xMax - 26f, r.y + 2f, 26f, r.height - 4f), "", _ghost, IconId.Trash, Loc.Tr("Entfernen", "Remove"), TextAnchor.MiddleCenter))
                    GmEdit(s => { s.CombatRules = s.Combat; if (s.CombatRules.Loadout != null && at < s.CombatRules.Loadout.Count) s.CombatRules.Loadout.RemoveAt(at); });
            }
            // At 8 items the add row disappears, but the remove buttons stay.
            if (gear.Count < 8)
            {
                string add = TextRow(Loc.Tr("Item dazu", "Add item"), _gmLoadoutText, "gm_loadout");
                if (add != _gmLoadoutText) _gmLoadoutText = add;
                Hint(Loc.Tr("Name aus dem Katalog (z. B. Rope Spool, Bandages) oder ein eigenes Item als item:<id>. Enter oder „Hinzufügen“.",
                    "A catalog name (e.g. Rope Spool, Bandages) or a custom item as item:<id>. Enter or “Add”."));
                // Enter submits, same as the button – only while this field has focus.
                bool enterGear = Event.current.type == EventType.KeyDown
                    && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)
                    && GuiFocus.Name() == "forge_gm_loadout";
                if ((Button(Loc.Tr("Hinzufügen", "Add"), false, IconId.Plus, null, 28f) || enterGear) && _gmLoadoutText.Trim().Length > 0)
                {
                    string name = _gmLoadoutText.Trim();
                    _gmLoadoutText = "";
                    if (enterGear) Event.current.Use();
                    // Names that are neither in ItemCatalog nor prefixed "item:" (in any case) get
                    // a 4 s notice but are still added.
                    if (ItemCatalog.Resolve(name) == null && !name.StartsWith("item:", StringComparison.OrdinalIgnoreCase))
                        EditorSession.Say(Loc.Tr("„" + name + "“ kenne ich nicht – trotzdem eingetragen. Namen: Bausteine › Items.", "I don't know “" + name + "” – added anyway. Names: Blocks › Items."), 4f, true);
                    GmEdit(s => { s.CombatRules = s.Combat; (s.CombatRules.Loadout ?? (s.CombatRules.Loadout = new List<string>())).Add(name); });
                    Later(() => GmEnsureItem(name));  // wear the mesh if the map ships it
                }
            }
        }

        // A custom item only works in the game when the map carries it: copy it from the
        // workshop into items/<id>/ as soon as it's added, and say what happened. Used by
        // the loadout and the gun ladder.
        internal static void GmEnsureItem(string name)
        {
            // Does nothing for blank names, for names without the "item:" prefix (in any case), or
            // when no map is open.
            if (string.IsNullOrWhiteSpace(name) || !name.StartsWith("item:", StringComparison.OrdinalIgnoreCase) || !EditorSession.HasMap) return;
            // The prefix is cut by its length and the rest is trimmed, so "ITEM: rope" gives the
            // id "rope".
            string id = name.Substring("item:".Length).Trim();
            // An empty id, or a map that already has items/<id>, ends here. Adding the same item
            // twice therefore copies it only once.
            if (id.Length == 0 || Directory.Exists(Path.Combine(EditorSession.MapDir, "items", id))) return;
            WorkshopItems.Entry entry = WorkshopItems.Find(id);
            if (entry == null)
                EditorSession.Say(Loc.Tr("Item „" + id + "“ gibt es im Workshop nicht – im Spiel bekommt es niemand.",
                    "There is no item “" + id + "” in the workshop – nobody gets it in the game."), 6f, true);
            else
            {
                // The map id is the last folder of MapDir after trailing slashes and backslashes
                // are removed, e.g. "maps/cliff/" gives "cliff".
                string mapId = Path.GetFileName(EditorSession.MapDir.TrimEnd('/', '\\'));
                // Success and failure are both reported through EditorSession.Say. A failure shows
                // for 6 s instead of 4 s and appends the error text.
                if (WorkshopItems.UseInMap(entry, mapId, out string err))
                    EditorSession.Say(Loc.Tr("„" + entry.Title + "“ in die Karte kopiert (items/) – so bekommen es alle im Spiel.",
                        "“" + entry.Title + "” copied into the map (items/) – so everyone gets it in the game."), 4f, true);
                else
                    EditorSession.Say(Loc.Tr("Item ließ sich nicht in die Karte kopieren: ", "Couldn't copy the item into the map: ") + err, 6f, true);
            }
        }

        // Mutators: modifiers that combine with any variant.
        private void GmMutators(GameSpec g)
        {
            InCaption(Loc.Tr("Mutatoren", "Mutators"));
            // Each mutator in GmMutatorList gets one toggle, and an edit only runs when the toggle
            // differs from g.Has.
            foreach (string m in GmMutatorList)
            {
                bool on = g.Has(m);
                bool want = Toggle(GmMutatorName(m), on, GmMutatorHint(m));
                if (want != on)
                    GmEdit(s =>
                    {
                        // A null list is replaced by a new one. Add only runs when the mutator was
                        // off, so the toggle alone never creates duplicates.
                        List<string> ms = s.Mutators ?? new List<string>();
                        if (want) ms.Add(m); else ms.Remove(m);
                        s.Mutators = ms;
                    });
            }
            // The kick mutator brings its own rules card below the toggles.
            if (g.Has("kick")) GmKickRules(g, true);
        }
        /// <summary>
        /// Maps a mutator id to its display name; an unknown id is shown unchanged.
        /// </summary>
        internal static string GmMutatorName(string m)
        {
            if (m == "pushOnly") return Loc.Tr("Nur Stöße (kein Waffenschaden)", "Shoves only (no weapon damage)");
            if (m == "downed") return Loc.Tr("Niedergeschlagen statt raus (PEAK-Art)", "Downed instead of out (PEAK style)");
            if (m == "kick") return Loc.Tr("Tritt wirft Gegner um (rechte Maustaste)", "Kick knocks opponents over (right mouse)");
            return m;
        }
        /// <summary>
        /// Returns the pushOnly and kick hints by id; every other id, not only "downed", gets the
        /// downed hint.
        /// </summary>
        private static string GmMutatorHint(string m)
        {
            if (m == "pushOnly") return Loc.Tr("Waffen stoßen nur noch weg, Gift und Verletzungen wirken nicht – runterschubsen ist der einzige Weg.", "Weapons only shove, poison and injuries don't apply – pushing others off is the only way.");
            if (m == "kick") return Loc.Tr("Der versteckte Tritt des Spiels: rechte Maustaste mit leeren Händen, wer direkt davor steht, fällt um und fliegt ein Stück (Mitspieler nie). Tempo und Ausdauer wie beim Bergfußball (Kick-Tempo 0,15 s, 30 % Ausdauer).", "The game's hidden kick: right mouse with empty hands, whoever stands right in front falls over and flies a bit (never teammates). Speed and stamina as in mountain football (kick timing 0.15 s, 30 % stamina).");
            return Loc.Tr("Bewusstlos heißt nicht raus: Teamkameraden können helfen, erst nach dem Todestimer des Spiels ist man raus.", "Unconscious doesn't mean out: teammates can help, you're only out after the game's death timer.");
        }

        // Scenario: win and lose conditions built from the map's flags and counters.
        private void GmScenario(PeakMap map, GameSpec g)
        {
            ScenarioRules sc = g.ScenarioR;
            string win = TextRow(Loc.Tr("Sieg, wenn", "Win when"), sc.Win, "gm_scwin");
            // Null is treated as empty on both sides, so an unset condition next to an empty field
            // does not trigger an edit on each pass.
            if (win != (sc.Win ?? ""))
            {
                // Before the win edit, map.Game is set to g if the map has no spec of its own.
                map.Game = map.Game ?? g;
                GmEditNow(x => { x.ScenarioRules = x.ScenarioR; x.ScenarioRules.Win = win; });
            }
            string lose = TextRow(Loc.Tr("Verloren, wenn", "Lost when"), sc.Lose ?? "", "gm_sclose");
            // As with the win condition, a null lose value compares equal to an empty field.
            if (lose != (sc.Lose ?? ""))
                GmEditNow(x => { x.ScenarioRules = x.ScenarioR; x.ScenarioRules.Lose = lose; });
            Hint(Loc.Tr("Bedingungen aus Merkern und Zählern: flag:x (oder nur x), !flag:x, count:teile>=4, verbunden mit & (und) bzw. | (oder). Merker setzen Gespräche, Interaktionen (E) und Zonen-Auslöser. Überstandene Wellen setzen waves_won. Leer bei „Verloren“ = nur Zeitlimit oder alle tot.",
                "Conditions from flags and counters: flag:x (or just x), !flag:x, count:parts>=4, joined with & (and) or | (or). Dialogs, interactions (E) and zone triggers set flags. Surviving waves sets waves_won. Empty “Lost” = only the time limit or everyone dead."));
            // Counters are stored as "name#*"; they are offered as count:name.
            List<string> flags = MapFlagSet(map)
                .Select(x => x.EndsWith("#*", StringComparison.Ordinal) ? "count:" + x.Substring(0, x.Length - 2) : x)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A map without flags shows nothing. Otherwise only the first 12 sorted names are
            // listed, with an ellipsis when there are more.
            if (flags.Count > 0)
                Muted(Loc.Tr("Merker der Karte: ", "Flags on this map: ") + string.Join(", ", flags.Take(12)) + (flags.Count > 12 ? " …" : ""));
        }

        /// <summary>
        /// Applies an edit directly to the session map's game spec, then reports the change with no
        /// rebuild, no deferred step and no resync.
        /// </summary>
        private void GmEditNow(Action<GameSpec> edit)
        {
            PeakMap m = EditorSession.Map;
            // Without an open map, the edit is dropped.
            if (m == null) return;
            if (m.Game == null)
            {
                // A map without its own spec first gets the resolved one. HostMay is then cleared
                // and GmCleanLegacy runs before the edit is applied.
                m.Game = GameSpec.Resolve(m, out _);
                m.Game.HostMay = null;  // the Host mask only matters once the host is on
                GmCleanLegacy(m);
            }
            edit(m.Game);
            // Normalize runs after every edit and before Change reports it.
            m.Game.Normalize();
            Change(needsRebuild: false, later: false, resync: false);
        }
    }
}
