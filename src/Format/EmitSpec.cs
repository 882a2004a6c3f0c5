using System;
using Newtonsoft.Json;

namespace LorviNex.Format;

/// <summary>
/// A rock emitter: it shoots copies of a prefab one after another. Every shot
/// lives for lifetime seconds, and at most max of them at a time.
/// </summary>
public sealed class EmitSpec
{
    /// <summary>what the shots are made of, a prefab keyword; the default is a sphere</summary>
    [JsonProperty("prefab")] public string Prefab = "prim:sphere";

    /// <summary>
    /// several prefabs at once, one drawn for each shot. Unset, the prefab
    /// above is the only one.
    /// </summary>
    [JsonProperty("prefabs", NullValueHandling = NullValueHandling.Ignore)] public string[]? Prefabs;

    [JsonProperty("spread")] public float Spread;

    /// <summary>how far along the direction the copy appears</summary>
    [JsonProperty("offset")] public float Offset;

    /// <summary>paint the shots are given</summary>
    [JsonProperty("look", NullValueHandling = NullValueHandling.Ignore)] public LookSpec? Look;

    [JsonProperty("hit", NullValueHandling = NullValueHandling.Ignore)] public HitSpec? Hit;

    /// <summary>hide the source</summary>
    [JsonProperty("hideSource")] public bool HideSource;

    /// <summary>the source's size in metres</summary>
    [JsonProperty("size", NullValueHandling = NullValueHandling.Ignore)] public float[]? Size;

    [JsonProperty("area", NullValueHandling = NullValueHandling.Ignore)] public float[]? Area;

    /// <summary>the shot's size</summary>
    [JsonProperty("scale")] public float Scale = 2;

    [JsonProperty("spin")] public float Spin;

    [JsonProperty("interval")] public float Interval = 3;

    /// <summary>the interval at the end of the ramp — 0 keeps interval the whole run</summary>
    [JsonProperty("intervalEnd")] public float IntervalEnd;

    /// <summary>time over which it has gone to intervalEnd, 0 at once</summary>
    [JsonProperty("ramp")] public float Ramp;

    [JsonProperty("physics", NullValueHandling = NullValueHandling.Ignore)] public string? Physics;

    /// <summary>
    /// False is the default and is left out of the output; only true is written.
    /// </summary>
    [JsonProperty("roll", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool Roll;

    /// <summary>
    /// Always three numbers by default; a file that gives another length replaces the array as it
    /// stands.
    /// </summary>
    [JsonProperty("velocity")] public float[] Velocity = new float[3];

    [JsonProperty("spawnOffset")] public float[] SpawnOffset = new float[3];

    [JsonProperty("mass")] public float Mass = 60;
    [JsonProperty("bounce")] public float Bounce = 0.2f;

    /// <summary>
    /// the material given each shot — a keyword or a PhysicsMaterial's
    /// Resources path; unset leaves the prefab's own
    /// </summary>
    [JsonProperty("material", NullValueHandling = NullValueHandling.Ignore)]
    public string? Material;

    [JsonProperty("sound", NullValueHandling = NullValueHandling.Ignore)]
    public string? Sound;

    [JsonProperty("breakSound", NullValueHandling = NullValueHandling.Ignore)]
    public string? BreakSound;

    [JsonProperty("lifetime")] public float Lifetime = 12;
    [JsonProperty("max")] public int Max = 8;

    /// <summary>
    /// copies out of each interval
    /// </summary>
    [JsonProperty("count")]
    public int Count = 1;

    /// <summary>
    /// Count is written only above 1, so the default single shot leaves no key; 0 or a negative
    /// count is not written either.
    /// </summary>
    public bool ShouldSerializeCount() => Count > 1;

    /// <summary>
    /// Spin, intervalEnd and ramp are written only when positive, so their zero defaults keep the
    /// file short.
    /// </summary>
    public bool ShouldSerializeSpin() => Spin > 0;

    public bool ShouldSerializeIntervalEnd() => IntervalEnd > 0;

    public bool ShouldSerializeRamp() => Ramp > 0;

    /// <summary>
    /// Matches "rock" in any case, so "Rock" and "ROCK" turn on rock physics too; null does not.
    /// </summary>
    [JsonIgnore]
    public bool RockPhysics => string.Equals(Physics, "rock", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// how many shots have come out by a given time — the interval changes in
    /// a straight line from interval to intervalEnd over ramp, and stays there
    /// </summary>
    public double ShotsUntil(double t)
    {
        // Clamped to at least 0.2 so a zero or negative interval cannot divide by zero or run
        // backwards; with interval 0 the rate is 5 shots a second.
        double i0 = Math.Max(0.2, Interval);
        // No ramp, or time not yet started: a fixed rate, so t = 9 with interval 3 gives 3 shots.
        // A negative t gives a negative count.
        if (IntervalEnd <= 0 || Ramp <= 0 || t <= 0)
            return t / i0;
        // Same floor as the start interval, so the logarithm's argument stays positive all through
        // the ramp.
        double i1 = Math.Max(0.2, IntervalEnd);
        double span = Ramp;

        // the interval at second s is i0 + b·s, so the shots out by t are
        // the integral of 1/that — logarithmic while it still changes, a
        // counted stretch at the end.
        double b = (i1 - i0) / span;
        // When start and end are almost equal, b is near zero and the logarithm form would divide
        // by it, so the fixed-rate form stands in.
        double Part(double x) => Math.Abs(b) < 1e-6 ? x / i0 : Math.Log((i0 + b * x) / i0) / b;
        // Past the ramp the end interval holds, so the shots after it are counted at the fixed end
        // rate, added to those from the ramp.
        return t < span ? Part(t) : Part(span) + (t - span) / i1;
    }
}
