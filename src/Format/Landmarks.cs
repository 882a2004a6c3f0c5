/*
 * Describes, as JSON-bound data, objects the level already has, hazard zones, and the flow, liquid
 * and rise settings nested in them. NativeSpec and HazardSpec are the outer types. A hazard
 * carries an optional FlowSpec and LiquidSpec, and a liquid carries an optional RiseSpec. Fields
 * marked to ignore nulls are left out of the output when unset. Field initializers supply the
 * value used when the input lacks a key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorviNex.Format;

/// <summary>
/// An object the level already has, laid onto the given transform or hidden.
/// </summary>
public sealed class NativeSpec
{
    /// <summary>
    /// Name and Path default to empty strings, not null, so a missing key reads back as an empty
    /// string.
    /// </summary>
    [JsonProperty("name")] public string Name = "";

    [JsonProperty("segment")] public int Segment = -1;

    [JsonProperty("path")] public string Path = "";

    /// <summary>
    /// Pos, Rot and Scale stay null when absent, so code reading them must tell an unset transform
    /// from a zero one.
    /// </summary>
    [JsonProperty("pos")] public float[]? Pos;
    [JsonProperty("rot")] public float[]? Rot;
    [JsonProperty("scale")] public float[]? Scale;
    [JsonProperty("hidden")] public bool Hidden;

    /// <summary>where it sits at load</summary>
    [JsonProperty("orig")] public float[]? Orig;
}

/// <summary>
/// A hazard zone with a type that defaults to wind. It holds placement and size, plus optional
/// flow, liquid and music settings.
/// </summary>
public sealed class HazardSpec
{
    [JsonProperty("type")] public string Type = "wind";
    [JsonProperty("group")] public string Group = "";

    [JsonProperty("ebene")] public int Ebene;
    [JsonProperty("pos")] public float[]? Pos;

    [JsonProperty("activeIn")] public int ActiveIn = -1;

    /// <summary>
    /// Rot starts as three zeros and Size as 200 on each axis. A hazard read without them still has
    /// a full three-element array, and a supplied array replaces the default.
    /// </summary>
    [JsonProperty("rot")] public float[] Rot = new float[3];

    [JsonProperty("size")] public float[] Size = { 200, 200, 200 };
    [JsonProperty("segment")] public int Segment = -1;

    [JsonProperty("template")] public string Template = "";
    [JsonProperty("outline", NullValueHandling = NullValueHandling.Ignore)] public float[]? Outline;
    /// <summary>
    /// AlsoIn is null when absent, unlike Effects at the end, which starts as an empty list.
    /// </summary>
    [JsonProperty("alsoIn", NullValueHandling = NullValueHandling.Ignore)]
    public List<int>? AlsoIn;

    [JsonProperty("target", NullValueHandling = NullValueHandling.Ignore)]
    public float[]? Target;

    [JsonProperty("music", NullValueHandling = NullValueHandling.Ignore)] public MusicSpec? Music;
    [JsonProperty("rate")] public float Rate;
    [JsonProperty("amount")] public float Amount;
    /// <summary>
    /// HideOther and Visible are nullable, so an unset flag stays distinct from an explicit false
    /// and is left out of the output.
    /// </summary>
    [JsonProperty("hideOther", NullValueHandling = NullValueHandling.Ignore)] public bool? HideOther;
    [JsonProperty("visible", NullValueHandling = NullValueHandling.Ignore)] public bool? Visible;

    [JsonProperty("flow", NullValueHandling = NullValueHandling.Ignore)] public FlowSpec? Flow;

    [JsonProperty("targetYaw", NullValueHandling = NullValueHandling.Ignore)] public float? TargetYaw;
    [JsonProperty("twoWay", NullValueHandling = NullValueHandling.Ignore)] public bool? TwoWay;
    [JsonProperty("groupsA", NullValueHandling = NullValueHandling.Ignore)]
    public List<string>? GroupsA;
    [JsonProperty("groupsB", NullValueHandling = NullValueHandling.Ignore)]
    public List<string>? GroupsB;

    [JsonProperty("shape", NullValueHandling = NullValueHandling.Ignore)] public string? Shape;
    [JsonProperty("liquid", NullValueHandling = NullValueHandling.Ignore)] public LiquidSpec? Liquid;
    /// <summary>
    /// Effects starts as an empty list, so a missing key leaves it empty rather than null.
    /// </summary>
    [JsonProperty("effects")] public List<EffectSpec> Effects = new();
}

/// <summary>
/// Every field here is nullable and null-ignored, so a flow written back out holds only the keys
/// that were set.
/// </summary>
public sealed class FlowSpec
{
    [JsonProperty("length", NullValueHandling = NullValueHandling.Ignore)] public float? Length;
    [JsonProperty("width", NullValueHandling = NullValueHandling.Ignore)] public float? Width;
    [JsonProperty("depth", NullValueHandling = NullValueHandling.Ignore)] public float? Depth;
    [JsonProperty("push", NullValueHandling = NullValueHandling.Ignore)] public float? Push;
    [JsonProperty("speed", NullValueHandling = NullValueHandling.Ignore)] public float? Speed;

    [JsonProperty("delay", NullValueHandling = NullValueHandling.Ignore)] public float? Delay;

    [JsonProperty("clock", NullValueHandling = NullValueHandling.Ignore)] public string? Clock;

    [JsonProperty("pool", NullValueHandling = NullValueHandling.Ignore)] public bool? Pool;

    [JsonProperty("look", NullValueHandling = NullValueHandling.Ignore)] public string? Look;
}

/// <summary>
/// Like FlowSpec, each field is optional and left out when null. The length of the Color array is
/// not checked here.
/// </summary>
public sealed class LiquidSpec
{
    [JsonProperty("visibility", NullValueHandling = NullValueHandling.Ignore)] public float? Visibility;
    [JsonProperty("oxygen", NullValueHandling = NullValueHandling.Ignore)] public float? Oxygen;
    [JsonProperty("drown", NullValueHandling = NullValueHandling.Ignore)] public float? Drown;

    [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)] public float[]? Color;

    [JsonProperty("rise", NullValueHandling = NullValueHandling.Ignore)] public RiseSpec? Rise;
    [JsonProperty("cool", NullValueHandling = NullValueHandling.Ignore)] public float? Cool;
    [JsonProperty("heat", NullValueHandling = NullValueHandling.Ignore)] public float? Heat;

    [JsonProperty("sphere", NullValueHandling = NullValueHandling.Ignore)] public bool? Sphere;

    [JsonProperty("swim", NullValueHandling = NullValueHandling.Ignore)] public float? Swim;

    [JsonProperty("damage", NullValueHandling = NullValueHandling.Ignore)] public float? Damage;
}

/// <summary>
/// Height falls back to 20 and Seconds to 120 when absent, and Delay falls back to zero. Tide, Hold
/// and Clock are nullable and drop out of the output when null.
/// </summary>
public sealed class RiseSpec
{
    [JsonProperty("height")] public float Height = 20;
    [JsonProperty("seconds")] public float Seconds = 120;
    [JsonProperty("delay")] public float Delay;
    [JsonProperty("tide", NullValueHandling = NullValueHandling.Ignore)] public bool? Tide;
    [JsonProperty("hold", NullValueHandling = NullValueHandling.Ignore)] public float? Hold;
    [JsonProperty("clock", NullValueHandling = NullValueHandling.Ignore)] public string? Clock;
}
