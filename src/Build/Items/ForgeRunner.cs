using System;
using System.Collections;
using UnityEngine;

namespace LorviNex.Build.Items;

/// <summary>
/// Runs delayed calls and coroutines for code that has no MonoBehaviour of its own. One hidden
/// host object lives across scene loads and is made again if something destroyed it.
/// </summary>
internal sealed class ForgeRunner : MonoBehaviour
{
    private static ForgeRunner _host;

    private static ForgeRunner Host
    {
        get
        {
            if (_host != null) return _host;
            var go = new GameObject("LorviNex_Runner");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _host = go.AddComponent<ForgeRunner>();
            return _host;
        }
    }

    /// <summary>Calls <paramref name="action"/> after <paramref name="seconds"/> of game time; 0 means
    /// the next frame. An exception in the call is logged, not passed on.</summary>
    internal static Coroutine After(float seconds, Action action) => Host.StartCoroutine(Later(seconds, action));

    internal static Coroutine Run(IEnumerator routine) => Host.StartCoroutine(routine);

    private static IEnumerator Later(float seconds, Action action)
    {
        if (seconds > 0f) yield return new WaitForSeconds(seconds);
        else yield return null;
        try { action?.Invoke(); }
        catch (Exception e) { Plugin.Log.LogWarning("[Forge] Verzögerter Aufruf: " + e); }
    }
}
