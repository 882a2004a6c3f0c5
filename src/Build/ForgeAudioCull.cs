using System.Collections.Generic;
using Peak;
using UnityEngine;

namespace LorviNex.Build;

/// <summary>
/// Culling for the looping 3D audio sources under the map root: every half second only the nearest
/// <c>Cap</c> sources within their max distance keep playing, the others are stopped and resumed
/// at a random point of their clip once they come back into range.
/// </summary>
internal sealed class ForgeAudioCull : MonoBehaviour
{
    private const float Tick = 0.5f;

    private static ForgeAudioCull _instance;
    private readonly HashSet<AudioSource> _stopped = new HashSet<AudioSource>();

    /// <summary>Maximum number of looping sources playing at once; 0 or less switches the culling off.</summary>
    internal static int Cap = 32;

    private AudioListener _listener;
    private float _next;

    // Self-measurement: what the culling costs per sweep, how many sources it manages
    // and how many of them it holds stopped.
    internal static int Managed;
    internal static int Playing;
    internal static int Stopped;
    internal static float LastMs;

    internal static void Ensure()
    {
        // Only one instance exists, and only on forge maps.
        if (_instance != null || !ForgeMusic.OnForgeMap)
            return;
        _instance = new GameObject("LorviNex_AudioCull").AddComponent<ForgeAudioCull>();
    }

    private void OnDestroy()
    {
        if (_instance == this)
            _instance = null;
    }

    private void Update()
    {
        // Unscaled time keeps the sweeps running while the time scale is 0.
        if (Time.unscaledTime < _next)
            return;
        _next = Time.unscaledTime + Tick;
        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        Run();
        LastMs = (float)watch.Elapsed.TotalMilliseconds;
    }

    private void Run()
    {
        MapHandler handler = Zorro.Core.Singleton<MapHandler>.Instance;
        Transform map = handler != null ? MapBuilder.FindRoot(handler) : null;
        if (map == null || Cap <= 0)
        {
            ReleaseAll();
            return;
        }
        if (_listener == null || !_listener.isActiveAndEnabled)
            _listener = Object.FindAnyObjectByType<AudioListener>();
        if (_listener == null)
            return;
        Vector3 origin = _listener.transform.position;
        _work.Clear();
        // Destroyed sources are dropped from the stopped set.
        _stopped.RemoveWhere(s => s == null);
        // every looping source under the map, whether playing or held by the culling, is up for the cap
        foreach (AudioSource src in Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            // Only enabled, looping, mostly 3D sources (spatial blend 0.5 or more) with a clip
            // take part.
            if (!src.enabled || !src.loop || src.clip == null || src.spatialBlend < 0.5f)
                continue;
            // Sources held stopped by the culling stay in the list, so they can win a slot back.
            if (!(src.isPlaying || _stopped.Contains(src)))
                continue;
            if (!src.transform.IsChildOf(map))
                continue;
            _work.Add((src, (src.transform.position - origin).sqrMagnitude));
        }
        _work.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        int playing = 0;
        for (int i = 0; i < _work.Count; i++)
        {
            (AudioSource src, float d2) = _work[i];
            // A source is kept only if it is among the nearest Cap sources and within its max
            // distance; both sides are squared.
            bool keep = i < Cap && d2 <= src.maxDistance * src.maxDistance;
            if (keep)
            {
                if (_stopped.Remove(src))
                {
                    // Only sources this culling stopped are restarted. The random start keeps
                    // equal loops from playing in phase, and the 0.1 s margin keeps the time below
                    // the clip length.
                    src.time = Random.Range(0f, Mathf.Max(0f, src.clip.length - 0.1f));
                    src.Play();
                }
                playing++;
            }
            else if (src.isPlaying)
            {
                src.Stop();
                _stopped.Add(src);
            }
        }
        Managed = _work.Count;
        Playing = playing;
        Stopped = _stopped.Count;
    }

    /// <summary>No map or culling off: whatever still exists and was stopped is allowed to play again.</summary>
    private void ReleaseAll()
    {
        // Only sources that are still active and enabled play again, but the set is cleared either
        // way.
        foreach (AudioSource src in _stopped)
        {
            if (src != null && src.isActiveAndEnabled)
                src.Play();
        }
        _stopped.Clear();
        Stopped = Playing = Managed = 0;
    }

    private readonly List<(AudioSource, float)> _work = new List<(AudioSource, float)>();
}
