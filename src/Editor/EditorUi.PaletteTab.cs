/*
 * Draws the palette tab of the editor GUI. It shows a searchable, biome-filtered catalog of
 * placeable prefabs and hazard templates as collapsible groups, either as a tile grid or as a
 * compact row list, and turns a click or drag into a selection for the place or draw tool.
 * DrawPalette rebuilds the cached grouping `_grouped` whenever it is null, and most handlers only
 * null it or change the search and filter fields inside callbacks handed to Later, rather than
 * while the pass is drawing. Group open state lives in two sets of closed keys: `_collapsed` in
 * normal browsing and `_paSearchClosed` while a search is typed. Items are drawn through cached
 * delegates that read shared `_paItem*` fields. Two polygon helpers, a point-in-polygon test and a
 * scanline quad fill, sit at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Airport;
using LorviNex.Build;
using UnityEngine;

namespace LorviNex.Editor
{
    /// <summary>
    /// The whole editing GUI, drawn on the IMGUI layer.
    /// </summary>
    internal sealed partial class EditorUi : MonoBehaviour
    {
        // The four view keys, one byte each.
        private static long OvViewKeys() => ((long)UiPrefs.ViewKey(0) & 0xFF)
                                          | (((long)UiPrefs.ViewKey(1) & 0xFF) << 8)
                                          | (((long)UiPrefs.ViewKey(2) & 0xFF) << 16)
                                          | (((long)UiPrefs.ViewKey(3) & 0xFF) << 24);

        /// <summary>
        /// Returns a rect centered on c that fits the text with OlIndent of extra width and a
        /// height of at least 18; for a text 14 high the height stays 18, for one 20 high it
        /// becomes 22.
        /// </summary>
        private Rect OvCubePill(Vector2 c, string text)
        {
            var size = SizeOf(_worldLabel, text);
            float w = size.x + OlIndent;
            float h = Mathf.Max(18f, size.y + 2f);
            return new Rect(c.x - w * 0.5f, c.y - h * 0.5f, w, h);
        }

        private void DrawPalette()
        {
            var t = Tools;
            // A dirty flag or a changed catalog size drops the cached grouping and biome ids;
            // `_paCatalogCount` is only brought up to date when the grouping is rebuilt below.
            if (_paletteDirty || PrefabCatalog.Count != _paCatalogCount) { _paletteDirty = false; _grouped = null; _paBiomeIds = null; }

            // True only on a pass where `_search` differs from the last value seen, e.g. after it
            // was changed without updating `_paSearchSeen`; such a change resets the per-search
            // closed set and scrolls back to the top.
            bool searching = _search != _paSearchSeen;
            if (searching)
            {
                _paSearchSeen = _search;
                _paSearchClosed.Clear();
                _grouped = null;
                _leftScroll = Vector2.zero;
            }
            // A biome the game no longer loads (a different map) would leave the list empty without saying why: reset to the overview.
            var biomes = PaBiomeChoices();
            if (_biomeFilter.Length > 0 && !biomes.Contains(_biomeFilter)) { _biomeFilter = ""; _grouped = null; }

            // The typed text is not applied in this pass; PaSearchLater hands it to Later, so the
            // grouping, scroll and search state change together.
            string nextSearch = SearchField(_search, "search", Loc.Tr("Bausteine suchen …", "Search blocks …"));
            if (nextSearch != _search) PaSearchLater(nextSearch);

            // Chip row: the biome filter
            Chips(biomes, PaBiomeLabel, _paBiomeActive ??= b => b == _biomeFilter, _paBiomePick ??= b =>
            {
                // The delegates are cached with ??=, so no new closure is made per frame; picking
                // a chip queues the new filter and invalidates the grouping.
                Later(() => { _biomeFilter = b; _grouped = null; });
            }, null);

            if (_grouped == null)
            {
                _grouped = PrefabCategories.Grouped(_search, _biomeFilter);
                // Total number of prefab names over all categories, used by the count label and
                // the empty state.
                _paTotal = Enumerable.Sum(_grouped.Values, l => l.Count);
                // fit-only empty state: a typed search with no matches against the current filter justifies reaching back
                // past the biome filter (others might match)
                if (searching && _paTotal == 0 && _biomeFilter.Length > 0 && !string.IsNullOrEmpty(_search))
                {
                    // Regroups the same search with no biome filter; only if that finds something
                    // is the filter dropped and the broad result kept as the grouping.
                    var broad = PrefabCategories.Grouped(_search, "");
                    int broadCount = Enumerable.Sum(broad.Values, l => l.Count);
                    if (broadCount > 0) { _biomeFilter = ""; _grouped = broad; _paTotal = broadCount; }
                }
                // Clearing the hazard cache makes PaHazards filter again against the new search
                // and biome filter.
                _paCatalogCount = PrefabCatalog.Count; _paHazards = null;
            }
            var hazards = PaHazards();
            bool searchOn = !string.IsNullOrEmpty(_search);
            bool grid = UiPrefs.PaletteGrid;

            // The key packs the block total into the high 32 bits and the hazard count into the
            // low 32; with 120 blocks and 3 hazards the formatter gets (120 << 32) | 3 and splits
            // it back into n = 120, h = 3.
            string prefabsCount = Txt("pa.count", ((long)_paTotal << 32) | (uint)hazards.Count, k =>
            {
                int n = (int)(k >> 32), h = (int)(uint)k;
                return Loc.Tr($"{n} Bausteine", $"{n} blocks") + (h > 0 ? Mut(Loc.Tr($"  ·  {h} Gefahren", $"  ·  {h} hazards")) : "");
            });
            PaToolbar(prefabsCount, searchOn, grid, hazards.Count > 0);
            Hint(Loc.Tr("Baustein anklicken, dann in die Welt klicken – oder direkt in die Welt ziehen.", "Click a block, then click in the world – or just drag it into the world."));
            if (Button(Loc.Tr("3D-Assets aus dem Workshop …", "3D assets from the workshop …"), Btn.Normal,
                       IconId.Box, Loc.Tr("Workshop öffnen: 3D-Modelle ansehen, bewerten, abonnieren und mit „Platzieren“ direkt in die Hand nehmen.", "Open the workshop: view, rate and subscribe to 3D models – “Place” puts one straight into your hand."), 28f))
                Later(() => WorkshopPanel.Instance?.OpenFromEditor(null));
            // Only filters that are real game biomes get this hint, matching the dot on grid tiles
            // and the “fits” tag on list rows drawn by PaPrefabItem.
            if (Array.IndexOf(BiomeFit.GameBiomes, _biomeFilter) >= 0)   // a game-biome filter: say which blocks fit it
            {
                string shortName = ShortBiome(_biomeFilter);
                Hint(grid
                    ? Loc.Tr($"Punkt auf der Kachel: passt zu {shortName}, das Spiel streut es dort aber nicht selbst.", $"Dot on a tile: fits {shortName}, but the game doesn't place it there itself.")
                    : Loc.Tr($"„passt“: passt zu {shortName}, das Spiel streut es dort aber nicht selbst.", $"“fits”: good for {shortName}, but the game doesn't place it there itself."));
            }
            Spacer(2f);

            // Must stay paired with the EndScroll at the end of this method; every group below is
            // laid out inside this scroll view.
            BeginScroll(ref _leftScroll);

            // An empty catalog with no search and no filter means nothing has loaded yet;
            // otherwise the search or filter is what hides everything.
            if (_paTotal == 0 && hazards.Count == 0)
            {
                if (!searchOn && _biomeFilter.Length == 0)
                    Callout(Loc.Tr("Der Katalog ist noch leer – er füllt sich, sobald die Insel geladen ist.", "The catalog is still empty – it fills once the island has loaded."), CalloutKind.Info);
                else
                {
                    Callout(Loc.Tr("Nichts gefunden.", "Nothing found."), CalloutKind.Info);
                    // Clears `_paSearchSeen` as well as `_search`, so the next pass does not count
                    // the reset as a new search, and drops keyboard focus from the search field.
                    if (Button(Loc.Tr("Suche und Filter zurücksetzen", "Clear search and filter"), Btn.Normal, IconId.Close, null, 28f))
                        Later(() => { _search = ""; _paSearchSeen = ""; _biomeFilter = ""; _grouped = null; _paSearchClosed.Clear(); GUI.FocusControl(null); });
                }
            }

            // The person group, where the npcs category would be — same accordion, same search rules; hidden under the
            // item filter, which has nothing to do with living beings
            if (_biomeFilter != "Gegenstände") PaNpcSection(t, grid, searchOn);

            // Gefahren & Wetter is an accordion like every prefab group: the toolbar's collapse-all toggle handles the
            // state, and a typed search keeps its own open/closed set
            if (hazards.Count > 0)
            {
                // The hazard group is keyed by a fixed string in the same closed-key sets as the
                // prefab categories, so the collapse-all toggle and PaAnyOpen cover it too.
                bool hazOpen = PaIsOpen("Gefahren & Wetter", searchOn);
                if (PaGroupHeader(PrefabCategories.Display("Gefahren & Wetter"), GuiText.Int(hazards.Count), hazOpen))
                    PaToggle("Gefahren & Wetter", searchOn);
                if (hazOpen)
                {
                    var hazArray = PaHazardItems(hazards, grid, t);
                    if (grid) PaTileGrid(hazards.Count, hazArray);
                    else PaRowList(hazards.Count, hazArray);
                    Spacer(4f);
                }
            }
            else if (!searchOn && _biomeFilter.Length == 0 && _paTotal > 0)
                Muted(Loc.Tr("Gefahren & Wetter: keine Vorlagen gefunden – Windzonen und Tornado-Spawner kommen aus den geladenen Biomen.", "Hazards & weather: no templates found – wind zones and tornado spawners come from the loaded biomes."));

            // Categories are drawn in the fixed PrefabCategories.Order; a category missing from
            // the grouping or left empty by the filter gets no header.
            foreach (var cat in PrefabCategories.Order)
            {
                if (!_grouped.TryGetValue(cat, out var names) || names.Count == 0) continue;
                if (cat == "Eigene Figuren (animiert)" || cat == "Gegner & Tiere") continue;        // living themselves — the own group at the bottom, the creatures above
                bool open = PaIsOpen(cat, searchOn);
                string catName = PrefabCategories.Display(cat);
                // The header click only queues a toggle, so `open` stays as read for the rest of
                // this pass.
                if (PaGroupHeader(catName, GuiText.Int(names.Count), open)) PaToggle(cat, searchOn);
                if (open)
                {
                    var itemsArray = PaPrefabItems(names, grid, t);
                    if (grid) PaTileGrid(names.Count, itemsArray);
                    else PaRowList(names.Count, itemsArray);
                    Spacer(4f);
                }
            }

            Spacer(6f);
            // The asset section comes after every category, inside the same scroll view.
            PaAssetsSection();

            Spacer(8f);
            EndScroll();
        }

        private void PaToolbar(string count, bool searching, bool grid, bool hazards)
        {
            // The three 28-pixel buttons are placed from the right edge: list, then tiles 3 pixels
            // to its left, then the fold toggle 8 pixels further left; the count label gets the
            // remaining width minus 6.
            Rect line = Line(26f);
            var listRect = new Rect(line.xMax - 28f, line.y + 1f, 28f, 24f);
            var tilesRect = new Rect(listRect.x - 3f - 28f, line.y + 1f, 28f, 24f);
            var foldRect = new Rect(tilesRect.x - 8f - 28f, line.y + 1f, 28f, 24f);
            Lbl(new Rect(line.x, line.y, Mathf.Max(0f, foldRect.x - line.x - 6f), line.height), count, _status);

            // When any group is open the button collapses all of them by adding every known key to
            // the active set; when none is open it expands all by clearing that set.
            bool anyOpen = PaAnyOpen(hazards, searching);
            if (ButtonAt(foldRect, "", _ghost, anyOpen ? IconId.ChevronUp : IconId.ChevronDown,
                         anyOpen ? Loc.Tr("Alle Gruppen zuklappen", "Collapse all groups") : Loc.Tr("Alle Gruppen aufklappen", "Expand all groups"),
                         TextAnchor.MiddleCenter))
            {
                Later(() =>
                {
                    // During a search the per-search set is changed, so collapsing search results
                    // leaves the normal browsing state alone.
                    var set = searching ? _paSearchClosed : _collapsed;
                    if (anyOpen)
                    {
                        set.Add("Gefahren & Wetter");
                        set.Add(PaNpcKey);
                        set.UnionWith(PrefabCategories.Order);
                        return;
                    }
                    set.Clear();
                });
            }
            // A click on the mode already shown queues nothing.
            if (ButtonAt(tilesRect, "", grid ? _chipActive : _chip, IconId.Tiles, Loc.Tr("Kacheln mit Vorschaubild", "Tiles with thumbnails"), TextAnchor.MiddleCenter) && !grid)
                Later(() => UiPrefs.PaletteGrid = true);
            if (ButtonAt(listRect, "", grid ? _chip : _chipActive, IconId.List, Loc.Tr("Kompakte Liste", "Compact list"), TextAnchor.MiddleCenter) && grid)
                Later(() => UiPrefs.PaletteGrid = false);
        }

        /// <summary>
        /// Checks the same groups DrawPalette can show: hazards when any exist, the person group
        /// when the item filter is off and a map is loaded, and every non-empty category.
        /// </summary>
        private bool PaAnyOpen(bool hazards, bool searching)
        {
            if (hazards && PaIsOpen("Gefahren & Wetter", searching)) return true;
            if (_biomeFilter != "Gegenstände" && EditorSession.HasMap && PaIsOpen(PaNpcKey, searching)) return true;
            if (_grouped == null) return false;
            foreach (var cat in PrefabCategories.Order)
            {
                if (_grouped.TryGetValue(cat, out var names) && names.Count > 0 && PaIsOpen(cat, searching)) return true;
            }
            return false;
        }

        /// <summary>
        /// The sets hold closed keys, so any key not yet seen counts as open and groups start
        /// expanded.
        /// </summary>
        private bool PaIsOpen(string key, bool searching) =>
            searching ? !_paSearchClosed.Contains(key) : !_collapsed.Contains(key);

        /// <summary>
        /// Remove returns false when the key was absent, in which case it is added, so each call
        /// flips the group between open and closed.
        /// </summary>
        private void PaToggle(string key, bool searching)
        {
            Later(() =>
            {
                var set = searching ? _paSearchClosed : _collapsed;
                if (!set.Remove(key)) set.Add(key);
            });
        }

        /// <summary>
        /// The whole line is one button; chevron, title and count are only painted on repaint, and
        /// the return value is the click.
        /// </summary>
        private bool PaGroupHeader(string title, string count, bool open)
        {
            Rect r = Line(26f);
            bool clicked = GUI.Button(r, GUIContent.none, open ? _sectionOpen : _section);
            if (IsRepaint)
            {
                Icon(new Rect(r.x + 7f, r.y + 6f, OlIndent, OlIndent), open ? IconId.ChevronDown : IconId.ChevronRight, open ? Pal.Accent : Pal.Muted);
                float x = r.x + 26f;
                // The count is kept to at most 45% of the width to the right of the chevron, so a
                // long count cannot push the title out.
                float countW = string.IsNullOrEmpty(count) ? 0f : Mathf.Min(SizeOf(_rowDetail, count).x, (r.xMax - x) * 0.45f);
                var style = PaHeadStyle();
                style.normal.textColor = open ? Pal.Accent : Pal.Text;
                Lbl(new Rect(x, r.y, Mathf.Max(0f, r.xMax - x - countW - OlIndent), r.height), title, style);
                if (countW > 0f) Lbl(new Rect(r.xMax - countW - 9f, r.y, countW, r.height), count, _rowDetail);
            }
            LayoutSpace(3f);
            return clicked;
        }

        /// <summary>
        /// About one column per 88 pixels including the 4-pixel gap, never fewer than two; with
        /// `_w` = 356 it gives floor(360 / 88) = 4.
        /// </summary>
        private int PaColumns() => Mathf.Max(2, Mathf.FloorToInt((_w + 4f) / 88f));

        /// <summary>
        /// The icon is at most 48 pixels and keeps 8 pixels of padding on each side in narrow
        /// tiles.
        /// </summary>
        private static float PaIconSize(float tileW) => Mathf.Min(48f, tileW - 16f);

        /// <summary>
        /// Top padding 6, icon, gap 3, two text lines in 30, bottom 3; a tile 86 wide gets a 48
        /// icon and a height of 90.
        /// </summary>
        private static float PaTileHeight(float tileW) => 6f + PaIconSize(tileW) + 3f + 30f + 3f;

        private void PaTileGrid(int count, Action<int, Rect, bool> tile)
        {
            int cols = PaColumns();
            // The columns share `_w` after the 4-pixel gaps; with `_w` = 356 and 4 columns each
            // tile is (356 - 12) / 4 = 86 wide.
            float tileW = (_w - 4f * (cols - 1)) / cols;
            float tileH = PaTileHeight(tileW);
            // Each layout line holds one row of tiles; the last row may be partly filled.
            for (int start = 0; start < count; start += cols)
            {
                Rect line = Line(tileH + 4f);
                for (int c = 0; c < cols && start + c < count; c++)
                {
                    var r = new Rect(line.x + c * (tileW + 4f), line.y, tileW, tileH);
                    tile(start + c, r, PaVisible(r));
                }
            }
        }

        private void PaRowList(int count, Action<int, Rect, bool> row)
        {
            for (int i = 0; i < count; i++)
            {
                Rect r = Line(PaListH);
                row(i, r, PaVisible(r));
            }
        }

        /// <summary>
        /// Always false on Layout events, so that pass never loads icons; otherwise true when the
        /// rect lies within the scrolled viewport plus a 40-pixel margin above and below.
        /// </summary>
        private bool PaVisible(Rect r) =>
            Event.current.type != EventType.Layout
            && r.yMax >= _leftScroll.y - 40f
            && r.y <= _leftScroll.y + _leftRect.height + 40f;

        /// <summary>
        /// Stores the arguments in fields and returns one cached delegate, so drawing makes no
        /// closure per frame; the delegate reads the fields when called, so it has to be used
        /// before the next call here or to PaHazardItems changes them, as DrawPalette does by
        /// drawing at once.
        /// </summary>
        private Action<int, Rect, bool> PaPrefabItems(IList<string> names, bool grid, EditorTools tools)
        {
            _paItemNames = names;
            _paItemGrid = grid;
            _paItemTools = tools;
            return _paPrefabItemCb ??= (i, r, visible) => PaPrefabItem(_paItemNames[i], r, visible, _paItemGrid, _paItemTools);
        }

        private Action<int, Rect, bool> PaHazardItems(List<(HazardCatalog.Entry Entry, string Shown)> hazards, bool grid, EditorTools tools)
        {
            _paItemHazards = hazards;
            _paItemGrid = grid;
            _paItemTools = tools;
            return _paHazardItemCb ??= (i, r, visible) => PaHazardItem(_paItemHazards[i].Item1, _paItemHazards[i].Item2, r, visible, _paItemGrid, _paItemTools);
        }

        /// <summary>
        /// Sets `_paSearchSeen` with `_search` and clears the grouping, the per-search closed set
        /// and the scroll position in the same queued step.
        /// </summary>
        private void PaSearchLater(string typed)
        {
            Later(() =>
            {
                _search = typed;
                _paSearchSeen = typed;
                _grouped = null;
                _paSearchClosed.Clear();
                _leftScroll = Vector2.zero;
            });
        }

        private void PaPrefabItem(string name, Rect r, bool visible, bool grid, EditorTools tools)
        {
            // Off-screen items skip the icon lookup and label formatting, but still get a
            // Pressable below so clicks and drags on them keep working.
            Texture2D icon = visible ? PrefabIcons.Get(name) : null;
            string label = visible ? InPrimLabel(name) : name;
            var payload = DragPayload.Prefab(name);
            payload.Label = label;
            payload.Icon = icon;
            bool active = tools.Current == EditorTools.Tool.Place && tools.PlacingPrefab == name;
            bool paint = visible && IsRepaint;
            // The fit marker and tooltip are only worked out on the repaint of a visible item.
            bool fitsOnly = paint && PaFitsOnly(name, _biomeFilter);
            string tip = paint && Hover(r) && !_dragActive
                ? PaPrefabTip(name, _biomeFilter, Loc.Tr("Klicken zum Setzen · in die Welt ziehen", "Click to place · drag into the world"))
                : null;

            // hand-built rocks carry a delete button in the corner
            string rockId = visible ? CustomRocks.IdOf(name) : null;
            // Only custom rocks get a trash rect: the top-right corner of a tile, or vertically
            // centered near the right end of a list row.
            Rect trash = rockId == null
                ? default(Rect)
                : grid
                    ? new Rect(r.xMax - 23f, r.y + 3f, HpCapH, HpCapH)
                    : new Rect(r.xMax - 26f, r.y + (r.height - HpCapH) * 0.5f, HpCapH, HpCapH);
            if (rockId != null)
            {
                var e = Event.current;
                // The mouse-down is consumed before the item's Pressable handles this event, so a
                // click on the trash does not also pick the rock for placing.
                if (e.type == EventType.MouseDown && e.button == 0 && trash.Contains(e.mousePosition))
                {
                    e.Use();
                    PaRockTrashClick(rockId);
                }
                // Hovering the trash swaps the tooltip for the delete warning; deleting takes two
                // clicks, the first arming it.
                if (tip != null && Hover(trash))
                    tip = Loc.Tr("Eigenen Fels löschen – aus dieser Karte und der Bibliothek (Datei nach maps/_rocks/_geloescht). Zweimal klicken.", "Delete the custom rock – from this map and the library (file to maps/_rocks/_geloescht). Click twice.");
            }

            // Grid tiles and visible list rows are drawn in full; off-screen rows only keep the
            // press and drag handling.
            bool pressed = grid
                ? PaTile(r, label, icon, IconId.Box, active, payload, visible, fitsOnly, false, tip)
                : visible
                    ? DragListRow(r, label, fitsOnly ? Loc.Tr("passt", "fits") : null, active, payload, IconId.Box, icon, tip, 0f)
                    : Pressable(r, payload);

            // The trash is painted after the item so it lies on top, with a danger background
            // while armed.
            if (rockId != null && paint)
            {
                bool armed = PaRockArmed(rockId);
                if (armed) _danger.Draw(trash, GUIContent.none, false, false, false, false);
                Icon(new Rect(trash.x + 3f, trash.y + 3f, OlIndent, OlIndent), IconId.Trash, armed ? Pal.Text : Hover(trash) ? Pal.Red : Pal.Muted);
            }
            if (pressed) Later(() => PaPickPrefab(name));
        }

        private void PaHazardItem(HazardCatalog.Entry h, string label, Rect r, bool visible, bool grid, EditorTools tools)
        {
            var payload = DragPayload.Hazard(h.Name);
            payload.Label = label;
            // A hazard is shown as active under either the place or the draw tool, as long as it
            // is the one being placed.
            bool active = (tools.Current == EditorTools.Tool.Place || tools.Current == EditorTools.Tool.DrawHazard) && tools.PlacingHazard == h.Name;
            // Drawn hazards get a pencil mark on tiles and a “draw” tag in list rows.
            bool drawn = h.Kind != "tornado";                            // everything but the tornado is drawn as an area
            string tip = visible && IsRepaint && Hover(r) && !_dragActive ? PaHazardTip(h, label) : null;
            bool pressed = grid
                ? PaTile(r, label, null, PaHazardIcon(h.Kind), active, payload, visible, false, drawn, tip)
                : visible
                    ? DragListRow(r, label, drawn ? Loc.Tr("aufziehen", "draw") : null, active, payload, PaHazardIcon(h.Kind), null, tip, 0f)
                    : Pressable(r, payload);
            if (pressed) Later(() => PaPickHazard(h));
        }

        /// <summary>
        /// Tooltip and press handling run for every event; painting only happens on the repaint of
        /// a visible tile.
        /// </summary>
        private bool PaTile(Rect r, string text, Texture image, IconId fallback, bool active, DragPayload payload, bool visible, bool fits, bool drawMark, string tip)
        {
            Tip(r, tip);
            bool pressed = Pressable(r, payload);
            if (!visible || !IsRepaint) return pressed;

            // A tile is lit when its item is the active selection or is the one being dragged.
            bool lit = active || (_dragActive && _drag.Same(payload));
            _card.Draw(r, GUIContent.none, false, false, false, false);
            if (lit) _rowActive.Draw(r, GUIContent.none, false, false, false, false);
            else if (Hover(r) && !_dragActive) _row.Draw(r, GUIContent.none, true, false, false, false);

            float size = PaIconSize(r.width);
            var iconRect = new Rect(r.x + (r.width - size) * 0.5f, r.y + 6f, size, size);
            // Without a thumbnail a 24-pixel fallback icon is centered where the thumbnail would
            // be.
            if (image != null) GUI.DrawTexture(iconRect, image, ScaleMode.ScaleToFit);
            else Icon(new Rect(iconRect.center.x - 12f, iconRect.center.y - 12f, 24f, 24f), fallback, lit ? Pal.Accent : Pal.Muted);

            var style = PaTileStyle();
            var textRect = new Rect(r.x + 4f, iconRect.yMax + 3f, r.width - 8f, 30f);
            style.normal.textColor = lit ? Pal.Accent : Pal.Text;
            // PaTwoLines fits the label into the 30-pixel text area below the icon.
            Lbl(textRect, PaTwoLines(text, textRect.width), style);

            if (fits) Icon(new Rect(r.xMax - 16f, r.y + 3f, 13f, 13f), IconId.Dot, Pal.Teal);
            if (drawMark) Icon(new Rect(r.xMax - 17f, r.y + 5f, 12f, 12f), IconId.Pencil, lit ? Pal.Accent : Pal.Muted);
            // The accent underline temporarily changes GUI.color, which is restored so later
            // widgets draw in their own colors.
            if (lit)
            {
                var prev = GUI.color;
                GUI.color = Pal.Accent;
                GUI.DrawTexture(new Rect(r.x + 10f, r.yMax - 3f, r.width - 20f, 2f), Texture2D.whiteTexture);
                GUI.color = prev;
            }
            return pressed;
        }

        /// <summary>Puts a model picked in the workshop straight into the place tool.</summary>
        internal static bool PickFromWorkshop(string prefab)
        {
            // Returns false when there is no editor UI, editor mode is off, or the catalog still
            // lacks the prefab after the reload.
            var ui = Current;
            if (ui == null || !EditorMode.Active) return false;
            // Assets are reloaded before the lookup, so the catalog being checked is the reloaded
            // one.
            ui.PaReloadAssets(true);
            if (!PrefabCatalog.TryGet(prefab, out GameObject _)) return false;
            // The search is cleared and the grouping dropped, so the palette is shown unfiltered
            // again.
            ui._search = "";
            ui._paSearchSeen = "";
            ui._grouped = null;
            ui.PaPickPrefab(prefab);
            EditorSession.Say(Loc.Tr("Aus dem Workshop: " + prefab + " – in die Welt klicken zum Setzen.", "From the workshop: " + prefab + " – click in the world to place it."), 5f, true);
            return true;
        }

        internal static void ReloadAssetsFromWorkshop()
        {
            var ui = Current;
            // Does nothing when no editor UI exists or editor mode is off.
            if (ui != null && EditorMode.Active) ui.PaReloadAssets(false);
        }

        private void PaPickPrefab(string name)
        {
            var t = Tools;
            // Setting the prefab clears the hazard, so the place tool has only one target.
            t.PlacingPrefab = name;
            t.PlacingHazard = "";
            t.SetTool(EditorTools.Tool.Place);
        }

        private void PaPickHazard(HazardCatalog.Entry h)
        {
            var t = Tools;
            // The tornado is placed at a point with the place tool; every other kind goes into
            // area drawing through BeginHazardDraw.
            if (h.Kind == "tornado")
            {
                t.PlacingHazard = h.Name;
                t.PlacingPrefab = "";
                t.SetTool(EditorTools.Tool.Place);
                return;
            }
            t.BeginHazardDraw(h.Name);
        }

        private static IconId PaHazardIcon(string kind)
        {
            // Kinds not listed here, including an empty kind, get the wind icon.
            switch (kind)
            {
                case "tornado": return IconId.Rotate;
                case "gloom": return IconId.Cloud;
                case "zone": return IconId.Sparkle;
                case "heat": return IconId.Sun;
                case "wall": return IconId.Wall;
                case "teleport": return IconId.Target;
                case "lava":
                case "lavaflow": return IconId.Fire;
                case "river": return IconId.Route;
                case "water":
                case "air": return IconId.Cloud;
                default: return IconId.Wind;
            }
        }

        // The hazard templates with their shown labels, kept until the catalog changes (count or first entry).
        private List<(HazardCatalog.Entry Entry, string Shown)> PaHazards()
        {
            // The cached list is reused only when the count is unchanged and the probe name still
            // resolves to the same entry object; with an empty catalog the probe name is null and
            // the cache is kept.
            if (_paHazards != null && _paHazardCount == HazardCatalog.Count)
            {
                if (_paHazardProbeName == null
                    || (HazardCatalog.TryGet(_paHazardProbeName, out var probe) && ReferenceEquals(probe, _paHazardProbe)))
                    return _paHazards;
            }
            var list = new List<(HazardCatalog.Entry Entry, string Shown)>();
            _paHazardProbe = null;
            _paHazardProbeName = null;
            foreach (var h in HazardCatalog.All)
            {
                // The first entry in enumeration order becomes the probe checked above.
                if (_paHazardProbe == null) { _paHazardProbe = h; _paHazardProbeName = h.Name; }
                string shown = HazardCatalog.Display(h.Name);
                if (PaHazardVisible(h, shown)) list.Add((h, shown));
            }
            // Entries are sorted by their shown label, ignoring case.
            list.Sort((a, b) => string.Compare(a.Shown, b.Shown, StringComparison.OrdinalIgnoreCase));
            _paHazardCount = HazardCatalog.Count;
            _paHazards = list;
            return list;
        }

        private bool PaHazardVisible(HazardCatalog.Entry h, string label)
        {
            // A search matches either the internal name or the shown label, ignoring case.
            if (!string.IsNullOrEmpty(_search)
                && h.Name.IndexOf(_search, StringComparison.OrdinalIgnoreCase) < 0
                && label.IndexOf(_search, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            string biome = _biomeFilter;
            if (string.IsNullOrEmpty(biome) || biome == "Gefahren") return true;
            // Hazards from the own-hazards biome are listed under every game biome and under Peak;
            // any other hazard needs an exact biome match, ignoring case.
            if (string.Equals(h.Biome, "Eigene", StringComparison.OrdinalIgnoreCase))
                return Array.IndexOf(BiomeFit.GameBiomes, biome) >= 0 || biome == "Peak";
            return string.Equals(h.Biome, biome, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Even-odd ray test: each edge crossing the horizontal line through p to the right of p
        /// flips the result. For the square (0,0),(10,0),(10,10),(0,10) and p = (5,5), only the
        /// edge at x = 10 lies to the right, so one flip gives inside.
        /// </summary>
        private static bool InPolygon(Vector2[] q, Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = q.Length - 1; i < q.Length; j = i++)
            {
                // The y test runs first, so the division only happens for edges with different end
                // y values and never divides by zero.
                if ((q[i].y > p.y) != (q[j].y > p.y) &&
                    p.x < (q[j].x - q[i].x) * (p.y - q[i].y) / (q[j].y - q[i].y) + q[i].x) inside = !inside;
            }
            return inside;
        }

        private void FillQuad(Vector2[] q, Color color)
        {
            // The vertical bounds come from the first four points, so q needs at least four.
            float y0 = Mathf.Min(Mathf.Min(q[0].y, q[1].y), Mathf.Min(q[2].y, q[3].y));
            float y1 = Mathf.Max(Mathf.Max(q[0].y, q[1].y), Mathf.Max(q[2].y, q[3].y));
            var prev = GUI.color;
            GUI.color = color;
            // Fills in strips 1.5 pixels high, each spanning from the leftmost to the rightmost
            // edge crossing at the strip's middle.
            for (float yy = y0; yy < y1; yy += 1.5f)
            {
                // Samples at the middle of the strip, held to y1 so the last strip does not sample
                // below the quad.
                float ys = Mathf.Min(yy + 0.75f, y1);
                float lo = float.MaxValue, hi = float.MinValue;
                for (int i = 0, j = q.Length - 1; i < q.Length; j = i++)
                {
                    if ((q[i].y > ys) != (q[j].y > ys))
                    {
                        float x = (q[j].x - q[i].x) * (ys - q[i].y) / (q[j].y - q[i].y) + q[i].x;
                        lo = Mathf.Min(lo, x); hi = Mathf.Max(hi, x);
                    }
                }
                // A strip with no span is skipped, and the last strip is cut short at y1.
                if (hi > lo) GUI.DrawTexture(new Rect(lo, yy, hi - lo, Mathf.Min(1.5f, y1 - yy)), Texture2D.whiteTexture);
            }
            GUI.color = prev;
        }
    }
}
