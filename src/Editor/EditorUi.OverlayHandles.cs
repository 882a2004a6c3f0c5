/*
 * Draws the editor's on-screen aids over the 3D scene each frame: zone outlines with face handles,
 * rotation rings, move axes, the work plane grid, carry and dock guides, tornado ranges and
 * selection boxes. Most methods read their live state from an EditorTools instance and return
 * early unless the current tool or selection calls for them. Line points are written into reusable
 * Vector3 buffers from OvExact, keyed by a slot number and a length. As a result, a returned array
 * is only valid until the next request for the same slot and length. Box and axis drawing switches
 * to a gravity-aligned frame through OvGravityFrame when planets exist and the camera follows
 * gravity.
 */
using System;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor;

// Zeichnet über die 3D-Szene: Zonen, Griffe, Rotationsringe, Achsen,
// Arbeitsebene, Tragelot, Andockkanten, Tornado-Reviere und Auswahlboxen.

internal sealed partial class EditorUi
{
    // Rechteck oder gespeicherter Umriss der Zone, geschlossen, im Puffer des Slots.
    private static Vector3[] OvZoneRing(HazardSpec hz, Vector3 center, Vector3 size, int slot = 0)
    {
        Quaternion yaw = HazardBuilder.YawOf(hz);
        // A stored outline is read as flat x,z pairs, so at least six floats means at least three
        // points. Any trailing odd value is ignored. For example, 8 floats give n = 4 points and a
        // 5-entry closed ring.
        if (hz.Outline != null && hz.Outline.Length >= 6)
        {
            // Der gespeicherte Umriss — Punkt für Punkt, ungeglättet.
            int n = hz.Outline.Length / 2;
            // The ring gets one extra slot so the last point can repeat the first.
            var ring = OvExact(slot, n + 1);
            for (int i = 0, k = 0; i + 1 < hz.Outline.Length; i += 2, k++)
                ring[k] = center + yaw * new Vector3(hz.Outline[i], 0f, hz.Outline[i + 1]);
            ring[n] = ring[0]; // zum Schließen
            return ring;
        }
        // Without a usable outline, the ring is the footprint rectangle from half the x and z
        // sizes, turned by the zone's yaw and closed with a fifth point.
        float hx = size.x * 0.5f, hz2 = size.z * 0.5f;
        var solid = OvExact(slot, 5);
        solid[0] = center + yaw * new Vector3(-hx, 0f, -hz2);
        solid[1] = center + yaw * new Vector3(hx, 0f, -hz2);
        solid[2] = center + yaw * new Vector3(hx, 0f, hz2);
        solid[3] = center + yaw * new Vector3(-hx, 0f, hz2);
        solid[4] = solid[0];
        return solid;
    }

    // Wiederverwendete Puffer je Slot und Länge — kein Müll pro Frame.
    private static Vector3[] OvExact(int slot, int len)
    {
        // The slot is packed above the length, so slot 9 with length 5 gives key 9 × 65536 + 5 =
        // 589829. Each distinct slot and length pair therefore keeps its own array.
        int key = slot * 65536 + len;
        if (!OvExactPool.TryGetValue(key, out var buf))
        {
            // Once more than 512 shapes have been pooled, the whole pool is dropped and arrays are
            // allocated again on demand. Arrays handed out earlier stay usable by their holders
            // but are no longer reused.
            if (OvExactPool.Count > 512) OvExactPool.Clear(); // Formen wechseln
            OvExactPool[key] = buf = new Vector3[len];
        }
        return buf;
    }

    // Verschobene Kopie einer Linie im eigenen Puffer-Slot.
    private static Vector3[] OvShift(Vector3[] src, Vector3 by)
    {
        // Every call shares slot 9, so the result is overwritten by the next OvShift of the same
        // length. A caller must draw each shifted line before shifting again.
        var p = OvExact(9, src.Length);
        for (int i = 0; i < src.Length; i++) p[i] = src[i] + by;
        return p;
    }

