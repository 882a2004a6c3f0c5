/*
 * Plays the map's music through two AudioSources on one host object, crossfading between them, and
 * keeps loaded clips in a static cache. Each frame Update first finishes pending file loads, then
 * picks one wanted track: an editor preview first, otherwise the most recently entered zone whose
 * music has not finished, otherwise the map's own track until it has played once. A new track only
 * starts once its clip is in the cache, so the previous track keeps sounding while the file loads.
 * Voices that are not current fade to zero and are freed, and looping map music keeps its position
 * so it can resume later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using Zorro.Core;

namespace LorviNex.Build
{
    /// <summary>
    /// Spielt die Karten-Musik ueber den Musikkanal des Spiels ab, damit die Musikeinstellungen des Spiels wirken.
    /// Im Flughafen verstummt sie.
    /// </summary>
    internal sealed class ForgeMusic : MonoBehaviour
    {
        /// <summary>
        /// Single live instance, set by Ensure and cleared in OnDestroy; the static getters below
        /// return defaults while it is null.
        /// </summary>
        static ForgeMusic _instance;

        internal static PeakMap Map
        {
            // A map open in the editor session takes precedence over the one the runtime generator
            // has active.
            get { return EditorSession.HasMap ? EditorSession.Map : RuntimeGenerator.ActiveMap; }
        }

        internal static string Dir
        {
            // Music paths resolve against the generator's folder even when the map comes from the
            // editor session.
            get { return RuntimeGenerator.ActiveMapDir; }
        }

        internal static bool OnForgeMap
        {
            get
            {
                MapHandler handler = Singleton<MapHandler>.Instance;
                // True only when the map handler exists, the builder finds its root under it, and
                // a map is available.
                return handler != null && MapBuilder.FindRoot(handler) != null && Map != null;
            }
        }

        internal static bool Playing
        {
            get
            {
                if (_instance == null) return false;
                foreach (Voice voice in _instance._voices)
                {
                    // A voice only counts above 0.01 volume, so one waiting at zero or fading out
                    // near silence does not.
                    if (voice?.Src != null && voice.Src.isPlaying && voice.Src.volume > 0.01f) return true;
                }

                return false;
            }
        }

        internal static void Ensure()
        {
            // Idempotent: while an instance lives, further calls create nothing.
            if (_instance != null) return;
            GameObject host = new GameObject("LorviNex_Music");
            _instance = host.AddComponent<ForgeMusic>();
        }

        void Awake()
        {
            // Each slot gets a non-spatial source at zero volume; only the fade loop in Update
            // raises it.
            for (int slot = 0; slot < _voices.Length; slot++)
            {
                AudioSource source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                source.volume = 0f;
                source.priority = 0;
                source.ignoreListenerPause = false;
                _voices[slot] = new Voice { Src = source };
            }
        }

        void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        /// <summary>Spielt einen einzelnen Musik-Eintrag ab, damit er im Editor angehoert werden kann. Der Fade-Faktor kommt hier vom Vorhoeren, nicht aus der Karte.</summary>
        internal static void Preview(MusicSpec spec, string dir)
        {
            if (spec == null || !spec.HasTrack) return;
            Ensure();
            // The spec is copied so the fixed 0.5 s fade does not change the caller's entry; going
            // from silence to full volume then takes half a second.
            _preview = new MusicSpec { Track = spec.Track, Volume = spec.Volume, Fade = 0.5f, Loop = spec.Loop };
            _previewDir = dir;
        }

        internal static void StopPreview()
        {
            // Only the request is cleared; the next Update chooses zone or map music again and
            // fades the preview voice out.
            _preview = null;
        }

        static MusicSpec _preview;
        static string _previewDir;

        internal static bool Previewing(MusicSpec spec)
        {
            // Matching is by track name alone, ignoring case, so two entries with the same file
            // both count as previewing.
            return _preview != null && spec != null && string.Equals(_preview.Track, spec.Track, StringComparison.OrdinalIgnoreCase);
        }

        void Update()
        {
            // Loads are pumped first so that a clip finishing this frame can start in the same
            // frame.
            PumpLoads();
            // The mixer group is searched every frame until found; from then on every voice feeds
            // it, so the game's music settings apply.
            if (_group == null)
            {
                AmbienceAudio ambience = GameMusic.Local;
                if (ambience != null && ambience.mainMusic != null) _group = ambience.mainMusic.outputAudioMixerGroup;
                if (_group != null) foreach (Voice v in _voices) v.Src.outputAudioMixerGroup = _group;
            }

            string key = null;
            MusicSpec want = null;
            string dir = Dir;
            ForgeEffectZone zone = null;
            PeakMap map = Map;
            // A spectated character is preferred over the local one.
            Character c = Character.observedCharacter != null ? Character.observedCharacter : Character.localCharacter;
            bool play = OnForgeMap && c != null && !c.inAirport;

            // Leaving the forge map or being in the airport forgets all entered and finished
            // zones, so they count as fresh when play resumes.
            if (!play)
            {
                _entered.Clear();
                _doneOnce.Clear();
            }
            else TrackZones(c.Center);

            // A preview overrides zones and map music; when no folder was given for it, the map
            // folder is used.
            if (_preview != null) { key = _previewKey.Of("preview:", _preview.Track, null); want = _preview; dir = _previewDir ?? dir; }
            else if (play)
            {
                // The zone with the latest entry time wins, skipping finished ones; entered at
                // 10.2 s and 14.7 s, the 14.7 s zone plays. On equal times the first one
                // enumerated stays.
                float first = float.MinValue;
                foreach (KeyValuePair<ForgeEffectZone, float> kv in _entered)
                {
                    if (kv.Key == null || kv.Key.Music == null || _doneOnce.Contains(kv.Key)) continue;
                    if (kv.Value <= first) continue;
                    first = kv.Value;
                    zone = kv.Key;
                }

                if (zone != null)
                {
                    key = _zoneKey.Of("zone:", zone.Music.Track, null);
                    want = zone.Music;
                }
                else
                {
                    var fallback = map.Music?.Track;
                    // The done flag belongs to one map id and track; a change of either clears it
                    // so the map music may play again.
                    string doneKey = _mapDoneKey.Of(map.Id, "|", fallback != null ? fallback.Track : null);
                    if (_mapDoneFor != doneKey)
                    {
                        _mapDone = false;
                        _mapDoneFor = doneKey;
                    }

                    // Once a non-looping map track has ended, _mapDone keeps it off until map or
                    // track changes.
                    if (fallback != null && fallback.HasTrack && !_mapDone)
                    {
                        key = _mapKey.Of("map:", fallback.Track, null);
                        want = fallback;
                    }
                }

                // Called every frame while playing; Preload returns early when nothing relevant
                // changed.
                Preload(map, dir);
            }

            // Same key as before: only spec and loop are refreshed, so edits to volume, fade or
            // looping act on the running voice without a restart.
            if (_current != null && key == _current.Key && want != null)
            {
                _current.Spec = want;
                _current.Src.loop = want.Loop;
            }
            else if (key != _current?.Key)
            {
                // With nothing wanted the current voice is released and fades out. While the new
                // clip is still loading, Clip returns null and _current stays, so the old track
                // keeps playing and this branch retries next frame.
                if (want == null) _current = null;
                else
                {
                    AudioClip clip = Clip(dir, want.Track);
                    if (clip != null) Start(key, want, clip);
                }
            }

            // Started guards against treating a source as finished before it ever played. A zone
            // stays done only while the player remains inside, because TrackZones drops the mark
            // on leaving.
            if (_current != null && _current.Started && !_current.Src.loop && !_current.Src.isPlaying)
            {
                if (_current.Key.StartsWith("zone:", StringComparison.Ordinal) && zone != null) _doneOnce.Add(zone);
                else if (_current.Key.StartsWith("map:", StringComparison.Ordinal)) _mapDone = true;
                else if (_current.Key.StartsWith("preview:", StringComparison.Ordinal)) _preview = null;
                _current = null;
            }

            // Unscaled time keeps fades running when the game's time scale is changed or zero.
            float dt = Time.unscaledDeltaTime;
            foreach (Voice v in _voices)
            {
                if (v.Key == null) continue;
                if (v.Src.isPlaying) v.Started = true;
                // Step per frame is dt divided by fade, with a 0.05 s floor; with fade 2 and dt
                // 0.02 the volume moves 0.01 per frame, so 0 to 1 takes two seconds.
                float target = ReferenceEquals(v, _current) ? Mathf.Clamp01(v.Spec.Volume) : 0f;
                float fade = Mathf.Max(0.05f, v.Spec.Fade);
                v.Src.volume = Mathf.MoveTowards(v.Src.volume, target, dt / fade);
                // A voice that is no longer current is freed once nearly silent. Looping map music
                // stores its position, so coming back from a zone continues where it left off.
                if (!ReferenceEquals(v, _current) && v.Src.volume <= 0.001f)
                {
                    if (v.Key.StartsWith("map:", StringComparison.Ordinal) && v.Src.loop && v.Src.clip != null) _resume[v.Key] = v.Src.time;
                    v.Src.Stop();
                    v.Src.clip = null;
                    v.Key = null;
                    v.Spec = null;
                    v.Started = false;
                }
            }
        }

        /// <summary>
        /// Makes the given track current, either by taking back a voice that still plays the same
        /// key or by claiming a slot for the clip.
        /// </summary>
        void Start(string key, MusicSpec spec, AudioClip clip)
        {
            // A voice still fading out with this key is reused without restarting, so it simply
            // fades back in.
            Voice existing = _voices.FirstOrDefault(v => !ReferenceEquals(v, _current) && v.Key == key && v.Src.isPlaying);
            if (existing != null)
            {
                existing.Spec = spec;
                existing.Src.loop = spec.Loop;
                _current = existing;
                return;
            }

            // A free slot first, else the quieter voice, but never the current one. With both
            // busy, current at 0.7 and the other at 0.2, the 0.2 voice is cut off.
            Voice target = _voices.FirstOrDefault(v => v.Key == null);
            if (target == null) target = _voices.OrderBy(v => v.Src.volume).First();
            if (ReferenceEquals(target, _current)) target = _voices.First(v => !ReferenceEquals(v, _current));
            target.Src.Stop();
            target.Src.clip = clip;
            target.Src.loop = spec.Loop;
            // Starts silent; the fade loop in Update raises it.
            target.Src.volume = 0f;
            if (_group != null) target.Src.outputAudioMixerGroup = _group;
            target.Src.Play();
            float resumeAt;
            // A stored position is used only if more than one second of the clip remains after it;
            // 95 s in a 96.5 s clip is not. If setting the time throws, the track plays from the
            // start.
            if (_resume.TryGetValue(key, out resumeAt) && resumeAt > 0f && resumeAt < clip.length - 1f)
            {
                try { target.Src.time = resumeAt; }
                catch { }
                _resume.Remove(key);
            }

            target.Key = key;
            target.Spec = spec;
            // Reset so end-of-track detection waits until this source reports playing.
            target.Started = false;
            _current = target;
            Plugin.Log.LogInfo(string.Format("[Forge] Musik: {0} ({1}, Lautstärke {2:0.##}).", key, spec.Loop ? "wiederholt" : "einmal", spec.Volume));
        }

        /// <summary>
        /// Scratch list reused by TrackZones on every call.
        /// </summary>
        readonly List<ForgeEffectZone> _left = new List<ForgeEffectZone>();

        /// <summary>
        /// Zones that the position left, or that were disabled, destroyed or lost their music, are
        /// dropped together with their done mark. Zones that now contain the position get Time.time
        /// as entry time, and existing entries keep their first time.
        /// </summary>
        void TrackZones(Vector3 pos)
        {
            _left.Clear();
            foreach (KeyValuePair<ForgeEffectZone, float> kv in _entered)
            {
                ForgeEffectZone zone = kv.Key;
                if (zone == null || !zone.isActiveAndEnabled || zone.Music == null || !zone.Inside(pos)) _left.Add(zone);
            }

            foreach (ForgeEffectZone zone in _left)
            {
                _entered.Remove(zone);
                _doneOnce.Remove(zone);
            }

            _left.Clear();
            foreach (ForgeEffectZone zone in ForgeEffectZone.Active)
            {
                if (zone == null || zone.Music == null || _entered.ContainsKey(zone) || !zone.Inside(pos)) continue;
                _entered[zone] = Time.time;
            }
        }

        /// <summary>
        /// Two slots: one fading in, one fading out.
        /// </summary>
        readonly Voice[] _voices = new Voice[2];
        /// <summary>
        /// Each key builder keeps returning the same string while its parts stay equal, so Update
        /// does not build new key strings every frame.
        /// </summary>
        readonly Joined _previewKey = new Joined();
        readonly Joined _zoneKey = new Joined();
        readonly Joined _mapKey = new Joined();
        readonly Joined _mapDoneKey = new Joined();
        /// <summary>
        /// Starts at -1 so the first Preload never matches the active zone count.
        /// </summary>
        int _preCount = -1;

        /// <summary>Zeichenkette aus drei Teilen als Vergleichswert: Bleiben die Teile gleich, bleibt der Text, sonst entsteht einer.</summary>
        sealed class Joined
        {
            string _a, _b, _c, _text;

            /// <summary>
            /// Null parts join as empty text, so Of("zone:", "a.ogg", null) gives "zone:a.ogg". The
            /// text is only rebuilt when a part differs by ordinal comparison.
            /// </summary>
            internal string Of(string a, string b, string c)
            {
                if (_text == null || !string.Equals(a, _a, StringComparison.Ordinal) || !string.Equals(b, _b, StringComparison.Ordinal) || !string.Equals(c, _c, StringComparison.Ordinal))
                {
                    _a = a;
                    _b = b;
                    _c = c;
                    _text = a + b + c;
                }

                return _text;
            }
        }
        /// <summary>
        /// Zone mapped to the Time.time of entry; the latest value decides which zone plays.
        /// </summary>
        readonly Dictionary<ForgeEffectZone, float> _entered = new Dictionary<ForgeEffectZone, float>();
        /// <summary>
        /// Zones whose non-looping music has ended while the player stayed inside.
        /// </summary>
        readonly HashSet<ForgeEffectZone> _doneOnce = new HashSet<ForgeEffectZone>();
        /// <summary>
        /// Playback positions of looping map tracks, keyed by voice key.
        /// </summary>
        readonly Dictionary<string, float> _resume = new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Requests the map track and every active zone track ahead of need; Clip ignores paths
        /// that are already cached, loading or failed.
        /// </summary>
        void Preload(PeakMap map, string dir)
        {
            string hash = map.Music?.Track?.Track;
            int count = ForgeEffectZone.Active.Count;
            // Skips when map id, zone count and map track name are all unchanged.
            if (count == _preCount && string.Equals(map.Id, _preId, StringComparison.Ordinal) && string.Equals(hash, _preTrack, StringComparison.Ordinal)) return;
            _preId = map.Id;
            _preCount = count;
            _preTrack = hash;
            // For map "m1" with 3 zones and track "a.ogg" the signature is "m1|3|a.ogg"; loads are
            // only requested when it changes.
            string sig = map.Id + "|" + count + "|" + hash;
            if (_preloadedFor == sig) return;
            _preloadedFor = sig;
            if (map.Music?.Track != null && map.Music.Track.HasTrack) Clip(dir, map.Music.Track.Track);
            foreach (ForgeEffectZone zone in ForgeEffectZone.Active)
            {
                if (zone?.Music != null) Clip(dir, zone.Music.Track);
            }
        }

        string _preId;

        string _preTrack;

        /// <summary>
        /// Voice being faded in, or null when nothing should play.
        /// </summary>
        Voice _current;
        bool _mapDone;
        string _mapDoneFor;
        /// <summary>
        /// The game's music mixer group, looked up lazily in Update.
        /// </summary>
        AudioMixerGroup _group;

        /// <summary>
        /// Key null marks a free slot; Started turns true once the source has reported playing.
        /// </summary>
        sealed class Voice
        {
            internal AudioSource Src;
            internal string Key;
            internal MusicSpec Spec;
            internal bool Started;
        }

        // Geladene Musik bleibt in einem statischen Speicher.
        static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Requests in flight, keyed by full path; PumpLoads moves each one into Clips or Failed.
        /// </summary>
        static readonly Dictionary<string, UnityWebRequest> Loading = new Dictionary<string, UnityWebRequest>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reason per path; such a path is not requested again until Forget removes it.
        /// </summary>
        static readonly Dictionary<string, string> Failed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// File endings that match the formats Clip turns into audio types.
        /// </summary>
        internal static readonly string[] Extensions = { ".ogg", ".mp3", ".wav" };

        /// <summary>
        /// Signature of the last preload; see Preload.
        /// </summary>
        string _preloadedFor;

        /// <summary>Pfad einer Musikdatei unterhalb des Kartenordners, sonst <c>null</c>.</summary>
        internal static string PathOf(string dir, string track)
        {
            if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(track)) return null;
            try
            {
                // The trailing separator keeps a sibling folder such as "maps/ab" from passing as
                // inside "maps/a".
                string root = System.IO.Path.GetFullPath(dir).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
                string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(dir, track.Replace('/', System.IO.Path.DirectorySeparatorChar)));
                // Paths that resolve outside the folder, such as "../x.ogg", give null; invalid
                // path characters also end in null through the catch.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a cached clip, or null; a null result may mean the load was just started and
        /// will arrive through PumpLoads in a later Update, so callers ask again every frame.
        /// </summary>
        internal static AudioClip Clip(string dir, string track)
        {
            string path = PathOf(dir, track);
            if (path == null)
            {
                // Since Fail logs once per key, polling an out-of-folder track every frame gives a
                // single warning.
                Fail(track ?? "", "liegt nicht im Kartenordner");
                return null;
            }

            AudioClip clip;
            if (Clips.TryGetValue(path, out clip) && clip != null) return clip;
            // A path in flight or already failed returns null with no new request and no new log
            // line.
            if (Loading.ContainsKey(path) || Failed.ContainsKey(path)) return null;
            if (!System.IO.File.Exists(path))
            {
                Fail(path, "Datei fehlt");
                return null;
            }

            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            // The lowercased extension chooses the decoder, so ".OGG" works as well.
            AudioType type = ext == ".mp3" ? AudioType.MPEG : ext == ".wav" ? AudioType.WAV : ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.UNKNOWN;
            if (type == AudioType.UNKNOWN)
            {
                Fail(path, "Format nicht unterstützt (OGG, MP3, WAV)");
                return null;
            }

            UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type);
            DownloadHandlerAudioClip handler = request.downloadHandler as DownloadHandlerAudioClip;
            // The handler is asked to stream the clip.
            if (handler != null) handler.streamAudio = true;
            request.SendWebRequest();
            Loading[path] = request;
            // A load requested from the editor is then pumped even if no instance existed yet.
            Ensure();
            return null;
        }

        /// <summary>Warum diese Spur nicht geladen werden konnte, sonst <c>null</c>.</summary>
        internal static string Problem(string dir, string track)
        {
            string path = PathOf(dir, track);
            // Out-of-folder is reported from the path check alone; other reasons only exist after
            // a failed load, and a track still loading gives null.
            if (path == null) return "liegt nicht im Kartenordner";
            string why;
            return Failed.TryGetValue(path, out why) ? why : null;
        }

        /// <summary>Laesst die Datei neu holen.</summary>
        internal static void Forget(string dir, string track)
        {
            string path = PathOf(dir, track);
            if (path == null) return;
            // With cache entry and failure removed, the next Clip call requests the file again; a
            // request already in flight is left alone.
            Clips.Remove(path);
            Failed.Remove(path);
        }

        static void Fail(string path, string why)
        {
            // The first reason per key is kept and logged once.
            if (Failed.ContainsKey(path)) return;
            Failed[path] = why;
            Plugin.Log.LogWarning("[Forge] Musik '" + path + "': " + why + ".");
        }

        static void PumpLoads()
        {
            if (Loading.Count == 0) return;
            // A copy is iterated because entries are removed inside the loop.
            foreach (KeyValuePair<string, UnityWebRequest> kv in Loading.ToList())
            {
                UnityWebRequest request = kv.Value;
                if (!request.isDone) continue;
                // Removed before evaluation so each finished request is handled once; the finally
                // block disposes it on every path, the continue branches included.
                Loading.Remove(kv.Key);
                try
                {
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Fail(kv.Key, request.error ?? "Lesefehler");
                        continue;
                    }

                    AudioClip loaded = DownloadHandlerAudioClip.GetContent(request);
                    if (loaded == null)
                    {
                        Fail(kv.Key, "keine Audiodaten");
                        continue;
                    }

                    // The clip is named after its file.
                    loaded.name = System.IO.Path.GetFileNameWithoutExtension(kv.Key);
                    Clips[kv.Key] = loaded;
                    Plugin.Log.LogInfo(string.Format("[Forge] Musik geladen: {0} ({1:0} s).", System.IO.Path.GetFileName(kv.Key), loaded.length));
                }
                catch (Exception e)
                {
                    Fail(kv.Key, e.Message);
                }
                finally
                {
                    request.Dispose();
                }
            }
        }

        /// <summary>Schluessel der laufenden Spur.</summary>
        internal static string CurrentKey { get { return _instance?._current?.Key; } }

        internal static float CurrentVolume
        {
            // Zero without an instance or current voice.
            get { return _instance?._current?.Src != null ? _instance._current.Src.volume : 0f; }
        }

        internal static float CurrentTime
        {
            get { return _instance?._current?.Src != null ? _instance._current.Src.time : 0f; }
        }

        internal static IEnumerable<string> InsideZones
        {
            get
            {
                if (_instance == null) return Enumerable.Empty<string>();
                // Zone labels in entry order, oldest first, marked when already played.
                return _instance._entered.OrderBy(kv => kv.Value).Where(kv => kv.Key != null).Select(kv => kv.Key.Label + (_instance._doneOnce.Contains(kv.Key) ? " (gespielt)" : ""));
            }
        }

        /// <summary>
        /// File names of the cached clips.
        /// </summary>
        internal static IEnumerable<string> LoadedTracks { get { return Clips.Keys.Select(System.IO.Path.GetFileName); } }

        /// <summary>
        /// The live dictionary of path and reason.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> Failures { get { return Failed; } }
    }
}
