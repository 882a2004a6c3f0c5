/*
 * Immediate-mode drawing helpers for the workshop panel. They cover size and vertex-count text,
 * sidebar filter and sort rows, page navigation, info and tag boxes, an empty-state block, the
 * metadata form for maps and assets, the asset category list with English names and colours,
 * category tiles, and the publish and downloaded boxes. Every block is drawn and hit-tested in the
 * same call, starting at the x/y/width it receives. Most blocks return the height they used so the
 * caller can stack them; the publish and downloaded boxes instead return the next y. Clicks that
 * change panel state are mostly handed to Later rather than run inline, and page changes also
 * reset the shared _scroll to the top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Bridge;
using LorviNex.Online;
using UnityEngine;
using static LorviNex.Editor.EditorUi;

namespace LorviNex.Airport
{
    // Der Workshop.
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// "52 × 10 × 9 m" – die Maße einer Region, wie man sie zum Aufspannen braucht.
        internal static string SizeText(Vector3 s) => $"{Num(s.x)} × {Num(s.y)} × {Num(s.z)} m";

        /// <summary>
        /// Picks the format by magnitude: values of 10 or more get "0" and smaller ones "0.#". For
        /// example, 52.3 becomes "52" and 9.46 becomes "9.5", assuming UiNum applies the usual
        /// numeric format strings.
        /// </summary>
        private static string Num(float v) => UiNum(v, v >= 10 ? "0" : "0.#");

        /// <summary>
        /// Counts below 1000 are shown whole. From 1000 up the count is divided by 1000 with at
        /// most one decimal, so 12345 becomes "12.3" plus the thousands suffix.
        /// </summary>
        private static string VertText(int v) => v < 1000
            ? v + Loc.Tr(" Vertices", " vertices")
            : UiNum(v / 1000f, "0.#") + Loc.Tr(" Tsd. Vertices", "k vertices");

        // Überschrift in der Seitenleiste; liefert die Höhe bis zur folgenden Liste.
        private float SideHeading(float x, float y, float w, string text)
        {
            // The caption is drawn Gap high, but the returned advance is a fixed 26, whatever Gap
            // is.
            Caps(new Rect(x, y, w, Gap), text);
            return 26;
        }

        // Ein Eintrag der Such-Seitenleiste – Checkbox mit Häkchen, Anzahl und ggf.
        // ein kleiner Aus-Schalter (Filter auf Blacklist).
        private float FilterRow(
            float x,
            float y,
            float w,
            string label,
            int count,
            bool on,
            bool off,
            Action toggle,
            Action toggleOff = null,
            Color? dot = null)
        {
            // Must equal the 28 px row height used in FilterHitInner, because the caller adds this
            // value to its y.
            const float h = 28f;
            // canHide is true only when a toggleOff action exists, so the minus switch never
            // appears without something to run.
            int hit = FilterHit(x, y, w, label, count, on, off, toggleOff != null, dot);
            // A hit on the minus switch (2) is checked first; FilterHitInner already returns 2
            // before it tests the row, so the two actions never both fire.
            if (hit == 2)
                Later(toggleOff);
            else if (hit == 1) Later(toggle);
            return h;
        }

        // Zeichnet die Filter-Zeile und prüft Klicks. Rückgabe: 0 = nichts, 1 =
        // Hauptaktion (Zeile), 2 = der Aus-Schalter.
        private int FilterHit(float x, float y, float w, string label, int count, bool on, bool off = false, bool canHide = false, Color? dot = null)
        {
            // The finally block ends the memory sample and bumps the counter even though the
            // result leaves through return inside try.
            long t0 = DebugFrames.BeginMem();
            try { return FilterHitInner(x, y, w, label, count, on, off, canHide, dot); }
            finally { DebugFrames.EndMem("ws.FilterRow", t0); DebugFrames.Count("ws.FilterRow"); }
        }

        private int FilterHitInner(float x, float y, float w, string label, int count, bool on, bool off, bool canHide, Color? dot)
        {
            // The hover rectangle reaches 6 px past the content on each side, so the highlight
            // pads the checkbox and the count.
            float h = 28f;
            var row = new Rect(x - 6, y, w + 12, h);
            bool hot = Hot(row);
            if (hot)
                Fill(row, new Color(1f, 1f, 1f, 0.05f), 6);
            var chk = new Rect(x, (y + 6f), 16, 16);
            // "On" wins over "off" when both are set; with neither set, the box uses the inset
            // colour.
            Fill(chk, on ? Ws.Accent : off ? Ws.Red : Ws.Inset, 4);
            Stroke(chk, on ? Ws.Accent : off ? Ws.Red : Ws.Line, 1f, 4);
            if (on)
                IconAt(new Rect(chk.x + 2f, (chk.y + 2f), 12, 12), Icon.Check, Ws.Ink);
            // The excluded state draws a short white horizontal bar inside the box instead of a
            // check mark.
            if (off)
                Fill(new Rect(chk.x + 4f, (chk.y + 7f), 8, 2), Color.white, 0);
            // ox is where the label starts. An optional colour dot pushes it 16 px further right.
            float ox = x + 24f;
            if (dot != null)
            {
                Fill(new Rect(ox, (y + 9f), 10, 10), dot.Value, 5);
                ox += 16f;
            }

            // The label width stops 50 px before the right edge, which keeps the count column (the
            // last 44 px) free.
            Label(
                new Rect(ox, y, (w - (ox - x) - 50f), 28),
                off ? MutedEsc(label) : EscC(label),
                St(F.Body, 13, on ? Ws.Text : Ws.Muted, TextAnchor.MiddleLeft, false, on));
            Label(new Rect((x + w - 44f), y, 44, 28), GuiText.Int(count), St(F.Body, 12, Ws.Faint, TextAnchor.MiddleRight, false, false));
            // The minus switch shows while the row is hovered, or permanently once the entry is
            // already excluded, so an active exclusion stays visible and can be undone.
            if (canHide && (hot || off))
            {
                // Kleiner Aus-Schalter (Minus) links neben der Anzahl.
                var hide = new Rect((x + w - 70), (y + 4f), 20, 20);
                bool ho = Hot(hide);
                Fill(hide, ho ? Ws.Red : new Color(1f, 1f, 1f, 0.08f), 10);
                Fill(new Rect(hide.x + 6f, (hide.y + 9f), 8, 2), Color.white, 0);
                // Returning here skips the row click test below, so a click on the switch is not
                // also read as a click on the row.
                if (Click(hide, 0)) return 2;
            }

            // 1 means the row itself was clicked; 0 means nothing happened this call.
            return Click(row) ? 1 : 0;
        }

        // Sortier-Optionen als Radio-Zeilen (das aktuelle Element mit farbiger Füllung).
        // Option 1 gibt es nur im Maps-Abschnitt.
        private float SortRows(float x, float y, float w, FilterState f)
        {
            // Each option row is 28 px; the returned height is the number of rows actually drawn
            // times 28.
            const float h = 28f;
            string[] labels = SortLabels;
            float start = y;
            for (int i = 0; i < labels.Length; i++)
            {
                // Option 1 is skipped unless _section casts to 0. y is not advanced for it, so no
                // gap is left.
                if (i == 1 && (int)_section != 0) continue;
                var row = new Rect(x - 6, y, w + 12, h);
                // The active option is found by casting the sort enum to its index, so SortLabels
                // must be in the same order as the Sort values.
                bool on = (int)f.Sort == i;
                if (Hot(row))
                    Fill(row, new Color(1f, 1f, 1f, 0.05f), 6);
                var dot = new Rect(x, (y + 6f), 16, 16);
                Fill(dot, Ws.Inset, 8);
                Stroke(dot, on ? Ws.Accent : Ws.Line, 1.5f, 8);
                if (on)
                    Fill(new Rect(dot.x + 4f, (dot.y + 4f), 8, 8), Ws.Accent, 4);
                Label(new Rect(x + 24f, y, w - 24f, h), labels[i], St(F.Body, 13, on ? Ws.Text : Ws.Muted, TextAnchor.MiddleLeft, false, on));
                // Unlike the filter rows, the new sort goes straight to SetSort instead of through
                // Later.
                if (Click(row)) SetSort(f, (Sort)i);
                y += h;
            }

            // With four labels this returns 112 in section 0 and 84 in the other sections.
            return y - start;
        }

        /// Pagerzeile (‹, Ziffern mit Ellipse, ›) unter der Kartenliste.
        private float Pager(float x, float y, float w, FilterState f, int pages)
        {
            // PagerHit reports -1 when nothing was clicked; any other value is a zero-based page
            // index.
            int pick = PagerHit(x, y, w, f.page, pages, out float ph);
            if (pick >= 0)
                SetPage(f, pick);
            // ph is 0 when there is at most one page, so the caller reserves no space.
            return ph;
        }

        /// Variante ohne Filterobjekt: die gewählte Seite geht an den Callback.
        private float Pager(float x, float y, float w, int page, int pages, Action<int> go)
        {
            int pick = PagerHit(x, y, w, page, pages, out float ph);
            if (pick >= 0)
                GoPage(go, pick);
            return ph;
        }

        /// <summary>
        /// The page change and the scroll reset are queued as one action, so the new page is always
        /// shown from its top.
        /// </summary>
        private void SetPage(FilterState f, int page)
        {
            Later(() =>
            {
                f.page = page;
                _scroll = Vector2.zero;
            });
        }

        /// <summary>
        /// Same as SetPage, but the chosen page goes to the caller's callback instead of a
        /// FilterState.
        /// </summary>
        private void GoPage(Action<int> go, int page)
        {
            Later(() =>
            {
                go(page);
                _scroll = Vector2.zero;
            });
        }

        /// <summary>
        /// Draws the left arrow, the page numbers and the right arrow in one row. It returns the
        /// clicked page index or -1, and the row height through height.
        /// </summary>
        private int PagerHit(float x, float y, float w, int page, int pages, out float height)
        {
            height = 0f;
            // With zero or one page nothing is drawn, and height stays 0.
            if (pages <= 1) return -1;
            int pick = -1;
            float bs = 36f, gap = 6f;
            // Reserves centring width for up to nine middle slots plus the two arrows. For 20
            // pages that is 11 slots of 42 px each.
            float cnt = Mathf.Min(pages, 9) + 2f;
            float cx = x + ((w - cnt * (bs + gap)) * 0.5f);
            // IconButton is evaluated before the page test, so the arrow is still drawn on the
            // first page; its click is only ignored there.
            if (IconButton(new Rect(cx, y, bs, bs), Icon.ChevL, Btn.Ghost, false) && page > 0) pick = page - 1;
            cx += bs + gap;
            for (int p = 0; p < pages; p++)
            {
                // Bei ≤ 9 Seiten alle zeigen; sonst Ziffern-Logik mit Ellipse.
                if (pages <= 9 || p <= 1 || p >= pages - 2 || Mathf.Abs(p - page) <= 1)
                {
                    // Labels are one-based (p + 1). The current page uses the primary style.
                    if (Button(
                        new Rect(cx, y, bs, bs),
                        GuiText.Int(p + 1),
                        p == page ? Btn.Primary : Btn.Secondary,
                        Icon.None,
                        true,
                        13)) pick = p;
                    // cx only advances for slots that were drawn, so hidden pages leave no gaps.
                    cx += bs + gap;
                }
                else if (p == 2 || p == pages - 3)
                {
                    // An ellipsis is drawn only at indices 2 and pages - 3, so each hidden run
                    // gets at most one.
                    Label(new Rect(cx, y, bs, bs), "…", St(F.Body, 14, Ws.Muted, TextAnchor.MiddleCenter, false, false));
                    cx += bs + gap;
                }
            }

            // As on the left, the arrow is always drawn; its click is ignored on the last page.
            if (IconButton(new Rect(cx, y, bs, bs), Icon.ChevR, Btn.Ghost, false) && page < pages - 1)
                pick = page + 1;
            // Adds 10 px of spacing below the 36 px buttons, giving 46.
            height = bs + 10f;
            return pick;
        }

        /// <summary>
        /// Ratings 1 to 4 have their own words. Every other value, including 5, 0 and negatives,
        /// falls through to the top word.
        /// </summary>
        private static string StarWord(int s) => s switch
        {
            1 => Loc.Tr("Schwach", "Weak"),
            2 => Loc.Tr("Geht so", "Meh"),
            3 => Loc.Tr("Gut", "Good"),
            4 => Loc.Tr("Sehr gut", "Great"),
            _ => Loc.Tr("Gipfel!", "Summit-worthy!"),
        };

        /// Kleine Info-Box (Eyebrow-Überschrift + key/value-Zeilen).
        private float InfoBox(
            string id,
            float x,
            float y,
            float w,
            string title,
            List<(string, string)> rows)
        {
            // start is kept so that BoxEnd and the returned height cover the whole box from its
            // top.
            float start = y;
            // BoxBg and BoxEnd get the same id and bracket the content drawn between them.
            BoxBg(id, x, y, w, null, 12f);
            y += Gap;
            Caps(new Rect(x + 20f, y, w - 40f, 16), title);
            y += 26;
            foreach ((string k, string v) in rows)
            {
                // The value's height comes from the same wrapping style and width (w - 150) that
                // draw it below, with a floor of 20 px.
                float vh = Mathf.Max(
                    20,
                    Height(
                        St(F.Body, 13, Ws.Text, TextAnchor.UpperRight, true, false),
                        v,
                        w - 150));
                // Keys sit in a fixed 110 px column at one line height. A long key is not given
                // extra rows.
                Label(new Rect(x + 20f, y, 110, 20), k, St(F.Body, 13, Ws.Muted, TextAnchor.UpperLeft, false, false));
                Label(new Rect(x + 130, y, w - 150, vh), v, St(F.Body, 13, Ws.Text, TextAnchor.UpperRight, true, false));
                // Rows advance by the value's height plus 7 px, so a wrapped value pushes the
                // following keys down.
                y += vh + 7;
            }

            y += 12;
            BoxEnd(id, start, y);
            return y - start;
        }

        /// Schlagwörter als klickbare #-Chips; ein Klick setzt den Tag in die Suche.
        private float TagsBox(string id, float x, float y, float w, List<string> tags, Action<string> click)
        {
            // With no tags the box is skipped entirely and takes no height.
            if (tags.Count == 0) return 0f;
            float start = y;
            BoxBg(id, x, y, w, null, 12f);
            y += Gap;
            Caps(new Rect(x + 20f, y, w - 40f, 16), Loc.Tr("Schlagwörter", "Tags"));
            y += 26;
            // The escaped chip texts keep the order of tags, so the picked index points back to
            // the raw tag.
            float h = ChipFlow(
                new Rect(x + 20f, y, w - 40f, 200),
                tags.Select(TerminalText.Esc).ToList(),
                null,
                out int pick,
                26,
                null,
                Icon.Tag);
            if (pick >= 0)
            {
                // The tag is copied into a local before the lambda, so Later runs the click with
                // the tag chosen now.
                string t = tags[pick];
                Later(() => click(t));
            }

            // h is the height ChipFlow actually used inside its 200 px area.
            y += h + Gap;
            BoxEnd(id, start, y);
            return y - start;
        }

        /// Leerzustand: Kreis-Icon, Titel, Text und ein oder zwei Buttons.
        private float Empty(
            float x,
            float y,
            float w,
            Icon icon,
            string title,
            string text,
            string button = null,
            Action act = null,
            string button2 = null,
            Action act2 = null)
        {
            // The block always reports 280 px, however long the title or text is.
            float boxH = 280;
            var box = new Rect(x, y, w, boxH);
            Fill(box, new Color(1f, 1f, 1f, 0.025f), 16);
            var circle = new Rect((box.center.x - 42f), (y + 34f), 84, 84);
            Fill(circle, Ws.Button, 42);
            IconAt(new Rect(circle.x + 20f, circle.y + 20f, 44, 44), icon, Ws.Accent);
            Label(
                new Rect(x, circle.yMax + 14f, w, 32),
                title,
                St(F.Title, 24, Ws.Text, TextAnchor.MiddleCenter, false, false));
            Label(
                new Rect(x + w * 0.2f, circle.yMax + 50f, w * 0.6f, 44f),
                text,
                St(F.Body, 14, Ws.Muted, TextAnchor.UpperCenter, true, false));
            float by = circle.yMax + 100;
            // Two buttons appear side by side only when both labels are given. A second label
            // without a first draws no button.
            if (button != null && button2 != null)
            {
                if (Button(new Rect((box.center.x - 214f), by, 206, 40), button, Btn.Primary))
                    Later(act);
                if (Button(new Rect((box.center.x + 8f), by, 206, 40), button2, Btn.Secondary))
                    Later(act2);
            }
            else if (button != null && Button(new Rect((box.center.x - 110f), by, 220, 40), button, Btn.Primary))
            {
                Later(act);
            }

            return boxH;
        }

        /// Komma-Liste zu einer Tag-Liste (ohne Duplikate).
        internal static List<string> ParseTags(string s) =>
            (s ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Formularfelder: Titel/Autor, Kategorie (feste Liste), Schwierigkeit (nur Maps),
        // Schlagwörter (Komma-Liste + Vorschläge), Beschreibung.
        private float MetaForm(float x, float y, float w, MetaDraft d, bool map, string id, bool biome = false)
        {
            // y is the running cursor for every field below; the result is the total height the
            // form used.
            float start = y;
            Caps(new Rect(x, y, w, 16), Loc.Tr("Titel", "Title") + " *");
            y += 22;
            // Field returns the edited text each frame, and it is written straight back into the
            // draft.
            d.Title = Field(
                new Rect(x, y, w, 40),
                d.Title,
                id + "_title",
                map
                    ? Loc.Tr("z. B. „Wolkenkratzer-Parkour“", "e.g. “Skyscraper parkour”")
                    : Loc.Tr("z. B. „Holzbrücke“", "e.g. “Wooden bridge”"),
                Icon.None,
                15);
            y += 52;
            // Maps get an author field, with the local WorkshopLibrary.Name as its placeholder.
            if (map)
            {
                Caps(new Rect(x, y, w, 16), Loc.Tr("Autor", "Author"));
                y += 22;
                d.Author = Field(
                    new Rect(x, y, w, 36),
                    d.Author,
                    id + "_author",
                    WorkshopLibrary.Name,
                    Icon.User,
                    14);
                y += 48;
            }

            Caps(new Rect(x, y, w, 16), Loc.Tr("Kategorie", "Category"));
            y += 24;
            // For biome content the category is reset to empty on every draw and only a fixed
            // label is shown.
            if (biome)
            {
                // Bei Biom-Karten steht die Kategorie fest.
                d.Category = "";
                Label(
                    new Rect(x, y, w, 24),
                    Loc.Tr("Biom (fest)", "Biome (fixed)"),
                    St(F.Body, 14, Ws.Text));
                y += 28;
            }
            else
            {
                // Maps use the catalog's categories; assets use the AssetCategories list built
                // below.
                List<string> cats = map ? WorkshopLibrary.AllCategories : AssetCategories;
                // A chip is marked selected when its raw category matches the draft's category,
                // ignoring case.
                y += ChipFlow(
                    new Rect(x, y, w, 300f),
                    cats.Select(c => TerminalText.Esc(map
                        ? WorkshopLibrary.DisplayCategory(c)
                        : DisplayAssetCategory(c))).ToList(),
                    i => string.Equals(cats[i], d.Category, StringComparison.OrdinalIgnoreCase),
                    out int cp);
                if (cp >= 0)
                {
                    string c = cats[cp];
                    // Clicking the selected chip again clears the category to "". Clicking a
                    // different one replaces it.
                    d.Category = string.Equals(d.Category, c, StringComparison.OrdinalIgnoreCase) ? "" : c;
                }
            }

            y += 16;
            if (map)
            {
                Caps(new Rect(x, y, w, 16), Loc.Tr("Schwierigkeit", "Difficulty"));
                y += 24;
                // Difficulty chips work like the category chips, and each one is tinted by its own
                // difficulty value.
                List<string> diffs = WorkshopLibrary.AllDifficulties;
                y += ChipFlow(
                    new Rect(x, y, w, 100f),
                    diffs.Select(v => TerminalText.Esc(WorkshopLibrary.DisplayDifficulty(v))).ToList(),
                    i => string.Equals(diffs[i], d.Difficulty, StringComparison.OrdinalIgnoreCase),
                    out int dp,
                    28f,
                    i => Ws.Difficulty(diffs[i]));
                if (dp >= 0)
                {
                    string v = diffs[dp];
                    // Clicking the current difficulty again clears it, so a map can be left
                    // without one.
                    d.Difficulty = string.Equals(d.Difficulty, v, StringComparison.OrdinalIgnoreCase) ? "" : v;
                }

                y += 16;
            }

            Caps(new Rect(x, y, w, 16), Loc.Tr("Schlagwörter", "Tags"));
            y += 22;
            // The tags field holds raw comma text; the suggestion list below reads the draft's
            // TagList.
            d.Tags = Field(
                new Rect(x, y, w, 36),
                d.Tags,
                id + "_tags",
                Loc.Tr(
                    "mit Komma getrennt, z. B. kurz, Koop, Parkour",
                    "comma-separated, e.g. short, co-op, parkour"),
                Icon.Tag,
                14);
            y += 44;
            List<string> have = d.TagList;
            // Offers catalog tags first, then the built-in suggestions. Duplicates are removed
            // ignoring case, tags the draft already has are dropped, and at most 14 are shown.
            var avail = (map ? WorkshopLibrary.AllTags : WorkshopAssets.AllTags)
                .Concat(SuggestedTags(map))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(t => !have.Contains(t, StringComparer.OrdinalIgnoreCase))
                .Take(14)
                .ToList();
            // The suggestion caption and chips only appear when there is something left to
            // suggest.
            if (avail.Count > 0)
            {
                Label(
                    new Rect(x, y, w, Gap),
                    Loc.Tr("Vorschläge – klicken zum Hinzufügen:", "Suggestions – click to add:"),
                    St(F.Hand, 15, Ws.Muted));
                y += 22;
                y += ChipFlow(
                    new Rect(x, y, w, 200),
                    avail.Select(t => "+ " + TerminalText.Esc(t)).ToList(),
                    null,
                    out int tp,
                    24f);
                if (tp >= 0)
                {
                    string t = avail[tp];
                    // d.Tags is rewritten as the current tag list plus the picked tag, joined with
                    // ", ".
                    d.Tags = string.Join(", ", have.Concat(new[]
                    {
                        t,
                    }));
                }

                y += 12;
            }

            y += 4;
            Caps(new Rect(x, y, w, 16), Loc.Tr("Beschreibung", "Description"));
            y += 22;
            // The description area's height is derived from its current text, width and the 110
            // value.
            float dh = AreaHeight(d.Description, w, 110f);
            d.Description = TextArea(
                new Rect(x, y, w, dh),
                d.Description,
                id + "_desc",
                map
                    ? Loc.Tr(
                        "Worum geht es? Was erwartet die Spieler?",
                        "What is it about? What awaits the players?")
                    : Loc.Tr(
                        "Was ist es, wofür eignet es sich, Besonderheiten?",
                        "What is it, what is it good for, anything special?"));
            y += dh + 6;
            // The form's total height includes the 6 px after the description.
            return y - start;
        }

        private static IEnumerable<string> SuggestedTags(bool map) => map
            ? new[]
            {
                Loc.Tr("kurz", "short"), Loc.Tr("lang", "long"), "Koop", "Parkour", Loc.Tr("Anfänger", "beginner"),
                Loc.Tr("Profi", "expert"), Loc.Tr("schön", "scenic"), "Speedrun",
            }
            : new[]
            {
                Loc.Tr("Holz", "wood"), Loc.Tr("Stein", "stone"), Loc.Tr("kletterbar", "climbable"),
                Loc.Tr("groß", "large"), Loc.Tr("klein", "small"), Loc.Tr("Deko", "decor"), "Low-Poly",
            };

        /// Kategorie-Liste fürs Publish-Formular – immer komplett sichtbar,
        /// auch wenn der Katalog (noch) keinen Eintrag in einer davon hat.
        internal static List<string> AssetCategories
        {
            get
            {
                // The catalog's list is copied into a new List, so the inserts below do not touch
                // it. When the catalog has no list, the defaults of a fresh Settings are used.
                List<string> l = new(WorkshopLibrary.Meta.AssetCategories ?? new WorkshopLibrary.Settings().AssetCategories);
                // Neue fixe Kategorien kommen in älteren Nutzer-Katalogen evtl. noch nicht vor.
                if (!l.Contains("Figuren & Tiere", StringComparer.OrdinalIgnoreCase))
                    l.Insert(0, "Figuren & Tiere");
                // The weapons category goes directly before "Sonstiges" when that entry exists,
                // and at the end otherwise.
                if (!l.Contains(WeaponsCategory, StringComparer.OrdinalIgnoreCase))
                {
                    int oi = l.FindIndex(c => string.Equals(c, "Sonstiges", StringComparison.OrdinalIgnoreCase));
                    // For example, in [A, B, Sonstiges] it lands at index 2, giving [A, B,
                    // Weapons, Sonstiges].
                    l.Insert(oi >= 0 ? oi : l.Count, WeaponsCategory); // planmäßig vor „Sonstiges“
                }
                // Kategorien, die der lokale Inhalt schon verwendet, aber die nicht in der
                // Liste stehen, hier ergänzen.
                foreach (string c in WorkshopAssets.Items.Select(i => i.Category).Where(c => c.Length > 0))
                    if (!l.Contains(c, StringComparer.OrdinalIgnoreCase)) l.Add(c);
                // The list is rebuilt on every get. Categories used by local items that are still
                // missing were appended at the end, in item order.
                return l;
            }
        }

        /// <summary>
        /// In German mode, or for an empty value, the value comes back unchanged, and null becomes
        /// "".
        /// </summary>
        internal static string DisplayAssetCategory(string value)
        {
            if (!Loc.En || string.IsNullOrEmpty(value)) return value ?? "";
            // Translations are cached per exact input. Once the cache holds more than 512 entries
            // it is emptied completely before the new one is stored.
            if (AssetCategoryEn.TryGetValue(value, out string hit)) return hit;
            if (AssetCategoryEn.Count > 512) AssetCategoryEn.Clear();
            return AssetCategoryEn[value] = AssetCategoryEnglish(value);
        }

        /// <summary>
        /// Matching trims and lower-cases the value. Unknown values come back exactly as passed,
        /// untrimmed.
        /// </summary>
        private static string AssetCategoryEnglish(string value) => value.Trim().ToLowerInvariant() switch
        {
            "bauwerke" => "Structures",
            "brücken & wege" => "Bridges & paths",
            "felsen & gelände" => "Rocks & terrain",
            "pflanzen & natur" => "Plants & nature",
            "deko & möbel" => "Decor & furniture",
            "parkour & hindernisse" => "Parkour & obstacles",
            "fahrzeuge" => "Vehicles",
            "waffen & werkzeuge" => "Weapons & tools",
            "sonstiges" => "Other",
            "figuren & tiere" => "Characters & animals",
            _ => value,
        };

        // Eine stabile Farbe je Kategorie: Hash des Namens über eine feste Palette, so bleibt sie
        // über Neustarts erhalten – egal, wie viele oder welche neuen Kategorien dazukommen.
        private static Color CategoryColorOf(string c)
        {
            // Multiplies by 31 and adds each character, with overflow allowed to wrap. For
            // example, "ab" gives 97 × 31 + 98 = 3105.
            int h = 0;
            // Lower-casing first means names that differ only in case get the same colour.
            string n = (c ?? "").ToLowerInvariant();
            for (int k = 0; k < n.Length; k++)
                unchecked { h = (h * 31) + n[k]; }

            // The absolute hash, taken modulo the palette length, chooses the colour.
            return CategoryPalette[Mathf.Abs(h) % CategoryPalette.Length];
        }

        /// Kategorien als Kacheln mit Name und Anzahl; ein Klick öffnet die Kategorie.
        /// Ergebnis: Höhe des Blocks.
        private float CategoryTiles(
            float x,
            float y,
            float w,
            List<(string cat, string name, int count)> cats,
            Action<string> open)
        {
            if (cats.Count == 0) return 0;
            // If w + Gap is 1000, floor(1000 / 238) = 4 columns. The column count is held between
            // 2 and 6 however wide the area is.
            int cols = Mathf.Clamp(Mathf.FloorToInt((w + Gap) / 238f), 2, 6);
            // Tiles share the width left after the gaps between columns; every tile is 92 px high.
            float tw = (w - Gap * (cols - 1)) / cols, th = 92;
            for (int i = 0; i < cats.Count; i++)
            {
                // Tiles are placed row by row: index i goes to column i % cols and row i / cols.
                var rect = new Rect((x + ((i % cols) * (tw + Gap))), (y + ((i / cols) * (th + Gap))), tw, th);
                bool hot = Hot(rect);
                // The tile colour is blended toward the category colour more strongly while
                // hovered (0.55 instead of 0.38).
                Color c = CategoryColor(cats[i].cat);
                Shadow(rect, 12f, hot ? 1.6f : 0.8f, 4);
                Fill(
                    rect,
                    Color.Lerp(Ws.Card, c, hot ? 0.55f : 0.38f),
                    12f);
                Tex(new Rect(rect.x, rect.y, rect.width, rect.height), FadeRight, new Color(c.r, c.g, c.b, 0.35f));
                var bg = new Rect(rect.xMax - 70f, rect.y + 14f, 64, 64);
                IconAt(bg, Icon.Mountain, new Color(1f, 1f, 1f, 0.10f));
                Label(
                    new Rect((rect.x + Gap), (rect.y + 16f), (rect.width - 36f), 30f),
                    TerminalText.Esc(cats[i].name),
                    St(F.Title, 20, Color.white));
                var cat = cats[i];
                var countRect = new Rect((rect.x + Gap), (rect.y + 50f), (rect.width - 36f), 20f);
                Label(
                    countRect,
                    cat.count.ToString(),
                    St(F.Hand, 17, new Color(1f, 1f, 1f, 0.8f)));
                // The key is copied into a local so the deferred open call receives this tile's
                // category.
                string key = cats[i].cat;
                if (Click(rect)) Later(() => open(key));
            }

            // Rounds the row count up without the trailing gap. For 7 tiles in 3 columns: 3 rows,
            // so 3 × (92 + Gap) - Gap.
            return (cats.Count + cols - 1) / cols * (th + Gap) - Gap;
        }

        /// Veröffentlichen-Box für eigene Inhalte; heruntergeladene oder schreibgeschützte
        /// Inhalte bekommen keine.
        private float DrawContentPublish(WorkshopAssets.Item a, float rx, float ry, float rightW)
        {
            // For a null item or content that is not the user's own, ry is returned unchanged, so
            // the caller's layout does not move.
            if (a == null || !Own(a.Downloaded, a.ReadOnly)) return ry;
            // The local is what the edit and thumbnail lambdas capture.
            WorkshopAssets.Item it = a;
            return ContentPublishBox(
                "assetpub",
                "asset",
                a.Dir,
                a.Id,
                a.Title,
                a.Description,
                a.Tags,
                a.OriginOk,
                a.LoadError,
                () => OpenAssetMeta(it),
                () => RenderThumb(it, true),
                rx,
                ry,
                rightW);
        }

        /// <summary>
        /// Same gate as the asset overload, but editing opens the item editor and the preview
        /// action renders the item images.
        /// </summary>
        private float DrawContentPublish(WorkshopItems.Entry e, float rx, float ry, float rightW)
        {
            if (e == null || !Own(e.Downloaded, e.ReadOnly)) return ry;
            WorkshopItems.Entry it = e;
            return ContentPublishBox(
                "itempub",
                "item",
                e.Dir,
                e.Id,
                e.Title,
                e.Description,
                e.Tags,
                e.OriginOk,
                e.LoadError,
                () => StartItemEditor(it, null),
                () => RenderItemImages(it, true),
                rx,
                ry,
                rightW);
        }

        // Eigen = weder heruntergeladen noch schreibgeschützt.
        private static bool Own(bool downloaded, bool readOnly) => !downloaded && !readOnly;

        /// Der eingetragene Ersteller, sonst (Katalog nicht erreichbar) der lokale Name.
        private static string UploaderText(OnlineCatalog.Remote r, bool downloaded, bool readOnly) =>
            r != null && !string.IsNullOrWhiteSpace(r.Author)
                ? TerminalText.Esc(r.Author) + (r.Mine ? Loc.Tr(" (du)", " (you)") : "")
                : readOnly
                    ? Loc.Tr("– (steckt in einer Karte)", "– (embedded in a map)")
                    : downloaded
                        ? "–"
                        : TerminalText.Esc(WorkshopLibrary.Name) +
                          Loc.Tr(" (du · noch nicht veröffentlicht)", " (you · not published yet)");

        /// <summary>
        /// Returns the next y (16 px below the box), not a height, as DrawContentPublish does.
        /// </summary>
        private float DownloadedBox(string box, float rx, float ry, float rightW, string dir, Action remove, Action view = null)
        {
            float start = ry;
            float bw = rightW - 40;
            BoxBg(box, rx, ry, rightW, null, 12f);
            ry += Gap;
            // The caption reads "Downloaded" when the content can be removed, and names it as
            // someone else's content otherwise.
            Caps(
                new Rect(rx + 20f, ry, bw, 16),
                remove != null
                    ? Loc.Tr("Heruntergeladen", "Downloaded")
                    : Loc.Tr("Fremder Inhalt", "Someone else’s content"));
            ry += 24;
            if (view != null)
            {
                if (
                    Button(
                        new Rect((rx + 20f), ry, bw, 40),
                        Loc.Tr("Konfiguration ansehen", "View configuration"),
                        Btn.Secondary,
                        Icon.Eye) && view != null)
                    Later(view);
                ry += 48;
            }

            string info = Loc.Tr(
                "Gehört einem anderen Autor – bearbeiten kann es nur, wer es veröffentlicht hat.",
                "Belongs to another author – only whoever published it can edit it.");
            var infoStyle = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true, false);
            // The notice is measured with the same wrapping style and width it is drawn with, so
            // the buttons start right below it.
            float h = Height(infoStyle, info, bw);
            Label(new Rect((rx + 20f), ry, bw, h), info, infoStyle);
            ry += h + 10;
            // The folder path is copied into a local before the deferred call.
            if (dir != null && Button(new Rect((rx + 20f), ry, bw, 36), Loc.Tr("Ordner öffnen", "Open folder"), Btn.Ghost, Icon.Folder))
            {
                string d = dir;
                Later(() => OpenFolder(d));
            }

            // Space for the folder button is reserved only when a directory exists, and likewise
            // for the remove button below.
            if (dir != null) ry += 44;
            if (remove != null && Button(new Rect((rx + 20f), ry, bw, 36), Loc.Tr("Download entfernen", "Remove download"), Btn.Ghost, Icon.Trash))
                Later(remove);
            if (remove != null) ry += 46;
            BoxEnd(box, start, ry);
            return ry + 16;
        }
    }
}
