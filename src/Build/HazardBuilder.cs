/*
 * Turns one HazardSpec into a GameObject under the given parent and logs a line about it to the
 * BuildReport. Build branches on spec.Type. The types teleport, river/lavaflow, water/lava, air,
 * zone, wall and heat each get a new object whose Forge component is configured from the spec. Any
 * other type is looked up by spec.Template in HazardCatalog and instantiated from the stored scene
 * template. Shared helpers rotate the spec's outline by the hazard's yaw into world x,z pairs and
 * set an effect zone's shape. Network IDs are assigned only while RuntimeGenerator.InBuild is
 * false.
 */
using Peak;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build;

/// <summary>
/// Setzt eine gedruckte Gefahr ein – als echtes Gefahren-Objekt oder als frei gewählte
/// Zone.
/// </summary>
internal static class HazardBuilder
{
    /// <summary>
    /// Returns null only when the fallthrough template lookup fails; every dedicated type always
    /// returns its new object.
    /// </summary>
    internal static GameObject Build(HazardSpec spec, Transform parent, BuildReport report)
    {
        if (spec.Type == "teleport")
        {
            GameObject plate = new("LorviNex_Hazard_Teleporter");
            plate.transform.SetParent(parent, false);
            // SetParent with false keeps local values, and the position is then set in world
            // space, so spec.Pos is treated as a world coordinate whatever the parent's transform
            // is.
            plate.transform.position = TerrainBuilder.Vec(spec.Pos);

            ForgeTeleport forged = plate.AddComponent<ForgeTeleport>();
            forged.Configure(spec);
            // A teleporter without a target is still built and returned; the report only gets a
            // warning.
            if (!forged.HasTarget)
                report.Warn("hazard 'Teleporter': kein Ziel (target) – er bringt niemanden irgendwohin.");
            report.Info($"hazard 'Teleporter' bei {TerrainBuilder.Fmt(plate.transform.position)} → "
                      + $"{(forged.HasTarget ? TerrainBuilder.Fmt(forged.Target) : "ohne Ziel")}"
                      + (forged.TwoWay ? ", beidseitig" : "")
                      + (forged.HideOther ? $", blendet aus (A: {string.Join("/", forged.GroupsA)}, B: {string.Join("/", forged.GroupsB)})" : "")
                      + (spec.Outline != null ? ", mit Grundriss." : "."));
            return plate;
        }

        if (spec.Type == "river" || spec.Type == "lavaflow")
        {
            bool lava = spec.Type == "lavaflow";

            GameObject stream = new(lava ? "LorviNex_Hazard_Lavastrom" : "LorviNex_Hazard_Wasserlauf");
            stream.transform.SetParent(parent, false);
            stream.transform.position = TerrainBuilder.Vec(spec.Pos);

            ForgeFlow forged = stream.AddComponent<ForgeFlow>();
            forged.Configure(lava, spec);
            report.Info($"hazard '{(lava ? "Lavastrom" : "Wasserlauf")}' ab {TerrainBuilder.Fmt(stream.transform.position)}: "
                      + $"{forged.Total:0} m, {forged.Path.Count} Punkte, endet: {forged.EndReason}.");
            return stream;
        }

        if (spec.Type == "water" || spec.Type == "lava")
        {
            bool lava = spec.Type == "lava";

            GameObject fluid = new(lava ? "LorviNex_Hazard_Lava" : "LorviNex_Hazard_Wasser");
            fluid.transform.SetParent(parent, false);
            fluid.transform.position = TerrainBuilder.Vec(spec.Pos);

            // Size needs all three values, otherwise both water and lava fall back to a 40×12×40
            // box.
            Vector3 box = spec.Size != null && spec.Size.Length >= 3
                ? TerrainBuilder.Vec(spec.Size)
                : new Vector3(40f, 12f, 40f);

            ForgeLiquid forged = fluid.AddComponent<ForgeLiquid>();
            forged.Configure(lava, spec.Liquid, fluid.transform.position, box,
                           WorldOutline(spec));

            // Rise is null when Liquid or its Rise is missing, and the report then leaves out the
            // rise details.
            LorviNex.Format.RiseSpec rise = spec.Liquid?.Rise;
            report.Info($"hazard '{(lava ? "Lava" : "Wasser")}' bei {TerrainBuilder.Fmt(fluid.transform.position)}, "
                      + $"{box.x:0} × {box.y:0} × {box.z:0} m"
                      + (rise != null
                            ? (rise.Tide == true
                                  ? $", Ebbe & Flut ±{rise.Height:0} m, je {rise.Seconds:0} s, hält {rise.Hold ?? 0f:0} s"
                                  : $", steigt {rise.Height:0} m in {rise.Seconds:0} s")
                              + $" ab {rise.Delay:0} s ({rise.Clock ?? "Laufzeit"})"
                            : "")
                      + (spec.Outline != null ? ", mit Grundriss." : "."));
            return fluid;
        }

        if (spec.Type == "air")
        {
            GameObject pocket = new("LorviNex_Hazard_Luftblase");
            pocket.transform.SetParent(parent, false);
            pocket.transform.position = TerrainBuilder.Vec(spec.Pos);

            // The first size value is a diameter and is halved, so size [6] gives radius 3;
            // without a size the radius is 2 m.
            float radius = spec.Size != null && spec.Size.Length >= 1 ? spec.Size[0] * 0.5f : 2f;
            pocket.AddComponent<ForgeAirPocket>().Configure(radius);
            report.Info($"hazard 'Luftblase' bei {TerrainBuilder.Fmt(pocket.transform.position)}, Radius {radius:0.#} m.");
            return pocket;
        }

        if (spec.Type == "zone")
        {
            GameObject go = new("LorviNex_Hazard_Effektzone");
            go.transform.SetParent(parent, false);
            // Only the yaw is applied, the same rotation WorldOutline uses, so the box and the
            // outline stay aligned.
            go.transform.SetPositionAndRotation(TerrainBuilder.Vec(spec.Pos), YawOf(spec));

            ForgeEffectZone zone = go.AddComponent<ForgeEffectZone>();
            ApplyZoneShape(zone, spec);
            // A missing effects list becomes an empty one, so the Count in the report below always
            // has a list to read.
            zone.Effects = spec.Effects ?? new System.Collections.Generic.List<EffectSpec>();
            zone.RegisterPlanet();
            zone.Music = spec.Music != null && spec.Music.HasTrack ? spec.Music : null;
            zone.Label = string.IsNullOrWhiteSpace(spec.Group) ? "Effektzone" : spec.Group;
            if (zone.Music != null)
                report.Info($"hazard 'Effektzone': Musik '{zone.Music.Track}' "
                          + $"({(zone.Music.Loop ? "wiederholt" : "einmal je Betreten")}).");
            report.Info($"hazard 'Effektzone' bei {TerrainBuilder.Fmt(go.transform.position)}, "
                      + (zone.Sphere ? $"Kugel mit Radius {zone.Radius:0.#} m" : $"{zone.Size.x:0} × {zone.Size.y:0} × {zone.Size.z:0} m")
                      + $", {zone.Effects.Count} Effekt(e)"
                      + (zone.Outline != null ? ", mit Grundriss." : "."));
            // The Length >= 6 check matches WorldOutline's minimum of three points; ApplyZoneShape
            // has already set a sphere's Outline to null.
            if (zone.Sphere && spec.Outline is { Length: >= 6 })
                report.Info("hazard 'Effektzone': Kugel – der Grundriss (outline) gilt nicht.");
            return go;
        }

        if (spec.Type == "wall")
        {
            GameObject go = new("LorviNex_Hazard_Sperrwand");
            go.transform.SetParent(parent, false);
            // Unlike the effect zone, the wall takes the full Euler rotation from spec.Rot, not
            // only the yaw.
            go.transform.SetPositionAndRotation(TerrainBuilder.Vec(spec.Pos),
                                                Quaternion.Euler(TerrainBuilder.Vec(spec.Rot)));

            // Die Wand übernimmt die Optik der Nebelwand aus dem Katalog, sonst eine schlichte Fläche.
            GameObject plane;
            // Catalog templates are kept inactive, so the clone is activated explicitly after
            // PrepareClone; without a template, a primitive plane is used.
            if (HazardCatalog.TryGet("Sperrwand", out HazardCatalog.Entry catalog) && catalog.Template != null)
            {
                plane = Object.Instantiate(catalog.Template, go.transform);
                LorviNex.Net.NetViews.PrepareClone(plane);
                plane.SetActive(true);
            }
            else
            {
                plane = GameObject.CreatePrimitive(PrimitiveType.Plane);
                plane.transform.SetParent(go.transform, false);
            }
            plane.name = "Wand";
            LiveIds(plane);
            plane.transform.localPosition = Vector3.zero;
            // The same fixed 285° tilt about X is applied to both the template clone and the
            // primitive plane.
            plane.transform.localRotation = Quaternion.Euler(285f, 0f, 0f);

            // An existing BoxCollider on the plane is reused. Its 10×10 footprint in the plane's
            // local space matches Unity's 10-unit primitive plane, and it gets a fixed 0.6
            // thickness.
            BoxCollider wall = plane.GetComponent<BoxCollider>() ?? plane.AddComponent<BoxCollider>();
            wall.center = Vector3.zero;
            wall.size = new Vector3(10f, 0.6f, 10f);

            ForgeFogWall forged = go.AddComponent<ForgeFogWall>();
            forged.Plane = plane.transform;
            forged.ActiveIn = spec.ActiveIn;
            forged.Invisible = spec.Visible == false;

            // Two size values are enough here; without them the wall is 60×40×2.
            Vector3 wallSize = spec.Size != null && spec.Size.Length >= 2
                ? TerrainBuilder.Vec(spec.Size)
                : new Vector3(60f, 40f, 2f);
            forged.SetSize(wallSize);

            report.Info($"hazard 'Sperrwand' bei {TerrainBuilder.Fmt(go.transform.position)}, "
                      + $"{wallSize.x:0} × {wallSize.y:0} m, "
                      + (spec.ActiveIn >= 0 ? $"sperrt in Segment {spec.ActiveIn + 1}." : "immer.")
                      + (spec.Visible == false ? " Im Spiel unsichtbar." : ""));
            return go;
        }

        if (spec.Type == "heat")
        {
            GameObject go = new("LorviNex_Hazard_Sonnenhitze");
            go.transform.SetParent(parent, false);
            go.transform.position = TerrainBuilder.Vec(spec.Pos);

            Vector3 box = spec.Size != null && spec.Size.Length >= 3
                ? TerrainBuilder.Vec(spec.Size)
                : new Vector3(300f, 200f, 300f);

            ForgeSunHeat forged = go.AddComponent<ForgeSunHeat>();
            forged.Area = new Bounds(go.transform.position, box);
            forged.Outline = WorldOutline(spec);
            // Rate and Amount override the component's own values only when positive; zero or
            // negative keeps its defaults.
            if (spec.Rate > 0f)   forged.Rate   = spec.Rate;
            if (spec.Amount > 0f) forged.Amount = spec.Amount;

            report.Info($"hazard 'Sonnenhitze' bei {TerrainBuilder.Fmt(go.transform.position)}, "
                      + $"{box.x:0} × {box.y:0} × {box.z:0} m, alle {forged.Rate:0.##} s um {forged.Amount:0.###} "
                      + "(nur in der Sonne – Fels, Dach, Sonnenschirm und Gleiter schatten ab).");
            return go;
        }

        // Every type not handled above is treated as a catalog template name, looked up
        // case-insensitively.
        if (!HazardCatalog.TryGet(spec.Template, out HazardCatalog.Entry entry))
        {
            report.Warn($"hazard '{spec.Template}' gibt es nicht im Gefahren-Katalog ({HazardCatalog.Count} Vorlagen).");
            return null;
        }

        Vector3 pos = TerrainBuilder.Vec(spec.Pos);
        Quaternion rot = Quaternion.Euler(TerrainBuilder.Vec(spec.Rot));

        // The template is stored inactive, so the clone stays inactive until all sizes and shapes
        // are set and it is activated further down.
        GameObject go2 = Object.Instantiate(entry.Template, pos, rot, parent);
        go2.name = "LorviNex_Hazard_" + spec.Template;
        LorviNex.Net.NetViews.PrepareClone(go2);

        // Without three size values the entry's DefaultSize from the catalog is used.
        Vector3 size = spec.Size != null && spec.Size.Length >= 3
            ? TerrainBuilder.Vec(spec.Size)
            : entry.DefaultSize;

        // Stürme bekommen ihren Kasten um den Ankerpunkt.
        foreach (WindChillZone wind in go2.GetComponentsInChildren<WindChillZone>(true))
            wind.windZoneBounds = new Bounds(pos, size);

        // Tornado detection only checks the clone's root object, not its children.
        bool tornado = go2.GetComponent<TornadoSpawner>() != null;
        if (tornado)
            go2.AddComponent<ForgeTornadoArea>().From(spec, size);

        Peak.StatusFieldBounds[] fields = go2.GetComponentsInChildren<Peak.StatusFieldBounds>(true);
        foreach (Peak.StatusFieldBounds field in fields)
            field.size = size;

        // Beim Tornado gilt kein Grundriss.
        float[] outline = tornado ? null : WorldOutline(spec);
        if (outline != null)
        {
            // Bei Statusfeldern liegt der Kasten um eine halbe Höhe tiefer.
            bool floats = fields.Length > 0;
            // For status fields the box center moves down by half the height, so the anchor is the
            // top face: pos.y 100 with height 80 gives center 60 and spans 20 to 100.
            Bounds full = floats
                ? new Bounds(pos - Vector3.up * (size.y * 0.5f), size)
                : new Bounds(pos, size);

            ForgeZoneShape shape = go2.AddComponent<ForgeZoneShape>();
            shape.Outline = outline;
            shape.Full = full;
        }

        // IDs are assigned and the clone activated last, after every component on it has been
        // configured.
        LiveIds(go2);
        go2.SetActive(true);

        report.Info($"hazard '{spec.Template}' bei {TerrainBuilder.Fmt(pos)}, Zone {size.x:0} × {size.y:0} × {size.z:0} m"
                  + (outline != null ? ", mit Grundriss." : "."));
        return go2;
    }

