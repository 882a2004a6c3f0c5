/*
 * Draws the scatter-area sections of the editor's settings panel: orientation, object size,
 * stacking a new area on top, ground painting, picking objects of the layer below, rock material
 * and palm bark. Each section reads its current state from a ScatterSpec and writes edits straight
 * back into it. Placement settings live as JSON objects in s.Modifiers, identified by their "type"
 * string. An entry is created on the first non-default edit, and some are removed again when their
 * values return to the default. Button and grid actions that reshape the spec are usually queued
 * through Later, with InKeepOpen called first, and Change marks the spec as edited.
 */
using System;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using static LorviNex.Editor.EditorUi;
using static LorviNex.Editor.EditorSession;

namespace LorviNex.Editor
{
    /// <summary>In die Einstellungen eingebaute Abschnitte: Ausrichtung, Größe, Streuebenen,
    /// Bereich malen, Material, Palmenrinde und Stapel.</summary>
    internal sealed partial class EditorUi
    {
    /// <summary>
    /// Draws the orientation section: the tilt grid, an optional button that copies the game's own
    /// placement for this profile, and the normal-offset range. A non-null trouble string
    /// highlights the header and also appears as a warning callout.
    /// </summary>
    private void ScOrientation(ScatterSpec s, PlacementProfiles.Profile profile, string trouble)
    {
        var tilt = PlacementSetup.TiltOf(s);
        // The header text is built only when IsRepaint is true. Otherwise null is passed as the
        // state.
        string state = !IsRepaint ? null
                     : PlacementSetup.Label(tilt) + (trouble != null ? "  " + Acc(Loc.Tr("prüfen", "check")) : "");
        // When BeginSection returns false, the method returns before drawing any contents and
        // without reaching EndSection. Every section in this file follows that pattern.
        if (!BeginSection("scatter.orient", Loc.Tr("Ausrichtung", "Orientation"),
            state, trouble != null, IconId.Rotate)) return;
        if (trouble != null) Callout(trouble, CalloutKind.Warn);
        Muted(profile.Describe());
        // Five tilt choices are laid out in three columns. Clicking the tilt that is already
        // active does nothing. Any other choice is applied later through SetTilt, and InKeepOpen
        // runs first.
        Grid(new[] { PlacementSetup.Tilt.Aufrecht, PlacementSetup.Tilt.Leicht, PlacementSetup.Tilt.Halb,
                     PlacementSetup.Tilt.Hang, PlacementSetup.Tilt.Zufaellig },
             3, PlacementSetup.Label, x => x == tilt,
             x => { if (x == tilt) return; Later(() => { InKeepOpen("scatter.orient");
                 PlacementSetup.SetTilt(s, x); Change(); }); });
        Hint(PlacementSetup.Explain(tilt));
        // The "as in the game" button appears only for profiles taken from the game. It applies
        // the whole profile, not just the tilt.
        if (profile.FromGame)
        {
            // Die heutige Streuung des Spiels dieser Bausteine (Ausrichtung, Hangneigung, Abstand,
            // Größe, Versatz auf einmal).
            string now = PlacementSetup.Label(GameTilt(profile)) + ", " + SlopeText(profile);
            if (Button(Loc.Tr("Wie im Spiel", "As in the game") + "  " + Mut(now),
                IconId.Refresh, Loc.Tr("So streut das Spiel diesen Baustein (" + now + "). Übernimmt Ausrichtung, Hangneigung, Abstand, Größe und Versatz.",
                                       "How the game scatters this block (" + now + "). Applies orientation, slope, spacing, size and offset.")))
                Later(() => { InKeepOpen("scatter.orient"); PlacementSetup.ApplyProfile(s, profile); Change(); });
        }

        // Versatz entlang der Normale: unter Null sinkt der Baustein ins Gelände ein.
        var off = PlacementSetup.Find(s.Modifiers, "PSM_NormalOffset");
        // A missing PSM_NormalOffset entry, or a missing key in it, reads as 0 for that end of the
        // range.
        float a = off?.Value<float?>("minOffset") ?? 0f, b = off?.Value<float?>("maxOffset") ?? 0f;
        ScRange(Loc.Tr("Versatz m", "Offset m"), a, b, "soffa", "soffb", out float na, out float nb,
                Loc.Tr("Versatz entlang der Flächennormale, von – bis.",
                       "Offset along the surface normal, from – to."));
        // The values are compared with Mathf.Approximately, so the modifier is touched only when a
        // field actually moved.
        if (!Mathf.Approximately(na, a) || !Mathf.Approximately(nb, b))
        {
            InKeepOpen("scatter.orient");
            // When both ends fall within 0.001 of zero, every PSM_NormalOffset entry is removed,
            // matched case-insensitively. For example, 0 to 0.0005 removes the modifier instead of
            // storing a no-op offset.
            if (Mathf.Abs(na) < 0.001f && Mathf.Abs(nb) < 0.001f)
                s.Modifiers.RemoveAll(m => string.Equals(m.Value<string>("type"),
                                                         "PSM_NormalOffset",
                                                         StringComparison.OrdinalIgnoreCase));
            else
            {
                // The entry is created only once, with randomPow 1, and later edits reuse the same
                // object.
                if (off == null) { off = new Newtonsoft.Json.Linq.JObject { ["type"] = "PSM_NormalOffset", ["randomPow"] = 1f }; s.Modifiers.Add(off); }
                off["minOffset"] = na; off["maxOffset"] = nb;
            }
            Change();
        }
        Hint(Loc.Tr("Negativ = ins Gelände eingesunken. Das Spiel gibt großen Felsen -3 bis -6 m.",
                    "Negative = sunk into the ground. The game gives large rocks -3 to -6 m."));
        EndSection();
    }

