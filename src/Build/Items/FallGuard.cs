using System.Collections.Generic;
using HarmonyLib;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Build.Items;

/// <summary>
/// Fall protection after a launch, a pull or a jump off a platform: for the given seconds the
/// character's falls cost no health: the fall damage the game counts through
/// <see cref="CharacterClimbing.CheckFallDamage"/> is skipped by a patch while protection lasts.
/// </summary>
internal static class FallGuard
{
    private static readonly Dictionary<Character, float> Until = new();

    /// <summary>Protects <paramref name="c"/> for <paramref name="seconds"/> from now; a longer running
    /// protection is kept.</summary>
    internal static void Protect(Character c, float seconds)
    {
        if (c == null || seconds <= 0f) return;
        float end = Time.time + seconds;
        if (!Until.TryGetValue(c, out var had) || had < end) Until[c] = end;
        // Time already spent falling must not land all at once when the protection ends.
        if (c.data != null) c.data.fallSeconds = 0f;
    }

    internal static bool Protected(Character c)
    {
        if (c == null || !Until.TryGetValue(c, out var end)) return false;
        if (Time.time < end) return true;
        Until.Remove(c);
        return false;
    }

    [PmfPatch("items")]
    [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.CheckFallDamage))]
    internal static class SkipPatch
    {
        private static bool Prefix(CharacterClimbing __instance) => !Protected(__instance.character);
    }
}
