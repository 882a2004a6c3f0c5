/*
 * Draws the editor's inspector panels for island segments and map markers, and the in-world
 * overlay of segment boxes, campfire pivots and fog spheres. Every edit goes through a
 * SegmentPlacer or EditorSession setter and is then followed by Change(...), whose flags differ by
 * kind of edit. Segment edits pass resurface and refreshOnly, marker moves pass resurface without
 * refreshOnly, and on/off switches pass neither. The rotation and tilt controls share WoStepRow,
 * which lays out one chip per step and applies the clicked step only after drawing. Overlay labels
 * are cached per slot and rebuilt only when they go stale.
 */
using System;
using System.Collections.Generic;

using BepInEx;
using BepInEx.Logging;
using LorviNex.Build;
using LorviNex.Format;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.UI;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        /// <summary>
        /// Builds the header note from copy and move state, then the Placement section, then the
        /// segment's fog settings. The Actions row appears only when exactly one object is
        /// selected.
        /// </summary>
        private void DrawSegment(int slot)
        {
            var map = EditorSession.Map;
            // The offset and yaw read here are the base for every edit below. The offset row keeps
            // this yaw and the rotation stepper keeps this offset, so each control changes only
            // its own component.
            var (offset, yaw) = SegmentPlacer.MoveOf(map, slot);
            bool moved = SegmentPlacer.IsMoved(map, slot);
            // The note combines two parts, for example "Copy · moved …" for a moved copy, or "in
            // its original place" for an untouched original.
            string note = (SegmentPlacer.IsCopy(slot) ? Loc.Tr("Kopie · ", "Copy · ") : "")
                + (moved ? Loc.Tr("versetzt " + WoMoveText(offset, yaw), "moved " + WoMoveText(offset, yaw))
                         : Loc.Tr("am Originalort", "in its original place"));
            InspectorHeader(Loc.Tr("Segment", "Segment"), SegmentFocus.Label(slot), note, IconId.Island);
            // The gizmo arrives with 2 (Move); while other objects are selected it would describe one of them, not the segment.
            if (EditorSession.Selection.Count == 1) Actions();
            // Like every section in this partial, the body and its EndSection run only when
            // BeginSection returns true, so each Begin is paired with exactly one End.
            if (BeginSection("wo.seg.place", Loc.Tr("Lage", "Placement"), moved ? Loc.Tr("versetzt", "moved") : Loc.Tr("Original", "Original"), true, IconId.Move))
            {
                // The callback receives the three edited floats, which are rebuilt into a Vector3
                // and written as the new offset.
                Vector3Row(Loc.Tr("Versatz", "Offset"), new[] { offset.x, offset.y, offset.z }, "wo_segoff", v =>
                {
                    // The whole segment travels rigidly.
                    SegmentPlacer.Set(map, slot, new Vector3(v[0], v[1], v[2]), yaw);
                    // All segment placement edits pass the same flags: resurface, refreshOnly and
                    // moved.
                    Change(resurface: true, refreshOnly: true, moved: true);
                });
                // The handle is the segment's campfire; setting it moves the whole segment.
                var handle = SegmentPlacer.PivotWorld(map, slot);
                // The handle row appears only when the pivot resolves to a world position. A
                // segment without one gets no handle row, but it still gets the rotation stepper.
                if (handle.HasValue)
                {
                    Vector3Row(Loc.Tr("Griff", "Handle"), new[] { handle.Value.x, handle.Value.y, handle.Value.z }, "wo_segpiv", v =>
                    {
                        // Unlike the offset row, this writes a world position through the
                        // session's position setter, addressed with a Segment selection for this
                        // slot.
                        EditorSession.SetPosition(new Sel(ForgeTag.Kind.Segment, slot), new Vector3(v[0], v[1], v[2]));
                        Change(resurface: true, refreshOnly: true, moved: true);
                    });
                    // The tooltip attaches to the rect of the row that was just laid out.
                    Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Griff = Lagerfeuer des Segments. Setzt man ihn, wandert das ganze Segment mit.", "Handle = the segment's campfire. Setting it moves the whole segment along."));
                }
                // Each chip adds its step to the yaw read at draw time. For example, a yaw of 90
                // and a chip step of 15 gives 105. The yaw is not wrapped here, and the caption
                // rounds it to whole degrees.
                WoStepRow(Loc.Tr("Drehung", "Rotation"), string.Format("{0:0}°", yaw), WoYawSteps, d =>
                {
                    SegmentPlacer.Set(map, slot, offset, yaw + d);
                    Change(resurface: true, refreshOnly: true, moved: true);
                }, Loc.Tr("Dreht um den Griff (Lagerfeuer des Segments).", "Rotates around the handle (the segment's campfire)."));
                // Box and height rows appear only when the world bounds resolve. Width and depth
                // are the x and z sizes, and the height row spans min.y to max.y, all rounded to
                // whole metres.
                var bounds = SegmentPlacer.WorldBounds(slot);
                if (bounds.HasValue)
                {
                    KeyValue(Loc.Tr("Kasten", "Box"), $"{bounds.Value.size.x:0} × {bounds.Value.size.z:0} m");
                    KeyValue(Loc.Tr("Höhe", "Height"), Loc.Tr($"{bounds.Value.min.y:0} bis {bounds.Value.max.y:0} m", $"{bounds.Value.min.y:0} to {bounds.Value.max.y:0} m"));
                }
                // Singular wording is used only for a count of exactly 1. Zero and every other
                // count take the plural.
                int members = EditorSession.SegmentMembers(slot).Count, native = EditorSession.SegmentNativeCount(slot);
                KeyValue(Loc.Tr("Zieht mit", "Moves along"), Loc.Tr($"{members} {(members == 1 ? "Baustein" : "Bausteine")} · {native} {(native == 1 ? "Insel-Änderung" : "Insel-Änderungen")}", $"{members} {(members == 1 ? "block" : "blocks")} · {native} {(native == 1 ? "island edit" : "island edits")}"));
                // Reset appears only for a moved segment while more than one object is selected.
                // It writes a zero offset and zero yaw.
                if (moved && EditorSession.Selection.Count > 1 && Button(Loc.Tr("Zurück auf Original", "Reset to original"), false, IconId.Undo, height: 28f)) { SegmentPlacer.Set(map, slot, Vector3.zero, 0f); Change(resurface: true, refreshOnly: true, moved: true); }
                Hint(Loc.Tr("Verschiebt Geometrie, Lagerfeuer, Spawnpunkte, Nebelursprung und Spawner. Die Segmentfolge bleibt; den Weg dazwischen baust du. Kapitel-Titel richten sich weiter nach Z.", "Moves the island geometry, campfire, spawn points, fog origin and spawners. The segment order stays; you build the path in between. Chapter titles still follow the Z direction."));
                EndSection();
            }
            // Fog settings are drawn even when the Placement section is collapsed. The false flag
            // distinguishes this call from the fog-origin marker call, which passes true.
            DrawFogSettings(slot, false);
        }

        /// <summary>
        /// Labels are cached against the steps array itself, so the same array yields the same
        /// label array on later frames. A positive step formats as "+15°". Any other step uses an
        /// en dash and the negated value, so -15 gives "–15°" and 0 gives "–0°".
        /// </summary>
        private static string[] WoStepLabels(float[] steps)
        {
            if (WoStepTexts.TryGetValue(steps, out string[] cached)) return cached;
            var labels = new string[steps.Length];
            for (int i = 0; i < steps.Length; i++)
                labels[i] = steps[i] > 0f ? $"+{steps[i]:0}°" : $"–{-steps[i]:0}°";
            // The assignment stores the new labels in the cache and also returns them.
            return WoStepTexts[steps] = labels;
        }

        // A stepper as one line with the chips to its right when they fit; otherwise the caption sits on its own line above the chips. The chosen step is applied only after all chips are drawn.
        private void WoStepRow(string label, string value, float[] steps, Action<float> apply, string tip = null)
        {
            // chipMin is the width of the widest chip label, which every chip must be able to
            // hold.
            int n = steps.Length;
            var labels = WoStepLabels(steps);
            float chipMin = 0f;
            foreach (var l in labels) chipMin = Mathf.Max(chipMin, SizeOf(_chip, l).x);
            string caption = label + "  <color=#f4ebdd><b>" + value + "</b></color>";
            // The caption is measured with a worst-case value instead of the current one. This
            // keeps the beside/above decision from flipping as the shown angle changes length.
            const string worstCaption = "  <b>–000°</b>";
            // Chips sit beside the caption only if both tests pass. First, each chip's share of
            // the width beside the label must hold the widest label. For example, _w 300, LabelW
            // 100 and 4 chips give (300 - 100 - 12) / 4 = 47. Second, the worst-case caption must
            // fit in LabelW - 6.
            bool beside = (_w - LabelW - 4f * (n - 1)) / n >= chipMin
                && SizeOf(_status, Cat(label, worstCaption)).x <= LabelW - 6f;
            Rect chips;
            if (beside)
            {
                Rect line = Line(24f);
                Rect captionRect = new Rect(line.x, line.y, LabelW - 6f, line.height);
                Tip(captionRect, tip);
                Lbl(captionRect, caption, _status);
                // In the beside case the chip strip starts at LabelW and takes the rest of the
                // line.
                chips = new Rect(line.x + LabelW, line.y, line.width - LabelW, 24f);
            }
            else
            {
                Rect captionRect = Line(HpCapH);
                Tip(captionRect, tip);
                Lbl(captionRect, caption, _status);
                // In the stacked case the chips get a full-width line of their own below the
                // caption.
                chips = Line(24f);
            }
            // Chips are separated by 4-pixel gaps. For example, a strip 200 wide with 4 chips
            // gives (200 - 12) / 4 = 47 per chip.
            float each = (chips.width - 4f * (n - 1)) / n;
            // This holds the clicked step until all chips are drawn. If more than one chip
            // reported a click, the later one wins.
            float? step = null;
            for (int i = 0; i < n; i++)
            {
                var b = new Rect(chips.x + i * (each + 4f), chips.y, each, 24f);
                Tip(b, tip);
                if (UiButton(b, labels[i], _chip)) step = steps[i];
            }
            // A 2-pixel gap separates the row from whatever follows.
            LayoutSpace(2f);
            if (step.HasValue) apply(step.Value);
        }

        /// Every segment as an outlined box with its label, plus each segment's fog sphere. A selected segment is drawn opaque with a second, lifted outline, so the object you are moving stays in view while the others fade back.
        private void DrawSegmentOverlay()
        {
            // Biome maps get no overlay. A null map reads as not a biome here, and is then stopped
            // by the HasMap check.
            if (EditorSession.Map?.IsBiome ?? false) return;
            if (!_showSegments && !_showFogSpheres) return;
            if (!EditorSession.HasMap || !SegmentPlacer.Remembered) return;
            // Drawing happens only on left tab 2, or while a segment is the selected kind.
            if (_leftTab != 2 && EditorSession.SelectedKind.GetValueOrDefault() != ForgeTag.Kind.Segment) return;
            var map = EditorSession.Map;
            // The fog sphere is drawn for every segment, selected or not.
            if (_showFogSpheres)
            for (int i = 0; i < 5; i++)
            {
                if (SegmentFocus.IsOff(i)) continue;
                var state = SegmentPlacer.FogState(i);
                var info = SegmentPlacer.FogOf(i);
                // A slot is skipped when it has no fog state, its fog is off, or it has no origin
                // object to centre on.
                if (!state.HasValue || !state.Value.on || info?.Origin == null) continue;
                var fogTone = SegmentPlacer.ColorOf(i);
                fogTone.a = 0.55f;
                Vector3 centre = info.Origin.transform.position;
                DrawWorldSphere(centre, state.Value.size, fogTone);
                // The label anchors at the sphere's top point, which is the centre raised by the
                // radius. A z above 0 means the point is in front of the camera. The y is flipped
                // for GUI coordinates, and the 320×24 rect is centred on the point.
                Vector3 up = Camera.Cam.WorldToScreenPoint(centre + Vector3.up * state.Value.size);
                if (up.z > 0f) WorldLabel(new Rect(up.x - 160f, Screen.height - up.y - 12f, 320f, 24f), WoFogLabel(i, state.Value.size), new Color(fogTone.r, fogTone.g, fogTone.b, 0.9f), TextAnchor.MiddleCenter);
            }
            if (!_showSegments) return;
            for (int i = 0; i < SegmentFocus.Count; i++)
            {
                if (SegmentFocus.IsOff(i)) continue;
                bool selected = EditorSession.IsSelected(ForgeTag.Kind.Segment, i);
                var tone = SegmentPlacer.ColorOf(i);
                // Unselected boxes draw with 0.7 alpha and their labels with 0.85. A selected
                // segment keeps full alpha for both.
                if (!selected) tone.a = 0.7f;
                var colour = new Color(tone.r, tone.g, tone.b, selected ? 1f : 0.85f);
                string label = WoSegLabel(i, SegmentPlacer.IsMoved(map, i));
                // One segment can yield several corner sets. Each set gets its own box and its own
                // label.
                foreach (var c in SegmentPlacer.Corners(i))
                {
                    WoDrawBox(c, tone, 0f);
                    // The second outline is raised 0.6 units above the first.
                    if (selected) WoDrawBox(c, tone, 0.6f);
                    // The label sits at the mean of corners 2, 3, 6 and 7.
                    Vector3 lab = (c[2] + c[3] + c[6] + c[7]) * 0.25f;
                    Vector3 p = Camera.Cam.WorldToScreenPoint(lab);
                    if (p.z > 0f) WorldLabel(new Rect(p.x - 160f, Screen.height - p.y - 12f, 320f, 24f), label, colour, TextAnchor.MiddleCenter);
                }
                // The campfire is the segment's rotation pivot, the handle 2 (Move) grabs; a short upward stroke marks it.
                var pivot = SegmentPlacer.PivotWorld(map, i);
                if (pivot.HasValue)
                {
                    // The pivot is marked by a circle of radius 4 and a 12-unit upward stroke.
                    DrawWorldCircle(pivot.Value, 4f, tone);
                    DrawWorldPolyline(OvPts(pivot.Value, pivot.Value + Vector3.up * 12f), tone);
                }
            }
        }

        /// One cached label per slot for the redraw loop: rebuilt when its value or the language changes, and refreshed every half second.
        private static WoLabel WoLabelOf(Dictionary<int, WoLabel> cache, int slot, float value, out bool stale)
        {
            // A slot's entry is created on first use. Its null Text makes it stale immediately.
            if (!cache.TryGetValue(slot, out var l)) cache[slot] = l = new WoLabel();
            // A label is stale when it has no text yet, the language version changed, the tracked
            // value differs, or more than half a second has passed in unscaled time.
            stale = l.Text == null || l.Loc != Loc.Version || !l.Value.Equals(value) || Time.unscaledTime - l.At > 0.5f;
            // Only the bookkeeping is stamped here. The caller must fill Text when stale is true,
            // or the entry stays stale every frame.
            if (stale) { l.Loc = Loc.Version; l.Value = value; l.At = Time.unscaledTime; }
            return l;
        }

        private string WoSegLabel(int slot, bool moved)
        {
            // The moved flag is tracked as 1 or 0, so moving or resetting the segment rebuilds its
            // label.
            var l = WoLabelOf(_woSegLabels, slot, moved ? 1f : 0f, out bool stale);
            if (stale) l.Text = SegmentFocus.Label(slot) + (moved ? Loc.Tr(" · versetzt", " · moved") : "");
            return l.Text;
        }
        private string WoFogLabel(int slot, float size)
        {
            // The radius is the tracked value, so any size change rebuilds the label, even one
            // that rounds to the same shown metres.
            var l = WoLabelOf(_woFogLabels, slot, size, out bool stale);
            if (stale)
            {
                string name = SegmentFocus.Label(slot);
                l.Text = Loc.Tr($"Nebelkugel {name} · r {size:0} m", $"Fog sphere {name} · r {size:0} m");
            }
            return l.Text;
        }

        /// <summary>
        /// Each entry of OvBoxEdges lists corner indices that form one polyline. All points are
        /// raised by lift before drawing.
        /// </summary>
        private void WoDrawBox(Vector3[] corners, Color color, float lift)
        {
            Vector3 up = Vector3.up * lift;
            for (int e = 0; e < OvBoxEdges.Length; e++)
            {
                var edge = OvBoxEdges[e];
                // Each edge index gets one buffer, allocated on first use and refilled on every
                // call, so drawing a box allocates no new arrays per edge.
                var buf = _woEdgeBuf[e] ??= new Vector3[edge.Length];
                for (int k = 0; k < edge.Length; k++) buf[k] = corners[edge[k]] + up;
                DrawWorldPolyline(buf, color);
            }
        }

        /// <summary>
        /// Spawn markers have their own panel and leave here at once. Every other marker gets the
        /// header, the Placement section and then type-specific sections.
        /// </summary>
        private void DrawMarker(int index)
        {
            var marker = EditorSession.Markers[index];
            if (marker.Type == ForgeTag.MarkerType.Spawn) { DrawSpawn(index); return; }
            bool moved = marker.Overridden;
            // "switched off" is shown only for markers that can be hidden and currently are.
            string note = (WoCanHide(marker) && marker.Hidden ? Loc.Tr("ausgeschaltet · ", "switched off · ") : "") + (moved ? Loc.Tr("verschoben", "moved") : Loc.Tr("an der Originalposition", "at its original position"));
            InspectorHeader(WoMarkerKind(marker.Type), marker.Label, note, WoMarkerIcon(marker.Type));
            if (EditorSession.Selection.Count == 1) Actions();
            if (BeginSection("wo.marker.place", Loc.Tr("Lage", "Placement"), moved ? Loc.Tr("verschoben", "moved") : Loc.Tr("Original", "Original"), true, IconId.Move))
            {
                var p = marker.Position;
                Vector3Row(Loc.Tr("Position", "Position"), new[] { p.x, p.y, p.z }, "wo_mpos", v =>
                {
                    // Unlike segment edits, marker moves pass refreshOnly false.
                    EditorSession.SetPosition(new Sel(ForgeTag.Kind.Marker, index), new Vector3(v[0], v[1], v[2]));
                    Change(resurface: true, refreshOnly: false, moved: true);
                });
                // A stage fire can only be turned and scaled once it has been placed.
                if (marker.IsStageFire)
                {
                    var sel = new Sel(ForgeTag.Kind.Marker, index);
                    var kit = StageFires.Of(marker.StageKey);
                    // Controls are disabled only when a kit exists, is Naked and is not yet
                    // Placed. A missing kit leaves them enabled.
                    bool placed = kit == null || !kit.Naked || kit.Placed;
                    // Everything drawn until GUI.enabled is restored is greyed out while the fire
                    // is unplaced. The hint after the restore stays readable.
                    GUI.enabled = placed;
                    // Axis 1 is yaw. The callback reads the rotation again when it runs, instead
                    // of using the value shown in the caption.
                    WoStepRow(Loc.Tr("Drehung", "Rotation"), string.Format("{0:0}°", EditorSession.RotationOf(sel).y),
                        WoYawSteps, d => { EditorSession.SetRotation(sel, EditorSession.RotateEuler(EditorSession.RotationOf(sel), 1, d)); Change(resurface: true, refreshOnly: false, moved: true); },
                        Loc.Tr("Um die Hochachse drehen. Auch mit 3 (Drehen) und Mausrad.", "Rotate around the vertical axis. Also with 3 (Rotate) and the mouse wheel."));
                    InRotation(EditorSession.RotationOf(sel), v => { EditorSession.SetRotation(sel, v); Change(resurface: true, refreshOnly: false, moved: true); });
                    // Size ranges from 0.25× to 4×. Only a difference above 0.005 from the stored
                    // scale counts as an edit, so an untouched slider triggers no Change.
                    float sc = Slider(Loc.Tr("Größe", "Size"), EditorSession.ScaleOf(sel), 0.25f, 4f, "×");
                    if (Mathf.Abs(sc - EditorSession.ScaleOf(sel)) > 0.005f) { EditorSession.SetScale(sel, sc); Change(resurface: true, refreshOnly: false, moved: true); }
                    GUI.enabled = true;
                    if (!placed) Hint(Loc.Tr("Erst setzen („Setzen“ in Welt › Etappen), dann drehen.", "Place it first (“Place” in World › Stages), then rotate."));
                    else Hint(Loc.Tr("Rad = Y, Strg+Rad = kippen, Alt+Rad = rollen, Umschalt+Rad = Größe. Kippen, Rollen und Größe gelten nur fürs Feuer – der Proviant bleibt aufrecht. Eine Statue zum Wiederbeleben setzt du als „RespawnChest“ aus dem Katalog.", "Wheel = Y, Ctrl+wheel = tilt, Alt+wheel = roll, Shift+wheel = size. Tilt, roll and size only apply to the fire – the food stays upright. Place a revive statue as “RespawnChest” from the catalog."));
                }
                // For a moved marker the stored original position is shown with whole-number
                // coordinates.
                if (moved) KeyValue(Loc.Tr("Original", "Original"), $"{marker.Original.x:0}, {marker.Original.y:0}, {marker.Original.z:0}");
                else Hint(Loc.Tr("Originalposition des Spiels. Mit 2 verschieben; die Karte merkt sich nur die Abweichung.", "The game's original position. Press 2 to move it; the map only stores the difference."));
                // As with segments, reset appears only for a moved marker while several objects
                // are selected.
                if (moved && EditorSession.Selection.Count > 1 && Button(Loc.Tr("Zurück auf Original", "Reset to original"), false, IconId.Undo, height: 28f)) EditorSession.ResetMarker(index);
                if (marker.Type == ForgeTag.MarkerType.Spawn)
                    Hint(Loc.Tr("Spawnpunkt 1 ist der Start des ersten Spielers; die anderen folgen der Sitznummer.", "Spawn point 1 is where the first player starts; the others follow the seat number."));
                // The play start is the marker's current position, including any move.
                if (Button(Loc.Tr("Spieler hierher setzen", "Play from here"), false, IconId.Play, Loc.Tr("Spielen ab diesem Marker – F8 kehrt in den Editor zurück.", "Start playing at this marker – F8 takes you back to the editor."), 28f))
                    EditorMode.Instance.PlayHere(marker.Position);
                EndSection();
            }
            // The Nadir option needs both a stage fire and a non-empty stage key.
            if (marker.IsStageFire && !string.IsNullOrEmpty(marker.StageKey)) WoFireNadir(marker.StageKey);
            if (marker.Type == ForgeTag.MarkerType.FogOrigin)
                DrawFogSettings(SegmentPlacer.FogSlotOf(marker.Transform), true);
            if (marker.Type == ForgeTag.MarkerType.FogWall) DrawFogWall(index);
            if (marker.Type == ForgeTag.MarkerType.Weather) DrawWeather(index);
        }

        /// Lets lighting a stage fire lead into the Nadir. Shown only when the map has a base.
        private void WoFireNadir(string key)
        {
            // Without a base on the map, the section is not drawn at all.
            if (EditorSession.Map?.Base == null) return;
            // The fire counts as leading into the Nadir when its key matches one of the map's
            // Nadir fires, ignoring case.
            bool on = GmNadirFires(EditorSession.Map).Exists(f => string.Equals(f, key, StringComparison.OrdinalIgnoreCase));
            if (!BeginSection("wo.marker.nadir", Loc.Tr("Ende: Nadir", "Ending: Nadir"), on ? Loc.Tr("führt ins Nadir", "leads to the Nadir") : Loc.Tr("aus", "off"), on, IconId.Target)) return;
            bool now = Toggle(Loc.Tr("Anzünden führt ins Nadir", "Lighting it leads into the Nadir"), on, Loc.Tr("Statt in die nächste Etappe warpt das Anzünden alle ins Nadir – als Ende oder als alternatives Ende neben dem Helikopter. Nur dann bleibt das Nadir in der Karte.", "Instead of the next stage, lighting it warps everyone into the Nadir – as the ending or an alternative ending next to the helicopter. Only then does the Nadir stay in the map."));
            // The toggle's result is handed to Later instead of being applied inside the drawing
            // code.
            if (now != on) Later(() => GmSetNadirFire(key, now));
            // The reload note depends only on the map state, not on the toggle just drawn.
            if (GmNadirNeedsReload(EditorSession.Map)) Muted(Loc.Tr("Das Nadir ist erst nach dem nächsten Laden der Karte da.", "The Nadir is only there after the map is loaded again."));
            EndSection();
        }

        /// Switch, size and notes for a weather zone.
        private void DrawWeather(int index)
        {
            var marker = EditorSession.Markers[index];
            var sel = new Sel(ForgeTag.Kind.Marker, index);
            // The raw kind chooses the hint text below. The displayed name from CmWeatherKind is
            // used in titles and captions.
            string kind = MarkerOverrides.WeatherKind(marker.Transform);
            string shown = EditorSession.CmWeatherKind(kind);
            Vector3? size = MarkerOverrides.ZoneSize(marker.Transform);
            // A weather zone counts as on while its marker is not hidden. Turning it off writes
            // hidden and passes no Change flags.
            bool on = !marker.Hidden;
            if (!BeginSection("wo.weather", shown, on ? Loc.Tr("an", "on") : Loc.Tr("aus", "off"), true, IconId.Wind)) return;
            bool now = Toggle(Loc.Tr(shown + " eingeschaltet", shown + " enabled"), on, Loc.Tr("Aus = die Zone wirkt nicht mehr; die Karte merkt es sich.", "Off = the zone no longer has any effect; the map remembers it."));
            if (now != on) { EditorSession.SetMarkerHidden(index, !now); Change(resurface: false, refreshOnly: false, moved: false); }
            // Size controls appear only when the zone reports a box size. The scale slider ranges
            // from 0.1× to 4×.
            if (size.HasValue)
            {
                float sc = Slider(Loc.Tr("Größe", "Size"), EditorSession.ScaleOf(sel), 0.1f, 4f, "×");
                if (Mathf.Abs(sc - EditorSession.ScaleOf(sel)) > 0.005f) { EditorSession.SetScale(sel, sc); Change(resurface: true, refreshOnly: false, moved: true); }
                KeyValue(Loc.Tr("Kasten", "Box"), Loc.Tr($"{size.Value.x:0} × {size.Value.z:0} m, Höhe {size.Value.y:0} m", $"{size.Value.x:0} × {size.Value.z:0} m, height {size.Value.y:0} m"));
            }
            // The hint matches three raw kinds exactly. Any other kind, such as a storm zone, gets
            // the wind-and-status text.
            Hint(kind == "Tornados" ? Loc.Tr("Setzt Tornados an den Punkten seiner Kinder ab – verschieben versetzt alle.", "Spawns tornadoes at its child points – moving it moves them all.")
                : kind == "Eruptionen" ? Loc.Tr("Lässt um seine Position Eruptionen aufsteigen, sobald Spieler im Z-Bereich sind.", "Makes eruptions rise around its position once players are within its Z range.")
                : kind == "Sonderwetter" ? Loc.Tr("Zone für das Sonderwetter des Tages (Lichtprofil, Effekte) – gilt, solange man im Kasten steht.", "Zone for the day's special weather (light profile, effects) – applies while you stand inside the box.")
                : Loc.Tr($"{shown}: Wind und Status wirken auf alle im Kasten, solange der Sturm läuft. Die Zone folgt ihrem Segment; mit 2 verschieben.", $"{shown}: wind and status affect everyone inside the box while the storm is on. The zone follows its segment; press 2 to move it."));
            string catWeather = PrefabCategories.Display("Gefahren & Wetter");
            Hint(Loc.Tr($"Eigenes Wetter: unter „{catWeather}“ eine Windzone (Schnee-, Regen-, Windsturm) oder Tornados aufziehen.",
                $"Custom weather: add a wind zone (snowstorm, rainstorm or windstorm) or tornadoes from “{catWeather}”."));
            EndSection();
        }

        /// Switch, rotation, tilt and size for a fog wall.
        private void DrawFogWall(int index)
        {
            var marker = EditorSession.Markers[index];
            var sel = new Sel(ForgeTag.Kind.Marker, index);
            // A wall whose transform name lacks "Prev" gets the forward-blocking description. A
            // name containing it gets the way-back text. A missing transform also counts as the
            // way-back kind.
            bool author = marker.Transform != null && !marker.Transform.name.Contains("Prev");
            bool on = !marker.Hidden;
            // The game's wall is 800 m wide at scale 1, so a scale of 1.5 shows 1200 m.
            float width = EditorSession.ScaleOf(sel) * 800f;
            // The header badge text is built only on repaint passes. Other passes give null.
            if (!BeginSection("wo.fogwall", Loc.Tr("Nebelwand", "Fog wall"), !IsRepaint ? null : on ? $"{width:0} m" : Loc.Tr("aus", "off"), true, IconId.Wall)) return;
            Muted(author ? Loc.Tr("Sperrt den Weg ins nächste Segment, bis das Lagerfeuer brennt – das Spiel stellt sie, solange dieses Segment das aktuelle ist.", "Blocks the way into the next segment until the campfire is lit – the game raises it while this segment is the current one.")
                         : Loc.Tr("Sperrt den Rückweg, sobald das nächste Segment begonnen hat.", "Blocks the way back once the next segment has started."));
            bool now = Toggle(Loc.Tr("Wand eingeschaltet (aus = unsichtbar, durchlässig)", "Wall enabled (off = invisible and passable)"), on, null);
            if (now != on) { EditorSession.SetMarkerHidden(index, !now); Change(resurface: false, refreshOnly: false, moved: false); }
            Vector3 rot = EditorSession.RotationOf(sel);
            WoStepRow(Loc.Tr("Drehung", "Rotation"), string.Format("{0:0}°", rot.y), WoYawSteps, d => { EditorSession.SetRotation(sel, EditorSession.RotateEuler(EditorSession.RotationOf(sel), 1, d)); Change(resurface: true, refreshOnly: false, moved: true); }, Loc.Tr("Um die Hochachse drehen", "Rotate around the vertical axis"));
            // Axis 0 is tilt. The shown angle goes through DeltaAngle, so a stored 350° reads as
            // -10°.
            WoStepRow(Loc.Tr("Neigung", "Tilt"), string.Format("{0:0}°", Mathf.DeltaAngle(0f, rot.x)), WoTiltSteps, d => { EditorSession.SetRotation(sel, EditorSession.RotateEuler(EditorSession.RotationOf(sel), 0, d)); Change(resurface: true, refreshOnly: false, moved: true); }, Loc.Tr("Nach vorn oder hinten kippen", "Tilt forward or backward"));
            // Size ranges from 0.1× to 3×, which is 80 m to 2400 m wide.
            float sc = Slider(Loc.Tr("Größe", "Size"), EditorSession.ScaleOf(sel), 0.1f, 3f, "×");
            if (Mathf.Abs(sc - EditorSession.ScaleOf(sel)) > 0.005f) { EditorSession.SetScale(sel, sc); Change(resurface: true, refreshOnly: false, moved: true); }
            // The width is read again after a possible SetScale, so it shows the new scale in the
            // same frame.
            KeyValue(Loc.Tr("Breite", "Width"), Loc.Tr($"{EditorSession.ScaleOf(sel) * 800f:0} m  (Spiel: 800 m)", $"{EditorSession.ScaleOf(sel) * 800f:0} m  (game: 800 m)"));
            Hint(Loc.Tr("Mit 2 verschieben; Drehung, Neigung und Größe stellst du hier ein.", "Press 2 to move it; set rotation, tilt and size here."));
            string catHaz = PrefabCategories.Display("Gefahren & Wetter");
            string kindWall = HazardCatalog.Display("Sperrwand");
            Hint(Loc.Tr($"Eigene Wände: „{kindWall}“ unter „{catHaz}“ aufziehen und ihr das Segment geben, in dem sie sperrt.",
                $"Custom walls: add a “{kindWall}” from “{catHaz}” and give it the segment it blocks."));
            EndSection();
        }

        /// <summary>
        /// Reapplies the fog settings of the whole current map, then signals a change with no
        /// resurface, refresh or move flags.
        /// </summary>
        private void FogChanged()
        {
            SegmentPlacer.ApplyFogSettings(EditorSession.Map);
            Change(resurface: false, refreshOnly: false, moved: false);
        }
    }
}
