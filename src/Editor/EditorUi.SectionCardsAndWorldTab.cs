using System.Collections.Generic;
using System.IO;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LorviNex.Editor;

/// IMGUI hub for the editor: left tool panel + right inspector.
internal sealed partial class EditorUi : MonoBehaviour
{
    // =========================================================================================

    /// One collapsible section of a panel ("card" + header button), like the Unity Studio inspector.
    /// Every section in a panel has the same width – the panel uses that width as a floor, so the
    /// widest row (a path in the tile selector, a spawn name) cannot push a card wider than its
    /// siblings. Returns whether the body is open; the caller must then close it with
    /// <see cref="EndSection"/>.
    private bool BeginSection(string id, string title, string? summary = null, bool defaultOpen = true,
        IconId icon = IconId.None)
    {
        bool open = IsOpen(id, defaultOpen);
        Rect header = Line(30f);
        // The header button is handled on every pass so clicks register. Its icons and text are
        // drawn only on repaint.
        if (GUI.Button(header, GUIContent.none, open ? _sectionOpen : _section))
        {
            // Layout may not change mid-frame (it would shift ids), so apply it from the next one.
            SectionToggleLater(id, !open);
        }
        if (IsRepaint)
        {
            Color tint = open ? Pal.Accent : Pal.Text;
            Icon(new Rect(header.x + 8f, header.y + 8f, 14f, 14f), open ? IconId.ChevronDown : IconId.ChevronRight,
                open ? Pal.Accent : Pal.Muted);
            float left = header.x + 8f + 14f + 4f;
            if (icon != IconId.None)
            {
                Icon(new Rect(left, header.y + 8f, 14f, 14f), icon, tint);
                left += 20f;
            }
            // The text style is created once and copies the section font only when it differs. A
            // change to the section style is still picked up without allocating a style every
            // frame.
            _btnText ??= new GUIStyle(_rowLabel);
            if (_btnText.font != _section.font) _btnText.font = _section.font;
            if (_btnText.fontSize != _section.fontSize) _btnText.fontSize = _section.fontSize;
            _btnText.fontStyle = FontStyle.Bold;
            _btnText.normal.textColor = tint;
            float titleW = SizeOf(_btnText, title ?? "").x;
            float room = header.xMax - left - titleW - 22f;
            float detailW = string.IsNullOrEmpty(summary) ? 0f : SizeOf(_rowDetail, summary!).x;
            // When the row is full the summary is not drawn – it moves into the header's tooltip instead.
            if (detailW > room) { Tip(header, summary!); detailW = 0f; }
            if (detailW > 0f) Tip(new Rect(header.xMax - detailW - 10f, header.y, detailW, header.height), summary!);
            Lbl(new Rect(left, header.y, header.xMax - left - detailW - 12f, header.height), title, _btnText);
            if (detailW > 0f)
                Lbl(new Rect(header.xMax - detailW - 10f, header.y, detailW, header.height), summary!, _rowDetail);
        }
        // Closed sections stay exactly their size – still a gap after them, but no spare height.
        if (!open) { Spacer(4f); return false; }

        _sectionBody ??= new GUIStyle
        {
            padding = new RectOffset(8, 8, 6, 8),
            margin = new RectOffset(0, 0, 0, 0),
        };
        GUILayout.BeginVertical(_sectionBody, WidthOpts(_w));
        // The 16 px matches the 8 + 8 horizontal padding of the body style. Every true return must
        // be paired with EndSection, which pops this width and closes the vertical group.
        PushWidth(_w - 16f);
        return true;
    }

    private void SectionToggleLater(string id, bool next) => Later(() =>
    {
        _open[id] = next;
        // A manual toggle clears _forceSections, so the user's choice is not overridden again.
        _forceSections = null;
    });

    private void EndSection()
    {
        PopWidth();
        GUILayout.EndVertical();
        Spacer(4f);
    }

    private void BeginCard()
    {
        GUILayout.BeginVertical(_card, WidthOpts(_w));
        // Children get the card width minus its horizontal padding. EndCard must pop it.
        PushWidth(_w - _card.padding.horizontal);
    }

    private void EndCard()
    {
        PopWidth();
        GUILayout.EndVertical();
    }

