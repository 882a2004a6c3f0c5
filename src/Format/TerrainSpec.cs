using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace LorviNex.Format;

/// <summary>
/// A height-field slab (peakmap/1 "terrain"): a grid of Size[0] × Size[1] vertices, CellSize
/// apart, centred on Origin and turned by Rot.
/// </summary>
public sealed class TerrainSpec
{
    [JsonProperty("id")] public string Id = "terrain";

    /// <summary>-1 (no compartment) is left out of saved JSON and set again when missing, as for props.</summary>
    [JsonProperty("segment", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate), DefaultValue(-1)]
    public int Segment = -1;

    [JsonProperty("alsoIn", NullValueHandling = NullValueHandling.Ignore)] public List<int> AlsoIn;
    [JsonProperty("ebene")] public int Ebene;
    [JsonProperty("group")] public string Group = "";

    /// <summary>Middle of the grid, x, y, z.</summary>
    [JsonProperty("origin")] public float[] Origin = new float[3];
    [JsonProperty("rot")] public float[] Rot = new float[3];

    /// <summary>Vertices along x and z, at least 2 each.</summary>
    [JsonProperty("size")] public int[] Size = { 33, 33 };
    [JsonProperty("cellSize")] public float CellSize = 2f;

    /// <summary>Each vertex sits on the ground below it, the heights come on top.</summary>
    [JsonProperty("conformToGround")] public bool ConformToGround;

    /// <summary>Depth of the underside; 0 = a thin sheet.</summary>
    [JsonProperty("thickness")] public float Thickness;

    [JsonProperty("heights", NullValueHandling = NullValueHandling.Ignore)] public HeightSpec Heights;

    /// <summary>null = rectangle; "round" or "free", cut along <see cref="Outline"/>.</summary>
    [JsonProperty("shape", NullValueHandling = NullValueHandling.Ignore)] public string Shape;

    /// <summary>Local outline as x, z pairs.</summary>
    [JsonProperty("outline", NullValueHandling = NullValueHandling.Ignore)] public float[] Outline;

    [JsonProperty("material")] public string Material = "";
    [JsonProperty("surface", NullValueHandling = NullValueHandling.Ignore)] public string Surface;

    /// <summary>Unity layer name; null or blank = "Terrain".</summary>
    [JsonProperty("layer", NullValueHandling = NullValueHandling.Ignore)] public string Layer;

    [JsonProperty("look", NullValueHandling = NullValueHandling.Ignore)] public LookSpec Look;
    [JsonProperty("when", NullValueHandling = NullValueHandling.Ignore)] public string When;
    [JsonProperty("unit", NullValueHandling = NullValueHandling.Ignore)] public string Unit;
    [JsonProperty("motion", NullValueHandling = NullValueHandling.Ignore)] public MotionSpec Motion;
    [JsonProperty("planet", NullValueHandling = NullValueHandling.Ignore)] public PlanetSpec Planet;
}

/// <summary>
/// Heights of a terrain grid: "flat" (Height everywhere), "radial" (a bell of Height over Radius)
/// or "b64" (Data: base64 of one little-endian 16-bit value per vertex, mapped onto Min..Max).
/// Unknown kinds count as flat.
/// </summary>
public sealed class HeightSpec
{
    [JsonProperty("kind")] public string Kind = "flat";
    [JsonProperty("height")] public float Height;
    [JsonProperty("radius")] public float Radius;
    [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)] public string Data;
    [JsonProperty("min")] public float Min;
    [JsonProperty("max")] public float Max;
}
