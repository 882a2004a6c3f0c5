using System.Collections.Generic;
using System.Linq;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Editor
{
    internal sealed partial class EditorTools : MonoBehaviour
    {
        // ---------------- which tool / how it acts ----------------

        internal Sel? AlignKey;
        private Bounds _alignFrameBox;
        private AlignItem _alignKeyItem;
        internal EditorCamera Camera;
        internal Tool Current;
        internal int BrushMode;
        internal bool BrushLockEdges;
        internal string DockedTo;
        internal Vector3 PlacingRotation;
        internal Vector3? HoverPoint;
        internal bool HoverOnGround;
        internal ForgeTag HoverTag;
        internal Vector3? DrawStart;
        internal static bool ScatterBoxActive;
        internal float? WorkPlaneY;
        internal bool Carry;
        internal bool HoverOnPlane;
        internal bool CenterHover;
        private bool _handleDrag;
        private bool _carryAnchored;
        private bool _dragMoved;
        private const float DragThresholdPx = 6f;
        internal Vector3 DrawOrigin;
        internal bool DrawOnSurface;
        internal TerrainKind DrawKind;
        internal int TerrainDrawStage;
        internal Vector3 TerrainDrawA;
        internal Vector3 TerrainDrawB;
        internal int HazardDrawStage;
        internal Vector3 HazardDrawA;
        internal Vector3 HazardDrawB;
        internal List<EffectSpec> PendingEffects;
        internal string PendingLabel;
        private bool _zoneDragging;
        private int _zoneFace;
        private float _zoneStart;
        private Vector3 _zoneFaceStart;
        private Vector3 _zoneAxis;
        private Vector3 _zonePos0;
        private Vector3 _zoneSize0;
        private float[] _zoneOutline0;
        private bool _boxDragging;
        private int _boxFace;
        private float _boxStart;
        private float[] _boxSpec;
        private float _axisT0;
        internal Vector3[] EdgePreview;
        private bool _edgeDragging;
        private int _edgeIndex;
        private int _edgePiece;
        private TerrainDock.Edge _edge;
        private Vector3 _edgeOut;
        private Vector3 _edgeNormal;
        private int _edgeMode;
        private int _edgeCells;
        private float _edgeLength;
        private Vector3 _edgeDir;
        private bool _dragging;
        private Vector3 _dragStartHover;
        private Vector2 _dragStartMouse;
        private float _flattenLocal;
        private float _fallbackY;
        private Vector3? _fallbackPoint;
        private bool _fallbackKnown;
        private float _wheelCommitAt;
        private Vector2 _rmbDown;
        private float _rmbTravel;
        private bool _rmbArmed;
        private bool _workshopWasOpen;
        private bool _swallowClick;
        private int _saveAtFrame;
        internal bool BallPreviewHover;
        private bool _cmDropping;
        private float _sourceWidth;
        private float[] _raster;
        private float[] _rasterBefore;
        private int _dirtyC0;
        private int _dirtyC1;
        private int _dirtyR0;
        private int _dirtyR1;
        private TerrainSpec _sculptSpec;
        private GameObject _sculptGo;
        private bool _primDragging;
        private int _primFace;
        private float _primStart;
        private Vector3 _primFaceStart;
        private Vector3 _primAxis;
        private Vector3 _primPos0;
        private Vector3 _primMin;
        private Vector3 _primMax;
        private Vector3 _primLocal0;
        private Quaternion _primRot0;
        private float[] _primScale0;
        internal RoomShape Room;
        internal string RockProfile;
        internal float? PreviewDepth;
        internal float PreviewReach;
        private RockOp _previewOp;
        private string _previewKey;
        private float _previewAt;
        internal RockBrushMode RockBrush;
        private RockOp _stroke;
        private Vector3 _strokeLast;
        private Vector3 _strokeRayDir;
        private float _strokeRebuildAt;
        private bool _sculptRock;
        private Vector3 _sculptRockPoint;
        private Vector3 _sculptRockNormal;
        private const float SculptRockSmoothMax = 20f;
        internal Ray LastRay;
        internal int RockDrawStage;
        internal float RockGroundY;
        internal Vector3 RockDrawCenter;
        internal bool RockSphere;
        internal const float MaxRockSize = 4000f;
        private bool _ringDragging;
        private int _ringAxis;
        private float _ringTotal;
        private float _ringLastRaw;
        private Vector3 _ringOrigin;
        private Vector3 _ringV0;
        private bool _ringScreenMode;
        private Vector2 _ringScreenTangent;
        private Vector2 _ringLastMouse;
        private float _ringPixelRadius;
        private static GameObject _boundsGo;
        private static bool _boundsAny;
        private static Bounds _boundsCached;
        internal Vector3? PaintHover;
        private bool _painting;
        private bool _paintErase;
        private Vector3 _paintLast;
        private bool _paintFirst;
        private float _paintAreaBefore;
        private int _paintObjectsBefore;
        internal DrawShape Shape;
        internal bool ZoneSphere;
        internal float ZoneSphereRadius;
        internal float ZoneSphereLift;
        private string _statusHint;
        private List<Vector3> _shapeOutline;
        private bool _shapeClosed;

        internal bool AlignActive => Current == Tool.Align;

        // ---------------- unity's per-axis align ----------------

        /// <summary>one box among the selection — a prop/hazard on its own is one,
        /// a whole building is one — so aligning works on what was placed, not on
        /// the pieces it is made of. Each brings the box it stands for with it.</summary>
        internal sealed class AlignItem
        {
            internal readonly List<Sel> Parts = new();
            internal Bounds Box;
            internal string Unit;
        }

        /// <summary>the selection regrouped into its boxes. Every lookup walks the
        /// renderers, and the drawing asks many times a frame — so once per frame.</summary>
        internal List<AlignItem> AlignItems()
        {
            // Cached per frame: the first call in a frame rebuilds and later calls return the same
            // list. Writers set _alignFrame to -1 to force a rebuild within the same frame. The
            // stamp is set before any work, so the AlignKeyItem call inside AlignLayout finds the
            // cache already current and does not recurse.
            if (_alignFrame == Time.frameCount) return _alignItems;
            _alignFrame = Time.frameCount;
            // reuse what the last frame held instead of abandoning it
            foreach (var old in _alignItems) { old.Parts.Clear(); old.Unit = null; _alignPool.Add(old); }
            _alignItems.Clear();
            _alignKeyItem = null;
            // With no map loaded, the list stays empty, the key item stays null and the frame box
            // keeps its last value.
            if (!EditorSession.HasMap) return _alignItems;
            var sel = EditorSession.Selection;
            // each unit counted whole, against the session's own member count:
            // a dissolved building's supports all carry its tag, but they are no longer one.
            _alignUnitCount.Clear();
            _alignUnitItem.Clear();
            foreach (var s in sel)
            {
                string u = EditorSession.UnitOf(s);
                // Counts how many selected parts carry each unit tag. For example, three selected
                // supports tagged "u1" give u1 → 3.
                if (u != null) _alignUnitCount[u] = _alignUnitCount.TryGetValue(u, out int n) ? n + 1 : 1;
            }
            // drop a number that is not the whole: leaving it in would bind every one
            // of those still-present supports to a shape nobody drew any more.
            _alignUnitDrop.Clear();
            foreach (var kv in _alignUnitCount)
                if (EditorSession.MemberCount(kv.Key) != kv.Value) _alignUnitDrop.Add(kv.Key);
            // Removed after the loop because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (var u in _alignUnitDrop) _alignUnitCount.Remove(u);
            foreach (var s in sel)
            {
                // Parts with no box, such as scatter and segments, are left out of every item, so
                // they are never moved.
                if (!AlignBoundsOf(s, out Bounds b)) continue;
                string u = EditorSession.UnitOf(s);
                bool hasU = u != null && _alignUnitCount.ContainsKey(u);
                AlignItem item = null;
                // A later part of a kept unit widens that unit's single box instead of starting a
                // new item.
                if (hasU && _alignUnitItem.TryGetValue(u, out item)) item.Box.Encapsulate(b);
                else
                {
                    item = RentAlignItem();
                    // Unit is only set for whole units, so AlignItemName shows a group name only
                    // for those.
                    item.Box = b; item.Unit = hasU ? u : null;
                    _alignItems.Add(item);
                    if (hasU) _alignUnitItem[u] = item;
                }
                item.Parts.Add(s);
            }
            // the group holding the pinned object, looked up fresh every frame
            if (AlignKey != null)
            {
                foreach (var it in _alignItems)
                    if (it.Parts.Contains(AlignKey.Value)) { _alignKeyItem = it; break; }
                // gone — lose the remembered target
                if (_alignKeyItem == null) AlignKey = null;
            }
            // With an empty list, _alignFrameBox keeps the previous frame's value.
            if (_alignItems.Count > 0)
            {
                _alignFrameBox = _alignItems[0].Box;
                for (int i = 1; i < _alignItems.Count; i++) _alignFrameBox.Encapsulate(_alignItems[i].Box);
            }
            AlignLayout();
            return _alignItems;
        }

        /// <summary>a recycled item slot, or a new one. The per-frame list and
        /// dictionaries above are cleared, never reallocated.</summary>
        private AlignItem RentAlignItem()
        {
            // Takes from the end of the pool so removal does not shift the list.
            if (_alignPool.Count == 0) return new AlignItem();
            var x = _alignPool[_alignPool.Count - 1];
            _alignPool.RemoveAt(_alignPool.Count - 1);
            return x;
        }

        /// <summary>the group the pinned object stands in; null when nothing is
        /// pinned or the pinned object is no longer part of the selection.</summary>
        internal AlignItem AlignKeyItem()
        {
            AlignItems();
            return _alignKeyItem;
        }

        /// <summary>what to align to: the pinned object when it is still part of
        /// the selection, otherwise the frame box of everything selected.</summary>
        internal Bounds AlignReference()
        {
            AlignItems();
            // Falls back to the union of all items when nothing is pinned or the pin was just
            // cleared.
            return _alignKeyItem?.Box ?? _alignFrameBox;
        }

        /// <summary>frame box of the whole selection — the brackets at each handle.</summary>
        internal Bounds AlignFrame()
        {
            AlignItems();
            return _alignFrameBox;
        }

        /// <summary>the AABB of a selected object, however it is built: position
        /// + size for hazards, the renderer bounds for everything else that is
        /// built, otherwise its position as a point. Nothing to align for scatter
        /// details and segments.</summary>
        internal static bool AlignBoundsOf(Sel sel, out Bounds box)
        {
            box = default;
            if (!EditorSession.HasMap) return false;
            var map = EditorSession.Map;
            switch (sel.Kind)
            {
                case ForgeTag.Kind.Scatter:
                case ForgeTag.Kind.Segment: return false;
                case ForgeTag.Kind.Hazard:
                {
                    if (sel.Index < 0 || sel.Index >= map.Hazards.Count) return false;
                    var spec = map.Hazards[sel.Index];
                    if (spec?.Pos == null) return false;
                    var pos = Build.TerrainBuilder.Vec(spec.Pos);
                    // features with no size at all: a river and a lava flow carry
                    // no box, so they align as a point.
                    if (spec.Size == null || spec.Size.Length < 3
                        || spec.Type == "river"
                        || spec.Type == "lavaflow")
                    {
                        // A zero-size box makes min, center and max the same point, so all three
                        // handles align that point.
                        box = new Bounds(pos, Vector3.zero); return true;
                    }
                    var size = Build.TerrainBuilder.Vec(spec.Size);
                    if (Build.HazardBuilder.IsSphereZone(spec))
                    {
                        // Sphere zones use size.x as the diameter on all three axes. For example,
                        // size.x = 10 gives a 10 m cube.
                        box = new Bounds(pos, Vector3.one * size.x); return true;
                    }
                    // A gloom's stored position is its top face, so the center moves down by half
                    // its height. For example, pos.y 50 with size.y 20 gives a center at 40,
                    // spanning 30 to 50.
                    if (spec.Type == "gloom") pos -= Vector3.up * (size.y * 0.5f);
                    // Only yaw (Rot[1]) is honoured. Pitch and roll are ignored for the box.
                    float rot = spec.Rot != null && spec.Rot.Length > 1 ? spec.Rot[1] : 0f;
                    var q = Quaternion.Euler(0f, rot, 0f);
                    Vector3 half = size * 0.5f;
                    // the footprint of a yaw-rotated box: the exact AABB, not the
                    // unrotated half-extents, so a held zone lines up with what is drawn.
                    var ext = new Vector3(
                        Mathf.Abs((q * Vector3.right).x) * half.x + Mathf.Abs((q * Vector3.forward).x) * half.z,
                        half.y,
                        Mathf.Abs((q * Vector3.right).z) * half.x + Mathf.Abs((q * Vector3.forward).z) * half.z);
                    box = new Bounds(pos, ext * 2f);
                    return true;
                }
                default:
                {
                    // props, blockers, spawn markers: the visual extent — renderer
                    // bounds when something is built there, otherwise a zero-size
                    // point at the marker.
                    var go = EditorSession.ObjectOf(sel);
                    // An object with no enabled mesh renderer falls through to the position point
                    // below.
                    if (go != null && MeshBounds(go, out box)) return true;
                    var pos = EditorSession.PositionOf(sel);
                    if (pos == null) return false;
                    box = new Bounds(pos.Value, Vector3.zero);
                    return true;
                }
            }
        }

        private static bool MeshBounds(GameObject go, out Bounds box)
        {
            box = default; bool any = false;
            // Inactive children are skipped. The shared list is filled here and emptied on exit so
            // the next call starts clean.
            go.GetComponentsInChildren<Renderer>(false, AlignRenderers);
            for (int i = 0; i < AlignRenderers.Count; i++)
            {
                var r = AlignRenderers[i];
                // Only mesh and skinned renderers count, so particles, lines and other renderer
                // types do not widen the box.
                if (!r.enabled || r is not (MeshRenderer or SkinnedMeshRenderer)) continue;
                if (!any) { box = r.bounds; any = true; } else { box.Encapsulate(r.bounds); }
            }
            AlignRenderers.Clear();
            return any;
        }

        /// <summary>one boundary of a box on one axis: which 0=min, 1=center,
        /// 2=max; the axis is 0=X, 1=Y, 2=Z.</summary>
        internal static float AlignEdge(Bounds b, int axis, int which)
        {
            switch (which)
            {
                // Any value other than 0 or 1 is treated as max.
                case 1: return b.center[axis];
                case 0: return b.min[axis];
                default: return b.max[axis];
            }
        }

        /// <summary>where the handles go and which of them are worth showing.
        /// Each axis gets a line just outside the frame on the side facing the
        /// camera, with its min/center/max handles placed at the reference box's
        /// boundaries; an axis too short on screen is hidden, and its outer
        /// handles only show when they stand far enough apart.</summary>
        private void AlignLayout()
        {
            for (int a = 0; a < 3; a++) _alignAxisShown[a] = false;
            for (int h = 0; h < 9; h++) _alignHandleShown[h] = false;
            // All axes and handles stay hidden unless at least two items exist and a camera is
            // present.
            if (_alignItems.Count < 2 || Camera == null || Camera.Cam == null) return;
            var f = _alignFrameBox;
            // Handles sit at the reference box's edges, while the lines span the whole frame.
            var key = AlignKeyItem()?.Box ?? f;
            var eye = Camera.transform.position;
            // floated clearly outside the frame, and it follows the distance like
            // the brackets: a fixed size left them overlapping the group once the
            // camera moved off.
            float margin = Mathf.Clamp(Vector3.Distance(eye, f.center) * 0.04f, 0.25f, 40f);
            // the outward edge on the side nearer the camera.
            bool east = eye.x < f.center.x;
            float zOut = eye.z < f.center.z ? f.min.z - margin : f.max.z + margin;
            float x0  = east ? f.min.x - margin : f.max.x + margin;
            float xFar = east ? f.max.x + margin : f.min.x - margin;
            // All lines run along the frame's bottom face.
            float yTop = f.min.y;
            for (int a = 0; a < 3; a++)
            {
                // Handle index = axis·3 + which: 0–2 for X, 3–5 for Y, 6–8 for Z. UpdateAlignHover
                // and AlignClick decode it with /3 and %3.
                _alignHandles[a]     = new Vector3(AlignEdge(key, 0, a), yTop, zOut);
                _alignHandles[3 + a] = new Vector3(xFar, AlignEdge(key, 1, a), zOut);
                _alignHandles[6 + a] = new Vector3(x0, yTop, AlignEdge(key, 2, a));
            }
            _alignLineA[0] = new Vector3(f.min.x, yTop, zOut); _alignLineB[0] = new Vector3(f.max.x, yTop, zOut);
            _alignLineA[1] = new Vector3(xFar, f.min.y, zOut); _alignLineB[1] = new Vector3(xFar, f.max.y, zOut);
            _alignLineA[2] = new Vector3(x0, yTop, f.min.z); _alignLineB[2] = new Vector3(x0, yTop, f.max.z);
            // an axis whose line is too short on screen is left out; its outer
            // handles only show when they are far enough apart to grab.
            var camera = Camera.Cam;
            const float minPixel = 14f, minSpan = 26f;
            for (int a = 0; a < 3; a++)
            {
                var sa = camera.WorldToScreenPoint(_alignLineA[a]);
                var sb = camera.WorldToScreenPoint(_alignLineB[a]);
                // Points behind the camera project with z ≤ 0 and would land at mirrored screen
                // positions.
                if (sa.z <= 0 || sb.z <= 0) continue;
                // The length test is skipped for a flat axis (size ≤ 0.001), so an axis where
                // everything is already flush still shows.
                if (f.size[a] > 0.001f && (new Vector2(sb.x - sa.x, sb.y - sa.y)).magnitude < minPixel) continue;
                _alignAxisShown[a] = true;
                var m = camera.WorldToScreenPoint(_alignHandles[a * 3]);
                var l = camera.WorldToScreenPoint(_alignHandles[a * 3 + 2]);
                bool ends = m.z > 0 && l.z > 0 && (new Vector2(l.x - m.x, l.y - m.y)).magnitude >= minSpan;
                // The center handle always shows on a shown axis. Only min and max depend on a
                // span of at least 26 px.
                _alignHandleShown[a * 3 + 1] = true;
                _alignHandleShown[a * 3] = _alignHandleShown[a * 3 + 2] = ends;
            }
        }
        internal bool AlignAxisShown(int axis) { AlignItems(); return _alignAxisShown[axis]; }
        internal bool AlignHandleShown(int handle) { AlignItems(); return _alignHandleShown[handle]; }
        internal Vector3 AlignHandle(int handle) { AlignItems(); return _alignHandles[handle]; }
        internal void AlignLine(int axis, out Vector3 a, out Vector3 b) { AlignItems(); a = _alignLineA[axis]; b = _alignLineB[axis]; }

        private void UpdateAlignHover()
        {
            AlignHover = -1;
            if (Current != Tool.Align || _dragging || AlignItems().Count < 2) return;
            var mp = Mouse.current.position.ReadValue();
            // 12 px pick radius. The nearest shown handle inside it wins.
            float best = 12f;
            for (int i = 0; i < 9; i++)
            {
                if (!_alignHandleShown[i]) continue;
                var sp = Camera.Cam.WorldToScreenPoint(_alignHandles[i]);
                if (sp.z <= 0) continue;
                float d = Vector2.Distance(mp, new Vector2(sp.x, sp.y));
                if (d < best) { best = d; AlignHover = i; }
            }
            // the anchors win over whatever object sits behind them
            if (AlignHover >= 0) { HoverTag = null; CenterHover = false; }
        }

        private void AlignClick(bool shift)
        {
            // the anchors are checked before the hover object: they stand outside
            // the union frame, so nothing behind them can be at that spot.
            if (AlignHover >= 0) { AlignApply(AlignHover / 3, AlignHover % 3, AlignKey); return; }
            var hover = HoverTag;
            // with Shift: toggle the hovered object in or out of the selection;
            // on empty ground this is a box-select, same as everywhere else.
            if (shift) { Pick(true); _alignFrame = -1; return; }
            // designating the target is picking a selected *object* — a click on
            // anything else does not pin.
            if (hover != null && EditorSession.IsSelected(hover))
            {
                var primary = new Sel(hover.kind, hover.index);
                var g = AlignKeyItem();
                // Null means the clicked part has no box, so it cannot be pinned.
                if (AlignKeyItemOf(primary) == null)
                    EditorSession.Say(Loc.Tr("Flächen und Biome richten sich nicht aus – sie lassen sich auch nicht fixieren.", "Areas and biomes are not aligned – they cannot be fixed either."), 3f);
                else if (g != null && g.Parts.Contains(primary))
                {
                    AlignKey = null;
                    EditorSession.Say(Loc.Tr("Fixierung gelöst – ausgerichtet wird wieder am gemeinsamen Kasten aller.", "Unfixed – aligning to the shared box of all of them again."), 3f);
                }
                else
                {
                    AlignKey = primary;
                    _alignFrame = -1;
                    // AlignKeyItem re-runs the grouping because _alignFrame was just reset, so the
                    // new pin is found.
                    EditorSession.Say(Loc.Tr("„" + AlignItemName(AlignKeyItem()) + "“ fixiert – es bleibt stehen, die anderen richten sich danach. Noch ein Klick löst es.", "“" + AlignItemName(AlignKeyItem()) + "” fixed – it stays put and the others align to it. Click it again to unfix."), 4f);
                }
                _alignFrame = -1;
                return;
            }
            // any other click goes back to Select and picks there.
            SetTool(Tool.Select);
            Pick(false);
        }

        /// <summary>a group's name for the interface: its single object's
        /// description, or the name of its unit.</summary>
        internal static string AlignItemName(AlignItem item)
        {
            if (item == null || item.Parts.Count == 0) return "";
            if (item.Unit == null) return EditorSession.Describe(item.Parts[0]);
            return Loc.Tr("Verbund " + item.Unit, "group " + item.Unit);
        }

        internal static string AlignName(int axis, int which)
        {
            if (axis == 1) return which == 1 ? Loc.Tr("Mitten auf gleiche Höhe", "Center vertically")
                          : which == 0 ? Loc.Tr("Unterkanten bündig", "Align bottoms") : Loc.Tr("Oberkanten bündig", "Align tops");
            string a = axis == 0 ? "X" : "Z";
            return which == 1 ? Loc.Tr("Mitten auf " + a + " ausrichten", "Center along " + a)
                 : which == 0 ? Loc.Tr("Kanten bei −" + a + " bündig", "Align −" + a + " edges") : Loc.Tr("Kanten bei +" + a + " bündig", "Align +" + a + " edges");
        }

        /// <summary>the German face of <see cref="AlignName"/>.</summary>
        internal static string AlignNameDe(int axis, int which)
        {
            if (axis == 1) return which == 1 ? "Mitten auf gleiche Höhe" : which == 0 ? "Unterkanten bündig" : "Oberkanten bündig";
            string a = axis == 0 ? "X" : "Z";
            return which == 1 ? "Mitten auf " + a + " ausrichten" : which == 0 ? "Kanten bei −" + a + " bündig" : "Kanten bei +" + a + " bündig";
        }

        /// <summary>the group holding this part; null when the part has no box
        /// to align.</summary>
        internal AlignItem AlignKeyItemOf(Sel part)
        {
            foreach (var it in AlignItems()) if (it.Parts.Contains(part)) return it;
            return null;
        }

        /// <summary>the shift one item would get along the axis — live feedback
        /// for the panel; zero for the pinned group itself, which stays put.</summary>
        internal float AlignDelta(AlignItem item, int axis, int which)
        {
            // Also zero for a null item. Without a pin, every item reports its offset to the frame
            // box.
            if (item == null || item == AlignKeyItem()) return 0f;
            return AlignEdge(AlignReference(), axis, which) - AlignEdge(item.Box, axis, which);
        }

        /// <summary>shifts every group whose boundary differs from the reference
        /// by that difference — one undoable batch. Grounded props moved
        /// vertically lose their grounding, or they would drop back.
        /// `key` is the pinned target for this call; the previous one is
        /// restored afterwards.</summary>
        internal int AlignApply(int axis, int which, Sel? key, out int unsnapped, bool say = true)
        {
            unsnapped = 0;
            // The caller's pin is only used for this call. Every return path below puts the saved
            // pin back.
            var saved = AlignKey;
            // The cache is reset so the grouping and reference are rebuilt with this call's key.
            AlignKey = key; _alignFrame = -1;
            var items = AlignItems();
            if (items.Count < 2)
            {
                AlignKey = saved;
                if (say) EditorSession.Say(Loc.Tr("Ausrichten: mindestens zwei Objekte wählen (Umschalt+Klick).", "Align: select at least two objects (Shift+click)."), 3f);
                return 0;
            }
            var keyItem = _alignKeyItem;
            float target = AlignEdge(keyItem?.Box ?? _alignFrameBox, axis, which);
            var map = EditorSession.Map;
            int moved = 0;
            foreach (var it in items)
            {
                // The pinned group never moves; the others are shifted onto it.
                if (it == keyItem) continue;
                float by = target - AlignEdge(it.Box, axis, which);
                // Differences under 1 mm count as already aligned and do not add to the moved
                // count.
                if (Mathf.Abs(by) < 0.001f) continue;
                // Only the chosen axis changes. Every part of an item gets the same shift, so a
                // unit keeps its shape.
                var shift = Vector3.zero; shift[axis] = by;
                foreach (var s in it.Parts)
                {
                    // a grounded prop moved up or down would snap back onto the
                    // terrain: keep where it stands now and turn grounding off.
                    if (axis == 1 && s.Kind == ForgeTag.Kind.Prop && s.Index < map.Props.Count
                        && (map.Props[s.Index]?.SnapToGround ?? false))
                    {
                        var pp = map.Props[s.Index];
                        var go = EditorSession.ObjectOf(s);
                        if (go != null)
                        {
                            var lp = go.transform.position;
                            var le = go.transform.rotation.eulerAngles;
                            // The pose now on screen is written back before grounding is turned
                            // off, so the prop does not jump.
                            pp.Pos = new float[] { Round3(lp.x), Round3(lp.y), Round3(lp.z) };
                            // DeltaAngle maps Unity's 0–360 Euler angles to −180–180. For example,
                            // 350 is stored as −10.
                            pp.Rot = new float[] { Round2(Mathf.DeltaAngle(0f, le.x)), Round2(Mathf.DeltaAngle(0f, le.y)), Round2(Mathf.DeltaAngle(0f, le.z)) };
                        }
                        pp.SnapToGround = false;
                        unsnapped++;
                    }
                    var p = EditorSession.PositionOf(s);
                    // Parts with no position are skipped, but they still count the item as moved.
                    if (p != null) EditorSession.SetPosition(s, p.Value + shift);
                }
                moved++;
            }
            // nothing to shift: everything already matches.
            if (moved == 0)
            {
                AlignKey = saved;
                if (say) EditorSession.Say(Loc.Tr(AlignName(axis, which) + ": schon ausgerichtet.", AlignName(axis, which) + ": already aligned."), 2.5f);
                return 0;
            }
            // Live changes are applied first, then committed as one undo step.
            EditorSession.ApplyLive();
            EditorSession.CommitAndRebuild(false);
            // The boxes moved, so the next query regroups.
            _alignFrame = -1;
            if (say)
            {
                string mode = keyItem != null ? Loc.Tr(" an „" + AlignItemName(keyItem) + "“", " to “" + AlignItemName(keyItem) + "”") : "";
                string warn = unsnapped > 0 ? Loc.Tr(" „Auf den Boden setzen“ bei " + unsnapped + " Objekt(en) aus – sonst fielen sie zurück.", " “Snap to ground” turned off for " + unsnapped + " object(s) – otherwise they would drop back.") : "";
                EditorSession.Say(Loc.Tr(AlignName(axis, which) + mode + ": " + moved + " verschoben." + warn + " Strg+Z nimmt es zurück.", AlignName(axis, which) + mode + ": " + moved + " moved." + warn + " Ctrl+Z undoes it."), 4f);
            }
            AlignKey = saved;
            return moved;
        }

        private void AlignApply(int axis, int which, Sel? key)
        {
            AlignApply(axis, which, key, out _);
        }

        private static float Round2(float v) { return Mathf.Round(v * 100f) / 100f; }

        // ---------------- unity's side: placement and object gestures -------------------

        internal bool SpecialActive => Current == Tool.Place && !string.IsNullOrEmpty(PlacingSpecial)
            && string.IsNullOrEmpty(PlacingPrefab) && string.IsNullOrEmpty(PlacingHazard);

        internal bool Dragging => _dragging;
        internal bool BoxDragging => _boxDragging;

        private static string Num(float value, string format = "0.#")
        {
            return EditorUi.UiNum(value, format);
        }

        /// <summary>T: carry mode on or off. Switching it on over the ground takes
        /// the distance from the camera to the hovered point.</summary>
        internal void ToggleCarry()
        {
            Carry = !Carry;
            if (Carry && HoverPoint.HasValue && HoverOnGround)
                CarryDistance = Mathf.Clamp(Vector3.Distance(Camera.transform.position, HoverPoint.Value), 2f, 300f);
            EditorSession.Say(Carry
                    ? Loc.Tr("Tragen an – Abstand " + Num(CarryDistance) + " m (Bild↑/Bild↓ oder Strg+Umschalt+Rad). Objekt fliegt mit der Kamera, Klick setzt ab, T beendet.",
                             "Carry mode on – " + Num(CarryDistance) + " m ahead (PgUp/PgDn or Ctrl+Shift+wheel). The object moves with the camera; click drops it, T stops.")
                    : Loc.Tr("Tragen aus.", "Carry mode off."), 5f);
        }

        internal void ChangeCarryDistance(float factor, float add)
        {
            // Rounded to the nearest 0.5 m and clamped to 1–400. For example, 7.3 becomes 7.5, and
            // 500 becomes 400.
            CarryDistance = Mathf.Clamp(Mathf.Round((CarryDistance * factor + add) * 2f) / 2f, 1f, 400f);
            EditorSession.Say(Loc.Tr("Tragen: " + Num(CarryDistance) + " m vor der Kamera", "Carry: " + Num(CarryDistance) + " m in front of the camera"), 2f, false);
        }

        internal void ToggleWorkPlane()
        {
            if (WorkPlaneY != null) { WorkPlaneY = null; EditorSession.Say(Loc.Tr("Arbeitsebene aus.", "Work plane off."), 2f); return; }
            // Without a hover point, the height comes from ground 30 m ahead of the camera.
            float h = HoverPoint.HasValue ? HoverPoint.Value.y : Camera.GroundAhead(30f).y;
            // Snapped to 0.5 m. For example, a height of 12.3 gives a plane at 12.5.
            WorkPlaneY = Mathf.Round(h * 2f) / 2f;
            EditorSession.Say(Loc.Tr("Arbeitsebene auf " + Num(WorkPlaneY.Value) + " m – Bild↑/Bild↓ hebt und senkt (Umschalt: 10 m), Strg+N = Höhe der Auswahl, N = aus.",
                "Work plane at " + Num(WorkPlaneY.Value) + " m – PgUp/PgDn raises and lowers it (Shift: 10 m), Ctrl+N = selection height, N = off."), 5f);
        }

        internal void MoveWorkPlane(float delta)
        {
            // When the plane is off, moving it first switches it on at the hover or ground height,
            // then applies delta.
            if (WorkPlaneY == null) WorkPlaneY = Mathf.Round((HoverPoint?.y ?? Camera.GroundAhead(30f).y) * 2f) / 2f;
            // The result is kept on the 0.5 m grid. For example, 12.5 + 10 gives 22.5.
            WorkPlaneY = Mathf.Round((WorkPlaneY.Value + delta) * 2f) / 2f;
            EditorSession.Say(Loc.Tr("Arbeitsebene: " + Num(WorkPlaneY.Value) + " m", "Work plane: " + Num(WorkPlaneY.Value) + " m"), 2f, false);
        }

        /// <summary>the selection centre's handle — only while Select or Move is active and something is
        /// selected; live [position/centre] so it follows mid-drag.</summary>
        internal Vector3? CenterHandle
        {
            get
            {
                if (!EditorSession.HasSelection || (Current != Tool.Select && Current != Tool.Move))
                    return null;
                return EditorSession.SelectedPosition();
            }
        }

        /// <summary>the centre's handle counts only where it is visible and not covered by an axis
        /// handle — so the two never fight for one drag.</summary>
        private void UpdateCenterHover()
        {
            CenterHover = false;
            // An axis handle under the cursor takes priority, and nothing changes mid-drag.
            if (_dragging || AxisHover >= 0) return;
            var handle = CenterHandle;
            if (handle == null) return;
            var sp = Camera.Cam.WorldToScreenPoint(handle.Value);
            if (sp.z < 0) return;
            var mp = Mouse.current.position.ReadValue();
            // 14 px radius. A hit clears the object and edge hover so the center drag alone is
            // taken.
            CenterHover = Vector2.Distance(mp, new Vector2(sp.x, sp.y)) <= 14f;
            if (CenterHover) { HoverTag = null; EdgeHover = -1; }
        }

        private bool ApplyPending(HazardSpec spec)
        {
            // False means no effects were armed, so the spec is left untouched.
            if (PendingEffects == null) return false;
            // Effects are copied into new objects, so the spec does not share entries with the
            // pending list.
            spec.Effects = PendingEffects.Select(e => new EffectSpec { Kind = e.Kind, Amount = e.Amount, Team = e.Team }).ToList();
            // The pending effects and label are consumed by one placement. The next zone starts
            // without them.
            string label = PendingLabel ?? Loc.Tr("Zone", "Zone"); PendingEffects = null; PendingLabel = null;
            EditorSession.Say(Loc.Tr(label + " gesetzt – Größe und Lage im Inspektor anpassen.", label + " placed – adjust size and position in the Inspector."), 4f);
            return true;
        }

        // ---------------- hazards: palette → drawn on the ground ----------------

        /// <summary>palette buttons for zones and storm: arms drawing the named hazard, with its
        /// height starting at the catalog's default size; pending effects are cleared.</summary>
        internal void BeginHazardDraw(string hazardName)
        {
            // Any effects armed earlier are dropped, so a palette hazard never inherits them.
            PendingEffects = null; PendingLabel = null;
            PlacingHazard = hazardName; PlacingPrefab = ""; HazardDrawStage = 0;
            // The catalog height is clamped to 2–600 m. Names not in the catalog start at 30 m.
            HazardDrawHeight = Build.HazardCatalog.TryGet(hazardName, out var def)
                ? Mathf.Clamp(def.DefaultSize.y, 2f, 600f) : 30f;
            SetTool(Tool.DrawHazard);
        }
    }
}
