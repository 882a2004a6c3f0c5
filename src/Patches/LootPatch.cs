/*
 * Replaces the contents of spawners that carry a ForgeLoot component, taken either from fixed
 * prefab names or from a pool draw. The GetSpawnSpots postfix draws from the pool, sized by the
 * spots available, and stores the draw in loot.Drawn. It adds generated spots when there are too
 * few. The GetObjectsToSpawn prefix uses and clears that stored draw, or draws anew if none is
 * stored. It resolves names through ItemCatalog and records the resulting names per spawner in
 * Opened.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using Random = System.Random;

namespace LorviNex.Patches;

    internal static class LootPatch
    {
        /// <summary>Inhalt je geöffnetem Koffer, nach Instanz-ID.</summary>
        internal static readonly Dictionary<int, List<string>> Opened = new();

        /// <summary>
        /// Resolves the shared pool for LootRoll.CurrentMap; a missing pool is logged and null is
        /// returned.
        /// </summary>
        private static LootSpec Effective(ForgeLoot loot, Spawner spawner)
        {
            var spec = loot.Pool.Effective(LootRoll.CurrentMap);
            if (spec == null)
                Plugin.Log.LogWarning($"[Forge] Koffer '{spawner.name}': gemeinsamer Pool '{loot.Pool.Ref}' fehlt in lootPools – bleibt leer.");
            return spec;
        }

        /// <summary>
        /// Lists names for the log, writing a placeholder for null entries and "nichts" for an
        /// empty or null list.
        /// </summary>
        private static string Describe(IList<string> names)
        {
            if (names == null || names.Count == 0) return "nichts";
            var shown = new List<string>();
            foreach (var n in names) shown.Add(n ?? "(nichts)");
            return string.Join(", ", shown);
        }
        /// <summary>
        /// One unseeded generator shared by both patches.
        /// </summary>
        private static readonly Random Rng = new();

        [HarmonyPatch(typeof(Spawner), nameof(Spawner.GetObjectsToSpawn))]
        internal static class ObjectsToSpawn
        {
            [HarmonyPrefix]
            private static bool Prefix(Spawner __instance, int spawnCount, ref List<GameObject> __result)
            {
                var loot = __instance.GetComponent<ForgeLoot>();
                if (loot == null) return true;

                IList<string> names;
                if (loot.HasFixed)
                    names = loot.Prefabs;
                else if (loot.HasPool)
                {
                    // Drawn is cleared after use, so the next call without a new spot draw rolls
                    // again.
                    names = loot.Drawn ?? LootRoll.Draw(Effective(loot, __instance), spawnCount, Rng);
                    loot.Drawn = null;
                    Plugin.Log.LogInfo($"[Forge] Koffer '{__instance.name}': aus dem Pool gezogen – {Describe(names)}.");
                }
                else
                    return true;

                // The result has exactly spawnCount entries: surplus names are cut off, and
                // unknown or missing names become null. Example: spawnCount 3 with names [a,
                // unknown] gives [prefab a, null, null].
                __result = new List<GameObject>();
                foreach (var entry in names)
                {
                    if (__result.Count >= spawnCount) break;
                    if (entry == null) { __result.Add(null); continue; }

                    if (ItemCatalog.TryGet(entry, out var prefab))
                        __result.Add(prefab);
                    else
                    {
                        __result.Add(null);
                        Plugin.Log.LogWarning($"[Forge] Kofferinhalt: Gegenstand '{entry}' unbekannt – übersprungen.");
                    }
                }
                while (__result.Count < spawnCount)
                    __result.Add(null);

                var contents = new List<string>();
                foreach (var r in __result) contents.Add(r != null ? r.name : null);
                // Overwrites any earlier record for this spawner with the prefab names, null where
                // nothing spawns.
                Opened[__instance.GetInstanceID()] = contents;
                return false;
            }
        }

        [HarmonyPatch(typeof(Spawner), nameof(Spawner.GetSpawnSpots))]
        internal static class SpawnSpots
        {
            [HarmonyPostfix]
            private static void Postfix(Spawner __instance, ref List<Transform> __result)
            {
                var loot = __instance.GetComponent<ForgeLoot>();
                if (loot == null) return;

                int count;
                if (loot.HasFixed)
                    count = loot.Prefabs.Length;
                else if (loot.HasPool)
                {
                    // Draws as many entries as there are existing spots, or 0 when the result is
                    // null.
                    loot.Drawn = LootRoll.Draw(Effective(loot, __instance), __result?.Count ?? 0, Rng);
                    count = loot.Drawn.Count;
                }
                else return;

                var spots = new List<Transform>(__result ?? new List<Transform>());
                // With enough spots a copy of the original list is returned unchanged.
                if (spots.Count >= count) { __result = spots; return; }

                var anchor = spots.Count > 0 ? spots[0] : __instance.transform;
                // Places the missing spots evenly on a 0.35 radius circle around the anchor, each
                // 0.15 higher than the last. Example: two missing spots sit at angles 0 and π,
                // 0.15 and 0.3 up. Find reuses a child with the same name, so repeated calls do
                // not pile up objects.
                for (int i = count - spots.Count, n = 0; n < i; n++)
                {
                    var name = "LorviNex_SpawnSpot_" + n;
                    var spot = __instance.transform.Find(name) ?? new GameObject(name).transform;
                    spot.SetParent(__instance.transform, false);
                    var angle = n * Mathf.PI * 2f / Mathf.Max(i, 1);
                    spot.position = anchor.position + __instance.transform.rotation * new Vector3(Mathf.Cos(angle) * 0.35f, 0.15f * (n + 1), Mathf.Sin(angle) * 0.35f);
                    spot.rotation = anchor.rotation;
                    spots.Add(spot);
                }
                __result = spots;
            }
        }
    }
