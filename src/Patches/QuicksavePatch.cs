using HarmonyLib;
using Peak;
using LorviNex.Generation;
using System;

namespace LorviNex.Patches
{
    /// <summary>
    /// Fängt Ausnahmen aus Peak.Quicksave.SaveNow ab, solange eine Karte des Mods aktiv ist,
    /// und meldet sie einmalig.
    /// </summary>
    [HarmonyPatch(typeof(Quicksave), nameof(Quicksave.SaveNow))]
    internal static class QuicksavePatch
    {
        /// <summary>
        /// Makes the warning appear once per process, however often saving fails.
        /// </summary>
        static bool _warned;

        private static Exception Finalizer(Exception __exception)
        {
            if (__exception == null) return null;
            // Without a mod map, errors from the game's quicksave pass through unchanged.
            if (RuntimeGenerator.ActiveMap == null) return __exception;
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning("[Forge] Schnellspeichern des Spiels übersprungen " +
                                      "(Karte des Mods, z. B. keine Statue am vorigen Lagerfeuer): " +
                                      $"{__exception.GetType().Name} – {__exception.Message}");
            }
            return null;   // das Schnellspeichern des Spiels opfern
        }
    }
}