    // Effekt-Zone: Ring unten und oben, Verbindungsstreben; bei Einzelwahl
    // die Seitengriffe, am gezogenen Griff das Maß.
    private void OvEffectZone(HazardSpec hz, EditorTools tools)
    {
        // Sphere-shaped zones take a separate path and never reach the box ring below.
        if (HazardBuilder.IsSphereZone(hz)) { OvEffectZoneSphere(hz, tools); return; }
        var center = TerrainBuilder.Vec(hz.Pos);
        var size = TerrainBuilder.Vec(hz.Size);
        var ring = OvZoneRing(hz, center, size);
        // The ring lies at the zone centre's height, so shifting it down and up by half the height
        // gives the bottom and top outlines.
        var lift = Vector3.up * (size.y * 0.5f);
        // The bottom ring is drawn thicker (2.5) than the top. The top is shifted only after the
        // bottom has been drawn, because both share OvShift's buffer.
        DrawWorldPolyline(OvShift(ring, -lift), OvZoneCyan, 2.5f);
        DrawWorldPolyline(OvShift(ring, lift), OvZoneCyan);
        // This spreads at most about eight struts over the distinct ring points. A rectangle (4
        // points) gets step 1 and four struts, while a 20-point outline gets step 2 and ten
        // struts.
        int step = Mathf.Max(1, (ring.Length - 1) / 8);
        for (int i = 0; i < ring.Length - 1; i += step)
            DrawWorldPolyline(OvPts(ring[i] - lift, ring[i] + lift), OvZoneCyan);

        // By operator precedence this returns when the selection isn't exactly one item, or when
        // the tool is none of Edit, Move and Scale and no zone drag is running.
        if (EditorSession.Selection.Count != 1
            || tools.Current != EditorTools.Tool.Edit
               && tools.Current != EditorTools.Tool.Move
               && tools.Current != EditorTools.Tool.Scale
               && !tools.ZoneDragging)
            return;
        var faces = EditorTools.ZoneFaces(hz, out _);
        int drag = tools.ZoneDragFace;
        for (int i = 0; i < faces.Length; i++)
        {
            if (!OvToScreen(faces[i], out var sp)) continue;
            bool active = tools.ZoneFaceHover == i || drag == i;
            OvSquare(sp, active ? 16f : 11f, active ? Color.white : OvZoneCyan);
            if (drag != i) continue;
            // Faces come in pairs per axis, so i / 2 maps faces 0–1 to width (x), 2–3 to height
            // (y) and 4–5 to depth (z). Unlike the sphere and prim handles, only the dragged face
            // shows its measurement, not a hovered one.
            float val = i / 2 == 0 ? size.x : i / 2 == 1 ? size.y : size.z;
            string name = i / 2 == 0 ? Loc.Tr("Breite", "Width") : i / 2 == 1 ? Loc.Tr("Höhe", "Height") : Loc.Tr("Tiefe", "Depth");
            OvLabel(sp + new Vector2(0f, -22f), name + " " + UiNum(val, "0.##") + " m", Color.white);
        }
    }

    // Kugel-Zone: Drahtkugel um den Radius (Durchmesser ÷ 2), dazu die Griffe
    // wie bei OvEffectZone, mit Radiusangabe am aktiven Griff.
    private void OvEffectZoneSphere(HazardSpec hz, EditorTools tools)
    {
        var c = TerrainBuilder.Vec(hz.Pos);
        // The stored diameter is halved, so a diameter of 10 gives a 5 m wire sphere and a "Radius
        // 5 m" label.
        float radius = HazardBuilder.SphereDiameter(hz) * 0.5f;
        OvSphereWire(c, radius, Camera.Cam.transform.position, OvZoneCyan, 2.5f, true);

        if (EditorSession.Selection.Count != 1
            || tools.Current != EditorTools.Tool.Edit
               && tools.Current != EditorTools.Tool.Move
               && tools.Current != EditorTools.Tool.Scale
               && !tools.ZoneDragging)
            return;
        var faces = EditorTools.ZoneFaces(hz, out _);
        int drag = tools.ZoneDragFace;
        for (int i = 0; i < faces.Length; i++)
        {
            if (!OvToScreen(faces[i], out var sp)) continue;
            bool active = tools.ZoneFaceHover == i || drag == i;
            OvSquare(sp, active ? 16f : 11f, active ? Color.white : OvZoneCyan);
            // Every face of a sphere changes the same radius, so the label shows on a hovered face
            // as well as a dragged one.
            if (active)
                OvLabel(sp + new Vector2(0f, -22f), Loc.Tr("Radius ", "Radius ") + UiNum(radius, "0.##") + " m", Color.white);
        }
    }

