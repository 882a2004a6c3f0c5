using System;
using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Editor;

sealed partial class EditorUi : MonoBehaviour
{
    string OvGameZoneLabel(LorviNex.Format.EffectSpec gm)
    {
        if (!_ovGameZoneText.TryGetValue(gm, out var c))
        {
            // The cache is emptied whole once it holds more than 256 zones, which keeps its size
            // bounded; the entries are simply rebuilt on the next frames they are drawn.
            if (_ovGameZoneText.Count > 256) _ovGameZoneText.Clear();
            _ovGameZoneText[gm] = c = new OvZoneText { Loc = -1 };
        }
        // The text is rebuilt when the language version or any input that goes into it changes.
        // Otherwise an edited kind, amount or team would keep showing the old label.
        if (c.Text == null
            || c.Loc != Loc.Version
            || !string.Equals(c.Kind, gm.Kind, StringComparison.Ordinal)
            || !c.Amount.Equals(gm.Amount)
            || c.Team != gm.Team)
        {
            c.Text = GameModeZoneLabel(gm);   // translated, so cached against the version — a reload must not keep the old language
            c.Loc = Loc.Version; c.Kind = gm.Kind; c.Amount = gm.Amount; c.Team = gm.Team;
        }
        return c.Text;
    }

    /// <summary>A sky zone's overlay label, built once per band instead of once per frame it is drawn.</summary>
    string OvSkyLabel(LorviNex.Format.HazardSpec hz, int index)
    {
        if (!_ovSkyText.TryGetValue(hz, out var c))
        {
            if (_ovSkyText.Count > 256) _ovSkyText.Clear();
            _ovSkyText[hz] = c = new OvZoneText { Loc = -1 };
        }
        // The index is part of the check because the sky name is built from both the hazard and
        // its band index.
        if (c.Text == null || c.Loc != Loc.Version || !string.Equals(c.Group, hz.Group, StringComparison.Ordinal) || c.Index != index)
        {
            c.Text = Loc.Tr("Himmel: " + SkyZoneName(hz, index), "Sky: " + SkyZoneName(hz, index));
            c.Loc = Loc.Version; c.Group = hz.Group; c.Index = index;
        }
        return c.Text;
    }

    /// <summary>
    /// A label above the ball's preview spot: the kick-off point while a kick-off zone is set, otherwise the halfway point between the goals.
    /// </summary>
    void OvBallPreview(EditorTools tools)
    {
        var ball = LorviNex.Teams.MatchBall.PreviewPosition;
        // The label sits half the ball's size plus 0.8 above the preview spot, which puts it just
        // over the ball's top. Nothing is drawn when there is no preview or the point is off
        // screen.
        if (!ball.HasValue || !OvToScreen(ball.Value + Vector3.up * (LorviNex.Teams.MatchBall.Rules.Size * 0.5f + 0.8f), out var bq)) return;
        bool kickoff = EditorSession.KickoffZoneIndex() >= 0;
        var col = tools.BallPreviewHover ? Color.white : OvGameZoneOrange;   // orange at rest, white while hovered
        OvLabel(bq, kickoff ? Loc.Tr("Ball · Anstoß", "Ball · kick-off") : Loc.Tr("Ball · Mitte zwischen den Toren · klicken = Anstoßpunkt setzen", "Ball · halfway between the goals · click = set kick-off spot"), col, true);
    }

    /// <summary>The swatch for a palette colour: the colour itself where it is bright enough, otherwise its hue lifted to a legible brightness.</summary>
    static Color OvLift(Color c)
    {
        Color.RGBToHSV(c, out var h, out var s, out var v);
        // Dark colours keep their hue, with saturation capped at 0.7, and get a brightness of 0.55
        // + v·0.3. For example v = 0.2 gives 0.61, and v just under 0.55 gives about 0.71, so a
        // lifted swatch never ends up darker than 0.55.
        return v >= 0.55f ? c : Color.HSVToRGB(h, Mathf.Min(s, 0.7f), 0.55f + v * 0.3f);
    }

