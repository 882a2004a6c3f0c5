/*
 * Builds the inspector panel for one rock mass in immediate-mode style: each draw pass reads the
 * rock's fields into widgets and writes back any value the user changed. The panel covers the rock
 * tools (sculpt, drill, room, brush), scatter areas and saving the mass as a custom rock. It also
 * has collapsible sections for placement, material, darkness and the ordered list of build steps.
 * Edits to values apply at once and are followed by Change. Structural edits such as adding,
 * moving or deleting steps, saving, and creating scatter areas are queued through Later, so the
 * list being drawn is not changed in the middle of the pass. DrawRockOp draws one step card and is
 * called only from the build-step loop in DrawRock.
 */
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor;

// The rock inspector (placement, material, darkness and build steps of a rock mass).
internal sealed partial class EditorUi
{
    private void DrawRock(RockSpec r)
    {
        // Ops is filled in here so that the header count, the step loop and the stroke count below
        // can use it without null checks.
        r.Ops ??= new List<RockOp>();
        // The header subtitle shows the box size in whole metres and the total step count, painted
        // strokes included. For example, a 120×40×80 box with 5 steps reads "120 × 40 × 80 m · 5
        // steps".
        InspectorHeader(Loc.Tr("Felsmasse", "Rock mass"), r.Id,
            Loc.Tr($"{InAt(r.Size, 0, 0):0} × {InAt(r.Size, 1, 0):0} × {InAt(r.Size, 2, 0):0} m · {r.Ops.Count} Schritte",
                   $"{InAt(r.Size, 0, 0):0} × {InAt(r.Size, 1, 0):0} × {InAt(r.Size, 2, 0):0} m · {r.Ops.Count} steps"),
            IconId.Island);
        // The per-object action row only appears when exactly this one object is selected.
        if (EditorSession.Selection.Count == 1) Actions();

        // The planet row is only bound to this rock's planet for a single selection; with several
        // objects selected it gets null.
        InPlanet(EditorSession.Selection.Count == 1 ? r.Planet : null, null);

        // Tools is read once into a local, so the deferred lambdas below capture the same
        // instance.
        var tools = Tools;
        // The sculpt button is hidden while sculpting is already active, so it can only switch
        // into that tool.
        if (tools.Current != EditorTools.Tool.Sculpt &&
            Button(Loc.Tr("Modellieren  (B)", "Sculpt  (B)"), Btn.Primary, IconId.Sculpt,
                Loc.Tr("Felsoberfläche sanft anheben, absenken oder glätten – wie Gelände modellieren.",
                       "Gently raise, lower or smooth the rock surface – like sculpting terrain.")))
            tools.SetTool(EditorTools.Tool.Sculpt);
        // These three buttons act as toggles. Clicking the active tool falls back to Select, and
        // clicking another tool switches to it.
        Grid(new[]
        {
            (EditorTools.Tool.Drill, Loc.Tr("Tunnel bohren", "Drill tunnel"), IconId.Route),
            (EditorTools.Tool.RockRoom, Loc.Tr("Raum aushöhlen", "Carve room"), IconId.Room),
            (EditorTools.Tool.RockBrush, Loc.Tr("Pinsel", "Brush"), IconId.Sculpt),
        }, 3, x => x.Item2, x => tools.Current == x.Item1, x =>
            tools.SetTool(tools.Current == x.Item1 ? EditorTools.Tool.Select : x.Item1));
        if (tools.Current == EditorTools.Tool.RockBrush)
        {
            // Brush modes are only offered while the rock brush is active, and picking a mode also
            // fixes up the radius.
            Grid(RockBrushModes, 3, EditorTools.RockBrushName, x => tools.RockBrush == x,
                x =>
                {
                    // A lift mode bumps any radius under 6 m up to 12 m, and the next line then
                    // caps it at the mode's maximum. For example, a radius of 3 becomes 12, then
                    // min(12, RockBrushMax), while a radius of 8 stays 8.
                    tools.RockBrush = x;
                    // Lifting needs a broad brush; the radius never exceeds the mode's maximum.
                    if (EditorTools.IsLift(x) && tools.RockBrushRadius < 6) tools.RockBrushRadius = 12f;
                    tools.RockBrushRadius = Mathf.Min(tools.RockBrushRadius, tools.RockBrushMax);
                }, live: true);
            // The slider range is tied to RockBrushMax, so switching modes can shrink the allowed
            // range.
            var s = Slider(Loc.Tr("Pinselgröße", "Brush size"), tools.RockBrushRadius, 0.5f, tools.RockBrushMax, "m");
            // The radius is written only on a real change and is rounded to 0.1 m steps, so
            // dragging to 3.47 stores 3.5. The same change-check-then-round pattern is used by
            // every slider below.
            if (!Mathf.Approximately(s, tools.RockBrushRadius))
                tools.RockBrushRadius = Mathf.Round(s * 10f) / 10f;
            if (EditorTools.IsLift(tools.RockBrush))
            {
                // Lift height only matters for the lift modes, so this slider is shown only for
                // them. It ranges from 0.1 to 10 m and is stored in 0.1 m steps.
                var lift = Slider(Loc.Tr("Höhe je Strich", "Height per stroke"), tools.RockLiftHeight, 0.1f, 10f, "m");
                if (!Mathf.Approximately(lift, tools.RockLiftHeight))
                    tools.RockLiftHeight = Mathf.Round(lift * 10f) / 10f;
                Muted(Loc.Tr("Hebt die Felsoberfläche unter dem Strich sanft an bzw. senkt sie ab – zum " +
                             "Rand weich auslaufend, oben nach oben, an Wänden nach außen. Mehrere Striche addieren " +
                             "sich. Umschalt kehrt um.",
                    "Gently raises or lowers the rock surface under the stroke – fading out softly to the edge, " +
                    "up on top, outwards on walls. Several strokes add up. Shift reverses."));
            }
            else
                Muted(Loc.Tr("Auf die Felswand malen (auch von innen). Umschalt kehrt auftragen/abtragen um, " +
                             "[ ] oder Umschalt+Rad = Größe.",
                    "Paint on the rock face (inside too). Shift swaps build up/carve, [ ] or Shift+wheel = size."));
        }

        // Drilling and the build/carve brush: the cross-section shape of the tunnel or stroke.
        if (tools.Current == EditorTools.Tool.Drill ||
            (tools.Current == EditorTools.Tool.RockBrush &&
             (tools.RockBrush == EditorTools.RockBrushMode.Build ||
              tools.RockBrush == EditorTools.RockBrushMode.Sub)))
        {
            // The profile grid is shown for drilling and for the Build and Sub brush modes, the
            // two tools that sweep a cross-section.
            InCaption(Loc.Tr("Querschnitt", "Cross-section"),
                Loc.Tr("Form des Tunnels bzw. Pinselstrichs quer zur Laufrichtung – Spitzbogen und Dreieck " +
                       "stehen aufrecht.",
                    "Shape of the tunnel or brush stroke across its path – pointed arch and triangle stand upright."));
            // The round profile is stored as null, and null is shown as round. Choosing round
            // therefore clears RockProfile instead of saving the string.
            Grid(RockBuilder.Profiles.All, 3, RockBuilder.Profiles.Label,
                x => (tools.RockProfile ?? "round") == x,
                x => tools.RockProfile = x == "round" ? null : x, live: true);
        }

        // Live preview: the unfinished tunnel or room is cut into the rock while you aim.
        if (tools.Current == EditorTools.Tool.Drill ||
            tools.Current == EditorTools.Tool.RockRoom)
        {
            // The preview toggle is only offered for the two tools that cut shapes while aiming.
            bool pv = Toggle(Loc.Tr("Vorschau im Fels", "Preview in the rock"), tools.RockPreview,
                Loc.Tr("Schneidet Raum bzw. Tunnel schon beim Zielen probehalber in den Fels – ein Klick " +
                       "übernimmt ihn. Liegt die Form ganz im Fels, sieht man sie von außen nicht: dann " +
                       "zeigt das Schild „ganz im Fels“.",
                    "Cuts the room or tunnel into the rock while you aim – a click keeps it. If the shape " +
                    "is fully inside the rock you can't see it from outside: the label then says " +
                    "“fully inside”."));
            // The state is written only when the toggle flips. Turning the preview off also
            // removes any shape already cut, so no trial cut stays behind in the rock.
            if (pv != tools.RockPreview)
            {
                tools.RockPreview = pv;
                if (!pv) tools.ClearRockPreview();
            }
        }

        Hint(Loc.Tr("Bohren: mit der Kamera durch den Fels fliegen und klicken – jeder Punkt liegt vor " +
                    "der Kamera (Abstand Strg+Rad), Radius Umschalt+Rad, Enter bohrt, Rücktaste nimmt zurück. " +
                    "Raum: genauso, Klick hebt aus (Tab = rund/eckig/frei).",
            "Drill: fly the camera through the rock and click – each point sits in front of the camera " +
            "(distance Ctrl+wheel), radius Shift+wheel, Enter drills, Backspace undoes a point. Room: same, " +
            "a click carves it (Tab = round/box/free)."));

        // One click creates a scatter area on exactly this mass; the first brush stroke then only
        // selects what actually lies on the painted surface. Several areas can share the surface.
        if (EditorSession.Selection.Count == 1)
        {
            // The selected index is captured now because the Later lambda runs after this pass,
            // when the selection may already differ.
            int rockIndex = EditorSession.SelectedIndex;
            if (Button(Loc.Tr("Streufläche auf diese Felsmasse", "Scatter area on this rock mass"), Btn.Normal, IconId.Pencil,
                Loc.Tr("Neue Fläche auf genau dieser Felsmasse – danach auf den Fels malen, wo etwas wachsen " +
                       "oder liegen soll (Oberseite, Wände, Überhänge).",
                    "New area on exactly this rock mass – then paint on the rock where things should grow or lie " +
                    "(top, walls, overhangs).")))
                Later(() =>
                {
                    // A negative result from MakeRockScatter means no area was made; only on
                    // success is the paint tool switched on and the message shown.
                    if (EditorSession.MakeRockScatter(rockIndex) >= 0)
                    {
                        tools.SetTool(EditorTools.Tool.ScatterPaint);
                        EditorSession.Say(Loc.Tr("Fläche angelegt (ganze Felsmasse) – jetzt auf den Fels " +
                                                 "malen, der erste Strich wählt nur das Bemalte. Bausteine im " +
                                                 "Inspektor wählen.",
                            "Area created (whole rock mass) – now paint on the rock, the first stroke selects " +
                            "only what you paint. Pick blocks in the Inspector."), 5f);
                    }
                });
            // Existing scatter areas are listed by index into Map.Scatters. No entry is ever shown
            // as active, and a click queues selecting that scatter.
            var existing = EditorSession.RockScattersOf(r.Id);
            if (existing.Count > 0)
                Grid(existing.ToArray(), 2,
                    i => EditorSession.Map.Scatters[i].Name,
                    _ => false,
                    i => Later(() => EditorSession.Select(ForgeTag.Kind.Scatter, i)), live: true);

            // Save the mass as a reusable custom rock – a block in "Custom rocks" that
            // travels with the map (editor + players).
            Divider();
            InCaption(Loc.Tr("Eigener Fels", "Custom rock"),
                Loc.Tr("Diese Form als Baustein speichern – Bausteinliste › „Eigene Felsen“, auf allen " +
                       "Karten. Setzen, drehen, skalieren und streuen wie jeden Fels; die Karte trägt ihn " +
                       "selbst (Mitspieler bekommen ihn mit). Gespeichert wird immer neu – zum Ändern den " +
                       "alten in der Bausteinliste löschen.",
                    "Save this shape as a block – block list › “Custom rocks”, on every map. Place, rotate, scale " +
                    "and scatter it like any rock; the map carries it itself (other players get it too). " +
                    "Saving always creates a new one – to change it, delete the old one in the block list."));
            // _crNameFor remembers which rock the name field belongs to. When another rock is
            // shown, the field is filled again with that rock's id.
            if (_crNameFor != r.Id) { _crNameFor = r.Id; _crName = r.Id; }
            // The typed name is kept in _crName between passes, so it survives redraws until a
            // save or a switch to another rock.
            _crName = TextRow(Loc.Tr("Name", "Name"), _crName, "crname");
            // A blank name falls back to the rock id, and other names are trimmed.
            string saveName = string.IsNullOrWhiteSpace(_crName) ? r.Id : _crName.Trim();
            // TargetId gives the id the save will actually use. If it differs from the plain slug
            // of the name, the slug is already taken, and the user is told the id that will be
            // used instead.
            string willBe = CustomRocks.TargetId(EditorSession.Map, saveName);
            if (willBe != CustomRocks.Slug(saveName))
                Muted(Loc.Tr("Der Name ist schon vergeben – wird als „" + willBe + "“ gespeichert.",
                             "That name is taken – it will be saved as “" + willBe + "”."));
            // The save is queued through Later and uses the rockIndex and saveName captured in
            // this pass.
            if (Button(Loc.Tr("Als eigenen Fels speichern", "Save as custom rock"), Btn.Normal, IconId.Box, null, 28f))
                Later(() =>
                {
                    // SaveFrom returns null on failure and puts the reason in note. On success,
                    // note may still hold an extra remark, which is put in front of the success
                    // message.
                    string id = CustomRocks.SaveFrom(EditorSession.Map, rockIndex, saveName, out string note);
                    if (id == null) { EditorSession.Say(Loc.Tr("Speichern ging nicht: ", "Couldn't save: ") + note, 5f); return; }
                    _paletteDirty = true; // the palette lists it on next open
                    // Clearing _crNameFor makes the next pass fill the field again from the rock
                    // id instead of keeping the name just used.
                    _crNameFor = null; // default a fresh name next time
                    Change();
                    EditorSession.Say((note != null ? note + " · " : "") +
                        Loc.Tr("Eigener Fels „" + id + "“ gespeichert – Bausteinliste › Eigene Felsen.",
                               "Custom rock “" + id + "” saved – block list › Custom rocks."), 5f);
                });
        }

        // The collapsed header shows the segment only when Segment is 0 or more, plus the Y
        // position in whole metres and the grid cell size.
        if (BeginSection("rock.place", Loc.Tr("Lage & Kasten", "Placement & box"),
            (r.Segment >= 0 ? InSegmentShort(r.Segment) + " · " : "") +
            $"Y {InAt(r.Pos, 1, 0):0} m · {Loc.Tr("Raster", "grid")} {UiNum(r.Cell, "0.#")} m", true, IconId.Move))
        {
            // A rename happens only for a non-blank name that differs from the current id, so the
            // id can never become empty through this field.
            string newId = TextRow(Loc.Tr("Name", "Name"), r.Id, "rid");
            if (newId != r.Id && !string.IsNullOrWhiteSpace(newId))
            {
                // References and surface assets follow the rename.
                EditorSession.RenameRockRefs(r.Id, newId);
                // References and surface data are renamed while they are still keyed by the old
                // id; the rock's own id is changed last.
                RockSurface.Rename(r.Id, newId);
                r.Id = newId;
                Change();
            }
            SegmentRow(r.Segment, v => { EditorSession.SetRockSegment(r, v); Change(); });
            TransitionRow(r.Segment, r.AlsoIn, v => { EditorSession.SetRockSegment(r, r.Segment, v, true); Change(); });
            // Moving the center uses a Change call with an extra leading argument that the other
            // edits here do not pass.
            Vector3Row(Loc.Tr("Mitte", "Center"), r.Pos, "rpos", v => { r.Pos = v; Change(true, bounds: true); });
            InSize3(Loc.Tr("Kasten", "Box"), r.Size, "rsz", v =>
            {
                // Each box axis is clamped to 4–4000 m, so typing 2 stores 4 and typing 5000
                // stores 4000.
                r.Size = new[] { Mathf.Clamp(v[0], 4f, 4000f),
                    Mathf.Clamp(v[1], 4f, 4000f),
                    Mathf.Clamp(v[2], 4f, 4000f) };
                Change(bounds: true);
            });
            float cell = Slider(Loc.Tr("Raster", "Grid"), r.Cell, 0.5f, 8f, "m");
            // The grid cell is stored in quarter-metre steps, so 1.13 becomes round(4.52)/4 =
            // 1.25.
            if (!Mathf.Approximately(cell, r.Cell)) { r.Cell = Mathf.Round(cell * 4f) / 4f; Change(bounds: true); }
            // The first factor is cast to long, so the whole product is worked out in long. A 4000
            // m box at 0.5 m cells has 8000³ = 5.12×10¹¹ cells, which would overflow int.
            long cells = (long)Mathf.CeilToInt(InAt(r.Size, 0, 1f) / r.Cell) *
                         Mathf.CeilToInt(InAt(r.Size, 1, 1f) / r.Cell) *
                         Mathf.CeilToInt(InAt(r.Size, 2, 1f) / r.Cell);
            // The count is shown in thousands. For example, a 100×50×100 box with 1 m cells has
            // 500,000 cells and reads "500k cells".
            Muted(Loc.Tr($"{cells / 1000f:0} Tsd. Zellen – feiner = schönere Wände, aber teurer (bis 12 Mio).",
                         $"{cells / 1000f:0}k cells – finer = nicer walls, but costlier (up to 12 M)."));
            Hint(Loc.Tr("Nichts ragt über den Kasten hinaus – dort wird der Fels glatt abgeschnitten. Pinsel, " +
                        "Tunnel und Räume lassen ihn von selbst mitwachsen. Verschieben bewegt die ganze Masse " +
                        "samt Tunneln.",
                "Nothing sticks out of the box – the rock is cut flat there. Brush, tunnels and rooms grow it " +
                "automatically. Moving shifts the whole mass including tunnels."));
            // The cell size is formatted once and used in both language versions of the thin-wall
            // hint.
            string rscell = UiNum(r.Cell, "0.##");
            Hint(Loc.Tr("Wird die Wand zwischen Tunnel oder Raum und der Außenseite dünner als " + rscell +
                        " m (eine Rasterzelle), fällt sie ganz weg – mit glatter Kante statt löchriger Haut. " +
                        "Feineres Raster hält dünnere Wände.",
                "If the wall between a tunnel or room and the outside gets thinner than " + rscell +
                " m (one grid cell), it is removed entirely – a clean edge instead of a holey skin. " +
                "A finer grid keeps thinner walls."));
            // An id of null is looked up as an empty string, so the dictionary lookup always gets
            // a key. The note only appears if the last build actually removed thin walls for this
            // rock.
            if (RockBuilder.LastStats.TryGetValue(r.Id ?? "", out var rst) && rst.ThinRemoved > 0)
                Muted(Loc.Tr($"Beim letzten Bau fielen dünne Wände an {rst.ThinRemoved} Rasterpunkten weg.",
                             $"The last build removed thin walls at {rst.ThinRemoved} grid points."));
            EndSection();
        }

        // The material summary is computed before BeginSection because the collapsed header needs
        // it too.
        string matSummary = InMatSummary(r.Material, r.Surface);
        if (BeginSection("rock.look", Loc.Tr("Material & Oberfläche", "Material & surface"),
            matSummary + " · " + Loc.Tr("rau " + UiNum(r.Rough, "0.#") + " m", "rough " + UiNum(r.Rough, "0.#") + " m"),
            false, IconId.Tiles))
        {
            MatPicker(MatForRock(r));
            Spacer(4f);
            // A surface change uses the same bounds change as the shape edits.
            InSurface(r.Surface, v => { r.Surface = v; Change(bounds: true); });
            Spacer(4f);
            var rough = Slider(Loc.Tr("Rauheit", "Roughness"), r.Rough, 0f, 3f, "m");
            // Roughness ranges from 0 to 3 m and is stored in 0.1 m steps.
            if (!Mathf.Approximately(rough, r.Rough)) { r.Rough = Mathf.Round(rough * 10f) / 10f; Change(bounds: true); }
            var rsize = Slider(Loc.Tr("Größe der Unebenheiten", "Bump size"), r.RoughSize, 1f, 20f, "m");
            // Bump size is stored in half-metre steps, so 7.3 becomes round(14.6)/2 = 7.5.
            if (!Mathf.Approximately(rsize, r.RoughSize)) { r.RoughSize = Mathf.Round(rsize * 2f) / 2f; Change(bounds: true); }
            Hint(Loc.Tr("Bis zu ⅔ der Unebenheitsgröße schiebt die Rauheit die Fläche nur vor und zurück. " +
                        "Darüber entstehen Überhänge und lose Splitter; dort gilt die äußere, mindestens eine Zelle " +
                        "dicke Lage. Unebenheiten unter zwei Rasterzellen kann das Raster nicht sauber abbilden.",
                "Up to ⅔ of the bump size, roughness only pushes the surface in and out. Beyond that, overhangs " +
                "and loose splinters appear; there the outer layer at least one cell thick wins. Bumps smaller " +
                "than two grid cells cannot be shown cleanly by the grid."));
            EndSection();
        }

        // The collapsed header shows the remaining light as a percentage (a DarkLight of 0.25
        // reads "25 %"), or "off" when darkness is disabled.
        if (BeginSection("rock.dark", Loc.Tr("Innen dunkel", "Dark inside"),
            r.Dark ? Loc.Tr("Restlicht " + UiNum(r.DarkLight * 100f, "0") + " %",
                            "light " + UiNum(r.DarkLight * 100f, "0") + " %") : Loc.Tr("aus", "off"),
            false, IconId.Sun))
        {
            bool dk = Toggle(Loc.Tr("Höhlen werden dunkel", "Caves get dark"), r.Dark, Loc.Tr("Tunnel und Räume werden dunkler, je weiter man hineingeht.", "Tunnels and rooms get darker the further you go in."));
            if (dk != r.Dark) { r.Dark = dk; Change(bounds: true); }
            // The darkness settings are only shown while darkness is on; their stored values are
            // kept while it is off.
            if (r.Dark)
            {
                var dl = Slider(Loc.Tr("Restlicht", "Remaining light"), r.DarkLight, 0f, 1f, "");
                // Remaining light is a 0–1 fraction stored in 0.01 steps.
                if (!Mathf.Approximately(dl, r.DarkLight)) { r.DarkLight = Mathf.Round(dl * 100f) / 100f; Change(bounds: true); }
                var de = Slider(Loc.Tr("Übergang am Eingang", "Fade at the entrance"), r.DarkEdge, 1f, 40f, "m");
                // The entrance fade ranges from 1 to 40 m and is stored in whole metres.
                if (!Mathf.Approximately(de, r.DarkEdge)) { r.DarkEdge = Mathf.Round(de); Change(bounds: true); }
                Hint(Loc.Tr("Gemessen wird der Weg durch die Höhle vom Eingang aus – um Ecken wird es schneller dunkel " +
                            "als in einem geraden Tunnel. Kammern ohne Ausgang sind ganz dunkel. Taschenlampen leuchten " +
                            "weiter; von außen sieht der Eingang genauso dunkel aus.",
                    "Measured along the way through the cave from the entrance – around corners it gets dark faster than " +
                    "in a straight tunnel. Chambers without an exit are fully dark. Flashlights keep shining; from " +
                    "outside the entrance looks just as dark."));
            }
            EndSection();
        }

        if (BeginSection("rock.ops", Loc.Tr("Bauschritte", "Build steps"), r.Ops.Count.ToString(), true, IconId.Layers))
        {
            if (r.Ops.Count == 0) Muted(Loc.Tr("Noch leer – unten einen Block hinzufügen.", "Empty – add a block below."));
            // The loop runs over the full Ops list, so the index passed to DrawRockOp refers to
            // that full list, strokes included. Card numbers therefore follow list positions and
            // can skip the numbers of hidden strokes.
            for (int i = 0; i < r.Ops.Count; i++)
            {
                var o = r.Ops[i];
                // Painted strokes can be many, so they are counted on one summary card instead of
                // each getting a card; null steps are not treated as strokes and get no card.
                if (o == null || o.Brush == true) continue; // painted strokes get their own summary line below
                DrawRockOp(r, i);
            }
            // The count uses ?. so that null entries are skipped instead of causing an error.
            int strokes = r.Ops.Count(o => o?.Brush == true);
            if (strokes > 0)
            {
                BeginCard();
                var bl = Line(22f);
                Lbl(new Rect(bl.x, bl.y, bl.width - 30f, bl.height), Loc.Tr($"Pinselstriche: {strokes}", $"Brush strokes: {strokes}"), _labelBold);
                // Removing all strokes is queued and takes out only the brush entries, keeping
                // every other step in order.
                if (ButtonAt(new Rect(bl.xMax - 24f, bl.y, 24f, bl.height), "", _ghost, IconId.Trash, Loc.Tr("Alle Pinselstriche entfernen", "Remove all brush strokes")))
                    Later(() => { r.Ops.RemoveAll(o => o?.Brush == true); Change(bounds: true); });
                Muted(Loc.Tr("Auftragen, abtragen, glätten, anheben, absenken – Strg+Z nimmt den letzten Strich zurück.", "Build up, carve, smooth, raise, lower – Ctrl+Z undoes the last stroke."));
                EndCard();
            }
            Spacer(2f);
            InCaption(Loc.Tr("Hinzufügen", "Add"), null);
            // Both buttons append a new step at the end of the list with preset values. Because
            // order matters, the new block fills in over any earlier tunnels it overlaps.
            Grid(new[] { ("box", Loc.Tr("+ Felsblock", "+ Rock block")), ("sphere", Loc.Tr("+ Felskuppel", "+ Rock dome")) }, 2, x => x.Item2, x => false, x =>
            {
                Later(() =>
                {
                    // The block is a 16×10×16 m box at the center with 3 m rounding and 3 m blend.
                    // The dome is an 18×12×18 m sphere raised 4 m, with 4 m blend.
                    r.Ops.Add(x.Item1 == "box"
                        ? new RockOp { Op = "add", Shape = "box", Pos = new float[] { 0, 0, 0 }, Size = new[] { 16f, 10f, 16f }, Round = 3f, Blend = 3f }
                        : new RockOp { Op = "add", Shape = "sphere", Pos = new float[] { 0, 4f, 0 }, Size = new[] { 18f, 12f, 18f }, Blend = 4f });
                    Change(bounds: true);
                });
            }, live: true);
            Hint(Loc.Tr("Reihenfolge zählt: Ein Block nach dem Tunnel füllt ihn wieder auf. Positionen sind relativ zur Mitte der Felsmasse.", "Order matters: a block after a tunnel fills it again. Positions are relative to the rock mass center."));
            EndSection();
        }
    }

    /// <summary>
    /// Draws the card for build step i of rock r. The card has a title from the shape and
    /// operation, reorder and delete buttons, a fill/carve switch and shape-specific sliders. Field
    /// edits are written straight into the step, while moves and deletion are queued through Later
    /// and re-check the list when they run.
    /// </summary>
    private void DrawRockOp(RockSpec r, int i)
    {
        var o = r.Ops[i];
        // Only the exact string "sub" counts as carving. Anything else, including null, is treated
        // as filling.
        bool sub = o.Op == "sub";
        // A tube is always titled Tunnel. Sphere and prism titles depend on carving, and every
        // other shape falls back to the block or box-room title.
        string title = o.Shape switch { "tube" => Loc.Tr("Tunnel", "Tunnel"), "sphere" => sub ? Loc.Tr("Raum rund", "Round room") : Loc.Tr("Felskuppel", "Rock dome"), "prism" => sub ? Loc.Tr("Raum frei", "Free room") : Loc.Tr("Felsform", "Rock shape"), _ => sub ? Loc.Tr("Raum eckig", "Box room") : Loc.Tr("Felsblock", "Rock block") };
        BeginCard();
        var cl = Line(22f);
        Lbl(new Rect(cl.x, cl.y, cl.width - 84f, cl.height), $"{i + 1}. {title}", _labelBold);
        int idx = i; // index captured for the deferred reorder/delete
        // The up button only appears after the first step. When it runs, it checks the index
        // again, because earlier queued actions may have shortened the list.
        if (i > 0 && ButtonAt(new Rect(cl.xMax - 78f, cl.y, 24f, cl.height), "", _ghost, IconId.ChevronUp, Loc.Tr("Früher ausführen", "Run earlier")))
            Later(() => { if (idx < r.Ops.Count) { var x = r.Ops[idx]; r.Ops.RemoveAt(idx); r.Ops.Insert(idx - 1, x); Change(bounds: true); } });
        // The down button only appears before the last step. Its check needs idx + 1 to still be
        // in range.
        if (i < r.Ops.Count - 1 && ButtonAt(new Rect(cl.xMax - 52f, cl.y, 24f, cl.height), "", _ghost, IconId.ChevronDown, Loc.Tr("Später ausführen", "Run later")))
            Later(() => { if (idx + 1 < r.Ops.Count) { var x = r.Ops[idx]; r.Ops.RemoveAt(idx); r.Ops.Insert(idx + 1, x); Change(bounds: true); } });
        // Deletion only happens if the same step object is still at idx. This stops a removal from
        // hitting a different step after the list has shifted.
        if (ButtonAt(new Rect(cl.xMax - 24f, cl.y, 24f, cl.height), "", _ghost, IconId.Trash, Loc.Tr("Schritt entfernen", "Remove step")))
            Later(() => { if (idx < r.Ops.Count && r.Ops[idx] == o) { r.Ops.RemoveAt(idx); Change(bounds: true); } });
        // A null Op is shown as fill, and Op is only written when the choice actually changes.
        Grid(new[] { ("add", Loc.Tr("Fels auffüllen", "Fill rock")), ("sub", Loc.Tr("Aushöhlen", "Carve out")) }, 2, x => x.Item2, x => (o.Op ?? "add") == x.Item1, x => { if (o.Op != x.Item1) { o.Op = x.Item1; Change(bounds: true); } }, live: true);
        if (o.Shape == "tube")
        {
            // The slider edits only the first radius and falls back to 2 m when none is set.
            // Moving it replaces Radii with a single-entry array rounded to 0.1 m.
            float rad = (o.Radii != null && o.Radii.Length > 0) ? o.Radii[0] : 2f;
            var rd = Slider(Loc.Tr("Radius", "Radius"), rad, 0.6f, 15f, "m");
            if (!Mathf.Approximately(rd, rad)) { o.Radii = new[] { Mathf.Round(rd * 10f) / 10f }; Change(bounds: true); }
            // Here the profile is run through Normalize before comparing. Choosing round stores
            // null, just like the drill tool's profile.
            Grid(RockBuilder.Profiles.All, 3, RockBuilder.Profiles.Label,
                 x => (RockBuilder.Profiles.Normalize(o.Profile) ?? "round") == x,
                 x => { var p = x == "round" ? null : x; if (o.Profile != p) { o.Profile = p; Change(bounds: true); } }, live: true);
            // Tube points are not edited here, only counted; a missing list counts as 0.
            Muted(Loc.Tr($"{o.Points?.Count ?? 0} Punkte", $"{o.Points?.Count ?? 0} points"));
        }
        else
        {
            // A missing center is first replaced in place with a zero vector, so the row always
            // has three components to show.
            Vector3Row(Loc.Tr("Mitte", "Center"), o.Pos ??= new float[3], "rop" + i, v => { o.Pos = v; Change(bounds: true); });
            if (o.Shape == "prism")
            {
                // A prism's height is read from Size[1], with 5 m as the fallback when it is not
                // set.
                float ph = InAt(o.Size, 1, 5f);
                var hd = Slider(Loc.Tr("Höhe", "Height"), ph, 1f, 40f, "m");
                // Changing the height replaces Size with {0, h, 0} in half-metre steps, so 12.3
                // becomes 12.5.
                if (!Mathf.Approximately(hd, ph)) { o.Size = new[] { 0f, Mathf.Round(hd * 2f) / 2f, 0f }; Change(bounds: true); }
            }
            else
            {
                // A missing size starts at 10×10×10 m. Each axis is clamped to 0.5–4000 m; for
                // spheres the label reads as a diameter.
                InSize3(o.Shape == "sphere" ? Loc.Tr("Durchmesser", "Diameter") : Loc.Tr("Maße", "Size"), o.Size ??= new[] { 10f, 10f, 10f }, "ros" + i, v => { o.Size = new[] { Mathf.Clamp(v[0], 0.5f, 4000f), Mathf.Clamp(v[1], 0.5f, 4000f), Mathf.Clamp(v[2], 0.5f, 4000f) }; Change(bounds: true); });
            }
            // Edge rounding and rotation for blocks and free shapes.
            if (o.Shape == "box" || o.Shape == "prism")
            {
                float rd = Slider(Loc.Tr("Kanten runden", "Round edges"), o.Round, 0f, 10f, "m");
                // Edge rounding ranges from 0 to 10 m in half-metre steps.
                if (!Mathf.Approximately(rd, o.Round)) { o.Round = Mathf.Round(rd * 2f) / 2f; Change(bounds: true); }
                float twist = Slider(Loc.Tr("Drehung", "Rotation"), o.Yaw, 0f, 360f, "°");
                // Rotation is stored in whole degrees between 0 and 360.
                if (!Mathf.Approximately(twist, o.Yaw)) { o.Yaw = Mathf.Round(twist); Change(bounds: true); }
            }
        }
        // Soft transition, for filling and carving alike.
        float blend = Slider(Loc.Tr("Weicher Übergang", "Soft blend"), o.Blend, 0f, 10f, "m");
        // Blend ranges from 0 to 10 m in half-metre steps and applies to every shape, tubes
        // included.
        if (!Mathf.Approximately(blend, o.Blend)) { o.Blend = Mathf.Round(blend * 2f) / 2f; Change(bounds: true); }
        EndCard();
    }

}
