/*
 * Finds the interactible object nearest to the local player within a clamped radius and triggers
 * it at once, with no hold time. It sweeps a physics sphere around the player, optionally keeps
 * only class names that contain a given type string, and tracks the closest candidate. It then
 * calls Interact, and also the cast-finished step for constant interactions. The job completes
 * with the class name, display name and distance, or the method throws if nothing qualifies.
 */
using System;
using Newtonsoft.Json.Linq;
using LorviNex.Bridge;
using UnityEngine;

namespace LorviNex.Bridge;

/// <summary>
/// debug.interactNear — die naechste beruehrbare Sache im Umkreis anstossen.
/// Die Haltedauer wird uebersprungen: Interact direkt, dann
/// Interact_CastFinished.
/// </summary>
internal static class InteractNearBridge
{
    [BridgeMethod("debug.interactNear")]
    static void InteractNear(JObject p, EditorBridge.Job job)
    {
        var ch = Character.localCharacter ?? throw new InvalidOperationException("Kein Spieler.");
        // The radius defaults to 3 and is clamped to 0.2–20, so a request for 50 searches 20 m.
        float radius = Mathf.Clamp(p?["radius"]?.Value<float>() ?? 3f, 0.2f, 20f);
        string type = p?["type"]?.Value<string>();

        IInteractible best = null;
        float bestDist = float.MaxValue;
        // The mask -1 covers every layer, and Collide includes trigger colliders, so trigger-only
        // interaction zones are found as well.
        foreach (var col in Physics.OverlapSphere(ch.Center, radius, -1, QueryTriggerInteraction.Collide))
        {
            var it = col != null ? col.GetComponentInParent<IInteractible>() : null;
            if (it == null || it is Character) continue;
            // The player's own character and any item the player is holding are skipped, so the
            // player never interacts with themselves.
            if (it is Item ie && ie.holderCharacter == ch) continue;
            // The filter is a case-insensitive substring match on the runtime class name, so
            // "item" matches a class named Item.
            if (!string.IsNullOrEmpty(type) && it.GetType().Name.IndexOf(type, StringComparison.OrdinalIgnoreCase) < 0) continue;
            float d = Vector3.Distance(ch.Center, it.Center());
            // The strict less-than keeps the first candidate found when two distances tie.
            if (d < bestDist) { bestDist = d; best = it; }
        }
        if (best == null)
            throw new InvalidOperationException(
                $"Keine Interaktion{(string.IsNullOrEmpty(type) ? "" : " '" + type + "'")} im Umkreis von {radius:0.#} m.");

        best.Interact(ch);
        // For constant interactions this call directly after Interact stands in for a hold that
        // ran to completion.
        if (best is IInteractibleConstant ic) ic.Interact_CastFinished(ch);
        job.Complete(new JObject
        {
            ["type"] = best.GetType().Name,
            ["name"] = best.GetName(),
            ["dist"] = Math.Round(bestDist, 2)
        });
    }
}
