using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Airport;

/// <summary>Der Workshop als eckiges Fenster über der Menülandschaft – Kartenliste, Entdecken, der eigene Werkstatt-Tisch. Der 3D-Assistent aus dem Editor öffnet sich als zweites Fenster darüber.</summary>
internal sealed partial class WorkshopPanel : MonoBehaviour
{
    /// <summary>
    /// Moves the map folder's unused files into a trash folder and reports the result in one
    /// message. A failure message appears only when nothing moved and an error exists. If some
    /// files moved but an error also occurred, the success text gets " · " plus the error and is
    /// flagged as an error.
    /// </summary>
    private void CleanUnused(WorkshopLibrary.Entry m)
    {
        var moved = LorviNex.Build.MapUsage.MoveUnusedToTrash(m.Dir, out var trash, out var err);
        // The cache is invalidated before any message and regardless of outcome, because files may
        // have moved even when an error is reported.
        MapContents.Invalidate();
        // Example: moved 0 with an error shows the failure text. Moved 3 with error "x" shows
        // "Moved 3 … · x" flagged as an error. Moved 0 with no error still shows the success text,
        // with count 0 and no flag.
        if (moved == 0 && err != null) Say(Loc.Tr("Aufräumen fehlgeschlagen: ", "Cleanup failed: ") + err, true);
        else Say(Loc.Tr($"{moved} ungenutzte Datei(en) in den Papierkorb verschoben ({trash}).", $"Moved {moved} unused file(s) to the trash ({trash}).") + (err != null ? " · " + err : ""), err != null);
    }

    /// <summary>Das Bodengestein der Karte aus ihrer profile.json – für das Biom-Kärtchen; nach dem geändert ist, wird neu gelesen.</summary>
    private static List<float?>? LocalBiomeProfile(string dir)
    {
        // A null or empty folder returns null without touching the file system.
        if (string.IsNullOrEmpty(dir)) return null;
        var path = System.IO.Path.Combine(dir, "profile.json");
        try
        {
            if (!System.IO.File.Exists(path)) return null;
            // The file's last write time decides freshness. A cached entry for this folder is
            // reused only while the time is unchanged, so editing profile.json triggers a reread.
            var t = System.IO.File.GetLastWriteTimeUtc(path);
            if (_profiles.TryGetValue(dir, out var hit) && hit.Item1 == t) return hit.Item2;
            var pr = Newtonsoft.Json.JsonConvert.DeserializeObject<LorviNex.Build.BiomeFinish.Profile>(System.IO.File.ReadAllText(path));
            // The cache also stores a null Top, so such a file is not reparsed until it changes.
            // Exceptions return null without caching, so those files are retried on every call.
            _profiles[dir] = (t, pr?.Top);
            return pr?.Top;
        }
        catch { return null; }
    }

    // ——— Moderation ———

    private static string ModSize(long bytes) => bytes < 0 ? "–" : WorkshopAssets.SizeText(bytes);
    /// <summary>Fett im Akzentrot – die Zahlen, um die es geht.</summary>
    private static string ModRed(string s) => "<color=#" + ColorUtility.ToHtmlStringRGB(Ws.Red) + "><b>" + s + "</b></color>";

    /// <summary>
    /// True from 80 % of the quota upward. Example: with a quota of 1000 bytes, 800 gives true and
    /// 799 gives false. A quota of zero or less never counts as full.
    /// </summary>
    private static bool ModQuotaFull(long bytes) => Moderation.QuotaBytes > 0 && bytes >= Moderation.QuotaBytes * 0.8f;
    private static string ModQuotaText(long bytes)
    {
        // A negative byte count means no figure has been calculated yet.
        if (bytes < 0) return "–";                                                   // noch keine Rechnung
        var q = Moderation.QuotaBytes;
        // Without a positive quota only the plain size is shown, which also avoids dividing by
        // zero.
        if (q <= 0) return ModSize(bytes);
        // Example: 250 bytes of 1000 gives 25. The multiplication by 100f is done in float so
        // large byte counts don't overflow an integer product.
        var pct = Mathf.RoundToInt(bytes * 100f / q);
        return Loc.Tr($"{ModSize(bytes)} von {ModSize(q)} ({pct} %)", $"{ModSize(bytes)} of {ModSize(q)} ({pct} %)");
    }

