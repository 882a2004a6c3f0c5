/*
 * Reads and writes the position, rotation, scale and bounding box of selected editor items,
 * dispatching on each selection's kind to the matching map spec list, marker, native scene object
 * or segment placer. Getters mostly read the map specs, but native objects, fog walls and some
 * markers are read from live scene transforms. Setters write the new values back into the specs,
 * marker transforms or placement helpers, and ApplyLive then runs the per-item ApplyLive for every
 * selected item. Rock handles sit at the visible mesh centre through an offset cached once per
 * frame, and SetPosition subtracts that same offset so the stored pivot round-trips. Effect zone
 * scaling multiplies sizes snapshotted by RememberZoneScale, so that call has to come before
 * SetScale, and ForgetZoneScale drops the snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;


namespace LorviNex.Editor
{
    internal static partial class EditorSession
    {
        /// <summary>
        /// True when any non-null constraint has a "type" of ForgePolygonMask, compared ignoring
        /// case. A null spec or a null constraint list gives false.
        /// </summary>
        internal static bool IsPolygonArea(ScatterSpec sc) =>
            sc?.Constraints != null &&
            sc.Constraints.Any(c => c != null &&
                string.Equals(c.Value<string>("type"), "ForgePolygonMask",
                    StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Each branch checks the index against its list's count and returns null when it is out of
        /// range or no map is loaded. Rocks add the handle offset, while native objects and
        /// segments are resolved through their own catalogs.
        /// </summary>
        internal static Vector3? PositionOf(Sel sel)
        {
            if (!HasMap) return null;
            switch (sel.Kind)
            {
                case ForgeTag.Kind.Terrain:
                    if (sel.Index < Map.Terrain.Count) return TerrainBuilder.Vec(Map.Terrain[sel.Index].Origin);
                    break;
                case ForgeTag.Kind.Prop:
                    if (sel.Index < Map.Props.Count) return TerrainBuilder.Vec(Map.Props[sel.Index].Pos);
                    break;
                case ForgeTag.Kind.Scatter:
                    if (sel.Index < Map.Scatters.Count) return TerrainBuilder.Vec(Map.Scatters[sel.Index].Center);
                    break;
                case ForgeTag.Kind.Hazard:
                    if (sel.Index < Map.Hazards.Count) return TerrainBuilder.Vec(Map.Hazards[sel.Index].Pos);
                    break;
                case ForgeTag.Kind.Rock:    //Handle sits on the visible mesh. Spec keeps the visual pivot
                    // Rocks is the only list here that is null-checked before indexing.
                    if (Map.Rocks != null && sel.Index < Map.Rocks.Count)
                        return TerrainBuilder.Vec(Map.Rocks[sel.Index].Pos) + RockHandleOffset(sel.Index);
                    break;
                case ForgeTag.Kind.Marker:
                    if (sel.Index < Markers.Count) return Markers[sel.Index].Position;
                    break;
                case ForgeTag.Kind.Native:
                    var obj = NativeCatalog.Object(sel.Index);
                    // Unity's bool conversion also treats a destroyed object as missing, so null
                    // is returned for it.
                    return obj ? obj.transform.position : (Vector3?)null;
                case ForgeTag.Kind.Segment:
                    return SegmentPlacer.PivotWorld(Map, sel.Index);
            }
            return null;
        }

        internal static Vector3? SelectedPosition()
        {
            // Only the first selected item supplies the position.
            if (Selection.Count == 0) return null;
            return PositionOf(Selection[0]);
        }

        //Distance from a rock's transform origin to the centre of its visible mesh
        internal static Vector3 RockHandleOffset(int index)
        {
            // Planet rocks, out-of-range indices and a missing map all get no offset, so their
            // handle stays on the spec pivot.
            if (!HasMap || Map.Rocks == null || index < 0 || index >= Map.Rocks.Count ||
                Map.Rocks[index]?.Planet != null) return Vector3.zero;
            // The offset is cached per frame number. Repeated calls within one frame reuse it, and
            // a later frame measures the mesh again.
            int frame = Time.frameCount;
            if (RockHandleCache.TryGetValue(index, out var hit) && hit.Item1 == frame) return hit.Item2;
            Vector3 offset = Vector3.zero;
            var root = ObjectOf(new Sel(ForgeTag.Kind.Rock, index));
            // With no scene object or no usable mesh the offset stays zero, and that zero is still
            // cached for this frame.
            if (root != null && RockMeshBounds(index) is Bounds b)
                offset = b.center - root.transform.position;
            RockHandleCache[index] = (frame, offset);
            return offset;
        }

        //World bounds of a rock's visible mesh filters on the same layer. Null when none exist yet
        internal static Bounds? RockMeshBounds(int index)
        {
            var root = ObjectOf(new Sel(ForgeTag.Kind.Rock, index));
            if (root == null) return null;
            // Fills the shared scratch list with every MeshFilter under the root, inactive ones
            // included.
            root.GetComponentsInChildren(true, RockMeshScratch);
            Bounds? acc = null;
            foreach (var mf in RockMeshScratch)
            {
                var mesh = mf ? mf.sharedMesh : null;
                // Skips destroyed filters, empty meshes and filters on a different layer from the
                // root. Only same-layer visible geometry counts.
                if (mesh == null || mesh.vertexCount == 0 || mf.gameObject.layer != root.layer) continue;
                var r = mf.GetComponent<Renderer>();
                if (r == null) continue;
                // Bounds is a struct, so it is grown on a copy and stored back.
                if (acc.HasValue)
                {
                    var b = acc.Value;
                    b.Encapsulate(r.bounds);
                    acc = b;
                }
                else acc = r.bounds;
            }
            // Empties the shared scratch list so the next call starts clean.
            RockMeshScratch.Clear();
            return acc;
        }

        internal static Bounds? BoundsOf(Sel sel)
        {
            if (!HasMap) return null;
            switch (sel.Kind)
            {
                // The base scatter box is the Size footprint, at least 4 units on each horizontal
                // axis and 4 high, centred on Center.
                case ForgeTag.Kind.Scatter
                    when sel.Index < Map.Scatters.Count:
                    var sc = Map.Scatters[sel.Index];
                    var ctr = TerrainBuilder.Vec(sc.Center);
                    var box = new Bounds(ctr, new Vector3(Mathf.Max(4f, sc.Size[0]), 4f, Mathf.Max(4f, sc.Size[1])));
                    foreach (var c in sc.Constraints ?? new List<JObject>())
                    {
                        // The type is compared case-sensitively here. Points are a flat x,z list,
                        // and at least six numbers (three corners) are needed.
                        if ((string)c["type"] != "ForgePolygonMask") continue;
                        var pts = c["points"] as JArray;
                        if (pts == null || pts.Count < 6) continue;
                        float mnX = float.MaxValue, mxX = float.MinValue, mnZ = float.MaxValue, mxZ = float.MinValue;
                        // Takes the min and max over the x,z pairs and ignores an odd trailing
                        // value. For example, [0,0, 10,0, 10,20] gives a 10×20 box centred at (5,
                        // centre y, 10).
                        for (int k = 0; k + 1 < pts.Count; k += 2)
                        {
                            float px = (float)pts[k], pz = (float)pts[k + 1];
                            mnX = Mathf.Min(mnX, px);
                            mxX = Mathf.Max(mxX, px);
                            mnZ = Mathf.Min(mnZ, pz);
                            mxZ = Mathf.Max(mxZ, pz);
                        }
                        box = new Bounds(new Vector3((mnX + mxX) * 0.5f, ctr.y, (mnZ + mxZ) * 0.5f),
                            new Vector3(Mathf.Max(4f, mxX - mnX), 4f, Mathf.Max(4f, mxZ - mnZ)));
                        // Only the first usable polygon mask shapes the box.
                        break;
                    }
                    {
                        var obj = ObjectOf(sel);
                        // Child heights of the spawned scatter object stretch the box vertically.
                        int n = obj != null ? obj.transform.childCount : 0;
                        if (n > 0)
                        {
                            float mnY = float.MaxValue, mxY = float.MinValue;
                            // Samples a strided subset of children. For example, 1000 children
                            // give a step of 5 and 200 samples, and fewer than 400 children give a
                            // step of 1, so every child is read.
                            int step = Mathf.Max(1, n / 200);
                            for (int i = 0; i < n; i += step)
                            {
                                float y = obj.transform.GetChild(i).position.y;
                                mnY = Mathf.Min(mnY, y);
                                mxY = Mathf.Max(mxY, y);
                            }
                            // A 1-wide column at the box centre only widens the box in Y, because
                            // the X and Z size is already at least 4.
                            box.Encapsulate(new Bounds(new Vector3(box.center.x, (mnY + mxY) * 0.5f, box.center.z),
                                new Vector3(1f, Mathf.Max(4f, mxY - mnY), 1f)));
                        }
                        return box;
                    }
                case ForgeTag.Kind.Terrain when sel.Index < Map.Terrain.Count:
                    var tr = Map.Terrain[sel.Index];
                    var origin = TerrainBuilder.Vec(tr.Origin);
                    // Size counts grid vertices, so the span is (count − 1) × CellSize. For
                    // example, 257 vertices at a CellSize of 2 give 512. Abs keeps a negative cell
                    // size positive.
                    float tw = Mathf.Abs((tr.Size[0] - 1) * tr.CellSize);
                    float td = Mathf.Abs((tr.Size[1] - 1) * tr.CellSize);
                    float th = 8f;
                    // Only "b64" height data has a known range. Its spread sets the height, with a
                    // minimum of 8.
                    if (tr.Heights != null && string.Equals(tr.Heights.Kind, "b64", StringComparison.OrdinalIgnoreCase))
                        th = Mathf.Max(8f, Mathf.Abs(tr.Heights.Max - tr.Heights.Min));
                    return new Bounds(origin, new Vector3(Mathf.Max(4f, tw), th, Mathf.Max(4f, td)));
                case ForgeTag.Kind.Hazard when sel.Index < Map.Hazards.Count:
                    var h = Map.Hazards[sel.Index];
                    // Needs three size components, otherwise it falls back to a 20-unit cube. Each
                    // axis is at least 4.
                    var hsz = h.Size != null && h.Size.Length >= 3 ? TerrainBuilder.Vec(h.Size) : Vector3.one * 20f;
                    return new Bounds(TerrainBuilder.Vec(h.Pos), Vector3.Max(hsz, Vector3.one * 4f));
                case ForgeTag.Kind.Rock when Map.Rocks != null && sel.Index < Map.Rocks.Count:
                    // Prefers the real mesh bounds, grown by 1 unit in total per axis. The spec
                    // size is used only when no mesh exists yet.
                    if (RockMeshBounds(sel.Index) is { } m) { m.Expand(1f); return m; }
                    var r = Map.Rocks[sel.Index];
                    var rsz = r.Size != null && r.Size.Length >= 3 ? TerrainBuilder.Vec(r.Size) : Vector3.one * 20f;
                    return new Bounds(TerrainBuilder.Vec(r.Pos), Vector3.Max(rsz, Vector3.one * 4f));
            }
            // Reached by every other kind and by any case whose index guard failed.
            var go = ObjectOf(sel);
            if (go == null)
            {
                var pos = PositionOf(sel);
                // With no scene object there is just a 6-unit cube around the position, or null if
                // there is no position either.
                return pos.HasValue ? (Bounds?)new Bounds(pos.Value, Vector3.one * 6f) : null;
            }
            var rends = go.GetComponentsInChildren<Renderer>();
            if (rends.Length == 0) return new Bounds(go.transform.position, Vector3.one * 6f);
            // Starts from the first renderer. Encapsulating it again in the loop leaves the box
            // unchanged.
            var b = rends[0].bounds;
            foreach (var r in rends) b.Encapsulate(r.bounds);
            b.Expand(1f);
            return b;
        }

        internal static Bounds? SelectedBounds() =>
            Selection.Count > 0 ? BoundsOf(Selection[0]) : null;

        internal static void SetPosition(Sel sel, Vector3 position)
        {
            // Without a map this does nothing, and out-of-range indices fall through every guarded
            // case and are ignored.
            if (!HasMap) return;
            var a = Arr(position);
            switch (sel.Kind)
            {
                case ForgeTag.Kind.Terrain when sel.Index < Map.Terrain.Count:
                    Map.Terrain[sel.Index].Origin = a;
                    break;
                case ForgeTag.Kind.Prop when sel.Index < Map.Props.Count:
                    Map.Props[sel.Index].Pos = a;
                    break;
                case ForgeTag.Kind.Scatter when sel.Index < Map.Scatters.Count:
                    Map.Scatters[sel.Index].Center = a;
                    break;
                case ForgeTag.Kind.Hazard when sel.Index < Map.Hazards.Count:
                    Map.Hazards[sel.Index].Pos = a;
                    break;
                case ForgeTag.Kind.Rock when Map.Rocks != null && sel.Index < Map.Rocks.Count:
                    // Subtracts the handle offset so that PositionOf, which adds it back, returns
                    // exactly the dragged position.
                    Map.Rocks[sel.Index].Pos = Arr(position - RockHandleOffset(sel.Index));
                    break;
                case ForgeTag.Kind.Marker when sel.Index < Markers.Count:
                    SetMarkerPosition(sel.Index, position);
                    break;
                case ForgeTag.Kind.Native:
                    var spec = NativeCatalog.SpecOf(Map, sel.Index, true);
                    if (spec != null) spec.Pos = a;
                    break;
                case ForgeTag.Kind.Segment:
                    // The segment stores a move relative to its original pivot. The new
                    // translation is the target minus that pivot, and the current yaw is kept.
                    var op = SegmentPlacer.PivotOriginal(sel.Index);
                    if (op.HasValue)
                        SegmentPlacer.Set(Map, sel.Index, position - op.Value, SegmentPlacer.MoveOf(Map, sel.Index).Item2);
                    break;
            }
        }

        internal static Vector3 RotationOf(Sel sel)
        {
            // Props and hazards read their spec angles, while native objects and fog walls read
            // live transform rotation. Segments, spawns and statues report yaw only, and anything
            // unmatched gives zero.
            if (!HasMap) return Vector3.zero;
            if (sel.Kind == ForgeTag.Kind.Prop && sel.Index < Map.Props.Count)
                return TerrainBuilder.Vec(Map.Props[sel.Index].Rot);
            if (sel.Kind == ForgeTag.Kind.Hazard && sel.Index < Map.Hazards.Count)
                return TerrainBuilder.Vec(Map.Hazards[sel.Index].Rot);
            if (sel.Kind == ForgeTag.Kind.Native)
            {
                var obj = NativeCatalog.Object(sel.Index);
                return obj ? obj.transform.rotation.eulerAngles : Vector3.zero;
            }
            if (sel.Kind == ForgeTag.Kind.Segment)
                return new Vector3(0f, SegmentPlacer.MoveOf(Map, sel.Index).Item2, 0f);
            if (IsFogWall(sel)) return Markers[sel.Index].Transform.rotation.eulerAngles;
            if (IsSpawn(sel))
            {
                var s = SpawnSpecOf(Markers[sel.Index]);
                return new Vector3(0f, s != null ? s.Yaw : 0f, 0f);
            }
            if (IsNadirStatue(sel))         //Only Yaw persists
                return new Vector3(0f, Markers[sel.Index].Transform.eulerAngles.y, 0f);
            if (IsStageFire(sel))
                return Markers[sel.Index].Transform.eulerAngles;
            return Vector3.zero;
        }

        /// <summary>
        /// Requires a live transform, unlike IsSummit.
        /// </summary>
        internal static bool IsNadirStatue(Sel sel) =>
            sel.Kind == ForgeTag.Kind.Marker && sel.Index < Markers.Count &&
            Markers[sel.Index].IsNadirStatue && Markers[sel.Index].Transform != null;

        internal static bool IsStageFire(Sel sel) =>
            sel.Kind == ForgeTag.Kind.Marker && sel.Index < Markers.Count &&
            Markers[sel.Index].IsStageFire && Markers[sel.Index].Transform != null;

        internal static bool IsSummit(Sel sel) =>
            sel.Kind == ForgeTag.Kind.Marker && sel.Index < Markers.Count &&
            Markers[sel.Index].IsSummit;

        /// <summary>
        /// Selects the first marker the predicate accepts and returns whether one was found.
        /// </summary>
        internal static bool SelectMarker(Func<MarkerRef, bool> match)
        {
            for (int i = 0; i < Markers.Count; i++)
                if (match(Markers[i]))
                {
                    Select(ForgeTag.Kind.Marker, i, false);
                    // For stage fires and summits, the override flag is recomputed from
                    // StageOverridden when selected.
                    Markers[i].Overridden = Markers[i].IsStageFire || Markers[i].IsSummit
                        ? StageOverridden(Markers[i])
                        : Markers[i].Overridden;        //Other markers keep their existing semantics.
                    return true;
                }
            return false;
        }

        internal static void SetRotation(Sel sel, Vector3 euler)
        {
            if (!HasMap) return;
            // Only yaw is wrapped into 0–360, so −90 becomes 270. Pitch and roll pass through
            // unwrapped.
            var e = new[] { R(euler.x), R(Mathf.Repeat(euler.y, 360f)), R(euler.z) };
            if (sel.Kind == ForgeTag.Kind.Prop && sel.Index < Map.Props.Count)
                Map.Props[sel.Index].Rot = e;
            else if (sel.Kind == ForgeTag.Kind.Hazard && sel.Index < Map.Hazards.Count)
                //Hazards keep only their yaw
                Map.Hazards[sel.Index].Rot = new float[] { 0, e[1], 0 };
            else if (sel.Kind == ForgeTag.Kind.Native)
            {
                var spec = NativeCatalog.SpecOf(Map, sel.Index, true);
                if (spec != null) spec.Rot = e;
            }
            else if (sel.Kind == ForgeTag.Kind.Segment)
            {
                var mv = SegmentPlacer.MoveOf(Map, sel.Index);
                // Keeps the segment's current translation and replaces only its yaw.
                SegmentPlacer.Set(Map, sel.Index, mv.Item1, e[1]);
            }
            else if (IsFogWall(sel))
            {
                // Fog walls turn at once in the scene and also record the angles in their move
                // entry, so the two stay in step.
                Markers[sel.Index].Transform.rotation = Quaternion.Euler(TerrainBuilder.Vec(e));
                EnsureMove(sel.Index).Rot = e;
            }
            else if (IsNadirStatue(sel))
            {
                //Yaw only
                var tr = Markers[sel.Index].Transform;
                // Re-places the statue at its current position with only the new yaw, then marks
                // the marker overridden.
                NadirStatue.Place(Map, tr.position, e[1]);
                Markers[sel.Index].Overridden = true;
            }
            else if (IsSpawn(sel))
            {
                var sp = SpawnSpecOf(Markers[sel.Index]);
                if (sp != null) sp.Yaw = e[1];
                //The spawn point only turns about world Y
                if (Markers[sel.Index].Transform != null)
                    Markers[sel.Index].Transform.rotation = Quaternion.Euler(0f, e[1], 0f);
            }
            else if (IsStageFire(sel))
            {
                var m = Markers[sel.Index];
                // Stage fires take the full euler set at the marker's current position.
                StageFires.SetPlace(Map, m.StageKey, m.Transform.position, TerrainBuilder.Vec(e));
                m.Overridden = true;
            }
        }

        internal static Vector3 RotateEuler(Vector3 euler, int axis, float degrees)
        {
            // Axes 0 and 2 post-multiply, which turns about the object's own axes. Any other axis
            // value, 1 included, pre-multiplies about world Y.
            var q = Quaternion.Euler(euler);
            switch (axis)
            {
                case 0: q *= Quaternion.Euler(degrees, 0f, 0f); break;         //Local pitch: true spin around the prop's own side axis
                case 2: q *= Quaternion.Euler(0f, 0f, degrees); break;         //Local roll: true spin around the prop's own front axis
                default: q = Quaternion.Euler(0f, degrees, 0f) * q; break;     //World Y. Never tilts the footprint
            }
            // eulerAngles come back in 0–360, and rounding can still give 360.0. For example,
            // 12.34 becomes 12.3.
            var e = q.eulerAngles;
            //Rounded to a tenth of a degree
            return new Vector3(Mathf.Round(e.x * 10f) / 10f, Mathf.Round(e.y * 10f) / 10f,
                Mathf.Round(e.z * 10f) / 10f);
        }

        internal static void RememberZoneScale()
        {
            // Clears first, so a selection without effect zones leaves no snapshots behind.
            ZoneScaleBase.Clear();
            if (!HasMap) return;
            foreach (var s in Selection)
                if (IsEffectZone(s) && Map.Hazards[s.Index].Size != null)
                    ZoneScaleBase[s.Index] = ((float[])Map.Hazards[s.Index].Size.Clone(),
                        Map.Hazards[s.Index].Outline != null ? (float[])Map.Hazards[s.Index].Outline.Clone() : null);
        }

        internal static void ForgetZoneScale() => ZoneScaleBase.Clear();

        internal static float ScaleOf(Sel sel)
        {
            // Effect zones always report 1 because SetScale treats its input as a factor on the
            // snapshot.
            if (IsEffectZone(sel)) return 1f; //Zone scale is relative to the size remembered at selection
            if (HasMap && sel.Kind == ForgeTag.Kind.Prop && sel.Index < Map.Props.Count)
            {
                var sc = Map.Props[sel.Index].Scale;
                // The first scale component stands for the prop's uniform scale. A missing or
                // empty array means 1.
                return sc != null && sc.Length > 0 ? sc[0] : 1f;
            }
            if (sel.Kind == ForgeTag.Kind.Native)
            {
                var obj = NativeCatalog.Object(sel.Index);
                return obj ? obj.transform.localScale.x : 1f;
            }
            if (IsFogWall(sel))
            {
                //Relative to the authored scale, else every ApplyLive rereads what it just wrote and skews
                var m = Markers[sel.Index];
                float orig = m.OriginalScale.x;
                // The ratio of live to authored X scale. For example, authored 2 and live 3 give
                // 1.5. A near-zero authored scale gives 1.
                return orig > 0.0001f ? m.Transform.localScale.x / orig : 1f;
            }
            if (HasMap && IsStageFire(sel))
                return StageFires.ScaleOf(Map, Markers[sel.Index].StageKey);
            if (IsWeather(sel))
            {
                var tr = Markers[sel.Index].Transform;
                var zone = MarkerOverrides.ZoneSize(tr);
                var orig = MarkerOverrides.OriginalZoneSize(tr);
                // Weather zones report their current X extent over their original one, or 1 when
                // either is unknown.
                return zone.HasValue && orig.HasValue && orig.Value.x > 0.0001f
                    ? zone.Value.x / orig.Value.x : 1f;
            }
            return 1f;
        }

        internal static void SetScale(Sel sel, float scale)
        {
            if (IsEffectZone(sel))
            {
                var z = Map.Hazards[sel.Index];
                //Measure from the size at selection, not the live one. Writing back what it read would double every apply
                var b = ZoneScaleBase.TryGetValue(sel.Index, out var base0) ? base0
                    : ((float[])(z.Size ?? new float[] { 60f, 30f, 60f }).Clone(),
                       z.Outline != null ? (float[])z.Outline.Clone() : null);
                // The factor is clamped to the range from PitchStripeTop up to 50.
                float k = Mathf.Clamp(scale, PitchStripeTop, 50f);
                // Each axis is the snapshot times the factor, at least 0.5. For example, a base of
                // {10,4,10} at 2 gives {20,8,20}.
                z.Size = new[] { R(Mathf.Max(0.5f, b.Item1[0] * k)), R(Mathf.Max(0.5f, b.Item1[1] * k)),
                    R(Mathf.Max(0.5f, b.Item1[2] * k)) };
                //Outline grows with Size
                if (b.Item2 != null)
                    z.Outline = b.Item2.Select(v => R(v * k)).ToArray();
                return;
            }
            if (HasMap && sel.Kind == ForgeTag.Kind.Prop && sel.Index < Map.Props.Count)
            {
                var sc = Map.Props[sel.Index].Scale;
                float old = sc != null && sc.Length > 0 ? sc[0] : 1f;
                // Missing, short or zero scales are replaced by a uniform one, because a ratio
                // cannot be taken from them.
                if (sc == null || sc.Length < 3 || Mathf.Abs(old) < 1e-5f)
                {
                    Map.Props[sel.Index].Scale = new[] { R(scale), R(scale), R(scale) };
                    return;
                }
                // For example, {2,1,2} set to 4 gives f = 2 and {4,2,4}.
                float f = scale / old;                              //Relative: keeps squash patterns intact
                Map.Props[sel.Index].Scale = new[] { R(scale), R(sc[1] * f), R(sc[2] * f) };
                return;
            }
            if (HasMap && sel.Kind == ForgeTag.Kind.Native)
            {
                var spec = NativeCatalog.SpecOf(Map, sel.Index, true);
                var obj = NativeCatalog.Object(sel.Index);
                if (spec != null && obj)
                {
                    var orig = NativeCatalog.Get(sel.Index).OrigScale;
                    // The factor is taken against the catalog's original X scale, or the raw value
                    // when that is near zero. For example, original (2,1,2) at 3 gives k = 1.5 and
                    // (3,1.5,3).
                    float k = orig.x > 0.0001f ? scale / orig.x : scale;    //uniform so proportions stay
                    spec.Scale = new[] { R(orig.x * k), R(orig.y * k), R(orig.z * k) };
                }
                return;
            }
            if (HasMap && IsStageFire(sel))
            {
                StageFires.SetScale(Map, Markers[sel.Index].StageKey, scale);
                Markers[sel.Index].Overridden = true;
                return;
            }
            if (HasMap && IsFogWall(sel))
            {
                var m = Markers[sel.Index];
                //Absolute from the authored scale, never read back and multiplied
                var ws = m.OriginalScale * Mathf.Clamp(scale, 0.05f, 10f);
                m.Transform.localScale = ws;
                EnsureMove(sel.Index).Scale = Arr(ws);
                return;
            }
            if (HasMap && IsWeather(sel))
            {
                float f = Mathf.Clamp(scale, 0.05f, 10f);
                // Weather zones scale only X and Z, and their height stays 1.
                var ws = new Vector3(f, 1f, f);
                MarkerOverrides.SetZoneScale(Markers[sel.Index].Transform, ws);
                EnsureMove(sel.Index).Scale = Arr(ws);
            }
        }

        //Whether the selection follows the ground when moved
        internal static bool Snaps(Sel sel)
        {
            // Native objects and segments never snap, and terrain snaps only when it is not
            // tilted. Scatters, hazards and rocks take the default and snap.
            if (!HasMap) return false;
            switch (sel.Kind)
            {
                case ForgeTag.Kind.Prop:
                    return sel.Index < Map.Props.Count && Map.Props[sel.Index].SnapToGround;
                case ForgeTag.Kind.Native:
                    return false;
                case ForgeTag.Kind.Segment:
                    return false;
                case ForgeTag.Kind.Terrain:
                    //Tilted terrain keeps its height
                    return sel.Index < Map.Terrain.Count && !TerrainBuilder.IsTilted(Map.Terrain[sel.Index]);
                case ForgeTag.Kind.Marker:
                    // Fog walls and biome platforms stay put. An out-of-range marker index still
                    // reports true.
                    return !IsFogWall(sel) && (sel.Index >= Markers.Count || !Markers[sel.Index].IsBiomePlatform);
                default:
                    return true;
            }
        }

        internal static void ApplyLive()
        {
            // Does nothing without a map. Otherwise it runs the per-item overload for each current
            // selection in order.
            if (!HasMap) return;
            foreach (var s in Selection) ApplyLive(s);
        }
    }
}