    private void BeginIndent(float px = 14f)
    {
        GUILayout.BeginHorizontal(WidthOpts(_w));
        LayoutSpace(px);
        GUILayout.BeginVertical();
        // Children get the width minus the indent. EndIndent pops it and closes both groups in
        // reverse order.
        PushWidth(_w - px);
    }

    private void EndIndent()
    {
        PopWidth();
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
    }

    private void BeginScroll(ref Vector2 pos)
    {
        // IMGUI has no overlay scrollbars: the bar always takes its own width, so reserving it in
        // the width we hand out keeps the scrollbar off the content instead of on top of it.
        float outer = _w;
        // The vertical bar is always shown, so the width it takes stays constant and the content
        // does not jump when the list outgrows the view.
        pos = GUILayout.BeginScrollView(pos, false, true, GUIStyle.none, _skin!.verticalScrollbar, GUIStyle.none,
            ScrollOpts(outer));
        // The inner width is the outer width minus the scrollbar's fixed width, its left margin
        // and 2 px. Content laid out to this width cannot run under the bar.
        float inner = outer - _skin!.verticalScrollbar.fixedWidth - _skin!.verticalScrollbar.margin.left - 2f;
        GUILayout.BeginVertical(WidthOpts(inner));
        PushWidth(inner);
    }

    private void EndScroll()
    {
        PopWidth();
        GUILayout.EndVertical();
        GUILayout.EndScrollView();
    }

    /// One list row: an icon, text and a small detail. Selected rows are tinted and lifted,
    /// hovered ones light up – a row that reacts earns its click.
    private bool ListRow(Rect r, string label, string? detail, bool active,
        IconId icon = IconId.None, Texture? image = null, string? tooltip = null, float indent = 0f)
    {
        Tip(r, tooltip);
        bool clicked = GUI.Button(r, GUIContent.none, active ? _rowActive : _row);
        if (IsRepaint) DrawRowContent(r, label, detail, active, icon, image, indent);
        return clicked;
    }

    /// The content of a list row, shared by the click and the drag version so both look the same.
    private void DrawRowContent(Rect r, string label, string? detail, bool active,
        IconId icon, Texture? image = null, float indent = 0f)
    {
        float x = r.x + 6f + indent;
        if (image != null)
        {
            GUI.DrawTexture(new Rect(x, r.y + 2f, r.height - 4f, r.height - 4f), image, ScaleMode.ScaleToFit);
            // An image is drawn as a square of row height minus 4 px, and the text starts 2 px
            // past a full row height.
            x += r.height + 2f;
        }
        else if (icon != IconId.None)
        {
            Icon(new Rect(x, r.y + (r.height - 14f) * 0.5f, 14, 14), icon, active ? Pal.Accent : Pal.Muted);
            x += 20f;
        }
        // The detail takes at most 45 % of the width left after the icon, so the label cannot be
        // squeezed away.
        float detailW = string.IsNullOrEmpty(detail) ? 0f : Mathf.Min(SizeOf(_rowDetail, detail!).x, (r.xMax - x) * 0.45f);
        Lbl(new Rect(x, r.y, r.xMax - x - detailW - 10f, r.height), label, _rowLabel);
        if (detailW > 0f)
            Lbl(new Rect(r.xMax - detailW - 6f, r.y, detailW, r.height), detail!, _rowDetail);
    }

    /// A list row that can also be grabbed and lifted over a button elsewhere: the press picks it
    /// up, and only a plain click (no movement) comes back as a click.
    private bool DragListRow(Rect r, string label, string? detail, bool active, DragPayload payload,
        IconId icon = IconId.None, Texture? image = null, string? tip = null, float indent = 0f)
    {
        Tip(r, tip);
        bool clicked = Pressable(r, payload);
        if (IsRepaint)
        {
            // A lifted row is drawn as selected. Hover highlighting is suppressed while anything
            // is being dragged, so rows under the pointer do not flash.
            bool lifted = _dragActive && _drag.Same(payload);
            (active || lifted ? _rowActive : _row).Draw(r, GUIContent.none,
                isHover: Hover(r) && !_dragActive, isActive: false, on: false, hasKeyboardFocus: false);
            DrawRowContent(r, label, detail, active, icon, image, indent);
        }
        return clicked;
    }

