/*
 * Calls NetKeepAlive.Pump(false) right before every PropSpawner.Go runs.
 */
using HarmonyLib;
using LorviNex.Build;

namespace LorviNex.Patches
{
    [HarmonyPatch(typeof(PropSpawner), nameof(PropSpawner.Go))]
    internal static class SpawnerKeepAlivePatch
    {
        [HarmonyPrefix]
        private static void Prefix() => NetKeepAlive.Pump(false);
    }
}
