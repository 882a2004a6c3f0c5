using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorviNex.Build.Items;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Airport;

/// <summary>
/// The panel's own kinds and state: sections and pages, tabs, sorts, button kinds, icons, fonts,
/// the constants the pieces share, and the fields without a start value.
/// </summary>
internal sealed partial class WorkshopPanel
{
    /// <summary>Header sections. Maps is 0: SortRows offers "most played" only there.</summary>
    internal enum Section { Maps, Assets, Items, Npcs, Mine, Lobby, Mod }

    internal enum Page { Home, Browse, Detail, Subscribed, Upload, EditMeta, EditTextures, Wizard, RouteEdit, Expedition, ItemEdit, GameItems, NpcEdit }

    /// <summary>The order matches SortLabels, which is indexed with (int)Sort.</summary>
    internal enum Sort { Popular, MostPlayed, MostVotes, Newest, Updated, Name }

    internal enum MineTab { Maps, Assets, Items, Subs, Trash }

    internal enum ModTab { Reports, Contents, Stats, Featured, News }

    internal enum LobbyTab { Mine, Browse, Code }

    /// <summary>Whether a map can be chosen for the lobby: yes, yes with a warning, or not at all.</summary>
    internal enum LbMapUse { Ok, Warn, No }

    /// <summary>The action a lobby browser card offers for its map.</summary>
    internal enum LbbAction { None, Choose, Download, Sync, Publish, InstalledOffline }

    /// <summary>Button kinds; Button draws kinds without a case of their own like Secondary.</summary>
    internal enum Btn { Secondary, Primary, Blue, Green, Danger, Ghost, Dark, Subtle, Neutral, Pressed, Warn }

    /// <summary>
    /// The panel's icons. IconTex draws the ones it has a shape for; the others stay empty
    /// (Icons holds one slot per member).
    /// </summary>
    internal enum Icon
    {
        /// <summary>
        /// None is 0, so default(Icon) is None; a StatTile whose Icon is never assigned carries
        /// Icon.None.
        /// </summary>
        None,
        Star, Check, Plus, Cross, ChevL, ChevR, ChevDown, ChevUp, Search, Cube, Upload, Play, Pause, Pencil,
        Trash, Folder, User, Person, Map, Mountain, Snowcap, Flag, Rotate, Grid, Camera, Flame, Tag, Heart,
        Layers, Wrench, Eye, Home, List, Tiles, Spark, Download, Link, Doc, Sword, Target, Throw,
        Warn, Info, Important, Users, Lock, Send, Copy, Clip, Select, Dot, Drop, Ban, Book, Globe, EyeOff,
    }

    /// <summary>The three text faces (St packs the value into two bits of its style key).</summary>
    internal enum F { Body, Title, Hand }

    /// <summary>
    /// None is 0 and so is the value _gripTool holds before anything sets it.
    /// </summary>
    internal enum GripTool { None, Grip, LeftHand, Muzzle, Tip }

    /// <summary>
    /// Look is 0 and so is the starting value of _gripDrag.
    /// </summary>
    internal enum GripDrag { Look, Move, Rotate }

    /// <summary>A text kept by Txt under its id: rebuilt when the key or the language changes.</summary>
    private struct TxtEntry
    {
        /// <summary>
        /// TxtEntry is a struct, so reading one out of a collection gives a copy; a rebuilt Text
        /// only takes effect once it is stored back.
        /// </summary>
        internal long Key;
        internal int Loc;
        internal string Text;
    }

    /// <summary>One figure of the moderation statistics.</summary>
    private sealed class StatTile
    {
        /// <summary>
        /// The strings start as "" rather than null, so a tile that sets only some of them still
        /// has text to draw for the rest.
        /// </summary>
        internal string Label = "", Value = "", Sub = "";
        internal Icon Icon;
        /// <summary>
        /// Left unset, Tint is the all-zero Color, which is fully transparent.
        /// </summary>
        internal Color Tint;
    }