    void OvMarkers()
    {
        var markers = EditorSession.Markers;
        // Taking labels from the pool starts over at zero every call, so instances handed out in
        // the last frame are reused here. Labels must not be held beyond this call.
        var labels = _ovLabels; labels.Clear(); _ovLabelPoolUsed = 0; int i;
        for (i = 0; i < markers.Count; i++)
        {
            var m = markers[i];
            if (m.Transform == null) continue;
            var col = m.Type == ForgeTag.MarkerType.Spawn ? OvSpawnGreen
                : m.Type == ForgeTag.MarkerType.Campfire ? OvFireOrange
                : m.Type == ForgeTag.MarkerType.Weather ? OvWeatherBlue
                : (m.IsSummit || m.IsNadirStatue) ? OvSummitGold : OvGloomViolet;   // the nadir statue marks the bottom the way the summit statue marks the top, in the same gold
            var basePos = m.Position;
            bool sel = EditorSession.IsSelected(ForgeTag.Kind.Marker, i);
            // A fire that is switched off in the campfire tool stays where it stands but drawn ghosted, and its label says it is not placed.
            bool off = false;
            if (m.IsStageFire)
            {
                var kit = LorviNex.Build.StageFires.Of(m.StageKey);
                // A stage fire with no kit found counts as placed, not off.
                off = kit != null && !kit.Visible;
            }
            // Half alpha is the ghosted look. It also carries into the label colour further down.
            if (off) col = new Color(col.r, col.g, col.b, 0.5f);
            if (m.IsSummit && sel) DrawWorldCircle(basePos, 45f, new Color(col.r, col.g, col.b, 0.8f));
            // A weather zone shows its box, dim at rest and brighter while it is selected.
            if (m.Type == ForgeTag.MarkerType.Weather && !m.Hidden && LorviNex.Build.MarkerOverrides.ZoneSize(m.Transform) is { } wz)
                DrawWorldBox(new Bounds(basePos, wz), new Color(col.r, col.g, col.b, sel ? 0.9f : 0.35f));
            // A fog wall is drawn while fog walls are shown or it is selected, in its segment's colour and faded while hidden.
            if (m.Type == ForgeTag.MarkerType.FogWall && (_showFogWalls || sel))
            {
                int fslot = LorviNex.Build.SegmentPlacer.FogSlotOf(m.Transform.parent);
                var fc = fslot >= 0 ? LorviNex.Build.SegmentPlacer.ColorOf(fslot) : col;
                float fa = m.Hidden ? 0.3f : sel ? 1f : 0.8f;
                OvFogWall(m.Transform, new Color(fc.r, fc.g, fc.b, fa));
                // The label keeps at least 0.6 alpha, so a hidden wall, drawn at 0.3, still has a
                // readable name.
                col = new Color(fc.r, fc.g, fc.b, Mathf.Max(fa, 0.6f));
            }
            // A spawn shows its facing: an arrow on the ground running out ahead of it.
            if (m.Type == ForgeTag.MarkerType.Spawn)
            {
                // The facing is flattened onto the ground so the arrow lies flat whatever the
                // spawn's tilt.
                var f = Vector3.ProjectOnPlane(m.Transform.forward, Vector3.up).normalized;
                var side = Vector3.Cross(Vector3.up, f);
                var tip = basePos + Vector3.up * 0.2f + f * 2.4f;
                DrawWorldPolyline(OvPts(basePos + Vector3.up * 0.2f, tip), col);
                DrawWorldPolyline(OvPts(tip - f * 0.7f + side * 0.45f, tip, tip - f * 0.7f - side * 0.45f), col);
            }
            DrawWorldPolyline(OvPts(basePos, basePos + Vector3.up * 4), col);
            DrawWorldPolyline(OvPts(basePos + Vector3.up * 4, basePos + Vector3.up * 3.2f + Vector3.right * 1.6f, basePos + Vector3.up * 2.4f), col);
            // Labels deeper than 400 are skipped to thin out the crowd. Summits, stage fires and
            // fog walls, while those are shown, are labelled at any distance.
            if (OvToScreen(basePos + Vector3.up * 4.4f, out var sp, out var depth) && (depth < 400f || m.IsSummit || m.IsStageFire || (m.Type == ForgeTag.MarkerType.FogWall && _showFogWalls)))
            {
                var lbl = OvLabelFromPool();
                lbl.At = sp; lbl.World = basePos; lbl.Text = off ? OvUnplaced(m.Label) : m.Label; lbl.Color = col;
                lbl.Type = m.Type; lbl.Selected = sel; lbl.Index = i; lbl.Dy = -6f;
                labels.Add(lbl);
            }
        }
        // The labels are then insertion-sorted by OvLabelBefore. Insertion sort is stable and
        // cheap for a list this small.
        if (labels.Count == 0) return;
        // Selected labels win the choice of which text is written on top, then the rest in marker order — deterministic and tied to the selection.
        for (int a = 1; a < labels.Count; a++)
            for (int b = a; b > 0 && OvLabelBefore(labels[b], labels[b - 1]); b--)
                (labels[b], labels[b - 1]) = (labels[b - 1], labels[b]);
        // Claimed in that order, each where its text fits among the labels already claimed; a label of the same type at nearly the same spot is kept once and counted on the survivor.
        var placed = _ovPlaced; placed.Clear();
        // Sizes are measured at the overlay font size, and the previous size is put back once
        // placement is done, because _worldLabel is shared with other drawing.
        var prevSize = _worldLabel.fontSize;
        _worldLabel.fontSize = OvFontSize;
        foreach (var l in labels)
        {
            if (string.IsNullOrEmpty(l.Text)) continue;
            var sz = SizeOf(_worldLabel, l.Text);
            // a label is at least 18 pixels high
            float ph = Mathf.Max(18f, sz.y + 2f);
            // The pill is centred on the text's width with 12 extra pixels of padding, and its
            // vertical centre follows Dy.
            l.Pill = new Rect(l.At.x - sz.x * 0.5f, l.At.y + l.Dy - ph * 0.5f, sz.x + 12f, ph);
            // The twin check comes before any shifting, so a duplicate is folded into the survivor
            // rather than stacked above it.
            var twin = OvTwin(placed, l);
            if (twin != null) { twin.More++; continue; }
            // A label moves up at most four times, by its height plus 2 each time. With ph = 18
            // that is 20 pixels per step, 80 at most. After that it is kept even if it still
            // overlaps.
            for (int tries = 0; tries < 4 && OvPillTaken(placed, l.Pill); tries++)
            {
                l.Pill.y -= ph + 2f;
                l.Dy -= ph + 2f;
            }
            placed.Add(l);
        }
        _worldLabel.fontSize = prevSize;
        foreach (var l in placed)
            OvLabel(l.At, l.More > 0 ? OvMore(l.Text, l.More) : l.Text, l.Color, true, 0f, l.Dy);
    }

