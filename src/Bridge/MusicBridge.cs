/*
 * Two editor bridge handlers, registered through the BridgeMethod attribute, each answer a job
 * with a JSON object. State gathers a snapshot of the music in the running level: the game's
 * triggers and whether they have played, the game's main and stinger sources, other level sources
 * that look like music, and the map music status from ForgeMusic. Preview either stops the current
 * preview or checks that a track lies in the loaded map folder, drops its cached copy and starts
 * playing it. Bad input is reported by throwing rather than by completing the job.
 */
using System;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Bridge
{
    /// <summary>
    /// Musik-Andockstelle für den Editor:
    ///   music.state: Spiel-Trigger, eigene Kartenmusik, Zonen und weitere Musikquellen im Level.
    ///   music.preview: einen Track aus dem Kartenordner vorhören oder das Vorhören beenden.
    /// </summary>
    internal static class MusicBridge
    {
        [BridgeMethod("music.state")]
        private static void State(Newtonsoft.Json.Linq.JObject p, EditorBridge.Job job)
        {
            // musicSys may be null, and every later use of it is guarded. In that case gameSources
            // is null and other sources qualify only through the Music tag.
            var musicSys = GameMusic.Local;
            var played = GameMusic.PlayedState(musicSys);
            // A trigger's value is null when it is NaN or its axis is 't'; otherwise it is rounded
            // to one decimal, so 3.46 becomes 3.5. played is null when the key is missing from the
            // played-state dictionary.
            var triggers = new Newtonsoft.Json.Linq.JArray(GameMusic.Triggers(musicSys).Select(t => new Newtonsoft.Json.Linq.JObject
            {
                ["key"] = t.Key, ["label"] = t.De, ["axis"] = t.Axis.ToString(),
                ["value"] = float.IsNaN(t.Value) || t.Axis == 't' ? null : (Newtonsoft.Json.Linq.JToken)Math.Round(t.Value, 1),
                ["on"] = GameMusic.On(t.Key),
                ["played"] = played.TryGetValue(t.Key, out var pl) ? (Newtonsoft.Json.Linq.JToken)pl : null,
            }));
            // A null source maps to JSON null, so a missing main or stinger source still gives a
            // valid reply.
            Newtonsoft.Json.Linq.JObject Src(AudioSource s) => s == null ? null : new Newtonsoft.Json.Linq.JObject
            {
                ["clip"] = s.clip != null ? s.clip.name : null,
                ["playing"] = s.isPlaying,
                ["mute"] = s.mute,
                ["volume"] = Math.Round(s.volume, 2),
                ["group"] = s.outputAudioMixerGroup != null ? s.outputAudioMixerGroup.name : null,
            };
            // Weitere Musikquellen im Level (Tag „Music“ oder Mixer-Gruppe der Spielmusik) live auflisten.
            var gameGroup = musicSys != null && musicSys.mainMusic != null ? musicSys.mainMusic.outputAudioMixerGroup : null;
            var others = new Newtonsoft.Json.Linq.JArray();
            // Inactive objects are included. With SortMode.None the order of otherMusic is not
            // fixed between calls.
            foreach (var a in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (a == null) continue;
                if (musicSys != null && (a == musicSys.mainMusic || a == musicSys.stingerSource)) continue;   // die kennen wir schon („gameSources“)
                if (a.gameObject.name == "LorviNex_Music") continue;                                       // unsere eigene Quelle
                // CompareTag throws when the tag is not defined in the project, and the catch
                // treats that case as untagged.
                bool tagged = false; try { tagged = a.gameObject.CompareTag("Music"); } catch { }
                bool gameGrp = gameGroup != null && a.outputAudioMixerGroup == gameGroup;
                // A source counts if it is tagged Music or routed to the same mixer group as the
                // main music. If the main music has no group, only the tag counts.
                if (!tagged && !gameGrp) continue;       // nur Musik-Kandidaten
                var entry = Src(a);
                entry["path"] = Airport.ScenePath.PathOf(a.transform);
                entry["active"] = a.gameObject.activeInHierarchy;
                entry["tagMusic"] = tagged;
                others.Add(entry);
            }
            var map = ForgeMusic.Map;
            job.Complete(new Newtonsoft.Json.Linq.JObject
            {
                ["onForgeMap"] = ForgeMusic.OnForgeMap,
                ["current"] = ForgeMusic.CurrentKey == null ? null : (Newtonsoft.Json.Linq.JToken)new Newtonsoft.Json.Linq.JObject
                {
                    // Volume is rounded to two decimals and time to one, so 12.347 seconds is
                    // reported as 12.3.
                    ["key"] = ForgeMusic.CurrentKey, ["volume"] = Math.Round(ForgeMusic.CurrentVolume, 2), ["time"] = Math.Round(ForgeMusic.CurrentTime, 1),
                },
                ["playing"] = ForgeMusic.Playing,
                ["insideZones"] = new Newtonsoft.Json.Linq.JArray(ForgeMusic.InsideZones.ToArray()),   // Zonen, in denen die Spielerin steht
                ["zones"] = ForgeEffectZone.Active.Count(z => z != null && z.Music != null),           // Zonen mit Musik
                ["map"] = map?.Music != null ? Newtonsoft.Json.Linq.JObject.FromObject(map.Music) : null,
                ["game"] = triggers,
                ["gameSources"] = musicSys == null ? null : new Newtonsoft.Json.Linq.JObject
                {
                    ["main"] = Src(musicSys.mainMusic), ["stinger"] = Src(musicSys.stingerSource),
                },
                ["otherMusic"] = others,   // weitere Musikquellen im Level
                ["loaded"] = new Newtonsoft.Json.Linq.JArray(ForgeMusic.LoadedTracks.ToArray()),
                ["failed"] = new Newtonsoft.Json.Linq.JObject(ForgeMusic.Failures.Select(kv => new Newtonsoft.Json.Linq.JProperty(kv.Key, kv.Value))),
            });
        }

        [BridgeMethod("music.preview")]
        private static void Preview(Newtonsoft.Json.Linq.JObject p, EditorBridge.Job job)
        {
            // stop takes precedence, and any track or other fields sent with it are ignored.
            if (p.Value<bool?>("stop") ?? false) { ForgeMusic.StopPreview(); job.Complete(new Newtonsoft.Json.Linq.JObject { ["stopped"] = true }); return; }

            var track = p.Value<string>("track") ?? throw new ArgumentException("track fehlt (z. B. sounds/boss.ogg) – oder stop: true.");
            var dir = ForgeMusic.Dir ?? throw new InvalidOperationException("Keine Karte mit Ordner geladen.");
            // A null path means the track resolves outside the map folder, and the request is
            // rejected before anything is loaded.
            if (ForgeMusic.PathOf(dir, track) == null) throw new ArgumentException("track muss im Kartenordner liegen.");
            // This runs before Preview so that changes to the file since it was last loaded are
            // heard.
            ForgeMusic.Forget(dir, track);                              // frisch von der Platte

            // When the fields are absent, volume defaults to 0.8 and loop to false.
            ForgeMusic.Preview(new MusicSpec
            {
                Track = track,
                Volume = p.Value<float?>("volume") ?? 0.8f, Loop = p.Value<bool?>("loop") ?? false,
            }, dir);
            // The reply resolves the path again, giving the same file that was checked above.
            job.Complete(new Newtonsoft.Json.Linq.JObject { ["preview"] = track, ["path"] = ForgeMusic.PathOf(dir, track) });
        }
    }
}