    /// <summary>
    /// Any key not listed, including null or empty, falls back to the "Recently updated" label.
    /// </summary>
    private static string ModSortLabel(string key) => key switch
    {
        "created" => Loc.Tr("Neu hochgeladen", "Newest uploads"),
        "size" => Loc.Tr("Größte zuerst", "Largest first"),
        "stored" => Loc.Tr("Meister Speicher", "Most storage"),
        "downloads" => Loc.Tr("Meiste Downloads", "Most downloads"),
        "reports" => Loc.Tr("Meiste Meldungen", "Most reports"),
        "title" => Loc.Tr("Titel A–Z", "Title A–Z"),
        _ => Loc.Tr("Zuletzt geändert", "Recently updated"),
    };
    /// <summary>
    /// The same fallback rule applies to the three kind lookups below: an unrecognised kind is
    /// treated as a map, with its plural, colour and icon.
    /// </summary>
    private static string ModKindPlural(string kind) => kind switch
    {
        "asset" => Loc.Tr("3D-Assets", "3D assets"),
        "item" => Loc.Tr("Items", "Items"),
        "npc" => Loc.Tr("NPCs", "NPCs"),
        _ => Loc.Tr("Karten", "Maps"),
    };
    private static Color ModKindColor(string kind) => kind switch
    {
        "asset" => Ws.Blue,
        "item" => Ws.Green,
        "npc" => new Color(0.62f, 0.45f, 0.85f),
        _ => Ws.Accent,
    };
    private static Icon ModKindIcon(string kind) => kind switch
    {
        "asset" => Icon.Cube,
        "item" => Icon.Sword,
        "npc" => Icon.Person,
        _ => Icon.Mountain,
    };
    private static string ModVisLabel(string vis) => vis switch
    {
        "private" => Loc.Tr("Privat (Ersteller)", "Private (creator)"),
        "mod_private" => Loc.Tr("Privat (Moderation)", "Private (moderation)"),
        _ => Loc.Tr("Öffentlich", "Public"),
    };
    /// <summary>
    /// Moderator privacy takes precedence: an item with both flags set reports "mod_private".
    /// </summary>
    private static string ModVisOf(Moderation.Item it) => it.ModPrivate ? "mod_private" : it.Private ? "private" : "public";
    /// <summary>
    /// Any status not listed is shown as visible.
    /// </summary>
    private static string ModStatusLabel(string s) => s switch
    {
        "hidden" => Loc.Tr("Ausgeblendet", "Hidden"),
        "removed" => Loc.Tr("Entfernt", "Removed"),
        "pending_review" => Loc.Tr("In Prüfung", "Pending review"),
        _ => Loc.Tr("Sichtbar", "Visible"),
    };
    /// <summary>
    /// Falls back to the raw owner value when no display name is set.
    /// </summary>
    private static string ModOwnerName(Moderation.Item it) => it.OwnerName.Length > 0 ? it.OwnerName : it.Owner;