    /// <summary>The next label structure from the pool, its per-rebuild fields zeroed — redraw reuses the same instances frame after frame instead of allocating a fresh one per label.</summary>
    OvMarkerLabel OvLabelFromPool()
    {
        OvMarkerLabel l;
        if (_ovLabelPoolUsed < _ovLabelPool.Count)
        {
            l = _ovLabelPool[_ovLabelPoolUsed];
            // Only the fields the placement pass reads before writing are reset here. The caller
            // sets every other field on each use.
            l.Pill = default;
            l.More = 0;
        }
        else
        {
            l = new OvMarkerLabel();
            _ovLabelPool.Add(l);
        }
        _ovLabelPoolUsed++;
        return l;
    }

    /// <summary>The priority order behind <see cref="OvMarkers"/>: the selection first, then marker order.</summary>
    static bool OvLabelBefore(OvMarkerLabel a, OvMarkerLabel b) => a.Selected != b.Selected ? a.Selected : a.Index < b.Index;

    /// <summary>An already-claimed label of the same type whose pill overlaps this one and whose marker stands within 15 units, so the two are one pill saying how many there are.</summary>
    static OvMarkerLabel OvTwin(List<OvMarkerLabel> placed, OvMarkerLabel l)
    {
        for (int k = 0; k < placed.Count; k++)
        {
            var p = placed[k];
            // The squared distance is compared with 15·15 = 225, which avoids a square root.
            if (p.Type == l.Type && p.Pill.Overlaps(l.Pill) && (p.World - l.World).sqrMagnitude < 15f * 15f) return p;
        }
        return null;
    }