    // Seitengriffe des gewählten Prim-Stücks, am aktiven Griff das Maß.
    private void OvPrimHandles(EditorTools tools, Color accent)
    {
        if (tools.Current != EditorTools.Tool.Edit
            && tools.Current != EditorTools.Tool.Scale
            && tools.Current != EditorTools.Tool.Move
            && !tools.PrimDragging) return;
        // Both the selected prim and its local box must resolve. Otherwise nothing is drawn, even
        // when a prim tool is active.
        if (!EditorTools.SelectedPrim(out _, out var p, out var go)
            || !EditorTools.PrimLocalBox(go, out var the, out var half)) return;
        var faces = EditorTools.PrimFaces(go, the, half, out _);
        int drag = tools.PrimDragFace;
        var dims = EditorTools.PrimDims(p);
        for (int i = 0; i < faces.Length; i++)
        {
            // A face with NaN in x is skipped entirely. Faces that project off screen are skipped
            // as well.
            if (float.IsNaN(faces[i].x) || !OvToScreen(faces[i], out var sp)) continue;
            bool active = tools.PrimFaceHover == i || drag == i;
            OvSquare(sp, active ? 16f : 11f, active ? Color.white : accent);
            if (!active) continue;
            // The label uses the prim's dimensions from PrimDims, not the box half-extents used
            // for placing the handles.
            int axis = i / 2;
            float val = axis == 0 ? dims.x : axis == 1 ? dims.y : dims.z;
            string label = axis == 0 ? Loc.Tr("Breite", "Width") : axis == 1 ? Loc.Tr("Höhe", "Height") : Loc.Tr("Tiefe", "Depth");
            OvLabel(sp + new Vector2(0f, -22f), label + " " + UiNum(val, "0.##") + " m", Color.white);
        }
    }

