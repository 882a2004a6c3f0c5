// LorviNex Editor - die Zeichenseite von EditorUi (Partial).
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Online;
using UnityEngine;
using UnityEngine.Scripting;

namespace LorviNex.Editor;

internal sealed partial class EditorUi
{
    /// <summary>Markiert eine Biom-Ebene: halbtransparente Fläche, Rahmen und Beschriftung
    /// oben in der Mitte.</summary>
    private void OvBiomePlaneAt(float z, Vector3 box, string label)
    {
        // The plane spans the box width centred on x = 0 and rises from y = 0 to the box height at
        // depth z. For example, a box 100 m wide gives hw = 50, so the quads start at x = -50 and
        // span 100 along u.
        float hw = box.x * 0.5f;
        // The translucent fill is split into a 6 × 6 grid rather than one quad. DrawWorldQuads
        // drops any cell with a corner behind the camera, so a finer grid keeps more of the plane
        // visible when the camera stands inside the box.
        DrawWorldQuads(new Vector3(-hw, 0f, z), new Vector3(box.x, 0f, 0f),
            new Vector3(0f, box.y, 0f), 6, 6, OvBiomePlaneFill);
        // The frame is a box with zero depth, centred at half the height, so it outlines exactly
        // the same rectangle as the fill.
        DrawWorldBox(new Bounds(new Vector3(0f, box.y * 0.5f, z), new Vector3(box.x, box.y, 0f)),
            OvBiomePlane);
        OvBiomeLabel(new Vector3(0f, box.y, z), label, Color.white);
    }

    /// <summary>Zeichnet eine Ebene als Netz aus nu × nv Vierecken in Bildschirmkoordinaten,
    /// nur beim Repaint.</summary>
    private void DrawWorldQuads(Vector3 origin, Vector3 u, Vector3 v, int nu, int nv, Color color)
    {
        // Drawing only happens on Repaint. GL calls made during Layout or input events would not
        // end up in the visible frame.
        if (Camera == null || Camera.Cam == null || Event.current.type != EventType.Repaint) return;
        Material mat = LineMaterial;
        if (mat == null) return;
        Camera cam = Camera.Cam;
        float screenH = Screen.height;
        // GL setup is deferred until the first visible cell. If every cell lies behind the camera,
        // no Begin/End pair and no Push/Pop is issued at all.
        bool begun = false;
        for (int iu = 0; iu < nu; iu++)
            for (int iv = 0; iv < nv; iv++)
            {
                // The corners are fractions of u and v along the cell indices. With nu = 6 and iu
                // = 2, corner a sits at origin + u·(2/6) and corner b at origin + u·(3/6).
                // Neighbouring cells therefore share edges exactly.
                Vector3 a = cam.WorldToScreenPoint(origin + u * (iu / (float)nu) + v * (iv / (float)nv));
                Vector3 b = cam.WorldToScreenPoint(origin + u * ((iu + 1) / (float)nu) + v * (iv / (float)nv));
                Vector3 c = cam.WorldToScreenPoint(origin + u * ((iu + 1) / (float)nu) + v * ((iv + 1) / (float)nv));
                Vector3 d = cam.WorldToScreenPoint(origin + u * (iu / (float)nu) + v * ((iv + 1) / (float)nv));
                // Ecke hinter der Kamera: diese Masche auslassen.
                if (a.z < 0 || b.z < 0 || c.z < 0 || d.z < 0) continue;
                // The material pass, pixel matrix and colour are set once for the whole batch. All
                // cells are emitted inside a single GL.QUADS block.
                if (!begun)
                {
                    mat.SetPass(0);
                    GL.PushMatrix();
                    GL.Viewport(new Rect(0, 0, Screen.width, Screen.height));
                    // LoadPixelMatrix with top = 0 puts the pixel origin at the top left.
                    // WorldToScreenPoint counts y from the bottom, which is why each vertex below
                    // uses screenH - y.
                    GL.LoadPixelMatrix(0f, Screen.width, Screen.height, 0f);
                    GL.Begin(GL.QUADS);
                    GL.Color(color);
                    begun = true;
                }
                // Bildschirmpunkt zum Zeilenbild: oben links.
                GL.Vertex3(a.x, screenH - a.y, 0f); GL.Vertex3(b.x, screenH - b.y, 0f);
                GL.Vertex3(c.x, screenH - c.y, 0f); GL.Vertex3(d.x, screenH - d.y, 0f);
            }
        // Only a block that was actually begun is closed. This keeps GL.Begin/End and
        // Push/PopMatrix balanced.
        if (begun) { GL.End(); GL.PopMatrix(); }
    }

    // =============================================================
    //  BIOM-KARTE
    // =============================================================