    /// <summary>Whether the pill overlaps one already claimed.</summary>
    static bool OvPillTaken(List<OvMarkerLabel> placed, Rect pill)
    {
        for (int k = 0; k < placed.Count; k++)
            if (placed[k].Pill.Overlaps(pill)) return true;
        return false;
    }

    /// <summary>
    /// A label with the "not placed" suffix — cached, and dropped whenever the language changes, so nothing below reads a stale text.
    /// </summary>
    string OvUnplaced(string label)
    {
        // A language change or more than 256 entries empties the whole cache. Cached texts
        // therefore always belong to the current version.
        if (_ovUnplacedLoc != Loc.Version || _ovUnplaced.Count > 256) { _ovUnplaced.Clear(); _ovUnplacedLoc = Loc.Version; }
        // A null label is treated as empty, so it can serve as a dictionary key.
        label ??= "";
        if (!_ovUnplaced.TryGetValue(label, out var text)) _ovUnplaced[label] = text = label + "  ·  " + Loc.Tr("nicht gesetzt", "not placed");
        return text;
    }

    /// <summary>A pill and the count of how many of it stand on top of each other — cached, so a crowded spot is not allocated every frame it is seen.</summary>
    string OvMore(string text, int more)
    {
        // The key is the text together with the count, so "+2" and "+3" for the same text are
        // separate entries.
        var key = (text, more);
        if (_ovMore.TryGetValue(key, out var s)) return s;
        if (_ovMore.Count > 512) _ovMore.Clear();
        s = text + $"  +{more}";
        _ovMore[key] = s;
        return s;
    }

