/*
 * Builds the editor's scatter presets: data records holding prefab names, count, area size, and
 * JSON modifier and constraint objects whose "type" names the PSM_/PSC_/ForgeFitSize step. Fixed
 * presets sit in All, and Empty is the fallback. Category presets are derived from the Plans table
 * and the prefab groups returned by PrefabCategories. They are built lazily in FromCategories and
 * cached until Invalidate clears them. Get, Everything and ForBiome are the lookups over both
 * sets, and Copy hands out deep copies of a modifier or constraint array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LorviNex.Editor
{
    // Kuratierter Katalog für die Szenerie. Die Sätze laufen im Spiel durch die PSM_/PSC_-Modifier und -Bedingungen.
    // Prefab-Namen sind Unity-Instanznamen (z.B. "HangBridge", "Jungle_Willow_Medium", "Fern").

    internal static class ScatterPresets
    {
        /// <summary>
        /// Static initializers run in textual order, so OnSlope and Tumble must stay above Plans
        /// and All; moved below them, those arrays would capture null. These instances are shared
        /// by several presets rather than created per preset.
        /// </summary>
        private static readonly JObject OnSlope = M("PSM_SetUpRotationToNormal", ("minEffect", 1f), ("maxEffect", 1f));
        /// <summary>
        /// With min 0 and max 1 the rotation range spans the modifier's full scale.
        /// </summary>
        private static readonly JObject Tumble = M("PSM_RandomRotation", ("minRotation", 0f), ("maxRotation", 1f)); // beliebige Orientierung am Boden
        /// <summary>
        /// Builds one JSON step object: "type" is written first, then each (key, value) pair in the
        /// order given, so a repeated key keeps its last value.
        /// </summary>
        private static JObject M(string type, params (string, object)[] fields)
        {
            var jo = new JObject { ["type"] = type };
            // JToken.FromObject turns the boxed float or string into a JSON value, so any
            // serializable value can be passed.
            foreach (var (k, val) in fields) jo[k] = JToken.FromObject(val);
            return jo;
        }
        /// <summary>
        /// A negative min and max shift the object along the surface normal; Sink(-0.3f, -1f)
        /// pushes rocks between 0.3 and 1 unit into the ground.
        /// </summary>
        private static JObject Sink(float min, float max) => M("PSM_NormalOffset", ("minOffset", min), ("maxOffset", max), ("randomPow", 1f));
        /// <summary>
        /// Fit and Cap write the same step type and differ only in the key, "size" for a target
        /// size and "maxSize" for an upper bound.
        /// </summary>
        private static JObject Fit(float meters) => M("ForgeFitSize", ("size", meters));      // auf Ziel-Meter bringen
        private static JObject Cap(float meters) => M("ForgeFitSize", ("maxSize", meters));    // nur deckeln

        /// <summary>
        /// Returns fresh deep clones so that editing the result cannot change the static JObjects
        /// shared between presets, such as Tumble or OnSlope.
        /// </summary>
        internal static List<JObject> Copy(JObject[] list)
        {
            var r = new List<JObject>();
            // A null array yields an empty list instead of throwing.
            foreach (var jo in list ?? Array.Empty<JObject>()) r.Add((JObject)jo.DeepClone());
            return r;
        }

        // Leere Szenerie + feste Vorlagen + die Sätze je Hauptkategorie und je Kategorie × Biom.

        internal static ScatterPreset Get(string id)
        {
            // A null or empty id, or "leer", returns the Empty preset without building the
            // category presets.
            if (string.IsNullOrEmpty(id) || id == Empty.Id) return Empty;
            // Fixed presets are matched first and case-sensitively; "rocks" finds the fixed entry,
            // while the derived rocks sets use ids like "cat_rocks".
            foreach (var p in All) if (p.Id == id) return p;
            // Sätze je Kategorie werden bei Bedarf erzeugt
            foreach (var p in FromCategories())
                if (string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) return p;
            // An unknown id falls back to Empty rather than null, so callers always get a usable
            // preset.
            return Empty;
        }

        /// <summary>
        /// Fixed presets come first, followed by the cached category presets, which are built on
        /// the first call.
        /// </summary>
        internal static IEnumerable<ScatterPreset> Everything() => All.Concat(FromCategories());

        /// <summary>
        /// Drops the cache so that the next FromCategories call regroups the prefabs, for example
        /// after the category data has changed.
        /// </summary>
        internal static void Invalidate() => _categoryPresets = null;

        /// <summary>
        /// Only plans whose category appears in PrefabCategories.Scatterable get per-biome
        /// variants; the others get only their "cat_" set.
        /// </summary>
        private static bool PerBiome(Plan p) =>
            Array.IndexOf(PrefabCategories.Scatterable, p.Category) >= 0;

        /// <summary>
        /// Turns a plan into a preset. The modifier order is the plan's Tilt steps, then either Fit
        /// or Cap, then random scale. The area is always 60 × 60, and the two constraints come from
        /// the plan's angles and distance.
        /// </summary>
        private static ScatterPreset Make(Plan p, string id, (string, string) label, (string, string) hint, string biome,
                                          List<string> names, (string, string)? shortLabel = null)
        {
            // Copies the Tilt array into a new list so that adding the size and scale steps never
            // changes the plan's own array; the JObjects inside stay shared.
            var mods = new List<JObject>(p.Tilt ?? Array.Empty<JObject>());
            // FitSize wins over MaxSize, and a plan with both at zero gets no size step; the
            // "rocks" plan yields Tumble, Sink, Fit(5), then scale 0.4–1.6.
            if (p.FitSize > 0) mods.Add(Fit(p.FitSize));       // auf Ziel-Meter bringen
            else if (p.MaxSize > 0) mods.Add(Cap(p.MaxSize));  // nur deckeln
            // Unlike the fixed "rocks" preset, this scale step has no randomPow field.
            mods.Add(M("PSM_RandomScale", ("minScaleMult", p.MinScale), ("maxScaleMult", p.MaxScale)));

            // Without a short label the tile shows the full label; biome presets pass the plain
            // plan labels here.
            var (shortDe, shortEn) = shortLabel ?? label;
            return new ScatterPreset
            {
                Id = id, LabelDe = label.Item1, LabelEn = label.Item2, HintDe = hint.Item1, HintEn = hint.Item2,
                ShortDe = shortDe, ShortEn = shortEn,
                Biome = biome, Category = p.Category, Prefabs = names.ToArray(), Count = p.Count,
                Size = new[] { 60f, 60f }, Modifiers = mods.ToArray(), Surface = p.Surface, LayerType = p.LayerType,
                Constraints = new[]
                {
                    M("PSC_Normal", ("minAngle", p.MinAngle), ("maxAngle", p.MaxAngle)),
                    M("PSC_SameTypeDistance", ("minDistance", p.Distance))
                }
            };
        }

        /// <summary>
        /// Cache for FromCategories; it is null until the first build and again after Invalidate.
        /// </summary>
        private static List<ScatterPreset> _categoryPresets;

        /// <summary>
        /// Returns the same list instance on every call until Invalidate, so callers share it and
        /// should not change it.
        /// </summary>
        internal static List<ScatterPreset> FromCategories()
        {
            if (_categoryPresets != null) return _categoryPresets;
            var list = new List<ScatterPreset>();
            // A map from category name to the prefab names of that group; the null argument is
            // passed through as given.
            var byCategory = PrefabCategories.Grouped(null);

            // First pass: one cross-biome set per plan, with id "cat_" + Key and an empty Biome.
            foreach (var p in Plans) // Kategorie × alle Prefabs dieser Gruppe
            {
                // A category that is missing or has no prefabs produces no preset.
                if (!byCategory.TryGetValue(p.Category, out var names) || names.Count == 0) continue;
                // The German label uses the raw category name, while the English label and hint
                // use the English display name of the group.
                var group = PrefabCategories.DisplayIn(p.Category, english: true);
                list.Add(Make(p, "cat_" + p.Key,
                    ("Alle: " + p.Category, "All: " + group),
                    ($"{names.Count} Bausteine der Gruppe „{p.Category}“ aus allen Biomen",
                     $"{names.Count} blocks from the “{group}” group, all biomes"),
                    "", names));
            }

            // Second pass: for each game biome and each per-biome plan, a set limited to the
            // prefabs native to that biome.
            foreach (var biome in BiomeFit.GameBiomes)
                foreach (var p in Plans)
                {
                    // PerBiome is checked first, so categories such as "Gegner & Tiere" are
                    // skipped here unless Scatterable lists them.
                    if (!PerBiome(p) || !byCategory.TryGetValue(p.Category, out var names)) continue;
                    // Keeps only the names that PrefabCatalog.IsNative reports for this biome; an
                    // empty result means this biome gets no tile for the category.
                    var native = names.Where(n => LorviNex.Build.PrefabCatalog.IsNative(n, biome)).ToList();
                    if (native.Count == 0) continue;
                    // Die Kachel zeigt das Biom, aus dem sie nimmt: „Strand · Felsen“ heißt biom-tauglicher Felsen.
                    var b = CtBiome(biome, false); var be = CtBiome(biome, true);
                    // The group name is only needed for the English hint.
                    var group = PrefabCategories.DisplayIn(p.Category, english: true);
                    // The id is the lowercased biome plus the key: biome "Shore" with the rocks
                    // plan gives "shore_rocks", labelled "Strand · Felsen" or "Shore · Rocks".
                    list.Add(Make(p, biome.ToLowerInvariant() + "_" + p.Key,
                        (b + " · " + p.LabelDe, be + " · " + p.LabelEn),
                        ($"{native.Count} Bausteine der Gruppe „{p.Category}“, die das Spiel im Biom „{b}“ streut",
                         $"{native.Count} blocks from the “{group}” group that the game scatters in the {be} biome"),
                        biome, native, (p.LabelDe, p.LabelEn)));
                }

            // Stores the list and returns it in one step.
            return _categoryPresets = list;
        }

        /// <summary>
        /// Null biomes are treated as "", so ForBiome(null) or ForBiome("") returns the cross-biome
        /// "cat_" sets, which have Biome "".
        /// </summary>
        internal static List<ScatterPreset> ForBiome(string biome) =>
            FromCategories().Where(p => string.Equals(p.Biome ?? "", biome ?? "", StringComparison.OrdinalIgnoreCase)).ToList();

        /// <summary>
        /// Takes the language from Loc.En.
        /// </summary>
        internal static string BiomeLabel(string biome) => CtBiome(biome, Loc.En);

        /// <summary>
        /// English returns the biome name unchanged. German maps the seven listed names, passes any
        /// other name through, and turns null into "".
        /// </summary>
        private static string CtBiome(string biome, bool english) => english ? (biome ?? "") : biome switch
        {
            "Shore" => "Strand", "Tropics" => "Dschungel", "Roots" => "Wurzeln", "Alpine" => "Alpin",
            "Mesa" => "Mesa", "Volcano" => "Vulkan", "Swamp" => "Sumpf", _ => biome ?? ""
        };

        // Ein Plan je Hauptkategorie: Key, Anzahl, Abstand, Winkel, Größen, Ausrichtung.
        // Die Prefabs kommen aus der Kategorie.

        private static readonly Plan[] Plans =
        {
            new() { Category = "Felsen", Key = "rocks", LabelDe = "Felsen", LabelEn = "Rocks", Count = 80, Distance = 2, MinAngle = -1, MaxAngle = 60,
                    MinScale = 0.4f, MaxScale = 1.6f, FitSize = 5, Tilt = new[] { Tumble, Sink(-0.3f, -1f) } },
            new() { Category = "Felsformationen", Key = "formations", LabelDe = "Formationen", LabelEn = "Formations", Count = 8, Distance = 12, MinAngle = -1, MaxAngle = 35,
                    MinScale = 0.8f, MaxScale = 1.3f, MaxSize = 40, Tilt = Array.Empty<JObject>() },
            new() { Category = "Bäume & Stämme", Key = "trees", LabelDe = "Bäume", LabelEn = "Trees", Count = 25, Distance = 6, MinAngle = -1, MaxAngle = 25,
                    MinScale = 0.8f, MaxScale = 1.3f, MaxSize = 30, Tilt = Array.Empty<JObject>() },
            new() { Category = "Pflanzen & Büsche", Key = "plants", LabelDe = "Pflanzen", LabelEn = "Plants", Count = 200, Distance = 1, MinAngle = -1, MaxAngle = 45,
                    MinScale = 0.7f, MaxScale = 1.4f, MaxSize = 15, Tilt = Array.Empty<JObject>() },
            new() { Category = "Ranken & Moos", Key = "vines", LabelDe = "Ranken & Moos", LabelEn = "Vines & moss", Count = 60, Distance = 2, MinAngle = 40, MaxAngle = 140,
                    MinScale = 0.8f, MaxScale = 1.3f, Tilt = new[] { OnSlope }, Surface = true, LayerType = "AllPhysical" },
            new() { Category = "Pilze", Key = "shrooms", LabelDe = "Pilze", LabelEn = "Mushrooms", Count = 60, Distance = 2, MinAngle = -1, MaxAngle = 45,
                    MinScale = 0.7f, MaxScale = 1.4f, MaxSize = 15, Tilt = Array.Empty<JObject>() },
            new() { Category = "Beute & Spawner", Key = "loot", LabelDe = "Beute", LabelEn = "Loot", Count = 12, Distance = 6, MinAngle = -1, MaxAngle = 30,
                    MinScale = 1, MaxScale = 1, Tilt = new[] { OnSlope } },
            new() { Category = "Giftpflanzen & Dornen", Key = "poison", LabelDe = "Giftpflanzen", LabelEn = "Poison plants", Count = 30, Distance = 3, MinAngle = -1, MaxAngle = 45,
                    MinScale = 0.8f, MaxScale = 1.3f, Tilt = Array.Empty<JObject>() },
            new() { Category = "Wege & Brücken", Key = "paths", LabelDe = "Wege & Brücken", LabelEn = "Paths & bridges", Count = 6, Distance = 15, MinAngle = -1, MaxAngle = 30,
                    MinScale = 1, MaxScale = 1, Tilt = Array.Empty<JObject>() },
            new() { Category = "Bauwerke & Ruinen", Key = "structures", LabelDe = "Bauwerke", LabelEn = "Buildings", Count = 6, Distance = 15, MinAngle = -1, MaxAngle = 30,
                    MinScale = 1, MaxScale = 1, Tilt = Array.Empty<JObject>() },
            new() { Category = "Gegner & Tiere", Key = "enemies", LabelDe = "Gegner", LabelEn = "Enemies", Count = 8, Distance = 10, MinAngle = -1, MaxAngle = 40,
                    MinScale = 1, MaxScale = 1, Tilt = Array.Empty<JObject>() },
            new() { Category = "Fallen & Gefahren", Key = "dangers", LabelDe = "Fallen", LabelEn = "Traps", Count = 8, Distance = 10, MinAngle = -1, MaxAngle = 40,
                    MinScale = 1, MaxScale = 1, Tilt = Array.Empty<JObject>() },
            new() { Category = "Licht & Wasser", Key = "lights", LabelDe = "Licht & Wasser", LabelEn = "Light & water", Count = 10, Distance = 8, MinAngle = -1, MaxAngle = 40,
                    MinScale = 1, MaxScale = 1, Tilt = Array.Empty<JObject>() },
        };

        /// <summary>
        /// One row of the category table; Make reads every field to build a preset.
        /// </summary>
        private sealed class Plan
        {
            /// <summary>
            /// Category must match a key of PrefabCategories.Grouped, or FromCategories skips the
            /// row; Key becomes part of the preset ids.
            /// </summary>
            internal string Category, Key, LabelDe, LabelEn;
            /// <summary>
            /// The number of objects to scatter, copied unchanged into the preset.
            /// </summary>
            internal int Count;
            /// <summary>
            /// MinAngle and MaxAngle feed PSC_Normal, Distance feeds PSC_SameTypeDistance, and
            /// MinScale and MaxScale feed PSM_RandomScale.
            /// </summary>
            internal float Distance, MinAngle, MaxAngle, MinScale, MaxScale;
            /// <summary>
            /// Steps placed before the size and scale steps; every row sets this field.
            /// </summary>
            internal JObject[] Tilt;
            internal bool Surface;
            /// <summary>
            /// At most one of these is used: FitSize if it is positive, otherwise MaxSize if it is
            /// positive.
            /// </summary>
            internal float FitSize, MaxSize;
            /// <summary>
            /// Rows that do not set LayerType keep "TerrainMap"; only the vines row overrides it.
            /// </summary>
            internal string LayerType = "TerrainMap";
        }


        /// <summary>
        /// Returned by Get for null, empty, "leer" and unknown ids. It has no prefabs or modifiers
        /// and only a slope constraint of -1 to 60.
        /// </summary>
        internal static readonly ScatterPreset Empty = new()
        {
            Id = "leer", LabelDe = "Leer", LabelEn = "Empty",
            HintDe = "Leere Fläche – die Bausteine selbst auswählen.",
            HintEn = "An empty area – pick the blocks yourself.",
            Prefabs = Array.Empty<string>(), Count = 60, Size = new[] { 60f, 60f },
            Modifiers = Array.Empty<JObject>(),
            Constraints = new[] { M("PSC_Normal", ("minAngle", -1f), ("maxAngle", 60f)) }
        };

        /// <summary>
        /// Hand-tuned presets that Get matches before the category sets; each entry sets its own
        /// area size and modifier list instead of using the Plans table.
        /// </summary>
        internal static readonly ScatterPreset[] All = new[]
        {
            new ScatterPreset
            {
                // This differs from the "rocks" plan in having fixed prefabs and a randomPow of
                // 1.6 on the scale step.
                Id = "rocks", LabelDe = "Felsen", LabelEn = "Rocks", HintDe = "Verstreute Felsen, 2–8 m – für große Kletterbrocken „Große Blöcke“ nehmen.", HintEn = "Scattered rocks, 2–8 m – for large climbing boulders use “Big boulders”.",
                Prefabs = new[] { "RockFinal", "Rock_Round.007" }, Count = 80, Size = new[] { 60f, 60f },
                Modifiers = new[]
                {
                    Tumble,                                             // auf Kante oder Seite kippen
                    Sink(-0.3f, -1f),                                   // leicht einsinken – sitzen auf dem Hang
                    Fit(5f),
                    M("PSM_RandomScale", ("minScaleMult", 0.4f), ("maxScaleMult", 1.6f), ("randomPow", 1.6f))
                },
                Constraints = new[]
                {
                    M("PSC_Normal", ("minAngle", -1f), ("maxAngle", 60f)),
                    M("PSC_SameTypeDistance", ("minDistance", 2f))
                }
            },
            new ScatterPreset
            {
                Id = "boulders", LabelDe = "Große Blöcke", LabelEn = "Big boulders",
                HintDe = "Wenige große Brocken als Kletterstufen.", HintEn = "A few big boulders as climbing steps.",
                Prefabs = new[] { "RockFinal" }, Count = 12, Size = new[] { 80f, 80f },
                Modifiers = new[]
                {
                    Tumble, Sink(-1f, -3f),
                    Fit(12f),
                    M("PSM_RandomScale", ("minScaleMult", 0.7f), ("maxScaleMult", 1.5f))
                },
                Constraints = new[]
                {
                    M("PSC_Normal", ("minAngle", -1f), ("maxAngle", 50f)),
                    M("PSC_SameTypeDistance", ("minDistance", 12f))
                }
            },
            new ScatterPreset
            {
                Id = "pebbles", LabelDe = "Geröll", LabelEn = "Pebbles",
                HintDe = "Kleine Steine, dicht. Rein optisch.", HintEn = "Small stones, densely packed. Purely decorative.",
                Prefabs = new[] { "Rock_Lil.002", "Rock_Lil.001" }, Count = 200, Size = new[] { 50f, 50f },
                Modifiers = new[]
                {
                    Tumble, Fit(0.8f),
                    M("PSM_RandomScale", ("minScaleMult", 0.5f), ("maxScaleMult", 1.5f))
                },
                Constraints = new[] { M("PSC_Normal", ("minAngle", -1f), ("maxAngle", 60f)) }
            },
            new ScatterPreset
            {
                Id = "basalt", LabelDe = "Basaltsäulen", LabelEn = "Basalt columns",
                HintDe = "Säulenfelder wie an der Küste – stehen senkrecht.", HintEn = "Column fields like on the coast – they stand upright.",
                Prefabs = new[] { "Basalt Column Fixed Variant", "Basalt Cluster" }, Count = 40, Size = new[] { 50f, 50f },
                Modifiers = new[] { M("PSM_RandomScale", ("minScaleMult", 0.7f), ("maxScaleMult", 1.3f)) },
                Constraints = new[]
                {
                    M("PSC_Normal", ("minAngle", -1f), ("maxAngle", 30f)),
                    M("PSC_SameTypeDistance", ("minDistance", 3f))
                }
            },
            new ScatterPreset
            {
                Id = "jungle", LabelDe = "Dschungelpflanzen", LabelEn = "Jungle plants",
                HintDe = "Farne und Blattwerk ohne Kollision.", HintEn = "Ferns and foliage without collision.",
                Prefabs = new[] { "Fern", "Jungle_Weed_Big", "Jungle_Weed_Small" }, Count = 250, Size = new[] { 60f, 60f },
                Modifiers = new[] { M("PSM_RandomScale", ("minScaleMult", 0.7f), ("maxScaleMult", 1.4f)) },
                Constraints = new[] { M("PSC_Normal", ("minAngle", -1f), ("maxAngle", 45f)) }
            },
            new ScatterPreset
            {
                Id = "driftwood", LabelDe = "Treibholz", LabelEn = "Driftwood",
                HintDe = "Flache Stämme auf ebenem Boden.", HintEn = "Flat logs on level ground.",
                Prefabs = new[] { "Driftwood" }, Count = 30, Size = new[] { 50f, 50f },
                Modifiers = new[] { OnSlope, M("PSM_RandomScale", ("minScaleMult", 0.8f), ("maxScaleMult", 1.4f)) },
                Constraints = new[] { M("PSC_Normal", ("minAngle", -1f), ("maxAngle", 25f)) }
            },
            new ScatterPreset
            {
                Id = "cactus", LabelDe = "Kakteen", LabelEn = "Cacti",
                HintDe = "Kugelkakteen als Hindernis – stehen senkrecht.", HintEn = "Ball cacti as obstacles – they stand upright.",
                Prefabs = new[] { "Cactus Ball Base", "Cactus Ball Big" }, Count = 60, Size = new[] { 50f, 50f },
                Modifiers = new[] { M("PSM_RandomScale", ("minScaleMult", 0.8f), ("maxScaleMult", 1.3f)) },
                Constraints = new[]
                {
                    M("PSC_Normal", ("minAngle", -1f), ("maxAngle", 50f)),
                    M("PSC_SameTypeDistance", ("minDistance", 3f))
                }
            },
            new ScatterPreset
            {
                Id = "spanner", LabelDe = "Hängebrücken & Ranken", LabelEn = "Rope bridges & vines",
                HintDe = "Spannen sich selbst über eine Schlucht – nur an Wänden.", HintEn = "Stretch across a gap on their own – walls only.",
                Prefabs = new[] { "HangBridge" }, Count = 200, Size = new[] { 140f, 140f },
                Modifiers = Array.Empty<JObject>(),
                Constraints = new[]
                {
                    M("PSC_Normal", ("minAngle", 55f), ("maxAngle", 130f)),
                    M("PSC_SameTypeDistance", ("minDistance", 25f))
                },
                LayerType = "AllPhysical", Surface = true, OpenSky = true
            },
            new ScatterPreset
            {
                Id = "trees", LabelDe = "Bäume", LabelEn = "Trees",
                HintDe = "Stehen aufrecht, nur bis 25° Hang – wie im Spiel.", HintEn = "Stand upright, only on slopes up to 25° – like in the game.",
                Prefabs = new[] { "Jungle_Willow_Medium", "Jungle_Willow_Big" }, Count = 25, Size = new[] { 80f, 80f },
                Modifiers = new[] { M("PSM_RandomScale", ("minScaleMult", 1f), ("maxScaleMult", 1.6f)) },
                Constraints = new[]
                {
                    M("PSC_Normal", ("minAngle", -1f), ("maxAngle", 25f)),
                    M("PSC_SameTypeDistance", ("minDistance", 8f))
                }
            }
        };
    }
}
