/*
 * Describes in JSON a scatter pass: which prefabs to place, how many, over what area and with
 * which checks. ScatterSpec is the root, and ScatterPlanetSpec, ScatterRockSpec, WeatherSpec and
 * ScatterSourceSpec hang off its nullable fields. AssetSpec stands apart and lists prefabs against
 * a file and its hash. Modifiers and constraints stay as raw JSON objects, so their contents are
 * not checked at this layer.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorviNex.Format;

/// <summary>
/// A set of prefabs scattered across an area.
/// </summary>
public sealed class ScatterSpec
{
    [JsonProperty("name")] public string Name = "scatter";

    [JsonProperty("segment")] public int Segment = -1;

    [JsonProperty("group")] public string Group = "";

    [JsonProperty("layer")] public int Layer;

    [JsonProperty("alsoIn", NullValueHandling = NullValueHandling.Ignore)]
    public List<int>? AlsoIn;

    [JsonProperty("bark", NullValueHandling = NullValueHandling.Ignore)] public string? Bark;

    /// <summary>falls from height instead of spawning in place</summary>
    [JsonProperty("drop", NullValueHandling = NullValueHandling.Ignore)] public DropSpec? Drop;

    /// <summary>
    /// Prefabs starts as an empty array rather than null, so iterating it needs no null check when
    /// the key is missing.
    /// </summary>
    [JsonProperty("prefabs")] public string[] Prefabs = Array.Empty<string>();

    /// <summary>
    /// Count falls back to 100 when absent, and Chance further down falls back to 1.
    /// </summary>
    [JsonProperty("count")] public int Count = 100;

    // ---- area

    [JsonProperty("layerType")] public string LayerType = "TerrainMap";

    [JsonProperty("openSky")] public bool OpenSky;

    [JsonProperty("material")] public string Material = "";

    /// <summary>
    /// area in metres
    /// </summary>
    [JsonProperty("size")] public float[] Size = { 50, 50 };
    /// <summary>
    /// Size defaults to a two-element array of 50 by 50, while Center below defaults to three
    /// zeros.
    /// </summary>
    [JsonProperty("mode")] public string Mode = "top-down";

    [JsonProperty("center")] public float[] Center = new float[3];
    [JsonProperty("chance")] public float Chance = 1;
    [JsonProperty("layerOnly")] public bool LayerOnly = true;

    [JsonProperty("selfCheck")] public bool SelfCheck = true;

    /// <summary>
    /// Rotation defaults to 90, 0, 0 rather than all zeros.
    /// </summary>
    [JsonProperty("rotation")] public float[] Rotation = { 90, 0, 0 };

    /// <summary>
    /// These fall back to 100 and 500 when their keys are absent.
    /// </summary>
    [JsonProperty("heightAboveCenter")] public float HeightAboveCenter = 100;
    [JsonProperty("rayLength")] public float RayLength = 500;

    [JsonProperty("cave", NullValueHandling = NullValueHandling.Ignore)] public string? Cave;
    [JsonProperty("planet", NullValueHandling = NullValueHandling.Ignore)] public ScatterPlanetSpec? Planet;
    [JsonProperty("rock", NullValueHandling = NullValueHandling.Ignore)] public ScatterRockSpec? Rock;

    [JsonProperty("noOverlap")] public bool NoOverlap;

    [JsonProperty("groundCheck")] public bool GroundCheck;

    [JsonProperty("paint", NullValueHandling = NullValueHandling.Ignore)]
    public float[]? Paint;

    [JsonProperty("paintObjects", NullValueHandling = NullValueHandling.Ignore)]
    public bool? PaintObjects;

    [JsonProperty("headroom")] public float Headroom;

    /// <summary>
    /// DefaultValueHandling.Ignore leaves avoidProps out of the output while it is false, and
    /// stableSeed below works the same way.
    /// </summary>
    [JsonProperty("avoidProps", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool AvoidProps;

    [JsonProperty("weather", NullValueHandling = NullValueHandling.Ignore)] public WeatherSpec? Weather;

    [JsonProperty("seed")] public int Seed;

    [JsonProperty("reroll", NullValueHandling = NullValueHandling.Ignore)] public bool? Reroll;
    /// <summary>
    /// Rerolls reads Reroll with a missing value taken as false. Rerolls is marked JsonIgnore, so
    /// it is never written itself.
    /// </summary>
    [JsonIgnore] internal bool Rerolls => Reroll ?? false;

    [JsonProperty("stableSeed", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool StableSeed;

    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)] public ScatterSourceSpec? Source;

    [JsonProperty("nestedGeneration")] public bool NestedGeneration;

    /// <summary>
    /// Both lists start empty, so a missing key leaves them empty rather than null. Each element is
    /// kept as an untyped JObject.
    /// </summary>
    [JsonProperty("modifiers")] public List<JObject> Modifiers = new();
    [JsonProperty("constraints")] public List<JObject> Constraints = new();
}

public sealed class ScatterSourceSpec
{
    [JsonProperty("stage")] public int Stage;
    [JsonProperty("index")] public int Index;
    [JsonProperty("hash")] public string Hash = "";
}

public sealed class ScatterPlanetSpec
{
    [JsonProperty("of", NullValueHandling = NullValueHandling.Ignore)] public string? Of;

    [JsonProperty("center", NullValueHandling = NullValueHandling.Ignore)] public float[]? Center;
    [JsonProperty("dir", NullValueHandling = NullValueHandling.Ignore)] public float[]? Dir;
    [JsonProperty("innerAngle")] public float InnerAngle;

    [JsonProperty("points", NullValueHandling = NullValueHandling.Ignore)] public float[]? Points;

    /// <summary>
    /// Angle falls back to 180 when absent, while InnerAngle above falls back to zero.
    /// </summary>
    [JsonProperty("angle")] public float Angle = 180;

    /// <summary>
    /// ray cast along the direction from this distance off the centre
    /// </summary>
    [JsonProperty("rayFrom", NullValueHandling = NullValueHandling.Ignore)] public float? RayFrom;
    /// <summary>
    /// RayTo is a plain float that defaults to zero, unlike the nullable RayFrom above, which is
    /// left out of the output when unset.
    /// </summary>
    [JsonProperty("rayTo")] public float RayTo;
}

public sealed class ScatterRockSpec
{
    [JsonProperty("of")] public string Of = "";

    /// <summary>
    /// Whole falls back to true and Align to up when their keys are absent.
    /// </summary>
    [JsonProperty("whole")] public bool Whole = true;

    [JsonProperty("facing", NullValueHandling = NullValueHandling.Ignore)] public float[]? Facing;

    [JsonProperty("paint", NullValueHandling = NullValueHandling.Ignore)] public float[]? Paint;

    [JsonProperty("align")] public string Align = "up";
    [JsonProperty("side", NullValueHandling = NullValueHandling.Ignore)] public string? Side;

    [JsonProperty("toward", NullValueHandling = NullValueHandling.Ignore)] public float[]? Toward;
    [JsonProperty("towardAngle", NullValueHandling = NullValueHandling.Ignore)] public float? TowardAngle;
}

public sealed class WeatherSpec
{
    /// <summary>
    /// Kind falls back to zone, Height to 120 and Depth to 20 when absent.
    /// </summary>
    [JsonProperty("kind")] public string Kind = "zone";
    [JsonProperty("music", NullValueHandling = NullValueHandling.Ignore)] public MusicSpec? Music;

    [JsonProperty("effects")] public List<EffectSpec> Effects = new();

    [JsonProperty("height")] public float Height = 120;

    [JsonProperty("depth")] public float Depth = 20;
    [JsonProperty("rate")] public float Rate;
    [JsonProperty("amount")] public float Amount;
}

public sealed class AssetSpec
{
    [JsonProperty("id")] public string? Id;

    [JsonProperty("file")] public string? File;

    /// <summary>
    /// Sha256 and the other strings here have no null-ignore setting, unlike most optional strings
    /// in this file.
    /// </summary>
    [JsonProperty("sha256")] public string? Sha256;

    [JsonProperty("prefabs")] public string[] Prefabs = Array.Empty<string>();
}
