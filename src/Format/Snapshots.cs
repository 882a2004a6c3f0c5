/*
 * Holds two JSON-bound records. The first is a template taken from a scene object by path and
 * source name. The second is a counter with a maximum, plain and En-suffixed message variants, and
 * HUD and announce flags that default to on.
 */
using Newtonsoft.Json;

namespace LorviNex.Format;

public sealed class SceneTemplateSpec
{
    [JsonProperty("sourceName")] public string SourceName = "";
    [JsonProperty("path")] public string Path = "";

    /// <summary>
    /// Orig has no null-ignore setting, while Revive below is dropped from the output when null.
    /// </summary>
    [JsonProperty("orig")] public float[]? Orig;

    [JsonProperty("revive", NullValueHandling = NullValueHandling.Ignore)] public bool? Revive;
    [JsonProperty("name")] public string Name = "";
}

public sealed class CounterSpec
{
    [JsonProperty("id")] public string Id = "";
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string? Name;
    [JsonProperty("nameEn", NullValueHandling = NullValueHandling.Ignore)] public string? NameEn;
    [JsonProperty("max")] public int Max;
    [JsonProperty("if", NullValueHandling = NullValueHandling.Ignore)] public string? If;

    [JsonProperty("say", NullValueHandling = NullValueHandling.Ignore)] public string? Say;
    [JsonProperty("sayEn", NullValueHandling = NullValueHandling.Ignore)] public string? SayEn;
    [JsonProperty("doneSay", NullValueHandling = NullValueHandling.Ignore)] public string? DoneSay;
    [JsonProperty("doneSayEn", NullValueHandling = NullValueHandling.Ignore)] public string? DoneSayEn;

    /// <summary>
    /// Hud and Announce default to true, so only an explicit false in the input turns them off.
    /// </summary>
    [JsonProperty("hud")] public bool Hud = true;
    [JsonProperty("announce")] public bool Announce = true;
}