    // A selected hazard's shape comes from its own fields, a selected object from the region its parts fill.
    void OvSelection(EditorTools tools)
    {
        var map = EditorSession.Map;
        // The scatter box handles show while the scatter tool is open or a box is being dragged, but not for a planet or rock scatter, which has no box.
        EditorTools.ScatterBoxActive = !(map != null && EditorSession.Selection.Count > 0
            && EditorSession.Selection[0].Kind == ForgeTag.Kind.Scatter
            && EditorSession.Selection[0].Index >= 0 && EditorSession.Selection[0].Index < map.Scatters.Count
            && (map.Scatters[EditorSession.Selection[0].Index]?.Planet != null || map.Scatters[EditorSession.Selection[0].Index]?.Rock != null))
            && (IsOpen("scatter.place", false) || tools.BoxDragging);
        // Hovering shows a plain box only: at rest nothing is being decided about the object, so nothing is drawn in the selection's colour.
        var hover = tools.HoverTag;
        // Nothing is drawn for hover while dragging, or when the hovered object is already
        // selected and gets the full drawing below.
        if (hover != null && !tools.Dragging && !EditorSession.IsSelected(hover))
        {
            if (hover.kind == ForgeTag.Kind.Scatter && map != null && hover.index >= 0 && hover.index < map.Scatters.Count) OvAreaHover(hover.index, map.Scatters[hover.index]);
            else
            {
                var c = new Color(1f, 1f, 1f, 0.45f);
                OvObjectBox(hover.gameObject, OvRendererBounds(hover.gameObject), c, 0f);
            }
        }
        var accent = EditorUi.Pal.Accent;
        // Unselected teleports are drawn only while ShowTeleports is on.
        if (map != null && ShowTeleports)
            for (int n = 0; n < map.Hazards.Count; n++)
                if (map.Hazards[n]?.Type == "teleport" && !EditorSession.IsSelected(ForgeTag.Kind.Hazard, n))
                    OvTeleport(map.Hazards[n], false);
        foreach (var s in EditorSession.Selection)
        {
            if (s.Kind == ForgeTag.Kind.Scatter)
            {
                // A scatter is drawn by its area shape rather than by renderer bounds, and the
                // rest of the loop is skipped for it.
                if (map != null && s.Index < map.Scatters.Count) OvScatterShape(s.Index, map.Scatters[s.Index], tools);
                continue;
            }
            var obj = EditorSession.ObjectOf(s);
            if (obj == null) continue;
            var b = OvRendererBounds(obj);
            OvObjectBox(obj, b, accent, 0);
            if (s.Equals(EditorSession.Selection[0])) OvPivotAxes(obj, b);   // the pivot is a single point, so the axes are drawn once whatever else is selected
            if (s.Kind == ForgeTag.Kind.Prop) OvPrimHandles(tools, accent);
            OvObjectBox(obj, b, new Color(accent.r, accent.g, accent.b, 0.5f), 0.15f);
            if (s.Kind == ForgeTag.Kind.Terrain && s.Index < EditorSession.Map.Terrain.Count && LorviNex.Build.TerrainShape.IsShaped(EditorSession.Map.Terrain[s.Index]))
            {
                // A shaped terrain piece shows its outline, lifted slightly off the ground.
                var outline = LorviNex.Build.TerrainShape.WorldOutline(EditorSession.Map.Terrain[s.Index]);
                if (outline.Count >= 3)
                {
                    var pts = OvExact(28, outline.Count + 1);
                    for (int k = 0; k < outline.Count; k++) pts[k] = outline[k] + Vector3.up * 0.3f;
                    // The first point is repeated at the end so the polyline closes the outline.
                    pts[outline.Count] = pts[0];
                    DrawWorldPolyline(pts, accent, 2.5f);   // a touch wider than markers
                }
            }
            if (s.Kind == ForgeTag.Kind.Hazard && s.Index < EditorSession.Map.Hazards.Count)
            {
                var hz = EditorSession.Map.Hazards[s.Index];
                var size = LorviNex.Build.TerrainBuilder.Vec(hz.Size);
                if (hz.Type == "teleport") OvTeleport(hz, true);
                else if (hz.Type == "zone") OvEffectZone(hz, tools);
                // A spherical liquid is drawn as a sphere of its radius, orange for lava.
                else if ((hz.Type == "water" || hz.Type == "lava") && hz.Liquid?.Sphere == true)
                {
                    // Size.x is the diameter. The radius is at least 0.5, so a zero size still
                    // shows something.
                    float r = Mathf.Max(0.5f, size.x * 0.5f);
                    OvPlanetSphere(LorviNex.Build.TerrainBuilder.Vec(hz.Pos), r, Camera.Cam.transform.position, hz.Type == "lava" ? OvFireOrange : OvWindBlue, 2.5f);
                }
                else if (hz.Outline is { Length: >= 6 } && hz.Type != "wall")
                {
                    var c = hz.Type == "zone" ? OvZoneCyan : hz.Type == "heat" ? OvHeatYellow : hz.Type == "gloom" ? OvGloomViolet : OvWindBlue;
                    var pos = LorviNex.Build.TerrainBuilder.Vec(hz.Pos);
                    if (hz.Type == "gloom") pos -= Vector3.up * (size.y * 0.5f);    // placed: centred at pos - size.y·0.5
                    var poly = OvZoneRing(hz, pos, size);
                    DrawWorldPolyline(OvShift(poly, -Vector3.up * (size.y * 0.5f)), c, 2.5f);   // the bottom ring drawn wider
                    DrawWorldPolyline(OvShift(poly, Vector3.up * (size.y * 0.5f)), c);
                }
                else if (hz.Type == "wind") DrawWorldBox(new Bounds(LorviNex.Build.TerrainBuilder.Vec(hz.Pos), size), OvWindBlue);
                else if (hz.Type == "heat") DrawWorldBox(new Bounds(LorviNex.Build.TerrainBuilder.Vec(hz.Pos), size), OvHeatYellow);
                else if (hz.Type == "gloom") DrawWorldBox(new Bounds(LorviNex.Build.TerrainBuilder.Vec(hz.Pos) - Vector3.up * (size.y * 0.5f), size), OvGloomViolet);
                else if (hz.Type == "tornado") OvTornadoArea(hz);    // the tornado's round area
                else DrawWorldCircle(LorviNex.Build.TerrainBuilder.Vec(hz.Pos), 25f, OvFireOrange);
            }
        }
    }