    /// <summary>Die Ausrichtung, die das Spiel diesem Profil heute gibt.</summary>
    private static PlacementSetup.Tilt GameTilt(PlacementProfiles.Profile p)
    {
        // The profile is applied to a throwaway spec and the tilt is read back from it. The
        // reported tilt therefore comes from ApplyProfile's own rules, and the edited spec is left
        // untouched.
        var probe = new ScatterSpec();
        PlacementSetup.ApplyProfile(probe, p);
        return PlacementSetup.TiltOf(probe);
    }

    /// <summary>Hangneigung des Spiels, knapp.</summary>
    private static string SlopeText(PlacementProfiles.Profile p)
    {
        // NaN heißt „keine Grenze“.
        return !float.IsNaN(p.AngleMax)
            ? Loc.Tr($"Hang bis {p.AngleMax:0}°", $"slopes up to {p.AngleMax:0}°")
            : Loc.Tr("jede Neigung", "any slope");
    }

    /// <summary>Rundet eine berechnete Größe auf Zahlen, die in der Datei wie getippt aussehen;
    /// sehr kleine Größen brauchen zwei Nachkommastellen.</summary>
    private static float NiceScale(float v)
    {
        // Below 2, values keep two decimals, so 1.234 becomes 1.23. Below 20 they keep one
        // decimal, so 7.46 becomes 7.5. From 20 up they become whole numbers, so 33.6 becomes 34.
        // Negative inputs take the first branch.
        if (v < 2f) return Mathf.Round(v * 100f) / 100f;
        if (v < 20f) return Mathf.Round(v * 10f) / 10f;
        return Mathf.Round(v);
    }

