/*
 * Builds the themed IMGUI skin, its fonts, its procedurally drawn textures and the named GUIStyles
 * the editor UI draws with, and draws tinted icons from a per-id texture cache. Styles() does
 * nothing while the skin and panel texture still exist. Otherwise it picks fonts with FindFont,
 * clones GUI.skin, and paints rounded 9-slice textures with Rounded, RoundedKnob and Solid. It
 * then overrides the skin's base styles and derives the named styles from those overrides, so the
 * derived ones must be built after the base ones. Icon draws through IconTex, which rasterizes
 * each shape at 48 px and keeps it in _icons until the next rebuild.
 */
using System;
using System.Linq;
using UnityEngine;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    // ---------------- styles & palette ----------------

    private void Styles()
    {
        // A destroyed texture or skin compares equal to null in Unity, so checking them alongside
        // the flag rebuilds everything if the objects were lost even though _stylesReady is still
        // true.
        if (_stylesReady && _panelTex != null && _skin != null) return;
        // Set before building, so a call made while this body runs does not start a second
        // rebuild.
        _stylesReady = true;
        // A rebuilt skin also drops the cached icons and the lazily built text styles.
        _icons.Clear();
        _btnText = null;
        _inspectorNameStyle = null;
        // Either font can be null; the title falls back to the body font, and with no body font
        // the cloned skin keeps its own default font.
        _fontBody = FindFont(body: true);
        _fontTitle = FindFont(body: false) ?? _fontBody;
        // Work on a copy so the global GUI.skin stays untouched; HideAndDontSave keeps the copy
        // out of the hierarchy and out of saved scenes.
        _skin = Instantiate(GUI.skin);
        _skin.hideFlags = HideFlags.HideAndDontSave;
        if (_fontBody != null) _skin.font = _fontBody;
        _panelTex = Solid(Pal.Bg);
        // Rounded textures are 2r+3 px square, so radius 4 gives an 11×11 texture; the RectOffset
        // borders used below (5 px here) are the 9-slice corners that keep the rounding from
        // stretching.
        var fieldTex = Rounded(Pal.Inset, Pal.Line, 4);
        var fieldFocusTex = Rounded(Pal.Inset, Pal.Accent, 4);
        var buttonTex = Rounded(Pal.Bg3, Pal.Line, 5);
        var buttonHoverTex = Rounded(Pal.Hover, new Color(0.45f, 0.39f, 0.33f), 5);
        var buttonActiveTex = Rounded(Pal.Inset, Pal.Line, 5);
        var primaryTex = Rounded(Pal.Accent, new Color(0.8f, 0.55f, 0.18f), 5);
        var primaryHoverTex = Rounded(Pal.AccentHover, new Color(0.85f, 0.6f, 0.22f), 5);
        var cardTex = Rounded(Pal.Bg2, Pal.LineSoft, 7);
        var sectionTex = Rounded(Pal.Bg2, Pal.LineSoft, 6);
        var sectionHoverTex = Rounded(Pal.Hover, Pal.Line, 6);
        // A border colour with zero alpha means the edge band fades to nothing, leaving only a
        // soft translucent fill.
        var hoverTex = Rounded(new Color(1f, 1f, 1f, 0.06f), new Color(0f, 0f, 0f, 0f), 4);
        var rowActiveTex = Rounded(new Color(0.973f, 0.702f, 0.267f, 0.2f), new Color(0.973f, 0.702f, 0.267f, 0.55f), 4);
        var tooltipTex = Rounded(Pal.Paper, new Color(0.62f, 0.52f, 0.4f), 6);
        var keyTex = Rounded(new Color(0f, 0f, 0f, 0.35f), new Color(1f, 1f, 1f, 0.16f), 3);
        var dangerTex = Rounded(new Color(0.42f, 0.16f, 0.13f), Pal.Red, 5);
        var dangerHoverTex = Rounded(new Color(0.52f, 0.2f, 0.16f), Pal.Red, 5);
        var menuHoverTex = Rounded(Pal.AccentSoft, new Color(0f, 0f, 0f, 0f), 4);
        var sliderTrackTex = Rounded(Pal.Inset, Pal.Line, 3);
        var sliderKnobTex = RoundedKnob(Pal.Accent, 7);

        // Rich text is on for labels, so markup in label strings is rendered rather than shown
        // literally.
        _skin.label = new GUIStyle(_skin.label) { fontSize = BodySize, richText = true, wordWrap = true, normal = { textColor = Pal.Text }, padding = new RectOffset(0, 0, 2, 2) };
        _skin.textField = new GUIStyle(_skin.textField)
        {
            fontSize = BodySize, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(7, 7, 4, 4),
            border = new RectOffset(5, 5, 5, 5),
            normal = { background = fieldTex, textColor = Pal.Text }, hover = { background = fieldTex, textColor = Pal.Text },
            focused = { background = fieldFocusTex, textColor = Pal.Text }, active = { background = fieldFocusTex, textColor = Pal.Text },
            onNormal = { background = fieldTex, textColor = Pal.Text }, onFocused = { background = fieldFocusTex, textColor = Pal.Text },
            clipping = TextClipping.Clip, wordWrap = false,
        };
        // Copies the textField that was just themed, so text areas share its backgrounds and focus
        // colours and differ only in wrapping and top-left anchoring.
        _skin.textArea = new GUIStyle(_skin.textField) { wordWrap = true, alignment = TextAnchor.UpperLeft };
        // The on* states switch to the amber primary plate, so anything drawn with this style in
        // its "on" state reads as selected.
        _skin.button = new GUIStyle(_skin.button)
        {
            fontSize = BodySize, richText = true, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(9, 9, 5, 5),
            border = new RectOffset(6, 6, 6, 6),
            normal = { background = buttonTex, textColor = Pal.Text }, hover = { background = buttonHoverTex, textColor = Pal.Text },
            active = { background = buttonActiveTex, textColor = Pal.Text }, focused = { background = buttonTex, textColor = Pal.Text },
            onNormal = { background = primaryTex, textColor = Pal.AccentInk }, onHover = { background = primaryHoverTex, textColor = Pal.AccentInk },
            onActive = { background = primaryTex, textColor = Pal.AccentInk },
            clipping = TextClipping.Clip, wordWrap = false,
            margin = new RectOffset(2, 2, 2, 2),
        };
        _skin.box = new GUIStyle(_skin.box) { normal = { background = cardTex, textColor = Pal.Text }, border = new RectOffset(8, 8, 8, 8), padding = new RectOffset(8, 8, 8, 8) };
        // Thin themed scrollbar on the right edge; the horizontal one is hidden.
        var sbTex = Rounded(new Color(0f, 0f, 0f, 0.25f), new Color(0f, 0f, 0f, 0f), 3);
        var sbThumbTex = Rounded(new Color(0.45f, 0.39f, 0.33f, 0.9f), new Color(0f, 0f, 0f, 0f), 3);
        // An 8 px track; the left margin keeps it off the scrolled content.
        _skin.verticalScrollbar = new GUIStyle(_skin.verticalScrollbar)
        {
            fixedWidth = 8f,
            normal = { background = sbTex },
            border = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0),
        };
        _skin.verticalScrollbarThumb = new GUIStyle(_skin.verticalScrollbarThumb)
        {
            fixedWidth = 8f,
            normal = { background = sbThumbTex },
            hover = { background = sbThumbTex },
            active = { background = sbThumbTex },
            border = new RectOffset(3, 3, 3, 3),
        };
        // New styles without backgrounds and with zero fixed size collapse the arrow buttons and
        // the whole horizontal scrollbar, so they take no space and draw nothing.
        _skin.verticalScrollbarUpButton = new GUIStyle { fixedWidth = 0f, fixedHeight = 0f };
        _skin.verticalScrollbarDownButton = new GUIStyle { fixedWidth = 0f, fixedHeight = 0f };
        _skin.horizontalScrollbar = new GUIStyle { fixedHeight = 0f };
        _skin.horizontalScrollbarThumb = new GUIStyle { fixedHeight = 0f };
        _skin.horizontalScrollbarLeftButton = new GUIStyle { fixedWidth = 0f, fixedHeight = 0f };
        _skin.horizontalScrollbarRightButton = new GUIStyle { fixedWidth = 0f, fixedHeight = 0f };
        // The horizontal slider: a thin rounded track with a round amber knob.
        _skin.horizontalSlider = new GUIStyle(_skin.horizontalSlider)
        {
            fixedHeight = 6f,
            normal = { background = sliderTrackTex },
            border = new RectOffset(3, 3, 3, 3),
            margin = new RectOffset(4, 4, 9, 9), padding = new RectOffset(0, 0, 0, 0), overflow = new RectOffset(0, 0, 0, 0),
        };
        // The knob is 14 px square on a 6 px track; the 4 px top and bottom overflow lets it draw
        // beyond its layout rect.
        _skin.horizontalSliderThumb = new GUIStyle(_skin.horizontalSliderThumb)
        {
            fixedWidth = 14f,
            fixedHeight = 14f,
            normal = { background = sliderKnobTex },
            hover = { background = sliderKnobTex },
            active = { background = sliderKnobTex },
            border = new RectOffset(0, 0, 0, 0), overflow = new RectOffset(0, 0, 4, 4), padding = new RectOffset(0, 0, 0, 0),
        };
        // A fresh style with zero padding, so scroll areas add no inset around their content.
        _skin.scrollView = new GUIStyle { padding = new RectOffset(0, 0, 0, 0) };
        // Amber cursor and a translucent amber text selection.
        _skin.settings.cursorColor = Pal.Accent;
        _skin.settings.selectionColor = new Color(0.973f, 0.702f, 0.267f, 0.35f);
        _skin.settings.doubleClickSelectsWord = true;

        // From here on styles copy the already-overridden skin styles, so these lines must stay
        // after the overrides above or they would inherit the stock look.
        _label = new GUIStyle(_skin.label);
        _labelBold = new GUIStyle(_label) { fontStyle = FontStyle.Bold };
        _hint = new GUIStyle(_label) { fontSize = HintSize, normal = { textColor = Pal.Muted }, padding = new RectOffset(0, 0, 1, 3) };
        // Headings clip instead of wrapping, so a long heading stays on one line.
        _heading = new GUIStyle(_label)
        {
            fontSize = HintSize, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip,
            normal = { textColor = new Color(0.91f, 0.77f, 0.54f) }, padding = new RectOffset(0, 0, 4, 2),
        };
        // Brand = the title font in amber; bold only when no title font was found.
        _brand = new GUIStyle(_label)
        {
            font = _fontTitle, fontSize = 17, fontStyle = _fontTitle != null ? FontStyle.Normal : FontStyle.Bold,
            wordWrap = false, alignment = TextAnchor.MiddleLeft,
            normal = { textColor = Pal.Accent },
        };
        // Tabs start transparent and gain the soft hover plate only on hover or press; the icon
        // sits left of the text.
        _tab = new GUIStyle(_skin.button)
        {
            fontSize = SmallSize, fontStyle = FontStyle.Bold,
            normal = { background = null, textColor = Pal.Muted },
            hover = { background = hoverTex, textColor = Pal.Text }, active = { background = hoverTex, textColor = Pal.Text },
            padding = new RectOffset(4, 4, 4, 4), margin = new RectOffset(0, 0, 0, 0),
            imagePosition = ImagePosition.ImageLeft,
        };
        // The selected tab takes the card plate and amber text, and hover keeps that look so it
        // does not flicker back.
        _tabActive = new GUIStyle(_tab)
        {
            normal = { background = cardTex, textColor = Pal.Accent },
            hover = { background = cardTex, textColor = Pal.Accent },
        };
        // Same plate as the skin box, with only vertical spacing between cards.
        _card = new GUIStyle(_skin.box) { margin = new RectOffset(0, 0, 2, 4) };
        // Open/closed folders differ only in text color.
        _section = new GUIStyle(_skin.button)
        {
            alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold, fontSize = SmallSize,
            padding = new RectOffset(28, 10, 5, 5),
            normal = { background = sectionTex, textColor = Pal.Text },
            hover = { background = sectionHoverTex, textColor = Pal.Text },
            active = { background = sectionTex, textColor = Pal.Text },
            border = new RectOffset(7, 7, 7, 7),
        };
        // The open variant keeps the closed backgrounds; only the normal and hover text colours
        // turn amber.
        _sectionOpen = new GUIStyle(_section) { normal = { background = sectionTex, textColor = Pal.Accent }, hover = { background = sectionHoverTex, textColor = Pal.Accent } };
        // Active chips carry the solid amber fill with a dark mark.
        _chip = new GUIStyle(_skin.button) { fontSize = SmallSize, padding = new RectOffset(6, 6, 3, 3) };
        // Active chips use the same amber plate as the primary button, with dark ink in every
        // state.
        _chipActive = new GUIStyle(_chip) { normal = { background = primaryTex, textColor = Pal.AccentInk }, hover = { background = primaryHoverTex, textColor = Pal.AccentInk }, active = { background = primaryTex, textColor = Pal.AccentInk } };
        _primary = new GUIStyle(_skin.button) { fontStyle = FontStyle.Bold, normal = { background = primaryTex, textColor = Pal.AccentInk }, hover = { background = primaryHoverTex, textColor = Pal.AccentInk }, active = { background = primaryTex, textColor = Pal.AccentInk } };
        _danger = new GUIStyle(_skin.button) { normal = { background = dangerTex, textColor = Pal.Text }, hover = { background = dangerHoverTex, textColor = Pal.Text }, active = { background = dangerTex, textColor = Pal.Text } };
        // Ghost buttons stay transparent until hovered.
        _ghost = new GUIStyle(_skin.button) { normal = { background = null, textColor = Pal.Text }, hover = { background = hoverTex, textColor = Pal.Text }, active = { background = hoverTex, textColor = Pal.Text }, border = new RectOffset(5, 5, 5, 5) };
        // Shortcut glyphs as little chips.
        _key = new GUIStyle(_label)
        {
            fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false,
            normal = { background = keyTex, textColor = Pal.Muted }, border = new RectOffset(4, 4, 4, 4), padding = new RectOffset(4, 4, 1, 1),
        };
        // The tooltip plate: dark ink on a paper panel.
        _tooltip = new GUIStyle(_label)
        {
            fontSize = SmallSize, normal = { background = tooltipTex, textColor = Pal.PaperInk },
            border = new RectOffset(7, 7, 7, 7), padding = new RectOffset(10, 10, 7, 8), wordWrap = true,
        };
        // Toasts reuse the tooltip plate with larger text and more padding.
        _toast = new GUIStyle(_tooltip) { fontSize = BodySize, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(16, 14, 9, 10) };
        // Labels anchored to world objects.
        _worldLabel = new GUIStyle(_label)
        {
            fontSize = SmallSize,
            fontStyle = FontStyle.Bold, wordWrap = false, alignment = TextAnchor.MiddleCenter,
            clipping = TextClipping.Overflow, normal = { textColor = Color.white },
        };
        // Left-aligned row name and a smaller, muted, right-aligned detail.
        _rowLabel = new GUIStyle(_label)
        {
            wordWrap = false,
            clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(0, 0, 0, 0),
        };
        // Inherits the row label's no-wrap clipping, so a long detail is cut rather than pushed
        // onto a second line.
        _rowDetail = new GUIStyle(_rowLabel)
        {
            fontSize = HintSize, alignment = TextAnchor.MiddleRight, normal = { textColor = Pal.Muted },
        };
        // Copies the themed text field, with narrower side padding for centred short values.
        _fieldCenter = new GUIStyle(_skin.textField)
        {
            alignment = TextAnchor.MiddleCenter, padding = new RectOffset(3, 3, 4, 4),
        };
        _placeholder = new GUIStyle(_rowLabel) { normal = { textColor = Pal.Muted } };
        // Status text is a smaller, muted row label.
        _status = new GUIStyle(_rowLabel)
        {
            fontSize = SmallSize, normal = { textColor = Pal.Muted },
        };
        // Badges: a key chip on the amber plate with dark ink.
        _badge = new GUIStyle(_key) { normal = { background = primaryTex, textColor = Pal.AccentInk } };
        // Menu list items: transparent, soft amber on hover.
        _menuItem = new GUIStyle(_skin.button)
        {
            alignment = TextAnchor.MiddleLeft, normal = { background = null, textColor = Pal.Text },
            hover = { background = menuHoverTex, textColor = Pal.Text }, active = { background = menuHoverTex, textColor = Pal.Text },
            padding = new RectOffset(10, 10, 5, 5), margin = new RectOffset(0, 0, 0, 0),
            imagePosition = ImagePosition.ImageLeft,
        };
        // The world pill: a translucent dark rounded capsule with a faint rim.
        _worldPill = new GUIStyle
        {
            normal = { background = Rounded(new Color(0.07f, 0.06f, 0.05f, 0.66f), new Color(1f, 1f, 1f, 0.1f), 5) },
            border = new RectOffset(6, 6, 6, 6),
        };
        // The knob of the switch inside that pill: a pale round disc.
        _switchKnob = new GUIStyle
        {
            normal = { background = RoundedKnob(new Color(0.96f, 0.93f, 0.87f), 6) },
        };
        // The card plate with inset padding for a highlighted note.
        _callout = new GUIStyle(_label)
        {
            fontSize = SmallSize, normal = { background = cardTex, textColor = Pal.Text },
            border = new RectOffset(8, 8, 8, 8), padding = new RectOffset(12, 10, 7, 8),
        };
        // Plain copies, so callers can read these styles by name without touching the skin's own
        // instances.
        _button = new GUIStyle(_skin.button);
        // The primary amber look without bold, used where an "active" button needs the colour but
        // not the weight.
        _buttonActive = new GUIStyle(_primary) { fontStyle = FontStyle.Normal };
        _field = new GUIStyle(_skin.textField);
        // Search fields leave room for an icon on either side.
        _searchField = new GUIStyle(_field) { padding = new RectOffset(26, 26, 4, 4) };
        // List rows are transparent until hovered, with a 1 px margin above and below each.
        _row = new GUIStyle(_skin.button)
        {
            alignment = TextAnchor.MiddleLeft,
            normal = { background = null, textColor = Pal.Text },
            hover = { background = hoverTex, textColor = Pal.Text }, active = { background = hoverTex, textColor = Pal.Text },
            padding = new RectOffset(8, 8, 4, 4), margin = new RectOffset(0, 0, 1, 1),
        };
        // Selected rows keep the translucent amber plate whether hovered or not.
        _rowActive = new GUIStyle(_row)
        {
            normal = { background = rowActiveTex, textColor = Pal.Text },
            hover = { background = rowActiveTex, textColor = Pal.Text },
        };
    }

    // Only dynamic fonts loaded by the game are used; with none of the wanted names the
    // caller falls back to the skin's default font.
    private static Font FindFont(bool body)
    {
        // Each array is in order of preference; the first name that matches a loaded dynamic font
        // wins.
        string[] wanted = body
            ? ["Montserrat-SemiBold", "Montserrat-Medium", "NotInter-Regular", "Inter-Regular"]
            : ["DarumaDropOne-Regular", "Tetsubin Gothic", "LondrinaSolid-Black", "Montserrat-ExtraBold"];
        Font[] all;
        // Any failure while querying loaded fonts counts as "no font found".
        try { all = Resources.FindObjectsOfTypeAll<Font>(); }
        catch { return null; }
        // The flag is static, so the list of loaded fonts is logged once per process, not on every
        // skin rebuild.
        if (!_fontsLogged)
        {
            _fontsLogged = true;
            Plugin.Log.LogInfo("[Forge/UI] Schriften im Spiel: " +
                               string.Join(", ", all.Where(f => f != null).Select(f => f.name + (f.dynamic ? "" : " (statisch)")).Distinct()));
        }

        // The outer loop runs over the wanted names, so preference order decides, not the order
        // Unity returns fonts in; names match without regard to case.
        foreach (var name in wanted)
        {
            var dyn = all.FirstOrDefault(f => f != null && f.dynamic && string.Equals(f.name, name, StringComparison.OrdinalIgnoreCase));
            if (dyn != null) return dyn;
        }
        return null;
    }

    private static Texture2D Solid(Color c)
    {
        // A 1×1 texture that GUI stretches into a flat colour.
        var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
        t.SetPixel(0, 0, c);
        t.Apply();
        return t;
    }

    /// <summary>A rounded-rect texture with an anti-aliased edge and a border band of
    /// <paramref name="borderWidth"/> pixels; used as a 9-slice background.</summary>
    private static Texture2D Rounded(Color fill, Color border, int radius, float borderWidth = 1f)
    {
        // n = 2·radius + 3 leaves a straight centre band between the corners; the texture's centre
        // c sits at n/2.
        int n = radius * 2 + 3;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        float c = n * 0.5f;
        var px = new Color[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Pixel centres are at x + 0.5; subtracting (c − radius) turns the distance from
                // the centre into the corner-circle offset, negative inside the straight band.
                float dx = Mathf.Abs(x + 0.5f - c) - (c - radius);
                float dy = Mathf.Abs(y + 0.5f - c) - (c - radius);
                // Signed distance to a rounded box whose edge meets the texture edge. With radius
                // 4 (n = 11, c = 5.5), the middle-row edge pixel x = 0 gives dx = 3.5 and dist =
                // −0.5, while corner pixel (0,0) gives dist ≈ 0.95.
                float dist = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                // One-pixel antialiasing ramp: dist ≤ −0.5 is opaque and dist ≥ 0.5 is clear, so
                // the corner pixel above comes out fully transparent.
                float alpha = Mathf.Clamp01(0.5f - dist);
                // Inner weight 0 means border colour and 1 means fill. With a width of 1, the edge
                // pixel at dist −0.5 is pure border and the next pixel in (dist −1.5) is pure
                // fill; a width of 0 or less paints fill everywhere.
                float inner = borderWidth <= 0f ? 1f : Mathf.Clamp01(0.5f - (dist + borderWidth));
                var col = Color.Lerp(border, fill, inner);
                // Multiplying rather than replacing alpha keeps the translucency of fill and
                // border colours.
                col.a *= alpha;
                px[y * n + x] = col;
            }
        tex.SetPixels(px);
        tex.Apply();
        return tex;
    }

    /// <summary>A round knob: the fill disc with a thin dark rim on a transparent plate.</summary>
    private static Texture2D RoundedKnob(Color fill, int radius)
    {
        // n = 2·radius + 2, so radius 7 gives a 16×16 texture centred at 8.
        int n = radius * 2 + 2;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        var px = new Color[n * n];
        float c = n * 0.5f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Plain circular distance: negative inside the disc, zero on its rim.
                float d = new Vector2(x + 0.5f - c, y + 0.5f - c).magnitude - radius;
                // clamp(−1 − d) is 1 for d ≤ −2 and 0 for d ≥ −1, so the outer ring about 1.5 px
                // wide blends into the dark AccentInk rim.
                var col = Color.Lerp(Pal.AccentInk, fill, Mathf.Clamp01(0.5f - (d + 1.5f)));
                // Alpha is set outright rather than multiplied, giving the same one-pixel ramp at
                // the disc edge on a transparent plate.
                col.a = Mathf.Clamp01(0.5f - d);
                px[y * n + x] = col;
            }
        tex.SetPixels(px);
        tex.Apply();
        return tex;
    }

    /// <summary>Draws an icon as a centred square inside <paramref name="r"/>, tinted with
    /// <paramref name="color"/> and the current GUI alpha; repaint events only.</summary>
    private void Icon(Rect r, IconId id, Color color)
    {
        // A default id means "no icon". Returning outside repaint events also skips the texture
        // lookup and rasterizing during layout and input passes.
        if (id == default || Event.current.type != EventType.Repaint) return;
        var tex = IconTex(id);
        if (tex == null) return;
        // Fits the largest centred square: a 40×20 rect gives size 20 and a square starting 10 px
        // in from the left.
        float size = Mathf.Min(r.width, r.height);
        var square = new Rect(r.x + (r.width - size) * 0.5f, r.y + (r.height - size) * 0.5f, size, size);
        var prev = GUI.color;
        // Multiplies by the current GUI alpha, so icons fade together with any surrounding faded
        // GUI.
        GUI.color = new Color(color.r, color.g, color.b, color.a * prev.a);
        GUI.DrawTexture(square, tex, ScaleMode.StretchToFill, true);
        // Restores GUI.color so the tint does not leak into later controls.
        GUI.color = prev;
    }

    private Texture2D IconTex(IconId id)
    {
        // A stored entry counts only if the texture still exists; a destroyed or null entry falls
        // through and is built again.
        if (_icons.TryGetValue(id, out var cached) && cached != null) return cached;
        // Shapes are rasterized at a fixed 48 px and scaled by DrawTexture; an id with no shape
        // yields null, and Icon then draws nothing.
        var tex = IconShape(id)?.Rasterize(48);
        // The result is written back even when null, replacing any destroyed texture for this id.
        _icons[id] = tex;
        return tex;
    }
}
