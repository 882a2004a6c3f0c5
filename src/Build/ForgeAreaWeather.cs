using LorviNex.Expedition;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build;

/// <summary>
/// The weather zone of an area group. The zone is a separate <c>Wetter_&lt;Kind&gt;</c> object placed next to
/// the group, which is switched on while the group is active and off again without it (<c>ForgeAreaWeatherLink</c>).
/// <para>The zone box spans the footprint (polygon or rectangle) and reaches from the lowest sampled ground
/// minus the depth up to the highest sampled ground plus the height. Kind <c>zone</c> is an effect zone
/// (<c>ForgeEffectZone</c>), kind <c>heat</c> is sunlight heat (<c>ForgeSunHeat</c>); any other kind clones
/// the game's template of that name from the <c>HazardCatalog</c> and sizes it to the box.</para>
/// </summary>
internal static class ForgeAreaWeather
{
    /// <summary>
    /// Builds the zone box of an area group and attaches its weather. Returns the attached
    /// weather object, null if there is none.
    /// </summary>
    internal static GameObject Attach(ScatterSpec spec, GameObject areaGo, BuildReport report)
    {
        WeatherSpec w = spec?.Weather;
        if (w == null || areaGo == null)
            return null;
        // The stage offset is added to the outline's x/z pairs. Outline builds a new array on
        // every call, so the spec itself is not changed.
        Vector3 shift = StageOffsets.OriginOf(areaGo.transform);
        float[] outline = Outline(spec);
        if (outline != null && shift != Vector3.zero)
            for (int i = 0; i + 1 < outline.Length; i += 2)
            {
                outline[i] += shift.x;
                outline[i + 1] += shift.z;
            }
        // The outline is already shifted; the shift is passed on for the spec's center.
        Bounds box = Box(spec, outline, w, shift);
        // One weather object per group: a leftover from an earlier build is removed.
        ForgeAreaWeatherLink link = areaGo.GetComponent<ForgeAreaWeatherLink>() ?? areaGo.AddComponent<ForgeAreaWeatherLink>();
        if (link.Weather != null)
            Object.DestroyImmediate(link.Weather);
        GameObject go = new GameObject("Wetter_" + (string.IsNullOrEmpty(w.Kind) ? "zone" : w.Kind));
        // The object is placed next to the group rather than under it, so only the link switches
        // it on and off.
        go.transform.SetParent(areaGo.transform.parent, false);
        go.transform.position = box.center;
        link.Weather = go;
        // A null kind counts as "zone"; the kind is matched case-insensitively.
        string kind = (w.Kind ?? "zone").ToLowerInvariant();
        if (kind == "zone")
        {
            ForgeEffectZone zone = go.AddComponent<ForgeEffectZone>();
            zone.Size = box.size;
            zone.Outline = outline;
            zone.Effects = w.Effects ?? new System.Collections.Generic.List<EffectSpec>();
            // Music is kept only when it names a track.
            zone.Music = w.Music != null && w.Music.HasTrack ? w.Music : null;
            zone.Label = spec.Name ?? "";
            if (zone.Music != null)
                report.Info("scatter '" + spec.Name + "': Musik '" + zone.Music.Track + "' (" +
                            (zone.Music.Loop ? "wiederholt" : "einmal je Betreten") + ").");
            report.Info("scatter '" + spec.Name + "': Wetter Effektzone über den Grundriss, " +
                $"{box.size.x:0} x {box.size.y:0} x {box.size.z:0} m, " +
                (zone.Effects.Count > 0
                    ? string.Join(", ", System.Linq.Enumerable.Select(zone.Effects, e => $"{e.Kind} {e.Amount:0.###}/s"))
                    : "noch ohne Effekte"));
            return go;
        }
        if (kind == "heat")
        {
            ForgeSunHeat heat = go.AddComponent<ForgeSunHeat>();
            heat.Area = box;
            heat.Outline = outline;
            // A rate or amount of zero or less keeps the component's own default.
            if (w.Rate > 0f)
                heat.Rate = w.Rate;
            if (w.Amount > 0f)
                heat.Amount = w.Amount;
            report.Info($"scatter '{spec.Name}': Wetter Sonnenhitze über den Grundriss, alle {heat.Rate:0.##} s " +
                        $"um {heat.Amount:0.###} - nur in der Sonne, Fels und Dach schatten ab.");
            return go;
        }
        HazardCatalog.Entry entry;
        if (!HazardCatalog.TryGet(w.Kind, out entry) || entry.Template == null)
        {
            report.Warn("scatter '" + spec.Name + "': Wetter '" + w.Kind + "' gibt es nicht. Erlaubt sind zone, heat " +
                        $"oder eine Vorlage aus dem Gefahren-Katalog ({HazardCatalog.Count} Stück).");
            Object.DestroyImmediate(go);
            return null;
        }
        // Templates with status fields are placed at the top of the box, all others at its center.
        Vector3 place = box.center;
        // Status fields are placed at the top of the box and sized to its full size.
        if (entry.Template.GetComponentsInChildren<Peak.StatusFieldBounds>(true).Length > 0)
            place = new Vector3(box.center.x, box.max.y, box.center.z);
        GameObject clone = Object.Instantiate(entry.Template, place, Quaternion.identity, go.transform);
        clone.name = "Vorlage_" + w.Kind;
        Net.NetViews.PrepareClone(clone);
        // the wind zones carry their own bounds, the status fields their sizes
        foreach (WindChillZone wz in clone.GetComponentsInChildren<WindChillZone>(true))
            wz.windZoneBounds = box;
        foreach (Peak.StatusFieldBounds sf in clone.GetComponentsInChildren<Peak.StatusFieldBounds>(true))
            sf.size = box.size;
        // At least 6 floats, that is 3 x/z points, make a polygon; anything less gets the plain
        // box.
        if (outline != null && outline.Length >= 6)
        {
            // Polygon footprint: the zone follows the polygon instead of the full box
            ForgeZoneShape shape = clone.AddComponent<ForgeZoneShape>();
            shape.Outline = outline;
            shape.Full = box;
        }
        // Live network assignment happens only outside a build.
        if (!Generation.RuntimeGenerator.InBuild)
            Net.NetViews.AssignLive(clone);
        clone.SetActive(true);
        report.Info("scatter '" + spec.Name + "': Wetter " + w.Kind + " (Vorlage des Spiels), " +
            $"{box.size.x:0} x {box.size.y:0} x {box.size.z:0} m" +
            (outline != null && outline.Length >= 6
                ? " - folgt dem Grundriss (die Zone wird an- und ausgeschaltet, sobald du ihn betrittst oder verlaesst)."
                : " - Quader ohne Grundriss."));
        return go;
    }

