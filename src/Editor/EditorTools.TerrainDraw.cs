/*
 * Turns mouse drags in the scene into new terrain pieces on the open map: floor, wall and ceiling
 * plates, a grouped room shell, and pieces that grow from or attach to an edge of an existing
 * piece. UpdateTerrainDraw and UpdateEdgeDrag are per-frame state machines driven by a cursor ray
 * and pressed/held/released flags. The first keeps its progress in TerrainDrawStage and the two
 * corner points; the second works on the _edge* fields, which BeginEdgeDrag must fill first.
 * Raster turns a drawn extent into a grid with a power-of-two cell size, NewSpec wraps that grid
 * in a flat TerrainSpec, and Attached works out the size, position and rotation of a piece joined
 * to an edge. Finished pieces are appended to the map's terrain list, selected, committed and
 * rebuilt through EditorSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    internal sealed partial class EditorTools : MonoBehaviour
    {
        // Draw terrain ---------------------------------------------------------------------------------

        private void UpdateTerrainDraw(Ray ray, bool pressed, bool held, bool released)
        {
            // The stages run 0 to 1 to 2 and back to 0, one step per frame's input. Floors and
            // plain clicks finish at stage 1; walls, rooms and ceilings also need the height
            // stage.
            switch (TerrainDrawStage)
            {
                case 0: //first corner: the point under the cursor.
                    if (pressed && HoverPoint.HasValue)
                    {
                        // Both corners start at the same point, so a release without movement
                        // gives a span of zero and counts as a click.
                        TerrainDrawA = TerrainDrawB = HoverPoint.Value;
                        TerrainDrawStage = 1;
                        _dragging = true;
                    }
                    break;

                case 1: //ground plan: drag out the rectangle.
                    if (held && HoverPoint.HasValue) TerrainDrawB = HoverPoint.Value;
                    if (released)
                    {
                        _dragging = false;
                        // Only the horizontal distance counts, so dragging over uneven ground does
                        // not turn a click into a rectangle.
                        var span = TerrainDrawB - TerrainDrawA;
                        span.y = 0;
                        if (span.magnitude < 1.5f)
                        {
                            TerrainDrawStage = 0; //just a click: start over.
                            if (DrawKind == TerrainKind.Room)
                            {
                                Vector3 corner = TerrainDrawA;
                                // A click with the room shape builds a fixed 40 × 40 m room, 12 m
                                // high, centred on the clicked point. Raster(40, 40) keeps the
                                // cell at 2, which gives 21 × 21 grid points.
                                CreateRoom(corner + new Vector3(-20, 0, -20), corner + new Vector3(20, 0, 20), 12);
                            }
                            else AddTerrain(DrawKind, 31, 2f);
                        }
                        else if (DrawKind == TerrainKind.Floor)
                        {
                            TerrainDrawStage = 0;
                            CreateFloor(TerrainDrawA, TerrainDrawB);
                        }
                        else
                        {
                            // Walls, rooms and ceilings reach this branch, and only after a real
                            // drag. This guarantees a horizontal span of at least 1.5 that stage 2
                            // can build a plane from.
                            TerrainDrawStage = 2;
                            EditorSession.Say(DrawKind == TerrainKind.Wall
                                ? Loc.Tr("Jetzt die Höhe der Wand mit der Maus hochziehen und klicken. Esc bricht ab.", "Now drag the wall's height up with the mouse and click. Esc cancels.")
                                : DrawKind == TerrainKind.Room
                                    ? Loc.Tr("Jetzt die Raumhöhe mit der Maus hochziehen und klicken. Esc bricht ab.", "Now drag the room's height up with the mouse and click. Esc cancels.")
                                    : Loc.Tr("Jetzt die Höhe der Decke mit der Maus hochziehen und klicken. Esc bricht ab.", "Now drag the ceiling's height up with the mouse and click. Esc cancels."), 5f, true);
                        }
                    }
                    break;

                case 2: //height: the cursor's height on a vertical plane through the drawn line (wall) or facing the camera.
                {
                    // For rooms and ceilings the reference point sits at the lower corner height.
                    // This way the measured height starts from the floor level, as in CreateRoom
                    // and CreateCeiling.
                    Vector3 middle = DrawKind == TerrainKind.Wall
                        ? (TerrainDrawA + TerrainDrawB) * 0.5f
                        : new Vector3((TerrainDrawA.x + TerrainDrawB.x) * 0.5f, Mathf.Min(TerrainDrawA.y, TerrainDrawB.y), (TerrainDrawA.z + TerrainDrawB.z) * 0.5f);
                    Vector3 normal;
                    if (DrawKind == TerrainKind.Wall)
                    {
                        var along = TerrainDrawB - TerrainDrawA;
                        along.y = 0;
                        // The up vector crossed with the horizontal drawn line gives a horizontal
                        // normal, so the plane stands upright and contains the line. The line
                        // cannot be zero here, because stage 1 demanded a span of at least 1.5.
                        normal = Vector3.Cross(Vector3.up, along.normalized);
                    }
                    else
                    {
                        normal = Camera.transform.forward;
                        normal.y = 0;
                        // If the camera looks straight down, its flattened forward vector is
                        // nearly zero. A fixed axis is used instead so that the plane is still
                        // defined.
                        normal = normal.sqrMagnitude < 0.001f ? Vector3.forward : normal.normalized;
                    }
                    var plan = new Plane(normal, middle);
                    if (plan.Raycast(ray, out float dist) && dist < 5000f)
                        TerrainDrawHeight = Mathf.Clamp(Mathf.Round(ray.GetPoint(dist).y - middle.y), 2, 400);
                    if (pressed)
                    {
                        TerrainDrawStage = 0;
                        if (DrawKind == TerrainKind.Wall) CreateWall(TerrainDrawA, TerrainDrawB, TerrainDrawHeight);
                        else if (DrawKind == TerrainKind.Room) CreateRoom(TerrainDrawA, TerrainDrawB, TerrainDrawHeight);
                        else CreateCeiling(TerrainDrawA, TerrainDrawB, TerrainDrawHeight);
                    }
                    break;
                }
            }
        }

        /// <summary>Cell size that keeps a shape within 120 cells per side.</summary>
        private static (int cols, int rows, float cell) Raster(float width, float depth)
        {
            // The cell doubles until the longer side needs at most 120 cells. For example, 300 m
            // gives 150 at a cell of 2, so the cell becomes 4, and 300 / 4 = 75.
            float cell = 2f;
            while (Mathf.Max(width, depth) / cell > 120f) cell *= 2f;
            // Sizes count grid points, one more than cells, with at least 2 per side. The built
            // extent is (cols − 1) × cell, so it snaps to whole cells: a 300 × 12 m drag at cell 4
            // gives 76 × 4 points.
            int cols = Mathf.Max(2, Mathf.RoundToInt(width / cell) + 1);
            int rows = Mathf.Max(2, Mathf.RoundToInt(depth / cell) + 1);
            return (cols, rows, cell);
        }

        /// <summary>Ground plate: a flat slab over the drawn rectangle, at the lower of the two corner heights.</summary>
        private void CreateFloor(Vector3 a, Vector3 b)
        {
            float w = Mathf.Abs(a.x - b.x), d = Mathf.Abs(a.z - b.z);
            var (cols, rows, cell) = Raster(w, d);
            var center = new Vector3((a.x + b.x) * 0.5f, Mathf.Min(a.y, b.y), (a.z + b.z) * 0.5f);
            // The floor counts as lying on the work plane when its lower corner height is within
            // 0.05 of it. Such a floor is never set to conform to the ground, and its message
            // names the plane's height.
            bool asKeyLevel = WorkPlaneY.HasValue && Mathf.Abs(center.y - WorkPlaneY.Value) < 0.05f;
            AddTerrainSpec("gelaende_1", center, new[] { 0f, 0f, 0f }, cols, rows, cell,
                !NativeStripper.IslandGone(EditorSession.BootStripMode) && !asKeyLevel,
                asKeyLevel ? Loc.Tr($"Boden {(cols - 1) * cell:0} × {(rows - 1) * cell:0} m auf der Arbeitsebene ({Num(center.y, "0.#")} m) angelegt.", $"Floor {(cols - 1) * cell:0} × {(rows - 1) * cell:0} m created on the work plane ({Num(center.y, "0.#")} m).")
                    : Loc.Tr($"Boden {(cols - 1) * cell:0} × {(rows - 1) * cell:0} m angelegt.", $"Floor {(cols - 1) * cell:0} × {(rows - 1) * cell:0} m created."));
        }

        /// <summary>
        /// Wall: an upright plate along the drawn line, its front side toward the viewer.
        /// </summary>
        private void CreateWall(Vector3 a, Vector3 b, float height)
        {
            var along = b - a;
            along.y = 0;
            var (cols, rows, cell) = Raster(along.magnitude, height);
            // Atan2(x, z) is the line's yaw, with 0° along +z. Subtracting 90° turns it to a
            // perpendicular. A line along +x gives 90 − 90 = 0, and a yaw of 0 faces +z, which is
            // perpendicular to the line.
            float yaw = Mathf.Repeat(Mathf.Atan2(along.x, along.z) * Mathf.Rad2Deg - 90f, 360f); //plane normal perpendicular to the drawn line
            // If the facing direction points the same way the camera looks, it faces away from the
            // viewer, so the yaw turns by 180°.
            if (Vector3.Dot(Quaternion.Euler(0, yaw, 0) * Vector3.forward, Camera.transform.forward) > 0)
                yaw = Mathf.Repeat(yaw + 180f, 360f); //the front side faces the viewer
            float baseline = Mathf.Min(a.y, b.y);
            // Rows run up the wall. The centre is raised by half the snapped height, so the wall's
            // bottom edge sits on the lower of the two drawn points.
            var center = new Vector3((a.x + b.x) * 0.5f, baseline + (rows - 1) * cell * 0.5f, (a.z + b.z) * 0.5f);
            AddTerrainSpec("wand_1", center, new[] { 90f, Mathf.Round(yaw * 10) / 10, 0f }, cols, rows, cell, false,
                Loc.Tr($"Wand {(cols - 1) * cell:0} m lang, {(rows - 1) * cell:0} m hoch angelegt.", $"Wall {(cols - 1) * cell:0} m long, {(rows - 1) * cell:0} m high created."));
        }

        /// <summary>
        /// Room shell as one unit: floor plus four walls and a ceiling flipped so that you look into the room.
        /// The whole shell is selected after the drag and stays moveable as one group afterwards.
        /// </summary>
        private void CreateRoom(Vector3 a, Vector3 b, float height)
        {
            // Without an open map nothing is built and no message is shown.
            if (!EditorSession.HasMap) return;
            LorviNex.Format.PeakMap map = EditorSession.Map;

            float width = Mathf.Abs(a.x - b.x), depth = Mathf.Abs(a.z - b.z);
            var (cols, rows, cell) = Raster(width, depth);
            var corner = new Vector3((a.x + b.x) * 0.5f, Mathf.Min(a.y, b.y), (a.z + b.z) * 0.5f);

            // The floor goes into the list first. The four walls are then attached to its edges,
            // so they share its cell size and edge lengths.
            var floor = NewSpec("raum_boden_1", corner, new[] { 0f, 0f, 0f }, cols, rows, cell, false);
            map.Terrain.Add(floor);
            // Attached points each wall straight up because the floor is flat. It snaps the wall
            // height to whole cells with at least one cell. A null result adds nothing, so the
            // list has no gaps.
            for (int edge = 0; edge < 4; edge++) //all four walls
            {
                var wall = Attached(floor, edge, Vector3.up, height, "raum_wand_1");
                if (wall != null) map.Terrain.Add(wall);
            }
            //floor flipped (x180): visible from inside.
            var ceiling = NewSpec("raum_decke_1", corner + Vector3.up * (Mathf.Round(height / cell) * cell), new[] { 180f, 0f, 0f }, cols, rows, cell, false);
            map.Terrain.Add(ceiling);

            int first = map.Terrain.IndexOf(floor);
            // Every index from the floor to the end of the list belongs to the room. This relies
            // on the floor, walls and ceiling having been appended one after another just above.
            var group = Enumerable.Range(first, map.Terrain.Count - first).Select(i => new Sel(ForgeTag.Kind.Terrain, i)).ToList();
            string id = EditorSession.GroupAsUnit(group, "raum"); //group + one editor unit: a click selects the room, Alt+click one wall
            EditorSession.ClearSelection();
            EditorSession.Selection.AddRange(group);
            EditorSession.Commit();
            EditorSession.Rebuild();
            SetTool(Tool.Select);

            float boxWidth = (cols - 1) * cell, boxDepth = (rows - 1) * cell, boxHeight = Mathf.Round(height / cell) * cell;
            EditorSession.Say(Loc.Tr($"Raum „{id}“ {boxWidth:0} × {boxDepth:0} m, {boxHeight:0} m hoch – ein Verbund: Klick wählt ihn ganz, 2 verschiebt ihn, Alt+Klick wählt ein Einzelteil.", $"Room “{id}” {boxWidth:0} × {boxDepth:0} m, {boxHeight:0} m high – one group: a click selects all of it, 2 moves it, Alt+click picks a single part."), 7f, true);
        }

        /// <summary>
        /// Every new piece starts flat at height 0 with no material, on the Terrain layer. It takes
        /// the focused segment and the session's active group and Ebene. The id is made unique from
        /// the given stem, and rot is stored as passed.
        /// </summary>
        private LorviNex.Format.TerrainSpec NewSpec(string stem, Vector3 origin, float[] rot, int cols, int rows, float cell, bool conform)
        {
            return new LorviNex.Format.TerrainSpec
            {
                Id = EditorSession.UniqueId(stem),
                Origin = new[] { origin.x, origin.y, origin.z },
                Rot = rot,
                CellSize = cell,
                Size = new[] { cols, rows },
                ConformToGround = conform,
                Heights = new LorviNex.Format.HeightSpec { Kind = "flat", Height = 0f },
                Material = "",
                Layer = "Terrain",
                Segment = SegmentFocus.Focus,
                Group = EditorSession.ActiveGroup,
                Ebene = EditorSession.ActiveEbene
            };
        }

        // Edge tool: grow/shrink a piece by its outline ----------------------------------------------

        private void BeginEdgeDrag()
        {
            var map = EditorSession.Map;
            // The piece is the current selection. Without a valid selection the drag state stays
            // as it was.
            _edgePiece = EditorSession.SelectedIndex;
            if (_edgePiece < 0 || _edgePiece >= map.Terrain.Count) return;
            var t = map.Terrain[_edgePiece];
            var edges = TerrainDock.EdgesOf(t);
            _edgeIndex = EdgeHover;
            // EdgeHover indexes the edge list as is. Edges 0 and 1 bound the columns, and 2 and 3
            // bound the rows.
            _edge = edges[_edgeIndex];
            var q = Quaternion.Euler(TerrainBuilder.Vec(t.Rot));
            // These are world directions: the outward direction across the edge, away from the
            // piece, and the piece's surface normal. UpdateEdgeDrag measures the cursor offset
            // against both.
            _edgeOut = -(q * _edge.InwardLocal);
            _edgeNormal = q * Vector3.up;
            _edgeMode = 0;
            _edgeCells = 0;
            _edgeLength = 0;
            _edgeDragging = true;
            EdgePreview = null;
            EditorSession.Say(Loc.Tr("Kante ziehen: entlang des Stücks = vergrößern/verkleinern · abgewinkelt herausziehen = neues Stück (Wand, Boden, Decke, Ecke) · Umschalt = eigenes Stück",
                "Drag the edge: along the piece = grow/shrink · out at an angle = new piece (wall, floor, ceiling, corner) · Shift = separate piece"), 5f, true);
        }

        private void UpdateEdgeDrag(Ray ray, bool released, bool separate)
        {
            var map = EditorSession.Map;
            if (_edgePiece >= map.Terrain.Count) { _edgeDragging = false; return; }
            var t = map.Terrain[_edgePiece];
            float cell = t.CellSize;

            //drag plane: through the middle of the chosen edge, perpendicular to it; mode: outward vs. normal offset of the cursor
            var plane = new Plane(_edge.Direction, _edge.Center);
            // The plane contains both the outward direction and the normal, so the offset splits
            // cleanly into those two parts. If the ray misses, the mode and size from the last
            // frame stay in effect.
            if (plane.Raycast(ray, out float d) && d < 5000f)
            {
                var v = ray.GetPoint(d) - _edge.Center;
                float along = Vector3.Dot(v, _edgeOut);
                float up = Vector3.Dot(v, _edgeNormal);
                // If the cursor is farther off the surface than along it, and by at least one
                // cell, a new angled piece is made, with its length snapped to whole cells.
                if (Mathf.Abs(up) > Mathf.Abs(along) && Mathf.Abs(up) >= cell) //mouse clearly above/below the edge: new piece
                {
                    _edgeMode = 2;
                    _edgeDir = _edgeNormal * Mathf.Sign(up);
                    _edgeLength = Mathf.Max(cell, Mathf.Round(Mathf.Abs(up) / cell) * cell);
                }
                else
                {
                    // For example, at a cell of 2 an outward offset of 5.2 gives 3 cells; −2.8
                    // gives −1, which shrinks the piece. With Shift, a positive count builds a
                    // separate piece straight ahead instead of growing this one.
                    _edgeCells = Mathf.RoundToInt(along / cell); //signed outward distance in cells, 0 = none, negative = shrink
                    if (separate && _edgeCells > 0) { _edgeMode = 2; _edgeDir = _edgeOut; _edgeLength = _edgeCells * cell; }
                    else _edgeMode = _edgeCells != 0 ? 1 : 0;
                }
            }
            EdgePreview = null;
            EdgeLabel = "";
            if (_edgeMode == 1)
            {
                int cols = t.Size[0], rows = t.Size[1];
                // A size below 2 points on either side gets no preview and no label.
                if (_edgeIndex <= 1) cols += _edgeCells; else rows += _edgeCells; //edges 0/1 change the columns, 2/3 the rows
                if (cols >= 2 && rows >= 2)
                {
                    //the preview moves by half the added length along the outward direction
                    var edgeShift = _edgeOut * (_edgeCells * cell * 0.5f);
                    // The origin is the piece's centre. Adding 3 cells of 2 m adds 6 m on one
                    // side, so the centre moves 3 m outward while the other edge stays in place.
                    EdgePreview = Corners(TerrainBuilder.Vec(t.Origin) + edgeShift, Quaternion.Euler(TerrainBuilder.Vec(t.Rot)),
                        (cols - 1) * cell * 0.5f, (rows - 1) * cell * 0.5f);
                    EdgeLabel = (_edgeCells > 0 ? "+" : "") + $"{_edgeCells * cell:0} m → {(cols - 1) * cell:0} × {(rows - 1) * cell:0} m";
                }
            }
            else if (_edgeMode == 2)
            {
                // This preview spec uses its own id stem and is never added to the map.
                var neu = Attached(t, _edgeIndex, _edgeDir, _edgeLength, "vorschau");
                if (neu != null)
                {
                    EdgePreview = Corners(neu);
                    // A tilted piece pitched near 90° is labelled a wall. Any other tilted piece
                    // is labelled a ceiling, and an untilted one a floor.
                    string kind = TerrainBuilder.IsTilted(neu) && Mathf.Abs(Mathf.DeltaAngle(neu.Rot[0], 90)) < 1 ? Loc.Tr("Wand", "wall") : TerrainBuilder.IsTilted(neu) ? Loc.Tr("Decke", "ceiling") : Loc.Tr("Boden", "floor");
                    EdgeLabel = Loc.Tr($"neu: {kind} {_edgeLength:0} m", $"new {kind}: {_edgeLength:0} m");
                }
            }

            if (!released) return;
            _edgeDragging = false;
            EdgePreview = null;
            if (_edgeMode == 1 && _edgeCells != 0)
            {
                // Extend changes the piece's size itself. It returns a local-space shift of the
                // centre, which is rotated into world space and added to the origin. A zero shift
                // means the size did not change, and nothing is committed.
                var sizeAfter = TerrainRaster.Extend(t, _edgeIndex, _edgeCells);
                if (sizeAfter != Vector3.zero) //zero: nothing changed
                {
                    var originAfter = TerrainBuilder.Vec(t.Origin) + Quaternion.Euler(TerrainBuilder.Vec(t.Rot)) * sizeAfter;
                    t.Origin = new[] { originAfter.x, originAfter.y, originAfter.z };
                    EditorSession.CommitAndRebuild(false);
                    float w = (t.Size[0] - 1) * cell, dp = (t.Size[1] - 1) * cell;
                    EditorSession.Say(Loc.Tr($"„{t.Id}“ ist jetzt {w:0} × {dp:0} m.", $"“{t.Id}” is now {w:0} × {dp:0} m."), 3f, true);
                }
            }
            else if (_edgeMode == 2)
            {
                var neu = Attached(t, _edgeIndex, _edgeDir, _edgeLength, null);
                if (neu != null)
                {
                    map.Terrain.Add(neu);
                    EditorSession.Select(ForgeTag.Kind.Terrain, map.Terrain.Count - 1, false);
                    EditorSession.CommitAndRebuild(false);
                    // If stitching to neighbouring pieces changed anything, that change is
                    // committed again and only the new piece's mesh is refreshed.
                    if (StitchSelectedFromNeighbors()) { EditorSession.Commit(); EditorSession.RefreshTerrainMesh(map.Terrain.Count - 1); } //new glue corners get heights right away
                    EditorSession.Say(Loc.Tr($"„{neu.Id}“ an „{t.Id}“ angebaut – Kante ziehen erweitert weiter, B modelliert.", $"Attached “{neu.Id}” to “{t.Id}” – drag an edge to extend further, B sculpts."), 4f, true);
                }
            }
        }

        private static Vector3[] Corners(LorviNex.Format.TerrainSpec t)
        {
            return Corners(TerrainBuilder.Vec(t.Origin), Quaternion.Euler(TerrainBuilder.Vec(t.Rot)), (t.Size[0] - 1) * t.CellSize * 0.5f, (t.Size[1] - 1) * t.CellSize * 0.5f);
        }

        /// <summary>
        /// Five points: the four corners in order, then the first again, so the list closes into an
        /// outline loop. hx and hz are half extents on the piece's local x and z axes.
        /// </summary>
        private static Vector3[] Corners(Vector3 o, Quaternion q, float hx, float hz) => new[]
        {
            o + q * new Vector3(-hx, 0, -hz), o + q * new Vector3(hx, 0, -hz),
            o + q * new Vector3(hx, 0, hz), o + q * new Vector3(-hx, 0, hz), o + q * new Vector3(-hx, 0, -hz),
        };

        /// <summary>
        /// The yaw of a direction in degrees around the vertical: 0 means +z and 90 means +x.
        /// </summary>
        private static float AngleOf(Vector3 v) => Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;

        /// <summary>New piece attached to an edge of a finished piece: grid direction and orientation derived from the direction.</summary>
        private LorviNex.Format.TerrainSpec Attached(LorviNex.Format.TerrainSpec from, int edgeIndex, Vector3 dir, float length, string stemOverride)
        {
            var edges = TerrainDock.EdgesOf(from);
            if (edgeIndex < 0 || edgeIndex >= edges.Length) return null;
            var edge = edges[edgeIndex];
            float cell = from.CellSize;
            var q = Quaternion.Euler(TerrainBuilder.Vec(from.Rot));
            var normal = q * Vector3.up;
            var edgeOut = -(q * edge.InwardLocal);
            // Columns follow the edge's length, and rows follow the requested length outward, both
            // snapped to whole cells with at least 2 points.
            int cols = Mathf.Max(2, Mathf.RoundToInt(edge.HalfLength * 2 / cell) + 1);
            int rows = Mathf.Max(2, Mathf.RoundToInt(length / cell) + 1);
            float outDepth = (rows - 1) * cell;
            // Pointing within about 25° of the outward direction, either way, counts as continuing
            // the surface rather than bending away from it.
            bool across = Mathf.Abs(Vector3.Dot(dir, edgeOut)) > 0.9f; //continues the surface past the edge
            bool isWallEdge = edgeIndex <= 1; //edges 0/1 bound the columns
            bool flatSource = Mathf.Abs(normal.y) > 0.7f; //the source lies horizontally (floor or ceiling)
            // A piece bent away from a flat source always stands straight up or down, following
            // the sign of dir's vertical part. A dir with no vertical part counts as up.
            if (!across && flatSource)
                dir = Vector3.up * Mathf.Sign(Vector3.Dot(dir, Vector3.up) == 0 ? 1 : Vector3.Dot(dir, Vector3.up));
            //top/bottom edge of an upright piece: the new piece stays horizontal
            else if (!across && !isWallEdge) { var flat = dir; flat.y = 0; if (flat.sqrMagnitude > 0.001f) dir = flat.normalized; }
            // Half the new piece's depth past the edge, so its near side lies on the source edge.
            var center = edge.Center + dir * (outDepth * 0.5f); //the new piece's middle lies half its depth beyond the edge
            float[] rot;
            int c, r2;
            string stem;
            if (across) { rot = (float[])(from.Rot ?? new float[3]).Clone(); (c, r2) = isWallEdge ? (rows, from.Size[1]) : (from.Size[0], rows); stem = Regex.Replace(from.Id ?? "gelaende", @"_\d+$", "") + "_1"; }
            else if (flatSource) //a wall standing on the edge of a flat piece
            {
                // The wall's yaw comes from this direction, as in CreateWall. It is the reverse of
                // the outward direction when the wall rises on the source's front side.
                var outward = Vector3.Dot(dir, normal) > 0f ? -edgeOut : edgeOut;
                rot = new[] { 90f, Mathf.Round(Mathf.Repeat(AngleOf(outward), 360f) * 10) / 10, 0f };
                (c, r2) = (cols, rows);
                stem = "wand_1";
            }
            else if (isWallEdge) //side edge of an upright piece: a wall around the corner
            {
                // Its rows match the source's rows, so the wall around the corner has the same
                // height as the piece it continues.
                rot = new[] { 90f, Mathf.Round(Mathf.Repeat(AngleOf(-edgeOut), 360f) * 10) / 10, 0f };
                (c, r2) = (rows, from.Size[1]);
                stem = "wand_1";
            }
            else //floor/ceiling at the top or bottom edge of an upright piece
            {
                // Only a top edge combined with the front side makes a flipped ceiling. Every
                // other combination gives an unflipped floor plate.
                bool topEdge = Vector3.Dot(edgeOut, Vector3.up) > 0f; //the edge points upward
                bool frontSide = Vector3.Dot(dir, normal) > 0f; //drawn toward the piece's front side
                bool flipped = topEdge && frontSide; //both: a flipped ceiling
                // The yaw is taken from the edge's own direction and reduced by 90°. It is kept in
                // 0–360 and rounded to 0.1°, like the other yaws here.
                float angle = Mathf.Round(Mathf.Repeat(AngleOf(edge.Direction) - 90f, 360f) * 10) / 10;
                rot = new[] { flipped ? 180f : 0f, angle, 0f };
                (c, r2) = (cols, rows);
                stem = flipped ? "decke_1" : "gelaende_1";
            }
            // The new piece copies the source's material and layer. It never conforms to the
            // ground.
            var spec = NewSpec(stemOverride ?? stem, center, rot, c, r2, cell, false);
            spec.Material = from.Material;
            spec.Layer = from.Layer;
            return spec;
        }

        /// <summary>Ceiling plate: the drawn rectangle flipped (x180) at the chosen height.</summary>
        private void CreateCeiling(Vector3 a, Vector3 b, float height)
        {
            float w = Mathf.Abs(a.x - b.x), d = Mathf.Abs(a.z - b.z);
            var (cols, rows, cell) = Raster(w, d);
            // Unlike CreateRoom, the height is not snapped to cells. The ceiling sits exactly that
            // far above the lower corner.
            var center = new Vector3((a.x + b.x) * 0.5f, Mathf.Min(a.y, b.y) + height, (a.z + b.z) * 0.5f);
            AddTerrainSpec("decke_1", center, new[] { 180f, 0f, 0f }, cols, rows, cell, false,
                Loc.Tr($"Decke {(cols - 1) * cell:0} × {(rows - 1) * cell:0} m in {height:0} m Höhe angelegt.", $"Ceiling {(cols - 1) * cell:0} × {(rows - 1) * cell:0} m created at a height of {height:0} m."));
        }

        /// <summary>Shared tail of the draw-terrain tools: add, select, switch to sculpting.</summary>
        private void AddTerrainSpec(string stem, Vector3 origin, float[] rot, int cols, int rows, float cell, bool conform, string message)
        {
            if (!EditorSession.HasMap) return;
            LorviNex.Format.PeakMap map = EditorSession.Map;
            // The new piece is the last in the list, which is why the selection just below uses
            // Count − 1.
            map.Terrain.Add(NewSpec(stem, origin, rot, cols, rows, cell, conform));
            EditorSession.Select(ForgeTag.Kind.Terrain, map.Terrain.Count - 1, false);
            EditorSession.Commit();
            EditorSession.Rebuild();
            SetTool(Tool.Sculpt);
            EditorSession.Say(message + Loc.Tr(" Jetzt mit gedrückter Maus darauf malen.", " Now paint on it with the mouse held down."), 5f, true);
        }

        /// <summary>Draw tool button: pick a shape (second press on the active one cancels).</summary>
        internal void BeginTerrainDraw(TerrainKind kind)
        {
            // Pressing the active shape's button again leaves drawing and returns to the select
            // tool. Picking a shape clears any area points gathered before.
            if (Current == Tool.DrawTerrain && DrawKind == kind) { SetTool(Tool.Select); return; }
            DrawKind = kind;
            AreaPoints.Clear();
            SetTool(Tool.DrawTerrain);
        }
    }
}
