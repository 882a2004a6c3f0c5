/*
 * Builds the game-mode panel's zone tools and its per-engine "Rules" section for the editor.
 * Read-only helpers scan the map's hazard effects to count zones, find bases and goals, and work
 * out the next zone number. GmPlaceZone gives the drawing tools a pending effect, default size and
 * label, while the auto-zone helpers add a hazard straight to the map, select it and commit.
 * GmRules picks a rules editor by engine, and each slider or text change is written back through a
 * GmEdit or GmEditNow lambda on the rules objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    // Game mode zones and rules: zone checks, zone numbering, auto-placed zones
    // and the per-engine rules section.
    internal sealed partial class EditorUi
    {
        // ===================================================================
        //  Gamemode panel
        // ===================================================================

        // A checklist entry "what: have (of need)" with a button that draws the zone.
        private GmCheck GmZoneCheck(int have, int need, bool error, string kind, string what, string tip)
        {
            // Ok when the count reaches the target; Error only when the caller flags the entry as
            // an error and the count is short. Example: have 1, need 2 gives "<what>: 1 of 2" with
            // Ok false.
            return new GmCheck
            {
                Ok = have >= need,
                Error = error && have < need,
                Text = string.Format("{0}: {1}", what, have)
                    + (have < need ? Loc.Tr(string.Format(" von {0}", need), string.Format(" of {0}", need)) : ""),
                Button = Loc.Tr("Aufziehen", "Draw"),
                Tip = tip,
                Act = () => GmPlaceZone(kind)
            };
        }

        // Sorted, distinct numbers of all zone effects of the given kind.
        private static List<int> GmCaptureNumbers(PeakMap map, string kind = "capture")
        {
            // The SortedSet removes duplicates and keeps the numbers in order; each amount is
            // rounded and clamped to at least 1, so 0 becomes 1 and 2.6 becomes 3.
            SortedSet<int> numbers = new SortedSet<int>();
            // With no hazard list the result is empty, not null.
            if (map.Hazards == null) return numbers.ToList();
            foreach (HazardSpec h in map.Hazards)
            {
                if (h?.Effects == null) continue;
                foreach (EffectSpec e in h.Effects)
                {
                    if (e != null && string.Equals(e.Kind, kind, StringComparison.OrdinalIgnoreCase))
                        numbers.Add(Mathf.Max(1, Mathf.RoundToInt(e.Amount)));
                }
            }
            return numbers.ToList();
        }

        private static int GmNextNumber(PeakMap map, string kind)
        {
            List<int> numbers = GmCaptureNumbers(map, kind);
            // The next number is the maximum plus one, not the first gap: with {1, 3} the result
            // is 4; with no zones it is 1.
            return numbers.Count != 0 ? numbers.Max() + 1 : 1;
        }

        // 1 → "A" … 26 → "Z"; anything else stays a number.
        internal static string GmLetter(int n)
        {
            // 0, negatives and values above 26 come back as digits, e.g. 27 gives "27"; 3 gives
            // 'A' + 2 = "C".
            if (n < 1 || n > 26) return n.ToString(CultureInfo.InvariantCulture);
            return ((char)('A' + n - 1)).ToString();
        }

        // A void height 25 m below the lowest spawn point.
        private static float GmVoidFromSpawns(PeakMap map)
        {
            List<SpawnPointSpec> points = map?.Spawns?.Points;
            if (points == null || points.Count == 0) return 0f;
            // A spawn whose Pos has no y entry counts as height 0. Example: lowest y 12.4 gives
            // 12.4 − 25 = −12.6, which rounds to −13. With no spawn points the result is 0.
            return Mathf.Round(points.Min(p => p.Pos != null && p.Pos.Length > 1 ? p.Pos[1] : 0f) - 25f);
        }

        /// <summary>
        /// True when any "base" effect exists (any = true) or one belongs to the given team. In the
        /// team test, a base effect without a team never matches.
        /// </summary>
        private static bool GmBase(PeakMap map, int team, bool any)
        {
            if (map.Hazards == null) return false;
            foreach (HazardSpec h in map.Hazards)
            {
                if (h?.Effects == null) continue;
                foreach (EffectSpec e in h.Effects)
                {
                    if (e == null || !string.Equals(e.Kind, "base", StringComparison.OrdinalIgnoreCase)) continue;
                    if (any || e.Team == team) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike GmBase, a "goal" effect without a team counts as team 0.
        /// </summary>
        private static bool GmGoal(PeakMap map, int team)
        {
            if (map.Hazards == null) return false;
            foreach (HazardSpec h in map.Hazards)
            {
                if (h?.Effects == null) continue;
                foreach (EffectSpec e in h.Effects)
                {
                    if (e != null && string.Equals(e.Kind, "goal", StringComparison.OrdinalIgnoreCase) && e.Team.GetValueOrDefault() == team)
                        return true;
                }
            }
            return false;
        }

        // Number of hazards that carry at least one effect of the given kind.
        private static int GmZones(PeakMap map, string kind)
        {
            List<HazardSpec> hazards = map.Hazards;
            if (hazards == null) return 0;
            // Counts hazards, not effects: a hazard carrying two capture effects adds one.
            return hazards.Count(h => h != null && h.Effects != null
                && h.Effects.Any(e => e != null && string.Equals(e.Kind, kind, StringComparison.OrdinalIgnoreCase)));
        }

        // Puts a spectator area around the first stage campfire, or lets the user draw one.
        private void GmAutoSpectate()
        {
            PeakMap map = EditorSession.Map;
            // Takes the first campfire, in the dictionary's order, that has a full x, y, z
            // position; without one the user draws the area by hand instead.
            FirePlaceSpec fire = map?.Base?.StageFires?.Values.FirstOrDefault(f => f?.Pos != null && f.Pos.Length >= 3);
            if (fire == null)
            {
                GmPlaceZone("spectate");
                return;
            }
            float[] p = fire.Pos;
            // The area is centred 2 m above the fire, 18 × 8 × 18 m, with no rotation, and adds a
            // single spectate effect with amount 0.
            map.Hazards.Add(new HazardSpec
            {
                Type = "zone",
                Template = "Effektzone",
                Segment = -1,
                Pos = new[] { p[0], p[1] + 2f, p[2] },
                Rot = new float[3],
                Size = new[] { 18f, 8f, 18f },
                Effects = new List<EffectSpec> { new EffectSpec { Kind = "spectate", Amount = 0f } }
            });
            EditorSession.ClearSelection();
            // The new hazard is the last in the list, so it must be selected by index after the
            // Add and before the commit.
            EditorSession.Selection.Add(new Sel(ForgeTag.Kind.Hazard, map.Hazards.Count - 1));
            EditorSession.CommitAndRebuild(false);
            EditorSession.Say(Loc.Tr("Zuschauerplatz ums Lagerfeuer angelegt – wer raus ist, landet dort lebend und schaut zu. Größe im Inspektor anpassen.", "Spectator area around the campfire added – whoever is out lands there alive and watches. Adjust the size in the Inspector."), 5f, true);
        }

        // Bounds around all shaky blocks, or null when there are none.
        private static Bounds? GmShakyBounds(PeakMap map)
        {
            Bounds? all = null;
            // A null map or prop list yields an empty loop, so the result is null.
            foreach (PropSpec prop in map?.Props ?? new List<PropSpec>())
            {
                if (prop?.Shaky == null || prop.Pos == null || prop.Pos.Length < 3) continue;
                // Scale is taken as absolute values, so mirrored props still give a positive size;
                // a prop without a full scale counts as a 1 m cube.
                Vector3 size = prop.Scale != null && prop.Scale.Length >= 3
                    ? new Vector3(Mathf.Abs(prop.Scale[0]), Mathf.Abs(prop.Scale[1]), Mathf.Abs(prop.Scale[2]))
                    : Vector3.one;
                Bounds b = new Bounds(new Vector3(prop.Pos[0], prop.Pos[1], prop.Pos[2]), size);
                // Bounds is a struct, so the merge works on a local copy and writes it back;
                // calling Encapsulate on all.Value would change only a temporary.
                if (!all.HasValue) all = b;
                else
                {
                    Bounds merged = all.Value;
                    merged.Encapsulate(b);
                    all = merged;
                }
            }
            return all;
        }

        // An elimination zone below, or another zone around, all shaky blocks.
        private void GmAutoZoneShaky(string kind)
        {
            // Rounds to 0.1 m for the stored position, the size and the message.
            float R1(float v) => Mathf.Round(v * 10f) / 10f;

            PeakMap map = EditorSession.Map;
            Bounds? shaky = GmShakyBounds(map);
            // GmShakyBounds accepts a null map, so it can run before this null check.
            if (map == null || !shaky.HasValue)
            {
                EditorSession.Say(Loc.Tr("Keine Wackelblöcke auf der Karte.", "No shaky blocks on the map."), 3f, true);
                return;
            }
            Bounds b = shaky.Value;
            Vector3 center, size;
            if (kind == "eliminate")
            {
                // Elimination: an 8 m tall slab, 40 m wider in x and z than the blocks, whose top
                // sits 3 m below their lowest point. Example: b.min.y = 10 gives centre y = 10 − 3
                // − 4 = 3, so the slab spans −1 to 7.
                size = new Vector3(b.size.x + 40f, 8f, b.size.z + 40f);
                center = new Vector3(b.center.x, b.min.y - 3f - size.y * 0.5f, b.center.z);
            }
            else
            {
                // Other kinds: a box from 3 m below to 8 m above the blocks, 12 m wider. Example:
                // min 10, max 14 gives top 22 and bottom 7, so height 15 and centre 14.5.
                float top = b.max.y + 8f;
                float bottom = b.min.y - 3f;
                size = new Vector3(b.size.x + 12f, top - bottom, b.size.z + 12f);
                center = new Vector3(b.center.x, (top + bottom) * 0.5f, b.center.z);
            }
            map.Hazards.Add(new HazardSpec
            {
                Type = "zone",
                Template = "Effektzone",
                Segment = -1,
                Pos = new[] { R1(center.x), R1(center.y), R1(center.z) },
                Rot = new float[3],
                Size = new[] { R1(size.x), R1(size.y), R1(size.z) },
                Effects = new List<EffectSpec> { new EffectSpec { Kind = kind, Amount = 0f } }
            });
            EditorSession.ClearSelection();
            EditorSession.Selection.Add(new Sel(ForgeTag.Kind.Hazard, map.Hazards.Count - 1));
            EditorSession.CommitAndRebuild(false);
            EditorSession.Say(kind == "eliminate"
                ? Loc.Tr(string.Format("Ausscheidezone unter den Feldern angelegt ({0:0} × {1:0} m) – wer durchfällt, ist raus.", R1(size.x), R1(size.z)),
                    string.Format("Elimination zone below the tiles added ({0:0} × {1:0} m) – whoever falls through is out.", R1(size.x), R1(size.z)))
                : Loc.Tr("Zone „Unverwundbar“ über allen Böden angelegt – kein Fallschaden beim Durchfallen.", "“Invincible” zone over all floors added – no fall damage when dropping through."), 5f, true);
        }

        // Flags named in the win/lose conditions that nothing sets yet.
        private static List<string> GmUnsetFlags(HashSet<string> set, ScenarioRules s)
        {
            List<string> unset = new List<string>();
            // Both the win and the lose condition are scanned, and flags are collected from each.
            foreach (string cond in new[] { s.Win, s.Lose })
            {
                foreach (var term in ForgeFlagGate.Parse(cond))
                {
                    // Empty flags, the "waves_won" flag and flags already in the set are skipped.
                    if (string.IsNullOrEmpty(term.Flag) || term.Flag == "waves_won" || ForgeFlagGate.IsSet(set, term.Flag)) continue;
                    // Anything after the last '#' is cut off before the duplicate check, so
                    // "gate#1" and "gate#2" are both reported as "gate".
                    string flag = term.Flag.Contains('#') ? term.Flag.Substring(0, term.Flag.LastIndexOf('#')) : term.Flag;
                    if (!unset.Contains(flag)) unset.Add(flag);
                }
            }
            return unset;
        }

        private void GmPlaceZone(string kind)
        {
            // Same as the two-argument form with no team.
            GmPlaceZone(kind, null);
        }

        // Starts drawing an effect zone of the given kind with a default size and label.
        private void GmPlaceZone(string kind, int? team)
        {
            PeakMap map = EditorSession.Map;
            // Does nothing without a loaded map or the tool set.
            if (map == null || Tools == null) return;
            bool area = kind == "hold" || kind == "extract" || kind == "base" || kind == "treasure" || kind == "victim" || kind == "defend";
            bool numbered = kind == "capture" || kind == "checkpoint" || kind == "bombsite" || kind == "escort" || kind == "wavespawn";
            // Amount: hold zones get 60, numbered kinds the next free number, start zones 3, and
            // every other kind 0. Example: captures numbered 1 and 2 give amount 3 and the label
            // "Capture zone C".
            float amount = kind == "hold" ? 60f : numbered ? GmNextNumber(map, kind) : kind == "start" ? 3f : 0f;
            // The area kinds are checked first; kinds not named here (such as eliminate, respawn
            // or arena) get 60 × 10 × 60 m.
            Vector3 size = area ? new Vector3(12f, 8f, 12f)
                : kind == "capture" || kind == "bombsite" ? new Vector3(14f, 8f, 14f)
                : kind == "checkpoint" || kind == "finish" || kind == "start" ? new Vector3(10f, 6f, 10f)
                : kind == "escort" ? new Vector3(6f, 6f, 6f)
                : kind == "wavespawn" || kind == "spectate" ? new Vector3(16f, 8f, 16f)
                : kind == "goal" ? new Vector3(8f, 5f, 3f)
                : kind == "ball" ? new Vector3(4f, 4f, 4f)
                : new Vector3(60f, 10f, 60f);
            // Truncates the amount for the labels; only numbered kinds use it.
            int num = (int)amount;
            // A goal without a team is labelled team 1, and a base without a team gets the plain
            // "Base" label. Any kind not listed falls back to the elimination label.
            string label = kind switch
            {
                "hold" => Loc.Tr("Haltezone", "Hold zone"),
                "capture" => Loc.Tr("Eroberungszone " + GmLetter(num), "Capture zone " + GmLetter(num)),
                "bombsite" => Loc.Tr("Bombenzone " + GmLetter(num), "Bomb site " + GmLetter(num)),
                "escort" => Loc.Tr(string.Format("Wegpunkt {0}", num), string.Format("Waypoint {0}", num)),
                "wavespawn" => Loc.Tr("Spawnzone " + GmLetter(num), "Spawn zone " + GmLetter(num)),
                "defend" => Loc.Tr("Zone „schützen“", "Zone “defend”"),
                "goal" => Loc.Tr(string.Format("Tor Team {0}", team.GetValueOrDefault() + 1), string.Format("Goal team {0}", team.GetValueOrDefault() + 1)),
                "ball" => Loc.Tr("Anstoßpunkt", "Kick-off spot"),
                "checkpoint" => Loc.Tr(string.Format("Checkpoint {0}", num), string.Format("Checkpoint {0}", num)),
                "finish" => Loc.Tr("Zielzone", "Finish zone"),
                "start" => Loc.Tr("Startzone", "Start zone"),
                "extract" => Loc.Tr("Rettungszone", "Extraction zone"),
                "spectate" => Loc.Tr("Zuschauerplatz", "Spectator area"),
                "arena" => Loc.Tr("Spielfeld (Zuschauer verboten)", "Arena (no spectators)"),
                "base" => team.HasValue
                    ? Loc.Tr(string.Format("Basis Team {0}", team.Value + 1), string.Format("Base team {0}", team.Value + 1))
                    : Loc.Tr("Basis", "Base"),
                "treasure" => Loc.Tr("Schatz-Fundort", "Treasure spot"),
                "victim" => Loc.Tr("Bergungsgut", "Rescue item"),
                "respawn" => Loc.Tr("Rücksetzzone", "Reset zone"),
                _ => Loc.Tr("Ausscheidezone", "Elimination zone")
            };
            // The pending values are set after BeginHazardDraw starts the draw; they carry the
            // effect, height, click size and label into the zone being drawn.
            Tools.BeginHazardDraw("Effektzone");
            Tools.PendingEffects = new List<EffectSpec> { new EffectSpec { Kind = kind, Amount = amount, Team = team } };
            Tools.PendingHeight = size.y;
            Tools.PendingSize = size;
            Tools.PendingLabel = label;
            EditorSession.Say(Loc.Tr(
                string.Format("{0} aufziehen: Rechteck ziehen · Tab wechselt die Form (rund ziehen, frei: Ecken klicken + Enter) · nur Klicken = {1:0} × {2:0} m · Esc bricht ab.", label, size.x, size.z),
                string.Format("Draw the {0}: drag a rectangle · Tab switches the shape (drag round, free: click corners + Enter) · just click = {1:0} × {2:0} m · Esc cancels.", label, size.x, size.z)), 8f, true);
        }

        // The "Rules" section, by game engine; money rules follow for combat games.
        private void GmRules(PeakMap map, GameSpec g)
        {
            // The waves engine has no rules section.
            if (g.Engine == "waves") return;
            // The summary text is only built while repainting. A closed section returns here, so
            // EndSection and the money rules are skipped too.
            if (!BeginSection("gm.rules", Loc.Tr("Regeln", "Rules"), IsRepaint ? GmRulesSummary(g) : null, true, IconId.Settings)) return;
            switch (g.Engine)
            {
                case "climb": GmClimb(g); break;
                case "koth": GmKoth(g, false); break;
                case "combat": GmCombat(g); break;
                case "scenario": GmScenario(map, g); break;
                // Domination and assault share one zone-rules editor.
                case "domination":
                case "assault": GmZoneRules(g); break;
                case "race": GmRaceRules(g); break;
                case "roles": GmRoleRules(g); break;
                case "objects": GmObjectRules(g); break;
                case "rounds": GmRoundRules(g); break;
                case "objective": GmObjectiveRules(g); break;
            }
            EndSection();
            // Money rules are drawn after EndSection, outside the rules section, and only for
            // combat games.
            if (g.UsesCombat) GmMoney(g);
        }

        // Objective rules: hit points and damage when defending, otherwise the cart.
        private void GmObjectiveRules(GameSpec g)
        {
            ObjectiveRules o = g.ObjectiveR;
            if (g.Mode == "defend")
            {
                float hp = Slider(Loc.Tr("Lebenspunkte", "Hit points"), o.Hp, 10f, 1000f, "");
                // A slider move of 2 or less makes no edit; a larger one is snapped to tens, e.g.
                // 347 becomes 350.
                if (Mathf.Abs(hp - o.Hp) > 2f)
                {
                    float v = Mathf.Round(hp / 10f) * 10f;
                    // Stores s.ObjectiveR into s.ObjectiveRules before setting the field, so the
                    // value is written to the stored rules; the other edits here follow the same
                    // pattern.
                    GmEdit(s => { s.ObjectiveRules = s.ObjectiveR; s.ObjectiveRules.Hp = v; });
                }
                float dmg = Slider(Loc.Tr("Schaden/Gegner", "Dmg per enemy"), o.Damage, 0.5f, 20f, "/s");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("So viele Lebenspunkte zieht jeder Gegner in der Zone je Sekunde ab.", "Hit points each enemy inside the zone takes per second."));
                if (Mathf.Abs(dmg - o.Damage) > 0.1f)
                {
                    // Damage snaps to half steps, e.g. 3.3 becomes 3.5; moves of 0.1 or less are
                    // ignored.
                    float v = Mathf.Round(dmg * 2f) / 2f;
                    GmEdit(s => { s.ObjectiveRules = s.ObjectiveR; s.ObjectiveRules.Damage = v; });
                }
                Muted(Loc.Tr("Hält das Objekt bis zum Zeitablauf (oder bis alle Wellen überstanden sind), gewinnt ihr. Bei 0 Lebenspunkten ist die Mission gescheitert.", "If the objective holds until time runs out (or all waves are survived), you win. At 0 hit points the mission has failed."));
            }
            else
            {
                float speed = Slider(Loc.Tr("Wagentempo", "Cart speed"), o.Speed, 0.5f, 6f, "m/s");
                if (Mathf.Abs(speed - o.Speed) > 0.05f)
                {
                    // Speed snaps to 0.1 m/s after a move of more than 0.05.
                    float v = Mathf.Round(speed * 10f) / 10f;
                    GmEdit(s => { s.ObjectiveRules = s.ObjectiveR; s.ObjectiveRules.Speed = v; });
                }
                float radius = Slider(Loc.Tr("Begleit-Radius", "Escort radius"), o.Radius, 2f, 20f, "m");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Der Wagen fährt, solange ein Spieler so nah ist – und hält, wenn ein Gegner so nah ist.", "The cart moves while a player is this close – and stops while an enemy is this close."));
                if (Mathf.Abs(radius - o.Radius) > 0.25f)
                {
                    // Radius snaps to whole metres after a move of more than 0.25.
                    float v = Mathf.Round(radius);
                    GmEdit(s => { s.ObjectiveRules = s.ObjectiveR; s.ObjectiveRules.Radius = v; });
                }
                // _gmCartText holds the text box's contents between frames and is loaded from the
                // prefab only while it is null; a null prefab shows as empty.
                if (_gmCartText == null) _gmCartText = o.Prefab ?? "";
                string cart = TextRow(Loc.Tr("Aussehen", "Look"), _gmCartText, "gm_cart");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Baustein-Name für den Wagen (leer = einfacher Holzwagen).", "Block name for the cart (empty = simple wooden cart)."));
                if (cart != _gmCartText)
                {
                    _gmCartText = cart;
                    // The text change is written with GmEditNow, while the slider values go
                    // through GmEdit.
                    GmEditNow(s => { s.ObjectiveRules = s.ObjectiveR; s.ObjectiveRules.Prefab = cart; });
                }
                Muted(Loc.Tr("Am letzten Wegpunkt ist die Mission erfüllt; läuft die Zeit vorher ab, ist sie gescheitert.", "At the last waypoint the mission is complete; if time runs out first, it has failed."));
            }
            // The respawn delay applies to both the defend and the cart branch; it snaps to whole
            // seconds after a move of more than 0.25.
            CombatRules c = g.Combat;
            float delay = Slider(Loc.Tr("Respawn nach", "Respawn after"), c.RespawnDelay, 0f, 30f, "s");
            if (Mathf.Abs(delay - c.RespawnDelay) > 0.25f)
            {
                float v = Mathf.Round(delay);
                GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.RespawnDelay = v; });
            }
            // The loadout editor follows, with null as its second argument.
            GmLoadout(g, null);
        }
    }
}
