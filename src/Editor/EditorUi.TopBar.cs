/*
 * Builds and draws the editor's top toolbar: a left group of tool buttons and menus, a right group
 * of session actions, and the map title in the gap between them. DrawTop copies the editor state
 * into a TopState and rebuilds the cached _topLeft/_topRight lists through BuildTopItems only when
 * that copy differs from the stored one. Labels, active flags and tooltips fixed at build time
 * therefore stay as they are until a value in the snapshot changes. DrawTopBar picks a compaction
 * level for each item so the bar fits its width, and DrawTopItem draws each button and passes its
 * click to Later. FocusMenu and CaveMenu build the popup lists opened from the bar.
 */
using System;
using System.Collections.Generic;
using LorviNex.Build;
using UnityEngine;

namespace LorviNex.Editor
{
    partial class EditorUi
    {
        void DrawTop()
        {
            // Reads Tools once so the snapshot and the rebuild both see the same tool instance.
            var t = Tools;
            bool has = EditorSession.HasMap;

            // Holds every value the built items depend on, such as the current tool, undo/redo
            // depths, dirty flag, work plane height, carry distance, last save ticks and focus
            // label. Loc.Version is included so a language switch also forces a rebuild.
            var st = new TopState
            {
                Tools = t, Loc = Loc.Version, Tool = (int)t.Current, DrawKind = (int)t.DrawKind,
                Undo = EditorSession.UndoDepth, Redo = EditorSession.RedoDepth, HasMap = has,
                Rock = t.RockTool, Carry = t.Carry, Dirty = EditorSession.Dirty, Help = _showHelp,
                HasPlane = t.WorkPlaneY != null, PlaneY = t.WorkPlaneY ?? 0f,
                CarryDist = t.CarryDistance, Save = EditorSession.LastSave.Ticks,
                Focus = FocusLabelCached(),
            };
            // The first frame always builds, because _topStateSet is still false; after that the
            // lists are rebuilt only when Same reports a difference from the stored snapshot.
            if (!_topStateSet || !st.Same(in _topState))
            {
                // Rebuild first, then store the snapshot, so _topState always describes the lists
                // now in _topLeft/_topRight.
                BuildTopItems(t, has);
                _topState = st;
                _topStateSet = true;
            }
            var left = _topLeft;
            var right = _topRight;

            DrawTopBar(left, right, has);
        }
        /// <summary>
        /// Creates fresh left and right item lists. Each closure captures what it needs, while
        /// Active, Enabled, labels and tips are evaluated once here.
        /// </summary>
        void BuildTopItems(EditorTools t, bool has)
        {
            // Fixed tool buttons in shortcut order; Tool() marks the current tool active and
            // appends its key to the tip.
            var left = new List<TopItem>
            {
                Tool(Loc.Tr("Auswählen", "Select"), IconId.Cursor, "1", EditorTools.Tool.Select,
                    Loc.Tr("Klicken wählt aus, Umschalt+Klick mehrere. Am Mittelgriff ziehen verschiebt.",
                           "Click to select, Shift+click for more. Drag the center handle to move.")),
                Tool(Loc.Tr("Verschieben", "Move"), IconId.Move, "2", EditorTools.Tool.Move,
                    Loc.Tr("Ziehen verschiebt, Pfeile nur entlang einer Achse. Alt = Höhe, Strg = Raster.",
                           "Drag to move, arrows lock an axis. Alt = height, Ctrl = grid.")),
                Tool(Loc.Tr("Drehen", "Rotate"), IconId.Rotate, "3", EditorTools.Tool.Rotate,
                    Loc.Tr("Maus links/rechts ziehen. Mausrad dreht in 15°-Schritten.",
                           "Drag left/right. The mouse wheel rotates in 15° steps.")),
                Tool(Loc.Tr("Skalieren", "Scale"), IconId.Scale, "4", EditorTools.Tool.Scale,
                    Loc.Tr("Maus hoch/runter ziehen. Umschalt+Rad = Größe.",
                           "Drag up/down. Shift+wheel = size.")),
                Tool(Loc.Tr("Ausrichten", "Align"), IconId.Align, "L", EditorTools.Tool.Align,
                    Loc.Tr("Mehrere gewählt: Punkt an der Kante anklicken richtet alle bündig aus. Ein gewähltes Objekt anklicken fixiert es – die anderen richten sich danach.",
                           "Several selected: click a dot on the edge to line them all up. Click a selected object to fix it – the others align to it.")),
                Tool(Loc.Tr("Modellieren", "Sculpt"), IconId.Sculpt, "B", EditorTools.Tool.Sculpt,
                    Loc.Tr("Auf eigenes Gelände oder Felsmassen malen: anheben, absenken, glätten, ebnen (ebnen nur Gelände).",
                           "Paint on your own terrain or rock masses: raise, lower, smooth, flatten (flatten: terrain only).")),
                Sep(),
                Tool(Loc.Tr("Fläche", "Area"), IconId.Polygon, "0", EditorTools.Tool.DrawArea,
                    Loc.Tr("Umriss Ecke für Ecke klicken, Enter oder Rechtsklick schließt. Darin wird gestreut.",
                           "Click the outline corner by corner, Enter or right-click closes it. Things get scattered inside.")),
            };
            // The terrain entry's icon follows the current DrawKind (wall, ceiling, room, or floor
            // for any other kind). It is active only while the DrawTerrain tool is selected and
            // opens a popup instead of switching tools directly.
            left.Add(new TopItem
            {
                Label = Loc.Tr(OlKatGelaende, "Terrain"), Short = Loc.Tr(OlKatGelaende, "Terrain"),
                Icon = TerrainIcon(t.DrawKind),
                Menu = true, Active = t.Current == EditorTools.Tool.DrawTerrain, Enabled = has,
                Tip = Loc.Tr("Boden (5), Wand (6), Decke (7) oder ganzen Raum (9) aufziehen",
                             "Draw a floor (5), wall (6), ceiling (7) or a whole room (9)"),
                Click = () => OpenPopup("terrain", TerrainMenu()),
            });
            // Active follows t.RockTool rather than one specific tool, so any rock-related tool
            // picked from the cave menu keeps this entry lit.
            left.Add(new TopItem
            {
                Label = Loc.Tr("Höhle", "Cave"), Short = Loc.Tr("Höhle", "Cave"), Icon = IconId.Island,
                Menu = true, Active = t.RockTool, Enabled = has,
                Tip = Loc.Tr("Felsmasse setzen, Tunnel bohren, Räume aushöhlen",
                             "Place a rock mass, drill tunnels, carve rooms"),
                Click = () => OpenPopup("cave", CaveMenu()),
            });
            left.Add(Sep());

            // When a work plane is set, its height goes into the label, formatted with at most one
            // decimal (for example 3.0 gives "Work plane 3 m" and 1.5 gives "Work plane 1.5 m").
            // Short stays the plain name, so compacting drops the number.
            left.Add(new TopItem
            {
                Label = t.WorkPlaneY != null ? Loc.Tr("Arbeitsebene " + UiNum(t.WorkPlaneY.Value, "0.#") + " m", "Work plane " + UiNum(t.WorkPlaneY.Value, "0.#") + " m") : Loc.Tr("Arbeitsebene", "Work plane"), Short = Loc.Tr("Arbeitsebene", "Work plane"),
                Key = "N", Icon = IconId.Grid, Active = t.WorkPlaneY != null, Enabled = true,
                Tip = Loc.Tr("Arbeitsebene auf Zeigerhöhe: darauf lässt sich in der Luft bauen. Bild↑/↓ hebt und senkt.",
                             "Work plane at pointer height to build in mid-air. PgUp/PgDn raises and lowers it."),
                Click = t.ToggleWorkPlane,
            });
            // Same pattern as the work plane: the carry distance shows only while carrying, and
            // the short form leaves it out.
            left.Add(new TopItem
            {
                Label = t.Carry ? Loc.Tr("Tragen " + UiNum(t.CarryDistance, "0.#") + " m", "Carry " + UiNum(t.CarryDistance, "0.#") + " m") : Loc.Tr("Tragen", "Carry"), Short = Loc.Tr("Tragen", "Carry"),
                Key = "T", Icon = IconId.Carry, Active = t.Carry, Enabled = true,
                Tip = Loc.Tr("Baustein oder Auswahl schwebt vor der Kamera und fliegt mit. Klick setzt ab.",
                             "The block or selection floats in front of the camera. Click to drop it."),
                Click = t.ToggleCarry,
            });

            left.Add(Sep());
            // The focus label comes from the same cache DrawTop puts into the snapshot, so a
            // change of focus rebuilds this label.
            left.Add(new TopItem
            {
                Label = Loc.Tr("Sicht: ", "View: ") + FocusLabelCached(), Icon = IconId.Island, Menu = true,
                Enabled = has,
                Tip = Loc.Tr("Welches Biom sichtbar ist. Neue Bausteine gehören zum sichtbaren Segment, P spielt dort.",
                             "Which biome is visible. New blocks belong to the visible segment, P plays there."),
                Click = () => OpenPopup("focus", FocusMenu()),
            });

            // Right-hand items are listed left to right but drawn from the right edge inward, so
            // the last entry (close) sits at the far right.
            var right = new List<TopItem>
            {
                new TopItem
                {
                    // Undo and redo are disabled both without a map and when their stack depth is
                    // zero; the depth also appears in the tooltip.
                    Icon = IconId.Undo, Enabled = has && EditorSession.UndoDepth > 0,
                    Tip = Loc.Tr($"Rückgängig  (Strg+Z) · {EditorSession.UndoDepth} Schritte",
                                 $"Undo  (Ctrl+Z) · {EditorSession.UndoDepth} steps"),
                    Click = () => EditorSession.Undo(),
                },
                new TopItem
                {
                    Icon = IconId.Redo, Enabled = has && EditorSession.RedoDepth > 0,
                    Tip = Loc.Tr($"Wiederholen  (Strg+Y) · {EditorSession.RedoDepth} Schritte",
                                 $"Redo  (Ctrl+Y) · {EditorSession.RedoDepth} steps"),
                    Click = () => EditorSession.Redo(),
                },
                new TopItem
                {
                    Label = EditorSession.Dirty ? Loc.Tr("Speichern", "Save") + " •" : Loc.Tr("Speichern", "Save"), Short = "",
                    Icon = IconId.Save, Active = EditorSession.Dirty, Enabled = has,
                    Tip = Loc.Tr("Karte speichern  (Strg+S)", "Save the map  (Ctrl+S)") + (EditorSession.LastSave > DateTime.MinValue
                        ? Loc.Tr($" · zuletzt {EditorSession.LastSave:HH:mm}", $" · last {EditorSession.LastSave:HH:mm}") : ""),
                    Click = () => EditorSession.Save(),
                },
                new TopItem
                {
                    Label = Loc.Tr("Spielen", "Play"), Short = "", Key = "P", Icon = IconId.Play, Primary = true, Enabled = has,
                    Tip = Loc.Tr("Hier spielen: setzt dich vor die Kamera. F8 kehrt zurück.",
                                 "Play here: puts you in front of the camera. F8 returns."),
                    Click = () => LorviNex.Editor.EditorMode.Instance.PlayHere(),
                },
                Sep(),
                new TopItem
                {
                    Label = Loc.Code.ToUpperInvariant(), Short = Loc.Code.ToUpperInvariant(), Enabled = true,
                    Tip = Loc.Zh ? "切换语言：中文 → Deutsch → English" : Loc.Tr("Sprache wechseln: Deutsch → English → 中文", "Switch language: English → 中文 → Deutsch"),
                    Click = Loc.Toggle,
                },
                new TopItem
                {
                    Icon = IconId.Settings, Enabled = true, Menu = false,
                    Tip = Loc.Tr("Oberfläche: Größe, Erklärtexte, Sprache", "Interface: size, hints, language"),
                    Click = () => OpenPopup("settings", SettingsMenu()),
                },
                new TopItem
                {
                    Icon = IconId.Help, Enabled = true, Active = _showHelp,
                    Tip = Loc.Tr("Hilfe und alle Tasten  (H)", "Help and all shortcuts  (H)"),
                    Click = ToggleHelp,
                },
                new TopItem
                {
                    Icon = IconId.Exit, Enabled = true,
                    Tip = Loc.Tr("Ins Hauptmenü … – fragt, ob die Karte gespeichert werden soll",
                                 "Back to the main menu … – asks whether to save the map"),
                    Click = () => { UnfocusRequested = true; _quitDialog = true; _quitOpenedAt = Time.unscaledTime; },
                },
                new TopItem
                {
                    Icon = IconId.Close, Enabled = true,
                    Tip = Loc.Tr("Editor schließen  (F8)", "Close the editor  (F8)"),
                    Click = () => LorviNex.Editor.EditorMode.Instance.Toggle(),
                },
            };

            // Replaces the cached lists in one step; DrawTop reads them right after this returns.
            _topLeft = left;
            _topRight = right;
        }