    /// <summary>
    /// A click in a list: selects the item and flies the camera over it; with Shift held it adds
    /// the item to the selection and the camera stays where it is.
    /// <para>The flag marks that this selection came from the list, not from a pick in the world.</para>
    /// </summary>
    private void SelectFromList(ForgeTag.Kind kind, int index)
    {
        // Without a keyboard device the click counts as a plain select.
        bool add = Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
        _olSelFromList = true;
        EditorSession.Select(kind, index, add);
        EditorSession.RememberOrdnung(kind, index);
        // Adding to the selection leaves the camera where it is. Only a plain select flies to the
        // item.
        if (!add) Anfliegen();
    }

    /// Icon, the type, the name as the headline, finer information underneath.
    private void InspectorHeader(string kind, string name, string? sub = null, IconId icon = IconId.None)
    {
        // The icon reserves 32 + 12 px and the plain card 18 px, so text wraps inside the card.
        float w = _w - (icon != IconId.None ? 32f + 12f : 18f);
        // The name is what the whole panel is about, so it gets the big type.
        float nameH = Mathf.Max(22f, HeightOf(_inspectorName, name ?? "", w));
        float subH = string.IsNullOrEmpty(sub) ? 0f : HeightOf(_hint, sub!, w);
        Rect r = Line(18f + nameH + subH + 12f);
        // Every pass reserves the same height so layout stays stable. Only repaint draws.
        if (!IsRepaint) return;

        _card.Draw(r, GUIContent.none, false, false, false, false);
        float x = r.x + 10f;
        if (icon != IconId.None)
        {
            Icon(new Rect(x, r.y + 10f, 18f, 18f), icon, Pal.Accent);
            x += 26f;
        }
        Lbl(new Rect(x, r.y + 5f, w, 16f), Upper(kind), _heading);
        Lbl(new Rect(x, r.y + 20f, w, nameH), name ?? "", _inspectorName);
        if (subH > 0f)
            Lbl(new Rect(x, r.y + 20f + nameH, w, subH), sub!, _hint);
    }

    /// The headline of the inspector card: the actual name of the selected item, at the size a
    /// headline is. The kind above it and the file/fingerprint row below are small and quiet, so
    /// that without this the thing being edited would be the smallest text on the panel.
    private GUIStyle _inspectorName => _inspectorNameStyle ??= new GUIStyle(_labelBold)
    {
        fontSize = 15,
        wordWrap = true,
    };

    /// The buttons that act on the selection: where the camera flies, the two tools, and copy /
    /// delete / restore.
    private void Actions()
    {
        EditorTools tools = Tools;
        List<Sel> sel = EditorSession.Selection;
        // These start true so an empty selection counts as forgetable and offers no delete or
        // reset button. canRotate also needs at least one item.
        bool forgetable = true, restorable = true, copyable = false, scatter = true;
        foreach (Sel s in sel)
        {
            // The selection is forgetable only if every item is native. Any non-native item makes
            // the Delete/Reset button appear.
            if (s.Kind != ForgeTag.Kind.Native) forgetable = false;
            // Only segments and non-spawn markers can be reset. Any other kind in the selection
            // turns reset off, and with it the rotate tool.
            if ((s.Kind != ForgeTag.Kind.Marker || EditorSession.IsSpawn(s)) && s.Kind != ForgeTag.Kind.Segment)
                restorable = false;
            // One item that is not a marker, segment or native is enough to offer Copy.
            if (s.Kind != ForgeTag.Kind.Marker && s.Kind != ForgeTag.Kind.Segment && s.Kind != ForgeTag.Kind.Native)
                copyable = true;
            // "Drehen" only exists where it has something to turn.
            if (!EditorSession.Rotatable(s)) scatter = false;
        }
        bool canRotate = restorable && sel.Count > 0 && scatter;
        bool singleScatter = sel.Count == 1 && sel[0].Kind == ForgeTag.Kind.Scatter;
        // The buttons change with the selection and the language, so both go into the key.
        long key = ((long)Loc.Version << 8)
            | (tools.Current == EditorTools.Tool.Move ? 1L : 0L)
            | (tools.Current == EditorTools.Tool.Rotate ? 2L : 0L)
            | (canRotate ? 4L : 0L)
            | (copyable ? 8L : 0L)
            | (singleScatter ? 16L : 0L)
            | (forgetable ? 32L : 0L)
            | (restorable ? 64L : 0L);
        // The item array is rebuilt only when the key changes, not on every frame.
        if (_actItems == null || key != _actKey)
        {
            _actItems = ActionItems(tools, forgetable, restorable, copyable, canRotate, singleScatter, out _actFirst);
            _actKey = key;
        }
        int first = _actFirst;
        int act = IconButtons(_actItems!);
        // Indices follow the order ActionItems builds: 0 Focus, 1 Move, 2 Rotate only when
        // canRotate, then from `first` the Copy and Delete/Reset buttons. With rotate and copy
        // both present the list is Focus, Move, Rotate, Copy(3), Delete(4) with first = 3. Without
        // copy, index `first` is Delete/Reset.
        if (act == 0) Anfliegen();
        else if (act == 1) ActionLater(1);
        else if (canRotate && act == 2) ActionLater(2);
        else if (act == first && copyable) ActionLater(3);
        else if (act >= first) ActionLater(4);
        Spacer(4f);
    }