    /// <summary>Wie groß jedes gestreute Stück wird, und wie sehr die Stücke voneinander abweichen.</summary>
    private void ScSize(ScatterSpec s)
    {
        var mod = PlacementSetup.Find(s.Modifiers, "PSM_RandomScale");
        // Without a PSM_RandomScale entry the header reads "Original". Otherwise it shows the
        // min–max factor, with a missing key counting as 1.
        string state = IsRepaint ? (mod == null ? Loc.Tr("Original", "Original")
            : UiNum(mod.Value<float?>("minScaleMult") ?? 1, "0.##") + "–" +
              UiNum(mod.Value<float?>("maxScaleMult") ?? 1, "0.##") + "×") : null;
        if (!BeginSection("scatter.size", Loc.Tr("Größe der Objekte", "Object size"), state, false, IconId.Scale)) return;
        Hint(Loc.Tr("Jedes Stück bekommt zufällig eine Größe zwischen kleinster und größter. Die Bahn reicht von 0,1× bis 100×, getippt geht es bis 1000×.",
                    "Each piece gets a random size between smallest and largest. The slider goes from 0.1× to 100×, typed values up to 1000×."));
        // A factor of 1 means the prefab's own size, so a missing entry behaves like 1–1.
        float sMin = mod?.Value<float?>("minScaleMult") ?? 1f;
        float sMax = mod?.Value<float?>("maxScaleMult") ?? 1f;
        // Both sliders span 0.1 to 100 with a typed limit of 1000, matching the hint above.
        float nMin = LogSlider(Loc.Tr("Kleinste", "Smallest"), sMin, 0.1f, 100, 1000, "×");
        float nMax = LogSlider(Loc.Tr("Größte", "Largest"), sMax, 0.1f, 100, 1000, "×");
        // Beliebte Größen als Vorgaben; die Zahlenfelder feilen.
        Grid(new (string, float, float)[] { (Loc.Tr("klein 0,3–0,6", "small 0.3–0.6"), .3f, .6f),
            (Loc.Tr("normal 0,8–1,2", "normal 0.8–1.2"), .8f, 1.2f), (Loc.Tr("groß 1,5–3", "large 1.5–3"), 1.5f, 3f),
            (Loc.Tr("gemischt 0,3–2", "mixed 0.3–2"), .3f, 2f), (Loc.Tr("riesig 5–15", "huge 5–15"), 5f, 15f),
            (Loc.Tr("gigantisch 15–50", "giant 15–50"), 15f, 50f) },
            4, p => p.Item1, x => Mathf.Approximately(sMin, x.Item2) && Mathf.Approximately(sMax, x.Item3),
            x => { nMin = x.Item2; nMax = x.Item3; });
        // The preset grid writes nMin and nMax through its closure. A preset click therefore goes
        // through this same change check and write path as slider edits.
        if (!Mathf.Approximately(nMin, sMin) || !Mathf.Approximately(nMax, sMax))
        {
            // When the range ends up inverted, the field the user just moved wins. If the minimum
            // changed, the maximum is raised to it; otherwise the minimum drops to the maximum.
            // For example, with 1–2, typing a minimum of 3 gives 3–3.
            if (nMax < nMin) { if (!Mathf.Approximately(nMin, sMin)) nMax = nMin; else nMin = nMax; }
            if (mod == null)
            {
                // Like the offset modifier, the scale modifier is created only on the first edit,
                // with randomPow 1.
                mod = new Newtonsoft.Json.Linq.JObject { ["type"] = "PSM_RandomScale", ["randomPow"] = 1f };
                s.Modifiers.Add(mod);
            }
            // The values are stored after NiceScale rounding, so the sliders show the rounded
            // numbers on the next frame.
            mod["minScaleMult"] = NiceScale(nMin);
            mod["maxScaleMult"] = NiceScale(nMax);
            Change();
        }
        // Feste Größe dieses Bausteins (ForgeFitSize): die Streuung zählt dann
        // ab dieser Größe, nicht ab dem Original des Prefabs.
        var ff = PlacementSetup.Find(s.Modifiers, "ForgeFitSize");
        // When ForgeFitSize has a positive size, that message takes precedence. The maxSize
        // message is shown only when size is missing or zero.
        if (ff != null)
        {
            float fill = ff.Value<float?>("size") ?? 0f, shrink = ff.Value<float?>("maxSize") ?? 0f;
            if (fill > 0f)
                Muted(Loc.Tr("Bezogen auf " + UiNum(fill, "0.#") + " m je Stück: jeder Baustein wird erst auf diese Größe gebracht, dann gilt der Faktor.",
                             "Relative to " + UiNum(fill, "0.#") + " m per piece: each block is first brought to this size, then the factor applies."));
            else if (shrink > 0f)
                Muted(Loc.Tr("Übergroße Bausteine werden vorher auf höchstens " + UiNum(shrink, "0.#") + " m verkleinert, kleinere behalten ihre Größe.",
                             "Oversized blocks are first shrunk to at most " + UiNum(shrink, "0.#") + " m; smaller ones keep their size."));
            if (Button(Loc.Tr("Originalgröße der Bausteine", "Blocks at original size"), IconId.Refresh,
                Loc.Tr("Faktoren wieder auf die Originalgröße des Prefabs beziehen – manche Felsen messen dann über 100 m.",
                       "Apply the factors to the prefab's original size again – some rocks are then over 100 m.")))
                Later(() => { InKeepOpen("scatter.size");
                    // Every ForgeFitSize entry is removed, matched case-insensitively, inside the
                    // deferred action.
                    s.Modifiers.RemoveAll(m => string.Equals(m.Value<string>("type"), "ForgeFitSize",
                                                             StringComparison.OrdinalIgnoreCase));
                    Change(); });
        }
        EndSection();
    }

