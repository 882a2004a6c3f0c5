/*
 * Makes vanilla interactables that carry a ForgeInteract with a Spec follow Forge rules. Of
 * resolves a target through its component's parents. The raycast postfix drops targets that are
 * not allowed, the DoInteraction prefix denies, replaces or adds to the vanilla action, and the
 * prompt postfix rewrites the shown text. For hold interactions the prefix passes the earlier held
 * time through __state, so the postfix can fire Use once on the frame the hold completes.
 */
using HarmonyLib;
using LorviNex.Npc;
using UnityEngine;

namespace LorviNex.Patches
{
    internal static class VanillaInteractPatch
    {
        internal static ForgeInteract Of(IInteractible target)
        {
            // A target that is not a Component gives null.
            var c = target as Component;
            if (c == null || c == null) return null;
            var fi = c.GetComponentInParent<ForgeInteract>();
            return fi != null && fi.Spec != null ? fi : null;
        }

        [HarmonyPatch(typeof(Interaction), "DoInteractableRaycasts")]
        internal static class Raycasts
        {
            private static void Postfix(ref IInteractible interactableResult)
            {
                var fi = Of(interactableResult);
                if (fi == null) return;
                // The target is removed only when it is both not allowed and renown is false; with
                // renown true it stays targetable.
                if (!ForgeInteractUi.Allowed(fi, out bool renown) && !renown) interactableResult = null;
            }
        }

        [HarmonyPatch(typeof(Interaction), "DoInteraction")]
        internal static class DoInteraction
        {
            internal struct State
            {
                internal ForgeInteract Target;
                internal bool Held;
                internal float HeldBefore;
            }

            private static void Prefix(Interaction __instance, ref IInteractible interactable, out State __state)
            {
                __state = default;
                // ForgeInteractible objects are skipped, so this prefix does nothing for them.
                if (interactable is ForgeInteractible) return;
                var fi = Of(interactable);
                var me = Character.localCharacter;
                if (fi == null || me == null) return;
                bool pressed = __instance.readyToInteract && me.input.interactIsPressed;
                if (!ForgeInteractUi.Allowed(fi, out bool renown))
                {
                    if (pressed)
                    {
                        ForgeInteractUi.Deny(fi);
                        __instance.readyToInteract = false;
                    }
                    // Setting interactable to null through ref makes the original run without a
                    // target.
                    interactable = null;
                    return;
                }
                // Only an explicit Vanilla == false replaces the vanilla action; in every other
                // case vanilla still runs after this prefix.
                if (fi.Spec.Vanilla == false)
                {
                    if (pressed)
                    {
                        ForgeInteractUi.Use(fi);
                        __instance.readyToInteract = false;
                    }
                    interactable = null;
                    return;
                }
                bool constant = interactable is IInteractibleConstant c && c.IsConstantlyInteractable(me);
                // A press on a target that is not held fires Use alongside the vanilla
                // interaction.
                if (pressed && !constant)
                {
                    ForgeInteractUi.Use(fi);
                    return;
                }
                // For a hold that is in progress, the held time before this frame is saved for the
                // postfix.
                if (constant && __instance.currentHeldInteractible == (IInteractibleConstant)interactable)
                    __state = new State { Target = fi, Held = true, HeldBefore = __instance.currentInteractableHeldTime };
            }

            private static void Postfix(Interaction __instance, State __state)
            {
                if (!__state.Held || __state.Target == null) return;
                float dwell = __instance.currentConstantInteractableTime;
                // Uses the saved value plus Time.deltaTime rather than rereading it; e.g. dwell
                // 2.0, HeldBefore 1.98 and deltaTime 0.03 give 2.01 >= 2.0, so Use fires, and on
                // the next frame HeldBefore is no longer below 2.0, so it does not fire again.
                if (__state.HeldBefore < dwell && __state.HeldBefore + Time.deltaTime >= dwell)
                    ForgeInteractUi.Use(__state.Target);
            }
        }

        [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.RefreshInteractablePrompt))]
        internal static class Prompt
        {
            private static void Postfix(GUIManager __instance)
            {
                var fi = Of(__instance.currentInteractable);
                if (fi == null || __instance.interactPromptText == null) return;
                string text = ForgeInteractUi.PromptText(fi);
                // An empty PromptText keeps the vanilla text; a non-null OwnName replaces the name
                // and makes the name object active.
                if (!string.IsNullOrEmpty(text)) __instance.interactPromptText.text = text;
                string own = fi.OwnName;
                if (own != null && __instance.interactNameText != null)
                {
                    __instance.interactNameText.text = own;
                    __instance.interactName.SetActive(true);
                }
            }
        }
    }
}
