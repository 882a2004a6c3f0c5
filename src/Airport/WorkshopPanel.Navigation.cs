/*
 * Handles navigation for the workshop panel: opening and closing it, deep links from other code,
 * the back stack, and deferred page changes. Page changes are queued through Later and run by
 * RunLater, so a click changes section, page and selection together in one place. The history
 * stack holds tuples of section, page, selected map, asset, item and scroll offset.
 * OnWorkshopApplied and Back re-resolve those references against the current catalogues by Id.
 * Open, OpenFromEditor, Show and OpenSection set the fields that State reports as JSON, and Close
 * restores the cursor state saved on opening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using LorviNex.Build.Models;
using LorviNex.Editor;
using LorviNex.Generation;
using UnityEngine;
using Newtonsoft.Json.Linq;
using LorviNex.Online;

namespace LorviNex.Airport;

internal sealed partial class WorkshopPanel : MonoBehaviour
{
    // Nach dem Neuladen der Kataloge: die Vorgeschichte (Stack) trägt die Referenzen des Moments, in dem
    // sie aufgenommen wurde. Jede offene Referenz wird auf den gerade gültigen Eintrag gezogen (Id, bei
    // heruntergeladenen Karten auch NetId).
    private void OnWorkshopApplied()
    {
        // Resolves a map reference in order: the same entry if it is still in the catalogue, then
        // a catalogue entry with the same Id, then, for downloaded maps, a downloaded entry whose
        // NetId matches ignoring case. If none of these match, the old reference is kept.
        WorkshopLibrary.Entry M(WorkshopLibrary.Entry m)
        {
            if (m == null || WorkshopLibrary.Entries.Contains(m))
            {
                return m;
            }

            WorkshopLibrary.Entry byId = WorkshopLibrary.Entries.FirstOrDefault((WorkshopLibrary.Entry e) => e.Id == m.Id);
            if (byId != null)
            {
                return byId;
            }

            if (m.Downloaded)
            {
                WorkshopLibrary.Entry local = WorkshopLibrary.Entries.FirstOrDefault((WorkshopLibrary.Entry e) => e.Downloaded && string.Equals(e.NetId, m.NetId, StringComparison.OrdinalIgnoreCase));
                if (local != null)
                {
                    return local;
                }
            }

            return m;
        }
        WorkshopAssets.Item A(WorkshopAssets.Item f)
        {
            // Read-only assets are returned unchanged and are never looked up again; every other
            // asset missing from the list is looked up by Id, and the old object is kept if Find
            // returns null.
            if (f == null || f.ReadOnly || WorkshopAssets.Items.Contains(f))
            {
                return f;
            }
            else
            {
                WorkshopAssets.Item byId = WorkshopAssets.Find(f.Id);
                if (byId != null)
                {
                    return byId;
                }
                else
                {
                    return f;
                }
            }
        }
        WorkshopItems.Entry I(WorkshopItems.Entry i)
        {
            // Resolves items by the same rules as assets: read-only items and items already in the
            // list are kept, and other items are looked up by Id.
            if (i == null || i.ReadOnly || WorkshopItems.Items.Contains(i))
            {
                return i;
            }
            else
            {
                WorkshopItems.Entry byId = WorkshopItems.Find(i.Id);
                if (byId != null)
                {
                    return byId;
                }
                else
                {
                    return i;
                }
            }
        }
        _map = M(_map);
        _asset = A(_asset);
        _item = I(_item);
        // Runs after the current selection is re-resolved, so it sees the updated map, asset and
        // item.
        ResolvePendingOnline();
        if (_history.Count > 0)
        {
            (Section, Page, WorkshopLibrary.Entry, WorkshopAssets.Item, WorkshopItems.Entry, float)[] snap = _history.ToArray();
            _history.Clear();
            for (int i = snap.Length - 1; i >= 0; i--)
            {
                (Section s, Page p, WorkshopLibrary.Entry ms, WorkshopAssets.Item acs, WorkshopItems.Entry its, float sc) = snap[i];
                // The saved scroll offset is kept; only the references are re-resolved.
                _history.Push((s, p, M(ms), A(acs), I(its), sc));
            }
        }
    }

    /// <summary>
    /// Queues an action for the next RunLater; null actions are dropped.
    /// </summary>
    private void Later(Action a)
    {
        if (a != null)
        {
            _later.Add(a);
        }
    }

    private void RunLater()
    {
        if (_later.Count == 0)
        {
            return;
        }
        // Copies the queue and clears it before running, so actions queued by a running job wait
        // for the next call instead of changing the list during the loop.
        Action[] jobs = _later.ToArray();
        _later.Clear();
        foreach (Action j in jobs)
        {
            try
            {
                // A failing job is logged and shown in the status line, and the remaining jobs
                // still run.
                j();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[Forge] Workshop: " + ex);
                Say(Loc.Tr("Fehler: ", "Error: ") + ex.Message, true);
            }
        }
    }

    internal void Open(string mode)
    {
        // Any value other than "edit" or "play", including null, becomes "forge".
        _mode = (mode == "edit" || mode == "play") ? mode : "forge";
        _fromEditor = false;
        _lobbyOnly = false;
        ReloadAll();
        _later.Clear();
        _history.Clear();
        _map = null;
        _asset = null;
        _planEditing = false;
        _plan = null;
        // The cursor state is saved only on the first open, so calling Open again while the panel
        // is open keeps the state from before the workshop. The starting section and page are also
        // set only then, so a repeated Open keeps the current section.
        if (!_open)
        {
            _lockBefore = Cursor.lockState;
            _visibleBefore = Cursor.visible;
            _open = true;
            _section = LobbyStart.Multiplayer ? Section.Lobby : Section.Maps;
            _page = Page.Home;
            if (_section == Section.Lobby)
            {
                _lobbyTab = LobbyTab.Mine;
            }
        }
        // Resets to Maps if the last section was Assets and assets are not allowed now.
        if (_section == Section.Assets && !AssetsAllowed)
        {
            _section = Section.Maps;
        }
        _scroll = Vector2.zero;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    // Aus dem Level-Editor geöffnet: zeigt immer Assets; assetId springt direkt in dessen Detailseite.
    internal void OpenFromEditor(string assetId = null)
    {
        // Does nothing when assets are not allowed, because this entry point always shows the
        // Assets section.
        if (!AssetsAllowed)
        {
            return;
        }
        _mode = "edit";
        _fromEditor = true;
        _npc = null;
        _lobbyOnly = false;
        ReloadAll();
        // Vorauswahl aus dem Editor: synchron laden, nicht auf den ersten Workshop-Start warten.
        if (!string.IsNullOrEmpty(assetId))
        {
            WorkshopLoad.EnsureLoaded(true);
        }
        _later.Clear();
        _history.Clear();
        _map = null;
        if (!_open)
        {
            _lockBefore = Cursor.lockState;
            _visibleBefore = Cursor.visible;
            _open = true;
        }
        _section = Section.Assets;
        // Find needs the catalogue loaded synchronously above; if the id is not found, the Assets
        // home page opens instead.
        _asset = string.IsNullOrEmpty(assetId) ? null : WorkshopAssets.Find(assetId);
        _page = (_asset != null) ? Page.Detail : Page.Home;
        _scroll = Vector2.zero;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private void ReloadAll()
    {
        // Returns right away; Open and OpenFromEditor go on without waiting for the load to
        // finish.
        WorkshopLoad.Start(AssetsAllowed);
    }

    // Direkteinstieg: Workshop öffnen + auf Thema/Eintrag springen.
    internal void Show(string tab, string mapId, bool plan = false, string section = null, string assetId = null, string itemId = null)
    {
        // Opens with the current mode if the panel is closed; the loads are then made sure to
        // finish before the section and selection are resolved.
        if (!_open)
        {
            Open(_mode);
        }
        WorkshopLoad.EnsureLoaded(AssetsAllowed);
        _history.Clear();
        string sec = (section ?? "").ToLowerInvariant();
        string home = (tab ?? "").ToLowerInvariant();
        // Lobby deep links return early and clear every selection. They count as multiplayer-only
        // when the panel is shown outside the airport and the main menu.
        if (IsLobbySection(sec) || home == "lobby")
        {
            _section = Section.Lobby;
            _lobbyTab = LobbyTabOf(home);
            _lobbyOnly = !InAirport && !MainMenuLobby.InMainMenu;
            _page = Page.Home;
            _map = null;
            _asset = null;
            _item = null;
            _search = "";
            _scroll = Vector2.zero;
            return;
        }
        _lobbyOnly = false;
        // The branches are checked in order, so an item id or items tab wins over asset hints. If
        // no branch matches, the current section stays. Sections that need assets are entered only
        // when AssetsAllowed.
        if (sec == "items" || !string.IsNullOrEmpty(itemId)
            || home == "games" || home == "gameitems" || home == "newitem")
        {
            if (AssetsAllowed) _section = Section.Items;
        }
        else if (sec == "assets" || sec == "3d" || !string.IsNullOrEmpty(assetId)
            || home == "upload" || ((home == "subscribed") && _section != Section.Items))
        {
            if (AssetsAllowed) _section = Section.Assets;
        }
        else if (sec == OriginMine || home == OriginMine || sec == "trash" || home == "trash")
        {
            _section = Section.Mine;
        }
        else if (sec == "maps" || !string.IsNullOrEmpty(mapId) || home == "new" || home == "wizard"
            || home == "expedition")
        {
            _section = Section.Maps;
        }
        _map = null;
        _asset = null;
        if (_section == Section.Mine)
        {
            // Maps the tab name to a Mine tab; an unknown name keeps the current tab.
            _mineTab = home == "trash" || sec == "trash" ? MineTab.Trash
                : home == "assets" ? MineTab.Assets : home == "items" ? MineTab.Items
                : home == "subs" ? MineTab.Subs : home == "maps" ? MineTab.Maps : _mineTab;
        }
        _item = null;
        _page = home == "browse" ? Page.Browse : home == "upload" ? Page.Upload
            : home == "subscribed" ? Page.Subscribed
            : (home == "games" || home == "gameitems") ? Page.GameItems
            : Page.Home;
        // Starts the item editor and returns, so a new item ignores the ids passed in.
        if (home == "newitem")
        {
            StartItemEditor(null, null, false);
            return;
        }
        if (!string.IsNullOrEmpty(itemId))
        {
            // Looks up the local catalogue first, then online-only items. The "online:" prefix is
            // removed and case is ignored, so "online:abc" matches a remote Id "ABC".
            _item = WorkshopItems.Find(itemId)
                    ?? ItemsAll.FirstOrDefault(i => i.OnlineOnly && string.Equals(i.Remote.Id, itemId.Replace("online:", ""), StringComparison.OrdinalIgnoreCase));
            if (_item != null)
            {
                _page = Page.Detail;
            }
        }
        // The wizard and the expedition planner return early, before the map and asset ids are
        // resolved; "upload" starts the upload and goes on.
        if (home == "new" || home == "wizard")
        {
            StartWizard();
            return;
        }
        if (home == "expedition")
        {
            StartExpeditionPlanner();
            return;
        }
        if (home == "upload")
        {
            StartUpload();
        }
        if (!string.IsNullOrEmpty(mapId))
        {
            // Three-stage lookup: local Id, then downloaded NetId ignoring case, then a remote
            // entry with the prefix removed. The remote entry must be online-only or have online
            // data.
            _map = WorkshopLibrary.Entries.FirstOrDefault(e => e.Id == mapId)
                   ?? WorkshopLibrary.Entries.FirstOrDefault(e => e.Downloaded && string.Equals(e.NetId, mapId, StringComparison.OrdinalIgnoreCase))
                   ?? MapsAll.FirstOrDefault(e => e.Remote != null
                        && string.Equals(e.Remote.Id, mapId.Replace("online:", ""), StringComparison.OrdinalIgnoreCase)
                        && (e.OnlineOnly || e.Online != null));
            if (_map != null)
            {
                _page = Page.Detail;
                // The route editor opens only when plan is requested, the Workshop flag is set and
                // the map is not downloaded.
                if (plan && Workshop && !_map.Downloaded)
                {
                    OpenRouteEditor(_map);
                }
            }
        }
        // Resolved last, so when both ids are given the asset sets the page to Detail as well.
        if (!string.IsNullOrEmpty(assetId))
        {
            _asset = WorkshopAssets.Find(assetId)
                     ?? AssetsAll.FirstOrDefault(a => a.OnlineOnly && string.Equals(a.Remote.Id, assetId.Replace("online:", ""), StringComparison.OrdinalIgnoreCase));
            if (_asset != null)
            {
                _page = Page.Detail;
            }
        }
        _scroll = Vector2.zero;
    }

    // Direkteinstieg in einen Bereich, auch in eine Lobby-Untersektion (z. B. lobby/code).
    internal void OpenSection(string section)
    {
        // Example: "Lobby/Code" is trimmed and lowercased, then split at the first '/', '.' or ':'
        // into key "lobby" and subKey "code", which selects LobbyTab.Code.
        string key = (section ?? "").Trim().ToLowerInvariant();
        string subKey = "";
        // Der Teil hinter dem Trenner wählt den Lobby-Reiter.
        int slash = key.IndexOfAny(new[] { '/', '.', ':' });
        if (slash >= 0)
        {
            subKey = key[(slash + 1)..];
            key = key[..slash];
        }
        bool lobby = IsLobbySection(key);
        // Reopens when the panel came from the editor, because Open resets _fromEditor and the
        // editor-only state.
        if (!_open || _fromEditor)
        {
            Open(_mode);
        }
        _history.Clear();
        _lobbyOnly = lobby && !InAirport && !MainMenuLobby.InMainMenu;
        // Asset and item keys fall through to Maps when assets are not allowed, and any unknown
        // key also opens Maps.
        _section = lobby ? Section.Lobby
            : (key == "assets" || key == "3d") && AssetsAllowed ? Section.Assets
            : key == "items" && AssetsAllowed ? Section.Items
            : key == OriginMine ? Section.Mine : Section.Maps;
        if (lobby)
        {
            _lobbyTab = LobbyTabOf(subKey);
        }
        _page = Page.Home;
        _map = null;
        _asset = null;
        _item = null;
        _search = "";
        _scroll = Vector2.zero;
        // Clears the IMGUI keyboard focus so no text field keeps focus in the new section.
        GUIUtility.keyboardControl = 0;
        Plugin.Trace($"[Forge/Lobby] Workshop: Bereich {_section}{(lobby ? " › " + _lobbyTab : "")} geöffnet{(_lobbyOnly ? " (nur Mehrspieler)" : "")}.");
    }

    /// <summary>
    /// Accepts the three lobby spellings; callers pass strings that are already lowercased.
    /// </summary>
    private static bool IsLobbySection(string s)
        => s == "lobby" || s == "multiplayer" || s == "mehrspieler";

    /// <summary>
    /// Any other value, including the empty string from a section without a sub-key, selects the
    /// Mine tab.
    /// </summary>
    private static LobbyTab LobbyTabOf(string t)
        => t == "browse" || t == "find" ? LobbyTab.Browse
           : t == "code" || t == "join" ? LobbyTab.Code : LobbyTab.Mine;

    // ---- Zustand melden ---------------------------------------------------------------
    internal JObject State()
    {
        // Builds a JSON snapshot of the panel. Fields that do not apply to the current section or
        // page are null rather than missing, so readers can tell that a key is not relevant at the
        // moment.
        JObject state = new()
        {
            ["open"] = _open,
            ["section"] = _section.ToString().ToLowerInvariant(),
            ["page"] = _page.ToString().ToLowerInvariant(),
            ["map"] = _map?.Id,
            ["mapDownloaded"] = _map?.Downloaded,
            ["asset"] = _asset?.Id,
            ["item"] = _item?.Id,
            ["wizardStep"] = _page == Page.Wizard ? _wzStep : null,
            ["lobbyTab"] = _section == Section.Lobby ? _lobbyTab.ToString().ToLowerInvariant() : null,
            ["lobbyOnly"] = _lobbyOnly,
            ["guest"] = GuestView,
            ["lobbyExpedition"] = _section == Section.Lobby ? (bool?)LobbyIsExpedition : null,
            ["fromEditor"] = _fromEditor,
            ["confirm"] = ConfirmKey,
            ["loading"] = WorkshopLoad.Busy,
            ["thumbsPending"] = ThumbLoader.Pending,
            ["listPage"] = ListPageState(),
            ["maps"] = WorkshopLibrary.Entries.Count,
            ["assets"] = WorkshopAssets.Items.Count,
            ["items"] = WorkshopItems.Items.Count,
            ["onlineOnly"] = new JObject
            {
                ["maps"] = MapsAll.Count(e => e.OnlineOnly),
                ["assets"] = AssetsAll.Count(a => a.OnlineOnly),
                ["items"] = ItemsAll.Count(i => i.OnlineOnly),
            },
            ["detailOnline"] = (_map?.Remote ?? _asset?.Remote ?? _item?.Remote)?.Id,
            ["mapNet"] = _map != null && _map.Downloaded ? new JObject
            {
                ["dir"] = _map.Dir,
                ["netId"] = _map.NetId,
                ["onlineId"] = _map.Remote?.Id ?? _map.NetOnlineId,
                ["rev"] = _map.NetRev,
                ["pkg"] = _map.NetPkg,
                ["cid"] = _map.NetCid,
                ["remoteRev"] = _map.Remote?.Rev,
                ["outdated"] = _map.Outdated,
                ["updateBlocked"] = ComputeUpdateBlock("map", _map.Dir, _map.NetCid)?.Item1,
            } : null,
            ["viewer"] = _viewer != null ? _viewer.Diagnostics() : null,
            ["expedition"] = _page == Page.Expedition ? ExpeditionState() : null,
            ["fromMap"] = _asset?.FromMapId ?? _item?.FromMapId,
            // Inhaltsbausteine der Karte: wo sie im Level vorkommen; ungenutzte Dateien zum Aufräumen.
            ["mapUses"] = _page == Page.Detail && _section == Section.Maps && _map != null
                ? new JArray(MapContents.For(_map).Select(u => new JObject
                {
                    ["type"] = u.IsNpc ? "npc" : u.IsItem ? "item" : "model",
                    ["id"] = u.A?.Id ?? u.I?.Id ?? u.N?.Id ?? u.T?.Id,
                    ["title"] = u.Title,
                    ["prefab"] = u.A?.Prefab ?? u.I?.Prefab,
                    ["inMap"] = u.InMap,
                    ["readOnly"] = u.ReadOnly,
                    [MapLocal] = u.Local,
                    ["downloaded"] = u.Downloaded,
                })) : null,
            ["mapUnusedFiles"] = (_page == Page.Detail && _section == Section.Maps && _map != null)
                ? MapContents.UnusedFiles : (int?)null,
            ["mapUnusedNames"] = (_page == Page.Detail && _section == Section.Maps && _map != null)
                ? new JArray(MapContents.UnusedNames.ToArray()!) : null,
        };
        return state;
    }

    // Sprung in einen Wizard-Schritt (0–3), ohne die Wahl-Schritte nachzuklicken.
    internal void WizardStepForBridge(int step)
    {
        // Starts the wizard first if it is not shown, then marks the kind as chosen so that
        // jumping to a later step skips the selection steps.
        if (_page != Page.Wizard)
        {
            StartWizard();
        }
        _wzKindChosen = true;
        // Out-of-range steps are clamped: 7 becomes 3 and -1 becomes 0.
        _wzStep = Mathf.Clamp(step, 0, 3);
        _scroll = Vector2.zero;
    }

    /// <summary>
    /// Sets vertical scroll only; x is reset to 0 and negative values are clamped to 0.
    /// </summary>
    internal void ScrollForBridge(float y) => _scroll = new Vector2(0f, Mathf.Max(0f, y));

    internal void ListPageForBridge(int page)
    {
        // Takes a 1-based page and stores it 0-based: pages 1 and 0 both become 0, and page 3
        // becomes 2.
        int p = Mathf.Max(0, page - 1);
        if (_section == Section.Mine)
        {
            // Der Papierkorb hat ein eigenes Blatt; sonst merkt sich das Blatt seinen Reiter.
            if (_mineTab == MineTab.Trash) { _trashPage = p; }
            else { _minePageTab = _mineTab; _minePage = p; }
        }
        else if (_section == Section.Npcs) { _npcFilter.page = p; }
        else { Filter.page = p; }
        // The list is scrolled to the top whenever the page changes.
        _scroll = Vector2.zero;
    }

    // Blatt (1-basiert) des gerade sichtbaren Listen-Reiters; Seiten ohne blätterbare Liste melden nichts.
    private int? ListPageState()
        => _section == Section.Mine ? ((_mineTab == MineTab.Trash ? _trashPage : _minePage) + 1)
            : (_page == Page.Browse || _page == Page.Subscribed) ? ((_section == Section.Npcs ? _npcFilter.page : Filter.page) + 1)
            : null;

    internal void Close()
    {
        // Returns if the panel is already closed, so the cursor state saved on opening is restored
        // only once.
        if (!_open)
        {
            return;
        }
        _open = false;
        GUIUtility.keyboardControl = 0;
        Cursor.lockState = _lockBefore;
        Cursor.visible = _visibleBefore;
        // Vorschau-Texturen freigeben.
        TextureResolver.ClearCache();
        // Runs after the texture cache is cleared, so the released preview textures can be
        // unloaded.
        Resources.UnloadUnusedAssets();
        // Im Workshop geänderte Assets erst beim Schließen an den Editor melden.
        if (_fromEditor && WorkshopAssets.LibraryDirty)
        {
            // The flag is reset before the editor reloads, so the change is reported to it only
            // once.
            WorkshopAssets.LibraryDirty = false;
            EditorUi.ReloadAssetsFromWorkshop();
        }
    }

    // ---- Panel ------------------------------------------------------------------------

    private void Update()
    {
        // Kataloge einmalig vorwärmen (Airport/Hauptmenü), nicht während ForgeLoad läuft.
        if (!_prewarmed && Time.realtimeSinceStartup > 20f && !WorkshopLoad.LoadedOnce && !WorkshopLoad.Busy && !ForgeLoad.Busy && (InAirport || MainMenuLobby.InMainMenu))
        {
            _prewarmed = true;
            // _prewarmed is set first, so this start happens at most once per panel instance, even
            // if it later fails.
            WorkshopLoad.Start(AssetsAllowed);
        }
        // Nachladen nur, solange ForgeLoad nicht läuft.
        if (!ForgeLoad.Busy)
        {
            // Pumped every frame even while closed, so a prewarm or a load started earlier keeps
            // going with the panel hidden.
            WorkshopLoad.Pump(_open);
        }
        PumpPublishChain();
        if (!_open)
        {
            return;
        }
        // Gast-Ansicht: nur die Lobby (und Karten, solange nicht nur Mehrspieler gilt); sonst zurück zur Lobby-Startseite.
        if (GuestView)
        {
            // A guest outside the airport and the main menu is limited to multiplayer from then
            // on.
            if (!_lobbyOnly && !InAirport && !MainMenuLobby.InMainMenu)
            {
                _lobbyOnly = true;
            }
            // Allowed for guests: the Lobby, or Maps when not multiplayer-only, and only the Home,
            // Browse or Detail page. Anything else is reset to the lobby home with all selections
            // cleared.
            if ((_section != Section.Lobby && !(_section == Section.Maps && !_lobbyOnly))
                || (_page != Page.Home && _page != Page.Browse && _page != Page.Detail))
            {
                _section = Section.Lobby;
                _page = Page.Home;
                _map = null;
                _asset = null;
                _item = null;
                _scroll = Vector2.zero;
            }
        }
        // Solange der Workshop offen ist, bleibt der Cursor frei.
        if (Cursor.lockState != CursorLockMode.None || !Cursor.visible)
        {
            // Reapplied every frame, because other code may lock or hide the cursor while the
            // panel is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        UpdateUpload();
        PumpAutoThumbs();
    }

    // Seitenwechsel (verzögert über Later): Listen- und Detailseiten kommen in die Vorgeschichte, die begrenzt bleibt.
    private void Go(Section s, Page p, WorkshopLibrary.Entry map = null, WorkshopAssets.Item asset = null, WorkshopItems.Entry item = null)
    {
        Later(() =>
        {
            // Checks the page that is current when the job runs: a list or detail page being left
            // is saved, and so is Home when going to a detail page, so Back can return there.
            if (_page == Page.Detail || _page == Page.Browse || _page == Page.Subscribed || _page == Page.GameItems
                || (_page == Page.Home && p == Page.Detail))
            {
                PushHistory();
            }
            // When the stack grows past TrashPerPage, the newest PerPage entries are kept. Take
            // reads from the top, and Reverse lets the pushes below restore top-to-bottom order.
            if (_history.Count > TrashPerPage)
            {
                List<(Section, Page, WorkshopLibrary.Entry, WorkshopAssets.Item, WorkshopItems.Entry, float)> keep = _history.Take(PerPage).Reverse().ToList();
                _history.Clear();
                foreach ((Section, Page, WorkshopLibrary.Entry, WorkshopAssets.Item, WorkshopItems.Entry, float) h in keep)
                {
                    _history.Push(h);
                }
            }
            _section = s;
            _page = p;
            _map = map;
            _asset = asset;
            _item = item;
            _scroll = Vector2.zero;
            // Clears the keyboard focus so a text field on the old page does not keep it on the
            // new one.
            GUIUtility.keyboardControl = 0;
        });
    }

    // Zurück: letzte Stufe der Vorgeschichte; ihre Einträge werden auf den aktuellen Stand gezogen.
    private void Back()
    {
        // Deferred like Go, so the change does not happen in the middle of drawing a frame.
        Later(() =>
        {
            GUIUtility.keyboardControl = 0;
            if (_history.Count > 0)
            {
                (Section s, Page p, WorkshopLibrary.Entry map, WorkshopAssets.Item asset, WorkshopItems.Entry item, float y) = _history.Pop();
                _section = s;
                _page = p;
                _map = map;
                _asset = asset;
                _item = item;
                _scroll = new Vector2(0f, y);
                if (_map != null)
                {
                    WorkshopLibrary.Entry old = _map;
                    // The map is found by Id, then for downloaded maps by NetId, then for
                    // online-only maps by the same object or the same remote record; if none of
                    // these matches, it becomes null.
                    _map = WorkshopLibrary.Entries.FirstOrDefault(e => e.Id == old.Id)
                           ?? (old.Downloaded ? WorkshopLibrary.Entries.FirstOrDefault(e => e.Downloaded && string.Equals(e.NetId, old.NetId, StringComparison.OrdinalIgnoreCase)) : null)
                           ?? (old.OnlineOnly ? MapsAll.FirstOrDefault(e => ReferenceEquals(e, old) || (e.Remote != null && ReferenceEquals(e.Remote, old.Remote))) : null);
                }
                if (_asset != null && !_asset.ReadOnly)
                {
                    // Find may return null if the asset has been deleted; the check below then
                    // falls back to the Home page.
                    _asset = WorkshopAssets.Find(_asset.Id);
                }
                if (_item != null && !_item.ReadOnly)
                {
                    _item = WorkshopItems.Find(_item.Id);
                }
                // A detail page whose entry is gone falls back to Home in the saved section.
                if (_page == Page.Detail && _map == null && _asset == null && _item == null)
                {
                    _page = Page.Home;
                }
                return;
            }
            // With an empty history, the panel stays in the current section and shows its Home
            // page.
            _page = Page.Home;
            _map = null;
            _asset = null;
            _item = null;
            _scroll = Vector2.zero;
        });
    }

    /// <summary>
    /// Goes through Go, so the current page is saved in the history and the change happens in the
    /// next RunLater.
    /// </summary>
    private void OpenMap(WorkshopLibrary.Entry e) => Go(Section.Maps, Page.Detail, map: e);
    private void OpenAsset(WorkshopAssets.Item a) => Go(Section.Assets, Page.Detail, asset: a);

    private void Say(string text, bool error = false)
    {
        // Null text is stored as an empty string; errors stay visible for 9 seconds of unscaled
        // time, other messages for 6.
        _status = text ?? "";
        _statusError = error;
        _statusUntil = Time.unscaledTime + (error ? 9f : 6f);
    }

    // ---- Zeichnen ---------------------------------------------------------------------

    private void OnGUI()
    {
        if (!_open)
        {
            return;
        }
        // Brackets the Loc.UiNumbers setup with DebugFrames.BeginMem and EndMem under the label
        // "ws.UiNumbers".
        long m = LorviNex.Bridge.DebugFrames.BeginMem();
        using (Loc.UiNumbers())
        {
            LorviNex.Bridge.DebugFrames.EndMem("ws.UiNumbers", m);
            // Draws inside the UiNumbers scope, which is disposed only after the whole panel is
            // drawn.
            DrawPanel();
        }
    }
}
