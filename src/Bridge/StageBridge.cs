using System;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;

namespace LorviNex.Bridge
{
    /// <summary>
    /// Handlers are found by their BridgeMethod name; each one finishes its job with a single
    /// Complete call carrying one JSON object.
    /// </summary>
    internal static class StageBridge
    {
        // Plain pull, no UI state: current segment plus the segments currently
        // marked active by stage visibility, and whether the editor is active.
        [BridgeMethod("stage.state")]
        static void State(JObject p, EditorBridge.Job job)
        {
            // The handler may not exist yet, so currentSegment is sent as JSON null instead of
            // throwing.
            MapHandler handler = Zorro.Core.Singleton<MapHandler>.Instance;
            int mask = ForgeStageVisibility.ActiveMask;
            JArray active = new JArray();
            // Only bits 0 to 4 are read, so at most five segment names are listed. A negative mask
            // lists none; for example, a mask of 5 (binary 101) lists segments 0 and 2.
            for (int i = 0; i < 5; i++)
                if (mask >= 0 && (mask & (1 << i)) != 0)
                    active.Add(LorviNex.Build.NativeStripper.SegmentName(i));
            job.Complete(new JObject
            {
                ["currentSegment"] = handler != null ? (JToken)handler.currentSegment : null,
                ["activeSegments"] = active,
                ["managed"] = ForgeStageVisibility.Managed,
                ["hidden"] = ForgeStageVisibility.Hidden,
                ["editor"] = EditorMode.Active,
            });
        }

        // Sky diagnostics: which sky is shaping the world right now
        // (zone + progress), the Forge-applied atmosphere, the map-file stage
        // grades, and the live DayNight output. Purely additive.
        [BridgeMethod("sky.state")]
        static void SkyState(JObject p, EditorBridge.Job job)
        {
            // A map open in the editor takes precedence over the generated runtime map; if neither
            // exists, zones is 0 and stages is empty.
            PeakMap map = Editor.EditorSession.HasMap ? Editor.EditorSession.Map : RuntimeGenerator.ActiveMap;
            int zones = 0;
            if (map?.Hazards != null)
                foreach (var h in map.Hazards)
                    if (EditorUi.IsSkyZone(h)) zones++;
            // Without a DayNightManager, timeOfDay and topColor come back as null while the rest
            // still reports.
            DayNightManager dn = DayNightManager.instance;
            job.Complete(new JObject
            {
                ["source"] = ForgeSky.Source,
                ["label"] = ForgeSky.SourceLabel,
                ["hazard"] = ForgeSky.SourceHazard,
                ["progress"] = Math.Round(ForgeSky.Progress, 2),
                ["sky"] = ForgeSky.Effective != null ? JObject.FromObject(ForgeSky.Effective) : null,
                ["stages"] = map?.Base?.Skies != null ? new JArray(map.Base.Skies.Keys) : new JArray(),
                ["zones"] = zones,
                ["timeOfDay"] = dn != null ? Math.Round(dn.timeOfDay, 2) : (JToken)null,
                ["topColor"] = dn != null ? "#" + ColorUtility.ToHtmlStringRGB(dn.specialTopColor) : null,
                ["night"] = NightState(),
            });
        }

        // Custom star/aurora layer diagnostics (additive; reports clamped driver
        // values, never invents authored positions or timing).
        static JObject NightState()
        {
            // The night values are rounded to two places only in the reply, so 0.456 is reported
            // as 0.46.
            ForgeStarSky.Values v = ForgeStarSky.Last;
            return new JObject
            {
                ["visible"] = ForgeStarSky.Visible,
                ["stars"] = Math.Round(v.Stars, 2),
                ["aurora"] = Math.Round(v.Aurora, 2),
                ["meteors"] = Math.Round(v.Meteors, 2),
                ["milkyWay"] = Math.Round(v.MilkyWay, 2),
                ["nebula"] = Math.Round(v.Nebula, 2),
                ["hideGameStars"] = v.HideGameStars,
                ["hideGameAurora"] = v.HideGameAurora,
            };
        }
    }
}
