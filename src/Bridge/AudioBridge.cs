using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Airport;
using LorviNex.Build;
using UnityEngine;
using UnityEngine.Audio;
using Zorro.Core;

namespace LorviNex.Bridge;

/// <summary>
/// Audio-Inspektion über die Bridge.
/// </summary>
internal static class AudioBridge
{
    private static readonly string[] MixerParams =
        {"MasterVolume", "SFXVolume", "MusicVolume", "VoiceVolume", "LoadingFade", "EffectsStrength", "VoicePitch"};

    /// <summary>
    /// "audio.state": der Audio-Zustand der laufenden Szene. Zählt das Voice-Paar
    /// (real/virtuell) und die aktiven und spielenden AudioSources und gruppiert die spielenden
    /// nach Herkunft; dazu Listener und Mischpulte.
    ///
    /// cap (optional) = max(0,x) — setzt den Deckel des Cull (ForgeAudioCull.Cap).
    /// </summary>
    [BridgeMethod("audio.state")]
    private static void State(JObject p, EditorBridge.Job job)
    {
        // A cap in the request is applied before the report is built, so the reply already shows
        // the new value; negative values are clamped to zero.
        if (p?["cap"] != null)
            ForgeAudioCull.Cap = Math.Max(0, p.Value<int>("cap"));

        var cfg = AudioSettings.GetConfiguration();
        var map = Singleton<MapHandler>.Instance;
        // Without a MapHandler the root stays null, and then no source counts as forge-owned.
        var root = map != null ? LorviNex.Build.MapBuilder.FindRoot(map) : null;

        // Inactive objects are included so "sources" is the total; the loop then counts only
        // active and enabled ones.
        var srcs = UnityEngine.Object.FindObjectsByType<AudioSource>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);
        int active = 0, playing = 0, virt = 0, loops = 0, forge = 0;
        var by = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var s in srcs)
        {
            if (s == null || !s.isActiveAndEnabled) continue;
            active++;
            // Only playing sources go into the virtual, loop, forge and origin counts.
            if (!s.isPlaying) continue;
            playing++;
            if (s.isVirtual) virt++;
            if (s.loop) loops++;
            // Quellen unter der Forge-Wurzel werden eigens gezählt und markiert.
            var isForge = root != null && s.transform.IsChildOf(root);
            if (isForge) forge++;
            // The "forge:" prefix keeps a forge-owned origin apart from a game origin with the
            // same prefab name.
            var key = (isForge ? "forge:" : "") + Origin(s.transform);
            by[key] = by.TryGetValue(key, out var c) ? c + 1 : 1;
        }
        // "top" keeps the twelve origins with the most playing sources; ties keep no fixed order.
        job.Complete(new JObject
        {
            ["voices"] = new JObject {["real"] = cfg.numRealVoices, ["virtual"] = cfg.numVirtualVoices},
            ["sources"] = srcs.Length,
            ["active"] = active,
            ["playing"] = playing,
            ["virtualPlaying"] = virt,
            ["loopsPlaying"] = loops,
            ["forgePlaying"] = forge,
            ["cull"] = new JObject
            {
                ["cap"] = ForgeAudioCull.Cap,
                ["managed"] = ForgeAudioCull.Managed,
                ["playing"] = ForgeAudioCull.Playing,
                ["stopped"] = ForgeAudioCull.Stopped,
                ["ms"] = Math.Round(ForgeAudioCull.LastMs, 2),
            },
            ["top"] = new JArray(by.OrderByDescending(kv => kv.Value).Take(12)
                .Select(kv => (JObject)new JObject {["origin"] = kv.Key, ["playing"] = kv.Value})),
            ["listener"] = Listener(),
            ["mixers"] = Mixers(srcs),
        });
    }

    /// <summary>Der AudioListener der Szene: Lautstärke, Pause-Flag und wo die aktiven hängen.</summary>
    private static JObject Listener()
    {
        var ls = UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None)
            .Where(l => l != null && l.isActiveAndEnabled).ToList();
        return new JObject
        {
            ["volume"] = Math.Round(AudioListener.volume, 3),
            ["pause"] = AudioListener.pause,
            ["active"] = new JArray(ls.Select(l => ScenePath.PathOf(l.transform)).ToArray()),
        };
    }

    /// <summary>
    /// Mischpult-Zustand: alle geladenen AudioMixer-Assets mit ihren Parametern und einem
    /// Zähler, wie viele spielende Quellen an ihnen hängen. Die Zuordnung läuft über die
    /// Instanz des Mixers, nicht über Namen.
    /// </summary>
    private static JArray Mixers(AudioSource[] all)
    {
        AudioMixer original = null;
        // The original mixer may be unavailable; then it stays null and no mixer is marked
        // "original".
        try { original = SettingsHandler.OriginalMixer; } catch { }
        var playingByMixer = new Dictionary<int, int>();
        foreach (var s in all)
        {
            // Sources without a mixer group are skipped, so they count toward no mixer.
            if (s == null || !s.isActiveAndEnabled || !s.isPlaying || s.outputAudioMixerGroup == null) continue;
            // Keyed by instance ID so two mixers with the same name are counted apart.
            var id = s.outputAudioMixerGroup.audioMixer.GetInstanceID();
            playingByMixer[id] = playingByMixer.TryGetValue(id, out var c) ? c + 1 : 1;
        }
        var arr = new JArray();
        // FindObjectsOfTypeAll also returns loaded mixers that no source uses; these report
        // playing 0.
        foreach (var m in Resources.FindObjectsOfTypeAll<AudioMixer>())
        {
            if (m == null) continue;
            var ps = new JObject();
            foreach (var p in MixerParams)
                ps[p] = m.GetFloat(p, out var v) ? Math.Round(v, 2) : (JToken)null;
            arr.Add(new JObject
            {
                ["name"] = m.name,
                ["id"] = m.GetInstanceID(),
                ["original"] = m == original,
                ["playing"] = playingByMixer.TryGetValue(m.GetInstanceID(), out var pc) ? pc : 0,
                ["params"] = ps,
            });
        }
        return arr;
    }

    /// <summary>Herkunft aus dem Hierarchiepfad: das erste Segment mit "(Clone)" ist das
    /// Prefab, sonst der Name der Wurzel.</summary>
    private static string Origin(Transform t)
    {
        for (var c = t; c != null; c = c.parent)
        {
            var i = c.name.IndexOf("(Clone)", StringComparison.Ordinal);
            // "i > 0" skips a name that starts with "(Clone)", since it leaves no prefab name;
            // e.g. "Torch(Clone) 2" gives "Torch".
            if (i > 0) return c.name.Substring(0, i).Trim();
        }
        // With no clone name anywhere up the chain, the scene root's name is the origin.
        return t.root.name;
    }
}
