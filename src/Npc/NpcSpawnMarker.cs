using UnityEngine;

namespace LorviNex.Npc;

/// <summary>
///     Marker for a configured NPC spawner, carrying the variant, count, radius, respawn time and wave flag.
/// </summary>
internal sealed class NpcSpawnMarker : MonoBehaviour
{
    /// <summary>The variant this marker spawns.</summary>
    internal string TypeId;

    /// <summary>
    /// Respawn time for spawned NPCs; the wave flag travels with it.
    /// </summary>
    internal float Respawn;

    internal bool Wave;

    internal int Count = 1;

    internal float Radius = 2f;

    private bool _hidden;

    /// <summary>Hides or shows the marker's renderers, colliders and animations.</summary>
    internal void Hide(bool hide)
    {
        // Repeated calls with the same state do nothing.
        if (_hidden == hide) return;
        _hidden = hide;
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = !hide;
        foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = !hide;
        // Includes inactive children so parts enabled later follow the hidden state.
        foreach (Animation a in GetComponentsInChildren<Animation>(true)) a.enabled = !hide;
    }
}
