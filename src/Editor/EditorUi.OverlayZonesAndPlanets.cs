/*
 * Draws the editor's collapsible rows for placed native objects and the overlays painted over the
 * 3D view. The native rows queue their toggles, hide/show and selection actions through Later
 * instead of applying them mid-draw. DrawWorldOverlay runs once per Repaint and calls the overlay
 * passes in a fixed order, so later passes paint over earlier ones. Zone, planet and fog-wall
 * outlines turn world points into screen lines through shared helpers. OvCircle and OvEllipse
 * return the same static buffer, which each caller must use before the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using LorviNex.Bridge;
using LorviNex.Format;
using LorviNex.Build;
using Photon.Pun;
using UnityEngine;
using Debug = UnityEngine.Debug;
using IOPath = System.IO.Path;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        #region Native placements

        /// <summary>
        /// Draws one group header with hide/show chips on the right and a clickable body on the
        /// left, then, if expanded, one row per catalog index in list. list holds indices into all,
        /// not entries.
        /// </summary>
        private void OlNativeGroup(PeakMap map, string key, string title, List<int> list,
            IReadOnlyList<NativeCatalog.Entry> all)
        {
            bool open = _nativeGroupsOpen.Contains(key);
            var h = Line(26);
            string hideT = Loc.Tr("aus", "hide"), showT = Loc.Tr("ein", "show");
            // Each chip is at least 40 px wide, or its text width plus 8 if that is more, so short
            // words in either language still give a usable button.
            float showW = Mathf.Max(40f, SizeOf(_chip, showT).x + 8), hideW = Mathf.Max(40f, SizeOf(_chip, hideT).x + 8);
            var showR = new Rect(h.xMax - showW, h.y + 2, showW, h.height - 4);
            var hideR = new Rect(showR.x - 4 - hideW, h.y + 2, hideW, h.height - 4);
            // The body stops 6 px left of the hide chip so a click on a chip does not also toggle
            // the group; Max keeps the width from going negative on very narrow panels.
            var bodyR = new Rect(h.x, h.y, Mathf.Max(0, hideR.x - h.x - 6f), h.height);
            bool bodyHover = Hover(bodyR);
            if (IsRepaint && bodyHover) _row.Draw(bodyR, GUIContent.none, true, false, false, false);
            if (GUI.Button(bodyR, GUIContent.none, GUIStyle.none))
            {
                // Defer: mutating a collection while ListRow iterates (this header is on its snapshot) throws.
                string k = key; bool was = open;
                // The copied key and the state read at draw time decide the toggle, so the queued
                // action flips the group exactly once.
                Later(() => { if (was) _nativeGroupsOpen.Remove(k); else _nativeGroupsOpen.Add(k); });
            }
            if (IsRepaint)
            {
                Icon(new Rect(bodyR.x + 4, h.y + (h.height - 12) * 0.5f, 12, 12),
                    open ? IconId.Down : IconId.Right, bodyHover ? Pal.Text : Pal.Muted);
                int hiddenCount = 0;
                // Counts only entries whose object exists and is inactive, so destroyed objects
                // are not reported as hidden.
                foreach (int i in list) if (all[i].Go != null && !all[i].Go.activeSelf) hiddenCount++;
                string detail = list.Count + (hiddenCount > 0 ? Loc.Tr($" · {hiddenCount} aus", $" · {hiddenCount} hidden") : "");
                // The count text may take at most 45% of the space right of the icon cap, leaving
                // the rest to the title.
                float detW = Mathf.Min(SizeOf(_rowDetail, detail).x, (bodyR.xMax - (bodyR.x + HpCapH)) * 0.45f);
                Lbl(new Rect(bodyR.x + HpCapH, h.y, Mathf.Max(0, bodyR.xMax - (bodyR.x + HpCapH) - detW - 8), h.height), title, OlBold);
                Lbl(new Rect(bodyR.xMax - detW - 4, h.y, detW, h.height), detail, _rowDetail);
            }
            if (ButtonAt(hideR, hideT, _chip, IconId.None, Loc.Tr($"Alle {list.Count} in diesem Bereich ausblenden – Strg+Z holt sie zurück", $"Hide all {list.Count} in this group – Ctrl+Z brings them back")))
            {
                var ids = list;
                Later(() =>
                {
                    // SetHidden's return value is reported, which may be less than list.Count.
                    // Commit follows so that Ctrl+Z can restore the change, as the message
                    // promises.
                    int c = NativeCatalog.SetHidden(map, ids, true);
                    EditorSession.Commit();
                    EditorSession.Say(Loc.Tr($"{c} Objekte ausgeblendet. Strg+Z holt sie zurück.", $"{c} objects hidden. Ctrl+Z brings them back."), 3f, true);
                });
            }
            if (ButtonAt(showR, showT, _chip, IconId.None, Loc.Tr($"Alle {list.Count} in diesem Bereich einblenden", $"Show all {list.Count} in this group")))
            {
                var ids = list;
                Later(() =>
                {
                    int c = NativeCatalog.SetHidden(map, ids, false);
                    EditorSession.Commit();
                    EditorSession.Say(Loc.Tr($"{c} Objekte eingeblendet.", $"{c} objects shown."), 3f, true);
                });
            }
            if (!open) return;
            int shown = 0;
            foreach (int i in list)
            {
                // The post-increment lets the first 150 entries through and stops at the 151st,
                // which matches the '… more' line below.
                if (shown++ >= 150) break;
                var entry = all[i];
                // An entry whose object is gone still takes a row, so the layout keeps one line
                // per index.
                if (entry.Go == null) { Line(24); continue; }
                var p = entry.Go.transform.position;
                bool changed = NativeCatalog.IsChanged(map, i);
                // The suffix appears only for changed entries: ' · changed' while active, ' ·
                // hidden' while inactive. For example, an active moved object at (12.4, 3, -7.6)
                // reads '12 / -8 · changed'.
                string d = $"{p.x:0} / {p.z:0}" + (changed ? (entry.Go.activeSelf ? Loc.Tr(" · verändert", " · changed") : Loc.Tr(" · aus", " · hidden")) : "");
                var name = entry.Name.Replace("(Clone)", "").Trim();
                var r = Line(24);
                // Inactive objects get their name wrapped in a muted colour tag instead of a
                // separate style.
                if (ListRow(r, entry.Go.activeSelf ? name : "<color=#786b60>" + name + "</color>", d,
                    EditorSession.IsSelected(ForgeTag.Kind.Native, i), IconId.None, indent: OlIndent))
                {
                    int idx = i; Later(() => SelectFromList(ForgeTag.Kind.Native, idx));
                }
            }
            if (list.Count > 150) Muted(Loc.Tr($"… {list.Count - 150} weitere – Suche eingrenzen", $"… {list.Count - 150} more – narrow the search"));
        }
        #endregion

        #region In world
        /// <summary>
        /// A light accent colour, 45% of the way from Pal.Accent to white.
        /// </summary>
        private static Color OvHot => Color.Lerp(Pal.Accent, Color.white, 0.45f);

        private void DrawWorldOverlay()
        {
            // Painting only on Repaint keeps layout and input events from drawing or measuring the
            // overlay.
            if (Camera == null || Camera.Cam == null || Event.current.type != EventType.Repaint) return;
            var tools = Tools; if (tools == null) return;
            var was = GUI.color;
            long t;
            // Each pass is timed under its own key; the rotate rings, dock, edge handles, carry,
            // align and centre handle are not timed.
            t = DebugFrames.Begin(); DrawSegmentOverlay(); DebugFrames.End("ov.Segments", t);
            t = DebugFrames.Begin(); OvBiomeBox(); DebugFrames.End("ov.Biome", t);
            t = DebugFrames.Begin(); OvSkyZones(); DebugFrames.End("ov.Sky", t);
            t = DebugFrames.Begin(); OvGameZones(); OvBallPreview(tools); DebugFrames.End("ov.GameZones", t);
            t = DebugFrames.Begin(); OvPlanetFields(); DebugFrames.End("ov.Planets", t);
            t = DebugFrames.Begin(); OvGameMusic(); DebugFrames.End("ov.Music", t);
            t = DebugFrames.Begin(); OvMarkers(); OvEmitters(); DebugFrames.End("ov.Markers", t);
            t = DebugFrames.Begin(); OvSelection(tools); DebugFrames.End("ov.Selection", t);
            OvRotateRings(tools);
            t = DebugFrames.Begin(); OvToolPreviews(tools); DebugFrames.End("ov.ToolPreviews", t);
            OvDock(tools);
            OvEdgeHandles(tools);
            t = DebugFrames.Begin(); OvWorkPlane(tools); DebugFrames.End("ov.WorkPlane", t);
            OvCarry(tools);
            t = DebugFrames.Begin(); OvGizmo(tools); DebugFrames.End("ov.Gizmo", t);
            OvAlign(tools);
            OvCenterHandle(tools);
            // Restores GUI.color in case any pass left a tint set.
            GUI.color = was;
        }

        bool OvToScreen(Vector3 world, out Vector2 gui)
            => OvToScreen(world, out gui, out _);

        /// <summary>
        /// Unity screen space has its origin at the bottom-left and IMGUI at the top-left, so y is
        /// flipped with Screen.height. Returns false for points at or behind the camera plane (z ≤
        /// 0), so callers skip labels there.
        /// </summary>
        bool OvToScreen(Vector3 world, out Vector2 gui, out float depth)
        {
            var cam = Camera.Cam;
            var s = cam.WorldToScreenPoint(world);
            gui = new Vector2(s.x, Screen.height - s.y);
            depth = s.z;
            return s.z > 0;
        }

        /// <summary>
        /// _viewRect is in scaled GUI units; multiplying by _scale gives pixels to match OvToScreen
        /// output.
        /// </summary>
        Rect OvViewPixels => new Rect(
            _viewRect.x * _scale, _viewRect.y * _scale, _viewRect.width * _scale, _viewRect.height * _scale);

        /// <summary>
        /// 13 px at scale 1 or below, growing with scale: at scale 2 it is 26.
        /// </summary>
        int OvFontSize => Mathf.RoundToInt(
            13f * Mathf.Max(1f, _scale));

        /// <summary>
        /// Draws text at a screen point, centred horizontally on it or starting at it, and always
        /// centred vertically. The shared style's font size is set for measuring and drawing and
        /// put back afterwards.
        /// </summary>
        void OvLabel(Vector2 at, string text, Color color, bool centered = true, float dx = 0, float dy = 0, bool keepInView = false,
            bool bg = false, float yOff = 0, bool outline = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            int prev = _worldLabel.fontSize; _worldLabel.fontSize = OvFontSize;
            var size = SizeOf(_worldLabel, text);
            dy += yOff;
            float x = centered ? at.x + dx - size.x * 0.5f : at.x + dx;
            float y = at.y + dy - size.y * 0.5f;
            if (keepInView)
            {
                var v = OvViewPixels;
                // A left-anchored label that would run past the right edge moves to the other side
                // of the anchor, mirroring dx.
                if (!centered && x + size.x > v.xMax - 6) x = at.x - dx - size.x;
                // Margins are 6 px horizontally and 4 px vertically. Max keeps the upper bound at
                // or above the lower one, so a label wider than the view stays pinned to the left
                // edge.
                x = Mathf.Clamp(x, v.x + 6, Mathf.Max(v.x + 6, v.xMax - 6 - size.x));
                y = Mathf.Clamp(y, v.y + 4, Mathf.Max(v.y + 4, v.yMax - 4 - size.y));
            }
            if ((bg || outline) && IsRepaint)
            {
                // A dark box behind the text keeps it readable over bright ground.
                var was = GUI.color;
                // The box's alpha follows the text's alpha, so faded labels get a fainter backing.
                GUI.color = new Color(0f, 0f, 0f, 0.55f * color.a);
                GUI.DrawTexture(new Rect(x - 4f, y - 1f, size.x + 10f, size.y + 2f), Texture2D.whiteTexture);
                GUI.color = was;
            }
            WorldLabel(new Rect(x, y, size.x + 2, size.y), text, color, TextAnchor.MiddleLeft);
            _worldLabel.fontSize = prev;
        }

        /// <summary>
        /// Fills a square centred on c with a 1.5 px dark border, drawn first as a larger dark
        /// square under the coloured one.
        /// </summary>
        static void OvSquare(Vector2 c, float size, Color color)
        {
            var was = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.55f * color.a);
            GUI.DrawTexture(new Rect(c.x - size * 0.5f - 1.5f, c.y - size * 0.5f - 1.5f, size + 3, size + 3),
                Texture2D.whiteTexture);
            GUI.color = color;
            GUI.DrawTexture(new Rect(c.x - size * 0.5f, c.y - size * 0.5f, size, size), Texture2D.whiteTexture);
            GUI.color = was;
        }

        /// <summary>
        /// 0 is X, 1 is Y, and any other index falls through to Z.
        /// </summary>
        static Color OvAxis(int i) => i == 0 ? Pal.AxisX : i == 1 ? Pal.AxisY : Pal.AxisZ;
        static string OvSize(float w, float d, float? h = null) => h == null ? $"{UiNum(w)} × {UiNum(d)} m" : Loc.Tr($"{UiNum(w)} × {UiNum(d)} m · " + UiNum(h.Value) + " m hoch", $"{UiNum(w)} × {UiNum(d)} m · " + UiNum(h.Value) + " m high");
        #endregion

        #region World objects' own editors

        /// <summary>
        /// Outlines a fog wall as a box from its BoxCollider, or else its mesh bounds, in local
        /// space. Both are transformed so rotation and scale carry over. Walls with neither are
        /// skipped.
        /// </summary>
        void OvFogWall(Transform wall, Color color)
        {
            Bounds b;
            var box = wall.GetComponent<BoxCollider>();
            var mf = wall.GetComponent<MeshFilter>();
            if (box != null) b = new Bounds(box.center, box.size);
            else if (mf != null && mf.sharedMesh != null) b = mf.sharedMesh.bounds;
            else return;

            var c = OvExact(24, 8);
            // Bits 0, 1 and 2 of i choose the minimum or maximum x, y and z, so c[0] is the
            // all-minimum corner and c[7] the all-maximum corner.
            for (int i = 0; i < 8; i++)
                c[i] = wall.TransformPoint(b.center + new Vector3(
                    (i & 1) == 0 ? -b.extents.x : b.extents.x,
                    (i & 2) == 0 ? -b.extents.y : b.extents.y,
                    (i & 4) == 0 ? -b.extents.z : b.extents.z));

            var edge = OvFogWallEdges;
            for (int e = 0; e < 12; e++) DrawWorldPolyline(OvPts(c[edge[e, 0]], c[edge[e, 1]]), color);

            var ls = Vector3.Scale(b.size, new Vector3(
                Mathf.Abs(wall.lossyScale.x), Mathf.Abs(wall.lossyScale.y), Mathf.Abs(wall.lossyScale.z)));
            // axis is the corner-index bit for the thinnest world-scaled dimension: 1 for x, 2 for
            // y, 4 for z. For example, sizes (0.5, 8, 20) pick bit 1.
            int axis = ls.x <= ls.y && ls.x <= ls.z ? 1 : ls.y <= ls.z ? 2 : 4;
            for (int s = 0; s < 2; s++)
            {
                int want = s == 0 ? 0 : axis;
                var ring = OvFogWallSide; ring.Clear();
                // Keeps the four corners whose thin-axis bit is off (s = 0) or on (s = 1), which
                // is one broad face of the wall, in rising index order.
                for (int i = 0; i < 8; i++) if ((i & axis) == want) ring.Add(c[i]);
                // In rising index order, ring[0] and ring[3] differ in both remaining bits, as do
                // ring[1] and ring[2], so these two lines draw an X across the face.
                DrawWorldPolyline(OvPts(ring[0], ring[3]), color);
                DrawWorldPolyline(OvPts(ring[1], ring[2]), color);
            }
        }
        #endregion

        #region At-a-glance (no selection needed)

        /// <summary>
        /// Outlines each sky-effect hazard in its own sky colours, top colour at the top and bottom
        /// colour at the bottom. It runs when the sky toggle is on or the zone is selected, and
        /// skips zones whose scene object is inactive.
        /// </summary>
        private void OvSkyZones()
        {
            var map = EditorSession.Map;
            if (map?.Hazards == null) return;
            for (int i = 0; i < map.Hazards.Count; i++)
            {
                var hz = map.Hazards[i];
                if (!IsSkyZone(hz)) continue;
                if (!ShowSkyZones && !EditorSession.IsSelected(ForgeTag.Kind.Hazard, i)) continue;
                var go = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Hazard, i));
                if (go != null && !go.activeInHierarchy) continue;

                var sky = hz.Effects.Find(e => e != null && e.Kind == "sky" && e.Sky != null).Sky;
                Color top = LookApplier.TryParse(sky.Top, out var parsedTop) ? parsedTop : OvWeatherBlue;
                // Bottom falls back to Mid, then to the top colour, so a sky with only Top set
                // draws in one colour.
                Color bottom = LookApplier.TryParse(sky.Bottom, out var parsedBottom) ? parsedBottom
                    : LookApplier.TryParse(sky.Mid, out var parsedMid) ? parsedMid : top;
                top = OvLift(top);
                bottom = OvLift(bottom);
                bool sel = EditorSession.IsSelected(ForgeTag.Kind.Hazard, i);
                float alpha = sel ? 1f : 0.75f;
                top.a = alpha;
                bottom.a = alpha;
                var pos = TerrainBuilder.Vec(hz.Pos);
                if (HazardBuilder.IsSphereZone(hz))
                {
                    float r = HazardBuilder.SphereDiameter(hz) * 0.5f;
                    // Only unselected sphere zones get this wire here; a selected one gets just
                    // its label from this pass.
                    if (!sel) OvSphereWire(pos, r, Camera.Cam.transform.position, top, 2f);
                    if (OvToScreen(pos + Vector3.up * (r + 2f), out var at))
                        OvLabel(at, OvSkyLabel(hz, i), new Color(top.r, top.g, top.b, 1f), true);
                }
                else
                {
                    var size = TerrainBuilder.Vec(hz.Size);
                    var ring = OvZoneRing(hz, pos, size, 0);
                    var half = Vector3.up * (size.y * 0.5f);
                    DrawWorldPolyline(OvShift(ring, half), top, 2.5f);
                    DrawWorldPolyline(OvShift(ring, -half), bottom, 2.5f);
                    // At most about eight vertical posts: a ring of 64 points gives step 8, and a
                    // ring of fewer than 16 points gives step 1, so every point gets a post.
                    int step = Mathf.Max(1, ring.Length / 8);
                    for (int v = 0; v < ring.Length; v += step)
                    {
                        for (int s = 0; s < 4; s++)
                        {
                            // Each post is split into four pieces, each coloured at its midpoint
                            // (1/8, 3/8, 5/8, 7/8 of the way up), which shades it from bottom to
                            // top colour.
                            float f0 = s / 4f, f1 = (s + 1) / 4f;
                            DrawWorldPolyline(OvPts(ring[v] - half + half * 2f * f0, ring[v] - half + half * 2f * f1),
                                Color.Lerp(bottom, top, (f0 + f1) * 0.5f));
                        }
                    }
                    if (OvToScreen(pos + half + Vector3.up * 2f, out var at))
                        OvLabel(at, OvSkyLabel(hz, i), new Color(top.r, top.g, top.b, 1f), true);
                }
            }
        }

        /// <summary>
        /// Outlines hazards carrying a game-mode effect: wave-spawn zones in red, all others in
        /// orange. The bottom ring is drawn bold and the top ring and posts faint, so the floor of
        /// the zone stands out.
        /// </summary>
        private void OvGameZones()
        {
            var map = EditorSession.Map;
            if (map?.Hazards == null) return;
            for (int i = 0; i < map.Hazards.Count; i++)
            {
                var hz = map.Hazards[i];
                var fx = hz?.Effects?.Find(e => e != null && GameModeEffectKinds.Contains(e.Kind ?? ""));
                // Zones without position or size are skipped, since the ring and label need both.
                if (fx == null || hz.Pos == null || hz.Size == null) continue;
                if (!ShowGameZones && !EditorSession.IsSelected(ForgeTag.Kind.Hazard, i)) continue;
                var go = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Hazard, i));
                if (go != null && !go.activeInHierarchy) continue;

                bool spawn = string.Equals(fx.Kind, "wavespawn", StringComparison.OrdinalIgnoreCase);
                bool sel = EditorSession.IsSelected(ForgeTag.Kind.Hazard, i);
                var col = spawn ? OvSpawnZoneRed : OvGameZoneOrange;
                col.a = sel ? 1f : 0.8f;
                var pos = TerrainBuilder.Vec(hz.Pos);
                if (HazardBuilder.IsSphereZone(hz))
                {
                    float r = HazardBuilder.SphereDiameter(hz) * 0.5f;
                    OvSphereWire(pos, r, Camera.Cam.transform.position, col, sel ? 3f : 2f);
                    if (OvToScreen(pos + Vector3.up * (r + 1.5f), out var at))
                        OvLabel(at, OvGameZoneLabel(fx), new Color(col.r, col.g, col.b, 1f), true);
                }
                else
                {
                    var size = TerrainBuilder.Vec(hz.Size);
                    var ring = OvZoneRing(hz, pos, size, 0);
                    var half = Vector3.up * (size.y * 0.5f);
                    DrawWorldPolyline(OvShift(ring, -half), col, sel ? 3f : 2.5f);
                    var faint = col;
                    // Faint lines keep 55% of the base alpha: 0.44 unselected, 0.55 selected.
                    faint.a *= 0.55f;
                    DrawWorldPolyline(OvShift(ring, half), faint, 1.5f);
                    int step = Mathf.Max(1, ring.Length / 8);
                    for (int v = 0; v < ring.Length; v += step)
                        DrawWorldPolyline(OvPts(ring[v] - half, ring[v] + half), faint, 1.5f);
                    if (OvToScreen(pos + half + Vector3.up * 1.5f, out var at))
                        OvLabel(at, OvGameZoneLabel(fx), new Color(col.r, col.g, col.b, 1f), true);
                }
            }
        }

        /// <summary>
        /// Draws gravity fields twice over. The first loop uses map hazard data with a 'planet'
        /// effect; the second uses live ForgePlanet components. Unselected fields are drawn only
        /// when ShowGravityFields is on, at 0.45 alpha and thinner lines.
        /// </summary>
        private void OvPlanetFields()
        {
            if (!ForgeEffectZone.HasPlanets || Camera == null || Camera.Cam == null) return;
            var map = EditorSession.Map;
            var camPos = Camera.Cam.transform.position;
            if (map?.Hazards != null)
            {
                for (int i = 0; i < map.Hazards.Count; i++)
                {
                    var hz = map.Hazards[i];
                    if (hz?.Effects == null || hz.Pos == null || hz.Pos.Length < 3) continue;
                    EffectSpec planet = null;
                    foreach (var fx in hz.Effects)
                        if (fx != null && fx.Kind == "planet") { planet = fx; break; }
                    if (planet == null) continue;
                    var go = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Hazard, i));
                    if (go != null && !go.activeInHierarchy) continue;
                    bool sel = EditorSession.IsSelected(ForgeTag.Kind.Hazard, i);
                    if (!ShowGravityFields && !sel) continue;

                    var col = OvPlanetViolet;
                    col.a = sel ? 1f : 0.45f;
                    float w = sel ? 2.5f : 1.5f;
                    var origin = TerrainBuilder.Vec(hz.Pos);
                    var gravity = origin;
                    // The centre offset is turned by the hazard's yaw only (Rot[1]), so pitch and
                    // roll do not move it. For example, Center (5, 0, 0) at yaw 90 lands 5 m along
                    // -z from the origin.
                    if (planet.Center != null && planet.Center.Length >= 3)
                        gravity += Quaternion.Euler(0f, hz.Rot != null && hz.Rot.Length >= 2 ? hz.Rot[1] : 0f, 0f)
                            * new Vector3(planet.Center[0], planet.Center[1], planet.Center[2]);
                    OvPlanetCross(gravity, origin, camPos, col, w, sel);
                    // An explicit positive Radius wins. Otherwise a sphere zone uses half its
                    // diameter, and any other zone gets only the cross.
                    if (planet.Radius.HasValue && planet.Radius.Value > 0f)
                        OvPlanetSphere(origin, planet.Radius.Value, camPos, col, w, sel);
                    else if (HazardBuilder.IsSphereZone(hz))
                        OvPlanetSphere(origin, HazardBuilder.SphereDiameter(hz) * 0.5f, camPos, col, w, sel);
                }
            }

            // The selected unit is fetched lazily, at most once per call, and only for planets
            // without a Tag.
            string selectedUnit = null;
            bool selectedUnitKnown = false;
            for (int p = 0; p < ForgePlanet.All.Count; p++)
            {
                var planet = ForgePlanet.All[p];
                if (planet == null || planet.Zone == null || planet.Anchor == null || !planet.isActiveAndEnabled) continue;
                bool sel;
                if (planet.Tag != null) sel = EditorSession.IsSelected(planet.Tag);
                else
                {
                    if (!selectedUnitKnown) { selectedUnit = EditorSession.SelectedUnit(); selectedUnitKnown = true; }
                    // A null Unit never matches, even when no unit is selected.
                    sel = planet.Unit != null && planet.Unit == selectedUnit;
                }
                if (!ShowGravityFields && !sel) continue;

                var col = OvPlanetViolet;
                col.a = sel ? 1f : 0.45f;
                float w = sel ? 2.5f : 1.5f;
                var tr = planet.transform;
                OvPlanetCross(tr.position, planet.Anchor.position, camPos, col, w, sel);
                if (planet.Sphere)
                    OvPlanetSphere(tr.position, planet.Reach, camPos, col, w, sel);
                else
                {
                    DrawWorldBox(tr.position, tr.rotation, planet.Zone.Size, col, w);
                    if (sel && OvToScreen(tr.position + tr.up * (planet.Zone.Size.y * 0.5f + 2f), out var at))
                        OvLabel(at, Loc.Tr("Schwerkraftfeld · Kasten", "Gravity field · box"), new Color(col.r, col.g, col.b, 1f), true);
                }
            }
        }

        private void OvPlanetCross(Vector3 gravity, Vector3 origin, Vector3 camPos, Color c, float w, bool selected)
        {
            // Arm length grows with camera distance so the cross stays visible from afar. At 100
            // m, a selected cross gets max(2.5, 3.5) = 3.5 m arms and an unselected one max(1.5,
            // 2) = 2 m.
            float arm = Mathf.Max(selected ? 2.5f : 1.5f, Vector3.Distance(camPos, gravity) * (selected ? 0.035f : 0.02f));
            DrawWorldPolyline(OvPts(gravity - Vector3.right * arm, gravity + Vector3.right * arm), c, w);
            DrawWorldPolyline(OvPts(gravity - Vector3.up * arm, gravity + Vector3.up * arm), c, w);
            DrawWorldPolyline(OvPts(gravity - Vector3.forward * arm, gravity + Vector3.forward * arm), c, w);
            // When the centre lies within 1 cm of the origin, the link line and 'Center' label are
            // skipped, since the cross alone marks both.
            if ((gravity - origin).sqrMagnitude <= 0.0001f) return;
            DrawWorldPolyline(OvPts(origin, gravity), c, w * 0.6f);
            if (selected && OvToScreen(gravity, out var at))
                OvLabel(at, Loc.Tr("Zentrum", "Center"), new Color(c.r, c.g, c.b, 1f), false, 12f, -18f);
        }

        private void OvPlanetSphere(Vector3 center, float r, Vector3 camPos, Color c, float w, bool selected = false)
        {
            OvSphereWire(center, r, camPos, c, w);
            if (selected && OvToScreen(center + Vector3.up * (r + 2f), out var at))
            {
                int rounded = Mathf.RoundToInt(r);
                // The label string is cached and rebuilt only when the rounded radius or the
                // language version changes, so steady frames reuse the same string.
                if (_ovPlanetText == null || rounded != _ovPlanetTextR || _ovPlanetTextLoc != Loc.Version)
                {
                    _ovPlanetText = Loc.Tr($"Schwerkraftfeld · {rounded} m", $"Gravity field · {rounded} m");
                    _ovPlanetTextR = rounded;
                    _ovPlanetTextLoc = Loc.Version;
                }
                OvLabel(at, _ovPlanetText, new Color(c.r, c.g, c.b, 1f), true);
            }
        }
        #endregion

        #region Gizmos

        // Helpers
        private void OvSphereWire(Vector3 center, float r, Vector3 camPos, Color c, float w, bool latitudes = false)
        {
            DrawWorldPolyline(OvCircle(center, Vector3.right, Vector3.forward, r), c, w);
            DrawWorldPolyline(OvCircle(center, Vector3.right, Vector3.up, r), c, w * 0.7f);
            DrawWorldPolyline(OvCircle(center, Vector3.forward, Vector3.up, r), c, w * 0.7f);
            var toCam = camPos - center;
            float dist = toCam.magnitude;
            if (dist > r * 1.02f)
            {
                var dir = toCam / dist;
                // Up is used as the helper axis unless the view direction is nearly vertical,
                // where the cross product would be close to zero; then right is used.
                var u = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
                var v = Vector3.Cross(dir, u);
                // The tangent circle as seen from distance d lies r²/d from the centre with radius
                // r·√(1 − r²/d²). For r = 10 and d = 20 that is 5 m toward the camera with radius
                // about 8.66.
                float rimR = r * Mathf.Sqrt(Mathf.Max(0f, 1f - r * r / (dist * dist)));
                DrawWorldPolyline(OvCircle(center + dir * (r * r / dist), u, v, rimR), c, w);
                // Returning here means latitude rings are drawn only when the camera is inside or
                // near the sphere.
                return;
            }
            if (latitudes)
            {
                // 0.7071 is sin 45°, so the rings sit at ±45° latitude, where height and ring
                // radius are equal.
                float lat = r * 0.7071f;
                DrawWorldPolyline(OvCircle(center + Vector3.up * lat, Vector3.right, Vector3.forward, lat), c, w * 0.6f);
                DrawWorldPolyline(OvCircle(center - Vector3.up * lat, Vector3.right, Vector3.forward, lat), c, w * 0.6f);
            }
        }

        /// <summary>
        /// Fills the shared buffer with a closed ellipse: n segments give n + 1 points, with the
        /// last equal to the first. a and b should be unit and perpendicular to get true radii ra
        /// and rb.
        /// </summary>
        static Vector3[] OvEllipse(Vector3 c, Vector3 a, float ra, Vector3 b, float rb)
        {
            int n = OvCircleBuf.Length - 1;
            float step = Mathf.PI * 2f / n;
            for (int i = 0; i <= n; i++)
                OvCircleBuf[i] = c + a * (Mathf.Cos(i * step) * ra) + b * (Mathf.Sin(i * step) * rb);
            return OvCircleBuf;
        }

        /// <summary>
        /// Same closed loop as OvEllipse with one radius; a and b should be unit and perpendicular
        /// for a true circle. The returned buffer is overwritten by the next OvCircle or OvEllipse
        /// call.
        /// </summary>
        static Vector3[] OvCircle(Vector3 c, Vector3 a, Vector3 b, float r)
        {
            int n = OvCircleBuf.Length - 1;
            float step = Mathf.PI * 2f / n;
            for (int i = 0; i <= n; i++)
                OvCircleBuf[i] = c + (a * Mathf.Cos(i * step) + b * Mathf.Sin(i * step)) * r;
            return OvCircleBuf;
        }

        #endregion
    }
}