    /// <summary>Bereichstafel-Unterseite: eine neue Fläche eine Ebene höher über dieser streuen.</summary>
    private void ScStack(ScatterSpec s)
    {
        // Stacking works only with exactly one area selected.
        if (Selection.Count != 1) return;
        var below = ScattersBelow(s);
        if (below.Count > 0 && s.LayerOnly)
            Muted(Loc.Tr($"Wächst auf: {string.Join(", ", below)} (Ebene {s.Layer} von „{s.Group}“)",
                         $"Grows on: {string.Join(", ", below)} (layer {s.Layer} of “{s.Group}”)"));
        // The index is captured now, so the deferred action uses the selection seen while drawing.
        int i = SelectedIndex;
        if (Button(Loc.Tr("Darauf streuen …", "Scatter on top …"), IconId.Layers,
                Loc.Tr("Neue Fläche eine Ebene höher mit gleichem Umriss – ihre Bausteine wachsen nur auf dem, was diese Fläche gesetzt hat (Pilze und Büsche auf die Felsen). Danach Bausteine wählen.",
                       "New area one layer up with the same outline – its blocks only grow on what this area placed (mushrooms and bushes on the rocks). Then pick blocks.")))
            Later(() => { string was = s.Name;
                // A negative result means no area was created. In that case the content section is
                // not opened and no message is shown.
                if (MakeStackedScatter(i) < 0) return;
                // The content section is opened directly through _open, so the user lands on the
                // block choice.
                _open["scatter.content"] = true;
                Say(Loc.Tr("Neue Fläche auf „" + was + "“ – jetzt Bausteine wählen (links in „Bausteine“ oder unter Inhalt). Sie wachsen nur auf deren Objekten.",
                           "New area on “" + was + "” – now pick blocks (Blocks on the left or under Contents). They only grow on its objects."), 6f, true); });
        Spacer(4f);
    }

    /// <summary>Der Pinsel, mit dem man die Fläche auf den Boden malt; bei gestapelten Flächen
    /// wählt er stattdessen die Objekte darunter.</summary>
    private void ScPaint(ScatterSpec s)
    {
        // Ground painting needs CanPaintGround and a single selection. Stacked areas hand off to
        // ScPaintObjects instead.
        if (!CanPaintGround(s) || Selection.Count != 1) return;
        // Bei Stapeln wählt der Pinsel die Objekte der Ebene darunter statt des Bodens.
        if (PicksObjects(s)) { ScPaintObjects(s); return; }
        var t = Tools;
        // s.Paint holds four values per stroke, so a length of 8 means 2 strokes. A null array
        // counts as no strokes.
        int strokes = s.Paint == null ? 0 : s.Paint.Length / 4;
        bool on = t.Current == EditorTools.Tool.ScatterPaint;
        string state = strokes > 0 ? Loc.Tr($"{strokes} Striche", $"{strokes} strokes")
                                   : Loc.Tr("ganze Fläche", "whole area");
        // The header stays highlighted while the paint tool is active or any strokes exist.
        if (!BeginSection("scatter.paint", Loc.Tr("Bereich malen", "Paint the area"),
            state, on || strokes > 0, IconId.Pencil)) return;
        if (Button(on ? Loc.Tr("Malen beenden", "Stop painting") : Loc.Tr("Auf den Boden malen", "Paint on the ground"),
            on ? Btn.Primary : Btn.Normal, IconId.Pencil,
            Loc.Tr("Mit dem Pinsel auf Gelände, Insel oder Gestreutes malen – gestreut wird nur dort. Umschalt radiert, Umschalt+Rad oder [ ] = Größe.",
                   "Paint with the brush on terrain, island or scattered objects – scattering only happens there. Shift erases, Shift+wheel or [ ] = size.")))
            Later(() => t.ToggleScatterPaint());
        float r = Slider(Loc.Tr("Pinselgröße", "Brush size"), t.PaintRadius, .5f, 40, "m");
        // The radius is written back only when it moved, rounded to 0.1 m. For example, 3.46
        // becomes 3.5.
        if (!Mathf.Approximately(r, t.PaintRadius)) t.PaintRadius = Mathf.Round(r * 10) / 10f;
        if (strokes == 0)
            Hint(Loc.Tr("Der erste Strich macht die Bemalung zur Form der Fläche: Umriss und Kasten legen sich um die Striche, die Dichte bleibt.",
                        "The first stroke turns the painting into the area's shape: outline and box wrap around the strokes, the density stays."));
        else
        {
            Muted(Loc.Tr("Bemalt ≈ " + UiNum(PaintedArea(s), "0") + " m²", "Painted ≈ " + UiNum(PaintedArea(s), "0") + " m²"));
            if (Button(Loc.Tr("Bemalung löschen (ganze Fläche)", "Clear painting (whole area)"),
                IconId.Trash, Loc.Tr("Alle Striche weg – die Fläche streut wieder in ihrem ganzen Kasten.",
                                     "All strokes gone – the area scatters in its whole box again.")))
                Later(() => { ClearScatterPaint(s); Change(); });
        }
        EndSection();
    }

