using System;
using System.Collections;
using System.Collections.Generic;
using LorviNex.Build.Items;
using UnityEngine;
using static LorviNex.Build.TerrainBuilder;

namespace LorviNex.Build
{
    /// <summary>
    /// Moves characters onto a map: finds standing ground along the local gravity, warps or revives the figure above
    /// it and afterwards lifts it out of the ground should it have landed inside.
    /// </summary>
    internal static class ForgeWarp
    {
        /// <summary>The headroom of a standing figure (m).</summary>
        const float Standing = 1.0f;

        /// <summary>Extra height above the ground for a warp (m).</summary>
        const float Reserve = 0.15f;

        /// <summary>Deeper than any map: nothing below a spot within this distance means it is over the void.</summary>
        const float VoidDepth = 3000f;

        /// <summary>Cap of the lift after a warp (m) and the duration of the settle check (s).</summary>
        const float MaxSettleLift = 1.5f;

        /// <summary>Lifts made by the last settle check (0 = none).</summary>
        internal static int LastSettleFixes;
        /// <summary>What the last settle check lifted in total (m, 0 = none).</summary>
        internal static float LastSettleTotal;

        /// <summary>
        /// Every ray here uses this mask, so a layer outside it is neither ground nor a ceiling.
        /// </summary>
        static int Solid => ForgeMasks.TerrainMapDefault;

        /// <summary>The ground of a spot along its gravity: the standing surface closest to the spot on a line from
        /// 3 m above to 6 m below it. <paramref name="found"/> = there was any.</summary>
        internal static Vector3 Ground(Vector3 spot, out bool found)
        {
            found = false;
            Vector3 ground = spot;
            float best = float.MaxValue;

            Vector3 up = ForgeUp.GravityAt(spot);
            var line = Physics.RaycastAll(spot + up * 3f,
                                          -up, 9f, Solid, QueryTriggerInteraction.Ignore);
            foreach (var h in line)
            {
                // A normal less than about 73° away from up counts as standing ground; anything
                // steeper is skipped.
                if (Vector3.Dot(h.normal, up) < 0.3f) continue;   // a wall, no standing ground
                // Takes the hit closest to the spot along gravity, above or below, not the highest
                // one: a spot under an overhang keeps the floor beneath it.
                float t = Mathf.Abs(Vector3.Dot(h.point - spot, up));
                if (t < best) { best = t; ground = h.point; found = true; }
            }
            // When nothing is found, the spot itself is returned and found stays false.
            return ground;
        }

        /// <summary>Nothing at all supports a spot (one ray down along its gravity, the void's depth).</summary>
        internal static bool OverVoid(Vector3 spot)
        {
            Vector3 up = ForgeUp.GravityAt(spot);
            // The ray starts 3 m above the spot, so ground slightly above the foot still counts.
            return !Physics.Raycast(spot + up * 3f, -up, VoidDepth, Solid, QueryTriggerInteraction.Ignore);
        }

        /// <summary>The foot of a warp: a free spot next to the spot's ground; when the free spot was found elsewhere
        /// the foot is settled onto the ground there.</summary>
        internal static Vector3 Feet(Vector3 spot)
        {
            Vector3 foot;
            bool near, onGround;
            foot = ForgeSpawns.FreeSpot(Ground(spot, out onGround), out near);
            // When FreeSpot reports the spot as not near, its result is returned as it is; only a
            // near result is re-grounded.
            if (!near) return foot;
            return Ground(foot, out onGround);                      // the stand was found on other ground – re-settle the foot onto it
        }

        /// <summary>How high above the foot a figure is put: the reach of its ragdoll below its centre along gravity
        /// (0.4–1.6 m), at least <see cref="Standing"/>, plus <see cref="Reserve"/>.</summary>
        internal static float Lift(Character c)
        {
            float stand = Standing;
            try
            {
                float nose = float.MinValue;
                var parts = c?.refs?.ragdoll?.partList;
                if (parts != null)
                {
                    // The lift is measured from the character's centre to its lowest bone along
                    // gravity.
                    Vector3 p = c.Center;
                    Vector3 up = ForgeUp.GravityAt(p);
                    foreach (var b in parts)
                        if (b != null && b.Rig != null)
                            nose = Mathf.Max(nose, Vector3.Dot(p - b.Rig.position, up));
                }
                // When no bone is readable the default 1 m stays; the outcome is clamped to
                // 0.4–1.6 m and then raised to at least 1 m, so the result lies between 1.15 and
                // 1.75 m.
                if (nose > float.MinValue) stand = Mathf.Clamp(nose, 0.4f, 1.6f);
            }
            catch { }
            return Mathf.Max(stand, Standing) + Reserve;
        }