    void OvScatterShape(int index, LorviNex.Format.ScatterSpec sc, EditorTools tools)
    {
        var accent = EditorUi.Pal.Accent;
        // The area is fetched once for every kind of scatter, because each branch draws its
        // objects from it.
        var area = OvArea(index, sc);
        if (sc.Rock != null)
        {
            OvAreaObjects(area, accent);
            var rock = LorviNex.Build.RockSurface.Spec(EditorSession.Map, sc.Rock.Of, out int slot);
            if (rock != null && OvToScreen(LorviNex.Build.TerrainBuilder.Vec(rock.Pos) + Vector3.up * (InAt(rock.Size, 1, 10f) * 0.5f + 2f), out var rq))
            {
                int placedRock = LorviNex.Build.ScatterBuilder.LastPlaced(sc.Name);
                OvLabel(rq, placedRock >= 0 ? $"{sc.Name}  ·  {placedRock}" : sc.Name, accent);
            }
            return;
        }
        if (sc.Planet != null)
        {
            OvAreaObjects(area, accent);
            OvPlanetScatter(index, sc, accent, true);
            return;
        }
        OvAreaObjects(area, accent);
        // An area with an outline shows it over a dark underlay; otherwise its own shape.
        if (area.Outline != null)
        {
            // The dark line is drawn wider and first, so the accent line on top stays visible over
            // bright terrain.
            DrawWorldPolyline(area.Outline, new Color(0, 0, 0, 0.55f), 5f);
            DrawWorldPolyline(area.Outline, accent, 2.5f);
        }
        else OvScatterSpecialShape(sc, accent);
        int placed = LorviNex.Build.ScatterBuilder.LastPlaced(sc.Name);
        if (OvToScreen(area.LabelAt, out var lq))
            OvLabel(lq, placed >= 0 ? $"{sc.Name}  ·  {placed}" : sc.Name, accent);
        if (!EditorTools.ScatterBoxActive) return;
        // The box with a handle on each face, the hovered one larger and white.
        var handle = OvScatterBlue;
        var box = EditorTools.BoxOf(sc);
        DrawWorldBox(box, new Color(handle.r, handle.g, handle.b, 0.85f));
        var faces = EditorTools.BoxFaces(box);
        int hoverFace = tools.BoxFaceHover;
        for (int f = 0; f < faces.Length; f++)
        {
            if (!OvToScreen(faces[f], out var fp)) continue;
            bool over = hoverFace == f;
            OvSquare(fp, over ? 16 : 10, over ? Color.white : handle);
        }
    }

    // The resting version: the outline and the name, nothing in the selection's colour — the full outline appears on selection.
    void OvAreaHover(int index, LorviNex.Format.ScatterSpec sc)
    {
        var col = new Color(1f, 1f, 1f, 0.55f);
        if (sc.Planet != null) { OvPlanetScatter(index, sc, col, false); return; }
        var area = OvArea(index, sc);
        if (area.Outline != null) DrawWorldPolyline(area.Outline, col, 2f);
        else OvScatterSpecialShape(sc, col);
        if (OvToScreen(area.LabelAt, out var q)) OvLabel(q, sc.Name, new Color(1f, 1f, 1f, 0.8f));
    }

    // An area without an outline: a sector mask as its arcs and edges, otherwise the rotated rectangle of its size — identical for hover and selection.
    void OvScatterSpecialShape(LorviNex.Format.ScatterSpec sc, Color color)
    {
        var c = LorviNex.Build.TerrainBuilder.Vec(sc.Center);
        var m = MaskOf(sc, "ForgeSectorMask");
        if (m != null)
        {
            var mc = new Vector3((float?)m["centerX"] ?? 0, c.y, (float?)m["centerZ"] ?? 0);
            // Missing mask values default to a full ring: radius 0 to 100, width 360 degrees.
            float rmin = (float?)m["radiusMin"] ?? 0, rmax = (float?)m["radiusMax"] ?? 100, mid = (float?)m["angleMid"] ?? 0, wdt = (float?)m["angleWidth"] ?? 360;
            DrawDrapedArc(mc, rmax, mid, wdt, color);
            // The inner arc is drawn only when the inner radius is larger than 0.5. Below that it
            // would shrink to a point.
            if (rmin > 0.5f) DrawDrapedArc(mc, rmin, mid, wdt, color);
            // The two straight edges are needed only for a partial sector; a width of 359.5 or
            // more counts as a full circle.
            if (wdt < 359.5f)
                foreach (float a in new[] { mid - wdt * 0.5f, mid + wdt * 0.5f })
                {
                    float r = a * Mathf.Deg2Rad;
                    // An edge starts at least 1 unit from the centre, even when the inner radius
                    // is 0.
                    DrawDrapedPolyline(new[] { new Vector3(mc.x + Mathf.Cos(r) * Mathf.Max(rmin, 1), c.y, mc.z + Mathf.Sin(r) * Mathf.Max(rmin, 1)),
                                               new Vector3(mc.x + Mathf.Cos(r) * rmax, c.y, mc.z + Mathf.Sin(r) * rmax) }, color, false, 5f);
                }
        }
        else
        {
            var rot = LorviNex.Build.ScatterBuilder.RotationOf(sc);
            // pushed 0.4 off the centre plane so the depth test doesn't clip the edges against the terrain where the surface is rough.
            var right = rot * Vector3.right * (sc.Size[0] * 0.5f);
            var up = rot * Vector3.up * (sc.Size[1] * 0.5f);
            var toward = -(rot * Vector3.forward) * 0.4f;
            DrawWorldPolyline(OvPts(c - right - up + toward, c + right - up + toward, c + right + up + toward, c - right + up + toward, c - right - up + toward), color, 2.5f);
        }
    }

