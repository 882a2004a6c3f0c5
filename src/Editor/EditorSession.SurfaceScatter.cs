using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Format;

namespace LorviNex.Editor
{
    static partial class EditorSession
    {
        /// <summary>
        /// A scatter on the rock's own surface, boxed around the rock and counted from the area
        /// its surface covers. <paramref name="rockIndex"/> is the entry in <c>Map.Rocks</c>.
        /// Returns the new scatter's index, or -1 when there is no such rock.
        /// </summary>
        internal static int MakeRockScatter(int rockIndex)
        {
            // Returns -1 when there is no map, no rock list, an index out of range, or an empty
            // entry.
            if (!HasMap || Map.Rocks == null || rockIndex < 0 || rockIndex >= Map.Rocks.Count
                || Map.Rocks[rockIndex] == null) return -1;
            RockSpec rock = Map.Rocks[rockIndex];
            var s = new ScatterSpec
            {
                Name = UniqueId((string.IsNullOrWhiteSpace(rock.Id) ? "fels" : rock.Id) + "_flaeche_1"),
                Prefabs = new string[0],
                Rock = new ScatterRockSpec { Of = rock.Id ?? "" },
                Mode = "surface",
                Chance = 1f,
                Seed = UnityEngine.Random.Range(1, int.MaxValue),
                Segment = rock.Segment >= 0 ? rock.Segment : SegmentFocus.Focus,
                AlsoIn = rock.Segment >= 0 && rock.AlsoIn != null ? new List<int>(rock.AlsoIn) : null,
                Group = ActiveGroup,
                Layer = ActiveEbene,
                StableSeed = true
            };
            RockBox(s, rock);
            // The count is the covered area times the density, clamped to 20..6000. An unbuilt
            // rock measures zero area, so its scatter gets the minimum of 20.
            s.Count = Mathf.Clamp(Mathf.RoundToInt(RockScatterArea(s) * RockScatterDensity), 20, 6000);
            Map.Scatters.Add(s);
            int index = Map.Scatters.Count - 1;
            Select(ForgeTag.Kind.Scatter, index, false);
            Commit();
            // The rebuild runs after Commit and uses the index of the scatter just appended.
            RebuildOne(new Sel(ForgeTag.Kind.Scatter, index), false);
            return index;
        }

        /// <summary>
        /// A scatter on the surface of a terrain area, aligned upwards and boxed around it.
        /// Returns the new scatter's index, or -1 when the area has no surface.
        /// </summary>
        internal static int MakeTerrainScatter(int terrainIndex)
        {
            if (!HasMap || terrainIndex < 0 || terrainIndex >= Map.Terrain.Count
                || Map.Terrain[terrainIndex] == null) return -1;
            TerrainSpec t = Map.Terrain[terrainIndex];
            string key = "terrain:" + t.Id;
            // Rock.Of names the terrain, which puts the scatter on top of its surface.
            var spec = RockSurface.Spec(Map, key, out int _);
            if (spec == null) return -1;
            TerrainBuilder.IsTilted(t);
            var s = new ScatterSpec
            {
                Name = UniqueId((string.IsNullOrWhiteSpace(t.Id) ? "gelaende" : t.Id) + "_flaeche_1"),
                Prefabs = new string[0],
                Rock = new ScatterRockSpec { Of = key, Align = "up" },
                Mode = "surface",
                Chance = 1f,
                Seed = UnityEngine.Random.Range(1, int.MaxValue),
                Segment = t.Segment,
                Group = ActiveGroup,
                Layer = ActiveEbene,
                StableSeed = true
            };
            RockBox(s, spec);
            s.Count = Mathf.Clamp(Mathf.RoundToInt(RockScatterArea(s) * RockScatterDensity), 20, 6000);
            Map.Scatters.Add(s);
            int index = Map.Scatters.Count - 1;
            Select(ForgeTag.Kind.Scatter, index, false);
            Commit();
            RebuildOne(new Sel(ForgeTag.Kind.Scatter, index), false);
            return index;
        }