    /// Actions run outside the draw pass: some of them change sections and rows the pass is still
    /// in the middle of laying out.
    private void ActionLater(int what) => Later(() =>
    {
        EditorTools tools = Tools;
        if (what == 1) tools.SetTool(EditorTools.Tool.Move);
        else if (what == 2) tools.SetTool(EditorTools.Tool.Rotate);
        else if (what == 3) EditorSession.DuplicateSelected();
        else EditorSession.DeleteSelected();
    });

    private (string, IconId, bool, string?)[] ActionItems(EditorTools tools, bool forgetable, bool restorable,
        bool copyable, bool canRotate, bool singleScatter, out int first)
    {
        List<(string, IconId, bool, string?)> items =
        [
            (Loc.Tr("Anfliegen", "Focus"), IconId.Target, false, Loc.Tr("Kamera zur Auswahl fliegen  (F)", "Fly the camera to the selection  (F)")),
            (Loc.Tr("Verschieben", "Move"), IconId.Move, tools.Current == EditorTools.Tool.Move, Loc.Tr("Verschieben-Werkzeug  (2)", "Move tool  (2)")),
        ];
        if (canRotate) items.Add((Loc.Tr("Drehen", "Rotate"), IconId.Rotate, tools.Current == EditorTools.Tool.Rotate,
            Loc.Tr("Drehen-Werkzeug  (3) – Maus ziehen oder Mausrad", "Rotate tool  (3) – drag the mouse or use the wheel")));
        // `first` is the index of the first selection action, which shifts by one when Rotate is
        // present. Actions() relies on it to map clicks.
        first = items.Count;
        if (copyable) items.Add((Loc.Tr("Kopie", "Copy"), IconId.Copy, false, singleScatter
            ? Loc.Tr("Duplizieren (Strg+D) – deckungsgleich: gleicher Grundriss, Gebiet und Ebene, neue Streuung. Darin dann die Bausteine tauschen.",
                "Duplicate (Ctrl+D) – congruent: same outline, area group and layer, new scatter. Then swap the blocks in it.")
            : Loc.Tr("Duplizieren  (Strg+D)", "Duplicate  (Ctrl+D)")));
        // When everything selected is native, neither Delete nor Reset is offered.
        if (!forgetable)
            items.Add(restorable
                ? (Loc.Tr("Zurücksetzen", "Reset"), IconId.Undo, false, Loc.Tr("Auf Original zurücksetzen  (Entf)", "Reset to the original  (Del)"))
                : (Loc.Tr("Löschen", "Delete"), IconId.Trash, false, Loc.Tr("Löschen  (Entf)", "Delete  (Del)")));
        return [.. items];
    }

    /// Settles fields that were typed into but never committed (focus left without Enter).
    private void ApplyEdit(string control)
    {
        // The pending text is dropped even when it does not parse, so invalid input is discarded
        // and the field keeps its last applied value.
        if (_edits.TryGetValue(control, out string? text) && TryParse(text, out float value))
        {
            _applied[control] = value;
            // The frame number records when the value was settled.
            _appliedFrame = Time.frameCount;
        }
        _edits.Remove(control);
    }