        /// Namen verkürzen, wenn die Leiste nicht mehr passt.
        void DrawTopBar(List<TopItem> left, List<TopItem> right, bool has)
        {
            // Usable area inset 10 px on the left and 8 px top and bottom; HpCapH is taken off the
            // width on the right side.
            var bar = new Rect(_topRect.x + 10f, _topRect.y + 8f, _topRect.width - HpCapH, _topRect.height - 16f);

            // Width reserved for the brand label, measured with the _brand style plus one
            // OlIndent.
            float brandW = SizeOf(_brand, "Peak Workshop").x + OlIndent;
            // Level arrays are reused while the item counts stay the same and reset to level 0
            // (full label plus key badge) each frame; a new array is allocated only when a count
            // changes.
            if (_topLvL.Length != left.Count) _topLvL = new int[left.Count];
            else Array.Clear(_topLvL, 0, _topLvL.Length);
            if (_topLvR.Length != right.Count) _topLvR = new int[right.Count];
            else Array.Clear(_topLvR, 0, _topLvR.Length);
            var levL = _topLvL;
            var levR = _topLvR;
            // Minimum width kept free for the map title; it is the first thing given up when space
            // runs short.
            float titleMin = 90f;

            // Local check: brand plus every item at its current level (each with 4 px spacing),
            // plus titleMin and a 24 px margin, must not exceed the bar width.
            bool Fits()
            {
                float l = brandW + MeasureEach(left, levL) + MeasureEach(right, levR);
                return l + titleMin + 24f <= bar.width;
            }
            // Compaction cascade, each step tried only while the bar still overflows: drop the
            // title reserve, then the brand, then switch every item to short labels (level 1),
            // then make all right items icon-only (level 2), then make left items icon-only one at
            // a time starting from the last. For example, a bar that still overflows after the
            // right group shrinks first loses the text of the focus menu, then of the carry
            // button, and so on leftwards.
            if (!Fits())
            {
                titleMin = 0f;
                if (!Fits()) { brandW = 0f; }
                if (!Fits())
                {
                    for (int i = 0; i < left.Count; i++) { levL[i] = 1; }
                    for (int i = 0; i < right.Count; i++) { levR[i] = 1; }
                }
                if (!Fits()) { for (int i = 0; i < right.Count; i++) { levR[i] = 2; } }
                // Can stop partway, leaving the earlier left items at level 1 once the bar fits.
                for (int i = left.Count - 1; i >= 0 && !Fits(); i--) { levL[i] = 2; }
            }

            // A zero brandW means the cascade dropped the brand, so neither the label nor its
            // space is drawn.
            if (brandW > 0f)
                Lbl(new Rect(bar.x, bar.y, brandW, bar.height), "Peak Workshop", _brand);

            // Left items flow rightwards; DrawTopItem returns the next x including the 4 px gap.
            float x = bar.x + brandW;
            for (int i = 0; i < left.Count; i++)
                x = DrawTopItem(left[i], x, bar, levL[i]);

            float r = bar.xMax;
            // Walks the right list backwards, subtracting each width before drawing, so items pack
            // against the right edge; r ends up as the left border of the right group.
            for (int i = right.Count - 1; i >= 0; i--)
            {
                float w = ItemWidth(right[i], levR[i]);
                r -= w;
                DrawTopItem(right[i], r, bar, levR[i]);
                r -= 4f;
            }

            // Whatever lies between the two groups, less 16 px, is used for the map title; with 40
            // px or less the title is skipped.
            float free = r - x - 16f;
            if (free > 40f)
            {
                // Shows a muted "no map" text, the map's title, or when the title is empty its Id
                // in muted form through the TopMutedId cache.
                string doc = !has ? Txt("top.keineKarte", 0, _ => Mut(Loc.Tr("keine Karte", "no map"))) : string.IsNullOrEmpty(EditorSession.Map.Title) ? TopMutedId(EditorSession.Map.Id) : EditorSession.Map.Title;
                var rec = new Rect(r - free - 4f, bar.y, free, bar.height);
                // _rowLabel is a shared style, so its alignment is switched to right for this
                // label and restored immediately after.
                var prevAlign = _rowLabel.alignment;
                _rowLabel.alignment = TextAnchor.MiddleRight;
                // The title is drawn only if it fits entirely; nothing is truncated.
                if (SizeOf(_rowLabel, doc).x <= rec.width)
                    Lbl(rec, doc, _rowLabel);
                _rowLabel.alignment = prevAlign;
                // The map tooltip with id and revision is issued only on repaint events, only
                // while hovered and only when a map is loaded.
                if (has && IsRepaint && Hover(rec))
                    Tip(rec, Loc.Tr($"Karte {EditorSession.Map.Id} · Revision {EditorSession.Map.Revision} · wechseln im Reiter „Karte“",
                                     $"Map {EditorSession.Map.Id} · revision {EditorSession.Map.Revision} · switch in the “Map” tab"));
            }
        }

