/*
 * Draws the Workshop asset browse as one immediate-mode pass: a left sidebar of filter rows and a
 * right column with a header, active-filter chips, and either a paged card grid or an empty state.
 * DrawAssetBrowse rebuilds its cached view through RefreshAssetBrowse only when the view reports a
 * stale key. RefreshAssetBrowse fills the hit list and counts, and stores a SideModel of labels,
 * colours and chip actions in the view's Extra slot. Sidebar and chip clicks change the shared
 * _assetFilter, and the method returns the lower of the two column bottoms as the height used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Bridge;
using UnityEngine;

namespace LorviNex.Airport
{
    /// <summary>
    /// The Workshop overlay: the asset browse (sidebar filters and a paged result grid),
    /// shared by the full catalogue and the Subscribed view.
    /// </summary>
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>The browse over <see cref="_assetFilter"/> — same frame as the map side.</summary>
        private float DrawAssetBrowse(float x, float y, float w, bool subscribedOnly)
        {
            var f = _assetFilter;
            var all = AssetsAll;
            // The view-kind keeps this view's results and counts apart from the full browse's.
            var view = _assetBrowseView;
            // When Stale reports no change, the hits, counts and sidebar model built on an earlier
            // frame are reused as they are.
            if (view.Stale(ViewKey(f, subscribedOnly ? 103 : 102)))
                RefreshAssetBrowse(view, f, subscribedOnly, all);
            var res = view.Hits;
            // The cast relies on Extra holding the SideModel that RefreshAssetBrowse stores as its
            // last step.
            var side = (SideModel)view.Extra;
            long t0 = DebugFrames.BeginMem();
            // ---------- sidebar ----------
            BoxBg("assetside", x, y, 250f, null, 12f);
            // sy is the running vertical cursor of the sidebar, and each section adds its drawn
            // height to it.
            float sy = y + Gap; float sx = x + Gap; float sw = 214f;
            sy += SideHeading(sx, sy, sw, Loc.Tr("Sortieren", "Sort by"));
            sy += SortRows(sx, sy, sw, f) + 14f;
            sy += SideHeading(sx, sy, sw, Loc.Tr("Kategorie", "Category"));
            for (int i = 0; i < side.Cats.Count; i++)
            {
                var cat = side.Cats[i];
                // FilterHit returns 1 for an include click and 2 for an exclude click, so a
                // category can be toggled in or out. Category rows are the only ones here that
                // pass a real exclusion state.
                var act = FilterHit(sx, sy, sw, side.CatLabels[i], view.Count(cat), f.Cat.Contains(cat), f.CatOut.Contains(cat),
                    true, side.CatColors[i]);
                if (act == 1) ToggleIncl(f, cat);
                else if (act == 2) ToggleExcl(f, cat);
                sy += 28f;
            }
            sy += 14f;
            sy += SideHeading(sx, sy, sw, Loc.Tr("Art", "Kind"));
            // N[1] holds the animated count and N[2] the static count, and f.Anim uses the same
            // coding, with 0 meaning no kind filter.
            if (FilterHit(sx, sy, sw, Loc.Tr("Figuren mit Animationen", "Animated characters"), view.N[1], f.Anim == 1, false,
                dot: CategoryColor("Figuren & Tiere")) == 1) ToggleAnim(f, 1);
            sy += 28f;
            if (FilterHit(sx, sy, sw, Loc.Tr("Feste Modelle", "Static models"), view.N[2], f.Anim == 2) == 1) ToggleAnim(f, 2);
            sy += 28f;
            sy += 14f;
            sy += SideHeading(sx, sy, sw, Loc.Tr("Format", "Format"));
            foreach (var format in AssetFormats)
            {
                // Count2 reads Counts2, which RefreshAssetBrowse fills with both file extensions
                // and origin keys.
                if (FilterHit(sx, sy, sw, format, view.Count2(format), f.Formats.Contains(format), false) == 1)
                    ToggleIn(f, f.Formats, format);
                sy += 28f;
            }
            sy += 14f;
            sy += SideHeading(sx, sy, sw, Loc.Tr("Herkunft", "Origin"));
            for (int i = 0; i < side.Keys2.Count; i++)
            {
                var key = side.Keys2[i];
                if (FilterHit(sx, sy, sw, side.Labels2[i], view.Count2(key), f.Origins.Contains(key), false,
                    dot: side.Colors2[i]) == 1)
                    ToggleIn(f, f.Origins, key);
                sy += 28f;
            }
            if (side.Tags.Count > 0)
            {
                sy += 14f;
                sy += SideHeading(sx, sy, sw, Loc.Tr("Schlagwörter", "Tags"));
                // ChipFlow returns the height it drew and sets tagHit to the clicked chip's index,
                // or a negative value when nothing was clicked.
                sy += ChipFlow(new Rect(sx, sy, sw, 400f), side.TagLabels, ChipOn(f.Tags, side.Tags), out int tagHit, 24f) + 6f;
                if (tagHit >= 0) ToggleIn(f, f.Tags, side.Tags[tagHit]);
            }
            // `_search` isn't a FilterState member (search is a separate query box), so the
            // reset condition is written out rather than asked of the shared filter type.
            if (f.Any || _search.Length > 0)
            {
                sy += 10f;
                if (Button(new Rect(sx, sy, sw, 32f), Loc.Tr("Filter zurücksetzen", "Reset filters"), Btn.Ghost, Icon.Cross, true)) ResetFilter(f);
                sy += 36f;
            }
            sy += 16f;
            BoxEnd("assetside", y, sy);
            DebugFrames.EndMem("ws.Side", t0);

            // ---------- results ----------
            t0 = DebugFrames.BeginMem();
            // The results column starts after the 250-wide sidebar and a 26 gutter. For example, w
            // = 1200 gives rw = 924.
            float rx = x + 250f + 26f; float rw = w - 250f - 26f;
            // Only the full browse has a separate wording for exactly one hit. Both views
            // otherwise format the count through Txt.
            string head = subscribedOnly
                ? Txt(9101, res.Count, n => Loc.Tr(n + " ABONNIERT", n + " SUBSCRIBED"))
                : res.Count == 1 ? Loc.Tr("1 ASSET", "1 ASSET") : Txt(9102, res.Count, n => Loc.Tr(n + " ASSETS", n + " ASSETS"));
            Label(new Rect(rx, y, rw, 34f), head, St(F.Title, 24, Ws.Text, TextAnchor.MiddleLeft));
            Label(new Rect(rx, y, rw, 34f), SortedByText(f.Sort), St(F.Body, 12, Ws.Muted, TextAnchor.MiddleRight));
            float ry = y + 44f;
            if (subscribedOnly)
            {
                Label(new Rect(rx, ry, rw, 20f), Loc.Tr("Abonnierte Assets stehen im Editor unter Bausteine › Modelle bereit (Name model:<id>).",
                    "Subscribed assets are ready in the editor under Blocks › Models (name model:<id>)."), St(F.Hand, 16, Ws.Muted, TextAnchor.MiddleLeft));
                ry += 30f;
            }
            if (side.ChipLabels.Count > 0)
            {
                // Every chip is drawn as active. A click passes an index into ChipRemove, whose
                // action at that position removes the matching filter value.
                ry += ChipFlow(new Rect(rx, ry, rw, 200f), side.ChipLabels, AllChipsOn, out int remove, 26f) + 14f;
                if (remove >= 0) RemoveChip(f, side.ChipRemove[remove]);
            }
            int pages = PagesOf(res.Count, PerPage);
            // Clamping keeps the stored page inside the new page range when a filter change
            // shrinks the hit count.
            f.page = Mathf.Clamp(f.page, 0, pages - 1);
            if (res.Count == 0)
            {
                // The "nothing subscribed" message shows only when no filter or search could
                // explain the empty subscribed list. Any other empty result gets the no-match
                // state with a reset action.
                if (subscribedOnly && !f.Any && _search.Length == 0)
                    ry += Empty(rx, ry, rw, Icon.Heart, Loc.Tr("Noch nichts abonniert", "Nothing subscribed yet"),
                        Loc.Tr("Auf der Seite eines Assets „Abonnieren“ – dann steht es im Editor bereit.", "Press “Subscribe” on an asset’s page – then it’s ready in the editor."),
                        Loc.Tr("Alle Assets", "All assets"), () => _page = Page.Browse);
                else
                    ry += Empty(rx, ry, rw, Icon.Search, Loc.Tr("Nichts gefunden", "Nothing found"),
                        Loc.Tr("Kein Asset passt zu Suche und Filtern.", "No asset matches the search and filters."),
                        Loc.Tr("Filter zurücksetzen", "Reset filters"), () => { _assetFilter.Clear(); _search = ""; });
            }
            else
            {
                DebugFrames.EndMem("ws.Results", t0);
                t0 = DebugFrames.BeginMem();
                // Cols derives the column count from the column width and a 240 card width, and
                // GridPage draws only the slice for f.page.
                ry += GridPage(rx, ry, rw, res, f.page, AssetCardFn, Cols(rw, 240f)) + 20f;
                ry += Pager(rx, ry, rw, f, pages);
                DebugFrames.EndMem("ws.Grid", t0);
            }
            // The sidebar and results are laid out side by side, so the taller of the two decides
            // the height.
            return Mathf.Max(sy, ry);
        }

        /// <summary>
        /// Writes the asset browse view: the filtered hits (the full dataset, or only the
        /// subscribed subset) through the shared filter and sort modes, the category/member
        /// counts, and the member filter the chips select.
        /// </summary>
        private void RefreshAssetBrowse(ViewCache<WorkshopAssets.Item> v, FilterState f, bool subscribedOnly,
            List<WorkshopAssets.Item> all)
        {
            // In the Subscribed view the hits come from WorkshopAssets.Items filtered to
            // subscribed items, while counts below still come from all.
            var pool = subscribedOnly ? WorkshopAssets.Items.Where(a => a.Subscribed) : all;
            // The hits are materialized into a list so the same filtered, sorted order is reused
            // on every frame until the next refresh.
            v.Hits = SortAssets(pool.Where(AssetMatches), f.Sort).ToList();
            // The counts cover the whole dataset, not only the hits.
            foreach (var it in all)
            {
                // Each item adds one to its category, one to its extension and one to its origin
                // key. Extension and origin counts share Counts2.
                ViewCache<WorkshopAssets.Item>.Add(v.Counts, it.Category);
                ViewCache<WorkshopAssets.Item>.Add(v.Counts2, it.Ext);
                ViewCache<WorkshopAssets.Item>.Add(v.Counts2, OriginKey(it));
                // Every item lands in exactly one of N[1] (animated) or N[2] (static). N[0] is not
                // touched here.
                v.N[it.Animated ? 1 : 2]++;
            }
            // The sidebar labels and swatches cached once — each find-by-key otherwise re-ran
            // tens of times every frame.
            var side = new SideModel();
            foreach (var cat in AssetCategories)
            {
                side.Cats.Add(cat);
                side.CatLabels.Add(DisplayAssetCategory(cat));
                side.CatColors.Add(CategoryColor(cat));
            }
            foreach (var key in AssetOriginKeys)
            {
                side.Keys2.Add(key);
                side.Labels2.Add(OriginFilterLabel(key));
                // The "none" origin key is looked up with an empty origin to get its colour.
                side.Colors2.Add(OriginColor(key == "none" ? "" : key));
            }
            side.SetTags(WorkshopAssets.AllTags);
            // The member-filter chips are cached with their removal actions too.
            foreach (var c in f.Cat) { var cc = c; side.AddChip(DisplayAssetCategory(cc), () => f.Cat.Remove(cc)); }
            foreach (var c in f.CatOut) { var cc = c; side.AddChip(Loc.Tr("ohne ", "not ") + DisplayAssetCategory(cc), () => f.CatOut.Remove(cc)); }
            if (f.Anim != 0) side.AddChip(f.Anim == 1 ? Loc.Tr("Figuren mit Animationen", "Animated characters") : Loc.Tr("Feste Modelle", "Static models"), () => f.Anim = 0);
            foreach (var s in f.Formats) { var ss = s; side.AddChip(ss, () => f.Formats.Remove(ss)); }
            foreach (var s in f.Origins) { var ss = s; side.AddChip(OriginFilterLabel(ss), () => f.Origins.Remove(ss)); }
            foreach (var q in f.Tags) { var qq = q; side.AddChip("#" + qq, () => f.Tags.Remove(qq)); }
            // The chip uses the trimmed search text, so a search of only spaces gets no chip,
            // although it still counts as an active search for the reset button.
            var srch = _search.Trim();
            if (srch.Length > 0) side.AddChip(Loc.Tr("„" + srch + "“", "“" + srch + "”"), () => _search = "");

            // Extra is assigned only after the model is complete, so DrawAssetBrowse never reads a
            // partly filled sidebar.
            v.Extra = side;
        }
    }
}