    // Rotationsringe: ohne Ziehen alle verfügbaren Achsen (angefahrene heller
    // und dicker); beim Ziehen Skala, Startstrich, aktueller Winkel und Wert.
    private void OvRotateRings(EditorTools tools)
    {
        // Rings need active tools and an origin. A negative RingDragAxis means no ring is being
        // dragged.
        if (tools == null || !tools.RingsActive) return;
        var rring = tools.RingOrigin;
        if (rring == null) return;
        float rr = tools.RingRadius(rring.Value);
        int ra = tools.RingDragAxis;
        if (ra < 0)
            for (int a = 0; a < 3; a++)
            {
                if (!tools.RingAvailable(a)) continue;
                bool on = tools.RingHover == a;
                Color col = OvAxis(a);
                // Each available ring is a 72-segment circle. The hovered one is blended 45%
                // toward white and drawn at width 4 instead of 2.5.
                DrawWorldPolyline(tools.RingPoints(rring.Value, a, rr, 72), on ? Color.Lerp(col, Color.white, 0.45f) : col, on ? 4f : 2.5f);
            }
        else
        {
            // Volle 360°, Striche alle 5°, länger alle 15° und 45°.
            DrawWorldPolyline(tools.RingPoints(rring.Value, ra, rr, 72), Color.white, 2.5f);
            // Ticks are spread by rotating the drag's start direction around the dragged ring's
            // axis, so the 0° tick always sits at the point where the drag began.
            var axis = tools.RingAxis(ra, rring.Value);
            var start = tools.RingStartDir;
            for (int d = 0; d < 360; d += 5)
            {
                var dir = Quaternion.AngleAxis(d, axis) * start;
                // Tick length is set by its inner start: every 5° starts at 95% of the radius,
                // every 15° at 91%, and every 45° at 86% with a thicker stroke. The most specific
                // rule wins, so 90° counts as a 45° tick.
                float f = d % 45 == 0 ? 0.86f : d % 15 == 0 ? 0.91f : 0.95f;
                DrawWorldPolyline(OvPts(rring.Value + dir * (rr * f), rring.Value + dir * rr),
                    Color.white, d % 45 == 0 ? 2.5f : 1.5f);
            }
            var cur = Quaternion.AngleAxis(tools.RingAngle, axis) * start;
            // This half-transparent reference line from 30% of the radius outward marks the
            // starting angle.
            DrawWorldPolyline(OvPts(rring.Value + start * (rr * 0.3f), rring.Value + start * rr),
                new Color(1, 1, 1, 0.5f), 2f);
            // The current-angle line reaches past the ring to 108% in the axis colour, and the
            // value label sits further out at 115%. The axis letter comes from indexing "XYZ" with
            // the axis number.
            DrawWorldPolyline(OvPts(rring.Value, rring.Value + cur * (rr * 1.08f)), OvAxis(ra), 3f);
            if (OvToScreen(rring.Value + cur * (rr * 1.15f), out var sp))
                OvLabel(sp, $"{"XYZ"[ra]}: {UiNum(tools.RingAngle, "0.##")}°", Color.white);
        }
    }

    /// <summary>
    /// In the Dock tool with a terrain piece selected, this outlines the edges of every other
    /// terrain piece in green. The hovered edge (matched by both piece index and edge index) is
    /// drawn white, doubled 0.4 m higher and labelled with the target's id.
    /// </summary>
    private void OvDock(EditorTools tools)
    {
        if (tools.Current != EditorTools.Tool.Dock
            || EditorSession.SelectedKind != ForgeTag.Kind.Terrain) return;
        var map = EditorSession.Map;
        for (int i = 0; i < map.Terrain.Count; i++)
        {
            // The selected piece itself is skipped, so its own edges are never offered as docking
            // targets.
            if (i == EditorSession.SelectedIndex) continue;
            var edges = TerrainDock.EdgesOf(map.Terrain[i]);
            for (int e = 0; e < edges.Length; e++)
            {
                bool lit = i == tools.DockHoverPiece && e == tools.DockHoverEdge;
                // Edge endpoints are the centre plus and minus the direction times the half
                // length.
                var a = edges[e].Center - edges[e].Direction * edges[e].HalfLength;
                var b = edges[e].Center + edges[e].Direction * edges[e].HalfLength;
                DrawWorldPolyline(OvPts(a, b), lit ? Color.white : Pal.Green);
                if (lit)
                {
                    DrawWorldPolyline(OvPts(a + Vector3.up * 0.4f, b + Vector3.up * 0.4f), Color.white);
                    if (OvToScreen(edges[e].Center, out var sp))
                        OvLabel(sp, Loc.Tr("an „" + map.Terrain[i].Id + "“ andocken", "dock to “" + map.Terrain[i].Id + "”"), Color.white, bg: true, dy: -16f);
                }
            }
        }
    }

    // Kantengriffe am gewählten Terrain-Stück (Bearbeiten/Verschieben), die
    // angefahrene Kante weiß mit Hinweis; beim Ziehen die Vorschau samt Text.
    private void OvEdgeHandles(EditorTools tools)
    {
        // Handles are offered only in Edit or Move on a selected terrain piece and not during
        // another drag. The index check keeps Terrain[SelectedIndex] in range.
        if ((tools.Current == EditorTools.Tool.Edit
             || tools.Current == EditorTools.Tool.Move)
            && EditorSession.SelectedKind == ForgeTag.Kind.Terrain
            && EditorSession.SelectedIndex < EditorSession.Map.Terrain.Count
            && !tools.Dragging)
        {
            var edges = TerrainDock.EdgesOf(EditorSession.Map.Terrain[EditorSession.SelectedIndex]);
            for (int e = 0; e < edges.Length; e++)
            {
                if (!OvToScreen(edges[e].Center, out var sp)) continue;
                bool lit = e == tools.EdgeHover;
                OvSquare(sp, lit ? 14f : 10f, lit ? Color.white : Pal.Accent);
                // The usage hint appears only while an edge is hovered and no edge drag is under
                // way.
                if (lit && !tools.EdgeDragging)
                    OvLabel(sp, Loc.Tr("entlang des Stücks ziehen = vergrößern · abgewinkelt herausziehen = neues Stück",
                        "drag along the piece = resize · drag out at an angle = new piece"), Color.white, centered: false, dx: 14f, bg: true);
            }
        }
        // At least three preview points are required, because the label anchor uses index 2.
        if (tools.EdgeDragging && tools.EdgePreview != null && tools.EdgePreview.Length >= 3)
        {
            DrawWorldPolyline(tools.EdgePreview, Pal.Green);
            // The label sits midway between the first and third preview points.
            var mid = (tools.EdgePreview[0] + tools.EdgePreview[2]) * 0.5f;
            if (OvToScreen(mid, out var sp))
                OvLabel(sp, tools.EdgeLabel, Color.white, bg: true);
        }
    }

    // Arbeitsebene: 5-m-Raster um Zeiger bzw. Blickpunkt; liegt der Zeiger
    // auf der Ebene, das Lot zum Boden mit Höhenangabe.
    private void OvWorkPlane(EditorTools tools)
    {
        if (tools.WorkPlaneY == null) return;
        float y = tools.WorkPlaneY.Value;
        // The grid follows the pointer when there is a hover point. Otherwise it uses the ground
        // 30 m ahead of the camera.
        Vector3 focus = tools.HoverPoint ?? Camera.GroundAhead(30f);
        // The centre snaps to the nearest multiple of 5 m, so x = 12.4 becomes 10 and x = 13
        // becomes 15. The grid then stays still while the pointer moves inside a cell.
        float cx = Mathf.Round(focus.x / 5f) * 5f;
        float cz = Mathf.Round(focus.z / 5f) * 5f;
        var grid = new Color(OvPlaneCyan.r, OvPlaneCyan.g, OvPlaneCyan.b, 0.35f);
        // This gives 17 lines in each direction, 5 m apart and 80 m long, forming an 80 × 80 m
        // square at the plane's height.
        for (int i = -8; i <= 8; i++)
        {
            DrawWorldPolyline(OvPts(new Vector3(cx + i * 5f, y, cz - 40f), new Vector3(cx + i * 5f, y, cz + 40f)), grid);
            DrawWorldPolyline(OvPts(new Vector3(cx - 40f, y, cz + i * 5f), new Vector3(cx + 40f, y, cz + i * 5f)), grid);
        }
        if (tools.HoverPoint == null || !tools.HoverOnPlane) return;
        Vector3 p = tools.HoverPoint.Value;
        // NaN stands for "no ground found". In that case the drop line ends 5 m below the pointer
        // and the label leaves out the height above ground.
        float ground = EditorTools.GroundBelow(p, out var gy, -1) ? gy : float.NaN;
        var foot = new Vector3(p.x, float.IsNaN(ground) ? p.y - 5f : ground, p.z);
        var col = new Color(OvPlaneCyan.r, OvPlaneCyan.g, OvPlaneCyan.b, 0.9f);
        DrawWorldPolyline(OvPts(p, foot), col);
        DrawWorldRect(foot, 1f, 1f, col);
        if (OvToScreen(p, out var sp))
            OvLabel(sp, float.IsNaN(ground)
                ? Loc.Tr("Arbeitsebene " + UiNum(y, "0.#") + " m", "Work plane " + UiNum(y, "0.#") + " m")
                : Loc.Tr("Arbeitsebene " + UiNum(y, "0.#") + " m · " + UiNum(p.y - ground, "0.#") + " m über Boden",
                         "Work plane " + UiNum(y, "0.#") + " m · " + UiNum(p.y - ground, "0.#") + " m above ground"),
                OvPlaneCyan, centered: false, dx: OlIndent, bg: true);
    }

    // Tragen: Lot vom Zeiger zum Boden, Kreuz am Zeiger, Abstand und Höhe.
    private void OvCarry(EditorTools tools)
    {
        if (!tools.Carry || tools.HoverPoint == null
            || (tools.Current != EditorTools.Tool.Place && tools.Current != EditorTools.Tool.Move)) return;
        Vector3 p = tools.HoverPoint.Value;
        // Without ground below, the foot is put 5 m below the pointer, so the label then reads 5 m
        // above ground.
        var foot = new Vector3(p.x, EditorTools.GroundBelow(p, out var gy, -1) ? gy : p.y - 5f, p.z);
        DrawWorldPolyline(OvPts(p, foot), OvCarryPink);
        DrawWorldRect(foot, 1f, 1f, OvCarryPink);
        DrawWorldPolyline(OvPts(p + Vector3.left * 0.5f, p + Vector3.right * 0.5f), OvCarryPink);
        DrawWorldPolyline(OvPts(p + Vector3.back * 0.5f, p + Vector3.forward * 0.5f), OvCarryPink);
        if (OvToScreen(p, out var sp))
            OvLabel(sp, Loc.Tr("Tragen: " + UiNum(tools.CarryDistance, "0.#") + " m vor der Kamera · " + UiNum(p.y - foot.y, "0.#") + " m über Boden",
                               "Carrying: " + UiNum(tools.CarryDistance, "0.#") + " m ahead · " + UiNum(p.y - foot.y, "0.#") + " m above ground"),
                new Color(OvCarryPink.r, OvCarryPink.g, OvCarryPink.b, 1f), centered: false, dx: OlIndent, bg: true);
    }

    // Verschiebe-Achsen: die angefahrene bzw. gezogene doppelt und in Griff-Farbe.
    private void OvGizmo(EditorTools tools)
    {
        var origin = tools.GizmoOrigin;
        if (origin == null) return;
        float len = tools.GizmoLength(origin.Value);
        // The doubled line for a hot axis is offset by 2% of the Y gizmo axis. This makes the
        // hovered or dragged axis look thicker.
        Vector3 nudge = tools.GizmoAxis(1, origin.Value) * 0.02f;
        for (int a = 0; a < 3; a++)
        {
            bool hot = tools.AxisHover == a || tools.AxisDrag == a;
            Color col = hot ? OvHot : OvAxis(a);
            Vector3 tip = origin.Value + tools.GizmoAxis(a, origin.Value) * len;
            DrawWorldPolyline(OvPts(origin.Value, tip), col);
            // Only the hot axis is drawn twice and in OvHot colour. The others keep their axis
            // colour.
            if (hot) DrawWorldPolyline(OvPts(origin.Value + nudge, tip + nudge), col);
            if (OvToScreen(tip, out var sp))
            {
                OvSquare(sp, hot ? 14f : 10f, col);
                OvLabel(sp, OvAxisNames[a], col, centered: false, dx: 11f);
            }
        }
    }

    // Mittelgriff: Schatten, Knopf im Stil der Hauptknöpfe, Verschiebe-Symbol.
    private void OvCenterHandle(EditorTools tools)
    {
        var zero = tools.CenterHandle;
        if (zero == null || !OvToScreen(zero.Value, out var sp)) return;
        bool lit = tools.CenterHover || tools.Dragging;
        float size = lit ? 22f : 18f;
        var rect = new Rect(sp.x - size * 0.5f, sp.y - size * 0.5f, size, size);
        // The shadow is drawn 2 px larger on every side with a 55% black tint. The previous
        // GUI.color is then restored before the real button so the tint doesn't carry over to it.
        Color prev = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.55f);
        _primary.Draw(new Rect(rect.x - 2f, rect.y - 2f, size + 4f, size + 4f), GUIContent.none, false, false, false, false);
        GUI.color = prev;
        // The button shows as lit while hovered or while any drag is running.
        _primary.Draw(rect, GUIContent.none, lit, false, false, false);
        Icon(new Rect(rect.x + 3f, rect.y + 3f, size - 6f, size - 6f), IconId.Move, Pal.AccentInk);
    }

