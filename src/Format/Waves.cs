using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorviNex.Format;

/// <summary>The map's NPCs (peakmap/1 "npcs"): types, fixed spawns and enemy waves.</summary>
public sealed class NpcsSpec
{
    [JsonProperty("types")] public List<NpcTypeSpec> Types = new();
    [JsonProperty("spawns")] public List<NpcSpawnSpec> Spawns = new();

    /// <summary>Most NPCs alive at once.</summary>
    [JsonProperty("maxActive")] public int MaxActive = 24;

    [JsonProperty("waves", NullValueHandling = NullValueHandling.Ignore)] public WavesSpec Waves;
}

/// <summary>
/// Enemy waves: the listed waves one after another, or without a list ones made up from
/// <see cref="Auto"/>.
/// </summary>
public sealed class WavesSpec
{
    [JsonProperty("enabled")] public bool Enabled;

    /// <summary>Starts by itself; otherwise only through the action "waves".</summary>
    [JsonProperty("autoStart")] public bool AutoStart = true;

    /// <summary>No victory, it keeps going (past the list with its last wave).</summary>
    [JsonProperty("endless")] public bool Endless;

    [JsonProperty("startDelay")] public float StartDelay = 10f;

    /// <summary>Break between waves in seconds.</summary>
    [JsonProperty("pause")] public float Pause = 15f;

    /// <summary>Health restored in the break, share of the bar.</summary>
    [JsonProperty("heal")] public float Heal = 0.5f;

    /// <summary>The dead come back in the break.</summary>
    [JsonProperty("revive")] public bool Revive = true;

    /// <summary>Seconds between two enemies of a wave.</summary>
    [JsonProperty("interval")] public float Interval = 0.5f;

    /// <summary>More enemies per extra player as a share (0.5 = +50 % each).</summary>
    [JsonProperty("perPlayer")] public float PerPlayer = 0.5f;

    [JsonProperty("list", NullValueHandling = NullValueHandling.Ignore)] public List<WaveSpec> List;
    [JsonProperty("auto", NullValueHandling = NullValueHandling.Ignore)] public WaveAutoSpec Auto;
}

/// <summary>One listed wave.</summary>
public sealed class WaveSpec
{
    [JsonProperty("groups")] public List<WaveGroupSpec> Groups = new();
}

/// <summary>So many enemies of one type at one spawn zone.</summary>
public sealed class WaveGroupSpec
{
    /// <summary>Id of an NPC type.</summary>
    [JsonProperty("type")] public string Type = "";

    [JsonProperty("count")] public int Count = 1;

    /// <summary>Index of the spawn zone.</summary>
    [JsonProperty("zone")] public int Zone;
}

/// <summary>Waves made up by rule: Start enemies in wave 1, times Growth each further wave.</summary>
public sealed class WaveAutoSpec
{
    /// <summary>Number of waves.</summary>
    [JsonProperty("count")] public int Count = 10;

    [JsonProperty("start")] public int Start = 5;
    [JsonProperty("growth")] public float Growth = 1.3f;

    /// <summary>NPC type ids drawn from; null or empty = all hostile types.</summary>
    [JsonProperty("types", NullValueHandling = NullValueHandling.Ignore)] public List<string> Types;
}
