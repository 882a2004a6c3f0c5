/*
 * Builds the wave editor and the immediate-mode GUI helpers the editor panels draw with. Auto mode
 * edits a count, start size, growth rate and type pool, and WvFromAuto expands those settings into
 * concrete waves. Manual mode edits the waves one by one, as groups of type, count and optional
 * zone. Every row asks Line for layout space at the current width `_w`, which PushWidth and
 * PopWidth save and restore. Clicks that add or remove list entries are queued through Later so
 * the lists being drawn do not change mid-pass, and each edit ends with Change(graph: false).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zorro.Core;
using LorviNex.Format;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        // ========= WORKSHOP (Wellen / Wellen-Logik) =========

        /// <summary>Auto mode: count/difficulty sliders + the types that get mixed in.</summary>
        private void WvAuto(WavesSpec w, List<NpcTypeSpec> types)
        {
            // Creates and stores the auto settings on first use, so the slider lambdas below
            // always write into the object kept on the spec.
            WaveAutoSpec a = w.Auto ?? new WaveAutoSpec();
            w.Auto = a;

            // Endless waves have no fixed count, so that slider is hidden for them.
            if (!w.Endless)
            {
                NpcSlider(Loc.Tr("Anzahl Wellen", "Number of waves"), a.Count, 1f, 50f, "", v => a.Count = Mathf.RoundToInt(v));
            }
            NpcSlider(Loc.Tr("Gegner in Welle 1", "Enemies in wave 1"), a.Start, 1f, 40f, "", v => a.Start = Mathf.RoundToInt(v));
            // Growth is stored as a multiplier but edited as a percent: a Growth of 1.25 shows as
            // 25%, and moving the slider to 25 writes back 1 + 25/100 = 1.25.
            NpcSlider(Loc.Tr("Wachstum je Welle", "Growth per wave"), (a.Growth - 1f) * 100f, 0f, 100f, "%", v => a.Growth = 1f + Mathf.Round(v) / 100f);

            // The preview uses 10 waves when endless, or the chosen count otherwise, and never
            // fewer than 1.
            int count = Mathf.Max(1, w.Endless ? 10 : a.Count);
            // Size of the last previewed wave is Start × Growth^(count−1), rounded. For example,
            // Start 5, Growth 1.2 and 10 waves give 5 × 1.2^9 ≈ 25.8, which shows as 26.
            int last = Mathf.RoundToInt(Mathf.Max(1, a.Start) * Mathf.Pow(Mathf.Max(1f, a.Growth), count - 1));
            Hint(Loc.Tr($"Welle 1: {a.Start} Gegner · Welle {count}: {last} (je Mitspieler mehr). Neue Typen kommen alle zwei Wellen dazu.",
                $"Wave 1: {a.Start} enemies · wave {count}: {last} (more per extra player). New types join every two waves."));

            InCaption(Loc.Tr("Typen (leer = alle feindlichen)", "Types (empty = all hostile)"));
            // Only types whose faction is not "friendly" are offered in the pool grid.
            List<NpcTypeSpec> hostiles = types.Where(t => t.Faction != "friendly").ToList();
            Grid(hostiles, 2, t => string.IsNullOrEmpty(t.Name) ? t.Id : t.Name,
                t => a.Types != null && a.Types.Contains(t.Id, StringComparer.OrdinalIgnoreCase),
                t => Later(() =>
                {
                    // A null pool means "all hostile", so it is only turned into a list when the
                    // first type is picked.
                    a.Types = a.Types ?? [];
                    // RemoveAll returns how many entries matched, ignoring case, so 0 means the
                    // type was not chosen yet and this click adds it; otherwise the click removes
                    // it.
                    if (a.Types.RemoveAll(s => string.Equals(s, t.Id, StringComparison.OrdinalIgnoreCase)) == 0)
                    {
                        a.Types.Add(t.Id);
                    }
                    // A pool emptied by this click goes back to null, so the spec again stands for
                    // "all hostile".
                    if (a.Types.Count == 0)
                    {
                        a.Types = null;
                    }
                    Change(graph: false);
                }), small: true);
        }

        /// <summary>
        /// Resolves Auto mode into concrete waves: one group per wave, the chosen
        /// types handed out in order (a new type joins every two waves), counts growing by the
        /// multiplier.
        /// </summary>
        private static List<WaveSpec> WvFromAuto(WavesSpec w, List<NpcTypeSpec> types)
        {
            WaveAutoSpec a = w.Auto ?? new WaveAutoSpec();
            // With no chosen types, the pool falls back to every type whose faction is exactly
            // "hostile", in list order.
            List<string> pool = a.Types != null && a.Types.Count > 0
                ? a.Types.ToList()
                : types.Where(t => t.Faction == "hostile").Select(t => t.Id).ToList();
            // If nothing qualifies, one entry keeps pool[...] below in range: the first type's id,
            // or an empty id when there are no types at all.
            if (pool.Count == 0)
            {
                pool.Add(types.FirstOrDefault()?.Id ?? "");
            }

            List<WaveSpec> waves = [];
            // A Count of 30, for example, still yields only 20 waves.
            int count = Mathf.Clamp(a.Count, 1, 20); // safety rail — can't flood the map
            for (int i = 0; i < count; i++)
            {
                // Waves 0 and 1 use pool[0], waves 2 and 3 use pool[1], and so on. Once the pool
                // runs out, the last type repeats, so with two types every wave from index 2 on
                // uses pool[1].
                string type = pool[Mathf.Min(i / 2, pool.Count - 1)];
                // Same formula as the Auto preview, with exponent i: Start 4, Growth 1.5 gives 4,
                // 6, 9, 13.5→14.
                int n = Mathf.RoundToInt(Mathf.Max(1, a.Start) * Mathf.Pow(Mathf.Max(1f, a.Growth), i));
                waves.Add(new WaveSpec { Groups = { new WaveGroupSpec { Type = type, Count = n } } });
            }
            return waves;
        }

        /// <summary>Manual mode: a list of waves, each a set of type+count groups.</summary>
        private void WvList(WavesSpec w, List<NpcTypeSpec> types, List<int> zones)
        {
            // Expects w.List to be non-null, since Count is read here and Add is called on it
            // below.
            for (int i = 0; i < w.List.Count; i++)
            {
                // A C# for-loop variable is shared by every iteration, so the index is copied into
                // wi for the deferred removal to hit the wave this row drew.
                int wi = i;
                WaveSpec wave = w.List[i];
                Rect row = Line(26f);
                Lbl(new Rect(row.x, row.y, row.width - 60f, row.height),
                    Loc.Tr($"Welle {i + 1}", $"Wave {i + 1}") + $"  <color=#a89a8a>{wave.Groups.Sum(g => g.Count)} {Loc.Tr("Gegner", "enemies")}</color>", _rowLabel);
                if (ButtonAt(new Rect(row.xMax - 26f, row.y + 1f, 26f, row.height - 2f), "", _ghost, IconId.Close, Loc.Tr("Welle entfernen", "Remove wave")))
                {
                    Later(() =>
                    {
                        w.List.RemoveAt(wi);
                        if (w.List.Count == 0)
                        {
                            // Removing the last wave stores null rather than an empty list.
                            w.List = null;
                        }
                        Change(graph: false);
                    });
                }
                for (int gi = 0; gi < wave.Groups.Count; gi++)
                {
                    // gj is the per-iteration copy of the group index that the deferred removal
                    // needs.
                    int gj = gi;
                    WaveGroupSpec grp = wave.Groups[gi];
                    NpcTypeSpec t = types.FirstOrDefault(x => string.Equals(x.Id, grp.Type, StringComparison.OrdinalIgnoreCase));
                    float nv = Slider("   " + (t != null ? (string.IsNullOrEmpty(t.Name) ? t.Id : t.Name) : grp.Type),
                        grp.Count, 0f, 60f, "");
                    int nin = Mathf.RoundToInt(nv);
                    // A slider moved to 0 deletes the group, but later through the queue, because
                    // the group list is still being iterated. Other values are written at once.
                    if (nin != grp.Count)
                    {
                        if (nin == 0)
                        {
                            Later(() => { wave.Groups.RemoveAt(gj); Change(graph: false); });
                        }
                        else
                        {
                            grp.Count = nin;
                            Change(graph: false);
                        }
                    }

                    // Zone choices appear only when the map has zones. Entry 0 is "random" and
                    // goes first, so a row shows at most 6 buttons.
                    if (zones.Count > 0)
                    {
                        List<int> zoneOpts = [0];
                        zoneOpts.AddRange(zones);
                        Grid(zoneOpts, Mathf.Min(zoneOpts.Count, 6), z => z == 0 ? Loc.Tr("zufällig", "random") : Loc.Tr("Zone ", "Zone ") + GmLetter(z),
                            z => z == grp.Zone || (z == 0 && !zones.Contains(grp.Zone)),
                            z => Later(() => { grp.Zone = z; Change(graph: false); }), small: true);
                    }
                }
                List<NpcTypeSpec> addable = types.Where(t => t.Faction != "friendly").ToList();
                if (addable.Count > 0)
                {
                    Grid(addable, 3, t => "+ " + (string.IsNullOrEmpty(t.Name) ? t.Id : t.Name), _ => false, t => Later(() =>
                    {
                        // FirstOrDefault returns 0 (random) when every zone already holds this
                        // type. For example, with zones [1,2] and the type only in zone 0, it
                        // returns 1.
                        int zone = zones.FirstOrDefault(z => !wave.Groups.Any(g => string.Equals(g.Type, t.Id,
                            StringComparison.OrdinalIgnoreCase) && g.Zone == z));
                        // The first group of a type goes to zone 0 (random). Only repeats of a
                        // type are spread to a free zone.
                        bool has = wave.Groups.Any(g => string.Equals(g.Type, t.Id, StringComparison.OrdinalIgnoreCase));
                        wave.Groups.Add(new WaveGroupSpec { Type = t.Id, Count = 3, Zone = has ? zone : 0 });
                        Change(graph: false);
                    }), small: true);
                }
                Spacer(4f);
            }
            if (Button(Loc.Tr("Welle hinzufügen", "Add wave"), Btn.Normal, IconId.Plus))
            {
                Later(() =>
                {
                    // Every group of the last wave is copied with its count scaled by 1.3 and
                    // rounded up (3 becomes 4, 10 becomes 13). Zones are not copied, and an empty
                    // list gives an empty new wave.
                    WaveSpec last = w.List.LastOrDefault();
                    WaveSpec nw = new();
                    foreach (WaveGroupSpec g in last?.Groups ?? [])
                    {
                        nw.Groups.Add(new WaveGroupSpec { Type = g.Type, Count = Mathf.CeilToInt(g.Count * 1.3f) });
                    }
                    w.List.Add(nw);
                    Change(graph: false);
                });
            }
        }

        /// <summary>Width available for the next layout line.</summary>
        private void PushWidth(float w)
        {
            // The old width is pushed before the new one is set, so PopWidth restores it. Widths
            // below 40 are raised to 40.
            _wStack.Push(_w);
            _w = Mathf.Max(40f, w);
        }

        private void PopWidth()
        {
            // A Pop with nothing pushed leaves the width unchanged instead of throwing.
            if (_wStack.Count > 0)
            {
                _w = _wStack.Pop();
            }
        }

        /// <summary>
        /// Width reserved for slider/text-row labels — 36% of the line, clamped so a short
        /// name doesn't waste space and a long one still leaves room for its value/field.
        /// </summary>
        private float LabelW => Mathf.Clamp(_w * 0.36f, 70f, 130f);

        /// <summary>
        /// GUILayout needs the same rects requested in the layout event and the repaint event, so
        /// every row calls this before any early return on non-repaint events.
        /// </summary>
        private Rect Line(float h = 26f) => GUILayoutUtility.GetRect(_w, h, LineOpts(_w, h));

        /// <summary>
        /// Hover is false while the GUI is disabled or hover is blocked, and that also suppresses
        /// tips and hover colours.
        /// </summary>
        private static bool Hover(Rect r) => GUI.enabled && !_hoverBlocked && r.Contains(Event.current.mousePosition);

        private static bool IsRepaint => Event.current.type == EventType.Repaint;

        private static GUIContent C(string text) => CC(text);

        private void Tip(Rect r, string tip)
        {
            // The tip is only recorded during repaint for the hovered rect, so the last hovered
            // control in a pass wins.
            if (!string.IsNullOrEmpty(tip) && IsRepaint && Hover(r))
            {
                _tipNow = tip;
            }
        }

        /// <summary>
        /// Deferred tree mutation — removing an item or row mid-pass would read through lists
        /// the pass still holds and shift the controls, so destructive clicks queue their lambda.
        /// </summary>
        private void Later(Action action)
        {
            if (action != null)
            {
                _later.Add(action);
            }
        }

        private void Spacer(float h = 6f) => LayoutSpace(h);

        private void Muted(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Height is measured for the wrapped text at the full current width, so long hints
            // take several lines.
            float h = HeightOf(_hint, text, _w);
            Lbl(Line(h), text, _hint);
        }

        private void Hint(string text)
        {
            // When the Hints preference is off, no space is reserved at all.
            if (!UiPrefs.Hints || string.IsNullOrEmpty(text))
            {
                return;
            }
            Muted(text);
        }

        private void Heading(string text, string right = null)
        {
            // The line is reserved before the repaint check to keep layout and repaint in step.
            Rect r = Line(22f);
            if (!IsRepaint)
            {
                return;
            }
            // The right-hand detail is capped at 55% of the row, and the title gets what is left
            // minus a 6px gap.
            float rw = string.IsNullOrEmpty(right) ? 0f : Mathf.Min(SizeOf(_hint, right).x, r.width * 0.55f);
            Lbl(new Rect(r.x, r.y, r.width - rw - 6f, r.height), Upper(text), _heading);
            if (rw > 0f)
            {
                Lbl(new Rect(r.xMax - rw, r.y + 3f, rw, r.height - 3f), right, _rowDetail);
            }
        }

        /// <summary>A bordered message box with a coloured accent bar and icon.</summary>
        private void Callout(string text, CalloutKind kind = CalloutKind.Info)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            Color accent = kind switch
            {
                CalloutKind.Ok => Pal.Green,
                CalloutKind.Error => Pal.Red,
                CalloutKind.Warn => Pal.Accent,
                _ => Pal.Teal,
            };
            // The text is measured 22px narrower to leave room for the accent bar and icon, and
            // the box is at least 30px tall.
            float h = Mathf.Max(30f, HeightOf(_callout, text, _w - 22f));
            Rect r = Line(h);
            if (!IsRepaint) return;
            _callout.Draw(r, GUIContent.none, false, false, false, false);
            Color was = GUI.color;
            GUI.color = accent;
            GUI.DrawTexture(new Rect(r.x + 1f, r.y + 4f, 3f, r.height - 8f), Texture2D.whiteTexture);
            GUI.color = was;
            Rect icon = new(r.x + 9f, r.y + 8f, 14f, 14f);
            // Ok shows a check, Info a map, and both Warn and Error a pencil.
            Icon(icon, kind == CalloutKind.Ok ? IconId.Check : kind == CalloutKind.Info ? IconId.Map : IconId.Pencil, accent);
            Lbl(new Rect(r.x + 22f, r.y, r.width - 22f, r.height), text, _callout);
        }

        /// <summary>Label/value row.</summary>
        private void KeyValue(string key, string value)
        {
            float lw = LabelW;
            // The row grows to fit the wrapped value, while the key label keeps a fixed HpCapH
            // height at the top.
            float vh = Mathf.Max(HpCapH, HeightOf(_label, value ?? "", _w - lw));
            Rect r = Line(vh);
            Lbl(new Rect(r.x, r.y, lw - 6f, HpCapH), key, _status);
            Lbl(new Rect(r.x + lw, r.y, r.width - lw, vh), value ?? "", _label);
        }

        private void Divider()
        {
            Rect r = Line(9f);
            if (!IsRepaint)
            {
                return;
            }
            Color was = GUI.color;
            GUI.color = Pal.LineSoft;
            GUI.DrawTexture(new Rect(r.x, r.y + 4f, r.width, 1f), Texture2D.whiteTexture);
            GUI.color = was;
        }

        // --- controls ---

        private GUIStyle StyleOf(Btn kind) => kind switch
        {
            Btn.Ghost => _ghost,
            Btn.Danger => _danger,
            Btn.Primary => _primary,
            Btn.Active => _buttonActive,
            _ => _button,
        };

        private bool Button(string label, bool active = false, IconId icon = IconId.None, string tooltip = null, float height = 28f) =>
            ButtonAt(Line(height), label, active ? _buttonActive : _button, icon, tooltip);

        private bool Button(string label, Btn kind, IconId icon = IconId.None, string tooltip = null, float height = 28f) =>
            ButtonAt(Line(height), label, StyleOf(kind), icon, tooltip);

        private bool Button(string label, IconId icon, string tooltip) =>
            Button(label, false, icon, tooltip);

        /// <summary>
        /// Button drawn at an explicit slot — for rows that share one line between several
        /// controls. Content is centered by default.
        /// </summary>
        private bool ButtonAt(Rect r, string label, GUIStyle style = null, IconId icon = IconId.None, string tooltip = null, TextAnchor align = TextAnchor.MiddleCenter)
        {
            // Without a style it is the plain button.
            style ??= _button;
            Tip(r, tooltip);
            // GUI.Button gets empty content, so it handles the click and draws only the style's
            // background. The label and icon are drawn over it during repaint.
            bool clicked = GUI.Button(r, GUIContent.none, style);
            if (IsRepaint)
            {
                DrawButtonContent(r, label, style, icon, align);
            }
            return clicked;
        }

        private void DrawButtonContent(Rect r, string label, GUIStyle style, IconId icon, TextAnchor align = TextAnchor.MiddleCenter)
        {
            // One text style is reused for all buttons and takes on the font of the button style
            // passed in each time.
            _btnText ??= new GUIStyle(_rowLabel);
            _btnText.font = style.font;
            _btnText.fontSize = style.fontSize;
            _btnText.fontStyle = style.fontStyle;
            // Text and icon take the style's hover or normal colour and are half transparent when
            // the GUI is disabled.
            Color teal = Hover(r) ? style.hover.textColor : style.normal.textColor;
            if (!GUI.enabled)
            {
                teal.a *= 0.5f;
            }
            _btnText.normal.textColor = teal;

            bool hasText = !string.IsNullOrEmpty(label);
            float iconSize = Mathf.Min(16f, r.height - 8f);
            float iw = icon == IconId.None ? 0f : iconSize;
            float pad = hasText && iw > 0f ? 6f : 0f;
            float avail = r.width - style.padding.horizontal;
            // Text width is clipped to the space left after padding, icon and gap. For example, a
            // 100px button with 10px padding, a 16px icon and 50px of text has total 72, so it is
            // centred at r.x + 14.
            float tw = hasText ? Mathf.Min(SizeOf(_btnText, label).x, Mathf.Max(0f, avail - iw - pad)) : 0f;
            float total = tw + iw + pad;
            float x = align == TextAnchor.MiddleLeft ? r.x + style.padding.left : r.x + (r.width - total) * 0.5f;
            if (iw > 0f)
            {
                Icon(new Rect(x, r.y + (r.height - iconSize) * 0.5f, iconSize, iconSize), icon, teal);
            }
            if (hasText)
            {
                Lbl(new Rect(x + iw + pad, r.y, tw + 1f, r.height), label, _btnText);
            }
        }

        /// <summary>
        /// Equal-width icon buttons that ALWAYS fit the window: columns shrink first and wrap
        /// to extra rows instead of clipping off the right edge. Labels only show when the
        /// chosen column width can carry them; otherwise the labels move into each button's
        /// hover tip.
        /// </summary>
        private int IconButtons(params (string label, IconId icon, bool active, string tip)[] items)
        {
            int n = items.Length;
            if (n == 0)
            {
                return -1;
            }
            int maxCols = n;
            // Starts with all items in one row and drops columns until each cell is at least 36px
            // wide, or only one column is left.
            for (; maxCols > 1 && IbCellW(maxCols) < 36f; maxCols--) { }
            int cols = maxCols;
            bool labels = false;
            // Tries fewer and fewer columns, each k being a row count, for the first layout whose
            // cells fit every label. If none fits, it keeps maxCols and shows icons only. For
            // example, at _w 300 with 5 items, it tries 5, 3 and then 2 columns, and stops once a
            // layout would need a single column.
            for (int k = 1; k <= n; k++)
            {
                int need = (n + k - 1) / k;
                if (need < 2 && n > 1)
                {
                    break;
                }
                if (need <= maxCols && IbLabelsFit(items, IbCellW(need)))
                {
                    cols = need;
                    labels = true;
                    break;
                }
            }
            float cw = IbCellW(cols);
            int clicked = -1;
            for (int i = 0; i < n; i += cols)
            {
                // Every row except the last gets 4px extra for the gap below it.
                Rect row = Line(28f + (i + cols < n ? 4f : 0f));
                for (int j = 0; j < cols && i + j < n; j++)
                {
                    var (label, icon, active, tip) = items[i + j];
                    Rect r = new(row.x + j * (cw + 4f), row.y, cw, 28f);
                    // Buttons without an icon always show their label, since they would be blank
                    // otherwise.
                    bool text = labels || icon == IconId.None;
                    // With the label hidden, the tip becomes "label – tip", or just the label, and
                    // is only built while hovered during repaint.
                    string hover = text ? tip : !IsRepaint || !Hover(r) ? null : string.IsNullOrEmpty(tip) ? label : label + " – " + tip;
                    if (ButtonAt(r, text ? label : "", active ? _buttonActive : _button, icon, hover))
                    {
                        clicked = i + j;
                    }
                }
            }
            // Returns the index of the clicked item, or -1.
            return clicked;
        }

        /// <summary>
        /// Cell width splits the line after 4px gaps: at _w 300, 3 columns give (300 − 8) / 3 ≈
        /// 97.3.
        /// </summary>
        private float IbCellW(int cols) => (_w - 4f * (cols - 1)) / cols;

        private static int[] Indices(int n)
        {
            int[] idx = new int[n];
            for (int i = 0; i < n; i++)
            {
                idx[i] = i;
            }
            return idx;
        }

        private bool IbLabelsFit((string label, IconId icon, bool active, string tip)[] items, float cw)
        {
            foreach (var (label, icon, active, _) in items)
            {
                // Each label needs its text width in its own style, plus 22px when it has an icon,
                // plus 1px, to fit.
                if (!string.IsNullOrEmpty(label) && SizeOf(active ? _buttonActive : _button, label).x +
                    (icon == IconId.None ? 0f : 22f) + 1f > cw)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Uniform wrapped grid — columns shrink until the widest label fits.</summary>
        /// <summary>
        /// A grid of buttons, one active per item test. hover is another name for tip;
        /// commitAfter commits the click as an edit. filled, equal, wrapLabels, live and
        /// markMissing ask for what every grid does: equal cells filling the row, the click
        /// applied at once.
        /// </summary>
        private void Grid<T>(IList<T> items, int perRow, Func<T, string> label, Func<T, bool> active, Action<T> onClick,
            bool small = false, Func<T, string> tip = null, bool filled = false, bool live = false, bool markMissing = false,
            bool equal = false, Func<T, string> hover = null, bool wrapLabels = false, bool commitAfter = false)
        {
            // When hover is given and tip is not, hover is used as the tip.
            tip ??= hover;
            if (items == null || items.Count == 0)
            {
                return;
            }
            GUIStyle inactive = small ? _chip : _button;
            GUIStyle on = small ? _chipActive : _buttonActive;
            float rowH = small ? 24f : 27f;

            // Columns are capped by the item count, so 2 items never spread over 3 cells.
            int per = Mathf.Clamp(perRow, 1, items.Count);
            // The cached label list is taken and the field cleared while in use, so any Grid
            // reached during this call gets its own list instead of clearing this one. It is
            // handed back at the end.
            List<string> labels = _gridLabels ?? [];
            _gridLabels = null;
            labels.Clear();
            float natural = 0f;
            for (int i = 0; i < items.Count; i++)
            {
                string s = label(items[i]);
                labels.Add(s);
                natural = Mathf.Max(natural, SizeOf(inactive, s).x);
            }
            // Drops columns until the widest label fits. For example, at _w 300 with a 120px
            // label, 3 columns give 97.3px cells, so 2 columns (148px) are used.
            for (; per > 1 && (_w - 4f * (per - 1)) / per < natural; per--) { }

            float cell = (_w - 4f * (per - 1)) / per;
            T clicked = default;
            bool anyClicked = false;
            for (int i = 0; i < items.Count; i += per)
            {
                Rect row = Line(rowH + (i + per < items.Count ? 4f : 0f));
                for (int j = 0; j < per && i + j < items.Count; j++)
                {
                    T item = items[i + j];
                    Rect r = new(row.x + j * (cell + 4f), row.y, cell, rowH);
                    if (tip != null && IsRepaint && Hover(r))
                    {
                        Tip(r, tip(item));
                    }
                    if (UiButton(r, labels[i + j], active(item) ? on : inactive))
                    {
                        clicked = item;
                        anyClicked = true;
                    }
                }
            }
            labels.Clear();
            _gridLabels = labels;

            Spacer(2f);
            // The click is applied once, after every row is drawn, with the last clicked item if
            // there were several.
            if (anyClicked)
            {
                onClick(clicked);
                if (commitAfter) Change();
            }
        }

        /// <summary>Wrapped chip cloud — rows stretch to fill the width.</summary>
        private void Chips<T>(IList<T> items, Func<T, string> label, Func<T, bool> active, Action<T> onClick, Func<T, string> tip = null)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }
            float[] w = ChipWidths(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                // Each chip is as wide as its label plus 4px, but never wider than the line.
                w[i] = Mathf.Min(_w, SizeOf(_chip, label(items[i])).x + 4f);
            }
            T clicked = default;
            bool anyClicked = false;
            for (int start = 0; start < items.Count;)
            {
                int end = start;
                float used = 0f;
                // A row always takes at least one chip, then adds chips while they fit with 4px
                // gaps.
                while (end < items.Count && (end == start || used + 4f + w[end] <= _w))
                {
                    used += (end == start ? 0f : 4f) + w[end];
                    end++;
                }
                // Leftover width is shared out over the row's chips, except on the last row. For
                // example, chips of 100 and 120 on a 300px line use 224, so each grows by 38.
                float grow = end - start > 0 && end < items.Count ? (_w - used) / (end - start) : 0f;
                Rect r = Line(24f + (end < items.Count ? 4f : 0f));
                float cursor = r.x;
                for (int i = start; i < end; i++)
                {
                    float cw = w[i] + grow;
                    Rect cr = new(cursor, r.y, cw, 24f);
                    if (tip != null && IsRepaint && Hover(cr))
                    {
                        Tip(cr, tip(items[i]));
                    }
                    if (UiButton(cr, label(items[i]), active(items[i]) ? _chipActive : _chip))
                    {
                        clicked = items[i];
                        anyClicked = true;
                    }
                    cursor += cw + 4f;
                }
                start = end;
            }
            Spacer(2f);
            if (anyClicked)
            {
                onClick(clicked);
            }
        }

        /// <summary>Checkbox-style toggle: click toggles, accent check square when on.</summary>
        private bool Toggle(string label, bool value, string tip = null)
        {
            float rh = Mathf.Max(22f, HeightOf(_label, label, _w - 26f) + 2f);
            Rect r = Line(rh);
            Tip(r, tip);
            // The whole row is an invisible button, so clicking the label also toggles. Callers
            // must store the returned value.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none))
            {
                value = !value;
            }
            if (IsRepaint)
            {
                Rect box = new(r.x, r.y + 2f, 18f, 18f);
                bool hover = Hover(r);
                (value ? _chipActive : _skin.textField).Draw(box, GUIContent.none, hover, false, false, false);
                if (value)
                {
                    Icon(new Rect(box.x + 2f, box.y + 2f, 14f, 14f), IconId.Check, Pal.AccentInk);
                }
                Lbl(new Rect(r.x + 26f, r.y, r.width - 26f, rh), label, _label);
            }
            return value;
        }

        /// <summary>
        /// A full-width toggle button: active style and the check icon when ON, the plain
        /// button style when OFF.
        /// </summary>
        private bool ToggleButton(string label, bool value, string tip = null)
        {
            Rect r = Line(28f);
            if (ButtonAt(r, label, value ? _buttonActive : _button, value ? IconId.Check : IconId.None, tip))
            {
                value = !value;
            }
            return value;
        }

        private string TextRow(string label, string value, string id)
        {
            Rect r = Line(26f);
            // Without a label the field takes the full width.
            float lw = string.IsNullOrEmpty(label) ? 0f : LabelW;
            if (lw > 0f)
            {
                Lbl(new Rect(r.x, r.y, lw - 6f, r.height), label, _status);
            }
            // The control name is set just before the field so it attaches to this text field.
            GUI.SetNextControlName(ControlName(id));
            Rect fr = new(r.x + lw, r.y, r.width - lw, r.height);
            string next = GUI.TextField(fr, value ?? "", _field);
            GuiFocus.Track(ControlName(id), fr);
            return next;
        }

        private string TextAreaRow(string label, string value, string id, float minHeight = 48f)
        {
            float lw = string.IsNullOrEmpty(label) ? 0f : LabelW;
            // Height follows the wrapped text and stays between minHeight and 220px.
            float h = Mathf.Clamp(HeightOf(_skin.textArea, value ?? "", _w - lw), minHeight, 220f);
            Rect r = Line(h);
            if (lw > 0f)
            {
                Lbl(new Rect(r.x, r.y, lw - 6f, 22f), label, _status);
            }
            GUI.SetNextControlName(ControlName(id));
            Rect fr = new(r.x + lw, r.y, r.width - lw, r.height);
            string next = GUI.TextArea(fr, value ?? "", _skin.textArea);
            GuiFocus.Track(ControlName(id), fr);
            return next;
        }
    }
}
