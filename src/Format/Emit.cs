using Newtonsoft.Json;

namespace LorviNex.Format;

/// <summary>
/// How something looks: one color, or — when color2 is set — two in the
/// chosen pattern. patternSize scales the pattern.
/// </summary>
public sealed class LookSpec
{
    [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)] public string? Color;
    [JsonProperty("color2", NullValueHandling = NullValueHandling.Ignore)] public string? Color2;
    [JsonProperty("pattern", NullValueHandling = NullValueHandling.Ignore)] public string? Pattern;
    [JsonProperty("patternSize", NullValueHandling = NullValueHandling.Ignore)] public float? PatternSize;
    [JsonProperty("texture", NullValueHandling = NullValueHandling.Ignore)] public string? Texture;
    [JsonProperty("tiling", NullValueHandling = NullValueHandling.Ignore)] public float? Tiling;
    [JsonProperty("smoothness", NullValueHandling = NullValueHandling.Ignore)] public float? Smoothness;
    [JsonProperty("metallic", NullValueHandling = NullValueHandling.Ignore)] public float? Metallic;
    [JsonProperty("glow", NullValueHandling = NullValueHandling.Ignore)] public float? Glow;
    [JsonProperty("glowColor", NullValueHandling = NullValueHandling.Ignore)] public string? GlowColor;
    [JsonProperty("opacity", NullValueHandling = NullValueHandling.Ignore)] public float? Opacity;
    [JsonProperty("cutout", NullValueHandling = NullValueHandling.Ignore)] public bool? Cutout;
    [JsonProperty("pixel", NullValueHandling = NullValueHandling.Ignore)] public bool? Pixel;
    [JsonProperty("alignWorld", NullValueHandling = NullValueHandling.Ignore)] public bool? AlignWorld;
}

/// <summary>
/// Every field here is always written, defaults included; a missing key on read keeps the default
/// below.
/// </summary>
public sealed class DropSpec
{
    /// <summary>the height above the spawn spot it is dropped from</summary>
    [JsonProperty("height")] public float Height = 300;

    /// <summary>
    /// Seconds are not enforced; 0 means no wait, and nothing here rejects a negative value.
    /// </summary>
    [JsonProperty("delay")] public float Delay;

    [JsonProperty("speed")] public float Speed = 8; // fall speed

    /// <summary>time between each one's start; 0 drops them all at once</summary>
    [JsonProperty("stagger")] public float Stagger;

    /// <summary>open a parachute and come down on it</summary>
    [JsonProperty("chute")] public bool Chute = true;

    /// <summary>how big the chute is, 1 = the model as made</summary>
    [JsonProperty("chuteScale")] public float ChuteScale = 1;
}
