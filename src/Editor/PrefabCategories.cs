using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Build.Models;
using UnityEngine;

namespace LorviNex.Editor;

/// <summary>
/// Sorts prefab names into the categories of the <see cref="ItemPalette"/> tabs:
/// fixed lookup for the ones we know, name rules for the large rock/flora/decoration catalog.
/// Results are cached per name, invalidated when the catalog is reloaded.
/// </summary>
internal static class PrefabCategories
{
    private static System.Text.RegularExpressions.Regex[][] _ruleRegexes;

    /// <summary>
    /// Display name in the current UI language.
    /// </summary>
    internal static string Display(string category) => DisplayIn(category, Loc.En);

    /// <summary>Display name in the given language. The internal key is always German.</summary>
    internal static string DisplayIn(string category, bool english)
    {
        // German text is returned for these two keys because their display wording differs from
        // the internal key; every other key is its own German display name.
        if (!english && category == Gegner) return "Kreaturen des Spiels";
        if (!english && category == Figuren) return "Figuren zum Hinstellen (animiert)";
        // A null or empty category is returned unchanged in both languages, so callers get back
        // exactly what they passed in.
        if (!english || string.IsNullOrEmpty(category)) return category;
        return category switch
        {
            "Felsmassen" => "Rock masses & caves",
            "Spielmodus" => "Game mode",
            Formen => "Basic shapes",
            Modelle => "Custom models",
            EigeneFelsen => "Custom rocks",
            Figuren => "Figures to place (animated)",
            Assets => "Custom assets",
            Insel => "Island blocks",
            Felsen => "Rocks",
            Formationen => "Rock formations",
            Baeume => "Trees & trunks",
            Pflanzen => "Plants & bushes",
            Ranken => "Vines & moss",
            Pilze => "Mushrooms",
            Wege => "Paths & bridges",
            Bauwerke => "Buildings & ruins",
            Beute => "Loot & spawners",
            Gegenstaende => "Items",
            Lagerfeuer => "Campfires & game flow",
            Licht => "Light & water",
            Gegner => "Game creatures",
            Fallen => "Traps & hazards",
            Gift => "Poison plants & thorns",
            Sonstiges => "Other",
            Gelaende => "Terrain",
            Streu => "Scatter boxes",
            Flaechen => "Areas",
            Spawner => "Spawners",
            Kisten => "Crates",
            Werfer => "Emitters",
            GefahrenWetter => "Hazards & weather",
            _ => category,
        };
    }

    /// <summary>
    /// Built lazily on first use, one regex array per rule, in the same index order as Rules, so
    /// rxs[i] always belongs to Rules[i].
    /// </summary>
    private static System.Text.RegularExpressions.Regex[][] RuleRegexes
        => _ruleRegexes ??= Rules.Select(r => r.Patterns.Select(p => new System.Text.RegularExpressions.Regex(p)).ToArray()).ToArray();

    /// <summary>
    /// Never returns null: an empty name maps to Sonstiges, and every other name gets the result of
    /// Classify, which always ends in some category.
    /// </summary>
    internal static string Of(string name)
    {
        if (string.IsNullOrEmpty(name)) return Sonstiges;
        // Cache lookup ignores case, so "Rock_A" and "rock_a" share one entry, and the first
        // spelling seen decides the result for both.
        if (Cache.TryGetValue(name, out string known)) return known;
        string result = Classify(name);
        Cache[name] = result;
        return result;
    }

    /// <summary>
    /// Call this after the catalog is reloaded. BiomeFit caches results that were built from Of, so
    /// clearing only this cache would leave biome tags based on the old categories.
    /// </summary>
    internal static void Invalidate()
    {
        Cache.Clear();
        // The biome fit of the name rules and the scatter presets keep their own caches.
        BiomeFit.Invalidate();
        ScatterPresets.Invalidate();
    }

