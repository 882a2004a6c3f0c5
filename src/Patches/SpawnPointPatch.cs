/*
 * Supplies the spawn point from ForgeSpawns while ForgeSession is active and a point exists for
 * the actor; returning false skips the original, and otherwise vanilla picks the point.
 */
using HarmonyLib;
using LorviNex.Build;
using LorviNex.Net;

namespace LorviNex.Patches
{
    [HarmonyPatch(typeof(SpawnPoint), nameof(SpawnPoint.GetSpawnPoint))]
    internal static class SpawnPointPatch
    {
        private static bool Prefix(int actorNumber, ref SpawnPoint __result)
        {
            if (!ForgeSession.Active) return true;
            if (!ForgeSpawns.TryPoint(actorNumber, out var point)) return true;
            __result = point;
            return false;
        }
    }
}
