/*
 * JSON shape of a camp platform: a format tag, a props list, and optional scatters, spawns,
 * string-keyed dock anchors and a summit point, with positions stored as float arrays. Optional
 * members that are null are omitted when written.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LorviNex.Format;

public sealed class CampPlatformSpec
{
	/// <summary>
	/// Assigned to Format by default, so a new instance serializes with this tag.
	/// </summary>
	public const string CurrentFormat = "campPlatform/1";

	[JsonProperty("format")]
	public string Format = CurrentFormat;

	[JsonProperty("props")]
	public List<PropSpec> Props = new();

	[JsonProperty("scatters", NullValueHandling = NullValueHandling.Ignore)]
	public List<ScatterSpec> Scatters;

	[JsonProperty("spawns", NullValueHandling = NullValueHandling.Ignore)]
	public List<SpawnPointSpec> Spawns;

	[JsonProperty("anchors", NullValueHandling = NullValueHandling.Ignore)]
	public Dictionary<string, DockAnchor> Anchors;

	[JsonProperty("summit", NullValueHandling = NullValueHandling.Ignore)]
	public float[] Summit;
}

public sealed class DockAnchor
{
	[JsonProperty("start", NullValueHandling = NullValueHandling.Ignore)]
	public float[] Start;

	[JsonProperty("end",   NullValueHandling = NullValueHandling.Ignore)]
	public float[] End;

	[JsonProperty("checked", NullValueHandling = NullValueHandling.Ignore)]
	public List<int> Checked;
}
