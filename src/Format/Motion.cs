using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorviNex.Format;

/// <summary>
/// How an object moves (a prop's, terrain's or unit's "motion"): rotate, swing, wobble and a
/// path, combinable. Parts left out (null) do not move; the times run on the round clock, or on
/// <see cref="Clock"/>.
/// </summary>
public sealed class MotionSpec
{
    [JsonProperty("rotate", NullValueHandling = NullValueHandling.Ignore)] public RotateSpec Rotate;
    [JsonProperty("swing", NullValueHandling = NullValueHandling.Ignore)] public SwingSpec Swing;
    [JsonProperty("wobble", NullValueHandling = NullValueHandling.Ignore)] public WobbleSpec Wobble;
    [JsonProperty("path", NullValueHandling = NullValueHandling.Ignore)] public PathSpec Path;

    /// <summary>Offset inside the object (x, y, z) the turning parts turn about.</summary>
    [JsonProperty("pivot", NullValueHandling = NullValueHandling.Ignore)] public float[] Pivot;

    /// <summary>Time offset in seconds, so equal objects don't move in step.</summary>
    [JsonProperty("offset")] public float Offset;

    /// <summary>Seconds over which spin speed and amplitude rise to full; 0 = full at once.</summary>
    [JsonProperty("ramp")] public float Ramp;

    /// <summary>Strength at the start of the ramp as a share (0.4 = 40 %).</summary>
    [JsonProperty("rampFrom")] public float RampFrom;

    /// <summary>Players standing on it or climbing it move along.</summary>
    [JsonProperty("carry")] public bool Carry = true;

    /// <summary>null = the round clock; "course" = the course clock; a flag clock starts when its flag is set.</summary>
    [JsonProperty("clock", NullValueHandling = NullValueHandling.Ignore)] public string Clock;

    /// <summary>Knockback of the moving surface.</summary>
    [JsonProperty("hit", NullValueHandling = NullValueHandling.Ignore)] public HitSpec Hit;

    /// <summary>Nothing moves: no rotate, swing or wobble, and no path with points.</summary>
    [JsonIgnore]
    public bool IsEmpty => Rotate == null && Swing == null && Wobble == null && (Path?.Points == null || Path.Points.Count == 0);

    /// <summary>
    /// Strength at time t: RampFrom at the start, rising linearly to 1 at Ramp seconds; always 1
    /// without a ramp.
    /// </summary>
    public float RampScale(float t)
    {
        if (!(Ramp > 0f)) return 1f;
        float from = Math.Clamp(RampFrom, 0f, 1f);
        float k = Math.Clamp(t / Ramp, 0f, 1f);
        return from + (1f - from) * k;
    }

    /// <summary>
    /// The time a speed has run by t, with the speed scaled by <see cref="RampScale"/>: the
    /// integral of the scale from 0 to t. Angle = speed × RampTime(t) then grows smoothly without a
    /// jump when the ramp ends; t itself without a ramp. Example: Ramp 10, RampFrom 0 gives 5 at
    /// t = 10 and 15 at t = 20.
    /// </summary>
    public float RampTime(float t)
    {
        if (!(Ramp > 0f)) return t;
        float from = Math.Clamp(RampFrom, 0f, 1f);
        if (t <= 0f) return t * from;
        if (t >= Ramp) return Ramp * (1f + from) * 0.5f + (t - Ramp);
        return from * t + (1f - from) * t * t / (2f * Ramp);
    }
}

/// <summary>Turns on and on.</summary>
public sealed class RotateSpec
{
    /// <summary>Degrees per second; negative turns the other way.</summary>
    [JsonProperty("speed")] public float Speed = 30f;

    /// <summary>Local axis; null = up.</summary>
    [JsonProperty("axis", NullValueHandling = NullValueHandling.Ignore)] public float[] Axis;
}

/// <summary>Swings back and forth like a pendulum.</summary>
public sealed class SwingSpec
{
    /// <summary>Amplitude in degrees to each side.</summary>
    [JsonProperty("angle")] public float Angle = 30f;

    /// <summary>Seconds for one full swing.</summary>
    [JsonProperty("period")] public float Period = 4f;

    /// <summary>Local axis; null = forward.</summary>
    [JsonProperty("axis", NullValueHandling = NullValueHandling.Ignore)] public float[] Axis;
}

/// <summary>A tilt that runs round in a circle, like a spinning top about to fall.</summary>
public sealed class WobbleSpec
{
    /// <summary>Tilt in degrees.</summary>
    [JsonProperty("angle")] public float Angle = 10f;

    /// <summary>Degrees per second the tilt runs round.</summary>
    [JsonProperty("speed")] public float Speed = 90f;
}

/// <summary>Travels between points given as offsets from the resting place (itself point 0).</summary>
public sealed class PathSpec
{
    [JsonProperty("points")] public List<float[]> Points = new();

    /// <summary>"pingpong" (back and forth), "loop" or "once".</summary>
    [JsonProperty("mode")] public string Mode = "pingpong";

    /// <summary>"linear" or eased (anything else).</summary>
    [JsonProperty("ease")] public string Ease = "smooth";

    /// <summary>Seconds waited at each point.</summary>
    [JsonProperty("wait")] public float Wait = 1f;

    /// <summary>Seconds per leg.</summary>
    [JsonProperty("duration")] public float Duration = 3f;

    /// <summary>Rolls along its way with this radius; 0 = no rolling.</summary>
    [JsonProperty("roll")] public float Roll;
}
