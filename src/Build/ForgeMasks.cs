using UnityEngine;
using Zorro.Core;
using Unity.Profiling;
using Newtonsoft.Json;
using Photon.Pun;
using ExitGames.Client.Photon;
using LorviNex.Bridge;

namespace LorviNex.Build
{
    /// <summary>Maskenkombinationen für Raycasts – am selben Ort, damit alle dieselben Schichtenzahlen sehen.</summary>
    internal static class ForgeMasks
    {
        /// <summary>
        /// Computed once at type initialisation; any name missing from the project's layers
        /// contributes no bits to the mask.
        /// </summary>
        internal static readonly int Terrain = LayerMask.GetMask("Terrain");
        internal static readonly int TerrainMap = LayerMask.GetMask("Terrain", "Map");
        internal static readonly int TerrainMapDefault = LayerMask.GetMask("Terrain", "Map", "Default");
        /// <summary>What a piece set over the map can rest on: the forge's own parts (terrain layer) over the map's ground.</summary>
        internal static readonly int TerrainOverMap = LayerMask.GetMask("Terrain", "Map");
        /// <summary>
        /// This is a layer index, not a bitmask like the fields above, and it is -1 if no layer
        /// named "Terrain" exists.
        /// </summary>
        internal static readonly int TerrainLayer = LayerMask.NameToLayer("Terrain");
    }
}
