using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorviNex.Airport;

/// <summary>
/// maps/_airport/airport.json: the extra pieces of the airport terminal and the scene paths of
/// originals to hide. Read and written by <see cref="AirportLayout"/>, edited through the bridge.
/// </summary>
internal sealed class AirportDoc
{
    [JsonProperty("pieces")] public List<AirportPiece> Pieces = new();

    /// <summary>Scene paths of original objects switched off while the terminal stands.</summary>
    [JsonProperty("hidden")] public List<string> Hidden = new();
}

/// <summary>
/// One piece: a copy of a scene object or a primitive ("prim:cube|plane|cylinder|sphere|quad"),
/// placed in world space, optionally textured, with a role that makes it a Workshop desk.
/// </summary>
internal sealed class AirportPiece
{
    [JsonProperty("id")] public string Id = "";

    /// <summary>Scene path of the object to copy, or "prim:" plus a shape name.</summary>
    [JsonProperty("source")] public string Source = "";

    /// <summary>World position; missing means the origin.</summary>
    [JsonProperty("pos")] public float[] Pos;

    /// <summary>World rotation as Euler angles in degrees.</summary>
    [JsonProperty("rot")] public float[] Rot;

    /// <summary>Local scale; missing keeps the copy's own scale.</summary>
    [JsonProperty("scale")] public float[] Scale;

    [JsonProperty("active")] public bool Active = true;

    /// <summary>"forge"/"terminal" (Workshop), "kiosk" (play), "mechanic" (edit) or "" for scenery.</summary>
    [JsonProperty("role")] public string Role = "";

    /// <summary>Text of the desk's interaction prompt.</summary>
    [JsonProperty("label")] public string Label = "";

    /// <summary>Primitives only: scene path of an object whose material the primitive takes.</summary>
    [JsonProperty("material", NullValueHandling = NullValueHandling.Ignore)] public string Material;

    /// <summary>Image file, relative to the _airport folder or absolute.</summary>
    [JsonProperty("texture", NullValueHandling = NullValueHandling.Ignore)] public string Texture;

    /// <summary>Part of the material names the texture goes onto; empty means every material.</summary>
    [JsonProperty("textureMaterial", NullValueHandling = NullValueHandling.Ignore)] public string TextureMaterial;

    /// <summary>Shader property for the texture; empty picks the main texture slot.</summary>
    [JsonProperty("textureProperty", NullValueHandling = NullValueHandling.Ignore)] public string TextureProperty;

    /// <summary>Gives meshes without a collider a mesh collider.</summary>
    [JsonProperty("collider")] public bool Collider;
}
