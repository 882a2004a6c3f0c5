/*
 * Shows the workshop statistics page from the figures held in ModStats. MsBuild turns the current
 * numbers into cached tiles and table rows, rebuilding only when ModStats.Version or Loc.Version
 * changes, so the strings are not rebuilt on every frame. DrawModStats is the entry point. It
 * shows a loading or error row until data is loaded, then builds the cache and draws the summary
 * tiles, the expedition section, the live lobbies, the per-type table and the most played maps
 * from top to bottom. The helper draw methods return the height they used so the caller can
 * advance y; the refresh button queues its work through Later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LorviNex.Online;
namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>
        /// Fills _msTiles, _msKinds and, through MsBuildExpeditions, the expedition lists.
        /// DrawModStats calls it only after ModStats.Loaded is true.
        /// </summary>
        private void MsBuild()
        {
            // Both versions must match to skip the rebuild, so a language switch rebuilds every
            // localized string even when no new data has arrived.
            if (_msVersion == ModStats.Version && _msLoc == Loc.Version) return;
            _msVersion = ModStats.Version;
            _msLoc = Loc.Version;
            _msTiles.Clear();
            // When there is no "map" entry, a freshly constructed Kind is used instead, so the
            // first tile is still drawn.
            var map = ModStats.Contents.TryGetValue("map", out var m) ? m : new ModStats.Kind();
            _msTiles.Add(new StatTile { Label = Loc.Tr("Karten online", "Maps online"), Value = Num(map.Active), Icon = Icon.Map, Tint = Ws.Accent,
                Sub = Loc.Tr(Num(map.Public) + " öffentlich · " + Num(map.Private) + " privat", Num(map.Public) + " public · " + Num(map.Private) + " private") });
            _msTiles.Add(new StatTile { Label = Loc.Tr("Spieler (Konten)", "Players (accounts)"), Value = Num(ModStats.Users), Icon = Icon.Person, Tint = Ws.Blue,
                Sub = Loc.Tr(Num(ModStats.Active24h) + " aktiv in 24 h · " + Num(ModStats.Active7d) + " in 7 Tagen", Num(ModStats.Active24h) + " active in 24 h · " + Num(ModStats.Active7d) + " in 7 days") });
            // Only the English subline chooses between singular and plural by count (1 →
            // "player"); the German text uses "Spieler" either way.
            _msTiles.Add(new StatTile { Label = Loc.Tr("Map-Loads (Plays)", "Map loads (plays)"), Value = Num(ModStats.Plays), Icon = Icon.Play, Tint = Ws.Green,
                Sub = Loc.Tr(Num(ModStats.PlaysSolo) + " solo · " + Num(ModStats.PlaysLobby) + " Lobby · " + Num(ModStats.Players) + " Spieler · " + Num(ModStats.Starts24h) + " in 24 h", Num(ModStats.PlaysSolo) + " solo · " + Num(ModStats.PlaysLobby) + " lobby · " + Num(ModStats.Players) + " " + (ModStats.Players == 1 ? "player" : "players") + " · " + Num(ModStats.Starts24h) + " in 24 h") });
            _msTiles.Add(new StatTile { Label = Loc.Tr("Live-Lobbys", "Live lobbies"), Value = Num(ModStats.Lobbies.Count), Icon = Icon.Flag, Tint = Ws.Red,
                Sub = Loc.Tr(Num(ModStats.LobbiesPublic) + " öffentlich · " + Num(ModStats.LobbiesPrivate) + " privat · " + Num(ModStats.LobbyPlayers) + " Spieler", Num(ModStats.LobbiesPublic) + " public · " + Num(ModStats.LobbiesPrivate) + " private · " + Num(ModStats.LobbyPlayers) + " players") });
            // This tile is conditional, so the summary holds 8 or 9 tiles. MsTiles therefore lays
            // 9 out as three rows of 3 and 8 as two rows of 4 on wide layouts.
            if (ModStats.HasExpeditions)
                _msTiles.Add(new StatTile { Label = Loc.Tr("Expeditionen", "Expeditions"), Value = Num(ModStats.Exp.Runs), Icon = Icon.Mountain, Tint = Ws.Accent,
                    Sub = Loc.Tr(Num(ModStats.Exp.Solo) + " solo · " + Num(ModStats.Exp.Lobby) + " Lobby · " + Num(ModStats.Exp.Players) + " Spieler · " + Num(ModStats.Exp.Runs24h) + " in 24 h",
                        Num(ModStats.Exp.Solo) + " solo · " + Num(ModStats.Exp.Lobby) + " lobby · " + Num(ModStats.Exp.Players) + " players · " + Num(ModStats.Exp.Runs24h) + " in 24 h") });
            _msTiles.Add(new StatTile { Label = Loc.Tr("Dateigröße gesamt", "Total file size"), Value = ByteText.Size(ModStats.LatestBytes), Icon = Icon.Folder, Tint = Ws.Accent,
                Sub = Loc.Tr("neueste Revisionen · mit allen älteren " + ByteText.Size(ModStats.RevisionBytes), "latest revisions · with all older ones " + ByteText.Size(ModStats.RevisionBytes)) });
            _msTiles.Add(new StatTile { Label = Loc.Tr("Speicher auf dem Server", "Storage on the server"), Value = ByteText.Size(ModStats.StoredBytes), Icon = Icon.Layers, Tint = Ws.Blue,
                Sub = Loc.Tr(Num(ModStats.Files) + " Dateien · " + Num(ModStats.Revisions) + " Revisionen · komprimiert", Num(ModStats.Files) + " files · " + Num(ModStats.Revisions) + " revisions · compressed") });
            _msTiles.Add(new StatTile { Label = Loc.Tr("Downloads", "Downloads"), Value = Num(ModStats.Downloads), Icon = Icon.Download, Tint = Ws.Green,
                Sub = Loc.Tr("Workshop und Lobby, je Spieler und Inhalt einmal", "workshop and lobby, once per player and content") });
            _msTiles.Add(new StatTile { Label = Loc.Tr("Ersteller", "Creators"), Value = Num(ModStats.Creators), Icon = Icon.User, Tint = Ws.Red,
                Sub = Loc.Tr(Num(ModStats.New7d) + " neue Konten in 7 Tagen · " + Num(ModStats.UsersBanned) + " gesperrt", Num(ModStats.New7d) + " new accounts in 7 days · " + Num(ModStats.UsersBanned) + " banned") });
            // Rows follow the order of ModStats.Kinds. A kind with no entry in Contents is
            // skipped, so the table may have fewer rows than there are kinds.
            _msKinds.Clear();
            foreach (var k in ModStats.Kinds)
            {
                if (!ModStats.Contents.TryGetValue(k, out var c)) continue;
                // The size column uses the second item of the Latest aggregate and shows a dash
                // when that kind has no aggregate.
                string size = ModStats.Latest.TryGetValue(k, out var agg) ? ByteText.Size(agg.Item2) : "–";
                // Six cells per row, in the same order as the six headers DrawModStats passes to
                // MsTable. The "hidden" cell adds pending items to hidden ones.
                _msKinds.Add(new[] { MsKindLabel(k), Num(c.Public), Num(c.Private), Num(c.Hidden + c.Pending), Num(c.Removed), size });
            }
            // The expedition lists are rebuilt under the same version guard as the tiles above.
            MsBuildExpeditions();
        }
        /// <summary>
        /// Biomes and published expeditions get their own labels here; every other kind falls
        /// through to MfKindLabel.
        /// </summary>
        private static string MsKindLabel(string k) => k == "biome" ? Loc.Tr(BiomeCat, "Biomes")
            : k == "expedition" ? Loc.Tr("Expeditionen (veröffentlicht)", "Expeditions (published)") : MfKindLabel(k);
        /// <summary>
        /// Keeps at most one decimal and drops a trailing zero, e.g. 2.46 → "2.5" and 2.0 → "2".
        /// The German text is formatted with DeNum and the English text with the invariant culture.
        /// </summary>
        private static string Dec(float v) => Loc.Tr(v.ToString("0.#", DeNum), v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        private void MsBuildExpeditions()
        {
            var e = ModStats.Exp;
            // All three lists are cleared first, so a rebuild replaces the entries instead of
            // appending duplicates.
            _msExTiles.Clear();
            _msExBiomes.Clear();
            _msExVanilla.Clear();
            _msExTiles.Add(new StatTile { Label = Loc.Tr("Gestartet", "Started"), Value = Num(e.Runs), Icon = Icon.Flag, Tint = Ws.Accent,
                Sub = Loc.Tr(Num(e.Runs24h) + " in 24 h · " + Num(e.Runs7d) + " in 7 Tagen · " + Num(e.Resumed) + " fortgesetzt", Num(e.Runs24h) + " in 24 h · " + Num(e.Runs7d) + " in 7 days · " + Num(e.Resumed) + " resumed") });
            _msExTiles.Add(new StatTile { Label = Loc.Tr("Solo / Lobby", "Solo / lobby"), Value = Num(e.Solo) + " / " + Num(e.Lobby), Icon = Icon.Person, Tint = Ws.Blue,
                Sub = Loc.Tr(Num(e.Hosts) + " verschiedene Hosts", Num(e.Hosts) + " different hosts") });
            _msExTiles.Add(new StatTile { Label = Loc.Tr("Spieler dabei", "Players on board"), Value = Num(e.Players), Icon = Icon.User, Tint = Ws.Green,
                Sub = Loc.Tr("Ø " + Dec(e.AvgPlayers) + " je Start · höchstens " + Num(e.MaxPlayers) + " · beim Start im Raum", "avg " + Dec(e.AvgPlayers) + " per start · at most " + Num(e.MaxPlayers) + " · in the room at start") });
            _msExTiles.Add(new StatTile { Label = Loc.Tr("Biome eingereiht", "Biomes queued"), Value = Num(e.Stages), Icon = Icon.Mountain, Tint = Ws.Red,
                Sub = Loc.Tr("Ø " + Dec(e.AvgStages) + " je Expedition · höchstens " + Num(e.MaxStages), "avg " + Dec(e.AvgStages) + " per expedition · at most " + Num(e.MaxStages)) });
            _msExTiles.Add(new StatTile { Label = Loc.Tr("Herkunft der Biome", "Where biomes come from"), Value = Num(e.Workshop), Icon = Icon.Layers, Tint = Ws.Accent,
                Sub = Loc.Tr("aus dem Workshop · " + Num(e.Vanilla) + " Vanilla · " + Num(e.Local) + " eigene", "from the workshop · " + Num(e.Vanilla) + " vanilla · " + Num(e.Local) + " own") });
            _msExTiles.Add(new StatTile { Label = Loc.Tr("Gewürfelte Codes", "Rolled codes"), Value = Num(e.Codes), Icon = Icon.Grid, Tint = Ws.Blue,
                Sub = Loc.Tr(Num(e.CodeUses) + " × per Code geladen", "loaded " + Num(e.CodeUses) + " × by code") });
            // An empty title falls back to the id. The cell order (name, owner, runs, queued)
            // matches the indices that MsExpeditions reads.
            foreach (var (mid, title, owner, count, runs) in e.TopBiomes)
                _msExBiomes.Add(new[] { TerminalText.Esc(title.Length > 0 ? title : mid), TerminalText.Esc(owner), Loc.Tr(Num(runs) + " Expeditionen", Num(runs) + " expeditions"), Loc.Tr(Num(count) + " × eingereiht", "queued " + Num(count) + " ×") });
            foreach (var (biome, count) in e.TopVanilla)
                _msExVanilla.Add(new[] { TerminalText.Esc(biome), Loc.Tr(Num(count) + " × eingereiht", "queued " + Num(count) + " ×") });
            string when = "";
            // LastAt is in Unix milliseconds. When it is not positive, the "last start" part is
            // left out of the note.
            if (e.LastAt > 0)
            {
                // The clamp makes a LastAt that lies ahead of the local clock show as 0 min rather
                // than a negative age.
                long min = Math.Max(0, (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - e.LastAt) / 60000);
                // Integer division truncates: 90 min → "1 h", 2879 min → "47 h", 2880 min → "2 d".
                // Days therefore appear only from two full days on.
                var ago = min >= 2880 ? min / 1440 + " d" : min >= 60 ? min / 60 + " h" : min + " min";
                when = Loc.Tr("letzter Start vor " + ago, "last start " + ago + " ago");
            }
            // The note always carries the count of moderation tests; the time since the last start
            // is appended only when it was computed above.
            _msExNote = Loc.Tr("Gezählt beim Start, gemeldet vom Host. Ohne ", "Counted at start, reported by the host. Without ")
                + Num(e.ModTests) + Loc.Tr(" Tests der Moderation.", " moderation tests.") + (when.Length > 0 ? "  ·  " + when : "");
        }
        /// <summary>
        /// Draws the tiles as a row-major grid with 12 px gutters and returns the height used, not
        /// the new y.
        /// </summary>
        private float MsTiles(float x, float y, float fw, List<StatTile> tiles, float th = 96)
        {
            // Widths below 900 use 2 columns. Otherwise the grid uses 3 columns when the count
            // divides by 3 but not by 4 (6 or 9 tiles) and 4 columns in all other cases (7, 8,
            // 12).
            int n = fw >= 900 ? (tiles.Count % 3 == 0 && tiles.Count % 4 != 0 ? 3 : 4) : 2;
            // Example: fw 1200 with 4 columns gives (1200 − 36) / 4 = 291 per tile.
            float tw = (fw - 12 * (n - 1)) / n;
            for (int i = 0; i < tiles.Count; i++)
            {
                var t = tiles[i];
                var r = new Rect(x + i % n * (tw + 12), y + i / n * (th + 12), tw, th);
                Fill(r, Ws.Card, 12);
                Fill(new Rect(r.x, r.y + 14, 3, r.height - 28), t.Tint, 1.5f);
                IconAt(new Rect(r.x + 18, r.y + 16, 16, 16), t.Icon, Ws.Muted);
                Caps(new Rect(r.x + 42, r.y + 14, r.width - 56, 20), t.Label);
                Label(new Rect(r.x + 18, r.y + 36, r.width - 32, 34), t.Value, St(F.Title, 28, Ws.Text));
                Label(new Rect(r.x + 18, r.y + 70, r.width - 32, Gap), t.Sub, St(F.Body, 11, Ws.Muted));
            }
            // Rounds the row count up: 9 tiles in 3 columns give 3 rows × 108 = 324, and 7 tiles
            // in 4 columns give 2 rows × 108 = 216.
            return (tiles.Count + n - 1) / n * (th + 12);
        }
        // der Bereich „Expeditionen" der Statistik
        private float MsExpeditions(float x, float y, float fw)
        {
            // y0 is kept so the method can return the height of the section rather than an
            // absolute position.
            float y0 = y;
            Caps(new Rect(x, y, fw, 16), Loc.Tr("Expeditionen", "Expeditions"));
            y += 24;
            // Without expedition data, the section is just the heading, one status row and 8 px of
            // padding.
            if (!ModStats.HasExpeditions)
                return y + StatusRow(x, y, fw, Ws.Muted, Loc.Tr("Der Server liefert noch keine Expeditions-Statistik (Server-Update ausstehend).", "The server doesn't report expedition statistics yet (server update pending).")) + 8 - y0;
            y += MsTiles(x, y, fw, _msExTiles);
            // The note starts 4 px above the cursor, inside the trailing gutter that MsTiles
            // leaves below the last tile row.
            Label(new Rect(x, y - 4, fw, Gap), _msExNote, St(F.Body, 11, Ws.Faint));
            y += 22;
            // zwei Tafeln nebeneinander, je eine unter ihrer Überschrift
            float hw = (fw - 16) * 0.5f;
            // Each column keeps its own cursor because the two lists can have different lengths.
            float yl = y, yr = y;
            Caps(new Rect(x, yl, hw, 16), Loc.Tr("Meistgespielte Workshop-Biome", "Most played workshop biomes")); yl += 24;
            Caps(new Rect(x + hw + 16, yr, hw, 16), Loc.Tr("Vanilla-Biome", "Vanilla biomes")); yr += 24;
            if (_msExBiomes.Count == 0) yl += StatusRow(x, yl, hw, Ws.Muted, Loc.Tr("Noch keine.", "None yet."));
            // Row layout: the rank, then the title in 42 % and the owner in 20 % of the half
            // width, then the runs and queued counts right-aligned against the row's right edge.
            for (int i = 0; i < _msExBiomes.Count; i++)
            {
                var row = _msExBiomes[i];
                var r = new Rect(x, yl, hw, 34);
                // Rows with an even index, i.e. ranks 1, 3, 5 and so on, get the faint stripe.
                if (i % 2 == 0) Fill(r, new Color(1, 1, 1, 0.03f), 6);
                Label(new Rect(r.x + 10, r.y, 24, 34), GuiText.Int(i + 1), St(F.Body, 13, Ws.Muted));
                Label(new Rect(r.x + 36, r.y, hw * 0.42f, 34), row[0], St(F.Body, 14, Ws.Text));
                Label(new Rect(r.x + 36 + hw * 0.42f, r.y, hw * 0.2f, 34), row[1], St(F.Body, 12, Ws.Muted));
                Label(new Rect(r.xMax - 230, r.y, 110, 34), row[2], St(F.Body, 12, Ws.Text, TextAnchor.MiddleRight));
                Label(new Rect(r.xMax - 116, r.y, 106, 34), row[3], St(F.Body, 12, Ws.Muted, TextAnchor.MiddleRight));
                yl += 36;
            }
            if (_msExVanilla.Count == 0) yr += StatusRow(x + hw + 16, yr, hw, Ws.Muted, Loc.Tr("Noch keine.", "None yet."));
            for (int i = 0; i < _msExVanilla.Count; i++)
            {
                var row = _msExVanilla[i];
                var r = new Rect(x + hw + 16, yr, hw, 34);
                if (i % 2 == 0) Fill(r, new Color(1, 1, 1, 0.03f), 6);
                Label(new Rect(r.x + 10, r.y, 24, 34), GuiText.Int(i + 1), St(F.Body, 13, Ws.Muted));
                Label(new Rect(r.x + 36, r.y, hw * 0.5f, 34), row[0], St(F.Body, 14, Ws.Text));
                Label(new Rect(r.xMax - 150, r.y, 140, 34), row[1], St(F.Body, 12, Ws.Muted, TextAnchor.MiddleRight));
                yr += 36;
            }
            // The taller of the two columns sets the section height, plus 14 px of padding.
            return Mathf.Max(yl, yr) + 14 - y0;
        }
        /// <summary>
        /// Unlike the helpers, this method returns the absolute y after its content, including on
        /// the loading and error paths, not a height.
        /// </summary>
        private float DrawModStats(float x, float y, float w)
        {
            // Called on every draw, before the Loaded check.
            ModStats.Touch();
            // Content width is capped at 1200 px even on wider panels.
            float fw = Mathf.Min(1200f, w);
            if (!ModStats.Loaded)
            { return ModStats.ErrorDe.Length > 0
                ? y + StatusRow(x, y, fw, Ws.Red, Loc.Tr(ModStats.ErrorDe, ModStats.ErrorEn))
                : y + StatusRow(x, y, fw, Ws.Muted, Loc.Tr("Lade Statistik …", "Loading statistics …")); }
            MsBuild();
            // Seconds since the last load, rounded and clamped at zero.
            int ago = Mathf.Max(0, Mathf.RoundToInt(Time.realtimeSinceStartup - ModStats.LoadedAt));
            Label(new Rect(x, y, fw - 180, 30), Txt(9801, ago, a => Loc.Tr("Stand vor " + a + " s · lädt alle 15 s neu", "Updated " + a + " s ago · refreshes every 15 s")),
                St(F.Body, 12, Ws.Muted));
            // While ModStats.Busy is set, the button is disabled and shows a loading caption. A
            // click runs Refresh through Later instead of during drawing.
            if (Button(new Rect(x + fw - 170, y, 170, 30), ModStats.Busy ? Loc.Tr("Lädt …", "Loading …") : Loc.Tr("Neu laden", "Refresh"),
                Btn.Secondary, Icon.Rotate, enabled: !ModStats.Busy, size: 13)) Later(ModStats.Refresh);
            y += 40;
            // An error is still shown after data has loaded, as a red row above the tiles that
            // keep the last loaded figures.
            if (ModStats.ErrorDe.Length > 0) y += StatusRow(x, y, fw, Ws.Red, Loc.Tr(ModStats.ErrorDe, ModStats.ErrorEn)) + 6;
            y += MsTiles(x, y, fw, _msTiles) + 14;
            y += MsExpeditions(x, y, fw) + 8;
            // Lobbys
            Caps(new Rect(x, y, fw, 16), Txt(9802, ModStats.Lobbies.Count, n => Loc.Tr("Live-Lobbys · " + n + " · auch private", "Live lobbies · " + n + " · including private"))); y += 24;
            if (ModStats.Lobbies.Count == 0) y += StatusRow(x, y, fw, Ws.Muted, Loc.Tr("Gerade läuft keine Lobby.", "No lobby is running right now.")) + 8;
            // Each lobby takes a fixed 74 px row plus 8 px of spacing.
            foreach (var l in ModStats.Lobbies) y += MsLobbyRow(x, y, fw, l) + 8;
            y += 14;
            // Aufschlüsselung je Art, dann die meistgespielten
            Caps(new Rect(x, y, fw, 16), Loc.Tr("Inhalte je Art", "Contents by type")); y += 24;
            y += MsTable(x, y, fw, new[] { Loc.Tr("Art", "Type"), Loc.Tr("Öffentlich", "Public"), Loc.Tr("Privat", "Private"), Loc.Tr("Ausgeblendet", "Hidden"),
                Loc.Tr("Entfernt", "Removed"), Loc.Tr("Größe (neueste)", "Size (latest)") }, _msKinds) + 22;
            Caps(new Rect(x, y, fw, 16), Loc.Tr("Meistgespielte Karten", "Most played maps")); y += 24;
            // With no counted plays, the method ends here and returns the y below the status row.
            if (ModStats.TopPlayed.Count == 0) return y + StatusRow(x, y, fw, Ws.Muted, Loc.Tr("Noch keine Plays gezählt.", "No plays counted yet."));
            // i counts from 1, so stripes on odd i mark the same ranks as the zero-based loops in
            // MsExpeditions.
            int i = 0;
            foreach (var t in ModStats.TopPlayed)
            {
                i++;
                var r = new Rect(x, y, fw, 34);
                if (i % 2 == 1) Fill(r, new Color(1, 1, 1, 0.03f), 6);
                Label(new Rect(r.x + 12, r.y, 30, 34), GuiText.Int(i), St(F.Body, 13, Ws.Muted));
                Label(new Rect(r.x + 44, r.y, fw * 0.5f, 34), TerminalText.Esc(t.Title) + (t.Private ? Loc.Tr("  · privat", "  · private") : ""), St(F.Body, 14, Ws.Text));
                Label(new Rect(r.x + 44 + fw * 0.5f, r.y, fw * 0.22f, 34), TerminalText.Esc(t.Owner), St(F.Body, 12, Ws.Muted));
                Label(new Rect(r.xMax - 260, r.y, 120, 34), "▶ " + GuiText.Int(t.Plays), St(F.Body, 13, Ws.Text, TextAnchor.MiddleRight));
                Label(new Rect(r.xMax - 132, r.y, 120, 34), Loc.Tr(GuiText.Int(t.Downloads) + " Downloads", GuiText.Int(t.Downloads) + " downloads"), St(F.Body, 12, Ws.Muted, TextAnchor.MiddleRight));
                y += 36;
            }
            return y;
        }
        // eine Lobby in voller Breite
        private float MsLobbyRow(float x, float y, float w, ModStats.Lobby l)
        {
            // Every lobby card is 74 px high, and the method returns that constant.
            var r = new Rect(x, y, w, 74);
            Fill(r, Ws.Card, 10);
            float cx = r.x + 16;
            Label(new Rect(cx, r.y + 10, w * 0.45f, 24), TerminalText.Esc(l.Name.Length > 0 ? l.Name : l.Id), St(F.Body, 15, Ws.Text));
            // The badges start after the measured width of the name. That width is capped at the
            // name box, so a long name does not push the badges past 45 % of the row.
            float bx = cx + Mathf.Min(w * 0.45f, Measure(St(F.Body, 15, Ws.Text), TerminalText.Esc(l.Name.Length > 0 ? l.Name : l.Id))) + 10;
            bx += Badge(bx, r.y + 12, l.Private ? Loc.Tr("PRIVAT", "PRIVATE") : Loc.Tr("ÖFFENTLICH", "PUBLIC"), l.Private ? Ws.Red : Ws.Green) + 6;
            // Any state other than "running" or "loading" is shown as the airport badge, and only
            // "running" gets the blue tint.
            string state = l.State == "running" ? Loc.Tr("LÄUFT", "RUNNING") : l.State == "loading" ? Loc.Tr("LÄDT", "LOADING") : Loc.Tr("FLUGHAFEN", "AIRPORT");
            Badge(bx, r.y + 12, state, l.State == "running" ? Ws.Blue : Ws.Line);
            // The revision is shown only when it is positive. With no map title, a "no map chosen"
            // text is shown instead.
            string map = l.MapTitle.Length > 0 ? TerminalText.Esc(l.MapTitle) + (l.MapRev > 0 ? $" · rev {l.MapRev}" : "") + (l.MapPrivate ? Loc.Tr(" · private Karte", " · private map") : "") : Loc.Tr("keine Karte gewählt", "no map chosen");
            Label(new Rect(cx, r.y + 38, w * 0.55f, Gap), Loc.Tr("Karte: ", "Map: ") + map + "   ·   Host: " + TerminalText.Esc(l.Host),
                St(F.Body, 12, Ws.Muted));
            Label(new Rect(cx, r.y + 54, w * 0.7f, 16), TerminalText.Esc(string.Join(", ", l.Names)), St(F.Body, 11, Ws.Faint));
            Label(new Rect(r.xMax - 220, r.y + 8, 204, 30), $"{l.Players} / {l.MaxPlayers}", St(F.Title, 22, Ws.Text, TextAnchor.MiddleRight));
            // Age is truncated to whole minutes: AgeSec 8100 → 135 min → "2 h 15 min", while
            // anything under an hour shows minutes only.
            long min = l.AgeSec / 60;
            string age = min >= 60 ? $"{min / 60} h {min % 60} min" : $"{min} min";
            // The region is upper-cased and left out when it is empty.
            Label(new Rect(r.xMax - 320, r.y + 38, 304, Gap), (l.Region.Length > 0 ? l.Region.ToUpperInvariant() + " · " : "") + Loc.Tr("seit ", "for ") + age, St(F.Body, 12, Ws.Muted, TextAnchor.MiddleRight));
            // The game part appears only when l.Game is not empty; the mod text from l.Forge is
            // always shown.
            Label(new Rect(r.xMax - 320, r.y + 54, 304, 16), "Mod " + TerminalText.Esc(l.Forge) + (l.Game.Length > 0 ? " · " + Loc.Tr("Spiel ", "game ") + TerminalText.Esc(l.Game) : ""), St(F.Body, 11, Ws.Faint, TextAnchor.MiddleRight));
            return 74;
        }
    }
}
