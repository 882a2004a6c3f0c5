/*
 * Draws the workshop's map browser. It has a featured-map carousel with a photo on the left and
 * details and actions on the right, and a sidebar of filters beside a paged grid of map cards.
 * DrawMapBrowse reads the shared FilterState and a view cache, and calls RefreshMapBrowse only
 * when the cache reports stale for the current view key. That refresh stores the sorted hits,
 * per-category and per-difficulty counts, five summary counters in N, and a SideModel of sidebar
 * rows and active-filter chips. Sidebar clicks change the FilterState directly. Actions that leave
 * the panel (flying to a map, suggesting, choosing for the lobby) are handed to Later as
 * callbacks. Both drawing methods return the height they used so the caller can lay out what
 * follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LorviNex.Bridge;
using LorviNex.Editor;
using UnityEngine;

namespace LorviNex.Airport;

internal sealed partial class WorkshopPanel : MonoBehaviour
{
    // --- The map hero -----------------------------------------------------------------------

    float MapHero(float x, float y, float w, List<WorkshopLibrary.Entry> items)
    {
        // With no entries the hero takes no height, and this also keeps every later modulo by
        // items.Count away from zero.
        if (items.Count == 0) return 0f;
        // Height is 30% of the width, clamped to 300–430: w = 1200 gives 360, while w = 800 gives
        // 240 and is raised to 300.
        float h = Mathf.Clamp(w * 0.30f, 300f, 430f);
        var full = new Rect(x, y, w, h);
        bool hover = Hot(full);
        // Auto-advance fires only when the pointer is off the hero and the 8-second deadline has
        // passed, then sets the next deadline.
        if (!hover && Time.unscaledTime > _heroNext)
        {
            _heroIndex = (_heroIndex + 1) % items.Count;
            _heroNext = Time.unscaledTime + 8f;
        }

        if (hover) _heroNext = Time.unscaledTime + 8f; // do not change under a pointer that is reading
        // Keeps the index valid when the list got shorter since the last frame, because the modulo
        // above runs only when the timer fires.
        _heroIndex = Mathf.Clamp(_heroIndex, 0, items.Count - 1);

        var entry = items[_heroIndex];
        // The photo takes 63% of the width; the side panel gets the rest minus Gap.
        float view = Mathf.Round(w * 0.63f);
        var photo = new Rect(x, y, view, h);
        Shadow(photo, 14f, 1.6f, 6f);
        Image(photo, MapImage(entry), 14f, ScaleMode.ScaleAndCrop);
        // The dark fade covers the lower 60% of the photo and rounds only its bottom corners to
        // match the photo's 14 px radius; it is drawn only during the repaint event.
        if (Repaint)
            GUI.DrawTexture(new Rect(photo.x, photo.y + h * 0.40f, view, h * 0.6f), FadeUp, ScaleMode.StretchToFill,
                true, 0, new Color(0.05f, 0.03f, 0.02f, 0.85f), Vector4.zero, new Vector4(0f, 0f, 14f, 14f));

        string badge = Loc.Tr("Empfohlen", "Featured");
        var bt = St(F.Hand, 21, Ws.Accent, TextAnchor.MiddleCenter);
        var bb = new Rect(photo.x + 20f, photo.y + Gap, Measure(bt, badge) + 28f, 32f);
        Fill(bb, new Color(0.08f, 0.06f, 0.05f, 0.72f), 16f);
        Label(bb, badge, bt);

        // The badge row sits 104 px above the photo's bottom edge, and tx moves right by each
        // badge's returned width plus 6 so the next badge follows it.
        float ty = photo.yMax - 104f, tx = photo.x + 26f;
        if (entry.Category.Length > 0)
            tx += Badge(tx, ty, WorkshopLibrary.DisplayCategory(entry.Category).ToUpperInvariant(), Color.white, false, 11) + 6f;
        if (entry.Difficulty.Length > 0)
            tx += Badge(tx, ty, WorkshopLibrary.DisplayDifficulty(entry.Difficulty).ToUpperInvariant(), Ws.Difficulty(entry.Difficulty), true, 11) + 6f;
        // Online-only maps get just the online badge; downloaded maps get online plus downloaded,
        // and an update badge when outdated; other maps get neither.
        if (entry.OnlineOnly)
            Badge(tx, ty, OnlineLabel, Ws.Blue, true, 11);
        else if (entry.Downloaded)
        {
            tx += Badge(tx, ty, OnlineLabel, Ws.Blue, true, 11) + 6f;
            tx += IconBadge(tx, ty, DownloadedLabel, Ws.Green, Icon.Check) + 6f;
            if (entry.Outdated) IconBadge(tx, ty, UpdateLabel, Ws.Accent, Icon.Download);
        }

        ShadowLabel(new Rect(photo.x + 24f, ty + 22f, view - 48f, 46f),
            TerminalText.Esc(entry.Title), St(F.Title, 38, Color.white));
        // Author and title are passed through TerminalText.Esc before being shown as label text;
        // an empty author falls back to a localized "unknown".
        string author = TerminalText.Esc(entry.Author.Length > 0 ? entry.Author : Loc.Tr("unbekannt", "unknown"));
        ShadowLabel(new Rect(photo.x + 26f, ty + 68f, view - 48f, 22f),
            Loc.Tr("von " + author, "by " + author), St(F.Body, 14, new Color(1f, 1f, 1f, 0.85f)));

        // Arrows and position dots appear only when there is more than one entry to flip through.
        if (items.Count > 1)
        {
            if (IconButton(new Rect(photo.x + 14f, photo.center.y - 22f, 44f, 44f), Icon.ChevL, Btn.Dark))
            {
                // Adding items.Count before the modulo keeps the index non-negative: from 0 of 5
                // it gives (0 - 1 + 5) % 5 = 4.
                _heroIndex = (_heroIndex - 1 + items.Count) % items.Count;
                // Manual navigation pushes the next auto-advance 10 seconds away, longer than the
                // normal 8.
                _heroNext = Time.unscaledTime + 10f;
            }

            if (IconButton(new Rect(photo.xMax - 58f, photo.center.y - 22f, 44f, 44f), Icon.ChevR, Btn.Dark))
            {
                _heroIndex = (_heroIndex + 1) % items.Count;
                _heroNext = Time.unscaledTime + 10f;
            }

            // The dots run from the right, 16 px apart; the active dot is 22 wide instead of 9, so
            // dots after it move 13 px right to clear it.
            float dx = photo.xMax - 26f - items.Count * 16f;
            for (int i = 0; i < items.Count; i++)
            {
                var dot = new Rect(dx + i * 16f, photo.yMax - 26f, i == _heroIndex ? 22f : 9f, 9f);
                if (i > _heroIndex) dot.x += 13f;
                Fill(dot, i == _heroIndex ? Ws.Accent : new Color(1f, 1f, 1f, 0.45f), 4.5f);
                int at = i;
                // The click area is padded 3 px on each side and made 20 px tall so the 9 px dots
                // are easier to hit.
                if (Click(new Rect(dot.x - 3f, dot.y - 6f, dot.width + 6f, 20f))) { _heroIndex = at; _heroNext = Time.unscaledTime + 10f; }
            }
        }

        if (Click(photo)) OpenMap(entry);

        var side = new Rect(photo.xMax + Gap, y, w - view - Gap, h);
        Fill(side, Ws.Panel, 14f);
        float sy = side.y + 22f, sx = side.x + 24f, sw = side.width - 48f;

        // Stars returns the width it drew, so the rating text and download stat are placed after
        // it.
        float starsOut = Stars(sx, sy + 2f, entry.Average, Gap, entry.VoteCount > 0);
        string rating = entry.VoteCount > 0
            ? "<b>" + EditorUi.UiNum(entry.Average, "0.0") + "</b>  ·  " + TmCount(entry.VoteCount, "Stimme", "Stimmen", "vote", "votes")
            : Loc.Tr("noch unbewertet", "not rated yet");
        var rs = St(F.Body, 13, Ws.Muted);
        Label(new Rect(sx + starsOut + 8f, sy, sw - starsOut - 8f, 22f), rating, rs);
        // The download stat follows the measured width of the rating text plus 12 px.
        DownloadStat(sx + starsOut + 8f + Measure(rs, rating) + 12f, sy + 2f, entry.Remote);
        sy += 36f;

        var style = St(F.Body, 14, Ws.Text, TextAnchor.UpperLeft, wrap: true);
        string desc = entry.Description.Length > 0 ? TerminalText.Esc(entry.Description) : Loc.Tr("<i>Keine Beschreibung.</i>", "<i>No description.</i>");
        bool mp = LobbyStart.Multiplayer;
        // The solo or lobby button row exists only for maps that are not online-only, either in
        // multiplayer or when departing is allowed.
        bool showSolo = !entry.OnlineOnly && (mp || (Departure && CanDepart));
        // 52 px covers the bottom 40 px button row with its spacing; another 48 px is reserved
        // when a 46 px primary button sits above it.
        float detailsInset = 52f + (showSolo ? 48f : 0f); // the primary actions we pin down here
        const float routeArea = 86f; // label + canvas
        // The description gets the height left after the inset, the 86 px route area and 36 px
        // spacing, but never less than 20. Example: 302 px remaining − 100 − 86 − 36 = 80.
        float detailsH = Mathf.Max(20f, (side.yMax - sy - detailsInset - routeArea - 36f));
        // The group clips a long description to detailsH instead of letting it overlap the route.
        GUI.BeginGroup(new Rect(sx, sy, sw, detailsH));
        Label(new Rect(0, 0, sw, Height(SBody, desc, sw)), desc, style);
        GUI.EndGroup();
        sy += detailsH + 8f;

        Caps(new Rect(sx, sy, sw, 16f), Loc.Tr("Route", "Route"));
        DrawRoute(new Rect(sx, sy + 20f, sw, 62f), entry.Base, true);
        sy += routeArea;

        // Buttons stack from here downward; each primary button advances by by 52 (46 px height
        // plus 6 gap).
        float by = side.yMax - detailsInset - Gap;
        if (entry.OnlineOnly)
        {
            if (Button(new Rect(sx, by, sw, 46f), Loc.Tr("ONLINE ANSEHEN & LADEN", "VIEW ONLINE & DOWNLOAD"), Btn.Blue, Icon.Download, true, 17, true, false))
                OpenMap(entry);
            // Online-only maps show only this button and skip every other action.
            return h;
        }
        if (mp)
        {
            if (GuestView)
            {
                // Guests can only suggest the map, and the button is enabled only when CanSuggest
                // allows this entry.
                if (Button(new Rect(sx, by, sw, 46f), Loc.Tr("DEM HOST VORSCHLAGEN", "SUGGEST TO HOST"), Btn.Blue, Icon.Spark, CanSuggest(entry), 17, true, false))
                {
                    var handoff = entry;
                    Later(() => SuggestToHost(handoff.Title, handoff.Author));
                }
            }
            else if (Button(new Rect(sx, by, sw, 46f), Loc.Tr("FÜR DIE LOBBY WÄHLEN", "CHOOSE FOR LOBBY"), Btn.Blue, Icon.Map,
                TerminalGuard.OnlineRoom && !TerminalGuard.GuestLocked, 17, true, false))
            {
                var handoff = entry;
                Later(() => ChooseForLobby(handoff));
            }
            by += 52f;
        }
        else if (Departure && CanDepart)
        {
            if (Button(new Rect(sx, by, sw, 46f),
                InAirport ? Loc.Tr("ABFLUG – KARTE SPIELEN", "DEPART – PLAY MAP") : Loc.Tr("SOLO SPIELEN", "PLAY SOLO"), Btn.Blue, Icon.Play, true, 17, true, false))
            {
                var id = entry.Id;
                Later(() => Fly(id, "play"));
            }
            by += 52f;
        }

        // View and Edit side by side appear only in workshop mode, with departure allowed, for
        // maps that are not downloaded and outside multiplayer; every other case gets a single
        // full-width View button.
        if (Workshop && CanDepart && !entry.Downloaded && !mp)
        {
            if (Button(new Rect(sx, by, sw * 0.5f - 4f, 40f), Loc.Tr("Ansehen", "View"), Btn.Secondary, Icon.Eye, true, 14, false, false))
                OpenMap(entry);
            if (Button(new Rect(sx + sw * 0.5f + 4f, by, sw * 0.5f - 4f, 40f), Loc.Tr("Bearbeiten", "Edit"), Btn.Secondary, Icon.Pencil, true, 14, false, false))
            {
                var id = entry.Id;
                Later(() => Fly(id, "edit"));
            }
        }
        else if (Button(new Rect(sx, by, sw, 40f), Loc.Tr("Ansehen", "View"), Btn.Secondary, Icon.Eye, true, 14, false, false))
            OpenMap(entry);

        return h;
    }
}

internal sealed partial class WorkshopPanel
{
    float DrawMapBrowse(float x, float y, float w)
    {
        var f = _mapFilter;
        var all = MapsAll;
        var cache = _mapBrowseView;
        // The cache is rebuilt only when the view key changes, so filtering and sorting do not run
        // on every repaint.
        if (cache.Stale(ViewKey(f, 202)))
            RefreshMapBrowse(cache, f, all); // every searchable file is parsed once here, not on every repaint
        var hits = cache.Hits;
        // Extra holds the SideModel that RefreshMapBrowse stored with the hits.
        var model = (SideModel)cache.Extra;

        float sideX = x, sideY = y;
        long mem = DebugFrames.BeginMem();
        BoxBg("mapside", sideX, sideY, 250f, null, 12f);
        float sy = sideY + Gap;
        float ix = sideX + Gap, iw = 214f;

        sy += SideHeading(ix, sy, iw, Loc.Tr("Sortieren", "Sort by"));
        sy += SortRows(ix, sy, iw, f) + 14f;

        sy += SideHeading(ix, sy, iw, Loc.Tr("Kategorie", "Category"));
        for (int i = 0; i < model.Cats.Count; i++)
        {
            string cat = model.Cats[i];
            // FilterHit returns 1 for an include click and 2 for an exclude click; categories
            // accept both, and the counts shown come from all entries, not just the hits.
            int hit = FilterHit(ix, sy, iw, model.CatLabels[i], cache.Count(cat), f.Cat.Contains(cat), f.CatOut.Contains(cat), true, model.CatColors[i]);
            if (hit == 1) ToggleIncl(f, cat); else if (hit == 2) ToggleExcl(f, cat);
            sy += 28f;
        }
        // The empty string is the key for uncategorized maps in both Cat and CatOut, and the row
        // appears only when such maps exist.
        int uncategorized = cache.N[0];
        if (uncategorized > 0)
        {
            int hit = FilterHit(ix, sy, iw, Loc.Tr("ohne Kategorie", "uncategorized"), uncategorized,
                f.Cat.Contains(""), f.CatOut.Contains(""), true, null);
            if (hit == 1) ToggleIncl(f, ""); else if (hit == 2) ToggleExcl(f, "");
            sy += 28f;
        }
        sy += 14f;

        sy += SideHeading(ix, sy, iw, Loc.Tr("Schwierigkeit", "Difficulty"));
        for (int i = 0; i < model.Keys2.Count; i++)
        {
            string diff = model.Keys2[i];
            // Difficulty rows pass false for exclusion, so only an include click (1) is handled.
            int hit = FilterHit(ix, sy, iw, model.Labels2[i], cache.Count2(diff), f.Diff.Contains(diff), false, false, model.Colors2[i]);
            if (hit == 1) ToggleIn(f, f.Diff, diff);
            sy += 28f;
        }
        int nDownloaded = cache.N[1], nOnline = cache.N[2], nOwnOnline = cache.N[3];
        if (nDownloaded > 0 || nOnline > 0 || nOwnOnline > 0)
        {
            sy += 14f;
            sy += SideHeading(ix, sy, iw, Loc.Tr("Herkunft", "Source"));
            int hitO = FilterHit(ix, sy, iw, Loc.Tr("Nur online", "Online only"), nOnline + nOwnOnline,
                f.Origins.Contains("online"), false, false, Ws.Blue);
            if (hitO == 1) ToggleIn(f, f.Origins, "online");
            sy += 28f;
            // Local maps are the total minus downloaded and online-only: 20 total, 5 downloaded
            // and 3 online-only give 12.
            int hitL = FilterHit(ix, sy, iw, Loc.Tr("Lokal", "Local"), cache.N[4] - nDownloaded - nOnline,
                f.Origins.Contains(MapLocal), false, false, Ws.Accent);
            if (hitL == 1) ToggleIn(f, f.Origins, MapLocal);
            sy += 28f;
            int hitD = FilterHit(ix, sy, iw, Loc.Tr("Heruntergeladen", "Downloaded"), nDownloaded,
                f.Origins.Contains("download"), false, false, Ws.Green);
            if (hitD == 1) ToggleIn(f, f.Origins, "download");
            sy += 28f;
        }

        if (model.Tags.Count > 0)
        {
            sy += 14f;
            sy += SideHeading(ix, sy, iw, Loc.Tr("Schlagwörter", "Tags"));
            // ChipFlow returns the height it used and sets tagHit to the clicked chip's index, or
            // a negative value when nothing was clicked.
            sy += ChipFlow(new Rect(ix, sy, iw, 400f), model.TagLabels, ChipOn(f.Tags, model.Tags),
                out int tagHit, 24f, null, Icon.None) + 6f;
            if (tagHit >= 0) ToggleIn(f, f.Tags, model.Tags[tagHit]);
        }

        // The reset button is shown only while a filter or a search is active.
        if (f.Any || _search.Length > 0)
        {
            sy += 10f;
            if (Button(new Rect(ix, sy, iw, 32f), Loc.Tr("Filter zurücksetzen", "Reset filters"), Btn.Ghost, Icon.Cross, true, 14, false, false))
                ResetFilter(f);
            sy += 36f;
        }

        sy += 8f;
        string hint = Loc.Tr("Kategorien und Schwierigkeiten stehen in maps/workshop.json und lassen sich dort erweitern.",
            "Categories and difficulties live in maps/workshop.json and can be extended there.");
        Label(new Rect(ix, sy, iw, 60f), hint, STiny);
        sy += Height(STiny, hint, iw) + 16f;
        BoxEnd("mapside", sideY, sy);
        DebugFrames.EndMem("ws.Side", mem);

        mem = DebugFrames.BeginMem();
        float rx = x + 250f + 26f, rw = w - 250f - 26f;
        // One hit uses the singular heading; other counts use the plural text.
        Label(new Rect(rx, y, rw, 34f), hits.Count == 1 ? Loc.Tr("1 KARTE", "1 MAP") : Txt(9103, hits.Count, n => Loc.Tr($"{n} KARTEN", $"{n} MAPS")), St(F.Title, 24, Ws.Text));
        Label(new Rect(rx, y, rw, 34f), SortedByText(f.Sort), St(F.Body, 12, Ws.Muted, TextAnchor.MiddleRight));
        float ty = y + 44f;

        ty += OnlineStatusLine(rx, ty, rw, "map");

        if (model.ChipLabels.Count > 0)
        {
            ty += ChipFlow(new Rect(rx, ty, rw, 200f), model.ChipLabels, AllChipsOn, out int rm, 26f, null, Icon.None) + 14f;
            // rm indexes ChipRemove, which holds the removal action added together with each chip
            // label.
            if (rm >= 0) RemoveChip(f, model.ChipRemove[rm]);
        }

        int shown = PagesOf(hits.Count, PerPage);
        f.page = Mathf.Clamp(f.page, 0, shown - 1);
        if (hits.Count == 0)
            ty += Empty(rx, ty, rw, Icon.Search, Loc.Tr("Nichts gefunden", "Nothing found"),
                Loc.Tr("Keine Karte passt zu Suche und Filtern.", "No map matches the search and filters."),
                Loc.Tr("Filter zurücksetzen", "Reset filters"), () => { _mapFilter.Clear(); _search = ""; }, null, null);
        else
        {
            int cols = Cols(rw, 240f);
            DebugFrames.EndMem("ws.Results", mem);
            mem = DebugFrames.BeginMem();
            ty += GridPage(rx, ty, rw, hits, f.page, MapCardFn, cols) + Gap + 2f;
            ty += Pager(rx, ty, rw, f, shown);
            DebugFrames.EndMem("ws.Grid", mem);
        }

        // Returns the bottom of whichever column, sidebar or results, reaches lower.
        return Mathf.Max(sy, ty);
    }

    void RefreshMapBrowse(ViewCache<WorkshopLibrary.Entry> v, FilterState f, List<WorkshopLibrary.Entry> all)
    {
        // The hits are the entries accepted by MapMatches, ordered by the chosen sort and copied
        // into a list.
        v.Hits = SortMaps(all.Where(MapMatches), f.Sort).ToList();

        // 0 uncategorized, 1 downloaded, 2 online-only, 3 own online, 4 total
        foreach (var entry in all)
        {
            // Counts and N are accumulated over every entry, not just the hits, so the sidebar
            // numbers do not shrink as filters are applied.
            ViewCache<WorkshopLibrary.Entry>.Add(v.Counts, entry.Category);
            ViewCache<WorkshopLibrary.Entry>.Add(v.Counts2, entry.Difficulty);
            if (entry.Category.Length == 0) v.N[0]++;
            if (entry.Downloaded) v.N[1]++;
            if (entry.OnlineOnly) v.N[2]++;
            if (MapOwnOnline(entry)) v.N[3]++;
        }
        v.N[4] = all.Count;

        var model = new SideModel();
        // Sidebar rows come from the library's full category and difficulty lists, so a category
        // without maps still gets a row, with its count.
        foreach (var c in WorkshopLibrary.AllCategories)
        {
            model.Cats.Add(c);
            model.CatLabels.Add(WorkshopLibrary.DisplayCategory(c));
            model.CatColors.Add(CategoryColor(c));
        }
        foreach (var d in WorkshopLibrary.AllDifficulties)
        {
            model.Keys2.Add(d);
            model.Labels2.Add(WorkshopLibrary.DisplayDifficulty(d));
            model.Colors2.Add(Ws.Difficulty(d));
        }
        model.SetTags(WorkshopLibrary.AllTags);

        // Each active filter becomes a chip whose callback removes that one value from its set.
        foreach (var cat in f.Cat)
        {
            var c = cat;
            // An empty category key is labelled as "none".
            model.AddChip(Loc.Tr("Kategorie: ", "Category: ") + (c.Length > 0 ? WorkshopLibrary.DisplayCategory(c) : Loc.Tr("ohne", "none")), () => f.Cat.Remove(c));
        }
        foreach (var cat in f.CatOut)
        {
            var c = cat;
            model.AddChip(Loc.Tr("ohne ", "not ") + (c.Length > 0 ? WorkshopLibrary.DisplayCategory(c) : Loc.Tr("Kategorie", "category")), () => f.CatOut.Remove(c));
        }
        foreach (var origin in f.Origins)
        {
            var o = origin;
            // Any origin other than "download" or "online" is labelled Local.
            model.AddChip(o == "download" ? Loc.Tr("Heruntergeladen", "Downloaded") : o == "online" ? Loc.Tr("Nur online", "Online only") : Loc.Tr("Lokal", "Local"), () => f.Origins.Remove(o));
        }
        foreach (var d in f.Diff)
        {
            var x = d;
            model.AddChip(WorkshopLibrary.DisplayDifficulty(x), () => f.Diff.Remove(x));
        }
        foreach (var t in f.Tags)
        {
            var x = t;
            model.AddChip("#" + x, () => f.Tags.Remove(x));
        }
        string q = _search.Trim();
        // The search text becomes a quoted chip when it is non-blank after trimming, and removing
        // the chip clears the search.
        if (q.Length > 0)
            model.AddChip(Loc.Tr("„" + q + "“", "“" + q + "”"), () => _search = "");
        v.Extra = model;
    }
}
