/*
 * Provides the workshop panel's immediate-mode GUI drawing and input helpers: procedural textures,
 * filled and stroked rectangles, labels, buttons, chips, badges, star ratings, text fields and a
 * scrollbar. Textures are built on first use and kept in static fields, and GUI styles are kept in
 * per-instance caches. Every draw helper does nothing outside Repaint events. Click handling runs
 * in the same calls on MouseDown events, so one helper both draws and reports clicks. Hot and
 * Click share the clip and overlay state, so the input lock, scroll clipping and open flyouts
 * apply to every widget in the same way. ScrollBar keeps its drag state in _scrollDrag across
 * events.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LorviNex.Bridge;
using LorviNex.Editor;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LorviNex.Airport;

/// <summary>
/// Zeichen- und Eingabehelfer des Workshop-Panels: Flächen, Buttons, Felder,
/// Scrollleiste.
/// </summary>
internal sealed partial class WorkshopPanel : MonoBehaviour
{
    /// <summary>Rastert eine Abstandsfunktion als weiße Maske mit weicher Kante.</summary>
    private static Texture2D Raster(Func<Vector2, float> d)
    {
        // The texture is 48×48 with mipmaps and trilinear filtering, so the mask stays smooth when
        // drawn much smaller or larger than its source size.
        var t = new Texture2D(48, 48, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
        t.filterMode = FilterMode.Trilinear;
        t.wrapMode = TextureWrapMode.Clamp;
        var px = new Color32[48 * 48];
        // The soft edge is about 1.3 texels wide, measured in the 0..1 coordinates that are passed
        // to d.
        var edge = 1.3f / 48f;
        for (var y = 0; y < 48; y++)
        for (var x = 0; x < 48; x++)
        {
            var dist = d(new Vector2((x + 0.5f) / 48f, (y + 0.5f) / 48f));
            // A negative d means inside the shape. At the boundary (dist 0) alpha is 0.5. At dist
            // = -edge/2 it reaches 1, and at +edge/2 it reaches 0, so the ramp is centred on the
            // contour.
            var a = Mathf.Clamp01(0.5f - dist / edge);
            // Texture2D pixel arrays start at the bottom row, so rows are flipped here. That makes
            // y = 0 in the distance function land on the top row of the image.
            px[(47 - y) * 48 + x] = new Color32(255, 255, 255, (byte)(a * 255));
        }
        t.SetPixels32(px);
        // Passing true regenerates the mip levels from the new pixels; without it the trilinear
        // filtering would sample stale mips.
        t.Apply(true);
        return t;
    }

    /// <summary>
    /// Built lazily. The UnityEngine.Object null check also treats a destroyed texture as null, so
    /// it gets rebuilt instead of being drawn as a dead reference.
    /// </summary>
    private static Texture2D FadeUp => _fadeUp != null ? _fadeUp : (_fadeUp = Fade(false, false));
    private static Texture2D FadeRight => _fadeRight != null ? _fadeRight : (_fadeRight = Fade(true, false));

    /// <summary>Verlaufstextur mit Smoothstep-Kurve: horizontal nach rechts
    /// auslaufend, vertikal je nach topOpaque.</summary>
    private static Texture2D Fade(bool horizontal, bool topOpaque)
    {
        // Smoothstep: weicher Übergang ohne sichtbare Kante
        var t = new Texture2D(horizontal ? 64 : 1, horizontal ? 1 : 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        for (var i = 0; i < 64; i++)
        {
            var u = i / 63f;
            // Horizontal fades are opaque at the left and clear at the right. Vertical rows count
            // up from the bottom, so topOpaque makes the top opaque, and FadeUp (topOpaque false)
            // is opaque at the bottom and fades upward.
            var p = horizontal ? 1f - u : topOpaque ? u : 1f - u;
            // Smoothstep 3p²−2p³; for example p = 0.25 gives 0.15625, and the curve is flat at
            // both ends.
            p = p * p * (3f - 2f * p);
            if (horizontal) t.SetPixel(i, 0, new Color(1, 1, 1, p));
            else t.SetPixel(0, i, new Color(1, 1, 1, p));
        }
        t.Apply();
        return t;
    }

    internal static Texture2D Radial
    {
        get
        {
            if (_radial != null) return _radial;
            _radial = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            _radial.wrapMode = TextureWrapMode.Clamp;
            for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++)
            {
                // r is the distance from the centre, scaled so that the middle of each edge is 1.
                // The corners exceed 1 and clamp to transparent.
                var r = new Vector2((x + 0.5f) / 64f - 0.5f, (y + 0.5f) / 64f - 0.5f).magnitude * 2f;
                var s = Mathf.Clamp01(1f - r);
                // Squaring gives a quadratic falloff, for example r = 0.5 gives alpha 0.25.
                _radial.SetPixel(x, y, new Color(1, 1, 1, s * s));
            }
            _radial.Apply();
            return _radial;
        }
    }

    /// <summary>
    /// Draw calls only have an effect during Repaint. The Layout and input passes skip drawing but
    /// still run the hit tests.
    /// </summary>
    private static bool Repaint => Event.current.type == EventType.Repaint;

    // --- Zeichenhelfer ----------------------------------------------------

    private static void Fill(Rect r, Color c, float radius = 0)
    {
        // The corner radius is capped at half the shorter side, for example a 20×10 rect with
        // radius 7 is drawn with radius 5, so corners never overlap.
        if (!Repaint || r.width <= 0 || r.height <= 0) return;
        GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
            c, 0, Mathf.Min(radius, Mathf.Min(r.width, r.height) * 0.5f));
    }

    private static void Stroke(Rect r, Color c, float width, float radius = 0)
    {
        if (!Repaint || r.width <= 0 || r.height <= 0) return;
        GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
            c, width, Mathf.Min(radius, Mathf.Min(r.width, r.height) * 0.5f));
    }

    /// <summary>Weicher Schlagschatten aus drei Lagen, um lift nach unten
    /// versetzt.</summary>
    private static void Shadow(Rect r, float radius, float strength = 1f, float lift = 4f)
    {
        if (!Repaint) return;
        // Three layers, each with alpha 0.10×strength, expand by 7.5, 5 and 2.5 px. Where all
        // three overlap the shadow reaches about 0.27 opacity at strength 1, and it thins toward
        // the outer edge.
        for (var i = 3; i >= 1; i--)
        {
            var g = i * 2.5f;
            Fill(new Rect(r.x - g, r.y - g + lift, r.width + g * 2, r.height + g * 2),
                new Color(0, 0, 0, 0.10f * strength), radius + g);
        }
    }

    private static void Image(Rect r, Texture t, float radius = 0, ScaleMode mode = ScaleMode.ScaleAndCrop, float alpha = 1f)
    {
        if (!Repaint || t == null) return;
        GUI.DrawTexture(r, t, mode, true, 0, new Color(1, 1, 1, alpha), 0, radius);
    }

    private static void IconAt(Rect r, Icon icon, Color c)
    {
        if (!Repaint || icon == Icon.None) return;
        GUI.DrawTexture(r, IconTex(icon), ScaleMode.ScaleToFit, true, 0, c, 0, 0);
    }

    private static void Tex(Rect r, Texture t, Color c)
    {
        if (!Repaint || t == null) return;
        GUI.DrawTexture(r, t, ScaleMode.StretchToFill, true, 0, c, 0, 0);
    }

    private static void Label(Rect r, string text, GUIStyle s)
    {
        // Empty text and labels far off-screen are skipped. Each drawn label is wrapped in
        // DebugFrames memory and count tracking under the key "ws.Label".
        if (string.IsNullOrEmpty(text) || LabelHidden(r)) return;
        var m0 = DebugFrames.BeginMem(); GUI.Label(r, TC(text), s); DebugFrames.EndMem("ws.Label", m0); DebugFrames.Count("ws.Label", 1L);
    }

    /// <summary>Labels weit außerhalb des sichtbaren GUI-Clip-Bereichs werden
    /// übersprungen; den Bereich liefert UnityEngine.GUIClip per Reflection.
    /// Ist er nicht verfügbar oder die GUI-Matrix gedreht/skaliert, wird alles
    /// gezeichnet.</summary>
    private static bool LabelHidden(Rect r)
    {
        if (!_cullLabels) return false;
        // The state values are 0 for not tried, -1 for unavailable and 1 for delegate ready. It is
        // set to -1 before the lookup so a failing reflection call is not retried on every label.
        if (_visibleRectState == 0)
        {
            _visibleRectState = -1;
            try
            {
                var get = typeof(GUI).Assembly.GetType("UnityEngine.GUIClip")
                    ?.GetProperty("visibleRect", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    ?.GetGetMethod(true);
                if (get != null)
                {
                    _visibleRect = (Func<Rect>)Delegate.CreateDelegate(typeof(Func<Rect>), get);
                    _visibleRectState = 1;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge] Workshop: GUIClip.visibleRect nicht verfügbar, zeichne alle Labels: {e.Message}"); }
        }
        // With a rotated or scaled GUI matrix the label rect and the visible rect are not in
        // comparable coordinates, so culling is disabled.
        if (_visibleRectState < 0 || !GUI.matrix.isIdentity) return false;
        var vis = _visibleRect();
        // A 40 px margin on every side keeps labels that sit partly in view, or that have
        // overhanging glyphs, from being culled.
        return r.yMax < vis.yMin - 40 || r.yMin > vis.yMax + 40 || r.xMax < vis.xMin - 40 || r.xMin > vis.xMax + 40;
    }

    /// <summary>Label mit dunklem, leicht versetztem Schatten; der Schatten
    /// trägt keine Farb-Tags.</summary>
    private void ShadowLabel(Rect r, string text, GUIStyle s)
    {
        // One shadow style per source style is cached: a copy with 60% black text, so repeated
        // calls allocate nothing.
        if (!_shadowStyles.TryGetValue(s, out var sh))
            _shadowStyles[s] = sh = new GUIStyle(s)
            { normal = { textColor = new Color(0, 0, 0, 0.6f) } };
        // The shadow is drawn first, offset 1 px right and 2 px down, so the real text lands on
        // top. Colour tags are stripped so they cannot tint the shadow.
        Label(new Rect(r.x + 1, r.y + 2, r.width, r.height), StripColor(text), sh);
        Label(r, text, s);
    }

    /// <summary>Entfernt Farb-Tags aus dem Text.</summary>
    private static string StripColor(string s) => ColorTags.Replace(s ?? "", "");

    // --- Eingabe --------------------------------------------------------

    private static Vector2 MousePos => Event.current.mousePosition;

    private bool Hot(Rect r)
    {
        var m = MousePos;
        if (!r.Contains(m)) return false;
        // While a scroll area is clipping, points outside its visible clip do not count as
        // hovering, even if the widget rect extends there.
        if (_clipOn && !_clip.Contains(m)) return false;            // scroll-area wird abgeschnitten
        // offenes Flyout liegt über dem Panel: dessen Klicks gehören ihm
        if (_overlayOpen && !_inOverlay && _overlayRect.Contains(_mouseTop)) return false;
        return true;
    }

    private bool Click(Rect r, int button = 0)
    {
        var e = Event.current;
        // When input is locked no widget reports a click, but hover highlighting still works
        // through Hot.
        if (_lockInput) return false;
        if (e.type != EventType.MouseDown || e.button != button || !Hot(r)) return false;
        // Using the event stops later widgets in the same pass from also reacting to this
        // MouseDown.
        e.Use();
        // Clearing keyboard control takes focus away from any text field, so clicking a button
        // ends editing.
        GUIUtility.keyboardControl = 0;
        return true;
    }

    // --- Buttons --------------------------------------------------------

    /// <summary>Knopf mit optionalem Icon links oder rechts vom Text.</summary>
    private bool Button(Rect r, string label, Btn kind = Btn.Secondary, Icon icon = Icon.None,
        bool enabled = true, int size = 14, bool title = false, bool iconRight = false)
    {
        // Disabled buttons never show a hover state.
        var h = enabled && Hot(r);
        Color fill, text;
        switch (kind)
        {
            case Btn.Primary: fill = h ? Ws.AccentHover : Ws.Accent; text = Ws.Ink; break;
            case Btn.Blue: fill = h ? Ws.BlueHover : Ws.Blue; text = Color.white; break;
            case Btn.Green: fill = h ? Ws.GreenHover : Ws.Green; text = new Color(0.08f, 0.13f, 0.05f); break;
            case Btn.Danger: fill = h ? new Color(0.62f, 0.22f, 0.18f) : new Color(0.45f, 0.17f, 0.14f); text = Ws.Text; break;
            case Btn.Ghost: fill = h ? new Color(1, 1, 1, 0.07f) : new Color(0, 0, 0, 0); text = h ? Ws.Text : Ws.Muted; break;
            case Btn.Dark: fill = h ? new Color(0, 0, 0, 0.62f) : new Color(0, 0, 0, 0.45f); text = Ws.Text; break;
            default: fill = h ? Ws.ButtonHover : Ws.Button; text = Ws.Text; break;
        }
        // Disabled buttons keep their colour but drop to 35% fill alpha and 45% text alpha.
        if (!enabled) { fill = new Color(fill.r, fill.g, fill.b, 0.35f); text = new Color(text.r, text.g, text.b, 0.45f); }
        // gefüllte Knöpfe bekommen einen Schatten 2px darunter
        if (kind == Btn.Primary || kind == Btn.Blue || kind == Btn.Green)
            Fill(new Rect(r.x, r.y + 2, r.width, r.height), new Color(0, 0, 0, 0.28f), 7);
        Fill(r, fill, 7);
        if (kind == Btn.Secondary) Stroke(r, h ? Ws.Line : Ws.LineSoft, 1, 7);

        // Text is bold unless the title font is used or the button is Ghost.
        var style = St(title ? F.Title : F.Body, size, text, TextAnchor.MiddleLeft, bold: !title && kind != Btn.Ghost);
        // The icon is 15% larger than the font size, for example size 14 gives a 16 px icon.
        var isz = Mathf.Round(size * 1.15f);
        var textW = string.IsNullOrEmpty(label) ? 0 : Measure(style, label);
        // Content width is text plus icon, with a 7 px gap only when both are present.
        var w = textW + (icon != Icon.None ? isz + (textW > 0 ? 7 : 0) : 0);
        // Content is centred, but its left edge stays at least 6 px inside the button, for example
        // width 100 with content 60 starts 20 px in.
        var x = r.x + Mathf.Max(6, (r.width - w) * 0.5f);
        if (icon != Icon.None && !iconRight)
        {
            IconAt(new Rect(x, r.y + (r.height - isz) * 0.5f, isz, isz), icon, text);
            x += isz + (textW > 0 ? 7 : 0);
        }
        if (textW > 0) Label(new Rect(x, r.y, textW + 2, r.height), label, style);
        if (icon != Icon.None && iconRight)
            IconAt(new Rect(x + textW + 7, r.y + (r.height - isz) * 0.5f, isz, isz), icon, text);
        // The result is only true for an enabled button that received a left MouseDown this event.
        return enabled && Click(r);
    }

    /// <summary>Icon-Knopf: Ghost, aktiv = Akzent</summary>
    private bool IconButton(Rect r, Icon icon, Btn kind = Btn.Ghost, bool on = false)
    {
        var h = Hot(r);
        var fill = on ? Ws.Accent : kind == Btn.Dark ? new Color(0, 0, 0, h ? 0.62f : 0.42f) : (h ? new Color(1, 1, 1, 0.08f) : new Color(0, 0, 0, 0));
        // Larger buttons, where half the shorter side exceeds Gap, get 8 px corners; smaller ones
        // become fully round with radius half the height.
        Fill(r, fill, Mathf.Min(r.width, r.height) * 0.5f > Gap ? 8 : r.height * 0.5f);
        // The icon takes 56% of the shorter side, for example 32 px gives 18 px.
        var isz = Mathf.Round(Mathf.Min(r.width, r.height) * 0.56f);
        IconAt(new Rect(r.center.x - isz * 0.5f, r.center.y - isz * 0.5f, isz, isz), icon,
            on ? Ws.Ink : h ? Ws.Text : Ws.Muted);
        return Click(r);
    }

    /// <summary>Kleiner runder Filterknopf; icon != None setzt ein Icon vor
    /// den Text.</summary>
    private bool Chip(Rect r, string label, bool on = false, Color? tint = null, Icon icon = Icon.None)
    {
        var h = Hot(r);
        // The priority is active accent, then the tint at 22% alpha (34% on hover), then the
        // default button colours.
        var fill = on ? Ws.Accent : tint.HasValue
            ? new Color(tint.Value.r, tint.Value.g, tint.Value.b, h ? 0.34f : 0.22f)
            : (h ? Ws.ButtonHover : Ws.Button);
        Fill(r, fill, r.height * 0.5f);
        var style = St(F.Body, 12, on ? Ws.Ink : Ws.Text, TextAnchor.MiddleCenter, bold: on);
        if (icon != Icon.None)
        {
            // The 12 px icon sits 8 px from the left, and the label is shifted 16 px to make room.
            IconAt(new Rect(r.x + 8, r.y + (r.height - 12) * 0.5f, 12, 12), icon, on ? Ws.Ink : Ws.Muted);
            Label(new Rect(r.x + 16, r.y, r.width - 16, r.height), label, style);
        }
        else Label(r, label, style);
        return Click(r);
    }

    /// <summary>
    /// Width is measured in bold even though only active chips draw bold, so the chip fits its text
    /// in both states. It adds 22 px padding plus 16 px when there is an icon.
    /// </summary>
    private float ChipWidth(string label, bool icon = false) =>
        Mathf.Ceil(Measure(St(F.Body, 12, Ws.Text, TextAnchor.MiddleCenter, bold: true), label)) + 22 + (icon ? 16 : 0);

    /// <summary>Filterknöpfe fließen in Zeilen; gibt die belegte Höhe
    /// zurück.</summary>
    private float ChipFlow(Rect area, IList<string> labels, Func<int, bool> on, out int clicked,
        float h = 26f, Func<int, Color?> tint = null, Icon icon = Icon.None)
    {
        // -1 means no chip was clicked in this event.
        clicked = -1;
        float x = area.x, y = area.y;
        for (var i = 0; i < labels.Count; i++)
        {
            // A chip is never wider than the area, so one long label cannot overflow horizontally.
            var w = Mathf.Min(ChipWidth(labels[i], icon != Icon.None), area.width);
            // A row only wraps when it already holds a chip, so an oversize chip still gets its
            // own row instead of an empty row before it.
            if (x > area.x && x + w > area.xMax) { x = area.x; y += h + 6; }
            var r = new Rect(x, y, w, h);
            if (Chip(r, labels[i], on?.Invoke(i) ?? false, tint?.Invoke(i), icon)) clicked = i;
            x += w + 6;
        }
        // The height runs from the area top to the bottom of the last row, for example two rows of
        // 26 give 26 + 6 + 26 = 58. An empty list gives 0.
        return labels.Count > 0 ? y + h - area.y : 0;
    }

    /// <summary>Pille mit Text in Statusfarbe; gibt die Breite zurück.</summary>
    private float Badge(float x, float y, string text, Color color, bool solid = false, int size = 11)
    {
        var s = St(F.Body, size, solid ? new Color(0.08f, 0.06f, 0.05f) : Color.Lerp(color, Color.white, 0.35f), TextAnchor.MiddleCenter, bold: true);
        var w = Mathf.Ceil(Measure(s, text)) + 14;
        // Badge height is font size plus 9, for example 11 gives 20. Width is the text plus 14,
        // and the radius is half the height, so it forms a pill.
        var h = size + 9;
        Fill(new Rect(x, y, w, h), solid ? color : new Color(color.r, color.g, color.b, 0.22f), h * 0.5f);
        Label(new Rect(x, y, w, h), text, s);
        return w;
    }

    /// <summary>Fünf Sterne, anteilig gefüllt nach average; any = false zeigt
    /// nur die blassen Grundsterne.</summary>
    private float Stars(float x, float y, float average, float size, bool any = true)
    {
        // The same width is returned outside Repaint, so layout code gets consistent results in
        // every event.
        if (!Repaint) return size * 5 + 8;
        var star = IconTex(Icon.Star);
        for (var i = 0; i < 5; i++)
        {
            var r = new Rect(x + i * (size + 2), y, size, size);
            GUI.DrawTexture(r, star, ScaleMode.ScaleToFit, true, 0, new Color(1, 1, 1, 0.16f), 0, 0);
            // Each star takes its share of the average, for example 3.4 fills stars 0 to 2 fully,
            // star 3 to 40% and star 4 not at all.
            var f = any ? Mathf.Clamp01(average - i) : 0;
            if (f <= 0) continue;
            if (f >= 0.99f) GUI.DrawTexture(r, star, ScaleMode.ScaleToFit, true, 0, Ws.Accent, 0, 0);
            else
            {
                // A group clipped to the filled width cuts the star off partway. Inside the group
                // coordinates are relative, so the star is drawn at 0,0 at full size.
                GUI.BeginGroup(new Rect(r.x, r.y, r.width * f, r.height));
                GUI.DrawTexture(new Rect(0, 0, r.width, r.height), star, ScaleMode.ScaleToFit, true, 0, Ws.Accent, 0, 0);
                GUI.EndGroup();
            }
        }
        // The width is five stars plus four 2 px gaps.
        return size * 5 + 8;
    }

    /// <summary>Einzeiliges Eingabefeld mit optionalem Icon und Platzhalter;
    /// bei gesperrter Eingabe nur als Text.</summary>
    private string Field(Rect r, string value, string name, string placeholder = "", Icon icon = Icon.None, int size = 14)
    {
        var focused = GuiFocus.Name() == name;
        Fill(r, Ws.Inset, 7);
        Stroke(r, focused ? Ws.Accent : Hot(r) ? Ws.Line : Ws.LineSoft, focused ? 1.5f : 1, 7);
        var pad = icon != Icon.None ? 32 : 10;
        if (icon != Icon.None) IconAt(new Rect(r.x + 10, r.y + (r.height - 16) * 0.5f, 16, 16), icon, focused ? Ws.Accent : Ws.Muted);
        var t = new Rect(r.x + pad, r.y, r.width - pad - 8, r.height);
        var gs = _fieldStyle(size);
        // With input locked, the value is shown as escaped text (a dash when empty) and returned
        // unchanged, so the caller keeps its state.
        if (_lockInput)
        {
            Label(t, string.IsNullOrEmpty(value) ? "–" : TerminalText.Esc(value), St(F.Body, size, string.IsNullOrEmpty(value) ? Ws.Faint : Ws.Text, TextAnchor.MiddleLeft));
            return value;
        }
        // The control name has to be set right before the TextField so that GuiFocus.Name matches
        // it in later frames.
        GUI.SetNextControlName(name);
        // A null value is passed as an empty string, so the editable path never returns null.
        var v = GUI.TextField(t, value ?? "", gs);
        GuiFocus.Track(name, t);
        // The placeholder only shows while the field is empty and not focused, drawn over the
        // transparent field.
        if (string.IsNullOrEmpty(v) && !focused && !string.IsNullOrEmpty(placeholder))
            Label(t, placeholder, St(F.Body, size, Ws.Faint, TextAnchor.MiddleLeft));
        return v;
    }

    /// <summary>Mehrzeiliges Eingabefeld mit Platzhalter; bei gesperrter
    /// Eingabe nur als Text.</summary>
    private string TextArea(Rect r, string value, string name, string placeholder = "")
    {
        var focused = GuiFocus.Name() == name;
        Fill(r, Ws.Inset, 7);
        Stroke(r, focused ? Ws.Accent : Hot(r) ? Ws.Line : Ws.LineSoft, focused ? 1.5f : 1, 7);
        // The text sits 10 px in from each side, 8 px from the top and 4 px from the bottom.
        var t = new Rect(r.x + 10, r.y + 8, r.width - 20, r.height - 12);
        if (_lockInput)
        {
            Label(t, string.IsNullOrEmpty(value) ? "–" : TerminalText.Esc(value), St(F.Body, 14, string.IsNullOrEmpty(value) ? Ws.Faint : Ws.Text, TextAnchor.UpperLeft, wrap: true));
            return value;
        }
        GUI.SetNextControlName(name);
        var v = GUI.TextArea(t, value ?? "", _areaStyle);
        GuiFocus.Track(name, t);
        if (string.IsNullOrEmpty(v) && !focused && !string.IsNullOrEmpty(placeholder))
            Label(t, placeholder, St(F.Body, 14, Ws.Faint, TextAnchor.UpperLeft, wrap: true));
        return v;
    }

    private float AreaHeight(string value, float width, float min)
    {
        // The appended space makes a trailing line break still count toward the measured height.
        MeasureContent.text = value + " ";
        // Width minus 20 matches TextArea's horizontal inset; the result is never below min.
        return Mathf.Max(min, _areaStyle.CalcHeight(MeasureContent, width - 20) + 20);
    }

    /// <summary>Randloser TextField-Style je Schriftgröße, zwischengespeichert.</summary>
    private GUIStyle _fieldStyle(int size)
    {
        // Styles are cached per font size; a null entry is rebuilt.
        if (_fieldStyles.TryGetValue(size, out var cached) && cached != null) return cached;
        cached = new GUIStyle(GUI.skin.textField)
        {
            font = _fBody, fontSize = size, alignment = TextAnchor.MiddleLeft,
            wordWrap = false, clipping = TextClipping.Clip,
            padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0), border = new RectOffset(0, 0, 0, 0),
        };
        // Clearing every state background and padding leaves only the Fill and Stroke frame
        // visible and puts the text exactly in the given rect.
        foreach (var gs in new[] { cached.normal, cached.hover, cached.focused, cached.active, cached.onNormal, cached.onFocused })
        { gs.background = null; gs.textColor = Ws.Text; }
        _fieldStyles[size] = cached;
        return cached;
    }

    private GUIStyle _areaStyle
    {
        get
        {
            if (_areaStyleCache != null) return _areaStyleCache;
            _areaStyleCache = new GUIStyle(GUI.skin.textArea)
            {
                font = _fBody, fontSize = 14, wordWrap = true,
                padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0), border = new RectOffset(0, 0, 0, 0),
            };
            // Same treatment as the single-line style: no skin backgrounds in any state and a
            // fixed text colour.
            foreach (var gs in new[] { _areaStyleCache.normal, _areaStyleCache.hover, _areaStyleCache.focused, _areaStyleCache.active, _areaStyleCache.onNormal, _areaStyleCache.onFocused })
            { gs.background = null; gs.textColor = Ws.Text; }
            return _areaStyleCache;
        }
    }

    // --- Typografie -----------------------------------------------------

    /// <summary>Kleine Überschrift in Großbuchstaben</summary>
    private void Caps(Rect r, string text, Color? color = null)
        => Label(r, Upper(text), St(F.Body, 11, color ?? Ws.Muted, TextAnchor.MiddleLeft, bold: true));

    /// <summary>Abschnittstitel, optional gefolgt von einem handschriftlichen
    /// Zusatz</summary>
    private float SectionTitle(float x, float y, float w, string title, string hand = null)
    {
        Label(new Rect(x, y, w, 30), title, St(F.Title, 22, Ws.Text, TextAnchor.MiddleLeft));
        if (string.IsNullOrEmpty(hand)) return 34;
        // The title width is measured so the handwritten addition starts 12 px after it. The
        // height returned is 34 either way.
        var tw = Measure(St(F.Title, 22, Ws.Text, TextAnchor.UpperLeft), title);
        Label(new Rect(x + tw + 12, y + 4, w - tw - 12, 26), hand,
            St(F.Hand, 17, Ws.Accent, TextAnchor.MiddleLeft));
        return 34;
    }

    // --- Scroll ---------------------------------------------------------

    /// <summary>Schmale Bildlaufleiste am rechten Rand der Ansicht; der Griff
    /// lässt sich ziehen.</summary>
    private void ScrollBar(Rect view, float contentH, ref Vector2 scroll, string id)
    {
        // When the content fits (within 1 px) the scroll offset is reset and nothing is drawn.
        if (contentH <= view.height + 1) { scroll.y = 0; return; }
        var track = new Rect(view.xMax - 7, view.y + 4, 4, view.height - 8);
        // The thumb is proportional with a 40 px minimum, for example view 400 and content 1600
        // give a 392 px track and a 98 px thumb.
        var thumbH = Mathf.Max(40, track.height * view.height / contentH);
        var cap = contentH - view.height;
        var frac = Mathf.Clamp01(scroll.y / cap);
        var thumb = new Rect(track.x - 1, track.y + (track.height - thumbH) * frac, 6, thumbH);
        var e = Event.current;
        // The grab zone is 6 px wider on each side than the thin thumb, so it is easier to hit.
        var grab = new Rect(thumb.x - 6, thumb.y, thumb.width + 12, thumb.height);
        if (e.type == EventType.MouseDown && e.button == 0 && grab.Contains(e.mousePosition))
        { _scrollDrag = id; _scrollDragOffset = e.mousePosition.y - thumb.y; e.Use(); }
        if (_scrollDrag == id && e.type == EventType.MouseDrag)
        {
            // The thumb position is clamped to the track and mapped back to an offset, for example
            // being halfway along the free track gives cap × 0.5. Max(1, …) avoids dividing by
            // zero when the thumb fills the track.
            var o = Mathf.Clamp(e.mousePosition.y - _scrollDragOffset - track.y, 0, track.height - thumbH);
            scroll.y = o / Mathf.Max(1, track.height - thumbH) * cap;
            e.Use();
        }
        // rawType is checked so the drag ends even when the MouseUp was already used or happened
        // elsewhere.
        if (e.rawType == EventType.MouseUp && _scrollDrag == id) _scrollDrag = null;
        Fill(track, new Color(1, 1, 1, 0.04f), 2);
        Fill(thumb, _scrollDrag == id || grab.Contains(e.mousePosition)
            ? new Color(1, 1, 1, 0.34f)
            : new Color(1, 1, 1, 0.18f), 3);
    }

    /// <summary>
    /// Destroys every cached cover object still alive and empties the dictionary.
    /// </summary>
    private void ClearCovers()
    {
        foreach (var cover in _covers.Values)
            if (cover != null) Object.Destroy(cover);
        _covers.Clear();
    }
}
