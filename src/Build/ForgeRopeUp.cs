/*
 * Rewrites rope and vine code at load so that it reads gravity from the planet field at the
 * object. Rope.FixedUpdate has its Vector3.down and Physics.gravity reads replaced by DownAt and
 * GravityAt, and the listed up getters have Vector3.up replaced by UpAt, each passed the instance.
 * Outside every field those helpers return the world's values.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Build;

// A rope's own down and gravity become the field's at the rope.
[PmfPatch("planet")]
[HarmonyPatch(typeof(Rope), "FixedUpdate")]
internal static class PlanetRopeForcesPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        // The inner Swap replaces Vector3.down and the outer one Physics.gravity; passing true
        // pushes the rope itself, so the field is sampled at its position.
        return ForgeGravityBodies.Swap(
            ForgeGravityBodies.Swap(code, ForgeGravityBodies.Down, ForgeGravityBodies.Mine(nameof(ForgeGravityBodies.DownAt)), true),
            ForgeGravityBodies.Gravity,
            ForgeGravityBodies.Mine(nameof(ForgeGravityBodies.GravityAt)),
            true);
    }
}

// Every place a rope's or vine's up is read answers with the field's up at it.
[PmfPatch("planet")]
[HarmonyPatch]
internal static class PlanetRopeUpPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(RopeClimbingAPI), "GetUp");
        yield return AccessTools.Method(typeof(RopeClimbingAPI), "UpMult");
        yield return AccessTools.Method(typeof(RopeSegment), "GetAngle");
        yield return AccessTools.Method(typeof(JungleVine), "GetUp");
        yield return AccessTools.Method(typeof(JungleVine), "UpMult");
    }

    /// <summary>
    /// Ldarg_0 becomes UpAt's Component argument, so each target must be an instance method.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        => ForgeGravityBodies.Swap(code, ForgeGravityBodies.Up, ForgeGravityBodies.Mine(nameof(ForgeGravityBodies.UpAt)), true);
}