        /// <summary>
        /// A planet or top-down scatter becomes a rock scatter over the rock under its centre,
        /// or the nearest one, keeping its density. Returns false when there is no rock at all.
        /// </summary>
        internal static bool MakeScatterRock(ScatterSpec s)
        {
            if (!HasMap || s == null || Map.Rocks == null || Map.Rocks.Count == 0) return false;
            Vector3 centre = TerrainBuilder.Vec(s.Center);
            int found = EditorTools.RockAt(centre);
            if (found < 0)
            {
                float best = float.MaxValue;
                for (int i = 0; i < Map.Rocks.Count; i++)
                {
                    if (Map.Rocks[i] == null) continue;
                    // Squared distances are enough for choosing the nearest box.
                    float d = RockSurface.Box(Map.Rocks[i]).SqrDistance(centre);
                    if (d < best) { best = d; found = i; }
                }
            }
            if (found < 0) return false;
            // Measure the old area before the planet settings are cleared.
            float was = Mathf.Max(1, s.Planet != null ? PlanetScatterArea(s) : TopDownArea(s));
            // Density is kept per unit of area. For example, 500 objects over 250 units gives 2
            // per unit, so a rock surface of 80 then gets 160. The floor of 1 on the old area
            // keeps the division finite.
            float perUnit = s.Count / was;
            s.Planet = null;
            s.Rock = new ScatterRockSpec { Of = Map.Rocks[found].Id ?? "" };
            s.Mode = "surface";
            // A rock's own surface needs no shape mask.
            s.Constraints?.RemoveAll(j =>
                string.Equals(j?.Value<string>("type"), "ForgePolygonMask", StringComparison.OrdinalIgnoreCase)
                || string.Equals(j?.Value<string>("type"), "PSC_Normal", StringComparison.OrdinalIgnoreCase));
            RockBox(s, Map.Rocks[found]);
            // The result is clamped to 1..20000, a wider range than a fresh rock scatter gets.
            s.Count = Mathf.Clamp(Mathf.RoundToInt(perUnit * RockScatterArea(s)), 1, 20000);
            return true;
        }

        /// <summary>
        /// The rock's own box becomes the scatter's box, centred on it, with height and ray
        /// length covering the rock's full height.
        /// </summary>
        internal static void RockBox(ScatterSpec s, RockSpec r)
        {
            Bounds box = RockSurface.Box(r);
            s.Center = Round3(box.center);
            s.Size = new[] { Mathf.Ceil(box.size.x), Mathf.Ceil(box.size.z) };
            // The ray starts 2 units above the rock's top and runs 4 units past its full height.
            // For example, a rock 6 high gives a height of 5 and a length of 10.
            s.HeightAboveCenter = Mathf.Ceil(box.extents.y + 2f);
            s.RayLength = Mathf.Ceil(box.size.y + 4f);
        }

        /// <summary>
        /// The rock a scatter lands on, and the piece it is built as. False when the scatter is
        /// not a rock scatter, or when the rock it names has gone.
        /// </summary>
        internal static bool RockOfScatter(ScatterSpec s, out RockSpec rock, out RockMeshCleanup owner)
        {
            rock = null;
            owner = null;
            if (!HasMap || s?.Rock == null) return false;
            int row;
            rock = RockSurface.Spec(Map, s.Rock.Of, out row);
            owner = rock != null ? RockSurface.Built(rock.Id) : null;
            return rock != null;
        }

        /// <summary>
        /// The surface filter of a rock scatter, relative to the rock's placement.
        /// </summary>
        internal static RockSurfaceFilter RockFilterOf(ScatterSpec s)
        {
            // The filter is anchored at the rock's position, matching the rock-relative paint.
            if (!RockOfScatter(s, out RockSpec rock, out RockMeshCleanup _)) return null;
            return new RockSurfaceFilter(s.Rock, TerrainBuilder.Vec(rock.Pos));
        }

        /// <summary>
        /// The area of the built rock's surface that the scatter covers; zero when the rock is
        /// not built.
        /// </summary>
        internal static float RockScatterArea(ScatterSpec s)
        {
            // Passing no per-point action makes ForEach only measure the covered area.
            if (!RockOfScatter(s, out RockSpec rock, out RockMeshCleanup owner) || owner == null) return 0f;
            return RockSurface.ForEach(owner, RockFilterOf(s), null);
        }

