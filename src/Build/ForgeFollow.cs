// Bodies that fall, walk and jump along a player's trail without a character script,
// each in the local up of the field it stands in.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Build;

internal static class ForgeFollow
{
    /// <summary>
    /// Terrain and map geometry only; the casts below ignore triggers, so trigger volumes are never
    /// stood on or walked into.
    /// </summary>
    private static int Mask => (int)HelperFunctions.terrainMapMask;

    // How high a surface may be above the one the body stands on and still be walked
    // onto. One step a frame.
    internal const float StepHeight = 0.6f;

    // How high a surface may be above the one the body stands on and still be jumped onto.
    // Only a grounded body jumps, so one jump at a time.
    internal const float JumpHeight = 1.5f;

    // The fall acceleration; the same for every body.
    internal const float Gravity = 20f;

    /// <summary>
    /// World-up ground probe: casts down from `above` over `p` for `above` + 8 m. On a miss `y` is
    /// `p.y` and false is returned, so callers must check the result before trusting `y`.
    /// </summary>
    internal static bool GroundAt(Vector3 p, float above, out float y)
    {
        if (Physics.Raycast(p + Vector3.up * above, Vector3.down, out RaycastHit hit, above + 8f, Mask, QueryTriggerInteraction.Ignore))
        {
            y = hit.point.y;
            return true;
        }
        y = p.y;
        return false;
    }

    // The surface below the body along its own up.
    private static bool GroundAt(Vector3 p, Vector3 up, float above, out Vector3 point)
    {
        if (Physics.Raycast(p + up * above, -up, out RaycastHit hit, above + 8f, Mask, QueryTriggerInteraction.Ignore))
        {
            point = hit.point;
            return true;
        }
        point = p;
        return false;
    }

    // Moves `p` along `up` to the height of `point`.
    private static Vector3 SnapTo(Vector3 p, Vector3 point, Vector3 up)
        => p + up * Vector3.Dot(point - p, up);

    /// <summary>
    /// Headings tried in order, in degrees about the local up: straight on first, then ever wider
    /// turns to either side, so the least detour wins.
    /// </summary>
    private static readonly float[] Turns = { 0f, 35f, -35f, 70f, -70f };

    // -- -----------------------------------------------------------------------
    //  A body that falls, walks and jumps, without a character script on it.
    // -- -----------------------------------------------------------------------

    internal sealed class Body
    {
        internal Vector3 Pos;
        internal float Vy;

        // Grounded from the first tick, so a freshly placed body does not start by falling.
        internal bool Grounded = true;

        internal bool Jumped;
        internal float StuckFor;

        // Set when every way the body tried this tick was a wall, or the step ahead was
        // too high. Read after the call.
        internal bool Blocked;

        // How far this tick's advance actually went — 0 if the body did not move.
        internal float Moved;
    }

    // Whether a ray at height `h` above the feet hits a wall within `dist` along `dir`.
    // A surface whose normal leans up is no wall.
    private static bool WallAt(Vector3 feet, Vector3 up, Vector3 dir, float dist, float h)
        => Physics.Raycast(feet + up * h, dir, out RaycastHit hit, dist, Mask, QueryTriggerInteraction.Ignore)
           && Vector3.Dot(hit.normal, up) < 0.65f;

