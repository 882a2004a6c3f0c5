/*
 * Builds the palette parts of the editor side panel: hazard tooltips, the custom assets and models
 * section, the searchable block picker with biome filter and tick boxes, and the scatter preset
 * chooser. A two-click delete for custom rocks is also here. Most GUI state changes are handed to
 * Later instead of being assigned while the list is drawn. Several results are cached in fields
 * and rebuilt only when their inputs change: grouped picker lists, biome choices, derived
 * GUIStyles and two-line tile names. After a reload or a rock delete, those caches are nulled so
 * they are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorviNex.Build;
using LorviNex.Build.Models;
using UnityEngine;

#nullable enable
namespace LorviNex.Editor;

internal sealed partial class EditorUi
{
    /// <summary>
    /// Builds a rich-text tooltip in four lines: the bold label, a description chosen by h.Kind,
    /// the default size, and how to place the hazard.
    /// </summary>
    private string PaHazardTip(HazardCatalog.Entry h, string label)
    {
        // A kind with no entry here falls through to its raw Kind string, so the tooltip still
        // shows something.
        string what = h.Kind switch
        {
            "tornado" => Loc.Tr("Tornado-Spawner aus dem Biom", "Tornado spawner from the biome"),
            "wind" => Loc.Tr("Sturmzone aus dem Biom", "Storm zone from the biome"),
            "gloom" => Loc.Tr("Dunstnebel aus dem Biom", "Gloom fog from the biome"),
            "zone" => Loc.Tr("Zone mit frei wählbaren Effekten", "Zone with effects of your choice"),
            "heat" => Loc.Tr("Die Sonne brennt, wo nichts Schatten wirft", "The sun burns wherever there is no shade"),
            "wall" => Loc.Tr("Nebelwand als Sperre", "Fog wall as a barrier"),
            "teleport" => Loc.Tr("Zone, die an ein Ziel bringt – auf Wunsch in beide Richtungen, andere Seite ausblendbar", "Zone that takes you to a destination – optionally both ways, other side can be hidden"),
            "water" => Loc.Tr("Wasser zum Schwimmen und Tauchen – mit Luft, Ertrinken, auf Wunsch steigend", "Water to swim and dive in – with air, drowning, optionally rising"),
            "lava" => Loc.Tr("Lava wie in der Caldera – Hitze, hochgeschleudert, auf Wunsch steigend", "Lava like in the Caldera – heat, thrown up, optionally rising"),
            "air" => Loc.Tr("Luftblase unter Wasser – füllt die Luft wieder auf", "Air bubble under water – refills your air"),
            "river" => Loc.Tr("Quelle setzen – das Wasser fließt dem Gelände nach bergab, über Klippen als Wasserfall", "Place a source – the water follows the terrain downhill, over cliffs as a waterfall"),
            "lavaflow" => Loc.Tr("Quelle setzen – die Lava fließt dem Gelände nach bergab, glühend und heiß", "Place a source – the lava follows the terrain downhill, glowing and hot"),
            _ => h.Kind
        };
        Vector3 size = h.DefaultSize;
        // The size components are formatted with no decimals, so a DefaultSize of (12.4, 6, 30.7)
        // reads "12 × 6 × 31 m".
        string sizeText = Loc.Tr(string.Format("Standardgröße {0:0} × {1:0} × {2:0} m", size.x, size.y, size.z),
                                 string.Format("Default size {0:0} × {1:0} × {2:0} m", size.x, size.y, size.z));
        // river and lavaflow are placed as a single source point, and tornado is clicked or
        // dragged. Every other kind is drawn out as an area, or dropped at default size by
        // dragging.
        string how = h.Kind == "river" || h.Kind == "lavaflow"
            ? Loc.Tr("Klicken setzt die Quelle", "Click places the source")
            : h.Kind == "tornado"
                ? Loc.Tr("Klicken zum Setzen · in die Welt ziehen", "Click to place · drag into the world")
                : Loc.Tr("Klicken, dann in der Welt aufziehen · Ziehen setzt die Standardgröße", "Click, then draw it in the world · drag to drop it at default size");
        return "<b>" + label + "</b>\n" + what + "\n" + sizeText + "\n" + how;
    }

    /// <summary>
    /// Draws the collapsible "Custom assets &amp; models" section with counts, a reload button, two
    /// folder buttons and a usage hint.
    /// </summary>
    private void PaAssetsSection()
    {
        int assets = AssetLibrary.PrefabCount;
        int models = ModelLibrary.Count;
        // The collapsed-header summary is only built on repaint passes; on other passes null is
        // passed.
        string? summary = !IsRepaint ? null
            : Loc.Tr($"{assets} Assets · {models} Modelle", $"{assets} assets · {models} models");
        // When the section is collapsed, BeginSection returns false and nothing inside is drawn,
        // so EndSection is only reached on the open path.
        if (!BeginSection("palette.assets", Loc.Tr("Eigene Assets & Modelle", "Custom assets & models"), summary, false, IconId.Folder))
        {
            return;
        }
        KeyValue(Loc.Tr("Assets", "Assets"),
                 Loc.Tr($"{assets} aus {AssetLibrary.BundleCount} Bundle(s)", $"{assets} from {AssetLibrary.BundleCount} bundle(s)"));
        // Models whose Error is non-null count as broken and are shown after the model count in
        // red.
        int broken = ModelLibrary.All.Count(e => e.Error != null);
        KeyValue(Loc.Tr("Modelle", "Models"),
                 models.ToString() + (broken > 0 ? "  <color=#e36352>" + Loc.Tr($"{broken} fehlerhaft", $"{broken} broken") + "</color>" : ""));
        Spacer(4f);
        if (Button(Loc.Tr("Neu laden", "Reload"), Btn.Normal, IconId.Refresh,
                   Loc.Tr("Asset-Bundles und 3D-Modelle neu einlesen", "Load asset bundles and 3D models again from disk"), 28f))
        {
            // The reload is not quiet, so it always reports a summary message.
            Later(() => PaReloadAssets(false));
        }
        Rect line = Line(28f);
        // Splits the row into two equal buttons with a 4-pixel gap: a 300-pixel row gives two
        // 148-pixel halves.
        float half = (line.width - 4f) * 0.5f;
        if (ButtonAt(new Rect(line.x, line.y, half, 28f), Loc.Tr("Kartenordner", "Map folder"), _button, IconId.Folder,
                     Loc.Tr("Modellordner dieser Karte öffnen (…/models)", "Open this map's model folder (…/models)"), TextAnchor.MiddleCenter))
        {
            // With no map directory, null is passed to OpenFolder in place of a models path.
            OpenFolder(string.IsNullOrEmpty(EditorSession.MapDir) ? null : System.IO.Path.Combine(EditorSession.MapDir, "models"));
        }
        if (ButtonAt(new Rect(line.x + half + 4f, line.y, half, 28f), Loc.Tr("Bibliothek", "Library"), _button, IconId.Folder,
                     Loc.Tr("Modell-Bibliothek für alle Karten öffnen", "Open the model library shared by all maps"), TextAnchor.MiddleCenter))
        {
            OpenFolder(ModelLibrary.LibraryDir);
        }
        string category = PrefabCategories.Display("Eigene Modelle");
        Hint(Loc.Tr("3D-Modelle (.glb, .gltf, .obj + .mtl) in einen der Ordner legen, dann „Neu laden“ – sie erscheinen unter „" + category + "“.",
                    "Put 3D models (.glb, .gltf, .obj + .mtl) into one of the folders, then “Reload” – they appear under “" + category + "”."));
        EndSection();
    }

    /// <summary>
    /// True only while this same id was armed less than four seconds ago by the unscaled real-time
    /// clock.
    /// </summary>
    private bool PaRockArmed(string id)
    {
        return _paRockArmed == id && Time.realtimeSinceStartup - _paRockArmedAt < 4f;
    }

    /// <summary>Der erste Klick macht den Papierkorb scharf, der zweite innerhalb von
    /// vier Sekunden löscht den eigenen Fels.</summary>
    private void PaRockTrashClick(string id)
    {
        // First click or an expired window: arm this id, stamp the time and warn how many placed
        // copies and scatter areas use the rock.
        if (!PaRockArmed(id))
        {
            _paRockArmed = id;
            _paRockArmedAt = Time.realtimeSinceStartup;
            var (placed, areas) = CustomRocks.Uses(EditorSession.Map, id);
            // The usage note is left empty when nothing uses the rock.
            string loses = placed + areas == 0 ? ""
                : Loc.Tr($" {placed} gesetzte Kopie(n) und {areas} Streufläche(n) verlieren ihn.",
                         $" {placed} placed copies and {areas} scatter area(s) lose it.");
            string name = CustomRocks.NameOf("rock:" + id);
            // The message is shown for 4 seconds, matching the arming window.
            EditorSession.Say(Loc.Tr("Eigenen Fels „" + name + "“ löschen? Nochmal auf den Papierkorb klicken.",
                                     "Delete custom rock “" + name + "”? Click the bin again.") + loses, 4f, true);
            return;
        }
        // Disarming before the deferred delete means a third click starts a new confirmation, not
        // a second delete.
        _paRockArmed = null;
        Later(() =>
        {
            var (copies, areas) = CustomRocks.Delete(EditorSession.Map, id);
            // After deletion the selection and the grouped lists are dropped, so nothing keeps
            // pointing at the removed rock and the palette is rebuilt.
            EditorSession.ClearSelection();
            _grouped = null;
            _paPickGrouped = null;
            _paletteDirty = true;
            Change(false, true, true);
            EditorSession.Say(Loc.Tr("Eigener Fels „" + id + "“ gelöscht", "Custom rock “" + id + "” deleted")
                              + (copies + areas > 0
                                  ? Loc.Tr($" – {copies} Kopie(n) und {areas} Streufläche(n) angepasst (Strg+Z holt sie zurück).",
                                           $" – {copies} copies and {areas} scatter area(s) updated (Ctrl+Z brings them back).")
                                  : "."), 5f, true);
        });
    }

    /// <summary>
    /// Reloads bundles and models, then drops every cached palette list so they are rebuilt against
    /// the new catalog. With quiet set, a message appears only when some models failed.
    /// </summary>
    private void PaReloadAssets(bool quiet = false)
    {
        AssetLibrary.Reload();
        _grouped = null;
        _paHazards = null;
        _paPickGrouped = null;
        _paBiomeIds = null;
        _paletteDirty = true;
        // Placed objects are invalidated too, because their prefabs may have changed with the
        // reload.
        EditorSession.InvalidateObjects();
        int broken = ModelLibrary.All.Count(e => e.Error != null);
        int models = ModelLibrary.Count;
        // The trace line is always written, whether quiet or not, so failures can be looked up in
        // the log.
        Plugin.Trace($"[Forge] Bausteine neu geladen: {AssetLibrary.PrefabCount} Prefabs aus {AssetLibrary.BundleCount} Bundle(s), {models} Modelle (GLB/glTF/OBJ), {broken} fehlerhaft.");
        string failed = broken > 0
            ? Loc.Tr($" {broken} Modell(e) ließen sich nicht laden – siehe Log.", $" {broken} model(s) couldn’t be loaded – see the log.")
            : "";
        if (!quiet)
        {
            EditorSession.Say(Loc.Tr($"Bausteine aktualisiert – {models} eigene 3D-Modelle verfügbar.",
                                     $"Blocks updated – {models} custom 3D models available.") + failed, 5f, true);
            return;
        }
        // In quiet mode only failures are reported, with the leading space trimmed and shown a
        // little longer.
        if (broken > 0)
        {
            EditorSession.Say(failed.Trim(), 6f, true);
        }
    }

    /// <summary>Bausteinliste mit Suche, Biom-Filter und Häkchen. Gibt zurück, ob sich
    /// die Auswahl geändert hat.</summary>
    private bool PrefabPicker(List<string> chosen)
    {
        // changed reports edits to chosen made in this call: the clear button and row clicks.
        var changed = false;
        var biomes = PaBiomeChoices();
        // Resets a biome filter that is no longer offered, for example after a reload removed that
        // biome.
        if (_pickBiome.Length > 0 && !biomes.Contains(_pickBiome))
        {
            _pickBiome = "";
        }
        string typed = SearchField(_pickSearch, "pick", Loc.Tr("Bausteine suchen …", "Search blocks …"));
        // The typed search and the reset of closed groups are applied through Later, so this pass
        // keeps using the old _pickSearch.
        if (typed != _pickSearch)
        {
            Later(() =>
            {
                _pickSearch = typed;
                _paPickClosed.Clear();
            });
        }
        this.Chips(biomes, PaBiomeLabel, b => b == _pickBiome, b => Later(() => _pickBiome = b), null);

        // A hash set copy of chosen gives quick lookups while drawing; both are updated together
        // on every toggle below.
        var selected = new HashSet<string>(chosen);
        Rect head = Line(26f);
        string clear = Loc.Tr("Alle ab", "Clear");
        float clearW = Mathf.Min(head.width * 0.5f, SizeOf(_chip, clear).x + 28f);
        Lbl(new Rect(head.x, head.y, head.width - clearW - 6f, head.height),
            chosen.Count == 0 ? Loc.Tr("Nichts angehakt", "Nothing selected")
                              : Loc.Tr($"{chosen.Count} angehakt", $"{chosen.Count} selected"), _status);
        // The clear button is disabled while nothing is ticked, and GUI.enabled is restored
        // afterwards so later controls are not affected.
        bool wasEnabled = GUI.enabled;
        GUI.enabled = wasEnabled && chosen.Count > 0;
        if (ButtonAt(new Rect(head.xMax - clearW, head.y + 1f, clearW, 24f), clear, _chip, IconId.Close,
                     Loc.Tr("Alle Häkchen entfernen", "Deselect all blocks"), TextAnchor.MiddleCenter))
        {
            chosen.Clear();
            changed = true;
        }
        GUI.enabled = wasEnabled;
        // The "fits" hint appears only when the filter is a real game biome, the same case in
        // which rows can carry the "fits" tag.
        if (Array.IndexOf(BiomeFit.GameBiomes, _pickBiome) >= 0)
        {
            Hint(Loc.Tr("„passt“: passt zu " + ShortBiome(_pickBiome) + ", das Spiel streut es dort aber nicht selbst.",
                        "“fits”: good for " + ShortBiome(_pickBiome) + ", but the game doesn't place it there itself."));
        }
        Spacer(2f);

        // Regrouping is costly, so it runs only when the search text, the biome filter or the
        // catalog size has changed since the last grouping.
        if (_paPickGrouped == null
            || !string.Equals(_paPickSearchFor, _pickSearch, StringComparison.Ordinal)
            || !string.Equals(_paPickBiomeFor, _pickBiome, StringComparison.Ordinal)
            || _paPickCountFor != PrefabCatalog.Count)
        {
            _paPickGrouped = PrefabCategories.Grouped(_pickSearch, _pickBiome);
            _paPickSearchFor = _pickSearch;
            _paPickBiomeFor = _pickBiome;
            _paPickCountFor = PrefabCatalog.Count;
        }
        bool searching = !string.IsNullOrEmpty(_pickSearch);
        int shownGroups = 0;
        // Groups are walked in PrefabCategories.Order; categories missing from the grouping or
        // empty are skipped and not counted.
        foreach (string category in PrefabCategories.Order)
        {
            if (!_paPickGrouped.TryGetValue(category, out var names) || names.Count == 0)
            {
                continue;
            }
            shownGroups++;
            int ticked = 0;
            foreach (string n in names)
            {
                if (selected.Contains(n))
                {
                    ticked++;
                }
            }
            // Bei aktiver Suche sind Gruppen offen, bis man sie schließt; sonst umgekehrt.
            bool open = searching ? !_paPickClosed.Contains(category) : _pickOpen.Contains(category);
            // Ticked and total counts are packed into one long, ticked in the high 32 bits and
            // total in the low ones. With 3 of 10 the lambda unpacks on=3 and all=10 and returns
            // "3 of 10", accented because on is above zero.
            string count = Txt(Cat("pa.pick.", category), (long)ticked << 32 | (uint)names.Count, k =>
            {
                int on = (int)(k >> 32);
                int all = (int)(uint)k;
                string text = Loc.Tr($"{on} von {all}", $"{on} of {all}");
                return on <= 0 ? text : Acc(text);
            });
            if (PaGroupHeader(PrefabCategories.Display(category), count, open))
            {
                // The loop values are copied into locals so the deferred lambda toggles the group
                // as it was at click time.
                string group = category;
                bool wasSearching = searching;
                Later(() =>
                {
                    // A header click toggles membership in the set that applies: the closed set
                    // while searching, the open set otherwise. It also drops the group's show-all
                    // flag.
                    var set = wasSearching ? _paPickClosed : _pickOpen;
                    if (!set.Remove(group))
                    {
                        set.Add(group);
                    }
                    _paPickAll.Remove(group);
                });
            }
            if (!open)
            {
                continue;
            }
            bool showAll = _paPickAll.Contains(category);
            int hidden = 0;
            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];
                bool on = selected.Contains(name);
                // Past PaPickMax rows, unticked entries are only counted as hidden unless show-all
                // is set; ticked rows are always drawn so the selection stays visible.
                if (i >= PaPickMax && !on && !showAll)
                {
                    hidden++;
                }
                else if (PaPickRow(name, on))
                {
                    // Clicking a row flips its tick in both chosen and the local set.
                    if (on)
                    {
                        chosen.Remove(name);
                        selected.Remove(name);
                    }
                    else
                    {
                        chosen.Add(name);
                        selected.Add(name);
                    }
                    changed = true;
                }
            }
            // The show-more button lists the full group size and how many rows were held back.
            if (hidden > 0)
            {
                string group = category;
                if (Button(Loc.Tr($"Alle {names.Count} zeigen ({hidden} weitere)", $"Show all {names.Count} ({hidden} more)"),
                           Btn.Ghost, IconId.ChevronDown,
                           Loc.Tr("Blendet die übrigen Zeilen dieser Gruppe ein – oder die Suche eingrenzen.",
                                  "Shows the remaining rows of this group – or narrow the search."), 28f))
                {
                    Later(() => _paPickAll.Add(group));
                }
            }
            Spacer(4f);
        }
        // Only when every category was empty or missing does the "Nothing found" line appear.
        if (shownGroups == 0)
        {
            Muted(Loc.Tr("Nichts gefunden – Suche oder Biom-Filter lockern.", "Nothing found – try a shorter search or another biome."));
        }
        return changed;
    }

    /// <summary>
    /// Draws one clickable picker row and returns whether it was pressed. The tick box, thumbnail,
    /// label and "fits" tag are painted only on repaint and only when the row is near the visible
    /// scroll area.
    /// </summary>
    private bool PaPickRow(string name, bool on)
    {
        Rect row = Line(28f);
        if (IsRepaint && Hover(row))
        {
            Tip(row, PaPrefabTip(name, _pickBiome, on ? Loc.Tr("Klicken entfernt das Häkchen", "Click to deselect")
                                                      : Loc.Tr("Klicken zum Anhaken", "Click to select")));
        }
        // The button is drawn with empty content on every pass, so clicks are handled even where
        // the decoration is skipped.
        bool pressed = GUI.Button(row, GUIContent.none, on ? _rowActive : _row);
        if (IsRepaint && PaInspectorVisible(row))
        {
            var box = new Rect(row.x + 6f, row.y + (row.height - 16f) * 0.5f, 16f, 16f);
            (on ? _chipActive : _skin.textField).Draw(box, GUIContent.none, Hover(row), false, false, false);
            if (on)
            {
                Icon(new Rect(box.x + 2f, box.y + 2f, 12f, 12f), IconId.Check, Pal.AccentInk);
            }
            var thumb = new Rect(box.xMax + 6f, row.y + 2f, row.height - 4f, row.height - 4f);
            // Without a prefab icon, a faint box icon is centered in the thumbnail square.
            Texture2D icon = PrefabIcons.Get(name);
            if (icon != null)
            {
                GUI.DrawTexture(thumb, icon, ScaleMode.ScaleToFit);
            }
            else
            {
                Icon(new Rect(thumb.center.x - 8f, thumb.center.y - 8f, 16f, 16f), IconId.Box, Pal.Faint);
            }
            float x = thumb.xMax + 6f;
            string? fits = PaFitsOnly(name, _pickBiome) ? Loc.Tr("passt", "fits") : null;
            // The "fits" tag takes at most 40% of the width right of the thumbnail; the name label
            // gets the rest minus 10 pixels.
            float fitsW = fits == null ? 0f : Mathf.Min(SizeOf(_rowDetail, fits).x, (row.xMax - x) * 0.4f);
            Lbl(new Rect(x, row.y, Mathf.Max(0f, row.xMax - x - fitsW - 10f), row.height), InPrimLabel(name), _rowLabel);
            if (fitsW > 0f)
            {
                Lbl(new Rect(row.xMax - fitsW - 6f, row.y, fitsW, row.height), fits, _rowDetail);
            }
        }
        return pressed;
    }

    /// <summary>
    /// Tests a rect against the inspector scroll view with a 40-pixel margin on both sides. At
    /// scroll y 500 and view height 600, rows count as visible when they end at 460 or later and
    /// start at 1140 or earlier.
    /// </summary>
    private bool PaInspectorVisible(Rect r)
    {
        return r.yMax >= _inspectorScroll.y - 40f && r.y <= _inspectorScroll.y + _rightRect.height + 40f;
    }

    /// <summary>
    /// The list starts with an empty id, which stands for "All", followed by the catalog's biome
    /// names. It is rebuilt whenever the catalog count changes.
    /// </summary>
    private List<string> PaBiomeChoices()
    {
        if (_paBiomeIds == null || _paBiomeCount != PrefabCatalog.Count)
        {
            _paBiomeIds = new List<string> { "" };
            _paBiomeIds.AddRange(PrefabCatalog.BiomeNames);
            _paBiomeCount = PrefabCatalog.Count;
        }
        return _paBiomeIds;
    }

    private static string PaBiomeLabel(string biome)
    {
        return string.IsNullOrEmpty(biome) ? Loc.Tr("Alle", "All") : ShortBiome(biome);
    }

    /// <summary>
    /// Maps the German internal group names to localized labels and "Peak" to "Gipfel"/"Peak". Game
    /// biomes take the scatter preset label, and anything else is returned unchanged.
    /// </summary>
    private static string ShortBiome(string b) => b switch
    {
        "Gegenstände" => Loc.Tr("Gegenstände", "Items"),
        "Allgemein" => Loc.Tr("Allgemein", "General"),
        "Gefahren" => Loc.Tr("Gefahren", "Hazards"),
        "Formen" => Loc.Tr("Formen", "Shapes"),
        "Eigene Felsen" => Loc.Tr("Eigene Felsen", "Custom rocks"),
        "Modelle" => Loc.Tr("Modelle", "Models"),
        "Eigene" => Loc.Tr("Eigene", "Custom"),
        "Insel" => Loc.Tr("Insel", "Island"),
        "Peak" => Loc.Tr("Gipfel", "Peak"),
        _ => Array.IndexOf(BiomeFit.GameBiomes, b) >= 0 ? ScatterPresets.BiomeLabel(b) : b
    };

    /// <summary>Passt zum Biom, wird dort vom Spiel aber nicht selbst gestreut.</summary>
    private static bool PaFitsOnly(string name, string biome)
    {
        // Needs a non-empty filter that is one of the game biomes and a prefab the catalog does
        // not mark as native there.
        return !string.IsNullOrEmpty(biome)
               && Array.IndexOf(BiomeFit.GameBiomes, biome) >= 0
               && !PrefabCatalog.IsNative(name, biome);
    }

    /// <summary>
    /// Tooltip text: bold name, category, the game biomes the prefab is native to, a fit line, and
    /// the optional action line.
    /// </summary>
    private static string PaPrefabTip(string name, string filter, string action)
    {
        var sb = new StringBuilder();
        sb.Append("<b>").Append(InPrimLabel(name)).Append("</b>\n").Append(PrefabCategories.Display(PrefabCategories.Of(name)));
        // Native biomes are limited to game biomes plus "Peak"; other catalog groups are left out.
        var native = PrefabCatalog.NativeBiomes(name)
            .Where(b => Array.IndexOf(BiomeFit.GameBiomes, b) >= 0 || b == "Peak")
            .Select(ShortBiome)
            .ToList();
        if (native.Count > 0)
        {
            sb.Append('\n').Append(Loc.Tr("Im Spiel in: ", "Used by the game in: ")).Append(string.Join(", ", native));
        }
        // The tooltip shows either the single "fits the filtered biome" line or, otherwise, the
        // general list of other fitting biomes.
        if (PaFitsOnly(name, filter))
        {
            sb.Append('\n').Append(Loc.Tr("Passt zu " + ShortBiome(filter) + " – dort streut das Spiel es nicht selbst",
                                          "Fits " + ShortBiome(filter) + " – the game doesn't place it there itself"));
        }
        else
        {
            List<string> fits = PrefabCatalog.FitBiomes(name);
            if (fits.Count > 0)
            {
                sb.Append('\n').Append(Loc.Tr("Passt auch zu: ", "Also fits: ")).Append(string.Join(", ", fits.Select(ShortBiome)));
            }
        }
        if (!string.IsNullOrEmpty(action))
        {
            sb.Append('\n').Append(action);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Draws the general preset grid, optionally led by the empty preset, then biome chips and the
    /// presets of the chosen biome. Applying is passed to Later.
    /// </summary>
    private void PresetChooser(Func<ScatterPreset, bool> isActive, Action<ScatterPreset> apply, bool withEmpty)
    {
        var presets = new List<ScatterPreset>();
        if (withEmpty)
        {
            presets.Add(ScatterPresets.Empty);
        }
        presets.AddRange(ScatterPresets.All);
        this.Grid(presets, 3, x => x.Label ?? "", isActive, p => Later(() => apply(p)), false, x => x.Hint);

        Heading(Loc.Tr("Nach Biom", "By biome"), null);
        Hint(Loc.Tr("Jede Gruppe enthält genau die Bausteine, die das Spiel in diesem Biom streut.",
                    "Each group holds exactly the blocks the game scatters in that biome."));
        this.Chips(PaPresetBiomeIds,
                   b => b.Length == 0 ? Loc.Tr("Alle", "All") : ScatterPresets.BiomeLabel(b),
                   b => b == _presetBiome,
                   b => Later(() => _presetBiome = b),
                   null);
        List<ScatterPreset> forBiome = ScatterPresets.ForBiome(_presetBiome);
        if (forBiome.Count > 0)
        {
            // Applying a biome preset also sets the picker's biome filter to that biome, so the
            // picker then shows the same biome.
            this.Grid(forBiome, 3, PaPresetShort, isActive, p => Later(() =>
            {
                apply(p);
                if (!string.IsNullOrEmpty(p.Biome))
                {
                    _pickBiome = p.Biome;
                }
            }), false, x => x.Hint);
            // The return skips the "no presets" message, which only shows when the chosen biome
            // has no presets.
            return;
        }
        Muted(Loc.Tr("Für dieses Biom gibt es keine Gruppen-Vorlagen.", "There are no group presets for this biome."));
    }

    private static string PaPresetShort(ScatterPreset p)
    {
        // A preset tied to a category but no biome is labelled by the category's display name.
        // Otherwise Short, then Label, then an empty string is used.
        if (string.IsNullOrEmpty(p.Biome) && !string.IsNullOrEmpty(p.Category))
        {
            return PrefabCategories.Display(p.Category);
        }
        return p.Short ?? p.Label ?? "";
    }

    private GUIStyle PaHeadStyle()
    {
        // The bold header style is derived from _rowLabel and rebuilt whenever _rowLabel is a
        // different object than the one it was built from.
        if (_paHead == null || !ReferenceEquals(_paHeadBase, _rowLabel))
        {
            _paHeadBase = _rowLabel;
            _paHead = new GUIStyle(_rowLabel) { fontStyle = FontStyle.Bold, fontSize = SmallSize };
        }
        return _paHead;
    }

    private GUIStyle PaTileStyle()
    {
        // The tile style copies _hint with top-centered, unwrapped, clipped plain text. It is
        // rebuilt when _hint is replaced by another object.
        if (_paTile == null || !ReferenceEquals(_paTileBase, _hint))
        {
            _paTileBase = _hint;
            _paTile = new GUIStyle(_hint)
            {
                alignment = TextAnchor.UpperCenter,
                wordWrap = false,
                richText = false,
                clipping = TextClipping.Clip,
                padding = new RectOffset(0, 0, 0, 0),
                normal = { textColor = Pal.Text }
            };
        }
        return _paTile;
    }

    /// <summary>Bricht einen Kachelnamen an einer passenden Stelle in zwei Zeilen um und
    /// kürzt die zweite mit „…“, wenn sie nicht passt. Ergebnisse werden je Breite gemerkt.</summary>
    private string PaTwoLines(string text, float width)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        GUIStyle style = PaTileStyle();
        // The cache is only valid for one width and one style object, so a change of either clears
        // it.
        if (!Mathf.Approximately(width, _paFitW) || !ReferenceEquals(style, _paFitStyle))
        {
            _paFit.Clear();
            _paFitW = width;
            _paFitStyle = style;
        }
        if (_paFit.TryGetValue(text, out var cached))
        {
            return cached;
        }
        string result = text;
        // Text that fits in one line is cached and returned as is.
        if (PaWidth(text, style) > width)
        {
            int fit = PaFitCount(text, width, style);
            int cut = fit;
            // Looks back from the last fitting character, but not past half of it, for a natural
            // break: after _, - or a space, before a space or (, at a lower-to-upper change, or at
            // a letter-to-digit change. If none is found the text is cut hard at fit. With fit 9,
            // "StoneWall_Large" breaks at index 5 into "Stone" and "WallLarge" plus the
            // underscore, i.e. "Wall_Large".
            for (int i = fit; i > fit / 2 && i > 0; i--)
            {
                char before = text[i - 1];
                char after = text[i];
                if (before == '_' || before == '-' || before == ' ' || after == ' ' || after == '('
                    || char.IsLower(before) && char.IsUpper(after)
                    || char.IsLetter(before) && char.IsDigit(after))
                {
                    cut = i;
                    break;
                }
            }
            string first = text.Substring(0, cut).TrimEnd(' ');
            string second = text.Substring(cut).TrimStart(' ');
            // A second line that is still too wide is cut to leave room for the ellipsis, with
            // trailing spaces, underscores and hyphens trimmed first.
            if (PaWidth(second, style) > width)
            {
                float ellipsis = PaWidth("…", style);
                second = second.Substring(0, PaFitCount(second, width - ellipsis, style)).TrimEnd(' ', '_', '-') + "…";
            }
            result = first + "\n" + second;
        }
        _paFit[text] = result;
        return result;
    }

    private static float PaWidth(string s, GUIStyle style)
    {
        return SizeOf(style, s).x;
    }

    /// <summary>
    /// Grows the prefix one character at a time while it fits. It returns at least 1 even when the
    /// first character alone is too wide, so a cut always moves forward.
    /// </summary>
    private static int PaFitCount(string s, float width, GUIStyle style)
    {
        int n = 1;
        while (n < s.Length && PaWidth(s.Substring(0, n + 1), style) <= width)
        {
            n++;
        }
        return n;
    }
}
