/*
 * Keeps a case-insensitive table of hazards that HazardBuilder can place, each with a kind, a
 * default size, a biome label and an optional inactive template. Rebuild empties the table and the
 * template container under the MapHandler. It then clones scene wind zones, gloom fields and
 * tornado spawners into that container. Finally it adds fixed custom entries that have no
 * template, except the barrier wall, which borrows a fog wall plane if one exists. Add numbers
 * duplicate names so every key is unique. Display and DisplayBiome turn names into readable
 * labels, translated when Loc.En is set.
 */
using Peak;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Build;

/// <summary>
/// Gefahren zum Einsetzen: Vorlagen aus der Szene – Sturm, Dunstnebel, Tornado – und
/// eigene Gefahren ohne Vorlage.
/// </summary>
internal static class HazardCatalog
{
    /// <summary>
    /// One placeable hazard. Template stays null for custom kinds that HazardBuilder builds from
    /// code.
    /// </summary>
    internal sealed class Entry
    {
        internal string Name;
        internal string Kind; // wind | gloom | tornado | zone | heat | wall | teleport | water | lava | air | river | lavaflow
        internal GameObject Template;
        internal Vector3 DefaultSize;
        internal string Biome;
    }

    /// <summary>
    /// Keys are matched ignoring case, so TryGet("sperrwand") finds "Sperrwand".
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Entry> ByName
        = new(System.StringComparer.OrdinalIgnoreCase);

    internal static System.Collections.Generic.IEnumerable<Entry> All => ByName.Values;
    internal static int Count => ByName.Count;

    /// <summary>
    /// Without a MapHandler the table stays empty, and every lookup fails until the next successful
    /// Rebuild.
    /// </summary>
    internal static void Rebuild()
    {
        ByName.Clear();

        GameObject container = Container();
        if (container == null)
            return;

        // Alte Vorlagen verwerfen; die Szene kann sich je Karte ändern.
        for (int i = container.transform.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(container.transform.GetChild(i).gameObject);

        // Auch inaktive Objekte der Szene einbeziehen.
        foreach (WindChillZone zone in MarkerOverrides.Sorted(
                 Object.FindObjectsByType<WindChillZone>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None)))
        {
            // Wind zones that do not sit under any Biome are not offered as templates.
            if (zone.GetComponentInParent<Biome>(true) == null)
                continue;

            string biome = BiomeOf(zone.transform);
            string name = "Windsturm";

            // Der Name richtet sich nach der Sturmoptik.
            StormVisual visual = zone.GetComponentInChildren<StormVisual>(true);
            if (visual != null)
                name = visual.stormType == StormVisual.StormType.Snow ? "Schneesturm"
                     : visual.stormType == StormVisual.StormType.Rain ? "Regensturm"
                     : "Windsturm";

            Entry entry = new()
            {
                Name = name + " (" + biome + ")",
                Kind = "wind",
                Biome = biome,
                DefaultSize = zone.windZoneBounds.size.sqrMagnitude > 1f
                    ? zone.windZoneBounds.size : new Vector3(200f, 200f, 200f),
                Template = Clone(zone.gameObject, container.transform),
            };
            Add(entry);
        }

        foreach (StatusFieldGloom gloom in MarkerOverrides.Sorted(
                 Object.FindObjectsByType<StatusFieldGloom>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None)))
        {
            // Gloom fields are accepted under either a Biome or the MapHandler; those only under
            // the MapHandler get the biome label "Insel".
            if (gloom.GetComponentInParent<Biome>(true) == null
                && gloom.GetComponentInParent<MapHandler>(true) == null)
                continue;
            // Objects already inside the template container are excluded, so stored templates are
            // never cloned again.
            if (gloom.transform.IsChildOf(container.transform))
                continue;

            string biome = BiomeOf(gloom.transform);
            Entry entry = new()
            {
                Name = "Dunstnebel (" + biome + ")",
                Kind = "gloom",
                Biome = biome,
                DefaultSize = gloom.size.sqrMagnitude > 1f ? gloom.size : new Vector3(200f, 80f, 200f),
                Template = Clone(gloom.gameObject, container.transform),
            };
            Add(entry);
        }