    /// <summary>
    /// Gap also serves as the height of one-line labels and as box padding, so changing it moves
    /// both the spacing and the row heights.
    /// </summary>
    private const float Gap = 18f;
    private const int PerPage = 20;
    private const int TrashPerPage = 30;
    private const float LbbCardH = 300f;
    private const float CopySpacing = 720f;
    /// <summary>
    /// 50 × 1024 × 1024 = 52,428,800 bytes, a 50 MiB threshold held as a long.
    /// </summary>
    private const long ModBigBytes = 50L * 1024 * 1024;
    private const string OriginMine = "mine";
    private const string MapLocal = "local";
    private const string BiomeCat = "Biome";
    private const string WeaponsCategory = "Waffen & Werkzeuge";
    private const string ModPwControl = "pmf_mod_pw";
    private const string ModQueryControl = "pmf_mod_query";
    /// <summary>
    /// This is a property rather than a field, so each read returns the current Ws.Muted instead of
    /// a value copied once.
    /// </summary>
    private static Color CardMeta => Ws.Muted;

    // --- shell and drawing ---
    private bool _open;
    private bool _fromEditor;
    private bool _lobbyOnly;
    private bool _viewOnly;
    private bool _lockInput;
    private Section _section;
    private Page _page;
    private Vector2 _scroll;
    private Rect _win;
    private Rect _clip;
    private bool _clipOn;
    private bool _inOverlay;
    private bool _overlayOpen;
    private Rect _overlayRect;
    private Vector2 _mouseTop;
    private CursorLockMode _lockBefore;
    private bool _visibleBefore;
    private bool _statusError;
    private float _statusUntil;
    private ConfirmDlg _confirm;
    private AssetViewer _viewer;
    private bool _prewarmed;
    private int _listsVersion;
    private string _avatarName;
    private int _coverFrame;
    private int _coverBuilt;
    private string _scrollDrag;
    private float _scrollDragOffset;
    private string _sliderId;
    /// <summary>
    /// The static fields in this group are shared by every WorkshopPanel instance, unlike the
    /// instance fields around them.
    /// </summary>
    private static bool _cullLabels;
    private static Func<Rect> _visibleRect;
    private static int _visibleRectState;
    private static Font _fBody, _fTitle, _fHand;
    private static bool _fontsSearched;
    private static Texture2D _fadeRight, _fadeUp, _radial;
    /// <summary>
    /// Indexed with (int)Sort, so it needs one entry per Sort member, six in all, in the same order
    /// as the enum.
    /// </summary>
    private static string[] _sortLabels;
    private GUIStyle _areaStyleCache;
    private Action<Rect, WorkshopLibrary.Entry> _mapCardFn;
    private Action<Rect, WorkshopAssets.Item> _assetCardFn;
    private Action<Rect, WorkshopItems.Entry> _itemCardFn;
    private Func<int, bool> _chipOnFn;
    private HashSet<string> _chipOnSet;
    private List<string> _chipOnKeys;

    // --- tabs and pages ---
    private MineTab _mineTab;
    private MineTab _minePageTab;
    private int _minePage;
    private ModTab _modTab;
    private LobbyTab _lobbyTab;
    private int _trashPage;
    private int _heroIndex;
    private float _heroNext;
    private int _itemHeroIndex;
    private int _npcHeroIndex;

    // --- maps, details, publishing ---
    private WorkshopLibrary.Entry _map;
    private MetaDraft _meta;
    private AssetOrigin _metaOrigin;
    private string _metaOriginFrom;
    private bool _mapsExpanded;
    private bool _reportOpen;
    private string _pubDir;
    private bool _pubPrivate;
    private PublishJob _pubSeen;
    private string _cpubDir;
    private bool _cpubPrivate;
    private PublishJob _cpubSeen;
    private List<PublishDep> _chainDeps;
    private int _chainIdx;
    private PublishJob _chainJob;
    private Action _chainFinal;
    private string _chainMainDir;
    private string _chainVisibility;
    private string _chainWhat;
    private string _chainThumbFor;
    private float _chainThumbSince;
    private OnlineCatalog.Remote _pendingOpen;
    private string _pendingDir;
    private bool _pendingLobby;
    private string _pendingShowId;
    private string _updBlockKey;
    private float _updBlockNext;
    /// <summary>
    /// Holds a German and an English text together; as a nullable tuple it can also be null, which
    /// is a different state from a pair of empty strings.
    /// </summary>
    private (string De, string En)? _updBlock;

    // --- new-map wizard, route editor, expedition planner ---
    private int _wzStep;
    private bool _wzKindChosen;
    private MetaDraft _wzMeta;
    private PeakMap _plan;
    private MapKind _planKind;
    private bool _planDirty;
    private bool _planEditing;
    private ExpeditionPlan _xp;
    private bool _xpFlying;
    private bool _xpForLobby;
    private bool _xpOnlineBusy;
    private bool _xpStatusBad;
    private bool _xpDragging;
    private Vector2 _xpDragStart;
    private int _xpPoolOrigin;
    private int _xpPoolSort;
    private int _xpPoolPage;
    private string _xpVanillaPick;

