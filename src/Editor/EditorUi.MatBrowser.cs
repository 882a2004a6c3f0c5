/*
 * Draws a material picker for the current _matTarget and an inspector for custom material recipes,
 * both as immediate-mode GUI redrawn on every event. DrawMaterialBrowser regroups the target's
 * entries into _matByGroup on each pass, builds the group chips from that grouping, and then
 * renders each group through MatGroupBlock as either tiles or compact rows. A click applies the
 * material through MatPickLater, and the list stays open. Most state changes are passed to Later
 * instead of being assigned during the draw. MatCustomEditor edits a MaterialDefSpec recipe in
 * place, and each edit goes through MatCustomChanged.
 */
using System;
using System.Collections.Generic;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor;

internal sealed partial class EditorUi
{
    // ------------------------------------------------------------
    // Material-Browser: eigene Liste statt macOS-Menues (auch hier
    // zeigt der Mac beim Klick auf den Namen IMMER keins gewaehlt).
    // ------------------------------------------------------------

    /// <summary>Klick legt sofort auf – bleibt bewusst offen zum Durchprobieren.</summary>
    private void DrawMaterialBrowser()
    {
        // The target is copied to a local so that a close queued through Later does not affect the
        // rest of this pass.
        MatTarget t = _matTarget;
        Rect row = Line(28f);
        if (IsRepaint)
        {
            Icon(new Rect(row.x, row.y + 6f, 16f, 16f), IconId.Tiles, Pal.Accent);
            Lbl(new Rect(row.x + 22f, row.y, row.width - 56f, row.height), Loc.Tr("Material für ", "Material for ") + t.Title, _labelBold);
        }
        // The button only queues a reset of _matTarget to null, which returns to the tab. Nothing
        // is applied here.
        if (ButtonAt(new Rect(row.xMax - 28f, row.y + 2f, 28f, 24f), "", _ghost, IconId.Close, Loc.Tr("Liste schließen (zurück zum Reiter)", "Close the list (back to the tab)")))
            Later(() => _matTarget = null);
        string s = SearchField(_matSearch, "matbrowse", Loc.Tr("Materialien suchen …", "Search materials …"));
        // A new search text also resets the scroll to the top, because the old offset could point
        // past the end of a shorter result list.
        if (s != _matSearch) Later(() => { _matSearch = s; _matScroll = Vector2.zero; });

        List<SurfaceMaterials.Entry> entries = MatEntries(t);
        // The lists are emptied but the dictionary keys are kept. Groups with no matches this pass
        // stay as empty lists, and the count checks below skip them.
        foreach (List<SurfaceMaterials.Entry> l in _matByGroup.Values) l.Clear();
        foreach (SurfaceMaterials.Entry e in entries)
        {
            if (!_matByGroup.TryGetValue(e.Group, out List<SurfaceMaterials.Entry> l)) _matByGroup[e.Group] = l = new List<SurfaceMaterials.Entry>();
            l.Add(e);
        }
        // Chips nur fuer Gruppen, die auch einen Eintrag haben. In Unterkarten
        // sind Eintraege weg, Chips aber nicht – sie loesten dann eine leere Liste aus.
        _matChipGroups.Clear();
        // The empty string stands for the "All" chip, and _matGroup uses "" to mean no group
        // filter.
        _matChipGroups.Add("");
        foreach (string g in SurfaceMaterials.Groups)
            if ((_matByGroup.TryGetValue(g, out List<SurfaceMaterials.Entry> gl) && gl.Count > 0) || (g == "eigene" && !t.GameOnly))
                _matChipGroups.Add(g);
        // If the chosen group has no chip anymore, for example after a search empties it, the
        // filter falls back to All so the list is never blank.
        if (_matGroup.Length > 0 && !_matChipGroups.Contains(_matGroup)) _matGroup = "";
        // The label, active and pick delegates are created once and cached in fields with ??=. The
        // active and pick delegates read and write _matGroup when they are called, so the cache
        // does not freeze the selection.
        Chips(_matChipGroups, _matChipLabel ??= g => g.Length == 0 ? Loc.Tr("Alle", "All") : SurfaceMaterials.GroupLabel(g), _matChipActive ??= g => g == _matGroup,
              _matChipPick ??= g => Later(() => { _matGroup = g; _matScroll = Vector2.zero; }));

        bool grid = UiPrefs.PaletteGrid;
        Rect l2 = Line(26f);
        Rect bList = new Rect(l2.xMax - 28f, l2.y + 1f, 28f, 24f);
        Rect bGrid = new Rect(bList.x - 3f - 28f, l2.y + 1f, 28f, 24f);
        // Count for the status line: all entries when no group is set, that group's entries when
        // it exists, otherwise 0.
        int n = _matGroup.Length == 0 ? entries.Count : _matByGroup.TryGetValue(_matGroup, out List<SurfaceMaterials.Entry> groupEntries) ? groupEntries.Count : 0;
        Lbl(new Rect(l2.x, l2.y, bGrid.x - l2.x - 6f, l2.height), Txt("mat.count", (long)n, k => Loc.Tr($"{k} Materialien", $"{k} materials")), _status);
        // Each toggle reacts only when it is not already active. A click on the active mode queues
        // nothing.
        if (ButtonAt(bGrid, "", grid ? _chipActive : _chip, IconId.Tiles, Loc.Tr("Kacheln mit Vorschau", "Tiles with previews")) && !grid) Later(() => UiPrefs.PaletteGrid = true);
        if (ButtonAt(bList, "", grid ? _chip : _chipActive, IconId.List, Loc.Tr("Kompakte Liste", "Compact list")) && grid) Later(() => UiPrefs.PaletteGrid = false);
        Hint(Loc.Tr("Klick legt das Material sofort auf – die Liste bleibt offen zum Vergleichen. Fels-Shader zeigen oben ihre Deckschicht (Moos, Sand, Schnee).", "A click applies the material right away – the list stays open for comparing. Rock shaders show their top layer (moss, sand, snow) on top."));
        Spacer(2f);

        // A null current value becomes "", which matches the Automatic special row whose value is
        // also "".
        string cur = t.Get() ?? "";
        BeginScroll(ref _matScroll);
        // Sonderzeilen (Automatisch/Original) nur ohne Gruppenfilter und ohne Suche.
        if (_matGroup.Length == 0 && (t.Auto || t.Original) && _matSearch.Length == 0)
        {
            // Automatic and Original are pseudo-entries. They appear only in the unfiltered,
            // unsearched view, so filtering never hides the one the user has currently chosen.
            List<(string, string, string?)> specials = MatQuickSpecials(t);
            MatGroupBlock("_std", Loc.Tr("Standard", "Default"), specials.Count, cur, t, grid, i => specials[i]);
        }
        foreach (string g in SurfaceMaterials.Groups)
        {
            // When a group filter is active, only that group is drawn. "" lets every group
            // through.
            if (_matGroup.Length > 0 && g != _matGroup) continue;
            List<SurfaceMaterials.Entry>? list = _matByGroup.TryGetValue(g, out List<SurfaceMaterials.Entry>? v) ? v : null;
            int count = list?.Count ?? 0;
            // Empty groups are skipped. The exception is "eigene" for non-game-only targets, which
            // stays visible so its create footer can be reached.
            if (count == 0 && !(g == "eigene" && !t.GameOnly)) continue;
            // list! is only dereferenced for indexes below count. When list is null, count is 0,
            // so the delegate is never called.
            bool open = MatGroupBlock(g, SurfaceMaterials.GroupLabel(g), count, cur, t, grid, i => (list![i].Value, list[i].Label, list[i].Biome));
            // Anlegen-Werkzeug unter dem aufgeklappten Eigene-Abschnitt (wie das
            // Werkzeug unter Freie Objekte). Auch bei leerer Liste.
            if (g == "eigene" && open && !t.GameOnly) MatCustomFooter(t, cur);
        }
        // The hint appears only when a search produced no entries at all. An empty target list
        // without search text shows nothing extra.
        if (entries.Count == 0 && _matSearch.Length > 0) Callout(Loc.Tr("Nichts gefunden.", "Nothing found."), CalloutKind.Info);
        Spacer(8f);
        EndScroll();
    }

