/*
 * Holds the state of the editor's immediate-mode GUI class and draws two overlays and one
 * inspector section: the align tool overlay in the world, the align section of the multi-selection
 * inspector, and the biome box overlay. The align pieces share one index scheme in which a handle
 * or grid cell is axis * 3 + edge. Axis 0, 1 and 2 are X, Y and Z, and edge 0, 1 and 2 are the low
 * side, the centre and the high side. The inspector section only queues changes through Later and
 * cached delegates, while the overlay reads EditorTools state (AlignHover, AlignKey, items and
 * handles) on every pass. The biome overlay derives all of its drawing from the current map's
 * biome size and its start and end positions, and drops any label whose point cannot be projected
 * to the screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Expedition;
using LorviNex.Format;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        /// <summary>
        /// Delegates for the three-column align grid. DrawAlignSection builds them on its first
        /// call and reuses them on later passes; each one takes a cell index of the form axis * 3 +
        /// edge.
        /// </summary>
        private Func<int, string> _alignCellLabel;
        private Func<int, string> _alignCellTip;
        private Func<int, bool> _alignCellActive;
        private Action<int> _alignCellClick;
        private List<string> _bioSizeProblems;
        private string _bioSizeWanted;
        private List<BiomeCheck.Finding> _bioFindings;
        private string _bioReachText;
        private BiomeFinish.State _bioFinish;
        private BiomeFinish.Record _bioFinishRec;
        private BiomeBudget.Usage _bioBudget;
        internal static bool TextProbeRequested;
        internal static JObject TextProbeResult;
        private static Func<bool> _layoutVertical;
        private static Action _layoutNoMargin;
        private static GUIStyle _spaceStyle;
        private static int _spaceMode;
        internal EditorCamera Camera;
        internal static bool TextFieldFocused;
        internal static bool UnfocusRequested;
        private static bool _helpToggleRequested;
        private const float TopH = 46f;
        private const float BotH = 28f;
        private Rect _leftRect;
        private Rect _rightRect;
        private Rect _topRect;
        private Rect _bottomRect;
        private Rect _cubeRect;
        private Rect _viewRect;
        internal const int TabScene = 0;
        internal const int TabPalette = 1;
        internal const int TabWorld = 2;
        internal const int TabMap = 3;
        private int _leftTab;
        private Vector2 _leftScroll;
        private Vector2 _inspectorScroll;
        private int _appliedFrame;
        private bool _showHelp;
        private Sel? _numSel;
        private bool _pendingCommit;
        private bool _pendingLive;
        private bool _pendingFull;
        private bool _pendingRebuild;
        private string _tipNow;
        private string _tipShown;
        private float _tipSince;
        private EditorTools _toolsRef;
        private TopState _topState;
        private bool _topStateSet;
        private string _topIdSrc;
        private string _topIdMut;
        private Rect _clickAnchor;
        private string _focusLabel;
        private object _focusSnap;
        private object _focusMap;
        private float _focusAt;
        private Rect _shapeRect;
        private bool _shapeBarShown;
        private Rect _vegRect;
        private bool _vegShown;
        private string _skySrc;
        private string _skyLabel;
        private string _skyText;
        private string _skyTextAcc;
        private bool _skyFading;
        private string _popup;
        private List<MenuItem> _popupItems;
        private Rect _popupAnchor;
        private Rect _popupRect;
        private const float MenuItemH = 28f;
        private (string, IconId, int, string)[] _leftTabs;
        private BottomState _botState;
        private string _botText;
        private float _botAt;
        private bool _quitDialog;
        private float _quitOpenedAt;
        private DragPayload _drag;
        private bool _dragArmed;
        private bool _dragActive;
        private Vector2 _dragFrom;
        private int _dragControl;
        private bool _dragPlacing;
        private EditorTools.Tool _dragPrevTool;
        private string _dragPrevPrefab;
        private string _dragPrevHazard;
        private bool _dropHover;
        private string _dockVariant;
        private static CampPlatform.Site? _platformView;
        private int _mpSub;
        private static Dictionary<string, List<GameModes.Info>> _gmModesByFamily;
        private GameSpec _gmModeG;
        private Func<GameModes.Info, bool> _gmModeActive;
        private Action<GameModes.Info> _gmModePick;
        private Func<string, bool> _gmLineupActive;
        private Action<string> _gmLineupPick;
        private string _gmCartText;
        private string _gmKitText;
        private Vector2 _hpScroll;
        private GUIStyle _hpCap;
        private GUIStyle _hpCapJoin;
        private GUIStyle _hpKeyLabel;
        private const float HpCapH = 20f;
        private const float HpCapGap = 3f;
        private const float HpColGap = 24f;
        private const float HpHeadH = 24f;
        private const float HpGroupGap = 12f;
        private const float HpKeyTextGap = 12f;
        private const float HpColMin = 320f;
        private const string HpSearchId = "hp_search";
        private static List<(string, string, string)> _availList;
        private static string _availFor;
        private static float _availAt;
        private string _hcNextMaterial;
        private bool _hcNextSet;
        private PropCalls _propCalls;
        private float _dpScale;
        private float _dpScalePicked;
        private Func<float, bool> _dpScaleActive;
        private Action<float> _dpScalePick;
        private GameObject _dpRockGo;
        private bool _dpRock;
        private GameObject _itVanillaGo;
        private bool _itVanilla;
        private string _dpSetMat;
        private string _dpSetBark;
        private string _dpSetSurf;
        private string _dpSetText;
        private bool _dpSetNested;
        private bool _dpSetGhost;
        private static (string, string, string, float)[][] _effectGroupItems;
        private static List<(string, string)> _inBarkChoices;
        private string _surfCur;
        private Action<string> _surfApply;
        private Func<string, bool> _surfActive;
        private Action<string> _surfClick;
        private string[] _inSizeTags;
        private string[] _inSizeTips;
        private GUIStyle _lootSlotStyle;
        private GUIStyle _lootSlotBase;
        private List<(string, string)> _maps;
        private string _mpTagsEdit;
        private string _mpCategoryEdit;
        private string _mpTailText;
        private string _mpTailValue;
        private float _mpTailW;
        private string _mpVoidText;
        private string _mpGridText;
        private Unity.Mathematics.int3 _mpGridRes;
        private float _mpGridSpacing;
        private string _mpLightState;
        private string _mpLightShown;
        private bool _mpLightWarn;
        private MatTarget _matTarget;
        private Vector2 _matScroll;
        private int _matCustomVer;
        private List<SurfaceMaterials.Entry> _matList;
        private string _matListFor;
        private object _matListDefs;
        private bool _matListGameOnly;
        private Func<string, string> _matChipLabel;
        private Func<string, bool> _matChipActive;
        private Action<string> _matChipPick;
        private MaterialDefSpec _mcDef;
        private string _mcKey;
        private bool _matOpenRequested;
        private static (string, string)[] _patternLabels;
        private (string, IconId, bool, string)[] _lookFolderButtons;
        private string _crNow;
        private (string Value, string Label, Color Base)[] _crPalette;
        private Func<int, bool> _crNoneActive;
        private Func<int, bool> _crActive;
        private Func<int, string> _crLabel;
        private Func<int, Color?> _crColor;
        private (string, IconId, bool, string)[] _motionButtons;
        private PathSpec _pathNow;
        private Func<string, bool> _pathModeActive;
        private Action<string> _pathModeClick;
        private (string, IconId, bool, string)[] _pathAddButtons;
        private MotionSpec _ckM;
        private string _ckKind;
        private string _ckFlag;
        private Func<string, bool> _ckActive;
        private Action<string> _ckClick;
        private Vector3 _axA;
        private Action<float[]> _axSet;
        private Func<(string, float[]), bool> _axActive;
        private Action<(string, float[])> _axPick;
        private (string, float[])[] _axChoices;
        private PeakMap _flagSetMap;
        private PeakMap _whenListsMap;
        private HashSet<string> _flagSet;
        private List<string> _whenFlags;
        private List<string> _whenCounters;
        private bool _showGameMusic;
        private List<GameMusic.Trigger> _musicTrig;
        private Action<string> _musicPicked;
        private string _musicPickId;
        private List<string> _soundFiles;
        private string _soundFilesDir;
        private List<GameMusic.Trigger> _ovMusicTrig;
        private float _ovMusicTrigAt;
        private const string PaNpcKey = "NPCs";
        internal static bool NpcForWaves;
        private const float OlRowH = 24f;
        private const float OlEyeW = 22f;
        private const float OlIndent = 14f;
        /// <summary>
        /// Category labels for the outline panel; the hazard label holds the same text as
        /// PaHazardKey further down.
        /// </summary>
        private const string OlKatGelaende = "Gelände";
        private const string OlKatFlaechen = "Flächen";
        private const string OlKatStreu = "Streuflächen";
        private const string OlKatGefahren = "Gefahren & Wetter";
        private const string OlKatFels = "Felsmassen";
        private const string OlKatWerfer = "Werfer";
        private const string OlKatKisten = "Kisten";
        private const string OlKatSpawner = "Spawner";
        private const string OlKatSpielmodus = "Spielmodus";
        private bool _olReveal;
        private Sel _olRevealTarget;
        private Rect _olView;
        private (string, bool)[] _olGliederChips;
        private Action<(string Label, bool ByBiome)> _olGliederKlick;
        private List<Posten> _olFound;
        private List<Posten> _olFoundSrc;
        private string _olFoundQuery;
        private bool _olSelFromList;
        private Sel? _olLastSel;
        private Sel? _olJumpTo;
        private string _netLoadText;
        private List<Posten> _olAlle;
        private PeakMap _olAlleMap;
        private string _olAlleSnap;
        private string _olTbText;
        private List<Posten> _olTbAlle;
        private List<Posten> _olTbPosten;
        private bool _olTbSuche;
        private bool _olPlusVisible;
        private int _olLeerVersion;
        private string _olLeerDir;
        private int _olTiefe;
        private List<Posten> _olTreeAlle;
        private List<Posten> _olTreePosten;
        private List<Posten> _olSpiel;
        private List<Posten> _olSpielSortiert;
        private List<Posten> _olRest;
        private List<Posten> _olAlleRest;
        private Dictionary<string, int> _olHoechste;
        private List<Posten> _olAbtSrc;
        private List<Posten> _olAbtAlle;
        private List<OlAbt> _olAbt;
        private float _olAbtZeit;
        private GUIStyle _olBold;
        private GUIStyle _olBoldSrc;
        private bool _nativeOnlyChanged;
        private PeakMap _olNatMap;
        private string _ovPlanetText;
        private int _ovLabelPoolUsed;
        /// <summary>
        /// Round dot texture for the align handles. OvAlign creates it through OvMakeDot the first
        /// time it is needed and keeps it for later frames.
        /// </summary>
        private Texture2D _ovDot;
        private const int OvBoundsBigChildren = 64;
        private const int OvBoundsMaxAge = 30;
        private static Material _lineMat;
        private static bool _lineMatTried;
        private const string PaHazardKey = "Gefahren & Wetter";
        private const float PaTileMin = 84f;
        private const float PaListH = 32f;
        private const float PaTileTextH = 30f;
        private const int PaPickMax = 60;
        private Dictionary<string, List<string>> _grouped;
        private int _paTotal;
        private IList<string> _paItemNames;
        private List<(HazardCatalog.Entry, string)> _paItemHazards;
        private bool _paItemGrid;
        private EditorTools _paItemTools;
        private Action<int, Rect, bool> _paPrefabItemCb;
        private Action<int, Rect, bool> _paHazardItemCb;
        private Func<string, bool> _paBiomeActive;
        private Action<string> _paBiomePick;
        private List<(HazardCatalog.Entry, string)> _paHazards;
        private string _paHazardProbeName;
        private HazardCatalog.Entry _paHazardProbe;
        private string _paRockArmed;
        private float _paRockArmedAt;
        private Dictionary<string, List<string>> _paPickGrouped;
        private string _paPickSearchFor;
        private string _paPickBiomeFor;
        private List<string> _paBiomeIds;
        private GUIStyle _paHead;
        private GUIStyle _paHeadBase;
        private GUIStyle _paTile;
        private GUIStyle _paTileBase;
        private GUIStyle _paFitStyle;
        private bool _gmDisguiseAll;
        private Dictionary<string, int> _gmDisguiseCounts;
        private PeakMap _gmDisguiseMap;
        private string _crName;
        private string _crNameFor;
        private (string, string)[] _scFacings;
        private ScatterSpec _scLatchFor;
        private string _scTroubleKept;
        private bool _scAllChosen;
        private GUIStyle _scSlotStyle;
        private GUIStyle _scSlotBase;
        private ScatterSpec _scRulesFor;
        private bool _scRulesOpen;
        private (string value, string label)[] _scPlanetShapes;
        private ScatterSpec _scPlanetFor;
        private float _scPlanetUntil;
        private float _scPlanetReach;
        private float _scPlanetArea;
        private int _scPlanetKey;
        private static string _woHexGreen;
        private static string _woHexRed;
        private GUISkin _skin;
        private GUIStyle _row;
        private GUIStyle _rowActive;
        private GUIStyle _button;
        private GUIStyle _buttonActive;
        private GUIStyle _field;
        private GUIStyle _searchField;
        private GUIStyle _label;
        private GUIStyle _labelBold;
        private GUIStyle _hint;
        private GUIStyle _heading;
        private GUIStyle _brand;
        private GUIStyle _tab;
        private GUIStyle _tabActive;
        private GUIStyle _card;
        private GUIStyle _section;
        private GUIStyle _sectionOpen;
        private GUIStyle _chip;
        private GUIStyle _chipActive;
        private GUIStyle _primary;
        private GUIStyle _danger;
        private GUIStyle _ghost;
        private GUIStyle _key;
        private GUIStyle _tooltip;
        private GUIStyle _toast;
        private GUIStyle _worldLabel;
        private GUIStyle _rowLabel;
        private GUIStyle _rowDetail;
        private GUIStyle _fieldCenter;
        private GUIStyle _placeholder;
        private GUIStyle _status;
        private GUIStyle _badge;
        private GUIStyle _menuItem;
        private GUIStyle _callout;
        private GUIStyle _worldPill;
        private GUIStyle _switchKnob;
        private bool _stylesReady;
        private Texture2D _panelTex;
        private Font _fontBody;
        private Font _fontTitle;
        private const int BodySize = 13;
        private const int SmallSize = 12;
        private const int HintSize = 11;
        private static bool _fontsLogged;
        private string _wvOpenType;
        private const float RowH = 26f;
        private const float FieldH = 26f;
        private const float ChipH = 24f;
        private const float SectionH = 30f;
        internal const float Gap = 4f;
        private static bool _hoverBlocked;
        private GUIStyle _btnText;
        private List<string> _gridLabels;
        private static NumberFormatInfo _deNum;
        private string _scrubId;
        private float _scrubStart;
        private float _scrubX;
        private float _scrubStep;
        private List<(string, int)> _segItems;
        private (Sel, int, List<Sel>)? _mitnehmen;
        private bool? _forceSections;
        private GUIStyle _sectionBody;
        private GUIStyle _inspectorNameStyle;
        private (string, IconId, bool, string)[] _actItems;
        private int _actFirst;
        private const float WoCardH = 54f;
        private const float WoStripH = 22f;
        private const float WoIconW = 30f;
        private GUIStyle _woBtnText;
        private Sel? _woLastSel;
        internal const int TeamNameMax = 24;
        private int _woTeamSel;
        private int _woTeamBadSpawns;
        private GUIStyle _woChipText;

        /// <summary>
        /// Draws the align tool overlay. It outlines the hovered and the fixed item, shows a
        /// preview of where each item would move for the hovered handle, draws the axis lines with
        /// their handle dots, and puts a caption at the hovered handle.
        /// </summary>
        private void OvAlign(EditorTools tools)
        {
            // Nothing is drawn unless a tools instance exists, the align tool is active and a map
            // is loaded.
            if (tools == null || !tools.AlignActive || !EditorSession.HasMap)
            {
                return;
            }

            List<EditorTools.AlignItem> items = tools.AlignItems();
            // Aligning needs at least two items; with one or none there is nothing to line up, so
            // the handles are not drawn either.
            if (items.Count < 2)
            {
                return;
            }

            EditorTools.AlignItem keyItem = tools.AlignKeyItem();
            // An object is only treated as hovered when no handle is hovered (AlignHover is
            // negative), so hovering a handle takes priority over hovering an object.
            ForgeTag hoverTag = tools.AlignHover < 0 ? tools.HoverTag : null;
            // The hovered object counts only if it is part of the selection; it is mapped back to
            // its AlignItem through its kind and index.
            EditorTools.AlignItem hoverItem = hoverTag != null && EditorSession.IsSelected(hoverTag)
                ? tools.AlignKeyItemOf(new Sel(hoverTag.kind, hoverTag.index))
                : null;

            // The hover outline is skipped when the hovered item is already the fixed one, because
            // the fixed item gets its own outline and caption below. It also needs the top-centre
            // point of its box to project onto the screen.
            if (hoverItem != null && !ReferenceEquals(hoverItem, keyItem)
                && OvToScreen(new Vector3(hoverItem.Box.center.x, hoverItem.Box.max.y, hoverItem.Box.center.z), out Vector2 hoverPos))
            {
                Bounds hoverBox = hoverItem.Box;
                // Expand(0.4) grows the box size by 0.4, which is 0.2 on each side, so the outline
                // sits just outside the object.
                hoverBox.Expand(0.4f);
                DrawWorldBox(hoverBox.center, Quaternion.identity, hoverBox.size, new Color(OvAlignKey.r, OvAlignKey.g, OvAlignKey.b, 0.6f), 2f);
                OvLabel(hoverPos, Loc.Tr("Klick: fixieren – die anderen richten sich danach", "Click: fix it – the others align to it"), OvAlignKey, true, 0f, -14f, false);
            }

            if (keyItem != null)
            {
                Bounds keyBox = keyItem.Box;
                keyBox.Expand(0.4f);
                DrawWorldBox(keyBox.center, Quaternion.identity, keyBox.size, OvAlignKey, 4f);
                // The second Expand adds to the first. The fainter 2-pixel outer frame lies 0.4
                // per side outside the object, and the 4-pixel inner frame lies 0.2 outside it.
                // The caption is anchored to the top of this outer box.
                keyBox.Expand(0.4f);
                DrawWorldBox(keyBox.center, Quaternion.identity, keyBox.size, new Color(OvAlignKey.r, OvAlignKey.g, OvAlignKey.b, 0.45f), 2f);
                if (OvToScreen(new Vector3(keyBox.center.x, keyBox.max.y, keyBox.center.z), out Vector2 keyPos))
                {
                    // While the mouse is over the fixed item itself, its caption changes to say
                    // that a click releases it.
                    string keyText = ReferenceEquals(hoverItem, keyItem)
                        ? Loc.Tr("fixiert – Klick löst", "fixed – click to unfix")
                        : Loc.Tr("fixiert – bleibt stehen", "fixed – stays put");
                    OvLabel(keyPos, keyText, OvAlignKey, true, 0f, -14f, false);
                }
            }

            int hover = tools.AlignHover;
            if (hover >= 0)
            {
                // Decodes the hovered handle; for example, hover 5 gives axis 1 (Y) and edge 2
                // (top).
                int axis = hover / 3;
                int edge = hover % 3;
                Color previewColor = new Color(1f, 1f, 1f, 0.85f);
                Color previewLine = new Color(1f, 1f, 1f, 0.45f);
                foreach (EditorTools.AlignItem item in items)
                {
                    // AlignDelta gives how far this item would move along the axis. Items already
                    // within a millimetre of the target are left out of the preview.
                    float delta = tools.AlignDelta(item, axis, edge);
                    if (Mathf.Abs(delta) < 0.001f)
                    {
                        continue;
                    }
                    Bounds moved = item.Box;
                    Vector3 offset = Vector3.zero;
                    // Only the component for the hovered axis is shifted. The preview box and a
                    // line from the old centre to the new one show the move before it is applied.
                    offset[axis] = delta;
                    moved.center += offset;
                    DrawWorldBox(moved, previewColor);
                    DrawWorldPolyline(OvPts(item.Box.center, moved.center), previewLine, 1.5f);
                }
            }

            if (_ovDot == null)
            {
                _ovDot = OvMakeDot();
            }

            // GUI.color is tinted for each dot and restored after the loop, so later GUI drawing
            // keeps its colour.
            Color prevColor = GUI.color;
            for (int axis = 0; axis < 3; axis++)
            {
                if (!tools.AlignAxisShown(axis))
                {
                    continue;
                }
                tools.AlignLine(axis, out Vector3 from, out Vector3 to);
                Color axisColor = OvAxis(axis);
                DrawWorldPolyline(OvPts(from, to), new Color(axisColor.r, axisColor.g, axisColor.b, 0.75f), 2f);
                for (int edge = 0; edge < 3; edge++)
                {
                    int handle = axis * 3 + edge;
                    // handle = axis * 3 + edge uses the same scheme as AlignHover, so axis 2 with
                    // edge 0 is handle 6. Dots that are hidden or cannot be projected are skipped.
                    if (tools.AlignHandleShown(handle) && OvToScreen(tools.AlignHandle(handle), out Vector2 dot))
                    {
                        bool hot = hover == handle;
                        // The hovered dot is drawn larger (20 instead of 14) and in white; its
                        // rect is centred on the projected point.
                        float size = hot ? 20f : 14f;
                        GUI.color = hot ? Color.white : axisColor;
                        GUI.DrawTexture(new Rect(dot.x - size * 0.5f, dot.y - size * 0.5f, size, size), _ovDot);
                    }
                }
            }
            GUI.color = prevColor;

            // The caption for the hovered handle is named by AlignName from its axis and edge,
            // with the fixed item's name appended when one is set.
            if (hover >= 0 && OvToScreen(tools.AlignHandle(hover), out Vector2 labelPos))
            {
                string text = EditorTools.AlignName(hover / 3, hover % 3);
                if (keyItem != null)
                {
                    text += Loc.Tr(" – an „" + EditorTools.AlignItemName(keyItem) + "“", " – to “" + EditorTools.AlignItemName(keyItem) + "”");
                }
                OvLabel(labelPos, text, Color.white, false, 14f, 0f, true);
            }
        }

        /// <summary>
        /// Inspector section for a multi-selection. It offers a toggle for the align tool in the
        /// world and a 3×3 grid of one-click align actions.
        /// </summary>
        private void DrawAlignSection()
        {
            EditorTools tools = Tools;
            if (tools == null)
            {
                return;
            }

            // Counts selected entries that are neither scatter nor segment and stops at two, since
            // only "at least two" matters. With fewer than two the section is not shown at all.
            int count = 0;
            foreach (Sel sel in EditorSession.Selection)
            {
                if (sel.Kind != ForgeTag.Kind.Scatter && sel.Kind != ForgeTag.Kind.Segment)
                {
                    if (++count >= 2)
                    {
                        break;
                    }
                }
            }
            if (count < 2)
            {
                return;
            }

            bool active = tools.AlignActive;
            // When BeginSection returns false the method returns here without drawing the body.
            // The badge reads "tool active" while aligning and shows the L shortcut otherwise.
            if (!BeginSection("multi.align", Loc.Tr("Ausrichten", "Align"), active ? Loc.Tr("Werkzeug aktiv", "tool active") : "L", true, IconId.Align))
            {
                return;
            }

            if (Button(active ? Loc.Tr("Ausrichten-Werkzeug beenden", "Leave the align tool") : Loc.Tr("In der Welt ausrichten  (L)", "Align in the world  (L)"),
                active, IconId.Align,
                Loc.Tr("Punkte an den Kanten der Auswahl anklicken; ein gewähltes Objekt anklicken fixiert es.", "Click the dots on the edges of the selection; click a selected object to fix it."),
                28f))
            {
                // The toggle runs later through Later and reads AlignActive again at that point,
                // so it flips the state the tool has then rather than the value captured while
                // drawing.
                Later(() => tools.SetTool(tools.AlignActive ? EditorTools.Tool.Select : EditorTools.Tool.Align));
            }

            // The fixed item is only looked up while the tool is active; otherwise a hint explains
            // that everything aligns to the shared box.
            EditorTools.AlignItem keyItem = active ? tools.AlignKeyItem() : null;
            if (keyItem != null)
            {
                Callout(Loc.Tr("Fixiert: „" + EditorTools.AlignItemName(keyItem) + "“ – bleibt stehen, die anderen richten sich danach.",
                    "Fixed: “" + EditorTools.AlignItemName(keyItem) + "” – it stays put, the others align to it."), CalloutKind.Info);
                if (Button(Loc.Tr("Fixierung lösen", "Unfix"), false, IconId.Close, null, 28f))
                {
                    // Clearing AlignKey is also deferred; afterwards the items align to their
                    // shared box.
                    Later(() => tools.AlignKey = null);
                }
            }
            else
            {
                Hint(active
                    ? Loc.Tr("Ein gewähltes Objekt in der Welt anklicken fixiert es – dann richten sich die anderen daran aus.", "Click a selected object in the world to fix it – the others then align to it.")
                    : Loc.Tr("Ohne Fixierung richten sich alle am gemeinsamen Kasten aus.", "Without a fixed object everything aligns to the shared box."));
            }

            // Each delegate is created on the first call and kept in a field, so later passes
            // reuse the same instances.
            if (_alignCellLabel == null)
            {
                _alignCellLabel = AlignCellLabel;
            }
            if (_alignCellTip == null)
            {
                _alignCellTip = cell => EditorTools.AlignName(cell / 3, cell % 3);
            }
            if (_alignCellActive == null)
            {
                // A cell is highlighted when its index equals the handle hovered in the world,
                // which ties the grid to the overlay's dots.
                _alignCellActive = cell => Tools != null && Tools.AlignHover == cell;
            }
            if (_alignCellClick == null)
            {
                // When the deferred action runs it reads Tools again, then applies the cell's axis
                // and edge against the current fixed item and discards the integer output.
                _alignCellClick = cell => Later(() =>
                {
                    EditorTools current = Tools;
                    if (current != null)
                    {
                        current.AlignApply(cell / 3, cell % 3, current.AlignKey, out int _, true);
                    }
                });
            }
            // With three columns, each row is one axis (X, Y, Z) and each column is one edge,
            // matching cell / 3 and cell % 3.
            Grid(AlignCells, 3, _alignCellLabel, _alignCellActive, _alignCellClick, false, _alignCellTip);
            EndSection();
        }

        /// <summary>
        /// Builds the short grid label for a cell index of the form axis * 3 + edge. Axis 1 (Y)
        /// uses Bottom, Mid height and Top, while X and Z use −, center and +. For example, cell 4
        /// gives "Mid height", cell 6 gives "Z −" and cell 2 gives "X +".
        /// </summary>
        private static string AlignCellLabel(int cell)
        {
            int axis = cell / 3;
            int edge = cell % 3;
            if (axis == 1)
            {
                switch (edge)
                {
                    case 1:
                        return Loc.Tr("Höhe Mitte", "Mid height");
                    case 0:
                        return Loc.Tr("Unten", "Bottom");
                }
                return Loc.Tr("Oben", "Top");
            }

            // Any axis other than 0 that reaches this line is labelled Z, and edge 2 falls through
            // to "+".
            string axisName = axis == 0 ? "X" : "Z";
            switch (edge)
            {
                case 1:
                    return Loc.Tr(axisName + " Mitte", axisName + " center");
                case 0:
                    return axisName + " −";
            }
            return axisName + " +";
        }

        /// <summary>
        /// Draws the biome box overlay for biome maps. It shows the outer box with its dimensions,
        /// the start and goal planes, shaded blocked zones before the start and after the goal, the
        /// two transition rooms, and the start-to-goal line with its length and rise.
        /// </summary>
        private void OvBiomeBox()
        {
            PeakMap map = EditorSession.Map;
            if (map == null || !map.IsBiome)
            {
                return;
            }

            // When Box returns no value for the biome's size, nothing is drawn.
            Vector3? box = BiomeRules.Box(map.Biome.Size);
            if (!box.HasValue)
            {
                return;
            }

            Vector3 size = box.Value;
            // A missing start or end position falls back to a default derived from the box size.
            Vector3 start = BiomeRules.Vec(map.Biome.Start?.Pos, BiomeRules.DefaultStart(size));
            Vector3 end = BiomeRules.Vec(map.Biome.End?.Pos, BiomeRules.DefaultEnd(size));
            float halfW = size.x * 0.5f;
            float startZ = BiomeRules.StartPlaneZ(start);
            float endZ = BiomeRules.EndPlaneZ(end);

            DrawWorldBox(BiomeRules.BoxBounds(size), OvBiomeBoxColor);
            // Each dimension label sits on the edge it measures: the width at the origin, the
            // height half-way up the −X edge and the depth half-way along it. The box name goes at
            // the top of the −X side.
            OvBiomeLabel(new Vector3(0f, 0f, 0f), UiNum(size.x, "0") + " m", OvBiomeBoxColor);
            OvBiomeLabel(new Vector3(-halfW, size.y * 0.5f, 0f), UiNum(size.y, "0") + " m", OvBiomeBoxColor);
            OvBiomeLabel(new Vector3(-halfW, 0f, size.z * 0.5f), UiNum(size.z, "0") + " m", OvBiomeBoxColor);
            OvBiomeLabel(new Vector3(-halfW, size.y, 0f), Loc.Tr("Biom-Kasten " + map.Biome.Size, "Biome box " + map.Biome.Size), OvBiomeBoxColor);
            OvBiomePlaneAt(startZ, size, Loc.Tr("Startebene", "Start plane"));
            OvBiomePlaneAt(endZ, size, Loc.Tr("Zielebene", "Goal plane"));

            // Zone from z = 0 up to the start plane, drawn only when it is thicker than half a
            // metre. For example, startZ 20 gives a box centred at z 10 and 20 deep, spanning the
            // full width and height.
            if (startZ > 0.5f)
            {
                DrawWorldBox(new Bounds(new Vector3(0f, size.y * 0.5f, startZ * 0.5f), new Vector3(size.x, size.y, startZ)), OvBiomeBlocked);
            }
            // Zone from the goal plane to the far end of the box. For example, size.z 200 and endZ
            // 180 give a box centred at z 190 and 20 deep.
            if (endZ < size.z - 0.5f)
            {
                DrawWorldBox(new Bounds(new Vector3(0f, size.y * 0.5f, (endZ + size.z) * 0.5f), new Vector3(size.x, size.y, size.z - endZ)), OvBiomeBlocked);
            }

            var rooms = new (Bounds Bounds, string Name)[]
            {
                (BiomeRules.StartRoom(start), Loc.Tr("Übergang Start", "Start transition")),
                (BiomeRules.EndRoom(end), Loc.Tr("Übergang Ziel", "Goal transition")),
            };
            foreach (var room in rooms)
            {
                Bounds b = room.Bounds;
                string name = room.Name;
                DrawWorldBox(b, OvBiomeTransition);
                // Each room label is placed at the top centre of its room.
                OvBiomeLabel(b.center + new Vector3(0f, b.extents.y, 0f), name, OvBiomeTransition);
            }
            // Start and end are written into the existing line buffer, so no new point array is
            // built on each pass.
            _ovBiomeLine[0] = start;
            _ovBiomeLine[1] = end;
            DrawWorldPolyline(_ovBiomeLine, OvBiomeTransition, 1.5f);
            OvBiomeLabel((start + end) * 0.5f, BiomeMetrics(start, end), Color.white);
        }

        /// <summary>
        /// Formats the start-to-goal run as its length along Z and its signed height change. For
        /// example, start (0, 5, 10) and end (0, 12, 190) give length 180 and rise +7; a drop is
        /// shown with the − sign and the absolute value.
        /// </summary>
        private static string BiomeMetrics(Vector3 start, Vector3 end)
        {
            // The length is the Z difference only, not the straight-line distance, and it comes
            // out negative if the goal lies before the start.
            float length = end.z - start.z;
            float height = end.y - start.y;
            string rise = (height >= 0f ? "+" : "−") + UiNum(Mathf.Abs(height), "0");
            return Loc.Tr("Länge " + UiNum(length, "0") + " m · " + rise + " m", "Length " + UiNum(length, "0") + " m · " + rise + " m");
        }

        /// <summary>
        /// Draws a centred label at a world point, and skips it when OvToScreen reports that the
        /// point cannot be projected.
        /// </summary>
        private void OvBiomeLabel(Vector3 world, string text, Color color)
        {
            if (OvToScreen(world, out Vector2 p))
            {
                OvLabel(p, text, color, true, 0f, 0f, false);
            }
        }
    }
}