    // --- assets and upload ---
    private WorkshopAssets.Item _asset;
    private ImportSet _assetEdit;
    private bool _autoThumbBusy;
    private float _autoThumbSince;
    private bool _pickFolder;
    private ImportSet _upSet;
    private MetaDraft _upMeta;
    private int _upSlot;
    private string _upEditMat;
    /// <summary>
    /// Nullable, so having no value and holding 0 are different states.
    /// </summary>
    private float? _upScaleDrag;
    private string _upScaleKey;
    private int _upQueueDone;
    private int _upQueueTotal;
    private Vector2 _upListScroll;
    private float _upListContentH;
    private ImportSet _texSortSet;
    private string _texSortMat;
    private List<string> _texSorted;
    private string _cpFor;
    private Color _cpOrig;
    private float _cpH, _cpS, _cpV;
    private int _cpDrag;
    private Texture2D _cpHueTex, _cpSvTex;

    // --- items and the item editor ---
    private WorkshopItems.Entry _item;
    private WorkshopItems.Vanilla _gameSel;
    private ItemDef _ie;
    private WorkshopItems.Entry _ieEntry;
    private WorkshopAssets.Item _ieModel;
    private int _ieModelSource;
    private string _ieGameModel;
    private bool _iePickModel;
    private WorkshopAssets.Item _ieProjectile;
    private bool _iePickProjectile;
    private string _ieAwaitAsset;
    private Action<WorkshopAssets.Item> _ieAwaitPick;
    private string _ieOriginFrom;
    private string _ieTagsRaw;
    private float _ieViewBottom;
    private string _soundOpen;
    private string _soundPickEvent;
    private ItemFit.Result _editFitResult;
    private GripTool _gripTool;
    private GripDrag _gripDrag;
    private bool _gripDragging;
    private bool _gripTipFollows;
    private float _gripTipFlashUntil;

    // --- NPCs and the NPC creator ---
    private WorkshopNpcs.Entry _npc;
    private string _npcMetaFor;
    private List<string> _npcMissing;
    private string _npcMissingDir;
    private float _npcMissingAt;
    private NpcTypeSpec _ne;
    private WorkshopNpcs.Entry _neEntry;
    private WorkshopAssets.Item _neModel;
    private AssetViewer.Model _neView;
    private int _neBodySrc;
    private bool _nePickModel;
    private bool _neCatTouched;
    /// <summary>
    /// A nullable bool has three states, and null is not the same as false here.
    /// </summary>
    private bool? _neFigAll;
    private DialogSpec _neDlgStash;
    private string _neBorrowMsg;
    private int _neBorrowMatched, _neBorrowBones;
    private string _neZombieKey;
    private Texture2D _neZombieTex;

    // --- mine and trash ---
    private WorkshopTrash.ScanResult _trashScan;
    private Task<WorkshopTrash.ScanResult> _trashTask;

    // --- lobby ---
    private bool _lobbyInRoom;
    private bool _lobbyHost;
    private bool _lobbyOffline;
    private bool _lobbyMore;
    private int _lobbyRightTab;
    private float _lobbyNext;
    private float _lobbyActiveNext;
    private float _lbMapNext;
    private bool _lbPick;
    private bool _lbStartConfirm;
    private bool _lbConfirmLeave;
    /// <summary>
    /// Three states as well: null, true or false.
    /// </summary>
    private bool? _lbKindXp;
    private WorkshopLibrary.Entry _lbMapEntry;
    private LobbySettings _lbCreate;
    private LobbySettings _lbDraft;
    private float _lbCopiedUntil;
    private bool _lbModBan;
    private int _lbXpCount;
    private bool _lbXpHidden;
    private bool _lbCodeBusy;
    private bool _lbCodeChecked;
    private LobbyInfo _lbCodeInfo;
    private ApiError _lbCodeError;
    private LobbyInfo _lbDetail;
    private int _lbbSort;
    private int _lbbPage;
    private int _lbbPlayers;
    private bool _lbbShowMode;

    // --- moderation ---
    private string _modDetailId;
    private Moderation.Item _modDetail;
    private bool _modListView;
    private bool _mfMsgError;
    private long _newsEditId;
}