    // ---------------------------------------------------------------- Selektion
    // Kombinierte Renderer-Bounds eines Objekts samt Kindern.
    private Bounds? OvRendererBounds(GameObject go)
    {
        // Große Kindbäume: Ergebnis zwischenspeichern, solange Kinderzahl und
        // Matrix gleich bleiben und es jünger als OvBoundsMaxAge Frames ist.
        var tr = go.transform;
        int childCount = tr.childCount;
        int id = go.GetInstanceID();
        int frame = Time.frameCount;
        // Only roots with at least OvBoundsBigChildren children use the cache. Smaller ones are
        // measured every call.
        bool big = childCount >= OvBoundsBigChildren;
        Matrix4x4 local = tr.localToWorldMatrix;
        // A cached entry is reused only if the root's matrix and child count are unchanged and it
        // is younger than OvBoundsMaxAge frames. Movement of children alone doesn't invalidate it
        // within that age.
        if (big && _ovBoundsCache.TryGetValue(id, out var c)
                 && c.Item2 == childCount && c.Item1 == local
                 && frame - c.Item3 < OvBoundsMaxAge)
            return c.Item4;

        Bounds? result = null;
        var rs = OvRenderers;
        // The renderer list is a shared member filled in place and emptied again after use.
        go.GetComponentsInChildren<Renderer>(rs);
        // zwei Durchgänge: erst ohne Partikel und Trails; nur wenn dabei
        // nichts übrig bleibt, mit ihnen.
        for (int pass = 0; pass < 2 && result == null; pass++)
            for (int i = 0; i < rs.Count; i++)
            {
                var r = rs[i];
                // The outer loop ends as soon as pass 0 produced bounds. Particle and trail
                // renderers only count when the object has nothing else. With no renderers at all,
                // the result stays null.
                if (pass == 0 && (r is ParticleSystemRenderer || r is TrailRenderer))
                    continue;
                if (result == null)
                    result = r.bounds;
                else
                {
                    var merged = result.Value;
                    merged.Encapsulate(r.bounds);
                    result = merged;
                }
            }
        rs.Clear();

        if (big)
        {
            // The cache holds at most about 32 objects. Beyond that it is emptied rather than
            // trimmed.
            if (_ovBoundsCache.Count > 32) _ovBoundsCache.Clear();
            _ovBoundsCache[id] = (local, childCount, frame, result);
        }
        return result;
    }

