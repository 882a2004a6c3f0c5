/*
 * Draws the workshop panel's outer shell with immediate-mode GUI on every OnGUI pass. DrawPanel
 * scales the GUI to fit the screen and handles Escape. It then draws the backdrop and window, the
 * header (brand, section tabs, close, language and user chip, search), the sub-header (sub-tabs,
 * or Back with a breadcrumb, plus create/upload buttons and a stats line), the content, the
 * confirm dialog and the toast. Clicks that navigate mostly queue a closure with Later, and
 * RunLater applies the queue after the pass, so _section, _page and the selection fields don't
 * change halfway through drawing. SubTabs and IsSubTabOn must agree on the same localized labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using LorviNex.Bridge;
using UnityEngine;
using UnityEngine.UI;
using static LorviNex.Airport.WorkshopPanel;

namespace LorviNex.Airport;

/// <summary>App shell: window, header, breadcrumbs, tabs, toasts.</summary>
internal sealed partial class WorkshopPanel : MonoBehaviour
{
    // ---- drawing --------------------------------------------------------

    private void DrawPanel()
    {
        FindFonts();
        var e = Event.current;
        // Saved so that both exit paths, the early return when closed and the end of the pass,
        // restore the caller's matrix.
        var prevMatrix = GUI.matrix;
        // Scale everything down (never below 62%) on screens smaller than 1600×900: the designed
        // coordinates no longer reach past the window edges at any common resolution. Mouse input
        // stays consistent because Unity converts cursor coords with the same (inverse) GUI matrix.
        _scale = Mathf.Clamp(Mathf.Min(Screen.width / 1600f, Screen.height / 900f), 0.62f, 1f);
        // Worked example: 1280×720 gives min(0.8, 0.8) = 0.8, while 800×600 gives min(0.5, 0.667)
        // = 0.5, which is clamped up to 0.62.
        GUI.matrix = Matrix4x4.Scale(new Vector3(_scale, _scale, 1f));
        GUI.depth = -100; // anchors drawn at the patch's main-menu label depth stay behind us
        // Screen size in designed units, so layout code works at 1600×900 scale; for example, 1280
        // / 0.8 = 1600.
        var sw = Screen.width / _scale;
        var sh = Screen.height / _scale;

        // Escape is handled before the _open check. A pending confirm dialog gets first chance.
        // Otherwise the key first drops keyboard focus, then goes Back, and only on the Home page
        // closes the panel. The event is consumed in every branch.
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
        {
            if (!ConfirmEscape())
            {
                if (GUIUtility.keyboardControl != 0)
                {
                    GUIUtility.keyboardControl = 0;
                }
                else if (_page != Page.Home)
                {
                    // Leaving the expedition planner this way clears _xpForLobby, matching the
                    // sub-header Back button.
                    if (_page == Page.Expedition) _xpForLobby = false;
                    Back();
                }
                else
                {
                    Close();
                }
            }
            e.Use();
        }
        // Also reached in the same pass right after Escape called Close, so nothing of the panel
        // is drawn.
        if (!_open)
        {
            GUI.matrix = prevMatrix;
            return;
        }
        Fill(new Rect(0, 0, sw, sh), Ws.Backdrop, 0f);
        // Window width is capped at 1720 with at least 24 units each side, and height leaves 22
        // top and bottom; for example, sw = 1600 gives winW 1552 at x = 24.
        var winW = Mathf.Min(sw - 48f, 1720f);
        var winH = sh - 44f;
        _win = new Rect(Mathf.Round((sw - winW) * 0.5f), 22f, Mathf.Round(winW), Mathf.Round(winH));
        Shadow(_win, 16f, 2.2f, 8f);
        Fill(_win, Ws.Window, 16f);
        // Mouse position relative to the window origin, because BeginGroup shifts coordinates for
        // everything drawn inside.
        _mouseTop = e.mousePosition - _win.position;
        GUI.BeginGroup(_win);
        // Label culling is on only when drawing unscaled, and the finally block switches it off
        // again.
        _cullLabels = _scale >= 1f;
        // The confirm dialog is MODAL and renders on top: suppress the panel's own click handling
        // while it is up, otherwise its Clicks punch through it.
        var confirmUp = _confirm != null;
        _overlayOpen = confirmUp;
        _overlayRect = new Rect(0, 0, _win.width, _win.height);
        var savedType = e.type;
        // While the confirm dialog is up, mouse and scroll events are turned into Ignore for the
        // header, sub-header and content. The type is restored before DrawConfirm so the dialog
        // itself still receives the click.
        var inactive = confirmUp && (e.isMouse || e.type == EventType.ScrollWheel);
        try
        {
            if (inactive) { e.type = EventType.Ignore; }
            var h0 = DebugFrames.BeginMem();
            DrawHeader(new Rect(0, 0, _win.width, 68));
            DebugFrames.EndMem("ws.Header", h0);
            h0 = DebugFrames.BeginMem();
            DrawSubHeader(new Rect(0, 68, _win.width, 50));
            DebugFrames.EndMem("ws.SubHeader", h0);
            h0 = DebugFrames.BeginMem();
            var content = new Rect(0, 118, _win.width, _win.height - 118);
            DrawContent(content);
            DebugFrames.EndMem("ws.Content", h0);
            if (inactive) { e.type = savedType; }
            // Cleared so that the finally block restores the event type only when an exception
            // skipped the restore above.
            inactive = false;
            if (confirmUp) { DrawConfirm(_win); }
            DrawToast(content);
        }
        finally
        {
            if (inactive) { e.type = savedType; }
            _overlayOpen = false;
            _cullLabels = false;
            GUI.EndGroup();
        }
        // Mouse and scroll events are consumed so they don't fall through to GUI drawn beneath the
        // panel.
        if (e.isMouse || e.type == EventType.ScrollWheel) { e.Use(); }
        GUI.matrix = prevMatrix;
        RunLater(); // navigating now builds pages, which can take real frame time — after the pass
    }

    private void DrawHeader(Rect r)
    {
        // Only the two top corners are rounded (radius 16), matching the window's top, while the
        // bottom edge meets the sub-header square.
        if (Repaint) { GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, Ws.Header, Vector4.zero, new Vector4(16f, 16f, 0f, 0f)); }
        Fill(new Rect(r.x, r.yMax - 2f, r.width, 2f), new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.85f), 0f);

        // Brand lockup
        var brandBox = new Rect(22f, 13f, 42f, 42f);
        // Two icons are drawn into the same box, one over the other, to form the logo.
        IconAt(brandBox, Icon.Mountain, Ws.Accent);
        IconAt(brandBox, Icon.Snowcap, Ws.Text);
        var brandStyle = St(F.Title, 25, Ws.Text, TextAnchor.MiddleLeft);
        var brandW = Measure(brandStyle, "PEAK WORKSHOP");
        Label(new Rect(74f, 17f, brandW + 4f, 34f), "PEAK WORKSHOP", brandStyle);

        // Section tabs start 48 units after the measured brand text.
        var navX = 74f + brandW + 48f;
        // _headerSections is a reused list, cleared and refilled each pass.
        var sections = _headerSections;
        sections.Clear();
        // Editor mode hides Multiplayer, Maps and Moderation. Lobby-only mode shows just
        // Multiplayer. Guest view keeps only Multiplayer and Maps. Assets, Items and NPCs also
        // need AssetsAllowed.
        if (!_fromEditor)
            sections.Add((Section.Lobby, Loc.Tr("MEHRSPIELER", "MULTIPLAYER")));
        if (!_lobbyOnly)
        {
            if (!_fromEditor)
                sections.Add((Section.Maps, Loc.Tr("KARTEN", "MAPS")));

            if (!GuestView)
            {
                if (AssetsAllowed) sections.Add((Section.Assets, Loc.Tr("3D-ASSETS", "3D ASSETS")));
                if (AssetsAllowed) sections.Add((Section.Items, Loc.Tr("ITEMS", "ITEMS")));
                if (AssetsAllowed) sections.Add((Section.Npcs, Loc.Tr("NPCS", "NPCS")));
                sections.Add((Section.Mine, Loc.Tr("MEINE SACHEN", "MY STUFF")));
                if (!_fromEditor && ModSectionVisible) sections.Add((Section.Mod, Loc.Tr("MODERATION", "MODERATION")));
            }
        }
        foreach (var (section, title) in sections)
        {
            var w = Measure(St(F.Title, 18, Ws.Text, TextAnchor.MiddleCenter), title) + 28f;
            var tabRect = new Rect(navX, 14f, w, 44f);
            var on = _section == section;
            var hot = Hot(tabRect);
            Label(tabRect, title, St(F.Title, 18, on ? Ws.Accent : hot ? Ws.Text : Ws.Muted, TextAnchor.MiddleCenter));
            if (on) { Fill(new Rect(tabRect.x + 12f, r.yMax - 6f, w - 24f, 4f), Ws.Accent, 2f); }
            // Clicking the active tab does nothing. A switch runs deferred and resets history,
            // selection, scroll, search and keyboard focus, so the new section starts clean on its
            // Home page.
            if (Click(tabRect) && !on)
            {
                var sect = section;
                Later(() =>
                {
                    _history.Clear();
                    _section = sect;
                    _page = Page.Home;     // every section opens on its Startseite
                    _map = null;
                    _asset = null;
                    _item = null;
                    _npc = null;
                    _scroll = Vector2.zero;
                    _search = "";
                    GUIUtility.keyboardControl = 0;
                    // In editor mode the Maps tab of My stuff is hidden (see SubTabs), so the tab
                    // is forced to Assets.
                    _mineTab = _fromEditor ? MineTab.Assets : _mineTab;
                });
            }
            navX += w + 6f;
        }

        // Right side: close button, language toggle and the user chip.
        var eventW = r.width - Gap;
        if (IconButton(new Rect(eventW - 38f, 15f, 38f, 38f), Icon.Cross, Btn.Ghost))
        {
            Later(Close);
        }
        eventW -= 46f;
        // Compact language toggle next to the close button.
        var localeBtnR = new Rect(eventW - 46f, 19f, 46f, 30f);
        if (Button(localeBtnR, Loc.Code.ToUpperInvariant(), Btn.Secondary, Icon.None, size: 13))
        {
            // The language switch runs after the pass, so a whole pass is always drawn in one
            // language.
            Later(() => { Loc.Toggle(); _status = ""; _styles.Clear(); });
        }
        eventW -= 56f;
        var nm = WorkshopLibrary.Name;
        var userStyle = St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft, false, true);
        // Name width is capped at 160; the chip adds 44 for the avatar circle and padding.
        var nameW = Mathf.Min(160f, Measure(userStyle, nm));
        var userR = new Rect(eventW - nameW - 44f, 17f, nameW + 44f, 34f);
        Fill(userR, new Color(1f, 1f, 1f, 0.05f), 17f);
        var av = new Rect(userR.x + 3f, userR.y + 3f, 28f, 28f);
        // The avatar color comes from the name's hash: Mathf.Abs(hash % 100) lies in 0–99, so a
        // remainder of -37 gives t = 0.37 between the accent and blue colors.
        Fill(av, Color.Lerp(Ws.Accent, Ws.Blue, Mathf.Abs(nm.GetHashCode() % 100) / 100f), 14f);
        // The initial is recomputed only when the name changes; an empty name shows "?".
        if (!string.Equals(nm, _avatarName, StringComparison.Ordinal))
        {
            _avatarName = nm;
            _avatarInitial = nm.Length > 0 ? nm.Substring(0, 1).ToUpperInvariant() : "?";
        }
        Label(av, _avatarInitial, St(F.Title, 15, Ws.Ink, TextAnchor.MiddleCenter));
        Label(new Rect(av.xMax + 7f, userR.y, nameW + 4f, userR.height), EscC(nm), userStyle);

        // Search field. Editing pages have no library to search; the Lobby, Mine and Mod sections
        // have no own browser.
        eventW = userR.x - 12f;
        if (_section != Section.Mine && _section != Section.Lobby && _section != Section.Mod && !(_page is Page.Wizard or Page.Upload or Page.RouteEdit or Page.EditMeta or Page.EditTextures or Page.ItemEdit or Page.NpcEdit or Page.Expedition))
        {
            // The search field takes the free space between the last tab and the user chip, less
            // 24, clamped to 150–320.
            var searchW = Mathf.Clamp(eventW - navX - 24f, 150f, 320f);
            var searchRect = new Rect(eventW - searchW, 16f, searchW, 36f);
            var searchHint = _section == Section.Items ? Loc.Tr("Items durchsuchen …", "Search items …")
                : _section == Section.Assets ? Loc.Tr("3D-Assets durchsuchen …", "Search 3D assets …")
                : _section is Section.Maps ? Loc.Tr("Karten durchsuchen …", "Search maps …")
                : Loc.Tr("Suchen …", "Search …");
            var typed = Field(searchRect, _search, "ws_search", searchHint, Icon.Search);
            // Any edit resets the filter to page 0. Typing a non-empty query on a page other than
            // Browse or Game items jumps to Browse, except in My stuff. Coming from a Detail page,
            // that page is pushed to history first so Back returns to it.
            if (typed != _search)
            {
                _search = typed;
                if (_page != Page.Browse && _page != Page.GameItems && _section != Section.Mine && _search.Length > 0)
                {
                    Later(() => { if (_page == Page.Detail) { PushHistory(); } _page = Page.Browse; _map = null; _asset = null; _item = null; _scroll = Vector2.zero; });
                }
                Filter.page = 0;
            }
        }
    }

    private void DrawSubHeader(Rect r)
    {
        Fill(r, Ws.SubHeader, 0f);
        Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), Ws.LineSoft, 0f);
        var x = 22f;
        // These are the pages that show Back plus a breadcrumb instead of sub-tabs; the same set
        // hides the header search, together with Detail here.
        var detail = _page == Page.Detail || _page == Page.Wizard || _page == Page.Upload || _page == Page.RouteEdit || _page == Page.EditMeta || _page == Page.EditTextures || _page == Page.ItemEdit || _page == Page.NpcEdit || _page == Page.Expedition;
        if (detail)
        {
            // Unlike the Escape path, this Back runs immediately during the pass.
            if (Button(new Rect(x, r.y + 9f, 104f, 32f), Loc.Tr("Zurück", "Back"), Btn.Ghost, Icon.ChevL)) { if (_page == Page.Expedition) _xpForLobby = false; Back(); }
            x += 116f;
            // 300 units are left free on the right for the action buttons.
            Label(new Rect(x, r.y, r.width - x - 300f, r.height), Breadcrumb(), St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft));
        }
        else
        {
            foreach (var t in SubTabsCached(St(F.Body, 14, Ws.Text, TextAnchor.MiddleCenter, false, true)))
            {
                var rect = new Rect(x, r.y + 9f, t.Width, 32f);
                // Page tabs are lit when their page is current; action tabs (lobby and My stuff)
                // have no page of their own and are matched by label in IsSubTabOn.
                var on = t.Action == null ? _page == t.Page : IsSubTabOn(t.Label);
                var hot = Hot(rect);
                if (on || hot)
                {
                    Fill(rect, on ? Ws.Button : new Color(1f, 1f, 1f, 0.04f), 16f);
                }
                Label(rect, t.Text, St(F.Body, 14, on ? Ws.Text : hot ? Ws.Text : Ws.Muted, TextAnchor.MiddleCenter, false, on));
                if (Click(rect, 0))
                {
                    if (t.Action != null) { Later(t.Action); }
                    else { SubTabPage(t.Page); }
                }
                x += t.Width + 4f;
            }
        }
        var tx = r.width - 22f;
        // Create and upload buttons appear on list pages and on Detail, never inside an editor.
        // They stack right to left, each step 10 wider than its button (176 + 10 = 186).
        if (!detail || _page == Page.Detail)
        {
            if (_section == Section.Maps || (_section == Section.Mine && !_fromEditor))
            {
                if (Workshop && CanDepart && !LobbyStart.Multiplayer)
                {
                    var rect = new Rect(tx - 176f, r.y + 8f, 176f, 34f);
                    if (Button(rect, Loc.Tr("Karte erstellen", "Create map"), Btn.Primary, Icon.Plus))
                    {
                        Later(StartWizard);
                    }
                    tx -= 186f;
                    // Maps section: plan an expedition straight off the menu.
                    if (_section == Section.Maps)
                    {
                        var ex = new Rect(tx - 196f, r.y + 8f, 196f, 34f);
                        if (Button(ex, Loc.Tr("Expedition planen", "Plan expedition"), Btn.Secondary, Icon.Mountain))
                            Later(StartExpeditionPlanner);
                        tx -= 206f;
                    }
                }
            }
            if (_section == Section.Npcs && AssetsAllowed)
            {
                var rect = new Rect(tx - 176f, r.y + 8f, 176f, 34f);
                if (Button(rect, Loc.Tr("NPC erstellen", "Create NPC"), Btn.Primary, Icon.Plus))
                    Later(() => StartNpcEditor(null, null, false));
                tx -= 186f;
            }
            if (_section == Section.Items && AssetsAllowed)
            {
                var rect = new Rect(tx - 176f, r.y + 8f, 176f, 34f);
                if (Button(rect, Loc.Tr("Item erstellen", "Create item"), Btn.Primary, Icon.Plus))
                    Later(() => StartItemEditor(null, null, false));
                tx -= 186f;
            }
            // Parsed as (_section is Assets or Mine) && AssetsAllowed, so both sections need
            // permission; the button is primary only in Assets.
            if (_section is Section.Assets or Section.Mine && AssetsAllowed)
            {
                var rect = new Rect(tx - 176f, r.y + 8f, 176f, 34f);
                if (Button(rect, Loc.Tr("Asset hochladen", "Upload asset"),
                    _section == Section.Assets ? Btn.Primary : Btn.Secondary, Icon.Upload))
                {
                    Later(StartUpload);
                }
                tx -= 186f;
            }
        }
        // The stats line sits left of whatever buttons were placed, using the final tx.
        if (!detail) { Label(new Rect(tx - 260f, r.y, 250f, r.height), _section == Section.Lobby ? LobbyStats() : StatsText(), St(F.Body, 12, Ws.Faint, TextAnchor.MiddleRight)); }
    }

    private void SubTabPage(Page p)
    {
        // Deferred like the header tabs; it also clears history and the current selection.
        Later(() => { _page = p; _map = null; _asset = null; _item = null; _scroll = Vector2.zero; _history.Clear(); });
    }

    // Cached "N Karten · M Assets" header line — rebuilt only when a count or load flag changes
    // instead of formatting it on every OnGUI repaint.
    private string StatsText()
    {
        // Three counts are packed into one long key, 20 bits each (clamped to 0–1048575), with
        // flags in bits 60–62. For example, 3 maps, 5 assets, 2 items with assets allowed gives 3
        // | 5<<20 | 2<<40 | 1<<60.
        var key = (long)Mathf.Clamp(WorkshopLibrary.Entries.Count, 0, 1048575)
            | ((long)Mathf.Clamp(WorkshopAssets.Items.Count, 0, 1048575) << 20)
            | ((long)Mathf.Clamp(WorkshopItems.Items.Count, 0, 1048575) << 40)
            | (AssetsAllowed ? (1L << 60) : 0L) | (WorkshopLoad.Busy ? (1L << 61) : 0L) | (WorkshopLoad.LoadedOnce ? (1L << 62) : 0L);
        // The delegate rebuilds the text from the key alone, unpacking the same bit fields.
        return Txt(9301, key, k =>
        {
            var nm = (int)(k & 0xFFFFF);
            var na = (int)((k >> 20) & 0xFFFFF);
            var ni = (int)((k >> 40) & 0xFFFFF);
            // Asset and item counts are appended only when bit 60 (assets allowed) is set.
            var s = TmCount(nm, "Karte", "Karten", "map", "maps") + ((k & (1L << 60)) != 0 ? " · " + TmCount(na, "Asset", "Assets", "asset", "assets")
                 + " · " + TmCount(ni, "Item", "Items", "item", "items") : "");
            if ((k & (1L << 61)) != 0) {
                // While loading, the prefix reads "Refreshing" if a load has completed before,
                // otherwise "Loading".
                s = ((k & (1L << 62)) != 0 ? Loc.Tr("Aktualisiere … · ", "Refreshing … · ") : Loc.Tr("Lädt … · ", "Loading … · ")) + s;
            }
            return s;
        });
    }

    private string Breadcrumb()
    {
        // Mine and Mod both fall through to "My stuff".
        var root = _section == Section.Maps ? Loc.Tr("Karten", "Maps")
            : _section == Section.Assets ? Loc.Tr("3D-Assets", "3D assets")
            : _section == Section.Items ? Loc.Tr("Items", "Items")
            : _section == Section.Npcs ? Loc.Tr("NPCs", "NPCs")
            : _section == Section.Lobby ? Loc.Tr("Mehrspieler", "Multiplayer")
            : Loc.Tr("Meine Sachen", "My stuff");
        // On Detail the leaf is the first non-null title among map, asset and item; the NPC title
        // counts only in the NPCs section. Titles are escaped before being placed in rich text.
        var leaf = _page switch
        {
            Page.Detail => TerminalText.Esc(_map?.Title ?? _asset?.Title ?? _item?.Title
                ?? (_section == Section.Npcs ? _npc?.Title : null) ?? ""),
            Page.ItemEdit => _item != null
                ? TerminalText.Esc(_item.Title) + "  ›  " + Loc.Tr("Bearbeiten", "Edit")
                : Loc.Tr("Item erstellen", "Create item"),
            Page.NpcEdit => _neEntry != null
                ? TerminalText.Esc(_neEntry.Title) + "  ›  " + Loc.Tr("Bearbeiten", "Edit")
                : Loc.Tr("NPC erstellen", "Create NPC"),
            Page.Wizard => Loc.Tr("Karte erstellen", "Create map"),
            Page.Expedition => Loc.Tr("Expedition planen", "Plan expedition"),
            Page.Upload => Loc.Tr("Asset hochladen", "Upload asset"),
            Page.RouteEdit => TerminalText.Esc(_map?.Title ?? "") + "  ›  " + Loc.Tr("Route bearbeiten", "Edit route"),
            Page.EditMeta => TerminalText.Esc(_map?.Title ?? _asset?.Title ?? "") + "  ›  " + Loc.Tr("Angaben bearbeiten", "Edit details"),
            Page.EditTextures => TerminalText.Esc(_asset?.Title ?? "") + "  ›  " + Loc.Tr("Texturen & Maßstab", "Textures & scale"),
            _ => "",
        };
        // Only the leaf is bold and in the main text color; the root keeps the muted label style.
        return root + "  ›  <color=#" + Ws.TextHex + "><b>" + leaf + "</b></color>";
    }

    private static bool InLobbyRoom
    {
        get
        {
            // Any exception from querying Photon is treated as not being in a room.
            try { return PhotonNetwork.InRoom; }
            catch { return false; }
        }
    }

    private static string MineLobbyLabel => InLobbyRoom
        ? Loc.Tr("Meine Lobby", "My lobby")
        : Loc.Tr("Lobby erstellen", "Create lobby");

    /// <summary>
    /// Matches by the localized label text, so these strings must equal those yielded by SubTabs in
    /// the current language. Sections other than My stuff and Multiplayer always return false.
    /// </summary>
    private bool IsSubTabOn(string label)
    {
        if (_section == Section.Mine
            && ((_mineTab == MineTab.Maps && label == Loc.Tr("Meine Karten", "My maps"))
                || (_mineTab == MineTab.Assets && label == Loc.Tr("Meine Assets", "My assets"))
                || (_mineTab == MineTab.Items && label == Loc.Tr("Meine Items", "My items"))
                || (_mineTab == MineTab.Subs && label == Loc.Tr("Abonniert", "Subscribed"))
                || (_mineTab == MineTab.Trash && label == Loc.Tr("Papierkorb", "Trash"))))
        {
            return true;
        }
        if (_section != Section.Lobby) { return false; }
        return (_lobbyTab == LobbyTab.Mine && label == MineLobbyLabel)
            || (_lobbyTab == LobbyTab.Browse && label == Loc.Tr("Lobbys finden", "Find lobbies"))
            || (_lobbyTab == LobbyTab.Code && label == Loc.Tr("Mit Code beitreten", "Join with code"));
    }

    /// <summary>
    /// Yields each sub-tab as label, target page, count (-1 where none is computed) and an optional
    /// action. Action tabs keep Page.Home and change a tab field instead of the page.
    /// </summary>
    private IEnumerable<(string Label, Page Page, int Count, Action Action)> SubTabs()
    {
        // Local factories build the closures that switch lobby or My stuff tabs and return to Home
        // with scroll reset.
        Action ToLobby(LobbyTab tab) => () => { _lobbyTab = tab; _page = Page.Home; _scroll = Vector2.zero; };
        Action ToMine(MineTab tab) => () => { _mineTab = tab; _page = Page.Home; _scroll = Vector2.zero; };

        // Moderation has no sub-tabs.
        if (_section == Section.Mod) { yield break; }
        if (_section == Section.Lobby)
        {
            // The own-lobby tab carries the player count only while in a room. It is placed first
            // in a room, and after "Find lobbies" otherwise.
            var mine = (MineLobbyLabel, Page.Home, InLobbyRoom ? LobbyPlayerCount() : -1, ToLobby(LobbyTab.Mine));
            // In a room the own lobby leads; otherwise "create lobby" follows the browser.
            if (InLobbyRoom) { yield return mine; }
            yield return (Loc.Tr("Lobbys finden", "Find lobbies"), Page.Home, -1, ToLobby(LobbyTab.Browse));
            if (!InLobbyRoom) { yield return mine; }
            yield return (Loc.Tr("Mit Code beitreten", "Join with code"), Page.Home, -1, ToLobby(LobbyTab.Code));
            yield break;
        }
        if (_section == Section.Mine)
        {
            // Editor mode hides My maps and Trash; the asset, item and subscription tabs need
            // AssetsAllowed.
            if (!_fromEditor)
                yield return (Loc.Tr("Meine Karten", "My maps"), Page.Home, WorkshopLibrary.Entries.Count(e => e.Mine), ToMine(MineTab.Maps));
            if (AssetsAllowed)
            {
                yield return (Loc.Tr("Meine Assets", "My assets"), Page.Home, WorkshopAssets.Items.Count(a => a.Mine), ToMine(MineTab.Assets));
                yield return (Loc.Tr("Meine Items", "My items"), Page.Home, WorkshopItems.Items.Count(i => i.Mine), ToMine(MineTab.Items));
                yield return (Loc.Tr("Abonniert", "Subscribed"), Page.Home, WorkshopAssets.Items.Count(a => a.Subscribed), ToMine(MineTab.Subs));
            }
            if (!_fromEditor)
                yield return (Loc.Tr("Papierkorb", "Trash"), Page.Home, TrashCount, ToMine(MineTab.Trash));
            yield break;
        }
        if (_section == Section.Npcs)
        {
            yield return (Loc.Tr("Startseite", "Home"), Page.Home, -1, null);
            yield return (Loc.Tr("Durchsuchen", "Browse"), Page.Browse, -1, null);
            // The NPC list count is the full WorkshopNpcs.Items count, not filtered by ownership.
            yield return (Loc.Tr("Meine & geladene", "Mine & downloaded"), Page.Subscribed, WorkshopNpcs.Items.Count, null);
            yield break;
        }
        // Maps, Assets and Items share Home and Browse, followed by section-specific extras.
        yield return (Loc.Tr("Startseite", "Home"), Page.Home, -1, null);
        yield return (Loc.Tr("Durchsuchen", "Browse"), Page.Browse, -1, null);
        if (_section == Section.Assets)
        {
            yield return (Loc.Tr("Abonniert", "Subscribed"), Page.Subscribed, WorkshopAssets.Items.Count(a => a.Subscribed), null);
        }
        if (_section == Section.Items)
        {
            // Game items counts the entries returned by WorkshopItems.VanillaItems.
            yield return (Loc.Tr("Spiel-Items", "Game items"), Page.GameItems, WorkshopItems.VanillaItems().Count, null);
            yield return (Loc.Tr("Abonniert", "Subscribed"), Page.Subscribed, WorkshopItems.Items.Count(i => i.Subscribed), null);
        }
    }
}