    /// <summary>
    /// Order matters: editor-built instruments first, then the fixed Exact table, then components
    /// of the loaded prefab, then name rules, and finally component fallbacks. The first hit wins.
    /// </summary>
    private static string Classify(string name)
    {
        if (LorviNex.Build.Primitives.IsPrimitive(name)) return Formen;
        if (CustomRocks.IsCustom(name)) return EigeneFelsen;

        if (ModelLibrary.IsModel(name))
            return ModelLibrary.Find(name)?.Figure == true ? Figuren : Modelle;
        if (AssetLibrary.IsAsset(name)) return Assets;
        if (SceneTemplates.IsScene(name)) return Insel;
        // Exact is checked before the name rules so that listed names stay where they are put here
        // even when a pattern would match them. For example, "Rock_Plat" goes to Wege, not Felsen.
        if (Exact.TryGetValue(name, out string exact)) return exact;

        // go is declared here by the out parameter and stays in scope for the fallback further
        // down. When TryGet fails, go may be null, and that fallback checks for it.
        if (LorviNex.Build.PrefabCatalog.TryGet(name, out GameObject go) && go != null)
        {
            if (go.GetComponent<Campfire>() != null || go.GetComponent<RespawnChest>() != null)
                return Lagerfeuer;
            // Luggage is searched for in inactive children too, so a container whose visual is
            // switched off still lands in Beute.
            if (go.GetComponentInChildren<Luggage>(true) != null) return Beute;
            // Only the root object is checked here. An Item buried in a child is caught later,
            // after the name rules.
            if (go.GetComponent<Item>() != null) return Gegenstaende;
            if (go.GetComponentInChildren<Peak.SpikeRoller>(true) != null
                || go.GetComponentInChildren<SwingingAxe>(true) != null
                || go.GetComponentInChildren<Peak.SpikeTrap>(true) != null)
                return Fallen;
        }

        // The patterns are written in lower case and assume lower-case input; anchors like
        // "^spike$" match only the whole lowered name.
        string lower = name.ToLowerInvariant();
        var rxs = RuleRegexes;
        // Rules are tried in array order, and within a rule its patterns in order. The first
        // matching rule decides, so placing "mushroom tree" under Baeume ahead of Pilze keeps
        // giant mushroom trees out of the Pilze group.
        for (int i = 0; i < Rules.Length; i++)
            foreach (var rx in rxs[i])
                if (rx.IsMatch(lower)) return Rules[i].Category;

        // Runs only when no name rule matched. A nested Item or a light without colliders then
        // still gets a category instead of Sonstiges.
        if (go != null)
        {
            if (go.GetComponentInChildren<Item>(true) != null) return Gegenstaende;
            // A light without any collider is a decoration.
            if (go.GetComponentInChildren<Light>(true) != null
                && go.GetComponentInChildren<Collider>(true) == null) return Licht;
        }
        return Sonstiges;
    }