    // The planet area's outline — recomputed when its inputs change or the cache runs out, redrawn every frame from the cache.
    void OvPlanetScatter(int index, LorviNex.Format.ScatterSpec sc, Color color, bool selected)
    {
        var pa = OvPlanetAreaOf(index, sc);
        float w = selected ? 2.5f : 2f;
        var under = new Color(0, 0, 0, 0.55f);
        // Corner points, when present, take priority. A cap of 179.5 degrees or more with no inner
        // hole covers the whole planet, so it is drawn as a sphere.
        if (pa.Poly != null)
        {
            if (selected) DrawWorldPolyline(pa.Poly, under, 5f);
            DrawWorldPolyline(pa.Poly, color, w);
        }
        else if (pa.Outer >= 179.5f && pa.Inner <= 0.5f)
            OvPlanetSphere(pa.Center, pa.R, Camera.Cam.transform.position, color, w);
        else
        {
            OvPlanetCapRing(pa, pa.Outer, selected ? under : Color.clear, color, w);
            if (pa.Inner > 0.5f) OvPlanetCapRing(pa, pa.Inner, selected ? under : Color.clear, color, w);
        }
        if (!OvToScreen(pa.LabelAt, out var lq)) return;
        int placed = LorviNex.Build.ScatterBuilder.LastPlaced(sc.Name);
        OvLabel(lq, selected && placed >= 0 ? $"{sc.Name}  ·  {placed}" : sc.Name, selected ? color : new Color(1f, 1f, 1f, 0.8f));
    }

    void OvPlanetCapRing(OvPlanetArea pa, float angle, Color under, Color color, float w)
    {
        // The cap edge at a given angle is a circle whose centre is offset R·cos along the
        // direction and whose radius is R·sin. For example R = 10 at 60 degrees gives an offset of
        // 5 and a radius of about 8.66.
        float r = angle * Mathf.Deg2Rad;
        LorviNex.Build.ForgePlanetSpawner.Basis(pa.Dir, out var u, out var v);
        var ring = OvCircle(pa.Center + pa.Dir * (pa.R * Mathf.Cos(r)), u, v, pa.R * Mathf.Sin(r));
        if (under.a > 0) DrawWorldPolyline(ring, under, 5f);
        DrawWorldPolyline(ring, color, w);
    }