    // One fixed step of a body: gravity and ground for the vertical, and for the
    // horizontal a wall in the way is steered around (Turns, ±70°, closest first);
    // a surface ahead that is low enough is jumped onto. A step too high ends the move.
    // `dir` is the world direction of travel along the ground; `speed` the ground speed.
    internal static void Advance(Body b, Vector3 dir, float speed, float dt, bool canJump, float radius)
    {
        // These three report on this tick only, so they are cleared before anything can set them.
        b.Jumped = false;
        b.Blocked = false;
        b.Moved = 0f;
        Vector3 up = ForgeUp.At(b.Pos);

        // Only the part of `dir` along the ground counts; a direction straight along `up` leaves
        // almost nothing and the body does not walk.
        dir = Vector3.ProjectOnPlane(dir, up);
        float reach = speed * dt;
        if (dir.sqrMagnitude > 1e-6f && reach > 0f)
        {
            dir.Normalize();

            // The first way in which the body can step: straight on, then the turns to
            // either side. Where every way is blocked the body stops and says so.
            Vector3 step = Vector3.zero;

            // Look one body radius plus this tick's travel plus a 5 cm margin ahead, e.g. radius
            // 0.3, speed 4, dt 0.02 gives 0.43 m.
            float reached = radius + reach + 0.05f;
            foreach (float turn in Turns)
            {
                Vector3 d = Quaternion.AngleAxis(turn, up) * dir;

                // Rays at foot, waist and head height.
                bool low = WallAt(b.Pos, up, d, reached, StepHeight + 0.1f);
                // Waist and head rays sit at fixed heights; the head ray only matters for the jump
                // check below.
                bool waist = WallAt(b.Pos, up, d, reached, 1.3f);
                bool head = WallAt(b.Pos, up, d, reached, 1.7f);

                // Clear at feet and waist: walk that way.
                if (!low && !waist) { step = d; break; }

                // A surface straight ahead within jumping height and nothing at head height:
                // jump onto it.
                if (turn == 0f && b.Grounded && canJump && !head && GroundAt(b.Pos + d * (radius + 0.4f), up, 2.1f, out Vector3 power)
                    && Vector3.Dot(power - b.Pos, up) is > 0.05f and <= JumpHeight)
                {
                    // Launch speed from v = sqrt(2·g·h) with 0.35 m of clearance added: a 1 m
                    // ledge gives sqrt(2·20·1.35) ≈ 7.35.
                    b.Vy = Mathf.Sqrt(2f * Gravity * (Vector3.Dot(power - b.Pos, up) + 0.35f));
                    b.Grounded = false;
                    b.Jumped = true;
                    step = d;
                    break;
                }
                // Airborne, a wall at waist height does not stop forward motion.
                if (!b.Grounded && !low) { step = d; break; } // in the air only the feet count
            }
            // No heading was open, so the body stays put this tick apart from gravity.
            if (step == Vector3.zero)
            {
                b.Blocked = true;
            }
            else
            {
                Vector3 target = b.Pos + step * reach;
                // Step height is only enforced while grounded; in the air the body moves freely to
                // the target.
                if (GroundAt(target, up, 1f, out Vector3 standOn) && b.Grounded)
                {
                    float rise = Vector3.Dot(standOn - b.Pos, up);
                    if (rise <= StepHeight)
                    {
                        // A drop of more than 0.35 m is not snapped down to; the body stays at its
                        // own height and falls through the gravity pass below.
                        b.Pos = SnapTo(target, rise > -0.35f ? standOn : b.Pos, up);
                    }
                    else b.Blocked = true; // too high — the step is lost
                }
                else b.Pos = target;

                // `Moved` stays 0 whenever the step was refused, even though a heading was found.
                if (!b.Blocked) b.Moved = reach;
            }
        }

        // Gravity along the local frame, and the stop when a surface under the body is
        // reached within this frame.
        Vector3 gravity = ForgeUp.GravityAt(b.Pos);
        // `gravity` here serves as a direction both for the probe and for the offset, so it is
        // taken as the field's local up.
        if (b.Grounded && GroundAt(b.Pos, gravity, 0.3f, out Vector3 p)
            && Vector3.Dot(b.Pos - p, gravity) <= 0.05f)
        {
            b.Vy = 0f;
            b.Grounded = true;
            // Closing the remaining offset keeps the body exactly on the surface.
            if (Mathf.Abs(Vector3.Dot(p - b.Pos, gravity)) > 0.001f)
                b.Pos = SnapTo(b.Pos, p, gravity);
        }
        else
        {
            // Falling: `Vy` is speed along `gravity`, negative while dropping. It lands only when
            // descending and the next position would reach the surface within 1 cm.
            b.Vy -= Gravity * dt;
            Vector3 next = b.Pos + gravity * b.Vy * dt;
            if (b.Vy <= 0f && GroundAt(b.Pos, gravity, 0.3f, out Vector3 q)
                && Vector3.Dot(next - q, gravity) <= 0.01f)
            {
                next = SnapTo(next, q, gravity);
                b.Vy = 0f;
                b.Grounded = true;
            }
            else b.Grounded = false;
            b.Pos = next;
        }
    }

    // Walk toward the leader along the trail, or stand once close enough.
    // Returns the distance still to walk when done.
    internal static float FollowTrail(
        Body b,
        Trail trail,
        Vector3 leader,
        float speed,
        float followDist,
        float dt,
        bool canJump,
        float radius)
    {
        // `Next` may drop passed points from the trail, so it runs before `Remaining` is measured.
        var next = trail.Next(b.Pos);
        // Along the trail while there is one, straight to the leader otherwise.
        float gap = next.HasValue ? trail.Remaining(b.Pos) : Flat(leader - b.Pos, ForgeUp.At(b.Pos));
        if (gap <= followDist)
        {
            Advance(b, Vector3.zero, 0f, dt, canJump, radius);
            b.StuckFor = 0f;
            return gap;
        }

        // The speed is capped by the gap, so the body stops at `followDist` instead of
        // overshooting it and walking back.
        Vector3 toward = next ?? leader;
        Vector3 was = b.Pos;
        Advance(
            b, toward - b.Pos, Mathf.Min(speed, (gap - followDist) / Mathf.Max(dt, 0.001f) + 0.5f),
            dt, canJump, radius);
        // Progress is measured along the ground, so vertical motion alone does not count.
        float moved = Flat(b.Pos - was, ForgeUp.At(was));
        // Stuck time grows while the body covers under a fifth of its expected distance; a jump
        // also resets it.
        b.StuckFor = moved > speed * dt * 0.2f || b.Jumped ? 0f : b.StuckFor + dt;

        return next.HasValue ? trail.Remaining(b.Pos) : Flat(leader - b.Pos, ForgeUp.At(b.Pos));
    }