    /// <summary>Biom-Abschnitt: Kastengröße, Start- und Zielplattform, Prüfung, Budget und
    /// Fertig rechnen.</summary>
    private void DrawBiomeSection(PeakMap map)
    {
        // A non-biome map, or a size for which BiomeRules.Box yields null, draws nothing. In
        // either case no section header appears.
        if (map == null || !map.IsBiome) return;
        BiomeSpec bio = map.Biome;
        Vector3? box = BiomeRules.Box(bio.Size);
        if (box == null) return;

        // Missing platform positions fall back to defaults derived from the box. The metrics in
        // the header and the coordinate rows then always have values to work with.
        Vector3 start = BiomeRules.Vec(bio.Start?.Pos, BiomeRules.DefaultStart(box.Value));
        Vector3 end = BiomeRules.Vec(bio.End?.Pos, BiomeRules.DefaultEnd(box.Value));
        if (!BeginSection("mp.biome", Loc.Tr("Biom", "Biome"),
                bio.Size + " · " + BiomeMetrics(start, end), true, EditorUi.IconId.Island)) return;

        Vector3 bsz = box.Value;
        KeyValue(Loc.Tr("Größe", "Size"),
            bio.Size + " · " + UiNum(bsz.x, "0") + " × " + UiNum(bsz.y, "0") + " × " + UiNum(bsz.z, "0") + " m");
        // Each size chip shows its own box dimensions as the tooltip. The chip matching the
        // current size is marked as selected.
        MpChips(BiomeRules.Sizes, z => z, z => z == bio.Size, z =>
        {
            // `.Value` assumes that every entry of BiomeRules.Sizes has a box.
            Vector3 b = BiomeRules.Box(z).Value;
            return z + ": " + UiNum(b.x, "0") + " × " + UiNum(b.y, "0") + " × " + UiNum(b.z, "0") + " m";
        }, z =>
        {
            // The resize runs through Later instead of immediately inside the chip callback. The
            // section finishes drawing with the state it started with.
            Later(() =>
            {
                // SetBiomeSize returns null on success. Otherwise it returns the list of items
                // that would fall outside the new box, and the size is left unchanged.
                List<string> stoert = EditorSession.SetBiomeSize(z);
                // Passt nicht alles in den kleineren Kasten, bleibt die Größe und die Gründe
                // werden unten angezeigt.
                _bioSizeProblems = stoert;
                // The wanted size is kept only on failure, so a successful change clears both
                // fields. The warning stays up until the next chip click.
                _bioSizeWanted = stoert != null ? z : null;
                if (stoert == null) { Change(); EditorSession.Say(Loc.Tr("Biom-Kasten jetzt " + z + ".", "Biome box is now " + z + "."), 3f); }
            });
        });
        // Both fields must be set for the warning to show. They are only written together, by the
        // chip handler above.
        if (_bioSizeProblems != null && _bioSizeWanted != null)
        {
            Callout(Loc.Tr("Kleiner als " + bio.Size + " geht nur, wenn alles in den Kasten " + _bioSizeWanted
                + " passt. Draußen lägen: ", "Smaller than " + bio.Size
                + " only works if everything fits into the " + _bioSizeWanted + " box. Outside would be: ")
                + string.Join(", ", _bioSizeProblems),
                CalloutKind.Warn);
        }
        // Wurde eine Plattform an den Kastenrand gesetzt, wird der größere Kasten angeboten,
        // in den sie an der gewünschten Stelle passt.
        (string wer, Vector3 wo, string auf)? platt = EditorSession.BiomeClampHint;
        // The hint is a tuple: which platform was clamped ("start", otherwise treated as the
        // goal), the position it was meant to have, and the larger size that would fit it.
        if (platt.HasValue)
        {
            (string wer, Vector3 wo, string auf) = platt.Value;
            string kuppel = wer == "start" ? Loc.Tr("Die Startplattform", "The start platform")
                : Loc.Tr("Die Zielplattform", "The goal platform");
            Callout(Loc.Tr(kuppel + " passt dort nicht in den Kasten " + bio.Size
                        + " und wurde an den Rand gesetzt.",
                    kuppel + " doesn't fit into the " + bio.Size + " box there and was moved to the edge."),
                CalloutKind.Warn);
            // The button only appears while the session reports a clamp hint.
            if (Button(Loc.Tr("Auf " + auf + " vergrößern", "Enlarge to " + auf), Btn.Primary,
                    EditorUi.IconId.Plus,
                Loc.Tr("Kasten auf " + auf + " vergrößern und die Plattform an die gewünschte Stelle setzen.",
                    "Enlarge the box to " + auf + " and put the platform where you wanted it.")))
            {
                Later(() =>
                {
                    // If the enlargement itself is refused, the platform is not moved and no
                    // change is signalled.
                    if (EditorSession.SetBiomeSize(auf) != null) return;
                    // Only the clamped platform gets its wanted position. The other is passed as
                    // null, which leaves it where it is.
                    EditorSession.SetBiomePlatforms(
                        start: wer == "start" ? wo : (Vector3?)null,
                        end: wer == "end" ? wo : (Vector3?)null);
                    Change(); EditorSession.Say(Loc.Tr("Biom-Kasten jetzt " + auf + ".", "Biome box is now " + auf + "."), 3f);
                });
            }
        }

        // Without a base character, a dash is shown.
        KeyValue(Loc.Tr("Grundbiom", "Base biome"), bio.Character ?? "–");
        KeyValue(Loc.Tr("Strecke", "Course"), BiomeMetrics(start, end));
        DrawBiomeCheckRow(map);
        DrawBiomeBudget(map);
        DrawBiomeFinish(map);
        Hint(Loc.Tr("Der Kasten ist fest: gebaut wird nur darin, zwischen Startebene (Vorderkante der "
                + "Startplattform) und Zielebene (Hinterkante der Zielplattform). Die Zielplattform bestimmt, "
                + "wo das Biom wirklich endet.",
            "The box is fixed: build only inside it, between the start plane (front edge of the start "
                + "platform) and the goal plane (back edge of the goal platform). The goal platform decides "
                + "where the biome really ends."));

        // Each coordinate row returns the values from the input fields. Comparing them with the
        // values passed in tells whether the user edited anything this frame.
        Vector3 newStart = BiomeVecRow(Loc.Tr("Startplattform", "Start platform"), start, "mp_bio_s",
            Loc.Tr("Platzhalter: hier endet das vorige Biom. Mitte der Oberfläche in Biom-Koordinaten.",
                "Placeholder: the previous biome ends here. Centre of the top surface in biome coordinates."));
        Vector3 newEnd = BiomeVecRow(Loc.Tr("Zielplattform", "Goal platform"), end, "mp_bio_e",
            Loc.Tr("Lagerfeuer und Statue – das echte Ende des Bioms. Mitte der Oberfläche in Biom-Koordinaten.",
                "Campfire and statue – the real end of the biome. Centre of the top surface in biome coordinates."));
        // Unity's Vector3 equality is approximate, so only real edits trigger the update below.
        if (newStart != start || newEnd != end)
        {
            // The flags are computed here, outside the deferred action. The action then acts on
            // this frame's decision about which platform changed.
            bool startChanged = newStart != start, endChanged = newEnd != end;
            // Nur die geänderte Plattform wird übergeben.
            Later(() =>
            {
                EditorSession.SetBiomePlatforms(
                    start: startChanged ? newStart : (Vector3?)null,
                    end: endChanged ? newEnd : (Vector3?)null);
                // Change is called after the platforms have been set, and only from inside the
                // deferred action.
                Change();
            });
        }
        EndSection();
    }

