using System;
using System.Collections.Generic;
using LorviNex.Build;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    void Anfliegen()
    {
        if (EditorSession.SelectedBounds() is { } box) Camera.Frame(box);
        else if (EditorSession.SelectedPosition() is { } p) Camera.LookAt(p);
    }

    // ---- Zeichnen ---------------------------------------------------------------------------------

    void DrawBottom()
    {
        var r = new Rect(_bottomRect.x + 12, _bottomRect.y, _bottomRect.width - 24, _bottomRect.height);
        var t = Tools;
        // Text nur neu bauen, wenn sich etwas ändert – je Frame neue Strings kosten Speicher.
        // Lage, Tempo, Offenheit, Andocken und das Objekt unter dem Zeiger gehen in den Vergleich.
        var ground = t.HoverPoint;
        var open = 0f;
        // Openness is sampled 2 m above the hovered point; open stays 0 when there is no hover
        // point or the call returns false.
        var hasOpen = ground.HasValue && LightVolumeExtender.Openness(ground.Value + Vector3.up * 2f, out open);
        // das Objekt unter dem Zeiger – nicht, solange gezogen wird
        var ht = t.HoverTag;
        // While dragging, the hovered object is not described, so the drag does not change the
        // status text.
        var stickTag = ht != null && !t.Dragging;
        var bs = new BottomState
        {
            Loc = Loc.Version, Speed = Camera.speed, HasHover = ground.HasValue, Hover = ground ?? default, OnGround = t.HoverOnGround,
            HasOpen = hasOpen, Open = open, Dock = t.DockedTo, HasTag = stickTag, TagKind = stickTag ? (int)ht.kind : 0, TagIndex = stickTag ? ht.index : 0
        };
        // Rebuilds the text when state changes, or every half second while an object is hovered,
        // because the description can change without any of the compared fields moving.
        if (_botText is null || !bs.Same(in _botState) || (stickTag && Time.unscaledTime - _botAt > 0.5f))
        {
            var parts = new List<string> { Loc.Tr($"Tempo {Camera.speed:0} m/s", $"Speed {Camera.speed:0} m/s") };
            if (ground.HasValue)
            {
                var zeile = hasOpen ? Loc.Tr("   Offenheit " + UiNum(open, "0.00"), "   Openness " + UiNum(open, "0.00")) : "";
                parts.Insert(0, $"X {ground.Value.x:0}  Y {ground.Value.y:0}  Z {ground.Value.z:0}{(t.HoverOnGround ? "" : Loc.Tr("  (Luft)", "  (air)"))}{zeile}");
            }
            if (t.DockedTo is { } dock) parts.Insert(0, Acc(Loc.Tr("dockt an " + dock, "docks to " + dock)));
            if (stickTag) parts.Insert(0, Acc(EditorSession.Describe(new Sel(ht.kind, ht.index))));
            _botText = string.Join(Mut("   ·   "), parts);
            _botState = bs;
            _botAt = Time.unscaledTime;
        }
        var txt = _botText;
        // der Statustext steht rechtsbündig und nimmt höchstens 60 % der Breite:
        var leftW = Mathf.Min(SizeOf(_status!, txt).x + 4f, r.width * 0.6f);
        var anchor = _status!.alignment;
        // The shared status style's alignment is switched temporarily and restored right after,
        // because other labels use the same style.
        _status.alignment = TextAnchor.MiddleRight;
        Lbl(new Rect(r.xMax - leftW, r.y, leftW, r.height), txt, _status);
        _status.alignment = anchor;
        // --- Quelle des Himmels: die Zeile sagt, woher die Farben kommen, ein Klick darauf wählt
        // die Quelle aus. ---
        var skyW = 0f;
        var skySrcL = LorviNex.Build.ForgeSky.Source ?? "";
        // The sky hint appears only for sources prefixed "zone:" or "stage:".
        if (skySrcL.StartsWith("zone:", StringComparison.Ordinal) || skySrcL.StartsWith("stage:", StringComparison.Ordinal))
        {
            var inZone = skySrcL.StartsWith("zone:", StringComparison.Ordinal);
            var hint = SkyHintText(skySrcL, inZone);
            skyW = SizeOf(_status!, hint).x + 26f;
            var hr = new Rect(r.xMax - leftW - skyW - 10f, r.y + 3f, skyW, r.height - 6f);
            if (GUI.Button(hr, GUIContent.none, _ghost!))
            {
                // A zone source selects its hazard only when SourceHazard is a valid index, zero
                // or above.
                if (inZone && LorviNex.Build.ForgeSky.SourceHazard >= 0)
                    EditorSession.Select(ForgeTag.Kind.Hazard, LorviNex.Build.ForgeSky.SourceHazard);
                else if (!inZone) { _leftTab = 3; _skyScope = LorviNex.Build.SegmentPlacer.SlotOfName(skySrcL.Substring(6)); }
            }
            if (IsRepaint)
            {
                Icon(new Rect(hr.x + 4, hr.y + (hr.height - 14) / 2, 14, 14), IconId.Sun, Pal.Accent);
                Lbl(new Rect(hr.x + 22, r.y, skyW - 22, r.height), _skyTextAcc!, _status!);
            }
            Tip(hr, Loc.Tr("Klick: Quelle des Himmels auswählen", "Click: select the sky's source"));
            skyW += 12f;
        }
        var baseline = t.StatusHint();
        Icon(new Rect(r.x, r.y + 7, 14, 14), IconId.Info, Pal.Faint);
        var rate = new Rect(r.x + 20, r.y, r.width - leftW - skyW - 32, r.height);
        Lbl(rate, baseline, _status!);
        // passt die Hilfezeile nicht hinein, zeigt der Tooltip sie ganz:
        if (SizeOf(_status!, baseline).x > rate.width) Tip(rate, baseline);
    }

    void DrawToast()
    {
        var left = EditorSession.StatusUntil - Time.unscaledTime;
        if (left <= 0 || string.IsNullOrEmpty(EditorSession.Status) || !IsRepaint) return;
        // Fades out over the last 0.4 seconds; with 0.2 seconds left alpha is 0.5, and anything
        // above 0.4 stays fully opaque.
        var alpha = Mathf.Clamp01(left / 0.4f);
        // Breite je Meldung, höchstens 620 und nie breiter als die Ansicht
        const float cap = 620f;
        // Leaves 20 px of margin on each side of the view when it is narrower than 660 px.
        var max = Mathf.Min(cap, _viewRect.width - 40f);
        var content = C(EditorSession.Status);
        var w = Mathf.Min(max, SizeOf(_toast!, EditorSession.Status).x + 4f);
        var h = HeightOf(_toast!, EditorSession.Status, w);
        // unter der Vegetations- bzw. Form-Leiste, sonst oben in der Ansicht
        var topY = _vegShown ? _vegRect.yMax + 8f : _shapeBarShown ? _shapeRect.yMax + 8f : _viewRect.y + 14f;
        var r = new Rect(_viewRect.center.x - w / 2f, topY, w, h);
        var bg = GUI.color;
        GUI.color = new Color(0, 0, 0, 0.30f * alpha);
        _toast!.Draw(new Rect(r.x + 2, r.y + 3, r.width, r.height), GUIContent.none, false, false, false, false);
        GUI.color = new Color(1, 1, 1, alpha);
        _toast.Draw(r, content, false, false, false, false);
        // Akzentleiste links
        GUI.color = new Color(Pal.Accent.r, Pal.Accent.g, Pal.Accent.b, alpha);
        GUI.DrawTexture(new Rect(r.x + 5, r.y + 6, 3, r.height - 12), Texture2D.whiteTexture);
        GUI.color = bg;
    }

    /// <summary>
    /// Die eigene Tooltip-Meldung – am Ende des Aufbaus gezeichnet, damit sie über der
    /// Arbeitsfläche liegt. Sie erscheint erst nach kurzer Verzögerung.
    /// </summary>
    void DrawTooltip()
    {
        if (!IsRepaint) return;
        // A changed tooltip text restarts the 0.45 second delay, so moving between controls does
        // not show tips instantly.
        if (_tipNow != _tipShown) { _tipShown = _tipNow; _tipSince = Time.unscaledTime; }
        if (string.IsNullOrEmpty(_tipShown) || _dragActive || Time.unscaledTime - _tipSince < 0.45f) return;
        var content = C(_tipShown);
        const float maxW = 340f;
        var w = Mathf.Min(maxW, SizeOf(_tooltip!, _tipShown).x + 2f);
        var h = HeightOf(_tooltip!, _tipShown, w);
        var mouse = MouseVirtual();
        var x = mouse.x + 16f;
        var y = mouse.y + 20f;
        // Flips to the left of or above the pointer when the tip would cross the screen edge minus
        // 6 px; the Max below keeps it from leaving the top or left edge.
        if (x + w > _vw - 6f) x = mouse.x - w - 8f;
        if (y + h > _vh - 6f) y = mouse.y - h - 10f;
        var r = new Rect(Mathf.Max(6f, x), Mathf.Max(6f, y), w, h);
        var bg = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.30f);
        _tooltip!.Draw(new Rect(r.x + 2, r.y + 3, r.width, r.height), GUIContent.none, false, false, false, false);
        GUI.color = bg;
        _tooltip.Draw(r, content, false, false, false, false);
    }

    void DrawHelpModal()
    {
        var full = new Rect(0, 0, _vw, _vh);
        if (IsRepaint)
        {
            var bg = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(full, Texture2D.whiteTexture);
            GUI.color = bg;
        }
        var w = Mathf.Min(980f, _vw - 60f);
        var h = Mathf.Min(720f, _vh - 80f);
        var r = new Rect((_vw - w) / 2f, (_vh - h) / 2f, w, h);
        var e = Event.current;
        // A press outside the card closes help and is consumed, so the click does not reach the
        // editor behind it.
        if (e.type == EventType.MouseDown && !r.Contains(e.mousePosition))
        {
            _showHelp = false;
            GUI.FocusControl(null); // den Fokus aus etwaigen Textfeldern lösen
            e.Use();
            return;
        }
        if (IsRepaint) _card!.Draw(r, GUIContent.none, false, false, false, false); // Rahmen
        DrawHelp(r);
    }

    /// <summary>Abfrage vor der Rückkehr ins Hauptmenü – bei ungespeicherten Änderungen mit Speichern oder Verwerfen.</summary>
    void DrawQuitDialog()
    {
        if (IsRepaint)
        {
            var dim = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(new Rect(0, 0, _vw, _vh), Texture2D.whiteTexture);
            GUI.color = dim;
        }

        var dirty = EditorSession.HasMap && EditorSession.Dirty;
        var title = Loc.Tr("Ins Hauptmenü?", "Back to the main menu?");
        var msg = !EditorSession.HasMap
            ? Loc.Tr("Keine Karte geladen. Editor und Runde werden beendet.", "No map loaded. The editor and the run will end.")
            : dirty
                ? Loc.Tr("Die Karte hat ungespeicherte Änderungen. Editor und Runde werden beendet.", "The map has unsaved changes. The editor and the run will end.")
                : Loc.Tr("Die Karte ist gespeichert. Editor und Runde werden beendet.", "The map is saved. The editor and the run will end.");

        var w = Mathf.Min(440f, _vw - 40f);
        const float pad = 18f;
        const float row = 32f, gap = 6f;
        var msgH = HeightOf(_label!, msg, w - pad * 2f);
        // The extra row is the discard button, shown only when an open map has unsaved changes.
        var rows = dirty ? 3 : 2;
        // Height sums padding, a 28 px title, 6 px gap, message, 16 px gap and the button rows;
        // e.g. with msgH 40 and three rows: 18+28+6+40+16+96+12+18 = 234.
        var rect = new Rect(Mathf.Round((_vw - w) / 2f), Mathf.Round((_vh - (pad + 28f + 6f + msgH + 16f + rows * row + (rows - 1) * gap + pad)) / 2f), w,
            pad + 28f + 6f + msgH + 16f + rows * row + (rows - 1) * gap + pad);

        var e = Event.current;
        if (e.type == EventType.MouseDown && !rect.Contains(e.mousePosition))
        {
            // der Klick, der die Abfrage geöffnet hat, soll sie nicht gleich wieder schließen
            if (Time.unscaledTime - _quitOpenedAt > 0.35f) _quitDialog = false;
            e.Use();
            return;
        }
        if (IsRepaint) _card!.Draw(rect, GUIContent.none, false, false, false, false);

        float x = rect.x + pad, y = rect.y + pad;
        var w2 = w - pad * 2f;
        Icon(new Rect(x, y + 5, 18, 18), IconId.Exit, Pal.Accent);
        Lbl(new Rect(x + 26, y, w2 - 26, 28), title, _inspectorName!);
        y += 34f;
        Lbl(new Rect(x, y, w2, msgH), msg, _label!);
        y += msgH + 16f;

        if (dirty)
        {
            // Closing and quitting are deferred through Later so the scene is not torn down while
            // this GUI pass is still drawing.
            if (ButtonAt(new Rect(x, y, w2, row), Loc.Tr("Speichern und beenden", "Save and quit"), _primary!, IconId.Save))
                Later(() => { _quitDialog = false; EditorMode.Instance?.QuitToMainMenu(save: true); });
            y += row + gap;
            if (ButtonAt(new Rect(x, y, w2, row), Loc.Tr("Ohne Speichern beenden", "Quit without saving"), _danger!, IconId.Trash,
                Loc.Tr("Verwirft alles seit dem letzten Speichern. Der verworfene Stand landet vorher als Sicherung in map.autosave.json.", "Discards everything since the last save. The discarded state is kept as a backup in map.autosave.json first.")))
                Later(() => { _quitDialog = false; EditorMode.Instance?.QuitToMainMenu(save: false); });
        }
        else
        {
            if (ButtonAt(new Rect(x, y, w2, row), Loc.Tr("Ins Hauptmenü", "Main menu"), _primary!, IconId.Exit))
                Later(() => { _quitDialog = false; EditorMode.Instance?.QuitToMainMenu(save: true); });
        }
        // Advances past the last action button in both branches, so Cancel always sits on the
        // final row.
        y += row + gap;
        if (ButtonAt(new Rect(x, y, w2, row), Loc.Tr("Abbrechen", "Cancel"), _button!))
            Later(() => { _quitDialog = false; });
    }

    // ---- Ziehen zum Absetzen ----------------------------------------------------------------------

    /// <summary>
    /// Ein Knopf, der sich auch ziehen lässt: unter der Schwelle von 6 Pixeln bleibt es ein Klick,
    /// darüber beginnt das Ziehen mit <paramref name="payload"/>.
    /// </summary>
    bool Pressable(Rect r, DragPayload payload)
    {
        var id = GUIUtility.GetControlID(FocusType.Passive, r);
        var e = Event.current;
        switch (e.GetTypeForControl(id))
        {
            case EventType.MouseDown when e.button == 0 && GUI.enabled && r.Contains(e.mousePosition):
                // Taking hotControl routes the following MouseDrag and MouseUp to this control
                // even after the pointer leaves the button; StartDrag hands it back once the 6
                // pixel threshold is passed so drop zones receive the release.
                GUIUtility.hotControl = id;   // hinter der Schwelle gibt StartDrag es wieder frei
                _dragControl = id;
                _drag = payload;
                _dragArmed = true;
                _dragActive = false;
                _dragFrom = MouseVirtual();
                e.Use();
                break;
            case EventType.MouseDrag:
                if (GUIUtility.hotControl == id && _dragArmed)
                {
                    if ((MouseVirtual() - _dragFrom).magnitude > 6f) StartDrag();
                    e.Use();
                }
                break;
            case EventType.MouseUp:
                // losgelassen OHNE Ziehen: der Knopf ist geklickt worden; MIT Ziehen erledigen DropZone bzw. FinishDrag das Absetzen
                if (GUIUtility.hotControl == id)
                {
                    GUIUtility.hotControl = 0;
                    // Counts as a click only when no drag started and the release lands inside the
                    // button, so pressing and sliding off cancels the click.
                    var clicked = _dragArmed && !_dragActive && r.Contains(e.mousePosition);
                    _dragArmed = false;
                    e.Use();
                    return clicked;
                }
                break;
        }
        return false;
    }

    /// <summary>Ab hier wird gezogen; das aktuelle Werkzeug wird gemerkt, um es danach wiederherzustellen.</summary>
    void StartDrag()
    {
        _dragArmed = false;
        _dragActive = true;
        _dragPlacing = false;
        if (GUIUtility.hotControl == _dragControl) GUIUtility.hotControl = 0;
        var t = Tools;
        _dragPrevTool = t.Current;
        _dragPrevPrefab = t.PlacingPrefab;
        _dragPrevHazard = t.PlacingHazard;
    }

    /// <summary>
    /// Kommt ein gezogenes Prefab oder eine Gefahr über die Ansicht, startet das Werkzeug die
    /// Vorschau zum Absetzen.
    /// </summary>
    void UpdateDragPlacing()
    {
        // Runs at most once per drag; _dragPlacing stays set until the drag is restored or
        // cancelled.
        if (!_dragActive || _dragPlacing) return; // schon in der Vorschau: das Werkzeug folgt der Maus von selbst
        if (_drag.Kind != DragKind.Prefab && _drag.Kind != DragKind.Hazard) return;
        var mouse = MouseVirtual();
        // The _cubeRect area inside the view is excluded, so dragging over it starts no preview.
        if (!_viewRect.Contains(mouse) || _cubeRect.Contains(mouse)) return; // unterm Werkzeugkasten gilt der Zugriff nicht
        _dragPlacing = true;
        if (_drag.Kind == DragKind.Prefab) Tools.BeginDropPlace(_drag.Name, null);
        else Tools.BeginDropPlace(null, _drag.Name);
    }

    /// <summary>Werkzeug und Vorbedingung zurück, wenn die Vorschau mangels Ziel nicht zustande kam – eine stehengebliebene Vorschau postiert sonst beim nächsten Klick ein Modul.</summary>
    void RestoreToolAfterDrag()
    {
        // Only acts once the preview has started; before that the tool was never changed.
        if (!_dragPlacing) return;
        _dragPlacing = false;
        var t = Tools;
        // Null remembered values become empty strings, so the tool's placing fields are never left
        // null.
        t.PlacingPrefab = _dragPrevPrefab ?? "";
        t.PlacingHazard = _dragPrevHazard ?? "";
        if (t.Current != _dragPrevTool) t.SetTool(_dragPrevTool);
    }

    void CancelDrag()
    {
        if (_dragActive) RestoreToolAfterDrag();
        _dragArmed = false;
        _dragActive = false;
        _dragPlacing = false;
        _drag = default;
    }

    /// <summary>Die gerade gezogene Sache ist ein <paramref name="kind"/>.</summary>
    bool Dragging(DragKind kind) => _dragActive && _drag.Kind == kind;

    /// <summary>
    /// Eine Stelle, an der Loslassen reicht – was dort landen darf, sagt <paramref name="accepts"/>.
    /// Liegt der Zeiger darüber, wird sie mit Akzentrahmen und Farbfläche hervorgehoben; beim Loslassen
    /// erhält <paramref name="onDrop"/> die gezogene Sache.
    /// </summary>
    bool DropZone(Rect r, Func<DragPayload, bool> accepts, Action<DragPayload>? onDrop)
    {
        if (!_dragActive || accepts is null || !accepts(_drag)) return false;
        var e = Event.current;
        var ueber = r.Contains(e.mousePosition);
        if (ueber && e.type == EventType.Repaint)
        {
            var bg = GUI.color;
            GUI.color = Pal.Accent;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 2), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 2, r.width, 2), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y, 2, r.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - 2, r.y, 2, r.height), Texture2D.whiteTexture);
            GUI.color = new Color(Pal.Accent.r, Pal.Accent.g, Pal.Accent.b, 0.12f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = bg;
            _dropHover = true;
        }
        if (ueber && e.type == EventType.MouseUp && e.button == 0)
        {
            var loge = _drag;
            // The payload is copied into loge before CancelDrag clears _drag to default, so onDrop
            // still receives the dragged item; the Use call keeps FinishDrag from seeing the same
            // release.
            CancelDrag();       // erst den Ziehzustand räumen, dann absetzen
            e.Use();
            if (onDrop is not null) onDrop(loge);
        }
        return ueber;
    }

    /// <summary>Loslassen in der Ansicht setzt ab; sonst wird der Ziehzustand weggeräumt.</summary>
    void FinishDrag()
    {
        var e = Event.current;
        if (_dragActive && e.type == EventType.MouseUp && e.button == 0)
        {
            var mouse = MouseVirtual();
            var imGebiet = _viewRect.Contains(mouse) && !_cubeRect.Contains(mouse);
            var loge = _drag;
            e.Use();
            if (imGebiet && (loge.Kind == DragKind.Prefab || loge.Kind == DragKind.Hazard))
            {
                // Starts the preview now if the pointer reached the view without an earlier
                // UpdateDragPlacing, so DropAtHover has a placing tool to act on.
                UpdateDragPlacing();
                // Clearing _dragPlacing before CancelDrag keeps RestoreToolAfterDrag from
                // reverting the tool that just placed the piece.
                if (Tools.DropAtHover()) _dragPlacing = false; // abgesetzt: das Werkzeug bleibt, wie es ist
                else
                    EditorSession.Say(Loc.Tr("Da ist nichts zum Absetzen – auf Boden, Wand oder eine Arbeitsebene (N) ziehen.", "Nothing to drop on there – drag onto ground, a wall or a work plane (N)."), 4f, log: true);
            }
            // Runs for every left release during a drag, including outside the view, so the drag
            // state never outlives the mouse button.
            CancelDrag();
        }
        // Checked on Repaint against the Input System's live button state, so a release that never
        // arrived as an event still ends an armed or active drag.
        if ((_dragActive || _dragArmed) && e.type == EventType.Repaint && Mouse.current is { } m && !m.leftButton.isPressed)
        {
            // die Maustaste ist los, ohne dass ein Loslassen-Ereignis angekommen ist (etwa nach Alt+Tab) –
            // Ziehzustand weg, und den gehaltenen Zugriff gleich mit:
            var warZiehend = _dragActive;
            CancelDrag();
            // CancelDrag leaves hotControl alone, so a control still holding it after an active
            // drag is released here as well.
            if (warZiehend && GUIUtility.hotControl == _dragControl) GUIUtility.hotControl = 0;
        }
    }

    /// <summary>Das Schild am Zeiger, solange etwas gezogen wird.</summary>
    void DrawDragBadge()
    {
        // _dropHover is reset at the end of each repaint, so it only reflects drop zones drawn
        // earlier in the same pass.
        if (!_dragActive || !IsRepaint) { _dropHover = false; return; }
        var mouse = MouseVirtual();
        var inMaske = _viewRect.Contains(mouse);
        var hinweis = _drag.Kind == DragKind.Entry ? Loc.Tr("auf Gebiet oder Ebene ablegen", "drop on an area group or layer")
            : inMaske ? Loc.Tr("loslassen zum Setzen", "release to place")
            : _dropHover ? Loc.Tr("hier ablegen", "drop here")
            : Loc.Tr("in die Welt ziehen", "drag into the world");
        var txt = "<b>" + _drag.Label + "</b>\n" + Mut(hinweis);
        var w = Mathf.Min(300f, SizeOf(_label!, txt).x + 40f);
        // At least 34 px high so the 22 px icon with its 6 px insets fits.
        var h = Mathf.Max(22f + 12f, HeightOf(_label!, txt, w - 36f) + 8f);
        var r = new Rect(mouse.x + 18f, mouse.y + 14f, w, h);
        _card!.Draw(r, GUIContent.none, false, false, false, false);
        // eigenes Bild, sonst beim Prefab dessen Vorschaubild, sonst ein Symbol
        var icon = _drag.Icon ?? (_drag.Kind == DragKind.Prefab ? PrefabIcons.Get(_drag.Name) : null);
        if (icon != null) GUI.DrawTexture(new Rect(r.x + 6, r.y + 6, 22, 22), icon, ScaleMode.ScaleToFit);
        else Icon(new Rect(r.x + 8, r.y + 8, 16, 16), _drag.Kind == DragKind.Hazard ? IconId.Hazard : _drag.Kind == DragKind.Entry ? IconId.Group : IconId.Prefab, Pal.Accent);
        Lbl(new Rect(r.x + 32, r.y + 4, r.width - 36, h - 8), txt, _label!);
        _dropHover = false;
    }
}
