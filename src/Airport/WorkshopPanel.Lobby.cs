/*
 * Draws the lobby side of the workshop panel in Unity's immediate-mode GUI: the right-hand tab
 * strip, the player list, the active-map line and the host's round-start bar. It also picks maps
 * for the lobby and sends map suggestions to the host over the chat. Each draw method paints at a
 * given x/y and width and returns a height or a new y, so callers can stack boxes. Clicks don't
 * change state while drawing; they hand a closure to Later. After a map is chosen, _lbMapNext,
 * _lobbyActiveNext and _lobbyNext are set to zero so the next refresh re-reads the map and status,
 * and the start bar hands presses to DoLobbyStart, which goes through LobbyArm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Editor;
using LorviNex.Launch;
using LorviNex.Net;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Airport;

// My lobby inside the workshop: players, active map and the round start.
internal sealed partial class WorkshopPanel : MonoBehaviour
{
    // Tabs next to the room code: Rules | Teams | Show (the show tab marks a running show).
    float DrawLobbyRightTabs(float x, float y, float w)
    {
        // The show tab gets a marker only if the playlist read succeeds and at least one of the
        // two flags is set; pubT then picks "●", otherwise "✓".
        bool hasShow = LobbyPlaylist.Read(out bool pubT, out bool boardT, out _, out _) && (pubT || boardT);
        string[] labels = [Loc.Tr("Regeln", "Rules"), Loc.Tr("Teams", "Teams"), Loc.Tr("Show", "Show") + (hasShow ? (pubT ? "  ●" : "  ✓") : "")];
        // Width left after the 6-pixel gaps between tabs, shared evenly. For example, w=300 with
        // three labels gives (300-12)/3 = 96 per tab.
        float tw = (w - 6 * (labels.Length - 1)) / labels.Length;
        for (int i = 0; i < labels.Length; i++)
        {
            Rect r = new(x + i * (tw + 6), y, tw, 36);
            bool on = _lobbyRightTab == i, hov = Hot(r);
            Fill(r, on ? Ws.Button : hov ? new Color(1f, 1f, 1f, 0.06f) : new Color(1f, 1f, 1f, 0.03f), Gap);
            if (on) Stroke(r, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.55f), 1, Gap);
            Label(r, labels[i], St(F.Body, 14, on ? Ws.Text : hov ? Ws.Text : Ws.Muted, TextAnchor.MiddleCenter, bold: on));
            // Copies the loop index so the closure keeps this tab's number; the for-loop variable
            // itself would have moved on by the time the closure runs.
            int keep = i;
            if (Click(r)) Later(() => _lobbyRightTab = keep);
        }
        // The strip always takes a fixed 36 pixels of height.
        return 36;
    }

    string LobbyLockedText()
    {
        string ph = TeamUi.PhaseLabel(_lobbyRoom.Phase);
        int winner = TeamState.Winner;
        // The winner text needs both the Ended phase and a winner index of 0 or more; every other
        // case falls through to the generic locked text with the phase label.
        if (_lobbyRoom.Phase == SessionPhase.Ended && winner >= 0)
        {
            string win = TerminalText.Esc(TeamUi.TeamName(winner));
            return Loc.Tr($"Runde vorbei – Sieger: {win}. Die Teams bleiben gesperrt, bis alle zurück am Flughafen sind.",
                          $"Round over – winner: {win}. Teams stay locked until everyone is back at the airport.");
        }
        return Loc.Tr($"Teams gesperrt ({ph}) – seit dem Abflug gilt die Aufstellung. Ändern geht wieder, wenn alle zurück am Flughafen sind.",
                      $"Teams locked ({ph}) – the line-up is fixed since departure. You can change it again once everyone is back at the airport.");
    }

    float LobbyBanner(float x, float y, float w, Icon icon, Color color, string text)
    {
        GUIStyle st = St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft, wrap: true);
        // Measures the text against the width left beside the icon plus 22 pixels of padding, but
        // never less than 52. A one-line message therefore still gets the 52-pixel banner.
        float h = Mathf.Max(52, Height(st, text, w - 70) + 22);
        Rect r = new(x, y, w, h);
        Fill(r, new Color(color.r, color.g, color.b, 0.14f), 12);
        Stroke(r, new Color(color.r, color.g, color.b, 0.45f), 1, 12);
        // Centres the 20-pixel icon vertically: (h - 20) * 0.5.
        IconAt(new Rect(r.x + Gap, r.y + (h - 20) * 0.5f, 20, 20), icon, color);
        Label(new Rect(r.x + 50, r.y, r.width - 66, h), text, st);
        return h;
    }

    float DrawLobbyPlayers(float x, float y, float w, TeamConfig cfg, bool edit)
    {
        // Remembers the top so BoxEnd can close the background from here to the final y.
        float pbTop = y;
        BoxBg("lobbyplayers", x, y, w);
        y += Gap;
        // The heading counts only peers that aren't Inactive, though the list below draws all of
        // them.
        int active = _lobbyPeers.Count(p => !p.Inactive);
        // Cleared on every draw so standings from an earlier frame or an ended show don't leak
        // into rows.
        _showPlaces.Clear();
        // Show standings only while a show is running.
        bool inLobby = LobbyPlaylist.Read(out bool pubL, out bool boardL, out _, out _) && (pubL || boardL)
            && LobbyPlaylist.ReadExtra(out _, out bool running, out _) && running;
        if (inLobby)
        {
            // Skips ranking entries without a key and maps each key to its place and win count.
            List<LobbyPlaylist.Total> table = LobbyPlaylist.Ranking();
            for (int i = 0; i < table.Count; i++)
                if (!string.IsNullOrEmpty(table[i].Key))
                    _showPlaces[table[i].Key] = (LobbyPlaylist.PlaceOf(table, i), table[i].Wins);
            // If no entry had a key, drops back to the plain list and heading even though a show
            // is running.
            inLobby = _showPlaces.Count > 0;
        }
        Caps(new Rect(x + 20, y, w - 40, 16), inLobby ? Loc.Tr($"Spieler · {active} · Bestenliste der Show", $"Players · {active} · show leaderboard") : Loc.Tr($"Spieler · {active}", $"Players · {active}"));
        y += 26;
        y += LobbyMapLine(x + 20, y, w - 40) + 12;
        Fill(new Rect(x + 20, y, w - 40, 1), Ws.LineSoft); y += 10;
        // Team editing needs both the edit flag and a config whose mode is exactly "teams".
        bool teamEdit = edit && cfg.Mode == "teams";
        // During a running show players are ordered by their standing; otherwise the room order stays.
        List<LobbyPeer> peers = inLobby
            ? [.. _lobbyPeers.OrderBy(p => _showPlaces.TryGetValue(p.UserId, out var pl) ? pl.Item1 : int.MaxValue)]
            : _lobbyPeers;
        // OrderBy is stable, so peers without a place sort last with int.MaxValue and keep the
        // room order among themselves.
        foreach (LobbyPeer peer in peers)
        {
            // Each row returns its own height, so rows of different sizes stack without gaps.
            y += LobbyPlayerRow(x + 10, y, w - 20, peer, cfg, teamEdit);
        }
        if (_lobbyPeers.Count == 0)
        {
            Label(new Rect(x + 20, y, w - 40, 28), Loc.Tr("Noch niemand da.", "Nobody here yet."), St(F.Body, 13, Ws.Muted));
            y += 32;
        }
        // The ban list is drawn only for the host of an online lobby.
        if (_lobbyHost && !_lobbyOffline)
        {
            y += LobbyBanList(x + 20, y + 6, w - 40);
        }
        if (teamEdit)
        {
            y += 6;
            string hint = Loc.Tr("Klick auf das Team eines Spielers = nächstes Team, Rechtsklick = ohne Team.", "Click a player’s team = next team, right-click = no team.");
            GUIStyle tiny = STiny;
            float h = Height(tiny, hint, w - 40);
            Label(new Rect(x + 20, y, w - 40, h), hint, tiny);
            y += h;
        }
        y += 16;
        BoxEnd("lobbyplayers", pbTop, y);
        // Returns the absolute y below the box, not its height, unlike DrawLobbyMapBox.
        return y;
    }

    // Active map of the room: what the room announces, the host's not yet announced choice, or that none is chosen.
    float LobbyMapLine(float x, float y, float w)
    {
        RoomSnapshot r = _lobbyRoom;
        // placed counts active peers, and has counts the active peers whose map state is Ready.
        int placed = _lobbyPeers.Count(p => !p.Inactive), has = _lobbyPeers.Count(p => !p.Inactive && p.Map == PeerMap.Ready);
        string b; Color col = Ws.Muted;
        if (r.HasMap)
        {
            // Falls back to the map id when the room sends an empty title; both are escaped before
            // display.
            string t = TerminalText.Esc(r.Title.Length > 0 ? r.Title : r.MapId);
            string set = Loc.Tr($"Karte „{t}“ (Rev. {r.Rev})", $"Map “{t}” (rev {r.Rev})");
            if (_lobbyHost)
            {
                // The host sees the count only with more than one active peer. For example, 2 of 3
                // gives "2/3 have it" in accent colour, which turns green once has reaches placed.
                b = placed > 1 ? set + " · " + Loc.Tr($"{has}/{placed} haben sie", $"{has}/{placed} have it") : set;
                col = has >= placed ? Ws.Green : Ws.Accent;
            }
            else
            {
                LobbyPeer me = _lobbyPeers.FirstOrDefault(p => p.Me);
                // Without an own entry in the peer list, the guest's map state counts as Checking.
                PeerMap mine = me?.Map ?? PeerMap.Checking;
                b = set + " · " + (mine == PeerMap.Ready ? Loc.Tr("liegt hier", "is on this computer")
                                 : mine == PeerMap.Missing ? Loc.Tr("fehlt hier – beim Abflug verlässt du den Raum", "missing here – you’ll leave the room on departure")
                                 : Loc.Tr("wird geprüft …", "being checked …"));
                col = mine == PeerMap.Ready ? Ws.Green : mine == PeerMap.Missing ? Ws.Red : Ws.Muted;
            }
        }
        else if (_lobbyHost && _lobbyActiveId.Length > 0)
        {
            // Chosen but not yet announced to the room: name it, don't pretend it's live.
            b = _lobbyOffline
                ? Loc.Tr("Gewählt: „" + TerminalText.Esc(_lobbyActiveTitle) + "“", "Selected: “" + TerminalText.Esc(_lobbyActiveTitle) + "”")
                : Loc.Tr("Gewählt: „" + TerminalText.Esc(_lobbyActiveTitle) + "“ – noch nicht an die Mitspieler gemeldet. Oben unter KARTE „Karte ändern“ und die Karte (erneut) wählen.",
                         "Selected: “" + TerminalText.Esc(_lobbyActiveTitle) + "” – not announced to the other players yet. Use “Change map” under MAP above and pick it (again).");
        }
        else
        {
            b = _lobbyHost
                ? Loc.Tr("Noch keine Karte gewählt – oben unter KARTE „Karte wählen“.", "No map selected yet – use “Choose map” under MAP above.")
                : Loc.Tr("Der Gastgeber hat noch keine Karte gewählt.", "The host hasn’t chosen a map yet.");
        }
        // The change button appears only for the host, in the Idle phase and while teams aren't
        // locked, and it reserves 156 pixels of the text width.
        bool changing = _lobbyHost && r.Phase == SessionPhase.Idle && !TeamState.Locked;
        float contentW = w - Gap - 10 - (changing ? 156 : 0);
        GUIStyle st = St(F.Body, 13, Ws.Text, wrap: true);
        // The line is at least 34 pixels tall, even for one short line of text.
        float lineH = Mathf.Max(34, Height(st, b, contentW) + 8);
        IconAt(new Rect(x, y + (lineH - Gap) * 0.5f, Gap, Gap), Icon.Map, col);
        Label(new Rect(x + Gap + 10, y, contentW, lineH), b, st);
        if (changing && Button(new Rect(x + w - 146, y + (lineH - 32) * 0.5f, 146, 32), Loc.Tr("Karte ändern", "Change map"), Btn.Secondary, Icon.ChevR))
            Later(OpenLobbyMapPicker);
        return lineH;
    }

    void RefreshLobbyMap()
    {
        // Runs at most once every 2 seconds of unscaled time, so pausing the game's time scale
        // doesn't stop it. Callers force a re-read by zeroing _lbMapNext.
        if (Time.unscaledTime < _lbMapNext) return;
        _lbMapNext = Time.unscaledTime + 2;
        // Normalises the id: null becomes empty, backslashes become slashes, and leading or
        // trailing slashes are dropped, so it compares with LobbyRel's output.
        _lbMapActive = (LaunchPlan.ActiveMapId ?? "").Replace('\\', '/').Trim('/');
        // Cleared before the search, so an active id with no matching library entry leaves the
        // entry null.
        _lbMapEntry = null;
        // The expedition refresh runs even when no map is active.
        RefreshLobbyExpedition();
        if (_lbMapActive.Length == 0) return;
        string root = LobbyRoot();
        // The first entry whose relative path matches, ignoring case, wins.
        foreach (WorkshopLibrary.Entry e in WorkshopLibrary.Entries)
            if (e != null && string.Equals(LobbyRel(e, root), _lbMapActive, StringComparison.OrdinalIgnoreCase))
            {
                _lbMapEntry = e;
                return;
            }
    }

    /// <summary>
    /// The map root is resolved only for entries that have a folder; the rest fall straight back to
    /// their id.
    /// </summary>
    static string LobbyRel(WorkshopLibrary.Entry e) => LobbyRel(e, string.IsNullOrEmpty(e.Dir) ? null : LobbyRoot());
    static string LobbyRoot()
    {
        // Any failure resolving the maps root gives null, which makes LobbyRel use the entry id.
        try { return Path.GetFullPath(EditorSession.MapsRoot()).TrimEnd('\\', '/'); }
        catch { return null; }
    }
    /// <summary>Map id = path relative to the map root. Entries without a folder keep their id.</summary>
    static string LobbyRel(WorkshopLibrary.Entry e, string root)
    {
        if (!string.IsNullOrEmpty(e.Dir) && root != null)
            try
            {
                string dir = Path.GetFullPath(e.Dir).TrimEnd('\\', '/');
                // The separator is appended so a sibling folder such as "Maps2" doesn't count as
                // inside "Maps". For example, root C:\G\Maps and folder C:\G\Maps\a\b give "a/b".
                if (dir.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return dir.Substring(root.Length + 1).Replace('\\', '/');
            }
            catch { }
        // Reached for folders outside the root, for path errors and for entries without a folder;
        // a null id becomes empty.
        return e.Id ?? "";
    }

    /// <summary>True if the lobby would be public.</summary>
    bool LobbyIsPublic(bool create)
    {
        // For an existing lobby, uses the first non-null of current settings, draft and pending
        // settings. If all three are null, the lobby counts as not public.
        if (!create) { var s = LobbyHost.Settings ?? _lbDraft ?? LobbyHost.Pending; return s?.Visibility == "pub"; }
        return _lbCreate?.Visibility == "pub";
    }

    /// <summary>Verdict for a map in a lobby: choosable / choosable with a note / not, plus whether publishing would help.
    /// Downloaded maps count as usable; local maps need an unchanged online version. Private maps only suit private lobbies.</summary>
    static (LbMapUse Use, Color Color, string Text, bool UpdatePublish) LobbyMapUse(WorkshopLibrary.Entry e, bool pub)
    {
        // The checks run in order and the first match decides, so a load error outranks everything
        // and download state outranks publish state.
        if (e == null) return (LbMapUse.No, Ws.Muted, Loc.Tr("Keine Karte gewählt.", "No map selected."), false);
        if (!string.IsNullOrEmpty(e.LoadError)) return (LbMapUse.No, Ws.Red, Loc.Tr("Karte fehlerhaft – lässt sich nicht laden.", "Broken map – it can’t be loaded."), false);
        // Downloaded maps are Ok, or Warn when they are outdated and remote data exists; they
        // never suggest publishing.
        if (e.Downloaded)
        {
            if (e.Outdated && e.Remote != null)
                return (LbMapUse.Warn, Ws.Accent, Loc.Tr($"Heruntergeladen · Rev. {e.NetRev} – Update verfügbar (Rev. {e.Remote.Rev}): KARTEN › Karte › AKTUALISIEREN, solange sie nicht die Lobbykarte ist.", $"Downloaded · rev {e.NetRev} – update available (rev {e.Remote.Rev}): MAPS › map › UPDATE, while it isn’t the lobby map."), false);
            return (LbMapUse.Ok, Ws.Green, Loc.Tr($"Aus dem Online-Workshop heruntergeladen · Rev. {e.NetRev}", $"Downloaded from the online workshop · rev {e.NetRev}"), false);
        }
        // UpdatePublish is true only here and for locally changed maps, the two cases that
        // publishing can resolve.
        if (e.Online == null) return (LbMapUse.No, Ws.Red, Loc.Tr("Nicht veröffentlicht – erst veröffentlichen (Lobbys spielen nur Karten aus dem Online-Workshop).", "Not published – publish it first (lobbies only play maps from the online workshop)."), true);
        if (e.OnlineChanged)
            return (LbMapUse.Warn, Ws.Accent, Loc.Tr($"Lokal geändert – die geänderte Fassung erst neu veröffentlichen (online: Rev {e.Online.Rev}), sonst sperrt der Abflug.", $"Changed locally – publish the changed version first (online: rev {e.Online.Rev}), otherwise departure is blocked."), true);
        // A privately published map is refused only for a public lobby; the next check lets it
        // pass as Ok in a private lobby.
        if (e.Online.Private && pub) return (LbMapUse.No, Ws.Accent, Loc.Tr("Privat veröffentlicht – nur in einer privaten Lobby. Lobby auf „Privat“ stellen oder die Karte öffentlich machen.", "Published privately – private lobbies only. Make the lobby private or the map public."), false);
        return e.Online.Private
                   ? (LbMapUse.Ok, Ws.Green, Loc.Tr($"Online veröffentlicht · Rev {e.Online.Rev} · privat – nur private Lobby", $"Published online · rev {e.Online.Rev} · private – private lobby only"), false)
                   : (LbMapUse.Ok, Ws.Green, Loc.Tr($"Online veröffentlicht · Rev {e.Online.Rev} · öffentlich", $"Published online · rev {e.Online.Rev} · public"), false);
    }

    void OpenLobbyMapPicker() => OpenLobbyBrowser();

    /// <summary>Opens the lobby map browser (optionally for the show) or closes it; sets its search text.</summary>
    internal void LobbyPickerForBridge(bool open, string search, bool forShow = false)
    {
        // forShow is passed through to the browser. A null search keeps the current text instead
        // of clearing it.
        if (open) OpenLobbyBrowser(forShow); else _lbPick = false;
        if (search != null) _lbbSearch = search;
    }

    void PickLobbyMap(WorkshopLibrary.Entry e)
    {
        if (e == null) return;
        // On failure, ChooseMap reports its reason as a German and an English text through the out
        // parameters.
        if (LobbyHost.ChooseMap(e.Dir, out string de, out string en))
        {
            _lbPick = false; _lbPickDe = _lbPickEn = "";
            _lbMapNext = _lobbyActiveNext = _lobbyNext = 0;     // Re-read the active map + status.
            Plugin.Trace("[Forge/Lobby] Karte gewählt: „" + e.Title + "“ (" + e.Id + ").");
            return;
        }
        _lbPickDe = de; _lbPickEn = en;     // Inline error under the list (won't close).
    }

    /// <summary>Lobby menu → map workshop: choose for the EXISTING lobby (offline or online) without creating a fresh one.</summary>
    void ChooseForLobby(WorkshopLibrary.Entry e)
    {
        if (e == null) return;
        // Unlike PickLobbyMap, a failure shows as a toast via Say. Success also resets the start
        // confirmation, invalidates the start state and jumps to the own lobby page.
        if (!LobbyHost.ChooseMap(e.Dir, out string de, out string en))
        {
            Say(Loc.Tr(de, en), true);
            return;
        }
        _lbPick = false;
        _lbPickDe = _lbPickEn = "";
        _lbMapNext = _lobbyActiveNext = _lobbyNext = 0;
        // A pending "start anyway" and old start errors refer to the previous map, so they are
        // dropped.
        _lbStartConfirm = false; _lbStartDe = _lbStartEn = "";
        LobbyStart.Invalidate();
        Plugin.Log.LogInfo("[Forge/Lobby] Kartenseite: „" + e.Title + "“ (" + e.Id + ") für die Lobby gewählt.");
        Say(Loc.Tr("Lobbykarte: „" + e.Title + "“ – starten unter Meine Lobby › RUNDE STARTEN.", "Lobby map: “" + e.Title + "” – start under My lobby › START ROUND."), false);
        GoLobbyMine();
    }

    /// <summary>A map worth suggesting: known online (downloaded, listed or published) and not private.</summary>
    static bool CanSuggest(WorkshopLibrary.Entry e)
        => e != null && (e.OnlineOnly || e.Downloaded || e.Online != null || e.Remote != null) && e.Remote?.Private != true && e.Online?.Private != true;

    /// <summary>Suggests a map to the host over the lobby chat.</summary>
    void SuggestToHost(string title, string author)
    {
        // Blank titles are ignored without any message.
        if (string.IsNullOrWhiteSpace(title)) return;
        string by = string.IsNullOrWhiteSpace(author) ? "" : Loc.Tr(" (von " + author + ")", " (by " + author + ")");
        var chat = ForgeChat.Instance;
        // SendSuggestion returns an error text; null or empty means it was sent.
        string err = chat == null ? Loc.Tr("Chat nicht verfügbar.", "Chat not available.")
                                  : chat.SendSuggestion(Loc.Tr("Kartenvorschlag: " + title + by, "Map suggestion: " + title + by));
        if (!string.IsNullOrEmpty(err)) { Say(err, true); return; }
        Plugin.Log.LogInfo("[Forge/Lobby] Kartenvorschlag an den Host: „" + title + "“.");
        Say(Loc.Tr("„" + title + "“ im Chat vorgeschlagen – der Host sieht es.", "Suggested “" + title + "” in the chat – the host will see it."), false);
    }

    /// <summary>A lobby chat message arrived – shown while the workshop is open.</summary>
    internal void ChatNotice(string name, string text)
    {
        // Messages are dropped while the workshop is closed.
        if (!_open) return;
        Say(name + ": " + text, false);
    }

    void GoLobbyMine()
    {
        // Clears navigation history and any open map, asset or item before switching to the own
        // lobby tab.
        _history.Clear();
        _section = Section.Lobby;
        _lobbyTab = LobbyTab.Mine;
        _page = Page.Home;
        _map = null; _asset = null; _item = null;
        _search = "";
        _scroll = Vector2.zero;
        GUIUtility.keyboardControl = 0;       // Don't end up in an input field.
    }

    // Opens one of the host's maps on its detail page in the maps section (not from the lobby-only browser).
    void OpenLobbyMapPublish(WorkshopLibrary.Entry e)
    {
        // Does nothing in the lobby-only mode, which has no maps section to open.
        if (e == null || _lobbyOnly) return;
        _lbPick = false;
        Go(Section.Maps, Page.Detail, e);
    }

    float DrawLobbyMapBox(float x, float y, float w)
    {
        float boxTop = y;
        BoxBg("lobbymap", x, y, w);
        y += Gap;
        y += DrawLobbyMapBody(x + 20, y, w - 40, false);
        // The start bar exists only for the host of an online lobby.
        if (!_lobbyOffline && _lobbyHost)
            y += DrawLobbyStartBar(x + 20, y, w - 40);
        y += 16;
        BoxEnd("lobbymap", boxTop, y);
        // Returns the box height, unlike DrawLobbyPlayers, which returns an absolute y.
        return y - boxTop;
    }

    // Host only: round start with the reasons it is blocked or not everyone is ready; a second press confirms a start anyway.
    float DrawLobbyStartBar(float x, float y, float w)
    {
        // While a start is armed, a separate bar is drawn instead of this one.
        if (LobbyArm.Armed) return DrawLobbyArmedBar(x, y, w);
        float barTop = y;
        LobbyStart.State state = LobbyStart.Current;
        // Drops the pending confirmation once a start is impossible or everyone is ready, so the
        // button falls back to the normal start.
        if (!state.CanStart || state.AllReady) _lbStartConfirm = false;
        Fill(new Rect(x, y, w, 1), Ws.LineSoft);
        y += 14;
        // Below CopySpacing the button narrows from 280 to 220; the notes get the rest minus 24
        // pixels.
        float btnW = w < CopySpacing ? 220 : 280, btnH = 56, textW = w - btnW - 24;
        List<(Icon Icon, Color Color, string Text)> notes = [];
        string title = TerminalText.Esc(state.Title);
        // _lbKindXp is compared with true, so null counts as false. When an expedition is required
        // but the active map isn't one, the button is disabled.
        bool needXp = _lbKindXp == true && !IsXpMap(_lbMapActive);
        if (needXp)
            notes.Add((Icon.Flag, Ws.Accent, Loc.Tr("Noch keine Expedition gewählt – oben über „Expedition planen“ zusammenstellen oder würfeln.", "No expedition chosen yet – put one together or roll it via “Plan expedition” above.")));
        else if (!state.CanStart)
            notes.Add((Icon.Cross, Ws.Accent, state.De == LobbyHost.MapProblemDe
                ? Loc.Tr("Start gesperrt – siehe den Hinweis zur Karte oben.", "Start blocked – see the map note above.")
                : Loc.Tr(state.De, state.En)));
        else if (state.AllReady)
            notes.Add((Icon.Check, Ws.Green, state.Players > 1
                ? Loc.Tr($"Alle {state.Players} Spieler haben „{title}“ – bereit zum Start.", $"All {state.Players} players have “{title}” – ready to start.")
                : Loc.Tr("„" + title + "“ ist bereit – du bist noch allein im Raum (Freunde über den Code einladen).", "“" + title + "” is ready – you’re still alone in the room (invite friends with the code).")));
        else
        {
            // Lists each player who isn't ready as escaped name followed by their state in
            // brackets.
            string waiting = string.Join(", ", state.NotReady.Select(n => TerminalText.Esc(n.Item1) + " (" + n.Item2 + ")"));
            notes.Add((Icon.Download, Ws.Accent, Loc.Tr("Noch nicht bereit: " + waiting + ". Am besten warten, bis alle die Karte haben – wer sie beim Start nicht hat, fliegt aus dem Raum.",
                                                        "Not ready yet: " + waiting + ". Best wait until everyone has the map – anyone without it at the start is removed from the room.")));
        }
        // Warnings are shown only when a start is possible.
        if (state.CanStart && state.WarnDe.Length > 0)
            notes.Add((Icon.Flag, Ws.Accent, Loc.Tr(state.WarnDe, state.WarnEn)));
        // A failed start's error replaces the arm note; only one of the two is shown.
        if (_lbStartDe.Length > 0)
            notes.Add((Icon.Cross, Ws.Red, Loc.Tr(_lbStartDe, _lbStartEn)));
        else if (LobbyArm.HasNote)
            notes.Add((Icon.Flag, Ws.Accent, Loc.Tr(LobbyArm.NoteDe, LobbyArm.NoteEn)));

        Caps(new Rect(x, y, textW, 16), Loc.Tr("Runde", "Round"));
        float noteY = y + 22;
        foreach ((Icon icon, Color color, string text) in notes)
        {
            GUIStyle st = St(F.Body, 13, color, TextAnchor.UpperLeft, wrap: true);
            float h = Height(st, text, textW - 24);
            IconAt(new Rect(x, noteY + 1, 16, 16), icon, color);
            Label(new Rect(x + 24, noteY, textW - 24, h), text, st);
            noteY += h + 6;
        }

        Rect startRect = new(x + w - btnW, y, btnW, btnH);
        string startLabel = _lbStartConfirm ? Loc.Tr("TROTZDEM STARTEN", "START ANYWAY") : Loc.Tr("RUNDE STARTEN", "START ROUND");
        // Enabled only when a start is possible and no expedition is missing.
        if (Button(startRect, startLabel, _lbStartConfirm ? Btn.Danger : Btn.Primary, Icon.Play, state.CanStart && !needXp, 20, true))
        {
            // Captures the confirm mode of this press before the deferred call, so a later frame's
            // state doesn't change which start runs.
            bool force = _lbStartConfirm;
            Later(() => DoLobbyStart(force));
        }
        float btnY = y + btnH + 8;
        if (_lbStartConfirm)
        {
            if (Button(new Rect(startRect.x, btnY, btnW, 34), Loc.Tr("Warten", "Wait"), Btn.Ghost, Icon.Cross))
                Later(() => _lbStartConfirm = false);
            btnY += 42;
        }
        // The bar is as tall as the taller of the note column and the button column.
        return Mathf.Max(noteY, btnY) - barTop;
    }

    void DoLobbyStart(bool force)
    {
        // Clears the last error so a new attempt starts without an old message.
        _lbStartDe = _lbStartEn = "";
        string de, en;
        if (force)
        {
            _lbStartConfirm = false;
            // A forced start that succeeds closes the panel; a failure falls through to the error
            // handling below.
            if (LobbyArm.ForceNow(out de, out en))
            {
                Close();
                return;
            }
        }
        else
        {
            // Started closes the panel, Armed refreshes the start state, and NeedsForce shows the
            // confirmation. Any other result falls through to the error handling.
            switch (LobbyArm.StartOrArm(out de, out en))
            {
                case LobbyArm.Result.Started:
                    _lbStartConfirm = false;
                    Close();
                    return;
                case LobbyArm.Result.Armed:
                    _lbStartConfirm = false;
                    LobbyStart.Invalidate();
                    return;
                case LobbyArm.Result.NeedsForce:
                    // The next press of the now red button calls this method with force set to
                    // true.
                    _lbStartConfirm = true;
                    Plugin.Log.LogInfo("[Forge/Lobby] RUNDE STARTEN: niemand zum Abwarten, aber nicht alle bereit – Bestätigung „Trotzdem starten“ angezeigt.");
                    return;
            }
        }
        // The failure text appears both in the start bar and as a toast.
        _lbStartDe = de; _lbStartEn = en;
        LobbyStart.Invalidate();
        Say(Loc.Tr(de, en), true);
    }
}
