/*
 * Harmony patches that make a peak behave as a march. While a march runs, they suppress the game's
 * segment jumps, spawn-segment selection, title triggers and quicksaves. They also answer
 * MapHandler's getters for current and previous campfire, scout statue, base-camp state and spawn
 * point from ExpeditionRun's current stage index. Lighting a campfire with updateSegment set
 * forwards the fire to ExpeditionRun.OnFireLit. Each prefix either sets __result and returns false
 * to skip the original, or returns true so vanilla runs. FogCutoutPatch separately moves the
 * current fog cutout zone, throttled and backed by static caches that Forget clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using LorviNex.Build;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Net;

namespace LorviNex.Patches
{
    /// <summary>
    /// Macht aus einem Peak einen Marsch.
    ///   - Erreichen einer Station entfacht ihr Feuer und meldet es dem Lauf.
    ///   - Lager, Statuen und Spawnpunkt des Spiels zeigen auf die aktuelle Etappe.
    /// Ohne Flag oder ohne laufenden Marsch bleibt alles Vanilla.
    /// </summary>
    internal static class ExpeditionPatches
    {
        /// <summary>
        /// Read on each access, so every patch reacts as soon as a march starts or ends.
        /// </summary>
        private static bool On => Plugin.Enabled.Value && ExpeditionRun.Running;

        // ---- Das Lager der aktuellen Etappe, sonst das der vorherigen.
        internal static Campfire CurrentFire() => ExpeditionRun.FireOf(ExpeditionRun.Current)
                                                  ?? ExpeditionRun.FireOf(ExpeditionRun.Current - 1);

        // ---- Liegt der letzte Haltepunkt noch im Biwak?
        internal static bool PreviousStillBaseCamp()
        {
            // At stage 0 there is no earlier stop, so it cannot still be the bivouac.
            if (ExpeditionRun.Current <= 0)
                return false;
            var mine = ExpeditionRun.FireOf(ExpeditionRun.Current);
            // The previous stop still counts when the current stage has no fire, or when
            // EveryoneInRange on that fire returns false.
            return mine == null || !mine.EveryoneInRange();
        }

        // ---- Vanilla-Segmentsprünge sind im Marsch abgeschaltet
        [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.GoToSegment))]
        internal static class GoToSegment
        {
            /// <summary>
            /// Returning false skips GoToSegment completely during a march.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix() => !On;
        }

        // ---- Ein Feuer brennt: der Lauf rückt weiter, sofern das Spiel das Segment fortschreiben würde.
        [HarmonyPatch(typeof(Campfire), nameof(Campfire.Light_Rpc))]
        internal static class FireLit
        {
            [HarmonyPostfix]
            private static void Postfix(Campfire __instance, bool updateSegment)
            {
                // As a postfix this runs only after the original Light_Rpc has finished.
                if (updateSegment && On)
                    ExpeditionRun.OnFireLit(__instance);
            }
        }

        // ---- Beim Spawn springt das Spiel nicht auf ein eigenes Segment; die Etappe bleibt.
        [HarmonyPatch(typeof(MapHandler), "SetSegmentOnSpawn")]
        internal static class SpawnSegment
        {
            [HarmonyPrefix]
            private static bool Prefix()
            {
                if (!On) return true;
                // The stage is logged 1-based, so Current 0 appears as stage 1.
                Plugin.Log.LogInfo("[Forge/Expedition] Spawn-Sprung des Spiels übergangen – Etappe "
                                   + $"{ExpeditionRun.Current + 1} bleibt (Raum gleicht ab).");
                return false;
            }
        }

        // ---- Vanilla-Titelszenen im Marsch unterbinden.
        [HarmonyPatch(typeof(MountainProgressHandler), nameof(MountainProgressHandler.TriggerReached))]
        internal static class NoVanillaTitle
        {
            [HarmonyPrefix]
            private static bool Prefix() => !On;
        }

        // ---- Kein Quicksave im Marsch, und keiner auf einer Biom-Karte in einer Sitzung.
        [HarmonyPatch(typeof(Peak.Quicksave), nameof(Peak.Quicksave.SaveNow))]
        internal static class NoQuicksave
        {
            [HarmonyPrefix]
            private static bool Prefix()
            {
                // Outside a march, saving is still blocked when the flag is on, the active map is
                // a biome and a Forge session is active. A null ActiveMap counts as not a biome
                // through ?? false.
                if (!On)
                    return !(Plugin.Enabled.Value && (RuntimeGenerator.ActiveMap?.IsBiome ?? false) && ForgeSession.Active);
                // During a march, saving is always skipped.
                return false;
            }
        }

        // ---- Lager und Statuen der aktuellen und vorherigen Etappe statt der Vanilla-Segmente.
        [HarmonyPatch(typeof(MapHandler), "CurrentCampfire", MethodType.Getter)]
        internal static class CurrentCampfire
        {
            [HarmonyPrefix]
            private static bool Prefix(ref Campfire __result)
            {
                if (!On) return true;
                // CurrentFire falls back to the previous stage's fire when the current stage has
                // none.
                __result = ExpeditionPatches.CurrentFire();
                return __result == null; // ohne Lager entscheidet das Spiel selbst
            }
        }

        [HarmonyPatch(typeof(MapHandler), "PreviousCampfire", MethodType.Getter)]
        internal static class PreviousCampfire
        {
            [HarmonyPrefix]
            private static bool Prefix(ref Campfire __result)
            {
                if (!On) return true;
                // The result is used even when it is null, for example at Current 0 where stage -1
                // is requested, because the prefix still returns false.
                __result = ExpeditionRun.FireOf(ExpeditionRun.Current - 1);
                return false;
            }
        }

        [HarmonyPatch(typeof(MapHandler), "CurrentScoutStatue", MethodType.Getter)]
        internal static class CurrentStatue
        {
            [HarmonyPrefix]
            private static bool Prefix(ref RespawnChest __result)
            {
                if (!On)
                {
                    // Even without a running march, with the flag on, EarlyStatue can supply the
                    // statue. A null from it, or the flag being off, leaves vanilla in charge.
                    var early = Plugin.Enabled.Value ? ExpeditionRun.EarlyStatue() : null;
                    if (early == null) return true;
                    __result = early;
                    return false;
                }
                // In a march the stage's statue is returned even when it is null. Unlike
                // CurrentCampfire, there is no fallback to vanilla here.
                __result = ExpeditionRun.StatueOf(ExpeditionRun.Current);
                return false;
            }
        }

        [HarmonyPatch(typeof(MapHandler), "PreviousScoutStatue", MethodType.Getter)]
        internal static class PreviousStatue
        {
            [HarmonyPrefix]
            private static bool Prefix(ref RespawnChest __result)
            {
                if (!On) return true;
                // The previous stage's statue replaces vanilla, with null passed through as well.
                __result = ExpeditionRun.StatueOf(ExpeditionRun.Current - 1);
                return false;
            }
        }

        [HarmonyPatch(typeof(MapHandler), "PreviousSegmentIsStillBaseCamp", MethodType.Getter)]
        internal static class StillBaseCamp
        {
            [HarmonyPrefix]
            private static bool Prefix(ref bool __result)
            {
                if (!On) return true;
                // PreviousStillBaseCamp returns false at stage 0 and otherwise depends on the
                // current stage's fire.
                __result = ExpeditionPatches.PreviousStillBaseCamp();
                return false;
            }
        }

        // ---- Wiederbelebt ist das Lager der aktuellen Etappe, oder das vorige, solange es noch Biwak ist.
        [HarmonyPatch(typeof(MapHandler), "BaseCampHasRevived", MethodType.Getter)]
        internal static class BaseCampRevived
        {
            [HarmonyPrefix]
            private static bool Prefix(ref bool __result)
            {
                if (!On) return true;
                var here = ExpeditionRun.Current;
                var fired = ExpeditionRun.RevivedStage;
                // Example with Current 3: RevivedStage 3 gives true; RevivedStage 2 gives true
                // only while the previous stop is still the bivouac; RevivedStage 1 gives false.
                __result = here == fired
                           || (ExpeditionPatches.PreviousStillBaseCamp() && fired == here - 1);
                return false;
            }
        }

        // ---- Spawnpunkt am Lager der Etappe
        [HarmonyPatch(typeof(MapHandler), "CurrentBaseCampSpawnPoint", MethodType.Getter)]
        internal static class BaseCampSpawn
        {
            [HarmonyPrefix]
            private static bool Prefix(ref Transform __result)
            {
                // Outside a march, or at stage 0, the vanilla spawn point is kept.
                if (!On || ExpeditionRun.Current <= 0) return true;
                var probe = ExpeditionPatches.PreviousStillBaseCamp()
                    ? ExpeditionRun.FireOf(ExpeditionRun.Current - 1) // Biwak → am vorigen Lager
                    : ExpeditionPatches.CurrentFire();                // sonst am aktuellen; ohne Lager → Vanilla
                // If neither choice yields a fire, vanilla picks the spawn point.
                if (probe == null) return true;
                __result = probe.transform;
                return false;
            }
        }
    }

    /// <summary>
    /// Verschiebt die Nebel-Aussparung des aktuellen Segments an die Station, an der gespielt wird:
    /// im Marsch in die Mitte der aktuellen Etappe, sonst an die verschobene Lage der Station,
    /// in der oder nahe der der lokale Spieler steht.
    /// </summary>
    [HarmonyPatch(typeof(FogCutoutHandler), nameof(FogCutoutHandler.Update))]
    internal static class FogCutoutPatch
    {
        /// <summary>
        /// Records each zone's position the first time it is seen, before this patch moves it.
        /// Later targets are computed from these values, so repeated moves do not add up.
        /// </summary>
        private static readonly Dictionary<FogCutoutZone, Vector3> Originals = new();
        /// <summary>
        /// Holds the non-null zones sorted by original z. It is rebuilt only when it is null or the
        /// handler's zone array changes length.
        /// </summary>
        private static FogCutoutZone[] _ordered;
        /// <summary>
        /// Uses unscaled time for the 0.25 s throttle, so the time scale does not stretch or shrink
        /// it.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Stores the zone index and station of the last placement. A change in either forces a
        /// reposition and a trace line.
        /// </summary>
        private static int _lastZone = -1;
        private static int _lastStation = -1;

        /// <summary>
        /// After this call, the next Update rebuilds the order and records zone positions again
        /// from wherever the zones currently are.
        /// </summary>
        internal static void Forget()
        {
            Originals.Clear();
            _ordered = null;
            _lastZone = -1;
            _lastStation = -1;
        }

        [HarmonyPrefix]
        private static bool Prefix(FogCutoutHandler __instance)
        {
            // Vanilla Update runs whenever the flag or the session is off, a required object is
            // missing, there are no cutout zones, or the handler is in the nadir.
            if (!Plugin.Enabled.Value || !ForgeSession.Active)
                return true;
            var map = RuntimeGenerator.ActiveMap;
            var handler = Singleton<MapHandler>.Instance;
            var here = Character.localCharacter;
            if (map?.Base == null || handler == null || here == null
                || __instance.cutoutZones == null || __instance.cutoutZones.Length == 0)
                return true;
            if (handler.inNadir)
                return true;

            // Between checks, returning false skips the vanilla Update as well.
            if (Time.unscaledTime < _nextCheck)
                return false;
            _nextCheck = Time.unscaledTime + 0.25f;

            // Zonen nach ihrer ursprünglichen z-Lage ordnen.
            if (_ordered == null || _ordered.Length != __instance.cutoutZones.Length)
            {
                // Only zones not yet in Originals are recorded, so existing entries keep their
                // first position.
                foreach (var z in __instance.cutoutZones)
                    if (z != null && !Originals.ContainsKey(z))
                        Originals[z] = z.transform.position;
                _ordered = __instance.cutoutZones.Where(z => z != null)
                                      .OrderBy(z => Originals[z].z).ToArray();
            }

            // The segment is clamped to 0..4 and then to the last ordered zone. For example,
            // currentSegment 6 with three zones gives seg 4 and zi 2.
            var seg = Mathf.Clamp(handler.currentSegment, 0, 4);
            var zi = Mathf.Min(seg, _ordered.Length - 1);
            var zone = _ordered[zi];
            int station;
            Vector3 pivot, move;
            float factor;
            Vector3 target;
            if (ExpeditionRun.Running)
            {
                // In a march the zone goes to the center of the current stage, regardless of
                // segment stations.
                var center = ExpeditionRun.CenterOf(ExpeditionRun.Current);
                station = ExpeditionRun.Current;
                // Repositions when the zone or the stage changed, or when the zone is more than 1
                // unit from its target (squared distance above 1).
                if (zi != _lastZone || station != _lastStation
                    || (zone.transform.position - center).sqrMagnitude > 1f)
                {
                    zone.transform.position = center;
                    // setFogCutoutZone and index refer to the handler's own cutoutZones array, so
                    // the position there is needed rather than the one in _ordered.
                    var zoneIndex = Array.IndexOf(__instance.cutoutZones, zone);
                    __instance.setFogCutoutZone(zoneIndex);
                    // Points one past the active zone, capped at the array length. Zone 4 of 5
                    // gives 5.
                    __instance.index = Mathf.Min(zoneIndex + 1, __instance.cutoutZones.Length);
                    if (zi != _lastZone || station != _lastStation)
                        Plugin.Trace($"[Forge] Nebel-Aussparung: Etappe {station + 1}, Zone '{zone.name}' bei {TerrainBuilder.Fmt(center)}.");
                    _lastZone = zi;
                    _lastStation = station;
                }
                return false;
            }
            // Outside a march the station defaults to the segment number.
            station = seg;

            // Hat das Segment mehrere Stationen, gilt die, in der der Spieler steht, sonst die nächste.
            var swath = SegmentChain.Stations(seg);
            // With at most one station, station stays equal to seg.
            if (swath.Count > 1)
            {
                var me = here.Center;
                int owner = -1;
                foreach (var s in swath)
                    if (SegmentPlacer.Contains(s, me, SegmentPlacer.MoveOf(map, s), 20f)) { owner = s; break; }
                if (owner >= 0)
                    station = owner;
                else
                {
                    // Otherwise the station with the nearest pivot by squared distance is chosen.
                    // Stations without a pivot are skipped, and if none has one, station stays
                    // seg.
                    var nearest = float.MaxValue;
                    foreach (var s in swath)
                    {
                        var p = SegmentPlacer.PivotWorld(map, s);
                        if (p == null) continue;
                        var d = (p.Value - me).sqrMagnitude;
                        if (d < nearest) { nearest = d; station = s; }
                    }
                }
            }

            (pivot, factor) = SegmentPlacer.MoveOf(map, station);
            // Place receives the segment's original pivot (or the zone's original position when
            // there is none), this move and factor, and the zone's original position as the point
            // to carry along.
            move = pivot;

            // Die ursprüngliche Lage der Zone mit der Verschiebung der Station mitführen.
            target = SegmentPlacer.Place(
                SegmentPlacer.PivotOriginal(seg) ?? Originals[zone], move, factor, Originals[zone]);
            // Applies the same change test as the march branch, this time against the placed
            // target.
            if (zi != _lastZone || station != _lastStation
                || (zone.transform.position - target).sqrMagnitude > 1f)
                {
                    zone.transform.position = target;
                    var zoneIndex = Array.IndexOf(__instance.cutoutZones, zone);
                    __instance.setFogCutoutZone(zoneIndex);
                    __instance.index = Mathf.Min(zoneIndex + 1, __instance.cutoutZones.Length);
                    if (zi != _lastZone || station != _lastStation)
                        Plugin.Trace($"[Forge] Nebel-Aussparung: Segment {seg + 1}, Station {SegmentPlacer.Name(station)}, " +
                                  $"Zone '{zone.name}' bei {TerrainBuilder.Fmt(target)}.");
                    _lastZone = zi;
                    _lastStation = station;
                }
            // Vanilla Update is skipped after every evaluation, including when nothing had to
            // move.
            return false;
        }
    }
}
