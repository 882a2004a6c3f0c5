/*
 * Answers which way is up, how gravity pulls and how high a point is. Each query uses the frame
 * ForgeGravityFrame.At gives for the point when planets exist, and otherwise falls back to world
 * up and Physics.gravity.
 */
#nullable enable
using LorviNex.Generation;
using UnityEngine;

namespace LorviNex.Build
{
    internal static class ForgeUp
    {
        internal static Vector3 At(Vector3 p) => ForgeEffectZone.HasPlanets ? ForgeGravityFrame.At(p).Up : Vector3.up;
        internal static Vector3 GravityAt(Vector3 p) => ForgeEffectZone.HasPlanets ? ForgeGravityFrame.At(p).GravityUp : Vector3.up;
        internal static Quaternion RotAt(Vector3 p) => ForgeEffectZone.HasPlanets ? ForgeGravityFrame.At(p).Rot : Quaternion.identity;
        internal static Vector3 AccelAt(Vector3 p)
        {
            if (!ForgeEffectZone.HasPlanets) return Physics.gravity;
            var f = ForgeGravityFrame.At(p);
            // Inside a field the pull points against GravityUp, scaled by Strength: with Strength
            // 0.5 and a gravity of 9.81 its length is about 4.9.
            return f.InField ? -f.GravityUp * (Physics.gravity.magnitude * f.Strength) : Physics.gravity;
        }
        internal static bool InField(Vector3 p) => ForgeEffectZone.HasPlanets && ForgeGravityFrame.At(p).InField;
        internal static float Height(Vector3 p)
        {
            if (!ForgeEffectZone.HasPlanets) return p.y;
            var f = ForgeGravityFrame.At(p);
            if (!f.InField) return p.y;
            // Height is the distance to the planet centre when one is found, otherwise the
            // position projected onto GravityUp.
            return ForgeEffectZone.PlanetCenter(p, out var c)
                ? Vector3.Distance(p, c)
                : Vector3.Dot(p, f.GravityUp);
        }
    }
}