        /// <summary>
        /// Caches Mut's result for the last id. It compares the string by reference, so a new
        /// string instance with equal text is passed through Mut again.
        /// </summary>
        string TopMutedId(string id)
        {
            if (!ReferenceEquals(id, _topIdSrc)) { _topIdSrc = id; _topIdMut = Mut(id); }
            return _topIdMut;
        }

        /// <summary>
        /// Builds a tool button whose Active flag is read once here from Tools.Current; it changes
        /// only when the snapshot triggers a rebuild. Clicking calls Tools.SetTool with the
        /// captured tool.
        /// </summary>
        TopItem Tool(string label, IconId icon, string key, EditorTools.Tool tool, string tip) => new TopItem
        {
            Label = label, Short = label, Key = key, Icon = icon,
            Active = Tools.Current == tool, Enabled = true,
            Tip = tip + "  (" + key + ")",
            Click = () => Tools.SetTool(tool),
        };

        static IconId TerrainIcon(EditorTools.TerrainKind k) => k switch
        {
            EditorTools.TerrainKind.Wall => IconId.Wall,
            EditorTools.TerrainKind.Ceiling => IconId.Ceiling,
            EditorTools.TerrainKind.Room => IconId.Room,
            _ => IconId.Floor,
        };
        /// <summary>
        /// Sum of item widths at the given levels, each followed by a 4 px gap; levels must have at
        /// least as many entries as items.
        /// </summary>
        float MeasureEach(List<TopItem> items, int[] levels)
        {
            float sum = 0;
            for (int i = 0; i < items.Count; i++) sum += ItemWidth(items[i], levels[i]) + 4f;
            return sum;
        }
        /// <summary>
        /// Level 2 hides the text only for items that have an icon, so text-only items such as the
        /// language code keep their label. Level 1 uses Short when set; an empty Short, as on Save
        /// and Play, falls back to the full Label.
        /// </summary>
        static string TopText(TopItem it, int level) =>
            level >= 2 && it.Icon != IconId.None ? "" : level == 1 && !string.IsNullOrEmpty(it.Short) ? it.Short : it.Label;
        /// <summary>
        /// Width = 16 px base, +16 for an icon, + text width without the style's horizontal padding
        /// (+6 next to an icon, +2), +22 for a key badge at level 0, +OlIndent for a menu chevron,
        /// at least 30. For example, an icon item whose text measures 60 px with 20 px padding
        /// comes to 16+16+48 = 80, or 102 with a key badge. The style is chosen by the same rule
        /// DrawTopItem uses, because bold or active styles can measure text differently.
        /// </summary>
        float ItemWidth(TopItem it, int level)
        {
            if (it.Separator) return 10;
            string text = TopText(it, level);
            var style = it.Primary ? _primary : it.Active ? _buttonActive : _button;
            float w = 16f;
            if (it.Icon != IconId.None) w += 16f;
            if (!string.IsNullOrEmpty(text)) w += SizeOf(style, text).x - style.padding.horizontal + (it.Icon != IconId.None ? 6f : 0f) + 2f;
            if (level == 0 && !string.IsNullOrEmpty(it.Key)) w += 22f;
            if (it.Menu) w += OlIndent;
            return Mathf.Max(30f, w);
        }

