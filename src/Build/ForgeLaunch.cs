using LorviNex.Build.Items;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// One launch for everybody who flies: cannons, ballistas and launch zones share the same
    /// <see cref="AbilityDef"/> shape and the same player code (ragdoll, flight, fall protection, sound).
    /// </summary>
    internal static class ForgeLaunch
    {
        /// <summary>The game's bounce shroom sound, played on every launch.</summary>
        internal const string BounceSound = "game:SFXI BounceShroom";

        /// <summary>One launch described as an ability (clamped).</summary>
        internal static AbilityDef ToAbility(LorviNex.Format.LaunchSpec s, bool cannon)
        {
            s ??= new LorviNex.Format.LaunchSpec();
            var d = new AbilityDef { Do = "launch" };
            // Cannons fire on placement, everything else fires on key press.
            d.On          = cannon ? "placed" : "press";   // cannons are ambient, ballistas need the key
            d.Force       = s.Force;
            d.Ragdoll     = s.Ragdoll ?? (cannon ? 1f : 0.5f);
            d.UntilLanding = s.UntilLanding ?? true;
            d.FlightGravity = s.FlightGravity ?? 1f;
            d.AirControl  = s.AirControl ?? 0f;             // a straight shot steers nowhere by itself
            d.FallProtect = s.FallProtect ?? 3f;
            d.Fuse        = s.Fuse ?? 3f;
            // Defaults are filled in before clamping, so an empty spec still yields a valid
            // ability.
            return d.Clamped();
        }

        /// <summary>The shot's flight direction: the angle (clamped to 0–90 degrees) tilts it from forward towards up,
        /// relative to the launcher's rotation.</summary>
        internal static Vector3 Direction(Transform t, float angle)
        {
            float a = Mathf.Clamp(angle, 0f, 90f) * Mathf.Deg2Rad;
            // Angle 0 shoots along local forward, 90 straight along local up; example: 45 gives
            // (0, 0.71, 0.71).
            var local = new Vector3(0f, Mathf.Sin(a), Mathf.Cos(a));
            return (t != null ? t.rotation * local : local).normalized;
        }

        /// <summary>Direction of a launch zone (from Dir[3]); straight up when there is none.</summary>
        internal static Vector3 ZoneDirection(LorviNex.Format.EffectSpec e)
        {
            var v = e?.Dir != null && e.Dir.Length >= 3
                ? new Vector3(e.Dir[0], e.Dir[1], e.Dir[2]) : Vector3.up;
            // A zero or near-zero direction would not normalize, so it falls back to up.
            return v.sqrMagnitude > 0.000001f ? v.normalized : Vector3.up;
        }

        /// <summary>
        /// The launch itself: removes body-part velocity against the launch direction, ragdolls the character
        /// through the game's fall, adds the knockback and starts the flight.
        /// </summary>
        internal static void Apply(Character ch, Vector3 velocity, AbilityDef d)
        {
            if (ch == null || d == null || ch.refs?.ragdoll?.partList == null) return;
            float speed = velocity.magnitude;
            // Below this the direction cannot be derived from the velocity.
            if (speed < 0.01f) return;                        // no direction, no push
            var dir = velocity / speed;

            // Only velocity pointing against the launch is removed; any other motion is kept.
            foreach (var bp in ch.refs.ragdoll.partList)
            {
                var rb = bp != null ? bp.Rig : null;
                if (rb == null || rb.isKinematic) continue;
                float into = Vector3.Dot(rb.linearVelocity, dir);
                // Removing only the opposing part keeps a sideways swing while a fall toward the
                // pad no longer cancels the push.
                if (into < 0f) rb.linearVelocity -= dir * into;
            }

            // 0.05 is the threshold used throughout for "this launch ragdolls".
            if (d.Ragdoll > 0.05f) ch.RPCA_Fall(d.Ragdoll, 0f);
            ForgeKnockback.Add(ch, velocity, UprightKeep(d, speed));
            ForgeFlight.Begin(ch, d, d.Ragdoll > 0.05f);

            if (ch.IsLocal)
            {
                // Mark the local character as jumping and airborne.
                ch.data.isJumping = true;
                // Capped at 0.2 s so the game treats the character as freshly airborne rather than
                // long falling.
                ch.data.sinceGrounded = Mathf.Min(ch.data.sinceGrounded, 0.2f);
                LastLocalLaunch = Time.unscaledTime;
            }
        }

        /// <summary>How upright the launched one is kept: a ragdolled launch only slightly,
        /// otherwise more with higher speed.</summary>
        internal static float UprightKeep(AbilityDef d, float speed) =>
            d.Ragdoll > 0.05f ? 0.1f : Mathf.Clamp(0.12f + speed * 0.02f, 0.15f, 1f);

        /// <summary>How long the knockback's drag keeps working: until landing (forever) or for the ragdoll
        /// time on a ragdolled launch, otherwise the upright value.</summary>
        internal static float DragAfter(AbilityDef d, float speed) =>
            d.Ragdoll > 0.05f ? (d.UntilLanding ? float.PositiveInfinity : d.Ragdoll) : UprightKeep(d, speed);

        /// <summary>
        /// Launches the local character: stops climbing, applies the launch, protects the fall,
        /// plays the bounce sound and sends the launch to the others.
        /// </summary>
        internal static void FireLocal(Character ch, Vector3 velocity, AbilityDef d)
        {
            if (ch == null || !ch.IsLocal) return;            // others see the game's own ragdoll
            // Climbing is stopped before Apply, otherwise the climb would hold the character
            // against the push.
            if (ch.data.isClimbingAnything)                   // launching off a wall must not keep the climb
            {
                try { ch.refs.climbing.StopAnyClimbing(); } catch { }
            }
            Apply(ch, velocity, d);
            if (d.FallProtect > 0f)
                FallGuard.Protect(ch, d.FallProtect + d.Ragdoll);
            ItemSounds.Play(BounceSound, "", ch.Center, 0.8f);
            ForgeItemNet.SendLaunch(ch, velocity, d);
        }

        /// <summary>Unscaled time of the last local launch.</summary>
        internal static float LastLocalLaunch = -100f;
    }
}
