/*
 * Draws the scatter-area inspector for the editor window. DrawScatter writes the header, segment
 * and transition rows, then calls a fixed sequence of section methods; two of them live here. One
 * is the contents section: a quick-start preset, a catalog picker, the list of chosen blocks and a
 * drop slot. The other is the rock-mass section: painting, terrain side, facing angle range,
 * direction filter, orientation, density per 100 m² and switching off. Most edits to the
 * ScatterSpec are wrapped in Later and then followed by Change(false, false, true), and edits that
 * change which rock surface is used also call RockScatterPreview.Invalidate. Several fields cache
 * values across calls and are rebuilt when Loc.Version or _hint changes, and ScLatch carries a
 * value from the Layout event to the later events of the same frame.
 */
using System;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    /// <summary>
    /// Das Bearbeiter-Fenster.
    /// </summary>
    internal sealed partial class EditorUi : MonoBehaviour
    {
        // ───────────────────────────── Felsmasse ─────────────────────────────

        /// <summary>
        /// Die Felsmassen-Strecke einer Streufläche: Bemalen, die ganze Felsmasse oder Zurücksetzen.
        /// </summary>
        private void ScOnRock(ScatterSpec s)
        {
            // The whole section is skipped only when the area has no rock and the map has no rock
            // masses either, so an area that still names a rock stays editable even on a rockless
            // map.
            var rock = s.Rock;
            bool anyRock = EditorSession.Map?.Rocks != null && EditorSession.Map.Rocks.Count > 0;
            if (rock == null && !anyRock) return;
            // The facing labels are cached and rebuilt whenever Loc.Version changes, so the grid
            // picks up a language switch without allocating the array every frame.
            if (_scFacings == null || _scFacingsLoc != Loc.Version)
            {
                _scFacingsLoc = Loc.Version;
                _scFacings = new[]
                {
                    ("all", Loc.Tr("Alles", "All")), ("top", Loc.Tr("Oberseite", "Top")),
                    ("walls", Loc.Tr("Wände", "Walls")), ("overhang", Loc.Tr("Überhang", "Overhang")),
                    ("bottom", Loc.Tr("Unterseite", "Underside")),
                };
            }
            bool terrain = rock != null && RockSurface.IsTerrain(rock.Of);
            // The section subtitle is only built during Repaint and stays null otherwise: "off"
            // when no rock is set, else the rock's terrain id.
            string subRock = !IsRepaint ? null
                : rock == null ? Loc.Tr("aus", "off")
                : RockSurface.TerrainId(rock.Of);
            // When BeginSection returns false nothing else in this method runs, including
            // EndSection.
            if (!BeginSection("scatter.rock", terrain ? Loc.Tr("Untergrund: Gelände", "Base: terrain") : Loc.Tr("Felsmasse", "Rock mass"), subRock,
                rock != null, IconId.Island))
                return;

            // Without a rock the section offers only the attach button, then closes itself and
            // returns early.
            if (rock == null)
            {
                Hint(Loc.Tr("Auf genau einer Felsmasse streuen: Oberseite, Wände, Überhänge, auch in Höhlen. Welche Teile, malst du direkt auf den Fels; dazu ein Filter nach Ausrichtung.",
                    "Scatter on exactly one rock mass: top, walls, overhangs, inside caves too. You paint which parts directly onto the rock, plus a filter by facing."));
                if (Button(Loc.Tr("Auf eine Felsmasse legen", "Put it on a rock mass"), Btn.Normal, IconId.Island,
                        Loc.Tr("Nimmt die Felsmasse, in deren Kasten die Mitte der Fläche liegt, sonst die nächste. Die Dichte bleibt, Grundriss und Hangfilter fallen weg.",
                            "Takes the rock mass whose box contains the area's center, otherwise the nearest one. Density stays, the outline and the slope filter are dropped.")))
                    Later(() =>
                    {
                        // On success the section is forced open so the new controls are visible,
                        // and the change is recorded; on failure only a message is shown.
                        if (EditorSession.MakeScatterRock(s)) { InKeepOpen("scatter.rock", true); Change(false, false, true); }
                        else EditorSession.Say(Loc.Tr("Keine Felsmasse auf der Karte.", "No rock mass on the map."), 3f, true);
                    });
                EndSection();
                return;
            }

            // If the named rock mass can't be resolved, the label is wrapped in Acc and a hint
            // follows, but the rest of the controls still draw so the area can be repaired or
            // switched off.
            bool resolved = EditorSession.RockOfScatter(s, out var rockSpec, out _);
            KeyValue(terrain ? Loc.Tr(OlKatGelaende, "Terrain") : Loc.Tr("Felsmasse", "Rock mass"),
                resolved ? RockSurface.TerrainId(rock.Of)
                         : Acc(Loc.Tr("„" + RockSurface.TerrainId(rock.Of) + "“ fehlt", "“" + RockSurface.TerrainId(rock.Of) + "” missing")));
            if (!resolved)
                Hint(Loc.Tr("Diese Felsmasse gibt es nicht (mehr) – die Fläche streut nichts. Unten wieder „aus“ schalten oder eine Felsmasse mit diesem Namen anlegen.",
                    "This rock mass doesn't exist (anymore) – the area scatters nothing. Turn it off below or create a rock mass with this name."));

            var tools = Tools;
            // The same button starts and stops painting; its label and style follow whether
            // ScatterPaint is the current tool.
            bool painting = tools.Current == EditorTools.Tool.ScatterPaint;
            if (Button(painting ? Loc.Tr("Malen beenden", "Stop painting") : Loc.Tr("Auf den Fels malen", "Paint on the rock"),
                    painting ? Btn.Active : Btn.Normal, IconId.Pencil,
                    Loc.Tr("Mit der Maus auf die Felsmasse malen – das wird bestreut. Umschalt radiert.",
                        "Paint on the rock mass with the mouse – that gets scattered. Shift erases.")))
                Later(() => tools.ToggleScatterPaint());
            // The slider allows 0.5 to 40 m. A changed value is stored rounded to one decimal, for
            // example 3.47 becomes 3.5, and nothing is written while the slider is unchanged.
            float radius = Slider(Loc.Tr("Pinselgröße", "Brush size"), tools.PaintRadius, 0.5f, 40f, "m");
            if (!Mathf.Approximately(radius, tools.PaintRadius)) tools.PaintRadius = Mathf.Round(radius * 10f) / 10f;

            // Each stroke takes four entries of Paint, so a length of 12 counts as 3 strokes, and
            // a null array counts as 0.
            int strokes = rock.Paint == null ? 0 : rock.Paint.Length / 4;
            // With Whole off and no strokes the text is highlighted via Acc, because that
            // combination places nothing.
            Muted(rock.Whole
                ? (strokes == 0
                    ? Loc.Tr("Ganze Felsmasse – der erste Strich wählt stattdessen nur das Bemalte.",
                        "Whole rock mass – the first stroke selects only what you paint instead.")
                    : Loc.Tr($"Ganze Felsmasse, {strokes} Striche – Umschalt-Striche nehmen weg.",
                        $"Whole rock mass, {strokes} strokes – Shift strokes take away."))
                : (strokes == 0
                    ? Acc(Loc.Tr("Noch nichts bemalt – die Fläche streut nichts.", "Nothing painted yet – the area scatters nothing."))
                    : Loc.Tr($"Nur Bemaltes: {strokes} Pinselstriche.", $"Painted only: {strokes} brush strokes.")));
            // Neither button is ever shown as selected. "whole" resets the paint to the full rock
            // mass and "none" clears it, and both invalidate the preview.
            Grid(new[] { ("whole", Loc.Tr("Ganze Felsmasse", "Whole rock mass")), ("none", Loc.Tr("Alles abwählen", "Clear selection")) },
                2, x => x.Item2, _ => false,
                x => Later(() =>
                {
                    EditorSession.ResetRockPaint(s, x.Item1 == "whole");
                    RockScatterPreview.Invalidate();
                    Change(false, false, true);
                }), filled: true);

            // Gelände ist beidseitig: gestreut wird auf der einen, der anderen oder auf beiden Seiten.
            if (terrain)
            {
                // The side choice only exists for terrain bases, which can be scattered on either
                // face.
                Divider();
                // Was die beiden Seiten gerade heißen, hängt an der Lage der einen bemalten Mesh.
                var built = RockSurface.Built(rock.Of);
                // The surface counts as lying roughly flat when |up.y| > 0.7, within about 45.6°
                // of vertical. Only then are the sides named top and underside, and up.y < 0 swaps
                // the two names; otherwise they are front and back.
                bool tilted = built != null && Mathf.Abs(built.transform.up.y) > 0.7f;
                bool flippedNow = tilted && built.transform.up.y < 0f;
                string sideFront = !tilted ? Loc.Tr("Vorderseite", "Front")
                    : flippedNow ? Loc.Tr("Unterseite", "Underside") : Loc.Tr("Oberseite", "Top");
                string sideBack = !tilted ? Loc.Tr("Rückseite", "Back")
                    : flippedNow ? Loc.Tr("Oberseite", "Top") : Loc.Tr("Unterseite", "Underside");
                // A null or empty Side means both. The value is compared in lower case, and
                // choosing "both" writes null back.
                string side = string.IsNullOrEmpty(rock.Side) ? "both" : rock.Side.ToLowerInvariant();
                InCaption(Loc.Tr("Seite", "Side"), Loc.Tr("Gelände ist beidseitig – hier, auf welcher Seite gestreut wird. Der erste Strich wählt die Seite, auf die du malst.",
                    "Terrain is double-sided – choose which side gets scattered. The first stroke picks the side you paint on."));
                Grid(new[] { ("front", sideFront), ("back", sideBack), ("both", Loc.Tr("Beide", "Both")) },
                    3, x => x.Item2, x => x.Item1 == side,
                    x =>
                    {
                        // Clicking the already active side does nothing, so no change is recorded.
                        if (x.Item1 == side) return;
                        Later(() => { rock.Side = x.Item1 == "both" ? null : x.Item1; RockScatterPreview.Invalidate(); Change(false, false, true); });
                    }, filled: true);
            }

            Divider();
            InCaption(Loc.Tr("Ausrichtung der Fläche", "Facing of the surface"), null);
            // The facing preset is derived from the current rock settings by EditorSession, so the
            // highlighted cell follows the slider values below.
            string facing = EditorSession.RockFacingPreset(rock);
            Grid(_scFacings, 3, x => x.Item2, x => x.Item1 == facing,
                x =>
                {
                    if (x.Item1 == facing) return;
                    Later(() => { EditorSession.SetRockFacing(s, x.Item1); Change(false, false, true); });
                }, filled: true);
            // A missing or too short Facing array stands for the full range 0°–180°.
            float lo = rock.Facing != null && rock.Facing.Length >= 2 ? rock.Facing[0] : 0f;
            float hi = rock.Facing != null && rock.Facing.Length >= 2 ? rock.Facing[1] : 180f;
            float fLo = Slider(Loc.Tr("Ab (° zu Oben)", "From (° to up)"), lo, 0f, 180f, "°");
            float fHi = Slider(Loc.Tr("Bis (° zu Oben)", "To (° to up)"), hi, 0f, 180f, "°");
            if (!Mathf.Approximately(fLo, lo) || !Mathf.Approximately(fHi, hi))
            {
                // The two sliders may cross, so the values are sorted and rounded: 120 and 30.4
                // become [30, 120]. A range covering about 0°–180° is stored as null, meaning no
                // filter. Unlike the grids, this edit is applied directly, not through Later.
                float a = Mathf.Round(Mathf.Min(fLo, fHi)), b = Mathf.Round(Mathf.Max(fLo, fHi));
                rock.Facing = a <= 0.5f && b >= 179.5f ? null : new[] { a, b };
                Change(false, false, true);
            }
            Hint(Loc.Tr("Winkel zwischen Fläche und Oben: 0° = waagerecht oben, 90° = senkrechte Wand, 180° = Unterseite. Auf Planeten zählt Planeten-Oben.",
                "Angle between the surface and up: 0° = flat on top, 90° = vertical wall, 180° = underside. On planets, planet-up counts."));

            InCaption(Loc.Tr("Richtung", "Direction"), Loc.Tr("Nur Flächen, die in eine Richtung zeigen – z. B. nur die Vorderseite einer Felswand. „Zur Kamera hin“ nimmt die Seite, auf die du gerade schaust.",
                "Only surfaces facing one direction – e.g. just the front of a rock wall. “Toward the camera” takes the side you are looking at."));
            // The direction filter counts as active only with at least three components in Toward.
            bool toward = rock.Toward != null && rock.Toward.Length >= 3;
            // "all" is highlighted when no direction is set and "camera" when one is; "flip" is
            // never shown as selected.
            Grid(new[] { ("all", Loc.Tr("Alle Seiten", "All sides")), ("camera", Loc.Tr("Zur Kamera hin", "Toward the camera")), ("flip", Loc.Tr("Gegenseite", "Opposite side")) },
                3, x => x.Item2, x => x.Item1 == "all" ? !toward : x.Item1 == "camera" && toward,
                x => Later(() =>
                {
                    if (x.Item1 == "all") rock.Toward = null;
                    else if (x.Item1 == "flip")
                    {
                        // Flipping without a direction returns at once, skipping the preview
                        // invalidation and the change below. Otherwise all three components are
                        // negated.
                        if (!toward) return;
                        rock.Toward = new[] { -rock.Toward[0], -rock.Toward[1], -rock.Toward[2] };
                    }
                    else
                    {
                        // The negated camera forward points from the scene back toward the viewer
                        // and is flattened to the horizontal plane. Looking straight down leaves
                        // almost nothing, so the negated camera up is used instead and flattened
                        // in turn. Without a camera the fallback is Vector3.back. For example,
                        // -forward (0.6, -0.8, 0) flattens to (0.6, 0, 0) and normalizes to (1, 0,
                        // 0). The components are stored rounded to two decimals.
                        var cam = Tools?.Camera?.Cam;
                        var fwd = cam != null ? -cam.transform.forward : Vector3.back;
                        fwd.y = 0f;
                        if (fwd.sqrMagnitude < 0.0001f) fwd = cam != null ? -cam.transform.up : Vector3.back;
                        fwd = new Vector3(fwd.x, 0f, fwd.z).normalized;
                        rock.Toward = new[] { Mathf.Round(fwd.x * 100f) / 100f, 0f, Mathf.Round(fwd.z * 100f) / 100f };
                    }
                    RockScatterPreview.Invalidate();
                    Change(false, false, true);
                }), filled: true);
            if (toward)
            {
                // The spread defaults to 60° when unset; the slider spans 10°–120° and the value
                // is stored in whole degrees.
                float deg = rock.TowardAngle ?? 60f;
                float d = Slider(Loc.Tr("Öffnung (±°)", "Spread (±°)"), deg, 10f, 120f, "°");
                if (!Mathf.Approximately(d, deg)) { rock.TowardAngle = Mathf.Round(d); RockScatterPreview.Invalidate(); Change(false, false, true); }
                // Atan2(x, z) makes +Z 0° and +X 90°, and Repeat wraps the result into 0–360. For
                // example Toward (-1, 0, 0) gives -90°, shown as 270°.
                float ang = Mathf.Repeat(Mathf.Atan2(rock.Toward[0], rock.Toward[2]) * Mathf.Rad2Deg, 360f);
                Muted(Loc.Tr($"Zeigt nach {ang:0}° (0° = +Z, 90° = +X). Die grüne Vorschau zeigt, was übrig bleibt.",
                    $"Points to {ang:0}° (0° = +Z, 90° = +X). The green preview shows what is left."));
            }

            Divider();
            InCaption(Loc.Tr("Aufstellen", "Orientation"), null);
            // Align is compared to "normal" ignoring case; any other value, null included, counts
            // as upright.
            bool alongNormal = string.Equals(rock.Align, "normal", StringComparison.OrdinalIgnoreCase);
            Grid(new[] { ("up", Loc.Tr("Aufrecht", "Upright")), ("normal", Loc.Tr("Entlang der Fläche", "Along the surface")) },
                2, x => x.Item2, x => (x.Item1 == "normal") == alongNormal,
                x =>
                {
                    // Re-clicking the current orientation is ignored, so no change is recorded.
                    if ((x.Item1 == "normal") == alongNormal) return;
                    Later(() => { rock.Align = x.Item1; Change(false, false, true); });
                }, filled: true);
            Hint(alongNormal
                ? Loc.Tr("Die Hochachse folgt der Fläche: an Wänden waagerecht (Regalpilze, Kletterfelsen), an Decken hängend.",
                    "The up axis follows the surface: horizontal on walls (shelf mushrooms, climbing rocks), hanging from ceilings.")
                : Loc.Tr("Aufrecht nach Oben (auf Planeten nach Planeten-Oben) – auch an Wänden. Kippen nur über die Regeln.",
                    "Upright (on planets toward planet-up) – on walls too. Tilting only through the rules."));

            Divider();
            // A negative preview area, whatever its cause, is treated as 0, which shows "none yet"
            // and hides the density field.
            float area = RockScatterPreview.Area >= 0f ? RockScatterPreview.Area : 0f;
            int countNow = s.Count;
            // The key combines the rounded area shifted 20 bits with the count, so it differs
            // whenever either changes. For example area 250 and count 40 give 262144000 ^ 40 =
            // 262144040.
            Muted(Txt("rock.area", ((long)Mathf.RoundToInt(area) << 20) ^ countNow, k => area < 1f
                ? Loc.Tr("Fläche: noch keine.", "Area: none yet.")
                : Loc.Tr("Fläche ≈ " + UiNum(area, "0") + " m² · " + UiNum(countNow * 100f / area, "0.##") + " Versuche je 100 m².",
                         "Area ≈ " + UiNum(area, "0") + " m² · " + UiNum(countNow * 100f / area, "0.##") + " attempts per 100 m².")));
            if (area >= 1f)
            {
                // Density is shown as attempts per 100 m² with two decimals and converted back
                // into a count. With area 500 and count 40 the field shows 8; entering 10 sets the
                // count to round(10 × 500 / 100) = 50, clamped to 1..20000. Zero or negative input
                // is ignored.
                float per = countNow * 100f / area;
                float v = NumberField(Loc.Tr("Versuche je 100 m²", "Attempts per 100 m²"), Mathf.Round(per * 100f) / 100f, "rkper100");
                if (!Mathf.Approximately(v, Mathf.Round(per * 100f) / 100f) && v > 0f)
                { s.Count = Mathf.Clamp(Mathf.RoundToInt(v * area / 100f), 1, 20000); Change(false, false, true); }
            }
            Hint(Loc.Tr("Auf dem Fels trifft fast jeder Versuch – die Anzahl ist etwa das, was gesetzt wird (minus Abstand und Regeln).",
                "On the rock almost every attempt hits – the count is roughly what gets placed (minus spacing and rules)."));

            if (Button(Loc.Tr("Felsmassen-Fläche aus", "Turn rock-mass area off"), Btn.Normal, IconId.Close,
                    Loc.Tr("Wieder als Oberflächen-Fläche im Kasten streuen – der Kasten bleibt um die Felsmasse.",
                        "Scatter as a surface area in the box again – the box stays around the rock mass.")))
                Later(() =>
                {
                    // The paint tool is left first, so it isn't still active on an area that no
                    // longer has a rock.
                    if (tools.Current == EditorTools.Tool.ScatterPaint) tools.SetTool(EditorTools.Tool.Select);
                    s.Rock = null;
                    Change(false, false, true);
                });
            EndSection();
        }

        private void DrawScatter(ScatterSpec s)
        {
            // An area counts as a polygon when it carries a ForgePolygonMask constraint; this
            // changes only the header title and icon here.
            bool poly = ScIsPolygon(s);
            // A negative result from LastPlaced means the area hasn't been scattered yet, which
            // selects the third header text; an empty prefab list takes precedence over both
            // counts.
            int inField = ScatterBuilder.LastPlaced(s.Name);
            string placed = s.Prefabs.Length == 0 ? Loc.Tr("leer – streut nichts", "empty – scatters nothing")
                : inField >= 0 ? Loc.Tr($"{inField} von {s.Count} gesetzt", $"{inField} of {s.Count} placed")
                : Loc.Tr($"{s.Count} Versuche · noch nicht gestreut", $"{s.Count} attempts · not scattered yet");
            InspectorHeader(poly ? Loc.Tr("Fläche", "Area") : Loc.Tr("Streufläche", "Scatter box"), s.Name, placed, poly ? IconId.PolyFlyer : IconId.ScatterField);
            // The action row is only offered when exactly one object is selected.
            if (EditorSession.Selection.Count == 1) Actions();
            SegmentRow(s.Segment, v => { s.Segment = v; Change(false, false, false); });
            TransitionRow(s.Segment, s.AlsoIn, v => { s.AlsoIn = v; Change(false, false, false); });

            var profile = PlacementProfiles.ForAll(s.Prefabs);
            string trouble = PlacementSetup.Check(s);
            // The last non-null trouble message is kept. ScLatch decides from the Layout pass
            // whether it is shown, so Layout and Repaint draw the same controls even if Check
            // changes its answer in between.
            if (trouble != null) _scTroubleKept = trouble;
            string kept = ScLatch("trouble", s, trouble != null) ? _scTroubleKept : null;

            // The sections are drawn in this fixed order, each one opening its own collapsible
            // section.
            ScContents(s);
            ScStack(s);
            ScAmount(s, inField);
            ScPaint(s);
            ScOnRock(s);
            ScPlanet(s);
            ScGroup(s);
            ScRules(s, profile, inField);
            ScOrientation(s, profile, kept);
            ScSize(s);
            ScRock(s);
            ScBark(s);
            ScExtent(s);
            Wetter(s);
            ScDrop(s);
        }

        private static bool ScIsPolygon(ScatterSpec s)
            => s.Constraints != null && s.Constraints.Any(c => string.Equals(c.Value<string>("type"),
                "ForgePolygonMask", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Hält einen Zustand vom Layout-Durchgang bis zum Zeichnen fest, damit beide Durchgänge
        /// dieselben Steuerelemente sehen. Neu ausgerechnet wird bei jedem Layout; wechselt die
        /// Fläche, fängt die Merkliste von vorn an.
        /// </summary>
        private bool ScLatch(string key, ScatterSpec s, bool now)
        {
            // Switching to another ScatterSpec clears every latched value, so one area's state
            // never leaks into the next.
            if (!ReferenceEquals(_scLatchFor, s)) { _scLatched.Clear(); _scLatchFor = s; }
            // Layout events, and any key not stored yet, record and return the current value; all
            // other events return what the Layout pass stored.
            if (Event.current.type == EventType.Layout || !_scLatched.TryGetValue(key, out bool was))
            { _scLatched[key] = now; return now; }
            return was;
        }

        private void ScContents(ScatterSpec s)
        {
            int n = s.Prefabs.Length;
            // The block count subtitle is built only during Repaint, and an empty list is
            // highlighted via Acc.
            string sub = IsRepaint ? (n == 1 ? Loc.Tr("1 Baustein", "1 block") : n == 0 ? Acc(Loc.Tr("leer", "empty")) : Loc.Tr($"{n} Bausteine", $"{n} blocks")) : null;
            if (!BeginSection("scatter.content", Loc.Tr("Inhalt", "Contents"), sub, true, IconId.Tree)) return;
            Umbenennen(s);
            Spacer(4f);
            Heading(Loc.Tr("Bausteine", "Blocks"), n > 0 ? GuiText.Int(n) : null);
            ScChosen(s);
            ScDropSlot(n);
            Spacer(4f);

            // Schnellstart: Bausteine, Dichte und Regeln in einem Griff. Unten lässt sich dann alles einzeln nachstellen.
            if (BeginSection("scatter.presets", Loc.Tr("Schnellstart", "Quick start"), null, n == 0, IconId.Sparkle))
            {
                Hint(Loc.Tr("Setzt Bausteine, Dichte und Regeln – danach unten anpassen.", "Sets blocks, density and rules – fine-tune them below."));
                // A preset replaces the blocks, modifiers, constraints and layer type outright.
                // OpenSky can only be switched on here, never off. Surface mode is set only when
                // the area has no planet and isn't in custom mode.
                PresetChooser(_ => false, preset => Later(() =>
                {
                    s.Prefabs = (string[])preset.Prefabs.Clone();
                    s.Modifiers = ScatterPresets.Copy(preset.Modifiers);
                    s.Constraints = ScatterPresets.Copy(preset.Constraints);
                    s.LayerType = preset.LayerType;
                    if (preset.OpenSky) s.OpenSky = true;
                    if (preset.Surface && s.Planet == null && !string.Equals(s.Mode, "custom", StringComparison.OrdinalIgnoreCase)) s.Mode = "surface";
                    // Die Dichte des Musters gilt für dessen Kasten; umgerechnet wird auf die Fläche
                    // der Felsmasse, des Planeten oder des eigenen Kastens.
                    float area = s.Rock != null ? Mathf.Max(1f, EditorSession.RockScatterArea(s))
                               : s.Planet != null ? EditorSession.PlanetScatterArea(s) : s.Size[0] * s.Size[1];
                    s.Count = Mathf.Clamp(Mathf.RoundToInt(preset.Count * area / (preset.Size[0] * preset.Size[1])), 1, 20000);
                    // Auf einer Felsmasse fällt der Normalen-Filter weg.
                    if (s.Rock != null)
                        s.Constraints.RemoveAll(c => string.Equals(c.Value<string>("type"), "PSC_Normal", StringComparison.OrdinalIgnoreCase));
                    // Ebenso bei einem eigenen Kasten, der weder mit der Ober- noch mit der Rückseite nach oben zeigt.
                    if (string.Equals(s.Mode, "custom", StringComparison.OrdinalIgnoreCase)
                        && (ScatterBuilder.RotationOf(s) * Vector3.up).y < 0.7f
                        && (-(ScatterBuilder.RotationOf(s) * Vector3.forward)).y < 0.7f)
                        s.Constraints.RemoveAll(c => string.Equals(c.Value<string>("type"), "PSC_Normal", StringComparison.OrdinalIgnoreCase));
                    // Change runs once, after every field above has been set, so the preset is
                    // recorded as one change.
                    Change(false, false, true);
                }), withEmpty: false);
                EndSection();
            }
            if (BeginSection("scatter.picker", Loc.Tr("Aus dem Katalog anhaken", "Pick from the catalog"), null, n == 0, IconId.Box))
            {
                Hint(Loc.Tr("Einzeln anhaken – Gruppe aufklappen, Biom filtern, suchen.", "Tick blocks one by one – open a group, filter by biome, search."));
                // The picker edits a copy of the list; when it reports a change, the copy is
                // written back inside Later and the picker section is kept open.
                var chosen = s.Prefabs.ToList();
                if (PrefabPicker(chosen)) Later(() =>
                {
                    InKeepOpen("scatter.picker", true);
                    bool wasEmpty = s.Prefabs.Length == 0;
                    s.Prefabs = chosen.ToArray();
                    // Placement profile and default settings are applied only when an empty area
                    // gets its first blocks; later additions keep the current settings.
                    if (wasEmpty && chosen.Count > 0) { PlacementSetup.ApplyProfile(s, PlacementProfiles.ForAll(s.Prefabs)); PlacementSetup.FitDefaults(s); }
                    Change(false, false, true);
                });
                EndSection();
            }
            EndSection();
        }

        /// <summary>
        /// Die gewählten Bausteine als Liste: Klick zeigt einen im Katalog, Ziehen setzt ihn einzeln,
        /// das Kreuz nimmt ihn aus der Fläche. Bei mehr als acht werden zunächst nur sechs gezeigt.
        /// </summary>
        private void ScChosen(ScatterSpec s)
        {
            string[] chosen = s.Prefabs ?? Array.Empty<string>();
            // More than eight blocks collapse to the first six unless _scAllChosen is set. That
            // flag is a single field, not one per area, so the expanded state carries over to
            // other areas.
            bool tooMany = chosen.Length > 8 && !_scAllChosen;
            int shown = tooMany ? 6 : chosen.Length;
            string clickHint = Loc.Tr("Klick: im Katalog zeigen · Ziehen: einzeln in die Welt setzen",
                "Click: show in the catalog · Drag: place a single one in the world");
            for (int i = 0; i < shown; i++)
            {
                string name = chosen[i];
                var r = Line(26f);
                // The name row leaves 30 px at the right for the 24 px remove button.
                var nameRect = new Rect(r.x, r.y, r.width - 30f, r.height);
                var rm = new Rect(r.xMax - 26f, r.y + 2f, 24f, r.height - 4f);
                string sub = IsRepaint ? PrefabCategories.Display(PrefabCategories.Of(name)) : null;
                string tip = IsRepaint && Hover(nameRect) ? $"<b>{name}</b>\n{clickHint}" : null;
                // Klick blättert im Katalog direkt zu dieser Komponente, Ziehen legt sie ein.
                if (DragListRow(nameRect, name, sub, false, DragPayload.Prefab(name), IconId.Box, PrefabIcons.Get(name), tip))
                    Later(() => ShowInPalette(name));
                // Removal filters by name, so any duplicate entries of the same block go at once.
                if (ButtonAt(rm, "", _ghost, IconId.Close, Loc.Tr("Aus der Fläche nehmen", "Remove from this area"), TextAnchor.MiddleCenter))
                    Later(() => { s.Prefabs = s.Prefabs.Where(x => x != name).ToArray(); Change(false, false, true); });
            }
            // The expand/collapse toggle appears only above eight blocks, matching the limit used
            // for tooMany.
            if (chosen.Length > 8)
            {
                if (Button(tooMany ? Loc.Tr($"Alle {chosen.Length} zeigen", $"Show all {chosen.Length}") : Loc.Tr("Weniger zeigen", "Show fewer"),
                        Btn.Ghost, tooMany ? IconId.ArrowDown : IconId.ArrowUp, null, 24f))
                    Later(() => _scAllChosen = !_scAllChosen);
            }
        }

        private void ScDropSlot(int count)
        {
            // Der Stil wird aus dem Hinweis-Stil abgeleitet und neu gebaut, sobald sich dieser ändert.
            if (_scSlotStyle == null || _scSlotBase != _hint)
            {
                _scSlotBase = _hint;
                // The slot style copies _hint with left alignment and a 2 px vertical padding, and
                // is rebuilt when _hint becomes a different object.
                _scSlotStyle = new GUIStyle(_hint) { alignment = TextAnchor.MiddleLeft, padding = new RectOffset(0, 0, 2, 2) };
            }
            string subtext = count == 0
                ? Acc(Loc.Tr("Noch keine Bausteine – die Fläche streut nichts.", "No blocks yet – this area scatters nothing.")) + "\n"
                  + Loc.Tr("Aus dem Katalog links hierher ziehen oder unten anhaken.", "Drag them here from the catalog on the left, or tick them below.")
                : Loc.Tr("Weitere Bausteine aus dem Katalog hierher ziehen", "Drag more blocks here from the catalog");
            // The slot is at least 30 px high. Otherwise its height is the text height measured at
            // _w - 40 plus 12 px.
            float h = Mathf.Max(30f, HeightOf(_scSlotStyle, subtext, _w - 40f) + 12f);
            var r = Line(h);
            // The line is reserved in every event so the layout stays the same, but it is painted
            // only during Repaint.
            if (!IsRepaint) return;
            bool active = Dragging(DragKind.Prefab);
            var col = GUI.color;
            // While a prefab is being dragged, the slot switches to accent colors, a thicker
            // frame, a brush icon and the release text; GUI.color is restored afterwards.
            GUI.color = active ? Pal.AccentSoft : new Color(0f, 0f, 0f, 0.16f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = active ? Pal.Accent : Pal.Line;
            ScDashedFrame(r, active ? 2f : 1f);
            GUI.color = col;
            Icon(new Rect(r.x + 10f, r.y + (r.height - 14f) * 0.5f, 14f, 14f), active ? IconId.Brush : IconId.Plus, active ? Pal.Accent : Pal.Muted);
            string text = active
                ? Acc(Loc.Tr("Loslassen – kommt in diese Fläche", "Release to add it to this area"))
                : subtext;
            Lbl(new Rect(r.x + 32f, r.y, r.width - 38f, r.height), text, _scSlotStyle);
        }

        private static void ScDashedFrame(Rect r, float t)
        {
            // Dashes are 5 px long and start every 9 px, leaving 4 px gaps, and the last dash on
            // each edge is cut at the corner. t is the line thickness; the first loop draws the
            // top and bottom edges, the second the left and right.
            for (float x = r.x; x < r.xMax; x += 9f) { float w = Mathf.Min(5f, r.xMax - x); GUI.DrawTexture(new Rect(x, r.y, w, t), Texture2D.whiteTexture); GUI.DrawTexture(new Rect(x, r.yMax - t, w, t), Texture2D.whiteTexture); }
            for (float y = r.y; y < r.yMax; y += 9f) { float w = Mathf.Min(5f, r.yMax - y); GUI.DrawTexture(new Rect(r.x, y, t, w), Texture2D.whiteTexture); GUI.DrawTexture(new Rect(r.xMax - t, y, t, w), Texture2D.whiteTexture); }
        }
    }
}
