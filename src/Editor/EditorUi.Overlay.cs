/*
 * Draws the scene-view overlay for the editor's tools and scene objects: brush rings, shape and
 * area drafts, the two-stage terrain and hazard drafts, emitter throw paths and teleport links.
 * OvToolPreviews reads the live tool state from EditorTools and dispatches to the draft helpers.
 * OvTerrainDraft and OvHazardDraft hand any non-free shape to OvShapedDraft, which picks its
 * outline by draw stage. All output goes through the shared helpers DrawWorldPolyline,
 * DrawWorldCircle, OvToScreen and OvLabel. Point arrays come from OvExact, each call site with its
 * own first number, while OvEmitters fills the field lists _ovChosen and OvEmitPath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LorviNex.Editor
{
    /// <summary>Die 3D-Zeichenschicht (OnRenderObject) und ihre Helfer – alles, was im SzeneView gezeichnet wird.</summary>
    internal sealed partial class EditorUi
    {
        /// <summary>
        /// Only the rock-sculpt and plain-sculpt branches exclude each other; every later block is
        /// tested on its own, so one call can draw several previews, such as a special marker on
        /// top of the rock-tool overlay.
        /// </summary>
        private void OvToolPreviews(EditorTools tools)
        {
            var accent = Pal.Accent;
            if (tools.SculptOverRock && tools.HoverPoint != null)
            {
                var md = tools.SculptRockMode(EditorTools.Shift);
                // Ring colour follows the rock mode: muted for brush mode 3 (the mode the label
                // reports as flatten on terrain only), red for Lower, light blue for Smooth and
                // the accent colour otherwise.
                var ringCol = tools.BrushMode == 3 ? Pal.Muted : md == EditorTools.RockBrushMode.Lower ? Pal.Red : md == EditorTools.RockBrushMode.Smooth ? new Color(0.5f, 0.8f, 1f) : accent;
                bool hp = md == EditorTools.RockBrushMode.Smooth;
                // In Smooth mode the ring radius is capped at HpCapH, so the ring and the label
                // show the capped radius rather than the raw brush radius.
                float rr = hp ? Mathf.Min(tools.BrushRadius, HpCapH) : tools.BrushRadius;
                // The centre is lifted 0.1 m along the hover normal so the rings sit just above
                // the surface they outline.
                var ctr = tools.HoverPoint.Value + tools.HoverNormal * 0.1f;
                DrawWorldRing(ctr, tools.HoverNormal, rr, ringCol, 2f);
                DrawWorldRing(ctr, tools.HoverNormal, rr * 0.5f, new Color(ringCol.r, ringCol.g, ringCol.b, 0.45f), 1.5f);
                // The lift stroke is at least 0.5 m long and points into the surface for Lower;
                // for example RockLiftHeight 0.2 draws a 0.5 m line, and 3 in Lower mode draws 3 m
                // along the negative normal.
                if (EditorTools.IsLift(md) && tools.BrushMode != 3)
                {
                    var pts = OvExact(32, 2);
                    pts[0] = tools.HoverPoint.Value;
                    pts[1] = tools.HoverPoint.Value + tools.HoverNormal * Mathf.Max(0.5f, tools.RockLiftHeight) * (md == EditorTools.RockBrushMode.Lower ? -1f : 1f);
                    DrawWorldPolyline(pts, ringCol, 2.5f);
                }
                if (OvToScreen(tools.HoverPoint.Value + Vector3.up * (rr + 0.5f), out var sp))
                    OvLabel(sp, Loc.Tr("Felsmasse", "Rock mass") + " · " + (tools.BrushMode == 3 ? Loc.Tr("Ebnen nur auf Gelände", "flatten: terrain only") : EditorTools.RockBrushName(md) + (EditorTools.IsLift(md) ? " · " + UiNum(tools.RockLiftHeight, "0.#") + " m " + Loc.Tr("je Strich", "per stroke") : "")) + " · " + UiNum(rr, "0.#") + " m", Color.white, true, 0, -8, true);
            }
            else if (tools.Current == EditorTools.Tool.Sculpt && tools.HoverPoint != null)
            {
                // Only a hover tag of kind Terrain gives a surface transform; anything else falls
                // back to a plain world circle.
                var surfTf = tools.HoverTag != null && tools.HoverTag.kind == ForgeTag.Kind.Terrain ? tools.HoverTag.transform : null;
                // A dot product below 0.95 means the terrain's up axis is tilted more than about
                // 18 degrees from world up, so the circle is laid on the tilted surface instead of
                // being traced over the terrain.
                if (surfTf != null && Vector3.Dot(surfTf.up, Vector3.up) < 0.95f)
                    DrawWorldCircleOn(surfTf, tools.HoverPoint.Value, tools.BrushRadius, accent);
                else if (surfTf != null) DrawBrushOnTerrain(surfTf, tools.HoverPoint.Value, tools.BrushRadius, accent);
                else DrawWorldCircle(tools.HoverPoint.Value, tools.BrushRadius, accent);
            }
            if (tools.Current == EditorTools.Tool.DrawArea && tools.Shape != EditorTools.DrawShape.Free
                && tools.DrawStart != null && tools.HoverPoint != null)
            {
                var a0 = tools.DrawStart.Value; var b0 = tools.HoverPoint.Value;
                // The drape outline comes from DraftOutline with the Shift state, so it follows
                // the same modifier rule as the shape that will be committed.
                DrawDrapedPolyline(tools.DraftOutline(a0, b0, EditorTools.Shift), accent, true, 5f);
                float sx0 = Mathf.Abs(a0.x - b0.x), sz0 = Mathf.Abs(a0.z - b0.z);
                // Round shapes with Shift are shown as circles, so both extents take the larger
                // one; for example a 10 by 6 drag is labelled 10 by 10.
                if (tools.Shape == EditorTools.DrawShape.Round && EditorTools.Shift) { sx0 = sz0 = Mathf.Max(sx0, sz0); }
                if (OvToScreen(new Vector3((a0.x + b0.x) * 0.5f, Mathf.Max(a0.y, b0.y) + 1f, (a0.z + b0.z) * 0.5f), out var osp))
                    OvLabel(osp, EditorTools.ShapeName(tools.Shape) + " · " + OvSize(sx0, sz0), Color.white, true, 0, 0, true);
            }
            if (tools.Current == EditorTools.Tool.DrawArea && tools.AreaPoints.Count > 0)
            {
                // A copy is made so the hover point trails the placed points without changing
                // tools.AreaPoints; the draft is drawn closed once the line has more than two
                // points.
                var line = new List<Vector3>(tools.AreaPoints); if (tools.HoverPoint != null) line.Add(tools.HoverPoint.Value);
                DrawDrapedPolyline(line, accent, line.Count > 2, 5f);
                foreach (var ap in tools.AreaPoints) DrawWorldCircle(Drape(ap, 0.8f), 1.6f, accent);
            }
            if (tools.Current == EditorTools.Tool.Place && tools.HoverPoint != null)
            {
                // The marker turns red when placement is blocked or the cursor is off the ground,
                // but only a blocked placement gets the explanatory label.
                bool blocked = tools.PlaceBlocked(out var bwhy, out var bexp);
                DrawWorldCircle(tools.HoverPoint.Value, 1.5f, tools.HoverOnGround && !blocked ? accent : Pal.Red);
                if (blocked && OvToScreen(tools.HoverPoint.Value + Vector3.up * 2.5f, out var bsp))
                    OvLabel(bsp, Loc.Tr(bwhy, bexp) + Loc.Tr(" – wird bei der Prüfung gemeldet", " – the check will flag it"), Color.white, true, 0, -8, true);
            }
            if (tools.SpecialActive && tools.HoverPoint != null)
            {
                var sp = tools.HoverPoint.Value;
                // Colour is chosen by the special's id; any id other than summit or spawn gets the
                // fire orange.
                var sc = tools.PlacingSpecial == "summit" ? OvSummitGold : tools.PlacingSpecial == "spawn" ? OvSpawnGreen : OvFireOrange;
                DrawWorldPolyline(OvPts(sp, sp + Vector3.up * 4f), sc);
                // Together with the 4 m pole above, this draws a triangular pennant running from
                // the pole top out 1.6 m and back to 2.4 m height.
                DrawWorldPolyline(OvPts(sp + Vector3.up * 4f, sp + Vector3.up * 3.2f + Vector3.right * 1.6f, sp + Vector3.up * 2.4f), sc);
                // Only the summit marker also gets a 45 m circle around the point.
                if (tools.PlacingSpecial == "summit") DrawWorldCircle(sp, 45f, new Color(sc.r, sc.g, sc.b, 0.6f));
                if (OvToScreen(sp + Vector3.up * 4.6f, out var ssp)) OvLabel(ssp, EditorTools.SpecialLabel(tools.PlacingSpecial), sc, true, 0, -8, true);
            }
            if (tools.RockTool) { OvRockTools(tools); }
            OvScatterStamps();
            if (tools.Current == EditorTools.Tool.ScatterPaint) OvScatterPaint(tools);
            if (tools.Current == EditorTools.Tool.TornadoArea) OvTornadoCorners(tools);
            if (tools.Current == EditorTools.Tool.DrawTerrain && tools.TerrainDrawStage > 0) OvTerrainDraft(tools);
            if (tools.Current == EditorTools.Tool.DrawHazard && tools.HazardDrawStage > 0) OvHazardDraft(tools);
            if (tools.Current == EditorTools.Tool.Draw && tools.DrawStart != null && tools.HoverPoint != null)
            {
                // p0 and p1 are the two drag corners in the 2D frame of DrawLocal; DrawWorld maps
                // frame points back to world space.
                var p0 = tools.DrawLocal(tools.DrawStart.Value); var p1 = tools.DrawLocal(tools.HoverPoint.Value);
                var blue = OvScatterBlue;
                // On a surface the rectangle corners are mapped back through DrawWorld and pushed
                // 0.4 m along the draw normal; otherwise an axis-aligned rectangle is drawn 0.5 m
                // above the higher of the two points.
                if (tools.DrawOnSurface)
                {
                    var nn = tools.DrawNormal * 0.4f;
                    DrawWorldPolyline(new[] { tools.DrawWorld(new Vector2(p0.x, p0.y)) + nn, tools.DrawWorld(new Vector2(p1.x, p0.y)) + nn, tools.DrawWorld(new Vector2(p1.x, p1.y)) + nn, tools.DrawWorld(new Vector2(p0.x, p1.y)) + nn, tools.DrawWorld(new Vector2(p0.x, p0.y)) + nn }, blue);
                }
                else
                {
                    var a0 = tools.DrawStart.Value; var b0 = tools.HoverPoint.Value;
                    var y0 = Mathf.Max(a0.y, b0.y) + 0.5f;
                    DrawWorldRect(new Vector3((a0.x + b0.x) * 0.5f, y0, (a0.z + b0.z) * 0.5f), Mathf.Abs(a0.x - b0.x), Mathf.Abs(a0.z - b0.z), blue);
                }
                // The size label uses the frame extents and is anchored at the frame midpoint
                // mapped to world space, so it matches the drawn rectangle in both cases.
                if (OvToScreen(tools.DrawWorld((p0 + p1) * 0.5f), out var sp))
                    OvLabel(sp, OvSize(Mathf.Abs(p0.x - p1.x), Mathf.Abs(p0.y - p1.y)), Color.white, true, 0, 0, true);
            }
        }
        /// <summary>
        /// During stage 1 the far corner follows the cursor; in stage 2 the stored corner B and
        /// TerrainDrawHeight are used.
        /// </summary>
        private void OvTerrainDraft(EditorTools tools)
        {
            Vector3 a = tools.TerrainDrawA;
            Vector3 b = tools.TerrainDrawStage == 1 && tools.HoverPoint != null ? tools.HoverPoint.Value : tools.TerrainDrawB;
            var col = Pal.Green;
            bool second = tools.TerrainDrawStage == 2;
            // Non-free shapes are drawn by OvShapedDraft; the outline is closed except for walls
            // drawn with a non-round shape, which stay an open line.
            if (tools.Shape != EditorTools.DrawShape.Free)
            { OvShapedDraft(tools, second, second ? tools.TerrainDrawHeight : 0f, col, tools.DrawKind != EditorTools.TerrainKind.Wall || tools.Shape == EditorTools.DrawShape.Round); return; }
            if (tools.DrawKind == EditorTools.TerrainKind.Wall)
            {
                // Die Mauer wird erst im zweiten Schritt hochgezogen – im ersten ist ihre Wandhöhe Null,
                // die Linie ist da nur die Lage der Oberkante.
                float h = second ? tools.TerrainDrawHeight : 0f;
                // The loop runs a, b, b raised, a raised, back to a; with h of 0 in the first step
                // it collapses onto the single line a to b.
                DrawWorldPolyline(OvPts(a, b, b + Vector3.up * h, a + Vector3.up * h, a), col);
                // Only the horizontal distance is reported; for a at (0,0,0) and b at (30,5,40)
                // the label reads 50 m.
                var dd = b - a; dd.y = 0f;
                if (OvToScreen((a + b) * 0.5f + Vector3.up * (h * 0.5f + 1f), out var wsp))
                    OvLabel(wsp, second ? Loc.Tr(UiNum(dd.magnitude, "0") + " m lang · " + UiNum(h, "0") + " m hoch", UiNum(dd.magnitude, "0") + " m long · " + UiNum(h, "0") + " m high") : UiNum(dd.magnitude, "0") + " m", Color.white, true, 0, 0, true);
                return;
            }
            // In stage 1 the rectangle floats 0.5 m above the lower corner; in stage 2 it sits
            // TerrainDrawHeight above it.
            float y = Mathf.Min(a.y, b.y) + (second ? tools.TerrainDrawHeight : 0.5f);
            var ctr = new Vector3((a.x + b.x) * 0.5f, y, (a.z + b.z) * 0.5f);
            float sx = Mathf.Abs(a.x - b.x), sz = Mathf.Abs(a.z - b.z);
            if (second)  // Block: Grundfläche + Deckel + senkrechte Kanten
            {
                DrawWorldPolyline(OvPts(ctr + new Vector3(-sx / 2, 0, -sz / 2), ctr + new Vector3(sx / 2, 0, -sz / 2),
                    ctr + new Vector3(sx / 2, 0, sz / 2), ctr + new Vector3(-sx / 2, 0, sz / 2), ctr + new Vector3(-sx / 2, 0, -sz / 2)), col);
                // A vertical line from the lower corner's height up to the draft centre shows how
                // far the block is raised.
                DrawWorldPolyline(OvPts(new Vector3(ctr.x, Mathf.Min(a.y, b.y), ctr.z), ctr), col);
            }
            else DrawWorldRect(ctr, sx, sz, col);
            // The height is added to the size label only in stage 2.
            if (OvToScreen(ctr, out var sp))
                OvLabel(sp, OvSize(sx, sz, second ? (float?)tools.TerrainDrawHeight : null), Color.white, true, 0, 0, true);
        }
        private void OvHazardDraft(EditorTools tools)
        {
            // Gefahren wie Gelände: erst die Grundfläche aufziehen, dann die Höhe.
            var def = HazardCatalog.TryGet(tools.PlacingHazard, out var e);
            // An unknown hazard id falls back to the wind kind, which leads to the wind colour
            // below.
            string kind = def ? e.Kind : "wind";
            var col = kind == "zone" ? OvZoneCyan : kind == "gloom" ? OvGloomViolet
                : kind == "teleport" ? OvPortalCyan : kind == "lava" || kind == "lavaflow" ? new Color(1f, 0.45f, 0.15f)
                : kind == "water" || kind == "air" || kind == "river" ? new Color(0.35f, 0.7f, 1f) : OvWindBlue;
            Vector3 a = tools.HazardDrawA;
            Vector3 b = tools.HazardDrawStage == 1 && tools.HoverPoint != null ? tools.HoverPoint.Value : tools.HazardDrawB;
            // The sphere zone preview replaces the box preview entirely and returns early.
            if (tools.ZoneSphereNow)
            {
                // Kugel-Vorschau: Grundkreis am Boden, im zweiten Schritt das angehobene Zentrum.
                float r = Mathf.Max(0.5f, tools.ZoneSphereRadius);
                // The centre is raised by ZoneSphereLift only in stage 2; in stage 1 it sits at
                // the start point.
                var cen = a + Vector3.up * (tools.HazardDrawStage == 2 ? tools.ZoneSphereLift : 0f);
                // The camera position is handed to OvSphereWire together with the sphere.
                var E = ((Component)Camera.Cam).transform.position;
                DrawWorldPolyline(OvCircle(a + Vector3.up * 0.4f, Vector3.right, Vector3.forward, r), col, 2.5f);
                OvSphereWire(cen, r, E, col, 2f, true);
                if (tools.HazardDrawStage == 2) DrawWorldPolyline(OvPts(a, cen), col, 1.5f);
                if (OvToScreen(cen + Vector3.up * (r + 1f), out var sphp))
                    OvLabel(sphp, Loc.Tr("Kugel · R ", "Sphere · R ") + UiNum(r, "0.#") + " m" + (tools.HazardDrawStage == 2 ? Loc.Tr(" · Mitte ", " · center ") + UiNum(tools.ZoneSphereLift, "+0.#;-0.#;0") + " m" : ""), Color.white, true, 0, 0, true);
                return;
            }
            if (tools.ShapeTool && tools.Shape != EditorTools.DrawShape.Free)
            { bool shZ = tools.HazardDrawStage == 2; OvShapedDraft(tools, shZ, shZ ? tools.HazardDrawHeight : 0f, col, true, true); return; }
            float sx = Mathf.Abs(a.x - b.x), sz = Mathf.Abs(a.z - b.z);
            float y = Mathf.Min(a.y, b.y);
            var ctr = new Vector3((a.x + b.x) * 0.5f, y, (a.z + b.z) * 0.5f);
            bool third = tools.HazardDrawStage == 2;
            // The box is centred at half the height minus 1 m above the lower corner, so its floor
            // sits 1 m below that corner; a height of 10 spans from 1 m below to 9 m above it.
            if (third) DrawWorldBox(new Bounds(ctr + Vector3.up * (tools.HazardDrawHeight * 0.5f - 1f),
                new Vector3(sx, tools.HazardDrawHeight, sz)), col);
            else DrawWorldRect(ctr + Vector3.up * 0.5f, sx, sz, col);
            // The label sits on the box top in stage 2 and 1 m above the ground rectangle before
            // that.
            if (OvToScreen(ctr + Vector3.up * (third ? tools.HazardDrawHeight : 1f), out var sp))
                OvLabel(sp, OvSize(sx, sz, third ? (float?)tools.HazardDrawHeight : null), Color.white, true, 0, 0, true);
        }
        /// <summary>Umrisse für die Auto-Formen: im zweiten Schritt die fertige Form samt Anhebung,
        /// während des Zeichnens ihr Umriss.</summary>
        private void OvShapedDraft(EditorTools tools, bool second, float height, Color col, bool closed,
            bool hazard = false)
        {
            List<Vector3> ring;
            // In the second step the finished outline is taken from ShapeOutlinePreview; before
            // that, round shapes trace an ellipse and other shapes use FreePoints(true).
            if (second) ring = tools.ShapeOutlinePreview;
            else if (tools.Shape == EditorTools.DrawShape.Round)
            {
                var A = hazard ? tools.HazardDrawA : tools.TerrainDrawA;
                // The ellipse's far point is the cursor while one exists, otherwise the stored
                // second corner of the matching draft.
                var H = tools.HoverPoint ?? (hazard ? tools.HazardDrawB : tools.TerrainDrawB);
                // A draft that has not started, at stage 0, draws nothing.
                if ((hazard ? tools.HazardDrawStage : tools.TerrainDrawStage) == 0) return;
                // The ellipse is built at the lower of the two heights and honours Shift the same
                // way as the committed shape.
                ring = EditorTools.EllipseWorld(A, H, Mathf.Min(A.y, H.y), EditorTools.Shift);
            }
            else ring = tools.FreePoints(true);
            // Fewer than two points cannot form a line, so nothing is drawn.
            if (ring == null || ring.Count < 2) return;
            var lift = Vector3.up * 0.4f;
            // The outline is lifted 0.4 m, and the first point is repeated to close it when asked
            // to or in the second step.
            var loop = ring.Select(p => p + lift).ToList();
            if (closed || second) loop.Add(loop[0]);
            DrawWorldPolyline(loop.ToArray(), col, 2.5f);
            if (tools.Shape == EditorTools.DrawShape.Free && !second)
                foreach (var p in tools.AreaPoints) DrawWorldCircle(p + lift, 1.2f, col);
            if (second && height > 0f) // der angehobene obere Ring + die Kanten
            {
                var top = ring.Select(p => p + Vector3.up * height).ToList(); top.Add(top[0]);
                DrawWorldPolyline(top.ToArray(), col, 2f);
                // The step of ring.Count / 8, at least 1, gives about eight vertical edges; 40
                // points step by 5 and draw edges at 0, 5 and on to 35, while 5 points draw all
                // five.
                for (int i = 0; i < ring.Count; i += Mathf.Max(1, ring.Count / 8))
                    DrawWorldPolyline(OvPts(ring[i], ring[i] + Vector3.up * height), new Color(col.r, col.g, col.b, 0.6f));
            }
            float minX = ring.Min(p => p.x), maxX = ring.Max(p => p.x),
                minZ = ring.Min(p => p.z), maxZ = ring.Max(p => p.z);
            // The label centres on the outline's X/Z bounds, at the lowest point plus the height
            // in the second step or plus 1 m while drawing.
            var lc = new Vector3((minX + maxX) * 0.5f, ring.Min(p => p.y) + (second ? height : 1f), (minZ + maxZ) * 0.5f);
            if (OvToScreen(lc, out var sp))
                OvLabel(sp, EditorTools.ShapeName(tools.Shape) + " · " + OvSize(maxX - minX, maxZ - minZ, second ? (float?)height : null),
                    Color.white, true, 0, 0, true);
        }
        /// <summary>Alle Emitter-Gruppen in der Szene (gewählte kräftig, die übrigen blass):
        /// Spawn-Kasten, Wurfrichtung mit Streukegel und die Kurve der Bahn (bis zum ersten Untergrund).</summary>
        private void OvEmitters()
        {
            if (ForgeEmitter.All.Count == 0) return;
            // _ovChosen is cleared here and again at the end, so the shared list never carries a
            // selection from one call into the next.
            var emChosen = _ovChosen; emChosen.Clear();
            foreach (var s in EditorSession.Selection)
                if (s.Kind == ForgeTag.Kind.Prop) { var g = EditorSession.ObjectOf(s); if (g != null) emChosen.Add(g); }
            foreach (var e in ForgeEmitter.All)
            {
                if (e == null || e.Spec == null) continue;
                var s = e.Spec;
                bool anyChosen = emChosen.Count > 0;
                // An emitter counts as chosen when its own object or its direct parent is
                // selected; with no selection every emitter is drawn faint.
                bool chosen = anyChosen && (emChosen.Contains(e.gameObject) || (e.transform.parent != null && emChosen.Contains(e.transform.parent.gameObject)));
                var col = new Color(OvEmitOrange.r, OvEmitOrange.g, OvEmitOrange.b, chosen ? 1f : 0.45f);
                var offs = ForgeMotion.Vec(s.SpawnOffset);
                // The spawn point is SpawnOffset taken through the emitter's transform, so it
                // moves and rotates with the emitter.
                var wp = e.transform.TransformPoint(offs);
                if (s.Area != null && s.Area.Length >= 2)
                {
                    // Area holds full width and depth; the halves give the corner offsets of a
                    // rectangle built in the emitter's local space around the spawn offset.
                    float hx = s.Area[0] * 0.5f, hz = s.Area[1] * 0.5f;
                    var tf = e.transform;
                    DrawWorldPolyline(OvPts(tf.TransformPoint(offs + new Vector3(-hx, 0, -hz)), tf.TransformPoint(offs + new Vector3(hx, 0, -hz)), tf.TransformPoint(offs + new Vector3(hx, 0, hz)), tf.TransformPoint(offs + new Vector3(-hx, 0, hz)), tf.TransformPoint(offs + new Vector3(-hx, 0, -hz))), col, chosen ? 2f : 1.2f);
                }
                var vel = ForgeMotion.Vec(s.Velocity);
                // A speed below 0.01 m/s counts as free fall and gets a fixed 3 m downward arrow.
                if (vel.sqrMagnitude < 0.0001f) // frei fallend: ein Pfeil nach unten
                {
                    DrawWorldPolyline(OvPts(wp, wp + Vector3.down * 3f), col, chosen ? 2.5f : 1.5f);
                    OvArrowHead(wp + Vector3.down * 3f, Vector3.down, col);
                }
                else
                {
                    var dir = vel.normalized;
                    // The arrow is 0.8 times the speed, clamped to 2.5–14 m; 5 m/s draws 4 m, 2
                    // m/s draws 2.5 m and 30 m/s draws 14 m.
                    float len = Mathf.Clamp(vel.magnitude * 0.8f, 2.5f, 14f);
                    var tip = wp + dir * len;
                    DrawWorldPolyline(OvPts(wp, tip), col, chosen ? 3f : 1.6f);
                    OvArrowHead(tip, dir, col);
                    // The spread cone is four rays at 85 % of the arrow length: plus and minus the
                    // full spread in yaw and half of it in pitch, in degrees as Quaternion.Euler
                    // expects.
                    if (s.Spread > 0.5f)
                    {
                        var cone = new Color(col.r, col.g, col.b, col.a * 0.55f);
                        for (int i = 0; i < 4; i++)
                        {
                            float yaw = i == 0 ? s.Spread : i == 1 ? -s.Spread : 0f;
                            float pitch = i == 2 ? s.Spread * 0.5f : i == 3 ? -s.Spread * 0.5f : 0f;
                            DrawWorldPolyline(OvPts(wp, wp + Quaternion.Euler(pitch, yaw, 0f) * dir * len * 0.85f), cone, 1f);
                        }
                    }
                }
                // die Bahn eines geworfenen Stücks – ohne Auswahl an jedem Emitter, sonst nur an den gewählten
                if (chosen || !anyChosen)
                {
                    // The path is stepped 40 times at 0.1 s, at most 4 s of flight, with the
                    // constant-acceleration position formula and Physics.gravity.
                    const int steps = 40;
                    const float dt = 0.1f;
                    var path = OvEmitPath; path.Clear(); path.Add(wp);
                    var pos = wp; var v = vel;
                    for (int i = 0; i < steps; i++)
                    {
                        var np = pos + v * dt + 0.5f * Physics.gravity * (dt * dt);
                        v += Physics.gravity * dt;
                        // Hits within 0.3 m along a segment are ignored so the path is not cut off
                        // at once when the spawn point touches ground; the first hit beyond that
                        // ends the path at the hit point.
                        if (Physics.Linecast(pos, np, out var hit, ForgeMasks.TerrainMap, QueryTriggerInteraction.Ignore) && hit.distance > 0.3f)
                        {
                            path.Add(hit.point);
                            break;
                        }
                        path.Add(np);
                        pos = np;
                        // The path also stops once it has dropped more than 60 m below the spawn
                        // point.
                        if (wp.y - pos.y > 60f) break;
                    }
                    // The path has at most 41 points and is copied into an array of exactly its
                    // length before drawing.
                    var pts = OvExact(26, path.Count);
                    path.CopyTo(pts);
                    DrawWorldPolyline(pts, new Color(1f, 1f, 1f, chosen ? 0.75f : 0.3f), 1f);
                }
                if (chosen && OvToScreen(wp + Vector3.up * 1.4f, out var lbl))
                {
                    // With a positive end interval and ramp the label shows the range, for example
                    // 2 → 0.5 s; otherwise only the start interval.
                    string iv = s.IntervalEnd > 0f && s.Ramp > 0f
                        ? UiNum(s.Interval, "0.#") + " → " + UiNum(s.IntervalEnd, "0.#") + " s" : UiNum(s.Interval, "0.#") + " s";
                    OvLabel(lbl, Loc.Tr("Werfer · alle " + iv, "Emitter · every " + iv),
                        col, true, 0, -10, false);
                }
            }
            emChosen.Clear();
        }
        /// <summary>Pfeilspitze am Ende einer Wurfrichtung-Linie – zwei schlanke Schenkel.</summary>
        private void OvArrowHead(Vector3 tip, Vector3 dir, Color col)
        {
            // The reference axis switches to world right when the direction is nearly vertical,
            // since crossing a near-vertical direction with world up would give an almost zero
            // vector.
            var side = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            var side2 = Vector3.Cross(side, dir).normalized;
            float h = 1.1f;
            // Each barb reaches 1.1 m back from the tip and 0.605 m to the side; the second pair,
            // drawn in the next line, is turned 90 degrees so the head reads from any view.
            DrawWorldPolyline(OvPts(tip - dir * h + side * h * 0.55f, tip, tip - dir * h - side * h * 0.55f), col, 2f);
            DrawWorldPolyline(OvPts(tip - dir * h + side2 * h * 0.55f, tip, tip - dir * h - side2 * h * 0.55f), col, 2f);
        }
        private void OvTeleport(HazardSpec hz, bool selected)
        {
            var ctr = TerrainBuilder.Vec(hz.Pos);
            var sz = TerrainBuilder.Vec(hz.Size);
            var ring = OvZoneRing(hz, ctr, sz, 0);
            var col = new Color(OvPortalCyan.r, OvPortalCyan.g, OvPortalCyan.b, selected ? 1f : 0.55f);
            // baseY is the bottom of the zone relative to its centre; the entry ring is drawn 1.1
            // m above that bottom.
            float baseY = -sz.y * 0.5f;
            DrawWorldPolyline(OvShift(ring, Vector3.up * (baseY + 1.1f)), col, selected ? 2.5f : 1.5f);
            if (selected) DrawWorldPolyline(OvShift(ring, Vector3.up * (sz.y * 0.5f)), new Color(col.r, col.g, col.b, 0.5f));
            // A target needs at least three components; without one only the entry ring is shown.
            if (hz.Target == null || hz.Target.Length < 3) return;
            var to = TerrainBuilder.Vec(hz.Target);
            var toCol = new Color(0.8f, 0.55f, 1f, selected ? 1f : 0.55f);
            if (hz.TwoWay == true)
            {
                // zweiseitig: auch am Ziel ein Eingangsring
                var toPlane = to + Vector3.up * (sz.y * 0.5f - 1f);
                var toRing = OvZoneRing(hz, toPlane, sz, 1);
                DrawWorldPolyline(OvShift(toRing, Vector3.up * (baseY + 1.1f)), toCol, selected ? 2.5f : 1.5f);
            }
            else
                DrawWorldCircle(to + Vector3.up * 0.2f, 1.5f, toCol); // einseitig: nur das Wirkungs-Ziel, keine Eintrittsbox
            // der Ziel-Hinweis: ein senkrechter Strich am Ziel
            DrawWorldPolyline(OvPts(to, to + Vector3.up * 4f), toCol);
            if (selected)
            {
                // und die Flugkurve – weich gebogen von der Eingangsebene zum Ziel hin
                var from = ctr + Vector3.up * (baseY + 2f);
                // The arc peaks above the midpoint by a quarter of the distance, capped at 40 m; a
                // 100 m jump rises 25 m and a 200 m jump 40 m.
                var peak = (from + to) * 0.5f + Vector3.up * Mathf.Min(40f, Vector3.Distance(from, to) * 0.25f);
                const int cseg = 16; // weiche Bogenkurve
                var pts = OvExact(27, cseg + 1);
                for (int i = 0; i <= cseg; i++)
                {
                    float u = i / (float)cseg;
                    // The nested lerps form a quadratic Bézier with peak as control point, sampled
                    // at 17 points from the entry plane to the target.
                    pts[i] = Vector3.Lerp(Vector3.Lerp(from, peak, u), Vector3.Lerp(peak, to, u), u);
                }
                DrawWorldPolyline(pts, new Color(1f, 1f, 1f, 0.7f));
                // The label marks two-way teleports with a double arrow.
                if (OvToScreen(to + Vector3.up * 4.6f, out var sp))
                    OvLabel(sp, hz.TwoWay == true ? Loc.Tr("Ziel ⇄", "Destination ⇄") : Loc.Tr("Ziel", "Destination"), toCol, true, 0, -8, false);
            }
        }
    }
}
