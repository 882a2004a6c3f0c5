/*
 * Handles mouse-wheel input, tool switching and picking for the map editor. Wheel runs a fixed
 * chain of checks in priority order, and the first branch that matches acts and returns; if none
 * does, the wheel changes camera speed. Shift with the wheel changes size, the plain wheel turns
 * things, and Ctrl or Alt choose the axis. Edits to the selection go through EditorSession
 * setters, then ApplyLive, then move _wheelCommitAt half a second ahead. SetTool changes the
 * active tool and clears leftover drawing state, PickTag finds what a ray points at, and Pick
 * turns the hovered tag into a selection.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using LorviNex.Build;

namespace LorviNex.Editor
{
    internal sealed partial class EditorTools : MonoBehaviour
    {
        private void Wheel(Keyboard keyboard, Mouse mouse, bool overUi, bool ctrl)
        {
            // The scroll vector is read once, and every branch below works from this one reading.
            Vector2 scroll = mouse.scroll.ReadValue();
            bool shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
            // Ein waagrechtes Rad zählt nur mit Umschalt.
            float wheelStep = Mathf.Abs(scroll.y) > 0.01f ? scroll.y : (shift ? scroll.x : 0f);
            // Steps below 0.01 count as no input, and wheel input over the UI is ignored. For
            // example, a pure horizontal scroll of 120 becomes a step of 120 with Shift held and 0
            // without it, so without Shift it returns here.
            if (Mathf.Abs(wheelStep) < 0.01f || overUi) return;
            // Only the sign of delta matters below: each branch picks fixed step factors from
            // delta > 0, so a scroll of 120 and a scroll of 1 make the same step.
            float delta = wheelStep;

            // RockWheel gets the event first, and a true result means it used the event, so
            // nothing else reacts.
            if (RockWheel(delta, ctrl, shift)) return;

            bool alt = keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed;
            // Ctrl wins over Alt, so Ctrl+Alt still picks axis 0.
            int turnAxis = ctrl ? 0 : alt ? 2 : 1; // Strg = Nicken, Alt = Rollen, Rad = Gieren
            // A fixed 15° turn, whose sign follows the wheel direction.
            float half = (delta > 0f ? 1f : -1f) * 15f;
            // 0.9090909 is about 1/1.1, so one step up and one step down bring a size of 1.00 back
            // to 1.10 and then to 1.00.
            float factor = delta > 0f ? 1.1f : 0.9090909f;
            string axisName = turnAxis switch { 0 => Loc.Tr("kippen (X)", "tilt (X)"), 2 => Loc.Tr("rollen (Z)", "roll (Z)"), _ => Loc.Tr("drehen (Y)", "turn (Y)") };
            string wheelHint = Loc.Tr("Rad = Y, Strg+Rad = X, Alt+Rad = Z, Umschalt+Rad = Größe",
                "wheel = Y, Ctrl+wheel = X, Alt+wheel = Z, Shift+wheel = size");

            // Im Tragemodus ändert Strg+Umschalt+Rad den Trageabstand.
            if (Carry && ctrl && shift)
            {
                // The carry distance is multiplied by 1.15 or divided by it, so the steps undo
                // each other exactly. This branch is checked before the Shift-size branches, which
                // therefore never see Ctrl+Shift while carrying.
                ChangeCarryDistance(delta > 0f ? 1.15f : 1f / 1.15f, 0f);
                return;
            }

            // Setzen mit wählbarer Größe (Umschalt + Rad): Gegenstände behalten ihre
            // Spielgröße – dann meldet die Leitung das, statt still nichts zu tun.
            if (shift && Current == Tool.Place)
            {
                // Only a message for catalog items, and PlacingScale stays unchanged.
                if (PrefabCatalog.TryGet(PlacingPrefab, out var pickedItem) && ItemCatalog.IsItem(pickedItem))
                    EditorSession.Say(Loc.Tr("Gegenstände haben im Spiel eine feste Größe – Skalieren wirkt hier nicht.",
                        "Items have a fixed size in the game – scaling has no effect here."), 3f, true);
                else
                {
                    // The scale is rounded to hundredths, then clamped between 0.05 and
                    // SculptRockSmoothMax. For example, 1.00 × 1.1 × 100 = 110, which gives 1.10.
                    // At the low end, 0.05 × 0.909 × 100 ≈ 4.5 rounds to 5 (Mathf.Round rounds
                    // halves to even), which stays at 0.05.
                    PlacingScale = Mathf.Clamp(Mathf.Round(PlacingScale * factor * 100f) / 100f, 0.05f, SculptRockSmoothMax);
                    EditorSession.Say(Loc.Tr("Setzen: Größe " + Num(PlacingScale, "0.##") + "×  (Umschalt+Rad)", "Place: size " + Num(PlacingScale, "0.##") + "×  (Shift+wheel)"), 3f, true);
                }
                return;
            }
            // Sculpt and Draw keep Shift+wheel for themselves, so the size branches skip them.
            if (shift && Current != Tool.Draw && Current != Tool.Sculpt && EditorSession.Selection.Count > 0)
            {
                // Applies only when every selected entry is a stage fire. A mixed selection falls
                // through to the later branches.
                if (EditorSession.Selection.All(EditorSession.IsStageFire))
                {
                    foreach (var sel in EditorSession.Selection) EditorSession.SetScale(sel, Mathf.Clamp(Mathf.Round(EditorSession.ScaleOf(sel) * factor * 100f) / 100f, 0.05f, SculptRockSmoothMax));
                    EditorSession.ApplyLive();
                    // Each wheel step moves this unscaled-time stamp to 0.5 s from now, so a fast
                    // series of steps keeps pushing it further out. Time scale does not affect it.
                    _wheelCommitAt = Time.unscaledTime + 0.5f;
                    EditorSession.Say(Loc.Tr("Größe " + Num(EditorSession.ScaleOf(EditorSession.Selection[0]), "0.##") + "×  (Umschalt+Rad)",
                        "Size " + Num(EditorSession.ScaleOf(EditorSession.Selection[0]), "0.##") + "×  (Shift+wheel)"), 2f, true);
                    return;
                }
            }
            // Zonen-Größe (Umschalt + Rad).
            if (shift && Current != Tool.Draw && Current != Tool.Sculpt && EditorSession.Selection.Count > 0)
            {
                // Zones are handled only when the whole selection is effect zones.
                if (EditorSession.Selection.All(EditorSession.IsEffectZone))
                {
                    // SetScale gets the raw step factor here, not a rounded absolute scale. The
                    // message below reads the result back from the map's hazard entry.
                    foreach (var sel in EditorSession.Selection) EditorSession.SetScale(sel, factor);
                    EditorSession.ApplyLive();
                    _wheelCommitAt = Time.unscaledTime + 0.5f;
                    // Only the first selected zone's size is reported, looked up by its index in
                    // Map.Hazards.
                    var spec = EditorSession.Map.Hazards[EditorSession.Selection[0].Index];
                    var size = spec.Size;
                    // A sphere zone shows half of size[0] as its radius. Any other zone shows
                    // width (size[0]) × depth (size[2]) and height (size[1]).
                    if (HazardBuilder.IsSphereZone(spec))
                        EditorSession.Say(Loc.Tr("Kugel: Radius " + Num(size[0] * 0.5f, "0.#") + " m  (Umschalt+Rad)", "Sphere: radius " + Num(size[0] * 0.5f, "0.#") + " m  (Shift+wheel)"), 2f, true);
                    else
                        EditorSession.Say(Loc.Tr("Zone " + Num(size[0], "0.#") + " × " + Num(size[2], "0.#") + " m, " + Num(size[1], "0.#") + " m hoch  (Umschalt+Rad)", "Zone " + Num(size[0], "0.#") + " × " + Num(size[2], "0.#") + " m, " + Num(size[1], "0.#") + " m high  (Shift+wheel)"), 2f, true);
                    return;
                }
            }
            // Tornado-Revier (Umschalt + Rad): an Form und Planetengröße gebunden.
            if (shift && Current != Tool.Draw && Current != Tool.Sculpt && EditorSession.Selection.Count > 0)
            {
                // Tornadoes are resized by writing new sizes straight into each hazard spec rather
                // than through SetScale.
                if (EditorSession.Selection.All(EditorSession.IsTornado))
                {
                    // Each tornado overwrites this text, so with several selected the message
                    // describes only the last one.
                    string what = "";
                    foreach (var sel in EditorSession.Selection)
                    {
                        var spec = EditorSession.Map.Hazards[sel.Index];
                        // A missing or too-short Size array falls back to 120 × 60 × 120.
                        var size = spec.Size != null && spec.Size.Length >= 3 ? spec.Size : new[] { 120f, 60f, 120f };
                        // The cap is the ceiling of π times the range radius, or 2000 when RangeOf
                        // fails. For example, a radius of 100 gives ceil(314.16) = 315.
                        float capRadius = PlanetTornado.RangeOf(spec, out var rangeOf) ? Mathf.Ceil(Mathf.PI * rangeOf.Radius) : 2000f;
                        var outline = spec.Outline;
                        // KindOf decides how the tornado is sized. Form 2 scales its outline
                        // values, form 1 scales side and depth separately, and any other form is
                        // treated as round.
                        var form = PlanetTornado.KindOf(spec.Shape, PlanetTornado.Corners(outline));
                        if (form == 2)
                        {
                            // Outline values are scaled in place and rounded to tenths, with no
                            // clamp.
                            for (int i = 0; i < outline.Length; i++) outline[i] = Mathf.Round(outline[i] * factor * 10f) / 10f;
                            what = Loc.Tr("× " + Num(factor, "0.##"), "× " + Num(factor, "0.##"));
                        }
                        else if (form == 1)
                        {
                            // With a cap of 315, a side of 120 becomes round(132) = 132, clamped
                            // to between 4 and 630. The height size[1] is kept.
                            float side = Mathf.Clamp(Mathf.Round(size[0] * factor), 4f, 2f * capRadius);
                            float depth = Mathf.Clamp(Mathf.Round(size[2] * factor), 4f, 2f * capRadius);
                            spec.Size = new[] { side, size[1], depth };
                            what = Num(side, "0") + " × " + Num(depth, "0") + " m";
                        }
                        else
                        {
                            // The larger of width and depth sets a half-size. For example, 120 ×
                            // 0.5 × 1.1 = 66, clamped to between 10 and capRadius, which gives a
                            // square footprint of 132 × 132.
                            float half0 = Mathf.Clamp(Mathf.Round(Mathf.Max(size[0], size[2]) * 0.5f * factor), 10f, capRadius);
                            spec.Size = new[] { half0 * 2f, size[1], half0 * 2f };
                            what = Num(half0, "0") + " m";
                        }
                    }
                    _wheelCommitAt = Time.unscaledTime + 0.5f;
                    EditorSession.Say(Loc.Tr("Tornado-Revier " + what + "  (Umschalt+Rad)", "Tornado range " + what + "  (Shift+wheel)"), 2f, false);
                    return;
                }
            }
            // Größe der gewählten Objekte (Umschalt + Rad).
            if (shift && Current != Tool.Draw && Current != Tool.Sculpt && EditorSession.SelectedKind == ForgeTag.Kind.Prop)
            {
                foreach (var sel in EditorSession.Selection.Where(s => s.Kind == ForgeTag.Kind.Prop))
                    EditorSession.SetScale(sel, Mathf.Clamp(Mathf.Round(EditorSession.ScaleOf(sel) * factor * 100f) / 100f, 0.05f, SculptRockSmoothMax));
                EditorSession.ApplyLive();
                _wheelCommitAt = Time.unscaledTime + 0.5f;
                // The reported size comes from the first selected entry.
                float size = EditorSession.ScaleOf(EditorSession.Selection[0]);
                EditorSession.Say(Loc.Tr("Größe " + Num(size, "0.##") + "×  (Umschalt+Rad)", "Size " + Num(size, "0.##") + "×  (Shift+wheel)"), 2f, true);
                return;
            }

            // Ein verbundenes Stück dreht sich am Rad als Ganzes – mit den Kindern.
            if (!shift && !ctrl && !alt && Current != Tool.Sculpt && Current != Tool.Draw && Current != Tool.Place && EditorSession.Selection.Count > 1)
            {
                // A non-null unit name means the selection forms one connected group.
                string unit = EditorSession.SelectedUnit();
                if (unit != null)
                {
                    EditorSession.RotateUnit(unit, half);
                    // Unlike the per-object branches, this commits and rebuilds at once instead of
                    // moving _wheelCommitAt.
                    EditorSession.CommitAndRebuild(false);
                    // The format +0;-0 always shows a sign, as in "+15°" or "-15°".
                    EditorSession.Say(Loc.Tr($"Verbund „{unit}“ um {half:+0;-0}° gedreht (Mausrad).",
                                $"Group “{unit}” turned {half:+0;-0}° (mouse wheel)."), 2f, false);
                    return;
                }
            }

            if (Current == Tool.Sculpt && !ctrl && !alt)
            {
                // The brush radius grows by 1.15 and shrinks by 0.87, clamped to 2..80. The two
                // are not exact inverses: 10 becomes 11.5, then 10.005.
                BrushRadius = Mathf.Clamp(BrushRadius * (delta > 0f ? 1.15f : 0.87f), 2f, 80f);
                return;
            }
            // The Place tool reaches this point only without Shift, because Shift+wheel in Place
            // returned earlier.
            if (Current == Tool.Place)
            {
                // Beim Setzen dreht das Rad die Vorschau um die gewählte Achse (15°-Schritte).
                PlacingRotation = EditorSession.RotateEuler(PlacingRotation, turnAxis, half);
                EditorSession.Say(Loc.Tr("Setzen: ", "Place: ") + $"{axisName} → {PlacingRotation.x:0}° / {PlacingRotation.y:0}° / {PlacingRotation.z:0}°  ({wheelHint})", 3f, true);
                return;
            }
            if (Current != Tool.Draw && EditorSession.Selection.Count > 0)
            {
                // Feuer: dreht um die gewählte Achse.
                if (EditorSession.Selection.All(EditorSession.IsStageFire))
                {
                    // Each fire turns by 15° about its own chosen axis, through RotateEuler.
                    foreach (var sel in EditorSession.Selection) EditorSession.SetRotation(sel, EditorSession.RotateEuler(EditorSession.RotationOf(sel), turnAxis, half));
                    EditorSession.ApplyLive();
                    _wheelCommitAt = Time.unscaledTime + 0.5f;
                    var now = EditorSession.RotationOf(EditorSession.Selection[0]);
                    EditorSession.Say($"{axisName}: {now.x:0}° / {now.y:0}° / {now.z:0}°  ({wheelHint})", 2f, true);
                    return;
                }
            }
            // Im Drehen-Werkzeug dreht das Rad alles Drehbare um die Hochachse.
            if (Current == Tool.Rotate && EditorSession.SelectedKind != ForgeTag.Kind.Prop && EditorSession.Selection.Any(EditorSession.Rotatable) && !ctrl && !alt)
            {
                foreach (var sel in EditorSession.Selection.Where(EditorSession.Rotatable)) EditorSession.SetRotation(sel, EditorSession.RotateEuler(EditorSession.RotationOf(sel), 1, half));
                EditorSession.ApplyLive();
                _wheelCommitAt = Time.unscaledTime + 0.5f;
                EditorSession.Say(Loc.Tr($"Drehung {EditorSession.RotationOf(EditorSession.Selection[0]).y:0}°  (Mausrad)", $"Rotation {EditorSession.RotationOf(EditorSession.Selection[0]).y:0}°  (mouse wheel)"), 2f, true);
                return;
            }
            // Objekte: das Rad dreht um die gewählte Achse.
            if (EditorSession.SelectedKind == ForgeTag.Kind.Prop && Current != Tool.Draw)
            {
                // Props turn about the axis chosen by Ctrl or Alt, and non-prop entries are
                // skipped.
                foreach (var sel in EditorSession.Selection.Where(s => s.Kind == ForgeTag.Kind.Prop)) EditorSession.SetRotation(sel, EditorSession.RotateEuler(EditorSession.RotationOf(sel), turnAxis, half));
                EditorSession.ApplyLive();
                _wheelCommitAt = Time.unscaledTime + 0.5f;
                var now = EditorSession.RotationOf(EditorSession.Selection[0]);
                EditorSession.Say($"{axisName}: {now.x:0}° / {now.y:0}° / {now.z:0}°  ({wheelHint})", 2f, true);
                return;
            }
            // Fallback: the camera speed is multiplied by 1.25 or 0.8, which undo each other
            // exactly, and clamped to 2..400. With Ctrl or Alt held, the wheel does nothing here.
            if (!ctrl && !alt) Camera.speed = Mathf.Clamp(Camera.speed * (delta > 0f ? 1.25f : 0.8f), 2f, 400f);
        }

        internal void SetTool(Tool tool)
        {
            // Leaving Drill or RockRoom for another tool clears the rock preview.
            if (tool != Current && (Current == Tool.Drill || Current == Tool.RockRoom))
                ClearRockPreview();
            // Drehen/Skalieren nur, wenn die Auswahl das auch kann – sonst eine Meldung.
            bool canTurnIt = tool == Tool.Rotate ? EditorSession.Selection.Any(EditorSession.Rotatable)
                            : tool == Tool.Scale ? EditorSession.Selection.Any(EditorSession.Scalable) : false;
            // The switch is refused only when something is selected and none of it can be turned
            // or scaled. An empty selection may still enter Rotate or Scale, and Current stays
            // unchanged on refusal.
            if ((tool == Tool.Rotate || tool == Tool.Scale) && EditorSession.HasSelection && !canTurnIt)
            {
                EditorSession.Say(tool == Tool.Rotate
                    ? Loc.Tr("Drehen gibt es nur für Objekte (Gelände: Drehung im Inspektor).", "Rotating only works on objects (terrain: rotation in the Inspector).")
                    : Loc.Tr("Skalieren gibt es nur für Objekte.", "Scaling only works on objects."), 4f, true);
                return;
            }
            // Ausrichten braucht etwas zum Ausrichten – der Modus stünde sonst als Leerlauf da.
            if (tool == Tool.Align && tool != Current)
            {
                // _alignFrame is reset before the check, so it is reset even when the switch is
                // refused.
                _alignFrame = -1;
                // Align needs at least two items from AlignItems. With fewer, the tool stays as it
                // was.
                if (AlignItems().Count < 2)
                {
                    EditorSession.Say(Loc.Tr("Ausrichten: erst mindestens zwei Objekte wählen (Umschalt+Klick). Flächen und Biome richten sich nicht aus.",
                        "Align: select at least two objects first (Shift+click). Areas and biomes are not aligned."), 4f, true);
                    return;
                }
            }
            // Keinen Zeichen-Zustand ins nächste Werkzeug tragen.
            if (tool != Tool.Align) { AlignKey = null; AlignHover = -1; }
            // The point lists are cleared only on a real tool change, so picking the same tool
            // again keeps the points drawn so far.
            if (tool != Current) { AreaPoints.Clear(); DrillPoints.Clear(); RoomPoints.Clear(); RockDrawStage = 0; RockOutline.Clear(); TornadoCorners.Clear(); }
            Current = tool;
            // Drag and draw-stage state is reset on every call, even when re-selecting the current
            // tool.
            _dragging = false;
            DrawStart = null;
            TerrainDrawStage = 0;
            HazardDrawStage = 0;
            // PlacingSpecial survives only while the Place tool is chosen.
            if (tool != Tool.Place) PlacingSpecial = "";
        }

        /// <summary>Was im Boden-/Wand-/Decken-Werkzeug mit Maus oder Tab gerade zu tun ist.</summary>
        internal string TerrainDrawHint()
        {
            // Non-rectangle shapes share one generic hint. A TerrainDrawStage of 2 is the height
            // step.
            if (Shape != DrawShape.Rect)
            {
                string shapeKind = DrawKind == TerrainKind.Wall ? Loc.Tr("Wand", "Wall") : DrawKind == TerrainKind.Ceiling ? Loc.Tr("Decke", "Ceiling") : DrawKind == TerrainKind.Room ? Loc.Tr("Raum", "Room") : Loc.Tr("Boden", "Floor");
                return TerrainDrawStage != 2
                    ? $"{shapeKind} ({ShapeName(Shape)}): {ShapeHowTo()} · Tab = {Loc.Tr("Form", "shape")}"
                    : Loc.Tr($"{shapeKind} ({ShapeName(Shape)}): Höhe hochziehen, klicken · Esc bricht ab",
                           $"{shapeKind} ({ShapeName(Shape)}): drag the height up, click · Esc cancels");
            }
            // For rectangles, only Wall, Ceiling and Room have a second, height step; the floor
            // hint never checks the stage.
            switch (DrawKind)
            {
                case TerrainKind.Wall:
                    return TerrainDrawStage != 2
                ? Loc.Tr("Wand (6): Grundlinie auf dem Boden ziehen (Klick = 60-m-Stück) · danach Höhe wählen",
                    "Wall (6): drag the base line on the ground (click = 60 m piece) · then pick the height")
                : Loc.Tr("Wand: Höhe hochziehen, klicken · Esc bricht ab",
                    "Wall: drag the height up, click · Esc cancels");
                case TerrainKind.Ceiling:
                    return TerrainDrawStage != 2
                ? Loc.Tr("Decke (7): Rechteck auf dem Boden ziehen (Klick = 60-m-Stück) · danach Höhe wählen",
                    "Ceiling (7): drag a rectangle on the ground (click = 60 m piece) · then pick the height")
                : Loc.Tr("Decke: Höhe hochziehen, klicken · Esc bricht ab",
                    "Ceiling: drag the height up, click · Esc cancels");
                case TerrainKind.Room:
                    return TerrainDrawStage != 2
                ? Loc.Tr("Raum (9): Grundriss auf dem Boden ziehen (Klick = 40-m-Raum) · danach Höhe wählen → Boden, 4 Wände, Decke",
                    "Room (9): drag the floor plan on the ground (click = 40 m room) · then pick the height → floor, 4 walls, ceiling")
                : Loc.Tr("Raum: Höhe hochziehen, klicken · Esc bricht ab",
                    "Room: drag the height up, click · Esc cancels");
                default:
                    return Loc.Tr("Boden (5): Rechteck auf dem Boden aufziehen (Klick = 60-m-Stück)",
                        "Floor (5): drag a rectangle on the ground (click = 60 m piece)");
            }
        }

        /// <summary>
        /// Returns a one-line hint per tool, and tools without an entry get an empty string. The
        /// ScatterPaint text depends on whether PaintTarget picks objects.
        /// </summary>
        internal static string Hint(Tool tool) => tool switch
        {
            Tool.Select => Loc.Tr("Auswählen (1): klicken · Umschalt+Klick = mehrere · Mittelgriff ziehen = verschieben · Mausrad dreht · Gelände: Kanten ziehen · H = Hilfe",
                                "Select (1): click · Shift+click = several · drag the center handle = move · wheel rotates · terrain: drag its edges · H = help"),
            Tool.Place => Loc.Tr("Setzen: in die Welt klicken (auch an Wände und Decken) · Mausrad dreht · T = vor der Kamera tragen · Umschalt+Klick hält den Modus · Esc beendet",
                                "Place: click into the world (walls and ceilings too) · wheel rotates · T = carry in front of the camera · Shift+click keeps the tool · Esc ends"),
            Tool.Move => Loc.Tr("Verschieben (2): ziehen · Pfeile = nur X / Höhe / Z · Alt = Höhe · Strg = 1-m-Raster · Umschalt = fein · Mausrad dreht · T = tragen",
                                "Move (2): drag · arrows = X / height / Z only · Alt = height · Ctrl = 1 m grid · Shift = fine · wheel rotates · T = carry"),
            Tool.Rotate => Loc.Tr("Drehen (3): Maus links/rechts ziehen · Strg = 15°-Schritte · Umschalt = fein",
                                "Rotate (3): drag left/right · Ctrl = 15° steps · Shift = fine"),
            Tool.Scale => Loc.Tr("Skalieren (4): Maus hoch/runter ziehen · Strg = Viertelschritte · Umschalt = fein",
                                "Scale (4): drag up/down · Ctrl = quarter steps · Shift = fine"),
            Tool.Sculpt => Loc.Tr("Modellieren (B): über eigenes Gelände oder Felsmassen malen (Boden, Wand, Decke, Fels) · Umschalt = absenken · Mausrad/[ ] = Pinsel",
                                "Sculpt (B): paint over your own terrain or rock masses (floor, wall, ceiling, rock) · Shift = lower · wheel/[ ] = brush"),
            Tool.Draw => Loc.Tr("Streufläche (8): Rechteck aufziehen – auf Boden, Wand oder Decke",
                                "Scatter box (8): drag a rectangle – on ground, wall or ceiling"),
            Tool.DrawArea => Loc.Tr("Fläche (0): Ecken anklicken · Rücktaste nimmt die letzte zurück · Enter oder Rechtsklick schließt · Esc beendet",
                                "Area (0): click the corners · Backspace removes the last one · Enter or right-click closes · Esc ends"),
            Tool.DrawTerrain => Loc.Tr("Gelände aufziehen", "Draw terrain"),
            Tool.DrawHazard => Loc.Tr("Zone aufziehen: Rechteck auf dem Boden ziehen, dann Höhe hochziehen und klicken · Klick ohne Ziehen = Standardgröße · Esc bricht ab",
                                "Draw zone: drag a rectangle on the ground, then drag the height up and click · click without dragging = default size · Esc cancels"),
            Tool.Dock => Loc.Tr("Andocken (K): eine leuchtende Kante anklicken – das gewählte Stück setzt sich daran · K oder Esc beendet",
                                "Dock (K): click a glowing edge – the selected piece attaches to it · K or Esc ends"),
            Tool.Align => Loc.Tr("Ausrichten (L): Punkt anklicken = alle bündig an Kante oder Mitte · gewähltes Objekt anklicken = fixieren, die anderen richten sich danach · Umschalt+Klick = Auswahl ändern · Esc beendet",
                                "Align (L): click a dot = line them all up at an edge or the center · click a selected object = fix it, the others align to it · Shift+click = change the selection · Esc ends"),
            Tool.TornadoArea => Loc.Tr("Tornado-Revier: Ecken auf den Planeten klicken · Rücktaste nimmt die letzte zurück · Enter übernimmt · Esc bricht ab",
                                "Tornado range: click corners onto the planet · Backspace removes the last one · Enter applies · Esc cancels"),
            Tool.ScatterPaint => EditorSession.PicksObjects(PaintTarget(out _))
                ? Loc.Tr("Objekte darunter wählen: über die Objekte der Ebene darunter malen = sie leuchten grün und werden bewachsen · Umschalt = abwählen · Umschalt+Rad oder [ ] = Pinselgröße · Esc beendet",
                       "Pick objects below: paint over the objects of the layer below = they glow green and get overgrown · Shift = deselect · Shift+wheel or [ ] = brush size · Esc ends")
                : Loc.Tr("Fläche malen: auf Boden bzw. Felsmasse malen = hier streuen · Umschalt = radieren · Umschalt+Rad oder [ ] = Pinselgröße · Loslassen streut neu · Esc beendet",
                       "Paint area: paint on the ground or rock mass = scatter here · Shift = erase · Shift+wheel or [ ] = brush size · releasing scatters again · Esc ends"),
            _ => ""
        };

        private ForgeTag PickTag(Ray ray)
        {
            // The flag is cleared on every call and set again only when the ball preview is the
            // nearest hit.
            BallPreviewHover = false;
            // The first pass ignores trigger colliders and hits up to 5000 m on all layers. n is
            // limited by the size of the shared Hits buffer.
            int n = Physics.RaycastNonAlloc(ray, Hits, 5000f, ~0, QueryTriggerInteraction.Ignore);
            ForgeTag best = null;            // nächstes Schild der Karte
            float bestD = float.MaxValue;
            int nativeHit = -1;
            float nativeDist = float.MaxValue;  // Natur des Spiels
            float previewDist = float.MaxValue; // Ball-Vorschau
            for (int i = 0; i < n; i++)
            {
                // Ball-preview hits only record their nearest distance and never become a result
                // of this loop.
                if (Hits[i].collider.GetComponent<Teams.BallPreviewMarker>() != null)
                {
                    if (Hits[i].distance < previewDist) previewDist = Hits[i].distance;
                    continue;
                }

                // A ForgeTag on the collider or any parent marks the hit as a map object.
                ForgeTag tag = Hits[i].collider.GetComponentInParent<ForgeTag>();
                if (tag != null)
                {
                    if (Hits[i].distance < bestD) { best = tag; bestD = Hits[i].distance; }
                    continue;
                }
                // The native catalog is searched only for hits closer than the best native hit so
                // far.
                if (Hits[i].distance < nativeDist)
                {
                    int idx = NativeCatalog.IndexOf(Hits[i].collider);
                    if (idx >= 0) { nativeHit = idx; nativeDist = Hits[i].distance; }
                }
            }
            // The ghost pick competes with map-tag hits by distance.
            var stageHit = LorviNex.Build.ForgeGhost.Pick(ray, 5000f, out var stageDist);
            if (stageHit != null && stageDist < bestD) { best = stageHit; bestD = stageDist; }
            // The preview wins only when it is strictly closer than both the best map object and
            // the best native hit.
            if (previewDist < bestD && previewDist < nativeDist)
            {
                // Liegt die Vorschau vorn, gilt die Anstoßzone – sonst wird an der Kugel eine angelegt.
                int zone = EditorSession.KickoffZoneIndex();
                var zoneObj = zone >= 0 ? EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Hazard, zone)) : null;
                var zoneTag = zoneObj != null ? zoneObj.GetComponentInParent<ForgeTag>() ?? zoneObj.GetComponentInChildren<ForgeTag>() : null;
                // When a kickoff zone exists, its tag is returned, from the zone object's parents
                // or children.
                if (zoneTag != null) return zoneTag;
                BallPreviewHover = true;
                // A null result with BallPreviewHover set tells Pick to create a kickoff zone at
                // the ball.
                return null;
            }
            // On equal distance, a map object beats a native one.
            if (best != null && bestD <= nativeDist) return best;
            if (nativeHit >= 0) return NativeCatalog.Tag(nativeHit);
            if (best != null) return best;

            // Zweiter Durchgang: Triggerkörper der Natur.
            n = Physics.RaycastNonAlloc(ray, Hits, 5000f, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                if (!Hits[i].collider.isTrigger || Hits[i].distance >= nativeDist) continue;
                int idx = NativeCatalog.IndexOf(Hits[i].collider);
                if (idx >= 0) { nativeHit = idx; nativeDist = Hits[i].distance; }
            }
            if (nativeHit >= 0) return NativeCatalog.Tag(nativeHit);
            // Last resort: a marker near the ray, with a base radius of 2.5.
            return NearestMarker(ray, 2.5f);
        }

        /// <summary>Nächster Marker nahe am Strahl.</summary>
        private static ForgeTag NearestMarker(Ray ray, float radius)
        {
            ForgeTag best = null;
            float bestDist = float.MaxValue;
            foreach (var marker in EditorSession.Markers)
            {
                if (marker.Transform == null) continue;
                // Each marker's centre is tested 1 m above its position.
                Vector3 centre = marker.Position + Vector3.up * 1f;
                // Ray normalises its direction, so along is the distance along the ray and the
                // cross product's magnitude is the sideways distance from the ray.
                float along = Vector3.Dot(centre - ray.origin, ray.direction);
                // Markers behind the ray origin are skipped.
                if (along < 0f) continue;
                float off = Vector3.Cross(ray.direction, centre - ray.origin).magnitude;
                // The tolerance widens beyond 40 m. For example, at 80 m a radius of 2.5 becomes
                // 5.
                float r = radius * Mathf.Max(1f, along / 40f);
                // Among markers within tolerance, the one nearest along the ray wins, not the one
                // closest to the ray.
                if (off < r && along < bestDist)
                {
                    bestDist = along;
                    best = marker.Transform.GetComponent<ForgeTag>();
                }
            }
            return best;
        }

        private void Pick(bool additive)
        {
            var tag = HoverTag;
            // With no tag under the cursor but the ball preview hovered, a kickoff zone is added
            // at the ball's preview position instead of selecting anything.
            if (tag == null && BallPreviewHover) { var ball = Teams.MatchBall.PreviewPosition; if (ball != null) { EditorSession.AddKickoffZoneAt(ball.Value); return; } }
            if (tag == null)
            {
                // A plain click on nothing clears the selection. An additive click on nothing
                // keeps it.
                if (!additive) EditorSession.ClearSelection();
                return;
            }
            var keyboard = Keyboard.current;
            // Keyboard.current can be null when no keyboard is connected, and then Alt counts as
            // not pressed.
            bool whole = keyboard != null && (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed);
            EditorSession.SelectPicked(tag, additive, whole);
            if (EditorSession.HasSelection)
            {
                int count = EditorSession.Selection.Count;
                var unit = EditorSession.SelectedUnit();
                // The message names the group and its part count, or the number of selected items,
                // or describes the single pick. With Alt held and the piece inside a group, the
                // group name is added.
                var text = unit != null
                    ? Loc.Tr($"Verbund „{unit}“ ({count} Teile) – Alt+Klick wählt ein Einzelteil.", $"Group “{unit}” ({count} parts) – Alt+click picks a single part.")
                    : count > 1 ? Loc.Tr($"{count} ausgewählt.", $"{count} selected.")
                    : Loc.Tr("Ausgewählt: ", "Selected: ") + EditorSession.Describe(new Sel(tag.kind, tag.index)) + (whole && EditorSession.UnitOf(new Sel(tag.kind, tag.index)) is { } u ? Loc.Tr(" (Teil von „" + u + "“)", " (part of “" + u + "”)") : "");
                EditorSession.Say(text, 3f, true);
            }
        }

    }
}
