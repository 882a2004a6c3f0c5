/*
 * Holds the JSON shape of a custom rock and its named materials for Newtonsoft.Json, with each
 * field bound to the key given in its JsonProperty attribute.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorviNex.Format;

/// <summary>
/// A rock that does not ship with the game, with the materials its renderer
/// wants.
/// </summary>
public sealed class CustomRockSpec
{
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string? Name;
    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)] public string? Source;
    /// <summary>
    /// Unlike the fields around it, Rock has no null-ignore setting of its own, so whether a null
    /// rock is written out depends on the serializer's settings.
    /// </summary>
    [JsonProperty("rock")] public RockSpec? Rock;
    [JsonProperty("materials", NullValueHandling = NullValueHandling.Ignore)]
    public Dictionary<string, MaterialDefSpec>? Materials;
}

/// <summary>
/// A material the level has that the game's loose set does not.
/// </summary>
public sealed class MaterialDefSpec
{
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string? Name;
    [JsonProperty("base", NullValueHandling = NullValueHandling.Ignore)] public string? Base;
    [JsonProperty("texture", NullValueHandling = NullValueHandling.Ignore)] public string? Texture;
    [JsonProperty("tiling", NullValueHandling = NullValueHandling.Ignore)] public float? Tiling;
    [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)] public string? Color;
    [JsonProperty("top", NullValueHandling = NullValueHandling.Ignore)] public string? Top;
    [JsonProperty("scale", NullValueHandling = NullValueHandling.Ignore)] public float? Scale;
    [JsonProperty("smoothness", NullValueHandling = NullValueHandling.Ignore)] public float? Smoothness;
    [JsonProperty("sound", NullValueHandling = NullValueHandling.Ignore)] public string? Sound;
    /// <summary>
    /// Set keeps raw JSON tokens by key, so each value holds whatever JSON type it was given
    /// instead of being bound to a fixed field type.
    /// </summary>
    [JsonProperty("set", NullValueHandling = NullValueHandling.Ignore)] public Dictionary<string, Newtonsoft.Json.Linq.JToken>? Set;
}