    /// <summary>Die Prüfungsfunde des Bioms, höchstens einmal je Sekunde neu berechnet.</summary>
    private List<BiomeCheck.Finding> BiomeFindingsCached(PeakMap map)
    {
        // Recomputes when there is no result yet or the last one is more than one second old.
        // realtimeSinceStartup is used, so the interval keeps running even when the game's time
        // scale is paused. Every caller within that second gets the same list.
        if (_bioFindings == null
            || Time.realtimeSinceStartup - _bioFindingsAt > 1f)
        {
            _bioFindings = BiomeCheck.Findings(map);
            _bioFindingsAt = Time.realtimeSinceStartup;
        }
        return _bioFindings;
    }

    /// <summary>Die Fundliste des Bioms: Probleme als Zeilen (höchstens maxRows), die übrigen Funde
    /// grau darunter. Eine Zeile mit Index >= 0 wählt den Fund aus, merkt ihn und fliegt hin.</summary>
    private void DrawBiomeFindings(PeakMap map, int maxRows)
    {
        if (map == null || !map.IsBiome) return;
        var fd = BiomeFindingsCached(map);
        // Only findings at Warn level count as problems. All other levels are listed grey further
        // down.
        int rote = 0;
        foreach (BiomeCheck.Finding f in fd) if (f.Level == BiomeCheck.Level.Warn) rote++;
        if (rote > 0)
        {
            Callout(Loc.Tr($"Biom-Prüfung: {rote} Problem(e) – so lässt sich das Biom nicht "
            + "veröffentlichen.",
                $"Biome check: {rote} problem(s) – the biome can't be published like this."),
                CalloutKind.Warn);
            int zeigt = 0;
            foreach (BiomeCheck.Finding f in fd)
            {
                if (f.Level != BiomeCheck.Level.Warn) continue;
                // Post-increment means exactly maxRows rows are drawn. With maxRows = 3, rows are
                // drawn for zeigt = 0, 1 and 2; the fourth problem finds zeigt = 3 ≥ 3 and stops
                // the loop.
                if (zeigt++ >= maxRows) break;
                // The deferred action works on this local copy of the finding.
                BiomeCheck.Finding fCopy = f;
                // A finding with Index < 0 has no object behind it. Its row is never shown as
                // selected, and clicking it does nothing.
                if (ListRow(Line(24f), f.Text, null, f.Index >= 0
                        && EditorSession.IsSelected(f.Kind, f.Index), EditorUi.IconId.Warn,
                    null, Loc.Tr("Auswählen und hinfliegen", "Select and fly there")) && f.Index >= 0)
                {
                    Later(() =>
                    {
                        // Select, remember, then fly. Anfliegen runs after the selection has
                        // changed.
                        EditorSession.Select(fCopy.Kind, fCopy.Index);
                        EditorSession.RememberOrdnung(fCopy.Kind, fCopy.Index);
                        Anfliegen();
                    });
                }
            }
            // The count of hidden problems is the difference between the total and the rows shown.
            // For example, 5 problems with maxRows = 3 gives "… and 2 more".
            if (rote > maxRows)
                Muted(Loc.Tr($"… und {rote - maxRows} weitere (Karte › Biom)",
                    $"… and {rote - maxRows} more (Map › Biome)"));
        }
        // The grey findings are listed whether or not any problems exist.
        foreach (BiomeCheck.Finding f in fd)
            if (f.Level != BiomeCheck.Level.Warn) Muted(f.Text);
        Spacer(4f);
    }

