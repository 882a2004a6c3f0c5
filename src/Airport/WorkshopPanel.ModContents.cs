/*
 * Draws the moderation contents view: a sidebar of sort and filter facets, and a results column
 * with header, search, refresh, view toggles, filter chips, status rows, the grid or list of items
 * and a pager. Counts and current choices are read from Moderation on each draw; user choices are
 * written back through its setters, mostly handed to Later instead of being run inside the draw
 * code. A click on a card stores the item in _modDetailId and _modDetail, and the next
 * DrawModContents call then hands the whole area to DrawModContentDetail. Each draw method returns
 * a height, and DrawModContents returns the lower bottom edge of its two columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Airport;

/// <summary>
/// The online workshop panel.
/// </summary>
internal sealed partial class WorkshopPanel : MonoBehaviour
{
    /// <summary>The moderation contents view: a sidebar of sort and filter facets beside the
    /// filtered, paged contents, shown as a grid of cards or as a list.</summary>
    private float DrawModContents(float x, float y, float w)
    {
        // Runs before the detail check, so it is called on every draw, even while a detail is
        // open; the Refresh button calls the same method with force: true.
        Moderation.TouchContents();

        // An open detail replaces the whole view, so no sidebar is drawn.
        if (_modDetailId is not null)
            return DrawModContentDetail(x, y, w);
        const float SideW = 250f;
        float x0 = x + Gap;
        // The inner column width leaves Gap on both sides of the 250 px sidebar.
        const float cw = SideW - 2 * Gap;
        float cy = y + Gap;
        // BoxBg and BoxEnd take the same key, "modside"; BoxEnd gets the top y and the final cy,
        // so every row between them must advance cy.
        BoxBg("modside", x, y, SideW);

        cy += SideHeading(x0, cy, cw, Loc.Tr("Sortieren", "Sort by"));
        foreach (string sk in ModSortKeys)
        {
            string key = sk;
            cy += RadioRow(x0, cy, cw, ModSortLabel(key), Moderation.ContentsSort == key,
                () => Moderation.SetContentsSort(key));
        }

        cy += 14;
        cy += SideHeading(x0, cy, cw, Loc.Tr("Art", "Type"));
        // always: true keeps all four kinds visible, even with a zero count.
        foreach (string kind in new[] { "map", "asset", "item", "npc" })
            cy += ModFacetRow(x0, cy, cw, ModKindPlural(kind), kind,
                Moderation.ContentsType, Moderation.FacetType, Moderation.SetContentsType,
                ModKindColor(kind), always: true);

        cy += 14;
        cy += SideHeading(x0, cy, cw, Loc.Tr("Sichtbarkeit", "Visibility"));
        // All three visibility rows pass always = true, so they show even when nothing matches.
        cy += ModFacetRow(x0, cy, cw, ModVisLabel("public"), "public",
            Moderation.ContentsVis, Moderation.FacetVis, Moderation.SetContentsVis, Ws.Green, true);
        cy += ModFacetRow(x0, cy, cw, ModVisLabel("private"), "private",
            Moderation.ContentsVis, Moderation.FacetVis, Moderation.SetContentsVis, Ws.Muted, true);
        cy += ModFacetRow(x0, cy, cw, ModVisLabel("mod_private"), "mod_private",
            Moderation.ContentsVis, Moderation.FacetVis, Moderation.SetContentsVis, Ws.Red, true);

        cy += 14;
        cy += SideHeading(x0, cy, cw, Loc.Tr("Status", "Status"));
        // Only active and hidden are always listed; pending_review and removed appear only when
        // they have hits or are selected.
        foreach (string status in new[] { "active", "hidden", "pending_review", "removed" })
            cy += ModFacetRow(x0, cy, cw, ModStatusLabel(status), status,
                Moderation.ContentsStatus, Moderation.FacetStatus, Moderation.SetContentsStatus,
                StatusColor(status), status is "active" or "hidden");

        cy += 14;
        cy += SideHeading(x0, cy, cw, Loc.Tr("Meldungen", "Reports"));
        cy += FilterRow(x0, cy, cw, Loc.Tr("Mit offenen Meldungen", "With open reports"),
            Moderation.FacetReported, Moderation.ContentsReported, false,
            () => Moderation.SetContentsReported(!Moderation.ContentsReported), dot: Ws.Accent);

        cy += 14;
        cy += SideHeading(x0, cy, cw, Loc.Tr("Ersteller", "Creator"));
        var owners = Moderation.Owners;
        // A selected creator who is not in Owners still gets a selected row, labelled by name or
        // else by id, with ContentsTotal as its count, so the filter can be cleared from the
        // sidebar.
        if (Moderation.ContentsOwner.Length > 0
            && !owners.Any(o => o.Id == Moderation.ContentsOwner))
            cy += FilterRow(x0, cy, cw,
                Moderation.ContentsOwnerName.Length > 0 ? Moderation.ContentsOwnerName
                    : Moderation.ContentsOwner,
                Moderation.ContentsTotal, true, false,
                () => Moderation.SetContentsOwner("", ""));
        foreach (Moderation.OwnerCount o in owners)
        {
            Moderation.OwnerCount oNow = o;
            // onOwner is captured at draw time, so the click clears the filter when this creator
            // is already selected and selects it otherwise.
            bool onOwner = Moderation.ContentsOwner == o.Id;
            cy += FilterRow(x0, cy, cw,
                o.Name.Length > 0 ? o.Name : o.Id, o.Count, onOwner, false,
                () => Moderation.SetContentsOwner(onOwner ? "" : oNow.Id, oNow.Name));
            // A negative Bytes means no quota line; otherwise the line sits 6 px up, tucked under
            // the row above, and adds 14 px.
            if (o.Bytes >= 0)
            {
                Label(new Rect(x0 + 24, cy - 6, cw - 24, 16), ModQuotaText(o.Bytes),
                    St(F.Body, 11, ModQuotaFull(o.Bytes) ? Ws.Red : Ws.Faint, TextAnchor.MiddleLeft));
                cy += 14;
            }
        }
        // The dash appears only when the list is empty and no creator filter is set, because that
        // filter would already have its own row.
        if (owners.Count == 0 && Moderation.ContentsOwner.Length == 0)
        {
            Label(new Rect(x0, cy, cw, 22), "–", STiny);
            cy += 24;
        }

        if (Moderation.ContentsFiltered || Moderation.ContentsQuery.Length > 0)
        {
            cy += 10;
            if (Button(new Rect(x0, cy, cw, 32), Loc.Tr("Filter zurücksetzen", "Reset filters"),
                Btn.Ghost, Icon.Cross))
            {
                // Clears the facet filters, the text in the search field and the query sent to
                // Moderation, so field and filter stay in step.
                Later(() => { Moderation.ClearContentsFilters(); _modQuery = ""; Moderation.SetContentsQuery(""); });
            }
            cy += 36;
        }

        cy += 8;
        string sideNote = Loc.Tr("Ein Klick auf den Erstellernamen einer Kachel zeigt alle Inhalte dieses Erstellers.",
            "Clicking a creator name on a card shows all of that creator’s content.");
        Label(new Rect(x0, cy, cw, Height(STiny, sideNote, cw)), sideNote, STiny);
        cy += Height(STiny, sideNote, cw) + 16;

        BoxEnd("modside", y, cy);

        // ---- the contents the filters leave
        float xc = x + SideW + 26, wc = w - SideW - 26, yc = y;
        int total = Moderation.ContentsTotal;
        // Shows the plain heading until the first load, then the count, with a singular form for
        // exactly one item.
        Label(new Rect(xc, yc, wc, 34),
            !Moderation.ContentsLoaded ? Loc.Tr("INHALTE", "CONTENT")
            : total == 1 ? Loc.Tr("1 INHALT", "1 ITEM") : Loc.Tr($"{total} INHALTE", $"{total} ITEMS"),
            St(F.Title, 24, Ws.Text, TextAnchor.MiddleLeft));
        // Shares the header rect, anchored right, so the sort label sits on the same line as the
        // count.
        Label(new Rect(xc, yc, wc, 34),
            Loc.Tr("sortiert: ", "sorted: ") + "<b>" + ModSortLabel(Moderation.ContentsSort) + "</b>",
            St(F.Body, 12, Ws.Muted, TextAnchor.MiddleRight));
        yc += 44;
        const float viewBtnW = 36f;
        float viewGroup = viewBtnW * 2 + 6f;
        const float sortW = 150f;
        // The search field takes the width that the sort button, the two view buttons and 24 px of
        // spacing leave, but never less than 200; for wc = 900 that is 900 − 150 − 78 − 24 = 648.
        float qw = Mathf.Max(200, wc - sortW - viewGroup - 24);
        string mq = Field(new Rect(xc, yc, qw, 34), _modQuery, ModQueryControl,
            Loc.Tr("Titel, Id, Ersteller oder SteamID", "Title, id, creator or SteamID"), Icon.Search);
        // SetContentsQuery is called only when the text changed, not on every repaint.
        if (mq != _modQuery) { _modQuery = mq; Moderation.SetContentsQuery(mq); }
        // The button is disabled while ContentsBusy is set and then shows the loading label.
        if (Button(new Rect(xc + qw + 12, yc + 1, sortW, 32),
            Moderation.ContentsBusy ? Loc.Tr("Lädt …", "Loading …") : Loc.Tr("Aktualisieren", "Refresh"),
            Btn.Secondary, Icon.Rotate, !Moderation.ContentsBusy, 13))
            Later(() => Moderation.TouchContents(force: true));
        // The view buttons are right-aligned; the last argument marks the current view.
        float viewX = xc + wc - viewGroup;
        if (IconButton(new Rect(viewX, yc, viewBtnW, 34), Icon.Tiles, Btn.Ghost, !_modListView))
            Later(() => _modListView = false);
        if (IconButton(new Rect(viewX + viewBtnW + 6f, yc, viewBtnW, 34), Icon.List, Btn.Ghost, _modListView))
            Later(() => _modListView = true);
        yc += 48;

        // the active filters and the search as chips, each with its ×
        var chips = new List<(string Label, Action Drop)>();
        // Chips are added in a fixed order, each paired with the action that drops its filter.
        if (Moderation.ContentsType.Length > 0)
            chips.Add((ModKindPlural(Moderation.ContentsType),
                () => Moderation.SetContentsType("")));
        if (Moderation.ContentsVis.Length > 0)
            chips.Add((ModVisLabel(Moderation.ContentsVis),
                () => Moderation.SetContentsVis("")));
        if (Moderation.ContentsStatus.Length > 0)
            chips.Add((ModStatusLabel(Moderation.ContentsStatus),
                () => Moderation.SetContentsStatus("")));
        if (Moderation.ContentsReported)
            chips.Add((Loc.Tr("Mit offenen Meldungen", "With open reports"),
                () => Moderation.SetContentsReported(false)));
        if (Moderation.ContentsOwner.Length > 0)
            chips.Add((Loc.Tr("von ", "by ")
                + (Moderation.ContentsOwnerName.Length > 0 ? Moderation.ContentsOwnerName
                    : Moderation.ContentsOwner), () => Moderation.SetContentsOwner("", "")));
        // The query chip also empties _modQuery, or the field would still show the old text.
        if (Moderation.ContentsQuery.Length > 0)
            chips.Add((Loc.Tr("„" + Moderation.ContentsQuery + "“", "“" + Moderation.ContentsQuery + "”"),
                () => { _modQuery = ""; Moderation.SetContentsQuery(""); }));
        if (chips.Count > 0)
        {
            // ChipFlow gets the escaped labels in chips order; its height plus 14 moves yc, and
            // drop holds the clicked chip's index.
            yc += ChipFlow(new Rect(xc, yc, wc, 200),
                chips.Select(c => TerminalText.Esc(c.Label) + "   ×").ToList(), _ => true,
                out int drop) + 14;
            if (drop >= 0)
            {
                // Indexing chips with drop relies on the label list keeping the same order.
                Action d = chips[drop].Drop;
                Later(d);
            }
        }

        // a failed load paints a message
        yc = ModInspectStatus(xc, yc, wc);
        // A load error is shown above whatever contents are still held; drawing carries on.
        if (Moderation.ContentsError is not null)
            yc += StatusRow(xc, yc, wc, Ws.Red, Loc.Tr("Inhalte nicht geladen: ", "Could not load contents: ")
                + TerminalText.Esc(PmfApi.Text(Moderation.ContentsError)));

        // Before the first load only a loading row is drawn, and the method returns early.
        if (!Moderation.ContentsLoaded)
            return Mathf.Max(cy, yc + StatusRow(xc, yc, wc, Ws.Muted,
                Loc.Tr("Lade Inhalte …", "Loading contents …")));

        List<Moderation.Item> contents = Moderation.Contents;
        if (contents.Count == 0)
        {
            // With filters or a query active, the empty state offers the same reset as the
            // sidebar; without them, it just reports an empty workshop.
            yc += Moderation.ContentsFiltered || Moderation.ContentsQuery.Length > 0
                ? Empty(xc, yc, wc, Icon.Search, Loc.Tr("Nichts gefunden", "Nothing found"),
                    Loc.Tr("Kein Inhalt passt zu Suche und Filtern.", "No content matches the search and filters."),
                    Loc.Tr("Filter zurücksetzen", "Reset filters"),
                    () => { Moderation.ClearContentsFilters(); _modQuery = ""; Moderation.SetContentsQuery(""); })
                : Empty(xc, yc, wc, Icon.Check, Loc.Tr("Noch keine Inhalte", "No content yet"),
                    Loc.Tr("Im Online-Workshop liegt noch nichts.", "There is nothing in the online workshop yet."));
            return Mathf.Max(cy, yc);
        }

        int pages = Moderation.ContentsPages, page = Moderation.ContentsPage;
        // The page is zero-based and 24 items per page is assumed: page 2 holding 10 items shows
        // 49–58 and "page 3".
        int first = page * 24 + 1, last = page * 24 + contents.Count;
        Caps(new Rect(xc, yc, wc, 16), pages > 1
            ? Loc.Tr($"{first}–{last} von {total} · Seite {page + 1}/{pages}",
                $"{first}–{last} of {total} · page {page + 1}/{pages}")
            : Loc.Tr($"{total} Treffer", $"{total} result(s)"));
        yc += 26;
        if (_modListView)
        {
            foreach (Moderation.Item it in contents)
                yc += ModContentRow(it, xc, yc, wc) + 10;
        }
        else
        {
            const float Mw = 240f;
            // Cols picks the column count for cards at least about 240 px wide.
            yc += this.Grid(xc, yc, wc, contents, (hit, it) => ModCard(hit, it), Cols(wc, Mw)) + 20;
        }
        yc += 10;
        yc += Pager(xc, yc, wc, page, pages, p => Moderation.SetContentsPage(p));

        // The taller column sets the returned height.
        return Mathf.Max(cy, yc);
    }

    // Sorting radio row.
    private float RadioRow(float x, float y, float w, string label, bool on, Action pick)
    {
        // The hit area reaches 6 px past each side so the hover fill frames the dot and the label.
        Rect hit = new(x - 6, y, w + 12, 28);
        if (Hot(hit)) Fill(hit, new Color(1f, 1f, 1f, 0.05f), 6);
        Rect dot = new(x, y + 6, 16, 16);
        Fill(dot, Ws.Inset, 8);
        Stroke(dot, on ? Ws.Accent : Ws.Line, 1.5f, 8);
        // The selected state adds an 8 px accent dot inside the 16 px ring.
        if (on) Fill(new Rect(dot.x + 4, dot.y + 4, 8, 8), Ws.Accent, 4);
        Label(new Rect(x + 24, y, w - 24, 28), label,
            St(F.Body, 13, on ? Ws.Text : Ws.Muted, TextAnchor.MiddleLeft, bold: on));
        if (Click(hit)) Later(pick);
        // Each row takes a fixed 28 px.
        return 28;
    }

    // A sidebar facet row, hidden when it matches nothing.
    private float ModFacetRow(float x, float y, float w, string label, string value,
        string current, Dictionary<string, int> facet, Action<string> set, Color dot, bool always)
    {
        // A value missing from the facet counts as 0.
        int n = facet.TryGetValue(value, out int c) ? c : 0;
        bool on = current == value;
        if (n == 0 && !on && !always) return 0; // height 0: contributes nothing
        // Clicking the selected row passes "" to the setter, which clears that filter; any other
        // row selects its value.
        return FilterRow(x, y, w, label, n, on, false, () => set(on ? "" : value), dot: dot);
    }

    // One content card in the moderation grid.
    private void ModCard(Rect hit, Moderation.Item it)
    {
        bool hot = Hot(hit);
        // Hover lifts the card 3 px and deepens its shadow.
        Rect card = hot ? new Rect(hit.x, hit.y - 3, hit.width, hit.height) : hit;
        Shadow(card, 12, hot ? 1.8f : 1f, hot ? 8 : 4);
        Fill(card, hot ? Ws.CardHover : Ws.Card, 12);
        // The image area is 16:9, so a 240 px card gets a 135 px image.
        Rect img = new(card.x, card.y, card.width, Mathf.Round(card.width * 9f / 16f));
        bool removed = it.Status == "removed";
        Texture2D thumb = it.Thumb;
        if (thumb != null)
        {
            // Removed items have their thumbnail drawn at 0.35 alpha.
            ImageTop(img, thumb, 12, removed ? 0.35f : 1f);
        }
        else
        {
            // The placeholder fill is drawn only on Repaint, with the top two corners rounded to
            // 12 to match the card.
            if (Repaint)
                GUI.DrawTexture(img, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                    Ws.Studio, Vector4.zero, new Vector4(12, 12, 0, 0));
            Tex(new Rect(img.center.x - img.height * 0.45f, img.center.y - img.height * 0.45f,
                img.height * 0.9f, img.height * 0.9f), Radial, new Color(1f, 0.85f, 0.6f, 0.1f));
            IconAt(new Rect(img.center.x - 26, img.center.y - 26, 52, 52), ModKindIcon(it.Kind),
                new Color(1f, 1f, 1f, 0.25f));
        }
        // Darkens the bottom 40 px of the image, under the report badge.
        Tex(new Rect(img.x, img.yMax - 40, img.width, 40), FadeUp, new Color(0f, 0f, 0f, 0.35f));
        Badge(img.x + 10, img.y + 10, KindWord(it.Kind).ToUpperInvariant(), ModKindColor(it.Kind), true, 11);
        // A status badge is added only for non-active items, one row below the kind badge.
        if (it.Status != "active")
            Badge(img.x + 10, img.y + 36, ModStatusLabel(it.Status).ToUpperInvariant(),
                StatusColor(it.Status), true, 11);
        // ModPrivate takes precedence over Private, so an item with both flags shows the
        // moderation label.
        string vis = it.ModPrivate ? Loc.Tr("PRIVAT · MODERATION", "PRIVATE · MODERATION")
            : it.Private ? Loc.Tr("PRIVAT", "PRIVATE") : Loc.Tr("ÖFFENTLICH", "PUBLIC");
        // Measuring the badge width right-aligns it 10 px from the image edge.
        Badge(img.xMax - BadgeWidth(vis, 11) - 10, img.y + 10, vis,
            it.ModPrivate || it.Private ? Ws.Red : Ws.Green, it.ModPrivate, 11);
        if (it.OpenReports > 0)
            IconBadge(img.x + 10, img.yMax - 30,
                Loc.Tr($"{it.OpenReports} MELDUNG(EN)", $"{it.OpenReports} REPORT(S)"), Ws.Accent, Icon.Flag);
        if (it.ModPrivate)
            Fill(new Rect(card.x, img.yMax - 3, card.width, 3), Ws.Red, 0);

        float ty = img.yMax + 10;
        string title = TerminalText.Esc(it.Title.Length > 0 ? it.Title : it.Id);
        Label(new Rect(card.x + 14, ty, card.width - 28, 22), "<b>" + title + "</b>",
            St(F.Body, 15, removed ? Ws.Muted : Ws.Text, TextAnchor.MiddleLeft));
        ty += 23;

        // "by <creator>": the creator name filters the contents to that creator
        GUIStyle meta = St(F.Body, 12, CardMeta, TextAnchor.MiddleLeft);
        string by = Loc.Tr("von ", "by ");
        string owner = TerminalText.Esc(ModOwnerName(it));
        float byW = Measure(meta, by);
        // The creator name's width is capped so "by" plus the name stays inside the card's 14 px
        // margins.
        float ownerW = Mathf.Min(Measure(St(F.Body, 12, CardMeta, TextAnchor.MiddleLeft, bold: true), owner) + 4,
            card.width - 28 - byW);
        Label(new Rect(card.x + 14, ty, byW + 2, Gap), by, meta);
        Rect ownerHit = new(card.x + 14 + byW, ty, ownerW, Gap);
        bool ownerHot = Hot(ownerHit);
        Label(ownerHit, "<b>" + owner + "</b>",
            St(F.Body, 12, ownerHot ? Ws.Accent : CardMeta, TextAnchor.MiddleLeft));
        if (ownerHot)
            Fill(new Rect(ownerHit.x, ownerHit.yMax - 1, ownerHit.width - 4, 1), Ws.Accent, 0);
        // The early return skips the rest of the card, including its own click check, so one click
        // on a name does not also open the detail.
        if (Click(ownerHit))
        {
            Moderation.Item o = it;
            Later(() => Moderation.SetContentsOwner(o.Owner, o.OwnerName));
            return;
        }
        ty += 24;

        float mx = card.x + 14;
        // The download count is shown only when it is above zero, and mx then moves past it so the
        // size follows it.
        if (it.Downloads > 0)
        {
            string dl = CompactNum(it.Downloads);
            GUIStyle small = St(F.Body, 11, CardMeta, TextAnchor.MiddleLeft);
            IconAt(new Rect(mx, ty + 1, 12, 12), Icon.Download, CardMeta);
            Label(new Rect(mx + 15, ty - 2, Measure(small, dl) + 4, Gap), dl, small);
            mx += 15 + Measure(small, dl) + 12;
        }
        bool big = it.Size >= ModBigBytes;
        // A negative Size means no size is known; the revision is shown instead.
        string size = it.Size >= 0
            ? ModSize(it.Size) + (it.Files > 0 ? Loc.Tr($" · {it.Files} Dateien", $" · {it.Files} files") : "")
            : Loc.Tr($"Rev. {it.Rev}", $"rev {it.Rev}");
        // The size label ends 110 px before the right edge, leaving room for the date.
        Label(new Rect(mx, ty - 2, card.xMax - 110 - mx, Gap), big ? "<b>" + size + "</b>" : size,
            St(F.Body, 11, big ? Ws.Red : CardMeta, TextAnchor.MiddleLeft));
        Label(new Rect(card.xMax - 104, ty - 2, 90, Gap), Date(it.Updated),
            St(F.Body, 11, CardMeta, TextAnchor.MiddleRight));

        if (hot)
            Stroke(card, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.65f), 1.5f, 12);
        if (Click(hit))
        {
            Moderation.Item sel = it;
            Later(() => OpenModDetail(sel));
        }
    }

    /// <summary>
    /// Stores both the id, which sends the next DrawModContents call to the detail view, and the
    /// item itself, and resets _scroll so the detail opens at its top.
    /// </summary>
    private void OpenModDetail(Moderation.Item it)
    {
        _modDetailId = it.Id;
        _modDetail = it;
        _scroll = Vector2.zero;
    }
}
