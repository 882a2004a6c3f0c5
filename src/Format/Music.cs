using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace LorviNex.Format;

/// <summary>A piece of music from the map folder (map music, music zones).</summary>
public sealed class MusicSpec
{
    /// <summary>File path relative to the map folder.</summary>
    [JsonProperty("track", NullValueHandling = NullValueHandling.Ignore)] public string Track;

    [JsonProperty("volume")] public float Volume = 0.8f;

    /// <summary>Seconds of fading in and out.</summary>
    [JsonProperty("fade")] public float Fade = 2f;

    [JsonProperty("loop")] public bool Loop = true;

    [JsonIgnore] public bool HasTrack => !string.IsNullOrWhiteSpace(Track);
}

/// <summary>
/// The map's music (peakmap/1 "music"): its own background track and which of the game's pieces
/// play. A missing block means no track of its own and all of the game's music.
/// </summary>
public sealed class MapMusicSpec
{
    [JsonProperty("track", NullValueHandling = NullValueHandling.Ignore)] public MusicSpec Track;

    /// <summary>The game's music plays at all.</summary>
    [JsonProperty("game")] public bool Game = true;

    /// <summary>Keys of single game pieces switched off.</summary>
    [JsonProperty("gameOff", NullValueHandling = NullValueHandling.Ignore)] public List<string> GameOff;

    /// <summary>Does this game piece play: the game's music on and the key (case ignored) not switched off?</summary>
    public bool GameOn(string key) =>
        Game && (GameOff == null || !GameOff.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)));
}