    /// <summary>Prüfungsstand und der Knopf für die Wegprüfung von Start zu Ziel.</summary>
    private void DrawBiomeCheckRow(PeakMap map)
    {
        // Shares the one-second cache with the finding list, so both show the same count.
        var fd = BiomeFindingsCached(map);
        int rote = 0;
        foreach (BiomeCheck.Finding f in fd) if (f.Level == BiomeCheck.Level.Warn) rote++;
        KeyValue(Loc.Tr("Prüfung", "Check"), rote == 0
            ? Loc.Tr("in Ordnung", "fine")
            : Loc.Tr($"{rote} Problem(e) – siehe Szene-Liste",
                $"{rote} problem(s) – see the scene list"));
        if (Button(Loc.Tr("Weg Start → Ziel prüfen", "Check route start → goal"),
            Btn.Normal, EditorUi.IconId.Route, Loc.Tr(
                "Kommt man von der Startplattform zum Lagerfeuer der Zielplattform? "
                + "(Sprünge, Klettern, Fallhöhe wie im Spiel geschätzt)",
                "Can you get from the start platform to the goal platform's campfire? "
                + "(jumps, climbing, fall height estimated like in game)")))
        {
            Later(() =>
            {
                // The reach check runs only on a click and inside Later. Its result text is kept
                // in _bioReachText and shown on every later frame until the next check.
                var r = BiomeCheck.Reach(map);
                // On success the text reports reachable points against total points. On failure it
                // appends the first hint, or just a full stop when there are no hints.
                _bioReachText = r.GoalReached
                    ? Loc.Tr($"Weg gefunden ({r.Reachable} von {r.Nodes} Punkten erreichbar).",
                        $"Route found ({r.Reachable} of {r.Nodes} points reachable).")
                    : Loc.Tr("Kein Weg vom Start zum Ziel gefunden",
                        "No route from start to goal found")
                        + (r.Hints.Count > 0 ? " – " + r.Hints[0] : ".");
                // The German hints always go to the log, regardless of the UI language.
                foreach (string h in r.HintsDe) Plugin.Log.LogInfo("[Forge/Biom] Weg: " + h);
            });
        }
        if (_bioReachText != null) Muted(_bioReachText);
    }