        /// <summary>
        /// Adds a stroke to a rock scatter's paint, relative to the rock's position: x, y, z and
        /// the radius, negative when erasing.
        /// </summary>
        internal static bool PaintRockScatter(ScatterSpec s, Vector3 world, float radius, bool erase,
            Vector3? normal = null)
        {
            if (!RockOfScatter(s, out RockSpec rock, out RockMeshCleanup found)) return false;
            ScatterRockSpec p = s.Rock;
            // On a terrain surface, the first plain stroke picks the side the brush touched.
            if (!erase && normal.HasValue && p.Side == null && RockSurface.IsTerrain(p.Of))
            {
                if (p.Paint == null || p.Paint.Length == 0)
                {
                    RockMeshCleanup built = RockSurface.Built(p.Of);
                    if (built != null)
                        p.Side = Vector3.Dot(normal.Value, built.transform.up) >= 0f ? "front" : "back";
                }
            }
            // The first plain stroke on a whole surface ends the whole-surface mode, so strokes
            // start to cut.
            if (!erase && p.Whole)
            {
                // Only the first stroke on a whole surface clears Whole. Later strokes leave the
                // flag as it is.
                if (p.Paint == null || p.Paint.Length == 0) p.Whole = false;
            }
            Vector3 placed = TerrainBuilder.Vec(rock.Pos);
            // The radius is rounded to 0.1 with a floor of 0.2. The floor means the sign that
            // marks an erase is never lost on a zero radius.
            float r = Mathf.Max(0.2f, Mathf.Round(radius * 10f) / 10f);
            var cast = p.Paint != null ? p.Paint.ToList() : new List<float>();
            // The stroke is stored relative to the rock's position, so the paint moves with the
            // rock. Values are rounded to 0.1.
            cast.Add(Mathf.Round((world.x - placed.x) * 10f) / 10f);
            cast.Add(Mathf.Round((world.y - placed.y) * 10f) / 10f);
            cast.Add(Mathf.Round((world.z - placed.z) * 10f) / 10f);
            cast.Add(erase ? -r : r);
            p.Paint = cast.ToArray();
            return true;
        }

        internal static void ResetRockPaint(ScatterSpec s, bool whole)
        {
            if (s?.Rock == null) return;
            // Clearing the paint with whole set to true brings back the whole-surface mode. With
            // whole set to false, the surface starts empty.
            s.Rock.Whole = whole;
            s.Rock.Paint = null;
        }

        /// <summary>One of the named presets, or false if the name is not one.</summary>
        internal static bool SetRockFacing(ScatterSpec s, string preset)
        {
            if (s?.Rock == null) return false;
            foreach (var (label, f, b) in RockSurface.FacingPresets)
            {
                if (!string.Equals(label, preset, StringComparison.OrdinalIgnoreCase)) continue;
                // "all" is stored as null. RockFacingPreset reads null, or fewer than two values,
                // back as "all".
                s.Rock.Facing = label == "all" ? null : new[] { f, b };
                return true;
            }
            return false;
        }

        /// <summary>The preset name a facing corresponds to, or "custom" for anything else.</summary>
        internal static string RockFacingPreset(ScatterRockSpec p)
        {
            if (p?.Facing == null || p.Facing.Length < 2) return "all";
            foreach (var (label, f, b) in RockSurface.FacingPresets)
                if (Mathf.Approximately(p.Facing[0], f) && Mathf.Approximately(p.Facing[1], b))
                    return label;
            return "custom";
        }

        /// <summary>
        /// Sets a rock's own segment, or only which others it also shows in. The scatters that
        /// stand on it are moved into the same sections. Returns how many scatters it moved.
        /// </summary>
        internal static int SetRockSegment(RockSpec r, int segment, List<int> alsoIn = null, bool alsoOnly = false)
        {
            if (r == null || !HasMap) return 0;
            if (!alsoOnly)
            {
                r.Segment = segment;
                if (segment < 0) r.AlsoIn = null;
                else if (r.AlsoIn != null)
                {
                    // The rock's own segment is taken out of its extra sections, and an empty list
                    // is stored as null.
                    r.AlsoIn = r.AlsoIn.Where(s => s != segment).ToList();
                    if (r.AlsoIn.Count == 0) r.AlsoIn = null;
                }
            }
            else r.AlsoIn = alsoIn != null && alsoIn.Count > 0 ? alsoIn : null;
            // Each scatter gets its own copy of the rock's sections.
            int moved = 0;
            foreach (int i in RockScattersOf(r.Id))
            {
                ScatterSpec s = Map.Scatters[i];
                s.Segment = r.Segment;
                s.AlsoIn = r.AlsoIn != null ? new List<int>(r.AlsoIn) : null;
                moved++;
            }
            return moved;
        }