    private void OvBoundsBox(Bounds? bounds, Color color, float grow = 0f)
    {
        if (bounds == null) return;
        var b = bounds.Value;
        // The size check is on the box diagonal, so a box with a diagonal of 1200 m or more isn't
        // drawn.
        if (grow > 0f) b.Expand(grow);
        // Unendliche oder riesige Bounds nicht zeichnen.
        if (b.size.magnitude < 1200f) DrawWorldBox(b, color);
    }

    // -------------------------------------------------- spezielle Overlays
    private void OvTornadoArea(HazardSpec hz)
    {
        Vector3 p = TerrainBuilder.Vec(hz.Pos);
        if (!PlanetTornado.RangeOf(hz, out var range))
        {
            // Kein Revier — nur ein Kreis um den Wirbel.
            DrawWorldCircle(p, 25f, OvFireOrange);
            return;
        }
        // The outline is pushed 0.6 m beyond the range radius, so it doesn't sit exactly on the
        // range's own edge.
        const float band = 0.6f;
        float r = range.Radius + band;
        var ring = _ovTornadoUv;
        ring.Clear();
        // Kind 0 is a circle of radius Arc in 72 steps, giving 73 points with the last equal to
        // the first. Kind 1 is a rectangle from Half. Any other kind uses the free polygon Poly.
        if (range.Kind == 0)
            for (int i = 0; i <= 72; i++)
            {
                float a = i * Mathf.PI * 2f / 72f;
                ring.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * range.Arc);
            }
        else
        {
            var loop = range.Kind == 1
                ? new[] { new Vector2(-range.Half.x, -range.Half.y), new Vector2(range.Half.x, -range.Half.y),
                          new Vector2(range.Half.x, range.Half.y), new Vector2(-range.Half.x, range.Half.y) }
                : range.Poly;
            for (int i = 0; i < loop.Length; i++)
            {
                var a = loop[i]; var b = loop[(i + 1) % loop.Length];
                // Kanten in Stücke von höchstens 4 m teilen.
                int n = Mathf.Clamp(Mathf.CeilToInt((b - a).magnitude / 4f), 1, 48);
                // Each edge adds its start and its interpolated points but not its end, which
                // becomes the next edge's start. For example, a 10 m edge gets ceil(10 / 4) = 3
                // pieces.
                for (int j = 0; j < n; j++) ring.Add(Vector2.Lerp(a, b, j / (float)n));
            }
            // Repeating the first corner closes the loop, since the edge loop never added the
            // final endpoint.
            ring.Add(loop[0]);
        }
        // Slot 29 keeps this buffer apart from the other overlay buffers. Its length follows the
        // point count.
        var path = OvExact(29, ring.Count);
        for (int i = 0; i < ring.Count; i++)
            path[i] = PlanetTornado.ToWorld(range, ring[i], r);
        // A wider half-transparent black line is drawn first so the orange line on top stands out
        // against any background.
        DrawWorldPolyline(path, new Color(0f, 0f, 0f, 0.5f), 4.5f);
        DrawWorldPolyline(path, OvFireOrange, 2.5f);
        // The label sits at the range centre, 3 m past the radius, and is skipped when that point
        // is off screen.
        if (!OvToScreen(PlanetTornado.ToWorld(range, Vector2.zero, range.Radius + 3f), out var lp)) return;
        // Schlüssel aus Form und Maß.
        int areaKey = range.Kind * 100000 + (range.Kind == 1
            ? Mathf.RoundToInt(range.Half.x * 2f) * 1000 + Mathf.RoundToInt(range.Half.y * 2f)
            : Mathf.RoundToInt(range.Arc));
        // The key combines kind and size: a 40 × 20 m rectangle gives 100000 + 40 × 1000 + 20 =
        // 140020, and a 30 m circle gives 30. A free polygon's key uses Arc, and its text doesn't
        // name a size.
        OvLabel(lp, Txt("tornado.area", areaKey, _ =>
            range.Kind == 1 ? Loc.Tr("Revier " + UiNum(range.Half.x * 2f, "0") + " × " + UiNum(range.Half.y * 2f, "0") + " m", "Range " + UiNum(range.Half.x * 2f, "0") + " × " + UiNum(range.Half.y * 2f, "0") + " m") :
            range.Kind == 2 ? Loc.Tr("Revier (frei)", "Range (free)") :
            Loc.Tr("Revier " + UiNum(range.Arc, "0") + " m", "Range " + UiNum(range.Arc, "0") + " m")), OvFireOrange);
    }

    // Eckenmodus: die gesetzten Ecken plus der Zeiger als Linie, ab drei
    // Punkten geschlossen; die erste Ecke weiß.
    private void OvTornadoCorners(EditorTools tools)
    {
        var dots = tools.TornadoCorners;
        // The hover point counts as a provisional last corner, so the line follows the pointer.
        int total = dots.Count + (tools.HoverPoint == null ? 0 : 1);
        if (total == 0) return;
        // One extra slot is reserved to close the loop only from three points on. For example, two
        // corners plus a hover point need 4 entries.
        var path = OvExact(30, total + (total >= 3 ? 1 : 0));
        // Each point is raised 0.6 along the gravity vector at that spot, so the line doesn't sink
        // into the ground.
        for (int i = 0; i < dots.Count; i++) path[i] = dots[i] + ForgeUp.GravityAt(dots[i]) * 0.6f;
        if (tools.HoverPoint != null)
            path[dots.Count] = tools.HoverPoint.Value + ForgeUp.GravityAt(tools.HoverPoint.Value) * 0.6f;
        if (total >= 3) path[total] = path[0];
        // A lone point forms no line and is only shown as a square.
        if (path.Length >= 2) DrawWorldPolyline(path, OvFireOrange, 2.5f);
        // Squares mark only the placed corners, never the hover point. The first corner is white,
        // so it can be recognised when closing the shape.
        for (int i = 0; i < dots.Count; i++)
            if (OvToScreen(path[i], out var sp))
                OvSquare(sp, 10f, i == 0 ? Color.white : OvFireOrange);
    }

    /// <summary>
    /// Draws three axis lines from the object's pivot, in a gravity frame when one applies.
    /// </summary>
    private void OvPivotAxes(GameObject go, Bounds? bounds)
    {
        Vector3 p = go.transform.position;
        // Axis length is a quarter of the bounds diagonal, clamped to 2–40 m. A 20 m diagonal
        // gives 5 m, and no bounds gives 2 m.
        float s = bounds != null ? Mathf.Clamp(bounds.Value.size.magnitude * 0.25f, 2f, 40f) : 2f;
        // Achsen im Schwerkraft-Rahmen, sonst weltachsig.
        Quaternion u = bounds != null && OvGravityFrame(bounds.Value, out var frame) ? frame : Quaternion.identity;
        DrawWorldPolyline(OvPts(p, p + u * Vector3.right * s), Pal.AxisX);
        DrawWorldPolyline(OvPts(p, p + u * Vector3.up * s), Pal.AxisY);
        DrawWorldPolyline(OvPts(p, p + u * Vector3.forward * s), Pal.AxisZ);
    }

    /// <summary>
    /// Outlines an object's bounds, optionally grown. It draws a turned box in the gravity frame
    /// when both that frame and OvFrameBox succeed. Otherwise it draws the world-aligned bounds.
    /// </summary>
    private void OvObjectBox(GameObject go, Bounds? bounds, Color color, float grow = 0f)
    {
        if (bounds == null) return;
        // Im Schwerkraft-Rahmen eine gedrehte Box; sonst die achsparallele.
        if (go != null && OvGravityFrame(bounds.Value, out var frame)
            && OvFrameBox(go, frame, out var c, out var se))
        {
            // The grow amount is added on both sides, so each size component grows by twice its
            // value. The 1200 m diagonal limit is applied after growing.
            se += Vector3.one * (grow * 2f);
            if (se.magnitude < 1200f) DrawWorldBox(c, frame, se, color, 2f);
            return;
        }
        OvBoundsBox(bounds, color, grow);
    }

    // Schwerkraft-Rahmen am Mittelpunkt der Bounds; ohne Planeten oder ohne
    // schwerkraftfolgende Kamera: false.
    private static bool OvGravityFrame(Bounds world, out Quaternion frame)
    {
        frame = Quaternion.identity;
        // Without planets, or with a camera that doesn't follow gravity, callers keep world axes.
        if (!ForgeEffectZone.HasPlanets || !EditorCamera.FollowsGravity) return false;
        Vector3 probe = world.center;
        // Near the planet centre, closer than half the extents' length or 1 m, whichever is
        // larger, no frame is used.
        if (ForgeEffectZone.PlanetCenter(probe, out var living)
            && (living - probe).magnitude < Mathf.Max(1f, world.extents.magnitude * 0.5f))
            return false; // zu nah am Planetenmittelpunkt
        frame = EditorTools.AxisFrame(probe);
        // An identity result from AxisFrame also counts as "no frame", so callers fall back to
        // world axes.
        return frame != Quaternion.identity;
    }
}