    /// <summary>Die Objektwahl einer gestapelten Fläche: der Pinsel zeigt auf die Objekte der
    /// Ebene darunter.</summary>
    private void ScPaintObjects(ScatterSpec s)
    {
        var t = Tools;
        int strokes = s.Paint == null ? 0 : s.Paint.Length / 4;
        bool on = t.Current == EditorTools.Tool.ScatterPaint;
        // A negative Painted value means the preview has no count yet. The header state is then
        // empty and the count line is skipped.
        int picked = StackPaintPreview.Painted, total = StackPaintPreview.Total;
        // With no strokes, every object below counts, so the header shows "all" with the total.
        string state = picked < 0 ? "" : strokes == 0
            ? Loc.Tr($"alle {total}", $"all {total}") : Loc.Tr($"{picked} von {total}", $"{picked} of {total}");
        if (!BeginSection("scatter.paint", Loc.Tr("Objekte darunter wählen", "Pick objects below"),
            state, true, IconId.Pencil)) return;
        if (Button(on ? Loc.Tr("Wählen beenden", "Stop picking") : Loc.Tr("Objekte darunter anmalen", "Paint objects below"),
            on ? Btn.Primary : Btn.Normal, IconId.Pencil,
            Loc.Tr("Mit dem Pinsel über die Objekte der Ebene darunter malen – jedes berührte Objekt leuchtet grün, darauf wächst diese Fläche. Umschalt radiert, Umschalt+Rad oder [ ] = Größe.",
                   "Paint over the objects of the layer below – every object you touch glows green and this area grows on it. Shift erases, Shift+wheel or [ ] = size.")))
            Later(() => t.ToggleScatterPaint());
        float r = Slider(Loc.Tr("Pinselgröße", "Brush size"), t.PaintRadius, .5f, 40, "m");
        if (!Mathf.Approximately(r, t.PaintRadius)) t.PaintRadius = Mathf.Round(r * 10) / 10f;
        if (picked >= 0)
            Muted(strokes == 0 ? Loc.Tr($"Noch nichts gemalt – die Fläche wächst auf allen {total} Objekten darunter.",
                                         $"Nothing painted yet – the area grows on all {total} objects below.")
                                : Loc.Tr($"{picked} von {total} Objekten gewählt.", $"{picked} of {total} objects selected."));
        var from = EditorSession.RayFrom(s);
        InCaption(Loc.Tr("Strahlen kommen von", "Rays come from"),
            Loc.Tr("Von oben wächst alles auf den Oberseiten der Objekte. „Zur Kamera hin“ schießt waagerecht von der Seite, auf die du schaust – dann wächst es auf der Vorderseite.",
                   "From above, everything grows on the tops of the objects. “Toward the camera” shoots horizontally from the side you are looking at – then it grows on the front."));
        // "Above" is shown as selected when no direction is stored, and "Toward the camera" when
        // one is. "Opposite side" is never shown as selected.
        Grid(new[] { ("top", Loc.Tr("Oben", "Above")), ("camera", Loc.Tr("Zur Kamera hin", "Toward the camera")),
                     ("flip", Loc.Tr("Gegenseite", "Opposite side")) }, 3, x => x.Item2,
             x => x.Item1 == "top" ? from == null : x.Item1 == "camera" && from != null,
             x => Later(() =>
             {
                 // A null direction means rays come from above. "Flip" does nothing without a
                 // stored direction and otherwise negates it. "Camera" uses the reverse of the
                 // camera's forward vector, or Vector3.back when there is no camera.
                 Vector3? d = null;
                 if (x.Item1 == "flip")
                 {
                     if (from == null) return;
                     d = -from.Value;
                 }
                 else if (x.Item1 == "camera")
                 {
                     var cam = Tools?.Camera?.Cam;
                     d = cam != null ? -cam.transform.forward : Vector3.back;
                 }
                 EditorSession.SetStackDirection(s, d);
                 Change();
             }));
        if (from is { } ff)
        {
            // Atan2(x, z) measures the angle from +Z toward +X, and Repeat folds it into 0–360. So
            // (1,0,0) gives 90°, (0,0,-1) gives 180° and (-1,0,0) gives 270°.
            float deg = Mathf.Repeat(Mathf.Atan2(ff.x, ff.z) * Mathf.Rad2Deg, 360f);
            Muted(Loc.Tr($"Waagerecht von {deg:0}° her (0° = +Z, 90° = +X) – trifft die Seite der Objekte, die dorthin zeigt.",
                         $"Horizontally from {deg:0}° (0° = +Z, 90° = +X) – hits the side of the objects that faces there."));
        }
        // Because of the strokes check, the clear button is drawn only when strokes exist.
        // Clearing also invalidates the preview, so the picked and total counts are recomputed.
        if (strokes > 0 && Button(Loc.Tr("Auswahl löschen (alle Objekte)", "Clear selection (all objects)"),
            IconId.Trash, Loc.Tr("Alle Striche weg – die Fläche wächst wieder auf allem darunter.",
                                 "All strokes gone – the area grows on everything below again.")))
            Later(() => { ClearScatterPaint(s); StackPaintPreview.Invalidate(); Change(); });
        Hint(Loc.Tr("Ein Objekt zählt ganz, sobald der Pinsel es berührt. Der erste Strich legt Kasten und Anzahl um die gewählten Objekte.",
                    "An object counts as a whole as soon as the brush touches it. The first stroke fits box and count around the chosen objects."));
        EndSection();
    }

