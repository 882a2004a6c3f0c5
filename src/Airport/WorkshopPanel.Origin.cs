/*
 * Draws the workshop panel's tile grids, one-row strips and pages, and the origin-and-license
 * parts: an edit form, a read-only box and a small plaque for tiles. Each layout method returns
 * the height it used, so callers stack sections by adding that to y. Button and card actions go
 * through Later and do not run inline in the drawing code. OriginForm writes straight into the
 * AssetOrigin it is given, and _originOther keeps the per-id "other license" choice across frames.
 * ViewKey folds the list and data versions, filter and search into one cache key; PageOf and
 * PagesOf cut lists into pages of PerPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Bridge;
using UnityEngine;

namespace LorviNex.Airport;

internal sealed partial class WorkshopPanel : MonoBehaviour
{
    /// <summary>
    /// Cached in a static array with the Loc.Version it was built for. SortedByText indexes it with
    /// (int)Sort, so the order here must follow the Sort values.
    /// </summary>
    private static string[] SortLabels
    {
        // Neu aufbauen, wenn die Sprache wechselt – die Bezeichnungen sind uebersetzt.
        get
        {
            if (_sortLabels != null && _sortLabelsLoc == Loc.Version)
            {
                return _sortLabels;
            }
            // The version stamp is set first; the next read returns the cached array until
            // Loc.Version changes again.
            _sortLabelsLoc = Loc.Version;
            return _sortLabels = new[]
            {
                Loc.Tr("Am beliebtesten", "Most popular"),
                Loc.Tr("Meist gespielt", "Most played"),
                Loc.Tr("Meiste Stimmen", "Most votes"),
                Loc.Tr("Neueste", "Newest"),
                Loc.Tr("Zuletzt aktualisiert", "Recently updated"),
                Loc.Tr("Name A–Z", "Name A–Z")
            };
        }
    }

    /// <summary>
    /// The builder puts the translated sort label in bold tags. Because it reads SortLabels, the
    /// text follows a language switch.
    /// </summary>
    private string SortedByText(Sort s) => Txt(9001, (int)s,
        k => Loc.Tr("sortiert: ", "sorted: ") + "<b>" + SortLabels[(int)k] + "</b>");

    /// <summary>
    /// Each section keeps its own filter. Any section other than Assets and Items uses the map
    /// filter.
    /// </summary>
    private FilterState Filter => _section switch
    {
        Section.Assets => _assetFilter,
        Section.Items => _itemFilter,
        _ => _mapFilter
    };

    /// <summary>
    /// Finds how many columns at least min wide fit with Gap between them: n columns need n*min +
    /// (n-1)*Gap ≤ w, which is (w+Gap)/(min+Gap) ≥ n. For example, w = 3*min + 2*Gap gives exactly
    /// 3. The result is clamped to 1..6.
    /// </summary>
    private static int Cols(float w, float min = 250f) =>
        Mathf.Clamp(Mathf.FloorToInt((w + Gap) / (min + Gap)), 1, 6);
    /// <summary>
    /// A 16:9 image area for the card width plus a fixed 88. For example, cw 320 gives 180 + 88 =
    /// 268. The result is a whole number, so grid rows stay pixel-aligned.
    /// </summary>
    private static float CardH(float cw) => Mathf.Round(cw * 9f / 16f) + 88f;

    /// <summary>
    /// Kachelraster. Mit <paramref name="lead"/> kommt eine eigene Kachel an den Anfang,
    /// <paramref name="from"/> und <paramref name="count"/> teilen das Raster in Seiten.
    /// </summary>
    private float Grid<T>(float x, float y, float w, IList<T> items, Action<Rect, T> draw, int cols,
                          Action<Rect> lead = null, int from = 0, int count = -1)
    {
        // Column width is what remains after cols-1 gaps, shared evenly.
        float cw = (w - Gap * (cols - 1)) / cols;
        float height = CardH(cw);
        // A negative count means every item from `from` to the end of the list.
        if (count < 0)
        {
            count = items.Count - from;
        }
        // The lead tile takes slot 0 and pushes every item one slot on.
        int total = count + (lead != null ? 1 : 0);
        for (int i = 0; i < total; i++)
        {
            int row = i / cols, col = i % cols;
            // Tile positions and widths are rounded to whole pixels so edges don't blur between
            // columns.
            Rect r = new(Mathf.Round(x + col * (cw + Gap)), Mathf.Round(y + row * (height + Gap)),
                         Mathf.Round(cw), height);
            // Unsichtbare Kacheln nicht bauen.
            if (_clipOn && !r.Overlaps(new Rect(_clip.x - 20f, _clip.y - 40f, _clip.width + 40f, _clip.height + 80f)))
            {
                // A skipped tile still counts toward rows, so the returned height and everything
                // below it stay the same whether or not clipping is on.
                continue;
            }
            // Memory and a count are recorded for each built tile under "ws.Card".
            long t = DebugFrames.BeginMem();
            // Item index: with a lead tile, from 24 and i = 3, this draws items[26].
            if (lead != null && i == 0) lead(r);
            else draw(r, items[from + i - (lead != null ? 1 : 0)]);
            DebugFrames.EndMem("ws.Card", t);
            DebugFrames.Count("ws.Card");
        }
        // Ceiling division. For example, 7 tiles in 3 columns give 3 rows.
        int rows = (total + cols - 1) / cols;
        // The gap after the last row is left out. An empty grid returns 0.
        return rows == 0 ? 0 : rows * (height + Gap) - Gap;
    }

    /// <summary>Eine Seite aus einer aufgeteilten Liste, mit Seiten darunter.</summary>
    private float GridPage<T>(float x, float y, float w, List<T> all, int page, Action<Rect, T> draw, int cols)
    {
        // from is clamped to the list length. With 50 items and a page size of 24, page 2 starts
        // at 48 and draws 2 tiles. Page 3 clamps to 50, draws none and returns height 0.
        int from = Mathf.Clamp(page * PerPage, 0, all.Count);
        return Grid(x, y, w, all, draw, cols, null, from, Mathf.Min(PerPage, all.Count - from));
    }

    /// <summary>
    /// Draws a titled row of cards with an optional "show all" button at the right, and returns the
    /// height used.
    /// </summary>
    private float Strip<T>(float x, float y, float w, string title, string hand, IList<T> items,
                           Action<Rect, T> draw, Action showAll)
    {
        // An empty list draws nothing at all, not even the title, and takes no space.
        if (items.Count == 0)
        {
            return 0f;
        }
        // The title leaves 170 pixels at the right for the 160-wide button.
        SectionTitle(x, y, w - 170f, title, hand);
        if (showAll != null && Button(new Rect(x + w - 160f, y + 1f, 160f, 32f),
                Loc.Tr("Alle anzeigen", "Show all"), Btn.Ghost, Icon.ChevR, true, 13, false, true))
        {
            Later(showAll);
        }
        // Ein voller Rasterstreifen, wie beim Durchsuchen: gleiche Kartengroesse.
        int cols = Cols(w, 250f);
        // Only the first cols items are passed, so the strip is always a single row. A shorter
        // list leaves empty slots.
        float height = Grid(x, y + 46f, w, items.Take(cols).ToList(), draw, cols);
        // 46 for the title line above the grid and 34 of space below it.
        return 46f + height + 34f;
    }

    /// <summary>Zeichnet ein Bild mit oben gerundeten Ecken, etwa das Vorschaubild ganz oben in einer Kachel.</summary>
    private static void ImageTop(Rect r, Texture t, float radius, float alpha = 1f)
    {
        // Draws only during repaint events and does nothing without a texture.
        if (!Repaint || t == null)
        {
            return;
        }
        // ScaleAndCrop fills the whole rect. The radius vector rounds only the top-left and
        // top-right corners, so the bottom edge meets the card body square.
        GUI.DrawTexture(r, t, ScaleMode.ScaleAndCrop, true, 0f, new Color(1f, 1f, 1f, alpha), Vector4.zero,
            new Vector4(radius, radius, 0f, 0f));
    }

    /// <summary>Wie breit ein Schildchen wird, bestimmt der Text darin.</summary>
    private float BadgeWidth(string text, int size = 11) =>
        Mathf.Ceil(Measure(St(F.Body, size, Color.white, TextAnchor.MiddleCenter, false, true), text)) + 14f;

    /// <summary>Eingabe von Herkunft und Lizenz; <paramref name="changed"/> meldet, ob sich etwas geaendert hat.</summary>
    private float OriginForm(float x, float y, float w, AssetOrigin o, string id, string detectedFrom, string title,
                             out bool changed)
    {
        // The six fields are joined before drawing and again at the end. Comparing the two strings
        // sets `changed`, because every edit below writes straight into o.
        float top = y;
        string before = o.Kind + "|" + o.Creator + "|" + o.Tool + "|" + o.Source + "|" + o.License + "|" + o.Credit;

        Caps(new Rect(x, y, w, 16f), Loc.Tr("Herkunft & Lizenz", "Origin & license") + " *");
        y += 20f;
        Label(new Rect(x, y, w, 22f),
            Loc.Tr("Wer hat es gebaut – und darf es weitergegeben werden? Steht später in den Credits.",
                   "Who made it – and may it be passed on? It goes into the credits."),
            St(F.Hand, 16, Ws.Muted, TextAnchor.MiddleLeft));
        y += 30f;

        // The kind cards come first. A click there sets o.Kind, and the fields below follow it in
        // the same frame.
        y += OriginCards(x, y, w, o) + 14f;

        // When an import filled the values, a tinted note names the source. The source is escaped
        // before it is shown.
        if (!string.IsNullOrEmpty(detectedFrom))
        {
            Rect note = new(x, y, w, 32f);
            Fill(note, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.13f), 8f);
            IconAt(new Rect(note.x + 10f, note.y + 8f, 16f, 16f), Icon.Doc, Ws.Accent);
            Label(new Rect(note.x + 34f, note.y, note.width - 44f, note.height),
                Loc.Tr("Aus „" + TerminalText.Esc(detectedFrom) + "“ übernommen – bitte prüfen.",
                       "Taken from “" + TerminalText.Esc(detectedFrom) + "” – please check."),
                St(F.Hand, 16, Ws.Accent));
            y += 42f;
        }

        // With no recognised kind, only the heading, intro and kind cards are drawn. No fields
        // appear until a kind is picked.
        string kind = AssetOrigin.NormKind(o.Kind);
        if (kind.Length > 0)
        {
            // Two columns from 520 wide. For example, w 600 gives cw = floor(586/2) = 293, and the
            // second column starts at x + 307.
            bool wide = w >= 520f;
            float cw = wide ? Mathf.Floor((w - 14f) * 0.5f) : w;
            float x2 = wide ? x + cw + 14f : x;
            if (kind == "ai")
            {
                FieldCaption(x, y, cw, Loc.Tr("KI-Werkzeug", "AI tool"), true);
                o.Tool = Field(new Rect(x, y + 22f, cw, 36f), o.Tool, id + "_tool",
                    Loc.Tr("z. B. Meshy, Tripo, Rodin", "e.g. Meshy, Tripo, Rodin"), Icon.Spark);
                // When narrow, the creator field moves 70 below the tool field instead of beside
                // it.
                float creatorY = wide ? y : y + 70f;
                FieldCaption(x2, creatorY, cw, Loc.Tr("Erstellt von", "Created by"), true);
                o.Creator = Field(new Rect(x2, creatorY + 22f, cw, 36f), o.Creator, id + "_creator",
                    Loc.Tr("Wer hat es erzeugt?", "Who generated it?"), Icon.User);
                y = creatorY + 66f;

                string[] tools = AssetOrigin.AiTools;
                // Tool chips show escaped names. A chip is marked when the typed tool, trimmed,
                // matches it ignoring case. The returned chip-flow height is added to y.
                y += ChipFlow(new Rect(x, y, w, 120f), tools.Select(TerminalText.Esc).ToList(),
                    i => string.Equals(tools[i], (o.Tool ?? "").Trim(), StringComparison.OrdinalIgnoreCase),
                    out int toolPress, 24f) + 16f;
                // A pressed chip replaces the typed tool with the list spelling. A negative index
                // means no chip was pressed.
                if (toolPress >= 0)
                {
                    o.Tool = tools[toolPress];
                }

                FieldCaption(x, y, w, Loc.Tr("Link", "Link"), false);
                o.Source = Field(new Rect(x, y + 22f, w, 36f), o.Source, id + "_source",
                    Loc.Tr("Link zum Ergebnis, falls vorhanden", "Link to the result, if any"), Icon.Link);
                y += 70f;
            }
            else
            {
                // Every non-empty kind other than "ai" comes here. The source is required and
                // labelled as an author's site only for "download".
                bool buy = kind == "download";
                FieldCaption(x, y, cw, buy ? Loc.Tr("Autor", "Author") : Loc.Tr("Designer", "Designer"), true);
                o.Creator = Field(new Rect(x, y + 22f, cw, 36f), o.Creator, id + "_creator",
                    buy ? Loc.Tr("Name des Urhebers laut Website", "Creator’s name as shown on the site")
                        : Loc.Tr("Dein Name oder Künstlername", "Your name or artist name"), Icon.User);
                float sourceY = wide ? y : y + 70f;
                FieldCaption(x2, sourceY, cw, buy ? Loc.Tr("Quelle", "Source") : Loc.Tr("Link", "Link"), buy);
                o.Source = Field(new Rect(x2, sourceY + 22f, cw, 36f), o.Source, id + "_source",
                    buy ? Loc.Tr("Link zur Asset-Seite (https://…)", "Link to the asset page (https://…)")
                        : Loc.Tr("z. B. Portfolio oder Profil", "e.g. portfolio or profile"), Icon.Link);
                y = sourceY + 70f;
            }

            FieldCaption(x, y, w, Loc.Tr("Lizenz", "License"), true);
            y += 24f;
            AssetOrigin.LicenseInfo[] lics = AssetOrigin.Licenses;
            // Frei eingetragen bleibt sichtbar, auch wenn der Text zufaellig in der Liste steht:
            // die Markierung folgt der Entscheidung, nicht nur dem Wortlaut.
            bool other = _originOther.Contains(id) || (!Blank(o.License) && o.LicenseOf == null);
            // The license chips plus one "Other" chip at index lics.Length. The click checks below
            // rely on that index.
            var items = lics.Select(l => TerminalText.Esc(l.Label))
                .Concat(new[] { Loc.Tr("Andere …", "Other …") }).ToList();
            string key = AssetOrigin.NormLicense(o.License);
            // A list chip is marked only when "other" is off and its key matches the normalised
            // license. The "Other" chip is marked exactly when "other" is on.
            y += ChipFlow(new Rect(x, y, w, 120f), items,
                i => i < lics.Length ? !other && string.Equals(lics[i].Key, key, StringComparison.OrdinalIgnoreCase) : other,
                out int licPress, 28f) + 10f;
            // Choosing a list license drops this id from the hand-entry set, so the text field
            // closes in this same frame.
            if (licPress >= 0 && licPress < lics.Length)
            {
                o.License = lics[licPress].Key;
                _originOther.Remove(id);
                other = false;
            }
            else if (licPress == lics.Length)
            {
                // „Andere" oeffnet das eigene Feld; eine Lizenz aus der Liste wird dabei geleert.
                _originOther.Add(id);
                // Text that isn't a list license is kept, so a hand-typed name survives pressing
                // "Other" again.
                if (o.LicenseOf != null)
                {
                    o.License = "";
                }
                other = true;
            }
            // Drawn after the chip handling, so the field appears in the same frame as the click.
            if (other)
            {
                o.License = Field(new Rect(x, y, w, 36f), o.License, id + "_license",
                    Loc.Tr("Name der Lizenz, z. B. „Sketchfab Standard“ oder „CC BY 3.0“",
                           "License name, e.g. “Sketchfab Standard” or “CC BY 3.0”"), Icon.Doc);
                y += 44f;
            }
            // A known license shows its own hint. A hand-entered one shows a general note. With
            // neither, nothing is shown.
            string info = o.LicenseOf?.Hint ?? (other ? Loc.Tr("Frei eingetragen – im Zweifel die Lizenzseite als Quelle verlinken.", "Entered by hand – when in doubt, link the license page as the source.") : null);
            if (info != null)
            {
                GUIStyle bodyMuted = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true);
                float h = Height(bodyMuted, info, w);
                Label(new Rect(x, y, w, h), info, bodyMuted);
                y += h + 8f;
            }

            // The resale warning is shown only for downloaded assets.
            if (kind == "download")
            {
                string warn = Loc.Tr("Achtung: Shop-Lizenzen (z. B. Sketchfab Standard, Unity Asset Store, Fab) erlauben meist nicht, die Datei weiterzugeben – der Workshop gibt die Datei mit weiter.",
                                     "Heads-up: store licenses (e.g. Sketchfab Standard, Unity Asset Store, Fab) usually don’t allow passing the file on – the workshop shares the file.");
                GUIStyle warnStyle = St(F.Hand, 15, Ws.Accent, TextAnchor.UpperLeft, true);
                float wh = Height(warnStyle, warn, w - 34f);
                IconAt(new Rect(x, y + 2f, 16f, 16f), Icon.Eye, Ws.Accent);
                Label(new Rect(x + 24f, y, w - 34f, wh), warn, warnStyle);
                y += wh + 10f;
            }

            y += 6f;
            FieldCaption(x, y, w, Loc.Tr("Namensnennung", "Credit text"), false);
            o.Credit = Field(new Rect(x, y + 22f, w, 36f), o.Credit, id + "_credit",
                Loc.Tr("Nur falls der Urheber einen bestimmten Text verlangt", "Only if the author asks for a specific text"), Icon.Doc);
            y += 70f;

            // A blank title is replaced by a translated placeholder, so the preview still reads as
            // a full credit line.
            string credit = o.CreditLine(Blank(title) ? Loc.Tr("Titel", "Title") : title);
            GUIStyle creditBody = St(F.Body, 13, Ws.Text, TextAnchor.UpperLeft, true);
            // The height is measured on the same escaped text that is drawn, so the box fits it.
            float creditH = Height(creditBody, TerminalText.Esc(credit), w - 28f);
            Rect preview = new(x, y, w, creditH + 44f);
            Fill(preview, Ws.Inset, 10f);
            Label(new Rect(preview.x + 14f, preview.y + 8f, preview.width - 28f, 20f),
                Loc.Tr("So steht es in den Credits:", "This is how it appears in the credits:"), St(F.Hand, 15, Ws.Muted, TextAnchor.MiddleLeft));
            Label(new Rect(preview.x + 14f, preview.y + 30f, preview.width - 28f, creditH),
                TerminalText.Esc(credit), creditBody);
            y += preview.height + 8f;

            // Lists the required fields still empty, in red, under the preview.
            List<string> missing = o.Missing();
            if (missing.Count > 0)
            {
                Label(new Rect(x, y, w, 20f),
                    Loc.Tr("Fehlt noch: ", "Still missing: ") + string.Join(", ", missing),
                    St(F.Body, 12, Ws.Red, TextAnchor.MiddleLeft));
                y += 24f;
            }
        }

        string after = o.Kind + "|" + o.Creator + "|" + o.Tool + "|" + o.Source + "|" + o.License + "|" + o.Credit;
        changed = before != after;
        // The total height of the form, from the heading down.
        return y - top;
    }

    /// <summary>Kleine Überschrift über einem Namensnennungs-Feld; mit Pflichtsternchen, wenn es Pflicht ist.</summary>
    private void FieldCaption(float x, float y, float w, string text, bool required)
    {
        if (!required)
        {
            Caps(new Rect(x, y, w, 16f), text + Loc.Tr("  (freiwillig)", "  (optional)"));
        }
        else
        {
            Caps(new Rect(x, y, w, 16f), text + " *");
        }
    }

    /// <summary>
    /// Draws one selectable card per origin kind and returns the height used. A click on a card
    /// sets o.Kind.
    /// </summary>
    private float OriginCards(float x, float y, float w, AssetOrigin o)
    {
        string[] kinds = AssetOrigin.Kinds;
        // From 540 wide, (w-24)/3 leaves room for two 12-pixel gaps, so the cards sit in one row.
        // For example, w 600 gives cw 192. Narrower panels stack the cards with 8 pixels between
        // them.
        bool wide = w >= 540f;
        float cw = wide ? Mathf.Floor((w - 24f) / 3f) : w;
        float h = 80f;
        string current = AssetOrigin.NormKind(o.Kind);
        for (int i = 0; i < kinds.Length; i++)
        {
            string kind = kinds[i];
            Rect card = wide
                ? new Rect(x + i * (cw + 12f), y, cw, h)
                : new Rect(x, y + i * (h + 8f), cw, h);
            bool on = current == kind;
            bool hot = Hot(card);
            Color tint = OriginColor(kind);
            Fill(card, on ? new Color(tint.r, tint.g, tint.b, 0.18f) : hot ? Ws.CardHover : Ws.Card, 12f);
            Stroke(card, on ? tint : hot ? Ws.Line : Ws.LineSoft, on ? 2f : 1f, 12f);

            Rect icon = new(card.x + 14f, card.y + (h - 42f) * 0.5f, 42f, 42f);
            Fill(icon, on ? tint : Ws.Button, 21f);
            IconAt(new Rect(icon.x + 11f, icon.y + 11f, 20f, 20f), OriginIcon(kind), on ? Color.white : Ws.Muted);

            float tx = icon.xMax + 12f;
            float tw = card.xMax - tx - 12f;
            // Ein langer Titel bekommt eine kleinere Schrift, bis er in die Karte passt.
            string title = AssetOrigin.KindText(kind).ToUpperInvariant();
            int ts = 16;
            while (ts > 11 && Measure(St(F.Title, ts, Ws.Text), title) > tw) ts--;
            Label(new Rect(tx, card.y + 13f, tw, 24f), title, St(F.Title, ts, on ? Color.white : Ws.Text));
            // Any kind other than "self" and "ai" gets the website description.
            string sub = kind == "self"     ? Loc.Tr("Selbst modelliert.", "Modelled by you.")
                         : kind == "ai"     ? Loc.Tr("Mit einem KI-Werkzeug erzeugt.", "Generated with an AI tool.")
                         :                    Loc.Tr("Von einer Website, mit Autor und Lizenz.", "From a website, with author and license.");
            Label(new Rect(tx, card.y + 38f, tw, 34f), sub, St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true));

            if (Click(card))
            {
                o.Kind = kind;
                // Bei eigenem oder KI-Werk steht ohne Angabe der eigene Name als Urheber.
                if (kind != "download" && Blank(o.Creator))
                {
                    // An existing creator is kept. Switching later to "download" does not clear a
                    // name filled in here.
                    o.Creator = WorkshopLibrary.Name;
                }
            }
        }

        // One row takes h. A stack takes h+8 per card minus the last gap, so three kinds give
        // 3*88-8 = 256.
        return wide ? h : kinds.Length * (h + 8f) - 8f;
    }

    /// <summary>Kasten mit Herkunft und Lizenz eines Assets.</summary>
    private float OriginBox(string id, float x, float y, float w, WorkshopAssets.Item a, bool canEdit)
        => OriginBox(id, x, y, w, a.Origin, a.OriginOk, a.OriginKind, a.Title, canEdit, () => OpenAssetMeta(a));

    /// <summary>
    /// Kasten mit Herkunft und Lizenz. Fehlt die Herkunft, bietet er mit <paramref name="edit"/>
    /// das Nachtragen an.
    /// </summary>
    private float OriginBox(string id, float x, float y, float w, AssetOrigin o, bool originOk,
                            string kind, string title, bool canEdit, Action edit)
    {
        float top = y;
        // BoxBg and BoxEnd use the same id and top, and both return paths below close the box with
        // BoxEnd.
        BoxBg(id, x, y, w);
        y += Gap;
        Caps(new Rect(x + 20f, y, w - 40f, 16f), Loc.Tr("Herkunft & Lizenz", "Origin & license"));
        y += 26f;

        // With the origin missing, only the warning and the optional button are drawn, and the
        // method returns early.
        if (!originOk)
        {
            string text = Loc.Tr("Herkunft fehlt – unklar, wer es gebaut hat und ob es weitergegeben werden darf.",
                                 "Origin missing – unclear who made it and whether it may be passed on.");
            GUIStyle body = St(F.Body, 13, Ws.Text, TextAnchor.UpperLeft, true);
            float h = Height(body, text, w - 86f);
            Rect note = new(x + 20f, y, w - 40f, h + 20f);
            Fill(note, new Color(Ws.Red.r, Ws.Red.g, Ws.Red.b, 0.16f), 10f);
            IconAt(new Rect(note.x + 12f, note.y + 11f, 18f, 18f), Icon.Eye, Ws.Red);
            Label(new Rect(note.x + 40f, note.y + 10f, note.width - 50f, h), text, body);
            y += note.height + 12f;
            if (canEdit)
            {
                if (Button(new Rect(x + 20f, y, w - 40f, 38f),
                        Loc.Tr("Herkunft jetzt angeben", "Add the origin now"),
                        Btn.Primary, Icon.Pencil, true, 14))
                {
                    // The edit action goes through Later, like the other button actions.
                    Later(edit);
                }
                y += 46f;
            }
            y += 4f;
            BoxEnd(id, top, y);
            return y - top;
        }

        // Marke neben der Überschrift.
        Rect mark = new(x + 20f, y, 34f, 34f);
        Fill(mark, OriginColor(kind), 17f);
        IconAt(new Rect(mark.x + 8f, mark.y + 8f, 18f, 18f), OriginIcon(kind), Color.white);
        Label(new Rect(mark.xMax + 12f, y, w - 90f, 34f), AssetOrigin.KindText(kind).ToUpperInvariant(),
            St(F.Title, 17, Ws.Text));
        y += 46f;

        // Zeilen mit Link sind farbig und oeffnen den Link im Browser.
        AssetOrigin.LicenseInfo lic = o.LicenseOf;
        // The first row always names the maker, labelled by kind. An unknown kind is labelled as
        // an author.
        var rows = new List<(string Key, string Text, string Url)>
        {
            (kind == "self" ? Loc.Tr("Designer", "Designer")
             : kind == "ai" ? Loc.Tr("Erstellt von", "Created by")
             : Loc.Tr("Autor", "Author"), o.Creator, null)
        };
        if (kind == "ai")
        {
            rows.Add((Loc.Tr("KI-Werkzeug", "AI tool"), o.Tool, null));
        }
        if (!Blank(o.Source))
        {
            // The source row shows the short form and links to the full URL.
            rows.Add((Loc.Tr("Quelle", "Source"), o.SourceShort, o.SourceUrl));
        }
        // The license row links only for a known license that has a non-empty Url.
        rows.Add((Loc.Tr("Lizenz", "License"), o.LicenseText,
            lic != null && lic.Url.Length > 0 ? lic.Url : null));

        foreach (var r in rows)
        {
            // Link rows are in the accent colour and right-aligned. Each row is at least 20 high
            // and grows with wrapped text.
            GUIStyle body = St(F.Body, 13, r.Url != null ? Ws.Accent : Ws.Text, TextAnchor.UpperRight, true);
            float rh = Mathf.Max(20f, Height(body, TerminalText.Esc(r.Text), w - 150f));
            Label(new Rect(x + 20f, y, 110f, 20f), r.Key, St(F.Body, 13, Ws.Muted, TextAnchor.UpperLeft));
            Rect row = new(x + 130f, y, w - 150f, rh);
            Label(row, TerminalText.Esc(r.Text), body);
            if (r.Url != null)
            {
                if (Hot(row))
                {
                    // The hover underline is as wide as the text, capped at the row width. It sits
                    // at the right because the text is right-aligned, 18 below the row top.
                    Fill(new Rect(row.xMax - Mathf.Min(row.width, Measure(body, TerminalText.Esc(r.Text))),
                        row.y + 18f, Mathf.Min(row.width, Measure(body, TerminalText.Esc(r.Text))), 1f), Ws.Accent, 0f);
                }
                if (Click(row))
                {
                    // The lambda captures this row's URL.
                    string url = r.Url;
                    Later(() => Application.OpenURL(url));
                }
            }
            y += rh + 7f;
        }
        if (!Blank(o.Credit))
        {
            string line = Loc.Tr("Namensnennung: ", "Credit: ") + TerminalText.Esc(o.Credit.Trim());
            float ch = Height(St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true), line, w - 40f);
            Label(new Rect(x + 20f, y, w - 40f, ch), line,
                St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true));
            y += ch + 8f;
        }

        // A known license adds its hint text below the rows.
        if (lic != null)
        {
            float hh = Height(St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true), lic.Hint, w - 40f);
            Label(new Rect(x + 20f, y, w - 40f, hh), lic.Hint,
                St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true));
            y += hh + 10f;
        }

        if (Button(new Rect(x + 20f, y, w - 40f, 34f),
                Loc.Tr("Namensnennung kopieren", "Copy credit"), Btn.Ghost, Icon.Doc, true, 13))
        {
            // The credit line is built when clicked, from the current values. Copying and the
            // message both run through Later.
            string credit = o.CreditLine(title);
            Later(() =>
            {
                GUIUtility.systemCopyBuffer = credit;
                Say(Loc.Tr("Namensnennung kopiert: ", "Credit copied: ") + credit);
            });
        }
        y += 44f;

        BoxEnd(id, top, y);
        return y - top;
    }

    /// <summary>
    /// Kleine Herkunftsmarke auf einer Kachel: „HERKUNFT?" in Rot, solange die Angabe fehlt,
    /// „KI" bei KI-Werken. Gibt ihre Breite zurueck, ohne Marke 0.
    /// </summary>
    private float OriginPlaque(float x, float y, WorkshopAssets.Item a)
        => OriginPlaque(x, y, a.OriginOk, a.OriginKind);

    /// <summary>
    /// Draws the plaque for a missing origin or an AI work. It returns the plaque's width, or 0
    /// when nothing is drawn.
    /// </summary>
    private float OriginPlaque(float x, float y, bool originOk, string kind)
    {
        string txt;
        Color color;
        if (!originOk)
        {
            txt = Loc.Tr("HERKUNFT?", "ORIGIN?");
            color = Ws.Red;
        }
        else if (kind == "ai")
        {
            // Die Erstellung mit KI ist eine Angabe wie jede andere und soll auf der Kachel
            // stehen. Herunterladen oder selbst bleiben unmarkiert, solange die Herkunft stimmt.
            txt = Loc.Tr("KI", "AI");
            color = OriginColor("ai");
        }
        else
        {
            return 0f;
        }
        // The text is the marker colour mixed 45% toward white, so it reads on the dark fill.
        GUIStyle st = St(F.Body, 11, Color.Lerp(color, Color.white, 0.45f), TextAnchor.MiddleLeft, false, true);
        // Width is the measured text, rounded up, plus 32 for the icon and padding.
        Rect r = new(x, y, Mathf.Ceil(Measure(st, txt)) + 32f, 20f);
        Fill(r, new Color(0f, 0f, 0f, 0.6f), 10f);
        Stroke(r, new Color(color.r, color.g, color.b, 0.7f), 1f, 10f);
        // The book icon marks an AI work and the eye icon marks a missing origin.
        IconAt(new Rect(r.x + 7f, r.y + 4f, 12f, 12f), originOk ? Icon.Book : Icon.Eye,
            Color.Lerp(color, Color.white, 0.3f));
        Label(new Rect(r.x + 23f, r.y, r.width - 26f, r.height), txt, st);
        return r.width;
    }

    /// <summary>
    /// Schluessel der gerade sichtbaren Liste. Alles, was die Menge oder ihre
    /// Reihenfolge veraendert, muss hier hinein – sonst zeigt der Cache den
    /// alten Stand, bis irgendetwas anderes passiert.
    /// </summary>
    private int ViewKey(FilterState f, int salt) =>
        (((((((_listsVersion * 397 ^ salt) * 397 ^ Loc.Version) * 397 ^ (f != null ? f.Signature() : 0)) * 397
          ^ StringComparer.OrdinalIgnoreCase.GetHashCode(_search ?? "")) * 397
          ^ WorkshopAssets.Version) * 397 ^ WorkshopItems.Version) * 397 ^ WorkshopLibrary.Version) * 397 ^ WorkshopNpcs.Version;

    /// <summary>Eine Seite aus einer bereits gewonnenen Liste.</summary>
    private static List<T> PageOf<T>(List<T> all, int page, int per = PerPage)
    {
        // from is clamped, so a page past the end returns an empty list. For example, 50 items
        // with 24 per page give 2 items on page 2.
        int from = Mathf.Clamp(page * per, 0, all.Count);
        return all.GetRange(from, Mathf.Min(per, all.Count - from));
    }

    /// <summary>
    /// Ceiling division with a minimum of 1, so an empty list still has one page. For example, 49
    /// items at 24 per page give 3 pages.
    /// </summary>
    private static int PagesOf(int count, int per = PerPage) => Mathf.Max(1, (count + per - 1) / per);

    /// <summary>Vorschaubild einer Karte, zur Not ein gemaltes Ersatzbild.</summary>
    private Texture MapImage(WorkshopLibrary.Entry e)
    {
        // Order of preference: the library's own thumbnail, then the remote thumbnail, then a
        // painted cover.
        Texture2D download = WorkshopLibrary.ThumbOf(e);
        if (download != null)
        {
            return download;
        }
        // Ein reines Suchergebnis bringt sein richtiges Bild gleich mit.
        if (e.OnlineOnly)
        {
            Texture2D online = e.Remote.Thumb;
            if (online != null)
            {
                // A search result stores the remote thumbnail on the entry, so later calls get it
                // through the entry.
                return e.Thumb = online;
            }
        }
        // Ein Download ohne eigenes Vorschaubild nimmt das Bild aus dem Workshop.
        else if (e.Downloaded && e.ThumbStamp == 0 && e.Remote?.Thumb != null)
        {
            // A download with ThumbStamp 0 shows the workshop image without storing it on the
            // entry.
            return e.Remote.Thumb;
        }
        // Also reached when a search result has no remote thumbnail yet.
        CardText text = MapText(e);
        return Cover(text.CoverKey, text.Bands);
    }
}