        /// <summary>Warp a character exactly like the cheat does (<c>poof</c> = Peak's teleport dust).</summary>
        internal static void To(Character c, Vector3 spot, bool poof = true, float? yaw = null, bool allowVoid = false)
        {
            if (c == null) return;
            // Starting a warp while one is running could be overwritten; the call is repeated
            // through AfterWarp.
            if (c.warping)
            {
                // a warp is still in progress: try again once it is over
                Items.ForgeRunner.Run(AfterWarp(c, () => To(c, spot, poof, yaw, allowVoid)));
                return;
            }
            Vector3 foot = Feet(spot);
            // The refusal check uses the foot, not the requested spot, because Feet may have moved
            // it.
            if (!allowVoid && RefuseVoid(foot, "Versetzen")) return;
            Vector3 point = foot + ForgeUp.GravityAt(foot) * Lift(c);
            // Old momentum is stopped first, so the figure does not keep falling or flying after
            // the warp.
            try { c.refs?.ragdoll?.HaltBodyVelocity(true); } catch { }
            // The RPC reaches every client, so the warp is seen everywhere; without a view it only
            // happens locally.
            if (c.photonView != null)
                c.photonView.RPC("WarpPlayerRPC", Photon.Pun.RpcTarget.All, point, poof);
            else
                c.WarpPlayer(point, poof);
            if (yaw.HasValue && c.data != null)
                c.data.lookValues = new Vector2(yaw.Value, 0f);
            // A new settle check supersedes one still running for the same figure.
            Settle(c, foot);
        }

        /// <summary>The refusal of <see cref="To"/> over nothing (see <see cref="OverVoid"/>).</summary>
        static bool RefuseVoid(Vector3 foot, string what)
        {
            if (!OverVoid(foot)) return false;
            Plugin.Log.LogWarning($"[Forge] {what} abgebrochen: unter {Fmt(foot)} ist nichts (Etappe ausgeblendet oder "
                                + "kein Boden) – die Figur bleibt, wo sie ist.");
            return true;
        }

        /// <summary>
        /// Revive a character at a spot: the figure is revived above the spot's foot and then settled; over the void
        /// it stays where it is.
        /// </summary>
        internal static void Revive(Character c, Vector3 spot, bool applyStatus = false, int statueSegment = -1)
        {
            // A revive always needs the RPC, so a figure without a photon view is skipped.
            if (c == null || c.photonView == null) return;
            if (c.warping)
            {   // see To() – deferred until the running warp is over
                Items.ForgeRunner.Run(AfterWarp(c, () => Revive(c, spot, applyStatus, statueSegment)));
                return;
            }
            Vector3 foot = Feet(spot);
            if (RefuseVoid(foot, "Wiederbeleben")) return;
            // A revive uses a fixed height of 1.15 m, not Lift, and the settle check corrects any
            // sinking.
            c.photonView.RPC("RPCA_ReviveAtPosition", Photon.Pun.RpcTarget.All, foot + ForgeUp.GravityAt(foot) * (Standing + Reserve), applyStatus, statueSegment);
            Settle(c, foot);
        }

        /// <summary>Waits until the character's warp is over (at most three seconds), then runs <paramref name="then"/>.</summary>
        static IEnumerator AfterWarp(Character c, Action then)
        {
            // The wait is capped at three seconds; after it the deferred call runs even when the
            // warp flag is still set.
            float until = Time.time + 3f;
            while (Time.time < until && c != null && c.warping) yield return null;
            if (c == null) yield break;
            try { then(); }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge] Absetzen nach Warp: {e.Message}"); }
        }

        // The running settle check per figure: a new landing supersedes an older one.
        static readonly Dictionary<Character, int> _settleGen = new();

        /// <summary>
        /// Checks a landing: after the warp is over, for up to <see cref="MaxSettleLift"/> seconds the figure is lifted
        /// along gravity whenever its ragdoll lies below the ground (see <see cref="Stuck"/>), at most
        /// <see cref="MaxSettleLift"/> metres in total.
        /// </summary>
        internal static void Settle(Character c, Vector3 foot)
        {
            if (c == null) return;
            // The generation goes up per landing; an older routine sees a different number and
            // stops.
            _settleGen[c] = _settleGen.TryGetValue(c, out int g) ? g + 1 : 1;
            Items.ForgeRunner.Run(SettleRoutine(c, foot, _settleGen[c]));
        }

        static bool Current(Character c, int gen) => c != null && _settleGen.TryGetValue(c, out int g) && g == gen;

