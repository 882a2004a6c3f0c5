/*
 * Draws the editor panels that edit a surface's look and an object's motion, and holds helpers
 * that count and delete a map's custom materials. DrawLook and DrawMotion run on every GUI event
 * inside a collapsible section. Each keeps a context object per id whose Look or M and Set fields
 * are refreshed on each call, and passes that context's stable delegates to shared row widgets
 * such as ColorRow, Grid, LookSlider and IconButtons. Label and button arrays are rebuilt only
 * when Loc.Version or the toggle states change, so repeated repaints reuse the same arrays. Edits
 * are written straight into the spec objects and reported through ctx.Done or Change(false, false,
 * true); motion part toggles are deferred through Later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor {
    internal sealed partial class EditorUi : MonoBehaviour {
        /// <summary>
        /// How many spots in the whole map point at the named custom material.
        /// </summary>
        private static int MatUsers(PeakMap map, string value) {
            // Sums matches across props, terrain, rocks and scatters. A null map or a null
            // collection adds 0 through the ?. and ?? 0 chain, and null entries are skipped. For
            // example, two props and one rock pointing at the material give 2 + 0 + 1 + 0 = 3.
            return (map?.Props?.Count(p => p != null && Same(p.Material, value)) ?? 0)
                   + (map?.Terrain?.Count(t => t != null && Same(t.Material, value)) ?? 0)
                   + (map?.Rocks?.Count(r => r != null && Same(r.Material, value)) ?? 0)
                   + (map?.Scatters?.Count(s => s != null && Same(s.Material, value)) ?? 0);
        }

        /// <summary>
        /// Delete a custom material: everything that pointed at it falls back to
        /// the default, the entry and its recent-list note are dropped.
        /// </summary>
        private void MatDeleteCustom(PeakMap map, string key) {
            // Without a Materials dictionary the method stops at once, so references on map parts
            // are left untouched as well.
            if (map?.Materials == null) {
                return;
            }
            // Map parts refer to the material by the prefixed string, while the dictionary is
            // keyed by the bare key. Key "rust" is therefore matched as "custom:rust" on parts and
            // as "rust" among the keys.
            string value = "custom:" + key;
            // The cleared value differs by collection: props and rocks are reset to null, terrain
            // bands and scatters to an empty string. The ?? [] lets a missing collection be
            // skipped.
            foreach (var prop in map.Props ?? []) {
                if (prop != null && Same(prop.Material, value)) {
                    prop.Material = null;
                }
            }
            foreach (var band in map.Terrain ?? []) {
                if (band != null && Same(band.Material, value)) {
                    band.Material = "";
                }
            }
            foreach (var rock in map.Rocks ?? []) {
                if (rock != null && Same(rock.Material, value)) {
                    rock.Material = null;
                }
            }
            foreach (var scatter in map.Scatters ?? []) {
                if (scatter != null && Same(scatter.Material, value)) {
                    scatter.Material = "";
                }
            }
            // ToList snapshots the matching keys first, because removing from a Dictionary while
            // enumerating its Keys throws. Comparing with Same, rather than doing one lookup,
            // removes every key that Same treats as equal to key.
            foreach (string name in map.Materials.Keys.Where(k => Same(k, key)).ToList()) {
                map.Materials.Remove(name);
            }
            // An emptied dictionary is stored as null, the same state the check at the top of the
            // method returns on.
            if (map.Materials.Count == 0) {
                map.Materials = null;
            }
            // Recent entries are compared against the prefixed value, not the bare key.
            MatRecent.RemoveAll(k => Same(k, value));
            _matTarget = null;
            MatCustomChanged();
        }

        /// <summary>
        /// The pattern choice with its translated labels, built once per UI
        /// language – the chip row sees the same array every repaint.
        /// </summary>
        private static (string Label, string Value)[] PatternLabels {
            // The cached array is valid only while _patternLabelsLoc equals Loc.Version. When the
            // version differs, all seven entries are rebuilt once and stored together with the new
            // version.
            get {
                if (_patternLabels != null && _patternLabelsLoc == Loc.Version) {
                    return _patternLabels;
                }
                _patternLabelsLoc = Loc.Version;
                // Label is the translated chip text; Value is the lowercase string stored in
                // LookSpec.Pattern. "solid" is the value DrawLook shows when the pattern is empty.
                _patternLabels = [
                    (Loc.Tr("Einfarbig", "Solid"), "solid"),
                    (Loc.Tr("Streifen", "Stripes"), "stripes"),
                    (Loc.Tr("Diagonal", "Diagonal"), "diagonal"),
                    (Loc.Tr("Schach", "Checker"), "checker"),
                    (Loc.Tr("Punkte", "Dots"), "dots"),
                    (Loc.Tr("Gitter", "Grid"), "grid"),
                    (Loc.Tr("Zickzack", "Zigzag"), "zigzag")
                ];
                return _patternLabels;
            }
        }

        /// <summary>
        /// Draw and edit a surface's look: color swatches, hex field, pattern
        /// chips with a second color, pattern size, texture, gloss, metal,
        /// glow and opacity.
        /// </summary>
        private void DrawLook(LookSpec look, Action<LookSpec> set, string id = "look", string title = null) {
            // tinted marks the outer section header; moreSet marks the inner section when any of
            // texture, smoothness, metallic, glow or opacity is set. hasLook and hasTexture come
            // from the look passed in, before any edit in this call, so the rows they gate appear
            // or disappear only on a later call.
            bool tinted = !LookApplier.IsEmpty(look);
            bool moreSet = look != null && (!string.IsNullOrEmpty(look.Texture) || look.Smoothness != null || look.Metallic != null || look.Glow != null || look.Opacity != null);
            bool hasLook = look != null;
            bool hasTexture = !string.IsNullOrEmpty(look?.Texture);
            // One LookCtx per id is kept across frames so its delegates stay the same instances.
            // Look, Set and MoreSet are overwritten on every call, so those delegates act on the
            // current look and setter.
            if (!_lookCtx.TryGetValue(id, out var ctx)) {
                _lookCtx[id] = ctx = new LookCtx(this, id);
            }
            ctx.Look = look;
            ctx.Set = set;
            ctx.MoreSet = moreSet;
            // The summary text is built only during Repaint; other events pass null. When the
            // section is collapsed the method returns here.
            if (!BeginSection(id, title ?? Loc.Tr("Aussehen", "Look"), IsRepaint ? InLookSummary(ctx.Look) : null, tinted, IconId.Sparkle)) {
                return;
            }
            Heading(Loc.Tr("Farbe", "Color"));
            // Color1 receives the chosen color. allowNone is true, so an Original tile is shown,
            // and clicking it applies null.
            ColorRow(ctx.Look?.Color, ctx.Color1, Cat(id, "c1"), true);
            Heading(Loc.Tr("Muster", "Pattern"));
            // An empty or null pattern counts as "solid". The result is stored on ctx before Grid
            // runs, so the chip callbacks passed to Grid have it available.
            string pat = string.IsNullOrEmpty(ctx.Look?.Pattern) ? "solid" : ctx.Look.Pattern;
            ctx.Pattern = pat;
            Grid(PatternLabels, 4, x => x.Item1, ctx.PatternActive, ctx.PatternPick);
            // The second color, pattern size and see-through rows appear only for a non-solid
            // pattern on an existing look. l is reloaded from ctx.Look between rows rather than
            // kept, so each row works on whatever ctx.Look holds at that point.
            if (pat != "solid" && hasLook) {
                LookSpec l = ctx.Look;
                InCaption(Loc.Tr("Zweite Farbe", "Second color"));
                ColorRow(l.Color2, ctx.Color2, Cat(id, "c2"), false);
                l = ctx.Look;
                // The slider shows 2 when PatternSize is unset. A value is written only when the
                // slider moved away from the shown value, so merely drawing an unset size stores
                // nothing.
                float size = Slider(Loc.Tr("Mustergröße", "Pattern size"), l.PatternSize ?? 2f, 0.1f, 10f, "m");
                if (!Mathf.Approximately(size, l.PatternSize ?? 2f)) {
                    l.PatternSize = Mathf.Round(size * HpCapH) / HpCapH; // 0.05 m is below a pixel
                    ctx.Done();
                }
                l = ctx.Look;
                // The toggle shows as on only when Cutout is true and LookApplier.IsClear accepts
                // the main color. Turning it on writes both of them.
                bool clearBase = (l.Cutout ?? false) && LookApplier.IsClear(l.Color);
                bool newClearBase = Toggle(Loc.Tr("Grund durchsichtig (Löcher – Netz, Zaun, Gitter)", "See-through base (holes – net, fence, grate)"), clearBase,
                                           Loc.Tr("Nur die zweite Farbe bleibt stehen. Gitter + Mustergröße 0,25 m = Tornetz. Der Kollider bleibt.", "Only the second color remains. Grid + pattern size 0.25 m = goal net. The collider stays."));
                if (newClearBase != clearBase) {
                    if (newClearBase) {
                        // Turning on sets the base color to "transparent" with Cutout, and gives
                        // an empty second color a fixed light default so the pattern stays
                        // visible. Turning off clears Color and Cutout to null, which returns the
                        // base to the original color rather than to the color set before.
                        l.Color = "transparent";
                        l.Cutout = true;
                        if (string.IsNullOrEmpty(l.Color2)) {
                            l.Color2 = "#F4F4F4";
                        }
                    } else {
                        l.Color = null;
                        l.Cutout = null;
                    }
                    ctx.Done();
                }
            }
            Spacer(2);
            // Texture, gloss, glow, opacity – tucked away in their own section
            if (BeginSection(ctx.MoreId, Loc.Tr("Textur, Glanz, Leuchten, Durchsicht", "Texture, gloss, glow, opacity"), IsRepaint ? InLookMoreSummary(ctx.Look) : null, moreSet, IconId.Tiles)) {
                // Each entry pairs a file name with its source. A source of "Bibliothek" is
                // labeled library; any other source is labeled map.
                var files = LookApplier.ListTextures();
                if (files.Count == 0) {
                    Muted(Loc.Tr("Keine Bilder gefunden – PNG/JPG in den Texturordner legen.", "No images found – put PNG/JPG files into the texture folder."));
                } else {
                    Hint(Loc.Tr("Eigene Textur, mit der Farbe eingefärbt (weiß = unverändert).", "Custom texture, tinted with the color (white = unchanged)."));
                }
                // An unset texture is treated as "", so the No texture row shows as active.
                // Clicking a row writes only when it is not already the current choice.
                string tex = ctx.Look?.Texture ?? "";
                if (ListRow(Line(26), Loc.Tr("Keine Textur", "No texture"), null, tex == "", IconId.Close) && tex != "") {
                    // The write goes through ctx.Ensure() rather than ctx.Look, because ctx.Look
                    // may be null here, as the ?. above allows.
                    ctx.Ensure().Texture = null;
                    ctx.Done();
                }
                foreach ((string file, string from) in files) {
                    string origin = from == "Bibliothek" ? Loc.Tr("Bibliothek", "library") : Loc.Tr("Karte", "map");
                    if (ListRow(Line(26), file, origin, tex == file, IconId.Tiles) && tex != file) {
                        ctx.Ensure().Texture = file;
                        ctx.Done();
                    }
                }
                // IconButtons returns the index of the pressed button. 0 opens the map's textures
                // subfolder, or passes null when EditorSession.MapDir is empty; 1 opens the shared
                // library folder.
                int folder = IconButtons(LookFolderButtons());
                if (folder == 0) {
                    OpenFolder(string.IsNullOrEmpty(EditorSession.MapDir) ? null : Path.Combine(EditorSession.MapDir, "textures"));
                } else if (folder == 1) {
                    OpenFolder(LookApplier.LibraryTextures);
                }
                if (hasTexture) {
                    LookSpec l = ctx.Look;
                    // The tile size shows 4 when unset and is stored rounded to half metres: a
                    // drag to 7.3 gives Round(14.6) / 2 = 7.5.
                    float tile = Slider(Loc.Tr("Kachelgröße", "Tile size"), l.Tiling ?? 4f, 0.5f, 40f, "m");
                    if (!Mathf.Approximately(tile, l.Tiling ?? 4f)) {
                        l.Tiling = Mathf.Round(tile * 2f) / 2f;
                        ctx.Done();
                    }
                    l = ctx.Look;
                    // Cutout is stored as true or null, never false, so switching it off leaves
                    // the field unset. The see-through base toggle above writes the same flag.
                    bool cutout = l.Cutout ?? false;
                    bool newCutout = Toggle(Loc.Tr("Durchsichtige Stellen der Textur sind Löcher", "Transparent parts of the texture are holes"), cutout,
                                            Loc.Tr("Für PNG mit Alpha: Netze, Zäune, Blätter. Beidseitig sichtbar.", "For PNGs with alpha: nets, fences, leaves. Visible from both sides."));
                    if (newCutout != cutout) {
                        l.Cutout = newCutout ? true : (bool?)null;
                        ctx.Done();
                    }
                }
                Spacer(4);
                // The fallbacks (0.35 gloss, 0 metal, 0 glow, 1 opacity) are only what an unset
                // slider shows. LookSlider writes back only when OptionalSlider returns a
                // different number, or flips between set and unset.
                LookSlider(Loc.Tr("Glanz", "Gloss"), ctx.Look?.Smoothness, 0.35f, 0f, 1f, ctx.Smooth, ctx.Done);
                LookSlider(Loc.Tr("Metall", "Metallic"), ctx.Look?.Metallic, 0f, 0f, 1f, ctx.Metal, ctx.Done);
                LookSlider(Loc.Tr("Leuchten", "Glow"), ctx.Look?.Glow, 0f, 0f, 5f, ctx.Glow, ctx.Done);
                LookSlider(Loc.Tr("Deckkraft", "Opacity"), ctx.Look?.Opacity, 1f, 0.05f, 1f, ctx.Opacity, ctx.Done);
                Hint(Loc.Tr("Deckkraft unter 1 = Glas: durchsichtig, aber weiter begehbar.", "Opacity below 1 = glass: see-through but still walkable."));
                EndSection();
            }
            // Reset passes null to the setter, dropping the whole look. InKeepOpen runs first so
            // the section stays expanded once the look is gone. Change is reported directly
            // because no ctx callback is involved.
            if (hasLook && Button(Loc.Tr("Aussehen zurücksetzen", "Reset look"), Btn.Ghost, IconId.Undo, Loc.Tr("Zurück zum Original-Aussehen", "Back to the original look"), 28)) {
                InKeepOpen(id, true);
                set(null);
                Change(false, false, true);
            }
            EndSection();
            // Clearing ctx.Set after the section ends drops the cached context's reference to this
            // call's setter.
            ctx.Set = null;
        }

        /// <summary>
        /// The texture folder buttons in the current language – built once per
        /// UI language and reused every frame, so the row allocates nothing.
        /// </summary>
        private (string Label, IconId Icon, bool Toned, string Tip)[] LookFolderButtons() {
            // The cache is rebuilt only when Loc.Version changes. Index 0 is the map folder and
            // index 1 the library, matching the folder == 0 and folder == 1 checks in DrawLook.
            if (_lookFolderButtons != null && _lookFolderButtonsLoc == Loc.Version) {
                return _lookFolderButtons;
            }
            _lookFolderButtonsLoc = Loc.Version;
            return _lookFolderButtons = [
                (Loc.Tr("Kartenordner", "Map folder"), IconId.Folder, false,
                    Loc.Tr("Texturordner der Karte öffnen (textures/)", "Open the map's texture folder (textures/)")),
                (Loc.Tr("Bibliothek", "Library"), IconId.Folder, false,
                    Loc.Tr("Gemeinsame Textur-Bibliothek öffnen – beim Speichern kommen benutzte Bilder mit in die Karte.", "Open the shared texture library – saving copies used images into the map.")),
            ];
        }

        /// <summary>
        /// Keep a section expanded from the next frame on, without fighting a
        /// choice the user already made.
        /// </summary>
        private void InKeepOpen(string sectionId, bool open = true) {
            // An existing entry in _open is left as it is, whether open or closed. Only a section
            // without a recorded state gets the requested value.
            if (!_open.ContainsKey(sectionId)) {
                _open[sectionId] = open;
            }
        }

        /// <summary>The look section folded away: custom, original or the look's own words in one line.</summary>
        private static string InLookSummary(LookSpec look) {
            // A null look and an empty look both read as Original.
            if (look == null || LookApplier.IsEmpty(look)) {
                return Loc.Tr("Original", "Original");
            }
            // Parts are color, non-solid pattern and texture file name, joined by " · ". For
            // example, a color not in the palette, pattern "stripes" and texture "wood/oak.png"
            // give the stored hex, then Stripes, then oak. If the look is not empty but has none
            // of these three, the summary reads custom.
            List<string> parts = [];
            if (!string.IsNullOrEmpty(look.Color)) {
                parts.Add(InColorDisplay(look.Color));
            }
            if (look.Pattern != null && look.Pattern != "solid") {
                parts.Add(InPatternLabel(look.Pattern));
            }
            if (!string.IsNullOrEmpty(look.Texture)) {
                parts.Add(Path.GetFileNameWithoutExtension(look.Texture));
            }
            return parts.Count > 0 ? string.Join(" · ", parts) : Loc.Tr("angepasst", "custom");
        }

        /// <summary>The extra look folded away: just the custom ones, in one line.</summary>
        private static string InLookMoreSummary(LookSpec look) {
            // A texture wins and is the whole summary. Otherwise the set numeric fields are
            // counted: gloss and opacity set give "2 changed".
            if (look == null) {
                return Loc.Tr("Standard", "default");
            }
            if (!string.IsNullOrEmpty(look.Texture)) {
                return Path.GetFileNameWithoutExtension(look.Texture);
            }
            int n = (look.Smoothness != null ? 1 : 0) + (look.Metallic != null ? 1 : 0)
                    + (look.Glow != null ? 1 : 0) + (look.Opacity != null ? 1 : 0);
            return n > 0 ? Loc.Tr($"{n} angepasst", $"{n} changed") : Loc.Tr("Standard", "default");
        }

        /// <summary>A pattern's label in the current language – or the stored value when it is none.</summary>
        private static string InPatternLabel(string value) {
            // Matching ignores case, so a stored "Stripes" still finds its label. An unknown value
            // is shown exactly as stored.
            foreach ((string label, string pattern) in PatternLabels) {
                if (string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase)) {
                    return label;
                }
            }
            return value;
        }

        /// <summary>A color's name – the shared palette's, or the stored value when it is custom.</summary>
        private static string InColorDisplay(string value) {
            // Palette entries are (hex, label, base color) and only the first two are used here.
            // Lower- and upper-case hex letters match the same entry.
            foreach ((string hex, string label, _) in LookApplier.Palette) {
                if (string.Equals(hex, value, StringComparison.OrdinalIgnoreCase)) {
                    return label;
                }
            }
            return value;
        }

        /// <summary>
        /// The shared palette as a swatch grid plus an own hex field. "Original"
        /// comes first when allowed (only clicking it clears); a palette color
        /// counts as active even while its hex letters differ in case.
        /// </summary>
        private void ColorRow(string current, Action<string> apply, string id, bool allowNone = false, bool edit = true) {
            // A null current becomes "" so the length checks and comparisons below need no null
            // test. _crNow copies it into a field because the cached lambdas read that field
            // instead of capturing a local.
            current = current ?? "";
            _crNow = current;
            if (allowNone) {
                // The single Original tile is active when current is empty. Its pick result is 0
                // when clicked, and apply(null) runs only if a color was set, so clicking it while
                // already original writes nothing.
                int active = InSwatchGrid(1, 1,
                    _ => Loc.Tr("Original", "Original"), _ => null, _crNoneActive ??= _ => _crNow.Length == 0);
                if (active == 0 && current.Length > 0) {
                    apply(null);
                }
            }
            (string Value, string Label, Color Base)[] palette = _crPalette = LookApplier.Palette;
            int pick = InSwatchGrid(palette.Length, 4, _crLabel ??= i => _crPalette[i].Label,
                _crColor ??= i => _crPalette[i].Base, _crActive ??= i => string.Equals(_crPalette[i].Value, _crNow, StringComparison.OrdinalIgnoreCase));
            // A picked swatch is applied only when it differs from current, ignoring case.
            if (pick >= 0 && !string.Equals(palette[pick].Value, current, StringComparison.OrdinalIgnoreCase)) {
                apply(palette[pick].Value);
            }
            if (edit) InHexRow(current, Cat(id, "hex"), apply);
        }

        /// <summary>
        /// The own color as #RRGGBB with a swatch of the parsed result.
        /// </summary>
        private void InHexRow(string current, string id, Action<string> apply) {
            // The row is laid out as a label LabelW minus 6 wide, then a square swatch inset 3
            // from the top with side row height minus 6, then a text field filling the rest after
            // a 6-pixel gap. For a 26-pixel row the swatch is 20 by 20.
            Rect row = Line(26);
            float labelW = LabelW;
            Rect labelR = new(row.x, row.y, labelW - 6f, row.height);
            Lbl(labelR, Loc.Tr("Eigene (Hex)", "Custom (hex)"), _status);
            Tip(labelR, Loc.Tr("Beliebige Farbe als #RRGGBB", "Any color as #RRGGBB"));
            Rect swatch = new(row.x + labelW, row.y + 3, row.height - 6, row.height - 6);
            // The swatch is drawn only on Repaint: a Pal.Line square, then a 1-pixel-inset fill in
            // the parsed color with alpha forced to 1, or in Pal.Inset when current does not
            // parse. GUI.color is saved and restored so later controls keep their tint.
            if (IsRepaint) {
                Color prev = GUI.color;
                GUI.color = Pal.Line;
                GUI.DrawTexture(swatch, Texture2D.whiteTexture);
                if (LookApplier.TryParse(current, out Color col)) {
                    GUI.color = new Color(col.r, col.g, col.b, 1f);
                    GUI.DrawTexture(new Rect(swatch.x + 1, swatch.y + 1, swatch.width - 2, swatch.height - 2), Texture2D.whiteTexture);
                } else {
                    GUI.color = Pal.Inset;
                    GUI.DrawTexture(new Rect(swatch.x + 1, swatch.y + 1, swatch.width - 2, swatch.height - 2), Texture2D.whiteTexture);
                }
                GUI.color = prev;
            }
            string name = ControlName(id);
            bool focused = GuiFocus.Name() == name;
            // only while the field is focused: Unity keeps the control state per
            // id, and inactive draft strings are never read, so dropping is free
            string draft = current.StartsWith('#') ? current : "";
            // While the field is focused, a stored draft is reused only if the value recorded with
            // it still equals current. A change made elsewhere, such as a swatch click, therefore
            // replaces half-typed text.
            if (focused && _inHexEdits.TryGetValue(name, out var ie) && ie.Value == current) {
                draft = ie.Draft;
            }
            Rect fieldR = new(swatch.xMax + 6f, row.y, row.xMax - swatch.xMax - 6f, row.height);
            GUI.SetNextControlName(name);
            // The ?? "" keeps got non-null for the Trim and checks below.
            string got = GUI.TextField(fieldR, draft, _field) ?? "";
            GuiFocus.Track(name, fieldR);
            // The placeholder is drawn over the field only on Repaint, and only when the field is
            // empty and unfocused.
            if (IsRepaint && string.IsNullOrEmpty(got) && !focused) {
                Lbl(new Rect(fieldR.x + 8, fieldR.y, fieldR.width - 10, fieldR.height), "#RRGGBB", _placeholder);
            }
            LayoutSpace(2);
            string shown = current;
            string text = got.Trim();
            // Typed text is applied only when it changed this event, is exactly seven characters
            // with a leading '#', differs from current ignoring case, and parses. Typing "#12ab3"
            // applies nothing yet; the next character, making "#12ab3f", applies "#12AB3F".
            if (got != draft && text.Length == 7 && text.StartsWith('#') && !string.Equals(text, current, StringComparison.OrdinalIgnoreCase) && LookApplier.TryParse(text, out _)) {
                shown = text.ToUpperInvariant();
                apply(shown);
            }
            // The stored pair is the field text and the value it belongs to. After an apply, the
            // next call's current equals shown, so the draft survives. Losing focus removes the
            // entry.
            if (focused) {
                _inHexEdits[name] = (got, shown);
            } else {
                _inHexEdits.Remove(name);
            }
        }

        /// <summary>A chip row of swatch tiles.</summary>
        private int InSwatchGrid(int count, int perRow, Func<int, string> label,
                                 Func<int, Color?> color, Func<int, bool> active) {
            // Forwards unchanged to WoSwatchChips. ColorRow treats a result of 0 or more as the
            // picked tile index.
            return WoSwatchChips(count, perRow, label, color, active);
        }

        /// <summary>
        /// A slider that writes only what it moved.
        /// </summary>
        private void LookSlider(string label, float? value, float fallback, float min, float max, Action<float?> apply, Action done) {
            // A change means either got and value differ in being set, or both are set and differ
            // by more than Mathf.Approximately allows. value.Value is read only after the first
            // test has shown that value also has a value.
            float? got = OptionalSlider(label, value, fallback, min, max, "");
            if (got.HasValue != value.HasValue || (got.HasValue && !Mathf.Approximately(got.Value, value.Value))) {
                apply(got);
                done();
            }
        }

        /// <summary>
        /// The motion tool buttons in the current language and with the current
        /// on/off states – built once per (language, states) and reused every
        /// frame, so the row allocates nothing.
        /// </summary>
        private (string Label, IconId Icon, bool Toned, string Tip)[] MotionButtons(bool rotating, bool swinging, bool wobbling, bool hasPath) {
            // The cache key is Loc.Version shifted left by 4, plus one bit per state: rotate 1,
            // swing 2, wobble 4, path 8. Version 3 with swing and path on gives 48 | 2 | 8 = 58.
            int key = (Loc.Version << 4) | (rotating ? 1 : 0) | (swinging ? 2 : 0) | (wobbling ? 4 : 0) | (hasPath ? 8 : 0);
            if (_motionButtons != null && key == _motionButtonsKey) {
                return _motionButtons;
            }
            _motionButtonsKey = key;
            // Entries are ordered rotate, swing, wobble, path, matching the case numbers in
            // MotionToggleLater. An active part shows a check icon and has its Toned flag set.
            return _motionButtons = [
                (Loc.Tr("Drehen", "Rotate"), rotating ? IconId.Check : IconId.Rotate, rotating,
                    Loc.Tr("Dreht sich dauerhaft um eine Achse", "Spins constantly around an axis")),
                (Loc.Tr("Schwingen", "Swing"), swinging ? IconId.Check : IconId.Wave, swinging,
                    Loc.Tr("Pendelt hin und her oder kippt", "Swings back and forth or tilts")),
                (Loc.Tr("Taumeln", "Wobble"), wobbling ? IconId.Check : IconId.Repeat, wobbling,
                    Loc.Tr("Geneigt wie ein Kreisel – die Neigung wandert im Kreis", "Tilted like a spinning top – the lean travels around")),
                (Loc.Tr("Weg A→B", "Path A→B"), hasPath ? IconId.Check : IconId.Route, hasPath,
                    Loc.Tr("Fährt Punkte ab – z. B. eine Plattform", "Travels between points – e.g. a platform"))
            ];
        }

        /// <summary>
        /// Toggles the picked motion part one event later (Later), so this
        /// frame's press does not double-toggle.
        /// </summary>
        private void MotionToggleLater(int pick, MotionSpec m, Action<MotionSpec> set) {
            // m and set are captured at the press. With no spec yet, a new one is handed to set
            // before the part is added, so the first toggle on a static object both creates the
            // spec and turns on the chosen part.
            Later(() => {
                if (m == null) {
                    m = new MotionSpec();
                    set(m);
                }
                switch (pick) {
                    case 0:
                        if (m.Rotate == null) {
                            m.Rotate = new RotateSpec();
                        } else {
                            m.Rotate = null;
                        }
                        break;
                    case 1:
                        if (m.Swing == null) {
                            m.Swing = new SwingSpec();
                        } else {
                            m.Swing = null;
                        }
                        break;
                    case 2:
                        if (m.Wobble == null) {
                            m.Wobble = new WobbleSpec();
                        } else {
                            m.Wobble = null;
                        }
                        break;
                    case 3:
                        // A new path starts with two points, (0,0,0) and (0,3,0), so it passes the
                        // Points.Count > 0 check that DrawMotion uses to show the path rows.
                        if (m.Path == null) {
                            m.Path = new PathSpec { Points = [new float[] { 0, 0, 0 }, new float[] { 0, 3, 0 }] };
                        } else {
                            m.Path = null;
                        }
                        break;
                }
                // Every toggle, on or off, reports a change. Turning all parts off leaves an empty
                // MotionSpec, not null.
                Change(false, false, true);
            });
        }

        /// <summary>
        /// The "Bewegung" section: four icon buttons toggle the parts (rotate /
        /// swing / wobble / moving path, combinable), then the set ones get their
        /// own rows, and general things (offset, ramp-up, carrying players) stand
        /// at the bottom. Everything goes into the motion spec.
        /// </summary>
        private void DrawMotion(MotionSpec m, Action<MotionSpec> set, string id) {
            // The summary is computed only on Repaint: a null or empty spec reads static, and any
            // other spec is described by ForgeMotion.Describe.
            string summary = !IsRepaint
                ? null
                : m == null || m.IsEmpty
                    ? Loc.Tr("steht still", "static")
                    : ForgeMotion.Describe(m);
            // The section id is the fixed "motion" rather than the id passed in, so its open state
            // is the same for every object.
            if (!BeginSection("motion", Loc.Tr("Bewegung", "Motion"), summary, m != null, IconId.Route)) {
                return;
            }
            bool preview = Toggle(Loc.Tr("Im Editor abspielen (alle Objekte)", "Play in the editor (all objects)"), ForgeMotion.PreviewInEditor,
                Loc.Tr("Sonst steht im Editor alles still – gebaut wird in der Grundstellung.", "Otherwise everything stays still in the editor – building happens in the rest position."));
            // The preview flag lives on ForgeMotion for all objects and is written only when the
            // toggle actually changed.
            if (preview != ForgeMotion.PreviewInEditor) {
                ForgeMotion.PreviewInEditor = preview;
            }
            bool rotating = m?.Rotate != null, swinging = m?.Swing != null, wobbling = m?.Wobble != null;
            // A path counts as on only when it has at least one point.
            bool hasPath = m?.Path?.Points != null && m.Path.Points.Count > 0;

            int pick = IconButtons(MotionButtons(rotating, swinging, wobbling, hasPath));
            if (pick >= 0) {
                // InKeepOpen marks the section open unless a state is already recorded; the part
                // toggle itself runs one event later.
                InKeepOpen("motion", true);
                MotionToggleLater(pick, m, set);
            }
            // Without a spec, only the hint follows, because the part rows need a MotionSpec.
            if (m == null) {
                Hint(Loc.Tr("Oben wählen, wie es sich bewegt – mehreres lässt sich kombinieren.", "Pick above how it moves – several can be combined."));
                EndSection();
                return;
            }
            // A null id shares the "" context. mc.M and mc.Set are refreshed on each call so the
            // cached delegates such as RotAxis, SpeedPick, Pivot and Hit act on the current spec.
            if (!_motionCtx.TryGetValue(id ?? "", out var mc)) {
                _motionCtx[id ?? ""] = mc = new MotionCtx(this);
            }
            mc.M = m;
            mc.Set = set;
            if (m.Rotate != null) {
                Heading(Loc.Tr("Drehen", "Rotate"));
                AxisRow(m.Rotate.Axis, mc.RotAxis);
                // The speed is stored in whole degrees per second: a drag to 47.6 stores 48.
                float speed = Slider(Loc.Tr("Tempo", "Speed"), m.Rotate.Speed, -360f, 360f, "°/s");
                if (!Mathf.Approximately(speed, m.Rotate.Speed)) {
                    m.Rotate.Speed = Mathf.Round(speed);
                    Change(false, false, true);
                }
                // Preset speed chips are shown below the slider, six per row.
                Grid(RotSpeedSteps, 6, RotSpeedLabel, mc.SpeedActive, mc.SpeedPick);
            }
            if (m.Swing != null) {
                Heading(Loc.Tr("Schwingen / Kippen", "Swing / tilt"));
                AxisRow(m.Swing.Axis, mc.SwingAxis);
                // The amplitude runs from 1 to 90 degrees and is stored in whole degrees.
                float angle = Slider(Loc.Tr("Ausschlag", "Amplitude"), m.Swing.Angle, 1f, 90f, "°");
                if (!Mathf.Approximately(angle, m.Swing.Angle)) {
                    m.Swing.Angle = Mathf.Round(angle);
                    Change(false, false, true);
                }
                // The period is stored to tenths of a second: 2.34 becomes 2.3.
                float period = Slider(Loc.Tr("Dauer", "Period"), m.Swing.Period, 0.5f, HpCapH, "s");
                if (!Mathf.Approximately(period, m.Swing.Period)) {
                    m.Swing.Period = Mathf.Round(period * 10f) / 10f;
                    Change(false, false, true);
                }
            }
            if (m.Wobble != null) {
                Heading(Loc.Tr("Taumeln", "Wobble"));
                // The lean runs from 0 to 45 degrees and the travel speed from -60 to 60 degrees
                // per second; both are stored rounded to whole degrees.
                float angle = Slider(Loc.Tr("Neigung", "Lean"), m.Wobble.Angle, 0f, 45f, "°");
                if (!Mathf.Approximately(angle, m.Wobble.Angle)) {
                    m.Wobble.Angle = Mathf.Round(angle);
                    Change(false, false, true);
                }
                float speed = Slider(Loc.Tr("Wandern", "Travel"), m.Wobble.Speed, -60f, 60f, "°/s");
                if (!Mathf.Approximately(speed, m.Wobble.Speed)) {
                    m.Wobble.Speed = Mathf.Round(speed);
                    Change(false, false, true);
                }
                Hint(Loc.Tr("Die Neigung zeigt nacheinander in alle Richtungen (einmal rundum in 360 / Tempo s) – das Objekt dreht sich dabei nicht. Drehpunkt unten = Kreisel, oben = hängender Stein.",
                    "The lean points in every direction in turn (once around in 360 / speed s) – the object itself does not spin. Pivot at the bottom = spinning top, at the top = hanging stone."));
            }
            // where it swings from – for all three building blocks
            if (m.Rotate != null || m.Swing != null || m.Wobble != null) {
                m.Pivot ??= [0, 0, 0];
                Vector3Row(Loc.Tr("Drehpunkt", "Pivot"), m.Pivot, Cat(id, "piv"), mc.Pivot);
                Hint(Loc.Tr("Versatz im Objekt in m. Pendel: Punkt oben, z. B. Y = 10.",
                    "Offset inside the object in m. Pendulum: point at the top, e.g. Y = 10."));
            }
            // Path rows appear only for a path that has points.
            if (m.Path?.Points != null && m.Path.Points.Count > 0) {
                DrawPath(m.Path, id);
            }
            Heading(Loc.Tr("Allgemein", "General"));
            // Offset is stored exactly as entered, unlike the rounded slider values.
            float offset = InNumber(Loc.Tr("Versatz", "Offset"), m.Offset, Cat(id, "off"), "s", Loc.Tr("Zeitversatz – so laufen mehrere gleiche Objekte nicht im Gleichschritt.", "Time offset – keeps several identical objects out of step."), true);
            if (!Mathf.Approximately(offset, m.Offset)) {
                m.Offset = offset;
                Change(false, false, true);
            }
            DrawClock(m, id);
            if (m.Rotate != null || m.Swing != null || m.Wobble != null) {
                // A ramp change under 0.9 s is ignored, and a larger one stores a multiple of 5:
                // dragging to 42 stores Round(8.4) * 5 = 40, and to 43 stores 45.
                float ramp = Slider(Loc.Tr("Anlauf", "Ramp-up"), m.Ramp, 0f, 600f, "s");
                if (Mathf.Abs(ramp - m.Ramp) > 0.9f) {
                    m.Ramp = Mathf.Round(ramp / 5f) * 5f;
                    Change(false, false, true);
                }
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Drehtempo und Ausschlag steigen über diese Zeit bis voll – erst ruhig, dann immer wilder. 0 = sofort voll.",
                    "Spin speed and amplitude rise to full over this time – calm at first, then wilder and wilder. 0 = full at once."));
                // Start strength is shown in percent but stored as a fraction, so 30 % stores 0.3.
                // The row appears only while a ramp is set, but RampFrom stays stored when the
                // ramp returns to 0.
                if (m.Ramp > 0) {
                    float start = Slider(Loc.Tr("Stärke am Anfang", "Strength at start"), m.RampFrom * 100f, 0f, 100f, "%");
                    if (Mathf.Abs(start - m.RampFrom * 100f) > 0.9f) {
                        m.RampFrom = Mathf.Round(start) / 100f;
                        Change(false, false, true);
                    }
                }
            }
            // Carry and the hit rows are shown whatever parts are on.
            bool carry = Toggle(Loc.Tr("Spieler mitnehmen (darauf stehen, daran klettern)", "Carry players (standing on it, climbing it)"), m.Carry, null);
            if (carry != m.Carry) {
                m.Carry = carry;
                Change(false, false, true);
            }
            // DrawHit writes through mc.Hit. mc.Set is cleared afterwards so the cached context
            // drops this call's setter.
            DrawHit(m.Hit, mc.Hit);
            mc.Set = null;
            EndSection();
        }

        /// <summary>
        /// The cached setter for point i of the moving path: one stable setter
        /// per slot, writing into the path set for this frame.
        /// </summary>
        private Action<float[]> PathPointSetter(int index) {
            // Setters are created on demand up to index and then kept. slot is a fresh local in
            // each iteration, so setter i always writes Points[i]: asking for index 2 with an
            // empty list creates the setters for slots 0, 1 and 2. Each setter writes into
            // _pathNow, so _pathNow must point at the path being drawn before a setter runs.
            while (_pathPointSet.Count <= index) {
                int slot = _pathPointSet.Count;
                _pathPointSet.Add(v => {
                    _pathNow.Points[slot] = v;
                    Change(false, false, true);
                });
            }
            return _pathPointSet[index];
        }
    }
}
