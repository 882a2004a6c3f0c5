/*
 * Builds part of the editor's inspector panel with Unity's immediate-mode GUI: labelled rows
 * (captions, choice chips, numbers, size triples, a header card), a drop slot and drop zone that
 * put catalog items into a selected luggage prop's loot, and the Map tab. DrawMapTab picks a
 * sub-section; DrawMapSection then draws the title and author, workshop details, ocean and abyss,
 * tools, and for non-biome maps the biome plan and a game-mode jump. Text drafts live in the
 * _mpCategoryEdit and _mpTagsEdit buffers between frames, and the size tags and abyss text are
 * cached and rebuilt when Loc.Version or their inputs change. Many edits are handed to Later
 * rather than applied inline, and each accepted edit calls Change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        /// <summary>
        /// A caption above full-width controls that do their own inset labelling (InChoice / a very
        /// narrow InNumber), so a long name like „Platzierung“ cannot bleed into the field and break
        /// the scrub hit area.
        /// </summary>
        private void InCaption(string text, string tip = null)
        {
            // Reserves an 18-pixel row and draws the text in the _status style, with the tip over
            // the same rect.
            Rect r = Line(18f);
            Lbl(r, text, _status);
            Tip(r, tip);
        }

        /// <summary>
        /// A labelled row of exclusive choices: <paramref name="items"/> share the width as chips,
        /// or stack when that would shrink them below their natural size; the active
        /// one is the accent chip.
        /// </summary>
        private void InChoice<T>(string label, IList<T> items, Func<T, string> text, Func<T, bool> active,
            Action<T> click, Func<T, IconId> icon = null, Func<T, string> tipOf = null, string tip = null)
        {
            // Uses the accent style when active(item) holds, and passes an icon or tip only when
            // their functions are given; returns true on the frame the chip is clicked.
            bool Chip(Rect rect, T item)
            {
                GUIStyle style = active(item) ? _chipActive : _chip;
                return ButtonAt(rect, text(item), style, icon != null ? icon(item) : IconId.None, tipOf == null ? null : tipOf(item), TextAnchor.MiddleCenter);
            }

            // A null or empty list draws nothing at all, not even the label, and reserves no
            // space.
            if (items == null || items.Count == 0) return;
            int n = items.Count;
            float natural = 0f;
            // natural is the widest chip: its text width in the _chip style plus 22 pixels when
            // the item has an icon. For example, texts 50 and 70 wide, the second with an icon,
            // give 92.
            for (int i = 0; i < n; i++) natural = Mathf.Max(natural, SizeOf(_chip, text(items[i])).x + (icon != null && icon(items[i]) != IconId.None ? 22f : 0f));
            // With no label the chips start at the left edge instead of after the label column.
            float labelW = string.IsNullOrEmpty(label) ? 0f : LabelW;
            // The width each chip gets when all share one row after the label with 4-pixel gaps.
            // For example, _w 300, LabelW 100 and three items give (300 - 100 - 8) / 3 = 64.
            float width = (_w - labelW - 4f * (n - 1)) / n;
            const float chipH = 24f;
            T chosen = default(T);
            bool clicked = false;
            // One row only when every chip can reach its natural width; otherwise the label moves
            // to its own caption line and the chips wrap below it.
            if (width >= natural)
            {
                Rect r = Line(chipH);
                if (labelW > 0f) { Lbl(new Rect(r.x, r.y, labelW - 6f, r.height), label, _status); Tip(new Rect(r.x, r.y, labelW - 6f, r.height), tip); }
                float x = r.x + labelW;
                for (int i = 0; i < n; i++)
                    if (Chip(new Rect(x + i * (width + 4f), r.y, width, chipH), items[i])) { chosen = items[i]; clicked = true; }
            }
            else
            {
                if (labelW > 0f) InCaption(label, tip);
                int lines = n;
                while (lines > 1 && (_w - 4f * (lines - 1)) / lines < natural) lines--;
                // Evens out the rows: four items that fit three per row give rows = 2 and then
                // lines = 2, two rows of two rather than three plus one. Five items with three per
                // row stay at three.
                if (lines < n)
                {
                    int rows = Mathf.CeilToInt(n / (float)lines);
                    lines = Mathf.CeilToInt(n / (float)rows);
                }
                float stackWidth = (_w - 4f * (lines - 1)) / lines;
                for (int start = 0; start < n; start += lines)
                {
                    // Every row but the last is 4 pixels taller, which leaves the gap between
                    // stacked rows.
                    Rect r = Line(chipH + (start + lines < n ? 4f : 0f));
                    for (int i = 0; i < lines && start + i < n; i++)
                        if (Chip(new Rect(r.x + i * (stackWidth + 4f), r.y, stackWidth, chipH), items[start + i])) { chosen = items[start + i]; clicked = true; }
                }
            }
            // The 3-pixel space and the click callback both come after the whole control has been
            // laid out, so a callback that changes items cannot affect the loop drawing them.
            LayoutSpace(3f);
            if (clicked) click(chosen);
        }

        private float InNumber(string label, float value, string id, string unit = null, string tip = null, bool scrub = true)
        {
            Rect r = Line(26f);
            float labelW = LabelW;
            Rect labelR = new Rect(r.x, r.y, labelW - 6f, r.height);
            float result = value;
            // With scrub on, the label is a drag handle, and a drag this frame replaces the value.
            if (scrub && Scrub(labelR, value, id, out float pulled, 0f)) result = pulled;
            if (scrub) DrawScrubLabel(labelR, label, id);
            else Lbl(labelR, label, _status);
            Tip(labelR, tip);
            // The unit, when given, is joined after a space and passed to the number box.
            float v = NumberBox(new Rect(r.x + labelW, r.y, r.width - labelW, r.height), value, id, out bool edited, string.IsNullOrEmpty(unit) ? null : Cat(" ", unit), null);
            LayoutSpace(2f);
            // A typed edit wins over a scrub. With neither, the incoming value comes back
            // unchanged.
            return edited ? v : result;
        }

        /// <summary>
        /// A labelled row of three numeric fields for a size: width, height, depth.
        /// </summary>
        private void InSize3(string label, float[] values, string id, Action<float[]> apply)
        {
            Rect r = Line(26f);
            float labelW = LabelW;
            // The row label is the given label with InSizeUnit appended.
            Lbl(new Rect(r.x, r.y, labelW - 6f, r.height), Cat(label, InSizeUnit), _status);
            // The axis letters and their tips are cached and rebuilt only when Loc.Version
            // changes, so a language switch renews them and other frames reuse the arrays.
            if (_inSizeTags == null || _inSizeLoc != Loc.Version)
            {
                _inSizeTags = new[] { Loc.Tr("B", "W"), "H", Loc.Tr("T", "D") };
                _inSizeTips = new[] { Loc.Tr("Breite", "Width"), Loc.Tr("Höhe", "Height"), Loc.Tr("Tiefe", "Depth") };
                _inSizeLoc = Loc.Version;
            }
            // The three fields share the width to the right of the label column.
            InVec3At(new Rect(r.x + labelW, r.y, r.width - labelW, r.height), values, id, apply, _inSizeTags, _inSizeTips);
            LayoutSpace(2f);
        }

        /// <summary>
        /// An image at the left (falling back to an icon when there is none), the kind, the name
        /// and an optional subline on the right.
        /// </summary>
        private void InHeader(string kind, string name, string sub, Texture image, IconId fallback)
        {
            // Text width leaves 44 pixels for the thumbnail and 30 for the margins around it.
            float textW = _w - 44f - 30f;
            float titleH = Mathf.Max(22f, HeightOf(_inspectorName, name ?? "", textW));
            float subH = string.IsNullOrEmpty(sub) ? 0f : HeightOf(_hint, sub, textW);
            // Height is at least 60 and grows with the wrapped title and subline. With titleH 22
            // and no subline, 18 + 22 + 0 + 12 = 52, so 60 is used.
            Rect r = Line(Mathf.Max(60f, 18f + titleH + subH + 12f));
            // The row is reserved in every event so the layout stays the same across events;
            // painting happens only on repaint.
            if (!IsRepaint) return;
            _card.Draw(r, GUIContent.none, false, false, false, false);
            Rect thumb = new Rect(r.x + 8f, r.y + 8f, 44f, 44f);
            // The thumbnail backdrop is the white texture tinted with Pal.Inset, and GUI.color is
            // put back afterwards so later drawing is not tinted.
            Color was = GUI.color;
            GUI.color = Pal.Inset;
            GUI.DrawTexture(thumb, Texture2D.whiteTexture);
            GUI.color = was;
            // An image is inset by 2 pixels and scaled to fit; without one, the fallback icon is
            // drawn in the accent color.
            if (image != null) GUI.DrawTexture(new Rect(thumb.x + 2f, thumb.y + 2f, thumb.width - 4f, thumb.height - 4f), image, ScaleMode.ScaleToFit);
            else Icon(new Rect(thumb.x + 12f, thumb.y + 12f, HpCapH, HpCapH), fallback, Pal.Accent);
            float x = thumb.xMax + 10f;
            Lbl(new Rect(x, r.y + 5f, r.xMax - x - 8f, 16f), Upper(kind), _heading);
            Lbl(new Rect(x, r.y + HpCapH, r.xMax - x - 8f, titleH), name ?? "", _inspectorName);
            if (subH > 0f) Lbl(new Rect(x, r.y + HpCapH + titleH, r.xMax - x - 8f, subH), sub, _hint);
        }

        // ─────────────────────────────── shared UI helpers ───────────────────────────────

        /// <summary>True while an item from the item catalog is being dragged.</summary>
        private bool DraggingItem
        {
            // True only for a prefab drag whose name the item catalog knows. Other prefab drags do
            // not count.
            get { return Dragging(DragKind.Prefab) && Build.ItemCatalog.TryGet(_drag.Name, out _); }
        }

        /// <summary>
        /// Opens the palette filtered to items, with the search cleared and the item group expanded.
        /// </summary>
        private void ShowItemsInPalette()
        {
            // Switches to tab 1 and clears the search. The same key serves as the biome filter and
            // as the collapsed-group entry.
            SetTab(1);
            _search = "";
            _biomeFilter = "Gegenstände";
            // Clearing _grouped and setting _paletteDirty lead the palette to rebuild its groups
            // under the new filter.
            _grouped = null;
            _paletteDirty = true;
            _collapsed.Remove("Gegenstände"); // an earlier collapse would hide what was just asked for
        }

        // A dashed slot that takes items dragged from the catalog; its hint depends on the loot mode.
        private void LootDropSlot(LootMode mode, bool empty)
        {
            // The slot style is derived from _hint and recreated only when _hint becomes a
            // different instance.
            if (_lootSlotStyle == null || _lootSlotBase != _hint) { _lootSlotBase = _hint; _lootSlotStyle = new GUIStyle(_hint) { alignment = TextAnchor.MiddleLeft, padding = new RectOffset(0, 0, 2, 2) }; }
            // Pool mode adds a leading "list is empty" line when empty, and tells that dropping an
            // item again raises how often it comes. Game mode and the remaining mode each get
            // their own sentence.
            string text = mode == LootMode.Pool
                ? (empty ? Acc(Loc.Tr("Die Liste ist leer.", "The list is empty.")) + "\n" : "")
                  + Loc.Tr("Gegenstände hierher ziehen – kommen in die Liste (nochmal = häufiger).", "Drag items here – they join the list (again = more often).")
                : mode == LootMode.Game
                    ? Loc.Tr("Gegenstände aus dem Katalog hierher ziehen – dann liegt genau das im Koffer.", "Drag items here from the catalog – then exactly those are in the luggage.")
                    : Loc.Tr("Weitere Gegenstände aus dem Katalog hierher ziehen.", "Drag more items here from the catalog.");
            // Tall enough for the wrapped hint plus 12 pixels of padding, and never under 30.
            float areaH = Mathf.Max(30f, HeightOf(_lootSlotStyle, text, _w - 40f) + 12f);
            Rect r = Line(areaH);
            if (IsRepaint)
            {
                // While a catalog item is dragged, the slot switches to the accent fill, a thicker
                // dashed frame, the add icon and a release message.
                bool inList = DraggingItem;
                Color was = GUI.color;
                GUI.color = inList ? Pal.AccentSoft : new Color(0f, 0f, 0f, 0.16f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = inList ? Pal.Accent : Pal.Line;
                ScDashedFrame(r, inList ? 2f : 1f);
                GUI.color = was;
                Icon(new Rect(r.x + 10f, r.y + (r.height - OlIndent) * 0.5f, OlIndent, OlIndent), inList ? IconId.Add : IconId.Drag, inList ? Pal.Accent : Pal.Muted);
                string shown = inList ? Acc(Loc.Tr("Loslassen – kommt in den Koffer", "Release to put it in the luggage")) : text;
                Lbl(new Rect(r.x + PaListH, r.y, r.width - 38f, r.height), shown, _lootSlotStyle);
            }
            // The palette switch runs through Later, not during the button handling.
            if (Button(Loc.Tr("Nur Gegenstände im Katalog zeigen", "Show only items in the catalog"), Btn.Ghost, IconId.Search, null, 28f)) Later(ShowItemsInPalette);
        }

        // Items dragged from the catalog onto the selected luggage prop go into its loot.
        private void LootDropTarget(Rect area)
        {
            // Nothing happens unless a catalog item is dragged, a prop is selected and a map is
            // loaded.
            if (!DraggingItem || EditorSession.SelectedKind != ForgeTag.Kind.Prop || !EditorSession.HasMap) return;
            int i = EditorSession.SelectedIndex;
            List<PropSpec> props = EditorSession.Map.Props;
            // A selection index outside the prop list is ignored.
            if (i < 0 || i >= props.Count) return;
            PropSpec p = props[i];
            // Only props that InIsLuggage accepts take dropped items.
            if (!InIsLuggage(p.Prefab)) return;
            LootDropZone(area, p);
        }

        private void LootDropZone(Rect area, PropSpec p)
        {
            // The zone takes only prefab drags of catalog items, the same test that DraggingItem
            // makes.
            DropZone(area, d => d.Kind == DragKind.Prefab && Build.ItemCatalog.TryGet(d.Name, out _), d =>
            {
                string item = d.Name;
                string name = Build.ItemCatalog.Label(item);
                if (LootModeOf(p) == LootMode.Pool)
                {
                    // A loot spec that is a reference edits the map's shared pool, so the drop
                    // reaches every prop that uses that pool.
                    LootSpec pool = p.Loot.IsRef ? EditorSession.Map.LootPool(p.Loot.Ref) : p.Loot;
                    // A reference to a missing shared pool reports this and changes nothing.
                    if (pool == null) { EditorSession.Say(Loc.Tr("Die gemeinsame Liste fehlt.", "The shared list is missing."), 3f, true); return; }
                    pool.Pool = pool.Pool ?? new List<LootEntry>();
                    LootEntry entry = pool.Pool.FirstOrDefault(e => e != null && e.Item == item);
                    // Dropping an item already in the pool raises its weight instead of adding a
                    // second entry: it is rounded, then raised by one, up to 100. A weight of 2.6
                    // becomes 4.
                    if (entry != null) { entry.Weight = Mathf.Min(100f, Mathf.Round(entry.Weight) + 1f); EditorSession.Say(Loc.Tr($"„{name}“ kommt jetzt häufiger (Gewicht {entry.Weight:0}).", $"“{name}” now comes more often (weight {entry.Weight:0})."), 3f, true); }
                    else { pool.Pool.Add(new LootEntry { Item = item }); EditorSession.Say(Loc.Tr("„" + name + "“ ist jetzt in der Liste.", "“" + name + "” is now in the list."), 3f, true); }
                }
                else
                {
                    // Any mode other than Pool adds the item through InAddItem and returns, so the
                    // Change call below is reached only by the pool branch.
                    InAddItem(p, item);
                    EditorSession.Say(Loc.Tr("„" + name + "“ liegt jetzt im Koffer.", "“" + name + "” is now in the luggage."), 3f, true);
                    return;
                }
                Change(false, false, true);
            });
        }

        // ───────────────────────────── Map tab ─────────────────────────────

        private void DrawMapTab()
        {
            // The list of maps is refreshed on every draw of the tab.
            MpRefreshMaps();
            bool biome = EditorSession.HasMap && EditorSession.Map.IsBiome;
            // _mpSub is forced back to 0 for biome plans on every draw.
            if (biome) _mpSub = 0; // a biome plan has no game tab; a stale sub-section from a previous map must not show its game mode
            // The sub-tabs appear only for a loaded map that is not a biome plan.
            if (EditorSession.HasMap && !biome) MpSubTabs();

            BeginScroll(ref _leftScroll);
            if (!EditorSession.HasMap)
            {
                Callout(Loc.Tr("Keine Karte geladen – unten eine neue anlegen oder eine vorhandene laden.", "No map loaded – create a new one below or load an existing one."), CalloutKind.Info);
            }
            else if (_mpSub == 1)
            {
                // The game sub-section ends the scroll itself before returning, so BeginScroll and
                // EndScroll stay paired.
                DrawGameModeTab(EditorSession.Map);
                EndScroll();
                return; // no maps list in the game tab
            }
            else
            {
                DrawMapSection();
                DrawSkyBake(EditorSession.Map);
            }
            // The maps list shows both when no map is loaded and in the map sub-section.
            DrawMaps();
            EndScroll();
        }

        // ── Map basics ────────────────────────────────────────────────────────

        private void DrawMapSection()
        {
            PeakMap map = EditorSession.Map;

            if (BeginSection("mp.info", Loc.Tr("Karte", "Map"), map.Id, true, IconId.Map))
            {
                string title = TextRow(Loc.Tr("Titel", "Title"), map.Title, "mp_title");
                // Compared against Title ?? "", so a null title is not written back as an edit on
                // every frame.
                if (title != (map.Title ?? "")) { map.Title = title; Change(); }
                string author = TextRow(Loc.Tr("Autor", "Author"), map.Author, "mp_author");
                if (author != (map.Author ?? "")) { map.Author = author; Change(); }
                DrawWorkshopFields(map);
                EndSection();
            }

            DrawBiomeSection(map);
            DrawPlatformRolesSection(map);
            DrawDockSection(map);
            // The last save time appears in the tools section header only once a save has set
            // LastSave above DateTime.MinValue.
            string savedAge = EditorSession.LastSave > DateTime.MinValue ? Loc.Tr($"gespeichert {EditorSession.LastSave:HH:mm}", $"saved {EditorSession.LastSave:HH:mm}") : null;
            if (BeginSection("mp.tools", Loc.Tr("Vorschaubild & Prüfung", "Thumbnail & checks"), savedAge, true, IconId.Check))
            {
                MpTools(map);
                EndSection();
            }
            // A biome plan has no biome plan section and no game mode of its own.
            if (!map.IsBiome)
            {
                if (BeginSection("mp.plan", Loc.Tr("Biom-Plan", "Biome plan"), PlanSummary(map), false, IconId.Island)) { DrawBiomePlan(map); EndSection(); }
                // The resolved mode's title and lineup name label a button that jumps to the game
                // sub-section.
                GameSpec mode = GameSpec.Resolve(map, out _);
                Rect modeRow = Line(28f);
                // The jump is deferred. It stores the scroll position of the current sub-section
                // in _mpSubScroll and restores the one saved for the game sub-section.
                if (ButtonAt(modeRow, Loc.Tr("Spielmodus: ", "Game mode: ") + Loc.Tr(mode.Info.TitleDe, mode.Info.TitleEn) + " · " + GmLineupName(mode.Lineup), _button, IconId.Target, Loc.Tr("Modus, Regeln, Teams und Wellen stehen unter „Spielmodus“.", "Mode, rules, teams and waves are under “Game mode”."), TextAnchor.MiddleCenter)) Later(() => { _mpSubScroll[_mpSub] = _leftScroll; _mpSub = 1; _leftScroll = _mpSubScroll[_mpSub]; });
                Spacer(4f);
            }

            DrawSky(map);
            DrawOcean(map);
        }

        // Ocean and abyss: the sea can be switched off for sky maps, and the abyss sets where falling players are out.
        private void DrawOcean(PeakMap map)
        {
            // Ocean is nullable: null and true both mean on, and only an explicit false turns the
            // sea off.
            bool on = map.Base.Ocean != false;
            if (!BeginSection("mp.ocean", Loc.Tr("Meer & Abgrund", "Ocean & abyss"), on ? Loc.Tr("Meer an", "ocean on") : Loc.Tr("nur Himmel", "sky only"), false, IconId.Globe)) return;
            bool want = ToggleButton(Loc.Tr("Meer und Meeresgrund", "Ocean and sea floor"), on, Loc.Tr("Aus: Die Wasserfläche des Spiels und der feste Grund darunter (auf Meereshöhe) verschwinden – oben und unten nur Himmel, für Weltall- und Himmelskarten. Wer von der Karte fällt, stürzt in den Abgrund.", "Off: the game's water surface and the solid floor beneath it (at sea level) disappear – nothing but sky above and below, for space and sky maps. Whoever falls off the map drops into the abyss."));
            // Turning the sea back on stores null rather than true. Each toggle re-applies the
            // ocean and reports the result; with the sea off, the message gives the abyss height.
            if (want != on) Later(() => { map.Base.Ocean = want ? (bool?)null : false; Change(); ForgeOcean.Apply(map); EditorSession.Say(want ? Loc.Tr("Meer wieder da.", "Ocean is back.") : Loc.Tr("Meer weg – Abgrund bei y " + UiNum(ForgeOcean.VoidY, "0") + " m.", "Ocean gone – abyss at y " + UiNum(ForgeOcean.VoidY, "0") + " m."), 4f, true); });
            if (!on)
            {
                // A null VoidY means the automatic abyss height.
                bool auto = map.Base.VoidY == null;
                // Switching to a custom height seeds it with the current abyss height rounded to
                // whole metres, or 0 when that height is NaN. Picking the chip that is already
                // active does nothing.
                MpChips(new[] { true, false }, a => a ? Loc.Tr("automatisch", "Automatic") : Loc.Tr("eigene Höhe", "Custom height"), a => a == auto, a => a ? Loc.Tr("50 m unter dem tiefsten festen Teil der Karte – wächst mit, wenn du tiefer baust.", "50 m below the lowest solid part of the map – follows along when you build lower.") : Loc.Tr("Feste Höhe, unter der man ausscheidet.", "A fixed height below which players are out."), a => { if (a == auto) return; Later(() => { map.Base.VoidY = a ? (float?)null : (float?)Mathf.Round(float.IsNaN(ForgeOcean.VoidY) ? 0f : ForgeOcean.VoidY); Change(); ForgeOcean.Apply(map); }); }, Loc.Tr("Abgrund", "Abyss"));
                if (!auto)
                {
                    // VoidY has a value here because the automatic case is excluded. The field is
                    // typed only, not scrubbed.
                    float v = InNumber(Loc.Tr("Höhe (y)", "Height (y)"), map.Base.VoidY.Value, "mp_voidy", "m", Loc.Tr("Welt-y in Metern. Wer tiefer fällt und keinen Boden mehr unter sich hat, scheidet aus.", "World y in metres. Whoever falls lower with no ground left below is out."), scrub: false);
                    // Mathf.Approximately keeps float rounding from counting as an edit.
                    if (!Mathf.Approximately(v, map.Base.VoidY.Value)) Later(() => { map.Base.VoidY = v; Change(); ForgeOcean.Apply(map); });
                }
                KeyValue(Loc.Tr("Abgrund", "Abyss"), MpVoidText());
                // The warning appears only for a custom height, and only when the lowest ground is
                // known and lies below the abyss.
                if (!auto && !float.IsNaN(ForgeOcean.Lowest) && ForgeOcean.VoidY > ForgeOcean.Lowest)
                    Callout(Loc.Tr("Der Abgrund liegt über dem tiefsten Teil der Karte – wer dort ohne Boden darunter fällt, scheidet sofort aus.", "The abyss is above the lowest part of the map – whoever falls there with no ground below is out at once."), CalloutKind.Warn);
                Hint(Loc.Tr("Wer darunter fällt, scheidet aus wie in einer Ausscheidezone (Spielmodus: Leben, Zuschauerplatz). Im Testlauf geht es zurück an die letzte sichere Stelle. Ein Teleporter darüber fängt Stürze stattdessen auf.", "Falling below it counts like an elimination zone (game mode: lives, spectator spot). In a test run you return to the last safe spot. A teleporter above it catches falls instead."));
            }
            else Hint(Loc.Tr("Für Weltall- und Himmelskarten ausschalten: Dann gibt es keine Wasserfläche und keinen Boden auf Meereshöhe mehr.", "Switch off for space and sky maps: then there is no water surface and no floor at sea level."));
            EndSection();
        }

        // The abyss line, rebuilt only when the language, the abyss height or the lowest ground changed (NaN counts as unchanged NaN).
        private string MpVoidText()
        {
            float voidY = ForgeOcean.VoidY, lowest = ForgeOcean.Lowest;
            // Because NaN never equals NaN, a plain inequality would rebuild the text on every
            // frame while a value stays NaN; the extra checks keep that case cached.
            if (_mpVoidText == null || _mpVoidLoc != Loc.Version || (voidY != _mpVoidY && !(float.IsNaN(voidY) && float.IsNaN(_mpVoidY))) || (lowest != _mpVoidLowest && !(float.IsNaN(lowest) && float.IsNaN(_mpVoidLowest))))
            {
                _mpVoidY = voidY; _mpVoidLowest = lowest; _mpVoidLoc = Loc.Version;
                // An unknown abyss height shows a muted dash. Otherwise the bold height is
                // followed by the lowest ground, when that is known.
                _mpVoidText = float.IsNaN(voidY) ? Mut("–") : "<b>y " + UiNum(voidY, "0.#") + " m</b>" + (float.IsNaN(lowest) ? "" : "  " + Mut(Loc.Tr("tiefster Boden y " + UiNum(lowest, "0.#") + " m", "lowest ground y " + UiNum(lowest, "0.#") + " m")));
            }
            return _mpVoidText;
        }

        // The category as chips. An own category the chips do not know stays editable in
        // the own field, so it is not lost on the next save.
        private void DrawCategoryFields(PeakMap map)
        {
            string current = map.Category ?? "";
            // The leading empty string is the "no category" chip, shown as a dash.
            List<string> choices = new List<string> { "" };
            choices.AddRange(Airport.WorkshopLibrary.AllCategories);
            MpChips(choices,
                c => c.Length == 0 ? "–" : Airport.WorkshopLibrary.DisplayCategory(c),
                c => string.Equals(c, current, StringComparison.OrdinalIgnoreCase),
                c => c.Length == 0 ? Loc.Tr("Keine Kategorie", "No category") : null,
                c => { if (!string.Equals(c, current, StringComparison.OrdinalIgnoreCase)) { map.Category = c; Change(); } },
                Loc.Tr("Kategorie", "Category"));
            // known is true for a non-empty category that the workshop list lacks (case ignored),
            // that is, one entered in the custom field.
            bool known = !string.IsNullOrEmpty(current) && !Airport.WorkshopLibrary.AllCategories.Contains(current, StringComparer.OrdinalIgnoreCase);
            // A draft equal to the stored category after trimming also keeps it in the custom
            // field, even when it matches a listed one.
            bool buffered = _mpCategoryEdit != null && !string.IsNullOrEmpty(current) && _mpCategoryEdit.Trim() == current; // an unfinished own category survives a re-draw
            // A listed category picked by chip leaves the custom field empty.
            string shown = known || buffered ? current : "";
            string own = MpBufferedRow(Loc.Tr("Eigene", "Custom"), shown, "mp_category", ref _mpCategoryEdit, s => s.Trim(), out bool edited,
                Loc.Tr("Eigene Kategorie eintippen, wenn keine oben passt.", "Type your own category if none of the above fits.")).Trim();
            // The trimmed custom text is stored only when it differs both from what the field
            // showed and from the current category.
            if (edited && own != shown && own != current) { map.Category = own; Change(); }
        }

        /// <summary>The workshop page's details: a description, a category, a difficulty and
        /// free tags. The map page at the terminal shows and filters by them (the category
        /// gets its own fields, DrawCategoryFields).</summary>
        private void DrawWorkshopFields(PeakMap map)
        {
            // EnsureMeta is called first, before the category and difficulty lists are read below.
            Airport.WorkshopLibrary.EnsureMeta();
            string desc = TextAreaRow(Loc.Tr("Beschreibung", "Description"), map.Description, "mp_description", 48f);
            // As with the title, Description ?? "" keeps a null description from counting as an
            // edit.
            if (desc != (map.Description ?? "")) { map.Description = desc; Change(); }

            // A biome's category is fixed.
            if (map.IsBiome) KeyValue(Loc.Tr("Kategorie", "Category"), Loc.Tr("Biom (fest)", "Biome (fixed)"));
            else DrawCategoryFields(map);

            string diff = map.Difficulty ?? "";
            List<string> choices = new List<string> { "" };
            choices.AddRange(Airport.WorkshopLibrary.AllDifficulties);
            // A stored difficulty outside the known list is added as an extra chip, so it stays
            // visible and selected.
            if (!string.IsNullOrEmpty(diff) && !choices.Contains(diff, StringComparer.OrdinalIgnoreCase)) choices.Add(diff);
            MpChips(choices,
                d => d.Length == 0 ? "–" : Airport.WorkshopLibrary.DisplayDifficulty(d),
                d => string.Equals(d, diff, StringComparison.OrdinalIgnoreCase),
                d => d.Length == 0 ? Loc.Tr("Keine Angabe", "Not specified") : null,
                d => { if (!string.Equals(d, diff, StringComparison.OrdinalIgnoreCase)) { map.Difficulty = d; Change(); } },
                Loc.Tr("Schwierigkeit", "Difficulty"));

            // Tags are buffered while typing and stored once parsed.
            string joined = string.Join(", ", map.Tags ?? new List<string>());
            // The clean function normalizes a draft the same way the stored tags are joined, so a
            // draft like "kurz,Koop" still matches a stored "kurz, Koop" and is not dropped.
            string tagsDrafted = MpBufferedRow(Loc.Tr("Schlagwörter", "Tags"), joined, "mp_tags", ref _mpTagsEdit, t => string.Join(", ", MpParseTags(t)),
                out bool tagsEdited, Loc.Tr("Mit Komma getrennt, z. B. „kurz, Koop, Parkour“.", "Comma-separated, e.g. “short, co-op, parkour”."));
            // Tags are parsed again from the returned text and stored only when their normalized
            // join differs from the current one.
            if (tagsEdited)
            {
                List<string> tags = MpParseTags(tagsDrafted);
                if (string.Join(", ", tags) != joined) { map.Tags = tags; Change(); }
            }
            Hint(Loc.Tr("Diese Angaben stehen auf der Kartenseite am Terminal und sind dort filterbar. Die Kategorien liegen in maps/workshop.json.", "These details appear on the map page at the terminal, where players can filter by them. The categories live in maps/workshop.json."));
        }

        /// <summary>
        /// A text row that keeps the typed draft in <paramref name="buffer"/> while focused and
        /// drops it when the stored value changes under it; <paramref name="edited"/> tells whether
        /// the text changed this frame. The tip covers the row's label.
        /// </summary>
        private string MpBufferedRow(string label, string stored, string id, ref string buffer, Func<string, string> clean, out bool edited, string tip = null)
        {
            // A null stored value is treated as empty text.
            stored = stored ?? "";
            // Focus is detected by comparing the focused control name with this row's control
            // name.
            bool focus = GuiFocus.Name() == ControlName(id);
            // For example, with stored "a, b" and draft "a,b", the clean function gives "a, b" and
            // the draft stays. Once stored becomes "c", the draft is dropped.
            if (buffer != null && clean(buffer) != stored) buffer = null; // the stored content moved under the draft
            // The draft is shown only while the field has focus. Without focus the stored value
            // shows.
            string shown = focus && buffer != null ? buffer : stored;
            string raw = TextRow(label, shown, id);
            // The tip is attached on repaint to the label part of the row just laid out.
            if (tip != null && IsRepaint) { Rect r = GUILayoutUtility.GetLastRect(); Tip(new Rect(r.x, r.y, LabelW, r.height), tip); }
            // Losing focus discards the draft, and the next frame shows the stored value again.
            buffer = focus ? raw : null;
            // edited compares against the text shown this frame, not against the stored value.
            edited = raw != shown;
            return raw;
        }

        private static List<string> MpParseTags(string text)
        {
            // Splits on commas, trims each part and drops empty ones. " kurz, ,Koop " gives "kurz"
            // and "Koop", and null gives an empty list.
            return (text ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        }

        private void MpTools(PeakMap map)
        {
            // The capture runs only when the button is clicked and both the camera and the
            // screenshotter exist. It uses the current camera pose and field of view at 640 by 360
            // and writes thumb.png into the map folder.
            if (Button(Loc.Tr("Vorschaubild aus dieser Ansicht", "Thumbnail from this view"), Btn.Normal, IconId.Camera, Loc.Tr("Speichert thumb.png (640×360) für die Kartenseite am Terminal.", "Saves thumb.png (640×360) for the map page at the terminal."), 28f) && Camera != null && Bridge.Screenshotter.Instance != null)
            {
                Bridge.Screenshotter.Instance.Capture(Camera.Cam.transform.position, Camera.Cam.transform.rotation, Camera.Cam.fieldOfView, 640, 360, Path.Combine(EditorSession.MapDir, "thumb.png"), null);
                EditorSession.Say(Loc.Tr("Vorschaubild gespeichert: thumb.png – erscheint auf der Kartenseite des Mod-Terminals.", "Thumbnail saved: thumb.png – it shows on the map page of the mod terminal."), 4f, true);
            }
            // The reachability check is offered only for maps that are not biome plans.
            if (!map.IsBiome && Button(Loc.Tr("Erreichbarkeit prüfen", "Check reachability"), Btn.Normal, IconId.Route, Loc.Tr("Prüft, ob der Spieler das höchste Geländestück erreicht. Ergebnis als Meldung, Einzelheiten im Log.", "Checks whether the player can reach the highest terrain piece. Result as a message, details in the log."), 28f)) MpCheckReach(map);
            Spacer(4f);
            KeyValue(Loc.Tr("Inhalt", "Contents"), Loc.Tr($"{map.Terrain.Count} Gelände · {map.Props.Count} Objekte · {map.Scatters.Count} Flächen · {map.Hazards.Count} Gefahren", $"{map.Terrain.Count} terrain pieces · {map.Props.Count} objects · {map.Scatters.Count} areas · {map.Hazards.Count} hazards"));
            // The revision is formatted with the invariant culture, so its digits do not depend on
            // the system locale.
            KeyValue(Loc.Tr("Revision", "Revision"), map.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