    /// <summary>
    /// Shows how far the biome has been finished and offers the button that runs the finish step.
    /// The status is cached in _bioFinish and _bioFinishRec.
    /// </summary>
    private void DrawBiomeFinish(PeakMap map)
    {
        // Der Stand wird höchstens alle 5 Sekunden neu gelesen.
        if (Time.realtimeSinceStartup - _bioFinishAt > 5f)
        {
            // StatusOf fills _bioFinishRec through its out parameter. The record's timestamp below
            // comes from that same read.
            _bioFinish = BiomeFinish.StatusOf(map, EditorSession.MapDir, out _bioFinishRec);
            _bioFinishAt = Time.realtimeSinceStartup;
        }
        Heading(Loc.Tr("Fertig rechnen", "Finish"), null);
        // If the record has no time, or the text cannot be parsed as a date, the label stays empty
        // and the Done state shows empty parentheses.
        string at = "";
        if (_bioFinishRec?.At != null && DateTime.TryParse(_bioFinishRec.At, out DateTime dtAt))
            at = dtAt.ToString("dd.MM. HH:mm");
        KeyValue(Loc.Tr("Stand", "State"),
            _bioFinish == BiomeFinish.State.Done ? Loc.Tr("fertig gerechnet (" + at + ")",
                "finished (" + at + ")")
                : _bioFinish == BiomeFinish.State.Stale ? Loc.Tr("veraltet – seitdem geändert",
                    "out of date – changed since")
                : Loc.Tr("noch nicht fertig gerechnet", "not finished yet"));
        // The button is highlighted as primary while the biome is not yet finished or is out of
        // date.
        if (Button(Loc.Tr("Fertig rechnen", "Finish biome"),
            _bioFinish == BiomeFinish.State.Done ? Btn.Normal : Btn.Primary, EditorUi.IconId.Check,
            Loc.Tr("Baut das Biom einmal ganz auf und zeichnet alles auf, was beim Laden sonst "
                + "gesucht würde (Streuung, Ranken, Wasserläufe) – relativ zum Biom, damit es in "
                + "einer Expedition an jeder Stelle ohne Suche lädt. Schreibt dazu Höhenprofil und "
                + "Seitenansicht für den Planer. Vor dem Veröffentlichen nötig.",
                "Builds the biome once and records everything that loading would otherwise search "
                + "for (scatter, vines, water flows) – relative to the biome, so it loads anywhere "
                + "in an expedition without searching. Also writes the height profile and side view "
                + "for the planner. Needed before publishing.")))
        {
            Later(() =>
            {
                try
                {
                    // Run can throw. The catch below turns the failure into a six-second message
                    // and a log entry, and the UI stays usable.
                    BiomeFinish.Record r = BiomeFinish.Run();
                    // Setting the time far in the past makes the difference to
                    // realtimeSinceStartup larger than 5 s. The status is therefore read again on
                    // the very next draw.
                    _bioFinishAt = -100f; // sofort neu lesen
                    EditorSession.Say(Loc.Tr($"Fertig gerechnet: {r.Recorded} von {r.Areas} Flächen "
                        + "aufgezeichnet, Profil und Seitenansicht geschrieben.",
                        $"Finished: {r.Recorded} of {r.Areas} areas recorded, profile and side view written."),
                        5f);
                }
                catch (Exception e)
                {
                    EditorSession.Say(Loc.Tr("Fertig rechnen fehlgeschlagen: ", "Finishing failed: ") + e.Message,
                        6f);
                    Plugin.Log.LogError("[Forge/Biom] Fertig rechnen: " + e);
                }
            });
        }
    }

    /// <summary>Misst das Budget des Bioms und hält das Ergebnis zwischen Bildern; neu gemessen
    /// wird nach 5 Sekunden oder wenn sich die Kastengröße geändert hat.</summary>
    private BiomeBudget.Usage BiomeBudgetCached(PeakMap map)
    {
        // A changed box size forces a new measurement right away. This is because the limits
        // depend on the size; otherwise results are reused for up to 5 s.
        if (_bioBudget == null || _bioBudget.Size != map.Biome?.Size
            || Time.realtimeSinceStartup - _bioBudgetAt > 5f)
        {
            _bioBudget = BiomeBudget.Measure(map, EditorSession.MapDir);
            _bioBudgetAt = Time.realtimeSinceStartup;
        }
        return _bioBudget;
    }

    /// <summary>Budgetzeilen: Objekte, Streuung, Vernetztes und Paketgröße gegen die Grenzen der
    /// Kastengröße, dazu die geschätzte Ladezeit und die Budget-Funde.</summary>
    private void DrawBiomeBudget(PeakMap map)
    {
        BiomeBudget.Usage u = BiomeBudgetCached(map);
        BiomeBudget.Limits lim = u.Limit;
        // Without limits for the size, the whole budget block is skipped, heading included.
        if (lim == null) return;
        Heading(Loc.Tr("Budget " + u.Size, "Budget " + u.Size), null);
        BudgetBar(Loc.Tr("GameObjects", "GameObjects"), u.GameObjects, lim.GameObjects,
            $"{u.GameObjects:N0} / {lim.GameObjects:N0}");
        BudgetBar(Loc.Tr("Gestreut", "Scattered"), u.Scattered, lim.Scattered,
            $"{u.Scattered:N0} / {lim.Scattered:N0}");
        // The networked bar is measured against the warning limit. The hard limit appears only in
        // the text, so the bar turns red before the hard ceiling is reached.
        BudgetBar(Loc.Tr("Vernetzt", "Networked"), u.Net, lim.NetWarn,
            $"{u.Net:N0} / {lim.NetWarn:N0}" + Loc.Tr(
                $" (höchstens {lim.NetHard:N0})", $" (max {lim.NetHard:N0})"));
        BudgetBar(Loc.Tr("Paket", "Package"), u.PackedBytes, lim.PackedBytes,
            ByteText.Size(u.PackedBytes) + " / " + ByteText.Size(lim.PackedBytes)
            + Loc.Tr(" · gespeichert", " · as saved"));
        KeyValue(Loc.Tr("Laden", "Loading"), Loc.Tr(
            "Bauen ≈ " + UiNum(u.BuildSeconds, "0.#") + " s im Hintergrund · Einschalten ≈ "
            + UiNum(u.ActivateMs, "0") + " ms im Nebel",
            "build ≈ " + UiNum(u.BuildSeconds, "0.#") + " s in the background · switch on ≈ "
            + UiNum(u.ActivateMs, "0") + " ms in the fog"));
        // The budget findings are listed grey here and are kept separate from the check findings
        // of the scene list.
        foreach (BiomeCheck.Finding f in BiomeBudget.Findings(u)) Muted(f.Text);
    }

