/*
 * Draws the lobby's map picker in one immediate-mode pass: a filter column on the left and a paged
 * grid of map cards on the right, returning the total height it used. Each map is judged once by
 * LbbUse. Maps judged unusable are dropped, and the rest are sorted by the chosen order and reused
 * for the counts, the empty state and the cards. Clicks change fields such as _lbbSort,
 * _lbbPlayers and _lbbPage through callbacks or Later. The side box opened with BoxBg is closed
 * with BoxEnd once the column's final height is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Online;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Airport;

internal sealed partial class WorkshopPanel : MonoBehaviour
{
    /// <summary>Lobby-Karten: eine gemeinsame, verankerte Suche statt eine je Zielzeile.</summary>
    private float DrawLobbyMapBrowser(float x, float y, float w, bool create)
    {
        RefreshLobbyMap();
        if (OnlineConfig.IsEnabled)
        {
            OnlineCatalog.Touch("map");
        }

        var pub = LobbyIsPublic(create);
        // Only active peers count, and the value is 0 outside a room; it feeds both the summary
        // line and the player chips.
        var now = _lobbyInRoom ? _lobbyPeers.Count(p => !p.Inactive) : 0;
        var top = y;

        // Every map gets its usability verdict once per frame here; the filters, counts and cards
        // below all reuse these tuples instead of calling LbbUse again.
        var mapsForUi = MapsAll
            .Select(m =>
            {
                var (use, color, tag, act) = LbbUse(m, pub);
                return (m, u: (use, color, tag, act));
            })
            .ToList();

        // Maps judged LbMapUse.No are removed here, so they never reach the mode and category
        // counts or the grid.
        var maps = mapsForUi
            .Where(t => t.u.use != LbMapUse.No)
            .ToList();

        // Sortierung wie der Browser: Beliebt = Downloads + Stimmen * 5, danach Wertung.
        var sorted = _lbbSort == 1
            ? maps.OrderByDescending(t => t.m.Remote != null ? t.m.Remote.Updated : t.m.Modified)
            : _lbbSort == 2
                ? maps.OrderBy(t => t.m.Title, StringComparer.CurrentCultureIgnoreCase)
                : maps.OrderByDescending(t => t.m.Remote != null ? t.m.Remote.Downloads + t.m.Remote.VoteCount * 5 : 0)
                    .ThenByDescending(t => t.m.Average)
                    .ThenBy(t => t.m.Title, StringComparer.CurrentCultureIgnoreCase);
        // LINQ OrderBy is stable, so this pass keeps the order chosen above. For example, in
        // Popular a map with 100 downloads and 4 votes scores 100 + 4 * 5 = 120 and ranks above
        // one with 110 downloads and no votes. Maps without Remote score 0.
        var ordered = sorted
            .OrderBy(t => t.u.use == LbMapUse.No ? 1 : 0)
            .ToList();

        // Show mode only takes effect when the browser is not opened for creating a lobby.
        var inReal = _lbbShowMode && !create;
        Label(new Rect(x, y, w - 200, 40f),
            inReal ? Loc.Tr("KARTEN FÜR DIE SHOW", "MAPS FOR THE SHOW") : Loc.Tr("KARTE FÜR DIE LOBBY WÄHLEN", "CHOOSE A MAP FOR THE LOBBY"),
            St(F.Title, 26, Ws.Text));
        if (Button(new Rect(x + w - 180f, y + 4f, 180f, 34f), Loc.Tr("Zurück zur Lobby", "Back to the lobby"),
                Btn.Secondary, Icon.ChevL, size: 13))
        {
            // Closing is queued through Later rather than done while the rest of this frame is
            // still being drawn.
            Later(() =>
            {
                ClosePicker();
            });
        }
        y += 46f;

        // With 3 show entries, 14 maps and 2 peers in a public lobby, the line reads "In the show:
        // 3/12 · 14 maps · 2 in the room now · public lobby: public maps only".
        var top2 =
            (inReal ? Loc.Tr($"In der Show: {LobbyPlaylist.List.Count}/12 · ", $"In the show: {LobbyPlaylist.List.Count}/12 · ") : "") +
            (ordered.Count == 1 ? Loc.Tr("1 Karte", "1 map") : (ordered.Count == 0 ? Loc.Tr("0 Karten", "0 maps") : Loc.Tr($"{ordered.Count} Karten", $"{ordered.Count} maps"))) +
            (now > 0 ? Loc.Tr($" · jetzt {now} im Raum", $" · {now} in the room now") : "") +
            (pub ? Loc.Tr(" · öffentliche Lobby: nur öffentliche Karten", " · public lobby: public maps only") : "");
        Label(new Rect(x, y, w, 20), top2, St(F.Body, 13, Ws.Muted));
        y += 30;
        // The error banner appears only while the German text is non-empty, and it shows the
        // German/English pair through Loc.Tr.
        if (_lbPickDe.Length > 0)
        {
            y += LobbyBanner(x, y, w, Icon.Cross, Ws.Red, Loc.Tr(_lbPickDe, _lbPickEn)) + 12;
        }

        // Linke Filtersaeule (gefuehrte Zeilen, scrollt mit der Seite) + Kacherinhalt rechts.
        const float sideW = 250;
        // The height is passed as null because the column's length is only known at the end, where
        // BoxEnd receives the final cy.
        BoxBg("lbbside", x, y, sideW, null, 12f);
        var colX = x + Gap;
        const float inner = sideW - Gap * 2;
        var cy = y + Gap;

        // Suche
        _lbbSearch = Field(new Rect(colX, cy, inner, 34f), _lbbSearch,
            "pmf_lobby_mapsearch", Loc.Tr("Karte suchen …", "Search maps …"), Icon.Search, 13) ?? "";
        cy += 34f + 12f;

        // Sortierung
        var sortNames = new[] { Loc.Tr("Beliebt", "Popular"), Loc.Tr("Neu", "New"), Loc.Tr("Name", "Name") };
        cy += SideHeading(colX, cy, inner, Loc.Tr("Sortieren", "Sort by"));
        for (var si = 0; si < sortNames.Length; si++)
        {
            // A for loop shares one loop variable across iterations, so each click lambda needs
            // its own copy; without it every row would assign the value sortNames.Length.
            var si2 = si;
            cy += FilterRow(colX, cy, inner, sortNames[si2], -1, _lbbSort == si2, false,
                () => _lbbSort = si2);
        }
        cy += 14f;

        // Spielmodus
        var modeCounts = ordered
            .GroupBy(t => t.m.Mode ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g => (m: g.Key, c: g.Count()))
            .OrderByDescending(m => m.c)
            .ThenBy(m => LbbModeName(m.m))
            .ToList();
        // Selected modes that no remaining map has are appended with a count of 0, so a selected
        // mode still gets a row here.
        foreach (var f in _lbbModes.Where(m => modeCounts.All(q => !q.m.Equals(m, StringComparison.OrdinalIgnoreCase)))
                     .ToList())
        {
            modeCounts.Add((f, 0));
        }

        if (modeCounts.Count > 0)
        {
            cy += SideHeading(colX, cy, inner, Loc.Tr("Spielmodus", "Game mode"));
            foreach (var (modeKey, mc) in modeCounts)
            {
                var mk = modeKey;
                cy += FilterRow(colX, cy, inner, LbbModeName(mk), mc, _lbbModes.Contains(mk), false,
                    () => ToggleSetItem(_lbbModes, mk, Enum.GetNames(typeof(GameModeSlug))));
            }

            cy += 14f;
        }

        // Aufstellung (Co-op / Teams / FFA)
        cy += SideHeading(colX, cy, inner, Loc.Tr("Aufstellung", "Line-up"));
        foreach (var lineup in new[] { "coop", "teams", "ffa" })
        {
            var l = lineup;
            // Line-up counts come from mapsForUi, which still includes maps judged unusable,
            // whereas the mode and category counts use the filtered list.
            var cnt = mapsForUi.Count(t => string.Equals(t.m.Lineup ?? "", l, StringComparison.OrdinalIgnoreCase));
            cy += FilterRow(colX, cy, inner, LbbLineupName(l), cnt, _lbbLineups.Contains(l), false,
                () => ToggleSetItem(_lbbLineups, l, Enum.GetNames(typeof(Lineup))));
        }

        cy += 14f;

        // Spieler
        cy += SideHeading(colX, cy, inner, Loc.Tr("Spieler", "Players"));
        // Steps start with 0 for "Any", then the current room size, then 2, 4, 8 and 16 without
        // duplicates. With 4 peers this gives [0, 4, 2, 8, 16], and the 4 chip is labelled "4 in
        // the room". With 1 peer the chip reads "just you".
        var playerSteps = new List<int> { 0 };
        if (now > 0)
        {
            playerSteps.Add(now);
        }

        foreach (var s in new[] { 2, 4, 8, 16 })
        {
            if (!playerSteps.Contains(s))
            {
                playerSteps.Add(s);
            }
        }

        var playerButtons = playerSteps
            .Select(v => v == 0
                ? Loc.Tr("Beliebig", "Any")
                : v == now
                    ? (now == 1 ? Loc.Tr("nur du", "just you") : Loc.Tr($"{now} im Raum", $"{now} in the room"))
                    : $"{v}")
            .ToList();
        // The returned height plus 6 advances the column, and hitPlayers is checked for >= 0 below
        // to detect a click.
        cy += ChipFlow(new Rect(colX, cy, inner, 200f), playerButtons,
            i => _lbbPlayers == playerSteps[i], out var hitPlayers) + 6;
        if (hitPlayers >= 0)
        {
            var pv = playerSteps[hitPlayers];
            // Clicking the selected chip sets the filter back to 0 (Any). Any change resets the
            // grid to page 0, because the old page may not exist under the new filter.
            Later(() =>
            {
                _lbbPlayers = _lbbPlayers == pv ? 0 : pv;
                _lbbPage = 0;
            });
        }

        cy += 8f;

        // Herkunft
        cy += SideHeading(colX, cy, inner, Loc.Tr("Herkunft", "Source"));
        foreach (var (key, title, color) in new[]
                 {
                     (OriginMine, Loc.Tr("Meine Karten", "My maps"), Ws.Accent),
                     ("download", Loc.Tr("Heruntergeladen", "Downloaded"), Ws.Green),
                     ("online", Loc.Tr("Nur online", "Online only"), Ws.Blue)
                 })
        {
            var k = key;
            // Each map is counted under the single origin key that LbbOrigin returns for it, again
            // across all maps in mapsForUi.
            var count = mapsForUi.Count(t => LbbOrigin(t.m) == k);
            cy += FilterRow(colX, cy, inner, title, count, _lbbOrigins.Contains(k), false,
                () => ToggleSetItem(_lbbOrigins, k, OriginMine, "download", "online"),
                dot: color);
        }

        cy += 14f;

        // Kategorie
        var catCounts = ordered
            .GroupBy(t => t.m.Category, StringComparer.OrdinalIgnoreCase)
            .Select(g => (c: g.Key, n: g.Count()))
            .OrderByDescending(g => g.n)
            .ToList();

        // The category heading and rows are skipped entirely when no remaining map is left to
        // group.
        if (catCounts.Count > 0)
        {
            cy += SideHeading(colX, cy, inner, Loc.Tr("Kategorie", "Category"));
            foreach (var (catName, n) in catCounts)
            {
                var cn = catName;
                cy += FilterRow(colX, cy, inner, WorkshopLibrary.DisplayCategory(cn), n,
                    _lbbCats.Contains(cn), false,
                    () => ToggleSetItem(_lbbCats, cn, catCounts.Select(c => c.c).ToArray()),
                    dot: CategoryColor(cn));
            }

            cy += 14f;
        }

        // Nur spielbare Karten
        cy += FilterRow(colX, cy, inner, Loc.Tr("Nur spielbare zeigen", "Show playable only"), -1,
            _lbbPlayableOnly, false, () => _lbbPlayableOnly = !_lbbPlayableOnly);
        var hp = Loc.Tr("Aus: auch nicht veröffentlichte oder private " +
                                   "(in öffentlicher Lobby) – mit Weg zum Veröffentlichen.",
            "Off: also unpublished or private ones (in a public lobby) " +
            "– with a way to publish.");
        // The hint's height is measured first so that the label fits it and the column advances by
        // the wrapped text's real height.
        var hpH = Height(STiny, hp, inner);
        Label(new Rect(colX, cy + 2f, inner, hpH), hp, STiny);
        cy += hpH + 6 + 4;

        // The reset button takes space only while LbbFiltered is true.
        if (LbbFiltered)
        {
            if (Button(new Rect(colX, cy, inner, 32f), Loc.Tr("Filter zurücksetzen", "Reset filters"),
                    Btn.Ghost, Icon.Cross, size: 14))
            {
                Later(LbbReset);
            }

            cy += 32f + 6;
        }

        cy += 6;

        // This closes the box opened by BoxBg with the same key, from the column's top y down to
        // its final cy.
        BoxEnd("lbbside", y, cy);

        // Kartenraster + Status
        var gridX = x + sideW + 26f;
        var gridW = w - sideW - 26f;
        var gridY = y;
        gridY += OnlineStatusLine(gridX, gridY, gridW, "map");

        const int perPage = 18;
        // This is a ceiling division with a minimum of one: 37 maps give (37 + 17) / 18 = 3 pages,
        // and 0 maps still give 1 page.
        var pages = Mathf.Max(1, (ordered.Count + perPage - 1) / perPage);
        // Clamping keeps a stored page valid after filters shrink the list; for example, page 2
        // becomes page 0 once only 10 maps remain.
        _lbbPage = Mathf.Clamp(_lbbPage, 0, pages - 1);
        if (ordered.Count == 0)
        {
            // The empty message tells "no maps at all" apart from "nothing matches", and it offers
            // the reset action only while filters are active.
            gridY += Empty(gridX, gridY, gridW, Icon.Search,
                Loc.Tr("Keine Karte passt", "No map matches"),
                mapsForUi.Count == 0
                    ? Loc.Tr("Noch keine Karten – erstelle eine im Workshop oder lade eine aus dem Online-Workshop.", "No maps yet – create one in the workshop or download one from the online workshop.")
                    : Loc.Tr("Keine Karte passt zu Suche und Filtern.", "No map matches the search and filters."),
                LbbFiltered ? Loc.Tr("Filter zurücksetzen", "Reset filters") : null, LbbReset);
        }
        else
        {
            var cols = Cols(gridW, 250);
            // The card width splits the grid width across the columns after subtracting one Gap
            // between each pair of neighbouring columns.
            var cardW = (gridW - Gap * (cols - 1)) / cols;
            var pageMaps = ordered.Skip(_lbbPage * perPage).Take(perPage).ToList();
            // The show root is looked up only when not creating a lobby and when the playlist has
            // entries; otherwise cards receive null.
            var root = create || LobbyPlaylist.List.Count == 0 ? null : LobbyRoot();
            for (var i = 0; i < pageMaps.Count; i++)
            {
                var r = i / cols;
                var c = i % cols;
                // Positions are rounded to whole pixels so card edges stay sharp. Rows are
                // LbbCardH plus Gap apart.
                var cell = new Rect(Mathf.Round(gridX + c * (cardW + Gap)), Mathf.Round(gridY + r * (LbbCardH + Gap)),
                    Mathf.Round(cardW), LbbCardH);
                LbbCard(cell, pageMaps[i].m, pageMaps[i].u, inReal, create, root);
            }

            // The grid advances by the number of card rows rounded up, so 7 cards in 3 columns
            // take (7 + 2) / 3 = 3 rows.
            gridY += ((pageMaps.Count + cols - 1) / cols) * (LbbCardH + Gap) + 6;
            if (pages > 1)
            {
                gridY += Pager(gridX, gridY, gridW, _lbbPage, pages, p => _lbbPage = p);
            }
        }

        // The reported height is taken from whichever is taller, the filter column or the grid,
        // measured from the heading's top.
        return Mathf.Max(cy, gridY) - top;
    }
}