        /// <summary>Indices of the scatters that stand on this rock.</summary>
        internal static List<int> RockScattersOf(string rockId)
        {
            var hits = new List<int>();
            if (!HasMap || string.IsNullOrWhiteSpace(rockId)) return hits;
            for (int i = 0; i < Map.Scatters.Count; i++)
                if (Map.Scatters[i]?.Rock != null
                    && string.Equals(Map.Scatters[i].Rock.Of, rockId, StringComparison.OrdinalIgnoreCase))
                    hits.Add(i);
            return hits;
        }

        /// <summary>
        /// Points the scatters on a rock at its new id.
        /// </summary>
        internal static void RenameRockRefs(string oldId, string newId)
        {
            if (!HasMap || string.IsNullOrWhiteSpace(oldId) || string.IsNullOrWhiteSpace(newId)) return;
            foreach (int i in RockScattersOf(oldId)) Map.Scatters[i].Rock.Of = newId;
        }

        /// <summary>
        /// Refits the boxes of the scatters on a rock and, unless <paramref name="live"/>, queues
        /// the changed area for a resnap; <paramref name="full"/> takes in the rock's whole box.
        /// </summary>
        static void QueueRockScatters(RockSpec r, bool live = false, bool full = false)
        {
            if (r == null) return;
            foreach (int i in RockScattersOf(r.Id)) RockBox(Map.Scatters[i], r);
            // Live edits only refit the boxes. The terrain resnap waits for the final edit.
            if (live) return;
            Bounds? change = RockBuilder.TakeChanged(r.Id);
            // A full refit, or a missing recorded change, falls back to the rock's whole box. When
            // a change is also recorded, that change is included as well.
            if (full || change == null)
            {
                Bounds box = RockSurface.Box(r);
                if (change != null) box.Encapsulate(change.Value);
                change = box;
            }
            TerrainResnap.Queue(change.Value);
        }

