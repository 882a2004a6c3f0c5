/*
 * Describes a biome as JSON data (a size code, an optional explicit box, start and end platforms)
 * and supplies static geometry rules. The rules turn a size code into box dimensions, default
 * platform positions, room bounds and clamped positions. Vectors go into JSON as float arrays: Vec
 * reads them back with a fallback, and Arr writes them rounded to two decimals.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

namespace LorviNex.Format;

public sealed class BiomeSpec
{
	[JsonProperty("version")]
	public int Version = 1;

	/// <summary>
	/// Size code; BiomeRules.Box matches it case-insensitively and ignores surrounding whitespace.
	/// </summary>
	[JsonProperty("size")]
	public string Size = "M";

	[JsonProperty("box")]
	public float[] Box;

	[JsonProperty("start")]
	public BiomePlatformSpec Start = new();

	[JsonProperty("end")]
	public BiomePlatformSpec End = new();

	[JsonProperty("character")]
	public string Character = "Tropics";

	/// <summary>
	/// Nullable members with NullValueHandling.Ignore are left out of the JSON while unset.
	/// </summary>
	[JsonProperty("estMinutes", NullValueHandling = NullValueHandling.Ignore)]
	public int? EstMinutes;

	[JsonProperty("seaLevel", NullValueHandling = NullValueHandling.Ignore)]
	public float? SeaLevel;
}

public sealed class BiomePlatformSpec
{
	[JsonProperty("pos")]
	public float[] Pos;

	[JsonProperty("style", NullValueHandling = NullValueHandling.Ignore)]
	public string Style;
}

public static class BiomeRules
{
	public static readonly string[] Sizes = { "S", "M", "L", "XL", "XXL" };

	public static readonly Vector3 Transition = new (60, 40, 40);

	public const string Kind = "biome";

	public const float PlatformWidth = 30;

	public const float PlatformDepth = 24;

	public const float PlatformThickness = 2;

	public const float SocketHeight = 40;

	public const float VoidBelow = 50;

	/// <summary>
	/// Spans Z from half the transition depth behind start to half a platform depth in front. For
	/// start.z = 40 that is 20 to 52, giving center z 36 and size (60, 40, 32).
	/// </summary>
	public static Bounds StartRoom(Vector3 start)
	{
		float back  = start.z - Transition.z * 0.5f;
		float front = start.z + PlatformDepth * 0.5f;
		return new Bounds(new Vector3(start.x, start.y, (back + front) * 0.5f), new Vector3(Transition.x, Transition.y, front - back));
	}

	/// <summary>
	/// Mirror of StartRoom: half a platform depth behind end, half the transition depth in front.
	/// </summary>
	public static Bounds EndRoom(Vector3 end)
	{
		float back  = end.z - PlatformDepth * 0.5f;
		float front = end.z + Transition.z * 0.5f;
		return new Bounds(new Vector3(end.x, end.y, (back + front) * 0.5f), new Vector3(Transition.x, Transition.y, front - back));
	}

	/// <summary>
	/// Returns null for a null or unknown code, which IsSize relies on; " m " yields (350, 450,
	/// 600).
	/// </summary>
	public static Vector3? Box(string size)
	{
		switch ((size ?? "").Trim().ToUpperInvariant())
		{
			case "S":   return new Vector3(250, 350, 400);
			case "M":   return new Vector3(350, 450, 600);
			case "L":   return new Vector3(450, 650, 850);
			case "XL":  return new Vector3(700, 1000, 1500);
			case "XXL": return new Vector3(1000, 1500, 3000);
			default:    return null;
		}
	}

	public static bool IsSize(string size) => Box(size).HasValue;

	/// <summary>
	/// For the M box (height 450) the start lands at y = round(67.5) = 68, z = 40; DefaultEnd gives
	/// y = 270, z = 560.
	/// </summary>
	public static Vector3 DefaultStart(Vector3 box) => new(0, Mathf.Round(box.y * 0.15f), SocketHeight);

	public static Vector3 DefaultEnd(Vector3 box) => new(0, Mathf.Round(box.y * 0.6f), box.z - SocketHeight);

	public static Bounds BoxBounds(Vector3 box) => new(new Vector3(0, box.y * 0.5f, box.z * 0.5f), box);

	/// <summary>
	/// Keeps a whole platform inside the box. halfX is floored at 0, so a box narrower than a
	/// platform pins x to 0; box x 250 gives limits ±110.
	/// </summary>
	public static Vector3 ClampTop(Vector3 top, Vector3 box)
	{
		float halfX = Mathf.Max(0, box.x * 0.5f - PlatformWidth * 0.5f);
		return new Vector3(
			Mathf.Clamp(top.x, -halfX, halfX),
			Mathf.Clamp(top.y, 0, box.y),
			Mathf.Clamp(top.z, PlatformDepth * 0.5f, box.z - PlatformDepth * 0.5f));
	}

	public static float StartPlaneZ(Vector3 start) => start.z - PlatformDepth * 0.5f;

	public static float EndPlaneZ(Vector3 end) => end.z + PlatformDepth * 0.5f;

	/// <summary>
	/// Null or short arrays give the fallback; elements past the third are ignored.
	/// </summary>
	public static Vector3 Vec(float[] v, Vector3 fallback)
	{
		if (v == null || v.Length < 3)
			return fallback;
		return new Vector3(v[0], v[1], v[2]);
	}

	public static float[] Arr(Vector3 v) => new[]
	{
		(float)Math.Round(v.x, 2),
		(float)Math.Round(v.y, 2),
		(float)Math.Round(v.z, 2)
	};
}
