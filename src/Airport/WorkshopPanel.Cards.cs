using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorviNex.Format;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Airport;

/// <summary>
/// The cards of maps, 3D assets and used contents, the "create" tile, and the small helpers the
/// pages share (download figure, read-only note, key/value row, filter toggles).
/// </summary>
internal sealed partial class WorkshopPanel
{
    /// <summary>Kachel einer Karte in Raster und Streifen; ein Klick öffnet sie.</summary>
    private void MapCard(Rect hit, WorkshopLibrary.Entry e) => MapCard(hit, e, null, true);

    /// <summary>
    /// Kachel einer Karte. <paramref name="click"/> ersetzt das Öffnen; ohne
    /// <paramref name="clickable"/> reagiert die Kachel gar nicht (Knöpfe darunter übernehmen).
    /// </summary>
    private void MapCard(Rect hit, WorkshopLibrary.Entry e, Action click, bool clickable)
    {
        bool hot = clickable && Hot(hit);
        // A hovered card is lifted by 3 px for drawing; the click keeps using the unmoved rect.
        var r = hot ? new Rect(hit.x, hit.y - 3f, hit.width, hit.height) : hit;
        Shadow(r, 12f, hot ? 1.8f : 1.0f, hot ? 8f : 4f);
        Fill(r, hot ? Ws.CardHover : Ws.Card, 12f);
        var thumb = new Rect(r.x, r.y, r.width, Mathf.Round(r.width * 9f / 16f));
        var text = MapText(e);
        var image = MapImage(e);
        if (image != null) ImageTop(thumb, image, 12f);
        else if (Repaint) GUI.DrawTexture(thumb, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Ws.Studio, Vector4.zero, new Vector4(12f, 12f, 0, 0));
        // Difficulty top left, one status badge top right: online only, downloaded, own.
        if (text.Difficulty.Length > 0)
            Badge(thumb.x + 10f, thumb.y + 10f, text.Difficulty, Ws.Difficulty(e.Difficulty), true, 11);
        if (e.OnlineOnly)
            Badge(thumb.xMax - BadgeWidth(OnlineLabel, 11) - 10f, thumb.y + 10f, OnlineLabel, Ws.Blue, true, 11);
        else if (e.Downloaded)
        {
            IconBadge(thumb.xMax - IconBadgeWidth(DownloadedLabel) - 10f, thumb.y + 10f, DownloadedLabel, Ws.Green, Icon.Check);
            if (e.Outdated) IconBadge(thumb.xMax - IconBadgeWidth(UpdateLabel) - 10f, thumb.y + 36f, UpdateLabel, Ws.Accent, Icon.Download);
        }
        else if (text.OnlineBadgeShort.Length > 0)
            Badge(thumb.xMax - BadgeWidth(text.OnlineBadgeShort, 11) - 10f, thumb.y + 10f, text.OnlineBadgeShort, e.OnlineChanged ? Ws.Red : Ws.Blue, true, 11);
        else if (e.Mine)
        {
            string s = Loc.Tr("DEINS", "YOURS");
            Badge(thumb.xMax - BadgeWidth(s, 11) - 10f, thumb.y + 10f, s, Ws.Accent, true, 11);
        }
        CardFooter(r, thumb, hot, text.Title, text.Byline, text.Summary, e.Average, e.VoteCount, e.Remote);
        if (clickable && Click(hit))
        {
            if (click != null) Later(click);
            else OpenMap(e);
        }
    }