    /// <summary>Budgetzeile: Schlüssel, Balken gegen das Soll, Zahl.</summary>
    private void BudgetBar(string key, long have, long max, string text)
    {
        float lw = LabelW;
        Rect line = Line(HpCapH);
        Lbl(new Rect(line.x, line.y, lw - 6f, HpCapH), key, _status);
        Rect bar = new Rect(line.x + lw, line.y + 2f, line.width - lw, 16f);
        // f is the fill fraction clamped to 0..1, and 0 when the limit is 0 or less. For example,
        // 850 of 1000 gives f = 0.85, and 1200 of 1000 clamps to 1.
        float f = max > 0 ? Mathf.Clamp01(have / (float)max) : 0f;
        Color prev = GUI.color;
        GUI.color = Pal.Inset;
        GUI.DrawTexture(bar, Texture2D.whiteTexture);
        // Over the limit is red, 80 % and above is the accent colour, and below that is green.
        // 850/1000 is therefore accent and 1200/1000 is red.
        GUI.color = have > max ? Pal.Red : f >= 0.8f ? Pal.Accent : Pal.Green;
        // A non-zero value is at least 2 pixels wide, so a small usage is still visible.
        if (f > 0f) GUI.DrawTexture(new Rect(bar.x, bar.y, Mathf.Max(2f, bar.width * f), bar.height),
            Texture2D.whiteTexture);
        // GUI.color is restored before the label, so the text is not tinted by the bar colour.
        GUI.color = prev;
        // Ab halber Füllung liegt der Text auf dem Balken und bekommt die Akzent-Schriftfarbe.
        Color ink = GUI.contentColor;
        if (f >= 0.5f) GUI.contentColor = Pal.AccentInk;
        Lbl(new Rect(bar.x + 6f, bar.y - 2f, bar.width - 8f, HpCapH), text, _label);
        // The content colour is put back, so following controls keep their normal text colour.
        GUI.contentColor = ink;
    }

    /// <summary>Koordinatenzeile (x, y, z) fuer eine der beiden Plattformen, je Achse eine
    /// Eingabe.</summary>
    private Vector3 BiomeVecRow(string label, Vector3 v, string id, string tip)
    {
        Heading(label, null);
        // Each axis gets its own control id, such as "mp_bio_s_x", so the three fields do not
        // share input state.
        float x = InNumber("x", v.x, id + "_x", "m", tip);
        float y = InNumber("y", v.y, id + "_y", "m", tip);
        float z = InNumber("z", v.z, id + "_z", "m", tip);
        return new Vector3(x, y, z);
    }

    // ============================================================= IMGUI-Grundlagen

    /// <summary>Layoutoptionen einer Zeile aus dem Cache, damit sie nicht je Bild neu
    /// angelegt werden.</summary>
    private GUILayoutOption[] LineOpts(float w, float h)
    {
        // The cached arrays are shared between all callers with the same width and height. They
        // must not be modified.
        if (_lineOpts.TryGetValue((w, h), out GUILayoutOption[] o)) return o;
        const int CacheMax = 4096;
        // When the cache grows past its limit, it is emptied completely on the next miss instead
        // of evicting single entries. Entries are then rebuilt as they are needed.
        if (_lineOpts.Count > CacheMax) _lineOpts.Clear();
        o = new[] { GUILayout.Width(w), GUILayout.Height(h) };
        _lineOpts[(w, h)] = o;
        return o;
    }

    /// <summary>Breitenoption aus dem Cache.</summary>
    private GUILayoutOption[] WidthOpts(float w)
    {
        // Same scheme as LineOpts, keyed by the width alone.
        if (_widthOpts.TryGetValue(w, out GUILayoutOption[] o)) return o;
        const int CacheMax = 1024;
        if (_widthOpts.Count > CacheMax) _widthOpts.Clear();
        o = new[] { GUILayout.Width(w) };
        _widthOpts[w] = o;
        return o;
    }

    /// <summary>Breite plus volle Höhe aus dem Cache, für Scrollbereiche.</summary>
    private GUILayoutOption[] ScrollOpts(float w)
    {
        // Same scheme, with ExpandHeight so that the scroll area fills the available height.
        if (_scrollOpts.TryGetValue(w, out GUILayoutOption[] o)) return o;
        const int CacheMax = 256;
        if (_scrollOpts.Count > CacheMax) _scrollOpts.Clear();
        o = new[] { GUILayout.Width(w), GUILayout.ExpandHeight(true) };
        _scrollOpts[w] = o;
        return o;
    }

