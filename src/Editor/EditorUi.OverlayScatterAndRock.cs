/*
 * Draws the editor's in-scene overlays for scatter areas and rock tools: area outlines draped on
 * the ground, dot markers for each object, rings for painted stamps and brushes, and previews for
 * drilling, rooms and rock masses, each with a screen label. An area outline comes from a polygon
 * mask's flat x,z point list or from the center-and-size rectangle. OvAreaKey folds those same
 * inputs into one hash. Every circular ring goes through DrawWorldRing, which samples a closed
 * circle and passes it to DrawWorldPolyline. The rock previews read all their state from
 * EditorTools and pick colors and label text from it. The dot texture is made lazily and kept in
 * _ovDot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor;

partial class EditorUi
{
    /// <summary>
    /// Builds a 17/31 rolling hash over name, mode, center, size and polygon-mask points. Null
    /// parts add 0 or are skipped, int overflow wraps silently, and a sector mask adds nothing.
    /// </summary>
    static int OvAreaKey(ScatterSpec sc)
    {
        var h = 17;
        h = h * 31 + (sc.Name?.GetHashCode() ?? 0);
        h = h * 31 + (sc.Mode?.GetHashCode() ?? 0);
        if (sc.Center != null) foreach (var v in sc.Center) h = h * 31 + v.GetHashCode();
        if (sc.Size != null) foreach (var v in sc.Size) h = h * 31 + v.GetHashCode();
        var pts = MaskOf(sc, "ForgePolygonMask")?["points"] as JArray;
        if (pts != null) foreach (JToken jt in pts) h = h * 31 + ((float)jt).GetHashCode();
        return h;
    }

    // Kontur (über Boden geschmiegt) + Etiketten-Ankerpunkt.
    // Ohne Ecken (Sektor / custom) → null; Label am Zentrum.
    static Vector3[] OvOutlineOf(ScatterSpec sc, out Vector3 labelAt)
    {
        // All polygon corners take the center's height. Mask points are flat x,z pairs, so 6
        // values give the minimum of three corners, and an odd trailing value is dropped by the i
        // + 1 < Count test.
        var c = Build.TerrainBuilder.Vec(sc.Center);
        var baseCorners = new List<Vector3>();
        if (MaskOf(sc, "ForgePolygonMask")?["points"] is JArray pts && pts.Count >= 6)
            for (var i = 0; i + 1 < pts.Count; i += 2)
                baseCorners.Add(new Vector3((float)pts[i]!, c.y, (float)pts[i + 1]!));
        else if (MaskOf(sc, "ForgeSectorMask") == null && !string.Equals(sc.Mode, "custom", StringComparison.OrdinalIgnoreCase))
        {
            // The rectangle fallback needs Size to hold x and z extents. For example, Size [20,
            // 10] gives corners at ±10 in x and ±5 in z around the center.
            var hx = sc.Size[0] * 0.5f;
            var hz = sc.Size[1] * 0.5f;
            baseCorners.Add(c + new Vector3(-hx, 0, -hz));
            baseCorners.Add(c + new Vector3(hx, 0, -hz));
            baseCorners.Add(c + new Vector3(hx, 0, hz));
            baseCorners.Add(c + new Vector3(-hx, 0, hz));
        }
        // Only sector masks and custom mode end up here, because a taken polygon always has at
        // least three corners. The label then sits 3 above ground at the center.
        if (baseCorners.Count < 3)
        {
            labelAt = OvGround(c, 3f);
            return null;
        }
        var perim = 0f;
        for (var i = 0; i < baseCorners.Count; i++)
            perim += Vector3.Distance(baseCorners[i], baseCorners[(i + 1) % baseCorners.Count]);
        // Segment length grows with perimeter: perim / 400, clamped to 2–12 m. A 20×10 rectangle
        // (perimeter 60) gives 0.15, which clamps to 2 m, so its 20 m edge gets 10 samples. A 4000
        // m perimeter gives 10 m segments.
        var seg = Mathf.Clamp(perim / 400f, 2f, 12f);
        var outline = new List<Vector3>();
        var centroid = Vector3.zero;
        for (var i = 0; i < baseCorners.Count; i++)
        {
            var a = baseCorners[i];
            var b = baseCorners[(i + 1) % baseCorners.Count];
            centroid += a;
            // Each edge gets at least one step. Samples run from k = 0 up to but not including the
            // edge end, because that end is the next edge's first sample. Each sample is draped
            // 0.6 above ground.
            var steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / seg));
            for (var k = 0; k < steps; k++) outline.Add(OvGround(Vector3.Lerp(a, b, k / (float)steps), 0.6f));
        }
        // Repeats the first sample so the polyline closes.
        outline.Add(outline[0]);
        // The label anchor is the plain average of the corners, lifted 4 above ground.
        labelAt = OvGround(centroid / baseCorners.Count, 4f);
        return outline.ToArray();
    }

    // jedes Objekt des Bereichs als Marker — gedeckelt per Distanz
    // und Stride, ausgelassen hinter der Kamera.
    void OvAreaObjects(OvAreaInfo area, Color color)
    {
        // GUI.DrawTexture is only issued on repaint events. With no area objects or no camera,
        // nothing is drawn.
        if (area.Objects.Count == 0 || !IsRepaint || Camera == null || Camera.Cam == null) return;
        if (_ovDot == null) _ovDot = OvMakeDot();
        var cam = Camera.Cam;
        var camPos = cam.transform.position;
        // Integer division caps drawing near 800 dots. Under 1600 objects the stride is 1; 2500
        // objects give stride 3, which draws 834 dots.
        var stride = Mathf.Max(1, area.Objects.Count / 800); // Budget pro Frame
        var prev = GUI.color;
        GUI.color = color;
        for (var i = 0; i < area.Objects.Count; i += stride)
        {
            var p = area.Objects[i];
            // Skips objects farther than 900 m, comparing squared lengths to avoid a square root.
            if ((p - camPos).sqrMagnitude > 900f * 900f) continue;
            var sp = cam.WorldToScreenPoint(p + Vector3.up * 0.5f);
            // A point behind the camera projects with z ≤ 0 and would otherwise appear mirrored on
            // screen.
            if (sp.z <= 0f) continue;
            // Screen-point y counts up from the bottom while GUI y counts down, so y is flipped.
            // The dot is a 10-pixel square centered on the point.
            GUI.DrawTexture(new Rect(sp.x - 5, Screen.height - sp.y - 5, 10, 10), _ovDot);
        }
        GUI.color = prev;
    }

    static Texture2D OvMakeDot()
    {
        var t = new Texture2D(20, 20, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        t.filterMode = FilterMode.Bilinear;
        t.wrapMode = TextureWrapMode.Clamp;
        var px = new Color[400];
        const float c = 10f, r = 9f;
        for (var y = 0; y < 20; y++)
            for (var x = 0; x < 20; x++)
            {
                // Distance of each pixel's center from the texture center at (10, 10).
                var d = new Vector2(x + 0.5f - c, y + 0.5f - c).magnitude;
                // fill is an antialiased disc of radius 9, core a white disc of radius 6. For
                // example, d = 7.5 gives fill 1 and core 0, so that pixel is black at alpha 0.8,
                // part of the dark rim.
                var fill = Mathf.Clamp01(r - d + 0.5f);
                var core = Mathf.Clamp01(r - 3f - d + 0.5f);
                var col = Color.Lerp(new Color(0f, 0f, 0f, 1f), Color.white, core);
                col.a = fill * Mathf.Lerp(0.8f, 1f, core); // dunkler Rand
                px[y * 20 + x] = col;
            }
        t.SetPixels(px);
        t.Apply();
        return t;
    }

    void DrawWorldRing(Vector3 center, Vector3 normal, float radius, Color color, float width = 2f)
    {
        // A zero-length normal falls back to straight up.
        var n = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
        var axis = n;
        // Crosses with forward instead of up when the normal is nearly vertical, because a cross
        // product of near-parallel vectors collapses. right and fwd then span the ring's plane.
        var right = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
        var fwd = Vector3.Cross(n, right);
        var pts = OvExact(25, 41);
        // Writes 41 points from angle 0 to 2π, so point 40 repeats point 0 and closes the ring.
        for (var i = 0; i <= 40; i++)
        {
            var ang = i / 40f * Mathf.PI * 2f;
            pts[i] = center + (right * Mathf.Cos(ang) + fwd * Mathf.Sin(ang)) * radius;
        }
        DrawWorldPolyline(pts, color, width);
    }

    // gemalte Stempel der gewählten Streuung als Ringe (höchstens die letzten 400);
    // negativer Radius = radiert.
    void OvScatterStamps()
    {
        // Stamps show only when exactly one scatter is selected.
        if (!EditorSession.HasMap || EditorSession.Selection.Count != 1 || EditorSession.SelectedKind != ForgeTag.Kind.Scatter) return;
        var idx = EditorSession.SelectedIndex;
        var sc = idx >= 0 && idx < EditorSession.Map.Scatters.Count ? EditorSession.Map.Scatters[idx] : null;
        // Rock scatters and scatters for which PaintsObjects is true draw no stamp rings.
        if (sc?.Paint == null || sc.Rock != null || EditorSession.PaintsObjects(sc)) return;
        var paint = RockScatterPreview.PaintColor;
        var erase = new Color(Pal.Red.r, Pal.Red.g, Pal.Red.b, 0.8f);
        // Paint is a flat list of x, y, z, radius quadruples, and the loop starts at the last 400.
        // With Length 2000 (500 stamps), i starts at 100 × 4 = 400. A trailing partial quadruple
        // is ignored.
        for (var i = Mathf.Max(0, sc.Paint.Length / 4 - 400) * 4; i + 3 < sc.Paint.Length; i += 4)
        {
            // The sign carries paint versus erase, and the ring uses the absolute value. A zero
            // radius draws in the erase color.
            var r = sc.Paint[i + 3];
            DrawWorldRing(new Vector3(sc.Paint[i], sc.Paint[i + 1] + 0.15f, sc.Paint[i + 2]), Vector3.up,
                Mathf.Abs(r), r > 0f ? paint : erase, 1.5f);
        }
    }

    // Pinselring des Streu-Malwerkzeugs unter dem Mauszeiger.
    void OvScatterPaint(EditorTools tools)
    {
        if (tools.PaintHover is not Vector3 hp) return;
        // Shift is passed in to decide whether the brush currently erases.
        var erasing = tools.PaintErasing(EditorTools.Shift);
        var ring = erasing ? Pal.Red : RockScatterPreview.PaintColor;
        // The ring is lifted 0.1 along the surface normal so it sits just off the surface.
        DrawWorldRing(hp + tools.PaintNormal * 0.1f, tools.PaintNormal, tools.PaintRadius, ring, 2.5f);
        // The label sits just past the ring's rim along the normal.
        if (OvToScreen(hp + tools.PaintNormal * (tools.PaintRadius + 0.5f), out var sp))
            OvLabel(sp, (erasing ? Loc.Tr("Radieren", "Erase") : Loc.Tr("Malen", "Paint"))
                + " · " + UiNum(tools.PaintRadius) + " m",
                Color.white, true, yOff: -8f, outline: true);
    }

    // Fels-Werkzeuge: Pinselring, Bohrpfad mit Profilringen, Raum-Vorschau
    // (Frei / Box / Kugel) und Block-Entwurf.
    void OvRockTools(EditorTools tools)
    {
        var accent = Pal.Accent;
        // aim is computed before branching but is only used by the drill and room previews below.
        var aim = tools.DrillTarget(tools.LastRay);

        // Fels-Formen bauen (Block/Kugel)
        if (tools.Current == EditorTools.Tool.RockMass) { OvRockMassDraft(tools); return; }
        if (tools.Current == EditorTools.Tool.RockBrush)
        {
            if (tools.HoverPoint is not Vector3 bh) return;
            // Pinsel-Aktion: Farbe = was passiert (abtragen/senken rot, glätten
            // hellblau, sonst Akzent), Wirkungsbereich als Ring, bei Heben/Senken die Höhe als Senkrechte.
            var bm = tools.EffectiveBrush(EditorTools.Shift);
            var lift = EditorTools.IsLift(bm);
            // Red for carving and lowering, light blue for smoothing, accent for everything else.
            var ring = bm is EditorTools.RockBrushMode.Sub or EditorTools.RockBrushMode.Lower ? Pal.Red
                : bm == EditorTools.RockBrushMode.Smooth ? new Color(0.5f, 0.8f, 1f) : accent;
            DrawWorldRing(bh + tools.HoverNormal * 0.1f, tools.HoverNormal, tools.RockBrushRadius, ring, 2f);
            if (lift)
            {
                DrawWorldRing(bh + tools.HoverNormal * 0.1f, tools.HoverNormal, tools.RockBrushRadius * 0.5f,
                    new Color(ring.r, ring.g, ring.b, 0.45f), 1.5f);
                var sign = bm == EditorTools.RockBrushMode.Lower ? -1f : 1f;
                // The drawn height is at least 0.5 and runs along the hover normal, downward for
                // Lower. The label still shows the raw RockLiftHeight.
                var h = Mathf.Max(0.5f, tools.RockLiftHeight) * sign;
                DrawWorldPolyline([bh, bh + tools.HoverNormal * h], ring, 2.5f);
            }
            // The profile name is added only for non-lift, non-smooth modes and only when a
            // profile is set.
            if (OvToScreen(bh + Vector3.up * (tools.RockBrushRadius + 0.5f), out var bp))
                OvLabel(bp, EditorTools.RockBrushName(bm)
                    + (lift ? " · " + UiNum(tools.RockLiftHeight) + " m " + Loc.Tr("je Strich", "per stroke")
                        : bm != EditorTools.RockBrushMode.Smooth && tools.RockProfile != null
                            ? " · " + RockBuilder.Profiles.Label(tools.RockProfile) : "")
                    + " · " + UiNum(tools.RockBrushRadius) + " m",
                    Color.white, true, yOff: -8f, outline: true);
            return;
        }
        if (aim is not Vector3 p) return;

        var drillColor = accent;
        // Camera forward orients the ring of a lone drill point, with world forward as the
        // fallback.
        var cam = tools.Camera != null && tools.Camera.Cam != null
            ? tools.Camera.Cam.transform.forward : Vector3.forward;
        string intoLabel = null;
        // A negative depth means the preview center lies inside rock. reach separates the cases:
        // with reach 3, d = -5 is fully inside (accent), d = -1 opens to the face (teal), d = 1
        // cuts the face (teal) and d = 4 hits nothing (muted).
        if (tools.PreviewDepth is float d)
        {
            var reach = tools.PreviewReach;
            if (d <= -reach)
            {
                intoLabel = Loc.Tr($"ganz im Fels · Mitte {UiNum(-d)} m tief", $"fully inside the rock · center {UiNum(-d)} m deep");
            }
            else if (d < 0f)
            {
                intoLabel = Loc.Tr($"im Fels, öffnet sich zur Wand · Mitte {UiNum(-d)} m tief", $"inside, opens to the face · center {UiNum(-d)} m deep");
                drillColor = Pal.Teal;
            }
            else if (d < reach)
            {
                intoLabel = Loc.Tr($"vor dem Fels – schneidet die Wand an ({UiNum(d)} m davor)", $"in front of the rock – cuts into the face ({UiNum(d)} m away)");
                drillColor = Pal.Teal;
            }
            else
            {
                intoLabel = Loc.Tr($"vor dem Fels – trifft nichts ({UiNum(d)} m davor)", $"in front of the rock – hits nothing ({UiNum(d)} m away)");
                drillColor = Pal.Muted;
            }
        }
        else if (tools.Current == EditorTools.Tool.RockRoom && tools.Room != EditorTools.RoomShape.Free)
        {
            intoLabel = Loc.Tr("keine Felsmasse hier", "no rock mass here");
            drillColor = Pal.Muted;
        }

        string label;
        if (tools.Current == EditorTools.Tool.Drill)
        {
            // Placed points plus the live aim point. The path line needs at least two points.
            var pts = new List<Vector3>(tools.DrillPoints) { p };
            if (pts.Count > 1) DrawWorldPolyline(pts.ToArray(), drillColor, 3f);
            var guide = new Color(drillColor.r, drillColor.g, drillColor.b, 0.55f);
            for (var i = 0; i < pts.Count; i++)
            {
                // Each ring faces toward the next point. The last ring uses the incoming
                // direction, and a single point uses camera forward. The last ring is white to
                // mark the aim.
                var dir = i + 1 < pts.Count ? pts[i + 1] - pts[i] : i > 0 ? pts[i] - pts[i - 1] : cam;
                OvProfileRing(pts[i], dir, tools.DrillRadius, tools.RockProfile,
                    i == pts.Count - 1 ? Color.white : drillColor, 2.5f);
                if (i + 1 < pts.Count)
                {
                    var total = (pts[i + 1] - pts[i]).magnitude;
                    // Guide rings every 2 m, stopping 0.5 short of the segment end to avoid the
                    // next point's ring. For total 7 they fall at 2, 4 and 6; for total 2.4 none
                    // are drawn.
                    for (float step = 2f; step < total - 0.5f; step += 2f)
                        OvProfileRing(Vector3.Lerp(pts[i], pts[i + 1], step / total), dir,
                            tools.DrillRadius, tools.RockProfile, guide, 1.5f);
                }
            }
            label = Loc.Tr("Bohren " + Build.RockBuilder.Profiles.Label(tools.RockProfile)
                  + " · " + UiNum(tools.DrillDepth) + " m vor der Kamera · Radius " + UiNum(tools.DrillRadius)
                  + " m · " + tools.DrillPoints.Count + " Punkt(e) · Enter bohrt",
                $"Drill {Build.RockBuilder.Profiles.Label(tools.RockProfile)} · {UiNum(tools.DrillDepth)} m ahead · radius {UiNum(tools.DrillRadius)} m · {tools.DrillPoints.Count} point(s) · Enter drills");
        }
        else
        {
            if (tools.Room == EditorTools.RoomShape.Free)
            {
                // The cursor point is flattened to the first point's height so the free outline
                // stays level.
                var pts = new List<Vector3>(tools.RoomPoints) { tools.RoomPoints.Count > 0 ? new Vector3(p.x, tools.RoomPoints[0].y, p.z) : p };
                DrawWorldPolyline(pts.ToArray(), drillColor, 3f);
                // From three points on, a dimmer edge shows how the loop would close.
                if (pts.Count > 2) DrawWorldPolyline(OvPts(pts[^1], pts[0]), new Color(drillColor.r, drillColor.g, drillColor.b, 0.5f));
                foreach (var v in tools.RoomPoints) DrawWorldCircle(v, 0.8f, drillColor);
            }
            else if (tools.Room == EditorTools.RoomShape.Box)
                DrawWorldBox(new Bounds(p, new Vector3(tools.RoomSize, tools.RoomHeight, tools.RoomSize)), drillColor);
            else
                DrawWorldSphere(p, tools.RoomSize * 0.5f, drillColor);
            label = Loc.Tr("Raum " + EditorTools.RoomShapeName(tools.Room) + " · Tiefe " + UiNum(tools.DrillDepth) + " m · ",
                    $"Room {EditorTools.RoomShapeName(tools.Room)} · depth {UiNum(tools.DrillDepth)} m · ")
                + (tools.Room == EditorTools.RoomShape.Free
                    ? Loc.Tr("Höhe " + UiNum(tools.RoomHeight) + " m", "height " + UiNum(tools.RoomHeight) + " m")
                    : UiNum(tools.RoomSize) + " m");
        }
        if (intoLabel != null) label += "\n" + intoLabel;
        if (OvToScreen(p + Vector3.up * 1.5f, out var sp))
            OvLabel(sp, label, Color.white, true, yOff: -10f, outline: true);
    }

    // Ring einer Bohrstelle: mit ausgesuchtem Felsprofil als dessen
    // Querschnitt, sonst als Kreis.
    void OvProfileRing(Vector3 center, Vector3 dir, float radius, string profile, Color color, float width)
    {
        // Without a profile, the ring is a plain circle facing along dir.
        if (profile == null)
        {
            DrawWorldRing(center, dir, radius, color, width);
            return;
        }
        DrawWorldPolyline(RockBuilder.Profiles.Outline(profile, center, dir, radius, 48), color, width);
    }

    void OvRockMassDraft(EditorTools tools)
    {
        var accent = Pal.Accent;
        List<Vector3> outline = null;
        // Stage 2 means the height is being set, so the outline comes fixed from RockOutline.
        if (tools.RockDrawStage == 2)
        {
            // Höhe steht: die Kontur liegt fest
            outline = tools.RockOutline;
        }
        else if (tools.Shape == EditorTools.DrawShape.Free)
        {
            // A free shape only shows its points in progress, closed once more than two exist, and
            // returns without a label.
            if (tools.AreaPoints.Count > 0)
            {
                var fp = tools.FreePoints(true);
                DrawDrapedPolyline(fp, accent, fp.Count > 2, 5f);
                foreach (var v in tools.AreaPoints) DrawWorldCircle(Drape(v, 0.8f), 1.2f, accent);
            }
            else if (tools.HoverPoint is Vector3 hp) DrawWorldCircle(hp, 1.2f, accent);
            return;
        }
        else if (tools.DrawStart is Vector3 a && tools.HoverPoint is Vector3 b)
            outline = tools.DraftOutline(a, b, EditorTools.Shift);
        else
        {
            if (tools.HoverPoint is Vector3 hov) DrawWorldCircle(hov, 1.2f, accent);
            return;
        }

        if (outline == null || outline.Count < 2) return;
        DrawDrapedPolyline(outline, accent, true, 5f);
        // The bounding-box spans feed the label. The anchor is the box's bottom center.
        var spanX = outline.Max(p => p.x) - outline.Min(p => p.x);
        var spanZ = outline.Max(p => p.z) - outline.Min(p => p.z);
        var anchor = new Vector3((outline.Max(p => p.x) + outline.Min(p => p.x)) * 0.5f,
            outline.Min(p => p.y),                                   // unten ansetzen
            (outline.Max(p => p.z) + outline.Min(p => p.z)) * 0.5f);

        var label = (tools.RockSphereNow ? Loc.Tr("Kugel", "Sphere") : EditorTools.ShapeName(tools.Shape))
            + " · " + OvSize(spanX, spanZ);
        // An ellipsoid preview draws three axis ellipses around a center half the height above
        // RockGroundY. For spanX 10, spanZ 6 and h 4, the semi-axes are 5, 3 and 2, centered 2
        // above ground.
        if (tools.RockDrawStage == 2 && tools.RockSphereNow)
        {
            var h = tools.RockDrawHeight;
            var c = new Vector3(anchor.x, tools.RockGroundY + h * 0.5f, anchor.z);
            DrawWorldPolyline(OvEllipse(c, Vector3.right, spanX * 0.5f, Vector3.forward, spanZ * 0.5f), accent, 2.5f);
            DrawWorldPolyline(OvEllipse(c, Vector3.right, spanX * 0.5f, Vector3.up, h * 0.5f), accent, 2f);
            DrawWorldPolyline(OvEllipse(c, Vector3.forward, spanZ * 0.5f, Vector3.up, h * 0.5f), accent, 2f);
            label = Loc.Tr("Kugel · " + UiNum(spanX, "0") + " × " + UiNum(h) + " × " + UiNum(spanZ, "0") + " m · klicken setzt",
                "Sphere · " + UiNum(spanX, "0") + " × " + UiNum(h) + " × " + UiNum(spanZ, "0") + " m · click to place");
            // Raises the label anchor by the height so it sits above the shape.
            anchor = new Vector3(anchor.x, anchor.y + h, anchor.z);
        }
        else if (tools.RockDrawStage == 2)
        {
            var h = tools.RockDrawHeight;
            // The top outline sits at RockGroundY + h and is closed by repeating its first point.
            var top = outline.Select(p => new Vector3(p.x, tools.RockGroundY + h, p.z)).ToList();
            top.Add(top[0]);
            DrawWorldPolyline(top.ToArray(), accent, 2.5f);                              // Oberseite
            // Draws about eight vertical edges: 40 outline points give a step of 5. Under 16
            // points, the step is 1 and every point gets an edge.
            var vstep = Mathf.Max(1, outline.Count / 8);                                 // ein paar runterhängende Kanten
            for (var i = 0; i < outline.Count; i += vstep)
                DrawWorldPolyline(OvPts(new Vector3(outline[i].x, tools.RockGroundY, outline[i].z),
                    new Vector3(outline[i].x, tools.RockGroundY + h, outline[i].z)),
                    new Color(accent.r, accent.g, accent.b, 0.6f));
            label = Loc.Tr("Felsmasse · " + UiNum(spanX, "0") + " × " + UiNum(h) + " × " + UiNum(spanZ, "0") + " m · klicken setzt",
                "Rock mass · " + UiNum(spanX, "0") + " × " + UiNum(h) + " × " + UiNum(spanZ, "0") + " m · click to place");
            anchor = new Vector3(anchor.x, anchor.y + h, anchor.z);
        }
        if (OvToScreen(anchor + Vector3.up * 1.5f, out var sp))
            OvLabel(sp, label, Color.white, true, yOff: -8f, outline: true);
    }
}