        float DrawTopItem(TopItem it, float x, Rect bar, int level)
        {
            // Separators paint a 1 px vertical line only during repaint and always advance x by
            // OlIndent.
            if (it.Separator)
            {
                if (IsRepaint)
                {
                    var c0 = GUI.color;
                    GUI.color = Pal.Line;
                    GUI.DrawTexture(new Rect(x + 4.5f, bar.y + 4f, 1f, bar.height - 8f), Texture2D.whiteTexture);
                    GUI.color = c0;
                }
                return x + OlIndent;
            }
            float w = ItemWidth(it, level);
            var rect = new Rect(x, bar.y, w, bar.height);
            string text = TopText(it, level);

            // GUI.enabled is combined with the item's own flag and restored at the end, so a
            // disabled item does not leave later items disabled.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && it.Enabled;
            var style = it.Primary ? _primary : it.Active ? _buttonActive : _button;

            // At level 2 the label is not visible, so the tooltip is prefixed with it.
            if (IsRepaint && Hover(rect))
                Tip(rect, (level >= 2 && !string.IsNullOrEmpty(it.Label) ? it.Label + " – " : "") + it.Tip);

            // The button is drawn with empty content; icon, text, key badge and chevron are
            // painted on top during repaint.
            if (GUI.Button(rect, GUIContent.none, style))
            {
                // Stores the clicked rect in _clickAnchor, then copies the click delegate into a
                // local and hands it to Later rather than calling it during this GUI event.
                _clickAnchor = rect;
                var click = it.Click;
                Later(() => click?.Invoke());
            }

            if (IsRepaint)
            {
                // Space on the right for the key badge (22 px, level 0 with a key only) and the
                // chevron; when either is present the content is shifted 2 px and left-aligned,
                // otherwise centered.
                float key = level == 0 && !string.IsNullOrEmpty(it.Key) ? 22f : 0f;
                float chev = it.Menu ? OlIndent : 0f;
                var keyR = new Rect(rect.x, rect.y, rect.width - key - chev, rect.height);
                DrawButtonContent(new Rect(keyR.x + (key + chev > 0f ? 2f : 0f), keyR.y, keyR.width, keyR.height), text, style, it.Icon, key + chev > 0f ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter);
                var c = Hover(rect) ? style.hover.textColor : style.normal.textColor;
                if (key > 0f)
                {
                    Rect kr = new Rect(rect.xMax - key - chev - 4f, rect.y + (rect.height - 16f) * 0.5f, 18f, 16f);
                    bool lit = it.Active || it.Primary;
                    var prevColor = GUI.color;
                    // Active or primary items get a darker badge tint and white key text.
                    // GUI.color is restored and the shared _key style is set back to Pal.Muted
                    // afterwards, so other users of _key see its usual color.
                    if (lit) GUI.color = new Color(0.35f, 0.2f, 0.05f, 1f);
                    _key.normal.textColor = lit ? Color.white : new Color(0.86f, 0.8f, 0.72f);
                    Lbl(kr, it.Key, _key);
                    GUI.color = prevColor;
                    _key.normal.textColor = Pal.Muted;
                }
                // Chevron colour follows the style's hover or normal text colour, depending on
                // whether the pointer is over the button.
                if (chev > 0f)
                    Icon(new Rect(rect.xMax - 16f, rect.y + (rect.height - 12f) * 0.5f, 12f, 12f), IconId.ChevronDown, c);
            }
            GUI.enabled = wasEnabled;
            // Next x position, including the 4 px gap that MeasureEach also counts.
            return x + w + 4f;
        }