    /// Reads a number out of a field – a trailing unit ("5 m", "10°") is ignored, since
    /// the value keeps using whatever unit the field shows.
    private static bool TryParse(string text, out float value)
    {
        // Null text is treated as empty and fails to parse.
        text = (text ?? "").Trim();
        int end = text.Length;
        while (end > 0 && !char.IsDigit(text[end - 1]) && text[end - 1] != '.' && text[end - 1] != ',') end--;
        return float.TryParse(text[..end].Replace(',', '.'),
               System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    // =========================================================================================
    // World tab
    // =========================================================================================

    private static void OpenFolder(string folder)
    {
        // With no folder yet the user is told to save first, and nothing is created or opened.
        if (string.IsNullOrEmpty(folder))
        {
            EditorSession.Say(Loc.Tr("Erst die Karte speichern – dann gibt es einen Kartenordner.",
                "Save the map first – then there is a map folder."), 4f);
            return;
        }
        // The folder is created first, so opening it always finds a directory.
        Directory.CreateDirectory(folder);
        Application.OpenURL("file:///" + folder.Replace('\\', '/'));
    }
    // =========================================================================================
    // Left panel: biomes, tile selector, inspector, project.
    // =========================================================================================

    private void DrawWorldTab()
    {
        BeginScroll(ref _leftScroll);
        WoRevealSelectedMarker();
        if (EditorSession.HasMap)
        {
            PeakMap map = EditorSession.Map!;
            // A biome map has no island stages of its own, so the card is left out.
            if (!map.IsBiome) WoStages(map);
            WoSegments(map);
            WoMusic(map);
        }
        else
        {
            Callout(Loc.Tr("Keine Karte geladen – im Reiter „Karte“ eine öffnen oder anlegen.",
                "No map loaded – open or create one in the “Map” tab."));
        }
        WoMarkers();
        EndScroll();
    }

    // ----------------------------------------------------------------------------------------
    // Bereiche und Blöcke
    // ----------------------------------------------------------------------------------------

    /// Biome & segments: coarse-moving biomes with the blocks inside (mod feature), plus the
    /// lookup of everything that is already shifted or still switched off.
    private void WoSegments(PeakMap map)
    {
        List<int> slots = SegmentFocus.Ordered();
        int placed = 0, moved = 0;
        foreach (int seg in slots)
            if (!SegmentFocus.IsOff(seg))
            {
                placed++;
                if (SegmentPlacer.IsMoved(map, seg)) moved++;
            }
        // The summary is only drawn during repaint, so other passes skip formatting it. The counts
        // leave out segments that are switched off.
        string? summary = IsRepaint
            ? moved > 0
                ? Loc.Tr($"{placed} · {moved} versetzt", $"{placed} · {moved} moved")
                : placed.ToString()
            : null;
        if (!BeginSection("wo.segments", Loc.Tr("Biome & Segmente", "Biomes & segments"), summary, icon: IconId.Island)) return;

        Hint(Loc.Tr("Ganze Biome mit allem darin versetzen – anklicken, 2 verschiebt (Griff = Lagerfeuer).",
            "Move whole biomes with everything in them – click one, 2 moves it (handle = campfire)."));
        _showSegments = Toggle(Loc.Tr("Biome als farbige Kästen zeigen", "Show biomes as colored boxes"), _showSegments,
            Loc.Tr("Umrisse, Namen und Griff jedes Segments in der Welt – solange dieser Reiter offen oder ein Segment gewählt ist.",
                "Outline, name and handle of each segment in the world – while this tab is open or a segment is selected."));
        _showFogSpheres = Toggle(Loc.Tr("Spielbaren Bereich zeigen (Nebelkugeln)", "Show playable area (fog spheres)"), _showFogSpheres,
            Loc.Tr("Kugel um den Nebelursprung jedes Segments – draußen steht man im Nebel.",
                "Sphere around each segment's fog origin – outside it you stand in the fog."));
        _showFogWalls = Toggle(Loc.Tr("Nebelwände aus der Ferne zeigen", "Show fog walls from afar"), _showFogWalls,
            Loc.Tr("Umriss, Diagonalen und Name jeder Nebelwand in der Farbe ihres Bioms – nur im Editor, zum Platzieren. Im Spiel bleibt die Wand, wie sie ist.",
                "Outline, diagonals and name of every fog wall in its biome's color – editor only, for placing. In game the wall stays as it is."));
        SegmentPlacer.TakeUnassigned = Toggle(Loc.Tr("Unzugeordnete Bausteine im Kasten mitnehmen", "Move unassigned blocks inside the box too"),
            SegmentPlacer.TakeUnassigned, Loc.Tr("Bausteine ohne Segment, die im Kasten liegen, wandern beim Versetzen mit.",
                "Blocks without a segment that sit inside the box move along with the biome."));
        Spacer(4f);
        if (slots.Count == 0) Muted(Loc.Tr("Keine Segmente gefunden – die Insel ist noch nicht geladen.", "No segments found – the island isn't loaded yet."));
        foreach (int seg in slots)
            if (SegmentFocus.IsOff(seg))
            {
                // Switched-off segments get a row only on island maps. A biome map lists its live
                // segments alone.
                if (!map.IsBiome) WoOffRow(seg);
            }
            else WoSegmentCard(map, seg);

        Hint(Loc.Tr("Spielbar ist nur, was in der Nebelkugel liegt – das Wolken-Symbol schaltet den Nebel, das Größen-Symbol weitet die Kugel.",
            "Only what lies inside the fog sphere is playable – the cloud icon toggles the fog, the size icon widens the sphere."));
        EndSection();
    }

    private void WoSegmentCard(PeakMap map, int slot)
    {
        (Vector3 off, float turn) at = SegmentPlacer.MoveOf(map, slot);
        Vector3 off = at.off;
        float turn = at.turn;
        bool moved = SegmentPlacer.IsMoved(map, slot);
        bool selected = EditorSession.IsSelected(ForgeTag.Kind.Segment, slot);
        string label = SegmentFocus.Label(slot);
        (bool fog, float radius, float sx, float sy)? fogState = SegmentPlacer.FogState(slot);
        bool fogOn = fogState.HasValue && fogState.Value.fog;
        // Widening the sphere is offered only with fog on, and not for a copied segment.
        bool hasScale = fogOn && !SegmentPlacer.IsCopy(slot);
        int focus = SegmentFocus.Focus;

        // One card per segment: name and move state on top, the focus eye at the right, the
        // action buttons below.
        const float h = 54f;
        Rect row = Line(h);
        Rect focusRect = new(row.xMax - 30f, row.y + 4f, 26f, 22f);
        float nameLeft = row.x + 16f;
        if (IsRepaint)
        {
            _card.Draw(row, GUIContent.none, false, false, false, false);
            if (selected) _rowActive.Draw(row, GUIContent.none, false, false, false, false);
            else if (Hover(row) && !_dragActive) _row.Draw(row, GUIContent.none, true, false, false, false);

            Color dim = GUI.color;
            Color swatch = SegmentPlacer.ColorOf(slot);
            swatch.a = 1f;
            GUI.color = swatch;
            GUI.DrawTexture(new Rect(row.x + 6f, row.y + 7f, 4f, row.height - 14f), Texture2D.whiteTexture);
            GUI.color = dim;

            Rect hd = new(nameLeft, row.y + 4f, focusRect.x - 6f - nameLeft, 22f);
            string moveText = moved ? WoMoveText(off, turn) : Loc.Tr("Original", "Original");
            float nameW = SizeOf(_rowLabel, label).x, moveW = SizeOf(_rowDetail, moveText).x;
            // When name and offset text do not fit side by side, the exact offset gives way to the
            // short word. The full offset stays in the row tooltip.
            if (moved && nameW + moveW + 10f > hd.width) { moveText = Loc.Tr("versetzt", "moved"); moveW = SizeOf(_rowDetail, moveText).x; }
            // The move text never takes more than half the header, so the name always keeps room.
            moveW = Mathf.Min(moveW, hd.width * 0.5f);
            Lbl(new Rect(hd.x, hd.y, hd.width - moveW - 8f, hd.height), selected ? "<b>" + label + "</b>" : label, _rowLabel);
            Lbl(new Rect(hd.xMax - moveW, hd.y, moveW, hd.height), moved ? Acc(moveText) : moveText, _rowDetail);
        }
        Tip(row, (moved ? Loc.Tr(label + " · versetzt " + WoMoveText(off, turn), label + " · moved " + WoMoveText(off, turn))
                        : Loc.Tr(label + " · am Originalort", label + " · in its original place")) + "\n" +
                 Loc.Tr("Klicken: auswählen und hinfliegen · Umschalt: dazuwählen", "Click: select and fly there · Shift: add to the selection"));
        // The tint shows the focus state: accent when this segment is the focus, muted when
        // nothing is focused, faint when another segment has it.
        IconId focusIcon = focus >= 0 && focus != slot ? IconId.Eye : IconId.EyeOff;
        Color focusTint = focus == slot ? Pal.Accent : focus < 0 ? Pal.Muted : Pal.Faint;
        if (WoIconButton(focusRect, focusIcon, focus == slot ? Loc.Tr("Nur dieses Segment ist sichtbar – klicken zeigt wieder alle", "Only this segment is visible – click to show all again")
                                                             : Loc.Tr("Nur dieses Segment zeigen (wie „Sicht“ oben)", "Show only this segment (like “View” at the top)"), null, focusTint, false, _ghost))
            Later(() => WoFocus(slot));

        const float icon = 22f;
        const float gap = 3f;
        float by = row.y + 28f;
        // The scale button counts only when it is drawn, so the width split matches what is
        // actually shown.
        int shown = hasScale ? 5 : 4;
        float avail = row.xMax - 6f - nameLeft;
        // The fog switch is the one that knows what it does: its readout is the radius -
        // "100 m" tells whether you are inside the fog or out on the ocean. In every other
        // button the number would only be noise.
        string? fogText = fogOn ? $"{fogState!.Value.radius:0} m" : fogState.HasValue ? Loc.Tr("aus", "off") : "–";
        // 32 px is added for the cloud icon and padding around the readout text.
        float fogW = SizeOf(_status, fogText).x + 32f;
        // Icon buttons share what is left after the fog button and the gaps, at most 30 px each.
        // With avail 200, shown 5 and fogW 60, side is min(30, (200 − 15 − 60) / 5) = 25.
        float side = Mathf.Min(30f, (avail - gap * shown - fogW) / shown);
        // Below 20 px the readout is dropped and the fog button becomes one more plain square. The
        // width is then split over shown + 1 buttons and kept between 12 and 30 px.
        if (side < 20f) { fogText = null; side = Mathf.Max(12f, Mathf.Min(30f, (avail - gap * shown) / (shown + 1))); fogW = side; }
        string fogTip = !fogState.HasValue ? Loc.Tr("Für dieses Segment ist kein Nebelursprung bekannt.", "No fog origin is known for this segment.")
            : fogOn ? Loc.Tr($"Nebel an · Radius {fogState.Value.radius:0} m – klicken schaltet ihn aus", $"Fog on · radius {fogState.Value.radius:0} m – click to switch it off")
            : Loc.Tr("Nebel aus – klicken schaltet ihn ein", "Fog off – click to switch it on");

        int act = -1;
        float bx = nameLeft;
        if (WoIconButton(new Rect(bx, by, side, 22f), IconId.Camera, Loc.Tr("Hierher: Griff auf die Blickmitte der Kamera setzen", "Move here: put the handle at the center of the camera view"))) act = 0;
        bx += side + gap;
        if (WoIconButton(new Rect(bx, by, side, 22f), IconId.Rotate, Loc.Tr("90° gegen den Uhrzeigersinn drehen (um den Griff)", "Rotate 90° counter-clockwise (around the handle)"))) act = 1;
        bx += side + gap;
        if (WoIconButton(new Rect(bx, by, side, 22f), IconId.Rotate, Loc.Tr("90° im Uhrzeigersinn drehen (um den Griff)", "Rotate 90° clockwise (around the handle)"), flipH: true)) act = 2;
        bx += side + gap;
        // Each button's enabled state is combined with the outer state and restored afterwards, so
        // a panel that is already disabled stays disabled.
        bool wasOn = GUI.enabled;
        // Reset needs a moved segment.
        GUI.enabled = wasOn && moved;
        if (WoIconButton(new Rect(bx, by, side, 22f), IconId.Undo, Loc.Tr("Zurück an den Originalort", "Reset to the original position"))) act = 3;
        bx += side + gap;
        // The fog switch needs a known fog origin.
        GUI.enabled = wasOn && fogState.HasValue;
        if (WoIconButton(new Rect(bx, by, fogW, 22f), IconId.Cloud, fogTip, fogText,
                         fogOn ? Pal.Teal : Pal.Faint)) act = 4;
        bx += fogW + gap;
        GUI.enabled = wasOn;
        if (hasScale && WoIconButton(new Rect(bx, by, side, 22f), IconId.Scale,
                         Loc.Tr("Kugel passend: Radius weiten, bis alle Stationen des Segments drin sind", "Fit sphere: widen the radius until all of the segment's stations are inside"))) act = 5;
        if (hasScale) bx += side + gap;
        if (act >= 0)
        {
            // Clicks are collected as a number and run later, because the action changes rows this
            // pass is still laying out.
            int what = act;
            Later(() => SegmentAction(slot, what));
        }
        Rect nameRect = new(nameLeft, by, bx - gap - nameLeft, 22f);
        // The row-wide select button is swapped for an empty rect while the pointer is over the
        // button strip, so a click there, even in the gaps between icons, never selects the
        // segment in place of the icon buttons.
        if (GUI.Button(nameRect.Contains(Event.current.mousePosition) ? Rect.zero : row, GUIContent.none, GUIStyle.none))
            Later(() => SelectFromList(ForgeTag.Kind.Segment, slot));

        LayoutSpace(4f);
    }

    private void WoOffRow(int slot)
    {
        const float h = 26f;
        Rect row = Line(h);
        Tip(row, Loc.Tr("Laut Biom-Plan aus – im Reiter „Karte“ wieder einschalten.", "Switched off in the biome plan – turn it back on in the “Map” tab."));
        if (IsRepaint)
        {
            Color dim = GUI.color;
            GUI.color = Pal.Faint;
            GUI.DrawTexture(new Rect(row.x + 6f, row.y + 6f, 4f, row.height - 12f), Texture2D.whiteTexture);
            GUI.color = dim;
            string hintText = Loc.Tr("nicht geladen", "not loaded");
            float hintW = Mathf.Min(SizeOf(_rowDetail, hintText).x, row.width * 0.45f);
            Lbl(new Rect(row.x + 16f, row.y, row.width - 16f - hintW - 12f, row.height), Mut(SegmentFocus.Label(slot)), _rowLabel);
            Lbl(new Rect(row.xMax - hintW - 6f, row.y, hintW, row.height), hintText, _rowDetail);
        }
        LayoutSpace(4f);
    }

    private void WoFocus(int slot)
    {
        if (SegmentFocus.Focus == slot)
        {
            SegmentFocus.Set(-1);
            EditorSession.Say(Loc.Tr("Alle Segmente sichtbar.", "All segments visible."));
        }
        else
        {
            SegmentFocus.Set(slot);
            string label = SegmentFocus.Label(slot);
            EditorSession.Say(Loc.Tr("Nur " + label + " sichtbar – neue Bausteine gehören dazu.", "Only " + label + " is visible – new blocks belong to it."));
        }
    }

    /// The point under the screen center (ground, a plane 50 m below the camera, or 60 m ahead
    /// into the air) – what the "to the camera" button uses as the new position of the pivot.
    private Vector3? LookPoint()
    {
        Transform t = Camera!.Cam.transform;
        Ray ray = new(t.position, t.forward);
        // The ground is tried first within 3000 m, and triggers are ignored so trigger volumes do
        // not stop the ray.
        if (Physics.Raycast(ray, out RaycastHit hit, 3000f, EditorTools.GroundMask, QueryTriggerInteraction.Ignore))
            return hit.point;

        // If no ground is hit, a horizontal plane 50 m below the camera is used. It only counts
        // within the same 3000 m reach, so a ray looking up misses it.
        var sea = new Plane(Vector3.up, new Vector3(0f, t.position.y - 50f, 0f));
        if (sea.Raycast(ray, out float enter) && enter < 3000f) return ray.GetPoint(enter);

        // The last fallback is 60 m straight ahead, so there is always a point.
        return t.position + t.forward * 60f;
    }
}
