using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build.Items;

/// <summary>
/// The flight after a launch (ability, launch pad, placed cannon): the body falls with the
/// launch's own gravity share, can be steered by the walking keys with its air control, and is
/// slowed by air drag while the knockback holds it. <see cref="Predict"/> draws the same path with
/// the same integrator, so the preview arc is where the flight goes.
/// </summary>
internal sealed class ForgeFlight : MonoBehaviour
{
    /// <summary>Share of the speed lost per second to air while the knockback holds the body.</summary>
    internal const float AirDrag = 0.12f;
    private const float Step = 1f / 30f;

    private sealed class Flight
    {
        internal AbilityDef D;
        internal bool UntilLanding;
        internal float Start, DragUntil;
    }

    private readonly Dictionary<Character, Flight> _flights = new();
    private readonly List<Character> _done = new();
    private static ForgeFlight _host;

    /// <summary>Starts (or restarts) the flight of <paramref name="ch"/> with the launch <paramref name="d"/>. With
    /// <paramref name="untilLanding"/> it lasts until the body is on the ground again, otherwise for the
    /// launch's ragdoll time (at least one second).</summary>
    internal static void Begin(Character ch, AbilityDef d, bool untilLanding)
    {
        if (ch == null || d == null) return;
        if (_host == null)
        {
            var go = new GameObject("LorviNex_Flight");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _host = go.AddComponent<ForgeFlight>();
        }
        var hip = ch.refs?.hip != null ? ch.refs.hip.Rig : null;
        float speed = hip != null ? hip.linearVelocity.magnitude : d.Force;
        _host._flights[ch] = new Flight
        {
            D = d, UntilLanding = untilLanding, Start = Time.time,
            DragUntil = Time.time + ForgeLaunch.DragAfter(d, speed),
        };
    }

    private void FixedUpdate()
    {
        _done.Clear();
        float dt = Time.fixedDeltaTime;
        foreach (var kv in _flights)
        {
            var ch = kv.Key;
            var f = kv.Value;
            if (ch == null || ch.data == null || ch.data.dead || ch.refs?.ragdoll?.partList == null) { _done.Add(ch); continue; }
            float t = Time.time - f.Start;
            bool landed = t > 0.2f && (ch.data.isGrounded || ch.data.isClimbingAnything);
            bool over = f.UntilLanding ? landed : landed || t > Mathf.Max(1f, f.D.Ragdoll);
            if (over) { _done.Add(ch); continue; }
            var g = ForgeUp.AccelAt(ch.Center);
            // The engine already pulls with full gravity; only the difference is added.
            Vector3 extra = g * (f.D.FlightGravity - 1f) * dt;
            Vector3 steer = Vector3.zero;
            if (ch.IsLocal && f.D.AirControl > 0f && ch.input != null)
            {
                var up = ForgeUp.GravityAt(ch.Center);
                var fwd = Vector3.ProjectOnPlane(ch.data.lookDirection, up).normalized;
                var right = Vector3.Cross(up, fwd);
                var mv = ch.input.movementInput;
                steer = (fwd * mv.y + right * mv.x) * (f.D.AirControl * dt);
            }
            float keep = Time.time < f.DragUntil ? 1f - AirDrag * dt : 1f;
            foreach (var part in ch.refs.ragdoll.partList)
            {
                var rb = part != null ? part.Rig : null;
                if (rb == null || rb.isKinematic) continue;
                rb.linearVelocity = rb.linearVelocity * keep + extra + steer;
            }
        }
        foreach (var ch in _done) _flights.Remove(ch);
    }

    /// <summary>
    /// Fills <paramref name="points"/> with the flight path from <paramref name="start"/> and returns how many
    /// are used. <paramref name="hit"/> tells whether the path meets the ground within the buffer, and
    /// <paramref name="landing"/> is that point (else the last one). <paramref name="dragSeconds"/> is how long
    /// air drag slows the flight (see <see cref="ForgeLaunch.DragAfter"/>).
    /// </summary>
    internal static int Predict(Vector3 start, Vector3 velocity, float gravityScale, Vector3[] points,
        out Vector3 landing, out bool hit, float dragSeconds = 0f)
    {
        hit = false;
        landing = start;
        if (points == null || points.Length == 0) return 0;
        Vector3 p = start, v = velocity;
        points[0] = p;
        int n = 1;
        for (float t = 0f; n < points.Length; t += Step)
        {
            v += ForgeUp.AccelAt(p) * gravityScale * Step;
            if (t < dragSeconds) v *= 1f - AirDrag * Step;
            Vector3 next = p + v * Step;
            if (Physics.Linecast(p, next, out var rh, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            {
                points[n++] = rh.point;
                landing = rh.point;
                hit = true;
                return n;
            }
            points[n++] = next;
            p = next;
        }
        landing = p;
        return n;
    }
}