    /// <summary>
    /// Names sorted into groups by search term — and, for the biome chip, cut down to
    /// the ones that fit that biome. In a biome, the names native to it come first in
    /// each group, the rest of the family is appended behind them.
    /// </summary>
    internal static Dictionary<string, List<string>> Grouped(string search, string biome = null)
    {
        // Every tab in Order gets a list, even an empty one, so callers can index groups by any
        // Order entry without a missing-key check.
        var groups = new Dictionary<string, List<string>>();
        foreach (string cat in Order) groups[cat] = new List<string>();
        // Names not native to the open biome, appended behind their family.
        var nativeGroups = new Dictionary<string, List<string>>();
        foreach (string cat in Order) nativeGroups[cat] = new List<string>();
        // With no biome given, nothing is split off: every name goes into groups, and nativeGroups
        // stay empty.
        bool inBiome = !string.IsNullOrEmpty(biome);

        foreach (string n in LorviNex.Build.PrefabCatalog.Names)
        {
            // The search filter is an ordinal, case-insensitive substring test. For example,
            // "pine" matches "Snow_Pine_03".
            if (!string.IsNullOrEmpty(search)
                && n.IndexOf(search, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
            if (!LorviNex.Build.PrefabCatalog.InBiome(n, biome)) continue;
            (inBiome && !LorviNex.Build.PrefabCatalog.IsNative(n, biome)
                ? nativeGroups : groups)[Of(n)].Add(n);
        }
        foreach (string cat in Order)
        {
            groups[cat].Sort(System.StringComparer.OrdinalIgnoreCase);
            nativeGroups[cat].Sort(System.StringComparer.OrdinalIgnoreCase);
            // Each half is sorted on its own first, so the native names lead alphabetically and
            // the non-native ones follow, also in alphabetical order.
            groups[cat].AddRange(nativeGroups[cat]);
        }
        return groups;
    }

    // Display order of the tabs.
    internal static readonly string[] Order =
    {
        Formen, EigeneFelsen, Figuren, Modelle, Assets, Insel,
        Felsen, Formationen, Baeume, Pflanzen, Ranken, Pilze, Wege, Bauwerke,
        Beute, Gegenstaende, Lagerfeuer, Licht, Gegner, Fallen, Gift, Sonstiges,
    };

    /// <summary>
    /// Categories that offer "Streuen" in their context menu.
    /// </summary>
    internal static readonly string[] Scatterable =
    {
        Felsen, Formationen, Baeume, Pflanzen, Ranken, Pilze,
        Beute, Gift,
    };

    internal const string Formen = "Grundformen";
    internal const string Modelle = "Eigene Modelle";
    internal const string Assets = "Eigene Assets";
    internal const string Insel = "Insel-Bausteine";
    internal const string EigeneFelsen = "Eigene Felsen";
    internal const string Figuren = "Eigene Figuren (animiert)";
    internal const string Felsen = "Felsen";
    internal const string Formationen = "Felsformationen";
    internal const string Baeume = "Bäume & Stämme";
    internal const string Pflanzen = "Pflanzen & Büsche";
    internal const string Ranken = "Ranken & Moos";
    internal const string Pilze = "Pilze";
    internal const string Wege = "Wege & Brücken";
    internal const string Bauwerke = "Bauwerke & Ruinen";
    internal const string Beute = "Beute & Spawner";
    internal const string Gegenstaende = "Gegenstände";
    internal const string Lagerfeuer = "Lagerfeuer & Spielfluss";
    internal const string Licht = "Licht & Wasser";
    internal const string Gegner = "Gegner & Tiere";
    internal const string Fallen = "Fallen & Gefahren";
    internal const string Gift = "Giftpflanzen & Dornen";
    internal const string Sonstiges = "Sonstiges";

    // Gelände and Flächen are hand-built editing instruments (exactly like Modelle/
    // Assets/Insel) — not names from the catalog, therefore no rules: Classify can never
    // fall into them, they only appear when the instrument draws them themselves.
    internal const string Gelaende = "Gelände";
    /// <summary>
    /// These instrument keys have English names in DisplayIn but are left out of Order, so Grouped
    /// never builds tabs for them.
    /// </summary>
    internal const string Flaechen = "Flächen";
    internal const string Streu = "Streuflächen";
    internal const string GefahrenWetter = "Gefahren & Wetter";
    internal const string Werfer = "Werfer";
    /// <summary>Richtungs-Kisten von Gelände → Stufung — gelegt wie Baustein.</summary>
    internal const string Kisten = "Kisten";

    /// <summary>Director-Spawner von Gelände → Spawnbereiche — gelegt wie Feder/Symbol.</summary>
    internal const string Spawner = "Spawner";

    // Fixed assignments for names the rules would put elsewhere.
    private static readonly Dictionary<string, string> Exact = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["Rock_Hold2"] = Wege, ["Rock_Plat"] = Wege, ["Rock_Platform"] = Wege,
        ["Tree Platform"] = Wege, ["RopeAnchorWithRope"] = Wege,
        ["Petrify Crystal Bridge"] = Wege, ["ScoutCannon_Placed"] = Wege,
        ["Pillar"] = Formationen, ["Spire"] = Formationen, ["CliffPillar"] = Formationen,
        ["Petrify Crystal 1"] = Formationen,
        ["Frozen Scout"] = Bauwerke, ["Frozen Scout Point"] = Bauwerke,
        ["Plane"] = Bauwerke, ["crashed plane void"] = Bauwerke,
        ["Scorpion"] = Gegner, ["Beehive"] = Fallen,
        ["TempGloomWall"] = Fallen, ["TempGloomWall 1"] = Fallen,
        ["Oasis"] = Licht, ["Onsen"] = Licht, ["MirageOasis"] = Licht,
        ["Static Torch Spawnable"] = Licht, ["lilypad"] = Licht,
        ["BounceShroom"] = Pilze,
        ["CloudFungus"] = Pilze, ["HealingPuffShroom"] = Pilze, ["ShelfShroom"] = Pilze,
        ["WarpFungus"] = Pilze,
        ["RespawnChest"] = Lagerfeuer, ["CampfireFoodSpawner"] = Lagerfeuer,
    };

    /// <summary>Name rules in priority order (first match wins), regex alternatives.</summary>
    private static readonly (string Category, string[] Patterns)[] Rules =
    {
        (Lagerfeuer, new[] { "^campfire", "respawnchest", "signpost" }),
        (Fallen, new[] { "arrow shooter", "spiketrap", "moving saw", "geyser", "jellyfish",
            "icicle", "antisphere", "^spike$", "spikes", "^spinner", "pendelkugel",
            "bodenstacheln", "spikeroller", "swingingaxe", "lavariver", "central tower r",
            "spike ball", "gloomwall", "beehive" }),
        (Licht, new[] { "^cavelight", "lavalight", "\\slight$", "waterfall", "oasis", "onsen",
            "^lilypad$", "static torch" }),
        (Beute, new[] { "^luggage", "mirageluggage", "spawner", "spawn$", "berrybush" }),
        (Gift, new[] { "poisonivy", "sharpplant", "thorns", "venusflytrap", "flashplant",
            "spore cloud", "sporemushroomexplo", "lavavine" }),
        (Gegner, new[] { "antlion", "beetle", "spider", "looker", "^dolo", "^urch",
            "capybara", "eggnest", "scorpion", "zombie" }),
        (Wege, new[] { "bridge", "ladder", "stair", "chain", "platform", "rock_plat",
            "ropeanchor", "rock_hold" }),
        (Formationen, new[] { "basalt", "pillar", "^spire$", "rock_wall", "rock_ring",
            "rock_snake", "rock_longpillar", "petrify crystal", "cliffpillar", "lavapillar" }),
        (Baeume, new[] { "redwood", "palmtree", "gianttree", "willow", "pine", "deadtree",
            "mangrove", "mushroom tree", "driftwood", "trunk" }),
        (Felsen, new[] { "^rock(?!et)", "_rock", "rockcold", "rockfinal", "^bl_", "snowpile" }),
        (Pilze, new[] { "mushroom", "shroom", "fungus", "fungi" }),
        (Ranken, new[] { "vine", "moss", "hanging" }),
        (Pflanzen, new[] { "fern", "jungle_", "cactus", "cattail", "reed", "shrub", "horsetail",
            "wildflower", "roots", "venusleaves", "aleo", "monstera", "banana", "weed", "tiny",
            "flower" }),
        (Bauwerke, new[] { "temple", "fence", "tower", "^post$", "statue", "mineshaft",
            "cave safe", "plane", "brick", "floor", "prop knight", "prop pawn", "prop rook",
            "frozen scout", "belltower" }),
        (Gegenstaende, new[] { "backpack", "pickaxe", "climbingspike", "^shell " }),
    };

    /// <summary>
    /// Keyed without regard to case, the same way as Exact, so a name written with different case
    /// still finds its cached or fixed category.
    /// </summary>
    private static readonly Dictionary<string, string> Cache = new(System.StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Biome fit of the name rules: many families only belong to some biomes of the peak.
/// For every name a rule lists, the biomes it fits; the biome chip filters the picker
/// with it against the open map.
/// </summary>
internal static class BiomeFit
{
    private static System.Text.RegularExpressions.Regex[] _ruleRegexes;
    private static System.Text.RegularExpressions.Regex[] RuleRegexes
        => _ruleRegexes ??= Rules.Select(r => new System.Text.RegularExpressions.Regex(r.Pattern)).ToArray();

    /// <summary>
    /// Biomes of the game that a family can be placed in.
    /// </summary>
    internal static readonly string[] GameBiomes = { "Shore", "Tropics", "Roots", "Alpine", "Mesa", "Volcano", "Swamp" };

    // Order = priority of the matching, first hit wins. Only markedly biome-bound
    // families; without a hit a name gets no extra biomes.
    private static readonly (string Pattern, string[] Biomes)[] Rules =
    {
        (@"^lava|magma",                                 new[] { "Volcano" }),
        (@"petrif",                                      new[] { "Volcano", "Mesa", "Alpine" }),
        (@"^ice_|icevine|icicle|rockcold|snowpile",      new[] { "Alpine" }),
        (@"antlion",                                     new[] { "Mesa", "Shore" }),
        (@"scorpion",                                    new[] { "Mesa", "Volcano" }),
        (@"cactus|tumbleweed",                           new[] { "Mesa", "Volcano" }),
        (@"mirage",                                      new[] { "Mesa" }),
        (@"^mineshaft",                                  new[] { "Mesa", "Alpine", "Roots" }),
        (@"palmtree",                                    new[] { "Shore", "Tropics", "Mesa" }),
        (@"mangrove",                                    new[] { "Swamp", "Shore", "Tropics" }),
        (@"willow|gianttree",                            new[] { "Tropics", "Roots", "Swamp", "Shore" }),
        (@"redwood",                                   new[] { "Roots", "Tropics", "Alpine", "Swamp" }),
        (@"mushroom tree",                               new[] { "Roots", "Swamp" }),
        (@"basalt",                                      new[] { "Shore", "Swamp", "Volcano", "Tropics", "Roots" }),
        (@"fern|jungle_|monstera|aleo|banana|forest roots|sporefungus|moss|junglevine|swampvine|venus|shroom|fungus|mushroom",
                                                         new[] { "Tropics", "Roots", "Swamp", "Shore" }),
        (@"cattail|reed|lilypad",                        new[] { "Swamp", "Shore", "Tropics" }),
        (@"driftwood",                                   new[] { "Shore", "Swamp", "Tropics", "Mesa" }),
        (@"wildflower",                                  new[] { "Tropics", "Shore", "Roots", "Mesa", "Swamp", "Volcano" }),
        (@"oasis",                                       new[] { "Mesa", "Shore", "Tropics" }),
        (@"onsen",                                       new[] { "Alpine", "Volcano", "Roots" }),
        (@"waterfall",                                   new[] { "Tropics", "Roots", "Alpine", "Swamp", "Shore" }),
        (@"temple|^floor|fence|belltower|central tower|loose brick|^post$|statue|prop knight|prop pawn|prop rook",
                                                         new[] { "Swamp", "Tropics", "Roots", "Mesa" }),
        (@"dolo|urch|jellyfish|shell",                   new[] { "Shore", "Swamp", "Tropics" }),
        (@"beetle|spider",                               new[] { "Roots", "Tropics", "Swamp", "Mesa" }),
        (@"poisonivy|sharpplant|thorns|flytrap|sporemushroomexplo|spore cloud",
                                                         new[] { "Tropics", "Roots", "Swamp" }),
        (@"flashplant",                                  new[] { "Alpine", "Roots", "Swamp" }),
        (@"geyser",                                      new[] { "Alpine", "Volcano", "Swamp" }),
        (@"^spike$",                                     new[] { "Alpine", "Volcano", "Mesa" }),
        (@"eggnest",                                     new[] { "Volcano", "Alpine", "Mesa" }),
    };

    /// <summary>
    /// Categories whose names fit every biome when no rule matches them.
    /// </summary>
    private static readonly HashSet<string> Everywhere = new()
    {
        "Felsen", "Felsformationen", "Wege & Brücken", "Bauwerke & Ruinen",
        "Beute & Spawner", "Lagerfeuer & Spielfluss", "Licht & Wasser",
        "Fallen & Gefahren", "Gegner & Tiere",
    };

    /// <summary>
    /// Called from PrefabCategories.Invalidate, because results here depend on PrefabCategories.Of.
    /// </summary>
    internal static void Invalidate() => Cache.Clear();

    /// <summary>
    /// Biome tags of a name, beyond the ones its own prefab brings
    /// (<see cref="PrefabCatalog.Biomes"/>) and beyond the mapped native set
    /// (<see cref="PrefabCatalog.Natives"/>): name rules of families the game carries but
    /// does not tag (grass, gas geysers, ...) and the everywhere blanket of families that
    /// live in every biome. Empty when no rule or blanket applies.
    /// </summary>
    internal static HashSet<string> Extra(string name)
    {
        // Callers get the cached set itself, so changing the returned set would change what later
        // calls return for that name.
        if (Cache.TryGetValue(name, out var known)) return known;

        var result = new HashSet<string>();
        // Grundformen / Eigene Felsen / Modelle / Figuren / Assets / Insel are hand-built
        // instruments and items are not bound to a biome — they get no extra tags.
        string category = PrefabCategories.Of(name);
        // Editor instruments and items return an empty set before any name rule is tried. For
        // example, a custom rock named "lava_x" never gets tagged Volcano.
        if (category is PrefabCategories.Formen or PrefabCategories.EigeneFelsen
            or PrefabCategories.Modelle or PrefabCategories.Figuren or PrefabCategories.Assets
            or PrefabCategories.Insel
            || category == PrefabCategories.Gegenstaende)
        {
            Cache[name] = result;
            return result;
        }
        string lower = name.ToLowerInvariant();
        string[] biomes = null;
        var rxs = RuleRegexes;
        // Only the first matching rule is used. For example, "lavapillar" hits "^lava" and gets
        // only Volcano, never the basalt list.
        for (int i = 0; i < Rules.Length; i++)
            if (rxs[i].IsMatch(lower)) { biomes = Rules[i].Biomes; break; }
        // The everywhere blanket applies only when no rule matched. A scorpion in Gegner therefore
        // keeps Mesa and Volcano and does not get all seven biomes.
        if (biomes == null && Everywhere.Contains(category)) biomes = GameBiomes;
        if (biomes != null) foreach (string b in biomes) result.Add(b);

        Cache[name] = result;
        return result;
    }

    private static readonly Dictionary<string, HashSet<string>> Cache = new(System.StringComparer.OrdinalIgnoreCase);
}
