/*
 * Declares the JSON shapes that Newtonsoft.Json reads and writes for effects, fog, spawns, teams,
 * players and marker moves. Fields map to JSON keys through JsonProperty. Those marked
 * NullValueHandling.Ignore are left out of the output when null, so an absent key and a null field
 * mean the same thing. Field initializers supply the values kept when a key is missing on read.
 * TeamsSpec also resolves its mode text and win rule to effective values.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorviNex.Format;

public sealed class EffectSpec
{
    /// <summary>
    /// Without these keys an effect reads as kind "hot" with amount 0.02.
    /// </summary>
    [JsonProperty("kind")] public string Kind = "hot";

    [JsonProperty("amount")] public float Amount = 0.02f;

    [JsonProperty("color")]
    public float[] Color;

    /// <summary>
    /// The nullable fields separate "not set" from zero or false, and null ones are omitted when
    /// written.
    /// </summary>
    [JsonProperty("jump", NullValueHandling = NullValueHandling.Ignore)]
    public float? Jump;

    [JsonProperty("radius", NullValueHandling = NullValueHandling.Ignore)]
    public float? Radius;

    [JsonProperty("center", NullValueHandling = NullValueHandling.Ignore)]
    public float[] Center;

    [JsonProperty("walk", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Walk;

    [JsonProperty("dir", NullValueHandling = NullValueHandling.Ignore)]
    public float[] Dir;

    [JsonProperty("hit", NullValueHandling = NullValueHandling.Ignore)]
    public HitSpec Hit;

    [JsonProperty("team", NullValueHandling = NullValueHandling.Ignore)]
    public int? Team;

    [JsonProperty("if", NullValueHandling = NullValueHandling.Ignore)]
    public string If;

    [JsonProperty("actions", NullValueHandling = NullValueHandling.Ignore)]
    public List<string> Actions;

    [JsonProperty("once", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Once;

    [JsonProperty("say", NullValueHandling = NullValueHandling.Ignore)]
    public string Say;

    [JsonProperty("sayEn", NullValueHandling = NullValueHandling.Ignore)]
    public string SayEn;

    [JsonProperty("fade", NullValueHandling = NullValueHandling.Ignore)]
    public float? Fade;

    [JsonProperty("edge", NullValueHandling = NullValueHandling.Ignore)]
    public float? Edge;

    [JsonProperty("volume", NullValueHandling = NullValueHandling.Ignore)]
    public FogVolumeSpec Volume;

    [JsonProperty("sky", NullValueHandling = NullValueHandling.Ignore)]
    public SkySpec Sky;

    [JsonProperty("priority", NullValueHandling = NullValueHandling.Ignore)]
    public int? Priority;

    [JsonProperty("launch", NullValueHandling = NullValueHandling.Ignore)]
    public LaunchSpec Launch;
}

/// <summary>
/// Unlike EffectSpec, most number keys here have no ignore setting and are always written; missing
/// keys read as the defaults, such as 60 for visibility and 0 for clear.
/// </summary>
public sealed class FogVolumeSpec
{
    [JsonProperty("visibility")]
    public float Visibility = 60f;

    [JsonProperty("clear")]
    public float Clear;

    [JsonProperty("clearFade")]
    public float ClearFade = 25f;

    [JsonProperty("edge")]
    public float Edge = 12f;

    [JsonProperty("top")]
    public float Top = 12f;

    [JsonProperty("noise")]
    public float Noise = 0.45f;

    [JsonProperty("noiseSize")]
    public float NoiseSize = 30f;

    [JsonProperty("lit")]
    public float Lit = 1f;

    [JsonProperty("wind", NullValueHandling = NullValueHandling.Ignore)]
    public float[] Wind;

    [JsonProperty("fullRange", NullValueHandling = NullValueHandling.Ignore)]
    public float? FullRange;
}

/// <summary>
/// All four fields are nullable but lack NullValueHandling.Ignore, so unset values are written out
/// as JSON null.
/// </summary>
public sealed class FogSpec
{
    [JsonProperty("enabled")]
    public bool? Enabled;

    [JsonProperty("size")]
    public float? Size;

    [JsonProperty("moveOnHeight")]
    public float? MoveOnHeight;

    [JsonProperty("moveOnForward")]
    public float? MoveOnForward;
}

public sealed class CopySpec
{
    [JsonProperty("of")]
    public string Of = "Tropics";

    [JsonProperty("key")]
    public string Key = "";
}

public sealed class FirePlaceSpec
{
    [JsonProperty("pos")]
    public float[] Pos;

    [JsonProperty("yaw", NullValueHandling = NullValueHandling.Ignore)]
    public float? Yaw;

    [JsonProperty("rot", NullValueHandling = NullValueHandling.Ignore)]
    public float[] Rot;

    [JsonProperty("scale", NullValueHandling = NullValueHandling.Ignore)]
    public float? Scale;
}

public sealed class SegmentMove
{
    [JsonProperty("yaw")]
    public float Yaw;

    /// <summary>
    /// Offset starts as a three-element zero array, so a missing key still yields an x, y, z
    /// triple.
    /// </summary>
    [JsonProperty("offset")]
    public float[] Offset = new float[3];
}

public sealed class SpawnSpec
{
    /// <summary>
    /// Mode is a plain string defaulting to order, and Modes lists the three accepted values;
    /// nothing in this class rejects other text.
    /// </summary>
    public const string Order = "order";
    public const string Random = "random";
    public const string Together = "together";

    [JsonProperty("mode")]
    public string Mode = Order;

    public static readonly string[] Modes = { Order, Random, Together };

    [JsonProperty("points")]
    public List<SpawnPointSpec> Points = new();
}

public sealed class SpawnPointSpec
{
    [JsonProperty("pos")]
    public float[] Pos = new float[3];

    [JsonProperty("yaw")]
    public float Yaw;

    [JsonProperty("stage", NullValueHandling = NullValueHandling.Ignore)]
    public int? Stage;
}

public sealed class TeamSpec
{
    [JsonProperty("name")]
    public string Name = "";

    [JsonProperty("color")]
    public string Color = "";

    [JsonProperty("spawns")]
    public List<int> Spawns = new();
}
public sealed class TeamsSpec
{
    public const string ModeCoop = "coop";

    public const string ModeTeams = "teams";

    public const string ModeFfa = "ffa";

    public const string TimeWinKoth = "koth";

    public const string TimeWinAlive = "alive";

    public const string TimeWinDraw = "draw";

    [JsonProperty("enabled", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Enabled;

    [JsonProperty("mode", NullValueHandling = NullValueHandling.Ignore)]
    public string Mode;

    [JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)]
    public int? Count;

    [JsonProperty("friendlyFire")]
    public bool FriendlyFire;

    [JsonProperty("grace")]
    public float Grace = 0f;

    [JsonProperty("win", NullValueHandling = NullValueHandling.Ignore)]
    public string Win;

    [JsonProperty("kothRule", NullValueHandling = NullValueHandling.Ignore)]
    public string KothRule;

    [JsonProperty("kothNeed", NullValueHandling = NullValueHandling.Ignore)]
    public float? KothNeed;

    [JsonProperty("kothDecay", NullValueHandling = NullValueHandling.Ignore)]
    public bool? KothDecay;

    [JsonProperty("timeLimit", NullValueHandling = NullValueHandling.Ignore)]
    public float? TimeLimit;

    [JsonProperty("timeWin", NullValueHandling = NullValueHandling.Ignore)]
    public string TimeWin;

    [JsonProperty("teamSkins")]
    public bool TeamSkins;

    /// <summary>
    /// Assign defaults to "host", and the three enemy flags below read as true when their keys are
    /// missing.
    /// </summary>
    [JsonProperty("assign")]
    public string Assign = "host";

    [JsonProperty("helpEnemies")]
    public bool HelpEnemies = true;

    [JsonProperty("enemyBackpacks")]
    public bool EnemyBackpacks = true;

    [JsonProperty("carryEnemies")]
    public bool CarryEnemies = true;

    [JsonProperty("list")]
    public List<TeamSpec> List = new();

    /// <summary>
    /// Mode is trimmed and compared case-insensitively, so " FFA " returns "ffa", and a recognised
    /// mode wins over Enabled. Without one, Enabled false gives coop and true gives teams. When
    /// neither says anything, the result is null, meaning the spec picks no mode. For example, Mode
    /// "duel" with Enabled true yields teams.
    /// </summary>
    public static string MapMode(TeamsSpec spec)
    {
        if (spec == null) return null;
        string md = spec.Mode?.Trim();
        if (string.Equals(md, ModeFfa, StringComparison.OrdinalIgnoreCase)) return ModeFfa;
        if (string.Equals(md, ModeTeams, StringComparison.OrdinalIgnoreCase)) return ModeTeams;
        if (string.Equals(md, ModeCoop, StringComparison.OrdinalIgnoreCase)) return ModeCoop;
        if (spec.Enabled.HasValue)
        {
            if (!spec.Enabled.Value) return ModeCoop;
            return ModeTeams;
        }
        return null;
    }

    /// <summary>
    /// EffectiveMode falls back to coop for a null spec or an unset mode; SetsMode is true only
    /// when MapMode found a mode.
    /// </summary>
    public static string EffectiveMode(TeamsSpec spec) => MapMode(spec) ?? ModeCoop;

    public static bool SetsMode(TeamsSpec spec) => MapMode(spec) != null;

    /// <summary>
    /// Win falls back to "lastTeam" when the spec is null or Win is blank; any other text passes
    /// through untrimmed and unchecked.
    /// </summary>
    public static string EffectiveWin(TeamsSpec spec)
        => !string.IsNullOrWhiteSpace(spec?.Win) ? spec.Win : "lastTeam";
}

public sealed class PlayersSpec
{
    /// <summary>
    /// Min and Max have no initializer and read 0 when their keys are missing.
    /// </summary>
    public const int Limit = 16;

    [JsonProperty("min")]
    public int Min;

    [JsonProperty("max")]
    public int Max;

    /// <summary>
    /// DefaultValueHandling.Ignore leaves the recommended counts out of the JSON whenever they are
    /// 0.
    /// </summary>
    [JsonProperty("recommendedMin", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int RecommendedMin;

    [JsonProperty("recommendedMax", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int RecommendedMax;
}

public sealed class MarkerSpec
{
    [JsonProperty("spawnPoints")]
    public List<MarkerMove> SpawnPoints = new();

    [JsonProperty("campfires")]
    public List<MarkerMove> Campfires = new();

    [JsonProperty("fogOrigins")]
    public List<MarkerMove> FogOrigins = new();

    [JsonProperty("fogWalls")]
    public List<MarkerMove> FogWalls = new();

    [JsonProperty("weather")]
    public List<MarkerMove> Weather = new();
}

/// <summary>
/// Pos, Rot and Scale have no ignore setting, so null arrays are written as JSON null rather than
/// omitted.
/// </summary>
public sealed class MarkerMove
{
    [JsonProperty("index")]
    public int Index;

    [JsonProperty("pos")]
    public float[] Pos;

    [JsonProperty("rot")]
    public float[] Rot;

    [JsonProperty("scale")]
    public float[] Scale;

    [JsonProperty("hidden")]
    public bool Hidden;
}
