/*
 * Turns drawn input into map data for three editing features. First, a finished polygon or
 * rectangle becomes a new ScatterSpec, sized from its bounds and from ground heights found by a
 * grid of downward raycasts, and is then appended, selected, committed and rebuilt. Second, a
 * single selected stretchable prop is resized by dragging one face of its mesh-derived local box.
 * UpdatePrimHover picks the face, BeginPrimDrag snapshots the start state, and UpdatePrimDrag
 * rewrites Scale and Pos every frame until release. Third, rock brush strokes add one RockOp to a
 * rock's Ops when the press starts, append points while the mouse is held, and commit on release.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using LorviNex.Build;
using LorviNex.Format;

namespace LorviNex.Editor
{
    internal sealed partial class EditorTools : MonoBehaviour
    {
        /// <summary>
        /// Fails with a message, leaving AreaPoints as it is, when there are fewer than three
        /// corners or the bounding box is under 3 m on either side. On success it clears the points
        /// and returns to the Select tool.
        /// </summary>
        private void FinishArea()
        {
            if (!EditorSession.HasMap)
            {
                return;
            }
            if (AreaPoints.Count < 3)
            {
                EditorSession.Say(Loc.Tr("Mindestens drei Ecken setzen.", "Set at least three corners."), 3f, true);
                return;
            }
            // Starting at the float extremes lets the first corner set every bound. The corners'
            // own heights seed top and bottom before ground sampling widens them.
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            float bottom = float.MaxValue;
            float top = float.MinValue;
            List<float> outline = new List<float>();
            foreach (Vector3 pt in AreaPoints)
            {
                minX = Mathf.Min(minX, pt.x);
                maxX = Mathf.Max(maxX, pt.x);
                minZ = Mathf.Min(minZ, pt.z);
                maxZ = Mathf.Max(maxZ, pt.z);
                bottom = Mathf.Min(bottom, pt.y);
                top = Mathf.Max(top, pt.y);
                // The outline is stored as flat x,z pairs rounded to 0.1 m, so corner (12.34,
                // 5.06) adds 12.3 and 5.1.
                outline.Add(Mathf.Round(pt.x * 10f) / 10f);
                outline.Add(Mathf.Round(pt.z * 10f) / 10f);
            }
            float width = maxX - minX;
            float depth = maxZ - minZ;
            // This tests the bounding box, not the polygon, so a thin diagonal strip with a 10 ×
            // 10 m box passes.
            if (width < 3f || depth < 3f)
            {
                EditorSession.Say(Loc.Tr("Fläche zu klein – größer aufziehen.", "Area too small – draw it larger."), 3f, true);
                return;
            }
            // Ground hits can only raise top or lower bottom, so the height range covers both the
            // clicked corners and the terrain between them.
            SampleHeights(minX, maxX, minZ, maxZ, ref top, ref bottom);
            LorviNex.Format.PeakMap map = EditorSession.Map;
            ScatterPreset preset = ScatterPresets.Get(DrawPreset);
            string[] prefabs = DrawPrefabs.ToArray();
            float area = PolygonArea(AreaPoints);
            // Fill is the share of the bounding box the polygon covers. Example: a 200 m² polygon
            // in a 20 × 20 m box gives 0.5. The clamp caps the later boost at 20× for very thin
            // shapes.
            float fill = Mathf.Clamp(area / Mathf.Max(1f, width * depth), 0.05f, 1f);
            // Scales the preset's attempt count from its reference size to the polygon area.
            // Example: a preset of 40 over 20 × 20 m and a 200 m² polygon give round(40·200/400) =
            // 20.
            int count = Mathf.RoundToInt(preset.Count * area / (preset.Size[0] * preset.Size[1]));
            List<JObject> constraints = ScatterPresets.Copy(preset.Constraints);
            // The mask carries the rounded outline, so attempts spread over the whole box can be
            // limited to the polygon.
            constraints.Add(new JObject { ["type"] = "ForgePolygonMask", ["points"] = new JArray(outline) });
            // Count divides by fill, so attempts spread over the full box still reach the preset
            // density inside the polygon. From the example: 20 / 0.5 = 40, clamped to 1..8000.
            // Center y is the lowest height. With bottom 100 and top 130, HeightAboveCenter is 110
            // and RayLength is 230.
            ScatterSpec spec = new ScatterSpec
            {
                Name = EditorSession.UniqueId(preset.Id + "_flaeche_1"),
                Prefabs = prefabs,
                Center = new[] { (minX + maxX) * 0.5f, bottom, (minZ + maxZ) * 0.5f },
                Size = new[] { Mathf.Round(width), Mathf.Round(depth) },
                Mode = preset.Surface ? "surface" : "top-down",
                HeightAboveCenter = top - bottom + 80f,
                RayLength = top - bottom + 80f + 120f,
                Chance = 1f,
                LayerType = preset.LayerType,
                OpenSky = preset.OpenSky,
                StableSeed = true,
                Count = Mathf.Clamp(Mathf.RoundToInt(count / fill), 1, 8000),
                Modifiers = ScatterPresets.Copy(preset.Modifiers),
                Constraints = constraints,
                Seed = Random.Range(1, int.MaxValue),
                Segment = SegmentFocus.Focus,
                Group = EditorSession.ActiveGroup,
                Layer = EditorSession.ActiveEbene,
            };
            // The placement profile and defaults apply only when blocks were chosen. An empty spec
            // keeps the preset values, and the message tells the user to tick blocks.
            if (DrawPrefabs.Count > 0)
            {
                PlacementSetup.ApplyProfile(spec, PlacementProfiles.ForAll(prefabs));
                PlacementSetup.FitDefaults(spec);
            }
            // After the Add, the new scatter's index is Count - 1. Select, Commit and RebuildOne
            // all use that index, in this order.
            map.Scatters.Add(spec);
            AreaPoints.Clear();
            EditorSession.Select(ForgeTag.Kind.Scatter, map.Scatters.Count - 1, false);
            EditorSession.Commit();
            EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Scatter, map.Scatters.Count - 1), false);
            EditorSession.Say(prefabs.Length == 0
                ? Loc.Tr(string.Format("Fläche „{0}“: {1:0} m² Grundriss, noch <b>leer</b> – im Inspektor Bausteine anhaken.", spec.Name, area),
                    string.Format("Area “{0}”: {1:0} m² outline, still <b>empty</b> – tick blocks in the Inspector.", spec.Name, area))
                : Loc.Tr(string.Format("Fläche „{0}“: {1:0} m² Grundriss, {2} Versuche.", spec.Name, area, spec.Count),
                    string.Format("Area “{0}”: {1:0} m² outline, {2} attempts.", spec.Name, area, spec.Count)), 4f, true);
            SetTool(Tool.Select);
        }

        /// <summary>
        /// Casts an 11 × 11 grid of 121 rays straight down from height MaxRockSize over a range of
        /// 6000 m against GroundMask. Example: x from 0 to 20 is sampled every 2 m. Misses leave
        /// top and bottom unchanged.
        /// </summary>
        private static void SampleHeights(float minX, float maxX, float minZ, float maxZ, ref float top, ref float bottom)
        {
            int mask = GroundMask;
            for (int ix = 0; ix <= 10; ix++)
            {
                for (int iz = 0; iz <= 10; iz++)
                {
                    float x = Mathf.Lerp(minX, maxX, ix / 10f);
                    float z = Mathf.Lerp(minZ, maxZ, iz / 10f);
                    if (Physics.Raycast(new Vector3(x, MaxRockSize, z), Vector3.down, out RaycastHit hit, 6000f, mask))
                    {
                        top = Mathf.Max(top, hit.point.y);
                        bottom = Mathf.Min(bottom, hit.point.y);
                    }
                }
            }
        }

        /// <summary>
        /// Shoelace formula on x and z only; y is ignored. Abs makes the winding direction
        /// irrelevant. Example: the square (0,0), (4,0), (4,4), (0,4) sums to -32, giving 16. An
        /// empty list, or two points, gives 0.
        /// </summary>
        internal static float PolygonArea(IList<Vector3> pts)
        {
            float sum = 0f;
            // j starts at the last vertex and then trails i, so the closing edge from the last
            // point back to the first is included.
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
            {
                sum += (pts[j].x + pts[i].x) * (pts[j].z - pts[i].z);
            }
            return Mathf.Abs(sum) * 0.5f;
        }

        /// <summary>
        /// Measures the rectangle in the draw plane's own coordinates through DrawLocal and accepts
        /// 3 to 600 m per side. Wall and ceiling boxes get fixed ray settings instead of sampled
        /// heights.
        /// </summary>
        private void FinishDraw(Vector3 start, Vector3 end)
        {
            if (!EditorSession.HasMap)
            {
                return;
            }
            Vector2 localA = DrawLocal(start);
            Vector2 localB = DrawLocal(end);
            float width = Mathf.Abs(localA.x - localB.x);
            float depth = Mathf.Abs(localA.y - localB.y);
            if (width < 3f || depth < 3f)
            {
                EditorSession.Say(Loc.Tr("Rechteck zu klein – größer aufziehen (mind. 3 × 3 m).", "Rectangle too small – draw it larger (at least 3 × 3 m)."), 4f, true);
                return;
            }
            if (width > 600f || depth > 600f)
            {
                EditorSession.Say(Loc.Tr(string.Format("Rechteck {0:0} × {1:0} m ist zu groß (max. 600 m).", width, depth),
                    string.Format("Rectangle {0:0} × {1:0} m is too large (max. 600 m).", width, depth)), 4f, true);
                return;
            }
            LorviNex.Format.PeakMap map = EditorSession.Map;
            ScatterPreset preset = ScatterPresets.Get(DrawPreset);
            Vector3 center = DrawWorld((localA + localB) * 0.5f);
            // A normal with y above 0.7 means the surface faces mostly upward, within about 45.6°
            // of straight up.
            bool upward = DrawNormal.y > 0.7f;
            Vector3 euler = DrawSpawnerRotation().eulerAngles;
            List<JObject> constraints = ScatterPresets.Copy(preset.Constraints);
            // Normal-based constraints are dropped on walls and ceilings. The same filter runs
            // again after profile setup, so the final list holds no PSC_Normal entry there, even
            // if those calls add one.
            if (!upward)
            {
                constraints.RemoveAll(c => string.Equals(c.Value<string>("type"), "PSC_Normal", System.StringComparison.OrdinalIgnoreCase));
            }
            string[] prefabs = DrawPrefabs.ToArray();
            // Both heights start at the center. Only upward surfaces are widened by ground
            // sampling over the world x/z span of the drag's corner points.
            float top = center.y;
            float bottom = center.y;
            if (upward)
            {
                SampleHeights(Mathf.Min(start.x, end.x), Mathf.Max(start.x, end.x), Mathf.Min(start.z, end.z), Mathf.Max(start.z, end.z), ref top, ref bottom);
            }
            // DrawOnSurface forces "custom" mode. On walls and ceilings, HeightAboveCenter is a
            // fixed 25 m and RayLength a fixed 60 m. Rotation is rounded to 0.1°. Count scales
            // preset density to the rectangle: a 40-per-20 × 20 m preset on 30 × 10 m gives 30,
            // clamped to 1..5000.
            ScatterSpec spec = new ScatterSpec
            {
                Name = EditorSession.UniqueId(preset.Id + "_1"),
                Prefabs = prefabs,
                Center = new[] { center.x, center.y, center.z },
                Size = new[] { Mathf.Round(width), Mathf.Round(depth) },
                Mode = DrawOnSurface ? "custom" : preset.Surface ? "surface" : "top-down",
                Rotation = new[] { Mathf.Round(euler.x * 10f) / 10f, Mathf.Round(euler.y * 10f) / 10f, Mathf.Round(euler.z * 10f) / 10f },
                HeightAboveCenter = upward ? top - center.y + 80f : 25f,
                RayLength = upward ? top - bottom + 200f : 60f,
                Chance = 1f,
                LayerType = preset.LayerType,
                OpenSky = preset.OpenSky,
                StableSeed = true,
                Count = Mathf.Clamp(Mathf.RoundToInt(preset.Count * (width * depth) / (preset.Size[0] * preset.Size[1])), 1, 5000),
                Modifiers = ScatterPresets.Copy(preset.Modifiers),
                Constraints = constraints,
                Seed = Random.Range(1, int.MaxValue),
                Segment = SegmentFocus.Focus,
                Group = EditorSession.ActiveGroup,
                Layer = EditorSession.ActiveEbene,
            };
            if (DrawPrefabs.Count > 0)
            {
                PlacementSetup.ApplyProfile(spec, PlacementProfiles.ForAll(prefabs));
                PlacementSetup.FitDefaults(spec);
                if (!upward)
                {
                    spec.Constraints.RemoveAll(x => string.Equals(x.Value<string>("type"), "PSC_Normal", System.StringComparison.OrdinalIgnoreCase));
                }
            }
            map.Scatters.Add(spec);
            EditorSession.Select(ForgeTag.Kind.Scatter, map.Scatters.Count - 1, false);
            EditorSession.Commit();
            EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Scatter, map.Scatters.Count - 1), false);
            // The location suffix appears only for surface drawing. A normal y below -0.7 means
            // ceiling; anything not counted as upward above that is treated as a wall.
            string where = DrawOnSurface
                ? upward
                    ? Loc.Tr(" (auf dem Stück)", " (on the piece)")
                    : DrawNormal.y < -0.7f
                        ? Loc.Tr(" (an der Decke)", " (on the ceiling)")
                        : Loc.Tr(" (an der Wand)", " (on the wall)")
                : "";
            // A single block is reported by its prefab name; otherwise the message shows the
            // number of blocks.
            string what = prefabs.Length == 1
                ? prefabs[0]
                : Loc.Tr(string.Format("{0} Bausteine", prefabs.Length), string.Format("{0} blocks", prefabs.Length));
            EditorSession.Say(prefabs.Length == 0
                ? Loc.Tr(string.Format("Streufläche „{0}“: {1:0} × {2:0} m{3}, noch <b>leer</b> – im Inspektor Bausteine anhaken.", spec.Name, width, depth, where),
                    string.Format("Scatter box “{0}”: {1:0} × {2:0} m{3}, still <b>empty</b> – tick blocks in the Inspector.", spec.Name, width, depth, where))
                : Loc.Tr(string.Format("Streufläche „{0}“: {1} × {2} auf {3:0} × {4:0} m{5}.", spec.Name, spec.Count, what, width, depth, where),
                    string.Format("Scatter box “{0}”: {1} × {2} on {3:0} × {4:0} m{5}.", spec.Name, spec.Count, what, width, depth, where)), 4f, true);
            SetTool(Tool.Select);
        }

        internal bool PrimDragging => _primDragging;

        /// <summary>
        /// Returns -1 whenever no face drag is running, so a stale _primFace is never exposed.
        /// </summary>
        internal int PrimDragFace => _primDragging ? _primFace : -1;

        /// <summary>
        /// Succeeds only with exactly one selected prop whose index is in range, whose Pos is set,
        /// which passes Stretchable, and which has a scene object. The out values are reset first,
        /// so callers get defaults on false.
        /// </summary>
        internal static bool SelectedPrim(out Sel sel, out PropSpec prop, out GameObject go)
        {
            sel = default(Sel);
            prop = null;
            go = null;
            if (!EditorSession.HasMap || EditorSession.Selection.Count != 1)
            {
                return false;
            }
            sel = EditorSession.Selection[0];
            if (sel.Kind != ForgeTag.Kind.Prop || sel.Index < 0 || sel.Index >= EditorSession.Map.Props.Count)
            {
                return false;
            }
            prop = EditorSession.Map.Props[sel.Index];
            if (prop == null || prop.Pos == null || !Stretchable(prop))
            {
                return false;
            }
            go = EditorSession.ObjectOf(sel);
            return go != null;
        }

        /// <summary>
        /// Primitives always qualify. Other prefabs qualify unless the catalog resolves them to an
        /// item, so a prefab name the catalog does not know counts as stretchable.
        /// </summary>
        internal static bool Stretchable(PropSpec prop)
        {
            if (prop == null || string.IsNullOrEmpty(prop.Prefab))
            {
                return false;
            }
            if (Primitives.IsPrimitive(prop.Prefab))
            {
                return true;
            }
            return !PrefabCatalog.TryGet(prop.Prefab, out GameObject prefab) || !ItemCatalog.IsItem(prefab);
        }

        /// <summary>
        /// Builds an axis-aligned box in the root's local space from every MeshFilter, including
        /// inactive ones. Each mesh's eight bounds corners are mapped through its own transform
        /// into root space, so rotated children are fully enclosed. Returns false when no mesh
        /// exists. The shared PrimMeshes list is cleared before returning.
        /// </summary>
        internal static bool PrimLocalBox(GameObject go, out Vector3 min, out Vector3 max)
        {
            min = Vector3.one * float.MaxValue;
            max = Vector3.one * float.MinValue;
            bool any = false;
            Transform root = go.transform;
            go.GetComponentsInChildren(true, PrimMeshes);
            for (int i = 0; i < PrimMeshes.Count; i++)
            {
                MeshFilter filter = PrimMeshes[i];
                Mesh mesh = filter.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }
                Bounds bounds = mesh.bounds;
                // Bits 0, 1 and 2 of corner choose max over min for x, y and z. Corner 5 (binary
                // 101) is (max.x, min.y, max.z).
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = new Vector3(
                        (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
                    Vector3 p = root.InverseTransformPoint(filter.transform.TransformPoint(local));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                    any = true;
                }
            }
            PrimMeshes.Clear();
            return any;
        }

        /// <summary>
        /// The axis order matches the face index. Even faces are the min side and odd faces the max
        /// side, and face / 2 gives the local axis. The axes point outward in world space.
        /// </summary>
        internal static Vector3[] PrimFaces(GameObject go, Vector3 min, Vector3 max, out Vector3[] axes)
        {
            Transform t = go.transform;
            axes = new[]
            {
                t.rotation * Vector3.left, t.rotation * Vector3.right,
                t.rotation * Vector3.down, t.rotation * Vector3.up,
                t.rotation * Vector3.back, t.rotation * Vector3.forward,
            };
            return PrimFaceCenters(t, min, max, new Vector3[6]);
        }

        /// <summary>
        /// Each face center is the box middle with one coordinate moved to min or max. Example:
        /// face 3 has axis 1 and is odd, so it is the top center. An axis thinner than 0.001 yields
        /// NaN, which every caller skips.
        /// </summary>
        private static Vector3[] PrimFaceCenters(Transform t, Vector3 min, Vector3 max, Vector3[] faces)
        {
            Vector3 mid = (min + max) * 0.5f;
            for (int face = 0; face < 6; face++)
            {
                int axis = face / 2;
                if (max[axis] - min[axis] < 0.001f)
                {
                    faces[face] = new Vector3(float.NaN, float.NaN, float.NaN);
                    continue;
                }
                Vector3 p = mid;
                p[axis] = face % 2 == 0 ? min[axis] : max[axis];
                faces[face] = t.TransformPoint(p);
            }
            return faces;
        }

        /// <summary>
        /// Runs only while nothing is being dragged, no gizmo axis is hovered, and Select, Move or
        /// Scale is active. Face centers behind the camera (screen z below 0) are ignored.
        /// </summary>
        private void UpdatePrimHover()
        {
            PrimFaceHover = -1;
            if (_dragging || _primDragging || AxisHover >= 0)
            {
                return;
            }
            if (Current != Tool.Select && Current != Tool.Move && Current != Tool.Scale)
            {
                return;
            }
            if (!SelectedPrim(out _, out _, out GameObject go) || !PrimLocalBox(go, out Vector3 min, out Vector3 max))
            {
                return;
            }
            Vector3[] faces = PrimFaceCenters(go.transform, min, max, PrimHoverFaces);
            Vector2 mouse = Mouse.current.position.ReadValue();
            // Only a face center within 16 px of the cursor can win, and the nearest one does.
            float best = 16f;
            for (int i = 0; i < faces.Length; i++)
            {
                if (float.IsNaN(faces[i].x))
                {
                    continue;
                }
                Vector3 screen = Camera.Cam.WorldToScreenPoint(faces[i]);
                if (screen.z < 0f)
                {
                    continue;
                }
                float dist = Vector2.Distance(mouse, new Vector2(screen.x, screen.y));
                if (dist < best)
                {
                    best = dist;
                    PrimFaceHover = i;
                }
            }
            // A hovered face takes over from object and center hover, so the next press starts a
            // face drag.
            if (PrimFaceHover >= 0)
            {
                HoverTag = null;
                CenterHover = false;
            }
        }

        /// <summary>
        /// Depends on the PrimFaceHover value set by UpdatePrimHover. Stores the box, the face's
        /// world point and outward axis, the ray's start offset along that axis, and the transform
        /// and scale at drag start.
        /// </summary>
        private bool BeginPrimDrag(Ray ray)
        {
            if (!SelectedPrim(out _, out PropSpec prop, out GameObject go) || !PrimLocalBox(go, out _primMin, out _primMax))
            {
                return false;
            }
            Vector3[] faces = PrimFaces(go, _primMin, _primMax, out Vector3[] axes);
            _primFace = PrimFaceHover;
            if (_primFace < 0 || float.IsNaN(faces[_primFace].x))
            {
                return false;
            }
            _primFaceStart = faces[_primFace];
            _primAxis = axes[_primFace];
            _primStart = AlongAxis(ray, _primFaceStart, _primAxis);
            _primPos0 = go.transform.position;
            _primRot0 = go.transform.rotation;
            _primLocal0 = go.transform.localScale;
            float[] s = prop.Scale;
            // Missing scale entries copy the first value, and a null or empty Scale counts as 1.
            // [2] becomes [2, 2, 2] and [2, 3] becomes [2, 3, 2].
            float first = s != null && s.Length != 0 ? s[0] : 1f;
            _primScale0 = new[]
            {
                first,
                s != null && s.Length > 1 ? s[1] : first,
                s != null && s.Length > 2 ? s[2] : first,
            };
            _primDragging = true;
            return true;
        }

        /// <summary>
        /// Aborts, clearing the drag flag, if the selection stops qualifying or the face axis has
        /// no size. Each frame it writes Scale and Pos and applies them live. Only release commits,
        /// rebuilds and reports the size.
        /// </summary>
        private void UpdatePrimDrag(Ray ray, bool released, bool grid, bool fine)
        {
            if (!SelectedPrim(out Sel sel, out PropSpec prop, out _))
            {
                _primDragging = false;
                return;
            }
            int axis = _primFace / 2;
            // The axis points out of the dragged face, so a positive delta always grows the box,
            // whichever side is dragged. Fine mode scales the movement to a quarter.
            float delta = AlongAxis(ray, _primFaceStart, _primAxis) - _primStart;
            if (fine)
            {
                delta *= 0.25f;
            }
            float size0 = (_primMax[axis] - _primMin[axis]) * Mathf.Abs(_primLocal0[axis]);
            if (size0 < 0.0001f)
            {
                _primDragging = false;
                return;
            }
            // Size is kept between 0.05 and 2000 m. Grid mode rounds to 0.5 m steps with 0.5 m as
            // the minimum, so 3.3 becomes 3.5.
            float size = Mathf.Clamp(size0 + delta, 0.05f, 2000f);
            if (grid)
            {
                size = Mathf.Max(0.5f, Mathf.Round(size * 2f) / 2f);
            }
            float factor = size / size0;
            // The opposite face is the anchor. Moving by (local0 - local1) × anchor keeps it
            // fixed. Example: box x from -0.5 to 0.5, local x scale 2, dragging the +x face by 1
            // m: size goes from 2 to 3, the factor is 1.5, and the shift is (2 - 3) × -0.5 = +0.5.
            // The -x face stays at -1.
            float anchor = _primFace % 2 == 0 ? _primMax[axis] : _primMin[axis];
            Vector3 dir = _primRot0 * (axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward);
            float local0 = _primLocal0[axis];
            float local1 = local0 * factor;
            Vector3 pos = _primPos0 + dir * ((local0 - local1) * anchor);
            float[] scale = (float[])_primScale0.Clone();
            // Only the dragged axis changes, multiplied from the snapshot rather than the previous
            // frame, so rounding does not build up during the drag.
            scale[axis] = Round3(_primScale0[axis] * factor);
            prop.Scale = scale;
            prop.Pos = new[] { Round3(pos.x), Round3(pos.y), Round3(pos.z) };
            EditorSession.ApplyLive();
            if (released)
            {
                _primDragging = false;
                EditorSession.Commit();
                EditorSession.RebuildOne(sel, false);
                Vector3 dims = PrimDims(prop);
                EditorSession.Say(Loc.Tr(
                    "Größe: " + Num(dims.x, "0.#") + " × " + Num(dims.z, "0.#") + " m, " + Num(dims.y, "0.#") + " m hoch.",
                    "Size: " + Num(dims.x, "0.#") + " × " + Num(dims.z, "0.#") + " m, " + Num(dims.y, "0.#") + " m high."), 2.5f, true);
            }
        }

        /// <summary>
        /// Returns zero unless prop is the currently selected stretchable prop. Otherwise it gives
        /// the local box extents times the absolute local scale, which does not include any parent
        /// scale.
        /// </summary>
        internal static Vector3 PrimDims(PropSpec prop)
        {
            if (!SelectedPrim(out _, out PropSpec selected, out GameObject go) || selected != prop || !PrimLocalBox(go, out Vector3 min, out Vector3 max))
            {
                return Vector3.zero;
            }
            Vector3 s = go.transform.localScale;
            return new Vector3((max.x - min.x) * Mathf.Abs(s.x), (max.y - min.y) * Mathf.Abs(s.y), (max.z - min.z) * Mathf.Abs(s.z));
        }

        internal bool RockTool =>
            Current == Tool.RockMass || Current == Tool.Drill || Current == Tool.RockRoom || Current == Tool.RockBrush;

        /// <summary>
        /// Shift swaps Add with Sub and Raise with Lower. Other modes, such as Smooth, pass through
        /// unchanged.
        /// </summary>
        internal RockBrushMode EffectiveBrush(bool shift)
        {
            if (!shift)
            {
                return RockBrush;
            }
            switch (RockBrush)
            {
                case RockBrushMode.Add:
                    return RockBrushMode.Sub;
                case RockBrushMode.Sub:
                    return RockBrushMode.Add;
                case RockBrushMode.Raise:
                    return RockBrushMode.Lower;
                case RockBrushMode.Lower:
                    return RockBrushMode.Raise;
                default:
                    return RockBrush;
            }
        }

        internal static bool IsLift(RockBrushMode m)
        {
            return m == RockBrushMode.Raise || m == RockBrushMode.Lower;
        }

        /// <summary>
        /// Lift modes allow radii up to 80; every other mode uses SculptRockSmoothMax.
        /// </summary>
        internal float RockBrushMax => IsLift(RockBrush) ? 80f : SculptRockSmoothMax;

        /// <summary>
        /// On press it picks the rock from the hover tag, or else from RockAt, and starts at the
        /// precise rock hit when there is one. Nothing happens while no stroke exists. While the
        /// button is held it adds points, rebuilds at most every 0.05 s, and on release selects,
        /// commits and rebuilds the rock.
        /// </summary>
        private void UpdateRockBrush(bool pressed, bool held, bool released, bool shift)
        {
            LorviNex.Format.PeakMap map = EditorSession.Map;
            if (pressed && HoverPoint.HasValue)
            {
                int rock = HoverTag != null && HoverTag.kind == ForgeTag.Kind.Rock
                    ? HoverTag.index
                    : RockAt(HoverPoint.Value);
                if (rock < 0 || map?.Rocks == null || rock >= map.Rocks.Count)
                {
                    EditorSession.Say(Loc.Tr("Hier ist keine Felsmasse.", "No rock mass here."), 2f, true);
                    return;
                }
                Vector3? hit = RockHit(rock, LastRay, out Vector3 normal);
                BeginRockStroke(rock, hit ?? HoverPoint.Value, hit.HasValue ? normal : HoverNormal, EffectiveBrush(shift), RockBrushRadius);
            }
            if (_stroke == null)
            {
                return;
            }
            Vector3? cur = held ? RockHit(_strokeRock, LastRay, out _) : null;
            // A point is added only below 400 points, after the view ray turns more than 0.25°,
            // and after the hit moves more than max(0.3, 0.35 × radius). A radius of 4 means 1.4 m
            // spacing; a radius of 0.5 means 0.3 m.
            if (cur.HasValue && _stroke.Points.Count < 400 && Vector3.Angle(LastRay.direction, _strokeRayDir) > 0.25f)
            {
                Vector3 q = cur.Value - _strokeLast;
                if (q.magnitude > Mathf.Max(0.3f, _strokeRadius * 0.35f))
                {
                    // The rock's box is grown before the point is stored, so the new point lies
                    // inside it.
                    if (StrokeGrows(_stroke))
                    {
                        GrowRockBox(_strokeRock, cur.Value, StrokeReach(_stroke));
                    }
                    _stroke.Points.Add(Rel(map.Rocks[_strokeRock], cur.Value));
                    _strokeLast = cur.Value;
                    _strokeRayDir = LastRay.direction;
                }
            }
            // Preview rebuilds pass true and are throttled to 20 per second. The final rebuild on
            // release passes false.
            if (held && Time.unscaledTime >= _strokeRebuildAt)
            {
                EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Rock, _strokeRock), true);
                _strokeRebuildAt = Time.unscaledTime + 0.05f;
            }
            if (released)
            {
                _dragging = false;
                int r = _strokeRock;
                _stroke = null;
                _strokeRock = -1;
                EditorSession.Select(ForgeTag.Kind.Rock, r, false);
                EditorSession.Commit();
                EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Rock, r), false);
            }
        }

        /// <summary>
        /// The op is added to the rock's Ops at once, and _stroke refers to that same object.
        /// Points added later therefore show up in preview rebuilds without adding the op again.
        /// </summary>
        private void BeginRockStroke(int rock, Vector3 point, Vector3 normal, RockBrushMode mode, float radius)
        {
            LorviNex.Format.RockSpec k = EditorSession.Map.Rocks[rock];
            _strokeRadius = radius;
            if (IsLift(mode))
            {
                // Lower makes a subtracting lift and Raise an adding one. Height is RockLiftHeight
                // rounded to 0.1, with 0.1 as the minimum.
                _stroke = new LorviNex.Format.RockOp
                {
                    Op = mode == RockBrushMode.Lower ? "sub" : "add",
                    Shape = "lift",
                    Brush = true,
                    Blend = 0f,
                    Height = Mathf.Max(0.1f, Round1(RockLiftHeight)),
                    Radii = new[] { Round1(radius) },
                    Points = new List<float[]> { Rel(k, point) },
                };
            }
            else
            {
                // Smooth has a fixed 0.7 blend and no profile or direction. Tube strokes blend by
                // max(0.5, 0.4 × radius), so a radius of 5 gives 2. Dir is the reversed surface
                // normal, set only when a profile exists.
                _stroke = new LorviNex.Format.RockOp
                {
                    Op = mode == RockBrushMode.Sub ? "sub" : "add",
                    Shape = mode == RockBrushMode.Smooth ? "smooth" : "tube",
                    Brush = true,
                    Profile = mode == RockBrushMode.Smooth ? null : RockProfile,
                    Dir = mode == RockBrushMode.Smooth || RockProfile == null ? null : Round3(-normal),
                    Blend = mode == RockBrushMode.Smooth ? 0.7f : Mathf.Max(0.5f, radius * 0.4f),
                    Radii = new[] { Round1(radius) },
                    Points = new List<float[]> { Rel(k, point) },
                };
            }
            k.Ops.Add(_stroke);
            if (StrokeGrows(_stroke))
            {
                GrowRockBox(rock, point, StrokeReach(_stroke));
            }
            _strokeRock = rock;
            _strokeLast = point;
            _strokeRayDir = LastRay.direction;
            // A zero rebuild time makes the first held frame rebuild immediately.
            _strokeRebuildAt = 0f;
            _dragging = true;
        }

        /// <summary>
        /// Mode 2 always smooths. Otherwise: mode 0 raises and mode 0 with Shift lowers; mode 1
        /// lowers and mode 1 with Shift raises.
        /// </summary>
        internal RockBrushMode SculptRockMode(bool shift)
        {
            if (BrushMode == 2)
            {
                return RockBrushMode.Smooth;
            }
            return (BrushMode == 1) == shift ? RockBrushMode.Raise : RockBrushMode.Lower;
        }

        internal bool SculptOverRock =>
            Current == Tool.Sculpt && (_sculptRock || HoverTag != null && HoverTag.kind == ForgeTag.Kind.Rock);

        /// <summary>
        /// Takes the nearest hit among rock and terrain colliders, up to PaintHits' capacity. A
        /// terrain hit nearer than any rock sets the result to -1, so terrain in front blocks the
        /// rock. The normal is flipped to face back along the ray.
        /// </summary>
        private bool SculptRockUnderCursor(Ray ray)
        {
            _sculptRockHit = -1;
            LorviNex.Format.PeakMap map = EditorSession.Map;
            if (map?.Rocks == null || map.Rocks.Count == 0)
            {
                return false;
            }
            int n = Physics.RaycastNonAlloc(ray, PaintHits, 5000f, GroundMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                // Farther hits are skipped before the parent-tag lookup, which saves the
                // GetComponentInParent call.
                if (PaintHits[i].distance >= best)
                {
                    continue;
                }
                ForgeTag tag = PaintHits[i].collider.GetComponentInParent<ForgeTag>();
                if (tag == null)
                {
                    continue;
                }
                if (tag.kind == ForgeTag.Kind.Rock || tag.kind == ForgeTag.Kind.Terrain)
                {
                    best = PaintHits[i].distance;
                    _sculptRockHit = tag.kind == ForgeTag.Kind.Rock && tag.index < map.Rocks.Count ? tag.index : -1;
                    _sculptRockPoint = PaintHits[i].point;
                    _sculptRockNormal = Vector3.Dot(PaintHits[i].normal, ray.direction) > 0f ? -PaintHits[i].normal : PaintHits[i].normal;
                }
            }
            return _sculptRockHit >= 0;
        }

        /// <summary>
        /// Requires a successful SculptRockUnderCursor first, since it uses the hit index, point
        /// and normal stored there. Flatten (mode 3) is refused on rock, and Smooth caps the radius
        /// at SculptRockSmoothMax.
        /// </summary>
        private void StartSculptOnRock(bool shift)
        {
            if (BrushMode == 3)
            {
                EditorSession.Say(Loc.Tr("Ebnen gibt es nur auf Gelände – auf Felsmassen Anheben, Absenken oder Glätten.", "Flatten only works on terrain – on rock masses use Raise, Lower or Smooth."), 3f, true);
                return;
            }
            RockBrushMode mode = SculptRockMode(shift);
            float radius = mode == RockBrushMode.Smooth ? Mathf.Min(BrushRadius, SculptRockSmoothMax) : BrushRadius;
            EditorSession.Select(ForgeTag.Kind.Rock, _sculptRockHit, false);
            BeginRockStroke(_sculptRockHit, _sculptRockPoint, _sculptRockNormal, mode, radius);
            _sculptRock = true;
        }
    }
}
