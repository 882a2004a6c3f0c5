/*
 * JSON shape of an expedition: identity and display fields, an optional camp platform, a seed, an
 * ordered stage list, and start and end records that carry only a kind string. A new plan defaults
 * to a "crash" start, a "summit" end, fog on and Ascent -1.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LorviNex.Format;

public sealed class ExpeditionPlan
{
	public const string CurrentFormat = "expedition/1";

	[JsonProperty("format")]
	public string Format = CurrentFormat;

	[JsonProperty("id")]
	public string Id = "";

	[JsonProperty("title")]
	public string Title = "";

	[JsonProperty("author")]
	public string Author = "";

	[JsonProperty("ascent")]
	public int Ascent = -1;

	[JsonProperty("fog")]
	public bool Fog = true;

	/// <summary>
	/// DefaultValueHandling.Ignore drops hideStages from the JSON while it is false.
	/// </summary>
	[JsonProperty("hideStages", DefaultValueHandling = DefaultValueHandling.Ignore)]
	public bool HideStages;

	[JsonProperty("platform", NullValueHandling = NullValueHandling.Ignore)]
	public CampPlatformSpec Platform;

	[JsonProperty("start")]
	public ExpeditionEnd Start = new ExpeditionEnd { Kind = "crash" };

	[JsonProperty("seed")]
	public int Seed;

	[JsonProperty("stages")]
	public List<ExpeditionPlanStage> Stages = new();

	[JsonProperty("end")]
	public ExpeditionEnd End = new ExpeditionEnd { Kind = "summit" };
}

public sealed class ExpeditionEnd
{
	[JsonProperty("kind")]
	public string Kind = "";
}
