/*
 * Draws the lobby's room sections in an immediate-mode GUI: the host's pending-start bar, the
 * guest's waiting banner, the map or expedition card, and one row per player. Each Draw method and
 * LobbyPlayerRow take a left edge, a top and a width, lay out their elements top-down and return
 * the height they used, so the caller can stack the next section below. Most clicks queue their
 * work through Later instead of changing state during the draw. The chosen map, the expedition
 * summary (the _lbXp fields) and the open moderation form (_lbModActor, _lbModBan) live in fields
 * shared across the partial class. RefreshLobbyExpedition fills the expedition fields that
 * DrawLobbyExpeditionBody reads, and OpenExpeditionForLobby uses the same plan lookup to preload
 * the planner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Airport;

/// <summary>The lobby page: the game’s own lobby screen once you are in it.</summary>
internal sealed partial class WorkshopPanel : MonoBehaviour
{
    /// <summary>Runden-Block in der Lobby: „Jetzt starten“ / „Abbrechen“ (Gastgeber) samt der Gründe, auf wen gewartet wird.</summary>
    private float DrawLobbyArmedBar(float x, float y, float w)
    {
        // The start top is kept so the method can return the height it used rather than the final
        // y.
        float top = y;
        Fill(new Rect(x, y, w, 1f), Ws.LineSoft, 0f);
        y += 14f;
        const float bh = 56f;
        // The button column shrinks on narrow panels, and the text column takes the rest minus a
        // 24px gap; for example w = 900 (not narrow) gives buttonWidth 280 and tw 596.
        float buttonWidth = w < CopySpacing ? 220f : 280f;
        float tw = w - buttonWidth - 24f;

        var lines = new List<(Icon Icon, Color Color, string Text)>();
        var arm = LobbyArm.Waiting;
        var (waitingDe, waitingEn) = LobbyArm.Summary();
        // The hold state is true as soon as any waiting entry has Kind Failed.
        bool failed = arm.Any(p => p.Kind == LobbyArm.Kind.Failed);
        // The remaining time is rounded up to whole seconds, so 4.2 s left shows as 5 and the
        // display never reaches 0 while time still remains.
        string dur = LobbyArm.Duration(Mathf.CeilToInt(LobbyArm.Remaining));
        // Only one headline is added, and the order matters: a non-empty waiting summary wins, the
        // failure notice shows only when nobody is listed as waiting, and the green "everyone has
        // the map" line shows otherwise.
        if (waitingDe.Length > 0)
            lines.Add((Icon.Download, Ws.Blue, Loc.Tr($"Startet automatisch, sobald alle die Karte haben – {TerminalText.Esc(waitingDe)}. (Wartet höchstens noch {dur}.)", $"Starts automatically once everyone has the map – {TerminalText.Esc(waitingEn)}. (Waits at most {dur} more.)")));
        else if (failed)
            lines.Add((Icon.Cross, Ws.Red, Loc.Tr("Start angehalten: Bei einem Mitspieler ist der Download fehlgeschlagen. „Jetzt starten“ (er fliegt raus) oder „Abbrechen“.", "Start on hold: a player’s download failed. “Start now” (they get removed) or “Cancel”.")));
        else
            lines.Add((Icon.Check, Ws.Green, Loc.Tr("Alle haben die Karte – Abflug …", "Everyone has the map – departing …")));
        // Each waiting entry gets its own line: red with a cross when failed, accent with a
        // warning when Waited is set, and muted with a map icon otherwise.
        foreach (var p in arm)
        {
            var (reasonDe, reasonEn) = LobbyArm.Describe(p);
            Color col = p.Kind == LobbyArm.Kind.Failed ? Ws.Red : p.Waited ? Ws.Accent : Ws.Muted;
            Icon ic = p.Kind == LobbyArm.Kind.Failed ? Icon.Cross : p.Waited ? Icon.Warn : Icon.Map;
            lines.Add((ic, col, TerminalText.Esc(p.Name) + ": " + Loc.Tr(reasonDe, reasonEn)));
        }
        // This reminder is always appended, whatever the headline, so the host sees the
        // consequence of "Start now" before pressing it.
        lines.Add((Icon.Flag, Ws.Muted, Loc.Tr("„Jetzt starten“: wer die Karte dann nicht hat, fliegt beim Abflug aus dem Raum.", "“Start now”: anyone without the map at that moment is removed from the room at departure.")));
        // A stored start message is shown as a red line until the cancel action below clears it.
        if (_lbStartDe.Length > 0)
            lines.Add((Icon.Cross, Ws.Red, Loc.Tr(_lbStartDe, _lbStartEn)));

        Caps(new Rect(x, y, tw, 16f), Loc.Tr("Runde – Start vorgemerkt", "Round – start pending"), null);
        // The lines start 22px below the caption so they clear its 16px height.
        float ly = y + 22f;
        foreach (var (ic, col, txt) in lines)
        {
            var st = St(F.Body, 13, col, TextAnchor.UpperLeft, true, false);
            // Each line is measured with wrapping at the text width minus the 24px icon gutter, so
            // a long wrapped line pushes the following lines down instead of overlapping them.
            float vh = Height(st, txt, tw - 24f);
            IconAt(new Rect(x, ly + 1f, 16f, 16f), ic, col);
            Label(new Rect(x + 24f, ly, tw - 24f, vh), txt, st);
            ly += vh + 6f;
        }

        // The cancel button sits at the top right with the same 56px height as bh.
        var cancel = new Rect(x + w - buttonWidth, y, buttonWidth, 56f);
        if (Button(cancel, Loc.Tr("ABBRECHEN", "CANCEL"), Btn.Secondary, Icon.Cross, true, 20, true))
            Later(() => { LobbyArm.Disarm("vom Gastgeber abgebrochen."); _lbStartDe = _lbStartEn = ""; LobbyStart.Invalidate(); });
        // "Start now" sits 8px below the 56px cancel button.
        float by = y + bh + 8f;
        if (Button(new Rect(cancel.x, by, buttonWidth, 34f), Loc.Tr("Jetzt starten", "Start now"), Btn.Danger, Icon.Play, true, 13))
            Later(() => DoLobbyStart(true));
        by += 42f;
        // The block is as tall as the longer of the text column and the button column; for example
        // top = 100 gives y = 114, and by ends at 114 + 64 + 42 = 220, so with ly = 180 the block
        // is 120 tall.
        return Mathf.Max(ly, by) - top;
    }

    /// <summary>"Warten auf den Gastgeber" für den Gast: was gibt's, was läuft noch, was fehlt noch.</summary>
    private float DrawLobbyGuestWait(float x, float y, float w)
    {
        RoomSnapshot room = _lobbyRoom;
        // me is null when no peer is flagged Me, so every state branch below checks it before
        // reading it.
        LobbyPeer me = _lobbyPeers.FirstOrDefault(p => p.Me);
        // An empty host name is shown as "?".
        string host = TerminalText.Esc(_lobbyHostName.Length > 0 ? _lobbyHostName : "?");
        string text;
        var tone = Ws.Blue;
        // With no map yet, the guest only sees the plain waiting text in the default blue.
        if (!room.HasMap)
        {
            text = Loc.Tr("Warte auf den Gastgeber (" + host + ") … Er wählt noch die Karte und startet dann die Runde.", "Waiting for the host (" + host + ") … They’re still choosing the map and will then start the round.");
        }
        else
        {
            // A map without a title falls back to its MapId.
            string map = TerminalText.Esc(room.Title.Length > 0 ? room.Title : room.MapId);
            string state;
            // The branches are checked in order: Ready first, then a download between 0 and 99
            // percent, then -1 as failed, then Missing; anything else, such as 100 percent without
            // Ready or a null me, reads as "being checked".
            if (me != null && me.Map == PeerMap.Ready) { state = Loc.Tr("du hast sie ✓", "you have it ✓"); tone = Ws.Green; }
            else if (me != null && me.Download >= 0 && me.Download < 100) { state = Loc.Tr($"lädt {me.Download} % …", $"downloading {me.Download} % …"); tone = Ws.Accent; }
            else if (me != null && me.Download == -1) { state = room.Arm > 0 ? Loc.Tr("Download fehlgeschlagen – der Gastgeber wartet nicht mehr auf dich", "download failed – the host is no longer waiting for you") : Loc.Tr("Download fehlgeschlagen", "download failed"); tone = Ws.Red; }
            else if (me != null && me.Map == PeerMap.Missing) { state = Loc.Tr("fehlt noch", "still missing"); tone = Ws.Red; }
            else state = Loc.Tr("wird geprüft …", "being checked …");
            // The auto-start wording applies only while a start is armed and the room is still in
            // the Lobby phase; otherwise the guest gets the regular waiting text.
            if (room.Arm > 0 && room.Phase == SessionPhase.Lobby)
                text = Loc.Tr("Der Gastgeber (" + host + ") startet, sobald alle die Karte haben – du: " + state + ". Karte: „" + map + "“.", "The host (" + host + ") starts as soon as everyone has the map – you: " + state + ". Map: “" + map + "”.");
            else
                text = Loc.Tr("Warte auf den Gastgeber (" + host + ") – er startet die Runde. Karte: „" + map + "“, " + state + ". Teams und Regeln stellt nur er ein.", "Waiting for the host (" + host + ") – they start the round. Map: “" + map + "”, " + state + ". Only the host sets up teams and rules.");
        }
        // The whole message is one banner, and its height is the section height.
        return LobbyBanner(x, y, w, Icon.Flag, tone, text);
    }

    /// <summary>Block card in the lobby: picture, name, rev, added/import-blocking … plus “choose map”.</summary>
    private float DrawLobbyMapBody(float x, float y, float w, bool create)
    {
        RefreshLobbyMap();
        float top0 = y;
        // Public or not depends on whether a lobby is being created.
        bool pub = LobbyIsPublic(create);
        // Bei einer LAUFENDEN Runde wechselt niemand mehr auf eine andere Karte.
        bool canChange = create || ((_lobbyRoom.Phase == SessionPhase.Lobby) && !TeamState.Locked);
        // Only the creator or the host of a changeable room gets the editing controls.
        bool mine = create || (_lobbyHost && canChange);

        Caps(new Rect(x, y, w, 16f), Loc.Tr("Karte", "Map"), null);
        y += 22f;

        // Kartenart (Map / Expedition).
        bool xp = _lbKindXp ?? IsXpMap(_lbMapActive);
        if (mine)
        {
            // The kind buttons set _lbKindXp directly rather than through Later, so the choice
            // shows from the next draw.
            if (Button(new Rect(x, y, 150f, 32f), Loc.Tr("Karte", "Map"), xp ? Btn.Subtle : Btn.Primary, Icon.Map))
                _lbKindXp = false;
            if (Button(new Rect(x + 158f, y, 170f, 32f), Loc.Tr("Expedition", "Expedition"), xp ? Btn.Primary : Btn.Subtle, Icon.Flag))
                _lbKindXp = true;
            y += 44f;
        }
        // The expedition path draws its own card and returns early, skipping every map-only
        // element below.
        if (xp)
        {
            y += DrawLobbyExpeditionBody(x, y, w, mine, create);
            return y - top0;
        }

        WorkshopLibrary.Entry map = _lbMapEntry;
        bool narrow = w < 640f;
        // The thumbnail is 16:9: 160 × 90 normally and 112 × 63 on narrow panels.
        float tw = narrow ? 112f : 160f, th = tw * 9f / 16f;
        var thumb = new Rect(x, y, tw, th);
        // Without a library entry, an inset box with a muted map icon stands in for the picture.
        if (map != null) Image(thumb, MapImage(map), 10f, ScaleMode.ScaleAndCrop, 1f);
        else { Fill(thumb, Ws.Inset, 10f); IconAt(new Rect(thumb.center.x - 12, thumb.center.y - 12, 24, 24), Icon.Map, Ws.Muted); }

        float buttonWidth = narrow ? 140f : 170f;               // second button under the first
        // The text column sits between thumbnail and buttons; w = 800 gives tw2 = 800 − 160 − 16 −
        // 170 − 12 = 442.
        float tx = x + tw + 16f, tw2 = w - tw - 16f - buttonWidth - 12f;
        // The title falls back from the entry's title to the raw active path, then to "No map
        // selected".
        string title = map != null ? TerminalText.Esc(map.Title) : _lbMapActive.Length > 0 ? TerminalText.Esc(_lbMapActive) : Loc.Tr("Keine Karte gewählt", "No map selected");
        Label(new Rect(tx, y, tw2, 26f), title, St(F.Title, 18, Ws.Text, TextAnchor.MiddleLeft, false, true));
        float ln = y + 28f;
        if (map != null)
        {
            // Downloaded entries show their network revision, and the others their local revision.
            int rev = map.Downloaded ? map.NetRev : map.Revision;
            string sub = Loc.Tr($"Rev. {rev}", $"rev {rev}") + (string.IsNullOrEmpty(map.Author) ? "" : " · " + TerminalText.Esc(map.Author));
            Label(new Rect(tx, ln, tw2, 18f), sub, St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft, false, false));
            ln += 22f;
        }
        var (use, col, txt, publishable) = LobbyMapUse(map, pub);
        // The status line shows when there is an entry or nothing is chosen; it is left out when a
        // path is active but no entry was found for it.
        if (map != null || _lbMapActive.Length == 0)
        {
            var st = St(F.Body, 13, col, TextAnchor.UpperLeft, true, false);
            float uh = Height(st, txt, tw2 - 22f);
            // The icon follows the use level: Download for Ok, Flag for Warn, and Map otherwise.
            IconAt(new Rect(tx, ln + 1f, 16f, 16f), use == LbMapUse.Ok ? Icon.Download : use == LbMapUse.Warn ? Icon.Flag : Icon.Map, col);
            Label(new Rect(tx + 22f, ln, tw2 - 22f, uh), txt, st);
            ln += uh + 4f;
        }
        float bx = x + w - buttonWidth;
        // With neither an entry nor an active path, the button reads "Choose map" instead of
        // "Change map".
        bool fresh = map == null && _lbMapActive.Length == 0;
        // The picker button is disabled unless mine is true; while the list is open, it closes it
        // instead of reopening.
        if (Button(new Rect(bx, y, buttonWidth, 36f), _lbPick ? Loc.Tr("Auswahl schließen", "Close list") : fresh ? Loc.Tr("Karte wählen", "Choose map") : Loc.Tr("Karte ändern", "Change map"), _lbPick ? Btn.Ghost : Btn.Secondary, _lbPick ? Icon.Map : Icon.Rotate, mine))
            Later(() => { if (_lbPick) _lbPick = false; else OpenLobbyMapPicker(); });
        float by = y + 44f;
        if (publishable && map != null)
        {
            // Publish is disabled when _lobbyOnly is set.
            if (Button(new Rect(bx, by, buttonWidth, 32f), Loc.Tr("Veröffentlichen", "Publish"), Btn.Secondary, Icon.Upload, !_lobbyOnly, 12))
                Later(() => OpenLobbyMapPublish(map));
            by += 40f;
        }
        // The next row starts below the tallest of thumbnail, text column and button column, plus
        // 8px.
        y = Mathf.Max(y + th, Mathf.Max(ln, by)) + 8f;

        var notes = new List<(Color Col, string Text)>();
        if (!create && !canChange)
            notes.Add((Ws.Accent, Loc.Tr("Karte ändern geht nur am Flughafen.", "The map can only be changed at the airport.")));
        if (create)
            notes.Add((Ws.Muted, Loc.Tr("Wird beim Erstellen der Lobby sofort an alle gemeldet; Mitspieler laden sie beim Beitritt selbst.", "Announced to everyone as soon as the lobby is created; players download it themselves when joining.")));
        else if (!_lobbyOffline)
        {
            if (!LobbyHost.Open) notes.Add((Ws.Muted, Loc.Tr("Mitspieler im Raum sehen die Karte sofort; geprüft wird sie beim Server, sobald du die Lobby öffnest.", "Players in the room see the map right away; it’s checked with the server once you open the lobby.")));
            else if (LobbyHost.Resolving) notes.Add((Ws.Muted, Loc.Tr("Prüfe, ob die Karte im Online-Workshop veröffentlicht ist …", "Checking whether the map is published in the online workshop …")));
            else if (ExpeditionLobby.Hosted is { } hostedXp && hostedXp.Cid == _lobbyRoom.Cid)
                notes.Add((Ws.Green, Loc.Tr($"Expedition mit {hostedXp.Stages} Etappen – Mitspieler setzen sie beim Beitritt selbst zusammen (fehlende Biome laden sie nach). Öffentlich steht die Lobby im Lobby-Browser.", $"Expedition with {hostedXp.Stages} stages – players assemble it themselves when joining (missing biomes are downloaded). A public lobby is listed in the lobby browser.")));
            else if (LobbyHost.Map is { } hostedMap && hostedMap.Cid == _lobbyRoom.Cid)
                notes.Add((Ws.Green, Loc.Tr($"Im Online-Workshop gefunden (Rev {hostedMap.Rev}) – Mitspieler laden sie automatisch.", $"Found in the online workshop (rev {hostedMap.Rev}) – players download it automatically.")));
        }
        foreach (var (noteColor, noteText) in notes)
        {
            var st = St(F.Body, 12, noteColor, TextAnchor.UpperLeft, true, false);
            float nh = Height(st, noteText, w);
            Label(new Rect(x, y, w, nh), noteText, st);
            y += nh + 6f;
        }
        // The map-problem banner appears only for an open existing lobby whose check has finished.
        if (!create && LobbyHost.Open && LobbyHost.MapProblemDe.Length > 0 && !LobbyHost.Resolving)
            y += LobbyBanner(x, y, w, Icon.Map, Ws.Accent, Loc.Tr(LobbyHost.MapProblemDe, LobbyHost.MapProblemEn)) + 8f;
        // A message from the map picker is shown as a red banner.
        if (_lbPickDe.Length > 0)
            y += LobbyBanner(x, y, w, Icon.Cross, Ws.Red, Loc.Tr(_lbPickDe, _lbPickEn)) + 8f;
        return y - top0;
    }

    /// <summary>Whether the active directory is an expedition (below “_exp/”).</summary>
    private static bool IsXpMap(string rel) =>
        !string.IsNullOrEmpty(rel) && rel.Replace('\\', '/').StartsWith("_exp/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Title, route and biome count of the lobby’s expedition, taken from the planner’s plans.</summary>
    private void RefreshLobbyExpedition()
    {
        // All four fields are reset first so values from a previous expedition never remain when
        // the active path is not one.
        _lbXpTitle = "";
        _lbXpRoute = "";
        _lbXpCount = 0;
        _lbXpHidden = false;
        if (!IsXpMap(_lbMapActive))
            return;
        // Substring(5) drops the five-character "_exp/" prefix that IsXpMap guaranteed, and Trim
        // removes slashes at either end, so "_exp/alps/" becomes "alps".
        string id = _lbMapActive.Replace('\\', '/').Substring(5).Trim('/');
        ExpeditionPlan plan = ExpeditionComposer.Plans().FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
        if (plan == null)
        {
            // A plan that is no longer found still shows its id as title, with 0 biomes and an
            // empty route.
            _lbXpTitle = id;
            return;
        }
        _lbXpTitle = plan.Title ?? id;
        _lbXpCount = plan.Stages.Count;
        _lbXpHidden = plan.HideStages;
        // Each stage name falls back from Title to Id to Piece to "?", joined with arrows.
        _lbXpRoute = string.Join(" → ", plan.Stages.Select(s => s.Title ?? s.Id ?? s.Piece ?? "?"));
    }

    /// <summary>Expedition card in the lobby: flag, title, biome route plus “plan expedition”.</summary>
    private float DrawLobbyExpeditionBody(float x, float y, float w, bool canChange, bool create)
    {
        float top0 = y;
        // Chosen depends only on the active path, so switching the kind to Expedition before
        // planning one shows "No expedition selected".
        bool chosen = IsXpMap(_lbMapActive);
        bool narrow = w < 640f;
        float tw = narrow ? 112f : 160f, th = tw * 9f / 16f;
        var thumb = new Rect(x, y, tw, th);
        Fill(thumb, Ws.Inset, 10f);
        IconAt(new Rect(thumb.center.x - 14f, thumb.center.y - 14f, 28f, 28f), Icon.Flag, chosen ? Ws.Accent : Ws.Muted);

        float buttonWidth = narrow ? 160f : 200f;
        float tx = x + tw + 16f, tw2 = w - tw - 16f - buttonWidth - 12f;
        Label(new Rect(tx, y, tw2, 26f), chosen ? TerminalText.Esc(_lbXpTitle) : Loc.Tr("Keine Expedition gewählt", "No expedition selected"), St(F.Title, 18, Ws.Text, TextAnchor.MiddleLeft, false, true));
        // Hidden stages still show the biome count but replace the route with a notice.
        string route = chosen
            ? Loc.Tr($"{_lbXpCount} Biome: ", $"{_lbXpCount} biomes: ") + (_lbXpHidden ? Loc.Tr("verborgen – sie zeigen sich unterwegs", "hidden – revealed on the way") : _lbXpRoute)
            : Loc.Tr("Biome hintereinander von der Absturzstelle bis zum Gipfel – im Planer zusammenstellen oder würfeln.", "Biomes in a row from the crash site to the summit – put them together or roll them in the planner.");
        var routeStyle = St(F.Body, 13, Ws.Muted, TextAnchor.UpperLeft, true, false);
        float rh = Height(routeStyle, route, tw2);
        Label(new Rect(tx, y + 30f, tw2, rh), TerminalText.Esc(route), routeStyle);
        // The canChange flag here receives the caller's mine value, so only the creator or host
        // can open the planner.
        if (Button(new Rect(x + w - buttonWidth, y, buttonWidth, 36f), chosen ? Loc.Tr("Expedition ändern", "Change expedition") : Loc.Tr("Expedition planen", "Plan expedition"), Btn.Primary, Icon.Flag, canChange))
            Later(() => OpenExpeditionForLobby());
        // The next row starts below the taller of thumbnail and route text, plus 10px.
        y = Mathf.Max(y + th, y + 30f + rh) + 10f;

        string note = create
            ? Loc.Tr("Wird beim Erstellen der Lobby sofort an alle gemeldet; Mitspieler laden die Biome selbst und setzen die Expedition zusammen.", "Announced to everyone as soon as the lobby is created; players download the biomes and assemble the expedition themselves.")
            : Loc.Tr("Mitspieler laden die Biome selbst und setzen die Expedition zusammen.", "Players download the biomes and assemble the expedition themselves.");
        var noteStyle = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true, false);
        float nh = Height(noteStyle, note, w);
        Label(new Rect(x, y, w, nh), note, noteStyle);
        y += nh + 6f;
        if (_lbPickDe.Length > 0)
            y += LobbyBanner(x, y, w, Icon.Cross, Ws.Red, Loc.Tr(_lbPickDe, _lbPickEn)) + 8f;
        return y - top0;
    }

    /// <summary>Opens the expedition planner for the lobby, preloaded with the lobby’s current plan if there is one.</summary>
    private void OpenExpeditionForLobby()
    {
        // The planner is preloaded only when the active path names a plan that still exists;
        // otherwise _xp keeps whatever it held.
        if (IsXpMap(_lbMapActive))
        {
            string id = _lbMapActive.Replace('\\', '/').Substring(5).Trim('/');
            ExpeditionPlan plan = ExpeditionComposer.Plans().FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
            if (plan != null)
                _xp = plan;
        }
        // The lobby flag is set before the planner starts.
        _xpForLobby = true;
        StartExpeditionPlanner();
    }

    /// <summary>One player row; when assigning, every player gets a team chip (click = next team).</summary>
    private float LobbyPlayerRow(float x, float y, float w, LobbyPeer p, TeamConfig cfg, bool assign)
    {
        // Kick and ban are offered only to an online host, and never on their own row.
        bool canMod = _lobbyHost && !_lobbyOffline && !p.Me;
        var row = new Rect(x, y, w, 56f);
        // A faint fill highlights the row under the pointer.
        if (Hot(row)) Fill(row, new Color(1f, 1f, 1f, 0.035f), 10f);

        bool teams = cfg.Mode == "teams";
        int cnt = TeamUi.CountOf(cfg);
        // A team index counts only in teams mode and within 0 to cnt − 1; anything else becomes −1
        // (no team).
        int team = teams && p.Team >= 0 && p.Team < cnt ? p.Team : -1;
        var avatar = new Rect(x + 10f, y + 10f, 36f, 36f);
        Color tc = team >= 0 ? TeamUi.TeamColor(team) : Ws.Button;
        // Disconnected players keep their team colour at 40 percent opacity.
        Fill(avatar, p.Inactive ? new Color(tc.r, tc.g, tc.b, 0.4f) : tc, 18);
        // The avatar shows the first character in upper case, or "?" for an empty name.
        string initial = p.Name.Length > 0 ? p.Name.Substring(0, 1).ToUpperInvariant() : "?";
        Label(avatar, TerminalText.Esc(initial), St(F.Title, 16, team >= 0 ? Color.white : Ws.Text, TextAnchor.MiddleCenter, false, false));

        float x0 = avatar.xMax + 12f;
        var nameStyle = St(F.Body, 15, p.Inactive ? Ws.Muted : Ws.Text, TextAnchor.MiddleLeft, false, true);
        string nm = TerminalText.Esc(Clip(p.Name, 28));
        // The name gets its measured width, capped so the pill (156), badges (190) and mod buttons
        // (150) still fit, but never below 80; with w = 900 and x0 − x = 58, a moderator row caps
        // it at 346.
        float nw = Mathf.Min(Measure(nameStyle, nm), Mathf.Max(80f, w - (x0 - x) - 156f - 190f - (canMod ? 150f : 0f)));
        Label(new Rect(x0, y + 7f, nw + 4f, 22f), nm, nameStyle);
        float bx = x0 + nw + 10f;
        if (_showPlaces.TryGetValue(p.UserId, out var pl))
        {
            // The place badge turns green only for first place with at least one win.
            bx += Badge(bx, y + 9f, $"#{pl.Place} · " + (pl.Wins == 1 ? Loc.Tr("1 SIEG", "1 WIN") : Loc.Tr($"{pl.Wins} SIEGE", $"{pl.Wins} WINS")), pl.Place == 1 && pl.Wins > 0 ? Ws.Green : Ws.Muted, true, 11) + 6f;
        }
        if (p.Host) bx += Badge(bx, y + 9f, Loc.Tr("GASTGEBER", "HOST"), Ws.Accent, true, 11) + 6f;
        if (p.Me) bx += Badge(bx, y + 9f, Loc.Tr("DU", "YOU"), Ws.Blue, false, 11) + 6f;
        // The disconnected badge is the last badge, so bx is not advanced after it.
        if (p.Inactive) Badge(bx, y + 9f, Loc.Tr("GETRENNT", "DISCONNECTED"), Ws.Red, false, 11);

        // Zweite Zeile: Mod-Stand, dann der Kartenstand des Spielers.
        var line2 = new Rect(x0, y + 31f, w - (x0 - x) - 170f, 20f);
        float tx = x0;
        var (mic, mcol, mtxt) = LobbyModState(p);
        // The mod state comes first, and its drawn width plus 16px decides where the map state
        // starts.
        tx += LobbyStatus(tx, line2.y, mic, mcol, mtxt) + 16f;
        var (icon, ic, st) = LobbyPeerState(p);
        if (st != null) LobbyStatus(tx, line2.y, icon, ic, st);

        // The team pill is right-aligned with an 8px inset from the row edge.
        var pillR = new Rect(row.xMax - 156f - 8f, y + 14f, 156f, 28f);
        if (teams)
        {
            string nm2 = TerminalText.Esc(TeamUi.TeamName(team));
            Color? dot = team < 0 ? null : TeamUi.TeamColor(team);
            // Rows without a user id get a read-only badge, even while assigning.
            if (assign && p.UserId.Length > 0)
            {
                string uid = p.UserId, who = p.Name;
                if (Chip(pillR, nm2, false, dot, Icon.None))        // left: next team
                {
                    // A left click moves to the next team and wraps around; with cnt = 3, team 2
                    // goes to 0, and no team (−1) goes to 0.
                    int next = (team + 1) % cnt;
                    Later(() => LobbyAssign(uid, who, next));
                }
                else if (team >= 0 && Click(pillR, 1))              // right: no team
                {
                    Later(() => LobbyAssign(uid, who, -1));
                }
            }
            else
            {
                float bw2 = BadgeWidth(nm2, 12);
                Badge(pillR.xMax - bw2, y + 17f, nm2, dot ?? Ws.Muted, false, 12);
            }
        }
        else
        {
            // Outside teams mode the pill shows the mode itself: "ffa" reads as playing alone, and
            // any other mode reads as co-op.
            string mode = cfg.Mode == "ffa" ? Loc.Tr("für sich", "on their own") : Loc.Tr("Koop", "Co-op");
            float bw2 = BadgeWidth(mode, 12);
            Badge(pillR.xMax - bw2, y + 17f, mode, Ws.Muted, false, 12);
        }

        // Rows without moderation actions are a fixed 60px tall.
        if (!canMod)
            return 60f;
        // Aktionen rechts; ein offenes Formular klappt als eigene Zeile darunter auf.
        int actor = p.Actor;
        // At most one form is open across all rows, keyed by actor number, and _lbModBan tells
        // whether it is kick or ban.
        bool openKick = _lbModActor == actor && !_lbModBan;
        bool openBan = _lbModActor == actor && _lbModBan;
        // Pressing Kick again on the open kick form closes it; any switch resets the reason text.
        if (Button(new Rect(pillR.x - 150f, y + 14f, 68f, 28f), "Kick", openKick ? Btn.Secondary : Btn.Subtle, Icon.None, true, 12))
            Later(() => { _lbModActor = openKick ? -1 : actor; _lbModBan = false; _lbModReason = ""; });
        // Ban works like Kick but opens the ban form, and pressing it while the kick form is open
        // switches the form.
        if (Button(new Rect(pillR.x - 76f, y + 14f, 68f, 28f), Loc.Tr("Bann", "Ban"), openBan ? Btn.Secondary : Btn.Warn, Icon.None, true, 12))
            Later(() => { _lbModActor = openBan ? -1 : actor; _lbModBan = true; _lbModReason = ""; });
        // Only the row whose actor owns the open form grows.
        if (_lbModActor != actor)
            return 60f;
        // The form opens below the 56px row, and the row reports both heights plus 8px.
        return 56f + LobbyModForm(x + 10f, y + 56f, w - 20f, p) + 8f;
    }
}
