using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorviNex.Format;

/// <summary>
/// A composed expedition (peakmap/1 "expedition"): the stages in order, each with its place in
/// the world. A map with stages is played as an expedition.
/// </summary>
public sealed class ExpeditionSpec
{
    [JsonProperty("stages")] public List<ExpeditionStageSpec> Stages = new();

    /// <summary>The game's fog runs through the stages.</summary>
    [JsonProperty("fog")] public bool Fog = true;

    /// <summary>Id of the plan (maps/_expeditions/{id}.json) it was composed from.</summary>
    [JsonProperty("planId", NullValueHandling = NullValueHandling.Ignore)] public string PlanId;

    /// <summary>Index of the stage a run starts at.</summary>
    [JsonProperty("startStage")] public int StartStage;
}

/// <summary>One stage of a composed expedition.</summary>
public sealed class ExpeditionStageSpec
{
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string Name;

    /// <summary>Game segment the stage stands in for (0..4).</summary>
    [JsonProperty("slot")] public int Slot;

    /// <summary>Biome character (Shore, Tropics, Alpine …).</summary>
    [JsonProperty("character", NullValueHandling = NullValueHandling.Ignore)] public string Character;

    /// <summary>World positions (x, y, z) of the stage's start and end, and its shift.</summary>
    [JsonProperty("start", NullValueHandling = NullValueHandling.Ignore)] public float[] Start;
    [JsonProperty("end", NullValueHandling = NullValueHandling.Ignore)] public float[] End;
    [JsonProperty("offset", NullValueHandling = NullValueHandling.Ignore)] public float[] Offset;

    /// <summary>Estimated play time; the fog speed follows it unless <see cref="FogSpeed"/> is set.</summary>
    [JsonProperty("minutes", NullValueHandling = NullValueHandling.Ignore)] public float? Minutes;
    [JsonProperty("fogSpeed", NullValueHandling = NullValueHandling.Ignore)] public float? FogSpeed;

    /// <summary>Size of the fog sphere; null = from the stage's length.</summary>
    [JsonProperty("fogSize", NullValueHandling = NullValueHandling.Ignore)] public float? FogSize;

    /// <summary>Native segment of the base island; null = not native.</summary>
    [JsonProperty("native", NullValueHandling = NullValueHandling.Ignore)] public int? Native;

    /// <summary>Day map the stage's piece comes from; null = a custom biome.</summary>
    [JsonProperty("level", NullValueHandling = NullValueHandling.Ignore)] public int? Level;
    [JsonProperty("levelPath", NullValueHandling = NullValueHandling.Ignore)] public string LevelPath;
    [JsonProperty("piece", NullValueHandling = NullValueHandling.Ignore)] public string Piece;
    [JsonProperty("variant", NullValueHandling = NullValueHandling.Ignore)] public string Variant;

    /// <summary>Index of an earlier stage whose space this one shares.</summary>
    [JsonProperty("sameAs", NullValueHandling = NullValueHandling.Ignore)] public int? SameAs;
}

/// <summary>
/// One slot of an expedition plan (expedition/1 "stages"): a local map ("local"), a workshop map
/// ("workshop", by Id and package) or a piece of the game ("vanilla", by Piece and Variant).
/// </summary>
public sealed class ExpeditionPlanStage
{
    [JsonProperty("kind")] public string Kind = "local";
    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public string Id;
    [JsonProperty("pkg", NullValueHandling = NullValueHandling.Ignore)] public string Pkg;
    [JsonProperty("piece", NullValueHandling = NullValueHandling.Ignore)] public string Piece;
    [JsonProperty("variant", NullValueHandling = NullValueHandling.Ignore)] public string Variant;
    [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)] public string Title;

    /// <summary>Biome size (S … XXL).</summary>
    [JsonProperty("size", NullValueHandling = NullValueHandling.Ignore)] public string Size;

    /// <summary>Day map chosen for a vanilla piece.</summary>
    [JsonProperty("level", NullValueHandling = NullValueHandling.Ignore)] public int? Level;
}

/// <summary>
/// The Nadir ending (base "nadir"): the way in ("fire" through campfires, "gems"), the campfires
/// that warp into it and the statue.
/// </summary>
public sealed class NadirSpec
{
    [JsonProperty("way", NullValueHandling = NullValueHandling.Ignore)] public string Way;

    /// <summary>Keys of the campfires that lead into the Nadir.</summary>
    [JsonProperty("fires", NullValueHandling = NullValueHandling.Ignore)] public List<string> Fires;

    /// <summary>Statue position (x, y, z); null = the default place.</summary>
    [JsonProperty("statue", NullValueHandling = NullValueHandling.Ignore)] public float[] Statue;
    [JsonProperty("statueYaw", NullValueHandling = NullValueHandling.Ignore)] public float? StatueYaw;
}
