/*
 * Draws the items tab of the workshop panel with Unity's immediate-mode GUI: category tiles, a
 * strip of game items, cards for workshop entries, the filterable browse page and the full
 * catalogue of game items. Every drawing method returns the height it used so that callers can
 * stack sections. Clicks that change the page do not set navigation fields directly; they pass a
 * callback to Later that calls PushHistory and then sets _section, _page, the selection fields and
 * _scroll together. Browse results live in _itemBrowseView and are rebuilt only when its key goes
 * stale, and card text is cached per entry under a stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Bridge;
using LorviNex.Build;
using LorviNex.Build.Items;
using UnityEngine;
using static LorviNex.Bridge.DebugFrames;

namespace LorviNex.Airport
{
    // Der Gegenstände-Reiter: eigene Items und Katalog der Spiel-Items.
    internal sealed partial class WorkshopPanel
    {
        // ==================================================================
        //  Gegenstände
        // ==================================================================

        // Kacheln je Item-Kategorie mit der Zahl der Workshop- und Spiel-Items.
        // Ein Klick filtert die eigenen Items oder springt in die Spiel-Liste.
        private float ItemCategoryTiles(float x, float y, float w)
        {
            var vanilla = WorkshopItems.VanillaItems();
            // The width gets one extra Gap so that n tiles of 268 plus n-1 gaps count as n
            // columns, and the result is clamped to 2 to 4. The tile width then spreads what is
            // left after the cols-1 gaps evenly over the columns.
            int cols = Mathf.Clamp(Mathf.FloorToInt((w + Gap) / 268f), 2, 4);
            float cw = (w - Gap * (cols - 1)) / cols;
            float h = 96f;
            for (int i = 0; i < ItemCategories.All.Length; i++)
            {
                string cat = ItemCategories.All[i];
                // Tiles fill the grid row by row: tile i goes to column i % cols and row i / cols,
                // so with 3 columns the fifth tile (i = 4) sits in column 1 of row 1.
                var tile = new Rect(x + (i % cols) * (cw + Gap), y + (i / cols) * (h + Gap), cw, h);
                bool hot = Hot(tile);
                var c = ItemCatColor(cat);
                Shadow(tile, 12f, hot ? 1.6f : 0.8f, 4f);
                Fill(tile, Color.Lerp(Ws.Card, c, hot ? 0.45f : 0.28f), 12f);
                Tex(tile, FadeRight, new Color(c.r, c.g, c.b, 0.30f));
                IconAt(new Rect(tile.xMax - 72f, tile.y + 16f, 60f, 60f), ItemCatIcon(cat), new Color(1, 1, 1, 0.13f));
                Label(new Rect(tile.x + 18f, tile.y + 12f, tile.width - 36f, 28f),
                    TerminalText.Esc(ItemCategories.Display(cat)),
                    St(F.Title, 19, Color.white, TextAnchor.MiddleLeft));
                Label(new Rect(tile.x + 18f, tile.y + 40f, tile.width - 90f, 20f),
                    ItemCategories.Hint(cat), St(F.Body, 12, new Color(1, 1, 1, 0.72f), TextAnchor.MiddleLeft));
                // Both counts are computed fresh on every GUI pass by scanning the whole item
                // lists once per category.
                int mine = ItemsAll.Count(it => it.Category == cat);
                int games = vanilla.Count(v => v.Category == cat);
                Label(new Rect(tile.x + 18f, tile.y + 64f, tile.width - 36f, 22f),
                    Loc.Tr(mine + " Workshop · " + games + " im Spiel", mine + " workshop · " + games + " in game"),
                    St(F.Hand, 16, new Color(1, 1, 1, .85f), TextAnchor.MiddleLeft));
                if (Click(tile))
                {
                    string key = cat;
                    // A category that has workshop items opens the browse page filtered to it. An
                    // empty category instead jumps to the game item list for that category, with
                    // no item selected and scroll reset.
                    if (mine > 0) BrowseItems(f => f.Cat.Add(key));
                    else Later(() => { PushHistory(); _gameCat = key; _gameSel = null; _section = Section.Items; _page = Page.GameItems; _item = null; _scroll = Vector2.zero; });
                }
            }
            // Row count is a ceiling division: 7 categories in 3 columns give (7 + 2) / 3 = 3
            // rows. The final Gap is subtracted because no gap follows the last row.
            return ((ItemCategories.All.Length + cols - 1) / cols) * (h + Gap) - Gap;
        }

        // Eine Reihe Spiel-Items, bis zu drei je Kategorie und so viele, wie in
        // die Breite passen; "Alle" springt in die volle Liste.
        private float VanillaStrip(float x, float y, float w)
        {
            var all = WorkshopItems.VanillaItems();
            // Without game items nothing is drawn and 0 is returned, so the caller reserves no
            // space.
            if (all.Count == 0) return 0;
            SectionTitle(x, y, w - 200f, Loc.Tr("Aus dem Spiel", "From the game"),
                Loc.Tr("alle stehen auch im Editor und in Truhen bereit", "all are ready in the editor and in chests too"));
            if (Button(new Rect(x + w - 190f, y + 1f, 190f, 32f),
                Loc.Tr("Alle " + all.Count + " ansehen", "View all " + all.Count), Btn.Ghost, Icon.ChevR, true, 13, false, true))
                Go(Section.Items, Page.GameItems);
            y += 46f;
            // At least 4 cards are shown even in a narrow panel. Example: w = 600 gives floor(610
            // / 120) = 5 columns, each (600 - 40) / 5 = 112 wide.
            int cols = Mathf.Max(4, Mathf.FloorToInt((w + 10f) / 120f));
            float cw = (w - 10f * (cols - 1)) / cols;
            var row = new List<WorkshopItems.Vanilla>();
            // Up to three items per category are collected in the order of ItemCategories.All,
            // then the row is cut to the column count. Earlier categories therefore fill first:
            // with 5 columns, the first category gives up to 3 cards and the second the rest.
            foreach (var cat in ItemCategories.All)
                foreach (var v in all.Where(v => v.Category == cat).Take(3)) row.Add(v);
            row = row.Take(cols).ToList();
            for (int i = 0; i < row.Count; i++)
            {
                var r = new Rect(x + i * (cw + 10f), y, cw, 118f);
                var v = row[i];
                bool hot = Hot(r);
                Fill(r, hot ? Ws.CardHover : Ws.Card, 12f);
                Fill(new Rect(r.x, r.y, r.width, 4f), ItemCatColor(v.Category), 2f);
                if (v.Icon != null) Image(new Rect(r.center.x - 30f, r.y + 14f, 60f, 60f), v.Icon, mode: ScaleMode.ScaleAndCrop);
                else IconAt(new Rect(r.center.x - 20f, r.y + 24f, 40f, 40f), ItemCatIcon(v.Category), Ws.Muted);
                Label(new Rect(r.x + 6f, r.y + 80f, r.width - 12f, 30f), TerminalText.Esc(Clip(v.Label, 22)),
                    St(F.Body, 12, Ws.Text, TextAnchor.MiddleCenter, true, true));
                if (Click(r))
                {
                    var sel = v;
                    // Opening a single game item clears the category filter, so the selected item
                    // is shown in the unfiltered list.
                    Later(() => { PushHistory(); _gameSel = sel; _gameCat = ""; _section = Section.Items; _page = Page.GameItems; _item = null; _scroll = Vector2.zero; });
                }
            }
            // The reported height is a fixed 194 (110 + 24 + 60) and does not depend on how many
            // cards were drawn.
            return 110f + 24f + 60f;
        }

        /// <summary>
        /// Draws one card for a workshop entry. When hovered, the drawing is lifted 3 px with a
        /// deeper shadow, but the click still tests the unshifted hit rect, so the clickable area
        /// does not move. Only one status badge is shown, in this order of precedence: online-only,
        /// downloaded (with an update badge 26 px lower if outdated), subscribed, then own.
        /// </summary>
        private void ItemCard(Rect hit, WorkshopItems.Entry e)
        {
            bool hot = Hot(hit);
            var r = hot ? new Rect(hit.x, hit.y - 3f, hit.width, hit.height) : hit;
            Shadow(r, 12f, hot ? 1.8f : 1.0f, hot ? 8f : 4f);
            Fill(r, hot ? Ws.CardHover : Ws.Card, 12f);
            // The thumbnail keeps a 16:9 ratio over the full card width, for example 240 wide
            // gives 135 high.
            var thumb = new Rect(r.x, r.y, r.width, Mathf.Round(r.width * 9f / 16f));
            // For online-only entries the remote thumbnail is fetched once and then kept in
            // e.Thumb through the ??= pattern. Local entries ask WorkshopItems.ThumbOf on each
            // pass.
            Texture2D portrait = e.OnlineOnly ? (e.Thumb ?? (e.Thumb = e.Remote.Thumb)) : WorkshopItems.ThumbOf(e);
            var icon = WorkshopItems.IconOf(e);
            if (portrait != null) ImageTop(thumb, portrait, 12f);
            else
            {
                // The placeholder background is drawn only during the Repaint event. The radius
                // vector rounds just the two top corners, so it lines up with the card's rounded
                // top.
                if (Repaint) GUI.DrawTexture(thumb, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Ws.Studio, Vector4.zero, new Vector4(12f, 12f, 0, 0));
                // Mit eigenem Symbol als Mittelpunkt, ohne Bild als leises Wirkungssymbol.
                if (icon != null) Image(new Rect(thumb.center.x - thumb.height * 0.35f, thumb.center.y - thumb.height * 0.35f, thumb.height * 0.7f, thumb.height * 0.7f), icon, mode: ScaleMode.ScaleAndCrop);
                else IconAt(new Rect(thumb.center.x - 26f, thumb.center.y - 26f, 52f, 52f), UseIcon(e.Def.UseKind), new Color(1, 1, 1, .25f));
            }
            // Wirkung immer sichtbar, ob per Symbol oder Porträtfoto.
            UsePlaque(thumb.x + 10f, thumb.y + 10f, e.Def.UseKind);
            if (e.OnlineOnly)
            {
                string txt = OnlineLabel;
                Badge(thumb.xMax - BadgeWidth(txt, 11) - 10f, thumb.y + 10f, txt, Ws.Blue, solid: true, size: 11);
            }
            else if (e.Downloaded)
            {
                string txt = DownloadedLabel;
                IconBadge(thumb.xMax - IconBadgeWidth(txt) - 10f, thumb.y + 10f, txt, Ws.Green, Icon.Check);
                if (e.Outdated) IconBadge(thumb.xMax - IconBadgeWidth(UpdateLabel) - 10f, thumb.y + 36f, UpdateLabel, Ws.Accent, Icon.Download);
            }
            else if (e.Subscribed)
            {
                string txt = Loc.Tr("ABONNIERT", "SUBSCRIBED");
                Badge(thumb.xMax - BadgeWidth(txt, 11) - 10f, thumb.y + 10f, txt, Ws.Green, solid: true, size: 11);
            }
            else if (e.Mine)
            {
                string txt = Loc.Tr("DEINS", "YOURS");
                Badge(thumb.xMax - BadgeWidth(txt, 11) - 10f, thumb.y + 10f, txt, Ws.Accent, solid: true, size: 11);
            }
            // The small corner mark appears only when both a photo and an icon exist; without a
            // photo the icon is already drawn large in the middle.
            if (icon != null && portrait != null)
            {
                // Gegenstands-Symbol als kleine Marke im rechten unteren Eck des Fotos.
                var mark = new Rect(thumb.xMax - 50f, thumb.yMax - 50f, 40f, 40f);
                Fill(mark, new Color(0, 0, 0, 0.45f), 8f);
                Image(new Rect(mark.x + 4f, mark.y + 4f, 32f, 32f), icon, mode: ScaleMode.ScaleAndCrop);
            }
            var text = ItemText(e);
            // Herkunft des Items als Marke unten links im Foto.
            OriginPlaque(thumb.x + 10f, thumb.yMax - 30f, e.OriginOk, text.OriginKind);
            CardFooter(r, thumb, hot, text.Title, text.Byline, text.Summary, e.Average, e.VoteCount, e.Remote);
            if (Click(hit)) OpenItem(e);
        }

        /// <summary>
        /// Builds the title, byline, summary and origin kind for a card. The stamp covers id,
        /// title, creator, category, use kind, the Def reference and the origin kind, so a change
        /// to any of these yields a new key. CardTextOf reports a miss when the key differs, and
        /// only then are the fields rewritten.
        /// </summary>
        private CardText ItemText(WorkshopItems.Entry e)
        {
            // Der Anzeigetext wird je Eintrag zwischengespeichert und nur neu
            // gebaut, wenn sich der Stempel ändert.
            long key = Stamp.Start(3)
                .Add(e.Id).Add(e.Title).Add(e.Creator).Add(e.Category).Add(e.Def.UseKind)
                .AddRef(e.Def).Add(e.Def.Origin?.Kind).Value;
            bool miss;
            var cached = CardTextOf(e, key, out miss);
            if (!miss) return cached;
            // User text such as title, creator and category name is escaped before it is placed
            // inside the rich-text <b> and <color> markup.
            cached.Title = "<b>" + TerminalText.Esc(e.Title) + "</b>";
            string cat = "  ·  " + TerminalText.Esc(ItemCategories.Display(e.Category));
            cached.Byline = Loc.Tr("von " + TerminalText.Esc(e.Creator), "by " + TerminalText.Esc(e.Creator)) +
                "<color=#" + Ws.MutedHex + ">" + cat + "</color>";
            // The summary is clipped to 46 characters so it fits the card footer.
            cached.Summary = TerminalText.Esc(Clip(e.Def.Summary(), 46));
            cached.OriginKind = AssetOrigin.NormKind(e.Def.Origin?.Kind);
            return cached;
        }

        /// <summary>
        /// The plaque is as wide as the measured upper-case text plus 34 px, covering the icon
        /// inset, the 14 px icon and the label padding. A text 60 px wide gives a 94 px plaque. The
        /// width is returned so callers can place things beside it.
        /// </summary>
        private float UsePlaque(float x, float y, string use)
        {
            var c = UseColor(use);
            string text = Upper(ItemDef.UseText(use));
            var sty = St(F.Body, 11, Color.Lerp(c, Color.white, 0.5f), TextAnchor.MiddleLeft);
            var r = new Rect(x, y, Mathf.Ceil(Measure(sty, text)) + 34f, 22f);
            Fill(r, new Color(0, 0, 0, 0.6f), 11f);
            Stroke(r, new Color(c.r, c.g, c.b, 0.8f), 1f, 11f);
            IconAt(new Rect(r.x + 7f, r.y + 4f, 14f, 14f), UseIcon(use), Color.Lerp(c, Color.white, 0.3f));
            Label(new Rect(r.x + 25f, r.y, r.width - 28f, r.height), text, sty);
            return r.width;
        }

        // Abo-Knopf: grün zum Abonnieren; ist das Item abonniert, wird er beim
        // Überfahren zum Knopf fürs Beenden des Abos.
        private void ItemSubscribeButton(Rect r, WorkshopItems.Entry e)
        {
            // Subscribing is disabled while the entry has a LoadError. Unsubscribing is always
            // possible, and its label and style switch with hover on every pass.
            if (!e.Subscribed)
            {
                // The callback captures e, updates the subscription through
                // WorkshopItems.SetSubscribed and then shows a confirmation message.
                if (Button(r, Loc.Tr("ABONNIEREN", "SUBSCRIBE"), Btn.Green, Icon.Plus, e.LoadError == null, 17, true))
                    Later(() => { WorkshopItems.SetSubscribed(e, true); Say(Loc.Tr(
                        "„" + e.Title + "“ abonniert – im Editor unter Bausteine › Gegenstände und für Truhen.", "Subscribed to “" + e.Title + "” – in the editor under Blocks › Items and for chests.")); });
            }
            else
            {
                bool hot = Hot(r);
                if (Button(r, hot ? Loc.Tr("ABO BEENDEN", "UNSUBSCRIBE") : Loc.Tr("ABONNIERT", "SUBSCRIBED"), hot ? Btn.Danger : Btn.Pressed, hot ? Icon.Cross : Icon.Check, true, 17, true))
                    Later(() => { WorkshopItems.SetSubscribed(e, false); Say(Loc.Tr("Abo von „" + e.Title + "“ beendet.", "Unsubscribed from “" + e.Title + "”.")); });
            }
        }

        // Filterseite der Gegenstände: Seitenleiste, Chips und Raster.
        private float DrawItemBrowse(float x, float y, float w, bool subscribedOnly)
        {
            // The numbers 302 and 303 give the full view and the subscribed-only view different
            // cache keys. Switching between them therefore forces a rebuild, even with an
            // unchanged filter.
            var f = _itemFilter;
            var all = ItemsAll;
            var v = _itemBrowseView;
            if (v.Stale(ViewKey(f, subscribedOnly ? 303 : 302)))
                RefreshItemBrowse(v, f, subscribedOnly, all);
            var hits = v.Hits;
            // Extra holds the SideModel that RefreshItemBrowse stored, so it is valid once the
            // stale check above has run.
            var m = (SideModel)v.Extra;

            // BeginMem and EndMem bracket the sidebar, results and grid as named sections; the
            // same memSide variable is reused for each.
            long memSide = BeginMem();
            BoxBg("itemside", x, y, 250f);
            float sy = y + Gap, sx = x + Gap, sw = 250f - Gap * 2f;
            sy += SideHeading(sx, sy, sw, Loc.Tr("Sortieren", "Sort by"));
            sy += SortRows(sx, sy, sw, f) + 14f;
            sy += SideHeading(sx, sy, sw, Loc.Tr("Kategorie", "Category"));
            for (int i = 0; i < m.Cats.Count; i++)
            {
                var k = m.Cats[i];
                // FilterHit returns 1 on a click, which toggles the key in the filter set. The
                // count shown beside the key comes from the cached view.
                if (FilterHit(sx, sy, sw, m.CatLabels[i], v.Count(k), f.Cat.Contains(k), dot: m.CatColors[i]) == 1)
                    ToggleIn(f, f.Cat, k);
                sy += 28f;
            }
            sy += 14f;
            sy += SideHeading(sx, sy, sw, Loc.Tr("Wirkung", "Effect"));
            for (int i = 0; i < m.Keys2.Count; i++)
            {
                var k = m.Keys2[i];
                if (FilterHit(sx, sy, sw, m.Labels2[i], v.Count2(k), f.Uses.Contains(k), dot: m.Colors2[i]) == 1)
                    ToggleIn(f, f.Uses, k);
                sy += 28f;
            }
            if (m.Tags.Count > 0)
            {
                sy += 14f;
                sy += SideHeading(sx, sy, sw, Loc.Tr("Schlagwörter", "Tags"));
                // The tag chips may use up to 400 px of height. pick stays negative when no chip
                // was clicked.
                sy += ChipFlow(new Rect(sx, sy, sw, 400f), m.TagLabels, ChipOn(f.Tags, m.Tags), out int pick, 24f) + 6f;
                if (pick >= 0) ToggleIn(f, f.Tags, m.Tags[pick]);
            }
            // The reset button appears only when some filter or search text is active.
            if (f.Any || _search.Length > 0)
            {
                sy += 10f;
                if (Button(new Rect(sx, sy, sw, 32f), Loc.Tr("Filter zurücksetzen", "Reset filters"), Btn.Ghost, Icon.Cross)) ResetFilter(f);
                sy += 36f;
            }
            sy += 16f;
            BoxEnd("itemside", y, sy);
            EndMem("ws.Side", memSide);

            memSide = BeginMem();
            float rx = x + 250f + 26f, rw = w - 250f - 26f;
            string head = subscribedOnly ? Txt(9101, hits.Count, n => Loc.Tr(n + " ABONNIERT", n + " SUBSCRIBED")) :
                hits.Count == 1 ? "1 ITEM" : Txt(9104, hits.Count, n => n + " ITEMS");
            Label(new Rect(rx, y, rw, 34f), head, St(F.Title, 24, Ws.Text, TextAnchor.MiddleLeft));
            Label(new Rect(rx, y, rw, 34f), SortedByText(f.Sort), St(F.Body, 12, Ws.Muted, TextAnchor.MiddleRight));
            float ry = y + 44f;
            if (m.ChipLabels.Count > 0)
            {
                ry += ChipFlow(new Rect(rx, ry, rw, 200f), m.ChipLabels, AllChipsOn, out int rm, 26f) + 14f;
                if (rm >= 0) RemoveChip(f, m.ChipRemove[rm]);
            }
            int pages = PagesOf(hits.Count, PerPage);
            // Keeps the current page in range after filters shrink the hits; with 2 pages left,
            // page 4 becomes page 1.
            f.page = Mathf.Clamp(f.page, 0, pages - 1);
            if (hits.Count == 0)
            {
                // Two empty states are used. With no items at all, or a subscribed view with no
                // filter and no search, an introduction with create and game item buttons is
                // shown. Otherwise a "nothing found" notice offers to clear both filter and
                // search.
                if (all.Count == 0 || (subscribedOnly && !f.Any && _search.Length == 0)) ry += Empty(rx, ry, rw, Icon.Sword,
                    subscribedOnly ? Loc.Tr("Noch nichts abonniert", "Nothing subscribed yet") : Loc.Tr("Noch keine eigenen Items", "No custom items yet"),
                    Loc.Tr("Aus deinen 3D-Assets werden Items – mit Wirkung, Haltung und Kategorie.",
                        "Your 3D assets become items – with effect, grip and category."), Loc.Tr("Item erstellen", "Create item"),
                    () => StartItemEditor(null, null), Loc.Tr("Spiel-Items", "Game items"), () => _page = Page.GameItems);
                else ry += Empty(rx, ry, rw, Icon.Search, Loc.Tr("Nichts gefunden", "Nothing found"), Loc.Tr("Kein Item passt zu Suche und Filtern.", "No item matches the search and filters."),
                    Loc.Tr("Filter zurücksetzen", "Reset filters"), () => { _itemFilter.Clear(); _search = ""; });
            }
            else
            {
                EndMem("ws.Results", memSide);
                memSide = BeginMem();
                // Grid columns are derived from the results width with 240 as the card width hint,
                // and ItemCardFn draws each card.
                ry += this.GridPage(rx, ry, rw, hits, f.page, ItemCardFn, Cols(rw, 240f)) + 20f;
                ry += Pager(rx, ry, rw, f, pages);
                EndMem("ws.Grid", memSide);
            }
            return Mathf.Max(sy, ry);
        }

        /// <summary>
        /// Rebuilds the cached browse view. In subscribed-only mode the pool comes from
        /// WorkshopItems.Items filtered on Subscribed rather than from the passed list. The
        /// category and effect counts are tallied over the whole list, not over the hits, so
        /// sidebar numbers stay the same while filters change.
        /// </summary>
        private void RefreshItemBrowse(ViewCache<WorkshopItems.Entry> v, FilterState f, bool subscribedOnly, List<WorkshopItems.Entry> all)
        {
            IEnumerable<WorkshopItems.Entry> pool = subscribedOnly ? WorkshopItems.Items.Where(a => a.Subscribed) : all;
            // ItemMatches is applied before sorting by the chosen order, and the result is
            // materialised so the grid can page by index.
            v.Hits = SortItems(pool.Where(ItemMatches), f.Sort).ToList();
            foreach (var it in all)
            {
                ViewCache<WorkshopItems.Entry>.Add(v.Counts, it.Category);
                ViewCache<WorkshopItems.Entry>.Add(v.Counts2, it.Def.UseKind);
            }
            var m = new SideModel();
            foreach (var k in ItemCategories.All) { m.Cats.Add(k); m.CatLabels.Add(ItemCategories.Display(k)); m.CatColors.Add(ItemCatColor(k)); }
            foreach (var k in ItemDef.Uses) { m.Keys2.Add(k); m.Labels2.Add(ItemDef.UseText(k)); m.Colors2.Add(UseColor(k)); }
            m.SetTags(WorkshopItems.AllTags);
            // Each chip gets a removal callback that captures its own key, since the foreach
            // variable is new for every iteration.
            foreach (var k in f.Cat) m.AddChip(ItemCategories.Display(k), () => f.Cat.Remove(k));
            foreach (var k in f.Uses) m.AddChip(ItemDef.UseText(k), () => f.Uses.Remove(k));
            foreach (var k in f.Tags) m.AddChip("#" + k, () => f.Tags.Remove(k));
            string q = _search.Trim();
            // The search chip appears only for non-blank search text, and removing it clears the
            // search.
            if (q.Length > 0) m.AddChip(Loc.Tr("„" + q + "“", "“" + q + "”"), () => _search = "");
            v.Extra = m;
        }

        // Alles, womit der Mod die Gegenstände des Spiels einordnet - einsehbar.
        private float DrawGameItems(float x, float y, float w)
        {
            // Lists every game item grouped by category, with a chip row for the category filter
            // and an optional detail panel for the selected item. The search matches the label,
            // prefab name or summary.
            var all = WorkshopItems.VanillaItems();
            Label(new Rect(x, y, w, 44f), Loc.Tr("SPIEL-ITEMS", "GAME ITEMS"), St(F.Title, 32, Ws.Text, TextAnchor.MiddleLeft));
            Label(new Rect(x, y + 44f, w, 22f), Loc.Tr(
                "So ordnet der Mod die Gegenstände von PEAK ein. Alle liegen im Editor unter Bausteine › Gegenstände und passen in Truhen.",
                "This is how the mod sorts PEAK’s items. All are in the editor under Blocks › Items and fit into chests."),
                St(F.Body, 14, Ws.Muted, TextAnchor.MiddleLeft));
            y += 80f;

            // Chip 0 is "All" with the total count; chip i stands for ItemCategories.All[i - 1]
            // with its own count.
            var labels = new List<string> { Loc.Tr("Alle", "All") + "  " + all.Count };
            labels.AddRange(ItemCategories.All.Select(c => ItemCategories.Display(c) + "  " + all.Count(v => v.Category == c)));
            y += ChipFlow(new Rect(x, y, w, 100f), labels,
                i => i == 0 ? _gameCat.Length == 0 : _gameCat == ItemCategories.All[i - 1],
                out int pick, 30f, i => i == 0 ? default(Color?) : ItemCatColor(ItemCategories.All[i - 1]), Icon.None) + Gap;
            if (pick >= 0)
            {
                // An empty string means no category filter, which is what chip 0 selects.
                string v = pick == 0 ? "" : ItemCategories.All[pick - 1];
                Later(() => { _gameCat = v; _scroll = Vector2.zero; });
            }
            if (_gameSel != null) y += GameItemPanel(x, y, w, _gameSel) + 24f;

            string q = _search.Trim();
            var shown = all.Where(v => (_gameCat.Length == 0 || v.Category == _gameCat)
                && (q.Length == 0 || Has(v.Label, q) || Has(v.Prefab, q) || Has(v.Summary, q))).ToList();
            // With no matches the empty notice is drawn and its height is added to y.
            if (shown.Count == 0) return y + Empty(x, y, w, Icon.Search, Loc.Tr("Nichts gefunden", "Nothing found"), Loc.Tr("Kein Spiel-Item passt zur Suche.", "No game item matches the search."));

            // LbbCardH is used as the column width hint, and the result is clamped to 2 to 6
            // columns.
            int cols = Mathf.Clamp(Mathf.FloorToInt((w + 12f) / LbbCardH), 2, 6);
            float cw = (w - 12f * (cols - 1)) / cols, ch = 82f;
            foreach (var cat in ItemCategories.All)
            {
                var group = shown.Where(v => v.Category == cat).ToList();
                if (group.Count == 0) continue;
                Fill(new Rect(x, y + 8f, 6f, 22f), ItemCatColor(cat), 3f);
                SectionTitle(x + 16f, y + 2f, w - 16f, ItemCategories.Display(cat), ItemCategories.Hint(cat));
                y += 44f;
                for (int i = 0; i < group.Count; i++)
                {
                    var r = new Rect(x + (i % cols) * (cw + 12f), y + (i / cols) * (ch + 12f), cw, ch);
                    // When clipping is on, only tiles that overlap the visible area, widened by
                    // 100 px above and below, are drawn. Positions are still computed for all
                    // tiles, so the returned height stays correct.
                    if (!_clipOn || r.Overlaps(new Rect(_clip.x, _clip.y - 100f, _clip.width, _clip.height + 200f)))
                        VanillaTile(r, group[i]);
                }
                // Rows are a ceiling division, for example 7 items in 3 columns give 3 rows,
                // followed by 20 px before the next group.
                y += ((group.Count + cols - 1) / cols) * (ch + 12f) + 20f;
            }
            return y;
        }
    }
}