    // ============================================================= Texte ohne Neuanlage

    /// <summary>GUIContent zum Text aus dem Cache, statt je Aufruf ein neues anzulegen.</summary>
    private static GUIContent CC(string text)
    {
        // null and the empty string share one cached GUIContent.
        text = text ?? "";
        // One GUIContent is reused for every call with the same text. Callers must not change its
        // text or image.
        if (_contents.TryGetValue(text, out GUIContent c)) return c;
        const int CacheMax = 4096;
        if (_contents.Count > CacheMax) _contents.Clear();
        c = new GUIContent(text);
        _contents[text] = c;
        return c;
    }

    /// <summary>Messschlüssel aus Stil, Text und Breite; Breite -1 steht für den Text ohne
    /// Umbruchbreite.</summary>
    private static MeasureKey KeyOf(GUIStyle style, string text, float width) =>
        new MeasureKey
        {
            Style = style, Text = text ?? "", Font = style.font, Size = style.fontSize,
            Face = style.fontStyle, Wrap = style.wordWrap, Rich = style.richText, Width = width,
        };

    /// <summary>Gemessene Größe eines Texts im Stil, zwischengespeichert.</summary>
    private static Vector2 SizeOf(GUIStyle style, string text)
    {
        // Width -1 marks unwrapped measurements, so they never collide with the width-bound
        // heights stored by HeightOf in the same cache.
        MeasureKey key = KeyOf(style, text, -1f);
        if (_measured.TryGetValue(key, out Vector2 size)) return size;
        const int CacheMax = 8192;
        if (_measured.Count > CacheMax) _measured.Clear();
        // The key also holds font, size, style, wrap and rich-text flags. If the same style object
        // is changed, it gets a new entry instead of a stale size.
        size = style.CalcSize(CC(text));
        _measured[key] = size;
        return size;
    }

    /// <summary>Gemessene Höhe eines Texts bei gegebener Breite, zwischengespeichert.</summary>
    private static float HeightOf(GUIStyle style, string text, float width)
    {
        MeasureKey key = KeyOf(style, text, width);
        if (_measured.TryGetValue(key, out Vector2 size)) return size.y;
        const int CacheMax = 8192;
        if (_measured.Count > CacheMax) _measured.Clear();
        float h = style.CalcHeight(CC(text), width);
        // The stored vector keeps the width as x and the height as y. Only y is read back.
        _measured[key] = new Vector2(width, h);
        return h;
    }

    /// <summary>Misst bei ausgeschalteter Speicherbereinigung, wie viele Bytes je Aufruf die
    /// Text-, Knopf- und Symbolwege belegen, und legt das Ergebnis in TextProbeResult.</summary>
    private void RunTextProbe()
    {
        // The request flag is cleared first, so a failing probe is not repeated on every frame.
        TextProbeRequested = false;
        GarbageCollector.Mode gcMode = GarbageCollector.GCMode;
        try
        {
            // With the collector off, allocations only pile up. The difference in GetTotalMemory
            // between two readings is then the bytes allocated by the loop in between.
            GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
            const int Runs = 2000;
            const string ProbeText = "Probe 123 · Text";
            GUIContent content = CC(ProbeText);
            GUIStyle style = _rowLabel;
            Rect r = new Rect(HpCapH, 300f, 200f, HpCapH);
            long[] mem = new long[9];
            // Each mem[i] is read right after loop i. Per(i) relies on this order, so a new loop
            // needs its own slot and a matching key.
            mem[0] = GC.GetTotalMemory(false);
            for (int n = 0; n < Runs; n++) style.CalcSize(content);
            mem[1] = GC.GetTotalMemory(false);
            for (int n = 0; n < Runs; n++) GUI.Label(r, content, style);
            mem[2] = GC.GetTotalMemory(false);
            for (int n = 0; n < Runs; n++) GUI.Label(r, ProbeText, style);
            mem[3] = GC.GetTotalMemory(false);
            for (int n = 0; n < Runs; n++) SizeOf(style, ProbeText);
            mem[4] = GC.GetTotalMemory(false);
            for (int n = 0; n < Runs; n++) _row.Draw(r, GUIContent.none, true, false, false, false);
            mem[5] = GC.GetTotalMemory(false);
            for (int n = 0; n < Runs; n++) GUI.Button(r, GUIContent.none, GUIStyle.none);
            mem[6] = GC.GetTotalMemory(false);
            for (int n = 0; n < Runs; n++) GUI.Button(r, GUIContent.none, _ghost);
            mem[7] = GC.GetTotalMemory(false);
            for (int n = 0; n < Runs; n++) Icon(r, IconId.Eye, Pal.Muted);
            mem[8] = GC.GetTotalMemory(false);

            // Bytes per call are the difference divided by Runs, rounded to one decimal. For
            // example, a rise of 80 000 bytes over 2000 runs gives 40.0.
            double Per(int i) => Math.Round((mem[i] - mem[i - 1]) / (double)Runs, 1);
            TextProbeResult = new JObject
            {
                ["calcSizeContentBytes"] = Per(1),
                ["labelContentBytes"] = Per(2),
                ["labelStringBytes"] = Per(3),
                ["sizeOfCachedBytes"] = Per(4),
                ["drawNoneBytes"] = Per(5),
                ["buttonNoneStyleNoneBytes"] = Per(6),
                ["buttonNoneGhostBytes"] = Per(7),
                ["iconBytes"] = Per(8),
            };
        }
        catch (Exception e)
        {
            // An exception replaces the whole result with its message.
            TextProbeResult = new JObject { ["error"] = e.Message };
        }
        finally
        {
            // The previous collector mode is always restored, even after an exception.
            GarbageCollector.GCMode = gcMode;
        }
    }