        static bool IsShapeMask(Newtonsoft.Json.Linq.JObject j) => j != null
            && ShapeMasks.Any(t => string.Equals(j.Value<string>("type"), t, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A second scatter over the same spot, one layer up in the same group: a copy of the
        /// chosen scatter with no prefabs, no paint, a fresh seed and only its shape masks kept,
        /// painting objects. A scatter on a rock is turned into a ray box around that rock.
        /// </summary>
        internal static int MakeStackedScatter(int index)
        {
            if (!HasMap || index < 0 || index >= Map.Scatters.Count || Map.Scatters[index] == null) return -1;
            ScatterSpec orig = Map.Scatters[index];
            // The original is rebuilt as well when it only now becomes a layer.
            bool pin = string.IsNullOrWhiteSpace(orig.Group) || !orig.LayerOnly;
            if (string.IsNullOrWhiteSpace(orig.Group))
            {
                // A new group takes the scatter's own name, numbered when that is taken.
                var taken = new HashSet<string>(Map.Scatters.Select(x => x.Group ?? ""),
                    StringComparer.OrdinalIgnoreCase);
                string pick = orig.Name;
                // For example, a name already used as a group becomes "Name 2", then "Name 3", and
                // so on.
                for (int n = 2; taken.Contains(pick); n++) pick = $"{orig.Name} {n}";
                orig.Group = pick;
            }
            orig.LayerOnly = true;
            var stacked = Clone(orig);
            stacked.Name = UniqueId(orig.Name + "_darauf");
            stacked.Prefabs = new string[0];
            stacked.Layer = orig.Layer + 1;
            stacked.LayerOnly = true;
            // Starts empty and paints objects only.
            stacked.Paint = null;
            stacked.PaintObjects = true;
            stacked.Seed = UnityEngine.Random.Range(1, int.MaxValue);
            stacked.Material = "";
            stacked.Bark = null;
            stacked.Drop = null;
            stacked.Weather = null;
            stacked.Cave = null;
            // No modifiers are carried across; only the shape masks are copied.
            stacked.Modifiers = new List<JObject>();
            stacked.Constraints = (orig.Constraints ?? new List<JObject>())
                .Where(IsShapeMask).Select(j => (JObject)j.DeepClone()).ToList();
            // Twice what the original placed last, or twice its count when nothing was placed.
            int lastPlaced = LorviNex.Build.ScatterBuilder.LastPlaced(orig.Name);
            // For example, 300 objects placed last gives 600. The result is clamped to 20..4000.
            stacked.Count = Mathf.Clamp((lastPlaced > 0 ? lastPlaced : orig.Count) * 2, 20, 4000);
            if (orig.Rock != null && RockOfScatter(orig, out RockSpec rock, out RockMeshCleanup _))
            {
                stacked.Rock = null;
                Vector3? toward = null;
                if (orig.Rock.Toward != null && orig.Rock.Toward.Length >= 3)
                    toward = new Vector3(orig.Rock.Toward[0], orig.Rock.Toward[1], orig.Rock.Toward[2]);
                SetRayDirection(stacked, toward);
                Bounds box = RockSurface.Box(rock);
                // The rock box grows by 4 on every side, and the fit adds 5 more before and after
                // along the ray.
                box.Expand(4f);
                FitRayBox(stacked, Corners(box), 5f);
            }
            else if (string.Equals(stacked.Mode, "surface", StringComparison.OrdinalIgnoreCase) && orig.Rock == null)
            {
                // A surface scatter that is not on a rock would have no surface to land on, so it
                // casts top-down instead.
                stacked.Mode = "top-down";
            }
            Map.Scatters.Add(stacked);
            int stackedIndex = Map.Scatters.Count - 1;
            Select(ForgeTag.Kind.Scatter, stackedIndex, false);
            Commit();
            // The original's index still holds, because the new scatter was appended at the end.
            if (pin) RebuildOne(new Sel(ForgeTag.Kind.Scatter, index), false);
            RebuildOne(new Sel(ForgeTag.Kind.Scatter, stackedIndex), false);
            return stackedIndex;
        }

        /// <summary>
        /// Only a scatter on plain ground takes ground strokes: not one on a rock, on a planet or
        /// in a cave.
        /// </summary>
        internal static bool CanPaintGround(ScatterSpec s)
            => s != null && s.Rock == null && s.Planet == null && string.IsNullOrEmpty(s.Cave);

        /// <summary>A layer above the first in a named stack group.</summary>
        internal static bool IsStacked(ScatterSpec s)
            => CanPaintGround(s) && s.LayerOnly && s.Layer > 0 && !string.IsNullOrWhiteSpace(s.Group);

        /// <summary>
        /// Whether a stacked scatter is set to paint objects.
        /// </summary>
        internal static bool PaintsObjects(ScatterSpec s)
            => IsStacked(s) && s.PaintObjects == true;

        /// <summary>
        /// Whether strokes over a stacked scatter pick objects: when it paints objects, or when
        /// it has no paint yet.
        /// </summary>
        internal static bool PicksObjects(ScatterSpec s)
            => IsStacked(s) && (s.PaintObjects == true || s.Paint == null || s.Paint.Length == 0);

        /// <summary>
        /// Every active object laid by the scatters below <paramref name="s"/> in its group, with
        /// its bounds and whether the scatter's paint mask covers it.
        /// </summary>
        internal static void StackObjects(ScatterSpec s,
            List<(Transform who, Bounds box, bool painted)> into)
        {
            into.Clear();
            if (!HasMap || !IsStacked(s)) return;
            var mask = ForgePaintMask.For(s.Paint)?.filter;
            var below = new HashSet<string>(ScattersBelow(s), StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Map.Scatters.Count; i++)
            {
                // The scatters below are matched by name, ignoring case.
                if (Map.Scatters[i] == null || !below.Contains(Map.Scatters[i].Name)) continue;
                GameObject go = ObjectOf(new Sel(ForgeTag.Kind.Scatter, i));
                if (go == null || !go.activeInHierarchy) continue;
                Transform t = go.transform;
                for (int c = 0; c < t.childCount; c++)
                {
                    Transform child = t.GetChild(c);
                    if (!child.gameObject.activeInHierarchy) continue;
                    if (!LorviNex.Build.PaintedObjects.Bounds(child, out Bounds box)) continue;
                    // Without a paint mask, every object counts as painted.
                    into.Add((child, box, mask == null || mask.PaintedBox(box)));
                }
            }
        }

        /// <summary>
        /// Casts the scatter's rays along <paramref name="toward"/>, flattened onto the ground;
        /// without a direction the scatter casts straight down.
        /// </summary>
        internal static void SetRayDirection(ScatterSpec s, Vector3? toward)
        {
            if (s == null) return;
            Vector3 flat = toward.HasValue ? new Vector3(toward.Value.x, 0f, toward.Value.z) : Vector3.zero;
            // A direction that is nearly vertical or missing has no usable heading once flattened.
            // The scatter then casts straight down, with a rotation of 90° about x, in top-down
            // mode.
            if (flat.sqrMagnitude < 0.0001f)
            {
                s.Mode = "top-down";
                s.Rotation = new[] { 90f, 0f, 0f };
                return;
            }
            float yaw = Mathf.Atan2(-flat.x, -flat.z) * Mathf.Rad2Deg;
            s.Mode = "custom";
            // Mathf.Repeat folds the yaw into 0 to 360 and it is stored in whole degrees. Atan2 of
            // the negated flat vector puts the box's forward axis opposite the direction, which
            // RayFrom negates back. For example, toward (0, 0, 1) gives atan2(0, -1) = 180°, whose
            // forward is (0, 0, -1), so RayFrom reports (0, 0, 1) again.
            s.Rotation = new[] { 0f, Mathf.Round(Mathf.Repeat(yaw, 360f)), 0f };
        }

        /// <summary>The eight corners of a box.</summary>
        static IEnumerable<Vector3> Corners(Bounds b)
        {
            Vector3 lo = b.min;
            Vector3 hi = b.max;
            for (int i = 0; i < 8; i++)
                yield return new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y,
                    (i & 4) == 0 ? lo.z : hi.z);
        }

        /// <summary>
        /// The eight corners of the scatter's current ray box, in world space, without the side
        /// padding and ray margin that <see cref="FitRayBox"/> adds.
        /// </summary>
        static IEnumerable<Vector3> RayBoxCorners(ScatterSpec s)
        {
            Quaternion rot = LorviNex.Build.ScatterBuilder.Rotation(s, null);
            Vector3 right = rot * Vector3.right;
            Vector3 up = rot * Vector3.up;
            Vector3 fwd = rot * Vector3.forward;
            Vector3 centre = TerrainBuilder.Vec(s.Center);
            float hx = s.Size[0] * 0.5f - 1f;
            float hy = s.Size[1] * 0.5f - 1f;
            // Near and far are measured along the box's forward axis. They undo the padding and
            // the margin of 5 that FitRayBox adds, so a refit keeps the current box.
            float near = 5f - s.HeightAboveCenter;
            float far = s.RayLength - s.HeightAboveCenter - 5f;
            for (int i = 0; i < 8; i++)
                yield return centre + right * ((i & 1) == 0 ? -hx : hx) + up * ((i & 2) == 0 ? -hy : hy)
                    + fwd * ((i & 4) == 0 ? near : far);
        }

        /// <summary>
        /// Fits the scatter's ray box, in its own rotation, around the points, with
        /// <paramref name="margin"/> added before and after along the ray. Nothing changes when
        /// there are no points.
        /// </summary>
        static void FitRayBox(ScatterSpec s, IEnumerable<Vector3> points, float margin)
        {
            Quaternion rot = LorviNex.Build.ScatterBuilder.Rotation(s, null);
            Vector3 right = rot * Vector3.right;
            Vector3 up = rot * Vector3.up;
            Vector3 fwd = rot * Vector3.forward;
            Vector3 min = Vector3.one * 1e9f;
            Vector3 max = Vector3.one * -1e9f;
            bool any = false;
            foreach (Vector3 p in points)
            {
                // Each point is projected onto the box's rotated axes. Because the axes are
                // orthonormal, the midpoint can be turned back into world space as a plain sum of
                // the axes.
                var local = new Vector3(Vector3.Dot(p, right), Vector3.Dot(p, up), Vector3.Dot(p, fwd));
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
                any = true;
            }
            if (!any) return;
            Vector3 mid = (min + max) * 0.5f;
            Vector3 centre = right * mid.x + up * mid.y + fwd * mid.z;
            s.Center = new[]
            {
                Mathf.Round(centre.x * 10f) / 10f,
                Mathf.Round(centre.y * 10f) / 10f,
                Mathf.Round(centre.z * 10f) / 10f
            };
            // Adds 2 units across each side axis so that objects on the edge stay inside the box.
            s.Size = new[] { Mathf.Ceil(max.x - min.x + 2f), Mathf.Ceil(max.y - min.y + 2f) };
            // The ray starts half the depth plus the margin before the centre and runs the full
            // depth plus both margins. For example, a depth of 10 with a margin of 5 gives a
            // height of 10 and a length of 20, so the ray spans -10 to +10 around the centre.
            s.HeightAboveCenter = Mathf.Ceil((max.z - min.z) * 0.5f + margin);
            s.RayLength = Mathf.Ceil(max.z - min.z + margin * 2f);
        }

        /// <summary>
        /// Sets the stack's ray direction and fits its box around the painted objects below it.
        /// </summary>
        internal static void SetStackDirection(ScatterSpec s, Vector3? toward)
        {
            SetRayDirection(s, toward);
            // Measured on the boxes of the painted objects below.
            StackObjects(s, StackBuffer);
            var pts = new List<Vector3>();
            foreach (var o in StackBuffer)
                if (o.painted) pts.AddRange(Corners(o.box));
            // StackBuffer is shared, so it is emptied to hold no transforms between calls.
            StackBuffer.Clear();
            if (pts.Count > 0) FitRayBox(s, pts, 5f);
        }

        /// <summary>
        /// How many of the objects below this one the paint covers, out of
        /// <paramref name="total"/> — the count <see cref="FitObjectPaintBox"/> normalises by.
        /// </summary>
        internal static int StackPainted(ScatterSpec s, out int total)
        {
            StackObjects(s, StackBuffer);
            total = StackBuffer.Count;
            int painted = StackBuffer.Count(o => o.painted);
            StackBuffer.Clear();
            return painted;
        }

        /// <summary>
        /// Fits the ray box around the painted objects below. The first stroke measures them
        /// alone and drops the shape masks; later strokes only widen the current box. The count
        /// is scaled by how many objects are painted now against all objects (first stroke) or
        /// against <paramref name="paintedBefore"/>.
        /// </summary>
        internal static void FitObjectPaintBox(ScatterSpec s, bool firstStroke, int paintedBefore)
        {
            StackObjects(s, StackBuffer);
            int all = StackBuffer.Count;
            int painted = 0;
            var pts = new List<Vector3>();
            foreach (var o in StackBuffer)
            {
                if (!o.painted) continue;
                painted++;
                pts.AddRange(Corners(o.box));
            }
            StackBuffer.Clear();
            // With nothing painted, both the box and the count stay as they were.
            if (painted == 0) return;

            if (!firstStroke)
            {
                // Growing only: the corners of the current box stay.
                pts.AddRange(RayBoxCorners(s));
            }
            else
            {
                // A shape mask left on the spec would cut the points being remeasured.
                s.Constraints?.RemoveAll(IsShapeMask);
            }
            FitRayBox(s, pts, 5f);
            // For example, with a count of 400, a first stroke covering 30 of 120 objects gives
            // 100. A later stroke going from 30 to 45 painted objects scales the current count by
            // 1.5. The result is clamped to 5..20000.
            int basis = firstStroke ? Mathf.Max(1, all) : Mathf.Max(1, paintedBefore);
            s.Count = Mathf.Clamp(Mathf.RoundToInt(s.Count * (float)painted / basis), 5, 20000);
        }

        /// <summary>The direction a custom ray box casts toward, or null for any other mode.</summary>
        internal static Vector3? RayFrom(ScatterSpec s)
        {
            if (s == null || !string.Equals(s.Mode, "custom", StringComparison.OrdinalIgnoreCase)
                || s.Rotation == null || s.Rotation.Length < 3) return null;
            // Negating the box's forward gives the direction SetRayDirection was given.
            return -(Quaternion.Euler(s.Rotation[0], s.Rotation[1], s.Rotation[2]) * Vector3.forward);
        }

        internal static void PaintScatter(ScatterSpec s, Vector3 world, float radius, bool erase)
        {
            if (s == null) return;
            // Ground strokes are stored in world coordinates, unlike rock strokes, which are
            // relative to the rock.
            float r = Mathf.Max(0.2f, Mathf.Round(radius * 10f) / 10f);
            var list = s.Paint != null ? s.Paint.ToList() : new List<float>();
            list.Add(Mathf.Round(world.x * 10f) / 10f);
            list.Add(Mathf.Round(world.y * 10f) / 10f);
            list.Add(Mathf.Round(world.z * 10f) / 10f);
            list.Add(erase ? -r : r);
            s.Paint = list.ToArray();
        }
    }
}