    /// <summary>The polygon of an area group's ForgePolygonMask constraint, null for a footprint without a polygon.</summary>
    private static float[] Outline(ScatterSpec spec)
    {
        foreach (Newtonsoft.Json.Linq.JObject c in spec.Constraints ?? new System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject>())
        {
            if (!string.Equals((string)c["type"], "ForgePolygonMask", System.StringComparison.OrdinalIgnoreCase))
                continue;
            Newtonsoft.Json.Linq.JArray pts = c["points"] as Newtonsoft.Json.Linq.JArray;
            // Points are a flat x, z, x, z ... list. Only the first polygon mask with at least 3
            // points is used.
            if (pts != null && pts.Count >= 6)
            {
                float[] o = new float[pts.Count];
                for (int i = 0; i < pts.Count; i++)
                    o[i] = (float)pts[i];
                return o;
            }
        }
        return null;
    }

    /// <summary>Hit buffer for the ground probes.</summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[64];

    /// <summary>One ray straight down, the nearest hit on the requested stage (-1: any stage), ignoring the fog walls.</summary>
    private static bool GroundBelow(Vector3 from, int mask, int stage, out float y)
    {
        y = 0f;
        Format.PeakMap map = Generation.RuntimeGenerator.ActiveMap;
        // Hits beyond the 64-entry shared buffer are dropped. The buffer is static, so probes must
        // not overlap.
        int hits = Physics.RaycastNonAlloc(from, Vector3.down, Hits, 3000f, mask, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        for (int i = 0; i < hits; i++)
        {
            RaycastHit h = Hits[i];
            // RaycastNonAlloc returns hits in no particular order, so the nearest is tracked by
            // distance.
            if (h.collider == null || h.distance >= best)
                continue;
            // a fog wall under the footprint would pretend a tall ground and pull the zone box up to its top
            if (h.collider.GetComponentInParent<ForgeFogWall>() != null)
                continue;
            // Stage -1 accepts ground on any stage.
            if (stage >= 0 && StageOffsets.StageOf(map, h.collider.transform) != stage)
                continue;
            best = h.distance;
            y = h.point.y;
        }
        return best < float.MaxValue;
    }

    /// <summary>The zone box: footprint x ground samples, with depth below and height above.</summary>
    private static Bounds Box(ScatterSpec spec, float[] outline, WeatherSpec w, Vector3 shift)
    {
        Format.PeakMap map = Generation.RuntimeGenerator.ActiveMap;
        // Expeditions probe the spec's own segment, biome maps stage 0, and any other map every
        // stage.
        int stage = ExpeditionRun.IsExpedition(map) ? spec.Segment : (map != null && map.IsBiome ? 0 : -1);
        Vector3 c = TerrainBuilder.Vec(spec.Center) + shift;
        float minx, maxx, minz, maxz;
        if (outline != null)
        {
            minx = minz = float.MaxValue;
            maxx = maxz = float.MinValue;
            // The loop steps in x/z pairs; an odd trailing value is ignored.
            for (int i = 0; i + 1 < outline.Length; i += 2)
            {
                minx = Mathf.Min(minx, outline[i]);
                maxx = Mathf.Max(maxx, outline[i]);
                minz = Mathf.Min(minz, outline[i + 1]);
                maxz = Mathf.Max(maxz, outline[i + 1]);
            }
        }
        else
        {
            // Without an outline, Size[0] is the width along x and Size[1] the depth along z,
            // centered on the spec.
            minx = c.x - spec.Size[0] * 0.5f;
            maxx = c.x + spec.Size[0] * 0.5f;
            minz = c.z - spec.Size[1] * 0.5f;
            maxz = c.z + spec.Size[1] * 0.5f;
        }
        // Terrain survey: a 7 x 7 grid of rays from far above the center, inside the footprint only
        float floor = float.MaxValue;
        float top = float.MinValue;
        int mask = LayerMask.GetMask("Terrain", "Map");
        // 49 samples including the edges; a 60 m wide footprint is sampled every 10 m.
        for (int i = 0; i <= 6; i++)
        for (int j = 0; j <= 6; j++)
        {
            float x = Mathf.Lerp(minx, maxx, i / 6f);
            float z = Mathf.Lerp(minz, maxz, j / 6f);
            if (outline != null && !ForgePolygonMask.Contains(outline, x, z))
                continue;
            float gy;
            // Rays start 900 m above the center and reach 3000 m down.
            if (!GroundBelow(new Vector3(x, c.y + 900f, z), mask, stage, out gy))
                continue;
            floor = Mathf.Min(floor, gy);
            top = Mathf.Max(top, gy);
        }
        // No ground hit at all: the box is built around the center height.
        if (floor > top)
        {
            floor = c.y;
            top = c.y;
        }
        // A negative depth counts as 0, and the height is at least 5 m. For example, ground
        // 100..130 with depth 10 and height 20 gives 90..150: center y 120, size 60.
        float bottom = floor - Mathf.Max(0f, w.Depth);
        float bar = top + Mathf.Max(5f, w.Height);
        // Each side is at least 4 m and the height at least 5 m, even for a degenerate footprint.
        return new Bounds(new Vector3((minx + maxx) * 0.5f, (bottom + bar) * 0.5f, (minz + maxz) * 0.5f),
            new Vector3(Mathf.Max(4f, maxx - minx), Mathf.Max(5f, bar - bottom), Mathf.Max(4f, maxz - minz)));
    }
}

/// <summary>Switches a weather object on and off with its area group.</summary>
internal sealed class ForgeAreaWeatherLink : MonoBehaviour
{
    /// <summary>Zone that travels with the group.</summary>
    internal GameObject Weather;

    private void OnEnable()
    {
        if (Weather != null)
            Weather.SetActive(true);
    }

    private void OnDisable()
    {
        if (Weather != null)
            Weather.SetActive(false);
    }

    private void OnDestroy()
    {
        // The weather is destroyed along with its group.
        if (Weather != null)
            Object.Destroy(Weather);
    }
}
