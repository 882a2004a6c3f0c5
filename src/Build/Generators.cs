using System;
using System.Collections.Generic;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Safe, grid-aligned generators for large structures (towers, platforms, routes,
    /// rooms, stairs). Wall / floor terrains are axis-aligned BOXES – their orientation
    /// comes from baked rotations and never changes with terrain morphing, so a climbable
    /// tower cannot become a wall by accident. Hills, cliffs and height gradients do not
    /// exist here at all: they are what the user supplies as external terrain, which is
    /// the one way to guarantee a level stays climbable. Everything generated is a plain
    /// terrain (ConformToGround is never set).
    /// </summary>
    internal static class Generators
    {
        /// <summary>
        /// Clamped to 0–50 when a spec is built, so any value set here is bounded per terrain.
        /// </summary>
        internal static float Thickness;

        private static int GroundMask
        {
            get { return LayerMask.GetMask("Terrain", "Map"); }
        }

        /// <summary>
        /// Surface height beneath a point, or the fallback when nothing is hit.
        /// The ray starts 400 m up: generation must work from a fly camera hovering
        /// metres above the mountain, unlike gizmo sampling whose samples sit on
        /// their own terrain top.
        /// </summary>
        internal static float GroundY(Vector3 at, float fallback)
        {
            // Both the ray start (400 m up) and its 2000 m reach are relative to the query point,
            // so surfaces up to 400 m above it are still found.
            RaycastHit hit;
            return Physics.Raycast(at + Vector3.up * 400f, Vector3.down, out hit,
                2000f, GroundMask, QueryTriggerInteraction.Ignore)
                ? hit.point.y : fallback;
        }

        /// <summary>
        /// Every generator funnels through here, so all terrains get the same layer, segment and
        /// flat-height settings; cols and rows are raised to at least 2.
        /// </summary>
        private static TerrainSpec Spec(string stem, Vector3 origin, float[] rot, int cols, int rows,
            float cell, string material)
        {
            var spec = new TerrainSpec
            {
                Thickness = Mathf.Clamp(Thickness, 0f, 50f),
                Id = EditorSession.UniqueId(stem),
                Origin = new[] { R(origin.x), R(origin.y), R(origin.z) },
                Rot = rot,
                CellSize = cell,
                Size = new[] { Math.Max(2, cols), Math.Max(2, rows) },
                // Never a conforming terrain: sloped walls and hills are how
                // climbable levels break.
                ConformToGround = false,
                Heights = new HeightSpec { Kind = "flat", Height = 0f },
                Material = material ?? "",
                Layer = "Terrain",
                // Generated terrains always start as the local compartment's
                // work; the author re-homes them with the segment gizmo.
                Segment = SegmentFocus.Focus
            };
            return spec;
        }

        /// <summary>
        /// Rounds to centimetres, e.g. 12.3456 becomes 12.35, so stored origins and yaws stay short
        /// and stable.
        /// </summary>
        private static float R(float v)
        {
            return Mathf.Round(v * 100f) / 100f;
        }

        private static int Cells(float length, float cell)
        {
            // Vertex count along a span: 10 m at 2 m cells gives 5 + 1 = 6; never below 2, so a
            // zero-length span still yields a valid grid.
            return Math.Max(2, Mathf.RoundToInt(length / cell) + 1);
        }

        /// <summary>A flat plane (laid in the xz plane) centred at the point, turned about Y.</summary>
        internal static TerrainSpec Floor(string stem, Vector3 center, float width, float depth,
            float cell, float yaw, string material)
        {
            return Spec(stem, center, new[] { 0f, R(Mathf.Repeat(yaw, 360f)), 0f },
                Cells(width, cell), Cells(depth, cell), cell, material);
        }

        /// <summary>
        /// A wall (vertical plane) between two ground points. Its normal always leans
        /// toward the given side so walls face their room/tower, not away from it.
        /// </summary>
        internal static TerrainSpec Wall(string stem, Vector3 a, Vector3 b, float height, float cell,
            Vector3 facing, string material)
        {
            // Flattened so a sloped base line still gives a vertical wall; only the horizontal run
            // sets yaw and width.
            Vector3 d = b - a;
            d.y = 0f;
            // Atan2(x, z) is the heading of the base line; minus 90° turns it to the
            // perpendicular, so the plane's normal is horizontal and across the line.
            float yaw = Mathf.Repeat(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg - 90f, 360f);
            Vector3 normal = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Vector3 mid = (a + b) * 0.5f;
            // Flips the wall half a turn when its normal points away from the facing point, e.g. a
            // tower centre, so walls face inwards.
            if (Vector3.Dot(normal, facing - mid) < 0f) yaw = Mathf.Repeat(yaw + 180f, 360f);
            int cols = Cells(d.magnitude, cell);
            int rows = Cells(height, cell);
            // Bottom edge on the ground line: a wall that stops ABOVE its base is a
            // collidable ledge, the opposite of what a climbable level wants.
            Vector3 origin = new Vector3(mid.x, Mathf.Min(a.y, b.y) + (rows - 1) * cell * 0.5f, mid.z);
            return Spec(stem, origin, new[] { 90f, R(yaw), 0f }, cols, rows, cell, material);
        }

        /// <summary>
        /// A tower: four walls from the foot point, optional ledge platforms jutting
        /// outwards at intervals up the shafts (plain flat floors), and an optional
        /// roof. The foot sits on the ground, so the tower is always enterable.
        /// </summary>
        internal static List<TerrainSpec> Tower(Vector3 center, float width, float depth, float height,
            float ledgeEvery, float ledgeDepth, bool roof, string material, bool onGround)
        {
            var list = new List<TerrainSpec>();
            // Without ground snapping, the given point's own height is the foot.
            float baseY = onGround ? GroundY(center, center.y) : center.y;
            var foot = new Vector3(center.x, baseY, center.z);
            float hw = width * 0.5f, hd = depth * 0.5f;
            Vector3[] corner =
            {
                foot + new Vector3(-hw, 0f, -hd),
                foot + new Vector3(hw, 0f, -hd),
                foot + new Vector3(hw, 0f, hd),
                foot + new Vector3(-hw, 0f, hd)
            };
            // Visual resolution only – the walls are plain boxes, so a coarse grid
            // changes nothing about collision, just triangle count.
            float cell = Mathf.Min(2f, Mathf.Max(0.5f, Mathf.Min(width, depth) / 4f));
            for (int i = 0; i < 4; i++)
                list.Add(Wall("turm_wand_1", corner[i], corner[(i + 1) % 4], height, cell, foot,
                    material));

            if (ledgeEvery > 0.5f && ledgeDepth > 0.2f)
            {
                // Ledge cell size is kept within 0.3–2 m regardless of ledge depth.
                float cellD = Mathf.Clamp(ledgeDepth, 0.3f, 2f);
                // Ledges stop at least 0.5 m below the top; with ledgeEvery 3 and height 10 they
                // sit at 3, 6 and 9.
                for (float y = ledgeEvery; y < height - 0.5f; y += ledgeEvery)
                {
                    // Four floors per ledge, the front and back ones spanning the
                    // corners so no gap is left there.
                    list.Add(Floor("turm_sims_1", foot + new Vector3(0f, y, -hd - ledgeDepth * 0.5f),
                        width + ledgeDepth * 2f, ledgeDepth, cellD, 0f, material));
                    list.Add(Floor("turm_sims_1", foot + new Vector3(0f, y, hd + ledgeDepth * 0.5f),
                        width + ledgeDepth * 2f, ledgeDepth, cellD, 0f, material));
                    list.Add(Floor("turm_sims_1", foot + new Vector3(-hw - ledgeDepth * 0.5f, y, 0f),
                        ledgeDepth, depth, cellD, 0f, material));
                    list.Add(Floor("turm_sims_1", foot + new Vector3(hw + ledgeDepth * 0.5f, y, 0f),
                        ledgeDepth, depth, cellD, 0f, material));
                }
            }

            // Roof overhangs by ledgeDepth on every side even when ledges are disabled; a negative
            // ledgeDepth would shrink it.
            if (roof)
                list.Add(Floor("turm_dach_1", foot + Vector3.up * height,
                    width + ledgeDepth * 2f, depth + ledgeDepth * 2f, cell, 0f, material));
            return list;
        }

        /// <summary>A single flat platform, optionally sunk to the ground beneath its center.</summary>
        internal static List<TerrainSpec> Platform(Vector3 center, float width, float depth, float yaw,
            string material, bool onGround)
        {
            Vector3 c = onGround
                ? new Vector3(center.x, GroundY(center, center.y), center.z)
                : center;
            // Cell is a third of the shorter side, kept within 0.5–2 m; 3 × 6 m gives 1 m.
            float cell = Mathf.Min(2f, Mathf.Max(0.5f, Mathf.Min(width, depth) / 3f));
            return new List<TerrainSpec> { Floor("plattform_1", c, width, depth, cell, yaw, material) };
        }

        /// <summary>
        /// A jump route as a chain of floor platforms from one point to another:
        /// more stages for longer or steeper spans, optional sideways zigzag.
        /// The last platform sits exactly on the target point.
        /// </summary>
        internal static List<TerrainSpec> Route(Vector3 from, Vector3 to, int stages,
            float platformSize, float jump, float climb, float zigzag, string material)
        {
            var list = new List<TerrainSpec>();
            Vector3 span = to - from;
            span.y = 0f;
            float length = span.magnitude;
            float heightDelta = to.y - from.y;
            // At least one stage, even for zero or negative requests.
            int n = Math.Max(stages, 1);
            // Enough stages that no hop is longer than a jump plus half a platform
            // and no stage climbs more than the given climb.
            n = Math.Max(n, Mathf.CeilToInt(length / Mathf.Max(1f, jump + platformSize * 0.5f)));
            // Climb is floored at 0.5 m to keep the stage count finite; 10 m up with climb 2 adds
            // up to 5 stages.
            n = Math.Max(n, Mathf.CeilToInt(Mathf.Abs(heightDelta) / Mathf.Max(0.5f, climb)));
            // Capped at 200 stages, so extreme inputs can leave hops longer or stages steeper than
            // requested.
            n = Math.Min(n, 200);
            // Coincident end points fall back to +Z so the direction and yaw stay defined.
            Vector3 dir = length > 0.01f ? span.normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, dir);
            float cell = Mathf.Max(0.5f, platformSize / 2f);
            float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            for (int i = 1; i <= n; i++)
            {
                // Starts at i = 1: no platform is placed at the start point itself.
                float t = (float)i / n;
                Vector3 p =
                    from + dir * (length * t) +
                    Vector3.up * (heightDelta * t) +
                    right * (zigzag * (i % 2 == 0 ? 1f : -1f));
                // Snaps the last stage exactly onto the target, dropping any zigzag offset there.
                if (i == n) p = to;
                list.Add(Floor("route_1", p, platformSize, platformSize, cell, yaw, material));
            }
            return list;
        }

        /// <summary>
        /// An enclosed room: floor, four interior walls and a ceiling – six plain boxes.
        /// </summary>
        internal static List<TerrainSpec> Room(Vector3 a, Vector3 b, float height, string material,
            bool onGround)
        {
            var list = new List<TerrainSpec>();
            float sx = Mathf.Abs(a.x - b.x), sz = Mathf.Abs(a.z - b.z);
            // The room's base is the lower of the two corners before any ground snap.
            var center = new Vector3((a.x + b.x) * 0.5f, Mathf.Min(a.y, b.y), (a.z + b.z) * 0.5f);
            if (onGround) center.y = GroundY(center, center.y);
            // One resolution for the whole shell (CellSize is per terrain), coarse
            // enough that walls stay under the vertex budget.
            float cell = 2f;
            while (Mathf.Max(sx, sz, height) / cell > 120f) cell *= 2f;

            // Floor centre is the room centre at base height; corners come from the absolute
            // spans, so a and b may be in any order.
            list.Add(Floor("raum_boden_1", center, sx, sz, cell, 0f, material));

            float hx = sx * 0.5f, hz = sz * 0.5f;
            Vector3[] corner =
            {
                center + new Vector3(-hx, 0f, -hz),
                center + new Vector3(hx, 0f, -hz),
                center + new Vector3(hx, 0f, hz),
                center + new Vector3(-hx, 0f, hz)
            };
            // Walls face the room's mid-height centre, so all four point inwards.
            for (int i = 0; i < 4; i++)
                list.Add(Wall("raum_wand_1", corner[i], corner[(i + 1) % 4], height, cell, center +
                    Vector3.up * height * 0.5f, material));

            // Ceiling faces down: a plane rotated half a turn about X.
            list.Add(Spec("raum_decke_1", center + Vector3.up * height, new[] { 180f, 0f, 0f },
                Cells(sx, cell), Cells(sz, cell), cell, material));
            return list;
        }

        /// <summary>
        /// A climb as a run of step platforms rising along a direction, each step one
        /// rise above the last.
        /// </summary>
        internal static List<TerrainSpec> Stairs(Vector3 from, float yaw, int steps, float rise,
            float run, float width, string material, bool onGround)
        {
            var list = new List<TerrainSpec>();
            Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Vector3 start = onGround ? new Vector3(from.x, GroundY(from, from.y), from.z) : from;
            // Cell is half the smaller of run and width, but never under 0.25 m.
            float platform = Mathf.Max(0.25f, Mathf.Min(run, width) / 2f);
            // At most 300 steps; zero or negative steps give an empty list.
            for (int i = 0; i < Math.Min(steps, 300); i++)
            {
                // Step centres sit half a run ahead, so the first tread starts at the foot point;
                // each step is one rise above the last, so the first is already one rise up.
                Vector3 p = start + forward * (run * (i + 0.5f)) + Vector3.up * (rise * (i + 1));
                list.Add(Floor("treppe_1", p, width, run, platform, yaw, material));
            }
            return list;
        }
    }
}
