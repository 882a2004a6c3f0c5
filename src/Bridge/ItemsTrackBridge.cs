using System;
using Newtonsoft.Json.Linq;
using LorviNex.Bridge;
using LorviNex.Build;
using LorviNex.Build.Items;
using UnityEngine;

namespace LorviNex.Bridge;

/// <summary>
/// items.track — Aufnahme ueber eine Zeitspanne (ForgeAbilities.TrackRoutine).
/// Optional wird der Gegenstand pro Lauf per items.use gestartet.
/// </summary>
internal static class ItemsTrackBridge
{
    [BridgeMethod("items.track")]
    static void Track(JObject p, EditorBridge.Job job)
    {
        if (Character.localCharacter == null) throw new InvalidOperationException("Kein Spieler.");
        // Missing seconds default to 4, and any value is clamped to 0.2–30, so 0 becomes 0.2 and
        // 60 becomes 30.
        float seconds = Mathf.Clamp(p?["seconds"]?.Value<float>() ?? 4f, 0.2f, 30f);
        // optional: Gegenstand pro Lauf per echter Benutzung starten
        Func<JObject> useHook = null;
        if (p?["use"] is JObject useP)
            useHook = () => {
                // The use call gets its own job, so its result or error is handed to the routine
                // and never completes the track job.
                var uj = new EditorBridge.Job { Method = "items.use", Params = useP };
                ItemsBridge.Use(useP, uj);
                return uj.Result as JObject ?? new JObject { ["error"] = uj.Error };
            };
        // The track job completes later from the coroutine, not here.
        Plugin.Instance.StartCoroutine(ForgeAbilities.TrackRoutine(seconds, job, useHook));
    }
}