    /// <summary>
    /// Draws the selected Mine tab starting at y and returns the y below the last element, so each
    /// branch adds up the heights it used. The Maps branch runs only when the panel was not opened
    /// from the editor. With Maps selected and _fromEditor set, none of the first three conditions
    /// match and the subscribed view is drawn.
    /// </summary>
    private float DrawMine(float x, float y, float w)
    {
        if (_mineTab == MineTab.Maps && !_fromEditor)
        {
            var maps = MapsAll;
            var view = _mineMapsView;
            // The filtered, sorted list is rebuilt only when the view reports its key as stale;
            // otherwise the cached hits from an earlier frame are reused.
            if (view.Stale(ViewKey(null, 501)))
                view.Hits = SortMaps(maps.Where(e => e.Mine), Sort.Updated).ToList();
            var hits = view.Hits;
            var page = MinePage(hits.Count);
            SectionTitle(x, y, w, Loc.Tr("Meine Karten", "My maps"), Loc.Tr($"Autor „{WorkshopLibrary.Name}“", $"author “{WorkshopLibrary.Name}”"));
            y += 50f;
            // The "New map" tile appears only on the first page, and only when Workshop and
            // CanDepart both hold.
            var offerNew = Workshop && CanDepart && page == 0;
            // Grid returns the height it consumed, which advances y.
            y += Grid(x, y, w, PageOf(hits, page), MapCard, Cols(w), offerNew ? r => AddTile(r, Loc.Tr("Neue Karte", "New map"), Loc.Tr("Assistent: Art, Biome, Angaben – fertig.", "Wizard: kind, biomes, details – done."), Icon.Plus, StartWizard) : null);
            y += MinePager(x, y, w, hits.Count);
            // With no own maps, a hint explains that maps are matched by their author name.
            if (hits.Count == 0)
            {
                y += 20f;
                Label(new Rect(x, y, w, 40f), Loc.Tr(
                    "Keine Karte trägt deinen Namen als Autor. Den Autor setzt du unter „Angaben bearbeiten“ auf der Kartenseite.",
                    "No map lists you as its author. Set the author with “Edit details” on the map’s page."),
                    St(F.Body, 13, Ws.Muted, TextAnchor.UpperLeft, wrap: true));
                y += 40f;
            }
            // Entries that are neither the user's own nor downloaded are listed here.
            var others = WorkshopLibrary.Entries.Where(e => !e.Mine && !e.Downloaded).ToList();
            // This strip is shown only when there are fewer than three own maps, so a short or
            // empty list is padded with browsable suggestions.
            if (others.Count > 0 && hits.Count < 3)
            {
                y += 30f;
                y += Strip(x, y, w, Loc.Tr("Andere Karten", "Other maps"), null, SortMaps(others, Sort.Updated).ToList(), MapCard, () => BrowseMaps(null));
            }
            return y;
        }
        if (_mineTab == MineTab.Items)
        {
            var list = ItemsAll;
            var view = _mineItemsView;
            // Own items are listed newest modification first.
            if (view.Stale(ViewKey(null, 502)))
                view.Hits = list.Where(i => i.Mine).OrderByDescending(i => i.Modified).ToList();
            var hits = view.Hits;
            var page = MinePage(hits.Count);
            SectionTitle(x, y, w, Loc.Tr("Meine Items", "My items"), Loc.Tr("von dir gebaut", "built by you"));
            y += 50f;
            y += Grid(x, y, w, PageOf(hits, page), ItemCard, Cols(w), page == 0 ? r => AddTile(r, Loc.Tr("Item erstellen", "Create item"), Loc.Tr("Aus einem 3D-Asset: Wirkung, Haltung, fertig.", "From a 3D asset: effect, grip, done."), Icon.Plus, () => StartItemEditor(null, null)) : null);
            y += MinePager(x, y, w, hits.Count);
            return y;
        }
        if (_mineTab == MineTab.Assets)
        {
            var list = AssetsAll;
            var view = _mineAssetsView;
            if (view.Stale(ViewKey(null, 503)))
            {
                // Both lists are refreshed in the same stale pass, so the missing-origin list
                // always matches the current hits.
                view.Hits = list.Where(a => a.Mine).OrderByDescending(a => a.Modified).ToList();
                view.Lists["noOrigin"] = view.Hits.Where(a => !a.OriginOk).ToList();
            }
            var hits = view.Hits;
            var page = MinePage(hits.Count);
            SectionTitle(x, y, w - 230f, Loc.Tr("Meine Assets", "My assets"), Loc.Tr("von dir hochgeladen", "uploaded by you"));
            // The click is deferred through Later. The credits file is written first, then
            // Explorer opens with that file selected. If launching fails, the exception message is
            // shown as an error.
            if (Button(new Rect(x + w - 220f, y, 220f, 34f), Loc.Tr("Credits-Liste öffnen", "Open credits list"), Btn.Ghost, icon: Icon.Doc, size: 13))
                Later(() =>
                {
                    WorkshopAssets.WriteCredits();
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + WorkshopAssets.CreditsFile + "\""); }
                    catch (Exception ex) { Say(ex.Message, true); }
                });
            y += 50f;
            var noOrigin = view.List("noOrigin");
            // The red banner appears only while at least one own asset lacks a valid origin.
            if (noOrigin.Count > 0)
            {
                var bar = new Rect(x, y, w, 58f);
                Fill(bar, new Color(Ws.Red.r, Ws.Red.g, Ws.Red.b, 0.14f), 12f);
                Stroke(bar, new Color(Ws.Red.r, Ws.Red.g, Ws.Red.b, 0.45f), 1f, 12f);
                IconAt(new Rect(bar.x + Gap, bar.y + 19f, 20f, 20f), Icon.Eye, Ws.Red);
                // One asset is named by its escaped title; more than one is summarised by count.
                var msg = noOrigin.Count == 1 ? Loc.Tr($"„{TerminalText.Esc(noOrigin[0].Title)}“ hat noch keine Herkunft – wer hat es gebaut, welche Lizenz?", $"“{TerminalText.Esc(noOrigin[0].Title)}” has no origin yet – who made it, which license?")
                                              : Loc.Tr($"{noOrigin.Count} deiner Assets haben noch keine Herkunft – wer hat sie gebaut, welche Lizenz?", $"{noOrigin.Count} of your assets have no origin yet – who made them, which license?");
                Label(new Rect(bar.x + 50f, bar.y, bar.width - 280f, bar.height), msg, St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft, wrap: true));
                if (Button(new Rect(bar.xMax - 214f, bar.y + 11f, 200f, 36f), Loc.Tr("Jetzt nachtragen", "Add it now"), Btn.Primary, icon: Icon.Pencil, size: 13))
                {
                    // The first asset is captured before the deferred action. The action switches
                    // to that asset's detail page and opens its origin editor.
                    var first = noOrigin[0];
                    Later(() => { _section = Section.Assets; _asset = first; _page = Page.Detail; OpenAssetMeta(first); });
                }
                y += bar.height + 22f;
            }
            y += Grid(x, y, w, PageOf(hits, page), AssetCard, Cols(w), page == 0 ? r => AddTile(r, Loc.Tr("Asset hochladen", "Upload asset"), Loc.Tr(".glb, .gltf, .obj oder .fbx – mit Vorschau, Schlagwörtern und Herkunft.", ".glb, .gltf, .obj or .fbx – with preview, tags and origin."), Icon.Upload, StartUpload) : null);
            y += MinePager(x, y, w, hits.Count);
            return y;
        }
        else
        {   // Abonniert: 3D-Assets und Items, nach Titel A–Z
            // Subscriptions are not cached in a view and are recomputed on every draw.
            var subAssets = WorkshopAssets.Items.Where(a => a.Subscribed).OrderBy(a => a.Title, StringComparer.OrdinalIgnoreCase).ToList();
            var subItems = WorkshopItems.Items.Where(i => i.Subscribed).OrderBy(i => i.Title, StringComparer.OrdinalIgnoreCase).ToList();
            // One page index is shared by both lists and sized by the longer one. When PageOf
            // yields an empty slice for the shorter list, its section is left out below.
            var page = MinePage(Math.Max(subAssets.Count, subItems.Count));
            SectionTitle(x, y, w, Loc.Tr("Abonniert", "Subscribed"), Loc.Tr("im Editor unter Bausteine › Modelle bzw. Gegenstände", "in the editor under Blocks › Models or Items"));
            y += 50f;
            // With nothing subscribed, an empty state is shown whose button goes to the 3D asset
            // home page and resets the scroll position.
            if (subAssets.Count == 0 && subItems.Count == 0)
                return y + Empty(x, y, w, Icon.Heart, Loc.Tr("Noch nichts abonniert", "Nothing subscribed yet"),
                    Loc.Tr("Abonnierte 3D-Assets und Items stehen dir im Editor zur Verfügung.", "Subscribed 3D assets and items are available in the editor."),
                    Loc.Tr("3D-Assets entdecken", "Discover 3D assets"), () => { _section = Section.Assets; _page = Page.Home; _scroll = Vector2.zero; });
            var assetPage = PageOf(subAssets, page);
            var itemPage = PageOf(subItems, page);
            if (assetPage.Count > 0)
            {
                // The extra 30 units separate the asset grid from the item section that may
                // follow.
                y += Grid(x, y, w, assetPage, AssetCard, Cols(w)) + 30f;
            }
            if (itemPage.Count > 0)
            {
                SectionTitle(x, y, w, Loc.Tr("Items", "Items"), Loc.Tr("für Truhen und zum Hinlegen", "for chests and placing"));
                y += 50f;
                y += Grid(x, y, w, itemPage, ItemCard, Cols(w));
            }
            // The pager count uses the same maximum as the page index above, so the number of
            // pages matches what was paged.
            y += MinePager(x, y, w, Math.Max(subAssets.Count, subItems.Count));
            return y;
        }
    }
}
