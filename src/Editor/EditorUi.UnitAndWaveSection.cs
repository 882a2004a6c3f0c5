/*
 * Draws two right-panel inspectors: one for a selected group (unit) of terrain and prop parts, and
 * one for the map's enemy waves. DrawUnit shows the header, naming, turning and ungrouping, then
 * hands off to DrawUnitRoll for chance and variant settings and to DrawMotion. ReportRoll
 * summarises a preview roll. Structural changes such as rolling, grouping, selecting or placing
 * zones are queued through Later instead of running inline. DrawWaves creates the NPC and wave
 * specs lazily, then draws zones, enemy types, flow settings and either the automatic or the
 * custom wave list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using LorviNex.Airport;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Npc;

namespace LorviNex.Editor
{
internal sealed partial class EditorUi : MonoBehaviour
{
    // --- right panel, per kind ------------------------------------------------

    /// <summary>A group (unit) is selected – author view. Moving it is mode 2 of the
    /// gizmo; geometry is edited on a single selected part.</summary>
    private void DrawUnit(LorviNex.Format.PeakMap map, string unit)
    {
        var members = EditorSession.MembersOf(unit);
        var spec = ForgeUnits.SpecOf(map, unit);
        // Every member that is not terrain is counted as an object, so props is simply the
        // remainder of the member count.
        int terrain = members.Count(m => m.Kind == ForgeTag.Kind.Terrain);
        int props = members.Count - terrain;
        // The label picks one of three forms. For example, 3 terrain pieces and 0 props gives "3
        // terrain pieces", and 2 and 1 give "2 terrain pieces, 1 objects".
        string detail = props == 0 ? Loc.Tr(terrain + " Geländestücke", terrain + " terrain pieces")
                      : terrain == 0 ? Loc.Tr(props + " Objekte", props + " objects")
                      : Loc.Tr(terrain + " Geländestücke, " + props + " Objekte", terrain + " terrain pieces, " + props + " objects");
        InspectorHeader(Loc.Tr("Verbund", "Group"), unit, detail, IconId.Layers);
        Actions();
        // Uses the unit spec's planet if there is one, otherwise the first member whose planet is
        // not null; if neither exists, null is passed on.
        var plan = spec?.Planet ?? members.Select(m => EditorSession.PlanetOf(m)).FirstOrDefault(p => p != null);
        InPlanet(plan, unit);
        Spacer(4f);

        Vector3? pivot = ForgeUnits.PivotOf(map, unit);
        // The pivot is formatted as x / y / z with at most one decimal, or a dash when PivotOf has
        // no value. The same string is the section's detail text and the Pivot row.
        string pv = pivot.HasValue ? UiNum(pivot.Value.x,"0.#") + " / " + UiNum(pivot.Value.y,"0.#") + " / " + UiNum(pivot.Value.z,"0.#") : "–";
        if (BeginSection("unit.place", Loc.Tr("Verbund", "Group"), pv, true, IconId.Move))
        {
            string renamed = TextRow(Loc.Tr("Name", "Name"), unit, "unit_name");
            // A rename is attempted only when the text changed and is not blank. If RenameUnit
            // returns false, the warning treats the name as already in use and the unit keeps its
            // old name.
            if (renamed != unit && !string.IsNullOrWhiteSpace(renamed))
            {
                if (EditorSession.RenameUnit(unit, renamed)) Change(false, false, false);
                else EditorSession.Say(Loc.Tr("„" + renamed.Trim() + "“ ist schon vergeben.", "“" + renamed.Trim() + "” is already taken."), 3f, warn: true);
            }
            Heading(Loc.Tr("Drehen", "Turn"), Loc.Tr("um die Hochachse", "around the vertical axis"));
            // Turn buttons for -90, -15, +15 and +90 degrees. Positive values get an explicit plus
            // sign (15 becomes "+15°"), and negative ones already carry their minus sign. The
            // selected predicate always returns false, so no button is shown as active.
            Grid(new[] { -90f, -15f, 15f, 90f }, 4, x => (x > 0 ? "+" : "") + x.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "°",
                _ => false, Turn, true);
            KeyValue(Loc.Tr("Drehpunkt", "Pivot"), pv);
            Hint(Loc.Tr("Mitte aller Teile – um ihn dreht sich der Verbund, auch in der Bewegung unten.", "Centre of all parts – the group turns around it, in the motion below as well."));
            Spacer(4f);
            // Ungrouping is deferred through Later, like the other selection changes in this file.
            if (Button(Loc.Tr("Verbund auflösen", "Ungroup"), Btn.Normal, IconId.Close,
                Loc.Tr("Die Teile bleiben, wo sie sind, und sind danach wieder einzeln wählbar.", "The parts stay where they are and can be picked one by one again."), height: 28f)) Later(() => EditorSession.UngroupSelection());
            Hint(Loc.Tr("Ein Klick in der Welt wählt den ganzen Verbund, Alt+Klick ein Einzelteil (etwa eine Wand zum Modellieren). Verschieben (2), Kopieren (Strg+D) und Löschen (Entf) wirken auf alle Teile.", "A click in the world selects the whole group, Alt+click a single part (e.g. one wall to sculpt). Move (2), copy (Ctrl+D) and delete (Del) act on all parts."));
            EndSection();
        }
        DrawUnitRoll(map, unit, spec, () => spec);
        DrawHoneycombUnit(map, unit);

        // Reads the motion from spec, which is null when the unit has no spec. Writes go through
        // ForgeUnits.MotionFor, and the widget key is made unique per unit.
        DrawMotion(spec?.Motion, v => ForgeUnits.MotionFor(map, unit).Motion = v, "unit_" + unit);
        // Warns only when at least one member has its own motion and the whole group moves as
        // well.
        if (members.Any(s => MotionOfMember(map, s) != null) && ForgeUnits.Moves(map, unit))
            Hint(Loc.Tr("Einzelne Teile haben eine eigene Bewegung – sie ruht, solange sich der ganze Verbund bewegt.", "Some parts have their own motion – it rests while the whole group moves."));
    }

    /// <summary>Chance, variant group, weight and the preview roll of a group.</summary>
    private void DrawUnitRoll(LorviNex.Format.PeakMap map, string unit, UnitSpec spec, Func<UnitSpec> ensure)
    {
        // Without a spec the unit counts as always present, with no variant group.
        float chance = spec != null ? spec.Chance : 1f;
        string variant = spec != null ? spec.Variant?.Trim() : null;
        // A unit counts as part of a variant group only when its trimmed variant name is
        // non-empty. A whitespace-only name therefore counts as no variant.
        bool rolled = !string.IsNullOrEmpty(variant);
        var groups = ForgeVariants.Groups(map);
        // The detail shows the variant name, or the chance as a whole percent when it is below
        // 0.999 (0.5 gives "50 %"), or "always there".
        string detail = rolled ? Loc.Tr("Variante „" + variant + "“", "variant “" + variant + "”")
                      : chance < 0.999f ? UiNum(chance * 100f, "0") + " %" : Loc.Tr("immer da", "always there");
        // When the section is collapsed, nothing else is drawn.
        if (!BeginSection("unit.roll", Loc.Tr("Zufall je Runde", "Random per round"), detail, ForgeVariants.IsRolled(spec), IconId.Refresh)) return;

        if (!rolled)
        {
            // The chance slider is shown only for units outside a variant group, because a variant
            // member's presence comes from its group roll.
            float pct = Slider(Loc.Tr("Wahrscheinlichkeit", "Chance"), chance * 100f, 0f, 100f, "%");
            // The value is written only after the slider moves more than half a percent, and it is
            // then rounded to a whole percent. For example, 37.6 is stored as 0.38.
            if (Mathf.Abs(pct - chance * 100f) > 0.5f)
            {
                float v = Mathf.Round(pct) / 100f;
                Ink(s => s.Chance = v);
            }
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Wie oft der Verbund in einem Spiel dasteht. 100 % = immer, 50 % = jede zweite Runde im Schnitt.", "How often the group is there in a game. 100 % = always, 50 % = every other round on average."));
        }

        string typed = TextRow(Loc.Tr("Variantengruppe", "Variant group"), variant ?? "", "unit_variant_" + unit);
        // The typed name is compared after trimming. Clearing the field stores null, which takes
        // the unit out of its variant group.
        if ((typed ?? "").Trim() != (variant ?? ""))
        {
            string v = (typed ?? "").Trim();
            Ink(s => s.Variant = v.Length > 0 ? v : null);
        }
        // Offers every existing variant group except the current one as a one-click choice. Each
        // button shows the member count, e.g. "3 ×".
        var names = groups.Keys.Where(k => k != variant);
        var list = names.ToList();
        if (list.Count > 0)
            Grid(list, 3, k => k, _ => false, k => Ink(s => s.Variant = k), true,
                k => UiNum(groups[k].Count, "0") + " ×");

        if (rolled)
        {
            float w = Slider(Loc.Tr("Gewicht", "Weight"), spec.Weight, 0.1f, 5f, "×");
            // Weight changes smaller than 0.05 are ignored; larger ones are rounded to one
            // decimal, so 1.26 is stored as 1.3.
            if (Mathf.Abs(w - spec.Weight) > 0.05f)
            {
                float v = Mathf.Round(w * 10f) / 10f;
                Ink(s => s.Weight = v);
            }
            // If the group name is not found in groups, count falls back to 1 and the member list
            // falls back to just this unit.
            int count = groups.TryGetValue(variant, out var grp) ? grp.Count : 1;
            KeyValue(Loc.Tr("In der Gruppe", "In the group"), string.Join(", ", grp ?? new List<string> { unit }));
            if (count < 2) Callout(Loc.Tr("Allein in der Gruppe – er steht immer da. Weitere Verbünde mit demselben Gruppennamen anlegen (Strg+D kopiert ihn samt Gruppe).", "Alone in the group – it is always there. Give more groups the same group name (Ctrl+D copies it including the group)."), CalloutKind.Info);
            if (Button(Loc.Tr("Aus der Gruppe nehmen", "Leave the group"), Btn.Normal, IconId.Close, null, height: 28f))
                Ink(s => s.Variant = null);
        }
        Hint(Loc.Tr("Gewürfelt wird beim Abflug, für alle Spieler gleich und jede Runde neu. Aus einer Variantengruppe steht immer genau ein Verbund da (Gewicht 2 = doppelt so oft). Streuflächen sehen Würfel-Verbünde nicht. Editor und Testlauf zeigen alles – außer mit „Würfeln“.", "Rolled at take-off, the same for all players and anew every round. Exactly one group of a variant group is there (weight 2 = twice as often). Scatter areas do not see rolled groups. The editor and test run show everything – unless you press “Roll”."));
        Spacer(2f);
        // A preview roll is active while PreviewRoll holds a value, and the button label switches
        // to "Roll again".
        bool rolling = ForgeVariants.PreviewRoll.HasValue;
        if (Button(rolling ? Loc.Tr("Neu würfeln", "Roll again") : Loc.Tr("Würfeln (Vorschau)", "Roll (preview)"), Btn.Normal,
            IconId.Refresh, Loc.Tr("Zeigt einen zufälligen Wurf wie im Spiel – fehlende Verbünde werden ausgeblendet.", "Shows a random roll like in the game – missing groups are hidden."), height: 28f))
            Later(() => { ForgeVariants.PreviewRoll = ForgeVariants.Roll(map); EditorSession.SyncUnits(); ReportRoll(map); });
        // Clearing PreviewRoll brings back the editor view where every variant is visible.
        if (rolling && Button(Loc.Tr("Alle Varianten zeigen", "Show all variants"), Btn.Normal, IconId.Eye, null, height: 28f))
            Later(() => { ForgeVariants.PreviewRoll = null; EditorSession.SyncUnits(); });
        EndSection();
    }

    private void ReportRoll(LorviNex.Format.PeakMap map)
    {
        // Before the first roll the preview shows everything; afterwards say what's hidden.
        if (!ForgeVariants.PreviewRoll.HasValue) return;
        // Hidden lists the rolled groups that are missing in the current preview, and count is the
        // total of rolled groups. For example, 5 rolled groups with 2 hidden gives "3 of 5 there –
        // missing: …".
        var hidden = ForgeVariants.Hidden(map, ForgeVariants.PreviewRoll.Value);
        int count = ForgeVariants.Count(map);
        EditorSession.Say(hidden.Count == 0
            ? Loc.Tr("Vorschau: alle " + count + " Würfel-Verbünde da.", "Preview: all " + count + " rolled groups there.")
            : Loc.Tr("Vorschau: " + (count - hidden.Count) + " von " + count + " da – fehlen: " + string.Join(", ", hidden),
                "Preview: " + (count - hidden.Count) + " of " + count + " there – missing: " + string.Join(", ", hidden)), 5f, warn: true);
    }

    /// <summary>A part's own motion, or null.</summary>
    private static MotionSpec MotionOfMember(LorviNex.Format.PeakMap map, Sel s)
    {
        // The index is checked against the list size, so a stale selection returns null instead of
        // throwing. Kinds other than terrain and prop also give null.
        if (s.Kind == ForgeTag.Kind.Terrain && s.Index < map.Terrain.Count) return map.Terrain[s.Index].Motion;
        if (s.Kind == ForgeTag.Kind.Prop && s.Index < map.Props.Count) return map.Props[s.Index].Motion;
        return null;
    }

    /// <summary>Below a multi-pick: the offer to name the whole selection a group.</summary>
    private void DrawGroupOffer()
    {
        // Only terrain and props count toward the two-part minimum, so hazards, areas and markers
        // alone never offer grouping.
        if (EditorSession.Selection.Count(s => s.Kind == ForgeTag.Kind.Terrain || s.Kind == ForgeTag.Kind.Prop) < 2) return;
        // When GroupSelection returns null, nothing is reported. Otherwise n is read from the
        // selection after grouping has run.
        if (Button(Loc.Tr("Zu einem Verbund zusammenfassen", "Combine into one group"), Btn.Normal, IconId.Layers,
            Loc.Tr("Danach wählt ein Klick alle Teile, sie bewegen sich als ein Stück. Gefahren, Flächen und Marker bleiben draußen.", "Afterwards one click selects all parts and they move as one piece. Hazards, areas and markers stay out."), height: 28f))
            Later(() => { var name = EditorSession.GroupSelection(); if (name == null) return; int n = EditorSession.Selection.Count; EditorSession.Say(Loc.Tr("Verbund „" + name + "“ aus " + n + " Teilen – ein Klick wählt ihn ganz.", "Group “" + name + "” of " + n + " parts – one click selects all of it."), 4f, warn: true); });
    }

    private void DrawUnitPartHint(string unit)
    {
        Callout(Loc.Tr("Teil des Verbunds „" + unit + "“. Ein Klick ohne Alt wählt den ganzen Verbund.", "Part of the group “" + unit + "”. A click without Alt selects the whole group."), CalloutKind.Info);
        if (Button(Loc.Tr("Ganzen Verbund wählen", "Select the whole group"), Btn.Normal, IconId.Layers, null, height: 28f))
            Later(() =>
            {
                // Replaces the current selection with all members of the unit, again deferred
                // through Later.
                var members = EditorSession.MembersOf(unit);
                EditorSession.ClearSelection();
                EditorSession.Selection.AddRange(members);
            });
        Spacer(6f);
    }

    // ----------------------------------------------------------------- waves

    /// <summary>The enemy waves and their spawn zones in the map editor.</summary>
    private void DrawWaves(LorviNex.Format.PeakMap map)
    {
        // A missing NPC spec or wave spec counts as waves off.
        var waves = map.Npcs?.Waves;
        bool on = waves != null && waves.Enabled;
        // The detail text is built only when IsRepaint is true and is null otherwise. A custom
        // list of 4 gives "4 waves".
        string detail = !IsRepaint ? null
            : !on ? Loc.Tr("aus", "off")
            : waves.Endless ? Loc.Tr("endlos", "endless") : Loc.Tr(WvCount(waves) + " Wellen", WvCount(waves) + " waves");
        if (!BeginSection("mp.waves", Loc.Tr("Wellen", "Waves"), detail, on, IconId.Person)) return;
        Hint(Loc.Tr("Gegner kommen in Wellen. Ist eine besiegt, gibt es eine Pause mit Heilung – wer gestorben ist, kommt zurück. Nach der letzten Welle gewinnen alle; sterben alle, ist die Runde verloren (solo: raus).", "Enemies come in waves. Once one is cleared there's a break with healing – whoever died comes back. After the last wave everyone wins; if everyone dies the round is lost (solo: out)."));

        bool wasOn = Toggle(Loc.Tr("Wellen an", "Waves on"), on);
        // Turning waves on or off creates the missing NpcsSpec and WavesSpec, sets Enabled, and
        // ends the section at once. The settings below are drawn on the next pass.
        if (wasOn != on)
        {
            Later(() =>
            {
                map.Npcs = map.Npcs ?? new LorviNex.Format.NpcsSpec();
                map.Npcs.Waves = map.Npcs.Waves ?? new LorviNex.Format.WavesSpec();
                map.Npcs.Waves.Enabled = wasOn;
                Change();
            });
            EndSection();
            return;
        }
        if (!on) { EndSection(); return; }

        // map.Npcs is not null here, because on can only be true when Npcs and Waves both exist.
        var types = map.Npcs.Types;
        // Zone numbers of the "wavespawn" capture zones. They are shared by the zone caption and
        // the custom wave list.
        var zones = GmCaptureNumbers(map, "wavespawn");
        WvZones(map, zones);
        WvTypes(types);
        InCaption(Loc.Tr("Ablauf", "Flow"));
        bool auto = Toggle(Loc.Tr("Startet von selbst (sonst erst durch die Aktion „waves“)", "Starts by itself (otherwise only via the “waves” action)"), waves.AutoStart,
            Loc.Tr("An: Im Modus Zombie-Überleben kommt Welle 1 nach „Start nach“ ab LOS. Aus: erst wenn ein Gespräch, eine Interaktion (E) oder ein Zonen-Auslöser die Aktion „waves“ ausführt. In anderen Modi starten Wellen nie von selbst; ein Sieg setzt dort den Merker „waves_won“.", "On: in Zombie survival wave 1 comes “Start after” seconds after GO. Off: only when a dialog, an interaction (E) or a zone trigger runs the “waves” action. In other modes waves never start by themselves; a victory sets the flag “waves_won” there."));
        // Toggles write straight to the wave spec and call Change only when the value differs.
        if (auto != waves.AutoStart) { waves.AutoStart = auto; Change(); }
        bool endless = Toggle(Loc.Tr("Endlos (kein Sieg, es geht immer weiter)", "Endless (no victory, it keeps going)"), waves.Endless);
        if (endless != waves.Endless) { waves.Endless = endless; Change(); }
        // Start delay and break are rounded to whole seconds within a range of 3 to 120.
        NpcSlider(Loc.Tr("Start nach", "Start after"), waves.StartDelay, 3f, 120f, "s", v => waves.StartDelay = Mathf.Round(v));
        NpcSlider(Loc.Tr("Pause", "Break"), waves.Pause, 3f, 120f, "s", v => waves.Pause = Mathf.Round(v));
        // Healing is edited as a percent and stored as a fraction, so 75 is stored as 0.75. The
        // per-player bonus works the same way up to 150 %, i.e. 1.5.
        NpcSlider(Loc.Tr("Heilung (Pause)", "Healing (break)"), waves.Heal * 100f, 0f, 100f, "%", v => waves.Heal = Mathf.Round(v) / 100f);
        bool revive = Toggle(Loc.Tr("Tote kommen in der Pause zurück (sonst Geist bis zum Ende)", "The dead come back in the break (otherwise ghost until the end)"), waves.Revive);
        if (revive != waves.Revive) { waves.Revive = revive; Change(); }
        NpcSlider(Loc.Tr("Mehr je Mitspieler", "More per extra player"), waves.PerPlayer * 100f, 0f, 150f, "%", v => waves.PerPlayer = Mathf.Round(v) / 100f);
        // The enemy gap is stored as given, without rounding.
        NpcSlider(Loc.Tr("Abstand Gegner", "Enemy gap"), waves.Interval, 0.1f, 5f, "s", v => waves.Interval = v);

        // A non-empty List means custom waves; a null or empty list falls back to automatic waves.
        bool custom = waves.List != null && waves.List.Count > 0;
        InCaption(Loc.Tr("Wellen", "Waves"));
        // Picking the mode that is already active does nothing. Switching to custom seeds the list
        // from WvFromAuto, and switching back to automatic drops the list entirely.
        Grid(new[] { false, true }, 2, x => x ? Loc.Tr("Eigene Wellen", "Custom waves") : Loc.Tr("Automatisch", "Automatic"),
            x => x == custom, x => { if (x == custom) return; Later(() => { if (x) waves.List = WvFromAuto(waves, types); else waves.List = null; Change(); }); }, false);
        if (!custom) WvAuto(waves, types);
        else WvList(waves, types, zones);
        EndSection();
    }

    private void WvZones(LorviNex.Format.PeakMap map, List<int> zones)
    {
        InCaption(Loc.Tr("Spawnzonen (" + zones.Count + ")", "Spawn zones (" + zones.Count + ")"));
        if (zones.Count > 0)
            Muted(Loc.Tr("Zonen " + string.Join(", ", zones.Select(GmLetter)) + " – Gegner erscheinen zufällig darin. Bei eigenen Wellen lässt sich jede Gruppe einer Zone zuordnen.", "Zones " + string.Join(", ", zones.Select(GmLetter)) + " – enemies appear at random inside. With custom waves each group can be assigned to a zone."));
        else
        {
            // Counts NPC spawn props marked wave-only. A prop with no Npc data does not count.
            int stray = map.Props.Count(p => NpcCatalog.Is(p.Prefab) && p.Npc?.Wave == true);
            string muted = stray > 0 ? Loc.Tr("Noch keine Spawnzone – bis dahin an " + stray + " Spawnpunkt(en) „nur für Wellen“.", "No spawn zone yet – until then at " + stray + " spawn point(s) “waves only”.")
                                     : Loc.Tr("Noch keine Spawnzone – ohne erscheinen die Gegner an NPC-Spawnpunkten, sonst im Ring 20–30 m um die Spieler.", "No spawn zone yet – without one the enemies appear at NPC spawn points, otherwise in a ring 20–30 m around the players.");
            Muted(muted);
        }
        if (Button(Loc.Tr("Spawnzone aufziehen", "Draw spawn zone"), Btn.Normal, IconId.Plus,
            Loc.Tr("Wie eine Fläche: Rechteck ziehen, Tab = rund/frei, nur Klicken = 16 × 16 m. Jede neue Zone bekommt den nächsten Buchstaben.", "Like an area: drag a rectangle, Tab = round/free, just click = 16 × 16 m. Each new zone gets the next letter."), height: 28f))
            Later(() => GmPlaceZone("wavespawn"));
    }

    private void WvTypes(List<NpcTypeSpec> types)
    {
        // Every type whose Faction is not exactly "friendly" is listed as an enemy, including
        // types with no faction set.
        var enemies = types.Where(t => t.Faction != "friendly").ToList();
        InCaption(Loc.Tr("Gegner-Typen (" + enemies.Count + ")", "Enemy types (" + enemies.Count + ")"));
        if (enemies.Count > 0)
        {
            var map = EditorSession.Map;
            foreach (var t in enemies)
            {
                string id = t.Id;
                // Spawn points are props whose NPC id matches the type id, compared without regard
                // to case.
                int spots = map.Props.Count(p => string.Equals(NpcCatalog.IdOf(p.Prefab), id, StringComparison.OrdinalIgnoreCase));
                string name = spots > 0 ? Loc.Tr(id + " · " + spots + " Spawnpunkt(e)", id + " · " + spots + " spawn point(s)") : id;
                // Only one type can be expanded at a time. Clicking the open row collapses it, and
                // clicking another row switches to that type.
                bool open = string.Equals(_wvOpenType, id, StringComparison.OrdinalIgnoreCase);
                var row = Line(26f);
                // The row is 30 pixels narrower than the line, leaving space for the 26-pixel
                // remove button at its right edge.
                if (ListRow(new Rect(row.x, row.y, row.width - 30f, row.height), string.IsNullOrEmpty(t.Name) ? id : t.Name, name, open, open ? IconId.Rename : IconId.Person,
                    null, Loc.Tr("Klicken: Werte bearbeiten, im Workshop teilen", "Click: edit values, share in workshop")))
                    Later(() => _wvOpenType = open ? null : id);
                if (ButtonAt(new Rect(row.xMax - 26f, row.y + 1f, 26f, row.height - 2f), "", _ghost, IconId.Close,
                    Loc.Tr("Typ aus der Karte entfernen – samt seinen Spawnpunkten und Einträgen in den Wellen (Strg+Z holt ihn zurück)", "Remove the type from the map – with its spawn points and wave entries (Ctrl+Z brings it back)")))
                    Later(() => NpcRemoveType(id));
                // The expanded type's editor is drawn inline, directly under its row.
                if (open) { NpcTypeSections(t, map, spots); Spacer(6f); }
            }
        }
        else Callout(Loc.Tr("Noch kein Gegner-Typ – aus dem Workshop holen oder den Pilz-Zombie anlegen.", "No enemy type yet – get one from the workshop or add the mushroom zombie."), CalloutKind.Warn);
        var row2 = Line(28f);
        // The zombie button has a fixed width of 118 on the right. The workshop button fills the
        // rest, minus a 4-pixel gap.
        float half = 118f;
        if (ButtonAt(new Rect(row2.x, row2.y, row2.width - half - 4f, row2.height), Loc.Tr("Aus dem Workshop …", "From the workshop …"), _primary, IconId.Cloud,
            Loc.Tr("Workshop › NPCS: eigene, geladene und online geteilte NPCs (online-Einträge erst herunterladen). „Für Wellen übernehmen“ holt den Typ samt Modell und Beute in die Karte – ohne Spawnpunkt.", "Workshop › NPCS: your own, downloaded and shared online NPCs (download online entries first). “Add to waves” brings the type with model and loot into the map – no spawn point.")))
            Later(() => { NpcForWaves = true; WorkshopPanel.Instance?.OpenNpcLibrary(); NpcForWaves = true; });
        if (ButtonAt(new Rect(row2.xMax - half, row2.y, half, row2.height), Loc.Tr("Pilz-Zombie", "Zombie"), _button, IconId.Person,
            Loc.Tr("Neuer Typ mit dem Pilz-Zombie des Spiels (Scout-Körper, klettert, springt an) – ohne eigenes Modell.", "New type with the game's mushroom zombie (scout body, climbs, lunges) – no model needed.")))
            Later(() => { NpcCreateType("zombie"); WvAddType(EditorSession.Map?.Npcs?.Types?.LastOrDefault()?.Id); });
    }

    internal void WvAddType(string id)
    {
        var w = EditorSession.Map?.Npcs?.Waves;
        // Does nothing without a wave spec or an id.
        if (w == null || string.IsNullOrEmpty(id)) return;
        var a = w.Auto;
        // The id is added only while no custom list exists and Auto has a type list. Ids are
        // compared without case, so adding "Zombie" when "zombie" is listed changes nothing.
        if ((w.List == null || w.List.Count == 0) && a?.Types != null
            && !a.Types.Contains(id, StringComparer.OrdinalIgnoreCase)) { a.Types.Add(id); Change(); }
    }
    /// <summary>
    /// Returns the custom list's count when it has entries, otherwise Auto.Count. If there is no
    /// Auto spec, it returns 10.
    /// </summary>
    private static int WvCount(LorviNex.Format.WavesSpec w) => w.List is { Count: > 0 } l ? l.Count : w.Auto?.Count ?? 10;
}
}