    /// <summary>Welches Material die Felsen haben sollen – greift bei jeder Streuung, deren
    /// Bausteine Flächen mit Material haben; Pflanzen, Kisten und Co. bleiben wie sie sind.</summary>
    private void ScRock(ScatterSpec s)
    {
        // Am Material erkennt der Umbau die Felsen – Holz, Pilz und Pflanzen bleiben
        // unangetastet und bekommen deshalb keine Wahl.
        if (s.Prefabs == null || !s.Prefabs.Any(n => PrefabCatalog.TryGet(n, out var p) &&
                                                     SurfaceMaterials.HasSurface(p))) return;
        // A null material counts as "" and shows as auto. "original" has its own label, and any
        // other value is labelled through SurfaceMaterials with the current Map.
        string cur = s.Material ?? "";
        string state = cur == "" ? Loc.Tr("auto", "auto")
                    : cur == "original" ? Loc.Tr("Original", "Original")
                    : SurfaceMaterials.Label(cur, Map);
        if (!BeginSection("scatter.rock", Loc.Tr("Material", "Material"), state, false, IconId.Tiles)) return;
        // The material choice itself is handled by MatPicker on the target that MatForScatter
        // builds for this area.
        MatPicker(MatForScatter(s));
        Hint(Loc.Tr("Automatisch: je Stück wie der Boden darunter, sonst das Biom am Ort. Eine Wahl gilt für alle Felsen der Fläche – Pflanzen und Kisten bleiben.",
                    "Automatic: each piece matches the ground below it, otherwise the local biome. A choice applies to all rocks in the area – plants and crates stay."));
        EndSection();
    }

    /// <summary>Die Rinde der Palmen einer Streuung – das Prefab trägt sie grau.</summary>
    private void ScBark(ScatterSpec s)
    {
        // The bark section is shown only when at least one catalog prefab of the area has bark.
        // Unknown prefab names count as having none.
        if (s.Prefabs == null || !s.Prefabs.Any(n => PrefabCatalog.TryGet(n, out var p) &&
                                                     BarkLook.HasBark(p))) return;
        string current = s.Bark ?? "";
        if (!BeginSection("scatter.bark", Loc.Tr("Palmenrinde", "Palm bark"),
            BarkLook.Label(current), false, IconId.Tiles)) return;
        Hint(Loc.Tr("Strand-Palmen des Spiels haben hellbraune Rinde, das Prefab graue.",
                    "The game's beach palms have light brown bark, the prefab grey."));
        // The choices go in two columns. A choice whose value is "" stands for the prefab's own
        // bark and is stored as null.
        Grid(InBarkChoices(), 2, c => c.Item1, c => current == c.Item2, c =>
        {
            // Picking the current bark returns without calling Change. Unlike most actions here,
            // the new value is written immediately rather than through Later.
            if ((s.Bark ?? "") == c.Item2) return;
            s.Bark = c.Item2 == "" ? null : c.Item2;
            Change();
        });
        EndSection();
    }
    }
}