    /// <summary>GUI.Label mit zwischengespeichertem GUIContent.</summary>
    private static void Lbl(Rect r, string text, GUIStyle style) => GUI.Label(r, CC(text), style);

    /// <summary>GUI.Button mit zwischengespeichertem GUIContent.</summary>
    private static bool UiButton(Rect r, string text, GUIStyle style) => GUI.Button(r, CC(text), style);

    /// <summary>Liefert den Text zum Schlüssel aus dem Cache; neu erzeugt wird er nur, wenn sich
    /// Schlüssel oder Sprache geändert haben.</summary>
    private string Txt(string id, long key, Func<long, string> make)
    {
        // Each id holds a single entry. The text is rebuilt only when the key or the language
        // version differs from the stored one. For example, Txt("w", Bits(2.5f), …) reuses its
        // text until the value or the language changes.
        if (_txt.TryGetValue(id, out TxtEntry e) && e.Key == key
            && e.Loc == Loc.Version && e.Text != null) return e.Text;
        string s = make(key);
        _txt[id] = new TxtEntry { Key = key, Loc = Loc.Version, Text = s };
        return s;
    }

    /// <summary>Bits des Floats als Schlüssel.</summary>
    private static long Bits(float f) => BitConverter.SingleToInt32Bits(f) & 0xFFFFFFFFL;

    /// <summary>Die Bits wieder als Float.</summary>
    private static float FromBits(long k) => BitConverter.Int32BitsToSingle((int)k);

    /// <summary>Steuername je Feld aus dem Cache.</summary>
    private string ControlName(string id)
    {
        // A null id is treated like the empty string and becomes "forge_".
        id = id ?? "";
        if (_controlNames.TryGetValue(id, out string n)) return n;
        const int CacheMax = 4096;
        if (_controlNames.Count > CacheMax) _controlNames.Clear();
        // The prefix is added once and then reused from the cache. Two fields with the same id
        // therefore get the same control name.
        n = "forge_" + id;               // textgleiche Schlüssel bekommen denselben Steuernamen
        _controlNames[id] = n;
        return n;
    }

    /// <summary>Verkettung zweier Texte aus dem Cache, damit wiederkehrende Paare nicht je Bild
    /// neu zusammengesetzt werden.</summary>
    private string Cat(string a, string b)
    {
        // null parts count as empty strings, so (null, "a") and ("", "a") share an entry.
        var k = (a ?? "", b ?? "");
        if (_cat.TryGetValue(k, out string s)) return s;
        const int CacheMax = 4096;
        if (_cat.Count > CacheMax) _cat.Clear();
        s = k.Item1 + k.Item2;
        _cat[k] = s;
        return s;
    }

    /// <summary>Leerraum im Layout mit zwischengespeicherten Optionen; ohne eingerichteten Weg
    /// fällt er auf GUILayout.Space zurück.</summary>
    private static void LayoutSpace(float px)
    {
        // _spaceMode 0 means not yet set up. InitLayoutSpace runs once and then sets it either
        // positive or negative.
        if (_spaceMode == 0) InitLayoutSpace();
        // A negative mode falls back to the plain GUILayout.Space.
        if (_spaceMode < 0) { GUILayout.Space(px); return; }
        // The space takes the height in a vertical group and the width in a horizontal one. The
        // cross size is 0 in both cases.
        if (_layoutVertical())
            GUILayoutUtility.GetRect(0f, px, _spaceStyle, SpaceOpts(_spaceHeight, px, true));
        else
            GUILayoutUtility.GetRect(px, 0f, _spaceStyle, SpaceOpts(_spaceWidth, px, false));
        // The margin step runs only in the Layout pass.
        if (Event.current.type == EventType.Layout) _layoutNoMargin();
    }
}