    /// <summary>Die Texte einer Kartenkachel samt Cover-Schlüssel und Biomfarben, je Eintrag zwischengespeichert.</summary>
    private CardText MapText(WorkshopLibrary.Entry e)
    {
        long key = Stamp.Start(5)
            .Add(e.Id).Add(e.Title).Add(e.Author).Add(e.Category).Add(e.Difficulty).Add(e.Kind)
            .Add(e.Revision).AddRef(e.Base).AddRef(e.Online).Add(e.OnlineChanged).Value;
        var c = CardTextOf(e, key, out bool build);
        if (!build) return c;
        c.Title = "<b>" + TerminalText.Esc(Clip(e.Title ?? e.Id, 48)) + "</b>";
        string cat = string.IsNullOrEmpty(e.Category) ? "" : "  ·  " + TerminalText.Esc(WorkshopLibrary.DisplayCategory(e.Category));
        string author = string.IsNullOrEmpty(e.Author) ? Loc.Tr("unbekannt", "unknown") : e.Author;
        c.Byline = Loc.Tr("von " + TerminalText.Esc(author), "by " + TerminalText.Esc(author)) + "<color=#" + Ws.MutedHex + ">" + cat + "</color>";
        c.Difficulty = e.Difficulty.Length > 0 ? WorkshopLibrary.DisplayDifficulty(e.Difficulty).ToUpperInvariant() : "";
        // A biome shows its size, a map its course of biomes.
        c.Summary = TerminalText.Esc(Clip(e.IsBiome ? KindLabel(MapKind.Biome) + (e.BiomeSize.Length > 0 ? " " + e.BiomeSize : "") : e.Plan, 46));
        c.OnlineBadge = e.OnlineBadge;
        c.OnlineBadgeShort = e.Online == null ? "" : e.OnlineChanged ? Loc.Tr("GEÄNDERT", "CHANGED") : Loc.Tr("ONLINE", "ONLINE");
        c.Bands = new List<Color>();
        if (e.Base != null)
            for (int i = 0; i < 5; i++)
                c.Bands.Add(BiomeColor(LorviNex.Launch.BiomePlan.BiomeOfRow(e.Base, i, "?")));
        // The key names the colours, so two maps with the same course share one cover.
        c.CoverKey = "map:" + string.Join(",", c.Bands.Select(b => ColorUtility.ToHtmlStringRGB(b))) + ":" + (e.Id ?? "").GetHashCode();
        return c;
    }

    /// <summary>Kachel eines 3D-Assets; ein Klick öffnet es.</summary>
    private void AssetCard(Rect hit, WorkshopAssets.Item a)
    {
        bool hot = Hot(hit);
        var r = hot ? new Rect(hit.x, hit.y - 3f, hit.width, hit.height) : hit;
        Shadow(r, 12f, hot ? 1.8f : 1.0f, hot ? 8f : 4f);
        Fill(r, hot ? Ws.CardHover : Ws.Card, 12f);
        var thumb = new Rect(r.x, r.y, r.width, Mathf.Round(r.width * 9f / 16f));
        Texture2D pic = a.OnlineOnly ? (a.Thumb ?? (a.Thumb = a.Remote.Thumb)) : WorkshopAssets.ThumbOf(a);
        if (pic != null) ImageTop(thumb, pic, 12f);
        else
        {
            if (Repaint) GUI.DrawTexture(thumb, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Ws.Studio, Vector4.zero, new Vector4(12f, 12f, 0, 0));
            IconAt(new Rect(thumb.center.x - 26f, thumb.center.y - 26f, 52f, 52f), a.Animated ? Icon.Person : Icon.Cube, new Color(1, 1, 1, .25f));
        }
        var text = AssetText(a);
        if (text.Ext.Length > 0) Badge(thumb.x + 10f, thumb.y + 10f, text.Ext, Ws.Muted, true, 11);
        if (a.OnlineOnly)
            Badge(thumb.xMax - BadgeWidth(OnlineLabel, 11) - 10f, thumb.y + 10f, OnlineLabel, Ws.Blue, true, 11);
        else if (a.Downloaded)
        {
            IconBadge(thumb.xMax - IconBadgeWidth(DownloadedLabel) - 10f, thumb.y + 10f, DownloadedLabel, Ws.Green, Icon.Check);
            if (a.Outdated) IconBadge(thumb.xMax - IconBadgeWidth(UpdateLabel) - 10f, thumb.y + 36f, UpdateLabel, Ws.Accent, Icon.Download);
        }
        else if (a.Subscribed)
        {
            string s = Loc.Tr("ABONNIERT", "SUBSCRIBED");
            Badge(thumb.xMax - BadgeWidth(s, 11) - 10f, thumb.y + 10f, s, Ws.Green, true, 11);
        }
        else if (a.Mine)
        {
            string s = Loc.Tr("DEINS", "YOURS");
            Badge(thumb.xMax - BadgeWidth(s, 11) - 10f, thumb.y + 10f, s, Ws.Accent, true, 11);
        }
        OriginPlaque(thumb.x + 10f, thumb.yMax - 30f, a.OriginOk, text.OriginKind);
        CardFooter(r, thumb, hot, text.Title, text.Byline, text.Summary, a.Average, a.VoteCount, a.Remote);
        if (Click(hit)) OpenAsset(a);
    }

