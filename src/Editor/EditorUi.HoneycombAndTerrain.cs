/*
 * Draws the editor inspector panels for hexagonal floor tiles and for terrain pieces, reading and
 * writing the map specs held by EditorSession. A single hex prop gets a setup panel whose ring,
 * gap, jitter and crumble choices stay in the _hc fields across frames until the create button
 * fires; once tiles form a group, the group panel edits them together and adds levels below. The
 * terrain panel edits a TerrainSpec in place and reports most edits through Change, while heavier
 * actions such as creating areas, honeycombs or stitching are queued with Later. Tilt and roll
 * edits re-dock the piece through Redock against the contacts found before the edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        private void DrawHoneycombSeed(PropSpec p)
        {
            // Only hex props get this panel; other props return before any section is opened.
            if (!EditorSession.IsHex(p)) return;
            // Schon als Waben-Gruppe gesetzt: dann übernimmt der Inspektor des ganzen Bodens.
            if (!string.IsNullOrEmpty(p.Unit) && EditorSession.HexMembers(p.Unit).Count > 1) return;
            // The seed index comes from the first selected item, and only when it is a prop;
            // anything else yields -1 and the panel is skipped, because CreateHoneycomb needs a
            // prop index.
            var index = EditorSession.Selection.Count > 0 && EditorSession.Selection[0].Kind == ForgeTag.Kind.Prop
                ? EditorSession.Selection[0].Index : -1;
            if (index < 0) return;
            // The tile count for the current ring setting is reused in the header, the size line
            // and the button label.
            var total = EditorSession.HexCount(_hcRings);
            // A collapsed section returns false and the method leaves without calling EndSection;
            // the header summary string is only built during repaint.
            if (!BeginSection("hex.floor", Loc.Tr("Wabenboden", "Honeycomb floor"),
                IsRepaint ? Loc.Tr(total + " Felder", total + " tiles") : null, true, IconId.Grid)) return;
            Muted(Loc.Tr(
                "Legt um dieses Feld weitere Sechsecke in Ringen an – alle mit Größe, Material, Aussehen und " +
                "Wackeln dieses Feldes. Der Boden wird ein Verbund: ein Klick wählt ihn ganz, Alt+Klick ein Feld. " +
                "Für mehrere Ebenen danach „Stockwerk darunter“.",
                "Adds more hexagons around this tile in rings – all with this tile's size, material, look and " +
                "shaking. The floor becomes a group: one click selects all of it, Alt+click one tile. For more " +
                "levels use “Floor below” afterwards."));
            // The slider yields a float, so it is rounded and clamped to 1–12 before storing; for
            // example, 3.6 becomes 4.
            var ringsF = Slider(Loc.Tr("Ringe", "Rings"), _hcRings, 1f, 12f, "");
            var r = Mathf.Clamp(Mathf.RoundToInt(ringsF), 1, 12);
            if (r != _hcRings) _hcRings = r;
            // Gap is stored in metres but edited in centimetres, so 0–50 cm maps to 0–0.5 m and 12
            // cm stores 0.12. The Approximately guard avoids writing back rounding noise when the
            // slider was not moved.
            var gapCm = Slider(Loc.Tr("Fuge", "Gap"), _hcGap * 100f, 0f, 50f, "cm");
            if (!Mathf.Approximately(gapCm, _hcGap * 100f))
            {
                _hcGap = gapCm / 100f;
            }
            // Height jitter uses the same metre/centimetre conversion, capped at 30 cm.
            var jitCm = Slider(Loc.Tr("Höhe streuen", "Height jitter"), _hcJitter * 100f, 0f, 30f, "cm");
            if (!Mathf.Approximately(jitCm, _hcJitter * 100f))
            {
                _hcJitter = jitCm / 100f;
            }
            var crumble = Toggle(Loc.Tr("Felder zerbröseln beim Betreten (Wackelboden)",
                "Tiles crumble when stepped on (crumbling floor)"), _hcCrumble,
                Loc.Tr("Setzt bei diesem Feld „Wackelt & stürzt“ auf Zerbröseln (1,1 s, Glut → Lava, Stein bricht), falls es noch nicht wackelt.",
                    "Sets “Shaky & falling” on this tile to crumble (1.1 s, embers → lava, stone breaks) unless it already shakes."));
            if (crumble != _hcCrumble) _hcCrumble = crumble;
            // This is the spacing between neighbouring tiles for this tile with the chosen gap,
            // used here only for the size estimate.
            var pitch = EditorSession.HexPitch(p, _hcGap);
            // Uniform size is read from the first Scale component; a null or empty Scale counts as
            // 1.
            var scale = p.Scale != null && p.Scale.Length > 0 ? p.Scale[0] : 1f;
            // The estimated diameter is two spacings per ring plus one tile. Pitch 3.1, 3 rings
            // and scale 3 give 3.1 × 6 + 3 = 21.6, shown as 22 m.
            KeyValue(Loc.Tr("Größe", "Size"),
                Loc.Tr(total + " Felder · Ø " + UiNum(pitch * 2f * _hcRings + scale, "0") + " m",
                    total + " tiles · Ø " + UiNum(pitch * 2f * _hcRings + scale, "0") + " m"));
            // This only warns below scale 1.5; creation is still allowed.
            if (scale < 1.5f) Callout(Loc.Tr(
                "Das Feld ist sehr klein – für einen Wabenboden passen 2,5–4 m (Skalierung 3 ⇒ 3 m über die Ecken).",
                "The tile is very small – 2.5–4 m suits a honeycomb floor (scale 3 ⇒ 3 m across the corners)."), CalloutKind.Warn);
            if (Button(Loc.Tr("Wabenboden anlegen (" + total + " Felder)", "Create honeycomb floor (" + total + " tiles)"),
                Btn.Primary, IconId.Grid))
            {
                // The work is deferred with Later. The closure reads the _hc fields when it runs,
                // not the values seen at draw time, and keeps the seed index captured above.
                Later(() =>
                {
                    // Crumbling is set on the seed tile before CreateHoneycomb runs. A missing
                    // Shaky gets the HoneycombShaky values; an existing one only has Crumble
                    // switched on, so its other settings stay.
                    if (_hcCrumble)
                    {
                        if (p.Shaky == null) p.Shaky = HoneycombShaky();
                        else p.Shaky.Crumble = true;
                    }
                    // A null id means no floor was created, and nothing is announced.
                    var id = EditorSession.CreateHoneycomb(index, _hcRings, _hcGap, _hcJitter);
                    if (id != null) EditorSession.Say(Loc.Tr(
                        "Wabenboden „" + id + "“ mit " + EditorSession.HexMembers(id).Count +
                        " Feldern angelegt – im Inspektor: alle Felder einstellen oder ein Stockwerk darunter.",
                        "Honeycomb floor “" + id + "” with " + EditorSession.HexMembers(id).Count + " tiles created – in the Inspector: tune all tiles or add a floor below."), 6f);
                });
            }
            // This is reached only when BeginSection opened the section, which keeps Begin and End
            // paired.
            EndSection();
        }

        // Waben-Verbund im Inspektor: alle Felder gemeinsam einstellen oder ein Stockwerk darunter.
        private void DrawHoneycombUnit(PeakMap map, string unit)
        {
            // A group with fewer than two members gets no group panel.
            var tiles = EditorSession.HexMembers(unit);
            if (tiles.Count < 2) return;
            // The lead tile drives every value shown: the selected prop if it belongs to this
            // group, otherwise the first member.
            var lead = EditorSession.Selection.Count > 0 && EditorSession.Selection[0].Kind == ForgeTag.Kind.Prop &&
                tiles.Contains(EditorSession.Selection[0].Index) ? EditorSession.Selection[0].Index : tiles[0];
            var props = map.Props;
            var first = props[lead];
            // This counts tiles whose Shaky exists and has Crumble set to true; a null Crumble
            // counts as not crumbling.
            var crumbling = tiles.Count(i => props[i].Shaky is { Crumble: true });
            string summary = null;
            if (IsRepaint)
            {
                // The average of each tile's first Scale component (1 when missing) is computed
                // only during repaint, for the section header.
                var avgScale = tiles.Average(i => props[i].Scale != null && props[i].Scale.Length > 0 ? props[i].Scale[0] : 1f);
                summary = Loc.Tr(tiles.Count + " Felder · " + UiNum(avgScale, "0.#") + " m",
                    tiles.Count + " tiles · " + UiNum(avgScale, "0.#") + " m");
            }
            if (!BeginSection("hex.unit", Loc.Tr("Wabenboden", "Honeycomb floor"), summary, true, IconId.Grid)) return;
            // There are three wordings: all crumble when the count equals the tile count, solid
            // when it is zero, otherwise the split. For example, 19 tiles with 7 crumbling read
            // "19, 7 crumble".
            KeyValue(Loc.Tr("Felder", "Tiles"), crumbling == tiles.Count
                ? Loc.Tr(tiles.Count + ", alle zerbröseln", tiles.Count + ", all crumble")
                : crumbling == 0
                    ? Loc.Tr(tiles.Count + ", fest", tiles.Count + ", solid")
                    : Loc.Tr(tiles.Count + ", davon " + crumbling + " zerbröseln", tiles.Count + ", " + crumbling + " crumble"));
            Heading(Loc.Tr("Alle Felder", "All tiles"));
            // A null material becomes an empty string for the case-insensitive highlight
            // comparison below.
            var cur = first.Material ?? "";
            InCaption(Loc.Tr("Spiel-Material", "Game material"));
            // The material choice is sent with the lead index only, from inside a deferred action.
            Grid(AvailableMaterials(cur), 3, ChoiceLabel, c => string.Equals(c.val, cur, StringComparison.OrdinalIgnoreCase),
                c => Later(() => EditorSession.SetPropMaterialID(lead, c.val)));

            // Zerbröseln aus/an auf alle ziehen – die Feinwerte steuert hier das führende Feld.
            var shaky = first.Shaky;
            // This branches on the lead tile alone: if it does not crumble, only the switch-on
            // button is shown, even when other members already crumble.
            if (shaky == null || !shaky.Crumble.GetValueOrDefault())
            {
                if (Button(Loc.Tr("Alle Felder zerbröseln lassen", "Make all tiles crumble"), Btn.Primary, IconId.Warn,
                    Loc.Tr("Wer darauf tritt, bringt das Feld zum Glühen; nach kurzer Zeit zerfällt es und ist weg (Modus Wackelboden).",
                        "Stepping on a tile makes it glow; shortly after it falls apart and is gone (crumbling floor mode).")))
                    Later(() => EditorSession.SetPropCrumbleMulti(tiles));
            }
            else
            {
                // Delay shows 2 s when unset and is limited to 0.2–5 s. The new value goes through
                // SetShaky, whose callback skips entries without a Shaky.
                var delay = Slider(Loc.Tr("Zerbröselt nach", "Crumbles after"), shaky.Delay.GetValueOrDefault(2f), 0.2f, 5f, "s");
                if (!Mathf.Approximately(delay, shaky.Delay.GetValueOrDefault(2f)))
                { SetShaky(s => { if (s.Shaky != null) s.Shaky.Delay = delay; }); Change(false, false, false); }
                // Respawn shows 0 when unset, which the hint below defines as staying gone; the
                // range is 0–60 s.
                var back = Slider(Loc.Tr("Zurück nach", "Back after"), shaky.Respawn.GetValueOrDefault(), 0f, 60f, "s");
                if (!Mathf.Approximately(back, shaky.Respawn.GetValueOrDefault()))
                { SetShaky(s => { if (s.Shaky != null) s.Shaky.Respawn = back; }); Change(false, false, false); }
                Hint(Loc.Tr("0 s = bleibt weg (wie in Fall Guys). Sonst wächst das Feld nach so vielen Sekunden nach.",
                    "0 s = stays gone (like Fall Guys). Otherwise the tile grows back after that many seconds."));
                // Effect settings reuse the shaky drawer, routing each change through the same
                // SetShaky path guarded against a null Shaky.
                DrawShakyFx(shaky, change => SetShaky(s => { if (s.Shaky != null) change(s.Shaky); }));
                // The same SetPropCrumbleMulti call with false switches crumbling off for the
                // listed members.
                if (Button(Loc.Tr("Alle Felder fest machen", "Make all tiles solid"), Btn.Danger, IconId.Trash))
                    Later(() => EditorSession.SetPropCrumbleMulti(tiles, false));
            }
            // This copies from the lead tile, which is the selected one when it belongs to this
            // group.
            if (Button(Loc.Tr("Wie das gewählte Feld einstellen", "Match the selected tile"), Btn.Normal, IconId.Copy,
                Loc.Tr("Alt+Klick wählt ein einzelnes Feld – dort einstellen, dann den Boden wählen und hier übertragen: Wackeln, Material, Aussehen, Größe.",
                    "Alt+click selects a single tile – tune it there, then select the floor and copy it here: shaking, material, look, size."),
                28f))
                Later(() => EditorSession.CopyHoneycombFromTile(lead));

            // Stockwerk darunter.
            Spacer(6f);
            Heading(Loc.Tr("Stockwerk darunter", "Floor below"));
            // Drop is kept in 0.1 m steps: 12.34 becomes 123.4, rounds to 123 and is stored as
            // 12.3.
            _hcDrop = Mathf.Round(Slider(Loc.Tr("Abstand", "Drop"), _hcDrop, 3f, 40f, "m") * 10f) / 10f;
            InCaption(Loc.Tr("Material des neuen Stockwerks", "Material of the new floor"),
                Loc.Tr("Jede Ebene ein anderes Material liest sich am besten – z. B. oben Vulkanfels mit Schnee, darunter Basalt, ganz unten Glutfels.",
                    "A different material per level reads best – e.g. snowy volcanic rock on top, basalt below, glowing rock at the bottom."));
            // The first entry has a null id, meaning keep the material of the floor above.
            var choices = new List<(string id, string de, string en)> { (null, "Wie oben", "Same as above") };
            choices.AddRange(AvailableMaterials(cur));
            // _hcNextSet records whether a choice was made. Before any click the null entry is
            // highlighted, because null and the null id both compare as empty.
            var next = _hcNextSet ? _hcNextMaterial : null;
            Grid(choices, 3, ChoiceLabel,
                c => string.Equals(c.id ?? "", next ?? "", StringComparison.OrdinalIgnoreCase),
                c => { _hcNextMaterial = c.id; _hcNextSet = true; });
            if (Button(Loc.Tr("Stockwerk " + UiNum(_hcDrop, "0.#") + " m tiefer anlegen", "Add a floor " + UiNum(_hcDrop, "0.#") + " m lower"),
                Btn.Primary, IconId.Layers))
                Later(() =>
                {
                    // The new floor's height is the lead tile's Y minus the drop, read when the
                    // deferred action runs: Y 20 and drop 12.3 give 7.7. Without a choice, null is
                    // passed as the material.
                    var id = EditorSession.CreateHoneycombBelow(first.Pos[1] - _hcDrop, _hcNextSet ? _hcNextMaterial : null);
                    if (id != null) EditorSession.Say(Loc.Tr(
                        "Stockwerk „" + id + "“ mit " + EditorSession.HexMembers(id).Count + " Feldern angelegt – für mehr Tiefe noch eine Ausscheidezone (Lava, Abgrund) darunter.",
                        "Floor “" + id + "” with " + EditorSession.HexMembers(id).Count + " tiles added – for more depth add an elimination zone (lava, pit) below."), 6f);
                });
            Hint(Loc.Tr("Für den Modus Wackelboden unter das unterste Stockwerk eine Ausscheidezone (Lava, Abgrund) legen – Karte › Spielmodus hilft dabei.",
                "For the crumbling floor mode put an elimination zone (lava, pit) below the lowest floor – Map › Game mode helps with that."));
            EndSection();
        }
        private void DrawTerrain(TerrainSpec t, EditorTools tools)
        {
            // Rot is normalised to three components first, because every later step indexes Rot[0]
            // to Rot[2].
            if (t.Rot == null || t.Rot.Length < 3) t.Rot = new[] { 0f, 0f, 0f };
            // IsTilted separates floors from everything else; the angle test below then splits
            // ceiling from wall.
            var tilted = LorviNex.Build.TerrainBuilder.IsTilted(t);
            // Geneigt: um 180° gekippt ist Decke, jede andere Neigung zählt als Wand.
            var orientation = !tilted ? "floor" : Mathf.Abs(Mathf.DeltaAngle(t.Rot[0], 180f)) < 1f ? "ceiling" : "wall";
            // Pitch within 1° of 180 counts as a ceiling, for example 179.5. Any other tilt, such
            // as a 45° slope, is reported as a wall, which relabels the size inputs as length and
            // height.
            var isWall = tilted && orientation == "wall";
            // Extents count the gaps between grid points: 31 points with 2 m cells give 30 × 2 =
            // 60 m.
            var extentX = (t.Size[0] - 1) * t.CellSize;
            var extentZ = (t.Size[1] - 1) * t.CellSize;
            // Both lists are taken once for the selected index, before any edit in this pass.
            // Redock later uses these pre-edit contacts.
            var neighbors = TerrainDock.Neighbors(EditorSession.Map, EditorSession.SelectedIndex);
            var contacts = TerrainDock.Contacts(EditorSession.Map, EditorSession.SelectedIndex);
            // Only base64 heights count as sculpted relief; they gate the relief section and are
            // resampled when the grid changes.
            var hasHeights = t.Heights?.Kind == "b64";

            InspectorHeader(Loc.Tr("Gelände", "Terrain"), t.Id,
                InOrientationLabel(orientation) + " · " + extentX.ToString("0") + " × " + extentZ.ToString("0") + " m",
                InOrientationIcon(orientation));
            // Actions and the planet picker apply only to a single selection; with more, InPlanet
            // gets null.
            if (EditorSession.Selection.Count == 1) Actions();
            InPlanet(EditorSession.Selection.Count == 1 ? t.Planet : null, null);

            // Modellieren ist das naheliegende nächste Werkzeug – als breiter Knopf sichtbar.
            if (tools.Current != EditorTools.Tool.Sculpt && Button(
                Loc.Tr("Modellieren  (B)", "Sculpt  (B)"), Btn.Primary, IconId.Sculpt,
                Loc.Tr("Relief auf dieses Gelände malen: anheben, absenken, glätten, ebnen.",
                    "Paint relief onto this terrain: raise, lower, smooth, flatten."))) tools.SetTool(EditorTools.Tool.Sculpt);

            // Streufläche genau auf diesem Stück – egal ob Boden, Wand oder Decke.
            if (EditorSession.Selection.Count == 1)
            {
                // The index is captured now, so the deferred action targets this piece even if the
                // selection changes before it runs.
                int terrainIndex = EditorSession.SelectedIndex;
                var onWhat = orientation == "wall" ? Loc.Tr("diese Wand", "this wall")
                    : orientation == "ceiling" ? Loc.Tr("diese Decke", "this ceiling") : Loc.Tr("dieses Gelände", "this terrain");
                if (Button(Loc.Tr("Streufläche auf " + onWhat, "Scatter area on " + onWhat), Btn.Normal, IconId.Pencil,
                    Loc.Tr("Neue Fläche auf genau diesem Stück – danach darauf malen, wo etwas wachsen oder liegen soll. " +
                           "Auf Wänden und Decken stehen die Bausteine entlang der Fläche.",
                           "New area on exactly this piece – then paint on it where things should grow or lie. " +
                           "On walls and ceilings the blocks stand along the surface.")))
                    Later(() =>
                    {
                        var newIndex = EditorSession.MakeTerrainScatter(terrainIndex);
                        // A negative index means no area was made; only on success does the tool
                        // switch to scatter painting.
                        if (newIndex >= 0)
                        {
                            tools.SetTool(EditorTools.Tool.ScatterPaint);
                            EditorSession.Say(Loc.Tr(
                                "Fläche angelegt (ganzes Stück) – jetzt darauf malen, der erste Strich wählt nur das Bemalte. Bausteine im Inspektor wählen.",
                                "Area created (whole piece) – now paint on it, the first stroke selects only what you paint. Pick blocks in the Inspector."), 5f);
                        }
                    });
                // Was schon auf diesem Stück liegt, klickbar aufgereiht.
                var bound = EditorSession.RockScattersOf("terrain:" + t.Id);
                // Scatters bound through the key "terrain:" plus the Id are listed by name. None
                // is shown highlighted, and a click selects that scatter later.
                if (bound.Count > 0)
                    Grid(bound.ToArray(), 2,
                        i => EditorSession.Map.Scatters[i].Name,
                        _ => false,
                        i => Later(() => EditorSession.Select(ForgeTag.Kind.Scatter, i)));
            }

            Spacer(4);
            // The header summary shows the origin's Y and the yaw.
            if (BeginSection("terrain.place", Loc.Tr("Lage", "Placement"),
                "Y " + InAt(t.Origin, 1).ToString("0") + " m · " + t.Rot[1].ToString("0") + "°",
                true, IconId.Move))
            {
                // Name
                var name = TextRow(Loc.Tr("Name", "Name"), t.Id, "tid");
                // Blank names and unchanged text are ignored; only a real rename is stored.
                if (name != t.Id && !string.IsNullOrWhiteSpace(name))
                {
                    t.Id = name;
                    Change(false, false, false);
                }
                // Position edits mark the map dirty and refresh it without a rebuild.
                Vector3Row(Loc.Tr("Position", "Position"), t.Origin, "tpos", v =>
                {
                    t.Origin = v;
                    Change(markDirty: true, rebuild: false, refreshMap: true);
                });
                // Umschalten der Ausrichtung setzt die Neigung neu: Boden liegt flach,
                // Wand und Decke behalten die Drehung um die Höhenachse.
                InChoice(Loc.Tr("Ausrichtung", "Orientation"), new[] { "floor", "wall", "ceiling" },
                    InOrientationLabel, x => x == orientation, x =>
                    {
                        // Choosing the current orientation again changes nothing.
                        if (x == orientation) return;
                        var yaw = t.Rot[1];
                        // Floor clears all three angles. Wall sets pitch 90° and ceiling sets
                        // 180°, both keeping yaw and resetting roll to 0.
                        t.Rot = x == "floor" ? new[] { 0f, 0f, 0f }
                            : x == "wall" ? new[] { 90f, yaw, 0f } : new[] { 180f, yaw, 0f };
                        // Every orientation except floor turns off ConformToGround.
                        if (x != "floor") t.ConformToGround = false;
                        Change(markDirty: true, rebuild: false, refreshMap: true);
                    }, InOrientationIcon);
                // Yaw is edited directly in 0–360°.
                var rotation = Slider(Loc.Tr("Drehung", "Rotation"), t.Rot[1], 0f, 360f, "°");
                if (!Mathf.Approximately(rotation, t.Rot[1]))
                {
                    t.Rot[1] = rotation;
                    Change(markDirty: true, rebuild: false, refreshMap: true);
                }
                // Stored angles lie in 0–360 but the slider works in −180–180, so 270 shows as
                // −90, and Repeat turns −90 back into 270 when stored.
                var pitchInput = t.Rot[0] > 180f ? t.Rot[0] - 360f : t.Rot[0];
                var pitch = Slider(Loc.Tr("Kippen", "Tilt"), pitchInput, -180f, 180f, "°");
                if (!Mathf.Approximately(pitch, pitchInput))
                {
                    t.Rot[0] = Mathf.Repeat(pitch, 360);
                    // A manual tilt ends ground following. Redock then puts the piece back on the
                    // edge it was docked to, using the contacts found before this edit.
                    t.ConformToGround = false;
                    Redock(t, contacts);
                    Change(markDirty: true, rebuild: false, refreshMap: true);
                }
                // Roll uses the same signed mapping, ground-follow reset and re-dock as tilt.
                var rollInput = t.Rot[2] > 180f ? t.Rot[2] - 360f : t.Rot[2];
                var roll = Slider(Loc.Tr("Rollen", "Roll"), rollInput, -180f, 180f, "°");
                if (!Mathf.Approximately(roll, rollInput))
                {
                    t.Rot[2] = Mathf.Repeat(roll, 360);
                    t.ConformToGround = false;
                    Redock(t, contacts);
                    Change(markDirty: true, rebuild: false, refreshMap: true);
                }
                Hint(Loc.Tr("Kippen: 0 = Boden, 90 = Wand, 180 = Decke – Zwischenwerte ergeben Schrägen und Überhänge.",
                    "Tilt: 0 = floor, 90 = wall, 180 = ceiling – values in between make slopes and overhangs."));
                // For tilted pieces, walls get the front-side hint and every other tilt gets the
                // ceiling hint.
                if (tilted)
                    Hint(isWall
                        ? Loc.Tr("Die Vorderseite der Wand ist die Seite, aus der das Relief herauswächst.",
                            "The front of the wall is the side the relief grows out of.")
                        : Loc.Tr("Bei der Decke wächst das Relief nach unten – Griffe zum Hangeln.",
                            "On a ceiling the relief grows downwards – handholds to swing along."));
                // Schichtgruppe und Übergang zwischen Gruppen.
                SegmentRow(t.Segment, v => { t.Segment = v; Change(markDirty: false, rebuild: false, refreshMap: false); });
                // Segment and transition edits call Change with every flag off.
                TransitionRow(t.Segment, t.AlsoIn, v => { t.AlsoIn = v; Change(markDirty: false, rebuild: false, refreshMap: false); });
                EndSection();
            }

            if (BeginSection("terrain.size", Loc.Tr("Größe", "Size"),
                extentX.ToString("0") + " × " + extentZ.ToString("0") + " m", true, IconId.Scale))
            {
                // Form – Rechteck, Rund oder Frei (nur mit gezeichnetem Umriss).
                var shape = LorviNex.Build.TerrainShape.ShapeOf(t);
                // Free is offered only when an outline of at least six values exists; otherwise
                // only rectangle and round are listed.
                var hasLine = t.Outline != null && t.Outline.Length >= 6;
                var shapes = hasLine ? new[] { "rect", "round", "free" } : new[] { "rect", "round" };
                // Rectangle is stored as a null Shape; round and free store their names.
                InChoice(Loc.Tr("Form", "Shape"), shapes,
                    x => x == "round" ? Loc.Tr("Rund", "Round") : x == "free" ? Loc.Tr("Frei", "Free") : Loc.Tr("Rechteck", "Rectangle"),
                    x => x == shape,
                    x => { if (x == shape) return; t.Shape = x == "rect" ? null : x; Change(markDirty: false, rebuild: false, refreshMap: true); },
                    x => x == "round" ? IconId.Target : x == "free" ? IconId.Polygon : IconId.Grid);
                if (shape != "rect")
                {
                    Hint(Loc.Tr("Rund und frei: Das Raster bleibt das Rechteck drumherum – modelliert wird wie immer, gebaut nur, was im Umriss liegt. Kantengriffe und Andocken gibt es nur bei Rechtecken.",
                        "Round and free: the grid stays the rectangle around it – sculpting works as always, only what lies inside the outline is built. Edge handles and docking only exist for rectangles."));
                }
                else if (!hasLine)
                {
                    Hint(Loc.Tr("Einen freien Umriss zeichnest du mit Boden/Decke und der Form „Frei“ (Tab).",
                        "Draw a free outline with floor/ceiling and the shape “Free” (Tab)."));
                }
                Muted(Loc.Tr("Raster " + t.Size[0] + " × " + t.Size[1] + " Punkte im Abstand von " + InDec(t.CellSize, "0.#") + " m",
                    "Grid of " + t.Size[0] + " × " + t.Size[1] + " points, " + InDec(t.CellSize, "0.#") + " m apart"));
                // Width and depth are entered as extents and turned back into point counts below.
                var width = InNumber(isWall ? Loc.Tr("Länge", "Length") : Loc.Tr("Breite", "Width"), extentX, "tw", "m", null);
                var depth = InNumber(isWall ? Loc.Tr("Höhe", "Height") : Loc.Tr("Tiefe", "Depth"), extentZ, "td", "m", null);
                var cell = InNumber(Loc.Tr("Zelle", "Cell"), t.CellSize, "tc", "m",
                    Loc.Tr("Abstand der Rasterpunkte – kleiner = feineres Relief, aber mehr Rechenarbeit.", "Spacing of the grid points – smaller = finer relief, but slower to build."));
                // Cell size is held to 0.5–16 m before the point counts are derived.
                cell = Mathf.Clamp(cell, 0.5f, 16f);
                // Points equal extent / cell + 1, rounded and held to 2–241: 60 m at 2 m gives 31,
                // while 1000 m at 2 m would give 501 and is capped at 241.
                var nx = Mathf.Clamp(Mathf.RoundToInt(width / cell) + 1, 2, 241);
                var nz = Mathf.Clamp(Mathf.RoundToInt(depth / cell) + 1, 2, 241);
                // A change in either count or in the cell size resamples existing relief before
                // Size and CellSize are overwritten. Resample is given t while it still holds the
                // old grid.
                if (nx != t.Size[0] || nz != t.Size[1] || !Mathf.Approximately(cell, t.CellSize))
                {
                    // Vorhandenes Relief wird auf das neue Raster umgerechnet.
                    if (t.Heights?.Kind == "b64") t.Heights = TerrainRaster.Resample(t, nx, nz);
                    t.Size = new[] { nx, nz };
                    t.CellSize = cell;
                    Change(markDirty: false, rebuild: false, refreshMap: true);
                }

                // Quadratische Standardgrößen.
                InChoice(Loc.Tr("Quadratisch", "Square"), new (string De, int Raster, float Zelle)[]
                {
                    ("30 m", 16, 2f), ("60 m", 31, 2f), ("120 m", 61, 2f), ("240 m", 81, 3f), ("480 m", 121, 4f),
                }, x => x.De, x => t.Size[0] == x.Raster && t.Size[1] == x.Raster && Mathf.Approximately(t.CellSize, x.Zelle),
                x =>
                {
                    // Presets follow (points − 1) × cell: 16 × 2 m gives 30 m, 81 × 3 m gives 240
                    // m and 121 × 4 m gives 480 m. Picking the active preset again is ignored;
                    // otherwise heights are resampled before the size changes.
                    if (t.Size[0] == x.Raster && t.Size[1] == x.Raster && Mathf.Approximately(t.CellSize, x.Zelle)) return;
                    if (t.Heights?.Kind == "b64") t.Heights = TerrainRaster.Resample(t, x.Raster, x.Raster);
                    t.Size = new[] { x.Raster, x.Raster };
                    t.CellSize = x.Zelle;
                    Change(markDirty: false, rebuild: false, refreshMap: true);
                });
                Spacer(4);
                // The preset grid below writes into this same local, so the typed value and a
                // preset both end in the one clamp to 0–50 m and store.
                var thick = InNumber(Loc.Tr("Dicke", "Thickness"), t.Thickness, "tth", "m", null, true);
                Grid(new[] { 0f, 0.3f, 0.5f, 1f, 2f }, 5,
                    x => x <= 0f ? Loc.Tr("dünn", "thin") : InDec(x, "0.#") + " m", x => Mathf.Approximately(t.Thickness, x),
                    x => thick = x);
                if (!Mathf.Approximately(thick, t.Thickness)) { t.Thickness = Mathf.Clamp(thick, 0f, 50f); Change(markDirty: false, rebuild: false, refreshMap: true); }
                Hint(Loc.Tr("Dicke wächst hinter die Fläche: Boden nach unten, Wand nach hinten, Decke nach oben. 0 = dünne, beidseitige Fläche.",
                    "Thickness grows behind the surface: floors downwards, walls backwards, ceilings upwards. 0 = thin, two-sided surface."));

                // Ground following is offered only for untilted pieces; the orientation, tilt and
                // roll edits turn it off.
                if (!tilted)
                {
                    var follow = Toggle(Loc.Tr("Dem Untergrund folgen", "Follow the ground below"),
                        t.ConformToGround, Loc.Tr("Das Relief legt sich über die Insel darunter.", "The relief drapes over the island below."));
                    if (follow != t.ConformToGround) { t.ConformToGround = follow; Change(markDirty: false, rebuild: false, refreshMap: true); }
                }
                EndSection();
            }

            // Andocken an Nachbarkanten.
            var dockSummary = (tools.DockEnabled ? Loc.Tr("an", "on") : Loc.Tr("aus", "off"))
                + (neighbors.Count > 0
                    ? Loc.Tr(" · " + neighbors.Count + " Nachbarn", " · " + neighbors.Count + " neighbors")
                    : "");
            if (BeginSection("terrain.dock", Loc.Tr("Andocken", "Docking"), dockSummary, false, IconId.Layers))
            {
                // The dock toggle is written back to the tools on every draw.
                tools.DockEnabled = Toggle(Loc.Tr("Beim Ziehen an Nachbarkanten einrasten", "Snap to neighboring edges while dragging"), tools.DockEnabled,
                    Loc.Tr("Die Nähte zu den Nachbarn werden dabei angeglichen.", "Seams to neighboring pieces are matched too."));
                if (neighbors.Count > 0)
                {
                    // Neighbour indices are shown by their terrain Ids.
                    KeyValue(Loc.Tr("Genäht mit", "Stitched to"),
                        string.Join(", ", neighbors.Select(n => EditorSession.Map.Terrain[n].Id)));
                    if (Button(Loc.Tr("Kanten an Nachbarn angleichen", "Match edges to neighbors"), false, IconId.Refresh,
                        Loc.Tr("Randhöhen dieses Stücks an die der Nachbarn anpassen", "Adjust this piece's edge heights to its neighbors")))
                    Later(() =>
                    {
                        // Commit and the mesh refresh happen only after a successful stitch, in
                        // that order.
                        if (!tools.StitchSelectedFromNeighbors()) return;
                        EditorSession.Commit();
                        EditorSession.RefreshTerrainMesh(EditorSession.SelectedIndex);
                    });
                }
                else
                {
                    Muted(Loc.Tr("Kein bündiger Nachbar.", "No flush neighbor."));
                    Hint(Loc.Tr("Kantengriffe: entlang des Stücks ziehen erweitert es, abgewinkelt herausgezogen baut es Wand, Decke oder Boden an.", "Edge handles: drag along the piece to extend it, out at an angle to attach a wall, ceiling or floor."));
                }
                // Docking to an edge needs at least one other terrain piece in the map.
                if (EditorSession.Map.Terrain.Count > 1)
                {
                    var docking = tools.Current == EditorTools.Tool.Dock;
                    if (Button(docking ? Loc.Tr("Andocken abbrechen  (K)", "Cancel docking  (K)") : Loc.Tr("An Kante andocken …  (K)", "Dock to an edge …  (K)"),
                        docking, IconId.Target, Loc.Tr("Danach eine leuchtende Kante anklicken – das Stück setzt sich daran.", "Then click a highlighted edge – the piece attaches to it.")))
                    {
                        // The same button cancels docking by returning to the select tool.
                        if (docking) tools.SetTool(EditorTools.Tool.Select);
                        else tools.BeginDock();
                    }
                }
                EndSection();
            }

            var matSum = InMatSummary(t.Material, t.Surface);
            if (BeginSection("terrain.material", Loc.Tr("Material & Oberfläche", "Material & surface"), matSum, false, IconId.Tiles))
            {
                MatPicker(MatForTerrain(t));
                Hint(Loc.Tr("Bestimmt auch das Schrittgeräusch.", "Also sets the footstep sound."));
                Spacer(4);
                InSurface(t.Surface, v => { t.Surface = v; Change(markDirty: false, rebuild: false, refreshMap: true); });
                EndSection();
            }

            // The relief section appears only for sculpted heights.
            if (hasHeights && t.Heights != null && BeginSection("terrain.relief", Loc.Tr("Relief", "Relief"),
                InDec(t.Heights.Min, "0.#") + " … " + InDec(t.Heights.Max, "0.#") + " m", false, IconId.Sculpt))
            {
                KeyValue(Loc.Tr("Höhen", "Heights"), InDec(t.Heights.Min, "0.#") + " … " + InDec(t.Heights.Max, "0.#") + " m");
                // Clearing replaces the heights with a flat spec at 0 m.
                if (Button(Loc.Tr("Relief löschen (wieder flach)", "Clear relief (make flat)"), Btn.Danger, IconId.Trash,
                    Loc.Tr("Entfernt alles Modellierte – Strg+Z holt es zurück.", "Removes all sculpting – Ctrl+Z brings it back.")))
                { t.Heights = new HeightSpec { Kind = "flat", Height = 0f }; Change(markDirty: false, rebuild: false, refreshMap: true); }
                EndSection();
            }
            // The look, motion and timing editors receive setters that assign the new value back
            // to t.
            DrawLook(t.Look, v => t.Look = v, "look");
            DrawMotion(t.Motion, v => t.Motion = v, "t");
            DrawWhen(t.When, v => t.When = v, "t");
        }

        // Nach Kippen oder Rollen die Fläche wieder an die Kante setzen, an der sie angedockt war.
        private static void Redock(TerrainSpec t, List<(int edge, int other)> contacts)
        {
            // There is nothing to do when the piece had no contacts; only the first contact is
            // used.
            if (contacts == null || contacts.Count == 0) return;
            // The spec is looked up in the map's terrain list, and a piece not found there is left
            // untouched.
            var index = EditorSession.Map.Terrain.IndexOf(t);
            if (index < 0) return;
            var docked = TerrainDock.DockToEdge(EditorSession.Map, index, contacts[0].edge, contacts[0].other,
                out var dockedOrigin, out var dockedRot);
            // If DockToEdge fails, the new rotation stays and the origin is unchanged. On success,
            // the origin is copied into a fresh array and the whole rotation is replaced.
            if (!docked) return;
            t.Origin = new[] { dockedOrigin.x, dockedOrigin.y, dockedOrigin.z };
            t.Rot = dockedRot;
        }

        /// <summary>
        /// Any value other than wall or ceiling is labelled as floor.
        /// </summary>
        private static string InOrientationLabel(string orientation) => orientation == "wall" ? Loc.Tr("Wand", "Wall") : orientation == "ceiling" ? Loc.Tr("Decke", "Ceiling") : Loc.Tr("Boden", "Floor");
    }
}
