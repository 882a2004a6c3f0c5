namespace LorviNex.Format;

/// <summary>What a new map is made as in the workshop wizard.</summary>
public enum MapKind
{
    /// <summary>A single area with one biome.</summary>
    Single,

    /// <summary>Several biomes in a row like the game, joined by campfires.</summary>
    Ascent,

    /// <summary>The game's island.</summary>
    Island,

    /// <summary>The shore alone.</summary>
    Shore,

    /// <summary>One stage for expeditions (peakmap/1 kind "biome").</summary>
    Biome,
}