    private CardText AssetText(WorkshopAssets.Item a)
    {
        long key = Stamp.Start(4)
            .Add(a.Id).Add(a.Title).Add(a.Creator).Add(a.Category).Add(a.Ext).Add(a.Bytes)
            .Add(a.OriginKind).AddRef(a.Remote).Value;
        var c = CardTextOf(a, key, out bool build);
        if (!build) return c;
        c.Title = "<b>" + TerminalText.Esc(Clip(a.Title, 48)) + "</b>";
        string cat = a.Category.Length > 0 ? "  ·  " + TerminalText.Esc(a.Category) : "";
        c.Byline = Loc.Tr("von " + TerminalText.Esc(a.Creator), "by " + TerminalText.Esc(a.Creator)) + "<color=#" + Ws.MutedHex + ">" + cat + "</color>";
        c.Ext = a.Ext;
        // Figures name their animations; other models their size on disk.
        long bytes = a.Bytes > 0 ? a.Bytes : a.Remote?.Size ?? 0;
        c.Summary = a.Animated ? Loc.Tr(a.Clips + " Animationen", a.Clips + " animations")
                  : bytes > 0 ? WorkshopAssets.SizeText(bytes) : "";
        c.OriginKind = a.OriginKind;
        return c;
    }

    /// <summary>Kachel eines von einer Karte (oder einem Item/NPC) verwendeten Inhalts; ein Klick öffnet ihn.</summary>
    private void UsedCard(Rect hit, MapContents.Use u)
    {
        // NPC types without a pack have no page of their own, so their card does not react.
        bool canOpen = u.A != null || u.I != null || u.N != null;
        bool hot = canOpen && Hot(hit);
        var r = hot ? new Rect(hit.x, hit.y - 3f, hit.width, hit.height) : hit;
        Shadow(r, 12f, hot ? 1.8f : 1.0f, hot ? 8f : 4f);
        Fill(r, hot ? Ws.CardHover : Ws.Card, 12f);
        var thumb = new Rect(r.x, r.y, r.width, Mathf.Round(r.width * 9f / 16f));
        var pic = u.Thumb;
        if (pic != null) ImageTop(thumb, pic, 12f);
        else
        {
            if (Repaint) GUI.DrawTexture(thumb, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Ws.Studio, Vector4.zero, new Vector4(12f, 12f, 0, 0));
            IconAt(new Rect(thumb.center.x - 22f, thumb.center.y - 22f, 44f, 44f), u.IsNpc ? Icon.Person : u.IsItem ? Icon.Sword : Icon.Cube, new Color(1, 1, 1, .25f));
        }
        string kind = u.IsNpc ? "NPC" : u.IsItem ? "ITEM" : Loc.Tr("3D-ASSET", "3D ASSET");
        Badge(thumb.x + 8f, thumb.y + 8f, kind, u.IsNpc ? Ws.Red : u.IsItem ? Ws.Green : Ws.Blue, true, 10);
        // Where the file comes from: inside the map folder, downloaded, or the player's own.
        string from = u.InMap ? Loc.Tr("IN DER KARTE", "IN THE MAP") : u.Downloaded ? DownloadedLabel : "";
        if (from.Length > 0) Badge(thumb.xMax - BadgeWidth(from, 10) - 8f, thumb.y + 8f, from, Ws.Muted, true, 10);
        float cy = thumb.yMax + 10f;
        Label(new Rect(r.x + 12f, cy, r.width - 24f, 22f), "<b>" + TerminalText.Esc(Clip(u.Title, 40)) + "</b>", St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft));
        cy += 24f;
        if (u.Points > 0)
            Label(new Rect(r.x + 12f, cy, r.width - 24f, Gap), Loc.Tr(u.Points + "× platziert", "placed " + u.Points + "×"), St(F.Body, 12, CardMeta, TextAnchor.MiddleLeft));
        if (hot) Stroke(r, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.65f), 1.5f, 12f);
        if (canOpen && !_fromEditor && Click(hit))
        {
            if (u.A != null) OpenAsset(u.A);
            else if (u.I != null) OpenItem(u.I);
            else OpenNpcEntry(u.N);
        }
    }

    /// <summary>Die „Neu“-Kachel am Anfang eines Rasters: Symbol, Titel, Erklärung; ein Klick startet die Aktion.</summary>
    private void AddTile(Rect r, string title, string text, Icon icon, Action act)
    {
        bool hot = Hot(r);
        Fill(r, hot ? new Color(1f, 1f, 1f, 0.06f) : new Color(1f, 1f, 1f, 0.025f), 12f);
        Stroke(r, hot ? Ws.Accent : Ws.LineSoft, 1.5f, 12f);
        var circle = new Rect(r.center.x - 32f, r.y + Mathf.Max(16f, r.height * 0.5f - 70f), 64f, 64f);
        Fill(circle, hot ? Ws.Accent : Ws.Button, 32f);
        IconAt(new Rect(circle.x + 16f, circle.y + 16f, 32f, 32f), icon, hot ? Ws.Ink : Ws.Accent);
        Label(new Rect(r.x + 14f, circle.yMax + 12f, r.width - 28f, 26f), title, St(F.Title, 18, Ws.Text, TextAnchor.MiddleCenter));
        Label(new Rect(r.x + 20f, circle.yMax + 42f, r.width - 40f, 40f), text, St(F.Body, 12, Ws.Muted, TextAnchor.UpperCenter, true));
        // Deferred, so the page does not change while this pass is still drawing.
        if (Click(r) && act != null) Later(act);
    }

    /// <summary>Download-Zahl eines Online-Eintrags (Symbol und kurze Zahl). Gibt die Breite samt Abstand zurück, 0 ohne Downloads.</summary>
    /// <summary>The lower part of a catalogue card: title, byline, stars, downloads and summary, and
    /// the hover outline.</summary>
    private void CardFooter(Rect r, Rect thumb, bool hot, string title, string byline, string summary,
                            float average, int votes, OnlineCatalog.Remote remote)
    {
        float cy = thumb.yMax + 10f;
        Label(new Rect(r.x + 14f, cy, r.width - 28f, 22f), title, St(F.Body, 15, Ws.Text, TextAnchor.MiddleLeft));
        cy += 23f;
        Label(new Rect(r.x + 14f, cy, r.width - 28f, Gap), byline, St(F.Body, 12, CardMeta, TextAnchor.MiddleLeft));
        cy += 24f;
        float px = r.x + 14f;
        // Stars returns its width, so the download figure and the summary are placed right
        // after it; stars are only drawn filled when there are votes.
        float barEnd = px + Stars(px, cy + 1f, average, 13f, votes > 0);
        barEnd += DownloadStat(barEnd + 6f, cy, remote);
        // The summary takes the width left after stars and download count and is right-aligned
        // against the card edge.
        Label(new Rect(barEnd, cy - 2f, r.width - 28f - (barEnd - px), Gap), summary,
            St(F.Body, 11, CardMeta, TextAnchor.MiddleRight));
        if (hot) Stroke(r, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.65f), 1.5f, 12f);
    }

    private float DownloadStat(float x, float y, OnlineCatalog.Remote r)
    {
        if (r == null || r.Downloads <= 0) return 0f;
        string dl = CompactNumC(r.Downloads);
        GUIStyle small = St(F.Body, 11, CardMeta, TextAnchor.MiddleLeft);
        float tw = Measure(small, dl);
        IconAt(new Rect(x, y + 1f, 12f, 12f), Icon.Download, CardMeta);
        Label(new Rect(x + 15f, y - 2f, tw + 4f, Gap), dl, small);
        return 15f + tw + 12f;
    }

    /// <summary>Kurze Zahl: 950, 1.2k, 12k, 3.4M.</summary>
    private static string CompactNum(int n)
    {
        var inv = CultureInfo.InvariantCulture;
        if (n < 1000) return n.ToString(inv);
        if (n < 10_000) return (n / 1000f).ToString("0.#", inv) + "k";
        if (n < 1_000_000) return (n / 1000).ToString(inv) + "k";
        return (n / 1_000_000f).ToString(n < 10_000_000 ? "0.#" : "0", inv) + "M";
    }

    /// <summary>
    /// Hinweis für Inhalte, die nur in einer Karte (oder einem NPC-Paket, Item-Ordner) stecken:
    /// woher sie kommen und warum hier nichts zu verwalten ist. Gibt die Höhe zurück.
    /// </summary>
    private float ReadOnlyHint(float x, float y, float w, string fromMap, string why, string fromKind)
    {
        float top = y;
        string from = fromKind == "npc" ? Loc.Tr("Aus dem NPC-Paket", "From the NPC package")
                    : fromKind == "item" ? Loc.Tr("Aus dem Item", "From the item")
                    : Loc.Tr("Aus der Karte", "From the map");
        Caps(new Rect(x, y, w, 16f), from);
        y += 20f;
        Label(new Rect(x, y, w, 22f), "<b>" + TerminalText.Esc(fromMap ?? "") + "</b>", St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft));
        y += 28f;
        var body = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true);
        float h = Height(body, why, w);
        Label(new Rect(x, y, w, h), why, body);
        y += h + 12f;
        return y - top;
    }

    /// <summary>Abschnitt „Verwendet“: die Kacheln der verwendeten 3D-Assets, Items und NPCs, sonst der Leertext. Gibt die Höhe zurück.</summary>
    private float UsedSection(float x, float y, float w, List<MapContents.Use> uses, string empty)
    {
        float top = y;
        Label(new Rect(x, y, w, 30f), Loc.Tr("VERWENDET", "USES"), St(F.Title, 20, Ws.Text, TextAnchor.MiddleLeft));
        y += 40f;
        if (uses == null || uses.Count == 0)
        {
            Label(new Rect(x, y, w, 22f), empty, St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft));
            y += 26f;
        }
        else y += Grid(x, y, w, uses, UsedCard, Cols(w, 190f));
        y += 24f;
        return y - top;
    }

    /// <summary>Eine Zeile Schlüssel (gedämpft) und Wert in zwei Spalten.</summary>
    private void KeyRow(float x, float y, float kw, float vw, string key, string value)
    {
        Label(new Rect(x, y, kw, 24f), key, St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft));
        Label(new Rect(x + kw, y, vw, 24f), value, St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft));
    }

    /// <summary>
    /// Schaltet einen Filterwert des Lobby-Browsers um. Sind danach alle Werte aus
    /// <paramref name="all"/> gewählt, filtert das nichts mehr – die Auswahl wird geleert.
    /// </summary>
    private void ToggleSetItem(HashSet<string> set, string item, params string[] all)
    {
        if (!set.Remove(item)) set.Add(item);
        if (all.Length > 0 && all.All(set.Contains)) set.Clear();
        // A changed filter can shrink the list, so the browser starts again on its first page.
        _lbbPage = 0;
    }

    /// <summary>Schließt den Kartenbrowser der Lobby; aus der Show geöffnet, geht es zurück zum Show-Reiter.</summary>
    private void ClosePicker()
    {
        _lbPick = false;
        _scroll = Vector2.zero;
        if (_lbbShowMode) _lobbyRightTab = 2;
        _lbbShowMode = false;
    }

    /// <summary>Durchsuchen mit einem Suchbegriff (etwa einem angeklickten Schlagwort).</summary>
    private void BrowseSearch(string q)
    {
        _search = q;
        // History first, so Back returns to the page the search came from.
        PushHistory();
        _page = Page.Browse;
        _map = null;
        _asset = null;
        _item = null;
        _scroll = Vector2.zero;
    }
}
