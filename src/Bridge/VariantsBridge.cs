/*
 * Lists the units the variant roll selects on the current map, with each unit's chance, variant,
 * weight and whether it is shown, plus the variant groups and the run and preview roll values, as
 * the bridge job's result. If a "preview" parameter is given, the preview roll is changed and
 * editor units are resynced first, so the listing already reflects the new roll.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Editor;
using Zorro.Core;

namespace LorviNex.Bridge;

/// <summary>
/// Die Karten-Varianten — der Vorschau-Würfel für den Editor. Der eigentliche
/// Wurf fällt im Spiel (ForgeVariants.RunRoll); hier
/// sehen Modder, was der nächste Wurf anrichtet — (name, chance) je Einheit
/// fertig zur Vorschau, die Gruppen obendrauf.
/// </summary>
internal static class VariantsBridge
{
    [BridgeMethod("variants.state")]
    private static void State(JObject p, EditorBridge.Job job)
    {
        // An open editor map takes precedence; otherwise the runtime generator's active map is
        // used.
        bool unit = EditorSession.HasMap;
        var map = unit ? EditorSession.Map : Generation.RuntimeGenerator.ActiveMap;
        if (map == null) { job.Fail("keine Karte"); return; }

        // A missing or JSON-null "preview" leaves the preview roll untouched.
        if (p?["preview"] is {Type: not JTokenType.Null} pv)
        {
            if (!unit) { job.Fail("preview nur im Editor"); return; }
            // "off" clears the preview roll, "roll" picks a random value from 1 up to int.MaxValue
            // (exclusive), and any nonzero integer such as "42" is used as is, while "0" is
            // rejected.
            string s = pv.ToString().Trim().ToLowerInvariant();
            if (s == "off") ForgeVariants.PreviewRoll = null;
            else if (s == "roll") ForgeVariants.PreviewRoll = UnityEngine.Random.Range(1, int.MaxValue);
            else if (int.TryParse(s, out int v) && v != 0) ForgeVariants.PreviewRoll = v;
            else { job.Fail("preview: Zahl, \"roll\" oder \"off\""); return; }
            // The resync runs before the visibility check below, so the shown flags match the new
            // preview roll.
            EditorSession.SyncUnits();
        }

        var platform = MapBuilder.FindRoot(Singleton<MapHandler>.Instance);
        var units = new JArray();
        var hidden = new JArray();
        foreach (var name in ForgeVariants.Rolled(map))
        {
            var spec = ForgeUnits.SpecOf(map, name);
            // Without a platform root, parent stays null and the unit counts as shown.
            var parent = platform != null ? ForgeUnits.ParentOf(map, name, platform, false) : null;
            // Eigene Varianten-Wurzel abgeschaltet → hier liegt nichts
            var shown = parent == null || parent.gameObject.activeSelf;
            if (!shown) hidden.Add(name);
            units.Add(new JObject
            {
                ["name"] = name,
                ["chance"] = spec.Chance,
                ["variant"] = spec.Variant,
                ["weight"] = spec.Weight,
                ["shown"] = shown,
            });
        }
        var groups = new JObject();
        foreach (var g in ForgeVariants.Groups(map))
            groups[g.Key] = new JArray(g.Value.Cast<object>().ToArray());
        job.Complete(new JObject
        {
            ["roll"] = ForgeVariants.RunRoll ?? (JToken)null,
            ["preview"] = ForgeVariants.PreviewRoll ?? (JToken)null,
            ["units"] = units,
            ["groups"] = groups,
            ["hidden"] = hidden,
        });
    }
}