        static IEnumerator SettleRoutine(Character c, Vector3 foot, int gen)
        {
            float until = Time.time + 3f;
            // Waiting at least one frame lets warping become true before the loop below checks it.
            yield return null;                                                  // the warp RPC has run on this client
            while (Time.time < until && c != null && c.warping) yield return null;

            int fixes = 0;
            float total = 0f;
            // The check stays active for 1.5 s, the same value as the lift cap.
            float end = Time.time + MaxSettleLift;
            var wait = new WaitForFixedUpdate();
            // Floors more than 0.5 m above the foot's height are not searched, so a figure under a
            // roof is not lifted onto it.
            float ceiling = ForgeUp.Height(foot) + 0.5f;   // a higher roof is no settle reason (see Stuck)
            Vector3 up = ForgeUp.GravityAt(foot);
            while (Time.time < end && total < MaxSettleLift)
            {
                yield return wait;
                if (!Current(c, gen)) yield break;
                if (c == null || c.data == null || c.data.dead || c.warping) continue;
                // The sum of the lifts never exceeds 1.5 m.
                float lift = Mathf.Min(Stuck(c, ceiling), MaxSettleLift - total);
                if (lift <= 0f) continue;
                try
                {
                    c.refs.ragdoll.MoveAllRigsInDirection(up * lift);            // lift along the area's up
                    c.refs.ragdoll.HaltBodyVelocity(true);                       // not dragged down again right away
                    // Resetting this counter avoids a fall state right after the figure is lifted.
                    c.data.sinceGrounded = 0f;
                    total += lift;
                    fixes++;
                }
                catch (Exception e) { Plugin.Trace($"[Forge] Absetzen: Anheben – {e.Message}"); break; }
            }
            // Only the current generation removes its entry, so a newer routine keeps its own.
            if (Current(c, gen)) _settleGen.Remove(c);
            LastSettleFixes = fixes; LastSettleTotal = total;
            if (fixes > 0) Plugin.Log.LogInfo($"[Forge] Figur nach dem Versetzen {fixes}× aus dem Boden gehoben (zusammen {total:0.00} m).");
        }

        /// <summary>How far the floor lies above the figure's lowest buried ragdoll bone (m, measured along gravity,
        /// plus 0.05 m; 0 = the figure is not in the ground). Per bone the search reaches up to
        /// <see cref="MaxSettleLift"/> above it, capped by <paramref name="ceiling"/>; depths up to 0.1 m are ignored.</summary>
        internal static float Stuck(Character c, float ceiling = float.MaxValue)
        {
            float lift = 0f;
            var parts = c?.refs?.ragdoll?.partList;   // the bones themselves (Bodypart.Rig.position)
            if (parts == null) return 0f;
            foreach (var b in parts)
            {
                if (b == null || b.Rig == null) continue;
                Vector3 p = b.Rig.position;
                Vector3 up = ForgeUp.GravityAt(p);
                float li = ForgeUp.Height(p);
                float cap = Mathf.Min(li + MaxSettleLift, ceiling);
                // A bone already at or above the ceiling is not checked.
                if (cap <= li) continue;
                float floor = float.MinValue;
                // Inside a gravity field the ray starts along the local up; elsewhere it starts
                // straight above at world height cap. It reaches 0.9 m below the bone, so floors
                // slightly under it are found too.
                foreach (var col in Physics.RaycastAll(
                        ForgeUp.InField(p) ? (Vector3)(p + up * (cap - li)) : new Vector3(p.x, cap, p.z), -up, cap - li + 0.9f,
                        Solid, QueryTriggerInteraction.Ignore))
                {
                    if (Vector3.Dot(col.normal, up) < 0.3f) continue;   // a wall is no floor (overhangs)
                    if (NotGround(col.collider)) continue;
                    float fl = ForgeUp.Height(col.point);
                    if (fl > floor) floor = fl;
                }
                // A bone with no floor in reach gives no lift.
                if (floor == float.MinValue) continue;
                float height = floor - li;                              // floor above the bone → height > 0
                // Example: a floor 0.3 m above the bone asks for a lift of 0.35 m; 0.08 m counts
                // as resting on the surface and is ignored.
                if (height > 0.1f) lift = Mathf.Max(lift, height + 0.05f);
            }
            return lift;
        }

        /// <summary>Characters and items don't count as ground under a settle check.</summary>
        static bool NotGround(Collider col)
        {
            if (col == null) return true;
            try
            {
                // The figure's own body and carried items would otherwise count as floor and lift
                // the figure endlessly.
                return col.GetComponentInParent<Character>() != null || col.GetComponentInParent<Item>() != null;
            }
            catch { return false; }
        }
    }
}
