/*
 * Covers the 3D-asset side of the workshop panel: ordering and filtering asset items, jumping to a
 * filtered browse page, and drawing the asset home page with a featured hero, two strips and
 * category tiles. DrawAssetHome rebuilds its lists only when its view cache reports stale, then
 * hands the featured list to AssetHero. AssetHero previews the local model through the shared
 * Viewer or falls back to a thumbnail, and offers subscribe and details actions. Navigation and
 * subscription changes are passed to Later instead of being applied inline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Format;
using LorviNex.Online;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>
        /// Which featured item the hero shows; it survives across frames and is clamped on each
        /// draw because the featured list can shrink after a cache rebuild.
        /// </summary>
        private int _assetHeroIndex;

        /// <summary>
        /// Returns a lazy ordered sequence. Popular and any other unlisted value fall to the
        /// default branch. MostVotes breaks ties by Score, so two items with 10 votes each are
        /// ordered by their rating score.
        /// </summary>
        private IEnumerable<WorkshopAssets.Item> SortAssets(IEnumerable<WorkshopAssets.Item> src, Sort sort)
        {
            switch (sort)
            {
                case Sort.MostVotes:
                    return src.OrderByDescending(a => a.VoteCount)
                        .ThenByDescending(a => Score(a.Average, a.VoteCount));
                case Sort.Newest:
                    return src.OrderByDescending(a => a.Created);
                case Sort.Updated:
                    return src.OrderByDescending(a => a.Modified);
                case Sort.Name:
                    // Case-insensitive ordinal order, so "anvil" comes before "Bridge".
                    return src.OrderBy(a => a.Title, StringComparer.OrdinalIgnoreCase);
                default:
                    // Rating score first, then how many maps use the asset, then the most recent
                    // modification.
                    return src.OrderByDescending(a => Score(a.Average, a.VoteCount))
                        .ThenByDescending(a => a.UsedIn.Count)
                        .ThenByDescending(a => a.Modified);
            }
        }

        /// <summary>
        /// Every active criterion must pass, and an empty collection means no restriction. Excluded
        /// categories are checked first, so a category that is both included and excluded is
        /// rejected.
        /// </summary>
        private bool AssetMatches(WorkshopAssets.Item a)
        {
            FilterState c = _assetFilter;
            if (c.CatOut.Count > 0 && c.CatOut.Contains(a.Category))
            {
                return false;
            }

            if (c.Cat.Count > 0 && !c.Cat.Contains(a.Category))
            {
                return false;
            }

            if (c.Formats.Count > 0 && !c.Formats.Contains(a.Ext))
            {
                return false;
            }

            // Tri-state: 1 keeps only animated assets, 2 only static ones, and any other value
            // keeps both.
            if ((c.Anim == 1 && !a.Animated) || (c.Anim == 2 && a.Animated))
            {
                return false;
            }

            if (c.Origins.Count > 0 && !c.Origins.Contains(OriginKey(a)))
            {
                return false;
            }

            // Tags are ANDed and compared case-insensitively: the filter {car, red} rejects an
            // asset tagged only "Car".
            if (c.Tags.Count > 0 && !c.Tags.All(t => a.Tags.Contains(t, StringComparer.OrdinalIgnoreCase)))
            {
                return false;
            }

            // A blank or whitespace-only search disables text filtering. Otherwise a hit in any
            // listed field keeps the asset. Both the raw and the displayed category are searched,
            // so a term in the shown language also matches.
            string q = _search.Trim();
            if (q.Length > 0
                && !Has(a.Title, q) && !Has(a.Author, q) && !Has(a.Creator, q)
                && !Has(a.Origin?.Tool, q) && !Has(a.Origin?.Source, q)
                && !Has(a.Description, q) && !Has(a.Category, q)
                && !Has(DisplayAssetCategory(a.Category), q) && !Has(a.Id, q)
                && !a.Tags.Any(t => Has(t, q)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Items without a valid origin are grouped under "none", which OriginFilterLabel turns
        /// into its own localized label.
        /// </summary>
        private static string OriginKey(WorkshopAssets.Item a)
        {
            return a.OriginOk ? a.OriginKind : "none";
        }

        private static string OriginFilterLabel(string key)
        {
            return key == "none"
                ? Loc.Tr("Ohne Herkunft", "No origin")
                : AssetOrigin.KindText(key);
        }

        /// <summary>
        /// Clears the filter, lets the caller set one criterion such as a sort or a category (setup
        /// may be null), then pushes history before switching to the browse page and clearing the
        /// selected map, asset and scroll.
        /// </summary>
        private void BrowseAssets(Action<FilterState> setup)
        {
            Later(() =>
            {
                _assetFilter.Clear();
                setup?.Invoke(_assetFilter);
                PushHistory();
                _section = Section.Assets;
                _page = Page.Browse;
                _map = null;
                _asset = null;
                _scroll = Vector2.zero;
            });
        }

        private float DrawAssetHome(float x, float y, float w)
        {
            y += OnlineStatusLine(x, y, w, "asset");
            List<WorkshopAssets.Item> all = AssetsAll;
            // The empty state offers upload and open-folder actions and returns early, so the
            // cache is never built.
            if (all.Count == 0)
            {
                y += Empty(x, y, w, Icon.Cube,
                    Loc.Tr("Noch keine 3D-Assets", "No 3D assets yet"),
                    Loc.Tr("Lade Modelle (.glb, .gltf, .obj, .fbx) hoch – mit Vorschau, Kategorie, Schlagwörtern und Herkunft. Abonnierte Assets baust du im Editor direkt in deine Karten ein.",
                        "Upload models (.glb, .gltf, .obj, .fbx) – with preview, category, tags and origin. Subscribed assets go straight into your maps in the editor."),
                    Loc.Tr("Asset hochladen", "Upload asset"), () => StartUpload(),
                    Loc.Tr("Upload-Ordner öffnen", "Open upload folder"), () => OpenFolder(WorkshopAssets.UploadDir));
                return y;
            }

            ViewCache<WorkshopAssets.Item> home = _assetHomeView;
            // Lists are rebuilt only when Stale reports a changed key; otherwise the previous
            // lists are reused instead of sorting the whole collection on every draw.
            if (home.Stale(ViewKey(null, 101)))
            {
                // The five most popular items that have a local File are passed to Featured along
                // with all items.
                var abo = SortAssets(all.Where(a => a.File != null), Sort.Popular).Take(5).ToList();
                home.Lists["featured"] = Featured("asset", all, abo, a => a.Remote, 5);
                home.Lists["popular"] = SortAssets(all, Sort.Popular).Take(6).ToList();
                home.Lists["newest"] = SortAssets(all, Sort.Newest).Take(6).ToList();
                // Non-empty categories, grouped case-insensitively and sorted by size; each tuple
                // holds the group key (the first spelling LINQ meets), the display label and the
                // count.
                home.Extra = all.Where(a => a.Category.Length > 0)
                    .GroupBy(a => a.Category, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count())
                    .Select(g => (g.Key, DisplayAssetCategory(g.Key), g.Count()))
                    .ToList();
            }
            List<WorkshopAssets.Item> items = home.List("featured");

            // AssetHero returns 0 when there is nothing to feature, but the 36 spacing is still
            // added.
            y += AssetHero(x, y, w, items) + 36f;
            y += Strip(x, y, w, Loc.Tr("Beliebt", "Popular"),
                Loc.Tr("gut bewertet und oft verbaut", "well rated and often used"),
                home.List("popular"), AssetCard,
                () => BrowseAssets(f => f.Sort = Sort.Popular));
            y += Strip(x, y, w, Loc.Tr("Neu hochgeladen", "Newly uploaded"),
                Loc.Tr("frisch in der Werkstatt", "fresh in the workshop"),
                home.List("newest"), AssetCard,
                () => BrowseAssets(f => f.Sort = Sort.Newest));

            // This cast must match the tuple type built for Extra above, or it throws
            // InvalidCastException.
            var cats = (List<(string Key, string Label, int Count)>)home.Extra;
            if (cats.Count > 0)
            {
                y += SectionTitle(x, y, w, Loc.Tr("Kategorien", "Categories"),
                    Loc.Tr("stöbern nach Art", "browse by type")) + 12f;
                y += CategoryTiles(x, y, w, cats, key => BrowseAssets(f => f.Cat.Add(key))) + 20f;
            }
            return y;
        }

        private float AssetHero(float x, float y, float w, List<WorkshopAssets.Item> items)
        {
            if (items.Count == 0)
            {
                return 0f;
            }

            // Width × 0.3, clamped to 300–430: w=1200 gives 360, while w=800 gives 240, which is
            // raised to 300.
            float heroH = Mathf.Clamp(w * 0.3f, 300f, 430f);
            // Clamp before indexing, because the list may have shrunk since the last frame.
            _assetHeroIndex = Mathf.Clamp(_assetHeroIndex, 0, items.Count - 1);
            WorkshopAssets.Item a = items[_assetHeroIndex];

            // The viewer takes 63% of the width and the side panel the rest minus an 18 gap:
            // w=1200 gives 756 and 426.
            float vw = Mathf.Round(w * 0.63f);
            Rect view = new Rect(x, y, vw, heroH);
            Shadow(view, 14f, 1.6f, 6f);
            Fill(view, Ws.Studio, 14f);
            // With a local File the model is loaded and auto-played; the thumbnail of the item or
            // its remote entry is used only when no file exists.
            Texture thumb = a.File == null ? (a.Thumb ?? a.Remote?.Thumb) : null;
            AssetViewer.Model hm = a.File != null ? Viewer.Show(a.File, null, 0, null, true) : null;
            if (a.File != null)
            {
                Viewer.AutoPlay(hm);
            }

            // Draw the model if it loaded without error, else the thumbnail, else a text.
            // "Loading" appears when there is no file, and "couldn't be loaded" when a file exists
            // but the model failed.
            if (hm != null && hm.Error == null)
            {
                Viewer.Draw(view, _scale, 14f);
            }
            else if (thumb != null)
            {
                Image(view, thumb, 14f);
            }
            else
            {
                Label(view, a.File == null ? Loc.Tr("Vorschau lädt …", "Loading preview …") : Loc.Tr("Modell nicht ladbar", "Model couldn’t be loaded"), St(F.Body, 14, Ws.Muted, TextAnchor.MiddleCenter));
            }

            Label(new Rect(view.x + 24f, view.y + 18f, 300f, 26f),
                Loc.Tr("Empfohlen", "Featured"), St(F.Hand, 22, Ws.Accent));

            if (items.Count > 1)
            {
                if (IconButton(new Rect(view.x + 14f, view.center.y - 22f, 44f, 44f), Icon.ChevL, Btn.Dark, false))
                {
                    // Adding Count before the modulo keeps the index non-negative: with 5 items,
                    // going back from 0 gives 4.
                    _assetHeroIndex = (_assetHeroIndex - 1 + items.Count) % items.Count;
                }

                if (IconButton(new Rect(view.xMax - 58f, view.center.y - 22f, 44f, 44f), Icon.ChevR, Btn.Dark, false))
                {
                    _assetHeroIndex = (_assetHeroIndex + 1) % items.Count;
                }
            }

            Label(new Rect(view.x + 24f, view.yMax - 34f, vw - 48f, 20f),
                Loc.Tr("Ziehen zum Drehen · Mausrad zum Zoomen", "Drag to rotate · scroll to zoom"),
                St(F.Body, 12, new Color(1f, 1f, 1f, 0.55f)));

            // Hot(view) tells the viewer whether the pointer is over the preview.
            Viewer.HandleInput(view, Hot(view), true);

            Rect panel = new Rect(view.xMax + 18f, y, w - vw - 18f, heroH);
            Fill(panel, Ws.Panel, 14f);

            float px = panel.x + 24f;
            float py = panel.y + 22f;
            float pw = panel.width - 48f;
            float bx = px;
            // Badges run left to right; bx moves by the badge width plus 6 so the format badge
            // follows the category badge.
            if (a.Category.Length > 0)
            {
                bx += Badge(bx, py, DisplayAssetCategory(a.Category).ToUpperInvariant(), CategoryColor(a.Category)) + 6f;
            }

            if (a.Ext.Length > 0)
            {
                Badge(bx, py, a.Ext, Ws.Muted);
            }

            py += 30f;
            Label(new Rect(px, py, pw, 40f), TerminalText.Esc(a.Title),
                St(F.Title, 30, Ws.Text));
            py += 42f;
            Label(new Rect(px, py, pw, 20f),
                Loc.Tr("von " + TerminalText.Esc(a.Creator), "by " + TerminalText.Esc(a.Creator)),
                St(F.Body, 13, Ws.Muted));
            py += 28f;
            float stW = Stars(px, py, a.Average, 16f, a.VoteCount > 0);
            string votes = a.VoteCount > 0
                ? TmCount(a.VoteCount, "Stimme", "Stimmen", "vote", "votes")
                : Loc.Tr("noch unbewertet", "not rated yet");
            GUIStyle vs = St(F.Body, 12, Ws.Muted);
            Label(new Rect(px + stW + 8f, py - 2f, pw - stW - 8f, 20f), votes, vs);
            // Placed after the measured vote text plus a 12 gap, so it never overlaps labels of
            // varying length.
            DownloadStat(px + stW + 8f + Measure(vs, votes) + 12f, py, a.Remote);
            py += 30f;

            // The description gets the height left above the 150 reserved at the bottom, at least
            // 20; the GUI group clips text that is longer.
            float descH = Mathf.Max(20f, panel.yMax - py - 150f);
            string desc = a.Description.Length > 0
                ? TerminalText.Esc(a.Description)
                : Loc.Tr("<i>Keine Beschreibung.</i>", "<i>No description.</i>");
            GUI.BeginGroup(new Rect(px, py, pw, descH));
            Label(new Rect(0f, 0f, pw, Height(SBody, desc, pw)), desc,
                St(F.Body, 14, Ws.Text, TextAnchor.UpperLeft, true));
            GUI.EndGroup();

            // The footer is anchored 124 above the panel bottom: a size and vertex line, the
            // 46-high subscribe button, then the 36-high details button.
            float by = panel.yMax - 124f;
            Label(new Rect(px, by, pw, 20f),
                SizeText(a.Size) + "  ·  " + VertText(a.Data.Vertices),
                St(F.Body, 12, Ws.Faint));
            by += 28f;

            SubscribeButton(new Rect(px, by, pw, 46f), a);
            by += 52f;
            if (Button(new Rect(px, by, pw, 36f), Loc.Tr("Details ansehen", "View details"), Btn.Ghost, Icon.Eye))
            {
                OpenAsset(a);
            }

            return heroH;
        }

        /// <summary>
        /// When not subscribed, the button is passed a.File != null, whereas the unsubscribe
        /// variant passes true. While subscribed, hovering switches the label to unsubscribe with
        /// the danger style.
        /// </summary>
        private void SubscribeButton(Rect r, WorkshopAssets.Item a)
        {
            if (!a.Subscribed)
            {
                if (Button(r, Loc.Tr("ABONNIEREN", "SUBSCRIBE"), Btn.Green, Icon.Plus, a.File != null, 17))
                {
                    Later(() =>
                    {
                        // Subscription state changes inside the Later callback, and the
                        // confirmation names the asset title.
                        WorkshopAssets.SetSubscribed(a, true);
                        Say(Loc.Tr("„" + a.Title + "“ abonniert – im Editor unter Bausteine › Modelle.",
                            "Subscribed to “" + a.Title + "” – in the editor under Blocks › Models."), false);
                    });
                }
            }
            else
            {
                bool hot = Hot(r);
                if (Button(r, hot ? Loc.Tr("ABO BEENDEN", "UNSUBSCRIBE") : Loc.Tr("ABONNIERT", "SUBSCRIBED"),
                        hot ? Btn.Danger : Btn.Pressed, hot ? Icon.Cross : Icon.Check, true, 17))
                {
                    Later(() =>
                    {
                        WorkshopAssets.SetSubscribed(a, false);
                        Say(Loc.Tr("Abo von „" + a.Title + "“ beendet.", "Unsubscribed from “" + a.Title + "”."), false);
                    });
                }
            }
        }
    }
}
