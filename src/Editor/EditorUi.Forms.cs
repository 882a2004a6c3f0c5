/*
 * Builds the inspector's immediate-mode form controls: a search box, number fields you can drag or
 * type into, three-axis rows, linear, logarithmic and optional sliders, a segment chip row and the
 * transition toggle. Typed numbers go through NumberBox, which keeps in-progress text per control
 * name in _edits and commits on Enter. Dragging goes through Scrub, which holds the drag in the
 * shared _scrubId, _scrubStart, _scrubX and _scrubStep fields while it has hotControl. Slider ids
 * count repeats per label within the scope set by BeginFieldScope, so they depend on call order.
 * TransitionRow keeps a pending "take along" offer in _mitnehmen, and its buttons apply their
 * changes later through Later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using LorviNex.Build;
using LorviNex.Format;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    // Searchbox (mit Lupen-Symbol und Leeren-Kreuz)
    private string SearchField(string value, string id, string? placeholder = null)
    {
        // A 24-unit strip at the right end of the row serves as the clear button; it is inset 3
        // units top and bottom.
        var r = Line(28f);
        var control = ControlName(id);
        var hasText = !string.IsNullOrEmpty(value);
        var clear = new Rect(r.xMax - 24f, r.y + 3f, 22f, r.height - 6f);
        // The invisible button runs before the text field so it gets a click on the cross first.
        // With no text its rect has zero size, and the && hasText check means it never reports a
        // click.
        var click = GUI.Button(hasText ? clear : new Rect(clear.x, clear.y, 0f, 0f), GUIContent.none, GUIStyle.none)
                    && hasText;
        GUI.SetNextControlName(control);
        value = GUI.TextField(r, value ?? "", _searchField);
        GuiFocus.Track(control, r);
        if (click)
        {
            value = "";
            // Clearing also drops keyboard focus, so the placeholder shows again straight away
            // instead of a focused empty box.
            GUI.FocusControl(null);
        }
        if (hasText)
        {
            Tip(clear, Loc.Tr("Suche leeren", "Clear search"));
        }

        // Zeichnerei nur beim Repaint-Durchlauf
        if (IsRepaint)
        {
            Icon(new Rect(r.x + 7f, r.y + 7f, 14f, 14f), IconId.Search, Pal.Muted);
            // The placeholder shows only while the box is empty and not focused. This uses the
            // value after a possible clear in this pass.
            if (string.IsNullOrEmpty(value) && GuiFocus.Name() != control)
            {
                Lbl(new Rect(r.x + 26f, r.y, r.width - 30f, r.height), placeholder
                    ?? Loc.Tr("Suchen …", "Search …"), _placeholder);
            }
            if (hasText)
            {
                // The hover test is done once so the highlight and the icon colour agree.
                var hot = Hover(clear);
                if (hot)
                {
                    _ghost.Draw(clear, GUIContent.none, true, false, false, false);
                }
                Icon(new Rect(clear.x + 4f, clear.y + 3f, 14f, 14f), IconId.Close,
                    hot ? Pal.Text : Pal.Muted);
            }
        }
        return value;
    }

    // Zahlenfeld: die Beschriftung laesst sich waagerecht ziehen, das Feld nimmt getippte Werte
    private float NumberField(string label, float value, string id)
    {
        // The label strip can be dragged to change the value and the box to its right takes typed
        // input. Both read the same incoming value.
        var r = Line(26f);
        var lw = LabelW;
        var labelRect = new Rect(r.x, r.y, lw - 6f, r.height);
        var result = value;
        if (Scrub(labelRect, value, id, out var drag))
        {
            result = drag;
        }
        DrawScrubLabel(labelRect, label, id);
        var typed = NumberBox(new Rect(r.x + lw, r.y, r.width - lw, r.height), value, id, out var edited);
        // A committed typed value wins over a drag in the same pass; otherwise the drag result, or
        // the unchanged value, is returned.
        return edited ? typed : result;
    }

    /// <summary>
    /// The control name combines the current field scope with id. While the box is focused, the
    /// text shown is the pending edit from _edits, so a half-typed entry like "1." is not replaced
    /// by the formatted value each frame. The suffix is left off while focused so it does not end
    /// up in the edited text.
    /// </summary>
    private float NumberBox(Rect r, float value, string id, out bool changed, string? suffix = null, GUIStyle? style = null)
    {
        changed = false;
        var control = NumControl(_numScope, id);
        var focused = GuiFocus.Name() == control;
        var text = focused && _edits.TryGetValue(control, out var pending)
            ? pending
            : NumText(value, focused ? null : suffix);
        var ev = Event.current;
        // Enter is read before the text field handles the current event.
        var commit = focused && ev.type == EventType.KeyDown
                     && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter);
        GUI.SetNextControlName(control);
        var typed = GUI.TextField(r, text, style ?? _field);
        GuiFocus.Track(control, r);
        // Focus may move to this control during this pass (a click on it). Checking again stores
        // the typed text at once rather than one pass later.
        if (!focused && GuiFocus.Name() == control)
        {
            focused = true;
        }
        if (focused)
        {
            _edits[control] = typed;
        }
        // A commit needs Enter and a successful parse. If parsing fails, the pending text stays
        // and the box keeps focus.
        if (commit && TryParse(typed, out var parsed))
        {
            _edits.Remove(control);
            GUI.FocusControl(null);
            // The parsed value is returned even when it is approximately equal to the old one;
            // only changed reports false then.
            changed = !Mathf.Approximately(parsed, value);
            return parsed;
        }
        // A value found in _applied for this control is returned once and then removed, so it
        // takes effect for a single pass.
        if (_applied.TryGetValue(control, out var applied))
        {
            _applied.Remove(control);
            changed = !Mathf.Approximately(applied, value);
            return applied;
        }
        return value;
    }

    /// <summary>
    /// Resets the per-label slider counters. It has to be called at the start of each scope so that
    /// the nth slider with a given label gets the same id on every pass.
    /// </summary>
    private void BeginFieldScope(string scope)
    {
        _numScope = scope ?? "";
        _slSeen.Clear();
    }

    internal static string UiNum(double value, string format = "0.##") => UiNum((float)value, format);

    /// <summary>
    /// English uses invariant formatting. Otherwise a cached copy of the invariant format uses ","
    /// for decimals and "." for groups. For example, 1234.5 with "0.##" becomes "1234,5", because
    /// that format has no group separators.
    /// </summary>
    internal static string UiNum(float value, string format = "0.##")
    {
        if (Loc.En)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
        if (_deNum == null)
        {
            _deNum = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            _deNum.NumberDecimalSeparator = ",";
            _deNum.NumberGroupSeparator = ".";
        }
        return value.ToString(format, _deNum);
    }

    // Zahl ziehen: Maus gedrueckt halten und waagerecht bewegen (Shift fein, Strg grob)
    private bool Scrub(Rect r, float value, string id, out float result, float step = 0f)
    {
        result = value;
        // A passive control id is used so that this rect can claim hotControl without taking
        // keyboard focus.
        var control = GUIUtility.GetControlID(FocusType.Passive, r);
        var ev = Event.current;
        switch (ev.GetTypeForControl(control))
        {
            case EventType.MouseDown:
                if (ev.button == 0 && GUI.enabled && r.Contains(ev.mousePosition))
                {
                    // Taking hotControl keeps drag events coming to this control even after the
                    // pointer leaves the label strip.
                    GUIUtility.hotControl = control;
                    _scrubId = id;
                    _scrubStart = value;
                    _scrubX = ev.mousePosition.x;
                    // Without a fixed step, the step is 0.6 % of the starting magnitude, with 0.01
                    // as the minimum. A start of 50 gives 0.3 per pixel, so 20 px to the right
                    // reaches 56, or 110 with Ctrl (×10), or 50.6 with Shift (×0.1).
                    _scrubStep = step > 0f ? step : Mathf.Max(0.01f, Mathf.Abs(value) * 0.006f);
                    // Dropping keyboard focus keeps a focused number box from showing stale
                    // pending text while the value is dragged.
                    GUI.FocusControl(null);
                    ev.Use();
                }
                break;
            case EventType.MouseDrag:
                // The _scrubId check makes sure only the field whose id started the drag reacts.
                // Other calls that share a control id do not pick up its movement.
                if (GUIUtility.hotControl == control && _scrubId == id)
                {
                    var factor = ev.shift ? 0.1f : ev.control ? 10f : 1f;
                    // The offset is measured from the press position and start value, not from the
                    // last frame, so rounding does not build up over a long drag.
                    var raw = _scrubStart + (ev.mousePosition.x - _scrubX) * _scrubStep * factor;
                    // The result is rounded to two decimals, so 56.347 becomes 56.35.
                    result = Mathf.Round(raw * 100f) / 100f;
                    ev.Use();
                    return !Mathf.Approximately(result, value);
                }
                break;
            case EventType.MouseUp:
                if (GUIUtility.hotControl == control)
                {
                    GUIUtility.hotControl = 0;
                    _scrubId = null;
                    ev.Use();
                }
                break;
        }
        return false;
    }

    private void DrawScrubLabel(Rect r, string label, string id)
    {
        if (!IsRepaint)
        {
            return;
        }
        // The label is highlighted while its own drag is active or when the pointer is over it.
        var hot = _scrubId == id || Hover(r);
        _status.normal.textColor = hot ? Pal.Text : Pal.Muted;
        Lbl(r, label, _status);
        // _status is a shared style, so its colour is set back to muted for later labels.
        _status.normal.textColor = Pal.Muted;
        if (hot)
        {
            var oldColor = GUI.color;
            GUI.color = Pal.Accent;
            // The 1-unit underline sits 5 units above the bottom and is never wider than the
            // strip, even for text that gets clipped.
            var underline = Mathf.Min(SizeOf(_status, label).x, r.width);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 5f, underline, 1f), Texture2D.whiteTexture);
            GUI.color = oldColor;
        }
    }

    private void Vector3Row(string label, float[] values, string id, Action<float[]> apply)
    {
        var r = Line(26f);
        // An empty label gives the three boxes the full row width.
        var lw = string.IsNullOrEmpty(label) ? 0f : LabelW;
        if (lw > 0f)
        {
            Lbl(new Rect(r.x, r.y, lw - 6f, r.height), label, _status);
        }
        var fw = r.width - lw;
        const float gapW = 4f;
        // Three equal boxes with two 4-unit gaps. For example, 240 units of field width gives (240
        // − 8) / 3 ≈ 77.3 each.
        var each = (fw - gapW * 2f) / 3f;
        var x = 0f;
        var y = 0f;
        var z = 0f;
        var moved = false;
        var ids = AxisIds(id);
        for (var i = 0; i < 3; i++)
        {
            // A null or short array reads missing axes as 0.
            var value = values != null && values.Length > i ? values[i] : 0f;
            var r3 = new Rect(r.x + lw + i * (each + gapW), r.y, each, r.height);
            // The leading OlIndent part of each box is the drag handle that carries the axis
            // letter. The typed box fills the rest.
            var r4 = new Rect(r3.x, r3.y, OlIndent, r3.height);
            var axisId = ids[i];
            var result = value;
            float drag;
            if (Scrub(r4, value, axisId, out drag))
            {
                result = drag;
                moved = true;
            }
            var typed = NumberBox(new Rect(r3.x + OlIndent, r3.y, r3.width - OlIndent, r3.height), value, axisId,
                out var axisEdit, null, _fieldCenter);
            if (axisEdit)
            {
                result = typed;
                moved = true;
            }
            switch (i)
            {
                case 0:
                    x = result;
                    break;
                case 1:
                    y = result;
                    break;
                default:
                    z = result;
                    break;
            }
            if (!IsRepaint)
            {
                continue;
            }
            // Achsen-Kennbuchstabe als Beschriftung im Feld
            var col = i == 1 ? Pal.AxisY : (i == 0 ? Pal.AxisX : Pal.AxisZ);
            // The axis colour is lightened while that axis is being dragged or its handle is
            // hovered.
            if (_scrubId == axisId || Hover(r4))
            {
                col = Color.Lerp(col, Color.white, 0.4f);
            }
            _heading.normal.textColor = col;
            var oldAlign = _heading.alignment;
            _heading.alignment = TextAnchor.MiddleLeft;
            Lbl(new Rect(r4.x + 1f, r4.y, r4.width, r4.height), AxisLetters[i], _heading);
            _heading.alignment = oldAlign;
            // _heading's text colour is set to a fixed tone so the axis colour does not carry over
            // into later uses of the shared style.
            _heading.normal.textColor = new Color(0.910f, 0.770f, 0.540f);
        }
        if (moved)
        {
            // When any axis changed, apply receives all three values together, the unchanged ones
            // included.
            apply(new[] { x, y, z });
        }
    }

    /// <summary>
    /// Per-axis ids are the base id with "0", "1" or "2" appended, for example "pos" → "pos0",
    /// "pos1", "pos2". They are cached so no new strings are built each frame. The cache is emptied
    /// once it holds more than 2048 ids.
    /// </summary>
    private string[] AxisIds(string id)
    {
        id = id ?? "";
        if (_axisIds.TryGetValue(id, out var ids))
        {
            return ids;
        }
        if (_axisIds.Count > 2048)
        {
            _axisIds.Clear();
        }
        ids = new[] { id + "0", id + "1", id + "2" };
        _axisIds[id] = ids;
        return ids;
    }

    /// <summary>
    /// A unit is turned into a suffix with a leading space, " m" for "m". Blank units map to null.
    /// Results are cached under the untrimmed unit.
    /// </summary>
    private string? UnitSuffix(string? unit)
    {
        if (unit == null)
        {
            return null;
        }
        if (_unitSuffixes.TryGetValue(unit, out var suffix))
        {
            return suffix;
        }
        var trimmed = unit.Trim();
        suffix = trimmed.Length > 0 ? " " + trimmed : null;
        _unitSuffixes[unit] = suffix;
        return suffix;
    }

    /// <summary>
    /// Two sliders with the same prefix and label in one scope get counts 0 and 1. Their ids stay
    /// distinct as long as the order of calls within the scope does not change.
    /// </summary>
    private string SliderId(string prefix, string label)
    {
        var key = (prefix, label ?? "");
        _slSeen.TryGetValue(key, out var seen);
        _slSeen[key] = seen + 1;
        return SliderIdText(prefix, label, seen);
    }

    private float Slider(string label, float value, float min, float max, string? unit = null)
    {
        var id = SliderId("sl:", label);
        var r = Line(26f);
        var lw = LabelW;
        const float boxW = 64f;
        Lbl(new Rect(r.x, r.y, lw - 6f, r.height), label, _status);
        // The slider uses the space left after the label and a 64-unit number box with an 8-unit
        // gap.
        var slid = GUI.HorizontalSlider(new Rect(r.x + lw, r.y + 1f, r.width - lw - boxW - 8f, r.height), value, min, max);
        var typed = NumberBox(new Rect(r.xMax - boxW, r.y, boxW, r.height), value, id, out var edited,
            UnitSuffix(unit), _fieldCenter);
        if (edited)
        {
            // Typed values are clamped to the slider range. An untouched slider returns its own
            // value, which equals the input when it was not moved.
            return Mathf.Clamp(typed, min, max);
        }
        return slid;
    }

    // Logarithmischer Regler; getippt darf der Wert bis typedMax gehen
    private float LogSlider(string label, float value, float min, float max, float typedMax, string? unit)
    {
        var id = SliderId("lg:", label);
        var r = Line(26f);
        var lw = LabelW;
        const float boxW = 64f;
        Lbl(new Rect(r.x, r.y, lw - 6f, r.height), label, _status);
        // The slider works on normalised log position. With min 1 and max 100, a value of 10 sits
        // at t = ln 10 / ln 100 = 0.5. Min has to be above zero for the logarithm.
        var lo = Mathf.Log(min);
        var hi = Mathf.Log(max);
        var t = (Mathf.Log(Mathf.Clamp(value, min, max)) - lo) / (hi - lo);
        var slid = GUI.HorizontalSlider(new Rect(r.x + lw, r.y + 1f, r.width - lw - boxW - 8f, r.height), t, 0f, 1f);
        var typed = NumberBox(new Rect(r.xMax - boxW, r.y, boxW, r.height), value, id, out var edited,
            UnitSuffix(unit), _fieldCenter);
        if (edited)
        {
            // Only typed input may go past max, up to typedMax. Values outside the range are
            // clamped into min..max for the slider position only.
            return Mathf.Clamp(typed, min, typedMax);
        }
        // The value is mapped back only when the handle actually moved, so an untouched slider
        // does not return an exp(log) round trip of the value. Moving the handle to 0.75 with
        // range 1 to 100 gives 100^0.75 ≈ 31.6.
        if (!Mathf.Approximately(slid, t))
        {
            return Mathf.Exp(lo + slid * (hi - lo));
        }
        return value;
    }

    // Regler fuer optionale Werte: ungesetzt zeigt er den Rueckfallwert, gesetzt gibt es ein Zuruecksetzen-Kreuz
    private float? OptionalSlider(string label, float? value, float fallback, float min, float max, string unit = "")
    {
        var id = SliderId("os:", label);
        var r = Line(26f);
        var lw = LabelW;
        const float boxW = 58f;
        // The 24-unit reset cross takes room only while a value is set.
        var resetW = value.HasValue ? 24f : 0f;
        Lbl(new Rect(r.x, r.y, lw - 6f, r.height), value.HasValue ? label : Cat(label, OptUnsetSuffix), _status);
        var shown = value ?? fallback;
        var slid = GUI.HorizontalSlider(new Rect(r.x + lw, r.y + 1f, r.width - lw - boxW - resetW - 10f, r.height),
            shown, min, max);
        var box = new Rect(r.xMax - boxW - resetW - (resetW > 0f ? 4f : 0f), r.y, boxW, r.height);
        // A non-empty unit that trims to nothing still gets a single-space suffix.
        var suffix = !string.IsNullOrEmpty(unit) ? UnitSuffix(unit) ?? " " : null;
        var typed = NumberBox(box, shown, id, out var edited, suffix, _fieldCenter);
        if (resetW > 0f)
        {
            var reset = new Rect(r.xMax - resetW, r.y + 2f, resetW, r.height - 4f);
            if (ButtonAt(reset, "", _ghost, IconId.Close, Loc.Tr("Zurücksetzen", "Reset"), TextAnchor.MiddleCenter))
            {
                // Returning null clears the value, which makes the slider show the fallback again.
                return null;
            }
        }
        if (edited)
        {
            return Mathf.Clamp(typed, min, max);
        }
        if (!Mathf.Approximately(slid, shown))
        {
            // A moved slider yields a value rounded to two decimals, so 3.14159 becomes 3.14. This
            // also turns an unset value into a set one.
            return Mathf.Round(slid * 100f) / 100f;
        }
        return value;
    }

    // Segment-Wahl als Chip-Leiste; passt sie nicht neben die Beschriftung, rutscht diese darueber
    private void SegmentRow(int current, Action<int> apply)
    {
        var items = SegmentItems();
        var label = Loc.Tr("Segment", "Segment");
        var tip = Loc.Tr("Zu welchem Segment das gehört. Im Spiel ist es nur sichtbar, solange diese Etappe läuft (wie Vanilla), im Editor beim Fokus auf das Segment. „überall“ = immer sichtbar.",
            "Which segment this belongs to. In game it is only visible while this stage runs (like vanilla), in the editor when that segment is in focus. “everywhere” = always visible.");
        // count is the number of numbered segments; the first item is always "everywhere" (-1).
        var count = items.Count - 1;
        var firstW = Mathf.Max(64f, SizeOf(_chip, items[0].Item1).x + 6f);
        // Each numbered chip has to be at least as wide as the text of the highest number plus 2,
        // for example "12" when there are 12 segments.
        var minEach = count > 0 ? SizeOf(_chip, GuiText.Int(count)).x + 2f : 0f;
        var lw = LabelW;
        // When the chips do not fit beside the label, the label moves to its own 18-unit line. If
        // they still do not fit at the full width _w, the chip list from SegmentChips is used
        // instead of the single row.
        if (count > 0 && SegEachAt(_w - lw, count, firstW) < minEach)
        {
            var head = Line(18f);
            Lbl(head, label, _status);
            Tip(head, tip);
            if (SegEachAt(_w, count, firstW) < minEach)
            {
                SegmentChips(items, current, apply);
                return;
            }
            lw = 0f;
        }
        var r = Line(24f);
        if (lw > 0f)
        {
            Lbl(new Rect(r.x, r.y, lw - 6f, r.height), label, _status);
            Tip(new Rect(r.x, r.y, lw, r.height), tip);
        }
        // The numbered chips share what is left after the fixed-width "everywhere" chip. SegEachAt
        // subtracts the gaps.
        var each = SegEachAt(r.width - lw, count, firstW);
        var x = r.x + lw;
        for (var i = 0; i < items.Count; i++)
        {
            var w = i == 0 ? firstW : each;
            var cell = new Rect(x, r.y, w, 24f);
            var item = items[i];
            // Hover tips are shown only for the numbered chips and only while repainting.
            if (i > 0 && IsRepaint && Hover(cell))
            {
                Tip(cell, SegmentFocus.Label(item.Item2));
            }
            // A click on the chip that is already active has no effect.
            if (UiButton(cell, item.Item1, item.Item2 == current ? _chipActive : _chip) && item.Item2 != current)
            {
                apply(item.Item2);
                // A changed segment marks the segment pieces dirty so they are rebuilt.
                SegmentFocus.PiecesDirty = true;
            }
            x += w + 4f;
        }
        Spacer(2f);
    }

    private float SegEachAt(float avail, int n, float firstW)
    {
        if (n <= 0)
        {
            return 0f;
        }
        // The space left after the first chip, one 4-unit gap after it and 4 units between
        // numbered chips, shared equally. For avail 300, firstW 64 and n = 5: (300 − 64 − 4 − 16)
        // / 5 = 43.2.
        return (avail - firstW - 4f - 4f * (n - 1)) / n;
    }

    private List<(string, int)> SegmentItems()
    {
        // The cached list is rebuilt only when the segment count or the language version changes.
        if (_segItems != null && _segItemsCount == SegmentFocus.Count && _segItemsLoc == Loc.Version)
        {
            return _segItems;
        }
        _segItemsCount = SegmentFocus.Count;
        _segItemsLoc = Loc.Version;
        _segItems = new List<(string, int)> { (Loc.Tr("überall", "everywhere"), -1) };
        for (var i = 0; i < SegmentFocus.Count; i++)
        {
            // Chip labels are one-based while the stored values are zero-based, so segment 0 shows
            // as "1".
            _segItems.Add((GuiText.Int(i + 1), i));
        }
        return _segItems;
    }

    private void SegmentChips(List<(string, int)> items, int current, Action<int> apply)
    {
        Chips(items,
            x => x.Item1,
            x => x.Item2 == current,
            x =>
            {
                if (x.Item2 != current)
                {
                    apply(x.Item2);
                    SegmentFocus.PiecesDirty = true;
                }
            },
            x => x.Item2 < 0 ? null : SegmentFocus.Label(x.Item2));
    }

    // Zusammenspiel Aufgebaut und Mitnehmen: stehen andere Eintraege auf diesem (gleiches Gebiet,
    // gleiche oder hoehere Ebene, im selben Bereich), bietet der Hinweis an, sie mit in den Uebergang zu nehmen.
    private void TransitionRow(int segment, List<int>? alsoIn, Action<List<int>?> apply)
    {
        var map = EditorSession.Map;
        if (segment < 0 || map == null)
        {
            return;
        }
        // The transition target is the first segment after this one in play order whose base slot
        // differs. Later segments that share the current base slot are skipped.
        var baseSlot = SegmentPlacer.BaseSlotOf(segment);
        var order = SegmentChain.PlayOrder(map, false);
        var at = order.IndexOf(segment);
        if (at < 0)
        {
            return;
        }
        var next = -1;
        for (var k = at + 1; k < order.Count; k++)
        {
            if (SegmentPlacer.BaseSlotOf(order[k]) != baseSlot)
            {
                next = order[k];
                break;
            }
        }
        if (next < 0)
        {
            return;
        }
        // The toggle is on when the next segment is already in alsoIn.
        var was = alsoIn != null && alsoIn.Contains(next);
        var num = SegmentFocus.NumberOf(next);
        var now = Toggle(Loc.Tr("Auch in Segment " + num + " sichtbar (Übergang)", "Also visible in segment " + num + " (transition)"), was,
            Loc.Tr("Im Spiel ist ein Eintrag nur sichtbar, solange seine Etappe läuft – wie in Vanilla. Für den Hügel mit dem Etappen-Feuer einschalten: Er bleibt nach dem Anzünden stehen und verschwindet erst mit der nächsten Etappe.",
                "In game an entry is only visible while its stage is running – like vanilla. Turn this on for the hill with the stage fire: it stays after lighting the fire and disappears with the next stage."));
        Sel? single = null;
        if (EditorSession.Selection.Count == 1)
        {
            single = EditorSession.Selection[0];
        }
        // The take-along offer shows only while the toggle is on and the stored offer belongs to
        // this exact single selection and this next segment.
        if (was && _mitnehmen.HasValue && single.HasValue)
        {
            var pending = _mitnehmen.Value;
            if (pending.Item1.Equals(single.Value) && pending.Item2 == next)
            {
                var deps = pending.Item3;
                Callout(Loc.Tr(string.Format("{0} Einträge stehen auf diesem hier (gleiches Gebiet, gleiche oder höhere Ebene, im selben Bereich) – auch in den Übergang nehmen?", deps.Count),
                    string.Format("{0} entries stand on this one (same area group, same or higher layer, same area) – put them into the transition too?", deps.Count)), CalloutKind.Info);
                if (Button(Loc.Tr(string.Format("Ja, {0} mitnehmen", deps.Count), string.Format("Yes, take {0} along", deps.Count)),
                        Btn.Normal, IconId.Check, null, 28f))
                {
                    // The write and the clearing of the offer are both deferred through Later
                    // rather than done while the form is being drawn.
                    MitnehmenLater(map, deps, next, num);
                }
                if (Button(Loc.Tr("Nein, nur diesen", "No, only this one"), Btn.Normal, IconId.Close, null, 28f))
                {
                    Later(() => _mitnehmen = null);
                }
            }
        }
        if (now == was)
        {
            return;
        }
        // The list is copied so the caller's alsoIn is not changed directly. An empty result is
        // passed to apply as null.
        var list = alsoIn != null ? new List<int>(alsoIn) : new List<int>();
        if (now)
        {
            list.Add(next);
        }
        else
        {
            RemoveSlot(list, next);
        }
        apply(list.Count > 0 ? list : null);
        SegmentFocus.PiecesDirty = true;
        if (now && single.HasValue)
        {
            // Switching the toggle on with a single selection looks for entries standing on it. If
            // there are any, they are stored as the pending offer shown on later passes. In every
            // other case the offer is cleared.
            var standing = OlAufgebaut(map, single.Value, segment, next);
            if (standing.Count > 0)
            {
                _mitnehmen = (single.Value, next, standing);
                return;
            }
            _mitnehmen = null;
            return;
        }
        _mitnehmen = null;
    }

    /// <summary>
    /// Runs deferred: adds next to each dependent's also-in list, clears the offer, marks the
    /// pieces dirty, calls Change and reports how many entries were newly added.
    /// </summary>
    private void MitnehmenLater(PeakMap map, List<Sel> deps, int next, string num)
    {
        Later(() =>
        {
            var count = OlUebergangSetzen(map, deps, next);
            _mitnehmen = null;
            SegmentFocus.PiecesDirty = true;
            Change(false, false, false);
            EditorSession.Say(Loc.Tr(string.Format("{0} Einträge stehen jetzt auch in Segment {1}.", count, num),
                string.Format("{0} entries now also stand in segment {1}.", count, num)), 4f, true);
        });
    }

    private static void RemoveSlot(List<int> list, int slot)
    {
        // RemoveAll also removes duplicate copies of the slot.
        list.RemoveAll(x => x == slot);
    }

    // Eintraege, die auf dem Besitzer stehen und noch nicht im naechsten Segment sichtbar sind
    private static List<Sel> OlAufgebaut(PeakMap map, Sel owner, int segment, int next)
    {
        // Finds entries in the same group as the owner, on the same or a higher layer, in the same
        // segment and not yet in next, whose position falls inside the owner's footprint in X and
        // Z. OlOrt supplies the owner's group and layer; if it fails, nothing is returned.
        var found = new List<Sel>();
        if (!OlOrt(map, owner, out var gebiet, out var ebene))
        {
            return found;
        }
        Bounds? area = null;
        switch (owner.Kind)
        {
            case ForgeTag.Kind.Terrain:
            {
                var terrain = map.Terrain[owner.Index];
                // Half extents of the terrain grid. A 11 × 11 grid with cell size 2 gives hx = hz
                // = 10. The four rotated corners are then enclosed in an axis-aligned box.
                var hx = (terrain.Size[0] - 1) * terrain.CellSize * 0.5f;
                var hz = (terrain.Size[1] - 1) * terrain.CellSize * 0.5f;
                var rot = Quaternion.Euler(TerrainBuilder.Vec(terrain.Rot));
                var origin = TerrainBuilder.Vec(terrain.Origin);
                var bounds = new Bounds(origin, Vector3.zero);
                foreach (var corner in new[]
                         {
                             new Vector3(-hx, 0f, -hz), new Vector3(hx, 0f, -hz),
                             new Vector3(hx, 0f, hz), new Vector3(-hx, 0f, hz)
                         })
                {
                    bounds.Encapsulate(origin + rot * corner);
                }
                area = bounds;
                break;
            }
            case ForgeTag.Kind.Scatter:
            {
                var scatter = map.Scatters[owner.Index];
                area = new Bounds(TerrainBuilder.Vec(scatter.Center), new Vector3(scatter.Size[0], 0f, scatter.Size[1]));
                break;
            }
            case ForgeTag.Kind.Hazard:
            {
                var hazard = map.Hazards[owner.Index];
                area = new Bounds(TerrainBuilder.Vec(hazard.Pos), TerrainBuilder.Vec(hazard.Size));
                break;
            }
            case ForgeTag.Kind.Prop:
                // Props have no stored size, so a fixed 8 × 8 footprint around their position is
                // used.
                area = new Bounds(TerrainBuilder.Vec(map.Props[owner.Index].Pos), new Vector3(8f, 0f, 8f));
                break;
            case ForgeTag.Kind.Rock:
                if (map.Rocks != null && owner.Index < map.Rocks.Count)
                {
                    // Rocks prefer their mesh bounds and fall back to position and size. A rock
                    // index outside the list leaves the area empty, so the result is empty.
                    area = EditorSession.RockMeshBounds(owner.Index)
                           ?? new Bounds(TerrainBuilder.Vec(map.Rocks[owner.Index].Pos), TerrainBuilder.Vec(map.Rocks[owner.Index].Size));
                }
                break;
        }
        if (!area.HasValue)
        {
            return found;
        }
        var box = area.Value;
        // Expand adds to the size, so the box grows by 2 units on each side in X and Z. Y is left
        // unchanged because Inside ignores height.
        box.Expand(new Vector3(4f, 0f, 4f));

        for (var i = 0; i < map.Terrain.Count; i++)
        {
            // The owner itself is skipped in its own kind's loop.
            if (owner.Kind == ForgeTag.Kind.Terrain && owner.Index == i)
            {
                continue;
            }
            var terrain = map.Terrain[i];
            if (Same(terrain.Group, terrain.Ebene, terrain.Segment, terrain.AlsoIn) && Inside(terrain.Origin))
            {
                found.Add(new Sel(ForgeTag.Kind.Terrain, i));
            }
        }
        for (var i = 0; i < map.Props.Count; i++)
        {
            if (owner.Kind == ForgeTag.Kind.Prop && owner.Index == i)
            {
                continue;
            }
            var prop = map.Props[i];
            if (Same(prop.Group, prop.Ebene, prop.Segment, prop.AlsoIn) && Inside(prop.Pos))
            {
                found.Add(new Sel(ForgeTag.Kind.Prop, i));
            }
        }
        for (var i = 0; i < map.Scatters.Count; i++)
        {
            if (owner.Kind == ForgeTag.Kind.Scatter && owner.Index == i)
            {
                continue;
            }
            var scatter = map.Scatters[i];
            if (Same(scatter.Group, scatter.Layer, scatter.Segment, scatter.AlsoIn) && Inside(scatter.Center))
            {
                found.Add(new Sel(ForgeTag.Kind.Scatter, i));
            }
        }
        for (var i = 0; i < map.Hazards.Count; i++)
        {
            if (owner.Kind == ForgeTag.Kind.Hazard && owner.Index == i)
            {
                continue;
            }
            var hazard = map.Hazards[i];
            // Hazards of type "wall" are never taken along.
            if (hazard.Type != "wall" && Same(hazard.Group, hazard.Ebene, hazard.Segment, hazard.AlsoIn) && Inside(hazard.Pos))
            {
                found.Add(new Sel(ForgeTag.Kind.Hazard, i));
            }
        }
        for (var i = 0; i < (map.Rocks?.Count ?? 0); i++)
        {
            if (owner.Kind == ForgeTag.Kind.Rock && owner.Index == i)
            {
                continue;
            }
            var rock = map.Rocks![i];
            if (rock != null && Same(rock.Group, rock.Ebene, rock.Segment, rock.AlsoIn))
            {
                var bounds = EditorSession.RockMeshBounds(i);
                // A rock is tested at the centre of its mesh bounds when those exist, otherwise at
                // its stored position.
                var center = bounds.HasValue ? bounds.Value.center : TerrainBuilder.Vec(rock.Pos);
                if (Inside(new[] { center.x, center.y, center.z }))
                {
                    found.Add(new Sel(ForgeTag.Kind.Rock, i));
                }
            }
        }
        return found;

        bool Inside(float[]? p)
        {
            // Only X and Z are tested, against the expanded box. Positions with fewer than three
            // components never count.
            return p != null && p.Length >= 3
                   && p[0] >= box.min.x && p[0] <= box.max.x
                   && p[2] >= box.min.z && p[2] <= box.max.z;
        }

        bool Same(string? group, int layer, int seg, List<int>? also)
        {
            // Group names are compared ordinally, with null treated as empty. Any layer at or
            // above the owner's counts.
            return string.Equals(group ?? "", gebiet, StringComparison.Ordinal)
                   && layer >= ebene
                   && seg == segment
                   && (also == null || !also.Contains(next));
        }
    }

    /// <summary>
    /// Adds next to each selected entry's also-in list. Indices past the end of their list are
    /// skipped. Rocks go through EditorSession.SetRockSegment, which keeps their segment and passes
    /// the new list.
    /// </summary>
    private static int OlUebergangSetzen(PeakMap map, List<Sel> sels, int next)
    {
        var count = 0;
        foreach (var sel in sels)
        {
            switch (sel.Kind)
            {
                case ForgeTag.Kind.Terrain:
                    if (sel.Index < map.Terrain.Count)
                    {
                        map.Terrain[sel.Index].AlsoIn = WithNext(map.Terrain[sel.Index].AlsoIn);
                    }
                    break;
                case ForgeTag.Kind.Prop:
                    if (sel.Index < map.Props.Count)
                    {
                        map.Props[sel.Index].AlsoIn = WithNext(map.Props[sel.Index].AlsoIn);
                    }
                    break;
                case ForgeTag.Kind.Scatter:
                    if (sel.Index < map.Scatters.Count)
                    {
                        map.Scatters[sel.Index].AlsoIn = WithNext(map.Scatters[sel.Index].AlsoIn);
                    }
                    break;
                case ForgeTag.Kind.Hazard:
                    if (sel.Index < map.Hazards.Count)
                    {
                        map.Hazards[sel.Index].AlsoIn = WithNext(map.Hazards[sel.Index].AlsoIn);
                    }
                    break;
                case ForgeTag.Kind.Rock:
                    if (map.Rocks != null && sel.Index < map.Rocks.Count)
                    {
                        var rock = map.Rocks[sel.Index];
                        EditorSession.SetRockSegment(rock, rock.Segment, WithNext(rock.AlsoIn), true);
                    }
                    break;
            }
        }
        return count;

        List<int> WithNext(List<int>? also)
        {
            var list = also != null ? new List<int>(also) : new List<int>();
            if (!list.Contains(next))
            {
                list.Add(next);
                // Only entries that did not already contain next are counted, so the returned
                // count is the number of lists that actually changed.
                count++;
            }
            return list;
        }
    }

    // Bereiche im Inspector falten: der Zustand gilt pro Abschnitt, _forceSections klappt alle zugleich
    private bool IsOpen(string id, bool fallback)
    {
        // While _forceSections is set, every section reports that state regardless of its stored
        // entry. Otherwise the stored per-id state is used, or the fallback for ids with no entry
        // yet.
        if (_forceSections.HasValue)
        {
            return _forceSections.Value;
        }
        return _open.TryGetValue(id, out var open) ? open : fallback;
    }
}
