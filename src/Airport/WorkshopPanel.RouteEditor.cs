/*
 * Lets the user edit the route of a saved workshop map. OpenRouteEditor loads the map from disk
 * into the working plan `_plan`. DrawRouteEditor draws the plan on each GUI pass inside a scroll
 * region, with a fixed bar at the bottom for saving or discarding. SaveRoute writes the plan back,
 * reloads the library and returns to the map's detail page. StageExtras draws the collapsible
 * per-stage options for chapter name and fog, which edit `_plan.Base` and set `_planDirty`. Some
 * changes are queued through Later instead of being applied during drawing. The file also declares
 * the panel's state fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Newtonsoft.Json;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Online;
using UnityEngine;
using static LorviNex.Editor.ScatterPresets;

namespace LorviNex.Airport;

internal sealed partial class WorkshopPanel : MonoBehaviour
{
    /// <summary>
    /// Returns the vertical space it used. When collapsed that is just the 28 px header plus a 4 px
    /// gap, so 32.
    /// </summary>
    private float StageExtras(float x, float y, float w, Stage st, bool compact = false)
    {
        var b = _plan.Base;
        float top = y;
        // Read once at the start, so the whole pass lays out for one state even if the header is
        // clicked during it.
        bool open = _stageMore.Contains(st.Key);
        var head = new Rect(x, y, w, 28f);
        bool hot = Hot(head);
        IconAt(new Rect(x, y + 6f, 16f, 16f), open ? Icon.ChevDown : Icon.ChevR, hot ? Ws.Text : Ws.Muted);
        Label(new Rect(x + 22f, y, w - 22f, 28f), Loc.Tr("Weitere Optionen: Kapitel-Name, Nebel", "More options: chapter name, fog"),
            St(F.Body, 12, hot ? Ws.Text : Ws.Muted, TextAnchor.MiddleLeft, false, true));
        if (Click(head, 0))
        {
            string k = st.Key;
            // A failed Remove means the key was absent, so it is added instead, which toggles the
            // stage. The toggle is queued through Later, so it takes effect on a later pass and
            // not mid-layout.
            Later(() =>
            {
                if (!_stageMore.Remove(k))
                    _stageMore.Add(k);
            });
        }
        y += 32f;
        if (!open)
            return y - top;

        string key = st.Key;
        Caps(new Rect(x, y, w, 16f), Loc.Tr("Kapitel-Name", "Chapter name"), null);
        y += 20f;
        // A stage without an entry leaves `name` null. The `?? ""` below makes that look the same
        // as an empty field.
        b.SegmentNames.TryGetValue(key, out var name);
        // Width is capped at 420 px unless compact. The placeholder shows the biome label that an
        // empty name falls back to.
        string typed = Field(new Rect(x, y, compact ? w : Mathf.Min(w, 420f), 34f), name ?? "", "sn_" + key,
            Loc.Tr("leer = " + BiomeLabel(st.Biome), "empty = " + BiomeLabel(st.Biome)), Icon.None, 13);
        // Acts only when the text changed. Whitespace-only input deletes the entry instead of
        // storing blanks. Other text is stored as typed, without trimming.
        if (typed != (name ?? ""))
        {
            if (string.IsNullOrWhiteSpace(typed))
                b.SegmentNames.Remove(key);
            else
                b.SegmentNames[key] = typed;
            _planDirty = true;
        }
        y += 40f;
        Label(new Rect(x, y, w, Gap), Loc.Tr("wird beim Betreten eingeblendet", "shown when entering"),
            St(F.Hand, 14, Ws.Faint, TextAnchor.MiddleLeft, false, false));
        y += 24f;

        // Fog options are offered only for stages that are not copies. Copy stages end after the
        // chapter-name block.
        if (!st.Copy)
        {
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Nebel", "Fog"), null);
            y += 20f;
            b.Fog.TryGetValue(key, out var fog);
            // Null here means either no fog entry or an entry with Enabled unset. Both map to
            // "game default".
            bool? fogOn = fog?.Enabled;
            var options = new (string Label, bool? Value)[]
            {
                (Loc.Tr("wie im Spiel", "game default"), null),
                (Loc.Tr("an", "on"), true),
                (Loc.Tr("aus", "off"), false),
            };
            // Nullable comparison makes `null == null` true, so a missing spec selects index 0. A
            // spec with Enabled false selects index 2.
            int current = Array.FindIndex(options, o => o.Value == fogOn);
            int picked = Segmented(new Rect(x, y, compact ? w : Mathf.Min(w, 420f), 32f),
                options.Select(o => o.Label).ToList(), current, null);
            // Only a non-negative result from Segmented is acted on.
            if (picked >= 0)
            {
                bool? value = options[picked].Value;
                Later(() =>
                {
                    // Looks the spec up again when the action runs instead of reusing `fog`, so it
                    // works on whatever entry exists at that time.
                    b.Fog.TryGetValue(key, out var spec);
                    if (!value.HasValue)
                    {
                        // Choosing the default clears only Enabled. The whole entry is dropped
                        // only when Size, MoveOnHeight and MoveOnForward are also unset, so other
                        // fog overrides survive.
                        if (spec != null)
                        {
                            spec.Enabled = null;
                            if (!spec.Size.HasValue && !spec.MoveOnHeight.HasValue && !spec.MoveOnForward.HasValue)
                                b.Fog.Remove(key);
                        }
                    }
                    else
                    {
                        // The spec is created on demand. A stage gets a Fog entry only once "on"
                        // or "off" is chosen.
                        if (spec == null)
                            spec = b.Fog[key] = new FogSpec();
                        spec.Enabled = value;
                    }
                    _planDirty = true;
                });
            }
            y += 40f;
        }
        // Expanded totals are 32 + 20 + 40 + 24 = 116 for a copy stage, and 116 + 20 + 40 = 176
        // when the fog row is drawn.
        return y - top;
    }

    /// <summary>
    /// On a load failure it shows the first loader error, or a generic message if the list is
    /// empty, and leaves the current page as it is.
    /// </summary>
    private void OpenRouteEditor(WorkshopLibrary.Entry e)
    {
        if (!MapLoader.TryLoad(e.Dir, out PeakMap map, out List<string> errors))
        {
            Say(errors.Count > 0 ? errors[0] : Loc.Tr("Karte nicht lesbar.", "Can’t read the map."), true);
            return;
        }
        // Pushes history only when coming from another page, so reopening from inside the editor
        // does not stack a second entry for SaveRoute to pop.
        if (_page != Page.RouteEdit)
            PushHistory();
        // Replaces any working plan with a fresh copy from disk. Unsaved edits from an earlier
        // session are lost here.
        _plan = map;
        EnsurePlan(_plan);
        _planKind = KindOf(_plan.Base);
        // A freshly loaded plan matches the file, so it starts clean.
        _planDirty = false;
        _planEditing = true;
        _map = e;
        _page = Page.RouteEdit;
        _scroll = Vector2.zero;
    }

    /// <summary>
    /// If the plan or map entry has gone missing, it falls back to Home instead of drawing.
    /// </summary>
    private void DrawRouteEditor(Rect r)
    {
        if (_plan == null || _map == null)
        {
            _page = Page.Home;
            return;
        }
        // The bottom 76 px are kept for the action bar. Everything above scrolls.
        float barH = 76f;
        var body = new Rect(r.x, r.y, r.width, r.height - barH);
        // The scroll key includes the map id, so each map's measured content height is cached
        // separately in `_scrolledH`.
        Scrolled(body, "route/" + _map.Id, (x, y, w) =>
        {
            Label(new Rect(x, y, w, 44f), Loc.Tr("ROUTE BEARBEITEN", "EDIT ROUTE"),
                St(F.Title, 32, Ws.Text, TextAnchor.MiddleLeft, false, false));
            Label(new Rect(x, y + 44f, w, 22f),
                TerminalText.Esc(_map.Title) + "  ·  " + Loc.Tr("gilt ab dem nächsten Abflug", "applies from the next departure"),
                St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft, false, false));
            y += 84f;
            y += SectionTitle(x, y, w, Loc.Tr("Art der Karte", "Kind of map"), null) + 10f;
            // Only a different kind triggers SwitchKind. Clicking the current card does nothing.
            y += KindCards(x, y, w, _planKind, true, k =>
            {
                if (k != _planKind)
                    SwitchKind(k);
            }, 230f, false) + 34f;
            y += PlanEditor(x, y, w);
            return y;
        });

        var bar = new Rect(r.x, r.yMax - barH, r.width, barH);
        // The background is drawn only on repaint events. The border-radius vector rounds only the
        // two bottom corners, 16 px each.
        if (Repaint)
            GUI.DrawTexture(bar, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, Ws.Header, Vector4.zero, new Vector4(0f, 0f, 16f, 16f));
        Fill(new Rect(bar.x, bar.y, bar.width, 1f), Ws.LineSoft, 0f);
        // The label is 500 px narrower than the bar, so it stays clear of the two buttons within
        // the right 380 px.
        Label(new Rect(bar.x + 30f, bar.y, bar.width - 500f, barH),
            _planDirty ? Loc.Tr("Ungespeicherte Änderungen", "Unsaved changes") : Loc.Tr("Alles gespeichert", "Everything saved"),
            St(F.Hand, 18, _planDirty ? Ws.Accent : Ws.Muted, TextAnchor.MiddleLeft, false, false));
        // Saving runs through Later rather than inside this button check. The save leaves the page
        // and sets `_plan` to null.
        if (Button(new Rect(bar.xMax - 230f, bar.y + 16f, 200f, 44f), Loc.Tr("Route speichern", "Save route"),
                Btn.Primary, Icon.Check, _planDirty, 15, false, false))
            Later(SaveRoute);
        // Discard and Close do the same thing: drop the working plan without writing and go back.
        // Only the label depends on `_planDirty`.
        if (Button(new Rect(bar.xMax - 380f, bar.y + 16f, 140f, 44f),
                _planDirty ? Loc.Tr("Verwerfen", "Discard") : Loc.Tr("Schließen", "Close"),
                Btn.Ghost, Icon.None, true, 14, false, false))
        {
            _plan = null;
            _planEditing = false;
            Back();
        }
    }

    /// <summary>
    /// Normalizes and writes the plan, then reloads the library. On any exception it keeps the plan
    /// and the dirty flag, so the user can retry. The message is shown and the full exception is
    /// logged.
    /// </summary>
    private void SaveRoute()
    {
        if (_plan == null || _map == null)
            return;
        try
        {
            NormalizePlan(_plan);
            WriteMap(_map.Dir, _plan);
            _planDirty = false;
            Plugin.Log.LogInfo(string.Format("[Forge] Route von '{0}' im Workshop gespeichert (Rev. {1}): {2}",
                _map.Id, _plan.Revision, WorkshopLibrary.PlanOf(_plan, true)));
            // The id is captured before Reload. Reload can replace the entry objects, so the
            // edited map is found again by id. If it is gone, the page falls back to Home.
            string id = _map.Id;
            WorkshopLibrary.Reload();
            // Cover textures are cleared so the covers are read again after the write.
            ClearCovers();
            _map = WorkshopLibrary.Entries.FirstOrDefault(x => x.Id == id);
            _plan = null;
            _planEditing = false;
            _page = _map != null ? Page.Detail : Page.Home;
            // Pops the entry pushed by OpenRouteEditor instead of calling Back, since the page is
            // set directly above. The count check avoids an exception on an empty stack.
            if (_history.Count > 0)
                _history.Pop();
            _scroll = Vector2.zero;
            Say(Loc.Tr("Route gespeichert – gilt ab dem nächsten Abflug.", "Route saved – applies from the next departure."), false);
        }
        catch (Exception ex)
        {
            Say(Loc.Tr("Speichern fehlgeschlagen: ", "Couldn’t save: ") + ex.Message, true);
            Plugin.Log.LogError("[Forge] Route speichern: " + ex);
        }
    }

    /// <summary>
    /// The content height comes from the previous pass. On the first pass for a key it defaults to
    /// the view height, so content is one pass late at reaching its full scroll range.
    /// </summary>
    private void Scrolled(Rect view, string key, Func<float, float, float, float> body)
    {
        float contentH = _scrolledH.TryGetValue(key, out var known) ? known : view.height;
        // The built-in scroll bars are hidden with GUIStyle.none. The inner rect keeps 16 px of
        // width free for the custom ScrollBar drawn after the view.
        _scroll = GUI.BeginScrollView(view, _scroll, new Rect(0f, 0f, view.width - 16f, Mathf.Max(contentH, view.height)),
            false, false, GUIStyle.none, GUIStyle.none);
        // The clip rect is in content coordinates and covers the visible window at the current
        // scroll offset.
        _clip = new Rect(0f, _scroll.y, view.width, view.height);
        _clipOn = true;
        float pad = 30f;
        // Content gets 30 px padding on each side plus 8 px more. A 900 px view gives w = 900 - 60
        // - 8 = 832.
        float w = view.width - pad * 2f - 8f;
        float bottom;
        // The finally block keeps Begin/EndScrollView balanced and clears `_clipOn` even if the
        // body throws. The exception still propagates.
        try
        {
            bottom = body(pad, 24f, w);
        }
        finally
        {
            _clipOn = false;
            GUI.EndScrollView();
        }
        // Stores the bottom the body reached plus 40 px of trailing space as the height for the
        // next pass and for the scroll bar.
        _scrolledH[key] = bottom + 40f;
        ScrollBar(view, _scrolledH[key], ref _scroll, key);
    }

    private readonly ViewCache<WorkshopAssets.Item> _assetHomeView = new();
    private readonly ViewCache<WorkshopAssets.Item> _assetBrowseView = new();
    private readonly HashSet<string> _autoThumbTried = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<WorkshopAssets.Item> _autoThumbQueue = new();
    private readonly Dictionary<string, byte[]> _autoThumbPng = new(StringComparer.OrdinalIgnoreCase);
    private string _lbDetailId = "";
    private string _lbCode = "";
    private readonly Dictionary<int, TxtEntry> _txt = new();
    private readonly Dictionary<object, CardText> _cardTexts = new(RefComparer.Instance);
    private readonly List<SubTab> _subTabs = new();
    private long _subTabsKey = long.MinValue;
    private float _subTabsAt = -100f;
    private readonly List<(Section Sec, string Cheap)> _headerSections = new();
    private string _mode = "forge";
    /// <summary>
    /// Navigation snapshots: section, page, selected map, asset and item, and scroll offset.
    /// OpenRouteEditor pushes one and SaveRoute pops one.
    /// </summary>
    private readonly Stack<(Section sec, Page page, WorkshopLibrary.Entry map, WorkshopAssets.Item asset, WorkshopItems.Entry item, float scroll)> _history = new();
    private string _search = "";
    private string _status = "";
    private float _scale = 1f;
    /// <summary>
    /// Cached content heights, keyed by the combination of section, page, search text, selections
    /// and a roster counter.
    /// </summary>
    private readonly Dictionary<(int Sec, int Page, string Search, string Map, string Asset, string Item, int RosterV), float> _contentH = new();
    /// <summary>
    /// Per-key content heights written by Scrolled, already including its 40 px bottom margin.
    /// </summary>
    private readonly Dictionary<string, float> _scrolledH = new();
    private readonly Dictionary<string, float> _boxH = new();
    /// <summary>
    /// Deferred actions, filled by Later.
    /// </summary>
    private readonly List<Action> _later = new();
    private string _avatarInitial = "?";
    private string _xpStatus = "";
    private int _xpRollCount = 4;
    /// <summary>
    /// The S, M and L sizes start out selected.
    /// </summary>
    private readonly HashSet<string> _xpRollSizes = new() { "S", "M", "L" };
    private string _xpCode = "";
    private string _xpPoolQuery = "";
    private string _xpPoolKey = "";
    private readonly HashSet<string> _xpPoolSizes = new();
    private int _xpDragFrom = -1;
    private int _xpDragTo = -1;
    private readonly Dictionary<string, (DateTime At, XpInfo Info)> _xpInfos = new(StringComparer.OrdinalIgnoreCase);
    private string _iePickFilter = "";
    private string _ieGameFilter = "";
    private readonly ItemFit _editFit = new();
    private readonly ItemFit _viewFit = new();
    private readonly float[] _ieTurn = new float[3];
    private readonly ViewCache<WorkshopItems.Entry> _itemHomeView = new();
    private readonly ViewCache<WorkshopItems.Entry> _itemBrowseView = new();
    private string _gameCat = "";
    private bool _showHands = true;
    private readonly List<LobbyPeer> _lobbyPeers = new();
    private RoomSnapshot _lobbyRoom = new();
    private string _lobbyHostName = "";
    private string _lobbyActiveId = "";
    private string _lobbyActiveTitle = "";
    private readonly Dictionary<string, (int Place, int Wins)> _showPlaces = new();
    private string _lbPickDe = "";
    private string _lbPickEn = "";
    private string _lbMapActive = "";
    private string _lbStartDe = "";
    private string _lbStartEn = "";
    private string _lbXpTitle = "";
    private string _lbXpRoute = "";
    private int _lbModActor = -1;
    private string _lbModReason = "";
    private int _lbModMinutes = 60;
    private string _lbbSearch = "";
    private readonly HashSet<string> _lbbModes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _lbbLineups = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _lbbOrigins = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _lbbCats = new(StringComparer.OrdinalIgnoreCase);
    private bool _lbbPlayableOnly = true;
    private readonly ViewCache<WorkshopLibrary.Entry> _mapHomeView = new();
    private readonly ViewCache<WorkshopLibrary.Entry> _mapBrowseView = new();
    private readonly ViewCache<WorkshopLibrary.Entry> _mineMapsView = new();
    private readonly ViewCache<WorkshopAssets.Item> _mineAssetsView = new();
    private readonly ViewCache<WorkshopItems.Entry> _mineItemsView = new();
    private string _modQuery = "";
    private string _modPw = "";
    private string _mfKind = "map";
    private string _mfSearch = "";
    private string _mfSearched = "";
    private string _mfMsgDe = "";
    private string _mfMsgEn = "";
    private NewsItem _newsDraft = new();
    private readonly List<StatTile> _msTiles = new();
    private readonly List<string[]> _msKinds = new();
    private int _msVersion = -1;
    private int _msLoc = int.MinValue;
    private readonly List<StatTile> _msExTiles = new();
    private readonly List<string[]> _msExBiomes = new();
    private readonly List<string[]> _msExVanilla = new();
    private string _msExNote = "";
    private List<NpcTypeSpec> _neHelpers = new();
    private string _neTitle = "";
    private string _neDesc = "";
    private string _neCat = "";
    private string _neTags = "";
    private string _neFigQ = "";
    private string _neItemFor = "";
    private string _neItemQ = "";
    private string _neDlgKind = "chat";
    private string _neBring = "Granola Bar";
    private string _neGet = "RopeSpool";
    private float _neLeftH = 800f;
    private readonly FilterState _npcFilter = new();
    private (int, int, int) _npcsKey = (-1, -1, -1);
    private List<WorkshopNpcs.Entry> _npcsAll = new();
    private readonly Dictionary<string, WorkshopNpcs.Entry> _remoteNpcs = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _npcThumbTried = new(StringComparer.OrdinalIgnoreCase);
    private string _npcTitle = "";
    private string _npcDesc = "";
    private string _npcCat = "";
    private readonly ViewCache<WorkshopNpcs.Entry> _npcHomeView = new();
    private readonly ViewCache<WorkshopNpcs.Entry> _npcBrowseView = new();
    private (int, int, int) _mapsKey = (-1, -1, -1);
    private (int, int, int, int) _assetsKey = (-1, -1, -1, -1);
    private (int, int, int, int) _itemsKey = (-1, -1, -1, -1);
    private List<WorkshopLibrary.Entry> _mapsAll = new();
    private List<WorkshopAssets.Item> _assetsAll = new();
    private List<WorkshopItems.Entry> _itemsAll = new();
    private readonly Dictionary<string, WorkshopLibrary.Entry> _remoteMaps = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WorkshopAssets.Item> _remoteAssets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WorkshopItems.Entry> _remoteItems = new(StringComparer.OrdinalIgnoreCase);
    private string _reportFor = "";
    private string _reportText = "";
    private readonly Dictionary<string, (string, bool, string, string)> _optState = new();
    private readonly HashSet<string> _originOther = new();
    private readonly FilterState _mapFilter = new();
    private readonly FilterState _assetFilter = new();
    private readonly FilterState _itemFilter = new();
    private int _trashVersion = -1;
    private string _trashFilter = "all";
    private string _trashPageFilter = "all";
    private readonly Dictionary<long, GUIStyle> _styles = new();
    private readonly Dictionary<GUIStyle, GUIStyle> _shadowStyles = new();
    private readonly Dictionary<int, GUIStyle> _fieldStyles = new();
    private readonly Dictionary<string, Texture2D> _covers = new();
    private List<ImportSet> _upSets = new();
    private bool _upSubscribe = true;
    private string _upPath = "";
    private string _upAutoTitle = "";
    private string _upModelFilter = "";
    private readonly Queue<(ImportSet, string)> _upQueue = new();
    private readonly List<string> _upQueueErrors = new();
    private readonly Queue<WorkshopAssets.Item> _thumbQueue = new();
    private readonly Dictionary<string, Texture2D> _texThumbs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<string> _texThumbPending = new();
    private readonly AssetOrigin _noOrigin = new();
    private readonly Dictionary<string, Texture2D> _modelThumbs = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string file, ImportSet set)> _modelThumbWanted = new();
    private readonly HashSet<string> _modelThumbDiskTried = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _modelThumbFailed = new(StringComparer.OrdinalIgnoreCase);
    private string _upScaleFree = "";
    private string _upScaleH = "";
    private string _upScaleFreeShown = "";
    private string _upScaleHShown = "";
    private int _texSortVersion = -1;
    private int _texSortCount = -1;
    private int _texSortSlot = -1;
    private readonly Dictionary<(int, string), bool> _upUv = new();
    private string _cpHex = "";
    private float _cpSvHue = -1f;
    private string _wzBiomeSize = "S";
    /// <summary>
    /// Keys of the stages whose extra options StageExtras shows expanded. Membership is toggled
    /// through Later.
    /// </summary>
    private readonly HashSet<string> _stageMore = new();
}
