/*
 * Defines the root peakmap/1 document and its base, sky and rock records as Newtonsoft.Json data
 * classes, with field initializers supplying values for absent keys. After Json.NET fills a
 * PeakMap, its OnDeserialized hook makes sure the spawn list is not null. When that list is empty,
 * the hook moves usable marker spawn points into it. LootPool serves name lookups into the parsed
 * LootPools dictionary, and IsBiome tells biome maps apart. Nullable value fields and null-ignored
 * references let a reader tell a key left out from one set to zero or false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace LorviNex.Format;

/// <summary>
/// Root document of the peakmap/1 interchange format. Constraint: fields
/// are never deleted or renamed in peakmap/1; new ones get defaults.
/// </summary>
public sealed class PeakMap
{
    /// <summary>
    /// This is only the default for Format. A loaded file keeps whatever format string it carried,
    /// so new maps get this value and parsed ones are not changed here.
    /// </summary>
    public const string CurrentFormat = "peakmap/1";

    [JsonProperty("format")] public string Format = CurrentFormat;
    [JsonProperty("id")] public string Id = "unnamed";
    [JsonProperty("title")] public string Title = "";
    [JsonProperty("author")] public string Author = "";
    [JsonProperty("revision")] public int Revision = 1;
    [JsonProperty("description")] public string Description = "";
    [JsonProperty("category")] public string Category = "";
    [JsonProperty("difficulty")] public string Difficulty = "";
    [JsonProperty("tags")] public List<string> Tags = new();
    [JsonProperty("expedition", NullValueHandling = NullValueHandling.Ignore)] public ExpeditionSpec Expedition;
    /// <summary>
    /// "expedition" (default/absent) or "biome": biome maps are a single
    /// biome island described by <see cref="Biome"/>.
    /// </summary>
    [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)] public string Kind;
    [JsonProperty("biome", NullValueHandling = NullValueHandling.Ignore)] public BiomeSpec Biome;
    [JsonProperty("units", NullValueHandling = NullValueHandling.Ignore)] public Dictionary<string, UnitSpec> Units;
    [JsonProperty("lootPools", NullValueHandling = NullValueHandling.Ignore)] public Dictionary<string, LootSpec> LootPools;
    [JsonProperty("base")] public BaseSpec Base = new();
    /// <summary>
    /// Terrain has no null handling, so a JSON null replaces the list with null. Rocks below
    /// ignores a null and keeps its empty list, and is written as [] rather than left out while it
    /// holds that list.
    /// </summary>
    [JsonProperty("terrain")] public List<TerrainSpec> Terrain = new();
    [JsonProperty("rocks", NullValueHandling = NullValueHandling.Ignore)] public List<RockSpec> Rocks = new();
    [JsonProperty("materials", NullValueHandling = NullValueHandling.Ignore)] public Dictionary<string, MaterialDefSpec> Materials;
    /// <summary>Custom rock presets by key, each a full rock block
    /// as in map.json "rocks".</summary>
    [JsonProperty("customRocks", NullValueHandling = NullValueHandling.Ignore)] public Dictionary<string, CustomRockSpec> CustomRocks;
    [JsonProperty("props")] public List<PropSpec> Props = new();
    [JsonProperty("scatters")] public List<ScatterSpec> Scatters = new();
    [JsonProperty("counters", NullValueHandling = NullValueHandling.Ignore)] public List<CounterSpec> Counters;
    [JsonProperty("markers")] public MarkerSpec Markers = new();
    [JsonProperty("spawns")] public SpawnSpec Spawns = new();
    [JsonProperty("hazards")] public List<HazardSpec> Hazards = new();
    [JsonProperty("assets")] public List<AssetSpec> Assets = new();
    [JsonProperty("natives")] public List<NativeSpec> Natives = new();
    [JsonProperty("sceneTemplates")] public List<SceneTemplateSpec> SceneTemplates = new();
    [JsonProperty("music", NullValueHandling = NullValueHandling.Ignore)] public MapMusicSpec Music;
    [JsonProperty("teams", NullValueHandling = NullValueHandling.Ignore)] public TeamsSpec Teams;
    [JsonProperty("game", NullValueHandling = NullValueHandling.Ignore)] public GameSpec Game;
    [JsonProperty("players", NullValueHandling = NullValueHandling.Ignore)] public PlayersSpec Players;
    /// <summary>
    /// Nullable, so an absent key stays null and is not written, unlike an explicit false. BaseSpec
    /// has its own non-null StartTogether that defaults to true.
    /// </summary>
    [JsonProperty("startTogether", NullValueHandling = NullValueHandling.Ignore)] public bool? StartTogether;
    [JsonProperty("npcs", NullValueHandling = NullValueHandling.Ignore)] public NpcsSpec Npcs;

    [JsonIgnore]
    public bool IsBiome => string.Equals(Kind, "biome", StringComparison.Ordinal) && Biome != null;

    /// <summary>
    /// Json.NET calls this once the object has been populated, so the values read from the file are
    /// in place before it runs.
    /// </summary>
    [OnDeserialized]
    internal void OnDeserialized(StreamingContext context)
    {
        // A JSON null for spawns leaves Spawns null, since that field does not ignore nulls.
        // Points is ensured too, so the Count check below cannot throw.
        Spawns ??= new SpawnSpec();
        Spawns.Points ??= new List<SpawnPointSpec>();
        var markerSpawns = Markers?.SpawnPoints;
        // Migration runs only when the file has no spawn points and at least one marker spawn has
        // a Pos of three or more values. A non-empty Spawns.Points is left as parsed.
        if (Spawns.Points.Count == 0 && markerSpawns != null
            && markerSpawns.Any(m => m.Pos != null && m.Pos.Length >= 3))
        {
            // OrderBy is a stable sort, so markers with equal Index keep their file order.
            // Example: Index 2 with Pos [1,2,3] and Rot [0,90,0], plus Index 1 with Pos [4,5],
            // gives one spawn point at [1,2,3] with Yaw 90. The second marker lacks a third
            // coordinate.
            foreach (var m in markerSpawns
                         .Where(m => m.Pos != null && m.Pos.Length >= 3)
                         .OrderBy(m => m.Index))
            {
                // Pos is copied into a new three-element array, dropping any extra components. Yaw
                // takes the second rotation value and falls back to 0 when Rot is null or shorter
                // than two.
                Spawns.Points.Add(new SpawnPointSpec
                {
                    Pos = new[] { m.Pos[0], m.Pos[1], m.Pos[2] },
                    Yaw = m.Rot != null && m.Rot.Length >= 2
                        ? m.Rot[1]
                        : 0f
                });
            }
            // Clearing the whole marker list keeps each point in one place when the map is written
            // again. Markers skipped for a short or null Pos are removed as well.
            markerSpawns.Clear();
        }
    }

    /// <summary>
    /// Named loot pool from <see cref="LootPools"/> by name (exact key first,
    /// then case-insensitive), otherwise null.
    /// </summary>
    internal LootSpec LootPool(string name)
    {
        // A null or whitespace name, or a map without loot pools, returns null.
        if (LootPools == null || string.IsNullOrWhiteSpace(name)) return null;
        // Only the name is trimmed. For " Gold " the lookup tries "Gold", but a key stored as "
        // Gold" matches neither this lookup nor the loop below.
        if (LootPools.TryGetValue(name.Trim(), out var pool)) return pool;
        // The fallback scans in the dictionary's enumeration order and returns the first key that
        // is equal ignoring case. With keys "GOLD" and "Gold", a request for "gold" gets whichever
        // is enumerated first.
        foreach (var kv in LootPools)
        {
            if (string.Equals(kv.Key, name.Trim(), StringComparison.OrdinalIgnoreCase)) return kv.Value;
        }

        return null;
    }
}

/// <summary>Native base biome island at native coordinates (no alignment shift).</summary>
public sealed class BaseSpec
{
    [JsonProperty("scene")] public string Scene = "WilIsland";
    /// <summary>
    /// Nullable toggles: an absent key stays null and is left out on write. This keeps "not set"
    /// apart from an explicit false or 0; Ocean and VoidY work the same way.
    /// </summary>
    [JsonProperty("edgeWalls", NullValueHandling = NullValueHandling.Ignore)] public bool? EdgeWalls;
    [JsonProperty("ocean", NullValueHandling = NullValueHandling.Ignore)] public bool? Ocean;
    [JsonProperty("voidY", NullValueHandling = NullValueHandling.Ignore)] public float? VoidY;
    [JsonProperty("seed")] public int Seed = 1337;
    /// <summary>
    /// A JSON biomes array replaces these four default names rather than adding to them, because
    /// Json.NET builds a new array.
    /// </summary>
    [JsonProperty("biomes")] public string[] Biomes = { "Shore", "Tropics", "Alpine", "Volcano" };
    [JsonProperty("segments")] public Dictionary<string, string> Segments = new();
    [JsonProperty("segmentMoves")] public Dictionary<string, SegmentMove> SegmentMoves = new();
    [JsonProperty("copies")] public List<CopySpec> Copies = new();
    [JsonProperty("segmentNames")] public Dictionary<string, string> SegmentNames = new();
    [JsonProperty("nadir", NullValueHandling = NullValueHandling.Ignore)] public NadirSpec Nadir;
    /// <summary>
    /// EndPoint has no initializer and no null handling, so an unset value is written as
    /// "endPoint": null.
    /// </summary>
    [JsonProperty("endPoint")] public float[] EndPoint;
    [JsonProperty("startSegment")] public int StartSegment;
    [JsonProperty("endSegment")] public int EndSegment = -1;
    [JsonProperty("stageFires", NullValueHandling = NullValueHandling.Ignore)] public Dictionary<string, FirePlaceSpec> StageFires;
    [JsonProperty("endMode")] public string EndMode = "helicopter";
    [JsonProperty("fog")] public Dictionary<string, FogSpec> Fog = new();
    [JsonProperty("sky", NullValueHandling = NullValueHandling.Ignore)]
    public SkySpec Sky;
    /// <summary>Per-segment skies (keyed by segment index string,
    /// like segments/fog). Falls back to <see cref="Sky"/> when a segment
    /// has no entry.</summary>
    [JsonProperty("skies", NullValueHandling = NullValueHandling.Ignore)]
    public Dictionary<string, SkySpec> Skies;
    [JsonProperty("muteVolumeLightConstraints")] public bool MuteVolumeLightConstraints = true;
    [JsonProperty("pruneBeforeGeneration")] public bool PruneBeforeGeneration = true;
    [JsonProperty("skyBake")] public bool SkyBake = true;
    [JsonProperty("scatterOnce")] public bool ScatterOnce = true;
    [JsonProperty("stripNative")] public string StripNative = "none";
    [JsonProperty("startTogether")] public bool StartTogether = true;
}

/// <summary>Sky of a segment ("sky", "skies").</summary>
public sealed class SkySpec
{
    /// <summary>
    /// Every SkySpec field is optional. Only keys present in the JSON are set; the rest stay null
    /// and are omitted on write, so a sky carries just the settings a map gives.
    /// </summary>
    [JsonProperty("preset", NullValueHandling = NullValueHandling.Ignore)] public string Preset;
    [JsonProperty("time", NullValueHandling = NullValueHandling.Ignore)] public float? Time;
    [JsonProperty("timeSpeed", NullValueHandling = NullValueHandling.Ignore)] public float? TimeSpeed;
    [JsonProperty("top", NullValueHandling = NullValueHandling.Ignore)] public string Top;
    [JsonProperty("mid", NullValueHandling = NullValueHandling.Ignore)] public string Mid;
    [JsonProperty("bottom", NullValueHandling = NullValueHandling.Ignore)] public string Bottom;
    [JsonProperty("blend", NullValueHandling = NullValueHandling.Ignore)] public float? Blend;
    [JsonProperty("sunColor", NullValueHandling = NullValueHandling.Ignore)] public string SunColor;
    [JsonProperty("sunIntensity", NullValueHandling = NullValueHandling.Ignore)] public float? SunIntensity;
    [JsonProperty("haze", NullValueHandling = NullValueHandling.Ignore)] public float? Haze;
    [JsonProperty("ambient", NullValueHandling = NullValueHandling.Ignore)] public float? Ambient;
    [JsonProperty("ambientColor", NullValueHandling = NullValueHandling.Ignore)] public string AmbientColor;
    [JsonProperty("fade", NullValueHandling = NullValueHandling.Ignore)] public float? Fade;
    [JsonProperty("space", NullValueHandling = NullValueHandling.Ignore)] public float? Space;
    [JsonProperty("stars", NullValueHandling = NullValueHandling.Ignore)] public float? Stars;
    [JsonProperty("starColor", NullValueHandling = NullValueHandling.Ignore)] public string StarColor;
    [JsonProperty("aurora", NullValueHandling = NullValueHandling.Ignore)] public float? Aurora;
    [JsonProperty("auroraColor", NullValueHandling = NullValueHandling.Ignore)] public string AuroraColor;
    [JsonProperty("auroraColor2", NullValueHandling = NullValueHandling.Ignore)] public string AuroraColor2;
    [JsonProperty("meteors", NullValueHandling = NullValueHandling.Ignore)] public float? Meteors;
    [JsonProperty("meteorColor", NullValueHandling = NullValueHandling.Ignore)] public string MeteorColor;
    [JsonProperty("milkyWay", NullValueHandling = NullValueHandling.Ignore)] public float? MilkyWay;
    [JsonProperty("milkyWayColor", NullValueHandling = NullValueHandling.Ignore)] public string MilkyWayColor;
    [JsonProperty("nebula", NullValueHandling = NullValueHandling.Ignore)] public float? Nebula;
    [JsonProperty("nebulaColor", NullValueHandling = NullValueHandling.Ignore)] public string NebulaColor;
    [JsonProperty("nebulaColor2", NullValueHandling = NullValueHandling.Ignore)] public string NebulaColor2;
    [JsonProperty("drift", NullValueHandling = NullValueHandling.Ignore)] public float? Drift;
}

public sealed class RockSpec
{
    [JsonProperty("id")] public string Id = "rock";
    /// <summary>
    /// IgnoreAndPopulate with DefaultValue(-1) leaves out a Segment of -1 on write and fills in -1
    /// when the key is absent on read. A rock in segment 3 is written as "segment": 3.
    /// </summary>
    [JsonProperty("segment", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate),
     DefaultValue(-1)]
    public int Segment = -1;
    [JsonProperty("alsoIn", NullValueHandling = NullValueHandling.Ignore)] public List<int> AlsoIn;
    /// <summary>
    /// Pos and Size start as three-element arrays, but a JSON array replaces each at the length the
    /// file gives.
    /// </summary>
    [JsonProperty("pos")] public float[] Pos = new float[3];
    [JsonProperty("size")] public float[] Size = new[] { 40f, 30f, 40f };
    [JsonProperty("cell")] public float Cell = 1f;
    [JsonProperty("rough")] public float Rough = 0.6f;
    [JsonProperty("roughSize")] public float RoughSize = 4f;
    [JsonProperty("material", NullValueHandling = NullValueHandling.Ignore)] public string Material;
    [JsonProperty("surface", NullValueHandling = NullValueHandling.Ignore)] public string Surface;
    [JsonProperty("look", NullValueHandling = NullValueHandling.Ignore)] public LookSpec Look;
    [JsonProperty("group")] public string Group = "";
    [JsonProperty("dark")] public bool Dark = true;
    [JsonProperty("darkLight")] public float DarkLight = 0.03f;
    [JsonProperty("darkEdge")]
    public float DarkEdge = 6f;

    [JsonProperty("ebene")] public int Ebene;
    [JsonProperty("planet", NullValueHandling = NullValueHandling.Ignore)] public PlanetSpec Planet;
    /// <summary>
    /// Ops starts empty, and the parsed operations are appended in file order.
    /// </summary>
    [JsonProperty("ops")] public List<RockOp> Ops = new();
}

/// <summary>One shape-editor shape operation on a cliff.</summary>
public sealed class RockOp
{
    [JsonProperty("op")] public string Op = "add"; // add | cut
    [JsonProperty("shape")] public string Shape = "box";
    /// <summary>
    /// Unlike RockSpec, a RockOp has no default position or size. Pos, Size, Points and the other
    /// optional arrays stay null unless the JSON supplies them, so readers must check for null.
    /// </summary>
    [JsonProperty("pos", NullValueHandling = NullValueHandling.Ignore)] public float[] Pos;
    [JsonProperty("size", NullValueHandling = NullValueHandling.Ignore)] public float[] Size;
    [JsonProperty("yaw")] public float Yaw;
    [JsonProperty("points", NullValueHandling = NullValueHandling.Ignore)] public List<float[]> Points;
    [JsonProperty("blend")] public float Blend = 1.5f;
    [JsonProperty("radii", NullValueHandling = NullValueHandling.Ignore)] public float[] Radii;
    [JsonProperty("profile", NullValueHandling = NullValueHandling.Ignore)] public string Profile;
    [JsonProperty("dir", NullValueHandling = NullValueHandling.Ignore)] public float[] Dir;
    [JsonProperty("outline", NullValueHandling = NullValueHandling.Ignore)] public float[] Outline;
    [JsonProperty("round")] public float Round;
    /// <summary>
    /// Height and Brush are nullable, so an operation can leave them unset rather than carry 0 or
    /// false.
    /// </summary>
    [JsonProperty("height", NullValueHandling = NullValueHandling.Ignore)] public float? Height;
    [JsonProperty("brush", NullValueHandling = NullValueHandling.Ignore)] public bool? Brush;
}