        /// <summary>
        /// Recomputes the focus label when the focus key, language version, last snapshot or map
        /// reference changes, or when more than one second has passed since the last refresh.
        /// </summary>
        string FocusLabelCached()
        {
            // Nadir view gets its own key, int.MinValue + 1, which is neither -1 nor a segment
            // slot, so switching between nadir and a segment is detected.
            int s = SegmentFocus.NadirView ? int.MinValue + 1 : SegmentFocus.Focus;
            if (_focusLabel == null || s != _focusKey || _focusLoc != Loc.Version
                || !ReferenceEquals(_focusSnap, EditorSession.LastSnapshot)
                || !ReferenceEquals(_focusMap, EditorSession.Map)
                || Time.unscaledTime - _focusAt > 1f)
            {
                string label = FocusLabel();
                // The stored string is replaced only when the text differs, so an unchanged label
                // keeps the same instance.
                if (!string.Equals(label, _focusLabel, StringComparison.Ordinal)) _focusLabel = label;
                _focusKey = s;
                _focusLoc = Loc.Version;
                _focusSnap = EditorSession.LastSnapshot;
                _focusMap = EditorSession.Map;
                _focusAt = Time.unscaledTime;
            }
            return _focusLabel;
        }

        /// <summary>
        /// A negative focus with nadir view off means all segments are shown.
        /// </summary>
        string FocusLabel()
        {
            if (SegmentFocus.NadirView) return "Nadir";
            int s = SegmentFocus.Focus;
            return s >= 0 ? SegmentFocus.Label(s) : Loc.Tr("alle", "all");
        }

