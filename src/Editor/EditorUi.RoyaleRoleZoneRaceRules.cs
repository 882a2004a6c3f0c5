/*
 * Draws the rule panels of the game-mode editor for battle-royale, role, zone and race modes, each
 * reading its rules from a GameSpec. Each panel draws a slider, toggle or choice row and compares
 * the result with the stored value, using a small tolerance for sliders. Only on a real change
 * does it pass GmEdit a lambda that puts the rules object back into the spec's stored field and
 * sets a snapped value. Some actions go through Later instead of running inline: setting the
 * circle center from the camera and checking an added item. The role-gear text box keeps its typed
 * text in _gmRoleItemText across GUI passes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LorviNex.Format;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        /// <summary>
        /// Draws the battle-royale panel: drop height and mode, plane and parachute tuning, start
        /// circle size and center, and the phases with their wait, shrink and outside damage.
        /// Sliders that do not apply to the current drop height or mode are not drawn.
        /// </summary>
        private void GmRoyaleRules(GameSpec g)
        {
            var r = g.RoyaleR;
            // The label changes with the drop mode, but both cases edit the same Drop field.
            float drop = Slider(r.DropMode == "plane" ? Loc.Tr("Flughöhe", "Flight height") : Loc.Tr("Abwurfhöhe", "Drop height"), r.Drop, 0f, 600f, "m");
            Tip(GUILayoutUtility.GetLastRect(), r.DropMode == "plane"
                ? Loc.Tr("So hoch über der Kartenmitte fliegt das Flugzeug (mindestens 45 m über dem höchsten Boden unter der Bahn). 0 = Start an den Spawns.",
                    "The plane flies this high above the map center (at least 45 m above the highest ground below its path). 0 = start at the spawns.")
                : Loc.Tr("Bei LOS startet jeder so hoch über dem Boden – mit dem Fallschirm des Spiels. 0 = Start an den Spawns.",
                    "At GO everyone starts this high above the ground – with the game's parachute. 0 = start at the spawns."));
            // The 1 m tolerance compares the raw slider value with the stored value, which is
            // already snapped, so an untouched slider does not send an edit on every GUI pass.
            if (Mathf.Abs(drop - r.Drop) > 1f)
            {
                // Snaps to 10 m steps, so a slider value of 237 is stored as 240.
                float v = Mathf.Round(drop / 10f) * 10f;
                // Putting RoyaleR into RoyaleRules before setting the field makes the change land
                // on the object the spec stores in RoyaleRules. Every edit in this panel follows
                // the same pattern.
                GmEdit(s => { s.RoyaleRules = s.RoyaleR; s.RoyaleRules.Drop = v; });
            }
            // The drop mode choice is shown only when Drop is above 0; at 0 everyone starts at the
            // spawns, as the tooltip says.
            if (r.Drop > 0f)
            {
                WoChoiceRow(Loc.Tr("Abwurf", "Drop"), new[] { "plane", "line", "random", "spawn" },
                    m => m == "plane" ? Loc.Tr("Flugzeug", "Plane")
                        : m == "line" ? Loc.Tr("Fluglinie", "Flight line")
                        : m == "random" ? Loc.Tr("Zufällig", "Random") : Loc.Tr("Über Spawn", "Above spawn"),
                    m => m == r.DropMode,
                    m => { if (m != r.DropMode) GmEdit(s => { s.RoyaleRules = s.RoyaleR; s.RoyaleRules.DropMode = m; }); });
            }
            // Plane speed and the latest parachute height are shown only for a plane drop with a
            // height above 0.
            if (r.Drop > 0f && r.DropMode == "plane")
            {
                Muted(Loc.Tr("Flugzeug fliegt über die Karte, Leertaste = abspringen, freier Fall mit WASD, Leertaste = Fallschirm (sonst von selbst).",
                    "The plane crosses the map, Space = jump, free fall with WASD, Space = parachute (otherwise it opens by itself)."));
                float spd = Slider(Loc.Tr("Flugtempo", "Plane speed"), r.PlaneSpeed, 8f, 80f, "m/s");
                // Whole m/s steps with a half-unit tolerance, so 23.6 is stored as 24.
                if (Mathf.Abs(spd - r.PlaneSpeed) > 0.5f) { float v = Mathf.Round(spd); GmEdit(s => { s.RoyaleRules = s.RoyaleR; s.RoyaleRules.PlaneSpeed = v; }); }
                float open = Slider(Loc.Tr("Schirm spätestens", "Parachute at latest"), r.OpenHeight, 12f, 150f, "m");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Im freien Fall öffnet der Fallschirm spätestens so hoch über dem Boden.", "In free fall the parachute opens at the latest this high above the ground."));
                if (Mathf.Abs(open - r.OpenHeight) > 0.5f) { float v = Mathf.Round(open); GmEdit(s => { s.RoyaleRules = s.RoyaleR; s.RoyaleRules.OpenHeight = v; }); }
            }
            // Glide and descent are shown whenever Drop is above 0, whatever the drop mode.
            if (r.Drop > 0f)
            {
                float glide = Slider(Loc.Tr("Gleiten am Schirm", "Parachute glide"), r.Glide, 2f, 40f, "m/s");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Waagerechtes Tempo am Fallschirm, gelenkt mit WASD in Blickrichtung.", "Horizontal speed under the parachute, steered with WASD towards the view."));
                if (Mathf.Abs(glide - r.Glide) > 0.5f) { float v = Mathf.Round(glide); GmEdit(s => { s.RoyaleRules = s.RoyaleR; s.RoyaleRules.Glide = v; }); }
                // The upper bound of the descent slider is HpCapH, not a literal.
                float desc = Slider(Loc.Tr("Sinken am Schirm", "Parachute descent"), r.Descent, 1f, HpCapH, "m/s");
                // Half-metre steps: 3.3 doubles to 6.6, rounds to 7 and halves to 3.5.
                if (Mathf.Abs(desc - r.Descent) > 0.2f) { float v = Mathf.Round(desc * 2f) / 2f; GmEdit(s => { s.RoyaleRules = s.RoyaleR; s.RoyaleRules.Descent = v; }); }
            }
            float rad = Slider(Loc.Tr("Startkreis", "Start circle"), r.Radius, 0f, 1500f, "m");
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Radius des ersten Kreises (0 = Spawns plus 30 m). Mitte = Mitte der Spawns.", "Radius of the first circle (0 = spawns plus 30 m). Center = middle of the spawns."));
            // A 2 m tolerance, then 10 m steps, so 1234 is stored as 1230. A stored 0 means the
            // automatic radius.
            if (Mathf.Abs(rad - r.Radius) > 2f)
            {
                float v = Mathf.Round(rad / 10f) * 10f;
                GmEdit(s => { s.RoyaleRules = s.RoyaleR; s.RoyaleRules.Radius = v; });
            }
            // The readout needs at least three center components and shows only the first and
            // third (x and z). Otherwise it shows the spawn-centered text. In both cases the
            // automatic-radius note is added when Radius is 0 or less.
            Muted(r.Center != null && r.Center.Length >= 3
                ? Loc.Tr($"Mitte: {r.Center[0]:0}, {r.Center[2]:0}", $"Center: {r.Center[0]:0}, {r.Center[2]:0}") + (r.Radius <= 0f ? Loc.Tr(" · Radius automatisch (Spawns + 30 m)", " · radius automatic (spawns + 30 m)") : "")
                : Loc.Tr("Mitte = Mitte der Spawns", "Center = middle of the spawns") + (r.Radius <= 0f ? Loc.Tr(" · Radius automatisch (Spawns + 30 m)", " · radius automatic (spawns + 30 m)") : ""));
            // Splits one 26-pixel row into two equal halves with a 4-pixel gap, so a 300-pixel row
            // gives two 148-pixel buttons.
            Rect cr = Line(26f);
            float chw = (cr.width - 4f) / 2f;
            if (ButtonAt(new Rect(cr.x, cr.y, chw, cr.height), Loc.Tr("Mitte hier", "Center here"), _button, IconId.Target,
                Loc.Tr("Mitte des Kreises dorthin, wohin die Kamera schaut.", "Center of the circle where the camera looks."), TextAnchor.MiddleCenter))
            {
                // Resolving the looked-at point and making the edit happen in the action passed to
                // Later, not during the button check.
                Later(() =>
                {
                    Vector3? hp = EditorMode.Instance != null ? EditorMode.Instance.ResolvePlayPoint() : null;
                    // If no point is resolved, or there is no EditorMode instance, a message is
                    // shown for 4 seconds and the center stays as it was.
                    if (hp == null) { EditorSession.Say(Loc.Tr("Kein Boden in Sicht – erst auf die Stelle schauen.", "No ground in sight – look at the spot first."), 4f, true); return; }
                    Vector3 p = hp.Value;
                    // Stores the center as three whole-metre coordinates, which satisfies the
                    // Length >= 3 check of the readout.
                    GmEdit(s => { s.RoyaleRules = s.RoyaleR; s.RoyaleRules.Center = new[] { Mathf.Round(p.x), Mathf.Round(p.y), Mathf.Round(p.z) }; });
                });
            }
            // Because of the short-circuit, the reset button is neither drawn nor clickable while
            // no own center is set.
            if (r.Center != null && ButtonAt(new Rect(cr.x + chw + 4f, cr.y, chw, cr.height), Loc.Tr("Mitte: Spawns", "Center: spawns"), _button, IconId.Undo,
                Loc.Tr("Eigene Mitte löschen – der Kreis liegt wieder über den Spawns.", "Clear the own center – the circle sits over the spawns again."), TextAnchor.MiddleCenter))
            {
                GmEdit(s => { s.RoyaleRules = s.RoyaleR; s.RoyaleRules.Center = null; });
            }
            float ph = Slider(Loc.Tr("Phasen", "Phases"), r.Phases, 1f, 8f, "");
            // Phases is an integer, so the rounded slider value is compared directly and no
            // tolerance is needed.
            if (Mathf.RoundToInt(ph) != r.Phases) { int v = Mathf.RoundToInt(ph); GmEdit(s => { s.RoyaleRules = s.RoyaleR; s.RoyaleRules.Phases = v; }); }
            float wait = Slider(Loc.Tr("Warten", "Wait"), r.Wait, 0f, 300f, "s");
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Je Phase: so lange steht der Kreis, bevor er schrumpft.", "Per phase: the circle stays this long before shrinking."));
            // Wait and shrink both snap to 5 s steps, so 47 is stored as 45.
            if (Mathf.Abs(wait - r.Wait) > 1f) { float v = Mathf.Round(wait / 5f) * 5f; GmEdit(s => { s.RoyaleRules = s.RoyaleR; s.RoyaleRules.Wait = v; }); }
            float shrink = Slider(Loc.Tr("Schrumpfen", "Shrink"), r.Shrink, 5f, 300f, "s");
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Je Phase: so lange schrumpft der Kreis auf die nächste Größe.", "Per phase: the circle takes this long to shrink to the next size."));
            if (Mathf.Abs(shrink - r.Shrink) > 1f) { float v = Mathf.Round(shrink / 5f) * 5f; GmEdit(s => { s.RoyaleRules = s.RoyaleR; s.RoyaleRules.Shrink = v; }); }
            // Damage is stored as a fraction per second but shown as a percentage, hence the
            // factor of 100. The upper bound reuses HpCapH.
            float dmg = Slider(Loc.Tr("Schaden draußen", "Damage outside"), r.Damage * 100f, .5f, HpCapH, "%/s");
            // Snaps to half-percent steps and converts back to a fraction: 1.3 doubles to 2.6,
            // rounds to 3, and 3/200 stores 0.015, which is 1.5 %/s. The .2 tolerance is in
            // percent.
            if (Mathf.Abs(dmg - r.Damage * 100f) > .2f) { float v = Mathf.Round(dmg * 2f) / 200f; GmEdit(s => { s.RoyaleRules = s.RoyaleR; s.RoyaleRules.Damage = v; }); }
        }

        /// <summary>Die Rollen-Leiste (Jäger und Gejagte / Infizierte / Sucher und Versteck / Fänger): Verhältnis, Vorsprung, was bei Berührung oder Ausfall passiert, und was die Angehörigen mitbringen. Der Rest der Ausrüstung steht ganz unten wie bei allen Modi.</summary>
        private void GmRoleRules(GameSpec g)
        {
            var r = g.RoleR;
            // The role name feeds the ratio tooltip, the head-start tooltip and the gear caption.
            // Any mode not listed, tag included, falls back to "it".
            string role = g.Mode == "hunt" || g.Mode == "vip" ? Loc.Tr("Jäger", "hunter")
                : g.Mode == "infection" ? Loc.Tr("Infizierter", "infected")
                : g.Mode == "hideseek" || g.Mode == "prophunt" ? Loc.Tr("Sucher", "seeker") : Loc.Tr("Fänger", "it");
            // Tag has a single role holder, so it gets a note instead of a ratio slider.
            if (g.Mode != "tag")
            {
                string ong = g.Mode == "hunt" || g.Mode == "vip" ? Loc.Tr("Jäger: 1 je", "Hunters: 1 per")
                    : g.Mode == "infection" ? Loc.Tr("Infizierte: 1 je", "Infected: 1 per")
                    : Loc.Tr("Sucher: 1 je", "Seekers: 1 per");
                { float v0 = Slider(ong, r.Ratio, 2f, 16f, "");
                  // The ratio is compared after rounding to a whole number, so no tolerance is
                  // needed; a change is stored through RoleRules.
                  Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Jeder so-vielte Spieler startet als " + role + " (mindestens einer, zufällig beim Abflug).", "Every n-th player starts as " + role + " (at least one, random at departure).")); int ratio = Mathf.RoundToInt(v0); if (ratio != r.Ratio) GmEdit(s => { s.RoleRules = s.RoleR; s.RoleRules.Ratio = ratio; }); }
            }
            else
            {
                Muted(Loc.Tr("Ein Fänger; er gibt es per Berührung weiter. Jede Sekunde ohne Fänger-Rolle = 1 Punkt.",
                    "One player is it and passes it on by touch. Every second not being it = 1 point."));
            }
            { float v0 = Slider(Loc.Tr("Vorsprung", "Head start"), r.Delay, 0f, 120f, "s");
              Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("So lange ab LOS sind die " + role + " eingefroren und sehen nichts.", "For this long after GO the " + role + " players are frozen and see nothing."));
              // Head start is stored in whole seconds with a half-second tolerance.
              if (Mathf.Abs(v0 - r.Delay) > 0.5f) { float v = Mathf.Round(v0); GmEdit(s => { s.RoleRules = s.RoleR; s.RoleRules.Delay = v; }); } }
            // The touch toggle is offered only for these four modes; hunt and vip do not get it.
            if (g.Mode == "infection" || g.Mode == "hideseek" || g.Mode == "prophunt" || g.Mode == "tag")
            {
                bool t0 = Toggle(Loc.Tr("Berührung zählt", "Touch counts"), r.Touch,
                    Loc.Tr("Aus: nur ein Ausfall (Waffen, Sturz) wechselt die Rolle.", "Off: only going down (weapons, falls) switches the role."));
                if (t0 != r.Touch) GmEdit(s => { s.RoleRules = s.RoleR; s.RoleRules.Touch = t0; });
            }
            if (g.Mode == "infection")
            {
                bool st = Toggle(Loc.Tr("Infizierte mit unbegrenzter Ausdauer", "Infected with unlimited stamina"), r.Stamina, null);
                if (st != r.Stamina) GmEdit(s => { s.RoleRules = s.RoleR; s.RoleRules.Stamina = st; });
            }
            if (g.Mode == "hunt")
            {
                // The escape count is shown for hunt only and is stored as a whole number from 0
                // to 8.
                float v0 = Slider(Loc.Tr("Entkommen nötig", "Escapes needed"), r.Escape, 0f, 8f, "");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("So viele Gejagte müssen die Rettungszone erreichen (0 = einer reicht).", "This many hunted must reach the extraction zone (0 = one is enough)."));
                int nv = Mathf.RoundToInt(v0);
                if (nv != r.Escape) GmEdit(s => { s.RoleRules = s.RoleR; s.RoleRules.Escape = nv; });
            }
            // The respawn delay belongs to the combat rules, so its edit puts Combat into
            // CombatRules instead of touching the role rules.
            var c = g.Combat;
            { float v0 = Slider(Loc.Tr("Respawn nach", "Respawn after"), c.RespawnDelay, 0f, 30f, "s");
              if (Mathf.Abs(v0 - c.RespawnDelay) > .25f) { float v = Mathf.Round(v0); GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.RespawnDelay = v; }); } }
            Muted(g.Mode == "hunt" ? Loc.Tr("Gejagte haben ein Leben, Jäger kommen wieder.",
                    "The hunted have one life, hunters respawn.")
                : g.Mode == "vip" ? Loc.Tr("Der VIP hat ein Leben und ist unbewaffnet; alle anderen kommen wieder.",
                    "The VIP has one life and is unarmed; everyone else respawns.")
                : g.Mode == "infection" ? Loc.Tr("Wer ausfällt, kommt als Infizierter wieder.",
                    "Whoever goes down comes back infected.")
                : g.Mode == "hideseek" || g.Mode == "prophunt" ? Loc.Tr("Wer gefunden wird oder ausfällt, kommt als Sucher wieder.",
                    "Whoever is found or goes down comes back as a seeker.")
                : Loc.Tr("Wer ausfällt, kommt wieder.", "Whoever goes down comes back."));
            // Falling back to an empty list lets the count check and the loop run when no loadout
            // is stored. The fallback list is never written to the spec.
            var kit = r.Loadout ?? new List<string>();
            InCaption(Loc.Tr("Ausrüstung (" + role + ")", "Gear (" + role + ")"), null);
            if (kit.Count == 0) Muted(Loc.Tr("Keine.", "None."));
            for (int k = 0; k < kit.Count; k++)
            {
                Rect lr = Line(26f);
                Lbl(new Rect(lr.x, lr.y, lr.width - 30f, lr.height), kit[k], _label);
                // Copies the loop index so the remove action uses this row's position and not the
                // loop variable.
                int idx = k;
                // The removal rechecks that the loadout exists and that the index is still in
                // range, because it acts on the spec handed to GmEdit rather than on kit.
                if (ButtonAt(new Rect(lr.xMax - 26f, lr.y + 2f, 26f, lr.height - 4f), "", _ghost, IconId.Trash, Loc.Tr("Entfernen", "Remove"), TextAnchor.MiddleCenter))
                    GmEdit(s => { s.RoleRules = s.RoleR; if (s.RoleRules.Loadout != null && idx < s.RoleRules.Loadout.Count) s.RoleRules.Loadout.RemoveAt(idx); });
            }
            // Hides the add row once the role gear has 8 entries, which caps the list from this
            // panel.
            if (kit.Count < 8)
            {
                // The typed text is kept in _gmRoleItemText between GUI passes, so it survives
                // until it is added.
                string t0 = TextRow(Loc.Tr("Item dazu", "Add item"), _gmRoleItemText, "gm_roleitem"); if (t0 != _gmRoleItemText) _gmRoleItemText = t0;
                // Enter counts as an add only on the key-down event and only while the focused
                // control is named forge_gm_roleitem.
                bool enterRi = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter) && GuiFocus.Name() == "forge_gm_roleitem";
                bool addRi = Button(Loc.Tr("Hinzufügen", "Add"), false, IconId.Plus);
                // Empty or whitespace-only input adds nothing, whether from the button or from
                // Enter.
                if ((addRi || enterRi) && _gmRoleItemText.Trim().Length > 0)
                {
                    // Trims the name and clears the field before the edit, so the next pass shows
                    // an empty box.
                    string name = _gmRoleItemText.Trim(); _gmRoleItemText = "";
                    // Marking the Enter event as used stops later code in the same pass from
                    // handling it again. The button path has no key event to mark.
                    if (enterRi) Event.current.Use();
                    // Creates the loadout list on the first add when none is stored yet.
                    GmEdit(s => { s.RoleRules = s.RoleR; (s.RoleRules.Loadout ?? (s.RoleRules.Loadout = new List<string>())).Add(name); });
                    // GmEnsureItem then runs through Later with the same trimmed name.
                    Later(() => GmEnsureItem(name));
                }
            }
            // Prop hunt also gets the disguise rules for the current map.
            if (g.Mode == "prophunt") GmDisguiseRules(EditorSession.Map, g);
            // The shared gear section; in vip mode its caption says this gear is not given to the
            // VIP.
            GmLoadout(g, g.Mode == "vip" ? Loc.Tr("Ausrüstung (Leibwächter, nicht der VIP)", "Gear (bodyguards, not the VIP)") : Loc.Tr("Ausrüstung (alle anderen)", "Gear (everyone else)"));
            GmMutators(g);
        }

        /// <summary>Die Zonen-Leiste (Eroberung / Domination): Eroberungszeit, Punkte je gehaltener Zone oder Zeitbonus je Eroberung, Respawn, Spawnschutz, Ausrüstung.</summary>
        private void GmZoneRules(GameSpec g)
        {
            var z = g.ZoneR;
            // Only the engine "domination" counts here; any other engine gets the attack/defend
            // branch with bonus time.
            bool dom = g.Engine == "domination";
            float cap = Slider(Loc.Tr("Eroberung", "Capture"), z.CaptureTime, 3f, 60f, "s");
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Sekunden allein in der Zone, um sie einzunehmen (eine fremde Zone erst neutralisieren). Mehr Leute = bis doppelt so schnell.",
                "Seconds alone in the zone to take it (an enemy zone is neutralized first). More people = up to twice as fast."));
            // Capture time is stored in whole seconds with a half-second tolerance.
            if (Mathf.Abs(cap - z.CaptureTime) > 0.5f) { float v = Mathf.Round(cap); GmEdit(s => { s.ZoneRules = s.ZoneR; s.ZoneRules.CaptureTime = v; }); }
            if (dom)
            {
                float every = Slider(Loc.Tr("Punkt alle", "Point every"), z.PointsEvery, 1f, 30f, "s");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Jede gehaltene Zone gibt ihrem Team alle so viele Sekunden einen Punkt.", "Every held zone gives its team a point this often."));
                if (Mathf.Abs(every - z.PointsEvery) > 0.25f) { float v = Mathf.Round(every); GmEdit(s => { s.ZoneRules = s.ZoneR; s.ZoneRules.PointsEvery = v; }); }
                // The score goal and the points per takedown are combat rules, so they are edited
                // through CombatRules.
                var cb = g.Combat;
                float goal = Slider(Loc.Tr("Punkteziel", "Score goal"), cb.ScoreLimit, 0f, 500f, "");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("0 = nur das Zeitlimit entscheidet.", "0 = only the time limit decides."));
                // The score goal snaps to tens, so 247 becomes 250. The snapped integer is
                // compared directly, so no tolerance is needed.
                int nl = Mathf.RoundToInt(goal / 10f) * 10;
                if (nl != cb.ScoreLimit) GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.ScoreLimit = nl; });
                float kp = Slider(Loc.Tr("Je Abschuss", "Per takedown"), cb.KillPoints, 0f, 5f, "");
                if (Mathf.RoundToInt(kp) != cb.KillPoints) { int v = Mathf.RoundToInt(kp); GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.KillPoints = v; }); }
            }
            else
            {
                // Bonus time is stored in seconds but shown in minutes.
                float bonus = Slider(Loc.Tr("Zeit je Zone", "Time per zone"), z.BonusTime / 60f, 0f, 10f, "min");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("So viel Zeit kommt nach jeder Eroberung zum Zeitlimit dazu. Das Zeitlimit (Runde) gilt bis Zone A.",
                    "This much time is added to the limit after each capture. The time limit (round) applies until zone A."));
                // Snaps to half minutes: 2.7 min doubles to 5.4, rounds to 5, and 5 times 30
                // stores 150 s. The 5 s tolerance is measured in seconds.
                if (Mathf.Abs(bonus * 60f - z.BonusTime) > 5f) { float v = Mathf.Round(bonus * 2f) * 30f; GmEdit(s => { s.ZoneRules = s.ZoneR; s.ZoneRules.BonusTime = v; }); }
                Muted(Loc.Tr("Team 1 greift an, Team 2 verteidigt. Läuft die Zeit ab, gewinnen die Verteidiger.",
                    "Team 1 attacks, team 2 defends. When time runs out, the defenders win."));
            }
            var c = g.Combat;
            float resp = Slider(Loc.Tr("Respawn nach", "Respawn after"), c.RespawnDelay, 0f, 30f, "s");
            // Respawn delay is stored in whole seconds; a change smaller than a quarter second is
            // ignored.
            if (Mathf.Abs(resp - c.RespawnDelay) > .25f) { float v = Mathf.Round(resp); GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.RespawnDelay = v; }); }
            float prot = Slider(Loc.Tr("Spawnschutz", "Spawn protection"), c.Protect, 0f, 10f, "s");
            // Spawn protection follows the same whole-second snapping and quarter-second tolerance
            // as the respawn delay.
            if (Mathf.Abs(prot - c.Protect) > .25f) { float v = Mathf.Round(prot); GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.Protect = v; }); }
            // The gear section gets a null caption here, unlike the role panel.
            GmLoadout(g, null);
            GmMutators(g);
        }

        /// <summary>Die Rennen-Leiste (Race): Sieg (First/Qualify/All), Rundenende, Sturz → Checkpoint/Eliminate, Starttor.</summary>
        private void GmRaceRules(GameSpec g)
        {
            var r = g.RaceR;
            // Any value other than qualify or all is labelled and explained as the first-to-finish
            // rule.
            WoChoiceRow(Loc.Tr("Sieg", "Victory"), GmRaceWins,
                w => w == "qualify" ? Loc.Tr("Top-Plätze", "Top places")
                    : w == "all" ? Loc.Tr("Alle laufen", "Everyone runs") : Loc.Tr("Erster", "First"),
                w => w == r.Win,
                w => { if (w != r.Win) GmEdit(s => { s.RaceRules = s.RaceR; s.RaceRules.Win = w; }); },
                w => w == "qualify" ? Loc.Tr("Die ersten N kommen weiter; sobald sie im Ziel sind, endet die Runde.", "The first N qualify; once they finish, the round ends.")
                    : w == "all" ? Loc.Tr("Ende, wenn alle im Ziel oder raus sind. Teams: Platzpunkte (10, 8, 6 …).", "Ends when everyone finished or is out. Teams: place points (10, 8, 6 …).")
                    : Loc.Tr("Wer zuerst im Ziel ist, gewinnt – sofort Rundenende.", "Whoever finishes first wins – the round ends at once."));
            // The number of qualifying places is shown only for the qualify rule; per the tooltip,
            // 0 means half the players.
            if (r.Win == "qualify")
            {
                float q = Slider(Loc.Tr("Plätze weiter", "Qualifying places"), r.Qualify, 0f, 16f, "");
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("0 = die Hälfte der Spieler.", "0 = half the players."));
                // The count is compared as a rounded whole number, so no tolerance is needed.
                int nq = Mathf.RoundToInt(q);
                if (nq != r.Qualify) GmEdit(s => { s.RaceRules = s.RaceR; s.RaceRules.Qualify = nq; });
            }
            // Any value other than eliminate is labelled and explained as a return to the last
            // checkpoint.
            WoChoiceRow(Loc.Tr("Sturz", "Fall"), GmRaceFalls,
                f => f == "eliminate" ? Loc.Tr("Raus", "Out") : Loc.Tr("Zum Checkpoint", "To checkpoint"),
                f => f == r.OnFall,
                f => { if (f != r.OnFall) GmEdit(s => { s.RaceRules = s.RaceR; s.RaceRules.OnFall = f; }); },
                f => f == "eliminate"
                    ? Loc.Tr("Wer in eine Rücksetzzone fällt oder ausfällt, scheidet aus (Ausscheidungsrennen).", "Falling into a reset zone or going down eliminates you (elimination race).")
                    : Loc.Tr("Zurück zum letzten Checkpoint, wie bei Fall Guys.", "Back to the last checkpoint, like Fall Guys."));
            // A note only; no race setting is edited here.
            Muted(Loc.Tr("Alle starten gemeinsam bei „LOS!“; Starttore mit Uhr „Parcours“ fallen genau dann.",
                "Everyone starts together at “GO!”; start gates on the “course” clock drop right then."));
        }
    }
}
