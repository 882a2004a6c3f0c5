/*
 * Adapts game behaviour for Forge NPCs and scripted prop pickups. Mushroom zombies carrying
 * ForgeNpc never report ready to disable, and NPCs whose type forbids climbing skip TryClimb.
 * Pickup works in three steps sharing the static LastAdd: the RequestPickup prefix checks the
 * prop's interact spec and either denies the pickup or resets LastAdd and saves a State, the
 * AddItem postfix stores the game's result, and the RequestPickup postfix runs the spec's actions
 * only if that result was true.
 */
using System;
using HarmonyLib;
using UnityEngine;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Npc;

namespace LorviNex.Patches
{
    internal static class NpcPatches
    {
        [HarmonyPatch(typeof(MushroomZombie), nameof(MushroomZombie.ReadyToDisable))]
        internal static class KeepNpcZombies
        {
            private static bool Prefix(MushroomZombie __instance, ref bool __result)
            {
                // Ordinary zombies run the game's check; for NPCs the result is forced to false
                // and the original is skipped.
                if (__instance == null || __instance.GetComponent<ForgeNpc>() == null) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.TryClimb))]
        internal static class NoClimb
        {
            private static bool Prefix(CharacterClimbing __instance)
            {
                var fn = __instance != null ? __instance.GetComponent<ForgeNpc>() : null;
                // Climbing stays allowed without a ForgeNpc or without a Type; otherwise
                // Type.Climb decides, and false skips TryClimb.
                return fn == null || fn.Type == null || fn.Type.Climb;
            }
        }
    }

    internal static class PickupPatch
    {
        // Ergebnis des Spiels für den jüngsten Player.AddItem im laufenden RequestPickup.
        internal static bool? LastAdd;

        /// <summary>
        /// Carries the prefix's decision to the postfix; the default value, with Spec null, makes
        /// the postfix do nothing.
        /// </summary>
        internal struct State
        {
            internal InteractSpec Spec;
            internal Character Who;
            internal string Once;
        }

        [HarmonyPatch(typeof(Item), nameof(Item.RequestPickup))]
        internal static class Request
        {
            private static bool Prefix(Item __instance, Photon.Pun.PhotonView characterView,
                out State __state)
            {
                __state = default;
                var nm = NpcManager.Instance;
                // Whenever anything needed is missing, the prefix returns true and the normal
                // pickup runs with no trigger.
                if (nm == null || !nm.Running || __instance == null
                    || characterView == null) return true;
                var ft = __instance.GetComponent<ForgeTag>();
                var map = Generation.RuntimeGenerator.ActiveMap;
                // Only prop tags whose index lies inside map.Props qualify; index 5 with five
                // props falls through to the plain pickup.
                if (ft == null || ft.kind != ForgeTag.Kind.Prop || map?.Props == null
                    || ft.index < 0 || ft.index >= map.Props.Count) return true;
                var spec = map.Props[ft.index].Interact;
                if (spec == null) return true;
                var who = characterView.GetComponent<Character>();
                // The once key is per prop index, so prop 3 and prop 4 keep separate flags.
                string onceKey = "einmal:prop#" + ft.index;
                // Once the flag is set, later pickups run as plain pickups because __state stays
                // default.
                if (spec.Once == true && NpcManager.FlagOn(onceKey)) return true;
                // A failed condition sends DenyPickupRPC to the picker's owner, shows a message
                // and returns false so the item is not picked up.
                if (!nm.CheckFor(spec.If, who != null ? who.player : null))
                {
                    var back = who != null && who.player != null
                        ? who.player.photonView.Owner : null;
                    if (back != null)
                        __instance.GetComponent<Photon.Pun.PhotonView>()
                            ?.RPC("DenyPickupRPC", back);
                    // The spec's own deny text wins if either language has it; otherwise the lock
                    // hint, or "Not yet." when that is null.
                    if (!string.IsNullOrWhiteSpace(spec.Deny)
                        || !string.IsNullOrWhiteSpace(spec.DenyEn))
                        nm.SayTo(who, spec.Deny, spec.DenyEn, true);
                    else
                        nm.SayTo(who, ForgeInteractUi.LockHint(spec, who != null ? who.player : null)
                                      ?? Loc.Tr("Noch nicht.", "Not yet."), null, true);
                    Plugin.Log.LogInfo($"[Forge/NPC] Aufheben von props[{ft.index}] " +
                        $"'{__instance.name}' abgelehnt: Bedingung „{spec.If}“.");
                    return false;
                }
                // Clearing LastAdd keeps a result from an earlier AddItem from counting; AddItem
                // inside the original pickup sets it anew.
                LastAdd = null;
                __state = new State
                {
                    Spec = spec, Who = who,
                    Once = spec.Once == true ? onceKey : null,
                };
                return true;
            }

            private static void Postfix(State __state)
            {
                // Runs only if the prefix saved a spec and AddItem reported true; a null or false
                // LastAdd triggers nothing.
                if (__state.Spec == null || LastAdd != true) return;
                var nm = NpcManager.Instance;
                if (nm == null) return;
                // The once flag is set through the same host action runner, before the prop's own
                // actions run.
                if (__state.Once != null) nm.RunHostActions(new[] { "flag:" + __state.Once }, __state.Who);
                nm.RunHostActions(__state.Spec.Actions, __state.Who);
                nm.SayTo(__state.Who, __state.Spec.Say, __state.Spec.SayEn, false);
                Plugin.Log.LogInfo($"[Forge/NPC] Aufgehoben (Auslöser): " +
                    $"{string.Join(", ", __state.Spec.Actions ?? new System.Collections.Generic.List<string>())}.");
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AddItem))]
        internal static class AddItemResult
        {
            /// <summary>
            /// Records every AddItem result, also outside RequestPickup; the prefix's reset limits
            /// which result the pickup postfix sees.
            /// </summary>
            private static void Postfix(bool __result) => LastAdd = __result;
        }
    }
}