    OvPlanetArea OvPlanetAreaOf(int index, LorviNex.Format.ScatterSpec sc)
    {
        if (!_ovPlanetAreas.TryGetValue(index, out var pa)) _ovPlanetAreas[index] = pa = new OvPlanetArea();
        var p = sc.Planet;
        // The key is a rolling hash over every input with factor 31. Overflow just wraps in
        // unchecked arithmetic. A collision would only keep a stale outline until the 1.5 s
        // expiry.
        int key = (OvAreaKey(sc) * 31 + (p.Of?.GetHashCode() ?? 0)) * 31 + p.Angle.GetHashCode();
        key = (key * 31 + p.InnerAngle.GetHashCode()) * 31 + (p.RayFrom?.GetHashCode() ?? 0);
        key = key * 31 + p.RayTo.GetHashCode();
        if (p.Dir != null) foreach (float f in p.Dir) key = key * 31 + f.GetHashCode();      // an array is not compared by value, so its contents stand in for it
        if (p.Points != null) foreach (float f in p.Points) key = key * 31 + f.GetHashCode();
        // Even when the key is unchanged, the area is recomputed after 1.5 s, because the centre
        // and the surface radius come from map state the key does not cover.
        if (pa.Key == key && Time.unscaledTime < pa.Until) return pa;
        pa.Key = key; pa.Until = Time.unscaledTime + 1.5f;
        LorviNex.Build.ForgePlanetSpawner.ResolveField(sc, EditorSession.Map, out var center, out float sphereR, out _);
        // A ray start of 0.5 or less, or none, falls back to the sphere radius.
        float rayFrom = p.RayFrom.HasValue && p.RayFrom.Value > 0.5f ? p.RayFrom.Value : sphereR;
        var corners = EditorSession.PlanetCorners(p, center);
        var dir = p.Dir != null && p.Dir.Length >= 3 ? new Vector3(p.Dir[0], p.Dir[1], p.Dir[2]) : Vector3.up;
        if (corners != null)
        {
            // The corners summed give the area's mid direction; the first corner where they cancel out.
            var sum = Vector3.zero;
            foreach (var c0 in corners) sum += c0;
            // When the summed corners cancel out (squared length ≤ 1e-8), the first corner gives
            // the direction instead.
            dir = sum.sqrMagnitude > 1e-8f ? sum : corners[0];
        }
        // A zero direction would fail to normalise, so up is used.
        if (dir.sqrMagnitude < 1e-8f) dir = Vector3.up;
        dir.Normalize();
        pa.Center = center;
        pa.Dir = dir;
        // The outline is lifted 0.6 off the surface so the depth test doesn't hide it.
        pa.R = EditorSession.PlanetSurfaceRadius(center, dir, rayFrom, p.RayTo) + 0.6f;
        pa.Outer = Mathf.Clamp(p.Angle, 0f, 180f);
        // Inner is clamped to Outer, so the hole is never wider than the cap.
        pa.Inner = Mathf.Clamp(p.InnerAngle, 0f, pa.Outer);
        pa.Poly = null;
        if (corners != null)
        {
            // Twelve angular steps per edge.
            var pts = new List<Vector3>(corners.Count * 12 + 1);
            for (int i = 0; i < corners.Count; i++)
            {
                var a = corners[i];
                // The modulo wraps the last corner back to the first, which closes the last edge.
                var b = corners[(i + 1) % corners.Count];
                for (int s = 0; s < 12; s++)
                    pts.Add(center + Vector3.Slerp(a, b, s / 12f) * pa.R);
            }
            // The list holds corners·12 + 1 points. Three corners give 37, the last one repeating
            // the first.
            pts.Add(pts[0]);
            pa.Poly = pts.ToArray();
        }
        pa.LabelAt = center + dir * (pa.R + 4f);
        return pa;
    }

    /// <summary>A scatter area's outline, label spot and active object positions, cached for a moment instead of rebuilt every frame.</summary>
    OvAreaInfo OvArea(int index, LorviNex.Format.ScatterSpec sc)
    {
        if (!_ovAreas.TryGetValue(index, out var info)) _ovAreas[index] = info = new OvAreaInfo();
        int key = OvAreaKey(sc);
        // A matching key alone is not enough: the cache also expires after 1.5 s, so the object
        // positions follow the scatter once it is rebuilt.
        if (info.Key == key && Time.unscaledTime < info.Until) return info;
        info.Key = key;
        info.Until = Time.unscaledTime + 1.5f;
        info.Outline = OvOutlineOf(sc, out info.LabelAt);
        info.Objects.Clear();
        var go = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Scatter, index));
        if (go != null)
        {
            var tt = go.transform;
            for (int c = 0; c < tt.childCount; c++)
            {
                var child = tt.GetChild(c);
                // Only active children are collected, so hidden scatter objects are not marked.
                if (child.gameObject.activeInHierarchy) info.Objects.Add(child.position);
            }
        }
        return info;
    }
}
