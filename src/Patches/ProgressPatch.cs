/*
 * Replaces three MountainProgressHandler checks while a ForgeSession is active. When the
 * helicopter ending is active, the peak test measures against the map's end point. A progress
 * point counts as reached by comparing its index with MapHandler.currentSegment. Reaching a point
 * shows the map's segment name as the title. Each prefix returns true, letting the game's own code
 * run, whenever its preconditions are not met.
 */
using HarmonyLib;
using LorviNex.Build;
using LorviNex.Generation;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Patches
{
    internal static class ProgressPatch
    {
        static LorviNex.Format.PeakMap Map => RuntimeGenerator.ActiveMap;
        /// <summary>
        /// A null list makes `?.Count &gt; 0` false. So a map counts as custom only when it has a
        /// Base and either an active ending or at least one segment name or move.
        /// </summary>
        static bool Custom(LorviNex.Format.PeakMap map) =>
            map?.Base != null && (EndingPlacer.Active(map) || (map.Base.SegmentNames?.Count > 0 ||
                                                               map.Base.SegmentMoves?.Count > 0));

        /// <summary>
        /// Gipfel-Test gegen den Endpunkt der Karte (45 m Umkreis) statt gegen peakAscentPos;
        /// ist der Gipfel noch nicht aktiv, wird er eingeschaltet.
        /// </summary>
        [HarmonyPatch(typeof(MountainProgressHandler), nameof(MountainProgressHandler.IsAtPeak), typeof(Vector3))]
        internal static class IsAtPeak
        {
            [HarmonyPrefix]
            private static bool Prefix(Vector3 position, ref bool __result)
            {
                if (!Plugin.Enabled.Value || !ForgeSession.Active) return true;
                var map = Map;
                if (!EndingPlacer.HelicopterActive(map)) return true;

                var mh = MapHandler.Instance;
                var peak = EndingPlacer.EndPoint(map, mh);
                if (peak == null) return true;

                // 2025 is 45 squared, so comparing squared lengths avoids a square root. A point
                // 40 m away gives 1600 and counts as at the peak.
                __result = (position - peak.Value).sqrMagnitude <= 2025f;
                // Only a positive result switches the peak on, and only when the PeakHandler is
                // missing or inactive in the hierarchy.
                if (__result && mh != null)
                {
                    var ph = PeakHandler.Instance;
                    if (ph == null || !ph.gameObject.activeInHierarchy)
                        mh.ForceEnablePeak();
                }
                return false;
            }
        }

        /// <summary>
        /// Ein Fortschrittspunkt gilt als erreicht, sobald seine Etappe erreicht ist und der lokale Charakter lebt.
        /// </summary>
        [HarmonyPatch(typeof(MountainProgressHandler), nameof(MountainProgressHandler.CheckReached))]
        internal static class CheckReached
        {
            [HarmonyPrefix]
            private static bool Prefix(MountainProgressHandler __instance, MountainProgressHandler.ProgressPoint point, ref bool __result)
            {
                if (!Plugin.Enabled.Value || !ForgeSession.Active) return true;
                if (!Custom(Map)) return true;
                var mh = MapHandler.Instance;
                var ch = Character.localCharacter;
                if (mh == null || ch == null || __instance.progressPoints == null) return true;
                // IndexOf gives -1 for a point not in the array, which makes the result false.
                int idx = System.Array.IndexOf(__instance.progressPoints, point);

                // Example: with currentSegment 2, points 0 to 2 count as reached while the local
                // character is alive, and point 3 does not.
                __result = idx >= 0 && idx <= mh.currentSegment && !ch.data.dead;
                return false;
            }
        }

        /// <summary>Zeigt beim Erreichen eines Punkts den Etappennamen der Karte als Titel.</summary>
        [HarmonyPatch(typeof(MountainProgressHandler), nameof(MountainProgressHandler.TriggerReached))]
        internal static class TriggerReached
        {
            [HarmonyPrefix]
            private static bool Prefix(MountainProgressHandler __instance,
                                       MountainProgressHandler.ProgressPoint progressPoint, bool isFurthestPoint)
            {
                if (!Plugin.Enabled.Value || !ForgeSession.Active) return true;

                var names = Map?.Base?.SegmentNames;
                if (names == null || names.Count == 0 || __instance.progressPoints == null) return true;
                int idx = System.Array.IndexOf(__instance.progressPoints, progressPoint);
                // An index at or beyond SegmentPlacer.SlotCount, or one whose slot has no
                // non-blank name, falls back to the game's handling.
                if (idx < 0 || idx >= SegmentPlacer.SlotCount) return true;
                if (!names.TryGetValue(SegmentPlacer.Name(idx), out var title) || string.IsNullOrWhiteSpace(title)) return true;

                // Within the first 2 seconds of Time.time, the original is skipped and neither the
                // achievement nor the title is shown.
                if (Time.time <= 2f) return false;
                // CheckAreaAchievement is looked up by name on each call; if it is not found, ?.
                // skips the call.
                try { AccessTools.Method(typeof(MountainProgressHandler), "CheckAreaAchievement")?.Invoke(__instance, new object[] { progressPoint }); }
                catch (System.Exception e) { Plugin.Log.LogWarning("[Forge] Kapitel-Erfolg: " + e.Message); }

                // Only the furthest point shows the title; other points still run the achievement
                // check above.
                if (isFurthestPoint && GUIManager.instance != null)
                    GUIManager.instance.SetHeroTitle(title, progressPoint.clip, log: false);
                return false;
            }
        }
    }
}
