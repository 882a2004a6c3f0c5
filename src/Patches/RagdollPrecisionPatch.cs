using HarmonyLib;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Patches
{
    /// <summary>
    /// Liegt die Hüfte des Ragdolls 32 m oder weiter vom Charakter entfernt, wird der Charakter
    /// vor CharacterRagdoll.FixedUpdate zur Hüfte versetzt und jedes Bodypart zurückgesetzt.
    /// </summary>
    [HarmonyPatch(typeof(CharacterRagdoll), nameof(CharacterRagdoll.FixedUpdate))]
    internal static class RagdollPrecisionPatch
    {
        internal static bool Enabled = true;       // Abschalter

        static readonly AccessTools.FieldRef<CharacterRagdoll, Character> CharacterOf =
            AccessTools.FieldRefAccess<CharacterRagdoll, Character>("character");
        const float MaxDistance = 32f;        // m

        [HarmonyPrefix]
        static void Prefix(CharacterRagdoll __instance)
        {
            if (!Enabled || !Plugin.Enabled.Value || !ForgeSession.Active) return;
            var c = CharacterOf(__instance);
            // Missing character or hip rig leaves the frame untouched.
            if (c == null || c.refs.hip == null || c.refs.hip.Rig == null) return;
            var root = c.transform;
            Vector3 newRoot = c.refs.hip.Rig.position - root.position;

            // Compared squared: a hip 32 m away gives 1024 and moves the root; anything closer
            // returns.
            if (newRoot.sqrMagnitude < MaxDistance * MaxDistance) return;

            // Moves the root by the full offset, so it lands exactly on the hip.
            root.position += newRoot;

            // Every non-null part with a rig is reset after the move so the ragdoll follows the
            // new root.
            var parts = __instance.partList;
            for (int n = 0; n < parts.Count; n++)
                if (parts[n] != null && parts[n].Rig != null) parts[n].ResetTransform();
        }
    }
}