    /// <summary>Eine Effektzone mit der Form „sphere“ ist eine Kugel.</summary>
    internal static bool IsSphereZone(HazardSpec spec)
        => spec != null && spec.Type == "zone"
           && string.Equals(spec.Shape, "sphere", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Die Kugel kommt als Durchmesser im ersten Wert von `size`.</summary>
    internal static float SphereDiameter(HazardSpec spec)
        => Mathf.Max(0.5f, spec?.Size is { Length: >= 1 } s && s[0] > 0 ? s[0] : 60f);

    /// <summary>Eine Kugel bekommt keinen Grundriss; alles andere wird Box mit Umriss.</summary>
    internal static void ApplyZoneShape(ForgeEffectZone zone, HazardSpec spec)
    {
        // A zone is a sphere only for type "zone" with shape "sphere" in any letter case.
        zone.Sphere = IsSphereZone(spec);
        if (zone.Sphere)
        {
            // The sphere's Size holds the diameter on all axes. SphereDiameter returns 60 when no
            // positive first value exists, and at least 0.5, so size [0.2] gives 0.5 and size [-3]
            // gives 60.
            zone.Size = Vector3.one * SphereDiameter(spec);
            zone.Outline = null;
        }
        else
        {
            // The box default of 60×30×60 equals the catalog's Effektzone DefaultSize.
            zone.Size = spec.Size != null && spec.Size.Length >= 3
                ? TerrainBuilder.Vec(spec.Size)
                : new Vector3(60f, 30f, 60f);
            zone.Outline = WorldOutline(spec);
        }
    }

    /// <summary>
    /// Der Grundriss als x,z-Paare in Weltmetern:
    /// gedreht um die Gierachse der Gefahr, gesetzt am Ankerpunkt.
    /// </summary>
    internal static float[] WorldOutline(LorviNex.Format.HazardSpec spec)
    {
        // Fewer than six values, meaning fewer than three x,z points, yield no outline at all.
        if (spec?.Outline == null || spec.Outline.Length < 6)
            return null;

        Vector3 anchor = TerrainBuilder.Vec(spec.Pos);
        Quaternion rot = YawOf(spec);

        // An odd trailing value is dropped: seven values give a six-value array.
        float[] world = new float[spec.Outline.Length - spec.Outline.Length % 2];
        for (int i = 0; i + 1 < world.Length; i += 2)
        {
            // Each local point is yawed and then offset by the anchor. With yaw 90 the point (10,
            // 0) turns to (0, -10), and with anchor x 100, z 50 it ends at (100, 40).
            Vector3 p = rot * new Vector3(spec.Outline[i], 0f, spec.Outline[i + 1]);
            world[i] = anchor.x + p.x;
            world[i + 1] = anchor.z + p.z;
        }
        return world;
    }

    /// <summary>
    /// The yaw is the second Rot value; with fewer than two values the yaw is 0.
    /// </summary>
    internal static Quaternion YawOf(LorviNex.Format.HazardSpec spec)
        => Quaternion.Euler(0f, spec?.Rot is { Length: > 1 } r ? r[1] : 0f, 0f);

    /// <summary>
    /// Vergibt Netzwerk-IDs, solange nicht im Weltbau gebaut wird.
    /// </summary>
    private static void LiveIds(GameObject go)
    {
        // While the world is being built, no live network IDs are handed out.
        if (!LorviNex.Generation.RuntimeGenerator.InBuild)
            LorviNex.Net.NetViews.AssignLive(go);
    }
}