        /// <summary>
        /// Entries: "all segments", every segment from Ordered() that is not switched off, nadir
        /// when available, then overlay toggles. Each segment entry is coloured with its placer
        /// colour and checked when it is the current focus.
        /// </summary>
        List<MenuItem> FocusMenu()
        {
            var items = new List<MenuItem>();
            // Checked only when no segment is focused and nadir view is off, so it never shows as
            // checked together with nadir.
            items.Add(new MenuItem(Loc.Tr("Alle Segmente", "All segments"), null, SegmentFocus.Focus < 0 && !SegmentFocus.NadirView, IconId.Island,
                () => SetFocus(-1)));
            foreach (int s in SegmentFocus.Ordered())
            {
                if (SegmentFocus.IsOff(s)) continue;
                // The slot copy is what the SetFocus lambda captures.
                int slot = s;
                items.Add(new MenuItem(SegmentFocus.Label(s), null, SegmentFocus.Focus == s, IconId.Dot,
                    () => SetFocus(slot)) { Color = LorviNex.Build.SegmentPlacer.ColorOf(s) });
            }
            if (SegmentFocus.NadirAvailable)
                items.Add(new MenuItem("Nadir", null, SegmentFocus.NadirView, IconId.Dot,
                    SetNadirFocus) { Color = new Color(0.75f, 0.85f, 1f) });
            // Overlay toggles use KeepOpen, so several can be switched without reopening the menu.
            items.Add(new MenuItem(Loc.Tr("Nebelwände zeigen", "Show fog walls"), null, _showFogWalls, IconId.Wall, () => _showFogWalls = !_showFogWalls) { KeepOpen = true });
            items.Add(new MenuItem(Loc.Tr("Himmelszonen zeigen", "Show sky zones"), null, ShowSkyZones, IconId.Sun,
                () => ShowSkyZones = !ShowSkyZones) { KeepOpen = true });
            items.Add(new MenuItem(Loc.Tr("Spielmodus-Zonen zeigen", "Show game mode zones"), null, ShowGameZones, IconId.Target,
                () => ShowGameZones = !ShowGameZones) { KeepOpen = true });
            items.Add(new MenuItem(Loc.Tr("Schwerkraftfelder zeigen", "Show gravity fields"), null, ShowGravityFields, IconId.Globe,
                () => ShowGravityFields = !ShowGravityFields) { KeepOpen = true });
            items.Add(new MenuItem(Loc.Tr("Teleporter zeigen", "Show teleporters"), null, ShowTeleports, IconId.Route,
                () => ShowTeleports = !ShowTeleports) { KeepOpen = true });
            return items;
        }