    private List<(string, string, string?)> MatQuickSpecials(MatTarget t)
    {
        // The same list instance is reused on each call. The caller must read it before the next
        // call to MatQuickSpecials.
        _matSpecials.Clear();
        // Automatic uses the empty value, so it is highlighted when the target's current value is
        // null or "".
        if (t.Auto) _matSpecials.Add(("", Loc.Tr(t.AutoDe!, t.AutoEn!), null));
        if (t.Original) _matSpecials.Add(("original", Loc.Tr("Original", "Original"), null));
        return _matSpecials;
    }

    private bool MatGroupBlock(string key, string title, int count, string cur, MatTarget t, bool grid, Func<int, (string Value, string Label, string? Biome)> item)
    {
        bool open = !_matCollapsed.Contains(key);
        // This toggles collapse: if Remove finds nothing to remove, the key was open and is added
        // to _matCollapsed.
        if (PaGroupHeader(title, GuiText.Int(count), open)) Later(() => { if (!_matCollapsed.Remove(key)) _matCollapsed.Add(key); });
        // A collapsed group returns false, so the caller does not draw a footer below it.
        if (!open) return false;
        if (grid)
        {
            // Columns are about 104 px wide with at least 2. Example: _w = 420 gives
            // floor(424/104) = 4 columns and cellW = (420 - 12) / 4 = 102.
            int cols = Mathf.Max(2, Mathf.FloorToInt((_w + 4f) / 104f));
            float cellW = (_w - 4f * (cols - 1)) / cols;
            // Tile height is the square image (cellW minus 12 px padding) plus 6 top, 30 for two
            // label lines and 4 spacing. For cellW 102 that is 130, and each row takes 134.
            float cellH = cellW - 2f * 6f + 6f + 30f + 4f;
            for (int start = 0; start < count; start += cols)
            {
                Rect row = Line(cellH + 4f);
                for (int col = 0; col < cols && start + col < count; col++)
                {
                    Rect cell = new Rect(row.x + col * (cellW + 4f), row.y, cellW, cellH);
                    (string Value, string Label, string? Biome) it = item(start + col);
                    // Tiles outside the scrolled view still get their button, but are passed
                    // visible = false so they skip drawing.
                    if (MatTile(cell, it.Value, it.Label, it.Biome, cur, t, MatVisible(cell))) MatPickLater(t, it.Value);
                }
            }
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                Rect row = Line(40f);
                (string Value, string Label, string? Biome) it = item(i);
                bool visible = MatVisible(row);
                // Values are compared case-insensitively, the same way MatTile and MatSwatches
                // compare them.
                bool on = string.Equals(it.Value, cur, StringComparison.OrdinalIgnoreCase);
                // The biome badge label is only looked up for visible rows with a biome.
                string? badge = !visible ? null : it.Biome == null ? null : ScatterPresets.BiomeLabel(it.Biome);
                if (visible && IsRepaint && Hover(row)) Tip(row, MatTip(it.Value, it.Label, it.Biome));
                // GUI.Button runs for every row on every event, visible or not. Only the drawing
                // below is culled.
                bool click = GUI.Button(row, GUIContent.none, on ? _rowActive : _row);
                if (visible && IsRepaint)
                {
                    MatImageBox(new Rect(row.x + 4f, row.y + 3f, 34f, 34f), it.Value, t);
                    float left = row.x + TopH;
                    // Badge width is the text width, capped at 40% of the space right of the label
                    // start, so a long biome name cannot squeeze the material label away.
                    float bw = string.IsNullOrEmpty(badge) ? 0f : Mathf.Min(SizeOf(_rowDetail, badge).x, (row.xMax - left) * 0.4f);
                    Lbl(new Rect(left, row.y, row.xMax - left - bw - 10f, row.height), it.Label, _rowLabel);
                    if (bw > 0f) Lbl(new Rect(row.xMax - bw - 6f, row.y, bw, row.height), badge, _rowDetail);
                }
                if (click) MatPickLater(t, it.Value);
            }
        }
        Spacer(4f);
        return true;
    }

    private bool MatVisible(Rect r)
        => Event.current.type != EventType.Layout && r.yMax >= _matScroll.y - 60f && r.y <= _matScroll.y + _leftRect.height + 60f;

    private string MatTip(string value, string label, string? biome)
    {
        // Automatic, Original and custom entries show only their label. Game materials also show
        // their raw value and, if present, the biome they mark.
        if (string.IsNullOrEmpty(value) || value == "original" || SurfaceMaterials.IsCustom(value)) return label;
        return label + "\n" + value + (biome != null ? Loc.Tr("\nprägend für " + ScatterPresets.BiomeLabel(biome), "\nsignature of " + ScatterPresets.BiomeLabel(biome)) : "");
    }

    private bool MatTile(Rect r, string value, string label, string? biome, string cur, MatTarget t, bool visible)
    {
        if (visible && IsRepaint && Hover(r)) Tip(r, MatTip(value, label, biome));
        // An invisible full-size button takes the click, and the card visuals are drawn by hand
        // below.
        bool clicked = GUI.Button(r, GUIContent.none, GUIStyle.none);
        // Off-screen or non-repaint passes still report the click but draw nothing.
        if (!visible || !IsRepaint) return clicked;
        bool on = string.Equals(value, cur, StringComparison.OrdinalIgnoreCase);
        _card.Draw(r, GUIContent.none, false, false, false, false);
        // The active style takes priority over the hover highlight.
        if (on) _rowActive.Draw(r, GUIContent.none, false, false, false, false);
        else if (Hover(r)) _row.Draw(r, GUIContent.none, true, false, false, false);
        // The image is square, inset 6 px on each side. This is the cellW - 12 term in
        // MatGroupBlock's height formula.
        float box = r.width - 12f;
        Rect imgR = new Rect(r.x + 6f, r.y + 6f, box, box);
        MatImageBox(imgR, value, t);
        GUIStyle st = PaTileStyle();
        Rect lbl = new Rect(r.x + 4f, imgR.yMax + 3f, r.width - 8f, 30f);
        st.normal.textColor = on ? Pal.Accent : Pal.Text;
        Lbl(lbl, PaTwoLines(label, lbl.width), st);
        // A small teal dot marks entries tied to a biome, standing in for the row view's text
        // badge.
        if (biome != null) Icon(new Rect(r.xMax - 17f, r.y + 8f, 12f, 12f), IconId.Dot, Pal.Teal);
        if (on)
        {
            Color c = GUI.color;
            GUI.color = Pal.Accent;
            // A thin accent bar along the bottom edge marks the current material, in addition to
            // the accent label color.
            GUI.DrawTexture(new Rect(r.x + 10f, r.yMax - 3f, r.width - HpCapH, 2f), Texture2D.whiteTexture);
            GUI.color = c;
        }
        return clicked;
    }

    private void MatCustomFooter(MatTarget t, string cur)
    {
        if (Button(Loc.Tr("Eigenes Material anlegen", "Create a custom material"), Btn.Normal, IconId.Plus,
                Loc.Tr("Startet als Variante des gerade gewählten Spielmaterials – Farbe, Deckschicht, Struktur und eigenes Bild stellst du danach im Inspektor ein.", "Starts as a variant of the currently chosen game material – set color, top layer, structure and your own image in the inspector afterwards."), 28f))
            Later(() => MatCreateCustom(t, cur));
        Hint(Loc.Tr("Eigene Bilder: PNG oder JPG in den Ordner maps/_textures legen (oder per MCP peak_import). Beim Speichern kopiert der Editor benutzte Bilder in den Kartenordner – Mitspieler bekommen sie mit der Karte.", "Your own images: put PNG or JPG files into maps/_textures (or use MCP peak_import). On save the editor copies used images into the map folder – players get them with the map."));
        if (Button(Loc.Tr("Bilder-Ordner öffnen", "Open image folder"), Btn.Normal, IconId.Folder)) OpenFolder(LookApplier.LibraryTextures);
    }

    private void MatCreateCustom(MatTarget t, string cur)
    {
        PeakMap? map = EditorSession.Map;
        // Without a loaded map there is nowhere to store the recipe, so the click does nothing.
        if (map == null) return;
        map.Materials ??= new Dictionary<string, MaterialDefSpec>(StringComparer.OrdinalIgnoreCase);
        string key = SurfaceMaterials.NewKey(map, "material");
        // The base is the current material only when it is a plain game material. Empty,
        // "original" or a custom value fall back to M_Rock.
        string @base = !string.IsNullOrEmpty(cur) && cur != "original" && !SurfaceMaterials.IsCustom(cur) ? cur : "M_Rock";
        map.Materials[key] = new MaterialDefSpec
        {
            Name = Loc.Tr("Eigenes Material " + key[(key.LastIndexOf('_') + 1)..], "Custom material " + key[(key.LastIndexOf('_') + 1)..]),
            Base = @base,
        };
        _matCustomVer++;
        // The target is switched to the new recipe and the filter moves to "eigene", so the new
        // entry is in view.
        t.Set("custom:" + key);
        _matGroup = "eigene";
    }

    /// <summary>
    /// Maps footstep sound values to short labels. "" means inherit from the base, and unknown
    /// values are shown as they are.
    /// </summary>
    private static string MatSoundLabel(string s) => s switch
    {
        "" => Loc.Tr("wie Grundlage", "like base"),
        "M_Rock" => Loc.Tr("Fels", "Rock"),
        "M_SaltRock" => Loc.Tr("Strandfels", "Beach rock"),
        "M_DesertSand" => Loc.Tr("Sand", "Sand"),
        "M_Rock_ice" => Loc.Tr("Eis", "Ice"),
        "M_Rock_Volcano" => Loc.Tr("Vulkan", "Volcano"),
        _ => s,
    };

    private void MatCustomChanged()
    {
        // Each recipe edit increments _matCustomVer and clears the SurfaceMaterials custom data
        // before calling Change.
        _matCustomVer++;
        // Vorschaubilder koennen sich unter gleichem Rezept-Key geaendert haben.
        SurfaceMaterials.ClearCustom();
        Change(false, true, true);
    }

    private void MatCustomEditor(string key)
    {
        PeakMap? map = EditorSession.Map;
        MaterialDefSpec? d = SurfaceMaterials.Def(key, map);
        // A key whose recipe is gone only shows a warning. None of the editor below is drawn.
        if (d == null)
        {
            Callout(Loc.Tr($"Eigenes Material „{key}“ fehlt in materials – bitte ein anderes wählen.", $"Custom material “{key}” is missing in materials – please choose another one."), CalloutKind.Warn);
            return;
        }
        // The recipe and key being edited are kept in fields for use outside this method.
        _mcDef = d;
        _mcKey = key;
        MaterialDefSpec def = d;
        Spacer(4f);
        BeginCard();
        InCaption(Loc.Tr("Eigenes Material · custom:" + key, "Custom material · custom:" + key),
                  Loc.Tr("Gilt überall, wo es gewählt ist – Felsen, Gelände, Höhlen, Streuflächen.", "Applies everywhere it is chosen – rocks, terrain, caves, scatter areas."));

        string nm = TextRow(Loc.Tr("Name", "Name"), def.Name ?? key, "matname");
        // Renaming is not routed through MatCustomChanged. It increments the counter and calls
        // Change with all flags false, without clearing custom data.
        if (nm != (def.Name ?? key)) Later(() => { def.Name = nm; _matCustomVer++; Change(false, false, false); });

        // A recipe is in variant mode exactly when Base is non-blank. Image mode is the case with
        // no base.
        bool variant = !string.IsNullOrWhiteSpace(def.Base);
        Grid(new[] { (true, Loc.Tr("Variante (PEAK-Stil)", "Variant (PEAK style)")), (false, Loc.Tr("Eigenes Bild", "Own image")) }, 2, x => x.Item2, x => x.Item1 == variant,
            x => Later(() =>
            {
                // Switching modes clears the fields that belong only to the other mode, and clears
                // the tint. Choosing the mode that is already active changes nothing.
                if (x.Item1 == variant) return;
                if (x.Item1)
                {
                    def.Base = "M_Rock";
                    def.Tiling = null;
                    def.Smoothness = null;
                }
                else
                {
                    def.Base = null;
                    def.Top = null;
                    def.Scale = null;
                }
                def.Color = null;
                MatCustomChanged();
            }));
        Hint(variant
            ? Loc.Tr("Kopie eines Spielmaterials im Insel-Shader: gleiche Beleuchtung, gleiche Deckschicht oben, triplanar – sieht aus wie PEAK.", "Copy of a game material in the island shader: same lighting, same top layer, triplanar – looks like PEAK.")
            : Loc.Tr("Dein Farbbild, in Metern auf die Fläche gelegt. Am besten nahtlos kachelnde Bilder (z. B. 512 × 512).", "Your color image, laid onto the surface in meters. Seamlessly tiling images work best (e.g. 512 × 512)."));

        if (variant)
        {
            // eigener Material-Browser (jedes Sammelmenue zeigt gar keinen
            // Stand – der Nutzer rat den Bestand aus der Vorschau)
            EditorUi.MatTarget t = MatForBase(def, key);
            {
                MatSeen(def);
                Rect r = Line(48f);
                MatImageBox(new Rect(r.x, r.y + 2f, 44f, 44f), def.Base, t);
                if (IsRepaint)
                {
                    Lbl(new Rect(r.x + 52f, r.y + 2f, r.width - 52f, HpCapH), Loc.Tr("Grundlage", "Base"), _status);
                    Lbl(new Rect(r.x + 52f, r.y + HpCapH, r.width - 52f, 22f), RockLook.Label(def.Base), _labelBold);
                }
                // The button toggles between Close and Choose depending on whether _matTarget is
                // this same instance, compared by reference.
                bool on = ReferenceEquals(_matTarget, t);
                if (Button(on ? Loc.Tr("Liste schließen", "Close list") : Loc.Tr("Grundlage wählen …", "Choose base …"), Btn.Normal, IconId.Tiles)) MatToggleLater(t);
                InCaption(Loc.Tr("Einfärben", "Tint"));
                MatSwatches(def.Color, allowNone: true, v => { def.Color = v; MatCustomChanged(); });
                InCaption(Loc.Tr("Deckschicht oben", "Top layer"), Loc.Tr("Was die Insel-Shader auf nach oben zeigende Flächen legen – Moos, Sand, Schnee.", "What the island shaders put on upward faces – moss, sand, snow."));
                MatTopRow(def);
                float sc = Slider(Loc.Tr("Strukturgröße", "Structure size"), def.Scale ?? 1f, 0.25f, 4f, "×");
                // Scale 1 is stored as null. Other values are rounded to steps of 0.05, so 1.337
                // becomes round(26.74)/20 = 1.35.
                if (!Mathf.Approximately(sc, def.Scale ?? 1f))
                {
                    def.Scale = Mathf.Approximately(sc, 1f) ? null : Mathf.Round(sc * 20f) / 20f;
                    MatCustomChanged();
                }
                InCaption(Loc.Tr("Struktur-Bild (optional)", "Structure image (optional)"),
                    Loc.Tr("Ersetzt die Grauwert-Struktur des Shaders (Risse, Flecken). Hell/dunkel zählt, Farbe kommt vom Material.", "Replaces the shader's grayscale structure (cracks, blotches). Light/dark counts, color comes from the material."));
                MatTextureRow(def, allowNone: true);
            }
        }
        else
        {
            InCaption(Loc.Tr("Bild", "Image"));
            MatTextureRow(def, allowNone: false);
            // In image mode a recipe without a texture gets a warning, because the material is
            // skipped until an image is set.
            if (string.IsNullOrWhiteSpace(def.Texture)) Callout(Loc.Tr("Noch kein Bild gewählt – bis dahin bleibt das Material weg.", "No image chosen yet – until then the material is skipped."), CalloutKind.Warn);
            float tile = Slider(Loc.Tr("Kachelgröße", "Tile size"), def.Tiling ?? 4f, 0.5f, HpCapH, "m");
            // Tiling is rounded to quarter meters: 3.6 gives round(14.4)/4 = 3.5. The default when
            // unset is 4.
            if (!Mathf.Approximately(tile, def.Tiling ?? 4f)) { def.Tiling = Mathf.Round(tile * 4f) / 4f; MatCustomChanged(); }
            InCaption(Loc.Tr("Einfärben", "Tint"));
            MatSwatches(def.Color, allowNone: true, v => { def.Color = v; MatCustomChanged(); });
            float gl = Slider(Loc.Tr("Glanz", "Gloss"), def.Smoothness ?? 0.10f, 0f, 1f, "");
            // Gloss is rounded to hundredths, with 0.10 used when unset.
            if (!Mathf.Approximately(gl, def.Smoothness ?? 0.10f)) { def.Smoothness = Mathf.Round(gl * 100f) / 100f; MatCustomChanged(); }
        }

        InCaption(Loc.Tr("Schrittgeräusch", "Footsteps"));
        Grid(MatSounds, 3, MatSoundLabel, s => (def.Sound ?? "") == s, s => Later(() =>
        {
            if ((def.Sound ?? "") == s) return;
            // The empty choice is stored as null, which MatSoundLabel shows as "like base".
            def.Sound = s.Length == 0 ? null : s;
            MatCustomChanged();
        }));

        Spacer(2f);
        // The usage count of the custom: reference is shown in the delete button so the user sees
        // how many places fall back.
        int users = MatUsers(map!, "custom:" + key);
        if (Button(Loc.Tr($"Eigenes Material löschen ({users}× benutzt)", $"Delete custom material (used {users}×)"), Btn.Danger, IconId.Trash,
                Loc.Tr("Entfernt das Rezept; wer es benutzt, wird wieder automatisch. Strg+Z holt es zurück.", "Removes the recipe; everything using it goes back to automatic. Ctrl+Z brings it back.")))
            Later(() => MatDeleteCustom(map!, key));
        EndCard();
    }

    private void MatSwatches(string? current, bool allowNone, Action<string?> set)
    {
        var pal = LookApplier.Palette;
        // With allowNone the first slot is the "none" swatch, and palette indexes shift by one.
        // Example: 8 colors with allowNone give 9 slots.
        int n = pal.Length + (allowNone ? 1 : 0);
        // Swatches are at most 24 px and shrink to fit. With 9 slots and _w = 200, size = (200 -
        // 32) / 9 ≈ 18.7.
        float size = Mathf.Min(24f, (_w - 4f * (n - 1)) / n);
        Rect row = Line(size + 2f);
        string? picked = null;
        bool didPick = false;
        for (int i = 0; i < n; i++)
        {
            Rect c = new Rect(row.x + i * (size + 4f), row.y, size, size);
            bool none = allowNone && i == 0;
            var p = none ? default : pal[i - (allowNone ? 1 : 0)];
            string? val = none ? null : p.Item1;
            if (IsRepaint && Hover(c)) Tip(c, none ? Loc.Tr("keine (wie Grundlage)", "none (like base)") : p.Item2);
            // A click is only recorded here. It is applied once after the loop, so at most one set
            // call is queued per pass.
            if (GUI.Button(c, GUIContent.none, GUIStyle.none)) { picked = val; didPick = true; }
            if (IsRepaint)
            {
                Color prev = GUI.color;
                GUI.color = none ? Pal.Inset : p.Item3;
                GUI.DrawTexture(c, Texture2D.whiteTexture);
                GUI.color = prev;
                if (none) Icon(new Rect(c.x + 4f, c.y + 4f, c.width - 8f, c.height - 8f), IconId.Close, Pal.Muted);
                // The none swatch is framed when current is null or empty. A color swatch is
                // framed on a case-insensitive value match.
                if (none ? string.IsNullOrEmpty(current) : string.Equals(current, val, StringComparison.OrdinalIgnoreCase))
                    DrawFrame(new Rect(c.x - 1f, c.y - 1f, c.width + 2f, c.height + 2f), Pal.Accent, 2f);
            }
        }
        Spacer(2f);
        // A choice equal to the current value, counting null as "", queues nothing, so no needless
        // change is triggered.
        if (didPick && !string.Equals(picked ?? "", current ?? "", StringComparison.OrdinalIgnoreCase))
            Later(() => set(picked));
    }

    private void MatTopRow(MaterialDefSpec def)
    {
        // Top has three states: null means like base, "none" means no top layer, and any other
        // value is a palette color.
        bool none = string.Equals(def.Top, "none", StringComparison.OrdinalIgnoreCase);
        Grid(new[] { ("", Loc.Tr("wie Grundlage", "like base")), ("none", Loc.Tr("keine", "none")) }, 2, x => x.Item2, x => x.Item1 == "" ? string.IsNullOrEmpty(def.Top) : none,
            x => Later(() =>
            {
                // The empty option is stored as null. Only "none" is written as text.
                string? want = x.Item1.Length == 0 ? null : x.Item1;
                if (def.Top == want) return;
                def.Top = want;
                MatCustomChanged();
            }));
        // While Top is "none" the swatches get null, so no color is framed. Picking a color
        // replaces "none".
        MatSwatches(none ? null : def.Top, allowNone: false, v => { def.Top = v; MatCustomChanged(); });
    }

    private void MatTextureRow(MaterialDefSpec def, bool allowNone)
    {
        List<(string Rel, string Name)> found = LookApplier.ListTextures();
        var vals = new List<string>();
        // In optional mode "" is offered first as the "none" chip.
        if (allowNone) vals.Add("");
        foreach ((string Rel, string Name) f in found) vals.Add(f.Rel);
        // unbekanntes Bild aus der Datei trotzdem anbieten, damit nichts verloren geht
        if (!string.IsNullOrWhiteSpace(def.Texture) && !vals.Contains(def.Texture!)) vals.Add(def.Texture!);
        // The empty-library message appears when no real image is offered, that is, when only the
        // "none" entry exists or the list is empty.
        if (vals.Count == 0 || vals.Count == 1 && allowNone)
            Muted(Loc.Tr("Keine Bilder gefunden – PNG/JPG nach maps/_textures legen.", "No images found – put PNG/JPG files into maps/_textures."));
        // Dateinamen statt Stammnamen anzeigen – der Stammname sagt dem Nutzer nichts.
        if (vals.Count > 0)
            Chips(vals, x => x.Length == 0 ? Loc.Tr("keins", "none") : System.IO.Path.GetFileName(x),
                x => (def.Texture ?? "") == x,
                x => Later(() =>
                {
                    // Choosing "none" stores null. Choosing the current texture again returns
                    // early and triggers no change.
                    string? want = x.Length == 0 ? null : x;
                    if (def.Texture == want) return;
                    def.Texture = want;
                    MatCustomChanged();
                }));
        if (Button(Loc.Tr("Bilder-Ordner öffnen", "Open image folder"), Btn.Normal, IconId.Folder)) OpenFolder(LookApplier.LibraryTextures);
    }
}
