using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using LorviNex.Format;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// The game's own stingers (<see cref="AmbienceAudio"/>) on a Forge map: the map's music config
    /// (<c>game.music.settings.&lt;key&gt;</c>) can switch each trigger off, and the game's ambience sources are muted
    /// while the map turns the game music off or plays its own music.
    /// </summary>
    internal static class GameMusic
    {
        /// <summary>The game stingers' keys (map config: <c>game.music.settings.&lt;key&gt;</c>).</summary>
        internal static readonly string[] Keys =
            { "start", "sunrise", "sunset", "night", "beach", "tropics", "alpine", "caldera", "peak", "kiln", "nadir", "tomb" };

        /// <summary>
        /// Reads the private time-of-day index t, whose change fires the time-of-day stingers.
        /// </summary>
        static readonly AccessTools.FieldRef<AmbienceAudio, int> T = AccessTools.FieldRefAccess<AmbienceAudio, int>("t");

        internal sealed class Trigger { internal string Key, De, En; internal char Axis; internal float Value; }

        /// <summary>The triggers with their metres: read from the given instance; without one the values are NaN (the
        /// time-of-day triggers have no metre, the tomb has a fixed 700).</summary>
        internal static List<Trigger> Triggers(AmbienceAudio a = null)
        {
            // Values are read only from an explicitly given instance; the Local fallback below
            // does not fill them, so without an instance they stay NaN.
            float V(Func<AmbienceAudio, float> f) => a != null ? f(a) : float.NaN;
            a = a != null ? a : Local;
            return new List<Trigger>
            {
                new() { Key = "start",   De = "Start der Runde",                    En = "Round start",          Axis = 't' },
                new() { Key = "sunrise", De = "Sonnenaufgang",                      En = "Sunrise",              Axis = 't' },
                new() { Key = "sunset",  De = "Sonnenuntergang",                    En = "Sunset",               Axis = 't' },
                new() { Key = "night",   De = "Nacht",                              En = "Night",                Axis = 't' },
                new() { Key = "beach",   De = "Klettern Beach",                     En = "Climb Beach",          Axis = 'z', Value = V(x => x.beachStingerZ) },
                new() { Key = "tropics", De = "Klettern Tropics/Roots",             En = "Climb Tropics/Roots",  Axis = 'z', Value = V(x => x.tropicsStingerZ) },
                new() { Key = "alpine",  De = "Klettern Alpine/Mesa",               En = "Climb Alpine/Mesa",    Axis = 'z', Value = V(x => x.alpineStingerZ) },
                new() { Key = "caldera", De = "Klettern Caldera/Gloom",             En = "Climb Caldera/Gloom", Axis = 'z', Value = V(x => x.calderaStingerZ) },
                new() { Key = "peak",    De = "Gipfel",                             En = "Summit",               Axis = 'z', Value = V(x => x.peaksTingerZ) },   // [sic] – the game's own key name
                new() { Key = "kiln",    De = "Klettern Kiln/Citadel",              En = "Climb Kiln/Citadel",   Axis = 'y', Value = V(x => x.kilnStingerY) },
                new() { Key = "nadir",   De = "Klettern Nadir",                     En = "Climb Nadir",          Axis = 'y', Value = V(x => x.nadirStingerY) },
                new() { Key = "tomb",    De = "Grab (Tomb)",                        En = "Tomb",                 Axis = 'z', Value = 700f },
            };
        }

        /// <summary>The music configuration of the Forge map in use (null off a Forge map).</summary>
        static MapMusicSpec Config => ForgeMusic.OnForgeMap ? ForgeMusic.Map?.Music : null;

        internal static AmbienceAudio Local
        {
            // The local character's own instance is preferred; otherwise any instance in the scene
            // is used, which can be null.
            get { var me = Character.localCharacter; var a = me != null ? me.GetComponentInChildren<AmbienceAudio>(true) : null; return a != null ? a : UnityEngine.Object.FindAnyObjectByType<AmbienceAudio>(); }
        }

        /// <summary>Whether the map leaves a game trigger on (true without a map config).</summary>
        internal static bool On(string key) => Config?.GameOn(key) ?? true;

        /// <summary>
        /// The time-of-day triggers have no played flag and are stopped in the postfix instead.
        /// </summary>
        static readonly (string, AccessTools.FieldRef<AmbienceAudio, bool>)[] Played = new[]
        {
            ("beach", AccessTools.FieldRefAccess<AmbienceAudio, bool>("playedBeach")),
            ("tropics", AccessTools.FieldRefAccess<AmbienceAudio, bool>("playedTropicsOrRoots")),
            ("alpine", AccessTools.FieldRefAccess<AmbienceAudio, bool>("playedAlpineOrMesa")),
            ("caldera", AccessTools.FieldRefAccess<AmbienceAudio, bool>("playedCalderaOrGloom")),
            ("kiln", AccessTools.FieldRefAccess<AmbienceAudio, bool>("playedKiln")),
            ("nadir", AccessTools.FieldRefAccess<AmbienceAudio, bool>("playedNadir")),
            ("peak", AccessTools.FieldRefAccess<AmbienceAudio, bool>("playedPeak")),
            ("tomb", AccessTools.FieldRefAccess<AmbienceAudio, bool>("playedTomb")),
        };

        /// <summary>Sets a trigger's played state (the game only fires a stinger while it is not played).</summary>
        internal static void SetPlayed(AmbienceAudio a, string key, bool played)
        {
            if (a == null) return;
            // An unknown key or a time-of-day key changes nothing.
            foreach (var (k, f) in Played) if (k == key) f(a) = played;
        }

        /// <summary>Snapshot of the played state of every trigger.</summary>
        internal static Dictionary<string, bool> PlayedState(AmbienceAudio a)
        {
            var state = new Dictionary<string, bool>();
            if (a != null) foreach (var (k, f) in Played) state[k] = f(a);
            return state;
        }

        // --- ambience sources mute (background loop + stinger player) ---

        static bool _touched;

        static void Mute(AmbienceAudio a, bool mute)
        {
            // Setting mute only when it differs avoids a write every frame.
            if (a.mainMusic != null && a.mainMusic.mute != mute) a.mainMusic.mute = mute;   // skip the redundant setters
            if (a.stingerSource != null && a.stingerSource.mute != mute) a.stingerSource.mute = mute;
        }

        [PmfPatch("music")]
        [HarmonyPatch(typeof(AmbienceAudio), "Update")]
        internal static class UpdatePatch
        {
            [HarmonyPrefix]
            static void Prefix(AmbienceAudio __instance, out int __state)
            {
                // The old t goes to the postfix through Harmony's __state.
                __state = T(__instance);   // capture t before the update
                ForgeAudioCull.Ensure();
                var cfg = Config;
                // Off a Forge map the game's flags stay untouched.
                if (cfg == null) return;
                ForgeMusic.Ensure();
                // Triggers the map switches off count as played, so the game never fires them.
                foreach (var (key, played) in Played)
                    if (!cfg.GameOn(key)) played(__instance) = true;
            }

            [HarmonyPostfix]
            static void Postfix(AmbienceAudio __instance, int __state)
            {
                var cfg = Config;
                if (cfg == null)
                {
                    // Unmuting happens once after leaving a Forge map, and only if this patch
                    // muted before.
                    if (_touched) { Mute(__instance, false); _touched = false; }
                    return;
                }
                int t = T(__instance);
                // The time-of-day stingers fire on a change of t in Update — stop a fresh one whose key the map switched off.
                if (t != __state && __instance.stingerSource != null)
                {
                    // t values 1–3 map to sunrise, sunset and night; any other value, including
                    // round start, is not handled here.
                    string key = t switch { 1 => "sunrise", 2 => "sunset", 3 => "night", _ => null };
                    if (key != null && !cfg.GameOn(key)) __instance.stingerSource.Stop();
                }
                // The game's sources are muted while the map turns the game music off or plays its own music.
                Mute(__instance, !cfg.Game || ForgeMusic.Playing);
                _touched = true;
            }
        }

        [PmfPatch("music")]
        [HarmonyPatch(typeof(AmbienceAudio), "Start")]
        internal static class StartPatch
        {
            [HarmonyPostfix]
            static void Postfix(AmbienceAudio __instance)
            {
                // Start fires the round-start stinger itself, so it can only be stopped
                // afterwards.
                if (Config == null || On("start")) return;                  // the map switched the start stinger off: stop it
                if (__instance.stingerSource != null) __instance.stingerSource.Stop();
            }
        }
    }
}