        /// <summary>
        /// Switches to nadir view, points the camera at the nadir anchor when one exists, and shows
        /// a 5-second message.
        /// </summary>
        void SetNadirFocus()
        {
            SegmentFocus.SetNadir();
            var anchor = SegmentFocus.NadirAnchor();
            if (anchor != null) Camera.LookAt(anchor.Value, 60f);
            EditorSession.Say(Loc.Tr("Bearbeite das Nadir – Insel-Objekte unter Szene › Insel-Objekte › Nadir; neue Bausteine gehören keiner Etappe.",
                                      "Editing the Nadir – island objects under Scene › Island objects › Nadir; new blocks belong to no stage."), 5f, true);
        }

        /// <summary>
        /// A negative slot shows all segments and skips the camera move; otherwise the camera looks
        /// at the segment's anchor when Anchor returns one. The message stays for 4 seconds.
        /// </summary>
        void SetFocus(int slot)
        {
            SegmentFocus.Set(slot);
            var anchor = slot < 0 ? (Vector3?)null : SegmentFocus.Anchor(slot);
            if (anchor != null) Camera.LookAt(anchor.Value, 60f);
            EditorSession.Say(slot < 0 ? Loc.Tr("Alle Segmente sichtbar.", "All segments visible.")
                                       : Loc.Tr("Bearbeite " + SegmentFocus.Label(slot) + " – neue Bausteine gehören dazu; P spielt dort.",
                                                "Editing " + SegmentFocus.Label(slot) + " – new blocks belong to it; P plays there."), 4f, true);
        }

