using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    /// <summary>Der Zustand der Oberfläche, den die übrigen Stücke teilen: Maße, Eingaben, Suchen,
    /// aufgeklappte Abschnitte und die Zwischenspeicher der Zeichnung.</summary>
    internal sealed partial class EditorUi : MonoBehaviour
    {
        // ---------- Maße ----------

        /// <summary>UI scale (UiPrefs.Scale); screen pixels are divided by it.</summary>
        private float _scale = 1f;
        /// <summary>Screen size in UI units.</summary>
        private float _vw, _vh;
        private float _leftW, _rightW;
        /// <summary>Width of the column being laid out; pushed and popped around nested rows.</summary>
        private float _w;
        /// <summary>
        /// Stack.Pop throws on an empty stack, so every pop back into _w needs an earlier push.
        /// </summary>
        private readonly Stack<float> _wStack = new();
        /// <summary>
        /// Starts with 16 slots; the field is not readonly, so a larger array can take its place.
        /// </summary>
        private float[] _chipWidths = new float[16];
        /// <summary>
        /// Fixed at four entries; an index outside 0 to 3 throws.
        /// </summary>
        private readonly Vector2[] _tabScroll = new Vector2[4];
        /// <summary>
        /// Two entries only, indexes 0 and 1.
        /// </summary>
        private readonly Vector2[] _mpSubScroll = new Vector2[2];

        // ---------- Eingaben und Felder ----------

        /// <summary>Work queued for after the GUI pass (Later).</summary>
        private readonly List<Action> _later = new();
        /// <summary>Sections by id: open or folded.</summary>
        private readonly Dictionary<string, bool> _open = new();
        /// <summary>Text typed into a number field, by control name, until its focus ends.</summary>
        private readonly Dictionary<string, string> _edits = new();
        /// <summary>Values parsed when a number field lost focus, handed back once.</summary>
        private readonly Dictionary<string, float> _applied = new();
        private string _focusedLastFrame = "";
        private string _numScope = "";
        private int _numTab = -1;
        private readonly Dictionary<(string, string), string> _numControls = new();
        private readonly Dictionary<(string, string), int> _slSeen = new();
        private readonly Dictionary<(string, string, int), string> _sliderIds = new();
        private readonly Dictionary<string, string[]> _axisIds = new();
        private readonly Dictionary<string, string> _controlNames = new();
        private readonly Dictionary<string, (string Value, string Draft)> _inHexEdits = new();
        private readonly Dictionary<string, (string, string)> _woHexEdits = new();
        private readonly Dictionary<string, bool> _scLatched = new();
        private readonly List<Action<float[]>> _pathPointSet = new();

        // ---------- Text-Zwischenspeicher ----------

        private readonly Dictionary<(string, string), string> _cat = new();
        private readonly Dictionary<string, string> _initial = new();
        private readonly Dictionary<string, string> _upper = new();
        private readonly Dictionary<string, TxtEntry> _txt = new();
        private readonly Dictionary<string, string> _unitSuffixes = new();
        /// <summary>
        /// Keys match on exact float values, so sizes that differ only by rounding get separate
        /// cached option arrays.
        /// </summary>
        private readonly Dictionary<(float, float), GUILayoutOption[]> _lineOpts = new();
        private readonly Dictionary<float, GUILayoutOption[]> _widthOpts = new();
        private readonly Dictionary<float, GUILayoutOption[]> _scrollOpts = new();
        private readonly Dictionary<IconId, Texture2D> _icons = new();
        private readonly Dictionary<string, string> _paFit = new();
        private float _paFitW;
        private long _actKey = -1;
        private int _focusKey = -1, _focusLoc = -1;
        /// <summary>
        /// -1 lies outside the range of counts and frame numbers, so these markers equal no real
        /// value until first set.
        /// </summary>
        private int _leftTabsLoc = -1, _lookFolderButtonsLoc = -1, _inSizeLoc = -1, _segItemsLoc = -1, _segItemsCount = -1;
        private int _scFacingsLoc = -1, _scPlanetShapesLoc = -1, _skyLoc = -1, _mpGridLoc = -1, _dpSetLoc = -1;
        private int _motionButtonsKey = -1, _dpRockVer = -1;
        private readonly Dictionary<string, LookCtx> _lookCtx = new();
        private readonly Dictionary<string, MotionCtx> _motionCtx = new();

        // ---------- Palette ----------

        private string _search = "";
        private string _paSearchSeen = "";
        private string _biomeFilter = "";
        private string _presetBiome = "";
        private bool _paletteDirty;
        private int _paCatalogCount = -1, _paBiomeCount = -1, _paHazardCount = -1, _paPickCountFor = -1;
        private readonly HashSet<string> _collapsed = new();
        private readonly HashSet<string> _paSearchClosed = new();
        private readonly HashSet<string> _paPickAll = new();
        private readonly HashSet<string> _paPickClosed = new();
        private readonly HashSet<string> _pickOpen = new();
        private string _pickSearch = "";
        private string _pickBiome = "";
        private string _itemSearch = "";
        private string _npcDropSearch = "";

        // ---------- Materialien ----------

        private string _matSearch = "";
        private string _matGroup = "";
        private int _matListCatalog = -1, _matListCustom = -1, _matListLoc = -1;
        private readonly Dictionary<string, List<SurfaceMaterials.Entry>> _matByGroup = new();
        private readonly List<string> _matChipGroups = new();
        private readonly HashSet<string> _matCollapsed = new();
        private readonly List<string> _matQuick = new();
        private readonly List<(string, string, string?)> _matSpecials = new();
        /// <summary>
        /// Keys compare with the key objects' own Equals and GetHashCode, which is reference
        /// identity for types that do not override them.
        /// </summary>
        private readonly Dictionary<object, MatTarget> _matTargets = new();
        private readonly Dictionary<MaterialDefSpec, MatTarget> _matBaseTargets = new();
        private int _matSeenFrame = -1;
        /// <summary>
        /// Not readonly, so either set can be replaced by another instance between passes.
        /// </summary>
        private HashSet<object> _matSeenNow = new(), _matSeenPrev = new();

        // ---------- Dialoge ----------

        private string _dlgOpen = "";
        private string _dlgSearch = "";
        private string _dlgNewFlag = "";
        private int _flagSetFrame = -1, _whenListsFrame = -1, _soundFilesFrame = -1, _musicTrigFrame = -1, _gmDisguiseFrame = -1;

        // ---------- Gliederung (Szene-Liste) ----------

        /// <summary>Folded groups (_zu) and opened categories (_auf) of the scene list.</summary>
        private readonly HashSet<string> _zu = new(), _auf = new();
        private string _olPre = "";
        private string _olSearch = "";
        private string _olSpielAnzahl = "";
        /// <summary>Empty layers of the open map kept in the list: (area group, layer).</summary>
        private readonly List<(string Gebiet, int Ebene)> _olLeer = new();
        private int _olTreeLeerVer = -1, _olTreeLoc = -1, _olTbLoc = -1, _olFoundLoc = -1, _olAbtLoc = -1, _olAlleLoc = -1, _olGliederLoc = -1;
        private long _olAlleCounts = -1;
        /// <summary>
        /// List&lt;T&gt; keeps reference equality, so a lookup only hits for the same list
        /// instance; a new list with equal contents adds a fresh entry.
        /// </summary>
        private readonly Dictionary<List<Posten>, List<OlGebietNode>> _olGebCache = new();
        private Dictionary<string, List<int>> _olNatGroups = new();
        private Dictionary<string, string> _olNatTitles = new();
        private List<string> _olNatOrder = new();
        private int _olNatFrame = -1, _olNatCount = -1;
        private readonly HashSet<string> _nativeGroupsOpen = new();
        private string _nativeSearch = "";
        /// <summary>Which segment the list of the island's own objects shows: -2 the view, -1 all.</summary>
        private int _nativeSegment = -2;

        // ---------- Karte, Himmel, Welt ----------

        private string _mpRoot = "";
        private bool _mpMapsStale = true;
        private int _mpMapsFrame = -1;
        /// <summary>
        /// Both start as NaN, and NaN compares false with everything, itself included, so an unset
        /// value has to be tested with float.IsNaN.
        /// </summary>
        private float _mpVoidY = float.NaN, _mpVoidLowest = float.NaN;
        private int _mpVoidLoc = -1;
        /// <summary>Which segment's sky is edited; -1 the whole map.</summary>
        private int _skyScope = -1;
        private string _skyColorSlot = "top";
        private string _skyNightSlot = "stars";
        private bool _showSegments, _showFogSpheres;
        private List<(bool Error, string Text)> _woTeamIssues = new();
        private readonly Dictionary<int, WoLabel> _woFogLabels = new(), _woSegLabels = new();
        /// <summary>
        /// One slot per entry of OvBoxEdges; the inner arrays start null until each is assigned.
        /// </summary>
        private readonly Vector3[][] _woEdgeBuf = new Vector3[OvBoxEdges.Length][];
        /// <summary>
        /// Starts null, unlike the other strings in this class, which are given initial values.
        /// </summary>
        private string _dockPiece;
        private bool _dockEnd;
        private float _dockStep = 1f;
        /// <summary>
        /// These start at -100, below any non-negative time reading.
        /// </summary>
        private float _bioBudgetAt = -100f, _bioFindingsAt = -100f, _bioFinishAt = -100f;
        private long _netLoadKey = -1;

        // ---------- Spielmodus, Wabenboden, Spielfeld ----------

        private List<GmCheck> _gmChecks = new();
        private string _gmLadderText = "", _gmLoadoutText = "", _gmRoleItemText = "";
        private readonly EditorSession.PitchOptions _pitch = new();
        private int _hcRings = 3;
        private float _hcGap = 0.05f, _hcJitter, _hcDrop = 10f;
        private bool _hcCrumble;

        // ---------- Hilfe ----------

        private string _hpQuery = "";
        private int _hpSeenFrame = -1, _hpLayoutFrame = -1;

        // ---------- Werkzeugleiste ----------

        private List<TopItem> _topLeft = new(), _topRight = new();
        private int[] _topLvL = Array.Empty<int>(), _topLvR = Array.Empty<int>();

        // ---------- Ansichtswürfel ----------

        private readonly List<(Vector2[] q, float dist, EditorCamera.View v, bool isOver)> _cubeVisible = new();
        /// <summary>
        /// One four-point array per entry of OvCubeFaces, all allocated when the component is
        /// created.
        /// </summary>
        private readonly Vector2[][] _cubeQuads = Enumerable.Range(0, OvCubeFaces.Length).Select(_ => new Vector2[4]).ToArray();
        private readonly List<Rect> _cubePills = new();

        // ---------- Szene-Zeichnung ----------

        private readonly Dictionary<int, OvAreaInfo> _ovAreas = new();
        private readonly Dictionary<int, OvPlanetArea> _ovPlanetAreas = new();
        private readonly Dictionary<int, (Matrix4x4, int, int, Bounds?)> _ovBoundsCache = new();
        private readonly Dictionary<int, (Matrix4x4, Quaternion, int, int, Vector3, Vector3)> _ovFrameBoxCache = new();
        /// <summary>
        /// A destroyed GameObject stays in the set until it is removed.
        /// </summary>
        private readonly HashSet<GameObject> _ovChosen = new();
        private readonly List<OvMarkerLabel> _ovLabels = new(), _ovLabelPool = new();
        private readonly List<OvMarkerLabel> _ovPlaced = new();
        private readonly List<Vector2> _ovTornadoUv = new();
        private readonly Dictionary<EffectSpec, OvZoneText> _ovGameZoneText = new();
        private readonly Dictionary<HazardSpec, OvZoneText> _ovSkyText = new();
        private readonly Dictionary<(string, int), string> _ovMore = new();
        private readonly Dictionary<string, OvMusicLabel> _ovMusicText = new();
        private readonly Dictionary<string, (Vector3[], string, float, float)> _musicDraped = new();
        private readonly Dictionary<string, string> _ovUnplaced = new();
        private int _ovUnplacedLoc = -1, _ovPlanetTextLoc = -1, _ovPlanetTextR = -1;
    }
}
