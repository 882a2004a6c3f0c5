/*
 * Turns outlines drawn in the editor into map data: flat terrain pieces, upright wall panels,
 * hazard zones and tornado ranges. It also holds the hover, drag and buffer state that the rest of
 * this class reads. AddShapedPiece makes one terrain spec from an outline's bounding box.
 * AddWallRing and AddCurvedRing split an outline into vertical raster panels, and the curved
 * panels are bent out to an ellipse through ToEllipse. UpdateShapedHazardDraw runs each frame as a
 * stage machine: 0 means idle, 1 means collecting, 2 means dragging the height, and every path
 * ends in CreateHazardOutline. The tornado tool collects clicked corners for an existing tornado
 * hazard and stores them as a planet-relative outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LorviNex.Editor
{
    internal sealed partial class EditorTools : MonoBehaviour
    {
        internal int AlignHover = -1;
        internal Vector3 HoverNormal = Vector3.up;
        internal readonly List<Vector3> AreaPoints = new List<Vector3>();
        internal float CarryDistance = 12f;
        /// <summary>
        /// Per-selection offsets kept while carrying objects, keyed by the same Sel values used by
        /// the other drag dictionaries below.
        /// </summary>
        private readonly Dictionary<Sel, Vector3> _carryOffsets = new Dictionary<Sel, Vector3>();
        internal Vector3 DrawRight = Vector3.right, DrawForward = Vector3.forward, DrawNormal = Vector3.up;
        internal float TerrainDrawHeight = 30f;
        internal float HazardDrawHeight = 30f;
        internal float PendingHeight = 8f;
        internal Vector3 PendingSize = new Vector3(12f, 8f, 12f);
        internal int EdgeHover = -1;
        internal int BoxFaceHover = -1;
        internal int ZoneFaceHover = -1;
        internal int AxisHover = -1, AxisDrag = -1;
        private Quaternion _axisFrame = Quaternion.identity;
        internal string EdgeLabel = "";
        /// <summary>
        /// One flag per edge, four in total, with a fixed size from construction.
        /// </summary>
        private bool[] _lockedEdges = new bool[4];
        internal int DockHoverPiece = -1;
        internal int DockHoverEdge = -1;
        /// <summary>
        /// Snapshots of each selected item's position, rotation, scale and orientation taken at
        /// drag start, keyed by selection.
        /// </summary>
        private readonly Dictionary<Sel, Vector3> _dragStart = new Dictionary<Sel, Vector3>();
        private readonly Dictionary<Sel, float> _dragStartRot = new Dictionary<Sel, float>();
        private readonly Dictionary<Sel, float> _dragStartScale = new Dictionary<Sel, float>();
        private readonly Dictionary<Sel, Quaternion> _dragStartQ = new Dictionary<Sel, Quaternion>();
        private readonly Dictionary<Sel, Quaternion> _dragBase = new Dictionary<Sel, Quaternion>();
        private int _sculptIndex = -1;
        internal int PrimFaceHover = -1;
        internal readonly List<Vector3> DrillPoints = new List<Vector3>();
        internal readonly List<Vector3> RoomPoints = new List<Vector3>();
        internal float DrillDepth = 4f;
        internal float DrillRadius = 2.5f;
        internal float RoomSize = 9f;
        internal float RoomHeight = 5f;
        internal int DrillRock = -1;
        internal bool RockPreview = true;
        private int _previewRock = -1;
        internal float RockBrushRadius = 2.5f;
        internal float RockLiftHeight = 1f;
        private int _strokeRock = -1;
        private float _strokeRadius = 2.5f;
        private int _sculptRockHit = -1;
        internal readonly List<Vector3> RockOutline = new List<Vector3>();
        internal float RockDrawHeight = 16f;
        private Vector3 _drillDir = Vector3.forward;

        /// <summary>
        /// Builds one terrain spec over the outline's x/z bounding box at height y, appends it to
        /// map.Terrain and returns its index. Example: an outline spanning x 0..10 and z 0..6
        /// centres at (5, y, 3); a round piece rasters 10 by 6, and a free piece rasters 12 by 8 so
        /// there is one unit of margin on each side around the clipped outline.
        /// </summary>
        private int AddShapedPiece(List<Vector3> outline, float y, bool round, bool ceiling, string stem)
        {
            var map = EditorSession.Map;
            var minX = outline.Min(p => p.x); var maxX = outline.Max(p => p.x);
            var minZ = outline.Min(p => p.z); var maxZ = outline.Max(p => p.z);
            var center = new Vector3((minX + maxX) * 0.5f, y, (minZ + maxZ) * 0.5f);
            var width = maxX - minX;
            var depth = maxZ - minZ;
            var (cols, rows, cell) = Raster(round ? width : width + 2f, round ? depth : depth + 2f);
            // Ceilings are flipped 180 degrees about x. All other pieces keep a zero rotation.
            var rot = ceiling ? new[] { 180f, 0f, 0f } : new float[3];
            // A piece counts as lying on the work plane when its height is within 0.05 of the
            // plane's Y.
            var onWorkPlane = WorkPlaneY.HasValue && Mathf.Abs(y - WorkPlaneY.Value) < 0.05f;
            var spec = NewSpec(stem, center, rot, cols, rows, cell,
                !ceiling && !onWorkPlane && !NativeStripper.IslandGone(EditorSession.BootStripMode));
            spec.Shape = round ? "round" : "free";
            if (!round)
                spec.Outline = TerrainShape.LocalOutline(outline, center, Quaternion.Euler(TerrainBuilder.Vec(rot)));
            map.Terrain.Add(spec);
            return map.Terrain.Count - 1;
        }

        /// <summary>
        /// Creates one upright terrain panel per outline segment and returns the new indices in
        /// map.Terrain. It returns an empty list for fewer than two points. A closed outline also
        /// joins the last point back to the first.
        /// </summary>
        private List<int> AddWallRing(List<Vector3> pts, bool closed, float baseY, float height, string stem)
        {
            var map = EditorSession.Map;
            var added = new List<int>();
            var count = pts.Count;
            if (count < 2) return added;
            // Shoelace sum: its sign gives the winding direction of the outline.
            var area = 0f;
            // Standard shoelace loop: j trails i by one, starting at the last point, so every
            // edge, including the closing one, is summed.
            for (int i = 0, j = count - 1; i < count; j = i++)
                area += pts[j].x * pts[i].z - pts[i].x * pts[j].z;

            var segments = closed ? count : count - 1;
            for (var s = 0; s < segments; s++)
            {
                var a = pts[s];
                var b = pts[(s + 1) % count];
                var along = Flat(b - a);
                var length = along.magnitude;
                // Segments shorter than 0.5 are skipped, so duplicate or near-duplicate points
                // produce no panel.
                if (length < 0.5f) continue;
                // Grid spacing is about 2 units along the wall, and cell is stretched so the
                // columns span the segment exactly. Example: length 10 gives cols 6 and cell 2;
                // height 6 then gives rows 4 and wallHeight 6. Other heights snap to a whole
                // number of cells.
                var cols = Mathf.Max(2, Mathf.RoundToInt(length / 2f) + 1);
                var cell = length / (cols - 1);
                var rows = Mathf.Max(2, Mathf.RoundToInt(height / cell) + 1);
                var wallHeight = (rows - 1) * cell;
                var dir = along / length;
                Vector3 facing;
                if (closed)
                    facing = area > 0f ? new Vector3(-dir.z, 0f, dir.x) : new Vector3(dir.z, 0f, -dir.x);
                else
                {
                    facing = new Vector3(-dir.z, 0f, dir.x);
                    // For an open line there is no winding, so the normal is flipped when needed
                    // to point against the camera's view direction, toward the viewer.
                    if (Vector3.Dot(facing, Camera.transform.forward) > 0f) facing = -facing;
                }
                // Yaw of the facing in degrees, wrapped into 0..360 and later rounded to two
                // decimals.
                var yaw = Mathf.Repeat(Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg, 360f);
                var mid = (a + b) * 0.5f;
                // The panel centre is lifted by half the snapped wall height, so its bottom edge
                // sits at baseY.
                var pos = new Vector3(mid.x, baseY + wallHeight * 0.5f, mid.z);
                // An x rotation of 90 stands the flat raster upright, and the yaw turns it to the
                // facing.
                var spec = NewSpec(stem, pos, new[] { 90f, Mathf.Round(yaw * 100f) / 100f, 0f }, cols, rows, cell, false);
                map.Terrain.Add(spec);
                added.Add(map.Terrain.Count - 1);
            }

            return added;
        }

        /// <summary>
        /// Approximates the ellipse that fits the outline's bounding box with 4 to 12 flat chord
        /// panels. Each panel's height grid is then pushed outward so it follows the curve. It
        /// returns the new terrain indices, or an empty list when either radius is under 0.5.
        /// </summary>
        private List<int> AddCurvedRing(List<Vector3> outline, float baseY, float height, string stem)
        {
            var map = EditorSession.Map;
            var added = new List<int>();
            var minX = outline.Min(p => p.x); var maxX = outline.Max(p => p.x);
            var minZ = outline.Min(p => p.z); var maxZ = outline.Max(p => p.z);
            var centre = new Vector2((minX + maxX) * 0.5f, (minZ + maxZ) * 0.5f);
            var rx = (maxX - minX) * 0.5f;
            var rz = (maxZ - minZ) * 0.5f;
            if (rx < 0.5f || rz < 0.5f) return added;
            // Ramanujan's approximation of the ellipse perimeter, one panel per 30 m.
            var perimeter = Mathf.PI * (3f * (rx + rz) - Mathf.Sqrt((3f * rx + rz) * (rx + 3f * rz)));
            // Example: a circle of radius 50 has a perimeter of about 314, which gives 10 panels.
            // Very small or very large rings are clamped to 4 or 12.
            var panels = Mathf.Clamp(Mathf.RoundToInt(perimeter / 30f), 4, 12);
            for (var k = 0; k < panels; k++)
            {
                var a0 = 2f * Mathf.PI * k / panels;
                var a1 = 2f * Mathf.PI * (k + 1) / panels;
                var p0 = new Vector2(centre.x + Mathf.Cos(a0) * rx, centre.y + Mathf.Sin(a0) * rz);
                var p1 = new Vector2(centre.x + Mathf.Cos(a1) * rx, centre.y + Mathf.Sin(a1) * rz);
                var chord = p1 - p0;
                var length = chord.magnitude;
                if (length < 0.5f) continue;
                var dir = chord / length;
                // Panel points go around counterclockwise by angle, so this left normal of the
                // chord points toward the ellipse centre.
                var normal = new Vector2(-dir.y, dir.x);
                var cols = Mathf.Max(2, Mathf.RoundToInt(length / 2f) + 1);
                var cell = length / (cols - 1);
                var rows = Mathf.Max(2, Mathf.RoundToInt(height / cell) + 1);
                var wallHeight = (rows - 1) * cell;
                var yaw = Mathf.Round(Mathf.Repeat(Mathf.Atan2(normal.x, normal.y) * Mathf.Rad2Deg, 360f) * 100f) / 100f;
                var mid = (p0 + p1) * 0.5f;
                var spec = NewSpec(stem, new Vector3(mid.x, baseY + wallHeight * 0.5f, mid.y),
                    new[] { 90f, yaw, 0f }, cols, rows, cell, false);
                var rot = Quaternion.Euler(90f, yaw, 0f);
                var right = rot * Vector3.right;
                // rot * up equals the chord normal pointing toward the centre, so push is the
                // outward direction along which each column is measured to the ellipse.
                var push = -(rot * Vector3.up);
                var heights = new float[cols * rows];
                var half = (cols - 1) * cell * 0.5f;
                for (var c = 0; c < cols; c++)
                {
                    var offset = c * cell - half;
                    var at = new Vector2(mid.x + right.x * offset, mid.y + right.z * offset);
                    // The end columns sit on the chord endpoints, which already lie on the
                    // ellipse, so they get no bulge. Inner columns get their outward distance from
                    // the chord to the curve.
                    var bulge = c == 0 || c == cols - 1 ? 0f : ToEllipse(at, new Vector2(push.x, push.z), centre, rx, rz);
                    for (var r = 0; r < rows; r++)
                        heights[r * cols + c] = -bulge;
                }
                // The heights must be encoded into the spec before it is added to the map.
                TerrainRaster.Encode(spec, heights);
                map.Terrain.Add(spec);
                added.Add(map.Terrain.Count - 1);
            }

            return added;
        }

        // Distance along d from q to the ellipse around c with radii rx/rz; 0 when there is no hit.
        private static float ToEllipse(Vector2 q, Vector2 d, Vector2 c, float rx, float rz)
        {
            // Scales the problem so the ellipse becomes the unit circle, then solves |p + t·d| = 1
            // for t. The larger root is the exit point in the direction of d. Example: centre at
            // the origin, rx = rz = 10, q = (8,0), d = (1,0) gives qa 0.01, qb 0.16, qc -0.36,
            // disc 0.04, and t = 2.
            var px = (q.x - c.x) / rx;
            var pz = (q.y - c.y) / rz;
            var dx = d.x / rx;
            var dz = d.y / rz;
            var qa = dx * dx + dz * dz;
            var qb = 2f * (px * dx + pz * dz);
            var qc = px * px + pz * pz - 1f;
            var disc = qb * qb - 4f * qa * qc;
            // A zero direction or a line that misses the ellipse returns 0. Max clamps the case
            // where the ellipse lies entirely behind q.
            if (qa < 1e-08f || disc < 0f) return 0f;
            return Mathf.Max(0f, (-qb + Mathf.Sqrt(disc)) / (2f * qa));
        }

        private void UpdateShapedHazardDraw(Ray ray, bool pressed, bool held, bool released)
        {
            // Sphere zones have their own drawing routine and skip the stage machine.
            if (ZoneSphereNow) { UpdateSphereZoneDraw(ray, pressed, held, released); return; }
            switch (HazardDrawStage)
            {
                case 0:
                case 1:
                    if (Shape == DrawShape.Round)
                    {
                        // Round zone: a press records both corners at the hover point. Dragging
                        // moves the second corner, and release decides the result.
                        if (HazardDrawStage == 0 && pressed && HoverPoint.HasValue)
                        {
                            HazardDrawB = HazardDrawA = HoverPoint.Value;
                            HazardDrawStage = 1; _dragging = true;
                            break;
                        }
                        if (HazardDrawStage != 1) break;
                        if (held && HoverPoint.HasValue) HazardDrawB = HoverPoint.Value;
                        if (released)
                        {
                            _dragging = false;
                            // If either horizontal extent is under 2, the drag is treated as a
                            // click, and a single hazard is placed at the first corner instead of
                            // a zone.
                            if (Mathf.Abs(HazardDrawA.x - HazardDrawB.x) < 2f || Mathf.Abs(HazardDrawA.z - HazardDrawB.z) < 2f)
                            {
                                HazardDrawStage = 0; PlaceHazard(HazardDrawA, false); break;
                            }
                            // The ellipse is laid at the lower of the two corner heights. Shift is
                            // passed through to EllipseWorld.
                            _shapeOutline = EllipseWorld(HazardDrawA, HazardDrawB,
                                Mathf.Min(HazardDrawA.y, HazardDrawB.y), Shift);
                            // When pending effects exist, the zone is created right away at
                            // PendingHeight, and the height-drag stage is skipped.
                            if (PendingEffects != null)
                            {
                                HazardDrawStage = 0; CreateHazardOutline(_shapeOutline, PendingHeight);
                            }
                            else
                            {
                                HazardDrawStage = 2;
                                EditorSession.Say(Loc.Tr("Jetzt die Höhe der Zone hochziehen und klicken. Esc bricht ab.",
                                    "Now drag the zone's height up and click. Esc cancels."), 5f, true);
                            }
                        }

                        break;
                    }
                    // free region: click each corner, click the first one again to close the polygon
                    if (pressed && HoverPoint.HasValue)
                    {
                        // With at least three corners, a click within 2 units horizontally of the
                        // first corner closes the polygon instead of adding a point.
                        if (AreaPoints.Count >= 3 && Flat(HoverPoint.Value - AreaPoints[0]).magnitude < 2f)
                            FinishFreeZone();
                        else
                        {
                            AreaPoints.Add(HoverPoint.Value);
                            HazardDrawStage = 1;
                        }
                    }

                    break;
                case 2:
                {
                    var center = Center(_shapeOutline);
                    // Stage 2 measures height on a vertical plane through the outline centre that
                    // faces the camera's horizontal direction. When looking straight down, that
                    // direction vanishes, so world forward is used instead.
                    var normal = Camera.transform.forward;
                    normal.y = 0f;
                    normal = normal.sqrMagnitude < 0.001f ? Vector3.forward : normal.normalized;
                    var plane = new Plane(normal, center);
                    // Hits farther than 5000 are ignored. The height is rounded to whole units and
                    // kept between 2 and 600.
                    if (plane.Raycast(ray, out var hit) && hit < 5000f)
                        HazardDrawHeight = Mathf.Clamp(Mathf.Round(
                            ray.GetPoint(hit).y - center.y), 2f, 600f);
                    if (pressed)
                    {
                        HazardDrawStage = 0; CreateHazardOutline(_shapeOutline, HazardDrawHeight);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Ends a free polygon and moves on to either immediate creation or the height-drag stage.
        /// With fewer than three corners it only shows a message and keeps the points.
        /// </summary>
        internal void FinishFreeZone()
        {
            if (AreaPoints.Count < 3)
            {
                EditorSession.Say(Loc.Tr("Mindestens drei Ecken setzen.", "Set at least three corners."), 3f, true);
                return;
            }
            _shapeOutline = new List<Vector3>(AreaPoints);
            // A repeated closing corner is dropped, so the outline holds each corner once.
            if (ClosesOnFirst(_shapeOutline)) _shapeOutline.RemoveAt(_shapeOutline.Count - 1);
            // AreaPoints is cleared only after copying, because _shapeOutline must keep the
            // corners for stage 2.
            AreaPoints.Clear();
            if (PendingEffects != null)
            {
                HazardDrawStage = 0; CreateHazardOutline(_shapeOutline, PendingHeight);
            }
            else
            {
                HazardDrawStage = 2;
                EditorSession.Say(Loc.Tr("Jetzt die Höhe der Zone hochziehen und klicken. Esc bricht ab.",
                    "Now drag the zone's height up and click. Esc cancels."), 5f, true);
            }
        }

        private void CreateHazardOutline(List<Vector3> outline, float height)
        {
            // It does nothing without a map or with fewer than three outline points. An unknown
            // hazard name is reported instead of creating an entry.
            if (!EditorSession.HasMap || outline == null || outline.Count < 3) return;
            if (!HazardCatalog.TryGet(PlacingHazard, out var entry)) { CmSayUnknownHazard(); return; }
            var minX = outline.Min(p => p.x); var maxX = outline.Max(p => p.x);
            var minZ = outline.Min(p => p.z); var maxZ = outline.Max(p => p.z);
            // The zone's base sits 1 unit below the outline's lowest point, and pos is the
            // vertical middle of the zone.
            var baseY = outline.Min(p => p.y) - 1f;
            var pos = new Vector3((minX + maxX) * 0.5f, baseY + height * 0.5f, (minZ + maxZ) * 0.5f);
            var flood = entry.Kind == "gloom";
            // For the gloom kind, the stored position is the top of the zone rather than its
            // middle.
            var editPos = flood ? new Vector3(pos.x, baseY + height, pos.z) : pos;
            // Points are stored relative to the zone centre.
            var flat = new float[outline.Count * 2];
            for (var k = 0; k < outline.Count; k++)
            {
                // Offsets are taken from the stored position's x and z and rounded to 0.01.
                // Example: a corner at x 12.345 with the centre at x 10 stores 2.35.
                flat[k * 2]     = Mathf.Round((outline[k].x - editPos.x) * 100f) / 100f;
                flat[k * 2 + 1] = Mathf.Round((outline[k].z - editPos.z) * 100f) / 100f;
            }

            var map = EditorSession.Map;
            var hz = new HazardSpec
            {
                Group = EditorSession.ActiveGroup, Ebene = EditorSession.ActiveEbene,
                Type = entry.Kind, Template = entry.Name,
                Pos = new[] { editPos.x, editPos.y, editPos.z },
                Rot = new float[3],
                Size = new[] { Mathf.Max(2f, Mathf.Round(maxX - minX)), height, Mathf.Max(2f, Mathf.Round(maxZ - minZ)) },
                Segment = SegmentFocus.Focus,
                Outline = flat,
            };
            if (entry.Kind == "teleport") ForgeTeleport.InitSpec(hz);
            // Pending settings are applied before the hazard is added. Whether any were applied
            // decides whether the confirmation message is shown.
            var applied = ApplyPending(hz);
            map.Hazards.Add(hz);
            // The order is select, commit, then rebuild, so the new entry is selected and
            // committed before its object is rebuilt.
            EditorSession.Select(ForgeTag.Kind.Hazard, map.Hazards.Count - 1, false);
            EditorSession.Commit();
            EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Hazard, map.Hazards.Count - 1), false);
            // Teleports go on to picking a target and do not switch back to the select tool here.
            if (entry.Kind == "teleport") { BeginTeleportTarget(map.Hazards.Count - 1); return; }

            if (applied) SetTool(Tool.Select);
            else
            {
                EditorSession.Say(Loc.Tr(
                    $"„{HazardCatalog.Display(entry.Name)}“ als {(Shape == DrawShape.Round ? "runde" : "freie")} Zone, {height:0} m hoch.",
                    $"“{HazardCatalog.Display(entry.Name)}” as a {(Shape == DrawShape.Round ? "round" : "free")} zone, {height:0} m high."), 4f, true);
                SetTool(Tool.Select);
            }
        }
        /// <summary>
        /// Switches to the tornado range tool for the hazard at hazardIndex and clears any corners
        /// from an earlier run.
        /// </summary>
        internal void BeginTornadoCorners(int hazardIndex)
        {
            SetTool(Tool.TornadoArea);
            TornadoCorners.Clear();
            _tornadoHazard = hazardIndex;
            EditorSession.Say(Loc.Tr(
                "Ecken des Reviers auf den Planeten klicken – Rücktaste nimmt die letzte zurück, Enter übernimmt, Esc bricht ab.",
                "Click the range's corners onto the planet – Backspace removes the last one, Enter applies, Esc cancels."), 5f, true);
        }
        /// <summary>
        /// Checks that the remembered index still points at a tornado hazard in the current map. It
        /// is rechecked on every use because the hazard list or the map can change while the tool
        /// is active.
        /// </summary>
        private bool TornadoTarget(out HazardSpec hz)
        {
            hz = null;
            var map = EditorSession.Map;
            if (map == null || _tornadoHazard < 0 || _tornadoHazard >= map.Hazards.Count
                || map.Hazards[_tornadoHazard]?.Type != "tornado") return false;
            hz = map.Hazards[_tornadoHazard];
            return true;
        }
        private void UpdateTornadoCorners(bool pressed)
        {
            // If the target tornado is gone, the tool switches back to select instead of
            // collecting corners.
            if (!TornadoTarget(out var hz)) { SetTool(Tool.Select); return; }
            if (!pressed || !HoverPoint.HasValue) return;
            TornadoCorners.Add(HoverPoint.Value);
            var n = TornadoCorners.Count;
            EditorSession.Say(n < 3
                ? Loc.Tr($"{n} Ecke(n) – mindestens drei, dann Enter.", $"{n} corner(s) – at least three, then Enter.")
                : Loc.Tr($"{n} Ecken – Enter übernimmt das Revier.", $"{n} corners – Enter applies the range."), 2f, false);
        }
        /// <summary>
        /// Only active while the tornado range tool is current. Backspace on an empty list does
        /// nothing.
        /// </summary>
        private void TornadoKeys(Keyboard keyboard)
        {
            if (Current != Tool.TornadoArea) return;
            if (keyboard.backspaceKey.wasPressedThisFrame && TornadoCorners.Count > 0)
                TornadoCorners.RemoveAt(TornadoCorners.Count - 1);
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                FinishTornadoCorners();
        }
        internal void FinishTornadoCorners()
        {
            if (!TornadoTarget(out var hz)) { SetTool(Tool.Select); return; }
            if (TornadoCorners.Count < 3)
            {
                EditorSession.Say(Loc.Tr("Mindestens drei Ecken.", "At least three corners."), 2f, true);
                return;
            }
            // Corners can only be stored when the spawner sits on a planet, because they are saved
            // in that planet's local coordinates.
            if (!PlanetTornado.RangeOf(hz, out var range))
            {
                EditorSession.Say(Loc.Tr("Der Spawner steht auf keinem Planeten.", "The spawner isn't on a planet."), 3f, true);
                return;
            }
            var flat = new float[TornadoCorners.Count * 2];
            for (var k = 0; k < TornadoCorners.Count; k++)
            {
                // Stored relative to the planet.
                var p = PlanetTornado.ToLocal(range, TornadoCorners[k]);
                // Local planet coordinates are rounded to 0.1 and stored as x,y pairs.
                flat[2 * k]     = Mathf.Round(p.x * 10f) / 10f;
                flat[2 * k + 1] = Mathf.Round(p.y * 10f) / 10f;
            }
            // The free shape and outline are written into the existing hazard spec in place. No
            // new hazard is added.
            hz.Shape = "free";
            hz.Outline = flat;
            // The index and corner count are read before SetTool, so the selection, rebuild and
            // message below use the values from this run.
            var i = _tornadoHazard;
            var n = TornadoCorners.Count;
            SetTool(Tool.Select);
            EditorSession.Select(ForgeTag.Kind.Hazard, i, false);
            EditorSession.Commit();
            EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Hazard, i), false);
            EditorSession.Say(Loc.Tr($"Freies Revier mit {n} Ecken – neue Tornados fahren nur darin.",
                $"Free range with {n} corners – new tornadoes only travel inside it."), 3f, true);
        }
        /// <summary>
        /// Item list, a reuse pool, per-unit counts and items, and a drop list, all for the align
        /// display. _alignFrame holds a frame number.
        /// </summary>
        private readonly List<AlignItem> _alignItems = new List<AlignItem>();
        private readonly List<AlignItem> _alignPool = new List<AlignItem>();
        private readonly Dictionary<string, int> _alignUnitCount = new Dictionary<string, int>();
        private readonly Dictionary<string, AlignItem> _alignUnitItem = new Dictionary<string, AlignItem>();
        private readonly List<string> _alignUnitDrop = new List<string>();
        private int _alignFrame = -1;

        /// <summary>
        /// Fixed-size buffers of 9 handles and 3 axis lines, with matching visibility flags below.
        /// </summary>
        private readonly Vector3[] _alignHandles = new Vector3[9];
        private readonly Vector3[] _alignLineA = new Vector3[3];
        private readonly Vector3[] _alignLineB = new Vector3[3];
        private static readonly List<Renderer> AlignRenderers = new List<Renderer>();

        private readonly bool[] _alignAxisShown = new bool[3];
        private readonly bool[] _alignHandleShown = new bool[9];
        internal string PlacingPrefab = "";
        internal string PlacingHazard = "";
        internal string PlacingSpecial = "";
        internal string DrawPreset = "";
        internal List<string> DrawPrefabs = new List<string>();
        internal float BrushRadius = 8f;
        internal float BrushStrength = 6f;
        internal bool DockEnabled = true;
        internal float PlacingScale = 1f;
        /// <summary>
        /// The entries at 0, 1 and 2 are the x, y and z unit axes, so an axis index selects its
        /// direction.
        /// </summary>
        internal static readonly Vector3[] Axes = { Vector3.right, Vector3.up, Vector3.forward };
        private readonly Dictionary<Sel, float[]> _dragStartTerrainRot = new Dictionary<Sel, float[]>();
        /// <summary>
        /// Shared non-allocating raycast buffers. A query returns at most this many hits, and any
        /// beyond that are dropped.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        private static readonly RaycastHit[] GroundHits = new RaycastHit[16];
        /// <summary>
        /// Six box face normals in pairs: -x/+x, -y/+y, -z/+z.
        /// </summary>
        private static readonly Vector3[] BoxAxes =
        {
            Vector3.left, Vector3.right, Vector3.down, Vector3.up, Vector3.back, Vector3.forward
        };
        private static readonly List<MeshFilter> PrimMeshes = new List<MeshFilter>();
        private static readonly Vector3[] PrimHoverFaces = new Vector3[6];
        private static int _boundsFrame = -1;
        private static readonly List<Renderer> BoundsRenderers = new List<Renderer>();
        /// <summary>
        /// Casts from `from` along the frame's down direction and returns the nearest ground hit.
        /// Colliders under a selected ForgeTag are ignored. When nothing is hit, it returns false
        /// and hitPoint stays at the frame's position.
        /// </summary>
        private static bool GroundBelow(Vector3 from, float maxDistance, out Vector3 hitPoint, ref GroundFrame a)
        {
            hitPoint = a.position;
            var n = Physics.RaycastNonAlloc(from, -a.up, GroundHits, maxDistance, GroundMask,
                QueryTriggerInteraction.Ignore);
            var best = float.MaxValue;
            var found = false;
            for (var i = 0; i < n; i++)
            {
                // Moving objects the user is dragging are not part of the ground.
                var tag = GroundHits[i].collider.GetComponentInParent<ForgeTag>();
                if (tag != null && EditorSession.IsSelected(tag)) continue;
                // Hits are not guaranteed to arrive in distance order, so the closest one is
                // tracked by hand.
                if (GroundHits[i].distance >= best) continue;
                best = GroundHits[i].distance;
                hitPoint = GroundHits[i].point;
                found = true;
            }

            return found;
        }
        private static readonly Vector3[] RingHoverPts = new Vector3[49];

        // ---------------- rings ----------------
        internal int RingHover = -1;
        /// <summary>
        /// Start orientations and Euler angles per selection for ring rotation drags, plus the
        /// frame the ring is drawn in.
        /// </summary>
        private readonly Dictionary<Sel, Quaternion> _ringStartQ = new Dictionary<Sel, Quaternion>();
        private readonly Dictionary<Sel, Vector3> _ringStartEuler = new Dictionary<Sel, Vector3>();
        private readonly Dictionary<Sel, Quaternion> _ringBase = new Dictionary<Sel, Quaternion>();
        private Quaternion _ringFrame = Quaternion.identity;
        internal float PaintRadius = 3f;
        internal Vector3 PaintNormal = Vector3.up;
        /// <summary>
        /// A larger hit buffer, up to 256 results, for paint queries.
        /// </summary>
        private static readonly RaycastHit[] PaintHits = new RaycastHit[256];
        private int _paintScatter = -1;
        private readonly Dictionary<Sel, Vector3> _rotStartPos = new Dictionary<Sel, Vector3>();
        private long _statusKey = -1;
        /// <summary>
        /// Clicked world points for the tornado range. They are converted to planet-local values
        /// only when the range is finished.
        /// </summary>
        internal readonly List<Vector3> TornadoCorners = new List<Vector3>();
        private int _tornadoHazard = -1;
    }
}
