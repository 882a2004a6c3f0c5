/*
 * Draws the editor's IMGUI surface once per GUI event and turns its inputs into session changes.
 * OnGUI times OnGUIInner, which lays out the top, left and right panels and the bottom bar from
 * the screen size and the UiPrefs scale. It routes keys, draws panels, overlays, popups and
 * tooltips in a fixed order, then applies deferred work. Edit controls call Change, which only
 * raises pending flags; the single commit runs on a Repaint event once the left mouse button is
 * up. Small per-value caches and reused buffers keep string and array creation out of the
 * per-frame path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using LorviNex.Format;
using LorviNex.Npc;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

namespace LorviNex.Editor;

/// <summary>
/// IMGUI-Oberfläche des Editor-Modus. Zeichnet in virtuellen Pixeln (UiPrefs-Skalierung).
/// Eingaben schreiben in die Sitzung und lösen ein Commit aus — bei gedrückter
/// Maustaste erst beim Loslassen.
/// </summary>
internal sealed partial class EditorUi : MonoBehaviour
{
    /// <summary>
    /// Returns one cached single-option array per pixel value, so repeated spacers reuse the same
    /// option array. The height flag is used only when an entry is created, so a given cache must
    /// serve only heights or only widths.
    /// </summary>
    private static GUILayoutOption[] SpaceOpts(Dictionary<float, GUILayoutOption[]> cache, float px, bool height)
    {
        if (cache.TryGetValue(px, out var o)) return o;
        // Past 256 distinct sizes the whole cache is dropped and refilled on demand rather than
        // trimmed.
        if (cache.Count > 256) cache.Clear(); // Schild gegen unbegrenztes Wachstum
        o = new[] { height ? GUILayout.Height(px) : GUILayout.Width(px) };
        cache[px] = o;
        return o;
    }

    /// <summary>
    /// Builds compiled delegates over internal GUILayoutUtility members: one reads whether the
    /// current layout group is vertical, one clears consideredForMargin on its newest entry. It
    /// also fetches the internal space style. _spaceMode stays -1 unless every step succeeds.
    /// </summary>
    private static void InitLayoutSpace()
    {
        _spaceMode = -1;
        try
        {
            var t = typeof(GUILayoutUtility);
            var topProp = t.GetProperty("topLevel",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var top = System.Linq.Expressions.Expression.Property(null, topProp);
            var vert = System.Linq.Expressions.Expression.Field(top, "isVertical");
            var entries = System.Linq.Expressions.Expression.Field(top, "entries");
            // Indexes entries[Count - 1], the entry most recently added to the current layout
            // group.
            var lastE = System.Linq.Expressions.Expression.Property(entries, "Item",
                System.Linq.Expressions.Expression.Subtract(
                    System.Linq.Expressions.Expression.Property(entries, "Count"),
                    System.Linq.Expressions.Expression.Constant(1)));
            var assign = System.Linq.Expressions.Expression.Assign(
                System.Linq.Expressions.Expression.Field(lastE, "consideredForMargin"),
                System.Linq.Expressions.Expression.Constant(false));
            var layoutVertical = System.Linq.Expressions.Expression.Lambda<Func<bool>>(vert).Compile();
            var layoutNoMargin = System.Linq.Expressions.Expression.Lambda<Action>(assign).Compile();
            // GUILayout.Space ersetzt durch die interne Leer-Box.
            var spaceStyle = t.GetProperty("spaceStyle",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(null) as GUIStyle
                ?? throw new MissingMemberException("GUILayoutUtility.spaceStyle");
            // The fields are assigned only after all lookups and compiles succeed, so a failure
            // midway leaves them unchanged and _spaceMode at -1.
            _layoutVertical = layoutVertical;
            _layoutNoMargin = layoutNoMargin;
            _spaceStyle = spaceStyle;
            _spaceMode = 1;
        }
        catch (Exception e)
        {
            // Any reflection or expression failure lands here; the editor keeps running and only
            // logs a warning.
            Plugin.Log.LogWarning("[Forge/Editor] Abstände ohne Müll nicht möglich, bleibe bei GUILayout.Space: " + e.Message);
        }
    }

    /// <summary>
    /// Control names start with "forge_num_" followed directly by scope and id. OnGUIInner detects
    /// a numeric field losing focus by that prefix, and DropEditsWith matches longer prefixes such
    /// as "forge_num_R" and "forge_num_L".
    /// </summary>
    private string NumControl(string scope, string id)
    {
        var key = (scope ?? "", id ?? "");
        if (_numControls.TryGetValue(key, out var v)) return v;
        if (_numControls.Count > 4096) _numControls.Clear(); // Schild gegen unbegrenztes Wachstum
        return _numControls[key] = "forge_num_" + key.Item1 + key.Item2;
    }

    private static string NumText(float value, string suffix)
        => NumFmt(value, "0.##", suffix);

    private static string NumFmt(float value, string format, string suffix = null)
    {
        // Loc.En is part of the key, so the same value gets a separate cached string for each
        // language setting.
        var key = (value, format ?? "0.##", suffix ?? "", Loc.En);
        if (_numFmt.TryGetValue(key, out var v)) return v;
        if (_numFmt.Count > 4096) _numFmt.Clear(); // Schild gegen unbegrenztes Wachstum
        // Example: value 2.5, default format "0.##", suffix " m" gives UiNum(2.5, "0.##") followed
        // by " m".
        return _numFmt[key] = UiNum(value, key.Item2) + key.Item3;
    }

    private string SliderIdText(string prefix, string label, int n)
    {
        var key = (prefix, label ?? "", n);
        if (_sliderIds.TryGetValue(key, out var v)) return v;
        if (_sliderIds.Count > 4096) _sliderIds.Clear(); // Schild gegen unbeschränktes Wachstum
        // Produces prefix + label + "#" + n, e.g. prefix "R", label "Size", n 2 gives "RSize#2".
        return _sliderIds[key] = prefix + key.Item2 + "#" + n;
    }

    private string Upper(string text)
    {
        text = text ?? "";
        if (_upper.TryGetValue(text, out var v)) return v;
        if (_upper.Count > 512) _upper.Clear(); // Schild gegen unbeschränktes Wachstum
        // Uses invariant upper-casing, so the result does not depend on the current culture.
        return _upper[text] = text.ToUpperInvariant();
    }

    private string Initial(string text)
    {
        if (_initial.TryGetValue(text, out var v)) return v;
        if (_initial.Count > 256) _initial.Clear();
        return _initial[text] = text.Substring(0, 1);
    }

    private float[] ChipWidths(int n)
    {
        // Grows to the next power of two and never shrinks: n 5 gives 8 slots, a later n 9 gives
        // 16. The array can be longer than n and can hold values from earlier calls, so callers
        // read only the first n.
        if (_chipWidths.Length < n) _chipWidths = new float[Mathf.NextPowerOfTwo(n)];
        return _chipWidths;
    }

    /// <summary>
    /// Each overload fills and returns one shared static buffer. The next call with the same point
    /// count overwrites it, so the result must be used before that.
    /// </summary>
    private static Vector3[] OvPts(Vector3 a, Vector3 b) { OvBuf2[0] = a; OvBuf2[1] = b; return OvBuf2; }
    private static Vector3[] OvPts(Vector3 a, Vector3 b, Vector3 c)
    { OvBuf3[0] = a; OvBuf3[1] = b; OvBuf3[2] = c; return OvBuf3; }
    private static Vector3[] OvPts(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 e)
    { OvBuf5[0] = a; OvBuf5[1] = b; OvBuf5[2] = c; OvBuf5[3] = d; OvBuf5[4] = e; return OvBuf5; }

    //  Gespräch-Seite
    private void GmCounters(PeakMap map)
    {
        // The collapsed-header summary is built only on Repaint and is null otherwise. It lists at
        // most four ids and adds " …" beyond that, e.g. six counters give "a, b, c, d …".
        var list = map.Counters ?? new List<CounterSpec>();
        var counters = !IsRepaint ? null
            : list.Count == 0 ? Loc.Tr("keine", "none")
            : string.Join(", ", list.Select(c => c.Id).Take(4)) + (list.Count > 4 ? " …" : "");
        if (!BeginSection("gm.counters", Loc.Tr("Zähler-Anzeige", "Counter display"), counters, false, IconId.List)) return;
        Muted(Loc.Tr(
            "Zeigt Zählerstände der Karte im Spiel: eine Leiste oben („Sternsplitter 2/4“, solange die Bedingung gilt) und eine Meldung im Spiel-Protokoll bei ALLEN Spielern, sobald der Zähler steigt – egal ob ein Gespräch, eine Interaktion (E) oder ein Zonen-Auslöser mit add:name gezählt hat.",
            "Shows the map's counters in game: a bar at the top (“Star shards 2/4”, while the condition holds) and a message in the game log for ALL players as soon as the counter goes up – whether a conversation, an interaction (E) or a zone trigger counted with add:name."));
        for (var i = 0; i < list.Count; i++)
        {
            // The null id is replaced with an empty string on the spec itself. idx copies i so the
            // Remove closure keeps this row's index.
            var c = list[i]; c.Id ??= ""; var idx = i;
            Spacer(4);
            InCaption(Loc.Tr("Zähler „" + c.Id + "“", "Counter “" + c.Id + "”"));
            // Field ids embed the row index, so each counter's text fields keep their own focus
            // and draft text.
            var id = TextRow(Loc.Tr("Zähler", "Counter"), c.Id, "cnt" + i + "id");
            // A changed id is stored trimmed. Change(false, false, false) requests a plain commit
            // without a rebuild or live apply.
            if (id != c.Id) { c.Id = id.Trim(); Change(false, false, false); }
            // For the optional texts, an empty entry is stored as null, not as an empty string.
            var nm = TextRow(Loc.Tr("Name", "Name"), c.Name ?? "", "cnt" + i + "name"); if (nm != (c.Name ?? "")) { c.Name = nm.Length == 0 ? null : nm; Change(false, false, false); }
            var nmE = TextRow(Loc.Tr("Name (englisch)", "Name (English)"), c.NameEn ?? "", "cnt" + i + "nameEn"); if (nmE != (c.NameEn ?? "")) { c.NameEn = nmE.Length == 0 ? null : nmE; Change(false, false, false); }
            // The goal slider covers 0 to 30 and is rounded to a whole number; 0 means the counter
            // has no goal.
            var mx = Mathf.RoundToInt(Slider(Loc.Tr("Ziel (0 = ohne)", "Goal (0 = none)"), c.Max, 0, 30, "")); if (mx != c.Max) { c.Max = mx; Change(false, false, false); }
            // A condition of only whitespace is cleared to null, but other input is kept
            // untrimmed.
            var cond = TextRow(Loc.Tr("Sichtbar, wenn", "Visible when"), c.If ?? "", "cnt" + i + "if"); if (cond != (c.If ?? "")) { c.If = cond.Trim().Length == 0 ? null : cond; Change(false, false, false); }
            var hud = Toggle(Loc.Tr("Leiste oben zeigen", "Show bar at the top"), c.Hud); if (hud != c.Hud) { c.Hud = hud; Change(false, false, false); }
            var ann = Toggle(Loc.Tr("Meldung bei allen, wenn er steigt", "Message for everyone when it goes up"), c.Announce); if (ann != c.Announce) { c.Announce = ann; Change(false, false, false); }
            if (c.Announce)
            {
                var say = TextRow(Loc.Tr("Meldung", "Message"), c.Say ?? "", "cnt" + i + "say"); if (say != (c.Say ?? "")) { c.Say = say.Length == 0 ? null : say; Change(false, false, false); }
                var sayE = TextRow(Loc.Tr("Meldung (englisch)", "Message (English)"), c.SayEn ?? "", "cnt" + i + "sayEn"); if (sayE != (c.SayEn ?? "")) { c.SayEn = sayE.Length == 0 ? null : sayE; Change(false, false, false); }
                // The at-goal messages exist only when a goal is set.
                if (c.Max > 0)
                {
                    var done = TextRow(Loc.Tr("Am Ziel", "At the goal"), c.DoneSay ?? "", "cnt" + i + "done"); if (done != (c.DoneSay ?? "")) { c.DoneSay = done.Length == 0 ? null : done; Change(false, false, false); }
                    var doneE = TextRow(Loc.Tr("Am Ziel (englisch)", "At the goal (English)"), c.DoneSayEn ?? "", "cnt" + i + "doneEn"); if (doneE != (c.DoneSayEn ?? "")) { c.DoneSayEn = doneE.Length == 0 ? null : doneE; Change(false, false, false); }
                }
                // The preview uses a sample count of Max(1, Min(2, Max)). A goal of 0 or 1
                // previews count 1; a goal of 4 previews 2, e.g. "Name: 2/4".
                if (IsRepaint) Muted(Loc.Tr("So sieht es aus: ", "Looks like: ") + CounterHud.Message(c, Mathf.Max(1, Mathf.Min(2, c.Max)), Loc.En));
            }
            // The warning appears when the map's flag set has no "<id>#*" entry. The id is trimmed
            // before the lookup.
            if (!MapFlagSet(map).Contains(c.Id.Trim() + "#*")) Callout(Loc.Tr(
                "Nichts auf dieser Karte zählt „" + c.Id + "“ hoch (add:" + c.Id + " in Gespräch, Interaktion oder Zonen-Auslöser) – die Anzeige bleibt bei 0.",
                "Nothing on this map counts “" + c.Id + "” up (add:" + c.Id + " in a conversation, interaction or zone trigger) – the display stays at 0."), CalloutKind.Warn);
            // Removal goes through Alter with the captured index rather than changing the list
            // during the loop.
            if (Button(Loc.Tr("Entfernen", "Remove"), Btn.Danger, IconId.Trash, null, 28f)) Alter(l => l.RemoveAt(idx));
        }
        Spacer(6);
        // Offers only counters found by DlgAllCounters that have no entry on the map yet, compared
        // by exact id.
        var deriv = DlgAllCounters().Where(k => !list.Any(c => c.Id == k)).ToList();
        if (deriv.Count > 0)
        {
            InCaption(Loc.Tr("Zähler dieser Karte anzeigen", "Show a counter of this map"), Loc.Tr("Anklicken legt einen Eintrag an.", "Click to add an entry."));
            // Clicking a chip adds a spec with only the id set; every other field keeps its
            // default.
            Chips(deriv, k => k, _ => false, k => { Alter(l => l.Add(new CounterSpec { Id = k })); Flash(Loc.Tr("Zähler „" + k + "“ wird angezeigt.", "Counter “" + k + "” is shown.")); });
        }
        else if (list.Count == 0) Muted(Loc.Tr(
            "Noch kein Zähler auf der Karte – zählen geht mit add:name (Gespräch › „+ Was passiert?“ › Zähler +1, Interaktion (E), Zonen-Auslöser).",
            "No counter on this map yet – count with add:name (conversation › “+ What happens?” › counter +1, interaction (E), zone trigger)."));
        Hint(Loc.Tr(
            "Platzhalter in Meldungen: {name} {n} {max} {left}. Leer = „Name: 2/4“, am Ziel „… – vollständig!“. „Sichtbar, wenn“ nimmt Merker und Zähler wie „Nur sichtbar, wenn …“ (z. B. flag:p1_da & !flag:p2_da = nur auf diesem Planeten).",
            "Placeholders in messages: {name} {n} {max} {left}. Empty = “Name: 2/4”, at the goal “… – complete!”. “Visible when” takes flags and counters like “Only visible when …” (e.g. flag:p1_da & !flag:p2_da = only on this planet)."));
        EndSection();
    }

    //  Zustand
    internal static void ToggleHelp() => _helpToggleRequested = true;

    internal static EditorUi Current
    {
        get
        {
            // Yields a UI only while an EditorMode instance exists and its EditorUi component is
            // enabled; otherwise null.
            var ui = EditorMode.Instance != null ? EditorMode.Instance.GetComponent<EditorUi>() : null;
            return ui != null && ui.enabled ? ui : null;
        }
    }
    /// <summary>
    /// Looks up the EditorTools component on first use and caches it; a missing component is looked
    /// up again on later calls.
    /// </summary>
    private EditorTools Tools => _toolsRef != null ? _toolsRef : (_toolsRef = GetComponent<EditorTools>());

    private void OnEnable() => Loc.Changed += OnLanguageChanged;
    /// <summary>
    /// Disabling also closes the quit dialog, so it is not open when the editor is enabled again.
    /// </summary>
    private void OnDisable() { Loc.Changed -= OnLanguageChanged; _quitDialog = false; }

    /// <summary>Ein Dialog über dem Editor (Tastenkürzel-Hilfe, Verlassen-Bestätigung).</summary>
    internal static bool ModalOpen => Current is { } ui && (ui._quitDialog || ui._showHelp);

    /// <summary>
    /// Like ModalOpen, this is false whenever Current is null, e.g. while the UI component is
    /// disabled.
    /// </summary>
    internal static bool QuitDialogOpen => Current is { } ui && ui._quitDialog;

    /// <summary>Beschriftungen hängen von der Sprache ab (Loc.Tr) — beim Umschalten
    /// die Palette neu aufbauen.</summary>
    private void OnLanguageChanged() => _paletteDirty = true;

    /// <summary>Maus über irgendeinem Forge-Fenster (Editor oder Galerie)?</summary>
    internal static bool IsOverPanel(Vector2 screen)
    {
        // The panel rectangles are recorded in virtual GUI units. Input-system screen positions
        // have their origin at the bottom left, so x and y are divided by the scale and y is
        // flipped.
        var ui = Current;
        if (ui == null) return false;
        if (LorviNex.Airport.WorkshopPanel.IsOpen) return true; // ganzer Schirm
        var s = ui._scale <= 0f ? 1f : ui._scale;
        // Example: scale 1.5, screen height 1080, point (300, 900) becomes (200, 120).
        var vp = new Vector2(screen.x / s, (Screen.height - screen.y) / s);
        // An open help, quit dialog or popup counts as covering the whole screen.
        var over = ui._showHelp || ui._quitDialog || ui._popup != null
                   || ui._leftRect.Contains(vp) || ui._rightRect.Contains(vp)
                   || ui._topRect.Contains(vp) || ui._bottomRect.Contains(vp)
                   || ui._cubeRect.Contains(vp);
        // The shape and vegetation bars count only while shown, because their stored rectangles
        // can be out of date when hidden.
        return over || (ui._shapeBarShown && ui._shapeRect.Contains(vp))
                    || (ui._vegShown && ui._vegRect.Contains(vp));
    }

    private Vector2 MouseVirtual()
    {
        var m = Mouse.current;
        // Without a mouse device, the IMGUI event position is used; it is already in GUI
        // coordinates and is not divided by the scale.
        if (m == null) return Event.current != null ? Event.current.mousePosition : Vector2.zero;
        var p = m.position.ReadValue();
        return new Vector2(p.x / _scale, (Screen.height - p.y) / _scale);
    }

    private void OnGUI()
    {
        var fr = Bridge.DebugFrames.Begin(); var fm = Bridge.DebugFrames.BeginMem();
        // The finally block makes sure both debug measurements are closed even when drawing
        // throws.
        try { OnGUIInner(); }
        finally
        {
            Bridge.DebugFrames.End("EditorUi.OnGUI", fr);
            Bridge.DebugFrames.EndMem("EditorUi.OnGUI", fm);
        }
    }

    private void OnGUIInner()
    {
        // Die Galerie liegt über dem Editor — dann zeichnet der Editor nichts.
        if (LorviNex.Airport.WorkshopPanel.IsOpen) return;
        // The disposable scope from Loc.UiNumbers lasts for the whole frame, until the method
        // returns.
        using var _nums = Loc.UiNumbers();
        var _f = Bridge.DebugFrames.Begin(); var _b = Bridge.DebugFrames.BeginMem();
        Styles();
        Bridge.DebugFrames.End("ui.Styles", _f);
        Bridge.DebugFrames.EndMem("ui.Styles", _b);
        var oldSkin = GUI.skin;
        // The editor skin is swapped in here and the previous skin is put back near the end of the
        // method.
        GUI.skin = _skin;
        if (TextProbeRequested && Event.current.type == EventType.Repaint) RunTextProbe();

        // Per-frame state is reset before any drawing, so values from the previous event do not
        // carry over.
        _slSeen.Clear(); _numScope = ""; _hoverBlocked = false;
        _scale = UiPrefs.Scale;
        // The virtual width and height are the screen size divided by the scale. All layout below
        // works in these units.
        _vw = Screen.width / _scale;
        _vh = Screen.height / _scale;

        // Seitenleisten: bevorzugte Breite, wird auf sehr schmalen Fenstern proportional
        // verkleinert, damit der Spielbereich nie verschwindet.
        _leftW = Mathf.Clamp(_vw * 0.19f, 300, 400);
        _rightW = Mathf.Clamp(_vw * 0.22f, 340, 460);
        // Example: virtual width 900 gives widths 300 and 340, leaving 260. The factor is max(0.6,
        // 540/640) = 0.84375, giving 253.1 and 286.9 and leaving exactly 360. At width 600 the
        // factor stops at 0.6, so the view gets only 216.
        if (_vw - _leftW - _rightW < 360)
        {
            var k = Mathf.Max(0.6f, (_vw - 360) / (_leftW + _rightW));
            _leftW *= k; _rightW *= k;
        }
        _topRect = new Rect(0, 0, _vw, TopH);
        _leftRect = new Rect(0, TopH, _leftW, _vh - TopH - BotH);
        _rightRect = new Rect(_vw - _rightW, TopH, _rightW, _vh - TopH - BotH);
        _bottomRect = new Rect(0, _vh - BotH, _vw, BotH);
        _viewRect = new Rect(_leftW, TopH, _vw - _leftW - _rightW, _vh - TopH - BotH);

        var focused = GuiFocus.Name() ?? "";
        // Every control named with "forge_" counts as a text field. While one has focus, the
        // editor's own key handling below steps back.
        TextFieldFocused = focused.StartsWith("forge_", StringComparison.Ordinal);
        // ToggleHelp is static and only sets a flag. The flip happens here, on the live instance,
        // during a GUI event.
        if (_helpToggleRequested) { _helpToggleRequested = false; _showHelp = !_showHelp; }
        if (UnfocusRequested)
        {
            UnfocusRequested = false;
            // Both the named focus and the keyboard control are cleared, and the local copy of the
            // name is reset to match.
            GUI.FocusControl(null);
            GUIUtility.keyboardControl = 0;
            focused = "";
            TextFieldFocused = false;
        }
        HpReleaseSearch();
        // Runs before any drawing, so dropped drafts are not shown in this frame.
        DropStaleEdits(ref focused);
        var e = Event.current;
        // Tab schaltet die Raumform bzw. die Form des Werkzeugs weiter.
        if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Tab || e.character == '\t'))
            if (!TextFieldFocused) { var tt = Tools;
                // With the rock-room tool active, Tab cycles the room shape; otherwise it cycles
                // the shape of a shape tool.
                if (e.keyCode == KeyCode.Tab && tt != null && tt.Current == EditorTools.Tool.RockRoom) tt.CycleRoomShape();
                else if (e.keyCode == KeyCode.Tab && tt != null && tt.ShapeTool) tt.CycleShape(); e.Use(); }
        // Ctrl+S bei fokussiertem Textfeld schlucken — das Textfeld würde daraus sonst ein „s" tippen.
        if (TextFieldFocused && e.type == EventType.KeyDown && e.control
            && (e.keyCode == KeyCode.S || e.character == 's' || e.character == 'S' || e.character == '\x13')) e.Use();
        // ESC bricht die aktive Aktion ab.
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
        {
            // Escape closes only one thing per press, in this order: text focus, popup, drag, quit
            // dialog, help.
            if (TextFieldFocused) { GUI.FocusControl(null); e.Use(); }
            else if (_popup != null) { _popup = null; e.Use(); }
            else if (_dragActive || _dragArmed) { CancelDrag(); e.Use(); }
            else if (_quitDialog) { _quitDialog = false; e.Use(); }
            else if (_showHelp) { _showHelp = false; e.Use(); }
        }

        // The world overlay is drawn with the identity matrix, in real screen pixels, before the
        // scale is applied.
        GUI.matrix = Matrix4x4.identity;
        var frWo = Bridge.DebugFrames.Begin(); var fmWo = Bridge.DebugFrames.BeginMem();
        DrawWorldOverlay();
        Bridge.DebugFrames.End("ui.WorldOverlay", frWo);
        Bridge.DebugFrames.EndMem("ui.WorldOverlay", fmWo);

        // Everything after this is drawn in virtual units scaled by _scale.
        GUI.matrix = Matrix4x4.Scale(new Vector3(_scale, _scale, 1));
        _tipNow = null;
        PopupInput();
        var m = Mouse.current;
        _hoverBlocked = false;
        // While the mouse is over an open popup, the panels drawn below are told to ignore hover.
        if (_popup != null && _popupItems != null && _popupRect.Contains(e.mousePosition)) _hoverBlocked = true;
        var modal = _showHelp || _quitDialog;
        var _en = GUI.enabled;
        // While a modal is open, the panels are drawn disabled. GUI.enabled is restored before the
        // modals, so the dialogs themselves stay usable.
        if (modal) GUI.enabled = false;
        DrawPanel(_topRect, false);
        var frTop = Bridge.DebugFrames.Begin(); var fmTop = Bridge.DebugFrames.BeginMem();
        DrawTop();
        Bridge.DebugFrames.End("ui.Top", frTop);
        Bridge.DebugFrames.EndMem("ui.Top", fmTop);
        DrawPanel(_leftRect, true);
        var frL = Bridge.DebugFrames.Begin(); var fmL = Bridge.DebugFrames.BeginMem();
        DrawLeft();
        Bridge.DebugFrames.End("ui.Left", frL);
        Bridge.DebugFrames.EndMem("ui.Left", fmL);
        DrawPanel(_rightRect, true);
        var frR = Bridge.DebugFrames.Begin(); var fmR = Bridge.DebugFrames.BeginMem();
        DrawRight();
        Bridge.DebugFrames.End("ui.Right", frR);
        Bridge.DebugFrames.EndMem("ui.Right", fmR);
        DrawPanel(_bottomRect, false);
        var frBo = Bridge.DebugFrames.Begin(); var fmBo = Bridge.DebugFrames.BeginMem();
        DrawBottom();
        Bridge.DebugFrames.End("ui.Bottom", frBo);
        Bridge.DebugFrames.EndMem("ui.Bottom", fmBo);
        var frCu = Bridge.DebugFrames.Begin(); var fmCu = Bridge.DebugFrames.BeginMem();
        DrawViewCube();
        Bridge.DebugFrames.End("ui.ViewCube", frCu);
        Bridge.DebugFrames.EndMem("ui.ViewCube", fmCu);
        var frSh = Bridge.DebugFrames.Begin(); var fmSh = Bridge.DebugFrames.BeginMem();
        DrawShapeBar();
        Bridge.DebugFrames.End("ui.ShapeBar", frSh);
        Bridge.DebugFrames.EndMem("ui.ShapeBar", fmSh);
        DrawVegetationBar();

        // The enabled state and hover blocking are restored before the overlays that must react to
        // input.
        GUI.enabled = _en;
        _hoverBlocked = false;

        var frTo = Bridge.DebugFrames.Begin(); var fmTo = Bridge.DebugFrames.BeginMem();
        DrawToast();
        Bridge.DebugFrames.End("ui.Toast", frTo);
        Bridge.DebugFrames.EndMem("ui.Toast", fmTo);
        // IMGUI draws in call order, so the toast, dialogs, popup, drag badge and tooltip come
        // after the panels and appear on top of them.
        if (_showHelp) DrawHelpModal();
        if (_quitDialog) DrawQuitDialog();
        UpdateDragPlacing();
        // Drag placement is updated and finished after the panels have recorded this frame's
        // rectangles and hover state.
        FinishDrag();
        var frPo = Bridge.DebugFrames.Begin(); var fmPo = Bridge.DebugFrames.BeginMem();
        DrawPopup();
        Bridge.DebugFrames.End("ui.Popup", frPo);
        Bridge.DebugFrames.EndMem("ui.Popup", fmPo);
        var frDr = Bridge.DebugFrames.Begin(); var fmDr = Bridge.DebugFrames.BeginMem();
        DrawDragBadge();
        Bridge.DebugFrames.End("ui.DragBadge", frDr);
        Bridge.DebugFrames.EndMem("ui.DragBadge", fmDr);
        var frTt = Bridge.DebugFrames.Begin(); var fmTt = Bridge.DebugFrames.BeginMem();
        DrawTooltip();
        Bridge.DebugFrames.End("ui.Tooltip", frTt);
        Bridge.DebugFrames.EndMem("ui.Tooltip", fmTt);

        GUI.matrix = Matrix4x4.identity;
        GUI.skin = oldSkin;
        // Zahlenfeld übernehmen, sobald sein Fokus endet.
        if (_focusedLastFrame != focused && _focusedLastFrame.StartsWith("forge_num_", StringComparison.Ordinal))
            ApplyEdit(_focusedLastFrame);
        // A numeric field is applied in the frame its focus ends. That needs last frame's name, so
        // it is stored only after the comparison.
        _focusedLastFrame = focused;
        // Applied markers are cleared on a Repaint once more than one frame has passed since
        // _appliedFrame.
        if (_applied.Count > 0 && e.type == EventType.Repaint && Time.frameCount > _appliedFrame + 1)
            _applied.Clear();

        if (_later.Count > 0 && e.type != EventType.Layout)
        {
            // The queue is copied and cleared before running, so actions that queue more work run
            // on a later event. Layout events are skipped.
            var acts = _later.ToArray(); _later.Clear(); foreach (var a in acts) a();
        }

        // A live apply runs as soon as it is requested, without waiting for the mouse button to be
        // released.
        if (_pendingLive) { _pendingLive = false; EditorSession.ApplyLive(); }
        if (_pendingCommit && e.type == EventType.Repaint)
        {
            // Commit erst, wenn die linke Maustaste losgelassen ist.
            if (m == null || !m.leftButton.isPressed)
            { _pendingCommit = false;
                // The flags are read and reset before the session call, so requests made during
                // the commit count toward the next one. A rebuild request leads to
                // CommitAndRebuild with the full flag; otherwise a plain Commit runs.
                var hadFull = _pendingFull;
                var hadRebuild = _pendingRebuild;
                _pendingFull = false; _pendingRebuild = false;
                if (hadRebuild) EditorSession.CommitAndRebuild(hadFull); else EditorSession.Commit(); }
        }
    }

    private void DropStaleEdits(ref string focused)
    {
        // The check runs only on Layout events, and the remembered selection and tab are updated
        // here too.
        if (Event.current.type != EventType.Layout) return; // einmal je Frame genügt
        // Only the first selected item is compared, so changes deeper in a multi-selection are not
        // noticed here.
        var sel = EditorSession.HasSelection ? EditorSession.Selection[0] : (Sel?)null;
        var selChanged = !Nullable.Equals(sel, _numSel);
        var tabChanged = _leftTab != _numTab;
        _numSel = sel; _numTab = _leftTab;
        // Auswahl- bzw. Reiterwechsel verwirft offene Zahlenfeld-Entwürfe der jeweiligen Seite.
        if (selChanged) DropEditsWith("forge_num_R", ref focused);
        if (tabChanged) DropEditsWith("forge_num_L", ref focused);
    }

    private void DropEditsWith(string prefix, ref string focused)
    {
        // Drafts are dropped by prefix. If the focused control matches, focus is cleared so its
        // draft text is not shown again.
        if (focused.StartsWith(prefix, StringComparison.Ordinal)) { GUI.FocusControl(null); focused = ""; TextFieldFocused = false; }
        // Clearing the remembered name keeps OnGUIInner from applying a draft that has just been
        // dropped.
        if (_focusedLastFrame.StartsWith(prefix, StringComparison.Ordinal)) _focusedLastFrame = "";
        // The matching keys are copied into a list first, because a dictionary cannot be changed
        // while it is being enumerated.
        foreach (var k in _edits.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList()) _edits.Remove(k);
        foreach (var k in _applied.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList()) _applied.Remove(k);
    }

    /// <summary>
    /// The flags only OR together until the commit, so one frame with mixed edits keeps the
    /// strongest request. Defaults to a rebuild, while the counter page passes false for all three
    /// to get a plain commit. The other names are how single pieces put the same requests:
    /// refresh, refreshMap and refreshOnly ask for a live apply; objects and geometry both false,
    /// needsRebuild false or refreshOnly ask for no rebuild; the rest describe the edit and change
    /// nothing.
    /// </summary>
    private void Change(bool live = false, bool full = false, bool rebuild = true, bool after = false, bool bounds = false,
        bool objects = true, bool geometry = true, bool refresh = false, bool resurface = false, bool refreshOnly = false,
        bool moved = false, bool markDirty = true, bool refreshMap = false, bool structStats = true, bool writesFile = true,
        bool graph = true, bool heavy = true, bool topology = true, bool land = false, bool zoneType = false,
        bool needsRebuild = true, bool later = true, bool resync = true)
    { _pendingCommit = true; _pendingLive |= live || refresh || refreshMap || refreshOnly; _pendingFull |= full; _pendingRebuild |= rebuild && (objects || geometry) && needsRebuild && !refreshOnly; }

    private void DrawPanel(Rect r, bool side)
    {
        // Only Repaint events draw here, so layout and input events skip the texture calls.
        if (!IsRepaint) return;
        GUI.DrawTexture(r, _panelTex);
        var old = GUI.color; GUI.color = Pal.Line;
        // Side panels get a one-pixel line on their inner edge: at the right for the left panel (x
        // < 1), at the left otherwise. The top and bottom bars use the same rule on y.
        if (side)
            GUI.DrawTexture(r.x < 1 ? new Rect(r.xMax - 1, r.y, 1, r.height)
                                    : new Rect(r.x, r.y, 1, r.height), Texture2D.whiteTexture);
        else
            GUI.DrawTexture(r.y < 1 ? new Rect(r.x, r.yMax - 1, r.width, 1)
                                    : new Rect(r.x, r.y, r.width, 1), Texture2D.whiteTexture);
        // The previous GUI color is restored so the line color does not leak into later drawing.
        GUI.color = old;
    }

    /// <summary>
    /// Builds the top-bar separator entry. It is marked enabled, so it is not drawn as a disabled
    /// item.
    /// </summary>
    private static TopItem Sep() => new TopItem { Separator = true, Enabled = true };
}
