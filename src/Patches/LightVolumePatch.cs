/*
 * Hooks the game's light volume in two ways. While a Forge session is active, samples of the light
 * volume are answered from ForgeSkyField when it has a value, and otherwise the game's own
 * sampling runs. CacheGuard installs, at most once and on request, a prefix on the light map
 * destroy call so LightVolumeExtender is told before the game frees its light map; when that
 * method is absent or patching fails, only a warning is logged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using LorviNex.Net;
using LorviNex.Build;

namespace LorviNex.Patches
{
    internal static class LightVolumePatch
    {
        [HarmonyPatch(typeof(LightVolume), "SamplePosition")]
        internal static class Sample
        {
            /// <summary>
            /// The tuple first assigns the white color with the sampled value as alpha to __result,
            /// then yields false, so the original sampling is skipped only when a sky value was
            /// found.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(Vector3 worldPos, ref Color __result) =>
                !ForgeSession.Active || !ForgeSkyField.TrySample(worldPos, out float d)
                    ? true
                    : (__result = new Color(1f, 1f, 1f, d), false).Item2;
        }

        internal static class CacheGuard
        {
            private static bool _tried;
            private static bool _active;

            internal static bool Ensure()
            {
                // Only the first call attempts the patch; later calls return the stored outcome,
                // so a failure is logged once and never retried.
                if (_tried) return _active;
                _tried = true;
                try
                {
                    MethodInfo target = AccessTools.Method(typeof(Peak.CompressableLightMap), "DestroyLastLightMap");
                    if (target == null)
                    {
                        Plugin.Log.LogWarning("[Forge] Lichtvolumen: CompressableLightMap.DestroyLastLightMap gibt es in dieser Spielversion nicht – der Runden-Cache behält nur die Offenheit, kein fertiges Volumen.");
                        return false;
                    }
                    // The prefix returns void, so Harmony always lets the game's destroy method
                    // run after it.
                    new Harmony("com.dormelor.peakworkshop.light").Patch(target,
                        prefix: new HarmonyMethod(typeof(CacheGuard), nameof(Prefix)));
                    _active = true;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Forge] Lichtvolumen: Schutz des Runden-Caches nicht gesetzt – nur die Offenheit wird behalten: " + e.Message);
                }
                return _active;
            }

            private static void Prefix()
            {
                // Any exception is traced and swallowed so it never escapes into the game's own
                // destroy call.
                try { LightVolumeExtender.BeforeGameDestroysLightMap(); }
                catch (Exception e) { Plugin.Trace("[Forge] Lichtvolumen: Runden-Cache lösen – " + e.Message); }
            }
        }
    }
}
