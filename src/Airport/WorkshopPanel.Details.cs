/*
 * Draws the detail page of one workshop map as two columns and returns the height used, so the
 * caller can size its scroll area. Entries that exist only online are handed off to
 * DrawRemoteDetail. The left column runs from title and badges through screenshot, description,
 * route or height profile, content counts and used assets. The right column starts level with the
 * screenshot and stacks the action box, update and rating boxes, the detail rows, tags and the
 * owner's management and publish boxes. Every button action is wrapped in a lambda passed to
 * Later, which captures the entry, id or folder it needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace LorviNex.Airport
{
    /// <summary>Kartendetails.</summary>
    internal sealed partial class WorkshopPanel
    {
        /// <summary>
        /// Takes the left edge, top and full width, and returns the lower bottom edge of the two
        /// columns.
        /// </summary>
        private float DrawMapDetail(float x, float y, float w)
        {
            // Everything below reads the entry through the local m, including the lines after the
            // tag callback that sets _map to null.
            WorkshopLibrary.Entry m = _map;
            if (m.OnlineOnly)
                return DrawRemoteDetail(x, y, w, m.Remote, m.Thumb);
            // The right column gets 31% of the width, clamped to 320–440 px; for w = 1200 that is
            // 372, for w = 900 it is clamped up to 320.
            float gallery = Mathf.Clamp(w * 0.31f, 320f, 440f);
            // The 28 px gutter matches the rx offset used for the right column; for w = 1200,
            // content = 1200 − 372 − 28 = 800.
            float content = w - gallery - 28f;
            Label(new Rect(x, y, content, 48f), TerminalText.Esc(m.Title), St(F.Title, 40, Ws.Text));
            y += 50f;
            float bx = x;
            // An empty author falls back to a localised "unknown", and either value is passed
            // through TerminalText.Esc before it goes between the <b> tags.
            string author = TerminalText.Esc(m.Author.Length > 0 ? m.Author : Loc.Tr("unbekannt", "unknown"));
            string byLine = Loc.Tr("von <b>" + author + "</b>", "by <b>" + author + "</b>");
            // The by-line is measured with the same style it is drawn in, plus 14 px of padding,
            // so the first badge starts just after the text.
            float aw = Measure(St(F.Body, 14, Ws.Muted, TextAnchor.UpperLeft), byLine) + 14f;
            Label(new Rect(bx, y, aw, 22f), byLine, St(F.Body, 14, Ws.Muted));
            bx += aw;
            // Each badge call's return value plus a 6 px gap advances bx, so badges line up left
            // to right and skip any that are empty.
            if (m.Category.Length > 0)
                bx += Badge(bx, y + 1f, WorkshopLibrary.DisplayCategory(m.Category).ToUpperInvariant(),
                    CategoryColor(m.Category), false) + 6f;
            if (m.Difficulty.Length > 0)
                bx += Badge(bx, y + 1f, WorkshopLibrary.DisplayDifficulty(m.Difficulty).ToUpperInvariant(),
                    Ws.Difficulty(m.Difficulty), true) + 6f;
            // When OnlineChanged is set the badge is red and the last flag is false; otherwise it
            // is green with the flag true.
            if (m.Online != null)
                bx += Badge(bx, y + 1f, m.OnlineBadge.ToUpperInvariant(),
                    m.OnlineChanged ? Ws.Red : Ws.Green, !m.OnlineChanged) + 6f;
            if (m.Downloaded)
            {
                // Shows "YOURS · ONLINE" only when the remote record is marked Mine, and
                // OnlineLabel otherwise.
                bx += Badge(bx, y + 1f, m.Remote != null && m.Remote.Mine
                    ? Loc.Tr("DEINE · ONLINE", "YOURS · ONLINE") : OnlineLabel, Ws.Blue, true) + 6f;
                bx += IconBadge(bx, y + 1f, DownloadedLabel, Ws.Green, Icon.Check) + 6f;
                if (m.Outdated)
                    bx += IconBadge(bx, y + 1f, UpdateLabel, Ws.Accent, Icon.Download) + 6f;
                if (m.Remote != null && m.Remote.Private)
                    bx += Badge(bx, y + 1f, Loc.Tr("PRIVAT", "PRIVATE"), Ws.Red, true) + 6f;
            }
            // Moves below the badge strip; both columns take their top from y after this block.
            y += 36f;
            // Der eigene Stand steht direkt unter der Leiste – das will man
            // nicht erst am unteren Spaltenende suchen.
            if (m.Downloaded)
            {
                // The online revision is appended only when the copy is outdated and a remote
                // record exists to read it from.
                string own = m.LocalLine
                    + (m.Outdated && m.Remote != null ? Loc.Tr($" · online: Rev. {m.Remote.Rev}", $" · online: rev {m.Remote.Rev}") : "");
                // The width leaves 190 px free for the 180 px folder button on the right plus a 10
                // px gap.
                Label(new Rect(x, y - 6f, content - 190f, 24f), TerminalText.Esc(own),
                    St(F.Body, 13, m.Outdated ? Ws.Accent : Ws.Muted));
                if (Button(new Rect(x + content - 180f, y - 8f, 180f, 30f),
                    Loc.Tr("Ordner öffnen", "Open folder"), Btn.Ghost, Icon.Folder, size: 13))
                {
                    // The folder path is copied into a local string, so the lambda holds that path
                    // rather than the entry.
                    string dir = m.Dir;
                    Later(() => OpenFolder(dir));
                }
                // Because ry is later set from y, this extra line pushes both columns down by the
                // same 32 px.
                y += 32f;
            }
            // h tracks the left column from here on, while y stays fixed as the right column's
            // start.
            float h = y;
            // The screenshot is 16:9; for content = 800 it is 450 px tall.
            Rect shot = new Rect(x, h, content, Mathf.Round(content * 9f / 16f));
            Shadow(shot, 14f, 1.4f, 5f);
            Image(shot, MapImage(m), 14f, ScaleMode.ScaleAndCrop, 1f);
            // The thumbnail hint appears only when there is no thumbnail, ThumbStamp is zero and
            // the map is not a download.
            if (m.Thumb == null && m.ThumbStamp == 0 && !m.Downloaded)
                Label(new Rect(shot.x + 16f, shot.yMax - 34f, shot.width - 32f, 24f),
                    Loc.Tr("Vorschaubild: im Editor unter „Karte“ aus der aktuellen Ansicht aufnehmen", "Thumbnail: take one from the current view in the editor’s “Map” tab"),
                    St(F.Hand, 16, new Color(1, 1, 1, 0.85f)));
            // The 28 px gap follows the bottom of the screenshot, not a fixed height.
            h = shot.yMax + 28f;
            Label(new Rect(x, h, content, 30f), Loc.Tr("BESCHREIBUNG", "DESCRIPTION"), St(F.Title, 20, Ws.Text));
            h += 36f;
            // Order of preference: a map.json load error, then the description, then a plain "no
            // description" for downloads, then for own maps a prompt pointing at "Edit details".
            string desc = m.LoadError != null
                ? TerminalText.Err(Loc.Tr("map.json nicht lesbar: ", "Can’t read map.json: ") + TerminalText.Esc(m.LoadError))
                : m.Description.Length > 0 ? TerminalText.Esc(m.Description)
                : m.Downloaded
                    ? Loc.Tr("<i>Keine Beschreibung.</i>", "<i>No description.</i>")
                    : Loc.Tr("<i>Keine Beschreibung. Über „Angaben bearbeiten“ eintragen.</i>", "<i>No description yet. Add one with “Edit details”.</i>");
            GUIStyle prose = St(F.Body, 15, Ws.Text, TextAnchor.UpperLeft, wrap: true);
            // The wrapped text height is measured at the column width so the next section starts
            // right below it, however long the description is.
            float dh = Height(prose, desc, content);
            Label(new Rect(x, h, content, dh), desc, prose);
            h += dh + 30f;
            // Biome haben keine Route – sie zeigen ihr Höhenprofil.
            if (m.IsBiome)
            {
                // A profile needs at least two points to be charted; null or a single point gets
                // the placeholder text.
                List<float?> prof = LocalBiomeProfile(m.Dir);
                // BiomeProfileChart returns the height it used, which is added to h together with
                // a 12 px gap.
                if (prof != null && prof.Count > 1)
                    h += BiomeProfileChart(new Rect(x, h, content, 130f), prof, m.BiomeSize) + 12f;
                else
                {
                    Label(new Rect(x, h, content, 22f), Loc.Tr("Noch kein Höhenprofil – im Editor unter Karte › Biom „Fertig rechnen“.", "No height profile yet – in the editor, Map › Biome › “Finish biome”."), STiny);
                    h += 30f;
                }
            }
            else
            {
                Label(new Rect(x, h, content - 200f, 30f), Loc.Tr("ROUTE", "ROUTE"), St(F.Title, 20, Ws.Text));
                // The route button needs the same four conditions as the owner box further down:
                // workshop mode, not a guest view, no load error, not downloaded.
                if (Workshop && !GuestView && m.LoadError == null && !m.Downloaded
                    && Button(new Rect(x + content - 180f, h, 180f, 32f),
                        Loc.Tr("Route bearbeiten", "Edit route"), Btn.Secondary, Icon.Pencil, size: 14))
                {
                    // The entry is copied into a local before it is captured by the lambda.
                    WorkshopLibrary.Entry me = m;
                    Later(() => OpenRouteEditor(me));
                }
                h += 42f;
                // The route is drawn in a fixed 150 px panel, inset by 24 px horizontally and 20
                // px vertically, giving a 110 px drawing area.
                Rect route = new Rect(x, h, content, 150f);
                Fill(route, Ws.Panel, 12f);
                DrawRoute(new Rect(route.x + 24f, route.y + 20f, route.width - 48f, 110f), m.Base, false);
                h = route.yMax + 12f;
            }
            // Biomes show their own kind line; other maps show the kind derived from m.Base plus
            // the escaped plan text.
            Label(new Rect(x, h, content, 20f),
                m.IsBiome ? BiomeKindLine(m) : Loc.Tr("Kind der Karte: ", "Kind of map: ") + KindLabel(KindOf(m.Base)) + "  ·  " + TerminalText.Esc(m.Plan), STiny);
            h += 34f;
            Label(new Rect(x, h, content, 30f), Loc.Tr("INHALT", "CONTENTS"), St(F.Title, 20, Ws.Text));
            h += 40f;
            // Four count tiles, drawn left to right in this order.
            var blocks = new List<(Icon icon, int count, string name)>
            {
                (Icon.Mountain, m.Terrain, Loc.Tr("Gelände", "Terrain")), (Icon.Cube, m.Props, Loc.Tr("Objekte", "Objects")),
                (Icon.Layers, m.Scatters, Loc.Tr("Flächen", "Areas")), (Icon.Flame, m.Hazards, Loc.Tr("Gefahren", "Hazards")),
            };
            // Three 14 px gaps are shared by four tiles; for content = 800 each tile is (800 − 42)
            // / 4 = 189.5 px wide.
            float bw = (content - 3 * 14f) / 4f;
            for (int i = 0; i < blocks.Count; i++)
            {
                // Tile i starts at x + i·(bw + 14); with bw = 189.5 the third tile (i = 2) starts
                // at x + 407.
                Rect b = new Rect(x + i * (bw + 14f), h, bw, 74f);
                Fill(b, Ws.Panel, 12f);
                IconAt(new Rect(b.x + 16f, b.y + 21f, 32f, 32f), blocks[i].icon, Ws.Accent);
                Label(new Rect(b.x + 60f, b.y + 12f, bw - 70f, 30f),
                    blocks[i].count.ToString(),
                    St(F.Title, 26, Ws.Text));
                Label(new Rect(b.x + 60f, b.y + 42f, bw - 70f, 20f), blocks[i].name,
                    St(F.Body, 12, Ws.Muted));
            }
            // Advances past the 74 px tile row.
            h += 74f;
            // Both the counter and the card grid below come from this one list.
            List<MapContents.Use> uses = MapContents.For(m);
            h += 30f;
            Label(new Rect(x, h, content, 30f), Loc.Tr("VERWENDETE ASSETS, ITEMS & NPCS", "ASSETS, ITEMS & NPCS USED"), St(F.Title, 20, Ws.Text));
            if (uses.Count > 0)
            {
                // Assets are whatever is neither item nor NPC: with 10 uses, 3 items and 2 NPCs,
                // assetN = 10 − 3 − 2 = 5.
                int npcN = uses.Count(u => u.IsNpc), itemN = uses.Count(u => u.IsItem), assetN = uses.Count - itemN - npcN;
                // Drawn at the same h as the heading and right-aligned, so the counts sit on the
                // heading row.
                Label(new Rect(x, h, content, 30f), Loc.Tr($"{assetN} 3D-Assets · {itemN} Items · {npcN} NPCs", $"{assetN} 3D assets · {itemN} items · {npcN} NPCs"), St(F.Body, 12, Ws.Muted, TextAnchor.MiddleRight));
            }
            h += 40f;
            // With no uses a single line replaces the grid; otherwise Grid returns the height it
            // used, with columns computed from a 190 px minimum card width.
            if (uses.Count == 0)
            {
                Label(new Rect(x, h, content, 22f), Loc.Tr("Diese Karte nutzt keine eigenen 3D-Assets, Items oder NPCs.", "This map doesn’t use any custom 3D assets, items or NPCs."),
                    St(F.Body, 13, Ws.Muted));
                h += 26f;
            }
            else
                h += Grid(x, h, content, uses, UsedCard, Cols(content, 190f));
            // Überflüssige Dateien werden nie hochgeladen; der Hinweis meldet
            // sie und bietet das Aufräumen an.
            int unused = MapContents.UnusedFiles;
            // The count is a property on MapContents rather than on m, read after
            // MapContents.For(m) has run for this entry.
            if (unused > 0)
            {
                // Clean-up is offered under the same conditions as editing: own workshop map, not
                // a guest view, readable, not downloaded.
                bool can = Workshop && !GuestView && m.LoadError == null && !m.Downloaded;
                h += 8f;
                // The text narrows by 150 px only when the 140 px button is drawn beside it.
                Label(new Rect(x, h, content - (can ? 150f : 0f), 30f),
                    Loc.Tr($"{unused} ungenutzte Dateien im Kartenordner (models/, items/) – werden nicht hochgeladen", $"{unused} unused files in the map folder (models/, items/) – not uploaded"),
                    St(F.Body, 12, Ws.Muted, wrap: true));
                if (can && Button(new Rect(x + content - 140f, h, 140f, 30f),
                    Loc.Tr("Aufräumen", "Clean up"), Btn.Ghost, Icon.Trash, size: 13))
                {
                    WorkshopLibrary.Entry me = m;
                    Later(() => CleanUnused(me));
                }
                h += 36f;
            }
            // Rechte Spalte: Aktion, dann Angaben.
            float rx = x + content + 28f;
            // The right column starts at y, level with the top of the screenshot.
            float ry = y;
            float aside = gallery;
            float topY = ry;
            // BoxBg and BoxEnd are paired by the key "mapact"; BoxEnd gets the start height and
            // the final ry, so the box grows with whatever branch is drawn.
            BoxBg("mapact", rx, ry, aside, radius: 12f);
            ry += 20f;
            float iw = aside - 40f;
            // Three cases: no departure possible (hint only), multiplayer lobby, or solo play and
            // editing.
            if (!CanDepart)
            {
                Label(new Rect(rx + 20f, ry, iw, 40f),
                    Loc.Tr("Spielen und Bearbeiten gibt es im Hauptmenü und am Flughafen-Terminal.", "Playing and editing is possible from the main menu and at the airport terminal."),
                    St(F.Body, 13, Ws.Muted, TextAnchor.UpperLeft, wrap: true));
                ry += 44f;
            }
            else if (LobbyStart.Multiplayer)
            {
                // A guest-locked terminal counts as a guest; only the host checks the lobby map,
                // and only a guest checks whether the map may be suggested.
                bool host = !TerminalGuard.GuestLocked;
                bool isLobby = host && LobbyStart.IsLobbyMapCached(m.Id);
                bool canOffer = !host && CanSuggest(m);
                if (!host)
                {
                    // The suggest button is always drawn for guests but is enabled only when
                    // canOffer is true.
                    if (Button(new Rect(rx + 20f, ry, iw, 54f),
                        Loc.Tr("DEM HOST VORSCHLAGEN", "SUGGEST TO HOST"), Btn.Blue, Icon.Spark, canOffer, 19, true))
                    {
                        WorkshopLibrary.Entry me = m;
                        Later(() => SuggestToHost(me.Title, me.Author));
                    }
                }
                else if (Button(new Rect(rx + 20f, ry, iw, 54f),
                    isLobby ? Loc.Tr("LOBBYKARTE ✓", "LOBBY MAP ✓") : Loc.Tr("FÜR DIE LOBBY WÄHLEN", "CHOOSE FOR LOBBY"), Btn.Blue,
                    isLobby ? Icon.Check : Icon.Play, true, 19, true))
                {
                    WorkshopLibrary.Entry me = m;
                    // isLobby is captured as it was when drawn, so a click on "LOBBY MAP ✓" calls
                    // GoLobbyMine and any other click calls ChooseForLobby.
                    Later(() =>
                    {
                        if (isLobby) GoLobbyMine();
                        else ChooseForLobby(me);
                    });
                }
                ry += 62f;
                // Host, guest who may suggest, and guest who may not each get their own
                // explanation; the last says the map is not public online.
                string lobbyLine = host
                    ? Loc.Tr("Gestartet wird unter MEHRSPIELER › Meine Lobby › RUNDE STARTEN – alle spielen dieselbe Karte. Bearbeiten nur allein (Workshop-Solo).", "Rounds start under MULTIPLAYER › My lobby › START ROUND – everyone plays the same map. Editing only on your own (Workshop solo).")
                    : canOffer
                        ? Loc.Tr("Nur der Gastgeber wählt die Lobbykarte. Dein Vorschlag erscheint für alle im Chat.", "Only the host picks the lobby map. Your suggestion shows up in the chat for everyone.")
                        : Loc.Tr("Nur der Gastgeber wählt die Lobbykarte. Diese Karte ist nicht öffentlich online – der Host könnte sie nicht laden.", "Only the host picks the lobby map. This map isn’t public online – the host couldn’t download it.");
                GUIStyle lobbyStyle = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, wrap: true);
                // The wrapped height is measured so the next block follows the text.
                float lh = Height(lobbyStyle, lobbyLine, iw);
                Label(new Rect(rx + 20f, ry, iw, lh), lobbyLine, lobbyStyle);
                ry += lh + 8f;
            }
            else
            {
                // The play button exists only when Departure is set; InAirport switches its
                // caption between departing and solo play.
                if (Departure)
                {
                    if (Button(new Rect(rx + 20f, ry, iw, 54f),
                        InAirport ? Loc.Tr("ABFLUG – SPIELEN", "DEPART – PLAY") : Loc.Tr("SOLO SPIELEN", "PLAY SOLO"), Btn.Blue, Icon.Play, true, 19, true))
                    {
                        string id = m.Id;
                        Later(() => Fly(id, "play"));
                    }
                    ry += 62f;
                }
                // Without a play button above it, the edit button becomes the primary style.
                if (Workshop && !m.Downloaded)
                {
                    if (Button(new Rect(rx + 20f, ry, iw, 44f),
                        Loc.Tr("Im Editor bearbeiten", "Edit in the editor"), Departure ? Btn.Secondary : Btn.Primary, Icon.Wrench, size: 15))
                    {
                        string id = m.Id;
                        Later(() => Fly(id, "edit"));
                    }
                    ry += 52f;
                }
                // In edit mode an extra test-flight button starts the same "play" flight.
                if (_mode == "edit")
                {
                    if (Button(new Rect(rx + 20f, ry, iw, 40f),
                        Loc.Tr("Probeflug – so spielen", "Test flight – play it"), Btn.Secondary, Icon.Play, size: 14))
                    {
                        string id = m.Id;
                        Later(() => Fly(id, "play"));
                    }
                    ry += 48f;
                }
                string flight = InAirport
                    ? Loc.Tr("Der Gastgeber entscheidet – Mitspieler fliegen mit.", "The host decides – everyone else flies along.")
                    : Loc.Tr("Allein, direkt auf die Insel. Mit Freunden: MEHRSPIELER › Lobby erstellen.", "On your own, straight to the island. With friends: MULTIPLAYER › Create lobby.");
                GUIStyle iStyle = St(F.Hand, 15, Ws.Muted, TextAnchor.UpperLeft, wrap: true);
                // At least 20 px is reserved even if the measured text is shorter.
                float ih = Mathf.Max(20f, Height(iStyle, flight, iw));
                Label(new Rect(rx + 20f, ry, iw, ih), flight, iStyle);
                ry += ih + 6f;
            }
            // Downloads get a divider, the update block, a play-only note and, outside guest view,
            // a remove button.
            if (m.Downloaded)
            {
                Fill(new Rect(rx + 20f, ry, iw, 1f), Ws.LineSoft, 0f);
                ry += 12f;
                // DrawNetUpdate returns the new ry itself, so it is assigned rather than added.
                ry = DrawNetUpdate("map", m.Remote, m.Outdated, m.NetRev, m.Dir,
                    m.NetCid, rx + 20f, ry, iw);
                string got = Loc.Tr("Heruntergeladen – nur zum Spielen. Bearbeiten und Veröffentlichen kann nur der Autor mit seiner eigenen Kopie.", "Downloaded – play only. Only the author can edit or publish it, from their own copy.");
                GUIStyle gStyle = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, wrap: true);
                float gh = Height(gStyle, got, iw);
                Label(new Rect(rx + 20f, ry, iw, gh), got, gStyle);
                ry += gh + 6f;
                if (!GuestView)
                {
                    if (Button(new Rect(rx + 20f, ry, iw, 36f),
                        Loc.Tr("Download entfernen", "Remove download"), Btn.Ghost, Icon.Trash, size: 14))
                    {
                        WorkshopLibrary.Entry me = m;
                        Later(() => AskDeleteMap(me));
                    }
                    ry += 44f;
                }
            }
            // 8 px of bottom padding is included in the box before BoxEnd closes it.
            ry += 8f;
            BoxEnd("mapact", topY, ry);
            ry += 16f;
            // The remote box is only shown for downloads that still have a remote record; its
            // height is added.
            if (m.Downloaded && m.Remote != null)
                ry += ModRemoteBox(rx, ry, aside, m.Remote);
            // Online-Aktionen sind auch vor dem Download da – sonst wäre das
            // Bewerten ausgerechnet dort unerreichbar, wo es am meisten zählt.
            ry += OnlineRatingBox("maprate", rx, ry, aside, m.Remote, m.Online != null || m.Downloaded) + 16f;
            // iy marks the top of the detail rows, and the InfoBox height is added to it below.
            float iy = ry;
            // The revision row shows NetRev, with the online revision beside it when known, for
            // downloads, and Revision for local maps.
            var rows = new List<(string, string)>
            {
                (Loc.Tr("Autor", "Author"), TerminalText.Esc(m.Author.Length > 0 ? m.Author : "–")),
                (Loc.Tr("Kategorie", "Category"), m.IsBiome ? Loc.Tr("Biom", "Biome") + " " + TerminalText.Esc(m.BiomeSize) : m.Category.Length > 0 ? TerminalText.Esc(WorkshopLibrary.DisplayCategory(m.Category)) : "–"),
                (Loc.Tr("Schwierigkeit", "Difficulty"), m.Difficulty.Length > 0 ? TerminalText.Esc(WorkshopLibrary.DisplayDifficulty(m.Difficulty)) : "–"),
                (Loc.Tr("Erstellt", "Created"), Date(m.Created)),
                (Loc.Tr("Aktualisiert", "Updated"), DateTimeText(m.Modified)),
                (Loc.Tr("Revision", "Revision"), m.Downloaded ? m.Remote != null ? Loc.Tr($"{m.NetRev} (online: {m.Remote.Rev})", $"{m.NetRev} (online: {m.Remote.Rev})") : m.NetRev.ToString() : m.Revision.ToString())
            };
            // Downloads show their online id, taken from Remote and falling back to NetOnlineId;
            // local maps show their folder id in this row.
            rows.Add((m.Downloaded ? Loc.Tr("Online-ID", "Online ID") : Loc.Tr("Ordner", "Folder"),
                TerminalText.Esc(m.Downloaded ? m.Remote?.Id ?? m.NetOnlineId : m.Id)));
            // For downloads a "Folder" row is appended after the online id; otherwise an empty
            // array is concatenated and the list is unchanged.
            ry = iy + InfoBox("mapinfo", rx, ry, aside, Loc.Tr("Angaben", "Details"),
                rows.Concat(m.Downloaded ? new[] { (Loc.Tr("Ordner", "Folder"), TerminalText.Esc(m.Id)) } : new (string, string)[0]).ToList()) + 16f;
            // Tags unter den Angaben.
            float tagsH = TagsBox("maptags", rx, ry, aside, m.Tags, t =>
            {
                // Clicking a tag replaces the whole filter with that one tag and clears the search
                // text.
                _mapFilter.Clear();
                _mapFilter.Tags.Add(t);
                _search = "";
                // PushHistory runs while _page and _map still describe this detail view.
                PushHistory();
                // Switching to Browse, dropping the selected map and resetting the scroll position
                // make the next frame draw the filtered list from the top.
                _page = Page.Browse; _map = null; _scroll = Vector2.zero;
            });
            // A return of zero adds no gap.
            if (tagsH > 0f) ry += tagsH + 16f;
            // The owner box and publish box use the same four conditions as the edit and clean-up
            // buttons.
            if (Workshop && !GuestView && m.LoadError == null && !m.Downloaded)
            {
                float boxTop = ry;
                BoxBg("mapown", rx, ry, aside, radius: 12f);
                ry += Gap;
                Caps(new Rect(rx + 20f, ry, iw, 16f), m.Mine ? Loc.Tr("Deine Karte", "Your map") : Loc.Tr("Verwalten", "Manage"));
                ry += 26f;
                if (Button(new Rect(rx + 20f, ry, iw, 38f),
                    Loc.Tr("Angaben bearbeiten", "Edit details"), Btn.Secondary, Icon.Pencil, size: 14))
                {
                    WorkshopLibrary.Entry me = m;
                    Later(() => OpenMapMeta(me));
                }
                // The row step stays 46 px; the step after the route button is applied even for
                // biomes.
                ry += 46f;
                // Biome haben keine Route.
                if (!m.IsBiome && Button(new Rect(rx + 20f, ry, iw, 38f),
                    Loc.Tr("Route bearbeiten", "Edit route"), Btn.Secondary, Icon.Map, size: 14))
                {
                    WorkshopLibrary.Entry me = m;
                    Later(() => OpenRouteEditor(me));
                }
                ry += 46f;
                if (Button(new Rect(rx + 20f, ry, iw, 38f),
                    Loc.Tr("Kartenordner öffnen", "Open map folder"), Btn.Ghost, Icon.Folder, size: 14))
                {
                    string dir = m.Dir;
                    Later(() => OpenFolder(dir));
                }
                ry += 46f;
                if (Button(new Rect(rx + 20f, ry, iw, 38f),
                    Loc.Tr("Karte löschen (Papierkorb)", "Delete map (to trash)"), Btn.Ghost, Icon.Trash, size: 14))
                {
                    WorkshopLibrary.Entry me = m;
                    Later(() => AskDeleteMap(me));
                }
                // 50 px instead of 46 adds the bottom padding before BoxEnd.
                ry += 50f;
                BoxEnd("mapown", boxTop, ry);
                ry += 16f;
                float pubTop = ry;
                BoxBg("mappub", rx, ry, aside, radius: 12f);
                ry += Gap;
                // DrawPublish returns the new ry, so it replaces the value rather than adding to
                // it.
                ry = DrawPublish(m, rx + 20f, ry, iw);
                ry += 8f;
                BoxEnd("mappub", pubTop, ry);
                ry += 16f;
            }
            // Die längere Spalte entscheidet.
            return Mathf.Max(h, ry);
        }
    }
}
