/*
 * Lets ForgeSpawner steer the game's scatter. For a ForgeSpawner with a Replay, TryToSpawn is
 * wrapped: Replay.Before may supply the result and skip the game's attempt, and Replay.After sees
 * the final result. A DecorSpawner below a ForgeSpawner is skipped when the replay keeps its
 * owning object, and with StableAttempts the Unity random state is seeded from the run seed, the
 * owner's attempt and the decor spawner's position before the game's Execute runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using LorviNex.Build;

namespace LorviNex.Patches
{
    internal static class ScatterReplayPatch
    {
        [HarmonyPatch(typeof(PropSpawner), "TryToSpawn")]
        internal static class TryToSpawnHook
        {
            [HarmonyPrefix]
            private static bool Prefix(PropSpawner __instance, ref bool __result)
            {
                var fs = __instance as ForgeSpawner;
                // The object cast compares the plain reference and bypasses Unity's overloaded
                // null check; spawners that are not ForgeSpawner run unchanged.
                if ((object)fs == null || fs.Replay == null) return true;
                // Before's return value decides whether the game's TryToSpawn runs, and it may set
                // __result itself.
                return fs.Replay.Before(ref __result);
            }

            [HarmonyPostfix]
            private static void Postfix(PropSpawner __instance, bool __result)
            {
                var fs = __instance as ForgeSpawner;
                // Harmony runs postfixes even after a skipping prefix, so After sees the result
                // from either path.
                if ((object)fs != null && fs.Replay != null) fs.Replay.After(__result);
            }
        }

        [HarmonyPatch(typeof(DecorSpawner), "Execute")]
        internal static class DecorHook
        {
            [HarmonyPrefix]
            private static bool Prefix(DecorSpawner __instance, ref IEnumerator __result)
            {
                var owner = OwnerOf(__instance.transform, out var forge);
                if (forge == null) return true;
                // For a kept owner the decor coroutine is replaced by one that yields nothing, so
                // no decor is placed.
                if (forge.Replay != null && forge.Replay.IsKept(owner.gameObject))
                {
                    __result = Empty();
                    return false;
                }
                if (!forge.StableAttempts) return true;
                // nth is this spawner's 1-based position among the owner's DecorSpawner
                // components: the third one found gives 3.
                int nth = 1;
                foreach (var ds in owner.GetComponentsInChildren<DecorSpawner>())
                {
                    if (ds == __instance) break;
                    nth++;
                }
                // The same run seed, attempt and nth give the same seed, so the decor placement
                // repeats exactly.
                UnityEngine.Random.InitState(ForgeSpawner.AttemptSeed(forge.RunSeed,
                    forge.HitAttempt(owner.GetSiblingIndex()), nth));
                return true;
            }

            private static IEnumerator Empty()
            {
                yield break;
            }

            /// <summary>
            /// Walks up from t and returns the child sitting directly under the first ForgeSpawner;
            /// for A/B/C with the spawner on A, starting at C returns B. Without one, both results
            /// are null.
            /// </summary>
            private static Transform OwnerOf(Transform t, out ForgeSpawner forge)
            {
                forge = null;
                for (; t != null && t.parent != null; t = t.parent)
                {
                    forge = t.parent.GetComponent<ForgeSpawner>();
                    if (forge != null) return t;
                }
                return null;
            }
        }
    }
}
