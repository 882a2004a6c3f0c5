/*
 * Builds and draws the editor's overlay pieces: the terrain and settings dropdown rows, the
 * floating shape bar and vegetation card above the map, the sky hint, and the popup menu, then the
 * left tab column and the right inspector column. Clicks on bars, tabs and popup rows are queued
 * with Later rather than run mid-draw, because they can change what is being drawn. DrawShapeBar
 * must run before DrawVegetationBar each frame, since the card reads _shapeBarShown and _shapeRect
 * to sit below the bar. PopupInput hit-tests rows through the same PopupRect that DrawPopup
 * paints, so a click lands on the row the user sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LorviNex.Build;
using LorviNex.Format;
namespace LorviNex.Editor;
internal sealed partial class EditorUi : MonoBehaviour
{
    /// <summary>
    /// Rows of the "terrain" dropdown. The three shape rows keep the menu open, so after a click
    /// PopupInput rebuilds this list and the newly chosen shape shows as active. The key strings
    /// appear as badges at each row's right edge.
    /// </summary>
    private List<MenuItem> TerrainMenu()
    {
        var t = Tools;
        // A draw-kind row is active only while the terrain draw tool is current. With any other
        // tool current, none of the four rows lights up, even though DrawKind still holds its last
        // value.
        var dt = t.Current == EditorTools.Tool.DrawTerrain;
        return [
            new MenuItem(Loc.Tr("Boden aufziehen", "Draw floor"), "5", dt && t.DrawKind == EditorTools.TerrainKind.Floor, IconId.Floor, () => t.BeginTerrainDraw(EditorTools.TerrainKind.Floor)),
            new MenuItem(Loc.Tr("Wand aufziehen", "Draw wall"), "6", dt && t.DrawKind == EditorTools.TerrainKind.Wall, IconId.Wall, () => t.BeginTerrainDraw(EditorTools.TerrainKind.Wall)),
            new MenuItem(Loc.Tr("Decke aufziehen", "Draw ceiling"), "7", dt && t.DrawKind == EditorTools.TerrainKind.Ceiling, IconId.Ceiling, () => t.BeginTerrainDraw(EditorTools.TerrainKind.Ceiling)),
            new MenuItem(Loc.Tr("Raum aufziehen", "Draw room"), "9", dt && t.DrawKind == EditorTools.TerrainKind.Room, IconId.Room, () => t.BeginTerrainDraw(EditorTools.TerrainKind.Room)),
            new MenuItem(Loc.Tr("Form: Rechteck", "Shape: rectangle"), "Tab", t.Shape == EditorTools.DrawShape.Rect, IconId.Grid, () => t.SetShape(EditorTools.DrawShape.Rect)) { KeepOpen = true },
            new MenuItem(Loc.Tr("Form: Rund", "Shape: round"), null, t.Shape == EditorTools.DrawShape.Round, IconId.Target, () => t.SetShape(EditorTools.DrawShape.Round)) { KeepOpen = true },
            new MenuItem(Loc.Tr("Form: Frei", "Shape: free"), null, t.Shape == EditorTools.DrawShape.Free, IconId.Polygon, () => t.SetShape(EditorTools.DrawShape.Free)) { KeepOpen = true },
        ];
    }

    // The floating picker above the map while a draw tool is armed, the active shape
    // highlighted. For rocks Round is a dome and an extra Sphere button follows; where
    // a zone sphere is available, its own Sphere button follows instead.
    //
    // Deferred like every other bar button: a shape switch rebuilds the bar, so it is
    // applied after the draw instead of from inside DrawShapeBar.
    private void ShapeLater(EditorTools tools, EditorTools.DrawShape shape)
        => Later(() => { tools.SetShape(shape); tools.RockSphere = false; });

    /// <summary>
    /// Passes SetZoneSphere as a method group so it runs after the draw. Unlike the other two
    /// helpers it leaves RockSphere alone.
    /// </summary>
    private void ZoneSphereLater(EditorTools tools) => Later(tools.SetZoneSphere);

    /// <summary>
    /// The rock sphere is the Round shape plus the RockSphere flag. ShapeLater clears that flag, so
    /// picking any plain shape leaves sphere mode.
    /// </summary>
    private void RockSphereLater(EditorTools tools)
        => Later(() => { tools.SetShape(EditorTools.DrawShape.Round); tools.RockSphere = true; });

    /// <summary>
    /// _shapeBarShown is written before the early return, so DrawVegetationBar always sees this
    /// frame's value.
    /// </summary>
    private void DrawShapeBar()
    {
        var t = Tools;
        _shapeBarShown = t != null && t.ShapeTool && EditorSession.HasMap;
        if (!_shapeBarShown) return;

        var shapes = ShapeBarItems;
        var isRockT = t.Current == EditorTools.Tool.RockMass;
        var zoneSphere = t.ZoneSphereAvailable;
        var bw = 104f;
        var bh = 30f;
        var tab = 58f;
        var vert = 5f;
        // The width is the label column plus one bw+3 slot per shape, plus one slot for a sphere
        // button, plus padding on both sides, centred on the view. Example: three shapes with the
        // rock tool gives 58 + 4·107 + 10 = 496 wide, x = centre − 248, and height 30 + 10 = 40.
        _shapeRect = new Rect(_viewRect.center.x - (tab + (shapes.Length + (isRockT || zoneSphere ? 1 : 0)) * (bw + 3) + vert * 2) / 2,
            _viewRect.y + 8, tab + (shapes.Length + (isRockT || zoneSphere ? 1 : 0)) * (bw + 3) + vert * 2, bh + vert * 2);
        // The card is painted only on repaint, but the label and buttons run on every event so
        // ButtonAt can see clicks.
        if (IsRepaint) _card.Draw(_shapeRect, GUIContent.none, false, false, false, false);
        Lbl(new Rect(_shapeRect.x + vert + 6, _shapeRect.y + vert, tab, bh), Loc.Tr("Form", "Shape"), _status);

        // Buttons start after the label column and x advances by bw+3 per shape. The sphere button
        // therefore takes the slot after the last shape.
        var x = _shapeRect.x + vert + tab;
        foreach (var shape in shapes)
        {
            var r = new Rect(x, _shapeRect.y + vert, bw, bh);
            var name = EditorTools.ShapeName(shape);
            var icon = shape switch
            {
                EditorTools.DrawShape.Free => IconId.Polygon,
                EditorTools.DrawShape.Round => IconId.Target,
                _ => IconId.Grid,
            };
            var tip = shape switch
            {
                EditorTools.DrawShape.Free => Loc.Tr("Frei: Ecken klicken, Enter oder Rechtsklick schließt", "Free: click the corners, Enter or right-click closes"),
                EditorTools.DrawShape.Round => Loc.Tr("Rund: Rechteck ziehen, darin liegt die Ellipse (Umschalt = Kreis)", "Round: drag a rectangle, the ellipse sits inside (Shift = circle)"),
                _ => Loc.Tr("Rechteck ziehen (wie bisher)", "Drag a rectangle (as before)"),
            };
            // For the rock tool, Round draws a dome, so its tooltip is replaced.
            if (isRockT && shape == EditorTools.DrawShape.Round)
                tip = Loc.Tr("Rund: Kuppel – unten flach, oben rund (Umschalt = Kreis)", "Round: dome – flat at the bottom, round on top (Shift = circle)");
            // A shape is highlighted only if it is current and no sphere mode is active for this
            // tool. In rock sphere mode Shape is Round, yet the Round button stays unlit and only
            // Sphere shows active.
            var act = t.Shape == shape && !(isRockT && t.RockSphereNow) && !(zoneSphere && t.ZoneSphereNow);
            if (ButtonAt(r, name, act ? _buttonActive : _button, icon, Cat(tip, "  (Tab)")))
                ShapeLater(t, shape);
            x += bw + 3;
        }
        if (isRockT)
        {
            var sr = new Rect(x, _shapeRect.y + vert, bw, bh);
            if (ButtonAt(sr, Loc.Tr("Kugel", "Sphere"), t.RockSphereNow ? _buttonActive : _button, IconId.Island,
                Loc.Tr("Kugel: Rechteck ziehen, darin liegt die Kugel (Umschalt = Kreis), dann die Höhe – ganz rund, für Planeten",
                "Sphere: drag a rectangle, the sphere sits inside (Shift = circle), then the height – fully round, for planets")))
                RockSphereLater(t);
        }

        if (zoneSphere)
        {
            // Uses the same x slot as the rock Sphere button.
            var sr = new Rect(x, _shapeRect.y + vert, bw, bh);
            if (ButtonAt(sr, Loc.Tr("Kugel", "Sphere"), t.ZoneSphereNow ? _buttonActive : _button, IconId.Globe,
                Loc.Tr("Kugel: in der Mitte klicken und nach außen ziehen = Radius, dann die Mitte hochziehen – wirkt rundum, z. B. als Hülle um einen Planeten  (Tab)",
                "Sphere: click the center and drag outward = radius, then drag the center up – works all around, e.g. as a shell around a planet  (Tab)")))
                ZoneSphereLater(t);
        }
    }

    // the card under the shape bar while vegetation recalculations are pending or running;
    // a button recalculates right away. It sits one row under the shape bar when that bar
    // is shown and up where it is not, so it never overlaps the shape swatches.
    private void DrawVegetationBar()
    {
        var n = TerrainResnap.Pending;
        var run = TerrainResnap.Running;
        // _vegShown is set before the early return, like _shapeBarShown, so other code reads this
        // frame's state.
        _vegShown = EditorSession.HasMap && (n > 0 || run);
        if (!_vegShown) return;

        var done = TerrainResnap.BatchDone;
        // The total is rebuilt each frame from finished plus pending. Example: done 3 and n 5
        // reads "3 of 8 areas". When nothing is running, n == 1 gets the singular text.
        var text = run
            ? Loc.Tr($"Bewuchs wird berechnet … {done} von {done + n} Flächen", $"Recalculating vegetation … {done} of {done + n} areas")
            : n == 1
            ? Loc.Tr("Bewuchs nicht aktuell – 1 Fläche an bearbeitetem Gelände/Fels",
                "Vegetation out of date – 1 area on edited terrain/rock")
            : Loc.Tr($"Bewuchs nicht aktuell – {n} Flächen an bearbeitetem Gelände/Fels",
                $"Vegetation out of date – {n} areas on edited terrain/rock");
        var ch = 30f;
        var pad = 5f;
        var ico = 26f;
        // While a batch runs there is no button: bw is 0 and its width term is skipped in cw.
        var bw = run ? 0f : 160f;
        var tw = SizeOf(_rowLabel, text).x + 10f;
        // Example, not running, with text 200 wide: cw = 10 + 26 + 200 + 166 = 402.
        var cw = pad * 2 + ico + tw + (run ? 0f : bw + 6);
        // Sits 6 below the shape bar when the bar is shown. Otherwise it takes the bar's spot 8
        // below the view's top.
        _vegRect = new Rect(_viewRect.center.x - cw / 2, _shapeBarShown ? _shapeRect.yMax + 6 : _viewRect.y + 8, cw, ch + pad * 2);
        if (IsRepaint)
        {
            _card.Draw(_vegRect, GUIContent.none, false, false, false, false);
            Icon(new Rect(_vegRect.x + pad + 5, _vegRect.y + pad + 6, 18, 18), run ? IconId.Cog : IconId.Warning, Pal.Accent);
        }
        Lbl(new Rect(_vegRect.x + pad + ico, _vegRect.y + pad, tw, ch), text, _rowLabel);
        // The button is anchored to the card's right edge and is offered only while idle.
        if (!run && ButtonAt(new Rect(_vegRect.xMax - pad - bw, _vegRect.y + pad, bw, ch), Loc.Tr("Neu berechnen", "Recalculate"), _primary, IconId.Refresh,
            Loc.Tr("Streut die Flächen an bearbeitetem Gelände oder Fels genau neu – nur dort, wo modelliert, gebohrt oder gepinselt wurde. Bis dahin rücken Objekte auf Gelände nur mit dem Boden mit. Spätestens beim Testen (P) passiert es von selbst.",
            "Rescatters the areas on edited terrain or rock exactly – only where you sculpted, drilled or brushed. Until then objects on terrain just move with the ground. At the latest it happens by itself when testing (P).")))
            TerrainResnap.StartManual();
    }

    // the right column's sky hint: says whose sky overrides the map while testing
    // (a zone or a stage), or that an override is still blending; cached against the
    // source, the label and the language so it is not rebuilt every frame
    private string SkyHintText(string src, bool zone)
    {
        var label = ForgeSky.SourceLabel;
        var fading = ForgeSky.Progress < 1f;
        // Rebuilds when there is no text yet or when the language version, fade state, source or
        // label changed. Only the fading boolean is compared, not Progress itself, so an ongoing
        // blend rebuilds once at each change of state, not every frame.
        if (_skyText == null || _skyLoc != Loc.Version || fading != _skyFading ||
            !string.Equals(src, _skySrc, StringComparison.Ordinal) || !string.Equals(label, _skyLabel, StringComparison.Ordinal))
        {
            _skyText = (zone ? Loc.Tr("Himmel: Zone " + label, "Sky: zone " + label) : Loc.Tr("Himmel: Etappe " + label, "Sky: stage " + label)) +
                (fading ? Loc.Tr(" · blendet über", " · fading") : Loc.Tr(" · überschreibt Karte", " · overrides map"));
            // The accented copy is refreshed only here, so it always matches _skyText.
            _skyTextAcc = Acc(_skyText);
            _skySrc = src;
            _skyLabel = label;
            _skyFading = fading;
            _skyLoc = Loc.Version;
        }
        return _skyText;
    }

    private List<MenuItem> SettingsMenu()
    {
        // Steps are computed from the effective scale s, not the stored setting, so pressing
        // Larger or Smaller while on automatic starts from the current size.
        var s = UiPrefs.Scale;
        // A setting of 0 or below counts as automatic, and the "Automatic size" row writes 0.
        var auto = UiPrefs.ScaleSetting <= 0;
        // Larger and Smaller step by 0.1 and round to one decimal: s = 1.23 gives round(13.3)/10 =
        // 1.3. The language row, when active, pins Loc.Setting to Loc.Code; otherwise it sets it
        // back to "auto".
        return
        [
            new MenuItem(Loc.Tr($"Größer  ({s * 100f:0} %)", $"Larger  ({s * 100f:0} %)"), null, false, IconId.Plus, () => UiPrefs.ScaleSetting = Mathf.Round((s + 0.1f) * 10f) / 10f) { KeepOpen = true },
            new MenuItem(Loc.Tr("Kleiner", "Smaller"), null, false, IconId.Minus, () => UiPrefs.ScaleSetting = Mathf.Round((s - 0.1f) * 10f) / 10f) { KeepOpen = true },
            new MenuItem(Loc.Tr("Größe automatisch", "Automatic size"), null, auto, IconId.Refresh, () => UiPrefs.ScaleSetting = 0) { KeepOpen = true },
            new MenuItem(Loc.Tr("Erklärtexte zeigen", "Show hints"), null, UiPrefs.Hints, IconId.Info, () => UiPrefs.Hints = !UiPrefs.Hints) { KeepOpen = true },
            new MenuItem(Loc.Tr("Liste folgt der Auswahl", "List follows the selection"), null, UiPrefs.ListFollows, IconId.Target, () => UiPrefs.ListFollows = !UiPrefs.ListFollows) { KeepOpen = true },
            new MenuItem(Loc.Tr("Sprache wie im Spiel", "Language: same as the game"), null, Loc.Setting == "auto", IconId.Globe,
                () => Loc.Set(Loc.Setting == "auto" ? Loc.Code : "auto")) { KeepOpen = true },
        ];
    }

    // -- the dropdowns (settings, focus, terrain tools, cave) ----------
    private void OpenPopup(string id, List<MenuItem> items)
    {
        // Opening the same id again closes it. The anchor is captured now from _clickAnchor, so
        // later clicks do not move an open menu.
        if (_popup == id) { _popup = null; return; }
        _popup = id;
        _popupItems = items;
        _popupAnchor = _clickAnchor;
    }

    private Rect PopupRect()
    {
        // The popup is at least 220 wide and widens to the longest label plus 70, leaving room for
        // the icon and the key badge or check mark.
        var w = 220f;
        foreach (var it in _popupItems!)
            w = Mathf.Max(w, SizeOf(_menuItem, it.Label).x + 70f);
        // The extra 12 is 6 of padding at the top and 6 at the bottom, matching the +6 offsets
        // used when hit-testing and drawing rows.
        var h = _popupItems!.Count * MenuItemH + 12f;
        // x is clamped to keep a 6-pixel margin inside the view width _vw. The popup opens 4 below
        // the anchor.
        return new(Mathf.Clamp(_popupAnchor.x, 6f, _vw - w - 6f), _popupAnchor.yMax + 4f, w, h);
    }

    // input first: a click outside closes the menu, a released click on a row runs it
    // after the draw (a row that stays open is rebuilt so it shows its new state)
    private void PopupInput()
    {
        if (_popup == null || _popupItems == null) return;
        var ev = Event.current;
        // Recomputed here so the hit-test uses the current item labels and width.
        _popupRect = PopupRect();
        // Only mouse presses and releases are handled; every other event passes through untouched.
        var mine = ev.type == EventType.MouseDown || ev.type == EventType.MouseUp;
        if (!mine) return;
        if (!_popupRect.Contains(ev.mousePosition))
        {
            // A press outside closes the menu and is consumed, so that click does not also select
            // something in the world. A release outside is ignored.
            if (ev.type == EventType.MouseDown) { _popup = null; ev.Use(); }
            return;
        }
        // Only a left-button release runs a row. Presses and other buttons inside are just
        // swallowed below.
        if (ev.type == EventType.MouseUp && ev.button == 0)
        {
            // The row comes from the offset below the top padding divided by MenuItemH. A release
            // in the bottom 6 pixels of padding yields row == Count and is rejected by the range
            // check.
            var row = Mathf.FloorToInt((ev.mousePosition.y - _popupRect.y - 6f) / MenuItemH);
            if (row >= 0 && row < _popupItems.Count)
            {
                var it = _popupItems[row];
                // The id is captured now because _popup may be cleared before the queued action
                // runs.
                var id = _popup;
                if (!it.KeepOpen) _popup = null;
                Later(() =>
                {
                    it.Click?.Invoke();
                    // The rows are rebuilt only if the same menu is still open after the click. An
                    // unknown id gives null and keeps the old list.
                    if (it.KeepOpen && _popup == id) _popupItems = RebuildPopup(id) ?? _popupItems;
                });
            }
        }
        ev.Use(); // inside: swallow, so neither world nor the tab beneath reacts
    }

    // what a toggle's rows say now – each half reads its own model
    private List<MenuItem>? RebuildPopup(string id) => id switch
    {
        "settings" => SettingsMenu(),
        "focus" => FocusMenu(),
        "terrain" => TerrainMenu(),
        "cave" => CaveMenu(),
        _ => null,
    };

    private void DrawPopup()
    {
        // Paints only on repaint; rows have no controls of their own because PopupInput handles
        // the clicks.
        if (_popup == null || _popupItems == null || !IsRepaint) return;
        _popupRect = PopupRect();
        void Card(Rect r)
        {
            // The shadow is the same card offset 3 right and 4 down, tinted 35 % black. GUI.color
            // is restored before the real card is drawn.
            var sh = new Rect(r.x + 3, r.y + 4, r.width, r.height);
            var ca = GUI.color; GUI.color = new Color(0f, 0f, 0f, .35f);
            _card.Draw(sh, GUIContent.none, false, false, false, false);
            GUI.color = ca;
            _card.Draw(r, GUIContent.none, false, false, false, false);
        }
        Card(_popupRect);
        var mp = Event.current.mousePosition;
        for (var i = 0; i < _popupItems.Count; i++)
        {
            var it = _popupItems[i];
            var r = new Rect(_popupRect.x + 6, _popupRect.y + 6 + i * MenuItemH, _popupRect.width - 12f, MenuItemH);
            var hv = r.Contains(mp);
            _menuItem.Draw(r, GUIContent.none, hv, false, false, false);
            // The item's own colour wins; otherwise active rows get the accent and others the
            // muted tone.
            Icon(new Rect(r.x + 8, r.y + 7, 14, 14), it.Icon, it.Color ?? (it.Active ? Pal.Accent : Pal.Muted));
            Lbl(new Rect(r.x + 30, r.y, r.width - 70f, r.height), it.Active ? Acc(it.Label) : it.Label, _rowLabel);
            // The key badge takes priority over the check mark. An active row that has a key shows
            // its state only through the icon and label colour.
            if (!string.IsNullOrEmpty(it.Key)) Lbl(new Rect(r.xMax - 28f, r.y + 6, 20f, 16f), it.Key, _key);
            else if (it.Active) Icon(new Rect(r.xMax - 24f, r.y + 7, 14, 14), IconId.Check, Pal.Accent);
        }
    }

    // -- left column -----------------------------------------------------------
    private void DrawLeft()
    {
        var area = new Rect(_leftRect.x + 10, _leftRect.y + 8, _leftRect.width - 20, _leftRect.height - 16);
        var labels = LeftTabs();
        // The tabs split the width equally; each loses 3 pixels for the gap except the last.
        var tabW = area.width / labels.Length;
        // every caption must fit next to its icon, or the tabs drop the icon; if one
        // does not fit even alone, all tabs show only their icons and the caption
        // moves into the tooltip
        var fitWithIcon = true;
        foreach (var t in labels)
            if (SizeOf(_tab, t.Text).x + 24f > tabW - 3) fitWithIcon = false;
        // Icons only, with no text, when some caption among the first four exceeds tabW − 3 even
        // alone. Example: tabW 80 and a caption 60 wide gives 84 > 77, so the icon is dropped, but
        // 62 ≤ 77 keeps the text.
        var iconsOnly = !fitWithIcon && labels.Where((_, i) => i < 4).Any(t => SizeOf(_tab, t.Text).x + 2 > tabW - 3);
        for (var i = 0; i < labels.Length; i++)
        {
            var t = labels[i];
            // the row's height is fixed and caption and icon are centered in it
            var tr = new Rect(area.x + i * tabW, area.y, tabW - (i < labels.Length - 1 ? 3 : 0), PaListH);
            var act = _leftTab == t.Tab;
            if (IsRepaint && Hover(tr))
                Tip(tr, iconsOnly ? t.Text + " – " + t.Hint : t.Hint);
            if (ButtonAt(tr, iconsOnly ? "" : t.Text, act ? _tabActive : _tab, fitWithIcon || iconsOnly ? t.Icon : IconId.None))
                if (!act || _matTarget != null) { var tab = t.Tab; Later(() => SetTab(tab)); }
            if (act && IsRepaint)
            {
                var pa = GUI.color;
                GUI.color = Pal.Accent;
                // A 2-pixel accent underline, inset 8 on each side, along the active tab's bottom.
                GUI.DrawTexture(new Rect(tr.x + 8, tr.yMax - 2, tr.width - 16, 2), Texture2D.whiteTexture);
                GUI.color = pa;
            }
        }
        // The content starts 40 below the tab row.
        var content = new Rect(area.x, area.y + 40, area.width, area.height - 40);
        GUILayout.BeginArea(content);
        // The width stack is reset per column, and the field scope "L" keeps this column's fields
        // apart from the right column's "R". _numScope is cleared again before EndArea.
        _w = content.width;
        _wStack.Clear();
        BeginFieldScope("L");
        // a target gone mid-browse returns to the plain tabs
        if (_matTarget != null && !MatAlive(_matTarget)) _matTarget = null;
        if (_matTarget != null) DrawMaterialBrowser();
        else
            switch (_leftTab)
            {
                case 0: DrawOutline(); break;
                case 1: DrawPalette(); break;
                case 2: DrawWorldTab(); break;
                // Any tab value other than 0–2 draws the map tab.
                default: DrawMapTab(); break;
            }
        _numScope = "";
        GUILayout.EndArea();
    }

    // the four tool tabs with their hint tooltips; rebuilt on a language switch only
    private (string Text, IconId Icon, int Tab, string Hint)[] LeftTabs()
    {
        // The tuple array is rebuilt only when Loc.Version changes, not every frame.
        if (_leftTabs != null && _leftTabsLoc == Loc.Version) return _leftTabs;
        _leftTabs =
        [
            (Loc.Tr("Szene", "Scene"), IconId.Hierarchy, 0, Loc.Tr("Alles, was die Karte setzt – nach Gebiet und Ebene geordnet", "Everything the map places – ordered by area group and layer")),
            (Loc.Tr("Bausteine", "Blocks"), IconId.Box, 1, Loc.Tr("Katalog: anklicken oder in die Welt ziehen", "Catalog: click or drag into the world")),
            (Loc.Tr("Welt", "World"), IconId.Island, 2, Loc.Tr("Biome versetzen, Nebel, Marker des Spiels", "Move biomes, fog, the game's markers")),
            (Loc.Tr("Karte", "Map"), IconId.Map, 3, Loc.Tr("Name, Kartenseite, Biom-Plan, Himmel, Karten wechseln", "Name, map page, biome plan, sky, switch maps")),
        ];
        _leftTabsLoc = Loc.Version;
        return _leftTabs;
    }

    // switches the left tab, keeping each tab's own scroll position
    private void SetTab(int tab)
    {
        // Values outside the four tabs are ignored, which keeps the _tabScroll indexing in range.
        if (tab < 0 || tab > 3) return;
        // The current tab's scroll must be saved before _leftTab changes, then the target tab's
        // stored scroll is restored.
        _matTarget = null; _tabScroll[_leftTab] = _leftScroll; _leftTab = tab; _leftScroll = _tabScroll[tab];
    }

    /// <summary>
    /// Jumps to the Blocks tab, uses the query as the search with null becoming empty, and marks
    /// the palette for refresh.
    /// </summary>
    internal void ShowInPalette(string query) { SetTab(1); _search = query ?? ""; _paletteDirty = true; }

    // -- right column -------------------------------------------------------------
    private void DrawRight()
    {
        var area = new Rect(_rightRect.x + 10, _rightRect.y + 8, _rightRect.width - 16, _rightRect.height - 16);
        GUILayout.BeginArea(area);
        _w = area.width;
        _wStack.Clear();
        BeginFieldScope("R");
        BeginScroll(ref _inspectorScroll);

        if (!EditorSession.HasMap)
        {
            InspectorHeader(Loc.Tr("Editor", "Editor"), Loc.Tr("Keine Karte geladen", "No map loaded"), null, IconId.Map);
            // A new map is created after the draw and the map list is flagged stale so it reloads.
            if (Button(Loc.Tr("Neue Karte anlegen", "Create a new map"), Btn.Primary, IconId.Plus, null, 28f)) Later(() => { EditorSession.NewMap(); _mpMapsStale = true; });
        }
        else
        {
            DrawSelection();
        }

        EndScroll();
        _numScope = "";
        GUILayout.EndArea();

        // The drop targets are checked after EndArea with the column rect in screen space.
        ScatterDropTarget(area);
        LootDropTarget(area);
    }

    private void DrawSelection()
    {
        var map = EditorSession.Map;
        var tools = Tools;

        // -- settings that don't belong to a specific object: they sit before
        //    everything else
        if (tools.Current == EditorTools.Tool.Sculpt) DrawBrushPanel(tools);
        // the draw tools: a hint while a scatter area is selected, else the scatter tool's panel
        if (tools.Current == EditorTools.Tool.Draw || tools.Current == EditorTools.Tool.DrawArea)
        {
            // While a scatter area is selected, the draw tools show a how-to callout instead of
            // the scatter tool's panel.
            if (EditorSession.SelectedKind == ForgeTag.Kind.Scatter)
            {
                var drawing = tools.Current == EditorTools.Tool.DrawArea;
                Callout(Cat(drawing
                    ? Loc.Tr("Neue Fläche: Umriss Ecke für Ecke in der Welt klicken. ", "New area: click the outline corner by corner in the world. ")
                    : Loc.Tr("Neue Streufläche: Rechteck in der Welt aufziehen. ", "New scatter box: drag out a rectangle in the world. "),
                    Loc.Tr("Was sie streut, legst du fest, solange keine Fläche gewählt ist – oder danach in ihrem Inspektor.", "Choose what it scatters while no area is selected – or afterwards in its inspector.")), CalloutKind.Info);
                Spacer(6);
            }
            else DrawScatterToolPanel(tools);
        }

        // The tool panels above are drawn even with nothing selected; only the object inspector
        // below needs a selection.
        if (!EditorSession.HasSelection) { DrawNothingSelected(); return; }

        // -- a whole unit selected: the unit's own inspector
        var unit = EditorSession.SelectedUnit();
        // The unit inspector replaces the rest only when more than one item is selected and they
        // resolve to a unit.
        if (unit != null && EditorSession.Selection.Count > 1) { DrawUnit(map, unit); return; }

        if (EditorSession.Selection.Count > 1)
        {
            // The summary shows the first four names and appends " …" when more are selected: six
            // selected gives four names then " …".
            var shown = string.Join(", ", EditorSession.Selection.Take(4).Select(EditorSession.Describe))
                + (EditorSession.Selection.Count > 4 ? " …" : "");
            InspectorHeader(Loc.Tr("Mehrfachauswahl", "Multiple selection"), Loc.Tr($"{EditorSession.Selection.Count} ausgewählt", $"{EditorSession.Selection.Count} selected"), shown, IconId.Layers);
            Actions();
            DrawGroupOffer();
            DrawAlignSection();
            Hint(Loc.Tr("Verschieben, Drehen, Skalieren, Duplizieren und Löschen wirken auf alle. Die Werte unten gelten für das zuerst Gewählte.", "Move, rotate, scale, duplicate and delete affect all of them. The values below belong to the first one selected."));
            Spacer(8);
        }
        else
        {
            // a single member of a unit: a hint on the unit it belongs to,
            // then its own options below
            if (EditorSession.UnitOf(EditorSession.Selection[0]) is { } only && EditorSession.MembersOf(only).Count > 1)
                DrawUnitPartHint(only);
        }

        // With several selected, the inspector below still edits only the first one chosen.
        var sel = EditorSession.Selection[0];
        switch (sel.Kind)
        {
            // Each kind is guarded against an index past its list, so a stale selection draws
            // nothing. Native and Segment pass the index on as it is.
            case ForgeTag.Kind.Terrain when sel.Index < map.Terrain.Count:
                DrawTerrain(map.Terrain[sel.Index], tools); break;
            case ForgeTag.Kind.Prop when sel.Index < map.Props.Count:
                DrawProp(map.Props[sel.Index], tools); break;
            case ForgeTag.Kind.Scatter when sel.Index < map.Scatters.Count:
                DrawScatter(map.Scatters[sel.Index]); break;
            case ForgeTag.Kind.Marker when sel.Index < EditorSession.Markers.Count:
                DrawMarker(sel.Index); break;
            case ForgeTag.Kind.Hazard when sel.Index < map.Hazards.Count:
                DrawHazard(map.Hazards[sel.Index]); break;
            // Rocks may be null, so it is checked before its count.
            case ForgeTag.Kind.Rock when map.Rocks != null && sel.Index < map.Rocks.Count:
                DrawRock(map.Rocks[sel.Index]); break;
            case ForgeTag.Kind.Native:
                DrawNative(sel.Index); break;
            case ForgeTag.Kind.Segment: DrawSegment(sel.Index); break;
        }
    }

    private void DrawNothingSelected()
    {
        InspectorHeader(Loc.Tr("Inspektor", "Inspector"), Loc.Tr("Nichts ausgewählt", "Nothing selected"), Loc.Tr("In der Welt oder links in einer Liste klicken.", "Click something in the world or in a list on the left."), IconId.Cursor);

        // The quick-start section is open by default.
        if (BeginSection("quickstart", Loc.Tr("So geht's", "Getting started"), null, defaultOpen: true, icon: IconId.Info))
        {
            QuickStep("1", Loc.Tr("Bausteine links anklicken – oder direkt in die Welt ziehen.", "Click a block on the left – or drag it straight into the world."));
            QuickStep("2", Loc.Tr("2 verschiebt (Alt: Höhe, Strg: Raster), 3 dreht, 4 skaliert – per Ziehen.", "2 moves (Alt: height, Ctrl: grid), 3 rotates, 4 scales – by dragging."));
            QuickStep("3", Loc.Tr("Mausrad dreht die Auswahl in 15°-Schritten, Umschalt+Rad ändert die Größe.", "The mouse wheel rotates the selection in 15° steps, Shift+wheel changes its size."));
            QuickStep("4", Loc.Tr("0 zeichnet eine Fläche, in der gestreut wird; „Gelände“ oben zieht Böden, Wände und Räume auf.", "0 draws an area to scatter in; “Terrain” at the top draws floors, walls and rooms."));
            QuickStep("5", Loc.Tr("Umschalt+Klick wählt mehrere. Strg+D dupliziert, Entf löscht, Strg+Z macht rückgängig.", "Shift+click selects several. Ctrl+D duplicates, Del deletes, Ctrl+Z undoes."));
            QuickStep("P", Loc.Tr("P setzt dich zum Testen vor die Kamera, F8 schließt den Editor.", "P puts you in front of the camera to test, F8 closes the editor."));
            EndSection();
        }

    }

    // one how-to row: the key as a badge and the instruction, the row as tall as the
    // wrapped text needs
    private void QuickStep(string key, string text)
    {
        // The row is at least 22 tall, otherwise the wrapped text height at width _w − 30 plus 2.
        // Line reserves it on every event so layout matches between passes.
        var h = Mathf.Max(22f, HeightOf(_label, text, _w - 30f) + 2f);
        var l = Line(h);
        // Layout is reserved on every event, but the labels are painted only on repaint.
        if (!IsRepaint) return;
        // The key badge is 20 wide and the instruction starts 28 in, leaving an 8-pixel gap.
        Lbl(new Rect(l.x, l.y + 2, 20, 18), key, _badge);
        Lbl(new Rect(l.x + 28, l.y, l.width - 28, h), text, _label);
    }
}