        /// <summary>
        /// Tool entries are checked by the current tool; brush entries also need the matching
        /// RockBrush mode, so only one brush line is checked at a time.
        /// </summary>
        List<MenuItem> CaveMenu()
        {
            var t = Tools;
            return new List<MenuItem>
            {
                new MenuItem(Loc.Tr("Felsmasse setzen", "Place rock mass"), null, t.Current == EditorTools.Tool.RockMass, IconId.Island,
                    () => t.SetTool(EditorTools.Tool.RockMass)),
                new MenuItem(Loc.Tr("Tunnel bohren", "Drill tunnel"), null, t.Current == EditorTools.Tool.Drill, IconId.Route,
                    () => t.SetTool(EditorTools.Tool.Drill)),
                new MenuItem(Loc.Tr("Raum aushöhlen", "Carve room"), null, t.Current == EditorTools.Tool.RockRoom, IconId.Room,
                    () => t.SetTool(EditorTools.Tool.RockRoom)),
                new MenuItem(Loc.Tr("Pinsel: auftragen", "Brush: build up"), null, t.Current == EditorTools.Tool.RockBrush && t.RockBrush == EditorTools.RockBrushMode.Add, IconId.Sculpt,
                    () => { t.RockBrush = EditorTools.RockBrushMode.Add; t.SetTool(EditorTools.Tool.RockBrush); }),
                new MenuItem(Loc.Tr("Pinsel: abtragen (fräsen)", "Brush: carve (mill)"), null, t.Current == EditorTools.Tool.RockBrush && t.RockBrush == EditorTools.RockBrushMode.Sub, IconId.Minus,
                    () => { t.RockBrush = EditorTools.RockBrushMode.Sub; t.SetTool(EditorTools.Tool.RockBrush); }),
                new MenuItem(Loc.Tr("Pinsel: glätten", "Brush: smooth"), null, t.Current == EditorTools.Tool.RockBrush && t.RockBrush == EditorTools.RockBrushMode.Smooth, IconId.Refresh,
                    () => { t.RockBrush = EditorTools.RockBrushMode.Smooth; t.SetTool(EditorTools.Tool.RockBrush); }),
                new MenuItem(Loc.Tr("Pinsel: sanft anheben", "Brush: raise gently"), null, t.Current == EditorTools.Tool.RockBrush && t.RockBrush == EditorTools.RockBrushMode.Raise, IconId.ChevronUp,
                    () => { t.RockBrush = EditorTools.RockBrushMode.Raise; if (t.RockBrushRadius < 6f) t.RockBrushRadius = 12f; t.SetTool(EditorTools.Tool.RockBrush); }),
                new MenuItem(Loc.Tr("Pinsel: sanft absenken", "Brush: lower gently"), null, t.Current == EditorTools.Tool.RockBrush && t.RockBrush == EditorTools.RockBrushMode.Lower, IconId.ChevronDown,
                    () => { t.RockBrush = EditorTools.RockBrushMode.Lower; if (t.RockBrushRadius < 6f) t.RockBrushRadius = 12f; t.SetTool(EditorTools.Tool.RockBrush); }),
                new MenuItem(Loc.Tr("Raum: rund", "Room: round"), "Tab", t.Room == EditorTools.RoomShape.Round, IconId.Target,
                    () => { t.Room = EditorTools.RoomShape.Round; t.RoomPoints.Clear(); }) { KeepOpen = true },
                new MenuItem(Loc.Tr("Raum: eckig", "Room: box"), null, t.Room == EditorTools.RoomShape.Box, IconId.Grid,
                    () => { t.Room = EditorTools.RoomShape.Box; t.RoomPoints.Clear(); }) { KeepOpen = true },
                new MenuItem(Loc.Tr("Raum: frei gezeichnet", "Room: free outline"), null, t.Room == EditorTools.RoomShape.Free, IconId.Polygon,
                    () => { t.Room = EditorTools.RoomShape.Free; t.RoomPoints.Clear(); }) { KeepOpen = true },
            };
        }
    }
}