        foreach (TornadoSpawner spawner in MarkerOverrides.Sorted(
                 Object.FindObjectsByType<TornadoSpawner>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None)))
        {
            if (spawner.GetComponentInParent<Biome>(true) == null)
                continue;

            string biome = BiomeOf(spawner.transform);
            Entry entry = new()
            {
                Name = "Tornados (" + biome + ")",
                Kind = "tornado",
                Biome = biome,
                DefaultSize = new Vector3(120f, 60f, 120f),
                Template = Clone(spawner.gameObject, container.transform),
            };
            Add(entry);
        }

        // Eigene Gefahren ohne Vorlage aus der Szene.
        Add(new Entry { Name = "Effektzone", Kind = "zone", Biome = "Eigene",
                        DefaultSize = new Vector3(60f, 30f, 60f), Template = null });

        Add(new Entry { Name = "Sonnenhitze", Kind = "heat", Biome = "Eigene",
                        DefaultSize = new Vector3(300f, 200f, 300f), Template = null });

        // Die Sperrwand übernimmt, falls vorhanden, eine Nebelwand aus der Szene als Vorlage.
        GameObject firstPlane = null;
        // Stops at the first fog origin, in sorted order, that has a Fogwall_Next child, or else a
        // Fogwall_Prev child.
        foreach (FogSphereOrigin origin in MarkerOverrides.Sorted(
                 Object.FindObjectsByType<FogSphereOrigin>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None)))
        {
            Transform plane = origin.transform.Find("Fogwall_Next")
                           ?? origin.transform.Find("Fogwall_Prev");
            if (plane != null) { firstPlane = plane.gameObject; break; }
        }
        Add(new Entry
        {
            Name = "Sperrwand",
            Kind = "wall",
            Biome = "Eigene",
            DefaultSize = new Vector3(60f, 40f, 2f),
            Template = firstPlane != null ? Clone(firstPlane, container.transform) : null,
        });

        Add(new Entry { Name = "Teleporter", Kind = "teleport", Biome = "Eigene",
                        DefaultSize = new Vector3(6f, 6f, 6f), Template = null });
        Add(new Entry { Name = "Wasser", Kind = "water", Biome = "Eigene",
                        DefaultSize = new Vector3(40f, 12f, 40f), Template = null });
        Add(new Entry { Name = "Lava", Kind = "lava", Biome = "Eigene",
                        DefaultSize = new Vector3(40f, 6f, 40f), Template = null });
        Add(new Entry { Name = "Luftblase", Kind = "air", Biome = "Eigene",
                        DefaultSize = new Vector3(4f, 4f, 4f), Template = null });
        Add(new Entry { Name = "Wasserlauf", Kind = "river", Biome = "Eigene",
                        DefaultSize = new Vector3(3f, 3f, 3f), Template = null });
        Add(new Entry { Name = "Lavastrom", Kind = "lavaflow", Biome = "Eigene",
                        DefaultSize = new Vector3(3f, 3f, 3f), Template = null });

        Plugin.Log.LogInfo($"[Forge] Gefahren-Katalog: {ByName.Count} Vorlagen "
                         + $"({string.Join(", ", ByName.Keys)}).");
    }

    /// <summary>
    /// Duplicate names get a counter from 2: a second "Windsturm (Alpine)" becomes "Windsturm
    /// (Alpine) 2", a third "… 3". The template object is renamed to match the final key.
    /// </summary>
    private static void Add(Entry entry)
    {
        string name = entry.Name;
        int n = 2;
        while (ByName.ContainsKey(name))
            name = $"{entry.Name} {n++}";

        entry.Name = name;
        if (entry.Template != null)
            entry.Template.name = "Template_" + name;
        ByName[name] = entry;
    }

    private static string BiomeOf(Transform t)
    {
        Biome biome = t.GetComponentInParent<Biome>(true);
        // Objects with no Biome above them are labelled "Insel".
        return biome != null ? biome.biomeType.ToString() : "Insel";
    }

    /// <summary>Deaktiviert die Quelle, bevor geklont wird – sonst läuft der Klon
    /// beim Erzeugen an.</summary>
    private static GameObject Clone(GameObject source, Transform parent)
    {
        // The source's own active state is restored after cloning, while the clone is left
        // inactive until a builder activates its own copy.
        bool wasActive = source.activeSelf;
        source.SetActive(false);
        GameObject clone = Object.Instantiate(source, parent);
        source.SetActive(wasActive);
        clone.SetActive(false);
        LorviNex.Net.NetViews.PrepareClone(clone);
        return clone;
    }

    /// <summary>
    /// Reuses the container by name under globalParent, or under the map itself, so repeated
    /// rebuilds do not create new containers.
    /// </summary>
    private static GameObject Container()
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map == null)
            return null;

        Transform root = map.globalParent != null ? map.globalParent : map.transform;
        Transform existing = root.Find(CatalogContainer);
        if (existing != null)
            return existing.gameObject;

        GameObject go = new(CatalogContainer);
        go.transform.SetParent(root, false);
        // The container is created inactive, which keeps every template inside it out of play.
        go.SetActive(false);
        return go;
    }

    private const string CatalogContainer = "LorviNex_Templates";

    /// <summary>
    /// A null name is looked up as an empty string instead of reaching the dictionary as null.
    /// </summary>
    internal static bool TryGet(string name, out Entry entry) => ByName.TryGetValue(name ?? "", out entry);

    /// <summary>
    /// Der Biomname in Klammern, z. B. „Windsturm (Alpine)“.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex BiomeInName
        = new(@"\(([A-Za-z]+)\)");

    internal static string Display(string name)
    {
        if (string.IsNullOrEmpty(name))
            return name;

        // Der Biomname steht am Ende in Klammern – den machen wir lesbar.
        string local = BiomeInName.Replace(name, m => "(" + DisplayBiome(m.Groups[1].Value) + ")");
        if (!Loc.En)
            return local;

        // Die Vorlagennamen sind deutsch; im Englischen werden sie übersetzt.
        return local
            .Replace("Schneesturm", "Snowstorm")
            .Replace("Windsturm",   "Windstorm")
            .Replace("Regensturm",  "Rainstorm")
            .Replace("Dunstnebel",  "Gloom fog")
            .Replace("Effektzone",  "Effect zone")
            .Replace("Sonnenhitze", "Sun heat")
            .Replace("Sperrwand",   "Barrier wall")
            .Replace("Tornados",    "Tornadoes")
            .Replace("Eigene",      "Custom")
            .Replace("Wasserlauf",  "Stream")
            .Replace("Wasser",      "Water")
            .Replace("Luftblase",   "Air bubble");
    }

    /// <summary>
    /// Lesbarer Name eines Biomes: eigene und Insel-Einträge werden hier übersetzt,
    /// alle anderen über die Streu-Voreinstellungen.
    /// </summary>
    internal static string DisplayBiome(string biome)
    {
        // Only the two custom labels are translated here; any other biome name goes to
        // ScatterPresets.BiomeLabel.
        switch (biome)
        {
            case "Eigene": return Loc.Tr("Eigene", "Custom");
            case "Insel":  return Loc.Tr("Insel",  "Island");
        }
        return LorviNex.Editor.ScatterPresets.BiomeLabel(biome);
    }
}