    // The distance between positions along the body's own plane — between their feet.
    private static float Flat(Vector3 v, Vector3 up) => Vector3.ProjectOnPlane(v, up).magnitude;

    // -- -----------------------------------------------------------------------
    //  The path the player leaves behind, which followers walk rather than
    //  a line toward their leader.
    // -- -----------------------------------------------------------------------

    internal sealed class Trail
    {
        // Where the player walked, oldest first, a point a stride apart.
        private readonly List<Vector3> _pts = new List<Vector3>();
        private Vector3 _last;
        private bool _has;

        // Adds a point once the feet are a stride (0.4 m) from the last one, keeping at
        // most 300.
        internal void Record(Vector3 feet, bool onFoot)
        {
            if (!onFoot) return;                                 // no foot, no stride
            // 0.16 is 0.4 m squared.
            if (_has && (feet - _last).sqrMagnitude < 0.16f)
            {
                return;                                          // still a step off
            }

            // Leapt somewhere else (more than 4 m): what trails behind no longer leads
            // here.
            if (_has && (feet - _last).sqrMagnitude > 16f) _pts.Clear();

            _pts.Add(feet);
            _last = feet;
            _has = true;
            // Oldest point dropped first, so the list never holds more than 300.
            if (_pts.Count > 300) _pts.RemoveAt(0);
        }

        internal void Clear()
        {
            _pts.Clear();
            _has = false;
        }

        // Within 3 m of a later point, everything before it counts as passed.
        private const float Passed = 9f;   // squared

        // The next point of the path to head for, by where the body is. null once the
        // trail is used up (then walk straight).
        internal Vector3? Next(Vector3 pos)
        {
            // Outside a field, distances to trail points are measured flat; inside one, in full
            // 3D.
            bool inField = ForgeUp.InField(pos);
            if (inField && _pts.Count > 1)
            {
                int near = 0;
                float bestSq = (_pts[0] - pos).sqrMagnitude;
                for (int i = 1; i < _pts.Count; i++)
                {
                    float sq = (_pts[i] - pos).sqrMagnitude;
                    if (sq < bestSq) { bestSq = sq; near = i; }
                }
                // Skip ahead to the nearest point when it is close and much nearer than
                // the first one.
                if (near > 0 && bestSq < Passed && bestSq < (_pts[0] - pos).sqrMagnitude * 0.25f)
                    _pts.RemoveRange(0, near);
            }
            // At least one point is always kept, so a non-empty trail still yields a target.
            while (_pts.Count > 1)
            {
                // Drop the first point once the body stands on it, or once the one after
                // it is clearly nearer.
                var up = ForgeUp.At(pos);
                Vector3 toward = _pts[0] - pos;
                float vert = Mathf.Abs(Vector3.Dot(toward, up));
                Vector3 flat = Vector3.ProjectOnPlane(toward, up);
                float flatMag = flat.magnitude;
                float toMag = inField ? toward.magnitude : flatMag;

                Vector3 after = inField
                    ? _pts[1] - pos
                    : Vector3.ProjectOnPlane(_pts[1] - pos, up);
                float afterMag = after.magnitude;

                // Reached: under 0.6 m across and 1.8 m along up. Or the next point is over 0.3 m
                // nearer than this one.
                if (flatMag < ForgeFollow.StepHeight && vert < 1.8f
                    || afterMag < toMag - 0.3f)
                    _pts.RemoveAt(0);
                else break;
            }
            // null only when nothing was ever recorded since the last Clear or leap.
            return _pts.Count > 0 ? _pts[0] : null;
        }

        /// <summary>
        /// Walked length from `pos` through every remaining point, each leg flattened on the up
        /// where it starts.
        /// </summary>
        internal float Remaining(Vector3 pos)
        {
            float d = 0f;
            var from = pos;
            foreach (var p in _pts)
            {
                d += Flat(p - from, ForgeUp.At(from));
                from = p;
            }
            return d;
        }
    }
}
