using System;
using LorviNex.Build.Items;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorviNex.Build;

/// <summary>
/// Tracks whether the island scene is active and clears the map's displays
/// when it is left.
/// </summary>
internal sealed class WorldUi : MonoBehaviour
{
    private static bool _inIsland;
    internal static bool InIsland => _inIsland;

    private void Awake()
    {
        // Scene lookup failures are taken as not being on the island.
        try { _inIsland = SceneManager.GetActiveScene().name == "WilIsland"; }
        catch { _inIsland = false; }
        // Static handler; OnDestroy removes it, so a destroyed instance leaves no subscription
        // behind.
        SceneManager.activeSceneChanged += OnActiveSceneChanged;
    }

    private void OnDestroy() => SceneManager.activeSceneChanged -= OnActiveSceneChanged;

    private static void OnActiveSceneChanged(Scene before, Scene now)
    {
        bool island = now.name == "WilIsland";
        // Only a move from the island to another scene counts; a change between two other scenes
        // does nothing.
        bool left = _inIsland && !island;
        // The flag is updated before Leave runs, so Leave sees the new state.
        _inIsland = island;
        if (left) Leave(now.name);
    }

    /// <summary>
    /// Resets the map's displays and per-map state once when the island is left.
    /// </summary>
    internal static void Leave(string scene)
    {
        // One failing reset stops the ones after it. The warning is logged and the scene change
        // goes on.
        try
        {
            ForgeCourse.Reset();
            ForgeHud.Clear();
            ForgeGunplay.Reset();
            LorviNex.Npc.ForgeInteractUi.Clear();
            LorviNex.Teams.RoyaleDrop.Reset();
            LorviNex.Teams.MatchCombat.ResetLocal();
            Plugin.Trace($"[Forge] Insel verlassen ({scene}): Anzeigen der Karte aufgeräumt.");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[Forge] Aufräumen nach der Karte: {e.Message}"); }
    }
}
