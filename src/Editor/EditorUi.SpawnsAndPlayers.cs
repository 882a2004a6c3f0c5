/*
 * Draws the editor's setup tab and applies its edits to the map held by EditorSession.
 * SegmentAction changes one segment's placement or fog through SegmentPlacer and the map's
 * per-segment fog entries. The spawn sections list spawn markers, set the spawn mode, add or adopt
 * spawns, and show a per-spawn inspector for placement, order, team and summit-assault stage.
 * Spawn reordering keeps the team spawn lists in step with the points. The players card and team
 * rows read and write the map's players and teams blocks. Many button actions are handed to Later
 * as closures rather than run inline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.Rendering;

namespace LorviNex.Editor;

/// <summary>
/// Setup tab: actions on a map segment (move, turn, reset, fog), spawn points with their
/// mode, order, team and stage, the intended player count and the team rows.
/// </summary>
internal sealed partial class EditorUi
{
    // ----- segment constraints ---------------------------------------------

    /// <summary>Element button on a segment: move it, turn it, put it back in its
    /// original place, or fit and switch its fog.</summary>
    private void SegmentAction(int slot, int action)
    {
        // Without a loaded map no action can apply, so the button does nothing.
        var map = EditorSession.Map;
        if (map == null)
        {
            return;
        }

        // The current offset and turn are read before any change, so a move keeps the old turn and
        // a turn keeps the old position.
        var (oldPos, oldRot) = SegmentPlacer.MoveOf(map, slot);
        string name = SegmentFocus.Label(slot);
        // φ The segment acted on is selected, so it stays in focus.
        EditorSession.Select(ForgeTag.Kind.Segment, slot);
        switch (action)
        {
            case 0: // move the segment's handle to where the camera looks
                Vector3? look = LookPoint();
                Vector3? pivot = SegmentPlacer.PivotOriginal(slot);
                if (look == null || pivot == null)
                {
                    EditorSession.Say(Loc.Tr("Kein Griff für dieses Segment bekannt.", "No handle is known for this segment."), 3, true);
                    return;
                }

                // The stored offset is the look point minus the handle's original position, e.g. a
                // handle at (10,0,5) and a look point at (30,2,5) give (20,2,0).
                SegmentPlacer.Set(map, slot, look.Value - pivot.Value, oldRot);
                break;
            case 1: // φ turn left
                    // Each click adds or subtracts exactly 90 degrees with no wrap, so turning
                    // left from 0 stores -90.
                    SegmentPlacer.Set(map, slot, oldPos, oldRot - 90f);
                break;
            case 2: // φ turn right
                    SegmentPlacer.Set(map, slot, oldPos, oldRot + 90f);
                break;
            // The fog cases call Commit and report on their own, then return before the
            // CommitAndRebuild shared by the placement cases.
            case 5: // fit the fog sphere to where the players can go
                float? fit = SegmentPlacer.FitFogRadius(map, slot);
                if (fit == null)
                {
                    EditorSession.Say(Loc.Tr("Kein Nebelursprung für dieses Segment bekannt.", "No fog origin is known for this segment."), 3, true);
                    return;
                }

                // The fog dictionary and this segment's entry, keyed by the segment's name, are
                // created on demand, so the size can be written even on a map that had no fog
                // block.
                map.Base.Fog ??= new();
                if (!map.Base.Fog.TryGetValue(SegmentPlacer.Name(slot), out FogSpec fog) || fog == null)
                {
                    fog = map.Base.Fog[SegmentPlacer.Name(slot)] = new();
                }

                fog.Size = fit.Value;
                // The new size is pushed to the live fog before the change is committed.
                SegmentPlacer.ApplyFogSettings(map);
                EditorSession.Commit();
                EditorSession.Say(Loc.Tr($"{name}: Nebelkugel auf {fit.Value:0} m geweitet – alle Stationen liegen drin.", $"{name}: fog sphere widened to {fit.Value:0} m – all stations are inside."), 4, true);
                return;
            case 4: // per-element fog switch
                    (bool on, float size, float density, float floor)? fogState = SegmentPlacer.FogState(slot);
                if (fogState == null)
                {
                    return;
                }

                map.Base.Fog ??= new();
                if (!map.Base.Fog.TryGetValue(SegmentPlacer.Name(slot), out FogSpec fog2) || fog2 == null)
                {
                    fog2 = map.Base.Fog[SegmentPlacer.Name(slot)] = new();
                }

                // The switch flips the live on/off state from FogState, not the stored Enabled
                // value, which may still be unset on a fresh entry.
                fog2.Enabled = !fogState.Value.on;
                SegmentPlacer.ApplyFogSettings(map);
                EditorSession.Commit();
                // Enabled was assigned just above, so reading .Value cannot meet an empty value
                // here.
                EditorSession.Say(fog2.Enabled.Value ? Loc.Tr($"{name}: Nebel an.", $"{name}: fog on.") : Loc.Tr($"{name}: Nebel aus.", $"{name}: fog off."), 3, true);
                return;
            // Every action value not matched above, 3 included, resets the segment to a zero
            // offset and zero turn.
            default: // φ back to the original place
                SegmentPlacer.Set(map, slot, Vector3.zero, 0);
                break;
        }

        // Move, turn and reset all end here with a commit that also rebuilds.
        EditorSession.CommitAndRebuild(true);
        // Only action 3 reports a return to the original place; every other value that reaches
        // this line reports a move with the undo hint.
        EditorSession.Say(action == 3 ? Loc.Tr($"{name} ist zurück am Originalort.", $"{name} is back in its original place.") : Loc.Tr($"{name} versetzt – Strg+Z macht es rückgängig.", $"{name} moved – Ctrl+Z undoes it."), 3, true);
    }

    // ----- spawn points ------------------------------------------------------

    private static string WoSpawnModeName(string mode) => mode switch
    {
        "random" => Loc.Tr("Zufällig", "Random"),
        "together" => Loc.Tr("Alle zusammen", "All together"),
        _ => Loc.Tr("Der Reihe nach", "In order"),
    };

    /// <summary>
    /// Any mode other than "random" or "together", null included, is described as the order mode,
    /// as in the name mapping above.
    /// </summary>
    private static string WoSpawnModeHint(string mode) => mode switch
    {
        "random" => Loc.Tr("Jede Runde werden die Punkte neu gemischt – alle Spieler sehen dieselbe Verteilung.", "Every round the points are shuffled anew – all players get the same assignment."),
        "together" => Loc.Tr("Alle starten an Spawn 1, im Kreis verteilt (keiner steht auf dem anderen).", "Everyone starts at spawn 1, spread in a circle (nobody stands on top of another)."),
        _ => Loc.Tr("Spawn 1 = Spieler 1 (der Host), Spawn 2 = der Zweite im Raum … Mehr Spieler als Punkte: es geht von vorn los.", "Spawn 1 = player 1 (the host), spawn 2 = the second one in the room … More players than points: it starts over."),
    };

    /// <summary>Spawn points: the mode, the list of spawn markers, and buttons to add one
    /// or to adopt the game's own spawns.</summary>
    private void WoSpawns()
    {
        LorviNex.Format.PeakMap map = EditorSession.Map;
        if (map == null)
        {
            return;
        }

        // A missing spawns block or point list counts as zero spawns, and zero means the game's
        // own spawns are used.
        int count = map.Spawns?.Points?.Count ?? 0;
        // A missing mode is treated as "order", so the matching button shows as active.
        string mode = map.Spawns?.Mode ?? "order";
        // The section header reads "game default" when the map has no spawn points of its own, and
        // the count otherwise.
        if (!BeginSection(WoMarkerSection(ForgeTag.MarkerType.SpawnPoint), Loc.Tr("Spawnpunkte", "Spawn points"), count == 0 ? Loc.Tr("Spiel-Standard", "game default") : GuiText.Int(count), true, IconId.Person))
        {
            return;
        }

        if (count == 0)
        {
            Hint(Loc.Tr("Noch keine eigenen Spawnpunkte – das Spiel nimmt seine 4 Strand-Spawns (bei geräumter Insel landet man dort im Wasser). Lege eigene an, so viele du willst.", "No custom spawn points yet – the game uses its 4 beach spawns (on a cleared island you land in the water there). Add your own, as many as you like."));
        }
        else
        {
            Rect mr = Line(28);
            // The row is split into thirds with two 4-pixel gaps, e.g. a 308-pixel row gives three
            // 100-pixel buttons.
            float mw = (mr.width - 2 * 4) / 3;
            for (int i = 0; i < WoSpawnModes.Length; i++)
            {
                string m = WoSpawnModes[i];
                Rect btn = new(mr.x + i * (mw + 4), mr.y, mw, mr.height);
                string label = m == "random" ? Loc.Tr("Zufällig", "Random") : m == "together" ? Loc.Tr("Zusammen", "Together") : Loc.Tr("Reihe", "In order");
                // The button for the current mode uses the active style; the tooltip joins the
                // mode's full name and its hint.
                if (ButtonAt(btn, label, m == mode ? _buttonActive : _button, tooltip: WoSpawnModeName(m) + " – " + WoSpawnModeHint(m)))
                {
                    Later(() => EditorSession.SetSpawnMode(m));
                }
            }

            Hint(WoSpawnModeHint(mode));

            // Each spawn row gets its index in the full marker list, which also holds markers of
            // other types, so the loop filters by type instead of counting spawns.
            List<EditorSession.MarkerRef> marks = EditorSession.Markers;
            for (int i = 0; i < marks.Count; i++)
            {
                if (marks[i].Type == ForgeTag.MarkerType.SpawnPoint)
                {
                    WoMarkerRow(marks[i], i);
                }
            }
        }

        Rect ar = Line(28);
        // With no spawns two buttons share the row, each half its width less the 4-pixel gap;
        // otherwise the add button takes the full width.
        float aw = count == 0 ? (ar.width - 4) / 2 : ar.width;
        if (ButtonAt(new Rect(ar.x, ar.y, aw, ar.height), Loc.Tr("Spawnpunkt hier", "Spawn point here"), _primary, IconId.Plus, Loc.Tr("Neuer Spawnpunkt, wohin die Kamera schaut – mit Blickrichtung der Kamera", "New spawn point where the camera looks – facing the camera's direction")))
        {
            Later(WoAddSpawnAhead);
        }

        if (count == 0 && ButtonAt(new Rect(ar.x + aw + 4, ar.y, aw, ar.height), Loc.Tr("Strand-Spawns übernehmen", "Adopt beach spawns"), _button, IconId.Person, Loc.Tr("Die 4 Spawnpunkte des Spiels als eigene übernehmen – dann nur noch verschieben", "Adopt the game's 4 spawn points as your own – then just move them")))
        {
            Later(() =>
            {
                // φ Team spawn lists are cleared before the game's spawns are adopted.
                bool order = TeamSpawnsClearAll(EditorSession.Map);
                if (EditorSession.AdoptGameSpawns() == 0)
                {
                    EditorSession.Say(Loc.Tr("Keine Spawnpunkte des Spiels gefunden.", "No game spawn points found."), 3, true);
                    if (order)
                    {
                        Change(false, false, false);
                    }
                }
            });
        }

        EndSection();
    }

    private void WoAddSpawnAhead()
    {
        Camera cam = Camera != null ? Camera.Cam : null;
        // The new spawn goes where the editor's play point resolves; without an editor mode
        // instance or a ground hit nothing is added.
        Vector3? at = EditorMode.Instance != null ? EditorMode.Instance.ResolvePlayPoint() : null;
        if (at == null)
        {
            EditorSession.Say(Loc.Tr("Kein Boden in Sicht – erst auf die Karte schauen.", "No ground in sight – look at the map first."), 4, true);
            return;
        }

        var pos = at.Value;
        // φ Two on one spot would let two players spawn right on top of each other – shift
        // a little sideways until the spot is free.
        List<SpawnPointSpec> list = EditorSession.Map?.Spawns?.Points;
        if (list != null)
        {
            // At most 12 steps of 2.5 m are tried while any spawn lies within 2.2 m, so the spawn
            // moves at most 30 m sideways and is placed after the last step even if that spot is
            // still taken.
            for (int shift = 0; shift < 12 && list.Any(sp => (TerrainBuilder.Vec(sp.Pos) - pos).sqrMagnitude < 2.2f * 2.2f); shift++)
            {
                // The step follows the camera's right vector flattened onto the ground plane, or
                // world right without a camera, so the shift stays level.
                pos += (cam != null ? Vector3.ProjectOnPlane(cam.transform.right, Vector3.up).normalized : Vector3.right) * 2.5f;
            }
        }

        // The spawn faces the camera's yaw, or 0 degrees when no camera is present.
        EditorSession.AddSpawn(pos, cam != null ? cam.transform.eulerAngles.y : 0);
    }

    /// <summary>Selection inspector for one spawn point: its rank among the spawns (the
    /// number IS the player number under "order"), its place, and a test drive from here.</summary>
    private void DrawSpawn(int index)
    {
        // `index` addresses the marker list, while m.Index is the spawn's place among the spawn
        // points; number is that place counted from 1.
        EditorSession.MarkerRef m = EditorSession.Markers[index];
        int count = EditorSession.Map?.Spawns?.Points?.Count ?? 0;
        int number = m.Index + 1;
        // The selection handle uses the marker index, so the position and facing edits below go
        // through the marker rather than the spawn list.
        Sel snap = new(ForgeTag.Kind.Marker, index);
        // φ Header: name, rank among the spawns and the spawn mode.
        InspectorHeader(Loc.Tr("Spawnpunkt", "Spawn point"), m.Label, Loc.Tr($"{number} von {count} · {WoSpawnModeName(EditorSession.Map?.Spawns?.Mode)}", $"{number} of {count} · {WoSpawnModeName(EditorSession.Map?.Spawns?.Mode)}"), IconId.Person);
        // φ The shared action bar, for a single selection.
        if (EditorSession.Selection.Count == 1)
        {
            Actions();
        }

        if (BeginSection("wo.spawn.place", Loc.Tr("Lage & Blickrichtung", "Placement & facing"), null, true, IconId.Move))
        {
            Vector3 p = m.Position;
            Vector3Row(Loc.Tr("Position", "Position"), new[] { p.x, p.y, p.z }, "wo_spos", v => { EditorSession.SetPosition(snap, new Vector3(v[0], v[1], v[2])); Change(); });
            // Only yaw is kept: each step adds its delta to the current yaw and writes pitch and
            // roll as zero.
            float yaw = EditorSession.RotationOf(snap).y;
            WoStepRow(Loc.Tr("Blickrichtung", "Facing"), $"{yaw:0}°", WoYawSteps, d =>
            {
                EditorSession.SetRotation(snap, new Vector3(0, EditorSession.RotationOf(snap).y + d, 0));
                Change();
            }, Loc.Tr("Wohin der Spieler beim Start schaut (Pfeil am Boden)", "Where the player looks at the start (arrow on the ground)"));
            if (Button(Loc.Tr("Blick wie die Kamera", "Face like the camera"), icon: IconId.Target, tooltip: Loc.Tr("Blickrichtung auf die der Editor-Kamera setzen", "Set the facing to the editor camera's direction")))
            {
                // Without a camera the facing is reset to 0 degrees instead of being left as it
                // was.
                float cy = Camera != null && Camera.Cam != null ? Camera.Cam.transform.eulerAngles.y : 0;
                EditorSession.SetRotation(snap, new Vector3(0, cy, 0));
                Change();
            }

            EndSection();
        }

        if (BeginSection("wo.spawn.order", Loc.Tr("Reihenfolge", "Order"), Loc.Tr($"Spieler {number}", $"Player {number}"), true, IconId.Person))
        {
            Rect br = Line(28);
            float bw = (br.width - 4) / 2;
            // Earlier is greyed out for the first spawn and Later for the last, so the buttons
            // cannot ask for a move out of range.
            GUI.enabled = number > 1;
            if (ButtonAt(new Rect(br.x, br.y, bw, br.height), Loc.Tr("↑ Früher", "↑ Earlier")))
            {
                // The index is copied into a local so the deferred closure moves the spawn that
                // was shown when the button was clicked.
                int i = m.Index;
                Later(() => WoMoveSpawn(i, -1));
            }

            GUI.enabled = number < count;
            if (ButtonAt(new Rect(br.x + bw + 4, br.y, bw, br.height), Loc.Tr("↓ Später", "↓ Later")))
            {
                int i = m.Index;
                Later(() => WoMoveSpawn(i, +1));
            }

            // GUI is re-enabled here; otherwise the hints and the sections below would be drawn
            // greyed out.
            GUI.enabled = true;
            Hint(WoSpawnModeHint(EditorSession.Map?.Spawns?.Mode));
            Hint(Loc.Tr("Spielernummer = Reihenfolge im Raum: wer zuerst drin war. Wer rausgeht und wiederkommt, behält keine alte Nummer, sondern rückt hinten an.", "Player number = order in the room: who was there first. Whoever leaves and comes back doesn't keep an old number but joins at the end."));
            EndSection();
        }

        WoSpawnTeam(EditorSession.Map, m.Index, number);
        WoSpawnStage(EditorSession.Map, m.Index);
        if (Button(Loc.Tr("Spieler hierher setzen", "Play from here"), icon: IconId.Play, tooltip: Loc.Tr("Spielen ab diesem Spawnpunkt – F8 kehrt in den Editor zurück.", "Start playing at this spawn point – F8 takes you back to the editor.")))
        {
            // Play starts at the marker's current position, as read when the inspector was drawn.
            EditorMode.Instance.PlayHere(m.Position);
        }
    }

    /// <summary>"What this spawn is for" – only summit assault has rounds. Without a stage
    /// the spawn serves every round, with one it serves while that many zones are captured.</summary>
    private void WoSpawnStage(LorviNex.Format.PeakMap map, int index)
    {
        List<SpawnPointSpec> list = map?.Spawns?.Points;
        // An index outside the spawn list draws nothing.
        if (list == null || index < 0 || index >= list.Count)
        {
            return;
        }

        // The engine comes from the map's game block or, without one, from GameSpec.Resolve; the
        // stage section appears only for "assault".
        bool summit = (map.Game != null ? map.Game.Engine : GameSpec.Resolve(map, out _).Engine) == "assault";
        if (!summit)
        {
            return;
        }

        SpawnPointSpec sp = list[index];
        // φ The header text is only built during Repaint.
        string header = IsRepaint ? (sp.Stage.HasValue ? Loc.Tr($"Abschnitt {sp.Stage.Value}", $"Stage {sp.Stage.Value}") : Loc.Tr("immer", "always")) : null;
        if (!BeginSection("wo.spawn.stage", Loc.Tr("Abschnitt (Gipfelsturm)", "Stage (summit assault)"), header, true, IconId.Route))
        {
            return;
        }

        bool on = sp.Stage.HasValue;
        // The toggle result is used only when it is a bool that differs from the current state;
        // switching on starts at stage 0, switching off clears the stage.
        if (Toggle(Loc.Tr("Nur in einem Abschnitt", "Only in one stage"), on, Loc.Tr("Aus: Wiedereinstieg hier in jedem Abschnitt. An: nur, solange so viele Zonen erobert sind.", "Off: respawn here in every stage. On: only while this many zones are captured.")) is bool t && t != on)
        {
            sp.Stage = t ? 0 : null;
            Change(false, false, false);
        }

        if (sp.Stage.HasValue)
        {
            // The stage slider spans 0 to 10 and is rounded, and a value is written only when the
            // rounded result differs.
            int v = Mathf.RoundToInt(Slider(Loc.Tr("Abschnitt", "Stage"), sp.Stage.Value, 0, 10));
            if (v != sp.Stage.Value)
            {
                sp.Stage = v;
                Change(false, false, false);
            }

            // Stage 0 reads as "before zone A"; any higher stage names the zone letter GmLetter
            // gives for that number.
            Muted(v == 0 ? Loc.Tr("vor Zone A", "before zone A") : Loc.Tr($"nach Zone {GmLetter(v)}", $"after zone {GmLetter(v)}"));
        }

        EndSection();
    }

    private static void WoMoveSpawn(int index, int delta)
    {
        LorviNex.Format.PeakMap map = EditorSession.Map;
        int count = map?.Spawns?.Points?.Count ?? 0;
        int to = index + delta;
        // Moves that would leave the list do nothing, e.g. index 0 with delta -1 gives target -1
        // and returns.
        if (index < 0 || index >= count || to < 0 || to >= count)
        {
            return;
        }

        // φ A number belongs to a POSITION: the team lists address spawns through those
        // numbers, so they swap with the points – otherwise each team would end up on
        // the other's spawn.
        TeamSpawnsSwap(map, index, to);
        EditorSession.MoveSpawn(index, delta);
    }

    private void WoSpawnTeam(LorviNex.Format.PeakMap map, int spawn, int number)
    {
        TeamsSpec spec = map?.Teams;
        // Maps without a teams block get no team section.
        if (spec == null)
        {
            return;
        }

        int teams = TeamCount(spec);
        // Any owner below 0 means no team owns this spawn, and the header then reads "none".
        int owner = TeamOfSpawn(map, spawn);
        // φ The owner readback in the header is only built during Repaint.
        string header = IsRepaint ? (owner >= 0 ? WoPlain(TeamDisplayName(spec, owner, Loc.Tr)) : Loc.Tr("keins", "none")) : null;
        if (!BeginSection("wo.spawn.team", Loc.Tr("Team", "Team"), header, true, IconId.Person))
        {
            return;
        }

        // There are teams+1 chips: chip 0 stands for "no team" and chip k for team k-1, so with
        // owner 1 chip 2 is highlighted, and with no owner chip 0.
        int pick = WoSwatchChips(teams + 1, 3, k => k == 0 ? Loc.Tr("keins", "none") : TeamDisplayName(spec, k - 1, Loc.Tr), k => k == 0 ? null : WoParseColor(TeamColorHex(spec, k - 1)), k => owner == k - 1, k => k == 0 ? Loc.Tr($"Spawn {number} keinem Team geben (allgemeiner Spawn)", $"Give spawn {number} to no team (shared spawn)") : Loc.Tr($"Spawn {number} an {TeamDisplayName(spec, k - 1, Loc.Tr)} geben", $"Give spawn {number} to {TeamDisplayName(spec, k - 1, Loc.Tr)}"));
        // A negative pick is treated as no click, and clicking the chip already selected changes
        // nothing.
        if (pick >= 0 && pick - 1 != owner)
        {
            // Chip 0 passes team -1 to TeamSpawnSet; the edit goes through WoTeamsEdit.
            int team = pick - 1;
            WoTeamsEdit(s => TeamSpawnSet(s, spawn, team));
        }

        Hint(Loc.Tr("Ein Spawn gehört höchstens einem Team. Die Mitglieder starten in ihrer Reihenfolge im Raum auf den Spawns ihres Teams.", "A spawn belongs to at most one team. Members start on their team's spawns in their order in the room."));
        EndSection();
    }

    // ----- map: players --------------------------------------------------------

    private static string WoPlayersShort(PlayersSpec p)
    {
        // With neither bound set the summary is empty, so nothing is appended to a title.
        if (p == null || (p.Min <= 0 && p.Max <= 0))
        {
            return "";
        }

        // Both bounds give "2–4", or "3" when equal; Max alone gives "≤ 6"; Min alone gives "≥ 3".
        string range = p.Min > 0 && p.Max > 0 ? (p.Min == p.Max ? $"{p.Min}" : $"{p.Min}–{p.Max}") : p.Max > 0 ? $"≤ {p.Max}" : $"≥ {p.Min}";
        // The result starts with " · " so it can be appended to other text; the heading below
        // trims that prefix.
        return Loc.Tr($" · {range} Spieler", $" · {range} players");
    }

    /// <summary>The intended player count, shown in the lobby and the map browser.
    /// Without a "players" block there is only a button to create one.</summary>
    private void WoPlayers(LorviNex.Format.PeakMap map)
    {
        PlayersSpec p = map.Players;
        if (p == null)
        {
            if (Button(Loc.Tr("Spieleranzahl angeben", "Set player count"), icon: IconId.Person, tooltip: Loc.Tr("Für wie viele Spieler die Karte gebaut ist – Lobby und Kartenbrowser zeigen es, die Prüfung vergleicht es mit den Spawnpunkten.", "How many players the map is built for – the lobby and map browser show it, the check compares it with the spawn points.")))
            {
                Later(() =>
                {
                    LorviNex.Format.PeakMap m = EditorSession.Map;
                    // The deferred action checks again, so a players block created meanwhile is
                    // not overwritten.
                    if (m == null || m.Players != null)
                    {
                        return;
                    }

                    // Any team mode other than "coop" counts as competitive and starts at 2
                    // players.
                    bool competitive = TeamsSpec.EffectiveMode(m.Teams) != "coop";
                    int spawns = m.Spawns?.Points?.Count ?? 0;
                    // Max takes the spawn count when there are at least two spawns, else 4,
                    // clamped to 1–16, e.g. 20 spawns give 16, 3 give 3 and 0 give 4.
                    m.Players = new PlayersSpec { Min = competitive ? 2 : 1, Max = Mathf.Clamp(spawns > 1 ? spawns : 4, 1, 16) };
                    Change(false, false, false);
                });
            }

            return;
        }

        Spacer(2);
        BeginCard();
        Heading(Loc.Tr("Spieleranzahl", "Player count"), WoPlayersShort(p).TrimStart(' ', '·'));
        const int cap = 16;
        // The sliders show stored values clamped to 0–16, so a stored 20 is shown as 16.
        float min = Slider(Loc.Tr("Mindestens", "Minimum"), Mathf.Clamp(p.Min, 0, cap), 0, cap, "");
        float max = Slider(Loc.Tr("Höchstens", "Maximum"), Mathf.Clamp(p.Max, 0, cap), 0, cap, "");
        float rMin = Slider(Loc.Tr("Empfohlen ab", "Recommended from"), Mathf.Clamp(p.RecommendedMin, 0, cap), 0, cap, "");
        float rMax = Slider(Loc.Tr("Empfohlen bis", "Recommended up to"), Mathf.Clamp(p.RecommendedMax, 0, cap), 0, cap, "");
        int imin = Mathf.RoundToInt(min), imax = Mathf.RoundToInt(max), irMin = Mathf.RoundToInt(rMin), irMax = Mathf.RoundToInt(rMax);
        // Each slider is compared with the clamped stored value, so an untouched slider never
        // rewrites an out-of-range value; the else-if chain applies at most one change per pass.
        // Raising Min above a set Max lifts Max with it, e.g. Min 6 with Max 4 gives Max 6.
        if (imin != Mathf.Clamp(p.Min, 0, cap)) { p.Min = imin; if (p.Max > 0 && p.Max < imin) p.Max = imin; Change(false, false, false); }
        else if (imax != Mathf.Clamp(p.Max, 0, cap)) { p.Max = imax; if (imax > 0 && p.Min > imax) p.Min = imax; Change(false, false, false); }
        else if (irMin != Mathf.Clamp(p.RecommendedMin, 0, cap)) { p.RecommendedMin = irMin; Change(false, false, false); }
        else if (irMax != Mathf.Clamp(p.RecommendedMax, 0, cap)) { p.RecommendedMax = irMax; Change(false, false, false); }
        Hint(Loc.Tr("0 = keine Angabe. Nur eine Angabe für Lobby und Kartenbrowser – niemand wird ausgesperrt.", "0 = not specified. Only shown in the lobby and map browser – nobody is locked out."));
        if (Button(Loc.Tr("Angabe entfernen", "Remove player count"), icon: IconId.Trash, tooltip: Loc.Tr("Löscht den Block „players“ – Strg+Z holt ihn zurück.", "Deletes the “players” block – Ctrl+Z brings it back.")))
        {
            Later(() =>
            {
                LorviNex.Format.PeakMap m = EditorSession.Map;
                // Removal is deferred too, so it checks again that the block still exists before
                // clearing it.
                if (m?.Players == null)
                {
                    return;
                }

                m.Players = null;
                Change(false, false, false);
            });
        }

        EndCard();
        Spacer(4);
    }

    // ----- teams -------------------------------------------------------------

    /// <summary>One team row: swatch + name + the team's spawns. Clicking it selects the
    /// team for editing.</summary>
    private void WoTeamRow(TeamsSpec spec, int team, bool selected)
    {
        Rect r = Line(26);
        // φ Via the cache: the row is drawn on every pass.
        System.Collections.Generic.IReadOnlyList<int> own = TeamSpawnsOf(spec, team);
        // A team that owns no spawns is shown as using the shared spawns.
        string spawns = own.Count == 0 ? Loc.Tr("allgemeine Spawns", "shared spawns") : Loc.Tr($"Spawn {WoNumberList(own)}", $"Spawn {WoNumberList(own)}");
        // The label shows the team number counted from 1, then the team's display name.
        if (ListRow(r, $"{team + 1} · {WoPlain(TeamDisplayName(spec, team, Loc.Tr))}", spawns, selected, tooltip: Loc.Tr("Klicken: Name, Farbe und Start-Spawns dieses Teams bearbeiten", "Click: edit this team's name, color and start spawns")))
        {
            // The team index is copied into a local for the deferred selection.
            int k = team;
            Later(() => _woTeamSel = k);
        }

        // The 12-pixel swatch is drawn after the row, 6 pixels from its left edge and centred
        // vertically, e.g. 7 pixels down in a 26-pixel row.
        WoSwatch(new Rect(r.x + 6, r.y + (r.height - 12) * 0.5f, 12, 12), WoParseColor(TeamColorHex(spec, team)));
    }
}
